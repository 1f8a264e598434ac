/*
 * Rewrites an int-returning method whose body is a chain of equality tests of one int parameter
 * against 0..n-1 into a single switch instruction. Each test jumps to an ldc.i4/ret arm, and an
 * arithmetic default sits before the arms. Run matches the tests, using Load and Source to follow
 * the parameter through stloc/ldloc aliases, and checks the default with PureDefault. It then
 * rebuilds the instruction list. Any shape it does not match returns false before the body is
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class DenseReturnSwitchSpelling
{
	internal static bool Run(CilMethodBody body)
	{
		if (body.Owner?.Signature is not { ReturnType.ElementType: ElementType.I4 } || body.ExceptionHandlers.Count != 0)
			return false;

		// Nops are dropped so they cannot break the fixed row patterns below.
		var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
		var sourceAliases = new Dictionary<CilLocalVariable, Parameter>();
		var cases = new Dictionary<int, CilInstruction>();
		var branches = new List<CilInstruction>();
		Parameter selector = null!;
		var at = 0;
		while (at < rows.Length)
		{
			var rowAt = at;
			// Aliases are staged in a copy and committed only once the whole test matches, so a
			// failed last attempt leaves sourceAliases unchanged.
			var aliases = new Dictionary<CilLocalVariable, Parameter>(sourceAliases);
			if (!Load(body, rows, ref rowAt, aliases, out var argument))
				break;

			int value;
			// Brfalse counts as a test against 0; any other test needs an ldc.i4 followed by beq.
			if (rowAt < rows.Length && rows[rowAt].OpCode.Code is CilCode.Brfalse_S or CilCode.Brfalse)
				value = 0;
			else
			{
				if (rowAt + 1 >= rows.Length || !rows[rowAt].IsLdcI4() || rows[rowAt + 1].OpCode.Code is not (CilCode.Beq_S or CilCode.Beq))
					break;
				value = rows[rowAt++].GetLdcI4Constant();
			}

			// Every test must read the same parameter, and a repeated value rejects the method.
			if (cases.Count != 0 && !ReferenceEquals(selector, argument))
				return false;

			var target = rows[rowAt].Operand as CilInstructionLabel;
			if (target?.Instruction is not { } landing || cases.ContainsKey(value)) return false;

			selector = argument;
			sourceAliases = aliases;
			cases.Add(value, landing);
			branches.Add(rows[rowAt]);
			at = rowAt + 1;
		}
		// Keys must be exactly 0..n-1 with n at least 3: {0,1,2} passes, but {0,2,3} fails because
		// 1 is missing.
		if (cases.Count < 3 || Enumerable.Any(Enumerable.Range(0, cases.Count), k => !cases.ContainsKey(k)))
			return false;
		// If no ret follows, FindIndex gives -1, Take gets a negative count, and the empty
		// sequence makes PureDefault fail.
		var defaultEnd = Array.FindIndex(rows, at, r => r.OpCode.Code == CilCode.Ret);
		if (!PureDefault(body, rows.Skip(at).Take(defaultEnd - at))) return false;
		var arms = new List<CilInstruction>();
		for (var next = defaultEnd + 1; next < rows.Length; next += 2)
		{
			if (next + 1 >= rows.Length || !rows[next].IsLdcI4() || rows[next + 1].OpCode.Code != CilCode.Ret)
				return false;
			arms.Add(rows[next]);
		}

		if (cases.Values.Any(t => !arms.Any(a => a == t)) || arms.Any(a => !cases.Values.Any(t => a == t)))
			return false;
		// A branch other than the matched tests would point into code that is about to be
		// replaced.
		if (body.Instructions.Any(r => branches.All(b => b != r) && (r.Operand is ICilLabel || r.Operand is IEnumerable<ICilLabel>)))
			return false;

		var spelled = new List<CilInstruction> { new(CilOpCodes.Ldarg, selector) };
		var sw = new CilInstruction(CilOpCodes.Switch);
		var fallback = new CilInstruction(CilOpCodes.Br);
		spelled.Add(sw);
		spelled.Add(fallback);
		var labels = new List<ICilLabel>();
		var pairs = new List<(CilInstruction, CilInstruction)>();
		for (var ordinal = 0; ordinal < cases.Count; ordinal++)
		{
			var old = cases[ordinal];
			// An arm targeted by several values is emitted once, and those values share its label.
			var copy = pairs.FirstOrDefault(p => p.Item1 == old).Item2;
			if (copy is null)
			{
				copy = new CilInstruction(old.OpCode, old.Operand);
				spelled.Add(copy);
				spelled.Add(new CilInstruction(CilOpCodes.Ret));
				pairs.Add((old, copy));
			}
			labels.Add(copy.CreateLabel());
		}
		sw.Operand = labels;
		var qq = spelled.Count;
		for (var copy = at; copy <= defaultEnd; copy++)
		{
			var instruction = new CilInstruction(rows[copy].OpCode, rows[copy].Operand);
			// A negative constant followed by add becomes its positive with sub, so ldc.i4 -3; add
			// becomes ldc.i4 3; sub. int.MinValue is skipped because negating it overflows.
			if (copy < defaultEnd && rows[copy].IsLdcI4() && rows[copy].GetLdcI4Constant() < 0 && rows[copy].GetLdcI4Constant() != int.MinValue && rows[copy + 1].OpCode.Code == CilCode.Add)
			{
				instruction.OpCode = CilOpCodes.Ldc_I4;
				instruction.Operand = -rows[copy].GetLdcI4Constant();
				spelled.Add(instruction);
				spelled.Add(new CilInstruction(CilOpCodes.Sub));
				copy++;
				continue;
			}
			spelled.Add(instruction);
		}
		// Qq indexes the first copied default row, so values outside 0..n-1 fall through to the
		// default.
		fallback.Operand = spelled[qq].CreateLabel();
		body.Instructions.Clear();
		foreach (var instruction in spelled)
			body.Instructions.Add(instruction);
		// The kept code loads the parameter directly, so the alias locals are no longer read.
		body.LocalVariables.Clear();
		return true;
	}

	/// <summary>
	/// Needs an int32 parameter at rows[at], then accepts stloc-into-int32-local/reload pairs of
	/// that same parameter; at ends after the last load.
	/// </summary>
	private static bool Load(CilMethodBody body, CilInstruction[] rows, ref int at, Dictionary<CilLocalVariable, Parameter> aliases, out Parameter argument)
	{
		argument = null!;
		if (Source(rows[at], body, aliases) is not { } source) return false;
		argument = source;
		if (argument.ParameterType.ElementType != ElementType.I4) return false;
		at++;
		while (at < rows.Length && rows[at].IsStloc())
		{
			var local = rows[at++].GetLocalVariable(body.LocalVariables);
			if (local.VariableType.ElementType != ElementType.I4)
				return false;
			aliases[local] = argument;
			if (at >= rows.Length || !ReferenceEquals(argument, Source(rows[at++], body, aliases)))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Gives the parameter for ldarg, or for ldloc of a local already in aliases; anything else
	/// gives null.
	/// </summary>
	private static Parameter? Source(CilInstruction row, CilMethodBody body, Dictionary<CilLocalVariable, Parameter> aliases)
	{
		if (row.IsLdarg())
			return row.GetParameter(body.Owner!.Parameters);
		if (row.IsLdloc() && aliases.TryGetValue(row.GetLocalVariable(body.LocalVariables), out var alias))
			return alias;
		return null;
	}

	/// <summary>
	/// Simulates stack depth: int32 ldarg and ldc.i4 push one, add/sub/mul and and/or/xor pop two
	/// and push one, and anything else rejects. The unsigned subtraction folds each range check
	/// into one compare. For example, ldarg.0; ldc.i4 -3; add goes 1, 2, 1, which passes because
	/// exactly one value remains.
	/// </summary>
	private static bool PureDefault(CilMethodBody body, IEnumerable<CilInstruction> rows)
	{
		var depth = 0;
		foreach (var r in rows)
			if (r.IsLdarg())
			{
				if (r.GetParameter(body.Owner!.Parameters).ParameterType.ElementType != ElementType.I4)
					return false;
				depth++;
			}
			else if (r.IsLdcI4())
				depth++;
			else if ((uint)(r.OpCode.Code - CilCode.Add) <= 2 || (uint)(r.OpCode.Code - CilCode.And) <= 2)
			{
				if (depth < 2) return false;
				depth--;
			}
			else
				return false;
		return depth == 1;
	}
}
