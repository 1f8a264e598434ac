/*
 * Records which stack-slot arguments of x64 indirect calls can be traced back to a floating-point
 * method parameter, then checks those records again when a caller reads the arguments. Survey runs
 * over the method's control-flow graph, finds candidate calls, and walks each slot's local
 * backwards through single-definition pure copies using EntryValue. Proven slots are stored per
 * call instruction in a weak table. TryRead later replays the copy chain against a caller-supplied
 * definition map and only returns the recorded parameter local if the chain still ends there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using InstructionSets = Cpp2IL.Core.InstructionSets;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Attaches already recovered stack definitions to X64 import calls. A slot
/// contributes an argument only with a unique pure copy from the matching
/// 32-bit store marker into a local of its exact 4/8-byte floating-point CLR type.
/// </summary>
internal static class NativeStackScalarArguments
{
    internal static void Survey(MethodAnalysisContext method)
    {
        // Applies only to 64-bit PE binaries analysed with the X86 instruction set; anything else
        // leaves existing captures untouched.
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)
            return;
        var graph = method.ControlFlowGraph;
        var rows = graph.Instructions;
        // Stack arguments start at operand index 7, so slot 0 is operand 7 and slot 2 is operand
        // 9; a call qualifies only if some captured slot holds a typed R4 or R8 local.
        var calls = rows.Where(r => r.OpCode == OpCode.IndirectCall &&
            r.CapturedStackArguments > 0 && r.Operands.Skip(7).Take(r.CapturedStackArguments)
            .Any(o => o is LocalVariable { Type: { } t } && Width(t.Type) != 0)).ToArray();
        if (calls.Length == 0) return;
        // Maps each local to every row that writes it, so a local with more than one definition
        // can be rejected by array length.
        var definitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination).ToDictionary(g => g.Key, g => g.ToArray());
        // Block and index per instruction let later checks test ordering within a block without
        // rescanning.
        var places = new Dictionary<Instruction, (Block Block, int Index)>();
        foreach (var block in graph.Blocks)
            for (var i = 0; i < block.Instructions.Count; i++)
                places[block.Instructions[i]] = (block, i);
        // Computed lazily by EntryValue at most once and shared across all calls of this method.
        DominatorInfo dominators = null;
        foreach (var call in calls)
        {
            // Drops stale evidence from an earlier survey, so a call that no longer proves any
            // slot ends up with no entry.
            Captures.Remove(call);
            var evidence = new Evidence();
            for (var slot = 0; slot < call.CapturedStackArguments; slot++)
            {
                var operand = 7 + slot;
                // A slot is skipped unless its local has a sibling-independent float type and
                // exactly one defining row.
                if (operand >= call.Operands.Count || call.Operands[operand] is not LocalVariable
                    { TypeFromSiblingSlotVersion: false } input || input.Type is not { } inputType ||
                    Width(inputType.Type) == 0 || !definitions.TryGetValue(input, out var inputDefinitions) ||
                    inputDefinitions.Length != 1) continue;
                var copy = inputDefinitions[0];
                // The single definition must be a pure copy whose destination frame access has the
                // type's exact width (8 for R8). It must also sit earlier in the call's block with
                // only address-less Nops in between.
                if (!PureCopy(copy, out var source) || copy.Address == 0 ||
                    !method.FrameAccessWidths.TryGetValue((copy, 0), out var width) ||
                    width != Width(inputType.Type) ||
                    places[copy].Block != places[call].Block || places[copy].Index >= places[call].Index ||
                    places[copy].Block.Instructions.Skip(places[copy].Index + 1)
                        .Take(places[call].Index - places[copy].Index - 1)
                        .Any(r => r.OpCode != OpCode.Nop || r.Address != 0)) continue;

                // Traces the copy's source back toward a parameter, and the result is recorded
                // with the type used to prove it.
                var proven = EntryValue(source, copy, inputType.Type, method, definitions, places,
                    ref dominators);
                if (proven != null)
                    evidence.Slots.Add(slot, (proven, inputType.Type));
            }
            if (evidence.Slots.Count != 0) Captures.Add(call, evidence);
        }
    }

    /// <summary>
    /// Succeeds only for a slot that Survey proved, and only if the current definition chain still
    /// resolves to the same local.
    /// </summary>
    internal static bool TryRead(Instruction call, int slot,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, out object argument)
    {
        argument = null;
        var operand = 7 + slot;
        // Tail jumps and calls marked as tail-call candidates never yield a captured argument.
        if (call.NativeDirectTailJump || call.Operands.Contains("$tail-call-candidate") ||
            slot < 0 || slot >= call.CapturedStackArguments || operand >= call.Operands.Count ||
            !Captures.TryGetValue(call, out var evidence) ||
            !evidence.Slots.TryGetValue(slot, out var expected))
            return false;
        var current = call.Operands[operand];
        var seen = new HashSet<LocalVariable>();
        // Follows pure copies back through the supplied definitions, and a repeated local aborts
        // to avoid cycling.
        while (current is LocalVariable local && definitions.TryGetValue(local, out var row))
        {
            if (!seen.Add(local) || !PureCopy(row, out var source)) return false;
            current = source;
        }
        // The chain must end at the recorded local, which must keep its type and have no
        // definition of its own.
        if (current != expected.Item1 || expected.Item1.Type?.Type != expected.Item2 ||
            definitions.ContainsKey(expected.Item1)) return false;
        argument = expected.Item1;
        return true;
    }

    /// <summary>
    /// A Move with no numeric conversion or width extension whose second operand is a local, giving
    /// that local as the source.
    /// </summary>
    private static bool PureCopy(Instruction row, out LocalVariable source)
    {
        source = null;
        if (row.OpCode != OpCode.Move || row.NumericConversion != null ||
            row.WidthExtension != null || row.Operands.Count != 2 || row.Operands[1] is not LocalVariable copy)
            return false;
        source = copy;
        return true;
    }
    /// <summary>
    /// Non-float types give 0, which callers treat as ineligible.
    /// </summary>
    private static int Width(Il2CppTypeEnum type) => type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
        Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
        _ => 0
    };
    /// <summary>
    /// True when an operand takes the address of the input's register, directly or nested inside a
    /// memory operand.
    /// </summary>
    private static bool Escapes(object value, LocalVariable input)
    {
        return value switch
        {
            AddressOfOperand address => Addresses(address.Value, input),
            MemoryOperand memory => Escapes(memory.Base, input) || Escapes(memory.Index, input),
            _ => false
        };
    }
    /// <summary>
    /// Matches by register name, so any local sharing the input's register counts.
    /// </summary>
    private static bool Addresses(object value, LocalVariable input)
    {
        return value switch
        {
            LocalVariable local => local.Register.Name == input.Register.Name,
            FieldReference { Local: { } local } => local.Register.Name == input.Register.Name,
            MemoryOperand memory => Addresses(memory.Base, input) || Addresses(memory.Index, input),
            AddressOfOperand address => Addresses(address.Value, input),
            _ => false
        };
    }
    /// <summary>
    /// Keyed weakly by call instruction, so evidence is collected along with the instruction.
    /// </summary>
    private static readonly ConditionalWeakTable<Instruction, Evidence> Captures = new();
    private sealed class Evidence
    {
        internal readonly Dictionary<int, (LocalVariable Local, Il2CppTypeEnum Type)> Slots = new();
    }

    /// <summary>
    /// Returns the parameter local reached by walking pure copies backwards from local, or null if
    /// any step fails. Each step's definition must precede its use in the same block or dominate
    /// the use's block; a revisited local ends the walk with null.
    /// </summary>
    private static LocalVariable EntryValue(LocalVariable local, Instruction use, Il2CppTypeEnum type,
        MethodAnalysisContext method, Dictionary<LocalVariable, Instruction[]> definitions,
        Dictionary<Instruction, (Block Block, int Index)> places, ref DominatorInfo dominators)
    {
        var visited = new HashSet<LocalVariable>();
        while (visited.Add(local))
        {
            // Every link in the chain must carry exactly the requested float type.
            if (local.TypeFromSiblingSlotVersion || local.Type is not { } inputType ||
                inputType.Type != type) return null;
            if (!definitions.TryGetValue(local, out var rows))
            {
                // An undefined local counts only as an in-range parameter local of matching type
                // whose address is never taken anywhere in the method.
                if (local.ParameterIndex < 0 || local.ParameterIndex >= method.Parameters.Count ||
                    !method.ParameterLocals.Contains(local) ||
                    method.Parameters[local.ParameterIndex].ParameterType.Type != type ||
                    method.ControlFlowGraph.Instructions.Any(r => r.Operands.Any(o => Escapes(o, local))))
                    return null;
                return local;
            }
            // Intermediate copies need a single definition and a source-side frame access of the
            // type's width.
            if (rows.Length != 1 || !PureCopy(rows[0], out var source) ||
                !method.FrameAccessWidths.TryGetValue((rows[0], 1), out var width) || width != Width(type))
                return null;
            var definition = places[rows[0]];
            var read = places[use];
            if (definition.Block == read.Block ? definition.Index >= read.Index :
                !(dominators ??= DominatorInfo.ForDominanceQueries(method.ControlFlowGraph))
                    .Dominates(definition.Block, read.Block)) return null;
            (use, local) = (rows[0], source);
        }
        return null;
    }
}
