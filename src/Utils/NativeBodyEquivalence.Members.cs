/*
 * Recognises, in a decoded x64 body, the lazy metadata guard that loads a byte flag into a
 * register, tests it, calls an initialisation helper on a slot when it is clear, sets the flag and
 * then reads the slot, and collects the addresses of the flag's load and store. Supporting
 * analyses walk the instruction list as a graph, resolving branch targets by IP, to prove that a
 * register is dead, that a vector register's upper lanes are never read, or that a byte register
 * holds one at a point. Each walk is bounded by a window or a step budget and answers false when
 * it runs out or meets flow it cannot follow. Calls the caller proves never return end a path
 * instead of continuing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static partial class NativeBodyEquivalence
{
    /// <summary>
    /// Conditional writes and read-writes count as definitions too, so any instruction that may
    /// change the register ends a backward search.
    /// </summary>
    private static bool WritesAccess(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// The integer registers the Windows x64 calling convention lets a callee change.
    /// </summary>
    private static bool IsVolatileRegister(Register full) =>
        full is Register.RAX or Register.RCX or Register.RDX or Register.R8 or Register.R9 or Register.R10 or Register.R11;

    /// <summary>
    /// The metadata guards of <paramref name="flag"/> that read the flag into a register first
    /// (<c>movzx r32, byte [flag]; test r8, r8; jne join; lea rcx, [slot]; call helper; mov byte [flag], 1|r8; join: ...;
    /// mov r64, [slot]</c>). Returns the flag's load and store of each such guard, or null when none matches (or none
    /// holds <paramref name="reference"/>, when given).
    /// </summary>
    private static List<ulong>? TryGetRegisterGuardFamily(
        List<Instruction> body,
        ulong helper,
        ulong flag,
        ulong slot,
        ulong reference,
        Func<ulong, bool>? provenNoReturnCall)
    {
        // Filled with one pair, load then store, for each matching guard of the flag.
        var references = new List<ulong>();
        var factory = new InstructionInfoFactory();
        // A guard needs at least six instructions from its load onward, so later starts are not
        // tried.
        for (var i = 0; i + 5 < body.Count; i++)
        {
            var load = body[i];
            // A candidate starts only at movzx r32, byte [rip+flag] with no segment prefix; the
            // address is compared after RIP resolution.
            if (load.Code != Code.Movzx_r32_rm8 || !load.IsIPRelativeMemoryOperand ||
                load.SegmentPrefix != Register.None || load.IPRelativeMemoryAddress != flag)
                continue;

            // For example, movzx eax gives RAX, against which the following instructions are
            // checked.
            var loaded = load.Op0Register.GetFullRegister();
            var test = i + 1;
            // Up to 16 interleaved instructions may sit before the test, as long as none reads or
            // writes the loaded register.
            while (test < body.Count && test - i <= 16 && IsScheduledGuardInstruction(body[test], factory) &&
                   !factory.GetInfo(body[test]).GetUsedRegisters().Any(u => u.Register.GetFullRegister() == loaded))
                test++;
            if (test + 4 >= body.Count)
                continue;
            var compare = body[test];
            // The test must be on the loaded register or a sub-register, as test r,r or cmp r,0.
            // High-byte registers hold bits 8 to 15, not the loaded byte: after movzx eax, test
            // al,al matches but test ah,ah does not.
            var testsLoaded = compare.Op0Kind == OpKind.Register && compare.Op0Register.GetFullRegister() == loaded &&
                              compare.Op0Register is not (>= Register.AH and <= Register.BH) &&
                              (compare.Mnemonic == Mnemonic.Test && compare.Op1Kind == OpKind.Register &&
                               compare.Op1Register == compare.Op0Register ||
                               compare.Mnemonic == Mnemonic.Cmp && compare.Op1Kind.IsImmediateOperand() &&
                               compare.GetImmediate(1) == 0);
            if (!testsLoaded)
                continue;

            // More interleaved instructions, up to 16, may lie between the test and the jne that
            // skips the initialisation when the flag is set.
            var junction = test + 1;
            while (junction < body.Count && junction - test <= 16 && IsScheduledGuardInstruction(body[junction], factory))
                junction++;
            if (junction + 3 >= body.Count || body[junction].Mnemonic != Mnemonic.Jne)
                continue;

            // The fall-through path must pass the slot's address in RCX, the first argument,
            // straight to the helper.
            var lea = body[junction + 1];
            var call = body[junction + 2];
            if (lea.Code != Code.Lea_r64_m || lea.Op0Register != Register.RCX || !lea.IsIPRelativeMemoryOperand ||
                lea.IPRelativeMemoryAddress != slot || call.Code != Code.Call_rel32_64 || call.NearBranchTarget != helper)
                continue;

            var restore = junction + 3;
            while (restore < body.Count && IsGuardPublicationIdentity(body[restore]))
                restore++;
            if (restore >= body.Count)
                continue;
            // The flag store must come right after the identity instructions that follow the call,
            // and must write a proven constant one.
            var store = body[restore];
            if (!store.IsIPRelativeMemoryOperand || store.SegmentPrefix != Register.None ||
                store.IPRelativeMemoryAddress != flag || !IsConstantOneStore(body, restore, true, provenNoReturnCall))
                continue;

            // Up to 16 movss register moves lying before the jne target may follow the store; when
            // any exist, they must be proven to be restores. The jne must land exactly after them.
            var join = restore + 1;
            while (join < body.Count && join - (restore + 1) < 16 &&
                   body[join].IP < body[junction].NearBranchTarget &&
                   body[join].Code == Code.Movss_xmm_xmmm32)
                join++;
            if (join >= body.Count || body[junction].NearBranchTarget != body[join].IP ||
                join != restore + 1 && !ProveGuardRestores(body, test, restore + 1, join, provenNoReturnCall))
                continue;

            // The join is kept because the loop below moves past the computations done there.
            var actualJoin = join;
            var defined = new HashSet<Register>();
            while (join < body.Count && IsGuardJoinComputation(body[join], flag, slot, defined, factory))
                join++;
            if (join >= body.Count)
                continue;
            // The guard must end by reading the slot the helper was given.
            var slotLoad = body[join];
            if (slotLoad.Code != Code.Mov_r64_rm64 || !slotLoad.IsIPRelativeMemoryOperand ||
                slotLoad.IPRelativeMemoryAddress != slot || slotLoad.SegmentPrefix != Register.None)
                continue;

            // Any other branch landing strictly between the load and the slot read could enter the
            // guard halfway, so it rejects the match; branches to the load or the slot read
            // themselves are allowed.
            var entered = body.Any(instruction =>
                instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                instruction.IP != body[junction].IP &&
                instruction.NearBranchTarget > load.IP && instruction.NearBranchTarget < slotLoad.IP);
            // The flags set by the test and the loaded register must not be read after the join.
            if (entered || !FlagsAreDeadAtJoin(body, actualJoin) || !RegisterDeadAt(body, actualJoin, loaded, factory))
                continue;

            references.Add(load.IP);
            references.Add(store.IP);
        }

        // A reference of 0 accepts any match; otherwise the reference must be one of the collected
        // load or store addresses.
        return references.Count == 0 || reference != 0 && !references.Contains(reference) ? null : references;
    }

    /// <summary>
    /// Sign-extended immediates count as well, so cmp r,0 and mov r,1 match in every encoding.
    /// </summary>
    private static bool IsImmediateOperand(this OpKind kind) => kind is OpKind.Immediate8 or OpKind.Immediate16 or
        OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or
        OpKind.Immediate8to64 or OpKind.Immediate32to64;

    /// <summary>The register's value is not read on the straight path from <paramref name="start"/> before being replaced.</summary>
    private static bool RegisterDeadAt(List<Instruction> body, int start, Register full, InstructionInfoFactory factory)
    {
        // Only the straight path is followed, for at most 64 instructions.
        for (var index = start; index < body.Count && index - start < 64; index++)
        {
            var instruction = body[index];
            var used = factory.GetInfo(instruction).GetUsedRegisters().Where(u => u.Register.GetFullRegister() == full).ToArray();
            // Any read, even a conditional one, keeps the register live.
            if (used.Any(u => u.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                return false;
            // Only writes of 32 bits or more replace the whole 64-bit register, since narrower
            // writes keep its upper bits: mov eax,... kills RAX, mov al,... does not.
            if (used.Any(u => u.Access == OpAccess.Write && u.Register.GetSize() >= 4))
                return true;
            // At a call the answer is whether the register is volatile, with no further scanning.
            if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                return IsVolatileRegister(full);
            // Jumps and returns end the straight path, leaving the register's death unproven.
            if (instruction.FlowControl != FlowControl.Next)
                return false;
        }

        // Running out of the window without a replacing write proves nothing.
        return false;
    }

    /// <summary>
    /// Whether the lanes of <paramref name="register"/> above its low single are dead from <paramref name="start"/>: every
    /// path replaces the whole register, or ends in a proven no-return call or a trap, before anything reads those lanes.
    /// Scalar single operations read only the low lane and carry the upper lanes along; returning or leaving the body
    /// hands the (callee-saved) register to the caller, which reads all of it.
    /// </summary>
    private static bool UpperLanesAreDead(
        List<Instruction> body,
        int start,
        Register register,
        Func<ulong, bool>? provenNoReturnCall)
    {
        // TryAdd keeps the first index when two instructions share an IP.
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < body.Count; i++)
            index.TryAdd(body[i].IP, i);
        var factory = new InstructionInfoFactory();
        var full = register.GetFullRegister();
        var seen = new HashSet<int>();
        var work = new Stack<int>();
        work.Push(start);
        // Every pop costs one step, revisits included, with at least 256 steps even for short
        // bodies.
        var budget = Math.Max(256, body.Count * 2);
        while (work.Count > 0)
        {
            var at = work.Pop();
            if (at >= body.Count || --budget < 0)
                return false;
            // A point already visited was already judged on its first visit.
            if (!seen.Add(at))
                continue;

            var instruction = body[at];
            var uses = factory.GetInfo(instruction).GetUsedRegisters().Where(u => u.Register.GetFullRegister() == full).ToArray();
            if (uses.Length != 0)
            {
                // A full replacement makes the old upper lanes dead on this path, so its
                // successors are not followed.
                if (ReplacesWholeVector(instruction, register))
                    continue;
                if (!ReadsOnlyLowSingle(instruction, register))
                    return false;
            }

            switch (instruction.FlowControl)
            {
                // The caller receives the whole register, upper lanes included.
                case FlowControl.Return:
                    return false;
                case FlowControl.Interrupt when instruction.Code == Code.Int3:
                    continue;
                case FlowControl.Call when provenNoReturnCall != null && instruction.Op0Kind == OpKind.NearBranch64 &&
                                           provenNoReturnCall(instruction.NearBranchTarget):
                    continue;
                // Ordinary calls fall through, because the callee preserves the register.
                case FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall:
                    work.Push(at + 1);
                    continue;
                // A branch whose target is not in the body cannot be followed and gives no proof;
                // a conditional branch also continues at the next instruction.
                case FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch:
                    if (instruction.Op0Kind != OpKind.NearBranch64 || !index.TryGetValue(instruction.NearBranchTarget, out var target))
                        return false;
                    work.Push(target);
                    if (instruction.FlowControl == FlowControl.ConditionalBranch)
                        work.Push(at + 1);
                    continue;
                // Indirect jumps and other traps or interrupts are not followed.
                default:
                    return false;
            }
        }

        return true;
    }

    /// <summary>A write of all of the vector register that reads none of its old lanes.</summary>
    private static bool ReplacesWholeVector(Instruction instruction, Register register)
    {
        // Only a two-operand instruction with the register as its destination can replace it.
        if (instruction.Op0Kind != OpKind.Register || instruction.Op0Register != register || instruction.OpCount != 2)
            return false;
        var self = instruction.Op1Kind == OpKind.Register && instruction.Op1Register == register;
        // A self-move keeps the old lanes; movss and movsd replace only when loading from memory,
        // because register forms merge. movd and movq replace unless both operands are this
        // register, and xorps, xorpd and pxor only as the self-zeroing idiom.
        return instruction.Mnemonic switch
        {
            Mnemonic.Movaps or Mnemonic.Movups or Mnemonic.Movapd or Mnemonic.Movupd or Mnemonic.Movdqa or
                Mnemonic.Movdqu => !self,
            Mnemonic.Movss or Mnemonic.Movsd => instruction.Op1Kind == OpKind.Memory,
            Mnemonic.Movd or Mnemonic.Movq => instruction.Op1Kind != OpKind.Register || !self,
            Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor => self,
            _ => false,
        };
    }

    /// <summary>An instruction touching the register only in its low single lane (or carrying the upper lanes along).</summary>
    private static bool ReadsOnlyLowSingle(Instruction instruction, Register register)
    {
        if (instruction.Mnemonic is not (Mnemonic.Movss or Mnemonic.Addss or Mnemonic.Subss or Mnemonic.Mulss or
            Mnemonic.Divss or Mnemonic.Minss or Mnemonic.Maxss or Mnemonic.Sqrtss or Mnemonic.Ucomiss or Mnemonic.Comiss or
            Mnemonic.Cvtss2sd or Mnemonic.Cvtss2si or Mnemonic.Cvttss2si or Mnemonic.Movd))
            return false;
        // movd reads the low lane of its source, but writing a vector register zeroes the upper lanes: that is a replacement.
        if (instruction.Mnemonic == Mnemonic.Movd)
            return instruction.Op0Kind != OpKind.Register || instruction.Op0Register != register;
        // The remaining scalar single instructions qualify in either operand position.
        return true;
    }

    /// <summary>
    /// Whether the 8-bit <paramref name="register"/> holds one at <paramref name="index"/> on every path: each reaching
    /// definition of it is a move of the immediate one. Calls of proven no-return functions are no predecessors;
    /// other calls clobber the volatile registers.
    /// </summary>
    private static bool IsRegisterOneAt(
        List<Instruction> body,
        int index,
        Register register,
        Func<ulong, bool>? provenNoReturnCall)
    {
        var full = register.GetFullRegister();
        // Only general registers up to R15 qualify, excluding RSP and the high-byte registers.
        if (full is < Register.RAX or > Register.R15 || full == Register.RSP ||
            register is >= Register.AH and <= Register.BH)
        {
            return false;
        }

        // Predecessors reached by branch, keyed by their target IP, for the backward walk.
        var sources = new Dictionary<ulong, List<int>>();
        for (var i = 0; i < body.Count; i++)
        {
            var instruction = body[i];
            if (instruction.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                instruction.Op0Kind == OpKind.NearBranch64)
            {
                if (!sources.TryGetValue(instruction.NearBranchTarget, out var list))
                    sources[instruction.NearBranchTarget] = list = [];
                list.Add(i);
            }
        }

        var factory = new InstructionInfoFactory();
        var seen = new HashSet<int>();
        var work = new Stack<int>();
        work.Push(index);
        // At most 512 predecessor visits before the proof is abandoned.
        var budget = 512;
        while (work.Count > 0)
        {
            var at = work.Pop();
            var predecessors = new List<int>(sources.GetValueOrDefault(body[at].IP) ?? []);
            // The previous instruction is a predecessor when control can fall through it; a call
            // proven never to return cannot.
            if (at > 0 && body[at - 1].FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or
                    FlowControl.Call or FlowControl.IndirectCall)
            {
                var previous = body[at - 1];
                if (!(previous.FlowControl == FlowControl.Call && provenNoReturnCall != null &&
                      previous.Op0Kind == OpKind.NearBranch64 && provenNoReturnCall(previous.NearBranchTarget)))
                    predecessors.Add(at - 1);
            }

            // Reaching the entry, or a point nothing flows into, leaves a path without a
            // definition.
            if (at == 0 || predecessors.Count == 0)
                return false;

            foreach (var predecessor in predecessors)
            {
                if (!seen.Add(predecessor))
                    continue;
                if (--budget < 0)
                    return false;

                var instruction = body[predecessor];
                // A call clobbers a volatile register, so a volatile register fails; otherwise the
                // walk passes back over it.
                if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    if (IsVolatileRegister(full))
                        return false;
                    work.Push(predecessor);
                    continue;
                }

                // An instruction that does not write the register passes the search on to its own
                // predecessors.
                if (!factory.GetInfo(instruction).GetUsedRegisters()
                        .Any(u => u.Register.GetFullRegister() == full && WritesAccess(u.Access)))
                {
                    work.Push(predecessor);
                    continue;
                }

                // The reaching definition must move the immediate 1 into the same register, at any
                // width; the path ends there, so earlier writes do not matter.
                if (instruction.Mnemonic != Mnemonic.Mov || instruction.Op0Kind != OpKind.Register ||
                    instruction.Op0Register is >= Register.AH and <= Register.BH ||
                    instruction.Op0Register.GetFullRegister() != full ||
                    !instruction.Op1Kind.IsImmediateOperand() || instruction.GetImmediate(1) != 1)
                {
                    return false;
                }
            }
        }

        // Every path reached a move of one before anything else wrote the register.
        return true;
    }
}
