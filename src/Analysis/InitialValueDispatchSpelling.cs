/*
 * Recognizes a body that tests a value-typed argument with a parameterless bool instance call,
 * then branches between two straight-line blocks that each return a call result. When the
 * branch-target block matches one of two forms, the branch is inverted so that block becomes the
 * fall-through path. Every check runs before the first mutation, so a false result leaves the body
 * unchanged.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class InitialValueDispatchSpelling
{
    internal static bool Run(CilMethodBody body)
    {
        // The rewrite relies on every path ending in ret, so only non-void bodies without handlers
        // or jmp qualify.
        if (body.Owner?.Signature?.ReturnType is not { ElementType: not ElementType.Void } result ||
            body.ExceptionHandlers.Count != 0 ||
            body.Instructions.Any(x => x.OpCode.Code == CilCode.Jmp))
            return false;

        // Because the body is rebuilt from rows, any nops are also gone from the rewritten body.
        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // The head must be three rows: ldarga of a parameter, a parameterless instance call
        // returning bool, then a conditional branch whose target starts the second block.
        if (rows.Length < 9 ||
            rows[0].OpCode.Code is not (CilCode.Ldarga or CilCode.Ldarga_S) ||
            rows[1].OpCode.Code != CilCode.Call || rows[1].Operand is not IMethodDescriptor { Signature: { HasThis: true, ParameterTypes.Count: 0 } enumerationSignature } enumeration ||
            enumerationSignature.ReturnType.ElementType != ElementType.Boolean ||
            (rows[2].OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brfalse_S) ||
             rows[2].Operand is not CilInstructionLabel { Instruction: { } target }))
            return false;

        var argument = rows[0].GetParameter(body.Owner.Parameters);
        var type = argument.ParameterType;
        if (!type.IsValueType ||
            !SignatureComparer.Default.Equals(type.ToTypeDefOrRef(), enumeration.DeclaringType))
            return false;

        var start = Array.FindIndex(rows, x => ReferenceEquals(x, target));
        // The second block must start at index six or later, right after a ret, and the body must
        // end in ret. Every other row must be a call or plain fall-through, so no other branches
        // exist.
        if (start < 6 || start >= rows.Length - 2 || rows[start - 1].OpCode.Code != CilCode.Ret ||
            rows[^1].OpCode.Code != CilCode.Ret ||
            rows.Where((x, i) => i != 2 && i != start - 1 && i != rows.Length - 1).Any(x => x.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next)))
            return false;
        // Each block's row before ret must be a call returning the method's result type.
        if (!Returns(rows[start - 2], result) || !Returns(rows[^2], result))
            return false;

        var suffix = rows[start..];
        // Direct form: brtrue on a one-argument generic type, where the target block reloads this
        // argument's address and calls a parameterless member of that type returning !!0 or the
        // type argument.
        var direct = rows[2].OpCode.Code is CilCode.Brtrue or CilCode.Brtrue_S &&
                     type is GenericInstanceTypeSignature { TypeArguments.Count: 1 } generic &&
                     suffix.Zip(suffix.Skip(1)).Any(p =>
                         p.Item1.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S && p.Item1.GetParameter(body.Owner.Parameters).Index == argument.Index &&
                         p.Item2.OpCode.Code == CilCode.Call && p.Item2.Operand is IMethodDescriptor
                         {
                             Signature: { HasThis: true, ParameterTypes.Count: 0 } calleeSignature
                         } callee &&
                         SignatureComparer.Default.Equals(callee.DeclaringType, type.ToTypeDefOrRef()) &&
                         (calleeSignature.ReturnType is GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: 0 } ||
                          SignatureComparer.Default.Equals(calleeSignature.ReturnType, generic.TypeArguments[0])));
        // Boxed form: brfalse on a non-generic type, and a first block of exactly ldarg of the
        // argument, a static one-parameter call taking that type, and ret. The target block must
        // start with a reference-typed ldarg and have callvirt before its ret.
        var boxed = rows[2].OpCode.Code is CilCode.Brfalse or CilCode.Brfalse_S &&
                    type is not GenericInstanceTypeSignature &&
                    start == 6 && rows[3].IsLdarg() && rows[3].GetParameter(body.Owner.Parameters).Index == argument.Index &&
                    rows[4].OpCode.Code == CilCode.Call && rows[4].Operand is IMethodDescriptor
                    {
                        Signature: { HasThis: false, ParameterTypes.Count: 1 } unboxMethod
                    } unbox && SignatureComparer.Default.Equals(unboxMethod.ParameterTypes[0], type) &&
                    suffix[0].IsLdarg() && !suffix[0].GetParameter(body.Owner.Parameters).ParameterType.IsValueType &&
                    suffix[^2].OpCode.Code == CilCode.Callvirt;
        if (!direct && !boxed)
            return false;

        // For example, brtrue to the target becomes brfalse to rows[3], so the old target block
        // now runs on fall-through. Both blocks end in ret, so neither runs into the other.
        rows[2].OpCode = direct ? CilOpCodes.Brfalse : CilOpCodes.Brtrue;
        rows[2].Operand = rows[3].CreateLabel();
        body.Instructions.Clear();
        // The new order is the head, then the former target block, then rows[3..start-1].
        foreach (var replacement in rows.Take(3).Concat(suffix).Concat(rows.Skip(3).Take(start - 3)))
            body.Instructions.Add(replacement);
        return true;
    }

    /// <summary>
    /// The callee's own generic context instantiates its return type before the comparison.
    /// </summary>
    private static bool Returns(CilInstruction row, TypeSignature result) => row.OpCode.Code is CilCode.Call or CilCode.Callvirt &&
        row.Operand is IMethodDescriptor { Signature: { } calleeSignature } callee &&
        SignatureComparer.Default.Equals(calleeSignature.ReturnType.InstantiateGenericTypes(GenericContext.FromMethod(callee)), result);
}
