using System.Reflection;
using System.Runtime.Loader;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FrameFillTests
{
    [Fact]
    public void AStructOfFieldsOfDifferentWidthsFilledPackedOrZeroedInTheFrameIsBuiltForTheCallThatTakesItByValueOrByRef()
    {
        const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
        using var game = new TwoMethodGame((calc, c) =>
        {
            var pair = calc.Assembly.AddType("Game", "Pair", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            pair.AddField("lo", c.Int32, FieldAttributes.Public);
            pair.AddField("hi", c.Int32, FieldAttributes.Public);
            pair.AddField("w", c.Int64, FieldAttributes.Public);
            var bil = calc.Assembly.AddType("Game", "Bil", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            bil.AddField("b", c.Byte, FieldAttributes.Public);
            bil.AddField("i", c.Int32, FieldAttributes.Public);
            bil.AddField("l", c.Int64, FieldAttributes.Public);
            // static long Sum(Pair p) => p.lo + p.hi + p.w;   BSum(Bil p) => p.b + p.i + p.l;   rcx = the caller's copy
            var sum = calc.AddMethod("Sum", Static, c.Int64, [("p", pair)], a =>
            {
                a.movsxd(rax, __dword_ptr[rcx]); a.movsxd(rdx, __dword_ptr[rcx + 4]); a.add(rax, rdx); a.add(rax, __qword_ptr[rcx + 8]); a.ret();
            });
            var bsum = calc.AddMethod("BSum", Static, c.Int64, [("p", bil)], a =>
            {
                a.movzx(eax, __byte_ptr[rcx]); a.movsxd(rdx, __dword_ptr[rcx + 4]); a.add(rax, rdx); a.add(rax, __qword_ptr[rcx + 8]); a.ret();
            });
            void Frame(string name, GameParameter[] parameters, Action<Iced.Intel.Assembler> fill, GameMethod? callee = null) => calc.AddMethod(name, Static, c.Int64, parameters, a =>
            {
                a.sub(rsp, 0x38); fill(a); a.lea(rcx, __[rsp + 0x20]); a.call((callee ?? sum).Address); a.add(rsp, 0x38); a.ret();
            });
            // GoA(int x) => Sum(new Pair { lo = x, hi = 2, w = 3 });   GoB(long x, long y) => Sum(new Pair { lo = (int)x, hi = (int)y, w = y });
            Frame("GoA", [("x", c.Int32)], a => { a.mov(__dword_ptr[rsp + 0x20], ecx); a.mov(__dword_ptr[rsp + 0x24], 2); a.mov(__qword_ptr[rsp + 0x28], 3); });
            Frame("GoB", [("x", c.Int64), ("y", c.Int64)], a => { a.mov(__dword_ptr[rsp + 0x20], ecx); a.mov(__dword_ptr[rsp + 0x24], edx); a.mov(__qword_ptr[rsp + 0x28], rdx); });
            // Zeroed(long a) { var p = new Pair(); p.w = a; return Sum(p); }   the zero's low 8 bytes cover lo and hi
            Frame("Zeroed", [("a", c.Int64)], a => { a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__qword_ptr[rsp + 0x28], rcx); });
            // Pack(int x) => Sum(new Pair { lo = x, hi = x, w = 0 });   lo and hi packed into one 8-byte store
            Frame("Pack", [("x", c.Int32)], a => { a.mov(eax, ecx); a.shl(rcx, 32); a.or(rax, rcx); a.mov(__qword_ptr[rsp + 0x20], rax); a.mov(__qword_ptr[rsp + 0x28], 0); });
            // ZLo(int x) { var p = new Pair(); p.lo = x; return Sum(p); }   Z2: zeroed by two 8-byte stores, then p.hi = x
            Frame("ZLo", [("x", c.Int32)], a => { a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__dword_ptr[rsp + 0x20], ecx); });
            Frame("Z2", [("x", c.Int32)], a => { a.xor(eax, eax); a.mov(__qword_ptr[rsp + 0x20], rax); a.mov(__qword_ptr[rsp + 0x28], rax); a.mov(__dword_ptr[rsp + 0x24], ecx); });
            // PackC(long y) => Sum(new Pair { lo = 1, hi = -2, w = y });   Byt(byte b, long l) => BSum(new Bil { b = b, i = -1, l = l });   padding at +1..+3
            Frame("PackC", [("y", c.Int64)], a => { a.mov(rax, unchecked((long)0xFFFFFFFE00000001UL)); a.mov(__qword_ptr[rsp + 0x20], rax); a.mov(__qword_ptr[rsp + 0x28], rcx); });
            Frame("Byt", [("b", c.Byte), ("l", c.Int64)], a => { a.mov(__byte_ptr[rsp + 0x20], cl); a.mov(__dword_ptr[rsp + 0x24], -1); a.mov(__qword_ptr[rsp + 0x28], rdx); }, bsum);
            // static void Shift(ref Pair p, int d) { p.hi += d; }   Lift(long v) { var p = new Pair(); p.lo = (int)v; Shift(ref p, 2); return p.hi + p.lo; }
            var shift = calc.AddMethod("Shift", Static, c.Void, [("p", pair.MakeByRefType()), ("d", c.Int32)], a => { a.add(__dword_ptr[rcx + 4], edx); a.ret(); });
            calc.AddMethod("Lift", Static, c.Int32, [("v", c.Int64)], a =>
            {
                a.sub(rsp, 0x48);
                a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__dword_ptr[rsp + 0x20], ecx);
                a.lea(rcx, __[rsp + 0x20]); a.mov(edx, 2); a.call(shift.Address);
                a.mov(eax, __dword_ptr[rsp + 0x24]); a.add(eax, __dword_ptr[rsp + 0x20]);
                a.add(rsp, 0x48); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld Pair::lo", "Ldloca_S", "Ldc_I4_2", "Stfld Pair::hi", "Ldloca_S", "Ldc_I8", "Stfld Pair::w",
            "Ldloc_0", "Call Calc::Sum", "Ret"], game.Body("GoA"));
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")))).GetType("Game.Calc")!;
        Assert.Equal(15L, loaded.GetMethod("GoA")!.Invoke(null, [10]));
        Assert.Equal(50L, loaded.GetMethod("GoB")!.Invoke(null, [10L, 20L]));
        Assert.Equal(9L, loaded.GetMethod("Zeroed")!.Invoke(null, [9L]));
        Assert.Equal(20L, loaded.GetMethod("Pack")!.Invoke(null, [10]));
        Assert.Equal(7, loaded.GetMethod("Lift")!.Invoke(null, [5L]));
        Assert.Equal(9L, loaded.GetMethod("ZLo")!.Invoke(null, [9]));
        Assert.Equal(9L, loaded.GetMethod("Z2")!.Invoke(null, [9]));
        Assert.Equal(9L, loaded.GetMethod("PackC")!.Invoke(null, [10L]));
        Assert.Equal(204L, loaded.GetMethod("Byt")!.Invoke(null, [(byte)200, 5L]));
    }

}
