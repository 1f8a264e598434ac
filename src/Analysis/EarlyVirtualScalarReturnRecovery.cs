/*
 * Recovers the float or double result of x64 indirect virtual calls. Run walks the native
 * instructions with a worklist register dataflow that tracks which registers hold an incoming
 * owner object, that owner's class pointer, or one vtable slot's code pointer, merging states
 * where blocks join. A register call through a tracked slot whose vtable entry resolves to a
 * parameterless, non-generic instance virtual returning R4 or R8 becomes a candidate. Apply then
 * matches candidates to ISIL IndirectCall instructions, prunes parameter-owned calls whose result
 * has no lifetime, and retargets the result operand to xmm0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using AsmReg = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the floating-point result of an indirect virtual call whose
/// target the owner's vtable declares as a parameterless, non-generic
/// method returning <c>float</c> or <c>double</c>.  A recovered call reads
/// its result from <c>xmm0</c> rather than <c>rax</c>, and records the
/// declared scalar type where it is known.
/// </summary>
internal static class EarlyVirtualScalarReturnRecovery
{
    /// <summary>
    /// True only for parameter indexes 0 to 2 that have a definition, no overridden type or
    /// attributes, and whose default type is the very object passed as owner.
    /// </summary>
    internal static bool IsOriginalOwnerParameter(
        ParameterAnalysisContext parameter, TypeAnalysisContext owner) =>
        parameter.ParameterIndex is >= 0 and < 3
            && parameter.Definition is not null && parameter.OverrideParameterType is null
            && parameter.OverrideAttributes is null
            && ReferenceEquals(parameter.DefaultParameterType, owner);

    /// <summary>
    /// Runs <see cref="Apply"/> on the method's raw-register graph with the candidates its native body gives: the
    /// register calls whose target was loaded from a vtable slot of an incoming owner's class
    /// (<c>mov rax, [rcx]; mov rax, [rax + vtable + 16 * slot]; call rax</c>), where the owner's declared type puts
    /// a parameterless, non-generic method returning <c>float</c> or <c>double</c> in that slot.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // Gives up without a graph, without a native body, on 32-bit binaries, or when the
        // metadata version gives no vtable offset.
        if (method.ControlFlowGraph is not { } graph || method.UnderlyingPointer == 0 || method.AppContext.Binary.is32Bit
            || Il2CppClassUsefulOffsets.GetVtableOffset(method.AppContext.MetadataVersion, false) is not { } vtableOffset)
            return false;

        // Value kinds: an incoming owner (Origin its register), that owner's class, the code pointer of one slot.
        const int Owner = 0, Class = 1, Code = 2;
        // Argument registers in position order; an owner at position p arrives in arguments[p].
        AsmReg[] arguments = [AsmReg.RCX, AsmReg.RDX, AsmReg.R8, AsmReg.R9];
        // Keyed by entry register; Parameter separates incoming parameters from the receiver, and
        // only parameter owners face lifetime pruning in Apply.
        var owners = new Dictionary<AsmReg, (TypeAnalysisContext Type, bool Parameter)>();
        if (!method.IsStatic)
            owners[AsmReg.RCX] = (method.DeclaringType, false);
        // An instance method's receiver takes position 0, so parameter index 1 lands at position
        // 2, in R8; positions past 3 have no register and are skipped.
        foreach (var parameter in method.Parameters)
            if (parameter.ParameterIndex + (method.IsStatic ? 0 : 1) is var at && at < arguments.Length
                && IsOriginalOwnerParameter(parameter, parameter.DefaultParameterType))
                owners[arguments[at]] = (parameter.DefaultParameterType, true);

        var native = X86Utils.Iterate(method).ToList();
        // byAddress keeps the first index for each instruction address.
        var analysis = new Analysis
        {
            byAddress = native.Select((n, i) => (n.IP, i)).DistinctBy(p => p.IP).ToDictionary(p => p.IP, p => p.i),
            incoming = new(),
            pending = new(),
        };
        // Branch targets and fall-through addresses start blocks, so a walk stops there and hands
        // its state to Meet.
        var leaders = native.Where(n => n.FlowControl is Iced.Intel.FlowControl.ConditionalBranch or Iced.Intel.FlowControl.UnconditionalBranch)
            .SelectMany(n => new[] { n.NearBranchTarget, n.NextIP }).ToHashSet();
        var candidates = new HashSet<ulong>();
        var scalarReturns = new Dictionary<ulong, Il2CppTypeEnum>();
        var parameterCalls = new HashSet<ulong>();
        var factory = new Iced.Intel.InstructionInfoFactory();
        // With no instructions or no tracked owner there is nothing to seed.
        if (native.Count == 0 || owners.Count == 0)
            return false;
        // Each owner register starts as an Owner value whose Origin is that register itself.
        Meet(native[0].IP, owners.ToDictionary(o => o.Key, o => new Value(Owner, Origin: o.Key)), ref analysis);
        // The budget caps dequeued blocks at sixteen per instruction; when it runs out, the calls
        // found so far are still applied.
        for (var budget = native.Count * 16; analysis.pending.TryDequeue(out var start) && budget > 0; budget--)
        {
            // Copied so that stepping through the block leaves the stored entry state unchanged.
            var state = new Dictionary<AsmReg, Value>(analysis.incoming[start]);
            for (var i = start; i < native.Count; i++)
            {
                var n = native[i];
                if (i != start && leaders.Contains(n.IP))
                {
                    Meet(n.IP, state, ref analysis);
                    break;
                }
                if (n.FlowControl is Iced.Intel.FlowControl.ConditionalBranch or Iced.Intel.FlowControl.UnconditionalBranch)
                {
                    Meet(n.NearBranchTarget, state, ref analysis);
                    if (n.FlowControl == Iced.Intel.FlowControl.ConditionalBranch)
                        Meet(n.NextIP, state, ref analysis);
                    break;
                }
                // Returns, indirect jumps and other exits end the path without passing state on.
                if (n.FlowControl is not (Iced.Intel.FlowControl.Next or Iced.Intel.FlowControl.Call or Iced.Intel.FlowControl.IndirectCall))
                    break;
                // Origin always indexes owners, because only owner registers are seeded and later
                // values copy their Origin.
                if (n.FlowControl == Iced.Intel.FlowControl.IndirectCall && n.Op0Kind == Iced.Intel.OpKind.Register
                    && state.GetValueOrDefault(n.Op0Register) is { Kind: Code } target
                    && ScalarSlot(owners[target.Origin].Type, target.Slot) is { } returns)
                {
                    candidates.Add(n.IP);
                    scalarReturns[n.IP] = returns;
                    if (owners[target.Origin].Parameter)
                        parameterCalls.Add(n.IP);
                    Note(method, $"call at {n.IP:X} through slot {target.Slot} of {owners[target.Origin].Type.FullName} returns {returns}");
                }

                // Computed before the clobbering below, because the destination may also be the
                // base, as in mov rax, [rax + offset].
                var loaded = default(Value?);
                if (Ordinary(n) && n.Mnemonic == Iced.Intel.Mnemonic.Mov && n.Op0Kind == Iced.Intel.OpKind.Register && Iced.Intel.RegisterExtensions.GetSize(n.Op0Register) == 8)
                {
                    // With vtable offset V, displacement V + 48 gives slot 3; a displacement below
                    // V or not on a 16-byte step yields nothing.
                    var displacement = (long)n.MemoryDisplacement64;
                    loaded = n.Op1Kind switch
                    {
                        Iced.Intel.OpKind.Register => state.GetValueOrDefault(n.Op1Register),
                        Iced.Intel.OpKind.Memory when n.MemoryIndex == AsmReg.None && state.TryGetValue(n.MemoryBase, out var source) => source.Kind switch
                        {
                            Owner when displacement == 0 => source with { Kind = Class },
                            Class when displacement >= vtableOffset && (displacement - vtableOffset) % 16 == 0 && (displacement - vtableOffset) / 16 < int.MaxValue
                                => source with { Kind = Code, Slot = (int)((displacement - vtableOffset) / 16) },
                            _ => null,
                        },
                        _ => null,
                    };
                }
                // Any written register loses its tracked value, keyed by the full 64-bit register.
                foreach (var used in factory.GetInfo(n).GetUsedRegisters())
                    if (used.Access is not (Iced.Intel.OpAccess.Read or Iced.Intel.OpAccess.CondRead or Iced.Intel.OpAccess.NoMemAccess or Iced.Intel.OpAccess.None))
                        state.Remove(Iced.Intel.RegisterExtensions.GetFullRegister(used.Register));
                // A call clobbers the volatile registers.
                if (n.FlowControl != Iced.Intel.FlowControl.Next)
                    foreach (var clobbered in Volatile)
                        state.Remove(clobbered);
                // Set after the removals so that the mov's own write to its destination does not
                // erase the value it loads.
                if (loaded is { } value)
                    state[n.Op0Register] = value;
            }
        }

        return candidates.Count > 0 && Apply(graph, native, candidates, scalarReturns, parameterCalls);

        // Yields null when the owner has no vtable, the slot is out of range, or the resolved
        // target is static, non-virtual, takes parameters, is generic, or returns anything other
        // than R4 or R8.
        Il2CppTypeEnum? ScalarSlot(TypeAnalysisContext owner, int slot)
        {
            if (owner.Definition?.VTable is not { } table || slot < 0 || slot >= table.Length
                || method.AppContext.ResolveContextForMethod(table[slot]) is not { IsStatic: false, IsVirtual: true, Parameters.Count: 0, GenericParameters.Count: 0 } target
                || target is ConcreteGenericMethodAnalysisContext
                || target.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8))
                return null;
            return target.ReturnType.Type;
        }
    }

    /// <summary>
    /// Without scalarReturns no scalar type is stamped; without parameterCalls no call is pruned.
    /// </summary>
    internal static bool Apply(
        ISILControlFlowGraph graph, IReadOnlyList<Iced.Intel.Instruction> native,
        ISet<ulong> candidates,
        IReadOnlyDictionary<ulong, Il2CppTypeEnum>? scalarReturns = null,
        ISet<ulong>? parameterCalls = null)
    {
        var recovered = new HashSet<Instruction>();
        foreach (var call in graph.Instructions)
        {
            // Requires an unconverted IndirectCall at a candidate address whose pointer, rax
            // result, rcx and rdx operands are all unversioned registers.
            if (!candidates.Contains(call.Address) || call.OpCode != OpCode.IndirectCall || call.Operands.Count < 4 || call.NumericConversion is not null || call.WidthExtension is not null || call.CarriesASpellableConversion || call.Operands[0] is not Register { Version: -1 } pointer || call.Operands[1] is not Register { Name: "rax", Version: -1 }
                || call.Operands[2] is not Register { Name: "rcx", Version: -1 }
                || call.Operands[3] is not Register { Name: "rdx", Version: -1 })
                continue;

            // Expects exactly one native instruction at the call's address; Single throws
            // otherwise.
            var raw = native.Single(i => i.IP == call.Address);
            // The ISIL pointer must name the same register the native call went through.
            if (pointer.Name == X86Utils.GetRegisterName(raw.Op0Register))
                recovered.Add(call);
        }

        // Calls whose owner is an incoming parameter are kept only while their
        // result has a lifetime.  Dropping one call may end another's, so the
        // check repeats until nothing more is dropped.
        bool dropped;
        do
        {
            dropped = false;
            // Iterates over a copy because calls are removed inside the loop.
            foreach (var call in recovered.ToArray())
                if (parameterCalls?.Contains(call.Address) == true &&
                    !EarlyInterfaceScalarReturnRecovery.HasResultLifetime(graph, call, recovered))
                {
                    recovered.Remove(call);
                    dropped = true;
                }
        } while (dropped);

        foreach (var call in recovered)
        {
            // The result now reads from xmm0, where the scalar return arrives.
            call.Operands[1] = new Register(null, "xmm0", -1);
            if (scalarReturns is not null && scalarReturns.TryGetValue(call.Address, out var its))
                call.NativeVirtualScalarReturn = its;
        }
        return recovered.Count > 0;
    }

    /// <summary>
    /// Rejects invalid, lock-, rep- and segment-prefixed instructions, so a segment-based load is
    /// never taken as an object or class read.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction n) =>
        !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix &&
        n.SegmentPrefix == AsmReg.None;

    /// <summary>
    /// Writes a trace line only when the environment variable is exactly "1".
    /// </summary>
    private static void Note(MethodAnalysisContext method, string reason)
    {
        if (Environment.GetEnvironmentVariable("CPP2IL_EARLY_VIRTUAL_SCALAR_TRACE") == "1")
            Console.Error.WriteLine($"[early-virtual-scalar] {method.FullName}: {reason}");
    }

    // The general-purpose registers a call may clobber.
    private static readonly AsmReg[] Volatile =
    [
        AsmReg.RAX, AsmReg.RCX, AsmReg.RDX, AsmReg.R8,
        AsmReg.R9, AsmReg.R10, AsmReg.R11
    ];

    // Meet, never replace: a join keeps only the register values that every
    // incoming path agrees on, and a changed block is queued again.
    private static void Meet(
        ulong address, Dictionary<AsmReg, Value> state, ref Analysis analysis)
    {
        // Addresses outside this method's instructions are ignored.
        if (!analysis.byAddress.TryGetValue(address, out var idx)) return;
        // The first arrival at a block stores a copy of the state and queues the block.
        if (!analysis.incoming.TryGetValue(idx, out var previous))
        {
            analysis.incoming[idx] = new(state);
            analysis.pending.Enqueue(idx);
            return;
        }
        // Values count as equal only when Kind, Slot and Origin all match.
        var merged = previous
            .Where(p => state.TryGetValue(p.Key, out var v) && v == p.Value)
            .ToDictionary(p => p.Key, p => p.Value);
        // Merged is a subset of previous, so a smaller count means the state shrank; states only
        // shrink, which lets the worklist settle.
        if (merged.Count != previous.Count)
        {
            analysis.incoming[idx] = merged;
            analysis.pending.Enqueue(idx);
        }
    }

    /// <summary>
    /// Slot is -1 except for Code values.
    /// </summary>
    private readonly record struct Value(int Kind, int Slot = -1, AsmReg Origin = AsmReg.RCX)
    {
        public int Kind { get; init; } = Kind;
        public int Slot { get; init; } = Slot;
        public AsmReg Origin { get; init; } = Origin;
    }

    // Worklist state of the register dataflow.
    private struct Analysis
    {
        /// <summary>
        /// Instruction address to its index in the native list.
        /// </summary>
        public Dictionary<ulong, int> byAddress;
        /// <summary>
        /// Block start index to the register state on entry.
        /// </summary>
        public Dictionary<int, Dictionary<AsmReg, Value>> incoming;
        /// <summary>
        /// Block start indexes still to walk; a block may be queued more than once.
        /// </summary>
        public Queue<int> pending;
    }
}
