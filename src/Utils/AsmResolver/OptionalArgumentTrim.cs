using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Finds call arguments that read a local the method never writes, where the callee declares a zero default for that
/// parameter. Each such argument is rewritten into an explicit default: <c>ldloca</c> ; <c>initobj</c> ; <c>ldloc</c>
/// of a fresh local for value types, <c>ldnull</c> otherwise.
///
/// Only methods that zero their locals are visited, and only callees whose name is not overloaded in their declaring
/// type are considered. Arguments that already push the declared default constant are left as they are.
/// </summary>
public static class OptionalArgumentTrim
{
    /// <summary>Arguments rewritten by the last run.</summary>
    public static int ArgumentsDissolved { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules, RuntimeContext context)
    {
        ArgumentsDissolved = 0;

        foreach (var module in modules)
        {
            foreach (var type in module.GetAllTypes())
            {
                foreach (var method in type.Methods)
                {
                    if (method.CilMethodBody is { InitializeLocals: true } body)
                        RunOn(body, context);
                }
            }
        }
    }

    private static void RunOn(CilMethodBody body, RuntimeContext context)
    {
        var instructions = body.Instructions;
        if (instructions.Count is 0)
            return;

        var unwritten = UnwrittenLocals(body);
        if (unwritten.Count is 0)
            return;

        // A join point resets the simulation. Walking backwards from a call may not cross one: the producers of each
        // argument are otherwise ambiguous.
        var joinPoints = JoinPoints(body);
        var rewrites = new List<(int Index, TypeSignature Argument)>();

        var stack = new List<int>();

        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];

            if (joinPoints.Contains(i))
                stack.Clear();

            if (instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt or CilCode.Newobj)
            {
                Collect(body, instruction, stack, unwritten, context, rewrites);
            }

            int popped;
            try { popped = instruction.GetStackPopCount(body); }
            catch { stack.Clear(); continue; }

            if (popped < 0 || popped > stack.Count)
                stack.Clear();
            else
                stack.RemoveRange(stack.Count - popped, popped);

            for (var p = instruction.GetStackPushCount(); p > 0; p--)
                stack.Add(i);

            // Anything that leaves the straight line forgets it.
            if (instruction.OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch
                or CilFlowControl.Return or CilFlowControl.Throw)
                stack.Clear();
        }

        // Highest index first, so the insertions below do not move the ones still to be made.
        rewrites.Sort((left, right) => right.Index.CompareTo(left.Index));

        foreach (var (index, argument) in rewrites)
        {
            var push = instructions[index];

            if (argument.IsValueType || argument is GenericParameterSignature)
            {
                var slot = new CilLocalVariable(argument);
                body.LocalVariables.Add(slot);

                push.OpCode = CilOpCodes.Ldloca;
                push.Operand = slot;

                instructions.Insert(index + 1, new CilInstruction(CilOpCodes.Initobj, argument.ToTypeDefOrRef()));
                instructions.Insert(index + 2, new CilInstruction(CilOpCodes.Ldloc, slot));
            }
            else
            {
                push.OpCode = CilOpCodes.Ldnull;
                push.Operand = null;
            }

            ArgumentsDissolved++;
        }

        if (rewrites.Count > 0)
            instructions.CalculateOffsets();
    }

    /// <summary>
    /// Collects the arguments of this call that read a never-written local in place of the parameter's zero default.
    /// </summary>
    private static void Collect(CilMethodBody body, CilInstruction call, List<int> stack,
        HashSet<CilLocalVariable> unwritten, RuntimeContext? context, List<(int, TypeSignature)> rewrites)
    {
        if (call.Operand is not IMethodDescriptor { Signature: { } signature })
            return;

        var declared = signature.ParameterTypes.Count;
        if (declared is 0 || stack.Count < declared)
            return;

        // The declared defaults live on the definition, so the callee has to be resolved.
        var target = Resolve((IMethodDescriptor)call.Operand, context);
        var owner = target?.DeclaringType;
        if (owner is null || owner.Methods.Count(x => x.Name == target!.Name) > 1)
            return;

        for (var k = 0; k < declared; k++)
        {
            var parameterIndex = declared - 1 - k;
            var @default = DefaultOf(target!, parameterIndex);
            if (@default is null)
                return;

            var producing = stack[^(k + 1)];
            var push = body.Instructions[producing];

            if (PushesDefault(push, @default))
                continue;

            // A zero default supplied by reading a local that is never written.
            if (IsZero(@default) && push.IsLdloc()
                && push.GetLocalVariable(body.LocalVariables) is { } local
                && unwritten.Contains(local)
                && SignatureComparer.Default.Equals(local.VariableType, signature.ParameterTypes[parameterIndex]))
            {
                rewrites.Add((producing, signature.ParameterTypes[parameterIndex]));
                continue;
            }

            return;
        }
    }

    /// <summary>
    /// Indices of every instruction that something may enter at, other than falling through.
    /// </summary>
    private static HashSet<int> JoinPoints(CilMethodBody body)
    {
        var instructions = body.Instructions;
        var joinPoints = new HashSet<int>();

        foreach (var instruction in instructions)
        {
            if (instruction.Operand is ICilLabel label)
            {
                joinPoints.Add(instructions.GetIndexByOffset(label.Offset));
            }
            else if (instruction.Operand is IList<ICilLabel> labels)
            {
                foreach (var target in labels)
                    joinPoints.Add(instructions.GetIndexByOffset(target.Offset));
            }
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            foreach (var boundary in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
            {
                if (boundary is not null)
                    joinPoints.Add(instructions.GetIndexByOffset(boundary.Offset));
            }
        }

        return joinPoints;
    }

    /// <returns>Locals that are read somewhere in the method but never written anywhere.</returns>
    private static HashSet<CilLocalVariable> UnwrittenLocals(CilMethodBody body)
    {
        var written = new HashSet<CilLocalVariable>();
        var read = new HashSet<CilLocalVariable>();

        foreach (var instruction in body.Instructions)
        {
            if (!instruction.IsLdloc() && !instruction.IsStloc() && !IsLdloca(instruction))
                continue;

            if (instruction.GetLocalVariable(body.LocalVariables) is not { } local)
                continue;

            if (instruction.IsLdloc())
                read.Add(local);
            else
                written.Add(local);
        }

        read.ExceptWith(written);
        return read;
    }

    private static bool IsLdloca(CilInstruction instruction) => instruction.OpCode
        .Code is CilCode.Ldloca or CilCode.Ldloca_S;

    private static MethodDefinition? Resolve(IMethodDescriptor callee, RuntimeContext? context)
    {
        if (callee is MethodDefinition definition)
            return definition;

        try
        {
            return callee is IMethodDefOrRef reference ? reference.Resolve(context!) : null;
        }
        catch
        {
            return null;
        }
    }

    private static Constant? DefaultOf(MethodDefinition target, int signatureIndex)
    {
        foreach (var parameter in target.ParameterDefinitions)
        {
            // The parameters and the method signature count the receiver differently; Sequence is the boundary the
            // two share.
            if (parameter.Sequence == signatureIndex + 1)
                return parameter.Constant;
        }

        return null;
    }

    private static bool IsZero(Constant declared) => declared.Type switch
    {
        ElementType.Class => true,
        ElementType.String => false,
        _ => declared.Value?.Data is { } data && data.All(b => b is 0)
    };

    /// <summary>
    /// Whether <paramref name="push"/> produces the value the callee declares as its default.
    /// </summary>
    private static bool PushesDefault(CilInstruction push, Constant declared)
    {
        var data = declared.Value?.Data ?? [];

        return declared.Type switch
        {
            ElementType.Class => push.OpCode.Code is CilCode.Ldnull,

            ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.I2
                or ElementType.I4 or ElementType.U1 or ElementType.U2 or ElementType.U4
                when push.IsLdcI4() =>
                push.GetLdcI4Constant() == declared.Type switch
                {
                    ElementType.Boolean or ElementType.U1 => data.Length == 0 ? 0 : data[0],
                    ElementType.I1 => data.Length == 0 ? 0 : (sbyte)data[0],
                    ElementType.Char or ElementType.U2 => data.Length > 1 ? BitConverter.ToUInt16(data, 0) : 0,
                    ElementType.I2 => data.Length > 1 ? BitConverter.ToInt16(data, 0) : 0,
                    _ => data.Length > 3 ? BitConverter.ToInt32(data, 0) : 0
                },

            ElementType.I8 or ElementType.U8 when push.OpCode.Code is CilCode.Ldc_I8 && data.Length > 7
                                                  && push.Operand is long i8 =>
                i8 == BitConverter.ToInt64(data, 0),

            ElementType.R4 when push.OpCode.Code is CilCode.Ldc_R4 && data.Length > 3 && push.Operand is float r4 =>
                r4.Equals(BitConverter.ToSingle(data, 0)),

            ElementType.R8 when push.OpCode.Code is CilCode.Ldc_R8 && data.Length > 7 && push.Operand is double r8 =>
                r8.Equals(BitConverter.ToDouble(data, 0)),

            _ => false
        };
    }
}
