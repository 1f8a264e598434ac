/*
 * Collects diagnostic rows about slots that every pair of predecessors of a merge block stores
 * into, and writes them as a sorted tab-separated file. It is active only when the
 * CPP2IL_DUPSTORE_CENSUS variable names an output path. Record may add rows from several callers
 * into a concurrent bag, and Write later sorts them ordinally so the output does not depend on
 * call order. Each row classifies the store pair by destination kind, arm geometry, value
 * equality, arm contents, zero shape and a foldability verdict derived from the branch that chose
 * between the arms.
 */
#nullable enable

using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class DuplicatedStoreCensus
{
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_DUPSTORE_CENSUS");
    private static readonly System.Collections.Concurrent.ConcurrentBag<string> Rows = [];

    public static bool Enabled => OutputPath != null;

    /// <summary>
    /// Checks each unordered pair of predecessors once, skipping the merge block itself. A pair is
    /// a diamond when both arms have the same single predecessor, which is not the merge, and each
    /// arm has one successor. Any other pair is reported as reconverging.
    /// </summary>
    public static void Record(ISILControlFlowGraph cfg, MethodAnalysisContext method, string stage)
    {
        foreach (var merge in cfg.Blocks)
        {
            if (merge.Predecessors.Count < 2)
                continue;
            for (var first = 0; first < merge.Predecessors.Count; first++)
            for (var second = first + 1; second < merge.Predecessors.Count; second++)
            {
                var predecessorA = merge.Predecessors[first];
                var predecessorB = merge.Predecessors[second];
                if (ReferenceEquals(predecessorA, predecessorB) || ReferenceEquals(predecessorA, merge) || ReferenceEquals(predecessorB, merge))
                    continue;
                var storesA = LastStores(predecessorA);
                if (storesA.Count == 0) continue;
                var storesB = LastStores(predecessorB);
                foreach (var (slot, storeA) in storesA)
                    if (storesB.TryGetValue(slot, out var storeB))
                    {
                        var common = predecessorA.Predecessors.Count == 1 && predecessorB.Predecessors.Count == 1
                                     && ReferenceEquals(predecessorA.Predecessors[0], predecessorB.Predecessors[0])
                            ? predecessorA.Predecessors[0]
                            : null;
                        var diamond = common != null && !ReferenceEquals(common, merge)
                                                     && predecessorA.Successors.Count == 1 && predecessorB.Successors.Count == 1;
                        Rows.Add(string.Join('\t', stage, Kind(storeA.Operands[0]), diamond ? "diamond" : "reconverge",
                            SameValue(storeA, storeB) ? "same" : "differs",
                            Clean(predecessorA, storeA) && Clean(predecessorB, storeB) ? "clean-arms" : "busy-arms",
                            Shape(storeA.Operands[1], storeB.Operands[1]),
                            Foldable(cfg, predecessorA, storeA, predecessorB, storeB),
                            merge.Instructions.Any(instruction => instruction.OpCode == OpCode.Phi) ? "has-phi" : "no-phi",
                            method.DeclaringType?.Name ?? "-", method.Name, slot, merge.ID.ToString()));
                    }
            }
        }
    }

    /// <summary>
    /// Keeps the last move per slot key, so an earlier store to the same slot in the block is
    /// overwritten. Moves whose destination has no key are ignored.
    /// </summary>
    private static Dictionary<string, Instruction> LastStores(Block block)
    {
        var result = new Dictionary<string, Instruction>(StringComparer.Ordinal);
        foreach (var instruction in block.Instructions)
            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count >= 2 && Key(instruction.Operands[0]) is { } key)
                result[key] = instruction;
        return result;
    }

    /// <summary>
    /// Static fields, field chains and raw memory operands get separate prefixes, so equal text
    /// from different kinds never collides.
    /// </summary>
    private static string? Key(object destination) => destination switch
    {
        FieldAnalysisContext f => $"S:{f.DeclaringType.Name}::{f.Name}",
        FieldReference f => $"F:{Path(f)}",
        MemoryOperand m => $"M:{m}",
        _ => null,
    };

    /// <summary>
    /// Builds the path recursively from the outermost parent, e.g. a field reached through a parent
    /// field on local x yields x.Outer::a.Inner::b, using declaring type names.
    /// </summary>
    private static string Path(FieldReference field) =>
        (field.Parent != null ? Path(field.Parent) + "." : field.Local != null ? field.Local.Name + "." : "") + $"{field.Field.DeclaringType.Name}::{field.Field.Name}";

    private static string Kind(object destination) => destination is FieldAnalysisContext or FieldReference { IsStaticRooted: true } ? "static-field" : destination is FieldReference ? "instance-field" : "memory";

    /// <summary>
    /// Needs exactly one zero store; two zeros or two non-zeros give unproven. The zero arm's
    /// single predecessor must end in a conditional jump on a selector defined once by CheckEqual
    /// or CheckNotEqual. Exactly one arm must be the jump target, and the zero arm is the target
    /// only for CheckEqual. The compared local, taken from the side opposite a zero, is then
    /// matched against the stored value, either directly or through one cast or conversion.
    /// </summary>
    private static string Foldable(ISILControlFlowGraph cfg, Block a, Instruction storeA, Block b, Instruction storeB)
    {
        if (IsZero(storeA.Operands[1]) == IsZero(storeB.Operands[1])) return "unproven";
        var (zeroArm, valueArm, value) = IsZero(storeA.Operands[1])
            ? (a, b, storeB.Operands[1])
            : (b, a, storeA.Operands[1]);
        if (zeroArm.Predecessors is not [var predecessor]
            || predecessor.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block jumpTarget, LocalVariable selector] }
            || SoleDefinition(cfg, selector) is not { OpCode: OpCode.CheckEqual or OpCode.CheckNotEqual, Operands.Count: >= 3 } comparison
            || ReferenceEquals(zeroArm, jumpTarget) == ReferenceEquals(valueArm, jumpTarget)
            || ReferenceEquals(zeroArm, jumpTarget) != (comparison.OpCode == OpCode.CheckEqual))
            return "unproven";
        if ((IsZero(comparison.Operands[2]) ? comparison.Operands[1] : IsZero(comparison.Operands[1]) ? comparison.Operands[2] : null) is not LocalVariable dispatched || valueArm.Predecessors.Count != 1)
            return "unproven";
        if (Equals(value, dispatched)) return "direct";
        if (value is LocalVariable converted
            && SoleDefinition(cfg, converted) is { OpCode: OpCode.NumericConversion or OpCode.Cast or OpCode.PointerCast } definition
            && definition.Operands.Count >= 2 && Equals(definition.Operands[1], dispatched))
            return valueArm.Instructions.Contains(definition) ? "cast-in-arm" : "cast-upstream";
        return "unproven";
    }

    /// <summary>
    /// Treats the first operand of any non-jump instruction as a definition. It returns null both
    /// when the local has no definition and when it has more than one.
    /// </summary>
    private static Instruction? SoleDefinition(ISILControlFlowGraph cfg, LocalVariable local)
    {
        Instruction? definition = null;
        foreach (var block in cfg.Blocks)
        foreach (var instruction in block.Instructions)
        {
            if (instruction.Operands.Count == 0 || !Equals(instruction.Operands[0], local)
                || instruction.OpCode is OpCode.Jump or OpCode.ConditionalJump)
                continue;
            if (definition != null) return null;
            definition = instruction;
        }
        return definition;
    }

    private static string Shape(object left, object right) =>
        IsZero(left) && IsZero(right) ? "zero-zero" : IsZero(left) || IsZero(right) ? "zero-value" : "value-value";

    /// <summary>
    /// A null operand counts as zero, and so do boxed zero int, long, uint and ulong values; other
    /// zero types such as short or double do not.
    /// </summary>
    private static bool IsZero(object? operand) => operand is null or 0 or 0L or 0UL or 0U;

    /// <summary>
    /// Falls back to comparing text forms, treating null as empty text, so operands that are
    /// distinct objects but print alike count as the same value.
    /// </summary>
    private static bool SameValue(Instruction a, Instruction b) =>
        Equals(a.Operands[1], b.Operands[1])
        || (a.Operands[1]?.ToString() ?? "") == (b.Operands[1]?.ToString() ?? "");

    /// <summary>
    /// An arm is clean when, apart from the store itself, it holds only nops, jumps and two-operand
    /// moves into locals.
    /// </summary>
    private static bool Clean(Block arm, Instruction store) => arm.Instructions.All(instruction =>
        ReferenceEquals(instruction, store) || instruction.OpCode is OpCode.Nop or OpCode.Jump
        || instruction.OpCode == OpCode.Move && instruction.Operands is [LocalVariable, _]);

    /// <summary>
    /// Does nothing when no path is configured. Otherwise it overwrites the file, and the header
    /// columns follow the same order as the fields joined in Record.
    /// </summary>
    public static void Write()
    {
        if (OutputPath is not { } path) return;
        using var writer = new StreamWriter(path);
        writer.WriteLine("stage\tkind\tgeometry\tvalues\tarms\tvalueshape\tfoldable\tphi\ttype\tmethod\tslot\tmerge");
        foreach (var row in Rows.OrderBy(row => row, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
