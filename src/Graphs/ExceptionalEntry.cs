/*
 * An element of ISILControlFlowGraph.ExceptionalEntries: a protected range (Edge) and the block its
 * handler starts at (Handler). The analyses read the pair under several names: Item1/Edge/edge/Entry
 * for the range, Item2/Handler/Block for the handler block, and deconstruct it as (edge, block).
 */
namespace Cpp2IL.Core.Graphs;

public readonly struct ExceptionalEntry
{
    public ExceptionalEntry(ExceptionalEdge range, Block handlerEntry)
    {
        Item1 = range;
        Item2 = handlerEntry;
    }

    public ExceptionalEdge Item1 { get; }
    public Block Item2 { get; }

    public ExceptionalEdge Edge => Item1;
    public ExceptionalEdge edge => Item1;

    public ExceptionalEdge Entry => Item1;

    public Block Handler => Item2;
    public Block Block => Item2;

    public void Deconstruct(out ExceptionalEdge edge, out Block handler)
    {
        edge = Item1;
        handler = Item2;
    }

    public static implicit operator ExceptionalEntry((ExceptionalEdge Edge, Block Handler) entry) => new(entry.Edge, entry.Handler);
    public static implicit operator (ExceptionalEdge Edge, Block Handler)(ExceptionalEntry entry) => (entry.Item1, entry.Item2);

    public override string ToString() => $"{Item1} @ {Item2}";
}
