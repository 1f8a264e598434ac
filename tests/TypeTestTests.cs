/*
 * Checks that an inline exact-class test against a sealed type is written as Isinst followed by a
 * null comparison, with no raw pointer loads left. The native code compares the object's first
 * qword with Foo's TypeInfo and sets al from the result.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class TypeTestTests
{
    [Fact]
    public void AnInlineSealedClassTestBecomesIsinst()
    {
        // static bool IsFoo(object o) => o is Foo;  with Foo sealed: null test, then o->klass == Foo's TypeInfo.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var foo = calc.Assembly.AddType("Game", "Foo", TypeAttributes.Public | TypeAttributes.Sealed, corlib.Object);
            calc.AddMethod("IsFoo", MethodAttributes.Public | MethodAttributes.Static, corlib.Boolean, [("o", corlib.Object)], a =>
            {
                var no = a.CreateLabel();
                a.test(rcx, rcx);
                a.je(no);
                a.LoadSlot(rax, calc.Assembly.Game.TypeInfoSlot(foo));
                // The object's first qword is compared with Foo's TypeInfo loaded from its slot.
                a.cmp(__qword_ptr[rcx], rax);
                a.sete(al);
                a.ret();
                a.Label(ref no);
                // A null object returns false through xor eax, eax.
                a.xor(eax, eax);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "IsFoo").CilMethodBody!;
        var codes = body.Instructions.Select(i => i.OpCode.Code).ToList();
        var isinst = body.Instructions.Single(i => i.OpCode.Code == CilCode.Isinst);
        Assert.Equal("Game.Foo", ((ITypeDefOrRef)isinst.Operand!).FullName);
        var at = codes.IndexOf(CilCode.Isinst);
        // The Isinst result is compared unsigned-greater-than null, so a Foo yields 1 and anything
        // else yields 0.
        Assert.Equal([CilCode.Ldarg_0, CilCode.Isinst, CilCode.Ldnull, CilCode.Cgt_Un], codes.Skip(at - 1).Take(4));
        Assert.Contains(CilCode.Brfalse_S, codes); // the native null test stays
        // The klass pointer load must not survive as an indirect load.
        Assert.DoesNotContain(body.Instructions, i => i.OpCode.Code is CilCode.Ldind_I or CilCode.Ldind_Ref);
    }
}
