using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class DeadCodeEliminator
{
    private const int FieldStoreSearchLimit = 256;

    /// <summary>
    /// Strips all removable instructions which do not contribute to a stateful result. Anything that
    /// has to stay alive for another reason - a non-removable instruction, or a recovery root - is
    /// used as a root.
    /// </summary>
    public static void Run(MethodAnalysisContext method)
    {
        Run(method.ControlFlowGraph);
    }

    /// <summary>
    /// As above, but the given <paramref name="sparedFrameStores"/> are kept alive as extra roots.
    /// </summary>
    public static void Run(MethodAnalysisContext method, List<Instruction> sparedFrameStores)
    {
        Run(method.ControlFlowGraph, sparedFrameStores);
    }

    public static void Run(ISILControlFlowGraph cfg)
    {
        Run(cfg, null);
    }

    /// <summary>
    /// Eliminates dead code while sparing the frame stores which are not otherwise live. Those are
    /// reported in <paramref name="sparedFrameStores"/>, and every instruction kept alive only by
    /// them is reported in <paramref name="keptForSparedStores"/>.
    /// </summary>
    public static void RunSparingFrameStores(MethodAnalysisContext method, IReadOnlyList<Instruction> frameStores, List<Instruction> sparedFrameStores, List<Instruction> keptForSparedStores)
    {
        var cfg = method.ControlFlowGraph;
        var definitions = BuildDefinitionMap(cfg);

        var withoutCandidates = MarkLive(cfg, definitions, new List<Instruction>());
        foreach (var store in frameStores)
        {
            if (!withoutCandidates.Contains(store))
                sparedFrameStores.Add(store);
        }

        var withCandidates = MarkLive(cfg, definitions, sparedFrameStores);
        foreach (var kept in withCandidates)
        {
            if (!withoutCandidates.Contains(kept) && !sparedFrameStores.Contains(kept))
                keptForSparedStores.Add(kept);
        }

        if (LiftSurvivalCensus.Enabled)
        {
            LiftSurvivalCensus.RecordFrameStoreElimination(method, cfg, definitions, withCandidates);
        }

        Eliminate(cfg, definitions, withCandidates);
    }

    /// <summary>
    /// Turns the spared frame stores which nobody claimed back into dead code, along with the
    /// instructions which were kept alive only for them.
    /// </summary>
    public static void RemoveUnclaimed(ISILControlFlowGraph cfg, List<Instruction> sparedFrameStores, ICollection<Instruction> claimed, List<Instruction> keptForSparedStores, List<Instruction> remainingRoots = null)
    {
        //A spare which is itself one of `remainingRoots` stays.
        var remaining = remainingRoots == null ? null : new HashSet<Instruction>(remainingRoots);
        foreach (var spared in sparedFrameStores)
        {
            if (claimed.Contains(spared) || remaining?.Contains(spared) == true || cfg.IsRecoveryRoot(spared))
                continue;

            spared.OpCode = OpCode.Nop;
            spared.Operands = new List<object>();
        }

        //A store kept only to feed a spared store is dead too once nothing else still reaches it.
        if (keptForSparedStores.Count == 0)
            return;

        var definitions = BuildDefinitionMap(cfg);
        var roots = remainingRoots ?? new List<Instruction>();
        var notRoots = new HashSet<Instruction>(keptForSparedStores);
        var stillLive = MarkLive(cfg, definitions, roots, notRoots);
        foreach (var store in keptForSparedStores)
        {
            if (!stillLive.Contains(store))
            {
                store.OpCode = OpCode.Nop;
                store.Operands = new List<object>();
            }
        }
    }

    private static void Run(ISILControlFlowGraph cfg, List<Instruction> sparedFrameStores)
    {
        var definitions = BuildDefinitionMap(cfg);
        Eliminate(cfg, definitions, MarkLive(cfg, definitions, sparedFrameStores ?? new List<Instruction>()));
    }

    /// <summary>
    /// Removes every removable instruction the marking did not reach.
    /// </summary>
    private static void Eliminate(ISILControlFlowGraph cfg, Dictionary<LocalVariable, Instruction> definitions, HashSet<Instruction> live)
    {
        foreach (var definition in definitions.Values)
        {
            if (IsRemovable(definition.OpCode) && !live.Contains(definition))
            {
                definition.OpCode = OpCode.Nop;
                definition.Operands = new List<object>();
            }
        }
    }

    /// <summary>
    /// Maps each local to the instruction which defines it.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildDefinitionMap(ISILControlFlowGraph cfg)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();

        //Just the last definition of each local.
        foreach (var block in cfg.Blocks)
        foreach (var instruction in block.Instructions)
        {
            if (instruction.Destination is LocalVariable local)
                definitions[local] = instruction;
        }

        return definitions;
    }

    /// <summary>
    /// The instructions which are observably live: every instruction which is not removable or does
    /// not write a local, plus the recovery roots, plus the definition of every local which one of
    /// those reads, transitively. <paramref name="extraRoots"/> are used the same way, and
    /// <paramref name="notRoots"/> are not used as roots on their own.
    /// </summary>
    private static HashSet<Instruction> MarkLive(ISILControlFlowGraph cfg, Dictionary<LocalVariable, Instruction> definitions, List<Instruction> extraRoots, HashSet<Instruction> notRoots = null)
    {
        var live = new HashSet<Instruction>();
        var queue = new Queue<Instruction>(extraRoots);

        foreach (var root in cfg.RecoveryRoots)
            queue.Enqueue(root);

        foreach (var block in cfg.Blocks)
        {
            foreach (var instruction in block.Instructions)
            {
                if (!IsRemovable(instruction.OpCode) || !(instruction.Destination is LocalVariable))
                {
                    if (notRoots?.Contains(instruction) != true)
                        queue.Enqueue(instruction);
                }
            }
        }

        var scratch = new List<LocalVariable>();
        while (queue.Count > 0)
        {
            var instruction = queue.Dequeue();
            if (!live.Add(instruction))
                continue;

            CollectUsedLocals(instruction, scratch);

            foreach (var local in scratch)
            {
                if (definitions.TryGetValue(local, out var definition))
                    queue.Enqueue(definition);
            }
        }

        return live;
    }

    /// <summary>
    /// Removes instructions whose result is thrown away and whose own operation is a pure
    /// computation. Everything else is kept - so the result is still the exact instruction stream,
    /// just with the obviously redundant parts turned into <see cref="OpCode.Nop"/>.
    /// </summary>
    public static void RemoveDeadStores(ISILControlFlowGraph cfg)
    {
        EmptyTypeTestBranchRecovery.Run(cfg);

        var instructions = cfg.Instructions;

        var used = new HashSet<LocalVariable>();
        var scratch = new List<LocalVariable>();

        var changed = true;
        while (changed)
        {
            changed = false;

            used.Clear();
            foreach (var instruction in instructions)
            {
                CollectUsedLocals(instruction, scratch);
                foreach (var local in scratch)
                    used.Add(local);
            }

            foreach (var instruction in instructions)
            {
                if (!IsRemovable(instruction.OpCode))
                    continue;

                if (instruction.Destination is not LocalVariable destination)
                    continue;

                if (used.Contains(destination))
                    continue;

                if (cfg.IsRecoveryRoot(instruction))
                    continue;

                instruction.OpCode = OpCode.Nop;
                instruction.Operands = new List<object>();
                changed = true;
            }

            //Field stores into locals are killable when every path overwrites the same field of the
            //same local before anything reads it, and no copy of the local's address exists. Removal
            //cascades into the next iteration.
            changed |= RemoveDeadFieldStores(cfg, instructions);

            changed |= StaticComponentGetterRecovery.RemoveUnused(cfg, instructions);

            changed |= DuplicateTypeTestRecovery.RemoveUnused(cfg, instructions);
        }
    }

    private static bool RemoveDeadFieldStores(ISILControlFlowGraph cfg, List<Instruction> instructions)
    {
        var anyFieldStore = false;
        foreach (var block in cfg.Blocks)
        {
            foreach (var instruction in block.Instructions)
            {
                if (instruction.Destination is FieldReference)
                {
                    anyFieldStore = true;
                    break;
                }
            }

            if (anyFieldStore)
                break;
        }

        if (!anyFieldStore)
            return false;

        var exposed = FindAddressExposedLocals(instructions);

        //The receiver and every local holding a reference or pointer count as exposed.
        foreach (var local in instructions.SelectMany(i => i.Operands.SelectMany(UsedLocals)))
        {
            if (local.IsThis || local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
                exposed.Add(local);
        }

        //...and transitively: a pointer store whose value is an exposed local exposes its target too.
        var changedExposure = true;
        while (changedExposure)
        {
            changedExposure = false;

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode == OpCode.StoreFromPointer || instruction.OpCode == OpCode.StoreValueToPointer)
                {
                    var target = instruction.Destination as LocalVariable;
                    if (target != null && instruction.Operands.Skip(1).OfType<LocalVariable>().Any(exposed.Contains))
                        changedExposure |= exposed.Add(target);
                }
            }
        }

        var killables = new List<(Instruction Instruction, LocalVariable Local, string Path, Block Block, int Index)>();

        foreach (var block in cfg.Blocks)
        {
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                if (TryGetKillableFieldStore(block.Instructions[i], exposed, out var local, out var path))
                    killables.Add((block.Instructions[i], local, path, block, i));
            }
        }

        var anyRemoved = false;
        foreach (var (instruction, local, path, block, index) in killables)
        {
            if (instruction.OpCode == OpCode.Nop)
                continue;

            if (cfg.IsRecoveryRoot(instruction))
                continue;

            if (!IsKilledBeforeAnyRead(block, index, local, path))
                continue;

            instruction.OpCode = OpCode.Nop;
            instruction.Operands = new List<object>();
            anyRemoved = true;
        }

        return anyRemoved;
    }

    /// <summary>
    /// Walks forward from a store: every path must overwrite the same field path before any
    /// instruction reads the local. Reaching the store's own block again, or method exit, declines
    /// the removal. A search cap keeps pathological methods bounded - exhausting it merely declines
    /// the removal too.
    /// </summary>
    private static bool IsKilledBeforeAnyRead(Block storeBlock, int storeIndex, LocalVariable root, string path)
    {
        var walk = new Stack<(Block Block, int Index)>();
        var visited = new HashSet<Block>();
        var budget = FieldStoreSearchLimit;

        walk.Push((storeBlock, storeIndex + 1));

        while (walk.Count > 0)
        {
            var (block, from) = walk.Pop();

            if (from == 0)
            {
                if (block == storeBlock)
                    return false;

                if (!visited.Add(block))
                    continue;
            }

            var overwritten = false;
            for (var i = from; i < block.Instructions.Count; i++)
            {
                if (--budget < 0)
                    return false;

                var instruction = block.Instructions[i];
                if (instruction.OpCode == OpCode.Nop)
                    continue;

                if (Observes(instruction, root))
                    return false;

                if (IsStoreToPath(instruction, root, path))
                {
                    overwritten = true;
                    break;
                }
            }

            if (overwritten)
                continue;

            if (block.Successors.Count == 0)
                return false;

            foreach (var successor in block.Successors)
                walk.Push((successor, 0));
        }

        return true;
    }

    private static bool IsStoreToPath(Instruction instruction, LocalVariable root, string path)
    {
        return instruction.Destination is FieldReference field && field.Local == root && FieldPath(field) == path;
    }

    private static bool TryGetKillableFieldStore(Instruction instruction, HashSet<LocalVariable> exposed, out LocalVariable root, out string path)
    {
        root = null;
        path = null;

        if (!IsRemovable(instruction.OpCode) || instruction.Destination is not FieldReference { IsStaticRooted: false, Local: { } local } field || exposed.Contains(local))
            return false;

        //Only stores into a struct local of its own are killable: not the receiver, and nothing
        //reached through a reference or a pointer.
        if (local.IsThis || local.Type?.IsValueType != true || local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
            return false;

        root = local;
        path = FieldPath(field);
        return true;
    }

    internal static string FieldPath(FieldReference field)
    {
        var key = $"{field.Field.Name}@{field.Offset}";
        return field.Parent != null ? FieldPath(field.Parent) + "." + key : key;
    }

    /// <summary>
    /// Whether any operand other than a destination field reads the local.
    /// </summary>
    private static bool Observes(Instruction instruction, LocalVariable root)
    {
        var destination = instruction.Destination;
        foreach (var operand in instruction.Operands)
        {
            if (destination is FieldReference && ReferenceEquals(operand, destination))
                continue;

            foreach (var local in UsedLocals(operand))
            {
                if (ReferenceEquals(local, root))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Locals whose address is taken or which are used in a memory operand, and which therefore
    /// must not be treated as killable.
    /// </summary>
    internal static HashSet<LocalVariable> FindAddressExposedLocals(List<Instruction> instructions)
    {
        var exposed = new HashSet<LocalVariable>();

        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
                CollectAddressExposed(operand, exposed);
        }

        return exposed;
    }

    private static void CollectAddressExposed(object operand, HashSet<LocalVariable> exposed)
    {
        switch (operand)
        {
            case AddressOfOperand address:
                foreach (var local in UsedLocals(address.Value))
                    exposed.Add(local);
                break;
            case MemoryOperand memory:
                foreach (var local in UsedLocals(memory.Base))
                    exposed.Add(local);
                foreach (var local in UsedLocals(memory.Index))
                    exposed.Add(local);
                break;
        }
    }

    /// <summary>
    /// Which locals the instruction's operands read, leaving out a local destination.
    ///
    /// <para>Fills <paramref name="into"/> rather than returning a fresh list, so the scans do not
    /// allocate one list per instruction.</para>
    /// </summary>
    private static void CollectUsedLocals(Instruction instruction, List<LocalVariable> into)
    {
        into.Clear();
        var excluded = instruction.Destination as LocalVariable;

        foreach (var operand in instruction.Operands)
            CollectOperandLocals(operand, excluded, into);
    }

    private static void CollectOperandLocals(object operand, LocalVariable excluded, List<LocalVariable> into)
    {
        switch (operand)
        {
            case LocalVariable local when !ReferenceEquals(local, excluded):
                into.Add(local);
                break;
            case MemoryOperand memory:
                CollectOperandLocals(memory.Base, excluded, into);
                CollectOperandLocals(memory.Index, excluded, into);
                break;
            case FieldReference { Local: { } local } when !ReferenceEquals(local, excluded):
                into.Add(local);
                break;
            case AddressOfOperand address:
                CollectOperandLocals(address.Value, excluded, into);
                break;
        }
    }

    private static IEnumerable<LocalVariable> UsedLocals(Instruction instruction)
    {
        var destination = instruction.Destination as LocalVariable;
        foreach (var operand in instruction.Operands)
        {
            foreach (var local in UsedLocals(operand))
            {
                if (!ReferenceEquals(local, destination))
                    yield return local;
            }
        }
    }

    private static IEnumerable<LocalVariable> UsedLocals(object operand)
    {
        switch (operand)
        {
            case LocalVariable local:
                yield return local;
                break;
            case MemoryOperand memory:
                foreach (var local in UsedLocals(memory.Base))
                    yield return local;
                foreach (var local in UsedLocals(memory.Index))
                    yield return local;
                break;
            case FieldReference { Local: { } local }:
                yield return local;
                break;
            case AddressOfOperand address:
                foreach (var local in UsedLocals(address.Value))
                    yield return local;
                break;
        }
    }

    private static bool IsRemovable(OpCode opCode)
    {
        return opCode switch
        {
            OpCode.Move or OpCode.Phi
                or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulo
                or OpCode.SquareRoot or OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight
                or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate
                or OpCode.IsInstance
                or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess
                or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual => true,
            _ => false
        };
    }
}
