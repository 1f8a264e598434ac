using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.BinaryStructures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cpp2IL.Core.Analysis;

internal static class NativeEmbeddedArgumentReplay
{
    private sealed record Pending(CustomAttribute[] Attributes, IReadOnlyList<IMethodDescriptor> Calls);
    internal sealed class State
    {
        internal bool Enabled;
        internal bool Candidate;
        internal bool Surveying = true;
        internal readonly HashSet<(ulong Address, MethodAnalysisContext Target)> OriginalBindings = [];
        internal bool SuppressNaming;
        internal bool UnanchoredBinding;
    }
    private static readonly ConditionalWeakTable<MethodAnalysisContext, State> States = new();
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Pending> Emitted = new();
    private static readonly ConditionalWeakTable<MethodAnalysisContext, object> Suppressed = new();

    internal static Action? SaveCompletion(MethodAnalysisContext method)
    {
        Emitted.TryGetValue(method, out var pending);
        return () =>
        {
            Emitted.Remove(method);
            if (pending != null) Emitted.Add(method, pending);
        };
    }

    internal static bool? TrimmingMode(MethodAnalysisContext method)
    {
        if (!States.TryGetValue(method, out var state)) return null;
        if (!state.Enabled) return state.Surveying ? false : null;
        return true;
    }
    internal static bool NewContractsEnabled(MethodAnalysisContext method) => States.TryGetValue(method, out var state) && state.Enabled;
    internal static bool CanBind(MethodAnalysisContext method, TypeAnalysisContext result) => !result.IsValueType || NewContractsEnabled(method);
    internal static void Bound(MethodAnalysisContext method, Instruction call, MethodAnalysisContext target)
    {
        if (!States.TryGetValue(method, out var state)) return;
        if (call.Address == 0) state.UnanchoredBinding = true;
        if (!state.Enabled) state.OriginalBindings.Add((call.Address, target));
    }
    internal static void Inspected(MethodAnalysisContext method) { if (States.TryGetValue(method, out var state)) state.Candidate = true; }

    internal static void Analyze(MethodAnalysisContext method, Action analyze)
    {
        Emitted.Remove(method);
        if ((method.AppContext.ValueModel & ValueModelMode.Scalar) == 0)
        {
            analyze();
            return;
        }
        var state = new State { SuppressNaming = Suppressed.TryGetValue(method, out _) };
        if (state.SuppressNaming) state.Surveying = false;
        States.Add(method, state);
        try
        {
            if (state.SuppressNaming)
            {
                analyze();
                return;
            }
            var managed = method.GetExtraData<MethodDefinition>("AsmResolverMethod");
            var attributes = managed?.CustomAttributes.ToArray();
            IReadOnlyList<IMethodDescriptor> originalCalls = Array.Empty<IMethodDescriptor>();
            RunAnalyses(state, analyze, method.ResetAnalysis, () =>
            {
                if (state.Surveying && managed?.DeclaringModule is { } module)
                {
                    originalCalls = CaptureManagedCalls(method, module)!;
                    if (originalCalls is null) return null;
                }
                return BindingsPreserved(method, state) ? Inaccessible(method) : null;
            }, reason => LayoutProbe.RecordNote("embedded-arity-replay-refused", [method.FullName, reason]),
                () => CompletedAnalysisSnapshot.Save(method));
            if (state.Enabled && attributes is not null) Emitted.Add(method, new Pending(attributes, originalCalls));
        }
        finally { States.Remove(method); }
    }
    private static bool BindingsPreserved(MethodAnalysisContext method, State state)
    {
        if (state.UnanchoredBinding) return false;
        if (!state.Enabled) return true;
        if (method.ControlFlowGraph is null) return false;
        var actual = new HashSet<(ulong, MethodAnalysisContext)>();
        foreach (var instruction in method.ControlFlowGraph.Instructions)
            if (instruction.IsCall && instruction.Operands[0] is MethodAnalysisContext target) actual.Add((instruction.Address, target));
        return state.OriginalBindings.IsSubsetOf(actual);
    }

    internal static bool CompleteCallEmission(ApplicationAnalysisContext app, Action<MethodDefinition, MethodAnalysisContext> recover) => CompleteEmission(app, recover, true);
    internal static bool CompleteEmitted(ApplicationAnalysisContext app, Action<MethodDefinition, MethodAnalysisContext> recover) => CompleteEmission(app, recover, false);
    private static bool CompleteEmission(ApplicationAnalysisContext app, Action<MethodDefinition, MethodAnalysisContext> recover, bool callsOnly)
    {
        var runtime = app.GetExtraData<RuntimeContext>("AsmResolverRuntimeContext");
        var any = false;
        foreach (var method in app.AssembliesToProcess.SelectMany(a => a.Types).SelectMany(t => t.Methods)) any |= CompleteEmission(method, runtime, recover, callsOnly);
        return any;
    }
    internal static bool CompleteCallEmission(MethodAnalysisContext caller, RuntimeContext runtime, Action<MethodDefinition, MethodAnalysisContext> recover)
        => CompleteEmission(caller, runtime, recover, true);
    internal static bool CompleteEmitted(MethodAnalysisContext caller, RuntimeContext runtime, Action<MethodDefinition, MethodAnalysisContext> recover)
        => CompleteEmission(caller, runtime, recover, false);
    private static bool CompleteEmission(MethodAnalysisContext caller, RuntimeContext runtime, Action<MethodDefinition, MethodAnalysisContext> recover, bool callsOnly)
    {
        if (!Emitted.TryGetValue(caller, out var pending)) return false;
        if (caller.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { } method)
        {
            Emitted.Remove(caller); return false;
        }
        var reasons = callsOnly ? new Dictionary<string, int>() : EmittedFieldAccesses(method, runtime);
        if (callsOnly)
            foreach (var target in MissingManagedCalls(method, pending.Calls))
                reasons["call:" + target.FullName] = 1;
        if (callsOnly && reasons.Count == 0) return false;
        // The reference taken from ConditionalWeakTable.TryGetValue is only kept alive by this frame. The caller and original method must remain live until the complete recovery in try returns.
        Emitted.Remove(caller);
        if (reasons.Count == 0) return false;
        if (LayoutProbe.Enabled) foreach (var reason in reasons) LayoutProbe.RecordNote("embedded-emitted-read-view", [caller.FullName, reason.Key, reason.Value.ToString()]);
        caller.ResetAnalysis();
        method.CustomAttributes.Clear();
        foreach (var attribute in pending.Attributes) method.CustomAttributes.Add(attribute);
        if (InjectedMark.RendersAsLambda(method))
            foreach (var marker in method.DeclaringType!.CustomAttributes.Where(a => a.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected" && a.Signature?.FixedArguments.LastOrDefault()?.Element?.ToString() == method.Name?.ToString()).ToArray())
                method.DeclaringType.CustomAttributes.Remove(marker);
        Suppressed.Add(caller, new());
        try { recover(method, caller); }
        finally { Suppressed.Remove(caller); }
        return true;
    }
    internal static bool FinishDeferred(MethodAnalysisContext caller, MethodDefinition method)
    {
        // A sole direct body consumer still has one structural question: whether any managed call remained. An edge or cast strategy may indirectly own the method body; its original managed call then no longer asks whether emission is complete.
        if (!Emitted.TryGetValue(caller, out var pending)) return false;
        Emitted.Remove(caller);
        return MissingManagedCalls(method, pending.Calls).Count == 0;
    }
    internal static IReadOnlyList<IMethodDescriptor>? CaptureManagedCalls(MethodAnalysisContext caller, ModuleDefinition module)
    {
        if (caller.ControlFlowGraph is null) return null;
        var calls = new List<IMethodDescriptor>();
        foreach (var instruction in caller.ControlFlowGraph.Instructions)
        {
            if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext target) continue;
            try { calls.Add(ContextToMethodDescriptor.ToMethodDescriptor(target, module)); } catch { return null; }
        }
        return calls;
    }
    internal static IReadOnlyList<IMethodDescriptor> MissingManagedCalls(MethodDefinition method, IReadOnlyList<IMethodDescriptor> required)
    {
        var actual = (method.CilMethodBody?.Instructions
            .Where(row => row.OpCode.Code is CilCode.Call or CilCode.Callvirt or CilCode.Newobj or CilCode.Jmp)
            .Select(row => row.Operand).OfType<IMethodDescriptor>().ToList()) ?? [];
        var missing = new List<IMethodDescriptor>();
        foreach (var target in required)
        {
            var index = actual.FindIndex(candidate => SignatureComparer.Default.Equals(candidate, target));
            if (index < 0) missing.Add(target);
            else actual.RemoveAt(index);
        }
        return missing;
    }
    internal static Dictionary<string, int> EmittedFieldAccesses(MethodDefinition method, RuntimeContext? runtime)
    {
        var reasons = new Dictionary<string, int>();
        if (method.CilMethodBody is null) return reasons;
        // Recovery treats an unconsumed native scalar result as void. Direct CIL representational members with no definition or no claim to accessibility must still use the new contract. Native accessibility is evidence against naming that member.
        if (method.CilMethodBody.LocalVariables.Any(v => v.VariableType.ElementType == AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void)) reasons["void-local"] = 1;
        foreach (var row in method.CilMethodBody.Instructions)
        {
            if (row.OpCode.Code is not (CilCode.Ldfld or CilCode.Ldflda or CilCode.Stfld or CilCode.Ldsfld or CilCode.Ldsflda or CilCode.Stsfld)) continue;
            if (row.Operand is not IFieldDescriptor descriptor) continue;
            var target = descriptor as FieldDefinition;
            if (target is null && runtime is not null) try { descriptor.Resolve(runtime, out target); } catch { }
            var member = descriptor.FullName;
            if (target is null)
            {
                var key = "unresolved:" + member;
                reasons[key] = reasons.GetValueOrDefault(key) + 1;
            }
            else
            {
                var scope = method.DeclaringType;
                if (scope is null || !target.IsAccessibleFromType(scope, runtime))
                {
                    var key = target.FullName;
                    reasons[key] = reasons.GetValueOrDefault(key) + 1;
                }
            }
        }
        return reasons;
    }
    // The first analysis both proves the method is in the new contract's practical domain and constructs the fragment references consumed by the immediate replay. References from that fragment cannot be used after the fragment has been rebuilt.
    internal static void RunAnalyses(State state, Action analyze, Action reset, Func<Dictionary<string, int>?> capture, Action<string> refused, Func<Action?>? saveBaseline = null)
    {
        analyze();
        if (!state.Candidate || capture() is not { } baseline) return;
        Action? recover = null;
        try { recover = saveBaseline?.Invoke(); } catch { }
        state.Surveying = false;
        state.Enabled = true;
        reset();
        try { analyze(); }
        catch (Exception exception)
        {
            state.Enabled = false; refused(exception.GetType().Name);
            if (recover is not null) recover(); else { reset(); analyze(); }
            return;
        }
        // An inaccessible read now yields an unavailable placeholder whose method continuations can be completed later by the deferred-access machinery. A newly discovered runtime-member continuation reached through a retained read is not one of these deferred bindings; rendering it can print the underlying shared method's unconstrained type and lose the carried descriptor's type context. The accepted replay must therefore contain a demand snapshot no larger than the baseline.
        if (capture() is { } timed && timed.All(p => baseline.TryGetValue(p.Key, out var count) && p.Value <= count)) return;
        state.Enabled = false; refused("member-access");
        if (recover is not null) recover(); else { reset(); analyze(); }
    }
    internal static bool AccessibleFinal(MethodAnalysisContext caller) { var unresolved = Inaccessible(caller); return unresolved is { Count: 0 }; }
    private static TypeAnalysisContext? View(object operand) => operand switch { LocalVariable l => l.Type, FieldReference r => r.Field.FieldType, _ => null };
    internal static bool HasConflictingCallInputs(Instruction row)
    {
        if (!row.IsCall || row.Operands[0] is not MethodAnalysisContext target || target.Name == ".ctor") return false;
        var first = row.OpCode == OpCode.Call ? 2 : 1;
        if (!target.IsStatic && first < row.Operands.Count && View(row.Operands[first]) is { } thisValue && target.DeclaringType is { } declaringType && ((thisValue as ByRefTypeAnalysisContext)?.ElementType ?? thisValue).IsAssignableTo(declaringType) is false) return true;
        for (var i = 0; i < target.Parameters.Count; i++)
        {
            var operandIndex = first + (target.IsStatic ? 0 : 1) + i; if (operandIndex >= row.Operands.Count) continue;
            if (View(row.Operands[operandIndex]) is not { } actual2) continue;
            var expected = target.Parameters[i].ParameterType;
            if (actual2 is ByRefTypeAnalysisContext r1) actual2 = r1.ElementType; if (expected is ByRefTypeAnalysisContext r2) expected = r2.ElementType;
            // This is a compatibility oracle, not native scalar strictness. Native values may differ in IL width, but reference and value kinds must remain inhabitable.
            if (actual2.IsValueType != expected.IsValueType) return true;
            if (!actual2.IsValueType && !actual2.IsAssignableTo(expected) && !expected.IsAssignableTo(actual2)) return true;
        }
        return false;
    }
    internal static bool HasManagedBitInputs(Instruction row)
    {
        if (row.OpCode is not (OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not)) return false;
        return row.Operands.Skip(1).Any(operand =>
        {
            if (operand is AddressOfOperand) return true;
            var type = View(operand); return type is not null && !type.IsValueType && type is not PointerTypeAnalysisContext;
        });
    }
    internal static Dictionary<string, int>? Inaccessible(MethodAnalysisContext caller)
    {
        if (caller.ControlFlowGraph is null || caller.DeclaringType is not { } scope) return null;
        var accesses = new Dictionary<string, int>();
        var declaredResults = NativeEmbeddedMethodConsumers.NamedCallResults(caller);
        // A selected call alias identifies a representational runtime-member slot and therefore needs only the member's declared view. Every other value remains bound to its promoted consumer view. Retaining call results in both sets made a mixed native truncation require a representational constructor-alias member even when the direct caller was sufficient.
        var incompleteIndex = false;
        var inaccessibleCall = false;
        var incompleteAggregate = false;
        TypeAnalysisContext? AccessType(object operand) => operand is LocalVariable lv && declaredResults.TryGetValue(lv, out var declared) ? declared : View(operand);
        void RecordAccess(Instruction row, string member)
        {
            var key = row.Address.ToString("X") + ":" + member;
            accesses[key] = accesses.GetValueOrDefault(key) + 1;
        }
        void RecordField(Instruction row, FieldAnalysisContext field, bool read, int width)
        {
            if (IlGenerator.IsFieldVisibleFrom(field, caller)) return;
            // A bounded full-word representational view served from the field's explicit offset is also a read contract, even over a non-visible managed field. Defensive inlines also read metadata constants, sequence tables, and opaque handles at the native parameter width; those are read-only aliases over the same explicit layout. Their declared representations remain non-visible for direct metadata naming and ABI choices. Stores and all other non-visible metadata operations are still separate public consumers.
            if (read && width == caller.AppContext.Binary.PointerSizeBytes && NewContractsEnabled(caller) && NativeReadableFieldView.CanRead(caller, field)) return;
            RecordAccess(row, field.DeclaringType!.DeclaringAssembly.Name + "!" + field.DeclaringType.FullName + "::" + field.Name + ":" + field.FieldType.FullName);
        }
        void Walk(Instruction row, object operand, bool read = true)
        {
            switch (operand)
            {
                case FieldReference reference:
                    RecordField(row, reference.Field, read, reference.Access?.Item2 ?? 0);
                    Walk(row, reference.Parent);
                    break;
                case FieldAnalysisContext bound:
                    RecordField(row, bound, read, 0);
                    break;
                case AddressOfOperand indirect: Walk(row, indirect.Value, false); break;
                case MemoryOperand memory:
                    {
                        var indexType = AccessType(memory.Index);
                        // A local exposes declared references. An unresolved variable index into a runtime metadata block is representational, while in a primitive buffer it remains a genuine mixed reference/integer index.
                        incompleteIndex |= indexType is not null && !indexType.IsValueType && indexType is not PointerTypeAnalysisContext && indexType is not ByRefTypeAnalysisContext;
                        var baseType = AccessType(memory.Base);
                        if (memory.Index is not null && baseType is SzArrayTypeAnalysisContext array && array.ElementType.IsValueType && array.ElementType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
                            && (!GenericFieldLayout.TryGetInlineSizeAndAlignment(array.ElementType, caller.AppContext.Binary.PointerSizeBytes, 0, false, out var size, out _) || memory.ValueSize != size))
                            incompleteAggregate = true;
                        // A direct raw runtime-data offset or a bounded layout view below a representational projection has declared CLR leaves.
                        if (memory.Index is null && baseType is not null && baseType is not RuntimeClassTypeAnalysisContext and not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext && MetadataResolver.TryFindLeafFieldPath(baseType, memory.Addend, memory.ValueSize, caller, out var fields))
                            for (var i = 0; i < fields.Count; i++) RecordField(row, fields[i], read || i != fields.Count - 1, memory.ValueSize);
                        Walk(row, memory.Base);
                        Walk(row, memory.Index);
                        break;
                    }
            }
        }
        bool IsAccessible(MethodAnalysisContext method)
        {
            if (ReferenceEquals(method.DeclaringType, scope)) return true;
            if (method.DeclaringType is null || !method.DeclaringType.IsAccessibleTo(scope)) return false;
            return method.Visibility switch
            {
                System.Reflection.MethodAttributes.Public => true,
                System.Reflection.MethodAttributes.Assembly => method.DeclaringType?.DeclaringAssembly == scope.DeclaringAssembly,
                System.Reflection.MethodAttributes.Family => method.DeclaringType != null && scope.IsAssignableTo(method.DeclaringType),
                System.Reflection.MethodAttributes.FamORAssem => method.DeclaringType != null && (method.DeclaringType.DeclaringAssembly == scope.DeclaringAssembly || scope.IsAssignableTo(method.DeclaringType)),
                System.Reflection.MethodAttributes.FamANDAssem => method.DeclaringType != null && method.DeclaringType.DeclaringAssembly == scope.DeclaringAssembly && scope.IsAssignableTo(method.DeclaringType),
                _ => false
            };
        }
        try
        {
            foreach (var row in caller.ControlFlowGraph.Instructions)
            {
                if (HasManagedBitInputs(row) || HasConflictingCallInputs(row)) return null;
                for (var i = 0; i < row.Operands.Count; i++) Walk(row, row.Operands[i], NativeReadableFieldView.ReadOperand(row, i));
                if (row.IsCall && row.Operands[0] is MethodAnalysisContext method && !IsAccessible(method))
                {
                    inaccessibleCall = true;
                    RecordAccess(row, method.DeclaringType?.DeclaringAssembly.Name + "!" + method.FullName);
                }
            }
            return inaccessibleCall || incompleteIndex || incompleteAggregate ? null : accesses;
        }
        catch { return null; }
    }
}
