/*
 * Helper routines for local-variable analysis over ISIL instructions: operand walks that find
 * where a local is mentioned, addressed or used as a memory base, copy-graph building and closure,
 * and type checks along base chains and covariant interface arguments. PhiZeroProof scans a
 * control-flow graph once to index every definition and every local whose address escapes. It then
 * answers per-local queries on whether the local is provably zero, following moves and phi inputs
 * recursively with memoisation and requiring each feeding definition to dominate its use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Returns true only when both types instantiate the same generic interface and every differing
    /// argument can widen through a covariant parameter. If all arguments match, the result is
    /// false because nothing widened. For example, one covariant parameter instantiated on a class
    /// and on its base class yields true, but a pair where either side is a value type yields
    /// false.
    /// </summary>
    internal static bool CanWidenCovariantInterface(TypeAnalysisContext value, TypeAnalysisContext target)
    {
        // The arity checks guard the indexed lookups into GenericArguments and GenericParameters
        // in the loop below.
        if (value is not GenericInstanceTypeAnalysisContext valueGeneric
            || target is not GenericInstanceTypeAnalysisContext targetGeneric
            || valueGeneric.GenericType != targetGeneric.GenericType
            || !valueGeneric.GenericType.IsInterface
            || valueGeneric.GenericType.Definition == null
            || valueGeneric.GenericArguments.Count != targetGeneric.GenericArguments.Count
            || valueGeneric.GenericType.GenericParameters.Count != valueGeneric.GenericArguments.Count)
            return false;
        var widened = false;
        for (var i = 0; i < valueGeneric.GenericArguments.Count; i++)
        {
            var argumentValue = valueGeneric.GenericArguments[i];
            var argumentTarget = targetGeneric.GenericArguments[i];
            // Identical arguments need no variance, so they neither fail the check nor count as a
            // widening.
            if (ValueTypeStackBufferRecovery.SameSnapshotType(argumentValue, argumentTarget))
                continue;
            var parameter = valueGeneric.GenericType.GenericParameters[i];
            // Covariance is read from the default attributes only when no override is recorded, so
            // a parameter with overridden attributes counts as not covariant. Value-type arguments
            // on either side also rule out variance.
            var notCovariant = !(parameter is { OverrideAttributes: null }
                    && (parameter.DefaultAttributes & GenericParameterAttributes.VarianceMask) == GenericParameterAttributes.Covariant
                    && !argumentValue.IsValueType)
                || argumentTarget.IsValueType;
            // Wrapped types and generic parameters cannot be compared here, so any such argument
            // ends the check with false.
            var opaqueArgument = argumentValue is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext
                || argumentTarget is WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext;
            if (notCovariant || opaqueArgument || !IlGenerator.WidensTo(argumentValue, argumentTarget))
                return false;
            widened = true;
        }

        return widened;
    }

    /// <summary>
    /// Returns true only when home is a reference-type local with an application context and each
    /// place its address is taken is a plain move of &amp;home into a local. That local may then
    /// only be moved onward or dereferenced as a pointer-sized load at offset zero. Any other
    /// appearance of &amp;home, including one nested inside another operand, makes the result
    /// false.
    /// </summary>
    private static bool OnlyReadsAddress(LocalVariable home, List<Instruction> instructions)
    {
        // Holds the locals currently being followed by MaterializesValueCopy; a chain of moves
        // that loops back to one of them fails instead of recursing forever.
        var active = new HashSet<LocalVariable>();
        if (home.Type is not { IsValueType: false, AppContext: not null })
            return false;

        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                // Operands that contain no address of home are irrelevant here.
                if (!Scan(operand))
                    continue;
                // Only a direct &home as the source of an unconverted two-operand move is
                // acceptable; &home nested within a memory operand falls through to the return
                // below.
                if (operand is AddressOfOperand { Value: LocalVariable addressed }
                    && ReferenceEquals(addressed, home)
                    && instruction.OpCode == OpCode.Move
                    && instruction is { NumericConversion: null, WidthExtension: null }
                    && instruction.Operands is [LocalVariable copy, AddressOfOperand]
                    && MaterializesValueCopy(copy))
                    continue;
                return false;
            }
        }

        return true;

        // Checks one copy of the address: it must have exactly one definition, every move of it
        // must lead to a copy that passes the same check, and every other mention must be a load
        // through it.
        bool MaterializesValueCopy(LocalVariable copy)
        {
            if (!active.Add(copy) || instructions.Count(define => ReferenceEquals(define.Destination, copy)) != 1)
                return false;
            foreach (var use in instructions)
            {
                if (!FrameReturnCopyRecovery.ReadsValue(use, copy))
                    continue;
                if (use.OpCode == OpCode.Move
                    && use is { NumericConversion: null, WidthExtension: null }
                    && use.Operands is [LocalVariable destination, LocalVariable source]
                    && ReferenceEquals(source, copy))
                {
                    // Follows the address through another plain move, so a chain like a = &home; b
                    // = a; load [b] is accepted.
                    if (MaterializesValueCopy(destination))
                        continue;
                    return false;
                }
                foreach (var operand in use.Operands)
                {
                    if (!Mentions(operand, copy))
                        continue;
                    // The mention must be [copy] with no index, scale or addend, must not be the
                    // written operand, and must read exactly a pointer's width, which is the
                    // reference stored in home.
                    if (operand is MemoryOperand
                        {
                            Base: LocalVariable memoryBase,
                            Index: null,
                            Addend: 0,
                            Scale: 0
                        } memory
                        && ReferenceEquals(memoryBase, copy)
                        && use.Destination != operand
                        && memory.ValueSize == home.Type!.AppContext!.Binary.PointerSizeBytes)
                        continue;
                    return false;
                }
            }
            // The local is removed only on success; every failure path makes the whole check false
            // anyway.
            active.Remove(copy);
            return true;
        }

        // True when the operand is &home or holds &home anywhere inside address and memory
        // operands; a bare home local without an address does not count.
        bool Scan(object? operand) => operand is AddressOfOperand address && (ReferenceEquals(address.Value, home) || Scan(address.Value))
            || operand is MemoryOperand memory && (Scan(memory.Base) || Scan(memory.Index));
    }

    /// <summary>
    /// Gathers every local used as the base or the index of a top-level memory operand across all
    /// operands; memory operands nested inside address-of operands are not searched.
    /// </summary>
    private static HashSet<LocalVariable> CollectMemoryOperandBases(List<Instruction> instructions)
    {
        var bases = new HashSet<LocalVariable>();
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is not MemoryOperand memory)
                    continue;
                if (memory.Base is LocalVariable memoryBase)
                    bases.Add(memoryBase);
                if (memory.Index is LocalVariable memoryIndex)
                    bases.Add(memoryIndex);
            }
        }
        return bases;
    }

    /// <summary>
    /// Requires a one-way relation: the candidate must be assignable or widen to current, current
    /// must do neither toward the candidate, and the two must not share a type name. Equal or
    /// mutually convertible types therefore never count as more derived.
    /// </summary>
    private static bool IsStrictlyMoreDerived(TypeAnalysisContext candidate, TypeAnalysisContext current) => !SameTypeName(candidate, current) && (candidate.IsAssignableTo(current) || IlGenerator.WidensTo(candidate, current)) && !current.IsAssignableTo(candidate) && !IlGenerator.WidensTo(current, candidate);

    /// <summary>
    /// Builds an undirected adjacency map in which each (destination, source) copy pair adds an
    /// edge in both directions. A neighbour list can hold the same local more than once when a copy
    /// repeats.
    /// </summary>
    private static Dictionary<LocalVariable, List<LocalVariable>> BuildCopyGraph(List<Instruction> instructions)
    {
        var graph = new Dictionary<LocalVariable, List<LocalVariable>>();
        foreach (var (destination, source) in BuildCopyMap(instructions))
        {
            if (!graph.TryGetValue(destination, out var destinations))
                graph[destination] = destinations = new();
            destinations.Add(source);
            if (!graph.TryGetValue(source, out var sources))
                graph[source] = sources = new();
            sources.Add(destination);
        }
        return graph;
    }

    /// <summary>
    /// Breadth-first walk over the copy graph that returns start first and then lists each
    /// reachable local once; a local absent from the graph yields just [start].
    /// </summary>
    private static List<LocalVariable> CopyClosure(LocalVariable start, Dictionary<LocalVariable, List<LocalVariable>> copyGraph)
    {
        var closure = new List<LocalVariable> { start };
        var seen = new HashSet<LocalVariable> { start };
        for (var i = 0; i < closure.Count; i++)
        {
            if (!copyGraph.TryGetValue(closure[i], out var neighbours))
                continue;
            foreach (var neighbour in neighbours)
            {
                if (!seen.Add(neighbour))
                    continue;
                closure.Add(neighbour);
            }
        }
        return closure;
    }

    /// <summary>
    /// Public and mutable, so callers can change the limit at run time.
    /// </summary>
    public static int MaxTypePropagationLoopCount = 5_000;

    /// <summary>
    /// True when the local's Type is the very same object as its by-ref reference storage type;
    /// equal but distinct type objects do not match.
    /// </summary>
    internal static bool IsByRefReferenceStorageSlot(LocalVariable local) => local.ByRefReferenceStorageType != null && ReferenceEquals(local.Type, local.ByRefReferenceStorageType);

    /// <summary>
    /// Replaces a known-zero local operand with the literal 0 when ClassifyZeroUse returns its
    /// default value for the expected type, and reports the edit through changed.
    /// </summary>
    private static void EnsureZeroUseCompatibility(Instruction instruction, int index, TypeAnalysisContext? expected, HashSet<LocalVariable> zeroes, ref bool changed)
    {
        if (instruction.Operands[index] is not LocalVariable local || !zeroes.Contains(local) || ClassifyZeroUse(expected) != default)
            return;
        instruction.Operands[index] = 0;
        changed = true;
    }

    /// <summary>
    /// Gives an untyped method-info local the IntPtr type unless it is in indexed; locals that
    /// already have a type are left alone.
    /// </summary>
    private static void EnsureMethodInfoUsesIntPtr(LocalVariable? local, HashSet<LocalVariable> indexed, TypeAnalysisContext intPtr)
    {
        if (local is not null && local.IsMethodInfo && local.Type is null && !indexed.Contains(local))
            local.Type = intPtr;
    }

    /// <summary>
    /// Like Mentions, but follows field owners and element arrays recursively, so it also matches a
    /// local used as the array of an ElementReference, which Mentions does not.
    /// </summary>
    internal static bool ReferencesSlot(object? operand, LocalVariable slot) => operand switch
    {
        LocalVariable variable => ReferenceEquals(variable, slot),
        AddressOfOperand address => ReferencesSlot(address.Value, slot),
        MemoryOperand memory => ReferencesSlot(memory.Base, slot) || ReferencesSlot(memory.Index, slot),
        FieldReference field => ReferencesSlot(field.Local, slot),
        ElementReference element => ReferencesSlot(element.Array, slot),
        _ => false,
    };

    /// <summary>
    /// Walks the base-type chain starting at type itself, so a type counts as its own ancestor. The
    /// walk stops after 32 types or on a repeated type, so a cyclic chain cannot loop.
    /// </summary>
    internal static bool IsAncestor(TypeAnalysisContext type, TypeAnalysisContext ancestor)
    {
        var seen = new HashSet<TypeAnalysisContext>();
        for (var current = type; current != null && seen.Count < 32 && seen.Add(current); current = current.BaseType)
        {
            if (ValueTypeStackBufferRecovery.SameSnapshotType(current, ancestor))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Appends type to the list the local is required to have; the list is not deduplicated.
    /// </summary>
    private static void RecordRequiredLocalType(LocalVariable local, TypeAnalysisContext? type, Dictionary<LocalVariable, List<TypeAnalysisContext>> required)
    {
        if (type == null) return; // we don't know the specific needed type, so don't claim anything
        if (!required.TryGetValue(local, out var set)) required[local] = set = new();
        set.Add(type);
    }

    /// <summary>
    /// Adds locals whose address is taken directly and searches nested address and memory operands;
    /// unlike FindAddresses, it does not record owners of addressed fields.
    /// </summary>
    private static void CollectAddressTargets(object? operand, HashSet<LocalVariable> addressed)
    {
        if (operand is AddressOfOperand address)
        {
            if (address.Value is LocalVariable addressedLocal)
                addressed.Add(addressedLocal);
            CollectAddressTargets(address.Value, addressed);
        }
        else if (operand is MemoryOperand memory)
        {
            CollectAddressTargets(memory.Base, addressed);
            CollectAddressTargets(memory.Index, addressed);
        }
    }

    /// <summary>
    /// A direct field owner counts as a mention but an element array does not; compare
    /// ReferencesSlot.
    /// </summary>
    internal static bool Mentions(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable variable => ReferenceEquals(variable, local),
        AddressOfOperand address => Mentions(address.Value, local),
        FieldReference field => ReferenceEquals(field.Local, local),
        MemoryOperand memory => Mentions(memory.Base, local) || Mentions(memory.Index, local),
        _ => false,
    };

    #region Zero proof

    private sealed partial class PhiZeroProof
    {
        private readonly ISILControlFlowGraph _graph;
        /// <summary>
        /// Computed on the first cross-block dominance query and reused afterwards.
        /// </summary>
        private DominatorInfo? _dominance;
        /// <summary>
        /// Every instruction writing each local, with its block and position; used to demand a
        /// single definition and to check dominance.
        /// </summary>
        private readonly Dictionary<LocalVariable, List<(Instruction Instruction, Block Block, int Index)>> _definitions = new();
        /// <summary>
        /// Memoised results, refusals included, so each local is proved at most once per instance.
        /// </summary>
        private readonly Dictionary<LocalVariable, ZeroProofRefusal> _results = new();
        /// <summary>
        /// Locals whose storage may be written through an address. A zero proof is refused for
        /// these, because such a write bypasses the recorded definitions.
        /// </summary>
        private readonly HashSet<LocalVariable> _addressed = new();
        /// <summary>
        /// Locals on the current proof path, used to detect cycles.
        /// </summary>
        private readonly HashSet<LocalVariable> _visiting = new();

        /// <summary>
        /// Scans the whole graph once to index definitions and mark addressed locals; later queries
        /// through Prove use this index as it was at construction.
        /// </summary>
        public PhiZeroProof(ISILControlFlowGraph graph)
        {
            _graph = graph;
            var hiddenReturns = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(graph.Blocks.SelectMany(block => block.Instructions).ToList());
            foreach (var block in graph.Blocks)
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                if (instruction.Destination is LocalVariable destination)
                {
                    if (!_definitions.TryGetValue(destination, out var definitions))
                        _definitions[destination] = definitions = new();
                    definitions.Add((instruction, block, index));
                }
                // Writes through a field or memory destination mark the owning local as addressed.
                if (instruction.Destination is FieldReference { Local: { } fieldOwner }) _addressed.Add(fieldOwner);
                if (instruction.Destination is MemoryOperand { Base: LocalVariable memoryBase }) _addressed.Add(memoryBase);
                if (instruction.IsCall && instruction.Operands[0] is MethodAnalysisContext method)
                {
                    // Counts the leading operands before the receiver: two for Call, one
                    // otherwise, plus one for a hidden return buffer. For example, an instance
                    // Call to a struct method that carries a return buffer has its receiver at
                    // Operands[3] and its first argument at Operands[4].
                    var prefix = (instruction.OpCode == OpCode.Call ? 2 : 1)
                        + (hiddenReturns.Contains(instruction) ? 1 : 0);
                    // A value-type instance method receives its receiver by reference, so the call
                    // may change the receiver local or the owner of a receiver field.
                    if (!method.IsStatic && method.DeclaringType is { IsValueType: true } && instruction.Operands.Count > prefix)
                    {
                        if (instruction.Operands[prefix] is LocalVariable receiverLocal)
                            _addressed.Add(receiverLocal);
                        else if (instruction.Operands[prefix] is FieldReference { Local: { } receiverOwner })
                            _addressed.Add(receiverOwner);
                    }
                    var argument = prefix + (method.IsStatic ? 0 : 1);
                    // The operand-count bound stops early on calls that list fewer arguments than
                    // the method declares.
                    for (var parameter = 0; parameter < method.Parameters.Count && argument + parameter < instruction.Operands.Count; parameter++)
                    {
                        // Locals passed to by-ref parameters may be written by the callee.
                        if (GetCallParameterType(method, instruction, parameter) is ByRefTypeAnalysisContext && instruction.Operands[argument + parameter] is LocalVariable localArg)
                            _addressed.Add(localArg);
                    }
                }
                foreach (var operand in instruction.Operands)
                    FindAddresses(operand);
            }
        }

        /// <summary>
        /// Marks locals whose address is taken, or whose field's address is taken, recursing
        /// through nested address and memory operands.
        /// </summary>
        private void FindAddresses(object? operand)
        {
            if (operand is AddressOfOperand address)
            {
                if (address.Value is LocalVariable directLocal)
                    _addressed.Add(directLocal);
                else if (address.Value is FieldReference { Local: { } field })
                    _addressed.Add(field);
                else
                    FindAddresses(address.Value);
            }
            else if (operand is MemoryOperand memory)
            {
                if (memory.Base != null)
                    FindAddresses(memory.Base);
                if (memory.Index != null)
                    FindAddresses(memory.Index);
            }
        }

        /// <summary>
        /// Memoised entry point; a local reached again while its own proof is still running answers
        /// Cycle. For x = phi(0, x), the inner query returns Cycle, so x is refused and that
        /// refusal is cached for x.
        /// </summary>
        public ZeroProofRefusal Prove(LocalVariable local)
        {
            if (_results.TryGetValue(local, out var known))
                return known;
            if (!_visiting.Add(local))
                return ZeroProofRefusal.Cycle;
            var result = ProveCore(local);
            _visiting.Remove(local);
            return _results[local] = result;
        }

        /// <summary>
        /// Accepts only a local with exactly one unconverted definition that is either a
        /// two-operand move or a complete phi whose every input proves zero; each failed condition
        /// maps to its own refusal.
        /// </summary>
        private ZeroProofRefusal ProveCore(LocalVariable local)
        {
            if (_addressed.Contains(local))
                return ZeroProofRefusal.AddressEscape;
            if (!_definitions.TryGetValue(local, out var definitions))
                return ZeroProofRefusal.MissingDefinition;
            if (definitions.Count != 1)
                return ZeroProofRefusal.MultipleDefinitions;
            var (instruction, block, index) = definitions[0];
            if (instruction.NumericConversion != null)
                return ZeroProofRefusal.Conversion;
            // The move source must be zero and must be defined before this move.
            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2)
                return ProveInput(instruction.Operands[1], block, index);
            if (instruction.OpCode != OpCode.Phi)
                return ZeroProofRefusal.NonZeroDefinition;
            var predecessors = instruction.PhiPredecessors;
            // The phi has one input per incoming edge only if its predecessor list matches the
            // block's predecessors as a multiset; for example, [A, A, B] against block
            // predecessors [A, B, B] fails.
            if (predecessors is not { Count: > 0 } || instruction.Operands.Count != predecessors.Count + 1 || predecessors.Count != block.Predecessors.Count || predecessors.GroupBy(predecessor => predecessor).Any(group => block.Predecessors.Count(predecessor => ReferenceEquals(predecessor, group.Key)) != group.Count()))
                return ZeroProofRefusal.IncompletePhi;
            for (var i = 0; i < predecessors.Count; i++)
            {
                // Each input must be available at the end of its predecessor block, so
                // int.MaxValue as the position accepts a definition anywhere in that block.
                var result = ProveInput(instruction.Operands[i + 1], predecessors[i], int.MaxValue);
                if (result != ZeroProofRefusal.None)
                    return result;
            }
            return ZeroProofRefusal.None;
        }

        /// <summary>
        /// Integer literals are judged by value, and any other non-local operand, including
        /// floating-point constants, is refused. A local must itself prove zero, and its single
        /// definition must dominate the use point.
        /// </summary>
        private ZeroProofRefusal ProveInput(object operand, Block useBlock, int usePosition)
        {
            if (operand is sbyte or byte or short or ushort or int or uint or long or ulong)
                return Convert.ToDecimal(operand) == 0m ? ZeroProofRefusal.None : ZeroProofRefusal.NonZeroDefinition;
            if (operand is not LocalVariable input)
                return ZeroProofRefusal.NonZeroDefinition;
            var inputResult = Prove(input);
            if (inputResult != ZeroProofRefusal.None)
                return inputResult;
            // Prove returned None, so the input has exactly one recorded definition and this
            // lookup cannot fail.
            var (_, block, index) = _definitions[input][0];
            if (!ReferenceEquals(block, useBlock))
            {
                // Built lazily, because same-block uses never need dominance data.
                _dominance ??= DominatorInfo.ForDominanceQueries(_graph);
                return _dominance.Dominates(block, useBlock) ? ZeroProofRefusal.None : ZeroProofRefusal.NonDominatingDefinition;
            }
            // Within one block the definition must come strictly before the use, so a move reading
            // a local defined at or after its own position is refused.
            return index >= usePosition ? ZeroProofRefusal.NonDominatingDefinition : ZeroProofRefusal.None;
        }
    }
    #endregion
}
