using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>The straight-line walk from a delegate allocation to its constructor call (see <see cref="ReachesCall"/>).</summary>
    private sealed partial class DelegateCallScan
    {
        public HashSet<Block> visited;
        public Block block;
        public int offset;
        public Instruction call;
        public MetadataDelegateBinding binding;
    }

    private sealed partial class TraceReader
    {
        internal TraceReader Clone() => Copy();

        /// <summary>The reader for one side of a decision: a copy, so sibling edges keep separate values.</summary>
        internal TraceReader CreateEdge(ConstructorPathCondition condition) => Copy();

        /// <summary>Reads one row for its values only; the effect it records is not needed.</summary>
        internal bool Process(Instruction row) => Read(row, out _);
    }

    internal sealed partial record ConstructorPathCondition
    {
        internal ConstructorPathCondition Invert() => this with { Taken = !Taken };

        /// <summary>A condition operand as a 32-bit value (int or uint), a parameter slot read from the bindings; null when unknown.</summary>
        internal object? Read(object? value, object?[] bindings)
        {
            if (value is ParameterSlot slot)
                value = slot.Index >= 0 && slot.Index < bindings.Length ? bindings[slot.Index] : null;
            return value switch
            {
                int or uint => value,
                long wide when wide is >= int.MinValue and <= uint.MaxValue => unchecked((uint)wide),
                ulong narrow when narrow <= uint.MaxValue => (uint)narrow,
                _ => null,
            };
        }
    }

    /// <summary>
    /// A node of a constructor's control profile. A node also stands for the block it starts in
    /// (<see cref="Block"/>), entered through the predecessor edge <see cref="IncomingEdgeIndex"/>.
    /// </summary>
    internal partial record ConstructorControlNode
    {
        internal Block? Block { get; init; }
        internal int IncomingEdgeIndex { get; init; }

        public static implicit operator Block(ConstructorControlNode node) => node.Block!;
    }

    /// <summary>The stack slot a straight run writes its stack-passed allocation through: the local holding it and its offset.</summary>
    internal sealed record ConstructorStackTarget(LocalVariable? StackAllocationDestination, long StackAllocationOffset);

    /// <summary>
    /// A straight run of rows in <see cref="ConstructorControlNode.Block"/>, left through the successor edge
    /// <see cref="SuccessorEdgeIndex"/> to <see cref="Successor"/>, or at the constructor's end.
    /// </summary>
    internal sealed record ConstructorControlSequence(
        List<TraceEffect> Effects,
        ConstructorStackTarget Target,
        int SuccessorEdgeIndex = 0,
        ConstructorControlNode? Successor = null,
        bool ReachesConstructorEnd = false) : ConstructorControlNode(Effects);

    /// <summary>The return row at <see cref="Index"/> of the node's block, returning <see cref="Result"/>.</summary>
    internal sealed record ConstructorControlReturn(List<TraceEffect> Effects, object? Result, int Index) : ConstructorControlNode(Effects);

    /// <summary>A two-way branch of the node's block on <see cref="NormalCondition"/>: taken successor first, fallthrough second.</summary>
    internal sealed record ConstructorControlDecision(
        List<TraceEffect> Effects,
        ConstructorPathCondition? NormalCondition,
        List<ConstructorControlSuccessor> Successors) : ConstructorControlNode(Effects, NormalCondition);

    /// <summary>
    /// One side of a decision: its block, the subtree traced from it (if any), and the parameter binding the edge
    /// performs (if any).
    /// </summary>
    internal sealed record ConstructorControlSuccessor(Block? Block, ConstructorControlNode? Root = null, ConstructorControlOperation? Operation = null);

    /// <summary>An edge's binding of constructor argument <see cref="Argument"/>: <see cref="Parameter"/> receives <see cref="Value"/>.</summary>
    internal sealed record ConstructorControlOperation(ConstructorControlParameter Parameter, object? Value, int Argument);

    /// <summary>The local a bound constructor parameter is held in.</summary>
    internal sealed record ConstructorControlParameter(LocalVariable Destination);

    /// <summary>
    /// A call row read as a field store: the GC write-barrier helper storing a value the reader knows into a field
    /// or memory cell of an object it knows. The store's destination and value must both resolve.
    /// </summary>
    private static bool TryReadInstructionFieldSet(TraceReader reader, Instruction row)
    {
        if (row.OpCode != OpCode.Call || row.NumericConversion is not null ||
            row.Operands is not [string helper, _, var field, var value] ||
            helper is not ("il2cpp_gc_wbarrier_set_field" or "il2cpp_codegen_write_barrier" or "GC.WriteBarrier"))
            return false;
        return reader.ReadValue(field) is TraceField or TraceMemory && reader.ReadValue(value) is not null;
    }

    /// <summary>
    /// A call row read as a nested constructor call: an instance constructor (named by the row or by the call map)
    /// run on an object the reader knows, with every argument readable, whose analysed body (when there is one) fits
    /// within <paramref name="budget"/> rows and has no exceptional entries. Its void result becomes unavailable.
    /// </summary>
    private static bool TryReadConstructorCall(TraceReader reader, Instruction row, IReadOnlyDictionary<ulong, MethodAnalysisContext> calls, int budget)
    {
        if (row.OpCode != OpCode.Call || row.NumericConversion is not null || row.Operands.Count < 3)
            return false;
        var constructor = row.Operands[0] as MethodAnalysisContext
                          ?? (row.Address != 0 && calls.TryGetValue(row.Address, out var mapped) ? mapped : null);
        if (constructor is not { Name: ".ctor", IsStatic: false } ||
            row.Operands.Count < 3 + constructor.Parameters.Count ||
            reader.ReadValue(row.Operands[2]) is not (TraceNode or TraceRoot))
            return false;
        foreach (var argument in row.Operands.Skip(3).Take(constructor.Parameters.Count))
            if (argument is not string && reader.ReadValue(argument) is null)
                return false;
        if (constructor.ControlFlowGraph is { } body &&
            (body.ExceptionalEntries.Count != 0 || body.Instructions.Count > budget))
            return false;
        if (row.Operands[1] is LocalVariable result)
            reader.Values[result] = UnavailableTraceValue;
        return true;
    }

    /// <summary>
    /// Whether the native entry at <paramref name="dominator"/> runs before the one at <paramref name="entry"/> on the
    /// inlined initializer's path: the compiler lays such an initializer out straight, so within it an entry dominates
    /// exactly the entries at or after its address.
    /// </summary>
    private static bool DispatchEntryDominates(ulong dominator, ulong entry) => dominator != 0 && entry != 0 && dominator <= entry;

    private static ConstructorControlNode? ReadControlNode(Block block, TraceReader reader, HashSet<Block> visited, ISILControlFlowGraph graph, ref int budget)
    {
        var state = new ControlNodeScope(graph, budget);
        var node = BuildControlNode(block, reader, visited, ref state);
        budget = state.budget;
        if (node is null) return null;
        // The graph's empty entry leads to the constructor's first block, where a call site's inlined copy goes on
        // after its allocation.
        while (block.Instructions.Count == 0 && block.Successors is [var first])
            block = first;
        return ShapeControlNode(node, block, 0, new HashSet<Block>());
    }

    /// <summary>
    /// The tracer's form of a node <see cref="BuildControlNode"/> read from <paramref name="block"/>, entered by predecessor
    /// edge <paramref name="incoming"/>. A branch becomes a decision whose successors are its taken target and fallthrough,
    /// each with the subtree read from it, or none where that block only returns (it is then the exit itself). A block run
    /// straight on becomes a sequence into its one successor; it reaches the constructor's end when that successor only
    /// returns, or when it returns itself (left into the graph's exit block). The builder carries the effects of a
    /// straight run in the node the run ends in, so the same node is walked on until its branch or return. Null for the
    /// end itself: a block of nothing but its return.
    /// </summary>
    private static ConstructorControlNode? ShapeControlNode(ConstructorControlNode node, Block block, int incoming, HashSet<Block> path)
    {
        if (OnlyReturns(block) || !path.Add(block)) return null;
        var noTarget = new ConstructorStackTarget(null, 0);
        if (block.Instructions.Any(row => row.OpCode == OpCode.Return))
        {
            if (node.Branch is not null || block.Successors is not [var exit]) return null;
            var end = new ConstructorControlNode([]) { Block = exit, IncomingEdgeIndex = exit.Predecessors.IndexOf(block) };
            return new ConstructorControlSequence(node.Effects, noTarget, end.IncomingEdgeIndex, end, true) { Block = block, IncomingEdgeIndex = incoming };
        }

        if (block.Instructions.LastOrDefault() is { OpCode: OpCode.ConditionalJump, Operands: [Block target, _] })
        {
            if (node is not { Branch: { } condition, Taken: { } taken, NotTaken: { } notTaken } || block.Successors.Count != 2)
                return null;
            var successors = new List<ConstructorControlSuccessor>();
            foreach (var (next, subtree) in new[] { (target, taken), (block.Successors.Single(other => !ReferenceEquals(other, target)), notTaken) })
            {
                var root = ShapeControlNode(subtree, next, next.Predecessors.IndexOf(block), [.. path]);
                if (root is null && !OnlyReturns(next)) return null;
                successors.Add(new(next, root));
            }

            return new ConstructorControlDecision(node.Effects, condition, successors) { Block = block, IncomingEdgeIndex = incoming };
        }

        if (block.Successors is not [var successor]) return null;
        var edge = successor.Predecessors.IndexOf(block);
        if (OnlyReturns(successor))
            return new ConstructorControlSequence(node.Effects, noTarget, edge, new ConstructorControlNode([]) { Block = successor, IncomingEdgeIndex = edge }, true)
                { Block = block, IncomingEdgeIndex = incoming };
        return ShapeControlNode(node, successor, edge, path) is { } following
            ? new ConstructorControlSequence([], noTarget, edge, following) { Block = block, IncomingEdgeIndex = incoming }
            : null;

        static bool OnlyReturns(Block candidate) =>
            candidate.Instructions.Count != 0 && candidate.Instructions.All(row => row.OpCode is OpCode.Nop or OpCode.Return);
    }

    private static bool EvaluationOrderProof(int offset, Block block, HashSet<Block> visited, Instruction call, LocalVariable? capturedOwner, MetadataDelegateBinding binding,
        ISILControlFlowGraph graph, Dictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> ambiguous, DominatorInfo? dominators)
    {
        var scope = new DefinitionScope { definitions = definitions, graph = graph, dominators = dominators ?? new DominatorInfo(graph), ambiguous = ambiguous };
        return new DelegateCallScan { offset = offset, block = block, visited = visited, call = call, binding = binding }.ReachesCall(ref scope);
    }

    private static object? ResolveOperand(object? value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, ISet<LocalVariable> ambiguous)
    {
        var state = new MoveChainScope(definitions, ambiguous);
        return FollowUnambiguousMoves(value, ref state);
    }

    private static object? TraceOperand(object? value, Instruction use, ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var state = new DominatedValueScope(definitions, graph);
        return FollowDominatingMoves(value, use, ref state);
    }

    /// <summary>A row other than the constructor call that reads the allocated object.</summary>
    private static bool ReferencesAllocatorValue(Instruction instruction, LocalVariable allocated, Instruction call)
        => !ReferenceEquals(instruction, call) && instruction.Reads(allocated);

    private static bool RowReads(Instruction row, LocalVariable local) => row.Reads(local);

    private static void ReportDelegateBlocker(string reason, Instruction allocation)
    {
        var state = new InlineDelegateScope(allocation);
        RecordInlineDelegateNote(reason, ref state);
    }

    /// <summary>Logs a refused control trace when probing; always false, the refusal.</summary>
    private static bool Trace(string reason)
    {
        if (Probe && reason.Length != 0)
            Logger.InfoNewline("ctortrace\t" + reason, "BareAlloc");
        return false;
    }

    private static TypeAnalysisContext SubstituteGenericArguments(TypeAnalysisContext type, IReadOnlyList<TypeAnalysisContext> arguments)
        => GenericInstantiation.Instantiate(type, arguments, Array.Empty<TypeAnalysisContext>());

    /// <summary>
    /// The class a value reads from the constructor's metadata: the method info's klass (the declaring class), or a class
    /// (or array) entry of that klass's RGCTX data, closed over the constructor's generic arguments. Each move followed must
    /// be the unique, dominating definition, and is added to <paramref name="consumed"/>.
    /// </summary>
    private static TypeAnalysisContext? TryReadClass(object? value, Instruction use, ConcreteGenericMethodAnalysisContext constructor, long klassOffset,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, DominatorInfo dominance, HashSet<Instruction> consumed, HashSet<LocalVariable> seen)
        => ReadMetadataStage(value, use, constructor, klassOffset, definitions, dominance, consumed, seen, out var type) is MetadataStage.Class or MetadataStage.Entry ? type : null;

    /// <summary>The memory cell a static-fields address is loaded from, with its loading row.</summary>
    private static bool TryTraceStaticLocation(object? value, Instruction use, ConcreteGenericMethodAnalysisContext constructor, long klassOffset,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, DominatorInfo dominance, HashSet<Instruction> consumed, HashSet<LocalVariable> seen,
        out object? parentValue, out Instruction parent)
    {
        parentValue = null;
        parent = null!;
        while (value is LocalVariable local && DominatingMove(local, use, definitions, dominance, seen) is { } definition)
        {
            consumed.Add(definition);
            if (definition.Operands[1] is MemoryOperand cell)
            {
                parentValue = cell;
                parent = definition;
                return true;
            }

            value = definition.Operands[1];
            use = definition;
        }

        return false;
    }

    private enum MetadataStage
    {
        None,
        MethodInfo,
        Class,
        Table,
        Entry,
    }

    private static MetadataStage ReadMetadataStage(object? value, Instruction use, ConcreteGenericMethodAnalysisContext constructor, long klassOffset,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, DominatorInfo dominance, HashSet<Instruction> consumed, HashSet<LocalVariable> seen, out TypeAnalysisContext? type)
    {
        type = null;
        switch (value)
        {
            case LocalVariable { IsMethodInfo: true }:
                return MetadataStage.MethodInfo;
            case LocalVariable local when DominatingMove(local, use, definitions, dominance, seen) is { } definition:
                consumed.Add(definition);
                return ReadMetadataStage(definition.Operands[1], definition, constructor, klassOffset, definitions, dominance, consumed, seen, out type);
            case MemoryOperand { Index: null, Scale: 0, ValueSize: 8, Addend: >= 0, IsRecoveredLane: false, IsWholeValueCopy: false, IsExactWidthView: false } cell:
                var owner = ReadMetadataStage(cell.Base, use, constructor, klassOffset, definitions, dominance, consumed, seen, out _);
                if (owner == MetadataStage.MethodInfo && cell.Addend == klassOffset && constructor.DeclaringType is { } declaring)
                {
                    type = declaring;
                    return MetadataStage.Class;
                }

                if (owner == MetadataStage.Class && cell.Addend <= uint.MaxValue && Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)cell.Addend, constructor.AppContext.MetadataVersion))
                    return MetadataStage.Table;
                if (owner == MetadataStage.Table && cell.Addend % 8 == 0 && cell.Addend / 8 <= int.MaxValue &&
                    GenericContextMethodRecovery.ResolveClosedConstructorClassForProof(constructor, (int)(cell.Addend / 8), false) is { } entry)
                {
                    type = entry;
                    return MetadataStage.Entry;
                }

                return MetadataStage.None;
            default:
                return MetadataStage.None;
        }
    }

    /// <summary>The local's unique plain move definition, when it runs before <paramref name="use"/> on every path.</summary>
    private static Instruction? DominatingMove(LocalVariable local, Instruction use, IReadOnlyDictionary<LocalVariable, Instruction> definitions, DominatorInfo dominance, HashSet<LocalVariable> seen)
    {
        if (!seen.Add(local) || !definitions.TryGetValue(local, out var definition) ||
            definition is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, NarrowArithmeticBytes: null, Operands: [_, not null] } ||
            definition.Block is not { } definitionBlock || use.Block is not { } useBlock || !dominance.Dominates(definitionBlock, useBlock) ||
            ReferenceEquals(definitionBlock, useBlock) && definitionBlock.Instructions.IndexOf(definition) >= useBlock.Instructions.IndexOf(use))
            return null;
        return definition;
    }
}
