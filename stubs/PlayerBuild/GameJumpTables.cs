// Stand-in for the engine's IL2CPP player build: the jump table the C++ compiler writes for a dense switch,
// placed right after the function's code (inside the function's .pdata range), 4-aligned with int3.

using Iced.Intel;

namespace PlayerBuild;

/// <summary>
/// Jump tables inside a method's code lambda.
/// </summary>
/// <example>
/// <code>
/// var table = a.CreateLabel();
/// a.cmp(ecx, 3); a.ja(other);
/// a.lea(rdx, __[table]);                        // lea rdx, [rip+table]
/// a.movsxd(rax, __dword_ptr[rdx + rcx * 4]);
/// a.add(rax, rdx);
/// a.jmp(rax);
/// ... the cases and the default arm ...
/// a.RelativeJumpTable(ref table, case0, case1, case2, case3);
/// </code>
/// </example>
public static class GameJumpTables
{
    /// <summary>
    /// Ends the code with <paramref name="table"/>: one signed 32-bit entry per case, the distance from the
    /// table's start to that case's label, after int3 up to a 4-byte boundary of the method.
    /// </summary>
    public static void RelativeJumpTable(this Assembler a, ref Label table, params Label[] cases)
    {
        // The code before the table is laid out once aside to learn where the labels fall. Any address in
        // the code section gives the same lengths (every target there is within rel32 reach).
        var aside = new Assembler(64);
        foreach (var instruction in a.Instructions)
            aside.AddInstruction(instruction);
        var origin = GameBuilder.ImageBase + NativeCode.TextRva;
        var code = new MemoryStream();
        var result = aside.Assemble(new StreamCodeWriter(code), origin, BlockEncoderOptions.ReturnNewInstructionOffsets);

        var padding = (int)((4 - code.Length % 4) % 4);
        var start = code.Length + padding;
        var entries = cases.Select(label => (uint)(int)((long)(result.GetLabelRIP(label) - origin) - start)).ToArray();

        if (padding > 0)
            a.db(Enumerable.Repeat((byte)0xCC, padding).ToArray());
        a.Label(ref table);
        foreach (var entry in entries)
            a.dd(entry);
    }
}
