/*
 * Rewrites a void method whose last non-nop instruction is a ret preceded, ignoring nops, by
 * throw, and which at least two brtrue jumps reach. Each jump's condition must end in a call or
 * callvirt returning bool. Each such jump becomes a brfalse past a new ret inserted after it, and
 * the shared ret is removed. All checks run before any edit, so a false result leaves the body
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A void method that ends in <c>throw; ret;</c> and reaches that final <c>ret</c> only through
/// <c>brtrue</c> jumps on the boolean result of a call gets each jump inverted to skip a <c>ret</c>
/// placed right after it. The shared final <c>ret</c> is then removed.
/// </summary>
internal static class SharedVoidReturnSpelling
{
	internal static bool Run(CilMethodBody body)
	{
		if (body.Owner?.Signature?.ReturnType.ElementType != ElementType.Void)
			return false;
		if (body.ExceptionHandlers.Count != 0 || body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix || r.OpCode.Code == CilCode.Jmp))
			return false;

		var rows = body.Instructions.ToArray();
		var epilogue = System.Array.FindLastIndex(rows, r => r.OpCode.Code != CilCode.Nop);
		// A result below 1 covers an all-nop body (-1) and a lone ret.
		if (epilogue < 1 || rows[epilogue].OpCode.Code != CilCode.Ret)
			return false;
		var tail = epilogue - 1;
		while (tail >= 0 && rows[tail].OpCode.Code == CilCode.Nop)
			tail--;
		if (tail < 0 || rows[tail].OpCode.Code != CilCode.Throw)
			return false;

		var target = rows[epilogue];
		var edges = rows.SelectMany(r => TerminalArmSpelling.Labels(r).Select(l => (Branch: r, Label: l))).ToArray();
		// Every branch label must resolve to an instruction inside this body.
		if (edges.Any(p => p.Label is not CilInstructionLabel l || !rows.Any(r => r == l.Instruction)))
			return false;
		var jumps = edges.Where(p => p.Label is CilInstructionLabel l && l.Instruction == target).Select(p => p.Branch).ToArray();
		if (jumps.Length < 2)
			return false;

		try
		{
			// Any exception here aborts before editing.
			body.ComputeMaxStack();
		}
		catch
		{
			return false;
		}

		for (var i = 0; i < jumps.Length; i++)
		{
			var index = System.Array.IndexOf(rows, jumps[i]);
			if (!TerminalArmSpelling.Condition(body, index, jumps[i].GetStackPopCount(body), out var conditionTail)
			    || jumps[i].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S)
			    || conditionTail.LastOrDefault() is not { } pushed
			    || pushed.Operand is not IMethodDescriptor { Signature: { } signature }
			    || pushed.OpCode.Code is not (CilCode.Call or CilCode.Callvirt)
			    || signature.ReturnType.ElementType != ElementType.Boolean)
				return false;
		}

		for (var i = 0; i < jumps.Length; i++)
		{
			var jump = jumps[i];
			// Looked up again because each Insert shifts later positions: a ret added at 4 moves a
			// jump from 6 to 7.
			var index = body.Instructions.IndexOf(jump);
			var next = body.Instructions[index + 1];
			// A true result now falls into the inserted ret, and a false one still continues at
			// next.
			jump.OpCode = CilOpCodes.Brfalse;
			jump.Operand = next.CreateLabel();
			body.Instructions.Insert(index + 1, new CilInstruction(CilOpCodes.Ret));
		}

		body.Instructions.Remove(target);
		return true;
	}
}
