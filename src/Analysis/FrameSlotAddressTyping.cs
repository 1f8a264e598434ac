using System;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// An untyped stack buffer that only ever exists as an ADDRESS is a value type stored inline in
/// the frame, and the address is what is ever passed around.
///
/// <para>
/// Typing is decided from the uses rather than guessed from the size. A frame slot that is also
/// used as a value is left alone. A slot whose accesses through its address all agree with one
/// anchored type, or that a call fills as its hidden return buffer, gets that type.
/// </para>
/// </summary>
public static class FrameSlotAddressTyping
{
    /// <summary>Rounds of displacement propagation.</summary>
    private const int MaxRounds = 8;

    internal readonly record struct Displacement(LocalVariable Root, long At);

    /// <inheritdoc cref="Run(ISILControlFlowGraph, IReadOnlyList{LocalVariable})"/>
    public static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        return graph != null && Run(graph, method.Locals);
    }

    internal static bool Run(ISILControlFlowGraph graph, IReadOnlyList<LocalVariable> locals)
        => Run(graph, locals, target => (X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
                                         || X64CallingConventionResolver.UsesGenericReturnBuffer(target)));

    /// <summary>
    /// <paramref name="usesHiddenReturnBuffer"/> tells which callees take a hidden return buffer.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, IReadOnlyList<LocalVariable> locals, Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer)
    {
        var changed = false;
        Dictionary<LocalVariable, Displacement>? displacements = null;
        HashSet<Instruction>? buffered = null;

        foreach (var slot in locals)
        {
            if (slot.Type != null || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _))
                continue;
            if (IsReadDirectly(graph, slot))
                continue;

            var type = (displacements ??= Displacements(graph)) is { } d ? TypeOf(graph, slot, d) : null;
            type ??= ReturnedInto(graph, slot, buffered ??= HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(graph.Instructions, usesHiddenReturnBuffer));
            if (type is not null)
            {
                slot.Type = type;
                changed = true;
            }
        }

        return changed;
    }

    internal static bool CensusIsReadDirectly(ISILControlFlowGraph graph, LocalVariable slot)
        => IsReadDirectly(graph, slot);

    internal static Dictionary<LocalVariable, Displacement> CensusDisplacements(ISILControlFlowGraph graph)
        => Displacements(graph);

    internal static (TypeAnalysisContext Type, long At)? CensusAnchor(object? operand, Dictionary<LocalVariable, Displacement> displacements)
        => Anchor(operand, displacements);

    /// <summary>
    /// The one type that every anchored access through a displaced address of the slot agrees on.
    ///
    /// An access whose other operand has no anchor is skipped. An anchor at a different position
    /// than the access, or of a different type than an earlier one, leaves the slot untyped.
    /// </summary>
    private static TypeAnalysisContext? TypeOf(ISILControlFlowGraph graph, LocalVariable slot, Dictionary<LocalVariable, Displacement> displacements)
    {
        TypeAnalysisContext? inferred = null;

        foreach (var instruction in graph.Instructions)
        {
            for (var index = 0; index < instruction.Operands.Count; index++)
            {
                if (instruction.Operands[index] is not MemoryOperand { Index: null } memory
                    || memory.Base is not LocalVariable pointer
                    || !displacements.TryGetValue(pointer, out var located)
                    || !ReferenceEquals(located.Root, slot))
                    continue;

                var at = located.At + memory.Addend;
                var other = index == 0 ? instruction.Operands.Count > 1 ? instruction.Operands[1] : null : instruction.Operands[0];
                if (Anchor(other, displacements) is not { } anchor)
                    continue;

                if (anchor.At != at)
                    return null;
                if (inferred == null)
                    inferred = anchor.Type;
                else if (inferred.FullName != anchor.Type.FullName)
                    return null;
            }
        }

        return inferred;
    }

    /// <summary>
    /// A value type that a call filled through the slot's address as its hidden return buffer.
    ///
    /// The address must sit where the buffer argument of the call goes, and the slot must be
    /// filled by exactly one such call; the source of a <see cref="OpCode.Move"/> is not counted
    /// as a use. Matched on the call rather than the write so that a type which cannot be
    /// recovered for a call leaves the slot untyped instead of inventing one.
    /// </summary>
    private static TypeAnalysisContext? ReturnedInto(ISILControlFlowGraph graph, LocalVariable slot, HashSet<Instruction> buffered)
    {
        TypeAnalysisContext? inferred = null;

        foreach (var instruction in graph.Instructions)
        {
            for (var index = 0; index < instruction.Operands.Count; index++)
            {
                if (instruction.Operands[index] is not AddressOfOperand { Value: LocalVariable target } || target != slot)
                    continue;
                if (instruction.OpCode == OpCode.Move && index == 1)
                    continue;

                if (!buffered.Contains(instruction)
                    || instruction.ReturnBufferRecovered
                    || index != (instruction.NativeTrailingReturnBuffer ? 3 : 2)
                    || instruction.Operands[0] is not MethodAnalysisContext method
                    || method.ReturnType is not { IsValueType: true } returnType
                    || GenericInstantiation.HasAnyGenericParameters(returnType)
                    || inferred != null)
                    return null;

                inferred = returnType;
            }
        }

        return inferred;
    }

    /// <summary>
    /// True when the slot itself, rather than only its address, appears as an operand of any
    /// instruction, so something uses it as a value.
    /// </summary>
    private static bool IsReadDirectly(ISILControlFlowGraph graph, LocalVariable slot)
    {
        foreach (var instruction in graph.Instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (ReferenceEquals(operand, slot))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Which locals hold an address at a constant displacement from another local, and how far.
    ///
    /// Propagates until nothing new is found, for at most <see cref="MaxRounds"/> rounds, so
    /// chains of copies and constant offsets compose.
    /// </summary>
    private static Dictionary<LocalVariable, Displacement> Displacements(ISILControlFlowGraph graph)
    {
        var offsets = new Dictionary<LocalVariable, Displacement>();
        for (var round = 0; round < MaxRounds; round++)
        {
            var grew = false;
            foreach (var instruction in graph.Instructions)
            {
                if (instruction.Destination is not LocalVariable destination || offsets.ContainsKey(destination))
                    continue;
                if (!TryGetStep(instruction, out var source, out var step, out var isArithmetic))
                    continue;

                Displacement? displacement = source switch
                {
                    AddressOfOperand address when address.Value is LocalVariable owner => new Displacement(owner, 0),
                    FieldReference { Root.Local: { } local } location => new Displacement(local, location.Offset),
                    LocalVariable local when offsets.TryGetValue(local, out var known) => known,
                    LocalVariable local when isArithmetic => new Displacement(local, 0),
                    _ => (Displacement?)null,
                };
                if (displacement is not { } located)
                    continue;

                offsets[destination] = located with { At = located.At + step };
                grew = true;
            }

            if (!grew)
                break;
        }

        return offsets;
    }

    /// <summary>
    /// The source an instruction copies or offsets by a constant, and by how much.
    ///
    /// A <see cref="OpCode.Subtract"/> is read as a negative step.
    /// </summary>
    private static bool TryGetStep(Instruction instruction, out object source, out long step, out bool isArithmetic)
    {
        source = null!;
        step = 0;
        isArithmetic = false;

        if (instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2)
        {
            source = instruction.Operands[1];
            return true;
        }

        if ((instruction.OpCode is OpCode.Add or OpCode.Subtract)
            && instruction.Operands.Count == 3
            && TryGetConstant(instruction.Operands[2], out step))
        {
            if (instruction.OpCode == OpCode.Subtract)
                step = -step;
            isArithmetic = true;
            source = instruction.Operands[1];
            return true;
        }

        return false;
    }

    /// <summary>Constants reach here in whichever width the instruction that produced them used.</summary>
    private static bool TryGetConstant(object operand, out long value)
    {
        value = 0;
        switch (operand)
        {
            case ulong unsigned:
                value = (long)unsigned;
                return true;
            case long signed:
                value = signed;
                return true;
            case int int32:
                value = int32;
                return true;
            case uint uint32:
                value = uint32;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The type the other operand of an access is anchored to, and at which displacement.
    ///
    /// A field is anchored to its declaring type when its owner is unknown; a memory access or a
    /// local is anchored to the type of the local it goes through.
    /// </summary>
    private static (TypeAnalysisContext Type, long At)? Anchor(object? operand, Dictionary<LocalVariable, Displacement> displacements)
    {
        return operand switch
        {
            FieldReference field => Rebase(field.Root.Local, field.Offset, field.Root.Field.DeclaringType, displacements),
            MemoryOperand { Index: null, Base: LocalVariable pointer } memory => Rebase(pointer, memory.Addend, null, displacements),
            LocalVariable local => Rebase(local, 0, null, displacements),
            _ => null,
        };
    }

    /// <summary>
    /// <paramref name="fallback"/> is used when there is no owner local. An owner that is itself
    /// displaced from another local is followed to that local.
    /// </summary>
    private static (TypeAnalysisContext Type, long At)? Rebase(LocalVariable? owner, long at, TypeAnalysisContext? fallback, Dictionary<LocalVariable, Displacement> displacements)
    {
        if (owner != null && displacements.TryGetValue(owner, out var shifted))
        {
            owner = shifted.Root;
            at += shifted.At;
        }

        var type = Strip(owner == null ? fallback : owner.Type);

        // A void pointer anchors nothing.
        if (type is not { FullName: not "System.Void" })
            return null;
        // At a non-zero offset only a value type can be stored inline.
        if (at != 0 && !type.IsValueType)
            return null;
        return (type, at);
    }

    private static TypeAnalysisContext? Strip(TypeAnalysisContext? type) => type switch
    {
        ByRefTypeAnalysisContext by => by.ElementType,
        PointerTypeAnalysisContext pointer => pointer.ElementType,
        _ => type,
    };
}
