/*
 * Rewrites a read from owner-plus-offset memory, where the offset comes from phis over constants,
 * into one field load per offset. Run always tries a pointer-sized pass that resolves reference
 * fields. A second scalar pass runs only when the scalar value model and scheduled bitmap emission
 * allow it. That pass also accepts bitwise and shift rows with one memory operand, and it must
 * pass a native read proof. RunCore checks each candidate and gathers its offsets through Collect.
 * It then splits the block at the read, chains equality tests into one arm per field, and joins
 * the arms' loads with a new phi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces a memory read whose base is a phi over a finite set of constant offsets with an
/// explicit branch tree. Each arm loads the field resolved for one offset, and the loaded values
/// are merged again by a phi. Nothing is rewritten unless every offset resolves to a field of the
/// same type.
/// </summary>
internal static class FiniteFieldAddressRecovery {
	internal static bool Run(MethodAnalysisContext method) {
		// The probe note logs whether the scalar stage is allowed before either pass runs.
		if (LayoutProbe.Enabled) LayoutProbe.RecordNote("scalar-member-stage", method.FullName,
			method.AllowScheduledBitmapEmission.ToString(), FiniteScalarFieldEmission.IsSuppressed(method).ToString());
		// Reference pass: the probe operand is always pointer-sized, so only reads of that width
		// can resolve here.
		bool result = Run(method, (owner, offset) => GuardedReferenceFieldRecovery.ResolveReferenceField(
			method, owner.Type, new MemoryOperand(owner, null, offset, 0,
				method.AppContext.Binary.PointerSizeBytes)));
		if ((method.AppContext.ValueModel & ValueModelMode.Scalar) != 0
			&& method.AllowScheduledBitmapEmission && !FiniteScalarFieldEmission.IsSuppressed(method)) {
			bool scalar = RunCore(method, (owner, offset, width) => GuardedReferenceFieldRecovery
				.ResolveGuardedField(method, owner.Type, new MemoryOperand(owner, null, offset, 0, width)), true,
				(row, type, width) => NativeScalarMemberReadProof.Matches(method, row, type, width));
			// Emission is recorded only when the scalar pass changed the graph; the result ORs
			// both passes.
			if (scalar) FiniteScalarFieldEmission.Record(method.ControlFlowGraph);
			result |= scalar;
		}
		return result;
	}

	internal static bool Run(MethodAnalysisContext method,
		Func<LocalVariable, long, FieldAnalysisContext?> resolve)
		=> RunCore(method, (owner, offset, _) => resolve(owner, offset), false);

	internal static bool RunScalar(MethodAnalysisContext method,
		Func<LocalVariable, long, int, FieldAnalysisContext?> resolve)
		=> RunCore(method, resolve, true);

	/// <summary>
	/// When nativeDomain is null, neither the incoming-owner check nor the per-read proof applies.
	/// </summary>
	private static bool RunCore(MethodAnalysisContext method,
		Func<LocalVariable, long, int, FieldAnalysisContext?> resolve, bool scalar,
		Func<Instruction, TypeAnalysisContext?, int, bool>? nativeDomain = null) {
		var graph = method.ControlFlowGraph;
		if (graph == null || graph.ExceptionalEntries.Count != 0) return false;
		bool changed = false;
		// Iterates over a snapshot because the loop body splits blocks and inserts rows.
		foreach (var read in graph.Instructions.ToArray()) {
			int memorySlot = ReadSlot(read, scalar);
			// Needs a memory operand with Base as the offset-carrying local and Index as the
			// object, no addend and scale 0 or 1, so the address is exactly owner plus the offset
			// value.
			if (memorySlot < 0 || read.CarriesASpellableConversion || graph.IsRecoveryRoot(read) ||
				read.Destination is not LocalVariable destination ||
				read.Operands[memorySlot] is not MemoryOperand { Base: LocalVariable baseLocal,
					Index: LocalVariable owner } memory || memory.Addend != 0 || memory.Scale is not (0 or 1) ||
				memory.IsRecoveredLane || destination.IsThis || destination.ParameterIndex >= 0 ||
				destination.IsReturnBuffer || (!scalar && memory.ValueSize != method.AppContext.Binary.PointerSizeBytes) ||
				owner.Type is not {} fieldOwner) continue;
			var rows = graph.Instructions;
			// If the owner's address is taken anywhere, the owner could change unseen, so the read
			// is skipped.
			if (rows.Any(r => r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o, owner)))) continue;
			if (nativeDomain != null && (owner.IsThis || owner.ParameterIndex >= 0) &&
				!NativeScalarMemberReadProof.OriginalIncoming(method, owner)) continue;
			var writes = rows.Where(r => r.Destination == owner).ToArray();
			if (scalar && LayoutProbe.Enabled) LayoutProbe.RecordNote("scalar-member-read",
				method.FullName, read.Address.ToString("X"), owner.ToString(), writes.Length.ToString());
			Instruction? capture = null;
			// By precedence this means either an incoming owner that is never reassigned, or, in
			// scalar mode only, a local holding one earlier field capture.
			if ((owner.IsThis || owner.ParameterIndex >= 0) && writes.Length == 0 || scalar &&
				OriginalFieldCapture(method, graph, read, owner, writes, out capture)) {
				var values = new SortedSet<int>();
				var active = new HashSet<LocalVariable>();
				var phis = new HashSet<Instruction>();
				// Returns true when a value reduces to constant offsets. A local must be a plain
				// phi whose sources all reduce. The active set rejects cycles, but a phi is
				// removed from it once finished, so a diamond reaching the same phi twice still
				// succeeds.
				bool Collect(object? value) {
					if (ConditionalFieldAddressRecovery.Offset(value, out long offset)) {
						values.Add((int)offset);
						return true;
					}
					if (value is not LocalVariable local || !active.Add(local)) return false;
					if (rows.FirstOrDefault(r => r.Destination == local) is not {
						OpCode: OpCode.Phi, NumericConversion: null,
					} phi || graph.IsRecoveryRoot(phi) || phi.PhiPredecessors is not { Count: >= 2 } incoming ||
						phi.Operands.Count != incoming.Count + 1 || incoming.Distinct().Count() != incoming.Count) return false;
					var merge = graph.FindBlockByInstruction(phi);
					// The merge block must have exactly those predecessors, each with a single
					// edge to it, so every source maps to one edge.
					if (merge!.Predecessors.Count != incoming.Count || incoming.Any(pred =>
						!merge.Predecessors.Contains(pred) || pred.Successors.Count(s => s == merge) != 1) ||
						!phi.Operands.Skip(1).All(Collect)) return false;
					active.Remove(local);
					phis.Add(phi);
					return true;
				}
				// Needs at least two distinct offsets; for example, phi(8, phi(16, 8)) yields {8,
				// 16}.
				if (!Collect(baseLocal) || values.Count < 2) continue;
				var locals = phis.Select(p => (LocalVariable)p.Destination!).ToHashSet();
				// The phi locals may feed only the read and the phis, because they are retyped to
				// Int32 below.
				if (rows.Any(r => r != read && !phis.Contains(r) && r.Operands.Any(o => Mentions(o, locals)))) continue;
				// Fields are resolved in ascending offset order, since values is a SortedSet.
				var fields = values.Select(v => resolve(owner, v, memory.ValueSize)!).ToArray();
				if (fields.Any(f => f == null) ||
					fields.Any(f => f.FieldType != fields[0].FieldType)) continue;
				if (scalar) {
					int width = GuardedReferenceFieldRecovery.ScalarWidth(fields[0].FieldType);
					// The field's scalar width must equal the read size, and its type must match
					// the destination.
					if (width <= 0 || width != memory.ValueSize || destination.Type == null ||
						!ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type, fields[0].FieldType)) continue;
				}
				if (nativeDomain != null) {
					bool proved = nativeDomain(read, fields[0].FieldType, memory.ValueSize);
					if (LayoutProbe.Enabled) LayoutProbe.RecordNote("scalar-member-domain",
						method.FullName, read.Address.ToString("X"), proved.ToString());
					if (!proved) continue;
				}
				var source = graph.FindBlockByInstruction(read);
				// Every successor edge and every successor phi entry must name source exactly
				// once, so repointing them to next is unambiguous.
				if (source!.Successors.Distinct().Count() != source.Successors.Count ||
					source.Successors.Any(s => s.Predecessors.Count(p => p == source) != 1 ||
						s.Instructions.Where(r => r.OpCode == OpCode.Phi).Any(p =>
							p.PhiPredecessors == null || p.PhiPredecessors.Count(b => b == source) != 1)))
					continue;
				var next = graph.CreateBlock(source.BlockType);
				int index = source.Instructions.IndexOf(read);
				// For a bitwise or shift row, the memory operand becomes a new local fed by the
				// phi, and the row stays in next. For a Move, the read itself is dropped and the
				// phi defines its destination.
				if (read.OpCode != OpCode.Move) {
					destination = NewLocal(method, "selected_scalar", fields[0].FieldType);
					read.Operands[memorySlot] = destination;
				}
				next.Instructions = source.Instructions.Skip(index + (read.OpCode == OpCode.Move ? 1 : 0)).ToList();
				source.Instructions.RemoveRange(index, source.Instructions.Count - index);
				// Marking the capture keeps the field read it came from in its place relative to
				// the new loads.
				if (capture != null) capture.PreservesReadTiming = true;
				next.Successors = source.Successors.ToList();
				foreach (var succ in next.Successors) {
					succ.Predecessors[succ.Predecessors.IndexOf(source)] = next;
					// Distinct is needed because several phis may share one list; replacing in it
					// twice would make IndexOf return -1.
					foreach (var incoming in succ.Instructions.Where(r => r.OpCode == OpCode.Phi).Select(r => r.PhiPredecessors!).Distinct())
						incoming[incoming.IndexOf(source)] = next;
				}
				var stores = new List<Block>(); var loaded = new List<LocalVariable>();
				var offsets = values.ToArray();
				var current = source;
				// With offsets {8, 16, 24}, source tests baseLocal == 8 and jumps to arm 0, a
				// continuation block tests 16, and the last continuation loads the field at 24
				// with no test, so the largest offset is the fallback.
				for (int i = 0; i < fields.Length; i++) {
					var arm = i == fields.Length - 1 ? current : graph.CreateBlock(BlockType.OneWay);
					if (arm != current) {
						var c = graph.CreateBlock(BlockType.TwoWay);
						var test = NewLocal(method, "field_choice", method.AppContext.SystemTypes.SystemBooleanType);
						current.Instructions.Add(new Instruction(read.Index, OpCode.CheckEqual, test, baseLocal, offsets[i]));
						current.Instructions.Add(new Instruction(read.Index, OpCode.ConditionalJump, arm, test));
						current.BlockType = BlockType.TwoWay;
						// Successor order is the fall-through block first, then the jump target.
						current.Successors = [c, arm];
						c.Predecessors = [current];
						arm.Predecessors = [current];
						current = c;
					}
					var copy = NewLocal(method, "field_value", fields[i].FieldType);
					// Each arm loads its field at the read's width against the owner's type and
					// keeps the read's address.
					arm.Instructions.Add(new Instruction(read.Index, OpCode.Move, copy,
						new FieldReference(fields[i], owner, offsets[i]) {
							NativeWidth = memory.ValueSize,
							ResolvedAgainst = fieldOwner,
						}) { Address = read.Address, PreservesReadTiming = true });
					arm.Instructions.Add(new Instruction(read.Index, OpCode.Jump, next));
					arm.BlockType = BlockType.OneWay;
					arm.Successors = [next];
					stores.Add(arm); loaded.Add(copy);
				}
				// The arms are listed in the same order as loaded, so each phi source matches its
				// predecessor.
				next.Predecessors = stores;
				next.Instructions.Insert(0, new Instruction(read.Index, OpCode.Phi, [destination, .. loaded])
				{ PhiPredecessors = stores.ToList() });
				destination.Type = fields[0].FieldType;
				// The old phis stay in place, and their locals now carry integers compared by
				// CheckEqual.
				foreach (var v in locals) v.Type = method.AppContext.SystemTypes.SystemInt32Type;
				changed = true;
			}
		}
		return changed;
	}

	/// <summary>
	/// Returns the operand index of the memory read, or -1 when the row is not a candidate.
	/// </summary>
	private static int ReadSlot(Instruction row, bool scalar) {
		if (row is { OpCode: OpCode.Move, Operands: [LocalVariable, MemoryOperand] }) return 1;
		if (!scalar || row.Operands.Count != 3 || row.Destination is not LocalVariable || row.OpCode is not (>= OpCode.BitwiseAnd and <= OpCode.BitwiseOr or >= OpCode.ShiftLeft and <= OpCode.UnsignedShiftRight)) return -1;
		int r = -1;
		// Exactly one memory operand is allowed; the others must be locals or numbers.
		for (int i = 1; i < row.Operands.Count; i++)
			if (row.Operands[i] is MemoryOperand) { if (r >= 0) return -1; r = i; }
			else if (row.Operands[i] is not LocalVariable && !row.Operands[i].IsNumeric()) return -1;
		return r;
	}

	/// <summary>
	/// Accepts an owner that is a plain local written once by a Move from a pointer-sized,
	/// non-generic reference-type field with no layout overrides.
	/// </summary>
	private static bool OriginalFieldCapture(MethodAnalysisContext method, ISILControlFlowGraph graph,
		Instruction read, LocalVariable owner, Instruction[] writes, out Instruction? capture) {
		capture = null;
		if (!owner.IsThis && owner.ParameterIndex < 0 && !owner.IsReturnBuffer && writes != null && writes.Length == 1 &&
			writes[0] is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null,
				CarriesASpellableConversion: false, Operands: [_, FieldReference {
					Field.BackingData: not null, Field.OverrideFieldType: null } f] }
				&& !f.Field.OverrideOffset.HasValue
				&& !f.Field.OverrideAttributes.HasValue && f.Field.FieldType.Definition != null
				&& f.Field.FieldType is not WrappedTypeAnalysisContext && !f.Field.FieldType.IsValueType
				&& !GenericInstantiation.HasAnyGenericParameters(f.Field.FieldType)
				&& ValueTypeStackBufferRecovery.SameSnapshotType(owner.Type!, f.Field.FieldType)
				&& (f.Origin is not null ? f.Origin.Value.ValueSize : f.NativeWidth)
					== method.AppContext.Binary.PointerSizeBytes) {
			var captureBlock = graph.FindBlockByInstruction(writes[0]);
			var readBlock = graph.FindBlockByInstruction(read);
			// Edges must be consistent in both directions before dominators are computed.
			if (captureBlock == null || readBlock == null || graph.Blocks.Any(block =>
				block.Predecessors.Any(p => !graph.Blocks.Contains(p) || !p.Successors.Contains(block)) ||
				block.Successors.Any(s => !graph.Blocks.Contains(s) || !s.Predecessors.Contains(block))) ||
				!Graphs.DominatorInfo.ForDominanceQueries(graph).Dominates(captureBlock, readBlock) ||
				(captureBlock == readBlock && captureBlock.Instructions.IndexOf(writes[0]) >=
					captureBlock.Instructions.IndexOf(read))) return false;
			capture = writes[0];
			return true;
		}
		return false;
	}

	private static LocalVariable NewLocal(MethodAnalysisContext method, string prefix,
		TypeAnalysisContext type) {
		// Because each call adds a local, successive calls get different suffixes.
		var name = $"{prefix}_{method.Locals.Count}";
		var local = new LocalVariable(name, new Register(null, name), type);
		method.Locals.Add(local);
		return local;
	}

	/// <summary>
	/// Searches operands recursively through memory, address-of and field references for any of the
	/// given locals.
	/// </summary>
	private static bool Mentions(object? value, HashSet<LocalVariable> locals) => value switch {
		LocalVariable local => locals.Contains(local),
		MemoryOperand memory => Mentions(memory.Base, locals) || Mentions(memory.Index, locals),
		AddressOfOperand address => Mentions(address.Value, locals),
		FieldReference field => Mentions(field.Local, locals),
		_ => false,
	};
}
