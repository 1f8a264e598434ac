/*
 * Checks that a call to the runtime's value-box export is lifted as a CIL box. The argument in
 * that call is read back from its home slot, and the Int32 type info comes from the loaded slot.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class BoxingTests
{
    [Fact]
    public void AValueBoxCallOnTheArgumentsHomeSlotBecomesBox()
    {
        // static object Box(int x) => x;  the argument goes to its home slot, whose address goes to the box helper.
        using var game = new TwoMethodGame((calc, corlib) =>
            calc.AddMethod("Box", MethodAttributes.Public | MethodAttributes.Static, corlib.Object, [("x", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x38);
                // After sub rsp,0x38 the return address sits at rsp+0x38, so rsp+0x40 is the
                // caller-provided home slot of the first argument.
                a.mov(__dword_ptr[rsp + 0x40], ecx);
                a.LoadSlot(rcx, calc.Assembly.Game.TypeInfoSlot(corlib.Int32));
                // rdx is the address of the stored int, and it is lifted as a plain Ldarg_0 rather
                // than as a memory load.
                a.lea(rdx, __[rsp + 0x40]);
                a.call(GameBuilder.ExportAddress("il2cpp_value_box"));
                a.add(rsp, 0x38);
                a.ret();
            }));

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Box").CilMethodBody!;
        var instructions = body.Instructions.Where(i => i.OpCode.Code != CilCode.Nop).ToList();
        Assert.Equal([CilCode.Ldarg_0, CilCode.Box, CilCode.Ret], instructions.Select(i => i.OpCode.Code));
        // The box operand must be Int32, which is taken from the type-info slot loaded into rcx.
        Assert.Equal("System.Int32", ((ITypeDefOrRef)instructions[1].Operand!).FullName);
    }
}
