using System.Collections.Generic;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.InstructionSets;

internal static partial class X86JumpTables
{
    /// <summary>
    /// Walks a method body once and recovers the dispatch table of every indirect jump it can
    /// prove, or null when there is none. A case target must start one of the body's instructions.
    /// Table facts end at a branch target (another path may arrive there) and, for the registers an
    /// instruction writes, at any instruction the tracker does not follow.
    /// </summary>
    internal static Recovery? Recover(IReadOnlyList<Instruction> body, MethodAnalysisContext context)
    {
        var starts = new HashSet<ulong>();
        var joins = new HashSet<ulong>();
        foreach (var instruction in body)
        {
            starts.Add(instruction.IP);
            if (instruction.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch &&
                instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64)
                joins.Add(instruction.NearBranchTarget);
        }

        Recovery? recovery = null;
        var state = new State();
        var information = new InstructionInfoFactory();
        (Value Origin, ulong Bound, bool Known) pendingCompare = default;

        foreach (var instruction in body)
        {
            if (joins.Contains(instruction.IP))
                state.ForgetAll();

            var compare = pendingCompare;
            pendingCompare = default;

            if (instruction.IsInvalid || TryRecognise(instruction, compare, state, starts, context, ref recovery, ref pendingCompare))
                continue;

            if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                // The callee may change every volatile register.
                foreach (var volatileRegister in new[] { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 })
                    state.Forget(volatileRegister);
                continue;
            }

            // A compare the tracker does not model still replaces the flags a jcc would read.
            if (instruction.RflagsModified != RflagsBits.None)
                pendingCompare = default;

            foreach (var used in information.GetInfo(instruction).GetUsedRegisters())
                if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite && used.Register.IsGPR())
                    state.Forget(used.Register.GetFullRegister());
        }

        return recovery;
    }
}
