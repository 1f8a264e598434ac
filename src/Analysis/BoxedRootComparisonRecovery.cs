/*
 * Resolves ISIL calls that compare two boxed value-type locals through a static boolean method of
 * the object root type, replacing the raw call address with that method. The outer Run works only
 * on a 64-bit PE x86 binary whose graph holds a "$boxed-value" marker and calls an address
 * matching a root-type method pointer. It then hands address lookups and native-call checks as
 * delegates to the inner Run, which validates each call and rewrites it. The result reports
 * whether any instruction changed.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Analysis;

internal static class BoxedRootComparisonRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        var application = method.AppContext;
        var graph = method.ControlFlowGraph;
        if (application.Binary is not PE || application.Binary.is32Bit || application.InstructionSet is not X86InstructionSet
            || !graph.Instructions.Any(static row => row.Operands.Contains("$boxed-value")))
        {
            return false;
        }

        var root = application.SystemTypes.SystemObjectType;
        // Several methods can share one native pointer, so each address maps to an array; zero
        // pointers are excluded.
        var entries = root.Methods
            .Where(static target => target.UnderlyingPointer != 0)
            .GroupBy(static target => target.UnderlyingPointer)
            .ToDictionary(static group => group.Key, static group => group.ToArray());
        if (!graph.Instructions.Any(row => row.OpCode == OpCode.Call && row.Operands[0] is ulong address && entries.ContainsKey(address)))
        {
            return false;
        }

        // Keyed by instruction pointer so an ISIL instruction's Address can find its native
        // counterpart.
        var native = X86Utils.Iterate(method).ToDictionary(static row => row.IP);
        // Unknown addresses yield an empty array, so no candidate survives filtering.
        return Run(graph, root, address => entries.GetValueOrDefault(address) ?? [],
            (call, address) => native.TryGetValue(call.Address, out var row) && IsDirectCall(row, address));
    }

    internal static bool IsDirectCall(Iced.Intel.Instruction row, ulong target)
    {
        // Only a rel32 near call straight to the target counts; calls through a register or memory
        // never match.
        return row.Code == Code.Call_rel32_64 && row.NearBranchTarget == target;
    }

    internal static bool Run(ISILControlFlowGraph graph, TypeAnalysisContext root,
        System.Func<ulong, MethodAnalysisContext[]> candidates, System.Func<Instruction, ulong, bool> directCall)
    {
        // Only locals written exactly once are kept, so a local assigned twice is never treated as
        // a box result.
        var definitions = graph.Instructions.Where(static row => row.Destination is LocalVariable)
            .GroupBy(static row => (LocalVariable)row.Destination!).Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single());
        var changed = false;

        bool RootBox(LocalVariable local)
        {
            // The defining call must have five operands: the box helper name, a value type third,
            // and the marker last.
            return ReferenceEquals(local.Type, root) && definitions.TryGetValue(local, out var row)
                && row is { OpCode: OpCode.Call, Operands: [ "il2cpp_value_box", _, TypeAnalysisContext { IsValueType: true }, _, "$boxed-value" ] };
        }

        bool RootMethodUtility(MethodAnalysisContext target)
        {
            return ReferenceEquals(target.DeclaringType, root) && target.IsStatic && target.GenericParameters.Count == 0
                && target.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN && target.Parameters.Count == 2
                && target.Parameters.All(parameter => ReferenceEquals(parameter.ParameterType, root));
        }

        foreach (var instruction in graph.Instructions)
        {
            if (instruction is not
                {
                    // The call must carry exactly five operands, ending in a zero of any integer
                    // width, with a boolean result in rax.
                    OpCode: OpCode.Call, Operands: [ ulong target, LocalVariable result and { Register.Name: "rax", Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN }, LocalVariable left, LocalVariable right,
                        0 or 0u or 0L or 0UL ]
                } || !RootBox(left) || !RootBox(right) || !directCall(instruction, target))
            {
                continue;
            }

            var candidatesForTarget = candidates(target).Where(RootMethodUtility).ToArray();
            // Zero or several fitting methods, such as two static bool(object, object) methods at
            // one pointer, leave the call untouched.
            if (candidatesForTarget is not [var method])
            {
                continue;
            }

            // The operand list shrinks to four, dropping the trailing zero and putting the method
            // where the address was.
            instruction.Operands = [method, result, left, right];
            result.Type = method.ReturnType;
            changed = true;
        }
        return changed;
    }
}
