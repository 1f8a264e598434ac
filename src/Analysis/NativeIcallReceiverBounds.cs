/*
 * Tracks, per calling method, the non-static icall targets recovered from native code whose
 * receivers are deferred. The set is created lazily and shared across threads.
 */
using Cpp2IL.Core.Model.Contexts;
using System.Collections.Generic;
using System.Threading;

namespace Cpp2IL.Core.Analysis;

internal static class NativeIcallReceiverBounds
{
    internal static void Record(MethodAnalysisContext caller, MethodAnalysisContext target)
    {
        caller.HasRecoveredNativeIcall = true;
        if (target.IsStatic)
            return;

        // If two threads race to create the set, CompareExchange keeps the first one stored and
        // the other thread adopts it, so both add to the same set.
        var deferred = Volatile.Read(ref caller.DeferredNativeIcallReceivers);
        if (deferred == null)
        {
            var next = new HashSet<MethodAnalysisContext>();
            deferred = Interlocked.CompareExchange(
                ref caller.DeferredNativeIcallReceivers,
                next,
                null) ?? next;
        }
        deferred.Add(target);
    }

    internal static bool ShouldDefer(MethodAnalysisContext caller, MethodAnalysisContext target)
        => Volatile.Read(ref caller.DeferredNativeIcallReceivers)?.Contains(target) == true;

    internal static bool Release(MethodAnalysisContext caller)
        => Interlocked.Exchange(ref caller.DeferredNativeIcallReceivers, null) != null;
}
