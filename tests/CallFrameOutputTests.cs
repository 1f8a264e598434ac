using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class CallFrameOutputTests
{
    [Fact]
    public void AnOutStructAStaticCallFillsIsReadFieldByFieldOrCopiedAsTheCallsOutputLocalUnderTheCallsModel()
    {
        const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
        using var game = new TwoMethodGame((calc, c) =>
        {
            var size = calc.Assembly.AddType("Game", "Size", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            size.AddField("w", c.Int32, FieldAttributes.Public);
            size.AddField("h", c.Int32, FieldAttributes.Public);
            // static void Make(out Size s) { s.w = 3; s.h = 4; }   static int Mul(Size s) => s.w * s.h;   rcx = the caller's copy
            var make = calc.AddMethod("Make", Static, c.Void, [new GameParameter("s", size.MakeByRefType(), ParameterAttributes.Out)], a =>
            {
                a.mov(__dword_ptr[rcx], 3); a.mov(__dword_ptr[rcx + 4], 4); a.ret();
            });
            var mul = calc.AddMethod("Mul", Static, c.Int32, [("s", size)], a =>
            {
                a.mov(eax, __dword_ptr[rcx]); a.imul(eax, __dword_ptr[rcx + 4]); a.ret();
            });
            // static int Area() { Make(out var s); return s.w * s.h; }   h is read from [rsp+24h], which nothing in Area writes
            calc.AddMethod("Area", Static, c.Int32, [], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], 0);
                a.lea(rcx, __[rsp + 0x20]); a.xor(edx, edx); a.call(make.Address);
                a.mov(eax, __dword_ptr[rsp + 0x20]); a.imul(eax, __dword_ptr[rsp + 0x24]);
                a.add(rsp, 0x38); a.ret();
            });
            // static int Twice() { Make(out var t); var s = t; return Mul(s); }   the zeroed output copied into the argument's slot
            calc.AddMethod("Twice", Static, c.Int32, [], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], 0);
                a.lea(rcx, __[rsp + 0x20]); a.xor(edx, edx); a.call(make.Address);
                a.mov(rax, __qword_ptr[rsp + 0x20]); a.mov(__qword_ptr[rsp + 0x28], rax);
                a.lea(rcx, __[rsp + 0x28]); a.xor(edx, edx); a.call(mul.Address);
                a.add(rsp, 0x38); a.ret();
            });
        });

        Environment.SetEnvironmentVariable(Cpp2IlApi.ValueModelVariable, "calls");
        try
        {
            Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
            // CallFrameOutputRecovery takes the call (its out pointer and trailing method info as the lifter passes them) and
            // gives the output a local of its own, which the pass names.
            var twice = game.Load().AllTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Twice");
            twice.Analyze();
            Assert.Contains(twice.Locals, local => local.Register.Name.StartsWith("call_output_") && local.Type?.Name == "Size");
        }
        finally
        {
            Environment.SetEnvironmentVariable(Cpp2IlApi.ValueModelVariable, null);
        }

        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var written = ModuleDefinition.FromFile(path).TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        string[] Body(string name) => written.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : "")).ToArray();
        Assert.Equal(["Ldloca_S", "Call Make", "Ldloc_0", "Call Mul", "Ret"], Body("Twice"));
        Assert.Equal(["Ldloca_S", "Initobj Size", "Ldloca_S", "Call Make", "Ldloca_S", "Ldfld w", "Ldloca_S", "Ldfld h", "Mul", "Ret"], Body("Area"));
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!;
        Assert.Equal(12, loaded.GetMethod("Twice")!.Invoke(null, []));
        Assert.Equal(12, loaded.GetMethod("Area")!.Invoke(null, []));
    }
}
