/*
 * Decides how many bytes a value-type argument buffer spans when a stack slot's address is passed
 * to a single void call, returning 0 whenever any check fails. GetExtent first checks the ISIL
 * graph: one aliasing move, one use, a non-generic target and a parameter size above 8 and up to
 * 4096 bytes. Then ProveNativeTransport checks the same facts in the x64 machine code. It
 * re-decodes the method's unwind-owned byte range and matches the lea that sets the argument
 * register. SameFramePlacement and FreshFrameBase then confirm that the slot and the capture
 * stores share one RBP frame base set up on a straight-line path.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

internal static partial class ValueArgumentAddressBounds {
    /// <summary>
    /// Only operand index 1 is measured, and only when a control flow graph exists; size comes from
    /// inline layout (0 when layout fails) and transport is proven natively.
    /// </summary>
    internal static int GetExtent(MethodAnalysisContext method, Instruction address, int operand,
        IReadOnlyList<EarlyCapturedReturnRecovery.CapturePlan> captures)
        => operand != 1 || method.ControlFlowGraph is not { } graph
            ? 0
            : GetExtent(graph, address, type => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) ? size : 0, (call, argument) => ProveNativeTransport(method, address, call, argument, captures), out _);

    internal static int GetExtent(Graphs.ISILControlFlowGraph graph, Instruction address,
        System.Func<TypeAnalysisContext, int> sizeOf, System.Func<Instruction, int, bool> nativeTransport,
        out string reason) {
        // The reason string names the last check reached, so a zero result tells the caller which
        // stage rejected the address.
        reason = "address";
        // The address must be a plain move of a stack local's address into an alias local;
        // anything else, including a conversion, gives 0.
        if (address is not
                { OpCode: OpCode.Move, CarriesASpellableConversion: false, Operands: [LocalVariable alias, AddressOfOperand { Value: LocalVariable definition }] } ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(definition, out var frameOffset))
            return 0;
        reason = "definition";
        // The alias must be written exactly once, so every read below sees this same address.
        if (graph.Instructions.Count(row => ReferenceEquals(row.Destination, alias)) != 1)
            return 0;
        // Nops are skipped so that placeholder rows don't count as extra reads.
        var uses = graph.Instructions
            .Where(row => row.OpCode is not OpCode.Nop && FrameReturnCopyRecovery.ReadsValue(row, alias))
            .ToArray();
        reason = "uses";
        // The address may reach only one instruction, a void call whose operand 0 is the resolved
        // target method.
        if (uses is not [{ OpCode: OpCode.CallVoid } call] || call.Operands[0] is not MethodAnalysisContext target) return 0;
        reason = "target";
        // Generic targets, generic owners and non-void targets are rejected, so the parameter list
        // is fixed.
        if (!target.IsVoid || target is ConcreteGenericMethodAnalysisContext || target.GenericParameters.Count != 0 || target.DeclaringType is not { } owner || owner is GenericInstanceTypeAnalysisContext || owner.GenericParameters.Count != 0) return 0;
        var argumentBase = target.IsStatic ? 1 : 2;
        reason = "arity";
        // Operands are the target, the instance (if any), each parameter and one trailing operand;
        // a static method with 2 parameters needs 1 + 2 + 1 = 4.
        if (call.Operands.Count != argumentBase + target.Parameters.Count + 1) return 0;
        var element = call.Operands.Select((value, index) => (value, index)).Where(pair => ReferenceEquals(pair.value, alias)).Select(pair => pair.index).ToArray();
        reason = "parameter";
        // The alias must appear once and within the parameter range; for an instance method with 3
        // parameters, indexes 2 to 4 are accepted.
        if (element is not [var argument] || argument < argumentBase || argument >= argumentBase + target.Parameters.Count)
            return 0;
        var parameter = target.Parameters[argument - argumentBase].ParameterType;
        if (!parameter.IsValueType || parameter is GenericInstanceTypeAnalysisContext or GenericParameterTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext || parameter.GenericParameters.Count != 0)
            return 0;
        var extent = sizeOf(parameter);
        reason = "extent";
        // Extents of 8 bytes or less and extents above 4096 both give 0.
        if (extent <= 8 || extent > 4096) return 0;
        reason = "block";
        // Setup and call must share a block with the setup first, so no branch can replace the
        // address between them.
        if (graph.FindBlockByInstruction(address) is not { } block || graph.FindBlockByInstruction(call) != block ||
            block.Instructions.IndexOf(address) >= block.Instructions.IndexOf(call))
            return 0;
        reason = "native-transport";
        if (!nativeTransport(call, argument)) return 0;
        reason = "bounded";
        return extent;
    }

    /// <summary>
    /// Measures the parameter from metadata alone: the method, parameter and type must carry no
    /// override, and by-ref parameters are refused.
    /// </summary>
    internal static int MetadataExtent(MethodAnalysisContext target, int argument) {
        if (target.Definition == null || target.OverrideAttributes != null || target.OverrideReturnType != null ||
            !target.IsVoid || target is ConcreteGenericMethodAnalysisContext || target.GenericParameters.Count != 0 ||
            target.DeclaringType is not { } owner || owner is GenericInstanceTypeAnalysisContext ||
            owner.GenericParameters.Count != 0)
            return 0;
        // Turns the call operand index into a parameter index; for an instance method, operand 2
        // becomes parameter 0.
        var index = argument - (target.IsStatic ? 1 : 2);
        if (index < 0 || index >= target.Parameters.Count)
            return 0;

        var parameter = target.Parameters[index];
        if (parameter.Definition is null || parameter.OverrideAttributes is not null || parameter.OverrideParameterType is not null || parameter.IsRef)
            return 0;
        var type = parameter.DefaultParameterType;
        if (type.Definition is null || !type.IsValueType || type is GenericInstanceTypeAnalysisContext ||
            type.OverrideAttributes is not null || type.OverrideBaseType is not null || type.OverrideEnumUnderlyingType is not null ||
            type.GenericParameters.Count != 0 || type.Fields.Any(field => field.OverrideFieldType != null) ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var extent, out _))
            return 0;
        return extent;
    }

    private static bool ProveNativeTransport(MethodAnalysisContext method, Instruction address, Instruction call,
        int argument, IReadOnlyList<EarlyCapturedReturnRecovery.CapturePlan> captures) {
        // Needs a 64-bit PE image and an unwind range that covers both the setup and the call, and
        // the call must go directly to the target's own code.
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } ||
            call.Operands[0] is not MethodAnalysisContext target ||
            !NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer,
                out var belongStart, out var belongEnd, true) ||
            address.Address < belongStart || call.Address >= belongEnd ||
            !WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var directTarget) ||
            directTarget == 0 || directTarget != target.UnderlyingPointer)
            return false;
        var extent = MetadataExtent(target, argument);
        // Each method that shares the native address must agree on static-ness, parameter count
        // and metadata extent, so the size can't depend on which alias is chosen.
        if (extent <= 8 || !method.AppContext.MethodsByAddress.TryGetValue(directTarget, out var owners) ||
            !owners.Contains(target) || owners.Any(owner =>
                owner.IsStatic != target.IsStatic || owner.Parameters.Count != target.Parameters.Count ||
                MetadataExtent(owner, argument) != extent))
            return false;
        // Maps operand positions to the first four integer argument registers of the Windows x64
        // convention; later positions give None and fail.
        var register = argument switch {
            1 => Iced.Intel.Register.RCX,
            2 => Iced.Intel.Register.RDX,
            3 => Iced.Intel.Register.R8,
            4 => Iced.Intel.Register.R9,
            _ => Iced.Intel.Register.None
        };
        if (register == Iced.Intel.Register.None)
            return false;
        var binary = method.AppContext.Binary;
        // The range must start at the method, span at most 65536 bytes, be file-backed and map to
        // one contiguous raw run, so the copy below reads exactly that code.
        if (belongStart != method.UnderlyingPointer || belongEnd <= belongStart || belongEnd - belongStart > 65536 ||
            !binary.IsFileBackedData(belongStart, (int)(belongEnd - belongStart)) ||
            !binary.TryMapVirtualAddressToRaw(belongStart, out var start) ||
            !binary.TryMapVirtualAddressToRaw(belongEnd - 1, out var endRaw) ||
            start < 0 || endRaw - start != (long)(belongEnd - belongStart - 1) || endRaw >= binary.RawLength)
            return false;
        var bytes = new byte[belongEnd - belongStart];
        System.Array.Copy(binary.GetRawBinaryArray(), start, bytes, 0, bytes.Length);
        var native = X86Utils.Disassemble(bytes, belongStart, false).ToArray();
        // Decoding must tile the range with no invalid instruction and no gap, ending exactly at
        // the range end.
        if (native.Length == 0 || native[0].IP != belongStart || native[^1].NextIP != belongEnd ||
            native.Where((row, index) => row.IsInvalid || index > 0 && row.IP != native[index - 1].NextIP).Any())
            return false;
        else if (!NativeExceptionalEntryProof.HasClosedDirectEntries(binary, belongStart, bytes.Length))
            return false;
        // Finds the native instruction sitting at the ISIL setup address.
        var setup = native.Where(row => row.IP == address.Address).ToArray();
        // The setup must be a lea into the argument register from an RSP or RBP slot without index
        // or segment. Every capture store must resolve to a stack offset (int.MaxValue marks a
        // failure). The register must then stay unchanged up to the call and be freshly defined.
        if (setup is [{ Mnemonic: Iced.Intel.Mnemonic.Lea, Op0Kind: Iced.Intel.OpKind.Register } setupInstruction] && setupInstruction.Op0Register == register && setupInstruction.Op1Kind == Iced.Intel.OpKind.Memory &&
            setupInstruction.MemoryBase is (Iced.Intel.Register.RSP or Iced.Intel.Register.RBP) &&
            setupInstruction.MemoryIndex == Iced.Intel.Register.None && setupInstruction.SegmentPrefix == Iced.Intel.Register.None &&
            address.Operands[1] is AddressOfOperand { Value: LocalVariable slot } && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var frameOffset) &&
            captures.SelectMany(capture => capture.Fill.Stores.Select(store => (store.Address, store.Destination is LocalVariable local && ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset) ? offset : int.MaxValue))).ToArray() is var anchors && anchors.All(anchor => anchor.Item2 != int.MaxValue) &&
            SameFramePlacement(native, setupInstruction.IP, frameOffset, anchors) &&
            EarlyCapturedReturnRecovery.NativeAddressPathSurvives(native, setupInstruction.NextIP, call.Address, register, setupInstruction.MemoryBase, null))
            return NativeAggregateLaneRecovery.FreshNativeRegister(native.ToDictionary(row => row.IP), setupInstruction.IP, call.Address, register, null, false);
        return false;
    }

    internal static bool SameFramePlacement(IReadOnlyList<Iced.Intel.Instruction> native, ulong setupAddress, int offset,
        IReadOnlyList<(ulong Address, int Offset)> anchors) {
        // Duplicate instruction addresses are refused here, because ToDictionary would throw on
        // them.
        if (anchors.Count == 0 || native.Select(row => row.IP).Distinct().Count() != native.Count) return false;
        var rows = native.ToDictionary(row => row.IP);
        // Only RBP-relative setups can be compared with the ISIL frame offsets.
        if (!rows.TryGetValue(setupAddress, out var setup) || setup.MemoryBase != Iced.Intel.Register.RBP) return false;
        // For example, a setup displacement of -0x40 and a slot offset of 0x20 give a delta of
        // -0x60, and each anchor's displacement minus its offset must then equal -0x60.
        var delta = (long)setup.MemoryDisplacement64 - offset;
        foreach (var anchor in anchors)
            if (!rows.TryGetValue(anchor.Address, out var row) || row.Op0Kind != Iced.Intel.OpKind.Memory ||
                row.MemoryBase != Iced.Intel.Register.RBP || row.MemoryIndex != Iced.Intel.Register.None ||
                row.SegmentPrefix != Iced.Intel.Register.None || (long)row.MemoryDisplacement64 - anchor.Offset != delta)
                return false;
        // The RBP definition must precede the earliest of all anchors and the setup, and it must
        // reach every one of them.
        var points = anchors.Select(anchor => anchor.Address).Append(setupAddress).ToArray();
        return native.Where(row => row.IP < points.Min() && row.Op0Kind == Iced.Intel.OpKind.Register &&
                row.Op0Register == Iced.Intel.Register.RBP && row.Mnemonic is (Iced.Intel.Mnemonic.Lea or Iced.Intel.Mnemonic.Mov))
            .Any(definition => points.All(point => FreshFrameBase(native, definition.IP, point)));
    }

    private static bool FreshFrameBase(IReadOnlyList<Iced.Intel.Instruction> native, ulong definition, ulong point) {
        // Builds a predecessor map holding only edges that land inside the decoded range.
        var rows = native.ToDictionary(row => row.IP);
        var predecessors = new Dictionary<ulong, List<ulong>>();
        foreach (var row in native) {
            // An invalid instruction or an indirect branch leaves flow unknown, so the proof
            // fails.
            if (row.IsInvalid || row.FlowControl == Iced.Intel.FlowControl.IndirectBranch) return false;
            void Add(ulong to) { if (rows.ContainsKey(to)) { if (!predecessors.TryGetValue(to, out var edges)) predecessors[to] = edges = []; edges.Add(row.IP); } }
            // Sequential, conditional and call instructions fall through to the next instruction.
            if (row.FlowControl is Iced.Intel.FlowControl.Next or Iced.Intel.FlowControl.ConditionalBranch or Iced.Intel.FlowControl.Call or Iced.Intel.FlowControl.IndirectCall) Add(row.NextIP);
            if (row.FlowControl is Iced.Intel.FlowControl.UnconditionalBranch or Iced.Intel.FlowControl.ConditionalBranch) {
                // Branches must carry a direct 64-bit near target; other operand forms are
                // refused.
                if (row.Op0Kind != Iced.Intel.OpKind.NearBranch64) return false;
                Add(row.NearBranchTarget);
            }
        }

        var visiting = new HashSet<ulong>();
        var proven = new HashSet<ulong>();
        var factory = new Iced.Intel.InstructionInfoFactory();
        // The path up to the definition must be straight-line: the first instruction has no
        // predecessor, and every later one is reached only from the instruction before it.
        for (var index = 0; index < native.Count && native[index].IP <= definition; index++) {
            var row = native[index];
            if (index == 0 ? predecessors.ContainsKey(row.IP) :
                    !predecessors.TryGetValue(row.IP, out var edges) || edges.Count != 1 || edges[0] != native[index - 1].IP)
                return false;
            // Before the definition, only plain or call instructions are allowed, so control can't
            // leave the path.
            if (row.IP != definition && row.FlowControl is not (Iced.Intel.FlowControl.Next or Iced.Intel.FlowControl.Call or Iced.Intel.FlowControl.IndirectCall))
                return false;
        }

        // The shared visiting and proven sets and the one decoder factory go to Proven for the
        // search from the definition to the point.
        return Proven(native, rows, predecessors, definition, visiting, proven, factory, point);
    }
}
