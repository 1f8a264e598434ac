using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class GenericContextMethodRecovery
{
    private const int MaxRgctxChainDepth = 8;

    /// <summary>
    /// Reads a chain of class-table RGCTX entries back to the hidden <c>MethodInfo</c>:
    /// <c>methodInfo-&gt;klass-&gt;rgctx_data[slot]</c>, where each further link starts from the
    /// method read by the previous one. The slots go into <paramref name="path"/> root first.
    /// </summary>
    private static bool TryReadArray(object operand, Instruction instruction, ISILControlFlowGraph graph, float version, long klassOffset,
        Dictionary<LocalVariable, Instruction> definitions, List<int> path, HashSet<LocalVariable> seen)
    {
        if (path.Count >= MaxRgctxChainDepth || operand is LocalVariable local && !seen.Add(local))
            return false;

        if (!TryResolveMemory(operand, definitions, out var entry) || entry.Index != null || entry.Scale != 0
            || entry.Addend < 0 || entry.Addend % sizeof(ulong) != 0
            || !TryResolveMemory(entry.Base, definitions, out var rgctxData) || rgctxData.Index != null || rgctxData.Scale != 0
            || !Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)rgctxData.Addend, version)
            || !TryResolveMemory(rgctxData.Base, definitions, out var klass) || klass.Index != null || klass.Scale != 0 || klass.Addend != klassOffset)
            return false;

        var owner = ResolveAlias(klass.Base, definitions);
        if (!(owner is LocalVariable { IsMethodInfo: true })
            && !TryReadArray(klass.Base, instruction, graph, version, klassOffset, definitions, path, seen))
            return false;

        path.Add(checked((int)(entry.Addend / sizeof(ulong))));
        return true;
    }

    /// <summary>
    /// Reads a chain of method-table RGCTX entries, <c>methodInfo-&gt;rgctx_data[slot]</c>, back to the
    /// hidden <c>MethodInfo</c>, or to a method named by metadata (returned in <paramref name="namedRoot"/>).
    /// The slots go into <paramref name="path"/> root first.
    /// </summary>
    private static bool TryResolve(object operand, Instruction instruction, List<int> path, int depth, ISILControlFlowGraph graph,
        Dictionary<LocalVariable, Instruction> definitions, Il2CppAnalysisDependencyGraph.DominatorInfo? dominators, long rgctxDataOffset, bool is32Bit,
        ref MethodAnalysisContext? namedRoot)
    {
        var pointerSize = is32Bit ? 4 : 8;
        if (depth >= MaxRgctxChainDepth
            || !TryResolveMemory(operand, definitions, out var entry) || entry.Index != null || entry.Scale != 0
            || entry.Addend < 0 || entry.Addend % pointerSize != 0
            || !TryResolveMemory(entry.Base, definitions, out var rgctxData) || rgctxData.Index != null || rgctxData.Scale != 0
            || rgctxData.Addend != rgctxDataOffset)
            return false;

        switch (ResolveAlias(rgctxData.Base, definitions))
        {
            case MethodAnalysisContext named:
                namedRoot = named;
                break;
            case LocalVariable { IsMethodInfo: true }:
                break;
            default:
                if (!TryResolve(rgctxData.Base, instruction, path, depth + 1, graph, definitions, dominators, rgctxDataOffset, is32Bit, ref namedRoot))
                    return false;
                break;
        }

        path.Add(checked((int)(entry.Addend / pointerSize)));
        return true;
    }

    /// <summary>
    /// Whether <paramref name="dominator"/> runs before <paramref name="row"/> on every path to it, and is
    /// not the row itself.
    /// </summary>
    private static bool StrictlyDominates(Instruction dominator, Instruction row, ref BlockDominators? dominators)
    {
        if (ReferenceEquals(dominator, row) || (dominator.Block?.Graph ?? row.Block?.Graph) is not { } graph)
            return false;

        dominators ??= new BlockDominators(graph);
        return dominators.Dominates(dominator, row);
    }

    private static bool Dominates(ISILControlFlowGraph graph, Instruction definition, Instruction use, ref BlockDominators? dominators)
        => (dominators ??= new BlockDominators(graph)).Dominates(definition, use);

    /// <summary>Whether an operand is the same field read as <paramref name="instance"/>.</summary>
    private static bool IsInstanceOperand(object? operand, FieldReference instance)
        => operand is FieldReference field && SameFieldPath(field, instance);

    private static bool SameFieldPath(FieldReference? left, FieldReference? right)
        => ReferenceEquals(left, right)
           || left != null && right != null && ReferenceEquals(left.Field, right.Field) && left.Offset == right.Offset
           && ReferenceEquals(left.Local, right.Local) && SameFieldPath(left.Parent, right.Parent);

    private static bool IsNullOperand(object? operand) => IsZeroValue(operand);

    private static bool IsNullCheckConstant(object? operand) => IsZeroValue(operand);

    /// <summary>
    /// Whether every generic parameter the resolved entry names belongs to <paramref name="definition"/>
    /// or to its declaring type, so that instantiating it with the method's arguments closes it.
    /// </summary>
    private static bool IsBoundToDefinition(MethodAnalysisContext definition, TypeAnalysisContext? resolved)
        => resolved switch
        {
            null => false,
            GenericParameterTypeAnalysisContext parameter => ReferenceEquals(parameter.Owner, definition)
                                                             || ReferenceEquals(parameter.Owner, definition.DeclaringType),
            GenericInstanceTypeAnalysisContext instance => instance.GenericArguments.All(argument => IsBoundToDefinition(definition, argument)),
            WrappedTypeAnalysisContext wrapped => IsBoundToDefinition(definition, wrapped.ElementType),
            _ => true
        };

    /// <summary>
    /// Recognises a load from a class constant plus an offset, <c>[klass + offset]</c>, where the class
    /// pointer has one definition.
    /// </summary>
    private static bool TryResolveConstantPlusAtUnique(MemoryOperand memory, Dictionary<LocalVariable, Instruction> definitions,
        out TypeAnalysisContext? declaring, out long offset, out Instruction? definition)
    {
        declaring = null;
        offset = memory.Addend;
        definition = null;
        if (memory.Index != null || memory.Scale != 0 || memory.Base is not LocalVariable local
            || !definitions.TryGetValue(UnwrapCopies(definitions, local), out definition)
            || definition is not { OpCode: OpCode.Move, Operands: [_, TypeAnalysisContext constant] } || definition.CarriesASpellableConversion)
            return false;

        declaring = constant;
        return true;
    }

    /// <summary>
    /// The method whose <c>MethodInfo</c> sits at <paramref name="offset"/> in the class: the method half
    /// of a vtable slot.
    /// </summary>
    private static MethodAnalysisContext? ClassMethodByMetadataOffset(TypeAnalysisContext? declaring, long offset)
    {
        if (declaring == null)
            return null;

        var app = declaring.AppContext;
        var pointerSize = app.Binary.is32Bit ? 4 : 8;
        if (Il2CppClassUsefulOffsets.GetVtableOffset(app.MetadataVersion, app.Binary.is32Bit) is not { } vtable)
            return null;

        var relative = offset - vtable - pointerSize;
        if (relative < 0 || relative % (2 * pointerSize) != 0)
            return null;

        var slot = relative / (2 * pointerSize);
        for (var type = declaring is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : declaring; type != null; type = type.BaseType)
            if (type.Methods.Where(method => method.VTableSlot == slot).Take(2).ToArray() is [var method])
                return method;

        return null;
    }

    /// <summary>
    /// A register row that reads a constant: its name and the constant it carries, kept as its version.
    /// </summary>
    private static bool TryGetConstantRegister(Register? register, out string? name, out long value)
    {
        name = register?.Name;
        value = register?.Version ?? -1;
        return name != null && value >= 0;
    }

    /// <summary>
    /// Whether a local holds one bit of another value: a right shift by <paramref name="bit"/> or a mask
    /// of that single bit.
    /// </summary>
    private static bool IsBitFieldExtract(LocalVariable tag, long bit)
    {
        if (bit is < 0 or > 63 || tag.Graph is not { } graph)
            return false;

        var definitions = graph.Instructions.Where(instruction => ReferenceEquals(instruction.Destination, tag)).Take(2).ToArray();
        return definitions is [{ CarriesASpellableConversion: false } definition]
               && definition.Operands.Count == 3
               && definition.OpCode switch
               {
                   OpCode.ShiftRight => definition.Operands[2] is int or long && System.Convert.ToInt64(definition.Operands[2]) == bit,
                   OpCode.And => definition.Operands[2] is int or long or uint or ulong && System.Convert.ToUInt64(definition.Operands[2]) == 1UL << (int)bit,
                   _ => false
               };
    }
}
