using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class CastTests
{
    [Fact]
    public void ACallOfTheRuntimesInstanceTestBecomesIsinst()
    {
        // static Animal AsAnimal(object o) => o as Animal;  not inlined: vm::Object::IsInst(o, Animal's class).
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var animal = calc.Assembly.AddType("Game", "Animal", TypeAttributes.Public, corlib.Object);
            calc.AddMethod("AsAnimal", MethodAttributes.Public | MethodAttributes.Static, animal, [("o", corlib.Object)], a =>
            {
                a.sub(rsp, 0x28);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(animal));
                a.call(RuntimeResolvers.IsInst);
                a.add(rsp, 0x28);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "AsAnimal").CilMethodBody!;
        var instructions = body.Instructions.Where(i => i.OpCode.Code != CilCode.Nop).ToList();
        Assert.Equal([CilCode.Ldarg_0, CilCode.Isinst, CilCode.Ret], instructions.Select(i => i.OpCode.Code));
        Assert.Equal("Game.Animal", ((ITypeDefOrRef)instructions[1].Operand!).FullName);
    }
}
