/*
 * Moves an array element read inside a counted loop so the element is read first into a new local.
 * The earlier pushed operand is loaded next, then that local, so the stack is the same as before.
 * Run finds the shape `for (int i = 0; i < a.Length; i++) … x, a[i] …` in a CIL body, checks it
 * with the helpers, and rewrites four instructions in place. IndexOf maps each branch target back
 * to its position in the list.
 */
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using System;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

internal static class ArrayElementSpelling
{
	public static void Run(CilMethodBody body)
	{
		// Bodies with handlers are skipped whole, because handler ranges point at instructions
		// that this pass removes and reinserts.
		if (body.ExceptionHandlers.Count != 0)
			return;
		var instructions = body.Instructions;
		// The pattern reaches back ten instructions from the ldelem, so scanning starts at 10.
		for (int index = 10; index < instructions.Count; index++)
		{
			// Expected window: ldloc i, load a, ldlen, conv.i4, bge end, then load x, load a,
			// ldloc i, and the ldelem itself.
			if (instructions[index].OpCode.Code is not (CilCode.Ldelem_I4 or CilCode.Ldelem_Ref or CilCode.Ldelem)
				|| !instructions[index - 1].IsLdloc() || !IsLoad(instructions[index - 2]) || !IsLoad(instructions[index - 3]) || instructions[index - 4].OpCode.Code is not (CilCode.Bge_S or CilCode.Bge)
				|| instructions[index - 5].OpCode.Code != CilCode.Conv_I4 || instructions[index - 6].OpCode.Code != CilCode.Ldlen)
				continue;
			var counter = instructions[index - 1].GetLocalVariable(body.LocalVariables);
			// The counter must be an int32 local set to 0 by the ldc.i4/stloc pair just before the
			// loop head, which reloads it.
			if (counter.VariableType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4
				|| !instructions[index - 8].IsLdloc() || !ReferenceEquals(counter, instructions[index - 8].GetLocalVariable(body.LocalVariables))
				|| !instructions[index - 9].IsStloc() || !ReferenceEquals(counter, instructions[index - 9].GetLocalVariable(body.LocalVariables))
				|| !instructions[index - 10].IsLdcI4() || instructions[index - 10].GetLdcI4Constant() != 0)
				continue;
			if (instructions[index - 4].Operand is not CilInstructionLabel { Instruction: { } end })
				continue;
			var loopEnd = IndexOf(body, end);
			// The bge target must lie at least six past the read and be preceded by ldloc i,
			// ldc.i4 1, add, stloc i and a br back to the head, so i counts up from 0 and stays
			// below a.Length at the read.
			if (loopEnd < index + 6 || instructions[loopEnd - 1].OpCode.Code is not (CilCode.Br or CilCode.Br_S) || instructions[loopEnd - 1].Operand is not CilInstructionLabel { Instruction: { } start } || !ReferenceEquals(start, instructions[index - 8])
				|| !instructions[loopEnd - 5].IsLdloc() || !ReferenceEquals(counter, instructions[loopEnd - 5].GetLocalVariable(body.LocalVariables))
				|| !instructions[loopEnd - 4].IsLdcI4() || instructions[loopEnd - 4].GetLdcI4Constant() != 1 || instructions[loopEnd - 3].OpCode.Code != CilCode.Add
				|| !instructions[loopEnd - 2].IsStloc() || !ReferenceEquals(counter, instructions[loopEnd - 2].GetLocalVariable(body.LocalVariables)))
				continue;
			var uses = new[] { instructions[index - 9], instructions[index - 8], instructions[index - 1], instructions[loopEnd - 5], instructions[loopEnd - 2] };
			// These five are the only counter uses allowed. The array must be the one bounded by
			// ldlen, never have its address taken and not be stored inside the loop, and its
			// element type must fit the ldelem form.
			if (instructions.Where(r => uses.All(use => !ReferenceEquals(use, r))).Any(r => (r.IsLdloc() || r.IsStloc() || r.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S) && ReferenceEquals(counter, r.GetLocalVariable(body.LocalVariables)))
				|| !SameLoad(body, instructions[index - 2], instructions[index - 7])
				|| instructions.Any(r => IsArrayAddress(body, instructions[index - 2], r))
				|| instructions.Skip(index - 8).Take(loopEnd - index + 8).Any(r => IsArrayStore(body, instructions[index - 2], r))
				|| (instructions[index - 2].IsLdloc() ? instructions[index - 2].GetLocalVariable(body.LocalVariables).VariableType : instructions[index - 2].GetParameter(body.Owner.Parameters)?.ParameterType) is not SzArrayTypeSignature array || !MatchesElement(instructions[index], array.BaseType)
				|| !SafeEntries(body, index - 3, index))
				continue;
			var loadArray = instructions[index - 2];
			var load = instructions[index - 3];
			var projection = instructions[index - 1];
			var elementType = instructions[index];
			var lane = new CilLocalVariable(array.BaseType);
			body.LocalVariables.Add(lane);
			// Removing from the highest index down keeps the lower indices valid.
			for (int i = index; i >= index - 3; i--)
				instructions.RemoveAt(i);
			// New order is a, i, ldelem, stloc lane, x, ldloc lane. Since x is a plain local or
			// argument load, moving it after the read leaves x then the element on the stack.
			int insertIndex = index - 3;
			instructions.Insert(insertIndex++, loadArray);
			instructions.Insert(insertIndex++, projection);
			instructions.Insert(insertIndex++, elementType);
			instructions.Insert(insertIndex++, new CilInstruction(CilOpCodes.Stloc, lane));
			instructions.Insert(insertIndex++, load);
			instructions.Insert(insertIndex, new CilInstruction(CilOpCodes.Ldloc, lane));
			// Turns short and macro opcodes into their full forms, so short branches that span the
			// two extra instructions keep a valid encoding.
			instructions.ExpandMacros();
			// The window grew by two and ldloc lane now sits at index+2, so after the loop
			// increment scanning resumes just past it.
			index += 2;
		}
	}
	static bool IsLoad(CilInstruction row) => row.IsLdloc() || row.IsLdarg();

	static bool SameLoad(CilMethodBody body, CilInstruction a, CilInstruction b) => a.IsLdloc() ? b.IsLdloc() && ReferenceEquals(a.GetLocalVariable(body.LocalVariables), b.GetLocalVariable(body.LocalVariables)) : b.IsLdarg() && ReferenceEquals(a.GetParameter(body.Owner.Parameters), b.GetParameter(body.Owner.Parameters));

	static bool IsArrayAddress(CilMethodBody body, CilInstruction array, CilInstruction row) => array.IsLdloc() ? row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && ReferenceEquals(array.GetLocalVariable(body.LocalVariables), row.GetLocalVariable(body.LocalVariables)) : row.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S && ReferenceEquals(array.GetParameter(body.Owner.Parameters), row.GetParameter(body.Owner.Parameters));

	static bool IsArrayStore(CilMethodBody body, CilInstruction array, CilInstruction row) => array.IsLdloc() ? row.IsStloc() && ReferenceEquals(array.GetLocalVariable(body.LocalVariables), row.GetLocalVariable(body.LocalVariables)) : row.OpCode.Code is CilCode.Starg or CilCode.Starg_S && ReferenceEquals(array.GetParameter(body.Owner.Parameters), row.GetParameter(body.Owner.Parameters));

	/// <summary>
	/// Ldelem.i4 also accepts uint elements, ldelem with a type must match the element signature,
	/// and ldelem.ref needs a plain reference type.
	/// </summary>
	static bool MatchesElement(CilInstruction row, TypeSignature type) => row.OpCode.Code switch
	{
		CilCode.Ldelem_I4 => type.ElementType is AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4 or AsmResolver.PE.DotNet.Metadata.Tables.ElementType.U4,
		CilCode.Ldelem => row.Operand is AsmResolver.DotNet.ITypeDefOrRef expectedType && SignatureComparer.Default.Equals(expectedType.ToTypeSignature(type.IsValueType), type),
		_ => !type.IsValueType && type is not (GenericParameterSignature or PointerTypeSignature or ByReferenceTypeSignature),
	};

	/// <summary>
	/// Fails if any branch or switch label points into first..last inclusive, or is not an
	/// instruction label found in the body, since moving those instructions would change where
	/// control enters.
	/// </summary>
	static bool SafeEntries(CilMethodBody body, int first, int last)
	{
		foreach (var row in body.Instructions)
			foreach (var label in row.Operand switch { AsmResolver.PE.DotNet.Cil.ICilLabel single => new[] { single }, System.Collections.Generic.IList<AsmResolver.PE.DotNet.Cil.ICilLabel> many => many, _ => Array.Empty<AsmResolver.PE.DotNet.Cil.ICilLabel>() })
				if (label is not CilInstructionLabel { Instruction: { } target } || IndexOf(body, target) is var targetIndex && (targetIndex < 0 || targetIndex >= first && targetIndex <= last))
					return false;
		return true;
	}

	static int IndexOf(CilMethodBody body, CilInstruction target)
	{
		for (int index = 0; index < body.Instructions.Count; index++)
			if (ReferenceEquals(body.Instructions[index], target))
				return index;
		return -1;
	}
}
