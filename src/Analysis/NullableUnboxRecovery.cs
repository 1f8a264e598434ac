/*
 * Recognises native nullable-unbox helper calls whose result is copied out of the boxed object
 * field by field, and collapses each into one typed CastClass plus one whole-value Move. Retain
 * runs first and collects, for each call, the chain of load/store tile pairs that follows it; the
 * returned Survey pins those instructions. Run later proves that the class operand is
 * System.Nullable`1, sizes it, and hands each candidate to Apply. Apply uses TryGuard to check the
 * preceding null test and class-pointer test, checks that the tiles cover every byte and that
 * nothing else touches the stack ranges involved, and then rewrites the instructions in place.
 * Definitions, Follow and Contains give all of these a shared view of single-assignment locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Retains ordinary native Nullable&lt;T&gt; materialisation.
///
/// Nullable is just a two-field value type in metadata.  The snapshot owner still cannot be backed by the
/// boxed reference returned by il2cpp_codegen_box, so offsets 0 and 1 must remain distinct tiles instead of
/// being forced into one Il2CppObject layout.  The proven helper already performs the managed contract check;
/// after a dominated unbox.any succeeds, each enclosing byte tile is the corresponding Nullable field and can
/// be copied directly from the boxed object.
/// </summary>
internal static class NullableUnboxRecovery
{
    /// <summary>
    /// Binds the helper predicate to this method's context and forwards to the graph-level
    /// overload.
    /// </summary>
    internal static Survey Retain(MethodAnalysisContext method)
        => Retain(method.ControlFlowGraph, method.FrameAccessWidths, p => NativeNullableUnbox.IsHelper(method, p));

    /// <summary>
    /// A candidate needs a six-operand call to a helper whose operand 4 resolves to the address of
    /// a stack-backed local, the slot. Its tiles are the later Moves that copy a field read from
    /// that slot into another stack-backed local of the same width.
    /// </summary>
    internal static Survey Retain(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths, Func<ulong, bool> helper)
    {
        var rows = graph.Instructions;
        var defs = null as Dictionary<LocalVariable, Instruction>;
        var candidates = new List<Candidate>();
        foreach (var call in rows)
        {
            if (call?.OpCode != OpCode.Call || call.Operands is not [ulong target, _, _, _, _, _] || !helper(target))
                continue;
            // Definitions are built lazily, only once a helper call is found, and then shared by
            // every later candidate in this method.
            defs ??= Definitions(rows);
            if (Follow(call.Operands[4], defs) is not AddressOfOperand { Value: LocalVariable slot } || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))
                continue;
            var block = graph.FindBlockByInstruction(call);
            var position = block.Instructions.IndexOf(call) + 1;
            var seen = new HashSet<Block>();
            var tiles = new List<Tile>();
            // The walk is capped at 32 rows, and Nops and skipped Moves count toward the cap, so a
            // long straight-line tail cannot make the scan unbounded.
            for (var step = 0; step < 32; step++)
            {
                if (position == block.Instructions.Count)
                {
                    // Crossing into a successor is allowed only along a plain chain: exactly one
                    // non-exit, non-exceptional successor with no other predecessor, so each
                    // collected row runs after the call on the same path.
                    var exits = block.Successors.Where(b => b != graph.ExitBlock && !graph.IsExceptionalEdge(block, b)).ToList();
                    if (exits == null || exits.Count != 1)
                        break;
                    var next = exits[0];
                    // seen stops the walk if the chain loops back to a block already entered.
                    if (next.Predecessors.Count != 1 || !seen.Add(next))
                        break;
                    block = next;
                    position = 0;
                }
                var store = block.Instructions[position++];
                if (store.OpCode == OpCode.Nop) continue;
                // Any instruction other than Nop or Move ends the tile run, while Moves of the
                // wrong shape are only skipped.
                if (store.OpCode != OpCode.Move)
                    break;
                // The store's source must be a singly-defined local whose defining row is itself a
                // Move; that Move is treated as the load.
                if (store.Operands is not [LocalVariable copyHome, LocalVariable copyValue] || !ValueTypeStackBufferRecovery.TryGetStackOffset(copyHome, out var home) || !defs.TryGetValue(copyValue, out var load) || load?.OpCode != OpCode.Move)
                    continue;
                // The load must read [address-of slot + addend] with an addend of 0..256 and no
                // index, and the store's recorded frame width must equal the read size. A missing
                // width gives 0, which cannot equal the positive ValueSize.
                if (load.Operands is not [_, MemoryOperand { Index: null, Scale: 0, Addend: >= 0 and <= 256 } memory] || Follow(memory.Base, defs) is not AddressOfOperand boxedCast || boxedCast.Value is not LocalVariable box || box != slot || memory.ValueSize <= 0 || !widths.GetValueOrDefault((store, 0)).Equals(memory.ValueSize))
                    continue;
                // The offset comes from the addend, so a 4-byte load of [slot+4] becomes a tile
                // covering bytes 4..7.
                tiles.Add(new Tile(load, store, (int)memory.Addend, memory.ValueSize, home));
            }
            if (tiles.Count > 0)
                candidates.Add(new Candidate(call, slot, tiles));
        }
        // The Survey pins every collected load and store until it is disposed.
        return new Survey(graph, candidates);
    }

    internal static bool Run(MethodAnalysisContext method, Survey survey)
    {
        // With no candidates nothing is rewritten, but the retention still has to be released.
        if (survey.Candidates.Count == 0)
        {
            survey.Dispose();
            return false;
        }
        var changed = false;
        var defs = Definitions(method.ControlFlowGraph.Instructions);
        // Class resolution uses the whole method's definitions and treats calls accepted by
        // NativeNullableUnbox.ReturnsClass as yielding their class operand.
        TypeAnalysisContext? ProvenClass(object? operand) => NullableUnboxRecovery.ProvenClass(
            operand, defs, p => NativeNullableUnbox.ReturnsClass(method, p));
        void Record(string reason, in Candidate candidate)
        {
            if (LayoutProbe.Enabled) LayoutProbe.RecordNote("nullable-unbox", method.FullName, candidate.Call.Address.ToString("X"), reason);
        }
        foreach (var candidate in survey.Candidates)
        {
            // Operand 3 of the helper call carries the class argument.
            var proven = ProvenClass(candidate.Call.Operands[3]);
            var type = proven as GenericInstanceTypeAnalysisContext;
            // Only a one-argument System.Nullable`1 from the assembly that also declares
            // System.Object is accepted, and its inline size must be known and positive.
            if (type is not { GenericArguments.Count: 1 }
                || type.GenericType.FullName != "System.Nullable`1"
                || type.GenericType.DeclaringAssembly != method.AppContext.SystemTypes.SystemObjectType.DeclaringAssembly
                || !TrySize(method, type, out var size))
            {
                Record("class-or-layout:" + proven?.FullName, candidate);
                continue;
            }
            // The inputType callback gives a local that stands for a method parameter the declared
            // parameter type; any other local falls back to its own type.
            var applied = Apply(method.ControlFlowGraph, method.FrameAccessWidths, candidate, type, size, method.AppContext.MetadataVersion, p => NativeThrowHelpers.GetThrownExceptionType(method.AppContext, p)?.FullName == "System.InvalidCastException", ProvenClass,
                local => local.ParameterIndex >= 0 && method.ParameterLocals.Contains(local) && local.ParameterIndex < method.Parameters.Count ? method.Parameters[local.ParameterIndex].ParameterType : local.Type);
            Record(applied ? "applied" : "refused-copy-or-guard", candidate);
            changed |= applied;
        }
        // Disposing releases the retained tile rows whether or not any candidate was applied.
        survey.Dispose();
        return changed;
    }

    /// <summary>
    /// Starts class resolution with a fresh recursion set.
    /// </summary>
    internal static TypeAnalysisContext? ProvenClass(object? operand, Dictionary<LocalVariable, Instruction> defs, Func<ulong, bool> returnsClass) => Resolve(operand, defs, new(), returnsClass);

    private static TypeAnalysisContext? Resolve(object? value, Dictionary<LocalVariable, Instruction> defs, HashSet<LocalVariable> active, Func<ulong, bool> returnsClass)
    {
        if (value is TypeAnalysisContext direct)
            return direct;
        // active holds the locals on the current resolution path. Re-entering one means a cycle
        // and yields null; so does a local with zero or several definitions.
        if (value is not LocalVariable local || !active.Add(local) || !defs.TryGetValue(local, out var definition))
            return null;
        try
        {
            // A plain Move without a conversion passes the class through unchanged.
            if (definition?.OpCode == OpCode.Move && definition.Operands is [_, var source] && !definition.CarriesASpellableConversion) 
                return Resolve(source, defs, active, returnsClass);
            // A call accepted by returnsClass yields whatever class its operand 2 resolves to.
            if (definition?.OpCode == OpCode.Call && definition.Operands is [ulong target, _, var method, ..] && returnsClass(target))
                return Resolve(method, defs, active, returnsClass);
            // A Phi's operands are its destination followed by at least two incoming values.
            if (definition.OpCode != OpCode.Phi || definition.Operands.Count < 3)
                return null;
            var edges = definition.Operands.Skip(1).Select(e => Resolve(e, defs, active, returnsClass)).ToArray();
            var first = edges[0];
            // Every incoming value must resolve to the same snapshot type as the first; a single
            // unresolved edge makes the whole phi null.
            return first is not null && edges.All(t => t is not null && ValueTypeStackBufferRecovery.SameSnapshotType(first, t)) ? first : null;
        }
        finally { active.Remove(local); }
    }

    /// <summary>
    /// This is the default class lookup: a type operand is taken as is, and a local typed as a
    /// runtime class stands for its represented type.
    /// </summary>
    private static TypeAnalysisContext? ClassType(object? operand) => operand as TypeAnalysisContext ?? ((operand as LocalVariable)?.Type is RuntimeClassTypeAnalysisContext r ? r.RepresentedType : null);

    private static bool TrySize(MethodAnalysisContext method, TypeAnalysisContext type, out int size)
    {
        // The layout query is made with pointer size 8, and a direct layout wins when it succeeds
        // with a positive size.
        if (GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out size, out _))
            return size > 0;
        size = 0;
        // Otherwise the type is instantiated against every concrete implementation registered at
        // this method's native address for this definition, and all of them must agree on one
        // size.
        return method.Definition is not null && method.AppContext.Binary.ConcreteGenericImplementationsByAddress.TryGetValue(method.UnderlyingPointer, out var refs) && TryUniformSize(refs.Where(r => ReferenceEquals(r.BaseMethod, method.Definition)).Select(reference => method.AppContext.ResolveContextForMethod(reference) is { } c ? GenericInstantiation.Instantiate(type, c.TypeGenericParameters, c.MethodGenericParameters) : null), out size);
    }

    internal static bool TryUniformSize(IEnumerable<TypeAnalysisContext?> types, out int size)
    {
        // A size of 0 marks that nothing has been seen yet, so an empty sequence fails. Example:
        // sizes 8 then 8 give 8, while 8 then 16 fail at the second type.
        size = 0;
        foreach (var type in types)
        {
            if (type is null || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var candidate, out _) || candidate <= 0 || (size != 0 && size != candidate))
                return false;
            size = candidate;
        }
        return size > 0;
    }

    internal static bool Apply(ISILControlFlowGraph graph, IDictionary<(Instruction, int), int> widths, Candidate candidate, TypeAnalysisContext type, int size, float version, Func<ulong, bool> invalidCast, Func<object, TypeAnalysisContext?>? namedClass = null, Func<LocalVariable, TypeAnalysisContext?>? inputType = null)
    {
        // Refuses sizes outside 1..256, a slot that already has a type, and any other row that
        // reads the call's operand 1. Destination operands are skipped, so writes to that operand
        // do not count.
        if (size <= 0 || size > 256 || candidate.Slot.Type is not null || candidate.Call is not { OpCode: OpCode.Call, Operands: [_, _, _, _, _, _] } || graph.Instructions.Any(r => !ReferenceEquals(r, candidate.Call) && r.Operands.Skip(r.Destination is null ? 0 : 1).Any(o => Contains(o, candidate.Call.Operands[1]))))
            return false;
        var rows = graph.Instructions;
        var defs = Definitions(rows);
        // Operand 2, traced through plain Moves, must end at the local holding the boxed object.
        if (Follow(candidate.Call.Operands[2], defs) is not LocalVariable boxed)
            return false;
        var boxedType = inputType?.Invoke(boxed) ?? boxed.Type;
        // The boxed value must be a reference type and not a runtime class pointer.
        if (boxedType == null || boxedType.IsValueType || boxedType is RuntimeClassTypeAnalysisContext)
            return false;
        if (!TryGuard(graph, candidate.Call, boxed, type, defs, version, invalidCast, namedClass ?? ClassType, out var castCheck))
            return false;
        var tiles = candidate.Tiles;
        var first = tiles.FirstOrDefault(t => t.Offset == 0);
        // The offset-0 tile's destination becomes the whole-value home, and the slot's stack range
        // must not overlap the destination range. With first.Home 0x20 and size 16, a slot at 0x28
        // overlaps and is refused.
        if (first is null || first.Store.Operands[0] is not LocalVariable scratch || scratch.Type is not null && !ValueTypeStackBufferRecovery.SameSnapshotType(scratch.Type, type) || !ValueTypeStackBufferRecovery.TryGetStackOffset(candidate.Slot, out var scratchHome) || scratchHome < first.Home + size && first.Home < scratchHome + size)
            return false;
        // covered marks each byte of the value that some tile reaches; overlapping tiles are
        // tolerated.
        var covered = new bool[size];
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        bool Dominates(Instruction a, Instruction b)
        {
            var ba = graph.FindBlockByInstruction(a);
            var bb = graph.FindBlockByInstruction(b);
            // Within one block, dominance reduces to instruction order.
            return ba is not null && bb is not null && dominance.Dominates(ba, bb) && (!ReferenceEquals(ba, bb) || ba.Instructions.IndexOf(a) < ba.Instructions.IndexOf(b));
        }
        foreach (var tile in tiles)
        {
            // Each tile is checked again against the current graph: exact load and store shapes,
            // homes laid out contiguously from first.Home, the recorded width, and the order call
            // dominates load dominates store.
            if (tile.Offset < 0 || tile.Width <= 0 || tile.Offset + tile.Width > size || tile.Home != first.Home + tile.Offset || tile.Store.OpCode != OpCode.Move || tile.Load.OpCode != OpCode.Move || tile.Store.CarriesASpellableConversion || tile.Load.CarriesASpellableConversion || tile.Load.Operands is not [LocalVariable memoryHome, MemoryOperand { Index: null, Scale: 0 } memory] || memory.Addend != tile.Offset || memory.ValueSize != tile.Width || Follow(memory.Base, defs) is not AddressOfOperand loadedBoxCast || loadedBoxCast.Value is not LocalVariable loadedBox || loadedBox != candidate.Slot || tile.Store.Operands is not [LocalVariable tileHome, LocalVariable tileSource] || tileSource != memoryHome || !ValueTypeStackBufferRecovery.TryGetStackOffset(tileHome, out var exactHome) || exactHome != tile.Home || !widths.TryGetValue((tile.Store, 0), out var tileWidth) || tileWidth != tile.Width || !Dominates(candidate.Call, tile.Load) || !Dominates(tile.Load, tile.Store))
                return false;
            for (var i = tile.Offset; i < tile.Offset + tile.Width; i++)
                covered[i] = true;
        }
        // A single gap fails the whole candidate: size 8 with tiles at (0,1) and (4,4) leaves
        // bytes 1..3 uncovered.
        if (covered.Any(c => !c))
            return false;
        var allowed = tiles.SelectMany(t => new[] { t.Load, t.Store }).Append(candidate.Call).ToHashSet();
        var homes = tiles.Select(t => (LocalVariable)t.Store.Operands[0]).Append(candidate.Slot).ToHashSet();
        // Involves flags any other local whose stack offset falls in the slot range or the
        // destination range, and looks through memory, address and field operands to find one.
        bool Involves(object operand) => operand is LocalVariable h && !homes.Contains(h) && ValueTypeStackBufferRecovery.TryGetStackOffset(h, out var home) && (home >= scratchHome && home < scratchHome + size || home >= first.Home && home < first.Home + size) || operand is MemoryOperand m && (Involves(m.Base) || Involves(m.Index)) || operand is AddressOfOperand c && Involves(c.Value) || operand is FieldReference f && Involves(f.Local);
        bool NonCallUse(Instruction row) => row.OpCode != OpCode.Nop && row.Operands.Any(Involves);
        // This scan covers the allowed rows as well, so no instruction may touch those ranges
        // through a different local.
        if (rows.Any(NonCallUse))
            return false;
        foreach (var row in rows.Where(r => r.OpCode != OpCode.Nop && !allowed.Contains(r)))
        {
            foreach (var operand in row.Operands.Skip(row.Destination is null ? 0 : 1))
            {
                var followed = FollowAddress(operand, defs);
                // Outside the tiles and the call, the slot may appear only as a Move of its
                // address into a local; any other read of it is refused.
                if (Contains(followed, candidate.Slot) && !(row.OpCode == OpCode.Move && row.Operands is [LocalVariable, _] && followed is AddressOfOperand { Value: LocalVariable addressed } && ReferenceEquals(addressed, candidate.Slot)))
                    return false;
                // The temporaries that the tiles load must have no other readers, because their
                // loads become Nops.
                if (tiles.Any(t => Contains(operand, t.Load.Operands[0])))
                    return false;
                // The homes of every tile except the first are emptied as well, so nothing may
                // read them; the first home is reused for the whole-value copy.
                if (tiles.Where(t => !ReferenceEquals(t.Store, first.Store)).Any(t => Contains(operand, t.Store.Operands[0])))
                    return false;
            }
        }
        // The graph is mutated from here on, so every check above has to pass before this point.
        candidate.Slot.Type = type;
        boxed.Type ??= boxedType;
        scratch.Type = type;
        // The helper call becomes slot = castclass(boxed, type).
        candidate.Call.OpCode = OpCode.CastClass;
        candidate.Call.Operands = [candidate.Slot, boxed, type];
        // The class-pointer inequality becomes a constant false, so the conditional jump into the
        // throwing block tests false.
        castCheck.OpCode = OpCode.Move;
        castCheck.Operands = [castCheck.Operands[0], false];
        foreach (var tile in tiles)
        {
            tile.Load.OpCode = OpCode.Nop;
            tile.Load.Operands = new();
            tile.Store.OpCode = OpCode.Nop;
            tile.Store.Operands = new();
            // Frame widths keyed by the removed stores are dropped along with them.
            widths.Remove((tile.Store, 0));
        }
        // The offset-0 store is reused as a single Move that copies the whole Nullable from the
        // slot into scratch.
        first.Store.OpCode = OpCode.Move;
        first.Store.Operands = [scratch, candidate.Slot];
        return true;
    }

    private static bool TryGuard(ISILControlFlowGraph graph, Instruction call, LocalVariable boxed, TypeAnalysisContext type, Dictionary<LocalVariable, Instruction> defs, float version, Func<ulong, bool> invalidCast, Func<object, TypeAnalysisContext?> namedClass, out Instruction comparison)
    {
        comparison = null!;
        var callBlock = graph.FindBlockByInstruction(call);
        // Rows before the call in its block may only be Nops, Phis and unconverted Moves of locals
        // or addresses into locals, so the guard leads straight into the call.
        if (callBlock.Instructions.TakeWhile(row => !ReferenceEquals(row, call)).Any(row => row.OpCode is not OpCode.Nop and not OpCode.Phi && !(row.OpCode == OpCode.Move && row.Operands is [LocalVariable, LocalVariable or AddressOfOperand] && !row.CarriesASpellableConversion)))
            return false;
        // The expected shape has two parts. One block tests boxed == 0 and jumps to the call block
        // on null; otherwise it falls into localPredecessor. That block compares the boxed
        // object's first 8 bytes with a class field and, on inequality, jumps to a block whose
        // only real row calls an InvalidCastException thrower.
        foreach (var localPredecessor in callBlock.Predecessors)
        {
            // The exception block must be a different block from the call block.
            if (localPredecessor.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block exceptionBlock, LocalVariable invalidInput] } predecessorTest || !defs.TryGetValue(invalidInput, out var invalidTest) || invalidTest?.OpCode != OpCode.CheckNotEqual || invalidTest.Operands.Count != 3 || !localPredecessor.Instructions.Contains(invalidTest) || ReferenceEquals(exceptionBlock, callBlock))
                continue;
            var exceptionRows = exceptionBlock.Instructions.Where(r => r.OpCode != OpCode.Nop).ToList();
            // callBlock must have exactly these two predecessors, and each test block must have
            // exactly two successors.
            if (exceptionRows is not [Instruction { OpCode: OpCode.CallVoid, Operands: [ulong exceptionTarget] }] || !invalidCast(exceptionTarget) || localPredecessor.Predecessors is not [Block threeWayPredecessor] || callBlock.Predecessors.Count != 2 || !callBlock.Predecessors.Contains(threeWayPredecessor) || localPredecessor.Successors.Count != 2 || threeWayPredecessor.Successors.Count != 2 || !threeWayPredecessor.Successors.Contains(callBlock) || threeWayPredecessor.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block zeroBlock, LocalVariable nullInput] } || !ReferenceEquals(zeroBlock, callBlock) || !defs.TryGetValue(nullInput, out var nullTest) || nullTest?.OpCode != OpCode.CheckEqual || nullTest.Operands.Count != 3 || !Equals(Follow(nullTest.Operands[1], defs), boxed) || nullTest.Operands[2] is not (0 or 0L or 0UL))
                continue;
            // The expected pointer must be an 8-byte read at an offset that
            // Il2CppClassUsefulOffsets.IsElementTypePtr accepts for this metadata version, from a
            // base whose named class matches the Nullable type.
            if (Follow(invalidTest.Operands[1], defs) is not MemoryOperand { Index: null, Scale: 0, Addend: 0, ValueSize: 8 } vtableSlot || !Equals(Follow(vtableSlot.Base, defs), boxed) || Follow(invalidTest.Operands[2], defs) is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } expectedVtable || !Il2CppClassUsefulOffsets.IsElementTypePtr((uint)expectedVtable.Addend, version, false) || namedClass(expectedVtable.Base) is not { } expectedOwner || !ValueTypeStackBufferRecovery.SameSnapshotType(expectedOwner, type))
                continue;
            // The comparing block may hold only Nops, the jump, the inequality test and
            // unconverted Moves into locals, so overwriting the test drops no other effect.
            if (!localPredecessor.Instructions.Any(r => r.OpCode is not (OpCode.Nop or OpCode.Move or OpCode.ConditionalJump or OpCode.CheckNotEqual) || r.OpCode == OpCode.Move && (r.Destination is not LocalVariable || r.CarriesASpellableConversion)))
            {
                // The comparison is handed back so that Apply can overwrite it.
                comparison = invalidTest;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Locals assigned more than once are left out, so each lookup sees a single definition.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> Definitions(IEnumerable<Instruction> rows) => rows.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

    private static object? Follow(object? value, Dictionary<LocalVariable, Instruction> defs)
    {
        var seen = new HashSet<LocalVariable>();
        // Follows unconverted two-operand Moves back to their source, and seen ends any cycle.
        while (value is LocalVariable local && seen.Add(local) && defs.TryGetValue(local, out var def) && def?.OpCode == OpCode.Move && def.Operands is [_, _] && !def.CarriesASpellableConversion)
            value = def.Operands[1];
        return value;
    }

    private static object? FollowAddress(object? value, Dictionary<LocalVariable, Instruction> defs)
    {
        var seen = new HashSet<LocalVariable>();
        // Works like Follow, but only through Moves whose source is a local or an address, and
        // then also inside a memory operand's base and index.
        while (value is LocalVariable local && seen.Add(local) && defs.TryGetValue(local, out var def) && def?.OpCode == OpCode.Move && def.Operands is [_, LocalVariable or AddressOfOperand] && !def.CarriesASpellableConversion)
            value = def.Operands[1];
        if (value is MemoryOperand memory)
        {
            if (memory.Base != null)
                memory.Base = FollowAddress(memory.Base, defs);
            if (memory.Index != null)
                memory.Index = FollowAddress(memory.Index, defs);
            return memory;
        }

        return value;
    }

    /// <summary>
    /// Containment is checked structurally: by reference equality, or by finding the value inside a
    /// memory base or index, an address target, a field's local or an element's array.
    /// </summary>
    private static bool Contains(object? operand, object? value) => operand == value || (operand is MemoryOperand m && (Contains(m.Base, value) || Contains(m.Index, value))) || (operand is AddressOfOperand c && Contains(c.Value, value)) || (operand is FieldReference f && ReferenceEquals(f.Local, value)) || (operand is ElementReference e && Contains(e.Array, value));
    /// <summary>
    /// Offset and Width are bytes within the value, and Home is the stack offset of the store's
    /// destination.
    /// </summary>
    internal sealed record Tile(Instruction Load, Instruction Store, int Offset, int Width, int Home);
    internal sealed record Candidate(Instruction Call, LocalVariable Slot, List<Tile> Tiles);
    internal sealed class Survey : IDisposable
    {
        internal readonly List<Candidate> Candidates;
        /// <summary>
        /// This is the handle from RetainForRecovery over every tile load and store.
        /// </summary>
        private readonly IDisposable _retained;
        internal Survey(ISILControlFlowGraph graph, List<Candidate> candidates) { Candidates = candidates; _retained = graph.RetainForRecovery(candidates.SelectMany(c => c.Tiles.SelectMany(t => new[] { t.Load, t.Store }))); }
        public void Dispose() => _retained.Dispose();
        /// <summary>
        /// Releases the retention, then hands the distinct tile rows and otherRoots to
        /// DeadCodeEliminator.RemoveUnclaimed.
        /// </summary>
        internal void Withdraw(ISILControlFlowGraph graph, List<Instruction> otherRoots)
        {
            Dispose();
            DeadCodeEliminator.RemoveUnclaimed(graph, new(), [], Candidates.SelectMany(c => c.Tiles.SelectMany(t => new[] { t.Load, t.Store })).Distinct().ToList(), otherRoots);
        }
    }
}
