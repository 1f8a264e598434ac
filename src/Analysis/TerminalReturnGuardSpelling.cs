/*
 * Reorders a CIL method body that has exactly one conditional branch, where the branch jumps
 * forward over a fall-through block ending in ret to a target block that also ends in ret. After
 * the swap the target block, which is no longer than the skipped block, comes first. Run checks
 * the shape of the body, and TryComplement picks the inverted branch opcode from the comparison's
 * operand kind. Run then rebuilds the instruction list in place. Every failed check returns false
 * before anything is changed.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static partial class TerminalReturnGuardSpelling
{
	internal static bool Run(CilMethodBody body)
	{
		MethodDefinition? method = body.Owner;
		if (method == null || body.ExceptionHandlers.Count != 0)
		{
			return false;
		}
		// Indices below refer to this nop-free array, and a rewritten body is rebuilt from it, so
		// any nops are dropped.
		var real = body.Instructions.Where((CilInstruction r) => r.OpCode.Code != CilCode.Nop).ToArray();
		var branches = (from p in real.Select((CilInstruction r, int i) => new { r, i })
			where p.r.OpCode.FlowControl == CilFlowControl.ConditionalBranch
			select p).ToArray();
		if (branches.Length != 1)
		{
			return false;
		}
		CilInstruction branch = branches[0].r;
		int branchIndex = branches[0].i;
		CilInstruction? entry = (branch.Operand as CilInstructionLabel)?.Instruction;
		// If the branch targets a nop or a missing instruction, FindIndex yields -1 and the range
		// check below rejects the body.
		int returnIndex = Array.FindIndex(real, (CilInstruction r) => r == entry);
		if (branchIndex < 1 || returnIndex <= branchIndex + 1)
		{
			return false;
		}
		// Both blocks must end in ret: the one just before the target and the one at the end of
		// the body.
		if (real[returnIndex - 1].OpCode.Code != CilCode.Ret || real[real.Length - 1].OpCode.Code != CilCode.Ret)
		{
			return false;
		}
		for (int index = 0; index < real.Length; index++)
		{
			// Apart from the branch and the two rets, any jump, return or throw would break the
			// two-block layout being swapped.
			if (index == branchIndex || index == returnIndex - 1 || index == real.Length - 1)
			{
				continue;
			}
			switch (real[index].OpCode.FlowControl)
			{
				case CilFlowControl.Branch:
				case CilFlowControl.ConditionalBranch:
				case CilFlowControl.Return:
				case CilFlowControl.Throw:
					return false;
			}
		}
		// Any other label operand, including a switch table, could point into a block that is
		// about to move.
		if (body.Instructions.Any((CilInstruction r) => r != branch && (r.Operand is ICilLabel || r.Operand is IEnumerable<ICilLabel>)))
		{
			return false;
		}
		// For [ldarg.1, brfalse L, A, B, ret, L: C, ret], branchIndex is 1 and returnIndex is 5,
		// so fallCount is 3 and entryCount is 2.
		int fallCount = returnIndex - branchIndex - 1;
		int entryCount = real.Length - returnIndex;
		if (fallCount < entryCount)
		{
			return false;
		}
		// Blocks of equal size are swapped only for ldarg of a bool parameter followed directly by
		// brfalse.
		if (fallCount == entryCount && (branchIndex != 1 || !real[0].IsLdarg() || real[0].GetParameter(method.Parameters).ParameterType.ElementType != ElementType.Boolean || (branch.OpCode.Code != CilCode.Brfalse_S && branch.OpCode.Code != CilCode.Brfalse)))
		{
			return false;
		}
		MethodSignature? signature = method.Signature;
		// Bool-returning methods are rewritten only when the branch tests a single truth value.
		if (signature != null && signature.ReturnType.ElementType == ElementType.Boolean && branch.OpCode.Code != CilCode.Brfalse_S && branch.OpCode.Code != CilCode.Brtrue_S && branch.OpCode.Code != CilCode.Brfalse && branch.OpCode.Code != CilCode.Brtrue)
		{
			return false;
		}
		if (!TryComplement(body, real.Take(branchIndex).ToArray(), branch.OpCode.Code, out var complement))
		{
			return false;
		}
		branch.OpCode = complement;
		// The example becomes [ldarg.1, brtrue A, C, ret, A, B, ret].
		branch.Operand = real[branchIndex + 1].CreateLabel();
		body.Instructions.Clear();
		foreach (CilInstruction instruction in real.Take(branchIndex + 1).Concat(real.Skip(returnIndex)).Concat(real.Skip(branchIndex + 1).Take(fallCount)))
		{
			body.Instructions.Add(instruction);
		}
		return true;
	}

	/// <summary>
	/// Truth tests invert directly. Comparison branches need ComparisonKind to succeed, and ordered
	/// comparisons are also rejected for reference operands.
	/// </summary>
	internal static bool TryComplement(CilMethodBody body, CilInstruction[] prefix, CilCode code, out CilOpCode complement)
	{
		complement = code switch
		{
			CilCode.Brfalse_S or CilCode.Brfalse => CilOpCodes.Brtrue, 
			CilCode.Brtrue_S or CilCode.Brtrue => CilOpCodes.Brfalse, 
			_ => default(CilOpCode), 
		};
		if (code == CilCode.Brfalse_S || code == CilCode.Brtrue_S || code == CilCode.Brfalse || code == CilCode.Brtrue)
		{
			return true;
		}
		if (!ComparisonKind(body, prefix, out var kind))
		{
			return false;
		}
		// Negating a float comparison must also cover unordered (NaN) operands. For example, !(a >
		// b) is ble.un, which branches on a <= b or on unordered operands.
		bool floating = kind == ElementType.R4 || kind == ElementType.R8;
		complement = code switch
		{
			CilCode.Beq or CilCode.Beq_S => CilOpCodes.Bne_Un, 
			CilCode.Bne_Un or CilCode.Bne_Un_S => CilOpCodes.Beq, 
			CilCode.Bgt or CilCode.Bgt_S => floating ? CilOpCodes.Ble_Un : CilOpCodes.Ble, 
			CilCode.Bge or CilCode.Bge_S => floating ? CilOpCodes.Blt_Un : CilOpCodes.Blt, 
			CilCode.Blt or CilCode.Blt_S => floating ? CilOpCodes.Bge_Un : CilOpCodes.Bge, 
			CilCode.Ble or CilCode.Ble_S => floating ? CilOpCodes.Bgt_Un : CilOpCodes.Bgt, 
			CilCode.Bgt_Un or CilCode.Bgt_Un_S => floating ? CilOpCodes.Ble : CilOpCodes.Ble_Un, 
			CilCode.Bge_Un or CilCode.Bge_Un_S => floating ? CilOpCodes.Blt : CilOpCodes.Blt_Un, 
			CilCode.Blt_Un or CilCode.Blt_Un_S => floating ? CilOpCodes.Bge : CilOpCodes.Bge_Un, 
			CilCode.Ble_Un or CilCode.Ble_Un_S => floating ? CilOpCodes.Bgt : CilOpCodes.Bgt_Un, 
			_ => default(CilOpCode), 
		};
		if (code == CilCode.Beq_S || code == CilCode.Bne_Un_S || code == CilCode.Beq || code == CilCode.Bne_Un)
		{
			return true;
		}
		return kind != ElementType.Object && complement != default(CilOpCode);
	}

	/// <summary>
	/// True for I4, I8, R4, R8 and I. False for U4, U8 and every other kind.
	/// </summary>
	private static bool Numeric(ElementType kind)
	{
		bool result;
		switch (kind)
		{
			default:
				result = kind == ElementType.I;
				break;
			case ElementType.U4:
			case ElementType.U8:
				result = false;
				break;
			case ElementType.I4:
			case ElementType.I8:
			case ElementType.R4:
			case ElementType.R8:
				result = true;
				break;
		}
		return result;
	}

	/// <summary>
	/// Maps a type to its evaluation-stack kind. Enums use their underlying type, references map to
	/// Object, and anything unrecognised maps to None.
	/// </summary>
	internal static ElementType Kind(CilMethodBody body, TypeSignature type)
	{
		ElementType element = type.ElementType;
		if (element == ElementType.GenericInst && !type.IsValueType)
		{
			return ElementType.Object;
		}
		if (element == ElementType.ValueType)
		{
			ITypeDefOrRef? value = type.ToTypeDefOrRef();
			if (value != null)
			{
				TypeDefinition? def = value as TypeDefinition;
				if (def == null)
				{
					value.Resolve(body.Owner.DeclaringModule.RuntimeContext, out def);
				}
				if (def != null && def.IsEnum)
				{
					element = def.GetEnumUnderlyingType()?.ElementType ?? ElementType.None;
				}
			}
		}
		return element switch
		{
			ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 => ElementType.I4, 
			ElementType.I8 or ElementType.U8 => ElementType.I8, 
			ElementType.Void or ElementType.R4 or ElementType.R8 => element, 
			ElementType.String or ElementType.Class or ElementType.Array or ElementType.Object or ElementType.SzArray => ElementType.Object, 
			_ => ElementType.None, 
		};
	}
}
