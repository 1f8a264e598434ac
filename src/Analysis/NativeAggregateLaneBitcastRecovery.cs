/*
 * Rewrites lifted moves that copy a floating-point parameter's raw bits into an integer register,
 * so that they go through a union-shaped nested struct of the declaring type. Run checks that the
 * method is 64-bit PE x86 code and then hands Recover the native instruction stream, a
 * parameter-type lookup and FindUnion. Recover picks plain local-to-local moves and asks
 * FindSource for where the native value came from. It may follow one stack reload back to the
 * parameter, then checks the width against the float kind. Each accepted move becomes a write to
 * the union's float field followed by a read of its integer field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAggregateLaneBitcastRecovery
{
    /// <summary>
    /// True for every Iced access kind that may store into the operand, including conditional and
    /// read-modify-write stores, not only plain writes.
    /// </summary>
    private static bool Writes(Iced.Intel.OpAccess access) => access == Iced.Intel.OpAccess.Write || access == Iced.Intel.OpAccess.CondWrite || access == Iced.Intel.OpAccess.ReadWrite || access == Iced.Intel.OpAccess.ReadCondWrite;

    /// <summary>
    /// An instruction counts as ordinary when it carries no segment override prefix.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction row) => row.SegmentPrefix == Iced.Intel.Register.None;

    /// <summary>
    /// A nested explicit-layout struct whose float field and integer field both sit at offset 0, so
    /// writing one and reading the other reinterprets the bits.
    /// </summary>
    internal sealed record Union(TypeAnalysisContext Type, FieldAnalysisContext Floating, FieldAnalysisContext Integer);

    /// <summary>
    /// Where a moved value came from: the native register and its byte width, the address of the
    /// producing instruction, and a frame offset when the value passed through the stack.
    /// </summary>
    internal sealed record Source(Iced.Intel.Register Register, int Width, ulong At, long? FrameOffset);

    internal static bool IsPlainMove(Instruction row) => row.OpCode == OpCode.Move && !row.NumericConversion.HasValue && !row.WidthExtension.HasValue;

    /// <summary>
    /// Returns the single qualifying nested union for the given float kind, or null when there is
    /// none or more than one.
    /// </summary>
    internal static Union? FindUnion(TypeAnalysisContext owner, Il2CppTypeEnum floating)
    {
        Union? unique = null;
        foreach (TypeAnalysisContext nested in owner.NestedTypes)
        {
            // Only value types that the owner declares directly, that are non-generic, have no
            // overrides and use explicit layout can overlay fields.
            if (nested.Definition is null || !ReferenceEquals(nested.DeclaringType, owner) || nested.IsValueType is false || nested.GenericParameters.Count is not 0 || nested.OverrideAttributes is not null || nested.OverrideBaseType is not null || (nested.DefaultAttributes & TypeAttributes.LayoutMask) != TypeAttributes.ExplicitLayout) continue;

            FieldAnalysisContext[] fields = nested.Fields.Where(static f => !f.IsStatic).ToArray();
            // Exactly two instance fields, both public at offset 0, so each one covers the same
            // bytes.
            if (fields.Length != 2 || fields.Any(static f => f.BackingData is null || f.OverrideAttributes is not null || f.OverrideFieldType is not null || f.OverrideOffset is not null || f.DefaultOffset != 0 || f.Visibility != FieldAttributes.Public)) continue;

            FieldAnalysisContext[] floats = fields.Where(f => f.FieldType.Type == floating).ToArray();
            // R4 pairs with a 32-bit integer and R8 with a 64-bit one; any other float kind leaves
            // this empty, so the type is rejected.
            FieldAnalysisContext[] integers = fields.Where(f => floating == Il2CppTypeEnum.IL2CPP_TYPE_R4 ? f.FieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 : floating == Il2CppTypeEnum.IL2CPP_TYPE_R8 && f.FieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8).ToArray();
            // A readonly float field is rejected because the rewrite stores into it.
            if (floats is not [var floatField] || integers is not [var integerField] || (floatField.DefaultAttributes & FieldAttributes.InitOnly) != 0) continue;

            // A second match makes the choice ambiguous, so the search gives up entirely.
            if (unique is not null) return null;
            unique = new(nested, floatField, integerField);
        }

        return unique;
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not { } graph
            || method.DeclaringType is not { } owner
            || method.AppContext.Binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet
            || !owner.NestedTypes.Any(static t => (t.DefaultAttributes & TypeAttributes.LayoutMask) == TypeAttributes.ExplicitLayout))
            return false;

        // A local maps to a parameter type only when its index is in range and that parameter has
        // metadata and no overridden type or attributes.
        return Recover(graph, method.Locals, method.FrameAccessWidths, X86Utils.Iterate(method).ToArray(), local => local.ParameterIndex is >= 0 && local.ParameterIndex < method.Parameters.Count && method.Parameters[local.ParameterIndex] is { Definition: not null, OverrideParameterType: null, OverrideAttributes: null } p ? p.ParameterType : null, type => FindUnion(owner, type.Type));
    }

    internal static bool Recover(ISILControlFlowGraph graph, List<LocalVariable> locals, IReadOnlyDictionary<(Instruction Instruction, int Operand), int> widths, Iced.Intel.Instruction[] native, Func<LocalVariable, TypeAnalysisContext?> parameterType, Func<TypeAnalysisContext, Union?> unionFor)
    {
        List<Instruction> isil = graph.Instructions;
        // Exception handler start addresses, passed to FindSource.
        ulong[] handlers = graph.ExceptionalEntries.Select(static e => e.Item1.HandlerStart).ToArray();
        bool changed = false;

        // Candidates are collected up front, so moves inserted by the loop are never revisited.
        Instruction[] rows = isil.Where(IsPlainMove).Where(r => r.Operands?.Count is 2 && r.Operands[0] is LocalVariable && r.Operands[1] is LocalVariable).ToArray();
        for (int k = 0; k < rows.Length; k++)
        {
            Instruction row = rows[k];
            int idx = Array.FindIndex(native, n => n.IP == row.Address);
            Source proof = FindSource(native, idx, handlers)!;
            LocalVariable dest = (LocalVariable)row.Operands[0];
            // The lifted destination must be the register the native instruction actually writes.
            if (proof is null || dest.Register.Name != X86Utils.GetRegisterName(native[idx].Op0Register)) continue;
            LocalVariable source = (LocalVariable)row.Operands[1];
            Block block = graph.FindBlockByInstruction(row);
            // With a frame offset, the source local holds a stack reload, so the one load at
            // proof.At that fills it is traced back to its own source.
            if (proof.FrameOffset is { } offset)
            {
                Instruction[] loads = block.Instructions.Where(r => IsPlainMove(r) && r.Address == proof.At && r.Operands is [LocalVariable l, LocalVariable] && ReferenceEquals(l, source)).ToArray();
                // Both sides of the reload and of this move must have the proven width, the local
                // must be stack-based, and the load must come earlier in the same block.
                if (loads is not [var load] || !widths.GetValueOrDefault((load, 0)).Equals(proof.Width) || !widths.GetValueOrDefault((row, 1)).Equals(proof.Width) || !ValueTypeStackBufferRecovery.TryGetStackOffset(source, out int start) || block.Instructions.IndexOf(load) >= block.Instructions.IndexOf(row)) continue;
                source = (LocalVariable)load.Operands[1];
            }
            TypeAnalysisContext? type = parameterType(source);
            // Width 4 must meet float and width 8 must meet double; with 5 locals, the union temp
            // is named bitcast_5.
            if (source.Register.Name != X86Utils.GetRegisterName(proof.Register) || type is null || !(proof.Width is 4 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4 || proof.Width is 8 && type.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8) || unionFor(type) is not { } union) continue;
            string temp = $"bitcast_{locals.Count}";
            LocalVariable bits = new(temp, new(null, temp), union.Type);
            locals.Add(bits);
            // The parameter is stored into the union's float field just before the original move.
            block.Instructions.Insert(block.Instructions.IndexOf(row), new(row.Index, OpCode.Move, [new FieldReference(union.Floating, bits) { NativeWidth = proof.Width }, source]) { Address = row.Address });
            // The original move now reads the overlapping integer field, which yields the same
            // bits.
            row.Operands[1] = new FieldReference(union.Integer, bits) { NativeWidth = proof.Width };
            dest.Type = union.Integer.FieldType;
            // For floats, the integer field is also converted into a fresh UInt32 temp, named
            // bitcast_6 in the example, and the move reads that temp.
            if (proof.Width == 4)
            {
                TypeAnalysisContext narrowInteger = type.AppContext.SystemTypes.SystemUInt32Type;
                string naturalTemp = $"bitcast_{locals.Count}";
                LocalVariable natural = new(naturalTemp, new(null, naturalTemp), narrowInteger);
                locals.Add(natural);
                // Inserted after the float write and before the row, so the order is store,
                // convert, read.
                block.Instructions.Insert(block.Instructions.IndexOf(row), new(row.Index, OpCode.Move, [natural, row.Operands[1]]) { Address = row.Address, NumericConversion = (narrowInteger, union.Integer.FieldType) });
                row.Operands[1] = natural;
                dest.Type = narrowInteger;
                // The row now carries a conversion marker, so it no longer counts as a plain move.
                row.NumericConversion = (narrowInteger, narrowInteger);
            }

            changed = true;
        }

        return changed;
    }
}
