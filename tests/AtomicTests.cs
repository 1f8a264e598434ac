/*
 * Checks that a locked xadd on a field, followed by an increment, is lifted as a single call to
 * Interlocked.Add on the field's address.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class AtomicTests
{
    [Fact]
    public void ALockedExchangeAddOnAFieldBecomesInterlockedAdd()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var count = calc.Fields.Single(f => f.Name == "count");
            // Interlocked.Increment(ref count): the old value comes back in eax, plus one is the new one.
            calc.AddMethod("Bump", MethodAttributes.Public, corlib.Int32, [], a =>
            {
                // For example, with count at 5, xadd leaves 6 in the field and 5 in eax, and inc
                // returns 6, which matches Interlocked.Add(ref count, 1).
                a.mov(eax, 1); a.@lock.xadd(__dword_ptr[rcx + count.Offset], eax); a.inc(eax); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var bump = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Bump");
        // Nop instructions are dropped so that the indexes and the Single lookups see only the
        // real instructions.
        var body = bump.CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop).ToArray();
        // The second instruction must take the field's address, since Add needs a ref to count and
        // not its value.
        Assert.Equal(CilCode.Ldflda, body[1].OpCode.Code);
        var call = body.Single(i => i.OpCode.Code == CilCode.Call);
        Assert.Equal("System.Int32 System.Threading.Interlocked::Add(System.Int32&, System.Int32)", call.Operand?.ToString());
        Assert.DoesNotContain(body, i => i.OpCode.Code == CilCode.Throw);
    }
}
