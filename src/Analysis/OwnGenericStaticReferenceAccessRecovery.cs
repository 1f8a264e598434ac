/*
 * Rewrites pointer-sized reads and writes made through the class's static-fields pointer into
 * direct references to the matching static field, but only inside a static parameterless method
 * whose result is its declaring type's own reference-constrained generic parameter. Run first
 * checks the method, then maps each local to its single defining instruction and walks every Move.
 * For each Move it traces the accessed memory's base back through two single definitions: a load
 * of the static-fields pointer from a type handle, and a load of that handle from the declaring
 * type instantiated over its own parameters. Dominance checks confirm that each definition runs
 * before its use. It returns whether any operand was replaced.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using System;
using System.Linq;
using System.Reflection;

namespace Cpp2IL.Core.Analysis;

/// <summary>Recovers generic reference static-field loads that have no direct IL operation.</summary>
internal static class OwnGenericStaticReferenceAccessRecovery
{
    /// <summary>
    /// True only when no override attributes are set and the default attributes demand a reference
    /// type without also demanding a non-nullable value type.
    /// </summary>
    internal static bool IsReferenceParameter(GenericParameterTypeAnalysisContext parameter)
        => parameter.OverrideAttributes is null
           && parameter.DefaultAttributes.HasFlag(GenericParameterAttributes.ReferenceTypeConstraint)
           && !parameter.DefaultAttributes.HasFlag(GenericParameterAttributes.NotNullableValueTypeConstraint);

    /// <summary>
    /// For example, a static T Get() on Foo&lt;T&gt; where T : class qualifies; a method with
    /// parameters or with its own generic parameters does not.
    /// </summary>
    internal static bool IsOwnReferenceResult(MethodAnalysisContext method)
        => method.IsStatic
           && method.Parameters.Count == 0
           && method.GenericParameters.Count == 0
           && method.ReturnType is GenericParameterTypeAnalysisContext result
           && ReferenceEquals(result.Owner, method.DeclaringType)
           && method.DeclaringType.GenericParameters.Contains(result)
           && IsReferenceParameter(result);

    internal static bool Run(MethodAnalysisContext method)
    {
        if (!IsOwnReferenceResult(method)) return false;
        var graph = method.ControlFlowGraph;
        // Locals assigned more than once are left out, so a base traced through this map has
        // exactly one possible source.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            // Moves carrying a numeric conversion are skipped, so only plain copies are rewritten.
            if (instruction.OpCode is not OpCode.Move ||
                instruction.NumericConversion is not null ||
                instruction.Operands.Count is not 2)
                continue;

            // A memory destination means a store into the slot, so operand 0 is replaced;
            // otherwise operand 1 is the read source.
            var storesAtFieldSlot = instruction.Operands[0] is MemoryOperand;
            var loadOperand = storesAtFieldSlot ? 0 : 1;
            // Both memory operands must be a bare local plus an addend, with no index or scale.
            // The outer local must come from a load at the static-fields-pointer offset, whose
            // base in turn comes from a load of a generic instance type.
            if (instruction.Operands[loadOperand] is not MemoryOperand
                {
                    Base: LocalVariable runtimeHandleLocal,
                    Index: null,
                    Scale: 0
                } memory ||
                memory.ValueSize != method.AppContext.Binary.PointerSizeBytes ||
                !definitions.TryGetValue(runtimeHandleLocal, out var runtimeHandleLoad) ||
                !Dominates(runtimeHandleLoad, instruction) ||
                runtimeHandleLoad.OpCode != OpCode.Move ||
                runtimeHandleLoad.CarriesASpellableConversion ||
                runtimeHandleLoad.Operands?.Count is not 2 ||
                runtimeHandleLoad.Operands[1] is not MemoryOperand
                {
                    Base: LocalVariable typeHandleLocal,
                    Index: null,
                    Scale: 0
                } handleMemory ||
                handleMemory.ValueSize != memory.ValueSize ||
                handleMemory.Addend is < 0 or > uint.MaxValue ||
                !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)handleMemory.Addend, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit) ||
                !definitions.TryGetValue(typeHandleLocal, out var typeHandleLoad) ||
                !Dominates(typeHandleLoad, runtimeHandleLoad) ||
                typeHandleLoad.OpCode != OpCode.Move ||
                typeHandleLoad.CarriesASpellableConversion ||
                typeHandleLoad.Operands?.Count is not 2 ||
                typeHandleLoad.Operands[1] is not GenericInstanceTypeAnalysisContext genericType)
                continue;

            // Only the open self-instantiation matches, as with Foo<T> inside Foo<T>; Foo<int> or
            // Foo<U> is skipped.
            if (!ReferenceEquals(genericType.GenericType, method.DeclaringType) ||
                !genericType.GenericArguments.SequenceEqual(method.DeclaringType.GenericParameters))
                continue;

            var fields = OwnGenericStaticInitializerRecovery.ReferenceFields(genericType, true);
            if (fields is null) continue;
            // The slot offset selects the field; if no field sits at that addend, DefinitionField
            // stays null and the instruction is left unchanged.
            var placement = fields.SingleOrDefault(f => f.Offset == memory.Addend);
            if (placement.DefinitionField is null) continue;

            var field = placement.DefinitionField.MakeConcreteGenericField(genericType.GenericArguments);
            // Only fields whose type is the method's result parameter are rewritten.
            if (!ReferenceEquals(field.FieldType, method.ReturnType)) continue;
            if (storesAtFieldSlot)
            {
                // Readonly fields, and stores of a local whose type differs from the field's, keep
                // the raw memory write.
                if (field.Attributes.HasFlag(FieldAttributes.InitOnly)) continue;
                if (instruction.Operands[1] is not LocalVariable storedValue ||
                    !ReferenceEquals(storedValue.Type, field.FieldType)) continue;
            }
            else if (instruction.Operands[0] is LocalVariable destination &&
                     definitions.TryGetValue(destination, out var destinationDefinition) &&
                     ReferenceEquals(destinationDefinition, instruction))
            {
                // A load needs this Move to be the destination's sole definition, so retyping the
                // local changes no other assignment; the read is also marked to keep its timing.
                destination.Type = field.FieldType;
                instruction.PreservesReadTiming = true;
            }
            else
            {
                continue;
            }

            instruction.Operands[loadOperand] = field;
            changed = true;
        }
        return changed;

        // Block dominance alone is not enough when both instructions share a block, so their order
        // within that block decides; a missing block yields false.
        bool Dominates(Instruction definition, Instruction use)
        {
            var definitionBlock = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(use);
            return definitionBlock is not null &&
                   useBlock is not null &&
                   dominators.Dominates(definitionBlock, useBlock) &&
                   (!ReferenceEquals(definitionBlock, useBlock) ||
                    definitionBlock.Instructions.IndexOf(definition) <
                    definitionBlock.Instructions.IndexOf(use));
        }
    }
}
