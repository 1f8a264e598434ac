/*
 * Scans a CIL body for a trailing isinst, stloc, ldloc, brtrue test whose target is the last three
 * instructions (ldloc of the same local, ldfld or parameterless callvirt, ret). It then rebuilds
 * the instruction list so that tail directly follows the branch, now brfalse, and the fallback arm
 * comes last. Run does the matching and rewriting, and IsEnum decides whether an integer constant
 * arm fits an enum return type.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Reorders a method's trailing type test so that a successful cast, which returns a field or
/// parameterless instance member of the cast value, is laid out directly after the conditional
/// branch. The fallback arm, which returns a constant or throws a new exception, is moved to the end.
/// </summary>
internal static class TypeTestReturnSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        var returnType = body.Owner?.Signature?.ReturnType;
        // Bodies with exception handlers, prefixed instructions or jmp are left as they are and
        // Run returns false.
        if (returnType == null || body.ExceptionHandlers.Count != 0
            || body.Instructions.Any(r => r.OpCode.OpCodeType == CilOpCodeType.Prefix || r.OpCode.Code == CilCode.Jmp))
            return false;

        // Indices below count only non-nop instructions, and a successful rewrite rebuilds the
        // body from these rows, so its nops are dropped.
        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // Starting at 3 keeps rows[at - 3] in range. Since at is at most Length - 6, the arm
        // before the three-instruction tail has at least two instructions.
        for (var at = 3; at < rows.Length - 5; at++)
        {
            if (rows[at].OpCode.Code != CilCode.Brtrue_S && rows[at].OpCode.Code != CilCode.Brtrue
                || rows[at].Operand is not CilInstructionLabel zero || zero.Instruction == null)
                continue;

            var entry = zero.Instruction;
            if (rows[at - 3].OpCode.Code != CilCode.Isinst || rows[at - 3].Operand is not ITypeDefOrRef type
                || !rows[at - 2].IsStloc() || !rows[at - 1].IsLdloc())
                continue;

            var local = rows[at - 2].GetLocalVariable(body.LocalVariables);
            // Both local accesses must use one local whose declared type equals the isinst type.
            if (local != rows[at - 1].GetLocalVariable(body.LocalVariables)
                || !SignatureComparer.Default.Equals(local.VariableType.ToTypeDefOrRef(), type))
                continue;

            var zeroEdge = Array.FindIndex(rows, r => ReferenceEquals(r, entry));
            // With 10 rows the branch target must be index 7, the ldloc starting the tail.
            if (zeroEdge != rows.Length - 3 || !rows[zeroEdge].IsLdloc()
                || local != rows[zeroEdge].GetLocalVariable(body.LocalVariables)
                || rows[^1].OpCode.Code != CilCode.Ret)
                continue;

            // Takes the type produced by the second-last instruction, or null when it is neither
            // shape.
            var returnValue = rows[^2].Operand switch
            {
                IFieldDescriptor { Signature: { } field } when rows[^2].OpCode.Code == CilCode.Ldfld => field.FieldType,
                IMethodDescriptor { Signature: { HasThis: true, ParameterTypes.Count: 0 } method } when rows[^2].OpCode.Code == CilCode.Callvirt => method.ReturnType,
                _ => null as TypeSignature,
            };
            if (!SignatureComparer.Default.Equals(returnValue, returnType))
                continue;

            // For at = 3 and zeroEdge = 7 the arm is rows 4 through 6.
            var arm = rows.Skip(at + 1).Take(zeroEdge - at - 1).ToArray();
            var guardedArm = arm.Length == 2 && arm[1].OpCode.Code == CilCode.Ret
                && ((arm[0].IsLdcI4() && IsEnum(body, returnType)
                     && TerminalReturnGuardSpelling.Kind(body, returnType) != ElementType.I4)
                    || (arm[0].OpCode.Code == CilCode.Ldnull && !returnType.IsValueType));
            // Otherwise the arm must end in newobj then throw, with only call or fall-through
            // instructions before them.
            var singleValueArm = arm[^1].OpCode.Code == CilCode.Throw && arm[^2].OpCode.Code == CilCode.Newobj
                                 && arm.Take(arm.Length - 1).All(r => r.OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next);
            if (!guardedArm && !singleValueArm)
                continue;

            var branches = rows.SelectMany(r => TerminalArmSpelling.Labels(r).Select(l => (owner: r, target: l))).ToArray();
            // Rejects targets that are not instruction labels, targets outside rows such as
            // removed nops, and any jump into the moved region other than the matched branch
            // itself.
            if (branches.Any(p => p.target is not CilInstructionLabel)
                || branches.Any(p => p.target is CilInstructionLabel l
                                     && !rows.Any(r => ReferenceEquals(r, l.Instruction)))
                || branches.Any(p => p.target is CilInstructionLabel l && rows.Skip(at + 1).Any(r => ReferenceEquals(r, l.Instruction))
                                     && !(ReferenceEquals(p.owner, rows[at]) && ReferenceEquals(l.Instruction, entry))))
                continue;

            // The tail now falls through after the branch, so the inverted branch jumps to the arm
            // at the end.
            rows[at].OpCode = CilOpCodes.Brfalse;
            rows[at].Operand = arm[0].CreateLabel();
            body.Instructions.Clear();
            foreach (var r in rows.Take(at + 1).Concat(rows.Skip(zeroEdge)).Concat(arm))
                body.Instructions.Add(r);
            return true;
        }
        return false;
    }

    private static bool IsEnum(CilMethodBody body, TypeSignature type)
    {
        // References are resolved through the module's runtime context; an unresolved type counts
        // as not an enum.
        var reference = type.ToTypeDefOrRef();
        var definition = reference as TypeDefinition;
        if (definition == null && reference != null)
            reference.Resolve(body.Owner!.DeclaringModule!.RuntimeContext, out definition);
        return definition?.IsEnum == true;
    }
}
