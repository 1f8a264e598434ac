/*
 * Recovers values that a method stores into a stack-frame slot and later reads back, so each such
 * read can use the stored local or field instead of the frame slot. Prepare screens a method, gets
 * proof from NativeFrameReadEffects, and calls Capture. Capture keeps only reads whose single
 * writer is an exact plain move, and inserts one capture move after each such writer. Apply
 * rewrites each read operand to its capture local once the value's type is certified, and may run
 * repeatedly; each (read, operand) pair is rewritten at most once. Dispose turns every capture
 * move that no rewrite used into a Nop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal sealed class FrameHomeReadRecovery : IDisposable
{
    private readonly ISILControlFlowGraph graph;
    private readonly IReadOnlyList<Binding> bindings;
    private readonly IDisposable retention;
    private readonly Func<bool> current;
    private readonly Func<Binding, TypeAnalysisContext, bool> domain;
    /// <summary>
    /// Holds the (read instruction, operand index) pairs already rewritten; Apply skips them, and
    /// Dispose keeps a capture move only if one of its bindings appears here.
    /// </summary>
    private readonly HashSet<(Instruction Read, int Operand)> applied = new();
    internal FrameHomeReadRecovery(ISILControlFlowGraph graph, IReadOnlyList<Binding> bindings,
        Func<bool>? current = null, Func<Binding, TypeAnalysisContext, bool>? domain = null)
    {
        this.graph = graph;
        this.bindings = bindings;
        // Without gates, Apply always proceeds and every certified type is accepted.
        this.current = current ?? (() => true);
        this.domain = domain ?? ((_, _) => true);
        // Both capture moves and reads are retained in the graph until Dispose releases them.
        retention = graph.RetainForRecovery(
            bindings.SelectMany(b => new[] { b.Capture, b.Read }));
    }

    internal static FrameHomeReadRecovery? Prepare(MethodAnalysisContext method)
    {
        // Cheap screens come before the native proof: aggregates must be modelled, a graph must
        // exist, and some read operand must hit an (offset, width) pair that a plain
        // local-or-field store writes.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates)) return null;
        if (method.ControlFlowGraph is not { } graph) return null;
        // Collects the (offset, width) frame slots written by non-converting two-operand moves
        // whose source is a local or field.
        var stores = graph.Instructions.Where(r =>
            r.OpCode == OpCode.Move && r.Operands.Count == 2
            && !r.NumericConversion.HasValue && !r.WidthExtension.HasValue
            && r.Operands[1] is LocalVariable or FieldReference
            && TryFrameAccess(r.Operands[0], method.FrameAccessWidths.GetValueOrDefault((r, 0)),
                out var offset, out var width))
            .Select(r =>
        {
            TryFrameAccess(r.Operands[0], method.FrameAccessWidths.GetValueOrDefault((r, 0)), out var o, out var w);
            return (o, w);
        }).ToHashSet();
        if (!graph.Instructions.Any(r => ReadOperands(r).Any(i =>
                TryFrameAccess(r.Operands[i], method.FrameAccessWidths.GetValueOrDefault((r, i)), out var o, out var w)
                && stores.Contains((o, w))))) return null;
        // The reason from the native builder is logged whether or not it succeeded.
        var native = NativeFrameReadEffects.TryBuild(method, out var nativeReason);
        if (LayoutProbe.Enabled) LayoutProbe.RecordNote("frame-home-read-proof", method.FullName,
            method.UnderlyingPointer.ToString("X"), nativeReason);
        if (native is null) return null;
        var graphBindings = Capture(graph, native.Frame,
            native.Effects, native.Calls, method.FrameAccessWidths,
            native.Transport, native.MissingBefore,
            LayoutProbe.Enabled ? clause => LayoutProbe.RecordNote("frame-home-read-refusal",
                method.FullName, method.UnderlyingPointer.ToString("X"), clause) : null);
        if (LayoutProbe.Enabled)
            LayoutProbe.RecordNote("frame-home-read-bindings", method.FullName,
                method.UnderlyingPointer.ToString("X"), "planned=" + graphBindings.Count);
        if (graphBindings.Count == 0) return null;
        // A store shared by several reads yields one capture local, so Distinct registers each
        // local once.
        foreach (var local in graphBindings.Select(b => b.Value).Distinct())
            method.Locals.Add(local);
        // Apply is gated on every native call effect still being valid, and each type is checked
        // against the native domain for its read.
        return new FrameHomeReadRecovery(graph, graphBindings,
            () => native.Calls.Values.All(c => c.StillValid()),
            (binding, type) => native.MatchesDomain(binding.Read, type));
    }

    internal bool Apply() => Apply(binding =>
    {
        // The certified type comes from the capture's source: a local counts only if it is not
        // itself a frame slot and its type did not come from a sibling slot version.
        var type = binding.Capture.Operands[1] switch
        {
            LocalVariable local when !local.TypeFromSiblingSlotVersion
                && !MemoryValueModel.TryGetFrameOffset(local, out _) => local.Type,
            FieldReference field => field.Field.FieldType,
            _ => null
        };
        if (type is null || type is WrappedTypeAnalysisContext) return null;
        // Enums are sized by their underlying type, for example an int-backed enum gives 4.
        var size = MemoryScalarRecovery.Size((type.IsEnumType ? type.EnumUnderlyingType : null)?.Type ?? type.Type);
        // Reference-like types have no scalar size here and are treated as 8-byte pointers.
        if (size == 0 && !type.IsValueType
            && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
                or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT)
            size = 8;
        // A type is accepted only when its size equals the read width; a string field read with
        // width 4 gives 8 != 4 and is refused.
        return size == binding.Width ? type : null;
    });

    internal static List<Binding> Capture(ISILControlFlowGraph graph, MemoryStorage frame,
        IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> effects,
        IReadOnlyDictionary<Instruction, FrameHomeCallEffects> calls,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        Func<Instruction, Instruction, long, int, bool> transport,
        IReadOnlyCollection<Instruction>? missingBefore = null, Action<string>? refusal = null)
    {
        void Refuse(Instruction read, string clause) => refusal?.Invoke(read.Address.ToString("X") + ":" + clause);
        // Every frame-addressed read operand is collected, except reads listed in missingBefore.
        var reads = graph.Instructions
            .SelectMany(r => ReadOperands(r).Select(i => (Read: r, Operand: i)))
            .Where(p => TryFrameAccess(p.Read.Operands[p.Operand], widths.GetValueOrDefault((p.Read, p.Operand)), out _, out _)
                && !(missingBefore?.Contains(p.Read) ?? false))
            .ToArray();
        var requests = reads.ToDictionary(p => p, p =>
        {
            TryFrameAccess(p.Read.Operands[p.Operand], widths.GetValueOrDefault((p.Read, p.Operand)), out var offset, out var width);
            return new FrameHomeReadRequest(p.Read, new MemoryLocation(frame, offset, width), FrameHomeReadPosition.Before);
        });
        // Each store effect becomes an After request so versions can be tracked past its writer.
        var storeRequests = effects.SelectMany(p => p.Value.Where(e => e.Kind == MemoryEffectKind.Store)
            .Select(e => new FrameHomeReadRequest(p.Key, e.Location, FrameHomeReadPosition.After))).Distinct().ToArray();
        var versions = FrameHomeVersions.Build(graph, frame, effects, requests.Values.Concat(storeRequests), calls, 250000, 2000);
        // If building versions fails, the whole method is refused and nothing is inserted into the
        // graph.
        if (versions.Failure != null)
        {
            refusal?.Invoke(versions.Failure);
            return new List<Binding>();
        }
        var planned = new List<(Instruction Store, Instruction Read, int Operand, int Width)>();
        foreach (var pair in reads)
        {
            var read = pair.Read;
            var request = requests[pair];
            // Refusals are checked in order, and only the first failing clause is reported for a
            // read.
            if (!versions.TryGetUniqueStore(request, out var store, 250000))
                Refuse(read, "no-unique-store");
            else if (store.SourceOffset != 0 || store.Definition.Location != request.Location)
                Refuse(read, "partial-writer-view");
            else
            {
                var producer = store.Definition.Producer;
                // The writer must be a plain two-operand move of a local or field into exactly the
                // requested offset and width, and its After request must be among those given to
                // the version builder.
                if (producer is not { OpCode: OpCode.Move, Operands: { Count: 2 } }
                    || producer.NumericConversion.HasValue || producer.WidthExtension.HasValue
                    || !TryFrameAccess(producer.Operands[0], widths.GetValueOrDefault((producer, 0), request.Location.Width),
                        out var offset, out var width)
                    || offset != request.Location.Offset || width != request.Location.Width
                    || producer.Operands[1] is not (LocalVariable or FieldReference)
                    || !storeRequests.Contains(new FrameHomeReadRequest(producer, request.Location, FrameHomeReadPosition.After)))
                    Refuse(read, "unsupported-producer");
                else if (!versions.CanForward(new FrameHomeReadRequest(producer, request.Location, FrameHomeReadPosition.After),
                             request, 250000))
                    Refuse(read, "read-timing");
                else if (!transport(producer, read, request.Location.Offset, request.Location.Width))
                    Refuse(read, "native-transport");
                else
                    planned.Add((producer, read, pair.Operand, request.Location.Width));
            }
        }
        var result = new List<Binding>();
        var captures = new Dictionary<Instruction, (Instruction Capture, LocalVariable Value)>();
        foreach (var (store, read, operand, width) in planned)
        {
            // A store serving several reads gets a single capture move and local.
            if (!captures.TryGetValue(store, out var capture))
            {
                var name = "frame_read_value_" + store.Index;
                var value = new LocalVariable(name, new Register(null, name, -1), null);
                // The capture copies the store's source operand into a fresh local, keeping the
                // store's index and address, and is inserted right after the store.
                var move = new Instruction(store.Index, OpCode.Move, new object[] { value, store.Operands[1] })
                {
                    Address = store.Address,
                    PreservesReadTiming = true
                };
                var block = graph.FindBlockByInstruction(store);
                block.Instructions.Insert(block.Instructions.IndexOf(store) + 1, move);
                capture = (move, value);
                captures.Add(store, capture);
            }
            result.Add(new Binding(store, capture.Capture, read, capture.Value, read.Operands[operand], width, operand, read.OpCode));
        }
        return result;
    }

    internal bool Apply(Func<Binding, TypeAnalysisContext?> certifyValue)
    {
        // If the native call effects are no longer valid, nothing is rewritten.
        if (!current()) return false;
        var changed = false;
        var live = graph.Instructions;
        foreach (var binding in bindings)
        {
            if (applied.Contains((binding.Read, binding.Operand))) continue;
            // A binding is skipped if the read or capture left the graph, the read's opcode
            // changed, the operand is no longer a read operand, or the operand object was replaced
            // since planning.
            if (!live.Contains(binding.Read) || !live.Contains(binding.Capture)
                || binding.Read.OpCode != binding.ReadOpcode
                || !ReadOperands(binding.Read).Contains(binding.Operand)
                || !ReferenceEquals(binding.Read.Operands[binding.Operand], binding.OriginalRead)) continue;
            // The capture must still be a plain two-operand move into the binding's own local.
            if (binding.Capture is not ({ OpCode: OpCode.Move } capture)
                || capture.Operands is not { Count: 2 }
                || capture.NumericConversion.HasValue
                || capture.WidthExtension.HasValue
                || !ReferenceEquals(capture.Destination, binding.Value)) continue;
            var type = certifyValue(binding);
            if (type is null || !domain(binding, type)) continue;
            binding.Value.Type = type;
            binding.Read.Operands[binding.Operand] = binding.Value;
            // A move whose destination took its type from a sibling slot version gets the
            // certified type, and its flag is cleared.
            if (binding.Read.OpCode == OpCode.Move && binding.Read.Destination is LocalVariable result && result.TypeFromSiblingSlotVersion)
            {
                result.Type = type;
                result.TypeFromSiblingSlotVersion = false;
            }
            _ = applied.Add((binding.Read, binding.Operand)); changed = true;
        }
        return changed;
    }
    internal sealed record Binding(Instruction Store, Instruction Capture, Instruction Read,
        LocalVariable Value, object OriginalRead, int Width, int Operand = 1, OpCode ReadOpcode = OpCode.Move);
    internal static bool TryFrameAccess(object operand, int recordedWidth,
        out long offset, out int width)
    {
        // A bare local needs a recorded width; memory and field operands fall back to their own
        // size when none is recorded.
        offset = 0; width = recordedWidth;
        try
        {
            switch (operand)
            {
                case LocalVariable local:
                    return width > 0 && MemoryValueModel.TryGetFrameOffset(local, out offset);
                case MemoryOperand { Scale: 0, Base: LocalVariable pointer, Index: null } memory:
                    if (!MemoryValueModel.TryGetFrameOffset(pointer, out offset)) return false;
                    // Overflowing offset sums are caught below and reported as not a frame access.
                    offset = checked(offset + memory.Addend);
                    if (width == 0) width = memory.ValueSize;
                    return width > 0;
                case FieldReference { Local: LocalVariable root } field when !field.IsStaticRooted:
                    if (!MemoryValueModel.TryGetFrameOffset(root, out offset)) return false;
                    // Offsets add along the parent chain; for example, a root at 0x20 with field
                    // offsets 8 and 4 gives 0x2C.
                    for (FieldReference? step = field; step != null; step = step.Parent)
                        offset = checked(offset + step.Offset);
                    if (width == 0) width = field.Access?.Item2 ?? 0;
                    return width > 0;
            }
        }
        catch (OverflowException) { return false; }
        return false;
    }
    private static IEnumerable<int> ReadOperands(Instruction row)
    {
        // Converting or width-extending instructions contribute no read operands.
        if (row.NumericConversion.HasValue || row.WidthExtension.HasValue) yield break;
        switch (row.OpCode)
        {
            case OpCode.Move: case OpCode.Add: case OpCode.Subtract: case OpCode.Multiply:
            case OpCode.Divide: case OpCode.Modulo: case OpCode.SquareRoot: case OpCode.Abs:
            case OpCode.RotateLeft: case OpCode.ShiftLeft: case OpCode.ShiftRight:
            case OpCode.And: case OpCode.Or: case OpCode.Xor: case OpCode.Not:
            case OpCode.Negate: case OpCode.CheckEqual: case OpCode.CheckGreater:
            case OpCode.CheckLess: case OpCode.CheckNotEqual: case OpCode.CheckGreaterOrEqual:
            case OpCode.CheckLessOrEqual:
                // Operand 0 is the destination, so reads start at index 1.
                for (var i = 1; i < row.Operands.Count; i++) yield return i; break;
        }
    }
    /// <summary>
    /// True once at least one read has been rewritten.
    /// </summary>
    internal bool HasPublished => applied.Count != 0;
    public void Dispose()
    {
        retention.Dispose();
        // A capture move shared by several bindings survives if any one of them was applied.
        foreach (var capture in bindings.Select(b => b.Capture).Distinct())
            if (!bindings.Any(b => ReferenceEquals(b.Capture, capture) && applied.Contains((b.Read, b.Operand))))
                (capture.OpCode, capture.Operands) = (OpCode.Nop, []);
    }
}
