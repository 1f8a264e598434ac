// Stand-in for the engine's IL2CPP player build: the x64 UNWIND_INFO (version 1) the C++ compiler writes
// for each function, derived from the function's prolog: pushes of registers, the stack allocation, saves
// of non-volatile registers and xmm registers into the frame, and the frame pointer.

using Iced.Intel;

namespace PlayerBuild;

internal static class UnwindInfoEncoder
{
    private const byte UwopPushNonvol = 0, UwopAllocLarge = 1, UwopAllocSmall = 2, UwopSetFpreg = 3,
        UwopSaveNonvol = 4, UwopSaveNonvolFar = 5, UwopSaveXmm128 = 8, UwopSaveXmm128Far = 9;

    private static readonly HashSet<Register> NonVolatile =
        [Register.RBX, Register.RBP, Register.RSI, Register.RDI, Register.R12, Register.R13, Register.R14, Register.R15];

    /// <summary>The UNWIND_INFO bytes (4-aligned length) for a function whose code starts at <paramref name="code"/>[0].</summary>
    public static byte[] Encode(ReadOnlySpan<byte> code, ulong address)
    {
        // Walk the prolog: stop at the first instruction that is not one of the prolog forms.
        var operations = new List<(int EndOffset, Action<List<ushort>> Emit)>();
        var decoder = Decoder.Create(64, code.ToArray(), address);
        var allocated = 0;                     // bytes pushed or allocated so far
        var saves = new List<(int EndOffset, bool Xmm, int Register, int Displacement, int AllocatedBefore)>();
        var frameRegister = 0;
        var frameOffset = 0;
        var prologSize = 0;
        while (decoder.IP < address + (ulong)code.Length)
        {
            var instruction = decoder.Decode();
            var end = (int)(instruction.NextIP - address);
            if (end > 255)
                break;

            if (instruction.Code == Code.Push_r64)
            {
                var register = RegisterNumber(instruction.Op0Register);
                allocated += 8;
                operations.Add((end, codes => codes.Add(Slot(end, UwopPushNonvol, register))));
            }
            else if (instruction.Code is Code.Sub_rm64_imm8 or Code.Sub_rm64_imm32
                     && instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP)
            {
                var size = (int)instruction.GetImmediate(1);
                allocated += size;
                operations.Add((end, codes => Alloc(codes, end, size)));
            }
            else if (instruction.Code == Code.Mov_r64_rm64 && instruction.Op0Register == Register.RBP
                     && instruction.Op1Kind == OpKind.Register && instruction.Op1Register == Register.RSP)
            {
                frameRegister = 5;
                operations.Add((end, codes => codes.Add(Slot(end, UwopSetFpreg, 0))));
            }
            else if (instruction.Code == Code.Lea_r64_m && instruction.Op0Register == Register.RBP
                     && instruction.MemoryBase == Register.RSP && instruction.MemoryIndex == Register.None
                     && instruction.MemoryDisplacement64 % 16 == 0 && instruction.MemoryDisplacement64 <= 240)
            {
                frameRegister = 5;
                frameOffset = (int)instruction.MemoryDisplacement64 / 16;
                operations.Add((end, codes => codes.Add(Slot(end, UwopSetFpreg, 0))));
            }
            else if (instruction.Code == Code.Mov_rm64_r64 && instruction.Op0Kind == OpKind.Memory
                     && instruction.MemoryBase == Register.RSP && instruction.MemoryIndex == Register.None)
            {
                // Home-area spills of arguments belong to the prolog but need no unwind code.
                if (NonVolatile.Contains(instruction.Op1Register))
                    saves.Add((end, false, RegisterNumber(instruction.Op1Register), (int)instruction.MemoryDisplacement64, allocated));
                else
                {
                    prologSize = Math.Max(prologSize, end);
                    continue;
                }
            }
            else if (instruction.Code is Code.Movaps_xmmm128_xmm or Code.Movdqa_xmmm128_xmm
                     && instruction.Op0Kind == OpKind.Memory && instruction.MemoryBase == Register.RSP
                     && instruction.MemoryIndex == Register.None)
            {
                saves.Add((end, true, instruction.Op1Register - Register.XMM0, (int)instruction.MemoryDisplacement64, allocated));
            }
            else
                break;

            prologSize = end;
        }

        // Saves are recorded relative to RSP after the whole fixed allocation.
        foreach (var save in saves)
        {
            var offset = save.Displacement + (allocated - save.AllocatedBefore);
            operations.Add((save.EndOffset, codes =>
            {
                if (save.Xmm)
                {
                    if (offset / 16 <= ushort.MaxValue)
                    {
                        codes.Add((ushort)(offset / 16));
                        codes.Add(Slot(save.EndOffset, UwopSaveXmm128, save.Register));
                    }
                    else
                    {
                        codes.Add((ushort)(offset >> 16));
                        codes.Add((ushort)offset);
                        codes.Add(Slot(save.EndOffset, UwopSaveXmm128Far, save.Register));
                    }
                }
                else if (offset / 8 <= ushort.MaxValue)
                {
                    codes.Add((ushort)(offset / 8));
                    codes.Add(Slot(save.EndOffset, UwopSaveNonvol, save.Register));
                }
                else
                {
                    codes.Add((ushort)(offset >> 16));
                    codes.Add((ushort)offset);
                    codes.Add(Slot(save.EndOffset, UwopSaveNonvolFar, save.Register));
                }
            }));
        }

        // Unwind codes are stored last prolog operation first; each operation's extra slots follow its
        // first slot, so build each operation's slots in reverse and then reverse the whole list.
        var slots = new List<ushort>();
        foreach (var operation in operations.OrderBy(o => o.EndOffset))
            operation.Emit(slots);
        slots.Reverse();

        var info = new List<byte>
        {
            1, // version 1, no handler flags
            (byte)prologSize,
            (byte)slots.Count,
            (byte)(frameRegister | frameOffset << 4),
        };
        foreach (var slot in slots)
        {
            info.Add((byte)slot);
            info.Add((byte)(slot >> 8));
        }
        if (slots.Count % 2 != 0)
            info.AddRange([0, 0]);
        return info.ToArray();
    }

    // An UNWIND_CODE slot: prolog offset (end of the instruction) and op / info nibbles.
    private static ushort Slot(int endOffset, byte operation, int info) => (ushort)(endOffset | (operation | info << 4) << 8);

    private static void Alloc(List<ushort> codes, int end, int size)
    {
        if (size <= 128)
            codes.Add(Slot(end, UwopAllocSmall, (size - 8) / 8));
        else if (size <= 512 * 1024 - 8)
        {
            codes.Add((ushort)(size / 8));
            codes.Add(Slot(end, UwopAllocLarge, 0));
        }
        else
        {
            codes.Add((ushort)(size >> 16));
            codes.Add((ushort)size);
            codes.Add(Slot(end, UwopAllocLarge, 1));
        }
    }

    private static int RegisterNumber(Register register) => register - Register.RAX;
}
