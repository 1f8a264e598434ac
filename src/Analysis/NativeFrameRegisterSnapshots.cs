using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that the suffix of a native write-barrier arm only restores registers from frame snapshots taken before the
/// arm was entered: each row of the suffix reloads a register from a frame slot, and the slot was stored from that same
/// register before the branch into the arm, with neither the register changed between the store and the branch nor
/// the slot overwritten (and the stack pointer never moved) between the store and the reload. The reloaded register
/// then holds again the value it had at the branch.
/// </summary>
internal static class NativeFrameRegisterSnapshots
{
    /// <summary>One restored register: its full register, the access width, and the store and reload addresses.</summary>
    internal sealed record Restore(Register Register, int Width, ulong Store, ulong Read);

    /// <param name="code">The decoded function.</param>
    /// <param name="branch">Index of the branch into the arm.</param>
    /// <param name="candidate">Index of the first row of the restoring suffix.</param>
    /// <param name="end">Index just past the suffix.</param>
    /// <param name="additionalEntries">Addresses entered from elsewhere (handlers, jump tables); none may lie inside the arm.</param>
    /// <param name="requireAllRows">Every row of the suffix must be a restore.</param>
    /// <param name="restorable">Registers a restore may write; null admits every general-purpose register.</param>
    /// <param name="aliases">The function's frame-alias proof; when current, snapshots addressed through an unchanged
    /// frame register other than rsp are admitted as well.</param>
    /// <param name="inherited">Whether snapshots through frame aliases (other than rsp) are admitted at all.</param>
    internal static IReadOnlyList<Restore>? Prove(IReadOnlyList<Instruction> code, int branch, int candidate, int end,
        IReadOnlyCollection<ulong>? additionalEntries, bool requireAllRows, IReadOnlySet<Register>? restorable,
        NativeHeapFrameAliasProof? aliases, bool inherited)
    {
        if (branch < 0 || candidate <= branch || end < candidate || end >= code.Count)
            return null;

        if (additionalEntries != null && additionalEntries.Any(entry => entry > code[branch].IP && entry < code[end].IP))
            return null;

        var aliasBases = inherited && aliases != null && aliases.IsCurrent(code);
        var restores = new List<Restore>();

        for (var index = candidate; index < end; index++)
        {
            var reload = code[index];
            if (!IsReload(reload, aliasBases, out var register, out var width))
            {
                if (requireAllRows)
                    return null;
                continue;
            }

            if (restorable != null && !restorable.Contains(register))
                return null;

            var store = FindSnapshot(code, branch, index, register, width, reload.MemoryBase, (long)reload.MemoryDisplacement64);
            if (store < 0)
                return null;

            restores.Add(new Restore(register, width, code[store].IP, reload.IP));
        }

        return restores.Count == 0 ? null : restores;
    }

    private static bool IsReload(Instruction row, bool aliasBases, out Register register, out int width)
    {
        register = Register.None;
        width = 0;
        if (row.IsInvalid || row.HasLockPrefix || row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Register ||
            row.Op1Kind != OpKind.Memory || row.MemoryIndex != Register.None || !row.Op0Register.IsGPR())
            return false;

        var frameBase = row.MemoryBase == Register.RSP || aliasBases && row.MemoryBase.IsGPR64() && row.MemoryBase != Register.RIP;
        if (!frameBase)
            return false;

        register = row.Op0Register.GetFullRegister();
        width = row.MemorySize.GetSize();
        return width == row.Op0Register.GetSize();
    }

    /// <summary>Index of the snapshot store of <paramref name="register"/> before <paramref name="branch"/>, or -1.</summary>
    private static int FindSnapshot(IReadOnlyList<Instruction> code, int branch, int reload, Register register, int width, Register frameBase, long displacement)
    {
        var info = new InstructionInfoFactory();

        for (var index = branch - 1; index >= 0; index--)
        {
            var row = code[index];
            if (row.FlowControl is not (FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch or FlowControl.Call))
                return -1;

            if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory && row.Op1Kind == OpKind.Register &&
                row.MemoryBase == frameBase && row.MemoryIndex == Register.None && (long)row.MemoryDisplacement64 == displacement &&
                row.Op1Register.GetFullRegister() == register && row.MemorySize.GetSize() == width)
            {
                return Unchanged(code, index, branch, reload, register, frameBase, displacement, width, info) ? index : -1;
            }

            // A write of the register after an earlier store would make that store stale at the branch.
            if (Writes(info.GetInfo(row), register))
                return -1;
        }

        return -1;
    }

    /// <summary>
    /// Between the store and the reload: the frame base is not moved and the slot is not written; between the store
    /// and the branch: the register keeps the stored value.
    /// </summary>
    private static bool Unchanged(IReadOnlyList<Instruction> code, int store, int branch, int reload, Register register, Register frameBase,
        long displacement, int width, InstructionInfoFactory info)
    {
        for (var index = store + 1; index < reload; index++)
        {
            var row = code[index];
            var used = info.GetInfo(row);

            // A call pushes and pops its return address: the stack pointer is the same after it.
            var call = row.FlowControl == FlowControl.Call;
            if (!call && (Writes(used, frameBase) || row.IsStackInstruction && frameBase == Register.RSP))
                return false;
            if (index < branch && Writes(used, register))
                return false;

            foreach (var memory in used.GetUsedMemory())
            {
                if (memory.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.NoMemAccess || call && memory.Base == Register.RSP)
                    continue;
                if (memory.Base.GetFullRegister() != frameBase.GetFullRegister() || memory.Index != Register.None)
                    return false;
                var start = (long)memory.Displacement;
                var size = memory.MemorySize.GetSize();
                if (start < displacement + width && displacement < start + size)
                    return false;
            }
        }

        return true;
    }

    private static bool Writes(InstructionInfo info, Register register)
    {
        foreach (var used in info.GetUsedRegisters())
            if (used.Register.GetFullRegister() == register.GetFullRegister() &&
                used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                return true;
        return false;
    }
}
