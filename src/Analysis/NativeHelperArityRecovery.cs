/*
 * Cuts direct calls to known native helper addresses down to a fixed argument count. Helper names
 * map to counts, and the app's key-function addresses are turned into an address-to-count table.
 * That table is cached for the last key-function object seen. Run uses it to strip trailing
 * register operands from matching calls.
 */
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers argument counts for direct calls to bounded IL2CPP API / native helper addresses.
/// </summary>
public static class NativeHelperArityRecovery
{
    /// <summary>
    /// Pairs a built table with the key-function object it came from, so a lookup can tell whether
    /// the table still matches.
    /// </summary>
    private sealed class AddressCache
    {
        public readonly BaseKeyFunctionAddresses KeyFunctions;
        public readonly Dictionary<ulong, int> ArityByAddress;

        public AddressCache(BaseKeyFunctionAddresses keyFunctions, Dictionary<ulong, int> arityByAddress)
        {
            KeyFunctions = keyFunctions;
            ArityByAddress = arityByAddress;
        }
    }

    /// <summary>
    /// Holds only the most recent table; passing a different key-function object replaces it.
    /// </summary>
    private static AddressCache? cache;

    /// <summary>
    /// Argument count per helper name; calls to helpers with no entry here are never trimmed.
    /// </summary>
    private static readonly Dictionary<string, int> ArgumentCounts = new()
    {
        ["il2cpp_codegen_initialize_method"] = 1,
        ["il2cpp_codegen_initialize_runtime_metadata"] = 1,
        ["il2cpp_vm_metadatacache_initializemethodmetadata"] = 1,
        ["il2cpp_runtime_class_init_export"] = 1,
        ["il2cpp_runtime_class_init_actual"] = 1,
        ["il2cpp_object_new"] = 1,
        ["il2cpp_vm_object_new"] = 1,
        ["il2cpp_codegen_object_new"] = 1,
        ["il2cpp_array_new_specific"] = 2,
        ["il2cpp_vm_array_new_specific"] = 2,
        ["SzArrayNew"] = 2,
        ["il2cpp_type_get_object"] = 1,
        ["il2cpp_vm_reflection_get_type_object"] = 1,
        ["il2cpp_string_new"] = 1,
        ["il2cpp_vm_string_new"] = 1,
        ["il2cpp_string_new_wrapper"] = 1,
        ["il2cpp_vm_string_newWrapper"] = 1,
        ["il2cpp_codegen_string_new_wrapper"] = 1,
        ["il2cpp_value_box"] = 2,
        ["il2cpp_vm_object_box"] = 2,
        ["il2cpp_object_unbox"] = 1,
        ["il2cpp_vm_object_unbox"] = 1,
        ["il2cpp_vm_object_is_inst"] = 2,
        ["il2cpp_codegen_object_is_inst"] = 2,
        ["il2cpp_resolve_icall"] = 1,
        ["InternalCalls_Resolve"] = 1
    };

    /// <summary>Argument count known from its native signature, independent of binary addresses.</summary>
    internal static int? KnownIntegerArity(string name)
        => ArgumentCounts.TryGetValue(name, out var count) ? count : null;

    /// <summary>
    /// Address zero counts as unknown and returns null without building the table.
    /// </summary>
    internal static int? KnownIntegerArity(BaseKeyFunctionAddresses functions, ulong target)
        => target != 0 && GetArityByAddress(functions).TryGetValue(target, out var count)
            ? count
            : null;

    public static void Run(MethodAnalysisContext method)
        => Run(method, null);

    internal static void Run(MethodAnalysisContext method, Func<ulong, bool>? boundMethodCertificate)
    {
        if (boundMethodCertificate == null)
            NativeEmbeddedMethodInfoRecovery.TrimCaptures(method);
        else
            NativeEmbeddedMethodInfoRecovery.TrimCaptures(method, boundMethodCertificate);

        var instructions = method.ControlFlowGraph.Instructions;

        bool hasVariableCall = false;
        // Every count in the table is at least 1, so trimming needs more than three operands. A
        // method with no such numeric-target call is left alone without building the table.
        foreach (var ins in instructions)
        {
            if (ins.OpCode == OpCode.Call && ins.Operands.Count > 3 && ins.Operands[0].IsNumeric())
            {
                hasVariableCall = true;
                break;
            }
        }

        if (!hasVariableCall)
            return;

        var arityByAddress = GetArityByAddress(method.AppContext.GetOrCreateKeyFunctionAddresses());

        foreach (var ins in instructions)
        {
            if (ins.OpCode != OpCode.Call || ins.Operands.Count < 2 || !ins.Operands[0].IsNumeric())
                continue;

            if (arityByAddress.TryGetValue((ulong)ins.Operands[0], out var argumentCount))
                TrimCaptures(ins, argumentCount);
        }
    }

    internal static bool TrimCaptures(Instruction call, int arity)
    {
        // Operand 0 is the target and arguments start at index 2, so for arity 1 the first extra
        // operand is index 3; a five-operand call would lose indices 3 and 4.
        var firstExtra = 2 + arity;
        if (arity < 0 || call.OpCode != OpCode.Call || call.Operands.Count <= firstExtra || !call.Operands[0].IsNumeric())
            return false;

        // All or nothing: if any extra operand is not a Register, the call is left unchanged and
        // false is returned.
        for (var argument = firstExtra; argument < call.Operands.Count; argument++)
        {
            if (call.Operands[argument] is not Register)
                return false;
        }

        call.Operands.RemoveRange(firstExtra, call.Operands.Count - firstExtra);
        return true;
    }

    private static Dictionary<ulong, int> GetArityByAddress(BaseKeyFunctionAddresses keyFunctions)
    {
        // Read once into a local so a concurrent replacement of the cache cannot pair one object's
        // check with another's table.
        var current = cache;
        if (current != null && current.KeyFunctions == keyFunctions)
            return current.ArityByAddress;

        var result = new Dictionary<ulong, int>();
        foreach (var pair in keyFunctions.Pairs)
        {
            if (pair.Value == 0 || !ArgumentCounts.TryGetValue(pair.Key, out var count))
                continue;

            // When several helper names share one address, the largest count wins (counts 1 and 2
            // give 2), so no name loses an argument it needs.
            if (!result.TryGetValue(pair.Value, out var existing) || count > existing)
                result[pair.Value] = count;
        }

        cache = new AddressCache(keyFunctions, result);
        return result;
    }
}
