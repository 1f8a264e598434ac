/*
 * Answers whether the range from start over length bytes of a method passes either of two native
 * checks: a closed direct-entry test, or an interior-entry closure search driven by a callback
 * defined here. The callback leans on two helpers: Targets lists the concrete override addresses
 * behind a recovered virtual dispatch, and Interior linearly decodes a native body to name the
 * instruction that straddles a candidate address. Proves builds the dispatch map once per call,
 * then reuses it in every callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Graph-local decomposition traversal over proven reference-type callers.
/// </summary>
internal static class SharedReferenceCallerEntries
{
    internal static bool Proves(MethodAnalysisContext method, ulong start, int length)
    {
        var binary = method.AppContext.Binary;
        if (NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, length))
            return true;

        if (!NativeBodyEquivalence.TryReadPeSections(binary.GetRawBinaryArray(), out var imageBase, out var sections))
            return false;

        var transfers = new Dictionary<ulong, ulong[]>();
        // Only calls marked as recovered dispatch, not native generic virtual dispatch, whose
        // first operand is a method contribute; each is keyed by its address, the key Interior
        // uses for indirect branches, and calls whose targets cannot all be resolved are left out.
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
            if (instruction.OpCode is OpCode.Call or OpCode.IndirectCall && instruction.Operands.Contains("$recovered-dispatch") && !instruction.NativeGenericVirtualDispatch
                    && instruction.Operands[0] is MethodAnalysisContext dispatchTarget
                    && Targets(
                        dispatchTarget,
                        method.AppContext.AllTypes,
                        (type, slot) => VirtualDispatchRecovery.ResolveVTableMethod(method, type, slot, null)) is { } targets)
                transfers[instruction.Address] = targets;

        return NativeBodyEquivalence.HasNoDirectInteriorEntryClosure(
            binary.GetRawBinaryArray(), imageBase, sections, start, length, (candidate, targetStart, targetLength) => {
                // A candidate whose unwind-described owning range is missing, empty, larger than
                // 0x10000 bytes, not file-backed or unmappable to a raw offset yields null.
                if (!NativeUnwindFunctionOwnership.TryGetRange(
                        binary,
                        candidate,
                        out var ownerStart,
                        out var ownerEnd,
                        requireHandlerFree: false)
                    || ownerEnd <= ownerStart
                    || ownerEnd - ownerStart > 0x10000UL
                    || !binary.IsFileBackedData(ownerStart, (int)(ownerEnd - ownerStart))
                    || !binary.TryMapVirtualAddressToRaw(ownerStart, out var ownerRaw)) {
                    return ((ulong, int)?)null;
                }

                var ownerBytes = binary.GetRawBinaryContent()
                    .Slice((int)ownerRaw, (int)(ownerEnd - ownerStart)).ToArray();
                // A proven non-entry encoding is accepted for any owner; Interior is tried only
                // when the owner starts at this method's own pointer, because transfers holds only
                // this method's dispatch calls.
                if (NativeBodyEquivalence.IsProvenNonEntryEncoding(ownerBytes, ownerStart, candidate, targetStart, targetLength, out var fallbackNonEntry, out var fallbackLength))
                    return ((ulong, int)?)(fallbackNonEntry, fallbackLength);

                return ownerStart == method.UnderlyingPointer ? Interior(ownerBytes, ownerStart, candidate, targetStart, targetLength, transfers) : ((ulong, int)?)null;
            }, maximumNodes: 64,
            index: NativeExceptionalEntryProof.GetDirectIndex(binary));
    }

    /// <summary>
    /// Concrete executable callees of a non-generic virtual slot across every non-abstract type assignable to its
    /// owner, or <see langword="null"/> when the owner is unsuitable or any candidate cannot be resolved.
    /// </summary>
    internal static ulong[]? Targets(
        MethodAnalysisContext target,
        IEnumerable<TypeAnalysisContext> types,
        Func<TypeAnalysisContext, int, MethodAnalysisContext?> resolve)
    {
        if (target.IsStatic || !target.IsVirtual || target.GenericParameters.Count != 0
            || target.DeclaringType is not { IsInterface: false, IsValueType: false } owner
            || owner.GenericParameters.Count != 0)
        {
            return null;
        }

        var targets = new List<ulong>();
        // One candidate that is generic, unresolved or has a zero pointer discards the whole set,
        // so a partial list is never returned.
        foreach (var type in types.Where(t => !t.IsAbstract && t.IsAssignableTo(owner))) {
            var slotTarget = resolve(type, (int)target.VTableSlot);
            if (type.GenericParameters.Count != 0 || slotTarget is null || slotTarget.UnderlyingPointer == 0)
                return null;
            targets.Add(slotTarget.UnderlyingPointer);
        }

        // For example, three subclasses where two share one inherited override give two addresses;
        // no assignable concrete type gives null rather than an empty array.
        return targets.Count > 0 ? [.. targets.Distinct()] : null;
    }

    internal static (ulong Address, int Length)? Interior(
        byte[] bytes,
        ulong start,
        ulong candidate,
        ulong targetStart,
        int targetLength,
        IReadOnlyDictionary<ulong, ulong[]> transfers) {
        // Guards the address arithmetic against overflow and requires the candidate strictly after
        // start and before the body's end, plus a non-empty target range.
        if (bytes.Length == 0 || start > ulong.MaxValue - (uint)bytes.Length || candidate <= start
            || candidate >= start + (uint)bytes.Length || targetLength <= 0
            || targetStart > ulong.MaxValue - (uint)targetLength)
            return null;

        // Require the known decoding boundaries and reject any intra-body branch to an address that is not an
        // instruction start, and any indirect branch unless it is a recovered transfer whose every resolved callee
        // lies outside this body.
        var instructions = new List<Iced.Intel.Instruction>();
        var decoder = Iced.Intel.Decoder.Create(64, new Iced.Intel.ByteArrayCodeReader(bytes), Iced.Intel.DecoderOptions.None);
        decoder.IP = start;
        // The body is decoded as x64 from its first byte, so every byte belongs to exactly one
        // instruction, and an invalid opcode or one running past the end fails.
        while (decoder.IP < start + (uint)bytes.Length) {
            var instruction = decoder.Decode();
            if (instruction.IsInvalid || instruction.NextIP > start + (uint)bytes.Length)
                return null;
            instructions.Add(instruction);
        }

        var decoded = instructions.Select(r => r.IP).ToHashSet();
        // A candidate on an instruction boundary is refused; only addresses inside an instruction
        // are handled.
        if (decoded.Contains(candidate))
            return null;
        foreach (var instruction in instructions) {
            if (instruction.FlowControl == Iced.Intel.FlowControl.IndirectBranch
                && (!transfers.TryGetValue(instruction.IP, out var resolved) || resolved.Length == 0
                    || resolved.Any(target => target == 0 || (target >= start && target < start + (uint)bytes.Length))))
                return null;
            // A direct branch into the body that lands mid-instruction would contradict the single
            // linear decoding, so it rejects the body.
            if (instruction.Op0Kind is Iced.Intel.OpKind.NearBranch16 or Iced.Intel.OpKind.NearBranch32 or Iced.Intel.OpKind.NearBranch64
                && instruction.NearBranchTarget >= start && instruction.NearBranchTarget < start + (uint)bytes.Length && !decoded.Contains(instruction.NearBranchTarget))
                return null;
        }

        // Exactly one instruction spans the candidate, since decoding is contiguous from start and
        // the candidate lies inside the body but off every boundary.
        var previous = instructions.Single(r => r.IP < candidate && r.NextIP > candidate);
        // The spanning instruction is refused when it is itself a near branch strictly inside the
        // target range, which excludes targetStart itself.
        if (previous.Op0Kind is Iced.Intel.OpKind.NearBranch16 or Iced.Intel.OpKind.NearBranch32 or Iced.Intel.OpKind.NearBranch64
            && previous.NearBranchTarget > targetStart && previous.NearBranchTarget < targetStart + (uint)targetLength)
            return null;

        // With start 0x1000, a five-byte instruction at 0x1004 and candidate 0x1006, the result is
        // (0x1004, 5).
        return (previous.IP, previous.Length);
    }
}
