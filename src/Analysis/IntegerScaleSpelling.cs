/*
 * Folds x + x * c, for an int32 parameter x, into x * (c + 1) by turning the second ldarg and the
 * add into nop and raising the constant. Run first collects every branch and exception-handler
 * boundary offset, then slides over the body looking for the five-instruction pattern and returns
 * how many it rewrote.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

internal static class IntegerScaleSpelling
{
    internal static int Run(CilMethodBody body)
    {
        if (body.Owner is not MethodDefinition method)
            return 0;

        var rows = body.Instructions;
        // Offsets must be current before label offsets are compared with instruction offsets
        // below.
        rows.CalculateOffsets();
        var entries = new HashSet<int>();
        foreach (var row in rows)
        {
            if (row.Operand is ICilLabel single)
                entries.Add(single.Offset);
            else if (row.Operand is IEnumerable<ICilLabel> many)
                foreach (var target in many)
                    entries.Add(target.Offset);
        }
        foreach (var handler in body.ExceptionHandlers)
            foreach (var boundary in new ICilLabel?[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
                if (boundary is not null) entries.Add(boundary.Offset);

        var rewritten = 0;
        for (var at = 0; at + 4 < rows.Count; at++)
        {
            if (!rows[at].IsLdarg() || !rows[at + 1].IsLdarg() || !rows[at + 2].IsLdcI4() ||
                rows[at + 3].OpCode.Code != CilCode.Mul || rows[at + 4].OpCode.Code != CilCode.Add)
                continue;

            var argument = rows[at].GetParameter(method.Parameters);
            if (argument is null || argument.ParameterType.ElementType != ElementType.I4 ||
                argument != rows[at + 1].GetParameter(method.Parameters) ||
                Enumerable.Range(at + 1, 4).Any(i => entries.Contains(rows[i].Offset)) ||
                rows.Any(row => row.OpCode.Code is CilCode.Ldarga_S or CilCode.Ldarga &&
                    argument == row.GetParameter(method.Parameters)))
                continue;

            // With c = 3, x + x*3 becomes x*4. If c is int.MaxValue the sum wraps to int.MinValue,
            // which still gives the same result as the unchecked mul and add modulo 2^32.
            var value = rows[at + 2].GetLdcI4Constant() + 1;
            rows[at + 1].OpCode = CilOpCodes.Nop;
            rows[at + 1].Operand = null;
            rows[at + 2].OpCode = CilOpCodes.Ldc_I4;
            rows[at + 2].Operand = value;
            rows[at + 4].OpCode = CilOpCodes.Nop;
            rows[at + 4].Operand = null;
            rewritten++;
        }
        return rewritten;
    }
}
