/*
 * Checks three lifting cases. The 16-byte struct copies through xmm0 in Held and Twice must read
 * as a whole-struct local and as Make's result passed straight into Sum. Pick's sete/neg must
 * become a 64-bit negation matching its long-based enum. It converts via Program.Main, compares
 * the IL bodies, then runs all three methods on known values.
 */
using System.Reflection;
using System.Runtime.Loader;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FrameCopyTests
{
    private const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;

    [Fact]
    public void WholeStructCopiesAreReadAsTheStructAndANegationIsAsWideAsItsResult()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // Trip is 16 bytes in order: a at 0, b at 4 and c at 8, the offsets the assembled
            // bodies use, so one movups copies it all.
            var trip = calc.Assembly.AddType("Game", "Trip", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            trip.AddField("a", c.Int32, FieldAttributes.Public); trip.AddField("b", c.Int32, FieldAttributes.Public); trip.AddField("c", c.Int64, FieldAttributes.Public);
            var held = calc.AddField("held", trip, FieldAttributes.Public);
            var mode = calc.Assembly.AddType("Game", "Mode", TypeAttributes.Public | TypeAttributes.Sealed, c.Enum);
            // Mode is long-based, so Pick's result is 64 bits wide.
            mode.AddField("value__", c.Int64, FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName);
            // static long Sum(Trip t) => t.a + t.b + t.c;   static Trip Make(int x) => new Trip { a = x, b = x + 1, c = 7 };
            var sum = calc.AddMethod("Sum", Static, c.Int64, [("t", trip)], a =>
            {
                // Sum takes its Trip by pointer in rcx, widens a and b to 64 bits, then adds c.
                a.movsxd(rax, __dword_ptr[rcx]); a.movsxd(rdx, __dword_ptr[rcx + 4]); a.add(rax, rdx); a.add(rax, __qword_ptr[rcx + 8]); a.ret();
            });
            var make = calc.AddMethod("Make", Static, trip, [("x", c.Int32)], a =>
            {
                // Make fills the caller's return buffer in rcx, with x arriving in edx, and
                // returns that buffer's address in rax.
                a.mov(__dword_ptr[rcx], edx); a.lea(eax, __[rdx + 1]); a.mov(__dword_ptr[rcx + 4], eax); a.mov(__qword_ptr[rcx + 8], 7); a.mov(rax, rcx); a.ret();
            });
            // static long Held(Calc m) { Trip t = m.held; return t.a + t.c; }   the field copied to the frame, read at its start and inside
            calc.AddMethod("Held", Static, c.Int64, [("m", calc)], a =>
            {
                a.sub(rsp, 0x18);
                a.movups(xmm0, __xmmword_ptr[rcx + held.Offset]); a.movups(__xmmword_ptr[rsp], xmm0);
                // Only a at [rsp] and c at [rsp+8] of the frame copy are read, which the expected
                // body shows as a local holding held.
                a.movsxd(rax, __dword_ptr[rsp]); a.add(rax, __qword_ptr[rsp + 8]);
                a.add(rsp, 0x18); a.ret();
            });
            // static long Twice(int x) => Sum(Make(x));   the returned struct copied whole into the argument's copy
            calc.AddMethod("Twice", Static, c.Int64, [("x", c.Int32)], a =>
            {
                a.sub(rsp, 0x58);
                // Make's buffer is at rsp+0x20. The struct at its returned pointer is copied to
                // rsp+0x30, whose address becomes Sum's argument.
                a.mov(edx, ecx); a.lea(rcx, __[rsp + 0x20]); a.call(make.Address);
                a.movups(xmm0, __xmmword_ptr[rax]); a.movups(__xmmword_ptr[rsp + 0x30], xmm0);
                a.lea(rcx, __[rsp + 0x30]); a.call(sum.Address);
                a.add(rsp, 0x58); a.ret();
            });
            // static Mode Pick(int f) => f == 1 ? (Mode)(-1) : 0;
            calc.AddMethod("Pick", Static, mode, [("f", c.Int32)], a => { a.xor(eax, eax); a.cmp(ecx, 1); a.sete(al); a.neg(rax); a.ret(); });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        Assert.Equal(["Ldarg_0", "Ldfld Calc::held", "Stloc_0", "Ldloca_S", "Ldfld Trip::a", "Conv_I8", "Ldloca_S", "Ldfld Trip::c", "Add", "Ret"], game.Body("Held"));
        Assert.Equal(["Ldarg_0", "Call Calc::Make", "Call Calc::Sum", "Ret"], game.Body("Twice"));
        // sete leaves 0 or 1 in al, and neg on rax gives 0 or -1 over 64 bits, so Ceq is widened
        // before Neg.
        Assert.Equal(["Ldarg_0", "Ldc_I4_1", "Ceq", "Conv_I8", "Neg", "Ret"], game.Body("Pick"));

        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))));
        var type = loaded.GetType("Game.Calc")!;
        var m = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        var t = Activator.CreateInstance(loaded.GetType("Game.Trip")!)!;
        t.GetType().GetField("a")!.SetValue(t, 7);
        t.GetType().GetField("b")!.SetValue(t, 12);
        t.GetType().GetField("c")!.SetValue(t, 20L);
        type.GetField("held")!.SetValue(m, t);
        // a 7 plus c 20 gives 27; b's 12 is not read.
        Assert.Equal(27L, type.GetMethod("Held")!.Invoke(null, [m]));
        // Make(10) gives a 10, b 11 and c 7, which Sum adds to 28.
        Assert.Equal(28L, type.GetMethod("Twice")!.Invoke(null, [10]));
        // Invoke returns a boxed Mode, hence the conversion: 1 gives -1 and any other value gives
        // 0.
        Assert.Equal(-1L, Convert.ToInt64(type.GetMethod("Pick")!.Invoke(null, [1])));
        Assert.Equal(0L, Convert.ToInt64(type.GetMethod("Pick")!.Invoke(null, [2])));
    }
}
