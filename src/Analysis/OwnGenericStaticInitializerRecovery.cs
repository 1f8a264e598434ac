/*
 * Finds pointer-sized stores in a generic type's static constructor that write a newly built
 * object or array into that type's own static-field storage, and retypes the store target as the
 * matching concrete static field. Run follows each store back through single-definition locals:
 * the static-fields pointer, then the owner type load, then the allocation call. The slot is
 * resolved from a layout with object arguments when every static field is a reference type. If no
 * such layout can be built, the RegisteredField result is used instead, and
 * FieldFromRegisteredOwners resolves a slot only when every registered instantiation agrees on it.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cpp2IL.Core.Analysis;

internal static partial class OwnGenericStaticInitializerRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only a parameterless static .cctor of a type with at least one generic parameter
        // qualifies; anything else returns false untouched.
        if (!method.IsStatic || method.Name != ".cctor" || method.Parameters.Count != 0 || method.DeclaringType?.GenericParameters.Count is null or 0)
            return false;

        var graph = method.ControlFlowGraph!;
        // Locals written more than once are dropped, so every lookup below leads back to exactly
        // one defining instruction.
        var definitions = graph.Instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // A definition counts as earlier if its block dominates the use's block and, within a
        // shared block, its index is lower.
        bool Before(Instruction definition, Instruction use)
        {
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(use);
            return definitionBlock is not null && useBlock is not null && dominators.Dominates(definitionBlock, useBlock) && (!ReferenceEquals(definitionBlock, useBlock) || definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(use));
        }
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        var replaced = false;
        foreach (var instruction in graph.Instructions)
        {
            // The chain must be [store] = allocation, where store was loaded from [ownerBase +
            // StaticFieldsPtr offset] and ownerBase holds the declaring type instantiated with its
            // own parameters. Each link must be an unconverted two-operand move defined before its
            // use.
            if (instruction.OpCode != OpCode.Move || instruction.NumericConversion is not null || instruction.Operands is not { Count: 2 } || instruction.Operands[0] is not MemoryOperand destination || destination.Base is not LocalVariable destinationBase || destination.Index is not null || destination.Scale != 0 || instruction.Operands[1] is not LocalVariable allocationBase || destination.ValueSize != pointerSize || !definitions.TryGetValue(destinationBase, out var source) || !Before(source, instruction) || source.OpCode != OpCode.Move || source.CarriesASpellableConversion || source.Operands is not { Count: 2 } || source.Operands[1] is not MemoryOperand registrationOwnerAddress || registrationOwnerAddress.Base is not LocalVariable registrationOwnerBase || registrationOwnerAddress.Index is not null || registrationOwnerAddress.Scale != 0 || registrationOwnerAddress.ValueSize != pointerSize || registrationOwnerAddress.Addend is < 0 or > uint.MaxValue || !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)registrationOwnerAddress.Addend, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit) || !definitions.TryGetValue(registrationOwnerBase, out var ownerLoad) || !Before(ownerLoad, source) || ownerLoad.OpCode != OpCode.Move || ownerLoad.CarriesASpellableConversion || ownerLoad.Operands is not { Count: 2 } || ownerLoad.Operands[1] is not GenericInstanceTypeAnalysisContext owner || !ReferenceEquals(owner.GenericType, method.DeclaringType) || !owner.GenericArguments.SequenceEqual(method.DeclaringType!.GenericParameters) || !definitions.TryGetValue(allocationBase, out var allocation) || !Before(allocation, instruction))
                continue;

            if (AllocationType(allocation) is not { } allocatedType)
                continue;

            // A null layout means some static field is not a plain reference, so offsets cannot be
            // trusted without the RegisteredField result.
            if (ReferenceFields(owner) is not { } layout)
            {
                if (RegisteredField(method, owner, destination.Addend, pointerSize, allocatedType) is { } own)
                {
                    instruction.Operands![0] = own;
                    replaced = true;
                }
                continue;
            }

            foreach (var placement in layout)
            {
                if (placement.Offset != destination.Addend)
                    continue;
                // The definition field is made concrete on the owner's own arguments before its
                // type is compared with what was allocated.
                var concrete = placement.DefinitionField.MakeConcreteGenericField(owner.GenericArguments);
                if (!SameType(concrete.FieldType, allocatedType))
                    continue;
                instruction.Operands![0] = concrete;
                replaced = true;
                // The first placement whose offset and type both match wins.
                break;
            }
        }
        return replaced;
    }

    internal static FieldAnalysisContext? FieldFromRegisteredOwners(GenericInstanceTypeAnalysisContext owner, IReadOnlyList<GenericInstanceTypeAnalysisContext> registrations, long offset, int width, TypeAnalysisContext allocated)
    {
        // Bails out for value types, pointers, byrefs, or any overridden attribute, base type or
        // field on the generic definition, since a shared slot is only inferred for an untouched
        // reference-typed field.
        if (registrations.Count == 0 || allocated.IsValueType || allocated is PointerTypeAnalysisContext or ByRefTypeAnalysisContext || owner.GenericType.OverrideAttributes is not null || owner.GenericType.OverrideBaseType is not null || owner.GenericType.Fields.Any(f => f.OverrideFieldType is not null || f.OverrideOffset is not null || f.OverrideAttributes is not null))
            return null;

        FieldAnalysisContext? source = null;
        foreach (var registration in registrations)
        {
            // Each registration must instantiate the same definition with the same arity, using
            // only scalar primitive value arguments, and must yield a static layout; one failure
            // rejects all.
            if (!ReferenceEquals(registration.GenericType, owner.GenericType) || registration.GenericArguments.Count != owner.GenericArguments.Count || registration.GenericArguments.Any(t => !t.IsValueType || !MetadataResolver.IsScalarPrimitive(t)) || GenericFieldLayout.StaticLayoutOf(registration) is not { } layout)
                return null;
            // Exactly one placement must sit at this offset with this width. For offset 8, width
            // 8, a registration with zero or two such placements returns null.
            var matches = layout.Where(p => p.Offset == offset && p.Size == width).ToArray();
            if (matches.Length != 1)
                return null;
            var field = matches[0].DefinitionField;
            // Every registration must map the offset to the same definition field, whose type
            // instantiated on the owner's arguments matches the allocation.
            if (!SameType(GenericInstantiation.Instantiate(field.FieldType, owner.GenericArguments, Array.Empty<TypeAnalysisContext>()), allocated) || (source is not null && !ReferenceEquals(source, field)))
                return null;
            source = field;
        }
        return source?.MakeConcreteGenericField(owner.GenericArguments);
    }

    private static TypeAnalysisContext? AllocationType(Instruction allocation)
    {
        // Two call shapes are recognised: a four-operand SzArrayNew whose third operand is the
        // array type, and a three-operand parameterless instance constructor call marked
        // "$object-construction".
        if (allocation.OpCode != OpCode.Call)
            return null;
        if (allocation.Operands is { Count: 4 } operands1 && operands1[0] is "SzArrayNew" && operands1[2] is SzArrayTypeAnalysisContext array1)
            return array1;
        // The constructed local's type must be the constructor's declaring type itself or a
        // generic instance of it.
        if (allocation.Operands is not { Count: 3 } operands || operands[0] is not MethodAnalysisContext constructor || constructor.Name != ".ctor" || constructor.IsStatic || constructor.Parameters.Count != 0 || operands[1] is not LocalVariable value || value.Type is not { } allocatedType || operands[2] is not "$object-construction" || (!ReferenceEquals(constructor.DeclaringType, allocatedType) && !(allocatedType is GenericInstanceTypeAnalysisContext gi && ReferenceEquals(constructor.DeclaringType, gi.GenericType))))
            return null;

        return allocatedType;
    }

    /// <summary>
    /// Matches identical contexts, arrays with the same element context, or generic instances with
    /// the same definition and argument sequence.
    /// </summary>
    private static bool SameType(TypeAnalysisContext expected, TypeAnalysisContext allocated)
    {
        if (ReferenceEquals(expected, allocated))
            return true;

        if (expected is SzArrayTypeAnalysisContext expectedArray && allocated is SzArrayTypeAnalysisContext allocatedArray && ReferenceEquals(expectedArray.ElementType, allocatedArray.ElementType))
            return true;

        return expected is GenericInstanceTypeAnalysisContext expectedGeneric && allocated is GenericInstanceTypeAnalysisContext allocatedGeneric && ReferenceEquals(expectedGeneric.GenericType, allocatedGeneric.GenericType) && expectedGeneric.GenericArguments.SequenceEqual(allocatedGeneric.GenericArguments);
    }

    internal static IReadOnlyList<GenericFieldLayout.FieldPlacement>? ReferenceFields(GenericInstanceTypeAnalysisContext owner, bool allowReferenceParameters = false)
    {
        var definition = owner.GenericType;
        if (definition.OverrideAttributes is not null || definition.OverrideBaseType is not null)
            return null;

        foreach (var field in definition.Fields.Where(f => f.IsStatic && !f.Attributes.HasFlag(FieldAttributes.Literal)))
        {
            if (field.OverrideFieldType is not null || field.OverrideOffset is not null || field.OverrideAttributes is not null)
                return null;
            var type = GenericInstantiation.Instantiate(field.FieldType, owner.GenericArguments, Array.Empty<TypeAnalysisContext>());
            // With allowReferenceParameters, a field typed by a parameter that
            // IsReferenceParameter accepts is allowed as a reference.
            if (type is GenericParameterTypeAnalysisContext && allowReferenceParameters && OwnGenericStaticReferenceAccessRecovery.IsReferenceParameter((GenericParameterTypeAnalysisContext)type))
                continue;
            // Any remaining parameter-typed, value, pointer or byref field makes slot sizes depend
            // on the arguments, so no layout is returned.
            if (type is GenericParameterTypeAnalysisContext || type.IsValueType || type is PointerTypeAnalysisContext or ByRefTypeAnalysisContext)
                return null;
        }
        // Every checked field is a reference here, so the layout is computed once with
        // System.Object for each argument.
        return GenericFieldLayout.StaticLayoutOf(definition.MakeGenericInstanceType(owner.GenericArguments.Select(_ => owner.AppContext.SystemTypes.SystemObjectType).ToArray()));
    }
}
