/*
 * Decides whether two native x64 function bodies in a PE image are equivalent byte for byte,
 * allowing differences only in relocatable operands, and whether a lazily initialized metadata
 * guard is private to its function. TryCompare reads each body from its function extent, requires
 * matching unwind records, decodes both with Iced and compares them instruction by instruction,
 * masking RIP-relative displacements and branch immediates once their targets agree. The two
 * bodies may differ in one global only if both contain the recognized initializer guard on a
 * shared slot and the two flags are proven equivalent. The default proof,
 * HasCompilerGuardEvidence, scans the whole image to show that nothing but the guards can observe
 * either flag. It caches its verdict per application and address pair. The remaining helpers parse
 * PE sections and exception records, prove that call targets never return, and prove that
 * branch-like bytes fall inside instructions rather than at entries.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace Cpp2IL.Core.Utils;

internal static partial class NativeBodyEquivalence
{
    /// <summary>
    /// Upper bound on the length of a compared body; TryReadBody refuses longer functions, so they
    /// are reported as function-extent instead of being compared.
    /// </summary>
    internal const int MaximumBodyBytes = 4096;

    /// <summary>
    /// Upper bound, 64 KiB, on observer functions read around a flag reference and on ranges
    /// checked for interior entries; IsProvenInstructionInterior and GetAdditionalGuardReferences
    /// enforce it too.
    /// </summary>
    internal const int MaximumObserverBytes = 0x10000;

    /// <summary>
    /// Per-application cache of guard-evidence verdicts, keyed only by the pair of body start
    /// addresses, so a later request for the same pair reuses the first verdict. The weak table
    /// drops an entry when its ApplicationAnalysisContext is collected, and the concurrent
    /// dictionary lets parallel comparisons share results.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<(ulong Left, ulong Right), bool>>
        GuardEvidence = new();
    /// <summary>
    /// One PE section header as read by TryReadPeSections: virtual address and size relative to the
    /// image base, file offset and size of the raw data, and the characteristic bits.
    /// </summary>
    internal readonly record struct ImageSection(uint Rva, uint VirtualSize, uint RawOffset, uint RawSize, uint Characteristics);

    /// <summary>
    /// Application-level entry point: runs CompareApplication and, when LayoutProbe is enabled,
    /// records both addresses in hex, the verdict ("accepted" or the refusal code) and the metadata
    /// initializer address used for guard detection.
    /// </summary>
    internal static bool TryCompare(
        ApplicationAnalysisContext app,
        ulong left,
        ulong right,
        out string refusal,
        Func<ulong, ulong, bool>? provenEquivalentGuard = null)
    {
        var result = CompareApplication(app, left, right, out refusal, provenEquivalentGuard);
        if (LayoutProbe.Enabled)
            LayoutProbe.RecordNote(
                "native-body-compare",
                left.ToString("X"),
                right.ToString("X"),
                result ? "accepted" : refusal,
                app.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_initialize_runtime_metadata.ToString("X"));

        return result;
    }

    private static bool CompareApplication(
        ApplicationAnalysisContext app,
        ulong left,
        ulong right,
        out string refusal,
        Func<ulong, ulong, bool>? provenEquivalentGuard)
    {
        // refusal starts as the bitness code so that the early 32-bit exit reports it, and every
        // later failure overwrites it. Only 64-bit binaries are compared because Decode always
        // decodes in 64-bit mode.
        refusal = "unsupported-bitness";
        if (app.Binary.is32Bit)
            return false;

        // Each body must begin exactly at a known function start and fit within MaximumBodyBytes;
        // any failure on either side is reported as function-extent.
        if (!TryReadBody(app.Binary, left, out var leftBody) ||
            !TryReadBody(app.Binary, right, out var rightBody))
        {
            refusal = "function-extent";
            return false;
        }

        // Identical bytes can still unwind differently, so NativeBodyUnwindIndex.Same must accept
        // both bodies before either one is decoded.
        if (!HasSameUnwindRecords(app.Binary, left, leftBody.Length, right, rightBody.Length))
        {
            refusal = "unwind-records";
            return false;
        }

        var helper = app.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_initialize_runtime_metadata;
        // When the caller supplies no proof, a differing guard flag is accepted only if
        // HasCompilerGuardEvidence holds. The lambda captures both bodies, and its result is
        // cached under (left, right), so the image scan runs once per pair.
        provenEquivalentGuard ??= (flagA, flagB) => GuardEvidence
            .GetOrCreateValue(app)
            .GetOrAdd((left, right), _ => HasCompilerGuardEvidence(app, leftBody, left, rightBody, right, helper, flagA, flagB));

        // Delegates to the byte-level overload with the initializer address so that guard
        // sequences can be recognized; when that address is zero, differing globals are refused.
        return TryCompare(leftBody, left, rightBody, right, out refusal, helper, provenEquivalentGuard);
    }

    /// <summary>
    /// True when the function at start contains the recognized guard on exactly this flag and slot,
    /// and the image-wide evidence shows that no other code or data reaches the flag. The body is
    /// checked against itself, so both flag arguments are the same.
    /// </summary>
    internal static bool HasPrivateMetadataGuard(ApplicationAnalysisContext app, ulong start, ulong flag, ulong slot)
    {
        var helper = app.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_initialize_runtime_metadata;
        // A zero helper address means the initializer is unknown, so no guard can be recognized
        // and the check fails before any decoding.
        if (helper == 0 ||
            !TryReadBody(app.Binary, start, out var bytes) ||
            !Decode(bytes, start, out var instructions, out _) ||
            !TryGetGuard(instructions, helper, out var guardedFlag, out var guardedSlot) ||
            guardedFlag != flag ||
            guardedSlot != slot)
        {
            return false;
        }

        // Shares GuardEvidence with CompareApplication; the key (start, start) is also the key a
        // comparison of a body with itself would use.
        return GuardEvidence
            .GetOrCreateValue(app)
            .GetOrAdd((start, start), _ => HasCompilerGuardEvidence(app, bytes, start, bytes, start, helper, flag, flag));
    }

    /// <summary>
    /// Reads a body capped at MaximumBodyBytes; ProvesNoReturn calls the private overload with a
    /// 512-byte cap instead.
    /// </summary>
    internal static bool TryReadBody(Il2CppBinary binary, ulong start, out byte[] bytes) =>
        TryReadBody(binary, start, MaximumBodyBytes, out bytes);

    private static bool TryReadBody(
        Il2CppBinary binary,
        ulong start,
        int maximumBytes,
        out byte[] bytes)
    {
        bytes = [];
        // start must itself be a function start, not just an address inside a function, and its
        // end must lie after it within maximumBytes; for example, start 0x1000 with end 0x1040
        // gives a 64-byte body.
        if (!binary.TryGetFunctionStart(start, out var actualStart) ||
            actualStart != start ||
            !binary.TryGetFunctionEnd(start, out var end) ||
            end <= start ||
            end - start > (ulong)maximumBytes)
        {
            return false;
        }

        var length = (int)(end - start);
        // The bytes are copied straight from the file image, so the range must be file-backed and
        // map contiguously. The raw offsets of the first and last byte must differ by exactly
        // length - 1 (0x3F for the 64-byte body), which rejects ranges that are split in the file.
        if (!binary.IsFileBackedData(start, length) ||
            !binary.TryMapVirtualAddressToRaw(start, out long rawStart) ||
            !binary.TryMapVirtualAddressToRaw(end - 1, out long rawEnd) ||
            rawEnd - rawStart != length - 1 ||
            rawStart < 0 ||
            rawEnd >= binary.RawLength)
        {
            return false;
        }

        // bytes stays empty on every failure path, so callers never see a partial body.
        bytes = new byte[length];
        Array.Copy(binary.GetRawBinaryArray(), rawStart, bytes, 0, length);
        return true;
    }

    /// <summary>
    /// Byte-level comparison of two bodies at their own addresses. Instructions must pair one to
    /// one with identical codes and lengths at identical offsets; only RIP-relative displacements
    /// and near-branch immediates may differ, and only when their targets are shown to be
    /// equivalent. refusal names the last check reached, or is empty on success.
    /// </summary>
    internal static bool TryCompare(
        byte[] left,
        ulong leftStart,
        byte[] right,
        ulong rightStart,
        out string refusal,
        ulong knownMetadataInitializer = 0,
        Func<ulong, ulong, bool>? provenEquivalentGuard = null)
    {
        refusal = "body-extent";
        // Lengths must be equal, non-empty and within the cap, and start + length must not
        // overflow, because the branch range tests below add the length to each start.
        if (left.Length == 0 || left.Length != right.Length ||
            left.Length > MaximumBodyBytes ||
            leftStart > ulong.MaxValue - (ulong)left.Length ||
            rightStart > ulong.MaxValue - (ulong)right.Length)
        {
            return false;
        }

        // Each body must decode as a gapless linear sweep ending exactly at its last byte.
        // leftOffsets and rightOffsets hold Iced's constant offsets for each instruction, which
        // locate the displacement and immediate bytes to mask.
        if (!Decode(left, leftStart, out var lhs, out var leftOffsets) ||
            !Decode(right, rightStart, out var rhs, out var rightOffsets))
        {
            refusal = "invalid-instruction";
            return false;
        }

        refusal = "instruction-layout";
        if (lhs.Count != rhs.Count)
            return false;

        // leftFlag and rightFlag are filled in only at the first differing RIP-relative target,
        // and globalGuard records that this has happened.
        ulong leftFlag = 0, rightFlag = 0;
        bool globalGuard = false;
        for (var i = 0; i < lhs.Count; i++)
        {
            var a = lhs[i];
            var b = rhs[i];
            // Same code and length at the same relative offset; for example, two 5-byte calls both
            // at offset 0x10 pass this test even though their absolute IPs differ.
            if (a.Length != b.Length || a.Code != b.Code ||
                a.IP - leftStart != b.IP - rightStart)
            {
                return false;
            }

            // Offset and size of the bytes to skip in the raw comparison. The defaults -1 and 0
            // skip nothing, because no index is both >= -1 and < -1.
            var wildcardOffset = -1;
            var wildcardSize = 0;
            if (a.IsIPRelativeMemoryOperand)
            {
                if (!b.IsIPRelativeMemoryOperand)
                    return false;

                // Equal absolute targets need no further proof; a differing target is allowed only
                // when it is each body's guard flag.
                if (a.IPRelativeMemoryAddress != b.IPRelativeMemoryAddress)
                {
                    refusal = "global-target";
                    // The guard is located once, at the first differing target. Both bodies must
                    // contain it with the same slot, and from then on every differing pair must be
                    // exactly (leftFlag, rightFlag).
                    if (!globalGuard)
                    {
                        if (knownMetadataInitializer == 0 ||
                            provenEquivalentGuard == null ||
                            !TryGetGuard(lhs, knownMetadataInitializer, out leftFlag, out var leftGuardSlot) ||
                            !TryGetGuard(rhs, knownMetadataInitializer, out rightFlag, out var rightGuardSlot) ||
                            leftGuardSlot != rightGuardSlot)
                        {
                            return false;
                        }

                        globalGuard = true;
                    }

                    if (a.IPRelativeMemoryAddress != leftFlag ||
                        b.IPRelativeMemoryAddress != rightFlag)
                    {
                        return false;
                    }
                }

                // With the target settled, the displacement bytes are masked out of the byte
                // comparison. They must sit at the same offset and size in both encodings,
                // otherwise the surrounding bytes would not line up.
                wildcardOffset = leftOffsets[i].DisplacementOffset;
                wildcardSize = leftOffsets[i].DisplacementSize;
                if (wildcardOffset != rightOffsets[i].DisplacementOffset ||
                    wildcardSize != rightOffsets[i].DisplacementSize)
                {
                    return false;
                }
            }

            if (a.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64)
            {
                // A branch is intra-body when its target lies in [start, start + length). Both
                // sides must agree on this, since a body that jumps out cannot match one that
                // stays in.
                var leftInsideBody = a.NearBranchTarget >= leftStart &&
                    a.NearBranchTarget < leftStart + (ulong)left.Length;
                var rightInsideBody = b.NearBranchTarget >= rightStart &&
                    b.NearBranchTarget < rightStart + (ulong)right.Length;
                refusal = "branch-target";
                if (leftInsideBody != rightInsideBody)
                    return false;

                if (leftInsideBody)
                {
                    // An intra-body target must be at the same relative offset in both bodies and
                    // land on a decoded instruction start, and a call into the body itself is
                    // refused. An external target must be the identical absolute address in both
                    // bodies.
                    if (a.FlowControl == FlowControl.Call ||
                        a.NearBranchTarget - leftStart != b.NearBranchTarget - rightStart ||
                        !lhs.Exists(ins => ins.IP == a.NearBranchTarget) ||
                        !rhs.Exists(ins => ins.IP == b.NearBranchTarget))
                    {
                        return false;
                    }
                }
                else if (a.NearBranchTarget != b.NearBranchTarget)
                {
                    return false;
                }

                // The rel8 or rel32 immediate is a PC-relative distance that changes with the
                // body's position, so it is masked; this replaces any displacement mask set above.
                wildcardOffset = leftOffsets[i].ImmediateOffset;
                wildcardSize = leftOffsets[i].ImmediateSize;
                if (wildcardOffset != rightOffsets[i].ImmediateOffset ||
                    wildcardSize != rightOffsets[i].ImmediateSize)
                {
                    return false;
                }
            }

            refusal = "instruction-bytes";
            // index is the instruction's offset in both byte arrays, and it is valid for right too
            // because the relative IPs were checked to be equal.
            var index = (int)(a.IP - leftStart);
            for (var byteIndex = 0; byteIndex < a.Length; byteIndex++)
            {
                if (byteIndex >= wildcardOffset && byteIndex < wildcardOffset + wildcardSize)
                    continue;

                if (left[index + byteIndex] != right[index + byteIndex])
                    return false;
            }
        }

        // The guard proof runs only after every instruction has matched, so costly image scans are
        // skipped for bodies that differ elsewhere. The null-forgiving operator is sound because
        // globalGuard is set only when provenEquivalentGuard was non-null.
        if (globalGuard &&
            !provenEquivalentGuard!(leftFlag, rightFlag))
        {
            refusal = "global-target";
            return false;
        }

        refusal = "";
        return true;
    }

    /// <summary>
    /// Builds image-wide evidence that two guard flags are private to their guards. Both bodies
    /// must contain the initializer guard on the given flags with a shared slot, the slot must hold
    /// an acceptable value and resolve to a valid global, and both flags must start as zero in
    /// writable data. HasOnlyGuardReferences then scans the whole image; the local helpers accept
    /// references in other functions only when those references are themselves proven guards on the
    /// same slot.
    /// </summary>
    private static bool HasCompilerGuardEvidence(
        ApplicationAnalysisContext app,
        byte[] left,
        ulong leftStart,
        byte[] right,
        ulong rightStart,
        ulong helper,
        ulong flagA,
        ulong flagB)
    {
        // Only PE images with metadata version 27 or later are handled; anything else yields no
        // evidence.
        if (app.Binary is not PE || app.MetadataVersion < 27)
            return false;

        // Both guards are found again on the given flags with a single shared slot, and the slot's
        // 8 bytes must be file-backed.
        if (!Decode(left, leftStart, out var leftInstructions, out _) ||
            !Decode(right, rightStart, out var rightInstructions, out _) ||
            !TryGetGuard(leftInstructions, helper, out var guardA, out var slotA) ||
            !TryGetGuard(rightInstructions, helper, out var guardB, out var slotB) ||
            guardA != flagA || guardB != flagB || slotA != slotB ||
            !app.Binary.IsFileBackedData(slotA, 8) ||
            !app.Binary.TryMapVirtualAddressToRaw(slotA, out var slotRaw))
        {
            return false;
        }

        var raw = app.Binary.GetRawBinaryArray();
        // slotRaw must leave 8 readable bytes, so the ToUInt64 read below cannot run off the
        // array.
        if (slotRaw < 0 || slotRaw > raw.Length - 8)
            return false;

        var encoded = BitConverter.ToUInt64(raw, (int)slotRaw);
        // The slot's stored value must have its low bit set and fit in 32 bits; any other value
        // fails the proof.
        if ((encoded & 1) == 0 || encoded > uint.MaxValue)
            return false;

        // LibCpp2IL must also know the slot address as a valid global.
        var absoluteFunction = app.LibCpp2IlContext.GetAnyGlobalByAddress(slotA);
        if (absoluteFunction is not { IsValid: true })
            return false;

        // Each flag must lie in a readable, writable, non-executable section, and its first byte
        // must be zero in the file or lie past the section's raw data.
        if (!TryReadPeSections(raw, out var imageBase, out var sections) ||
            !IsInitiallyZeroFlag(raw, sections, imageBase, flagA) ||
            !IsInitiallyZeroFlag(raw, sections, imageBase, flagB))
        {
            return false;
        }

        // Seeds the expected observer set with every instruction in either body that addresses its
        // own flag. HasOnlyGuardReferences later requires exactly this set, plus any proven guards
        // it adds, to be found.
        var allowedInstructionAddresses = new HashSet<ulong>();
        foreach (var instruction in leftInstructions)
        {
            if (instruction.IsIPRelativeMemoryOperand && instruction.IPRelativeMemoryAddress == flagA)
                allowedInstructionAddresses.Add(instruction.IP);
        }

        foreach (var instruction in rightInstructions)
        {
            if (instruction.IsIPRelativeMemoryOperand && instruction.IPRelativeMemoryAddress == flagB)
                allowedInstructionAddresses.Add(instruction.IP);
        }

        // Memo tables for the local helpers: function bodies by function start (null bytes when
        // unreadable), interior-entry closure verdicts by body start, and no-return verdicts by
        // (address, remaining depth).
        var decodedBodies = new Dictionary<ulong, (ulong Start, byte[]? Bytes)>();
        var entryProofs = new Dictionary<ulong, bool>();
        var noReturnProofs = new Dictionary<(ulong Address, int Remaining), bool>();
        // A call to the exception-raise routine counts as non-returning without further proof; a
        // zero address disables this shortcut.
        var raise = app.GetOrCreateKeyFunctionAddresses().il2cpp_vm_exception_raise;

        (ulong Start, byte[]? Bytes) DecodedBody(ulong address)
        {
            // Reads the whole unwind-owned range around address, up to MaximumObserverBytes and
            // only when it maps contiguously into the file. The result, including a failed (0,
            // null), is cached under the function start, so each function is read at most once.
            if (!app.Binary.TryGetFunctionStart(address, out var functionStart))
                return (0, null);

            if (decodedBodies.TryGetValue(functionStart, out var cached))
                return cached;

            (ulong Start, byte[]? Bytes) body = (0, null);
            if (NativeUnwindFunctionOwnership.TryGetRange(app.Binary, address, out var rangeStart, out var rangeEnd, false) &&
                rangeEnd > rangeStart &&
                rangeEnd - rangeStart <= MaximumObserverBytes &&
                app.Binary.IsFileBackedData(rangeStart, (int)(rangeEnd - rangeStart)) &&
                app.Binary.TryMapVirtualAddressToRaw(rangeStart, out long rangeRawStart) &&
                app.Binary.TryMapVirtualAddressToRaw(rangeEnd - 1, out long rangeRawEnd) &&
                rangeRawStart >= 0 &&
                rangeRawEnd < raw.Length &&
                rangeRawEnd - rangeRawStart == (long)(rangeEnd - rangeStart - 1))
            {
                var bytes = new byte[(int)(rangeEnd - rangeStart)];
                Array.Copy(raw, rangeRawStart, bytes, 0, bytes.Length);
                body = (rangeStart, bytes);
            }

            return decodedBodies[functionStart] = body;
        }

        bool ProvesNoReturn(ulong address, int remaining, HashSet<ulong> visiting, ref int budget)
        {
            // Proves that the function at address never returns: either it is the raise routine,
            // or its body (at most 512 bytes, with one handler-free unwind record) reaches, on a
            // straight-line path, a call that itself provably never returns.
            if (raise != 0 && address == raise)
                return true;

            // remaining limits recursion depth, budget limits total visits across the whole
            // search, and visiting breaks cycles. For example, starting with a budget of 64, the
            // 65th visit fails regardless of depth.
            if (remaining == 0 || budget-- <= 0 || !visiting.Add(address))
                return false;

            try
            {
                // Only positive results are stored under (address, remaining), because a failure
                // can come from an exhausted budget or a cycle rather than from the function
                // itself.
                if (noReturnProofs.TryGetValue((address, remaining), out var known))
                    return known;

                if (!TryReadBody(app.Binary, address, 512, out var body) ||
                    !HasHandlerFreeRuntimeRecord(app.Binary, address, body.Length))
                {
                    return false;
                }

                // A lambda cannot capture the ref parameter budget, so the count is copied into a
                // local that the nested calls share and then copied back, keeping one budget for
                // the whole search.
                var available = budget;
                var proven = HasStraightLineNoReturnPath(
                    body,
                    address,
                    target => ProvesNoReturn(target, remaining - 1, visiting, ref available));
                budget = available;
                if (proven)
                    noReturnProofs[(address, remaining)] = true;

                return proven;
            }
            finally
            {
                // Removing the address on exit lets another path visit it again, so only ancestors
                // in the current chain count as a cycle.
                visiting.Remove(address);
            }
        }

        bool ProvenNoReturnCall(ulong address)
        {
            // Entry point for a call target: depth 4 and a fresh budget of 64, with both true and
            // false results cached under (address, 4).
            if (noReturnProofs.TryGetValue((address, 4), out var known))
                return known;

            var budget = 64;
            return noReturnProofs[(address, 4)] = ProvesNoReturn(address, 4, new HashSet<ulong>(), ref budget);
        }

        // Given a branch-like source found by the section scan, returns the instruction that
        // contains it when the source's function decodes cleanly and the source is proven to lie
        // inside an instruction; HasNoDirectInteriorEntryClosure then checks that instruction's
        // range in turn.
        ValueTuple<ulong, int>? ResolveArtifact(ulong candidate, ulong targetStart, int targetLength)
        {
            var (start, bytes) = DecodedBody(candidate);
            return bytes != null &&
                IsProvenNonEntryEncoding(bytes, start, candidate, targetStart, targetLength, out var interiorStart, out var interiorLength)
                ? (interiorStart, interiorLength)
                : null;
        }

        // True when ip falls strictly inside an instruction of its function's proven linear
        // decode, so an overlapping decode starting at ip is not an executed instruction.
        bool ProvenInstructionInterior(ulong ip)
        {
            var (start, bytes) = DecodedBody(ip);
            return bytes != null && IsProvenInstructionInterior(bytes, start, ip);
        }

        // Called for an unexplained flag reference at ip. It accepts the reference when the
        // function containing ip has its own guard on this flag with the same slot, and returns
        // that guard's instruction addresses for the allowed set; null leaves the reference
        // unexplained.
        IEnumerable<ulong>? AdditionalReferences(ulong ip, ulong flag)
        {
            var (start, bytes) = DecodedBody(ip);
            if (bytes == null)
                return null;

            var references = GetAdditionalGuardReferences(
                bytes,
                start,
                helper,
                flag,
                slotA,
                ip,
                ProvenNoReturnCall,
                allowPrivateFrameReads: true);
            if (references == null || !Decode(bytes, start, out var decoded, out _))
                return null;

            // If the guard's references include a byte register store to, or byte load from, the
            // flag, or a reference followed by a movss reload, the function must also be shown to
            // have no direct entry into its interior. The closure verdict is cached per function
            // start.
            if (decoded.Exists(instruction =>
                    references.Contains(instruction.IP) && instruction.Code is Code.Mov_rm8_r8 or Code.Movzx_r32_rm8) ||
                references.Exists(reference =>
                {
                    var index = decoded.FindIndex(instruction => instruction.IP == reference);
                    return index >= 0 &&
                        index + 1 < decoded.Count &&
                        decoded[index + 1].Code == Code.Movss_xmm_xmmm32;
                }))
            {
                if (!entryProofs.TryGetValue(start, out var entryClosure))
                {
                    // index lets the closure use the binary's precomputed direct-entry index
                    // wherever it covers a range.
                    entryClosure = HasNoDirectInteriorEntryClosure(
                        raw,
                        imageBase,
                        sections,
                        start,
                        bytes.Length,
                        ResolveArtifact,
                        index: NativeExceptionalEntryProof.GetDirectIndex(app.Binary));
                    entryProofs[start] = entryClosure;
                }

                if (!entryClosure)
                    return null;
            }

            return references;
        }

        // recordUnprovedObserver is null here, so the scan stops at the first unexplained
        // reference unless LayoutProbe is enabled.
        return HasOnlyGuardReferences(
            raw,
            imageBase,
            sections,
            flagA,
            flagB,
            allowedInstructionAddresses,
            AdditionalReferences,
            recordUnprovedObserver: null,
            provenInstructionInterior: ProvenInstructionInterior);
    }

    /// <summary>
    /// Scans the raw image for anything that could observe either flag. First it looks for any
    /// 8-byte value equal to a flag address; then it searches every executable section for
    /// RIP-relative instructions whose access covers a flag. Success needs no uncertainty and the
    /// observed instructions to equal allowedInstructionAddresses exactly, so a listed guard
    /// reference that is never found also fails. additionalCompilerGuard results grow
    /// allowedInstructionAddresses in place.
    /// </summary>
    internal static bool HasOnlyGuardReferences(
        byte[] raw,
        ulong imageBase,
        List<ImageSection> sections,
        ulong flagA,
        ulong flagB,
        HashSet<ulong> allowedInstructionAddresses,
        Func<ulong, ulong, IEnumerable<ulong>?>? additionalCompilerGuard = null,
        Action<ulong, string>? recordUnprovedObserver = null,
        Func<ulong, bool>? provenInstructionInterior = null)
    {
        // When every problem must be reported, to LayoutProbe or the callback, scanning continues
        // past failures and uncertain carries the verdict; otherwise the first failure returns
        // false.
        var mustReportEvery = LayoutProbe.Enabled || recordUnprovedObserver != null;
        var uncertain = false;
        // Every byte offset is tried, not just aligned ones, so unaligned absolute pointers to a
        // flag are caught too.
        for (var offset = 0; offset <= raw.Length - 8; offset++)
        {
            var value = BitConverter.ToUInt64(raw, offset);
            if (value != flagA && value != flagB)
                continue;

            uncertain = true;
            recordUnprovedObserver?.Invoke((ulong)offset, "absolute-pointer");
            if (LayoutProbe.Enabled)
            {
                LayoutProbe.RecordNote("native-guard-pointer", offset.ToString("X"), value.ToString("X"));
            }

            if (!mustReportEvery) return false;
        }

        var observed = new HashSet<ulong>();
        foreach (var section in sections)
        {
            // Bit 0x20000000 is the PE execute characteristic, so only executable sections are
            // searched for code references.
            if ((section.Characteristics & 0x20000000) == 0)
                continue;

            // A section whose raw data runs past the file, or whose virtual end would overflow
            // past the image base, cannot be scanned and makes the result uncertain.
            if ((ulong)section.RawOffset + section.RawSize > (ulong)raw.Length ||
                imageBase > ulong.MaxValue - section.Rva - section.RawSize)
            {
                uncertain = true;
                recordUnprovedObserver?.Invoke(section.Rva, "section-extent");
                if (LayoutProbe.Enabled)
                    LayoutProbe.RecordNote("native-guard-section", section.Rva.ToString("X"));

                if (mustReportEvery) continue;
                return false;
            }

            var end = (int)(section.RawOffset + section.RawSize);
            // Treats every 4-byte window as a possible rel32 displacement and computes where it
            // would point if the instruction ended right after it: the window's image address,
            // plus 4, plus the displacement.
            for (var raw32 = (int)section.RawOffset; raw32 <= end - 4; raw32++)
            {
                var displacement = BitConverter.ToInt32(raw, raw32);
                var afterDisplacement = imageBase + section.Rva +
                    ((ulong)raw32 - section.RawOffset) + 4 + (ulong)displacement;
                // Cheap filter before decoding: a window is kept when a flag lies at most 8 bytes
                // below afterDisplacement or at most 519 bytes above it. For example, with
                // afterDisplacement 0x1000, flags at 0x0FF8 and 0x1207 are kept but one at 0x1208
                // is not.
                if (!CouldOverlap(afterDisplacement, flagA) &&
                    !CouldOverlap(afterDisplacement, flagB))
                {
                    continue;
                }

                // Tries each start up to 11 bytes before the window, decoding at most 15 bytes,
                // and keeps only RIP-relative decodes whose displacement sits exactly at this
                // window; decodes proven to lie inside another instruction are dropped.
                for (var start = Math.Max((int)section.RawOffset, raw32 - 11); start < raw32; start++)
                {
                    var reader = new ByteArrayCodeReader(raw, start, Math.Min(15, end - start));
                    var decoder = Decoder.Create(64, reader);
                    decoder.IP = imageBase + section.Rva + ((ulong)start - section.RawOffset);
                    var instruction = decoder.Decode();
                    if (instruction.IsInvalid ||
                        !instruction.IsIPRelativeMemoryOperand ||
                        start + decoder.GetConstantOffsets(in instruction).DisplacementOffset != raw32 ||
                        (provenInstructionInterior?.Invoke(instruction.IP) ?? false))
                    {
                        continue;
                    }

                    // lea counts with width 1, so it hits only when its target equals a flag
                    // exactly; other memory operands hit when their access size covers the flag.
                    var width = instruction.Mnemonic == Mnemonic.Lea
                        ? 1
                        : instruction.MemorySize.GetSize();
                    // Iced reports a memory size of zero when the access cannot be bounded, so the
                    // reference is treated as uncertain.
                    if (width == 0)
                    {
                        uncertain = true;
                        recordUnprovedObserver?.Invoke(instruction.IP, "unknown-width");
                        if (LayoutProbe.Enabled)
                        {
                            LayoutProbe.RecordNote(
                                "native-guard-width",
                                instruction.IP.ToString("X"),
                                instruction.ToString());
                        }

                        if (mustReportEvery) continue;
                        return false;
                    }

                    var target = instruction.IPRelativeMemoryAddress;
                    // A flag is hit when target <= flag < target + width; for example, an 8-byte
                    // read at 0x2000 covers a flag at 0x2004, but a 1-byte read at 0x2000 does
                    // not.
                    var isGuard = target <= flagA && flagA - target < (ulong)width ||
                        target <= flagB && flagB - target < (ulong)width;
                    // Misses are skipped, and so are overlapping decodes that are only the tail of
                    // an allowed instruction decoded from a later start.
                    if (!isGuard ||
                        (!allowedInstructionAddresses.Contains(instruction.IP) &&
                            IsContainedGuardDecode(raw, imageBase, section, instruction, allowedInstructionAddresses)))
                    {
                        continue;
                    }

                    if (!allowedInstructionAddresses.Contains(instruction.IP))
                    {
                        // An unlisted hit gets one chance to be explained as a guard elsewhere.
                        // The returned addresses are added to the set, so later hits inside that
                        // guard are accepted directly.
                        var additional = additionalCompilerGuard?.Invoke(instruction.IP, target);
                        if (additional != null)
                            allowedInstructionAddresses.UnionWith(additional);
                    }

                    if (!allowedInstructionAddresses.Contains(instruction.IP))
                    {
                        uncertain = true;
                        recordUnprovedObserver?.Invoke(instruction.IP, "observer");
                        if (LayoutProbe.Enabled)
                        {
                            LayoutProbe.RecordNote(
                                "native-guard-observer",
                                instruction.IP.ToString("X"),
                                target.ToString("X"),
                                instruction.ToString());
                        }

                        if (mustReportEvery) continue;
                        return false;
                    }

                    // observed only ever gains allowed IPs, so the final equality test checks that
                    // every allowed reference was actually found.
                    observed.Add(instruction.IP);
                }
            }
        }

        var coverage = observed.SetEquals(allowedInstructionAddresses);
        if (!coverage && LayoutProbe.Enabled)
            LayoutProbe.RecordNote("native-guard-coverage", observed.Count.ToString(), allowedInstructionAddresses.Count.ToString());

        return coverage && !uncertain;
    }

    /// <summary>
    /// True when no code or data can enter [bodyStart, bodyStart + bodyLength) anywhere but its
    /// first byte. When the direct-entry index covers the range, it answers; otherwise the method
    /// scans raw data for interior pointers and executable sections for relative jump and call
    /// encodings that land strictly inside, except from sources that provenNonEntrySource accepts.
    /// </summary>
    internal static bool HasNoDirectInteriorEntries(
        byte[] raw,
        ulong imageBase,
        List<ImageSection> sections,
        ulong bodyStart,
        int bodyLength,
        Func<ulong, bool>? provenNonEntrySource = null,
        NativeDirectEntryIndex? index = null)
    {
        // Empty, oversized or overflowing ranges fail.
        if (bodyLength <= 0 || bodyLength > MaximumObserverBytes || bodyStart > ulong.MaxValue - (ulong)bodyLength)
            return false;

        var bodyEnd = bodyStart + (ulong)bodyLength;
        // When the index covers the whole range, its answer replaces both scans below.
        if (index?.Covers(bodyStart, bodyEnd) == true)
            return index.HasNoInteriorEntries(raw, bodyStart, bodyEnd, provenNonEntrySource);

        // Any 8-byte value, at any offset, strictly between start and end counts as a possible
        // interior pointer; a value equal to bodyStart is the normal entry and passes.
        for (var dataOffset = 0; dataOffset <= raw.Length - 8; dataOffset++)
        {
            var dataValue = BitConverter.ToUInt64(raw, dataOffset);
            if (dataValue > bodyStart && dataValue < bodyEnd)
            {
                if (LayoutProbe.Enabled)
                {
                    LayoutProbe.RecordNote(
                        "native-guard-interior-pointer",
                        bodyStart.ToString("X"),
                        dataOffset.ToString("X"),
                        dataValue.ToString("X"));
                }

                return false;
            }
        }

        foreach (var section in sections)
        {
            if ((section.Characteristics & 0x20000000) == 0)
                continue;

            // An executable section that cannot be scanned fails the proof instead of being
            // skipped.
            if ((ulong)section.RawOffset + section.RawSize > (ulong)raw.Length ||
                imageBase > ulong.MaxValue - section.Rva - section.RawSize)
            {
                return false;
            }

            var end = (int)(section.RawOffset + section.RawSize);
            // Bytes inside the body itself are skipped, and every other byte of an executable
            // section is read as a possible branch opcode, aligned or not.
            for (var sectionOffset = (int)section.RawOffset; sectionOffset < end; sectionOffset++)
            {
                var address = imageBase + section.Rva + ((ulong)sectionOffset - section.RawOffset);
                if (address >= bodyStart && address < bodyEnd)
                    continue;

                var opcode = raw[sectionOffset];
                var opcodeSize = 1;
                int immediateSize;
                // Matches the x86 opcodes with a relative operand: conditional jumps 70-7F, loop
                // and jcxz E0-E3, and short jmp EB with rel8; call E8 and jmp E9 with rel32; and
                // the two-byte conditional jumps 0F 80-8F with rel32.
                if (opcode is >= 0x70 and <= 0x7F or >= 0xE0 and <= 0xE3 or 0xEB or 0xE8 or 0xE9)
                    immediateSize = opcode is 0xE8 or 0xE9 ? 4 : 1;
                else if (opcode == 0x0F && sectionOffset + 1 < end &&
                         raw[sectionOffset + 1] is >= 0x80 and <= 0x8F)
                {
                    opcodeSize = 2;
                    immediateSize = 4;
                }
                else
                    continue;

                // Encodings that would run past the section end are ignored.
                if (sectionOffset > end - opcodeSize - immediateSize)
                    continue;

                var displacement = immediateSize == 1
                    ? (sbyte)raw[sectionOffset + opcodeSize]
                    : BitConverter.ToInt32(raw, sectionOffset + opcodeSize);
                // The target is the address after the encoding plus the signed displacement; for
                // example, E9 at 0x5000 with displacement 0x100 targets 0x5105.
                var target = address + (ulong)(opcodeSize + immediateSize) + (ulong)displacement;
                // A target equal to bodyStart is the normal entry and passes.
                if (target > bodyStart && target < bodyEnd &&
                    (provenNonEntrySource == null || !provenNonEntrySource(address)))
                {
                    if (LayoutProbe.Enabled)
                    {
                        LayoutProbe.RecordNote(
                            "native-guard-interior-entry",
                            bodyStart.ToString("X"),
                            address.ToString("X"),
                            target.ToString("X"));
                    }

                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Breadth-first proof over ranges: each range must have no direct interior entry, and each
    /// source that the resolver explains as the interior of some instruction adds that
    /// instruction's range to be proven in turn. The proof fails when the resolver cannot explain a
    /// source, or when more than maximumNodes ranges are discovered.
    /// </summary>
    internal static bool HasNoDirectInteriorEntryClosure(
        byte[] raw,
        ulong imageBase,
        List<ImageSection> sections,
        ulong start,
        int length,
        Func<ulong, ulong, int, (ulong Start, int Length)?> resolveArtifact,
        int maximumNodes = 64,
        NativeDirectEntryIndex? index = null)
    {
        // maximumNodes outside 1 to 64 is refused outright.
        if (maximumNodes is < 1 or > 64)
            return false;

        var pending = new Queue<(ulong Start, int Length)>();
        var discovered = new HashSet<(ulong Start, int Length)>();
        pending.Enqueue((start, length));
        discovered.Add((start, length));
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!HasNoDirectInteriorEntries(
                    raw,
                    imageBase,
                    sections,
                    current.Start,
                    current.Length,
                    candidate =>
                    {
                        // An unresolvable source, or an interior range that is empty, larger than
                        // MaximumObserverBytes or overflowing, stops the proof.
                        if (resolveArtifact(candidate, current.Start, current.Length) is not { Length: > 0 and <= MaximumObserverBytes } interior ||
                            interior.Start > ulong.MaxValue - (ulong)interior.Length)
                        {
                            return false;
                        }

                        // A range that is already queued or proven counts as explained, which also
                        // stops cycles.
                        if (!discovered.Add(interior))
                        {
                            return true;
                        }

                        // discovered includes the starting range, so the starting range counts
                        // toward the limit.
                        if (discovered.Count > maximumNodes)
                        {
                            return false;
                        }

                        pending.Enqueue(interior);
                        return true;
                    },
                    index))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when candidate lies strictly inside an instruction of the proven linear decode of
    /// bytes, and returns that instruction. It fails when the containing instruction is itself a
    /// near branch into the target range, since that would be a real entry.
    /// </summary>
    internal static bool IsProvenNonEntryEncoding(
        byte[] bytes,
        ulong start,
        ulong candidate,
        ulong targetStart,
        int targetLength,
        out ulong instructionStart,
        out int instructionLength)
    {
        instructionStart = 0;
        instructionLength = 0;
        if (targetLength <= 0 ||
            targetStart > ulong.MaxValue - (ulong)targetLength ||
            !IsProvenInstructionInterior(bytes, start, candidate) ||
            !Decode(bytes, start, out var instructions, out _))
        {
            return false;
        }

        foreach (var instruction in instructions)
        {
            // Finds the instruction whose span [IP, NextIP) holds candidate somewhere after its
            // first byte.
            if (candidate <= instruction.IP || candidate >= instruction.NextIP)
                continue;

            if (instruction.Op0Kind is OpKind.NearBranch16 or
                    OpKind.NearBranch32 or OpKind.NearBranch64 &&
                instruction.NearBranchTarget > targetStart &&
                instruction.NearBranchTarget < targetStart + (ulong)targetLength)
            {
                return false;
            }

            instructionStart = instruction.IP;
            instructionLength = instruction.Length;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Proves that address is not an instruction boundary of the only reachable decode. The
    /// function must decode linearly with no indirect branch, and every near branch inside it must
    /// land on a decoded start; address must lie strictly inside the body without being one of
    /// those starts.
    /// </summary>
    internal static bool IsProvenInstructionInterior(byte[] bytes, ulong start, ulong address)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumObserverBytes ||
            start > ulong.MaxValue - (ulong)bytes.Length ||
            address <= start || address >= start + (ulong)bytes.Length ||
            !Decode(bytes, start, out var starts, out _))
        {
            return false;
        }

        // Collects the decoded starts so that both the address and the internal branch targets can
        // be tested against them.
        var instructions = new HashSet<ulong>();
        foreach (var instruction in starts)
        {
            instructions.Add(instruction.IP);
        }

        if (instructions.Contains(address))
            return false;

        foreach (var instruction in starts)
        {
            // An indirect branch could land anywhere, so no address in this function can be proven
            // interior.
            if (instruction.FlowControl == FlowControl.IndirectBranch)
                return false;

            if (instruction.Op0Kind is OpKind.NearBranch16 or
                    OpKind.NearBranch32 or OpKind.NearBranch64 &&
                instruction.NearBranchTarget >= start &&
                instruction.NearBranchTarget < start + (ulong)bytes.Length &&
                !instructions.Contains(instruction.NearBranchTarget))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the alternative decode is the tail of an allowed instruction: some allowed IP
    /// fewer than 15 bytes earlier in this section decodes to an instruction with the same NextIP
    /// and the same RIP-relative target. For example, an allowed cmp from 0x1000 to 0x1007
    /// re-decoded from 0x1002 to 0x1007.
    /// </summary>
    private static bool IsContainedGuardDecode(
        byte[] raw,
        ulong imageBase,
        ImageSection section,
        Instruction alternative,
        HashSet<ulong> allowed)
    {
        foreach (var ip in allowed)
        {
            // Only allowed IPs that start before the alternative by fewer than 15 bytes and lie at
            // or after this section's start are tried.
            if (ip >= alternative.IP || alternative.IP - ip >= 15 ||
                ip < imageBase + section.Rva)
            {
                continue;
            }

            var sectionOffset = ip - imageBase - section.Rva;
            if (sectionOffset >= section.RawSize)
                continue;

            var reader = new ByteArrayCodeReader(
                raw,
                (int)(section.RawOffset + sectionOffset),
                (int)Math.Min(15UL, section.RawSize - sectionOffset));
            var decoder = Decoder.Create(64, reader);
            decoder.IP = ip;
            var instruction = decoder.Decode();
            if (!instruction.IsInvalid &&
                instruction.NextIP == alternative.NextIP &&
                instruction.IsIPRelativeMemoryOperand &&
                instruction.IPRelativeMemoryAddress == alternative.IPRelativeMemoryAddress)
            {
                return true;
            }
        }

        return false;
    }

    private static bool CouldOverlap(ulong afterDisplacement, ulong flag) =>
        flag < afterDisplacement
            ? afterDisplacement - flag <= 8
            : flag - afterDisplacement <= 7 + 512;

    /// <summary>
    /// Finds the first section whose virtual range contains the flag's RVA. That section must be
    /// readable and writable (PE bits 0x40000000 and 0x80000000) and not executable, and the flag's
    /// first byte must be zero in the file or lie past the raw data, where the PE loader
    /// zero-fills.
    /// </summary>
    private static bool IsInitiallyZeroFlag(
        byte[] raw,
        List<ImageSection> sections,
        ulong imageBase,
        ulong flag)
    {
        if (flag < imageBase)
            return false;

        var rva = flag - imageBase;
        foreach (var section in sections)
        {
            if (rva < section.Rva || rva - section.Rva >= section.VirtualSize)
                continue;

            if ((section.Characteristics & (0x40000000 | 0x80000000)) != (0x40000000 | 0x80000000) ||
                (section.Characteristics & 0x20000000) != 0)
            {
                return false;
            }

            var offset = rva - section.Rva;
            return offset >= section.RawSize ||
                (section.RawOffset + offset < (ulong)raw.Length &&
                    raw[section.RawOffset + offset] == 0);
        }

        // A flag below the image base, or outside every section, fails.
        return false;
    }

    private static bool HasSameUnwindRecords(
        Il2CppBinary binary,
        ulong left,
        int leftLength,
        ulong right,
        int rightLength) =>
        NativeBodyUnwindIndex.Same(binary, left, leftLength, right, rightLength);

    /// <summary>
    /// Minimal PE32+ header parser. It checks the MZ signature, the PE signature at the offset
    /// stored at 60, the x64 machine value and the PE32+ optional-header magic, then reads the
    /// image base and every 40-byte section header. peOffset may be at most raw.Length - 56, so the
    /// image base at peOffset + 48 stays readable.
    /// </summary>
    internal static bool TryReadPeSections(byte[] raw, out ulong imageBase, out List<ImageSection> sections)
    {
        imageBase = 0;
        sections = [];
        if (raw.Length < 64 || BitConverter.ToUInt16(raw, 0) != 0x5A4D)
            return false;

        var peOffset = BitConverter.ToInt32(raw, 60);
        if (peOffset < 0 || peOffset > raw.Length - 56 ||
            BitConverter.ToUInt32(raw, peOffset) != 0x00004550 ||
            BitConverter.ToUInt16(raw, peOffset + 4) != 0x8664 ||
            BitConverter.ToUInt16(raw, peOffset + 24) != 0x20B)
        {
            return false;
        }

        // ImageBase is 24 bytes into a PE32+ optional header, which is 48 bytes from the
        // signature.
        imageBase = BitConverter.ToUInt64(raw, peOffset + 48);
        var count = BitConverter.ToUInt16(raw, peOffset + 6);
        var optionalSize = BitConverter.ToUInt16(raw, peOffset + 20);
        long table = peOffset + 24 + optionalSize;
        // The optional header must be at least 112 bytes and the whole section table must fit in
        // the file; for example, 5 sections need 200 bytes from the table start.
        if (optionalSize < 112 || count == 0 || table > raw.Length - count * 40)
            return false;

        for (var i = 0; i < count; i++)
        {
            // Header fields at 12, 8, 20, 16 and 36 are VirtualAddress, VirtualSize,
            // PointerToRawData, SizeOfRawData and Characteristics, read in ImageSection's field
            // order.
            var entry = (int)table + i * 40;
            sections.Add(new ImageSection(
                BitConverter.ToUInt32(raw, entry + 12),
                BitConverter.ToUInt32(raw, entry + 8),
                BitConverter.ToUInt32(raw, entry + 20),
                BitConverter.ToUInt32(raw, entry + 16),
                BitConverter.ToUInt32(raw, entry + 36)));
        }

        return true;
    }

    /// <summary>
    /// Linear sweep from start in 64-bit mode. It fails on any invalid instruction or on one that
    /// ends past the last byte, so success means the instructions tile the array exactly.
    /// </summary>
    private static bool Decode(
        byte[] bytes,
        ulong start,
        out List<Instruction> instructions,
        out List<ConstantOffsets> offsets)
    {
        instructions = [];
        offsets = [];
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes));
        decoder.IP = start;
        while (decoder.IP < start + (ulong)bytes.Length)
        {
            var instruction = decoder.Decode();
            if (instruction.IsInvalid || decoder.IP > start + (ulong)bytes.Length)
                return false;

            instructions.Add(instruction);
            offsets.Add(decoder.GetConstantOffsets(in instruction));
        }

        return true;
    }

    /// <summary>
    /// For a flag reference inside another function, returns that function's guard IPs when its
    /// guard on flag uses slot and has the reference as its compare or store; otherwise returns
    /// whatever TryGetRegisterGuardFamily gives. The external guard form used here also allows a
    /// register compare, a register store and proven XMM reloads.
    /// </summary>
    internal static List<ulong>? GetAdditionalGuardReferences(
        byte[] bytes,
        ulong start,
        ulong helper,
        ulong flag,
        ulong slot,
        ulong reference,
        Func<ulong, bool>? provenNoReturnCall = null,
        bool allowPrivateFrameReads = false)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumObserverBytes ||
            start > ulong.MaxValue - (ulong)bytes.Length ||
            !Decode(bytes, start, out var body, out _))
        {
            return null;
        }

        var additional = new List<ulong>();
        if (TryGetGuard(
                body,
                helper,
                out _,
                out var slotAddress,
                flag,
                reference,
                additional,
                provenNoReturnCall,
                allowPrivateFrameReads) &&
            slotAddress == slot)
        {
            return additional;
        }

        return TryGetRegisterGuardFamily(body, helper, flag, slot, reference, provenNoReturnCall);
    }

    /// <summary>
    /// Walks forward from start with all six status flags live. Reading a live flag fails and
    /// writing one kills it; the walk succeeds once all six are dead or a return or call is
    /// reached, and fails on any other control transfer or at the end of the body. For example, an
    /// add followed by anything succeeds at the add, because add writes all six.
    /// </summary>
    private static bool FlagsAreDeadAtJoin(List<Instruction> body, int start)
    {
        const RflagsBits Observable = RflagsBits.OF | RflagsBits.SF |
            RflagsBits.ZF | RflagsBits.AF | RflagsBits.PF | RflagsBits.CF;
        var live = Observable;
        for (var index = start; index < body.Count; index++)
        {
            var instruction = body[index];
            if ((instruction.RflagsRead & live) != 0)
                return false;

            live &= ~(instruction.RflagsWritten | instruction.RflagsCleared | instruction.RflagsSet);
            if (live == 0 || instruction.FlowControl is FlowControl.Return or
                    FlowControl.Call or FlowControl.IndirectCall)
            {
                return true;
            }

            if (instruction.FlowControl != FlowControl.Next)
                return false;
        }

        return false;
    }

    /// <summary>
    /// Accepts instructions placed between the guard compare and its jne: sequential, unprivileged,
    /// without lock and with no flag effect at all. Each one is either a move of a register to [rsp
    /// or rbp + displacement] without index or segment, or a write to exactly one full
    /// general-purpose or vector register whose memory accesses are reads only.
    /// </summary>
    private static bool IsScheduledGuardInstruction(
        Instruction instruction,
        InstructionInfoFactory factory)
    {
        if (instruction.IsInvalid ||
            instruction.FlowControl != FlowControl.Next ||
            instruction.IsPrivileged ||
            instruction.HasLockPrefix ||
            (instruction.RflagsRead | instruction.RflagsWritten |
             instruction.RflagsCleared | instruction.RflagsSet |
             instruction.RflagsUndefined) != RflagsBits.None)
        {
            return false;
        }

        var info = factory.GetInfo(instruction);
        if (instruction.Op0Kind == OpKind.Memory)
        {
            var frameBase = instruction.MemoryBase;
            return instruction.Mnemonic is Mnemonic.Mov or
                    Mnemonic.Movapd or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or
                    Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movupd or Mnemonic.Movups &&
                instruction.Op1Kind == OpKind.Register &&
                frameBase is Register.RSP or Register.RBP &&
                instruction.MemoryIndex == Register.None &&
                instruction.SegmentPrefix == Register.None;
        }

        if (instruction.Op0Kind != OpKind.Register)
            return false;

        // The destination's full register must be a general-purpose register or a vector register
        // from ZMM0 to ZMM31.
        var defined = instruction.Op0Register.GetFullRegister();
        if (defined is not (>= Register.RAX and <= Register.R15 or
            >= Register.ZMM0 and <= Register.ZMM31))
        {
            return false;
        }

        if (info.GetUsedMemory()
            .Any(memory => memory.Access is not (OpAccess.Read or OpAccess.CondRead)))
        {
            return false;
        }

        // Every register write must go to that same full register, and at least one write must
        // exist.
        var writesDefinedLane = false;
        foreach (var register in info.GetUsedRegisters())
        {
            if (register.Access is OpAccess.Write or OpAccess.CondWrite or
                OpAccess.ReadWrite or OpAccess.ReadCondWrite)
            {
                if (register.Register.GetFullRegister() != defined)
                    return false;

                writesDefinedLane = true;
            }
        }

        return writesDefinedLane;
    }

    /// <summary>
    /// Reads the PE exception directory (data directory 3) and requires exactly one 12-byte record
    /// overlapping the function, spanning exactly [address, address + length). The record's unwind
    /// info must map contiguously, have a prolog no longer than the body, and carry no handler or
    /// chain flags.
    /// </summary>
    private static bool HasHandlerFreeRuntimeRecord(
        Il2CppBinary binary,
        ulong address,
        int length)
    {
        var rawFile = binary.GetRawBinaryArray();
        if (!TryReadPeSections(rawFile, out var imageBase, out _))
            return false;

        var peOffset = BitConverter.ToInt32(rawFile, 60);
        // The optional header must reach the data directories, and NumberOfRvaAndSizes at offset
        // 108 must include entry 3, the exception table.
        if (BitConverter.ToUInt16(rawFile, peOffset + 20) < 112 + 32 ||
            BitConverter.ToUInt32(rawFile, peOffset + 24 + 108) < 4)
        {
            return false;
        }

        // Data directories begin 112 bytes into a PE32+ optional header; entry 3, 24 bytes further
        // in, holds the exception table's RVA and size.
        var directories = peOffset + 24 + 112;
        var exceptionRva = BitConverter.ToUInt32(rawFile, directories + 24);
        var exceptionSize = BitConverter.ToUInt32(rawFile, directories + 28);
        // The table must be non-empty, a whole number of 12-byte records, file-backed and
        // contiguous in the file.
        if (exceptionSize == 0 || exceptionSize % 12 != 0 ||
            exceptionSize > int.MaxValue ||
            !binary.IsFileBackedData(imageBase + exceptionRva, (int)exceptionSize) ||
            !binary.TryMapVirtualAddressToRaw(imageBase + exceptionRva, out var directory) ||
            directory < 0 || (ulong)(directory + exceptionSize) > (ulong)rawFile.Length ||
            !binary.TryMapVirtualAddressToRaw(imageBase + exceptionRva + exceptionSize - 1, out var directoryEnd) ||
            directoryEnd - directory != exceptionSize - 1)
        {
            return false;
        }

        var found = false;
        for (var offset = directory; offset < directory + exceptionSize; offset += 12)
        {
            var begin = imageBase + BitConverter.ToUInt32(rawFile, (int)offset);
            var end = imageBase + BitConverter.ToUInt32(rawFile, (int)offset + 4);
            if (end <= address || begin >= address + (ulong)length)
                continue;

            // A second overlapping record, or one that does not match the body exactly, fails.
            if (found || begin != address || end != address + (ulong)length)
                return false;

            found = true;
            var unwindRva = BitConverter.ToUInt32(rawFile, (int)offset + 8);
            if (unwindRva == 0 || unwindRva % 4 != 0 ||
                !binary.IsFileBackedData(imageBase + unwindRva, 4) ||
                !binary.TryMapVirtualAddressToRaw(imageBase + unwindRva, out var unwind4) ||
                unwind4 < 0 || unwind4 > rawFile.Length - 4)
            {
                return false;
            }

            // Unwind info is 4 header bytes plus the unwind codes rounded up to an even count, 2
            // bytes each; for example, 3 codes give 4 + 4 * 2 = 12 bytes. The prolog size in byte
            // 1 may not exceed the body length.
            var unwindBytes = 4 + ((rawFile[unwind4 + 2] + 1) & ~1) * 2;
            if (!binary.IsFileBackedData(imageBase + unwindRva, unwindBytes) ||
                unwind4 > rawFile.Length - unwindBytes ||
                !binary.TryMapVirtualAddressToRaw(imageBase + unwindRva + (uint)unwindBytes - 1, out var unwindEnd) ||
                unwindEnd - unwind4 != unwindBytes - 1 ||
                rawFile[unwind4 + 1] > length)
            {
                return false;
            }

            var unwindCopy = new byte[unwindBytes];
            Array.Copy(rawFile, unwind4, unwindCopy, 0, unwindBytes);
            if (!IsHandlerFreeUnwind(unwindCopy))
                return false;
        }

        return found;
    }

    /// <summary>
    /// The first byte must be exactly 1 or 2, that is, version 1 or 2 with every flag bit clear,
    /// meaning no exception or termination handler and no chained info; the array must also hold
    /// every unwind code.
    /// </summary>
    internal static bool IsHandlerFreeUnwind(byte[] bytes) =>
        bytes.Length >= 4 &&
        bytes[0] is 0x01 or 0x02 &&
        bytes.Length >= 4 + ((bytes[2] + 1) & ~1) * 2;

    /// <summary>
    /// Walks the body linearly and succeeds at the first direct call whose target is proven not to
    /// return. Calls to other targets are passed over, while any jump, return or other transfer
    /// before such a call fails, as does reaching the end of the body.
    /// </summary>
    internal static bool HasStraightLineNoReturnPath(
        byte[] bytes,
        ulong start,
        Func<ulong, bool> provenNoReturnCall)
    {
        if (bytes.Length == 0 || bytes.Length > 512 ||
            start > ulong.MaxValue - (ulong)bytes.Length ||
            !Decode(bytes, start, out var instructions, out _))
        {
            return false;
        }

        foreach (var instruction in instructions)
        {
            if (instruction.Code == Code.Call_rel32_64 &&
                provenNoReturnCall(instruction.NearBranchTarget))
            {
                return true;
            }

            if (instruction.FlowControl is not (FlowControl.Next or FlowControl.Call))
                return false;
        }

        return false;
    }

    /// <summary>
    /// Records why a guard proof was refused and always returns false, so callers can return its
    /// result directly.
    /// </summary>
    private static bool RecordGuardRefusal(string proof, ulong address, string reason)
    {
        if (LayoutProbe.Enabled)
            LayoutProbe.RecordNote("native-guard-proof-refusal", proof, address.ToString("X"), reason);

        return false;
    }

    /// <summary>
    /// Allowlist for instructions walked backward from a guard compare: sign extensions and nop,
    /// any instruction whose first operand is a full general-purpose or vector register, or a cmp,
    /// test or move whose first operand is memory. Other instructions without operands fail.
    /// </summary>
    private static bool HasExplicitOrdinaryEffects(Instruction instruction)
    {
        if (instruction.IsPrivileged || instruction.HasLockPrefix)
            return false;

        var mnemonic = instruction.Mnemonic;
        if (mnemonic is Mnemonic.Cdq or Mnemonic.Cdqe or Mnemonic.Cqo or Mnemonic.Nop)
            return true;

        if (instruction.OpCount == 0)
            return false;

        if (instruction.Op0Kind == OpKind.Register)
        {
            var register = instruction.Op0Register.GetFullRegister();
            return register is >= Register.RAX and <= Register.R15 or
                >= Register.ZMM0 and <= Register.ZMM31;
        }

        return instruction.Op0Kind == OpKind.Memory && mnemonic is
            Mnemonic.Cmp or Mnemonic.Mov or Mnemonic.Movapd or Mnemonic.Movaps or
            Mnemonic.Movd or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movq or
            Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movupd or Mnemonic.Movups or
            Mnemonic.Test;
    }

    /// <summary>
    /// Proves that each movss reload between firstRestore and join restores one of XMM6 to XMM15,
    /// each at most once, from an rsp slot at displacement 32 or more, by finding the matching
    /// spill within 64 instructions before the compare. The result is true only when at least one
    /// restore is proven.
    /// </summary>
    private static bool ProveGuardRestores(
        List<Instruction> body,
        int comparison,
        int firstRestore,
        int join,
        Func<ulong, bool>? provenNoReturnCall)
    {
        // proof tracks the instruction being examined, so each refusal records where it occurred.
        var proof = body[comparison].IP;
        var info = new InstructionInfoFactory();
        var restored = new HashSet<Register>();
        for (var index = firstRestore; index < join; index++)
        {
            var restore = body[index];
            proof = restore.IP;
            var register = restore.Op0Register;
            if (register is < Register.XMM6 or > Register.XMM15 ||
                !restored.Add(register) || restore.MemoryBase != Register.RSP ||
                restore.MemoryIndex != Register.None || restore.SegmentPrefix != Register.None ||
                (long)restore.MemoryDisplacement64 < 32)
            {
                return RecordGuardRefusal("restore", proof, "register-or-frame-slot");
            }

            var proven = false;
            for (var prior = comparison - 1; prior >= 0 && comparison - prior <= 64; prior--)
            {
                var instruction = body[prior];
                proof = instruction.IP;
                if (instruction.Code == Code.Movss_xmmm32_xmm && instruction.Op1Register == register &&
                    instruction.MemoryBase == restore.MemoryBase &&
                    instruction.MemoryIndex == Register.None &&
                    instruction.SegmentPrefix == Register.None &&
                    instruction.MemoryDisplacement64 == restore.MemoryDisplacement64)
                {
                    // A branch landing after the spill and at or before the compare would reach
                    // the restore without passing the spill.
                    if (body.Any(source =>
                            source.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                            source.NearBranchTarget > instruction.IP &&
                            source.NearBranchTarget <= body[comparison].IP))
                    {
                        return RecordGuardRefusal("restore", proof, "alternate-entry-after-spill");
                    }
                    proven = true;
                    break;
                }

                // The backward walk accepts only sequential instructions with explicit ordinary
                // effects that write neither the restored register nor rsp or rbp.
                if (instruction.FlowControl != FlowControl.Next ||
                    !HasExplicitOrdinaryEffects(instruction))
                {
                    return RecordGuardRefusal("restore", proof, "nonlinear-or-implicit-spill-path");
                }

                var priorInfo = info.GetInfo(instruction);
                foreach (var used in priorInfo.GetUsedRegisters())
                {
                    if (used.Access is OpAccess.Write or OpAccess.CondWrite or
                            OpAccess.ReadWrite or OpAccess.ReadCondWrite &&
                        (used.Register.GetFullRegister() == register.GetFullRegister() ||
                            used.Register.GetFullRegister() is Register.RBP or Register.RSP))
                    {
                        return RecordGuardRefusal("restore", proof, "register-or-frame-base-write");
                    }
                }

                foreach (var memory in priorInfo.GetUsedMemory())
                {
                    if (memory.Access is not (OpAccess.Read or OpAccess.CondRead))
                    {
                        var size = memory.MemorySize.GetSize();
                        var writeStart = (long)memory.Displacement;
                        var restoreStart = (long)restore.MemoryDisplacement64;
                        // Any memory write must use the same base, no index and a known size, and
                        // must miss the 4-byte slot; for example, an 8-byte write at displacement
                        // 40 overlaps a slot at 44 because 44 - 40 < 8.
                        if (memory.Base != restore.MemoryBase ||
                            memory.Index != Register.None ||
                            size == 0 ||
                            writeStart <= restoreStart && restoreStart - writeStart < size ||
                            restoreStart <= writeStart && writeStart - restoreStart < 4)
                        {
                            return RecordGuardRefusal("restore", proof, "possible-spill-overwrite");
                        }
                    }
                }
            }

            // Instructions after the compare, up to but not including the flag store, may not
            // write the register, rsp, rbp or any memory; calls are exempt.
            for (var between = comparison + 1; between < firstRestore - 1; between++)
            {
                var intervening = body[between];
                proof = intervening.IP;
                if (intervening.FlowControl == FlowControl.Call)
                    continue;

                var interveningInfo = info.GetInfo(intervening);
                foreach (var used in interveningInfo.GetUsedRegisters())
                {
                    if (used.Access is OpAccess.Write or OpAccess.CondWrite or
                            OpAccess.ReadWrite or OpAccess.ReadCondWrite &&
                        (used.Register.GetFullRegister() == register.GetFullRegister() ||
                            used.Register.GetFullRegister() is Register.RBP or Register.RSP))
                    {
                        return RecordGuardRefusal("restore", proof, "scheduled-register-write");
                    }
                }

                foreach (var memory in interveningInfo.GetUsedMemory())
                {
                    if (memory.Access is not (OpAccess.Read or OpAccess.CondRead))
                        return RecordGuardRefusal("restore", proof, "scheduled-memory-write");
                }
            }

            // A restore counts only with a matching spill and with UpperLanesAreDead holding at
            // join.
            if (!proven || !UpperLanesAreDead(body, join, register, provenNoReturnCall))
                return RecordGuardRefusal("restore", proof, "missing-spill-or-live-upper-lanes");
        }

        return restored.Count != 0;
    }

    /// <summary>
    /// The flag store is mov byte [flag], 1, or, when registers are allowed, a byte register store
    /// where IsRegisterOneAt holds for the source register.
    /// </summary>
    private static bool IsConstantOneStore(
        List<Instruction> body,
        int index,
        bool allowRegister,
        Func<ulong, bool>? provenNoReturnCall)
    {
        var store = body[index];
        return store.Code == Code.Mov_rm8_imm8 && store.Immediate8 == 1 ||
            allowRegister && store.Code == Code.Mov_rm8_r8 &&
            store.Op1Kind == OpKind.Register &&
            IsRegisterOneAt(body, index, store.Op1Register, provenNoReturnCall);
    }

    /// <summary>
    /// Finds the lazy-initialization guard: cmp byte [rip+flag], up to 16 scheduled instructions,
    /// jne to the join, lea rcx, [rip+slot], call helper, publication instructions, a store of one
    /// to the flag, optional proven XMM reloads, join computations, then mov r64, [rip+slot]. On
    /// success, flag and slot are the two RIP-relative addresses, and externalReferences receives
    /// the compare and store IPs.
    /// </summary>
    private static bool TryGetGuard(
        List<Instruction> body,
        ulong helper,
        out ulong flag,
        out ulong slot,
        ulong expectedFlag = 0,
        ulong observer = 0,
        List<ulong>? externalReferences = null,
        Func<ulong, bool>? provenNoReturnCall = null,
        bool allowPrivateFrameReads = false)
    {
        flag = slot = 0;
        // i + 5 < Count leaves room after the compare for at least the jne, lea, call, store and
        // load.
        for (var i = 0; i + 5 < body.Count; i++)
        {
            var cmp = body[i];
            var external = externalReferences != null;
            // The plain form needs cmp byte [rip+flag], 0; the external form accepts a byte
            // compare with a register or any imm8. A non-zero expectedFlag pins the flag address.
            if (!cmp.IsIPRelativeMemoryOperand || cmp.SegmentPrefix != Register.None ||
                expectedFlag != 0 && cmp.IPRelativeMemoryAddress != expectedFlag ||
                external && cmp.Code is not (Code.Cmp_rm8_r8 or Code.Cmp_rm8_imm8) ||
                !external && (cmp.Code != Code.Cmp_rm8_imm8 || cmp.Immediate8 != 0))
            {
                continue;
            }

            var junctionSearch = i + 1;
            var frameInfo = new InstructionInfoFactory();
            while (junctionSearch < body.Count && junctionSearch - i <= 16 &&
                IsScheduledGuardInstruction(body[junctionSearch], frameInfo))
            {
                junctionSearch++;
            }

            // The scheduled-instruction loop leaves junctionSearch at most i + 17. The jne must
            // come next, and at least four instructions must remain after it.
            if (junctionSearch - i > 17 || junctionSearch + 4 >= body.Count ||
                body[junctionSearch].Mnemonic != Mnemonic.Jne)
            {
                continue;
            }

            var lea = body[junctionSearch + 1];
            var call = body[junctionSearch + 2];
            var restore = junctionSearch + 3;
            // Instructions accepted by IsGuardPublicationIdentity after the call are skipped
            // before the flag store.
            while (restore < body.Count && IsGuardPublicationIdentity(body[restore]))
            {
                restore++;
            }

            if (restore >= body.Count)
                continue;

            var store = body[restore];
            var join = restore + 1;
            // Consecutive movss reloads are collected only before the jne target; in the plain
            // form, any reload makes this candidate fail.
            while (join < body.Count && join - (restore + 1) < 16 &&
                body[join].IP < body[junctionSearch].NearBranchTarget &&
                body[join].Code == Code.Movss_xmm_xmmm32)
            {
                join++;
            }

            if (join >= body.Count ||
                join != restore + 1 &&
                (!external ||
                    !ProveGuardRestores(body, i, restore + 1, join, provenNoReturnCall)))
            {
                continue;
            }

            // actualJoin marks where the jne must land; join then advances over the permitted join
            // computations to the slot load.
            var actualJoin = join;
            var defined = new HashSet<Register>();
            while (join < body.Count &&
                IsGuardJoinComputation(
                    body[join],
                    cmp.IPRelativeMemoryAddress,
                    lea.IPRelativeMemoryAddress,
                    defined,
                    frameInfo))
            {
                join++;
            }

            if (join >= body.Count)
                continue;

            var load = body[join];
            // When an observer is given, the guard must be the one whose compare or store is that
            // instruction.
            if (observer != 0 && observer != cmp.IP && observer != store.IP)
                continue;

            // Pattern check: lea of the slot into rcx, a direct rel32 call to the initializer, and
            // a store of one to the same flag that the compare read.
            if (lea.Code != Code.Lea_r64_m || lea.Op0Register != Register.RCX ||
                !lea.IsIPRelativeMemoryOperand ||
                call.Code != Code.Call_rel32_64 || call.NearBranchTarget != helper ||
                !IsConstantOneStore(body, restore, external, provenNoReturnCall) ||
                !store.IsIPRelativeMemoryOperand || store.SegmentPrefix != Register.None ||
                store.IPRelativeMemoryAddress != cmp.IPRelativeMemoryAddress)
            {
                continue;
            }

            // The jne must target the first instruction after the reloads, and the load must read
            // the same slot into a 64-bit general-purpose register.
            if (body[junctionSearch].NearBranchTarget != body[actualJoin].IP ||
                load.Code != Code.Mov_r64_rm64 ||
                load.Op0Register is < Register.RAX or > Register.R15 ||
                !load.IsIPRelativeMemoryOperand ||
                load.IPRelativeMemoryAddress != lea.IPRelativeMemoryAddress ||
                load.SegmentPrefix != Register.None)
            {
                continue;
            }

            var flagReferences = 0;
            foreach (var instruction in body)
            {
                if (instruction.IsIPRelativeMemoryOperand &&
                    instruction.IPRelativeMemoryAddress == cmp.IPRelativeMemoryAddress)
                {
                    flagReferences++;
                }

                // No branch other than the jne may land strictly between the compare and the load;
                // finding one ends the whole search instead of moving to the next candidate.
                if (instruction.Op0Kind is OpKind.NearBranch16 or
                        OpKind.NearBranch32 or OpKind.NearBranch64 &&
                    instruction.IP != body[junctionSearch].IP &&
                    instruction.NearBranchTarget > cmp.IP &&
                    instruction.NearBranchTarget < load.IP)
                {
                    return false;
                }
            }

            // In the plain form the flag must be referenced exactly twice, by the compare and the
            // store, and no status flag may be read from the jne target onward; either failure
            // also ends the search.
            if (!external && flagReferences != 2 || !FlagsAreDeadAtJoin(body, actualJoin))
                return false;

            externalReferences?.Add(cmp.IP);
            externalReferences?.Add(store.IP);
            flag = cmp.IPRelativeMemoryAddress;
            slot = lea.IPRelativeMemoryAddress;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts an instruction in the join block between the jne target and the slot load. It must
    /// be sequential, unprefixed and unmasked, with no flag reads or changes; it may read only
    /// nonvolatile registers or registers defined earlier in the block, write only XMM0 to XMM15
    /// unconditionally, and only read memory. The registers it writes are added to defined, and it
    /// must write at least one.
    /// </summary>
    internal static bool IsGuardJoinComputation(
        Instruction instruction,
        ulong flag,
        ulong slot,
        HashSet<Register> defined,
        InstructionInfoFactory factory,
        Func<Instruction, bool>? stableFrameRead = null)
    {
        // These are the Windows x64 nonvolatile registers: RBX, RSP, RBP, RSI and RDI, R12 to R15
        // by full register, and XMM6 to XMM15.
        static bool Preserved(Register register)
        {
            var full = register.GetFullRegister();
            return full is >= Register.RBX and <= Register.RDI or
                >= Register.R12 and <= Register.R15 ||
                register is >= Register.XMM6 and <= Register.XMM15;
        }

        if (instruction.IsInvalid ||
            instruction.FlowControl != FlowControl.Next ||
            instruction.HasLockPrefix || instruction.HasRepPrefix ||
            instruction.HasRepnePrefix ||
            instruction.SegmentPrefix != Register.None ||
            instruction.OpMask != Register.None ||
            instruction.ZeroingMasking || instruction.IsBroadcast ||
            instruction.IsPrivileged ||
            instruction.RflagsRead != RflagsBits.None ||
            instruction.RflagsModified != RflagsBits.None)
        {
            return false;
        }

        // RIP-relative operands are allowed only through IsGuardJoinVectorMove, which keeps the
        // read off the flag and the slot.
        if (instruction.IsIPRelativeMemoryOperand &&
            !IsGuardJoinVectorMove(instruction, flag, slot))
        {
            return false;
        }

        var info = factory.GetInfo(instruction);
        foreach (var memory in info.GetUsedMemory())
        {
            // Any memory write fails, and reads through rsp or rbp need stableFrameRead's
            // approval.
            if (memory.Access is not (OpAccess.Read or OpAccess.CondRead) ||
                memory.Base is Register.RSP or Register.RBP &&
                (stableFrameRead == null || !stableFrameRead(instruction)))
            {
                return false;
            }
        }

        foreach (var register in info.GetUsedRegisters())
        {
            if (register.Access is OpAccess.Read or OpAccess.CondRead or
                    OpAccess.ReadWrite or OpAccess.ReadCondWrite &&
                !Preserved(register.Register) &&
                !defined.Contains(register.Register))
            {
                return false;
            }

            if (register.Access is OpAccess.Write or OpAccess.CondWrite or
                    OpAccess.ReadWrite or OpAccess.ReadCondWrite &&
                (register.Register is < Register.XMM0 or > Register.XMM15 ||
                    register.Access is OpAccess.CondWrite or OpAccess.ReadCondWrite))
            {
                return false;
            }
        }

        // defined grows only from unconditional writes, since conditional writes were rejected
        // above.
        var writesOnlyJoinState = false;
        foreach (var register in info.GetUsedRegisters())
        {
            if (register.Access is OpAccess.Write or OpAccess.ReadWrite)
            {
                defined.Add(register.Register);
                writesOnlyJoinState = true;
            }
        }

        return writesOnlyJoinState;
    }

    /// <summary>
    /// Accepts a sequential, rsp-based instruction with no index and no flag reads that
    /// NativeMemoryContentIdentity.PreservesData accepts; TryGetGuard skips such instructions
    /// between the helper call and the flag store.
    /// </summary>
    internal static bool IsGuardPublicationIdentity(Instruction instruction) =>
        instruction.FlowControl == FlowControl.Next &&
        instruction.RflagsRead == RflagsBits.None &&
        instruction.MemoryBase == Register.RSP &&
        instruction.MemoryIndex == Register.None &&
        NativeMemoryContentIdentity.PreservesData(instruction);

    /// <summary>
    /// Allows movaps or movdqa into XMM0 to XMM15, either from a register or from a 16-byte
    /// RIP-relative read.
    /// </summary>
    private static bool IsGuardJoinVectorMove(Instruction instruction, ulong flag, ulong slot)
    {
        if (instruction.Code is not (Code.Movaps_xmm_xmmm128 or Code.Movdqa_xmm_xmmm128) ||
            instruction.SegmentPrefix != Register.None || instruction.HasLockPrefix ||
            instruction.Op0Kind != OpKind.Register ||
            instruction.Op0Register is < Register.XMM0 or > Register.XMM15)
        {
            return false;
        }

        if (instruction.Op1Kind == OpKind.Register)
            return instruction.Op1Register is >= Register.XMM0 and <= Register.XMM15;

        if (!instruction.IsIPRelativeMemoryOperand)
            return false;

        var address = instruction.IPRelativeMemoryAddress;
        // The 16-byte read at address must not contain the flag's first byte and must not overlap
        // the 8-byte slot; for example, with the slot at 0x3000, a read at 0x2FF8 is refused and
        // one at 0x3008 is allowed. The first two tests keep the additions from overflowing.
        return address <= ulong.MaxValue - 16 && slot <= ulong.MaxValue - 8 &&
            (flag < address || flag - address >= 16) &&
            (address >= slot + 8 || slot >= address + 16);
    }
}
