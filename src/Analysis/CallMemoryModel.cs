using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>Where one normal-call operand exists between SSA lifting, optimization, and emission.</summary>
public sealed record CallArgumentLocation(string? Register, long? StackOffset, int Width);

/// <summary>Normal continuation value named by the exact call/indirect-call transfer.</summary>
public sealed record CallResultValue(Instruction Transfer, int Ordinal, object TypeIdentity, ulong NativeAddress = 0);

/// <summary>A definite normal-return output. Only exact outgoing calls may author these.</summary>
public sealed record CallOutput(MemoryLocation Location, object TypeIdentity);

/// <summary>Named backing memory for a physical register that method scoping left as a leaf.</summary>
public sealed record RegisterMemoryView(string Name, MemoryLocation Location);

public static class CallMemoryEffects
{
    private static readonly string[] IntegerArguments = { "rcx", "rdx", "r8", "r9" };
    private static readonly HashSet<string> VolatileInteger = new(StringComparer.Ordinal)
        { "rax", "rcx", "rdx", "r8", "r9", "r10", "r11", "rflags" };
    private static readonly HashSet<string> SavedInteger = new(StringComparer.Ordinal)
        { "rbx", "rsi", "rdi", "rbp", "rsp", "r12", "r13", "r14", "r15" };

    /// <summary>Address of an outgoing argument relative to a concrete, transfer-specific frame base.</summary>
    public static CallArgumentLocation Argument(int position, CallArgumentTransport transport, int width, long stackBase = 0, bool tail = false)
    {
        if (position < 0)
            throw new ArgumentOutOfRangeException(nameof(position));
        if (width is not (1 or 2 or 4 or 8) ||
            (transport == CallArgumentTransport.Floating && width is not (4 or 8)) ||
            (transport == CallArgumentTransport.Pointer && width != 8) ||
            !Enum.IsDefined(typeof(CallArgumentTransport), transport))
            throw new ArgumentOutOfRangeException(nameof(width));

        if (position >= 4)
            return new CallArgumentLocation(null, checked(stackBase + (tail ? 40 : 32) + 8L * (position - 4)), width);

        return new CallArgumentLocation(
            transport == CallArgumentTransport.Floating ? "xmm" + position : IntegerArguments[position],
            null,
            width);
    }

    /// <summary>The mandatory Win64 register-parameter shadow space immediately below the return address.</summary>
    public static MemoryLocation Shadow(MemoryStorage frame, long stackBase, bool tail = false)
        => new(frame, checked(stackBase + (tail ? 8 : 0)), 32);

    /// <summary>
    /// Convert whole physical register roots into leaf-precise volatile clobbers. GPRs are a closed
    /// Win64 volatile set. XMM0–5 and XMM16–31 are clobbered whole; for XMM6–15 only the lanes
    /// above the low 128 bits are clobbered.
    /// </summary>
    public static IReadOnlyList<MemoryEffect> VolatileClobbers(IEnumerable<RegisterMemoryView> registers)
    {
        var effects = new List<MemoryEffect>();
        foreach (var view in registers)
        {
            var name = view.Name.ToLowerInvariant();
            var location = view.Location;
            if (location.Offset != 0)
                throw new ArgumentException("Supply a whole register root", nameof(registers));
            if (VolatileInteger.Contains(name) || SavedInteger.Contains(name))
            {
                if (location.Width != 8)
                    throw new ArgumentException("Integer register root must be eight bytes", nameof(registers));
                if (VolatileInteger.Contains(name))
                    effects.Add(new(MemoryEffectKind.Clobber, location, null, "call-volatile"));
            }
            else if (name.StartsWith("xmm", StringComparison.Ordinal)
                     && int.TryParse(name.AsSpan(3), out var ordinal)
                     && ordinal is >= 0 and <= 31)
            {
                if (location.Width is not (16 or 32 or 64))
                    throw new ArgumentException("SIMD register root width missing", nameof(registers));
                if (ordinal is < 6 or >= 16)
                {
                    effects.Add(new(MemoryEffectKind.Clobber, location, null, "call-volatile"));
                }
                else if (location.Width > 16)
                {
                    // Win64 XMM6–15 are callee-saved only in their low 128 bits, so only the
                    // named upper lanes are clobbered.
                    var upper = new MemoryLocation(location.Storage, checked(location.Offset + 16), location.Width - 16);
                    effects.Add(new(MemoryEffectKind.Clobber, upper, null, "call-volatile-upper-lanes"));
                }
            }
            else
            {
                throw new ArgumentException("Unrecognized physical register root", nameof(registers));
            }
        }
        return effects.AsReadOnly();
    }

    /// <summary>
    /// Compose a lowered call: incoming reads, type-authoritative invalidation, then exact definite
    /// normal-return outputs.
    /// </summary>
    public static IReadOnlyList<MemoryEffect> Compose(
        Instruction transfer,
        IEnumerable<MemoryLocation> reads,
        IEnumerable<MemoryEffect> mayWrites,
        IEnumerable<CallOutput> outputs,
        bool hasNormalContinuation = true)
    {
        if (transfer == null || (!transfer.IsCall && transfer.OpCode != OpCode.IndirectCall))
            throw new ArgumentException("Output producer must be a call transfer", nameof(transfer));

        var effects = reads.Select(location => new MemoryEffect(MemoryEffectKind.Read, location)).ToList();
        foreach (var effect in mayWrites)
        {
            if (effect.Kind is not (MemoryEffectKind.Invalidate or MemoryEffectKind.ClobberStorage))
                throw new ArgumentException("May-writes must invalidate, not assert values", nameof(mayWrites));
            effects.Add(effect);
        }

        var ordinal = 0;
        foreach (var output in outputs)
        {
            if (!hasNormalContinuation)
                throw new ArgumentException("A terminal non-returning transfer cannot define outputs", nameof(outputs));
            if (output.TypeIdentity == null)
                throw new ArgumentException("Output type identity missing", nameof(outputs));
            effects.Add(new(
                MemoryEffectKind.Store,
                output.Location,
                new CallResultValue(transfer, ordinal++, output.TypeIdentity, transfer.Address)));
        }

        return effects.AsReadOnly();
    }

    /// <summary>Monotone consequence for an unmodeled write through an opaque generated local address.</summary>
    public static MemoryEffect UnknownFrameWrite(MemoryStorage frame)
        => new(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), Reason: "unmodeled-alias-effect");
}

/// <summary>
/// Diagnostic census of outgoing calls whose operand <c>IsVoid</c> disagrees with the resolved
/// target signature.  Enabled by <c>CPP2IL_CALLRET_PROBE=1</c>; flushed at process exit to the
/// path in <c>CPP2IL_CALLRET_PROBE_OUT</c>.  Observation only — no transformation, no behavioral
/// effect.
/// </summary>
public static class CallReturnMismatchProbe
{
    public static readonly bool Enabled =
        Environment.GetEnvironmentVariable("CPP2IL_CALLRET_PROBE") is "1" or "true";

    private static readonly ConcurrentDictionary<string, long> Counters = new();
    private static readonly ConcurrentDictionary<string, byte> Samples = new();
    private static int _registered;

    public static void Inspect(ISILControlFlowGraph graph)
    {
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Dump();

        // Each body is counted at most once among the bodies with a mismatching void call.
        var bodyCounted = false;
        foreach (var instruction in graph.Instructions)
        {
            if (!instruction.IsCall || instruction.Operands.Count == 0)
                continue;
            if (instruction.Operands[0] is not MethodAnalysisContext target)
                continue;

            var voidCall = instruction.OpCode == OpCode.CallVoid;
            var voidTarget = target.IsVoid;
            var bucket = Bucket(target);
            // A constructor site marked as object construction is counted separately from
            // other non-void calls to a void target.
            var objectConstruction = !voidCall && target.Name == ".ctor"
                                     && instruction.Operands.Contains("$object-construction");
            var verdict = voidCall
                ? voidTarget ? "agree-void" : "callvoid-nonvoid-target"
                : voidTarget ? (objectConstruction ? "call-void-target-objctor" : "call-void-target")
                             : "agree-nonvoid";

            Counters.AddOrUpdate(verdict, 1, (_, v) => v + 1);
            Counters.AddOrUpdate(verdict + "/" + bucket, 1, (_, v) => v + 1);

            if (verdict == "callvoid-nonvoid-target")
            {
                if (!bodyCounted)
                {
                    bodyCounted = true;
                    Counters.AddOrUpdate("BODIES-with-callvoid-nonvoid", 1, (_, v) => v + 1);
                }
                if (Samples.Count < 300)
                    Samples.TryAdd($"{bucket}\t{target.DeclaringType?.Name}::{target.Name}", 0);
            }
        }
    }

    private static string Bucket(MethodAnalysisContext target)
    {
        var kind = target.GetType().Name.Replace("AnalysisContext", "");
        var address = target.UnderlyingPointer;
        if (address == 0)
            return kind + "/no-address";
        return target.AppContext.MethodsByAddress.TryGetValue(address, out var byAddress)
            ? kind + (byAddress.Count > 1 ? "/ambiguous" : "/single")
            : kind + "/not-in-map";
    }

    private static void Dump()
    {
        var path = Environment.GetEnvironmentVariable("CPP2IL_CALLRET_PROBE_OUT");
        if (string.IsNullOrEmpty(path))
            return;
        var lines = new List<string>();
        foreach (var pair in Counters.OrderBy(p => p.Key, StringComparer.Ordinal))
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0,12:N0}  {1}", pair.Value, pair.Key));
        lines.Add("");
        lines.AddRange(Samples.Keys.OrderBy(k => k, StringComparer.Ordinal));
        File.WriteAllLines(path, lines);
    }
}
