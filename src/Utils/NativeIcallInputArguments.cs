using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Exceptions;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Utils
{
    internal static class NativeIcallInputArguments
    {
        /// <summary>
        /// True only when analysis has altered nothing: the definition and entry pointer agree, the
        /// method is void with a supported receiver, neither it nor its declaring type is generic,
        /// it is not RTSpecialName or synchronized, and no attribute, return-type or parameter
        /// override is set. Both the injected method and the target must pass this, and StillValid
        /// re-checks it later.
        /// </summary>
        private static bool Original(MethodAnalysisContext method)
        {
            if (method.Definition is null || method.UnderlyingPointer == 0 || method.Definition.MethodPointer != method.UnderlyingPointer || !method.IsVoid || !NativeInlinedIcall.HasSupportedReceiver(method) || method.GenericParameters.Count != 0 || method.DeclaringType is not { Definition: { } } || GenericInstantiation.HasAnyGenericParameters(method.DeclaringType) || (method.DefaultAttributes & MethodAttributes.RTSpecialName) != 0 || method.OverrideAttributes.HasValue || method.OverrideImplAttributes.HasValue || method.OverrideReturnType is not null || method.DefaultImplAttributes.HasFlag(MethodImplAttributes.Synchronized) || !method.Parameters.All(p => p.Definition is not null && !p.OverrideAttributes.HasValue && p.OverrideParameterType is null))
                return false;
            return true;
        }

        /// <summary>
        /// Returns one Parameter per position where the injected method takes ref S and the target
        /// takes S by value. It returns null when the signatures differ in any other way or agree
        /// everywhere. Example: instance M(int a, ref S s) against M(int a, S s) gives index 1, the
        /// width from GetExactReturnSize, and the register of ABI slot 2.
        /// </summary>
        internal static Parameter[]? Shape(MethodAnalysisContext injected, MethodAnalysisContext target)
        {
            if (!injected.IsVoid || !target.IsVoid || injected.IsStatic != target.IsStatic || target.IsVirtual || injected.DeclaringType != target.DeclaringType || injected.DefaultReturnType != target.DefaultReturnType || injected.Parameters.Count != target.Parameters.Count || injected.Parameters.Concat(target.Parameters).Any(p => p.OverrideAttributes.HasValue || p.OverrideParameterType is not null) || NativeIcallArgumentProof.Arguments(injected) is not { } abi)
                return null;
            List<Parameter> parameters = [];
            for (int i = 0; i < injected.Parameters.Count; i++)
            {
                var p = injected.Parameters[i];
                var c = target.Parameters[i];
                if (p.DefaultParameterType != c.DefaultParameterType || p.DefaultAttributes != c.DefaultAttributes)
                {
                    int width;
                    // A width up to 8 is accepted only for a non-enum struct or generic instance,
                    // so a ref to a primitive or an enum is rejected. Wider value types need only
                    // a positive exact size.
                    if (p.DefaultParameterType is not ByRefTypeAnalysisContext byRef || byRef.ElementType != c.DefaultParameterType || !byRef.ElementType.IsValueType || p.DefaultAttributes != 0 || c.DefaultAttributes != 0 || (width = HiddenReturnBufferRecovery.GetExactReturnSize(byRef.ElementType)) <= 0 || width <= 8 && (byRef.ElementType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST) || byRef.ElementType.IsEnumType))
                        return null;
                    // abi is indexed by native argument slot, so for instance methods slot 0 is
                    // skipped because it holds the receiver.
                    parameters.Add(new(i, byRef.ElementType, width, abi[i + (injected.IsStatic ? 0 : 1)].Register));
                }
            }
            // An empty result becomes null, so a signature with no by-ref-to-value change counts
            // as no match.
            return parameters.Count == 0 ? null : parameters.ToArray();
        }

        /// <summary>
        /// Candidate contracts per injected method, computed once per application and reused for
        /// later callers; the weak table lets them go with the application context.
        /// </summary>
        private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<MethodAnalysisContext, Contract[]>> Candidates = [];

        /// <summary>
        /// Succeeds only when exactly one candidate exists, it is not the caller itself (compared
        /// by entry pointer), it still passes Original and StillValid, and the caller may access
        /// it.
        /// </summary>
        internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext injected, NativeIcallCacheProof.Site wrapper, Func<ulong, bool> resolver, out Contract? contract)
        {
            contract = null;
            if (!caller.IsVoid || caller.OverrideReturnType is not null || !Original(injected) || NativeIcallArgumentProof.Arguments(injected) is not { } arguments)
                return false;

            var exact = Candidates.GetValue(caller.AppContext, _ => new()).GetOrAdd(injected, method =>
            {
                List<Contract> found = [];
                // Each public, unaltered sibling with a matching shape is disassembled from its
                // entry. It is kept only if ProvesWrapper finds the same single cache site, with
                // the shaped registers passed as input widths.
                foreach (MethodAnalysisContext target in method.DeclaringType!.Methods)
                    if (Original(target) && (target.DefaultAttributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public && Shape(method, target) is { } parameters && NativeIcallWrapperBody.TryRead(target.AppContext.Binary, target.UnderlyingPointer, out var bytes) && ProvesWrapper(X86Utils.Disassemble(bytes, target.UnderlyingPointer).ToArray(), wrapper, resolver, arguments, (site, original) => NativeInlinedIcall.SameFailure(target.AppContext, site, original, out _), parameters.ToDictionary(p => p.Register, p => p.Width)))
                    {
                        ulong entry = target.UnderlyingPointer;
                        // StillValid snapshots the entry pointer, shape and raw body bytes. The
                        // contract lapses if either method, the shape or the bytes at that entry
                        // change afterwards.
                        found.Add(new(target, parameters, () => Original(method) && Original(target) && target.UnderlyingPointer == entry && Shape(method, target) is { } current && current.SequenceEqual(parameters) && NativeIcallWrapperBody.TryRead(target.AppContext.Binary, entry, out byte[]? now) && now.SequenceEqual(bytes)));
                    }
                return found.ToArray();
            });
            // The list pattern needs exactly one element, so both zero and several candidates
            // fail.
            if (exact is not [{ } candidate] || candidate.Target.UnderlyingPointer == caller.UnderlyingPointer || !Original(candidate.Target) || candidate.StillValid?.Invoke() == false || !NativeInlinedPInvoke.Accessible(candidate.Target, caller))
                return false;

            contract = candidate;
            return true;
        }

        /// <summary>
        /// The body must hold exactly one cache site, matching the wrapper in slot, literal,
        /// resolver and, per sameFailure, its failure path. Only then is the void call checked
        /// against the expected arguments, with inputValues giving the byte width carried in each
        /// register.
        /// </summary>
        internal static bool ProvesWrapper(IReadOnlyList<Iced.Intel.Instruction> body, NativeIcallCacheProof.Site wrapper, Func<ulong, bool> resolver, IReadOnlyList<NativeIcallArgumentProof.Argument> arguments, Func<NativeIcallCacheProof.Site, NativeIcallCacheProof.Site, bool> sameFailure, IReadOnlyDictionary<Register, int>? inputValues = null)
        {
            var sites = NativeIcallCacheProof.Find(body, resolver).ToArray();
            return sites is [{ } proven] && proven.Slot == wrapper.Slot && proven.Literal == wrapper.Literal && proven.Resolver == wrapper.Resolver && sameFailure(proven, wrapper) && NativeIcallArgumentProof.ProvesVoidCall(body, proven, arguments, inputValues);
        }

        /// <summary>
        /// Per caller, maps a call address to the contract emitted there plus its guard map;
        /// entries are released with the caller.
        /// </summary>
        private static readonly ConditionalWeakTable<MethodAnalysisContext, Dictionary<ulong, Site>> Emitted = [];

        /// <summary>
        /// A second Record at the same address replaces the earlier site along with any inputs
        /// already bound to it.
        /// </summary>
        internal static void Record(MethodAnalysisContext caller, ulong address, Contract contract, IReadOnlyDictionary<ulong, ulong>? guards = null) => Emitted.GetValue(caller, _ => [])[address] = new(contract, guards);

        /// <summary>
        /// Merges a block that ends in a recorded guard jump with its sole successor when that
        /// successor starts at the guard's failure target, and turns the jump into a Nop. Only the
        /// first non-null guard map among the caller's records is used. Graphs with exceptional
        /// entries or Phi rows are left alone. Returns whether anything merged.
        /// </summary>
        internal static bool JoinCacheContinuations(MethodAnalysisContext caller)
        {
            if (!Emitted.TryGetValue(caller, out var records) || caller.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } graph || records.Values.Select(static s => s.Guards).FirstOrDefault(static g => g is not null) is not { } guards || graph.Instructions.Any(static row => row.OpCode == OpCode.Phi))
                return false;
            bool changed = false;
            // The block list is snapshotted because absorbed continuations are removed from it
            // inside the loop.
            foreach (var block in graph.Blocks.ToArray())
                while (block.Instructions.LastOrDefault() is { OpCode: OpCode.Jump } guard && guards.TryGetValue(guard.Address, out var failureTarget) && !graph.IsRecoveryRoot(guard) && block.Successors is [var continuation] && block != continuation && continuation != graph.EntryBlock && continuation != graph.ExitBlock && continuation.Predecessors is [var pred] && pred == block && guard.Operands is [var destination] && destination == continuation && continuation.Instructions.FirstOrDefault(row => row.Address != 0) is { } firstContinuation && firstContinuation.Address == failureTarget)
                {
                    guard.OpCode = OpCode.Nop;
                    guard.Operands.Clear();
                    block.Instructions.AddRange(continuation.Instructions);
                    block.Successors = continuation.Successors;
                    // The successors of the absorbed block now list this block in its place, so
                    // predecessor and successor lists stay consistent.
                    foreach (var successor in continuation.Successors)
                        for (int i = 0; i < successor.Predecessors.Count; i++)
                            if (successor.Predecessors[i] == continuation)
                                successor.Predecessors[i] = block;
                    graph.Blocks.Remove(continuation);
                    // The removed block is stripped of its edges so no walk can still pass through
                    // it.
                    continuation.Predecessors.Clear();
                    continuation.Successors = [];
                    block.CalculateBlockType();
                    changed = true;
                }
            return changed;
        }

        /// <summary>
        /// Binds a value passed to an operand of a recorded call to its shaped parameter, but only
        /// for a local whose type is exactly the by-value type. Example: a Call to an instance
        /// target, operand 4, no out-ref adjustment gives 4 - 2 - 1 - 0 = parameter 1. One more is
        /// subtracted for a certified out-ref call whose return buffer was not recovered.
        /// </summary>
        internal static void Recovered(MethodAnalysisContext caller, Instruction call, int operand, object value)
        {
            if (!Emitted.TryGetValue(caller, out var records) || !records.TryGetValue(call.Address, out var site) || !call.IsCall || call.Operands[0] != site.Contract.Target)
                return;

            int parameter = operand - (call.OpCode == OpCode.Call ? 2 : 1) - (site.Contract.Target.IsStatic ? 0 : 1) - (call.ReturnBufferRecovered || !NativeIcallOutRefReturns.IsCertifiedCall(caller, call) ? 0 : 1);
            if (site.Contract.Parameters.SingleOrDefault(p => p.Index == parameter) is { } shaped && value is LocalVariable { Type: { } type } && type == shaped.Type)
                site.Inputs[parameter] = (call, value);
        }

        /// <summary>
        /// For each composed stack fill consumed by a recorded call, picks the single shaped
        /// parameter type whose width equals the fill size. It then types every 4-byte tile that
        /// lands on a field of that type. Fills matching zero or several distinct types are
        /// skipped.
        /// </summary>
        internal static void TypeSingleComponents(MethodAnalysisContext caller, IReadOnlyList<ValueTypeStackBufferRecovery.ComposedFill> fills, Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad = null, Func<Instruction, LocalVariable, bool>? zeroProducer = null)
        {
            if (fills.Count == 0 || !Emitted.TryGetValue(caller, out var records) || caller.ControlFlowGraph is not { } graph)
                return;
            // Only locals assigned exactly once are kept, so the backward walk in
            // TypeSingleComponent fails on any local with several definitions.
            var definitions = graph.Instructions.Where(static r => r.Destination is LocalVariable).GroupBy(static r => (LocalVariable)r.Destination!).Where(static g => g.Count() == 1).ToDictionary(static g => g.Key, static g => g.Single());
            foreach (var fill in fills)
            {
                var owner = fill.Consumer ?? fill.Terminator;
                if (owner is null || !records.TryGetValue(owner.Address, out var site) || site.Contract.Parameters.Where(p => p.Width == fill.Size).Select(static p => p.Type).Distinct().ToArray() is not [{ } type])
                    continue;
                foreach (var (store, start, width) in fill.Tiles)
                    if (width == sizeof(float) && MetadataResolver.FindFieldAtOffset(type, start) is { } target)
                        TypeSingleComponent(caller, owner, type, store, target, definitions, constantLoad, zeroProducer);
            }
        }

        /// <summary>
        /// Follows the untyped local stored into an R4 field back through a chain of plain
        /// single-definition moves. The chain must end at an accepted zero, an accepted constant
        /// load, or a typed local with a stack single producer. A cycle, a conversion, or a
        /// definition that fails Dominates rejects the chain.
        /// </summary>
        internal static bool TypeSingleComponent(MethodAnalysisContext caller, Instruction? call, TypeAnalysisContext aggregate, Instruction store, FieldAnalysisContext field, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad = null, Func<Instruction, LocalVariable, bool>? zeroProducer = null)
        {
            if (call is null || !Emitted.TryGetValue(caller, out var records) || !records.TryGetValue(call.Address, out var site) || !call.IsCall || call.Operands[0] != site.Contract.Target || !site.Contract.Parameters.Any(p => p.Type == aggregate) || field.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4 || store.Operands.Count != 2 || store.Operands[1] is not LocalVariable { Type: null } root || caller.ControlFlowGraph is not { } graph)
                return false;
            // Maps each instruction to its block for Dominates; a chain member outside the graph
            // fails the walk.
            var blocks = graph.Blocks
                .SelectMany(b => b.Instructions.Select(row => (row, b)))
                .ToDictionary(static p => p.row, static p => p.b);
            List<LocalVariable> carried = [];
            HashSet<LocalVariable> visited = [];
            Instruction consumer = store;
            LocalVariable current = root;
            for (; current.Type is null;)
            {
                if (!visited.Add(current) || current.TypeFromSiblingSlotVersion || !definitions.TryGetValue(current, out var definition) || definition is null || definition.OpCode != OpCode.Move || definition.NumericConversion is not null || definition.WidthExtension is not null || definition.Operands is not [_, { } carrier] || !blocks.ContainsKey(definition) || !blocks.ContainsKey(consumer) || !Dominates(definition, consumer))
                    return false;
                carried.Add(current);
                // An accepted literal 0 or memory load ends the walk while current is still
                // untyped, so the HasStackSingleProducer check below is skipped.
                if (definition.Operands[1] is int and 0 && (zeroProducer is not null ? zeroProducer(definition, current) : NativeSingleZeroProducer.Matches(caller, definition, current)) || definition.Operands[1] is MemoryOperand source && (constantLoad is not null ? constantLoad(definition, current, source) : NativeSingleConstantLoad.Matches(caller, definition, current, source)))
                    break;
                if (carrier is not LocalVariable next)
                    return false;
                consumer = definition;
                current = next;
            }
            // Reached with a typed current only when the walk stopped at a local that already had
            // a type.
            if (current.Type is not null && !InterfaceDispatchRecovery.HasStackSingleProducer(caller, current, consumer, definitions, null, null, field.FieldType))
                return false;
            // Types are assigned only after the whole chain is proven, so a failure part way
            // through leaves no local partly typed.
            foreach (var value in carried)
                value.Type = field.FieldType;
            return true;

            // Walks backwards from just before consumer through all predecessors. It is true only
            // if every path meets definition before any call or indirect call and before a block
            // with no predecessors. Predecessors are entered at their end (index = Count), and
            // queued keeps loops from being rescanned.
            bool Dominates(Instruction definition, Instruction consumer)
            {
                var stack = new Stack<(Block Block, int Index)>();
                var queued = new HashSet<(Block Block, int Index)>();
                var start = blocks[consumer];
                stack.Push((start, start.Instructions.IndexOf(consumer)));
                bool found = false;
                while (stack.Count > 0) { var cur = stack.Pop(); if (!queued.Add(cur)) continue; bool hit = false; for (int i = cur.Index - 1; i >= 0; i--) { var c = cur.Block.Instructions[i]; if (c == definition) { found = hit = true; break; } if (c.IsCall || c.OpCode == OpCode.IndirectCall) return false; } if (hit) continue; if (cur.Block.Predecessors.Count == 0) return false; foreach (var p in cur.Block.Predecessors) stack.Push((p, p.Instructions.Count)); }
                return found;
            }
        }

        /// <summary>
        /// Asks InterfaceArgumentSnapshotRecovery whether the local at this operand is an original
        /// parameter of the given type. During the query the operand is swapped for a fresh
        /// placeholder, so the call no longer holds old, and finally restores it even if the query
        /// throws.
        /// </summary>
        internal static bool IsOriginalInput(MethodAnalysisContext caller, Instruction call, int operand, TypeAnalysisContext type)
        {
            if (caller.ControlFlowGraph is null || !call.IsCall || operand < 1 || operand >= call.Operands.Count || call.Operands[operand] is not LocalVariable old || old.Type != type)
                return false;
            call.Operands[operand] = new object();
            try
            {
                return InterfaceArgumentSnapshotRecovery.OriginalParameter(caller, old, call, type) is not null;
            }
            finally
            {
                call.Operands[operand] = old;
            }
        }

        /// <summary>
        /// Index counts declared parameters without the receiver, Width is the exact size in bytes,
        /// and Register is that argument's native register in the injected method.
        /// </summary>
        internal sealed record Parameter(int Index, TypeAnalysisContext Type, int Width, Register Register);
        /// <summary>
        /// StillValid, when present, returns false once the proof behind the contract no longer
        /// holds.
        /// </summary>
        internal sealed record Contract(MethodAnalysisContext Target, Parameter[] Parameters, Func<bool>? StillValid = null);

        private sealed class Site
        {
            internal readonly Contract Contract;
            /// <summary>
            /// Maps a guard jump address to the address where its failure path continues; read by
            /// JoinCacheContinuations.
            /// </summary>
            internal readonly IReadOnlyDictionary<ulong, ulong>? Guards;
            /// <summary>
            /// Filled by Recovered, keyed by parameter index, holding the call instruction and the
            /// local bound to that parameter.
            /// </summary>
            internal readonly Dictionary<int, (Instruction Instruction, object Value)> Inputs;

            public Site(Contract contract, IReadOnlyDictionary<ulong, ulong>? guards)
            {
                Contract = contract;
                Guards = guards;
                Inputs = [];
            }
        }

        /// <summary>
        /// Every recorded contract must still hold, and every shaped parameter must be bound to a
        /// local of its exact type. That local must still be the matching operand of a call to the
        /// target that is present in the graph.
        /// </summary>
        internal static void CertifyEmission(MethodAnalysisContext caller, CilMethodBody body)
        {
            if (!Emitted.TryGetValue(caller, out var records))
                return;
            foreach (var entry in records)
            {
                var site = entry.Value;
                if (site.Contract.StillValid?.Invoke() == false)
                    throw new DecompilerException("Icall by-value input wrapper certificate changed");
                foreach (var p in site.Contract.Parameters)
                {
                    // An unbound parameter gets one recovery attempt through the single graph call
                    // to the target at the recorded address. Its operand index is parameter index
                    // plus 1 for an instance receiver, plus 2 for Call or 1 for IndirectCall.
                    if (!site.Inputs.ContainsKey(p.Index) && caller.ControlFlowGraph is { } graphFill)
                    {
                        bool projected(Instruction r) => r.Address == entry.Key && r.OpCode is OpCode.Call or OpCode.IndirectCall && r.Operands.Count > 0 && r.Operands[0] == site.Contract.Target;
                        if (graphFill.Instructions.Where(projected).ToArray() is [var sole])
                        {
                            int operand = p.Index + (site.Contract.Target.IsStatic ? 0 : 1) + (sole.OpCode == OpCode.Call ? 2 : 1);
                            if (IsOriginalInput(caller, sole, operand, p.Type))
                                Recovered(caller, sole, operand, sole.Operands[operand]!);
                        }
                    }
                    if (!site.Inputs.TryGetValue(p.Index, out var bound) || caller.ControlFlowGraph?.Instructions.Contains(bound.Instruction) != true || bound.Instruction.Operands[0] != site.Contract.Target || bound.Instruction.OpCode is not (OpCode.Call or OpCode.IndirectCall) || bound.Instruction.Operands.Count <= p.Index + (site.Contract.Target.IsStatic ? 0 : 1) + (bound.Instruction.OpCode == OpCode.Call ? 2 : 1) || bound.Value is not LocalVariable { Type: { } actualType } || actualType != p.Type || bound.Instruction.Operands[p.Index + (site.Contract.Target.IsStatic ? 0 : 1) + (bound.Instruction.OpCode == OpCode.Call ? 2 : 1)] != bound.Value)
                        throw new DecompilerException("Icall by-value input has no complete reaching argument fill");
                }
            }
            if (!ScheduledBitmapEmissionProof.Check(body, out string error, certifyAggregateHomes: true))
                throw new DecompilerException("Icall by-value input lowering is not certified: " + error);
            // Each target needs at least as many call or callvirt rows resolving to its
            // AsmResolver definition as it has recorded sites. A target with no such definition
            // counts zero, so any site for it fails.
            foreach (var group in records.Values.GroupBy(static s => s.Contract.Target))
                if ((group.Key.GetExtraData<MethodDefinition>("AsmResolverMethod") is { } definition ? body.Instructions.Count(n => n.OpCode.Code is CilCode.Call or CilCode.Callvirt && n.Operand is IMethodDescriptor call && call.Resolve(body.Owner?.DeclaringModule?.RuntimeContext!, out var target) == ResolutionStatus.Success && target == definition) : 0) < group.Count())
                    throw new DecompilerException("Icall by-value input lowering lost a certified call");
        }
    }
}
