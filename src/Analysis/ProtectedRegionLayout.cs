using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class ProtectedRegionLayout
{
    internal static void SplitExitPreparation(ISILControlFlowGraph graph, TypeAnalysisContext owner, ValueModelMode mode)
    {
        if (mode is ValueModelMode.Off or ValueModelMode.Calls) return;
        var groups = graph.ExceptionalEntries.GroupBy(e => e.Item1.HandlerStart).Select(g =>
            ExpandBridges(
                graph, owner,
                g.Select(e => (e.Item1.ProtectedStart, e.Item1.ProtectedEnd)).Distinct().ToList(), mode)).ToArray();
        // Only when some handler is entered with the window closed: the break exists to close windows at join
        // points, and on graphs where none is entered the split rebases nothing and changes nothing.
        if (HasClosedNormalEntries(graph, owner, groups)) graph.SplitAtProtectedMembershipBoundaries();

        var parts = graph.ExceptionalEntries.Select(e => (e.Item1.ProtectedStart, e.Item1.ProtectedEnd)).ToArray();
        foreach (var block in graph.Blocks.ToArray())
        {
            if (block == graph.EntryBlock || !block.Predecessors.Any(p =>
                    !graph.IsExceptionalEdge(p, block) && p.Instructions.Any(i => Protected(i.Address)))) continue;
            var split = 0;
            while (split < block.Instructions.Count && !Protected(block.Instructions[split].Address) &&
                   RegisterOnly(block.Instructions[split], owner)) split++;
            // An empty prefix is already a join point and a body without one is left to its source order.
            if (split == 0 || split == block.Instructions.Count) continue;
            var normal = graph.CreateBlock(block.BlockType);
            normal.Instructions = block.Instructions.GetRange(split, block.Instructions.Count - split);
            block.Instructions.RemoveRange(split, block.Instructions.Count - split);
            normal.Successors = block.Successors;
            foreach (var successor in normal.Successors)
            {
                for (var i = 0; i < successor.Predecessors.Count; i++)
                    if (ReferenceEquals(successor.Predecessors[i], block)) successor.Predecessors[i] = normal;
                // Phi anchors name the block the value came from. Once the tail moves, an edge that came from it
                // comes from the normal part instead.
                foreach (var phi in successor.Instructions.Where(i => i.OpCode == OpCode.Phi && i.PhiPredecessors != null))
                    for (var i = 0; i < phi.PhiPredecessors!.Count; i++)
                        if (phi.PhiPredecessors[i] == block) phi.PhiPredecessors[i] = normal;
            }
            normal.Predecessors = [block];
            block.Successors = [normal];
            block.BlockType = BlockType.Fall;
        }

        return;

        bool Protected(ulong address) =>
            address != 0 && parts.Any(p => address >= p.ProtectedStart && address < p.ProtectedEnd);
    }

    // A row that cannot raise and does not start with a field access.
    private static bool RegisterOnly(Instruction instruction, TypeAnalysisContext owner) =>
        NonThrowing(instruction, owner) && instruction.Operands.FirstOrDefault() is not FieldReference;

    // Whether every group's window is entered only where it opens: a protected row other than the first one must
    // follow a protected row, or start a block whose normal entries all end inside the window.
    internal static bool HasClosedNormalEntries(ISILControlFlowGraph graph, TypeAnalysisContext owner,
        IEnumerable<List<(ulong Start, ulong End)>> groups)
    {
        var reachable = new HashSet<Block>();
        var work = new Stack<Block>();
        work.Push(graph.EntryBlock);
        while (work.Count != 0)
        {
            var block = work.Pop();
            if (!reachable.Add(block)) continue;
            foreach (var successor in block.Successors) if (!graph.IsExceptionalEdge(block, successor)) work.Push(successor);
        }

        var incoming = reachable.ToDictionary(b => b, _ => new List<Block>());
        foreach (var block in reachable)
            foreach (var successor in block.Successors)
                if (reachable.Contains(successor) && !graph.IsExceptionalEdge(block, successor)) incoming[successor].Add(block);

        foreach (var parts in groups)
        {
            bool Protected(ulong address) => address != 0 && parts.Any(p => address >= p.Start && address < p.End);

            // A block leaves the window open when its last addressed row is protected; a block without addresses
            // passes on what all of its entries leave, provided it only moves registers.
            bool EndsProtected(Block block, HashSet<Block> visited)
            {
                if (!visited.Add(block)) return false;
                var last = block.Instructions.LastOrDefault(i => i.Address != 0);
                if (last != null) return Protected(last.Address);
                var entries = incoming[block];
                return entries.Count != 0 && block.Instructions.All(i => RegisterOnly(i, owner)) &&
                       entries.All(p => EndsProtected(p, new HashSet<Block>(visited)));
            }

            var protectedRows = reachable.SelectMany(b => b.Instructions).Where(i => Protected(i.Address)).ToArray();
            if (protectedRows.Length == 0) continue;
            var first = protectedRows.Min(i => i.Address);
            foreach (var block in reachable)
            {
                ulong previous = 0;
                foreach (var instruction in block.Instructions)
                {
                    if (instruction.Address == 0) continue;
                    if (Protected(instruction.Address) && instruction.Address != first &&
                        (previous != 0
                            ? !Protected(previous)
                            : incoming[block].Any(p => !EndsProtected(p, new HashSet<Block>()))))
                    {
                        ExceptionRegionProbe.RecordProtectedLayoutRefusal("unprotected-reentry", parts, block.Instructions);
                        return false;
                    }

                    previous = instruction.Address;
                }
            }
        }

        return true;
    }

    // Reorders the first normalCount blocks so that each group's members are consecutive, nesting contained groups
    // inside their smallest container. Nothing changes when a block straddles a window, groups cross, or the order
    // would stay the same.
    internal static bool MakeGroupsConvex(List<Block> order, int normalCount, IEnumerable<List<(ulong Start, ulong End)>> spans,
        ValueModelMode mode, TypeAnalysisContext? owner = null)
    {
        if (mode is ValueModelMode.Off or ValueModelMode.Calls || normalCount <= 1) return false;
        var normal = order.Take(normalCount).ToArray();
        var groups = new List<HashSet<Block>>();
        foreach (var parts in spans)
        {
            var members = owner == null ? new HashSet<Block>() : SyntheticBridges(normal, parts, owner);
            foreach (var block in normal)
            {
                var addresses = block.Instructions.Where(i => i.Address != 0).Select(i => i.Address).ToArray();
                var inside = addresses.Count(a => parts.Any(p => a >= p.Start && a < p.End));
                if (inside != 0 && inside != addresses.Length)
                {
                    ExceptionRegionProbe.RecordProtectedLayoutRefusal("straddling-block", parts, block.Instructions);
                    return false;
                }

                if (inside != 0) members.Add(block);
            }

            if (members.Count != 0 && !groups.Any(g => g.SetEquals(members))) groups.Add(members);
        }

        for (var first = 0; first < groups.Count; first++)
            for (var second = first + 1; second < groups.Count; second++)
                if (groups[first].Overlaps(groups[second]) && !groups[first].IsSubsetOf(groups[second]) &&
                    !groups[second].IsSubsetOf(groups[first]))
                {
                    ExceptionRegionProbe.RecordProtectedLayoutRefusal("crossing-groups",
                        groups[first].Concat(groups[second]).SelectMany(b => b.Instructions).Where(row => row.Address != 0)
                            .Select(row => (row.Address, row.Address + 1)), null);
                    return false;
                }

        var parent = groups.Select(g => groups.Where(other => other.Count > g.Count && g.IsSubsetOf(other))
            .OrderBy(other => other.Count).FirstOrDefault()).ToArray();
        var reordered = new List<Block>(order.Count);
        Place(null);
        if (reordered.Count != normalCount || reordered[0] != order[0] || reordered.SequenceEqual(normal)) return false;
        reordered.AddRange(order.Skip(normalCount));
        order.Clear();
        order.AddRange(reordered);
        return true;

        void Place(HashSet<Block>? container)
        {
            var children = Enumerable.Range(0, groups.Count).Where(i => ReferenceEquals(parent[i], container)).ToArray();
            var placed = new HashSet<int>();
            foreach (var block in normal)
            {
                if (container != null && !container.Contains(block)) continue;
                var group = -1;
                foreach (var index in children)
                    if (groups[index].Contains(block))
                    {
                        group = index;
                        break;
                    }

                if (group < 0) reordered.Add(block);
                else if (placed.Add(group)) Place(groups[group]);
            }
        }
    }

    // Address-free register-only blocks that are reached only from inside the window; they belong to its group.
    internal static HashSet<Block> SyntheticBridges(IEnumerable<Block> blocks, List<(ulong Start, ulong End)> parts,
        TypeAnalysisContext owner)
    {
        var all = blocks.ToArray();
        var inside = all.Where(b => b.Instructions.Any(i => i.Address != 0) &&
                                    b.Instructions.Where(i => i.Address != 0)
                                        .All(i => parts.Any(p => i.Address >= p.Start && i.Address < p.End))).ToHashSet();
        var bridges = new HashSet<Block>();
        bool grew;
        do
        {
            grew = false;
            foreach (var block in all)
            {
                if (inside.Contains(block) || block.Predecessors.Count == 0 || block.Successors.Count == 0 ||
                    !block.Predecessors.All(inside.Contains)) continue;
                if (!block.Instructions.Any(i => i.OpCode == OpCode.Move) ||
                    !block.Instructions.All(i => i.Address == 0 && RegisterOnly(i, owner))) continue;
                inside.Add(block);
                bridges.Add(block);
                grew = true;
            }
        } while (grew);

        return bridges;
    }

    // Widens a window over the blocks that close it on their way into it: blocks partly inside whose outside rows
    // cannot raise, exception-free blocks whose normal successors are covered, and register-only blocks reached from
    // the covered fragment.
    internal static List<(ulong Start, ulong End)> ExpandBridges(ISILControlFlowGraph graph, TypeAnalysisContext owner,
        List<(ulong Start, ulong End)> spans, ValueModelMode mode = ValueModelMode.Calls)
    {
        if (mode is ValueModelMode.Off or ValueModelMode.Calls) return spans;
        var result = new List<(ulong Start, ulong End)>(spans);
        var firstProtected = spans.Count == 0 ? 0 : spans.Min(part => part.Start);

        // Reachable blocks only, and a block is covered when every addressed row is protected.
        var reachable = new HashSet<Block>();
        var work = new Stack<Block>([graph.EntryBlock]);
        while (work.Count != 0)
        {
            var block = work.Pop();
            if (!reachable.Add(block)) continue;
            foreach (var successor in block.Successors) if (!graph.IsExceptionalEdge(block, successor)) work.Push(successor);
        }

        var covered = reachable.Where(b => b.Instructions.Any(i => i.Address != 0) &&
            b.Instructions.Where(i => i.Address != 0).All(i => spans.Any(s => i.Address >= s.Start && i.Address < s.End))).ToHashSet();

        // A load of one of this object's fields before the window opens keeps its place outside.
        bool LocalMove(Instruction row) =>
            row.Address != 0 && row.Address < firstProtected && row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
            row.Operands[1] is FieldReference { Parent: null, Local: { IsThis: true } l } source &&
            ReferenceEquals(source.Field.DeclaringType, owner);
        bool Inside(ulong address) => spans.Any(s => address >= s.Start && address < s.End);

        foreach (var block in reachable.Where(b => !covered.Contains(b)))
        {
            var rows = block.Instructions.Where(i => i.Address != 0).ToArray();
            if (!rows.Any(i => Inside(i.Address)) || !rows.Where(i => !Inside(i.Address)).All(i => NonThrowing(i, owner))) continue;
            covered.Add(block);
            foreach (var row in rows.Where(i => !Inside(i.Address) && !LocalMove(i)))
                if (row.Address != ulong.MaxValue) result.Add((row.Address, row.Address + 1));
        }

        var tails = reachable.Where(block => !covered.Contains(block) && block.Instructions.Any(i => i.Address != 0) &&
                                             block.Instructions.All(i => NonThrowing(i, owner))).ToList();
        bool grew;
        do
        {
            grew = false;
            for (var index = tails.Count - 1; index >= 0; index--)
            {
                var block = tails[index];
                var allCovered = block.Successors.Where(s => !graph.IsExceptionalEdge(block, s)).ToArray();
                // The protected partition of a conditional splits as cleanly as an unconditional edge. The join must
                // still be the exit.
                var protectedConditional = allCovered.Length == 2 &&
                    block.Instructions.LastOrDefault()?.OpCode is OpCode.ConditionalJump or OpCode.CompareAndJump &&
                    allCovered.Any(covered.Contains) &&
                    allCovered.Where(s => !covered.Contains(s)).All(s => ReferenceEquals(s, graph.ExitBlock));
                if (allCovered.Length == 0 || (!protectedConditional && !allCovered.All(covered.Contains))) continue;
                covered.Add(block);
                tails.RemoveAt(index);
                grew = true;
                foreach (var instruction in block.Instructions)
                    if (instruction.Address != 0 && instruction.Address != ulong.MaxValue && !LocalMove(instruction))
                        result.Add((instruction.Address, instruction.Address + 1));
            }
        } while (grew);

        // Register-only blocks reached from the covered fragment join it too.
        var started = new Stack<Block>(covered);
        var visited = new HashSet<Block>();
        while (started.Count != 0)
        {
            var block = started.Pop();
            if (!visited.Add(block)) continue;
            foreach (var successor in block.Successors)
                if (!graph.IsExceptionalEdge(block, successor) && reachable.Contains(successor))
                {
                    if (!covered.Contains(successor))
                    {
                        if (!successor.Instructions.Any(i => i.Address != 0)) continue;
                        if (!successor.Instructions.All(i => RegisterOnly(i, owner))) continue;
                        covered.Add(successor);
                        foreach (var instruction in successor.Instructions)
                            if (instruction.Address != 0 && instruction.Address != ulong.MaxValue) result.Add((instruction.Address, instruction.Address + 1));
                    }

                    started.Push(successor);
                }
        }

        return result;
    }

    // Only instance fields of value types, reached through value-type locals or parents, so no object is dereferenced.
    private static bool NonThrowingField(FieldReference field, TypeAnalysisContext owner)
    {
        if (field.Field.IsStatic) return false;
        if (field.Parent is { } parent) return parent.Field.FieldType.IsValueType &&
                                               ReferenceEquals(field.Field.DeclaringType, parent.Field.FieldType) &&
                                               NonThrowingField(parent, owner);
        if (field.Local is not { Type: { IsValueType: true } type } local) return false;
        return (!local.IsThis || ReferenceEquals(type, owner)) && ReferenceEquals(field.Field.DeclaringType, type);
    }

    // Equality and the relational family never raise.
    private static bool Comparison(OpCode code) => code is OpCode.CheckEquals or OpCode.CheckNotEquals or OpCode.CheckGreaterOrEqual or
        OpCode.CheckGreaterThan or OpCode.CheckLessThan or OpCode.CheckLessOrEqual;

    // A step that cannot raise. Calls, stores and most conversions can; division stays only over floating locals.
    private static bool NonThrowing(Instruction instruction, TypeAnalysisContext owner)
    {
        if (instruction.WidthExtension.HasValue) return false;
        // A conversion stays only when a local of a 32-bit integer or floating type becomes a floating value.
        if (instruction.NumericConversion is { } edit &&
            !(instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 &&
              instruction.Operands[1] is LocalVariable { Type: { } sourceEdit } && sourceEdit.Type == edit.Item2.Type &&
              edit.Item1.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8 &&
              edit.Item2.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8)) return false;
        // A store to memory can fault.
        if (instruction.Operands.FirstOrDefault() is MemoryOperand) return false;
        var floatDivision = instruction.OpCode == OpCode.Divide && instruction.Operands.Count == 3 &&
                            instruction.Operands.All(o => o is LocalVariable { Type: { } t } &&
                                                          t.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8);
        return instruction.OpCode is OpCode.Nop or OpCode.Jump || (instruction.OpCode switch
        {
            OpCode.ConditionalJump when instruction.Operands.Count != 2 => false,
            OpCode.ConditionalJump => instruction.Operands[0] is Block or ulong,
            OpCode.CompareAndJump when instruction.Operands.Count != 4 => false,
            OpCode.CompareAndJump => instruction.Operands[0] is Block or ulong &&
                                     instruction.Operands[1] is OpCode comparison && Comparison(comparison),
            OpCode.Switch => instruction.Operands.Count >= 2 &&
                             instruction.Operands.Skip(1).All(x => x is Block or ulong),
            _ => instruction.OpCode is OpCode.Move or OpCode.LoadAddress or OpCode.Add or OpCode.Subtract or OpCode.Multiply or
                     OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Return ||
                 Comparison(instruction.OpCode) || floatDivision
        }) && (instruction.OpCode switch
        {
            OpCode.ConditionalJump => instruction.Operands.Skip(1),
            OpCode.CompareAndJump => instruction.Operands.Skip(2),
            OpCode.Switch => instruction.Operands.Take(1),
            _ => instruction.Operands.AsEnumerable()
        }).All(operand => operand switch
        {
            LocalVariable => true,
            FieldReference field => NonThrowingField(field, owner),
            MemoryOperand memory => owner.AppContext.LibCpp2IlContext?.Binary is {} binary && ConstantMemoryRead.IsNameable(memory, binary),
            null or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double => true,
            _ => false
        });
    }
}
