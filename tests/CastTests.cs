/*
 * Covers two forms of a type test that must both lift to isinst. In the first, the cast reaches
 * the runtime's IsInst resolver with the class in rdx. In the second, the test is inlined: a null
 * check, a hierarchy-depth guard, and a compare of the typeHierarchy entry.
 */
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
                // rcx still holds o, so the resolver receives the object and Animal's class, and
                // its result is returned unchanged.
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
        // The isinst operand is taken from the type-info slot loaded into rdx.
        Assert.Equal("Game.Animal", ((ITypeDefOrRef)instructions[1].Operand!).FullName);
    }

    [Fact]
    public void AnInlinedHierarchyTestWithItsDepthGuardBecomesIsinst()
    {
        // static bool IsDog(Animal a) => a is Dog;  inlined: null test, a->klass's depth against Dog's (a guard), then
        // the hierarchy entry at Dog's depth compared with Dog's class (sete), with the metadata-31 Il2CppClass offsets.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var animal = calc.Assembly.AddType("Game", "Animal", TypeAttributes.Public, corlib.Object);
            var dog = calc.Assembly.AddType("Game", "Dog", TypeAttributes.Public, animal);
            calc.AddMethod("IsDog", MethodAttributes.Public | MethodAttributes.Static, corlib.Boolean, [("a", animal)], a =>
            {
                var no = a.CreateLabel();
                // The null test comes first because a null object has no class pointer to read.
                a.test(rcx, rcx);
                a.je(no);
                a.mov(rax, __qword_ptr[rcx]);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(dog));
                a.movzx(r8d, __byte_ptr[rdx + 0x130]);  // typeHierarchyDepth
                // If the object's depth is below Dog's, jb skips to false, since its hierarchy
                // array cannot reach Dog's index.
                a.cmp(__byte_ptr[rax + 0x130], r8b);
                a.jb(no);
                a.mov(rax, __qword_ptr[rax + 0xC8]);     // typeHierarchy
                // The depth is 1-based, so the entry at depth-1 is read; for a depth of 3 that is
                // rax + 3*8 - 8 = rax + 0x10, the third entry.
                a.cmp(__qword_ptr[rax + r8 * 8 - 8], rdx);
                a.sete(al);
                a.ret();
                a.Label(ref no);
                a.xor(eax, eax);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var codes = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "IsDog").CilMethodBody!.Instructions.ToList();
        var isinst = codes.Single(i => i.OpCode.Code == CilCode.Isinst);
        Assert.Equal("Game.Dog", ((ITypeDefOrRef)isinst.Operand!).FullName);
        // sete gives a bool, which is lifted as (a isinst Dog) compared above null.
        Assert.Equal([CilCode.Ldarg_0, CilCode.Isinst, CilCode.Ldnull, CilCode.Cgt_Un], codes.Skip(codes.IndexOf(isinst) - 1).Take(4).Select(i => i.OpCode.Code));
        // Neither the guard's byte read nor a Throw may remain, so the whole inlined sequence must
        // fold into the isinst.
        Assert.DoesNotContain(codes, i => i.OpCode.Code is CilCode.Throw or CilCode.Ldind_U1);
    }
}
