/*
 * Classifies a recovered native call by the CIL call form it can take: non-virtual instance calls
 * on reference classes, virtual calls whose dispatch was recovered, and calls on this that native
 * code makes as a direct branch to a base class implementation. The direct-ancestor test first
 * decodes the caller's native bytes at the call address to find the branch target. It then checks
 * the methods registered at that target and the caller's base type chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static class NativeCallReferenceForm
{
    internal static bool IsNonVirtualLiteralCall(MethodAnalysisContext target, object? receiver)
        => receiver is string && IsNonVirtualReferenceMember(target);

    internal static bool IsNonVirtualReferenceMember(MethodAnalysisContext target)
        => !target.IsStatic && !target.IsVirtual && target.Name != ".ctor"
            && target.DeclaringType is { IsValueType: false, IsInterface: false };

    internal static bool HasNonvirtualReferenceContract(
        MethodAnalysisContext target,
        ISIL.Instruction call)
        => !call.NativeGenericVirtualDispatch && IsNonVirtualReferenceMember(target);

    /// <summary>
    /// Unlike the non-virtual test, interface owners are allowed here, while final virtual members
    /// are excluded.
    /// </summary>
    internal static bool IsRecoveredVirtualCall(MethodAnalysisContext target, bool recoveredDispatch)
        => !target.IsStatic
            && target.IsVirtual && !target.IsFinal
            && target.Name != ".ctor"
            && target.DeclaringType is { IsValueType: false }
            && recoveredDispatch;

    internal static bool IsDirectAncestorCall(
        MethodAnalysisContext target,
        ISIL.Instruction call,
        MethodAnalysisContext caller,
        bool receiverIsThis)
    {
        // Only 64-bit x86 callers pass, matching the 64-bit mode DirectTarget decodes in, and a
        // call address before the caller's start would underflow the unsigned offset computed
        // next.
        if (call.Address == 0
            || !receiverIsThis
            || !target.IsVirtual
            || target.IsStatic
            || caller.IsStatic
            || caller.UnderlyingPointer == 0
            || call.Address < caller.UnderlyingPointer
            || caller.AppContext.InstructionSet is not X86InstructionSet
            || caller.AppContext.Binary.is32Bit)
            return false;

        var relativeOffset = call.Address - caller.UnderlyingPointer;
        var nativeBytes = caller.RawBytes;
        if (relativeOffset >= (ulong)nativeBytes.Length)
            return false;

        // At most 15 bytes are sliced, the longest x86 instruction; for a 100-byte body and offset
        // 95 the slice holds 5 bytes.
        var bytes = nativeBytes.Slice((int)relativeOffset,
            Math.Min(15, nativeBytes.Length - (int)relativeOffset));
        var directTarget = DirectTarget(bytes.ToArray(), call.Address);
        return directTarget != 0
            && caller.AppContext.MethodsByAddress.TryGetValue(directTarget, out var registered)
            && IsDirectAncestorCall(target, caller, receiverIsThis, registered);
    }

    internal static ulong DirectTarget(byte[] bytes, ulong address)
    {
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes));
        // Setting IP to the call's address lets Iced resolve the relative branch into an absolute
        // target; any other mnemonic, an invalid decode, or a register or memory operand yields 0.
        decoder.IP = address;
        var instruction = decoder.Decode();
        return instruction is { IsInvalid: false, Mnemonic: Mnemonic.Call or Mnemonic.Jmp, Op0Kind: OpKind.NearBranch32 or OpKind.NearBranch64 }
            ? instruction.NearBranchTarget : 0;
    }

    internal static bool IsDirectAncestorCall(
        MethodAnalysisContext target,
        MethodAnalysisContext caller,
        bool receiverIsThis,
        IReadOnlyList<MethodAnalysisContext> registered)
    {
        // The target must be among the methods registered at the branch address, compared by
        // reference. Both methods and both declaring types must be non-generic, the types must be
        // distinct reference classes, and constructors are rejected.
        if (!receiverIsThis || caller.IsStatic || target.IsStatic || !target.IsVirtual
            || target.Name == ".ctor" || target is ConcreteGenericMethodAnalysisContext
            || caller is ConcreteGenericMethodAnalysisContext
            || target.GenericParameters.Count != 0 || caller.GenericParameters.Count != 0
            || target.DeclaringType is not { IsValueType: false, IsInterface: false } targetType
            || caller.DeclaringType is not { IsValueType: false, IsInterface: false } callingType
            || targetType.GenericParameters.Count != 0 || callingType.GenericParameters.Count != 0
            || ReferenceEquals(targetType, callingType)
            || !registered.Any(method => ReferenceEquals(method, target)))
            return false;

        var visited = new HashSet<TypeAnalysisContext>();
        // The visited set stops the walk if the base chain loops; meeting a generic parent before
        // the target's type rejects the call, so true means the target's type is a strict
        // non-generic ancestor of the caller's.
        for (var parent = callingType.BaseType;
             parent != null && visited.Add(parent);
             parent = parent.BaseType)
        {
            if (parent is GenericInstanceTypeAnalysisContext || parent.GenericParameters.Count != 0)
                return false;
            if (ReferenceEquals(parent, targetType))
                return true;
        }

        return false;
    }
}
