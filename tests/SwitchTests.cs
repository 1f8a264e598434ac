using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class SwitchTests
{
    [Fact]
    public void AJumpTableBecomesCilSwitch()
    {
        // static int Pick(int k) => k switch { 0 => 10, 1 => 20, 2 => 35, 3 => 47, _ => -1 };
        int[] values = [10, 20, 35, 47];
        using var game = new TwoMethodGame((calc, corlib) =>
            calc.AddMethod("Pick", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("k", corlib.Int32)], a =>
            {
                var table = a.CreateLabel();
                var other = a.CreateLabel();
                var cases = values.Select(_ => a.CreateLabel()).ToArray();
                a.cmp(ecx, 3);
                a.ja(other);
                a.movsxd(rax, ecx);
                a.lea(rdx, __[table]);
                a.movsxd(rax, __dword_ptr[rdx + rax * 4]);
                a.add(rax, rdx);
                a.jmp(rax);
                for (var i = 0; i < values.Length; i++)
                {
                    a.Label(ref cases[i]);
                    a.mov(eax, values[i]);
                    a.ret();
                }
                a.Label(ref other);
                a.mov(eax, -1);
                a.ret();
                a.RelativeJumpTable(ref table, cases);
            }));

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Pick").CilMethodBody!;
        var rows = body.Instructions;
        var at = rows.IndexOf(rows.Single(i => i.OpCode.Code == CilCode.Switch));
        Assert.True(rows[at - 1].IsLdarg());
        var arms = (IList<ICilLabel>)rows[at].Operand!;
        Assert.Equal(values, arms.Select(label => Returned(rows, rows.IndexOf(((CilInstructionLabel)label).Instruction!))));
        var fallback = rows[at + 1].OpCode.Code is CilCode.Br or CilCode.Br_S
            ? rows.IndexOf(((CilInstructionLabel)rows[at + 1].Operand!).Instruction!)
            : at + 1;
        Assert.Equal(-1, Returned(rows, fallback));
    }

    private static int Returned(CilInstructionCollection rows, int at)
    {
        Assert.Equal(CilCode.Ret, rows[at + 1].OpCode.Code);
        return rows[at].GetLdcI4Constant();
    }
}
