// Stand-in for the runtime's write barriers, placed after the raise helpers:
// - the card-marking barrier generated code calls after it has stored a reference into the heap
//   (`mov [obj+off], value; lea rcx, [obj+off]; call barrier`). It takes the written address in rcx (the value
//   in rdx is unused) and sets that address's bit in the card table with a locked compare-exchange; it writes
//   no other memory.
// - il2cpp_gc_wbarrier_set_field(obj, target, value), whose export jumps here: it stores value at target and,
//   while incremental marking is on (a 32-bit global flag), sets target's bit in a bitmap of 8-byte cells.
//   Generated code may inline the same marking after its own store (EmitIncrementalMark).
// Both are leaves without a frame, so they need no unwind data.

using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace PlayerBuild;

public static class GameWriteBarrier
{
    private const int FunctionAlignment = NativeRegion.FunctionAlignment;

    /// <summary>The card a written address belongs to: address >> CardShift (4 KiB cards).</summary>
    private const int CardShift = 12;

    private static readonly Lazy<(byte[] Code, ulong[] Entries)> Region = new(Build);

    /// <summary>Entry of the card-marking barrier: call it with the address just written in rcx.</summary>
    public static ulong Address => Region.Value.Entries[0];

    /// <summary>Entry of il2cpp_gc_wbarrier_set_field's body.</summary>
    public static ulong SetField => Region.Value.Entries[1];

    // The region begins with its data: the card table's address, the incremental-marking flag and the bitmap's cell.
    private static ulong CardTable => Start;

    public static ulong IncrementalFlag => Start + 8;

    private static ulong Bitmap => Start + 16;

    private static ulong Start
    {
        get
        {
            var last = RuntimeThrowHelpers.Functions[^1];
            var end = last.Offset + last.Length;
            end = (end + FunctionAlignment - 1) / FunctionAlignment * FunctionAlignment;
            return GameBuilder.ImageBase + NativeCode.TextRva + (ulong)end;
        }
    }

    /// <summary>The end of the region (16-aligned): the runtime's resolvers follow.</summary>
    internal static ulong End => Start + (ulong)Region.Value.Code.Length;

    internal static byte[]? ExportBody(string name, ulong address)
    {
        if (name != "il2cpp_gc_wbarrier_set_field")
            return null;
        var assembler = new Assembler(64);
        assembler.jmp(SetField);
        return NativeRegion.Assemble(assembler, address);
    }

    internal static void Write(MemoryStream text)
    {
        if (GameBuilder.ImageBase + NativeCode.TextRva + (ulong)text.Length != Start)
            throw new InvalidOperationException("the write barriers must follow the raise helpers");
        text.Write(Region.Value.Code);
    }

    /// <summary>
    /// Emits the incremental marking of <paramref name="address"/> (just written): when the flag is set, the
    /// address's bit is set in the bitmap. Clobbers rax, rcx, r9, r10, r11 and <paramref name="address"/>.
    /// </summary>
    public static void EmitIncrementalMark(Assembler a, AssemblerRegister64 address)
    {
        var skip = a.CreateLabel();
        a.AddInstruction(Instruction.Create(Code.Cmp_rm32_imm8, new MemoryOperand(Register.RIP, (long)IncrementalFlag), 0));
        a.je(skip);
        Mark(a, address);
        a.Label(ref skip);
    }

    private static void Mark(Assembler a, AssemblerRegister64 address)
    {
        var retry = a.CreateLabel();
        a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.R10, (Register)address));
        a.shr(r10, 3);                          // the 8-byte cell
        a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.RCX, Register.R10));
        a.and(ecx, 63);                         // its bit in a word
        a.shr(r10, 6);
        a.and(r10d, 0x7FFF);                    // its word
        a.AddInstruction(Instruction.Create(Code.Lea_r64_m, Register.R9, new MemoryOperand(Register.RIP, (long)Bitmap)));
        a.Label(ref retry);
        a.mov(rax, __qword_ptr[r9 + r10 * 8]);
        a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.R11, Register.RAX));
        a.bts(r11, rcx);
        a.@lock.cmpxchg(__qword_ptr[r9 + r10 * 8], r11);
        a.jne(retry);
    }

    private static (byte[], ulong[]) Build()
    {
        var region = new NativeRegion(Start);
        region.Code.Write(new byte[2 * FunctionAlignment]); // card table pointer, flag, bitmap cell
        void Function(Action<Assembler> code) => region.Function(code);

        Function(a =>
        {
            var retry = a.CreateLabel();
            var done = a.CreateLabel();
            a.shr(rcx, CardShift);                   // card number
            a.mov(r8, rcx);
            a.shr(r8, 6);                            // 64 cards a word
            a.and(ecx, 63);
            a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.R9, new MemoryOperand(Register.RIP, (long)CardTable)));
            a.lea(r9, __[r9 + r8 * 8]);
            a.mov(rax, __qword_ptr[r9]);
            a.Label(ref retry);
            a.mov(rdx, rax);
            a.bts(rdx, rcx);
            a.cmp(rdx, rax);
            a.je(done);                              // already marked
            a.@lock.cmpxchg(__qword_ptr[r9], rdx);
            a.jne(retry);
            a.Label(ref done);
            a.ret();
        });
        Function(a =>
        {
            var exit = a.CreateLabel();
            a.AddInstruction(Instruction.Create(Code.Cmp_rm32_imm8, new MemoryOperand(Register.RIP, (long)IncrementalFlag), 0));
            a.mov(__qword_ptr[rdx], r8);
            a.je(exit);
            Mark(a, rdx);
            a.Label(ref exit);
            a.ret();
        });
        return (region.Code.ToArray(), region.Entries.ToArray());
    }
}
