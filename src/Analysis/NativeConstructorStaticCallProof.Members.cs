/*
 * Scans a body's rows once, in order, tracking which registers hold a known metadata origin, in
 * order to find the calls whose target method can be named. Origins start from the given argument
 * registers and come from RIP-relative loads, resolved by metadata, and from loads through a
 * register that already holds an origin, resolved by load. Every branch target wipes all tracking,
 * since another path may arrive there holding different values. Resolved calls are keyed by
 * instruction address, and every call forgets the caller-saved registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeConstructorStaticCallProof
{
    private static readonly Register[] ArgumentRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Follows metadata origins through the body's registers, in row order: RIP-relative loads name
    /// metadata, loads through a known origin are resolved by <paramref name="load"/>, copies carry origins,
    /// and any other write, any call's clobber or any branch target forgets them. A direct call that
    /// receives exactly one method origin, registered at its target, calls that method; so does an
    /// indirect call through a method origin's first slot.
    /// </summary>
    private static IReadOnlyDictionary<ulong, MethodOrigin> Match(IReadOnlyList<Instruction> rows, Dictionary<Register, Origin> arguments,
        Func<ulong, Origin?> metadata, Func<Origin, long, Origin?> load, Func<ulong, MethodAnalysisContext, bool> registered, Action<string>? probe)
    {
        var result = new Dictionary<ulong, MethodOrigin>();
        // Collects the in-body targets of direct branches, where tracked values can no longer be
        // trusted.
        var targets = rows.Where(row => row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch && row.Op0Kind == OpKind.NearBranch64)
            .Select(row => row.NearBranchTarget).ToHashSet();
        var state = new Dictionary<Register, Origin>(arguments);
        var factory = new InstructionInfoFactory();
        foreach (var row in rows)
        {
            if (targets.Contains(row.IP))
                state.Clear();

            if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                MethodOrigin? called = null;
                if (row.Code == Code.Call_rel32_64)
                {
                    // Across RCX, RDX, R8 and R9 there must be exactly one distinct method origin,
                    // and registered must accept the call target for it; two different origins
                    // leave the call unresolved.
                    var passed = ArgumentRegisters.Select(register => state.GetValueOrDefault(register)).OfType<MethodOrigin>().Distinct().ToArray();
                    if (passed is [var only] && registered(row.NearBranchTarget, only.Method))
                        called = only;
                }
                else if (row.Op0Kind == OpKind.Memory && row.MemoryIndex == Register.None && row.MemoryDisplacement64 == 0
                         && state.GetValueOrDefault(row.MemoryBase) is MethodOrigin pointer)
                    called = pointer;

                if (called != null)
                {
                    result[row.IP] = called;
                    probe?.Invoke($"call {row.IP:X} -> {called.Method.FullName}");
                }

                // Resolved or not, any call forgets the caller-saved general registers.
                foreach (var register in new[] { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 })
                    state.Remove(register);
                continue;
            }

            Origin? value = null;
            var tracked = false;
            if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8)
            {
                tracked = true;
                if (row.Op1Kind == OpKind.Register)
                    value = state.GetValueOrDefault(row.Op1Register.GetFullRegister());
                else if (row.Op1Kind == OpKind.Memory && row.IsIPRelativeMemoryOperand)
                    value = metadata(row.IPRelativeMemoryAddress);
                else if (row.Op1Kind == OpKind.Memory && row.MemoryIndex == Register.None && state.GetValueOrDefault(row.MemoryBase) is { } owner)
                    value = load(owner, (long)row.MemoryDisplacement64);
            }

            // The destination's old origin is dropped first and a tracked mov then installs the
            // new one, so a mov from an unknown source leaves the destination untracked.
            foreach (var used in factory.GetInfo(row).GetUsedRegisters())
                if (Writes(used.Access))
                    state.Remove(used.Register.GetFullRegister());
            if (tracked && value != null)
                state[row.Op0Register] = value;
        }

        return result;
    }
}
