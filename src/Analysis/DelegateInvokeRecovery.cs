/*
 * Rewrites indirect calls in an ISIL control-flow graph into direct calls to a delegate's Invoke
 * method. It does this when the call target is read from the invoker slot of a local whose type
 * derives from System.Delegate or System.MulticastDelegate. Run first maps each local that has
 * exactly one defining instruction, and ResolveAlias follows that map through Move chains to trace
 * both the call target and argument registers back to their sources. Arguments come either from
 * NativeDelegateArgumentProof or from BuildArguments, which matches the remaining operands to
 * Invoke's parameters by type. Run returns whether any instruction was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static class DelegateInvokeRecovery
{
    /// <summary>
    /// Methods with no control-flow graph are left untouched and report false; the binary's bitness
    /// selects the runtime layout offsets.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph != null && Run(method.ControlFlowGraph, method.AppContext.Binary.is32Bit, method);
    }

    internal static bool Run(ISILControlFlowGraph graph, bool is32Bit, MethodAnalysisContext? currentMethod = null)
    {
        var invokerOffset = Il2CppRuntimeLayout.DelegateInvokerOffset(is32Bit);
        var definitions = BuildUniqueDefinitionMap(graph);
        var changed = false;
        
        // ToList snapshots the matching calls so the loop can rewrite opcodes and operands, and
        // TailCallTermination can alter the graph, without disturbing the enumeration.
        foreach (var instruction in graph.Instructions.Where(i => i.OpCode == OpCode.IndirectCall).ToList())
        {
            // Operand 0 is the call target and operand 1 the return register or slot, so a call
            // with fewer than two operands has nothing to recover.
            if (instruction.Operands.Count < 2)
                continue;

            var resolvedTarget = ResolveAlias(instruction.Operands[0], definitions);
            var delegateOperand = GetInvokerOwner(resolvedTarget, invokerOffset);
            var type = delegateOperand != null ? OperandType(delegateOperand) : null;
            if (type == null || !IsDelegateType(type))
                continue;

            var invoke = FindInvoke(type);
            if (invoke == null)
                continue;

            // The proof is tried only when a caller method is supplied and it applies to this
            // Invoke; a successful proof yields exactly one argument, otherwise the operands are
            // matched by BuildArguments.
            var expectedReference = currentMethod != null
                && NativeDelegateArgumentProof.Applies(invoke)
                && NativeDelegateArgumentProof.TryGet(currentMethod, instruction, delegateOperand!, invoke, definitions, out var expectedOperand)
                ? new List<object> { expectedOperand! }
                : BuildArguments(instruction, delegateOperand!, invoke, definitions, is32Bit);
            // A null list means some Invoke parameter found no matching operand, so the call stays
            // indirect.
            if (expectedReference is not { } arguments)
                continue;

            var isVoid = invoke.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;
            var isTail = instruction.Operands.Contains("$tail-call-candidate");
            var recoveredOperands = new List<object> { invoke };
            if (!isVoid)
            {
                // A non-void Invoke needs a local to receive its result; any other operand 1
                // leaves the call unrewritten. The ??= keeps a type the local already has.
                if (instruction.Operands[1] is not LocalVariable destination)
                    continue;

                destination.Type ??= invoke.ReturnType;
                recoveredOperands.Add(destination);
            }

            recoveredOperands.Add(delegateOperand!);
            recoveredOperands.AddRange(arguments);
            recoveredOperands.Add("$recovered-dispatch");

            // The new operand order is Invoke, the result local when non-void, the delegate, the
            // arguments, then the marker; the tail-call marker is not carried over.
            instruction.OpCode = isVoid ? OpCode.CallVoid : OpCode.CallResult;
            instruction.Operands = recoveredOperands;
            // Termination is applied only to non-void tail-call candidates whose Invoke result
            // matches what the calling method returns.
            if (isTail && !isVoid && TailCallTermination.ReturnsWhatTheCallerReturns(currentMethod!, invoke))
                TailCallTermination.Terminate(graph, instruction, isVoid: false);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Accepts a plain base-plus-offset read at the invoker offset, as a memory operand with no
    /// index or scale or as a field reference on a local; the base is returned as the delegate
    /// instance, and any other shape gives null.
    /// </summary>
    private static object? GetInvokerOwner(object? resolvedTarget, long invokerOffset) => resolvedTarget switch
    {
        MemoryOperand { Base: { } owner, Index: null, Scale: 0, Addend: var offset } when offset == invokerOffset => owner,
        FieldReference { Parent: null, Local: { } owner, Offset: var offset } when offset == invokerOffset => owner,
        _ => null
    };

    /// <summary>
    /// Outside the narrow 64-bit register shape below, operands are filtered and each parameter, in
    /// order, takes the first remaining candidate whose type is unknown or equal by full name.
    /// Example: for Invoke(int, string) with candidates [a: string, b: int, c: untyped], int takes
    /// b, string then takes a, and c is ignored.
    /// </summary>
    private static List<object>? BuildArguments(Instruction call, object owner, MethodAnalysisContext invoke, IReadOnlyDictionary<LocalVariable, Instruction?> definitions, bool is32Bit)
    {
        // On 64-bit, a void Invoke taking one reference parameter, called with self in RCX, an object
        // receiver in RDX and the method slot in R8, takes the receiver as its only argument.
        if (!is32Bit
            && invoke.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID
            && invoke.Parameters.Count == 1
            && !invoke.Parameters[0].IsRef
            && !invoke.Parameters[0].ParameterType.IsValueType
            && invoke.Parameters[0].ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
            && call.Operands.Count == 7
            && call.Operands[2] is LocalVariable invokerRegister
            && invokerRegister.Register.Name == "rcx"
            && call.Operands[3] is LocalVariable receiverRegister
            && receiverRegister.Register.Name == "rdx"
            && receiverRegister.Type?.Type == Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
            && definitions.ContainsKey(receiverRegister)
            && call.Operands[4] is LocalVariable metadataRegister
            && metadataRegister.Register.Name == "r8"
            && RuntimeSlot(ResolveAlias(invokerRegister, definitions), owner, 64)
            && RuntimeSlot(ResolveAlias(metadataRegister, definitions), owner, 40))
        {
            return [receiverRegister];
        }

        // Filtering drops the return slot, the delegate itself, reads of that delegate's runtime
        // pointer slots, string markers and duplicate operands.
        var candidates = call.Operands
            .Skip(2) // Call target and return register/slot.
            .Where(operand => operand != call.Operands[1])
            .Where(operand => !Equals(operand, owner))
            .Where(operand => !IsDelegateRuntimeSlot(ResolveAlias(operand, definitions), owner, is32Bit))
            .Where(operand => operand is not string)
            // An untyped AddressOf source is an unanalysable read, not a concrete parameter slot.
            .Where(operand => operand is not AddressOfOperand { Value: LocalVariable { Type: null } })
            .Distinct()
            .ToList();

        var result = new List<object>(invoke.Parameters.Count);
        foreach (var parameter in invoke.Parameters)
        {
            var index = candidates.FindIndex(candidate =>
            {
                var type = OperandType(candidate);
                return type is null || SameType(type, parameter.ParameterType);
            });
            // A parameter with no candidate makes the whole match fail rather than yield a partial
            // argument list.
            if (index < 0)
                return null;

            result.Add(candidates[index]);
            // Removing the match keeps one operand from filling two parameters.
            candidates.RemoveAt(index);
        }

        return result;
    }

    /// <summary>
    /// Memory operands must be 8-byte reads to count, while field references are matched on their
    /// local and offset alone.
    /// </summary>
    private static bool RuntimeSlot(object? operand, object owner, int offset) => operand switch
    {
        MemoryOperand { Base: { } memoryBase, Index: null, Scale: 0, Addend: var address, ValueSize: 8 } => Equals(memoryBase, owner) && address == offset,
        FieldReference { Parent: null, Local: { } local, Offset: var memoryOffset } => Equals(local, owner) && memoryOffset == offset,
        _ => false
    };

    /// <summary>
    /// Unlike RuntimeSlot, any read size counts, and the layout helper decides which offsets are
    /// runtime pointers for this bitness.
    /// </summary>
    private static bool IsDelegateRuntimeSlot(object? operand, object owner, bool is32Bit) => operand switch
    {
        MemoryOperand { Base: { } memoryBase, Index: null, Scale: 0, Addend: var address } => Il2CppRuntimeLayout.IsDelegateRuntimePointer(address, is32Bit) && Equals(memoryBase, owner),
        FieldReference { Parent: null, Local: { } local, Offset: var memoryOffset } => Il2CppRuntimeLayout.IsDelegateRuntimePointer(memoryOffset, is32Bit) && Equals(local, owner),
        _ => false
    };

    /// <summary>
    /// For a generic instance, the definition's Invoke is wrapped with the instance's type
    /// arguments and no method type arguments, so its parameter and return types come out concrete;
    /// otherwise the first method named Invoke is used.
    /// </summary>
    private static MethodAnalysisContext? FindInvoke(TypeAnalysisContext delegateType)
    {
        if (delegateType is not GenericInstanceTypeAnalysisContext generic)
            return delegateType.Methods.FirstOrDefault(candidate => candidate.Name == "Invoke");

        var delegateInvoke = generic.GenericType.Methods.FirstOrDefault(candidate => candidate.Name == "Invoke");
        return delegateInvoke is null
            ? null
            : new ConcreteGenericMethodAnalysisContext(delegateInvoke, generic.GenericArguments, Array.Empty<TypeAnalysisContext>());
    }

    private static bool IsDelegateType(TypeAnalysisContext type)
    {
        if (type is GenericInstanceTypeAnalysisContext generic)
            type = generic.GenericType;

        // Walks the base-type chain from the type itself; any exception while reading names or
        // base types counts as not a delegate.
        try
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.Namespace == "System" && current.Name is "Delegate" or "MulticastDelegate")
                    return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Reference equality is checked first, then full names; an exception while building a name
    /// counts as a mismatch.
    /// </summary>
    private static bool SameType(TypeAnalysisContext left, TypeAnalysisContext right)
    {
        if (left is null || right is null)
            return false;
        if (ReferenceEquals(left, right))
            return true;

        try
        {
            return left.FullName == right.FullName;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only locals and fields carry a type here; a null result is treated by BuildArguments as
    /// matching any parameter.
    /// </summary>
    private static TypeAnalysisContext? OperandType(object operand) => operand switch
    {
        LocalVariable local => local.Type,
        FieldReference field => SafeFieldType(field),
        FieldAnalysisContext field => field.FieldType,
        _ => null
    };

    private static TypeAnalysisContext? SafeFieldType(FieldReference field)
    {
        try
        {
            return field.Field.FieldType;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A local written by more than one instruction is removed and marked ambiguous so later writes
    /// cannot re-add it. Example: x written at I1 and I5 maps to I1 after the first write, and is
    /// dropped and skipped after the second.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction?> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var result = new Dictionary<LocalVariable, Instruction?>();
        var ambiguous = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable destination || ambiguous.Contains(destination))
                continue;
            if (result.ContainsKey(destination))
            {
                result.Remove(destination);
                ambiguous.Add(destination);
            }
            else
            {
                result.Add(destination, instruction);
            }
        }
        return result;
    }

    /// <summary>
    /// Follows Move sources (operand 1) until reaching a non-local, a local without a unique
    /// definition, a definition that is not a Move, or a local already visited, which stops cycles
    /// such as a = b; b = a.
    /// </summary>
    private static object? ResolveAlias(
        object? operand,
        IReadOnlyDictionary<LocalVariable, Instruction?> definitions)
    {
        var seen = new HashSet<LocalVariable>();
        while (operand is LocalVariable local
               && seen.Add(local)
               && definitions.TryGetValue(local, out var definition)
               && definition is { OpCode: OpCode.Move, Operands.Count: >= 2 })
        {
            operand = definition.Operands[1];
        }
        return operand;
    }
}
