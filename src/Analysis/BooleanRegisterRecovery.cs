/*
 * Recovers boolean typing in the ISIL graph of a method that native code manipulates as
 * pointer-sized registers. Run only acts on 64-bit PE binaries disassembled as x86. It first
 * retypes families of locals fed only by zero and boolean field reads, plus untyped locals fed
 * only by literal 0 and 1, to boolean. For methods declared to return boolean, it then replaces
 * returned reference values with a literal false where the native code shows that the register is
 * zero on that path. NormalizeProvenBooleanPhiInputs applies the same idea to phi merges and
 * shares the Zero, One and ContainsValue helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class BooleanRegisterRecovery
{
    /// <summary>
    /// Returns true if either pass changed the graph. RetypeBooleanMerges runs before the
    /// return-type check, so merge families are retyped even in methods that do not return boolean.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE || method.AppContext.Binary.is32Bit ||
            method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)
        {
            return false;
        }

        var graph = method.ControlFlowGraph;
        var typed = RetypeBooleanMerges(graph, method.AppContext.SystemTypes.SystemBooleanType);
        if (method.ReturnType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN)
        {
            return typed;
        }

        // The native disassembly is built lazily, on the first candidate that passes the graph
        // checks in RewriteNullReturns, and is then reused for the remaining candidates.
        Iced.Intel.Instruction[]? native = null;
        // The rewrite call is the left operand of the OR, so it runs whatever typed holds. typed
        // only adds to the result.
        return RewriteNullReturns(
            graph,
            (branch, ret) =>
            {
                native ??= X86Utils.Iterate(method).ToArray();
                return IsNativeZeroReturn(native, branch.Address, ret.Address);
            }) || typed;
    }

    /// <summary>
    /// Turns a phi whose inputs are literal 1, literal 0, single-move-of-1 locals or proven-zero
    /// locals into a phi of the literals 1 and 0, and types its destination boolean. The defining
    /// moves of the replaced 1-locals become Nop. Returns true if any merge was rewritten.
    /// </summary>
    internal static bool NormalizeProvenBooleanPhiInputs(ISILControlFlowGraph graph, TypeAnalysisContext boolean)
    {
        // Exception entry blocks receive their producers through runtime control
        // flow that the graph does not model.
        if (graph.ExceptionalEntries.Count != 0)
        {
            return false;
        }

        var rows = graph.Instructions;
        // The type pattern is a negated pattern, so a local whose type is null still passes.
        // Operands.Count > 1 requires at least one input besides the destination in operand 0.
        var candidateRows = rows.Where(row =>
            row.OpCode == OpCode.Phi && row.Operands.Count > 1 &&
            row.Destination is LocalVariable local &&
            local.Type is not ({ IsValueType: true } or PointerTypeAnalysisContext or ByRefTypeAnalysisContext) &&
            !local.IsThis && !local.IsReturn && !local.IsMethodInfo && local.ParameterIndex < 0 &&
            !ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _) && !row.NumericConversion.HasValue && !row.WidthExtension.HasValue).ToArray();
        if (candidateRows.Length == 0)
        {
            return false;
        }

        // Plans are collected before mutation.
        var definitions = rows.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!).ToDictionary(group => group.Key, group => group.ToArray());

        // A local whose single definition moves the literal 1 into it.
        bool SpelledOne(LocalVariable candidate) =>
            definitions.TryGetValue(candidate, out var candidateDefinitions) && candidateDefinitions.Length == 1 &&
            candidateDefinitions[0] is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null } &&
            One(candidateDefinitions[0].Operands[1]);

        // Dominator information is computed at most once, only when some input is defined outside
        // its predecessor block, and is shared by all merges.
        DominatorInfo? dominance = null;
        var plans = new List<(Instruction Merge, LocalVariable Value, HashSet<LocalVariable> Family)>();
        foreach (var merge in candidateRows)
        {
            // This repeats the candidate filter and adds that the merge must be the local's only
            // definition. A local written more than once is skipped.
            if (merge.Destination is not LocalVariable local ||
                local.Type is { IsValueType: true } or PointerTypeAnalysisContext or ByRefTypeAnalysisContext ||
                local.IsThis || local.IsReturn || local.IsMethodInfo || local.ParameterIndex >= 0 ||
                definitions[local].Length != 1 || ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _) ||
                merge.NumericConversion.HasValue || merge.WidthExtension.HasValue) continue;
            var block = graph.FindBlockByInstruction(merge);
            var preds = merge.PhiPredecessors;
            // One recorded predecessor is required per input, and as many as the block actually
            // has; otherwise the merge is skipped.
            if (preds == null || preds.Count != merge.Operands.Count - 1 || preds.Count != block.Predecessors.Count) continue;
            // Inputs are paired with their own predecessor only when every
            // predecessor occurs in the phi as often as in the block.
            var aligned = !preds.GroupBy(p => p).Any(group => block.Predecessors.Count(p => ReferenceEquals(p, group.Key)) != group.Count());
            var hasOne = false;
            var hasZero = false;
            var proven = true;
            var family = new HashSet<LocalVariable>();
            for (var i = 1; i < merge.Operands.Count; i++)
            {
                var input = merge.Operands[i];
                if (One(input)) { hasOne = true; continue; }
                if (Zero(input)) { hasZero = true; continue; }
                if (input is not LocalVariable inputLocal || !definitions.TryGetValue(inputLocal, out var inputDefinitions) || inputDefinitions.Length != 1)
                {
                    proven = false;
                    break;
                }
                // Only locals spelled as 1 join the family, which is later replaced by 1 and has
                // its moves removed. Proven-zero locals count toward hasZero but keep their
                // definitions.
                if (SpelledOne(inputLocal)) { family.Add(inputLocal); hasOne = true; }
                else if (LocalVariables.ProveZeroLocal(graph, inputLocal) == LocalVariables.ZeroProofRefusal.ProvenZero) hasZero = true;
                else { proven = false; break; }
                var producer = graph.FindBlockByInstruction(inputDefinitions[0]);
                // The input's producing block must be the predecessor itself or dominate it, so
                // the value exists on that edge.
                if ((aligned ? [preds[i - 1]] : block.Predecessors.ToArray()).Any(predecessor =>
                        !ReferenceEquals(producer, predecessor) &&
                        !(dominance ??= DominatorInfo.ForDominanceQueries(graph)).Dominates(producer, predecessor)))
                {
                    proven = false;
                    break;
                }
            }
            // A merge of only ones or only zeros is not a boolean choice and is skipped.
            if (!proven || !hasOne || !hasZero) continue;
            // The merge value may only be observed as the direct operand of a
            // compare against zero that produces a boolean.
            var observed = false;
            // The scan does not stop at the first bad use. It clears proven and keeps going.
            // Example: CheckEqual b, local, 0 has local at index 1 and zero at index 3 - 1 = 2,
            // and is accepted when b is a boolean local.
            foreach (var row in rows)
            {
                for (var operandIndex = 0; operandIndex < row.Operands.Count; operandIndex++)
                {
                    if (!ContainsValue(row.Operands[operandIndex], local) ||
                        (ReferenceEquals(row, merge) && operandIndex == 0)) continue;
                    if (row.Operands[operandIndex] == local && operandIndex is 1 or 2 &&
                        row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual &&
                        row.Operands.Count == 3 && Zero(row.Operands[3 - operandIndex]) &&
                        !row.NumericConversion.HasValue && !row.WidthExtension.HasValue &&
                        row.Destination is LocalVariable { Type.Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN })
                    {
                        observed = true;
                        continue;
                    }
                    proven = false;
                }
            }
            if (proven && observed) plans.Add((merge, local, family));
        }

        // A plan is dropped while one of its family locals is still used
        // anywhere other than its definition or an accepted merge input;
        // repeat until no further plan is dropped.
        int roundPlans;
        // Dropping one plan removes its merge from accepted. That can turn a family local shared
        // with another merge into a stray use and drop that plan too, so the check repeats until
        // the count holds.
        do
        {
            roundPlans = plans.Count;
            var accepted = new HashSet<Instruction>(plans.Select(plan => plan.Merge));
            // The only allowed uses of a family local are the destination slot of its single
            // definition and a direct input of a still-accepted merge.
            plans.RemoveAll(plan => plan.Family.Any(one => rows.Any(row => row.Operands.Select((operand, index) => (Operand: operand, Index: index)).Any(use =>
                ContainsValue(use.Operand, one) && (!ReferenceEquals(row, definitions[one][0]) || use.Index != 0) &&
                !(accepted.Contains(row) && use.Index > 0 && use.Operand == one)))));
        } while (plans.Count != roundPlans);

        foreach (var plan in plans)
        {
            for (var i = 1; i < plan.Merge.Operands.Count; i++)
            {
                var input = plan.Merge.Operands[i];
                // Literal 1 and family locals become 1. Every other input, meaning literal zeros
                // and proven-zero locals, becomes 0.
                plan.Merge.Operands[i] = One(input) || input is LocalVariable inputLocal && plan.Family.Contains(inputLocal) ? 1 : 0;
            }
            plan.Value.Type = boolean;
        }
        // The family inputs were replaced by literals, so their defining
        // moves are dropped.
        foreach (var orphan in plans.SelectMany(plan => plan.Family).Distinct())
        {
            // The definition is emptied into a Nop in place, not removed, so the graph's
            // instruction list and blocks keep their shape.
            var bad = definitions[orphan][0];
            bad.OpCode = OpCode.Nop;
            bad.Operands.Clear();
        }
        return plans.Count > 0;
    }

    /// <summary>
    /// Retypes an untyped local that only ever receives the literal
    /// integers 0 and 1 (both at least once) to boolean, provided every
    /// use of it is the direct operand of a compare against zero that
    /// produces a boolean.
    /// </summary>
    internal static bool RetypeLiteralFlags(ISILControlFlowGraph graph, TypeAnalysisContext boolean)
    {
        // Definitions reached through exceptional entries are not modelled, so the proof is not
        // attempted when any exist.
        if (graph.ExceptionalEntries.Count != 0) return false;
        var rows = graph.Instructions;
        var writes = rows.Where(row => row.Destination is LocalVariable)
                         .GroupBy(row => (LocalVariable)row.Destination!);
        var retyped = false;
        foreach (var group in writes)
        {
            var local = group.Key;
            // Only locals with no type yet are considered. Parameters, this, return, method-info
            // and stack-buffer locals keep their meaning.
            if (local.Type is not null || local.IsThis || local.IsReturn || local.IsMethodInfo || local.ParameterIndex >= 0 ||
                ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _)) continue;
            var defs = group.ToArray();
            // These two checks read Operands[1] whatever the opcode. The next check then requires
            // every definition to be a plain move of 0 or 1.
            if (!defs.Any(row => row.Operands.Count == 2 && One(row.Operands[1]))) continue; // never a spelled 1
            if (!defs.Any(row => row.Operands.Count == 2 && Zero(row.Operands[1]))) continue; // or a spelled 0
            // every definition moves a spelled literal
            if (defs.Any(row => row.OpCode != OpCode.Move || row.Operands.Count != 2 || row.NumericConversion.HasValue ||
                                row.WidthExtension.HasValue || (!Zero(row.Operands[1]) && !One(row.Operands[1])))) continue;
            var literalsOnly = true;
            var boolUse = false;
            // Bare or address-forming references count too.
            bool References(object operand) => operand switch
            {
                LocalVariable other => ReferenceEquals(other, local),
                AddressOfOperand address => References(address.Value),
                MemoryOperand memory => References(memory.Base) || References(memory.Index),
                FieldReference field => References(field.Local),
                ElementReference element => References(element.Array),
                _ => false
            };
            foreach (var row in rows)
            {
                for (var operandIndex = 0; operandIndex < row.Operands.Count; operandIndex++)
                {
                    if (!References(row.Operands[operandIndex])) continue;
                    // A reference nested inside an address, memory, field or element operand means
                    // the local is used as more than a flag, so it is rejected.
                    if (row.Operands[operandIndex] != local)
                    {
                        literalsOnly = false;
                        continue;
                    }
                    // The destination slot of the local's own definitions is not a use.
                    if (operandIndex == 0 && defs.Contains(row)) continue;
                    // An accepted use is the local directly in one compare slot, literal zero in
                    // the other, and a boolean destination.
                    if (row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual &&
                        row.Operands.Count == 3 && Zero(row.Operands[3 - operandIndex]) &&
                        row.Destination is LocalVariable { Type.Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN } &&
                        !row.NumericConversion.HasValue && !row.WidthExtension.HasValue)
                    {
                        boolUse = true;
                        continue;
                    }
                    literalsOnly = false;
                }
            }
            if (!literalsOnly || !boolUse) continue;
            local.Type = boolean;
            retyped = true;
        }
        return retyped;
    }

    /// <summary>
    /// Compares by identity and recurses through the same wrapper operands that RetypeLiteralFlags
    /// checks. Any other operand, including null, gives false.
    /// </summary>
    internal static bool ContainsValue(object operand, LocalVariable value) =>
        operand is LocalVariable variable ? ReferenceEquals(variable, value) :
        operand is AddressOfOperand reference ? ContainsValue(reference.Value, value) :
        operand is MemoryOperand memory ? ContainsValue(memory.Base, value) || ContainsValue(memory.Index, value) :
        operand is FieldReference field ? ContainsValue(field.Local, value) :
        operand is ElementReference element ? ContainsValue(element.Array, value) : false;

    /// <summary>
    /// For each local with a reference-like type, Safe walks its definitions backwards to collect a
    /// family of locals. The family is retyped boolean only when every source is zero or a boolean
    /// field read, at least one such read exists, and every use is a move or phi into the family or
    /// a compare against zero. decision receives the reason a local was rejected or accepted.
    /// RetypeLiteralFlags runs at the end.
    /// </summary>
    internal static bool RetypeBooleanMerges(ISILControlFlowGraph graph, TypeAnalysisContext boolean,
        Action<string>? decision = null)
    {
        var rows = graph.Instructions;
        var definitions = rows.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!).ToDictionary(group => group.Key, group => group.ToArray());
        var changed = false;
        foreach (var local in definitions.Keys)
        {
            if (local.Type is null or { IsValueType: true } or WrappedTypeAnalysisContext) continue;
            var family = new HashSet<LocalVariable>();
            var sawBoolean = false;
            bool Safe(object operand)
            {
                if (Zero(operand)) return true;
                // A boolean field read counts only when its Access tuple's second item is 1; other
                // accesses fail the local check below.
                if (operand is FieldReference { Field.FieldType.Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN, Access: { Item2: 1 } })
                {
                    sawBoolean = true;
                    return true;
                }
                if (operand is not LocalVariable { IsThis: false, IsReturn: false, ParameterIndex: < 0 } other ||
                    ValueTypeStackBufferRecovery.TryGetStackOffset(other, out _) || other.Type is WrappedTypeAnalysisContext ||
                    !definitions.TryGetValue(other, out var rowsForLocal)) return false;
                // A local already in the family returns true, which closes phi cycles such as
                // loop-carried merges without infinite recursion.
                if (!family.Add(other)) return true;
                // Each definition must be a conversion-free Move or Phi whose every source is
                // itself safe. Operand 0, the destination, is skipped.
                return rowsForLocal.All(row =>
                    row.OpCode is OpCode.Move or OpCode.Phi && row.Operands.Count >= 2 &&
                    !row.CarriesASpellableConversion && !row.NumericConversion.HasValue && !row.WidthExtension.HasValue && row.Operands.Skip(1).All(Safe));
            }
            if (!Safe(local) || !sawBoolean) { decision?.Invoke("definitions"); continue; }
            // Unlike ContainsValue, this also looks through a field reference's Parent.
            bool Proven(object operand) =>
                operand is LocalVariable variable ? family.Contains(variable) :
                operand is AddressOfOperand address ? Proven(address.Value) :
                operand is MemoryOperand memory ? Proven(memory.Base) || Proven(memory.Index) :
                operand is FieldReference field ? Proven(field.Local) || Proven(field.Parent) : false;
            var observed = true;
            foreach (var row in rows)
                for (var index = 0; index < row.Operands.Count; index++)
                {
                    var operand = row.Operands[index];
                    if (!Proven(operand)) continue;
                    // A family local reached only through an address, memory or field operand is
                    // an indirect use, which rejects the family.
                    if (operand is not LocalVariable usedLocal || !family.Contains(usedLocal))
                    {
                        observed = false;
                        continue;
                    }
                    // Copies between family members are internal to the family and allowed.
                    if (row.OpCode is OpCode.Move or OpCode.Phi && row.Destination is LocalVariable destination && family.Contains(destination)) continue;
                    if (row.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || row.Operands.Count != 3 || index is not (1 or 2) ||
                        !Zero(row.Operands[3 - index]) ||
                        row.CarriesASpellableConversion || row.NumericConversion.HasValue || row.WidthExtension.HasValue)
                        observed = false;
                }
            if (!observed) { decision?.Invoke("observers"); continue; }
            foreach (var member in family) member.Type = boolean;
            decision?.Invoke("accepted");
            changed = true;
        }
        // The non-short-circuit OR makes RetypeLiteralFlags run even when a family was already
        // retyped.
        return RetypeLiteralFlags(graph, boolean) | changed;
    }

    /// <summary>Replaces a reference-typed value returned from a block that is
    /// only reached as the fall-through of a conditional jump on that same value
    /// with a literal false, when <paramref name="nativeProof"/> confirms the
    /// native code returns zero there.</summary>
    internal static bool RewriteNullReturns(ISILControlFlowGraph graph, Func<Instruction, Instruction, bool> nativeProof,
        Action<string>? decision = null)
    {
        var changed = false;
        foreach (var ret in graph.Instructions.Where(row => row.OpCode == OpCode.Return && row.Operands.Count == 1))
        {
            var type = ret.Operands[0] switch
            {
                LocalVariable local => local.Type,
                FieldReference field => field.Field.FieldType,
                _ => null
            };
            // Value types are skipped because only reference-like values can be tested as null.
            if (type is null or { IsValueType: true } or WrappedTypeAnalysisContext) continue;
            var block = graph.FindBlockByInstruction(ret);
            // The return block must hold nothing but the return, apart from nops, and must have
            // exactly one way in.
            if (block.Predecessors.Count != 1 || block.Instructions.Any(row => row != ret && row.OpCode != OpCode.Nop))
            {
                decision?.Invoke("zero-edge");
                continue;
            }
            // The predecessor must end in a conditional jump that tests the returned value and
            // does not target this block, so the return is reached only by falling through.
            if (block.Predecessors[0].Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [var target, var condition] } branch ||
                ReferenceEquals(target, block) || !SameValue(condition, ret.Operands[0]))
            {
                decision?.Invoke("zero-edge");
                continue;
            }
            if (!nativeProof(branch, ret))
            {
                decision?.Invoke("native-proof");
                continue;
            }
            // The int literal 0 stands for false in the boolean return.
            ret.Operands[0] = 0;
            decision?.Invoke("accepted");
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Proves that, on the fall-through path from branchAddress to returnAddress, RAX is zero when
    /// ret executes. It returns false whenever the instruction pattern differs.
    /// </summary>
    internal static bool IsNativeZeroReturn(System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> native,
        ulong branchAddress, ulong returnAddress)
    {
        int jump = -1;
        // The search starts at index 1 because the test instruction must come right before the
        // jump.
        for (int i = 1; i < native.Count; i++)
            if (native[i].IP == branchAddress)
            {
                jump = i;
                break;
            }
        // A jne after test rax, rax falls through only when RAX is zero. A jump target inside the
        // fall-through range would reach the return with RAX nonzero, so that case is rejected.
        if (jump < 1 || native[jump].Mnemonic != Iced.Intel.Mnemonic.Jne ||
            native[jump].Op0Kind != Iced.Intel.OpKind.NearBranch64 ||
            native[jump - 1].NextIP != branchAddress || native[jump - 1].Mnemonic != Iced.Intel.Mnemonic.Test ||
            native[jump - 1].Op0Kind != Iced.Intel.OpKind.Register || native[jump - 1].Op1Kind != Iced.Intel.OpKind.Register ||
            native[jump - 1].Op0Register != Iced.Intel.Register.RAX || native[jump - 1].Op1Register != Iced.Intel.Register.RAX ||
            (native[jump].NearBranchTarget >= native[jump].NextIP && native[jump].NearBranchTarget <= returnAddress)) return false;
        var expectedIp = native[jump].NextIP;
        // At most eight contiguous epilogue instructions are allowed after the jump. Example: add
        // rsp, 0x28; pop rbx; ret at returnAddress is accepted.
        for (int i = jump + 1; i < native.Count && i <= jump + 8; i++)
        {
            var instruction = native[i];
            if (instruction.IP != expectedIp) return false;
            if (instruction.IP == returnAddress) return instruction.Code == Iced.Intel.Code.Retnq;
            // Nop, add rsp by an immediate, and pops of the listed registers do not write RAX, so
            // the zero survives to the return.
            if (instruction.Mnemonic != Iced.Intel.Mnemonic.Nop &&
                !(instruction.Mnemonic == Iced.Intel.Mnemonic.Add && instruction.Op0Kind == Iced.Intel.OpKind.Register &&
                  instruction.Op0Register == Iced.Intel.Register.RSP &&
                  instruction.Op1Kind is Iced.Intel.OpKind.Immediate8to64 or Iced.Intel.OpKind.Immediate32to64) &&
                !(instruction.Mnemonic == Iced.Intel.Mnemonic.Pop && instruction.Op0Kind == Iced.Intel.OpKind.Register &&
                  instruction.Op0Register is Iced.Intel.Register.RBX or Iced.Intel.Register.RBP or Iced.Intel.Register.RSI or
                  Iced.Intel.Register.RDI or Iced.Intel.Register.R12 or Iced.Intel.Register.R13 or Iced.Intel.Register.R14 or
                  Iced.Intel.Register.R15)) return false;
            expectedIp = instruction.NextIP;
        }
        // The return address was not reached within the window.
        return false;
    }

    /// <summary>
    /// Field references count as the same value when they name the same field through the same
    /// local and parent at the same offset.
    /// </summary>
    private static bool SameValue(object left, object right) =>
        ReferenceEquals(left, right) ||
        left is FieldReference leftField &&
        right is FieldReference sameField && ReferenceEquals(leftField.Field, sameField.Field) &&
        ReferenceEquals(leftField.Local, sameField.Local) && ReferenceEquals(leftField.Parent, sameField.Parent) &&
        leftField.Offset == sameField.Offset;

    /// <summary>
    /// Only boxed int, long, uint and ulong literals match. A zero stored as another numeric type
    /// does not count.
    /// </summary>
    private static bool Zero(object operand) => operand is 0 or 0L or 0u or 0ul;
    private static bool One(object operand) => operand is 1 or 1L or 1u or 1ul;
}
