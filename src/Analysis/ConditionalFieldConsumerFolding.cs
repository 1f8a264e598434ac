/*
 * Rewrites a CIL pattern in which both arms of a conditional branch load a field of argument 0
 * into one local, after which a single join sequence pushes a target and that local for a store or
 * a one-argument instance call. The target load is hoisted ahead of the condition, so each arm
 * leaves its field value directly on the stack. Run rejects bodies with exception handlers or
 * unresolved labels, then calls FoldOne until it finds nothing. Each FoldOne call recomputes
 * offsets and rewrites at most one match by turning instructions into nops and inserting one load.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Folds a conditional choice between two fields that is stored into one local and consumed once,
/// by hoisting the consumer's target load ahead of the condition.
/// </summary>
internal static class ConditionalFieldConsumerFolding
{
    /// <summary>
    /// Returns true when at least one fold was applied; the caller's flag or any exception handler
    /// disables folding entirely.
    /// </summary>
    internal static bool Run(CilMethodBody body, bool guardsExceptions = false)
    {
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return false;

        // Every branch operand, whether a single label or a switch table, must be an instruction
        // label that points into this body, because FoldOne matches branch targets by offset; any
        // other label stops the whole pass.
        foreach (var instruction in body.Instructions)
            foreach (var label in instruction.Operand is ICilLabel single ? new[] { single } : instruction.Operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>())
                if (label is not CilInstructionLabel { Instruction: { } target } || !body.Instructions.Contains(target))
                    return false;

        var any = false;
        // Each fold inserts an instruction, so matching restarts from the beginning; a folded site
        // no longer matches because its stores became nops.
        while (FoldOne(body))
            any = true;

        return any;
    }

    private static bool FoldOne(CilMethodBody body)
    {
        var ins = body.Instructions;
        // Offsets are refreshed because the previous fold inserted an instruction; the dictionary
        // maps each offset back to its list index.
        ins.CalculateOffsets();
        var indexes = ins.Select((row, index) => (row.Offset, index)).ToDictionary(p => p.Offset, p => p.index);

        // branch starts at 1 so the condition at branch - 1 exists, and branch + 6 is the last row
        // of the true-arm pattern.
        for (var branch = 1; branch + 6 < ins.Count; branch++)
        {
            switch (ins[branch].OpCode.Code)
            {
                case CilCode.Brfalse_S:
                case CilCode.Brfalse:
                case CilCode.Brtrue_S:
                case CilCode.Brtrue:
                    // Expected shape: condition; brtrue or brfalse to F; ldarg.0; ldfld A; stloc
                    // v; J; ldloc v; consumer. At F, after an instruction that never falls through
                    // so F is reached only by jumps, comes ldarg.0; ldfld B; stloc v; br J.
                    if (ins[branch].Operand is not ICilLabel label ||
                        !indexes.TryGetValue(label.Offset, out var falseIndex) ||
                        falseIndex <= branch + 6 ||
                        falseIndex + 3 >= ins.Count ||
                        ins[falseIndex - 1].OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw) ||
                        ins[branch + 1].OpCode.Code != CilCode.Ldarg_0 ||
                        ins[falseIndex].OpCode.Code != CilCode.Ldarg_0 ||
                        ins[branch + 2] is not
                        {
                            OpCode.Code: CilCode.Ldfld,
                            Operand: IFieldDescriptor trueField
                        } ||
                        ins[falseIndex + 1] is not
                        {
                            OpCode.Code: CilCode.Ldfld,
                            Operand: IFieldDescriptor falseField
                        })
                        continue;

                    // J must be ldarg.0 or a local load, and both fields must have exactly the
                    // local's type. The consumer must be stfld or an instance call with one
                    // parameter, so it pops the target and then the value.
                    var value = Local(body, ins[branch + 3], store: true);
                    if (value == null || Local(body, ins[falseIndex + 2], store: true) != value ||
                        Local(body, ins[branch + 5], store: false) != value ||
                        ins[falseIndex + 3].OpCode.Code is not (CilCode.Br or CilCode.Br_S) ||
                        ins[falseIndex + 3].Operand is not ICilLabel join ||
                        join.Offset != ins[branch + 4].Offset ||
                        ins[branch + 4].OpCode.Code != CilCode.Ldarg_0 &&
                        Local(body, ins[branch + 4], store: false) == null ||
                        !SignatureComparer.Default.Equals(trueField.Signature?.FieldType, value.VariableType) ||
                        !SignatureComparer.Default.Equals(falseField.Signature?.FieldType, value.VariableType) ||
                        ins[branch + 6] is not (
                            { OpCode.Code: CilCode.Stfld } or
                            {
                                OpCode.Code: CilCode.Call or CilCode.Callvirt,
                                Operand: IMethodDescriptor { Signature: { HasThis: true, ParameterTypes.Count: 1 } }
                            }))
                        continue;

                    // A one-row condition must be a local load or a bool parameter. Otherwise a
                    // four-row ldarg.0, ldfld, ldnull, static bool call with two parameters is
                    // accepted, but only when J is ldarg.0 and no instruction writes an argument
                    // or takes its address, so the hoisted J still loads the same argument 0.
                    var start = branch - 1;
                    if (Local(body, ins[start], store: false) == null && !BooleanArgument(body, ins[start]))
                    {
                        if (ins[branch + 4].OpCode.Code != CilCode.Ldarg_0 || branch < 4 ||
                            ins.Any(r => r.OpCode.Code is CilCode.Ldarga_S or CilCode.Starg_S or CilCode.Ldarga or CilCode.Starg) ||
                            ins[branch - 4].OpCode.Code != CilCode.Ldarg_0 ||
                            ins[branch - 3].OpCode.Code != CilCode.Ldfld ||
                            ins[branch - 2].OpCode.Code != CilCode.Ldnull ||
                            ins[branch - 1] is not
                            {
                                OpCode.Code: CilCode.Call,
                                Operand: IMethodDescriptor
                                {
                                    Signature: { HasThis: false, ParameterTypes.Count: 2, ReturnType.ElementType: ElementType.Boolean }
                                }
                            })
                            continue;
                        start = branch - 4;
                    }

                    // v may be loaded only once, stored only by the two arms, and never have its
                    // address taken, so nopping its stores and its load affects no other reader.
                    if (ins.Count(r => Local(body, r, store: false) == value) != 1 ||
                        ins.Count(r => Local(body, r, store: true) == value) != 2 ||
                        ins.Any(r => r.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca && ReferenceEquals(r.Operand, value)))
                        continue;

                    // Owned rows run from the condition through the consumer, plus the four
                    // false-arm rows. Only the branch to F and the br to J may target them, since
                    // a jump landing at start would skip the inserted load and one landing inside
                    // would see a different stack.
                    var ownedRows = new HashSet<int>(Enumerable.Range(start, branch + 7 - start)
                        .Concat(Enumerable.Range(falseIndex, 4)).Select(n => ins[n].Offset));
                    var foreignTarget = false;
                    foreach (var row in ins)
                        foreach (var target in row.Operand is ICilLabel single ? new[] { single } : row.Operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>())
                            if (ownedRows.Contains(target.Offset) && (!ReferenceEquals(row, ins[branch]) || target.Offset != ins[falseIndex].Offset) &&
                                (!ReferenceEquals(row, ins[falseIndex + 3]) || target.Offset != join.Offset))
                                foreignTarget = true;
                    if (foreignTarget)
                        continue;
                    // The copy is taken before J is nopped; the original rows are mutated in place
                    // rather than removed, so the labels to F and to J still resolve.
                    var consumerLoad = new CilInstruction(ins[branch + 4].OpCode, ins[branch + 4].Operand);
                    foreach (var index in new[] { branch + 3, falseIndex + 2, branch + 4, branch + 5 })
                        (ins[index].OpCode, ins[index].Operand) = (CilOpCodes.Nop, null);
                    // Example: ldloc.1; brfalse F; ldarg.0; ldfld A; stloc v; ldarg.0; ldloc v;
                    // stfld C becomes ldarg.0; ldloc.1; brfalse F; ldarg.0; ldfld A; nop; nop;
                    // nop; stfld C.
                    ins.Insert(start, consumerLoad);
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts only a load of a bool parameter of an instance method. ldarg.1 to ldarg.3 map to
    /// Parameters[0] to [2] because argument 0 is this, and ldarg.0 falls to the default case.
    /// </summary>
    private static bool BooleanArgument(CilMethodBody body, CilInstruction row)
    {
        var method = body.Owner;
        if (method is not { Signature: { HasThis: true } })
            return false;
        Parameter? parameter;
        switch (row.OpCode.Code)
        {
            case CilCode.Ldarg or CilCode.Ldarg_S:
                if (row.Operand is not Parameter argument || !method.Parameters.Contains(argument))
                    return false;
                parameter = argument;
                break;
            case CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3:
                var index = row.OpCode.Code switch
                {
                    CilCode.Ldarg_1 => 0,
                    CilCode.Ldarg_2 => 1,
                    _ => 2
                };
                if (index < 0 || index >= method.Parameters.Count)
                    return false;
                parameter = method.Parameters[index];
                break;
            default:
                return false;
        }

        return parameter.ParameterType.ElementType == ElementType.Boolean;
    }

    /// <summary>
    /// Returns the local read (store false) or written (store true) by row, or null. The short
    /// forms rely on ldloc.0 to ldloc.3 and stloc.0 to stloc.3 having consecutive codes, so stloc.2
    /// gives index 2 and LocalVariables[2] if there are at least three locals; any other opcode
    /// falls outside 0 to 3.
    /// </summary>
    private static CilLocalVariable? Local(CilMethodBody body, CilInstruction row, bool store)
    {
        var code = row.OpCode.Code;
        if (store ? code is CilCode.Stloc or CilCode.Stloc_S : code is CilCode.Ldloc or CilCode.Ldloc_S)
            return row.Operand as CilLocalVariable;

        var baseCode = store ? CilCode.Stloc_0 : CilCode.Ldloc_0;
        var index = code - baseCode;
        return index is >= 0 and <= 3 && index < body.LocalVariables.Count ? body.LocalVariables[index] : null;
    }
}
