/*
 * Recovers hidden return-buffer copies on 64-bit PE binaries for calls to parameterless, closed,
 * non-partial concrete generic instance methods whose value-type result is 24 bytes. Run picks
 * such ISIL calls, matches the native call and the five-instruction copy after it, demands a
 * 24-byte write proof for the callee and, once per run, checks that the caller's unwind range
 * decodes cleanly before passing each call to TryApply. CollectTiles matches the staged xmm
 * load/store pairs of that copy. DoubleIndirectThisCleanup and PointerCellsOwned recognise a call
 * passing the receiver through two stack pointer cells to a thunk that dereferences twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class HeapReturnCopyRecovery
{
    /// <summary>
    /// Returns true if TryApply succeeded for at least one call; false when nothing qualifies or
    /// the binary is not a 64-bit PE.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE images pass, since every later check assumes x64 encodings and the
        // Windows x64 return-buffer convention.
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.ControlFlowGraph is not {} graph)
            return false;

        // Size returns 0 when layout fails, so only types with a known inline size of exactly 24
        // pass; the list is materialised so the filter runs only once.
        var candidates = graph.Instructions.Where(i =>
            i.OpCode == OpCode.Call && !i.ReturnBufferRecovered && i.Operands!.Count == 5 &&
            i.Operands[0] is ConcreteGenericMethodAnalysisContext
            {
                IsStatic: false,
                IsPartialInstantiation: false,
                Parameters.Count: 0,
                ReturnType.IsValueType: true
            } target &&
            Closed(target.ReturnType) && Size(target.ReturnType) is 24).ToArray();
        if (candidates.Length == 0)
            return false;
        // Native instructions are keyed by IP so an ISIL row can be matched to its machine
        // instruction through its Address.
        var native = Utils.X86Utils.Iterate(method).ToDictionary(n => n.IP);
        var mutated = false;
        var proofsChecked = false;
        foreach (var row in candidates)
        {
            // The flag is read again because candidates was built before any TryApply in this loop
            // ran.
            if (row.ReturnBufferRecovered)
                continue;
            // The call must carry exactly these five operands; the fourth local is ignored, and
            // the native row at the same address must be a plain near call.
            if (row.Operands is not [ConcreteGenericMethodAnalysisContext target,
                    LocalVariable heap, LocalVariable buffer, LocalVariable _, LocalVariable output] ||
                !X64CallingConventionResolver.IsReturningAnOversizedStructure(target) ||
                !native.TryGetValue(row.Address, out var call) || !Call(call))
                continue;
            var at = call.NextIP;
            var epilogueOk = true;
            // The instruction after the call and the four after it must be, in order, mov, movups,
            // movups, movsd, movsd, each starting at the previous one's NextIP.
            foreach (var mnemonic in new[] { Mnemonic.Mov, Mnemonic.Movups,
                         Mnemonic.Movups, Mnemonic.Movsd, Mnemonic.Movsd })
                if (!native.TryGetValue(at, out var n) || n.Mnemonic != mnemonic)
                {
                    epilogueOk = false;
                    break;
                }
                else
                    at = n.NextIP;
            if (!epilogueOk)
                continue;
            // The callee's write summary must cover exactly 24 bytes, matching the layout size of
            // the declared return type.
            var proof = NativeReturnWriteSummary.GetProof(method.AppContext, call.NearBranchTarget);
            if (proof is not { Extent: 24 } || Size(target.ReturnType) != proof.Extent)
                continue;
            // Checked at most once per Run; a failure skips only this call and leaves
            // proofsChecked false, so the next candidate tries again.
            if (!proofsChecked)
            {
                var binary = method.AppContext.Binary;
                // The unwind entry must start exactly at the method pointer, be non-empty, at most
                // 64 KiB, file-backed and mappable to a raw offset.
                if (!NativeUnwindFunctionOwnership.TryGetRange(
                        binary,
                        method.UnderlyingPointer,
                        out var entryStart,
                        out var entryEnd) ||
                    entryStart != method.UnderlyingPointer || entryEnd <= entryStart ||
                    entryEnd - entryStart > 64 * 1024 ||
                    !binary.IsFileBackedData(entryStart, (int)(entryEnd - entryStart)) ||
                    !binary.TryMapVirtualAddressToRaw(entryStart, out var rawOffset)) continue;

                var bytes = new byte[(int)(entryEnd - entryStart)];
                Array.Copy(binary.GetRawBinaryArray(), rawOffset, bytes, 0, bytes.Length);
                Iced.Intel.Instruction[] bodyRows = [.. Utils.X86Utils.Disassemble(bytes, entryStart)];
                // The decode must end exactly at entryEnd, contain no invalid instruction and have
                // no gaps, each IP equal to the previous NextIP.
                if (bodyRows.Length == 0 || bodyRows[^1].NextIP != entryEnd ||
                    bodyRows.Where((n, i) => n.IsInvalid || i > 0 && bodyRows[i - 1].NextIP != n.IP).Any()) continue;
                // From here on TryApply looks up instructions in this unwind-range decode rather
                // than in the one from Iterate.
                native = bodyRows.ToDictionary(n => n.IP);
                proofsChecked = true;
            }

            var applied = TryApply(method, graph, native, row, target, heap, buffer, output,
                proof, out _);
            mutated |= applied;
        }
        return mutated;
    }

    /// <summary>
    /// Matches the staged copy of one 24-byte result and collects every matched row in removed;
    /// reason names the check that failed, or "accepted".
    /// </summary>
    internal static bool CollectTiles(IReadOnlyList<Instruction> rows,
        IReadOnlyList<Instruction> sampled,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        LocalVariable heap, int start, long destinationOffset, ulong lowLoad,
        ulong lowStore, ulong highLoad, ulong highStore,
        out HashSet<Instruction> removed, out Instruction? firstStore, out string reason)
    {
        reason = "tiles";
        removed = [];
        firstStore = null;
        // Example with start 32 and destinationOffset 8: xmm0 reads 16 bytes at stack 32 and
        // stores them at heap+8; xmm1 reads 8 at 48 and stores at heap+24; xmm1_1 reads 4 at 52
        // and stores at heap+28.
        var tiles = new[] { (lowLoad, lowStore, 0, 16, "xmm0"),
            (highLoad, highStore, 16, 8, "xmm1"),
            (highLoad, highStore, 20, 4, "xmm1_1") };
        foreach (var (load, store, relative, width, register) in tiles)
        {
            var sources = sampled.Where(r =>
                    r.Address == load && Plain(r) &&
                    r.Destination is LocalVariable { Register.Name: var lane } && lane == register)
                .ToArray();
            // Only the 4-byte lane at offset 20 is optional; it is skipped when no row loads it.
            if (relative == 20 && sources.Length == 0)
                continue;
            // Exactly one plain load may fill the lane, from a stack local at start plus the tile
            // offset, with the recorded width of operand 1 equal to the tile width.
            if (sources is not [{ Operands: [LocalVariable staged, LocalVariable stack] } source] ||
                !Offset(stack, out var at) ||
                at != start + relative || widths.GetValueOrDefault((source, 1)) != width)
            {
                return false;
            }

            var stores = sampled.Where(r =>
                r.Address == store && Plain(r) && r.Operands![1] == staged).ToArray();  // Reference equality: staged is one exact local
            // The single store must write the staged value to heap at the expected addend with no
            // index, and the offset-20 lane must be a recovered lane.
            if (stores is not [{ Operands: [MemoryOperand
                {
                    Base: var dstHeap,
                    Index: null,
                    Scale: 0,
                    Addend: var dstOffset,
                    ValueSize: var storeWidth
                } dst, _] } liftedStore] ||
                dstHeap != heap || dstOffset != destinationOffset + relative ||
                storeWidth != width || (relative == 20 && !dst.IsRecoveredLane))
            {
                return false;
            }
            // A staging local is consumed only by this one exact store. The first store
            // becomes the semantic writer; every sampled row must be claimed by a tile.
            reason = "fragment-consumer";
            if (rows.Any(r => !ReferenceEquals(r, liftedStore) &&
                    r.OpCode != OpCode.Nop && FrameReturnCopyRecovery.ReadsValue(r, staged)))
                return false;
            removed.Add(source);
            removed.Add(liftedStore);
            if (relative == 0)
                firstStore = liftedStore;
            reason = "tiles";
        }
        reason = "unclaimed-tile";
        if (firstStore is null)
            return false;
        // Any sampled row not claimed by one of the tiles rejects the whole copy.
        if (!sampled.All(removed.Contains))
            return false;
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Returns 0 when the layout cannot be computed, so such types never equal 24.
    /// </summary>
    private static int Size(TypeAnalysisContext type)
        => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false,
            out var size, out _) ? size : 0;

    private static bool Offset(LocalVariable local, out int offset)
        => ValueTypeStackBufferRecovery.TryGetStackOffset(local, out offset);

    /// <summary>
    /// Overlap test against [start, start+extent). With start 16 and extent 24, a local at 8 of
    /// width 8 does not touch it, but the same local with width 0 does, because an unknown width
    /// only needs the local to begin before 40.
    /// </summary>
    internal static bool Touches(object? operand, int width, int start, int extent)
        => operand switch
        {
            LocalVariable local => Offset(local, out var at) &&
                                   at < start + extent && (width <= 0 || start < at + width),
            AddressOfOperand { Value: var value } => Touches(value, 0, start, extent),
            MemoryOperand { Base: var Base, Index: var Index } =>
                Touches(Base, 0, start, extent) || Touches(Index, 0, start, extent),
            FieldReference { Local: var local } => Touches(local, 0, start, extent),
            _ => false
        };

    /// <summary>
    /// Accepts a call whose third operand is an lea of rcx, where the callee is a short thunk
    /// dereferencing rcx twice and then jumping to a parameterless instance void method of this
    /// method's declaring type.
    /// </summary>
    private static bool DoubleIndirectThisCleanup(MethodAnalysisContext method,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyDictionary<LocalVariable, Instruction> defs,
        Instruction address, Instruction use, Instruction epoch, int start, int extent,
        LocalVariable? self)
    {
        // The lea must target rcx and FreshNativeRegister must accept rcx between the lea and the
        // call.
        if (!use.IsCall || use.Operands!.Count < 3 || use.Operands[2] != address.Destination ||
            !native.TryGetValue(use.Address, out var adapter) || !Call(adapter) ||
            !native.TryGetValue(address.Address, out var lea) || lea.Code != Code.Lea_r64_m ||
            lea.Op0Register != Register.RCX ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native, address.Address,
                use.Address, Register.RCX, null, false))
            return false;

        var binary = method.AppContext.Binary;
        if (!binary.TryMapVirtualAddressToRaw(adapter.NearBranchTarget, out var raw) ||
            !binary.IsFileBackedData(adapter.NearBranchTarget, 32))
            return false;
        var bytes = new byte[32];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        var body = Utils.X86Utils.Disassemble(bytes, adapter.NearBranchTarget);
        // Only 32 bytes of the thunk are decoded, enough for the five-instruction shape that
        // yields the jump target.
        if (body.Count < 5 || !DoubleIndirectReceiverShape(body, out var targetAddress) ||
            !method.AppContext.MethodsByAddress.TryGetValue(targetAddress, out var targets) ||
            !targets.Any(m => !m.IsStatic && m.IsVoid && m.Parameters.Count == 0 &&
                              m.GenericParameters.Count == 0 &&
                              ReferenceEquals(m.DeclaringType, method.DeclaringType)))
            return false;
        var graph = method.ControlFlowGraph!;
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        // Orders two rows by index when they share a block and by block dominance otherwise; a row
        // outside any block never counts as before.
        bool Before(Instruction a, Instruction b)
        {
            var ab = graph.FindBlockByInstruction(a);
            var bb = graph.FindBlockByInstruction(b);
            return ab is not null && bb is not null
                ? ReferenceEquals(ab, bb) ? ab.Instructions.IndexOf(a) < ab.Instructions.IndexOf(b)
                    : dominance.Dominates(ab, bb)
                : false;
        }
        return PointerCellsOwned(graph.Instructions, method.FrameAccessWidths, defs,
            address, use, start, extent, self, Before, beforeEpoch: stored => Before(stored, epoch));
    }

    /// <summary>
    /// Proves that rcx = &amp;slot1, slot1 = &amp;slot2, slot2 = self, each slot being written
    /// once, never aliased, and lying outside [start, start+extent).
    /// </summary>
    internal static bool PointerCellsOwned(IReadOnlyList<Instruction> rows,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyDictionary<LocalVariable, Instruction> defs,
        Instruction address, Instruction use, int start, int extent, LocalVariable? self,
        Func<Instruction, Instruction, bool> before, Func<Instruction, bool>? beforeEpoch = null)
    {
        object? current = address.Operands![1];
        // Two steps match the two dereferences of the thunk, each following one pointer cell.
        for (var step = 0; step < 2; step++)
        {
            // The 8-byte cell must not overlap the range, and its one plain 8-byte definition must
            // come before the address row or before the epoch.
            if (current is not AddressOfOperand { Value: LocalVariable pointerSlot } ||
                !Offset(pointerSlot, out var pointerAt) ||
                (pointerAt < start + extent && start < pointerAt + 8) ||
                !defs.TryGetValue(pointerSlot, out var pointerDef) || !Plain(pointerDef) ||
                (!before(pointerDef, address) && beforeEpoch?.Invoke(pointerDef) != true) ||
                widths.GetValueOrDefault((pointerDef, 0)) != 8)
                return false;

            foreach (var row in rows.Where(r => r.OpCode != OpCode.Nop))
            {
                // Any other row taking the address of the same stack offset could change or leak
                // the cell.
                if (!ReferenceEquals(row, address) && row.Operands!.Any(o =>
                        o is AddressOfOperand { Value: LocalVariable loaded } &&
                        Offset(loaded, out var loadedAt) && loadedAt == pointerAt))
                    return false;
                // The loaded pointer may be read only by its one consumer, the call on the first
                // step.
                if (address.Destination is LocalVariable data &&
                    !ReferenceEquals(row, use) && FrameReturnCopyRecovery.ReadsValue(row, data))
                    return false;
                // An unknown or non-positive width counts as overlapping whenever the write begins
                // below the cell's end.
                if (!ReferenceEquals(row, pointerDef) && row.OpCode != OpCode.Phi &&
                    row.Destination is LocalVariable written && Offset(written, out var writtenAt) &&
                    writtenAt < pointerAt + 8 &&
                    (!widths.TryGetValue((row, 0), out var writtenWidth) || writtenWidth <= 0 ||
                     pointerAt < writtenAt + writtenWidth))
                    return false;
            }
            // Steps to the value stored in the cell; move aliases are then followed until self or
            // a non-local, and the cursor set rejects cycles.
            current = pointerDef.Operands![1];
            use = pointerDef;
            var cursor = new HashSet<LocalVariable>();
            while (current is LocalVariable alias && !ReferenceEquals(alias, self))
            {
                if (!cursor.Add(alias) || !defs.TryGetValue(alias, out var aliasDef) ||
                    !Plain(aliasDef) || !before(aliasDef, use))
                    return false;
                current = aliasDef.Operands![1];
                address = aliasDef;
            }
        }
        // After both steps the chain must end at the exact self local.
        return ReferenceEquals(current, self);
    }

    /// <summary>
    /// Expects push r; mov rcx,[rcx]; xor edx,edx; mov rcx,[rcx]; jmp near, contiguous and without
    /// prefixes, and returns the jump target.
    /// </summary>
    internal static bool DoubleIndirectReceiverShape(InstructionList c, out ulong target)
    {
        target = 0;
        if (c.Count < 5 || c.Take(5).Where((n, i) => !Ordinary(n) ||
                i > 0 && c[i - 1].NextIP != n.IP).Any() ||
            c[0].Mnemonic != Mnemonic.Push || c[0].OpCount != 1 ||
            c[2].Mnemonic != Mnemonic.Xor || c[2].Op0Register != Register.EDX ||
            c[2].Op1Register != Register.EDX ||
            c[4].Mnemonic != Mnemonic.Jmp || c[4].Op0Kind != OpKind.NearBranch64)
            return false;
        foreach (var i in new[] { 1, 3 })
            if (c[i].Code != Code.Mov_r64_rm64 || c[i].Op0Register != Register.RCX ||
                c[i].Op1Kind != OpKind.Memory || c[i].MemoryBase != Register.RCX ||
                c[i].MemoryIndex != Register.None || c[i].MemoryDisplacement64 != 0)
                return false;
        target = c[4].NearBranchTarget;
        return true;
    }

    /// <summary>
    /// Plain moves carry no conversion or width extension, so source and destination hold the same
    /// bits.
    /// </summary>
    private static bool Plain(Instruction row)
        => row.OpCode == OpCode.Move && row.Operands?.Count == 2 &&
           !row.CarriesASpellableConversion && row.NumericConversion is not { } &&
           row.WidthExtension is not { };

    /// <summary>
    /// Rejects invalid decodes and any lock, rep, repne or segment prefix.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction n)
        => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix &&
           !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    private static bool Call(Iced.Intel.Instruction n)
        => Ordinary(n) && n.Mnemonic == Mnemonic.Call && n.Op0Kind == OpKind.NearBranch64;

    /// <summary>
    /// Recurses through generic arguments; a type is closed only if no generic parameter remains
    /// anywhere in it.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type)
        => type is not (GenericParameterTypeAnalysisContext or WrappedTypeAnalysisContext) &&
           (type is GenericInstanceTypeAnalysisContext instance
               ? instance.GenericArguments.All(Closed)
               : type.GenericParameters.Count == 0);

    /// <summary>
    /// Two instantiations match when they share the base method, are both full, and have pairwise
    /// equal type arguments, method arguments and return type under SameSnapshotType.
    /// </summary>
    private static bool Same(ConcreteGenericMethodAnalysisContext a,
        ConcreteGenericMethodAnalysisContext b)
        => ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext) &&
           !a.IsPartialInstantiation && !b.IsPartialInstantiation &&
           a.TypeGenericParameters.Count == b.TypeGenericParameters.Count &&
           a.MethodGenericParameters.Count == b.MethodGenericParameters.Count &&
           a.TypeGenericParameters.Zip(b.TypeGenericParameters,
               ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v) &&
           a.MethodGenericParameters.Zip(b.MethodGenericParameters,
               ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v) &&
           ValueTypeStackBufferRecovery.SameSnapshotType(a.ReturnType, b.ReturnType);
}
