/*
 * Turns raw moves out of static readonly value-type fields into whole-value copies. RememberRead
 * tags a move with a view of the field and the move's address. Recover revisits tagged rows whose
 * address and source field are unchanged. RecoverSnapshots routes later copies of a
 * single-assignment snapshot local through one new materialized local. RecoverStore rewrites a
 * store destination into a whole-value form. WholeAggregate decides whether a width covers the
 * entire value, and it underlies ReadView, IsWholeReadView and IsWholeStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class StaticAggregateCopyRecovery
{
	/// <summary>
	/// The weak table lets a tag vanish along with its instruction, without keeping the instruction
	/// alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Instruction, ReadProof> Reads = new();

	/// <summary>
	/// Address is captured so that moving the instruction to another address invalidates the tag.
	/// </summary>
	private sealed record ReadProof(FieldReference View, ulong Address);

	/// <summary>
	/// Remembers one clean whole-view copy so that it can be recovered later.
	/// </summary>
	internal static void RememberRead(Instruction instruction, FieldReference view)
	{
		// ConditionalWeakTable.Add throws on an existing key, so removing first lets a second call
		// replace the tag.
		Reads.Remove(instruction);
		Reads.Add(instruction, new ReadProof(view, instruction.Address));
	}

	internal static bool Recover(MethodAnalysisContext method, List<Instruction> rows)
	{
		var recovered = false;
		// The loop walks a copy because RecoverSnapshots may insert rows into this list.
		foreach (var instruction in rows.ToArray())
		{
			if (!Reads.TryGetValue(instruction, out var proof) || instruction.Address != proof.Address)
				continue;
			if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
				continue;
			var view = proof.View;
			// If an earlier rewrite replaced the source operand with anything but the bare field,
			// the tag is stale.
			if (!ReferenceEquals(instruction.Operands[1], view.Field))
				continue;

			// Snapshot rewriting needs the enclosing block, so without a control flow graph only
			// the store rewrite runs.
			var block = method.ControlFlowGraph?.FindBlockByInstruction(instruction);
			if (block is not null)
				recovered |= RecoverSnapshots(rows, block.Instructions, instruction, view, method.AppContext.Binary.PointerSizeBytes, method.DeclaringType);

			// RecoverStore only accepts a FieldReference source, so the view is swapped in for
			// that call. The bare field is restored afterwards, which leaves only destination
			// changes on the row.
			instruction.Operands[1] = view;
			recovered |= RecoverStore(instruction, method.AppContext.Binary.PointerSizeBytes, method.DeclaringType);
			instruction.Operands[1] = view.Field;
		}

		return recovered;
	}

	/// <summary>
	/// Exposes the whole immutable value of a static readonly aggregate field when the requested width
	/// covers the entire value; otherwise the field itself is returned.
	/// </summary>
	internal static object ReadView(FieldAnalysisContext field, int width, int pointerSize)
	{
		// For example, a readonly static 16-byte struct read at width 16 yields a view with
		// NativeWidth 16, while a width of 8 returns the field unchanged.
		if (!field.IsStatic
			|| (field.Attributes & FieldAttributes.InitOnly) == 0
			|| !WholeAggregate(field.FieldType, width, pointerSize))
			return field;

		return new FieldReference(field) { NativeWidth = width };
	}

	/// <summary>
	/// A width matches only if the inline layout resolves and its size equals the width exactly, so
	/// a 12-byte struct passes at 12 and fails at 8.
	/// </summary>
	private static bool WholeAggregate(TypeAnalysisContext type, int width, int pointerSize) =>
		type.IsValueType && !type.IsEnumType && !MetadataResolver.IsScalarPrimitive(type) && width > 0
		&& GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out var size, out _)
		&& size == width;

	/// <summary>
	/// This matches only a root view of a static readonly field itself, with no parent or local,
	/// offset 0, and access starting at 0.
	/// </summary>
	internal static bool IsWholeReadView(FieldReference? reference, int pointerSize) =>
		reference is
		{
			Parent: null,
			Local: null,
			Offset: 0,
			Field:
			{
				IsStatic: true,
				Attributes: var attributes
			},
			Access: (0, var width)
		}
		&& (attributes & FieldAttributes.InitOnly) != 0
		&& width > 0
		&& WholeAggregate(reference.Field.FieldType, width, pointerSize);

	/// <summary>
	/// Accepts stores through a byref snapshot that are already marked as whole-value copies
	/// of a local value or an immutable static aggregate.
	/// </summary>
	internal static bool IsWholeStore(Instruction row, MemoryOperand memory, int pointerSize)
	{
		// The memory operand must already carry both whole-copy flags and address exactly the
		// start of a byref local.
		if (row.OpCode != OpCode.Move || row.Operands.Count != 2 || row.NumericConversion.HasValue || row.WidthExtension.HasValue
			|| !memory.IsWholeValueCopy || !memory.PreserveWholeCopyOnAlias || memory.Addend != 0 || memory.Index is not null || memory.Scale != 0
			|| memory.Base is not LocalVariable { Type: ByRefTypeAnalysisContext byRef })
			return false;
		// The store's source is either a local, whose declared type is used, or a static readonly
		// field, whose field type is used.
		TypeAnalysisContext? destinationType = row.Operands[1] switch
		{
			LocalVariable { Type: var type } => type,
			FieldAnalysisContext { IsStatic: true, Attributes: var attributes } field when (attributes & FieldAttributes.InitOnly) != 0 => field.FieldType,
			_ => null
		};
		return destinationType is not null
			&& WholeAggregate(destinationType, memory.ValueSize, pointerSize)
			&& ValueTypeStackBufferRecovery.SameSnapshotType(byRef.ElementType, destinationType);
	}

	/// <summary>
	/// Rebind reads from an immutable static aggregate's unique local snapshot to one clean stack copy,
	/// and fold an exact snapshot-to-aggregate store back into a C# whole-value copy.
	/// </summary>
	internal static bool RecoverSnapshots(List<Instruction> all, List<Instruction> block, Instruction? read, FieldReference source, int pointerSize, TypeAnalysisContext? accessingType)
	{
		// The read must be a plain move from the field into an ordinary local: not this, not the
		// return value, not a parameter, and not backed by a frame slot.
		if (!IsWholeReadView(source, pointerSize) || read is not { OpCode: OpCode.Move, Operands.Count: 2 } || read.NumericConversion is not null || read.WidthExtension is not null
			|| !ReferenceEquals(read.Operands[1], source.Field) || read.Operands[0] is not LocalVariable first
			|| first.IsThis || first.IsReturn || first.ParameterIndex >= 0 || MemoryValueModel.TryGetFrameOffset(first, out _))
			return false;

		// The snapshot must be assigned only by this read and never have its address taken. Every
		// later use therefore sees the value the read produced.
		var assignments = all.Where(row => ReferenceEquals(row.Destination, first)).ToList();
		if (assignments.Count != 1 || !ReferenceEquals(assignments[0], read)
			|| all.Any(row => row.Operands.Any(value => ReferencesLocal(value, first, addressOnly: true))
				|| row.Destination is not LocalVariable && ReferencesLocal(row.Destination, first, addressOnly: false)))
			return false;

		var index = block.IndexOf(read);
		if (index < 0)
			return false;
		var replacements = new Dictionary<Instruction, object>();
		// Only rows later in the same block are scanned. Each plain copy of the snapshot is tried
		// as a store from the view, and any destination RecoverStore rewrote is kept.
		for (var row = index + 1; row < block.Count; row++)
			if (block[row] is { OpCode: OpCode.Move, Operands.Count: 2 } consumer && ReferenceEquals(consumer.Operands[1], first)
				&& consumer.NumericConversion is null && consumer.WidthExtension is null)
			{
				var candidate = new Instruction(consumer.Index, OpCode.Move, consumer.Operands[0], source);
				if (RecoverStore(candidate, pointerSize, accessingType))
					replacements[consumer] = candidate.Operands[0];
			}
		if (replacements.Count == 0)
			return false;

		// The maximum index is taken before the insert, so with a maximum of 40 the local is named
		// static_value_41 and the new move gets index 41.
		var value = new LocalVariable($"static_value_{all.Max(row => row.Index) + 1}", new Register(null, $"static_value_{all.Max(row => row.Index) + 1}", -1), source.Field.FieldType);
		var materialized = new Instruction(all.Max(row => row.Index) + 1, OpCode.Move, value, source.Field) { Address = read.Address, PreservesReadTiming = true };
		// The move goes right after the read in the block, and also in the full list when that is
		// a different list.
		block.Insert(index + 1, materialized);
		if (!ReferenceEquals(all, block))
			all.Insert(all.IndexOf(read) + 1, materialized);
		foreach (var replacement in replacements)
		{
			// Each accepted consumer now copies from the new local into its recovered destination.
			replacement.Key.Operands[0] = replacement.Value;
			replacement.Key.Operands[1] = value;
		}
		return true;
	}

	private static bool ReferencesLocal(object? operand, LocalVariable local, bool addressOnly)
	{
		// The walk uses an explicit stack, and the visited set stops an address-of chain that
		// loops back on itself.
		var stack = new Stack<(object? Value, bool Direct)>();
		var activeAddresses = new HashSet<AddressOfOperand>();
		if (operand is not null)
			stack.Push((operand, !addressOnly));
		while (stack.Count > 0)
		{
			var (value, direct) = stack.Pop();
			switch (value)
			{
				case LocalVariable item when direct && ReferenceEquals(item, local):
				case FieldReference { Local: var rootLocal } when direct && ReferenceEquals(rootLocal, local):
					return true;
				case AddressOfOperand address when activeAddresses.Add(address):
					stack.Push((address.Value, true));
					break;
				case MemoryOperand memory:
					if (memory.Base is not null)
						stack.Push((memory.Base, direct));
					if (memory.Index is not null)
						stack.Push((memory.Index, direct));
					break;
			}
		}

		return false;
	}

	private static bool WritablePath(FieldReference value, TypeAnalysisContext? accessingType)
	{
		if (value.Local is null || accessingType is null)
			return false;
		// Every field from the leaf up to the root must be an instance field, not readonly, and
		// visible to the accessing type.
		for (var path = value; path is not null; path = path.Parent)
			if (path.Field.IsStatic || (path.Field.Attributes & FieldAttributes.InitOnly) != 0 || !path.Field.DeclaringType.IsAccessibleTo(accessingType)
				|| (path.Field.Visibility != FieldAttributes.Public && !ReferenceEquals(path.Field.DeclaringType, accessingType)))
				return false;
		return true;
	}

	internal static bool RecoverStore(Instruction instruction, int pointerSize, TypeAnalysisContext? accessingType = null)
	{
		if (instruction is not { OpCode: OpCode.Move, Operands.Count: 2 } || instruction.NumericConversion is not null
			|| instruction.WidthExtension is not null || instruction.Operands[1] is not FieldReference
			{
				Parent: null,
				Local: null,
				Offset: 0,
				Field: { IsStatic: true, Attributes: var sourceAttributes },
				Access: (0, var sourceWidth)
			} source || (sourceAttributes & FieldAttributes.InitOnly) == 0 || !WholeAggregate(source.Field.FieldType, sourceWidth, pointerSize))
			return false;

		if (instruction.Operands[0] is MemoryOperand { Addend: 0, Index: null, Scale: 0 } memory
			&& memory.Base is LocalVariable { Type: ByRefTypeAnalysisContext byRef }
			&& memory.ValueSize == sourceWidth && ValueTypeStackBufferRecovery.SameSnapshotType(byRef.ElementType, source.Field.FieldType))
		{
			// Returning false when both flags are already set makes a repeated pass report no
			// change.
			if (memory.IsWholeValueCopy && memory.PreserveWholeCopyOnAlias)
				return false;
			memory.IsWholeValueCopy = true;
			memory.PreserveWholeCopyOnAlias = true;
			instruction.Operands[0] = memory;
			return true;
		}

		if (instruction.Operands[0] is not FieldReference { Access: (var destinationOffset, var destinationWidth) } destination
			|| destinationWidth != sourceWidth)
			return false;

		// A store that has the full aggregate's width and lands on the parent's first member is
		// widened into a whole-value store into the parent.
		if (destination.Parent is { } parent && WritablePath(parent, accessingType) && destination.Offset == parent.Offset
			&& ValueTypeStackBufferRecovery.SameSnapshotType(parent.Field.FieldType, source.Field.FieldType)
			&& ValueTypeStackBufferRecovery.SameSnapshotType(destination.Field.DeclaringType, parent.Field.FieldType))
		{
			instruction.Operands[0] = parent;
			return true;
		}

		// Otherwise the destination must be a field at offset 0 reached through a byref local of
		// the aggregate's type. It becomes a whole-value store through that local.
		if (destination is not { Parent: null, Local: { Type: ByRefTypeAnalysisContext localByRef } local } || destinationOffset != 0
			|| !ValueTypeStackBufferRecovery.SameSnapshotType(localByRef.ElementType, source.Field.FieldType)
			|| !ValueTypeStackBufferRecovery.SameSnapshotType(destination.Field.DeclaringType, localByRef.ElementType))
			return false;
		instruction.Operands[0] = new MemoryOperand(local, null, 0, 0, sourceWidth) { IsWholeValueCopy = true, PreserveWholeCopyOnAlias = true };
		return true;
	}
}
