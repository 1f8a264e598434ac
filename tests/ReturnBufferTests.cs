/*
 * Checks that a method returning a 16-byte struct through a hidden buffer pointer is written as an
 * ordinary struct return. The callee builds a local field by field and returns it, and the caller
 * stores the call's result in a local and reads c from it.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class ReturnBufferTests
{
    [Fact]
    public void ASixteenByteStructReturnedThroughTheHiddenBufferIsBuiltByFieldAndReadByField()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            // Pair is 4 + 4 + 8 = 16 bytes, with a at 0, b at 4 and c at 8, the offsets that Make
            // writes and UseC reads.
            var pair = calc.Assembly.AddType("Game", "Pair", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, corlib.ValueType);
            pair.AddField("a", corlib.Int32, FieldAttributes.Public);
            pair.AddField("b", corlib.Int32, FieldAttributes.Public);
            pair.AddField("c", corlib.Int64, FieldAttributes.Public);
            // static Pair Make(int a, int b) => new Pair { a = a, b = b };   rcx = return buffer
            var make = calc.AddMethod("Make", MethodAttributes.Public | MethodAttributes.Static, pair, [("a", corlib.Int32), ("b", corlib.Int32)], a =>
            {
                // rcx holds the buffer, so a and b arrive one register later, in edx and r8d. rax
                // hands the buffer address back.
                a.mov(__dword_ptr[rcx], edx);
                a.mov(__dword_ptr[rcx + 4], r8d);
                a.mov(__qword_ptr[rcx + 8], 0);
                a.mov(rax, rcx);
                a.ret();
            });
            // static long UseC() => Make(1, 2).c;
            calc.AddMethod("UseC", MethodAttributes.Public | MethodAttributes.Static, corlib.Int64, [], a =>
            {
                a.sub(rsp, 0x38);
                // The buffer sits at rsp+0x20, above the 32-byte shadow space, so its c field lies
                // at 0x20 + 8 = 0x28.
                a.lea(rcx, __[rsp + 0x20]);
                a.mov(edx, 1);
                a.mov(r8d, 2);
                a.call(make.Address);
                a.mov(rax, __qword_ptr[rsp + 0x28]);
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
        // Ldarg_0 is a because Make is static and the hidden buffer is not a parameter. The zero
        // stored into c becomes Ldc_I8.
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld a", "Ldloca_S", "Ldarg_1", "Stfld b", "Ldloca_S", "Ldc_I8", "Stfld c", "Ldloc_0", "Ret"], Body("Make"));
        Assert.Equal(["Ldc_I4_1", "Ldc_I4_2", "Call Make", "Stloc_0", "Ldloca_S", "Ldfld c", "Ret"], Body("UseC"));
    }
}
