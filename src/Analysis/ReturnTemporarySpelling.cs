/*
 * Turns `stloc x; ldloc x; ret` triplets into `nop; nop; ret`, so the returned value goes from the
 * stack straight to ret. A local qualifies only if its type equals the method's return type and
 * every load and store of it belongs to such a triplet. Run checks the whole body first, then
 * gathers the sites of each candidate local before rewriting any of them.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
namespace Cpp2IL.Core.Analysis;
public static class ReturnTemporarySpelling
{
    public static void Run(CilMethodBody body)
    {
        // Void and other return types that PreservesStorage rejects end here, as do bodies with
        // exception handlers.
        if (body.ExceptionHandlers.Count != 0 || body.Owner?.Signature?.ReturnType is not { } returned
            || !PreservesStorage(returned))
            return;
        var instructions = body.Instructions;
        // Branch targets are later matched per instruction, so a label not bound to an instruction
        // would slip past that check.
        if (instructions.Any(i => i.Operand is ICilLabel label and not CilInstructionLabel
                                  || i.Operand is IEnumerable<ICilLabel> labels
                                      && labels.Any(l => l is not CilInstructionLabel)))
            return;
        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        var uses = new Dictionary<CilLocalVariable, List<int>>();
        foreach (var local in body.LocalVariables)
            if (SignatureComparer.Default.Equals(local.VariableType, returned))
                uses[local] = new List<int>();
        // Sites are recorded in instruction order, so a qualifying local alternates store, load,
        // store, load.
        for (var index = 0; index < instructions.Count; index++)
        {
            var instruction = instructions[index];
            if (!instruction.IsLdloc() && !instruction.IsStloc() && instruction.OpCode.Code != CilCode.Ldloca
                && instruction.OpCode.Code != CilCode.Ldloca_S)
                continue;
            // One local opcode with a foreign or non-local operand abandons the whole body, not
            // just that local.
            if (instruction.Operand is not CilLocalVariable local
                || !body.LocalVariables.Contains(local))
                return;
            if (uses.TryGetValue(local, out var sites))
                sites.Add(index);
        }
        foreach (var sites in uses.Values)
        {
            // With sites 3,4,10,11 the pairs are (3,4) and (10,11); a single pair or an odd count
            // is skipped.
            if (sites.Count < 4 || sites.Count % 2 != 0)
                continue;
            var preserved = true;
            for (var pair = 0; pair < sites.Count; pair += 2)
            {
                var store = sites[pair];
                var load = sites[pair + 1];
                if (!instructions[store].IsStloc() || !instructions[load].IsLdloc()
                    || load != store + 1 || load + 1 >= instructions.Count)
                {
                    preserved = false;
                    break;
                }
                // The ret must follow directly and neither instruction may be jumped to. The store
                // must not follow a Meta-flow instruction, which would be left in front of a nop.
                if (instructions[load + 1].OpCode.Code == CilCode.Ret
                    && !branchTargets.Contains(instructions[store])
                    && !branchTargets.Contains(instructions[load])
                    && (store == 0 || instructions[store - 1].OpCode.FlowControl != CilFlowControl.Meta))
                    continue;
                preserved = false;
                break;
            }
            if (!preserved)
                continue;
            // Blanking in place keeps every index and branch target valid.
            foreach (var site in sites)
            {
                instructions[site].OpCode = CilOpCodes.Nop;
                instructions[site].Operand = null;
            }
        }
    }
    /// <summary>
    /// Small integers, floats and value types never qualify.
    /// </summary>
    private static bool PreservesStorage(TypeSignature type) =>
        type is CorLibTypeSignature { ElementType: ElementType.I4 or ElementType.U4 or ElementType.I8
                or ElementType.U8 or ElementType.String or ElementType.Object }
            or SzArrayTypeSignature or ArrayTypeSignature
            || type is TypeDefOrRefSignature { IsValueType: false } or GenericInstanceTypeSignature
                { IsValueType: false };
}
