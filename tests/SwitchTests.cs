/*
 * Feeds hand-assembled control flow through Program.Main in two tests. The first inspects the CIL
 * written for a relative jump table. The second loads the written assembly into a collectible
 * AssemblyLoadContext and runs three if-chains whose stack-slot stores are read through Use by
 * address. Returned is the helper both use to read the constant a switch arm or path returns.
 */
using System.Reflection;
using System.Runtime.Loader;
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
                // ja compares unsigned, so a negative k also goes to other: k = -1 is 0xFFFFFFFF,
                // which is above 3.
                a.cmp(ecx, 3);
                a.ja(other);
                a.movsxd(rax, ecx);
                a.lea(rdx, __[table]);
                // Each table entry is a 32-bit offset from the table's start; entry k is
                // sign-extended and added to rdx to get the target address.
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
                // The table is placed after the last ret, so execution never runs into it.
                a.RelativeJumpTable(ref table, cases);
            }));

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Pick").CilMethodBody!;
        var rows = body.Instructions;
        var at = rows.IndexOf(rows.Single(i => i.OpCode.Code == CilCode.Switch));
        // The switch must take the argument straight from Ldarg, not from a temporary computed
        // some other way.
        Assert.True(rows[at - 1].IsLdarg());
        var arms = (IList<ICilLabel>)rows[at].Operand!;
        // Each switch target is followed to its Ldc_I4/Ret pair and must yield 10, 20, 35, 47 in
        // table order.
        Assert.Equal(values, arms.Select(label => Returned(rows, rows.IndexOf(((CilInstructionLabel)label).Instruction!))));
        // The default path is either a Br right after the switch or the instruction that falls
        // through from it.
        var fallback = rows[at + 1].OpCode.Code is CilCode.Br or CilCode.Br_S
            ? rows.IndexOf(((CilInstructionLabel)rows[at + 1].Operand!).Instruction!)
            : at + 1;
        Assert.Equal(-1, Returned(rows, fallback));
    }

    [Fact]
    public void AnIfChainsConstantStoreSunkToItsExitIsStoredOnThePathThatReadsIt()
    {
        // int s = x * 3 (ebx), a = 10 ([rsp+20h]), b = 20 ([rsp+24h]); each read through static int Use(ref int r) => r;
        using var game = new TwoMethodGame((calc, c) =>
        {
            // Use receives the address in rcx and returns the int stored there.
            var use = calc.AddMethod("Use", MethodAttributes.Public | MethodAttributes.Static, c.Int32,
                [new GameParameter("r", c.Int32.MakeByRefType())], a => { a.mov(eax, __dword_ptr[rcx]); a.ret(); });
            // Chain gives every variant the same frame: push rbx, a 0x30-byte frame and s = x * 3
            // in ebx. The read callback passes rsp + slot to Use, adds a constant and leaves.
            // Example: x = 1 gives s = 3, Use returns 10 and the result is 110.
            void Chain(string name, Action<Iced.Intel.Assembler, Action<int, int>, Action> links) =>
                calc.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("x", c.Int32)], a =>
                {
                    void Leave() { a.add(rsp, 0x30); a.pop(rbx); a.ret(); }
                    // ebx is callee-saved, so s survives the call to Use; Leave pops it back.
                    a.push(rbx); a.sub(rsp, 0x30); a.imul(ebx, ecx, 3);
                    links(a, (slot, add) => { a.lea(rcx, __[rsp + slot]); a.call(use.Address); a.add(eax, add); Leave(); }, Leave);
                });
            // if (s == 3) return Use(ref a) + 100; if (s == 6) return ((x * 7 + 1) << 2) - 5; return Use(ref b) + 200;
            Chain("Sunk", (a, read, leave) =>
            {
                var rest = a.CreateLabel(); var six = a.CreateLabel();
                a.mov(__dword_ptr[rsp + 0x20], 10); a.cmp(ebx, 3); a.jne(rest); read(0x20, 100);
                // The 20 is stored before the compare but read only on the fall-through path. For
                // x = 5, s = 15, so the result is Use(ref b) + 200 = 220.
                a.Label(ref rest); a.mov(__dword_ptr[rsp + 0x24], 20); a.cmp(ebx, 6); a.je(six); read(0x24, 200);
                // No call has happened on this path, so ecx still holds x. For x = 2, s = 6 and
                // the result is ((2 * 7 + 1) << 2) - 5 = 55.
                a.Label(ref six); a.imul(eax, ecx, 7); a.add(eax, 1); a.shl(eax, 2); a.sub(eax, 5); leave();
            });
            // if (s == 3) return Use(ref a) + 100; if (s == 6) return Use(ref b) + 200; return -1;
            Chain("Kept", (a, read, leave) =>
            {
                var three = a.CreateLabel(); var six = a.CreateLabel();
                a.mov(__dword_ptr[rsp + 0x20], 10); a.cmp(ebx, 3); a.je(three);
                // Both stores happen before either reader is reached; x = 5 matches neither
                // compare and returns -1.
                a.mov(__dword_ptr[rsp + 0x24], 20); a.cmp(ebx, 6); a.je(six); a.mov(eax, -1); leave();
                a.Label(ref three); read(0x20, 100);
                a.Label(ref six); read(0x24, 200);
            });
            // Kept laid out with the first reader inline: the second link is entered by fall-through only.
            Chain("Inline", (a, read, leave) =>
            {
                var rest = a.CreateLabel(); var six = a.CreateLabel();
                a.mov(__dword_ptr[rsp + 0x20], 10); a.cmp(ebx, 3); a.jne(rest); read(0x20, 100);
                a.Label(ref rest); a.mov(__dword_ptr[rsp + 0x24], 20); a.cmp(ebx, 6); a.je(six); a.mov(eax, -1); leave();
                a.Label(ref six); read(0x24, 200);
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        // The assembly is loaded from a byte copy into a collectible context, and Calc is fetched
        // by its full name.
        var calc = new AssemblyLoadContext(null, true)
            .LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")))).GetType("Game.Calc")!;
        // Run invokes the static method with x as the only argument and unboxes the int it
        // returns.
        int Run(string name, int x) => (int)calc.GetMethod(name)!.Invoke(null, [x])!;
        // Sunk's second store goes down to its exit, which Use(ref b) reads; Kept's and Inline's fall-through reads b, so it stays.
        Assert.Equal([110, 55, 220], new[] { 1, 2, 5 }.Select(x => Run("Sunk", x)));
        // For Kept, x = 2 gives s = 6, so the b path returns 20 + 200 = 220.
        Assert.Equal([110, 220, -1], new[] { 1, 2, 5 }.Select(x => Run("Kept", x)));
        Assert.Equal([110, 220, -1], new[] { 1, 2, 5 }.Select(x => Run("Inline", x)));
    }

    /// <summary>
    /// Returned expects an Ldc_I4 form at the given index with Ret right after it, and returns that
    /// constant.
    /// </summary>
    private static int Returned(CilInstructionCollection rows, int at)
    {
        Assert.Equal(CilCode.Ret, rows[at + 1].OpCode.Code);
        return rows[at].GetLdcI4Constant();
    }
}
