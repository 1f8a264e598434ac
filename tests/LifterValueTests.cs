using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class LifterValueTests
{
    private const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;

    /// <summary>Runs the start on the game and loads the written Game.Calc to run its methods.</summary>
    private static (TypeDefinition Written, Func<string, object[], object?> Run) Start(TwoMethodGame game)
    {
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var written = ModuleDefinition.FromFile(path).TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!;
        return (written, (name, arguments) => loaded.GetMethod(name)!.Invoke(null, arguments));
    }

    [Fact]
    public void WideningThirtyTwoBitWritesAndFloatMovesKeepTheirWidthsAndBits()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // static long Factorial(int n) { long r = 1; for (int i = 2; i <= n; i++) r *= i; return r; }
            calc.AddMethod("Factorial", Static, c.Int64, [("n", c.Int32)], a =>
            {
                var loop = a.CreateLabel();
                var done = a.CreateLabel();
                a.mov(eax, 1); a.mov(edx, 2); a.cmp(ecx, 2); a.jl(done);
                a.Label(ref loop); a.movsxd(r8, edx); a.imul(rax, r8); a.inc(edx); a.cmp(edx, ecx); a.jle(loop);
                a.Label(ref done); a.ret();
            });
            // static long Low(long a) => (uint)a;   static int Short(int a) => (short)a;
            calc.AddMethod("Low", Static, c.Int64, [("a", c.Int64)], a => { a.mov(eax, ecx); a.ret(); });
            calc.AddMethod("Short", Static, c.Int32, [("a", c.Int32)], a => { a.movsx(eax, cx); a.ret(); });
            // static int Bits(float f) => BitConverter.SingleToInt32Bits(f);   static int Nearest(float f) => (int)Math.Round(f);
            calc.AddMethod("Bits", Static, c.Int32, [("f", c.Single)], a => { a.movd(eax, xmm0); a.ret(); });
            calc.AddMethod("Nearest", Static, c.Int32, [("f", c.Single)], a => { a.cvtss2si(eax, xmm0); a.ret(); });
        });

        var (written, run) = Start(game);

        Assert.Contains(written.Methods.Single(m => m.Name == "Factorial").CilMethodBody!.Instructions, i => i.OpCode.Code == CilCode.Conv_I8);
        Assert.Equal(3628800L, run("Factorial", [10]));
        Assert.Equal(0xFFFFFFFBL, run("Low", [-5L]));
        Assert.Equal(-32767, run("Short", [0x18001]));
        Assert.Equal(0x3FC00000, run("Bits", [1.5f]));
        Assert.Equal(4, run("Nearest", [3.5f]));
    }

    [Fact]
    public void FlagsAndOnceDroppedInstructionsComputeWhatTheNativeCodeComputes()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // static int Tenth(int x) => x / 10;   (the magic-constant one-operand imul)
            calc.AddMethod("Tenth", Static, c.Int32, [("x", c.Int32)], a =>
            {
                a.mov(eax, 0x66666667); a.imul(ecx); a.sar(edx, 2); a.mov(eax, edx); a.shr(eax, 31); a.add(eax, edx); a.ret();
            });
            // static int Below(float a, float b) => a < b || float.IsNaN(a - b) ? 1 : 0;   (ucomiss; jb)
            calc.AddMethod("Below", Static, c.Int32, [("a", c.Single), ("b", c.Single)], a =>
            {
                var below = a.CreateLabel();
                a.ucomiss(xmm0, xmm1); a.jb(below); a.xor(eax, eax); a.ret(); a.Label(ref below); a.mov(eax, 1); a.ret();
            });
            // static int AtLeast(double a, double b) => a >= b ? 1 : 0;   (ucomisd; jae: false on NaN)
            calc.AddMethod("AtLeast", Static, c.Int32, [("a", c.Double), ("b", c.Double)], a =>
            {
                var atLeast = a.CreateLabel();
                a.ucomisd(xmm0, xmm1); a.jae(atLeast); a.xor(eax, eax); a.ret(); a.Label(ref atLeast); a.mov(eax, 1); a.ret();
            });
            // static bool Carries(uint a, uint b) => a + b < a;   static int Rotate(int x, int n) => rol(x, n);
            calc.AddMethod("Carries", Static, c.Boolean, [("a", c.UInt32), ("b", c.UInt32)], a => { a.add(ecx, edx); a.setb(al); a.ret(); });
            calc.AddMethod("Rotate", Static, c.Int32, [("x", c.Int32), ("n", c.Int32)], a => { a.mov(eax, ecx); a.mov(ecx, edx); a.rol(eax, cl); a.ret(); });
            calc.AddMethod("Bits", Static, c.Int32, [("x", c.Int32)], a => { a.popcnt(eax, ecx); a.ret(); });
        });

        var (_, run) = Start(game);

        Assert.Equal(-12345678, run("Tenth", [-123456789]));
        Assert.Equal(1, run("Below", [float.NaN, 1f]));
        Assert.Equal(0, run("Below", [2f, 1f]));
        Assert.Equal(0, run("AtLeast", [double.NaN, 1.0]));
        Assert.Equal(1, run("AtLeast", [1.0, 1.0]));
        Assert.Equal(true, run("Carries", [0xFFFFFFFFu, 1u]));
        Assert.Equal(false, run("Carries", [5u, 1u]));
        Assert.Equal(0x18, run("Rotate", [unchecked((int)0x80000001), 36]));
        Assert.Equal(32, run("Bits", [-1]));
    }

    [Fact]
    public void ConstantsFoldToWhatTheNativeCodeComputes()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // static int Complement() => ~0;   (a bitwise not of an integer, not a logical one)
            calc.AddMethod("Complement", Static, c.Int32, [], a => { a.xor(eax, eax); a.not(eax); a.ret(); });
            // static bool Same() => long.MaxValue == long.MaxValue - 1;   (equal as doubles, unequal as longs)
            calc.AddMethod("Same", Static, c.Boolean, [], a =>
            {
                a.mov(rax, 0x7FFFFFFFFFFFFFFF); a.mov(rcx, 0x7FFFFFFFFFFFFFFE); a.cmp(rax, rcx); a.sete(al); a.ret();
            });
        });

        var (_, run) = Start(game);

        Assert.Equal(-1, run("Complement", []));
        Assert.Equal(false, run("Same", []));
    }
}
