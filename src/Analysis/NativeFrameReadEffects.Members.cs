using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeFrameReadEffects
{
    /// <summary>
    /// Frame effects of the method's rows, audited against its native code: a native store to the
    /// frame becomes a store of the row's value when the row is a plain move into that frame home, and
    /// a clobber of the bytes otherwise; every call clobbers the whole frame. Rows whose native frame
    /// state is unknown go to <see cref="MissingBefore"/>. Null, with a reason, when the native body
    /// cannot be placed in frame coordinates.
    /// </summary>
    internal static NativeFrameReadEffects? TryBuild(MethodAnalysisContext method, out string? reason)
    {
        reason = null;
        if (method.AppContext.Binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet
            || method.ControlFlowGraph is not { } graph || method.RawBytes.Length == 0)
        {
            reason = "unsupported-binary";
            return null;
        }

        var rows = method.Disassemble().ToList();
        if (rows.Count == 0 || rows.Any(row => row.IsInvalid))
        {
            reason = "undecodable";
            return null;
        }

        var entries = graph.ExceptionalEntries.Select(entry => entry.Edge.HandlerStart).ToArray();
        if (!NativeFrameCoordinates.TryBuild(rows, entries, _ => true, out var coordinates, out var frameReason) || coordinates == null)
        {
            reason = "frame:" + frameReason;
            return null;
        }

        var native = rows.GroupBy(row => row.IP).ToDictionary(group => group.Key, group => group.First());
        var result = new NativeFrameReadEffects(native, coordinates, method.FrameAccessWidths);
        var factory = new InstructionInfoFactory();
        foreach (var row in graph.Instructions)
        {
            if (!native.TryGetValue(row.Address, out var n) || !coordinates.Before.ContainsKey(n.IP))
            {
                if (row.OpCode is not (OpCode.Nop or OpCode.Phi))
                    result.MissingBefore.Add(row);
                continue;
            }

            if (row.IsCall || row.OpCode == OpCode.IndirectCall)
            {
                var clobber = new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(result.Frame, 0, 1), Reason: "native-call");
                result.Calls[row] = new FrameHomeCallEffects([clobber], () => true);
                continue;
            }

            var effects = new List<MemoryEffect>();
            foreach (var memory in factory.GetInfo(n).GetUsedMemory())
            {
                var width = memory.MemorySize.GetSize();
                if (!Writes(memory.Access) || memory.Index != Register.None || width <= 0)
                    continue;
                if (!coordinates.TryOffset(n.IP, memory.Base, (long)memory.Displacement, out var offset))
                {
                    if (memory.Base is Register.RSP or Register.RBP)
                        effects.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(result.Frame, 0, 1), Reason: "unplaced-frame-write"));
                    continue;
                }

                var location = new MemoryLocation(result.Frame, offset, width);
                effects.Add(Move(n) && row is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null }
                            && FrameHomeReadRecovery.TryFrameAccess(row.Operands[0], method.FrameAccessWidths.GetValueOrDefault((row, 0)), out var home, out var homeWidth)
                            && home == offset && homeWidth == width
                    ? new MemoryEffect(MemoryEffectKind.Store, location, row.Operands[1])
                    : new MemoryEffect(MemoryEffectKind.Clobber, location, Reason: "native-write"));
            }

            if (effects.Count != 0)
                result.Effects[row] = effects;
        }

        return result;
    }

    /// <summary>
    /// Whether the native store of <paramref name="producer"/> writes exactly the frame bytes that the
    /// native read of <paramref name="read"/> loads.
    /// </summary>
    internal bool Transport(Instruction producer, Instruction read, long offset, int width)
        => Accesses(producer.Address, offset, width, true) && Accesses(read.Address, offset, width, false);

    private bool Accesses(ulong address, long offset, int width, bool write)
    {
        if (!native.TryGetValue(address, out var n) || !Move(n) && write)
            return false;
        return new InstructionInfoFactory().GetInfo(n).GetUsedMemory().Any(memory =>
            (write ? Writes(memory.Access) : memory.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite)
            && memory.Index == Register.None && memory.MemorySize.GetSize() == width
            && coordinates.TryOffset(n.IP, memory.Base, (long)memory.Displacement, out var accessed) && accessed == offset);
    }
}
