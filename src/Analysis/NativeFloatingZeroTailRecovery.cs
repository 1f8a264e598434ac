/*
 * Rewrites a known native tail call on 64-bit x86 PE binaries. When a float or double method's
 * graph ends in a direct tail jump to a stub that only zeroes xmm0 and returns, the call becomes a
 * move of a zero constant. The method-level Run checks the binary and return type, then passes the
 * graph-level Run two callbacks built from the method's native instructions and the raw image.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFloatingZeroTailRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        var app = method.AppContext;
        if (app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit || app.InstructionSet is not X86InstructionSet
            || method.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8)
            || !method.ControlFlowGraph!.Instructions.Any(row => row.NativeDirectTailJump && row.Operands.FirstOrDefault() is ulong))
            return false;
        // Keying native instructions by IP lets the callback confirm that the call site is a rel32
        // jmp to the same target.
        var native = X86Utils.Iterate(method).ToDictionary(row => row.IP);
        return Run(method.ControlFlowGraph, method.ReturnType.Type,
            (site, target) => native.TryGetValue(site, out var row) && row.Code == Code.Jmp_rel32_64 && row.NearBranchTarget == target,
            target =>
            {
                // The stub must sit in file-backed data so its bytes can be read from the raw
                // image; xorps xmm0,xmm0 takes three bytes and ret one, so four bytes hold exactly
                // that pair.
                if (!app.Binary.IsFileBackedData(target, 4) || !app.Binary.TryMapVirtualAddressToRaw(target, out var offset) || offset < 0)
                    return false;
                var bytes = new byte[4];
                System.Array.Copy(app.Binary.GetRawBinaryArray(), offset, bytes, 0, 4);
                return IsZero(X86Utils.Disassemble(bytes, target));
            });
    }

    internal static bool IsZero(InstructionList code)
    {
        // Accepts exactly these two instructions, back to back, with no lock, rep or segment
        // prefix.
        return code is [{ Code: Code.Xorps_xmm_xmmm128, Op0Register: Register.XMM0, Op1Register: Register.XMM0 }, { Code: Code.Retnq }]
            && code[0].NextIP == code[1].IP
            && code.All(row => !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None);
    }

    internal static bool Run(ISILControlFlowGraph graph, Il2CppTypeEnum expected,
        System.Func<ulong, ulong, bool> directJump, System.Func<ulong, bool> zero)
    {
        if (expected is not (Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8))
            return false;
        bool changed = false;
        foreach (var block in graph.Blocks)
        {
            // If the return is alone in its block, the call is taken from the end of its single
            // predecessor; the return sharing the call's address shows both come from the same
            // native jmp.
            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.Return } returnInstruction
                || returnInstruction.Operands is not [LocalVariable result]
                || (block.Instructions.Count > 1 ? block.Instructions[^2] : block.Predecessors is [{ Instructions: [.., var last] }] ? last : null) is not { OpCode: OpCode.Call, NativeDirectTailJump: true, Address: not 0 } direct
                || direct.Operands is not [ulong target, LocalVariable resultOperand, ..] || !ReferenceEquals(resultOperand, result)
                || returnInstruction.Address != direct.Address || result.Register.Name != "xmm0"
                || result.Type?.Type != expected || !directJump(direct.Address, target) || !zero(target))
                continue;
            // The call becomes a move of 0f for R4 or 0.0 for R8 into the returned local, matching
            // what the stub leaves in xmm0.
            direct.OpCode = OpCode.Move;
            direct.Operands = [resultOperand, expected == Il2CppTypeEnum.IL2CPP_TYPE_R4 ? 0f : (object)0.0];
            changed = true;
        }
        return changed;
    }
}
