/*
 * Drives type and field resolution for a method, and produces short diagnostic tags for untyped
 * locals and their definitions. ResolveTypesAndFields runs seeding passes first. It then loops the
 * propagation passes until none reports a change, applying polymorphic zero copies and known-zero
 * rewrites only once the loop has settled, and finishes with passes that run once.
 * RetypePlaceholderLocals reuses that driver to re-infer only the locals whose types name enum
 * placeholders. SeedMachineIntegers gives Int32 to untyped locals that integer evidence supports,
 * such as indexing, small loads, arithmetic and comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Produces a tag for how an instruction uses local. Memory base, memory index and address-of
    /// uses are checked before the opcode and take precedence over it.
    /// </summary>
    internal static string DescribeUse(Instruction instruction, LocalVariable local, MethodAnalysisContext method)
    {
        if (instruction.Operands.Any(o => o is MemoryOperand m && ReferenceEquals(m.Base, local))) return "memBase";
        if (instruction.Operands.Any(o => o is MemoryOperand m && ReferenceEquals(m.Index, local))) return "memIndex";
        if (instruction.Operands.Any(o => o is AddressOfOperand a && ReferenceEquals(a.Value, local))) return "addressOf";

        switch (instruction.OpCode)
        {
            case OpCode.Call:
            case OpCode.CallVoid:
            case OpCode.IndirectCall:
                var callTarget = instruction.Operands.Count > 0 ? instruction.Operands[0] : null;
                // A numeric target is looked up in MethodsByAddress. For example, an address with
                // two overloads gives "callArg|addr|ambiguous", and an address missing from the
                // map gives "callArg|addr|unmapped".
                return callTarget switch
                {
                    MethodAnalysisContext => "callArg|resolved",
                    string helperName => "callArg|helper:" + helperName,
                    not null when callTarget.IsNumeric() =>
                        method.AppContext.MethodsByAddress.TryGetValue((ulong)callTarget, out var overloads)
                            ? overloads.Count > 1 ? "callArg|addr|ambiguous" : "callArg|addr|single"
                            : "callArg|addr|unmapped",
                    _ => $"callArg|target:{(callTarget?.GetType().Name ?? "null")}",
                };
            case OpCode.Move:
                return ReferenceEquals(instruction.Operands[0], local)
                    ? "moveTo"
                    : $"moveFrom<-{DescribeUntypedSource(instruction.Operands[0], method)}";
            case OpCode.Return:
                return "return";
            default:
                return instruction.OpCode.ToString();
        }
    }

    /// <summary>
    /// Describes the untyped defining instruction together with what is known about
    /// what is being invoked.
    /// </summary>
    internal static string DescribeUntypedDefinition(Instruction instruction, MethodAnalysisContext method)
    {
        // Produces "<opcode>|<shape>" tags such as "Call|resolved:void" or "Call|addr|single".
        // Moves and phis get their own forms, and arithmetic gets "arith|<opcode>".
        switch (instruction.OpCode)
        {
            case OpCode.Call:
            case OpCode.CallVoid:
            case OpCode.IndirectCall:
                var callTarget = instruction.Operands.Count > 0 ? instruction.Operands[0] : null;
                var shape = callTarget switch
                {
                    MethodAnalysisContext m =>
                        "resolved:" + (m.ReturnType == null ? "noReturnType" : IsVoid(m.ReturnType) ? "void" : "hasType"),
                    string name => "helper:" + name,
                    not null when callTarget.IsNumeric() =>
                        method.AppContext.MethodsByAddress.TryGetValue((ulong)callTarget, out var overloads)
                            ? overloads.Count > 1 ? "addr|ambiguous" : "addr|single"
                            : "addr|unmapped",
                    FieldReference field =>
                        // The field's type is part of the definition's identity.
                        "target:FieldReference|" + SafeFieldTypeName(field),
                    _ => $"target:{(callTarget?.GetType().Name ?? "null")}",
                };
                return $"{instruction.OpCode}|{shape}";
            case OpCode.Move:
                return instruction.Operands.Count >= 2
                    ? "Move<-" + DescribeUntypedSource(instruction.Operands[1], method)
                    : "" + instruction.OpCode;
            case OpCode.Phi:
            {
                var typedInputs = 0;
                // Inputs are read from operand 1 on. One typed input is enough for
                // "Phi|hasTypedInput".
                for (var s = 1; s < instruction.Operands.Count; s++)
                    if (instruction.Operands[s] is LocalVariable operand && operand.Type != null)
                        typedInputs++;
                return typedInputs > 0 ? "Phi|hasTypedInput" : "Phi|allUntyped";
            }
            case OpCode.Add:
            case OpCode.Subtract:
            case OpCode.Multiply:
            case OpCode.Divide:
            case OpCode.Modulo:
            case OpCode.ShiftLeft:
            case OpCode.ShiftRight:
            case OpCode.And:
            case OpCode.Or:
            case OpCode.Xor:
                return $"arith|{instruction.OpCode}";
            default:
                return "" + instruction.OpCode;
        }
    }

    /// <summary>
    /// Type-shape signature for a field target, tolerant of half-resolved metadata
    /// so diagnostics never throw. Delegate types are marked as such.
    /// </summary>
    private static string SafeFieldTypeName(FieldReference field)
    {
        try
        {
            var type = field.Field.FieldType;
            for (var t = type; t != null; t = t.BaseType)
                if (t.Name is "MulticastDelegate" or "Delegate")
                    return $"delegate:{type.Name}";
            return type.Name;
        }
        catch
        {
            return "unresolved";
        }
    }

    /// <summary>
    /// Memory sources render as "[base+idx/offset]". For example, a positive addend on an untyped
    /// local gives "[untypedLocal/offset]", and an indexed access on an array gives
    /// "[array+idx/indexed]".
    /// </summary>
    private static string DescribeUntypedSource(object source, MethodAnalysisContext method)
    {
        switch (source)
        {
            case MemoryOperand m:
                var mIndexed = m.Index != null || m.Scale != 0 ? "+idx" : "";
                var mBase = m.Base switch
                {
                    null => "const",
                    LocalVariable l when l.Type != null => DescribeBaseType(l.Type, method),
                    LocalVariable l when l.IsMethodInfo => "methodInfoLocal",
                    LocalVariable _ => "untypedLocal",
                    MemoryOperand => "deref",
                    FieldReference => "fieldRef",
                    _ => m.Base.GetType().Name,
                };
                var mOffset = m.Index != null || m.Scale != 0
                    ? "indexed"
                    : m.Addend < 0 ? "negative" : m.Addend == 0 ? "zero" : "offset";
                return $"[{mBase}{mIndexed}/{mOffset}]";
            case LocalVariable l when l.Type != null:
                return $"typedLocal:{DescribeBaseType(l.Type, method)}";
            case LocalVariable l when l.IsMethodInfo:
                return "methodInfoLocal";
            case LocalVariable _:
                return "untypedLocal";
            case FieldReference _:
                return "fieldRef";
            case FieldAnalysisContext _:
                return "staticField";
            case AddressOfOperand _:
                return "addressOf";
            case TypeAnalysisContext _:
                return "typeMetadata";
            case MethodAnalysisContext _:
                return "methodMetadata";
            case string _:
                return "stringLiteral";
            case StackOffset or StackAddress:
                return "stackSlot";
            case null:
                return "null";
            default:
                return source.IsNumeric() ? "const" : source.GetType().Name;
        }
    }

    /// <summary>
    /// Wrapper and generic kinds are matched before the interface, object, IntPtr and value-type
    /// checks, so a pointer type always reads "pointer".
    /// </summary>
    private static string DescribeBaseType(TypeAnalysisContext type, MethodAnalysisContext method)
    {
        return type switch
        {
            RuntimeClassTypeAnalysisContext => "runtimeClass",
            SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext => "array",
            PointerTypeAnalysisContext => "pointer",
            ByRefTypeAnalysisContext => "byref",
            GenericParameterTypeAnalysisContext => "genericParam",
            GenericInstanceTypeAnalysisContext => "genericInstance",
            _ => type.IsInterface ? "interface"
                : ReferenceEquals(type, method.AppContext.SystemTypes.SystemObjectType) ? "object"
                : ReferenceEquals(type, method.AppContext.SystemTypes.SystemIntPtrType) ? "intptr"
                : type.IsValueType ? "valueType"
                : "class",
        };
    }

    /// <summary>
    /// Returns distinct registers in first-seen order, including memory bases, memory indices and
    /// address-of targets. Memory base and index are cast to Register, so every memory operand
    /// passed here must use registers in those positions.
    /// </summary>
    private static List<Register> GetRegisters(Instruction instruction)
    {
        var registers = new List<Register>();

        foreach (var operand in instruction.Operands)
        {
            if (operand is Register register && !registers.Contains(register))
                registers.Add(register);

            if (operand is MemoryOperand memory)
            {
                if (memory.Base != null)
                {
                    var baseRegister = (Register)memory.Base;
                    if (!registers.Contains(baseRegister))
                        registers.Add(baseRegister);
                }

                if (memory.Index != null)
                {
                    var indexRegister = (Register)memory.Index;
                    if (!registers.Contains(indexRegister))
                        registers.Add(indexRegister);
                }
            }

            if (operand is AddressOfOperand addressOf && addressOf.Value is Register addressedRegister &&
                !registers.Contains(addressedRegister))
                registers.Add(addressedRegister);
        }

        return registers;
    }

    /// <summary>
    /// Clears types that name an enum placeholder and reruns resolution without operand resolution.
    /// It then restores every other local's recorded type, so only the cleared locals keep newly
    /// inferred types. If nothing was cleared, it returns false without doing any work.
    /// </summary>
    public static bool RetypePlaceholderLocals(MethodAnalysisContext method)
    {
        bool cleared = false;
        var repairs = new List<(LocalVariable Local, TypeAnalysisContext Type)>();

        foreach (var local in method.Locals)
            if (SharedGenericInstantiation.NamesAnEnumPlaceholder(local.Type))
            {
                local.Type = null;
                cleared = true;
            }
            else
                repairs.Add((local, local.Type));

        if (!cleared)
            return false;

        ResolveTypesAndFields(method, resolveOperands: false);

        foreach (var repair in repairs)
            repair.Local.Type = repair.Type;

        return true;
    }

    /// <summary>
    /// Requires a control flow graph. Return and parameter types, runtime class seeds and by-ref
    /// slot typing all run before the loop so that each propagation pass starts from them.
    /// </summary>
    public static void ResolveTypesAndFields(MethodAnalysisContext method, bool resolveOperands = true)
    {
        var instructions = method.ControlFlowGraph!.Instructions;

        PropagateFromReturn(method, instructions);
        PropagateFromParameters(method);
        SeedRuntimeClassTypes(method, instructions);

        foreach (var instruction in instructions)
            if (instruction.OpCode == OpCode.SquareRoot && instruction.Operands.Count == 3 &&
                instruction.Operands[2] is int vectorBits && vectorBits == 4 &&
                instruction.Destination is LocalVariable squareRootDestination)
            {
                // A scalar square root (vector size 4) executes in `float`.
                SetTypeIfUnknown(squareRootDestination, method.AppContext.SystemTypes.SystemSingleType);
            }

        // These sets are computed once from the instructions before the loop and are not refreshed
        // while it runs.
        var runtimeClassLocals = FindLocalsReadAsRuntimeClass(method, instructions);
        var methodInfoLocals = FindMetadataGlobalMethodInfoLocals(instructions);
        var addressedSlotVersions = GroupAddressedStackSlotVersions(instructions);
        var polymorphicZeroes = FindPolymorphicZeroes(instructions);
        var zeroDerivedLocals = FindZeroDerivedLocals(instructions, polymorphicZeroes);
        var hiddenReturnBufferCalls = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(instructions);

        NativeByRefOutputPairRecovery.Run(method);

        ImportByRefSlotTyping.Run(instructions, method.FrameAccessWidths, method);

        SeedByRefReferenceSlots(
            instructions,
            hiddenReturnBufferCalls,
            method.FrameAccessWidths,
            method.AppContext.Binary.PointerSizeBytes,
            NativeByRefMethodInfoProof.Create(method)
        );

        SeedRuntimeClassesFromObjectHeaders(method, instructions, runtimeClassLocals);

        int loopCount = 0;
        bool wasChanged = true;
        bool polymorphicZeroesResolved = false;
        bool scalarSlotsRecovered = false;

        while (wasChanged)
        {
            if (MaxTypePropagationLoopCount != -1 && ++loopCount > MaxTypePropagationLoopCount)
                throw new DecompilerException($"Type and field resolution not settling! (looped {MaxTypePropagationLoopCount} times)");

            wasChanged = false;

            // When resolveOperands is false, as in RetypePlaceholderLocals, calls and field
            // offsets are left untouched and only types propagate.
            if (resolveOperands)
            {
                wasChanged |= MetadataResolver.ResolveAmbiguousCalls(method, instructions);
                wasChanged |= RefineGenericMethodTargets(instructions);
            }

            if (!scalarSlotsRecovered)
            {
                // Runs on the first pass only.
                scalarSlotsRecovered = true;
                wasChanged |= NativeScalarByRefSlotRecovery.Run(method);
            }

            wasChanged |= PropagateFromRuntimeHelpers(method, instructions);
            wasChanged |= PropagateFromCallParameters(method, instructions, hiddenReturnBufferCalls);

            if (resolveOperands)
            {
                wasChanged |= MetadataResolver.ResolveFieldOffsets(method, instructions);
            }

            wasChanged |= PropagateTypesOnce(method, instructions, runtimeClassLocals, methodInfoLocals, polymorphicZeroes, zeroDerivedLocals);
            wasChanged |= PropagateAcrossAddressedStackSlots(addressedSlotVersions);
            wasChanged |= NarrowReturnValueCopies(method, instructions);

            /* Fixpoint reached: apply the polymorphic zero copies once. */
            if (!wasChanged && !polymorphicZeroesResolved)
            {
                polymorphicZeroesResolved = true;
                // Setting wasChanged from these copies makes the loop run again, so new types
                // spread before the loop can finish.
                wasChanged = ApplyPolymorphicZeroCopies(instructions, polymorphicZeroes);
            }

            /* Still settled: rewrite known-zero reads feeding polluted phis. */
            if (!wasChanged)
                wasChanged = RewriteKnownZeroReads(
                    instructions,
                    FindPollutedPhiZeroes(method.ControlFlowGraph),
                    HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(instructions));
        }

        // Runs after the loop settles, using the declared parameter types.
        RewriteByRefScalarZeroStores(
            method.ControlFlowGraph,
            method.Parameters.Select(p => p.ParameterType).ToList());

        if (LayoutProbe.Enabled)
            NoteAddressedSlotVersions(method, addressedSlotVersions);

        // The return values here and in the final scalar-store sweep are ignored. Both run once,
        // after all other typing.
        SeedLiftedNumericDomains(instructions);

        foreach (var instruction in instructions)
            PropagateScalarStoreThroughPointer(instruction, method);
    }

    /// <summary>
    /// Seeds numeric conversions on moves and propagates floating domains through other instructions.
    /// </summary>
    private static bool SeedLiftedNumericDomains(List<Instruction> instructions)
    {
        bool changed = false;

        foreach (var instruction in instructions)
        {
            // A move with a numeric conversion is handled only by SeedNumericConversion. Every
            // other instruction, plain moves included, goes to PropagateFloatingDomainOperands.
            if (instruction.OpCode == OpCode.Move && instruction.NumericConversion is var conversion && conversion.HasValue)
            {
                changed |= SeedNumericConversion(instruction, conversion.Value);
                continue;
            }

            changed |= PropagateFloatingDomainOperands(instruction);
        }

        return changed;
    }

    /// <summary>
    ///     Seeds a method's integer-like locals - the un-typed holders of raw values - with the default int type, then
    ///     spreads that
    ///     through each instruction until no further operand gains a concrete type.
    /// </summary>
    private static bool SeedMachineIntegers(MethodAnalysisContext method, List<Instruction> instructions)
    {
        return SeedMachineIntegers(instructions, method.AppContext.SystemTypes.SystemInt32Type);
    }

    /// <summary>
    /// Every seed goes through SetMachineIntegerIfUnknown with the locals FindLocalsUnsafeToSeed
    /// reports, and SpreadMachineIntegerSeeds then spreads the seeds.
    /// </summary>
    internal static bool SeedMachineIntegers(List<Instruction> instructions, TypeAnalysisContext int32)
    {
        bool changed = false;

        var unsafeSeedLocals = FindLocalsUnsafeToSeed(instructions);
        var scaledArithmeticResults = ScaledArithmeticResults(instructions);

        foreach (var instruction in instructions)
        {
            // Anything used as an index must at least be an integer
            foreach (var operand in instruction.Operands)
                if (operand is MemoryOperand memory && memory.Base != null && memory.Index is LocalVariable i && memory.Scale > 0)
                    changed |= SetMachineIntegerIfUnknown(i, int32, unsafeSeedLocals);

            // Loads of 1, 2 or 4 bytes are machine integers.
            if (instruction.OpCode == OpCode.Move && instruction.Operands is [LocalVariable moveDestination, MemoryOperand { ValueSize: 1 or 2 or 4 }])
                changed |= SetMachineIntegerIfUnknown(moveDestination, int32, unsafeSeedLocals);

            switch (instruction.OpCode)
            {
                case OpCode.Subtract:
                case OpCode.Multiply:
                case OpCode.Divide:
                case OpCode.Modulo:
                case OpCode.RotateLeft:
                case OpCode.ShiftLeft:
                case OpCode.ShiftRight:
                    // A subtraction counts as integer evidence only when its integer flags are
                    // read.
                    if (instruction.OpCode == OpCode.Subtract && !instruction.IntegerFlagsRead)
                        break;

                    // Instructions that already have a typed operand are left to ordinary
                    // propagation.
                    if (HasTypedOperand(instruction))
                        break;

                    // Only the first three operands are seeded.
                    for (var i = 0; i < instruction.Operands.Count && i < 3; i++)
                        if (instruction.Operands[i] is LocalVariable l)
                            changed |= SetMachineIntegerIfUnknown(l, int32, unsafeSeedLocals);

                    break;
                case OpCode.CheckEqual:
                case OpCode.CheckNotEqual:
                    if (!HasTypedComparisonOperand(instruction) && instruction.Operands.Count >= 3)
                        /* Only a compare against a small non-zero constant or a
                         * scaled arithmetic result proves its operand an integer. */
                        for (var i = 1; i < 3; i++)
                            if (instruction.Operands[i] is LocalVariable lv &&
                                (IsSmallNonZeroConstant(instruction.Operands[3 - i]) ||
                                 instruction.Operands[3 - i] is LocalVariable other && scaledArithmeticResults.Contains(other)))
                                changed |= SetMachineIntegerIfUnknown(lv, int32, unsafeSeedLocals);

                    break;
                case OpCode.CheckGreater:
                case OpCode.CheckLess:
                case OpCode.CheckGreaterOrEqual:
                case OpCode.CheckLessOrEqual:
                    // Ordered comparisons seed both compared operands, unless operand 2 is the
                    // constant zero.
                    if (!HasTypedComparisonOperand(instruction) &&
                        !(instruction.Operands.Count > 2 && IsZeroConstant(instruction.Operands[2])))
                        for (var i = 1; i < instruction.Operands.Count && i < 3; i++)
                            if (instruction.Operands[i] is LocalVariable loc)
                                changed |= SetMachineIntegerIfUnknown(loc, int32, unsafeSeedLocals);

                    break;
            }
        }

        // The non-short-circuit | ensures the spreading pass always runs.
        return changed | SpreadMachineIntegerSeeds(instructions, int32, unsafeSeedLocals);
    }

    /// <summary>
    /// Results of arithmetic that can represent a lifted native address.
    /// </summary>
    private static HashSet<LocalVariable> ScaledArithmeticResults(List<Instruction> instructions)
    {
        var locals = new HashSet<LocalVariable>();

        foreach (var instruction in instructions)
            if (instruction.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or
                        OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight &&
                    instruction.Operands.Count > 0 && instruction.Operands[0] is LocalVariable destination)
                locals.Add(destination);

        return locals;
    }
}
