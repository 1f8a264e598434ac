/*
 * Finds calls whose receiver argument is the address of a stack slot, then proves field by field
 * that the slot holds a small all-float value type built by adding or subtracting two same-typed
 * call results. Survey walks every block once and records, for each matching call, the
 * instructions before it in its block, the plain moves into stack slots with their widths, and the
 * rows that would disturb the slot. ProveAll or TryProve re-check each plan against the graph as
 * it now stands, test the type layout and each component store, and return a Certificate. The
 * instructions of the recorded writes stay retained from construction until Dispose.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

internal sealed class NativeAliasReceiverProof : IDisposable
{
	private readonly ISILControlFlowGraph _graph;
	private readonly List<Plan> _plans;
	/// <summary>
	/// Handle from RetainForRecovery for every recorded write instruction, held until Dispose
	/// releases it.
	/// </summary>
	private readonly IDisposable _retention;

	private NativeAliasReceiverProof(ISILControlFlowGraph graph, List<Plan> plans)
	{
		_graph = graph;
		_plans = plans;
		_retention = graph.RetainForRecovery(plans.SelectMany(p => p.Writes.Select(w => w.Instruction)));
	}

	internal int CandidateCount => _plans.Count;

	internal static NativeAliasReceiverProof Survey(
		MethodAnalysisContext method,
		Func<ulong, MethodAnalysisContext?> findCandidate)
	{
		// LayoutProbe gets a report callback only when it is enabled; with null, the ?.Invoke
		// calls in Survey skip building their detail strings.
		return Survey(method.ControlFlowGraph, method.FrameAccessWidths, findCandidate,
			LayoutProbe.Enabled ? (address, detail) => LayoutProbe.RecordNote("native-alias-survey-gate", method.FullName, address.ToString("X"), detail) : null);
	}

	internal static NativeAliasReceiverProof Survey(
		ISILControlFlowGraph graph,
		IReadOnlyDictionary<(Instruction, int), int> widths,
		Func<ulong, MethodAnalysisContext?> findCandidate,
		Action<ulong, string>? report = null)
	{
		// Only locals with exactly one defining instruction appear here, so move chains stop at
		// any local that is assigned twice.
		var definitions = Definitions(graph);
		var plans = new List<Plan>();
		foreach (var block in graph.Blocks)
			for (var callIndex = 0; callIndex < block.Instructions.Count; callIndex++)
			{
				var call = block.Instructions[callIndex];
				// A candidate call needs a nonzero address, at least three operands and a numeric
				// target in operand 0; operand 2 is read as the receiver.
				if (call.OpCode != OpCode.Call || call.Address == 0 || call.Operands.Count < 3 || call.Operands[0] is not ulong target1)
					continue;
				var candidate = findCandidate(target1);
				if (candidate is null) continue;
				var resolved = ResolveMoves(call.Operands[2], definitions);
				report?.Invoke(call.Address, $"matched-target target={target1:X} operandKind={call.Operands[2].GetType().Name} resolvedKind={resolved.GetType().Name}");
				// The receiver must resolve through plain moves to the address of a local that
				// maps to a stack offset.
				if (resolved is not AddressOfOperand { Value: LocalVariable receiverLocal })
				{
					report?.Invoke(call.Address, "receiver-not-frame-address");
					continue;
				}
				if (!ValueTypeStackBufferRecovery.TryGetStackOffset(receiverLocal, out var offset))
				{
					report?.Invoke(call.Address, "frame-offset-unavailable register=" + receiverLocal.Register.Name);
					continue;
				}
				report?.Invoke(call.Address, $"frame-offset offset={offset} register={receiverLocal.Register.Name}");

				// Only rows earlier in the same block as the call are considered; writes in other
				// blocks are never seen.
				var prefix = block.Instructions.Take(callIndex).ToList();
				var writes = prefix.Where(i => i.OpCode == OpCode.Move && i.Operands.Count == 2 &&
				                               i.Destination is LocalVariable d &&
				                               ValueTypeStackBufferRecovery.TryGetStackOffset(d, out _))
					.Select(i =>
					{
						ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)i.Destination!, out var w);
						// Widths come from the supplied map keyed by (instruction, 0); a store
						// with no entry gets width 0 and later fails the frame-lifetime check.
						return new NativeWrite(i, w, widths.GetValueOrDefault((i, 0)));
					}).ToList();
				// An 8-byte store from xmmN followed directly by a 4-byte store from xmmN_1, four
				// bytes higher and with the same address, is a split of one packed store. For
				// example, 8 bytes at offset 16 and 4 bytes at 20 become a 4-byte write at 16
				// whose sibling is the write at 20.
				for (var w = 0; w + 1 < writes.Count; w++)
				{
					var low = writes[w];
					var high = writes[w + 1];
					if (low.Width != 8 || high.Width != 4 || high.Offset != low.Offset + 4 ||
							low.Instruction.Address == 0 || low.Instruction.Address != high.Instruction.Address ||
								prefix.IndexOf(high.Instruction) != prefix.IndexOf(low.Instruction) + 1 ||
							low.Instruction.Operands[1] is not LocalVariable sSlot ||
							high.Instruction.Operands[1] is not LocalVariable sourceHigh ||
							!sSlot.Register.Name.StartsWith("xmm", StringComparison.Ordinal) ||
							sSlot.Register.Name.Contains('_') || sourceHigh.Register.Name != $"{sSlot.Register.Name}_1")
						continue;
					writes[w] = low with { Width = 4, PackedSibling = high.Instruction };
				}
				// A plan is kept only if some write lands exactly on the receiver offset; TryProve
				// relies on this when it calls Last.
				if (!writes.Any(w => w.Offset == offset)) { report?.Invoke(call.Address, $"missing-base-write offset={offset} physicalWrites={writes.Count}"); continue; }
				report?.Invoke(call.Address, $"retained-plan offset={offset} writes={writes.Count}");
				plans.Add(new Plan(call, call.Address, target1, candidate, offset, block, prefix,
					prefix.Where(i => i.OpCode != OpCode.Nop && (i.OpCode != OpCode.Move || i.Operands.Count != 2 || !(i.Destination is LocalVariable) || i.NumericConversion.HasValue || i.Operands[1] is AddressOfOperand)).ToHashSet(), writes));
			}
		return new NativeAliasReceiverProof(graph, plans);
	}

	internal IReadOnlyList<Certificate> ProveAll(Action<ulong, string>? report = null)
	{
		var result = new List<Certificate>();
		for (var i = 0; i < _plans.Count; i++)
		{
			// The reason is reported for every plan, accepted or not, so the log shows the first
			// check each plan failed.
			if (TryProve(i, out var certificate, out var reason)) result.Add(certificate!);
			report?.Invoke(_plans[i].Address, reason);
		}
		return result;
	}

	internal bool TryProve(int planIndex, out Certificate? certificate, out string reason)
	{
		certificate = null;
		// Reason is updated before each group of checks, so on failure it names the group that
		// rejected the plan.
		reason = "call-changed";
		var plan = _plans[planIndex];
		// The plan is stale if its block, its call or the call's address or target changed since
		// Survey.
		if (!_graph.Blocks.Contains(plan.Block) || !plan.Block.Instructions.Contains(plan.Call) ||
		    plan.Call.OpCode != OpCode.Call || plan.Call.Address != plan.Address ||
		    plan.Call.Operands[0] is not ulong target || target != plan.Target)
			return false;
		var definitions = Definitions(_graph);
		// Definitions are rebuilt here, and the last write to the base offset decides the field,
		// the two source locals and the operation.
		var last = plan.Writes.Last(w => w.Offset == plan.FrameOffset);
		reason = "component-provenance";
		if (!Component(last.Instruction, definitions, out var field, out var left, out var right, out var operation)) return false;
		var type = field!.Field.DeclaringType;
		reason = "source-origin";
		if (!KnownReturn(left!, type, definitions) || !KnownReturn(right!, type, definitions))
			return false;
		reason = "layout";
		if (!type.IsValueType || type.Definition is null || type is GenericInstanceTypeAnalysisContext ||
		    type.GenericParameters.Count != 0)
			return false;
		// Layout must be packed float32 fields from offset 0: three R4 fields at 0, 4, 8 leave
		// expected at 12, while a gap or any other field type rejects the type.
		var fields = type.Fields.Where(f => !f.IsStatic).OrderBy(f => f.Offset).ToList();
		var expected = 0;
		foreach (var item in fields)
		{
			if (item.BackingData is null || item.FieldType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 ||
			    item.Offset != expected)
				return false;
			expected += 4;
		}
		// Between 2 and 16 fields are accepted, the base store must target the first field, and
		// the computed inline size must equal the summed field bytes.
		if (fields.Count is < 2 or > 16 || field.Field != fields[0] ||
		    !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var instanceSize, out _) ||
		    instanceSize != expected)
			return false;
		var selected = new List<ScalarWrite>();
		foreach (var item in fields)
		{
			var offset = plan.FrameOffset + item.Offset;
			// Each field's latest store at FrameOffset plus the field offset must be 4 bytes wide
			// and repeat the base pattern: same field position, same operation, same left and
			// right locals.
			var write = plan.Writes.LastOrDefault(w => w.Offset == offset);
			reason = "missing-component";
			if (write is null) return false;
			reason = "store-width";
			if (write.Width != 4) return false;
			reason = "component-provenance";
			if (!Component(write.Instruction, definitions, out var scalar, out var l, out var r, out var op) ||
			    scalar!.Field != item || scalar.Offset != item.Offset || op != operation || l != left || r != right)
				return false;
			selected.Add(new ScalarWrite(write.Instruction, item, item.Offset, 4, write.Instruction.Operands[1]));
		}
		// Stores come from the prefix, so each one has an index in OriginalRows; checking starts
		// at the earliest selected store.
		var earliest = selected.Min(w => plan.OriginalRows.IndexOf(w.Store));
		reason = "frame-lifetime";
		// A selected low half of a packed store is rejected if its high sibling was not also
		// selected.
		if (plan.Writes.Any(w => w.PackedSibling is not null && selected.Any(s => s.Store == w.Instruction) && !selected.Any(s => s.Store == w.PackedSibling)))
			return false;
		foreach (var write in plan.Writes.Where(w => plan.OriginalRows.IndexOf(w.Instruction) >= earliest))
		{
			if (write.Width <= 0) return false;
			// Any other write from that point that overlaps the receiver range, for example 4
			// bytes at FrameOffset+10 with expected 12, means the slot was clobbered.
			if (write.Offset < (long)plan.FrameOffset + expected &&
			    plan.FrameOffset < (long)write.Offset + write.Width && !selected.Any(s => s.Store == write.Instruction))
				return false;
		}
		foreach (var row in plan.OriginalRows.Skip(earliest))
		{
			if (plan.Hazards.Contains(row)) return false;
			// Hazards were computed at survey time; this test applies the same rule again to each
			// row as it stands now.
			if (row.OpCode != OpCode.Nop &&
			    (row.OpCode != OpCode.Move || row.Operands.Count != 2 || !(row.Destination is LocalVariable) ||
			     row.NumericConversion.HasValue || row.Operands[1] is AddressOfOperand))
				return false;
		}
		if (selected.Any(s => !plan.Block.Instructions.Contains(s.Store) ||
		                         plan.Block.Instructions.IndexOf(s.Store) >= plan.Block.Instructions.IndexOf(plan.Call)))
			return false;
		reason = "receiver-signature";
		// The called method must be a parameterless, non-generic instance method declared on the
		// proven type itself.
		if (!ReferenceEquals(plan.Candidate.DeclaringType, type) || plan.Candidate.IsStatic ||
		    plan.Candidate.Parameters.Count != 0 || plan.Candidate.GenericParameters.Count != 0)
			return false;
		certificate = new Certificate(plan.Candidate, plan.Call, plan.Address, plan.Target, type, plan.FrameOffset,
			selected, operation, SourceAddress(left!, definitions), SourceAddress(right!, definitions));
		reason = "accepted";
		return true;
	}

	/// <summary>
	/// Matches a plain move whose value traces to a single Add or Sub of the same instance field
	/// read from two locals whose type is that field's declaring type.
	/// </summary>
	internal static bool Component(Instruction store, Dictionary<LocalVariable, Instruction> definitions,
		out FieldReference? field, out LocalVariable? left, out LocalVariable? right, out OpCode operation)
	{
		field = null; left = right = null; operation = OpCode.Nop;
		if (store.OpCode != OpCode.Move || store.Operands.Count != 2 || store.NumericConversion.HasValue ||
		    ResolveMoves(store.Operands[1], definitions) is not LocalVariable local ||
		    !definitions.TryGetValue(local, out var definition) ||
		    definition.OpCode is not (OpCode.Add or OpCode.Sub) || definition.Operands.Count != 3 ||
				ResolveMoves(definition.Operands[1], definitions) is not FieldReference leftField ||
					ResolveMoves(definition.Operands[2], definitions) is not FieldReference rightField ||
				leftField.Parent is not null || rightField.Parent is not null || leftField.Field.IsStatic ||
				!ReferenceEquals(leftField.Field, rightField.Field) || leftField.Offset != rightField.Offset ||
				leftField.Local is null || rightField.Local is null ||
				!ReferenceEquals(leftField.Local.Type, leftField.Field.DeclaringType) ||
				!ReferenceEquals(rightField.Local.Type, leftField.Field.DeclaringType))
		{
			return false;
		}
		field = leftField; left = leftField.Local; right = rightField.Local; operation = definition.OpCode;
		return true;
	}

	internal static bool KnownReturn(LocalVariable local, TypeAnalysisContext type,
		Dictionary<LocalVariable, Instruction> definitions)
	{
		// True only when the local traces through moves to a local defined by a call to a method
		// with a definition that returns exactly this type.
		if (ResolveMoves(local, definitions) is not LocalVariable source ||
		    !definitions.TryGetValue(source, out var definition))
			return false;
		if (definition.OpCode == OpCode.Call && definition.Operands[0] is MethodAnalysisContext { Definition: not null } method &&
		    ReferenceEquals(method.ReturnType, type))
			return definition.Destination == source;
		return false;
	}

	internal static ulong SourceAddress(LocalVariable local,
		Dictionary<LocalVariable, Instruction> definitions)
	{
		// Address of the call that defines the traced local, or 0 when it does not end in a call.
		if (ResolveMoves(local, definitions) is not LocalVariable source ||
		    !definitions.TryGetValue(source, out var definition) || definition.OpCode != OpCode.Call)
			return 0;
		return definition.Address;
	}

	internal static object ResolveMoves(object value, Dictionary<LocalVariable, Instruction> definitions)
	{
		var seen = new HashSet<LocalVariable>();
		// Follows plain moves back to their source; the seen set stops cycles, and the walk ends
		// at a non-local value or a local without a single plain-move definition.
		while (value is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition) &&
		       definition.OpCode == OpCode.Move && definition.Operands.Count == 2 && !definition.NumericConversion.HasValue)
			value = definition.Operands[1];
		return value;
	}

	internal static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph) => graph.Instructions
		.Where(i => i.OpCode != OpCode.Nop && i.Destination is LocalVariable)
		.GroupBy(i => (LocalVariable)i.Destination!)
		.Where(g => g.Count() == 1)
		.ToDictionary(g => g.Key, g => g.Single());

	/// <summary>
	/// Proof result: the receiver type, its frame offset, the selected per-field stores, the
	/// operation and the addresses of both source calls.
	/// </summary>
	internal sealed record Certificate(MethodAnalysisContext CandidateMethod, Instruction Call, ulong CallAddress,
		ulong NativeTarget, TypeAnalysisContext ReceiverType, int FrameOffset,
		IReadOnlyList<ScalarWrite> Writes, OpCode Operation, ulong LeftSourceAddress, ulong RightSourceAddress);

	internal sealed record ScalarWrite(Instruction Store, FieldAnalysisContext Field, int Offset, int Width,
		object Value);

	/// <summary>
	/// Stack store at Offset with Width bytes; PackedSibling links the high half when a packed
	/// store was split.
	/// </summary>
	private sealed record NativeWrite(Instruction Instruction, int Offset, int Width, Instruction? PackedSibling = null);

	/// <summary>
	/// Survey-time snapshot of one call: its block, the rows before it, the hazard rows and the
	/// stack writes it may depend on.
	/// </summary>
	private sealed record Plan(Instruction Call, ulong Address, ulong Target, MethodAnalysisContext Candidate,
		int FrameOffset, Block Block, List<Instruction> OriginalRows, HashSet<Instruction> Hazards,
		List<NativeWrite> Writes);

	/// <summary>
	/// Releases the retention taken in the constructor.
	/// </summary>
	public void Dispose() => _retention.Dispose();
}
