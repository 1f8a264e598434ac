/*
 * Assembles an instance field store, a static helper and a static call to that helper, runs
 * Program.Main, and compares the opcodes and member operands of the setter and the caller.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class IlTests
{
    [Fact]
    public void AFieldSetterStoresTheFieldAndAStaticCallCallsTheMethod()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            // rcx is this and edx is the value, so the 32-bit store at this+0x10 is expected to
            // come back as an Stfld of Calc's count field.
            calc.AddMethod("SetCount", MethodAttributes.Public, corlib.Void, [("value", corlib.Int32)],
                a => { a.mov(__dword_ptr[rcx + 0x10], edx); a.ret(); });
            var twice = calc.AddMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32,
                [("x", corlib.Int32)], a => { a.lea(eax, __[rcx + rcx]); a.ret(); });
            // The 0x28 frame only aligns the stack. x stays in rcx across the call, which gives
            // Ldarg_0 followed by Call Twice.
            calc.AddMethod("CallTwice", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32,
                [("x", corlib.Int32)], a => { a.sub(rsp, 0x28); a.call(twice.Address); a.add(rsp, 0x28); a.ret(); });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        // Body drops Nop and renders each instruction as its opcode, adding "DeclaringType::Name"
        // only for member operands. Constants and other operands leave no trace in the string.
        string[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.FullName + "::" + member.Name : ""))
            .ToArray();
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Stfld Game.Calc::count", "Ret"], Body("SetCount"));
        Assert.Equal(["Ldarg_0", "Call Game.Calc::Twice", "Ret"], Body("CallTwice"));
    }
}
