/*
 * Scans every method carrying AsyncStateMachineAttribute, locates its state machine's state and
 * builder fields, and rewrites each instance MoveNext body where a null check guards a virtual
 * call inside a try protected by the builder's catch. The public Run does the discovery and sums
 * the counts in GuardsRefolded. The internal Run first checks that every branch, switch and
 * handler label points at a live instruction, then pattern-matches guards and turns their two
 * leading instructions into nop. IsBuilderCatch, IsNullThrow and IsPureArgument are the shape
 * checks that a guard must pass before it is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Removes explicit null guards of the shape `ldloc x; brfalse <newobj NullReferenceException; throw>`
/// that precede a virtual call on the same reference-typed local inside the try of an async
/// state machine's `MoveNext`, where that try is covered by the builder's catch
/// (state = -2; builder.SetException(ex); leave). Only the `ldloc` and `brfalse` of the guard
/// are replaced by `nop`; all other IL is left untouched.
/// </summary>
public static class AsyncNullGuardRefolding
{
    /// <summary>
    /// Holds the total from the most recent call of the public Run only, since that call resets it
    /// to zero.
    /// </summary>
    public static int GuardsRefolded { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        GuardsRefolded = 0;

        foreach (var module in modules)
        foreach (var type in module.GetAllTypes())
        foreach (var method in type.Methods)
        {
            // Only methods carrying AsyncStateMachineAttribute are considered; all others are
            // skipped.
            if(!method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute")) continue;

            // The result may be null, which the null-conditional lookups below carry through to
            // the check that skips the method.
            var nested = StateMachineDeclaration.FindStateMachine(type, method);

            var state = nested?.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>1__state" && f.Signature?.FieldType.FullName == "System.Int32");
            var builder = nested?.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>t__builder" && IsBuilderType(f.Signature?.FieldType.FullName));

            if(state == null || builder == null) continue;

            // Only an instance MoveNext with no parameters returning void is rewritten; a
            // body-less one is skipped.
            foreach (var moveNext in nested!.Methods.Where(m => !m.IsStatic && m.Name == "MoveNext" && m.Parameters.Count == 0 && m.Signature?.ReturnType.FullName == "System.Void"))
            {
                var body = moveNext.CilMethodBody;

                if(body == null) continue;

                GuardsRefolded += Run(body, state, builder);
            }
        }
    }

    internal static int Run(CilMethodBody body, FieldDefinition state, FieldDefinition builder)
    {
        var instructions = body.Instructions;
        // Expanding macros turns short forms such as ldloc.0 or brfalse.s into Ldloc and Brfalse,
        // so the pattern below only has to compare the long opcodes; offsets are then computed for
        // InRange.
        instructions.ExpandMacros();
        instructions.CalculateOffsets();

        // Every branch and switch target must be resolved to an instruction that is still part
        // of the body; otherwise the body is left alone.
        var entries = new HashSet<CilInstruction>();

        foreach (var row in instructions)
        {
            var type = row.OpCode.OperandType;

            if(type == CilOperandType.InlineBrTarget || type == CilOperandType.ShortInlineBrTarget)
            {
                if(row.Operand is not CilInstructionLabel { Instruction: not null }) return 0;
            }
            else if(type == CilOperandType.InlineSwitch)
            {
                if(row.Operand is not IList<ICilLabel> arms || !arms.All(l => l is CilInstructionLabel { Instruction: not null })) return 0;
            }

            // Collects every branch and switch destination, so a guard whose inner instructions
            // can be reached by a jump is left alone.
            if(row.Operand is CilInstructionLabel { Instruction: { } } branch) entries.Add(branch.Instruction!);

            if(row.Operand is IList<ICilLabel> switchTargets)
                foreach (var label in switchTargets.OfType<CilInstructionLabel>())
                    entries.Add(label.Instruction!);
        }

        if(entries.Any(e => !instructions.Contains(e))) return 0;

        // Every protected-region boundary must likewise be a live instruction of the body.
        var boundaries = new HashSet<CilInstruction>();

        foreach (var handler in body.ExceptionHandlers)
        {
            if(handler.TryStart == null || handler.TryEnd == null || handler.HandlerStart == null || handler.HandlerEnd == null) return 0;

            // FilterStart is null for non-filter handlers and is simply skipped; the other four
            // were checked non-null just above.
            foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
            {
                if(label == null) continue;

                var boundary = (label as CilInstructionLabel)?.Instruction;

                if(boundary == null || !instructions.Contains(boundary)) return 0;

                boundaries.Add(boundary);
            }
        }

        // Only try regions whose catch matches the exact builder shape can hold a guard that is
        // removed.
        var candidates = body.ExceptionHandlers.Where(h => IsBuilderCatch(body, h, state, builder)).ToArray();

        if(candidates.Length == 0) return 0;

        int refolded = 0;

        // Needs at least four instructions from at: the ldloc, the brfalse, the second ldloc and a
        // call.
        for(int at = 0; at + 3 < instructions.Count; at++)
        {
            // ldloc x; brfalse <throw>; ldloc x; <arguments>; callvirt x.M(<arguments>)
            if(instructions[at].OpCode.Code != CilCode.Ldloc) continue;
            if(instructions[at].Operand is not CilLocalVariable guard || !IsReference(guard) || !body.LocalVariables.Contains(guard)) continue;

            if(instructions[at + 1].OpCode.Code != CilCode.Brfalse || instructions[at + 1].Operand is not CilInstructionLabel throwLabel || throwLabel.Instruction is not { } throwTarget) continue;
            if(instructions[at + 2].OpCode.Code != CilCode.Ldloc || instructions[at + 2].Operand != guard) continue;

            int callAt = at + 3;
            while (callAt < instructions.Count && IsPureArgument(instructions[callAt])) callAt++;

            if(callAt >= instructions.Count || instructions[callAt].OpCode.Code != CilCode.Callvirt) continue;
            if(instructions[callAt].Operand is not IMethodDescriptor { Signature: { HasThis: true } sig } call) continue;
            // Each pure argument pushes one value, so the count must equal the parameter count;
            // e.g. guard at 0 with two arguments puts the callvirt at 5, and 5 - 0 - 3 = 2
            // parameters.
            if(sig.ParameterTypes.Count != callAt - at - 3 || call.Name == ".ctor") continue;

            // Checks at + 1 through callAt, so control can reach the call only by falling through
            // the guard; the first ldloc itself may still be a target.
            if(Enumerable.Range(at + 1, callAt - at).Any(i => entries.Contains(instructions[i]) || boundaries.Contains(instructions[i]))) continue;

            // Both the guard and the call must sit inside the same matching try, judged by the
            // offsets computed at the start.
            if(!candidates.Any(h => InRange(instructions[at], h.TryStart!, h.TryEnd!) && InRange(instructions[callAt], h.TryStart!, h.TryEnd!))) continue;

            if(!IsNullThrow(body, throwTarget)) continue;

            // The ldloc pushes and the brfalse pops one value, so two nops keep the stack
            // balanced, and reusing the instruction objects keeps every label that refers to them
            // valid.
            instructions[at].OpCode = CilOpCodes.Nop;
            instructions[at].Operand = null;
            instructions[at + 1].OpCode = CilOpCodes.Nop;
            instructions[at + 1].Operand = null;
            refolded++;
            // Resumes after the call, since the loop increment moves past callAt.
            at = callAt;
        }

        return refolded;
    }

    private static bool IsPureArgument(CilInstruction row)
    {
        // Accepts any constant, local or argument load, in whatever encoding, as an argument that
        // pushes exactly one value.
        return row.IsLdcI4() || row.OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 || row.IsLdloc() || row.IsLdarg();
    }

    private static bool IsReference(CilLocalVariable local)
    {
        // A string local passes; an int local or a generic instance of a value type fails on
        // IsValueType.
        return !local.VariableType.IsValueType && local.VariableType.ElementType is ElementType.String or ElementType.Class or ElementType.Array or ElementType.GenericInst or ElementType.Object or ElementType.SzArray;
    }

    // The non-generic and generic async method builders.
    private static bool IsBuilderType(string? name)
    {
        // Generic builders are matched by the prefix of their full name, e.g. a name beginning
        // AsyncTaskMethodBuilder`1< followed by the result type.
        return name is "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" or "System.Runtime.CompilerServices.AsyncVoidMethodBuilder" or "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder"
            || (name?.StartsWith("System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1<") ?? false)
            || (name?.StartsWith("System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1<") ?? false);
    }

    private static bool InRange(CilInstruction row, ICilLabel start, ICilLabel end)
    {
        // The range is half-open: an instruction at the try's end offset is outside it.
        return row.Offset >= start.Offset && row.Offset < end.Offset;
    }

    private static bool IsNullThrow(CilMethodBody body, CilInstruction target)
    {
        var rows = body.Instructions;

        // A `leave` is followed to its destination.
        if(target.OpCode.Code == CilCode.Leave)
        {
            // Only one leave is followed; a leave whose target is itself a leave fails the newobj
            // check.
            if(target.Operand is not CilInstructionLabel { Instruction: { } destination }) return false;

            target = destination;
        }

        int thrownAt = rows.IndexOf(target);

        // A target not found in the body gives -1 and fails; the target must be a parameterless
        // NullReferenceException constructor immediately followed by throw.
        return thrownAt >= 0 &&
               thrownAt + 1 < rows.Count &&
               target.OpCode.Code == CilCode.Newobj &&
               target.Operand is IMethodDescriptor { Signature: { HasThis: true, ParameterTypes.Count: 0 } } newObj &&
               newObj.Name == ".ctor" &&
               newObj.DeclaringType?.FullName == "System.NullReferenceException" &&
               rows[thrownAt + 1].OpCode.Code == CilCode.Throw;
    }

    /// <summary>
    /// Whole-handler match for a catch of System.Exception whose handler is exactly:
    /// store the exception in a local; state = -2; builder.SetException(exception); leave.
    /// </summary>
    internal static bool IsBuilderCatch(CilMethodBody body, CilExceptionHandler handler, FieldDefinition state, FieldDefinition builder)
    {
        // Filter and fault or finally handlers, and catches of anything but System.Exception,
        // never match.
        if(handler.HandlerType != CilExceptionHandlerType.Exception || handler.FilterStart != null || handler.ExceptionType?.FullName != "System.Exception" || handler.TryStart == null || handler.TryEnd == null || handler.HandlerStart == null || handler.HandlerEnd == null) return false;

        var rows = body.Instructions;
        // The cast relies on the earlier label check in Run, which returns before this call if any
        // boundary is not an instruction label.
        int start = rows.IndexOf(((CilInstructionLabel)handler.HandlerStart).Instruction!);

        // The handler is nine instructions, with the handler's end on the tenth row.
        if(start < 0 || start + 9 >= rows.Count) return false;

        // The SetException call must be declared on the builder field's own type, take one
        // System.Exception and return void.
        return rows[start].OpCode.Code == CilCode.Stloc &&
               rows[start].Operand is CilLocalVariable { VariableType.FullName: "System.Exception" } errorVariable &&
               IsThis(rows[start + 1]) && rows[start + 2].IsLdcI4() && rows[start + 2].GetLdcI4Constant() == -2 &&
               rows[start + 3].OpCode.Code == CilCode.Stfld && rows[start + 3].Operand == state &&
               IsThis(rows[start + 4]) && rows[start + 5].OpCode.Code == CilCode.Ldflda && rows[start + 5].Operand == builder &&
               rows[start + 6].OpCode.Code == CilCode.Ldloc && rows[start + 6].Operand == errorVariable &&
               rows[start + 7].OpCode.Code == CilCode.Call &&
               rows[start + 7].Operand is IMethodDescriptor { Signature: { HasThis: true, ParameterTypes.Count: 1 } signature } setException &&
               setException.Name == "SetException" &&
               setException.DeclaringType?.FullName == builder.Signature?.FieldType.FullName &&
               signature.ReturnType.FullName == "System.Void" &&
               signature.ParameterTypes[0].FullName == "System.Exception" &&
               rows[start + 8].OpCode.Code == CilCode.Leave &&
               rows[start + 9].Offset == handler.HandlerEnd!.Offset;
    }

    /// <summary>
    /// Matches an argument load whose operand parameter has MethodSignatureIndex 0, in any of its
    /// encodings.
    /// </summary>
    private static bool IsThis(CilInstruction row)
    {
        return row.IsLdarg() && row.Operand is Parameter { MethodSignatureIndex: 0 };
    }
}
