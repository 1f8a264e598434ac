/*
 * Finds, in 64-bit PE x86 methods, a call whose 16-byte result is read back through rax with one
 * movups, split lane by lane into four 4-byte stack stores, and passed by address in r8 to the
 * next direct call. It then rewrites the ISIL so that call receives a newly built value instead.
 * Run scans the native instructions with TryMatch, checks the method's unwind range for
 * exceptional entries and indirect branches, and hands each candidate Shape to Rewrite. Rewrite
 * resolves both call targets to plain non-generic methods, maps the native addresses to ISIL rows
 * and checks dominance order. It then inserts field-by-field moves from a captured copy of the
 * result into a new local, which replaces the consumer's fourth operand. Note reports each outcome
 * on standard error only when CPP2IL_LANE_CONSTRUCTION_TRACE is "1".
 */
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using IsilRegister = Cpp2IL.Core.ISIL.Register;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers a four-float aggregate returned through an output pointer whose lanes are copied one by one into a stack
/// buffer that is handed to the immediately following call.
/// </summary>
internal static class NativeAggregateLaneConstructionRecovery
{
    /// <summary>
    /// Address is the IP of one movss store, Offset is its stack displacement minus the lowest
    /// store displacement (so 0, 4, 8 or 12), and Lane is the index of the loaded vector lane it
    /// writes.
    /// </summary>
    internal sealed record Tile(ulong Address, int Offset, int Lane);

    /// <summary>
    /// Load is the movups IP, Consumer the IP of the following call, AddressSetup the IP of the lea
    /// into r8, and FrameOffset the lowest store displacement from rsp.
    /// </summary>
    internal sealed record Shape(ulong Load, ulong Consumer, ulong AddressSetup, long FrameOffset, Tile[] Tiles);

    /// <summary>
    /// Matches a movups load from [rax] directly after a call, lane shuffles and copies, four movss stores to the stack,
    /// a test/je guard, the stack address handed over in r8 and the following direct call. Anything else terminates
    /// the match.
    /// </summary>
    internal static bool TryMatch(IReadOnlyList<Instruction> body, int start, out Shape? shape)
    {
        // The load must be a full 16-byte movups into a 16-byte register from [rax] with no index
        // or displacement; any other first instruction rejects the position.
        shape = null;
        if (start < 0 || start >= body.Count) return false;
        var load = body[start];
        if (!Ordinary(load) || load.Mnemonic != Mnemonic.Movups || load.Op0Kind != OpKind.Register ||
            load.Op0Register.GetSize() != 16 || load.Op1Kind != OpKind.Memory || load.MemoryBase != Register.RAX ||
            load.MemoryIndex != Register.None || load.MemoryDisplacement64 != 0 || load.MemorySize.GetSize() != 16)
            return false;
        // Maps each vector register to the original lane held in each of its four slots; the
        // loaded register starts as the identity [0, 1, 2, 3].
        var lanes = new Dictionary<Register, int[]> { [load.Op0Register] = [0, 1, 2, 3] };
        var stores = new List<(ulong Address, long Offset, int Lane)>();
        // baseOffset, producerRegister and floatZeroLoaded are only set after the je guard, from
        // the 16-byte reload, the 16-byte store back to the same slot, and the lea respectively;
        // producer holds the lea's IP.
        long? baseOffset = null;
        var producer = 0UL;
        Register producerRegister = Register.None;
        var floatZeroLoaded = false;
        var sawReverseBranch = false;
        var exactProducerLength = load.NextIP;
        // At most 32 instructions after the load are examined; running out of them without
        // reaching a call fails the match.
        for (var index = start + 1; index < body.Count && index <= start + 32; index++)
        {
            var n = body[index];
            // Each instruction must start exactly where the previous one ended, so a gap or
            // reordering in the listing ends the match.
            if (n.IP != exactProducerLength || !Ordinary(n)) return false;
            exactProducerLength = n.NextIP;
            if (n.FlowControl == FlowControl.Call)
            {
                // Reaching the call succeeds only if all four stores, the guard, the
                // reload-and-store pair and the lea were seen.
                if (n.Op0Kind != OpKind.NearBranch64 || stores.Count != 4 || !floatZeroLoaded || producer == 0 ||
                    !sawReverseBranch)
                    return false;
                // Offsets are normalized against the lowest one; for example stores at 0x40, 0x48,
                // 0x44, 0x4C become 0, 8, 4, 12, which must cover 0, 4, 8 and 12 exactly, with
                // four distinct lanes and the reload at that same lowest offset.
                var first = stores.Min(s => s.Offset);
                if (!stores.Select(s => s.Offset - first).OrderBy(offset => offset).SequenceEqual(
                        (long[])[0, 4, 8, 12]) ||
                    stores.Select(s => s.Lane).Distinct().Count() != 4 || baseOffset != first) return false;
                // Any branch anywhere in the body that lands between the load and the call rejects
                // the match, so the sequence can only be entered at its start.
                if (body.Any(b => (b.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                                  && b.NearBranchTarget >= load.IP && b.NearBranchTarget <= n.IP)) return false;
                shape = new(load.IP, n.IP, producer, first,
                    stores.Select(s => new Tile(s.Address, checked((int)(s.Offset - first)), s.Lane)).ToArray());
                return true;
            }
            if (n.FlowControl == FlowControl.ConditionalBranch)
            {
                // The guard must come after exactly four stores and be a forward je directly
                // preceded by test of one 64-bit register against itself.
                if (sawReverseBranch || stores.Count != 4 || n.Mnemonic != Mnemonic.Je ||
                    n.NearBranchTarget <= n.NextIP || index == 0 ||
                    body[index - 1].Mnemonic != Mnemonic.Test ||
                    body[index - 1].Op0Kind != OpKind.Register || body[index - 1].Op1Kind != OpKind.Register ||
                    body[index - 1].Op0Register != body[index - 1].Op1Register ||
                    body[index - 1].Op0Register.GetSize() != 8) return false;
                sawReverseBranch = true;
                continue;
            }
            // Returns, jumps and other non-sequential flow end the match.
            if (n.FlowControl != FlowControl.Next) return false;
            if (n.Mnemonic == Mnemonic.Movss && n.Op0Kind == OpKind.Memory && n.Op1Kind == OpKind.Register)
            {
                // Lane stores are only accepted before the guard, must be 4 bytes to [rsp+disp],
                // and must come from a register whose lanes are tracked.
                if (sawReverseBranch || n.MemoryBase != Register.RSP || n.MemoryIndex != Register.None ||
                    n.MemorySize.GetSize() != 4 || !lanes.TryGetValue(n.Op1Register, out var lane)) return false;
                // movss stores the low slot, so the recorded lane is whichever original lane
                // currently sits in slot 0 of the source register.
                stores.Add((n.IP, (long)n.MemoryDisplacement64, lane[0]));
                if (stores.Count > 4) return false;
            }
            else if (n.Mnemonic == Mnemonic.Shufps && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register)
            {
                if (sawReverseBranch || !lanes.TryGetValue(n.Op0Register, out var left) ||
                    !lanes.TryGetValue(n.Op1Register, out var right)) return false;
                // shufps takes its two low slots from the destination and its two high slots from
                // the source, each chosen by two immediate bits; with both registers holding [0,
                // 1, 2, 3], immediate 0x39 yields [1, 2, 3, 0].
                var x = n.Immediate8;
                lanes[n.Op0Register] = [left[x & 3], left[(x >> 2) & 3], right[(x >> 4) & 3], right[(x >> 6) & 3]];
            }
            else if (n.Mnemonic is Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movups)
            {
                if (n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register)
                {
                    // Register copies duplicate the lane mapping and are only accepted before the
                    // guard.
                    if (sawReverseBranch) return false;
                    if (!lanes.TryGetValue(n.Op1Register, out var source)) return false;
                    lanes[n.Op0Register] = [.. source];
                }
                else if (n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Memory &&
                         n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None &&
                         n.MemorySize.GetSize() == 16)
                {
                    // A 16-byte reload from the stack ends lane tracking for its destination;
                    // after the guard it may happen once and fixes the buffer offset and the
                    // register that is later written back.
                    lanes.Remove(n.Op0Register);
                    if (sawReverseBranch)
                    {
                        if (producerRegister != Register.None || stores.Count != 4) return false;
                        baseOffset = (long)n.MemoryDisplacement64;
                        producerRegister = n.Op0Register;
                    }
                    else if (stores.Count != 0 || n.Op0Register == load.Op0Register)
                    {
                        return false;
                    }
                }
                else if (n.Op0Kind == OpKind.Memory && n.Op1Kind == OpKind.Register &&
                         sawReverseBranch && !floatZeroLoaded && n.Op1Register == producerRegister &&
                         n.MemoryBase == Register.RSP && n.MemoryIndex == Register.None &&
                         n.MemorySize.GetSize() == 16 && (long)n.MemoryDisplacement64 == baseOffset)
                {
                    // The 16-byte write of the reloaded register back to the same slot must happen
                    // after the guard and only once.
                    floatZeroLoaded = true;
                }
                else
                {
                    return false;
                }
            }
            else if (n.Mnemonic == Mnemonic.Lea && sawReverseBranch && n.Op0Register == Register.R8 &&
                     n.Op1Kind == OpKind.Memory && n.MemoryBase == Register.RSP &&
                     n.MemoryIndex == Register.None && (long)n.MemoryDisplacement64 == baseOffset && producer == 0)
            {
                // The lea of the buffer address into r8 is recorded once and becomes the Shape's
                // AddressSetup.
                producer = n.IP;
            }
            else
            {
                // Any other instruction must be a mov, test or xor between two general registers
                // of at most 8 bytes that does not write rsp or r8.
                var writesOrClobbersVolatile = n.Mnemonic is not (Mnemonic.Mov or Mnemonic.Test or Mnemonic.Xor) ||
                    n.Op0Kind != OpKind.Register || n.Op1Kind != OpKind.Register ||
                    n.Op0Register.GetSize() > 8 || n.Op1Register.GetSize() > 8 ||
                    n.Op0Register.GetFullRegister() is Register.RSP or Register.R8;
                // The && binds first, so reading r8 is refused only after the lea, while reading
                // rsp is always refused.
                if (writesOrClobbersVolatile || producer != 0 &&
                    n.Op1Register.GetFullRegister() == Register.R8 ||
                    n.Op1Register.GetFullRegister() == Register.RSP)
                    return false;
            }
        }
        return false;
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        // Methods with exceptional entries, a binary other than 64-bit PE, or a non-x86
        // instruction set are left untouched.
        if (graph is null || graph.ExceptionalEntries.Count != 0) return false;
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not X86InstructionSet) return false;
        var body = X86Utils.Iterate(method).ToArray();
        var candidates = new List<Shape>();
        // TryMatch is only tried at an instruction that directly follows a call, since the load
        // reads that call's returned pointer in rax.
        for (var i = 1; i < body.Length; i++)
            if (body[i - 1].FlowControl == FlowControl.Call && body[i - 1].NextIP == body[i].IP &&
                TryMatch(body, i, out var shape))
                candidates.Add(shape!);
        if (candidates.Count == 0) return false;
        // Candidates are reported before the function-range checks, so a later entry-closure note
        // can follow this line for the same method.
        Note(method, "candidates:" + string.Join(',', candidates.Select(c => c.Load.ToString("X"))));
        // The unwind range must start at the method pointer and span at most 16 KiB; it must
        // record no exceptional entries, contain no indirect branch and have closed direct
        // entries, or no candidate is rewritten.
        if (!NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer, out var entry,
                out var end, false) || entry != method.UnderlyingPointer || end <= entry || end - entry > 16 * 1024UL ||
            !NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, entry, end, out var recordedEntries,
                out _) || recordedEntries.Count != 0 || body.Any(n => n.FlowControl == FlowControl.IndirectBranch) ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, entry,
                checked((int)(end - entry))))
        {
            Note(method, "entry-closure");
            return false;
        }

        var changed = false;
        foreach (var c in candidates)
        {
            // Each candidate is rewritten independently; the method reports a change if at least
            // one is accepted.
            var accepted = Rewrite(method, body, c);
            Note(method, $"{c.Load:X}->{c.Consumer:X}:{(accepted ? "accepted" : "binding-refused")}");
            changed |= accepted;
        }

        return changed;
    }

    /// <summary>
    /// Rejects invalid decodes and any lock, rep, repne or segment-prefixed instruction.
    /// </summary>
    private static bool Ordinary(Instruction n) =>
        !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;

    private static bool Rewrite(MethodAnalysisContext method, Instruction[] native, Shape shape)
    {
        // A call target operand counts as bound when it is the raw target address or the same
        // resolved method context.
        static bool Bound(object? target, MethodAnalysisContext? expected, ulong pointer) =>
            target is ulong actual ? actual == pointer : ReferenceEquals(target, expected);

        // Resolves an address only when exactly one method sits there; it must be a plain,
        // non-abstract, non-P/Invoke, non-generic method on a non-generic declared type, with no
        // overridden attributes, return type or parameters.
        MethodAnalysisContext? Resolve(ulong pointer)
        {
            if (!method.AppContext.MethodsByAddress.TryGetValue(pointer, out var candidates) || candidates.Count != 1)
                return null;
            var candidate = candidates[0];
            if (candidate.Definition is null || candidate.Definition.MethodPointer != pointer ||
                candidate.UnderlyingPointer != pointer || candidate.OverrideAttributes is not null ||
                candidate.OverrideImplAttributes is not null || candidate.OverrideReturnType is not null ||
                candidate is ConcreteGenericMethodAnalysisContext || candidate.GenericParameters.Count != 0 ||
                candidate.Definition.parameterCount != candidate.Parameters.Count ||
                candidate.DeclaringType is not { Definition: not null, OverrideAttributes: null, OverrideBaseType: null }
                    declaringType ||
                declaringType is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext ||
                GenericInstantiation.HasAnyGenericParameters(declaringType) || candidate.IsAbstract ||
                (candidate.DefaultAttributes & MethodAttributes.PinvokeImpl) != 0 ||
                !candidate.Parameters.All(p => p.Definition is not null && p.OverrideParameterType is null &&
                                               p.OverrideAttributes is null))
                return null;
            return candidate;
        }

        var graph = method.ControlFlowGraph!;
        var rows = graph.Instructions;
        // The producer call is the native instruction ending where the load begins; the consumer
        // is the call recorded in the Shape.
        var producerNative = native.Single(n => n.NextIP == shape.Load);
        var consumerNative = native.Single(n => n.IP == shape.Consumer);
        var producer = rows.SingleOrDefault(r => r.Address == producerNative.IP && r.OpCode == OpCode.Call);
        var consumer = rows.SingleOrDefault(r => r.Address == shape.Consumer && r.OpCode == OpCode.CallVoid);
        var producerMethod = Resolve(producerNative.NearBranchTarget);
        var consumerMethod = Resolve(consumerNative.NearBranchTarget);
        // The producer row must keep its result local as operand 1, and the consumer must be a
        // void instance call whose target takes an int and the aggregate and has five ISIL
        // operands. The producer must return its structure through a hidden pointer.
        if (producer?.Operands.Count < 3 || producer?.Operands[1] is not LocalVariable result || consumer is null ||
            consumer.Operands.Count != 5 || producerMethod is null || consumerMethod is null ||
            consumerMethod.IsStatic || consumerMethod.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID ||
            consumerMethod.Parameters.Count != 2 ||
            consumerMethod.Parameters[0].ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4 ||
            !X64CallingConventionResolver.IsReturningAnOversizedStructure(producerMethod))
        {
            Note(method, "original-signature");
            return false;
        }

        // Both ISIL calls must target the same methods that the native call addresses resolved to.
        if (!Bound(producer!.Operands[0], producerMethod, producerNative.NearBranchTarget) ||
            !Bound(consumer.Operands[0], consumerMethod, consumerNative.NearBranchTarget))
            return false;

        // The producer's native code must also pass NativeReturnedOutputPointerProof.
        if (!NativeReturnedOutputPointerProof.Matches(method.AppContext, producerNative.NearBranchTarget))
        {
            Note(method, "producer-returned-output-pointer");
            return false;
        }

        var original = producerMethod.ReturnType;
        var copy = consumerMethod.Parameters[1].ParameterType;
        // Both the producer's return type and the consumer's second parameter type must have four
        // public float fields at 0, 4, 8 and 12; the consumer's fields must also be writable.
        if (!Fields(original, out var originalFields) || !Fields(copy, out var copiedFields, true))
        {
            Note(method, "original-fields");
            return false;
        }

        // The ISIL load must read 16 bytes directly through the same local that the producer call
        // writes.
        var load = rows.SingleOrDefault(r => r.Address == shape.Load && r.OpCode == OpCode.Move && r.Operands.Count == 2 &&
                                             r.Operands[0] is LocalVariable &&
                                             r.Operands[1] is MemoryOperand { Base: LocalVariable memoryResult,
                                                 Index: null, Addend: 0, ValueSize: 16 } &&
                                             ReferenceEquals(memoryResult, result));
        if (load is null)
        {
            Note(method, "source-load");
            return false;
        }

        // Each lane store must map to a move into a local whose recorded frame access width is 4
        // bytes.
        var stores = shape.Tiles.Select(t => (Tile: t, Op: rows.SingleOrDefault(r =>
                r.Address == t.Address && r.OpCode == OpCode.Move && r.Operands.Count == 2 &&
                r.Operands[0] is LocalVariable &&
                method.FrameAccessWidths.GetValueOrDefault((r, 0)) == 4))).ToArray();
        if (stores.Any(t => t.Op is null))
        {
            Note(method, "scalar-stores");
            return false;
        }
        var addressSetup = rows.SingleOrDefault(r => r.Address == shape.AddressSetup && r.OpCode == OpCode.Move &&
                                                     r.Operands.Count == 2 && r.Operands[0] is LocalVariable &&
                                                     r.Operands[1] is AddressOfOperand);
        // The address passed in the consumer's fourth operand must be the buffer local, and each
        // store's stack slot must equal the buffer offset plus its tile offset.
        if (addressSetup is null || addressSetup.Operands[0] != consumer.Operands[3] ||
            addressSetup.Operands[1] is not AddressOfOperand { Value: LocalVariable frame } ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var frameAt) ||
            stores.Any(t => t.Op!.Operands[0] is not LocalVariable stored ||
                            !ValueTypeStackBufferRecovery.TryGetStackOffset(stored, out var offset) ||
                            offset != frameAt + t.Tile.Offset))
        {
            Note(method, "argument-frame");
            return false;
        }

        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // Within one block, dominance falls back to instruction order.
        bool Dominates(IsilInstruction a, IsilInstruction b)
        {
            var blockA = graph.FindBlockByInstruction(a);
            var blockB = graph.FindBlockByInstruction(b);
            return blockA is not null && blockB is not null &&
                   (!ReferenceEquals(blockA, blockB)
                       ? dominators.Dominates(blockA, blockB)
                       : blockA.Instructions.IndexOf(a) < blockA.Instructions.IndexOf(b));
        }
        // The producer must dominate the load, the load each store, and each store the consumer,
        // so every inserted move runs after its source is set and before the call.
        if (!Dominates(producer, load) || stores.Any(t => !Dominates(load, t.Op!) || !Dominates(t.Op!, consumer))) return false;
        // New locals are named from the producer's index and the current local count, so the
        // captured and constructed locals get different names.
        LocalVariable modelLocal(string kind, TypeAnalysisContext type)
        {
            var local = new LocalVariable($"lane_{kind}_{producer!.Index}_{method.Locals.Count}",
                new IsilRegister(null, $"lane_{kind}_{producer.Index}_{method.Locals.Count}", -1), type);
            method.Locals.Add(local);
            return local;
        }

        void InsertBefore(IsilInstruction anchor, IsilInstruction added)
        {
            var block = graph.FindBlockByInstruction(anchor)!;
            block.Instructions.Insert(block.Instructions.IndexOf(anchor), added);
        }

        // captured holds the producer's declared return type and constructed the consumer's
        // parameter type.
        var captured = modelLocal("captured", original);
        var constructed = modelLocal("constructed", copy);
        // The copy is inserted before the load, so it reads the result before the existing load
        // and stores run.
        InsertBefore(load, new(load.Index, OpCode.Move, captured, result) { Address = load.Address, PreservesReadTiming = true });
        // Each store gains a move before it; for a tile at offset 8 holding lane 1, the
        // constructed field at offset 8 takes the captured field at offset 4.
        foreach (var t in stores)
            InsertBefore(t.Op!, new(t.Op!.Index, OpCode.Move,
                new FieldReference(copiedFields[t.Tile.Offset / 4], constructed, t.Tile.Offset, null)
                    { NativeWidth = 4 },
                new FieldReference(originalFields[t.Tile.Lane], captured, t.Tile.Lane * 4, null)
                    { NativeWidth = 4 }) { Address = t.Tile.Address, PreservesReadTiming = true });
        // The original load and stores stay in place; only the consumer's argument is switched to
        // the constructed local.
        consumer.Operands[3] = constructed;
        return true;
    }

    internal static bool Fields(TypeAnalysisContext type, out FieldAnalysisContext[] fields, bool writable = false)
    {
        fields = [];
        // The type must be a non-generic value type with exactly four instance fields, no
        // overrides, and an inline size of 16 bytes.
        if (type.Definition is null || !type.IsValueType || GenericInstantiation.HasAnyGenericParameters(type) ||
            type is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext ||
            type.OverrideAttributes is not null || type.OverrideBaseType is not null ||
            type.Fields.Count(f => !f.IsStatic) != 4 ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) || size != 16)
            return false;
        var result = new List<FieldAnalysisContext>();
        // Fields are looked up at offsets 0, 4, 8 and 12, so the resulting array is indexed by
        // offset divided by 4.
        for (var offset = 0; offset < 16; offset += 4)
        {
            var field = FrameReturnCopyRecovery.FindExactInlineField(type, offset);
            // && binds first: read-only fields are refused only when writable is set, but every
            // field must be a public float with backing data and no overrides.
            if (field?.BackingData is null || field.OverrideAttributes is not null || field.OverrideFieldType is not null ||
                field.OverrideOffset is not null || field.Visibility != FieldAttributes.Public ||
                (writable &&
                 (field.DefaultAttributes & FieldAttributes.InitOnly) != 0 ||
                 field.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4))
                return false;
            result.Add(field);
        }
        fields = [.. result];
        return true;
    }

    private static void Note(MethodAnalysisContext method, string reason)
    {
        // Tracing only happens when the variable is exactly "1" and never affects the result.
        if (Environment.GetEnvironmentVariable("CPP2IL_LANE_CONSTRUCTION_TRACE") == "1")
            Console.Error.WriteLine("[lane-construction] " + method.FullName + ": " + reason);
    }
}
