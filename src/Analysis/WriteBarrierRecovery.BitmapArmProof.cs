/*
 * Proves that a run of x86-64 instructions ends in an atomic bit-set loop on one memory cell, and
 * returns that cell's address. CheckBitmapArm simulates the instructions before the loop over a
 * map from full registers to NativeValue facts: exact constant, upper bound, and cell base with
 * its bound. When the last five instructions are matched, the loop's address and the bit
 * register's bound are read from that map. The other methods feed regions to RemoveBitmapRegions:
 * a one-region wrapper, a deferral keyed by the graph, and a variant wrapped in dead-store passes
 * that retries each region alone when the joint attempt declines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    /// <summary>
    /// Proves the code between start and end ends in the atomic bit-set loop
    /// "mov rax, [cell]; mov rX, rax; bts rX, rBit; lock cmpxchg [cell], rX; jne back",
    /// that the bit number is at most 63 and that every instruction before it only
    /// moves, adds, masks or shifts known values in general registers. Prefetches must
    /// name the same cell. The cell's address is returned as the bitmap, and must match
    /// expectedBitmap when one is given.
    /// </summary>
    private static bool CheckBitmapArm(IReadOnlyList<Instruction> code, int start, int end,
        ulong? expectedBitmap, out ulong bitmap, IReadOnlyDictionary<Register, ulong>? seeds = null)
    {
        // Compares the full register, so any width of RAX to RBX or RBP to R15 is accepted. In
        // Iced's register order RSP sits between RBX and RBP, so the stack pointer is never
        // accepted.
        static bool GeneralRegister(Register sw) =>
            sw.GetFullRegister() is (>= Register.RAX and <= Register.RBX) or
                (>= Register.RBP and <= Register.R15);

        // bitmap stays zero on every false return but one: after a matched loop, a prefetch or
        // expectedBitmap mismatch returns false with bitmap already set.
        bitmap = 0;
        // Example: start 10 and end 15 hold only the five loop instructions, so the run is
        // rejected; end 16 is the smallest accepted.
        if (end - start < 6)
            return false; // need the exchange loop plus at least one instruction before it

        // Registers not in this state are unknown at the arm's entry.
        var state = new Dictionary<Register, NativeValue>();

        // Each seed becomes an exact fact, with constant and maximum both equal to the value. It
        // is keyed by the full register, so a seed given for EAX lands on RAX.
        if (seeds is not null)
            foreach (var seed in seeds)
                state[seed.Key.GetFullRegister()] = new(seed.Value, seed.Value, null, ulong.MaxValue);

        // Despite its name, this holds the address named by the first prefetch; later prefetches
        // and the exchanged cell must equal it.
        ulong? firstBit = null;
        for (var index = start; index < end; index++)
        {
            // The checks below run for every prefix instruction and for the load at end - 5; the
            // loop's other four instructions are rechecked by the scan inside the match.
            var instruction = code[index];

            // Only plain, contiguous instructions; the lock prefix belongs to the exchange alone.
            if (instruction.IsInvalid || instruction.HasRepPrefix || instruction.HasRepnePrefix ||
                instruction.SegmentPrefix != Register.None ||
                instruction.HasLockPrefix != (index == end - 2) ||
                index > start && code[index - 1].NextIP != instruction.IP)
                return false;

            // At end - 5 the remaining five instructions are matched as one unit and the method
            // returns either way, so the general handling below only ever sees the prefix.
            if (index == end - 5)
            {
                // The arm's last five: load the cell, copy it, set the bit, exchange, retry.
                var copy = code[index + 1];
                var setBit = code[index + 2];
                var interlocked = code[index + 3];
                var completion = code[index + 4];

                // The copy register must differ from RAX, from the cell's base and index, and from
                // the bit register, so bts cannot disturb the compared value, the address or the
                // bit. The bit register's tracked maximum must be at most 63. The exchange must
                // use exactly the load's base, index, scale and displacement, and jne must loop
                // back to the load.
                if (instruction.Code == Code.Mov_r64_rm64 &&
                    instruction.Op0Register == Register.RAX &&
                    instruction.Op1Kind == OpKind.Memory &&
                    instruction.MemorySize.GetSize() == 8 &&
                    ResolveMemoryAddress(instruction, out var markedCell, out _, false, ref state) &&
                    copy.Code == Code.Mov_r64_rm64 &&
                    copy.Op1Kind == OpKind.Register &&
                    copy.Op1Register == Register.RAX &&
                    GeneralRegister(copy.Op0Register) &&
                    copy.Op0Register != Register.RAX &&
                    copy.Op0Register != instruction.MemoryBase &&
                    copy.Op0Register != instruction.MemoryIndex &&
                    copy.Op0Register != setBit.Op1Register &&
                    setBit.Op1Register != Register.RAX &&
                    setBit.Mnemonic == Mnemonic.Bts &&
                    setBit.Op0Register == copy.Op0Register &&
                    setBit.Op1Kind == OpKind.Register &&
                    setBit.Op1Register.GetSize() == 8 &&
                    EmptyRegister(setBit.Op1Register, ref state).Maximum <= 0x3f &&
                    interlocked.Code == Code.Cmpxchg_rm64_r64 &&
                    interlocked.HasLockPrefix &&
                    interlocked.Op0Kind == OpKind.Memory &&
                    interlocked.Op1Register == copy.Op0Register &&
                    interlocked.MemoryBase == instruction.MemoryBase &&
                    interlocked.MemoryIndex == instruction.MemoryIndex &&
                    interlocked.MemoryIndexScale == instruction.MemoryIndexScale &&
                    interlocked.MemoryDisplacement64 == instruction.MemoryDisplacement64 &&
                    completion.Mnemonic == Mnemonic.Jne &&
                    completion.Op0Kind == OpKind.NearBranch64 &&
                    completion.NearBranchTarget == instruction.IP)
                {
                    // Rechecks validity, prefixes and contiguity for the four instructions after
                    // the load, since the outer loop stops at end - 5; lock is allowed only on end
                    // - 2.
                    for (var scan = index + 1; scan < end; scan++)
                    {
                        var move = code[scan];
                        if (!move.IsInvalid && move.HasLockPrefix == (scan == end - 2) &&
                            move.HasRepPrefix == false && move.HasRepnePrefix == false &&
                            move.SegmentPrefix == Register.None && code[scan - 1].NextIP == move.IP)
                            continue;
                        return false;
                    }

                    bitmap = markedCell;
                    // Example: a prefetch of 0x1000 followed by a loop on 0x1008 fails here. With
                    // no prefetch, firstBit is null and the check is skipped.
                    if (firstBit is { } firstValue && bitmap != firstValue)
                        return false;
                    // A null expectedBitmap accepts any cell.
                    return expectedBitmap is not { } expected || bitmap == expected;
                }

                return false;
            }

            // Nops leave the register state unchanged.
            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            if (instruction.Mnemonic == Mnemonic.Xor &&
                instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register &&
                instruction.Op0Register.GetSize() is 1 or 2 or 4 or 8 &&
                instruction.Op0Register == instruction.Op1Register)
            {
                // A full or 32-bit self-xor zeroes the register; a narrow one only lowers its value.
                var clearedRegister = instruction.Op0Register.GetFullRegister();
                // Example: if RAX was bounded by 0x1FF, xor al, al leaves no constant but keeps
                // the bound 0x1FF, since only the low byte is cleared.
                var previous = EmptyRegister(clearedRegister, ref state);
                state[clearedRegister] = instruction.Op0Register.GetSize() is 4 or 8
                    ? new(0, 0, null, ulong.MaxValue)
                    : new(null, previous.Maximum, null, ulong.MaxValue);
                continue;
            }

            if (instruction.Mnemonic == Mnemonic.Prefetchw)
            {
                // Every prefetch must name the same cell the exchange later writes.
                if (instruction.Op0Kind != OpKind.Memory ||
                    !ResolveMemoryAddress(instruction, out var prefetched, out _, false, ref state) ||
                    firstBit is { } earlier && earlier != prefetched)
                    return false;

                // Recorded so the next prefetch, and finally the exchanged cell, are compared
                // against it.
                firstBit = prefetched;
                continue;
            }

            // Any other instruction must write a 32- or 64-bit general register. Stores, calls,
            // branches, stack-pointer writes and 8- or 16-bit destinations end the proof.
            if (instruction.Op0Kind != OpKind.Register || !GeneralRegister(instruction.Op0Register) ||
                instruction.Op0Register.GetSize() is not (4 or 8))
                return false;

            var destination = instruction.Op0Register.GetFullRegister();
            NativeValue result;

            // mov copies the source register's fact, turns an immediate into an exact constant and
            // treats a memory load as fully unknown.
            if (instruction.Mnemonic == Mnemonic.Mov)
            {
                if (instruction.Op1Kind == OpKind.Register)
                    result = EmptyRegister(instruction.Op1Register, ref state);
                else if (instruction.Op1Kind is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
                    result = new(instruction.GetImmediate(1), instruction.GetImmediate(1), null, ulong.MaxValue);
                else
                    result = new(null, ulong.MaxValue, null, ulong.MaxValue);

                // Checked after the result is computed; source kinds other than register,
                // immediate or memory reject the run.
                if (instruction.Op1Kind is not (OpKind.Register or OpKind.Immediate32 or OpKind.Immediate64 or
                    OpKind.Immediate32to64 or OpKind.Memory))
                    return false;
            }
            else if (instruction.Mnemonic == Mnemonic.Lea)
            {
                // RIP-relative and known-base forms give an exact address. An indexed form keeps
                // only a cell base and its bound from ResolveMemoryAddress, and anything else is
                // unknown.
                if (instruction.IsIPRelativeMemoryOperand)
                    result = new(instruction.IPRelativeMemoryAddress, instruction.IPRelativeMemoryAddress, null, ulong.MaxValue);
                else if (instruction.MemoryIndex == Register.None &&
                         EmptyRegister(instruction.MemoryBase, ref state).Constant is { } baseAddress)
                    result = new(baseAddress + instruction.MemoryDisplacement64, baseAddress + instruction.MemoryDisplacement64, null, ulong.MaxValue);
                else if (instruction.MemoryIndex != Register.None &&
                         ResolveMemoryAddress(instruction, out var cellBase, out var cellMaximum, true, ref state))
                    result = new(null, ulong.MaxValue, cellBase, cellMaximum);
                else
                    result = new(null, ulong.MaxValue, null, ulong.MaxValue);
            }
            else if (instruction.Mnemonic == Mnemonic.Add &&
                     instruction.Op1Kind is OpKind.Register or OpKind.Immediate32 or OpKind.Immediate8to32 or
                         OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                // Adding a constant to a cell base moves the base and keeps its word bound, in
                // either operand order. Otherwise constants are summed and the maximum saturates.
                var left = EmptyRegister(destination, ref state);
                var right = instruction.Op1Kind != OpKind.Register
                    ? new NativeValue(instruction.GetImmediate(1), instruction.GetImmediate(1), null, ulong.MaxValue)
                    : EmptyRegister(instruction.Op1Register, ref state);

                if (left.CellBase is { } leftCell && right.Constant is { } rightOffset)
                    result = new(null, ulong.MaxValue, leftCell + rightOffset, left.CellWordMaximum);
                else if (left.Constant is { } leftOffset && right.CellBase is { } rightCell)
                    result = new(null, ulong.MaxValue, leftOffset + rightCell, right.CellWordMaximum);
                else
                {
                    // Example: a left maximum of 0xFFFFFFFFFFFFFFF0 and a right maximum of 0x20
                    // leave only 0xF of headroom, so the bound becomes ulong.MaxValue instead of
                    // wrapping to 0x10.
                    var maximum = ulong.MaxValue - left.Maximum < right.Maximum ? ulong.MaxValue : left.Maximum + right.Maximum;
                    ulong? sum = left.Constant is { } leftValue && right.Constant is { } rightValue ? leftValue + rightValue : null;
                    result = new(sum, maximum, null, ulong.MaxValue);
                }
            }
            else if (instruction.Mnemonic is Mnemonic.And or Mnemonic.Shr &&
                     (instruction.Op1Kind is OpKind.Immediate8 or OpKind.Immediate32 or OpKind.Immediate8to32 or
                          OpKind.Immediate8to64 or OpKind.Immediate32to64 ||
                      instruction.Mnemonic == Mnemonic.And && instruction.Op1Kind == OpKind.Register &&
                      EmptyRegister(instruction.Op1Register, ref state).Constant.HasValue))
            {
                var value = EmptyRegister(destination, ref state);
                var operand = instruction.Op1Kind != OpKind.Register
                    ? instruction.GetImmediate(1)
                    : EmptyRegister(instruction.Op1Register, ref state).Constant!.Value;

                // Shift counts at or beyond the destination width are rejected, so a 32-bit shr
                // accepts 0 to 31 and a 64-bit one 0 to 63.
                if (instruction.Mnemonic == Mnemonic.Shr && operand >= (ulong)(8 * instruction.Op0Register.GetSize()))
                    return false;

                // An unsigned and never exceeds either operand, so the bound is their minimum. A
                // value bounded by 0x3FF and masked with 0x3F is bounded by 0x3F, which is how a
                // bit number passes the limit of 63. A shift lowers the bound by the same count.
                var maximum = instruction.Mnemonic == Mnemonic.And ? Math.Min(value.Maximum, operand) : value.Maximum >> (int)operand;
                ulong? constant = value.Constant is { } known
                    ? instruction.Mnemonic == Mnemonic.And ? known & operand : known >> (int)operand
                    : null;
                result = new(constant, maximum, null, ulong.MaxValue);
            }
            else
                return false;

            // A 32-bit destination zero-extends into the full register.
            if (instruction.Op0Register.GetSize() == 4)
            {
                // Example: a constant 0x100000005 becomes 5, a maximum above uint.MaxValue is
                // clamped to it, and any cell base is dropped.
                ulong? small = result.Constant is { } wide ? (ulong)(uint)wide : null;
                result = new(small, Math.Min(result.Maximum, uint.MaxValue), null, ulong.MaxValue);
            }

            // Every accepted instruction overwrites its destination's fact, so later reads see the
            // newest value.
            state[destination] = result;
        }

        return false;
    }

    /// <summary>
    /// Runs the joint removal with a one-element list, so its declines and result are those of a
    /// batch of one.
    /// </summary>
    internal static bool RemoveBitmapRegion(ISILControlFlowGraph graph, BitmapRegion region, Action<string>? decline = null)
        => RemoveBitmapRegions(graph, [region], decline);

    internal static void DeferBitmapRegions(ISILControlFlowGraph graph, IReadOnlyList<BitmapRegion> regions)
    {
        // An empty list stores nothing; otherwise an array copy is handed to DeferredBitmapRegions
        // keyed by the graph.
        if (regions.Count != 0)
            DeferredBitmapRegions.GetValue(graph, _ => regions.ToArray());
    }

    internal static bool RemoveBitmapRegionsAfterDeadCaptures(ISILControlFlowGraph graph, IReadOnlyList<BitmapRegion> regions, Action<string>? decline = null)
    {
        if (regions.Count == 0)
            return false;

        // Snapshots each row with its opcode, so in-place opcode rewrites by the passes below
        // count as progress even when no region is removed.
        var before = graph.Instructions.Select(row => (row, row.OpCode)).ToArray();
        DeadCodeEliminator.RemoveDeadStores(graph);

        // The joint attempt declines as a whole if any region fails, so with several regions each
        // one is retried alone and any success counts.
        var removed = RemoveBitmapRegions(graph, regions, decline);
        if (!removed && regions.Count > 1)
            foreach (var region in regions)
                removed |= RemoveBitmapRegion(graph, region, decline);

        // A second dead-store pass runs only after a removal, when the inputs of the removed rows
        // may have lost their last readers.
        if (removed)
            DeadCodeEliminator.RemoveDeadStores(graph);

        // Only opcode changes on the snapshotted rows count here; a row dropped without its opcode
        // changing does not.
        return removed | before.Any(pair => pair.row.OpCode != pair.OpCode);
    }
}
