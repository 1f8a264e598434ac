/*
 * Retypes CIL locals whose every store takes an ldtoken result passed through
 * Type.GetTypeFromHandle and whose every load goes straight into that call again. Those calls
 * after the loads are then removed. Run sorts the instructions that touch locals into stores,
 * loads and address-takings. It then checks each stored local against this pattern, and a branch
 * or exception-handler boundary anywhere in it disqualifies the local. Retyping happens as each
 * local qualifies, while removal waits until all locals are checked and ends by recomputing
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

internal static class TypeHandleSlotRecovery
{
    /// <summary>
    /// With removeRedundantCalls false, qualifying locals are still retyped but no instruction is
    /// removed.
    /// </summary>
    public static void Run(CilMethodBody body, bool removeRedundantCalls = true)
    {
        if (body.LocalVariables.Count == 0)
            return;
        if (!HasTypeHandleCall(body))
            return;

        var instructions = body.Instructions;

        var storesByLocal = new Dictionary<CilLocalVariable, List<int>>();
        var loadsByLocal = new Dictionary<CilLocalVariable, List<int>>();
        var hasAddressTakenLocals = new HashSet<CilLocalVariable>();
        var branchTargets = BranchTargets(body);

        for (int i = 0; i < instructions.Count; i++)
        {
            var slot = Slot(body, instructions[i]);
            if (slot == null)
                continue;

            switch (instructions[i].OpCode.Code)
            {
                // A local whose address is taken can change without a stloc, so it is excluded.
                case CilCode.Ldloca:
                case CilCode.Ldloca_S:
                    hasAddressTakenLocals.Add(slot);
                    break;
                case CilCode.Stloc_0:
                case CilCode.Stloc_1:
                case CilCode.Stloc_2:
                case CilCode.Stloc_3:
                case CilCode.Stloc:
                case CilCode.Stloc_S:
                    Add(storesByLocal, slot, i);
                    break;
                default:
                    Add(loadsByLocal, slot, i);
                    break;
            }
        }

        var redundantCalls = new HashSet<CilInstruction>();

        foreach (var (local, stores) in storesByLocal)
        {
            if (hasAddressTakenLocals.Contains(local))
                continue;
            if (IsSystemType(local.VariableType))
                continue;

            TypeSignature? type = null;
            foreach (var store in stores)
            {
                // A jump landing on the store could bring a value the preceding call did not
                // produce.
                if (store < 2 || branchTargets.Contains(instructions[store]))
                {
                    type = null;
                    break;
                }

                if (!IsGetTypeFromHandle(instructions[store - 1], out var method) || instructions[store - 2].OpCode.Code != CilCode.Ldtoken)
                {
                    type = null;
                    break;
                }

                // IsGetTypeFromHandle already limits this return type to System.Type.
                type = method.ReturnType;
            }

            if (type is null)
                continue;

            // Stays empty when the local is never loaded, so the local is retyped with nothing to
            // remove; null marks a load that breaks the pattern.
            List<CilInstruction>? candidate = [];
            if (loadsByLocal.TryGetValue(local, out var loads))
            {
                foreach (var load in loads)
                {
                    // Example: ldloc.1 at index 7 needs the call at index 8, and no jump may land
                    // on that call.
                    if (load + 1 >= instructions.Count || !IsGetTypeFromHandle(instructions[load + 1], out _)
                        || branchTargets.Contains(instructions[load + 1]))
                    {
                        candidate = null;
                        break;
                    }

                    candidate.Add(instructions[load + 1]);
                }
            }

            if (candidate is null)
                continue;

            local.VariableType = type;
            if (removeRedundantCalls)
                foreach (var call in candidate)
                    redundantCalls.Add(call);
        }

        if (redundantCalls.Count == 0)
            return;

        // Removing from the end keeps the indices still to be checked from shifting.
        for (int i = instructions.Count - 1; i >= 0; i--)
            if (redundantCalls.Contains(instructions[i]))
                instructions.RemoveAt(i);

        instructions.CalculateOffsets();
    }

    private static bool HasTypeHandleCall(CilMethodBody body)
    {
        foreach (var instruction in body.Instructions)
            if (IsGetTypeFromHandle(instruction, out _))
                return true;

        return false;
    }

    private static bool IsGetTypeFromHandle(CilInstruction instruction, out MethodSignature signature)
    {
        signature = null!;
        if (instruction.OpCode.Code != CilCode.Call && instruction.OpCode.Code != CilCode.Callvirt)
            return false;
        if (instruction.Operand is not IMethodDescriptor method || method.Name != "GetTypeFromHandle"
            || method.DeclaringType?.FullName != "System.Type"
            || method.Signature is not { } call || call.ReturnType.FullName != "System.Type")
            return false;

        signature = call;
        return true;
    }

    private static bool IsSystemType(TypeSignature? signature) => signature?.FullName == "System.Type";

    /// <summary>
    /// Short forms carry the index in the opcode and long forms in their operand; an index outside
    /// the body's locals gives null.
    /// </summary>
    private static CilLocalVariable? Slot(CilMethodBody body, CilInstruction instruction)
    {
        var index = instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
            CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
            CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
            CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
            CilCode.Ldloc or CilCode.Ldloca or CilCode.Ldloc_S or CilCode.Ldloca_S
                or CilCode.Stloc or CilCode.Stloc_S => (instruction.Operand as CilLocalVariable)?.Index ?? -1,
            _ => -1,
        };

        return index >= 0 && index < body.LocalVariables.Count ? body.LocalVariables[index] : null;
    }

    private static void Add<TKey, TValue>(Dictionary<TKey, List<TValue>> map, TKey key, TValue value) where TKey : notnull
    {
        if (!map.TryGetValue(key, out var values))
            map[key] = values = [];
        values.Add(value);
    }

    /// <summary>
    /// Collects every instruction reachable other than by falling through: single-label targets,
    /// label-list targets and all exception handler boundaries.
    /// </summary>
    private static HashSet<CilInstruction> BranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>();
        foreach (var instruction in body.Instructions)
        {
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Add(label);
                    break;
                case IList<ICilLabel> labels:
                    foreach (var label in labels) Add(label);
                    break;
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            Add(handler.TryStart);
            Add(handler.TryEnd);
            Add(handler.HandlerStart);
            Add(handler.HandlerEnd);
            Add(handler.FilterStart);
        }

        return targets;

        // Labels not bound to an instruction are resolved by offset; null labels and unmatched
        // offsets are skipped.
        void Add(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } instruction })
            {
                targets.Add(instruction);
                return;
            }

            if (label is not null)
            {
                var resolved = body.Instructions.GetByOffset(label.Offset);
                if (resolved != null)
                    targets.Add(resolved);
            }
        }
    }
}
