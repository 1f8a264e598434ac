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
    internal static bool IsOriginalOwnerParameter(
        ParameterAnalysisContext parameter, TypeAnalysisContext owner) =>
        parameter.ParameterIndex is >= 0 and < 3
            && parameter.Definition is not null && parameter.OverrideParameterType is null
            && parameter.OverrideAttributes is null
            && ReferenceEquals(parameter.DefaultParameterType, owner);

    internal static bool Apply(
        ISILControlFlowGraph graph, IReadOnlyList<Iced.Intel.Instruction> native,
        ISet<ulong> candidates,
        IReadOnlyDictionary<ulong, Il2CppTypeEnum>? scalarReturns = null,
        ISet<ulong>? parameterCalls = null)
    {
        var recovered = new HashSet<Instruction>();
        foreach (var call in graph.Instructions)
        {
            if (!candidates.Contains(call.Address) || call.OpCode != OpCode.IndirectCall || call.Operands.Count < 4 || call.NumericConversion is not null || call.WidthExtension is not null || call.CarriesASpellableConversion || call.Operands[0] is not Register { Version: -1 } pointer || call.Operands[1] is not Register { Name: "rax", Version: -1 }
                || call.Operands[2] is not Register { Name: "rcx", Version: -1 }
                || call.Operands[3] is not Register { Name: "rdx", Version: -1 })
                continue;

            var raw = native.Single(i => i.IP == call.Address);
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
            call.Operands[1] = new Register(null, "xmm0", -1);
            if (scalarReturns is not null && scalarReturns.TryGetValue(call.Address, out var its))
                call.NativeVirtualScalarReturn = its;
        }
        return recovered.Count > 0;
    }

    private static bool Ordinary(Iced.Intel.Instruction n) =>
        !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix &&
        n.SegmentPrefix == AsmReg.None;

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
        if (!analysis.byAddress.TryGetValue(address, out var idx)) return;
        if (!analysis.incoming.TryGetValue(idx, out var previous))
        {
            analysis.incoming[idx] = new(state);
            analysis.pending.Enqueue(idx);
            return;
        }
        var merged = previous
            .Where(p => state.TryGetValue(p.Key, out var v) && v == p.Value)
            .ToDictionary(p => p.Key, p => p.Value);
        if (merged.Count != previous.Count)
        {
            analysis.incoming[idx] = merged;
            analysis.pending.Enqueue(idx);
        }
    }

    private readonly record struct Value(int Kind, int Slot = -1, AsmReg Origin = AsmReg.RCX)
    {
        public int Kind { get; init; } = Kind;
        public int Slot { get; init; } = Slot;
        public AsmReg Origin { get; init; } = Origin;
    }

    // Worklist state of the register dataflow.
    private struct Analysis
    {
        public Dictionary<ulong, int> byAddress;
        public Dictionary<int, Dictionary<AsmReg, Value>> incoming;
        public Queue<int> pending;
    }
}
