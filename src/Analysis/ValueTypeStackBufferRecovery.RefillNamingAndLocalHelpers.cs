/*
 * Recovers value-type buffers held in stack slots from a method's ISIL control flow graph.
 * NameRefill is the main step: it gives a refill's stack slot a named local, then renames every
 * operand in the graph that names that slot. Before naming, it rejects slots read as numbers,
 * slots merged at a Phi, and sources it cannot account for. The other helpers parse frame offsets
 * out of "stack_" register names, trace addresses through locals that have a single definition,
 * and list the locals nested inside operands. Static fields hold concurrent outcome collections
 * and per-graph return-capture evidence that is keyed weakly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Returns the local already cached for this refill, or null when the written operand is not a
    /// stack local or any guard fails. The name is chosen in this order: reuse the slot if the
    /// buffer's local is the slot itself; else reuse the buffer's local if nothing is named yet and
    /// it is never written; else add a new local. For example, register name "x" with two earlier
    /// entries gives "x_2".
    /// </summary>
    private static Cpp2IL.Core.ISIL.LocalVariable NameRefill(
        Cpp2IL.Core.Model.Contexts.MethodAnalysisContext method,
        Dictionary<(int Offset, string Name), StackBuffer> buffers,
        SlotIndex slots,
        Dictionary<Cpp2IL.Core.ISIL.Instruction, Cpp2IL.Core.ISIL.LocalVariable> named,
        Cpp2IL.Core.ISIL.Instruction refill,
        int offset,
        Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type)
    {
        // Each refill is named at most once; repeat calls get the cached local, so no rename
        // happens twice.
        if (named.TryGetValue(refill, out var existing)) return existing;
        var slot = refill.Operands[0] as Cpp2IL.Core.ISIL.LocalVariable;
        if (slot is null || !TryGetStackOffset(slot, out _)) return null;
        if (ReadAsANumber(method.ControlFlowGraph, slot)) return null;
        if (MergedAtAJoin(method.ControlFlowGraph, slot)) return null;
        if (CopiesAnUnnamedValue(method, refill.Operands[1])) return null;
        // The buffer lookup can itself decline, for example when no buffer can be built at this
        // offset for this type.
        var buffer = GetOrCreateBuffer(method, buffers, slots, offset, type);
        if (buffer is null) return null;
        var name = buffer.Local == slot
            ? slot
            : named.Count == 0 && !IsWritten(method.ControlFlowGraph, buffer.Local)
                ? buffer.Local
                : AddLocal(method, $"{buffer.Local.Register.Name}_{named.Count}", buffer.Type);
        name.TypeFromCallSignature = true;
        named.Add(refill, name);
        // The slot keeps its own name, so no operand needs rewriting.
        if (name == slot) return slot;
        // The rename covers the whole graph, not only rows after the refill. Rename edits field
        // references and memory operands in place and swaps bare locals.
        foreach (var instruction in method.ControlFlowGraph.Instructions)
            for (var i = 0; i < instruction.Operands.Count; i++)
                instruction.Operands[i] = Rename(instruction.Operands[i], slot, name);
        return name;
    }

    /// <summary>
    /// Follows single Move definitions for at most 8 hops. It returns true for a memory operand,
    /// for a field chain with any field not visible from this method, for a stack slot written
    /// anywhere, or for a lone unrecovered call to a method returning an oversized struct. Every
    /// other case, including running out of hops, gives false.
    /// </summary>
    private static bool CopiesAnUnnamedValue(Cpp2IL.Core.Model.Contexts.MethodAnalysisContext method, object stored)
    {
        for (var depth = 0; depth < 8; depth++)
        {
            switch (stored)
            {
                case Cpp2IL.Core.ISIL.MemoryOperand:
                    // An address-carrying receiver is foreign state this method cannot be on the hook for.
                    return true;
                // Checks the referenced field and then each parent in turn, so one hidden outer
                // field rejects the whole chain.
                case Cpp2IL.Core.ISIL.FieldReference reference:
                    for (var current = reference; current is not null; current = current.Parent)
                        if (!IlGenerator.IsFieldVisibleFrom(current.Field, method))
                            return true;
                    return false;
                case Cpp2IL.Core.ISIL.LocalVariable source:
                    if (TryGetStackOffset(source, out _) && method.ControlFlowGraph.Instructions.Any(row =>
                            row.Destination == source))
                        return true;
                    // Taking two definitions is enough to tell "exactly one" from "several"; any
                    // count other than one stops the walk below.
                    var definitions = method.ControlFlowGraph.Instructions.Where(row => row.Destination == source)
                        .Take(2).ToList();
                    // A legacy x64 call to a sret-returning method has no return value in RAX, yet one is read out of it.
                    if (definitions is [{ OpCode: Cpp2IL.Core.ISIL.OpCode.Call, ReturnBufferRecovered: false } call] &&
                        call.Operands is [MethodAnalysisContext returns, ..] &&
                        X64CallingConventionResolver.IsReturningAnOversizedStructure(returns))
                        return true;
                    // Only a two-operand Move is followed, by taking its source as the next value
                    // to check.
                    if (definitions is [{ OpCode: Cpp2IL.Core.ISIL.OpCode.Move, Operands.Count: 2 } next])
                    {
                        stored = next.Operands[1];
                        continue;
                    }
                    return false;
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Only a Phi operand that is the slot itself counts; a slot nested inside a memory operand
    /// does not.
    /// </summary>
    private static bool MergedAtAJoin(ISILControlFlowGraph graph, Cpp2IL.Core.ISIL.LocalVariable slot) =>
        graph.Instructions.Any(row => row.OpCode == ISIL.OpCode.Phi && row.Operands.Any(o => o == slot));

    /// <summary>
    /// A local counts as written if it is the destination or operand 0 of any row.
    /// </summary>
    private static bool IsWritten(ISILControlFlowGraph graph, Cpp2IL.Core.ISIL.LocalVariable local) =>
        graph.Instructions.Any(row => (row.Operands.Count > 0 && row.Operands[0] == local) || row.Destination == local);

    /// <summary>
    /// Collects the slot plus every local it is copied into through Moves, over at most 4 rescans
    /// of the graph. It returns true as soon as one of those Moves carries a numeric conversion
    /// that is not spellable. A rescan that adds no new local ends the search with false.
    /// </summary>
    private static bool ReadAsANumber(ISILControlFlowGraph graph, Cpp2IL.Core.ISIL.LocalVariable slot)
    {
        HashSet<Cpp2IL.Core.ISIL.LocalVariable> slots = [slot];
        for (var depth = 0; depth < 4; depth++)
        {
            var grew = false;
            foreach (var move in graph.Instructions)
                if (move.OpCode == ISIL.OpCode.Move && move.Operands.Count == 2 &&
                    move.Operands[1] is Cpp2IL.Core.ISIL.LocalVariable moved && slots.Contains(moved))
                {
                    if (move.NumericConversion != null && !move.CarriesASpellableConversion) return true;
                    // Written as (is a local && newly added) || grew, so a destination seen before
                    // does not count as growth.
                    grew = move.Operands[0] is Cpp2IL.Core.ISIL.LocalVariable destination &&
                           slots.Add(destination) || grew;
                }
            if (!grew) return false;
        }
        return false;
    }

    /// <summary>
    /// Rewrites one operand, and rewrites it ONLY when it names exactly this local -- never when it merely
    /// contains it.
    /// </summary>
    private static object Rename(
        object operand,
        Cpp2IL.Core.ISIL.LocalVariable from,
        Cpp2IL.Core.ISIL.LocalVariable to)
    {
        switch (operand)
        {
            case Cpp2IL.Core.ISIL.LocalVariable local when local == from:
                return to;
            // The reference is mutated in place and only its Local is swapped; its Parent chain is
            // left untouched.
            case Cpp2IL.Core.ISIL.FieldReference reference:
                if (reference.Local == from) reference.Local = to;
                return reference;
            // Recurses into Base and Index, so [slot+8] becomes [name+8] on the same memory
            // object.
            case Cpp2IL.Core.ISIL.MemoryOperand memory:
                if (memory.Base is not null) memory.Base = Rename(memory.Base, from, to);
                if (memory.Index is not null) memory.Index = Rename(memory.Index, from, to);
                return memory;
            default:
                return operand;
        }
    }

    /// <summary>
    /// True when the slot, or a local it was copied from (at most 8 hops), has a value type at
    /// least `size` bytes wide. It is also true when the copy chain ends in a field or memory
    /// operand of that width. For example, with size 16, an untyped slot moved from a field of a
    /// 24-byte struct returns true.
    /// </summary>
    private static bool CarriesWholeValue(
        Cpp2IL.Core.ISIL.LocalVariable slot,
        IReadOnlyDictionary<Cpp2IL.Core.ISIL.LocalVariable, Cpp2IL.Core.ISIL.Instruction> definitions,
        int size)
    {
        var cursor = slot;
        for (var depth = 0; depth < 8; depth++)
        {
            // A declared type on the local settles the question without consulting its definition.
            if (cursor.Type is { } type && X64CallingConventionResolver.GetValueTypeSize(type) >= size)
                return true;

            // Otherwise the slot's origin: a stored object of the right size, or a copy made of one.
            if (!definitions.TryGetValue(cursor, out var origin) || origin.OpCode != ISIL.OpCode.Move ||
                origin.Operands.Count < 2)
                return false;

            switch (origin.Operands[1])
            {
                case Cpp2IL.Core.ISIL.LocalVariable fromLocal:
                    cursor = fromLocal;
                    break;
                case Cpp2IL.Core.ISIL.FieldReference reference:
                    return X64CallingConventionResolver.GetValueTypeSize(reference.Field.FieldType) >= size;
                case Cpp2IL.Core.ISIL.MemoryOperand memory:
                    return memory.ValueSize >= size;
                default:
                    return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps each frame offset to the indices of rows whose destination is a plain stack slot at
    /// that offset, in graph order. Slots whose names fail the plain-name test are left out.
    /// </summary>
    private static Dictionary<int, List<int>> BuildSlotWriteIndex(ISILControlFlowGraph graph)
    {
        var writes = new Dictionary<int, List<int>>();
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is Cpp2IL.Core.ISIL.LocalVariable { } destination &&
                IsPlainStackSlotName(destination.Register.Name) &&
                TryGetStackOffset(destination, out var offset))
            {
                if (!writes.TryGetValue(offset, out var rows)) writes[offset] = rows = [];
                rows.Add(instruction.Index);
            }
        return writes;
    }

    /// <summary>
    /// Resolves an operand to a frame offset. It accepts the address of a stack local, a
    /// [base+addend] memory operand with no index, or a local that is a slot itself. It also
    /// accepts a local uniquely defined as a Move of an address, or as an Add/Subtract of a stack
    /// location and an integral constant. For example, p = &amp;stack_20 and t = p + 8 gives 0x20 +
    /// 8 = 40.
    /// </summary>
    private static bool TryGetStackLocation(
        object operand,
        IReadOnlyDictionary<Cpp2IL.Core.ISIL.LocalVariable, Cpp2IL.Core.ISIL.Instruction> definitions,
        HashSet<Cpp2IL.Core.ISIL.LocalVariable> visited,
        out int offset)
    {
        switch (operand)
        {
            case Cpp2IL.Core.ISIL.AddressOfOperand { Value: Cpp2IL.Core.ISIL.LocalVariable value }:
                return TryGetStackOffset(value, out offset);
            case Cpp2IL.Core.ISIL.MemoryOperand { Base: not null, Index: null } memory
                 when TryGetStackLocation(memory.Base, definitions, visited, out var baseOffset):
            {
                // A sum outside the int range falls through to the shared false result.
                var address = baseOffset + memory.Addend;
                if (address is < int.MinValue or > int.MaxValue) break;
                offset = (int)address;
                return true;
            }
            case Cpp2IL.Core.ISIL.LocalVariable local:
                if (TryGetStackOffset(local, out offset)) return true;
                if (!definitions.TryGetValue(local, out var definition)) break;
                // The visited set is created lazily, so callers may pass null; it stops definition
                // cycles such as a = b + 1, b = a - 1.
                visited ??= [];
                if (!visited.Add(local)) break;
                if (definition.OpCode == Cpp2IL.Core.ISIL.OpCode.Move &&
                    definition.Operands is [_, Cpp2IL.Core.ISIL.AddressOfOperand copied, ..])
                    return TryGetStackLocation(copied, definitions, visited, out offset);
                if (definition is
                    {
                        OpCode: Cpp2IL.Core.ISIL.OpCode.Add or Cpp2IL.Core.ISIL.OpCode.Subtract,
                        Operands: [_, _, _, ..]
                    } sliced &&
                    TryGetStackLocation(sliced.Operands[1], definitions, visited, out var sliceBase) &&
                    TryGetIntegralConstant(sliced.Operands[2], out var sliceOffset))
                {
                    // The constant is range-checked before negation, so negating long.MinValue
                    // cannot overflow.
                    if (sliceOffset is < int.MinValue or > int.MaxValue) break;
                    var address = sliceBase + (sliced.OpCode == Cpp2IL.Core.ISIL.OpCode.Add ? sliceOffset : -sliceOffset);
                    if (address is < int.MinValue or > int.MaxValue) break;
                    offset = (int)address;
                    return true;
                }
                break;
        }

        offset = default;
        return false;
    }

    /// <summary>
    /// Keeps only locals written exactly once. For example, x written at rows 3 and 9 is absent
    /// from the map, while y written only at row 5 maps to row 5. A local's second write removes
    /// its entry, and the repeated set keeps a third write from adding it back.
    /// </summary>
    private static Dictionary<Cpp2IL.Core.ISIL.LocalVariable, Cpp2IL.Core.ISIL.Instruction> BuildUniqueDefinitionMap(
        IReadOnlyList<Cpp2IL.Core.ISIL.Instruction> instructions)
    {
        var definitions = new Dictionary<Cpp2IL.Core.ISIL.LocalVariable, Cpp2IL.Core.ISIL.Instruction>();
        var repeated = new HashSet<Cpp2IL.Core.ISIL.LocalVariable>();
        foreach (var instruction in instructions)
        {
            if (instruction.Destination is not Cpp2IL.Core.ISIL.LocalVariable destination ||
                repeated.Contains(destination))
                continue;
            if (definitions.ContainsKey(destination))
            {
                definitions.Remove(destination);
                repeated.Add(destination);
                continue;
            }
            definitions.Add(destination, instruction);
        }
        return definitions;
    }

    /// <summary>
    /// One recovered buffer: its frame offset, its value type, and the local that names it.
    /// </summary>
    private sealed class StackBuffer
    {
        public int Offset;
        public TypeAnalysisContext Type;
        public Cpp2IL.Core.ISIL.LocalVariable Local;

        public StackBuffer(
            int offset,
            Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type,
            Cpp2IL.Core.ISIL.LocalVariable local)
        {
            Offset = offset;
            Type = type;
            Local = local;
        }
    }

    /// <summary>
    /// Lookup tables shared across one recovery pass; Locals is keyed by integer offset and the
    /// others are keyed by local.
    /// </summary>
    private sealed class SlotIndex
    {
        public readonly Dictionary<int, Cpp2IL.Core.ISIL.LocalVariable> Locals = [];
        public readonly Dictionary<Cpp2IL.Core.ISIL.LocalVariable, HashSet<int>> ObservedWidths = [];
        public readonly HashSet<Cpp2IL.Core.ISIL.LocalVariable> ScalarUses = [];
        public readonly Dictionary<Cpp2IL.Core.ISIL.LocalVariable, int> AddressTaken = [];
    }

    public sealed partial class FrameFill
    {
        public readonly int Offset;
        public readonly int Size;
        public readonly bool SlotReused;
        public readonly Cpp2IL.Core.ISIL.LocalVariable? Source;
        public readonly long SourceOffset;
        public readonly List<Cpp2IL.Core.ISIL.Instruction> Stores;

        internal List<ContainedFillLane> ContainedLanes;
        internal FieldAnalysisContext? OwnField;
        internal Cpp2IL.Core.ISIL.LocalVariable? OwnFieldReceiver;
        internal Cpp2IL.Core.ISIL.Instruction? Capture;
        internal bool ReturnBufferCopy;
        internal HashSet<Cpp2IL.Core.ISIL.Instruction>? CaptureTransport;
        internal List<NativeFrameWrite>? NativeWrites;
        internal TypeAnalysisContext? GuardedReceiverType;
        internal bool SplitsLanes;
        internal bool CopiesCallResult;
    }

    /// <summary>
    /// The static state is shared by every analysed method, so only thread-safe collections are
    /// used.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> ComposedOutcomes = new();
    /// <summary>
    /// Read once when the type is initialised; it is null when the variable is unset.
    /// </summary>
    private static readonly string? ComposedRowPath =
        Environment.GetEnvironmentVariable("CPP2IL_COMPOSED_CLAIM");
    private static readonly ConcurrentBag<string> ComposedRows = [];
    /// <summary>
    /// Keyed weakly by graph, so its evidence list is dropped along with the graph.
    /// </summary>
    private static readonly ConditionalWeakTable<ISILControlFlowGraph, List<ReturnCaptureEvidence>> ReturnCaptures = new();

    /// <summary>
    /// Matches 14 64-bit register names only; rsp, rbp and narrower names such as "eax" return
    /// false.
    /// </summary>
    internal static bool IsGeneralPurposeRegister(Cpp2IL.Core.ISIL.LocalVariable local)
    {
        return local.Register.Name is "rax"
            or "rbx"
            or "rcx"
            or "rdx"
            or "rsi"
            or "rdi"
            or "r10"
            or "r11"
            or "r12"
            or "r13"
            or "r14"
            or "r15"
            or "r8"
            or "r9";
    }

    /// <summary>
    /// When the destination is a local, operand 0 is taken as the written value and skipped. Every
    /// local nested in the remaining operands counts as read.
    /// </summary>
    internal static IEnumerable<Cpp2IL.Core.ISIL.LocalVariable> ReadLocals(Cpp2IL.Core.ISIL.Instruction row)
    {
        return row.Operands.Skip(row.Destination is Cpp2IL.Core.ISIL.LocalVariable ? 1 : 0)
            .SelectMany(LocalsIn);
    }

    /// <summary>
    /// Yields every local at any depth, duplicates included. For a field reference that means both
    /// its Local and the locals of its whole Parent chain.
    /// </summary>
    internal static IEnumerable<Cpp2IL.Core.ISIL.LocalVariable> LocalsIn(object operand)
    {
        switch (operand)
        {
            case Cpp2IL.Core.ISIL.LocalVariable local:
                yield return local;
                yield break;

            case Cpp2IL.Core.ISIL.MemoryOperand memory:
                if (memory.Base != null)
                {
                    foreach (var local in LocalsIn(memory.Base))
                    {
                        yield return local;
                    }
                }

                if (memory.Index != null)
                {
                    foreach (var local in LocalsIn(memory.Index))
                    {
                        yield return local;
                    }
                }

                yield break;

            case Cpp2IL.Core.ISIL.AddressOfOperand address:
                foreach (var local in LocalsIn(address.Value))
                {
                    yield return local;
                }

                yield break;

            case Cpp2IL.Core.ISIL.FieldReference field:
                if (field.Local != null)
                {
                    yield return field.Local;
                }

                if (field.Parent != null)
                {
                    foreach (var local in LocalsIn(field.Parent))
                    {
                        yield return local;
                    }
                }

                yield break;

            case Cpp2IL.Core.ISIL.ElementReference element:
                foreach (var local in LocalsIn(element.Array))
                {
                    yield return local;
                }

                yield break;

            default:
                yield break;
        }
    }

    /// <summary>
    /// Uses the same traversal as LocalsIn but counts matches, so [rax+rax*4] checked for rax gives
    /// 2.
    /// </summary>
    internal static int CountOccurrences(object operand, Cpp2IL.Core.ISIL.LocalVariable value)
    {
        return operand switch
        {
            Cpp2IL.Core.ISIL.LocalVariable local => local == value ? 1 : 0,
            Cpp2IL.Core.ISIL.MemoryOperand memory => (memory.Base == null ? 0 : CountOccurrences(memory.Base, value)) +
                                                     (memory.Index == null ? 0 : CountOccurrences(memory.Index, value)),
            Cpp2IL.Core.ISIL.AddressOfOperand address => CountOccurrences(address.Value, value),
            Cpp2IL.Core.ISIL.FieldReference field => (field.Local != null && field.Local == value ? 1 : 0) +
                                                     (field.Parent == null ? 0 : CountOccurrences(field.Parent, value)),
            Cpp2IL.Core.ISIL.ElementReference element => CountOccurrences(element.Array, value),
            _ => 0,
        };
    }

    /// <summary>
    /// The row stays in the list as an operand-free Nop, so rows before and after keep their
    /// positions.
    /// </summary>
    internal static void Erase(Cpp2IL.Core.ISIL.Instruction row)
    {
        row.OpCode = Cpp2IL.Core.ISIL.OpCode.Nop;
        row.Operands = [];
    }

    /// <summary>
    /// Depth-first search over successors; a block reaches itself, and the seen set ends cycles.
    /// Blocks are checked against seen when popped rather than when pushed.
    /// </summary>
    internal static bool Reaches(Block from, Block to)
    {
        var seen = new HashSet<Block>();
        var open = new Stack<Block>();
        open.Push(from);
        while (open.TryPop(out var current))
        {
            if (current == to)
            {
                return true;
            }

            if (!seen.Add(current))
            {
                continue;
            }

            foreach (var successor in current.Successors)
            {
                open.Push(successor);
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike LocalsIn, a field reference yields only its root owner: its Parent chain if it has
    /// one, otherwise its Local. A null Base or Index falls to the default case and yields nothing.
    /// </summary>
    internal static IEnumerable<Cpp2IL.Core.ISIL.LocalVariable> RootLocalsIn(object value)
    {
        switch (value)
        {
            case Cpp2IL.Core.ISIL.LocalVariable local:
                yield return local;
                yield break;

            case Cpp2IL.Core.ISIL.MemoryOperand memory:
                foreach (var local in RootLocalsIn(memory.Base))
                {
                    yield return local;
                }

                foreach (var local in RootLocalsIn(memory.Index))
                {
                    yield return local;
                }

                yield break;

            case Cpp2IL.Core.ISIL.AddressOfOperand address:
                foreach (var local in RootLocalsIn(address.Value))
                {
                    yield return local;
                }

                yield break;

            case Cpp2IL.Core.ISIL.FieldReference field:
                // The cast to object lets ?? choose between two operand types of different kinds.
                foreach (var local in RootLocalsIn((object)field.Parent ?? field.Local))
                {
                    yield return local;
                }

                yield break;

            case Cpp2IL.Core.ISIL.ElementReference element:
                foreach (var local in RootLocalsIn(element.Array))
                {
                    yield return local;
                }

                yield break;

            default:
                yield break;
        }
    }

    /// <summary>
    /// Parses names such as "stack_-1C_2": the text after any second underscore is dropped, then
    /// "-1C" is read as hex 28 and negated to -28. "stack_20" gives 32. The minus sign is handled
    /// by hand because hex parsing does not accept a sign.
    /// </summary>
    internal static bool TryGetStackOffset(Cpp2IL.Core.ISIL.LocalVariable local, out int offset)
    {
        var register = local.Register.Name;
        if (!register.StartsWith("stack_", StringComparison.Ordinal))
        {
            offset = 0;
            return false;
        }

        var span = register.AsSpan("stack_".Length);
        var suffix = span.IndexOf('_');
        if (suffix >= 0)
        {
            span = span[..suffix];
        }

        var negative = span is ['-', ..];
        if (negative)
        {
            span = span[1..];
        }

        // A failed parse returns false with offset 0.
        if (!int.TryParse(span, NumberStyles.HexNumber, null, out offset))
        {
            return false;
        }

        if (negative)
        {
            offset = -offset;
        }

        return true;
    }

    /// <summary>
    /// Widens any boxed integral constant to long. A ulong above long.MaxValue, and any
    /// non-integral value such as char or bool, is rejected with value 0.
    /// </summary>
    private static bool TryGetIntegralConstant(object operand, out long value)
    {
        switch (operand)
        {
            case sbyte constant:
                value = constant;
                return true;

            case byte constant:
                value = constant;
                return true;

            case short constant:
                value = constant;
                return true;

            case ushort constant:
                value = constant;
                return true;

            case int constant:
                value = constant;
                return true;

            case uint constant:
                value = constant;
                return true;

            case long constant:
                value = constant;
                return true;

            case ulong constant when constant <= long.MaxValue:
                value = (long)constant;
                return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Replaces each character that is not a letter or digit with an underscore, keeping the
    /// length, so "a.b&lt;c&gt;" becomes "a_b_c_".
    /// </summary>
    private static string SanitizeName(string name)
    {
        return new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }
}
