using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>The locals a row reads (its destination excluded).</summary>
    private static IEnumerable<LocalVariable> Operands(Instruction instruction) => ReadLocals(instruction);

    /// <summary>A row whose reads leave the copy web: anything but a phi, select, conditional or move.</summary>
    private static bool IsObservable(Instruction instruction) => instruction.OpCode is not (OpCode.Phi or OpCode.Select or OpCode.Conditional or OpCode.Move);

    /// <summary>Every local named by an operand, as read for a scalar proof.</summary>
    private static IEnumerable<LocalVariable> ReadValueForScalarProof(object? operand) => operand == null ? [] : LocalsIn(operand);

    /// <summary>The row writes the local or takes its address.</summary>
    private static bool ReferencesLocal(Instruction instruction, LocalVariable local)
        => ReferenceEquals(instruction.Destination, local) || instruction.Operands.Any(operand => operand is AddressOfOperand { Value: LocalVariable addressed } && ReferenceEquals(addressed, local));

    /// <summary>A general-purpose register local, as a plain register copy moves it.</summary>
    private static bool IsRegisterMove(LocalVariable local) => IsGeneralPurposeRegister(local);

    private static void ReplaceInstructionWithNop(Instruction instruction) => Erase(instruction);

    /// <summary>Adds every local that the address operand is computed from.</summary>
    private static void AddAddressLocals(object? address, HashSet<LocalVariable> owned)
    {
        if (address != null)
            owned.UnionWith(LocalsIn(address));
    }

    /// <summary>
    /// The root an address stands on as it holds at <paramref name="at"/>: the slot whose address was taken, or a
    /// pointer value coming from outside the row's block, plus the constant offset added on the way (moves, sign or zero
    /// extensions, and additions or subtractions of constants). A row that both defines and does not read the local is
    /// its own definition; otherwise the nearest earlier definition in the block counts.
    /// </summary>
    private static bool TryGetBaseAddressAt(object? address, Instruction at, HashSet<LocalVariable> seen, out LocalVariable root, out long offset)
    {
        root = null!;
        offset = 0;
        if (address is AddressOfOperand { Value: LocalVariable addressed })
        {
            root = addressed;
            return true;
        }

        if (address is not LocalVariable local || !seen.Add(local))
            return false;
        var rows = at.Block?.Instructions;
        var position = rows?.IndexOf(at) ?? -1;
        Instruction? definition = null;
        if (ReferenceEquals(at.Destination, local) && !local.IsUsedBy(at))
            definition = at;
        else
            for (var i = position - 1; i >= 0 && definition == null; i--)
                if (ReferenceEquals(rows![i].Destination, local))
                    definition = rows[i];
        if (definition == null)
        {
            root = local;
            return true;
        }

        if (definition.NumericConversion.HasValue)
            return false;
        if (definition is { OpCode: OpCode.Move or OpCode.IntegralSignExtend or OpCode.IntegralZeroExtend, Operands: [_, LocalVariable or AddressOfOperand] })
            return TryGetBaseAddressAt(definition.Operands[1], definition, seen, out root, out offset);
        if (definition is not { OpCode: OpCode.Add or OpCode.Subtract, Operands: [_, var start, var step] } || !TryGetIntegralConstant(step, out var constant) ||
            !TryGetBaseAddressAt(start, definition, seen, out root, out offset))
            return false;
        offset += definition.OpCode == OpCode.Add ? constant : -constant;
        return true;
    }

    /// <summary>A plain load of a local from one base address (no index), with the base's root, the offset from it and the width.</summary>
    private static bool TryGetSingleBaseAddress(Instruction row, out LocalVariable destination, out LocalVariable source, out long offset, out int width)
    {
        destination = null!;
        source = null!;
        offset = 0;
        width = 0;
        if (row.OpCode != OpCode.Move || row.NumericConversion.HasValue || row.WidthExtension.HasValue ||
            row.Operands is not [LocalVariable target, MemoryOperand { Index: null, Scale: 0, ValueSize: > 0 } memory] ||
            !TryGetBaseAddressAt(memory.Base, row, [], out var root, out var at))
            return false;
        destination = target;
        source = root;
        offset = at + memory.Addend;
        width = memory.ValueSize;
        return true;
    }

    /// <summary>The storage a local declares: the pointee of a pointer or reference, otherwise its own type.</summary>
    private static TypeAnalysisContext? ResolveLocalType(MethodAnalysisContext method, LocalVariable local)
        => local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext ? ((WrappedTypeAnalysisContext)local.Type).ElementType : local.Type;

    private static int? ResolveValueTypeSize(MethodAnalysisContext method, TypeAnalysisContext? type) => ObjectFieldZeroRecovery.ExactSize(type, method);

    /// <summary>The recorded width of a row's frame read (its source operand).</summary>
    private static int? ResolveAccessWidth(MethodAnalysisContext method, Instruction instruction)
        => method.FrameAccessWidths.TryGetValue((instruction, 1), out var width) && width > 0 ? width : null;

    /// <summary>A store that writes only part of a lane: narrower than the value it stores, or off its own width's alignment in the fill.</summary>
    private static bool SplitsLane(FrameFill fill, Instruction store, IReadOnlyDictionary<(Instruction Instruction, int Slot), int> widths)
        => TryGetFrameStoreOffset(store, out var offset) && widths.GetValueOrDefault((store, 0)) is > 0 and var width &&
           ((offset - fill.Offset) % width != 0 || widths.GetValueOrDefault((store, 1)) > width);

    private static string DescribeTile(MethodAnalysisContext method, Instruction tile)
        => (TryGetFrameStoreOffset(tile, out var offset) ? offset.ToString("X") : "?") + ":" + method.FrameAccessWidths.GetValueOrDefault((tile, 0)) + ":" + DescribeStoreValue(tile);

    /// <summary>Another composed fill's tile stores inside this fill's range: the range is composed elsewhere, so this fill gives way.</summary>
    private static bool SupersededByComponents(ComposedFill fill, HashSet<Instruction> componentStores)
        => componentStores.Any(store => !fill.Tiles.Any(tile => ReferenceEquals(tile.Move, store)) && TryGetFrameStoreOffset(store, out var offset) &&
                                         offset >= fill.Offset && offset < fill.Offset + fill.Size);

    /// <summary>The spill load a captured lane traces back to (see <see cref="SpillChainContext.FindSpill"/>).</summary>
    private static Instruction? ResolveCapturedLoad(MethodAnalysisContext method, ISILControlFlowGraph graph, Dictionary<Instruction, Block> blocks, DominatorInfo dominators,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, int width, HashSet<Instruction> chain, HashSet<LocalVariable> active, LocalVariable value, Block usedIn, int before)
        => new SpillChainContext { method = method, graph = graph, blocks = blocks, dominators = dominators, definitions = definitions, width = width, chain = chain, active = active }
            .FindSpill(value, usedIn, before);
}
