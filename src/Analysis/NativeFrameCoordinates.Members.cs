/*
 * Assigns each reachable row of a native body its stack state: RSP as an offset from RSP at entry,
 * and RBP once it is derived from RSP. TryBuild walks a worklist, records the state before each
 * row, runs Step for the state after it, and queues each successor with that state. A row reached
 * twice must see the same state. Step interprets pushes, pops, RSP adjustments, frame-pointer
 * setup and teardown and returns, and rejects any other RSP write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeFrameCoordinates
{
    /// <summary>
    /// Walks the body from its first row, and from each entry with a known state, tracking RSP (and
    /// RBP once it is set from RSP) relative to RSP at the entry. Fails on any stack-pointer write it
    /// cannot follow, on a call <paramref name="acceptsCall"/> refuses, on paths that meet with
    /// different states, and when the budget of visited rows runs out. Calls keep the stack balanced;
    /// one <paramref name="noReturn"/> accepts has no fall-through.
    /// </summary>
    internal static bool TryBuild(IReadOnlyList<Instruction> body, IReadOnlyCollection<ulong> entries, Func<Instruction, bool> acceptsCall,
        out NativeFrameCoordinates? coordinates, out string? reason, int budget = 8192, Func<Instruction, bool>? noReturn = null,
        IReadOnlyDictionary<ulong, State>? entryStates = null, Func<Instruction, long?>? stackEffect = null, Action<string>? trace = null)
    {
        coordinates = null;
        reason = null;
        if (body.Count == 0)
        {
            reason = "empty";
            return false;
        }

        var rows = new Dictionary<ulong, Instruction>();
        foreach (var row in body)
            rows.TryAdd(row.IP, row);

        var before = new Dictionary<ulong, State>();
        var work = new Queue<(ulong Address, State State)>();
        // The first row starts at offset 0 with RBP unknown; other entries are walked only when
        // entryStates supplies their state, and an entry equal to the first row keeps this seed.
        work.Enqueue((body[0].IP, new State(0, null)));
        foreach (var entry in entries)
            if (entry != body[0].IP && entryStates != null && entryStates.TryGetValue(entry, out var seeded))
                work.Enqueue((entry, seeded));

        // Formats the reason with the row's hex address and passes it to trace.
        bool Fail(string why, Instruction at, out string? failure)
        {
            failure = $"{why} at {at.IP:X}";
            trace?.Invoke(failure);
            return false;
        }

        while (work.Count > 0)
        {
            var (address, state) = work.Dequeue();
            // A successor that is not a row of the body, such as a fall-through past its last row,
            // fails.
            if (!rows.TryGetValue(address, out var n))
            {
                reason = $"leaves the body at {address:X}";
                return false;
            }
            // States are records compared by value; an already visited row stops the path when the
            // states agree, so loops end.
            if (before.TryGetValue(address, out var known))
            {
                if (known != state)
                    return Fail("frame states disagree", n, out reason);
                continue;
            }
            // Only newly visited rows spend budget.
            if (--budget < 0)
                return Fail("budget", n, out reason);
            before[address] = state;

            if (!Step(n, state, acceptsCall, stackEffect, out var after, out var why))
                return Fail(why!, n, out reason);

            switch (n.FlowControl)
            {
                case FlowControl.Return:
                case FlowControl.Exception:
                // Rows that return, raise or hit int3 have no successor here.
                case FlowControl.Interrupt when n.Mnemonic == Mnemonic.Int3:
                    continue;
                case FlowControl.IndirectBranch:
                    // A tail jump leaves the frame as it found it.
                    if (after.Rsp != 0)
                        return Fail("indirect branch inside the frame", n, out reason);
                    continue;
                case FlowControl.UnconditionalBranch:
                    if (n.Op0Kind != OpKind.NearBranch64)
                        return Fail("far branch", n, out reason);
                    // A jump out of the body counts as a tail jump, accepted only with RSP back at
                    // its entry value.
                    if (rows.ContainsKey(n.NearBranchTarget))
                        work.Enqueue((n.NearBranchTarget, after));
                    else if (after.Rsp != 0)
                        return Fail("branch out of the body inside the frame", n, out reason);
                    continue;
                case FlowControl.ConditionalBranch:
                    if (n.Op0Kind != OpKind.NearBranch64 || !rows.ContainsKey(n.NearBranchTarget))
                        return Fail("conditional branch out of the body", n, out reason);
                    work.Enqueue((n.NearBranchTarget, after));
                    // break rather than continue: the fall-through is queued below as well.
                    break;
                // A call noReturn accepts ends the path; other calls fall through with the state
                // Step gave them.
                case FlowControl.Call or FlowControl.IndirectCall when noReturn?.Invoke(n) == true:
                    continue;
            }

            work.Enqueue((n.NextIP, after));
        }

        coordinates = new NativeFrameCoordinates(before);
        return true;
    }

    private static bool Step(in Instruction n, State state, Func<Instruction, bool> acceptsCall, Func<Instruction, long?>? stackEffect,
        out State after, out string? why)
    {
        after = state;
        why = null;
        // A caller-supplied effect replaces all decoding and moves only RSP: adjust -0x20 from
        // -0x28 gives -0x48.
        if (stackEffect?.Invoke(n) is { } adjust)
        {
            after = state with { Rsp = state.Rsp + adjust };
            return true;
        }

        switch (n.Code)
        {
            case Code.Push_r64 or Code.Pushq_imm32 or Code.Pushq_imm8 or Code.Push_rm64:
                after = state with { Rsp = state.Rsp - 8 };
                return true;
            case Code.Pop_r64:
                // A pop into RBP makes RBP unknown, since the popped value is not tracked.
                after = new State(state.Rsp + 8, n.Op0Register == Register.RBP ? null : state.Rbp);
                return true;
            case Code.Sub_rm64_imm32 or Code.Sub_rm64_imm8 when n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP:
                // Example: after push rbp (-8), sub rsp,0x20 gives -0x28; imm8 forms arrive
                // sign-extended, so the cast to long keeps negative immediates negative.
                after = state with { Rsp = state.Rsp - (long)n.GetImmediate(1) };
                return true;
            case Code.Add_rm64_imm32 or Code.Add_rm64_imm8 when n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP:
                after = state with { Rsp = state.Rsp + (long)n.GetImmediate(1) };
                return true;
            case Code.Mov_r64_rm64 or Code.Mov_rm64_r64 when n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register:
                // mov rbp,rsp pins RBP to the current RSP offset; mov rsp,rbp restores RSP only
                // when RBP is known, otherwise the generic check below fails it as an RSP write.
                if (n.Op0Register == Register.RBP && n.Op1Register == Register.RSP)
                {
                    after = state with { Rbp = state.Rsp };
                    return true;
                }
                if (n.Op0Register == Register.RSP && n.Op1Register == Register.RBP && state.Rbp is { } framePointer)
                {
                    after = state with { Rsp = framePointer };
                    return true;
                }
                break;
            case Code.Lea_r64_m when n.MemoryIndex == Register.None && n.Op0Register is Register.RBP or Register.RSP:
                // lea into RBP or RSP from a known base computes the new offset; an unknown or
                // other base falls through to the generic check.
                long? source = n.MemoryBase switch { Register.RSP => state.Rsp, Register.RBP => state.Rbp, _ => null };
                if (source == null)
                    break;
                var value = source.Value + (long)n.MemoryDisplacement64;
                after = n.Op0Register == Register.RBP ? state with { Rbp = value } : state with { Rsp = value };
                return true;
            case Code.Retnq or Code.Retnq_imm16:
                after = state with { Rsp = state.Rsp + 8 };
                return true;
            // leave is mov rsp,rbp then pop rbp: RSP becomes RBP+8 and RBP unknown; with RBP
            // unknown it falls through and fails.
            case Code.Leaveq when state.Rbp is { } savedFrame:
                after = new State(savedFrame + 8, null);
                return true;
        }

        // An accepted call leaves the state unchanged; a refused one fails with the reason call.
        if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
        {
            if (acceptsCall(n))
                return true;
            why = "call";
            return false;
        }

        // Any other write to RSP, such as and rsp,-16, fails; a write to RBP keeps going but
        // forgets RBP.
        foreach (var used in new InstructionInfoFactory().GetInfo(n).GetUsedRegisters())
        {
            if (used.Access is not (OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                continue;
            if (used.Register.GetFullRegister() == Register.RSP)
            {
                why = "unknown stack pointer write";
                return false;
            }
            if (used.Register.GetFullRegister() == Register.RBP)
                after = after with { Rbp = null };
        }

        return true;
    }
}
