using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Il2CppApiFunctions;

internal static partial class RuntimeAllocationStoreProof
{
    private static readonly Register[] Volatile =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Whether, from the call at <paramref name="call"/> whose allocation is held in <paramref name="source"/>, every path
    /// stores through the allocation with one of <paramref name="stores"/> (<paramref name="width"/> bytes at
    /// <paramref name="offset"/>) and returns the allocation itself in RAX. The allocation moves through register copies,
    /// frame spills and calls of <paramref name="identity"/> functions that return their first argument; other calls
    /// clobber the volatile registers. With <paramref name="adapted"/> the call itself was such an identity adapter, so
    /// RAX holds the allocation as well.
    /// </summary>
    internal static bool OnReturnedPointer(IReadOnlyList<Instruction> body, ulong call, Register source,
        ISet<ulong> stores, Func<ulong, bool> identity, bool adapted, int budget, ulong offset, int width)
    {
        var rows = new Dictionary<ulong, int>();
        for (var i = 0; i < body.Count; i++)
            rows.TryAdd(body[i].IP, i);
        if (!rows.TryGetValue(call, out var at) || body[at].FlowControl is not (FlowControl.Call or FlowControl.IndirectCall) ||
            source.GetFullRegister() is not (>= Register.RAX and <= Register.R15) || source.GetFullRegister() == Register.RSP)
            return false;
        var start = new State();
        SetAlias(start, source, true);
        if (adapted)
            SetAlias(start, Register.RAX, true);

        var factory = new InstructionInfoFactory();
        var seen = new HashSet<(int, string)>();
        var work = new Stack<(int Index, State State)>();
        work.Push((at + 1, start));
        var returned = false;
        var steps = 0;
        while (work.Count > 0)
        {
            var (index, state) = work.Pop();
            while (true)
            {
                if (index >= body.Count || ++steps > budget)
                    return false;
                if (!seen.Add((index, state.Key)))
                    break;
                var row = body[index];
                if (stores.Contains(row.IP) && row.Op0Kind == OpKind.Memory && row.MemoryIndex == Register.None &&
                    row.SegmentPrefix == Register.None && row.MemoryDisplacement64 == offset &&
                    row.MemorySize.GetSize() == width && state.Aliases.Contains(row.MemoryBase.GetFullRegister()))
                    state.Stored = true;
                if (row.FlowControl == FlowControl.Return)
                {
                    if (!state.Stored || !state.Aliases.Contains(Register.RAX))
                        return false;
                    returned = true;
                    break;
                }
                if (row.Code == Code.Int3)
                    break;
                if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    var kept = row.Op0Kind == OpKind.NearBranch64 && state.Aliases.Contains(Register.RCX) &&
                               identity(row.NearBranchTarget);
                    foreach (var register in Volatile)
                        SetAlias(state, register, false);
                    if (kept)
                        SetAlias(state, Register.RAX, true);
                    index++;
                    continue;
                }
                if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    if (row.Op0Kind != OpKind.NearBranch64 || !rows.TryGetValue(row.NearBranchTarget, out var target))
                        return false;
                    if (row.FlowControl == FlowControl.ConditionalBranch)
                        work.Push((index + 1, state.Copy()));
                    index = target;
                    continue;
                }
                if (row.FlowControl != FlowControl.Next || !Track(row, state, factory))
                    return false;
                index++;
            }
        }
        return returned;
    }

    /// <summary>Follows the allocation through one straight instruction, as the output-pointer proof follows its pointer.</summary>
    private static bool Track(Instruction row, State state, InstructionInfoFactory factory)
    {
        var aliases = new Utils.NativeReturnedOutputPointerProof.Aliases(state.Aliases, state.Spills, state.StackOffset);
        var tracked = Utils.NativeReturnedOutputPointerProof.Track(row, aliases, factory);
        state.StackOffset = (int)aliases.Stack;
        return tracked;
    }
}
