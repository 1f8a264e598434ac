/*
 * Checks that a guarded unbox of an object to int becomes Unbox System.Int32 followed by Ldind_I4.
 * The guard compares the qword at +0x40 of the object's class with the one in Int32's TypeInfo.
 * Before the run, the test also checks that NativeThrowHelpers identifies the invalid-cast helper
 * in the loaded game as throwing InvalidCastException.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Utils;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class UnboxingTests
{
    [Fact]
    public void AnElementClassGuardedUnboxCallBecomesUnboxOfThatType()
    {
        // static int Unbox(object o) => (int)o;  null check, klass->element_class against Int32's, then the unbox helper.
        using var game = new TwoMethodGame((calc, corlib) =>
            calc.AddMethod("Unbox", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("o", corlib.Object)], a =>
            {
                var nullThrow = a.CreateLabel();
                var castThrow = a.CreateLabel();
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                a.mov(rax, __qword_ptr[rcx]);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(corlib.Int32));
                a.mov(r8, __qword_ptr[rax + 0x40]);
                a.cmp(r8, __qword_ptr[rdx + 0x40]); a.jne(castThrow);
                a.call(GameBuilder.ExportAddress("il2cpp_object_unbox"));
                // The unbox helper returns a pointer in rax, and the int is read from it.
                a.mov(eax, __dword_ptr[rax]); a.add(rsp, 0x28); a.ret();
                a.Label(ref castThrow); a.call(RuntimeThrowHelpers.RaiseInvalidCastException); a.int3();
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException); a.int3();
            }));

        // The throw helper is looked up in the game returned by game.Load(), before Program.Main
        // runs.
        Assert.Equal("System.InvalidCastException",
            NativeThrowHelpers.GetThrownExceptionType(game.Load(), RuntimeThrowHelpers.RaiseInvalidCastException)?.FullName);
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Unbox").CilMethodBody!;
        var instructions = body.Instructions.Where(i => i.OpCode.Code != CilCode.Nop).ToList();
        // Only the last four instructions are checked, so CIL for the null and cast checks may
        // still precede them.
        Assert.Equal([CilCode.Ldarg_0, CilCode.Unbox, CilCode.Ldind_I4, CilCode.Ret], instructions.TakeLast(4).Select(i => i.OpCode.Code));
        // [^3] in the Nop-free list is the Unbox, and its operand must be Int32.
        Assert.Equal("System.Int32", ((ITypeDefOrRef)instructions[^3].Operand!).FullName);
    }
}
