/*
 * Trims surplus operands from call instructions in an ISIL control-flow graph, and can also turn
 * calls to void methods whose return slot is never read into CallVoid. Run makes one pass over the
 * graph's instructions to trim, then an optional second pass for the void-return rewrite, and
 * reports whether either pass changed anything. FirstArgumentIndex and Run count operands the same
 * way: operand 0 is the target, Call adds a return slot at 1, and a hidden return buffer and a
 * this slot, when they apply, come before the declared parameters.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static class ManagedCallOperandRecovery
{
    /// <summary>
    /// Counts the slots before the first declared parameter. An instance method called with Call
    /// and no return buffer gives 2 + 1 = 3. A constructor call marked "$object-construction" gets
    /// neither the buffer nor the this slot, so it gives 2.
    /// </summary>
    internal static int FirstArgumentIndex(Instruction call, MethodAnalysisContext target)
    {
        var isConstructedFromSlot = call.OpCode == OpCode.Call
                                    && target.Name == ".ctor"
                                    && call.Operands.Contains("$object-construction");
        var firstArgumentIndex = call.OpCode == OpCode.Call ? 2 : 1;
        if (call.OpCode == OpCode.Call && !isConstructedFromSlot
            && (X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
                || X64CallingConventionResolver.UsesGenericReturnBuffer(target)))
        {
            firstArgumentIndex += 1;
        }
        if (!target.IsStatic && !isConstructedFromSlot)
        {
            firstArgumentIndex += 1;
        }
        return firstArgumentIndex;
    }

    /// <summary>
    /// Uses the x64 resolver's oversized-structure and generic-return-buffer checks as the
    /// hidden-buffer test.
    /// </summary>
    public static bool Run(ISILControlFlowGraph graph, bool dropDeadVoidReturns = false)
        => Run(graph,
            target => X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
                      || X64CallingConventionResolver.UsesGenericReturnBuffer(target),
            dropDeadVoidReturns);

    /// <summary>
    /// The predicate decides whether a target has a hidden return buffer slot, which shifts both
    /// the expected operand count and the void-return candidates.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer,
        bool dropDeadVoidReturns = false)
    {
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode == OpCode.Call && instruction.Operands.Count > 2
                && instruction.Operands[0] is string intrinsic)
            {
                if (intrinsic is "il2cpp_codegen_object_new" or "il2cpp_value_box" or "il2cpp_vm_object_box")
                {
                    // Legacy object allocation operands are tooling sugar.
                    // Recovered semantic box calls keep their typed siblings.
                    if (!BoxedValueRecovery.IsRecoveredBoxCall(instruction))
                    {
                        // Keeps only the intrinsic name and the return slot.
                        instruction.Operands.RemoveRange(2, instruction.Operands.Count - 2);
                        changed = true;
                    }
                    continue;
                }
            }
            if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext target)
                continue;

            var isConstructedFromSlot = instruction.OpCode == OpCode.Call
                                        && target.Name == ".ctor"
                                        && instruction.Operands.Contains("$object-construction");
            var isRecoveredDispatch = instruction.Operands.Contains("$recovered-dispatch");
            var isVirtualDelegateTarget = instruction.Operands.Contains("$virtual-delegate-target");
            // Worked example: Call to an instance method with two parameters and no buffer expects
            // 2 + 1 + 2 = 5 operands.
            var expectedOperands = instruction.OpCode == OpCode.Call ? 2 : 1;
            if (!target.IsStatic && !isConstructedFromSlot)
                expectedOperands += 1;
            expectedOperands += target.Parameters.Count;
            if (instruction.OpCode == OpCode.Call && !isConstructedFromSlot
                && usesHiddenReturnBuffer(target))
            {
                expectedOperands += 1;
            }

            // Marker strings are not counted in expectedOperands, so they are allowed on top of it
            // before any trimming happens.
            var markerOperands = (isConstructedFromSlot ? 1 : 0) + (isRecoveredDispatch ? 1 : 0)
                                 + (isVirtualDelegateTarget ? 1 : 0);
            if (instruction.Operands.Count <= expectedOperands + markerOperands)
                continue;

            // Truncation can cut markers that sat among the surplus operands, so the ones seen
            // earlier are re-appended in a fixed order. With 5 expected operands, 7 present and
            // one "$recovered-dispatch" marker, 7 > 6, so the list is cut to 5 and the marker is
            // added back, giving 6.
            instruction.Operands.RemoveRange(expectedOperands, instruction.Operands.Count - expectedOperands);
            if (isConstructedFromSlot)
                instruction.Operands.Add("$object-construction");
            if (isRecoveredDispatch)
                instruction.Operands.Add("$recovered-dispatch");
            if (isVirtualDelegateTarget)
                instruction.Operands.Add("$virtual-delegate-target");
            changed = true;
        }

        // Runs after trimming, so operand 1 of each surviving Call is its return slot. The
        // mismatch probe inspects the graph only when this rewrite was requested.
        var droppedDeadVoidReturn = dropDeadVoidReturns && DropDeadVoidReturnOperands(graph, usesHiddenReturnBuffer);
        if (dropDeadVoidReturns && CallReturnMismatchProbe.Enabled)
            CallReturnMismatchProbe.Inspect(graph);
        return droppedDeadVoidReturn || changed;
    }

    /// <summary>
    /// Candidates are Call instructions to void, non-constructor targets without a hidden buffer. A
    /// candidate becomes CallVoid only if its return operand is never read anywhere in the graph.
    /// </summary>
    private static bool DropDeadVoidReturnOperands(ISILControlFlowGraph graph,
        Func<MethodAnalysisContext, bool> usesHiddenReturnBuffer)
    {
        List<Instruction>? candidates = null;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.Call
                || instruction.Operands.Count < 2
                || instruction.Operands[0] is not MethodAnalysisContext target
                || target.ReturnType is not { Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID }
                || target.Name == ".ctor"
                || instruction.Operands.Contains("$object-construction")
                || usesHiddenReturnBuffer(target))
            {
                continue;
            }

            (candidates ??= new()).Add(instruction);
        }

        if (candidates == null)
            return false;

        // Membership uses the operands' own equality. The target operand at index 0 is added too,
        // which is harmless because only return operands are looked up.
        var readOperands = new HashSet<object>();
        var returnCandidates = new HashSet<Instruction>(candidates);

        foreach (var instruction in graph.Instructions)
        {
            var candidateWriteInstruction = returnCandidates.Contains(instruction);
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                // Operand 1 of a candidate is a write, so it must not count as a read. If several
                // candidates share one return operand, none of them counts as reading it.
                if (candidateWriteInstruction && i == 1)
                    continue;
                VisitValueOperand(instruction.Operands[i], readOperands);
            }
        }

        var changed = false;
        foreach (var call in candidates)
        {
            // A null return operand is left alone, so the call stays a Call.
            var returnOperand = call.Operands[1];
            if (returnOperand == null || readOperands.Contains(returnOperand))
                continue;

            call.OpCode = OpCode.CallVoid;
            // Removing index 1 shifts the arguments down to the CallVoid layout, which has no
            // return slot.
            call.Operands.RemoveAt(1);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Wrapper operands are opened up so that the values they reach count as read. The wrapper
    /// itself is never added.
    /// </summary>
    private static void VisitValueOperand(object? operand, HashSet<object> read)
    {
        if (operand is null)
            return;

        switch (operand)
        {
            case AddressOfOperand addressOf:
                VisitValueOperand(addressOf.Value, read);
                return;
            case MemoryOperand memory:
                VisitValueOperand(memory.Base, read);
                VisitValueOperand(memory.Index, read);
                return;
            case FieldReference fieldReference:
                VisitValueOperand(fieldReference.Local, read);
                return;
        }

        read.Add(operand);
    }
}
