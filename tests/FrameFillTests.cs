using System.Reflection;
using System.Runtime.Loader;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FrameFillTests
{
    [Fact]
    public void AStructOfFieldsOfDifferentWidthsFilledOrZeroedInTheFrameIsBuiltForTheCallThatTakesIt()
    {
        const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
        using var game = new TwoMethodGame((calc, c) =>
        {
            var pair = calc.Assembly.AddType("Game", "Pair", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            pair.AddField("lo", c.Int32, FieldAttributes.Public);
            pair.AddField("hi", c.Int32, FieldAttributes.Public);
            pair.AddField("w", c.Int64, FieldAttributes.Public);
            // static long Sum(Pair p) => p.lo + p.hi + p.w;   rcx = the caller's copy
            var sum = calc.AddMethod("Sum", Static, c.Int64, [("p", pair)], a =>
            {
                a.movsxd(rax, __dword_ptr[rcx]); a.movsxd(rdx, __dword_ptr[rcx + 4]); a.add(rax, rdx); a.add(rax, __qword_ptr[rcx + 8]); a.ret();
            });
            void Frame(string name, GameParameter[] parameters, Action<Iced.Intel.Assembler> fill) => calc.AddMethod(name, Static, c.Int64, parameters, a =>
            {
                a.sub(rsp, 0x38); fill(a); a.lea(rcx, __[rsp + 0x20]); a.call(sum.Address); a.add(rsp, 0x38); a.ret();
            });
            // GoA(int x) => Sum(new Pair { lo = x, hi = 2, w = 3 });   GoB(long x, long y) => Sum(new Pair { lo = (int)x, hi = (int)y, w = y });
            Frame("GoA", [("x", c.Int32)], a => { a.mov(__dword_ptr[rsp + 0x20], ecx); a.mov(__dword_ptr[rsp + 0x24], 2); a.mov(__qword_ptr[rsp + 0x28], 3); });
            Frame("GoB", [("x", c.Int64), ("y", c.Int64)], a => { a.mov(__dword_ptr[rsp + 0x20], ecx); a.mov(__dword_ptr[rsp + 0x24], edx); a.mov(__qword_ptr[rsp + 0x28], rdx); });
            // Zeroed(long a) { var p = new Pair(); p.w = a; return Sum(p); }   the zero's low 8 bytes cover lo and hi
            Frame("Zeroed", [("a", c.Int64)], a => { a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__qword_ptr[rsp + 0x28], rcx); });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld Pair::lo", "Ldloca_S", "Ldc_I4_2", "Stfld Pair::hi", "Ldloca_S", "Ldc_I8", "Stfld Pair::w",
            "Ldloc_0", "Call Calc::Sum", "Ret"], game.Body("GoA"));
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")))).GetType("Game.Calc")!;
        Assert.Equal(15L, loaded.GetMethod("GoA")!.Invoke(null, [10]));
        Assert.Equal(50L, loaded.GetMethod("GoB")!.Invoke(null, [10L, 20L]));
        Assert.Equal(9L, loaded.GetMethod("Zeroed")!.Invoke(null, [9L]));
    }
}
