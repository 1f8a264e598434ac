/*
 * One ISIL row: an operation and its operands, plus what the lifter and the analyses record about
 * it. Rows are compared by reference; they are keys of dictionaries and sets everywhere.
 * Value-producing operations write Operands[0]; Call and IndirectCall keep the call target at
 * Operands[0] and the result at Operands[1]; CallVoid has no destination. Destination, Sources and
 * SourcesAndConstants are views of Operands computed from that layout, so they follow every edit
 * of the operand list. A Phi reads Operands[1..], where Operands[i + 1] arrives from
 * PhiPredecessors[i] (or from the block's i-th predecessor while PhiPredecessors is null).
 */
using System.Text;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.ISIL;

public class Instruction(int index, OpCode opCode, params object[] operands)
{
    /// <summary>
    /// Position in the method's row list; -1 for rows made up by an analysis.
    /// </summary>
    public int Index = index;

    /// <summary>
    /// Address of the native instruction this row was lifted from; 0 for synthetic rows.
    /// </summary>
    public ulong Address;

    public OpCode OpCode = opCode;

    public List<object> Operands = operands == null ? [] : [..operands];

    /// <summary>
    /// The block a Phi's i-th input arrives from, parallel to Operands[1..]. Null means the owning
    /// block's Predecessors order. Several phis of one block may share one list.
    /// </summary>
    public List<Block>? PhiPredecessors;

    /// <summary>
    /// A numeric conversion carried by a Move: Item1 is the target type, Item2 the source type.
    /// </summary>
    public (TypeAnalysisContext, TypeAnalysisContext)? NumericConversion;

    /// <summary>
    /// A movzx/movsx/movsxd widening: the mnemonic, the destination width and the source width in
    /// bytes.
    /// </summary>
    public (string Mnemonic, int DestinationBytes, int SourceBytes)? WidthExtension;

    /// <summary>
    /// Width in bytes (1 or 2) of an 8- or 16-bit arithmetic operation, whose result is truncated.
    /// </summary>
    public int? NarrowArithmeticBytes;

    /// <summary>
    /// The floating type of an SSE arithmetic operation or comparison.
    /// </summary>
    public TypeAnalysisContext? FloatingDomain;

    /// <summary>
    /// An unsigned comparison, shift, division or remainder.
    /// </summary>
    public bool Unsigned;

    /// <summary>
    /// A Subtract whose integer flags are read by a following branch.
    /// </summary>
    public bool IntegerFlagsRead;

    /// <summary>
    /// The row whose result the flags tested by this row came from, when the lifter recorded it.
    /// </summary>
    public object? FlagOfResult;

    /// <summary>
    /// The frame arguments an inlined import reads, when the call resolver recorded them.
    /// </summary>
    public object? ImportFrameArguments;

    /// <summary>
    /// Pins the row's read where it is: it must not be moved or folded into a later use.
    /// </summary>
    public bool PreservesReadTiming;

    public bool ReturnBufferRecovered;
    public bool NativeTrailingReturnBuffer;
    public MethodAnalysisContext? NativeLeadingReturnBufferTarget;
    public bool NativeLeadingReturnBufferReferenceArgumentsOnly;

    /// <summary>
    /// A Call lifted from a direct `jmp rel32` tail jump.
    /// </summary>
    public bool NativeDirectTailJump;

    public bool NativeGenericVirtualDispatch;
    public bool InlinedImport;
    public TypeAnalysisContext? BoxedReceiverType;
    public Il2CppTypeEnum? NativeVirtualScalarReturn;
    public Il2CppTypeEnum? NativeFloatingReturnType;

    /// <summary>
    /// Number of stack arguments an IndirectCall carries at Operands[7..].
    /// </summary>
    public int CapturedStackArguments;

    public MethodAnalysisContext? SyntheticStaticSnapshotGetter;
    public MethodAnalysisContext? NativeReferenceCallTarget;

    /// <summary>
    /// Free text about what injected this row, for probes.
    /// </summary>
    public string? Injection;

    /// <summary>
    /// Flags steering how frame references read by this row are typed.
    /// </summary>
    public Analysis.FrameReferenceTypingControl FrameReferenceTypingControl;

    /// <summary>
    /// The row's side effects, judged from its operation and operands: calls may write anything,
    /// are barriers and may raise; a write to a memory operand, field or frame slot writes named
    /// memory; memory accesses, divisions and casts may raise; interrupts and throws never return;
    /// a row whose read timing is pinned is anchored.
    /// </summary>
    public InstructionEffects Effects
    {
        get
        {
            var call = OpCode is OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall or OpCode.Tail;
            var writesMemory = Destination is MemoryOperand or FieldReference or FieldAnalysisContext or StackOffset;
            var nonReturning = OpCode is OpCode.Interrupt or OpCode.Throw;
            var accessesMemory = Operands.Any(operand => operand is MemoryOperand { IsConstant: false } or FieldReference or ElementReference or StackOffset);
            var exceptional = call || nonReturning || accessesMemory
                              || OpCode is OpCode.Divide or OpCode.Modulo or OpCode.CastClass or OpCode.NotImplemented or OpCode.IndirectJump;
            var external = call ? Analysis.ExternalWriteCapability.Any
                : writesMemory ? Analysis.ExternalWriteCapability.NamedMemory
                : Analysis.ExternalWriteCapability.None;
            return new InstructionEffects(external, call, nonReturning, exceptional, PreservesReadTiming);
        }
    }

    /// <summary>
    /// The block holding this row, as last seen by its graph.
    /// </summary>
    public Block? Block { get; internal set; }

    /// <summary>
    /// Operations whose Operands[0] is written.
    /// </summary>
    public static readonly ISet<OpCode> LocalModificationTypes = new HashSet<OpCode>
    {
        OpCode.Move, OpCode.Phi, OpCode.NewDelegate, OpCode.SquareRoot, OpCode.Abs, OpCode.RotateLeft,
        OpCode.IsInstance, OpCode.AsInstance, OpCode.CastClass,
        OpCode.Add, OpCode.Subtract, OpCode.Multiply, OpCode.Divide, OpCode.Modulo, OpCode.ShiftLeft, OpCode.ShiftRight,
        OpCode.And, OpCode.Or, OpCode.Xor, OpCode.Not, OpCode.Negate,
        OpCode.CheckEqual, OpCode.CheckNotEqual, OpCode.CheckGreater, OpCode.CheckLess, OpCode.CheckGreaterOrEqual, OpCode.CheckLessOrEqual,
    };

    public int InstructionIndex => Index;

    /// <summary>
    /// A direct call with its target at Operands[0]: Call or CallVoid. IndirectCall is not counted.
    /// </summary>
    public bool IsCall => OpCode is OpCode.Call or OpCode.CallVoid;

    /// <summary>
    /// Whether control goes on to the next row: false for jumps, branches, switches, returns and
    /// other transfers.
    /// </summary>
    public bool IsFallThrough => OpCode is not (OpCode.Jump or OpCode.ConditionalJump or OpCode.CompareAndJump or OpCode.Switch
        or OpCode.IndirectJump or OpCode.Return or OpCode.Throw or OpCode.Leave or OpCode.EndFinally or OpCode.Interrupt or OpCode.Tail);

    /// <summary>
    /// Whether the row writes a destination operand.
    /// </summary>
    public bool IsAssignment => DestinationIndex >= 0;

    /// <summary>
    /// Whether the row carries a conversion that IL has to spell out.
    /// </summary>
    public bool CarriesASpellableConversion => NumericConversion.HasValue || WidthExtension is { } width && width.DestinationBytes != width.SourceBytes;

    /// <summary>
    /// The index of the destination operand: 1 for Call and IndirectCall with at least two operands,
    /// 0 for value-producing operations, otherwise -1.
    /// </summary>
    internal int DestinationIndex => OpCode switch
    {
        OpCode.Call or OpCode.IndirectCall => Operands.Count >= 2 ? 1 : -1,
        _ when LocalModificationTypes.Contains(OpCode) => Operands.Count >= 1 ? 0 : -1,
        _ => -1,
    };

    public object? Destination
    {
        get
        {
            var index = DestinationIndex;
            return index < 0 ? null : Operands[index];
        }
        set
        {
            var index = OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : LocalModificationTypes.Contains(OpCode) ? 0 : -1;
            if (index < 0)
                throw new InvalidOperationException($"{OpCode} has no destination operand");

            while (Operands.Count <= index)
                Operands.Add(null!);
            Operands[index] = value!;
        }
    }

    public LocalVariable? GetDestination() => Destination as LocalVariable;

    /// <summary>
    /// The values the row reads: every operand but the destination, leaving out literals, branch
    /// targets and "$..." markers.
    /// </summary>
    public IReadOnlyList<object> Sources => ReadOperands(false);

    /// <summary>
    /// Like <see cref="Sources"/>, but literals are kept.
    /// </summary>
    public IEnumerable<object> SourcesAndConstants => ReadOperands(true);

    private List<object> ReadOperands(bool constants)
    {
        var destination = DestinationIndex;
        var result = new List<object>(Operands.Count);
        for (var i = 0; i < Operands.Count; i++)
        {
            var operand = Operands[i];
            if (i == destination || operand is null or Graphs.Block or Instruction || IsMarker(operand))
                continue;
            if (!constants && IsConstantValue(operand))
                continue;
            result.Add(operand);
        }

        return result;
    }

    /// <summary>
    /// The rows of this row's graph that read the local or register it writes.
    /// </summary>
    public IEnumerable<Instruction> Uses
    {
        get
        {
            var written = Destination;
            var graph = Block?.Graph;
            if (graph == null || written is not (LocalVariable or Register))
                return [];
            if (written is LocalVariable local)
                local.Graph = graph;
            return graph.Instructions.Where(row => row.ReadsValue(written)).ToList();
        }
    }

    /// <summary>
    /// Whether the row reads the local (see <see cref="LocalVariable.IsUsedBy"/>).
    /// </summary>
    public bool Reads(LocalVariable local) => local.IsUsedBy(this);

    /// <summary>
    /// Whether the row's destination is the local.
    /// </summary>
    public bool Writes(LocalVariable local) => ReferenceEquals(Destination, local);

    private bool ReadsValue(object value)
    {
        var destination = DestinationIndex;
        for (var i = 0; i < Operands.Count; i++)
        {
            var operand = Operands[i];
            if (i == destination && Equals(operand, value))
                continue;
            if (Mentions(operand, value))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the operand is the value, or contains it as a memory base or index, an address-of
    /// target or a field reference's owner.
    /// </summary>
    internal static bool Mentions(object? operand, object value) => operand switch
    {
        null => false,
        LocalVariable or Register => Equals(operand, value),
        MemoryOperand memory => Mentions(memory.Base, value) || Mentions(memory.Index, value),
        AddressOfOperand address => Mentions(address.Value, value),
        FieldReference field => value is LocalVariable local && ReferenceEquals(field.Local, local),
        ElementReference element => Mentions(element.Array, value),
        _ => false,
    };

    public void SetOperands(object[] operands) => Operands = [..operands];

    /// <summary>
    /// Whether the operand is a literal: a number, a boolean, a character or a string that is not a
    /// "$..." marker.
    /// </summary>
    public static bool IsConstantValue(object? operand) => operand switch
    {
        bool or char or sbyte or byte or short or ushort or int or uint or long or ulong or float or double => true,
        string text => !IsMarker(text),
        _ => false,
    };

    private static bool IsMarker(object operand) => operand is string text && text.StartsWith('$');

    /// <summary>
    /// A short text naming the operation and the kinds of its operands, e.g. "Move(LocalVariable,MemoryOperand)".
    /// </summary>
    public string Operation => $"{(CoreNames.TryGetValue(OpCode, out var name) ? name : OpCode.ToString())}({string.Join(",", Operands.Select(OperandKind))})";

    /// <summary>
    /// A probe text for a use of the local by this row: the operation, and where the local sits.
    /// </summary>
    public string DescribeUse(LocalVariable local, MethodAnalysisContext context)
    {
        var places = new List<string>();
        for (var i = 0; i < Operands.Count; i++)
        {
            var operand = Operands[i];
            if (ReferenceEquals(operand, local))
                places.Add(i == DestinationIndex ? "dest" : $"op{i}");
            else if (Mentions(operand, local))
                places.Add($"op{i}:{OperandKind(operand)}");
        }

        return $"{OpCode}[{string.Join("+", places)}]";
    }

    /// <summary>
    /// A probe text for a definition whose destination got no type: the operation and the kind of
    /// value it copies or computes.
    /// </summary>
    public string DescribeUntypedDefinition(MethodAnalysisContext context)
    {
        if (IsCall && Operands.Count > 0)
            return Operands[0] switch
            {
                MethodAnalysisContext target => $"{OpCode}:{target.Name}",
                string helper => $"{OpCode}:{helper}",
                _ => $"{OpCode}:native",
            };

        if (OpCode == OpCode.Move && Operands.Count == 2)
            return $"Move<-{OperandKind(Operands[1])}";

        return Operation;
    }

    private static string OperandKind(object? operand) => operand switch
    {
        null => "null",
        string text when IsMarker(text) => text,
        _ when IsConstantValue(operand) => "const",
        _ => operand.GetType().Name,
    };

    /// <summary>
    /// The first-declared name of each operation, so an aliased value prints as its core member.
    /// </summary>
    private static readonly Dictionary<OpCode, string> CoreNames = typeof(OpCode)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .OrderBy(field => field.MetadataToken)
        .GroupBy(field => (OpCode)field.GetValue(null)!)
        .ToDictionary(group => group.Key, group => group.First().Name);

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(Index).Append(' ');
        if (Address != 0)
            builder.Append("0x").Append(Address.ToString("X")).Append(' ');
        builder.Append(CoreNames.TryGetValue(OpCode, out var name) ? name : OpCode.ToString());
        for (var i = 0; i < Operands.Count; i++)
        {
            builder.Append(i == 0 ? " " : ", ");
            builder.Append(Operands[i] switch
            {
                null => "null",
                Graphs.Block block => "Block " + block.ID,
                Instruction target => "@" + target.Index,
                string text => IsMarker(text) ? text : "\"" + text + "\"",
                ulong address => "0x" + address.ToString("X"),
                var operand => operand.ToString(),
            });
        }

        return builder.ToString();
    }
}
