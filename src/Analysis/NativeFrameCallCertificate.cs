/*
 * Builds a certificate that a native caller's frame accesses, including those made through its
 * direct callees, were proven by `NativeFrameCallFootprints.Prove`, and lets that proof be
 * re-checked later. `TryBuild` gates on a 64-bit PE x86 method with no exceptional entries and
 * calls `BuildImage`. `BuildImage` snapshots the PE headers, the exception directory and every
 * callee body it reads, as byte copies paired with re-check closures ("stamps"). `Build` then runs
 * the proof over a callee reader. `StillValid` re-runs every stamp and dependency, so the ranges
 * stay usable only while the image and bodies still match the snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LibCpp2IL.PE;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Reconstructs a caller-frame view from the exact native caller body and the bodies of its direct callees.
/// All image, unwind table and body assumptions are checked again before the view is used.
/// </summary>
internal sealed class NativeFrameCallCertificate
{
    /// <summary>
    /// Closure combining every re-check captured at build time; `StillValid` just invokes it.
    /// </summary>
    private readonly Func<bool> current;

    /// <summary>
    /// Proven access ranges from `NativeFrameCallFootprints.Prove`, keyed as that method returns
    /// them.
    /// </summary>
    internal IReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>> Ranges { get; }
    /// <summary>
    /// Instruction addresses of direct rel32 calls in the caller whose callee argument area could
    /// be computed.
    /// </summary>
    internal IReadOnlyCollection<ulong> NormalCalls { get; }

    private NativeFrameCallCertificate(IReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>> ranges, Func<bool> current, IReadOnlyCollection<ulong>? normalCalls = null)
    {
        // `ToDictionary` and `ToArray` copy the inputs, so later changes to the caller's
        // collections cannot alter the certificate.
        Ranges = new ReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>>(ranges.ToDictionary(p => p.Key, p => (IReadOnlyList<NativeFrameCallFootprints.Range>)Array.AsReadOnly(p.Value.ToArray())));
        this.current = current;
        NormalCalls = Array.AsReadOnly((normalCalls ?? Array.Empty<ulong>()).ToArray());
    }

    internal bool StillValid() => current();

    internal static NativeFrameCallCertificate? TryBuild(MethodAnalysisContext method, IReadOnlyList<Iced.Intel.Instruction> caller)
    {
        if (method.AppContext.Binary is not PE || method.AppContext.Binary.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet || method.ControlFlowGraph?.ExceptionalEntries is not { Count: 0 } || !NativeFrameCallFootprints.CallsRepresented(method.ControlFlowGraph, caller))
            return null;

        var entry = method.UnderlyingPointer;
        var proof = BuildImage((PE)method.AppContext.Binary, entry, caller);
        // Validity also requires the method to still point at the same entry address it was proven
        // at.
        return proof is null ? null : new(proof.Ranges, () => method.UnderlyingPointer == entry && proof.StillValid(), proof.NormalCalls);
    }

    internal static NativeFrameCallCertificate? BuildImage(PE binary, ulong address, IReadOnlyList<Iced.Intel.Instruction> caller)
    {
        if (binary.is32Bit)
            return null;

        (ulong Base, IReadOnlyList<NativeUnwindFunctionOwnership.RuntimeFunction> Functions) table = NativeUnwindFunctionOwnership.GetRecords(binary);
        var content = binary.GetRawBinaryContent();
        if (content.Length < 64) return null;
        // Offset 60 of the DOS header holds the PE header offset. The bound of 168 keeps every
        // later read up to pe+167 inside the file.
        int pe = BitConverter.ToInt32(content.Slice(60, 4).ToArray(), 0);
        if (pe < 0 || pe > content.Length - 168) return null;
        var optional = BitConverter.ToUInt16(content.Slice(pe + 20, 2).ToArray(), 0);
        var sections = BitConverter.ToUInt16(content.Slice(pe + 6, 2).ToArray(), 0);
        // End of the section table: signature and file header (24 bytes), the optional header,
        // then 40 bytes per section header. For example, pe=128, optional=240 and 6 sections give
        // 632.
        int end = checked(pe + 24 + optional + sections * 40);
        // 144 bytes of optional header are needed for a 64-bit layout to reach the exception
        // directory entry read at pe+160..167.
        if (end > content.Length || optional < 144) return null;
        var headers = content.Slice(0, end).ToArray();

        // Snapshot the exception directory this proof is allowed to trust.
        // Malformed, unmapped, non-file-backed, or truncated metadata yields no certificate.
        var directory = BitConverter.ToUInt32(headers, pe + 160);
        var directorySize = BitConverter.ToUInt32(headers, pe + 164);
        // The table from `GetRecords` must use the header's image base (pe+48) and have exactly
        // one entry per 12-byte record. The directory must also be file-backed and lie wholly
        // inside the raw content.
        if (table.Base != BitConverter.ToUInt64(headers, pe + 48) || directorySize == 0 || directorySize % 12 != 0 || directorySize > int.MaxValue || (ulong)table.Functions.Count != directorySize / 12 ||
            !binary.IsFileBackedData(table.Base + directory, (int)directorySize) ||
            !binary.TryMapVirtualAddressToRaw(table.Base + directory, out long directoryRaw) || directoryRaw < 0 || directoryRaw > content.Length - directorySize)
            return null;
        var records = content.Slice(checked((int)directoryRaw), (int)directorySize).ToArray();
        for (var i = 0; i < table.Functions.Count; i++)
        {
            var function = table.Functions[i];
            var record = i * 12;
            // Each decoded runtime function must equal its raw start, end and unwind words.
            // Otherwise the table and the bytes disagree and nothing is certified.
            if (function.Start != BitConverter.ToUInt32(records, record) || function.End != BitConverter.ToUInt32(records, record + 4) || function.Unwind != BitConverter.ToUInt32(records, record + 8))
                return null;
        }

        // The stamps re-read the headers, the directory and every decoded body
        // so the proof can be checked again against the current image.
        var bodies = new Dictionary<ulong, Iced.Intel.Instruction[]?>();
        // This first stamp re-reads the headers and the exception directory bytes and requires the
        // directory to map to the same raw offset.
        var stamps = new List<Func<bool>> { () =>
            binary.RawLength >= headers.Length &&
            binary.GetRawBinaryContent().Slice(0, headers.Length).SequenceEqual(headers) &&
            binary.TryMapVirtualAddressToRaw(table.Base + directory, out long raw) && raw == directoryRaw && directoryRaw <= binary.RawLength - records.Length &&
            binary.GetRawBinaryContent().Slice(checked((int)directoryRaw), records.Length).SequenceEqual(records) };

        // Reads `count` bytes at an image-relative address only when the first and last byte map
        // `count`-1 raw bytes apart, i.e. the range is contiguous in the file. Each successful
        // read adds its own stamp.
        byte[]? Counted(uint rva, int count)
        {
            var address = table.Base + rva;
            if (count <= 0 || !binary.IsFileBackedData(address, count) || !binary.TryMapVirtualAddressToRaw(address, out long raw) ||
                !binary.TryMapVirtualAddressToRaw(address + (uint)count - 1, out long last) || raw < 0 || last - raw != count - 1 || last >= binary.RawLength)
                return null;
            var result = binary.GetRawBinaryContent().Slice(checked((int)raw), count).ToArray();
            stamps.Add(() => binary.TryMapVirtualAddressToRaw(address, out long now) && now == raw &&
                raw <= binary.RawLength - result.Length && binary.GetRawBinaryContent().Slice(checked((int)raw), result.Length).SequenceEqual(result));
            return result;
        }

        // Succeeds only when the binary-wide unwind lookup and a lookup over the table entries
        // starting inside that range (reading through `Counted`) yield the same function range.
        bool TryOwner(ulong pointer, out ulong start, out ulong end)
        {
            start = end = 0;

            if (pointer < table.Base || pointer - table.Base > uint.MaxValue || !NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var actual, out var actualEnd, true)) return false;

            // The end is passed as actualEnd+1, so the slice covers entries starting anywhere up
            // to and including actualEnd.
            var (first, last) = NativeUnwindFunctionOwnership.StartingInRange(table.Functions, actual - table.Base, actualEnd - table.Base + 1);
            var funcs = new NativeUnwindFunctionOwnership.RuntimeFunction[last - first];
            for (var i = first; i < last; i++) funcs[i - first] = table.Functions[i];
            if (!NativeUnwindFunctionOwnership.TryGetRange(funcs, (uint)(pointer - table.Base), Counted, out var rangeStart, out var rangeEnd, true) || table.Base + rangeStart != actual || table.Base + rangeEnd != actualEnd) return false;
            start = actual;
            end = actualEnd;
            return true;
        }

        Iced.Intel.Instruction[]? Decode(ulong pointer)
        {
            // Entries are cached. Null is stored before decoding, so a failed or re-entered
            // pointer yields null instead of looping.
            if (bodies.TryGetValue(pointer, out var known)) return known;
            bodies[pointer] = null;
            var owned = TryOwner(pointer, out var start, out var end);
            // An address that falls inside some table function but is not resolved by `TryOwner`
            // is rejected rather than decoded as a leaf.
            if (!owned && pointer >= table.Base && table.Functions.Any(r => pointer - table.Base >= r.Start && pointer - table.Base < r.End))
                return null;

            long raw;
            byte[] bytes;
            if (owned)
            {
                // Owned bodies must begin exactly at their function start and span at most 65536
                // bytes.
                if (start != pointer || end <= start || end - start > 65536 || !binary.IsFileBackedData(pointer, checked((int)(end - pointer))) || !binary.TryMapVirtualAddressToRaw(pointer, out raw))
                    return null;
                bytes = binary.GetRawBinaryContent().Slice(checked((int)raw), checked((int)(end - pointer))).ToArray();
            }
            else
            {
                // Leaves without a table owner: decode a bounded prefix and end the body at its first RET.
                if (!binary.IsFileBackedData(pointer, 2048) || !binary.TryMapVirtualAddressToRaw(pointer, out raw))
                    return null;
                var prefix = binary.GetRawBinaryContent().Slice(checked((int)raw), 2048).ToArray();
                var decoded = X86Utils.Disassemble(prefix, pointer, false).ToArray();
                // The body ends after the first `retnq`. A prefix with no such instruction yields
                // null.
                var result = Array.FindIndex(decoded, n => n.Code == Iced.Intel.Code.Retnq);
                if (result < 0)
                    return null;
                end = decoded[result].NextIP;
                bytes = prefix.Take(checked((int)(end - pointer))).ToArray();
            }

            // Requires the last body byte to map contiguously from `raw`, the same rule `Counted`
            // applies.
            if (raw < 0 || raw > binary.RawLength - bytes.Length || !binary.TryMapVirtualAddressToRaw(end - 1, out var last) || last - raw != bytes.Length - 1)
                return null;
            var code = X86Utils.Disassemble(bytes, pointer, false).ToArray();
            // The disassembly must end exactly at `end` and contain no invalid instructions.
            if (code.Length == 0 || code[^1].NextIP != end || code.Any(n => n.IsInvalid)) return null;
            stamps.Add(() => binary.TryMapVirtualAddressToRaw(pointer, out var now) && now == raw && raw >= 0 && raw <= binary.RawLength - bytes.Length && binary.GetRawBinaryContent().Slice(checked((int)raw), bytes.Length).SequenceEqual(bytes));
            return bodies[pointer] = code;
        }

        Body? Read(ulong pointer)
        {
            var code = Decode(pointer);
            // The stamps already cover these bytes, so the body itself carries no extra check.
            return code is null ? null : new Body(code, () => true);
        }

        var proof = Build(address, caller, Read);
        // All stamps are run once here, so a certificate is returned only if the image is
        // unchanged during the build.
        return proof is not null && stamps.All(s => s()) ? new(proof.Ranges, () => stamps.All(s => s()) && proof.StillValid(), proof.NormalCalls) : null;
    }

    internal static NativeFrameCallCertificate? Build(ulong entry, IReadOnlyList<Iced.Intel.Instruction> caller, Func<ulong, Body?> read)
    {
        var bodies = new Dictionary<ulong, Iced.Intel.Instruction[]?>();
        var dependencies = new List<Func<bool>>();
        var areas = new Dictionary<ulong, int?>();
        var proofs = new Dictionary<(ulong Pointer, Iced.Intel.Register Register), NativeFrameCallFootprints.Contract?>();
        var active = new HashSet<(ulong, Iced.Intel.Register)>();

        Iced.Intel.Instruction[]? Load(ulong pointer)
        {
            // Null is cached first, so a failed or recursive load of the same pointer returns
            // null.
            if (bodies.TryGetValue(pointer, out var known)) return known;
            bodies[pointer] = null;
            var source = read(pointer);
            if (source is null || !source.StillValid())
                return null;
            var code = source.Instructions.ToArray();
            // Instructions must start at `pointer` and be contiguous: each IP must equal the
            // previous `NextIP`.
            if (code.Length == 0 || code[0].IP != pointer || code.Any(n => n.IsInvalid) || code.Where((n, i) => i > 0 && code[i - 1].NextIP != n.IP).Any())
                return null;
            dependencies.Add(() => source.StillValid() && source.Instructions.SequenceEqual(code));
            return bodies[pointer] = code;
        }

        int? Area(ulong pointer)
        {
            if (!areas.TryGetValue(pointer, out var area))
                area = areas[pointer] = Load(pointer) is { } code ? NativeFrameCallFootprints.ArgumentArea(code) : null;
            return area;
        }

        int? CallArea(Iced.Intel.Instruction n) => n.Code == Iced.Intel.Code.Call_rel32_64 ? Area(n.NearBranchTarget) : null;

        // Function(p, r) proves the accesses of callee p through root register r; recursion is bounded.
        NativeFrameCallFootprints.Contract? Function(ulong pointer, Iced.Intel.Register register)
        {
            var key = (pointer, register);
            if (proofs.TryGetValue(key, out var known)) return known;
            // At most 16 (callee, register) proofs may be in progress at once. A key already in
            // progress returns null, which breaks recursion cycles.
            if (active.Count >= 16 || !active.Add(key)) return null;
            try
            {
                return proofs[key] = Load(pointer) is { } code ? NativeFrameCallFootprints.Argument(code, register, Out) : null;
            }
            finally
            {
                active.Remove(key);
            }
        }

        // Out(n, roots) returns the argument area of call n and the callee's accesses through the given roots.
        NativeFrameCallFootprints.Contract? Out(Iced.Intel.Instruction n, IReadOnlyCollection<Iced.Intel.Register> roots)
        {
            if (CallArea(n) is not { } area) return null;
            var accesses = new List<NativeFrameCallFootprints.Access>(); Iced.Intel.Register ret = 0;
            foreach (var register in roots) {
                var child = Function(n.NearBranchTarget, register);
                if (child is null) return null;
                accesses.AddRange(child.Accesses);
                // Returned addresses from different roots must agree. For roots {rcx, rdx}, if rcx
                // yields 0 and rdx yields X, the result returns X. If both are non-zero and
                // differ, the whole contract is null.
                if (child.ReturnedAddress != 0 && ret != 0 && ret != child.ReturnedAddress) return null;
                if (child.ReturnedAddress != 0) ret = child.ReturnedAddress;
            }
            return new(area, accesses, ret);
        }

        var original = Load(entry);
        // The body read back from the reader must equal the caller instructions that were
        // supplied.
        if (original is null || !original.SequenceEqual(caller)) return null;
        var ranges = NativeFrameCallFootprints.Prove(original, Array.Empty<ulong>(), CallArea, Out, null);

        bool Proof()
        {
            // Re-validation requires the supplied caller list to still match and every loaded body
            // to still be valid and identical.
            return caller.SequenceEqual(original) && dependencies.All(s => s());
        }

        // Only calls whose area lookup actually ran and produced a value are listed as normal
        // calls.
        return ranges is null || !dependencies.All(s => s()) ? null : new(ranges, Proof, original.Where(n => n.Code == Iced.Intel.Code.Call_rel32_64 && areas.TryGetValue(n.NearBranchTarget, out var area) && area.HasValue).Select(n => n.IP).ToArray());
    }

    /// <summary>
    /// Instructions read for one address, plus a check that those instructions are still current.
    /// </summary>
    internal sealed record Body(IReadOnlyList<Iced.Intel.Instruction> Instructions, Func<bool> StillValid);
}
