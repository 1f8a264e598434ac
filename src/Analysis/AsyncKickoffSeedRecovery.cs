using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Names the stores that fill an async state machine passed by address to a
/// System.Runtime.CompilerServices <c>Start</c> call.
///
/// A store is renamed when all of the following hold:
/// - it is a move to a plain stack slot inside the buffer;
/// - it happens before the call;
/// - it is the only such store to that slot.
///
/// Its destination then becomes the buffer's public field at that offset.
/// </summary>
public static class AsyncKickoffSeedRecovery
{
    /// <summary>Stores given a field destination so far.</summary>
    public static int StoresNamed { get; private set; }

    private const string CompilerServices = "System.Runtime.CompilerServices";

    /// <summary>Returns whether any store was renamed.</summary>
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph || method.DominatorInfo is not { } dom)
            return false;

        // (offset, length, buffer, block, instruction index)
        var regions = CollectRegions(method, graph);

        if (regions.Count == 0)
            return false;

        var valueReads = ValueReads(graph);
        var location   = new Dictionary<Instruction, (Block Block, int Index)>();

        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
                location[block.Instructions[i]] = (block, i);

        var changed = false;

        foreach (var region in regions)
        {
            var stores = new Dictionary<int, Instruction?>();

            foreach (var block in graph.Blocks)
                foreach (var instruction in block.Instructions)
                {
                    if (instruction.OpCode != OpCode.Move || instruction.Destination is not LocalVariable slot)
                        continue;

                    if (valueReads.Contains(slot) || !IsPlainStackSlot(slot.Register.Name) || !TryGetStackOffset(slot.Register.Name, out var offset))
                        continue;

                    if (offset < region.Offset || offset >= region.Offset + region.Length)
                        continue;

                    if (!location.TryGetValue(instruction, out var at))
                        continue;

                    // In the call's own block the order decides. In any other block, that block must dominate the call's.
                    var before = at.Block == region.Block
                        ? at.Index < region.Index
                        : dom.Dominates(at.Block, region.Block);

                    if (!before)
                        continue;

                    stores[offset] = stores.ContainsKey(offset) ? null : instruction;
                }

            foreach (var (offset, store) in stores)
            {
                if (store != null && TryName(method, store, offset - region.Offset, region.Buffer))
                    changed = true;
            }
        }

        return changed;
    }

    private static bool TryName(MethodAnalysisContext method, Instruction store, int memberOffset, LocalVariable buffer)
    {
        method.FrameAccessWidths.TryGetValue((store, 0), out var width);

        var type = MetadataResolver.FindFieldAtOffset(buffer.Type, memberOffset, false);

        if (type is not { IsStatic: false, Offset: var offset } || offset != memberOffset)
            return false;

        if (type.Visibility != FieldAttributes.Public ||
            !MetadataResolver.AccessFitsField(type, width, method))
            return false;

        // A value-type field wider than the store is not written by it alone.
        if (type.FieldType.IsValueType && MetadataResolver.EstimateFieldSize(type, method.AppContext.Binary.PointerSizeBytes) > Math.Max(width, method.AppContext.Binary.PointerSizeBytes))
            return false;

        if (!Fits(store.Operands.Count > 1 ? store.Operands[1] : null, type))
            return false;

        var access = new FieldReference(type, buffer, memberOffset) { ResolvedAgainst = buffer.Type, NativeWidth = width };

        store.Destination = access;
        StoresNamed++;
        return true;
    }

    /// <summary>
    /// Whether the stored value's type matches the field's or can be assigned to it.
    /// </summary>
    private static bool Fits(object? source, FieldAnalysisContext field)
    {
        var type = source switch
                   {
                       LocalVariable l   => l.Type,
                       FieldReference r  => r.Field.FieldType,
                       // A constant takes the field's own type.
                       ulong or long or int or uint or short or ushort or byte or sbyte => field.FieldType,
                       _                 => null
                   };

        return type != null && (type.FullName == field.FieldType.FullName || type.IsAssignableTo(field.FieldType));
    }

    /// <summary>
    /// Stack buffers passed by address to a CompilerServices <c>Start</c> call whose type implements
    /// <c>IAsyncStateMachine</c>, one entry per such argument.
    /// </summary>
    private static List<(int Offset, int Length, LocalVariable Buffer, Block Block, int Index)> CollectRegions(MethodAnalysisContext method, ISILControlFlowGraph graph)
    {
        var regions = new List<(int, int, LocalVariable, Block, int)>();

        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var call = block.Instructions[i];

                if (!call.IsCall || call.Operands.Count == 0 || call.Operands[0] is not MethodAnalysisContext { Name: "Start" } start || start.DeclaringType?.Namespace != CompilerServices)
                    continue;

                foreach (var operand in call.Operands)
                {
                    if (operand is not AddressOfOperand { Value: LocalVariable { Type: { } type } buffer } || !IsStateMachine(type) || !IsPlainStackSlot(buffer.Register.Name) || !TryGetStackOffset(buffer.Register.Name, out var offset))
                        continue;

                    var size = MetadataResolver.EstimateStructSize(type, method.AppContext.Binary.PointerSizeBytes);

                    // A buffer no wider than a pointer is left alone.
                    if (size > method.AppContext.Binary.PointerSizeBytes)
                        regions.Add((offset, size, buffer, block, i));
                }
            }

        return regions;
    }

    /// <summary>
    /// Locals that some instruction reads as a value.
    /// </summary>
    private static HashSet<LocalVariable> ValueReads(ISILControlFlowGraph graph)
    {
        var reads = new HashSet<LocalVariable>();

        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
            {
                // Leading operands that are not reads are skipped.
                var operands = instruction.OpCode switch
                               {
                                   OpCode.Call or OpCode.IndirectCall => 2,
                                   OpCode.CallVoid                    => 1,
                                   _                                  => instruction.Destination != null ? 1 : 0,
                               };

                for (var i = operands; i < instruction.Operands.Count; i++)
                    if (instruction.Operands[i] is LocalVariable used)
                        reads.Add(used);
            }

        return reads;
    }

    private static bool IsStateMachine(TypeAnalysisContext type)
    {
        foreach (var iface in type.InterfaceContexts)
            if (iface is { Namespace: CompilerServices, Name: "IAsyncStateMachine" })
                return true;

        return false;
    }

    /// <summary>
    /// A whole frame slot: not a sub-slot (`stack_38_0`) and not a parameter.
    /// </summary>
    private static bool IsPlainStackSlot(string? name) => name != null && name.StartsWith("stack_", StringComparison.Ordinal) && name.IndexOf('_', "stack_".Length) < 0;

    private static bool TryGetStackOffset(string name, out int offset)
    {
        var hex = name["stack_".Length..];
        var neg = hex.StartsWith("-", StringComparison.Ordinal);

        if (neg)
            hex = hex[1..];

        if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out offset))
            return false;

        if (neg)
            offset = -offset;

        return true;
    }
}
