/*
 * Rewrites low-level ISIL patterns into object and delegate constructions. A runtime object-new
 * helper call followed by a constructor call is merged into one call tagged
 * "$object-construction", and a delegate constructor call becomes a NewDelegate.
 * RecoverClonedDelegateConstructors scans a whole graph. It builds a first-writer map of locals,
 * marks any local written twice as ambiguous, and rewrites an allocation plus constructor call
 * only when operand types match, the target's signature fits the delegate's Invoke, and only plain
 * moves lie between the two. The helpers below map generic instances to their definitions, match
 * constructors to allocated types, and resolve virtual targets through vtable slots.
 */
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Looks through field, element, memory and address-of operands recursively. For example, a
    /// memory operand indexed by the local counts even if its base does not.
    /// </summary>
    private static bool References(object operand, LocalVariable local) => operand switch
    {
        LocalVariable candidate => ReferenceEquals(candidate, local),
        FieldReference field => ReferenceEquals(field.Local, local),
        ElementReference element => References(element.Array, local),
        MemoryOperand memory => References(memory.Base, local) || References(memory.Index, local),
        AddressOfOperand address => References(address.Value, local),
        _ => false
    };

    /// <summary>
    /// AllocatedTypes remembers the type found for each allocation, so a later call on the same
    /// instruction can still return it after the type operand can no longer be resolved. The method
    /// returns true even when the type is unknown.
    /// </summary>
    private static bool TryGetAllocation(
        Instruction instruction,
        out LocalVariable? destination,
        out TypeAnalysisContext? type)
    {
        destination = null;
        type = null;
        if (instruction.OpCode != OpCode.Call
            || instruction.Operands.Count < 2
            || instruction.Operands[0] is not string helper
            || !ObjectNewHelpers.Contains(helper)
            || instruction.Operands[1] is not LocalVariable temporary)
        {
            return false;
        }

        var runtimeClassType = instruction.Operands.Count >= 3
            ? GetRuntimeClassType(instruction.Operands[2]) : null;
        if (runtimeClassType != null)
            AllocatedTypes.AddOrUpdate(instruction, runtimeClassType);
        else
            AllocatedTypes.TryGetValue(instruction, out runtimeClassType);

        destination = temporary;
        type = runtimeClassType;
        return true;
    }

    private static TypeAnalysisContext? GetConstructedType(Instruction constructorCall)
    {
        // Only non-abstract, non-interface reference types count as constructed. Any other
        // declaring type gives null.
        if (constructorCall.Operands[0] is not MethodAnalysisContext constructor || constructor.Name != ".ctor")
            return null;
        var declaringType = constructor.DeclaringType;
        return declaringType is { IsAbstract: false, IsInterface: false, IsValueType: false }
            ? declaringType : null;
    }

    private static bool TryRecoverObjectConstruction(
        Instruction constructorCall,
        Instruction allocation,
        LocalVariable destination,
        TypeAnalysisContext allocatedType,
        out bool typedSomethingNew)
    {
        typedSomethingNew = false;
        // Operands 0 and 1 are the constructor and the receiver, so the arguments start at index
        // 2.
        var rawArguments = constructorCall.Operands.Skip(2).ToList();
        var constructor = constructorCall.Operands[0] as MethodAnalysisContext;
        if (constructor != null && constructor.Name != ".ctor")
            return false;

        // A constructor that does not belong to the allocated type is replaced by a unique match
        // on the type. If no unique match exists, an inherited constructor is used instead.
        if (constructor?.Name != ".ctor" || !ConstructorBelongsTo(constructor, allocatedType))
            constructor = FindConstructor(allocatedType, rawArguments)
                ?? (constructor?.Name == ".ctor" && InheritsConstructorFrom(constructor, allocatedType) ? constructor : null);
        else
            constructor = GeneralizeToDefinition(constructor, allocatedType);

        // There must be at least one raw argument per constructor parameter.
        if (constructor == null || rawArguments.Count < constructor.Parameters.Count)
            return false;

        // Raw arguments beyond the parameter count are dropped, such as a trailing method-info
        // operand. For example, a two-parameter constructor with raw [a, b, info] keeps [a, b].
        var constructorArguments = rawArguments.Take(constructor.Parameters.Count).ToList();
        // Reports new type information when the destination's type changes or when an argument
        // local had no type yet.
        typedSomethingNew = !ReferenceEquals(destination.Type, allocatedType)
            || constructorArguments.Any(argument => argument is LocalVariable { Type: null });

        Instruction constructionInstruction;
        // A parameterless construction takes the allocation's place. Otherwise it takes the call's
        // place, after the point where the arguments are produced, and the allocation becomes a
        // Nop.
        if (constructor.Parameters.Count == 0)
        {
            constructionInstruction = allocation;
            RemoveInstruction(constructorCall);
        }
        else
        {
            constructionInstruction = constructorCall;
            RemoveInstruction(allocation);
        }
        constructionInstruction.OpCode = OpCode.Call;
        // ProvenNonNullCapture recognises this operand layout, including the trailing tag, as a
        // construction.
        constructionInstruction.Operands =
        [
            constructor,
            destination,
            .. constructorArguments,
            "$object-construction"
        ];
        destination.Type = allocatedType;
        return true;
    }

    /// <summary>
    /// A constructor with N parameters matches when raw argument N is a hidden method-info operand.
    /// Only a single match is returned. For example, raw [x, 0] matches a one-parameter
    /// constructor, and two matches give null.
    /// </summary>
    private static MethodAnalysisContext? FindConstructor(
        TypeAnalysisContext allocatedType,
        IReadOnlyList<object> rawArguments)
    {
        var constructors = GetDefinition(allocatedType).Methods
            .Where(method => method.Name == ".ctor"
                && method.Parameters.Count < rawArguments.Count
                && IsHiddenMethodInfoOperand(rawArguments[method.Parameters.Count]))
            .ToList();
        return constructors.Count == 1 ? constructors[0] : null;
    }

    /// <summary>
    /// Delegate construction needs the constructor, the destination, an owner and a target among
    /// its operands. The target is the last non-constructor method after the receiver, or failing
    /// that a vtable lookup.
    /// </summary>
    private static bool TryRecoverDelegateConstruction(
        Instruction instruction,
        LocalVariable destination,
        TypeAnalysisContext delegateType,
        float metadataVersion,
        bool is32Bit,
        Func<TypeAnalysisContext, int, MethodAnalysisContext>? resolveVTableMethod)
    {
        if (instruction.Operands.Count < 4)
            return false;

        var target = instruction.Operands.Skip(2).OfType<MethodAnalysisContext>()
                .LastOrDefault(candidate => candidate.Name != ".ctor")
            ?? ResolveVirtualTarget(instruction, metadataVersion, is32Bit, resolveVTableMethod);
        if (target == null)
            return false;

        List<object?> operands =
        [
            destination,
            delegateType,
            instruction.Operands[2],
            target
        ];
        // The virtual-target tag is carried over so later stages can still see that the target
        // came from a vtable.
        if (instruction.Operands.Contains("$virtual-delegate-target"))
            operands.Add("$virtual-delegate-target");
        // The rewritten operands are destination, delegate type, the owner taken from operand 2,
        // and the target.
        instruction.OpCode = OpCode.NewDelegate;
        instruction.Operands = operands;
        destination.Type = delegateType;
        return true;
    }

    /// <summary>
    /// The first operand that loads through a local typed as a runtime class, with no index, whose
    /// addend maps to a non-negative vtable slot, and that the resolver can resolve gives the
    /// target.
    /// </summary>
    private static MethodAnalysisContext? ResolveVirtualTarget(
        Instruction instruction,
        float metadataVersion,
        bool is32Bit,
        Func<TypeAnalysisContext, int, MethodAnalysisContext>? resolveVTableMethod)
    {
        if (resolveVTableMethod == null)
            return null;

        foreach (var operand in instruction.Operands.Skip(2))
        {
            if (operand is not MemoryOperand
                {
                    Base: LocalVariable { Type: RuntimeClassTypeAnalysisContext { RepresentedType: { } vTableType } },
                    Index: null
                } memory)
            {
                continue;
            }

            var slot = VirtualDispatchRecovery.GetVTableSlot(memory.Addend, metadataVersion, is32Bit);
            if (slot < 0)
                continue;
            if (resolveVTableMethod(vTableType, slot) is { } target)
                return target;
        }

        return null;
    }

    /// <summary>
    /// Compares generic definitions, so constructors of different instantiations of one generic
    /// type still belong to each other.
    /// </summary>
    private static bool ConstructorBelongsTo(
        MethodAnalysisContext constructor,
        TypeAnalysisContext allocatedType)
    {
        if (constructor.DeclaringType == null)
            return false;
        var allocatedDefinition = GetDefinition(allocatedType);
        return ReferenceEquals(GetDefinition(constructor.DeclaringType), allocatedDefinition);
    }

    private static bool InheritsConstructorFrom(
        MethodAnalysisContext constructor,
        TypeAnalysisContext allocatedType)
        => constructor.DeclaringType != null
            && GetDefinition(allocatedType).IsAssignableTo(constructor.DeclaringType);

    /// <summary>
    /// A concrete generic constructor is reduced to its base definition only when that definition
    /// is declared on the allocated type's definition and has the same parameter count.
    /// </summary>
    private static MethodAnalysisContext GeneralizeToDefinition(
        MethodAnalysisContext constructor,
        TypeAnalysisContext allocatedType)
    {
        if (constructor.DeclaringType is not GenericInstanceTypeAnalysisContext
            || allocatedType is not GenericInstanceTypeAnalysisContext
            || constructor is not ConcreteGenericMethodAnalysisContext concrete)
        {
            return constructor;
        }

        var definition = concrete.BaseMethodContext;
        return ReferenceEquals(definition.DeclaringType, GetDefinition(allocatedType))
            && definition.Parameters.Count == constructor.Parameters.Count
            ? definition
            : constructor;
    }

    private static TypeAnalysisContext GetDefinition(TypeAnalysisContext type)
        => type is GenericInstanceTypeAnalysisContext generic
            ? generic.GenericType
            : type;

    /// <summary>
    /// A numeric operand counts only when it is zero of its own type. For example, 0UL matches and
    /// 8 does not.
    /// </summary>
    private static bool IsHiddenMethodInfoOperand(object operand)
    {
        if (operand is MethodAnalysisContext)
            return true;
        if (operand is LocalVariable { IsMethodInfo: true })
            return true;
        return operand.IsNumeric() && Equals(operand, Convert.ChangeType(0, operand.GetType()));
    }

    /// <summary>
    /// A runtime class operand, or a local typed as one, stands for the type it represents. A plain
    /// type stands for itself.
    /// </summary>
    private static TypeAnalysisContext? GetRuntimeClassType(object operand) => operand switch
    {
        RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
        LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass } => runtimeClass.RepresentedType,
        TypeAnalysisContext type => type,
        _ => null,
    };

    /// <summary>
    /// Walks the base-type chain, comparing definitions, until it reaches System.Delegate or
    /// System.MulticastDelegate.
    /// </summary>
    internal static bool IsDelegateType(TypeAnalysisContext type)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            var definition = GetDefinition(current);
            if (definition.Namespace == "System" && definition.Name is "Delegate" or "MulticastDelegate")
                return true;
        }

        return false;
    }

    /// <summary>
    /// The instruction object stays in its block as an operand-less Nop instead of being taken out
    /// of the list.
    /// </summary>
    private static void RemoveInstruction(Instruction instruction)
    {
        instruction.OpCode = OpCode.Nop;
        instruction.Operands = [];
    }

    /// <summary>
    /// Turns an allocation of a delegate type plus a five- or six-operand constructor call into one
    /// NewDelegate. It returns true only if some allocated local's type actually changed.
    /// </summary>
    internal static bool RecoverClonedDelegateConstructors(
        ISILControlFlowGraph graph,
        Func<Instruction, bool> certified,
        Func<MethodAnalysisContext, bool>? accessibleTarget = null)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            // Calls write operand 1, and most other opcodes write operand 0. Nop, CallVoid, Return
            // and both jumps write nothing.
            var owner = instruction.OpCode is OpCode.Call or OpCode.IndirectCall
                ? instruction.Operands.ElementAtOrDefault(1)
                : instruction.OpCode is OpCode.Nop or OpCode.CallVoid or OpCode.Return or OpCode.Jump or OpCode.ConditionalJump
                    ? null : instruction.Operands.FirstOrDefault();
            if (owner is not LocalVariable local)
                continue;
            // A local written more than once keeps its first definition but is marked ambiguous,
            // and ambiguous locals are never resolved or rewritten.
            if (definitions.ContainsKey(local))
                ambiguous.Add(local);
            else
                definitions.Add(local, instruction);
        }

        // Nothing is attempted unless some call in the graph carries underivable-capability
        // evidence.
        if (!graph.Instructions.Any(i => i.OpCode == OpCode.Call
            && i.Operands.Any(o => MethodCapabilityRecovery.IsEvidenceOperand(o, MethodCapabilityEvidence.Underivable))))
        {
            return false;
        }

        var recovered = false;
        // Iterates a snapshot of the graph's instruction sequence, since matched instructions are
        // rewritten in place during the loop.
        foreach (var call in graph.Instructions.ToArray())
        {
            if (call.OpCode != OpCode.Call || call.NumericConversion != null
                || call.Operands.Count is < 5 or > 6)
            {
                continue;
            }

            if (call.Operands[1] is not LocalVariable captured
                || ResolveOperand(call.Operands[2], definitions, ambiguous) is not LocalVariable allocatedLocal)
            {
                continue;
            }
            // The allocated local must have one definition: a helper call with exactly helper,
            // that same local and a type operand.
            if (ambiguous.Contains(allocatedLocal)
                || !definitions.TryGetValue(allocatedLocal, out var allocation)
                || allocation.OpCode != OpCode.Call || allocation.NumericConversion != null
                || allocation.Operands is not [string { } helper, LocalVariable allocatedFrom, var typeOperand]
                || !IsObjectNewHelper(helper) || !ReferenceEquals(allocatedLocal, allocatedFrom))
            {
                continue;
            }
            // The allocated type must be a concrete reference type that derives from
            // System.Delegate.
            if (ResolveOperand(typeOperand, definitions, ambiguous) is not TypeAnalysisContext closureType
                || closureType.IsValueType || closureType.IsAbstract || closureType.IsInterface
                || !IsDelegateType(closureType))
            {
                continue;
            }

            // The target must be a non-virtual, non-generic, non-constructor method matching the
            // delegate's signature. The captured local may appear in no other instruction.
            if (ResolveOperand(call.Operands[4], definitions, ambiguous) is not MethodAnalysisContext target
                || target.Name is ".ctor" or ".cctor"
                || target.IsVirtual || target.GenericParameters.Count != 0
                || !CompatibleDelegateTarget(closureType, ResolveOperand(call.Operands[3], definitions, ambiguous), target)
                || call.Operands.Skip(2).Any(o => o is LocalVariable l && ReferenceEquals(l, captured))
                || graph.Instructions.Any(i => i.Operands.Any(o => !ReferenceEquals(i, call) && o is LocalVariable l && ReferenceEquals(l, captured))))
            {
                continue;
            }
            var owner = ResolveOperand(call.Operands[3], definitions, ambiguous);

            // An owner loaded from a field, from memory or from a static field is skipped unless
            // an accessibility callback is given and accepts the target.
            if (owner is LocalVariable ownerLocal
                && definitions.TryGetValue(ownerLocal, out var ownerDefinition)
                && ownerDefinition.OpCode == OpCode.Move
                && ownerDefinition.Operands is [_, var ownerSource]
                && ownerSource is FieldReference or MemoryOperand or FieldAnalysisContext { IsStatic: true }
                && (accessibleTarget is null || !accessibleTarget(target)))
            {
                continue;
            }

            var block = graph.Blocks.FirstOrDefault(b => b.Instructions.Contains(allocation));
            // The caller's certification is checked last, after every structural test has passed.
            if (block == null || !PureDelegateCorridor(graph, block, allocation, call, definitions, ambiguous, owner)
                || !certified(call))
            {
                continue;
            }

            // Only a real type change counts as recovery. The call then becomes a Nop and the
            // allocation carries the whole construction.
            recovered |= !ReferenceEquals(allocatedLocal.Type, closureType);
            allocatedLocal.Type = closureType;
            allocation.OpCode = OpCode.NewDelegate;
            allocation.Operands = [allocatedLocal, closureType, owner, target];
            RemoveInstruction(call);
        }
        return recovered;
    }

    /// <summary>
    /// A static target needs an integer zero owner. An instance target needs a reference-typed
    /// local assignable to the target's declaring type. The instance Invoke must then match the
    /// target's return and parameter types, after the delegate's generic arguments are substituted.
    /// </summary>
    private static bool CompatibleDelegateTarget(TypeAnalysisContext type, object owner, MethodAnalysisContext target)
    {
        if (target.IsStatic) { if (owner is not (int or uint or long or ulong) || !Equals(owner, Convert.ChangeType(0, owner.GetType()))) return false; }
        else if (owner is not LocalVariable { Type: { IsValueType: false } ownerType } || target.DeclaringType is null || !ownerType.IsAssignableTo(target.DeclaringType)) return false;
        var invoke = GetDefinition(type).Methods.SingleOrDefault(method => method.Name == "Invoke" && !method.IsStatic);
        var arguments = type is GenericInstanceTypeAnalysisContext generic ? generic.GenericArguments.ToArray() : [];
        return invoke != null && invoke.Parameters.Count == target.Parameters.Count
            && ValueTypeStackBufferRecovery.SameSnapshotType(SubstituteGenericArguments(invoke.ReturnType, arguments), target.ReturnType)
            && !invoke.Parameters.Where((parameter, index) => !ValueTypeStackBufferRecovery.SameSnapshotType(SubstituteGenericArguments(parameter.ParameterType, arguments), target.Parameters[index].ParameterType)).Any();
    }

    /// <summary>
    /// Both checks return false when the owner is ambiguous, is defined at or after the allocation,
    /// or is defined in a block that neither is nor dominates the allocation's block.
    /// </summary>
    private static bool PureDelegateCorridor(ISILControlFlowGraph graph, Block block, Instruction allocation, Instruction call, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<LocalVariable> ambiguous, object owner)
    {
        if (owner is LocalVariable ownerLocal && (ambiguous.Contains(ownerLocal) || definitions.TryGetValue(ownerLocal, out var ownerDefinition) && ownerDefinition.Index >= allocation.Index)) return false;
        if (owner is LocalVariable ownerLocal2 && definitions.TryGetValue(ownerLocal2, out var ownerDefinition2) && graph.FindBlockByInstruction(ownerDefinition2) is var ownerBlock && (ownerBlock == null || (!ReferenceEquals(ownerBlock, block) && !DominatorInfo.ForDominanceQueries(graph).Dominates(ownerBlock, block)))) return false;
        // The walk then runs forward from just after the allocation until it reaches the call.
        var visited = new HashSet<Block>();
        var index = block.Instructions.IndexOf(allocation) + 1;
        while (visited.Add(block))
        {
            for (; index < block.Instructions.Count; index++)
            {
                var current = block.Instructions[index];
                if (ReferenceEquals(current, call)) return true;
                // Between the allocation and the call, only Nops, jumps and plain moves may
                // appear. Each move must write an unambiguous local from a local, type, method or
                // number.
                if (current.OpCode is not (OpCode.Nop or OpCode.Jump) && (current.OpCode != OpCode.Move || current.NumericConversion != null || current.Operands is not [LocalVariable destination, var source]
                    || ambiguous.Contains(destination)
                    || source is not LocalVariable && source is not TypeAnalysisContext && source is not MethodAnalysisContext
                    && !source.IsNumeric()))
                    return false;
            }
            // The walk leaves a block only through a single successor that has no other
            // predecessor, so no other path can enter between the allocation and the call.
            if (block.Successors.Count != 1 || block.Successors[0].Predecessors.Count != 1) return false;
            block = block.Successors[0]; index = 0;
        }
        return false;
    }
}
