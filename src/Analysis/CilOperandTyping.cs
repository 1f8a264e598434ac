/*
 * Infers whether values on the CIL evaluation stack are integer, floating or reference by looking
 * at the instruction that pushed them, and finds which generic-parameter type such an instruction
 * pushes. ClassifyBinaryOperands takes the instruction before a two-operand instruction as the
 * right operand's producer. It then uses SubexpressionStart to walk back over that operand's stack
 * effects and classifies the instruction just before as the left producer. KindOf maps opcodes to
 * kinds and falls back to local, argument, field and return signatures.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

public static class CilOperandTyping
{
    /// <summary>
    /// Caps how many arithmetic instructions KindOf follows back before giving Unknown.
    /// </summary>
    private const int MaxOperandDepth = 6;

    /// <summary>
    /// Returns the (left, right) kinds for the two-operand instruction at index comparison. For
    /// ldloc.0, ldloc.1, ldc.i4.2, mul, clt with comparison 4, the right operand comes from mul,
    /// followed to ldc.i4.2 (Integer). The right subexpression starts at 1, so the left operand
    /// comes from ldloc.0 at 0.
    /// </summary>
    public static (CilOperandKind, CilOperandKind) ClassifyBinaryOperands(CilMethodBody body, int comparison, HashSet<CilInstruction> branchTargets)
    {
        var instructions = body.Instructions;
        if (comparison < 2)
            return (CilOperandKind.Unknown, CilOperandKind.Unknown);

        var right = KindOf(body, comparison - 1);

        var operandStart = SubexpressionStart(body, comparison - 1);
        // A start of 0 leaves no instruction to push the left operand, and -1 means the stack walk
        // failed.
        if (operandStart <= 0)
            return (CilOperandKind.Unknown, right);

        // The left producer and the right subexpression must run straight through with no branch,
        // so the stack seen here matches the order of execution. Call counts as straight-line
        // because control resumes at the next instruction.
        for (var i = operandStart - 1; i < comparison; i++)
        {
            var flow = instructions[i].OpCode.FlowControl;
            if (flow is not (CilFlowControl.Call or CilFlowControl.Next))
                return (CilOperandKind.Unknown, right);

            // Only instructions after the left producer are checked, since a jump into the right
            // subexpression could arrive with a different left value.
            if (i >= operandStart && branchTargets.Contains(instructions[i]))
                return (CilOperandKind.Unknown, right);
        }

        return (KindOf(body, operandStart - 1), right);
    }

    /// <summary>
    /// Walks back from last, adding each instruction's pushes minus pops, and returns the first
    /// index where the total is exactly one, so that range leaves one value. For example, add (-1),
    /// ldc.i4.1 (0), ldloc.0 (1) returns the ldloc.0 index.
    /// </summary>
    private static int SubexpressionStart(CilMethodBody body, int last)
    {
        var instructions = body.Instructions;
        var depth = 0;

        for (var i = last; i >= 0; i--)
        {
            int pushes;
            int pops;
            try
            {
                pushes = instructions[i].GetStackPushCount();
                pops = instructions[i].GetStackPopCount(body);
            }
            catch
            {
                return -1;
            }

            // A negative pop count is treated as a stack effect that cannot be measured.
            if (pops < 0)
                return -1;

            depth += pushes - pops;

            if (depth < 1)
                continue;

            // A total above one, as dup can cause, means no start leaves exactly one value.
            if (depth != 1)
                break;

            return i;
        }

        return -1;
    }

    public static CilOperandKind KindPushedBy(CilMethodBody body, int index)
    {
        if (index < 0 || index >= body.Instructions.Count)
            return CilOperandKind.Unknown;

        return KindOf(body, index);
    }

    /// <summary>
    /// Returns the pushed type only when it is a Var or MVar generic parameter after substitution
    /// through a field's or call's generic instantiation. Unlisted opcodes give null.
    /// </summary>
    public static TypeSignature? GenericParameterPushedBy(CilMethodBody body, int index)
    {
        if (index < 0 || index >= body.Instructions.Count)
            return null;

        var instruction = body.Instructions[index];

        var pushed = instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 => LocalType(body, 0),
            CilCode.Ldloc_1 => LocalType(body, 1),
            CilCode.Ldloc_2 => LocalType(body, 2),
            CilCode.Ldloc_3 => LocalType(body, 3),
            CilCode.Ldloc or CilCode.Ldloc_S => (instruction.Operand as CilLocalVariable)?.VariableType,
            CilCode.Ldarg_S or CilCode.Ldarg => (instruction.Operand as Parameter)?.ParameterType,
            CilCode.Ldfld or CilCode.Ldsfld => Substitute((instruction.Operand as IFieldDescriptor)?.Signature?.FieldType, instruction.Operand),
            CilCode.Call or CilCode.Callvirt => Substitute((instruction.Operand as IMethodDescriptor)?.Signature?.ReturnType, instruction.Operand),
            _ => null
        };

        // For example, a field typed T on an instance with the argument int becomes int and yields
        // null.
        return pushed?.ElementType is ElementType.Var or ElementType.MVar ? pushed : null;
    }

    /// <summary>
    /// Replaces a method generic parameter from a MethodSpecification's arguments, or a type
    /// parameter from a generic-instance declaring type. An out-of-range index gives null, and any
    /// other type is returned unchanged.
    /// </summary>
    private static TypeSignature? Substitute(TypeSignature? type, object? member)
    {
        if (type is GenericParameterSignature { ParameterType: GenericParameterType.Method } methodParameter && member is MethodSpecification { Signature: { } methodContext })
            return methodParameter.Index >= 0 && methodParameter.Index < methodContext.TypeArguments.Count ? methodContext.TypeArguments[methodParameter.Index] : null;

        if (type is not GenericParameterSignature { ParameterType: GenericParameterType.Type } parameter
            || member is not IMemberDescriptor { DeclaringType: TypeSpecification { Signature: GenericInstanceTypeSignature genericContext } })
            return type;

        return parameter.Index >= 0 && parameter.Index < genericContext.TypeArguments.Count ? genericContext.TypeArguments[parameter.Index] : null;
    }

    private static TypeSignature? LocalType(CilMethodBody body, int index)
    {
        return index < body.LocalVariables.Count ? body.LocalVariables[index].VariableType : null;
    }

    /// <summary>
    /// Comparison, bitwise, unsigned-division, integer-conversion and length opcodes push integers
    /// in CIL, so they map straight to Integer. Signed arithmetic can work on integers or floats,
    /// so it takes the kind of the instruction just before it, which pushed its second operand.
    /// </summary>
    private static CilOperandKind KindOf(CilMethodBody body, int index, int depth = 0)
    {
        if (index < 0 || depth > MaxOperandDepth)
            return CilOperandKind.Unknown;

        var resolved = body.Instructions[index];

        return resolved.OpCode.Code switch
        {
            CilCode.Ldarg_0 => FromArgument(body, 0),
            CilCode.Ldarg_1 => FromArgument(body, 1),
            CilCode.Ldarg_2 => FromArgument(body, 2),
            CilCode.Ldarg_3 => FromArgument(body, 3),
            CilCode.Ldloc_0 => FromLocal(body, 0),
            CilCode.Ldloc_1 => FromLocal(body, 1),
            CilCode.Ldloc_2 => FromLocal(body, 2),
            CilCode.Ldloc_3 => FromLocal(body, 3),
            CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Ldc_I8
                or CilCode.Ldind_I1 or CilCode.Ldind_U1 or CilCode.Ldind_I2 or CilCode.Ldind_U2 or CilCode.Ldind_I4 or CilCode.Ldind_U4 or CilCode.Ldind_I8 or CilCode.Ldind_I
                or CilCode.Div_Un or CilCode.Rem_Un or CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or CilCode.Not
                or CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_I8 or CilCode.Conv_U4 or CilCode.Conv_U8 or CilCode.Conv_U2 or CilCode.Conv_U1 or CilCode.Conv_I or CilCode.Conv_U
                or CilCode.Ldlen or CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Ldelem_I2 or CilCode.Ldelem_U2 or CilCode.Ldelem_I4 or CilCode.Ldelem_U4 or CilCode.Ldelem_I8 or CilCode.Ldelem_I
                or CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un or CilCode.Sizeof => CilOperandKind.Integer,
            CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Ldind_R4 or CilCode.Ldind_R8 or CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_R_Un or CilCode.Ldelem_R4 or CilCode.Ldelem_R8 => CilOperandKind.Floating,
            CilCode.Ldnull or CilCode.Ldind_Ref or CilCode.Ldstr or CilCode.Newobj or CilCode.Castclass or CilCode.Isinst or CilCode.Box or CilCode.Newarr or CilCode.Ldelem_Ref => CilOperandKind.Reference,
            CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Rem or CilCode.Neg or CilCode.Add_Ovf or CilCode.Mul_Ovf or CilCode.Sub_Ovf => KindOf(body, index - 1, depth + 1),
            CilCode.Ldloc or CilCode.Ldloc_S => FromSignature((resolved.Operand as CilLocalVariable)?.VariableType),
            CilCode.Ldarg or CilCode.Ldarg_S => FromSignature((resolved.Operand as Parameter)?.ParameterType),
            CilCode.Ldfld or CilCode.Ldsfld => FromSignature((resolved.Operand as IFieldDescriptor)?.Signature?.FieldType),
            CilCode.Call or CilCode.Callvirt => FromSignature((resolved.Operand as IMethodDescriptor)?.Signature?.ReturnType),
            _ => CilOperandKind.Unknown,
        };
    }

    private static CilOperandKind FromLocal(CilMethodBody body, int index)
    {
        return index < body.LocalVariables.Count ? FromSignature(body.LocalVariables[index].VariableType) : CilOperandKind.Unknown;
    }

    private static CilOperandKind FromArgument(CilMethodBody body, int index)
    {
        var method = body.Owner;
        if (method == null)
            return CilOperandKind.Unknown;

        // In instance methods, argument 0 is this and gives Unknown, and the later indices shift
        // down by one: ldarg.2 reads parameter 1, while a static method reads parameter 2.
        if (method.Signature?.HasThis ?? false)
        {
            if (index == 0)
                return CilOperandKind.Unknown;
            index--;
        }

        var parameterTypes = method.Signature?.ParameterTypes;
        return parameterTypes != null && index < parameterTypes.Count ? FromSignature(parameterTypes[index]) : CilOperandKind.Unknown;
    }

    private static CilOperandKind FromSignature(TypeSignature? type)
    {
        // Boolean and Char count as Integer. Value types, generic instances, generic parameters,
        // pointers and a null type fall to Unknown.
        return type?.ElementType switch
        {
            ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.I or ElementType.U => CilOperandKind.Integer,
            ElementType.R4 or ElementType.R8 => CilOperandKind.Floating,
            ElementType.String or ElementType.Class or ElementType.Array or ElementType.SzArray or ElementType.Object => CilOperandKind.Reference,
            _ => CilOperandKind.Unknown,
        };
    }
}
