/*
 * Rewrites constants in a CIL body to match the slot that consumes them. Each scan looks at
 * adjacent pairs: a constant at i - 1 and its consumer at i. GetConsumedSlotKind and ClassifySlot
 * sort the consumer's target type into reference, Int64, Single, Double, struct default or
 * unchanged. Integer zeros become ldnull, typed zeros or an initobj'd struct temporary; nonzero
 * integers whose bits form a normal float become float constants. A constant that is not directly
 * followed by its consumer is never changed. The file also drops address stores into unread object
 * locals, and synthesises an async kickoff body that fills the state machine and calls the
 * builder's Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AssetRipper.CIL;
using AssetRipper.Primitives;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Literal strings, newobj results and cast results count as references outright. Local loads,
    /// field loads and call results are classified by their declared type. Any other opcode,
    /// including ldarg, yields false.
    /// </summary>
    private static bool PushesAReference(CilInstruction instruction, CilMethodBody body)
    {
        var code = instruction.OpCode.Code;

        if (code is CilCode.Ldstr or CilCode.Newobj or CilCode.Castclass or CilCode.Isinst)
            return true;

        var slot = code switch
        {
            CilCode.Ldloc or CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2
                or CilCode.Ldloc_3 or CilCode.Ldloc_S =>
                instruction.GetLocalVariable(body.LocalVariables)?.VariableType,
            CilCode.Ldfld or CilCode.Ldsfld => (instruction.Operand as IFieldDescriptor)?.Signature?.FieldType,
            CilCode.Call or CilCode.Callvirt =>
                (instruction.Operand as IMethodDescriptor)?.Signature?.ReturnType,
            _ => null,
        };

        return ClassifySlot(slot, body).Kind == SlotKind.Reference;
    }

    /// <summary>
    /// A struct-typed slot inserts two instructions, so i is advanced by 2 to step past them.
    /// Example: for ldc.i4.0 then stloc s with a struct s, the pair becomes ldloca tmp; initobj;
    /// ldloc tmp; stloc s, and the next pair examined starts at stloc s.
    /// </summary>
    internal static void ReplaceIntegerZeroStoredAsReference(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (var i = 1; i < instructions.Count; i++)
        {
            var constant = instructions[i - 1];
            if (!IsIntegerZero(constant))
                continue;

            var slot = GetConsumedSlotKind(instructions[i], body);
            if (slot.Kind == SlotKind.StructDefault)
            {
                i += ReplaceWithStructDefault(body, i - 1, slot.StructType!);
                continue;
            }

            // Slot kinds with no matching case, such as Unchanged, leave the constant as it is.
            RetypeIntegerZero(constant, slot.Kind);
        }
    }

    /// <summary>
    /// Also accepts ldnull, since a null folded onto a struct slot needs the same default-value
    /// rewrite. Only struct slots are touched.
    /// </summary>
    internal static void ReplaceZeroFoldedOntoAStructSlot(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (var i = 1; i < instructions.Count; i++)
        {
            var constant = instructions[i - 1];
            if (!IsZeroConstant(constant))
                continue;

            var slot = GetConsumedSlotKind(instructions[i], body);
            if (slot.Kind != SlotKind.StructDefault)
                continue;

            i += ReplaceWithStructDefault(body, i - 1, slot.StructType!);
        }
    }

    /// <summary>
    /// Zero is skipped because the zero rewrites handle it. float.IsNormal rejects zero, subnormal,
    /// infinite and NaN values, so a small integer such as 1 (a subnormal bit pattern) stays an
    /// integer, while 1065353216 becomes 1.0f.
    /// </summary>
    internal static void RetypeFloatConstantSpelledAsAnInteger(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (var i = 1; i < instructions.Count; i++)
        {
            var constant = instructions[i - 1];
            if (!TryReadIntegerConstant(constant, out var bits, out var isWide) || bits == 0)
                continue;

            switch (GetConsumedSlotKind(instructions[i], body).Kind)
            {
                // For ldc.i4, bits holds a sign-extended value and isWide is false, so the guard
                // passes; the int cast keeps the low 32 bits. A wide constant qualifies only when
                // its upper 32 bits are zero.
                case SlotKind.Single when !isWide || (bits >>> 32) == 0:
                    var asSingle = BitConverter.Int32BitsToSingle((int)bits);
                    if (!float.IsNormal(asSingle))
                        continue;
                    constant.OpCode = CilOpCodes.Ldc_R4;
                    constant.Operand = asSingle;
                    break;
                // Only ldc.i8 constants are reinterpreted as doubles; a 32-bit constant feeding a
                // double slot is left alone.
                case SlotKind.Double when isWide:
                    var asDouble = BitConverter.Int64BitsToDouble(bits);
                    if (!double.IsNormal(asDouble))
                        continue;
                    constant.OpCode = CilOpCodes.Ldc_R8;
                    constant.Operand = asDouble;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns true for ldc.i4, ldc.i4.s and ldc.i8 even when the operand has an unexpected type;
    /// in that case bits is 0, which callers skip. The short forms such as ldc.i4.1 are not read.
    /// </summary>
    private static bool TryReadIntegerConstant(CilInstruction instruction, out long bits, out bool isWide)
    {
        (bits, isWide) = instruction.OpCode.Code switch
        {
            CilCode.Ldc_I4 when instruction.Operand is int i32 => (i32, false),
            CilCode.Ldc_I4_S when instruction.Operand is sbyte i8 => (i8, false),
            CilCode.Ldc_I8 when instruction.Operand is long i64 => (i64, true),
            _ => (0, false),
        };

        return instruction.OpCode.Code is CilCode.Ldc_I4 or CilCode.Ldc_I4_S or CilCode.Ldc_I8;
    }

    private static bool IsZeroConstant(CilInstruction instruction) =>
        instruction.OpCode.Code == CilCode.Ldnull || IsIntegerZero(instruction);

    private static bool IsIntegerZero(CilInstruction instruction) => instruction.OpCode.Code switch
    {
        CilCode.Ldc_I4_0 => true,
        CilCode.Ldc_I4 => instruction.Operand is int i32 && i32 == 0,
        CilCode.Ldc_I4_S => instruction.Operand is sbyte i8 && i8 == 0,
        CilCode.Ldc_I8 => instruction.Operand is long i64 && i64 == 0,
        _ => false,
    };

    /// <summary>
    /// The constant instruction is reused as ldloca of a fresh temporary local, so branches that
    /// target it stay valid. initobj and ldloc are inserted after it. The return value is the
    /// number of inserted instructions. Every call declares a new local.
    /// </summary>
    private static int ReplaceWithStructDefault(CilMethodBody body, int index, TypeSignature structType)
    {
        var temporary = new CilLocalVariable(structType);
        body.LocalVariables.Add(temporary);

        var constant = body.Instructions[index];
        constant.OpCode = CilOpCodes.Ldloca;
        constant.Operand = temporary;
        body.Instructions.Insert(index + 1,
            new CilInstruction(CilOpCodes.Initobj, structType.ToTypeDefOrRef()));
        body.Instructions.Insert(index + 2, new CilInstruction(CilOpCodes.Ldloc, temporary));
        return 2;
    }

    /// <summary>
    /// For calls and newobj, the constant is assumed to be the last argument, so that parameter's
    /// type is used. Opcodes not listed here yield Unchanged.
    /// </summary>
    private static Slot GetConsumedSlotKind(CilInstruction consumer, CilMethodBody body) =>
        consumer.OpCode.Code switch
        {
            CilCode.Stloc or CilCode.Stloc_S or CilCode.Stloc_0 or CilCode.Stloc_1
                or CilCode.Stloc_2 or CilCode.Stloc_3 =>
                ClassifySlot(GetStoredLocal(consumer, body)?.VariableType, body),
            CilCode.Starg or CilCode.Starg_S =>
                ClassifySlot((consumer.Operand as Parameter)?.ParameterType, body),
            CilCode.Stfld or CilCode.Stsfld =>
                ClassifySlot((consumer.Operand as IFieldDescriptor)?.Signature?.FieldType, body),
            CilCode.Ret => ClassifySlot(body.Owner.Signature?.ReturnType, body),
            CilCode.Call or CilCode.Callvirt or CilCode.Newobj =>
                ClassifySlot(GetLastConsumedArgumentType(consumer), body),
            CilCode.Stind_Ref or CilCode.Throw or CilCode.Stelem_Ref => (Slot)SlotKind.Reference,
            CilCode.Stind_I8 or CilCode.Stelem_I8 => (Slot)SlotKind.Int64,
            CilCode.Stind_R4 or CilCode.Stelem_R4 => (Slot)SlotKind.Single,
            CilCode.Stind_R8 or CilCode.Stelem_R8 => (Slot)SlotKind.Double,
            _ => (Slot)SlotKind.Unchanged,
        };

    /// <summary>
    /// First collects the index of every local that is loaded or has its address taken. Then each
    /// address load immediately stored into a System.Object local that is never loaded has both
    /// instructions turned into nops. Nops are used rather than removal, so list positions do not
    /// shift during the scan.
    /// </summary>
    internal static void DropUnreadManagedPointerStores(CilMethodBody body)
    {
        var instructions = body.Instructions;

        var probed = new HashSet<int>();
        foreach (var instruction in instructions)
        {
            var code = instruction.OpCode.Code;
            if (code is CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3
                or CilCode.Ldloc_S or CilCode.Ldloca_S or CilCode.Ldloc or CilCode.Ldloca)
                probed.Add(ProbeLocalIndex(instruction));
        }

        for (var i = 1; i < instructions.Count; i++)
        {
            var producer = instructions[i - 1].OpCode.Code;
            var producesAddress = producer is CilCode.Ldarga_S or CilCode.Ldloca_S or CilCode.Ldarga or CilCode.Ldloca;
            if (!producesAddress)
                continue;

            var store = instructions[i].OpCode.Code;
            var storesToLocal = store is CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2
                or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc;
            if (!storesToLocal)
                continue;

            var pointer = instructions[i - 1];
            var dead = GetStoredLocal(instructions[i], body);
            if (dead is null || dead.VariableType.FullName != "System.Object" || probed.Contains(dead.Index))
                continue;

            pointer.ReplaceWithNop();
            instructions[i].ReplaceWithNop();
        }
    }

    /// <summary>
    /// Returns the operand local when the store carries one; otherwise it maps stloc.0 through
    /// stloc.3 to their index. An index outside the body's locals yields null.
    /// </summary>
    private static CilLocalVariable? GetStoredLocal(CilInstruction store, CilMethodBody body)
    {
        if (store.Operand is CilLocalVariable local)
            return local;

        var index = store.OpCode.Code switch
        {
            CilCode.Stloc_0 => 0,
            CilCode.Stloc_1 => 1,
            CilCode.Stloc_2 => 2,
            CilCode.Stloc_3 => 3,
            _ => -1,
        };
        return index < 0 || index >= body.LocalVariables.Count ? null : body.LocalVariables[index];
    }

    /// <summary>
    /// Returns null for a method with no parameters, which classifies as Unchanged.
    /// </summary>
    private static TypeSignature? GetLastConsumedArgumentType(CilInstruction call)
    {
        var parameters = (call.Operand as IMethodDescriptor)?.Signature?.ParameterTypes;
        return parameters is { Count: > 0 } ? parameters[parameters.Count - 1] : null;
    }

    /// <summary>
    /// Slot kinds other than the four handled here leave the constant untouched.
    /// </summary>
    private static void RetypeIntegerZero(CilInstruction constant, SlotKind slot)
    {
        switch (slot)
        {
            case SlotKind.Reference:
                if (NullOriginCensus.Enabled)
                    NullOriginCensus.Tag(constant, "retype<" + NullOriginCensus.TagOf(constant));
                constant.OpCode = CilOpCodes.Ldnull;
                constant.Operand = null;
                break;
            case SlotKind.Int64:
                constant.OpCode = CilOpCodes.Ldc_I8;
                constant.Operand = 0L;
                break;
            case SlotKind.Single:
                constant.OpCode = CilOpCodes.Ldc_R4;
                constant.Operand = 0f;
                break;
            case SlotKind.Double:
                constant.OpCode = CilOpCodes.Ldc_R8;
                constant.Operand = 0d;
                break;
        }
    }

    /// <summary>
    /// Byrefs, pointers, function pointers, generic parameters and a missing type are left
    /// unchanged. Arrays, string and object are references. Int64 and UInt64 map to Int64, and R4
    /// and R8 map to Single and Double. Modifier and pinned wrappers are unwrapped and their base
    /// type is classified. Everything else is resolved to its definition.
    /// </summary>
    private static Slot ClassifySlot(TypeSignature? slotType, CilMethodBody body)
    {
        switch (slotType)
        {
            case null:
            case ByReferenceTypeSignature or PointerTypeSignature or FunctionPointerTypeSignature:
            case GenericParameterSignature:
                return (Slot)SlotKind.Unchanged;

            case SzArrayTypeSignature or ArrayBaseTypeSignature:
                return (Slot)SlotKind.Reference;

            case CorLibTypeSignature corLib:
                var kind = corLib.ElementType switch
                {
                    ElementType.I8 or ElementType.U8 => SlotKind.Int64,
                    ElementType.R4 => SlotKind.Single,
                    ElementType.R8 => SlotKind.Double,
                    ElementType.String or ElementType.Object => SlotKind.Reference,
                    _ => SlotKind.Unchanged,
                };
                return (Slot)kind;

            case CustomModifierTypeSignature custom:
                return ClassifySlot(custom.BaseType, body);

            case PinnedTypeSignature pinned:
                return ClassifySlot(pinned.BaseType, body);

            default:
                return ClassifyResolvableSlot(slotType, body);
        }
    }

    /// <summary>
    /// A missing module, an unresolvable type, or an exception during resolution yields Unchanged.
    /// Reference types yield Reference. Enums stay Unchanged because an integer zero already fits
    /// them. Other value types yield StructDefault carrying the original signature, generic
    /// arguments included.
    /// </summary>
    private static Slot ClassifyResolvableSlot(TypeSignature slotType, CilMethodBody body)
    {
        var module = body.Owner.DeclaringModule;
        if (module is null)
            return (Slot)SlotKind.Unchanged;

        var typeReference = slotType switch
        {
            TypeDefOrRefSignature definition => definition.Type,
            GenericInstanceTypeSignature instance => instance.GenericType,
            _ => null,
        };
        if (typeReference is null)
            return (Slot)SlotKind.Unchanged;

        TypeDefinition? definitionOfType;
        try
        {
            definitionOfType = typeReference as TypeDefinition;
            if (definitionOfType is null)
                module.RuntimeContext.ResolveType(typeReference, module, out definitionOfType);
        }
        catch
        {
            return (Slot)SlotKind.Unchanged;
        }

        if (definitionOfType is null)
            return (Slot)SlotKind.Unchanged;
        if (!definitionOfType.IsValueType)
            return (Slot)SlotKind.Reference;

        return definitionOfType.IsEnum ? (Slot)SlotKind.Unchanged : new Slot(SlotKind.StructDefault, slotType);
    }

    /// <summary>
    /// Every check runs before any instruction is added, so a false return leaves the body empty
    /// for normal generation. On success, the body fills a local state machine with the builder,
    /// this, each argument and a state of -1, calls the builder's Start, and returns the builder's
    /// task unless the method is void.
    /// </summary>
    private static bool TryGenerateAsyncStateMachineWrapper(MethodAnalysisContext context, MethodDefinition definition)
    {
        if (context.Name == "MoveNext"
            && context.DeclaringType is { } ownDeclaringType
            && HasAsyncStateMachineMethods(ownDeclaringType))
        {
            //We are the state machine's own MoveNext - never recurse into ourselves.
            return false;
        }

        if (!TryFindAsyncStartCall(context, out var startCall, out var machineType))
            return false;

        var builderField = FindBuilderField(machineType);
        var stateField = FindStateField(machineType);
        if (builderField is null || stateField is null || !HasAsyncStateMachineMethods(machineType))
            return false;

        var createMethod = FindMethodOnType(builderField.FieldType, "Create", true);
        if (createMethod is null)
            return false;

        var getTaskMethod = context.IsVoid ? null : FindGetTaskMethod(context, builderField.FieldType);
        if (!context.IsVoid && getTaskMethod is null)
            return false;

        //Every argument must reach a field of its own name, as TryFindOwnAsyncStartCall asks; else the native stores stand.
        if (GetArgumentPassingParametersWithFields(machineType, context).Count() != context.Parameters.Count)
            return false;

        AsyncKickoffProbe.Record(context, machineType);
        SynthesisedBodyCensus.Note(definition,
            IsOwnStateMachineType(context, machineType) ? "async-kickoff" : "async-kickoff-foreign");

        var body = definition.CilMethodBody!;
        var module = definition.DeclaringModule!;
        var instructions = body.Instructions;

        var machineLocal = new CilLocalVariable(machineType.ToTypeSignature(module));
        // 2 is the deepest stack the emitted code reaches: ldloca then ldarg for a field store, or
        // ldloca, ldflda, ldloca for Start (the ldflda replaces the first address).
        body.MaxStack = 2;
        body.LocalVariables.Add(machineLocal);

        //__this.<builder>k__BuilderN = Create();
        instructions.Add(CilOpCodes.Ldloca, machineLocal);
        instructions.Add(CilOpCodes.Call, createMethod.ToMethodDescriptor(module));
        instructions.Add(CilOpCodes.Stfld, builderField.ToFieldDescriptor(module));

        if (!context.IsStatic)
        {
            var thisField = FindThisField(machineType, context.DeclaringType);
            if (thisField is not null)
            {
                instructions.Add(CilOpCodes.Ldloca, machineLocal);
                instructions.Add(CilOpCodes.Ldarg_0);
                instructions.Add(CilOpCodes.Stfld, thisField.ToFieldDescriptor(module));
            }
        }

        // index selects the wrapper's own parameter that is copied into the matching state machine
        // field.
        foreach (var (_, parameterField, index) in GetArgumentPassingParametersWithFields(machineType, context))
        {
            instructions.Add(CilOpCodes.Ldloca, machineLocal);
            instructions.Add(CilOpCodes.Ldarg, definition.Parameters[index]);
            instructions.Add(CilOpCodes.Stfld, parameterField.ToFieldDescriptor(module));
        }

        //<>1__stateN = -1
        instructions.Add(CilOpCodes.Ldloca, machineLocal);
        instructions.Add(CilOpCodes.Ldc_I4_M1);
        instructions.Add(CilOpCodes.Stfld, stateField.ToFieldDescriptor(module));

        //builder = <builder>k__BuilderN; builder.Start(ref __this);
        instructions.Add(CilOpCodes.Ldloca, machineLocal);
        instructions.Add(CilOpCodes.Ldflda, builderField.ToFieldDescriptor(module));
        instructions.Add(CilOpCodes.Ldloca, machineLocal);
        // The Start call reference is rebuilt on the builder field's type, so it is called on that
        // builder.
        instructions.Add(CilOpCodes.Call,
            ContextToMethodDescriptor.OnReceiverType(startCall, builderField.FieldType).ToMethodDescriptor(module));

        if (!context.IsVoid)
        {
            //return builder.Task;
            instructions.Add(CilOpCodes.Ldloca, machineLocal);
            instructions.Add(CilOpCodes.Ldflda, builderField.ToFieldDescriptor(module));
            instructions.Add(CilOpCodes.Call, getTaskMethod!.ToMethodDescriptor(module));
        }

        instructions.Add(CilOpCodes.Ret);
        return true;
    }
}
