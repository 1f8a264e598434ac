/*
 * Rewrites indirect calls whose target comes from a generic virtual method lookup helper into
 * direct calls to the concrete generic method. This is done only for 64-bit binaries with metadata
 * version from 29 up to but not including 40. For each indirect call, the driver builds a map of
 * locals that have a single definition and then runs the checks in order. TryGetInvocation matches
 * the helper call that produced the target. TryArguments requires stable inputs and no other use
 * of the lookup result. TryClassReceiver requires the dispatched pointer to be read from the
 * receiver's own vtable slot. Only after every check passes does Rewrite mutate the instruction
 * and blank the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Extensions;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class GenericVirtualDispatchRecovery
{
	internal static bool Run(MethodAnalysisContext method)
	{
		// Bails out before touching the graph when the layout assumptions do not hold: 32-bit
		// binaries, or metadata outside the range 29 to below 40.
		if (method.AppContext.Binary.is32Bit || method.AppContext.MetadataVersion is < 29.0f or >= 40.0f)
			return false;

		// No known vtable offset for this metadata version means TryClassReceiver has nothing to
		// compare against, so nothing is attempted.
		if (Il2CppClassUsefulOffsets.GetVtableOffset(method.AppContext.MetadataVersion, false) is not { } offset)
			return false;

		return Run(method.ControlFlowGraph, offset, p => NativeGenericVirtualLookup.IsHelper(method, p), method);
	}

	internal static bool Run(ISILControlFlowGraph graph, long vtable, Func<ulong, bool> helper, MethodAnalysisContext? caller = null)
	{
		var changed = false;
		var definitions = Definitions(graph);
		// The call list is snapshotted with ToArray because Rewrite changes opcodes and operands
		// while the loop runs.
		foreach (var instruction in graph.Instructions.Where(r => r.OpCode == OpCode.IndirectCall).ToArray())
		{
			if (!TryGetInvocation(instruction, definitions, helper, out var invocation))
				continue;
			// Devirtualizing a native tail call would move its call/return pair; only do it when the
			// caller immediately returns the same value.
			if (caller != null && instruction.Operands.Contains("$tail-call-candidate") &&
			    !TailCallTermination.ReturnsWhatTheCallerReturns(caller, invocation!.Target))
				continue;
			// The checks run in a fixed order. TryArguments produces the resolved arguments, and
			// argument 0, the receiver, is what TryClassReceiver compares against the vtable load.
			if (!TryArguments(graph, instruction, invocation!, definitions, out var arguments))
				continue;
			if (!TryClassReceiver(invocation!, arguments[0], definitions, vtable))
				continue;

			Rewrite(graph, instruction, invocation!, arguments);
			changed = true;
		}
		return changed;
	}

	internal static void Rewrite(ISILControlFlowGraph graph, Instruction call, Invocation invocation, List<object> arguments)
	{
		// The tail-call marker is read before the operand list is replaced, because the
		// replacement drops it.
		var wasTailCall = call.Operands.Contains("$tail-call-candidate");
		// Operand 1 is the result local. TryArguments has already required it to be a
		// LocalVariable whenever the target returns a value, so the cast below holds.
		var result = call.Operands[1];
		call.OpCode = invocation.Target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID
			? OpCode.DirectCallVoid
			: OpCode.DirectCall;
		// The new operand layout is the target method, then the result only for non-void targets,
		// then the receiver and the parameters.
		call.Operands = [invocation.Target];
		if (invocation.Target.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID)
		{
			((LocalVariable)result).Type = invocation.Target.ReturnType;
			call.Operands.Add(result);
		}
		call.Operands.AddRange(arguments);
		call.NativeGenericVirtualDispatch = true;
		if (wasTailCall)
			TailCallTermination.Terminate(graph, call, invocation.Target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID);
		// The lookup helper call becomes a Nop with no operands. TryArguments has already shown
		// that no other instruction needs its result.
		invocation.Lookup.OpCode = OpCode.Nop;
		invocation.Lookup.Operands = [];
	}

	internal static bool TryArguments(ISILControlFlowGraph graph, Instruction call, Invocation invocation, IReadOnlyDictionary<LocalVariable, Instruction> definitions, out List<object> arguments)
	{
		arguments = [];
		HashSet<LocalVariable> carriers;
		var dominators = DominatorInfo.ForDominanceQueries(graph);
		// Dominance within a single block is decided by instruction order, so an instruction does
		// not dominate itself.
		bool Dominates(Instruction first, Instruction last)
		{
			if (graph.FindBlockByInstruction(first) is not { } firstBlock || graph.FindBlockByInstruction(last) is not { } lastBlock)
				return false;
			if (firstBlock != lastBlock)
				return dominators.Dominates(firstBlock, lastBlock);
			return firstBlock.Instructions.IndexOf(first) < firstBlock.Instructions.IndexOf(last);
		}
		// A value is immutable if every local it uses has one dominating definition. That
		// definition must be a call to a known method, or a move, add, multiply or left shift of
		// other immutable values. Locals with no recorded definition pass only if they are this or
		// a parameter. Each branch gets its own copy of seen, so a local shared by two operands is
		// not mistaken for a cycle.
		bool Immutable(object? value, Instruction use, HashSet<LocalVariable> seen)
		{
			switch (value)
			{
				case MemoryOperand memory:
					return Immutable(memory.Base, use, [..seen]) && Immutable(memory.Index, use, [..seen]);
				case FieldReference field:
					return Immutable(field.Local, use, [..seen]) && Immutable(field.Parent, use, [..seen]);
				case not LocalVariable:
					return true;
			}
			var local = (LocalVariable)value;
			if (!seen.Add(local))
				return false;
			if (!definitions.TryGetValue(local, out var row))
				return local.IsThis || local.ParameterIndex >= 0;
			if (!Dominates(row, use))
				return false;
			switch (row)
			{
				case { OpCode: OpCode.Call }:
					return row.Operands[0] is MethodAnalysisContext;
				case { OpCode: OpCode.Move or OpCode.Add or OpCode.Multiply or OpCode.ShiftLeft }:
					return row.Operands.Skip(1).All(v => Immutable(v, row, [..seen]));
				default:
					return false;
			}
		}
		// Decides which resolved values may be passed directly: this or parameters, chains of
		// moves, results of calls to known methods, field reads on such values, constants and
		// static fields.
		bool Receiver(object? value, HashSet<LocalVariable> seen)
		{
			switch (value)
			{
				case LocalVariable local when !seen.Add(local):
					return false;
				case LocalVariable local when !definitions.TryGetValue(local, out _):
					return local.IsThis || local.ParameterIndex >= 0;
				case LocalVariable local when !Dominates(definitions[local], call):
					return false;
				case LocalVariable local when definitions[local] is { OpCode: OpCode.Move } row:
					return Receiver(row.Operands[1], seen);
				case LocalVariable local:
					return definitions[local] is { OpCode: OpCode.Call } callRow && callRow.Operands[0] is MethodAnalysisContext;
				case FieldReference { Local: { } object_pointer } objectField:
					return Receiver(object_pointer, seen) && (objectField.Parent is null || Receiver(objectField.Parent, [..seen]));
				case string or byte or sbyte or short or ushort or int or uint or long or ulong or FieldAnalysisContext { IsStatic: true }:
					return true;
				default:
					return false;
			}
		}
		// Reports whether an operand is a carrier local or contains one inside a memory,
		// address-of or field operand.
		bool CarrierRead(object? operand) =>
			operand is not LocalVariable carrier || !carriers.Contains(carrier) ? operand switch
			{
				MemoryOperand m => CarrierRead(m.Base) || CarrierRead(m.Index),
				AddressOfOperand address => CarrierRead(address.Value),
				FieldReference f => CarrierRead(f.Local) || CarrierRead(f.Parent),
				_ => false
			} : true;
		// The lookup must dominate the call, otherwise the helper result may not be the value the
		// call reads.
		if (!Dominates(invocation.Lookup, call) || (invocation.Target.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID && call.Operands[1] is not LocalVariable))
			return false;
		if (!Immutable(invocation.Lookup.Operands[3], invocation.Lookup, [])
		    || !invocation.Target.DeclaringType.IsInterface && !Immutable(invocation.Lookup.Operands[2], invocation.Lookup, []))
			return false;
		// Index 0 is the receiver in operand 2, and index i is parameter i-1 in operand 2+i. With
		// two parameters this checks operands 2, 3 and 4.
		for (var index = 0; index <= invocation.Target.Parameters.Count; index++)
		{
			if (!Immutable(call.Operands[2 + index], call, []))
				return false;
			// Moves that read fields are not looked through, so the rewritten call keeps reading
			// the field at the original point instead of earlier.
			if (Alias(call.Operands[2 + index], definitions, true) is { } argument
			    && Receiver(argument, []) && Fits(argument, index == 0 ? invocation.Target.DeclaringType : invocation.Target.Parameters[index - 1].ParameterType))
				arguments.Add(argument);
			else
				return false;
		}
		// Carriers start as the lookup result local and grow to every local that receives it
		// through a local-to-local move, repeated until no new local is added.
		carriers = [invocation.Inflated];
		bool propagated;
		do
		{
			propagated = false;
			foreach (var move in graph.Instructions)
			{
				if (move is { OpCode: OpCode.Move } && move.Operands is [LocalVariable destination, LocalVariable source] && carriers.Contains(source))
					propagated |= carriers.Add(destination);
			}
		} while (propagated);
		// Every instruction that reads a carrier must be the call, the lookup, another call to the
		// same helper address that does not read a carrier in operands 2 or 3, a carrier move, or
		// the load of the call target. Any other reader blocks the rewrite, because the lookup is
		// removed.
		foreach (var row in graph.Instructions)
		{
			if (row == call || row == invocation.Lookup ||
			    (row.OpCode == OpCode.Call && Equals(row.Operands[0], invocation.Lookup.Operands[0]) && !row.Operands.Skip(2).Take(2).Any(CarrierRead)) ||
			    !row.Operands.Skip(row.Destination is not null ? 1 : 0).Any(CarrierRead))
				continue;
			if (row.OpCode == OpCode.Move && row.Operands is [LocalVariable, LocalVariable carrierAlias] && carriers.Contains(carrierAlias))
				continue; // Keep the carrier flowing through moves.
			if (row is { OpCode: OpCode.Move, Operands: [LocalVariable destination, MemoryOperand] }
			    && Equals(Alias(call.Operands[0], definitions), Alias(destination, definitions))
			    && graph.Instructions.Where(r => r != row && r != call).All(r => !r.Operands.Any(o => o == destination)))
				continue; // The load of the call target may read through the carrier if nothing else uses it.
			return false;
		}
		return true;
	}

	/// <summary>
	/// A numeric constant fits any 4- or 8-byte integer-like type, including enums by their
	/// underlying type. It also fits a reference type when it is zero. For example, 0 fits an
	/// object parameter, but 1 does not.
	/// </summary>
	static bool Fits(object value, TypeAnalysisContext expected)
	{
		switch (value)
		{
			case string:
				return expected.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT;
			case var _ when value.IsNumeric():
				return IntegerWidth(expected.IsEnumType ? expected.EnumUnderlyingType : expected) != 0
				       || (!expected.IsValueType && Convert.ToDecimal(value) == 0m);
		}

		// Other values are matched by their declared type. Reference types must be assignable, and
		// integer-like value types must have the same width. All other value types are rejected.
		if (value is not (LocalVariable or FieldReference or FieldAnalysisContext) || ((value as LocalVariable)?.Type ?? (value as FieldReference)?.Field.FieldType ?? (value as FieldAnalysisContext)?.FieldType) is not { } actual)
			return false;
		if (!expected.IsValueType)
			return !actual.IsValueType && actual.IsAssignableTo(expected);
		if (IntegerWidth(expected.IsEnumType ? expected.EnumUnderlyingType : expected) is var expectedWidth && expectedWidth != 0)
			return IntegerWidth(actual.IsEnumType ? actual.EnumUnderlyingType : actual) == expectedWidth;
		return false;
	}

	/// <summary>
	/// Locals assigned more than once are left out, so every lookup through this map sees the only
	/// definition.
	/// </summary>
	internal static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph) =>
		graph.Instructions.Where(r => r.Destination is LocalVariable)
			.GroupBy(r => (LocalVariable)r.Destination!)
			.Where(g => g.Count() == 1)
			.ToDictionary(g => g.Key, g => g.Single());

	/// <summary>
	/// Collects the lookup and the move, phi and arithmetic rows that compute its operands 2 and 3.
	/// Rows whose results are read anywhere other than the set or the call are then dropped. This
	/// repeats until stable, because removing one row can expose another.
	/// </summary>
	internal static HashSet<Instruction> RuntimeSetup(ISILControlFlowGraph graph, Instruction call, Invocation invocation, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
	{
		var rows = new HashSet<Instruction> { invocation.Lookup };
		var visited = new HashSet<LocalVariable>();
		void Collect(object? value)
		{
			if (value is MemoryOperand memory)
			{
				Collect(memory.Base);
				Collect(memory.Index);
			}
			if (value is not LocalVariable local || !visited.Add(local) || !definitions.TryGetValue(local, out var row) || row.OpCode is not (OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Multiply or OpCode.ShiftLeft))
				return;
			rows.Add(row);
			foreach (var operand in row.Operands.Skip(1))
				Collect(operand);
		}
		Collect(invocation.Lookup.Operands[2]);
		Collect(invocation.Lookup.Operands[3]);
		// Drop rows whose values are also used outside the setup.
		bool pruned;
		do
		{
			pruned = false;
			foreach (var row in rows.ToArray())
			{
				if (row != invocation.Lookup && row.Destination is LocalVariable local && graph.Instructions.Any(use =>
					    !rows.Contains(use) && use != call && use.Operands.Where(o => o != use.Destination).Any(o => Aliases(o, local))))
					pruned |= rows.Remove(row);
			}
		} while (pruned);
		return rows;
	}

	/// <summary>
	/// Follows chains of plain moves back to their source. For example, if a is set from b and b
	/// from c, a resolves to c. Moves with a numeric conversion or read timing stop the walk, and
	/// seen stops cycles.
	/// </summary>
	internal static object? Alias(object? value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, bool preserveReads = false)
	{
		var seen = new HashSet<LocalVariable>();
		while (value is LocalVariable local && seen.Add(local) &&
		       definitions.TryGetValue(local, out var row) && row is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, PreservesReadTiming: false } &&
		       (!preserveReads || row.Operands[1] is not (FieldReference or FieldAnalysisContext)))
		{
			value = row.Operands[1];
		}
		return value;
	}

	internal static bool TryGetInvocation(Instruction call, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<ulong, bool> helper, out Invocation? invocation)
	{
		invocation = null;
		if (call.OpCode != OpCode.IndirectCall || call.Operands.Count < 7)
			return false;

		// The call target must be an 8-byte load at offset 8 from the lookup result, with no
		// index.
		if (Alias(call.Operands[0], definitions) is not MemoryOperand { Base: { } lookupResult, Index: null, Addend: 8, ValueSize: 8 })
			return false;
		if (Alias(lookupResult, definitions) is not LocalVariable lookup || !definitions.TryGetValue(lookup, out var helperCall))
			return false;
		if (helperCall.OpCode != OpCode.Call || helperCall.Operands.Count < 4 || !helperCall.Operands[0].IsNumeric() || !helper(Convert.ToUInt64(helperCall.Operands[0])))
			return false;
		// The fourth helper operand must resolve to a fully closed instance virtual generic method
		// on a class. It needs a real vtable slot, generic argument counts that match its base
		// method, and at most two parameters.
		if (Alias(helperCall.Operands[3], definitions) is not ConcreteGenericMethodAnalysisContext
		    {
			    IsStatic: false, IsVirtual: true, IsPartialInstantiation: false,
			    MethodGenericParameters: var genericArguments,
			    DeclaringType: { IsValueType: false } concreteClass,
			    BaseMethodContext.VTableSlot: var slot,
			    Parameters: var slotParameters
		    } target
		    || genericArguments.Concat(target.TypeGenericParameters).Any(t => GenericInstantiation.HasAnyGenericParameters(t)) || genericArguments.Count == 0 || genericArguments.Count != target.BaseMethodContext.GenericParameters.Count || slot == ushort.MaxValue || slotParameters.Count > 2)
			return false;
		// The last argument, after the receiver and the parameters, must be the lookup result
		// itself.
		if (call.Operands.Count <= 3 + target.Parameters.Count || Alias(call.Operands[3 + target.Parameters.Count], definitions) != lookup ||
		    !Supported(target.ReturnType, true) || target.Parameters.Any(p => !Supported(p.ParameterType, false)))
			return false;
		invocation = new Invocation(target, helperCall, Alias(helperCall.Operands[2], definitions), lookup);
		return true;
	}

	/// <summary>
	/// Replaces two-byte reads at 0x50 from a concrete method context with its base vtable slot,
	/// and eight-byte reads at 0x20 with its declaring type. Any other value comes back aliased but
	/// otherwise unchanged.
	/// </summary>
	internal static object? MetadataValue(object? value, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
	{
		value = Alias(value, definitions);
		return value is MemoryOperand { Base: { } metadataBase, Index: null } metadata
		       && Alias(metadataBase, definitions) is ConcreteGenericMethodAnalysisContext concrete
			? metadata.Addend == 0x50 && metadata.ValueSize == 2 ? (int)concrete.BaseMethodContext.VTableSlot
				: metadata.Addend == 0x20 && metadata.ValueSize == 8 && concrete.DeclaringType is not null ? concrete.DeclaringType
				: value
		       : value;
	}

	internal static bool TryClassReceiver(Invocation invocation, object? receiver, IReadOnlyDictionary<LocalVariable, Instruction> definitions, long vtableOffset)
	{
		if (invocation.Target.DeclaringType.IsInterface)
			return false;
		// The dispatched method must be an 8-byte read from a table that was itself loaded from
		// offset 0 of the same object passed as the receiver.
		if (invocation.DispatchedMethod is not MemoryOperand
		    {
			    Base: { } candidateVTable,
			    ValueSize: 8
		    } method
		    || Alias(candidateVTable, definitions) is not MemoryOperand
		    {
			    Base: { } objectReceiver,
			    Index: null,
			    Addend: 0,
			    ValueSize: 8
		    }
		    || !Equals(Alias(objectReceiver, definitions, true), Alias(receiver, definitions, true)))
			return false;

		var byteOffset = method.Addend;
		if (method.Index is not null)
		{
			if (!Integer(method.Index, definitions, [], out var index))
				return false;
			// Checked arithmetic turns an overflowing index times scale into a failed match rather
			// than a wrapped offset.
			checked {
				try
				{
					byteOffset += index * method.Scale;
				}
				catch (OverflowException)
				{
					return false;
				}
			}
		}
		// Each slot spans 16 bytes, and the method pointer is 8 bytes into it. With a vtable
		// offset of 256 and slot 3, the expected offset is 256 + 48 + 8 = 312.
		return byteOffset == vtableOffset + (long)(invocation.Target.BaseMethodContext.VTableSlot * 16ul) + 8;
	}

	/// <summary>
	/// Evaluates constant integers, including metadata reads, through single-definition add,
	/// multiply and shift chains. For example, 3 shifted left by 4 gives 48.
	/// </summary>
	private static bool Integer(object? value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> seen, out long number)
	{
		number = 0;
		value = MetadataValue(value, definitions);
		if (value is byte or sbyte or short or ushort or int or uint or long or ulong)
		{
			try
			{
				// A ulong above long.MaxValue overflows here and is reported as not an integer.
				number = Convert.ToInt64(value);
				return true;
			}
			catch (OverflowException)
			{
				return false;
			}
		}

		if (value is not LocalVariable local || !seen.Add(local) || !definitions.TryGetValue(local, out var row) ||
		    row is not { Operands.Count: 3, OpCode: OpCode.Add or OpCode.Multiply or OpCode.ShiftLeft }
		    || !Integer(row.Operands[1], definitions, [..seen], out var left) || !Integer(row.Operands[2], definitions, [..seen], out var right))
			return false;

		try
		{
			// Shift amounts are limited to 0 through 16, so 1L << right cannot overflow before the
			// checked multiply.
			if (row.OpCode == OpCode.ShiftLeft && (right is < 0 or > 16))
				return false;
			number = row.OpCode switch
			{
				OpCode.Add => checked(left + right),
				OpCode.Multiply => checked(left * right),
				_ => checked(left * (1L << (int)right))
			};
			return true;
		}
		catch (OverflowException)
		{
			return false;
		}
	}

	/// <summary>
	/// Generic parameters, by-refs and pointers are rejected. Void is accepted only for return
	/// types. Value types are accepted only when IntegerWidth is non-zero, so floats and structs
	/// are excluded.
	/// </summary>
	internal static bool Supported(TypeAnalysisContext type, bool allowVoid)
	{
		if (type is GenericParameterTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
			return false;
		if (allowVoid && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
			return true;
		if (type.IsEnumType)
			type = type.EnumUnderlyingType;
		return !type.IsValueType || IntegerWidth(type) != 0;
	}

	/// <summary>
	/// Booleans, chars and integers up to 4 bytes share width 4, 8-byte integers give 8, and every
	/// other type gives 0.
	/// </summary>
	private static int IntegerWidth(TypeAnalysisContext type) => type.Type switch
	{
		Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I1
			or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
			or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => 4,
		Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 => 8,
		_ => 0
	};

	/// <summary>
	/// Lookup is the helper call instruction. DispatchedMethod is its aliased third operand, and
	/// Inflated is the local holding its result.
	/// </summary>
	internal sealed record Invocation(ConcreteGenericMethodAnalysisContext Target, Instruction Lookup, object? DispatchedMethod, LocalVariable Inflated);

	/// <summary>
	/// True when the local appears anywhere inside the value, including memory base or index, field
	/// local or parent, and address-of operands.
	/// </summary>
	internal static bool Aliases(object? value, LocalVariable local)
	{
		switch (value)
		{
			case var _ when value == local:
			case MemoryOperand memory when Aliases(memory.Base, local) || Aliases(memory.Index, local):
			case FieldReference field when Aliases(field.Local, local) || Aliases(field.Parent, local):
			case AddressOfOperand address when Aliases(address.Value, local):
				return true;
			default:
				return false;
		}
	}
}
