/*
 * Turns a symbolic byte payload describing an aggregate's contents into a tree of scalar plans,
 * then lowers that tree into new locals and instructions in a method's control flow graph. Plan
 * classifies a payload as a constant, a nominal local or field, a captured scalar, a call result,
 * an input field reference, or a Move or two-input computation over recursively planned inputs.
 * NominalLocals, Operations and ScalarCalls walk a finished tree to collect what it depends on.
 * Emit lowers the tree depth-first, and its shared snapshots dictionary makes each capture key or
 * call produce at most one local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A computation node: Capture is the instruction the emitted code is placed before, Lane
/// distinguishes several results captured at the same instruction, and Inputs holds already planned
/// children.
/// </summary>
internal sealed record AggregateExpressionPlan(Instruction Capture, int Lane, TypeAnalysisContext Type,
    OpCode Operation, TypeAnalysisContext? InputType, IReadOnlyList<object> Inputs
)
{
    internal sealed record Scalar(Instruction Capture, object Source, TypeAnalysisContext Type);
    internal sealed record NominalScalar(LocalVariable Local);
    internal sealed record ScalarCall(Instruction Call, LocalVariable Destination, TypeAnalysisContext Type);

    internal static object? Plan(AggregateByteValue payload, TypeAnalysisContext type,
        IReadOnlyDictionary<(Instruction Transfer, int Ordinal), LocalVariable>? nominal, int depth = 0)
    {
        // A null here propagates through the Any check below, so an over-deep payload fails the
        // whole plan rather than part of it.
        if (depth >= 128)
            return null;

        // A composite whose only piece sits at offset 0 is treated as that piece itself,
        // repeatedly, before any matching.
        while (payload is AggregateByteValue.Compose singleton &&
               singleton.Pieces is { Count: 1 } pieces && pieces[0].Offset == 0)
            payload = pieces[0].Value;

        var constant = AggregateMemoryBytes.Constant(payload);
        if (constant is not null)
            return AggregateValueModel.Scalar(type.Type, constant);
        if (AggregateValueModel.Nominal(payload, type, nominal) is { } exact)
            return exact;

        var width = AggregateValueModel.PrimitiveWidth(type.Type);
        // Width is 0 for non-primitive types, so this case needs a primitive that the output
        // covers exactly: for an Int32, Extent 4, Width 4 and Offset 0.
        if (payload is AggregateByteValue.CallOutput nativeOutput &&
            nominal?.TryGetValue((nativeOutput.Result.Transfer, nativeOutput.Result.Ordinal),
                out var exactResult) == true &&
            ReferenceEquals(exactResult.Type, type) &&
            ReferenceEquals(nativeOutput.Result.TypeIdentity, type) && width > 0 &&
            nativeOutput.Extent == width && nativeOutput.Width == width && nativeOutput.Offset == 0)
            return new NominalScalar(exactResult);
        // An untyped value falls back to the identity recorded with the scalar for the reference
        // comparison.
        if (payload is AggregateByteValue.Scalar { Type: var representation, Width: var primitiveWidth } source &&
            representation == type.Type && primitiveWidth == width &&
            (ReferenceEquals(source.Value.Type, type) ||
             source.Value.Type is null && ReferenceEquals(source.Identity, type)))
            return new Scalar(source.Capture, source.Value, type);
        if (payload is AggregateByteValue.ScalarCall call && call.Width == width &&
            ReferenceEquals(call.Type, type))
            return new ScalarCall(call.Call, call.Destination, type);
        // The field's own type is the last element of its path; the parameter must be untyped or
        // typed as the owner.
        if (payload is AggregateByteValue.InputField input && input.Field.Width == width &&
            ReferenceEquals(input.Field.Path[^1].FieldType, type) &&
            (input.Parameter.Type is null || ReferenceEquals(input.Parameter.Type, input.Owner)))
            return new Scalar(input.Capture, AggregateValueModel.Reference(input.Parameter, input.Field), type);

        // Anything else must be a computation in the same type domain and width, or planning
        // fails.
        if (payload is not AggregateByteValue.Computation computation ||
            computation.Type != type.Type || computation.Width != width)
            return null;
        var inputType = TypeForDomain(type.AppContext, computation.InputType);
        // Move takes exactly one input and every other operation exactly two; only I4, I8, R4 and
        // R8 domains map to a type.
        if (inputType is null ||
            computation.Inputs.Count != (computation.Operation == OpCode.Move ? 1 : 2))
            return null;
        // Inputs are planned against the input domain, not the target type, so a Move's operand
        // may differ from its result.
        var plannedInputs = computation.Inputs.Select(input => Plan(input, inputType, nominal, depth + 1))
            .ToArray();
        if (plannedInputs.Any(input => input is null))
            return null;
        return new AggregateExpressionPlan(computation.Capture, computation.Lane, type,
            computation.Operation, inputType, plannedInputs.Select(input => input!).ToArray());
    }

    private static TypeAnalysisContext? TypeForDomain(ApplicationAnalysisContext app, Il2CppTypeEnum type)
        => type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_I4 => app.SystemTypes.SystemInt32Type,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 => app.SystemTypes.SystemInt64Type,
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => app.SystemTypes.SystemSingleType,
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => app.SystemTypes.SystemDoubleType,
            _ => null
        };

    internal static IEnumerable<LocalVariable> NominalLocals(object value) => value switch
    {
        AggregateValueModel.NominalField field => [field.Local],
        NominalScalar scalar => [scalar.Local],
        AggregateExpressionPlan plan => plan.Inputs.SelectMany(NominalLocals),
        _ => []
    };

    /// <summary>
    /// Post-order: every child's capture instruction comes before its parent's.
    /// </summary>
    internal static IEnumerable<Instruction> Operations(object value) => value is not AggregateExpressionPlan plan
        ? []
        : plan.Inputs.SelectMany(Operations).Append(plan.Capture);

    internal static IEnumerable<ScalarCall> ScalarCalls(object value) => value switch
    {
        ScalarCall call => [call],
        AggregateExpressionPlan plan => plan.Inputs.SelectMany(ScalarCalls),
        _ => []
    };

    /// <summary>
    /// Returns a local, a field reference, or the value unchanged (for example a constant),
    /// inserting instructions as a side effect.
    /// </summary>
    internal static object Emit(MethodAnalysisContext method, object value,
        Dictionary<(Instruction Capture, object Source), LocalVariable> snapshots)
    {
        if (value is AggregateValueModel.NominalField field)
            return AggregateValueModel.Reference(field.Local, field.Field);
        if (value is NominalScalar nominal)
            return nominal.Local;
        if (value is ScalarCall scalarCall)
        {
            // A call is keyed by its destination, so a second occurrence of the same call reuses
            // the local made by the first.
            var callKey = (scalarCall.Call, (object)scalarCall.Destination);
            if (snapshots.TryGetValue(callKey, out var existingCallResult))
                return existingCallResult;

            var callResult = "aggregate_call_scalar_" + method.Locals.Count;
            var snapshot = new LocalVariable(callResult,
                    new Register(null, callResult), scalarCall.Type) { TypeFromCallSignature = true };
            method.Locals.Add(snapshot);
            // The call's second operand is replaced with the new local, so the call's result is
            // read from that local.
            scalarCall.Call.Operands[1] = snapshot;
            snapshots.Add(callKey, snapshot);
            return snapshot;
        }

        var plan = value as AggregateExpressionPlan;
        var scalar = value as Scalar;
        if (plan is null && scalar is null)
            return value;

        var capture = plan?.Capture ?? scalar!.Capture;
        // Plans key on their boxed lane and scalars on their source, so equal keys at one capture
        // share one local.
        var key = (capture, plan is null ? scalar!.Source : (object)plan.Lane);
        if (snapshots.TryGetValue(key, out var existing))
            return existing;
        var type = plan?.Type ?? scalar!.Type;
        var name = "aggregate_scalar_" + method.Locals.Count;
        var local = new LocalVariable(name, new Register(null, name), type);
        method.Locals.Add(local);
        // Children are emitted first, so their instructions are inserted before this one at the
        // same capture point.
        var operands = plan is null
            ? [local, scalar!.Source]
            : new[] { local }.Concat(plan.Inputs.Select(source => Emit(method, source, snapshots))).ToArray();
        var instruction = new Instruction(capture.Index, plan?.Operation ?? OpCode.Move, operands)
        {
            Address = capture.Address, PreservesReadTiming = true
        };
        // The conversion pair is (result type, input type), e.g. Int64 from Int32 for a widening
        // Move.
        if (plan?.Operation == OpCode.Move)
            instruction.NumericConversion = (type, plan.InputType!);
        var block = method.ControlFlowGraph!.FindBlockByInstruction(capture);
        // The new instruction goes directly before the capture, reading the value at that point in
        // the block.
        block.Instructions.Insert(block.Instructions.IndexOf(capture), instruction);
        snapshots.Add(key, local);
        return local;
    }
}
