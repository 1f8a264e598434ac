using System.Runtime.CompilerServices;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Coalesces distinct IL locals that are demonstrably copies of one another.
///
/// Wherever a value is loaded from one local and stored straight into another, and neither of
/// the two is ever written while the other still holds a live value (apart from such copies),
/// the two locals are merged into the one that is stored first and the copy itself is replaced
/// by nops.
///
/// Methods with exception handlers, fewer than two locals, a <c>jmp</c>, or branch operands that
/// are not labels on instructions of the body itself are left untouched.
/// </summary>
public static class CilLocalCopyCoalescing
{
    /// <summary>
    /// A dictionary keyed by reference, and that is all one is wanted for here: two
    /// byte-identical instructions are still two loads and stores.
    /// </summary>
    private sealed class Identity : IEqualityComparer<CilInstruction>
    {
        public static readonly Identity Instance = new();

        public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);

        public int GetHashCode(CilInstruction obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// A basic block of the method body, together with the liveness sets computed over it.
    /// </summary>
    private sealed class Block
    {
        public readonly int Start;
        public readonly int End;
        public readonly List<Block> Next = [];

        public HashSet<CilLocalVariable> Use = [];
        public HashSet<CilLocalVariable> Def = [];
        public HashSet<CilLocalVariable> Input = [];
        public HashSet<CilLocalVariable> Output = [];

        public Block(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    /// <returns>The number of local pairs that were merged.</returns>
    public static int Run(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count != 0 || body.LocalVariables.Count < 2)
        {
            return 0;
        }

        var rows = body.Instructions;
        var siteOf = new Dictionary<CilInstruction, CilLocalVariable>(Identity.Instance);
        var definedByStore = new HashSet<CilLocalVariable>();
        Dictionary<CilInstruction, int> index;

        foreach (var row in rows)
        {
            var opCode = row.OpCode;
            if (opCode.Code == CilCode.Jmp)
            {
                return 0;
            }

            if (!row.IsLdloc() && !row.IsStloc() && opCode.Code != CilCode.Ldloca && opCode.Code != CilCode.Ldloca_S)
            {
                continue;
            }

            CilLocalVariable local;
            try
            {
                local = row.Operand as CilLocalVariable ?? row.GetLocalVariable(body.LocalVariables);
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0;
            }

            if (local is null || !body.LocalVariables.Contains(local))
            {
                return 0;
            }

            siteOf[row] = local;

            if (opCode.Code == CilCode.Ldloca || opCode.Code == CilCode.Ldloca_S)
            {
                //An address can be stored through, so the local is genuinely assigned.
                definedByStore.Add(local);
            }
        }

        if (!rows.Zip(rows.Skip(1), (a, b) => a.IsLdloc() && b.IsStloc()).Any(x => x))
        {
            return 0;
        }

        index = rows.Select((row, index) => (row, index)).ToDictionary(x => x.row, x => x.index, Identity.Instance);

        var branchTargets = new HashSet<CilInstruction>(Identity.Instance);

        //Every branch has to carry its labels, and every label has to name an instruction of
        //this body; anything else cannot be split into blocks.
        var reachableOk = rows.All(row =>
        {
            var operand = row.Operand;

            var targets = operand switch
            {
                ICilLabel label => new[] { label },
                IEnumerable<ICilLabel> many => many,
                _ => []
            };

            foreach (var target in targets)
            {
                if (target is not CilInstructionLabel inLabel || inLabel.Instruction is null || !index.ContainsKey(inLabel.Instruction))
                {
                    return false;
                }

                branchTargets.Add(inLabel.Instruction);
            }

            if (row.OpCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.ShortInlineBrTarget &&
                row.Operand is not ICilLabel)
            {
                return false;
            }

            if (row.OpCode.OperandType == CilOperandType.InlineSwitch && row.Operand is not IEnumerable<ICilLabel>)
            {
                return false;
            }

            return true;
        });

        if (!reachableOk)
        {
            return 0;
        }

        //Block boundaries: start, the instruction after anything that branches or ends the
        //flow, and every one a branch can reach.
        var starts = new SortedSet<int> { 0 };
        foreach (var start in branchTargets.Select(x => index[x]))
        {
            starts.Add(start);
        }

        for (var i = 0; i + 1 < rows.Count; i++)
        {
            if (Terminates(rows[i]) || rows[i].OpCode.FlowControl == CilFlowControl.ConditionalBranch)
            {
                starts.Add(i + 1);
            }
        }

        var starts_ = starts.ToArray();
        var blocks = starts_.Select((start, i) => new Block(start, (i + 1 < starts_.Length ? starts_[i + 1] : rows.Count))).ToArray();
        var blockOf = new Dictionary<CilInstruction, Block>(Identity.Instance);

        foreach (var block in blocks)
        {
            for (var i = block.Start; i < block.End; i++)
            {
                blockOf[rows[i]] = block;
            }
        }

        for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
        {
            var block = blocks[blockIndex];
            var last = rows[block.End - 1];

            switch (last.Operand)
            {
                case CilInstructionLabel target:
                    block.Next.Add(blockOf[target.Instruction!]);
                    break;
                case IEnumerable<ICilLabel> table:
                {
                    foreach (CilInstructionLabel element in table.Cast<CilInstructionLabel>())
                    {
                        if (!block.Next.Contains(blockOf[element.Instruction!]))
                        {
                            block.Next.Add(blockOf[element.Instruction!]);
                        }
                    }

                    break;
                }
            }

            if (!Terminates(last) && blockIndex + 1 < blocks.Length && !block.Next.Contains(blocks[blockIndex + 1]))
            {
                block.Next.Add(blocks[blockIndex + 1]);
            }
        }

        //Merge one pair of locals at a time, recomputing the copies and liveness after each
        //merge, until no further pair qualifies.
        int coalesced = 0;
        bool changed;

        do
        {
            var copy = new Dictionary<CilInstruction, CilLocalVariable>(Identity.Instance);
            var respawn = new Dictionary<CilLocalVariable, int>();

            foreach (var block in blocks)
            {
                block.Use = [];
                block.Def = [];
                block.Input = [];
                block.Output = [];

                for (var i = block.Start; i < block.End; i++)
                {
                    var row = rows[i];

                    if (!siteOf.TryGetValue(row, out var local))
                    {
                        continue;
                    }

                    if (row.IsStloc())
                    {
                        block.Def.Add(local);
                        respawn.TryAdd(local, i);
                    }
                    else if (!block.Def.Contains(local))
                    {
                        block.Use.Add(local);
                    }

                    //A load directly followed by a store within one block is a copy from one
                    //local into another.
                    if (i > block.Start && row.IsStloc() && rows[i - 1].IsLdloc())
                    {
                        //Not treated as a copy where a prefix precedes the pair.
                        if (i >= 2 && rows[i - 2].OpCode.FlowControl == CilFlowControl.Meta)
                        {
                            continue;
                        }

                        if (siteOf.TryGetValue(rows[i - 1], out var above))
                        {
                            copy[row] = above;
                        }
                    }
                }
            }

            do
            {
                changed = false;

                for (var i = blocks.Length - 1; i >= 0; i--)
                {
                    var block = blocks[i];
                    var union = new HashSet<CilLocalVariable>();

                    foreach (var next in block.Next)
                    {
                        union.UnionWith(next.Input);
                    }

                    var input = new HashSet<CilLocalVariable>(union);
                    input.ExceptWith(block.Def);
                    input.UnionWith(block.Use);

                    if (!input.SetEquals(block.Input) || !union.SetEquals(block.Output))
                    {
                        changed = true;
                    }

                    block.Input = input;
                    block.Output = union;
                }
            } while (changed);

            var entry = blocks[0];
            var written = new HashSet<CilLocalVariable>(definedByStore);
            written.UnionWith(entry.Input);

            changed = false;
            foreach (var (store, def) in copy)
            {
                var type = def.VariableType;
                var alias = siteOf[store];

                if (written.Contains(def) || written.Contains(alias) || !Allowed(type) || !SignatureComparer.Default.Equals(type, alias.VariableType) || !respawn.ContainsKey(def))
                {
                    continue;
                }

                //The two may only be merged if neither is ever stored to while the other is
                //still live, other than by a copy from that other one.
                var counterexample = false;
                foreach (var block in blocks)
                {
                    var walking = new HashSet<CilLocalVariable>(block.Output);
                    for (var i = block.End - 1; i >= block.Start; i--)
                    {
                        var row = rows[i];

                        if (!siteOf.TryGetValue(row, out var local))
                        {
                            continue;
                        }

                        if (row.IsStloc())
                        {
                            var other = local == def ? alias : local == alias ? def : null;
                            if (other is not null && walking.Contains(other) && (!copy.TryGetValue(row, out var into) || into != other))
                            {
                                counterexample = true;
                                break;
                            }

                            walking.Remove(local);
                        }
                        else
                        {
                            walking.Add(local);
                        }
                    }

                    if (counterexample)
                    {
                        break;
                    }
                }

                if (counterexample)
                {
                    continue;
                }

                //Keep the local that is stored first and point every access to the other one at it.
                var definedFirst = respawn[def] <= respawn[alias] ? def : alias;
                var defined = definedFirst == def ? alias : def;

                foreach (var key in siteOf.Keys.ToArray())
                {
                    if (siteOf[key] == defined)
                    {
                        siteOf[key] = definedFirst;
                    }
                }

                //Copies between the two are now copies of the local onto itself and can go.
                foreach (var (copyStore, source) in copy)
                {
                    if (siteOf[copyStore] != definedFirst || definedFirst != (source == defined ? definedFirst : source))
                    {
                        continue;
                    }

                    var load = rows[index[copyStore] - 1];
                    copyStore.OpCode = load.OpCode = CilOpCodes.Nop;
                    copyStore.Operand = load.Operand = null;

                    siteOf.Remove(load);
                    siteOf.Remove(copyStore);
                }

                ++coalesced;
                changed = true;
                break;
            }
        } while (changed);

        if (coalesced == 0)
        {
            return 0;
        }

        //Every remaining access is rewritten in its long form, naming the local it now refers to.
        foreach (var (row, local) in siteOf)
        {
            row.OpCode = row.IsStloc() ? CilOpCodes.Stloc : row.IsLdloc() ? CilOpCodes.Ldloc : CilOpCodes.Ldloca;
            row.Operand = local;
        }

        //Merged locals are no longer referenced, so their declarations are dropped.
        RedundantTemporaryElimination.RemoveUnusedDeclarations(body);

        rows.CalculateOffsets();

        return coalesced;
    }

    private static bool Terminates(CilInstruction row) => row.OpCode.FlowControl
        is CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw;

    /// <summary>
    /// Whether locals of this type may be merged: every primitive type except void and typed
    /// references, plus named, generic instance, generic parameter and array types.
    /// </summary>
    private static bool Allowed(TypeSignature type)
    {
        return type is CorLibTypeSignature corLib
            ? corLib.ElementType is not (ElementType.Void or ElementType.TypedByRef)
            : type is TypeDefOrRefSignature or GenericInstanceTypeSignature or GenericParameterSignature
                or SzArrayTypeSignature or ArrayTypeSignature;
    }
}
