using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds the reads of a class's interface offset table - the count read and the comparisons on it, the table pointer, and the
/// (interface type, offset) entries read through it - grouped by the class pointer they are read from.
/// </summary>
internal static class InterfaceOffsetScan
{
    internal sealed class Scan
    {
        public required object ClassRoot;
        public TypeAnalysisContext? InterfaceType;
        public int? Slot;
        public Instruction? OffsetRead;
        public readonly HashSet<Instruction> All = [];
        public readonly List<Instruction> Products = [];
    }

    /// <summary>
    /// Scans an input method. The caller supplies the field offsets of the interface count and of the interface offset table.
    ///
    /// A list rather than one answer, because reads can be made off more than one class pointer; each is grouped by the root of
    /// that pointer, and only groups with more than one instruction are returned.
    /// </summary>
    public static List<Scan> Find(IReadOnlyList<Instruction> instructions, long countOffset, long tableOffset)
    {
        Dictionary<LocalVariable, object> aliases = BuildAliases(instructions);

        // the count read, and the value it is loaded into, so that the comparisons on it can be added next
        Dictionary<object, Scan> byCount = [];
        Dictionary<object, Scan> byCompare = [];
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is not MemoryOperand { ValueSize: 2 } mem)
                    continue;

                if (mem.Base is not LocalVariable pc || mem.Addend != countOffset)
                    continue;

                var key = Root(pc, aliases);

                if (!byCount.TryGetValue(key, out var group))
                    byCount.Add(key, group = new() { ClassRoot = key });

                group.All.Add(instruction);

                if (instruction.OpCode == OpCode.Move && instruction.Destination is LocalVariable loaded)
                    byCompare[Root(loaded, aliases)] = group;
            }
        }

        if (byCount.Count == 0)
            return [];

        foreach (var instruction in instructions)
        {
            if (!ComparisonBranchFusion.IsComparison(instruction.OpCode))
                continue;

            foreach (var operand in instruction.Operands)
            {
                if (operand is LocalVariable local && byCompare.TryGetValue(Root(local, aliases), out var group))
                    group.All.Add(instruction);
            }
        }

        // the loaded table pointer - but only off a class pointer whose count was read above
        Dictionary<object, Scan> byTable = [];
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                continue;

            if (instruction.Destination is not LocalVariable loaded)
                continue;

            if (instruction.Operands[1] is not MemoryOperand { ValueSize: 8, Index: null } mem || mem.Base is not LocalVariable pc)
                continue;

            if (mem.Addend != tableOffset)
                continue;

            if (!byCount.TryGetValue(Root(pc, aliases), out var group))
                continue;

            group.All.Add(instruction);
            byTable[Root(loaded, aliases)] = group;
        }

        // the entry loads through the table pointer
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is not MemoryOperand { Scale: 8, Base: LocalVariable dest } mem)
                    continue;

                if (!byTable.TryGetValue(Root(dest, aliases), out var group))
                    continue;

                group.All.Add(instruction);

                //At offset 0 the read is the entry's interface type. A group can issue several entry loads, and the first resolving
                //to something real must not be overwritten, so it is filled only once.

                if (mem.Addend == 0 && mem.ValueSize == 8)
                    group.InterfaceType ??= instruction.Operands.OfType<TypeAnalysisContext>().FirstOrDefault() ?? ComparedType(instructions, instruction, aliases);

                //At offset 8 it is the offset word, read into a 32-bit register; the slot is the constant it is added to, if any.

                else if (mem.Addend == 8 && mem.ValueSize == 4 && instruction.OpCode == OpCode.Move)
                {
                    group.OffsetRead ??= instruction;
                    group.Products.Add(instruction);
                    group.Slot ??= SlotAddedTo(instructions, instruction);
                }
            }
        }

        return byCount.Values.Where(static scan => scan.All.Count > 1).ToList();
    }

    /// <summary>
    /// The type standing opposite the loaded entry within the first comparison that reads it.
    /// </summary>
    private static TypeAnalysisContext? ComparedType(IReadOnlyList<Instruction> instructions, Instruction entryLoad, Dictionary<LocalVariable, object> aliases)
    {
        if (entryLoad.Destination is not LocalVariable loaded)
            return null;

        var loadedRoot = Root(loaded, aliases);

        foreach (var instruction in instructions)
        {
            if (!ComparisonBranchFusion.IsComparison(instruction.OpCode))
                continue;

            if (!instruction.Operands.Any(o => o is LocalVariable l && Root(l, aliases).Equals(loadedRoot)))
                continue;

            return instruction.Operands.OfType<TypeAnalysisContext>().FirstOrDefault();
        }

        return null;
    }

    /// <summary>
    /// The constant a read value is added to, taken from the first three-operand add that uses it.
    /// </summary>
    private static int? SlotAddedTo(IReadOnlyList<Instruction> instructions, Instruction offsetRead)
    {
        if (offsetRead.Destination is not LocalVariable value)
            return null;

        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Add || instruction.Operands.Count != 3)
                continue;

            if (instruction.Operands[1] == value && instruction.Operands[2] is int v)
                return v;
        }

        return null;
    }

    /// <summary>
    /// Only moves allow an alias, and only where the destination is written a single time - anything else is mixing information flowing in from more than one place.
    /// </summary>
    private static Dictionary<LocalVariable, object> BuildAliases(IReadOnlyList<Instruction> instructions)
    {
        Dictionary<LocalVariable, object> aliases = [];
        HashSet<LocalVariable> written = [];

        foreach (var instruction in instructions)
        {
            if (instruction.Destination is not LocalVariable destination)
                continue;

            if (!written.Add(destination))
            {
                aliases.Remove(destination);
                continue;
            }

            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2)
                aliases[destination] = instruction.Operands[1];
        }

        return aliases;
    }

    public static object Root(LocalVariable local, Dictionary<LocalVariable, object> aliases)
    {
        HashSet<LocalVariable> walked = [];
        object current = local;

        while (current is LocalVariable next && walked.Add(next) && aliases.TryGetValue(next, out var value) && value != next)
            current = value;

        return current;
    }

    /// <summary>
    /// Every local an instruction reads - local operands other than the destination, the base and index of memory operands,
    /// and the local an address-of points at.
    /// </summary>
    public static IEnumerable<LocalVariable> ReadLocals(Instruction instruction)
    {
        object? destination = instruction.Destination;
        var destinationSkipped = false;

        foreach (var operand in instruction.Operands)
        {
            if (!destinationSkipped && operand == destination && operand is LocalVariable)
            {
                destinationSkipped = true;
                continue;
            }

            switch (operand)
            {
                case LocalVariable local:
                    yield return local;
                    break;

                case MemoryOperand mem:
                    if (mem.Base is LocalVariable b) yield return b;
                    if (mem.Index is LocalVariable i) yield return i;
                    break;

                case AddressOfOperand { Value: LocalVariable addressed }:
                    yield return addressed;
                    break;
            }
        }
    }
}
