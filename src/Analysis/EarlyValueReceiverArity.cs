/*
 * Rewrites calls to closed generic value-type instance methods that take no arguments in 64-bit PE
 * binaries, so each call names the resolved method and keeps only the stack address of its
 * receiver. Run checks for a repeated-copy candidate first. Then, for every instruction,
 * TryResolveNativeZeroArgumentCall resolves the callee from a metadata slot load and re-decodes
 * the raw machine code to confirm the exact call setup. TryFrameReceiver then follows single-write
 * moves back to a frame address. The receiver's local must also be a known copy destination of
 * matching type before the call's operands are replaced in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class EarlyValueReceiverArity
{
    internal static int Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE images are handled, because the byte checks below decode x64 code and
        // expect Windows argument registers; without a graph nothing is rewritten and 0 is
        // returned.
        if (method.AppContext.Binary is not PE { is32Bit: false } || method.ControlFlowGraph is not { } graph) return 0;
        var destinations = new Dictionary<LocalVariable, TypeAnalysisContext>();
        // The dictionary passed to the repeated-copy check is later looked up by receiver local;
        // when the check returns false, RunEligible visits no instruction at all.
        var repeated = FrameReturnCopyRecovery.HasRepeatedCopyCandidate(method, destinations, null, false);
        return RunEligible(graph, repeated, call =>
        {
            if (!TryResolveNativeZeroArgumentCall(method, call, out var named))
                return false;
            if (!TryFrameReceiver(graph, call, instruction =>
            {
                var moveBytes = method.AppContext.Binary.GetRawBinaryContent();
                // Reads at most 15 bytes, the x86 maximum instruction length, from the move's file
                // offset; a zero, unmapped or out-of-file address rejects the move.
                if (instruction.Address == 0 || !method.AppContext.Binary.TryMapVirtualAddressToRaw(instruction.Address, out var raw) || raw < 0 || raw >= moveBytes.Length) return false;
                return NativePointerMove(moveBytes.Slice((int)raw, Math.Min(15, moveBytes.Length - (int)raw)).ToArray());
            }, out var llvmReceiver))
                return false;
            // The receiver's frame local must be a known copy destination whose type matches the
            // callee's declaring type, otherwise the call is left untouched.
            if (llvmReceiver!.Value is not LocalVariable receiverLocal || !destinations.TryGetValue(receiverLocal, out var copied) || !ValueTypeStackBufferRecovery.SameSnapshotType(copied, named!.DeclaringType))
                return false;
            // Rewrites in place: operand 0 becomes the resolved method and operand 1 the frame
            // address, and every later operand, including the metadata local at index 2, is
            // dropped.
            call.Operands[0] = named;
            call.Operands[1] = llvmReceiver;
            call.Operands.RemoveRange(2, call.Operands.Count - 2);
            return true;
        });
    }

    internal static bool TryResolveNativeZeroArgumentCall(MethodAnalysisContext method, Instruction call, out ConcreteGenericMethodAnalysisContext? named)
    {
        named = null;
        if (method.AppContext.Binary is not PE { is32Bit: false } || method.ControlFlowGraph is not { } graph) return false;
        // Expects a void call with the target address in operand 0, the receiver in operand 1 and
        // the metadata local in operand 2.
        if (call.OpCode != OpCode.CallVoid || call.Operands.Count < 3 || call.Operands[0] is not ulong target || call.Operands[2] is not LocalVariable metadata)
            return false;
        // Take(2) tells a single definition apart from several; the metadata local must be written
        // exactly once, by a move from a constant memory slot whose Addend is the slot address.
        var definition = graph.Instructions.Where(i => i.Destination == metadata).Take(2).ToArray();
        if (definition is not [{ OpCode: OpCode.Move } metadataMove] || metadataMove.Operands is not [_, MemoryOperand { IsConstant: true } slot])
            return false;
        // The slot load must sit in the same block as the call and come before it.
        if (MetadataResolver.ResolveMethodMetadataSlot(method, (ulong)slot.Addend) is not ConcreteGenericMethodAnalysisContext metadataMethod || !HasShape(metadataMethod) || graph.FindBlockByInstruction(call) is not { } block || block != graph.FindBlockByInstruction(metadataMove) || block.Instructions.IndexOf(metadataMove) >= block.Instructions.IndexOf(call))
            return false;
        // The call target must be a registered address, and either the generic definition itself
        // lives there or exactly one concrete instance sharing its base method does.
        if (!method.AppContext.MethodsByAddress.TryGetValue(target, out var definitions)
            || !HasRegisteredDefinitionLink(metadataMethod, definitions, target) && !HasUniqueLink(metadataMethod, definitions.OfType<ConcreteGenericMethodAnalysisContext>(), target))
            return false;
        var binary = method.AppContext.Binary;
        // The metadata load must precede the call by at most 32 bytes.
        if (metadataMove.Address == 0 || call.Address <= metadataMove.Address || call.Address - metadataMove.Address > 32 || !binary.TryMapVirtualAddressToRaw(metadataMove.Address, out var explicitStart))
            return false;
        // Adds 5 for the length of a rel32 call, so the span ends right after the call; for a move
        // at 0x1000 and a call at 0x100C the span is 12 + 5 = 17 bytes.
        var span = checked((int)(call.Address - metadataMove.Address + 5));
        var bytes = binary.GetRawBinaryContent();
        // The test explicitStart > bytes.Length - span rejects a window that would run past the
        // end of the file.
        if (explicitStart < 0 || explicitStart > bytes.Length - span || !FreshNativeSetup(bytes.Slice((int)explicitStart, span).ToArray(), metadataMove.Address, call.Address, target, (ulong)slot.Addend))
            return false;
        named = metadataMethod;
        return true;
    }
    /// <summary>
    /// Count invokes tryRewrite once per instruction for its side effect, so the result is the
    /// number of calls rewritten.
    /// </summary>
    internal static int RunEligible(ISILControlFlowGraph graph, bool hasRepeatedCopies, Func<Instruction, bool> tryRewrite) => hasRepeatedCopies ? graph.Instructions.Count(tryRewrite) : 0;

    /// <summary>
    /// Requires a closed, instance, parameterless void method declared on a closed value type.
    /// </summary>
    internal static bool HasShape(ConcreteGenericMethodAnalysisContext named)
        => named.MethodRef is not null && !named.IsPartialInstantiation
            && named.MethodGenericParameters.All(Closed)
            && !named.IsStatic && named.Parameters.Count == 0 && named.IsVoid
            && named.DeclaringType is { IsValueType: true } declaring && Closed(declaring);

    /// <summary>
    /// Recursive: a generic instance is closed only if all of its arguments are, and any other type
    /// must declare no generic parameters; generic parameters, wrapped types and shared canonical
    /// types are never closed.
    /// </summary>
    private static bool Closed(TypeAnalysisContext type)
        => type is not GenericParameterTypeAnalysisContext and not WrappedTypeAnalysisContext
            && !SharedGenericUnification.IsSharedCanonical(type)
            && (type is GenericInstanceTypeAnalysisContext instance
                ? instance.GenericArguments.All(Closed)
                : type.GenericParameters.Count == 0);

    /// <summary>
    /// Exactly one cohort member may share the base method, and it must live at target with the
    /// same instance, parameterless void shape and the same generic parameter counts.
    /// </summary>
    internal static bool HasUniqueLink(ConcreteGenericMethodAnalysisContext named, IEnumerable<ConcreteGenericMethodAnalysisContext> cohort, ulong target)
        => cohort.Where(m => ReferenceEquals(m.BaseMethodContext, named.BaseMethodContext)).Take(2).ToArray() is [{ } definition]
            && definition.MethodRef is not null
            && definition.UnderlyingPointer == target
            && !definition.IsStatic && definition.Parameters.Count == 0 && definition.IsVoid
            && definition.TypeGenericParameters.Count == named.TypeGenericParameters.Count
            && definition.MethodGenericParameters.Count == named.MethodGenericParameters.Count;

    internal static bool NativePointerMove(byte[] bytes)
    {
        // Decodes only the first instruction in 64-bit mode; any trailing bytes are ignored.
        var move = Decoder.Create(64, new ByteArrayCodeReader(bytes)).Decode();
        return move.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64 or Code.Lea_r64_m;
    }

    internal static bool TryFrameReceiver(ISILControlFlowGraph graph, Instruction call, Func<Instruction, bool> nativePointerMove, out AddressOfOperand? receiver)
    {
        receiver = null;
        if (call.Operands.Count < 2)
            return false;
        // Only locals written by exactly one non-Nop instruction can be traced, so that single
        // write is the value's only source.
        var writes = graph.Instructions.Where(i => i.Destination is LocalVariable && i.OpCode != OpCode.Nop).GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        var value = call.Operands[1];
        var consumer = call;
        var seen = new HashSet<LocalVariable>();
        // Each step follows a MOV or LEA that either precedes the consumer in the same block or
        // dominates its block, and whose destination stays unclobbered until the consumer; seen
        // stops cycles of moves.
        while (value is LocalVariable local && seen.Add(local) && writes.TryGetValue(local, out var write) && write.OpCode == OpCode.Move && write.Operands is { Count: 2 } && !write.CarriesASpellableConversion && nativePointerMove(write) && graph.FindBlockByInstruction(write) is { } writeBlock && graph.FindBlockByInstruction(consumer) is { } consumerBlock
            && (writeBlock == consumerBlock ? writeBlock.Instructions.IndexOf(write) < writeBlock.Instructions.IndexOf(consumer) : dominance.Dominates(writeBlock, consumerBlock))
            && AliasStableUntil(graph, local, write, consumer))
        {
            // The move's source becomes the next value, and the move itself becomes the next
            // consumer.
            value = write.Operands[1];
            consumer = write;
        }
        // The chain must end at the address of a local that has a stack offset.
        if (value is not AddressOfOperand move || move.Value is not LocalVariable { } destination || !ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out _))
            return false;
        receiver = move;
        return true;
    }

    /// <summary>Conservatively ensures nothing between the definition and the consumer can overwrite the local or, for stack locals, frame memory.</summary>
    private static bool AliasStableUntil(ISILControlFlowGraph graph, LocalVariable local, Instruction definition, Instruction consumer)
    {
        var isStack = ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _);
        // Register names that parse as Iced registers are compared by full register, so a write to
        // EAX clobbers a RAX local; names that don't parse fall back to exact name comparison.
        var widens = Enum.TryParse(local.Register.Name, true, out Register register);
        var full = widens ? register.GetFullRegister() : Register.None;
        // These are the nonvolatile registers of the Windows x64 calling convention; a local held
        // in any other register, or one whose name does not parse, is assumed clobbered by any
        // call.
        var calleeSaved = full is Register.RBX or Register.RBP or Register.RSI or Register.RDI or Register.R12 or Register.R13 or Register.R14 or Register.R15;
        var definitionBlock = graph.FindBlockByInstruction(definition);
        // Collect the blocks from which the consumer can be reached.
        var reachesConsumer = new HashSet<Block>();
        for (var stack = new Stack<Block?>([graph.FindBlockByInstruction(consumer)]); stack!.Count > 0;)
        {
            if (stack.Pop() is not { } reached || !reachesConsumer.Add(reached))
                continue;
            foreach (var predecessor in reached.Predecessors)
                stack.Push(predecessor);
        }
        // The forward scan starts right after the definition; keying visits on block and start
        // index lets the definition block be rescanned from index 0 when a loop returns to it.
        var work = new Queue<(Block Block, int Start)>([(definitionBlock!, definitionBlock!.Instructions.IndexOf(definition) + 1)]);
        var visited = new HashSet<(Block, int)>();
        while (work.Count > 0)
        {
            var (block, start) = work.Dequeue();
            if (!visited.Add((block, start)))
                continue;
            var reachedConsumer = false;
            for (var i = start; i < block.Instructions.Count; i++)
            {
                var current = block.Instructions[i];
                if (ReferenceEquals(current, consumer))
                {
                    reachedConsumer = true;
                    break;
                }
                if (current.OpCode is OpCode.Nop)
                    continue;
                // Calls count as clobbering unless the local lives in a nonvolatile register.
                if ((current.OpCode is OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall) && !calleeSaved)
                    return false;
                if (current.Destination is LocalVariable written)
                {
                    // A stack local is rejected on any write to a stack slot, not only one at its
                    // own offset.
                    if (isStack && ValueTypeStackBufferRecovery.TryGetStackOffset(written, out _))
                        return false;
                    if (widens && Enum.TryParse(written.Register.Name, true, out Register write) && write.GetFullRegister() == full)
                        return false;
                    if (!widens && written.Register.Name == local.Register.Name)
                        return false;
                }
                // Stack locals also reject stores through memory operands or fields, since those
                // could alias the frame.
                if (isStack && current.Destination is MemoryOperand or FieldReference)
                    return false;
            }
            // Only blocks that can still reach the consumer matter.
            if (!reachedConsumer)
                foreach (var successor in block.Successors)
                    if (reachesConsumer.Contains(successor))
                        work.Enqueue((successor, 0));
        }
        // Reached only when every scanned path from the definition to the consumer passed these
        // checks.
        return true;
    }

    internal static bool HasRegisteredDefinitionLink(ConcreteGenericMethodAnalysisContext named, IEnumerable<MethodAnalysisContext> cohort, ulong target)
    {
        var definition = named.BaseMethodContext;
        // Links the call target to the generic definition itself: the definition must live at
        // target, have the same instance, parameterless void shape on a value type, and appear
        // exactly once among the registered methods.
        return target != 0 && HasShape(named) && definition.UnderlyingPointer == target
            && !definition.IsStatic && definition.Parameters.Count == 0 && definition.IsVoid
            && definition.DeclaringType is { IsValueType: true }
            && cohort.Count(method => ReferenceEquals(method, definition)) == 1;
    }

    /// <summary>Exact setup: RDX := method metadata slot, RCX := receiver via MOV or LEA, then rel32 call to the callee.</summary>
    internal static bool FreshNativeSetup(byte[] bytes, ulong start, ulong callAddress, ulong target, ulong metadataSlot)
    {
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes));
        // Setting IP makes the decoder report absolute addresses for RIP-relative operands and
        // branch targets.
        decoder.IP = start;
        var loadSlot = decoder.Decode();
        var clearReceiverSsa = decoder.Decode();
        var nativeCall = decoder.Decode();
        // Each decoded field is matched against the expected registers and addresses; the final IP
        // test requires the three instructions to fill the whole buffer, so nothing sits between
        // the slot load and the call.
        return loadSlot.Code == Code.Mov_r64_rm64 && loadSlot.Op0Register == Register.RDX && loadSlot.Op1Kind == OpKind.Memory && loadSlot.IsIPRelativeMemoryOperand && loadSlot.IPRelativeMemoryAddress == metadataSlot
            && clearReceiverSsa.Mnemonic is Mnemonic.Mov or Mnemonic.Lea && clearReceiverSsa.Op0Kind == OpKind.Register && clearReceiverSsa.Op0Register == Register.RCX && nativeCall is { Code: Code.Call_rel32_64 } && nativeCall.IP == callAddress && nativeCall.NearBranchTarget == target && decoder.IP == start + (ulong)bytes.Length;
    }
}
