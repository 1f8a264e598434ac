/*
 * Decides whether a native function in a 64-bit PE binary is one exact 42-instruction x64 stub,
 * and caches the answer per binary and address. The first Matches looks up or computes that
 * answer; Read filters on bitness, file format, instruction set and two NativeCallUtils checks,
 * then reads and disassembles the function's bytes. It passes the result to the instruction-level
 * Matches, together with three structure offsets chosen for the metadata version.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils;

internal static class NativeInterfaceFloatInvoker
{
    /// <summary>
    /// Keyed weakly on the binary, so the entries go away with it; the inner dictionary maps a
    /// function address to its result, false included.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Cache = [];

    /// <summary>
    /// The first lookup of a binary and address runs Read; later calls reuse the stored result,
    /// including a false one.
    /// </summary>
    internal static bool Matches(Model.Contexts.ApplicationAnalysisContext app, ulong address)
    {
        return Cache.GetValue(app.Binary, _ => [])
            .GetOrAdd(address, _ => Read(app, address));
    }

    private static bool Read(Model.Contexts.ApplicationAnalysisContext app, ulong address)
    {
        // Any failed precondition yields false, which the caller then caches.
        if (app.Binary.is32Bit
            || app.Binary is not PE
            || app.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet
            || !NativeCallUtils.IsDispatchInvoker(app, address)
            || !NativeCallUtils.ReadsSlotArgument(app, address))
        {
            return false;
        }

        // The offsets are taken for the 64-bit layout; if the metadata version gives no value for
        // any of them, the pattern cannot be built.
        if (Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(app.MetadataVersion, is32Bit: false) is not { } count
            || Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(app.MetadataVersion, is32Bit: false) is not { } offsets
            || Il2CppClassUsefulOffsets.GetVtableOffset(app.MetadataVersion, is32Bit: false) is not { } vtable)
        {
            return false;
        }

        var bytes = new byte[192];

        var read = 0;

        // Copies bytes one at a time and stops at 192 or at the first address that does not map
        // into the file, so code near the end of a section gives a shorter buffer.
        while (read < bytes.Length
            && app.Binary.TryMapVirtualAddressToRaw(address + (ulong)read, out var raw)
            && raw >= 0
            && raw < app.Binary.RawLength)
        {
            bytes[read++] = app.Binary.GetByteAtRawAddress((ulong)raw);
        }

        if (read == 0)
        {
            return false;
        }

        // Fewer decoded instructions than 42 then fail the count check in Matches.
        Array.Resize(ref bytes, read);

        return Matches(X86Utils.Disassemble(bytes, address), count, offsets, vtable);
    }

    internal static bool Matches(Iced.Intel.InstructionList code, long count, long offsets, long vtable)
    {
        if (code.Count < 42)
        {
            return false;
        }

        // Each instruction must have no lock, rep, repne or segment prefix and must start exactly
        // where the previous one ends.
        for (int i = 0; i < 42; i++)
        {
            if (code[i].HasLockPrefix
                || code[i].HasRepPrefix
                || code[i].HasRepnePrefix
                || code[i].SegmentPrefix != Register.None
                || (i > 0 && code[i - 1].NextIP != code[i].IP))
            {
                return false;
            }
        }

        // Steps 0–7 save registers and set up RBX = [R8]. Steps 8–18 loop a 16-bit counter over
        // 16-byte entries, comparing RDX with each one, and jump to 32 on a hit. A miss calls code
        // outside the stub (19–21). A hit computes RAX = RBX + vtable + (entry value + CX) * 16;
        // for example, 3 and 2 give vtable + 80. Both paths reach 22, which loads two pointers
        // from RAX. It then reads the fifth-argument slot, [RSP+80] after the 40-byte adjustment,
        // into XMM2 and jumps to R8.
        return Mov(0, Mnemonic.Mov, Register.RBX, Register.RSP, 8, 8, store: true)
            && Mov(1, Mnemonic.Mov, Register.RSI, Register.RSP, 16, 8, store: true)
            && Reg(2, Mnemonic.Push, Register.RDI)
            && Imm(3, Mnemonic.Sub, Register.RSP, 32)
            && Mov(4, Mnemonic.Mov, Register.RBX, Register.R8, 0, 8)
            && Reg(5, Mnemonic.Xor, Register.R10D, Register.R10D)
            && Reg(6, Mnemonic.Mov, Register.ESI, Register.R9D)
            && Reg(7, Mnemonic.Mov, Register.RDI, Register.R8)
            && Mov(8, Mnemonic.Movzx, Register.R11D, Register.RBX, count, 2)
            && Reg(9, Mnemonic.Cmp, Register.R10W, Register.R11W)
            && Jump(10, Mnemonic.Jae, 19)
            && Mov(11, Mnemonic.Mov, Register.R9, Register.RBX, offsets, 8)
            && Reg(12, Mnemonic.Movzx, Register.EAX, Register.R10W)
            && Reg(13, Mnemonic.Add, Register.RAX, Register.RAX)
            && Mov(14, Mnemonic.Cmp, Register.RDX, Register.R9, 0, 8, store: true, index: Register.RAX, scale: 8)
            && Jump(15, Mnemonic.Je, 32)
            && Reg(16, Mnemonic.Inc, Register.R10W)
            && Reg(17, Mnemonic.Cmp, Register.R10W, Register.R11W)
            && Jump(18, Mnemonic.Jb, 12)
            && Reg(19, Mnemonic.Movzx, Register.R8D, Register.CX)
            && Reg(20, Mnemonic.Mov, Register.RCX, Register.RDI)
            && code[21].Mnemonic == Mnemonic.Call
            && code[21].Op0Kind == OpKind.NearBranch64
            && (code[21].NearBranchTarget < code[0].IP
                || code[21].NearBranchTarget >= code[41].NextIP)
            && Mov(22, Mnemonic.Mov, Register.R8, Register.RAX, 0, 8)
            && Reg(23, Mnemonic.Mov, Register.EDX, Register.ESI)
            && Mov(24, Mnemonic.Mov, Register.R9, Register.RAX, 8, 8)
            && Reg(25, Mnemonic.Mov, Register.RCX, Register.RDI)
            && Mov(26, Mnemonic.Movss, Register.XMM2, Register.RSP, 80, 4)
            && Mov(27, Mnemonic.Mov, Register.RBX, Register.RSP, 48, 8)
            && Mov(28, Mnemonic.Mov, Register.RSI, Register.RSP, 56, 8)
            && Imm(29, Mnemonic.Add, Register.RSP, 32)
            && Reg(30, Mnemonic.Pop, Register.RDI)
            && Reg(31, Mnemonic.Jmp, Register.R8)
            && Reg(32, Mnemonic.Movzx, Register.EDX, Register.R10W)
            && Reg(33, Mnemonic.Add, Register.RDX, Register.RDX)
            && Reg(34, Mnemonic.Movzx, Register.ECX, Register.CX)
            && Mov(35, Mnemonic.Mov, Register.EAX, Register.R9, 8, 4, index: Register.RDX, scale: 8)
            && Reg(36, Mnemonic.Add, Register.EAX, Register.ECX)
            && code[37].Mnemonic == Mnemonic.Cdqe
            && Imm(38, Mnemonic.Shl, Register.RAX, 4)
            && Imm(39, Mnemonic.Add, Register.RAX, (ulong)vtable)
            && Reg(40, Mnemonic.Add, Register.RAX, Register.RBX)
            && Jump(41, Mnemonic.Jmp, 22);

        // Without b, the instruction must have exactly one operand; with b, it must have two
        // register operands.
        bool Reg(int n, Mnemonic op, Register a, Register b = Register.None)
        {
            return code[n].Mnemonic == op
                && code[n].Op0Kind == OpKind.Register
                && code[n].Op0Register == a
                && (b == Register.None
                     ? code[n].OpCount == 1
                     : code[n].OpCount == 2
                        && code[n].Op1Kind == OpKind.Register
                        && code[n].Op1Register == b);
        }

        // Accepts all four immediate encodings, because GetImmediate returns the value extended to
        // 64 bits; for example, sub rsp,32 matches in its 8-bit and 32-bit forms.
        bool Imm(int n, Mnemonic op, Register a, ulong value)
        {
            return code[n].Mnemonic == op
                && code[n].OpCount == 2
                && code[n].Op0Kind == OpKind.Register
                && code[n].Op0Register == a
                && code[n].Op1Kind is OpKind.Immediate8
                    or OpKind.Immediate32
                    or OpKind.Immediate8to64
                    or OpKind.Immediate32to64
                && code[n].GetImmediate(1) == value;
        }

        // Checks for one memory operand [owner + index*scale + offset] of width bytes paired with
        // the register value.
        bool Mov(
            int n,
            Mnemonic op,
            Register value,
            Register owner,
            long offset,
            int width,
            bool store = false,
            Register index = Register.None,
            int scale = 1)
        {
            var instruction = code[n];
            // With store set, the memory operand comes first, as in mov [rsp+8], rbx; otherwise it
            // comes second, as in mov rbx, [r8].
            var memory = store ? 0 : 1;
            var reg = 1 - memory;

            return instruction.Mnemonic == op
                && instruction.OpCount == 2
                && instruction.GetOpKind(memory) == OpKind.Memory
                && instruction.GetOpKind(reg) == OpKind.Register
                && instruction.GetOpRegister(reg) == value
                && instruction.MemoryBase == owner
                && instruction.MemoryIndex == index
                && instruction.MemoryIndexScale == scale
                && instruction.MemoryDisplacement64 == (ulong)offset
                && instruction.MemorySize.GetSize() == width;
        }

        // The target is an instruction index, so the branch must land on the start of that decoded
        // instruction.
        bool Jump(int n, Mnemonic op, int target)
        {
            return code[n].Mnemonic == op
                && code[n].Op0Kind == OpKind.NearBranch64
                && code[n].NearBranchTarget == code[target].IP;
        }
    }
}
