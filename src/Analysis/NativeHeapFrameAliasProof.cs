/*
 * Works out, for one PE x64 method body, which instructions write into modelled managed
 * allocations, and answers queries about those writes only while everything the answer was derived
 * from is unchanged. TryBuild checks the method, snapshots its bytes, helper addresses and
 * allocation sizes, and builds closures for type-literal loads, allocator calls, no-return calls
 * and image-store sites. It hands these to Build with optional frame coordinates. Every query
 * first re-runs the dependency check and compares the stamped instructions with the caller's body.
 * The static resolvers walk memory SSA definitions back to one allocation pointer or to an image
 * address under a shared step budget.
 */
using System.Diagnostics.CodeAnalysis;
using LibCpp2IL;
using LibCpp2IL.PE;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal sealed partial class NativeHeapFrameAliasProof
{
    /// <summary>
    /// Caps how many definitions ResolveDefinition may hold open on its active set at once, so deep
    /// store chains give up instead of recursing without bound.
    /// </summary>
    private const int MaxProofDepth = 256;

    /// <summary>
    /// Instruction snapshot that every query compares element by element against the body it is
    /// given; any difference makes the query answer false.
    /// </summary>
    private readonly Instruction[] stamp;
    /// <summary>
    /// Staleness check run before each query; if it returns false, no stored result is reported.
    /// </summary>
    private readonly Func<bool> dependencies;
    /// <summary>
    /// Proven writes keyed by instruction address.
    /// </summary>
    private readonly Dictionary<ulong, Write> writes;
    private readonly HashSet<ulong> metadataCalls;
    private readonly HashSet<ulong> imageStores;

    internal NativeFrameCoordinates Coordinates { get; }

    private NativeHeapFrameAliasProof(
        Instruction[] stamp,
        Func<bool> dependencies,
        Dictionary<ulong, Write> writes,
        NativeFrameCoordinates coordinates,
        HashSet<ulong> metadataCalls,
        HashSet<ulong> imageStores)
    {
        this.stamp = stamp;
        this.dependencies = dependencies;
        this.writes = writes;
        Coordinates = coordinates;
        this.metadataCalls = metadataCalls;
        this.imageStores = imageStores;
    }

    /// <summary>
    /// False when the proof found no writes at all, even if the proof itself is current.
    /// </summary>
    internal bool HasWrites => writes.Count != 0;

    internal static NativeHeapFrameAliasProof? TryBuild(
        MethodAnalysisContext method,
        IReadOnlyList<Instruction> body,
        IReadOnlyCollection<ulong> entries,
        Action<string>? refusal = null)
    {
        // Any failed precondition reports "caller-bytes" to the optional refusal callback and
        // yields null, so callers can tell a refusal from a proof with no writes.
        var binary = method.AppContext.Binary;
        // The exact model is committed to PE x64.
        if (binary is not PE || binary.is32Bit ||
            method.AppContext.InstructionSet is not X86InstructionSet || body.Count == 0 ||
            body[0].IP != method.UnderlyingPointer ||
            body[^1].NextIP - body[0].IP != (ulong)method.RawBytes.Length ||
            !binary.TryMapVirtualAddressToRaw(method.UnderlyingPointer, out var raw))
        {
            refusal?.Invoke("caller-bytes");
            return null;
        }

        // Copies the bytes so InitialiseBinding can later detect whether the method's bytes or its
        // file image changed.
        byte[] bytes = method.RawBytes.ToArray();
        var helpers = method.AppContext.GetOrCreateKeyFunctionAddresses();
        ulong[] allocators =
        [
            helpers.il2cpp_object_new, helpers.il2cpp_vm_object_new,
            helpers.il2cpp_codegen_object_new,
        ];
        ulong metadata = helpers.il2cpp_codegen_initialize_runtime_metadata;
        // Store sites already certified as bitmap stores; DisjointImageStore treats them like
        // static image stores.
        var privateBitmapStores = WriteBarrierRecovery.CertifiedBitmapStoreSites(
            method, body, entries);
        InstructionInfoFactory info = new();
        // Picks 64-bit register stores to RIP-relative addresses that are file-backed for all 8
        // bytes; these are stores into the binary image, not into the heap.
        HashSet<ulong> staticImageStores = body
            .Where(n => n is { Code: Code.Mov_rm64_r64, Op0Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true } &&
                binary.IsFileBackedData(n.IPRelativeMemoryAddress, 8))
            .Select(n => n.IP).ToHashSet();
        // Caches one Allocation per type so repeated references to a type share the same identity,
        // and records each size for the later re-check.
        Dictionary<TypeAnalysisContext, Allocation> bounds = new();

        // Only non-generic managed reference types with an instance size from 1 to int.MaxValue
        // are modelled; for example, a size of 0 returns null and the value stays unknown.
        Allocation? Alloc(TypeAnalysisContext type)
        {
            if (!ReferenceValueProof.ManagedReference(type) ||
                GenericInstantiation.HasAnyGenericParameters(type) ||
                type.InstanceSize is not ( > 0 and <= int.MaxValue and var size))
                return null;
            return bounds.TryGetValue(type, out var allocation) ? allocation :
                bounds[type] = new Allocation(type, size!);
        }

        // Maps Windows x64 argument registers to the allocation of the reference type they carry
        // on entry.
        Dictionary<Register, Allocation> inputs = new();
        bool original = false;
        // Seeds argument registers only when this context is the sole non-generic owner of its
        // native address, so the declared signature really describes the code.
        if (CallFrameOutputRecovery.HasOriginalSignature(method) &&
            method is not ConcreteGenericMethodAnalysisContext &&
            method.Definition!.MethodPointer == method.UnderlyingPointer &&
            method.GenericParameters.Count == 0 &&
            method.DeclaringType is { } declaring &&
            !GenericInstantiation.HasAnyGenericParameters(declaring) &&
            method.AppContext.MethodsByAddress.TryGetValue(method.UnderlyingPointer, out var shared) &&
            shared.Count == 1 && ReferenceEquals(shared[0], method))
        {
            // A value-type return counts only when MemoryScalarRecovery gives it a positive size.
            original = method.IsVoid || !method.ReturnType.IsValueType ||
                MemoryScalarRecovery.Size(method.ReturnType.Type) > 0;
        }

        if (original)
        {
            Register[] arguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];
            int index = 0;
            // For instance methods RCX holds the receiver, so parameters start at RDX; for
            // example, the second declared parameter then sits in R8.
            if (!method.IsStatic)
            {
                if (Alloc(method.DeclaringType) is { } self)
                    inputs[arguments[index]] = self;
                index++;
            }

            foreach (var parameter in method.Parameters)
            {
                // Parameters past the fourth are passed on the stack and are not seeded.
                if (index >= arguments.Length)
                    break;
                // A parameter that is not a modelled reference type still uses up its register
                // slot, which keeps later parameters in their right registers.
                if (Alloc(parameter.DefaultParameterType) is { } argument)
                    inputs[arguments[index]] = argument;
                index++;
            }
        }

        // Signature snapshot that BoundAllocationInputs compares against later so seeded inputs
        // are dropped if the signature changes.
        TypeAnalysisContext[] inputTypes = method.Parameters.Select(p => p.DefaultParameterType).ToArray();
        var inputOwner = method.DeclaringType;
        // Every callee byte read while classifying calls, kept so InitialiseBinding can confirm
        // those bytes are unchanged.
        Dictionary<ulong, byte> calleeBytes = new();
        // Caches the no-return verdict per call target so each stub is inspected once.
        Dictionary<ulong, bool> terminators = new();

        // Every il2cpp type literal is mapped from live metadata; unresolved or
        // malformed references remain unknown.
        Allocation? Lea(Instruction n) => n is not
        {
            IsIPRelativeMemoryOperand: true,
            Code: Code.Lea_r64_m,
        }
            ? null
            : Alloc(MetadataResolver.ResolveTypeMetadataSlot(
                method, n.IPRelativeMemoryAddress));
        // Only direct rel32 calls to one of the three object-new helpers count; a zero target
        // never matches, even though unresolved helper addresses may be zero.
        bool AllocatorCall(Instruction n) => n is { Code: Code.Call_rel32_64 } &&
            n.NearBranchTarget is not 0 && allocators.Contains(n.NearBranchTarget);
        bool MetadataInitializer(Instruction n) => metadata is not 0 &&
            n is { Code: Code.Call_rel32_64 } && n.NearBranchTarget == metadata;

        // Reads one byte of a callee for the no-return stub test, refusing addresses that are not
        // file-backed or that map outside the raw file.
        bool BoundCallee(ulong address, out byte value)
        {
            value = 0;
            if (!binary.IsFileBackedData(address, 1) ||
                !binary.TryMapVirtualAddressToRaw(address, out var source) ||
                source < 0 || source >= binary.RawLength)
                return false;
            value = binary.GetByteAtRawAddress((ulong)source);
            calleeBytes[address] = value;
            return true;
        }

        bool NoReturn(Instruction n)
        {
            if (n.Code != Code.Call_rel32_64) return false;
            if (!terminators.TryGetValue(n.NearBranchTarget, out var is_noreturn))
                terminators[n.NearBranchTarget] = is_noreturn =
                    NativeCallUtils.IsNoReturnCallInt3Stub(BoundCallee, false, n.NearBranchTarget);
            return is_noreturn;
        }

        // When no inputs were seeded there is nothing to re-check; otherwise the declaring type
        // and parameter types must still match the snapshot.
        bool BoundAllocationInputs() =>
            !original || (CallFrameOutputRecovery.HasOriginalSignature(method) &&
            ReferenceEquals(method.DeclaringType, inputOwner) &&
            inputTypes.SequenceEqual(method.Parameters.Select(p => p.DefaultParameterType)));
        // Re-checks the method pointer, the cached and on-disk bytes at the same raw offset, the
        // helper addresses, every cached instance size and every callee byte read. The range test
        // runs before the checked slice so that the slice cannot run past the raw file.
        bool InitialiseBinding() =>
            BoundAllocationInputs() &&
            method.UnderlyingPointer == body[0].IP &&
            ((ReadOnlySpan<byte>)method.RawBytes.Span).SequenceEqual(bytes) &&
            binary.TryMapVirtualAddressToRaw(method.UnderlyingPointer, out var currentRaw) &&
            currentRaw == raw && raw >= 0 && raw <= binary.RawLength - bytes.Length &&
            binary.GetRawBinaryContent().Slice(checked((int)raw), bytes.Length).SequenceEqual(bytes) &&
            ((ReadOnlySpan<ulong>)allocators).SequenceEqual([
                helpers.il2cpp_object_new, helpers.il2cpp_vm_object_new,
                helpers.il2cpp_codegen_object_new,
            ]) &&
            metadata == helpers.il2cpp_codegen_initialize_runtime_metadata &&
            bounds.All(p => p.Key.InstanceSize is { } s && s == p.Value.Size) &&
            calleeBytes.All(p => binary.IsFileBackedData(p.Key, 1) &&
                binary.TryMapVirtualAddressToRaw(p.Key, out var source) &&
                source >= 0 && source < binary.RawLength &&
                binary.GetByteAtRawAddress((ulong)source) == p.Value);

        // An instruction counts as an image store if it is a certified bitmap store or a static
        // image store found above.
        bool DisjointImageStore(Instruction n) =>
            privateBitmapStores.Contains(n.IP) || staticImageStores.Contains(n.IP);

        // Iced instructions are structs, so clearing the lock prefix changes only the copies in
        // frame; body itself is left as it was.
        var frame = body.Select(n =>
        {
            n.HasLockPrefix = false;
            return n;
        }).ToArray();
        NativeFrameCoordinates? coordinates = null;
        // Coordinates are built only when no entry other than the first instruction lies inside
        // the body; otherwise they stay null, and IsDisjointStore and TryGetMetadataCallKill then
        // return false.
        if (!entries.Any(e => e != body[0].IP && body.Any(n => n.IP == e)))
            NativeFrameCoordinates.TryBuild(frame, [], _ => true, out coordinates, out _, 8192,
                NoReturn, null, null, null);
        // Bind the decode using caller metadata to the exact linked allocation
        // wrappers consumed by the replay below.  The body alone is not sufficient.
        return Build(body, entries, inputs, Lea, AllocatorCall, InitialiseBinding, refusal,
            NoReturn, coordinates, MetadataInitializer, address => binary.IsFileBackedData(address, 8),
            DisjointImageStore);
    }

    /// <summary>
    /// Reports a write only for a current proof and an address that has a recorded write.
    /// </summary>
    internal bool TryGetWrite(IReadOnlyList<Instruction> body, ulong address,
        [NotNullWhen(true)] out Write? write)
    {
        write = null;
        return dependencies() && stamp.SequenceEqual(body) && writes.TryGetValue(address, out write);
    }

    internal bool IsCurrent(IReadOnlyList<Instruction> body) =>
        dependencies() && stamp.SequenceEqual(body);

    /// <summary>
    /// Needs frame coordinates; true for an address with a recorded write or one in the image-store
    /// set.
    /// </summary>
    internal bool IsDisjointStore(IReadOnlyList<Instruction> body, ulong address) =>
        Coordinates is not null && IsCurrent(body) &&
        (writes.ContainsKey(address) || imageStores.Contains(address));

    /// <summary>
    /// For a metadata-initializer call whose stack state before the call is known, reports where
    /// its outgoing area ends.
    /// </summary>
    internal bool TryGetMetadataCallKill(IReadOnlyList<Instruction> body, ulong address,
        out long outgoingEnd)
    {
        outgoingEnd = 0;
        if (!dependencies() || !stamp.SequenceEqual(body) || !metadataCalls.Contains(address) ||
            Coordinates is null || !Coordinates.Before.TryGetValue(address, out var state))
            return false;
        // The 32 bytes are the Windows x64 shadow space above RSP at the call; for example, Rsp of
        // -40 gives -8. Overflow throws here rather than returning false.
        outgoingEnd = checked(state.Rsp + 32);
        return true;
    }

    /// <summary>
    /// Rejects invalid instructions and any prefix, segment override, or AVX-512 masking or
    /// broadcast.
    /// </summary>
    private static bool Plain(Instruction n) => !n.IsInvalid && !n.HasLockPrefix &&
        !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None &&
        n.OpMask == 0 && !n.ZeroingMasking && !n.IsBroadcast;

    /// <summary>
    /// Counts conditional and read-modify-write accesses as writes.
    /// </summary>
    private static bool Writes(OpAccess a) => a is OpAccess.Write or OpAccess.CondWrite
        or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Adds each edge only once, keeping the successor and predecessor lists in step.
    /// </summary>
    internal static void AddEdge(Block from, Block to)
    {
        if (from.Successors.Contains(to))
            return;
        from.Successors.Add(to);
        to.Predecessors.Add(from);
    }

    /// <summary>
    /// Registers each distinct read once, remembering the index of its effect; a repeated read
    /// returns an equal record without adding a second effect.
    /// </summary>
    private static Read RecordRead(MemoryLocation location, Dictionary<Read, int> points,
        ISIL.Instruction row, List<MemoryEffect> effects)
    {
        Read read = new(row, location);
        if (!points.ContainsKey(read))
        {
            points.Add(read, effects.Count);
            effects.Add(new MemoryEffect(MemoryEffectKind.Read, location, null, null));
        }
        return read;
    }

    private static Pointer? ResolveRead(Read query, HashSet<MemoryDefinition> active, ref int budget,
        Dictionary<Read, int> points, MemorySsa model)
    {
        // Resolution needs the read to be covered by exactly one full 8-byte slice starting at
        // offset 0; a partial or split read stays unknown.
        if (--budget < 0 || !points.TryGetValue(query, out var point) ||
            !model.Reads.TryGetValue((query.Row, point), out var read) ||
            read.Slices is not [{ SourceOffset: 0, Width: 8 } slice])
            return null;
        return ResolveDefinition(slice.Definition, active, ref budget, points, model);
    }

    private static Pointer? ResolveDefinition(MemoryDefinition definition, HashSet<MemoryDefinition> active,
        ref int budget, Dictionary<Read, int> points, MemorySsa model)
    {
        // The active set stops cycles through phis; hitting the depth cap or the shared budget
        // gives up with null rather than a guess.
        if (--budget < 0 || active.Count >= MaxProofDepth || definition.Location.Width != 8 ||
            !active.Add(definition))
            return null;
        try
        {
            // A phi resolves only if every incoming value resolves to the same pointer by record
            // equality; one mismatch or unknown makes the whole phi unknown.
            if (definition.Kind == MemoryDefinitionKind.Phi)
            {
                if (definition.Incoming.Count == 0)
                    return null;
                Pointer? merged = null;
                foreach (var incoming in definition.Incoming)
                {
                    if (incoming.Slice.SourceOffset != 0 || incoming.Slice.Width != 8)
                        return null;
                    var pointer = ResolveDefinition(incoming.Slice.Definition, active, ref budget, points, model);
                    if (pointer is null || (merged is not null && merged != pointer))
                        return null;
                    merged = pointer;
                }
                return merged;
            }

            if (definition.Kind != MemoryDefinitionKind.Store)
                return null;

            switch (definition.Value)
            {
                case Pointer pointer:
                    return pointer;
                case Read read:
                    return ResolveRead(read, active, ref budget, points, model);
                // An allocation takes a class pointer at offset 0 and yields an object pointer to
                // the same Allocation with Class cleared.
                case NewObject created:
                {
                    var type = ResolveRead(created.Class, active, ref budget, points, model);
                    return type is null || !type.Class || type.Offset != 0
                        ? null
                        : type with { Class = false };
                }
                // Derived pointers must stay inside the object; for example, offset 16 shifted by
                // 8 gives 24, which is rejected when the size is 24.
                case Shift shift:
                {
                    var source = ResolveRead(shift.Source, active, ref budget, points, model);
                    if (source is null || source.Class)
                        return null;
                    long offset = checked(source.Offset + shift.Offset);
                    return offset < 0 || offset >= source.Allocation.Size
                        ? null
                        : source with { Offset = offset };
                }
                default:
                    return null;
            }
        }
        catch (OverflowException)
        {
            return null;
        }
        finally
        {
            // Removing the definition on exit lets other paths reach it again, so only true cycles
            // are refused.
            active.Remove(definition);
        }
    }

    /// <summary>
    /// Succeeds only when every path from the read ends at a store of an image address or at an
    /// already-seen read or definition, and at least one image address is found. The seen set
    /// belongs to the caller and may already hold definitions.
    /// </summary>
    private static bool ReachesImageAddress(Read query, HashSet<MemoryDefinition> seen, ref int budget,
        Dictionary<Read, int> points, MemorySsa model)
    {
        Stack<Read> reads = new();
        Stack<MemorySlice> slices = new();
        HashSet<Read> visited = [];
        bool image = false;
        reads.Push(query);
        // Reads and slices are kept on separate stacks; a read is turned into its single slice
        // before its definition is examined.
        while (reads.Count != 0 || slices.Count != 0)
        {
            if (--budget < 0)
                return false;

            if (reads.TryPop(out var read))
            {
                if (!visited.Add(read))
                    continue;
                if (!points.TryGetValue(read, out var point) ||
                    !model.Reads.TryGetValue((read.Row, point), out var observed) ||
                    observed.Slices is not [var slice])
                    return false;
                slices.Push(slice);
                continue;
            }

            var current = slices.Pop();
            var definition = current.Definition;
            if (current.Width != 8 || current.SourceOffset != 0 || definition.Location.Width != 8)
                return false;
            if (!seen.Add(definition))
                continue;

            if (definition.Kind == MemoryDefinitionKind.Phi)
            {
                if (definition.Incoming.Count == 0)
                    return false;
                foreach (var incoming in definition.Incoming)
                    slices.Push(incoming.Slice);
            }
            else if (definition.Kind != MemoryDefinitionKind.Store)
                return false;
            else if (definition.Value is ImageAddress)
                image = true;
            else if (definition.Value is Read source)
                reads.Push(source);
            else
                return false;
        }
        // A graph that only cycles back on itself without reaching an image address returns false.
        return image;
    }

    /// <summary>
    /// Identity is the type context that Alloc caches, so equal records mean the same type and
    /// size.
    /// </summary>
    internal sealed record Allocation(object Identity, int Size);

    /// <summary>
    /// Byte range written at Offset within an allocation.
    /// </summary>
    internal sealed record Write(Allocation Allocation, long Offset, int Width);

    /// <summary>
    /// Class marks a pointer to the type literal rather than to an object of that type; NewObject
    /// turns the first into the second.
    /// </summary>
    private sealed record Pointer(Allocation Allocation, long Offset, bool Class);

    /// <summary>
    /// Identifies a memory read by its ISIL row and location; used as a key in the points map.
    /// </summary>
    private sealed record Read(ISIL.Instruction Row, MemoryLocation Location);

    /// <summary>
    /// Value produced by adding a constant Offset to the pointer loaded by Source.
    /// </summary>
    private sealed record Shift(Read Source, long Offset);

    /// <summary>
    /// Result of an allocator call whose class argument is loaded by Class.
    /// </summary>
    private sealed record NewObject(Read Class);

    /// <summary>
    /// Value that is an address inside the binary image.
    /// </summary>
    private sealed record ImageAddress(ulong Address);
}
