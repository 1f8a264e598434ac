/*
 * Recognises a seven-instruction body that returns null when an argument is null and otherwise
 * returns the result of a parameterless instance call on that same argument, in either branch
 * polarity. The caller-supplied table, built by NewContractTable, must map that exact callvirt
 * instruction to the same method descriptor. When it does, the callvirt becomes a call. The
 * receiver, the callee's return type and the body's return type must all be reference types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// The CIL null test already tells the assignment expression which original nonvirtual
/// reference member was invoked on the copied receiver. Use that fact to remove one false
/// metadata receiver edge in exactly that opaque temporary shape; never retarget a recovered
/// virtual call or an ordinary data/static call marker.
/// </summary>
internal static class NullConditionalCallReference
{
    /// <summary>
    /// Compares and hashes instructions by object identity, so the table finds only the exact
    /// instruction object that was registered.
    /// </summary>
    sealed class IdentityComparer : IEqualityComparer<CilInstruction>
    {
        public bool Equals(CilInstruction? left, CilInstruction? right) => ReferenceEquals(left, right);
        public int GetHashCode(CilInstruction row) => RuntimeHelpers.GetHashCode(row);
    }

    internal static Dictionary<CilInstruction, IMethodDescriptor> NewContractTable()
        => new(new IdentityComparer());

    internal static void Run(
        CilMethodBody body,
        IReadOnlyDictionary<CilInstruction, IMethodDescriptor>? nonvirtualCalls = null)
    {
        var instructions = body.Instructions;
        if (body.ExceptionHandlers.Count != 0 || instructions.Count != 7
            || body.Owner == null
            || instructions[1].OpCode.Code is not (CilCode.Brfalse_S or CilCode.Brtrue_S
                or CilCode.Brfalse or CilCode.Brtrue))
            return;

        // With brfalse the layout is ldarg, brfalse, ldarg, callvirt, ret, ldnull, ret and the
        // label points at index 5; with brtrue it is ldarg, brtrue, ldnull, ret, ldarg, callvirt,
        // ret and the label points at index 4.
        var reversed = instructions[1].OpCode.Code is CilCode.Brtrue_S or CilCode.Brtrue;
        var nonNullOffset = reversed ? 4 : 2;
        var nullOffset = reversed ? 2 : 5;
        var callOffset = nonNullOffset + 1;

        if (!instructions[0].IsLdarg() || !instructions[nonNullOffset].IsLdarg())
            return;
        var receiver = instructions[0].GetParameter(body.Owner.Parameters);
        var copiedReceiver = instructions[nonNullOffset].GetParameter(body.Owner.Parameters);
        // Both loads must name the same parameter, and the branch must jump to the null path for
        // brfalse or to the non-null path for brtrue.
        if (receiver is null || !ReferenceEquals(receiver, copiedReceiver)
            || instructions[1].Operand is not CilInstructionLabel label
            || label.Instruction == null
            || !ReferenceEquals(label.Instruction,
                instructions[reversed ? nonNullOffset : nullOffset]))
            return;

        // Beyond the fixed ldnull/ret and callvirt/ret pairs, the table entry for this callvirt
        // must be the very descriptor object in its operand, compared by reference rather than by
        // signature.
        if (instructions[nullOffset].OpCode.Code != CilCode.Ldnull
            || instructions[nullOffset + 1].OpCode.Code != CilCode.Ret
            || instructions[callOffset].OpCode.Code != CilCode.Callvirt
            || instructions[callOffset + 1].OpCode.Code != CilCode.Ret
            || instructions[callOffset].Operand is not IMethodDescriptor { Signature: { } metadataSignature } methodReference
            || !metadataSignature.HasThis
            || metadataSignature.ParameterTypes is not { Count: 0 }
            || nonvirtualCalls == null
            || !nonvirtualCalls.TryGetValue(instructions[callOffset], out var nativeReference)
            || !ReferenceEquals(methodReference, nativeReference))
            return;

        // Only recovered reference owners retain this semantic contract.
        if (!IsReference(receiver?.ParameterType)
            || !IsReference(methodReference.Signature!.ReturnType)
            || !IsReference(body.Owner.Signature?.ReturnType))
            return;

        // On this path the argument is already known non-null, so dropping callvirt's null check
        // keeps behaviour, while call binds to the named method without virtual dispatch.
        instructions[callOffset].OpCode = CilOpCodes.Call;
    }

    static bool IsReference(TypeSignature? type)
        => type is CorLibTypeSignature { ElementType: ElementType.Object or ElementType.String }
               or TypeDefOrRefSignature { IsValueType: false } or GenericInstanceTypeSignature
                  {
                      IsValueType: false
                  } or ArrayTypeSignature or SzArrayTypeSignature;
}
