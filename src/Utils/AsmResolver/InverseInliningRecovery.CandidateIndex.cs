/*
 * Search candidates for matching an inlined method body against caller code. Each candidate pairs
 * a body version with an anchor row and, where one qualifies, a secondary row stored as an offset
 * from the anchor plus a coarse operand key. The index files candidates by that offset and key.
 * When probed at a caller anchor, it returns only candidates whose secondary row agrees with the
 * caller row at the same offset, plus every candidate that has no secondary row. MayMatch then
 * filters those cheaply before the full match runs. Apply writes a chosen version's rows and
 * locals back into a body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class InverseInliningRecovery
{
	private sealed partial class BodyVersion
	{
		/// <summary>
		/// Both collections are cleared first, so the body ends up holding exactly the version's
		/// rows and locals.
		/// </summary>
		internal void Apply(CilMethodBody body)
		{
			body.Instructions.Clear();
			foreach (var row in Rows) body.Instructions.Add(row);
			body.LocalVariables.Clear();
			foreach (var local in _locals) body.LocalVariables.Add(local);
		}
	}

	private sealed class Candidate
	{
		internal readonly MethodDefinition Method;
		internal readonly BodyVersion Version;
		internal readonly int At;
		internal readonly int Sequence;
		internal readonly bool Guard;
		internal readonly int? SecondaryOffset;
		internal readonly string SecondaryKey;
		internal string Key => InverseInliningRecovery.Key(Version.LogicalRows[At]);

		internal Candidate(MethodDefinition method, BodyVersion version, int at, int sequence, bool guard, int throwing, int count)
		{
			Method = method;
			Version = version;
			At = at;
			Sequence = sequence;
			Guard = guard;
			var rows = version.LogicalRows;
			// A guard candidate looks for its secondary row only inside the throwing arm,
			// [throwing, throwing + count). Other candidates scan all rows but keep only those
			// before StablePrefixEnd.
			int begin = guard ? throwing : 0;
			int end = guard ? throwing + count : rows.Length;
			// The anchor itself, argument and local accesses, branches and ret are excluded,
			// because their operands differ between callee and caller.
			int[] candidates = Enumerable.Range(begin, end - begin).Where(i =>
				i != at && (guard || i < version.StablePrefixEnd) && !rows[i].IsLdarg() && !rows[i].IsLdloc() && !rows[i].IsStloc() &&
				rows[i].Operand is not ICilLabel && rows[i].OpCode.Code != CilCode.Ret).ToArray();
			// The preference order is member, field or type operands first, then strings, then any
			// remaining row. For example, if the rows left are ldc.i4 at 2, ldstr at 4 and call at
			// 5, row 5 is chosen.
			int secondary = candidates.Where(i => rows[i].Operand is IMethodDescriptor or IFieldDescriptor or ITypeDefOrRef).DefaultIfEmpty(-1).First();
			if (secondary < 0) secondary = candidates.Where(i => rows[i].Operand is string).DefaultIfEmpty(-1).First();
			if (secondary < 0) secondary = candidates.DefaultIfEmpty(-1).First();
			if (secondary >= 0)
			{
				// The offset may be negative. With at = 5 and secondary = 2, it is -3, so Find
				// probes the caller row three before its anchor.
				SecondaryOffset = secondary - at;
				SecondaryKey = InverseInliningRecovery.SecondaryOperandKey(rows[secondary]);
			}
		}

		internal bool MayMatch(CilInstruction[] caller, int anchor)
		{
			var rows = Version.LogicalRows;
			// The callee's last row is never compared, hence rows.Length - 1. The length test is
			// waived when the version has a boolean complement.
			if (caller.Length < rows.Length - 1 && !Version.HasBooleanComplement) return false;
			if (Guard) return true;
			// This aligns callee row 0 with the caller. With anchor 10 and At 3, the comparison
			// starts at caller row 7.
			int start = anchor - At;
			if (start < 0 || start >= caller.Length || caller.Length - start < rows.Length - 1 && !Version.HasBooleanComplement) return false;
			bool assignedComparison = false;
			for (int index = 0; index < Math.Min(rows.Length - 1, caller.Length - start); index++)
			{
				var candidate = rows[index];
				var region = caller[start + index];
				// An argument load may bind to any caller value, so it is left to the exact match.
				if (candidate.IsLdarg()) continue;
				if (candidate.IsLdloc() || candidate.IsStloc())
				{
					if (candidate.IsLdloc() != region.IsLdloc() || candidate.IsStloc() != region.IsStloc())
					{
						// Release guard calls are two logical rows wide: the mutated comparison and
						// its comparison zero. The observed region retained only the final mutation.
						return candidate.IsStloc() && region.IsLdcI4() && region.GetLdcI4Constant() == 0 &&
						                   start + index + 1 < caller.Length && caller[start + index + 1].OpCode.Code == CilCode.Ceq;
					}
					// This marks a store of `comparison; ldc.i4.0; ceq`, a complemented
					// comparison. Only after such a store may a brtrue/brfalse pair differ.
					if (candidate.IsStloc() && index >= 3 && rows[index - 1].OpCode.Code == CilCode.Ceq &&
					    rows[index - 2].IsLdcI4() && rows[index - 2].GetLdcI4Constant() == 0 && Comparison(rows[index - 3]))
						assignedComparison = true;
					continue;
				}
				if (candidate.OpCode.Code == CilCode.Ret)
				{
					var code = Code(region);
					// A callee ret must show up as the caller's ret or its br to the continuation.
					// Anything else passes only if the version has a cold terminal arm.
					if (code != CilCode.Ret && code != CilCode.Br) return Version.HasColdTerminalArm;
				}
				else if (candidate.Operand is ICilLabel)
				{
					// Branch-direction compilation may invert the binary. A bare conditional branch
					// is otherwise too small to be a precise inlined-body identity by itself.
					if (Code(candidate) != Code(region))
						return assignedComparison &&
						       Code(candidate) is CilCode.Brtrue or CilCode.Brfalse && Code(region) is CilCode.Brtrue or CilCode.Brfalse;
				}
				else if (Code(candidate) != Code(region) || !SameOperand(candidate, region))
				{
					// The callee's `ldc.i4.0` before `ceq` may line up with a caller store, which
					// is left for the boolean view to confirm.
					if (candidate.IsLdcI4() && candidate.GetLdcI4Constant() == 0 && index + 1 < rows.Length &&
					    rows[index + 1].OpCode.Code == CilCode.Ceq) return region.IsStloc();
					return false;
				}
			}
			// The loop can stop early at the caller's end when the length test was waived, so
			// coverage of every compared row is checked here.
			return caller.Length - start >= rows.Length - 1;
		}
	}

	private sealed class CandidateIndex
	{
		/// <summary>
		/// The outer key is the secondary offset and the inner key is SecondaryOperandKey of the
		/// secondary row.
		/// </summary>
		private readonly Dictionary<int, Dictionary<string, List<Candidate>>> _secondary = new();
		private readonly List<Candidate> _unindexed = new();

		internal void Add(Candidate candidate)
		{
			// Candidates without a secondary row cannot be filtered, so every Find returns them.
			if (candidate.SecondaryOffset is not { } offset) { _unindexed.Add(candidate); return; }
			if (!_secondary.TryGetValue(offset, out var keyed)) _secondary[offset] = keyed = new();
			if (!keyed.TryGetValue(candidate.SecondaryKey, out var list)) keyed[candidate.SecondaryKey] = list = new();
			list.Add(candidate);
		}

		internal IEnumerable<Candidate> Find(CilInstruction[] rows, int anchor)
		{
			var result = new List<Candidate>(_unindexed);
			foreach (var probe in _secondary)
			{
				// Probes that fall outside the caller's rows are skipped.
				int index = anchor + probe.Key;
				if (index >= 0 && index < rows.Length && probe.Value.TryGetValue(InverseInliningRecovery.SecondaryOperandKey(rows[index]), out var list))
					result.AddRange(list);
			}
			// Longer bodies come first, so a larger inlined body is tried before any smaller one
			// it contains. Ties keep insertion order by Sequence.
			return result.OrderByDescending(c => c.Version.Rows.Length).ThenBy(c => c.Sequence);
		}
	}
}
