/*
 * Rewrites a pattern in 64-bit PE methods where a call returns a 17 to 64 byte value type through
 * a hidden buffer and the value is then copied to another stack slot that is only passed by
 * address to getter calls. Run picks candidate ISIL copies and decodes the function's native bytes
 * once. TryRecover checks the machine code against the ISIL: the return-buffer call, the
 * register-by-register copy after it, the lifetime of the copied frame and the exceptional
 * entries. If every check holds, it adds a new local that the copy fills and the getter calls use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
using NativeInstruction = Iced.Intel.Instruction;
namespace Cpp2IL.Core.Analysis;
internal static partial class NativeReturnedFrameGetterRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Shared across loop iterations; each iteration either sets both values or skips to the
        // next copy before reading them.
        Instruction producer = default!;
        int extent = 0;
        if (method.AppContext.Binary is not PE binary || binary.is32Bit || method.ControlFlowGraph is not {} graph) return false;
        // Candidates are plain two-operand moves whose source is offset 0 of a value-type local
        // with no parent, meaning the whole struct is copied into another local.
        Instruction[] copies = [.. graph.Instructions.Where(row => Plain(row) && row.Operands is { Count: 2 } o && o[0] is LocalVariable && o[1] is FieldReference { Parent: null, Offset: 0, Local.Type.IsValueType: true })];
        if (copies.Length == 0) return false;
        Dictionary<ulong, NativeInstruction>? native = null;
        foreach (Instruction copy in copies)
        {
            LocalVariable source = ((FieldReference)copy.Operands![1]).Local!;
            // The copy is only considered when exactly one ISIL row writes the source local, so
            // its producer is unambiguous.
            Instruction[] established = [.. graph.Instructions.Where(row => row.Destination == source)];
            bool resultContractRecovered = established is { Length: 1 };
            if (resultContractRecovered)
            {
                producer = established[0];
                if (producer.OpCode == OpCode.Call
                    && producer.ReturnBufferRecovered
                    && producer.Operands![0] is MethodAnalysisContext publishedCallee
                    && producer.NativeLeadingReturnBufferTarget == publishedCallee
                    && ValueTypeStackBufferRecovery.SameSnapshotType(source.Type, publishedCallee.ReturnType)
                    && ObjectFieldZeroRecovery.ExactSize(publishedCallee.ReturnType, method) is { } publishedSize)
                    extent = publishedSize;
                else
                    resultContractRecovered = false;
            }
            // Small structs (16 bytes or less) and those above 64 bytes are skipped, so the native
            // copy checked later is at most a short run of moves.
            if (!resultContractRecovered || extent is <= 16 or > 64) continue;
            if (native is null)
            {
                // Native code is decoded lazily, once per method, and shared by every later
                // candidate. Any failure here aborts the whole method rather than just this copy,
                // because no later candidate could be checked either.
                if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out ulong start, out ulong end, false) || start != method.UnderlyingPointer || end <= start || end - start > 65536 || !binary.IsFileBackedData(start, checked((int)(end - start))) || !binary.TryMapVirtualAddressToRaw(start, out long raw)) return false;
                byte[] code = new byte[checked((int)(end - start))];
                Array.Copy(binary.GetRawBinaryArray(), raw, code, 0, code.Length);
                NativeInstruction[] decoded = [.. X86Utils.Disassemble(code, start, false)];
                // The decode must tile the function exactly: no invalid instruction, no gap
                // between neighbours, and the last instruction ends at the unwind range end. This
                // makes NextIP lookups in the dictionary unambiguous.
                if (decoded.Length == 0 || decoded[^1].NextIP != end || decoded.Where((n, i) => n.IsInvalid || (i > 0 && decoded[i - 1].NextIP != n.IP)).Any()) return false;
                native = decoded.ToDictionary(n => n.IP);
            }
            // Only the first copy that passes all checks is rewritten; the failure reason is
            // discarded here.
            if (TryRecover(method, copy, producer, extent, native, out string _)) return true;
        }
        return false;
    }
    private static bool TryRecover(MethodAnalysisContext method, Instruction copy, Instruction producer, int extent, IReadOnlyDictionary<ulong, NativeInstruction> native, out string reason)
    {
        reason = "copy";
        ISILControlFlowGraph graph = method.ControlFlowGraph!;
        List<Instruction> rows = graph.Instructions;
        LocalVariable output = (LocalVariable)copy.Operands![0];
        LocalVariable source = ((FieldReference)copy.Operands![1]).Local!;
        TypeAnalysisContext typeContract = source.Type!;
        // The native instruction that ends exactly where the call starts. If there is none,
        // SingleOrDefault yields a default instruction, which Ordinary rejects as invalid.
        NativeInstruction feeder = native.Values.SingleOrDefault(n => n.NextIP == producer.Address);
        // The call must be indirect and followed by a native copy of exactly extent bytes whose
        // first store is the ISIL copy row. The feeder must be lea rcx,[rsp+d], and the native
        // offsets must match the ISIL stack offsets. For example, feeder d=0x60 and copy
        // destination 0x40 require frame-start=0x20. The source and output ranges must not
        // overlap.
        if (!ValueTypeStackBufferRecovery.TryGetStackOffset(output, out int start) ||
           !ValueTypeStackBufferRecovery.TryGetStackOffset(source, out int frame) ||
           !native.TryGetValue(producer.Address, out NativeInstruction pointer) || !Ordinary(pointer) ||
           pointer.FlowControl != FlowControl.IndirectCall || !NativeCopy(native, pointer.NextIP, extent,
              out ulong firstStore, out ulong at, out long displacement) || firstStore != copy.Address ||
           !Ordinary(feeder) || feeder.Code != Code.Lea_r64_m || feeder.Op0Register != Register.RCX ||
           feeder.MemoryBase != Register.RSP || feeder.MemoryIndex != Register.None ||
           (long)feeder.MemoryDisplacement64 - displacement != (long)frame - start ||
           (frame < (long)start + extent && start < (long)frame + extent)) return false;
        Block? child = graph.FindBlockByInstruction(copy), call = graph.FindBlockByInstruction(producer);
        // Every block's edges must stay inside the graph, and the producer must run before the
        // copy: earlier in the same block, or in a block that dominates it.
        if (child is null || call is null || graph.Blocks.Any(b => b.Successors.Any(s => !graph.Blocks.Contains(s)) || b.Predecessors.Any(p => !graph.Blocks.Contains(p))) ||
            (call == child ? child.Instructions.IndexOf(producer) >= child.Instructions.IndexOf(copy) : !DominatorInfo.ForDominanceQueries(graph).Dominates(call, child))) return false;
        reason = "consumers";
        List<(Instruction Row, MethodAnalysisContext Getter)> consumers = [];
        foreach (Instruction row in rows)
        {
            // The copy row itself is the one allowed reader of the source. Any other read of the
            // source makes rewriting unsafe.
            if (row == copy || row.OpCode == OpCode.Nop) continue;
            if (FrameReturnCopyRecovery.ReadsValue(row, source))
            {
                reason = "source-consumer";
                return false;
            }
            // Width of a frame access for one operand: the recorded access width first, then a
            // direct cmp/test width, then a folded load/test/jump width. displacement + n - start
            // turns an ISIL stack offset n into a native rsp displacement.
            int OperandWidth(int operand)
            {
                int width = method.FrameAccessWidths.GetValueOrDefault((row, operand));
                if (width > 0 || operand == 0 || !native.TryGetValue(row.Address, out NativeInstruction machine)) return width;
                int scalar = ScalarComparisonWidth(row.OpCode, machine);
                if (scalar > 0) return scalar;
                return row.Operands![operand] is LocalVariable l && ValueTypeStackBufferRecovery.TryGetStackOffset(l, out int n)
                    ? FoldedComparisonFrameWidth(row.OpCode, native, row.Address, displacement + n - start) : 0;
            }
            // Rows that touch no byte of the output range are irrelevant to the rewrite.
            if (!row.Operands!.Select((o, i) => Touches(o, OperandWidth(i), start, extent)).Any(t => t)) continue;
            // Every row that touches the output must be a direct native call after the copy, in
            // the copy's block, taking a receiver and the output's address. Its native near target
            // must equal the ISIL target.
            if (row.OpCode != OpCode.Call || row.Operands is not { Count: >= 3 } || row.Operands[0] is not ulong target || row.Operands[1] is not LocalVariable getterReceiver || row.Operands[2] is not AddressOfOperand { Value: LocalVariable returns } || returns != output || graph.FindBlockByInstruction(row) != child || child.Instructions.IndexOf(row) <= child.Instructions.IndexOf(copy) || !native.TryGetValue(row.Address, out NativeInstruction sink) || sink.FlowControl != FlowControl.Call || sink.Op0Kind != OpKind.NearBranch64 || sink.NearBranchTarget != target)
            { reason = "frame-consumer"; return false; }
            MethodAnalysisContext? getter = NativeReadOnlyFloatGetterProof.Find(method, target, typeContract, extent);
            // The receiver local must have a type matching the resolved getter's return type.
            if (getter is null || getterReceiver.Type is null || !ValueTypeStackBufferRecovery.SameSnapshotType(getterReceiver.Type, getter.ReturnType)) { reason = "frame-consumer"; return false; }
            consumers.Add((row, getter));
        }
        if (consumers.Count == 0) return false;
        // The highest consumer address bounds the native window checked for lifetime and entries.
        ulong last = consumers.Max(g => g.Row.Address);
        reason = "native-lifetime";
        HashSet<ulong> getters = [.. consumers.Select(g => g.Row.Address)];
        // Between the end of the native copy and the last getter, the frame bytes must be neither
        // written nor escaped other than through the lea/call pairs of the getters.
        if (!NativeLifetime(native, at, last, displacement, extent, getters) ||
           !FrameAddressesClosed(native.Values, displacement, extent, getters)) return false;
        reason = "native-entries";
        // No exception entry may land strictly after the producer call and at or before the last
        // getter, or the frame's contents could be reached by another path.
        if (!NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer, out ulong functionStart, out ulong functionEnd, false) || functionStart != method.UnderlyingPointer ||
           !NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, functionStart, functionEnd, out HashSet<ulong> direct, out reason) ||
           direct.Any(e => e > producer.Address && e <= last) ||
           !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, producer.Address, checked((int)(native[last].NextIP - producer.Address)))) return false;
        // A synthetic local named after the copy's index takes over the copied value. Its register
        // has no number, and its type is the source's type.
        string local = "returned_frame_" + copy.Index;
        LocalVariable handle = new(local, new Cpp2IL.Core.ISIL.Register(null, local, -1), typeContract);
        method.Locals.Add(handle);
        // The copy now moves the whole source local into the new handle instead of into the
        // original output slot, and keeps its read timing.
        copy.Operands = [handle, source];
        copy.PreservesReadTiming = true;
        foreach ((Instruction row, MethodAnalysisContext getter) in consumers)
        {
            LocalVariable receiver = (LocalVariable)row.Operands![1]!;
            // Each getter call is retargeted to the resolved getter method and receives the
            // handle's address in place of the output slot.
            row.Operands = [getter, receiver, new AddressOfOperand(handle)];
        }
        reason = "accepted";
        return true;
    }
    /// <summary>
    /// Matches a chain of load/store pairs that copies extent bytes from [rax+0...] to consecutive
    /// [rsp+destination...]. For example, extent 24 might be movups 16 then mov 8. Each pair uses
    /// one register and one mnemonic. after ends at the instruction following the last store.
    /// </summary>
    internal static bool NativeCopy(IReadOnlyDictionary<ulong, NativeInstruction> native, ulong first, int extent, out ulong firstStore, out ulong after, out long destination)
    {
        firstStore = 0; after = first; destination = 0;
        int used = 0;
        for (; used < extent; )
        {
            if (!native.TryGetValue(after, out NativeInstruction load) || !native.TryGetValue(load.NextIP, out NativeInstruction store) ||
                !Ordinary(load) || !Ordinary(store) || load.OpCount is not 2 || store.OpCount is not 2 ||
                load.Op0Kind is not OpKind.Register || load.Op1Kind is not OpKind.Memory || store.Op0Kind is not OpKind.Memory || store.Op1Kind is not OpKind.Register ||
                load.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movsd or Mnemonic.Movups) || load.Mnemonic != store.Mnemonic ||
                load.MemoryBase != Register.RAX || load.MemoryIndex != Register.None || (long)load.MemoryDisplacement64 != used ||
                store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None || load.Op0Register != store.Op1Register) return false;
            int width = load.MemorySize.GetSize();
            // Chunks are 4, 8 or 16 bytes and never overrun the remaining extent. Using rax as the
            // data register overwrites the source base, so that is only accepted on the final
            // chunk.
            if (width is not (4 or 8 or 16) || width != store.MemorySize.GetSize() || width > extent - used ||
               load.Op0Register.GetFullRegister() == Register.RSP || (load.Op0Register.GetFullRegister() == Register.RAX && used + width != extent)) return false;
            if (used == 0) { firstStore = store.IP; destination = (long)store.MemoryDisplacement64; }
            // Every later store must continue exactly where the previous one ended, making the
            // destination one contiguous block.
            if ((long)store.MemoryDisplacement64 != destination + used) return false;
            used += width; after = store.NextIP;
        }
        return used == extent;
    }
    /// <summary>
    /// Walks straight-line native code from first to last. Each getter call must be preceded by its
    /// own lea rcx,[rsp+frame], since the call clears addressLive. Any other instruction must fall
    /// through, must not write rcx or rsp, and may only touch rsp-based memory outside [frame,
    /// frame+extent).
    /// </summary>
    internal static bool NativeLifetime(IReadOnlyDictionary<ulong, NativeInstruction> native, ulong first, ulong last, long frame, int extent, ISet<ulong> getters)
    {
        bool addressLive = false;
        for (ulong cursor = first; cursor <= last; )
        {
            if (!native.TryGetValue(cursor, out NativeInstruction row) || !Ordinary(row)) return false;
            if (getters.Contains(cursor))
            {
                if (!addressLive || row.FlowControl != FlowControl.Call || row.Op0Kind != OpKind.NearBranch64) return false;
                addressLive = false;
            }
            else if (row.Code == Code.Lea_r64_m && row.Op0Register == Register.RCX && row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None && (long)row.MemoryDisplacement64 == frame)
                addressLive = true;
            else if (row.FlowControl != FlowControl.Next || new InstructionInfoFactory().GetInfo(ref row).GetUsedRegisters().Any(r => r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite && r.Register.GetFullRegister() is Register.RCX or Register.RSP) ||
               new InstructionInfoFactory().GetInfo(ref row).GetUsedMemory().Any(m => m.Base != Register.RSP || m.Index != Register.None || m.MemorySize.GetSize() <= 0 || (long)m.Displacement < frame + extent && frame < (long)m.Displacement + m.MemorySize.GetSize())) return false;
            cursor = row.NextIP;
        }
        return true;
    }
    /// <summary>
    /// A local at stack offset o touches [start, start+extent) when its width overlaps that range.
    /// With unknown width (0 or less), any local starting below the range end counts, which errs
    /// toward touching. Address-of, memory base/index and field-reference operands recurse with
    /// unknown width.
    /// </summary>
    internal static bool Touches(object? operand, int width, int start, int extent) => operand is LocalVariable l && ValueTypeStackBufferRecovery.TryGetStackOffset(l, out int o) ? o < (long)start + extent && (width <= 0 || start < (long)o + width) :
        operand is AddressOfOperand a ? Touches(a.Value, 0, start, extent) : operand is MemoryOperand { } m ? Touches(m.Base, 0, start, extent) || Touches(m.Index, 0, start, extent) :
        operand is FieldReference f && Touches(f.Local, 0, start, extent);
    /// <summary>
    /// Returns the operand width of a native cmp/test behind an ISIL equality check, or 0 when the
    /// shape or size (1, 2, 4 or 8) does not fit.
    /// </summary>
    internal static int ScalarComparisonWidth(OpCode operation, NativeInstruction machine)
    {
        if (operation is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || !Ordinary(machine) || machine.Mnemonic is not (Mnemonic.Cmp or Mnemonic.Test)) return 0;
        int width = machine.Op0Kind == OpKind.Register ? machine.Op0Register.GetSize() : machine.Op0Kind == OpKind.Memory ? machine.MemorySize.GetSize() : 0;
        return width is 1 or 2 or 4 or 8 ? width : 0;
    }
    /// <summary>
    /// Recognises the folded sequence mov reg,[rsp+displacement]; test reg,reg; je/jne at address.
    /// It returns the test width only when the load reads exactly that many bytes.
    /// </summary>
    internal static int FoldedComparisonFrameWidth(OpCode operation, IReadOnlyDictionary<ulong, NativeInstruction> native, ulong address, long displacement)
    {
        if (operation is not (OpCode.CheckEqual or OpCode.CheckNotEqual) || !native.TryGetValue(address, out NativeInstruction compare) || !Ordinary(compare) || compare.Mnemonic is not (Mnemonic.Je or Mnemonic.Jne)) return 0;
        NativeInstruction test = native.Values.SingleOrDefault(n => n.NextIP == address), load = native.Values.SingleOrDefault(n => n.NextIP == test.IP);
        if (!Ordinary(test) || !Ordinary(load) || test.Mnemonic != Mnemonic.Test || test.Op0Kind != OpKind.Register || test.Op1Kind != OpKind.Register || test.Op0Register != test.Op1Register ||
           load.Mnemonic != Mnemonic.Mov || load.Op0Kind != OpKind.Register || load.Op1Kind != OpKind.Memory || load.Op0Register != test.Op0Register || load.MemoryBase != Register.RSP || load.MemoryIndex != Register.None || (long)load.MemoryDisplacement64 != displacement) return 0;
        int width = ScalarComparisonWidth(operation, test);
        return load.MemorySize.GetSize() == width ? width : 0;
    }
    /// <summary>
    /// A move with two operands and no numeric conversion or width extension.
    /// </summary>
    private static bool Plain(Instruction row) => row.OpCode == OpCode.Move && row.Operands!.Count == 2 && row.NumericConversion is null && row.WidthExtension is null;
    /// <summary>
    /// Rejects invalid instructions and those with lock, rep or repne prefixes or a segment
    /// override, so memory operands are plain rsp-relative or register-relative.
    /// </summary>
    private static bool Ordinary(NativeInstruction row) => !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None;
}
