/*
 * Adds the missing four-byte write of a float register's upper lane when a movss stores its low
 * lane to an RSP-relative slot that the lifted rows treat as eight bytes. TryFindLoads works on
 * the native body. It checks that a four-byte read of slot+4 soon follows the store, and that on
 * every path into the store the register was last filled by a movss load from slot+4. Recover maps
 * those load addresses onto lifted rows, flags the lane loads, inserts the upper-lane store and
 * renumbers the rows. MatchesOwnedBody separately accepts a lifted body that is a prefix of an
 * owned body padded with single-byte NOPs. rows and addresses are parallel lists and must stay the
 * same length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.InstructionSets;

internal static class X86JoinedLaneStoreRecovery
{
    /// <summary>
    /// Accepts only if each lifted instruction is valid and equals the owned one at the same
    /// position, and the owned tail adds at most 15 one-byte NOPs, each starting where the previous
    /// instruction ends. For example, 10 lifted and 12 owned rows ending in two contiguous NOPs
    /// pass, while 26 owned rows fail. reason names the last check reached.
    /// </summary>
    internal static bool MatchesOwnedBody(IReadOnlyList<Instruction> lifted, IReadOnlyList<Instruction> owned, out string reason)
    {
        reason = "owned-prefix-mismatch";
        if (lifted.Count == 0 || owned.Count < lifted.Count || owned.Count - lifted.Count > 15)
            return false;
        for (var index = 0; index < lifted.Count; index++)
            if (!lifted[index].Equals(owned[index]) || lifted[index].IsInvalid)
                return false;
        reason = "owned-tail-not-padding";
        for (var index = lifted.Count; index < owned.Count; index++)
            if (owned[index].Code != Code.Nopd || owned[index].Length != 1 || owned[index - 1].NextIP != owned[index].IP)
                return false;
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Returns false without touching the lists when closedEntries is false or rows and addresses
    /// differ in length. Otherwise it returns true if at least one lane store was inserted.
    /// </summary>
    internal static bool Recover(IReadOnlyList<Instruction> body, List<Cpp2IL.Core.ISIL.Instruction> rows, List<ulong> addresses, bool closedEntries)
    {
        if (!closedEntries || rows.Count != addresses.Count)
            return false;
        var changed = false;
        foreach (var store in body.Where(n => n.Code == Code.Movss_xmmm32_xmm && n.Op0Kind == OpKind.Memory && n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None))
        {
            if (!TryFindLoads(body, store.IP, out var loads, out _))
                continue;
            var register = X86Utils.GetRegisterName(store.Op1Register);
            var stores = rows
                .Select((row, index) => (row, index))
                .Where(p => addresses[p.index] == store.IP && p.row.OpCode == OpCode.Move && p.row.Operands is [StackOffset slot, Cpp2IL.Core.ISIL.Register source] && slot.ValueSize == 8 && source.Name == register)
                .ToArray();
            // Exactly one lifted row at the store's address must move the same register into an
            // eight-byte stack slot. No match, or several, skips this store.
            if (stores is not [var typedStore])
                continue;
            var slot = (StackOffset)typedStore.row.Operands[0];
            // Skips the store when slot+4 would overflow int. It also skips it when a row at the
            // same address already writes slot+4, so running this again inserts no duplicate.
            if (slot.Offset > int.MaxValue - 4 || rows.Where((_, index) => addresses[index] == store.IP).Any(row => row.Destination is StackOffset next && next.Offset == slot.Offset + 4))
                continue;
            var lanes = new List<Cpp2IL.Core.ISIL.Instruction>();
            // Each native load must map to exactly one lifted move into the register name followed
            // by "_1". A single miss clears lanes, so the count check below rejects the store.
            foreach (var load in loads)
            {
                var candidate = rows.Where((_, index) => addresses[index] == load)
                    .Where(row => row.OpCode == OpCode.Move && row.Operands is [Cpp2IL.Core.ISIL.Register destination, Cpp2IL.Core.ISIL.MemoryOperand or StackOffset] && destination.Name == register + "_1")
                    .ToArray();
                if (candidate is not [var lane])
                {
                    lanes.Clear();
                    break;
                }
                lanes.Add(lane);
            }
            if (lanes.Count != loads.Count)
                continue;
            foreach (var lane in lanes)
                lane.PreservesReadTiming = true;
            // For a slot at offset 0x20, this inserts a four-byte store at 0x24 from lane 1,
            // placed right after the eight-byte store. The matching address is inserted at the
            // same index so both lists stay aligned.
            rows.Insert(typedStore.index + 1, new Cpp2IL.Core.ISIL.Instruction(0, OpCode.Move, new object[] { new StackOffset(slot.Offset + 4, 4), X86VectorLanes.Operand(register, 1) }) { Address = store.IP });
            addresses.Insert(typedStore.index + 1, store.IP);
            changed = true;
        }
        if (changed)
            for (var index = 0; index < rows.Count; index++)
                rows[index].Index = index;
        return changed;
    }

    internal static bool TryFindLoads(IReadOnlyList<Instruction> body, ulong address, out HashSet<ulong> loads, out string reason)
    {
        loads = [];
        reason = "native-layout";
        if (body.Count > 4096 || body.Count == 0)
            return false;
        // Rejects invalid instructions, duplicate addresses and gaps between instructions, so
        // position maps every address to exactly one index.
        var position = new Dictionary<ulong, int>();
        for (var index = 0; index < body.Count; index++)
            if (body[index].IsInvalid || !position.TryAdd(body[index].IP, index) || index > 0 && body[index - 1].NextIP != body[index].IP)
                return false;
        if (!position.TryGetValue(address, out var storeIndex))
            return false;
        var store = body[storeIndex];
        reason = "store-shape";
        if (store.Code != Code.Movss_xmmm32_xmm || store.Op0Kind != OpKind.Memory || store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None || !Ordinary(store))
            return false;
        reason = "upper-float-observation";
        var observed = false;
        var information = new InstructionInfoFactory();
        // Scans at most 24 instructions after the store. The scan stops at any branch or call, any
        // prefixed instruction, vzeroupper, any write to RSP and any memory write.
        for (var read = storeIndex + 1; read < body.Count && read <= storeIndex + 24; read++)
        {
            var usage = information.GetInfo(body[read]);
            if (body[read].FlowControl != FlowControl.Next || !Ordinary(body[read]) || body[read].Mnemonic == Mnemonic.Vzeroupper || usage.GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RSP && Writes(r.Access)) || usage.GetUsedMemory().Any(m => Writes(m.Access)))
                break;
            if (body[read].MemoryBase == Register.RSP && body[read].MemoryIndex == Register.None)
            {
                // The unsigned difference cast to long makes earlier addresses negative. A store
                // to [rsp+0x20] followed by cmp dword [rsp+0x24] gives offset 4, which counts as
                // an observation.
                var offset = (long)(body[read].MemoryDisplacement64 - store.MemoryDisplacement64);
                if (offset == 4 && body[read].MemorySize.GetSize() == 4 && body[read].Mnemonic is Mnemonic.Add or Mnemonic.Or or Mnemonic.Test or Mnemonic.Cmp)
                {
                    observed = true;
                    break;
                }
                // A read of another size that overlaps the eight bytes at offsets 0 to 7 ends the
                // scan without an observation.
                if (offset < 8 && offset + body[read].MemorySize.GetSize() > 0 && body[read].MemorySize.GetSize() != 4)
                    break;
            }
        }
        if (!observed)
            return false;
        var predecessors = Enumerable.Range(0, body.Count).Select(_ => new List<int>()).ToArray();
        reason = "indirect-control-flow";
        for (var index = 0; index < body.Count; index++)
        {
            if (body[index].FlowControl is FlowControl.IndirectBranch or FlowControl.Interrupt or FlowControl.Exception)
                return false;
            if (body[index].FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (body[index].Op0Kind != OpKind.NearBranch64)
                    return false;
                // A target outside the body adds no edge. A target inside the body's range that is
                // not an instruction start rejects the body.
                if (position.TryGetValue(body[index].NearBranchTarget, out var target))
                    predecessors[target].Add(index);
                else if (body[index].NearBranchTarget >= body[0].IP && body[index].NearBranchTarget < body[^1].NextIP)
                    return false;
            }
            // Calls fall through here, so a register written by a call is only a kill when the
            // call's own register info reports it.
            if (index + 1 < body.Count && body[index].FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall)
                predecessors[index + 1].Add(index);
        }
        var found = new HashSet<ulong>();
        var active = new HashSet<int>();
        var proven = new HashSet<int>();
        var budget = 128;
        var failure = "missing-load";
        // Searches backward. An index proves if it is the lane load into the store's source
        // register, or if it does not write that register and all its predecessors prove. Entry
        // points with no predecessors fail. active stops cycles and limits depth to 64, budget
        // limits the search to 128 visits, and only successes are cached.
        bool Proves(int index)
        {
            if (proven.Contains(index))
                return true;
            if (--budget < 0 || active.Count >= 64 || !active.Add(index))
                return false;
            var instruction = body[index];
            var loadsLane = instruction.Code is Code.VEX_Vmovss_xmm_m32 or Code.Movss_xmm_xmmm32
                && instruction.Op0Register == store.Op1Register
                && instruction.MemoryBase == Register.RSP && instruction.MemoryIndex == Register.None
                && instruction.MemoryDisplacement64 == store.MemoryDisplacement64 + 4;
            var kills = !loadsLane && information.GetInfo(instruction).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == store.Op1Register.GetFullRegister() && Writes(r.Access));
            var result = loadsLane || !kills && predecessors[index].Count > 0 && predecessors[index].All(Proves);
            if (loadsLane)
                found.Add(instruction.IP);
            else if (kills)
                failure = "store-kill";
            active.Remove(index);
            if (result)
                proven.Add(index);
            return result;
        }
        // Starts from the store's predecessors, so the store itself is never tested for a kill.
        if (predecessors[storeIndex].Count == 0 || !predecessors[storeIndex].All(Proves))
        {
            reason = failure;
            return false;
        }
        reason = "not-a-joined-load";
        // At least two distinct load addresses are needed, so a single straight-line load is
        // rejected.
        if (found.Count < 2)
            return false;
        loads = found;
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Counts conditional and read-modify writes as writes.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
    /// <summary>
    /// Rejects lock, rep, repne and segment prefixes and opmasks.
    /// </summary>
    private static bool Ordinary(Instruction row) => !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None && row.OpMask == Register.None;
}
