/*
 * Recognises a native call whose 64-bit RAX result is spilled to a stack slot and then read back
 * as 32-bit float lanes, and rewrites those ISIL reads as field accesses on the call's result.
 * Find matches the native four-instruction pattern and records its addresses in a Proof. Run gates
 * on the ISIL graph, collects proofs across the native body and hands each to Recover. Recover
 * maps proof addresses back to ISIL instructions, checks their ordering, then retypes the result
 * and read destinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLaneReturnedSliceRecovery
{
    /// <summary>
    /// Address of one movss read, its XMM destination, and its byte offset from the spilled slot (0
    /// or 4).
    /// </summary>
    internal sealed record Slice(ulong Address, Register Destination, int Offset);

    /// <summary>
    /// Call address, its direct target, the RAX store address, and the two lane reads that follow.
    /// </summary>
    internal sealed record Proof(ulong Call, ulong Target, ulong Store, Slice[] Reads);

    internal static Proof Find(IReadOnlyList<Iced.Intel.Instruction> body, int at)
    {
        // Four instructions must exist from at; for example, at equal to Count minus 3 returns
        // null.
        if (at < 0 || at > body.Count - 4) return null;
        var call = body[at];
        var store = body[at + 1];
        // Prefixed instructions reject, and the four must be byte-contiguous so nothing else
        // executes between them.
        for (var i = at; i <= at + 3; i++)
            if (body[i].HasLockPrefix || body[i].HasRepPrefix || body[i].HasRepnePrefix || body[i].SegmentPrefix != Iced.Intel.Register.None ||
                i > at && body[i - 1].NextIP != body[i].IP) return null;
        // The store must be a 64-bit mov of RAX into an unindexed RSP or RBP slot, spilling the
        // return value immediately after the call.
        if (call.Code != Code.Call_rel32_64 || store.Code != Code.Mov_rm64_r64 ||
            store.Op0Kind != OpKind.Memory || store.Op1Register != Register.RAX ||
            store.MemoryBase is not (Register.RSP or Register.RBP) || store.MemoryIndex != Register.None) return null;
        var reads = new List<Slice>();
        for (var i = at + 2; i <= at + 3; i++)
        {
            var read = body[i];
            if (read.Code != Code.Movss_xmm_xmmm32 || read.Op1Kind != OpKind.Memory ||
                read.MemoryBase != store.MemoryBase || read.MemoryIndex != Register.None ||
                read.MemoryDisplacement64 - store.MemoryDisplacement64 is not (0 or 4)) return null;
            reads.Add(new Slice(read.IP, read.Op0Register, checked((int)(read.MemoryDisplacement64 - store.MemoryDisplacement64))));
        }
        // Any indirect branch in the method, or a direct branch landing on the store or either
        // read, rejects, since control could enter the pattern midway.
        if (body.Any(n => n.FlowControl == FlowControl.IndirectBranch ||
                ((n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch) &&
                 n.NearBranchTarget >= store.IP && n.NearBranchTarget <= body[at + 3].IP))) return null;
        return new Proof(call.IP, call.NearBranchTarget, store.IP, reads.ToArray());
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        // Cheap ISIL pre-check: some plain 8-byte move must copy rax into a stack-buffer local
        // before native decoding is attempted.
        if (graph == null || !graph.Instructions.Any(r => Plain(r) && r.Operands[0] is LocalVariable buffer &&
                                                           ValueTypeStackBufferRecovery.TryGetStackOffset(buffer, out _) && method.FrameAccessWidths.GetValueOrDefault((r, 0)) == 8 &&
                                                           r.Operands[1] is LocalVariable { Register.Name: "rax" })) return false;
        var native = X86Utils.Iterate(method).ToArray();
        // Find is tried at every native index and the nulls are dropped.
        var proofs = Enumerable.Range(0, native.Length).Select(i => Find(native, i)).OfType<Proof>().ToArray();
        if (proofs.Length == 0 || NativeAggregateLaneConstantArgumentProof.Read(method, true) == null) return false;
        var recovered = false;
        // The non-short-circuit |= runs Recover for every proof, even after one succeeds.
        foreach (var proof in proofs) recovered |= Recover(method, proof);
        return recovered;
    }

    internal static bool Recover(MethodAnalysisContext method, Proof proof)
    {
        var graph = method.ControlFlowGraph!;
        var body = graph.Instructions;
        Cpp2IL.Core.Model.Contexts.MethodAnalysisContext target;
        // The target must resolve to exactly one non-generic method with matching pointers, no
        // overrides, and a return type that yields lane fields.
        if (!method.AppContext.MethodsByAddress.TryGetValue(proof.Target, out var targets) || targets is not [var farTarget] ||
            farTarget.Definition == null || farTarget.Definition.MethodPointer != proof.Target ||
            farTarget.UnderlyingPointer != proof.Target || farTarget.OverrideReturnType != null ||
            farTarget.OverrideAttributes.HasValue || farTarget.GenericParameters.Count != 0 ||
            NativeAggregateLanePairRecovery.Fields(farTarget.ReturnType) is not { } lanes) return false;
        target = farTarget;

        // The ISIL call at the same address must return into rax and name either the raw address
        // or the resolved method.
        var calls = body.Where(r => r.Address == proof.Call && r.OpCode == OpCode.Call && r.Operands.Count >= 2 &&
                                    r.Operands[1] is LocalVariable { Register.Name: "rax" } &&
                                    (r.Operands[0] is ulong address && address == proof.Target || r.Operands[0] == target)).ToArray();
        var returnedWrite = body.Where(r => r.Address == proof.Store && Plain(r) && r.Operands[0] is LocalVariable &&
                                            method.FrameAccessWidths.GetValueOrDefault((r, 0)) == 8).ToArray();
        if (calls is not [var call] || returnedWrite is not [var zeroStore]) return false;
        // The store must copy the very operand the call wrote.
        if (zeroStore.Operands[1] != call.Operands[1] || !ValueTypeStackBufferRecovery.TryGetStackOffset((LocalVariable)zeroStore.Operands[0], out var frameOffset)) return false;
        var result = (LocalVariable)call.Operands[1];
        // The result must be written only once, so retyping it cannot affect another assignment.
        if (body.Count(r => r.Destination == result) != 1) return false;

        var planned = new List<(Instruction Read, int Offset)>();
        foreach (var slice in proof.Reads)
        {
            // Matches on register name, a 4-byte source width, and a buffer offset equal to the
            // store's offset plus the slice offset.
            var reads = body.Where(r => r.Address == slice.Address && Plain(r) && r.Operands is [LocalVariable value, LocalVariable buffer] &&
                                       value.Register.Name == X86Utils.GetRegisterName(slice.Destination) &&
                                       method.FrameAccessWidths.GetValueOrDefault((r, 1)) == 4 &&
                                       ValueTypeStackBufferRecovery.TryGetStackOffset(buffer, out var offset) && offset == frameOffset + slice.Offset).ToArray();
            if (reads is not [var read]) return false;
            planned.Add((read, slice.Offset));
        }
        var zeroBlock = graph.FindBlockByInstruction(zeroStore);
        var callBlock = graph.FindBlockByInstruction(call);
        // Within one block, positions are compared; otherwise the call's block must dominate the
        // store's.
        var callStoreOrdered = callBlock == zeroBlock ? zeroBlock.Instructions.IndexOf(call) < zeroBlock.Instructions.IndexOf(zeroStore) :
            DominatorInfo.ForDominanceQueries(graph).Dominates(callBlock, zeroBlock);
        // IndexOf yields -1 for reads outside the store's block, so reads must sit in that block
        // after the store.
        if (!callStoreOrdered || planned.Any(r => zeroBlock.Instructions.IndexOf(r.Read) <= zeroBlock.Instructions.IndexOf(zeroStore))) return false;
        foreach (var (read, offset) in planned)
        {
            // Offset 0 maps to lanes[0] and offset 4 to lanes[1].
            var field = lanes[offset / sizeof(float)];
            read.Operands[1] = new FieldReference(field, result, offset) { NativeWidth = 4 };
            ((LocalVariable)read.Operands[0]).Type = field.FieldType;
        }
        result.Type = target.ReturnType;
        return true;
    }

    /// <summary>
    /// A move with two operands and no numeric conversion or width extension.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands.Count == 2 &&
        row.NumericConversion == null && row.WidthExtension == null;
}
