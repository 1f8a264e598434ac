using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class FrameworkInliningRecovery
{
    /// <summary>
    /// Recognises a public reader which only passes its receiver and arguments to one instance method of its own type
    /// returning a 32-bit integer, masks the result with a constant and compares it with another constant:
    /// <c>ldarg.0; [ldarg ...]; callvirt target; ldc.i4 low; and; ldc.i4 high; compare; ret</c>. A test against zero
    /// negated twice (<c>ldc.i4.0; ceq; ldc.i4.0; ceq</c>) reads as <c>cgt.un</c>, as at the call sites.
    /// </summary>
    private static bool TryMaskedReader(MethodDefinition method, out IMethodDescriptor target, out int low, out int high, out CilCode code)
    {
        target = null!;
        low = high = 0;
        code = CilCode.Nop;

        if (!method.IsPublic || method.IsStatic || method.IsConstructor || method.GenericParameters.Count != 0
            || method.ImplAttributes != 0 || method.DeclaringType is not { IsValueType: false } type
            || method.Signature is not { HasThis: true, IncludeSentinel: false, SentinelParameterTypes.Count: 0 } signature
            || signature.ReturnType.ElementType != ElementType.Boolean
            || method.CilMethodBody is not { ExceptionHandlers.Count: 0, LocalVariables.Count: 0 } body)
            return false;
        //Every enclosing type must be public and non-generic.
        for (var t = type; t is not null; t = t.DeclaringType)
        {
            if (t.GenericParameters.Count != 0 || (t.DeclaringType is null ? !t.IsPublic : !t.IsNestedPublic))
                return false;
        }

        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var arguments = signature.ParameterTypes.Count + 1;
        if (rows.Length != arguments + 6 && rows.Length != arguments + 8)
            return false;
        for (var i = 0; i < arguments; i++)
        {
            if (!LoadsArgument(rows[i], method, i))
                return false;
        }

        var call = rows[arguments];
        if (call.OpCode.Code != CilCode.Callvirt || call.Operand is not MethodDefinition callee
            || callee.IsStatic || callee.GenericParameters.Count != 0 || callee.Signature is not { } calleeSignature
            || !IsInt32(calleeSignature.ReturnType) || callee.DeclaringType is null
            || !SignatureComparer.Default.Equals(callee.DeclaringType, type)
            || calleeSignature.ParameterTypes.Count != signature.ParameterTypes.Count
            || calleeSignature.ParameterTypes.Where((p, i) => !SignatureComparer.Default.Equals(p, signature.ParameterTypes[i])).Any())
            return false;

        if (!rows[arguments + 1].IsLdcI4() || rows[arguments + 2].OpCode.Code != CilCode.And || !rows[arguments + 3].IsLdcI4()
            || rows[^1].OpCode.Code != CilCode.Ret)
            return false;
        var compare = rows[arguments + 4].OpCode.Code;
        var value = rows[arguments + 3].GetLdcI4Constant();
        if (rows.Length == arguments + 8)
        {
            //Only the double negation of a test against zero reads as an unsigned greater-than.
            if (compare != CilCode.Ceq || value != 0 || !rows[arguments + 5].IsLdcI4() || rows[arguments + 5].GetLdcI4Constant() != 0
                || rows[arguments + 6].OpCode.Code != CilCode.Ceq)
                return false;
            compare = CilCode.Cgt_Un;
        }
        else if (compare is not (CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un))
            return false;

        target = callee;
        low = rows[arguments + 1].GetLdcI4Constant();
        high = value;
        code = compare;
        return true;
    }
}
