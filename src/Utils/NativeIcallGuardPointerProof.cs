/*
 * Builds a control-flow graph over a contiguous x64 instruction list, then proves whether a 64-bit
 * general register holds one agreed constant just before a chosen instruction. The constructor
 * leaves the graph invalid on gaps, indirect jumps or branches into the middle of an instruction.
 * TrySlot walks predecessors backwards through memoized Before, merging the value each predecessor
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal sealed partial class NativeIcallGuardPointerProof
{
	private readonly IReadOnlyList<Instruction> _body;
	private readonly List<int>[] _predecessors;
	private readonly HashSet<int> _entries = new();
	private readonly bool _valid;
	/// <summary>
	/// Memo of solved (instruction, register) pairs; a null entry records that no single value was
	/// proven.
	/// </summary>
	private readonly Dictionary<(int, Register), ulong?> _known = new();
	/// <summary>
	/// Pairs currently being resolved, so a loop back to one yields null instead of recursing
	/// forever.
	/// </summary>
	private readonly HashSet<(int, Register)> _active = new();
	private readonly InstructionInfoFactory _factory = new();

	internal NativeIcallGuardPointerProof(IReadOnlyList<Instruction> body, IEnumerable<ulong> entries)
	{
		_body = body;
		_predecessors = Enumerable.Range(0, body.Count).Select(_ => new List<int>()).ToArray();
		// Any of these leaves _valid false, so every TrySlot call fails.
		if (body.Count == 0 || body.Any(n => n.IsInvalid || n.Length == 0 || n.NextIP <= n.IP || n.FlowControl == FlowControl.IndirectBranch))
			return;
		for (var i = 1; i < body.Count; i++) if (body[i - 1].NextIP != body[i].IP) return;
		var index = body.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
		_entries.Add(0);
		// An entry that lands inside the body but not on an instruction start invalidates the
		// whole graph.
		foreach (var ip in entries) if (index.TryGetValue(ip, out var target)) _entries.Add(target); else if (ip >= body[0].IP && ip < body[^1].NextIP) return;
		for (var i = 0; i < body.Count; i++)
		{
			var n = body[i];
			if (n.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall) { if (i + 1 < body.Count) _predecessors[i + 1].Add(i); }
			else if (n.FlowControl is not FlowControl.UnconditionalBranch and not FlowControl.Return and not FlowControl.Interrupt and not FlowControl.Exception) return;
			if (n.FlowControl is not FlowControl.UnconditionalBranch and not FlowControl.ConditionalBranch and not FlowControl.Call) continue;
			if (n.Op0Kind != OpKind.NearBranch64) return;
			// Call targets become entries rather than edges, so no value flows into them.
			if (index.TryGetValue(n.NearBranchTarget, out var target)) { if (n.FlowControl == FlowControl.Call) _entries.Add(target); else _predecessors[target].Add(i); }
			else if (n.NearBranchTarget >= body[0].IP && n.NearBranchTarget < body[^1].NextIP) return;
		}
		_valid = true;
	}

	internal bool TrySlot(int before, Register register, out ulong slot)
	{
		slot = 0;
		if (!_valid || before < 0 || before >= _body.Count || !register.IsGPR64()) return false;
		// Caps total recursive visits; for example, 10 instructions allow 160 steps.
		var budget = _body.Count * 16;
		var value = Before(before, register, ref budget);
		if (value is null) return false;
		slot = value.Value;
		return true;
	}

	private ulong? Before(int index, Register register, ref int budget)
	{
		var key = (index, register);
		// Entries have unknown incoming state, so nothing is provable there.
		if (--budget < 0 || _entries.Contains(index)) return null;
		if (_known.TryGetValue(key, out var known)) return known;
		if (!_active.Add(key)) return null;
		ulong? result = null;
		foreach (var predecessor in _predecessors[index])
		{
			var value = After(predecessor, register, ref budget);
			// An unknown or disagreeing predecessor value makes the result null, and no
			// predecessors also leaves it null.
			if (value is null || result is not null && result != value) { result = null; break; }
			result = value;
		}
		_active.Remove(key);
		_known[key] = result;
		return result;
	}
}
