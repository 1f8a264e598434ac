/*
 * Checks that a delegate call made through the delegate's invoke_impl, with the target and the
 * method read from the delegate object, is lifted as a callvirt of Invoke. Because Invoke returns
 * void, no Pop or result is expected. Body renders each instruction as its opcode, plus
 * DeclaringType.Name::Name for members or the value for int and sbyte operands.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class ConventionTests
{
    private static string[] Body(TwoMethodGame game, string name)
        => ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc")
            .Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.Name + "::" + member.Name
                : i.Operand is int or sbyte ? " " + i.Operand : ""))
            .ToArray();

    [Fact]
    public void AVoidDelegateInvokeThroughInvokeImplIsCallvirtInvokeWithoutAResult()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var tick = calc.Assembly.AddType("Game", "Tick", TypeAttributes.Public | TypeAttributes.Sealed, corlib.MulticastDelegate);
            tick.AddMethod("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, corlib.Void,
                [("n", corlib.Int32)], a => a.ret());

            // static void Fire(Tick t, int n) => t(n + 1);
            // invoke_impl(method_code, n + 1, method), read from the delegate at 0x18, 0x40 and 0x28.
            calc.AddMethod("Fire", MethodAttributes.Public | MethodAttributes.Static, corlib.Void, [("t", tick), ("n", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x28);
                // n + 1 is computed in place in edx, and it is lifted as Ldarg_1, Ldc_I4_1, Add.
                a.add(edx, 1);
                a.mov(rax, __qword_ptr[rcx + 0x18]);
                a.mov(r8, __qword_ptr[rcx + 0x28]);
                // rcx is loaded last because its old value, the delegate, is still needed for the
                // two loads before it.
                a.mov(rcx, __qword_ptr[rcx + 0x40]);
                a.call(rax);
                a.add(rsp, 0x28);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        // The delegate t becomes the callvirt's receiver through Ldarg_0, and the native target
        // argument does not appear in the body.
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Ldc_I4_1", "Add", "Callvirt Tick::Invoke", "Ret"], Body(game, "Fire"));
    }
}
