/*
 * Builds a small game binary whose Game.Calc methods are hand-assembled x64 array code, runs
 * Program.Main on the binary and its metadata, and inspects the CIL written to
 * Assembly-CSharp.dll. The first test checks that the null and bounds branches to the raise
 * helpers leave no trace, so only plain ldelem and ldlen remain. The second checks that a loop
 * stepping a pointer over the elements becomes indexed element loads. It then loads the written
 * method and invokes it, checking that it gives the same sums as the machine code.
 */
using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Utils;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class ArrayTests
{
    [Fact]
    public void AnElementLoadAndALengthLoseTheirImplicitNullAndBoundsChecks()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var ints = corlib.Int32.MakeArrayType();
            const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
            calc.AddMethod("Get", Static, corlib.Int32, [("a", ints), ("i", corlib.Int32)], a =>
            {
                var nullThrow = a.CreateLabel();
                var rangeThrow = a.CreateLabel();
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                // Offset 0x18 holds the array's length; jae compares unsigned, so a negative index
                // also takes the range branch.
                a.cmp(edx, __dword_ptr[rcx + 0x18]); a.jae(rangeThrow);
                // Elements start at 0x20, four bytes each: index 3 reads rcx+0x2C.
                a.movsxd(rax, edx); a.mov(eax, __dword_ptr[rcx + rax * 4 + 0x20]); a.add(rsp, 0x28); a.ret();
                // The helpers never return, so the null branch needs no jump past the range call
                // below it.
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
                a.Label(ref rangeThrow); a.call(RuntimeThrowHelpers.RaiseIndexOutOfRangeException);
            });
            calc.AddMethod("Len", Static, corlib.Int32, [("a", ints)], a =>
            {
                var nullThrow = a.CreateLabel();
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                a.mov(eax, __dword_ptr[rcx + 0x18]); a.add(rsp, 0x28); a.ret();
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
            });
        });

        var app = game.Load();
        // Asserts that the helper at this address is known to raise
        // System.IndexOutOfRangeException.
        Assert.Equal("System.IndexOutOfRangeException",
            NativeThrowHelpers.GetThrownExceptionType(app, RuntimeThrowHelpers.RaiseIndexOutOfRangeException)?.FullName);
        // Zero is the exit code expected from a successful run over binary, metadata and output
        // folder.
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        // Nops are dropped so the comparisons see only the meaningful opcodes.
        CilCode[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Select(i => i.OpCode.Code).Where(code => code != CilCode.Nop).ToArray();
        Assert.Equal([CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Ldelem_I4, CilCode.Ret], Body("Get"));
        // ldlen yields a native int, which conv.i4 narrows to the int the method returns.
        Assert.Equal([CilCode.Ldarg_0, CilCode.Ldlen, CilCode.Conv_I4, CilCode.Ret], Body("Len"));
    }

    [Fact]
    public void APointerWalkBecomesIndexedLoadsBesideAFrameBufferTwoCallsReturnInto()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
            // Sequential layout puts a at offset 0 and c at offset 8, the places Make stores to.
            var pair = calc.Assembly.AddType("Game", "Pair", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, corlib.ValueType);
            pair.AddField("a", corlib.Int32, FieldAttributes.Public);
            pair.AddField("c", corlib.Int64, FieldAttributes.Public);
            // static Pair Make(int a) => new Pair { a = a, c = a };   rcx = return buffer
            var make = calc.AddMethod("Make", Static, pair, [("a", corlib.Int32)], a =>
            {
                // rcx is taken by the return buffer, so a arrives in edx; it is sign-extended for
                // c, and the buffer address is returned in rax.
                a.mov(__dword_ptr[rcx], edx); a.movsxd(rdx, edx); a.mov(__qword_ptr[rcx + 8], rdx); a.mov(rax, rcx); a.ret();
            });
            // static long Pick(long[] a) { long s = 0; foreach (var x in a) s += x; return s > 100 ? Make(1).c : Make(3).c + s; }
            // The loop walks a pointer over the elements; both calls return into [rsp+20h], one local the two calls assign.
            calc.AddMethod("Pick", Static, corlib.Int64, [("a", corlib.Int64.MakeArrayType())], a =>
            {
                var loop = a.CreateLabel(); var done = a.CreateLabel(); var small = a.CreateLabel(); var nullThrow = a.CreateLabel();
                // The push, 0x30 and the return address total 0x40 bytes, keeping rsp 16-aligned
                // at the calls; [rsp+20h] lies above the 32-byte home area.
                a.push(rbx); a.sub(rsp, 0x30);
                a.xor(ebx, ebx); a.test(rcx, rcx); a.je(nullThrow);
                // r8d is the length, edx the counter and r9 the pointer to element 0; an empty
                // array skips the loop with a sum of 0.
                a.mov(r8d, __dword_ptr[rcx + 0x18]); a.xor(edx, edx); a.lea(r9, __[rcx + 0x20]); a.test(r8d, r8d); a.jle(done);
                a.Label(ref loop); a.add(rbx, __qword_ptr[r9]); a.add(r9, 8); a.inc(edx); a.cmp(edx, r8d); a.jl(loop);
                a.Label(ref done); a.cmp(rbx, 100); a.jle(small);
                a.lea(rcx, __[rsp + 0x20]); a.mov(edx, 1); a.call(make.Address);
                // [rsp+28h] is the c field of the buffer at [rsp+20h].
                a.mov(rax, __qword_ptr[rsp + 0x28]); a.add(rsp, 0x30); a.pop(rbx); a.ret();
                a.Label(ref small); a.lea(rcx, __[rsp + 0x20]); a.mov(edx, 3); a.call(make.Address);
                a.mov(rax, __qword_ptr[rsp + 0x28]); a.add(rax, rbx); a.add(rsp, 0x30); a.pop(rbx); a.ret();
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException); a.int3();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        Assert.Contains("Ldelem_I8", game.Body("Pick"));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        // Loading from a byte copy into a collectible context leaves the output file unlocked.
        var pick = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!.GetMethod("Pick")!;
        // The sum 46 is at most 100, so Make(3).c + 46 gives 49.
        Assert.Equal(49L, pick.Invoke(null, [new long[] { 1, 2, 3, 40 }]));
        // The sum 150 exceeds 100, so only Make(1).c, which is 1, is returned.
        Assert.Equal(1L, pick.Invoke(null, [new long[] { 100, 50 }]));
    }
}
