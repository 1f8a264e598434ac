/*
 * Folds phi joins in the ISIL control-flow graph of a method on a generic type into plain moves
 * when every incoming value leads back to the same single-definition local. Tracing passes through
 * register copies, already-folded phis and calls whose target is judged to return its first
 * argument. The graph overload does the work and the method overloads supply defaults;
 * `ResolvedClassOwners` runs it in a record-only mode and reports the generic instance type each
 * joined local resolves to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

internal static class GenericInitializerClassAliases
{
    internal static bool Run(MethodAnalysisContext method,
        Func<ulong, bool>? returnsArgument = null, Func<Instruction, bool>? pointerCopy = null)
    {
        // Only static methods on a declaring type with generic parameters qualify, and only if the
        // method is a `.cctor` or passes `IsOwnReferenceResult`; anything else returns false
        // without touching the graph.
        if (!method.IsStatic || method.Name != ".cctor" && !OwnGenericStaticReferenceAccessRecovery.IsOwnReferenceResult(method) || !(method.DeclaringType?.GenericParameters.Count > 0))
            return false;

        return Run(method.ControlFlowGraph, returnsArgument ??
            (address => !method.AppContext.MethodsByAddress.ContainsKey(address)
                        && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, address)),
            pointerCopy ?? PointerCopies(method));
    }

    private static Func<Instruction, bool> PointerCopies(MethodAnalysisContext method)
    {
        // Register copies are read from the raw x86-64 bytes; on 32-bit binaries or other
        // instruction sets no move is treated as a copy.
        if (method.AppContext.Binary.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet)
            return _ => false;

        var copies = X86Utils.Disassemble(method.RawBytes, method.UnderlyingPointer).Where(IsPointerCopy).Select(i => i.IP).ToHashSet();
        // Matching relies on each ISIL instruction's `Address` equalling the disassembled
        // instruction pointer of its native source.
        return row => copies.Contains(row.Address);
    }

    internal static bool RunResolvedClassEntries(MethodAnalysisContext method,
        Func<ulong, bool>? returnsArgument = null, Func<Instruction, bool>? pointerCopy = null)
    {
        if (method.AppContext.Binary.is32Bit)
            return false;

        return Run(method.ControlFlowGraph, returnsArgument ??
            (address => !method.AppContext.MethodsByAddress.ContainsKey(address)
                        && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, address)),
            pointerCopy ?? PointerCopies(method), knownClassOnly: true);
    }

    internal static IReadOnlyDictionary<LocalVariable, GenericInstanceTypeAnalysisContext> ResolvedClassOwners(
        MethodAnalysisContext method, Func<ulong, bool>? returnsArgument = null, Func<Instruction, bool>? pointerCopy = null)
    {
        var provenRoots = new Dictionary<LocalVariable, LocalVariable>();
        // `provenRoots` stays empty on 32-bit binaries, so the result is then empty.
        if (!method.AppContext.Binary.is32Bit)
            Run(method.ControlFlowGraph, returnsArgument ??
                (address => !method.AppContext.MethodsByAddress.ContainsKey(address)
                            && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, address)),
                pointerCopy ?? PointerCopies(method), knownClassOnly: true, provenRoots: provenRoots);

        var definitions = method.ControlFlowGraph.Instructions.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!).Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // Each recorded root has a single definition, because `Trace` only returns locals found in
        // that map; entries are kept when that definition's second operand is a generic instance
        // type.
        return provenRoots.Where(pair => definitions[pair.Value].Operands is { Count: 2 }
                                         && definitions[pair.Value].Operands[1] is GenericInstanceTypeAnalysisContext)
            .ToDictionary(pair => pair.Key, pair => (GenericInstanceTypeAnalysisContext)definitions[pair.Value].Operands[1]);
    }

    internal static bool IsPointerCopy(Iced.Intel.Instruction instruction)
    {
        // Matches 64-bit `mov` only when both operands are registers, so loads and stores through
        // memory are excluded.
        return instruction.Code is Iced.Intel.Code.Mov_rm64_r64 or Iced.Intel.Code.Mov_r64_rm64
            && instruction.Op0Kind == Iced.Intel.OpKind.Register && instruction.Op1Kind == Iced.Intel.OpKind.Register;
    }

    internal static bool Run(Cpp2IL.Core.Graphs.ISILControlFlowGraph graph, Func<ulong, bool> returnsArgument, Func<Instruction, bool> pointerCopy, bool knownClassOnly = false, Dictionary<LocalVariable, LocalVariable>? provenRoots = null)
    {
        // Only locals assigned exactly once are traceable; a local written twice has no entry and
        // stops the trace.
        var definitions = graph.Instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        bool anyFolded = false;
        var folded = new HashSet<Instruction>();
        foreach (Block block in graph.Blocks)
        {
            // The phis are copied to an array because folding rewrites instructions in this block
            // during the loop.
            foreach (Instruction phi in block.Instructions.Where(i => i.OpCode == OpCode.Phi).ToArray())
            {
                // A phi needs a destination plus at least two inputs, one per predecessor, and its
                // predecessors must be exactly the block's predecessors.
                if (phi.Operands.Count < 3 || phi.Destination is not LocalVariable || phi.PhiPredecessors is not { } predecessors
                    || predecessors.Count != phi.Operands.Count - 1 || !predecessors.ToHashSet().SetEquals(block.Predecessors))
                    continue;

                LocalVariable? root = null;
                bool helper = false;
                bool terminates = true;
                for (var i = 1; i < phi.Operands.Count; i++)
                {
                    // Each input starts with a fresh `seen` set, but `helper` is shared, so one
                    // input passing through a helper call is enough.
                    LocalVariable? alias = Trace(phi.Operands[i], [], ref helper, predecessors[i - 1]);
                    if (alias == null || root != null && root != alias)
                    {
                        terminates = false;
                        break;
                    }

                    root = alias;
                }
                if (!terminates || root == null)
                    continue;

                // Joins that reach a common root only through copies are left alone; a helper call
                // must appear on some path.
                if (!helper)
                    continue;
                var definitionBlock = graph.FindBlockByInstruction(definitions[root]);
                // The root must be defined in a different block that dominates the phi's block.
                if (definitionBlock == null || definitionBlock == block || !dominators.Dominates(definitionBlock, block))
                    continue;
                if (provenRoots != null)
                {
                    // With `provenRoots` the graph is not changed; the mapping is recorded and
                    // later traces can follow it.
                    provenRoots[(LocalVariable)phi.Destination!] = root;
                    anyFolded = true;
                    continue;
                }
                if (knownClassOnly && HasIncompatibleStorageEvidence((LocalVariable)phi.Destination!, graph))
                    continue;

                // Example: `v5 = phi(v3, v4)` where `v4` is a helper call on `v3` and `v3` loads
                // an 8-byte field; both inputs trace to `v3`, so the phi becomes `v5 = move v3`.
                phi.OpCode = OpCode.Move;
                phi.Operands = [phi.Operands[0], root];
                phi.PhiPredecessors = null;
                // Marking the fold lets later phis in this pass trace through the new move as if
                // it were a copy.
                folded.Add(phi);
                anyFolded = true;
            }
        }

        LocalVariable? Trace(object operand, HashSet<LocalVariable> seen, ref bool helper, Block useBlock, Instruction? use = null)
        {
            // `seen` stops cycles through phis and copies.
            if (operand is not LocalVariable local || !seen.Add(local) || !definitions.TryGetValue(local, out var definition))
                return null;

            var definitionBlock = graph.FindBlockByInstruction(definition);
            // In record-only mode each definition must also reach its use: its block must dominate
            // the use block and, within one block, come before the use.
            if (provenRoots != null
                && (definitionBlock == null || !dominators.Dominates(definitionBlock, useBlock)
                    || definitionBlock == useBlock && use != null && definitionBlock.Instructions.IndexOf(definition) >= definitionBlock.Instructions.IndexOf(use)))
                return null;

            if (provenRoots != null && provenRoots.TryGetValue(local, out var providedRoot))
            {
                helper = true;
                return Trace(providedRoot, seen, ref helper, definitionBlock!, definition);
            }

            if (definition.OpCode == OpCode.Move && !definition.NumericConversion.HasValue && !definition.WidthExtension.HasValue
                && definition.Operands is { Count: 2 } move && move.Last() is LocalVariable alias)
                return folded.Contains(definition) || pointerCopy(definition)
                    ? Trace(alias, seen, ref helper, definitionBlock!, definition)
                    : null;

            // The third operand is taken as the value the helper returns unchanged.
            if (definition.OpCode == OpCode.Call && definition.Operands is { Count: >= 3 } call && call[0] is ulong target && call[2] is LocalVariable receiver && returnsArgument(target))
            {
                helper = true;
                return Trace(receiver, seen, ref helper, definitionBlock!, definition);
            }

            // A root is a conversion-free move from either a generic instance type (known-class
            // mode) or an 8-byte memory read with no index register.
            bool compatibleMove = definition.OpCode == OpCode.Move && !definition.NumericConversion.HasValue
                && !definition.WidthExtension.HasValue && definition.Operands is { Count: 2 } operands
                && (knownClassOnly ? operands.Last() is GenericInstanceTypeAnalysisContext
                                    : operands.Last() is MemoryOperand { ValueSize: 8, Index: null, Scale: 0 });
            return compatibleMove ? local : null;
        }

        static bool HasIncompatibleStorageEvidence(LocalVariable joined, Cpp2IL.Core.Graphs.ISILControlFlowGraph graph)
        {
            // Collects every local reached from `joined` through plain local-to-local moves,
            // repeating until no new alias appears.
            var aliases = new HashSet<LocalVariable> { joined };
            bool changed;
            do
            {
                changed = false;
                foreach (var row in graph.Instructions)
                {
                    if (row.OpCode != OpCode.Move || row.CarriesASpellableConversion)
                        continue;
                    if (row.Operands is { Count: 2 } move && move[0] is LocalVariable destination && move[1] is LocalVariable source)
                        changed |= aliases.Contains(source) && aliases.Add(destination);
                }
            } while (changed);
            // Any memory access based on one of these aliases with a size other than 8 bytes
            // counts as evidence against folding.
            return graph.Instructions.SelectMany(row => row.Operands).OfType<MemoryOperand>().Any(memory => memory.Base is LocalVariable baseLocal && aliases.Contains(baseLocal) && memory.ValueSize != 8);
        }
        return anyFolded;
    }
}
