/*
 * Turns lifted ISIL rows, one at a time, into symbolic values and TraceEffects. Values maps each
 * local to what it currently holds, and _next hands out fresh TraceNode ids for values a row
 * produces. A row becomes either a plain binding with no effect or an observable step: a load, a
 * store, an allocation, a delegate creation or a direct call. Read returns false for a row it
 * cannot express. Template mode turns unbound 'this' and parameters into placeholders.
 * Constructor-proof mode adds the metadata, static-call and array patterns and refuses general
 * calls, delegates and object allocation. Copy forks the state so paths can be followed apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    private sealed partial record TraceRoot;

    private sealed record TraceBox(EffectTrace Value);

    internal sealed record MetadataDelegateBinding(
        MethodAnalysisContext Target,
        IReadOnlyCollection<Instruction> Reads,
        bool BoundNullOwner = false,
        bool BoundInstanceOwner = false);

    private sealed partial class TraceReader
    {
        /// <summary>
        /// When true, an unbound 'this' reads as TraceThis and an unbound parameter as a
        /// ParameterSlot; any other unbound local reads as null. When false, every unbound local
        /// reads as a TraceInput.
        /// </summary>
        private readonly bool template;
        /// <summary>
        /// Enables the metadata, static-call and array-allocation patterns in Read; object
        /// allocation, delegates and general calls are then rejected.
        /// </summary>
        private readonly bool constructorProof;
        /// <summary>
        /// Supplies the array type for an array-new helper row whose type operand is not already an
        /// SzArrayTypeAnalysisContext.
        /// </summary>
        private readonly IReadOnlyDictionary<Instruction, SzArrayTypeAnalysisContext>? arrayOrigins;
        /// <summary>
        /// Rows known to load a static field. Such a move yields a fresh node and a Move effect,
        /// even outside proof mode.
        /// </summary>
        private readonly IReadOnlyDictionary<Instruction, FieldAnalysisContext>? staticOrigins;
        /// <summary>
        /// Keyed by the row's native address, unlike the other maps, which are keyed by row.
        /// </summary>
        private readonly IReadOnlyDictionary<ulong, MethodAnalysisContext>? staticCalls;
        private readonly IReadOnlyDictionary<Instruction, NativeConstructorStaticCallProof.Origin>? metadataOrigins;
        /// <summary>
        /// A later binding replaces an earlier one. UnavailableTraceValue marks the result local of
        /// a void call; Value reads it as null.
        /// </summary>
        internal readonly Dictionary<LocalVariable, object?> Values;
        /// <summary>
        /// Rows consumed without an effect: metadata bindings and local-to-local copies of a
        /// TraceNode.
        /// </summary>
        internal readonly List<Instruction> InternalCopies;
        /// <summary>
        /// Carried over by Copy, so a fork continues numbering from the same point.
        /// </summary>
        private int _next;

        public TraceReader(
            bool template,
            bool constructorProof = false,
            IReadOnlyDictionary<Instruction, SzArrayTypeAnalysisContext>? arrayOrigins = null,
            IReadOnlyDictionary<Instruction, FieldAnalysisContext>? staticOrigins = null,
            IReadOnlyDictionary<ulong, MethodAnalysisContext>? staticCalls = null,
            IReadOnlyDictionary<Instruction, NativeConstructorStaticCallProof.Origin>? metadataOrigins = null)
        {
            this.template = template;
            this.constructorProof = constructorProof;
            this.arrayOrigins = arrayOrigins;
            this.staticOrigins = staticOrigins;
            this.staticCalls = staticCalls;
            this.metadataOrigins = metadataOrigins;
            Values = [];
            InternalCopies = [];
        }

        /// <summary>
        /// The fork shares the read-only origin maps but gets its own Values and InternalCopies, so
        /// bindings made on one path do not appear in the other.
        /// </summary>
        internal TraceReader Copy()
        {
            var result = new TraceReader(template, constructorProof, arrayOrigins, staticOrigins, staticCalls, metadataOrigins) { _next = _next };
            foreach (var value in Values) result.Values.Add(value.Key, value.Value);
            result.InternalCopies.AddRange(InternalCopies);
            return result;
        }

        internal object? ReadValue(object? value) => Value(value);

        /// <summary>
        /// Bound locals win first. Unbound locals follow the template rule, and a field's owner is
        /// resolved recursively, giving null when it can't be. A memory operand is accepted only
        /// when it is plain, and it gives null when a base or index is present but unresolved.
        /// Example: [rcx+8h] with rcx bound to TraceNode(3) gives TraceMemory(TraceNode(3), null,
        /// 8, scale, size). Types, methods, strings and numbers pass through; anything else is
        /// null.
        /// </summary>
        private object? Value(object? value) => value switch
        {
            null => null,
            LocalVariable local when Values.TryGetValue(local, out var bound) => bound == UnavailableTraceValue ? null : bound,
            LocalVariable { IsThis: true } when template => TraceThis,
            LocalVariable { ParameterIndex: >= 0 } local when template => new ParameterSlot(local.ParameterIndex),
            LocalVariable local when !template => new TraceInput(local),
            LocalVariable => null,
            FieldReference { Parent: { } owner } field => Value(owner) is { } parentValue ? new TraceField(Underlying(field.Field), parentValue) : null,
            FieldReference { Local: { } owner } field => Value(owner) is { } localValue ? new TraceField(Underlying(field.Field), localValue) : null,
            FieldReference { Field.IsStatic: true } field => new TraceField(field.Field, null),
            FieldAnalysisContext { IsStatic: true } field => new TraceField(field, null),
            MemoryOperand operand when !operand.IsRecoveredLane && !operand.IsWholeValueCopy && !operand.IsExactWidthView => operand.Base is not null && Value(operand.Base) is null || operand.Index is not null && Value(operand.Index) is null ? null : new TraceMemory(Value(operand.Base), Value(operand.Index), operand.Addend, operand.Scale, operand.ValueSize),
            TypeAnalysisContext or MethodAnalysisContext or string => value,
            _ => MiscExtensions.IsNumeric(value) ? value : null,
        };

        /// <summary>
        /// True means the row was absorbed. Effect is set only for an observable step. Patterns are
        /// tried in order and the first match wins.
        /// </summary>
        internal bool Read(Instruction row, out TraceEffect? effect)
        {
            effect = null;
            if (row.NumericConversion.HasValue || row.WidthExtension.HasValue || row.NarrowArithmeticBytes.HasValue) return false;
            // Binds the copied local without an effect.
            if (constructorProof && metadataOrigins?.TryGetValue(row, out var proved) == true && row.OpCode == OpCode.Move && row.Destination is LocalVariable copied) { Values[copied] = new TraceMetadata(proved); InternalCopies.Add(row); return true; }
            // The call is recognised by its native address and accepted only when Signature
            // accepts the target. The effect records the target and the fresh result node, with no
            // arguments.
            if (constructorProof && row.Address != 0 && staticCalls?.TryGetValue(row.Address, out var target) == true && row.OpCode == OpCode.Call && row.Operands is [MethodAnalysisContext, LocalVariable result] && NativeConstructorStaticCallProof.Signature(target))
            {
                var value = new TraceNode(_next++);
                Values[result] = value;
                effect = new TraceEffect(OpCode.Call, target, value);
                return true;
            }
            if (staticOrigins?.TryGetValue(row, out var field) == true && row.OpCode == OpCode.Move && row.Destination is LocalVariable copiedField)
            {
                var value = new TraceNode(_next++);
                Values[copiedField] = value;
                effect = new TraceEffect(OpCode.Move, value, new TraceField(field, null));
                return true;
            }
            // A generic array type or an unresolved length does not match here. The row then falls
            // through, and in proof mode it is rejected at the check below.
            if (constructorProof && row.OpCode == OpCode.Call && row.Operands is [string and ("il2cpp_array_new_specific" or "il2cpp_vm_array_new_specific"), LocalVariable array, var arrayType, var length])
            {
                var origin = arrayType as SzArrayTypeAnalysisContext ?? arrayOrigins?.GetValueOrDefault(row);
                if (origin is not null && !GenericInstantiation.HasAnyGenericParameters(origin) && Value(length) is { } count)
                {
                    var reservation = new TraceNode(_next++);
                    Values[array] = reservation;
                    effect = new TraceEffect(OpCode.Call, "$native-vector-allocation", reservation, origin, count);
                    return true;
                }
            }
            // The source must resolve. Loading a field or memory cell into a local makes a fresh
            // node and a Move effect, so the load keeps its place in order. Any other value is
            // aliased with no effect. Example: mov rax,[rcx+10h] with rcx as node 1 gives node 2
            // and Move(node 2, TraceMemory(node 1, …, 16, …)).
            if (row.OpCode == OpCode.Move && row.Operands is [{ } to, { } from])
            {
                var copiedValue = Value(from);
                if (copiedValue is null) return false;
                if (to is LocalVariable id)
                {
                    if (copiedValue is TraceField or TraceMemory)
                    {
                        var copy = new TraceNode(_next++);
                        Values[id] = copy;
                        effect = new TraceEffect(OpCode.Move, copy, copiedValue);
                    }
                    else
                    {
                        Values[id] = copiedValue;
                        // Copies of placeholders or constants are not recorded.
                        if (copiedValue is TraceNode) InternalCopies.Add(row);
                    }
                    return true;
                }
                // A store is accepted only into a field or memory cell, and never of a metadata
                // value.
                if (copiedValue is TraceMetadata) return false;
                var destination = Value(to);
                if (destination is not TraceField and not TraceMemory) return false;
                effect = new TraceEffect(OpCode.Move, destination, copiedValue);
                return true;
            }
            // A target that resolves to null, including a null operand, rejects the row.
            if (row.OpCode == OpCode.NewDelegate && row.Operands is [LocalVariable delegateResult, TypeAnalysisContext delegateType, var delegateTarget, MethodAnalysisContext producedMethod])
            {
                if (constructorProof) return false;
                if (Value(delegateTarget) is not { } reconstructedTarget) return false;
                var delegateValue = new TraceNode(_next++);
                Values[delegateResult] = delegateValue;
                effect = new TraceEffect(OpCode.NewDelegate, delegateValue, delegateType, reconstructedTarget, producedMethod);
                return true;
            }
            // Only reference types that are neither abstract nor interfaces are accepted as
            // allocations.
            if (row.OpCode == OpCode.Call && row.Operands is [string helper, LocalVariable allocation, var objectType] && IsObjectNewHelper(helper) && GetRuntimeClassType(objectType) is { IsValueType: false, IsAbstract: false, IsInterface: false } runtimeType)
            {
                if (constructorProof) return false;
                var allocated = new TraceNode(_next++);
                Values[allocation] = allocated;
                effect = new TraceEffect(OpCode.Call, "$native-allocation", allocated, runtimeType);
                return true;
            }
            // Only general calls remain past this point, and proof mode never accepts them.
            if (constructorProof) return false;
            // Only direct calls with no generic parameters and no hidden return buffer match. For
            // these the operands after the prefix line up with the declared parameters.
            if (row.OpCode is OpCode.Call or OpCode.CallVoid && row.Operands.FirstOrDefault() is MethodAnalysisContext { IsAbstract: false, IsVirtual: false } method && method.GenericParameters.Count == 0 && method.DeclaringType is { GenericParameters.Count: 0 } && !GenericInstantiation.HasAnyGenericParameters(method.DeclaringType) && !X64CallingConventionResolver.IsReturningAnOversizedStructure(method) && !X64CallingConventionResolver.UsesGenericReturnBuffer(method))
            {
                var hasConstructionMarker = row.OpCode == OpCode.Call && row.Operands.Contains("$object-construction");
                // A Call row holds the method and a result local before its arguments, and a
                // CallVoid row holds only the method. The instance argument is counted unless the
                // method is static or the construction marker is present. Example: an instance
                // method with 2 parameters via Call needs at least 2 + 3 = 5 operands.
                var prefix = row.OpCode == OpCode.Call ? 2 : 1;
                var suffix = method.Parameters.Count + (method.IsStatic || hasConstructionMarker ? 0 : 1);
                if (row.Operands.Count < prefix + suffix) return false;
                var operands = new List<object?> { method };
                // True exactly when the declared return type is void and there is no construction
                // marker; the effect is then CallVoid.
                var returns = !hasConstructionMarker && method.ReturnType.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID;
                if (row.OpCode == OpCode.Call)
                {
                    if (row.Operands.ElementAtOrDefault(1) is not LocalVariable callResult) return false;
                    // A void method called through a Call row still names a result local, which is
                    // marked unavailable.
                    if (returns) Values[callResult] = UnavailableTraceValue;
                    else operands.Add(Values[callResult] = new TraceNode(_next++));
                }
                else if (!returns) return false;
                // Any argument that cannot be resolved rejects the whole row.
                foreach (var supplied in row.Operands.Skip(prefix).Take(suffix))
                {
                    var value = Value(supplied);
                    if (value is null) return false;
                    operands.Add(value);
                }
                if (hasConstructionMarker) operands.Add("$object-construction");
                // Operand order: the method, the result node for Call, the resolved arguments,
                // then the marker if present.
                effect = new TraceEffect(returns ? OpCode.CallVoid : OpCode.Call, [.. operands]);
                return true;
            }
            return false;
        }
    }
}
