/*
 * Recognises 64-bit x86 PE code in which an instance method passes its hidden return-buffer
 * pointer as the destination of a block-copy helper, loads a field through the metadata argument
 * register, and then returns without branching again. The method-level entry screens the method
 * and caches a verdict per binary and address. The list-level entries choose which argument
 * registers hold the buffer and the metadata. All entries lead into one linear scan that follows
 * the buffer pointer through register-to-register moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using System.Collections.Concurrent;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils;

internal static class NativeTrailingReturnBuffer
{
    /// <summary>
    /// The table is keyed weakly by binary, so cached verdicts go away with the binary; the inner
    /// dictionary maps a method's address to its result and allows concurrent lookups.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Cache = new();

    internal static bool Matches(MethodAnalysisContext method)
    {
        // Only parameterless, non-void instance methods that return through a buffer in a 64-bit
        // PE qualify; empty bodies and bodies over 768 bytes are rejected before disassembly.
        if (method.IsStatic || method.Parameters.Count > 0 || method.IsVoid
            || (!X64CallingConventionResolver.IsReturningAnOversizedStructure(method)
                && !X64CallingConventionResolver.UsesGenericReturnBuffer(method))
            || method.AppContext.Binary is not PE { is32Bit: false }
            || method.AppContext.InstructionSet is not Core.InstructionSets.X86InstructionSet
            || method.UnderlyingPointer == 0 || method.RawBytes.Length is <= 0 or > 768)
            return false;

        return Cache.GetValue(method.AppContext.Binary, static _ => new ConcurrentDictionary<ulong, bool>())
            .GetOrAdd(method.UnderlyingPointer, _ => Matches(
                X86Utils.Disassemble(method.RawBytes.ToArray(), method.UnderlyingPointer, allowInlineData: false),
                target => NativeCallUtils.IsBlockCopyHelper(method, target)));
    }

    internal static bool Matches(InstructionList rows, Func<ulong, bool> isCopy)
        => Matches(rows, isCopy, Register.RDX, Register.R8, _ => false);

    /// <summary>
    /// Under the Microsoft x64 convention the first four integer arguments go in RCX, RDX, R8 and
    /// R9, so one declared parameter moves the buffer to R8 and the metadata to R9; two or more
    /// parameters always fail.
    /// </summary>
    internal static bool MatchesReference(InstructionList rows, int parameters, Func<ulong, bool> isCopy,
        Func<ulong, bool> isNonReturningTail)
        => parameters is 0 or 1
            && Matches(rows, isCopy, parameters == 0 ? Register.RDX : Register.R8,
                parameters == 0 ? Register.R8 : Register.R9, isNonReturningTail);

    private static bool Matches(InstructionList rows, Func<ulong, bool> isCopy, Register outputRegister,
        Register metadataRegister, Func<ulong, bool> isNonReturningTail)
    {
        // Bodies with more than 160 instructions are rejected outright.
        if (rows.Count == 0 || rows.Count > 160) return false;

        // Holds the addresses of direct calls that the caller deems non-returning and that are
        // immediately followed by int3; branches to them count as exits, not loops.
        var tails = rows.Zip(rows.Skip(1), (first, second) => (first, second))
            .Where(pair => pair.first.Code == Code.Call_rel32_64
                && pair.second.Mnemonic == Mnemonic.Int3 && isNonReturningTail(pair.first.IP))
            .Select(pair => pair.first.IP)
            .ToHashSet();

        // These are the registers currently known to hold the buffer pointer; copy becomes the
        // helper call's address once that call is found.
        var liveRegisters = new HashSet<Register> { outputRegister };
        var infoFactory = new InstructionInfoFactory();
        ulong copy = 0;
        var sawMetadata = false;
        var metadataValid = true;
        var branchTargets = new List<ulong>();

        foreach (var instruction in rows)
        {
            if (instruction.IsInvalid) return false;
            if (instruction.Mnemonic == Mnemonic.Ret)
                return copy is not 0 && sawMetadata && branchTargets.All(target => tails.Contains(target)
                    || target >= rows[0].IP && target <= copy && rows.Any(r => r.IP == target));

            // After the copy call only straight-line code may run until ret, and the check below
            // forbids any further write to RAX.
            if (copy is not 0 && instruction.FlowControl != FlowControl.Next) return false;
            if (instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (instruction.Op0Kind != OpKind.NearBranch64) return false;
                branchTargets.Add(instruction.NearBranchTarget);
            }
            else if (instruction.FlowControl is not FlowControl.Next and not FlowControl.Call) return false;

            var info = infoFactory.GetInfo(instruction);
            var registers = info.GetUsedRegisters().ToArray();
            if (copy is not 0
                && registers.Any(r => r.Register.GetFullRegister() == Register.RAX && r.Access is OpAccess.Write
                    or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)) return false;

            // A metadata load counts only if it comes before any call or write to the metadata
            // register and lies outside every branch span.
            if (metadataValid && !InsideBranchCycle(instruction.IP) && instruction is
                {
                    Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op1Kind: OpKind.Memory,
                    MemoryIndex: Register.None
                }
                && instruction.MemoryBase == metadataRegister && instruction.MemoryDisplacement64 != 0
                && instruction.MemorySize.GetSize() == 8)
                sawMetadata = true;

            if (instruction.FlowControl == FlowControl.Call)
            {
                if (instruction.Op0Kind != OpKind.NearBranch64) return false;
                // Example: mov rcx, rdx makes RCX live beside RDX, so RDX must be overwritten
                // before the helper call; otherwise the next check rejects it, since the buffer
                // may only be the first argument.
                if (liveRegisters.Contains(Register.RCX) && isCopy(instruction.NearBranchTarget))
                {
                    if (liveRegisters.Contains(Register.RDX) || liveRegisters.Contains(Register.R8)
                        || liveRegisters.Contains(Register.R9)) return false;
                    copy = instruction.IP;
                }
                // The call clobbers the volatile registers, so they no longer carry the buffer.
                liveRegisters.ExceptWith(new[] { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 });
                metadataValid = false;
            }
            else
            {
                // A 64-bit register copy of a live register is the only permitted read of the
                // buffer pointer; any other read fails the match.
                var movesRegisterState = instruction is
                {
                    Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register
                } && instruction.Op0Register.GetSize() == 8 && instruction.Op1Register.GetSize() == 8
                    && liveRegisters.Contains(instruction.Op1Register);
                if (movesRegisterState && InsideBranchCycle(instruction.IP)) return false;
                if (liveRegisters.Any(register => registers.Any(r => r.Register.GetFullRegister() == register
                    && r.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    && !movesRegisterState) return false;
                // Writes are applied before the copy's destination is re-added, so mov rcx, rdx
                // still leaves RCX live.
                foreach (var register in registers.Where(r => r.Access is OpAccess.Write or OpAccess.CondWrite
                    or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                {
                    liveRegisters.Remove(register.Register.GetFullRegister());
                    if (register.Register.GetFullRegister() == metadataRegister) metadataValid = false;
                }
                if (movesRegisterState)
                    liveRegisters.Add(instruction.Op0Register);
            }
        }

        return false;

        // Returns true when ip lies strictly between a direct branch and its target, ignoring
        // branches to non-returning tails, which marks instructions that may sit in a loop body.
        bool InsideBranchCycle(ulong ip) => rows.Any(branch => branch.FlowControl is FlowControl.UnconditionalBranch
            or FlowControl.ConditionalBranch && branch.Op0Kind == OpKind.NearBranch64
            && !tails.Contains(branch.NearBranchTarget)
            && ip > Math.Min(branch.IP, branch.NearBranchTarget) && ip < Math.Max(branch.IP, branch.NearBranchTarget));
    }
}
