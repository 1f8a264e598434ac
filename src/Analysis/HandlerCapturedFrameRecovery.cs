/*
 * Rewrites reads of stack-frame slots at the start of cleanup exception handlers so that they use
 * the value stored into the slot on the normal path. The outer Run only proceeds for a 64-bit PE
 * binary on x86 with exception entries in the control-flow graph. It gathers native disassembly,
 * exception regions, single definitions and allocator addresses, then hands the graph-level Run
 * delegates for the native funclet check, the non-frame write check and the alias proof. The
 * graph-level Run accepts a read only when exactly one matching store reaches it, no write or
 * address could touch the slot, and every protected entry passes after that store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.PE;
using NativeInstruction = Iced.Intel.Instruction;
using Code = Iced.Intel.Code;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class HandlerCapturedFrameRecovery
{
    /// <summary>
    /// Byte width of every slot this pass handles: the width required of reads and stores, the span
    /// checked in handler funclets, and the bound in the frame-alias test.
    /// </summary>
    private const int Width = 8;

    /// <summary>
    /// Returns true only if at least one handler read was rewritten; returns false without changes
    /// when any precondition fails.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.ValueModel is
            ValueModelMode.Unknown or ValueModelMode.Heap ||
            method.ControlFlowGraph is not { ExceptionalEntries.Count: > 0 } || method.AppContext.Binary
                is not PE { is32Bit: false } pe || method.AppContext.InstructionSet is not
                        X86InstructionSet || method.RawBytes.Length == 0)
            return false;
        // Keyed by instruction pointer so ISIL instructions can find their native instruction by
        // Address; Single expects one decoded instruction per address.
        var native = X86Utils.Disassemble(method.RawBytes.ToArray(), method.UnderlyingPointer)
            .GroupBy(i => i.IP)
            .ToDictionary(g => g.Key, g => g.Single());
        // Only regions that fall inside this method's byte range, so edges can later be matched to
        // their native handler funclets.
        var regions = pe.ExceptionRegions.GetRegionsInRange(
            method.UnderlyingPointer,
            method.UnderlyingPointer + (ulong)method.RawBytes.Length);
        // Cache of disassembled handler funclets by address; a null entry records that the funclet
        // could not be decoded, so the work is not repeated.
        var funclets = new Dictionary<ulong, IReadOnlyList<NativeInstruction>?>();

        var graph = method.ControlFlowGraph;
        // Locals with exactly one non-phi definition; ProvesNonFrameWrite follows only these,
        // because a local with two definitions has no single source.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable && i.OpCode != OpCode.Phi)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        var coreAllocators = method.AppContext.GetOrCreateKeyFunctionAddresses();
        var allocators = new HashSet<ulong>(
        [
            coreAllocators.il2cpp_object_new, coreAllocators.il2cpp_vm_object_new,
            coreAllocators.il2cpp_codegen_object_new,
        ]);
        // A zero address means the key function was not found, and it must not match a call
        // target.
        allocators.Remove(0);
        // Widths are keyed by (instruction, operand index), and index 0 is the destination.
        var effectiveWidths = new Dictionary<(Instruction, int), int>(method.FrameAccessWidths);
        foreach (var instruction in graph.Instructions)
        {
            // A recorded width takes precedence; the native instruction fills in a width only
            // where none is known.
            if (effectiveWidths.GetValueOrDefault((instruction, 0)) != 0 ||
                !native.TryGetValue(instruction.Address, out var nativeInstruction))
                continue;
            var width = NativeWriteWidth(instruction, nativeInstruction);
            if (width > 0) effectiveWidths[(instruction, 0)] = width;
        }
        // The lifetime proof is built lazily on first use; checkedLifetime keeps a null result
        // from being rebuilt.
        Func<ExceptionalEdge, Instruction, Instruction, bool>? lifetime = null;
        var checkedLifetime = false;
        // Confirms at the machine level that each handler funclet of the edge keeps the 8-byte
        // stack slot written by the store and read by the read.
        Func<ExceptionalEdge, Instruction, Instruction, bool> funcletProof =
            (edge, store, read) =>
            {
                if (!native.TryGetValue(store.Address, out var nativeStore) ||
                    !native.TryGetValue(read.Address, out var nativeRead))
                    return false;
                // Regions are tied to the edge by protected range and continuation; several
                // regions may share one edge, and each of their handlers must pass.
                var matchingRegions = regions.Where(r =>
                    r.ProtectedStart == edge.ProtectedStart &&
                    r.ProtectedEnd == edge.ProtectedEnd &&
                    r.Continuation == edge.HandlerStart).ToArray();
                if (matchingRegions.Length == 0) return false;
                var matchingFunclets = new List<IReadOnlyList<NativeInstruction>>();
                foreach (var handler in matchingRegions.Select(r => r.Handler).Distinct())
                {
                    if (!funclets.TryGetValue(handler, out var rows))
                    {
                        rows = null;
                        // The funclet is decoded only when its end is known, it is at most 256
                        // bytes long, and its whole byte range lies inside the raw file.
                        if (pe.TryGetFunctionEnd(
                                handler,
                                out var handlerEnd) &&
                            handlerEnd > handler && handlerEnd - handler <= 256 &&
                            pe.TryMapVirtualAddressToRaw(
                                handler,
                                out var rawHandler) &&
                            rawHandler >= 0 &&
                            rawHandler + (long)(handlerEnd - handler) <= pe.RawLength)
                        {
                            var raw = pe.GetRawBinaryContent();
                            rows = X86Utils.Disassemble(
                                raw.Slice(
                                        (int)rawHandler,
                                        (int)(handlerEnd - handler))
                                   .ToArray(), handler);
                        }

                        funclets[handler] = rows;
                    }
                    // One undecodable funclet is enough to refuse the proof for the whole edge.
                    if (rows is null) return false;
                    matchingFunclets.Add(rows);
                }
                return HandlerCapturedFrameRecovery.NativeSlotsSurvive(
                    matchingFunclets,
                    nativeStore,
                    nativeRead);
            };

        // Records why a handler read was not rewritten, tagged with the read's address; it is
        // passed on only when probing is enabled.
        void Reject(Instruction read, string reason)
        {
            ExceptionRegionProbe.RecordRefusal(
                method,
                $"capture-rejected {reason} at={read.Address:X}");
        }
        return Run(
            graph, effectiveWidths, pe.PointerSizeBytes, funcletProof,
            instruction => ProvesNonFrameWrite(
                instruction,
                definitions,
                allocators,
                typeOperand =>
                {
                    // An absolute, 8-aligned 8-byte slot with no base or index is taken as a type
                    // metadata slot and resolved to the type it names.
                    if (typeOperand is MemoryOperand { Base: null, Index: null, Scale: 0, Addend: > 0, ValueSize: 8 } slot &&
                        slot.Addend % 8 == 0)
                        typeOperand = MetadataResolver.ResolveTypeMetadataSlot(method, (ulong)slot.Addend);
                    // The instance size counts only for a reference type with a known size;
                    // anything else returns null, and the write stays unproven.
                    if (typeOperand is RuntimeClassTypeAnalysisContext runtimeClass)
                        typeOperand = runtimeClass.RepresentedType;
                    return typeOperand is TypeAnalysisContext { IsValueType: false, InstanceSize: { } size }
                        ? (long)size
                        : null;
                },
                address => pe.TryMapVirtualAddressToRaw(address, out _)),
            ExceptionRegionProbe.Enabled ? Reject : (Action<Instruction, string>?)null,
            (edge, store, read) =>
            {
                // Runs at most once per method, even when Create returns null.
                if (!checkedLifetime)
                {
                    lifetime = NativeExceptionalCaptureLifetimeProof.Create(
                        method);
                    checkedLifetime = true;
                }
                return lifetime?.Invoke(edge, store, read) == true;
            });
    }

    /// <summary>
    /// Returns the memory a write targets: a memory destination, or for a move or load opcode the
    /// first operand when it is memory. Otherwise returns null.
    /// </summary>
    private static MemoryOperand? MemoryWrite(Instruction instruction) =>
        instruction.Destination is MemoryOperand destination
            ? destination
            : instruction.OpCode is OpCode.Move or OpCode.LoadFloat64 or
                OpCode.LoadFloat32 or OpCode.LoadSignExtend32 or
                OpCode.LoadSignExtend16 or OpCode.LoadSignExtend8 or
                OpCode.LoadZeroExtend32 or OpCode.LoadZeroExtend16 or
                OpCode.LoadZeroExtend8 or OpCode.LoadBoxed &&
                instruction.Operands.FirstOrDefault() is
                    MemoryOperand memory
                ? memory
                : null;

    /// <summary>
    /// Proves that a memory write lands outside the stack frame: either at an absolute address
    /// inside the mapped image, or within the bounds of an object returned by a known allocator
    /// call.
    /// </summary>
    internal static bool ProvesNonFrameWrite(
        Instruction instruction,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISet<ulong> allocators,
        Func<object?, long?> allocationSize,
        Func<ulong, bool> mappedImage)
    {
        // Follows chains of plain single-definition moves to their source value; the visited set
        // stops a cycle of locals.
        object? Resolve(object? value)
        {
            var visited = new HashSet<LocalVariable>();
            while (value is LocalVariable local && visited.Add(local) &&
                definitions.TryGetValue(local, out var definition) &&
                definition is { OpCode: OpCode.Move } &&
                definition.Operands is { Count: 2 } &&
                definition.NumericConversion is null &&
                definition.WidthExtension is null)
                value = definition.Operands[1];
            return value;
        }
        // Indexed, scaled or negative-offset writes, and writes with no size, cannot be bounded
        // and are refused.
        if (MemoryWrite(instruction) is not
                { Index: null, Scale: 0, Addend: >= 0 } memory ||
            memory.ValueSize <= 0)
            return false;
        // For an absolute write, both its first and last byte must map into the image, and the
        // guard on the addend keeps the end address from overflowing.
        if (memory.Base is null)
            return memory.Addend > 0 && memory.Addend <=
                long.MaxValue - memory.ValueSize &&
                mappedImage((ulong)memory.Addend) &&
                mappedImage((ulong)memory.Addend + (ulong)memory.ValueSize - 1);
        // The base must come from a three-operand call to a known allocator; operand 2 of that
        // call carries the type whose size bounds the object.
        if (Resolve(memory.Base) is not LocalVariable source ||
            !definitions.TryGetValue(source, out var definition) ||
            definition is not { OpCode: OpCode.Call } ||
            definition.Operands is not { Count: 3 } ||
            definition.Operands[0] is not ulong allocator || allocator == 0 ||
            !allocators.Contains(allocator))
            return false;
        if (allocationSize(Resolve(definition.Operands[2])) is not { } size || size <= 0) return false;
        // For example, with an object size of 24, a write of 8 bytes at offset 16 fits (8 <= 24 -
        // 16), and the same write at offset 20 does not (8 > 4).
        return memory.Addend <= size && memory.ValueSize <= size - memory.Addend;
    }

    /// <summary>
    /// A plain move into a frame-slot local that comes from a native push of a 64-bit register,
    /// with no prefixes, writes 8 bytes; anything else gives 0, which means no width.
    /// </summary>
    internal static int NativeWriteWidth(Instruction instruction, NativeInstruction native) =>
        instruction is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null } &&
        instruction.Destination is LocalVariable destination &&
        MemoryValueModel.TryGetFrameOffset(destination, out _) &&
        native.Code == Code.Push_r64 &&
        !native.HasLockPrefix && !native.HasRepPrefix && !native.HasRepnePrefix && native.SegmentPrefix == Register.None
            ? 8
            : 0;

    internal static bool NativeSlotSurvives(
        IReadOnlyList<NativeInstruction> funclet,
        NativeInstruction store,
        NativeInstruction read)
    {
        // A plain access has no prefixes, uses RSP as its base and has no index register, so its
        // displacement alone names the slot.
        static bool Plain(NativeInstruction i) =>
            !i.IsInvalid && !i.HasLockPrefix && !i.HasRepPrefix &&
            !i.HasRepnePrefix && i.SegmentPrefix == Register.None &&
            i.MemoryBase == Register.RSP && i.MemoryIndex == Register.None;
        // The store must be a 64-bit register-to-memory move and the read its memory-to-register
        // mirror, both at the same RSP displacement.
        if (!Plain(store) || !Plain(read) ||
            store.Code != Code.Mov_rm64_r64 ||
            read.Code != Code.Mov_r64_rm64 ||
            store.MemoryDisplacement64 != read.MemoryDisplacement64)
            return false;
        // The displacement is reinterpreted as signed, so a slot below RSP appears as a negative
        // offset.
        var displacement = unchecked((long)read.MemoryDisplacement64);
        return NativeFuncletFramePreservation.Preserves(
            funclet,
            displacement,
            Width);
    }

    /// <summary>
    /// An empty funclet list counts as unproven, so an edge with no decoded handler is never
    /// accepted.
    /// </summary>
    internal static bool NativeSlotsSurvive(
        IReadOnlyList<IReadOnlyList<NativeInstruction>> funclets,
        NativeInstruction store,
        NativeInstruction read) =>
        funclets.Count != 0 && funclets.All(rows => NativeSlotSurvives(rows, store, read));

    internal static bool Run(ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        int pointerSize,
        Func<ExceptionalEdge, Instruction, Instruction, bool> funcletProof,
        Func<Instruction, bool>? nonFrameWrite = null, Action<Instruction, string>? rejected = null,
        Func<ExceptionalEdge, Instruction, Instruction, bool>? privateAliasProof = null)
    {
        // Conservatively true when a value takes the address of a frame local or value-type field
        // local that starts below the end of the slot, since a lower base could reach into it.
        // Memory bases, indexes and field parents are checked recursively.
        bool MayReferToFrame(object? value, long offset)
        {
            return value is AddressOfOperand address
                ? address.Value is LocalVariable local
                    ? MemoryValueModel.TryGetFrameOffset(local, out var localOffset) &&
                      localOffset < offset + Width
                    : MayReferToFrame(address.Value, offset)
                : value is FieldReference field
                    ? field.Parent is { } parent
                        ? MayReferToFrame(parent, offset)
                        : field.Local is { } fieldLocal && (fieldLocal.Type?.IsValueType ?? false) &&
                          MemoryValueModel.TryGetFrameOffset(fieldLocal, out var fieldOffset) &&
                          fieldOffset < offset + Width
                    : value is MemoryOperand memory &&
                      (MayReferToFrame(memory.Base, offset) ||
                       MayReferToFrame(memory.Index, offset));
        }
        if (pointerSize != 8 || graph.ExceptionalEntries.Count == 0) return false;
        // Blocks reachable from the entry along normal edges only; handlers are expected to fall
        // outside this set.
        var normalReachable = Reach(graph);
        var frameDefinitions = graph.Instructions.Where(i =>
                i.OpCode != OpCode.Phi &&
                i.Destination is LocalVariable local &&
                MemoryValueModel.TryGetFrameOffset(local, out _))
            .ToArray();
        var changed = false;
        foreach (var region in graph.ExceptionalEntries.GroupBy(e => e.Handler))
        {
            // Only handler blocks that normal flow cannot reach, and whose every entry edge is a
            // cleanup edge, are considered.
            if (normalReachable.Contains(region.Key) ||
                region.Any(e => !e.Edge.Cleanup)) continue;
            // The scan covers only the leading run of moves into non-frame locals, and stops at
            // the first instruction of any other kind.
            foreach (var read in region.Key.Instructions)
            {
                string? reason = null;
                if (read.OpCode is OpCode.Nop or OpCode.Phi) continue;
                if (read.OpCode != OpCode.Move || read.Destination is not LocalVariable destination)
                    break;
                if (MemoryValueModel.TryGetFrameOffset(destination, out _)) break;
                if (read.Operands.Count != 2 || read.NumericConversion is not null ||
                    read.WidthExtension is not null)
                    continue;
                // The read must take an unversioned frame local (register version -1) with a
                // recorded 8-byte read width.
                if (read.Operands[1] is not LocalVariable source ||
                    source.Register.Version != -1 ||
                    !MemoryValueModel.TryGetFrameOffset(source, out var offset) ||
                    widths.GetValueOrDefault((read, 1)) != Width)
                    continue;
                // Finds every store whose slot overlaps the read. A store of unknown width counts
                // if it starts below the read's end. For example, reading 0x20 with a store at
                // 0x1C of width 8 overlaps, because 0x1C < 0x28 and 0x20 < 0x24.
                var stores = frameDefinitions.Where(i =>
                    {
                        MemoryValueModel.TryGetFrameOffset(
                            (LocalVariable)i.Destination!, out var slot);
                        var slotWidth = widths.GetValueOrDefault((i, 0));
                        return slotWidth > 0
                            ? slot < offset + Width && offset < slot + slotWidth
                            : slot < offset + Width;
                    })
                    .ToArray();
                // Exactly one overlapping store is allowed. It must be a plain move of an 8-byte
                // slot starting exactly at the read offset, its source must be a local that is not
                // method info, and its block must be normally reachable.
                if (stores is not [{ OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null } store] ||
                    !MemoryValueModel.TryGetFrameOffset(
                        (LocalVariable)store.Destination!, out var start) ||
                    start != offset ||
                    widths.GetValueOrDefault((store, 0)) != Width ||
                    store.Operands[1] is not LocalVariable { IsMethodInfo: false } storedSource ||
                    graph.FindBlockByInstruction(store) is not { } storeBlock ||
                    !normalReachable.Contains(storeBlock))
                {
                    rejected?.Invoke(read, "reaching-store");
                    continue;
                }
                // Any operand in the method that might take the slot's address is tolerated only
                // when the alias proof holds for every entry edge of the handler.
                if (graph.Instructions.Any(i => i.Operands.Any(value => MayReferToFrame(value, offset))) &&
                    region.Any(e => privateAliasProof?.Invoke(e.Edge, store, read) != true))
                {
                    rejected?.Invoke(read, "frame-address");
                    continue;
                }
                // Every memory write in the method must be shown to miss the frame, or it could
                // overwrite the slot between the store and the throw.
                if (graph.Instructions.Any(i => MemoryWrite(i) is { } write &&
                    nonFrameWrite?.Invoke(i) != true))
                {
                    rejected?.Invoke(read, "unproven-write");
                    continue;
                }
                // Blocks reachable without passing through the store block; a protected block in
                // this set could throw before the store has run.
                var killReachable = Reach(graph, storeBlock);
                var proven = true;
                reason = "protected-entry";
                foreach (var entry in region)
                {
                    var entryEdge = entry.Edge;
                    var entryRows = graph.Instructions.Where(i =>
                        i.Address >= entryEdge.ProtectedStart &&
                        i.Address < entryEdge.ProtectedEnd).ToArray();
                    // An edge with no protected instructions, or whose native funclets may clobber
                    // the slot, fails the proof.
                    if (entryRows.Length == 0 ||
                        !funcletProof(entryEdge, store, read))
                    {
                        reason = "native-preservation";
                        proven = false;
                        break;
                    }
                    foreach (var protectedInstruction in entryRows)
                    {
                        var block = graph.FindBlockByInstruction(protectedInstruction);
                        // Each protected instruction must follow the store. Its block must be
                        // normally reachable and dominated by the store block, and inside the
                        // store block it must come after the store.
                        if (!normalReachable.Contains(block) ||
                            killReachable.Contains(block) ||
                            (block == storeBlock &&
                             storeBlock.Instructions.IndexOf(store) >=
                             storeBlock.Instructions.IndexOf(protectedInstruction)))
                            proven = false;
                    }
                }
                if (!proven)
                {
                    rejected?.Invoke(read, reason);
                    continue;
                }
                // A single two-operand move that loads the stored source from memory or a field is
                // flagged so that its read timing is kept.
                var phis = graph.Instructions
                    .Where(i => i.Destination == storedSource)
                    .ToArray();
                if (phis is [{ OpCode: OpCode.Move, Operands.Count: 2 } phi] &&
                    phi.Operands[1] is MemoryOperand or FieldReference)
                    phi.PreservesReadTiming = true;
                // Replaces the frame-slot read with the value stored on the normal path, which
                // removes the dependence on the slot surviving the exception.
                read.Operands[1] = storedSource;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Depth-first search from the entry block over normal edges only; passing avoid excludes that
    /// block and everything reachable only through it, and if avoid is the entry block the result
    /// is empty.
    /// </summary>
    private static HashSet<Block> Reach(ISILControlFlowGraph graph, Block? avoid = null)
    {
        var result = new HashSet<Block>();
        var stack = new Stack<Block>();
        stack.Push(graph.EntryBlock);
        while (stack.Count != 0)
        {
            var block = stack.Pop();
            if (block == avoid || !result.Add(block))
                continue;
            foreach (var successor in block.Successors)
                if (!graph.IsExceptionalEdge(block, successor))
                    stack.Push(successor);
        }
        return result;
    }
}
