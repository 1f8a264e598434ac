/*
 * Recognizes a call whose by-value struct result is written into a stack frame slot that a
 * previously certified native copy then reads, and turns it into a Plan carrying a typed result
 * local. It works only for a 64-bit PE x86 method. Match checks platform and layout, then re-reads
 * and disassembles the method's unwind-owned bytes to pin the copy's loads and stores. It derives
 * one stack delta from the copy loads and tests each candidate call against native setup,
 * metadata, output, alias, receiver and entry proofs. The first call for which
 * NominalFrameHomeSource.Match succeeds wins, and each rejection reports a reason through the
 * optional note callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeNominalFrameHomeProducer
{
    /// <summary>
    /// Result of a successful match; Source holds the reaching-memory proof that ties the call's
    /// stored result to the copy's tile reads.
    /// </summary>
    internal sealed record Plan(Instruction Call, ConcreteGenericMethodAnalysisContext Target, LocalVariable Receiver,
        LocalVariable Result, NominalFrameHomeSource.Proof Source)
    {
        /// <summary>
        /// Validity is delegated to the source proof, which carries the frame-call effects whose
        /// predicate re-checks the binary and metadata.
        /// </summary>
        internal bool IsCurrent => Source.IsCurrent;
    }

    internal static Plan? Match(MethodAnalysisContext method, NativeFrameReceiverCopyProof.Certificate copy,
        TypeAnalysisContext type, Action<string>? note = null)
    {
        // These prerequisites depend only on the method, copy and type, so a failure ends the
        // search before any call is examined; the struct's exact size must equal the span the copy
        // covers.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) ||
            method.ControlFlowGraph is not { } cfg ||
            method.AppContext.Binary is not PE pe || pe.is32Bit ||
            method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet ||
            copy.Tiles.Count == 0 || !type.IsValueType ||
            HiddenReturnBufferRecovery.GetExactReturnSize(type) != copy.Extent)
        {
            note?.Invoke("platform-or-layout");
            return null;
        }

        var instructions = cfg.Instructions.ToArray();
        // Only locals assigned by exactly one instruction are kept, so later alias and
        // metadata-load lookups never have to choose between competing definitions.
        var definitions = instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // The unwind range must start exactly at the method entry and span at most 65536 bytes,
        // which also keeps the later int casts of its length in range.
        if (!NativeUnwindFunctionOwnership.TryGetRange(pe, method.UnderlyingPointer, out var begin, out var end,
                false) ||
            begin != method.UnderlyingPointer || end <= begin || end - begin > 65536 ||
            !pe.IsFileBackedData(begin, (int)(end - begin)) ||
            !pe.TryMapVirtualAddressToRaw(begin, out var rawBegin))
        {
            note?.Invoke("caller-ownership");
            return null;
        }

        var bytes = pe.GetRawBinaryContent()
            .Slice((int)rawBegin, (int)(end - begin)).ToArray();
        var native = X86Utils.Disassemble(bytes, begin, false).ToArray();
        // Each certified load and store must occur exactly once in the fresh disassembly with an
        // equal instruction at its IP, so the certificate matches these bytes.
        if (!copy.Tiles.All(t => native.Count(n => n.IP == t.Load.IP && n.Equals(t.Load)) == 1 &&
                native.Count(n => n.IP == t.Store.IP && n.Equals(t.Store)) == 1))
        {
            note?.Invoke("native-copy-stamp");
            return null;
        }

        var reads = new List<NominalFrameHomeSource.TileRead>();
        long? delta = null;

        foreach (var tile in copy.Tiles)
        {
            // Exactly one ISIL local-to-local move must sit at the native load's address; its
            // source local gives the stack slot being read.
            var loads = instructions.Where(r => r.Address == tile.Load.IP &&
                                                r.OpCode == OpCode.Move && r.Operands is
                                                    [LocalVariable, LocalVariable]).ToArray();
            if (loads is not [var load] ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(
                    (LocalVariable)load.Operands[1], out var source))
            {
                note?.Invoke("copy-load");
                return null;
            }

            // The first tile fixes the frame base; e.g. tiles at offsets 0 and 8 reading stack
            // offsets 0x40 and 0x48 both give delta 0x40, while 0x50 for the second tile would
            // fail the next check.
            delta ??= source - (long)tile.Offset;

            if (source != delta + (long)tile.Offset)
            {
                note?.Invoke("copy-coordinates");
                return null;
            }

            reads.Add(new(load, tile.Offset, tile.Width));
        }

        // Candidates are calls with five operands whose second and fourth are locals and with no
        // return buffer already recovered.
        foreach (var call in instructions.Where(r => r.OpCode == OpCode.Call &&
                                                     !r.ReturnBufferRecovered &&
                                                     !r.NativeTrailingReturnBuffer && r.Operands is [_, LocalVariable, _,
                                                         LocalVariable, _]))
        {
            // Reconstructs the native argument setup before the call, passing RCX and R8 as the
            // registers the proof examines.
            var setup = NativeFrameReturnSetupProof.Match(native, call.Address, Iced.Intel.Register.RCX,
                Iced.Intel.Register.R8);
            // The native setup must target the frame slot the copy reads from, and the metadata
            // slot it loads must name the same generic definition and closed types as the ISIL
            // call, with the called address registered as that definition's variant.
            if (setup?.Frame != copy.Frame || setup.Offset != copy.Source ||
                MetadataResolver.ResolveMethodMetadataSlot(method, setup.MetadataSlot) is not
                    ConcreteGenericMethodAnalysisContext target || !Original(target, type) ||
                call.Operands[0] is not ConcreteGenericMethodAnalysisContext actual ||
                actual.BaseMethodContext.Definition != target.BaseMethodContext.Definition ||
                !ReferenceValueProof.SameClosedType(actual.DeclaringType, target.DeclaringType) ||
                !ReferenceValueProof.SameClosedType(actual.ReturnType, target.ReturnType) ||
                !pe.ConcreteGenericImplementationsByAddress.TryGetValue(setup.Target, out var items) ||
                !items.Any(i => i.GenericVariantPtr == setup.Target && i.BaseMethod == target.BaseMethodContext.Definition))
            {
                note?.Invoke("original-call-or-native-output");
                continue;
            }

            // The callee's native write summary must cover exactly the copied extent.
            var output = NativeReturnWriteSummary.GetProof(method.AppContext, setup.Target);
            if (output?.Extent != copy.Extent || !output.Matches(method.AppContext))
            {
                note?.Invoke("original-call-or-native-output");
                continue;
            }

            // The metadata result must be a single plain move emitted at the native metadata load,
            // and its interval up to the call must be fresh.
            if (call.Operands[^1] is not LocalVariable metadataResult ||
                !definitions.TryGetValue(metadataResult, out var original) ||
                original.Address != setup.MetadataLoad || original.OpCode != OpCode.Move ||
                original.NumericConversion != null || original.WidthExtension != null ||
                !FrameReturnCopyRecovery.NativeStaticReturnCapture.MetadataIntervalIsFresh(cfg, original, call,
                    metadataResult))
            {
                note?.Invoke("metadata-transaction");
                continue;
            }

            var operand = call.Operands[2];
            // Walks operand 2 back through single-definition plain moves; the set stops the walk
            // if the chain loops.
            var aliases = new HashSet<LocalVariable>
            {
            };
            while (operand is LocalVariable
                   {
                   } alias && aliases.Add(alias) && definitions.TryGetValue(alias, out var def) &&
                   def.OpCode == OpCode.Move && def.Operands.Count == 2 && def.NumericConversion == null &&
                   def.WidthExtension == null)
            {
                operand = def.Operands[1];
            }

            // The chain must end at the address of a stack local whose offset equals delta, so the
            // output buffer is the one the copy later reads.
            if (operand is not AddressOfOperand
                {
                    Value: LocalVariable frame
                } ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var outputFrame) ||
                outputFrame != delta)
            {
                note?.Invoke("output-home");
                continue;
            }

            var receiver = (LocalVariable)call.Operands[3];

            // An unproven receiver disqualifies the call, as does any read of the call's native
            // result local by another instruction.
            if (!ReferenceValueProof.Proves(method, receiver, call) ||
                instructions.Any(r => r != call && FrameReturnCopyRecovery.ReadsValue(r, (LocalVariable)call.Operands
                    [1])))
            {
                note?.Invoke("receiver-or-native-result-observed");
                continue;
            }

            // The guarded window runs from the native setup to just past the last copy store; no
            // exceptional entry may land strictly inside it.
            var copyEnd = copy.Tiles.Max(t => t.Store.NextIP);

            if (copyEnd <= setup.Start || copyEnd > end ||
                !SharedReferenceCallerEntries.Proves(method, setup.Start, (int)(copyEnd - setup.Start)) ||
                !NativeExceptionalEntryProof.TryRead(pe, begin, end, out var entries, out _) ||
                entries.Any(ip => ip > setup.Start && ip < copyEnd))
            {
                note?.Invoke("caller-entries");
                continue;
            }

            // Naming by call address in hex keeps result locals distinct per call.
            var resultName = $"nominal_frame_result_{call.Address:X}";

            var returnResult = new LocalVariable(resultName, new(null, resultName, -1), type)
            {
                TypeFromCallSignature = true
            };

            var returnStorage = new MemoryStorage("nominal-return-frame");
            var returnLocation = new MemoryLocation(returnStorage, outputFrame, copy.Extent);

            // The effects first clobber the fresh storage, then store the typed result over the
            // copy's extent at the output frame; the predicate re-checks target shape, native
            // output, function range, raw bytes and metadata resolution so the proof lapses if any
            // of them changes.
            var frameCall = new FrameHomeCallEffects(
            [
                new(MemoryEffectKind.ClobberStorage, new(returnStorage, 0, 1), null,
                    "native-call-other-homes"),
                new(MemoryEffectKind.Store, returnLocation, returnResult, "certified-original-result")
            ], () => Original(target, type) &&
                     output.Matches(method.AppContext) &&
                     NativeUnwindFunctionOwnership.TryGetRange(pe, begin, out var p, out var q, false) && p == begin &&
                     q == end && pe.TryMapVirtualAddressToRaw(begin, out var on) &&
                     pe.IsFileBackedData(begin, bytes.Length) && pe.GetRawBinaryContent().Slice((int)on, bytes.Length)
                         .SequenceEqual(bytes) && MetadataResolver.ResolveMethodMetadataSlot(method, setup.MetadataSlot) is
                         ConcreteGenericMethodAnalysisContext current &&
                     current.BaseMethodContext.Definition == target.BaseMethodContext.Definition &&
                     ReferenceValueProof.SameClosedType(current.DeclaringType, target.DeclaringType) &&
                     ReferenceValueProof.SameClosedType(current.ReturnType, type));

            // Uses the frame access widths and the tile reads to prove the stored result reaches
            // every copy load.
            var source = NominalFrameHomeSource.Match(cfg, method.FrameAccessWidths,
                new(call, returnLocation, returnResult, frameCall), reads);

            if (source != null)
                return new(call, target, receiver, returnResult, source);
            note?.Invoke("memory-reaching-source");
        }

        // Reached when no candidate call passes all checks.
        return null;
    }

    /// <summary>
    /// Accepts only an instance, parameterless, fully instantiated method on a non-value declaring
    /// type, returning a value type larger than 8 bytes that matches the given type, with no
    /// override attributes, return type or impl attributes on either context.
    /// </summary>
    private static bool Original(ConcreteGenericMethodAnalysisContext target, TypeAnalysisContext type)
    {
        var method = target.BaseMethodContext;

        if (target.IsStatic || method.IsStatic || target.Parameters.Count != 0 || method.Parameters.Count != 0 ||
            target.IsPartialInstantiation || method.Definition == null ||
            target.DeclaringType.IsValueType || !target.ReturnType.IsValueType ||
            target.OverrideAttributes.HasValue || target.OverrideReturnType != null || target.OverrideImplAttributes.HasValue ||
            method.OverrideAttributes.HasValue || method.OverrideReturnType != null || method.OverrideImplAttributes.HasValue ||
            HiddenReturnBufferRecovery.GetExactReturnSize(type) <= 8 ||
            !ReferenceValueProof.SameClosedType(target.ReturnType, type)) return false;

        // Instantiating the definition's default return type with the target's type and method
        // arguments must reproduce the same closed type; argument or index failures during
        // instantiation count as a mismatch.
        try
        {
            return ReferenceValueProof.SameClosedType(type,
                GenericInstantiation.Instantiate(method.DefaultReturnType,
                    target.TypeGenericParameters, target.MethodGenericParameters));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (IndexOutOfRangeException)
        {
            return false;
        }
    }
}
