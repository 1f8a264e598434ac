using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueTypeStackBufferRecovery
{
    private static StackBuffer? CreateBlockBuffer(MethodAnalysisContext method, Dictionary<(int Offset, string TypeName), StackBuffer> buffers, SlotIndex? slots, int offset, TypeAnalysisContext type)
    {
        if (type.IsValueType)
            return GetOrCreateBuffer(method, buffers, slots, offset, type);

        if (type is not GenericParameterTypeAnalysisContext)
            return null;

        var name = offset < 0 ? $"stack_-{-offset:X}_{SanitizeName(type.Name)}" : $"stack_{offset:X}_{SanitizeName(type.Name)}";
        var local = method.Locals.Find(existing => existing.Register.Name == name) ?? AddLocal(method, name, type);

        var buffer = new StackBuffer(offset, type, local);
        buffers.Add((offset, type.FullName!), buffer);

        return buffer;
    }

    /// <summary>
    /// A small struct held in a single register has its last member read by shifting the register right.  Against
    /// metadata, a member at the shifted byte offset that no other member follows identifies that read, and the
    /// shift becomes a read of the member.
    /// </summary>
    internal static bool ResolveShiftedStructMembers(ISILControlFlowGraph graph)
    {
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.ShiftRight || instruction.Operands.Count != 3)
                continue;

            if (instruction.Operands[1] is not LocalVariable source || source.Type is not { } held)
                continue;

            if (!TryGetIntegralConstant(instruction.Operands[2], out var shiftBits) || shiftBits <= 0 || shiftBits % 8 != 0)
                continue;

            if (!held.IsValueType || held.IsEnumType || IsPrimitive(held))
                continue;

            var heldSize = X64CallingConventionResolver.GetValueTypeSize(held);

            //  Restricted to sizes that fit one register.
            var byteShift = (int)(shiftBits / 8);

            if (heldSize is not (>0 and <=8) || byteShift >= heldSize)
                continue;

            var member = MetadataResolver.FindFieldAtOffset(held, byteShift, instanceOnly: false);

            if (member == null || !IsLastMemberOfValue(held, member, byteShift, heldSize))
                continue;

            //  The result is the member rather than the struct, so a destination that is untyped or typed as the
            //  struct takes the member's type.
            if (instruction.Operands[0] is LocalVariable destination && (destination.Type == null || destination.Type.FullName == held.FullName))
                destination.Type = member.FieldType;

            instruction.OpCode = OpCode.Move;
            instruction.Operands = [instruction.Operands[0], new FieldReference(member, source, byteShift)
            {
                ResolvedAgainst = held
            }];

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A struct constructed in place on a stack slot overwrites whatever the slot held.  A store into that slot
    /// shortly before the construction, of a value nothing in the method defines and with no read of the slot in
    /// between, is therefore dead and is removed, so it is not taken for the struct's value.
    /// </summary>
    private static bool DropStoresOverwrittenByConstruction(ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var changed = false;

        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];

                if (!instruction.IsCall)
                    continue;

                if (instruction.Operands[0] is not MethodAnalysisContext method || method.Name != ".ctor" || method.IsStatic)
                    continue;

                var declaring = method.DeclaringType;

                if (declaring is not { IsValueType: true })
                    continue;

                var firstArgument = instruction.OpCode == OpCode.Call ? 2 : 1;

                if (instruction.Operands.Count <= firstArgument || instruction.Operands[firstArgument] is not AddressOfOperand { Value: LocalVariable slot })
                    continue;

                //  Only a slot typed as the struct being constructed.
                if (slot.Type?.FullName != declaring.FullName)
                    continue;

                //  Only a real stack slot, judged by its name.
                if (!IsPlainStackSlotName(slot.Register.Name))
                    continue;

                for (var back = index - 1; back >= 0; back--)
                {
                    var source = block.Instructions[back];

                    if (source.OpCode == OpCode.Move && source.Operands.Count == 2 && source.Operands[0] == slot)
                    {
                        //  Only a value that nothing in the method defines.  Any other store stays.
                        if (source.Operands[1] is not LocalVariable reloaded || definitions.ContainsKey(reloaded))
                            break;

                        source.OpCode = OpCode.Nop;
                        source.Operands = [];

                        changed = true;

                        break;
                    }

                    if (ReadsLocal(source, slot))
                        break;
                }
            }
        }

        return changed;
    }

    private static bool ReadsLocal(Instruction instruction, LocalVariable local)
    {
        for (var index = 0; index < instruction.Operands.Count; index++)
        {
            if (index == 0 && instruction.Destination != null)
                continue;

            foreach (var read in ReadLocals(instruction.Operands[index]))
            {
                if (read == local)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the member fits inside the value and no other member starts after it - so it is the value's last member.
    /// </summary>
    private static bool IsLastMemberOfValue(TypeAnalysisContext type, FieldAnalysisContext field, int offset, int size)
    {
        var width = X64CallingConventionResolver.GetValueTypeSize(field.FieldType);

        if (width <= 0 || offset + width > size)
            return false;

        for (var covered = offset + width; covered < size; covered++)
        {
            if (MetadataResolver.FindFieldAtOffset(type, covered, instanceOnly: false) != null)
                return false;
        }

        return true;
    }

    /// <summary>Whether the held type is an enum whose underlying type is the declared one.</summary>
    private static bool IsUnderlyingViewOf(TypeAnalysisContext held, TypeAnalysisContext declared)
    {
        return held.IsEnumType && X64CallingConventionResolver.TryGetEnumUnderlyingType(held)?.FullName == declared.FullName;
    }

    /// <summary>
    /// Arithmetic and comparisons over a struct-typed operand really work on the struct's leading scalar member, the
    /// compiler having held a native value in the struct's storage.  Such operands are replaced by that member; a value
    /// type's <c>this</c>, which holds the struct's address and not its value, is not.  On
    /// 64-bit x86 PE binaries with the aggregate value model, the result is then typed from the native instruction.
    /// </summary>
    private static bool ResolveStructOperandsOfArithmetic(MethodAnalysisContext method, ISILControlFlowGraph graph)
    {
        var changed = LocalVariables.RewriteOutReferenceZeroComparisons(graph);

        //  Native instructions by address, kept only where an address maps to exactly one.
        Dictionary<ulong, Iced.Intel.Instruction>? singleInstructions = method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) && method.Definition != null && method.AppContext.InstructionSet is Cpp2IL.Core.InstructionSets.X86InstructionSet
                                           && method.AppContext.Binary is LibCpp2IL.PE.PE { is32Bit: false }
            ? X86Utils.Iterate(method).GroupBy(row => row.IP).Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single())
            : null;

        foreach (var current in graph.Instructions)
        {
            if (current.OpCode is not (OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.ShiftLeft or OpCode.ShiftRight
                or OpCode.CheckEquals or OpCode.CheckNotEqual or OpCode.CheckLess or OpCode.CheckLessOrEqual or OpCode.CheckGreater or OpCode.CheckGreaterOrEqual))
                continue;

            //  The first operand is left as it is.
            for (var index = 1; index < current.Operands.Count; index++)
            {
                object? replacement;

                switch (current.Operands[index])
                {
                    case LocalVariable { Type: { } type, IsThis: false } local:
                        replacement = FindLeadingScalarField(type, local, null);
                        break;
                    case FieldReference existing:
                        replacement = FindLeadingScalarField(existing.Field.FieldType, existing.Local, existing);
                        break;
                    default:
                        replacement = null;
                        break;
                }

                if (replacement is FieldReference view)
                {
                    current.Operands[index] = view;
                    changed = true;
                }
            }

            if (singleInstructions != null && singleInstructions.TryGetValue(current.Address, out var behind))
            {
                var staged = current.Operands[1] as FieldReference;
                var parameter = staged?.Local is { ParameterIndex: >= 0 } parameterLocal && parameterLocal.ParameterIndex < method.Parameters.Count ? method.Parameters[parameterLocal.ParameterIndex] : null;
                var declared = parameter is { Definition: not null, OverrideParameterType: null, OverrideAttributes: null } ? parameter.ParameterType : null;

                changed |= AggregateValueModel.TypeScalarResult(graph, current, behind, declared);
            }
        }

        return changed;
    }

    /// <summary>
    /// The leading scalar member of a struct, descended through any members that are themselves structs at offset zero.
    /// A struct with no member at offset zero yields nothing.
    /// </summary>
    private static FieldReference? FindLeadingScalarField(TypeAnalysisContext type, LocalVariable local, FieldReference? parent)
    {
        if (!type.IsValueType || type.IsEnumType || IsPrimitive(type))
            return null;

        var field = MetadataResolver.FindFieldAtOffset(type, 0L, instanceOnly: false);

        if (field == null)
            return null;

        var reference = new FieldReference(field, local, 0, parent);

        return FindLeadingScalarField(field.FieldType, local, reference) ?? reference;
    }

    private static bool IsPrimitive(TypeAnalysisContext type)
    {
        return type.Type is
            Il2CppTypeEnum.IL2CPP_TYPE_VOID or
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or
            Il2CppTypeEnum.IL2CPP_TYPE_I1 or
            Il2CppTypeEnum.IL2CPP_TYPE_U1 or
            Il2CppTypeEnum.IL2CPP_TYPE_I2 or
            Il2CppTypeEnum.IL2CPP_TYPE_U2 or
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or
            Il2CppTypeEnum.IL2CPP_TYPE_U4 or
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or
            Il2CppTypeEnum.IL2CPP_TYPE_PTR or
            Il2CppTypeEnum.IL2CPP_TYPE_I or
            Il2CppTypeEnum.IL2CPP_TYPE_U or
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or
            Il2CppTypeEnum.IL2CPP_TYPE_U8 or
            Il2CppTypeEnum.IL2CPP_TYPE_R4 or
            Il2CppTypeEnum.IL2CPP_TYPE_R8;
    }

    private static bool HasFrameAddressOrigin(object? value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> seen)
    {
        if (value is AddressOfOperand { Value: LocalVariable local } && TryGetStackOffset(local, out _))
            return true;

        if (value is not LocalVariable addressLocal || TryGetStackOffset(addressLocal, out _) || !seen.Add(addressLocal) || !definitions.TryGetValue(addressLocal, out var definition))
            return false;

        if (definition.NumericConversion != null || definition.WidthExtension.HasValue)
            return false;

        return definition.OpCode is OpCode.Move or OpCode.Add or OpCode.Subtract &&
               definition.Operands.Count >= 2 &&
               HasFrameAddressOrigin(definition.Operands[1], definitions, seen);
    }

    private static bool TryResolveWholeBufferReference(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Dictionary<(int Offset, string TypeName), StackBuffer> buffers, out LocalVariable? local)
    {
        if ((operand is not MemoryOperand memory) || !HasFrameAddressOrigin(memory.Base, definitions, []) || !TryGetStackLocation(memory, definitions, out var offset))
        {
            local = null;
            return false;
        }

        foreach (var buffer in buffers.Values)
        {
            if (offset == buffer.Offset)
            {
                var bufferSize = X64CallingConventionResolver.GetValueTypeSize(buffer.Type);

                if (bufferSize > 0 && memory.ValueSize == bufferSize)
                {
                    local = buffer.Local;
                    return true;
                }
            }
        }

        local = null;
        return false;
    }

    private static bool ClaimTiledRegions(MethodAnalysisContext method, IReadOnlyList<TiledSlotRegion> regions, Dictionary<(int Offset, string TypeName), StackBuffer> buffers, SlotIndex? slots, IReadOnlyDictionary<LocalVariable, Instruction> definitions, ICollection<Instruction>? claimedFrameStores)
    {
        var changed = false;
        var producerScan = UnproducedCopyElimination.SurveyProducers(method.ControlFlowGraph);
        var producers = producerScan.Producers;
        var addressed = producerScan.Addressed;

        foreach (var region in regions)
        {
            //  Only a move into a local names the type the tiles reassemble to.
            if (region.Read is not { OpCode: OpCode.Move, Operands.Count: 2 } || region.Read.Destination is not LocalVariable read)
            {
                NoteTiled(method, null, region.Size, "read-shape");
                continue;
            }

            var type = FindConsumedType(method, read, region.Size);

            if (type == null)
            {
                NoteTiled(method, FindAgreedType(method, read), region.Size, "no-type");
                continue;
            }

            var placements = new List<(Instruction Store, FieldAnalysisContext Field, int Offset)>();

            foreach (var (store, offset) in region.Stores)
            {
                //  Each tile must be a plain move of a written value into a member at its offset, with the member's width.
                if (store.OpCode != OpCode.Move || store.Operands.Count != 2 || CopiesAnUnwrittenSlot(store.Operands[1], definitions, producers, addressed))
                    break;

                var candidate = MetadataResolver.FindFieldAtOffset(type, offset, instanceOnly: false);

                if (candidate == null)
                    break;

                var layoutSize = X64CallingConventionResolver.GetValueTypeSize(candidate.FieldType);
                var nativeWidth = method.FrameAccessWidths.GetValueOrDefault((store, 0));

                if (layoutSize != nativeWidth)
                    break;

                placements.Add((store, candidate, offset));
            }

            StackBuffer? buffer;

            if (placements.Count != region.Stores.Count || (buffer = GetOrCreateBuffer(method, buffers, slots, region.Offset, type)) == null)
            {
                NoteTiled(method, type, region.Size, placements.Count != region.Stores.Count ? "tile-not-placed" : "no-buffer");
                continue;
            }

            NoteTiled(method, type, region.Size, "claimed");

            foreach (var (store, candidate, offset) in placements)
            {
                store.Operands[0] = new FieldReference(candidate, buffer.Local, offset)
                {
                    ResolvedAgainst = type,
                    NativeWidth = method.FrameAccessWidths.GetValueOrDefault((store, 0))
                };

                claimedFrameStores?.Add(store);
            }

            region.Read.Operands[1] = buffer.Local;
            read.Type = type;

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Whether a value, followed back through plain moves, comes from a stack slot that nothing defines or produces.
    /// </summary>
    internal static bool CopiesAnUnwrittenSlot(object? source, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Dictionary<Register, int> producers, HashSet<Register> addressed)
    {
        var seen = new HashSet<LocalVariable>();

        for (var depth = 0; depth < 16; depth++)
        {
            if (source is not LocalVariable value || !seen.Add(value))
                return false;

            if (!definitions.TryGetValue(value, out var definition))
            {
                //  An undefined value counts only when it is a stack slot that nothing produces.
                return value.Register.Name.StartsWith("stack_", StringComparison.Ordinal) && !UnproducedCopyElimination.IsProduced(value, producers, addressed);
            }

            //  Only a value-for-value move is followed further.
            if (definition is not { OpCode: OpCode.Move, Operands.Count: 2 })
                return false;

            source = definition.Operands[1];
        }

        return false;
    }

    private static void NoteTiled(MethodAnalysisContext method, TypeAnalysisContext? type, int size, string outcome)
    {
        if (!LayoutProbe.Enabled)
            return;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var metadataSize = type == null ? -1 : X64CallingConventionResolver.GetValueTypeSize(type, pointerSize);
        var estimatedManaged = type == null ? -1 : MetadataResolver.EstimateInstanceFieldSize(type, pointerSize);

        LayoutProbe.RecordNote("tiledclaim", outcome,
            type?.FullName ?? "-",
            size.ToString(),
            metadataSize.ToString(),
            estimatedManaged.ToString(),
            type == null ? "-" : type.IsValueType ? "struct" : "ref",
            type != null && estimatedManaged == size && metadataSize != size ? "managed-only" : "-",
            method.DeclaringType?.Name ?? "-",
            method.Name ?? "-");
    }

    /// <summary>
    /// Claims the stack regions written by composed fills, starting from an empty buffer map and the method's
    /// uniquely defined locals.
    /// </summary>
    internal static bool ClaimMemoryFills(MethodAnalysisContext method, IReadOnlyList<ComposedFill> fills, ICollection<Instruction>? claimed)
    {
        return ClaimComposedFills(method, fills, new Dictionary<(int, string), StackBuffer>(), BuildUniqueDefinitionMap(method.ControlFlowGraph.Instructions), claimed);
    }
}
