using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>Abstract universe of byte values for struct parameters and returns</summary>
internal abstract record AggregateByteValue
{
    /// <summary>Literal constant bytes, copied and represented exactly</summary>
    internal sealed record Literal : AggregateByteValue
    {
        internal readonly byte[] Bytes;

        internal Literal(ReadOnlySpan<byte> bytes)
        {
            Bytes = bytes.ToArray();
        }
    }

    /// <summary>A contiguous field read from the input struct, at the field's layout extent</summary>
    internal sealed record Read(Instruction Instruction, int Effect) : AggregateByteValue;

    /// <summary>A contiguous callee-filled output, visible in the caller at the trailing field's layout extent</summary>
    internal sealed record CallOutput(CallResultValue Result, int Extent, int Offset, int Width) : AggregateByteValue;

    /// <summary>A lone input scalar both captured early and used late, represented exactly</summary>
    internal sealed record Scalar(Instruction Capture, LocalVariable Value, Il2CppTypeEnum Type, int Width, TypeAnalysisContext? Identity = null) : AggregateByteValue;

    /// <summary>A scalar which originates as a call result in source form</summary>
    internal sealed record ScalarCall(Instruction Call, LocalVariable Destination, TypeAnalysisContext Type, int Width) : AggregateByteValue;

    /// <summary>A bit-preserved lane of one smaller input field</summary>
    internal sealed record InputField(
        Instruction Capture,
        LocalVariable Parameter,
        TypeAnalysisContext Owner,
        AggregateValueModel.FieldView Field) : AggregateByteValue;

    /// <summary>A checked bit-preserving projection of other byte values</summary>
    internal sealed record Computation(Instruction Capture, int Lane, OpCode Operation, Il2CppTypeEnum Type, Il2CppTypeEnum InputType, int Width, IReadOnlyList<AggregateByteValue> Inputs) : AggregateByteValue;

    /// <summary>A concrete contiguous lane assignment</summary>
    internal sealed record Piece(AggregateByteValue Value, int Offset, int Width);

    /// <summary>A complete concrete layout of disjoint lanes</summary>
    internal sealed record Compose(IReadOnlyList<Piece> Pieces) : AggregateByteValue;

    /// <summary>A memory-indexed merge whose exact incoming selector is known</summary>
    internal sealed record Choice(MemoryDefinition Phi, IReadOnlyList<(MemoryIncoming Incoming, AggregateByteValue Value)> Arms) : AggregateByteValue;

    /// <summary>Anything outside the supported lane proof</summary>
    internal sealed record Unknown(string Reason) : AggregateByteValue;
}
