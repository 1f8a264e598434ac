/*
 * Removes a local that is stored once and then only loaded, and keeps its value on the evaluation
 * stack instead: the store and one load become nop, and the other loads become dup. The three
 * public entry points choose which locals qualify: reference types, integers stored straight from
 * a call with the same return type, or integers stored from a full-width expression. Run first
 * indexes every access of each local. A candidate must then pass the branch, prefix and
 * stack-balance checks before its instructions are edited in place.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Removes CIL local-propagation noise where one non-aliased local (reference-typed, or an integer
/// for the scalar passes) is stored once and loaded one or more times with an empty evaluation
/// stack around every use. Array and collection assignment sequences such as
/// <c>ldloc arr; dup; stloc arr</c> are deliberately outside this proof.
/// </summary>
public static class ReferenceStackSpelling
{
    public static void Run(CilMethodBody body)
    {
        Run(body, 0);
    }

    public static void RunScalarCalls(CilMethodBody body)
    {
        Run(body, 1);
    }

    public static void RunScalarExpressions(CilMethodBody body)
    {
        Run(body, 2);
    }

    private static void Run(CilMethodBody body, int scalarKind)
    {
        if (body.ExceptionHandlers.Count != 0 || body.LocalVariables.Count == 0)
            return;

        body.Instructions.CalculateOffsets();
        var instructions = body.Instructions;
        // Every label operand, switch tables included, must be an instruction label; any other
        // form makes the pass leave the whole method alone.
        if (instructions.Any(i => i.Operand is ICilLabel label and not CilInstructionLabel ||
                                  i.Operand is IEnumerable<ICilLabel> labels &&
                                  labels.Any(l => l is not CilInstructionLabel)))
            return;

        // Despite its name, this map collects every access of each local, stores and loads alike,
        // in instruction order. A ldloca entry later fails the test that only loads follow the
        // store, so address-taken locals are never touched.
        var stores = new Dictionary<CilLocalVariable, List<int>>();
        for (var i = 0; i < instructions.Count; i++)
        {
            var row = instructions[i];
            if (!row.IsLdloc() && !row.IsStloc() && row.OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S))
                continue;

            CilLocalVariable? local;
            try
            {
                local = row.Operand as CilLocalVariable ?? row.GetLocalVariable(body.LocalVariables);
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }

            // An unresolvable index and a local outside the body's list both end the pass for the
            // whole method, not just for that local.
            if (local is null || !body.LocalVariables.Contains(local))
                return;
            if (!stores.TryGetValue(local, out var list))
                stores[local] = list = new List<int>();
            list.Add(i);
        }

        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        foreach (var (local, loads) in stores)
        {
            // A local qualifies when the kind-specific test holds, its first access is the store,
            // and every later access is a load. A local with only a store reaches
            // BalancedBetweenReads with first == last, which returns false.
            if (scalarKind switch
            {
                    2 => IsFullWidthExpression(body, local, loads[0]),
                    1 => IsFullWidthCallResult(body, local, loads[0]),
                    _ => IsReference(local.VariableType),
                } && instructions[loads[0]].IsStloc() &&
                !loads.Skip(1).Any(i => !instructions[i].IsLdloc()))
            {
                var first = loads[0];
                var last = loads[^1];
                // A store with a prefix instruction (Meta flow control) in front of it is not
                // rewritten.
                if (first > 0 && instructions[first - 1].OpCode.FlowControl == CilFlowControl.Meta)
                    continue;
                // No branch may enter or leave the region between the store and the last read.
                if (Enumerable.Range(first, last - first + 1).Any(i =>
                        targets.Contains(instructions[i]) ||
                        instructions[i].OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next) ||
                        instructions[i].OpCode.Code == CilCode.Jmp))
                    continue;

                // Adjacent case: stloc; ldloc; ldloc; ldloc becomes nop; nop; dup; dup. This gives
                // the same three copies at the same peak depth as before, so MaxStack is left
                // unchanged.
                if (loads.Count > 2 && last - first == loads.Count - 1)
                {
                    Nop(instructions[first]);
                    Nop(instructions[loads[1]]);
                    foreach (var load in loads.Skip(2))
                        Duplicate(instructions[load]);
                    continue;
                }

                // In the general case the value stays on the stack beneath everything between the
                // reads, so MaxStack grows by one. At ushort.MaxValue that increment would
                // overflow, so the local is skipped.
                if (body.MaxStack == ushort.MaxValue ||
                    !BalancedBetweenReads(body, local, first, last))
                    continue;

                // Example: stloc V; ldloc V; callvirt void M(); ldloc V becomes nop; dup;
                // callvirt; nop. dup gives the call its copy, and the kept original serves as the
                // value of the last read.
                Nop(instructions[first]);
                foreach (var load in loads.Skip(1).Take(loads.Count - 2))
                    Duplicate(instructions[load]);
                Nop(instructions[last]);
                body.MaxStack++;
            }
        }
    }

    /// <summary>
    /// Walks from the first load to the last and tracks depth as the net pushes above the kept
    /// value. It returns true only at the last load with depth 0. Any load of the local at nonzero
    /// depth, a pop that reaches below the start, a negative or throwing pop count, or first &gt;=
    /// last all give false.
    /// </summary>
    internal static bool BalancedBetweenReads(
        CilMethodBody body,
        CilLocalVariable local,
        int first,
        int last,
        int relocatedDuplicate = -1)
    {
        var depth = 0;
        for (var i = first + 1; i <= last; i++)
        {
            var row = body.Instructions[i];
            // The relocated duplicate stands in for the LOCAL value and is not counted.
            if (i == relocatedDuplicate && row.OpCode.Code == CilCode.Dup)
                continue;
            // If the value stored in LOCAL is below this load, the load would consume or observe
            // it instead of the duplicate produced by the first ordinary load.
            if (row.IsLdloc() && row.GetLocalVariable(body.LocalVariables) == local && depth != 0)
                return false;
            if (i == last)
                return true;
            try
            {
                var pops = row.GetStackPopCount(body);
                var pushes = row.GetStackPushCount();
                if (pops < 0 || pops > depth)
                    return false;
                depth += pushes - pops;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    // Only locals whose first store is a full-width value: a conversion to the local's width, or
    // a chain of argument and local loads, integer constants and integer operations of matching
    // width.
    private static bool IsFullWidthExpression(CilMethodBody body, CilLocalVariable local, int store)
    {
        // A width of 0 means the local is not a 32- or 64-bit integer. A conversion just before
        // the store settles the result by its target width; otherwise the store must follow an
        // integer operation.
        var width = IntegerWidth(local.VariableType);
        if (width == 0 || store == 0)
            return false;
        var last = body.Instructions[store - 1].OpCode.Code switch
        {
            CilCode.Conv_I4 or CilCode.Conv_U4 or CilCode.Conv_Ovf_I4_Un or
                CilCode.Conv_Ovf_U4_Un or CilCode.Conv_Ovf_I4 or CilCode.Conv_Ovf_U4 => 32,
            CilCode.Conv_I8 or CilCode.Conv_U8 or CilCode.Conv_Ovf_I8_Un or
                CilCode.Conv_Ovf_U8_Un or CilCode.Conv_Ovf_I8 or CilCode.Conv_Ovf_U8 => 64,
            _ => 0,
        };
        if (last != 0)
            return last == width;
        if (!IsIntegerOperation(body.Instructions[store - 1].OpCode.Code))
            return false;
        try
        {
            var cursor = store - 1;
            return ExpressionWidth(body, ref cursor, 0) == width;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the expression backwards from cursor: an operator's right operand is the nearest
    /// value, then its left. Leaves give their type's width, neg and not pass their operand's width
    /// through, and binary operators need equal nonzero widths. Example: ldarg int a; ldc.i4 1;
    /// add; stloc int x gives right 32 and left 32, so 32, which matches x. Anything else, or
    /// nesting deeper than 64, gives 0.
    /// </summary>
    private static int ExpressionWidth(CilMethodBody body, ref int cursor, int depth)
    {
        if (cursor < 0 || depth > 64)
            return 0;
        var row = body.Instructions[cursor--];
        if (row.IsLdcI4())
            return 32;
        if (row.OpCode.Code == CilCode.Ldc_I8)
            return 64;
        if (row.IsLdarg() && body.Owner is { } owner)
            return IntegerWidth(row.GetParameter(owner.Parameters)?.ParameterType);
        if (row.IsLdloc())
        {
            var local = row.Operand as CilLocalVariable ?? row.GetLocalVariable(body.LocalVariables);
            return local is null ? 0 : IntegerWidth(local.VariableType);
        }
        if (!IsIntegerOperation(row.OpCode.Code))
            return 0;
        var right = ExpressionWidth(body, ref cursor, depth + 1);
        if (row.OpCode.Code is CilCode.Neg or CilCode.Not)
            return right;
        var left = ExpressionWidth(body, ref cursor, depth + 1);
        return left != 0 && left == right ? left : 0;
    }

    private static bool IsIntegerOperation(CilCode code) =>
        code is CilCode.Add or CilCode.Sub or CilCode.Mul or
            CilCode.And or CilCode.Or or CilCode.Xor or
            CilCode.Neg or CilCode.Not;

    private static int IntegerWidth(TypeSignature? type) =>
        type is CorLibTypeSignature { ElementType: ElementType.I4 or ElementType.U4 } ? 32 :
        type is CorLibTypeSignature { ElementType: ElementType.I8 or ElementType.U8 } ? 64 :
        0;

    private static bool IsFullWidthCallResult(CilMethodBody body, CilLocalVariable local, int store)
    {
        // Accepts only a 32- or 64-bit integer local stored directly from a call whose declared
        // return type equals the local's type.
        if (local.VariableType is not CorLibTypeSignature { ElementType: ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 } ||
            store <= 0 ||
            body.Instructions[store - 1].OpCode.Code is not (CilCode.Call or CilCode.Callvirt) ||
            body.Instructions[store - 1].Operand is not IMethodDescriptor { Signature: { } signature } ||
            signature.ReturnType is not { } returnType)
            return false;
        return SignatureComparer.Default.Equals(returnType, local.VariableType);
    }

    /// <summary>
    /// Arrays, string, object, and non-value class or generic instance types count as references;
    /// generic parameters, pointers and other signatures do not.
    /// </summary>
    private static bool IsReference(TypeSignature type) =>
        type is SzArrayTypeSignature or ArrayTypeSignature ||
        type is CorLibTypeSignature { ElementType: ElementType.String or ElementType.Object } ||
        type is TypeDefOrRefSignature { IsValueType: false } ||
        type is GenericInstanceTypeSignature { IsValueType: false };

    /// <summary>
    /// Rewriting the opcode and operand in place keeps the instruction object, so labels that point
    /// at it and the indexes in loads stay valid.
    /// </summary>
    private static void Nop(CilInstruction row)
    {
        row.OpCode = CilOpCodes.Nop;
        row.Operand = null;
    }

    private static void Duplicate(CilInstruction row)
    {
        row.OpCode = CilOpCodes.Dup;
        row.Operand = null;
    }
}
