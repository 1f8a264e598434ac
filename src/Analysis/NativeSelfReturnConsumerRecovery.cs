/*
 * Finds, in 64-bit PE methods, a call that returns a 12-byte value type through a stack buffer
 * followed directly by a void instance call on a 16-byte generic value type that takes that value.
 * Once the caller's machine code proves this pattern, the consumer's argument is rewired to the
 * producer's rax result. Survey scans the control flow graph and caches candidates per graph in a
 * weak table. Prepare, run after Survey on the same graph, checks each candidate with Prove and
 * edits instructions in place. It returns a Bindings object whose Dispose reverts every edit whose
 * producer still lacks ReturnBufferRecovered, and whose ConsumerFor finds the certified consumer
 * for a producer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class NativeSelfReturnConsumerRecovery
{
    /// <summary>
    /// Snapshot of one producer/consumer pair taken by Survey: the two calls, their blocks, the
    /// operand objects seen then, the single Moves defining the output address and the consumer's
    /// input, receiver and metadata arguments, and the home stack local with its offset. Prove
    /// compares these references against the live graph, so a rewrite made in between causes
    /// rejection.
    /// </summary>
    private sealed record Candidate(
        Instruction Producer, Instruction Consumer, Graphs.Block Block, Graphs.Block ConsumerBlock, object Output,
        object Receiver, object Input, Instruction OutputSetup, Instruction InputSetup,
        Instruction ReceiverSetup, Instruction MetadataSetup, LocalVariable Home, int Offset);

    /// <summary>
    /// Weakly keyed by graph so the candidates go away with the graph; each Survey call replaces
    /// the entry for its graph.
    /// </summary>
    private static readonly ConditionalWeakTable<Graphs.ISILControlFlowGraph, List<Candidate>> Surveys = new();

    internal static void Survey(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries are surveyed, matching the x64 registers that Prove later
        // checks.
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE || method.AppContext.Binary.is32Bit ||
            method.ControlFlowGraph is not { } graph) return;

        var instructions = graph.Instructions;
        // Early exit: without at least one five-operand Call and one four-operand CallVoid, no
        // pair can exist.
        if (!instructions.Any(r => r.OpCode == OpCode.Call && r.Operands.Count == 5) ||
            !instructions.Any(r => r.OpCode == OpCode.CallVoid && r.Operands.Count == 4)) return;

        // Maps each local assigned by exactly one instruction to that instruction; locals with
        // several definitions are dropped, so an argument is traced only when its source is
        // unambiguous.
        var defs = instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // True when value is such a single-definition local whose definition is a plain
        // two-operand Move; row receives that Move.
        bool Edge(object value, out Instruction row)
        {
            row = null!;
            return value is LocalVariable l && defs.TryGetValue(l, out row!) && row.OpCode == OpCode.Move &&
                   !row.CarriesASpellableConversion && row.Operands.Count == 2;
        }
        var found = new List<Candidate>();
        foreach (var block in graph.Blocks)
        {
            // A block's calls are joined with those of its sole successor when that successor has
            // no other predecessor, so a pair split across a straight-line boundary is still
            // adjacent in rows.
            var tail = block.Successors.Count == 1 ? block.Successors.Single() : null;
            var rows = block.Instructions.Concat(tail?.Predecessors.Count == 1 ? tail.Instructions : []).Where(r => r.OpCode is OpCode.Call or OpCode.CallVoid).ToArray();
            // Only directly adjacent calls are paired, so any call between producer and consumer
            // breaks the pattern.
            for (var index = 0; index + 1 < rows.Length; index++)
            {
                var producer = rows[index]; var consumer = rows[index + 1];
                if (producer.OpCode != OpCode.Call || producer.Operands.Count != 5 ||
                    consumer.OpCode != OpCode.CallVoid || consumer.Operands.Count != 4 || !Edge(producer.Operands[2], out var output))
                    continue;
                // The producer's third operand must come from taking the address of a stack-backed
                // local, and each consumer argument must trace back to its own Move.
                if (output.Operands[1] is not AddressOfOperand { Value: LocalVariable home } || !ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var offset) ||
                    !Edge(consumer.Operands[1], out var receiver) || !Edge(consumer.Operands[2], out var input) ||
                    !Edge(consumer.Operands[3], out var metadata) ||
                    graph.FindBlockByInstruction(producer) != block) continue;
                found.Add(new(producer, consumer, block, graph.FindBlockByInstruction(consumer), producer.Operands[2], consumer.Operands[1], consumer.Operands[2],
                    output, input, receiver, metadata, home, offset));
            }
        }
        // ConditionalWeakTable.Add throws on an existing key, so the old survey is removed first;
        // an empty result leaves no entry, and Prepare then does nothing.
        Surveys.Remove(graph);
        if (found.Count > 0) Surveys.Add(graph, found);
    }

    /// <summary>
    /// For each accepted candidate, the consumer's input operand is swapped for the producer's rax
    /// local, and the Move that loaded the input address becomes an operand-free Nop. Each edit is
    /// logged before it is made, so Dispose can restore it.
    /// </summary>
    internal static Bindings Prepare(MethodAnalysisContext method)
    {
        var bindings = new Bindings { MethodName = method.FullName };
        if (method.ControlFlowGraph is not { } graph || !Surveys.TryGetValue(graph, out var candidates)) return bindings;
        foreach (var candidate in candidates)
        {
            var accepted = Prove(method, candidate, out var result, out var reason);
            // Setting CPP2IL_SELF_RETURN_TRACE to 1 prints the verdict with the label of the last
            // check reached.
            if (Environment.GetEnvironmentVariable("CPP2IL_SELF_RETURN_TRACE") == "1")
                Console.Error.WriteLine($"SELF-RETURN {method.FullName} @{candidate.Producer.Address:X} {accepted} {reason}");
            if (!accepted) continue;
            bindings.Changes.Add((candidate.Producer, candidate.Consumer, candidate.Consumer.Operands[2], result!));
            candidate.Consumer.Operands[2] = result!;
            bindings.Setups.Add((candidate.Producer, candidate.InputSetup, candidate.InputSetup.Operands));
            candidate.InputSetup.OpCode = OpCode.Nop; candidate.InputSetup.Operands = [];
            // The operand list is copied after the swap, so the certificate records the rewired
            // arguments that ConsumerFor requires to be unchanged.
            bindings.Certificates.Add((candidate.Producer, candidate.Producer.Address, candidate.Consumer, candidate.Consumer.Address, candidate.Consumer.Operands.ToArray()));
        }
        return bindings;
    }

    /// <summary>
    /// Holds the undo log and certificates for one method's accepted rewrites.
    /// </summary>
    internal sealed class Bindings : IDisposable
    {
        private bool disposed;
        internal string MethodName = "";
        internal readonly List<(Instruction Producer, Instruction Consumer, object Previous, LocalVariable Replacement)> Changes = [];
        internal readonly List<(Instruction Producer, Instruction Setup, List<object> Operands)> Setups = [];
        internal readonly List<(Instruction Producer, ulong Address, Instruction Consumer, ulong ConsumerAddress, object[] Operands)> Certificates = [];
        /// <summary>
        /// Returns the consumer only if exactly one certificate names this producer and that
        /// consumer still has the recorded address, the CallVoid opcode, the identical operand
        /// objects and the rax replacement in its input slot. A second certificate or any drift
        /// yields null, as does having no certificate.
        /// </summary>
        internal Instruction? ConsumerFor(Instruction producer)
        {
            Instruction? certifiedConsumer = null;
            foreach (var c in Certificates)
            {
                if (!ReferenceEquals(c.Producer, producer)) continue;
                var consumer = c.Consumer;
                if (certifiedConsumer is not null || producer.Address != c.Address || consumer.Address != c.ConsumerAddress ||
                    consumer.OpCode != OpCode.CallVoid || consumer.Operands.Count != c.Operands.Length ||
                    !consumer.Operands.Zip(c.Operands, ReferenceEquals).All(same => same) ||
                    !Changes.Any(c => ReferenceEquals(c.Producer, producer) && ReferenceEquals(c.Consumer, consumer) &&
                        consumer.Operands.Count > 2 && ReferenceEquals(consumer.Operands[2], c.Replacement))) return null;
                certifiedConsumer = consumer;
            }
            return certifiedConsumer;
        }
        public void Dispose()
        {
            // Runs at most once. An edit is reverted only while the producer's
            // ReturnBufferRecovered flag is false and the slot still holds exactly what Prepare
            // put there, so edits made since by other code are left alone.
            if (disposed) return; disposed = true;
            foreach (var change in Changes)
            {
                if (Environment.GetEnvironmentVariable("CPP2IL_SELF_RETURN_TRACE") == "1")
                    Console.Error.WriteLine($"SELF-RETURN apply {MethodName} @{change.Producer.Address:X} changed={change.Producer.ReturnBufferRecovered}");
                if (!change.Producer.ReturnBufferRecovered && change.Consumer.Operands.Count > 2 && ReferenceEquals(change.Consumer.Operands[2], change.Replacement))
                    change.Consumer.Operands[2] = change.Previous;
            }
            foreach (var setup in Setups)
                if (!setup.Producer.ReturnBufferRecovered && setup.Setup.OpCode == OpCode.Nop && setup.Setup.Operands.Count == 0)
                { setup.Setup.OpCode = OpCode.Move; setup.Setup.Operands = setup.Operands; }
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, with reason naming the stage reached. The
    /// early stages re-check the IR snapshot; the later ones read the caller's native bytes and the
    /// consumer's body.
    /// </summary>
    private static bool Prove(MethodAnalysisContext method, Candidate c, out LocalVariable? result, out string reason)
    {
        result = null; reason = "metadata-and-survey";
        var graph = method.ControlFlowGraph!;
        // The producer callee must be a plain, non-generic method with no overridden signature,
        // whose definition pointer matches the called pointer. A null declaring type also fails,
        // because null != 0 holds.
        if (c.Producer.ReturnBufferRecovered || c.Producer.OpCode != OpCode.Call || c.Producer.Operands.Count != 5 || c.Producer.NativeTrailingReturnBuffer ||
            c.Consumer.OpCode != OpCode.CallVoid || c.Consumer.Operands.Count != 4 || c.Producer.Operands[0] is not MethodAnalysisContext producerCallee ||
            !Original(producerCallee) || producerCallee is ConcreteGenericMethodAnalysisContext || producerCallee.Definition is null ||
            producerCallee.GenericParameters.Count != 0 ||
            producerCallee.Definition.MethodPointer != producerCallee.UnderlyingPointer || producerCallee.DeclaringType?.GenericParameters.Count != 0 ||
            GenericInstantiation.HasAnyGenericParameters(producerCallee.DeclaringType) || c.Consumer.Operands[0] is not ConcreteGenericMethodAnalysisContext consumer || !Original(consumer)) return false;
        reason = "consumer-signature";
        // The consumer must be a fully instantiated void instance method on a value type, taking
        // one argument of exactly the producer's return type.
        if (consumer.IsStatic || consumer.Parameters.Count != 1 || consumer.IsPartialInstantiation ||
            consumer.ReturnType != method.AppContext.SystemTypes.SystemVoidType ||
            !consumer.DeclaringType!.IsValueType || GenericInstantiation.HasAnyGenericParameters(consumer.DeclaringType) ||
            !producerCallee.ReturnType!.IsValueType || GenericInstantiation.HasAnyGenericParameters(producerCallee.ReturnType) ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(consumer.Parameters[0].ParameterType, producerCallee.ReturnType)) return false;
        reason = $"layout:{ObjectFieldZeroRecovery.ExactSize(producerCallee.ReturnType, method)}/{ObjectFieldZeroRecovery.ExactSize(consumer.DeclaringType, method)}";
        // Exact sizes 12 and 16 match the fixed copy widths in SelfCopyWindow, and the producer
        // must return through a hidden buffer under the x64 convention.
        if (ObjectFieldZeroRecovery.ExactSize(producerCallee.ReturnType, method) != 12 ||
            ObjectFieldZeroRecovery.ExactSize(consumer.DeclaringType!, method) != 16 ||
            !X64CallingConventionResolver.IsReturningAnOversizedStructure(producerCallee)) return false;
        reason = $"captured-operands:{c.Producer.Operands[1]} output={ReferenceEquals(c.Producer.Operands[2], c.Output)} receiver={ReferenceEquals(c.Consumer.Operands[1], c.Receiver)} input={ReferenceEquals(c.Consumer.Operands[2], c.Input)}";
        // The producer's return local must live in rax, and every operand captured by Survey must
        // still be the same object.
        if (c.Producer.Operands[1] is not LocalVariable { Register.Name: "rax" } rax ||
            !ReferenceEquals(c.Producer.Operands[2], c.Output) || !ReferenceEquals(c.Consumer.Operands[1], c.Receiver) ||
            !ReferenceEquals(c.Consumer.Operands[2], c.Input)) return false;
        reason = "captured-blocks";
        if (graph.FindBlockByInstruction(c.Consumer) is not { } consumerBlock ||
            !ReferenceEquals(graph.FindBlockByInstruction(c.Producer), c.Block) ||
            !SameOrMergedPair(c.Block, c.ConsumerBlock, consumerBlock, c.Producer, c.Consumer)) return false;
        reason = "captured-addresses";
        // Output and input setups must both take the address of the home slot, and the receiver's
        // 16 bytes must not overlap the 12-byte home: with Offset 0x20, a receiver at 0x2C or
        // above, or at 0x10 or below, passes.
        if (SameAddress(c.OutputSetup, c.Home) && SameAddress(c.InputSetup, c.Home) && ReferenceEquals(c.OutputSetup.Destination, c.Output) &&
            c.ReceiverSetup.OpCode == OpCode.Move && !c.ReceiverSetup.CarriesASpellableConversion && ReferenceEquals(c.ReceiverSetup.Destination, c.Receiver) &&
            c.ReceiverSetup.Operands is { Count: 2 } receiverOperands && receiverOperands[1] is AddressOfOperand { Value: LocalVariable receiverHome } &&
            ValueTypeStackBufferRecovery.TryGetStackOffset(receiverHome, out var receiverOffset) &&
            (receiverOffset >= c.Offset + 12 || c.Offset >= receiverOffset + 16)) { } else return false;
        reason = "input-alias-consumers";
        // Only the consumer may read the input local, so turning its defining Move into a Nop
        // leaves no other reader without a value.
        if (c.Input is not LocalVariable input || !ReferenceEquals(c.InputSetup.Destination, input) ||
            graph.Instructions.Any(row => !ReferenceEquals(row, c.Consumer) && FrameReturnCopyRecovery.ReadsValue(row, input))) return false;
        reason = "caller-body";
        var binary = method.AppContext.Binary;
        // Decode only the concrete unwind body for this entry.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var begin, out var end, false) ||
            begin != method.UnderlyingPointer || !NativeBodyEquivalence.TryReadBody(binary, begin, out var body) ||
            body.Length != (long)(end - begin)) return false;
        var native = X86Utils.Disassemble(body, begin, false).ToArray();
        // Disassembly must tile the whole range with valid, back-to-back instructions ending
        // exactly at end.
        if (native.Length == 0 || native[^1].NextIP != end || native.Where((n, i) => n.IsInvalid ||
            i > 0 && native[i - 1].NextIP != n.IP).Any()) return false;
        reason = "self-copy-window";
        // seed is the native call at the producer's address. The ten instructions after it must
        // form the self-copy window, whose last is the consumer call, and the native
        // frame-to-receiver distance must equal the IR one.
        var seed = Array.FindIndex(native, n => n.IP == c.Producer.Address);
        if (seed < 0 || seed + 10 >= native.Length || !Call(native[seed]) || native[seed].NearBranchTarget != producerCallee.UnderlyingPointer ||
            !SelfCopyWindow(native.Skip(seed + 1).Take(10).ToArray(), out var frame, out var receiver) ||
            native[seed + 10].IP != c.Consumer.Address || receiver - frame != receiverOffset - c.Offset) return false;
        reason = "address-setups";
        // A missing setup address gives a default instruction that Lea rejects. The output setup
        // must be lea rcx,[rsp+frame] before the producer call, with rcx and rsp fresh up to the
        // call as FreshNativeRegister judges. The metadata, input and receiver setups must sit at
        // window positions 1, 2 and 7.
        var setup = native.SingleOrDefault(n => n.IP == c.OutputSetup.Address);
        if (!Lea(setup, Iced.Intel.Register.RCX, frame) || setup.NextIP > c.Producer.Address ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native.ToDictionary(n => n.IP), setup.IP, c.Producer.Address, Iced.Intel.Register.RCX) ||
            !NativeAggregateLaneRecovery.FreshNativeRegister(native.ToDictionary(n => n.IP), setup.IP, c.Producer.Address, Iced.Intel.Register.RSP) ||
            native[seed + 2].IP != c.InputSetup.Address || native[seed + 7].IP != c.ReceiverSetup.Address || native[seed + 1].IP != c.MetadataSetup.Address) return false;
        reason = "consumer-registration";
        // The RIP-relative slot loaded into r8 must resolve to the same instantiation as the IR
        // consumer, and the native call target must be a registered unboxed entry for it.
        var slot = native[seed + 1].IPRelativeMemoryAddress;
        if (MetadataResolver.ResolveMethodMetadataSlot(method, slot) is not ConcreteGenericMethodAnalysisContext captured ||
            !Same(consumer, captured) || consumer.BaseMethodContext.Definition is null) return false;
        if (captured.MethodRef is not { } mref ||
            !binary.ConcreteGenericMethods.TryGetValue(mref.BaseMethod, out var all) ||
            !NativeBoundedValueConsumerProof.RegisteredUnboxed(mref, native[seed + 10].NearBranchTarget, all))
        {
            // On failure the trace lists every registered pointer pair for the same method spec
            // next to the actual call target.
            if (Environment.GetEnvironmentVariable("CPP2IL_SELF_RETURN_TRACE") == "1" &&
                captured.MethodRef is { } traceable && binary.ConcreteGenericMethods.TryGetValue(traceable.BaseMethod, out var traceableAll))
                Console.Error.WriteLine($"SELF-RETURN registration target={native[seed + 10].NearBranchTarget:X} captured={traceable.GenericVariantPtr:X}/{traceable.AdjustorThunkPtr:X} exact=" +
                    string.Join(",", traceableAll.Where(r => ReferenceEquals(r.MethodSpec, traceable.MethodSpec)).Select(r => $"{r.GenericVariantPtr:X}/{r.AdjustorThunkPtr:X}")));
            return false;
        }
        reason = "caller-entries";
        // No exceptional entry may land after the output setup and up to the consumer call. The
        // span from the setup through the end of the consumer call must have closed direct
        // entries; the checked cast throws if that span exceeds int range.
        if (!NativeExceptionalEntryProof.TryRead(binary, begin, end, out var entries, out var entryBoundary) || entries.Any(e => e > setup.IP && e <= c.Consumer.Address) ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, setup.IP, checked((int)(native[seed + 10].NextIP - setup.IP)))) return false;
        reason = "consumer-body";
        var callee = native[seed + 10].NearBranchTarget;
        // The consumer body must be a leaf matching a 12-byte input and a 16-byte receiver; on a
        // mismatch, Match supplies its own reason.
        if (!NativeBoundedValueConsumerProof.ReadLeaf(binary, callee, out var leaf, out var calleeSize) ||
            !NativeBoundedValueConsumerProof.Match(leaf, 12, 16, out reason)) return false;
        reason = "consumer-entries";
        if (!NativeExceptionalEntryProof.HasClosedDirectEntries(binary, callee, calleeSize)) return false;
        // result is the producer's rax local, which Prepare installs as the consumer's input.
        reason = "accepted"; result = rax; return true;
    }

    /// <summary>
    /// Accepts the consumer's current block if it is the block Survey recorded or, after a merge,
    /// the producer's own block. The blocks must be straight-line adjacent, and within one block
    /// the producer must come before the consumer.
    /// </summary>
    internal static bool SameOrMergedPair(Graphs.Block producerBlock, Graphs.Block savedConsumer,
        Graphs.Block currentConsumer, Instruction producer, Instruction consumer) =>
        (ReferenceEquals(currentConsumer, savedConsumer) || ReferenceEquals(currentConsumer, producerBlock)) &&
        StraightLinePair(producerBlock, currentConsumer) &&
        (!ReferenceEquals(currentConsumer, producerBlock) || (producerBlock.Instructions.IndexOf(producer) is >= 0 and var seed &&
            seed < producerBlock.Instructions.IndexOf(consumer)));
    /// <summary>
    /// True for the same block, or for a single edge whose ends have no other successor or
    /// predecessor.
    /// </summary>
    internal static bool StraightLinePair(Graphs.Block producer, Graphs.Block consumer) =>
        ReferenceEquals(producer, consumer) || (producer.Successors.Count == 1 && consumer.Predecessors.Count == 1 &&
            ReferenceEquals(producer.Successors[0], consumer) && ReferenceEquals(consumer.Predecessors[0], producer));
    /// <summary>
    /// True for a plain Move of the address of a stack local at the same frame offset as home, even
    /// when it is a different LocalVariable object.
    /// </summary>
    private static bool SameAddress(Instruction row, LocalVariable home) => row.OpCode == OpCode.Move && !row.CarriesASpellableConversion &&
        row.Operands is { Count: 2 } operands && operands[1] is AddressOfOperand { Value: LocalVariable candidate } &&
        ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var left) && ValueTypeStackBufferRecovery.TryGetStackOffset(candidate, out var right) && left == right;
    /// <summary>
    /// A method counts as original when none of its attributes, return type, impl attributes or
    /// parameter types are overridden; for a concrete generic method, its base must be original
    /// too.
    /// </summary>
    private static bool Original(MethodAnalysisContext method) => method is
    {
        OverrideAttributes: null, OverrideReturnType: null, OverrideImplAttributes: null,
        Parameters: var parameters
    } && parameters.All(p => p.OverrideParameterType is null) &&
    (method is not ConcreteGenericMethodAnalysisContext generic || Original(generic.BaseMethodContext));
    /// <summary>
    /// Two instantiations match when they share a base method, are both complete, and agree
    /// pairwise on their type and method arguments.
    /// </summary>
    private static bool Same(ConcreteGenericMethodAnalysisContext a, ConcreteGenericMethodAnalysisContext b) =>
        ReferenceEquals(a.BaseMethodContext, b.BaseMethodContext) && !a.IsPartialInstantiation && !b.IsPartialInstantiation &&
        a.TypeGenericParameters.Count == b.TypeGenericParameters.Count && a.MethodGenericParameters.Count == b.MethodGenericParameters.Count &&
        a.TypeGenericParameters.Zip(b.TypeGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v) && a.MethodGenericParameters.Zip(b.MethodGenericParameters, ValueTypeStackBufferRecovery.SameSnapshotType).All(v => v);

    /// <summary>
    /// Rejects invalid instructions and any lock, rep, repne or segment prefix or opmask, so the
    /// pattern checks see only plain encodings.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == 0 && n.OpMask == 0;
    private static bool Call(Iced.Intel.Instruction n) => Ordinary(n) && n.Code == Iced.Intel.Code.Call_rel32_64;
    /// <summary>
    /// Matches lea of exactly this register from rsp plus the displacement, with no index register.
    /// </summary>
    private static bool Lea(Iced.Intel.Instruction n, Iced.Intel.Register register, long displacement) => Ordinary(n) && n.Code == Iced.Intel.Code.Lea_r64_m &&
        n.Op0Register == register && n.MemoryBase == Iced.Intel.Register.RSP && n.MemoryIndex == Iced.Intel.Register.None && (long)n.MemoryDisplacement64 == displacement;

    /// <summary>
    /// Matches the ten instructions from the metadata load through the consumer call. r8 is loaded
    /// from a RIP-relative slot, rdx is set to rsp+frame, and xmm0 is zeroed. The 12 bytes at rax
    /// are copied to rsp+frame as 4 bytes at offset 8, then 8 at offset 0. rcx is set to
    /// rsp+receiver, 16 zero bytes are stored there, and a direct call follows. frame and receiver
    /// are set even when false is returned.
    /// </summary>
    internal static bool SelfCopyWindow(IReadOnlyList<Iced.Intel.Instruction> rows, out long frame, out long receiver)
    {
        frame = receiver = 0;
        // store selects operand 1 as the register for a memory destination; otherwise operand 0 is
        // the register destination.
        bool Memory(Iced.Intel.Instruction n, Iced.Intel.Code code, Iced.Intel.Register reg, Iced.Intel.Register root, long offset, bool store) => n.Code == code &&
            n.GetOpRegister(store ? 1 : 0) == reg && n.MemoryBase == root && n.MemoryIndex == Iced.Intel.Register.None && (long)n.MemoryDisplacement64 == offset;
        // Exactly ten plain, contiguous instructions are required.
        if (rows.Count != 10 || rows.Any(n => !Ordinary(n)) || rows.Where((n, i) => i > 0 && rows[i - 1].NextIP != n.IP).Any()) return false;
        frame = (long)rows[1].MemoryDisplacement64; receiver = (long)rows[6].MemoryDisplacement64;
        return rows[0] is { Code: Iced.Intel.Code.Mov_r64_rm64, Op0Register: Iced.Intel.Register.R8, IsIPRelativeMemoryOperand: true } &&
               Lea(rows[1], Iced.Intel.Register.RDX, frame) && rows[2] is { Code: Iced.Intel.Code.Xorps_xmm_xmmm128, Op0Register: Iced.Intel.Register.XMM0, Op1Register: Iced.Intel.Register.XMM0 } &&
               Memory(rows[3], Iced.Intel.Code.Mov_r32_rm32, Iced.Intel.Register.ECX, Iced.Intel.Register.RAX, 8, false) &&
               Memory(rows[4], Iced.Intel.Code.Movsd_xmm_xmmm64, Iced.Intel.Register.XMM1, Iced.Intel.Register.RAX, 0, false) &&
               Memory(rows[5], Iced.Intel.Code.Mov_rm32_r32, Iced.Intel.Register.ECX, Iced.Intel.Register.RSP, frame + 8, true) &&
               Lea(rows[6], Iced.Intel.Register.RCX, receiver) && Memory(rows[7], Iced.Intel.Code.Movups_xmmm128_xmm, Iced.Intel.Register.XMM0, Iced.Intel.Register.RSP, receiver, true) &&
               Memory(rows[8], Iced.Intel.Code.Movsd_xmmm64_xmm, Iced.Intel.Register.XMM1, Iced.Intel.Register.RSP, frame, true) && Call(rows[9]) &&
               (receiver >= frame + 12 || frame >= receiver + 16);
    }
}
