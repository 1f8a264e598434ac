/*
 * Rewrites boolean negations in a callee and a caller into one form so a caller-supplied matcher
 * can compare them, then undoes the rewrite around whatever the matcher changed. TryRecover finds
 * each "compare; ldc.i4.0; ceq; stloc" negation whose local is read only by conditional branches,
 * snapshots both bodies and applies a Projection to each. After exactMatch runs, the callee is
 * always restored. The caller keeps its edits only when the match succeeds and
 * RestoreOutsideReplacement puts the surviving negations and branches back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static class InverseInliningBooleanView
{
    /// <summary>
    /// Returns true only when exactMatch accepts the projected call position and the caller can be
    /// restored around it; otherwise both bodies end as they began.
    /// </summary>
    internal static bool TryRecover(CilMethodBody caller, MethodDefinition callee, int start, Func<int, bool> exactMatch)
    {
        var body = callee.CilMethodBody;
        if (body == null || caller == body || body.ExceptionHandlers.Count != 0 || caller.ExceptionHandlers.Count != 0) return false;
        var rows = caller.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        // start indexes the nop-free list. HasComplement is a quick scan for the negation shape,
        // and without one in either body there is nothing to project.
        if (start < 0 || start >= rows.Length || !HasComplement(body) && !HasComplement(caller)) return false;
        var callRow = rows[start];
        Alias[] aliases;
        Alias[] callerAliases;
        // If Aliases throws one of these, for example ToDictionary meeting the same instruction
        // twice, the recovery fails.
        try { aliases = Aliases(body); callerAliases = Aliases(caller); }
        catch (ArgumentException) { return false; }
        catch (IndexOutOfRangeException) { return false; }
        catch (InvalidOperationException) { return false; }
        if (aliases.Length == 0 && callerAliases.Length == 0) return false;
        var snapshot = new Snapshot(body);
        var callerSnapshot = new Snapshot(caller);
        var projection = new Projection(body, aliases);
        var callerProjection = new Projection(caller, callerAliases);
        var restored = false;
        try
        {
            projection.Apply();
            callerProjection.Apply();
            var candidate = caller.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
            // The call row is found again by reference because removed and inserted rows shift
            // positions; if the row itself was removed the index is -1.
            var match = Array.IndexOf(candidate, callRow);
            restored = match >= 0 && exactMatch(match) && callerProjection.RestoreOutsideReplacement();
            return restored;
        }
        finally
        {
            snapshot.Restore();
            // The caller is left as edited only after a successful match and restore.
            if (!restored) callerSnapshot.Restore();
        }
    }
    /// <summary>
    /// Accepts a negation only if its bool local is stored once, never has its address taken and is
    /// read at least once. Each read must be followed directly by brtrue or brfalse.
    /// </summary>
    private static Alias[] Aliases(CilMethodBody body)
    {
        var rows = body.Instructions.ToArray();
        var live = rows.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        // Indexes the full list, nops included, so target checks also see nop rows that labels
        // point at.
        var index = rows.Select((row, i) => (row, i)).ToDictionary(p => p.row, p => p.i, InlineThrowOrigin.Identity);
        var labels = new HashSet<CilInstruction>(InlineThrowOrigin.Identity);
        foreach (var row in rows)
        foreach (var target in row.Operand is ICilLabel label ? new[] { label } : row.Operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>())
            if (target is CilInstructionLabel { Instruction: { } ir }) labels.Add(ir);
        var entryCount = new int[rows.Length + 1];
        for (var i = 0; i < rows.Length; i++) entryCount[i + 1] = entryCount[i] + (labels.Contains(rows[i]) ? 1 : 0);
        // entryCount[k] counts branch targets among rows[0..k-1]. With only row 2 targeted,
        // entryCount[4]=1 differs from entryCount[1]=0, so Entered(1,3) is true.
        bool Entered(int first, int last) => entryCount[last + 1] != entryCount[first];
        var stores = new Dictionary<CilLocalVariable, int>();
        var loads = new Dictionary<CilLocalVariable, List<int>>();
        var referencesLocal = new HashSet<CilLocalVariable>();
        for (var i = 0; i < live.Length; i++)
        {
            var row = live[i];
            if (row.IsStloc())
            {
                var local = row.GetLocalVariable(body.LocalVariables);
                stores[local] = stores.TryGetValue(local, out var count) ? count + 1 : 1;
            }
            else if (row.IsLdloc())
            {
                var local = row.GetLocalVariable(body.LocalVariables);
                if (!loads.TryGetValue(local, out var values)) loads[local] = values = [];
                values.Add(i);
            }
            else if (row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && row.Operand is CilLocalVariable address) referencesLocal.Add(address);
        }
        var result = new List<Alias>();
        for (var i = 3; i < live.Length; i++)
        {
            var store = live[i];
            // ldc.i4.0 then ceq yields 1 exactly when the comparison yielded 0, so the stored
            // value is its negation.
            var negate = store.IsStloc() && live[i - 2].IsLdcI4() && live[i - 2].GetLdcI4Constant() == 0 && live[i - 1].OpCode.Code == CilCode.Ceq;
            if (!negate || live[i - 3].OpCode.Code is not (CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un)) continue;
            var add = store.GetLocalVariable(body.LocalVariables);
            // A branch target between the comparison and the store rejects the alias, since
            // dropping Zero and Negate would change what a jump there sees.
            if (add.VariableType.ElementType != ElementType.Boolean || stores[add] != 1 || referencesLocal.Contains(add) || !loads.TryGetValue(add, out var reads) || reads.Count == 0 || Entered(index[live[i - 3]] + 1, index[store])) continue;
            var consumers = new List<CilInstruction>();
            var closed = true;
            foreach (var read in reads)
            {
                // One read that feeds no branch, or a target between load and branch, drops the
                // local, because removing the negation is offset only by flipping every consumer.
                if (read + 1 >= live.Length || !Conditional(live[read + 1]) || Entered(index[live[read]] + 1, index[live[read + 1]])) { closed = false; break; }
                consumers.Add(live[read + 1]);
            }
            if (closed) result.Add(new(live[i - 3], live[i - 2], live[i - 1], store, consumers.ToArray()));
        }
        return result.ToArray();
    }
    /// <summary>
    /// Same shape as Aliases without local checks: currentStore is the row just before current,
    /// previous two back, older three back.
    /// </summary>
    private static bool HasComplement(CilMethodBody body)
    {
        CilInstruction? previous = null, older = null, currentStore = null;
        foreach (var current in body.Instructions)
        {
            if (current.OpCode.Code == CilCode.Nop) continue;
            if (current.IsStloc() && currentStore is { OpCode.Code: CilCode.Ceq } && previous is { } constant && constant.IsLdcI4() && constant.GetLdcI4Constant() == 0)
            {
                if (older?.OpCode.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un) return true;
            }
            older = previous;
            previous = currentStore;
            currentStore = current;
        }
        return false;
    }
    private static bool Conditional(CilInstruction row) => row.OpCode.Code is CilCode.Brfalse or CilCode.Brtrue or CilCode.Brfalse_S or CilCode.Brtrue_S;
    private static bool True(CilInstruction row) => row.OpCode.Code is CilCode.Brtrue or CilCode.Brtrue_S;

    /// <summary>
    /// Restore resets each captured opcode and operand on the shared instruction objects, then
    /// rebuilds the list, dropping rows added later.
    /// </summary>
    private sealed class Snapshot(CilMethodBody body)
    {
        internal readonly CilInstruction[] Rows = body.Instructions.ToArray();
        private readonly (CilInstruction Row, CilOpCode OpCode, object? Operand)[] states = body.Instructions.Select(r => (r, r.OpCode, r.Operand)).ToArray();
        private readonly CilLocalVariable[] locals = body.LocalVariables.ToArray();

        internal void Restore()
        {
            foreach (var (row, opcode, operand) in states)
            {
                row.OpCode = opcode;
                row.Operand = operand;
            }
            body.Instructions.Clear();
            foreach (var row in Rows) body.Instructions.Add(row);
            body.LocalVariables.Clear();
            foreach (var local in locals) body.LocalVariables.Add(local);
        }
    }

    /// <summary>
    /// Zero and Negate are the ldc.i4.0 and ceq that Apply removes; Consumers are the branches
    /// reading Store's local.
    /// </summary>
    private sealed record Alias(CilInstruction Producer, CilInstruction Zero, CilInstruction Negate, CilInstruction Store, CilInstruction[] Consumers);

    private sealed class Projection(CilMethodBody body, Alias[] aliases)
    {
        private readonly Dictionary<CilInstruction, (CilOpCode OpCode, object? Operand)> changed = new(InlineThrowOrigin.Identity);
        private readonly HashSet<CilInstruction> inserted = new(InlineThrowOrigin.Identity);
        private readonly CilInstruction[] original = body.Instructions.ToArray();
        internal void Apply()
        {
            // Without Zero and Negate the local holds the plain comparison, so each consumer's
            // sense is flipped.
            var removed = aliases.SelectMany(a => new[] { a.Zero, a.Negate }).ToHashSet(InlineThrowOrigin.Identity);
            foreach (var alias in aliases)
                foreach (var consumer in alias.Consumers)
                {
                    Save(consumer);
                    consumer.OpCode = True(consumer) ? CilOpCodes.Brfalse : CilOpCodes.Brtrue;
                }
            // Fallthrough is the next kept non-nop row; the last one has none, so a brfalse there
            // is left alone.
            var live = original.Where(row => !removed.Contains(row) && row.OpCode.Code != CilCode.Nop).ToArray();
            var next = new Dictionary<CilInstruction, CilInstruction>(InlineThrowOrigin.Identity);
            for (var i = 0; i + 1 < live.Length; i++) next[live[i]] = live[i + 1];
            var result = new List<CilInstruction>();
            foreach (var row in original)
            {
                if (removed.Contains(row)) continue;
                result.Add(row);
                // Every brfalse, consumers included, becomes "brtrue next; br target": "brfalse L;
                // X" turns into "brtrue X; br L; X", which reaches L in the same cases.
                if (row.OpCode.Code is CilCode.Brfalse_S or CilCode.Brfalse && next.TryGetValue(row, out var fallthrough))
                {
                    var target = row.Operand;
                    Save(row);
                    row.OpCode = CilOpCodes.Brtrue;
                    row.Operand = fallthrough.CreateLabel();
                    var skip = new CilInstruction(CilOpCodes.Br, target);
                    result.Add(skip);
                    inserted.Add(skip);
                }
            }
            body.Instructions.Clear();
            foreach (var row in result) body.Instructions.Add(row);
        }
        private void Save(CilInstruction row)
        {
            if (!changed.ContainsKey(row)) changed.Add(row, (row.OpCode, row.Operand));
        }
        /// <summary>
        /// Undoes opcode edits on rows still present and reinserts Zero and Negate for aliases
        /// whose store survived exactMatch.
        /// </summary>
        internal bool RestoreOutsideReplacement()
        {
            var live = body.Instructions.ToHashSet(InlineThrowOrigin.Identity);
            // An alias cut in half by the replaced region can be neither kept nor restored, so the
            // caller is rolled back.
            if (aliases.Any(alias => live.Contains(alias.Producer) != live.Contains(alias.Store))) return false;
            foreach (var pair in changed)
                if (live.Contains(pair.Key))
                {
                    pair.Key.OpCode = pair.Value.OpCode;
                    pair.Key.Operand = pair.Value.Operand;
                }
            var committed = aliases.Where(a => live.Contains(a.Store)).SelectMany(a => new[] { a.Zero, a.Negate }).ToHashSet(InlineThrowOrigin.Identity);
            var pending = new Dictionary<CilInstruction, Stack<CilInstruction>>(InlineThrowOrigin.Identity);
            CilInstruction? anchor = null;
            // Walking backwards, anchor is the nearest later surviving row; committed rows are
            // staged before it, and one with no survivor after it fails.
            for (var i = original.Length - 1; i >= 0; i--)
            {
                var current = original[i];
                if (committed.Contains(current))
                {
                    if (anchor is null) return false;
                    if (!pending.TryGetValue(anchor, out var stack)) pending[anchor] = stack = [];
                    // For P, Z, N, S the stack for S enumerates Z then N, rebuilding the original
                    // order.
                    stack.Push(current);
                }
                else if (live.Contains(current)) anchor = current;
            }
            var result = new List<CilInstruction>();
            foreach (var row in body.Instructions)
            {
                // The inserted br rows go, since each split brfalse has its original target again.
                if (inserted.Contains(row)) continue;
                if (pending.TryGetValue(row, out var staged)) result.AddRange(staged);
                result.Add(row);
            }
            body.Instructions.Clear();
            foreach (var row in result) body.Instructions.Add(row);
            return true;
        }
    }
}
