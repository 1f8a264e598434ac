/*
 * Assigns the byte or UInt16 type to untyped locals that form a narrow counter, taking one
 * candidate narrow add at a time. For each candidate, Proves walks single definitions backwards
 * through +1 narrow adds and PHIs and collects the chain into members. It uses the shared
 * definitions map and dominator info to require that each source is defined before its use, while
 * hasZero and hasPhi record what the walk met. Types are written only when the walk succeeds, a
 * zero seed and a PHI were found, and PhiUsesDoNotChangeWidth accepts every other use of the
 * members; the count of newly typed locals is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Gives a byte or word type to untyped counters that start at zero, are joined by a PHI and are incremented by one through narrow additions, provided that every use of the counter keeps its narrow width.
/// </summary>
internal static class NarrowCounterRecovery
{
    internal static int Run(MethodAnalysisContext method)
        => Run(method.ControlFlowGraph, method.AppContext.SystemTypes.SystemByteType, method.AppContext.SystemTypes.SystemUInt16Type);

    internal static int Run(ISILControlFlowGraph graph, TypeAnalysisContext byteType, TypeAnalysisContext wordType)
    {
        var rows = graph.Instructions;
        // Cheap exit: without any 1- or 2-byte add there can be no candidate, so the maps below
        // are never built.
        if (!rows.Any(i => i.OpCode == OpCode.Add && i.NarrowArithmeticBytes is 1 or 2))
            return 0;

        // Maps each local to every instruction that writes it, with its block and index; Proves
        // accepts only locals with exactly one entry, so a local written twice is never typed.
        var definitions = new Dictionary<LocalVariable, List<(Instruction Instruction, Block Block, int Position)>>();
        foreach (var block in graph.Blocks)
            for (var position = 0; position < block.Instructions.Count; position++)
                if (block.Instructions[position].Destination is LocalVariable destination)
                {
                    if (!definitions.TryGetValue(destination, out var entries))
                        definitions[destination] = entries = [];

                    entries.Add((block.Instructions[position], block, position));
                }

        var dominance = DominatorInfo.ForDominanceQueries(graph);
        var recovered = 0;
        foreach (var candidate in rows)
        {
            // Only an untyped local written by a narrow add starts a chain; locals that already
            // have a type are left alone.
            if (candidate.OpCode != OpCode.Add || candidate.NarrowArithmeticBytes is not (1 or 2) || candidate.Destination is not LocalVariable start || start.Type is not null)
                continue;
            // A 1-byte add gives byte and a 2-byte add gives UInt16.
            var width = candidate.NarrowArithmeticBytes == 1 ? byteType : wordType;
            // members, hasZero and hasPhi start fresh for each candidate and are captured by the
            // local functions below.
            var members = new HashSet<LocalVariable>();
            var hasZero = false;
            var hasPhi = false;
            if (Proves(start) && hasZero && hasPhi && PhiUsesDoNotChangeWidth())
                foreach (var member in members)
                    if (member.Type is null)
                    {
                        member.Type = width;
                        recovered++;
                    }

            bool Proves(LocalVariable local)
            {
                // A local that is this, already typed, or has zero or several definitions breaks
                // the chain.
                if (local.IsThis || local.Type is not null || !definitions.TryGetValue(local, out var defs) || defs.Count != 1)
                    return false;
                // Returning true for a local already in members lets the walk close a loop, since
                // the PHI's back edge leads to the add that led to the PHI.
                if (!members.Add(local))
                    return true;
                // Caps the chain at 32 locals, so a longer run is rejected rather than walked.
                if (members.Count > 32)
                    return false;

                var (instruction, block, position) = defs[0];
                // A conversion, width extension or floating-point definition would change what the
                // value holds, so it cannot be part of the counter.
                if (instruction.NumericConversion.HasValue || instruction.WidthExtension.HasValue || instruction.FloatingDomain is not null)
                    return false;
                // Accepts source + 1 at the same width as the candidate, ignoring operand 0, and
                // requires the source to be defined before this add.
                if (instruction.OpCode == OpCode.Add &&
                    instruction.NarrowArithmeticBytes == candidate.NarrowArithmeticBytes &&
                    instruction.Operands is [_, LocalVariable source, 1])
                    return Dominated(source, block, position);
                // Accepts a PHI only when its incoming list matches the block's predecessors as a
                // multiset, duplicates counted, so each incoming value belongs to a real edge.
                if (instruction.OpCode == OpCode.Phi &&
                    instruction.PhiPredecessors is { Count: > 0 } predecessors &&
                    instruction.Operands.Count == predecessors.Count + 1 &&
                    predecessors.Count == block.Predecessors.Count &&
                    !predecessors.GroupBy(p => p).Any(g => block.Predecessors.Count(p => p == g.Key) != g.Count()))
                {
                    hasPhi = true;
                    for (var i = 0; i < predecessors.Count; i++)
                    {
                        // Operand 0 is skipped, so operand i+1 is the value arriving from
                        // predecessors[i].
                        var operand = instruction.Operands[i + 1];
                        // A zero literal of int, long, uint or ulong is the seed; any other
                        // literal rejects the chain.
                        if (operand is int zero && zero == 0 || operand is long zeroLong && zeroLong == 0 || operand is uint zeroUnsigned && zeroUnsigned == 0 || operand is ulong zeroUnsignedLong && zeroUnsignedLong == 0)
                        {
                            hasZero = true;
                            continue;
                        }
                        // int.MaxValue as the position means a definition anywhere inside the
                        // predecessor block counts as earlier.
                        if (operand is not LocalVariable sourceOperand || !Dominated(sourceOperand, predecessors[i], int.MaxValue))
                            return false;
                    }
                    return true;
                }
                return false;
            }

            // Recurses into Proves first, so the source joins members, then requires an earlier
            // index in the same block or a dominating block. Example: with v1 = phi(0, v2) in the
            // loop header and v2 = add.byte v1, 1 in the body, Proves(v2) reaches Dominated(v1);
            // Proves(v1) sees the zero and reaches Dominated(v2, body, MaxValue), where v2 is
            // already a member. The header dominates the body, so both become byte.
            bool Dominated(LocalVariable source, Block block, int position)
            {
                if (!Proves(source))
                    return false;
                var def = definitions[source][0];
                return def.Block == block ? def.Position < position : dominance.Dominates(def.Block, block);
            }

            // True when the operand is a member local, or reaches one through an address-of, a
            // field's local, or a memory base or index.
            bool ReferencesMember(object? operand) => operand is LocalVariable local && members.Contains(local) ||
                                                      operand is AddressOfOperand address && ReferencesMember(address.Value) ||
                                                      operand is FieldReference field && field.Local is { } fieldLocal && members.Contains(fieldLocal) ||
                                                      operand is MemoryOperand memory && (ReferencesMember(memory.Base) || ReferencesMember(memory.Index));

            bool PhiUsesDoNotChangeWidth()
            {
                // Scans every instruction of the graph, not just the chain, for operands that
                // mention a member.
                foreach (var instruction in rows)
                    for (var operand = 0; operand < instruction.Operands.Count; operand++)
                    {
                        var value = instruction.Operands[operand];
                        if (value is LocalVariable localUse && members.Contains(localUse))
                        {
                            // Uses inside the chain itself are not checked: an instruction writing
                            // the same local, or a PHI writing a member.
                            if (instruction.Destination == localUse || instruction.OpCode == OpCode.Phi && instruction.Destination is LocalVariable destination && members.Contains(destination))
                                continue;
                            if (instruction.FloatingDomain is not null || instruction.NumericConversion.HasValue)
                                return false;
                            // Outside the chain a member may only be added or used in one of the
                            // four ordered comparisons.
                            if (instruction.OpCode is not (OpCode.Add or OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual))
                                return false;
                            // Operands after the first that are typed locals must be U1, U2, I4 or
                            // U4; untyped locals and literals pass.
                            foreach (var other in instruction.Operands.Skip(1))
                                if (other is LocalVariable otherLocal && otherLocal.Type is { Type: Il2CppTypeEnum type } otherType &&
                                    type is not (Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4))
                                    return false;
                            continue;
                        }
                        // Taking a member's address, or reaching it through a field's local or a
                        // memory base, rejects the whole chain.
                        if (value is AddressOfOperand address && ReferencesMember(address.Value))
                            return false;
                        if (value is FieldReference { Local: { } local } && members.Contains(local) ||
                            value is MemoryOperand { Base: LocalVariable memoryLocal } && members.Contains(memoryLocal))
                            return false;
                    }
                return true;
            }
        }
        return recovered;
    }
}
