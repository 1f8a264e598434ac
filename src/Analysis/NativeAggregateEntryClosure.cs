/*
 * Decides whether a native code range has closed entries, first by the direct entry proof and,
 * only when the value model enables aggregates, by a walk over encoding edges inside owning
 * function bodies. Results are cached per application context in a weak table, so they are
 * released along with that context. Within it, per-range results and per-owner byte bodies are
 * memoized through Lazy.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateEntryClosure
{
    private sealed class Cache
    {
        // Entries are Lazy so overlapping verifiers trigger exactly one walk and share its result.
        internal readonly ConcurrentDictionary<ValueTuple<ulong,int>, Lazy<bool>> Closures = new();
        internal readonly ConcurrentDictionary<ulong, Lazy<(ulong Start, byte[] Bytes)?>> Bodies = new();
    }

    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Cache> Caches = new();
    /// <summary>
    /// The direct proof short-circuits, so the cache lookup and walk happen only when it fails.
    /// Results are keyed by the (start, length) pair.
    /// </summary>
    internal static bool HasClosedEntries(MethodAnalysisContext method, ulong start, int length) => Extend(method.AppContext.ValueModel, NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, start, length), () => { var cache = Caches.GetValue(method.AppContext, _ => new()); return cache.Closures.GetOrAdd((start, length), key => new Lazy<bool>(() => Build(method.AppContext, cache, key.Item1, key.Item2))).Value; });
    /// <summary>
    /// When existing is true, additional is never invoked. When existing is false and Aggregates is
    /// not set, the result is false without evaluating additional.
    /// </summary>
    internal static bool Extend(ValueModelMode mode, bool existing, Func<bool> additional) => existing || (mode.HasFlag(ValueModelMode.Aggregates) && additional());
    private static bool Build(ApplicationAnalysisContext app,Cache cache,ulong start,int length)
    {
        var binary = app.Binary; var raw = binary.GetRawBinaryArray();
        // If the PE sections cannot be read, the range is treated as not closed.
        if (!NativeBodyEquivalence.TryReadPeSections(raw, out var image, out var sections)) return false;
        (ulong Start, byte[] Bytes)? Body(ulong owner, ulong end)
        {
            // Owner bodies larger than 64 KiB are not read.
            if (end <= owner || end - owner > 65536UL) return null;
            var count = (int)(end - owner); long rs, re;
            // The body must be file-backed and contiguous in the raw file. For example, a 16-byte
            // body must map its last byte to exactly rs + 15.
            if (!binary.IsFileBackedData(owner,count) || !binary.TryMapVirtualAddressToRaw(owner,out rs) || !binary.TryMapVirtualAddressToRaw(end-1,out re) || rs<0 || re>=raw.LongLength || re-rs!=count-1) return null;
            var code=new byte[count]; Array.Copy(raw,rs,code,0,count); return (owner,code);
        }
        (ulong Target, int Width)? Edge(ulong candidate,ulong target,int width)
        {
            (ulong Start, byte[] Bytes)? owner;
            // The cached body uses the end supplied by whichever caller first requested that owner
            // start. Bodies from the metadata resolver fallback are not cached here.
            if (NativeUnwindFunctionOwnership.TryGetRange(binary, candidate, out var ownerStart, out var end, false)) owner = cache.Bodies.GetOrAdd(ownerStart, key => new Lazy<(ulong Start, byte[] Bytes)?>(() => Body(key, end))).Value;
            else owner = NativeMetadataLeafBody.Resolver(app)(candidate);
            // A null result marks the edge as unproven.
            return owner is not { } body || !NativeBodyEquivalence.IsProvenNonEntryEncoding(body.Bytes, body.Start, candidate, target, width, out var successor, out var successorWidth) ? null : (successor, successorWidth);
        }
        // The requested target is closed only when every interior encoding edge leads to another
        // closed target.
        return NativeBodyEquivalence.HasNoDirectInteriorEntryClosure(raw, image, sections, start, length, Edge, 64, NativeExceptionalEntryProof.GetDirectIndex(binary));
    }
}
