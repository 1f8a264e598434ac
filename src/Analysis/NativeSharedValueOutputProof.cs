/*
 * Declares the data shapes for an analysis that follows abstract values through registers and
 * stack-frame offsets: a call layout, a kind-tagged value, and a per-path State. State.Copy lets
 * each path diverge without sharing collections, and State.Key flattens a state into one string.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeSharedValueOutputProof
{
    internal sealed record CallLayout(Register Output, Register MethodInfo,
        long? MethodRgctxOffset = null);

    /// <summary>
    /// True only for these seven kinds; any other Kind string counts as not being a shared
    /// value-output field.
    /// </summary>
    private static bool IsSharedValueOutputField(Value value) => value.Kind is "frame"
        or "klass"
        or "table"
        or "output"
        or "key"
        or "info"
        or "type";

    private readonly record struct Value(string Kind, long Offset = 0,
        bool ReturnClass = false, bool KeyClass = false);

    private sealed class State
    {
        internal Dictionary<Register, Value> Registers = new();
        internal Dictionary<long, Value> Frame = new();
        internal List<(long Start, long End)> Allocations = new();
        internal bool Written;
        internal bool KeyRead;
        internal ulong KeySelect;
        internal ulong AboveIp;
        internal bool Above;

        /// <summary>
        /// New dictionaries and list are built from the old ones, and Value is a struct, so later
        /// changes to either state never reach the other.
        /// </summary>
        internal State Copy() => new()
        {
            Registers = new(Registers), Frame = new(Frame),
            Allocations = new(Allocations), Written = Written,
            KeyRead = KeyRead, KeySelect = KeySelect, AboveIp = AboveIp,
            Above = Above
        };

        /// <summary>
        /// Both dictionaries are sorted by key, so equal contents give equal strings whatever their
        /// insertion order. Allocations keep list order, so reordered ranges give a different key.
        /// </summary>
        internal string Key(ulong ip) =>
            $"{ip}:{Written}:{string.Join(';', Registers.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}"))}:" +
            $"{string.Join(';', Frame.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value}"))}:" +
            $"{string.Join(';', Allocations.Select(a => $"{a.Start},{a.End}"))}:{KeyRead}:{KeySelect}:{AboveIp}:{Above}";
    }
}
