/*
 * Builds a throwaway ISIL control-flow graph with one row per native instruction and gives each
 * row the memory effects it has on per-register storages and on the frame. It then runs memory SSA
 * to resolve each candidate store's base register back to an allocation pointer or an image
 * address. Capture is rerun in rounds: stores proven in one round stop clobbering the whole frame
 * in the next, which can unlock further proofs. The round stops early when a round adds nothing
 * new. The sets metadataCalls, fixedImageStores and unprovable are shared with Capture and are
 * refilled by each round. The dependency check runs both before and after the rounds, and a
 * failure at either point refuses the proof.
 */
using Cpp2IL.Core.Graphs;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeHeapFrameAliasProof
{
    /// <summary>
    /// Each call row clobbers exactly these storages, so any other tracked 64-bit register keeps
    /// its SSA value across the call.
    /// </summary>
    private static readonly Register[] VolatileRegisters =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// Replays the body over memory SSA whose storages are the 64-bit general registers and (with coordinates) the
    /// frame, and proves which stores write into a managed allocation rather than the frame: the store's base
    /// register must hold, on every path, a pointer into an allocation of known size (an input register, or the result
    /// of an allocator call on a class pointer), moved only by constant displacements, with the written bytes inside
    /// the allocation. Stores through a base that holds an image address, and those <paramref name="disjointImageStore"/>
    /// certifies, are recorded as image stores. A store not proven disjoint, and any call other than an allocator or
    /// the metadata initializer (which only use the outgoing home area), may write anywhere in the frame; proofs are
    /// repeated with every proven store lifted from the frame until no more are found.
    /// </summary>
    private static NativeHeapFrameAliasProof? Build(
        IReadOnlyList<Instruction> body,
        IReadOnlyCollection<ulong> entries,
        IReadOnlyDictionary<Register, Allocation> inputs,
        Func<Instruction, Allocation?> lea,
        Func<Instruction, bool> allocatorCall,
        Func<bool> dependencies,
        Action<string>? refusal,
        Func<Instruction, bool> noReturn,
        NativeFrameCoordinates? coordinates,
        Func<Instruction, bool> metadataInitializer,
        Func<ulong, bool> imageAddress,
        Func<Instruction, bool> disjointImageStore)
    {
        // Checked again after the rounds; either failure reports "binding" through refusal and
        // returns null.
        if (body.Count == 0 || !dependencies())
        {
            refusal?.Invoke("binding");
            return null;
        }

        // One row per native instruction; a synthetic first row carries the entry inputs, and every additional entry
        // starts a block that the entry sentinel also leads to (its registers and frame are unknown there).
        var rows = new List<ISIL.Instruction>();
        // Index 0 with address 0 gives the input-register stores a row that precedes every native
        // row.
        var start = new ISIL.Instruction(0, ISIL.OpCode.Nop);
        rows.Add(start);
        // The function's own first address is not an additional entry, since the sentinel already
        // reaches it by fall-through.
        var additional = entries.Where(e => e != body[0].IP).ToHashSet();
        var nativeRows = new ISIL.Instruction[body.Count];
        var entryRows = new List<ISIL.Instruction>();
        for (var i = 0; i < body.Count; i++)
        {
            var n = body[i];
            // This jump targets the row's own address, so the path from the preceding row still
            // arrives at the entry row.
            if (additional.Contains(n.IP))
                rows.Add(new ISIL.Instruction(rows.Count, ISIL.OpCode.Jump, n.IP));
            // Only direct near branches keep their targets. Other unconditional or indirect
            // branches become IndirectJump, and a call that does not return becomes Interrupt so
            // that no fall-through edge follows it. Ordinary calls stay Nop because their effects
            // are attached in Capture.
            var near = n.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64;
            var row = n.FlowControl switch
            {
                FlowControl.ConditionalBranch when near => new ISIL.Instruction(rows.Count, ISIL.OpCode.ConditionalJump, n.NearBranchTarget),
                FlowControl.UnconditionalBranch when near => new ISIL.Instruction(rows.Count, ISIL.OpCode.Jump, n.NearBranchTarget),
                FlowControl.UnconditionalBranch or FlowControl.IndirectBranch => new ISIL.Instruction(rows.Count, ISIL.OpCode.IndirectJump),
                FlowControl.Return => new ISIL.Instruction(rows.Count, ISIL.OpCode.Return),
                FlowControl.Interrupt or FlowControl.Exception => new ISIL.Instruction(rows.Count, ISIL.OpCode.Interrupt),
                FlowControl.Call when noReturn(n) => new ISIL.Instruction(rows.Count, ISIL.OpCode.Interrupt),
                _ => new ISIL.Instruction(rows.Count, ISIL.OpCode.Nop),
            };
            // Links the row back to its native instruction.
            row.Address = n.IP;
            rows.Add(row);
            nativeRows[i] = row;
            if (additional.Contains(n.IP))
                entryRows.Add(row);
        }

        var graph = new ISILControlFlowGraph(rows);
        // Gives each additional entry block a predecessor from the entry block, so it is reachable
        // in the graph MemorySsa builds.
        foreach (var row in entryRows)
            if (graph.FindBlockByInstruction(row) is { } block)
                AddEdge(graph.EntryBlock, block);

        var registers = new Dictionary<Register, MemoryStorage>();
        var frame = new MemoryStorage("native-frame");
        var info = new InstructionInfoFactory();
        var metadataCalls = new HashSet<ulong>();
        var fixedImageStores = new HashSet<ulong>();
        var unprovable = new HashSet<ulong>();

        // Creates one storage per full 64-bit general register on first use, so eax and rax share
        // a storage. RSP and non-64-bit-GPR registers give null and are left to the frame
        // coordinates instead.
        MemoryStorage? Storage(Register register)
        {
            var full = register.GetFullRegister();
            if (!full.IsGPR64() || full == Register.RSP)
                return null;
            return registers.TryGetValue(full, out var storage) ? storage : registers[full] = new MemoryStorage(full.ToString());
        }

        // Whether the register addresses the frame at this row: rsp always, rbp once it was set from rsp; an rbp
        // whose role is not established is neither frame nor heap.
        bool? FrameBase(Instruction n, Register register)
        {
            // Callers test == true and == false, so a null result (rbp with no coordinate state at
            // this address) is treated as neither frame nor heap.
            if (register == Register.RSP)
                return true;
            if (register != Register.RBP)
                return false;
            if (coordinates is null || !coordinates.Before.TryGetValue(n.IP, out var state))
                return null;
            return state.Rbp is not null;
        }

        // Null when the width is not positive, or when the coordinates cannot place this register
        // and displacement in the frame.
        MemoryLocation? Frame(Instruction n, Register register, long displacement, int width) =>
            width > 0 && coordinates is not null && coordinates.TryOffset(n.IP, register, displacement, out var offset)
                ? new MemoryLocation(frame, offset, width)
                : null;

        (Dictionary<ISIL.Instruction, IReadOnlyList<MemoryEffect>> Effects, Dictionary<Read, int> Points,
            List<(Instruction Native, Read Base, long Displacement, int Width)> Candidates) Capture(HashSet<ulong> disjoint)
        {
            // Capture is pure except for the three shared sets; disjoint holds the addresses whose
            // stores were already proven not to touch the frame.
            var effects = new Dictionary<ISIL.Instruction, IReadOnlyList<MemoryEffect>>();
            var points = new Dictionary<Read, int>();
            var candidates = new List<(Instruction, Read, long, int)>();
            // An input whose register has no storage (for example RSP) contributes nothing.
            var entry = new List<MemoryEffect>();
            foreach (var (register, allocation) in inputs)
                if (Storage(register) is { } storage)
                    entry.Add(new MemoryEffect(MemoryEffectKind.Store, new MemoryLocation(storage, 0, 8),
                        new Pointer(allocation, 0, false)));
            if (entry.Count != 0)
                effects[start] = entry;

            for (var i = 0; i < body.Count; i++)
            {
                var n = body[i];
                var row = nativeRows[i];
                var list = new List<MemoryEffect>();
                MemoryLocation Whole(Register register) => new(Storage(register)!, 0, 8);

                // The allocator reads RCX before any clobber is added, so it sees the value from
                // before the call. The RAX store comes after the volatile clobbers so that they do
                // not erase it.
                if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                {
                    object? result = null;
                    var allocator = allocatorCall(n);
                    if (allocator)
                        result = new NewObject(RecordRead(Whole(Register.RCX), points, row, list));
                    var metadata = metadataInitializer(n);
                    if (metadata)
                        metadataCalls.Add(n.IP);
                    // With coordinates, only the 32 bytes at the call's rsp offset are clobbered.
                    // For example, an rsp offset of -0x48 clobbers [-0x48, -0x28) and keeps every
                    // other frame slot.
                    if ((allocator || metadata) && coordinates is not null &&
                        coordinates.Before.TryGetValue(n.IP, out var state))
                        list.Add(new MemoryEffect(MemoryEffectKind.Clobber, new MemoryLocation(frame, state.Rsp, 32), null,
                            "outgoing-home-area"));
                    else
                        list.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), null,
                            "call"));
                    foreach (var register in VolatileRegisters)
                        list.Add(new MemoryEffect(MemoryEffectKind.Clobber, Whole(register), null, "volatile-register"));
                    if (result is not null)
                        list.Add(new MemoryEffect(MemoryEffectKind.Store, Whole(Register.RAX), result));
                    effects[row] = list;
                    continue;
                }

                // The value a plain 64-bit register transfer gives its destination; reads are recorded first.
                object? value = null;
                var destination = Register.None;
                // Only a plain write to a 64-bit register other than rsp gets a tracked value;
                // anything else leaves value null, and the destination is then clobbered below.
                if (Plain(n) && n.Op0Kind == OpKind.Register && n.Op0Register.IsGPR64() && n.Op0Register != Register.RSP)
                {
                    destination = n.Op0Register;
                    switch (n.Code)
                    {
                        case Code.Mov_r64_rm64 or Code.Mov_rm64_r64 when n.Op1Kind == OpKind.Register:
                            if (Storage(n.Op1Register) is not null)
                                value = RecordRead(Whole(n.Op1Register), points, row, list);
                            break;
                        // The load requires a confirmed frame base; an rbp of unknown role gives
                        // no value.
                        case Code.Mov_r64_rm64 when n.Op1Kind == OpKind.Memory && n.MemoryIndex == Register.None &&
                                                    FrameBase(n, n.MemoryBase) == true:
                            if (Frame(n, n.MemoryBase, (long)n.MemoryDisplacement64, 8) is { } slot)
                                value = RecordRead(slot, points, row, list);
                            break;
                        // A lea that the callback maps to an allocation yields a pointer flagged
                        // true, unlike the entry inputs; otherwise an image address is tracked.
                        case Code.Lea_r64_m when n.IsIPRelativeMemoryOperand:
                            if (lea(n) is { } allocation)
                                value = new Pointer(allocation, 0, true);
                            else if (imageAddress(n.IPRelativeMemoryAddress))
                                value = new ImageAddress(n.IPRelativeMemoryAddress);
                            break;
                        // The base must be known not to be the frame, so lea of a frame address
                        // never becomes a heap pointer.
                        case Code.Lea_r64_m when n.MemoryIndex == Register.None && FrameBase(n, n.MemoryBase) == false &&
                                                 Storage(n.MemoryBase) is not null:
                            value = new Shift(RecordRead(Whole(n.MemoryBase), points, row, list), (long)n.MemoryDisplacement64);
                            break;
                        case Code.Add_rm64_imm8 or Code.Add_rm64_imm32:
                            value = new Shift(RecordRead(Whole(n.Op0Register), points, row, list), (long)n.GetImmediate(1));
                            break;
                        // This immediate is excluded because negating long.MinValue overflows back
                        // to itself.
                        case Code.Sub_rm64_imm8 or Code.Sub_rm64_imm32 when n.GetImmediate(1) != 0x8000_0000_0000_0000UL:
                            value = new Shift(RecordRead(Whole(n.Op0Register), points, row, list), -(long)n.GetImmediate(1));
                            break;
                    }
                }

                var pending = new List<MemoryEffect>();
                var used = info.GetInfo(n);
                foreach (var memory in used.GetUsedMemory())
                {
                    if (!Writes(memory.Access))
                        continue;
                    var width = memory.MemorySize.GetSize();
                    // Image stores never enter the frame effects; they count as image stores only
                    // when certified here.
                    if (memory.Base == Register.RIP || n.IsIPRelativeMemoryOperand && memory.Base == Register.None)
                    {
                        // A store into the image never reaches the frame.
                        if (disjointImageStore(n) || n.IsIPRelativeMemoryOperand && imageAddress(n.IPRelativeMemoryAddress))
                            fixedImageStores.Add(n.IP);
                        continue;
                    }

                    // An absolute address without a base register is treated as not the frame.
                    var frameBase = memory.Base == Register.None ? false : FrameBase(n, memory.Base);
                    if (frameBase == true && memory.Index == Register.None &&
                        Frame(n, memory.Base, (long)memory.Displacement, width) is { } slot)
                    {
                        var source = n.Code switch
                        {
                            Code.Mov_rm64_r64 when Plain(n) && n.Op1Kind == OpKind.Register => n.Op1Register,
                            Code.Push_r64 => n.Op0Register,
                            _ => Register.None,
                        };
                        // Only an 8-byte mov or push from a tracked register carries a value into
                        // the slot; any other frame write clobbers exactly its bytes.
                        pending.Add(width == 8 && source != Register.None && Storage(source) is not null
                            ? new MemoryEffect(MemoryEffectKind.Store, slot, RecordRead(Whole(source), points, row, list))
                            : new MemoryEffect(MemoryEffectKind.Clobber, slot, null, "frame-write"));
                        continue;
                    }

                    if (disjointImageStore(n))
                    {
                        fixedImageStores.Add(n.IP);
                        continue;
                    }

                    // A store counts as a candidate only if its base is a tracked non-frame
                    // register with no index, no rep or repne prefix, no segment override and a
                    // positive width. Anything else is marked unprovable and skipped in the proof
                    // loop.
                    if (frameBase == false && memory.Index == Register.None && Storage(memory.Base) is not null &&
                        !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None && width > 0)
                        candidates.Add((n, RecordRead(Whole(memory.Base), points, row, list), (long)memory.Displacement, width));
                    else
                        unprovable.Add(n.IP);
                    // Even candidates clobber the whole frame until an earlier round has proven
                    // them; this is what the rounds relax.
                    if (!disjoint.Contains(n.IP))
                        pending.Add(new MemoryEffect(MemoryEffectKind.ClobberStorage, new MemoryLocation(frame, 0, 1), null,
                            "unproven-store"));
                }

                list.AddRange(pending);
                // A destination with a known value is not clobbered but stored at the end. For
                // example, add rax, 8 stores a shift of the old rax by 8. Flags and other
                // untracked registers have no storage and are ignored.
                foreach (var register in used.GetUsedRegisters())
                    if (Writes(register.Access) && Storage(register.Register) is { } written &&
                        (value is null || register.Register.GetFullRegister() != destination.GetFullRegister()))
                        list.Add(new MemoryEffect(MemoryEffectKind.Clobber, new MemoryLocation(written, 0, 8), null,
                            "register-write"));
                if (value is not null)
                    list.Add(new MemoryEffect(MemoryEffectKind.Store, Whole(destination), value));
                if (list.Count != 0)
                    effects[row] = list;
            }

            return (effects, points, candidates);
        }

        var disjoint = new HashSet<ulong>();
        var writes = new Dictionary<ulong, Write>();
        var imageStores = new HashSet<ulong>();
        // Each round recomputes everything from scratch against a larger disjoint set, and the
        // clears are needed because Capture only adds to these sets.
        for (var round = 0; round < 16; round++)
        {
            fixedImageStores.Clear();
            metadataCalls.Clear();
            unprovable.Clear();
            var (effects, points, candidates) = Capture(disjoint);
            var model = MemorySsa.Build(graph, effects);
            if (model.Failure is not null)
            {
                // A failure in a later round keeps the writes and image stores from the previous
                // round.
                if (round == 0)
                {
                    refusal?.Invoke("memory-ssa:" + model.Failure);
                    return null;
                }

                break;
            }

            var proven = new Dictionary<ulong, Write>();
            var images = new HashSet<ulong>(fixedImageStores);
            foreach (var (n, address, displacement, width) in candidates)
            {
                if (unprovable.Contains(n.IP))
                    continue;
                // The budget bounds how much work ResolveRead may do on each candidate, and it is
                // reset before the image search.
                var budget = 4096;
                if (ResolveRead(address, [], ref budget, points, model) is { Class: false } pointer)
                {
                    try
                    {
                        // An overflow skips the allocation proof and falls through to the image
                        // check.
                        var offset = checked(pointer.Offset + displacement);
                        // The write must fit inside the allocation. For example, with Size 0x20,
                        // pointer Offset 0x10, displacement 8 and width 8, the offset is 0x18 and
                        // 0x18 <= 0x18, so it fits; with width 16 it would not. When one
                        // instruction has several written operands, they must all give the same
                        // Write.
                        if (offset >= 0 && offset <= pointer.Allocation.Size - (long)width &&
                            (!proven.TryGetValue(n.IP, out var other) || other == new Write(pointer.Allocation, offset, width)))
                        {
                            proven[n.IP] = new Write(pointer.Allocation, offset, width);
                            continue;
                        }
                    }
                    catch (OverflowException)
                    {
                    }
                }

                budget = 4096;
                if (ReachesImageAddress(address, [], ref budget, points, model))
                    images.Add(n.IP);
            }

            writes = proven;
            imageStores = images;
            // HashSet.Add is true only for addresses not yet lifted, so lifted counts new proofs;
            // zero means the fixed point is reached. writes and imageStores are replaced, not
            // merged, each round.
            var lifted = writes.Keys.Concat(imageStores).Where(disjoint.Add).Count();
            if (lifted == 0)
                break;
        }

        if (!dependencies())
        {
            refusal?.Invoke("binding");
            return null;
        }

        // Keeps a copy of the body together with the dependency check and the proven sets.
        return new NativeHeapFrameAliasProof(body.ToArray(), dependencies, writes, coordinates!, metadataCalls, imageStores);
    }
}
