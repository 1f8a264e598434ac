/*
 * Decides whether a recorded ISIL read lines up with a native x86 instruction that reads a scalar
 * of a given type and width, and whether a local is the unchanged incoming `this` or a declared
 * parameter. Each method's raw bytes are disassembled once and cached by instruction pointer. The
 * cached result is reused only while the method's entry address and bytes still match.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeScalarMemberReadProof
{
    /// <summary>
    /// Weakly keyed by method context, so a cached disassembly lives no longer than its method;
    /// each entry keeps a copy of the bytes it was built from.
    /// </summary>
    static readonly ConditionalWeakTable<MethodAnalysisContext, Body> Bodies = new();

    /// <summary>
    /// True only when the method keeps its original signature and the local's type matches either
    /// the declaring type (instance method, `this`, no parameter index) or the declared type of the
    /// parameter at its in-range index.
    /// </summary>
    internal static bool OriginalIncoming(MethodAnalysisContext method, LocalVariable owner) =>
        CallFrameOutputRecovery.HasOriginalSignature(method)
        && owner.Type is not null
        && (owner.IsThis
            ? !method.IsStatic && owner.ParameterIndex < 0 && method.DeclaringType is not null
              && ValueTypeStackBufferRecovery.SameSnapshotType(owner.Type, method.DeclaringType)
            : owner.ParameterIndex >= 0 && owner.ParameterIndex < method.Parameters.Count
              && ValueTypeStackBufferRecovery.SameSnapshotType(owner.Type, method.Parameters[owner.ParameterIndex].DefaultParameterType));

    internal static bool Matches(MethodAnalysisContext method, Instruction read, TypeAnalysisContext type, int width)
    {
        if (method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet || read.Address == 0)
            return false;

        // The factory runs on the first lookup for a method; it maps every decoded instruction by
        // its IP so a read can be found by address.
        var value = Bodies.GetValue(method, static m =>
        {
            var bytes = m.RawBytes.ToArray();
            return new(m.UnderlyingPointer, bytes, X86Utils.Disassemble(bytes, m.UnderlyingPointer, m.AppContext.Binary.is32Bit).ToDictionary(n => n.IP));
        });
        // A stale entry (changed entry pointer or bytes) yields false rather than a rebuild; enum
        // types are checked through their underlying type.
        return value.Entry == method.UnderlyingPointer
            && value.Bytes.AsSpan().SequenceEqual(method.RawBytes.Span)
            && value.Rows.TryGetValue(read.Address, out var row)
            && Matches(row, type.IsEnumType ? type.EnumUnderlyingType.Type : type.Type, width);
    }

    private sealed record Body(ulong Entry, byte[] Bytes, System.Collections.Generic.Dictionary<ulong, Iced.Intel.Instruction> Rows);
}
