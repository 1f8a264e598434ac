using System.Collections.Generic;
using System.Collections.Concurrent;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovery of values boxed into a stack slot: the klass word, an all-ones word and the payload
/// word are stored into the slot, and a call then takes the slot's address as its receiver. Such
/// calls are rewritten to take the payload value directly, with the boxed type recorded on the call.
/// </summary>
public static class StackBoxRecovery
{
    /// <summary>
    /// One possible receiver: the call, the stack slot the boxed value was built in, the store of
    /// the payload word, and the store of the klass word if one was found.
    /// </summary>
    public sealed class Candidate
    {
        public readonly Instruction Call;
        public readonly LocalVariable Slot;
        public readonly Instruction PayloadStore;
        public Instruction? KlassStore;

        public Candidate(Instruction call, LocalVariable slot, Instruction payloadStore)
        {
            Call = call;
            Slot = slot;
            PayloadStore = payloadStore;
        }
    }

    public static List<Candidate> Survey(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        return graph != null
            ? Survey(graph, Il2CppRuntimeLayout.PointerSize(method.AppContext.Binary.is32Bit))
            : [];
    }

    internal static List<Candidate> Survey(ISILControlFlowGraph graph, int pointerSize)
    {
        var result = new List<Candidate>();
        Dictionary<LocalVariable, Instruction>? definitions = null;

        foreach (var block in graph.Blocks)
        {
            var instructions = block.Instructions;
            for (var i = 0; i < instructions.Count; i++)
            {
                var call = instructions[i];
                if (ReceiverIndex(call) < 0)
                    continue;

                definitions ??= BuildUniqueDefinitions(graph);
                var receiver = ResolveSlot(call.Operands[ReceiverIndex(call)], definitions);
                if (receiver == null || !ValueTypeStackBufferRecovery.TryGetStackOffset(receiver, out var offset))
                    continue;

                var valueStore = FindReachingStore(instructions, i, offset + pointerSize);
                if (valueStore == null || !IsAllOnes(valueStore.Operands[1]))
                    continue;
                var payloadStore = FindReachingStore(instructions, i, offset + pointerSize * 2);
                if (payloadStore == null)
                    continue;

                result.Add(new Candidate(call, receiver, payloadStore)
                {
                    KlassStore = FindReachingStore(instructions, i, offset),
                });
            }
        }

        return result;
    }

    public static bool Run(MethodAnalysisContext method, IReadOnlyList<Candidate> candidates)
    {
        return Run(candidates,
            method.AppContext.SystemTypes.SystemObjectType,
            method.AppContext.SystemTypes.EnumType,
            new ParameterScope(
                method.DeclaringType?.GenericParameters.Count ?? 0,
                method.GenericParameters.Count),
            StackBoxProbe.Enabled ? $"{method.DeclaringType?.Name}::{method.Name}" : null);
    }

    internal static bool Run(
        IReadOnlyList<Candidate> candidates,
        TypeAnalysisContext objectType,
        TypeAnalysisContext enumType,
        ParameterScope scope = default,
        string? probeName = null)
    {
        var any = false;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var refused = Refuse(candidate, objectType, enumType, scope);
            if (probeName != null)
                StackBoxProbe.Record(probeName,
                    candidate.Call.Address,
                    refused ?? "ok");
            if (refused != null)
                continue;

            var value = candidate.PayloadStore.Operands[1];
            var objectSlot = ObjectSlotOfTheTarget(candidate, objectType, enumType);
            if (objectSlot != null)
                candidate.Call.Operands[0] = objectSlot;

            candidate.Call.Operands[ReceiverIndex(candidate.Call)] = value;
            candidate.Call.BoxedReceiverType = BoxedType(candidate);
            any = true;
        }
        return any;
    }

    internal static string? Refuse(
        Candidate candidate,
        TypeAnalysisContext objectType,
        TypeAnalysisContext enumType,
        ParameterScope scope = default)
    {
        var call = candidate.Call;
        if (ReceiverIndex(call) < 0)
            return "arity";
        if (call.BoxedReceiverType != null)
            return "already";

        var boxed = BoxedType(candidate);
        if (boxed == null)
            return "slot-not-runtimeclass:" + (candidate.Slot.Type?.FullName ?? "null");
        if (candidate.PayloadStore.OpCode != OpCode.Move || candidate.PayloadStore.Operands.Count != 2)
            return "store-gone";
        if (boxed is GenericParameterTypeAnalysisContext unbound
            && !InScope(unbound, scope))
            return "parameter-out-of-scope:" + boxed.FullName;
        if (!IsSingleSlotValue(boxed) && !StoresTheWholeParameter(candidate, boxed))
            return "not-single-slot:" + boxed.FullName;
        if (call.Operands[0] is not MethodAnalysisContext named)
            return "target-unnamed";

        var declaring = named.DeclaringType;
        if (declaring is not { IsValueType: false })
            return "declaring-value:" + (named.DeclaringType?.FullName ?? "null");

        // Either the target accepts the boxed type as it is, or it is a virtual of Object that the
        // receiver can be redirected to.
        if (!AcceptsTheBox(boxed, declaring, objectType, enumType)
            && ObjectSlotOfTheTarget(candidate, objectType, enumType) == null)
            return "receiver-mismatch:" + boxed.FullName + "->" + declaring.FullName;
        if (!CarriesTheBoxedValue(candidate.PayloadStore.Operands[1], boxed))
            return "value-type-mismatch:" + candidate.PayloadStore.Operands[1].GetType().Name + ":"
                + (candidate.PayloadStore.Operands[1] is LocalVariable carried
                    ? carried.Type?.FullName ?? "null"
                    : candidate.PayloadStore.Operands[1].ToString()!);
        return null;
    }

    private static TypeAnalysisContext? BoxedType(Candidate candidate)
    {
        if (candidate.Slot.Type is RuntimeClassTypeAnalysisContext { RepresentedType: { } carried })
            return carried;

        var klassStore = candidate.KlassStore;
        if (klassStore is { OpCode: OpCode.Move, Operands.Count: 2 })
        {
            var klass = klassStore.Operands[1] switch
            {
                RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
                LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass } => runtimeClass.RepresentedType,
                _ => null,
            };
            if (klass != null)
                return klass;
        }

        if (candidate.PayloadStore is { OpCode: OpCode.Move, Operands.Count: 2 }
            && candidate.PayloadStore.Operands[1] is LocalVariable payload
            && payload.Type is GenericParameterTypeAnalysisContext parameter)
        {
            return parameter;
        }

        return null;
    }

    /// <summary>
    /// For a boxed generic parameter whose target's declaring type does not accept it, the
    /// parameterless, non-static, non-new-slot virtual of Object with the target's name, if the
    /// declaring type derives from Object.
    /// </summary>
    private static MethodAnalysisContext? ObjectSlotOfTheTarget(
        Candidate candidate,
        TypeAnalysisContext objectType,
        TypeAnalysisContext enumType)
    {
        if (BoxedType(candidate) is not GenericParameterTypeAnalysisContext unconstrained)
            return null;
        if (candidate.Call.Operands[0] is not MethodAnalysisContext { DeclaringType: { } declaring } target)
            return null;
        if (AcceptsTheBox(unconstrained, declaring, objectType, enumType))
            return null;
        if (target.IsStatic || !target.IsVirtual || target.IsNewSlot || target.Parameters.Count != 0
            || !Inherits(declaring, objectType))
            return null;

        return objectType.Methods.Find(slot
            => slot.Name == target.Name && slot.IsVirtual && !slot.IsStatic && slot.Parameters.Count == 0);
    }

    private static bool InScope(GenericParameterTypeAnalysisContext parameter, ParameterScope scope) =>
        parameter.Index >= 0
        && parameter.Index < (parameter.Type == Il2CppTypeEnum.IL2CPP_TYPE_VAR ? scope.OfTheType : scope.OfTheMethod);

    /// <summary>
    /// Whether the payload word is a local typed as the same generic parameter - same index, same
    /// kind - as the boxed type.
    /// </summary>
    private static bool StoresTheWholeParameter(Candidate candidate, TypeAnalysisContext boxed)
    {
        if (boxed is not GenericParameterTypeAnalysisContext parameter
            || candidate.PayloadStore.Operands[1] is not LocalVariable payloadType
            || payloadType.Type is not GenericParameterTypeAnalysisContext carried)
            return false;

        return carried.Index == parameter.Index && carried.Type == parameter.Type;
    }

    private static int ReceiverIndex(Instruction call)
    {
        var index = call.OpCode switch
        {
            OpCode.Call => 2,
            OpCode.CallVoid => 1,
            _ => -1,
        };
        return index < 0 || call.Operands.Count <= index ? -1 : index;
    }

    private static bool IsSingleSlotValue(TypeAnalysisContext type) =>
        type.IsEnumType || IsNumericPrimitive(type);

    private static bool IsNumericPrimitive(TypeAnalysisContext type) => type.Type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_I1
        or Il2CppTypeEnum.IL2CPP_TYPE_U1
        or Il2CppTypeEnum.IL2CPP_TYPE_I2
        or Il2CppTypeEnum.IL2CPP_TYPE_U2
        or Il2CppTypeEnum.IL2CPP_TYPE_I4
        or Il2CppTypeEnum.IL2CPP_TYPE_U4
        or Il2CppTypeEnum.IL2CPP_TYPE_I8
        or Il2CppTypeEnum.IL2CPP_TYPE_U8
        or Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
        or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
        or Il2CppTypeEnum.IL2CPP_TYPE_R4
        or Il2CppTypeEnum.IL2CPP_TYPE_R8
        or Il2CppTypeEnum.IL2CPP_TYPE_I
        or Il2CppTypeEnum.IL2CPP_TYPE_U => true,
        _ => false,
    };

    /// <summary>
    /// A local carries the boxed value when its type is unknown, is the boxed type, or is a
    /// numeric primitive; any other operand must be numeric.
    /// </summary>
    private static bool CarriesTheBoxedValue(object value, TypeAnalysisContext boxed) =>
        value is LocalVariable variable
            ? variable.Type == null || variable.Type.FullName == boxed.FullName
                || IsNumericPrimitive(variable.Type)
            : value.IsNumeric();

    private static bool AcceptsTheBox(
        TypeAnalysisContext boxed, TypeAnalysisContext declaring,
        TypeAnalysisContext objectType, TypeAnalysisContext enumType)
    {
        // Object's own methods accept any boxed value; a generic parameter is accepted through
        // one of its constraints.
        if (declaring.FullName == objectType.FullName)
            return true;

        if (boxed is GenericParameterTypeAnalysisContext parameter)
        {
            return parameter.ConstraintTypes.Exists(constraint => Inherits(constraint, declaring));
        }

        return declaring.FullName == enumType.FullName
            ? boxed.IsEnumType
            : Inherits(boxed, declaring);
    }

    private static bool Inherits(TypeAnalysisContext type, TypeAnalysisContext ancestor)
    {
        for (var current = type; current != null; current = current.BaseType)
            if (current.FullName == ancestor.FullName)
                return true;
        return false;
    }

    private static bool IsAllOnes(object operand)
    {
        return operand.IsNumeric() && System.Convert.ToString(operand) is "-1" or "18446744073709551615" or "4294967295";
    }

    /// <summary>
    /// Follows moves from uniquely defined locals, at most four hops, to the local whose address
    /// is taken.
    /// </summary>
    private static LocalVariable? ResolveSlot(object operand, Dictionary<LocalVariable, Instruction> definitions)
    {
        for (var hops = 0; hops < 4; hops++)
        {
            switch (operand)
            {
                case AddressOfOperand { Value: LocalVariable wrapped }:
                    return wrapped;
                case LocalVariable local when definitions.TryGetValue(local, out var define)
                                              && define.OpCode == OpCode.Move && define.Operands.Count >= 2:
                    operand = define.Operands[1];
                    break;
                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// The nearest earlier write to the given stack offset, if it is a two-operand move.
    /// </summary>
    private static Instruction? FindReachingStore(IReadOnlyList<Instruction> instructions, int callIndex, int offset)
    {
        for (var j = callIndex - 1; j >= 0; j--)
        {
            var candidate = instructions[j];
            if (candidate.Destination is LocalVariable destination
                && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var storedOffset)
                && storedOffset == offset)
            {
                return candidate.OpCode == OpCode.Move && candidate.Operands.Count == 2 ? candidate : null;
            }
        }

        return null;
    }

    // Locals written exactly once in the graph, mapped to the instruction that writes them.
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitions(ISILControlFlowGraph graph)
    {
        var result = new Dictionary<LocalVariable, Instruction>();
        var seen = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable destination)
                continue;
            if (!seen.Add(destination))
                result.Remove(destination);
            else
                result[destination] = instruction;
        }

        return result;
    }

    /// <summary>
    /// The number of generic parameters of the declaring type and of the method.
    /// </summary>
    public readonly record struct ParameterScope(int OfTheType, int OfTheMethod);
}
