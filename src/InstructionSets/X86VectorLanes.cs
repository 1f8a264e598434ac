using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.InstructionSets;

/// <summary>
/// Assembler-level lane model for packed XMM values that are stored through
/// several scalar lane constants. It never changes the instruction semantics:
/// it only remembers, per register and address, which compile-time constant
/// would be in which 32-bit lane if the original packed instruction were executed.
/// </summary>
public sealed class X86VectorLanes
{
    //Stores the memory operands themselves, not just rendered strings: operands are
    //immutable, and a static GPR like [rax+rcx*8] may be reused later with different
    //register contents.
    readonly record struct State(int Lanes, bool Packed, int Halves, ulong DefinedAt, bool ViewsAreVolatile, bool FreshLowView);
    public readonly record struct Origin(object Operand, ulong At);

    readonly Dictionary<string, State> _states = new();
    readonly Dictionary<string, State> _parked = new();
    readonly Dictionary<string, Origin?[]> _origins = new();
    readonly Dictionary<string, ulong> _lastRegisterWrite = new();
    ulong _at, _lastMemoryWrite;
    //Supplied by the caller to prove that a parked register may be restored.
    internal Func<string, ulong, ulong, bool>? JoinRestoreProof;
    internal ulong LastJoin { get; private set; }
    public const int LaneSize = 4;
    public const int MaxLanes = 4;
    private const string ShufflePrefix = "XMM_SHUF_";

    public void At(ulong address) => _at = address;

    /// <summary>Names a precise lane without using a CPU instruction mnemonic.</summary>
    public static Cpp2IL.Core.ISIL.Register Operand(string register, int lane) =>
        new(null, lane == 0 ? register : register + "_" + lane);

    /// <summary>Architectural low/high 64-bit half of an XMM register.</summary>
    public static Cpp2IL.Core.ISIL.Register Half(string register, int size, int index) =>
        new(null, $"{register}_{(size == 8 ? 'q' : 'd')}{index}");

    public static Cpp2IL.Core.ISIL.Register ShuffleTemporary(ulong address, int lane) =>
        new(null, $"{ShufflePrefix}{address:X}_{lane}");

    /// <summary>
    /// Names a lane whose value is unknown, produced at the given address.
    /// </summary>
    public static Cpp2IL.Core.ISIL.Register UnknownLane(ulong address, int lane) =>
        new(null, $"XMM_UNKNOWN_{address:X}_{lane}");

    public static bool IsHelperRegister(string name) => name.StartsWith(ShufflePrefix, StringComparison.Ordinal) ||
                                                        (name.StartsWith("xmm", StringComparison.Ordinal) && name.IndexOf('_') > 0);

    public static bool TrySplitName(string name, out string register, out int lane)
    {
        register = name;
        lane = 0;
        var suffix = name.LastIndexOf('_');
        if (suffix < 0)
            return name.StartsWith("xmm", StringComparison.Ordinal);
        if (!int.TryParse(name.AsSpan(suffix + 1), out lane) || lane is < 0 or >= MaxLanes)
            return false;
        register = name.Substring(0, suffix);
        return register.StartsWith("xmm", StringComparison.Ordinal);
    }

    public static bool IsLaneOf(string name, string register) =>
        name.Length > register.Length && name[register.Length] == '_' && name.StartsWith(register, StringComparison.Ordinal);

    public void Define(string register, int lanes, bool packed, int halves = 0, bool viewsAreVolatile = false, bool freshLowView = false)
    {
        _states[register] = new State(lanes, packed, halves, _at, viewsAreVolatile, freshLowView);
        _parked.Remove(register);
    }

    internal bool HasFreshLowView(string register, out string reason)
    {
        reason = "no-low-view";
        if (!_states.TryGetValue(register, out var state) || state.Halves == 0 || !state.FreshLowView)
            return false;
        reason = "low-lane-written";
        if (_lastRegisterWrite.TryGetValue(register, out var write) && write > state.DefinedAt)
            return false;
        reason = "fresh";
        return true;
    }

    public void Forget(string register)
    {
        _states.Remove(register);
        _parked.Remove(register);
        _origins.Remove(register);
    }

    public void ForgetAll()
    {
        _states.Clear();
        _parked.Clear();
        _origins.Clear();
    }

    public void NoteMemoryWrite() => _lastMemoryWrite = _at;

    public void NoteRegisterWrite(string register) => _lastRegisterWrite[register] = _at;

    public void SetOrigin(string register, int lane, object? operand)
    {
        CarryOrigin(register, lane, operand is null ? default(Origin?) : new Origin(operand, _at));
    }

    /// <summary>Copy a lane-origin tuple unchanged (used by a joined forward alias).</summary>
    public void CarryOrigin(string register, int lane, Origin? origin)
    {
        if (!_origins.TryGetValue(register, out var lanes))
            _origins[register] = lanes = new Origin?[MaxLanes];
        lanes[lane] = origin;
    }

    public void ClearOrigins(string register) => _origins.Remove(register);

    public Origin? OriginOf(string register, int lane) =>
        _origins.TryGetValue(register, out var lanes) ? lanes[lane] : null;

    public bool OriginIsCurrent(Origin origin)
    {
        //A store after the recorded load makes that load stale.
        if (_lastMemoryWrite > origin.At)
            return false;
        if (origin.Operand is not MemoryOperand memory)
            return true;
        return NotWrittenSince(memory.Base, origin.At) && NotWrittenSince(memory.Index, origin.At);
    }

    private bool NotWrittenSince(object? register, ulong at) =>
        register is not Cpp2IL.Core.ISIL.Register parsed ||
        (!_lastRegisterWrite.TryGetValue(parsed.Name, out var write) || write <= at);

    public void ForgetAcrossJoin(ulong target, ulong earliestSource, ulong latestSource,
        Func<string, ulong, ulong, bool>? preservesCapture = null)
    {
        LastJoin = target;
        foreach (var register in _states.Keys.ToList())
        {
            var state = _states[register];
            _states[register] = state with { FreshLowView = false };
            if (!state.ViewsAreVolatile && state.DefinedAt < earliestSource && latestSource < target)
                continue;
            //A full four-lane value with both halves stays when the caller proves it
            //preserved at the target; otherwise it is parked for a later restore.
            if (!(state.Lanes == MaxLanes && state.Halves == 2 &&
                  preservesCapture?.Invoke(register, state.DefinedAt, target) == true))
            {
                if (state.Lanes == MaxLanes && state.Halves == 2)
                    _parked[register] = state;
                _states.Remove(register);
            }
            _origins.Remove(register);
        }
        foreach (var register in _origins.Keys.ToList())
        {
            if (!_states.ContainsKey(register))
                _origins.Remove(register);
        }
    }

    public void ForgetCallClobbered()
    {
        foreach (var register in _states.Keys.ToList())
            _states[register] = _states[register] with { FreshLowView = false };
        for (var i = 0; i <= 5; i++)
        {
            _states.Remove("xmm" + i);
            _parked.Remove("xmm" + i);
            _origins.Remove("xmm" + i);
        }
    }

    internal bool TryRestoreParked(string register)
    {
        if (_states.ContainsKey(register) || !_parked.TryGetValue(register, out var state) ||
            JoinRestoreProof?.Invoke(register, state.DefinedAt, _at) != true)
            return false;
        _states[register] = state with { FreshLowView = false };
        _parked.Remove(register);
        return true;
    }

    public int LanesOf(string register) => _states.TryGetValue(register, out var state) ? state.Lanes : 1;

    public bool Has(string register, int lane) => lane == 0 || LanesOf(register) > lane;

    public bool IsPacked(string register, int lanes) => _states.TryGetValue(register, out var state) && state.Packed && state.Lanes >= lanes;

    /// <summary>64-bit low/high views registered for the register.</summary>
    public int HalvesOf(string register) => _states.TryGetValue(register, out var state) ? state.Halves : 0;

    public bool ViewsAreVolatileFor(string register) => _states.TryGetValue(register, out var state) && state.ViewsAreVolatile;
}
