/*
 * Helps prove a phi is zero: it gathers the locals reachable through each local's first recorded
 * definition and tests whether a definition comes before a use. Enums name why a zero proof or a
 * zero use was refused.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    private sealed partial class PhiZeroProof
    {
        public void CollectInputs(LocalVariable local, HashSet<LocalVariable> result)
        {
            // The set also marks visited locals, so a cycle among phi inputs stops the recursion.
            if (!result.Add(local))
            {
                return;
            }

            // Only the first recorded definition is followed, and its operands after the first
            // count as inputs.
            foreach (var input in _definitions[local][0].Item1.Operands.Skip(1).OfType<LocalVariable>())
            {
                CollectInputs(input, result);
            }
        }

        public bool DominatesUse(LocalVariable local, Block useBlock, int usePosition)
        {
            var (_, sourceBlock, sourcePosition) = _definitions[local][0];
            if (ReferenceEquals(sourceBlock, useBlock))
            {
                // Within one block, order decides: a definition at 3 precedes a use at 5, but not
                // a use at 3.
                return sourcePosition < usePosition;
            }

            // Dominator info is built on the first cross-block query and then cached.
            return (_dominance ??= DominatorInfo.ForDominanceQueries(_graph)).Dominates(sourceBlock, useBlock);
        }
    }

    internal enum ZeroProofRefusal
    {
        None,
        MissingDefinition,
        MultipleDefinitions,
        AddressEscape,
        NonZeroDefinition,
        Conversion,
        IncompletePhi,
        NonDominatingDefinition,
        Cycle,
        /// <summary>
        /// ProvenZero shares None's value, so the two compare equal.
        /// </summary>
        ProvenZero = None,
    }

    internal enum ZeroUseRefusal
    {
        None,
        UnknownType,
        UnsupportedDomain,
        UnknownExtent,
        ExtentMismatch,
        UnsupportedType = UnsupportedDomain,
    }
}
