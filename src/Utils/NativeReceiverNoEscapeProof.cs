/*
 * Decides whether a native x64 PE function keeps the pointer it receives in RCX (its receiver)
 * inside the first extent bytes: the pointer may be used as an in-range memory base, copied,
 * compared or handed to accepted callees, and nothing else. TryProve finds the function's unwind
 * range, disassembles it and passes it to Prove. Prove walks every path while tracking which
 * registers hold the receiver plus a fixed offset. Direct calls that pass the receiver recurse
 * back into TryProve with a smaller extent and a depth limit. ZeroedBeforeFirstCall is an optional
 * pre-check, and on failure reason names the rule that rejected the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static class NativeReceiverNoEscapeProof
{
    /// <summary>
    /// Registers the Windows x64 calling convention lets a callee clobber; a callee summary that
    /// changes any of them fails, and after a recursively proven receiver call they all get an
    /// unusable offset.
    /// </summary>
    private static readonly HashSet<Register> Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];
    /// <summary>
    /// The four integer argument registers of the Windows x64 convention; which of them hold a
    /// receiver alias at a call decides how that call is checked.
    /// </summary>
    private static readonly HashSet<Register> Arguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Starts at depth zero with no ancestors. allowRootReturn lets the function return the
    /// receiver itself (offset 0) in RAX, and requireInitialization also demands
    /// ZeroedBeforeFirstCall.
    /// </summary>
    internal static bool TryProve(MethodAnalysisContext site, ulong target, int extent, out string reason, bool allowRootReturn = false, bool requireInitialization = false)
        => TryProve(site, target, extent, out reason, allowRootReturn, requireInitialization, 0, []);

    /// <summary>
    /// ancestors holds the targets on the current recursion chain, so a cycle is rejected instead
    /// of looped on, and depth &gt; 4 caps the chain at five levels.
    /// </summary>
    private static bool TryProve(MethodAnalysisContext site, ulong target, int extent, out string reason, bool allowRootReturn, bool requireInitialization, int depth, HashSet<ulong> ancestors)
    {
        reason = "receiver-owned-range";
        // Only 64-bit PE images with the x86 instruction set are handled. The unwind range must
        // begin exactly at target and span 1 to 4096 file-backed bytes, so the body can be copied
        // from the raw file.
        if (depth > 4 || !ancestors.Add(target)
            || site.AppContext.Binary is not LibCpp2IL.PE.PE binary || binary.is32Bit || site.AppContext.InstructionSet is not X86InstructionSet
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, target, out var s, out var e, requireHandlerFree: false) || s != target
            || e <= s || e - s > 4096
            || !binary.IsFileBackedData(s, (int)(e - s)) || !binary.TryMapVirtualAddressToRaw(s, out var raw))
            return false;
        var bytes = new byte[(int)(e - s)];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        var code = X86Utils.Disassemble(bytes, s);
        // The disassembly must end exactly at the range end, and the exceptional-entry table must
        // be readable with closed direct entries; Prove later rejects any nonempty entry list.
        if (code.Count == 0 || code[code.Count - 1].NextIP != e || !NativeExceptionalEntryProof.TryRead(binary, s, e, out var entries, out _)
            || !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, s, bytes.Length))
            return false;
        if (requireInitialization && !ZeroedBeforeFirstCall(code, extent))
        {
            reason = "receiver-initialization";
            return false;
        }

        // A callee is known when every method mapped to its address has a definition or is a
        // concrete generic instance, or when it is a result-only native helper. Unknown callees
        // are logged only while LayoutProbe is enabled.
        bool IsKnownCallee(ulong address)
        {
            var known = site.AppContext.MethodsByAddress.TryGetValue(address, out var callees)
                && callees.Count > 0 && callees.All(method => method.Definition != null || method is ConcreteGenericMethodAnalysisContext)
                || NativeCallUtils.IsResultOnlyNativeHelper(site, address);
            if (!known && LayoutProbe.Enabled)
            {
                BaseKeyFunctionAddresses keyFunctions = site.AppContext.GetOrCreateKeyFunctionAddresses();
                LayoutProbe.RecordNote("receiver-callee-abi", [site.FullName, address.ToString("X"), $"class={keyFunctions.il2cpp_runtime_class_init_actual:X}/{keyFunctions.il2cpp_runtime_class_init_export:X}"]);
            }
            return known;
        }

        // The receiver-call check needs the offset inside extent and shrinks the extent by it:
        // receiver+8 with extent 32 leaves 24 bytes for the callee. It lets the callee return its
        // receiver and passes a copy of ancestors, so sibling calls do not share chains.
        return Prove(code, extent, address =>
        {
            var candidate = new List<byte>();
            // Reads at most 768 bytes, stopping at an unmapped address or the file end and
            // guarding against address overflow; null only when not even the first byte maps.
            for (var i = 0; i < 768 && address <= ulong.MaxValue - (uint)i; i++)
            {
                if (!binary.TryMapVirtualAddressToRaw(address + (uint)i, out var rawAddress) || rawAddress < 0 || rawAddress >= binary.RawLength)
                    break;
                candidate.Add(binary.GetByteAtRawAddress((ulong)rawAddress));
            }
            return candidate.Count == 0 ? null : X86Utils.Disassemble(candidate.ToArray(), address);
        }, entries, out reason, IsKnownCallee, (address, offset) =>
            offset >= 0 && offset < extent && IsKnownCallee(address)
            && NativeReceiverNoEscapeProof.TryProve(site, address, extent - (int)offset, out _, true, false, depth + 1, [.. ancestors]),
            allowRootReturn);
    }

    /// <summary>
    /// Scans straight-line code up to the first call and reports whether every byte in [0, extent)
    /// of the RCX object was stored from a register zeroed by xor. Branches, returns, no call at
    /// all, or an extent outside 1..256 give false. Example: xor eax,eax; mov [rcx],rax; mov
    /// [rcx+8],rax; call with extent 16 marks bytes 0..15 and returns true.
    /// </summary>
    internal static bool ZeroedBeforeFirstCall(InstructionList code, int extent)
    {
        if (extent <= 0 || extent > 256)
            return false;
        var zeroed = new bool[extent];
        var known = new HashSet<Register>();
        var infos = new Iced.Intel.InstructionInfoFactory();
        Instruction info;
        using (var enumerator = code.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                info = enumerator.Current;
                if (info.FlowControl == FlowControl.Call)
                    return zeroed.All(v => v);
                if (info.FlowControl != FlowControl.Next)
                    return false;
                // A same-register xor of 32 bits or more zeroes the whole 64-bit register, so the
                // full register is recorded as known zero.
                if (info.Mnemonic is Mnemonic.Xor or Mnemonic.Xorps && info.Op0Kind == OpKind.Register && info.Op1Kind == OpKind.Register
                    && info.Op0Register == info.Op1Register && info.Op0Register.GetSize() >= 4)
                {
                    known.Add(info.Op0Register.GetFullRegister());
                    continue;
                }
                var usage = infos.GetInfo(ref info);
                foreach (var memory in usage.GetUsedMemory())
                {
                    // Only accesses with RCX as base matter; other bases are ignored.
                    if (memory.Base != Register.RCX)
                        continue;
                    // An RCX-based access must be a plain store of a known-zero register with no
                    // index, lying wholly in [0, extent); reading the object or storing anything
                    // else fails.
                    if (memory.Index != 0 || memory.Access != OpAccess.Write || info.Op0Kind != OpKind.Memory
                        || info.Op1Kind != OpKind.Register || !known.Contains(info.Op1Register.GetFullRegister())
                        || (long)memory.Displacement < 0 || memory.Displacement + (uint)memory.MemorySize.GetSize() > (uint)extent)
                        return false;
                    for (var offset = 0; offset < memory.MemorySize.GetSize(); offset++)
                        zeroed[(int)memory.Displacement + offset] = true;
                }
                // Writing RCX loses the receiver pointer and fails; any other written register is
                // no longer known zero.
                foreach (var register in usage.GetUsedRegisters())
                {
                    if (register.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadCondWrite or OpAccess.ReadWrite)
                    {
                        if (register.Register.GetFullRegister() == Register.RCX)
                            return false;
                        known.Remove(register.Register.GetFullRegister());
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Worklist analysis: each state maps registers to the receiver offset they hold, starting with
    /// RCX at 0. Paths run until return, int3 or failure, within 4096 dequeued states. It succeeds
    /// only if some path reaches a return and no path fails.
    /// </summary>
    internal static bool Prove(InstructionList code, int extent, Func<ulong, InstructionList?> read, IReadOnlyCollection<ulong> exceptionalEntries, out string reason, Func<ulong, bool>? ordinaryCall = null, Func<ulong, long, bool>? receiverCall = null, bool allowRootReturn = false)
    {
        reason = "receiver-range";
        // Rejects an extent outside 1..256, empty code, more than 512 instructions, or any
        // exceptional entry.
        if (extent <= 0 || extent > 256 || code.Count == 0 || code.Count > 512 || exceptionalEntries.Count != 0)
            return false;
        var instructions = code.ToDictionary(n => n.IP);
        // Every instruction must decode, carry no lock, rep, repne or segment prefix, and follow
        // the previous one directly, so IP lookups cover the whole body.
        for (var i = 0; i < code.Count; i++)
            if (code[i].IsInvalid || code[i].HasLockPrefix || code[i].HasRepPrefix || code[i].HasRepnePrefix || code[i].SegmentPrefix != Iced.Intel.Register.None || (i > 0 && code[i - 1].NextIP != code[i].IP))
                return false;
        var before = new Dictionary<ulong, Dictionary<Register, long>>();
        var pending = new Queue<(ulong Ip, Dictionary<Register, long> Aliases)>();
        pending.Enqueue((code[0].IP, new() { [Register.RCX] = 0 }));
        var infos = new Iced.Intel.InstructionInfoFactory();
        var budgetLeft = 4096; var reachesReturn = false; reason = "receiver-flow";
        while (pending.TryDequeue(out var state))
        {
            if (--budgetLeft < 0 || !instructions.TryGetValue(state.Ip, out var instruction))
                return false;
            var aliases = state.Aliases;
            // At a visited IP, a register with two different offsets fails. A state adding nothing
            // new is dropped, which ends loops. Otherwise the union is walked again, so a register
            // aliasing on either path counts as aliasing.
            if (before.TryGetValue(instruction.IP, out var existing))
            {
                foreach (var alias in aliases)
                    if (existing.TryGetValue(alias.Key, out var offset) && offset != alias.Value) return false;
                if (aliases.All(p => existing.TryGetValue(p.Key, out var value) && value == p.Value)) continue;
                aliases = new Dictionary<Register, long>(existing.Concat(aliases).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value));
            }
            before[instruction.IP] = new(aliases);
            // Each successor gets its own copy, so edits on one path do not leak into another.
            void Enqueue(ulong at) => pending.Enqueue((at, new Dictionary<Register, long>(aliases)));
            if (instruction.Code == Code.Retnq)
            {
                // Returning the receiver in RAX fails unless allowRootReturn is set and the offset
                // is 0; interior pointers are always rejected.
                if (aliases.TryGetValue(Register.RAX, out var ret) && (!allowRootReturn || ret != 0))
                {
                    reason = "receiver-return"; return false;
                }
                reachesReturn = true;
            }
            else if (instruction.Mnemonic == Mnemonic.Int3) continue;
            else if (instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                // Only direct near targets can be followed.
                if (instruction.Op0Kind != OpKind.NearBranch64) return false;
                Enqueue(instruction.NearBranchTarget);
                if (instruction.FlowControl == FlowControl.ConditionalBranch) Enqueue(instruction.NextIP);
            }
            else if (instruction.FlowControl == FlowControl.Call)
            {
                if (instruction.Op0Kind != OpKind.NearBranch64) return false;
                var passed = Arguments.Where(aliases.ContainsKey).ToHashSet();
                // A call that gets no alias while aliases live in other registers must pass
                // ordinaryCall; without that delegate it fails.
                if (passed.Count == 0 && aliases.Count != 0 && !(ordinaryCall?.Invoke(instruction.NearBranchTarget) ?? false))
                {
                    reason = "receiver-callee-abi"; return false;
                }
                // A call that passes the receiver is accepted in one of three ways: a card
                // barrier, a recursive proof, or an InputSafe summary that changes no volatile
                // register, after which the passed registers stop being aliases.
                if (passed.Count != 0)
                {
                    // If only RCX is passed and the target is a card barrier, R8 is then tracked
                    // with RCX's offset.
                    if (passed.SetEquals([Register.RCX]) && NativeConstructedReturnSummary.CardBarrier(instruction.NearBranchTarget, read))
                        aliases[Register.R8] = aliases[Register.RCX];
                    else if (passed.SetEquals([Register.RCX]) && receiverCall?.Invoke(instruction.NearBranchTarget, aliases[Register.RCX]) == true)
                    {
                        // long.MinValue makes any later memory use fail the bounds check, and a
                        // return in RAX fail because the offset is not 0.
                        foreach (var v in Volatile) aliases[v] = long.MinValue;
                        Enqueue(instruction.NextIP); continue;
                    }
                    else if (!NativeReturnWriteSummary.InputSafe(read, instruction.NearBranchTarget, passed, 0, [], out var changed, out var writes))
                    { reason = "receiver-callee"; return false; }
                    else if (!writes) continue;
                    else if (changed.Any(Volatile.Contains)) { reason = "receiver-callee-return"; return false; }
                    else foreach (var r in passed) aliases.Remove(r);
                }
                Enqueue(instruction.NextIP);
            }
            else if (instruction.FlowControl != FlowControl.Next) return false;
            else if (instruction.Mnemonic == Mnemonic.Mov && instruction.OpCount == 2 && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register
                && instruction.Op0Register.GetSize() == 8 && instruction.Op1Register.GetSize() == 8)
            {
                // A 64-bit register copy moves the alias: the destination takes the source's
                // offset, or stops being an alias when the source is not one.
                var known = aliases.TryGetValue(instruction.Op1Register, out var offset); aliases.Remove(instruction.Op0Register);
                if (known) aliases[instruction.Op0Register] = offset;
                Enqueue(instruction.NextIP);
            }
            else if (instruction.Code == Code.Lea_r64_m && aliases.TryGetValue(instruction.MemoryBase, out var offset))
            {
                // lea on an aliased base derives an interior pointer with no index, inside [0,
                // extent). Example: RCX at 0, lea rdx,[rcx+10h], extent 32 gives RDX offset 16.
                if (instruction.MemoryIndex != Register.None) return false;
                var result = offset + (long)instruction.MemoryDisplacement64;
                if (result < 0 || result >= extent) return false;
                aliases[instruction.Op0Register] = result;
                Enqueue(instruction.NextIP);
            }
            else if (instruction.Mnemonic is Mnemonic.Xor or Mnemonic.Xorps && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register
                && instruction.Op0Register == instruction.Op1Register && instruction.Op0Register.GetSize() >= 4)
            {
                // A zeroing xor replaces any alias the full register held.
                aliases.Remove(instruction.Op0Register.GetFullRegister());
                Enqueue(instruction.NextIP);
            }
            else
            {
                var usage = infos.GetInfo(ref instruction);
                // cmp and pop may read or overwrite alias registers without the value escaping, so
                // they skip the read checks below.
                var defines = instruction.Mnemonic is Mnemonic.Cmp or Mnemonic.Pop;
                var addressReads = new HashSet<Register>();
                // An alias used as an index fails, and one used as a base must keep the whole
                // access inside extent. Example: RCX at 8, mov eax,[rcx+4], extent 16 gives
                // position 12 and 4 bytes, and 12 <= 16 - 4 passes.
                foreach (var memory in usage.GetUsedMemory())
                    if (aliases.ContainsKey(memory.Index)) return false;
                    else if (aliases.TryGetValue(memory.Base, out var position))
                    {
                        addressReads.Add(memory.Base);
                        position += (long)memory.Displacement;
                        var access = memory.MemorySize.GetSize();
                        if (access <= 0 || position < 0 || position > extent - access) { reason = "receiver-access-bounds"; return false; }
                    }
                // Any other read of an alias register, such as storing, pushing or adding to it,
                // counts as escaping unless it was read only as a memory base.
                if (!defines && usage.GetUsedRegisters().Any(r => aliases.ContainsKey(r.Register.GetFullRegister()) && (r.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    && !addressReads.Contains(r.Register.GetFullRegister())))
                {
                    reason = "receiver-address-use"; return false;
                }
                // Explicit register operands are checked again through their per-operand access.
                for (var i = 0; i < instruction.OpCount; i++)
                    if (instruction.GetOpKind(i) == OpKind.Register && aliases.ContainsKey(instruction.GetOpRegister(i).GetFullRegister()))
                    {
                        var access = usage.GetOpAccess(i);
                        if (!defines && access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                        {
                            reason = "receiver-address-use"; return false;
                        }
                    }
                foreach (var register in usage.GetUsedRegisters())
                    if (register.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadCondWrite or OpAccess.ReadWrite)
                    {
                        // A partial 8- or 16-bit write or a read-modify-write of an alias would
                        // leave receiver bits behind and fails. A 32-bit write zero-extends, so it
                        // clears the alias.
                        if (aliases.ContainsKey(register.Register.GetFullRegister()) && (register.Register.GetSize() < 4 || register.Access != OpAccess.Write)) return false;
                        aliases.Remove(register.Register.GetFullRegister());
                    }
                Enqueue(instruction.NextIP);
            }
        }
        // An empty worklist means no path failed, but a proof still needs a path that reaches a
        // return.
        reason = reachesReturn ? "accepted" : "receiver-no-normal-return"; return reachesReturn;
    }
}
