/*
 * Recognises two x64 helper shapes in 64-bit PE binaries by disassembling code at an address and
 * matching each instruction against a fixed template. ReturnsClass matches a 15-instruction body
 * that returns its argument when a dword field is zero and otherwise ends by calling the
 * exception-raise key function. IsHelper follows short jump thunks, matches a 33-instruction body,
 * and then checks that its three direct callees are a field-address routine, the block-fill helper
 * and the block-copy helper. Results are cached per binary and address. Small predicates compare
 * mnemonics, operand kinds, registers, immediates and memory operands.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using static Iced.Intel.MemorySizeExtensions;
using static Iced.Intel.Mnemonic;
using static Iced.Intel.Register;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recognises small x64 native helpers in 64-bit PE binaries by matching their exact instruction shape.
/// </summary>
internal static class NativeNullableUnbox
{
    /// <summary>
    /// Keyed weakly by binary so the cache goes away with it; the concurrent dictionary lets
    /// analysis threads share verdicts, though GetOrAdd may run the factory more than once under a
    /// race.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Cache = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> ClassReturns = new();

    internal static bool ReturnsClass(MethodAnalysisContext method, ulong address)
    {
        return ClassReturns.GetOrCreateValue(method.AppContext.Binary).GetOrAdd(address, pointer =>
        {
            var app = method.AppContext;
            // Non-PE, 32-bit and known managed-method addresses are rejected, and that false is
            // cached like any other result.
            if (app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit || app.MethodsByAddress.ContainsKey(pointer))
                return false;

            if (!NativeBodyEquivalence.TryReadBody(app.Binary, pointer, out var body))
                return false;

            // When the raise function was not located its address is 0, and the predicate then
            // rejects every call target.
            var raise = app.GetOrCreateKeyFunctionAddresses().il2cpp_vm_exception_raise;
            return ReturnsClass(X86Utils.Disassemble(body, pointer), target => raise != 0 && target == raise);
        });
    }

    /// <summary>
    /// Template: save rbx and copy the argument into it, call, compare a dword at [rbx+disp] with
    /// 0, and on zero return rbx; otherwise jump to c[10], which must reload the same displacement,
    /// call, then call the raise target with edx cleared.
    /// </summary>
    internal static bool ReturnsClass(InstructionList c, Func<ulong, bool> raises) => Clean(c, 15)
        && R(c[0], Push, RBX) && I(c[1], Sub, RSP, 0x20) && R(c[2], Mov, RBX, RCX)
        && Call(c[3]) && c[4].Code == Iced.Intel.Code.Cmp_rm32_imm8 && c[4].Immediate8to32 == 0 && c[4].MemoryBase == RBX
        && c[4].MemoryIndex == Iced.Intel.Register.None && c[5].Mnemonic == Jne && c[5].Op0Kind == OpKind.NearBranch64
        && c[5].NearBranchTarget == c[10].IP && R(c[6], Mov, RAX, RBX) && I(c[7], Add, RSP, 0x20)
        && R(c[8], Pop, RBX) && c[9].Code == Iced.Intel.Code.Retnq
        && M(c[10], Mov, ECX, RBX, (long)c[4].MemoryDisplacement64, 4) && Call(c[11]) && R(c[12], Mov, RCX, RAX)
        && R(c[13], Xor, EDX, EDX) && Call(c[14]) && raises(c[14].NearBranchTarget);

    internal static bool IsHelper(MethodAnalysisContext method, ulong address) => Cache
        .GetOrCreateValue(method.AppContext.Binary)
        .GetOrAdd(address, static (pointer, method) =>
        {
            var app = method.AppContext;
            if (app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit || app.MethodsByAddress.ContainsKey(pointer))
                return false;

            return Match(
                pointer,
                entry =>
                {
                    // A null listing makes Match return false, so unmapped or non-file-backed code
                    // never matches.
                    if (!app.Binary.IsFileBackedData(entry, 128) || !app.Binary.TryMapVirtualAddressToRaw(entry, out var offset) || offset < 0)
                        return null;

                    // The 33-instruction body must decode within this fixed 128-byte window.
                    var bytes = new byte[128];
                    Array.Copy(app.Binary.GetRawBinaryArray(), offset, bytes, 0, bytes.Length);
                    return X86Utils.Disassemble(bytes, entry);
                },
                target => NativeCallUtils.IsBlockFillHelper(method, target),
                target => NativeCallUtils.IsBlockCopyHelper(method, target),
                app.MetadataVersion,
                false);
        }, method);

    internal static bool Match(
        ulong entry,
        Func<ulong, InstructionList?> read,
        Func<ulong, bool> fill,
        Func<ulong, bool> copy,
        float version,
        bool is32Bit)
    {
        // The class offsets depend on the metadata version; a version with no known offset cannot
        // match.
        if (is32Bit || Il2CppClassUsefulOffsets.GetFieldsOffset(version) is not { } fields ||
            Il2CppClassUsefulOffsets.GetInstanceSizeOffset(version) is not { } instanceSize)
            return false;

        InstructionList? outer = null;
        // Follows at most three rel32 jumps: a fourth jump leaves outer null and the check below
        // fails.
        for (var jump = 0; jump < 4; jump++)
        {
            outer = read(entry);
            if (outer is not { Count: > 0 } || !Clean(outer, 1))
                return false;
            if (outer[0].Code != Iced.Intel.Code.Jmp_rel32_64)
                break;
            entry = outer[0].NearBranchTarget;
            outer = null;
        }

        if (outer is not { } code || !Clean(code, 33))
            return false;
        var c = code;
        var header = Il2CppRuntimeLayout.ObjectHeaderSize(is32Bit);
        // Both branches share a prologue that calls the c[10] routine with the fields pointer plus
        // one FieldInfo and loads an instance size minus the header into r8d. If rsi is zero, the
        // code calls fill with edx 0 and stores sil, now 0, to [rdi]. Otherwise the jne lands on
        // c[25], which calls copy from rsi+header and stores 1.
        if (!M(c[0], Mov, RBX, RSP, 8, 8, true) ||
            !M(c[1], Mov, RSI, RSP, 16, 8, true) ||
            !R(c[2], Push, RDI) || !I(c[3], Sub, RSP, 32) ||
            !R(c[4], Mov, RBX, RDX) || !R(c[5], Mov, RSI, RCX) ||
            !M(c[6], Mov, RDX, RDX, fields, 8) || !R(c[7], Mov, RCX, R8) ||
            !I(c[8], Add, RDX, Il2CppRuntimeLayout.FieldInfoSize(is32Bit)) ||
            !R(c[9], Mov, RDI, R8) || !Call(c[10]) ||
            !M(c[11], Mov, RDX, RBX, 64, 8) ||
            !Il2CppClassUsefulOffsets.IsElementTypePtr(64, version) ||
            !R(c[12], Mov, RCX, RAX) || !M(c[13], Mov, R8D, RDX, instanceSize, 4) ||
            !I(c[14], Sub, R8D, header) || !R(c[15], Test, RSI, RSI) ||
            c[16].Mnemonic != Jne || c[16].Op0Kind != OpKind.NearBranch64 || c[16].NearBranchTarget != c[25].IP ||
            !R(c[17], Xor, EDX, EDX) || !Call(c[18]) ||
            !M(c[19], Mov, SIL, RDI, 0, 1, true) ||
            !Epilogue(c, 20) || c[25].Code != Iced.Intel.Code.Lea_r64_m || c[25].Op0Register != RDX ||
            !Memory(c[25], RSI, header) || !Call(c[26]) || c[27].Code != Iced.Intel.Code.Mov_rm8_imm8 ||
            c[27].Immediate8 != 1 || !Memory(c[27], RDI, 0) || !Epilogue(c, 28))
            return false;

        // Callees are read only after the shape has matched, so the delegates run just for real
        // candidates.
        return FieldAddress(read(c[10].NearBranchTarget), version) &&
               fill(c[18].NearBranchTarget) && copy(c[26].NearBranchTarget);
    }

    /// <summary>
    /// Restore offsets are the prologue's 8 and 16 plus the 40 bytes moved by push (8) and sub
    /// (32): 48 and 56.
    /// </summary>
    private static bool Epilogue(InstructionList c, int i) => M(c[i], Mov, RBX, RSP, 48, 8)
        && M(c[i + 1], Mov, RSI, RSP, 56, 8) && I(c[i + 2], Add, RSP, 32)
        && R(c[i + 3], Pop, RDI) && c[i + 4].Code == Iced.Intel.Code.Retnq;

    /// <summary>
    /// Returns rcx+[rdx+24] when the dword at [[rdx+16]+40] is non-negative, else that sum minus
    /// the 64-bit object header, because cmovge overwrites the lea result. It also requires that
    /// offset 40 is named byval_arg_flags for this version.
    /// </summary>
    private static bool FieldAddress(InstructionList? body, float version) => body is not null && Clean(body, 8) &&
        M(body[0], Mov, RAX, RDX, 16, 8) &&
        M(body[1], Movsxd, R8, RDX, 24, 4) && R(body[2], Add, R8, RCX) &&
        body[3] is { Code: Iced.Intel.Code.Cmp_rm32_imm8, Immediate8to32: 0 } &&
        Memory(body[3], RAX, 40) &&
        Il2CppClassUsefulOffsets.GetOffsetName(40, version) == "byval_arg_flags" &&
        body[4].Code == Iced.Intel.Code.Lea_r64_m && body[4].Op0Register == RCX &&
        Memory(body[4], R8, -Il2CppRuntimeLayout.ObjectHeaderSize(false)) && R(body[5], Cmovge, RCX, R8) &&
        R(body[6], Mov, RAX, RCX) && body[7].Code == Iced.Intel.Code.Retnq;

    /// <summary>
    /// Only the first count instructions are checked; they must be valid, carry no lock, rep, repne
    /// or segment prefix, and follow each other with no gaps.
    /// </summary>
    private static bool Clean(InstructionList c, int count)
    {
        if (c.Count < count) return false;
        for (var i = 0; i < count; i++)
        {
            ref readonly var instruction = ref c[i];
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.HasRepPrefix ||
                instruction.HasRepnePrefix || instruction.SegmentPrefix != Iced.Intel.Register.None ||
                i > 0 && c[i - 1].NextIP != instruction.IP) return false;
        }
        return true;
    }

    /// <summary>
    /// Passing no second register demands a one-operand instruction.
    /// </summary>
    private static bool R(in Instruction n, Iced.Intel.Mnemonic op, Iced.Intel.Register a, Iced.Intel.Register b = None)
        => n.Mnemonic == op && n.OpCount == (b == None ? 1 : 2) && n.Op0Kind == OpKind.Register && n.Op0Register == a &&
           (b == None || n.Op1Kind == OpKind.Register && n.Op1Register == b);

    /// <summary>
    /// Accepts any sign-extended immediate encoding, so sub rsp,32 matches whether it was encoded
    /// with an 8-bit or 32-bit immediate.
    /// </summary>
    private static bool I(in Instruction n, Iced.Intel.Mnemonic op, Iced.Intel.Register a, long value)
        => n.Mnemonic == op && n.OpCount == 2 && n.Op0Kind == OpKind.Register && n.Op0Register == a &&
           n.Op1Kind is OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64 && (long)n.GetImmediate(1) == value;

    /// <summary>
    /// The displacement is compared as ulong, so a negative offset matches its two's-complement
    /// form.
    /// </summary>
    private static bool Memory(in Instruction n, Iced.Intel.Register root, long offset)
        => n.MemoryBase == root && n.MemoryIndex == None && n.MemoryDisplacement64 == (ulong)offset;

    /// <summary>
    /// store swaps the operand order so memory is the destination; width is the memory operand size
    /// in bytes.
    /// </summary>
    private static bool M(in Instruction n, Iced.Intel.Mnemonic op, Iced.Intel.Register value, Iced.Intel.Register root, long offset, int width, bool store = false)
        => n.Mnemonic == op && n.OpCount == 2 && n.GetOpKind(store ? 0 : 1) == OpKind.Memory &&
           n.GetOpKind(store ? 1 : 0) == OpKind.Register && n.GetOpRegister(store ? 1 : 0) == value &&
           Memory(n, root, offset) && n.MemorySize.GetSize() == width;

    /// <summary>
    /// Only direct rel32 calls count, which is what makes NearBranchTarget the callee address.
    /// </summary>
    private static bool Call(in Instruction n) => n.Code == Iced.Intel.Code.Call_rel32_64;
}
