/*
 * Recognizes two fixed x64 instruction shapes and returns the addresses needed to follow a
 * constructor. Match accepts a 13-instruction thunk that saves RCX, lazily loads a method value
 * into RDX and tail-jumps to the target. MatchFactory accepts a 22-instruction routine that lazily
 * loads a class value, calls an allocator, lazily loads a method value, calls the constructor on
 * the new object and returns that object. Both use Guard for the lazy-load sequence and Copy for
 * register moves, and the caller's predicates decide which call targets count as initializer or
 * allocator.
 */
using System;
using System.Collections.Generic;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Localizes the exact typed-construct contract in native trampolines that instantiate an IL2CPP managed
/// base constructor at an entirely different virtual address. We do not classify or follow callers.
/// </summary>
internal static class NativeBaseConstructorThunk
{
    /// <summary>
    /// MethodInfo is the RIP-relative slot address loaded into RDX, not the value stored there;
    /// Target is where the constructor call or jump goes.
    /// </summary>
    internal readonly record struct Contract(ulong MethodInfo, ulong Target);
    /// <summary>
    /// ClassInfo is the slot address whose value is loaded into RCX as the allocator's argument.
    /// </summary>
    internal readonly record struct Factory(ulong ClassInfo, Contract Constructor);

    internal static Factory? MatchFactory(
        IReadOnlyList<Iced.Intel.Instruction> body,
        Func<ulong, bool> metadataInitializer,
        Func<ulong, bool> allocator)
    {
        // An exact count rejects any extra or missing instruction, and it also keeps every fixed
        // index below in range.
        if (body.Count is not 22)
            return null;

        // The pushed register holds the new object across both calls, so only registers the callee
        // must preserve under the Windows x64 convention are accepted, and index 20 must pop the
        // same one.
        var result = body[0].Op0Register;
        if (body[0].Code is not Iced.Intel.Code.Push_r64 || result is not (
                Iced.Intel.Register.RBX or Iced.Intel.Register.RSI or Iced.Intel.Register.RDI
                or Iced.Intel.Register.R12 or Iced.Intel.Register.R13 or Iced.Intel.Register.R14
                or Iced.Intel.Register.R15))
            return null;

        // This sub reserves the 32-byte shadow space for the calls, and the add at index 19 must
        // undo exactly the same amount.
        if (body[1].Code is not Iced.Intel.Code.Sub_rm64_imm8
            || body[1].Op0Register is not Iced.Intel.Register.RSP
            || body[1].Immediate8 is not 0x20)
            return null;

        if (!Guard(body[2], body[3], body[4], body[5], body[6], body[7], Iced.Intel.Register.RCX,
                metadataInitializer))
            return null;
        if (body[8].Code is not Iced.Intel.Code.Call_rel32_64 || !allocator(body[8].NearBranchTarget))
            return null;
        // This guard is split around index 10, which saves the allocator's RAX result into the
        // pushed register before the guard's call can overwrite RAX; it leaves the method value in
        // RDX.
        if (!Guard(body[9], body[11], body[12], body[13], body[14], body[15], Iced.Intel.Register.RDX,
                metadataInitializer))
            return null;

        // RCX gets the saved object as the constructor's first argument, and RAX is reloaded
        // afterwards so the routine returns the object rather than the constructor's result.
        if (!Copy(body[10], result, Iced.Intel.Register.RAX)
            || !Copy(body[16], Iced.Intel.Register.RCX, result)
            || body[17].Code is not Iced.Intel.Code.Call_rel32_64
            || !Copy(body[18], Iced.Intel.Register.RAX, result))
            return null;

        if (body[19].Code is not Iced.Intel.Code.Add_rm64_imm8
            || body[19].Op0Register is not Iced.Intel.Register.RSP
            || body[19].Immediate8 is not 0x20)
            return null;
        if (body[20].Code is not Iced.Intel.Code.Pop_r64
            || body[20].Op0Register != result
            || body[21].Code is not Iced.Intel.Code.Retnq)
            return null;

        // Both addresses come from each guard's final load, which Guard has already tied to the
        // same slot as its lea.
        return new Factory(body[7].IPRelativeMemoryAddress,
            new Contract(body[15].IPRelativeMemoryAddress, body[17].NearBranchTarget));
    }

    internal static Contract? Match(IReadOnlyList<Iced.Intel.Instruction> body, Func<ulong, bool> metadataInitializer)
    {
        if (body.Count is not 13)
            return null;

        // The pushed register keeps the incoming RCX, the object under construction, because the
        // guard's lea overwrites RCX.
        var object_ = body[0].Op0Register;
        if (body[0].Code is not Iced.Intel.Code.Push_r64 || object_ is not (
                Iced.Intel.Register.RBX or Iced.Intel.Register.RSI or Iced.Intel.Register.RDI or Iced.Intel.Register.R12
                or Iced.Intel.Register.R13 or Iced.Intel.Register.R14 or Iced.Intel.Register.R15))
            return null;
        if (body[1].Code is not Iced.Intel.Code.Sub_rm64_imm8
            || body[1].Op0Register is not Iced.Intel.Register.RSP
            || body[1].Immediate8 is not 0x20)
            return null;

        // This save sits between the compare and the jne, so Guard is given indexes 2 and 4 rather
        // than adjacent rows.
        if (!Copy(body[3], object_, Iced.Intel.Register.RCX))
            return null;
        if (!Guard(body[2], body[4], body[5], body[6], body[7], body[8], Iced.Intel.Register.RDX, metadataInitializer))
            return null;
        // Restoring RCX with the method value already in RDX lets the jump reach the target with
        // both arguments set and the stack unwound.
        if (!Copy(body[9], Iced.Intel.Register.RCX, object_))
            return null;

        if (body[10].Code is not Iced.Intel.Code.Add_rm64_imm8 || body[10].Op0Register is not Iced.Intel.Register.RSP
                                                               || body[10].Immediate8 is not 0x20)
            return null;
        if (body[11].Code is not Iced.Intel.Code.Pop_r64 || body[11].Op0Register != object_)
            return null;
        if (body[12].Code is not Iced.Intel.Code.Jmp_rel32_64)
            return null;

        // For example, a load at index 8 from slot S and a jump to T yield Contract(S, T).
        return new Contract(body[8].IPRelativeMemoryAddress, body[12].NearBranchTarget);
    }

    /// <summary>
    /// The Op1Kind check rejects a mov with this opcode whose source is memory rather than a
    /// register.
    /// </summary>
    private static bool Copy(Iced.Intel.Instruction row, Iced.Intel.Register destination, Iced.Intel.Register source)
        => row.Code is Iced.Intel.Code.Mov_r64_rm64 && row.Op0Register == destination
                                                    && row.Op1Kind is Iced.Intel.OpKind.Register &&
                                                    row.Op1Register == source;

    private static bool RipMemory(Iced.Intel.Instruction row)
        => row.IsIPRelativeMemoryOperand && row.SegmentPrefix is Iced.Intel.Register.None;

    /// <summary>
    /// Accepts cmp byte [flag],0; jne to the load; lea rcx,[slot]; call initializer; mov byte
    /// [flag],1; mov destination,[slot]. The jne must land exactly on the load, the store must set
    /// the flag that was compared, and the load must read the slot given to the initializer.
    /// </summary>
    private static bool Guard(Iced.Intel.Instruction compare, Iced.Intel.Instruction branch,
        Iced.Intel.Instruction address, Iced.Intel.Instruction call, Iced.Intel.Instruction store,
        Iced.Intel.Instruction load, Iced.Intel.Register destination, Func<ulong, bool> metadataInitializer)
        => compare.Code is Iced.Intel.Code.Cmp_rm8_imm8 && RipMemory(compare) && compare.Immediate8 is 0
                                                          && branch.Code is Iced.Intel.Code.Jne_rel8_64 &&
                                                          branch.NearBranchTarget == load.IP
                                                          && address.Code is Iced.Intel.Code.Lea_r64_m
                                                          && address.Op0Register is Iced.Intel.Register.RCX &&
                                                          RipMemory(address)
                                                          && call.Code is Iced.Intel.Code.Call_rel32_64
                                                          && metadataInitializer(call.NearBranchTarget)
                                                          && store.Code is Iced.Intel.Code.Mov_rm8_imm8 &&
                                                          RipMemory(store) && store.Immediate8 is 1
                                                          && store.IPRelativeMemoryAddress ==
                                                          compare.IPRelativeMemoryAddress
                                                          && load.Code is Iced.Intel.Code.Mov_r64_rm64 &&
                                                          load.Op0Register == destination && RipMemory(load)
                                                          && load.IPRelativeMemoryAddress ==
                                                          address.IPRelativeMemoryAddress;
}
