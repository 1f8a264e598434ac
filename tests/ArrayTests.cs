using System.Reflection;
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
                a.cmp(edx, __dword_ptr[rcx + 0x18]); a.jae(rangeThrow);
                a.movsxd(rax, edx); a.mov(eax, __dword_ptr[rcx + rax * 4 + 0x20]); a.add(rsp, 0x28); a.ret();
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
        Assert.Equal("System.IndexOutOfRangeException",
            NativeThrowHelpers.GetThrownExceptionType(app, RuntimeThrowHelpers.RaiseIndexOutOfRangeException)?.FullName);
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        CilCode[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Select(i => i.OpCode.Code).Where(code => code != CilCode.Nop).ToArray();
        Assert.Equal([CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Ldelem_I4, CilCode.Ret], Body("Get"));
        Assert.Equal([CilCode.Ldarg_0, CilCode.Ldlen, CilCode.Conv_I4, CilCode.Ret], Body("Len"));
    }
}
