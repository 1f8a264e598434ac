/*
 * Merges runs of back-to-back bare ret instructions into one, in every method body of the given
 * modules, and points branches and switch entries that targeted a removed ret at the ret that
 * stays. The per-body overload returns how many rets it removed; the module overload discards that
 * count.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Utils.AsmResolver
{
    internal static class AdjacentReturnCoalescing
    {
        internal static void Run(IEnumerable<ModuleDefinition> modules)
        {
            foreach (var module in modules)
            {
                foreach (var type in module.GetAllTypes())
                {
                    foreach (var method in type.Methods)
                    {
                        if (method.CilMethodBody is { } body)
                            Run(body);
                    }
                }
            }
        }

        internal static int Run(CilMethodBody body)
        {
            // Bodies with exception handlers are left untouched, because only branch and switch
            // operands get retargeted below.
            if (body.ExceptionHandlers.Count != 0)
                return 0;

            // Every branch and switch target must be a label with a resolved instruction;
            // otherwise nothing changes, since the retarget loop only recognises those and could
            // miss a reference to a removed ret.
            foreach (var instruction in body.Instructions)
            {
                if (instruction.OpCode.OperandType is CilOperandType.ShortInlineBrTarget or CilOperandType.InlineBrTarget && (instruction.Operand is not CilInstructionLabel { Instruction: not null }))
                    return 0;

                if (instruction.OpCode.OperandType == CilOperandType.InlineSwitch
                    && (instruction.Operand is not IList<ICilLabel> targets
                        || targets.Any(t => t is not CilInstructionLabel { Instruction: not null })))
                    return 0;
            }

            var count = 0;

            // Walks backward, so removing index i never shifts the indices still to visit. With
            // rets at 0, 1 and 2, the ret at 2 folds into 1, then 1 folds into 0, and branches to
            // any of them end up at 0.
            for (var i = body.Instructions.Count - 1; i > 0; i--)
            {
                var remove = body.Instructions[i];
                var keep = body.Instructions[i - 1];

                if (remove.OpCode.Code != CilCode.Ret || keep.OpCode.Code != CilCode.Ret || remove.Operand != null || keep.Operand != null)
                    continue;

                // Retargeting happens before the removal, so no label is left pointing at a
                // deleted instruction; switch target lists are rebuilt as new arrays.
                foreach (var instruction in body.Instructions)
                    if (instruction.Operand is CilInstructionLabel { Instruction: { } target } && ReferenceEquals(target, remove))
                        instruction.Operand = new CilInstructionLabel(keep);
                    else if (instruction.Operand is IList<ICilLabel> switchTargets)
                        instruction.Operand = switchTargets.Select(t => t is CilInstructionLabel { Instruction: { } target } && ReferenceEquals(target, remove) ? new CilInstructionLabel(keep) : t).ToArray();

                body.Instructions.RemoveAt(i);
                count++;
            }

            return count;
        }
    }
}
