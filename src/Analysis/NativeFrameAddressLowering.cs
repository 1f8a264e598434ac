/*
 * Retries analysis of a method with frame-address lowering switched on after a first attempt
 * refused an operand. The retry is kept only if it actually used the lowering and passed
 * admission. TryReplay adds platform and prefilter checks before calling Replay. Replay snapshots
 * the analysis state, CIL body and custom attributes, and restores all of them on every path that
 * does not commit. NativeFrameAddressProof holds per-instruction register offsets for one body and
 * hands out addresses tied to a single allocation token.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFrameAddressLowering
{
    internal static bool Enabled(MethodAnalysisContext context,
        System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> body)
        => context.EnableFrameAddressLowering
           && !context.SuppressNewInstructionLowering && NativeFrameAddressProof.MayHaveDerivedAddresses(body);

    internal static bool TryReplay(MethodAnalysisContext context, MethodDefinition method, System.Exception initial,
        System.Action analyze, System.Action emit, out System.Exception? failure)
    {
        failure = initial;
        // A retry is attempted only for an AddressRefusedException on a 64-bit x86 PE method that
        // has native bytes and is not already lowered.
        if (initial is not AddressRefusedException || context.EnableFrameAddressLowering
            || context.SuppressNewInstructionLowering || context.ControlFlowGraph is null
            || context.AppContext.Binary is not LibCpp2IL.PE.PE || context.AppContext.Binary.is32Bit
            || context.AppContext.InstructionSet is not X86InstructionSet
            || context.UnderlyingPointer == 0 || context.RawBytes.Length == 0
            || !NativeFrameAddressProof.MayHaveDerivedAddresses([.. Cpp2IL.Core.Utils.X86Utils.Iterate(context)]))
            return false;
        return Replay(context, method, initial, analyze, emit, out failure);
    }

    internal static bool Replay(MethodAnalysisContext context, MethodDefinition method, System.Exception initial,
        System.Action analyze, System.Action emit, out System.Exception? failure)
    {
        failure = initial;
        if (initial is not AddressRefusedException || context.EnableFrameAddressLowering
            || context.SuppressNewInstructionLowering || context.ControlFlowGraph is null)
            return false;

        // The snapshot is taken before the flag flips, so the finally block can roll back
        // everything the retry touches.
        var restoreAnalysis = CompletedAnalysisSnapshot.Save(context);
        var body = method.CilMethodBody!;
        var attributes = method.CustomAttributes.ToArray();
        bool committed = false;
        context.EnableFrameAddressLowering = true;
        try
        {
            // Analysis and CIL body start empty so the retry's output does not mix with the failed
            // attempt's partial results.
            context.ResetAnalysis();
            method.CilMethodBody = new();
            analyze();
            // A retry that never used the lowering adds nothing; returning here still rolls back
            // through finally.
            if (!context.UsedFrameAddressLowering)
                return false;
            emit();
            // committed is set only after admission passes; a throw from analyze, emit or Require
            // is caught and rolled back.
            NativeInstructionLoweringAdmission.Require(context, method.CilMethodBody, false);
            committed = true;
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
        finally
        {
            if (!committed)
            {
                context.EnableFrameAddressLowering = false;
                restoreAnalysis();
                method.CilMethodBody = body;
                method.CustomAttributes.Clear();
                foreach (var attribute in attributes)
                    method.CustomAttributes.Add(attribute);
            }
        }
    }

    /// <summary>
    /// Carries the refused operand in its message; Replay acts only on this exception type.
    /// </summary>
    internal sealed class AddressRefusedException(object operand) : DecompilerException($"Unknown operand: {operand}");
}

internal sealed class NativeFrameAddressProof
{
    private readonly NativeFrameCoordinates coordinates;
    private readonly Dictionary<ulong, Dictionary<Iced.Intel.Register, long>> before;
    private readonly Dictionary<ulong, Iced.Intel.Instruction> native;
    private readonly Iced.Intel.Instruction[] stamp;
    /// <summary>
    /// Every Address from this proof shares this token, so record equality treats addresses from
    /// different proofs as different even at equal offsets.
    /// </summary>
    private readonly object allocation = new();

    internal sealed record Address(object Allocation, long Offset);

    private NativeFrameAddressProof(NativeFrameCoordinates coordinates,
        Dictionary<ulong, Dictionary<Iced.Intel.Register, long>> before,
        Dictionary<ulong, Iced.Intel.Instruction> native)
    {
        this.coordinates = coordinates;
        this.before = before;
        this.native = native;
        stamp = native.Values.OrderBy(row => row.IP).ToArray();
    }

    /// <summary>
    /// The proof applies only while the body equals the instructions it was built from, in IP
    /// order.
    /// </summary>
    internal bool IsCurrent(System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> body)
        => stamp.SequenceEqual(body);

    /// <summary>
    /// Cheap prefilter. It is true only when some instruction copies or lea's rsp/rbp into a 64-bit
    /// register, and some instruction offsets another 64-bit register by a constant through an
    /// index-free lea or an add/sub with an immediate, e.g. lea rax,[rsp+20h] then add rax,8.
    /// </summary>
    internal static bool MayHaveDerivedAddresses(System.Collections.Generic.IReadOnlyList<Iced.Intel.Instruction> body)
        => body.Any(row => (row.Code == Iced.Intel.Code.Lea_r64_m
                && row.MemoryBase is Iced.Intel.Register.RSP or Iced.Intel.Register.RBP)
            || (row.Mnemonic == Iced.Intel.Mnemonic.Mov && row.Op0Kind == Iced.Intel.OpKind.Register
                && row.Op0Register.GetSize() == 8 && row.Op1Kind == Iced.Intel.OpKind.Register
                && row.Op1Register is Iced.Intel.Register.RSP or Iced.Intel.Register.RBP))
        && body.Any(row => row.Code == Iced.Intel.Code.Lea_r64_m && row.MemoryIndex == Iced.Intel.Register.None
            && row.MemoryBase is not (Iced.Intel.Register.None or Iced.Intel.Register.RSP or Iced.Intel.Register.RBP)
            || (row.Mnemonic is Iced.Intel.Mnemonic.Add or Iced.Intel.Mnemonic.Sub
                && row.Op0Kind == Iced.Intel.OpKind.Register && row.Op0Register.IsGPR64()
                && row.Op0Register is not (Iced.Intel.Register.RSP or Iced.Intel.Register.RBP)
                && row.Op1Kind is Iced.Intel.OpKind.Immediate8to64 or Iced.Intel.OpKind.Immediate32to64));

    internal bool TryAddress(ulong at, Iced.Intel.Register register, out Address? address)
    {
        address = null;
        // Only 64-bit registers with recorded state at this IP can yield an address.
        if (register.GetSize() != 8 || !before.TryGetValue(at, out var state))
            return false;
        // An offset from the coordinates takes precedence over the per-instruction state map.
        if (coordinates.TryOffset(at, register, 0, out var offset) || state.TryGetValue(register, out offset))
        {
            address = new(allocation, offset);
            return true;
        }
        return false;
    }
}
