/*
 * Builds, for one 64-bit PE method, a predicate that decides through
 * NativeFrameLifetimeProof.Prove whether a store to an RSP-relative stack slot and a later reload
 * of it can be paired across an exceptional edge. Create checks the method's signature and its
 * unwind-owned byte range, and decodes that range once. The returned closure reuses that decode
 * for every query. A null result declines the whole method, while false rejects only one pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeExceptionalCaptureLifetimeProof
{
    internal static Func<Graphs.ExceptionalEdge,Instruction,Instruction,bool> Create(MethodAnalysisContext method)
    {
        // The unwind range must start at the method pointer, be non-empty, fit an int so the casts
        // below can't wrap, and lie inside the raw image: a 0x140-byte range at raw 0x400 needs
        // RawLength of at least 0x540.
        if (method.AppContext.Binary is not PE pe || pe.is32Bit || !OrdinarySignature(method)
            || !NativeUnwindFunctionOwnership.TryGetRange(pe, method.UnderlyingPointer, out ulong frameStart, out ulong frameEnd, false)
            || frameStart != method.UnderlyingPointer || frameEnd <= frameStart || frameEnd - frameStart > int.MaxValue
            || !pe.IsFileBackedData(frameStart, (int)(frameEnd - frameStart))
            || !pe.TryMapVirtualAddressToRaw(frameStart,out long rawFrame) || rawFrame is < 0 or > int.MaxValue
            || rawFrame + (long)(frameEnd - frameStart) > pe.RawLength
            || !NativeExceptionalEntryProof.TryRead(pe, frameStart, frameEnd, out HashSet<ulong> entries, out _)
            || !NativeExceptionalEntryProof.HasClosedDirectEntries(pe, frameStart, (int)(frameEnd - frameStart)))
            return null;

        ReadOnlySpan<byte> raw = pe.GetRawBinaryContent();
        byte[] bytes = raw.Slice((int)rawFrame, (int)(frameEnd - frameStart)).ToArray();
        Iced.Intel.InstructionList code = X86Utils.Disassemble(bytes, frameStart, false);
        // The linear decode must end exactly at frameEnd; otherwise the bytes don't tile the range
        // as whole instructions.
        if (code.Count == 0 || code[^1].NextIP != frameEnd)
            return null;

        Dictionary<ulong, Iced.Intel.Instruction> native = code.ToDictionary(n => n.IP);
        return (edge, store, read) =>
        {
            // Only a 64-bit spill mov [rsp+d], r64 paired with a reload mov r64, [rsp+d] of the
            // same d, with no index register, qualifies. Any other form, or an address outside the
            // decode, gives false.
            if (!native.TryGetValue(store.Address, out Iced.Intel.Instruction s) || !native.TryGetValue(read.Address,out Iced.Intel.Instruction ld)
                || s.Code != Iced.Intel.Code.Mov_rm64_r64 || ld.Code != Iced.Intel.Code.Mov_r64_rm64 || s.MemoryBase != Iced.Intel.Register.RSP
                || ld.MemoryBase != Iced.Intel.Register.RSP || s.MemoryIndex != Iced.Intel.Register.None || ld.MemoryIndex != Iced.Intel.Register.None
                || s.MemoryDisplacement64 != ld.MemoryDisplacement64)
                return false;
            // Holds every decoded instruction in the edge's half-open protected range, not only
            // calls. The last one's IP bounds the proof, and an empty range gives false.
            Iced.Intel.Instruction[] protectedCalls = code.Where(n => n.IP >= edge.ProtectedStart && n.IP < edge.ProtectedEnd).ToArray();
            return protectedCalls.Length != 0 && NativeFrameLifetimeProof.Prove(native, store.Address,
                store.Address, protectedCalls[^1].IP, (long)s.MemoryDisplacement64,8, entries,call =>
                {
                    if (call.Op0Kind != Iced.Intel.OpKind.NearBranch64
                        || !method.AppContext.MethodsByAddress.TryGetValue(call.NearBranchTarget,out List<MethodAnalysisContext> methods)
                        || methods.Count == 0)
                        return null;
                    // Arity comes only from the complete ordered ABI register list.
                    int? arity = null;
                    foreach (MethodAnalysisContext callee in methods)
                    {
                        // Several methods can share one address. All of them must be ordinary and
                        // have the same register-only arity, so callees taking rcx and rcx, rdx
                        // (arities 1 and 2) leave the call without a contract.
                        if (!OrdinarySignature(callee)
                            || !IntegerRegisterArguments(method.AppContext.InstructionSet.GetParameterOperandsFromMethod(callee),out int count)
                            || arity.HasValue && arity != count)
                            return null;
                        arity = count;
                    }
                    return arity.HasValue ? new NativeFrameLifetimeProof.CallContract(arity.Value, null, false) : null;
                },out _);
        };
    }

    /// <summary>
    /// [rcx, rdx] gives count 2 and true, while [rdx] or five operands give false. An empty list
    /// gives 0 and true, and count is set even when false is returned.
    /// </summary>
    internal static bool IntegerRegisterArguments(IReadOnlyList<object> operands, out int count)
    {
        count = operands.Count;
        string[] names = ["rcx", "rdx", "r8", "r9"];
        return count <= names.Length && operands.Select((value,index)=>value is Register r && r.Name == names[index]).All(valid=>valid);
    }

    private static bool OrdinarySignature(MethodAnalysisContext method)
        => method is not ConcreteGenericMethodAnalysisContext
            && method.GenericParameters.Count == 0
            && method.DeclaringType is { IsGenericInstance: false, GenericParameters.Count: 0 }
            && (method.IsStatic || !method.DeclaringType.IsValueType)
            && OrdinaryValue(method.ReturnType,true)
            && method.Parameters.All(p => OrdinaryValue(p.ParameterType,false));

    private static bool OrdinaryValue(TypeAnalysisContext type,bool returns)
        => OrdinaryValue(type.Type,returns);

    /// <summary>
    /// Accepts booleans, chars, 8- to 64-bit integers and reference kinds, with void allowed only
    /// as a return. Floating-point, value-type, generic-instance and native-int kinds give false.
    /// </summary>
    internal static bool OrdinaryValue(LibCpp2IL.BinaryStructures.Il2CppTypeEnum type,bool returns)
        => type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CHAR
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I1
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U1
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I2
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U2
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U4
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I8
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
            || returns && type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID;
}
