using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InteropTests
{
    private static Func<string, string[]> Bodies(TwoMethodGame game)
    {
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        return name => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.Operand is IMethodDescriptor callee ? i.OpCode.Code + " " + callee.FullName : i.OpCode.Code.ToString())
            .ToArray();
    }

    [Fact]
    public void AtomicsAndStoresThroughAByRefParameterGoThroughTheReference()
    {
        const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            // Interlocked.Add(ref x, 1) through a `ref int`; `x = 7` through an `out int`; `return x` from a `ref long`.
            calc.AddMethod("AddRef", Static, corlib.Int32, [("x", corlib.Int32.MakeByRefType())], a =>
            {
                a.mov(eax, 1); a.@lock.xadd(__dword_ptr[rcx], eax); a.inc(eax); a.ret();
            });
            calc.AddMethod("StoreOut", Static, corlib.Void, [("x", corlib.Int32.MakeByRefType())], a =>
            {
                a.mov(__dword_ptr[rcx], 7); a.ret();
            });
            calc.AddMethod("LoadRef", Static, corlib.Int64, [("x", corlib.Int64.MakeByRefType())], a =>
            {
                a.mov(rax, __qword_ptr[rcx]); a.ret();
            });
        });

        var body = Bodies(game);
        Assert.Equal(["Ldarg_0", "Ldc_I4_1", "Call System.Int32 System.Threading.Interlocked::Add(System.Int32&, System.Int32)"], body("AddRef")[..3]);
        Assert.Equal(["Ldarg_0", "Ldc_I4_7", "Stind_I4", "Ret"], body("StoreOut"));
        Assert.Equal(["Ldarg_0", "Ldind_I8", "Ret"], body("LoadRef"));
    }
}
