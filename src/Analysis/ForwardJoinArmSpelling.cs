/*
 * Moves an arm of CIL so it sits directly after the conditional branch that skips to it, then
 * turns that branch into brtrue. Run picks candidate brfalse rows from a snapshot of the
 * instruction list. For each candidate it re-reads the live list, because earlier moves shift
 * indices. A candidate is moved only when every label in the body points at an instruction and
 * nothing but the branch itself jumps into the arm.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

//Where a conditional skips forward to an arm of plain calls ending in a field store and a jump back, and the
//fall-through repeats the condition's reads before a void virtual call, the arm is moved to directly follow the
//branch and the branch is inverted
internal static class ForwardJoinArmSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        // Bodies with exception handlers, prefixed instructions or jmp are left untouched, and the
        // method reports no change.
        if (body.Owner is null || body.ExceptionHandlers.Count > 0 || body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix || r.OpCode.Code == CilCode.Jmp))
            return false;

        var changed = false;
        var original = body.Instructions.ToArray();
        for (var source = 0; source < original.Length; source++)
        {
            var branch = original[source];
            if (branch.OpCode.Code is not CilCode.Brfalse_S and not CilCode.Brfalse)
                continue;
            if (branch.Operand is not CilInstructionLabel { Instruction: { } entry })
                continue;

            // Indices come from the current list because earlier iterations may have moved rows. A
            // branch that was already rewritten is now brtrue, so it is not picked again.
            var rows = body.Instructions.ToArray();
            var start = Index(rows, branch);
            var join = Index(rows, entry);
            // start < 1 requires at least one row before the branch to act as its condition. join
            // <= start + 1 rejects backward targets, a target not found (index -1) and targets
            // with nothing in between.
            if (start < 1 || join <= start + 1)
                continue;

            // The row before the arm must not fall through into it, so the arm can only be entered
            // through the branch.
            if (rows[join - 1].OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                continue;

            var after = join;
            while (after < rows.Length && rows[after].OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next)
                after++;
            if (after == rows.Length || rows[after].OpCode.Code is not CilCode.Br and not CilCode.Br_S)
                continue;

            // front is the fall-through from the branch up to, but not including, the arm's jump
            // target, with nops dropped. A target at or before the branch gives an empty sequence,
            // which is rejected below.
            var front = rows[after] switch
            {
                { Operand: CilInstructionLabel { Instruction: { } target } } row => [..rows.Skip(start + 1).Take(Index(rows, target) - start - 1).Where(r => r.OpCode.Code is not CilCode.Nop)],
                _ => null as CilInstruction[],
            };
            var suffix = rows.Skip(join).Take(after - join).Where(r => r.OpCode.Code is not CilCode.Nop).ToArray();
            if (front is null || front.Length < 2)
                continue;

            //The fall-through must be plain calls ending in a void virtual call, the arm plain instructions ending in a
            //field store, and the fall-through must open with the condition's own reads
            if (front.Any(r => r.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)))
                continue;
            if (front[^1] is not { OpCode.Code: CilCode.Callvirt, Operand: IMethodDescriptor { Signature: MethodSignatureBase { ReturnType.ElementType: ElementType.Void } } })
                continue;
            if (suffix.Length == 0 || suffix[^1].OpCode.Code is not CilCode.Stfld)
                continue;
            if (suffix.Any(r => r.OpCode.FlowControl != CilFlowControl.Next))
                continue;
            if (!TerminalArmSpelling.Condition(body, start, 1, out var condition) || condition.Length == 0)
                continue;
            if (condition[^1] is not { OpCode.Code: CilCode.Ldfld, Operand: IFieldDescriptor { Signature.FieldType.IsValueType: false } })
                continue;
            if (front.Length <= condition.Length || !Enumerable.Zip(condition, front, (a, b) => TerminalArmSpelling.SameRead(body, a, b)).All(x => x))
                continue;

            // arm includes the trailing br, unlike suffix, so the jump back to the target moves
            // along with the arm.
            var arm = rows.Skip(join).Take(after - join + 1).ToArray();
            var labels = rows.SelectMany(r => TerminalArmSpelling.Labels(r).Select(l => (Row: r, Label: l))).ToArray();
            // Any label that is not an instruction label stops the move. So does any jump into the
            // arm other than this branch's own, since that jump would land in relocated code.
            if (labels.Any(p => p.Label is not CilInstructionLabel) || labels.Any(p => p.Label is CilInstructionLabel l && arm.Any(r => ReferenceEquals(r, l.Instruction)) && !(ReferenceEquals(p.Row, branch) && ReferenceEquals(l.Instruction, entry))))
                continue;

            // Removing at join repeatedly takes the arm out one row at a time. Because join is
            // past start, the insertion point start + 1 does not shift. Example: with the branch
            // at 5 and the arm at 12..14 whose br targets 9, the arm moves to 6..8 and the old
            // rows 6..11 become 9..14.
            for (var i = 0; i < arm.Length; i++)
                body.Instructions.RemoveAt(join);
            for (var i = 0; i < arm.Length; i++)
                body.Instructions.Insert(start + 1 + i, arm[i]);
            branch.OpCode = CilOpCodes.Brtrue;
            // rows[start + 1] is the old first fall-through row, which now follows the arm. A true
            // condition therefore skips the arm, and a false one runs it and then jumps to the
            // same target as before.
            branch.Operand = rows[start + 1].CreateLabel();
            changed = true;
        }

        return changed;
    }

    private static int Index(CilInstruction[] rows, CilInstruction row)
        => System.Array.FindIndex(rows, r => ReferenceEquals(r, row));
}
