/*
 * Proves, for an x64 PE call to a concrete generic instance method returning bool, which managed
 * reference type that method writes through its trailing by-ref parameter, and returns that type
 * only when every check holds. Create wraps the proof in a per-method callback that supplies a
 * lazily built map of native instructions by address, plus metadata, registration and
 * helper-decoding callbacks. TryGet sends the call either to TryGetCore or to
 * NativeStructReferenceOutputProof. TryGetCore matches each ISIL move against the Iced-decoded
 * native instruction at the same address: the MethodInfo load, the argument registers, the lea of
 * an RSP frame slot and that slot's single store. It then bounds every other use of the slot and
 * of its address. The reason string names the last stage entered, so a rejection shows where
 * matching stopped.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using System;
using System.Collections.Generic;
using System.Linq;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the element type written through the by-ref parameter of a concrete generic boolean
/// instance call on 64-bit PE binaries, by matching the MethodInfo load, the argument moves and
/// the zeroed stack slot whose address is passed as the output pointer.
/// </summary>
internal static partial class NativeByRefMethodInfoProof
{
    /// <summary>
    /// The returned callback yields null whenever the binary is not a 64-bit PE, the instruction
    /// set is not x86, the method has no control-flow graph, or TryGet rejects the call; otherwise
    /// it yields the recovered element type.
    /// </summary>
    internal static Func<Instruction, int, TypeAnalysisContext?> Create(MethodAnalysisContext method)
    {
        // Captured by the callback and filled on its first call that passes the guards, so the
        // whole method is disassembled once and reused for every later call and parameter.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        return (call, parameter) =>
        {
            if (method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } ||
                method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet ||
                method.ControlFlowGraph is not { } graph) return null;
            native ??= Utils.X86Utils.Iterate(method).ToDictionary(i => i.IP);
            // Unless the call is a CallVoid under a value model with Calls, the native target must
            // equal the ISIL method's underlying pointer, and that address must list a concrete
            // generic implementation whose base method is the method's definition. In the
            // remaining case OriginalEntry decides. The final arguments turn on nominal frame
            // typing when Calls is modelled and let int3 no-return stubs be recognised.
            if (!TryGet(
                graph,
                method.FrameAccessWidths,
                native,
                call,
                parameter,
                address => MetadataResolver.ResolveMethodMetadataSlot(method, address),
                (pointer, target) => call.OpCode != OpCode.CallVoid ||
                    !method.AppContext.ValueModel.HasFlag(ValueModelMode.Calls)
                    ? target.UnderlyingPointer == pointer &&
                      target.BaseMethodContext.Definition is not null &&
                      method.AppContext.Binary.ConcreteGenericImplementationsByAddress
                          .TryGetValue(pointer, out List<LibCpp2IL.Cpp2IlMethodRef>? implementations) &&
                      implementations.Any(v => ReferenceEquals(v.BaseMethod,
                          target.BaseMethodContext.Definition))
                    : NativeStructReferenceOutputProof.OriginalEntry(target, pointer),
                out TypeAnalysisContext? element,
                out string reason,
                (pointer, register) => UnreadHelper(
                    method.AppContext.ValueModel,
                    Utils.NativeCallUtils.IsUnobservableNativeHelper(method, pointer),
                    pointer,
                    register,
                    address =>
                    {
                        // Reads at most 15 bytes, the longest x86 instruction, stopping at the
                        // first address that does not map inside the raw file, so a helper near
                        // the end of the image still decodes from the bytes that exist.
                        List<byte> bytes = [];
                        for (int offset = 0; offset < 15; offset++)
                        {
                            if (!method.AppContext.Binary.TryMapVirtualAddressToRaw(
                                    address + (ulong)offset, out long raw) || raw < 0 ||
                                raw >= method.AppContext.Binary.RawLength) break;
                            bytes.Add(method.AppContext.Binary.GetByteAtRawAddress((ulong)raw));
                        }

                        // No mapped bytes gives null, which InputIsUnread treats as a failed path;
                        // otherwise only the first decoded instruction is used.
                        return bytes.Count == 0 ? null : Utils.X86Utils.Disassemble(
                            bytes.ToArray(), address, false).First();
                    }),
                method.AppContext.ValueModel.HasFlag(ValueModelMode.Calls),
                pointer => Utils.NativeCallUtils.IsNoReturnCallInt3Stub(method, pointer)))
                return null;
            return element;
        };
    }

    /// <summary>
    /// Nominal frame typing on a CallVoid goes to the struct-reference proof; every other
    /// combination runs TryGetCore with binding-only mode off. With unreadHelperInput left null,
    /// PointerUsesAreSafe rejects any helper call that receives the slot address.
    /// </summary>
    internal static bool TryGet(
        Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        Instruction call,
        int parameter,
        Func<ulong, MethodAnalysisContext> metadataAt,
        Func<ulong, ConcreteGenericMethodAnalysisContext, bool> registered,
        out TypeAnalysisContext? element,
        out string reason,
        Func<ulong, Register, bool>? unreadHelperInput = null,
        bool nominalFrameType = false,
        Func<ulong, bool>? noReturn = null)
    {
        if (!nominalFrameType || call.OpCode != OpCode.CallVoid)
            return TryGetCore(graph, widths, native, call, parameter, metadataAt, registered,
                out element, out reason, false, unreadHelperInput, nominalFrameType, noReturn);
        return NativeStructReferenceOutputProof.TryGet(graph, widths, native, call, parameter,
            metadataAt, registered, out element, out reason, unreadHelperInput);
    }

    private static bool TryGetCore(
        Graphs.ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int), int> widths,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        Instruction call,
        int parameter,
        Func<ulong, MethodAnalysisContext> metadataAt,
        Func<ulong, ConcreteGenericMethodAnalysisContext, bool> registered,
        out TypeAnalysisContext? element,
        out string reason,
        bool bindingOnly,
        Func<ulong, Register, bool>? unreadHelperInput = null,
        bool nominalFrameType = false,
        Func<ulong, bool>? noReturn = null)
    {
        // reason is advanced before each stage, so on failure it names the stage that stopped the
        // match.
        element = null; reason = "signature";
        // Operand 1 stands for rax, then the Windows x64 argument registers follow. With two
        // parameters the operands are method, rax, rcx, rdx, r8, r9; the by-ref output is
        // parameter 1 in r8 and the MethodInfo is in r9. The single-parameter form is allowed only
        // under nominal typing; there the output is parameter 0 in rdx and the MethodInfo is in
        // r8.
        bool single = nominalFrameType && parameter == 0;
        int parameterCount = single ? 1 : 2;
        int methodOperand = single ? 4 : 5;
        int outputOperand = single ? 3 : 4;
        Register methodRegister = single ? Register.R8 : Register.R9;
        Register outputRegister = single ? Register.RDX : Register.R8;
        // The ISIL call must pass exactly parameterCount + 4 register locals in that order and
        // carry no conversion, width extension or recovered return buffer. It must also target a
        // non-static concrete generic method returning bool whose by-ref is its last parameter.
        if (parameter != (single ? 0 : 1) || call.OpCode != OpCode.Call ||
            call.Operands.Count != parameterCount + 4 ||
            call.NumericConversion is not null || call.WidthExtension is not null ||
            call.ReturnBufferRecovered ||
            call.Operands[0] is not ConcreteGenericMethodAnalysisContext info ||
            info.IsStatic || info.Parameters.Count != parameterCount ||
            info.ReturnType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN ||
            call.Operands.Skip(1).Any(o => o is not LocalVariable) ||
            !Names(call.Operands[1], "rax") || !Names(call.Operands[2], "rcx") ||
            !Names(call.Operands[3], "rdx") || !Names(call.Operands[4], "r8") ||
            (!single && !Names(call.Operands[5], "r9")))
            return false;
        reason = "native-call";
        // The native instruction at the call's address must be a direct near call with a nonzero
        // target that the registered callback accepts for the ISIL target method.
        if (!native.TryGetValue(call.Address, out Iced.Intel.Instruction helper) ||
            !Ordinary(helper) ||
            helper.Mnemonic != Mnemonic.Call || helper.OpCount != 1 ||
            helper.Op0Kind != OpKind.NearBranch64 || helper.NearBranchTarget == 0 ||
            !registered(helper.NearBranchTarget, info)) return false;
        var rows = graph.Instructions;
        // Only locals assigned by exactly one instruction get a producer, so every later lookup
        // fails for a register local written more than once; the dominator info is built once and
        // shared by all dominance tests below.
        var producers = rows.Where(i => i.Destination is LocalVariable)
            .GroupBy(
                i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        var dominators = Graphs.DominatorInfo.ForDominanceQueries(graph);
        reason = "metadata";
        // The MethodInfo register must come from one 8-byte RIP-relative mov. The metadata slot it
        // reads must resolve to the same concrete generic method as the ISIL move's operand and
        // share the call target's base method. That resolved method must be a non-static bool
        // method whose by-ref points at a closed managed reference type. In the two-parameter
        // form, its first parameter must be a 32-bit integer, or a managed reference under nominal
        // typing.
        if (!producers.TryGetValue((LocalVariable)call.Operands[methodOperand], out Instruction? methodMove) ||
            !Plain(methodMove) ||
            !native.TryGetValue(methodMove.Address, out Iced.Intel.Instruction methodInstruction) ||
            !Ordinary(methodInstruction) ||
            methodInstruction.Mnemonic != Mnemonic.Mov || methodInstruction.OpCount != 2 ||
            methodInstruction.Op0Kind != OpKind.Register ||
            methodInstruction.Op0Register != methodRegister ||
            methodInstruction.Op1Kind != OpKind.Memory ||
            !methodInstruction.IsIPRelativeMemoryOperand ||
            methodInstruction.MemorySize.GetSize() != 8 ||
            methodMove.Operands[1] is not ConcreteGenericMethodAnalysisContext template ||
            metadataAt(methodInstruction.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext actual ||
            !SameMethod(template, actual) ||
            !ReferenceEquals(actual.BaseMethodContext, info.BaseMethodContext) ||
            actual.IsStatic || actual.Parameters.Count != parameterCount ||
            actual.ReturnType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN ||
            actual.Parameters[parameter].ParameterType is not ByRefTypeAnalysisContext byRef ||
            !ManagedReference(byRef.ElementType) || !Closed(actual) ||
            !(single || Integer32(actual.Parameters[0].ParameterType) ||
              nominalFrameType && ManagedReference(actual.Parameters[0].ParameterType)))
            return false;
        reason = "metadata-freshness";
        // The load must precede the call in the same block, and the register must stay natively
        // unwritten in between, so the call receives exactly that metadata.
        if (!OperationDominates(graph, dominators, methodMove, call) ||
            !ReferenceEquals(graph.FindBlockByInstruction(methodMove), graph.FindBlockByInstruction(call)) ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native,methodMove.Address,call.Address,methodRegister,null,false))
            return false;
        reason = "arguments";
        // rcx carries the 8-byte instance. rdx is checked only in the two-parameter form: it is 4
        // bytes for a 32-bit first parameter and 8 otherwise, so an int argument must arrive
        // through a mov into edx.
        int argumentSize = Integer32(actual.Parameters[0].ParameterType) ? 4 : 8;
        foreach ((int index, Register argument, int argumentWidth) in single
                     ? new[] {(2, Register.RCX, 8)}
                     : new[] {(2, Register.RCX, 8), (3, Register.RDX, argumentSize)})
        {
            // Each argument needs a single dominating mov into that register at the exact width,
            // with a source matching the ISIL operand and no native write to the register before
            // the call.
            if (!producers.TryGetValue((LocalVariable)call.Operands[index], out Instruction? move) ||
                !Plain(move) ||
                !OperationDominates(graph,dominators, move, call) ||
                !native.TryGetValue(move.Address,out Iced.Intel.Instruction instruction) || !Ordinary(instruction) ||
                instruction.Mnemonic != Mnemonic.Mov || instruction.OpCount != 2 ||
                instruction.Op0Kind != OpKind.Register ||
                instruction.Op0Register.GetFullRegister() != argument ||
                instruction.Op0Register.GetSize() != argumentWidth ||
                !MatchesSource(move.Operands[1], instruction, argumentWidth) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native,move.Address,call.Address,argument,null,false)) return false;
        }
        reason = "output-address";
        // The output pointer must be a lea of [rsp+disp] with no index, in the same block as the
        // call and unchanged until it. The ISIL side must take the address of a local that has a
        // stack offset. The lea's displacement then identifies the frame slot in every later
        // native check.
        if (!producers.TryGetValue((LocalVariable)call.Operands[outputOperand], out Instruction? output) ||
            !Plain(output) ||
            output.Operands[1] is not AddressOfOperand{Value:LocalVariable slot} || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _) ||
            !OperationDominates(graph,dominators, output, call) ||
            !ReferenceEquals(graph.FindBlockByInstruction(output), graph.FindBlockByInstruction(call)) ||
            !native.TryGetValue(output.Address, out Iced.Intel.Instruction lea) || !Ordinary(lea) ||
            lea.Mnemonic != Mnemonic.Lea || lea.OpCount != 2 ||
            lea.Op0Kind != OpKind.Register || lea.Op0Register != outputRegister ||
            lea.Op1Kind != OpKind.Memory ||
            lea.MemoryBase != Register.RSP ||
            lea.MemoryIndex != Register.None ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native,output.Address,call.Address,outputRegister,null,false)) return false;
        reason = "slot-shape";
        // The slot needs one dominating store recorded as 8 bytes wide, whose native mov writes
        // the same 8-byte [rsp+disp], tying the ISIL local to the lea's frame location.
        if (!producers.TryGetValue(slot, out Instruction? zero) || !Plain(zero) ||
            !OperationDominates(graph,dominators, zero, call) ||
            widths.GetValueOrDefault((zero, 0)) != 8 ||
            !native.TryGetValue(zero.Address, out Iced.Intel.Instruction mov) ||
            !FrameMemory(mov, 0, lea.MemoryDisplacement64))
            return false;
        // Binding-only mode stops once the call and slot are matched; the nominal pass below uses
        // it to ask what type another call writes into the same slot.
        if (bindingOnly)
        {
            element = byRef.ElementType;
            reason = "argument-contract";
            return true;
        }
        // consumed collects address-of instructions already accounted for, so the final scan does
        // not reject them as reads of the slot. Without nominal typing, only the lea result is
        // followed, starting from this call.
        HashSet<Instruction> consumed = [];
        if (nominalFrameType)
        {
            // Under nominal typing, every address-of taken on the slot must land in a local. That
            // local must reach exactly one one- or two-parameter concrete generic call, as its
            // last argument at operand Parameters.Count + 2.
            foreach (Instruction addressOf in rows.Where(r => r.Operands.Count == 2 &&
                         r.Operands[1] is AddressOfOperand { Value: LocalVariable local } &&
                         ReferenceEquals(local, slot)))
            {
                if (addressOf.Destination is not LocalVariable pointer)
                    return false;
                Instruction[] consumers = rows.Where(r =>
                    r.OpCode == OpCode.Call &&
                    r.Operands[0] is ConcreteGenericMethodAnalysisContext target &&
                    target.Parameters.Count is 1 or 2 &&
                    r.Operands.Count == target.Parameters.Count + 4 &&
                    r.Operands[target.Parameters.Count + 2] == pointer).ToArray();
                if (consumers.Length != 1)
                    return false;
                Instruction consumer = consumers[0];
                int count = ((MethodAnalysisContext)consumer.Operands[0]).Parameters.Count;
                // The consumer is matched recursively: a one-parameter consumer with parameter 0
                // and the pointer in rdx, a two-parameter one with parameter 1 and r8. Its bound
                // type must equal this call's element type, and the pointer may reach only that
                // consumer and unread helpers.
                TryGetCore(graph, widths, native, consumer, count - 1, metadataAt, registered,
                    out TypeAnalysisContext? bound, out _, true, unreadHelperInput, true, noReturn);
                if (bound is null ||
                    !ValueTypeStackBufferRecovery.SameSnapshotType(bound, byRef.ElementType) ||
                    !PointerUsesAreSafe(pointer, consumer, rows, native, unreadHelperInput,
                        count + 2, count == 1 ? Register.RDX : Register.R8))
                    return false;
                consumed.Add(addressOf);
            }
        }
        else if (!PointerUsesAreSafe(
                     (LocalVariable)output.Destination!, call, rows, native,
                     unreadHelperInput, outputOperand, outputRegister))
            return false;
        // Under nominal typing, the store must also be the only initializer of that displacement,
        // as judged natively from its instruction pointer.
        if (nominalFrameType && !SoleReferenceFrameInitializer(native, mov.IP, lea.MemoryDisplacement64))
            return false;
        // Every other reader of the slot must be a plain 8-byte move out of it that natively reads
        // the same [rsp+disp]. It must be dominated by the call, or by the store under nominal
        // typing. Without nominal typing, the native path from the call must also leave the slot
        // unwritten. Any other read rejects the proof.
        foreach (Instruction operation in rows)
        {
            if (ReferenceEquals(operation, zero) || ReferenceEquals(operation, output) ||
                consumed.Contains(operation) || !FrameReturnCopyRecovery.ReadsValue(operation, slot))
                continue;
            if (Plain(operation) && operation.Operands[1] == slot &&
                operation.Destination is LocalVariable &&
                OperationDominates(graph, dominators, nominalFrameType ? zero : call, operation) &&
                widths.GetValueOrDefault((operation, 1)) == 8 &&
                native.TryGetValue(operation.Address, out Iced.Intel.Instruction use) &&
                FrameMemory(use, 1, lea.MemoryDisplacement64) &&
                (nominalFrameType || UnwrittenPath(call.Address, operation.Address, native)))
                continue;
            return false;
        }
        element = byRef.ElementType;
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Walks native control flow depth-first from start. It returns true as soon as a mov uses
    /// [rsp+displacement], whether read or write, or when the walk cannot be followed; false means
    /// every path reached a return without touching the slot. Calls are stepped over to their next
    /// instruction rather than entered.
    /// </summary>
    internal static bool FrameReadAfterChange(
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        ulong start, ulong displacement)
    {
        Stack<ulong> work = new();
        work.Push(start);
        HashSet<ulong> seen = [];
        while (work.TryPop(out ulong address))
        {
            if (!seen.Add(address)) continue;
            native.TryGetValue(address, out Iced.Intel.Instruction n);
            // More than 256 distinct addresses, or an instruction failing Ordinary, ends the walk
            // with true.
            if (seen.Count > 256 || !Ordinary(n)) return true;
            if (n.Mnemonic == Mnemonic.Mov && n.MemoryBase == Register.RSP &&
                n.MemoryDisplacement64 == displacement)
                return true;
            if (n.FlowControl == FlowControl.Return) continue;
            // Indirect jumps, interrupts and other flow kinds also give true, since their
            // successors are not known here.
            if (n.FlowControl is not (FlowControl.Next or FlowControl.Call or
                FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch))
                return true;
            if (n.FlowControl is FlowControl.ConditionalBranch
                or FlowControl.UnconditionalBranch)
                work.Push(n.NearBranchTarget);
            if (n.FlowControl is not FlowControl.UnconditionalBranch)
                work.Push(n.NextIP);
        }
        return false;
    }

    /// <summary>
    /// Follows the pointer breadth-first through plain copies and through phis whose inputs are all
    /// locals. Every other read must be a direct call passing the pointer only at the given operand
    /// and register, to a target the unread callback clears for that register. The producer's own
    /// read of root is skipped. Defaults match the two-parameter output position, operand 4 in R8.
    /// </summary>
    internal static bool PointerUsesAreSafe(
        LocalVariable root, Instruction producer,
        IEnumerable<Instruction> rows, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        Func<ulong, Register, bool>? unread, int argument = 4,
        Register register = Register.R8)
    {
        Queue<LocalVariable> work = new();
        HashSet<LocalVariable> visited = [];
        work.Enqueue(root);
        while (work.Count != 0)
        {
            LocalVariable value = work.Dequeue();
            // visited keeps copies and phis that feed one another from being processed twice.
            if (!visited.Add(value)) continue;
            foreach (Instruction use in rows.Where(i => FrameReturnCopyRecovery.ReadsValue(i, value)))
            {
                if (ReferenceEquals(use, producer) &&
                    ReferenceEquals(value, root))
                    continue;
                if (use.Destination is LocalVariable duplicate &&
                    use.NumericConversion is null && use.WidthExtension is null &&
                    ((Plain(use) && use.Operands[1] == value) ||
                     (use.OpCode == OpCode.Phi &&
                      use.Operands.Skip(1).All(o => o is LocalVariable))))
                {
                    work.Enqueue(duplicate);
                    continue;
                }
                // The native instruction at the same address must be a direct call to the same
                // target as the ISIL operand; a null unread callback makes this false.
                bool unread_helper = use.OpCode == OpCode.Call &&
                    use.NumericConversion is null && use.WidthExtension is null &&
                    !use.ReturnBufferRecovered &&
                    use.Operands.Count > argument &&
                    use.Operands[0] is ulong target &&
                    use.Operands[argument] == value &&
                    Names(value, Utils.X86Utils.GetRegisterName(register)) &&
                    !use.Operands.Where((_, index) => index != argument).Any(
                        o => ContainsValue(o, value)) &&
                    native.TryGetValue(use.Address, out Iced.Intel.Instruction helper) && Ordinary(helper) &&
                    helper.Mnemonic == Mnemonic.Call && helper.OpCount == 1 &&
                    helper.Op0Kind == OpKind.NearBranch64 && helper.NearBranchTarget == target &&
                    unread?.Invoke(target, register) == true;
                if (!unread_helper)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The helper is examined only when the value model includes Calls or the helper is
    /// unobservable, and only Calls mode lets the walk step over calls.
    /// </summary>
    internal static bool UnreadHelper(
        ValueModelMode mode, bool unobservable, ulong start, Register register,
        Func<ulong, Iced.Intel.Instruction?> decode) =>
        (mode.HasFlag(ValueModelMode.Calls) || unobservable) && InputIsUnread(
            start, register, decode, mode.HasFlag(ValueModelMode.Calls));

    /// <summary>
    /// Walks every path depth-first and succeeds when each path overwrites the register or ends at
    /// an interrupt. Undecodable bytes, segment prefixes, indirect or unknown flow, and more than
    /// 8192 visits fail. Reaching an address already done counts as success, so loops end.
    /// </summary>
    internal static bool InputIsUnread(
        ulong start, Register register,
        Func<ulong, Iced.Intel.Instruction?> decode,
        bool allowCalls = false)
    {
        HashSet<ulong> active = [], done = [];
        InstructionInfoFactory info = new();
        int count = 0;
        bool Visit(ulong address)
        {
            if (!done.Add(address)) return true;
            if (++count > 8192) return false;
            Iced.Intel.Instruction? nullableInstruction = decode(address);
            if (nullableInstruction is not Iced.Intel.Instruction instruction)
                return false;
            if (instruction.SegmentPrefix != Register.None)
                return false;
            // With calls allowed, the call's IP stays in active while its fall-through is walked.
            // A return met meanwhile revisits active.Max(), which is already in done and so
            // succeeds; a return with nothing active fails.
            if (allowCalls && instruction.FlowControl == FlowControl.Call)
            {
                active.Add(instruction.IP);
                if (!Visit(instruction.NextIP))
                    return false;
                active.Remove(instruction.IP);
            }
            else if (instruction.FlowControl == FlowControl.Interrupt)
            {
                // Removing the address from done lets a later path arriving here walk it again.
                done.Remove(address);
                return true;
            }
            UsedRegister[] usedRegisters = info.GetInfo(instruction).GetUsedRegisters().ToArray();
            UsedMemory[] usedMemory = info.GetInfo(instruction).GetUsedMemory().ToArray();
            // With calls not allowed, any reference to the register fails the path, including
            // writes. This covers use as a memory base, index or segment, and any access listed
            // among the used registers.
            if (!allowCalls &&
                (instruction.MemoryBase == register ||
                 instruction.MemoryIndex == register ||
                 instruction.SegmentPrefix == register ||
                 usedMemory.Any(m => m.Base == register || m.Index == register ||
                     m.Segment == register) ||
                 usedRegisters.Any(m => m.Register == register)))
                return false;
            // A write of the register as first operand ends the path, since the incoming value can
            // no longer be read after it.
            if (instruction.Op0Register == register &&
                usedRegisters.Any(r => r.Register == register &&
                    r.Access is OpAccess.Write or OpAccess.CondWrite))
                return true;
            if (instruction.FlowControl == FlowControl.Return)
                return active.Count != 0 && Visit(active.Max());
            if (instruction.FlowControl is FlowControl.Next or FlowControl.Call
                or FlowControl.IndirectCall) return Visit(instruction.NextIP);
            if (instruction.FlowControl == FlowControl.UnconditionalBranch)
                return instruction.Op0Kind == OpKind.NearBranch64 && Visit(instruction.NearBranchTarget);
            if (instruction.FlowControl == FlowControl.ConditionalBranch)
                return instruction.Op0Kind == OpKind.NearBranch64 &&
                    Visit(instruction.NearBranchTarget) && Visit(instruction.NextIP);
            if (instruction.FlowControl == FlowControl.Interrupt)
            {
                done.Remove(address);
                return true;
            }
            return false;
        }
        return Visit(start);
    }

    /// <summary>
    /// Requires an ordinary two-operand mov whose given operand is an 8-byte [rsp+displacement]
    /// with no index; operand 0 means a store to the slot, 1 a load from it.
    /// </summary>
    internal static bool FrameMemory(Iced.Intel.Instruction n, int operand, ulong displacement) =>
        Ordinary(n) && n.Mnemonic == Mnemonic.Mov && n.OpCount == 2 &&
        n.GetOpKind(operand) == OpKind.Memory && n.MemoryBase == Register.RSP &&
        n.MemoryIndex == Register.None && n.MemoryDisplacement64 == displacement &&
        n.MemorySize.GetSize() == 8;

    /// <summary>
    /// A register source needs the expected width and a matching ISIL local register name. A memory
    /// source must be a non-RIP-relative [base+disp] with a 64-bit base and no index. It must match
    /// an ISIL memory operand of that width, base and addend, or a field reference at that offset;
    /// mov edx,[rbx+10h] matches a 4-byte operand on rbx with addend 16.
    /// </summary>
    private static bool MatchesSource(object source, Iced.Intel.Instruction n, int width)
    {
        if (n.Op1Kind == OpKind.Register)
            return n.Op1Register.GetSize() == width &&
                Names(source, Utils.X86Utils.GetRegisterName(n.Op1Register));
        return n.Op1Kind == OpKind.Memory &&
            n.MemorySize.GetSize() == width &&
            !n.IsIPRelativeMemoryOperand &&
            n.MemoryBase.GetSize() == 8 &&
            n.MemoryIndex == Register.None &&
            (source is MemoryOperand { ValueSize: var memoryWidth, Index: null } address
                ? (memoryWidth == width &&
                   Names(address.Base, Utils.X86Utils.GetRegisterName(n.MemoryBase)) &&
                   address.Addend == (long)n.MemoryDisplacement64)
                : source is FieldReference field
                    ? Names(field.Local, Utils.X86Utils.GetRegisterName(n.MemoryBase)) &&
                      field.Offset == (long)n.MemoryDisplacement64
                    : false);
    }

    /// <summary>
    /// A two-operand move with no numeric conversion or width extension, so its destination is an
    /// exact copy of operand 1.
    /// </summary>
    private static bool Plain(Instruction i) =>
        i.OpCode == OpCode.Move && i.Operands.Count == 2 &&
        i.NumericConversion is null && i.WidthExtension is null;

    /// <summary>
    /// Within one block, first must come strictly before last by position; across blocks, block
    /// dominance decides, and an instruction in no block fails.
    /// </summary>
    private static bool OperationDominates(
        Graphs.ISILControlFlowGraph graph,
        Graphs.DominatorInfo dominators,
        Instruction first,
        Instruction last)
    {
        Graphs.Block? a = graph.FindBlockByInstruction(first), b = graph.FindBlockByInstruction(last);
        return a is not null && b is not null && (ReferenceEquals(a, b)
            ? a.Instructions.IndexOf(first) < a.Instructions.IndexOf(last)
            : dominators.Dominates(a, b));
    }


    /// <summary>
    /// True only for a local bound to a register of exactly that name.
    /// </summary>
    private static bool Names(object value, string name) =>
        value is LocalVariable local && local.Register.Name == name;

    /// <summary>
    /// Rejects invalid decodes and lock, rep, repne or segment prefixes, since those change what a
    /// plain mov, lea or call does.
    /// </summary>
    internal static bool Ordinary(Iced.Intel.Instruction n) =>
        !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix &&
        n.SegmentPrefix == Register.None;

    /// <summary>
    /// Enums count by their underlying type, so an enum backed by int or uint passes like the
    /// integer itself.
    /// </summary>
    private static bool Integer32(TypeAnalysisContext type) =>
        (type.IsEnumType ? type.EnumUnderlyingType : type)?.Type is
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 or
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U4;

    /// <summary>
    /// Non-value types qualify unless wrapped or a generic parameter; single-dimension arrays
    /// qualify as well.
    /// </summary>
    internal static bool ManagedReference(TypeAnalysisContext type) =>
        (type.IsValueType is false && type is not WrappedTypeAnalysisContext and not GenericParameterTypeAnalysisContext) ||
        type is SzArrayTypeAnalysisContext;

    /// <summary>
    /// Wrapped types are closed when their element is, generic instances when every argument is,
    /// and other types when they declare no generic parameters.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type) =>
        type is not GenericParameterTypeAnalysisContext &&
        (type is WrappedTypeAnalysisContext wrapped
            ? Closed(wrapped.ElementType)
            : type is GenericInstanceTypeAnalysisContext g
                ? g.GenericArguments.All(Closed)
                : type.GenericParameters.Count == 0);

    internal static bool Closed(ConcreteGenericMethodAnalysisContext method)
    {
        return !method.IsPartialInstantiation &&
               method.TypeGenericParameters.All(Closed) && method.MethodGenericParameters.All(Closed) &&
               method.Parameters.All(p => Closed(p.ParameterType));
    }


    /// <summary>
    /// Both must share the base method reference and agree argument by argument, compared
    /// nominally.
    /// </summary>
    internal static bool SameMethod(ConcreteGenericMethodAnalysisContext a, ConcreteGenericMethodAnalysisContext b) =>
        ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext) &&
        a.TypeGenericParameters.Count == b.TypeGenericParameters.Count &&
        a.MethodGenericParameters.Count == b.MethodGenericParameters.Count &&
        a.TypeGenericParameters.Zip(b.TypeGenericParameters, SameNominalType).All(x => x) &&
        a.MethodGenericParameters.Zip(b.MethodGenericParameters, SameNominalType).All(x => x);

    /// <summary>
    /// Arrays compare by element, generic instances by definition and then each argument
    /// recursively; anything else falls back to SameSnapshotType.
    /// </summary>
    internal static bool SameNominalType(TypeAnalysisContext a, TypeAnalysisContext b)
    {
        if (a is SzArrayTypeAnalysisContext sa && b is SzArrayTypeAnalysisContext sb)
            return SameNominalType(sa.ElementType, sb.ElementType);

        if (a is GenericInstanceTypeAnalysisContext ga &&
            b is GenericInstanceTypeAnalysisContext gb)
            return ValueTypeStackBufferRecovery.SameSnapshotType(ga.GenericType, gb.GenericType) &&
                ga.GenericArguments.Count == gb.GenericArguments.Count &&
                ga.GenericArguments.Zip(gb.GenericArguments, SameNominalType).All(equal => equal);

        return ValueTypeStackBufferRecovery.SameSnapshotType(a, b);
    }

    /// <summary>
    /// Wraps the operand in a temporary return instruction so that ReadsValue's operand scan
    /// decides whether it mentions value.
    /// </summary>
    internal static bool ContainsValue(object operand, LocalVariable value) =>
        FrameReturnCopyRecovery.ReadsValue(
            new Instruction(-1, OpCode.Return, new object[] { operand }), value);
}
