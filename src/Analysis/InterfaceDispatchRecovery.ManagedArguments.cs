/*
 * Recovers the managed shape of an indirect interface or virtual call from ISIL instructions.
 * TryFindFallbackCall looks through the locals merged at a join for a defining call that yields an
 * interface type, an integer slot and a receiver, and TryFindInterfaceMethod maps that type and
 * slot to a method. TryBuildManagedArguments maps the indirect call's register and stack captures
 * onto the target's receiver and parameters. It first decides whether the first register carries a
 * native return buffer, which shifts every later position by one. The definitions map, from each
 * local to its defining instruction, is shared by all of these steps for alias resolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Cpp2IL.Core.Graphs;
using LibCpp2IL;
using Register = Iced.Intel.Register;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Operand 0 of the merge is skipped, and each later local is resolved through aliases to its
    /// definition. That definition must be a Call with at least five operands. Operands from index
    /// 2 on are resolved either as generic metadata or as an initialized interface, falling back to
    /// the alias. The first type and the first integer found are used.
    /// </summary>
    private static bool TryFindFallbackCall(Instruction merge, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out object receiver, out TypeAnalysisContext interfaceType, out int slot, out Instruction fallback, bool acceptLoadedReceiver = false, Func<ulong, bool>? returnsClass = null, bool genericMetadata = false)
    {
        // The outputs get placeholders, with slot -1, so every false return still leaves them
        // assigned.
        receiver = null!;
        interfaceType = null!;
        slot = -1;
        fallback = null!;
        foreach (var local in merge.Operands.Skip(1).OfType<LocalVariable>())
        {
            var resolved = ResolveAlias(local, definitions) as LocalVariable ?? local;
            if (!definitions.TryGetValue(resolved, out var definition) || definition.OpCode != OpCode.Call || definition.Operands.Count < 5)
                continue;
            var values = definition.Operands.Skip(2).Select(operand => genericMetadata ? GenericVirtualDispatchRecovery.MetadataValue(operand, definitions) : ResolveInitializedInterface(operand, definitions, returnsClass) ?? ResolveAlias(operand, definitions)).ToList();
            var typeResult = values.OfType<TypeAnalysisContext>().FirstOrDefault();
            var slotResult = values.FirstOrDefault(IsInteger);
            if (typeResult is null || slotResult is null)
                continue;
            var fallbackReceiver = values.FirstOrDefault(operand => operand is LocalVariable or FieldReference);
            // If no local or field receiver was found, a loaded receiver is accepted only when the
            // type and slot sit at value positions 1 and 2, directly after operand 2. LoadedObject
            // then traces operand 2.
            if (fallbackReceiver is null && acceptLoadedReceiver && values.Count >= 3 && values[1] == typeResult && values[2] == slotResult)
                fallbackReceiver = LoadedObject(definition.Operands[2], definitions);
            if (fallbackReceiver is null)
                continue;
            receiver = fallbackReceiver;
            interfaceType = typeResult;
            fallback = definition;
            // The first candidate with a type, an integer and a receiver ends the search. The
            // result then depends only on whether that integer converts to a slot.
            return TryGetSlot(slotResult, out slot);
        }
        return false;
    }

    /// <summary>
    /// Follows a chain of two-operand Move definitions from local to local, with the seen set
    /// stopping cycles. It returns the last local in the chain if its source is a reference load,
    /// and null otherwise. Example: a = b and b = [c+0x10], where c is a reference type with a
    /// reference-typed field at 0x10, returns b.
    /// </summary>
    private static LocalVariable? LoadedObject(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var seen = new HashSet<LocalVariable>();
        while (operand is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition) && definition?.OpCode == OpCode.Move && definition.Operands?.Count == 2)
        {
            var value = definition.Operands![1];
            if (value is LocalVariable nested)
            {
                operand = nested;
                continue;
            }
            // Four source shapes count as a reference load. The first is a static field of
            // reference type. The second is an 8-byte read with no index and zero addend through a
            // by-ref-to-reference local. The third is an indexed read with scale 8 and addend 32
            // through an array of references. The fourth is a positive addend on a reference-typed
            // owner where metadata finds a reference-typed field at that offset.
            var loaded = value is FieldAnalysisContext captured
                ? captured.IsStatic && !captured.FieldType.IsValueType
                : value is MemoryOperand { Base: LocalVariable { Type: { } captureOwner }, ValueSize: 8 } memory && (captureOwner is ByRefTypeAnalysisContext { ElementType.IsValueType: false } ? memory.Index is null && memory.Addend == 0 : captureOwner is SzArrayTypeAnalysisContext { ElementType.IsValueType: false } ? memory.Index is not null && memory.Scale == 8 && memory.Addend == 32 : !captureOwner.IsValueType && memory.Index is null && memory.Addend > 0 && MetadataResolver.FindFieldAtOffset(captureOwner, memory.Addend)?.FieldType is { IsValueType: false });
            return loaded ? local : null;
        }
        return null;
    }

    /// <summary>
    /// When a return buffer occupies rcx, the receiver moves to rdx. If the register is captured
    /// more than once, the last capture is used.
    /// </summary>
    private static LocalVariable? CapturedReceiver(Instruction indirectCall, bool returnBuffer, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var register = returnBuffer ? "rdx" : "rcx";
        var receiver = indirectCall.Operands
            .Skip(2)
            .OfType<LocalVariable>()
            .LastOrDefault(local => local.Register.Name == register);
        return receiver is null ? null : LoadedObject(receiver, definitions);
    }

    /// <summary>
    /// For a generic instance, the slot is looked up on the generic definition and the match is
    /// made concrete with the instance's arguments. SingleOrDefault throws if several methods share
    /// the slot.
    /// </summary>
    private static bool TryFindInterfaceMethod(TypeAnalysisContext interfaceType, int slot, out MethodAnalysisContext method)
    {
        if (interfaceType is GenericInstanceTypeAnalysisContext genericInterface)
        {
            var genericMethod = genericInterface.GenericType.Methods.SingleOrDefault(candidate => candidate.VTableSlot == slot);
            if (genericMethod is not null)
            {
                method = genericMethod.MakeConcreteGenericMethod(genericInterface.GenericArguments);
                return true;
            }
        }
        else
        {
            // Take(2) is enough to tell a unique match from an ambiguous one. Zero or two matches
            // give false.
            var matches = interfaceType.Methods.Where(candidate => candidate.VTableSlot == slot).Take(2).ToList();
            if (matches.Count == 1)
            {
                method = matches[0];
                return true;
            }
        }

        method = null!;
        return false;
    }

    /// <summary>
    /// True only for a constant memory operand whose size matches a float (4 bytes) or double (8
    /// bytes) parameter and that the readOnly predicate accepts.
    /// </summary>
    internal static bool IsReadOnlyFloatingArgument(object argument, TypeAnalysisContext parameter, Func<MemoryOperand, bool> readOnly)
        => argument is MemoryOperand { IsConstant: true } memory && ((parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && memory.ValueSize == 4) || (parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8 && memory.ValueSize == 8)) && readOnly(memory);

    /// <summary>
    /// Positions 0 to 3 map to register captures, keyed by register name with the last capture
    /// kept. Stack captures are keyed by synthetic positions starting at 4, so one dictionary
    /// answers every argument position.
    /// </summary>
    private static bool TryBuildManagedArguments(ISILControlFlowGraph graph, Instruction indirectCall, MethodAnalysisContext targetMethod, IReadOnlyDictionary<LocalVariable, Instruction> definitions, MethodAnalysisContext? currentMethod, bool allowParameterGuess, out LocalVariable? result, out List<object> arguments, out object? returnBuffer)
    {
        result = indirectCall.Operands[1] as LocalVariable;
        arguments = [];
        returnBuffer = null;
        var stack = StackCaptures(indirectCall);
        var registers = indirectCall.Operands.Skip(2).OfType<LocalVariable>().Where(operand => !stack.Contains(operand)).GroupBy(local => local.Register.Name).ToDictionary(group => group.Key, group => (object)group.Last());
        for (var index = 0; index < stack.Count; index++)
            registers[StackPositionKey(4 + index)] = stack[index];
        var offset = 0;
        // On 64-bit PE x86 binaries, a target that needs a native return buffer takes it in rcx,
        // unless the call has the direct generic-return layout. The buffer must be the address of
        // a stack local, or the build fails.
        if (currentMethod?.AppContext.Binary is LibCpp2IL.PE.PE { is32Bit: false } &&
            currentMethod.AppContext.InstructionSet is X86InstructionSet &&
            UsesNativeReturnBuffer(targetMethod, currentMethod) &&
            !HasDirectGenericReturnLayout(targetMethod, indirectCall, definitions, registers, () => HasNativeIntegerResultCopy(currentMethod, indirectCall.Address)))
        {
            if (!registers.TryGetValue("rcx", out var buffer) || ResolveAlias(buffer, definitions) is not AddressOfOperand addressOf ||
                addressOf.Value is not LocalVariable local || !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _))
                return false;
            returnBuffer = addressOf;
            offset++;
        }
        // Parameter guessing is kept only when the buffer, receiver and parameters all fit in four
        // register positions. Example: buffer, receiver and 3 parameters make 5, which disables
        // it.
        allowParameterGuess &= offset + targetMethod.Parameters.Count + 1 <= 4;
        if (!TryGetArgument(graph, indirectCall, registers, offset++, false, targetMethod.DeclaringType, definitions, currentMethod, allowParameterGuess, out var owner))
            return false;
        arguments.Add(owner!);
        foreach (var parameter in targetMethod.Parameters)
        {
            // Floating-point parameters read the xmm register at the same position instead of the
            // integer register.
            if (!TryGetArgument(graph, indirectCall, registers, offset++, IsFloatingPoint(parameter.ParameterType), parameter.ParameterType, definitions, currentMethod, allowParameterGuess, out var value))
                return false;
            arguments.Add(value!);
        }

        // When arguments spill past position 3, offset now names the next stack position. One more
        // capture must sit there and resolve to an addend-8 read from the same base local as the
        // call target. Example: receiver plus 4 parameters gives offset 5.
        if (offset > 4)
        {
            if (!registers.TryGetValue(StackPositionKey(offset), out var hiddenArgument) ||
                ResolveAlias(indirectCall.Operands[0], definitions) is not MemoryOperand
                {
                    Base: LocalVariable hiddenBase
                })
                return false;

            hiddenArgument = ResolveAlias(hiddenArgument, definitions);
            if (hiddenArgument is not MemoryOperand { Index: null, Addend: 8 } hiddenField ||
                hiddenField.Base != hiddenBase)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Applies only to an instance method with no parameters that returns a generic type parameter.
    /// The call target must be an 8-byte read at offset 0 of a local, and rdx must be an 8-byte
    /// read at offset 8 of that same local. The callback runs only after this shape matches.
    /// </summary>
    internal static bool HasDirectGenericReturnLayout(
        MethodAnalysisContext target,
        Instruction call,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyDictionary<string, object> registers,
        Func<bool> integerResultCopy)
    {
        if (target.IsStatic || target.Parameters.Count > 0 ||
            target.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR) ||
            ResolveAlias(call.Operands[0], definitions) is not MemoryOperand
            {
                Base: LocalVariable expectedThunk,
                Index: null,
                Addend: 0,
                ValueSize: 8
            } directFlag ||
            !registers.TryGetValue("rdx", out var slot) ||
            ResolveAlias(slot, definitions) is not MemoryOperand
            {
                Base: LocalVariable flagBase,
                Index: null,
                Addend: 8,
                ValueSize: 8
            } loadedFlag ||
            flagBase != expectedThunk)
            return false;

        return integerResultCopy();
    }

    /// <summary>
    /// Copies 16 raw file bytes at the call address. It returns false for address zero, for
    /// non-64-bit-PE or non-x86 binaries, and for addresses that are not file-backed or do not map
    /// to the raw file.
    /// </summary>
    private static bool HasNativeIntegerResultCopy(MethodAnalysisContext method, ulong address)
    {
        var binary = method.AppContext.Binary;
        if (address == 0 || binary is not LibCpp2IL.PE.PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not X86InstructionSet ||
            !binary.IsFileBackedData(address, 16) ||
            !binary.TryMapVirtualAddressToRaw(address, out var raw) ||
            raw < 0)
            return false;

        var bytes = new byte[16];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        return IsNativeIntegerResultCopy(bytes);
    }

    /// <summary>
    /// Needs at least two decoded instructions. The first must be the expected opcode with a memory
    /// operand that has no index and zero displacement. The second must be a 64-bit move from RAX
    /// into one of the listed registers. Neither may carry a lock, rep, repne or segment prefix.
    /// </summary>
    internal static bool IsNativeIntegerResultCopy(byte[] bytes)
    {
        var instructions = X86Utils.Disassemble(bytes, 0, false);
        if (instructions.Count < 2)
            return false;

        var load = instructions[0];
        var copy = instructions[1];
        var moved = copy.Op0Register;
        return load.Code == (Code)759 && load.Op0Kind is OpKind.Memory &&
            load.MemoryIndex is Register.None && load.MemoryDisplacement64 == 0 &&
            copy.Code == Code.Mov_rm64_r64 && copy.Op1Kind is OpKind.Register &&
            copy.Op1Register == Register.RAX &&
            moved is Register.RBX or Register.RSI or Register.RDI or
                Register.R12 or Register.R13 or Register.R14 or Register.R15 &&
            !load.HasLockPrefix && !copy.HasLockPrefix && !load.HasRepPrefix && !copy.HasRepPrefix &&
            !load.HasRepnePrefix && !copy.HasRepnePrefix && load.SegmentPrefix == Register.None &&
            copy.SegmentPrefix == Register.None;
    }

    /// <summary>
    /// A native buffer is used when the return is not a caller reference return and is either an
    /// oversized structure or a generic return buffer.
    /// </summary>
    internal static bool UsesNativeReturnBuffer(MethodAnalysisContext target, MethodAnalysisContext caller)
        => !GenericContextMethodRecovery.IsCallerReferenceReturn(target.ReturnType, caller) &&
           (X64CallingConventionResolver.IsReturningAnOversizedStructure(target) || X64CallingConventionResolver.UsesGenericReturnBuffer(target));

    /// <summary>
    /// The prefix keeps these keys apart from register names that share the same dictionary.
    /// </summary>
    private static string StackPositionKey(int position)
        => "$stack-position-" + position;

    private static bool TryGetArgument(ISILControlFlowGraph graph, Instruction call, IReadOnlyDictionary<string, object> registers, int position, bool floatingPoint, TypeAnalysisContext? expectedType, IReadOnlyDictionary<LocalVariable, Instruction> definitions, MethodAnalysisContext? currentMethod, bool allowParameterGuess, out object? argument)
    {
        argument = null;
        // Stack positions never fall back to a reaching-value search. A missing capture or a stale
        // frame alias fails the argument.
        if (position >= 4)
        {
            if (!registers.TryGetValue(StackPositionKey(position), out var stackArgument))
                return false;
            if (HasStaleFrameAlias(stackArgument, graph, definitions))
                return false;
            argument = ResolveAlias(stackArgument, definitions);
            return true;
        }
        // Position is between 0 and 3 here, so the default arm is not reached from
        // TryBuildManagedArguments.
        var name = floatingPoint ? $"xmm{position}" : position switch { 0 => "rcx", 1 => "rdx", 2 => "r8", 3 => "r9", _ => "" };
        if (!registers.TryGetValue(name, out var value))
        {
            // Only a missing floating-point register is searched for a reaching value through the
            // graph. A missing integer register fails at once.
            if (!floatingPoint || VirtualDispatchRecovery.TryFindReachingValue(graph, call, name, definitions, currentMethod?.ParameterLocals) is not { } reaching)
                return false;
            value = reaching;
        }
        if (!allowParameterGuess && HasStaleFrameAlias(value, graph, definitions))
            return false;
        argument = ResolveParameterHome(ResolveAlias(value, definitions), graph);
        // When guessing, a stack_ capture is replaced by the current method's only non-this
        // parameter whose type matches by reference or full name. Zero or two matches keep the
        // capture.
        if (allowParameterGuess && argument is LocalVariable { Register.Name: var captureName } captured &&
            captureName.StartsWith("stack_") && currentMethod is not null &&
            (captured.Type ?? expectedType) is { } expected)
        {
            var homes = currentMethod.ParameterLocals.Where(parameter => !parameter.IsThis && parameter.Type is not null && (ReferenceEquals(parameter.Type, expected) || parameter.Type.FullName == expected.FullName)).Take(2).ToList();
            if (homes.Count == 1)
                argument = homes[0];
        }
        return true;
    }

    /// <summary>
    /// Arguments are offset by one because index 0 holds the receiver. True when a by-ref parameter
    /// receives the address of a local whose value-type size is below the element's. Example: a
    /// 4-byte local passed for an 8-byte element gives true.
    /// </summary>
    private static bool HasNarrowByRefArgument(MethodAnalysisContext method, List<object> arguments, int pointerSize)
    {
        for (var index = 0; index < method.Parameters.Count; index++)
        {
            if (method.Parameters[index].ParameterType is not ByRefTypeAnalysisContext byRef ||
                arguments[index + 1] is not AddressOfOperand { Value: LocalVariable { Type: { } sourceType } })
                continue;
            var sourceSize = X64CallingConventionResolver.GetValueTypeSize(sourceType, pointerSize);
            var targetSize = X64CallingConventionResolver.GetValueTypeSize(byRef.ElementType, pointerSize);
            if (sourceSize < targetSize)
                return true;
        }
        return false;
    }
}
