/*
 * Rewrites narrow reads from a stack-frame slot into field reads from a fresh local snapshot of
 * the value-type local that was spilled there, or into a call to a proven getter when the field is
 * private. Run applies a chain of gates: scalar value model, no exceptional entries, a 64-bit PE
 * binary, an existing value-type frame spill, readable native rows, represented calls and frame
 * coordinates. It then builds memory effects and hands Rewrite closures that tie each ISIL row
 * back to its native instruction. Rewrite uses MemorySsa to find the one store behind each slot
 * read. It proves where that store's value came from with ProvenSource and maps the read's offset
 * and width to a field path with View. After checking every use of the read's destination, it
 * inserts the snapshot and retargets the read. The homes map keeps a single snapshot per spilling
 * copy, and any change clears the method's InitialMemorySsa.
 */
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NominalFrameReadRecovery
{
    /// <summary>
    /// Returns true only when at least one read was rewritten; each early false leaves the method
    /// and its graph untouched.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar)) return false;
        if (method.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } graph) return false;
        if (method.AppContext.Binary is not PE { is32Bit: false }) return false;
        // This is a cheap prefilter: some move must store a VALUETYPE or GENERICINST local into a
        // frame slot, otherwise no slot read can have a spilled aggregate behind it.
        if (!graph.Instructions.Any(row => row is
            {
                OpCode: OpCode.Move,
                Operands: [LocalVariable { } destination, LocalVariable { } source] operands
            } && MemoryValueModel.TryGetFrameOffset(destination, out _) && source.Type is { IsValueType: true } type &&
                                            (type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE ||
                                             type.Type == Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST))) return false;

        // A null result abandons the pass; the rows are needed both for native matching and for
        // clobber effects.
        var nativeRows = NativeAggregateLaneConstantArgumentProof.Read(method, requireClosedEntries: true);
        if (nativeRows == null) return false;

        if (!NativeFrameCallFootprints.CallsRepresented(graph, nativeRows)) return false;

        // The frame is built with an empty extra set and a predicate that accepts every row;
        // SourceCopy and FrameAccess later use it to turn a native base plus displacement at an IP
        // into a frame offset.
        if (!NativeFrameCoordinates.TryBuild(
                nativeRows,
                [],
                _ => true,
                out var frame,
                out _)) return false;

        // Native rows are keyed by IP so that an ISIL row can be matched through its Address;
        // ToDictionary throws if two rows share an IP.
        var instructions = nativeRows.ToDictionary(n => n.IP);
        // These per-instruction memory effects, including call clobbers from FrameClobbers, are
        // the only input MemorySsa gets in Rewrite.
        var effects = MemoryValueModel.CaptureEffects(
            graph,
            method.FrameAccessWidths,
            new("nominal-frame"),
            AggregateCallOutputs.FrameClobbers(method, nativeRows));

        // View runs with allowPrivate set so private fields reach the getter proof. A parameter
        // counts as a source only if its index is in range, the method keeps its original
        // signature and the declared type is the very same object. A copy counts only through
        // SourceCopy. Getters are tried only for generic instances with single-field paths.
        return Rewrite(method, effects, (type, offset, width) => View(type, offset, width, true),
            (source, type, body) => ProvenSource(source, type, body, parameter =>
                    parameter.ParameterIndex < method.Parameters.Count &&
                    CallFrameOutputRecovery.HasOriginalSignature(method) &&
                    ReferenceEquals(method.Parameters[parameter.ParameterIndex].DefaultParameterType, type),
                (copy, extent) => instructions.TryGetValue(copy.Address, out var native) &&
                                  SourceCopy(copy, native, extent, frame)),
            (type, field) => type is GenericInstanceTypeAnalysisContext instance && field.Path.Length == 1 &&
                             NativeInlinePairGetterProof.TryProveReferenceGetter(
                                 method, instance, field.Offset,
                                 out var getter, out _)
                ? getter
                : null,
            (row, operand, offset, width) => instructions.TryGetValue(row.Address, out var native) &&
                                             FrameAccess(native, operand, offset, width, frame));
    }

    /// <summary>
    /// This overload accepts public fields only.
    /// </summary>
    internal static AggregateValueModel.FieldView? View(
        TypeAnalysisContext type,
        int offset,
        int width) => View(type, offset, width, false);

    internal static AggregateValueModel.FieldView? View(
        TypeAnalysisContext type,
        int offset,
        int width,
        bool allowPrivate)
    {
        // Rejects enums, overridden or open generic types, unknown inline size and out-of-range
        // slices; with size 16 and width 8, offsets 0 to 8 pass.
        if (!type.IsValueType || type.IsEnumType || type.Definition is null ||
            type.OverrideAttributes is not null || type.OverrideBaseType is not null ||
            GenericInstantiation.HasAnyGenericParameters(type) ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) ||
            offset < 0 || width <= 0 || offset > size - width) return null;

        // The path holds the owners on the current recursion chain so that a type nesting itself
        // ends the search instead of looping.
        HashSet<TypeAnalysisContext> path = [];
        return Find(type, offset, 0, [], []);

        AggregateValueModel.FieldView? Find(
            TypeAnalysisContext owner,
            int relative,
            int basis,
            FieldAnalysisContext[] parents,
            int[] offsets)
        {
            // Nesting deeper than 16 fields, or revisiting an owner already on the chain, yields
            // null.
            if (parents.Length >= 16 || !path.Add(owner)) return null;
            try
            {
                var computed = GenericFieldLayout.NeedsComputedLayout(owner);
                var layout = computed ? GenericFieldLayout.Get(owner) : null;
                // When a layout must be computed, a missing layout or one whose widths are stood
                // in stops the lookup.
                if (computed && (layout is null || layout.WidthsAreStoodIn)) return null;

                List<(FieldAnalysisContext Field, int Offset, int Size)> containing = [];
                foreach (var original in owner.Fields.Where(f => !f.IsStatic))
                {
                    // Any field carrying override data or lacking backing data aborts the whole
                    // lookup rather than being skipped.
                    if (original.BackingData is null || original.OverrideOffset is not null ||
                        original.OverrideAttributes is not null || original.OverrideFieldType is not null)
                        return null;
                    var field = owner is GenericInstanceTypeAnalysisContext instance
                        ? original.MakeConcreteGenericField(instance.GenericArguments)
                        : original;

                    // Placements are matched to the definition field by reference, and a computed
                    // layout must give exactly one placement per field.
                    GenericFieldLayout.FieldPlacement[]? placements = layout?.Fields
                        .Where(p => ReferenceEquals(p.DefinitionField, original))
                        .ToArray();
                    if (computed && placements is not { Length: 1 }) return null;

                    var placement = computed ? placements![0] : (GenericFieldLayout.FieldPlacement?)null;
                    var start = placement is { } placed ? placed.Offset : field.Offset;
                    if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(field.FieldType, 8, 0, false,
                            out var size, out _) || start < 0 || size <= 0) return null;

                    // This is a half-open interval overlap test done in long so that offset plus
                    // size cannot overflow int.
                    if ((long)relative < (long)start + (long)size && start < (long)relative + (long)width)
                        containing.Add((field, start, size));
                }

                // Exactly one field may overlap, and it must contain the whole range; a read that
                // straddles two fields fails. Private fields fail unless allowPrivate is set.
                if (containing is not [{ } selected] || relative < selected.Offset ||
                    (long)relative > (long)selected.Offset + (long)selected.Size - width ||
                    (!allowPrivate && selected.Field.Visibility != FieldAttributes.Public)) return null;

                var selectedParents = parents.Append(selected.Field).ToArray();
                // Offsets accumulate from the outermost type; checked throws on int overflow
                // instead of wrapping.
                var selectedOffsets = offsets.Append(checked(basis + selected.Offset)).ToArray();
                // This is a leaf when the range exactly matches the field and the field is
                // primitive or a reference kind; the FieldView keeps the caller's original offset
                // and width.
                if (relative == selected.Offset && width == selected.Size &&
                    (AggregateValueModel.PrimitiveWidth(selected.Field.FieldType.Type) > 0 ||
                        (!selected.Field.FieldType.IsValueType &&
                         selected.Field.FieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                             or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
                             or Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or
                             Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST)))
                    return new(selectedParents, selectedOffsets, offset, width);

                // A partial cover of a nested struct recurses with the offset rebased to that
                // field; a partial cover of any other field fails.
                return selected.Field.FieldType.IsValueType
                    ? Find(selected.Field.FieldType, relative - selected.Offset,
                        checked(basis + selected.Offset), selectedParents, selectedOffsets)
                    : null;
            }
            finally
            {
                // Popping the owner in finally lets sibling branches reuse the same type while
                // still catching cycles.
                path.Remove(owner);
            }
        }
    }

    /// <summary>
    /// Walks backward from source through single-writer whole-value copies until it reaches a call
    /// that returns the type by value or an original parameter. Each hop must carry the identical
    /// type object, and the seen set makes a copy cycle end in false.
    /// </summary>
    internal static bool ProvenSource(
        LocalVariable source,
        TypeAnalysisContext type,
        ISILControlFlowGraph graph,
        Func<LocalVariable, bool>? originalParameter = null,
        Func<Instruction, int, bool>? wholeCopy = null)
    {
        // Each local is mapped to every row that writes it; a local with no entry has no writer in
        // the graph.
        var providers = graph.Instructions
            .Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());

        HashSet<LocalVariable> seen = [];
        while (seen.Add(source))
        {
            if (!ReferenceEquals(source.Type, type)) return false;
            // An unwritten parameter is decided by originalParameter; without that callback the
            // answer is false.
            if (source.ParameterIndex >= 0 && !providers.ContainsKey(source))
                return originalParameter?.Invoke(source) ?? false;
            // More than one writer would make the value's origin ambiguous, so exactly one is
            // required.
            if (!providers.TryGetValue(source, out var source_providers) || source_providers is not [{ } provider])
                return false;

            // A call qualifies when the callee keeps its original signature, returns this exact
            // type, and either returns it in registers or has a recovered return buffer.
            if (provider.OpCode == OpCode.Call && provider.Operands[0] is MethodAnalysisContext returns &&
                CallFrameOutputRecovery.HasOriginalSignature(returns) &&
                ReferenceEquals(returns.ReturnType, type) &&
                (!X64CallingConventionResolver.IsReturningAnOversizedStructure(returns) ||
                    provider.ReturnBufferRecovered)) return true;

            // Any other writer must be a plain local-to-local move with no conversion or
            // extension, and wholeCopy must confirm that the native move carries the full inline
            // size.
            if (provider is not
                {
                    OpCode: OpCode.Move,
                    Operands: [LocalVariable, LocalVariable { } next] copy,
                    NumericConversion: null,
                    WidthExtension: null
                } ||
                !(GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false,
                          out var inline_size, out _) &&
                  wholeCopy is not null && wholeCopy(provider, inline_size))) return false;
            source = next;
        }

        return false;
    }

    // Size/format width are separate facts. An assembler choice such as
    // mov rax,r64 is still one whole 64-bit domain; the declared width remains
    // the representation being proved.
    internal static bool WholeCopy(Iced.Intel.Instruction native, int extent)
    {
        // Prefixes, a segment override, masking or a non-register destination all disqualify the
        // move.
        if (extent <= 0 || native.IsInvalid || native.HasLockPrefix || native.HasRepPrefix ||
            native.HasRepnePrefix || native.SegmentPrefix != Register.None || native.OpMask != Register.None ||
            native.Op0Kind != OpKind.Register) return false;

        // The moved width comes from the mnemonic, or from the destination register for mov. For
        // example, movss moves 4 bytes, so extent 8 fails, while movups moves 16 bytes, so a
        // 12-byte value passes.
        var width = native.Mnemonic switch
        {
            Mnemonic.Movd or Mnemonic.Movss => 4,
            Mnemonic.Movq or Mnemonic.Movsd => 8,
            Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movups => 16,
            Mnemonic.Mov => native.Op0Register.GetSize(),
            _ => 0
        };

        // A register source must be at least that wide; a memory source must be exactly that wide.
        return width >= extent && native.Op1Kind switch
        {
            OpKind.Register => native.Op1Register.GetSize() >= width,
            OpKind.Memory => native.MemorySize.GetSize() == width,
            _ => false
        };
    }

    /// <summary>
    /// Checks that an ISIL local-to-local copy and its native instruction agree on the destination
    /// register and on the source, which may be a register, a frame slot (the spill-reload case
    /// checked through FrameAccess) or memory addressed by the source register.
    /// </summary>
    internal static bool SourceCopy(
        Instruction row,
        Iced.Intel.Instruction native,
        int extent,
        NativeFrameCoordinates frame)
    {
        if (row.Operands is not [LocalVariable { } to, LocalVariable { } from] ||
            !WholeCopy(native, extent)) return false;
        // The ISIL register name is parsed case-insensitively and compared by full register, so
        // eax and rax match.
        if (!Enum.TryParse(to.Register.Name, true, out Register destination) ||
            destination.GetFullRegister() != native.Op0Register.GetFullRegister()) return false;

        // Spill→reload copies are representation edges.
        if (native.Op1Kind == OpKind.Memory && MemoryValueModel.TryGetFrameOffset(from, out var slot))
            return !from.IsThis && (from.ParameterIndex < 0 || extent <= 8) &&
                   FrameAccess(native, 1, slot, native.MemorySize.GetSize(), frame);
        if (!Enum.TryParse(from.Register.Name, true, out Register source)) return false;
        // A memory source is accepted only for values over 8 bytes read from plain [base] with no
        // index or displacement, where base is the 64-bit register held by the source local.
        return native.Op1Kind == OpKind.Register
            ? source.GetFullRegister() == native.Op1Register.GetFullRegister()
            : extent > 8 && native is { MemoryIndex: Register.None, MemoryDisplacement64: 0 } &&
              source.IsGPR64() && source == native.MemoryBase;
    }

    /// <summary>
    /// True when the given operand is a frame memory access that resolves to exactly offset, is
    /// width bytes wide, and pairs with a register at least that wide on the other operand.
    /// </summary>
    internal static bool FrameAccess(
        Iced.Intel.Instruction native,
        int operand,
        long offset,
        int width,
        NativeFrameCoordinates frame)
    {
        // TryOffset resolves base plus displacement at this IP to a frame offset; an indexed
        // address, or a failure to resolve it, rejects the access.
        if (native.IsInvalid || native.HasLockPrefix || native.HasRepPrefix || native.HasRepnePrefix ||
            native.SegmentPrefix != Register.None || native.OpMask != Register.None || operand is not (0 or 1) ||
            native.GetOpKind(operand) != OpKind.Memory || native.MemoryIndex != Register.None ||
            native.MemorySize.GetSize() != width ||
            !frame.TryOffset(native.IP, native.MemoryBase, (long)native.MemoryDisplacement64, out var observed) ||
            observed != offset) return false;

        // SSE moves fix the transfer size, and it must equal width; for example, movd with an
        // 8-byte slot fails while movq passes.
        var representation = native.Mnemonic switch
        {
            Mnemonic.Movd or Mnemonic.Movss => 4,
            Mnemonic.Movq or Mnemonic.Movsd => 8,
            Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movups => 16,
            Mnemonic.Mov => width,
            _ => 0
        };
        // 1 - operand selects the opposite operand of the two-operand move.
        return width > 0 && width == representation &&
               native.GetOpKind(1 - operand) == OpKind.Register &&
               native.GetOpRegister(1 - operand).GetSize() >= width;
    }

    /// <summary>
    /// For each plain move from a frame slot into a local, finds the single store defining it and
    /// proves that store's value source. It then checks every use of the local and rewrites the
    /// read against a snapshot taken right after that store.
    /// </summary>
    internal static bool Rewrite(
        MethodAnalysisContext method,
        IReadOnlyDictionary<Instruction, IReadOnlyList<MemoryEffect>> effects,
        Func<TypeAnalysisContext, int, int, AggregateValueModel.FieldView?> view,
        Func<LocalVariable, TypeAnalysisContext, ISILControlFlowGraph, bool> provenSource,
        Func<TypeAnalysisContext, AggregateValueModel.FieldView, MethodAnalysisContext?>? getterProof = null,
        // (row, operand, offset, width) -> the matching native NOMINAL frame access.
        Func<Instruction, int, long, int, bool>? nativeAccess = null)
    {
        var graph = method.ControlFlowGraph!;
        // An SSA failure aborts before any change is made.
        var ssa = MemorySsa.Build(graph, effects);
        if (ssa.Failure is not null) return false;
        var providers = graph.Instructions
            .Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Each defining copy gets one snapshot local, shared by every read it serves.
        var homes = new Dictionary<Instruction, LocalVariable>();
        var changed = false;
        // The loop iterates over a copy of the instruction list because snapshot moves are
        // inserted into blocks during the loop.
        foreach (var row in graph.Instructions.ToArray())
        {
            // A candidate is a plain slot-to-local move whose destination is not this, a
            // parameter, a return buffer or call-signature typed, has this row as its only writer,
            // and has a fully defined SSA read made of exactly one slice.
            if (row is not { OpCode: OpCode.Move, Operands: [{ } dest, LocalVariable slot] ops } ||
                row.NumericConversion is not null || row.WidthExtension is not null ||
                !MemoryValueModel.TryGetFrameOffset(slot, out _) || dest is not LocalVariable destination ||
                destination.IsThis || destination.ParameterIndex >= 0 || destination.IsReturnBuffer ||
                destination.TypeFromCallSignature ||
                !providers.TryGetValue(destination, out var written) || written is not [{ } write] ||
                !ReferenceEquals(write, row) || !ssa.Reads.TryGetValue((row, 0), out var read) ||
                !read.IsFullyDefined || read.Slices is not [{ } slice]) continue;
            var copy = slice.Definition.Producer;
            // The defining store must spill a value-type local whose whole inline size fits in the
            // stored width, and the read must be strictly narrower. For example, a 16-byte struct
            // spill read 4 bytes at a time qualifies, while a full 16-byte reload does not.
            if (copy is not { OpCode: OpCode.Move, Operands: [_, _] } ||
                slice.Definition.Value is not LocalVariable spilled || spilled.Type is not { } type ||
                !type.IsValueType || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false,
                    out var inline_size, out _) || inline_size > slice.Definition.Location.Width ||
                read.Location.Width >= inline_size ||
                nativeAccess is not null && (!nativeAccess(row, 1, read.Location.Offset,
                        read.Location.Width) ||
                                             !nativeAccess(copy, 0, slice.Definition.Location.Offset,
                                                 slice.Definition.Location.Width)) ||
                !provenSource(spilled, type, graph) ||
                view(type, slice.SourceOffset, read.Location.Width) is not { } projection ||
                projection.Path[^1].FieldType is not { } selected) continue;

            // A private edge is semantic ownership. Materialize that indisputable
            // getter only; never synthesize its body or a setter.
            MethodAnalysisContext? getter = null;
            // A private field anywhere on the path needs a getter that is an instance method with
            // no parameters, declared on the same type and returning the field's type, and only
            // single-field paths qualify.
            if (projection.Path.Any(f => f.Visibility != FieldAttributes.Public))
            {
                getter = getterProof?.Invoke(type, projection);
                if (getter is not { IsStatic: false, Parameters.Count: 0 } ||
                    projection.Path.Length != 1 ||
                    !ValueTypeStackBufferRecovery.SameSnapshotType(getter.DeclaringType, type) ||
                    !ValueTypeStackBufferRecovery.SameSnapshotType(getter.ReturnType, selected)) continue;
            }

            // The slot is no longer the source of truth: the read uses a snapshot
            // of the proven source taken right after its copy.
            if (destination.Type is not null && !ReferenceEquals(destination.Type, type) &&
                !ReferenceEquals(destination.Type, selected)) continue;
            // The destination may only be returned as the method's result, compared with 0 when it
            // is a reference, or used as an unindexed base when it is a reference; any other use,
            // field access or address-of blocks the rewrite.
            var safeUses = true;
            foreach (var use in graph.Instructions)
            {
                for (var index = 0; index < use.Operands.Count; index++)
                {
                    var operand = use.Operands[index];
                    // The row's own destination operand is not a use.
                    if (ReferenceEquals(use, row) && index == 0) continue;
                    if (operand is MemoryOperand target && (ReferenceEquals(target.Base, destination) ||
                                                            ReferenceEquals(target.Index, destination)))
                    {
                        if (!selected.IsValueType && ReferenceEquals(target.Base, destination) &&
                            target.Index is null) continue;
                        safeUses = false;
                        break;
                    }

                    if ((operand is FieldReference { Local: { } parent } && ReferenceEquals(parent, destination)) ||
                        (operand is AddressOfOperand { Value: { } inner } && ReferenceEquals(inner, destination)) ||
                        ReferenceEquals(operand, destination) &&
                        (use.OpCode != OpCode.Return ||
                         !ReferenceEquals(method.ReturnType, selected)) &&
                        !(!selected.IsValueType && use.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual &&
                            use.Operands.Where((_, value) => value != index).Any(other => other is 0)))
                    {
                        safeUses = false;
                        break;
                    }
                }

                if (!safeUses) break;
            }

            if (!safeUses) continue;
            var home = graph.FindBlockByInstruction(copy);
            if (home is null) continue;
            // The first read of a copy inserts a move from the spilled local into a new local
            // placed directly after the copy, with the copy's index and address, so the snapshot
            // holds the spilled value as that copy leaves it.
            if (!homes.TryGetValue(copy, out var live_source))
            {
                live_source = new($"nominal_home_{method.Locals.Count}",
                    new(null, $"nominal_home_{method.Locals.Count}", -1), type);
                method.Locals.Add(live_source);
                homes[copy] = live_source;
                home.Instructions.Insert(home.Instructions.IndexOf(copy) + 1,
                    new(copy.Index, OpCode.Move, live_source, spilled)
                    { Address = copy.Address, PreservesReadTiming = true });
            }

            // A public path becomes a field reference through the snapshot; a private one becomes
            // a getter call with destination and the snapshot's address as operands.
            if (getter is null) row.Operands[1] = AggregateValueModel.Reference(live_source, projection);
            else
            {
                row.OpCode = OpCode.Call;
                row.Operands = [getter, destination, new AddressOfOperand(live_source)];
            }
            row.PreservesReadTiming = true;
            // The destination is retyped to the selected field's type.
            destination.Type = selected;
            changed = true;
        }

        // Changing the address type invalidates the earlier SSA facts.
        if (changed) method.InitialMemorySsa = null;
        // Run passes this result through, so true means the graph and method locals changed.
        return changed;
    }
}
