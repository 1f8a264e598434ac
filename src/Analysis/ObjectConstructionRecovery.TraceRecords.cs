/*
 * Records that make up the symbolic vocabulary of ObjectConstructionRecovery: effects with an
 * opcode and operands, constructor traces and profiles, and the value forms (fresh nodes, inputs,
 * fields and memory cells) that TraceReader produces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers IL2CPP constructors as complete adjacent-state effect transforms.
/// </summary>
public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Operands is an array, so record equality compares it by reference, not by contents.
    /// </summary>
    internal sealed record TraceEffect(OpCode Code, params object?[] Operands);

    internal sealed record EffectTrace(
        MethodAnalysisContext Constructor,
        List<TraceEffect> Effects)
    {
        internal List<ConstructorPathCondition> Conditions { get; init; }
        internal bool ClosedProof { get; init; }
    }

    /// <summary>
    /// Ids come from TraceReader._next.
    /// </summary>
    private sealed record TraceNode(int Id);

    private sealed record TraceInput(LocalVariable Local);

    private sealed partial record TraceRoot;

    internal sealed partial record ScalarExpression(
        OpCode Operation,
        object? Left,
        object? Right,
        bool Unsigned = false);

    /// <summary>
    /// Owner is null for a static field.
    /// </summary>
    private sealed record TraceField(FieldAnalysisContext Field, object? Owner);

    /// <summary>
    /// Offset, Scale and Size come from the MemoryOperand's Addend, Scale and ValueSize.
    /// </summary>
    private sealed record TraceMemory(
        object? Base,
        object? Index,
        long Offset,
        int Scale,
        int Size);

    internal sealed record ConstructorProfile(
        MethodAnalysisContext Constructor,
        List<(FieldAnalysisContext Field, object? Value)> Stores,
        HashSet<ulong> Opaque)
    {
        internal List<object?> OrderedEffects { get; init; }
        internal bool HasCompleteStoreTrace { get; init; }
    }
}
