using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

public static class UnsignedComparisonRendering
{
    public static void FoldSwitchGuards(CilMethodBody body, bool guardsExceptions = false)
    {
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return;

        // A bounds check ahead of a switch on an argument is folded into the switch when the
        // check's target and every switch case lead straight to a return.
        HashSet<CilInstruction> switchBranchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        for (int i = body.Instructions.Count - 1; i >= 2; i--)
        {
            var switchRows = body.Instructions;
            // An argument load two rows back, a switch two rows on.
            if (i + 2 >= switchRows.Count || !switchRows[i - 2].IsLdarg() ||
                switchRows[i + 2].Operand is not IList<ICilLabel> targets)
                continue;

            // The check's own target must run straight to a return, and so must every case.
            if (switchRows[i].Operand is not CilInstructionLabel { Instruction: { } outerDefault } ||
                !StraightReturn(body, outerDefault))
                continue;

            bool rejoin = targets.All(label => label is CilInstructionLabel { Instruction: { } entry } && StraightReturn(body, entry));
            if (!rejoin)
                continue;

            TryFoldSwitch(body, i, switchBranchTargets);
        }

        body.Instructions.CalculateOffsets();
    }

    // True if the code from `entry`, through plain and call instructions only, reaches a `ret`.
    private static bool StraightReturn(CilMethodBody body, CilInstruction entry)
    {
        bool reached = false;
        foreach (var instruction in body.Instructions)
        {
            if (ReferenceEquals(instruction, entry))
                reached = true;
            if (!reached)
                continue;

            if (instruction.OpCode.FlowControl == CilFlowControl.Return)
                return true;

            if (instruction.OpCode.FlowControl != CilFlowControl.Call &&
                instruction.OpCode.FlowControl != CilFlowControl.Next)
                return false;
        }

        return false;
    }

    public static void Run(CilMethodBody body, bool guardsExceptions = false)
    {
        // Bodies with protected regions are left as they are.
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return;

        var rows = body.Instructions;
        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        var proof = new RangeProof(body, targets);

        for (int i = rows.Count - 1; i >= 2; i--)
        {
            if (Signed(rows[i].OpCode.Code) is not { } signed)
                continue;

            if (
                TryFoldSwitch(body, i, targets) ||
                TryEnumMembership(body, i, targets) ||
                TryZeroTest(body, i, proof, targets, out _, out _))
                continue;

            int start = proof.ExpressionStart(i - 1);
            int leftStart = proof.ExpressionStart(start - 1);
            if (leftStart < 0 ||
                Enumerable.Range(leftStart + 1, i - leftStart).Any(k => targets.Contains(rows[k])) ||
                IsNarrowEnum(i - 1) || IsNarrowEnum(start - 1))
                continue;

            int width = proof.Nonnegative(i - 1);
            if (width is 0 || width != proof.Nonnegative(start - 1))
                continue;

            rows[i].OpCode = signed;
        }

        rows.CalculateOffsets();

        bool IsNarrowEnum(int index) =>
            TypeOf(body, index) is { ElementType: ElementType.ValueType } &&
            Underlying(TypeOf(body, index), body)?.ElementType is ElementType.U1 or ElementType.U2;
    }

    public static void NormalizeZeroTests(CilMethodBody body)
    {
        // An unsigned comparison against a zero literal becomes a plain brtrue/brfalse; the
        // literal's load turns into a nop.
        var targets = EmptyDiscardElimination.CollectBranchTargets(body);
        var proof = new RangeProof(body, targets);
        var rows = body.Instructions;

        for (int i = rows.Count - 1; i >= 2; i--)
        {
            if (!TryZeroTest(body, i, proof, targets, out int zero, out var branch))
                continue;

            rows[zero].OpCode = CilOpCodes.Nop;
            rows[zero].Operand = null;
            rows[i].OpCode = branch;
        }

        rows.CalculateOffsets();
    }

    // An unsigned branch against zero is a zero test: `x > 0` and `0 < x` become brtrue,
    // `x <= 0` and `0 >= x` become brfalse.
    private static bool TryZeroTest(
        CilMethodBody body, int index, RangeProof proof, HashSet<CilInstruction> targets,
        out int zero, out CilOpCode branch)
    {
        zero = -1;
        branch = default;
        var rows = body.Instructions;

        bool zeroLeft = rows[index].OpCode.Code is CilCode.Bge_Un_S or CilCode.Blt_Un_S or CilCode.Bge_Un or CilCode.Blt_Un;
        if (!zeroLeft && rows[index].OpCode.Code is not (
                CilCode.Bgt_Un_S or CilCode.Ble_Un_S or CilCode.Bgt_Un or CilCode.Ble_Un))
            return false;

        int rightStart = proof.ExpressionStart(index - 1);
        int first = proof.ExpressionStart(rightStart - 1);
        if (first < 0 || Enumerable.Range(first + 1, index - first).Any(k => targets.Contains(rows[k])))
            return false;

        // For bge.un and blt.un the literal is the left operand, for bgt.un and ble.un the right.
        zero = zeroLeft ? rightStart - 1 : index - 1;
        int value = zeroLeft ? index - 1 : rightStart - 1;
        int width = rows[zero].IsLdcI4() && rows[zero].GetLdcI4Constant() == 0 ? 32 :
            rows[zero].OpCode.Code is CilCode.Ldc_I8 && rows[zero].Operand is long zero64 && zero64 == 0 ? 64 : 0;

        if (width is 0 || IntegerWidth(body, value) != width)
            return false;

        bool nonzero = rows[index].OpCode.Code is CilCode.Bgt_Un_S or CilCode.Blt_Un_S or CilCode.Bgt_Un or CilCode.Blt_Un;
        bool shortForm = rows[index].OpCode.OperandType == CilOperandType.ShortInlineBrTarget;
        branch = nonzero
            ? (shortForm ? CilOpCodes.Brtrue_S : CilOpCodes.Brtrue)
            : (shortForm ? CilOpCodes.Brfalse_S : CilOpCodes.Brfalse);
        return true;
    }

    // The width of the integer a row leaves on the stack: 32 or 64 bits, or 0 when unknown.
    private static int IntegerWidth(CilMethodBody body, int index)
    {
        var row = body.Instructions[index];
        if (row.IsLdcI4())
            return 32;

        if (row.OpCode.Code is CilCode.Ldc_I8 or CilCode.Conv_I8 or CilCode.Conv_U8)
            return 64;

        if (row.OpCode.Code is CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_U4 or CilCode.Conv_U2 or CilCode.Conv_U1)
            return 32;

        return Underlying(TypeOf(body, index), body)?.ElementType switch
        {
            ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or
                ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 => 32,
            ElementType.I8 or ElementType.U8 => 64,
            _ => 0
        };
    }

    // `x > n - 1` ahead of an n-case switch on the same value, whose target runs the same code
    // as the switch's fall-through: the check goes and the fall-through branches to its target.
    private static bool TryFoldSwitch(CilMethodBody body, int i, HashSet<CilInstruction> targets)
    {
        var rows = body.Instructions;
        if (rows[i].OpCode.Code is not (CilCode.Bgt_Un_S or CilCode.Bgt_Un) ||
            i + 3 >= rows.Count ||
            rows[i + 2].OpCode.Code != CilCode.Switch ||
            rows[i + 2].Operand is not IList<ICilLabel> arms || arms.Count == 0 ||
            rows[i - 1].IsLdcI4() is not true || rows[i - 1].GetLdcI4Constant() != arms.Count - 1 ||
            !SameLoad(body, rows[i - 2], rows[i + 1]) ||
            !IsInt32(TypeOf(body, i - 2), body) ||
            Enumerable.Range(i - 1, 4).Any(k => targets.Contains(rows[k])) ||
            rows[i].Operand is not CilInstructionLabel { Instruction: { } followup } ||
            !SameDefault(body, followup, rows[i + 3]))
            return false;

        rows[i - 2].OpCode = CilOpCodes.Nop;
        rows[i - 2].Operand = null;
        rows.RemoveAt(i);
        rows.RemoveAt(i - 1);
        rows.Insert(i + 1, new CilInstruction(CilOpCodes.Br, new CilInstructionLabel(followup)));
        return true;
    }

    // An unsigned range check `(x - offset) < n` on an enum value becomes one equality branch
    // per value in the range, when each of them is a declared member of the enum.
    private static bool TryEnumMembership(CilMethodBody body, int i, HashSet<CilInstruction> targets)
    {
        var rows = body.Instructions;
        if (rows[i].OpCode.FlowControl != CilFlowControl.ConditionalBranch || rows[i].Operand is not CilInstructionLabel { Instruction: { } noFlag } || i + 1 >= rows.Count || !rows[i - 1].IsLdcI4())
            return false;

        int flag = rows[i - 1].GetLdcI4Constant();
        bool exclusive = rows[i].OpCode.Code is CilCode.Bge_Un_S or CilCode.Blt_Un_S or CilCode.Bge_Un or CilCode.Blt_Un;
        long steps = (long)flag - (exclusive ? 1 : 0);
        if (flag <= 0 || steps is < 0 or > 7)
            return false;

        int start = i - 2;
        int offset = 0;
        var narrowing = rows[start].OpCode.Code;
        bool narrowed = narrowing is CilCode.Conv_U2 or CilCode.Conv_U1;
        if (narrowed)
            start--;
        if (start >= 2 && rows[start].OpCode.Code == CilCode.Sub && rows[start - 1].IsLdcI4())
        {
            offset = rows[start - 1].GetLdcI4Constant();
            start -= 2;
        }
        else if (narrowed)
        {
            return false;
        }

        if (start < 0 ||
            (!rows[start].IsLdarg() && !rows[start].IsLdloc()) ||
            EnumDefinition(TypeOf(body, start), body) is not { } definition)
            return false;

        var width = Underlying(TypeOf(body, start), body)?.ElementType;
        int limit = width switch
        {
            ElementType.U1 => byte.MaxValue,
            ElementType.U2 => ushort.MaxValue,
            ElementType.I4 => int.MaxValue,
            _ => -1
        };

        if (offset < 0 || offset + steps > limit ||
            narrowed && width != (narrowing == CilCode.Conv_U1 ? ElementType.U1 : ElementType.U2) ||
            Enumerable.Range(start + 1, i - start).Any(k => targets.Contains(rows[k])))
            return false;

        if (rows[start].IsLdloc() && rows[start].GetLocalVariable(body.LocalVariables) is { } slot &&
            !rows.Any(r => r.IsStloc() && ReferenceEquals(r.GetLocalVariable(body.LocalVariables), slot)))
            return false;

        var declared = new HashSet<int>();
        try
        {
            // Reading a constant's blob can throw on malformed metadata; the check then stays.
            foreach (var f in definition.Fields.Where(f => f.IsStatic && f.IsLiteral))
            {
                if (f.Constant?.Value is not DataBlobSignature blob ||
                    blob.InterpretData(f.Constant.Type) is not { } raw)
                    continue;

                switch (raw)
                {
                    case int value:
                        declared.Add(value);
                        break;
                    case byte value:
                        declared.Add(value);
                        break;
                    case ushort value:
                        declared.Add(value);
                        break;
                }
            }
        }
        catch
        {
            return false;
        }

        // Every value in the tested range must be a declared member of the enum.
        if (!Enumerable.Range(offset, (int)steps + 1).All(declared.Contains))
            return false;

        bool branchesOutside = rows[i].OpCode.Code is CilCode.Bge_Un_S or CilCode.Bgt_Un_S or CilCode.Bge_Un or CilCode.Bgt_Un;
        var ifSet = new CilInstructionLabel(branchesOutside ? rows[i + 1] : noFlag);
        var ifClear = new CilInstructionLabel(branchesOutside ? noFlag : rows[i + 1]);
        var reader = rows[start];
        var tests = new List<CilInstruction>();
        for (int bit = 0; bit <= steps; bit++)
        {
            if (bit != 0)
                tests.Add(new CilInstruction(reader.OpCode, reader.Operand));
            tests.Add(new CilInstruction(CilOpCodes.Ldc_I4, offset + bit));
            tests.Add(new CilInstruction(CilOpCodes.Beq, ifSet));
        }
        tests.Add(new CilInstruction(CilOpCodes.Br, ifClear));

        for (int k = i; k > start; k--) rows.RemoveAt(k);
        for (int k = 0; k < tests.Count; k++) rows.Insert(start + 1 + k, tests[k]);
        return true;
    }

    // Two loads of the same local or of the same parameter.
    private static bool SameLoad(CilMethodBody body, CilInstruction a, CilInstruction b) =>
        a.IsLdloc() && b.IsLdloc() && ReferenceEquals(a.GetLocalVariable(body.LocalVariables), b.GetLocalVariable(body.LocalVariables)) ||
        a.IsLdarg() && b.IsLdarg() && body.Owner is { } owner && ReferenceEquals(a.GetParameter(owner.Parameters), b.GetParameter(owner.Parameters));

    // Whether two paths run the same code: nops and unconditional branches are skipped, the
    // rows must match by opcode and operand, until the paths meet or return or throw alike.
    // At most 32 rows are compared.
    private static bool SameDefault(CilMethodBody body, CilInstruction a, CilInstruction b)
    {
        var positions = new Dictionary<CilInstruction, int>(ExceptionHandlerEmission.ByReference.Instance);
        for (int k = 0; k < body.Instructions.Count; k++)
            positions[body.Instructions[k]] = k;

        if (!positions.TryGetValue(a, out int first) || !positions.TryGetValue(b, out int second))
            return false;

        // Advance through nops and unconditional branches to the next other row, or report
        // false when that takes more than 32 hops, leaves the method or hits an unknown target.
        bool Step(ref int index)
        {
            for (int steps = 0; steps < 32 && index >= 0 && index < body.Instructions.Count; steps++)
            {
                var at = body.Instructions[index];
                if (at.OpCode.Code == CilCode.Nop) index++;
                else if (at.OpCode.Code is not (CilCode.Br or CilCode.Br_S)) return true;
                else if (at.Operand is not CilInstructionLabel { Instruction: { } target } ||
                         !positions.TryGetValue(target, out index)) return false;
            }
            return false;
        }

        for (int steps = 0; steps < 32; steps++)
        {
            if (!Step(ref first) || !Step(ref second))
                return false;

            if (first == second)
                return true;

            var x = body.Instructions[first];
            var y = body.Instructions[second];
            if (x.OpCode != y.OpCode || !Same(x.Operand, y.Operand))
                return false;

            if (x.OpCode.FlowControl is CilFlowControl.Return or CilFlowControl.Throw)
                return true;

            if (x.OpCode.FlowControl is not CilFlowControl.Call and not CilFlowControl.Next)
                return false;

            first++;
            second++;
        }

        return false;
    }

    // `switch (x + -n)` becomes `switch (x - n)`.
    public static void UnbiasSwitches(CilMethodBody body, bool guardsExceptions = false)
    {
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return;

        var rows = body.Instructions;
        var references = EmptyDiscardElimination.CollectBranchTargets(body);

        for (int i = 3; i < rows.Count; i++)
        {
            if (rows[i].OpCode.Code != CilCode.Switch ||
                rows[i - 1].OpCode.Code != CilCode.Add ||
                rows[i - 2].IsLdcI4() != true)
            {
                continue;
            }

            int bias = rows[i - 2].GetLdcI4Constant();
            if (bias is >= 0 or int.MinValue)
                continue;

            // The biased operand must be a small integer or an enum over one.
            if (!IsInt32(TypeOf(body, i - 3), body))
                continue;

            // Never rewrite rows that a branch enters.
            if (references.Contains(rows[i - 2]) ||
                references.Contains(rows[i - 1]) ||
                references.Contains(rows[i]))
                continue;

            int positive = -bias;
            rows[i - 2].OpCode = CilOpCodes.Ldc_I4;
            rows[i - 2].Operand = positive;
            rows[i - 1].OpCode = CilOpCodes.Sub;
        }

        rows.CalculateOffsets();
    }

    // An unsigned range check of a signed 32-bit local or argument against a positive constant
    // becomes a sign test, which sends a negative value the out-of-range way, followed by the
    // same comparison in signed form.
    public static void RenderSignedIntervals(CilMethodBody body, bool guardsExceptions = false)
    {
        if (guardsExceptions || body.ExceptionHandlers.Count != 0)
            return;

        var rows = body.Instructions;
        var references = EmptyDiscardElimination.CollectBranchTargets(body);
        for (int i = rows.Count - 2; i >= 2; i--)
        {
            if (rows[i].OpCode.FlowControl != CilFlowControl.ConditionalBranch ||
                Signed(rows[i].OpCode.Code) is not { } signed ||
                rows[i].Operand is not CilInstructionLabel { Instruction: { } sufficient } ||
                !rows[i - 1].IsLdcI4() ||
                rows[i - 1].GetLdcI4Constant() <= 0 ||
                (!rows[i - 2].IsLdarg() && !rows[i - 2].IsLdloc()) ||
                TypeOf(body, i - 2) is not { ElementType: ElementType.I4 } ||
                references.Contains(rows[i - 1]) ||
                references.Contains(rows[i]))
                continue;

            if (rows[i - 2].IsLdloc() && rows[i - 2].GetLocalVariable(body.LocalVariables) is { } slot &&
                !rows.Any(r => r.IsStloc() && ReferenceEquals(r.GetLocalVariable(body.LocalVariables), slot)))
                continue;

            bool greater = rows[i].OpCode.Code is CilCode.Bge_Un_S or CilCode.Bgt_Un_S or
                CilCode.Bge_Un or CilCode.Bgt_Un;
            int bias = rows[i - 1].GetLdcI4Constant();
            var load = new CilInstruction(rows[i - 2].OpCode, rows[i - 2].Operand);
            var successor = rows[i + 1];
            rows[i - 1].OpCode = CilOpCodes.Ldc_I4_0;
            rows[i - 1].Operand = null;
            rows[i].OpCode = CilOpCodes.Blt;
            rows[i].Operand = new CilInstructionLabel(greater ? sufficient : successor);
            rows.Insert(i + 1, load);
            rows.Insert(i + 2, new CilInstruction(CilOpCodes.Ldc_I4, bias));
            rows.Insert(i + 3, new CilInstruction(signed, new CilInstructionLabel(sufficient)));
        }

        rows.CalculateOffsets();
    }

    // The signed counterpart of an unsigned comparison or branch.
    private static CilOpCode? Signed(CilCode code) => code switch
    {
        CilCode.Cgt_Un => CilOpCodes.Cgt,
        CilCode.Clt_Un => CilOpCodes.Clt,
        CilCode.Bgt_Un or CilCode.Bgt_Un_S => CilOpCodes.Bgt,
        CilCode.Bge_Un or CilCode.Bge_Un_S => CilOpCodes.Bge,
        CilCode.Blt_Un or CilCode.Blt_Un_S => CilOpCodes.Blt,
        CilCode.Ble_Un or CilCode.Ble_Un_S => CilOpCodes.Ble,
        _ => null
    };

    // The declared type of the value a local or argument load, field read or call leaves on
    // the stack; null for anything else.
    private static TypeSignature? TypeOf(CilMethodBody body, int index)
    {
        if (index < 0)
            return null;

        var row = body.Instructions[index];
        if (row.IsLdloc())
            return row.GetLocalVariable(body.LocalVariables)?.VariableType;

        if (row.IsLdarg() && body.Owner is { } owner)
            return row.GetParameter(owner.Parameters)?.ParameterType;

        return row.OpCode.Code switch
        {
            CilCode.Ldfld or CilCode.Ldsfld => (row.Operand as IFieldDescriptor)?.Signature?.FieldType,
            CilCode.Call or CilCode.Callvirt => (row.Operand as IMethodDescriptor)?.Signature?.ReturnType,
            _ => null
        };
    }

    // An enum's underlying type; other types come back unchanged.
    private static TypeSignature? Underlying(TypeSignature? type, CilMethodBody body) =>
        type is null or not { ElementType: ElementType.ValueType } ? type :
        EnumDefinition(type, body) is not { } definition ? null :
        definition.Fields.FirstOrDefault(f => !f.IsStatic)?.Signature?.FieldType;

    // The enum definition behind a value type, resolved through the module's runtime context
    // when only a reference is at hand.
    private static TypeDefinition? EnumDefinition(TypeSignature? type, CilMethodBody body)
    {
        if (type is null or not { ElementType: ElementType.ValueType })
            return null;

        var reference = type.GetUnderlyingTypeDefOrRef();
        TypeDefinition? definition = reference as TypeDefinition;
        try
        {
            if (definition is null && body.Owner?.DeclaringModule is { } module && reference is not null)
                module.RuntimeContext.ResolveType(reference, module, out definition);
        }
        catch
        {
            // A type that cannot be resolved is not treated as an enum.
            return null;
        }

        return definition is { IsEnum: true } ? definition : null;
    }

    private static bool IsInt32(TypeSignature? type, CilMethodBody body) =>
        Underlying(type, body)?.ElementType is ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4;

    // Operands are the same when they are equal or, for fields, have the same signature.
    internal static bool Same(object first, object? second) =>
        first is IFieldDescriptor { Signature: not null } f && second is IFieldDescriptor { Signature: not null } s
            ? SignatureComparer.Default.Equals(f, s)
            : Equals(first, second);

    private sealed class RangeProof
    {
        private readonly HashSet<CilInstruction> _switchBranchTargets;
        private readonly CilMethodBody _body;

        public RangeProof(CilMethodBody body, HashSet<CilInstruction> targets) { _body = body; _switchBranchTargets = targets; }

        // The first row of the expression whose last row is `last`, found by walking back
        // until its one value is accounted for; -1 when a branch or an unknown row comes first.
        public int ExpressionStart(int last)
        {
            int depth = 1;
            for (int i = last; i >= 0; i--)
            {
                if (_body.Instructions[i] is not { OpCode.FlowControl: CilFlowControl.Next or CilFlowControl.Call } at)
                    return -1;

                int pops, pushes;
                try
                {
                    pops = at.GetStackPopCount(_body);
                    pushes = at.GetStackPushCount();
                }
                catch
                {
                    // A row whose stack effect cannot be read ends the search.
                    return -1;
                }

                if (pops < 0 || pushes > depth)
                    return -1;

                depth += pops - pushes;

                if (depth == 0)
                    return i;
            }

            return -1;
        }

        // The width, 32 or 64, of a value proven not to be negative; 0 without such proof.
        public int Nonnegative(int index, int depth = 0)
        {
            if (index < 0 || depth > 6)
                return 0;

            var rows = _body.Instructions;
            var row = rows[index];
            if (row.IsLdcI4())
                return row.GetLdcI4Constant() < 0 ? 0 : 32;

            if (row.OpCode.Code is CilCode.Ldc_I8)
                return row.Operand is long v && v >= 0 ? 64 : 0;

            if (row.OpCode.Code is CilCode.Ldind_U1 or CilCode.Ldind_U2 or CilCode.Ldelem_U1 or CilCode.Ldelem_U2 or CilCode.Conv_U1 or CilCode.Conv_U2)
                return 32;

            // A conversion of a non-negative value, or of an array's length.
            if (row.OpCode.Code is CilCode.Conv_I4 or CilCode.Conv_I8 or CilCode.Conv_U4 or CilCode.Conv_U8)
            {
                bool arrayLength = index >= 2 && rows[index - 1].OpCode.Code == CilCode.Ldlen &&
                    TypeOf(_body, index - 2) is { ElementType: ElementType.SzArray };

                if (!arrayLength && Nonnegative(index - 1, depth + 1) != 32)
                    return 0;

                return row.OpCode.Code is CilCode.Conv_I8 or CilCode.Conv_U8 ? 64 : 32;
            }

            if (row.IsLdloc() && row.GetLocalVariable(_body.LocalVariables) is { } slot)
            {
                int declared = Underlying(slot.VariableType, _body)?.ElementType switch
                {
                    ElementType.Boolean or ElementType.Char or ElementType.U1 or ElementType.U2 or ElementType.I4 or ElementType.U4 => 32,
                    ElementType.I8 or ElementType.U8 => 64,
                    _ => 0
                };

                // Without zero-initialised locals, or once the local's address is taken, its
                // stores no longer tell its value.
                if (!_body.InitializeLocals ||
                    rows.Any(r => r.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca && ReferenceEquals(r.Operand, slot)))
                    return 0;

                // Every store must put a non-negative value of the declared width.
                int width = 0;
                for (int k = 0; k < rows.Count; k++)
                {
                    if (!rows[k].IsStloc() || !ReferenceEquals(rows[k].GetLocalVariable(_body.LocalVariables), slot))
                        continue;

                    if (k is 0 || _switchBranchTargets.Contains(rows[k])) return 0;
                    int first = ExpressionStart(k - 1);
                    if (first < 0 || Enumerable.Range(first + 1, k - first - 1)
                            .Any(j => _switchBranchTargets.Contains(rows[j]))) return 0;
                    int proof = Nonnegative(k - 1, depth + 1);
                    if (proof != declared || width is not 0 && width != proof) return 0;
                    width = proof;
                }

                return width;
            }

            return Underlying(TypeOf(_body, index), _body)?.ElementType is ElementType.Char or ElementType.U1 or ElementType.U2 ? 32 : 0;
        }
    }
}
