/*
 * Rewrites native stack-frame operands into named value-type locals, called buffers, and reports
 * whether anything changed. Run builds shared indexes first: hidden return-buffer call sites,
 * unique definitions, slots and slot writes. It runs a fixed series of narrower recoveries, then
 * seeds buffers from calls, tiled regions and claimed frame fills. It repeats block-operation
 * naming and field or whole-buffer resolution of moves until a round adds no buffer and rewrites
 * no move. Then every operand at a stack location with an expected value type is replaced, in
 * turn, by a claimed fill local, a parked slot local, a retyped address or a buffer local.
 * RecoverBlockOperations and its helpers name the operands of block fill and copy helper calls
 * from the type their length implies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
public static partial class ValueTypeStackBufferRecovery
{
    /// <summary>
    /// Returns true when any step changed the method. When claimedFrameStores is not null, it
    /// receives the stores claimed here.
    /// </summary>
    public static bool Run(MethodAnalysisContext method, IReadOnlyList<FrameFill> frameFills,
        IReadOnlyList<TiledSlotRegion> tiledRegions, IReadOnlyList<ComposedFill> composedFills,
        ICollection<Instruction>? claimedFrameStores)
    {
        var graph = method.ControlFlowGraph!;
        var hiddenRBufferCallSites = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(graph.Instructions.ToList());
        var definitions = BuildUniqueDefinitionMap(graph.Instructions);
        // Buffers are keyed by offset and type name, so one offset can hold buffers of several
        // types. FindUniqueBufferAt refuses such offsets.
        var buffers = new Dictionary<(int Offset, string TypeName), StackBuffer>();
        var slots = BuildSlotIndex(method);
        var slotWrites = BuildSlotWriteIndex(graph);
        var changed = StaticAggregateMemberRecovery.Run(method);

        // In the scalar value model, the consumers are value-type instance receivers of calls to
        // method contexts. Their home slot comes either from an address operand or from the source
        // address of the local's two-operand defining store.
        if (method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar))
        {
            var consumers = new List<PendingWholeReturnFillRecovery.Consumer>();
            foreach (var instruction in graph.Instructions.Where(row => row.IsCall
                && row.Operands[0] is MethodAnalysisContext))
                for (var operand = 0; operand < instruction.Operands.Count; operand++)
                {
                    if (!IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites)
                        || !TryGetExpectedValueType(instruction, operand, out var wholeType, hiddenRBufferCallSites))
                        continue;
                    var pendingValue = instruction.Operands[operand] as LocalVariable;
                    var pendingStore = pendingValue != null && definitions.TryGetValue(pendingValue, out var storeForPending) ? storeForPending : null;
                    var homeValue = (instruction.Operands[operand] as AddressOfOperand)?.Value as LocalVariable
                        ?? (pendingStore?.Operands.Count == 2 ? (pendingStore.Operands[1] as AddressOfOperand)?.Value as LocalVariable : null);
                    if (homeValue == null || !TryGetStackOffset(homeValue, out var consumerOffset)) continue;
                    // A receiver local with no definition is kept only when exactly one move in
                    // the graph stores that slot's address. With no such move, or several, it is
                    // skipped.
                    if (pendingStore == null)
                    {
                        var storage = graph.Instructions.Where(row => row.OpCode == OpCode.Move
                            && row.Operands.Count == 2 && row.Operands[1] is AddressOfOperand address
                            && address.Value is LocalVariable value && value == homeValue).ToArray();
                        if (storage.Length != 1) continue;
                        pendingStore = storage[0];
                    }
                    if (pendingStore != null) consumers.Add(new PendingWholeReturnFillRecovery.Consumer(instruction, operand, consumerOffset, wholeType, pendingStore));
                }
            PendingWholeReturnFillRecovery.Retain(method, consumers);
        }
        // Each pass result is folded in with |=, so every pass runs even after an earlier one
        // reports a change.
        changed |= NativePairConsumerArithmeticRecovery.Run(method);
        changed |= PrimitiveStructReadRecovery.Run(method);
        changed |= NativeLowWordLeaRecovery.Run(method);
        changed |= NativePairRefReloadRecovery.Run(method);
        changed |= NativeScalarRefSnapshotRecovery.Run(method);
        changed |= NativePairPartialStoreRecovery.Run(method);
        changed |= DiscoverCallBuffers(method, definitions, buffers, slots);
        changed |= ClaimTiledRegions(method, tiledRegions, buffers, slots, definitions, claimedFrameStores);
        var claimedStores = new List<ClaimedFill>();
        var referenceNames = new Dictionary<Instruction, LocalVariable>();
        changed |= ClaimBufferStores(method, buffers, definitions, frameFills, claimedFrameStores, claimedStores, false);
        // New buffers can let more moves resolve to fields, and a rewritten move can create new
        // buffers. The loop therefore runs again after any round that added a buffer or rewrote an
        // operand.
        var refreshed = true;
        while (refreshed)
        {
            refreshed = false;
            var before = buffers.Count;
            changed |= RecoverBlockOperations(method, definitions, buffers, slots);
            if (buffers.Count != before) refreshed = true;
            foreach (var instruction in graph.Instructions)
                if (instruction.OpCode == OpCode.Move && instruction.Operands.Count >= 2)
                {
                    var destination = instruction.Operands[0];
                    var source = instruction.Operands[1];
                    // A destination that resolves to a field replaces operand 0. When the source
                    // is a stack memory operand and the field lies in a local, a buffer of that
                    // local's type is ensured at the source offset minus the field offset. For
                    // example, a source at 0x48 and a field at 0x8 give a buffer at 0x40.
                    if (TryResolveFieldReference(method, destination, source, definitions, buffers, out var field))
                    {
                        if (destination != field)
                        {
                            instruction.Operands[0] = field;
                            changed = true;
                            refreshed = true;
                        }
                        if (source is MemoryOperand operand
                            && field.Local is { } localBase
                            && TryGetStackLocation(operand, definitions, out var baseOffset))
                        {
                            var newOffset = baseOffset - field.Offset;
                            var bufferCount = buffers.Count;
                            GetOrCreateBuffer(method, buffers, slots, newOffset, localBase.Type!);
                            if (buffers.Count != bufferCount) refreshed = true;
                        }
                    }
                    // The source is tried as a whole buffer first, and only otherwise as a field,
                    // with the destination as the other side.
                    if (TryResolveWholeBufferReference(source, definitions, buffers, out var whole))
                    {
                        if (source != whole)
                        {
                            instruction.Operands[1] = whole;
                            changed = true;
                            refreshed = true;
                        }
                    }
                    else if (TryResolveFieldReference(method, source, destination, definitions, buffers, out var member)
                        && source != member)
                    {
                        instruction.Operands[1] = member;
                        changed = true;
                        refreshed = true;
                    }
                }
        }

        // The recovered frame home replaces the unnamed native address, including
        // callee out-buffer announcements. Leave simple loads and type relations free.
        foreach (var instruction in graph.Instructions)
            for (var operand = 0; operand < instruction.Operands.Count; operand++)
            {
                var address = instruction.Operands[operand] as AddressOfOperand;
                var variable = (instruction.Operands[operand] as LocalVariable) ?? (address?.Value as LocalVariable);
                // Only operands that resolve to a stack location and have an expected value type
                // are rewritten.
                if (variable == null || !TryGetStackLocation(variable, definitions, out var offset) || !TryGetExpectedValueType(instruction, operand, out var type, hiddenRBufferCallSites))
                    continue;
                var followedGlobalVariable = false;
                // A local passed by value may be followed through TryFollowStackArgument. The
                // followed slot replaces it only when a claimed fill local lies there, or a parked
                // slot local lies there that has a store or is written whole.
                if (address == null && TryFollowStackArgument(variable, type, definitions,
                        out var globalVariable, out var globalOffset)
                    && (SelectFillLocal(method, claimedStores, globalOffset, type, instruction, false) != null
                        || (TryGetParkedSlotLocal(method, globalVariable, definitions, globalOffset, instruction, type, slotWrites, out var globalSlot, out var globalStore)
                        && (globalStore != null || WrittenWhole(method, globalSlot, definitions, type)))))
                {
                    variable = globalVariable;
                    offset = globalOffset;
                    followedGlobalVariable = true;
                }
                // A whole call result passed by value keeps its operand. Address operands and
                // instance receivers always go on.
                if (address != null || IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites) || !IsWholeCallResult(variable, type, definitions))
                {
                    // The first choice is a claimed fill local at the offset. Instance receivers
                    // take its address; other uses take the local itself.
                    var selectedLocal = SelectFillLocal(method, claimedStores, offset, type, instruction, true);
                    if (selectedLocal != null)
                    {
                        instruction.Operands[operand] = IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites) ? new AddressOfOperand(selectedLocal) : selectedLocal;
                        NativeIcallInputArguments.Recovered(method, instruction, operand, instruction.Operands[operand]);
                        changed = true;
                        continue;
                    }
                    // The second choice is a parked slot local. With a parked store, NameRefill
                    // names it. Claimed stores whose Local was the store's destination are pointed
                    // at the new name, so later selections find it, and the store is marked as
                    // claimed.
                    if (address == null && TryGetParkedSlotLocal(method, variable, definitions, offset, instruction, type, slotWrites, out var parkedLocal, out var parkedStore))
                    {
                        if (parkedStore != null)
                        {
                            // Combiner results are packed back through the unnamed
                            // pair argument. Give that one argument to the declared
                            // parked struct and let the normal store renaming pass
                            // move its producer into the same name. Repeating that
                            // logic here would resolve the same writer again.
                            var parkedAddress = parkedStore.Operands[0];
                            var renamedLocal = NameRefill(method, buffers, slots, referenceNames, parkedStore, offset, type);
                            if (renamedLocal != null)
                            {
                                for (var claimed = 0; claimed < claimedStores.Count; claimed++)
                                    if (claimedStores[claimed].Local == parkedAddress)
                                        claimedStores[claimed] = claimedStores[claimed] with { Local = renamedLocal };
                                instruction.Operands[operand] = IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites) ? new AddressOfOperand(renamedLocal) : renamedLocal;
                                claimedFrameStores?.Add(parkedStore);
                                method.NamedArgumentRefill = true;
                                changed = true;
                                continue;
                            }
                        }
                        else if (!followedGlobalVariable || WrittenWhole(method, parkedLocal, definitions, type))
                        {
                            address = new AddressOfOperand(parkedLocal);
                            variable = parkedLocal;
                            instruction.Operands[operand] = address;
                            changed = true;
                        }
                    }
                    if (address != null)
                    {
                        // The slot is retyped when it has no type, or when its type came from a
                        // sibling slot version and is no underlying view of the expected type. It
                        // is also retyped when a recorded value type is smaller than expected: an
                        // 8-byte recorded type against a 16-byte expected one is retyped.
                        bool different = variable.Type is not { } recorded
                            || (variable.TypeFromSiblingSlotVersion && !IsUnderlyingViewOf(recorded, type))
                            || (recorded.IsValueType
                                && recorded.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 472) < type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 473));
                        bool retyped = different;
                        if (LayoutProbe.Enabled && variable.Type is { } sizedType
                            && sizedType.FullName != type.FullName)
                        {
                            LayoutProbe.RecordNote("slotwidthrule", retyped ? "retyped" : "refused",
                                sizedType.FullName ?? "-", type.FullName ?? "-",
                                sizedType.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 480).ToString(), type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 481).ToString(), method.DeclaringType?.Name ?? "-",
                                method.Name ?? "-", variable.TypeFromSiblingSlotVersion ? "sibling" : "own", "-");
                        }
                        if (retyped)
                        {
                            variable.Type = type;
                            variable.TypeFromSiblingSlotVersion = false;
                        }
                        // Prefer the buffer that holds the home writes over a local that holds none.
                        if (!IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites))
                        {
                            if (!HoldsStores(method, variable)
                                && buffers.TryGetValue((offset, type.FullName!), out var preferredBuffer)
                                && HoldsStores(method, preferredBuffer.Local))
                                variable = preferredBuffer.Local;
                            instruction.Operands[operand] = variable;
                            changed = true;
                        }
                        continue;
                    }
                    if (ReceiverProbe.Enabled && IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites))
                        ReceiverProbe.Record(method, instruction, variable, offset, definitions, slotWrites);
                    // This overload also reports whether the fill is composite.
                    var arrayWriteAddress = SelectFillLocal(method, claimedStores, offset, type, instruction, out var composite, false);
                    // Construction still needs the declared receiver object.  A
                    // claimed byte image belongs at the receiver's field offset,
                    // not here where the named slot itself is the object address.
                    if (!(instruction.Operands[0] is MethodAnalysisContext child
                        && IsObjectConstruction(instruction, child) && arrayWriteAddress == null))
                    {
                        // With no buffer at this offset and type, the operand is left unchanged.
                        var buffer = GetOrCreateBuffer(method, buffers, slots, offset, type);
                        if (buffer == null) continue;
                        // When there is no array write address, a composite fill over a buffer
                        // local that is already written gets a fresh "_unread_" local of the
                        // buffer's type. Otherwise the buffer local is used.
                        var replacement = arrayWriteAddress
                            ?? ((composite && IsWritten(graph, buffer.Local)) ? AddLocal(method, $"{buffer.Local.Register.Name}_unread_{method.Locals.Count}", buffer.Type) : buffer.Local);
                        // Only an instance receiver takes the address of the named storage;
                        // other uses take the local itself.
                        object replacementOperand = IsValueTypeInstanceReceiver(instruction, operand, hiddenRBufferCallSites) ? new AddressOfOperand(replacement) : replacement;
                        // Comparison is by reference, so a receiver, which always gets a new
                        // AddressOfOperand, always counts as changed.
                        if (!ReferenceEquals(replacementOperand, instruction.Operands[operand]))
                        {
                            instruction.Operands[operand] = replacementOperand;
                            if (arrayWriteAddress != null)
                                NativeIcallInputArguments.Recovered(method, instruction, operand, replacementOperand);
                            changed = true;
                        }
                    }
                }
            }

        // A method with several copy routines may pass one routine's
        // destination span to another. Follow the raw span bundle to its
        // outgoing element pointer and give only the unresolved destination the
        // unique named immediately-preceding fill.
        changed |= ClaimComposedFills(method, composedFills, buffers, definitions, claimedFrameStores);
        // Clone a known element memcpy through the actual byte loads and stores now that
        // the frame home write is a recovered object operand.
        changed |= NativeFrameFieldCopyRecovery.Run(method, constructors: true);
        // This recovery returns a count, and any nonzero count counts as a change.
        changed |= ConstructedFrameCopyRecovery.Run(method) != 0;
        changed |= DropStoresOverwrittenByConstruction(graph, definitions);
        changed |= TypeSlotsPassedByReference(method, definitions);
        changed |= ResolveShiftedStructMembers(graph);
        changed |= ResolveStructOperandsOfArithmetic(method, graph);
        // Boxed-value recovery and dead-store removal run only when some earlier step changed the
        // method.
        if (changed)
        {
            BoxedValueRecovery.Run(method, frameFills, frameFillsOnly: false);
            DeadCodeEliminator.RemoveDeadStores(graph);
        }
        if (ByRefSlotCensus.Enabled) CensusByRefSlots(method, definitions);
        // For the census, each buffer is recorded with its offset, type name and size, and whether
        // any two-operand move writes its local directly.
        if (DroppedParameterCensus.Enabled)
            DiscoveredBuffers = buffers.Values.Select(buffer => (buffer.Offset, buffer.Type.FullName!,
                buffer.Type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 564), graph.Instructions.Any(instruction =>
                    instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2
                    && instruction.Operands[0] == buffer.Local))).ToList();
        changed |= NativeOutFrameCopyRecovery.Run(method);
        return changed;
    }

    /// <summary>
    /// Handles calls with a numeric helper target in operand 0 and at least five operands, where
    /// the helper is a block fill or block copy. Operand 2 is the destination, operand 3 the source
    /// (copies only) and operand 4 the length. Returns true when any operand was named or typed.
    /// </summary>
    private static bool RecoverBlockOperations(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Dictionary<(int Offset, string TypeName), StackBuffer> buffers, SlotIndex slots)
    {
        var changed = false;
        foreach (var instruction in method.ControlFlowGraph!.Instructions)
        {
            if (!instruction.IsCall || instruction.Operands.Count < 5 || instruction.Operands[0] is not ulong helper)
                continue;
            var isFill = NativeCallUtils.IsBlockFillHelper(method, helper);
            if (!isFill && !NativeCallUtils.IsBlockCopyHelper(method, helper))
                continue;
            var destination = instruction.Operands[2];
            var source = isFill ? null : instruction.Operands[3];
            // A length loaded from a runtime class names its type directly. Otherwise the type is
            // inferred below from a constant length or from the operands.
            var type = FindTypeNamedByBlockLength(instruction.Operands[4], method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
            var sizeConfirmed = false;
            if (type == null)
            {
                // Only a constant in 1..int.MaxValue counts as a length; anything else becomes 0.
                var length = TryGetIntegralConstant(instruction.Operands[4], out var constant) && constant > 0 && constant <= int.MaxValue ? (int)constant : 0;
                // Tried in order: a buffer of exactly that length at the destination, then at the
                // source. For a copy without a known length, the single buffer at the destination,
                // then at the source, is used.
                type = FindTypeOfSize(buffers, definitions, destination, length)
                    ?? (source == null ? null : FindTypeOfSize(buffers, definitions, source, length))
                    ?? (source != null && length <= 0
                        ? FindUniqueBufferAt(buffers, definitions, destination)?.Type ?? FindUniqueBufferAt(buffers, definitions, source)?.Type
                        : null);
                // Set on every inferred type, so TryNameBlockOperand will not start a new buffer
                // inside an existing one.
                sizeConfirmed = true;
                if (type == null || !IsBlockBufferType(type)) continue;
                // A positive length must equal the inferred type's size. For example, a 16-byte
                // length rejects an 8-byte type.
                if (length > 0 && type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 655) != length) continue;
            }
            else if (!IsBlockBufferType(type))
                continue;
            changed |= TryNameBlockOperand(method, instruction, 2, definitions, buffers, slots, type, sizeConfirmed);
            if (source != null)
                changed |= TryNameBlockOperand(method, instruction, 3, definitions, buffers, slots, type, sizeConfirmed);
            changed |= TryTypeBlockPointer(method, instruction, 2, type, definitions);
            if (source != null)
                changed |= TryTypeBlockPointer(method, instruction, 3, type, definitions);
        }
        return changed;
    }

    /// <summary>
    /// The instance-size field is read 8 bytes before the element-size offset for this metadata
    /// version and pointer width.
    /// </summary>
    private static long? GetInstanceSizeOffset(float metadataVersion, bool is32Bit)
        => Il2CppClassUsefulOffsets.GetElementSizeOffset(metadataVersion, is32Bit) - 8;

    /// <summary>
    /// Matches only a load with no index register from a local typed as a runtime class, at exactly
    /// that offset, and returns the type the class represents.
    /// </summary>
    internal static TypeAnalysisContext? FindTypeNamedByBlockLength(object length, float metadataVersion, bool is32Bit)
    {
        if (length is not MemoryOperand { Base: LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass }, Index: null } memory)
            return null;
        return memory.Addend == GetInstanceSizeOffset(metadataVersion, is32Bit) ? runtimeClass.RepresentedType : null;
    }

    /// <summary>
    /// A non-positive length gives null. A buffer of that exact size at the operand's stack
    /// location wins. Otherwise the type comes from the operand's shape: an addressed local or
    /// field, or the pointee of a by-ref or pointer local. The size of that fallback is checked by
    /// the caller.
    /// </summary>
    private static TypeAnalysisContext? FindTypeOfSize(Dictionary<(int Offset, string TypeName), StackBuffer> buffers,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, object operand, int length)
    {
        if (length <= 0) return null;
        if (TryGetStackLocation(operand, definitions, out var offset) && FindBufferOfSizeAt(buffers, offset, length) is { } buffer)
            return buffer.Type;
        return operand switch
        {
            AddressOfOperand { Value: LocalVariable { Type: { } localType } } => localType,
            AddressOfOperand { Value: FieldReference field } => field.Field.FieldType,
            LocalVariable { Type: ByRefTypeAnalysisContext byRef } => byRef.ElementType,
            LocalVariable { Type: PointerTypeAnalysisContext pointer } => pointer.ElementType,
            _ => null,
        };
    }

    /// <summary>
    /// Returns true only when the operand is rewritten to the address of the buffer's local. It
    /// returns false for operands with no stack location, a refused or failed buffer creation, or
    /// an operand that already names that local.
    /// </summary>
    private static bool TryNameBlockOperand(MethodAnalysisContext method, Instruction instruction, int operandIndex,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, Dictionary<(int Offset, string TypeName), StackBuffer> buffers,
        SlotIndex slots, TypeAnalysisContext type, bool sizeConfirmed)
    {
        var operand = instruction.Operands[operandIndex];
        if (!TryGetStackLocation(operand, definitions, out var offset)) return false;
        if (!buffers.TryGetValue((offset, type.FullName!), out var buffer))
        {
            if (sizeConfirmed && OverlapsExistingBuffer(buffers, offset)) return false;
            buffer = CreateBlockBuffer(method, buffers, slots, offset, type);
            if (buffer == null) return false;
        }
        if (operand is AddressOfOperand { Value: LocalVariable named } && ReferenceEquals(named, buffer.Local))
            return false;
        instruction.Operands[operandIndex] = new AddressOfOperand(buffer.Local);
        return true;
    }

    /// <summary>
    /// Gives an untyped pointer local a by-ref type of the block's type. It refuses "this", locals
    /// named "stack_", methods with no declaring type, and locals that have a recorded definition.
    /// </summary>
    private static bool TryTypeBlockPointer(MethodAnalysisContext method, Instruction instruction, int operandIndex,
        TypeAnalysisContext type, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (instruction.Operands[operandIndex] is not LocalVariable pointer || pointer.Type != null || pointer.IsThis
            || pointer.Register.Name.StartsWith("stack_", StringComparison.Ordinal) || method.DeclaringType == null)
            return false;
        if (definitions.ContainsKey(pointer)) return false;
        pointer.Type = new ByRefTypeAnalysisContext(type);
        return true;
    }

    /// <summary>
    /// Returns null when no buffer, or more than one, sits at the operand's offset.
    /// </summary>
    private static StackBuffer? FindUniqueBufferAt(Dictionary<(int Offset, string TypeName), StackBuffer> buffers,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, object operand)
    {
        if (!TryGetStackLocation(operand, definitions, out var offset)) return null;
        StackBuffer? found = null;
        foreach (var buffer in buffers.Values)
        {
            if (buffer.Offset != offset) continue;
            if (found != null) return null;
            found = buffer;
        }
        return found;
    }

    /// <summary>
    /// Returns the first buffer at the offset whose size equals the length, in the dictionary's
    /// enumeration order.
    /// </summary>
    private static StackBuffer? FindBufferOfSizeAt(Dictionary<(int Offset, string TypeName), StackBuffer> buffers, int offset, int length)
    {
        foreach (var buffer in buffers.Values)
            if (buffer.Offset == offset && buffer.Type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 822) == length)
                return buffer;
        return null;
    }

    /// <summary>
    /// Only offsets strictly inside a buffer count. A 16-byte buffer at 0x40 covers 0x41 to 0x4F,
    /// but not 0x40 itself or 0x50.
    /// </summary>
    private static bool OverlapsExistingBuffer(Dictionary<(int Offset, string TypeName), StackBuffer> buffers, int offset)
    {
        foreach (var buffer in buffers.Values)
        {
            var size = buffer.Type.GetValueTypeSize("/_/Cpp2IL.Core/Analysis/ValueTypeStackBufferRecovery.cs", 834);
            if (size > 0 && offset > buffer.Offset && offset < buffer.Offset + size)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Value types and generic parameters qualify, except those that IsSingleValueType accepts.
    /// </summary>
    internal static bool IsBlockBufferType(TypeAnalysisContext type)
        => (type.IsValueType || type is GenericParameterTypeAnalysisContext) && !IsSingleValueType(type);
}
