/*
 * Finds which general registers are known to be zero before a given row, by a forward worklist
 * pass over a decoded instruction list. At seeds row 0 with no zero registers through Propagate,
 * which updates the shared per-row states and queue. It then takes queued row indices, runs
 * Transfer on a copy of each row's incoming set, and hands the result to the row's successors.
 */
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateZeroInputs
{
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// The general registers that hold zero on every path from the start of <paramref name="code"/> to the
    /// instruction at <paramref name="address"/>: zeroed by xor/sub of a register with itself, a move of 0 or a
    /// copy of a zero register, and not written since (a call clobbers the volatile registers). Paths through
    /// indirect jumps are not followed. Empty when the address is not an instruction of the code.
    /// </summary>
    internal static IReadOnlyCollection<Register> At(IReadOnlyList<Instruction> code, ulong address)
    {
        // The code, the incoming zero set per row index and the worklist travel together so
        // Propagate can update them by reference.
        var s = (code, states: new Dictionary<int, HashSet<Register>>(), queue: new Queue<int>());
        if (code.Count == 0)
            return [];
        var offsets = new Dictionary<ulong, int>();
        // Maps each address to its row index; TryAdd keeps the first row when an address repeats.
        for (var index = 0; index < code.Count; index++)
            offsets.TryAdd(code[index].IP, index);
        var factory = new InstructionInfoFactory();
        Propagate(0, ref s, []);
        while (s.queue.Count > 0)
        {
            var index = s.queue.Dequeue();
            var row = code[index];
            // A copy, so the set stored for this row stays its state before the row runs.
            var output = new HashSet<Register>(s.states[index]);
            Transfer(row, output, factory);
            switch (row.FlowControl)
            {
                // Calls fall through with the volatile registers already cleared by Transfer;
                // returns and indirect branches hand on nothing, which ends those paths.
                case FlowControl.Next or FlowControl.Call or FlowControl.Interrupt:
                    Propagate(index + 1, ref s, output);
                    break;
                case FlowControl.ConditionalBranch:
                    Propagate(index + 1, ref s, output);
                    if (offsets.TryGetValue(row.NearBranchTarget, out var taken))
                        Propagate(taken, ref s, output);
                    break;
                case FlowControl.UnconditionalBranch:
                    // Only near jumps whose target is a row of the code are followed.
                    if (row.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                        offsets.TryGetValue(row.NearBranchTarget, out var target))
                        Propagate(target, ref s, output);
                    break;
            }
        }

        // The answer is the state before the row at the address runs; a row never reached also
        // gives empty.
        return offsets.TryGetValue(address, out var at) && s.states.TryGetValue(at, out var zero)
            ? zero.ToArray()
            : [];
    }

    private static void Transfer(Instruction row, HashSet<Register> zero, InstructionInfoFactory factory)
    {
        if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
        {
            zero.ExceptWith(Volatile);
            return;
        }

        var destination = row.Op0Kind == OpKind.Register ? row.Op0Register : Register.None;
        var full = destination == Register.None ? Register.None : destination.GetFullRegister();
        // Only 32- or 64-bit writes to a 64-bit general register count, since a 32-bit write
        // clears the upper half: xor eax,eax zeroes RAX, while a write to AL leaves the rest.
        var wide = destination != Register.None && destination.GetSize() >= 4 && full.IsGPR64();
        // Evaluated before the removal below, so a copy such as mov ecx,eax still sees RAX as zero
        // and marks RCX.
        var zeroes = wide && (
            row.Mnemonic is Mnemonic.Xor or Mnemonic.Sub && row.Op1Kind == OpKind.Register && row.Op1Register == destination ||
            row.Mnemonic == Mnemonic.Mov && row.Op1Kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64
                or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64 && row.GetImmediate(1) == 0 ||
            row.Mnemonic == Mnemonic.Mov && row.Op1Kind == OpKind.Register && row.Op1Register.GetSize() == destination.GetSize() &&
                zero.Contains(row.Op1Register.GetFullRegister()));

        // Every register the row writes, even conditionally, stops being known zero; a zeroing
        // row's destination is added back afterwards.
        foreach (var used in factory.GetInfo(row).GetUsedRegisters())
            if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                zero.Remove(used.Register.GetFullRegister());
        if (zeroes)
            zero.Add(full);
    }
}
