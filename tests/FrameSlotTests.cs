using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FrameSlotTests
{
    [Fact]
    public void StackStructFieldsAreStoredAndReadByFieldAndASlotWrittenTwiceIsRecovered()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var span = calc.Assembly.AddType("Game", "Span", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, corlib.ValueType);
            span.AddField("from", corlib.Int64, FieldAttributes.Public);
            span.AddField("to", corlib.Int64, FieldAttributes.Public);
            // static long Length(Span s) => s.to - s.from;   rcx = the caller's copy
            var length = calc.AddMethod("Length", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [("s", span)], a =>
            {
                a.mov(rax, __qword_ptr[rcx + 8]);
                a.sub(rax, __qword_ptr[rcx]);
                a.ret();
            });
            // static long Width(long a, long b) => Length(new Span { from = a, to = b });
            calc.AddMethod("Width", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [("a", corlib.Int64), ("b", corlib.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], rcx);
                a.mov(__qword_ptr[rsp + 0x28], rdx);
                a.lea(rcx, __[rsp + 0x20]);
                a.call(length.Address);
                a.add(rsp, 0x38);
                a.ret();
            });
            // static long Again(long b) { var s = new Span(); s.from = b; return Length(s) + s.from; }
            calc.AddMethod("Again", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [("b", corlib.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.xorps(xmm0, xmm0);
                a.movups(__xmmword_ptr[rsp + 0x20], xmm0);
                a.mov(__qword_ptr[rsp + 0x20], rcx);
                a.lea(rcx, __[rsp + 0x20]);
                a.call(length.Address);
                a.add(rax, __qword_ptr[rsp + 0x20]);
                a.add(rsp, 0x38);
                a.ret();
            });
            // static Span Make(long a) => new Span { from = a, to = a * 2 };   rcx = return buffer
            var make = calc.AddMethod("Make", MethodAttributes.Public | MethodAttributes.Static, span, [("a", corlib.Int64)], a =>
            {
                a.mov(__qword_ptr[rcx], rdx);
                a.lea(rax, __[rdx + rdx]);
                a.mov(__qword_ptr[rcx + 8], rax);
                a.mov(rax, rcx);
                a.ret();
            });
            // static long Spread(long a) { var s = Make(a); return s.to - s.from; }
            calc.AddMethod("Spread", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [("a", corlib.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(rdx, rcx);
                a.lea(rcx, __[rsp + 0x20]);
                a.call(make.Address);
                a.mov(rax, __qword_ptr[rsp + 0x28]);
                a.sub(rax, __qword_ptr[rsp + 0x20]);
                a.add(rsp, 0x38);
                a.ret();
            });
            // static long Pass(long a) => Length(Make(a));   Make's return buffer at [rsp+20h] is passed on as Length's copy
            calc.AddMethod("Pass", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [("a", corlib.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(rdx, rcx);
                a.lea(rcx, __[rsp + 0x20]);
                a.call(make.Address);
                a.lea(rcx, __[rsp + 0x20]);
                a.call(length.Address);
                a.add(rsp, 0x38);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        string[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : ""))
            .ToArray();
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld from", "Ldloca_S", "Ldarg_1", "Stfld to", "Ldloc_0", "Call Length", "Ret"], Body("Width"));
        // The field at offset 0 of the hidden return buffer is read as that field, not as the whole struct.
        Assert.Equal(["Ldarg_0", "Call Make", "Stloc_0", "Ldloca_S", "Ldfld to", "Ldloca_S", "Ldfld from", "Sub", "Ret"], Body("Spread"));
        // The slot at [rsp+20h] is written twice (the zeroing and the field): the body is recovered, not a throwing one.
        Assert.DoesNotContain("Throw", Body("Again"));
        // The struct Make returns into the slot is the one Length takes from it, not a local nothing assigns.
        Assert.Equal(["Ldarg_0", "Call Make", "Call Length", "Ret"], Body("Pass"));
    }
}
