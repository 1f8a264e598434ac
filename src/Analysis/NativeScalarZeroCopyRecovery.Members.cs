/*
 * Rewrites ISIL register copies whose source local was cleared by a native zeroing row, so that
 * the copy carries a literal zero instead of the cleared local. Run pairs each candidate Move with
 * its producer through the definitions lookup and finds both rows in the native listing by
 * address. It re-checks the native clear and mov, walks the rows between them for straight-line
 * flow that leaves the cleared register alone, and consults the closed and consumers callbacks
 * before replacing the operand. ScalarConsumers accepts a destination's readers only when every
 * one is an integer operation using the local's register as a plain value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeScalarZeroCopyRecovery
{
    /// <summary>
    /// Spells a register copy of a cleared register as the zero itself. The native producer must clear the source
    /// register (<c>xor</c>/<c>sub</c> with itself or <c>mov</c> of 0), the copy must be the whole-register
    /// <c>mov</c> that follows it in straight-line code with the source untouched and no entry in between
    /// (<paramref name="closed"/>), and every reader of the copy must be a proven scalar consumer.
    /// Returns the number of copies rewritten.
    /// </summary>
    internal static int Run(ISILControlFlowGraph graph, IReadOnlyList<Iced.Intel.Instruction> native,
        Func<ulong, int, bool> closed, Func<LocalVariable, IReadOnlyList<Instruction>?> consumers)
    {
        var definitions = Definitions(graph);
        // Native address to its first index in the listing; TryAdd keeps the first row when an
        // address repeats, so the index comparisons below are stable.
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < native.Count; i++)
            positions.TryAdd(native[i].IP, i);
        var factory = new InstructionInfoFactory();
        var rewritten = 0;
        foreach (var copy in graph.Instructions.ToArray())
        {
            // The copy must be a plain Move between two distinct locals into a non-parameter local
            // and must not be a recovery root. The source's producer must pass Zero, and the
            // destination's recorded definition must be this very copy. Both addresses must be
            // found in the native listing with the clearing row strictly earlier (cleared <
            // moved).
            if (copy.OpCode != OpCode.Move || copy.NumericConversion is not null || copy.WidthExtension is not null ||
                copy.Operands is not [LocalVariable destination, LocalVariable source] || ReferenceEquals(destination, source) ||
                destination.ParameterIndex >= 0 || graph.IsRecoveryRoot(copy) ||
                !definitions.TryGetValue(source, out var producer) || !Zero(producer) ||
                !definitions.TryGetValue(destination, out var only) || !ReferenceEquals(only, copy) ||
                !positions.TryGetValue(producer.Address, out var cleared) || !positions.TryGetValue(copy.Address, out var moved) ||
                cleared >= moved)
                continue;
            var zeroing = native[cleared];
            var move = native[moved];
            // Checks the native rows themselves. The clear must be xor or sub of a register with
            // itself, or mov of an immediate 0, into the register Physical ties to the source. The
            // move must be a register-to-register mov of equal widths from that source register
            // into the destination's register.
            if (!Plain(zeroing) || !Plain(move) || zeroing.OpCount != 2 || zeroing.Op0Kind != OpKind.Register ||
                !Physical(source, zeroing.Op0Register) ||
                !(zeroing.Mnemonic is Mnemonic.Xor or Mnemonic.Sub && zeroing.Op1Kind == OpKind.Register &&
                  zeroing.Op1Register == zeroing.Op0Register ||
                  zeroing.Mnemonic == Mnemonic.Mov && Immediate(zeroing.Op1Kind) && zeroing.GetImmediate(1) == 0) ||
                move.Mnemonic != Mnemonic.Mov || move.OpCount != 2 || move.Op0Kind != OpKind.Register ||
                move.Op1Kind != OpKind.Register || !Physical(destination, move.Op0Register) ||
                !Physical(source, move.Op1Register) || move.Op0Register.GetSize() != move.Op1Register.GetSize())
                continue;
            // Writes are compared on the full register, so touching any alias of the cleared
            // register (such as AL after xor eax,eax) ends the proof.
            var full = zeroing.Op0Register.GetFullRegister();
            var straight = true;
            // Covers every row after the clear up to and including the move. Each must follow its
            // predecessor by address and be valid. Rows strictly between must fall through and
            // write no part of the cleared register, while the move itself is only checked for
            // adjacency. Example: a clear at index 10 and a move at 12 check rows 11 and 12.
            for (var i = cleared + 1; i <= moved && straight; i++)
            {
                var row = native[i];
                straight = native[i - 1].NextIP == row.IP && !row.IsInvalid &&
                           (i == moved || row.FlowControl == FlowControl.Next &&
                               !factory.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == full &&
                                   used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite));
            }
            // closed gets the clear's address and the byte span up to the end of the move; checked
            // throws rather than truncating if the span exceeds int. A null or empty consumer list
            // leaves the copy unchanged.
            if (!straight || !closed(zeroing.IP, checked((int)(move.NextIP - zeroing.IP))) ||
                consumers(destination) is not { Count: > 0 })
                continue;
            // The literal's type follows the native move: a 64-bit mov gives a long 0, a 32-bit
            // one an int 0.
            copy.Operands[1] = move.Op0Register.GetSize() == 8 ? 0L : 0;
            rewritten++;
        }
        return rewritten;
    }

    /// <summary>
    /// The rows reading <paramref name="destination"/> when each of them is an integer operation whose native row
    /// uses the destination's register as a plain value operand; null when any reader is something else.
    /// </summary>
    private static IReadOnlyList<Instruction>? ScalarConsumers(ISILControlFlowGraph graph, LocalVariable destination,
        IReadOnlyList<Iced.Intel.Instruction> native)
    {
        var rows = new Dictionary<ulong, Iced.Intel.Instruction>();
        foreach (var row in native)
            rows.TryAdd(row.IP, row);
        var result = new List<Instruction>();
        foreach (var reader in graph.Instructions)
        {
            // Only instructions that use the destination are inspected; the first reader failing
            // any test rejects the whole set with null.
            if (!destination.IsUsedBy(reader))
                continue;
            // Refuses a reader that is not one of the listed integer operations or carries a
            // numeric conversion. It also refuses one that mentions the destination inside a
            // non-destination operand that is not a local itself, or that has no plain native row
            // with a listed integer mnemonic. A native row lacking the destination's register as a
            // register operand, or using that register as a memory base or index, refuses too.
            if (reader.OpCode is not (OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.And or OpCode.Or or
                    OpCode.Xor or OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.Not or OpCode.Negate or
                    OpCode.CheckEqual or OpCode.CheckNotEqual or OpCode.CheckGreater or OpCode.CheckLess or
                    OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual) ||
                reader.NumericConversion is not null ||
                reader.Operands.Select((operand, index) => (operand, index)).Any(pair =>
                    pair.index != reader.DestinationIndex && pair.operand is not LocalVariable &&
                    Instruction.Mentions(pair.operand, destination)) ||
                !rows.TryGetValue(reader.Address, out var machine) || !Plain(machine) ||
                machine.Mnemonic is not (Mnemonic.Add or Mnemonic.Sub or Mnemonic.Adc or Mnemonic.Sbb or Mnemonic.And or
                    Mnemonic.Or or Mnemonic.Xor or Mnemonic.Cmp or Mnemonic.Test or Mnemonic.Imul or Mnemonic.Shl or
                    Mnemonic.Shr or Mnemonic.Sar or Mnemonic.Inc or Mnemonic.Dec or Mnemonic.Neg or Mnemonic.Not) ||
                !Enumerable.Range(0, machine.OpCount).Any(k => machine.GetOpKind(k) == OpKind.Register &&
                    Physical(destination, machine.GetOpRegister(k))) ||
                Enumerable.Range(0, machine.OpCount).Any(k => machine.GetOpKind(k) == OpKind.Memory) &&
                (Physical(destination, machine.MemoryBase.GetFullRegister()) || Physical(destination, machine.MemoryIndex.GetFullRegister())))
                return null;
            result.Add(reader);
        }
        // When nothing reads the destination the list is empty, and Run then skips the copy.
        return result;
    }
}
