/*
 * A basic block of an ISIL control-flow graph: rows that run one after another, the blocks control
 * can go to next (Successors) and come from (Predecessors). The analyses edit the lists directly
 * and keep the two directions in step. For a block ending in a conditional jump the taken target
 * comes first in Successors, then the fall-through. Phi inputs follow Predecessors order unless a
 * phi names its own PhiPredecessors. Use and Def are filled by ISILControlFlowGraph.BuildUseDefLists.
 */
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Graphs;

public class Block
{
    public List<Instruction> Instructions { get; set; } = [];
    public List<Block> Successors { get; set; } = [];
    public List<Block> Predecessors { get; set; } = [];

    public BlockType BlockType { get; set; } = BlockType.Unknown;

    /// <summary>
    /// Number of the block within its graph, for diagnostics.
    /// </summary>
    public int ID { get; set; }

    /// <summary>
    /// The immediate dominator, as last computed by a <see cref="DominatorInfo"/> of the graph; null
    /// for the entry and for unreachable blocks.
    /// </summary>
    public Block? Dominator { get; internal set; }

    /// <summary>
    /// The position of the edge a block sequence enters this block by, among its Predecessors.
    /// </summary>
    public int IncomingEdgeIndex { get; set; }

    /// <summary>
    /// Locals read in the block before any write in it.
    /// </summary>
    public List<LocalVariable> Use { get; set; } = [];

    /// <summary>
    /// Locals written in the block.
    /// </summary>
    public List<LocalVariable> Def { get; set; } = [];

    /// <summary>
    /// The graph the block was made by.
    /// </summary>
    internal ControlFlowGraph? Graph { get; set; }

    /// <summary>
    /// Sets <see cref="BlockType"/> from the block's last row: OneWay for a jump, TwoWay for a
    /// conditional jump, NWay for a switch, Return, TailCall for a tail call, Call when a call ends
    /// the block, Interrupt for a row that does not return, and Fall for any other row. The empty
    /// entry and exit sentinels keep their types.
    /// </summary>
    public void CalculateBlockType()
    {
        if (Instructions.Count == 0)
        {
            if (BlockType is not (BlockType.Entry or BlockType.Exit))
                BlockType = BlockType.Fall;
            return;
        }

        var last = Instructions[^1];
        BlockType = last.OpCode switch
        {
            OpCode.Jump when Instructions.Count > 1 && Instructions[^2].OpCode == OpCode.Switch => BlockType.NWay,
            OpCode.Jump or OpCode.Leave => BlockType.OneWay,
            OpCode.ConditionalJump or OpCode.CompareAndJump => BlockType.TwoWay,
            OpCode.Switch or OpCode.IndirectJump => BlockType.NWay,
            OpCode.Return when Instructions.Count > 1 && Instructions[^2] is { NativeDirectTailJump: true } => BlockType.TailCall,
            OpCode.Return or OpCode.EndFinally => BlockType.Return,
            OpCode.Tail => BlockType.TailCall,
            OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall when last.NativeDirectTailJump || last.Operands.Contains("$tail-call-candidate") => BlockType.TailCall,
            OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall => BlockType.Call,
            OpCode.Interrupt or OpCode.Throw => BlockType.Interrupt,
            _ => BlockType.Fall,
        };
    }

    public override string ToString() => $"Block {ID} ({BlockType}, {Instructions.Count} rows)";
}
