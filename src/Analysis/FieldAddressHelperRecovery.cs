/*
 * Rewrites calls to a field-address helper into direct field references on the call's receiver.
 * For each call, Run first traces the helper's field argument back through adds and moves to a
 * load from the runtime-class local at the fields-table offset, which yields a table index. It
 * then maps that index to a field and collects every use of the call's result and its copies. Only
 * if all of these steps succeed are the uses replaced, the connecting moves and the call turned
 * into Nop. Whenever a guard rejects a call, Probe records the reason (only while LayoutProbe is
 * enabled). The graph's instructions are the only state, and they are edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces field-address helper calls whose field is read from the runtime class's field table with direct field references.
/// </summary>
public static class FieldAddressHelperRecovery
{
    /// <summary>
    /// Marks a use where the helper's result is passed on as an address rather than dereferenced.
    /// </summary>
    private const long AddressArgument = -1;

    /// <summary>
    /// Returns true when at least one helper call was rewritten. A failed guard skips only that
    /// call, and the loop moves on to the next one.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.ControlFlowGraph is not ISILControlFlowGraph { } graph)
            return false;

        // Without a known fields-table offset for this metadata version and bitness, no table read
        // can be recognised, so the pass changes nothing.
        var tableOffsetNullable = Il2CppClassUsefulOffsets.GetFieldsOffset(method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
        if (tableOffsetNullable is not { } tableOffset)
            return false;

        var fieldInfoSize = Il2CppRuntimeLayout.FieldInfoSize(method.AppContext.Binary.is32Bit);
        var changed = false;
        foreach (var call in graph.Instructions.ToList())
        {
            // Operand layout relied on below: 0 is the call target, 1 the result local, 2 the
            // receiver, 3 the field argument.
            if (call.OpCode != OpCode.Call || call.Operands.Count < 4)
                continue;

            if (call.Operands[1] is not LocalVariable result)
                continue;

            if (!call.Operands[0].IsNumeric() || !NativeCallUtils.IsFieldAddressHelper(method, Convert.ToUInt64(call.Operands[0])))
                continue;

            var table = FieldTableRead(call.Operands[3], graph, tableOffset, fieldInfoSize, out var logicalIndex);
            if (table == null)
            {
                Probe(method, "field-table", call.Operands[3], graph);
                continue;
            }

            // The receiver must be a local of a reference type; value types, pointers and byrefs
            // are rejected.
            var baseLocal = GetReferenceReceiver(call.Operands[2]);
            if (baseLocal == null)
            {
                Probe(method, "receiver", call.Operands[2], graph);
                continue;
            }
            
            var fieldType = table.RepresentedType;
            var field = FieldAtTableIndex(fieldType, logicalIndex);
            if (field == null)
            {
                Probe(method, "no-table-field", fieldType.Name + "[" + logicalIndex + "]", graph);
                continue;
            }

            // SafeOffset returns -1 when the offset cannot be read.
            if (SafeOffset(field) < 0)
            {
                Probe(method, "no-field-offset", fieldType.Name + "[" + logicalIndex + "]", graph);
                continue;
            }
            
            if (!TryCollectDereferences(graph, call, result, out var dereferences))
            {
                Probe(method, "uses", result, graph);
                continue;
            }

            // For generic instances, offsets of neighbouring fields are looked up on the generic
            // definition.
            var layoutRoot = DeclaringType(fieldType);
            List<(Instruction Instruction, int OperandIndex, object Replacement)> replacements = [];
            foreach (var (instruction, operandIndex, addend) in dereferences)
            {
                // An addend equal to AddressArgument means the result is passed as a call
                // argument, so the field itself is used, wrapped as an address. For example, with
                // the field at 0x10, a use [result+8] resolves the field at 0x18, while [result+0]
                // keeps the original field.
                var consumesAddress = addend == AddressArgument;
                var offset = SafeOffset(field) + (consumesAddress ? 0 : addend);
                FieldAnalysisContext? actual;

                actual = offset == SafeOffset(field) ? field : MetadataResolver.FindFieldAtOffset(layoutRoot, offset, false);
                if (actual == null)
                {
                    // One unresolved offset abandons the whole call. A partial rewrite would leave
                    // uses of a result whose defining call is removed.
                    replacements.Clear();
                    break;
                }

                var replacement = new FieldReference(actual, baseLocal, (int)offset);
                replacements.Add((instruction, operandIndex, consumesAddress ? new AddressOfOperand(replacement) : replacement));
            }

            if (replacements.Count == 0)
            {
                Probe(method, "offset-unnamed", layoutRoot.Name, graph);
                continue;
            }

            // The moves between locals of this closure only carried the helper's result. Once
            // every use is replaced, they are dead and become Nop below.
            var interior = CopyClosure(graph, result);
            foreach (var (instruction, operandIndex, replacement) in replacements)
                instruction.Operands[operandIndex] = replacement;

            foreach (var copy in graph.Instructions)
            {
                if (copy is { OpCode: OpCode.Move, Operands.Count: 2 } && copy.Operands[0] is LocalVariable copyDestination && copy.Operands[1] is LocalVariable copySource && interior.Contains(copyDestination) && interior.Contains(copySource))
                {
                    copy.OpCode = OpCode.Nop;
                    copy.Operands = [];
                }
            }

            // The call becomes a Nop instead of being removed from the instruction list.
            call.OpCode = OpCode.Nop;
            call.Operands = [];
            changed = true;
        }

        return changed;
    }
    
    /// <summary>
    /// Reduces the detail to a short label: a local's type name, a memory operand's shape, or the
    /// given string.
    /// </summary>
    private static void Probe(MethodAnalysisContext method, string guard, object detail, ISILControlFlowGraph graph) {
        if (!LayoutProbe.Enabled) return;
        var d = detail switch {
            LocalVariable l => l.Type?.Name ?? "untyped-local",
            MemoryOperand m => "mem:" + (m.Base?.GetType().Name ?? "-") + "+" + m.Addend + (m.Index != null ? "+index" : ""),
            string s => s,
            _ => detail.GetType().Name
        };
        LayoutProbe.RecordNote("fieldaddr", guard, d, method.DeclaringType?.Name ?? "-", method.Name);
    }

    /// <summary>
    /// Succeeds only if every use of the result or any of its copies can be rewritten. Allowed uses
    /// are a plain [local+non-negative addend] memory operand or a non-target argument of a call.
    /// At least one such use must exist.
    /// </summary>
    private static bool TryCollectDereferences(ISILControlFlowGraph graph, Instruction call, LocalVariable result, out List<(Instruction Instruction, int OperandIndex, long Addend)> dereferences)
    {
        dereferences = [];
        var interior = CopyClosure(graph, result);
        var copies = new HashSet<Instruction>();

        foreach (var instruction in graph.Instructions)
        {
            if (ReferenceEquals(instruction, call))
                continue;

            if (instruction is { OpCode: OpCode.Move, Operands.Count: 2 } && instruction.Operands[0] is LocalVariable coveredCopyDestination && instruction.Operands[1] is LocalVariable coveredCopySource && interior.Contains(coveredCopyDestination) && interior.Contains(coveredCopySource))
            {
                copies.Add(instruction);
                continue;
            }

            for (var index = 0; index < instruction.Operands.Count; index++)
            {
                var operand = instruction.Operands[index];
                // A negative addend, an index or a scale falls through to the MentionsLocal check
                // further down and fails there.
                if (operand is MemoryOperand { Index: null, Scale: 0 } memory && memory.Base is LocalVariable memoryBase && memory.Addend >= 0 && interior.Contains(memoryBase))
                {
                    dereferences.Add((instruction, index, memory.Addend));
                    continue;
                }

                if (operand is LocalVariable direct && interior.Contains(direct))
                {
                    // Operand 0 of a call is its target, so using the result as a call target
                    // cannot be rewritten.
                    if (!instruction.IsCall || index == 0)
                        return false;

                    dereferences.Add((instruction, index, AddressArgument));
                    continue;
                }

                // Taking the address of a carrier local would let the value escape untracked.
                if (operand is AddressOfOperand { Value: LocalVariable address } && interior.Contains(address))
                    return false;

                if (operand is MemoryOperand otherMemory && interior.Any(address => MentionsLocal(otherMemory, address)))
                    return false;
            }
        }

        if (dereferences.Count == 0)
            return false;

        return true;
    }

    /// <summary>
    /// Repeats full scans until nothing is added, so move chains are followed regardless of
    /// instruction order. For example, with b = a listed before a = result, b joins on the second
    /// pass.
    /// </summary>
    private static HashSet<LocalVariable> CopyClosure(ISILControlFlowGraph graph, LocalVariable result)
    {
        var locals = new HashSet<LocalVariable> { result };
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var instruction in graph.Instructions)
            {
                if (instruction is { OpCode: OpCode.Move, Operands.Count: 2 } && instruction.Operands[0] is LocalVariable destination && instruction.Operands[1] is LocalVariable source && locals.Contains(source))
                    changed |= locals.Add(destination);
            }
        }

        return locals;
    }

    /// <summary>
    /// Walks nested base and index operands recursively to find any mention of the local.
    /// </summary>
    private static bool MentionsLocal(MemoryOperand memory, LocalVariable local)  
        => ReferenceEquals(memory.Base, local) || ReferenceEquals(memory.Index, local) || (memory.Base is MemoryOperand nestedBase && MentionsLocal(nestedBase, local)) || (memory.Index is MemoryOperand nestedIndex && MentionsLocal(nestedIndex, local));

    /// <summary>
    /// Recognise an arithmetic expression rooted at the type's IL2CPP runtime-class local that points at the given fields-table row.
    /// </summary>
    private static RuntimeClassTypeAnalysisContext? FieldTableRead(object? operand, ISILControlFlowGraph graph, long fieldsOffset, long fieldInfoSize, out int index)
    {
        // The index is 0 whenever null is returned.
        index = 0;
        long tableOffset = 0;
        // The depth cap bounds the walk, so cyclic move chains also end.
        for (var depth = 0; depth < 8; depth++)
        {
            if (operand is MemoryOperand { Index: null, Scale: 0 } memory)
            {
                // The accumulated byte offset must be a whole number of FieldInfo rows. For
                // example, adds totalling three times fieldInfoSize give index 3, while a total
                // that leaves a remainder fails.
                if (memory.Base is LocalVariable { Type: RuntimeClassTypeAnalysisContext representedType } && memory.Addend == fieldsOffset && tableOffset % fieldInfoSize == 0)
                {
                    index = (int)(tableOffset / fieldInfoSize);
                    return representedType;
                }

                return null;
            }

            if (operand is not LocalVariable local)
                return null;

            var definition = SingleDefinition(graph, local);
            if (definition == null)
                return null;

            // Only an Add with a constant third operand is followed. Its second operand is the
            // value being offset.
            if (definition is { OpCode: OpCode.Add, Operands.Count: 3 } && definition.Operands[2].IsNumeric())
            {
                var increment = Convert.ToInt64(definition.Operands[2]);
                if (increment < 0)
                    return null;

                tableOffset += increment;
                operand = definition.Operands[1];
            }
            else if (definition is { OpCode: OpCode.Move, Operands.Count: 2 })
                operand = definition.Operands[1];
            else
                return null;
        }

        return null;
    }

    /// <summary>
    /// Counts any instruction that has the local as Destination or as operand 0. A local with more
    /// than one such instruction yields null, so the traced value is unambiguous.
    /// </summary>
    private static Instruction? SingleDefinition(ISILControlFlowGraph graph, LocalVariable local)
    {
        Instruction? definition = null;
        foreach (var instruction in graph.Instructions)
        {
            if (ReferenceEquals(instruction.Destination, local) || (instruction.Operands.Count > 0 && ReferenceEquals(instruction.Operands[0], local)))
            {
                if (definition != null)
                    return null;

                definition = instruction;
            }
        }
        return definition;
    }

    private static LocalVariable? GetReferenceReceiver(object operand)
    {
        if (operand is LocalVariable { Type: var t } local && t != null && !t.IsValueType && t is not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext)
            return local;

        return null;
    }

    /// <summary>
    /// Index 0 maps to the first non-static field. Any other index addresses the declared field
    /// list directly and must not be static. Exceptions while reading the fields give null.
    /// </summary>
    private static FieldAnalysisContext? FieldAtTableIndex(TypeAnalysisContext type, int index)
    {
        try
        {
            List<FieldAnalysisContext> fields = DeclaringType(type).Fields;

            if (index == 0)
                return fields.FirstOrDefault(field => !field.IsStatic);

            return index < fields.Count && !fields[index].IsStatic ? fields[index] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Generic instances are mapped to their generic definition, whose field list and layout are
    /// used.
    /// </summary>
    private static TypeAnalysisContext DeclaringType(TypeAnalysisContext type)
        => type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;

    /// <summary>
    /// Returns -1 when reading Offset throws, which callers treat as an unusable field.
    /// </summary>
    private static int SafeOffset(FieldAnalysisContext field)
    {
        try
        {
            return field.Offset;
        }
        catch
        {
            return -1;
        }
    }
}
