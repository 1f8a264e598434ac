/*
 * Holds per-instruction frame read results and decides whether an ISIL read fits the value domain
 * of a recovered type by inspecting the native x86 instruction at the same address. Effects, Calls
 * and MissingBefore are keyed by ISIL instruction, while native instructions are looked up by
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.ISIL;
using Instruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeFrameReadEffects
{
    internal MemoryStorage Frame { get; } = new MemoryStorage("audited-frame-reads");
    internal Dictionary<Instruction, IReadOnlyList<MemoryEffect>> Effects { get; } = [];
    internal Dictionary<Instruction, FrameHomeCallEffects> Calls { get; } = [];
    internal HashSet<Instruction> MissingBefore { get; } = [];
    private readonly IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native;
    private readonly NativeFrameCoordinates coordinates;
    /// <summary>
    /// Operand width for each pair of ISIL row and operand position.
    /// </summary>
    private readonly IReadOnlyDictionary<(Instruction Row, int Position), int> widths;

    private NativeFrameReadEffects(IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, NativeFrameCoordinates coordinates, IReadOnlyDictionary<(Instruction, int), int> widths) { this.native = native; this.coordinates = coordinates; this.widths = widths; }
    /// <summary>
    /// Plain moves always match. Otherwise a reference type with no scalar size matches only
    /// equality checks compiled from cmp. Booleans match only arithmetic or equality. A type counts
    /// as float (R4 or R8) exactly when the native instruction has an XMM, YMM or ZMM register
    /// operand, so an R8 read by addsd xmm0 passes while the same read by add rax fails.
    /// </summary>
    internal bool MatchesDomain(Instruction read, TypeAnalysisContext type) => read.OpCode == OpCode.Move ||
        native.TryGetValue(read.Address, out var n) && (!type.IsValueType && MemoryScalarRecovery.Size(type.Type) == 0
            ? read.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual && n.Mnemonic == Mnemonic.Cmp
            : !(type.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN && read.OpCode is not (OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.CheckEqual or OpCode.CheckNotEqual)) &&
              (type.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8) == Enumerable.Range(0, n.OpCount).Any(i => n.GetOpKind(i) == OpKind.Register && (n.GetOpRegister(i).IsXMM() || n.GetOpRegister(i).IsYMM() || n.GetOpRegister(i).IsZMM())));

    private static bool Move(Iced.Intel.Instruction n) => n.Mnemonic is Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movups;
    /// <summary>
    /// Conditional writes count as writes.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.ReadWrite or OpAccess.CondWrite or OpAccess.ReadCondWrite;
}
