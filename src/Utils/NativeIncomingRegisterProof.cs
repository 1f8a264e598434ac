/*
 * Decides whether the target of a direct x64 call overwrites one of the four register arguments
 * before reading it. It does this by disassembling caller and callee and scanning the callee's
 * straight-line prefix. The outer TryProve maps the index to a register, checks the platform and
 * reads both bodies; the inner one does the instruction-level proof. The out reason names the
 * stage that rejected the call, or is empty on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Proves that the target of a direct native x64 call overwrites an incoming argument register
/// within a short linear prefix before anything reads it.
/// </summary>
internal static class NativeIncomingRegisterProof
{
    internal static bool TryProve(MethodAnalysisContext caller, ulong callAddress, ulong target, int argument, string? physicalRegister, out string reason)
    {
        reason = "native-argument-register";
        var register = argument switch
        {
            0 => Register.RCX,
            1 => Register.RDX,
            2 => Register.R8,
            3 => Register.R9,
            _ => Register.None,
        };
        // The supplied register name must equal the mapped one in lowercase, so argument 1 needs
        // "rdx"; indices outside 0 to 3 fail here.
        if (register == Register.None || physicalRegister != register.ToString().ToLowerInvariant())
            return false;

        reason = "native-extent";
        var binary = caller.AppContext.Binary;
        if (caller.AppContext.InstructionSet is not X86InstructionSet || binary.is32Bit || binary is not LibCpp2IL.PE.PE
            || !NativeBodyEquivalence.TryReadBody(binary, caller.UnderlyingPointer, out var callerBody)
            || !NativeBodyEquivalence.TryReadBody(binary, target, out var calleeBody))
            return false;

        return TryProve(
            X86Utils.Disassemble(callerBody, caller.UnderlyingPointer).ToArray(),
            X86Utils.Disassemble(calleeBody, target).ToArray(),
            callAddress,
            target,
            register,
            out reason);
    }

    internal static bool TryProve(
        IReadOnlyList<Instruction> caller,
        IReadOnlyList<Instruction> callee,
        ulong callAddress,
        ulong target,
        Register register,
        out string reason)
    {
        reason = "native-call-target";
        var callSites = caller.Where(i => i.IP == callAddress).ToArray();
        // Exactly one instruction may sit at the call address, and it must be a rel32 call
        // straight to target, so the scanned body is the one actually entered.
        if (callSites.Length != 1 || callSites[0].Code != Code.Call_rel32_64 || callSites[0].NearBranchTarget != target)
            return false;

        reason = "native-argument-register";
        if (register is not (Register.RCX or Register.RDX or Register.R8 or Register.R9))
            return false;

        reason = "native-entry";
        if (callee.Count == 0 || callee[0].IP != target)
            return false;
        var factory = new InstructionInfoFactory();
        var expectedIp = target;
        // At most 64 instructions are scanned. Each must follow the previous without a gap and
        // fall through, so the prefix is one linear path with no branch, call or return.
        foreach (var instruction in callee.Take(64))
        {
            reason = "native-prefix-control-flow";
            if (instruction.IP != expectedIp || instruction.Code == Code.INVALID || instruction.FlowControl != FlowControl.Next)
                return false;
            expectedIp = instruction.NextIP;

            reason = "native-prefix-operation";
            if (instruction.Mnemonic is not (Mnemonic.Add or Mnemonic.And or Mnemonic.Cmp or Mnemonic.Lea or Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx or Mnemonic.Nop or Mnemonic.Or or Mnemonic.Push or Mnemonic.Sub or Mnemonic.Test or Mnemonic.Xor))
                return false;

            var info = factory.GetInfo(instruction);
            reason = "native-input-read";
            // Reads are tested on the full register before the write test. A read of a
            // sub-register such as CL counts, and so does an instruction that both reads and
            // writes, such as add ecx, 1.
            if (info.GetUsedRegisters().Any(r => r.Register.GetFullRegister() == register && r.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadCondWrite or OpAccess.ReadWrite))
                return false;

            // Only 32- or 64-bit writes count, because on x64 a 32-bit write clears the upper half
            // while 8- or 16-bit writes keep old bits. So mov ecx, 5 kills RCX but mov cl, 5 does
            // not.
            if (instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetFullRegister() == register && instruction.Op0Register.GetSize() is 4 or 8 && info.Op0Access == OpAccess.Write)
            {
                reason = "";
                return true;
            }
        }
        // Reached when the callee's instructions run out, or 64 pass, without a kill.
        reason = "native-input-not-killed";
        return false;
    }
}
