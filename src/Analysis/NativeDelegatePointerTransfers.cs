/*
 * Checks that an indirect call's target pointer, and the metadata reads feeding it, travelled only
 * through plain full-width register moves, by matching lifted ISIL moves against the raw x86
 * decoded at the same address. Prove follows each operand back through its chain of defining
 * moves, requires the defining pointer load to carry a type as its third operand, and requires an
 * owner argument unless the caller says it is bound. Every move on the way is checked by
 * ProveMove, which uses FullPointerMove for instructions that have an address.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativeDelegatePointerTransfers
{
  /// <summary>
  /// Holds, per method, the instruction decoded at each address; invalid rows and addresses decoded
  /// more than once are left out, so a lookup hit is never ambiguous.
  /// </summary>
  private static readonly ConditionalWeakTable<MethodAnalysisContext, Dictionary<ulong, Iced.Intel.Instruction>> Rows = new();

  internal static bool Prove(MethodAnalysisContext method, Instruction call, IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyCollection<Instruction> metadataReads, bool ownerIsBound = false)
  {
    var rows = Rows.GetValue(method, m => X86Utils.Disassemble(m).Where(r => !r.IsInvalid).GroupBy(r => r.IP).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single()));
    // For OpCode.Call the target sits at operand 2 and the owner at 3; for other opcodes they sit
    // at 1 and 2.
    var indirect = call.OpCode == OpCode.Call ? 2 : 1;
    if (ResolveValue(call.Operands[indirect]) is not LocalVariable callTarget ||
        !definitions.TryGetValue(callTarget, out var pointerLoad) ||
        pointerLoad.Operands.Count != 3 ||
        ResolveValue(pointerLoad.Operands[2]) is not TypeAnalysisContext ||
        !ownerIsBound && ResolveValue(call.Operands[indirect + 1]) is null ||
        !metadataReads.All(ProveMove))
      return false;

    return true;

    bool ProveMove(Instruction? move)
    {
      if (move is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2, Operands: [LocalVariable destination, _] })
        return false;

      // With no address there is no decoded row to check, so only a move between two registers of
      // the same name is accepted.
      if (move.Address == 0)
        return move.Operands[1] is LocalVariable source && destination.Register.Name == source.Register.Name;

      return rows.TryGetValue(move.Address, out var decoded) && FullPointerMove(decoded, destination.Register.Name, move.Operands[1]);
    }

    object? ResolveValue(object? argument)
    {
      var current = argument;
      var seen = new HashSet<LocalVariable>();
      while (current is LocalVariable variable &&
             definitions.TryGetValue(variable, out var source) &&
             source.OpCode == OpCode.Move)
      {
        // The seen set stops a cycle of moves; a move that fails ProveMove voids the whole chain.
        if (!seen.Add(variable) || !ProveMove(source)) return null;
        var value = source.Operands[1];
        // A load from a field, memory or a static field stops the walk at the loading local, so
        // callers get that variable rather than the memory source.
        if (value is FieldReference or MemoryOperand || value is FieldAnalysisContext { IsStatic: true }) return variable;
        current = source.Operands[1];
      }
      return current;
    }
  }

  /// <summary>
  /// The destination must be the full 64-bit register of RAX through R15 and match the given name,
  /// and the row must have no lock, rep or segment prefix.
  /// </summary>
  internal static bool FullPointerMove(Iced.Intel.Instruction row, string destination, object? source)
  {
    if (!(!row.IsInvalid &&
          row.Op0Kind == OpKind.Register &&
          !row.HasLockPrefix &&
          !row.HasRepPrefix &&
          !row.HasRepnePrefix &&
          row.SegmentPrefix == Register.None &&
          row.Op0Register.GetFullRegister() is >= Register.RAX and <= Register.R15 &&
          string.Equals(X86Utils.GetRegisterName(row.Op0Register.GetFullRegister()), destination, StringComparison.Ordinal)))
      return false;

    if (row.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64)
      return true;

    // A zero source may also be `xor eax, eax`, since a 32-bit write clears the upper half, or a
    // 64-bit mov of immediate 0.
    if (source is 0 or 0U or 0L or 0UL)
      return (row.Mnemonic == Mnemonic.Xor &&
              row.Op1Kind == OpKind.Register &&
              row.Op0Register == row.Op1Register &&
              row.Op0Register.GetSize() is 4 or 8) ||
             (row.Code is Code.Mov_r64_imm64 or Code.Mov_rm64_imm32 && row.GetImmediate(1) == 0);

    return false;
  }
}
