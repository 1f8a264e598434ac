using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateCaptureTransport
{
    private static readonly Register[] CallClobbered =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Whether, on every path from the body's entry to the allocation call at <paramref name="allocation"/>,
    /// <paramref name="captured"/> holds the value that <paramref name="expected"/> had at the stash point: the
    /// body's entry when <paramref name="enterThunk"/> is set, otherwise right after the producing call at
    /// <paramref name="stash"/>. The value may only travel through whole 64-bit register moves; any other write
    /// of a register drops it there, and calls drop it from the caller-saved registers.
    /// </summary>
    private static bool Prove(Instruction[] code, ulong stash, Register expected, ulong allocation, Register captured,
        bool enterThunk)
    {
        if (code.Length == 0 || captured.GetFullRegister() != captured || expected.GetFullRegister() != expected)
            return false;
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < code.Length; i++)
            index[code[i].IP] = i;
        if (!index.TryGetValue(allocation, out var target) || code[target].FlowControl != FlowControl.Call)
            return false;
        if (enterThunk ? stash != code[0].IP : !index.TryGetValue(stash, out var producer) ||
                                               code[producer].FlowControl is not (FlowControl.Call or FlowControl.IndirectCall))
            return false;

        // Must-hold sets on entry to each row; null means not reached yet.
        var holding = new HashSet<Register>?[code.Length];
        holding[0] = enterThunk ? [expected] : [];
        var pending = new Stack<int>();
        pending.Push(0);
        var factory = new InstructionInfoFactory();
        var steps = 0;
        while (pending.Count > 0)
        {
            if (++steps > 200000)
                return false;
            var at = pending.Pop();
            var row = code[at];
            if (row.IsInvalid || row.FlowControl is FlowControl.IndirectBranch or FlowControl.XbeginXabortXend)
                return false;
            var state = new HashSet<Register>(holding[at]!);

            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                foreach (var register in CallClobbered)
                    state.Remove(register);
                if (!enterThunk && row.IP == stash)
                {
                    state.Clear();
                    state.Add(expected);
                }
            }
            else if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                     row.Op0Register.IsGPR64() && row.Op1Register.IsGPR64())
            {
                if (state.Contains(row.Op1Register))
                    state.Add(row.Op0Register);
                else
                    state.Remove(row.Op0Register);
            }
            else
            {
                foreach (var used in factory.GetInfo(row).GetUsedRegisters())
                    if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                        state.Remove(used.Register.GetFullRegister());
            }

            switch (row.FlowControl)
            {
                case FlowControl.Return or FlowControl.Interrupt or FlowControl.Exception:
                    continue;
                case FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch:
                    if (row.Op0Kind != OpKind.NearBranch64)
                        return false;
                    // A jump out of the body leaves it (a tail call); it does not come back to the allocation.
                    if (index.TryGetValue(row.NearBranchTarget, out var branch))
                        Flow(branch, state);
                    if (row.FlowControl == FlowControl.UnconditionalBranch)
                        continue;
                    break;
            }
            if (at + 1 >= code.Length)
                return false;
            Flow(at + 1, state);
        }

        return holding[target] is { } reached && reached.Contains(captured);

        void Flow(int to, HashSet<Register> state)
        {
            if (holding[to] is not { } known)
            {
                holding[to] = [.. state];
                pending.Push(to);
            }
            else if (known.RemoveWhere(register => !state.Contains(register)) > 0)
                pending.Push(to);
        }
    }
}
