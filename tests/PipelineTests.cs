/*
 * Drives Cpp2IL's analysis directly on the default game's Calc.Add. Analyze must turn the two
 * parameters into locals and leave one IAdd into a local, followed by a Return of that same local.
 * ResetAnalysis must then clear the graph and the locals.
 */
using Cpp2IL.Core;
using Cpp2IL.Core.ISIL;
using Xunit;

namespace Security.Tests;

public class PipelineTests
{
    [Fact]
    public void AnalyzeNamesTheParametersAndLeavesOneAdditionReturned()
    {
        using var game = new TwoMethodGame();
        var context = Cpp2IlApi.InitializeLibCpp2Il(game.BinaryPath, game.MetadataPath);
        var add = context.AllTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Add");

        add.Analyze();

        var a = add.ParameterLocals.Single(l => l.ParameterIndex == 0);
        var b = add.ParameterLocals.Single(l => l.ParameterIndex == 1);
        Assert.DoesNotContain(add.ParameterLocals, l => l.IsThis); // rcx is never read
        var rows = add.ControlFlowGraph!.Instructions.Where(i => i.OpCode != OpCode.Nop).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(OpCode.IAdd, rows[0].OpCode);
        // Operand 0 is the destination; the sources follow as a then b, in parameter order.
        Assert.Equal([a, b], rows[0].Operands.Skip(1).ToArray());
        Assert.Equal(OpCode.Return, rows[1].OpCode);
        Assert.Same(rows[0].Operands[0], rows[1].Operands[0]);
        Assert.Contains((LocalVariable)rows[0].Operands[0], add.Locals);

        add.ResetAnalysis();
        Assert.Null(add.ControlFlowGraph);
        Assert.Empty(add.Locals);
    }
}
