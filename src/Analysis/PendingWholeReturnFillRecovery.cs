/*
 * Tracks stack stores whose value comes from a call that is still unresolved, and rebinds them
 * once that call's target is known. Retain pairs each consumer call with a single plain Move into
 * that consumer's stack home, taken from a call result that is defined once. It then checks the
 * native x64 body and builds a memory SSA of the home, and keeps the fills that pass in a
 * per-graph weak table together with a disposable root handle. BindAndRelease must come later: it
 * removes the entry, re-checks each fill against the now-resolved producer, and rewrites the store
 * and the consumer argument to a fresh local. It then disposes the roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using ISILInstruction = Cpp2IL.Core.ISIL.Instruction;
using ISILOpCode = Cpp2IL.Core.ISIL.OpCode;
using ISILRegister = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

// A register-returned value from an unresolved call, stored whole into a stack
// home whose address a later call receives, is retained as pending. Once the
// producing call resolves to a method returning the same small value type, the
// store is redirected into a fresh local and the consumer receives that
// local's address.
internal static partial class PendingWholeReturnFillRecovery
{
    /// <summary>
    /// The table is keyed weakly by graph, so an entry goes away with its graph. Retain skips
    /// graphs that are already present, and ConditionalWeakTable.Add throws on a duplicate key, so
    /// a graph holds at most one Pending.
    /// </summary>
    static readonly ConditionalWeakTable<ISILControlFlowGraph, Pending> PendingGraphs = new();

    /// <summary>
    /// Operand is the index in Call.Operands that Bind overwrites with the new local's address.
    /// Offset is the frame offset of the home, which both the store and the read are matched
    /// against.
    /// </summary>
    internal sealed record Consumer(ISILInstruction Call, int Operand, int Offset,
        TypeAnalysisContext Type, ISILInstruction Address);

    internal sealed record Fill(ISILInstruction Store, LocalVariable Home, LocalVariable Value,
        ISILInstruction Producer, Consumer Consumer, int Width)
    {
        /// <summary>
        /// These start empty and Retain fills them after construction. Reaches reads NativeWrites,
        /// and CallsDoNotObserveHome reads Native and Stack, so a Fill left with the defaults shows
        /// no native writes and no native calls.
        /// </summary>
        internal IReadOnlyList<(ISILInstruction Instruction, long Offset, int Width)> NativeWrites =
            Array.Empty<(ISILInstruction, long, int)>();
        internal IReadOnlyList<Instruction> Native = Array.Empty<Instruction>();
        internal IReadOnlyDictionary<ulong, long> Stack = new Dictionary<ulong, long>();
    }

    /// <summary>
    /// Adds the parameters, one for an instance receiver, one unconditional slot, and one each for
    /// an oversized-structure return and a generic return buffer. For example, an instance method
    /// with three parameters and no buffers gives 3 + 1 + 1 = 5.
    /// </summary>
    internal static int OverrideInvocationSlots(MethodAnalysisContext candidate) =>
        candidate.Parameters.Count + (!candidate.IsStatic ? 1 : 0)
        + 1 + (X64CallingConventionResolver.IsReturningAnOversizedStructure(candidate) ? 1 : 0)
        + (X64CallingConventionResolver.UsesGenericReturnBuffer(candidate) ? 1 : 0);

    /// <summary>
    /// This is true only while the graph still has an entry, because BindAndRelease removes the
    /// entry before binding.
    /// </summary>
    internal static bool IsPendingStore(ISILControlFlowGraph graph, ISILInstruction row) =>
        PendingGraphs.TryGetValue(graph, out var retained) &&
        retained.Fills.Any(f => f.Store == row);

    internal static void Retain(MethodAnalysisContext method, IEnumerable<Consumer> consumers)
    {
        var graph = method.ControlFlowGraph;
        var uses = consumers.ToArray();
        // An empty consumer sequence does nothing and retains nothing.
        if (uses.Length == 0)
            return;
        // Retention needs the Scalar value model, no entry already held for this graph, and a
        // method with a definition after unwrapping concrete generics.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar) ||
            PendingGraphs.TryGetValue(graph, out _) ||
            !HasOriginalDeclaration(method))
            return;
        // A null native body, or a null stack-offset map, abandons retention for the whole method.
        var body = NativeAggregateLaneConstantArgumentProof.Read(method, true);
        if (body == null)
            return;
        var stack = StackOffsets(body);
        if (stack == null)
            return;
        // Maps each local written by exactly one instruction to that instruction. Locals with
        // several writers are left out, so the producer of a stored value is unambiguous.
        var homes = graph.Instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        var pending = new List<Fill>();
        foreach (var consumer in uses)
        {
            // Two consumers sharing an offset are both skipped. The value's inline size must be 1,
            // 2, 4 or 8 bytes, and PrivateHome must accept the home.
            if (uses.Count(u => u.Offset == consumer.Offset) != 1 ||
                !GenericFieldLayout.TryGetInlineSizeAndAlignment(consumer.Type,
                    method.AppContext.Binary.PointerSizeBytes, 0, false, out var width,
                    out _) ||
                !RegisterReturnedExtent(width) ||
                !PrivateHome(body, stack, consumer, width))
                continue;
            // A candidate store is a plain local-to-local Move into a stack local at exactly the
            // consumer's offset, with a recorded frame access width equal to the value's width.
            var stores = graph.Instructions.Where(r => r is
            {
                OpCode: ISILOpCode.Move, NumericConversion: null, WidthExtension: null,
                Operands.Count: 2
            } move && move.Operands[0] is LocalVariable &&
                move.Operands[1] is LocalVariable &&
                ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)move.Operands[0], out var offset) &&
                offset == consumer.Offset &&
                method.FrameAccessWidths.GetValueOrDefault((move, 0)) == width).ToArray();
            foreach (var store in stores)
            {
                var value = (LocalVariable)store.Operands[1];
                // The source local must come from a Call or IndirectCall whose target operand is
                // not yet a MethodAnalysisContext. StoredReturn then confirms the same pattern in
                // native code.
                if (!homes.TryGetValue(value, out var producer) || producer is not
                {
                    OpCode: ISILOpCode.Call or ISILOpCode.IndirectCall
                } || producer.Operands[0] is MethodAnalysisContext ||
                    !StoredReturn(body, stack, producer.Address, store.Address, consumer.Offset, width))
                    continue;
                var fill = new Fill(store,
                    (LocalVariable)store.Operands[0], value, producer, consumer, width);
                // A null result from CaptureWrites drops only this store; other stores for the
                // same consumer are still tried.
                var writes = CaptureWrites(method, body, stack, consumer.Offset, width);
                if (writes == null)
                    continue;
                fill.NativeWrites = writes;
                fill.Native = body;
                fill.Stack = stack;
                // Reaches and CallsDoNotObserveHome run here and again in Bind, because the graph
                // can change between retention and binding.
                if (Reaches(method, fill) &&
                    CallsDoNotObserveHome(method, fill))
                    pending.Add(fill);
            }
        }
        if (pending.Count > 0)
            KeepPending(graph, pending);
    }

    /// <summary>
    /// The handle from RetainForRecovery is kept as Roots and is disposed only by BindAndRelease.
    /// </summary>
    internal static void KeepPending(ISILControlFlowGraph graph,
        IReadOnlyList<Fill> fills) => PendingGraphs.Add(graph,
        new Pending(fills.ToArray(),
            graph.RetainForRecovery(fills.Select(f => f.Store))));

    internal static bool BindAndRelease(MethodAnalysisContext method,
        ICollection<ISILInstruction> claimed)
    {
        var graph = method.ControlFlowGraph;
        if (!PendingGraphs.TryGetValue(graph, out var retained))
            return false;
        // The entry is removed before any binding. The finally block disposes the roots whether
        // binding succeeds, fails or throws.
        PendingGraphs.Remove(graph);
        try
        {
            bool changed = false;
            foreach (var fill in retained.Fills)
                changed |= Bind(method, fill, claimed);
            return changed;
        }
        finally
        {
            retained.Roots.Dispose();
        }
    }

    internal static bool Bind(MethodAnalysisContext method, Fill fill,
        ICollection<ISILInstruction> claimed)
    {
        var store = fill.Store;
        LocalVariable fillValue = null!;
        MethodAnalysisContext target = null!;
        // Re-verifies that the store is still the same Move between the recorded locals. The
        // producer must now be a direct Call that defines that value and targets a method with a
        // declaration and no override return type.
        var candidate = store is { } move
            && move.OpCode == ISILOpCode.Move
            && move.NumericConversion == null && move.WidthExtension == null
            && move.Operands is { Count: 2 }
            && move.Operands[0] is LocalVariable home
            && move.Operands[1] is LocalVariable value
            && home == fill.Home && value == fill.Value
            && fill.Producer.OpCode == ISILOpCode.Call
            && fill.Producer.Destination == value
            && fill.Producer.Operands[0] is MethodAnalysisContext invocation
            && HasOriginalDeclaration(invocation)
            && invocation.OverrideReturnType == null;
        if (candidate)
        {
            target = (MethodAnalysisContext)fill.Producer.Operands[0];
            fillValue = (LocalVariable)store.Operands[1];
        }
        // The resolved return type must be a value type that is not R4 or R8. It must match both
        // the consumer's type and the local's type, need no hidden return buffer, and have an
        // inline width equal to the recorded width that is also register-sized.
        if (!candidate || !target.DefaultReturnType.IsValueType
            // Floating-point results are not returned in RAX.
            || target.DefaultReturnType.Type is
                Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8
            || !ValueTypeStackBufferRecovery.SameSnapshotType(target.DefaultReturnType, fill.Consumer.Type)
            || X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
            || X64CallingConventionResolver.UsesGenericReturnBuffer(target)
            || fillValue.Type == null || !ValueTypeStackBufferRecovery.SameSnapshotType(fillValue.Type, target.DefaultReturnType)
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(target.DefaultReturnType,
                method.AppContext.Binary.PointerSizeBytes, 0, false, out var declaredWidth,
                out _)
            || declaredWidth != fill.Width
            || !RegisterReturnedExtent(declaredWidth)
            || !Reaches(method, fill)
            || !ConsumerStillMatches(fill)
            || !CallsDoNotObserveHome(method, fill))
            return false;
        // The register name embeds the store address in hex, for example 0x1A40 gives
        // "pending_return_fill_1A40", so each fill gets a distinct register.
        var returnValue = new LocalVariable("returnFill",
            new ISILRegister(null, "pending_return_fill_" + fill.Store.Address.ToString("X"), -1),
            target.DefaultReturnType);
        method.Locals.Add(returnValue);
        // The store now writes the fresh local instead of the home, and the consumer receives that
        // local's address. The store is added to claimed for the caller.
        fill.Store.Operands[0] = returnValue;
        fill.Consumer.Call.Operands[fill.Consumer.Operand] =
            new AddressOfOperand(returnValue);
        claimed.Add(fill.Store);
        return true;
    }

    sealed record Pending(Fill[] Fills, IDisposable Roots);

    // The consuming call must still be an instance method declared on the
    // value's own type and still pass a value of that type at the recorded
    // operand.
    static bool ConsumerStillMatches(Fill fill)
    {
        var use = fill.Consumer;
        // The recorded operand index must lie inside the call's operands. Operand 0 must be an
        // instance method whose declaring type matches the value type.
        if (!use.Call.IsCall || use.Call.Operands.Count <= use.Operand)
            return false;
        if (use.Call.Operands[0] is not MethodAnalysisContext { IsStatic: false, DeclaringType: { } receiver }
            || !ValueTypeStackBufferRecovery.SameSnapshotType(receiver, use.Type))
            return false;
        var argument = use.Call.Operands[use.Operand];
        // The argument may be the local itself or the address of a local; any other operand fails
        // the type check.
        var value = argument as LocalVariable ?? (argument as AddressOfOperand)?.Value as LocalVariable;
        return value?.Type != null &&
            ValueTypeStackBufferRecovery.SameSnapshotType(value.Type, use.Type);
    }

    static bool CallsDoNotObserveHome(MethodAnalysisContext method, Fill fill)
    {
        // A branch at or after the store that lands at or before it would run
        // the store again, so loops around the fill are refused.
        if (fill.Native.Any(n => n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch &&
            n.IP >= fill.Store.Address && n.NearBranchTarget <= fill.Store.Address))
            return false;
        // Only native calls after the store whose IP has a known stack offset are checked. Any
        // call that cannot be resolved returns false.
        foreach (var n in fill.Native.Where(n => fill.Stack.ContainsKey(n.IP) &&
            n.IP > fill.Store.Address && n.FlowControl is
                FlowControl.Call or FlowControl.IndirectCall))
        {
            int slots;
            var keyFunctions = method.AppContext.GetOrCreateKeyFunctionAddresses();
            // The runtime initialisation helpers, found by key-function address, are counted as
            // taking one slot.
            if (n.FlowControl == FlowControl.Call && n.NearBranchTarget != 0 &&
                keyFunctions.Pairs.Any(p => p.Value == n.NearBranchTarget && p.Key is
                    "il2cpp_codegen_initialize_method"
                        or "il2cpp_codegen_initialize_runtime_metadata" or "il2cpp_runtime_class_init_export"
                        or "il2cpp_runtime_class_init_actual"))
                slots = 1;
            else
            {
                var call = method.ControlFlowGraph.Instructions
                    .Where(r => r.Address == n.IP && r.IsCall).ToArray();
                // Every other call needs exactly one ISIL call at the same address, with a
                // resolved target that has a declaration and no attribute or return-type
                // overrides.
                if (call.Length != 1 || call[0].Operands[0] is not MethodAnalysisContext target ||
                    !HasOriginalDeclaration(target) ||
                    target.OverrideAttributes != null || target.OverrideReturnType != null)
                    return false;
                if (n.FlowControl == FlowControl.Call)
                {
                    // For a direct call, every method registered at the target address must
                    // qualify, and one must share the target's original declaration. The largest
                    // slot count among them is used, so the widest possible argument area is
                    // covered.
                    if (!method.AppContext.MethodsByAddress.TryGetValue(n.NearBranchTarget, out var exact)
                        || exact.Count == 0
                        || !exact.Any(c => OriginalDeclaration(c) == OriginalDeclaration(target))
                        || exact.Any(candidate => !HasOriginalDeclaration(candidate)
                            || candidate.OverrideAttributes != null
                            || candidate.OverrideReturnType != null))
                        return false;
                    slots = exact.Max(OverrideInvocationSlots);
                }
                else
                    slots = OverrideInvocationSlots(target);
            }
            // The stack value recorded for the call's IP is the base that OutsideCallArguments
            // measures the argument area from.
            if (!OutsideCallArguments(fill.Consumer.Offset, fill.Width, fill.Stack[n.IP], slots))
                return false;
        }
        return true;
    }

    static Il2CppMethodDefinition? OriginalDeclaration(MethodAnalysisContext target)
    {
        // Unwraps nested concrete generic contexts until it reaches a non-generic base, whose
        // Definition is returned.
        while (target is ConcreteGenericMethodAnalysisContext concrete)
            target = concrete.BaseMethodContext;
        return target.Definition;
    }

    static bool HasOriginalDeclaration(MethodAnalysisContext target) =>
        OriginalDeclaration(target) != null;

    /// <summary>
    /// The argument area ends 32 bytes of shadow space plus 8 bytes per slot beyond the first four
    /// past the stack value. For example, six slots end at stack + 48. A negative slot count is
    /// rejected.
    /// </summary>
    internal static bool OutsideCallArguments(long home, int width, long stack, int slots) =>
        slots >= 0 && AggregateCallOutputs.Owned(home, width, stack + 32L + 8 * Math.Max(0, slots - 4));

    // Only widths that a single general-purpose return register carries whole.
    internal static bool RegisterReturnedExtent(int extent) =>
        extent is 1 or 2 or 4 or 8;

    // The consumer's read of the home must be defined entirely by the fill's
    // store, through phis at most; every other overlapping frame write is a
    // clobber.
    internal static bool Reaches(MethodAnalysisContext method, Fill fill)
    {
        var graph = method.ControlFlowGraph;
        // The store, the producer and the consumer call must all still be in the graph, otherwise
        // the proof fails at once.
        if (!graph.Instructions.Contains(fill.Store) || !graph.Instructions.Contains(fill.Producer) ||
            !graph.Instructions.Contains(fill.Consumer.Call))
            return false;
        // A private storage space models only this home, so effects from other analyses cannot mix
        // with it.
        var space = new MemoryStorage("private-pending-return-home");
        var rows = new Dictionary<ISILInstruction, IReadOnlyList<MemoryEffect>>();
        if (fill.NativeWrites.Any(w => !graph.Instructions.Contains(w.Instruction)))
            return false;
        foreach (var row in graph.Instructions)
        {
            var effects = new List<MemoryEffect>();
            // Native writes captured for the home become a Define carrying the value on the store
            // row, and a Clobber on any other row.
            foreach (var w in fill.NativeWrites.Where(w => ReferenceEquals(w.Instruction,
                row)))
                effects.Add(new(
                    ReferenceEquals(row, fill.Store) ? MemoryEffectKind.Define : MemoryEffectKind.Clobber,
                    new(space, w.Offset, w.Width), ReferenceEquals(row, fill.Store) ? fill.Value : null));
            // Other stack-destination rows become effects too. An unknown width clobbers the whole
            // home. Otherwise a half-open overlap test applies: home 0x20 width 8 covers
            // [0x20,0x28), so a 4-byte write at 0x24 overlaps.
            if (row.OpCode is not ISILOpCode.Nop and not ISILOpCode.Phi &&
                !fill.NativeWrites.Any(w => ReferenceEquals(w.Instruction, row)) &&
                row.Destination is LocalVariable l &&
                ValueTypeStackBufferRecovery.TryGetStackOffset(l, out var start))
            {
                var width = method.FrameAccessWidths.GetValueOrDefault((row, 0));
                if (width <= 0)
                {
                    effects.Add(new(MemoryEffectKind.Clobber, new(space,
                        fill.Consumer.Offset, fill.Width), Reason: "unknown-store-width"));
                    rows.Add(row, effects);
                    continue;
                }
                if (start < (long)fill.Consumer.Offset + fill.Width &&
                    fill.Consumer.Offset < start + width)
                    effects.Add(new(ReferenceEquals(row, fill.Store) ? MemoryEffectKind.Define :
                        MemoryEffectKind.Clobber, new(space, start, width),
                        ReferenceEquals(row, fill.Store) ? fill.Value : null));
            }
            // The read is inserted first so the consumer reads the home before any write made by
            // its own row.
            if (ReferenceEquals(row, fill.Consumer.Call))
                effects.Insert(0, new(MemoryEffectKind.Read,
                    new(space, fill.Consumer.Offset, fill.Width)));
            if (effects.Count > 0)
                rows.Add(row, effects);
        }
        // Any build failure, a missing read, or a read that is not fully defined rejects the fill.
        var ssa = MemorySsa.Build(graph, rows, 250000, 2000);
        var seen = new HashSet<MemoryDefinition>();
        return ssa.Failure == null && ssa.Reads.TryGetValue((fill.Consumer.Call, 0), out var read) &&
            read.IsFullyDefined && read.Slices.All(ExactProducer);

        bool ExactProducer(MemorySlice s)
        {
            var definition = s.Definition;
            // A definition already visited counts as satisfied, which stops recursion around phi
            // cycles.
            if (!seen.Add(definition)) return true;
            // A store slice must come from the fill's own store. A phi must have incoming values,
            // and every one of them must trace back to that store.
            return definition.Kind == MemoryDefinitionKind.Store ? ReferenceEquals(definition.Producer, fill.Store) :
                definition.Kind == MemoryDefinitionKind.Phi && definition.Incoming.Count > 0 &&
                definition.Incoming.All(input => ExactProducer(input.Slice));
        }
    }

    internal static bool StoredReturn(IReadOnlyList<Instruction> body,
        IReadOnlyDictionary<ulong, long> stack, ulong producer, ulong store, long home, int width)
    {
        var call = body.Select((n, i) => (n, i)).SingleOrDefault(p => p.n.IP == producer);
        var move = body.Select((n, i) => (n, i)).SingleOrDefault(p => p.n.IP == store);
        // The store must come after the call in body order. It must be a mov to [rsp+disp] from a
        // RAX-family register whose byte size equals the width, for example EAX for width 4. Its
        // recorded stack value plus the displacement must equal the home.
        if (!RegisterReturnedExtent(width) || call.n.FlowControl is not FlowControl.Call and not FlowControl.IndirectCall ||
            move.i <= call.i || !stack.TryGetValue(store, out var address) ||
            move.n.Mnemonic != Mnemonic.Mov || move.n.Op0Kind != OpKind.Memory ||
            move.n.MemoryBase != Register.RSP || move.n.MemoryIndex != Register.None ||
            address + (long)move.n.MemoryDisplacement64 != home ||
            move.n.Op1Kind != OpKind.Register || move.n.Op1Register.GetFullRegister() != Register.RAX ||
            move.n.Op1Register.GetSize() != width)
            return false;
        var info = new InstructionInfoFactory();
        // No instruction between the call and the mov may write through a memory first operand. No
        // branch may land in (producer, store], so control reaches the mov only straight from the
        // call.
        return body.Skip(call.i + 1).Take(move.i - call.i - 1)
            .All(n => n.Op0Kind != OpKind.Memory || !Writes(info.GetInfo(n)
                .GetUsedMemory().Single().Access)) &&
            !body.Any(n => n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch &&
                n.NearBranchTarget > producer && n.NearBranchTarget <= store);
    }

    /// <summary>
    /// In Iced's OpAccess order, this range covers Write, CondWrite, ReadWrite and ReadCondWrite.
    /// </summary>
    static bool Writes(OpAccess access) => access is >= OpAccess.Write and <= OpAccess.ReadCondWrite;
}
