/*
 * Turns groups of tile stores into typed field writes on a value-type stack buffer, and supplies
 * the checks and buffer discovery that this work relies on. ClaimComposedFills picks a buffer for
 * each fill. That buffer is either a new memory-argument local for a call consumer, or the single
 * existing buffer with a matching offset and size. It then checks every tile and rewrites each
 * store's destination into a FieldReference on that local. The tile checks use
 * IsSpellableComponent, IsSpellableField and MatchesFieldType, while the Describe helpers only
 * build refusal strings. FindConsumedType infers a struct type from uses that agree, and
 * DiscoverCallBuffers creates buffers for value-type receivers and arguments held at stack
 * locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    private static bool ClaimComposedFills(
        MethodAnalysisContext method,
        IReadOnlyList<ComposedFill> fills,
        Dictionary<(int Offset, string TypeName), StackBuffer> buffers,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        ICollection<Instruction>? claimedFrameStores)
    {
        var graph = method.ControlFlowGraph;
        // Static component getter recovery runs over every tile move before any claiming, and only
        // when there is at least one fill. Its result seeds the return value, so the method can
        // report a change even if no fill is claimed.
        var changed = fills.Count != 0
            && StaticComponentGetterRecovery.Run(
                method,
                fills.SelectMany(fill => fill.Tiles.Select(tile => tile.Move)));
        // This is a snapshot of the claims passed in. Stores claimed during this call are added to
        // claimedFrameStores, not to this set.
        var claimed = claimedFrameStores is null
            ? new HashSet<Instruction>()
            : new HashSet<Instruction>(claimedFrameStores);

        foreach (var fill in fills)
        {
            StackBuffer? buffer = null;
            var consumer = fill.Consumer;
            if (consumer is not null)
            {
                // A resolved target in operand 0 takes precedence over the contract recorded on
                // the fill. The fill's contract is only used when operand 0 is not a
                // MethodAnalysisContext.
                var contract = consumer.Operands.FirstOrDefault() as MethodAnalysisContext ?? fill.ConsumerContract;
                var original = contract is null ? null : MemoryComposedArgumentRecovery.OriginalInput(contract);
                // The fill is skipped in several cases: the contract has no original input, the
                // resolved target's definition differs from the fill's recorded contract, or
                // operand 0 is a raw address that does not equal the contract's pointer.
                if (original is null
                    || contract is null
                    || (fill.ConsumerContract is not null && !ReferenceEquals(contract.Definition, fill.ConsumerContract.Definition))
                    || (consumer.Operands.FirstOrDefault() is ulong contractAddress && contract.UnderlyingPointer != contractAddress))
                {
                    continue;
                }

                if (consumer.OpCode is not (OpCode.Call or OpCode.IndirectCall))
                {
                    continue;
                }

                // The argument slot must be 2 for a Call and 1 for an IndirectCall, and it must
                // exist in the operand list. The original parameter type's value size must also
                // equal the fill size. For example, a 16-byte parameter only accepts a 16-byte
                // fill.
                if (fill.ConsumerPosition != (consumer.OpCode == OpCode.Call ? 2 : 1) || consumer.Operands.Count <= fill.ConsumerPosition
                    || X64CallingConventionResolver.GetValueTypeSize(original.DefaultParameterType) != fill.Size)
                {
                    continue;
                }

                // The register name is numbered from the current local count. The local is only
                // added to method.Locals once every tile has been checked, so a refused fill
                // leaves the method's locals unchanged.
                var memoryArgument = new LocalVariable("memoryArgument", new Register(null, $"memory_argument_{method.Locals.Count}", -1))
                {
                    Type = original.DefaultParameterType
                };
                buffer = new StackBuffer(fill.Offset, original.DefaultParameterType, memoryArgument);
            }
            else
            {
                // Exactly one buffer must match both the offset and the value size. If there are
                // zero or several candidates, buffer is null and the fill is refused as
                // "no-buffer".
                var matches = buffers.Values.Where(candidate =>
                    candidate.Offset == fill.Offset && X64CallingConventionResolver.GetValueTypeSize(candidate.Type) == fill.Size).ToList();
                buffer = matches.Count == 1 ? matches[0] : null;
            }

            // A fill without a consumer is only worth claiming if some call reads the buffer
            // local. IsRead looks at call operands only.
            if (buffer is null || (fill.Consumer is null && !IsRead(graph, buffer.Local)))
            {
                var reason = buffer is null ? "no-buffer" : "buffer-unread";
                NoteComposed(reason);
                NoteComposedFill(method, fill, reason);
                continue;
            }

            var observations = new List<(Instruction Store, FieldAnalysisContext Field, int Offset)>();
            string? blocked = null;
            // Tiles are checked in order, and the first failing check records its reason and stops
            // the loop. That leaves observations shorter than the tile list, which the next step
            // uses to detect the refusal.
            foreach (var (store, offset, width) in fill.Tiles)
            {
                if (store.OpCode != OpCode.Move || store.Operands.Count != 2 || store.Operands[0] is not LocalVariable)
                {
                    blocked = "store-shape";
                    break;
                }

                if (claimed.Contains(store))
                {
                    blocked = "already-claimed";
                    break;
                }

                // For reordered fills, memory reads feeding the component may be no wider than the
                // tile. Otherwise int.MaxValue is passed, so the width test inside
                // IsSpellableComponent can never fail.
                if (!IsSpellableComponent(store, method, definitions, fill.Reordered ? width : int.MaxValue))
                {
                    blocked = "unspellable-component";
                    break;
                }

                // The tile offset is looked up as a field of the buffer's type. That field must
                // then have exactly the tile's width and the same type as the stored value.
                var field = MetadataResolver.FindFieldAtOffset(buffer.Type, offset, false);
                if (field is null)
                {
                    blocked = "no-field-at-offset";
                    break;
                }

                if (X64CallingConventionResolver.GetValueTypeSize(field.FieldType) != width)
                {
                    blocked = $"field-width:{field.FieldType.Name}";
                    break;
                }

                if (!MatchesFieldType(store, field))
                {
                    blocked = $"field-type:{field.FieldType.Name}:{DescribeStoreValue(store)}";
                    break;
                }

                observations.Add((store, field, offset));
            }

            if (observations.Count != fill.Tiles.Count)
            {
                // The aggregate counter keeps only the part before the first colon, while the
                // per-fill note keeps the whole reason. For example, "field-width:Int32" is
                // counted as "field-width".
                NoteComposed(blocked?.Split(':')[0] ?? "-");
                NoteComposedFill(method, fill, blocked ?? "-");
                continue;
            }

            NoteComposed("claimed");
            NoteComposedFill(method, fill, "claimed");
            // For a call consumer, the argument operand is replaced by the buffer local. A
            // raw-address target is replaced by the contract, which the checks above proved has
            // that address.
            if (fill.Consumer is not null)
            {
                method.Locals.Add(buffer.Local);
                fill.Consumer.Operands[fill.ConsumerPosition] = buffer.Local;
                if (fill.Consumer.Operands[0] is ulong)
                {
                    fill.Consumer.Operands[0] = fill.ConsumerContract!;
                }
            }

            foreach (var (store, field, offset) in observations)
            {
                // Each store now writes a named field of the buffer local at the tile's offset,
                // resolved against the buffer type. Each store is also recorded so later passes
                // treat it as claimed.
                store.Operands[0] = new FieldReference(field, buffer.Local, offset, null)
                {
                    ResolvedAgainst = buffer.Type
                };
                claimedFrameStores?.Add(store);
            }

            // Fills without a consumer fall back to their terminator. Every argument position from
            // 1 onward that now holds the buffer local is reported as a recovered input of that
            // call.
            var target = fill.Consumer ?? fill.Terminator;
            if (target is not null && target.IsCall)
            {
                for (var i = 1; i < target.Operands.Count; i++)
                {
                    if (ReferenceEquals(target.Operands[i], buffer.Local))
                    {
                        NativeIcallInputArguments.Recovered(method, target, i, buffer.Local);
                    }
                }
            }
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Classifies where a store's value comes from, for diagnostics. The result has the form
    /// "opcode:kind", such as "Move:mem-this" for a load through this, or "Move:zero" for a zero
    /// immediate. Values that are not locals yield "imm:" plus the operand's type name.
    /// </summary>
    private static string DescribeProducer(Instruction store, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (store.Operands.Count < 2)
        {
            return "shape";
        }

        if (store.Operands[1] is not LocalVariable local)
        {
            return "imm:" + (store.Operands[1]?.GetType().Name ?? "null");
        }

        if (!definitions.TryGetValue(local, out var producer))
        {
            return "no-def";
        }

        // Only operand 1 of the producing instruction is inspected. Producers with fewer than two
        // operands are described with "-".
        var source = producer.Operands.Count > 1 ? producer.Operands[1] : null;
        var kind = source switch
        {
            MemoryOperand memory => memory.Base is null
                ? "mem-abs"
                : memory.Base is LocalVariable { IsThis: true }
                    ? "mem-this"
                    : memory.Base is LocalVariable
                        ? "mem-local"
                        : memory.Base is FieldReference
                            ? "mem-field"
                            : "mem-other",
            ulong u => u == 0 ? "zero" : "const",
            long l => l == 0 ? "zero" : "const",
            uint u32 => u32 == 0 ? "zero" : "const",
            int i => i == 0 ? "zero" : "const",
            null => "-",
            _ => source.GetType().Name
        };
        return producer.OpCode + ":" + kind;
    }

    /// <summary>
    /// Names the type of a store's value, for refusal reasons. It requires at least two operands,
    /// which the store-shape check guarantees before this is called.
    /// </summary>
    private static string DescribeStoreValue(Instruction store)
    {
        var operand = store.Operands[1];
        string witness;
        if (operand is LocalVariable local)
        {
            witness = local.Type?.Name ?? "untyped";
        }
        else if (operand is FieldReference reference)
        {
            witness = "field:" + reference.Field.FieldType.Name;
        }
        else
        {
            witness = operand?.GetType().Name ?? "null";
        }

        return witness;
    }

    /// <summary>
    /// Types are compared by FullName. An immediate or any other operand that is neither a local
    /// nor a field has no type here, so it never matches and blocks the tile as field-type.
    /// </summary>
    private static bool MatchesFieldType(Instruction store, FieldAnalysisContext field)
    {
        var storedType = store.Operands[1] switch
        {
            LocalVariable local => local.Type,
            FieldReference reference => reference.Field.FieldType,
            _ => null
        };

        return storedType is not null && storedType.FullName == field.FieldType.FullName;
    }

    /// <summary>
    /// Only operands of call instructions count as reads. A local used solely by moves, arithmetic
    /// or returns is treated as unread.
    /// </summary>
    private static bool IsRead(ISILControlFlowGraph graph, LocalVariable local)
    {
        foreach (var instruction in graph.Instructions)
        {
            if (!instruction.IsCall)
            {
                continue;
            }

            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (ReadLocals(instruction.Operands[i]).Any(candidate => ReferenceEquals(candidate, local)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Does a breadth-first walk from the stored value back through definitions. The walk fails on
    /// indexed memory, on a memory read wider than width, on a field reference that cannot be
    /// spelled, and on an arithmetic producer with a non-numeric operand. It gives up after 128
    /// dequeued operands.
    /// </summary>
    private static bool IsSpellableComponent(
        Instruction store,
        MethodAnalysisContext method,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        int width)
    {
        var pending = new Queue<object>();
        var visited = new HashSet<LocalVariable>();
        pending.Enqueue(store.Operands[1]);
        var steps = 0;
        while (pending.Count > 0)
        {
            if (steps > 128)
            {
                return false;
            }

            var operand = pending.Dequeue();
            // An address-of operand is judged by the value it takes the address of.
            if (operand is AddressOfOperand addressOf)
            {
                operand = addressOf.Value;
            }

            if (operand is MemoryOperand { Index: not null })
            {
                return false;
            }

            // A ValueSize of 0 means the width is unknown, and such reads are not width-checked.
            if (operand is MemoryOperand memory && memory.ValueSize > 0 && memory.ValueSize > width)
            {
                return false;
            }

            if (operand is FieldReference reference && !IsSpellableField(reference, method))
            {
                return false;
            }

            // visited.Add stops the walk from revisiting a local through phi cycles. A local with
            // no recorded definition is accepted as a leaf.
            if (operand is LocalVariable local && visited.Add(local) && definitions.TryGetValue(local, out var producer))
            {
                if (IsArithmetic(producer.OpCode))
                {
                    for (var i = 1; i < producer.Operands.Count; i++)
                    {
                        if (IsNumericOperand(producer.Operands[i], method))
                        {
                            continue;
                        }

                        // When the census is enabled, the rejected operand is logged before
                        // refusing. The log holds its read-only data section and size if it is a
                        // constant memory read, or "not-a-constant-read" otherwise.
                        if (RodataConstantCensus.Enabled)
                        {
                            var detail = producer.Operands[i] is MemoryOperand { IsConstant: true, ValueSize: > 0 } constant
                                ? RodataConstantCensus.SectionOf(method.AppContext.Binary, (ulong)constant.Addend, constant.ValueSize) + "\t" + constant.ValueSize
                                : "not-a-constant-read\t-";
                            RodataConstantCensus.Note("unspellable\t" + detail + "\t" + producer.OpCode);
                        }

                        return false;
                    }
                }

                // Source operands from index 1 onward are queued for every producer, including
                // arithmetic ones that passed. So the operands of an accepted addition are
                // themselves walked.
                for (var i = 1; i < producer.Operands.Count; i++)
                {
                    pending.Enqueue(producer.Operands[i]);
                }
            }

            steps++;
        }

        return true;
    }

    /// <summary>
    /// Walks from the reference up through its parents. Every field in the chain must be visible
    /// from the method, and no parent may be an InitOnly field. The root local's type, when known,
    /// must equal the root field's declaring type.
    /// </summary>
    private static bool IsSpellableField(FieldReference reference, MethodAnalysisContext method)
    {
        for (var current = reference; current is not null; current = current.Parent)
        {
            if (!IlGenerator.IsFieldVisibleFrom(current.Field, method))
            {
                return false;
            }

            if (current.Parent is not null && current.Parent.Field.Attributes.HasFlag(FieldAttributes.InitOnly))
            {
                return false;
            }
        }

        var root = reference.Root;
        var rootType = root.Local?.Type;
        return rootType is null || rootType.FullName == root.Field.DeclaringType.FullName;
    }

    private static bool IsArithmetic(OpCode opCode)
    {
        // This relies on the arithmetic opcodes being declared contiguously from Add to Negate in
        // the OpCode enum.
        return opCode is >= OpCode.Add and <= OpCode.Negate;
    }

    private static bool IsNumericOperand(object operand, MethodAnalysisContext method)
    {
        // Locals need a known primitive type, fields need a primitive field type, and memory reads
        // must be nameable constants. Address-of operands are never numeric, and any other
        // operand, such as an immediate, counts as numeric.
        return operand switch
        {
            LocalVariable local => local.Type is not null && IsPrimitive(local.Type),
            FieldReference reference => IsPrimitive(reference.Field.FieldType),
            MemoryOperand memory => ConstantMemoryRead.IsNameable(memory, method.AppContext.Binary),
            AddressOfOperand => false,
            _ => true
        };
    }

    /// <summary>
    /// Returns the struct type that every use of value agrees on. It returns null if that type is
    /// not a value type, holds a single value, or has an estimated instance size other than size.
    /// For example, a 12-byte agreed struct fails when size is 16.
    /// </summary>
    internal static TypeAnalysisContext? FindConsumedType(MethodAnalysisContext method, LocalVariable value, int size)
    {
        var type = FindAgreedType(method, value);
        if (type is null
            || !type.IsValueType
            || IsSingleValueType(type)
            || MetadataResolver.EstimateInstanceFieldSize(type, type.AppContext.Binary.PointerSizeBytes) != size)
        {
            return null;
        }

        return type;
    }

    /// <summary>
    /// Every non-defining use must yield an expected type, and all such types must share one
    /// FullName. An unknown expectation or a disagreement returns null, and a value with no uses
    /// also yields null.
    /// </summary>
    private static TypeAnalysisContext? FindAgreedType(MethodAnalysisContext method, LocalVariable value)
    {
        TypeAnalysisContext? agreed = null;
        var carryingReturnBuffers = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(method.ControlFlowGraph.Instructions.ToList());
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (!ReferenceEquals(instruction.Operands[i], value) || IsDefinition(instruction, i))
                {
                    continue;
                }

                var expected = ExpectedTypeOfUse(method, instruction, i, carryingReturnBuffers);
                if (expected is null || (agreed is not null && agreed.FullName != expected.FullName))
                {
                    return null;
                }

                agreed = expected;
            }
        }

        return agreed;
    }

    /// <summary>
    /// For calls, operand 1 is treated as the defined value. For other instructions, operand 0 is a
    /// definition only when the instruction has a Destination.
    /// </summary>
    private static bool IsDefinition(Instruction instruction, int operandIndex)
    {
        if (instruction.OpCode is OpCode.Call or OpCode.IndirectCall)
        {
            return operandIndex == 1;
        }

        return operandIndex == 0 && instruction.Destination is not null;
    }

    private static TypeAnalysisContext? ExpectedTypeOfUse(
        MethodAnalysisContext method,
        Instruction use,
        int index,
        ISet<Instruction> carryingReturnBuffers)
    {
        // A phi or a move takes the type of what it writes to, and a return takes the method's
        // return type. Every other use is left to TryGetExpectedValueType.
        switch (use.OpCode)
        {
            case OpCode.Phi:
                return (use.Operands[0] as LocalVariable)?.Type;
            case OpCode.Move:
                return use.Operands[0] switch
                {
                    LocalVariable local => local.Type,
                    FieldReference reference => reference.Field.FieldType,
                    _ => null
                };
            case OpCode.Return:
                return method.ReturnType;
        }

        return TryGetExpectedValueType(use, index, out var expected, carryingReturnBuffers) ? expected : null;
    }

    /// <summary>
    /// Creates buffers for stack-located value-type receivers and arguments of directly resolved
    /// calls. The result is true if any GetOrCreateBuffer call returned a buffer.
    /// </summary>
    private static bool DiscoverCallBuffers(
        MethodAnalysisContext method,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        Dictionary<(int Offset, string TypeName), StackBuffer> buffers,
        SlotIndex slots)
    {
        var changed = false;
        var carryingReturnBuffers = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(method.ControlFlowGraph.Instructions.ToList());
        foreach (var instruction in method.ControlFlowGraph.Instructions)
        {
            if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext callee)
            {
                continue;
            }

            // Calls carrying a hidden return buffer shift every later operand by one, unless the
            // buffer is marked as trailing.
            var hiddenBuffer = carryingReturnBuffers.Contains(instruction) && !instruction.NativeTrailingReturnBuffer ? 1 : 0;
            var receiverIndex = (instruction.OpCode == OpCode.Call ? 2 : 1) + hiddenBuffer;
            if (!callee.IsStatic)
            {
                var declaringType = callee.DeclaringType;
                if (declaringType is not null
                    && declaringType.IsValueType
                    && instruction.Operands.Count > receiverIndex
                    && TryGetStackLocation(instruction.Operands[receiverIndex], definitions, out var receiverOffset))
                {
                    changed |= GetOrCreateBuffer(method, buffers, slots, receiverOffset, declaringType) is not null;
                }
            }

            // Operand indices work like this. A static Call with no hidden buffer starts arguments
            // at 1+0+1 = 2. An instance Call with a hidden buffer has its receiver at 2+1 = 3 and
            // its first argument at 2+1+1 = 4.
            var firstArgument = (callee.IsStatic ? 1 : 2) + hiddenBuffer;
            if (instruction.OpCode == OpCode.Call)
            {
                firstArgument++;
            }

            for (var i = firstArgument; i < instruction.Operands.Count; i++)
            {
                var parameterIndex = i - firstArgument;
                // Operands beyond the callee's declared parameters are ignored.
                if (parameterIndex >= callee.Parameters.Count)
                {
                    continue;
                }

                var parameterType = callee.Parameters[parameterIndex].ParameterType;
                if (!parameterType.IsValueType || !TryGetStackLocation(instruction.Operands[i], definitions, out var offset))
                {
                    continue;
                }

                changed |= GetOrCreateBuffer(method, buffers, slots, offset, parameterType) is not null;
                // For large values passed through a slot that holds an address, a buffer is also
                // created at the stack offset that address points to.
                if (TryFollowStackArgument(instruction.Operands[i], parameterType, definitions, out _, out var pointed))
                {
                    changed |= GetOrCreateBuffer(method, buffers, slots, pointed, parameterType) is not null;
                }
            }
        }

        return changed;
    }

    private static bool WrittenWhole(
        MethodAnalysisContext method,
        LocalVariable slot,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        TypeAnalysisContext type)
    {
        // A missing width defaults to 0, so a slot whose definition width was never recorded does
        // not count as written whole.
        return definitions.TryGetValue(slot, out var definition)
            && method.FrameAccessWidths.GetValueOrDefault((definition, 0)) >= X64CallingConventionResolver.GetValueTypeSize(type);
    }

    /// <summary>
    /// Follows an argument slot that carries an address to another stack location. Sizes 1, 2, 4
    /// and 8 are rejected, so only other sizes are followed. The slot must be defined by a move
    /// from a local that is not a plain stack slot and that resolves to a stack location. That
    /// location's offset is returned in pointed, and the local in carried.
    /// </summary>
    private static bool TryFollowStackArgument(
        object operand,
        TypeAnalysisContext type,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out LocalVariable? carried,
        out int pointed)
    {
        carried = null;
        pointed = 0;
        if (operand is not LocalVariable local || !IsPlainStackSlotName(local.Register.Name))
        {
            return false;
        }

        var size = X64CallingConventionResolver.GetValueTypeSize(type);
        if (size is 1 or 2 or 4 or 8)
        {
            return false;
        }

        if (!definitions.TryGetValue(local, out var definition)
            || definition is null
            || definition.OpCode != OpCode.Move
            || definition.Operands is not { Count: 2 } operands
            || operands[1] is not LocalVariable source
            || IsPlainStackSlotName(source.Register.Name)
            || !TryGetStackLocation(source, definitions, out pointed))
        {
            return false;
        }

        carried = source;
        return true;
    }
}
