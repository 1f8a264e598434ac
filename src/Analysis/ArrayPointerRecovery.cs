/*
 * Rewrites array accesses in a method's control-flow graph so that each one reads as array base
 * plus element index times element size, instead of a raw byte offset or a walking pointer. One
 * path finds loops where a pointer phi starts at the array's first-item offset and steps by the
 * pointer size next to a zero-based counter stepping by one, and turns every plain dereference of
 * that pointer into an indexed access on the array. The other path normalizes existing memory
 * operands, either by resolving a byte-scaled index into an element-scaled one or by replacing a
 * walking pointer with a paired counter phi. Both paths first build a map from each local to its
 * unique defining instruction, and all index reasoning is done through affine forms of root times
 * coefficient plus constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class ArrayPointerRecovery
{
    /// <summary>
    /// Every counter local used as an array index by the pointer rewrite is retyped as the system
    /// Int32 type.
    /// </summary>
    public static void Run(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;

        foreach (var iterator in Run(method.ControlFlowGraph, binary.PointerSizeBytes, (int)Il2CppArrayUtils.GetFirstItemOffset(binary)))
            iterator.Type = method.AppContext.SystemTypes.SystemInt32Type;
    }

    /// <summary>
    /// Supplies callbacks for element size and field checks: non-SzArray bases report element size
    /// 0, so they are never normalized; the field checks need a value-type element with a field at
    /// the offset that carries AsmResolver field data, and the exact check also needs that field's
    /// array element size to equal the access width. Returns true if any operand was changed.
    /// </summary>
    public static bool NormalizeElementIndices(MethodAnalysisContext method)
    {
        return NormalizeElementIndices(
            method.ControlFlowGraph,
            (int)Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary),
            array => array.Type is SzArrayTypeAnalysisContext
            {
                ElementType: { } element
            }
                ? Il2CppArrayUtils.GetArrayElementSize(element, method.AppContext)
                : 0,
            (array, fieldOffset) => array.Type is SzArrayTypeAnalysisContext
                                    {
                                        ElementType: { IsValueType: true } element
                                    } &&
                                    MetadataResolver.FindFieldAtOffset(element, fieldOffset, false) is { } field &&
                                    field.GetExtraData<AsmResolver.DotNet.FieldDefinition>("AsmResolverField") is not null,
            (array, fieldOffset, width) => width > 0 &&
                                           array.Type is SzArrayTypeAnalysisContext
                                           {
                                               ElementType: { IsValueType: true } element
                                           } &&
                                           MetadataResolver.FindFieldAtOffset(element, fieldOffset, false) is
                                           {
                                           } field &&
                                           field.GetExtraData<AsmResolver.DotNet.FieldDefinition>("AsmResolverField") is not null &&
                                           Il2CppArrayUtils.GetArrayElementSize(field.FieldType, method.AppContext) == width,
            (array, fieldOffset, width) => array.Type is SzArrayTypeAnalysisContext { ElementType: { } element } &&
                                           ElementFieldPath.FindNameable(
                                               element,
                                               fieldOffset,
                                               width,
                                               method) is not null);
    }

    /// <summary>
    /// Per instruction, rewrites are collected for every eligible memory operand and applied
    /// together only if the move widths still agree, so an instruction is either fully updated or
    /// left alone. An indexed operand is skipped when its scale already equals the element size; an
    /// unindexed one is considered only if its base is defined by a phi and it has no scale (and no
    /// addend unless displaced walking pointers are allowed).
    /// </summary>
    internal static bool NormalizeElementIndices(
        ISILControlFlowGraph graph,
        int firstItemOffset,
        Func<LocalVariable, int> elementOf,
        Func<LocalVariable, long, bool> canAddressFieldAt,
        Func<LocalVariable, long, int, bool>? canAddressExactField = null,
        Func<LocalVariable, long, int, bool>? canNameFieldPath = null,
        bool displacedWalkingPointers = false,
        Func<LocalVariable, bool>? provesArrayHeader = null)
    {
        var definitions = BuildDefinitions(graph);
        var changed = false;
        // Reused across instructions and cleared at the start of each, so it only ever holds
        // pending rewrites for the current instruction.
        var rewrites = new List<(int Operand, MemoryOperand)>();
        foreach (var instruction in graph.Instructions)
        {
            rewrites.Clear();
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (instruction.Operands[i] is not MemoryOperand { Base: LocalVariable array } memory)
                    continue;

                int elementSize;
                MemoryOperand normalized;
                if (memory.Index is LocalVariable index)
                {
                    elementSize = elementOf(array);
                    // A scale of zero or less means the index counts single bytes, so it is
                    // treated as 1.
                    var scale = memory.Scale <= 0 ? 1 : memory.Scale;
                    if (elementSize <= 1 || scale == elementSize)
                        continue;

                    if (!TryNormalizeIndex(memory, index, elementSize, scale, definitions, graph, out normalized))
                        continue;
                }
                else
                {
                    if (memory.Scale != 0 || (!displacedWalkingPointers && memory.Addend != 0) || !definitions.TryGetValue(array, out var phi) || phi.OpCode != OpCode.Phi)
                        continue;

                    elementSize = elementOf(array);
                    if (elementSize <= 1 || !TryNormalizeWalkingPointer(phi, elementSize, firstItemOffset, memory, definitions, graph, out normalized, displacedWalkingPointers, provesArrayHeader))
                        continue;
                }

                // The addend is stored wrapped to 32 bits, so casting back to int recovers a
                // negative displacement: an addend of 4294967292 gives -4, and minus a first-item
                // offset of 32 gives -36.
                var displacement = (int)normalized.Addend - firstItemOffset;
                // Operand 0 of an assignment is the written location, so a negative displacement
                // there needs exact field proof before it may be rewritten.
                var hasExactFieldProof = i == 0 && instruction.IsAssignment;
                var namedFieldPath = ElementFieldPath.Split(displacement, elementSize).Offset != 0
                                     && canNameFieldPath is not null
                                     && canNameFieldPath(array, ElementFieldPath.Split(displacement, elementSize).Offset, normalized.ValueSize);
                // A negative or misaligned displacement can come from folding a constant out of
                // the index into the addend. Then the index is re-expressed against a local nearer
                // the access so the original addend, which lies inside one element, is kept
                // instead.
                if (displacement < 0 && (hasExactFieldProof || displacement % elementSize != 0) &&
                    memory.Index is LocalVariable prospectiveIndex &&
                    canAddressExactField is not null &&
                    TryPreserveIndexBoundary(
                        memory,
                        prospectiveIndex,
                        elementSize,
                        firstItemOffset,
                        definitions,
                        canAddressExactField,
                        out var preserved))
                {
                    normalized = preserved;
                    displacement = (int)normalized.Addend - firstItemOffset;
                    namedFieldPath = false;
                }
                else if (displacement < 0 && (hasExactFieldProof || displacement % elementSize != 0) && !namedFieldPath)
                    continue;

                // An aligned access whose known width differs from the element size is not a
                // whole-element access, so it is left unchanged.
                if (displacement % elementSize == 0 && memory.ValueSize > 0 && memory.ValueSize != elementSize)
                    continue;

                // In C# the remainder keeps the dividend's sign, so a displacement of -4 with
                // element size 8 asks the field check about offset -4, not 4.
                if (displacement % elementSize == 0 || namedFieldPath || canAddressFieldAt(array, displacement % elementSize))
                    rewrites.Add((i, normalized));
            }

            if (rewrites.Count == 0 || !WidthsStillAgree(instruction, rewrites, firstItemOffset, elementOf))
                continue;

            foreach (var (operand, normalized) in rewrites)
                instruction.Operands[operand] = normalized;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Matches a phi whose induction starts at base plus constant with coefficient 1 and steps by
    /// exactly one element, then looks in the same block for a counter phi that enters on the same
    /// incoming operand, steps by 1 and starts at a constant. For a pointer starting at array+16
    /// stepping 4 and a counter starting at 2, the result is array + counter*4 + 8, since at
    /// counter 2 that equals array+16.
    /// </summary>
    private static bool TryNormalizeWalkingPointer(
        Instruction phi,
        int elementSize,
        int firstItemOffset,
        MemoryOperand memory,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        out MemoryOperand normalized,
        bool displacedWalkingPointers,
        Func<LocalVariable, bool>? provesArrayHeader)
    {
        normalized = default;
        if (!TryGetInductionShape(phi, definitions, out var pointerStart, out var pointerStep, out var pointerInitIndex) ||
            pointerStep != elementSize ||
            pointerStart.Root is not { } pointerBase ||
            pointerStart.Coefficient != 1 ||
            (!displacedWalkingPointers && pointerStart.Constant != firstItemOffset) ||
            (displacedWalkingPointers &&
             (pointerStart.Constant != firstItemOffset || memory.Addend != 0) &&
             provesArrayHeader?.Invoke(pointerBase) != true))
            return false;

        var block = graph.Blocks.FirstOrDefault(candidate => candidate.Instructions.Contains(phi));
        if (block is null)
            return false;

        foreach (var candidate in block.Instructions)
        {
            if (candidate.OpCode != OpCode.Phi || candidate == phi ||
                candidate.Operands[0] is not LocalVariable source ||
                !TryGetInductionShape(candidate, definitions, out var counterStart, out var counterStep, out var counterInitIndex) ||
                counterInitIndex != pointerInitIndex || counterStep != 1 || counterStart.Root is not null)
                continue;

            normalized = new MemoryOperand(
                pointerBase,
                source,
                WrapAddend(pointerStart.Constant + memory.Addend - elementSize * counterStart.Constant),
                elementSize,
                memory.ValueSize);
            // Width-view and lane flags are carried over only in displaced mode; otherwise the new
            // operand keeps its defaults.
            if (displacedWalkingPointers)
            {
                normalized.IsExactWidthView = memory.IsExactWidthView;
                normalized.IsRecoveredLane = memory.IsRecoveredLane;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only a two-operand move between memory locations is checked. Each side's pending rewrite
    /// replaces its current operand, and the rewrite is allowed only if both sides then report the
    /// same access width, so a copy is not turned into element accesses of different sizes.
    /// </summary>
    private static bool WidthsStillAgree(
        Instruction instruction,
        List<(int Operand, MemoryOperand Memory)> rewrites,
        int firstItemOffset,
        Func<LocalVariable, int> elementOf)
    {
        MemoryOperand source, destination;
        if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 &&
            instruction.Operands[0] is MemoryOperand existingDestination &&
            instruction.Operands[1] is MemoryOperand existingSource)
        {
            source = existingSource;
            destination = existingDestination;
        }
        else
            return true;

        foreach (var (operand, memory) in rewrites)
        {
            if (operand == 0) destination = memory;
            else source = memory;
        }

        return AccessWidth(source, firstItemOffset, elementOf) == AccessWidth(destination, firstItemOffset, elementOf);
    }

    /// <summary>
    /// A base with no known element size reports its own value size. A misaligned access reports
    /// its value size unless it carries an index whose scale differs from the element size; every
    /// other access counts as a whole element.
    /// </summary>
    private static int AccessWidth(MemoryOperand memory, int firstItemOffset, Func<LocalVariable, int> elementOf)
    {
        if (memory.Base is not LocalVariable array || elementOf(array) is var elementSize && elementSize <= 0)
            return memory.ValueSize;

        var displacement = (int)memory.Addend - firstItemOffset;
        var scale = memory.Scale <= 0 ? 1 : memory.Scale;
        return displacement % elementSize != 0 && (memory.Index is null || scale == elementSize)
            ? memory.ValueSize
            : elementSize;
    }

    /// <summary>
    /// First tries to write the index as coefficient times root plus constant with coefficient
    /// times scale equal to the element size. For example, index = (j+2)&lt;&lt;3 with scale 1 and
    /// element size 8 resolves to 8j+16, giving base + j*8 + addend+16. Failing that, a
    /// byte-stepping phi index with scale 1 is swapped for a paired counter phi, with the start
    /// difference added to the addend.
    /// </summary>
    internal static bool TryNormalizeIndex(
        MemoryOperand memory,
        LocalVariable index,
        int elementSize,
        int scale,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        out MemoryOperand normalized)
    {
        normalized = default;
        if (TryResolveAffine(index, definitions, 0, out var root, out var coefficient, out var constant) &&
            root is not null && coefficient * scale == elementSize)
        {
            normalized = new MemoryOperand(
                memory.Base,
                root,
                WrapAddend(memory.Addend + scale * constant),
                elementSize,
                memory.ValueSize) { IsExactWidthView = memory.IsExactWidthView, IsRecoveredLane = memory.IsRecoveredLane };
            return true;
        }

        if (scale == 1 && TryResolveInduction(index, elementSize, definitions, graph, out var wideIndex, out var displacement))
        {
            normalized = new MemoryOperand(
                memory.Base,
                wideIndex,
                WrapAddend(memory.Addend + displacement),
                elementSize,
                memory.ValueSize) { IsExactWidthView = memory.IsExactWidthView };
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gathers candidate locals from the index's defining operands after the first and from up to 8
    /// plain, unconverted move copies behind each. Each candidate is then tried as a stopping point
    /// for affine resolution, and it must yield exactly coefficient times candidate with no
    /// constant. For index = k&lt;&lt;3 with k = j-1, element size 8 and addend 36, full resolution
    /// gives 8j-8 and addend 28, but stopping at k keeps base + k*8 + 36.
    /// </summary>
    private static bool TryPreserveIndexBoundary(
        MemoryOperand memory,
        LocalVariable index,
        int elementSize,
        int firstItemOffset,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Func<LocalVariable, long, int, bool> canAddressExactField,
        out MemoryOperand normalized)
    {
        normalized = default;
        var displacement = (int)memory.Addend - firstItemOffset;
        // The original displacement must fall strictly inside one element and the access must fit
        // in the bytes left before the next element.
        if (memory.Base is not LocalVariable array ||
            displacement <= 0 || displacement >= elementSize ||
            memory.ValueSize <= 0 || memory.ValueSize > elementSize - displacement ||
            !canAddressExactField(array, displacement, memory.ValueSize) ||
            !definitions.TryGetValue(index, out var prospectiveByteIndex))
            return false;

        var copies = new HashSet<LocalVariable>();
        foreach (var original in prospectiveByteIndex.Operands.Skip(1).OfType<LocalVariable>())
        {
            var copy = original;
            // The step limit and the set guard against cycles in move chains; a local already seen
            // ends the walk.
            for (var step = 0; step < 8 && copies.Add(copy); step++)
            {
                if (!definitions.TryGetValue(copy, out var definition) || definition.OpCode != OpCode.Move || definition.Operands.Count != 2)
                    break;

                if (definition.Operands[1] is not LocalVariable source || definition.NumericConversion is not null || definition.WidthExtension is not null || definition.NarrowArithmeticBytes is not null)
                    break;

                copy = source;
            }
        }

        foreach (var byteCounter in copies)
        {
            // Arithmetic is checked when a boundary is given, so an overflowing candidate is
            // simply skipped.
            try
            {
                if (TryResolveAffine(index, definitions, 0, out var root, out var coefficient, out var constant, byteCounter) &&
                    ReferenceEquals(root, byteCounter) && constant == 0 &&
                    checked(coefficient * Math.Max(1, memory.Scale)) == elementSize)
                {
                    normalized = new MemoryOperand(array, byteCounter, memory.Addend, elementSize, memory.ValueSize)
                    {
                        IsExactWidthView = memory.IsExactWidthView
                    };
                    return true;
                }
            }
            catch (OverflowException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Truncates to a signed 32-bit value and stores its unsigned bit pattern, so -4 becomes
    /// 4294967292.
    /// </summary>
    private static long WrapAddend(long value) => unchecked((uint)(int)value);

    /// <summary>
    /// Expresses an operand as coefficient times root plus constant; an integral constant has no
    /// root. A local with no unique definition, at the boundary, or at depth 8 stays as itself with
    /// coefficient 1. Definitions that cannot be folded leave this identity form and still return
    /// true; only a non-constant, non-local operand, or a conversion or width change met while a
    /// boundary is set, returns false.
    /// </summary>
    private static bool TryResolveAffine(
        object operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        int depth,
        out LocalVariable? root,
        out long coefficient,
        out long constant,
        LocalVariable? boundary = null)
    {
        root = null;
        coefficient = 0;
        constant = 0;
        if (TryGetIntegralConstant(operand, out var literal))
        {
            constant = literal;
            return true;
        }

        if (operand is not LocalVariable value)
            return false;
        root = value;
        coefficient = 1;
        constant = 0;
        if (ReferenceEquals(value, boundary) || depth >= 8 || !definitions.TryGetValue(value, out var definition))
            return true;
        if (boundary is not null && (definition.NumericConversion is not null || definition.WidthExtension is not null || definition.NarrowArithmeticBytes is not null))
            return false;

        switch (definition.OpCode)
        {
            case OpCode.Move when definition.Operands.Count == 2:
                // If the source cannot be resolved, the moved local itself stays the root.
                if (TryResolveAffine(definition.Operands[1], definitions, depth + 1, out var moveRoot, out var moveCoefficient, out var moveConstant, boundary))
                {
                    root = moveRoot;
                    coefficient = moveCoefficient;
                    constant = moveConstant;
                }
                return true;
            case OpCode.Add when definition.Operands.Count == 3:
            case OpCode.Subtract when definition.Operands.Count == 3:
            {
                var sign = definition.OpCode == OpCode.Subtract ? -1 : 1;
                if (TryResolveAffine(definition.Operands[1], definitions, depth + 1, out var leftRoot, out var leftCoefficient, out var leftConstant, boundary) &&
                    TryResolveAffine(definition.Operands[2], definitions, depth + 1, out var rightRoot, out var rightCoefficient, out var rightConstant, boundary) &&
                    (leftRoot is null || rightRoot is null || ReferenceEquals(leftRoot, rightRoot)))
                {
                    root = leftRoot ?? rightRoot;
                    coefficient = boundary is null ? leftCoefficient + sign * rightCoefficient : checked(leftCoefficient + sign * rightCoefficient);
                    constant = boundary is null ? leftConstant + sign * rightConstant : checked(leftConstant + sign * rightConstant);
                    // A zero coefficient means the roots cancelled, so the result is a plain
                    // constant.
                    if (coefficient == 0) root = null;
                }
                return true;
            }
            case OpCode.Multiply when definition.Operands.Count == 3:
            case OpCode.ShiftLeft when definition.Operands.Count == 3:
            {
                if (!TryResolveAffine(definition.Operands[1], definitions, depth + 1, out var innerRoot, out var innerCoefficient, out var innerConstant, boundary) ||
                    !TryGetIntegralConstant(definition.Operands[2], out var factor))
                    return true;
                if (definition.OpCode == OpCode.ShiftLeft)
                {
                    // Shift amounts are limited to 0..30 so the factor stays a positive power of
                    // two within 32-bit range.
                    if (factor is < 0 or > 30)
                        return true;
                    factor = 1L << (int)factor;
                }
                root = innerRoot;
                coefficient = boundary is null ? innerCoefficient * factor : checked(innerCoefficient * factor);
                constant = boundary is null ? innerConstant * factor : checked(innerConstant * factor);
                if (coefficient == 0) root = null;
                return true;
            }
            default:
                return true;
        }
    }

    /// <summary>
    /// Pairs a byte-stepping phi with another phi in the same block that enters on the same
    /// incoming operand and whose step times element size equals the byte step. For a byte counter
    /// starting at 4 stepping 8 and a counter starting at 0 stepping 1 with element size 8, the
    /// delta is 4, meaning byteCounter = counter*8 + 4.
    /// </summary>
    private static bool TryResolveInduction(
        LocalVariable byteCounter,
        int elementSize,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        out LocalVariable counter,
        out long delta,
        int depth = 0)
    {
        counter = null!;
        delta = 0;
        if (!definitions.TryGetValue(byteCounter, out var bytePhi) ||
            bytePhi.OpCode != OpCode.Phi ||
            !TryGetInductionShape(bytePhi, definitions, out var byteStart, out var byteStep, out var byteInitIndex) ||
            byteStep == 0)
            return false;

        var block = graph.Blocks.FirstOrDefault(candidate => candidate.Instructions.Contains(bytePhi));
        if (block is null)
            return false;

        foreach (var phi in block.Instructions)
        {
            if (phi.OpCode != OpCode.Phi || phi == bytePhi || phi.Operands[0] is not LocalVariable candidate ||
                !TryGetInductionShape(phi, definitions, out var start, out var step, out var initIndex) ||
                initIndex != byteInitIndex || step == 0 || step * elementSize != byteStep ||
                !TryRelateStarts(byteStart, start, elementSize, definitions, graph, depth, out delta))
                continue;

            counter = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// With a shared root, the coefficients must scale by the element size. Otherwise the byte
    /// start's root may itself be an outer byte counter, resolved recursively up to depth 3. Its
    /// counter must be the inner start's root, with equal coefficients. The delta then adds the
    /// outer delta times the shared coefficient.
    /// </summary>
    private static bool TryRelateStarts(
        (LocalVariable? Root, long Coefficient, long Constant) byteStart,
        (LocalVariable? Root, long Coefficient, long Constant) start,
        int elementSize,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ISILControlFlowGraph graph,
        int depth,
        out long delta)
    {
        delta = 0;
        if (ReferenceEquals(start.Root, byteStart.Root))
        {
            if (start.Coefficient * elementSize != byteStart.Coefficient)
                return false;
            delta = byteStart.Constant - elementSize * start.Constant;
            return true;
        }

        if (depth >= 3 ||
            byteStart.Root is not { } initializerIndex ||
            byteStart.Coefficient != start.Coefficient ||
            !TryResolveInduction(initializerIndex, elementSize, definitions, graph, out var wideIndex, out var wideDelta, depth + 1) ||
            !ReferenceEquals(wideIndex, start.Root))
            return false;

        delta = byteStart.Coefficient * wideDelta + byteStart.Constant - elementSize * start.Constant;
        return true;
    }

    /// <summary>
    /// Reads a loop phi whose first operand is its destination: exactly one incoming value must not
    /// be rooted at the destination and becomes the start, and every value rooted at it must have
    /// coefficient 1 and the same constant step. For p = phi(a+16, p+4) this gives start (a, 1,
    /// 16), step 4 and incoming index 1.
    /// </summary>
    internal static bool TryGetInductionShape(
        Instruction phi,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out (LocalVariable? Root, long Coefficient, long Constant) start,
        out long step,
        out int initIndex)
    {
        start = default;
        step = 0;
        initIndex = -1;
        if (phi.Operands.Count < 3 || phi.Operands[0] is not LocalVariable loop)
            return false;

        for (var i = 1; i < phi.Operands.Count; i++)
        {
            if (!TryResolveAffine(phi.Operands[i], definitions, 0, out var root, out var coefficient, out var constant))
                return false;
            if (!ReferenceEquals(root, loop))
            {
                if (initIndex >= 0) return false;
                initIndex = i;
                start = (root, coefficient, constant);
            }
            else
            {
                if (coefficient != 1 || (step != 0 && step != constant)) return false;
                step = constant;
            }
        }
        return initIndex >= 0 && step != 0;
    }

    /// <summary>
    /// A local defined more than once is removed and remembered as ambiguous, so a third definition
    /// is not added back and lookups only ever see single definitions.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildDefinitions(ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            var destination = instruction.OpCode == OpCode.Phi
                ? instruction.Operands.FirstOrDefault() as LocalVariable
                : instruction.Destination as LocalVariable;
            if (destination is not null && !ambiguous.Contains(destination) && !definitions.TryAdd(destination, instruction))
            {
                definitions.Remove(destination);
                ambiguous.Add(destination);
            }
        }

        return definitions;
    }

    /// <summary>
    /// For each phi with an incoming value that is an array start and an increment of one pointer
    /// size, the first other phi in the block that starts at zero and increments by 1 becomes the
    /// index. Every plain dereference of the pointer anywhere in the graph is then rewritten with
    /// the pointer size as the element size. Returns the index locals used.
    /// </summary>
    internal static HashSet<LocalVariable> Run(ISILControlFlowGraph graph, int pointerSize, int firstItemOffset)
    {
        var decaySites = new HashSet<LocalVariable>();
        var definitions = BuildDefinitions(graph);

        foreach (var block in graph.Blocks)
        {
            var phis = block.Instructions.Where(instruction => instruction.OpCode == OpCode.Phi).ToList();
            foreach (var pointerPhi in phis)
            {
                if (pointerPhi.Operands[0] is not LocalVariable pointer ||
                    !TryFindArrayStart(pointerPhi, definitions, firstItemOffset, out var array) ||
                    !HasIncrement(pointerPhi, definitions, pointer, pointerSize))
                    continue;

                var index = phis.FirstOrDefault(candidate => !ReferenceEquals(candidate, pointerPhi) &&
                                                             candidate.Operands[0] is LocalVariable counter &&
                                                             HasZeroStart(candidate, definitions) &&
                                                             HasIncrement(candidate, definitions, counter, 1))
                              ?.Operands[0] as LocalVariable;
                if (index is null)
                    continue;

                RewritePointerLoads(graph, pointer, array, index, firstItemOffset, pointerSize);
                decaySites.Add(index);
            }
        }

        return decaySites;
    }

    /// <summary>
    /// The first incoming local whose definition is an array start wins; literal incoming values
    /// are not considered.
    /// </summary>
    private static bool TryFindArrayStart(
        Instruction phi,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        int firstItemOffset,
        out LocalVariable array)
    {
        foreach (var candidate in phi.Operands.Skip(1).OfType<LocalVariable>())
        {
            if (definitions.TryGetValue(candidate, out var definition) &&
                TryGetArrayStart(definition, firstItemOffset, out var start))
            {
                array = start;
                return true;
            }
        }

        array = null!;
        return false;
    }

    /// <summary>
    /// Accepts either a move whose source is an unindexed memory operand at the first-item offset,
    /// or an add of a base local and a constant equal to that offset.
    /// </summary>
    private static bool TryGetArrayStart(Instruction definition, int firstItemOffset, out LocalVariable array)
    {
        if (definition.OpCode == OpCode.Move && definition.Operands[1] is MemoryOperand
            {
                Base: LocalVariable candidate, Index: null, Scale: 0
            } memory &&
            memory.Addend == firstItemOffset)
        {
            array = candidate;
            return true;
        }

        if (definition.OpCode == OpCode.Add && definition.Operands.Count >= 3 &&
            definition.Operands[1] is LocalVariable candidateBase &&
            TryGetIntegralConstant(definition.Operands[2], out var constant) &&
            constant == firstItemOffset)
        {
            array = candidateBase;
            return true;
        }

        array = null!;
        return false;
    }

    /// <summary>
    /// True if any incoming value is the literal 0 or a local defined by a move of the literal 0.
    /// </summary>
    private static bool HasZeroStart(Instruction phi, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        return phi.Operands.Skip(1).Any(operand => TryGetIntegralConstant(operand, out var value) && value == 0 ||
                                                operand is LocalVariable local &&
                                                definitions.TryGetValue(local, out var definition) &&
                                                definition.OpCode == OpCode.Move &&
                                                TryGetIntegralConstant(definition.Operands[1], out value) &&
                                                value == 0);
    }

    /// <summary>
    /// True if any incoming local is defined as an add of the given source local and exactly the
    /// given constant, in that operand order.
    /// </summary>
    private static bool HasIncrement(
        Instruction phi,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        LocalVariable source,
        int amount)
    {
        foreach (var candidate in phi.Operands.Skip(1).OfType<LocalVariable>())
        {
            if (!definitions.TryGetValue(candidate, out var definition) || definition.OpCode != OpCode.Add)
                continue;
            if (definition.Operands[1] is LocalVariable operand && ReferenceEquals(operand, source) &&
                TryGetIntegralConstant(definition.Operands[2], out var actual) && actual == amount)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only operands that are exactly [pointer], with no index, addend or scale, are replaced;
    /// displaced dereferences of the pointer are left as they are.
    /// </summary>
    private static void RewritePointerLoads(
        ISILControlFlowGraph graph,
        LocalVariable pointer,
        LocalVariable array,
        LocalVariable index,
        int firstItemOffset,
        int elementSize)
    {
        foreach (var instruction in graph.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (instruction.Operands[i] is not MemoryOperand
                    {
                        Base: LocalVariable memoryBase, Index: null, Addend: 0, Scale: 0
                    } memory ||
                    !ReferenceEquals(memoryBase, pointer))
                    continue;

                instruction.Operands[i] = new MemoryOperand(array, index, firstItemOffset, elementSize, memory.ValueSize)
                {
                    IsExactWidthView = memory.IsExactWidthView,
                    IsRecoveredLane = memory.IsRecoveredLane
                };
            }
        }
    }

    /// <summary>
    /// Boxed integers of any width are widened to long; a ulong above long.MaxValue is rejected
    /// rather than wrapped.
    /// </summary>
    private static bool TryGetIntegralConstant(object operand, out long value)
    {
        switch (operand)
        {
            case sbyte v:
                value = v;
                return true;
            case byte v:
                value = v;
                return true;
            case short v:
                value = v;
                return true;
            case ushort v:
                value = v;
                return true;
            case int v:
                value = v;
                return true;
            case uint v:
                value = v;
                return true;
            case long v:
                value = v;
                return true;
            case ulong v when v <= long.MaxValue:
                value = (long)v;
                return true;
            default:
                value = 0;
                return false;
        }
    }
}
