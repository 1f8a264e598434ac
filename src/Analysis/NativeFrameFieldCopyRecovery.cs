/*
 * Replaces a native copy of a by-value result into an instance field with one whole-value field
 * assignment. The copy is a run of load/store tile pairs that moves the result, tile by tile, out
 * of a stack scratch buffer right after a call. Run picks candidate calls, re-disassembles the
 * method body, gets the tiles, checks the call target and the proof of what the callee writes,
 * then passes each candidate to Rewrite. Rewrite checks that the ISIL rows at the tile addresses
 * form that copy, then folds them into two moves through a new local. In constructor mode,
 * ZeroPrestate must first prove the buffer was zeroed before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>Recovers a native frame scratch buffer holding a by-value call result that is copied
/// tile by tile into an instance field immediately after the call, and replaces the copy with a
/// single whole-value field assignment.</summary>
internal static partial class NativeFrameFieldCopyRecovery
{
    /// <summary>
    /// Only the first tile's load and store anchor the rewrite; the summed Width of all tiles gives
    /// the whole value's size.
    /// </summary>
    internal sealed record Tile(Iced.Intel.Instruction Load, Iced.Intel.Instruction Store, int Offset, int Width);

    /// <summary>
    /// Makes every check before changing anything, so a false return leaves graph, locals and
    /// widths untouched.
    /// </summary>
    internal static bool Rewrite(ISILControlFlowGraph graph, List<LocalVariable> locals, Dictionary<(Instruction, int Use), int> widths, Instruction call, TypeAnalysisContext type, IReadOnlyList<Tile> tiles, Func<FieldAnalysisContext, int?> fieldOffset)
    {
        if (tiles.Count == 0 || graph.FindBlockByInstruction(call) is not { } block)
            return false;
        // Both native addresses of each tile are gathered, and the ISIL rows at those addresses
        // that are not already Nop are selected.
        var addresses = tiles.SelectMany(t => new[] { t.Load.IP, t.Store.IP }).ToHashSet();
        var rows = graph.Instructions.Where(r => addresses.Contains(r.Address) && r.OpCode != OpCode.Nop).ToArray();
        // The first tile's load must be a local-to-local move whose read width equals that tile's
        // width; its source is the scratch slot.
        var fromFrame = rows.FirstOrDefault(r => r.Address == tiles[0].Load.IP && r.OpCode == OpCode.Move && r.Operands is [LocalVariable, LocalVariable] && widths.GetValueOrDefault((r, 1)) == tiles[0].Width);
        var field = rows.FirstOrDefault(r => r.Address == tiles[0].Store.IP && r.Operands is [FieldReference, _]);
        // Rejects unless the field's root object is a reference-typed local and the field is
        // non-static and declared on the owner's base chain. The field type must equal the
        // returned type, and the exact field offset and base register must match the first store.
        // Every row must be a plain move after the call in the same block, and every tile must
        // have both rows.
        if (fromFrame?.Operands[1] is not LocalVariable scratch ||
            field?.Operands[0] is not FieldReference accessed || accessed.Root is not { Local: { Type: { IsValueType: false } owner } raw, Field.IsStatic: false } root ||
            !DeclaringBase(owner, root.Field.DeclaringType) ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(root.Field.FieldType, type) ||
            fieldOffset(root.Field) is not { } rootOffset ||
            rootOffset != (long)tiles[0].Store.MemoryDisplacement64 ||
            !Enum.TryParse<Iced.Intel.Register>(raw.Register.Name, true, out var baseRegister) || baseRegister != tiles[0].Store.MemoryBase ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(scratch, out var scratchOffset) ||
            rows.Any(r => graph.FindBlockByInstruction(r) != block || block.Instructions.IndexOf(r) <= block.Instructions.IndexOf(call) || r.OpCode != OpCode.Move || r.NumericConversion.HasValue || r.WidthExtension.HasValue) ||
            tiles.Any(t => !rows.Any(r => r.Address == t.Load.IP) || !rows.Any(r => r.Address == t.Store.IP)))
            return false;

        // Maps each local that has exactly one defining instruction anywhere in the graph to that
        // instruction.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var captured = rows.Where(r => r.Destination is LocalVariable).Select(r => (LocalVariable)r.Destination!).ToHashSet();
        // Each temporary written by the copy must have a single definition and no reader outside
        // the copy rows, so turning those rows into Nop removes no value that other code uses.
        if (captured.Any(v => !definitions.ContainsKey(v)) || graph.Instructions.Where(r => !rows.Contains(r)).Any(r => captured.Any(v => FrameReturnCopyRecovery.ReadsValue(r, v))))
            return false;

        // A constructor call (CallVoid) carries the buffer address as operand 1, and other calls
        // carry it as operand 2.
        var constructor = call.OpCode == OpCode.CallVoid;
        var operandIndex = constructor ? 1 : 2;
        var value = call.Operands.Count > operandIndex ? call.Operands[operandIndex] : null;
        var aliases = new HashSet<LocalVariable>();
        // Follows up to 16 single-definition plain moves back to the buffer's origin; the aliases
        // set also ends cycles.
        while (value is LocalVariable alias && aliases.Count < 16 && aliases.Add(alias) && definitions.TryGetValue(alias, out var def) &&
               def is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null })
            value = def.Operands[1];
        // The buffer must be the address of a stack local at the scratch slot's offset. For
        // constructors, that local must also have the returned type, and its bytes must be proven
        // zero over the summed tile width.
        if (value is not AddressOfOperand { Value: LocalVariable returnedStack } || !ValueTypeStackBufferRecovery.TryGetStackOffset(returnedStack, out var returnedOffset) || returnedOffset != scratchOffset ||
            (constructor && (returnedStack.Type is not { } returnedType || !ValueTypeStackBufferRecovery.SameSnapshotType(returnedType, type) || !ZeroPrestate(block, block.Instructions.IndexOf(call), returnedOffset, tiles.Sum(t => t.Width), widths))))
            return false;

        // The register name carries the hex address of the first load, and index -1 sets it apart
        // from real registers.
        var source = new LocalVariable("returnedFieldCopy", new Register(null, "returned_field_" + fromFrame.Address.ToString("X"), -1), type);
        locals.Add(source);
        // All copy rows become Nop; then the first load row and the first store row are reused as
        // the only two surviving instructions. For example, tiles of widths 16, 16 and 8 collapse
        // six rows into two moves of 40 bytes.
        foreach (var row in rows)
        {
            row.OpCode = OpCode.Nop;
            row.Operands = [];
        }
        fromFrame.OpCode = OpCode.Move;
        // A constructor result is read from the constructed stack local itself, and any other
        // result from the scratch slot.
        fromFrame.Operands = [source, constructor ? returnedStack : scratch];
        fromFrame.PreservesReadTiming = true;
        widths[(fromFrame, 1)] = tiles.Sum(t => t.Width);
        field.OpCode = OpCode.Move;
        field.Operands = [new FieldReference(root.Field, raw, rootOffset, null) { NativeWidth = tiles.Sum(t => t.Width) }, source];
        field.PreservesReadTiming = true;
        return true;
    }

    /// <summary>Proves that every byte of the given stack range is written by exactly one direct
    /// zero store among the instructions shortly before the given position.</summary>
    internal static bool ZeroPrestate(Block block, int position, int start, int extent, IReadOnlyDictionary<(Instruction, int Use), int> widths)
    {
        // Only instructions before the call in this block count as definitions here.
        var definitions = block.Instructions.Take(position).Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        // A value is zero if it is an integer literal 0. It is also zero if it is a non-stack
        // local with a single plain-move definition before its use, no call in between, and a
        // source that is itself zero, checked to 16 levels.
        bool Zero(object? value, HashSet<LocalVariable> seen, int use) => value switch
        {
            int i => i == 0,
            long l => l == 0,
            uint u => u == 0,
            ulong u => u == 0,
            LocalVariable alias when seen.Count < 16 && seen.Add(alias) && !ValueTypeStackBufferRecovery.TryGetStackOffset(alias, out _) &&
                definitions.TryGetValue(alias, out var def) && def is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } &&
                block.Instructions.IndexOf(def) is var defAt && defAt < use && !block.Instructions.Skip(defAt + 1).Take(use - defAt - 1).Any(r => r.IsCall) => Zero(def.Operands[1], seen, defAt),
            _ => false
        };
        // Holds byte offsets relative to start that are already covered by a zero store.
        var proven = new HashSet<int>();
        // Scans at most 32 instructions backwards. Any non-Nop instruction other than a plain
        // two-operand move to a local ends the proof. For example, with start 0x20 and extent 24,
        // zero stores of width 16 at 0x20 and width 8 at 0x30 cover bytes 0 to 23, so the proof
        // succeeds.
        for (var i = position - 1; i >= 0 && i >= position - 32; i--)
        {
            var r = block.Instructions[i];
            if (r.OpCode == OpCode.Nop)
                continue;
            if (r is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } || r.Operands[0] is not LocalVariable destination)
                return false;
            var value = r.Operands[1];
            // Moves into locals that are not stack slots do not touch the range and are passed
            // over.
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var offset))
                continue;
            var width = widths.GetValueOrDefault((r, 0));
            if (width <= 0)
                return false;
            // A store wholly outside the range is ignored; with an extent of 0 every store is
            // ignored, and the method returns false.
            if ((long)offset + width <= start || offset >= (long)start + extent)
                continue;
            // A store that overlaps the range must lie wholly inside it, use a width of 1, 2, 4, 8
            // or 16, and write a proven zero.
            if (offset < start || (long)offset + width > (long)start + extent || width is not (1 or 2 or 4 or 8 or 16) || !Zero(value, [], i))
                return false;
            // A byte written twice fails the proof, so each byte is covered by exactly one store.
            for (var b = offset - start; b < offset - start + width; b++)
                if (!proven.Add(b))
                    return false;
            if (proven.Count == extent)
                return true;
        }
        return false;
    }

    /// <summary>Walks the owner's base chain to the declaring type; types whose generic field
    /// layout must be computed are rejected.</summary>
    private static bool DeclaringBase(TypeAnalysisContext owner, TypeAnalysisContext declaring)
    {
        // Stops after 32 types, or when a type repeats.
        var seen = new HashSet<TypeAnalysisContext>();
        for (var type = owner; type is not null && seen.Count < 32 && seen.Add(type); type = type.BaseType)
        {
            if (GenericFieldLayout.NeedsComputedLayout(type))
                return false;
            if (ValueTypeStackBufferRecovery.SameSnapshotType(type, declaring))
                return true;
        }
        return false;
    }

    /// <summary>
    /// With constructors false, handles calls that return oversized structures; with true, handles
    /// value-type instance constructors. Runs only for a 64-bit PE, the x86 instruction set and the
    /// Scalar value model.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, bool constructors = false)
    {
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar) || method.ControlFlowGraph is not { } graph ||
            method.AppContext.Binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        // Calls whose return buffer was already recovered are skipped.
        var calls = graph.Instructions.Where(r => r.OpCode == (constructors ? OpCode.CallVoid : OpCode.Call) && !r.ReturnBufferRecovered &&
            r.Operands[0] is MethodAnalysisContext callee && Original(callee) &&
            (constructors ? callee is { IsStatic: false, Name: ".ctor", DeclaringType.IsValueType: true, ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID } : X64CallingConventionResolver.IsReturningAnOversizedStructure(callee))).ToArray();
        // Read returns null unless the whole native body disassembles as one contiguous run.
        if (calls.Length == 0 || Read(method) is not { } nodes)
            return false;
        var byAddress = nodes.ToDictionary(n => n.IP);
        var changed = false;

        foreach (var call in calls)
        {
            var callee = (MethodAnalysisContext)call.Operands[0]!;
            var type = constructors ? callee.DeclaringType! : callee.ReturnType;
            var expected = HiddenReturnBufferRecovery.GetExactReturnSize(type);
            // The native range from the call to the end of the last store must pass
            // HasClosedDirectEntries. The callee must be the native branch target, or be tied to
            // it by an exact generic registration (or, for constructors, an unboxed one).
            if (Tiles(byAddress, call.Address, expected, false) is not { } tiles || !Cpp2IL.Core.Utils.NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, call.Address, checked((int)(tiles[^1].Store.NextIP - call.Address))) ||
                callee.UnderlyingPointer != byAddress[call.Address].NearBranchTarget &&
                !(constructors ? UnboxedConstructor(callee, byAddress[call.Address].NearBranchTarget) : ExactGenericMethodRegistration.Matches(callee, byAddress[call.Address].NearBranchTarget)))
                continue;
            // Falls back to IndexedProof when the summary has no proof or a non-positive extent;
            // the proven extent must equal the exact return size.
            var proof = constructors ? null : NativeReturnWriteSummary.GetProof(method.AppContext, byAddress[call.Address].NearBranchTarget);
            if (!constructors && (proof is null || proof.Extent <= 0))
                proof = IndexedProof(method.AppContext, byAddress[call.Address].NearBranchTarget);
            if (!constructors && (proof is null || proof.Extent != expected || !proof.Matches(method.AppContext)))
                continue;
            // Returns null for fields with overridden attributes, offset or type, and for readonly
            // fields, so Rewrite rejects them.
            changed |= Rewrite(graph, method.Locals, method.FrameAccessWidths, call, type, tiles, f =>
                !f.OverrideAttributes.HasValue && !f.OverrideOffset.HasValue && f.OverrideFieldType is null && !f.Attributes.HasFlag(FieldAttributes.InitOnly) ? ObjectFieldZeroRecovery.ExactOffset(f, method) : null);
        }

        return changed;
    }

    /// <summary>Accepts methods with their original signature; concrete generic instances must be
    /// full instantiations without return or parameter overrides.</summary>
    internal static bool Original(MethodAnalysisContext target)
    {
        // Plain methods only need their original signature.
        if (target is not ConcreteGenericMethodAnalysisContext captured)
            return CallFrameOutputRecovery.HasOriginalSignature(target);
        return !captured.IsPartialInstantiation && captured.OverrideReturnType is null && CallFrameOutputRecovery.HasOriginalSignature(captured.BaseMethodContext) &&
            captured.Parameters.All(p => !p.OverrideAttributes.HasValue && p.OverrideParameterType is null);
    }

    private static bool UnboxedConstructor(MethodAnalysisContext target, ulong address)
    {
        // Resolve only the registrations owned by the captured generic method.
        if (target is not ConcreteGenericMethodAnalysisContext { MethodRef: { } captured } ||
            !Original(target) ||
            !target.AppContext.Binary.ConcreteGenericMethods.TryGetValue(captured.BaseMethod, out var registrations))
            return false;
        return UnboxedRegistration(captured, address, registrations);
    }

    // Every registration sharing the captured specification must point at the address through
    // its variant pointer and not through its adjustor thunk.
    internal static bool UnboxedRegistration(Cpp2IlMethodRef captured, ulong address, IEnumerable<Cpp2IlMethodRef> registrations)
    {
        // The captured reference must have neither a variant pointer nor an adjustor thunk.
        if (address == 0 || captured.GenericVariantPtr != 0 || captured.AdjustorThunkPtr != 0)
            return false;
        var exact = false;
        foreach (var registration in registrations)
        {
            // Registrations of other specifications are ignored; at least one registration must
            // match for success.
            if (registration.MethodSpec != captured.MethodSpec)
                continue;
            if (registration.GenericVariantPtr != address || registration.AdjustorThunkPtr == address)
                return false;
            exact = true;
        }
        return exact;
    }

    private static Iced.Intel.Instruction[]? Read(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;
        // The unwind range must start exactly at the method pointer, be non-empty, span at most 64
        // KiB, be file-backed and map to a raw offset.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var start, out var end, true) || start != method.UnderlyingPointer || end <= start || end - start > 64 * 1024 ||
            !binary.IsFileBackedData(start, (int)(end - start)) || !binary.TryMapVirtualAddressToRaw(start, out var raw))
            return null;
        var bytes = new byte[(int)(end - start)];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        var code = X86Utils.Disassemble(bytes, start).ToArray();
        // Accepts only a gap-free disassembly with no invalid instruction that ends exactly at the
        // range end.
        return code.Length > 0 && code[^1].NextIP == end && !code.Any(n => n.IsInvalid) &&
            !code.Skip(1).Where((n, i) => code[i].NextIP != n.IP).Any() ? code : null;
    }

    private static NativeReturnWriteSummary.Proof? IndexedProof(ApplicationAnalysisContext app, ulong target)
    {
        // Caches the bytes read at each address so that repeated reads reuse them; the cache is
        // handed to the resulting proof.
        var bodies = new Dictionary<ulong, byte[]>();
        Iced.Intel.InstructionList? Read(ulong address)
        {
            if (bodies.TryGetValue(address, out var body))
                return X86Utils.Disassemble(body, address);
            var bytes = new List<byte>();
            // Reads up to 768 bytes, stopping at the first address that is unmapped or beyond the
            // raw data.
            for (var i = 0; i < 768; i++)
                if (!app.Binary.TryMapVirtualAddressToRaw(address + (uint)i, out var raw) || raw < 0 || raw >= app.Binary.RawLength)
                    break;
                else
                    bytes.Add(app.Binary.GetByteAtRawAddress((ulong)raw));
            if (bytes.Count == 0)
                return null;
            bodies[address] = bytes.ToArray();
            return X86Utils.Disassemble(bodies[address], address);
        }
        // The matcher gets Read so it can load any further bodies it follows, and each one lands
        // in the same cache.
        if (Read(target) is not { } root ||
            NativeIndexedPairReturnSummary.Match(root, Read, out _) is not { } extent)
            return null;
        return new NativeReturnWriteSummary.Proof(extent, bodies);
    }
}
