/*
 * Recovers value-type arguments that an x64 caller builds in a stack-frame slot and passes by
 * address to a static method with one value-type parameter, then rewrites the stores that fill
 * that slot as per-field moves called tiles. Prepare finds qualifying calls and their frame slots,
 * marks callees as read-only or bounded, and hands them to Capture. Capture builds memory SSA over
 * a call-effect table and keeps the stores that exactly define each slot at the call. It splits
 * each store, or the load that fed it, into 4- or 8-byte tiles inserted as new moves. The instance
 * holds the resulting fills and a retention handle over the tile moves until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class MemoryComposedArgumentRecovery : IDisposable
{
    /// <summary>
    /// Composed fills found by Prepare; empty when no call qualified or memory SSA failed.
    /// </summary>
    internal readonly List<ValueTypeStackBufferRecovery.ComposedFill> Fills;
    /// <summary>
    /// Handle returned by the graph for the tile moves; it is held for the object's lifetime and
    /// released in Dispose.
    /// </summary>
    private readonly IDisposable retention;

    internal MemoryComposedArgumentRecovery(ISILControlFlowGraph graph, List<ValueTypeStackBufferRecovery.ComposedFill> fills)
    {
        this.Fills = fills;
        // Every tile's Move across all fills is passed to RetainForRecovery in one call.
        retention = graph.RetainForRecovery(fills.SelectMany(f => f.Tiles.Select(t => t.Move)));
    }

    /// <summary>
    /// Returns the single parameter only when the target is static, metadata declares exactly one
    /// parameter, and nothing overrides its signature. It also requires that the return is not an
    /// oversized structure and the parameter is a value type; otherwise it returns null.
    /// </summary>
    internal static ParameterAnalysisContext? OriginalInput(MethodAnalysisContext target)
    {
        if (!target.IsStatic || target.Definition?.parameterCount is not 1
            || target.Parameters is not [{ } parameter]
            || target.OverrideAttributes.HasValue || target.OverrideReturnType is not null
            || target.OverrideImplAttributes.HasValue || X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
            || parameter.OverrideParameterType is not null || parameter.OverrideAttributes.HasValue
            || !parameter.DefaultParameterType.IsValueType) return null;

        return parameter;
    }

    internal static IReadOnlyList<LoadField>? Fields(int size, Func<int, TypeAnalysisContext?> fieldAt)
    {
        // Layouts up to 32 bytes are accepted; zero, negative or larger sizes give null.
        if (size <= 0 || size > 32) return null;

        var fields = new List<LoadField>();

        // Walks the layout contiguously from offset 0, asking fieldAt for the type at each offset.
        // Every field must be exactly 4 or 8 bytes and fit in what remains, so padding, gaps or
        // smaller fields reject the whole layout. For example, size 12 with an int at 0 and a long
        // at 4 gives (0,4),(4,8), while size 16 with a lone int at 0 gives null.
        for (var offset = 0; offset < size;)
        {
            var fieldType = fieldAt(offset);
            var fieldSize = fieldType is null ? 0 : MemoryScalarRecovery.Size(fieldType.Type);
            if (fieldSize is not (4 or 8) || fieldSize > size - offset) return null;

            fields.Add(new(offset, fieldSize));
            offset += fieldSize;
        }

        return fields;
    }

    /// <summary>
    /// Types of 8 bytes or less are excluded even when their layout would split.
    /// </summary>
    internal static bool SupportsLayout(int size, Func<int, TypeAnalysisContext?> fieldAt)
        => size > 8 && Fields(size, fieldAt) is not null;

    internal static MemoryComposedArgumentRecovery? Prepare(MethodAnalysisContext method)
    {
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar)
            || method.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } graph
            || method.AppContext.Binary is not PE { is32Bit: false }
            || method.AppContext.InstructionSet is not X86InstructionSet) return null;

        // Maps each local that is assigned exactly once to its only definition; locals with
        // several definitions are left out, so chasing them never has to choose.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

        // Follows plain two-operand moves, with no numeric conversion or width extension, back to
        // the move that takes a local's address. The visited set stops cycles, and any other
        // definition ends the search with null.
        Instruction? AddressSource(object? value)
        {
            var visited = new HashSet<LocalVariable>();
            while (value is LocalVariable local && visited.Add(local) && definitions.TryGetValue(local, out var definition)
                   && definition is { OpCode: OpCode.Move, Operands: [_, _] }
                   && definition.NumericConversion is null && definition.WidthExtension is null)
            {
                if (definition.Operands[1] is AddressOfOperand { Value: LocalVariable }) return definition;
                value = definition.Operands[1];
            }

            return null;
        }

        IReadOnlyList<MethodAnalysisContext> Targets(Instruction call)
        {
            // The first operand must be a ulong code address. One address may map to several
            // methods, so candidates are kept only when their pointer matches exactly and they
            // have a metadata definition.
            if (call.Operands.Count == 0 || call.Operands[0] is not ulong pointer
                || !method.AppContext.MethodsByAddress.TryGetValue(pointer, out var candidates))
                return [];

            return candidates.Where(candidate => candidate.UnderlyingPointer == pointer && candidate.Definition is not null).ToArray();
        }

        MethodAnalysisContext? SingleTarget(Instruction call)
            => Targets(call) is [var only] ? only : null;

        var frame = new MemoryStorage("composed-frame");
        var inputs = new List<Input>();

        foreach (var call in graph.Instructions)
        {
            // The address argument is sought at operand 2 for OpCode.Call and at operand 1 for
            // other call instructions.
            var first = call.OpCode == OpCode.Call ? 2 : 1;
            if (call.IsCall && call.Operands.Count > first
                && AddressSource(call.Operands[first]) is { } address
                && address.Operands[1] is AddressOfOperand { Value: LocalVariable inputVariable }
                && MemoryValueModel.TryGetFrameOffset(inputVariable, out var inputOffset))
            {
                // Each candidate target with a qualifying parameter adds its own Input, so one
                // call can yield several inputs that differ only in Contract.
                foreach (var target in Targets(call))
                {
                    if (OriginalInput(target) is not { } parameter) continue;
                    var valueSize = X64CallingConventionResolver.GetValueTypeSize(parameter.DefaultParameterType);
                    if (!SupportsLayout(valueSize,
                            fieldOffset => MetadataResolver.FindFieldAtOffset(parameter.DefaultParameterType, fieldOffset, throwExceptions: false)?.FieldType))
                        continue;

                    inputs.Add(new(call, first, address, new(frame, inputOffset, valueSize), target));
                }
            }
        }

        // Without inputs, no further native analysis is done and the result holds no fills.
        if (inputs.Count == 0) return new(graph, []);

        // Native instructions are keyed by IP; if an IP repeats, the first instruction is kept.
        var native = X86Utils.Iterate(method).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First());

        var boundedCalls = new Dictionary<Instruction, MemoryLocation>();
        // Finds calls with exactly five operands and one resolvable target that
        // NativeBoundedStructReturnEffects contracts. The argument at operand 2 must address a
        // frame local, and Transport must accept it with no stores. The callee's first 129 native
        // instructions must then be proven, and the call's effects are later narrowed to that
        // location in Capture.
        foreach (var call in graph.Instructions.Where(row => row.OpCode == OpCode.Call))
        {
            if (SingleTarget(call) is not { } contractedCallee
                || !NativeBoundedStructReturnEffects.Contract(contractedCallee, out var width)
                || call.Operands.Count != 5 || AddressSource(call.Operands[2]) is not { } argumentAddress
                || argumentAddress.Operands[1] is not AddressOfOperand { Value: LocalVariable argumentVariable }
                || !MemoryValueModel.TryGetFrameOffset(argumentVariable, out var argumentOffset))
                continue;

            var location = new MemoryLocation(frame, argumentOffset, width);
            if (!Transport(native, new(call, 2, argumentAddress, location), [])) continue;

            var instructions = X86Utils.Iterate(contractedCallee).Take(129).ToArray();
            if (!NativeBoundedStructReturnEffects.Prove(instructions, width)) continue;

            boundedCalls.Add(call, location);
        }

        var readonlyCalls = new Dictionary<Instruction, bool>();
        // Memoized per call instruction. Only the first target's first 128 native instructions are
        // checked, and a call with no targets counts as not read-only; read-only calls lose their
        // ClobberStorage effects in Capture.
        bool IsPureCallee(Instruction call)
            => readonlyCalls.TryGetValue(call, out var known)
                ? known
                : readonlyCalls[call] = Targets(call) is { Count: > 0 } targets && NativeReadOnlyLeaf.Prove(X86Utils.Iterate(targets[0]).Take(128).ToArray());
        IReadOnlyList<LoadField>? TargetFields(Instruction load)
            => LoadFields(load, native, definitions, SingleTarget);

        // An input is kept only if Transport accepts its stores and its contract can be bound.
        // Binding means there is one target, or the stored values trace back to a call returning
        // the contract's parameter type.
        var fills = Capture(graph, method.FrameAccessWidths, frame, inputs,
            IsPureCallee,
            (input, stores) => Transport(native, input, stores) && CanBindInput(Targets(input.Call), input.Contract,
                contract => HasNominalSource(contract.Parameters[0].DefaultParameterType, stores.Select(t => t.Store), definitions, TargetFields, SingleTarget)),
            null,
            TargetFields,
            boundedCalls);

        // Each tile's new destination local is registered on the method so later stages see it.
        foreach (var composed in fills)
            foreach (var tile in composed.Tiles)
                method.Locals.Add((LocalVariable)tile.Move.Destination!);

        return new(graph, fills);
    }

    internal static List<ValueTypeStackBufferRecovery.ComposedFill> Capture(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction Call, int Position), int> widths, MemoryStorage frame, IReadOnlyList<Input> inputs,
        Func<Instruction, bool> readOnly, Func<Input, IReadOnlyList<(Instruction Store, int Source, int Width)>, bool> transport,
        Func<Instruction, bool>? splitLoad = null, Func<Instruction, IReadOnlyList<LoadField>?>? fieldLoad = null,
        IReadOnlyDictionary<Instruction, MemoryLocation>? boundedCalls = null,
        IReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>>? callClobbers = null)
    {
        // Copied into a mutable dictionary so the entries below can be replaced.
        var effectTable = MemoryValueModel.CaptureEffects(graph, widths, frame, callClobbers)
            .ToDictionary(p => p.Key, p => p.Value);

        // A bounded call's effects are narrowed only when its location lies in the same frame
        // storage used for inputs.
        if (boundedCalls is not null)
            foreach (var (call, location) in boundedCalls)
                if (location.Storage == frame && effectTable.TryGetValue(call, out var effects))
                    effectTable[call] = NativeBoundedStructReturnEffects.Bound(effects, location);

        foreach (var call in graph.Instructions.Where(r => r.IsCall))
            if (readOnly(call) && effectTable.TryGetValue(call, out var effects))
                effectTable[call] = effects.Where(e => e.Kind != MemoryEffectKind.ClobberStorage).ToArray();

        // A Read of the input slot is placed first in each consuming call's effects, which is why
        // its SSA read is looked up at index 0 below.
        foreach (var input in inputs)
            effectTable[input.Call] = [new(MemoryEffectKind.Read, input.Location), .. effectTable.GetValueOrDefault(input.Call, [])];

        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var memory = MemorySsa.Build(graph, effectTable, 250000, 2000);
        // Any SSA failure discards every input, not just the one being built.
        if (memory.Failure is not null) return [];

        var composed = new List<ValueTypeStackBufferRecovery.ComposedFill>();
        foreach (var input in inputs)
        {
            // Inputs whose slot is not fully defined by earlier memory writes at the call are
            // skipped.
            if (!memory.Reads.TryGetValue((input.Call, 0), out var inputRead) || !inputRead.IsFullyDefined) continue;

            var tiles = new List<(Instruction Def, int Source, int Width)>();
            var partitions = new Dictionary<Instruction, (Instruction Load, IReadOnlyList<LoadField> Fields)>();
            // Each slice must come from a store of a local by a two-operand Move that writes
            // exactly the slice width (4, 8 or 16) from source offset 0. Any other slice breaks
            // the loop, leaving the tiles short of the slot width so the check below drops the
            // input.
            foreach (var slice in inputRead.Slices)
            {
                var stored = slice.Definition;
                if (stored.Kind != MemoryDefinitionKind.Store || slice.SourceOffset != 0
                    || slice.Width is not (4 or 8 or 16)
                    || stored.Location.Width != slice.Width
                    || stored.Value is not LocalVariable value
                    || stored.Producer is not { OpCode: OpCode.Move, Operands: [_, _] } copy) break;
                // Slices wider than 4 bytes need the stored local's single-definition load to be
                // split by fieldLoad, or, for 8 bytes, by splitLoad into two 4-byte halves. The
                // field widths must add up to the slice width.
                if (slice.Width != 4)
                {
                    if (!definitions.TryGetValue(value, out var load)) break;
                    var fields = fieldLoad?.Invoke(load)
                        ?? (slice.Width == 8 && splitLoad?.Invoke(load) == true ? [new(0, 4), new(4, 4)] : null);
                    if (fields is null || fields.Sum(f => f.Width) != slice.Width) break;
                    partitions[copy] = (load, fields);
                }

                // The tile offset is relative to the start of the slot: a slot at frame offset
                // 0x20 and a store at 0x28 give source 8. The checked cast throws if the
                // difference overflows int.
                tiles.Add((copy, checked((int)(stored.Location.Offset - inputRead.Location.Offset)), slice.Width));
            }

            // Tiles must cover exactly the slot width before Transport is asked.
            if (tiles.Sum(t => t.Width) != input.Location.Width || !transport(input, tiles)) continue;

            var partitioned = new List<(Instruction Instruction, int Source, int Width)>();
            foreach (var (copy, source, width) in tiles)
            {
                // Stores with no recorded partition are 4-byte slices and become a single (0,4)
                // field using the copy's own source operand.
                var (load, fields) = partitions.GetValueOrDefault(copy);
                foreach (var field in fields ?? [new(0, 4)])
                {
                    var source2 = copy.Operands[1];
                    if (load is not null)
                    {
                        // The load's memory operand is moved by the field offset and narrowed to
                        // the field width, then used as the new move's source.
                        var operand = (MemoryOperand)load.Operands[1];
                        operand.Addend += field.Offset;
                        operand.ValueSize = field.Width;
                        source2 = operand;
                    }

                    // The name encodes the fill index and the byte offset in the slot, e.g. the
                    // second fill's field at byte 12 becomes memory_arg_tile_1_12.
                    var replacement = new LocalVariable("memoryTile", new Register(null,
                        $"memory_arg_tile_{composed.Count}_{source + field.Offset}"));
                    // The new move takes the index and address of the load, or of the copy when
                    // there is no load. It is inserted directly after that instruction in the same
                    // block.
                    var split = new Instruction(load?.Index ?? copy.Index, OpCode.Move, replacement, source2) { Address = load?.Address ?? copy.Address, PreservesReadTiming = true };
                    var block = graph.FindBlockByInstruction(load ?? copy);
                    block.Instructions.Insert(block.Instructions.IndexOf(load ?? copy) + 1, split);
                    partitioned.Add((split, source + field.Offset, field.Width));
                }
            }

            // The fill records the slot offset, its width, the tiles, and which call, operand
            // position and contract consume it.
            composed.Add(new((int)input.Location.Offset, input.Location.Width, partitioned, true)
            {
                Consumer = input.Call, ConsumerPosition = input.Position, ConsumerContract = input.Contract
            });
        }

        return composed;
    }

    /// <summary>
    /// Traces each store's value back through single definitions of non-call instructions. At a
    /// partitionable load whose base comes from a call to a resolvable target, it compares that
    /// target's return type with the expected type. It returns true only if at least one source
    /// matches and none differs.
    /// </summary>
    internal static bool HasNominalSource(TypeAnalysisContext expected, IEnumerable<Instruction> stores,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, IReadOnlyList<LoadField>?> partition,
        Func<Instruction, MethodAnalysisContext?> target)
    {
        var seen = new HashSet<LocalVariable>();
        var found = false;
        var conflict = false;

        void Visit(object? value)
        {
            // The seen set stops repeated visits and cycles through the definitions.
            if (value is not LocalVariable local || !seen.Add(local) || !definitions.TryGetValue(local, out var definition)) return;

            if (definition is { Operands: [LocalVariable, MemoryOperand { Base: LocalVariable loadArgument }] } && partition(definition) is not null
                && definitions.TryGetValue(loadArgument, out var producer) && target(producer) is { } producerTarget)
            {
                if (ValueTypeStackBufferRecovery.SameSnapshotType(expected, producerTarget.DefaultReturnType)) found = true;
                else conflict = true;
                return;
            }

            // Calls end the trace; their argument operands are not followed.
            if (!definition.IsCall)
                foreach (var operand in definition.Operands.Skip(1))
                    Visit(operand);
        }

        foreach (var store in stores)
            if (store.Operands.Count == 2) Visit(store.Operands[1]);

        return found && !conflict;
    }

    /// <summary>
    /// True only when exactly one target's original input has the expected type.
    /// </summary>
    internal static bool UniqueNominalInput(IEnumerable<MethodAnalysisContext> targets, TypeAnalysisContext expected)
        => targets.Count(t => OriginalInput(t) is { } parameter && ValueTypeStackBufferRecovery.SameSnapshotType(parameter.DefaultParameterType, expected)) == 1;

    internal static bool CanBindInput(IReadOnlyList<MethodAnalysisContext> targets, MethodAnalysisContext? contract,
        Func<MethodAnalysisContext, bool> nominalSource)
    {
        // A single target needs no disambiguation by contract.
        if (targets.Count == 1) return true;
        return contract is { } target && OriginalInput(target) is { } input
            && UniqueNominalInput(targets, input.DefaultParameterType) && nominalSource(target);
    }

    internal static bool CanSplitLoad(Instruction load, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, MethodAnalysisContext?> target)
    {
        var fields = LoadFields(load, native, definitions, target);
        // True only for loads that split into exactly two 4-byte fields, which in practice means
        // 8-byte loads.
        return fields is [{ Width: 4 }, { Width: 4 }];
    }

    internal static IReadOnlyList<LoadField>? LoadFields(Instruction load, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, MethodAnalysisContext?> target)
    {
        // The load must read [base+addend] where base comes from a call to a non-generic method
        // that returns an oversized structure with its original signature. The native instruction
        // at the same address must be the matching mov form, based on RAX with no index, segment
        // or mask. It must use the same displacement and the same destination register, compared
        // by full register name for general-purpose registers.
        if (load is not { OpCode: OpCode.Move, Operands: [LocalVariable result, MemoryOperand memory] }
            || load.NumericConversion is not null || load.WidthExtension is not null
            || memory.ValueSize is not (4 or 8 or 16) || memory.Index is not null || memory.Base is not LocalVariable address
            || !definitions.TryGetValue(address, out var producer) || producer.OpCode != OpCode.Call
            || target(producer) is not { } producerTarget
            || !X64CallingConventionResolver.IsReturningAnOversizedStructure(producerTarget)
            || producerTarget.DeclaringType is GenericInstanceTypeAnalysisContext || producerTarget.GenericParameters.Count != 0
            || producerTarget.DeclaringType?.GenericParameters.Count != 0
            || !CallFrameOutputRecovery.HasOriginalSignature(producerTarget)
            || !native.TryGetValue(load.Address, out var instruction)
            || (memory.ValueSize == 4 && instruction.Code is not (Code.Mov_r32_rm32 or Code.Movss_xmm_xmmm32))
            || (memory.ValueSize == 8 && instruction.Code is not (Code.Mov_r64_rm64 or Code.Movsd_xmm_xmmm64))
            || (memory.ValueSize == 16 && instruction.Code is not Code.Movups_xmm_xmmm128)
            || instruction.MemorySize.GetInfo().Size != memory.ValueSize || instruction.MemoryBase != Iced.Intel.Register.RAX
            || instruction.MemoryIndex != Iced.Intel.Register.None || instruction.SegmentPrefix != Iced.Intel.Register.None
            || instruction.OpMask != 0 || instruction.MemoryDisplacement64 != (ulong)memory.Addend
            || !string.Equals((memory.ValueSize <= 8 && instruction.Op0Register.IsGPR() ? instruction.Op0Register.GetFullRegister() : instruction.Op0Register).ToString(), result.Register.Name,
                StringComparison.OrdinalIgnoreCase))
            return null;

        var outputSize = X64CallingConventionResolver.GetValueTypeSize(producerTarget.DefaultReturnType);
        // The load must lie wholly inside the returned structure: for a 24-byte return, an 8-byte
        // load is allowed at addends 0 through 16.
        if (memory.Addend < 0 || memory.Addend > outputSize - memory.ValueSize) return null;

        // Field types are looked up at the load's addend plus each offset, so the fields are
        // relative to the start of the load.
        return Fields(memory.ValueSize,
            offset => MetadataResolver.FindFieldAtOffset(producerTarget.DefaultReturnType, (int)memory.Addend + offset, throwExceptions: false)?.FieldType);
    }

    /// <summary>
    /// Position is the operand index of the address argument; Contract is the callee whose
    /// parameter defines the slot layout.
    /// </summary>
    internal sealed record Input(Instruction Call, int Position, Instruction Address, MemoryLocation Location, MethodAnalysisContext? Contract = null);

    /// <summary>
    /// Offset is relative to the start of the loaded or stored value, not the frame.
    /// </summary>
    internal readonly record struct LoadField(int Offset, int Width);

    /// <summary>
    /// Releases the handle taken over the tile moves in the constructor.
    /// </summary>
    public void Dispose() => retention.Dispose();
}
