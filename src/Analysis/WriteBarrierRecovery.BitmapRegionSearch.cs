/*
 * Finds and certifies IL2CPP's incremental write-barrier code in disassembled x86-64 methods.
 * ReadBitmapProof disassembles the barrier export once per binary and returns the incremental-flag
 * address and the bitmap value; a zero bitmap turns off certification. FindBitmapRegions looks for
 * an incremental-flag test followed by je, marks out the arm that the je skips, and requires that
 * arm to end in lock cmpxchg plus jne. CertifiedBitmapStoreSites applies the same arm check to
 * every cmpxchg/jne pair. Both checks go through BitmapArmWithSeeds, which can fall back on
 * constants proven over a predecessor graph that is built lazily and shared by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>Certifies IL2CPP's incremental card-marking barrier from the exact native patterns it emits.</summary>
public static partial class WriteBarrierRecovery
{
    /// <summary>
    /// The result is computed once per binary through BitmapProofs.GetValue. The static lambda uses
    /// only the binary it is passed. When no bitmap can be read, the result is new(0, 0), and its
    /// zero Bitmap makes CertifiedBitmapStoreSites return an empty set.
    /// </summary>
    private static BitmapProof ReadBitmapProof(MethodAnalysisContext method) => BitmapProofs.GetValue(method.AppContext.Binary, static binary =>
    {
        var exports = binary.GetExportedFunctions().ToArray();
        // A missing export gives a default pair whose Value is 0. In that case every distinct
        // exported address is handed to the reader instead of the single named one.
        var exact = exports.FirstOrDefault(e => e.Key == "il2cpp_gc_wbarrier_set_field").Value;
        return ReadExportBitmapFromAddresses(exact != 0 ? [exact] : exports.Select(e => e.Value).Distinct(),
            address =>
            {
                // An address that cannot supply 160 file-backed, raw-mappable bytes yields null
                // rather than a partial disassembly.
                if (!binary.IsFileBackedData(address, 160) || !binary.TryMapVirtualAddressToRaw(address, out var raw))
                    return null;
                var bytes = new byte[160];
                Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
                return X86Utils.Disassemble(bytes, address, false).ToArray();
            }) ?? new(0, 0);
    });

    /// <summary>
    /// Returns the IPs of lock cmpxchg instructions that are directly followed by jne and are
    /// certified as the end of a bitmap arm. The arm may start at any earlier conditional branch.
    /// </summary>
    internal static HashSet<ulong> CertifiedBitmapStoreSites(MethodAnalysisContext method, IReadOnlyList<Instruction> code,
        IReadOnlyCollection<ulong> entries)
    {
        var sites = new HashSet<ulong>();
        var proof = ReadBitmapProof(method);
        if (proof.Bitmap == 0)
            return sites;

        List<int>[]? predecessors = null;
        // i starts at 2 so that the cmpxchg at i - 1 and the first core candidate at i - 2 both
        // exist.
        for (var i = 2; i < code.Count; i++)
        {
            if (code[i].Mnemonic != Mnemonic.Jne || code[i - 1].Mnemonic != Mnemonic.Cmpxchg || !code[i - 1].HasLockPrefix)
                continue;

            // Searches backwards from the nearest conditional branch. The first branch whose arm
            // passes the bitmap check certifies the site, and the break stops further searching,
            // so each site is added at most once.
            for (var core = i - 2; core >= 0; core--)
            {
                if (code[core].FlowControl != FlowControl.ConditionalBranch || !BitmapArmWithSeeds(code, proof, entries, core, i + 1, ref predecessors))
                    continue;

                sites.Add(code[i - 1].IP);
                break;
            }
        }

        return sites;
    }

    internal static IEnumerable<BitmapRegion> FindBitmapRegions(IReadOnlyList<Instruction> code,
        BitmapProof proof,
        IReadOnlyCollection<ulong>? additionalEntries = null,
        bool sharedContinuations = false,
        bool duplicateReturnSuffixes = false,
        bool returnsVoid = false,
        bool frameReloads = false,
        Func<NativeHeapFrameAliasProof?>? frameAliases = null)
    {
        // Methods with no locked cmpxchg cannot end an arm, so the scan is skipped entirely.
        if (!code.Any(n => n.Mnemonic == Mnemonic.Cmpxchg && n.HasLockPrefix))
            yield break;

        List<int>[]? predecessors = null;
        // The bound leaves room for the test, the je and a minimal arm. A method with fewer than
        // eight instructions is never scanned.
        for (var i = 0; i < code.Count - 7; i++)
        {
            var incrementalAtStart = IsIncrementalTest(code[i], out var incrementalFlag) && incrementalFlag == proof.IncrementalFlag;
            // Second start form: cmp dword [rip+flag], r32. It counts only if the register is
            // proven to hold the constant 0 at this instruction, which makes it equivalent to
            // comparing the flag against an immediate 0.
            if (!incrementalAtStart
                && code[i]
                    is
                    {
                        Mnemonic: Mnemonic.Cmp,
                        IsIPRelativeMemoryOperand: true,
                        Op1Kind: OpKind.Register,
                        IsInvalid: false,
                        HasLockPrefix: false,
                        HasRepPrefix: false,
                        HasRepnePrefix: false,
                        SegmentPrefix: Register.None
                    } registerTest
                && registerTest.IPRelativeMemoryAddress == proof.IncrementalFlag
                && registerTest.MemorySize.GetSize() == 4
                && registerTest.Op1Register.GetSize() == 4)
            {
                predecessors ??= NativePredecessorsWithEntries(code, additionalEntries);
                incrementalAtStart = ProveNativeValue(code, predecessors, i, registerTest.Op1Register, proof.IncrementalFlag)
                    is { IsFlag: false, Constant: 0 };
            }

            // Third start form: test r32, r32 on a single register. It is accepted here
            // provisionally; later the register must be proven to hold the flag value.
            var fastBranch = code[i]
                is { Mnemonic: Mnemonic.Test, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register, Op0Register: var left } fast
                && left == fast.Op1Register
                && left.GetSize() == 4
                && !fast.IsInvalid
                && !fast.HasLockPrefix
                && !fast.HasRepPrefix
                && !fast.HasRepnePrefix
                && fast.SegmentPrefix == Register.None;

            if (!incrementalAtStart && !fastBranch)
                continue;

            // Steps over contiguous straight-line instructions that leave ZF untouched, so the je
            // still sees the flags set by the test at i.
            var branch = i + 1;
            while (branch < code.Count
                   && code[branch]
                       is { FlowControl: FlowControl.Next, RflagsModified: var flags, IsInvalid: false } flowControl
                   && (flags & RflagsBits.ZF) == 0
                   && !flowControl.HasLockPrefix
                   && !flowControl.HasRepPrefix
                   && !flowControl.HasRepnePrefix
                   && flowControl.SegmentPrefix == Register.None
                   && code[branch - 1].NextIP == code[branch].IP)
                branch++;

            // The region needs a direct je that falls immediately after the preceding instruction
            // with no gap.
            if (branch >= code.Count
                || code[branch]
                    is not
                    {
                        Mnemonic: Mnemonic.Je,
                        Op0Kind: OpKind.NearBranch64,
                        IsInvalid: false,
                        HasLockPrefix: false,
                        HasRepPrefix: false,
                        HasRepnePrefix: false,
                        SegmentPrefix: Register.None
                    }
                || code[branch - 1].NextIP != code[branch].IP)
                continue;

            // end stops at the je target or at the first instruction that is neither straight-line
            // nor a conditional branch. end then marks either the join point or an exit from the
            // arm.
            var end = branch + 1;
            while (end < code.Count && code[end].IP != code[branch].NearBranchTarget && code[end].FlowControl is FlowControl.Next or FlowControl.ConditionalBranch)
                end++;

            // In void methods the arm may end in its own copy of the return tail before the join.
            // The search looks up to 32 instructions ahead for the je target. A lock cmpxchg/jne
            // whose remaining tail matches the join's tail moves end to the join.
            if (returnsVoid)
            {
                var terminalEnd = branch + 1;
                while (terminalEnd < code.Count
                       && terminalEnd - branch <= 32
                       && code[terminalEnd].IP < code[branch].NearBranchTarget)
                    terminalEnd++;

                if (terminalEnd < code.Count
                    && terminalEnd - branch <= 32
                    && code[terminalEnd].IP == code[branch].NearBranchTarget)
                {
                    for (var candidate = branch + 2; candidate < terminalEnd; candidate++)
                    {
                        if (code[candidate - 1].Mnemonic != Mnemonic.Jne
                            || code[candidate - 2].Mnemonic != Mnemonic.Cmpxchg
                            || !code[candidate - 2].HasLockPrefix
                            || !IdenticalUnclobberedReturnTails(code, branch + 1, candidate, terminalEnd, additionalEntries))
                            continue;
                        // An extra entry point inside the arm means outside code can land mid-arm,
                        // so the tail match is not trusted.
                        if (additionalEntries != null
                            && additionalEntries.Any(entry => entry >= code[branch + 1].IP && entry < code[terminalEnd].IP))
                            continue;
                        end = terminalEnd;
                        break;
                    }
                }
            }

            // True when the arm did not fall back into the je target within the scanned range.
            var explicitLateSuffix = end >= code.Count || code[end].IP != code[branch].NearBranchTarget;

            // The arm ends in int3 and its return suffix is duplicated later. The code needs the
            // je target somewhere after end, plus a cmpxchg/jne that passes both the plain bitmap
            // check and the suffix proof. It yields at most one region, then moves to the next i
            // whether or not one was found.
            if (duplicateReturnSuffixes && explicitLateSuffix && end < code.Count
                && code[end].Code == Code.Int3)
            {
                var suffixBranch = -1;
                for (var candidate = end + 1; candidate < code.Count; candidate++)
                {
                    if (code[candidate].IP != code[branch].NearBranchTarget)
                        continue;
                    suffixBranch = candidate;
                    break;
                }

                if (suffixBranch < 0)
                    continue;

                // Starting at branch + 6 requires at least five instructions between the je and
                // the cmpxchg.
                for (var candidate = branch + 6; candidate < end; candidate++)
                {
                    if (code[candidate].Mnemonic != Mnemonic.Jne
                        || code[candidate - 1].Mnemonic != Mnemonic.Cmpxchg
                        || !code[candidate - 1].HasLockPrefix
                        || !CheckBitmapArm(code, branch + 1, candidate + 1, proof.Bitmap, out _)
                        || !NativePrivateArmSuffixProof.Check(code, i, branch, candidate + 1, end, suffixBranch))
                        continue;
                    yield return new(code[i].IP, code[branch].IP, code[end].NextIP, true, code[branch].NearBranchTarget, true, true, false, null, false);
                    break;
                }

                continue;
            }

            // An arm that rejoins the je target is limited to 32 instructions. For example, with
            // branch = 10 and end = 50 the region is rejected.
            if (!explicitLateSuffix && end - branch > 32)
                continue;

            ulong dominator;
            if (explicitLateSuffix)
            {
                // A late suffix is accepted only when continuations may be shared and the je
                // target lies inside this method's code.
                if (!sharedContinuations || !code.Any(n => n.IP == code[branch].NearBranchTarget))
                    continue;

                // Rescans for the arm's first non-straight-line instruction, which must be a
                // contiguous jmp back to the je target. The instruction after that jmp becomes the
                // dominator.
                end = branch + 1;
                while (end < code.Count && code[end].FlowControl is FlowControl.Next or FlowControl.ConditionalBranch)
                    end++;

                if (end >= code.Count
                    || code[end]
                        is not
                        {
                            Mnemonic: Mnemonic.Jmp,
                            Op0Kind: OpKind.NearBranch64,
                            IsInvalid: false,
                            HasLockPrefix: false,
                            HasRepPrefix: false,
                            HasRepnePrefix: false,
                            SegmentPrefix: Register.None
                        }
                    || code[end].NearBranchTarget != code[branch].NearBranchTarget
                    || code[end - 1].NextIP != code[end].IP)
                    continue;

                dominator = code[end].NextIP;
            }
            else
                dominator = code[end].IP;

            // Walks back over trailing reloads of the incremental flag, but not below branch + 6.
            // For example, with branch = 10 and end = 20, core stops at 16 at the lowest.
            var core = end;
            while (core > branch + 6 && IsFlagLoad(code[core - 1], proof.IncrementalFlag))
                core--;

            var permutedLateRestore = false;
            // If the instruction before core is not the jne, a void method may have placed its
            // return tail after the cmpxchg. The same tail matching used above then relocates core
            // to just after that jne.
            if (returnsVoid && core > branch && code[core - 1].Mnemonic != Mnemonic.Jne)
            {
                for (var candidate = branch + 2; candidate < end; candidate++)
                {
                    if (code[candidate - 1].Mnemonic != Mnemonic.Jne
                        || code[candidate - 2].Mnemonic != Mnemonic.Cmpxchg
                        || !code[candidate - 2].HasLockPrefix
                        || !IdenticalUnclobberedReturnTails(code, branch + 1, candidate, end, additionalEntries))
                        continue;
                    if (additionalEntries != null
                        && additionalEntries.Any(entry => entry >= code[branch + 1].IP && entry < code[end].IP))
                        continue;
                    core = candidate;
                    permutedLateRestore = true;
                    break;
                }
            }

            IReadOnlyList<NativeFrameRegisterSnapshots.Restore>? restores = null;
            var restoresInherited = false;
            // Frame reloads that sit between the jne and the join must be proven to restore saved
            // registers. The code first tries without aliases. It then tries the lazily produced
            // frame aliases, and in that case marks the restores as inherited.
            if (frameReloads && !explicitLateSuffix && !permutedLateRestore && code[core - 1].Mnemonic != Mnemonic.Jne)
            {
                for (var candidate = branch + 2; candidate < core; candidate++)
                {
                    if (code[candidate - 1].Mnemonic != Mnemonic.Jne
                        || code[candidate - 2].Mnemonic != Mnemonic.Cmpxchg
                        || !code[candidate - 2].HasLockPrefix
                        || !BitmapArmWithSeeds(code, proof, additionalEntries, branch, candidate, ref predecessors))
                        continue;

                    restores = NativeFrameRegisterSnapshots.Prove(code, branch, candidate, end, additionalEntries, true, null, null, false);
                    if (restores == null)
                    {
                        var aliases = frameAliases?.Invoke();
                        if (aliases != null)
                        {
                            restores = NativeFrameRegisterSnapshots.Prove(code, branch, candidate, end, additionalEntries, true, null, aliases, true);
                            restoresInherited = restores != null;
                        }
                    }

                    if (restores == null)
                        continue;

                    core = candidate;
                    break;
                }
            }

            // Every accepted arm must span at least six instructions from the je and must end with
            // lock cmpxchg immediately followed by jne.
            if (core - branch < 6 || code[core - 1].Mnemonic != Mnemonic.Jne || code[core - 2].Mnemonic != Mnemonic.Cmpxchg || !code[core - 2].HasLockPrefix)
                continue;

            // This check runs only for the test r32, r32 start, and it confirms the tested
            // register was loaded from the incremental flag.
            if (!incrementalAtStart)
            {
                predecessors ??= NativePredecessorsWithEntries(code, additionalEntries);
                if (ProveNativeValue(code, predecessors, i, code[i].Op0Register, proof.IncrementalFlag) is not { IsFlag: true })
                    continue;
            }

            if (!BitmapArmWithSeeds(code, proof, additionalEntries, branch, core, ref predecessors))
                continue;

            // The third argument is the dominator address. The fourth is false only for a plain
            // rejoining arm without restores that matches the legacy schedule.
            yield return new(code[i].IP,
                code[branch].IP,
                dominator,
                explicitLateSuffix || restores != null || !WasLegacyBitmapSchedule(code, i, branch),
                explicitLateSuffix ? code[branch].NearBranchTarget : 0,
                false,
                explicitLateSuffix || restores != null,
                permutedLateRestore,
                restores,
                restoresInherited);
        }
    }

    /// <summary>
    /// Runs the plain arm check first. If that fails, it retries with constant register values
    /// proven at the first arm instruction. The predecessor graph is built on first need and reused
    /// through the ref parameter.
    /// </summary>
    private static bool BitmapArmWithSeeds(IReadOnlyList<Instruction> code, BitmapProof proof,
        IReadOnlyCollection<ulong>? additionalEntries, int branch, int coreEnd, ref List<int>[]? predecessors)
    {
        if (CheckBitmapArm(code, branch + 1, coreEnd, proof.Bitmap, out _))
            return true;

        // Seeds need the instruction three before the cmpxchg, so arms of four or fewer
        // instructions fail here.
        if (coreEnd - branch <= 5)
            return false;
        var slot = code[coreEnd - 5].MemoryBase;

        // Candidate registers are the register sources of add and and, the bases of lea, and the
        // memory base three before the cmpxchg. RIP and None are dropped, and each register is
        // widened to its full size so that 32-bit and 64-bit uses share one seed.
        var armRegisters = code.Skip(branch + 1).Take(coreEnd - branch - 1)
            .Where(n => n.Mnemonic is Mnemonic.Add or Mnemonic.And && n.Op1Kind == OpKind.Register)
            .Select(n => n.Op1Register)
            .Concat(code.Skip(branch + 1).Take(coreEnd - branch - 1).Where(n => n.Mnemonic == Mnemonic.Lea).Select(n => n.MemoryBase))
            .Append(slot)
            .Where(r => r != Register.None && r != Register.RIP)
            .Select(r => r.GetFullRegister())
            .Distinct();
        var seeds = new Dictionary<Register, ulong>();
        foreach (var register in armRegisters)
        {
            if (predecessors == null)
                predecessors = NativePredecessorsWithEntries(code, additionalEntries);
            var value = ProveNativeValue(code, predecessors, branch + 1, register, proof.IncrementalFlag);
            if (value is { IsFlag: false })
                seeds[register] = value.Value.Constant;
        }

        // Fails when no register was proven constant, because a seedless retry would repeat the
        // failed plain check.
        return seeds.Count != 0 && CheckBitmapArm(code, branch + 1, coreEnd, proof.Bitmap, out _, seeds);
    }

    /// <summary>
    /// Matches mov r32, dword [rip+flag] with no prefixes, which reloads the incremental flag into
    /// a register.
    /// </summary>
    private static bool IsFlagLoad(Instruction n, ulong flag) => n.Code == Code.Mov_r32_rm32
        && n.Op1Kind == OpKind.Memory
        && n.IsIPRelativeMemoryOperand
        && n.IPRelativeMemoryAddress == flag
        && !n.IsInvalid
        && !n.HasLockPrefix
        && !n.HasRepPrefix
        && !n.HasRepnePrefix
        && n.SegmentPrefix == Register.None;

    private static List<int>[] NativePredecessors(IReadOnlyList<Instruction> code) => NativePredecessorsWithEntries(code, null);

    /// <summary>
    /// Builds per-instruction predecessor index lists. These include direct branch edges to targets
    /// inside the code, fall-through edges, and an edge from every indirect branch to every
    /// instruction. Edges from instructions unreachable from the entries are then removed, and each
    /// entry gets a -1 marker. Instruction IPs must be unique, because ToDictionary throws on a
    /// duplicate.
    /// </summary>
    private static List<int>[] NativePredecessorsWithEntries(IReadOnlyList<Instruction> code,
        IReadOnlyCollection<ulong>? additionalEntries)
    {
        var predecessors = Enumerable.Range(0, code.Count).Select(_ => new List<int>()).ToArray();
        var addresses = code.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
        for (var i = 0; i < code.Count; i++)
        {
            var n = code[i];
            // An indirect jump may land anywhere, so it becomes a predecessor of every
            // instruction, including itself.
            if (n.FlowControl == FlowControl.IndirectBranch)
                foreach (var list in predecessors)
                    list.Add(i);
            else if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch
                     && n.Op0Kind == OpKind.NearBranch64
                     && addresses.TryGetValue(n.NearBranchTarget, out var target))
                predecessors[target].Add(i);

            // Calls and conditional branches fall through to the next instruction. Jumps, indirect
            // branches, returns and exceptions do not.
            if (n.FlowControl is not (FlowControl.UnconditionalBranch or FlowControl.IndirectBranch or FlowControl.Return or FlowControl.Exception) && i + 1 < code.Count)
                predecessors[i + 1].Add(i);
        }

        // Index 0 is always an entry when code is non-empty. Additional entry addresses that match
        // no instruction are ignored.
        var entries = new HashSet<int>();
        if (code.Count != 0)
            entries.Add(0);
        if (additionalEntries != null)
            foreach (var entry in additionalEntries)
            {
                if (addresses.TryGetValue(entry, out var index))
                    entries.Add(index);
            }

        var successors = Enumerable.Range(0, code.Count).Select(_ => new List<int>()).ToArray();
        for (var i = 0; i < code.Count; i++)
            foreach (var p in predecessors[i])
                successors[p].Add(i);
        var reachable = new HashSet<int>();
        // A depth-first walk over the successor lists, derived from the predecessors, marks every
        // index reachable from an entry.
        var pending = new Stack<int>(entries);
        while (pending.Count != 0)
        {
            var i = pending.Pop();
            if (reachable.Add(i))
                foreach (var successor in successors[i])
                    pending.Push(successor);
        }
        foreach (var incoming in predecessors)
            incoming.RemoveAll(i => !reachable.Contains(i));
        // The -1 marker records that control may arrive from outside the listed code at this
        // index.
        foreach (var entry in entries)
            predecessors[entry].Add(-1);
        return predecessors;
    }

    /// <summary>
    /// flag is assigned before the pattern is checked, so it carries an address even when the
    /// result is false. Callers read it only after a true result.
    /// </summary>
    private static bool IsIncrementalTest(Instruction n, out ulong flag)
    {
        flag = n.IPRelativeMemoryAddress;
        return n.Mnemonic == Mnemonic.Cmp
               && n.IsIPRelativeMemoryOperand
               && n.MemorySize.GetSize() == 4
               && n.Op1Kind == OpKind.Immediate8to32
               && n.Immediate8to32 == 0
               && !n.HasLockPrefix
               && !n.HasRepPrefix
               && !n.HasRepnePrefix
               && n.SegmentPrefix == Register.None;
    }
}
