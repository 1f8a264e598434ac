using System.Reflection;
using System.Runtime.Loader;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class NarrowMultiplyAndCarryTests
{
    private const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;

    [Fact]
    public void ByteAndWordOneOperandMultipliesAndAChainedAddWithCarryComputeWhatTheNativeCodeComputes()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // static int Imul8(int a, int b) => (sbyte)a * (sbyte)b;   imul dl: ax = al * dl, then cwde
            calc.AddMethod("Imul8", Static, c.Int32, [("a", c.Int32), ("b", c.Int32)], a => { a.mov(eax, ecx); a.imul(dl); a.cwde(); a.ret(); });
            // static int Mul16(int a, int b) => (int)((uint)(ushort)a * (ushort)b);   mul dx: dx:ax, put back together
            calc.AddMethod("Mul16", Static, c.Int32, [("a", c.Int32), ("b", c.Int32)], a => { a.mov(eax, ecx); a.mul(dx); a.shl(edx, 16); a.movzx(eax, ax); a.or(eax, edx); a.ret(); });
            // static int Low16(int a, int b) => (short)((short)a * (short)b);   imul dx: ax is the product cut to 16 bits
            calc.AddMethod("Low16", Static, c.Int32, [("a", c.Int32), ("b", c.Int32)], a => { a.mov(eax, ecx); a.imul(dx); a.cwde(); a.ret(); });
            // static ulong Carry(ulong a, ulong b, ulong c, ulong d): the carry out of the 128-bit (c:a) + (d:b), an adc reading an adc
            calc.AddMethod("Carry", Static, c.UInt64, [("a", c.UInt64), ("b", c.UInt64), ("c", c.UInt64), ("d", c.UInt64)], a =>
            {
                a.add(rcx, rdx); a.adc(r8, r9); a.mov(eax, 0); a.adc(rax, 0); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!;
        object? Run(string name, params object[] arguments) => loaded.GetMethod(name)!.Invoke(null, arguments);

        Assert.Equal(-112, Run("Imul8", 200, 2));
        Assert.Equal(unchecked((int)(0x2345u * 0xFFFFu)), Run("Mul16", 0x12345, 0xFFFF));
        Assert.Equal(-24464, Run("Low16", -300, 300));
        Assert.Equal(1UL, Run("Carry", ulong.MaxValue, 1UL, ulong.MaxValue, 0UL));
        Assert.Equal(0UL, Run("Carry", ulong.MaxValue, 1UL, 5UL, 0UL));
        Assert.Equal(1UL, Run("Carry", 5UL, 1UL, ulong.MaxValue, 1UL));
    }
}
