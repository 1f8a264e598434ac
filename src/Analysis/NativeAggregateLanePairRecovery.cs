/*
 * Recovers a struct of two floats that native code packs into the low two lanes of a vector
 * register and then either passes in an argument register to a void call or returns in RAX.
 * Prepare scans the native instructions for such lane pairs and checks the method's owned body. It
 * then binds each pair to its lifted rows, inserting a lane-1 move before the register copy, and
 * parks the captures per method until Take removes them. RunBeforeSparing keeps those inserted
 * rows through dead code elimination, then Run rewrites each copy into two field stores on a new
 * local of the struct type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using Disassembler = Cpp2IL.Core.Utils.X86Utils;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLanePairRecovery
{
    /// <summary>
    /// Keyed weakly by method, so captures left untaken do not keep a method context alive; Prepare
    /// overwrites any earlier entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MethodAnalysisContext, List<Capture>> Pending = new();
    /// <summary>
    /// Removes the entry as it reads it, so a second Take for the same method returns an empty
    /// list.
    /// </summary>
    internal static List<Capture> Take(MethodAnalysisContext method) { List<Capture>? result; Pending.TryGetValue(method, out result); Pending.Remove(method); return result ?? new(); }
    /// <summary>
    /// Returns the fields at offsets 0 and 4 of a struct with exactly two instance fields and an
    /// inline size of 8, or null if the type does not qualify.
    /// </summary>
    internal static FieldAnalysisContext[]? Fields(TypeAnalysisContext type)
    {
        if (type.GenericParameters.Count != 0 || type.OverrideAttributes is not null || type.OverrideBaseType is not null ||
            type.Fields.Count(static f => !f.IsStatic) != 2 || !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) || size != 8)
            return null;
        var result = new List<FieldAnalysisContext>();
        // Walks offsets 0 and 4; each must hold a public, writable float field with no overrides,
        // or the whole type is rejected.
        for (var offset = 0; offset < 8; offset += 4)
        {
            var field = FrameReturnCopyRecovery.FindExactInlineField(type, offset);
            if (field is null || field.OverrideAttributes is not null || field.OverrideFieldType is not null || field.OverrideOffset.HasValue || field.Visibility != System.Reflection.FieldAttributes.Public || (field.DefaultAttributes & System.Reflection.FieldAttributes.InitOnly) != 0 || field.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4)
                return null;
            result.Add(field);
        }
        return result.ToArray();
    }
    internal static void Prepare(MethodAnalysisContext method, IReadOnlyList<Iced.Intel.Instruction> native, List<Cpp2IL.Core.ISIL.Instruction> rows, List<ulong> addresses)
    {
        // Drops any stale captures first, so a method that no longer matches ends with nothing
        // pending.
        Pending.Remove(method);
        // rows and addresses are parallel lists and both get inserts below, so they must start
        // aligned.
        if (rows.Count != addresses.Count)
            return;
        // Tries every native index as both an argument-pair and a return-pair start, keeping only
        // the non-null pairs.
        var pairs = Enumerable.Range(0, native.Count).Select(i => NativeAggregateLanePairProof.Find(native, i, Array.Empty<ulong>())).Concat(Enumerable.Range(0, native.Count).Select(i => NativeAggregateLanePairProof.FindReturn(native, i, Array.Empty<ulong>()))).OfType<NativeAggregateLanePairProof.Pair>().ToArray();
        if (pairs.Length == 0)
            return;
        NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer, out var start, out var end, true);
        NativeBodyEquivalence.TryReadBody(method.AppContext.Binary, start, out var body);
        // The bytes read from the unwind range must fill the range, disassemble to the same
        // instructions as native, and have closed direct entries; otherwise nothing is bound.
        if (body.Length != (long)(end - start) || !X86JoinedLaneStoreRecovery.MatchesOwnedBody(native, Disassembler.Disassemble(body, start, false).ToArray(), out _) ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, start, checked((int)(end - start))))
            return;
        // Bind and BindReturns both insert rows, so each row index is looked up again rather than
        // reused.
        var captures = Bind(method, pairs, rows, addresses);
        captures.AddRange(BindReturns(method, pairs, rows, addresses));
        if (captures.Count != 0)
            Pending.Add(method, captures);
    }
    /// <summary>
    /// Handles pairs copied into RAX and returned, for a non-generic method whose return type
    /// passes Fields.
    /// </summary>
    internal static List<Capture> BindReturns(MethodAnalysisContext method, IReadOnlyList<NativeAggregateLanePairProof.Pair> pairs, List<Cpp2IL.Core.ISIL.Instruction> rows, List<ulong> addresses)
    {
        var result = new List<Capture>();
        if (method.Definition is null || method.OverrideReturnType is not null || method.OverrideAttributes is not null || method.GenericParameters.Count != 0 || Fields(method.ReturnType) is not { } fields)
            return result;
        // Return pairs are the ones whose argument register is RAX and whose target is 0.
        foreach (var proof in pairs.Where(static p => p.Argument == Iced.Intel.Register.RAX && p.Target == 0))
        {
            // Exactly one Return of rax at the pair's call address, and exactly one plain copy
            // from the vector register into rax at its move address, must exist; duplicates or
            // absence skip the pair.
            var terminal = rows.Where(r => r.Address == proof.Call && r.OpCode == OpCode.Return && r.Operands?.Count is 1 && r.Operands[0] is Register { Name: "rax" }).ToArray();
            var copy = rows.Where(r => r.Address == proof.Move && Plain(r) && r.Operands?.Count == 2 && r.Operands![0] is Register { Name: "rax" } && r.Operands[1] is Register source && source.Name == X86Utils.GetRegisterName(proof.Vector)).ToArray();
            if (terminal is not [var ret] || copy is not [var mov])
                continue;
            var first = Lane(proof.First); var second = Lane(proof.Second);
            if (first is null || second is null)
                continue;
            // A synthetic register named from the move address in hex (0x1A2B gives
            // PAIR_UPPER_1A2B) receives lane 1 of the vector, which holds the second float.
            var upper = new Cpp2IL.Core.ISIL.Instruction(0, OpCode.Move, new Register(null, $"PAIR_UPPER_{proof.Move:X}"), X86VectorLanes.Operand(X86Utils.GetRegisterName(proof.Vector), 1)) { Address = proof.Move };
            // Inserting at the copy's index places the lane-1 move directly before the copy, in
            // both lists.
            var index = rows.IndexOf(mov);
            rows.Insert(index, upper);
            addresses.Insert(index, proof.Move);
            // Argument 0 marks the return case; the method itself stands as the target.
            result.Add(new Capture(proof, mov, upper, ret, first, second, method, 0, method.ReturnType, fields));
        }
        return result;
        // A lane producer must be the single float add, subtract, multiply or divide at that
        // address that writes a register.
        Cpp2IL.Core.ISIL.Instruction? Lane(ulong at) { var found = rows.Where(r => r.Address == at && r.OpCode is OpCode.FAdd or OpCode.FSub or OpCode.FMul or OpCode.FDiv && r.Operands?.Count == 3 && r.Operands[0] is Register).ToArray(); return found is [var row] ? row : null; }
    }
    /// <summary>
    /// Handles pairs passed to a call: the target address must resolve to exactly one void,
    /// non-generic method, and the argument register must map to a parameter whose type passes
    /// Fields.
    /// </summary>
    internal static List<Capture> Bind(MethodAnalysisContext method, IReadOnlyList<NativeAggregateLanePairProof.Pair> pairs, List<Cpp2IL.Core.ISIL.Instruction> rows, List<ulong> addresses)
    {
        var result = new List<Capture>();
        foreach (var proof in pairs)
        {
            if (!method.AppContext.MethodsByAddress.TryGetValue(proof.Target, out var matches) || matches is not { Count: 1 } || matches[0] is not { Definition: not null, IsVoid: true, GenericParameters.Count: 0, OverrideReturnType: null, OverrideAttributes: null } target)
                continue;
            // The layout lists the call's operands in order; for an instance target, slot 0 is the
            // instance, hence the subtraction below.
            var layout = X64CallingConventionResolver.ResolveForManaged(target, false).ToArray();
            var argument = Array.FindIndex(layout, o => o is Register { Name: var n } && n == X86Utils.GetRegisterName(proof.Argument));
            // If the register is not in the layout, argument is -1, and parameterIndex is negative
            // and the pair is skipped.
            var parameterIndex = argument - (target.IsStatic ? 0 : 1);
            if (parameterIndex < 0 || parameterIndex >= target.Parameters.Count || target.Parameters[parameterIndex] is not { Definition: not null, OverrideParameterType: null } parameter || Fields(parameter.ParameterType) is not { } fields)
                continue;
            // A CallVoid row carries the target address plus one operand per layout slot, so its
            // count is layout.Length + 1.
            var calls = rows.Where(r => r.Address == proof.Call && r.OpCode == OpCode.CallVoid && r.Operands.Count == layout.Length + 1 && r.Operands[0] is ulong t && t == proof.Target).ToArray();
            var moves = rows.Where(r => r.Address == proof.Move && Plain(r) && r.Operands?.Count == 2 && r.Operands[0] is Register { Name: var destination } && destination == X86Utils.GetRegisterName(proof.Argument) && r.Operands[1] is Register { Name: var source } && source == X86Utils.GetRegisterName(proof.Vector)).ToArray();
            if (calls is not [var call] || moves is not [var mov])
                continue;
            var first = Lane(proof.First); var second = Lane(proof.Second);
            if (first is null || second is null)
                continue;
            var upper = new Cpp2IL.Core.ISIL.Instruction(0, OpCode.Move, new Register(null, $"PAIR_UPPER_{proof.Move:X}"), X86VectorLanes.Operand(X86Utils.GetRegisterName(proof.Vector), 1)) { Address = proof.Move };
            var index = rows.IndexOf(mov); rows.Insert(index, upper); addresses.Insert(index, proof.Move);
            // argument + 1 is the register's operand index in the call row, past the target
            // address in slot 0.
            result.Add(new Capture(proof, mov, upper, call, first, second, target, argument + 1, parameter.ParameterType, fields));
        }
        return result;
        Cpp2IL.Core.ISIL.Instruction? Lane(ulong at) { var found = rows.Where(r => r.Address == at && r.OpCode is OpCode.FAdd or OpCode.FSub or OpCode.FMul or OpCode.FDiv && r.Operands?.Count == 3 && r.Operands[0] is Register).ToArray(); return found is [var row] ? row : null; }
    }
    /// <summary>
    /// The lane-1 rows have no reader yet, so they are retained while dead code elimination runs;
    /// without that they would be removed and Run would skip every capture.
    /// </summary>
    internal static bool RunBeforeSparing(MethodAnalysisContext method, IReadOnlyList<Capture> captures, List<Cpp2IL.Core.ISIL.Instruction> frameRoots)
    {
        if (captures.Count == 0) return false;
        using (method.ControlFlowGraph.RetainForRecovery(captures.Select(c => c.Upper)))
            DeadCodeEliminator.Run(method, frameRoots);
        return Run(method, captures);
    }
    internal static bool Run(MethodAnalysisContext method, IReadOnlyList<Capture> captures)
    {
        var graph = method.ControlFlowGraph; var rows = graph.Instructions;
        // Only locals written by exactly one row are traced, so a multiply-assigned local fails
        // Unwrap and Floating.
        var definitions = rows.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var dominators = DominatorInfo.ForDominanceQueries(graph); var changed = false;
        foreach (var capture in captures)
        {
            // After lifting, the copy must read and write locals and the lane-1 move must read a
            // local, and all rows must still be in the graph with the consumer using the copy's
            // destination.
            if (!rows.Contains(capture.Move) || !rows.Contains(capture.Upper) || !rows.Contains(capture.Call) || capture.Move.Operands is not [LocalVariable destination, LocalVariable value] || capture.Upper.Operands is not [LocalVariable high, LocalVariable source] || capture.First.Destination is not LocalVariable firstDestination || capture.Second.Destination is not LocalVariable secondDestination || !rows.Contains(capture.First) || !rows.Contains(capture.Second) || !Plain(capture.Move) || !Plain(capture.Upper) || !Consumer(capture, destination))
                continue;
            var block = graph.FindBlockByInstruction(capture.Move);
            // Requires lane-1 move, copy and consumer in one block in that order, the destination
            // read in exactly one other operand, each copied value traceable to its lane producer,
            // and both producers proven float.
            if (!ReferenceEquals(graph.FindBlockByInstruction(capture.Upper), block) || block!.Instructions.IndexOf(capture.Upper) >= block.Instructions.IndexOf(capture.Move) || block.Instructions.IndexOf(capture.Move) >= block.Instructions.IndexOf(capture.Call) || rows.Where(r => !ReferenceEquals(r, capture.Move)).SelectMany(r => r.Operands).Count(o => Contains(o, destination)) != 1 || !Unwrap(value, firstDestination) || !Unwrap(source, secondDestination) || !Vector(capture.First) || !Vector(capture.Second) || !Floating(method, firstDestination, definitions, new()) || !Floating(method, secondDestination, definitions, new()))
                continue;
            // A producer in another block must dominate the copy's block; in the same block it
            // must come earlier.
            bool Vector(Cpp2IL.Core.ISIL.Instruction producer) { var pb = graph.FindBlockByInstruction(producer); return !ReferenceEquals(pb, block) ? dominators.Dominates(pb!, block!) : block!.Instructions.IndexOf(producer) < block.Instructions.IndexOf(capture.Move); }
            // Follows plain copies made at the pair's pack address back to the expected producer;
            // a repeat, a local without a single definition, or any other row fails.
            bool Unwrap(LocalVariable current, LocalVariable expected)
            {
                var seen = new HashSet<LocalVariable>();
                while (!ReferenceEquals(current, expected))
                {
                    if (!seen.Add(current) || !definitions.TryGetValue(current, out var row) || !Plain(row) || row.Address != capture.Proof.Pack || row.Operands[1] is not LocalVariable next)
                        return false;
                    current = next;
                }
                return true;
            }
            // The name uses the current local count, so each new local gets a distinct suffix.
            var variable = new LocalVariable($"native_pair_{method.Locals.Count}", new Register(null, $"native_pair_{method.Locals.Count}"), capture.Type);
            method.Locals.Add(variable);
            var index = block!.Instructions.IndexOf(capture.Move);
            // The low lane goes to the field at offset 0 and the upper-lane value to offset 4,
            // each as a 4-byte store before the copy.
            block.Instructions.Insert(index++, new Cpp2IL.Core.ISIL.Instruction(capture.Move.Index, OpCode.Move, new FieldReference(capture.Fields[0], variable) { NativeWidth = 4 }, value) { Address = capture.Proof.Move });
            block.Instructions.Insert(index, new Cpp2IL.Core.ISIL.Instruction(capture.Move.Index, OpCode.Move, new FieldReference(capture.Fields[1], variable, 4) { NativeWidth = 4 }, high) { Address = capture.Proof.Move });
            // The copy now moves the whole struct local, and the destination takes the struct type
            // so the consumer sees one aggregate.
            capture.Move.Operands[1] = variable;
            destination.Type = capture.Type;
            changed = true;
        }
        return changed;
    }
    /// <summary>
    /// Argument 0 requires a Return of the destination; otherwise the call's operand at Argument
    /// must be the destination, and slot 0 must be the target address or target method.
    /// </summary>
    private static bool Consumer(Capture capture, LocalVariable destination) => capture.Argument == 0 ? capture.Call.OpCode == OpCode.Return && capture.Call.Operands.Count == 1 && ReferenceEquals(capture.Call.Operands[0], destination) : capture.Call.OpCode == OpCode.CallVoid && capture.Call.Operands.Count > capture.Argument && ReferenceEquals(capture.Call.Operands[capture.Argument], destination) && (capture.Call.Operands[0] is ulong t && t == capture.Proof.Target || ReferenceEquals(capture.Call.Operands[0], capture.Target));
    /// <summary>
    /// A move counts as plain only with two operands and no numeric conversion or width extension.
    /// </summary>
    private static bool Plain(Cpp2IL.Core.ISIL.Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.NumericConversion is null && row.WidthExtension is null;
    /// <summary>
    /// Proves a value is a float by tracing through single definitions: plain copies are followed,
    /// float arithmetic needs an R4 domain and float inputs, and a call must target methods
    /// returning float.
    /// </summary>
    internal static bool Floating(MethodAnalysisContext method, object? value, IReadOnlyDictionary<LocalVariable, Cpp2IL.Core.ISIL.Instruction> definitions, HashSet<LocalVariable> path)
    {
        static bool OriginalFloat(MethodAnalysisContext target) => target.Definition is not null && target.OverrideReturnType is null && target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4;
        if (value is float) return true;
        // A 4-byte constant memory operand is accepted only if its address lies in read-only data.
        if (value is MemoryOperand { IsConstant: true, ValueSize: 4 } constant) return method.AppContext.Binary.IsInReadOnlyData((ulong)constant.Addend, 4);
        // path holds the locals being traced, so a cycle returns false; the finally removes the
        // local so sibling branches may revisit it.
        if (value is not LocalVariable local || !path.Add(local)) return false;
        try { return definitions.TryGetValue(local, out var row) && (Plain(row) ? Floating(method, row.Operands[1], definitions, path) : row.OpCode is OpCode.FAdd or OpCode.FSub or OpCode.FMul or OpCode.FDiv ? row.FloatingDomain?.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 && row.Operands.Count == 3 && Floating(method, row.Operands[1], definitions, path) && Floating(method, row.Operands[2], definitions, path) : row.Operands[0] is MethodAnalysisContext target ? OriginalFloat(target) : row.Operands[0] is ulong address && method.AppContext.MethodsByAddress.TryGetValue(address, out var targets) && targets.Count != 0 && targets.All(OriginalFloat)); }
        finally { path.Remove(local); }
    }
    /// <summary>
    /// Searches an operand and the registers inside memory, field and address-of operands for the
    /// local.
    /// </summary>
    private static bool Contains(object? operand, LocalVariable local) => operand switch { LocalVariable value => ReferenceEquals(value, local), MemoryOperand memory => Contains(memory.Base, local) || Contains(memory.Index, local), FieldReference field => ReferenceEquals(field.Local, local), AddressOfOperand address => Contains(address.Value, local), _ => false };
    /// <summary>
    /// Argument is the consumer's operand index, with 0 for a return; Type and Fields describe the
    /// struct that replaces the copied value.
    /// </summary>
    internal sealed record Capture(NativeAggregateLanePairProof.Pair Proof, Cpp2IL.Core.ISIL.Instruction Move, Cpp2IL.Core.ISIL.Instruction Upper, Cpp2IL.Core.ISIL.Instruction Call, Cpp2IL.Core.ISIL.Instruction First, Cpp2IL.Core.ISIL.Instruction Second, MethodAnalysisContext Target, int Argument, TypeAnalysisContext Type, FieldAnalysisContext[] Fields);
}
