/*
 * Rewrites direct calls in 64-bit x86 PE methods whose native code is a jump thunk taking a
 * generic-context token, so they point at a resolved value-type method. Prepare matches each call
 * to its native jmp, traces the token to a root method and slot, rebases the token's memory
 * operands onto that root, and stores certificates per method. Run consumes them once, rechecks
 * each call and resolves it in a throwaway one-call graph. Only a void instance method on a value
 * type with two by-ref parameters is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeNamedAggregateConsumerRecovery
{
    /// <summary>
    /// Pointer is the call target seen by Prepare, and Run skips the call if the target has since
    /// changed. Root and Index come from TryRoot, and Token is the rebased operand.
    /// </summary>
    private sealed record Certificate(
        Instruction Call,
        ulong Pointer,
        MethodAnalysisContext Root,
        int Index,
        MemoryOperand Token);
    private sealed record Pending(Certificate[] Calls);

    /// <summary>
    /// The table is keyed weakly by method and holds at most one pending set per method.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Pending> Prepared = new();

    internal static void Prepare(MethodAnalysisContext method)
    {
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates)
            || method.ControlFlowGraph is not {} graph
            || method.AppContext.Binary is not PE { is32Bit: false }
            || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)
            return;
        var instructions = graph.Instructions;
        // The map keyed by instruction pointer lets each ISIL call find its native instruction
        // through Address.
        if (!instructions.Any(r => r.IsCall && r.Operands[0] is ulong)
            || X86Utils.Iterate(method).ToDictionary(n => n.IP) is not {} x86)
            return;
        // Only locals assigned exactly once are kept, so each token has a single defining
        // instruction.
        var defs = instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var calls = new List<Certificate>();
        foreach (var call in instructions)
        {
            // The native instruction at the call address must be a rel32 jmp to the same target,
            // which marks a jump thunk rather than an ordinary call.
            if (call.OpCode is not (OpCode.Call or OpCode.Tail)
                || call.NumericConversion.HasValue
                || call.WidthExtension.HasValue
                || call.Operands[0] is not ulong target
                || call.Operands.LastOrDefault() is not LocalVariable token
                || !x86.TryGetValue(call.Address, out var jump)
                || jump.Code != Iced.Intel.Code.Jmp_rel32_64
                || jump.NearBranchTarget != target
                || !NativeAggregateFactoryCaptureRecovery.TryRoot(
                    graph, defs, x86, call, token, method.AppContext.MetadataVersion,
                    out var root, out var index, slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot),
                    fromMethodTable: true)
                || root == null)
                continue;
            // These casts assume TryRoot accepted this load shape. Rebasing builds the nested
            // chain root, then holder, then rgctx.
            var rgctx = (MemoryOperand)defs[token].Operands[1];
            var holder = (MemoryOperand)defs[(LocalVariable)rgctx.Base!].Operands[1];
            holder.Base = root;
            rgctx.Base = holder;
            calls.Add(new(call, target, root, index, rgctx));
        }
        // Add throws on an existing key, so the old entry is removed first. An empty array is
        // stored even when no call qualifies.
        Prepared.Remove(method);
        Prepared.Add(method, new(calls.ToArray()));
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        if (!Prepared.TryGetValue(method, out var pending) || method.ControlFlowGraph is not {} graph)
            return false;
        // The entry is removed before use, so each preparation feeds at most one Run.
        Prepared.Remove(method);
        var instructions = graph.Instructions;
        var changed = false;
        foreach (var (call, pointer, root, index, rgctx) in pending.Calls)
        {
            if (!instructions.Contains(call)
                || call.OpCode is not (OpCode.Call or OpCode.Tail)
                || call.Operands[0] is not ulong target
                || target != pointer)
                continue;
            // A plain call's result local must not be read elsewhere, because the replacement
            // target returns void.
            if (call.OpCode == OpCode.Call
                && (call.Operands[1] is not LocalVariable discarded
                    || instructions.Any(r => !ReferenceEquals(r, call) && r.Sources.Any(o => Reads(o, discarded)))))
                continue;
            var operands = call.Operands.ToArray();
            operands[^1] = rgctx;
            var thunk = new Instruction(call.Index, call.OpCode, operands) { Address = call.Address };
            // The copied call plus a Return form a fragment, so resolution cannot touch the real
            // graph.
            var fragment = new ISILControlFlowGraph([thunk, new(call.Index + 1, OpCode.Return)]);
            if (!GenericContextMethodRecovery.RecoverNestedMethodEntries(
                    fragment, method.AppContext.MetadataVersion, false, _ => null, null, method,
                    address => method.AppContext.MethodsByAddress.TryGetValue(address, out var overloads)
                               ? overloads
                               : [],
                    null,
                    (owner, path) =>
                    {
                        // Only the recorded root and the one-step path [index] resolve, and every
                        // other lookup yields null.
                        return ReferenceEquals(owner, root)
                               && path.SequenceEqual([index])
                            ? Resolve(owner, path)
                            : null;
                    })
                || thunk.Operands[0] is not MethodAnalysisContext { IsVoid: true, IsStatic: false } thunkMethod
                || thunkMethod.DeclaringType is not { IsValueType: true }
                || thunkMethod.Parameters is not { Count: 2 } parameters
                || parameters.Any(p => p.ParameterType is not ByRefTypeAnalysisContext))
                continue;
            // Only the operands are swapped, so the original instruction keeps its index and
            // address.
            call.Operands = thunk.Operands;
            changed = true;
        }
        return changed;
    }

    private static MethodAnalysisContext? Resolve(MethodAnalysisContext root, IReadOnlyList<int> path)
    {
        return GenericContextMethodRecovery.ResolveNestedMethodEntry(root, path, Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD,
            (owner, slot) =>
            {
                // For a concrete generic method, RGCTX definitions are read from its base method.
                var method = (owner as ConcreteGenericMethodAnalysisContext)?.BaseMethodContext ?? owner;
                // The slot is mapped to a runtime definition index, then to a method, and any
                // failed step returns default.
                if (method.Definition?.RgctXs is not {} definitions
                    || GenericContextMethodRecovery.RuntimeDefinitionIndex(
                        definitions.Select(e => e.type).ToArray(), slot, root.AppContext.MetadataVersion) is not {} index
                    || GenericContextMethodRecovery.ResolveRGCTXDataMethod(method, index, true) is not
                        {} missing)
                    return default;
                return (Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD, null, missing);
            }) as MethodAnalysisContext;
    }

    /// <summary>
    /// Recurses through address-of and memory base or index operands to find the local.
    /// </summary>
    private static bool Reads(object? operand, LocalVariable local)
        => operand switch { LocalVariable l => ReferenceEquals(l, local), AddressOfOperand a => Reads(a.Value, local),
            FieldReference f => ReferenceEquals(f.Local, local),
            MemoryOperand m => Reads(m.Base, local) || Reads(m.Index, local), _ => false };
}
