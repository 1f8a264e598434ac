/*
 * Keeps a memory storage for the frame at entry and one for each 64-bit general register or vector
 * register, and records memory effects for each ISIL instruction. Helpers check that frame slots
 * tile a native-width stack range exactly, read an instruction's second-operand immediate, and
 * classify write accesses.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>Memory effects for loads and stores that preserve 16-byte aggregates.</summary>
internal sealed partial class AggregateVectorEffects
{
    internal readonly MemoryStorage Frame = new("entry-frame");

    /// <summary>
    /// Filled lazily and keyed by full register, so every alias of a register, such as ECX and RCX
    /// or XMM3 and ZMM3, shares one storage.
    /// </summary>
    private readonly Dictionary<Register, MemoryStorage> _registers = new();

    internal MemoryStorage? Storage(Register register)
    {
        Register full = register.GetFullRegister();
        // Only 64-bit general registers other than RSP and RBP, and ZMM0 to ZMM31, get storage.
        // XMM and YMM registers arrive here as their ZMM form because the register was widened
        // first.
        if ((!full.IsGPR64() || full is Register.RSP or Register.RBP) && full is < Register.ZMM0 or > Register.ZMM31)
            return null;

        return _registers.TryGetValue(full, out MemoryStorage? value) ? value : _registers[full] = new MemoryStorage(full.ToString());
    }

    private static bool NativeFrame(Instruction instruction) => instruction.MemoryIndex == Register.None && instruction.MemoryBase is Register.RSP or Register.RBP;

    private readonly InstructionInfoFactory _info = new();
    internal readonly Dictionary<IsilInstruction, IReadOnlyList<MemoryEffect>> Effects = [];

    /// <summary>
    /// Operand 0 inspects only the first operand, and any other value inspects every source
    /// operand, skipping the destination slot.
    /// </summary>
    private static long? FrameOffset(IEnumerable<IsilInstruction> rows, int operand, IReadOnlyDictionary<(IsilInstruction, int), int> widths, int nativeWidth)
    {
        List<(long Start, int Width)> ranges = [];
        foreach (IsilInstruction row in rows)
            for (int i = operand != 0 && row.Destination is not null ? 1 : 0; i < row.Operands.Count && (operand != 0 || i == 0); i++)
            {
                if (row.Operands[i] is LocalVariable local && widths.GetValueOrDefault((row, i)) > 0 && MemoryValueModel.TryGetFrameOffset(local, out long start))
                    ranges.Add((start, widths[(row, i)]));
                else if (row.Operands[i] is FieldReference slot && MemoryValueModel.FrameField(slot, out long offset, out int fieldWidth))
                    ranges.Add((offset, fieldWidth));
            }

        if (ranges.Count == 0 || nativeWidth <= 0)
            return null;
        long start2 = ranges.Min(range => range.Start);
        // Fails if a range has no width, runs past the window, or leaves a byte uncovered, while
        // overlaps are allowed. With nativeWidth 16, ranges (8,8) and (16,8) give 8, but (8,8)
        // alone leaves bytes 16 to 23 uncovered and gives null.
        return ranges.Any(range => range.Width <= 0 || range.Start - start2 > nativeWidth - range.Width) ||
               Enumerable.Range(0, nativeWidth).Any(b => !ranges.Any(range => range.Start <= start2 + b && start2 + b < range.Start + range.Width))
            ? null
            : start2;
    }

    /// <summary>
    /// The sign-extended form is reinterpreted as ulong, so -1 becomes 0xFFFFFFFFFFFFFFFF.
    /// </summary>
    private static ulong? Immediate(Instruction n) => n.Op1Kind switch
    {
        OpKind.Immediate8 => n.Immediate8,
        OpKind.Immediate16 => n.Immediate16,
        OpKind.Immediate32 => n.Immediate32,
        OpKind.Immediate64 => n.Immediate64,
        OpKind.Immediate32to64 => (ulong)n.Immediate32to64,
        _ => null,
    };

    /// <summary>
    /// Conditional writes count as writes too.
    /// </summary>
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
