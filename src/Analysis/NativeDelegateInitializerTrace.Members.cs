using System.Collections.Generic;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateInitializerTrace
{
    internal sealed partial class Walk
    {
        /// <summary>
        /// Where the walk leaves the caller's ISIL graph when it ends exactly at a block boundary: the block holding the
        /// last row the walk executed, at its row count. (null, 0) when the walk ends inside a block or is not located.
        /// </summary>
        internal (Block? Block, int Index) Exit;

        /// <summary>The addresses of the rows the walk ran, which the caller's recovery removes with the initializer.</summary>
        internal HashSet<ulong> LocalCleanup => Executed;

        /// <summary>The branches the walk decided: a branch's address and the address it went on at.</summary>
        internal Dictionary<ulong, ulong> Decisions => Branches;

        /// <summary>Sets <see cref="Exit"/> from the caller's graph the walk was read from.</summary>
        internal void LocateExit(ISILControlFlowGraph? graph)
        {
            Exit = (null, 0);
            if (graph is null || Executed.Count == 0)
                return;
            var last = Executed.Max();
            foreach (var block in graph.Blocks)
            {
                var index = block.Instructions.FindLastIndex(row => row.Address == last);
                if (index < 0)
                    continue;
                if (index == block.Instructions.Count - 1 && last < End)
                    Exit = (block, block.Instructions.Count);
                return;
            }
        }
    }
}
