/*
 * Declares value records nested in WriteBarrierRecovery: a native value with an optional known
 * constant and bounds, a constant with a flag marker, and a plan that ties a bitmap region to its
 * blocks and rows.
 */
using System.Buffers;
using System.Collections.Concurrent;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Gee.External.Capstone;
using Gee.External.Capstone.X86;
using registers = Gee.External.Capstone.X86.X86Register;

namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    internal sealed partial record BitmapRegion
    {
    }

    /// <summary>
    /// Constant is null when no single value is known; CellBase and CellWordMaximum are optional
    /// and default to null and ulong.MaxValue.
    /// </summary>
    private readonly record struct NativeValue(ulong? Constant, ulong Maximum, ulong? CellBase = null, ulong CellWordMaximum = ulong.MaxValue);

    private readonly record struct ReachingValue(ulong Constant, bool IsFlag);

    /// <summary>
    /// Record equality compares Inner and Rows by reference, not by their contents.
    /// </summary>
    private sealed record BitmapPlan(
        BitmapRegion Region,
        Block Gate,
        Block Exit,
        Instruction Branch,
        HashSet<Block> Inner,
        HashSet<Instruction> Rows);
}
