/*
 * Rewrites top-tested loops into bottom-tested form. The header rows and their exit branch move to
 * just after the back branch, and the back branch becomes a nop. A new unconditional branch jumps
 * into the moved header, and the exit test is replaced by its complement, which is aimed at the
 * loop body. Run reports whether any loop changed.
 */
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>Moves a loop's header test from the top of the loop to just after its back branch, inverting the test.</summary>
internal static class LoopHeaderSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        // Bodies with exception handlers, any prefix opcode or a jmp are never rewritten.
        if (body.Owner is null || body.ExceptionHandlers.Count != 0 || body.Instructions.Any(row => row.OpCode.OpCodeType == CilOpCodeType.Prefix || row.OpCode.Code == CilCode.Jmp))
            return false;
        var changed = false;
        // A snapshot is iterated because the list is edited inside the loop; positions are
        // recomputed through Index each time.
        var code = body.Instructions.ToArray();

        for (var latchIndex = 0; latchIndex < code.Length; latchIndex++)
        {
            var latch = code[latchIndex];

            if (latch.OpCode.Code is not (CilCode.Br_S or CilCode.Br) || latch.Operand is not CilInstructionLabel { Instruction: { } entry })
                continue;

            var entryIndex = Index(body, entry);
            var sourceIndex = Index(body, latch);

            if (entryIndex < 0 || sourceIndex <= entryIndex + 2 || sourceIndex + 1 >= body.Instructions.Count)
                continue;

            var branchIndex = entryIndex;
            while (branchIndex < sourceIndex && body.Instructions[branchIndex].OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next)
                branchIndex++;

            var branch = body.Instructions[branchIndex];

            // The first row past straight-line code and calls must be a conditional branch to the
            // row right after the back branch, with at least one body row between them.
            if (branch.OpCode.FlowControl != CilFlowControl.ConditionalBranch || branchIndex + 1 >= sourceIndex || branch.Operand is not CilInstructionLabel { Instruction: { } exit } || exit != body.Instructions[sourceIndex + 1])
                continue;

            // The rows before the test must leave exactly the test's operands on the stack.
            var prefix = body.Instructions.Skip(entryIndex).Take(branchIndex - entryIndex).ToArray();
            var depth = 0;
            var balanced = true;

            // Starting from an empty stack, no row may pop values pushed before the entry, and a
            // row whose counts can't be computed cancels the move.
            foreach (var row in prefix)
            {
                int popped, pushed;

                try
                {
                    popped = row.GetStackPopCount(body);
                    pushed = row.GetStackPushCount();
                }
                catch
                {
                    balanced = false;
                    break;
                }

                if (popped < 0 || popped > depth || pushed < 0)
                {
                    balanced = false;
                    break;
                }

                depth += pushed - popped;
            }

            if (!balanced || depth != branch.GetStackPopCount(body))
                continue;

            // Besides labels into these rows, any label anywhere in the body that is not an
            // instruction label also blocks the move.
            var header = prefix.Concat([branch]).ToArray();

            // Any label into the header rows (other than the latch's own jump to the entry) blocks the move.
            if (body.Instructions.Any(row => Labels(row).Any(label => label is not CilInstructionLabel instructionLabel
                    || header.Any(headerRow => ReferenceEquals(headerRow, instructionLabel.Instruction))
                    && (!ReferenceEquals(row, latch) || !ReferenceEquals(instructionLabel.Instruction, entry)))))
                continue;

            // Nops are left out when asking for the complement; if none is found, the loop is
            // skipped before anything is edited.
            if (!TerminalReturnGuardSpelling.TryComplement(body, prefix.Where(row => row.OpCode.Code is not CilCode.Nop).ToArray(), branch.OpCode.Code, out var swapped))
                continue;

            var bodyStart = body.Instructions[branchIndex + 1];

            for (var i = 0; i < header.Length; i++)
                body.Instructions.RemoveAt(entryIndex);

            // Example: entry: ldloc i; ldc 10; bge exit; body; br entry; exit: becomes br entry;
            // body; nop; entry: ldloc i; ldc 10; complement of bge to body; exit:.
            body.Instructions.Insert(entryIndex, new CilInstruction(CilOpCodes.Br, entry.CreateLabel()));

            var sourceAfter = Index(body, latch);
            // The latch stays in place as a nop, so labels still referring to that instruction
            // keep a target.
            latch.OpCode = CilOpCodes.Nop;
            latch.Operand = null;

            for (var i = 0; i < header.Length; i++)
                body.Instructions.Insert(sourceAfter + 1 + i, header[i]);

            branch.OpCode = swapped;
            branch.Operand = bodyStart.CreateLabel();

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Searches by reference and returns -1 when the instruction is not in the body.
    /// </summary>
    private static int Index(CilMethodBody body, CilInstruction instruction) => body.Instructions.Select((row, index) => ReferenceEquals(row, instruction) ? index : -1).FirstOrDefault(index => index >= 0, -1);

    private static IEnumerable<ICilLabel> Labels(CilInstruction row) => row.Operand is ICilLabel label ? [label] : row.Operand is IEnumerable<ICilLabel> labels ? labels : [];
}
