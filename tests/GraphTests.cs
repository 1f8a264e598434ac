/*
 * Assembles a counting loop into a one-method game, loads it, and builds an ISILControlFlowGraph
 * from the ISIL of Sum. The test then checks the block kinds, their order and every edge,
 * including those of the synthetic entry and exit blocks. It also checks that each jump's operand
 * has been replaced by its target block.
 */
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class GraphTests
{
    [Fact]
    public void AMethodWithALoopAndAConditionalLiftsToTheExpectedBlocksAndEdges()
    {
        // static int Sum(int n) { var s = 0; for (var i = 0; i < n; i++) s += i; return s; }
        using var game = new TwoMethodGame((calc, corlib) => calc.AddMethod("Sum", MethodAttributes.Public | MethodAttributes.Static,
            corlib.Int32, [("n", corlib.Int32)], a =>
            {
                // eax holds s, edx holds i and ecx carries n, the first integer argument under the
                // Windows x64 convention. The label top starts the header block and done starts
                // the return block, which gives four real blocks between entry and exit.
                var top = a.CreateLabel();
                var done = a.CreateLabel();
                a.xor(eax, eax); a.xor(edx, edx);
                a.Label(ref top); a.cmp(edx, ecx); a.jge(done);
                a.add(eax, edx); a.inc(edx); a.jmp(top);
                a.Label(ref done); a.ret();
            }));
        var app = game.Load();
        var sum = app.AllTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Sum");

        var graph = new ISILControlFlowGraph(app.InstructionSet.GetIsilFromMethod(sum));

        Assert.Same(graph.ExitBlock, graph.Blocks[^1]);
        var blocks = graph.Blocks.Where(b => b != graph.EntryBlock && b != graph.ExitBlock).ToList();
        Assert.Equal(4, blocks.Count);
        var (start, header, body, done) = (blocks[0], blocks[1], blocks[2], blocks[3]);
        Assert.Equal([BlockType.Fall, BlockType.TwoWay, BlockType.OneWay, BlockType.Return], blocks.Select(b => b.BlockType));
        Assert.Equal([start], graph.EntryBlock.Successors);
        Assert.Equal([header], start.Successors);
        Assert.Equal([done, body], header.Successors); // taken target first, then fall-through
        Assert.Equal([start, body], header.Predecessors); // entry edge and loop back edge
        Assert.Equal([header], body.Successors);
        Assert.Equal([header], done.Predecessors);
        Assert.Equal([graph.ExitBlock], done.Successors);
        Assert.Equal([done], graph.ExitBlock.Predecessors);
        // A branch's first operand is the target block object itself, so Assert.Same checks
        // identity rather than comparing addresses.
        Assert.Same(done, header.Instructions[^1].Operands[0]);
        Assert.Same(header, body.Instructions[^1].Operands[0]);
        Assert.Equal(OpCode.Return, done.Instructions.Single().OpCode);
    }
}
