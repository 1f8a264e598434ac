using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers aggregate locals written entirely through frame stores.
/// </summary>
public static partial class ValueTypeStackBufferRecovery
{
	/// <summary>
	/// Captures the copied value once, right after the last load that feeds
	/// the fill, unless its slot is rewritten between the first such load and
	/// that point. Every store of the fill must be fed by a move in one block.
	/// </summary>
	private static LocalVariable SnapshotAtLoad(MethodAnalysisContext method, FrameFill fill, LocalVariable copied, StackBuffer buffer, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
	{
		Block fillBlock = null;
		var firstPosition = int.MaxValue;
		var lastPosition = -1;
		foreach (var store in fill.Stores)
		{
			if (store.Operands.Count != 2
				|| store.Operands[1] is not LocalVariable source
				|| !definitions.TryGetValue(source, out var load)
				|| load.OpCode != OpCode.Move)
				return null;

			fillBlock ??= method.ControlFlowGraph.Blocks.FirstOrDefault(b => b.Instructions.Contains(load));

			var position = fillBlock?.Instructions.IndexOf(load) ?? -1;
			if (position < 0) return null;
			firstPosition = Math.Min(firstPosition, position);
			lastPosition = Math.Max(lastPosition, position);
		}

		if (fillBlock == null
			|| lastPosition + 1 >= fillBlock.Instructions.Count
			|| SlotRewrittenBetween(method, fill, copied, fillBlock.Instructions[firstPosition], fillBlock.Instructions[lastPosition + 1]))
			return null;

		var snapshot = AddLocal(method, $"copy_{buffer.Local.Register.Name}_{method.Locals.Count}", buffer.Type);
		var template = fillBlock.Instructions[lastPosition];
		fillBlock.Instructions.Insert(lastPosition + 1,
			new Instruction(template.Index, OpCode.Move, snapshot, copied)
			{
				Address = template.Address,
				PreservesReadTiming = true
			});
		return snapshot;
	}

	/// <summary>
	/// The spared stores of every frame fill that splits its lanes.
	/// </summary>
	internal static IEnumerable<Instruction> SplitLaneStores(IReadOnlyList<FrameFill> fills)
		=> fills.Where(fill => fill.SplitsLanes).SelectMany(fill => fill.SparedStores);

	private static void CollectFillWindow(Block block, int start, List<(int Offset, Instruction Store)> window)
		=> CollectFillWindow(block, start, window, out _, out _);

	/// <summary>
	/// Collects the offset-keyed frame stores between the call preceding the
	/// seed and the next call, which terminates the window. The seed is the
	/// window position of the store at <paramref name="start"/>.
	/// </summary>
	private static void CollectFillWindow(Block block, int start, List<(int Offset, Instruction Store)> window, out Instruction terminator, out int seed)
	{
		window.Clear();
		terminator = null;
		seed = 0;
		var firstCandidate = start;
		while (firstCandidate > 0 && !block.Instructions[firstCandidate - 1].IsCall)
			firstCandidate--;

		for (var position = firstCandidate; position < block.Instructions.Count; position++)
		{
			var instruction = block.Instructions[position];
			if (instruction.IsCall)
			{
				terminator = instruction;
				return;
			}

			if (TryGetFrameStoreOffset(instruction, out var offset))
			{
				if (position == start)
					seed = window.Count;
				window.Add((offset, instruction));
			}
		}
	}

	private static Dictionary<int, Instruction> IndexWindow(List<(int Offset, Instruction Store)> window, int seed)
	{
		var index = new Dictionary<int, Instruction>(window.Count);
		for (var position = seed; position < window.Count; position++)
			index.TryAdd(window[position].Offset, window[position].Store);
		for (var position = seed - 1; position >= 0; position--)
			index.TryAdd(window[position].Offset, window[position].Store);
		return index;
	}

	/// <summary>
	/// A two-operand move into a plain stack slot, with that slot's offset.
	/// </summary>
	private static bool TryGetFrameStoreOffset(Instruction instruction, out int offset)
	{
		offset = 0;
		if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
			return false;

		if (instruction.Destination is not LocalVariable destination || !IsPlainStackSlotName(destination.Register.Name))
			return false;

		return TryGetStackOffset(destination, out offset);
	}

	/// <summary>
	/// Proves the whole window is one contiguous fill event and builds it, or
	/// returns null with <see cref="LastRefusal"/> naming the decisive reason.
	/// </summary>
	internal static FrameFill TryBuildFill(List<(int Offset, Instruction Store)> window, int seed,
		HashSet<LocalVariable> read, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
		IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths, IReadOnlyDictionary<int, int> addressTaken,
		int offset)
	{
		LastRefusal = "-";
		var index = IndexWindow(window, seed);
		if (!index.TryGetValue(offset, out var anchor))
		{
			LastRefusal = "window";
			return null;
		}

		if (!TryGetFillComponent(anchor, read, definitions, widths, addressTaken, out var first))
		{
			LastRefusal = DroppedParameterCensus.Enabled || LayoutProbe.Enabled ? $"first:{LastComponentRefusal}" : "first";
			return null;
		}

		var lanes = new List<Instruction> { anchor };
		var width = first.Width;
		while (index.TryGetValue(offset + width, out var next)
		       && TryGetFillComponent(next, read, definitions, widths, addressTaken, out var component)
		       && ReferenceEquals(component.Root, first.Root) && component.Start == first.Start + width)
		{
			lanes.Add(next);
			width += component.Width;
		}

		// Every other store inside the span must be contained in one of the
		// lanes; an uncontained one refuses.
		var contained = new List<ContainedFillLane>();
		for (var position = 0; position < window.Count; position++)
		{
			var (storeOffset, store) = window[position];
			if (storeOffset >= offset && storeOffset < offset + width && !lanes.Contains(store))
			{
				var proof = lanes.Select(primary => ContainedFillLane.TryCreate(primary, store, definitions, widths))
					.FirstOrDefault(proof => proof != null);
				if (proof == null)
				{
					LastRefusal = "overwrite";
					return null;
				}

				contained.Add(proof);
			}
		}

		// A fill whose span covers its own non-SSA source rewrites that source
		// mid-fill.
		if (first.Root == null && offset < first.Start + width && first.Start < offset + width)
		{
			LastRefusal = "self-copy";
			return null;
		}

		var addressTakenFill = addressTaken.GetValueOrDefault(offset) > 1;

		return first.Root != null
			? new FrameFill(offset, width, first.Root, first.Start, lanes, addressTakenFill) { ContainedLanes = contained }
			: new FrameFill(offset, width, first.Slot, 0, lanes, addressTakenFill) { ContainedLanes = contained };
	}

	/// <summary>
	/// Recovers a fill whose lane stores read phi-merged values. Each lane is
	/// resolved to its captured load, the fill is rebuilt over those loads,
	/// and it is accepted only when its transport is private and either a
	/// return copy or a guarded field capture certifies it.
	/// </summary>
	private static FrameFill TryBuildSpilledCapture(MethodAnalysisContext method, Block block,
		List<(int Offset, Instruction Store)> window, int seed, HashSet<LocalVariable> read,
		IReadOnlyDictionary<LocalVariable, Instruction> definitions,
		IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths, IReadOnlyDictionary<int, int> addressTaken,
		int offset)
	{
		if (!window.Any(entry => entry.Store.Operands[1] is LocalVariable phiSource && definitions.TryGetValue(phiSource, out var lane) && lane.OpCode == OpCode.Phi))
			return null;

		var hypothetical = new Dictionary<LocalVariable, Instruction>(definitions);
		var transport = new HashSet<Instruction>();
		foreach (var (_, store) in window)
		{
			if (store.Operands[1] is LocalVariable source
				&& widths.TryGetValue((store, 0), out var width) && width > 0
				&& TryResolveCapturedLane(method, source, store, width, definitions, out var restored, out var links))
			{
				hypothetical[source] = restored;
				transport.UnionWith(links);
			}
		}

		if (!transport.Any(i => i.OpCode == OpCode.Phi))
			return null;

		var fill = TryBuildFill(window, seed, read, hypothetical, widths, addressTaken, offset);
		if (fill is not { Stores.Count: >= 2 })
			return null;

		transport.Clear();
		foreach (var store in fill.Stores)
		{
			if (store.Operands[1] is not LocalVariable source
				|| !widths.TryGetValue((store, 0), out var width)
				|| !TryResolveCapturedLane(method, source, store, width, definitions, out _, out var links))
				return null;

			transport.UnionWith(links);
		}

		fill.CaptureTransport = transport;
		if (!CapturedTransportIsPrivate(method.ControlFlowGraph, fill))
			return null;

		if (!ProveCapturedReturnCopy(method, block, fill, hypothetical)
			&& !ProveGuardedFieldCapture(method, block, fill, definitions, hypothetical))
			return null;

		return fill;
	}

	/// <summary>
	/// True when the captured transport is read only by itself, by the fill's
	/// stores and by phis whose results are themselves only read that way.
	/// </summary>
	private static bool CapturedTransportIsPrivate(ISILControlFlowGraph graph, FrameFill fill)
	{
		var transport = fill.CaptureTransport;
		var queue = new Queue<LocalVariable>(transport.Select(i => i.Destination).OfType<LocalVariable>());
		var visited = new HashSet<LocalVariable>();
		while (queue.TryDequeue(out var tracked))
		{
			if (!visited.Add(tracked)) continue;

			foreach (var instruction in graph.Instructions)
			{
				if (instruction.OpCode == OpCode.Nop || transport.Contains(instruction) || fill.Stores.Contains(instruction))
					continue;

				if (instruction.Operands.Skip(instruction.OpCode is OpCode.Move or OpCode.Copy ? 1 : 0).Any(o => OperandReadsLocal(o, tracked)))
				{
					if (instruction.OpCode != OpCode.Phi || instruction.Destination is not LocalVariable merge)
						return false;

					queue.Enqueue(merge);
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Certifies a fill whose source merges a zero with a value reached on the
	/// matching arm of an exact class check of the receiver, as a capture of
	/// the checked type's single qualifying field. Every lane must load the
	/// fill's source at its own width, all within one block dominated by the
	/// merge and dominating the store.
	/// </summary>
	private static bool ProveGuardedFieldCapture(MethodAnalysisContext method, Block storeBlock, FrameFill fill,
		IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyDictionary<LocalVariable, Instruction> normalized)
	{
		var receiverType = method.DeclaringType;
		if (receiverType == null || receiverType.IsValueType
		    || !definitions.TryGetValue(fill.Source, out var phi) || phi.OpCode != OpCode.Phi || phi.Operands.Count != 3)
			return false;

		var graph = method.ControlFlowGraph;
		var join = graph.Blocks.FirstOrDefault(b => b.Instructions.Contains(phi));
		if (join is not { Predecessors.Count: 2 })
			return false;

		TypeAnalysisContext guarded = null;
		for (var i = 0; i < 2; i++)
		{
			if (!TryGetIntegralConstant(Normalize(phi.Operands[i + 1]), out var direct) || direct != 0)
				continue;

			var fromField = join.Predecessors[i];
			var fromZero = join.Predecessors[1 - i];
			if (fromZero.Predecessors.Count != 1 || !ReferenceEquals(fromZero.Predecessors[0], fromField)
				|| fromZero.Successors.Count != 1 || !ReferenceEquals(fromZero.Successors[0], join)
				|| fromZero.Instructions.Any(j => j.OpCode != OpCode.Nop && (j.OpCode != OpCode.Move || j.Destination is not LocalVariable))
				|| fromField.Successors.Count != 2 || !fromField.Successors.Contains(join) || !fromField.Successors.Contains(fromZero))
				continue;

			if (fromField.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump } branch
				|| branch.Operands is not [Block nullBlock, LocalVariable tested]
				|| !definitions.TryGetValue(tested, out var testing)
				|| !fromField.Instructions.Contains(testing)
				|| testing.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
				continue;

			var nullMeansField = testing.OpCode == OpCode.CheckEqual ? ReferenceEquals(nullBlock, fromZero) : ReferenceEquals(nullBlock, join);
			if (!nullMeansField || testing.Operands.Count != 3)
				continue;

			var guards = new Dictionary<LocalVariable, int>();
			for (var operand = 1; operand <= 2; operand++)
				if (OperandType(testing.Operands[3 - operand]) is { } checkedType && SameSnapshotType(checkedType, receiverType)
					&& TypeHierarchyCheckRecovery.TryMatchExactClassCheck(testing.Operands[operand], checkedType, definitions, guards,
						method.AppContext.Binary.PointerSizeBytes, out var receiver, out var matched)
					&& Normalize(receiver) == Normalize(phi.Operands[2 - i]))
					guarded = matched;
		}

		if (guarded == null)
			return false;

		var candidates = guarded.Fields.Where(FieldReadsFourBytes).ToList();
		if (candidates.Count != 1)
			return false;

		// Every lane must be a plain load of the fill's source at the store's
		// own width, and all of those loads must live in one block.
		Block loadBlock = null;
		Instruction firstLoad = null;
		var firstPosition = int.MaxValue;
		var lastPosition = -1;
		foreach (var store in fill.Stores)
		{
			if (store.Operands[1] is not LocalVariable loadTarget
				|| !normalized.TryGetValue(loadTarget, out var normalizedLoad)
				|| normalizedLoad.OpCode is not OpCode.Move || normalizedLoad.Operands.Count != 2
				|| normalizedLoad.Operands[1] is not MemoryOperand { Base: LocalVariable address, Index: null, Scale: 0 } memory
				|| !ReferenceEquals(address, fill.Source)
				|| !method.FrameAccessWidths.TryGetValue((store, 0), out var width) || width != memory.ValueSize)
				return false;

			var loadHome = graph.Blocks.FirstOrDefault(b => b.Instructions.Contains(normalizedLoad));
			if (loadHome == null || loadBlock != null && !ReferenceEquals(loadBlock, loadHome))
				return false;

			loadBlock = loadHome;
			var loadPosition = loadHome.Instructions.IndexOf(normalizedLoad);
			if (loadPosition < firstPosition)
			{
				firstPosition = loadPosition;
				firstLoad = normalizedLoad;
			}

			lastPosition = Math.Max(lastPosition, loadPosition);
		}

		if (loadBlock == null || firstLoad == null)
			return false;

		// The merge must dominate the loads and the loads the store, and the
		// range between the loads may hold only moves into locals.
		var dominance = DominatorInfo.ForDominanceQueries(graph);
		if (!dominance.Dominates(join, loadBlock) || !dominance.Dominates(loadBlock, storeBlock))
			return false;

		for (var position = firstPosition; position <= lastPosition; position++)
			if (loadBlock.Instructions[position].OpCode != OpCode.Nop
				&& (loadBlock.Instructions[position].OpCode != OpCode.Move || loadBlock.Instructions[position].Destination is not LocalVariable))
				return false;

		fill.GuardedReceiverType = guarded;
		fill.OwnField = candidates[0];
		fill.Capture = firstLoad;
		return true;
		object Normalize(object value) => new PhiGuardContext { phi = phi, definitions = definitions, method = method, fill = fill }.UnwrapMoves(value);
		TypeAnalysisContext? OperandType(object value) => new PhiGuardContext { phi = phi, definitions = definitions, method = method, fill = fill }.ResolveType(value);
		bool FieldReadsFourBytes(FieldAnalysisContext field) => new PhiGuardContext { phi = phi, definitions = definitions, method = method, guarded = guarded, fill = fill }.MatchesGuardedField(field);
	}

	/// <summary>
	/// Follows a fill lane's normalized defining move back through SSA-carrying
	/// instructions and phi joins to the instruction that produced it, collecting
	/// the private transport (the move chain and the phis) that merely forwards
	/// the value rather than computing or observing it.
	/// </summary>
	internal static bool TryResolveCapturedLane(MethodAnalysisContext method, LocalVariable value, Instruction use, int width,
		IReadOnlyDictionary<LocalVariable, Instruction> definitions, out Instruction load, out HashSet<Instruction> transport)
	{
		var graph = method.ControlFlowGraph;
		var blocks = graph.Blocks.SelectMany(b => b.Instructions.Select(i => (Instruction: i, Block: b))).ToDictionary(x => x.Instruction, x => x.Block);
		var dominators = DominatorInfo.ForDominanceQueries(graph);
		var chain = new HashSet<Instruction>();
		var active = new HashSet<LocalVariable>();

		load = blocks.TryGetValue(use, out var useBlock)
			? ResolveCapturedLoad(method, graph, blocks, dominators, definitions, width, chain, active, value, useBlock, useBlock.Instructions.IndexOf(use))
			: null;
		transport = chain;
		return load != null;
	}
}
