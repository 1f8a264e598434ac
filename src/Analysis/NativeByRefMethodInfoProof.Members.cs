using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeByRefMethodInfoProof
{
    /// <summary>Whether the native row at <paramref name="address"/> is the one row of the body that writes the frame slot <c>[rsp + displacement]</c>.</summary>
    internal static bool SoleReferenceFrameInitializer(IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, ulong address, ulong displacement)
    {
        var factory = new InstructionInfoFactory();
        var writers = native.Values.Where(row => factory.GetInfo(row).GetUsedMemory().Any(memory =>
            memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
            && memory.Base == Register.RSP && memory.Index == Register.None
            && (long)memory.Displacement < (long)displacement + 8 && (long)displacement < (long)memory.Displacement + memory.MemorySize.GetSize())).Take(2).ToArray();
        return writers is [var only] && only.IP == address;
    }

    /// <summary>
    /// Whether control runs from the native row at <paramref name="from"/> straight to <paramref name="to"/>:
    /// each row in between falls through to the next, none is a call, and nothing branches into the run.
    /// </summary>
    internal static bool UnwrittenPath(ulong from, ulong to, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, IReadOnlyCollection<ulong>? entries = null)
    {
        if (!native.TryGetValue(from, out var row) || to <= from)
            return false;

        var targets = native.Values.Where(n => n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch && n.Op0Kind == OpKind.NearBranch64)
            .Select(n => n.NearBranchTarget).ToHashSet();
        var cursor = row.NextIP;
        while (cursor != to)
        {
            if (!native.TryGetValue(cursor, out var next) || next.FlowControl != FlowControl.Next || targets.Contains(cursor)
                || entries != null && entries.Contains(cursor))
                return false;
            cursor = next.NextIP;
        }

        return !targets.Contains(to) && (entries == null || !entries.Contains(to));
    }
}
