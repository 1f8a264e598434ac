/*
 * Reconstructs the bytes a memory read observes by walking a memory SSA model backwards. A resolve
 * call resets the shared budget, cycle set and depth. Range then splits the requested window
 * across the read's slices, Definition follows each slice to its store or phi, and Payload cuts
 * the stored value down to the wanted bytes, recursing into nested reads and composites. Every
 * failure yields an Unknown carrying a reason string, and results made only of known bytes
 * collapse into one Literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

internal sealed class AggregateMemoryBytes(MemorySsa model)
{
    /// <summary>
    /// Definitions on the current recursion path; finding one already here means a cycle, and the
    /// finally block removes it so sibling paths may revisit it.
    /// </summary>
    private readonly HashSet<MemoryDefinition> _active = [];
    /// <summary>
    /// Step count shared by the whole resolution; Range, Definition and Payload each spend one, and
    /// once it goes negative every further step returns Unknown.
    /// </summary>
    private int _budget;
    private int _depth;

    internal AggregateByteValue Resolve(MemoryRead read, int budget = 4096) => ResolveSlice(read, 0, read.Location.Width, budget);

    internal AggregateByteValue ResolveSlice(MemoryRead read, int offset, int width, int budget = 4096)
    {
        _budget = budget;
        _active.Clear();
        _depth = 0;
        return Range(read, offset, width);
    }

    internal static byte[]? Constant(AggregateByteValue value) => value switch
    {
        AggregateByteValue.Literal literal => literal.Bytes.ToArray(),
        AggregateByteValue.Compose { Pieces: var pieces } => ComposeConstant(pieces),
        _ => null
    };

    private AggregateByteValue Range(MemoryRead read, int offset, int width)
    {
        // Rejects a window outside the read's location, e.g. offset 6 width 4 on an 8-byte
        // location, since 6 > 8 - 4.
        if (--_budget < 0 || offset < 0 || width <= 0 || offset > read.Location.Width - width)
            return new AggregateByteValue.Unknown("range-or-budget");

        var pieces = new List<AggregateByteValue.Piece>();
        var span = 0;
        // Slices lie end to end and span is the current slice's start. With slice widths 4 and 8
        // and a request for offset 2 width 6, the first slice yields bytes 2..4 (width 2, from
        // SourceOffset+2) and the second yields 4..8 (width 4, from SourceOffset+0).
        foreach (var slice in read.Slices)
        {
            var start = Math.Max(offset, span);
            var end = Math.Min(offset + width, span + slice.Width);
            if (end > start)
                pieces.Add(new(Definition(slice.Definition, slice.SourceOffset + start - span, end - start), 0, end - start));
            span += slice.Width;
        }

        // Slices that leave part of the window uncovered make this sum fall short.
        if (pieces.Sum(piece => piece.Width) != width)
            return new AggregateByteValue.Unknown("missing-bytes");

        // Pieces already hold sliced values, hence offset 0.
        return Collapse(new AggregateByteValue.Compose(pieces.ToArray()));
    }

    private AggregateByteValue Definition(MemoryDefinition definition, int offset, int width)
    {
        // Stops on an exhausted budget, nesting of 128 or more, or a definition already open on
        // this path.
        if (--_budget < 0 || _depth >= 128 || !_active.Add(definition))
            return new AggregateByteValue.Unknown("cycle-depth-or-budget");

        _depth++;
        try
        {
            if (definition.Kind == MemoryDefinitionKind.Store && definition.Value is AggregateByteValue stored)
                return Payload(stored, offset, width);
            // A call's output stays symbolic, keeping the location width as its extent plus the
            // requested window.
            if (definition.Kind == MemoryDefinitionKind.Store && definition.Value is CallResultValue call)
                return offset < 0 || width <= 0 || offset > definition.Location.Width - width
                    ? new AggregateByteValue.Unknown("call-output-width")
                    : new AggregateByteValue.CallOutput(call, definition.Location.Width, offset, width);
            // Anything but a store or a phi with arms is unresolvable; the definition's own reason
            // is reused when present.
            if (definition.Kind != MemoryDefinitionKind.Phi || definition.Incoming.Count == 0)
                return new AggregateByteValue.Unknown(definition.UnknownReason ?? "unproven-payload");

            var arms = new List<(MemoryIncoming Arm, AggregateByteValue Value)>();
            foreach (var incoming in definition.Incoming)
            {
                if (offset < 0 || width <= 0 || offset > incoming.Slice.Width - width)
                    return new AggregateByteValue.Unknown("phi-range");
                arms.Add((incoming, Definition(incoming.Slice.Definition, incoming.Slice.SourceOffset + offset, width)));
            }

            var constants = arms.Select(arm => Constant(arm.Value)).ToArray();
            // If every arm resolves to the same constant bytes the phi is that literal; otherwise
            // a Choice keeps each arm with its value.
            return constants.All(bytes => bytes != null) && constants.Skip(1).All(bytes => bytes!.SequenceEqual(constants[0]!))
                ? new AggregateByteValue.Literal(constants[0]!)
                : new AggregateByteValue.Choice(definition, arms.ToArray());
        }
        finally
        {
            _depth--;
            _active.Remove(definition);
        }
    }

    /// <summary>
    /// Literals and composites can be sliced anywhere and call outputs are narrowed by shifting
    /// their offset, while scalars, scalar calls, input fields and computations are accepted only
    /// whole.
    /// </summary>
    private AggregateByteValue Payload(AggregateByteValue value, int offset, int width)
    {
        if (--_budget < 0)
            return new AggregateByteValue.Unknown("payload-budget");
        switch (value)
        {
            case AggregateByteValue.Literal literal:
                return offset < 0 || width <= 0 || offset > literal.Bytes.Length - width
                    ? new AggregateByteValue.Unknown("payload-width")
                    : new AggregateByteValue.Literal(literal.Bytes.AsSpan(offset, width));
            // A stored value that is itself a read is resolved through the model's read for that
            // instruction and effect.
            case AggregateByteValue.Read nested when model.Reads.TryGetValue((nested.Instruction, nested.Effect), out var nestedRead):
                return Range(nestedRead, offset, width);
            case AggregateByteValue.Read:
                return new AggregateByteValue.Unknown("missing-snapshot");
            // E.g. an output at offset 4 width 8 in extent 16, sliced at offset 2 width 4, becomes
            // offset 6 width 4.
            case AggregateByteValue.CallOutput output when output.Extent > 0 && output.Width > 0 && output.Offset >= 0
                                                          && output.Offset <= output.Extent - output.Width && offset >= 0
                                                          && width > 0 && offset <= output.Width - width:
                return output with { Offset = output.Offset + offset, Width = width };
            case AggregateByteValue.CallOutput:
                return new AggregateByteValue.Unknown("call-output-slice-width");
            case AggregateByteValue.Scalar scalar when offset == 0 && width == scalar.Width:
                return scalar;
            case AggregateByteValue.Scalar:
                return new AggregateByteValue.Unknown("scalar-slice-width");
            case AggregateByteValue.ScalarCall call when offset == 0 && width == call.Width:
                return call;
            case AggregateByteValue.ScalarCall:
                return new AggregateByteValue.Unknown("scalar-call-slice-width");
            case AggregateByteValue.InputField field when offset == 0 && width == field.Field.Width:
                return field;
            case AggregateByteValue.InputField:
                return new AggregateByteValue.Unknown("input-field-slice-width");
            case AggregateByteValue.Computation computation when offset == 0 && width == computation.Width:
                // Each input is resolved at the input type's primitive width; zero means that type
                // has no primitive width.
                var inputWidth = AggregateValueModel.PrimitiveWidth(computation.InputType);
                return inputWidth == 0
                    ? new AggregateByteValue.Unknown("computation-input-width")
                    : computation with { Inputs = computation.Inputs.Select(input => Payload(input, 0, inputWidth)).ToArray() };
            case AggregateByteValue.Computation:
                return new AggregateByteValue.Unknown("computation-slice-width");
            case AggregateByteValue.Compose compose:
                return NestedCompose(compose, offset, width);
            // Other kinds are returned as stored, without applying offset or width.
            default:
                return value;
        }
    }

    /// <summary>
    /// Same overlap walk as Range, but over a composite's pieces and adding each piece's own offset
    /// into its value; the bounds check runs after the walk.
    /// </summary>
    private AggregateByteValue NestedCompose(AggregateByteValue.Compose compose, int offset, int width)
    {
        var pieces = new List<AggregateByteValue.Piece>();
        var span = 0;
        foreach (var piece in compose.Pieces)
        {
            var start = Math.Max(offset, span);
            var end = Math.Min(offset + width, span + piece.Width);
            if (end > start)
                pieces.Add(new(Payload(piece.Value, piece.Offset + start - span, end - start), 0, end - start));
            span += piece.Width;
        }

        if (offset < 0 || width <= 0 || pieces.Sum(piece => piece.Width) != width)
            return new AggregateByteValue.Unknown("compose-width");
        return Collapse(new AggregateByteValue.Compose(pieces.ToArray()));
    }

    /// <summary>
    /// Returns null if any piece is not constant or its window runs past that constant.
    /// </summary>
    private static byte[]? ComposeConstant(IReadOnlyList<AggregateByteValue.Piece> pieces)
    {
        var bytes = new List<byte>();
        foreach (var piece in pieces)
        {
            var constant = Constant(piece.Value);
            if (constant == null || piece.Offset < 0 || piece.Width <= 0 || piece.Offset > constant.Length - piece.Width)
                return null;
            bytes.AddRange(constant.AsSpan(piece.Offset, piece.Width).ToArray());
        }
        return bytes.ToArray();
    }

    private static AggregateByteValue Collapse(AggregateByteValue value) =>
        Constant(value) is { } bytes ? new AggregateByteValue.Literal(bytes) : value;
}
