/*
 * Checks native helpers by exploring every path through an already decoded instruction list. Each
 * analysis keeps a worklist of copied per-path states, a step budget and a set of visited state
 * keys that stops loops. CardBarrier skips jump thunks, then tracks which registers hold the
 * incoming RCX or values computed from it, along with saved registers and stack depth. Match
 * tracks which registers point into the output buffer, at which offset, and which output bytes
 * have been written. It hands one nested filling helper to NativeReturnWriteSummary or
 * NativeStraightLineReturnWriteSummary, and Step applies each ordinary instruction to the path
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Summaries of helpers that construct a value in the output buffer passed in RCX and hand it back in RAX. Unlike
/// the straight-line summary, the body may branch into calls that do not return, mark the card of a stored reference,
/// and fill its output by handing it on to one nested helper that itself returns its buffer. The summary is the number
/// of contiguous bytes from the start of the output written on every normal return.
/// </summary>
internal static class NativeConstructedReturnSummary
{
    /// <summary>
    /// CardBarrier's loop runs hops 0 through 4, so it follows at most four jumps and the fifth
    /// read must be the body itself.
    /// </summary>
    private const int MaxThunkHops = 4;
    /// <summary>
    /// A shr by exactly this count, on an instruction that reads the slot or a derived value, marks
    /// its destination as derived.
    /// </summary>
    private const int CardIndexShift = 12;
    /// <summary>
    /// One budget is shared by all paths of a single analysis; each visited instruction spends one
    /// step, and running out rejects the helper.
    /// </summary>
    private const int StepBudget = 4096;
    /// <summary>
    /// Output offsets and summary sizes must stay within 128 bytes; anything larger rejects.
    /// </summary>
    private const int OutputLimit = 128;

    /// <summary>
    /// Match forgets these registers' aliases after a call, because the callee may overwrite them.
    /// </summary>
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// At a call only the first entry may point into the output; Match skips it and rejects if RDX,
    /// R8 or R9 still alias the output.
    /// </summary>
    private static readonly Register[] Arguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// A barrier may write these only after pushing them on the same path, and must pop them again
    /// before it returns.
    /// </summary>
    private static readonly HashSet<Register> Nonvolatile =
    [
        Register.RBX, Register.RBP, Register.RSI, Register.RDI,
        Register.R12, Register.R13, Register.R14, Register.R15,
    ];

    /// <summary>
    /// Whether the helper at <paramref name="pointer"/> (after forwarding jumps) is a card-marking write barrier that
    /// takes the stored-to address in RCX and only turns it into a card index: it never reads or writes through that
    /// address, makes no calls, writes memory only with a locked update of the card, hands back every nonvolatile
    /// register and the stack as it found them, and returns.
    /// </summary>
    internal static bool CardBarrier(ulong pointer, Func<ulong, InstructionList?> read)
    {
        for (var hop = 0; hop <= MaxThunkHops; hop++)
        {
            // A missing, empty or invalid body rejects.
            if (read(pointer) is not { Count: > 0 } code || code[0].IsInvalid)
                return false;
            if (code[0].Mnemonic == Mnemonic.Jmp && code[0].Op0Kind == OpKind.NearBranch64)
            {
                pointer = code[0].NearBranchTarget;
                continue;
            }

            return IsCardBarrier(code);
        }

        return false;
    }

    private static bool IsCardBarrier(InstructionList code)
    {
        // Maps each instruction address to its index so branch targets inside the list can be
        // followed; any target outside the list rejects.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < code.Count; i++)
            positions.TryAdd(code[i].IP, i);
        var info = new InstructionInfoFactory();
        var pending = new Stack<(int Index, HashSet<Register> Raw, HashSet<Register> Derived, HashSet<Register> Saved,
            HashSet<Register> Dirty, long Depth, bool Marked)>();
        pending.Push((0, [Register.RCX], [], [], [], 0, false));
        var seen = new HashSet<string>();
        var marks = false;
        var returns = false;
        var budget = StepBudget;

        while (pending.Count > 0)
        {
            var (index, raw, derived, saved, dirty, depth, marked) = pending.Pop();
            while (true)
            {
                if (--budget < 0 || index < 0 || index >= code.Count)
                    return false;
                var row = code[index];
                // A state already explored at this index ends the path, which stops loops and
                // repeated merges.
                if (!seen.Add($"{index}|{string.Join(",", raw.Order())}|{string.Join(",", derived.Order())}|" +
                              $"{string.Join(",", saved.Order())}|{string.Join(",", dirty.Order())}|{depth}|{marked}"))
                    break;
                if (row.IsInvalid || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None)
                    return false;

                var used = info.GetInfo(row);
                foreach (var memory in used.GetUsedMemory().Where(m => m.Access != OpAccess.NoMemAccess))
                {
                    // The slot itself is never dereferenced; only values computed from its address may index memory.
                    if (raw.Contains(memory.Base.GetFullRegister()) || raw.Contains(memory.Index.GetFullRegister()))
                        return false;
                    if (!Writes(memory.Access))
                        continue;
                    // The one published update is the locked write of the card; everything else stays on the stack.
                    if (row.HasLockPrefix)
                        marked = true;
                    else if (memory.Base != Register.RSP)
                        return false;
                }

                if (row.FlowControl == FlowControl.Return)
                {
                    // A path may return only with a plain near ret, the stack back at its entry
                    // depth, and every written nonvolatile popped.
                    if (row.Code != Code.Retnq || depth != 0 || dirty.Count != 0)
                        return false;
                    returns = true;
                    marks |= marked;
                    break;
                }

                // Trapping instructions end the path without counting as a return.
                if (row.FlowControl is FlowControl.Interrupt or FlowControl.Exception)
                    break;
                if (row.FlowControl is not (FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch))
                    return false;

                var reads = used.GetUsedRegisters().Where(r => Reads(r.Access)).Select(r => r.Register.GetFullRegister())
                    .ToHashSet();
                // Any instruction that reads the slot or a derived value taints every 64-bit
                // general or vector register it writes.
                var fromSlot = reads.Overlaps(raw) || reads.Overlaps(derived);
                if (row.Code == Code.Push_r64)
                {
                    saved.Add(row.Op0Register);
                    depth -= 8;
                }
                else if (row.Code == Code.Pop_r64)
                {
                    if (row.Op0Register == Register.RSP)
                        return false;
                    dirty.Remove(row.Op0Register);
                    raw.Remove(row.Op0Register);
                    derived.Remove(row.Op0Register);
                    depth += 8;
                }
                else if (row.Mnemonic is Mnemonic.Sub or Mnemonic.Add && row.Op0Kind == OpKind.Register &&
                         row.Op0Register == Register.RSP)
                {
                    // Only immediate adjustments keep Depth known; for example, sub rsp,28h lowers
                    // it by 40.
                    if (row.Op1Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64))
                        return false;
                    var amount = (long)row.GetImmediate(1);
                    depth += row.Mnemonic == Mnemonic.Add ? amount : -amount;
                }
                else
                {
                    // A full 64-bit copy of the slot address stays raw, so the copy may not be
                    // dereferenced either.
                    var copy = row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                               row.Op0Register.GetSize() == 8 && row.Op1Register.GetSize() == 8 && raw.Contains(row.Op1Register);
                    var shift = row.Mnemonic == Mnemonic.Shr && row.Op0Kind == OpKind.Register &&
                                row.Op1Kind == OpKind.Immediate8 && row.Immediate8 == CardIndexShift && fromSlot;
                    foreach (var written in used.GetUsedRegisters().Where(r => Writes(r.Access)))
                    {
                        var full = written.Register.GetFullRegister();
                        if (full == Register.RSP)
                            return false;
                        if (Nonvolatile.Contains(full))
                        {
                            if (!saved.Contains(full))
                                return false;
                            dirty.Add(full);
                        }

                        raw.Remove(full);
                        derived.Remove(full);
                        if (copy)
                            raw.Add(full);
                        else if (fromSlot && (full.IsGPR64() || full.IsZMM()))
                            derived.Add(full);
                    }

                    if (shift)
                        derived.Add(row.Op0Register.GetFullRegister());
                }

                if (row.FlowControl == FlowControl.UnconditionalBranch)
                {
                    if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out index))
                        return false;
                    continue;
                }

                if (row.FlowControl == FlowControl.ConditionalBranch)
                {
                    if (row.Op0Kind != OpKind.NearBranch64 || !positions.TryGetValue(row.NearBranchTarget, out var taken))
                        return false;
                    // The taken branch gets its own copies of the sets, so the fall-through path
                    // cannot change them.
                    pending.Push((taken, [.. raw], [.. derived], [.. saved], [.. dirty], depth, marked));
                }

                index++;
            }
        }

        // Passes when some path reached an acceptable return after a locked write; any path that
        // broke a rule has already returned false.
        return returns && marks;
    }

    /// <summary>
    /// The number of bytes from the start of its output buffer that the helper <paramref name="entry"/> writes on every
    /// normal return, or null if any path does something else with the buffer.
    /// </summary>
    internal static int? Match(InstructionList entry, Func<ulong, InstructionList?> read, Func<ulong, bool> barrier,
        Func<ulong, bool> noReturn, out string reason)
    {
        // reason names the last check reached; it ends as accepted or no-return only when the walk
        // completes.
        reason = "empty";
        if (entry.Count == 0)
            return null;
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < entry.Count; i++)
            positions.TryAdd(entry[i].IP, i);
        var info = new InstructionInfoFactory();
        // Per path: Aliases maps a register to a byte offset in the output (RCX at 0 on entry),
        // Written holds the output offsets stored so far, and Nested is the filling helper called
        // (0 if none).
        var pending = new Stack<(int Index, Dictionary<Register, long> Aliases, HashSet<int> Written, ulong Nested)>();
        pending.Push((0, new() { [Register.RCX] = 0 }, [], 0));
        var seen = new HashSet<string>();
        // extent and agreed take the byte count and nested callee from the first return; every
        // later return must match both.
        int? extent = null;
        ulong agreed = 0;
        var budget = StepBudget;
        reason = "shape";

        while (pending.Count > 0)
        {
            var (index, aliases, written, nested) = pending.Pop();
            while (true)
            {
                reason = "flow";
                if (--budget < 0 || index < 0 || index >= entry.Count)
                    return null;
                var row = entry[index];
                reason = $"shape@{row.IP:X}";
                if (!seen.Add($"{index}|{string.Join(",", aliases.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}"))}|" +
                              $"{string.Join(",", written.Order())}|{nested}"))
                    break;
                // Locked, repeated-string and segment-prefixed instructions are not summarised.
                if (row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix ||
                    row.SegmentPrefix != Register.None)
                    return null;

                if (row.FlowControl == FlowControl.Return)
                {
                    reason = $"return@{row.IP:X}";
                    // The returned RAX must point at the start of the output.
                    if (row.Code != Code.Retnq || !aliases.TryGetValue(Register.RAX, out var returned) || returned != 0)
                        return null;
                    var count = written.Count;
                    // Written bytes must form a prefix starting at 0. Writes to 0..7 and 16..23
                    // give a count of 16 but leave byte 8 unwritten, so the helper is rejected.
                    if (count == 0 || count > OutputLimit || Enumerable.Range(0, count).Any(b => !written.Contains(b)) ||
                        extent != null && (extent != count || agreed != nested))
                        return null;
                    extent = count;
                    agreed = nested;
                    break;
                }

                if (row.FlowControl is FlowControl.Interrupt or FlowControl.Exception)
                    break;

                if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return null;
                    var inside = positions.TryGetValue(row.NearBranchTarget, out var target);
                    // Leaving the list is allowed only toward a routine that does not return, so
                    // that edge adds no normal return.
                    if (!inside && !noReturn(row.NearBranchTarget))
                        return null;
                    if (row.FlowControl == FlowControl.UnconditionalBranch)
                    {
                        // A jump to such a routine ends the path, while a conditional one is
                        // followed only on its fall-through side.
                        if (!inside)
                            break;
                        index = target;
                        continue;
                    }

                    if (inside)
                        pending.Push((target, new(aliases), [.. written], nested));
                    index++;
                    continue;
                }

                if (row.FlowControl == FlowControl.Call)
                {
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return null;
                    var callee = row.NearBranchTarget;
                    reason = $"call@{row.IP:X}";
                    if (noReturn(callee))
                        break;
                    // The callee's use of an output pointer passed in RDX, R8 or R9 is not
                    // summarised, so such a call rejects.
                    if (Arguments.Skip(1).Any(aliases.ContainsKey))
                        return null;
                    if (barrier(callee))
                    {
                        // After a barrier call, only the volatile registers' aliases are
                        // forgotten; the written bytes are kept.
                        foreach (var register in Volatile)
                            aliases.Remove(register);
                        index++;
                        continue;
                    }

                    // The output is handed on whole to a helper that fills it and returns it.
                    if (nested != 0 || !aliases.TryGetValue(Register.RCX, out var at) || at != 0 ||
                        read(callee) is not { Count: > 0 } body)
                        return null;
                    // The nested body is tried first with NativeReturnWriteSummary, then with the
                    // straight-line summary; a result from 1 to 128 marks bytes 0 up to that count
                    // as written.
                    var filled = NativeReturnWriteSummary.Match(body, address => read(address)!) ??
                                 NativeStraightLineReturnWriteSummary.Match(body, barrier, out _);
                    if (filled is not (> 0 and <= OutputLimit))
                        return null;
                    written.UnionWith(Enumerable.Range(0, filled.Value));
                    foreach (var register in Volatile)
                        aliases.Remove(register);
                    // The nested helper returns its buffer, so RAX again aliases offset 0.
                    aliases[Register.RAX] = 0;
                    nested = callee;
                    index++;
                    continue;
                }

                // Everything else must fall through and pass Step.
                if (row.FlowControl != FlowControl.Next || !Step(row, info, aliases, written))
                    return null;
                index++;
            }
        }

        // A null result with reason no-return means no path reached a return.
        reason = extent == null ? "no-return" : "accepted";
        return extent;
    }

    // One straight instruction against the output aliases; false when it uses the output in a way not summarised.
    private static bool Step(Instruction row, InstructionInfoFactory info, Dictionary<Register, long> aliases, HashSet<int> written)
    {
        // A 64-bit register copy carries the source's alias, or clears the destination's alias
        // when the source holds no output pointer.
        if (row.Mnemonic == Mnemonic.Mov && row.OpCount == 2 && row.Op0Kind == OpKind.Register &&
            row.Op1Kind == OpKind.Register && row.Op0Register.GetSize() == 8 && row.Op1Register.GetSize() == 8)
        {
            if (aliases.TryGetValue(row.Op1Register, out var copied))
            {
                if (row.Op0Register == Register.RSP)
                    return false;
                aliases[row.Op0Register] = copied;
            }
            else
            {
                aliases.Remove(row.Op0Register);
            }

            return true;
        }

        // lea from an alias shifts its offset: with RCX at 0, lea rdx,[rcx+10h] makes RDX alias
        // offset 16; the result must lie between 0 and 128.
        if (row.Code == Code.Lea_r64_m && row.MemoryIndex == Register.None)
        {
            if (!aliases.TryGetValue(row.MemoryBase, out var from))
            {
                aliases.Remove(row.Op0Register);
                return true;
            }

            var offset = from + (long)row.MemoryDisplacement64;
            if (row.Op0Register == Register.RSP || offset is < 0 or > OutputLimit)
                return false;
            aliases[row.Op0Register] = offset;
            return true;
        }

        var used = info.GetInfo(row);
        // Rejects cases such as add rcx,8 or mov [rax],rcx, where an alias is read as a value
        // rather than used as an address.
        foreach (var register in used.GetUsedRegisters().Where(r => Reads(r.Access) && aliases.ContainsKey(r.Register.GetFullRegister())))
        {
            // An alias may only be read as the base of a plain memory operand.
            var full = register.Register.GetFullRegister();
            if (full != row.MemoryBase || row.MemoryIndex != Register.None ||
                row.Op0Kind != OpKind.Memory && row.Op1Kind != OpKind.Memory ||
                Enumerable.Range(0, row.OpCount).Any(op =>
                    row.GetOpKind(op) == OpKind.Register && row.GetOpRegister(op).GetFullRegister() == full))
                return false;
        }

        foreach (var memory in used.GetUsedMemory().Where(m => m.Access != OpAccess.NoMemAccess))
        {
            // An alias used as an index register cannot be bounded, so it rejects.
            if (memory.Index != Register.None && aliases.ContainsKey(memory.Index.GetFullRegister()))
                return false;
            if (!aliases.TryGetValue(memory.Base, out var anchor))
                continue;
            // Example: with RCX at 0, mov qword [rcx+8],rax covers bytes 8..15, which must end at
            // or before 128.
            var low = anchor + (long)memory.Displacement;
            var width = memory.MemorySize.GetSize();
            if (width <= 0 || low < 0 || low + width > OutputLimit)
                return false;
            // Reading output bytes that this path has not yet written rejects.
            if (Reads(memory.Access) && Enumerable.Range((int)low, width).Any(b => !written.Contains(b)))
                return false;
            if (Writes(memory.Access))
            {
                // Read-modify-write and conditional stores do not prove the bytes were written, so
                // only pure writes count.
                if (memory.Access != OpAccess.Write)
                    return false;
                written.UnionWith(Enumerable.Range((int)low, width));
            }
        }

        foreach (var register in used.GetUsedRegisters().Where(r => Writes(r.Access)))
        {
            var full = register.Register.GetFullRegister();
            // An alias register may be overwritten only by a full write of at least 32 bits, which
            // replaces the whole register; mov ecx,5 drops the alias, while mov cl,5 rejects.
            if (aliases.ContainsKey(full) && (register.Register.GetSize() < 4 || register.Access != OpAccess.Write))
                return false;
            aliases.Remove(full);
        }

        return true;
    }

    /// <summary>
    /// Conditional and read-write accesses count as writes here, and as reads in Reads.
    /// </summary>
    private static bool Writes(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    private static bool Reads(OpAccess access) =>
        access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
