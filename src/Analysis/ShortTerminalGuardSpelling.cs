/*
 * Moves a short return block that a forward conditional branch jumps over code to reach, placing
 * it right after the branch and inverting the branch so it jumps to the code it used to skip. Run
 * checks the whole body first, then walks a snapshot of the instructions and rewrites one branch
 * at a time. Indexes are looked up again from the live list on every pass because earlier rewrites
 * shift positions. ReturnLoad decides which single load may form the moved block, and Index does
 * the position lookups.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Shortens managed terminal guards. When a conditional branch jumps to a block that only loads the return value
/// and returns, that block is moved inline directly after the branch, and the branch is inverted to target the
/// original fall-through path.
/// </summary>
internal static class ShortTerminalGuardSpelling
{
    /// <summary>Applies the terminal-shape normalization; returns whether the body changed.</summary>
    internal static bool Run(CilMethodBody body)
    {
        var method = body.Owner;
        var signature = method?.Signature;
        // Bodies with exception handlers, prefix opcodes or jmp are left unchanged, so moving
        // instructions cannot break protected regions or a prefix's link to the next instruction.
        if (signature == null || body.ExceptionHandlers.Count != 0 || body.Instructions.Any(row => row.OpCode.OpCodeType == CilOpCodeType.Prefix ||
                                                                                                   row.OpCode.Code == CilCode.Jmp))
            return false;
        var value = signature.ReturnType.ElementType == ElementType.Boolean;
        // True when some branch jumps backward (its target sits before it), that is, the body has
        // a loop.
        var executable = body.Instructions.Any(row => row.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch &&
                                                      row.Operand is CilInstructionLabel { Instruction: { } } label &&
                                                      Index(body, label.Instruction) >= 0 && Index(body, label.Instruction) < Index(body, row));
        var live = body.Instructions.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
        // Boolean methods are rewritten only when they have a backward branch and at least two
        // adjacent ldc.i4 0 / ret pairs, ignoring nops.
        if (value && (!executable || live.Zip(live.Skip(1), (first, second) => (first, second))
                                      .Count(pair => pair.first.IsLdcI4() && pair.first.GetLdcI4Constant() == 0 &&
                                                     pair.second.OpCode.Code == CilCode.Ret) < 2))
            return false;
        var changed = false;
        // The loop uses a copy of the list because the list itself is edited inside it.
        var instructions = body.Instructions.ToArray();
        for (var index = 0; index < instructions.Length; index++)
        {
            var branch = instructions[index];
            if (branch.OpCode.FlowControl != CilFlowControl.ConditionalBranch || branch.Operand is not CilInstructionLabel { Instruction: { } target })
                continue;
            var first = Index(body, branch);
            var post = Index(body, target);
            // The branch must have an instruction before it, which produces its condition, and
            // must jump forward over at least one instruction.
            if (first < 1 || post <= first + 1)
                continue;
            // The target must not be reachable by falling through, so only the branch enters it.
            var before = body.Instructions[post - 1].OpCode.FlowControl;
            if (before is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                continue;
            // Skips call and plain-flow instructions to find the ret that ends the target block.
            var after = post;
            while (after < body.Instructions.Count && body.Instructions[after].OpCode.FlowControl is CilFlowControl.Call or
                       CilFlowControl.Next)
                after++;
            if (after >= body.Instructions.Count || body.Instructions[after].OpCode.Code != CilCode.Ret)
                continue;
            var arm = body.Instructions.Skip(post).Take(after - post + 1).ToArray();
            var rows = arm.Where(row => row.OpCode.Code != CilCode.Nop).ToArray();
            // The block must be exactly a return load plus ret (ldc.i4 0 for Boolean methods), and
            // the skipped code must hold more than two non-nop instructions. For example, brtrue
            // L; a; b; c; br X; L: ldc.i4.0; ret becomes brfalse M; ldc.i4.0; ret; M: a; b; c; br
            // X.
            if (rows.Length != 2 || !ReturnLoad(body, rows[0]) ||
                (value && (!rows[0].IsLdcI4() || rows[0].GetLdcI4Constant() != 0)) ||
                body.Instructions.Skip(first + 1).Take(post - first - 1)
                    .Count(row => row.OpCode.Code != CilCode.Nop) <= rows.Length)
                continue;
            var branches = body.Instructions.SelectMany(row => TerminalArmSpelling.Labels(row)
                .Select(label => (row, label))).ToArray();
            // Gives up if any label is not an instruction label, or if anything other than this
            // branch's own target label points into the block.
            if (branches.Any(pair => pair.label is not CilInstructionLabel) ||
                branches.Any(pair => pair.label is CilInstructionLabel local &&
                                     arm.Any(row => row == local.Instruction) &&
                                     (pair.row != branch || local.Instruction != target)))
                continue;
            // Needs the instructions that feed the branch's condition and an opcode that tests the
            // opposite result.
            if (!TerminalArmSpelling.Condition(body, first, branch.GetStackPopCount(body), out var condition) ||
                !TerminalReturnGuardSpelling.TryComplement(body, condition, branch.OpCode.Code, out var opposite))
                continue;
            var fall = body.Instructions[first + 1];
            // The block lies after the branch, so removing it leaves the branch's index unchanged
            // before the insert.
            for (var row = 0; row < arm.Length; row++)
                body.Instructions.RemoveAt(post);
            for (var row = 0; row < arm.Length; row++)
                body.Instructions.Insert(first + 1 + row, arm[row]);
            branch.OpCode = opposite;
            branch.Operand = fall.CreateLabel();
            changed = true;
        }
        return changed;
    }

    /// <summary>Whether a row is a complete direct load of the method's current return value.</summary>
    private static bool ReturnLoad(CilMethodBody body, CilInstruction row)
    {
        var type = body.Owner!.Signature!.ReturnType;
        // An integer constant is accepted when the return kind is I4, ldnull when the return type
        // is a listed reference kind, and ldsfld when the field's type equals the return type.
        return row.IsLdcI4()
            ? TerminalReturnGuardSpelling.Kind(body, type) == ElementType.I4
            : row.OpCode.Code == CilCode.Ldnull && (type.IsValueType == false && type.ElementType is
                  ElementType.Class or ElementType.Object or ElementType.String or ElementType.Array or ElementType.SzArray or
                  ElementType.GenericInst) ||
              row.OpCode.Code == CilCode.Ldsfld && row.Operand is IFieldDescriptor { Signature: { } signature } &&
              SignatureComparer.Default.Equals(type, signature.FieldType);
    }

    /// <summary>The current index of a row in the body, or -1 when it is not present.</summary>
    private static int Index(CilMethodBody body, CilInstruction row)
    {
        // A linear search by reference, so each call costs time proportional to the body's length.
        for (var index = 0; index < body.Instructions.Count; index++)
            if (body.Instructions[index] == row)
                return index;
        return -1;
    }
}
