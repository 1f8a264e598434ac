/*
 * Rewrites each pop, together with the numeric expression whose value it discards, into nops in
 * place. Run first gathers every instruction that a branch or exception handler boundary points
 * at. It then walks backward from each pop using Arity and LeafKind to find where a complete
 * expression begins. Typed replays that expression with operand kinds, so only type-consistent
 * expressions are removed. Opcodes are overwritten rather than rows removed, so existing labels
 * keep pointing at the same instruction objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes a discarded pure arithmetic expression: a run of typed numeric leaves (constants,
/// locals or arguments of integral, floating or enum type) combined by bitwise, shift, negation,
/// add/sub/mul or conversion operators and immediately consumed by <c>pop</c>. The expression and
/// its <c>pop</c> become <c>nop</c> unless a branch or exception handler label targets its interior,
/// or an instruction prefix precedes it.
/// </summary>
internal static class LateArithmeticDiscardSpelling
{
	internal static bool Run(CilMethodBody body)
	{
		var rows = body.Instructions;
		// Both sets compare by reference: identities holds every row so a label can be checked as
		// pointing into this body, and entries collects the rows some label targets.
		var identities = new HashSet<CilInstruction>(rows, ExceptionHandlerEmission.ByReference.Instance);
		var entries = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);
		// A label that is not an instruction label, or that points outside the body, makes Run
		// give up at once and return false. A null label is accepted only when optional is true,
		// as it is for exception handler fields.
		bool CollectTargets(ICilLabel? label, bool optional)
		{
			if (label == null) return optional;
			if (label is not CilInstructionLabel { Instruction: {} target } || !identities.Contains(target)) return false;
			entries.Add(target);
			return true;
		}
		foreach (var instruction in rows)
			foreach (var label in TerminalArmSpelling.Labels(instruction))
				if (!CollectTargets(label, false)) return false;
		foreach (var handler in body.ExceptionHandlers)
			foreach (var label in new ICilLabel?[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
				if (!CollectTargets(label, true)) return false;
		bool changed = false, stackComputed = false;
		for (var pop = 1; pop < rows.Count; pop++)
		{
			if (rows[pop].OpCode.Code != CilCode.Pop) continue;
			// pending counts values still owed to the pop: an operator of arity a takes a values
			// and leaves one, adding a-1, while a leaf supplies one. For ldc.i4 1; ldc.i4 2; add;
			// pop, add raises pending to 2, and the loads bring it to 0 at the first ldc.i4, which
			// becomes start.
			var pending = 1;
			var start = pop - 1;
			var hasOperator = false;
			for (; start >= 0; start--)
			{
				var row = rows[start];
				if (row.OpCode.Code == CilCode.Nop) continue;
				var arity = Arity(row.OpCode.Code);
				if (arity != 0)
				{
					pending += arity - 1;
					hasOperator = true;
				}
				else
				{
					// An instruction that is neither operator nor typed leaf ends the walk with
					// pending nonzero, so this pop is skipped.
					if (LeafKind(body, row) == 0) break;
					pending--;
				}
				if (pending == 0) break;
			}
			// A lone leaf before the pop has no operator and is not rewritten here.
			if (start < 0 || pending != 0 || !hasOperator) continue;
			// Indices start+1 through pop are checked, so a jump to the first leaf is allowed, but
			// one into the middle or onto the pop blocks the rewrite.
			if (Enumerable.Range(start + 1, pop - start).Any(index => entries.Contains(rows[index]))) continue;
			var earlier = start - 1;
			while (earlier >= 0 && rows[earlier].OpCode.Code == CilCode.Nop) earlier--;
			if (earlier >= 0 && rows[earlier].OpCode.OpCodeType == CilOpCodeType.Prefix) continue;
			if (!Typed(body, start, pop)) continue;
			// Max stack is computed once, before the first edit; if it throws, Run returns false
			// with the body unchanged.
			if (!stackComputed)
			{
				try { body.ComputeMaxStack(); }
				catch { return false; }
				stackComputed = true;
			}
			for (var index = start; index <= pop; index++)
			{
				var row = rows[index]; (row.OpCode, row.Operand) = (CilOpCodes.Nop, null);
			}
			changed = true;
		}
		return changed;
	}

	/// <summary>
	/// Each operator leaves one value; binary operators take two, and negation, not and every
	/// conversion take one. 0 means the code is not an operator this pass handles.
	/// </summary>
	private static int Arity(CilCode code) => code switch
	{
		CilCode.Add or CilCode.Sub or CilCode.Mul
			or CilCode.And or CilCode.Or or CilCode.Xor
			or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un => 2,
		CilCode.Neg or CilCode.Not => 1,
		_ => ConversionKind(code) == 0 ? 0 : 1
	};

	/// <summary>
	/// Kinds match LeafKind: 1 for 32-bit integers, 2 for 64-bit integers, 3 for floating values.
	/// </summary>
	private static int ConversionKind(CilCode code) => code switch
	{
		CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4
			or CilCode.Conv_U1 or CilCode.Conv_U2 or CilCode.Conv_U4 => 1,
		CilCode.Conv_I8 or CilCode.Conv_U8 => 2,
		CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_R_Un => 3,
		_ => 0
	};

	private static int LeafKind(CilMethodBody body, CilInstruction row)
	{
		if (row.IsLdcI4()) return 1;
		switch (row.OpCode.Code)
		{
			case CilCode.Ldc_I8: return 2;
			case CilCode.Ldc_R4 or CilCode.Ldc_R8: return 3;
		}
		try
		{
			// Any failure to resolve the operand or its type is caught below and yields 0, so the
			// row is not treated as a leaf.
			TypeSignature? signature = row.IsLdloc() ? row.GetLocalVariable(body.LocalVariables).VariableType
				: row.IsLdarg() && body.Owner is { } owner ? row.GetParameter(owner.Parameters).ParameterType : null;
			if (signature is null) return 0;
			var element = signature.ElementType;
			if (element == ElementType.ValueType)
			{
				if (signature.GetUnderlyingTypeDefOrRef() is not { } reference) return 0;
				var definition = reference as TypeDefinition;
				if (definition is null && body.Owner?.DeclaringModule is { RuntimeContext: { } context } module)
					context.ResolveType(reference, module, out definition);
				// An enum qualifies only as a non-generic definition with exactly one instance
				// field whose element type lies in the I1..U8 range, and it takes that field's
				// kind.
				if (definition is not { IsEnum: true } || definition.GenericParameters.Count != 0) return 0;
				var fields = definition.Fields.Where(field => !field.IsStatic).ToArray();
				if (fields.Length != 1) return 0;
				element = fields[0].Signature!.FieldType.ElementType;
				if (element is < ElementType.I1 or > ElementType.U8) return 0;
			}
			return element switch
			{
				ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1
					or ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 => 1,
				ElementType.I8 or ElementType.U8 => 2,
				ElementType.R4 or ElementType.R8 => 3,
				_ => 0
			};
		}
		catch { return 0; }
	}

	private static bool Typed(CilMethodBody body, int start, int pop)
	{
		var stack = new List<int>();
		// Replays the expression on a stack of kinds, skipping nops. For ldloc of a long, ldc.i4
		// 3, shl, left is 2 and right is 1, so the shift is valid and pushes 2.
		for (var index = start; index < pop; index++)
		{
			var row = body.Instructions[index];
			if (row.OpCode.Code == CilCode.Nop) continue;
			var leaf = LeafKind(body, row);
			if (leaf != 0) { stack.Add(leaf); continue; }
			var arity = Arity(row.OpCode.Code);
			if (arity == 0 || stack.Count < arity) return false;
			var right = stack[^1]; stack.RemoveAt(stack.Count - 1);
			var left = arity == 1 ? right : stack[^1];
			if (arity == 2) stack.RemoveAt(stack.Count - 1);
			var conversion = ConversionKind(row.OpCode.Code);
			if (conversion != 0)
			{
				// conv.r.un accepts only an integer operand.
				if (row.OpCode.Code == CilCode.Conv_R_Un && right is not (1 or 2)) return false;
				stack.Add(conversion);
				continue;
			}
			var valid = row.OpCode.Code switch
			{
				CilCode.Shl or CilCode.Shr or CilCode.Shr_Un => left is 1 or 2 && right == 1,
				CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Not => left is 1 or 2 && left == right,
				_ => left == right
			};
			if (!valid) return false;
			stack.Add(left);
		}
		// Exactly one value must remain, the one the pop discards.
		return stack is [_];
	}
}
