using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

public static partial class ExceptionHandlerEmission
{
    /// <summary>Whether a local's type is an object reference whose null test is meaningful.</summary>
    private static bool IsKnownReference(TypeSignature? type)
        => type is { IsValueType: false }
           && type.ElementType is ElementType.Class or ElementType.Object or ElementType.String or ElementType.SzArray
               or ElementType.Array or ElementType.GenericInst;

    /// <summary>
    /// A cleanup handler whose last rows are the method's return, shared with the normal path that
    /// branches to it, ends before that return: the return rows move behind a closing
    /// <c>endfinally</c>, so the normal path no longer branches into the handler.
    /// </summary>
    private static void TrimSharedCleanupReturns(ISILControlFlowGraph graph, CilMethodBody body,
        Dictionary<Instruction, List<CilInstruction>> instructionMap, IEnumerable<Instruction> nativeRows)
    {
        var returns = new HashSet<CilInstruction>(ByReference.Instance);
        var rows = nativeRows as ICollection<Instruction> ?? nativeRows.ToList();
        foreach (var (row, emitted) in instructionMap)
            if (row.OpCode == OpCode.Return && (rows.Contains(row) || graph.FindBlockByInstruction(row) != null))
                foreach (var instruction in emitted)
                    returns.Add(instruction);

        foreach (var handler in body.ExceptionHandlers.Where(h => h.HandlerType == CilExceptionHandlerType.Finally).ToList())
        {
            var index = BuildIndexMap(body);
            if (!Bounds(body, index, handler, out var low, out var high)
                || body.Instructions[high].OpCode.Code != CilCode.Ret || !returns.Contains(body.Instructions[high]))
                continue;

            // The shared tail is the return and the one value it returns, both emitted for the return row.
            var start = high > low && PushesOneValue(body.Instructions[high - 1]) && returns.Contains(body.Instructions[high - 1]) ? high - 1 : high;
            var entered = BuildBranchTargets(body, index).Any(edge => edge.To == start && (edge.From < low || edge.From > high));
            if (!entered || start == low)
                continue;

            body.Instructions.Insert(start, new CilInstruction(CilOpCodes.Endfinally));
            handler.HandlerEnd = body.Instructions[start + 1].CreateLabel();
        }
    }

    /// <summary>
    /// Native code runs a <c>finally</c> body once inline on the normal path and once more from the
    /// handler. Where a <c>leave</c> out of the protected range lands on an exact copy of the handler's
    /// rows, the leave goes past the copy, since the emitted handler already runs them.
    /// </summary>
    private static void SkipDuplicatedNormalCleanup(CilMethodBody body, List<CilExceptionHandler> handlers,
        Dictionary<CilInstruction, ulong> address, MethodDefinition definition, Action<string>? note = null)
    {
        foreach (var handler in handlers.Where(h => h.HandlerType == CilExceptionHandlerType.Finally))
        {
            var index = BuildIndexMap(body);
            if (!Bounds(body, index, handler, out var low, out var high)
                || handler.TryStart is not CilInstructionLabel { Instruction: { } tryStart } || !index.TryGetValue(tryStart, out var tryLow)
                || handler.TryEnd is not CilInstructionLabel { Instruction: { } tryEnd } || !index.TryGetValue(tryEnd, out var tryHigh))
                continue;

            // The handler's own rows, without padding and without its closing endfinally.
            var cleanup = Enumerable.Range(low, high - low + 1).Select(i => body.Instructions[i])
                .Where(row => row.OpCode.Code != CilCode.Nop).ToList();
            if (cleanup.Count < 2 || cleanup[^1].OpCode.Code != CilCode.Endfinally)
                continue;
            cleanup.RemoveAt(cleanup.Count - 1);
            if (cleanup.Any(row => row.OpCode.FlowControl is not (CilFlowControl.Next or CilFlowControl.Call)))
                continue;

            for (var i = tryLow; i < tryHigh; i++)
            {
                var leave = body.Instructions[i];
                if (leave.OpCode.Code is not (CilCode.Leave or CilCode.Leave_S)
                    || leave.Operand is not CilInstructionLabel { Instruction: { } target }
                    || !index.TryGetValue(target, out var copyStart)
                    || copyStart is >= 0 && copyStart >= low && copyStart <= high
                    || CopyEnd(body, copyStart, cleanup, address) is not { } after)
                    continue;

                leave.Operand = body.Instructions[after].CreateLabel();
                note?.Invoke($"{definition.FullName}: leave at IL_{leave.Offset:X4} skips {cleanup.Count} duplicated cleanup rows");
            }
        }
    }

    /// <summary>
    /// The index just past an exact copy of <paramref name="cleanup"/> starting at <paramref name="start"/>,
    /// or null. The copy must come from other native rows than the handler, and nothing but the copy's
    /// first row may be a branch target. Its own temporaries may stand for the handler's, one for one, where
    /// nothing outside the copy uses them.
    /// </summary>
    private static int? CopyEnd(CilMethodBody body, int start, List<CilInstruction> cleanup, Dictionary<CilInstruction, ulong> address)
    {
        var targets = FindBranchTargets(body);
        var locals = new Dictionary<CilLocalVariable, CilLocalVariable>();
        bool SameLocal(CilInstruction row, CilInstruction expected) =>
            (row.IsLdloc() && expected.IsLdloc() || row.IsStloc() && expected.IsStloc())
            && row.GetLocalVariable(body.LocalVariables) is { } copied && expected.GetLocalVariable(body.LocalVariables) is { } own
            && (locals.TryGetValue(copied, out var mapped) ? mapped == own : !locals.ContainsValue(own) && locals.TryAdd(copied, own));
        var at = start;
        foreach (var expected in cleanup)
        {
            while (at < body.Instructions.Count && body.Instructions[at].OpCode.Code == CilCode.Nop)
                at++;
            if (at >= body.Instructions.Count)
                return null;

            var row = body.Instructions[at];
            if ((row.OpCode.Code != expected.OpCode.Code || !Equals(row.Operand, expected.Operand)) && !SameLocal(row, expected)
                || at != start && targets.Contains(row)
                || address.TryGetValue(row, out var native) && address.TryGetValue(expected, out var original) && native == original)
                return null;
            at++;
        }

        var end = at;
        if (body.Instructions.Where((row, i) => (i < start || i >= end) && (row.IsLdloc() || row.IsStloc() || row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                && row.GetLocalVariable(body.LocalVariables) is { } local && locals.TryGetValue(local, out var own) && own != local).Any())
            return null;
        return at < body.Instructions.Count ? at : null;
    }
}
