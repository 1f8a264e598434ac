using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Moves the completed-state assignment of an async <c>MoveNext</c> to its completion point.
///
/// This matches a struct state machine with a single <c>catch (Exception)</c> handler. Each exit
/// from its try stores <c>this.&lt;&gt;1__state = -2</c> and leaves to one shared
/// <c>this.&lt;&gt;t__builder.SetResult(); return;</c> outside the protected regions.
///
/// One copy of that assignment goes in ahead of <c>SetResult</c>, and the leaves now jump to it.
/// Their own copies become nops.
/// </summary>
public static class AsyncCompletionSpelling
{
    public static void Run(CilMethodBody body)
    {
        var owner = body.Owner;

        if (owner is not { IsStatic: false } ||
            owner.Name?.Value != "MoveNext" ||
            owner.DeclaringType is not { IsValueType: true } ||
            owner.Signature is not { ReturnType.ElementType: AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void, ParameterTypes.Count: 0 })
            return;

        if (body.ExceptionHandlers.Count != 1)
            return;

        var handler = body.ExceptionHandlers[0];
        if (handler.HandlerType != CilExceptionHandlerType.Exception ||
            handler.FilterStart != null ||
            handler.ExceptionType?.FullName != "System.Exception")
            return;

        var rows = body.Instructions;
        rows.CalculateOffsets();
        if (rows.Count < 3)
            return;

        // The state field is first loaded into a local, and no argument is ever addressed or written.
        if (rows[0].OpCode.Code != CilCode.Ldarg_0 ||
            rows[1].OpCode.Code != CilCode.Ldfld ||
            !rows[2].IsStloc() ||
            rows.Any(r => r.OpCode.Code is CilCode.Ldarga_S or CilCode.Starg_S or CilCode.Ldarga or CilCode.Starg))
            return;

        var tryStart   = IndexOf(handler.TryStart);
        var tryEnd     = IndexOf(handler.TryEnd);
        var handlerEnd = IndexOf(handler.HandlerEnd);
        var handlerRow = IndexOf(handler.HandlerStart);

        if (tryStart != 3 || handlerRow < tryEnd || handlerEnd <= handlerRow)
            return;

        var state = owner.DeclaringType.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>1__state" && f.Signature?.FieldType.ElementType == AsmResolver.PE.DotNet.Metadata.Tables.ElementType.I4);
        var sb    = owner.DeclaringType.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>t__builder");
        if (state == null || sb == null)
            return;

        var targets = EmptyDiscardElimination.CollectBranchTargets(body);

        for (var i = 1; i + 3 < rows.Count; i++)
        {
            if (i >= tryStart && i < tryEnd)
                continue;
            if (i >= handlerRow && i < handlerEnd)
                continue;
            if (rows[i].OpCode.Code != CilCode.Ldarg_0 ||
                rows[i + 1].OpCode.Code != CilCode.Ldflda || !SameField(rows[i + 1].Operand, sb) ||
                rows[i + 2].OpCode.Code != CilCode.Call || rows[i + 2].Operand is not IMethodDescriptor { Name.Value: "SetResult" } sr ||
                sr.Signature is not { HasThis: true, ParameterTypes.Count: 0, ReturnType.ElementType: AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void } ||
                sr.DeclaringType?.FullName != sb.Signature?.FieldType.FullName ||
                rows[i + 3].OpCode.Code != CilCode.Ret)
                continue;

            // The tail is not fallen into, and nothing branches past its first row.
            if (rows[i - 1].OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw) ||
                Enumerable.Range(i + 1, 3).Any(k => targets.Contains(rows[k])))
                continue;

            var entry = rows[i];
            var exits = Enumerable.Range(0, rows.Count).Where(n => Enters(rows[n], entry.Offset)).ToArray();

            // Every way in is a leave out of the try, right after it has stored -2 into the state field.
            if (exits.Length == 0 || exits.Any(n => n < tryStart + 3 || n >= tryEnd || rows[n].OpCode.Code is not (CilCode.Leave or CilCode.Leave_S) ||
                                                 rows[n - 3].OpCode.Code != CilCode.Ldarg_0 || !rows[n - 2].IsLdcI4() || rows[n - 2].GetLdcI4Constant() != -2 ||
                                                 rows[n - 1].OpCode.Code != CilCode.Stfld || !SameField(rows[n - 1].Operand, state) ||
                                                 Enumerable.Range(n - 2, 3).Any(k => targets.Contains(rows[k]))))
                continue;

            var first = exits[0] - 3;
            var run   = rows.Skip(first).Take(3).Select(r => new CilInstruction(r.OpCode, r.Operand)).ToArray();

            foreach (var e in exits)
            {
                rows[e].Operand = new CilInstructionLabel(run[0]);
                for (var k = e - 3; k < e; k++)
                {
                    rows[k].OpCode  = CilOpCodes.Nop;
                    rows[k].Operand = null;
                }
            }

            if (handler.TryEnd?.Offset == entry.Offset)
                handler.TryEnd = new CilInstructionLabel(run[0]);
            if (handler.HandlerEnd?.Offset == entry.Offset)
                handler.HandlerEnd = new CilInstructionLabel(run[0]);

            for (var k = 0; k < run.Length; k++)
                rows.Insert(i + k, run[k]);

            rows.ExpandMacros();
            rows.CalculateOffsets();
            return;
        }

        int IndexOf(ICilLabel? label)
        {
            if (label == null)
                return -1;

            return label.Offset == rows.EndLabel.Offset ? rows.Count : rows.IndexOf(rows.GetByOffset(label.Offset)!);
        }
    }

    private static bool SameField(object? operand, IFieldDescriptor field) =>
        operand is IFieldDescriptor f && f.Signature != null && SignatureComparer.Default.Equals(f, field);

    private static bool Enters(CilInstruction row, int offset) =>
        row.Operand is ICilLabel l && l.Offset == offset ||
        row.Operand is IList<ICilLabel> ls && ls.Any(l => l.Offset == offset);
}
