/*
 * Folds delegate construction that native code has inlined after an object allocation into a
 * single NewDelegate instruction. The method-level entry only runs on 64-bit PE x86 binaries with
 * a known method-info layout. It passes native-level proofs to the graph-level routine as
 * callbacks. For each allocation, the routine obtains a binding and walks forward along the
 * binding's cleanup addresses and decoded branch decisions, collecting rows to remove. It then
 * proves the owner capture and that no outside code sees the allocated local or its copies.
 * Finally it turns the decided branches into jumps, removes the collected rows and rewrites the
 * allocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    private static bool RecoverInlineDelegateConstructors(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet ||
            !NativeBoundDelegateConstructorProof.KnownMethodInfoLayout(method.AppContext.MetadataVersion))
            return false;

        // Disassembles once, and only when a move check needs it. Addresses that decode to more
        // than one row are dropped, so each lookup is unambiguous.
        var nativeRows = new Lazy<Dictionary<ulong, Iced.Intel.Instruction>>(() =>
            Cpp2IL.Core.Utils.X86Utils.Disassemble(method)
                .GroupBy(row => row.IP)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.Single()));
        return RecoverInlineDelegateConstructors(
            method.ControlFlowGraph,
            (allocation, delegateType) =>
            {
                var binding = NativeBoundDelegateConstructorProof.ResolveInline(method, allocation, delegateType);
                // A binding whose target is not accessible from the analysed method counts as no
                // binding.
                return binding == null || !NativeDelegateAccess.Accessible(binding.Target, method) ? null : binding;
            },
            (row, index) =>
            {
                // The argument position is counted from the first argument operand, and the row
                // must carry exactly four arguments. The local has to sit in the Windows x64
                // register for that position. For a Call, index 3 gives argument 1, which must be
                // rdx. The direct callee must also be shown not to use that argument.
                var firstArgument = row.OpCode == OpCode.Call ? 2 : 1;
                var argument = index - firstArgument;
                var accepted = row.OpCode is OpCode.Call or OpCode.CallIndirect && argument is >= 0 and < 4 &&
                               row.Operands.Count == firstArgument + 4 &&
                               row.Operands[index] is LocalVariable possibleNull &&
                               possibleNull.Register.Name == new[] { "rcx", "rdx", "r8", "r9" }[argument] &&
                               WriteBarrierRecovery.TryGetDirectCallTarget(method, row, out var function) &&
                               (WriteBarrierRecovery.IncomingArgumentIsUnused(method, function, argument) ||
                                NativeDelegateUnusedCapture.Prove(method, function, argument));
                // Rejected captures are recorded in the layout probe when it is enabled.
                if (LayoutProbe.Enabled && !accepted)
                    LayoutProbe.RecordNote("inline-delegate-capture",
                        row.Address.ToString("X"), argument.ToString(), (row.Operands[index] as LocalVariable)?.Register.Name ?? "not-local");
                return accepted;
            },
            move =>
            {
                // A move only counts when its address maps to one native row, it has two operands,
                // its destination is a local, and the native row is a full pointer move into that
                // register.
                if (!nativeRows.Value.TryGetValue(move.Address, out var native) || move.Operands is not { Count: 2 } move_ops || move_ops[0] is not LocalVariable destination)
                    return false;
                return NativeDelegatePointerTransfers.FullPointerMove(native, destination.Register.Name, move_ops[1]);
            },
            (owner, allocation, register, definitions) => NativeDelegateCaptureTransport.Prove(method, owner, allocation, register, definitions));
    }

    internal static bool RecoverInlineDelegateConstructors(ISILControlFlowGraph graph,
        Func<Instruction, TypeAnalysisContext, NativeBoundDelegateConstructorProof.InlineBinding?> bind,
        Func<Instruction, int, bool>? unusedArgument = null,
        Func<Instruction, bool>? fullPointerMove = null,
        Func<LocalVariable, Instruction, Iced.Intel.Register, IReadOnlyDictionary<LocalVariable, Instruction>, bool>? ownerTransport = null)
    {
        if (graph.ExceptionalEntries.Count != 0)
            return false;
        var changedAny = false;
        // Iterates over a snapshot, because accepted rewrites remove instructions from the graph.
        foreach (var allocation in graph.Instructions.ToArray())
        {
            // Candidates are plain three-operand calls of an object-new helper, with an owner
            // local and a concrete delegate class.
            if (allocation == null || allocation.OpCode != OpCode.Call || allocation.NumericConversion != null || allocation.Operands is not { Count: 3 } allocation_operands ||
                allocation_operands[0] is not string function || allocation_operands[1] is not LocalVariable owner ||
                allocation_operands[2] is not TypeAnalysisContext delegateType || !IsObjectNewHelper(function) || !IsDelegateType(delegateType) || delegateType.IsAbstract || delegateType.IsInterface || delegateType.IsValueType)
                continue;

            var binding = bind(allocation, delegateType);
            // Null, virtual, constructor and generic targets are skipped, as are walks that do not
            // end after the allocation.
            if (binding?.Target == null || binding.Target.IsVirtual ||
                (binding.Target.Name is ".ctor" or ".cctor"))
                continue;
            var walk = binding.Walk;
            if (binding.Target.GenericParameters.Count != 0 || walk.End <= allocation.Address)
                continue;
            var entry = graph.FindBlockByInstruction(allocation);
            if (entry == null)
                continue;

            var removed = new HashSet<Instruction>();
            var blocks = new HashSet<Block>();
            var decisions = new Dictionary<Block, Block>();
            var previous = new Dictionary<Block, Block>();
            var current = entry;
            var offset = entry.Instructions.IndexOf(allocation) + 1;
            // The first instruction outside the cleanup set ends the walk. Moves and object or
            // delegate creations yield false. Any other instruction yields true only when it has
            // an external write, barrier, non-returning, exceptional or hard-anchored effect.
            bool Walk()
            {
                while (true)
                {
                    for (; offset < current.Instructions.Count; offset++)
                    {
                        var instruction = current.Instructions[offset];
                        if (!removed.Contains(instruction))
                        {
                            if (!walk.LocalCleanup.Contains(instruction.Address))
                                return instruction.OpCode == OpCode.Move || instruction.OpCode == OpCode.Newobj ||
                                       instruction.OpCode == OpCode.NewDelegate
                                    ? false
                                    : instruction.Effects.ExternalWrite != ExternalWriteCapability.None || instruction.Effects.Barrier ||
                                      instruction.Effects.NonReturning || instruction.Effects.Exceptional || instruction.Effects.HardAnchored;
                            removed.Add(instruction); blocks.Add(current);
                            continue;
                        }
                    }
                    // Reaching the binding's recorded exit block and offset completes the walk.
                    if (current == walk.Exit.Item1 && offset == walk.Exit.Item2)
                        return true;
                    // Otherwise the block must have one predecessor and end in a conditional jump
                    // with two successors. Exactly one decoded decision for that jump's address
                    // must pick a successor by its first address. The jump is collected, and each
                    // block can be decided only once.
                    if (current.Predecessors.Count != 1 || current.Instructions.Count == 0 || current.Instructions.Last().OpCode != OpCode.ConditionalJump || current.Instructions.Last().Operands is not { Count: 3 } last_ops || last_ops[2] is not Instruction target)
                        return false;
                    var successors = current.Successors.ToArray();
                    if (successors.Length != 2)
                        return false;
                    var decoded = walk.Decisions.Where(pair => pair.Key == current.Instructions.Last().Address && successors.Any(successor => successor.Instructions.Count > 0 && successor.Instructions[0].Address == pair.Value)).ToArray();
                    if (decoded.Length != 1 || decisions.ContainsKey(current))
                        return false;
                    var next = successors.First(successor => successor.Instructions.Count > 0 && successor.Instructions[0].Address == decoded[0].Value);
                    decisions.Add(current, next);
                    previous.Add(next, current);
                    removed.Add(current.Instructions.Last());
                    current = next;
                    offset = 0;
                }
            }
            if (!Walk() || removed.Count == 0)
            {
                ReportDelegateBlocker("collect:" + current.ID + ":" + string.Join(";", current.Instructions), allocation);
                continue;
            }

            // Static targets dispatch on 0; instance targets use the single proven owner copy.
            object dispatchField = 0;
            if (!binding.Target.IsStatic)
            {
                var ownerRegister = binding.OwnerRegister;
                // The owner must sit in a nonvolatile register of the Windows x64 convention,
                // since the walk spans calls.
                if (ownerRegister is not (Iced.Intel.Register.RBX or Iced.Intel.Register.RBP or Iced.Intel.Register.RSI or Iced.Intel.Register.RDI or
                    Iced.Intel.Register.R12 or Iced.Intel.Register.R13 or Iced.Intel.Register.R14 or Iced.Intel.Register.R15))
                {
                    ReportDelegateBlocker("owner-volatile", allocation);
                    continue;
                }
                // Locals with exactly one capturing row, keyed by the destination that
                // CaptureDestination reports.
                var owners = graph.Instructions
                    .Where(row => CaptureDestination(row) != null)
                    .GroupBy(row => CaptureDestination(row)!)
                    .Where(group => group.Count() == 1)
                    .ToDictionary(group => group.Key, group => group.Single());
                var ownerPhysical = Cpp2IL.Core.Utils.X86Utils.GetRegisterName(ownerRegister);
                var ownerMerges = removed
                    .Where(row => row is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } && row.Operands is [ISIL.FieldReference or MemoryOperand, LocalVariable])
                    .ToArray();
                var ownerCopies = ownerMerges
                    .Where(row => row is { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } && row.Operands is [ISIL.FieldReference or MemoryOperand, LocalVariable])
                    .Select(row => (LocalVariable)row.Operands![1]!)
                    .Distinct()
                    .ToArray();
                // The binding's owner-store count must equal the number of collected field or
                // memory stores from a local. All of them must store the same local, which must be
                // proven non-null and proven to be carried from the owner register.
                if (binding.OwnerStores is not { Count: > 0 } ownerProof || ownerProof.Count != ownerMerges.Length || ownerCopies.Length != 1 ||
                    !ProvenNonNullCapture(ownerCopies[0], allocation, graph, owners, fullPointerMove) ||
                    ownerTransport?.Invoke(ownerCopies[0], allocation, ownerRegister, owners) != true)
                {
                    ReportDelegateBlocker($"owner-not-proven:{ownerPhysical}:{string.Join(";", ownerCopies.Select(owner => owner.ToString()))}", allocation);
                    continue;
                }
                dispatchField = ownerCopies[0];
            }
            if (!NativeBoundDelegateConstructorProof.OwnerObligationsMatch(walk, !binding.Target.IsStatic, binding.OwnerRegister))
            {
                ReportDelegateBlocker("owner-obligation", allocation);
                continue;
            }
            if (!CompatibleDelegateTarget(delegateType, dispatchField, binding.Target))
            {
                ReportDelegateBlocker("signature", allocation);
                continue;
            }

            // Reachability from the entry follows only the chosen successor of each decided block,
            // so branches that were not taken drop out.
            var reachable = new HashSet<Block>();
            var reachableStack = new Stack<Block>();
            reachableStack.Push(graph.EntryBlock);
            while (reachableStack.Count != 0)
            {
                var current_block = reachableStack.Pop();
                if (!reachable.Add(current_block))
                    continue;
                if (decisions.TryGetValue(current_block, out var decided))
                {
                    reachableStack.Push(decided);
                    continue;
                }
                foreach (var successor in current_block.Successors)
                    reachableStack.Push(successor);
            }
            // A collected block left unreachable must not be the explicit jump target of a
            // reachable predecessor under the conditions below; such an entry blocks the rewrite.
            if (blocks.Where(current => !reachable.Contains(current)).ToArray().Any(current => current.Predecessors.Any(predecessor => reachable.Contains(predecessor) &&
                    predecessor.Successors.Contains(current) && predecessor.Instructions.Count != 0 && predecessor.Instructions.Last().Operands is { } predecessor_operands && predecessor_operands[^1] is Instruction target &&
                    target.Address == current.Instructions.First().Address && (!decisions.TryGetValue(predecessor, out var decided) || decided != current &&
                        !previous.TryGetValue(current, out var chosen_previous) && (!chosen_previous.Instructions.Any() || !current.Instructions.Any() ||
                            DispatchEntryDominates(chosen_previous.Instructions.First().Address, current.Instructions.First().Address))))))
            {
                ReportDelegateBlocker("foreign-entry", allocation);
                continue;
            }

            // Grows to a fixed point through collected receiver-copy moves from an alias into a
            // singly defined local that proves to be a full pointer move. For example, owner to r1
            // to r2 adds r1 in one pass and r2 in the next.
            var aliases = new HashSet<LocalVariable> { owner };
            var receiverCopies = new HashSet<Instruction>();
            var copyCounts = graph.Instructions
                .Where(row => CaptureDestination(row) != null)
                .GroupBy(row => CaptureDestination(row)!)
                .ToDictionary(group => group.Key, group => group.Count());
            var phiChanged = true;
            while (phiChanged)
            {
                phiChanged = false;
                foreach (var row in removed)
                {
                    if (row is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null } ||
                        row.Operands is not [LocalVariable destination, LocalVariable source] || !aliases.Contains(source))
                        continue;
                    if (!walk.ReceiverCopies.Contains(row.Address) || copyCounts.GetValueOrDefault(destination) != 1 || fullPointerMove?.Invoke(row) != true)
                        continue;
                    receiverCopies.Add(row);
                    phiChanged |= aliases.Add(destination);
                }
            }

            // Receiver copies stay in the graph, because their locals will carry the delegate.
            removed.ExceptWith(receiverCopies);
            // Any other reachable row that writes an alias blocks the rewrite. The exception is a
            // Call without numeric conversion whose operands are not a lone GC.WriteBarrier
            // string.
            var outside = reachable.SelectMany(block => block.Instructions).Where(instruction => !receiverCopies.Contains(instruction) && instruction.Destination is LocalVariable outputOwner && aliases.Contains(outputOwner) &&
                (instruction.OpCode != OpCode.Call || instruction.NumericConversion != null || instruction.Operands is { Count: 1 } argument && argument[0] is "GC.WriteBarrier")).ToArray();
            if (outside.Length != 0)
            {
                ReportDelegateBlocker("reachable-reference", allocation);
                continue;
            }
            // Locals written by collected rows, given to the global proof as scratch values.
            var scratch = removed.Select(row => row.Destination).OfType<LocalVariable>().ToHashSet();
            var deadAliases = new HashSet<Instruction>();
            var unused = new HashSet<(Instruction, int)>();
            // Stores, loads and moves into memory count as rows that may fault.
            bool faults(Instruction row)
            {
                if (row.OpCode == OpCode.Store)
                    return true;
                return row.OpCode == OpCode.Load || row.OpCode == OpCode.Move && row.Destination is MemoryOperand;
            }
            // The proof may add rows to deadAliases and phi operand positions to unused; both are
            // applied only after every later check passes.
            if (!NativeBoundDelegateConstructorProof.Prove(graph, entry, offset, allocation, aliases, removed,
                decisions, previous, unusedArgument, scratch, unused, faults, deadAliases))
            {
                ReportDelegateBlocker("global-proof", allocation);
                continue;
            }
            bool dead(Instruction row)
            {
                if (removed.Contains(row))
                    return false;
                if (deadAliases.Contains(row))
                    return false;
                if (!row.Uses.Any())
                    return false;
                if (row.Destination is not LocalVariable produced)
                    return true;
                return produced.Uses.Any(use => use != row && (!use.Uses.Any() || !use.Uses.All(next => next.Uses.Any() && next.Uses.All(next_use => next_use == use))));
            }
            if (removed.Any(dead))
            {
                ReportDelegateBlocker("synthetic-effect", allocation);
                continue;
            }
            // The native entry proof runs last, after every graph-level check has passed.
            if (binding.EntryProof?.Invoke() != true)
            {
                ReportDelegateBlocker("native-entry", allocation);
                continue;
            }

            // Each decided conditional jump becomes an unconditional jump, stays out of the
            // removal set, and leaves the chosen block as the only successor.
            foreach (var decision in decisions)
            {
                var jump = decision.Key.Instructions.Last();
                jump.OpCode = OpCode.Jump;
                jump.Operands = [decision.Value];
                removed.Remove(jump);
                foreach (var predecessor in decision.Key.Successors)
                    predecessor.Predecessors.Remove(decision.Key);
                decision.Key.Successors.Clear();
                decision.Key.Successors.Add(decision.Value);
                if (!decision.Value.Predecessors.Contains(decision.Key))
                    decision.Value.Predecessors.Add(decision.Key);
            }
            // Collected rows and dead alias rows are removed, and phi operands that the proof
            // found unused are set to 0.
            foreach (var row in removed)
                RemoveInstruction(row);
            foreach (var row in deadAliases)
                RemoveInstruction(row);
            foreach (var (phi, operand) in unused)
                phi.Operands![operand] = 0;

            // NewDelegate operand layout: owner local, delegate type, dispatch receiver (0 when
            // static) and target method.
            allocation.OpCode = OpCode.NewDelegate;
            allocation.Operands = [owner, delegateType, dispatchField, binding.Target];
            foreach (var local in aliases)
                local.Type = delegateType;
            // Block types are recomputed for every touched block, and blocks cut off by the
            // decisions are dropped.
            foreach (var block in blocks)
                block.CalculateBlockType();
            graph.RemoveUnreachableBlocks();
            changedAny = true;
            ReportDelegateBlocker("accepted", allocation);
        }
        return changedAny;
    }

    /// <summary>
    /// Newobj writes its first operand; other rows write their Destination.
    /// </summary>
    internal static LocalVariable? CaptureDestination(Instruction row) => row.OpCode == OpCode.Newobj
        ? row.Operands.FirstOrDefault() as LocalVariable
        : row.Destination as LocalVariable;
}
