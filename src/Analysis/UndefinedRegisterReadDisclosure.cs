/*
 * Finds CIL loads of register-derived locals that can run before any store to that local on some
 * path from the method entry. The context overload picks candidate CIL locals whose mapped ISIL
 * locals all come from general-purpose or xmm registers and are not the this pointer, method info,
 * return buffer or parameters. The body overload then walks the instruction graph for each
 * primitive-typed, non-address-taken candidate. Surviving later filters those reads down to ones
 * still present as loads in the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static class UndefinedRegisterReadDisclosure
{
    internal static List<CilInstruction> Collect(
        MethodAnalysisContext context,
        CilMethodBody body,
        IReadOnlyDictionary<LocalVariable, CilLocalVariable> locals)
    {
        // A CIL local qualifies only if every ISIL local mapped onto it passes all the checks, so
        // one parameter or non-register source excludes the whole group.
        var candidates = locals
            .GroupBy(pair => pair.Value)
            .Where(group => group.All(pair =>
                !pair.Key.IsThis
                && !pair.Key.IsMethodInfo
                && !pair.Key.IsReturnBuffer
                && pair.Key.ParameterIndex < 0
                && !context.ParameterLocals.Contains(pair.Key)
                && IsRegister(pair.Key.Register.Name)))
            .Select(group => group.Key);

        return Collect(body, candidates);
    }

    /// <summary>
    /// The root is the text before the first '_': "rax_3" and "xmm12_1" are registers, while
    /// "xmm16" and "eax" are not.
    /// </summary>
    private static bool IsRegister(string name)
    {
        var root = name.Split('_', StringSplitOptions.None)[0];
        return root is "rax" or "rbx" or "rcx" or "rdx" or "rsi" or "rdi"
               or "r8" or "r9" or "r10" or "r11" or "r12" or "r13" or "r14" or "r15"
               || (root.StartsWith("xmm", StringComparison.Ordinal)
                   && int.TryParse(root.AsSpan(3), out var register)
                   && register is >= 0 and < 16);
    }

    internal static List<CilInstruction> Collect(CilMethodBody body, IEnumerable<CilLocalVariable> candidates)
    {
        var result = new List<CilInstruction>();
        // Bodies with exception handlers are not analysed, because the walk below follows only
        // branch operands and fall-through.
        if (body.ExceptionHandlers.Count > 0 || body.Instructions.Count == 0)
            return result;

        var instructions = body.Instructions;
        // Offsets are recomputed so the offset-to-index map agrees with the offsets that branch
        // labels report.
        instructions.CalculateOffsets();
        var indexByOffset = instructions.Select((row, index) => (row.Offset, index)).ToDictionary(pair => pair.Offset, pair => pair.index);
        var addressExposed = new HashSet<CilLocalVariable>(instructions
            .Where(row => row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
            .Select(row => row.GetLocalVariable(body.LocalVariables)));

        foreach (var local in candidates.Distinct())
        {
            // Locals whose address is loaded can be written indirectly, and only the listed
            // primitive types are considered.
            if (addressExposed.Contains(local)
                || local.VariableType.FullName is not ("System.Boolean" or "System.UIntPtr"
                    or "System.Char" or "System.Byte" or "System.SByte" or "System.Int16"
                    or "System.Int32" or "System.Int64" or "System.UInt16" or "System.UInt32"
                    or "System.UInt64" or "System.IntPtr" or "System.Single" or "System.Double"))
            {
                continue;
            }

            // Depth-first walk from instruction 0, with a separate visited set for each candidate.
            var stack = new Stack<int>();
            var visited = new HashSet<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                if (index < 0 || index >= instructions.Count || !visited.Add(index))
                    continue;

                var row = instructions[index];
                // A store ends this path, so loads reachable only after a store are never
                // reported.
                if (row.IsStloc() && row.GetLocalVariable(body.LocalVariables) == local)
                    continue;
                if (row.IsLdloc() && row.GetLocalVariable(body.LocalVariables) == local)
                    result.Add(row);

                // Single-target branches push their target; switch tables push every case target.
                if (row.Operand is ICilLabel label && indexByOffset.TryGetValue(label.Offset, out var target))
                    stack.Push(target);
                if (row.Operand is IList<ICilLabel> labels)
                    foreach (var table in labels)
                        if (indexByOffset.TryGetValue(table.Offset, out target))
                            stack.Push(target);
                // Conditional branches and ordinary instructions also continue to the next
                // instruction; unconditional branches, returns and throws do not.
                if (row.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                    stack.Push(index + 1);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps only reads that are still load-local instructions and still present, by reference, in
    /// the body's instruction list.
    /// </summary>
    internal static List<CilInstruction> Surviving(CilMethodBody body, IEnumerable<CilInstruction> reads)
    {
        return reads.Where(read => read.IsLdloc() && body.Instructions.Any(row => ReferenceEquals(row, read))).ToList();
    }
}
