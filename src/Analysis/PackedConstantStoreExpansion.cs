using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Splits a constant store that covers several packed fields into one store per
/// covered field, each holding that field's own bytes.
///
/// Runs of zero stores into the same local are split first, into one zero store per field
/// they cover. After that, every resolved field store whose constant spans more than one leaf
/// field is replaced by one store per leaf, with embedded structs descended into.
///
/// With <c>CPP2IL_PACKSTORE_CENSUS=1</c> the plans are only recorded, and nothing is rewritten.
/// </summary>
public static class PackedConstantStoreExpansion
{
    public static void Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is { } graph)
            Run(graph, method);
    }

    internal static void Run(ISILControlFlowGraph graph, MethodAnalysisContext method)
    {
        if (!CensusOnly)
            foreach (var block in graph.Blocks)
                SplitZeroRuns(block, method);

        foreach (var block in graph.Blocks)
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];

                if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2)
                    continue;
                if (!TryPlan(instruction, method, out var stores))
                    continue;

                if (CensusOnly)
                    continue;

                var expanded = new List<Instruction>(stores!.Count);
                foreach (var (field, constant) in stores)
                    expanded.Add(new Instruction(instruction.Index, OpCode.Move, [field, constant]) { Address = instruction.Address });

                block.Instructions.RemoveAt(index);
                block.Instructions.InsertRange(index, expanded);
                index += expanded.Count - 1;
            }
    }

    /// <summary>
    /// Splits a run of zero-fills into the same local into one store per covered field.
    /// </summary>
    /// <remarks>
    /// Rows between the stores are allowed only when <see cref="IsInert"/> shows they cannot
    /// read the local being zeroed.
    /// </remarks>
    private static void SplitZeroRuns(Block block, MethodAnalysisContext method)
    {
        var rows = block.Instructions;

        for (var start = 0; start < rows.Count; start++)
        {
            if (!TryReadZeroStore(rows[start], out var local, out var at, out var width))
                continue;

            var covered = new List<int>();
            for (var cursor = start; cursor < rows.Count; cursor++)
            {
                if (TryReadZeroStore(rows[cursor], out var other, out at, out width))
                {
                    if (!ReferenceEquals(other, local))
                        break;

                    covered.Add(cursor);
                    continue;
                }

                if (IsInert(rows[cursor], local))
                    continue;

                break;
            }

            var before = rows.Count;
            if (covered.Count > 1)
                SplitZeroRun(rows, covered, local, method);

            start = covered[^1] + rows.Count - before;
        }
    }

    private static void SplitZeroRun(List<Instruction> rows, List<int> run, LocalVariable local, MethodAnalysisContext method)
    {
        var locals = local.Type is ByRefTypeAnalysisContext or PointerTypeAnalysisContext
            ? ((WrappedTypeAnalysisContext)local.Type).ElementType
            : local.Type;

        if (locals is not { IsValueType: true } || locals.IsEnumType || locals is GenericInstanceTypeAnalysisContext
                || GenericFieldLayout.NeedsComputedLayout(locals) || !IsLaidOutSequentially(locals))
            return;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var size = MetadataResolver.EstimateStructSize(locals, pointerSize);
        var zeroed = new bool[size];

        foreach (var index in run)
        {
            TryReadZeroStore(rows[index], out _, out var offset, out var width);
            for (var at = Math.Max(0, offset); at < offset + width && at < size; at++)
                zeroed[at] = true;
        }

        var cover = new List<(FieldAnalysisContext Field, int Offset, int Size)>();
        foreach (var field in locals.Fields)
        {
            if (field.IsStatic)
                continue;

            int at;
            try { at = field.Offset; }
            catch { return; }

            cover.Add((field, at, MetadataResolver.EstimateFieldSize(field, pointerSize)));
        }

        var rewritten = new Dictionary<int, List<Instruction>>();
        foreach (var index in run)
        {
            var row = rows[index];
            if (row.Operands[0] is not MemoryOperand) // a spelled field is one store, not a resolution
                continue;

            TryReadZeroStore(row, out _, out var offset, out var width);
            if (offset < 0 || offset + width > size)
                return;

            var replacement = new List<Instruction>();

            foreach (var (field, start, end) in cover)
            {
                if (start + end <= offset || start >= offset + width)
                    continue;

                // Every byte of an overlapped field has to be zeroed by the run.
                for (var at = start; at < start + end; at++)
                    if (at >= size || !zeroed[at])
                        return;

                if (start < offset)
                    continue;

                if (field.FieldType.IsValueType && !IsSliceableScalar(field.FieldType)
                        || !CanBeNamed([field], method) || !CanBeAssigned(field, method))
                    return;

                var leaf = new FieldReference(field, local, start, null)
                {
                    Origin = new MemoryOperand(local, null, start, 0, end),
                    ResolvedAgainst = locals,
                    NativeWidth = end,
                };
                replacement.Add(new Instruction(row.Index, OpCode.Move, [leaf, 0UL]) { Address = row.Address });
            }

            rewritten[index] = replacement;
        }

        foreach (var (index, replacement) in rewritten.OrderByDescending((pair) => pair.Key))
        {
            rows.RemoveAt(index);
            rows.InsertRange(index, replacement);
        }
    }

    /// <summary>
    /// A write that stores zero to a whole number of bytes at a known offset of a known local, either
    /// through a spelled memory operand or through one already resolved to the field it covers.
    /// </summary>
    private static bool TryReadZeroStore(Instruction row, out LocalVariable local, out long at, out int width)
    {
        local = null!;
        at = 0;
        width = 0;

        if (row.OpCode != OpCode.Move || row.Operands.Count != 2)
            return false;

        if (!TryGetRawBits(row.Operands[1], out var bits) || bits != 0)
            return false;

        switch (row.Operands[0])
        {
            case MemoryOperand { Base: LocalVariable from, Index: null } spelled when spelled.ValueSize > 0:
                (local, at, width) = (from, spelled.Addend, spelled.ValueSize);
                return true;
            case FieldReference { Parent: null, Local: { } store, Origin: { } resolvedBy } resolved when resolvedBy.ValueSize > 0 && resolvedBy.Base == store:
                (local, at, width) = (store, resolved.Offset, resolvedBy.ValueSize);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A row between two zero stores that cannot be reading the one being zeroed.
    /// </summary>
    /// <remarks>
    /// Only a no-op, or a move into a different local from a value that is neither a memory
    /// operand, a field, nor the local itself, is accepted. Anything else may read the local.
    /// </remarks>
    private static bool IsInert(Instruction row, LocalVariable local)
    {
        if (row.OpCode == OpCode.Nop)
            return true;

        if (row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.Operands[0] is LocalVariable defined && !ReferenceEquals(defined, local)
                && row.Operands[1] is not (MemoryOperand or FieldReference))
            return !ReferenceEquals(row.Operands[1], local);

        return false;
    }

    private static bool TryPlan(Instruction instruction, MethodAnalysisContext method,
                                out List<(FieldReference Field, object Constant)>? stores)
    {
        stores = null;

        if (instruction.Operands[0] is not FieldReference { Origin: { } origin } covered || covered.ResolvedAgainst is not { } type || covered.Local is not { })
            return false;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var size = MetadataResolver.EstimateFieldSize(covered.Field, pointerSize);

        // A store that fits inside one scalar field has nothing to split.
        if (origin.ValueSize is <= 0 or > 16
            || size >= origin.ValueSize && IsSliceableScalar(covered.Field.FieldType))
            return false;

        if (!TryGetConstantBytes(instruction.Operands[1], method, origin.ValueSize, out var bytes))
            return false;

        // A literal zero over the whole covered field needs no split.
        if (instruction.Operands[1] is not MemoryOperand && size == origin.ValueSize && Array.TrueForAll(bytes!, (value) => value == 0))
        {
            Record(method, type, origin, "zeroWholeStruct");
            return false;
        }

        if (!IsLaidOutSequentially(type))
        {
            Record(method, type, origin, "layoutNotSequential");
            return false;
        }

        if (!TryCover(type, origin.Addend, origin.ValueSize, method, out var leaves))
        {
            Record(method, type, origin, "noCover");
            return false;
        }

        // Embedded structs are descended into, so every resulting leaf is a sliceable scalar.
        var expanded = new List<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)>();
        if (!TryExpandStructLeaves(leaves!, method, depth: 0, expanded))
        {
            Record(method, type, origin, "leafNotExpandable");
            return false;
        }

        if (expanded.Count < 2)
        {
            Record(method, type, origin, "singleLeaf");
            return false;
        }

        if (!UncoveredBytesAreZero(expanded, bytes!, pointerSize))
        {
            Record(method, type, origin, "paddingNotZero");
            return false;
        }

        var leaveNamed = AddressExpressionRecovery.IsVisibleFrom(covered.Field, method) && CanBeAssigned(covered.Field, method);

        var built = new List<(FieldReference Field, object Constant)>(expanded.Count);

        // The leaves keep their own widths only when together they cover the store exactly.
        var coversExactly = expanded.Sum((leaf) => MetadataResolver.EstimateFieldSize(leaf.Path[^1], pointerSize)) == origin.ValueSize;

        foreach (var (leaf, path) in expanded)
        {
            var tail = path[^1];
            var tailSize = MetadataResolver.EstimateFieldSize(tail, pointerSize);

            if (!IsSliceableScalar(tail.FieldType) || tailSize is < 1 or > 8)
            {
                Record(method, type, origin, "leafNotScalar");
                return false;
            }

            if (leaveNamed && !(CanBeNamed(path, method) && CanBeAssigned(tail, method)))
            {
                Record(method, type, origin, "leafNotWritable");
                return false;
            }

            var path_leaf = Build(path, covered.Local!, origin.Addend + leaf);

            if (coversExactly)
                path_leaf.NativeWidth = tailSize;

            built.Add((path_leaf, Slice(bytes!, leaf, tailSize)));
        }

        var surviving = $"split:{expanded.Count}";

        Record(method, type, origin, surviving, BitConverter.ToString(bytes!), expanded);

        stores = built;
        return true;
    }

    /// <summary>
    /// Whether every byte of the covered field is either a leaf or known to be zero.
    /// </summary>
    private static bool UncoveredBytesAreZero(List<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)> leaves, byte[] bytes, int pointerSize)
    {
        var covered = new bool[bytes.Length];
        foreach (var (offset, path) in leaves)
        {
            var size = MetadataResolver.EstimateFieldSize(path[^1], pointerSize);
            for (var at = offset; at < offset + size && at < covered.Length; at++)
                covered[at] = true;
        }

        for (var i = 0; i < bytes.Length; i++)
            if (!covered[i] && bytes[i] != 0)
                return false;

        return true;
    }

    private static object Slice(byte[] bytes, int relative, int size)
    {
        ulong value = 0;
        for (var i = size - 1; i >= 0; i--)
            value = value << 8 | bytes[relative + i];
        return value;
    }

    /// <summary>
    /// Replaces every non-sliceable leaf with its own leaves, narrowing the offset and extending
    /// the path. Depth-bounded, because a recursive struct type would otherwise never reach one.
    /// </summary>
    private static bool TryExpandStructLeaves(IReadOnlyList<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)> leaves,
                                              MethodAnalysisContext method, int depth,
                                              List<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)> expanded)
    {
        if (depth > 3)
            return false;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;

        foreach (var (offset, path) in leaves)
        {
            var tail = path[^1];
            if (IsSliceableScalar(tail.FieldType))
            {
                expanded.Add((offset, path));
                continue;
            }

            var size = MetadataResolver.EstimateFieldSize(tail, pointerSize);

            // Only a sequentially laid-out value type of at least two bytes is descended into.
            if (!tail.FieldType.IsValueType || size < 2 || !IsLaidOutSequentially(tail.FieldType))
                return false;

            if (!TryCover(tail.FieldType, 0, size, method, out var inner))
                return false;

            var rebased = new List<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)>(inner!.Count);
            foreach (var (innerOffset, innerPath) in inner)
            {
                var extended = new List<FieldAnalysisContext>(path);
                extended.AddRange(innerPath);
                rebased.Add((offset + innerOffset, extended));
            }

            if (!TryExpandStructLeaves(rebased, method, depth + 1, expanded))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Tiles a region of a laid-out value with the fields that cover it exactly. A region
    /// that a field only partly overlaps is refused rather than guessed at.
    /// </summary>
    private static bool TryCover(TypeAnalysisContext type, long addend, int valueSize, MethodAnalysisContext method,
                                 out List<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)>? leaves)
    {
        leaves = [];
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var relative = 0;

        while (relative < valueSize)
        {
            if (!MetadataResolver.TryFindLeafFieldPath(type, addend + relative, valueSize - relative, method, out var path) || path!.Count == 0)
            {
                // Nothing starts here. That is a hole only if a field straddles it.
                for (var at = relative; at < valueSize; at++)
                    if (MetadataResolver.FindFieldAtOffset(type, addend + at, false) is not null)
                        return false;
                break;
            }

            var size = MetadataResolver.EstimateFieldSize(path[^1], pointerSize);
            if (size <= 0 || relative + size > valueSize)
                return false;

            leaves.Add((relative, path));
            relative += size;
        }

        return leaves.Count > 0;
    }

    /// <summary>
    /// The covered bytes, or <c>null</c> when they are not known. A literal is exact. An
    /// address is read from the binary, and the width guard is what stops a four-byte field
    /// being decided by eight bytes that belong to the next one.
    /// </summary>
    private static bool TryGetConstantBytes(object operand, MethodAnalysisContext method, int valueSize, out byte[]? bytes)
    {
        bytes = null;

        if (TryGetRawBits(operand, out var bits))
        {
            if (valueSize > 8)
                return false;

            bytes = new byte[valueSize];
            for (var i = 0; i < valueSize; i++)
                bytes[i] = (byte)(bits >> (i * 8));
            return true;
        }

        if (operand is not MemoryOperand { IsConstant: true } address || address.ValueSize != valueSize)
            return false;

        var binary = method.AppContext.Binary;
        if (!binary.TryMapVirtualAddressToRaw((ulong)address.Addend, out var raw) || raw < 0 || raw + valueSize > binary.RawLength)
            return false;

        bytes = new byte[valueSize];
        for (var i = 0; i < valueSize; i++)
            bytes[i] = binary.GetByteAtRawAddress((ulong)raw + (uint)i);
        return true;
    }

    /// <summary>
    /// A bool, char, integer, floating-point or enum value: something a stored constant can be sliced into.
    /// </summary>
    private static bool IsSliceableScalar(TypeAnalysisContext type)
        => type.IsValueType && type.Type is (Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8
                                                 or Il2CppTypeEnum.IL2CPP_TYPE_ENUM);

    /// <summary>
    /// Whether the byte offsets of the fields can be trusted: the type has a definition, no
    /// explicit layout, a default class size and no inline array.
    /// </summary>
    private static bool IsLaidOutSequentially(TypeAnalysisContext type)
    {
        var definition = type.Definition;
        return definition is not null
               && definition.Attributes.HasFlag(TypeAttributes.ExplicitLayout) == false
               && definition.ClassSizeIsDefault
               && definition.HasInlineArray == false;
    }

    /// <summary>
    /// Whether every node of the path is visible from the method and every node but the last
    /// lives in the current method's assembly.
    /// </summary>
    private static bool CanBeNamed(IReadOnlyList<FieldAnalysisContext> path, MethodAnalysisContext method)
    {
        for (var i = 0; i < path.Count; i++)
        {
            if (!AddressExpressionRecovery.IsVisibleFrom(path[i], method))
                return false;
            if (i < path.Count - 1 && path[i].DeclaringType.DeclaringAssembly != method.DeclaringType?.DeclaringAssembly)
                return false;
        }
        return true;
    }

    private static bool CanBeAssigned(FieldAnalysisContext leaf, MethodAnalysisContext method)
        => !leaf.Attributes.HasFlag(FieldAttributes.InitOnly)
           || method.Name is ".ctor" or ".cctor" && ReferenceEquals(method.DeclaringType, leaf.DeclaringType);

    private static FieldReference Build(IReadOnlyList<FieldAnalysisContext> path, LocalVariable local, long offset)
    {
        FieldReference? parent = null;
        foreach (var field in path)
            parent = new FieldReference(field, local, (int)offset, parent);
        return parent!;
    }

    /// <summary>For writing the stored bits back as a constant of the expression's own width.</summary>
    private static bool TryGetRawBits(object operand, out ulong bits)
    {
        switch (operand)
        {
            case byte v: bits = v; return true;
            case sbyte v: bits = (ulong)v; return true;
            case short v: bits = (ulong)v; return true;
            case ushort v: bits = v; return true;
            case int v: bits = (ulong)v; return true;
            case uint v: bits = v; return true;
            case long v: bits = (ulong)v; return true;
            case ulong v: bits = v; return true;
            default: bits = 0; return false;
        }
    }

    /// <summary>
    /// Writes one census line. Silent unless the layout probe is enabled.
    /// </summary>
    private static void Record(MethodAnalysisContext method, TypeAnalysisContext type, MemoryOperand origin, string outcome, string bits = "-", IReadOnlyList<(int Offset, IReadOnlyList<FieldAnalysisContext> Path)>? leaves = null)
    {
        if (!LayoutProbe.Enabled)
            return;

        var leaf = "-";
        if (leaves is not null)
        {
            var names = new List<string>(leaves.Count);
            foreach (var (_, path) in leaves)
                names.Add(path[^1].Name ?? "-");
            leaf = String.Join("+", names);
        }

        LayoutProbe.RecordNote("packstore", [outcome, type.Name ?? "-", origin.Addend.ToString(), origin.ValueSize.ToString(),
                                             method.DeclaringType?.Name ?? "-", method.Name ?? "-", bits.ToString(), leaf]);
    }

    private static readonly bool CensusOnly = Environment.GetEnvironmentVariable("CPP2IL_PACKSTORE_CENSUS") == "1";
}
