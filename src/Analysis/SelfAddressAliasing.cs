/*
 * For instance methods on value types, removes locals that only ever hold a copy of the struct the
 * method runs on and are used only by address. A first pass counts the stores to each local,
 * records each store that directly follows ldarg.0 and an ldobj of the declaring type, and notes
 * the locals that are ever loaded by value. For a local whose stores are all such copies and that
 * is never loaded by value, the copy sequences become nops and each ldloca of it becomes ldarg.0.
 */
using System.Collections.Generic;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

public static class SelfAddressAliasing
{
    public static void Run(CilMethodBody body)
    {
        var type = body.Owner.DeclaringType;
        if (type is not { IsValueType: true } || body.Owner.IsStatic)
        {
            return;
        }

        var instructions = body.Instructions;
        // For each local, the indices of the stloc rows that complete an ldarg.0; ldobj Owner;
        // stloc copy.
        var selfStores = new Dictionary<CilLocalVariable, List<int>>();
        var allStores = new Dictionary<CilLocalVariable, int>();
        var valueLoads = new HashSet<CilLocalVariable>();

        for (var i = 0; i < instructions.Count; i++)
        {
            if (LoadedByValue(instructions[i], body) is { } loadedByValue)
            {
                valueLoads.Add(loadedByValue);
            }

            if (Stored(instructions[i], body) is not { } local)
            {
                continue;
            }

            allStores[local] = allStores.GetValueOrDefault(local) + 1;
            if (i < 2 || instructions[i - 2].OpCode.Code != CilCode.Ldarg_0)
            {
                continue;
            }

            if (instructions[i - 1].OpCode.Code != CilCode.Ldobj || !IsOwner(instructions[i - 1].Operand, type))
            {
                continue;
            }

            if (!selfStores.TryGetValue(local, out var group))
            {
                selfStores[local] = group = [];
            }

            group.Add(i);
        }

        foreach (var (local, group) in selfStores)
        {
            // Skipped unless every store of the local is a self copy and it is never read by value
            // with ldloc.
            if (allStores[local] != group.Count || valueLoads.Contains(local))
            {
                continue;
            }

            foreach (var index in group)
            {
                // Indices from the first pass are reused here, which relies on the three rows
                // being turned into nops in place rather than removed.
                instructions[index - 2].ReplaceWithNop();
                instructions[index - 1].ReplaceWithNop();
                instructions[index].ReplaceWithNop();
            }

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S &&
                    instruction.Operand == local)
                {
                    instruction.OpCode = CilOpCodes.Ldarg_0;
                    instruction.Operand = null;
                }
            }
        }
    }

    /// <summary>
    /// Compares only name and namespace.
    /// </summary>
    private static bool IsOwner(object? operand, TypeDefinition owner) =>
        operand is ITypeDescriptor descriptor &&
        descriptor.Name == owner.Name &&
        descriptor.Namespace == owner.Namespace;

    private static CilLocalVariable? Stored(CilInstruction instruction, CilMethodBody body) =>
        instruction.OpCode.Code switch
        {
            CilCode.Stloc or CilCode.Stloc_S => instruction.Operand as CilLocalVariable,
            CilCode.Stloc_0 => At(body, 0),
            CilCode.Stloc_1 => At(body, 1),
            CilCode.Stloc_2 => At(body, 2),
            CilCode.Stloc_3 => At(body, 3),
            _ => null
        };

    private static CilLocalVariable? LoadedByValue(CilInstruction instruction, CilMethodBody body) =>
        instruction.OpCode.Code switch
        {
            CilCode.Ldloc or CilCode.Ldloc_S => instruction.Operand as CilLocalVariable,
            CilCode.Ldloc_0 => At(body, 0),
            CilCode.Ldloc_1 => At(body, 1),
            CilCode.Ldloc_2 => At(body, 2),
            CilCode.Ldloc_3 => At(body, 3),
            _ => null
        };

    /// <summary>
    /// Returns null for an index past the local list, so a short-form ldloc or stloc naming a
    /// missing slot is ignored.
    /// </summary>
    private static CilLocalVariable? At(CilMethodBody body, int index) =>
        body.LocalVariables.Count > index ? body.LocalVariables[index] : null;
}
