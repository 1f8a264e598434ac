/*
 * Records and checks facts about calls whose hidden return buffer was recovered, limited to x64 PE
 * binaries. Remember stores, per control flow graph, a call's target, result local, offset, width
 * and remaining operands. TryGet hands back the offset and width only while the call still matches
 * that record, and Participated, Overlaps and Covers build on it. CompletelyWritten separately
 * decides whether the native callee writes every byte of the buffer, caching the answer per binary
 * by callee address and width.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>Private recovered writes owned by a particular root frame.  They are not sanitized as foreign writes.</summary>
internal static class RecoveredFrameOutputEpochs
{
    internal static bool CompletelyWritten(MethodAnalysisContext caller, Instruction call, int width)
    {
        // Rejects non-positive widths, trailing native buffers, non-x86 instruction sets, calls
        // with fewer than two operands, and targets with overrides or with no definition on either
        // the target or its generic base.
        if (width <= 0 || call.NativeTrailingReturnBuffer || caller.AppContext.Binary is not PE { is32Bit: false } || caller.AppContext.InstructionSet is not X86InstructionSet || call.Operands.Count < 2 || call.Operands[0] is not MethodAnalysisContext target || !Original(target)
            || target.Definition is null && (target is not ConcreteGenericMethodAnalysisContext concrete || concrete.BaseMethodContext.Definition is null)) return false;
        // The native map is built once per caller and keyed by instruction pointer, keeping the
        // first entry when an address repeats. Only a rel32 call at the exact ISIL address
        // qualifies, so its near branch target is the callee address.
        if (!Native.GetValue(caller, _ => X86Utils.Iterate(caller).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First())).TryGetValue(call.Address, out var native) || native.Code != Code.Call_rel32_64) return false;
        var cache = Complete.GetValue(caller.AppContext.Binary, _ => new());
        var key = (native.NearBranchTarget, width);
        // The lock guards the shared per-binary dictionary, and false answers are cached too. A
        // summary proof counts only when its extent equals the width exactly; otherwise the callee
        // body is examined.
        lock(cache) return cache.TryGetValue(key, out var value) ? value : cache[key] = NativeReturnWriteSummary.GetProof(caller.AppContext, key.NearBranchTarget) is { } proof && proof.Extent == width && proof.Matches(caller.AppContext) || InitializedWithoutOldReads(caller, key.NearBranchTarget, width);
    }

    static bool InitializedWithoutOldReads(MethodAnalysisContext caller, ulong target, int width)
    {
        // Both a no-escape proof for the receiver and an unwind-derived range are required before
        // the bytes from start up to end are copied out of the raw file.
        if (!NativeReceiverNoEscapeProof.TryProve(caller, target, width, out _) || !NativeUnwindFunctionOwnership.TryGetRange(caller.AppContext.Binary, target, out var start, out var end) || !caller.AppContext.Binary.TryMapVirtualAddressToRaw(start, out var raw)) return false;
        var bytes = new byte[end - start];
        Array.Copy(caller.AppContext.Binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        return IndependentInitialization(X86Utils.Disassemble(bytes, start), width);
    }

    /// <summary>Accepts only exact VM-frame initialization: absolute declared writes remain within the result and every observable read is a complete write already covered by exact initialization.
    /// Stack-pointer maintenance, pointer aliases, unclassified instructions and narrower or BP/index pointers are conservatively rejected.</summary>
    internal static bool IndependentInitialization(InstructionList code, int width)
    {
        // The 256-byte cap bounds the tracking array.
        if(width <= 0 || width > 256) return false;
        var initialized = new bool[width];
        // Maps each register to its byte offset within the result. RSP starts at 0, so an access
        // at rsp+d touches byte d.
        var pointers = new Dictionary<Register, long> { [Register.RSP] = 0 };
        var factory = new InstructionInfoFactory();
        foreach(var i in code)
        {
            // Reaching a return succeeds only when every byte has been written.
            if(i.FlowControl == FlowControl.Return) return initialized.All(v => v);
            // Any branch, call or other non-sequential flow rejects the body.
            if(i.FlowControl != FlowControl.Next) return false;
            if(i.Mnemonic == Mnemonic.Mov && i.OpCount == 2 && i.Op0Kind == OpKind.Register && i.Op1Kind == OpKind.Register && i.Op0Register.GetSize() == 8 && i.Op1Register.GetSize() == 8)
            {
                // A 64-bit register copy passes on the source's offset, or drops the destination
                // if the source is untracked. For example, mov rax, rsp gives rax offset 0.
                var aliased = pointers.TryGetValue(i.Op1Register, out var p); pointers.Remove(i.Op0Register); if(aliased) pointers[i.Op0Register] = p;
            }
            else if(i.Code == Code.Lea_r64_m && pointers.TryGetValue(i.MemoryBase, out var p))
            {
                if(i.MemoryIndex != Register.None) return false;
                // For example, lea rax, [rsp+8] gives rax offset 8.
                pointers[i.Op0Register] = p + (long)i.MemoryDisplacement64;
            }
            else
            {
                var instruction = i;
                var info = factory.GetInfo(ref instruction);
                foreach(var m in info.GetUsedMemory())
                {
                    if(pointers.ContainsKey(m.Index)) return false;
                    if(!pointers.TryGetValue(m.Base, out var offset)) continue;
                    offset += (long)m.Displacement;
                    var size = m.MemorySize.GetSize();
                    // With width 16, an 8-byte access at offset 8 passes because 8 is not above 16
                    // minus 8, while offset 9 is rejected.
                    if(size <= 0 || offset < 0 || offset > width - size) return false;
                    // Reads, including read-write accesses, need every touched byte to be
                    // initialized already.
                    if(m.Access != OpAccess.Write) for(var j = 0; j < size; j++) if(!initialized[(int)offset + j]) return false;
                    if(m.Access == OpAccess.Write) for(var j = 0; j < size; j++) initialized[(int)offset + j] = true;
                }
                // Any written register loses its offset through its full register, so writing eax
                // also clears rax.
                foreach(var u in info.GetUsedRegisters()) if(u.Access is OpAccess.Write or OpAccess.ReadWrite or OpAccess.CondWrite or OpAccess.ReadCondWrite) pointers.Remove(u.Register.GetFullRegister());
            }
        }
        // Running off the end without a return is rejected.
        return false;
    }

    sealed record Write(ulong Address, MethodAnalysisContext Target, TypeAnalysisContext Type, LocalVariable Result, int Offset, int Width,
        object[] Inputs);

    /// <summary>
    /// Weak tables let entries go away along with their graph, method or binary.
    /// </summary>
    static readonly ConditionalWeakTable<ISILControlFlowGraph, Dictionary<Instruction, Write>> Writes = new();
    static readonly ConditionalWeakTable<MethodAnalysisContext, Dictionary<ulong, Iced.Intel.Instruction>> Native = new();
    static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, Dictionary<(ulong, int), bool>> Complete = new();

    /// <summary>
    /// A method is unmodified only when its return type, attributes and parameters carry no
    /// overrides, checked recursively through the generic base.
    /// </summary>
    static bool Original(MethodAnalysisContext target) =>
        target.OverrideReturnType == null && target.OverrideAttributes == null
        && target.OverrideImplAttributes == null
        && target.Parameters.All(p => p.OverrideParameterType == null && p.OverrideAttributes == null)
        && (target is not ConcreteGenericMethodAnalysisContext concrete || Original(concrete.BaseMethodContext));

    /// <summary>Remembers only the immutable recovered-call attributes and the exact trailing write contract.  Places, locals and provenance remain temporal and are asserted again when the tombstone is consumed.</summary>
    internal static void Remember(ISILControlFlowGraph graph, Instruction call, LocalVariable result, int offset, int width)
    {
        if(width <= 0 || !call.ReturnBufferRecovered || call.OpCode != OpCode.Call || call.Operands.Count < 2
           || call.Operands[0] is not MethodAnalysisContext target || call.Operands[1] != result || !result.IsReturnBuffer || result.Type != target.ReturnType || !Original(target)
           || HiddenReturnBufferRecovery.GetExactReturnSize(target.ReturnType) != width) return;
        // Registering the same call again replaces its earlier record.
        Writes.GetValue(graph, _ => new())[call] = new(call.Address, target, target.ReturnType, result, offset, width, call.Operands.Skip(2).ToArray());
    }

    internal static bool TryGet(ISILControlFlowGraph graph, Instruction call, out int offset, out int width)
    {
        offset = width = 0;
        // Every stored field is checked again against the call's current state, so a call changed
        // after Remember yields nothing.
        if(!Writes.TryGetValue(graph, out var bindings) || !bindings.TryGetValue(call, out var write) || call.OpCode != OpCode.Call || !call.ReturnBufferRecovered || call.Address != write.Address || call.Operands.Count != write.Inputs.Length + 2
           || call.Operands[0] != write.Target || call.Operands[1] != write.Result || !write.Result.IsReturnBuffer || write.Result.Type != write.Type || write.Target.ReturnType != write.Type || !Original(write.Target) || HiddenReturnBufferRecovery.GetExactReturnSize(write.Type) != write.Width
           || !call.Operands.Skip(2).SequenceEqual(write.Inputs)) return false;
        offset = write.Offset;
        width = write.Width;
        return true;
    }

    internal static bool Participated(ISILControlFlowGraph graph, Instruction call) => Writes.TryGetValue(graph, out var calls) && calls.ContainsKey(call);

    /// <summary>
    /// Ranges are treated as half-open, with long arithmetic to avoid overflow. Written at 4 with
    /// width 8 against start 10, extent 4 gives 4 &lt; 14 and 10 &lt; 12, so they overlap.
    /// </summary>
    internal static bool Overlaps(ISILControlFlowGraph graph, Instruction call, int start, int extent) => extent > 0 && TryGet(graph, call, out var written, out var width) && written < start + (long)extent && start < written + (long)width;

    /// <summary>
    /// Written at 4 with width 8 covers start 6, extent 6, because 4 &lt;= 6 and 12 &gt;= 12.
    /// </summary>
    internal static bool Covers(ISILControlFlowGraph graph, Instruction call, int start, int extent) => extent > 0 && TryGet(graph, call, out var written, out var width) && written <= start && written + (long)width >= start + (long)extent;
}
