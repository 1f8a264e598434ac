/*
 * Tightens the types recovered from native array accesses and marks array-element reads that feed
 * vtable calls. Run makes two passes over the control-flow graph's instructions. The first pass
 * narrows single-definition locals loaded from class-typed array elements and records each local's
 * element type. The second pass uses those records to narrow locals holding a runtime class read
 * from offset zero of such a value. PreserveReads then finds indirect calls whose code operand and
 * receiver both trace back to one array-element read, and flags that read.
 * RestoreForRecoveredCalls chains these steps and re-resolves types when Run changes anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Narrows locals loaded from array elements to the element's class type and marks snapshot reads
/// that feed virtual calls on such receivers.
/// </summary>
internal static class NativeArrayReceiverContracts
{
    internal static bool RestoreForRecoveredCalls(MethodAnalysisContext method)
    {
        if (!method.HasRecoveredNativeIcall)
            return false;

        var changed = Run(method);
        // PreserveReads below checks the receiver's runtime-class type, so it runs after this
        // narrowing and re-resolution.
        if (changed)
            LocalVariables.ResolveTypesAndFields(method, resolveOperands: true);

        // PreserveReads is evaluated first, so it runs even when Run already reported a change.
        return PreserveReads(method) || changed;
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        var rows = method.ControlFlowGraph.Instructions;
        Dictionary<LocalVariable, int>? definitions = null;
        // The counts are built lazily on first use, once per call, by grouping every instruction
        // whose destination is a local. A local written by two moves maps to 2 and is rejected.
        bool SingleDefinition(LocalVariable local) =>
            (definitions ??= rows.Where(x => x.Destination is LocalVariable)
                .GroupBy(x => (LocalVariable)x.Destination!)
                .ToDictionary(z => z.Key, an => an.Count()))[local] == 1;

        Dictionary<LocalVariable, TypeAnalysisContext>? references = null;
        var changed = false;

        foreach (var instruction in rows)
        {
            // Only plain moves from memory into a method-local slot qualify. Conversions, width
            // extensions, this, parameters and the return buffer are all skipped.
            if (instruction is not { OpCode: OpCode.Move, Operands.Count: 2 } ||
                instruction.Operands[0] is not LocalVariable destination ||
                instruction.Operands[1] is not MemoryOperand memory ||
                instruction.NumericConversion is not null || instruction.WidthExtension is not null ||
                destination.IsThis || destination.ParameterIndex >= 0 || destination.IsReturnBuffer)
                continue;

            // A local assigned more than once could hold other values, so narrowing it to one
            // element type requires a single definition.
            if (ElementType(method, memory) is not { } element || !SingleDefinition(destination))
                continue;

            (references ??= new())[destination] = element;
            // The element type is recorded for the second pass even when no narrowing happens. The
            // declared type is replaced only by a strictly more derived class: a local declared
            // Object loaded from a Dog[] becomes Dog, while one declared Dog loaded from an
            // Animal[] stays Dog.
            if (destination.Type is { } declared && MoreDerived(element, declared))
            {
                destination.Type = element;
                changed = true;
            }
        }

        foreach (var instruction in rows)
        {
            // This pass matches pointer-sized reads at offset zero, with no index, into a local
            // already typed as a runtime class.
            if (instruction is { OpCode: OpCode.Move, Operands.Count: 2 } &&
                instruction.Operands[0] is LocalVariable destination &&
                instruction.Operands[1] is MemoryOperand memory &&
                memory.Index is null && memory.Scale == 0 && memory.Addend == 0 &&
                instruction.NumericConversion is null && instruction.WidthExtension is null &&
                !destination.IsThis && destination.ParameterIndex < 0 && !destination.IsReturnBuffer &&
                memory.ValueSize == method.AppContext.Binary.PointerSizeBytes &&
                destination.Type is RuntimeClassTypeAnalysisContext { RepresentedType: var current })
            {
                // The pointer being read through is either a local recorded by the first pass or a
                // memory operand that is itself an array-element load. Anything else yields no
                // candidate.
                TypeAnalysisContext? loaded = memory.Base is LocalVariable reference &&
                                              references is not null && references.TryGetValue(reference, out var contractType)
                    ? contractType
                    : memory.Base is MemoryOperand baseMemory
                        ? ElementType(method, baseMemory)
                        : null;

                if (loaded is not null && MoreDerived(loaded, current) && SingleDefinition(destination))
                {
                    // A new runtime-class context is built instead of changing the represented
                    // type of the existing one.
                    destination.Type = new RuntimeClassTypeAnalysisContext(loaded, loaded.DeclaringAssembly);
                    changed = true;
                }
            }
        }

        return changed;
    }

    internal static bool PreserveReads(MethodAnalysisContext method)
    {
        // Only 8-byte pointers are handled, which matches the fixed 8-byte value sizes tested
        // below.
        if (method.AppContext.Binary.PointerSizeBytes != 8) return false;

        var graph = method.ControlFlowGraph;
        var rows = graph.Instructions;
        // Only locals with exactly one defining instruction are kept, each mapped to that
        // instruction.
        var definitions = rows.Where(x => x.Destination is LocalVariable)
            .GroupBy(x => (LocalVariable)x.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        DominatorInfo? dominance = null;
        // Despite its name, this checks that first's block dominates second's and, when both are
        // in the same block, that first comes earlier. It relies on dominance being built before
        // its first call.
        bool SameBlock(Instruction first, Instruction second)
        {
            var firstBlock = graph.FindBlockByInstruction(first);
            var secondBlock = graph.FindBlockByInstruction(second);
            return firstBlock is not null && secondBlock is not null &&
                   dominance!.Dominates(firstBlock, secondBlock) &&
                   (!ReferenceEquals(firstBlock, secondBlock) ||
                    firstBlock.Instructions.IndexOf(first) < firstBlock.Instructions.IndexOf(second));
        }
        // Follows plain single-definition moves from local to local and returns the first move
        // whose source is not a local. It returns null for a non-local value, a cycle (caught by
        // the names set), a multiply defined local or a converting move.
        Instruction? Copy(object value)
        {
            var names = new HashSet<LocalVariable>();
            while (value is LocalVariable local && names.Add(local) &&
                   definitions.TryGetValue(local, out var row) && row.OpCode == OpCode.Move &&
                   row.NumericConversion is null && row.WidthExtension is null)
                if (row.Operands[1] is LocalVariable source) value = source;
                else return row;
            return null;
        }

        var changed = false;
        foreach (var instruction in rows)
        {
            // Candidates are indirect calls with at least seven operands whose third operand
            // traces to a move with a nonzero address.
            if (instruction.OpCode != OpCode.IndirectCall || instruction.Operands.Count < 7 ||
                Copy(instruction.Operands[2]) is not { Address: not 0 } code) continue;

            // That move must load a class-typed array element into an ordinary local and must not
            // already be flagged, so a repeated run reports no change.
            if (code.OpCode != OpCode.Move || code.Operands is not [
                    LocalVariable { IsThis: false, ParameterIndex: < 0, IsReturnBuffer: false } slot,
                    MemoryOperand codeSlot] || code.PreservesReadTiming ||
                ElementType(method, codeSlot) is not { } element) continue;

            var callable = instruction.Operands[0];
            var callableRow = Copy(callable);
            // If the callable was copied through locals, its original source operand is examined
            // instead.
            callable = callableRow?.Operands[1] ?? callable;
            // Required chain: the callable is read at a vtable method-pointer offset from the
            // receiver. The receiver is a runtime class matching the element, loaded by an 8-byte
            // read at offset zero of a buffer that traces back to the same element load.
            if (callable is not MemoryOperand { Base: LocalVariable receiver, Index: null, Scale: 0, ValueSize: 8 } callableSlot ||
                !VirtualDispatchRecovery.IsVTableMethodPointer(callableSlot.Addend,
                    method.AppContext.Metadata.MetadataVersion, method.AppContext.Binary.is32Bit) ||
                receiver.Type is not RuntimeClassTypeAnalysisContext { RepresentedType: var current } ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(current, element) ||
                Copy(receiver) is not { OpCode: OpCode.Move } read ||
                read.OpCode != OpCode.Move || read.Operands.Count != 2 ||
                read.Operands[1] is not MemoryOperand { Base: LocalVariable readBuffer, Index: null, Scale: 0,
                    Addend: 0, ValueSize: 8 } ||
                !ReferenceEquals(Copy(readBuffer), code)) continue;

            // Dominator info is computed only once a call has passed every structural check.
            dominance ??= new DominatorInfo(graph);
            // The element load must precede the offset-zero read, which must precede the call. A
            // copied callable must also sit between that read and the call.
            if (!SameBlock(code, read) || !SameBlock(read, instruction) ||
                (callableRow is not null && (!SameBlock(read, callableRow) || !SameBlock(callableRow, instruction))))
                continue;

            code.PreservesReadTiming = true;
            changed = true;
        }
        return changed;
    }

    internal static bool IsArray(object? source) => source switch
    {
        LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } => true,
        FieldReference { Field.FieldType: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } => true,
        _ => false,
    };

    static TypeAnalysisContext? ElementType(MethodAnalysisContext method, MemoryOperand memory)
    {
        // A scale-1 address may name the array as its index, so base and index are swapped to
        // treat the array as the base.
        if (!IsArray(memory.Base) && memory.Scale == 1 && IsArray(memory.Index)) (memory.Base, memory.Index) = (memory.Index!, memory.Base!);
        if (!IsArray(memory.Base)) return null;
        // A throwaway local picks up the element type through a synthetic move, so the existing
        // element-load propagation can be reused.
        var element = new LocalVariable("array-contract", new(null, "array-contract", -1));
        return LocalVariables.PropagateArrayElementLoad(new(0, OpCode.Move, element, memory), method) &&
               element.Type is { } type && Class(type) ? type : null;
    }

    /// <summary>
    /// True only when the first type is a strictly more specific class than the second, i.e.
    /// assignable to it but not the same snapshot type.
    /// </summary>
    static bool MoreDerived(TypeAnalysisContext declared, TypeAnalysisContext current) =>
        Class(declared) && Class(current) && !ValueTypeStackBufferRecovery.SameSnapshotType(declared, current) &&
        declared.IsAssignableTo(current);

    /// <summary>
    /// Value types, interfaces, wrapper, generic-parameter and runtime-class contexts, and types
    /// with open generic parameters, are not treated as classes here.
    /// </summary>
    static bool Class(TypeAnalysisContext type) =>
        !type.IsValueType && !type.IsInterface &&
        type is not (WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext
            or RuntimeClassTypeAnalysisContext) &&
        !GenericInstantiation.HasAnyGenericParameters(type);
}
