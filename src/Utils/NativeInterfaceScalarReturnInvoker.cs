/*
 * Decides whether the code at an address in a 64-bit PE x86 binary is exactly one fixed
 * 38-instruction sequence, and caches the answer for each binary and address. Read first checks
 * the binary, the instruction set and the metadata offsets, then reads up to 192 bytes and
 * disassembles them. The instruction-level Matches then checks each instruction in turn with its
 * local helpers, and the metadata offsets become the displacements and immediates it expects.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils
{
    /// <summary>
    /// Recognises the 64-bit PE interface-dispatch invoker. It scans the receiver class's interface
    /// offsets for the requested interface and falls back to a resolver call on a miss. It then loads
    /// the method pointer and method from the vtable entry and tail-jumps to that method pointer.
    /// </summary>
    internal static class NativeInterfaceScalarReturnInvoker
    {
        /// <summary>
        /// The binary is held weakly, so an entry's per-address results can be collected along with
        /// the binary; each address maps to its final yes/no answer.
        /// </summary>
        private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Cache = new();

        internal static bool Matches(ApplicationAnalysisContext app, ulong address)
        {
            // On a concurrent first call for the same address the factory may run more than once,
            // but only one result is stored and reused afterwards.
            return Cache.GetValue(app.Binary, _ => new()).GetOrAdd(address, _ => Read(app, address));
        }

        private static bool Read(ApplicationAnalysisContext app, ulong address)
        {
            // Any failed gate returns false, and that false is cached like a real mismatch; the
            // three offsets depend on the metadata version and are null when that version has
            // none.
            if (app.Binary.is32Bit
                || app.Binary is not LibCpp2IL.PE.PE
                || app.InstructionSet is not InstructionSets.X86InstructionSet
                || !NativeCallUtils.IsDispatchInvoker(app, address)
                || !NativeCallUtils.ReadsSlotArgument(app, address)
                || Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(app.MetadataVersion, false) is not { } count
                || Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(app.MetadataVersion, false) is not { } offsets
                || Il2CppClassUsefulOffsets.GetVtableOffset(app.MetadataVersion, false) is not { } vtable)
                return false;

            // 192 bytes covers the prologue, interface-offset scan, resolver call, epilogue and tail
            // jump. Read raw until the first unmapped address.
            var bytes = new List<byte>(192);
            for (var i = 0; i < 192; i++)
            {
                // A short read is not rejected here: fewer bytes decode to fewer instructions, and
                // the count check of 38 in Matches then fails.
                if (!app.Binary.TryMapVirtualAddressToRaw(address + (ulong)i, out var raw)
                    || raw < 0
                    || raw >= app.Binary.RawLength)
                    break;
                bytes.Add(app.Binary.GetByteAtRawAddress((ulong)raw));
            }

            // An address whose first byte is unmapped reads nothing and is rejected without
            // disassembling.
            return bytes.Count > 0
                && Matches(X86Utils.Disassemble(bytes.ToArray(), address, false), count, offsets, vtable);
        }

        internal static bool Matches(InstructionList code, long count, long offsets, long vtable)
        {
            // Instructions after index 37 are ignored, so trailing code past the pattern does not
            // affect the result.
            if (code.Count < 38)
                return false;

            // Every one of the first 38 instructions must have no lock, rep, repne or segment
            // prefix, and each must start exactly where the previous one ends.
            for (var i = 0; i < 38; i++)
                if (code[i].HasLockPrefix || code[i].HasRepPrefix || code[i].HasRepnePrefix || code[i].SegmentPrefix != Register.None
                    || i > 0 && code[i - 1].NextIP != code[i].IP)
                    return false;

            // Branch targets are instruction indices, not addresses: jae at 8 goes to 0x12 (18,
            // the resolver call), je at 14 goes to 0x1c (28, the hit path), jb at 17 loops back to
            // 0x0b (11), and the jmp at 37 rejoins at 0x15 (21). The call at 20 must land outside
            // the checked range.
            return L(0, Mnemonic.Mov, Register.RBX, Register.RSP, 0x8, 8, true)
                && R(1, Mnemonic.Push, Register.RDI)
                && S(2, Mnemonic.Sub, Register.RSP, 0x20)
                && L(3, Mnemonic.Mov, Register.RBX, Register.R8, 0, 8)
                && R(4, Mnemonic.Xor, Register.R9D, Register.R9D)
                && R(5, Mnemonic.Mov, Register.RDI, Register.R8)
                && L(6, Mnemonic.Movzx, Register.R10D, Register.RBX, count, 2)
                && R(7, Mnemonic.Cmp, Register.R9W, Register.R10W)
                && K(8, Mnemonic.Jae, 0x12)
                && L(9, Mnemonic.Mov, Register.R11, Register.RBX, offsets, 8)
                && code[10].Mnemonic == Mnemonic.Nop
                && R(11, Mnemonic.Movzx, Register.EAX, Register.R9W)
                && R(12, Mnemonic.Add, Register.RAX, Register.RAX)
                && L(13, Mnemonic.Cmp, Register.RDX, Register.R11, 0, 8, true, Register.RAX, 8)
                && K(14, Mnemonic.Je, 0x1c)
                && R(15, Mnemonic.Inc, Register.R9W)
                && R(16, Mnemonic.Cmp, Register.R9W, Register.R10W)
                && K(17, Mnemonic.Jb, 0x0b)
                && R(18, Mnemonic.Movzx, Register.R8D, Register.CX)
                && R(19, Mnemonic.Mov, Register.RCX, Register.RDI)
                && code[20].Mnemonic == Mnemonic.Call && code[20].Op0Kind == OpKind.NearBranch64
                && (code[20].NearBranchTarget < code[0].IP || code[20].NearBranchTarget >= code[37].NextIP)
                && L(21, Mnemonic.Mov, Register.R8, Register.RAX, 0, 8)
                && R(22, Mnemonic.Mov, Register.RCX, Register.RDI)
                && L(23, Mnemonic.Mov, Register.RDX, Register.RAX, 8, 8)
                && L(24, Mnemonic.Mov, Register.RBX, Register.RSP, 0x30, 8)
                && S(25, Mnemonic.Add, Register.RSP, 0x20)
                && R(26, Mnemonic.Pop, Register.RDI)
                && R(27, Mnemonic.Jmp, Register.R8)
                && R(28, Mnemonic.Movzx, Register.EDX, Register.R9W)
                && R(29, Mnemonic.Add, Register.RDX, Register.RDX)
                && R(30, Mnemonic.Movzx, Register.ECX, Register.CX)
                && L(31, Mnemonic.Mov, Register.EAX, Register.R11, 8, 4, false, Register.RDX, 8)
                && R(32, Mnemonic.Add, Register.EAX, Register.ECX)
                && code[33].Mnemonic == Mnemonic.Cdqe
                && S(34, Mnemonic.Shl, Register.RAX, 4)
                && S(35, Mnemonic.Add, Register.RAX, (ulong)vtable)
                && R(36, Mnemonic.Add, Register.RAX, Register.RBX)
                && K(37, Mnemonic.Jmp, 0x15);

            // Matches a register-only instruction: exactly one operand when b is None, otherwise
            // exactly two operands that are both registers, in the order given.
            bool R(
                int n,
                Mnemonic op,
                Register a,
                [Optional, DefaultParameterValue(Register.None)] Register b)
            {
                if (code[n].Mnemonic != op)
                    return false;
                var i = code[n];
                if (i.OpCount != (b == Register.None ? 1 : 2) || i.Op0Kind != OpKind.Register || i.Op0Register != a)
                    return false;
                return b == Register.None || i.Op1Kind == OpKind.Register && i.Op1Register == b;
            }

            // Matches a register destination with an immediate source in any of three encodings;
            // GetImmediate returns the value widened to 64 bits, so for example the vtable offset
            // is compared after being cast to ulong.
            bool S(int n, Mnemonic op, Register a, ulong value)
                => code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].Op0Kind == OpKind.Register && code[n].Op0Register == a
                   && (code[n].Op1Kind is OpKind.Immediate8 or OpKind.Immediate8to64 or OpKind.Immediate32to64)
                   && code[n].GetImmediate(1) == value;

            // Matches one register operand and one memory operand; store puts the memory operand
            // first, so L(13, …, true, RAX, 8) means cmp qword [r11+rax*8], rdx. The displacement
            // is compared as signed, and width is the memory access size in bytes.
            bool L(
                int n,
                Mnemonic op,
                Register reg,
                Register root,
                long displacement,
                int width,
                [Optional, DefaultParameterValue(false)] bool store,
                [Optional, DefaultParameterValue(Register.None)] Register index,
                [Optional, DefaultParameterValue(1)] int scale)
            {
                var i = code[n];
                return i.Mnemonic == op
                    && i.OpCount == 2
                    && i.GetOpKind(store ? 0 : 1) == OpKind.Memory
                    && i.GetOpKind(store ? 1 : 0) == OpKind.Register
                    && i.GetOpRegister(store ? 1 : 0) == reg
                    && i.MemoryBase == root
                    && i.MemoryIndex == index
                    && i.MemoryIndexScale == scale
                    && (long)i.MemoryDisplacement64 == displacement
                    && i.MemorySize.GetSize() == width;
            }

            // The target index must be below 38 so that code[target] exists, and the branch must
            // land exactly on that instruction's start.
            bool K(int n, Mnemonic op, int target)
                => code[n].Mnemonic == op && code[n].Op0Kind == OpKind.NearBranch64
                   && code[n].NearBranchTarget == code[target].IP;
        }
    }
}
