/*
 * Decides whether the callee's nop-free body appears in the caller at row start and, if so,
 * rewrites the caller to call it. The method first rejects cases on accessibility, virtual
 * dispatch, static constructors and shape, then tries the separated-guard form. It then compares
 * rows one by one, binding each callee parameter to a stable caller value and each callee local
 * one-to-one to a caller local. Boolean-complement and throwing-tail mismatches are handed to the
 * boolean and terminal views. Once matched, the region must not be entered from outside, and its
 * locals must not be used outside it. The region is then replaced by argument loads, a call and,
 * for a match that runs to the caller's end, a ret.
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

internal static partial class InverseInliningRecovery
{
    /// <summary>
    /// Attempts one start site.
    /// </summary>
    private static bool TryRecoverBody(CilMethodBody body, MethodDefinition callee, int start, RuntimeContext runtime,
        IReadOnlyDictionary<CilInstruction, MethodDefinition> origins, bool knownEligible,
        RunStatistics? statistics = null, BodyVersion? version = null, bool knownBaseTarget = false,
        CilInstruction[]? sourceRows = null, CilInstruction[]? callerRows = null)
    {
        bool calleeIsOpenVirtual = OpenVirtual(callee);
        MethodDefinition callerMethod = body.Owner;
        // Rejected cases include self-calls, async bodies, open virtual callees not known to be
        // the base target, ineligible callees, different modules, caller bodies with exception
        // handlers, and non-visible callees outside the caller's type or family.
        if (callerMethod is null || callerMethod == callee || AsyncBody(callerMethod) || AsyncBody(callee) ||
            calleeIsOpenVirtual && !knownBaseTarget &&
            BaseOverrideTarget(callerMethod, null, null) != callee ||
            !knownEligible && !Eligible(callee, statistics, calleeIsOpenVirtual) ||
            callerMethod.DeclaringModule != callee.DeclaringModule ||
            body.ExceptionHandlers.Count != 0 ||
            (!callee.IsPublic && !callee.IsAssembly && !callee.IsFamilyOrAssembly &&
             callerMethod.DeclaringType != callee.DeclaringType &&
             !InheritedFamilyMethod(callerMethod, callee)))
        {
            return false;
        }

        // A non-private virtual caller in the same type as a virtual callee is rejected.
        if (callerMethod.DeclaringType == callee.DeclaringType && callerMethod.IsVirtual && callee.IsVirtual &&
            !callerMethod.IsPrivate)
            return false;

        // A callee whose declaring type has a static constructor is not recovered into a caller of
        // another type.
        if (callerMethod.DeclaringType != callee.DeclaringType &&
            callee.DeclaringType!.Methods.Any(m => m is { IsStatic: true, IsConstructor: true }))
            return false;

        // Each non-public, non-assembly nesting level of the callee's type must enclose the
        // caller's type, or the call would not be accessible.
        var nested = callee.DeclaringType;
        while (nested?.DeclaringType is { } enclosing)
        {
            var visibility = nested.Attributes & TypeAttributes.VisibilityMask;
            if (visibility is not (TypeAttributes.NestedAssembly or TypeAttributes.NestedFamilyOrAssembly or TypeAttributes.NestedPublic))
            {
                var enclosesCaller = false;
                for (var ancestor = callerMethod.DeclaringType; ancestor is not null; ancestor = ancestor.DeclaringType)
                {
                    if (ancestor == enclosing)
                        enclosesCaller = true;
                }

                if (!enclosesCaller)
                    return false;
            }

            nested = enclosing;
        }

        var rows = sourceRows ?? Rows(callee.CilMethodBody!);
        callerRows ??= Rows(body);
        if (start < 0)
            return false;

        // Rejects a same-type, non-private void callee that is a single call built from simple
        // argument loads, conversions and a newobj consuming a parameter.
        if (callerMethod.DeclaringType == callee.DeclaringType && !callee.IsPrivate && !callerMethod.IsPrivate &&
            callee.Signature!.ReturnType.ElementType == ElementType.Void &&
            rows.Count(r => r.OpCode.Code is CilCode.Call or CilCode.Callvirt) == 1 &&
            rows.All(r => r.IsLdarg() || r.IsLdcI4() || Conversion(r) ||
                r.OpCode.Code is CilCode.Ldnull or CilCode.Pop or CilCode.Call or CilCode.Ret or CilCode.Callvirt or CilCode.Ldstr or CilCode.Newobj) &&
            ConstructsFromFormal(rows))
        {
            return false;
        }

        // A separated guard is tried before the contiguous match. If it succeeds, it ends the
        // attempt here.
        if (TrySeparatedGuard(body, callee, start, origins))
        {
            return true;
        }

        // For example, with 10 caller rows, 4 callee rows and start 6, the callee runs to the
        // caller's end and its ret is the caller's own ret.
        var fullMatch = start + rows.Length == callerRows.Length;
        // A full match must return a compatible type, or else be void with a caller stack that
        // closes.
        if (fullMatch && !ReturnCompatible(body, callee.Signature!.ReturnType, callerMethod.Signature?.ReturnType, runtime) &&
            !(callee.Signature!.ReturnType.ElementType == ElementType.Void && ClosedStack(body)))
        {
            return false;
        }

        // A same-type, non-private callee is recovered only when it is the whole caller body, or
        // when PrivateFieldAction accepts it.
        if (callerMethod.DeclaringType == callee.DeclaringType && !callee.IsPrivate &&
            !(start == 0 && fullMatch) &&
            !(version?.PrivateFieldAction(callee) ?? PrivateFieldAction(callee)))
        {
            return false;
        }

        // A match that stops before the caller's end drops the callee's trailing ret, which the
        // caller replaces with fall-through.
        var count = fullMatch ? rows.Length : rows.Length - 1;
        // A partial match needs a final ret, at least one caller row after the region, and no mix
        // of several rets with a throw. Otherwise a throw-ending callee goes to the terminal view,
        // and the boolean view is tried as well.
        if (!fullMatch && (rows[^1].OpCode.Code != CilCode.Ret || start + count >= callerRows.Length ||
                           rows.Count(r => r.OpCode.Code == CilCode.Ret) > 1 &&
                           rows.Any(r => r.OpCode.Code == CilCode.Throw)))
        {
            return rows[^1].OpCode.Code == CilCode.Throw && InverseInliningTerminalView.TryRecover(body, callee, start, k => rows[k].GetLdcI4Constant() == 1) ||
                   TryRecoverAbstraction(body, callee, start, runtime, origins);
        }

        // With precomputed rows the version's cached result is used. Otherwise the callee body is
        // walked.
        if (sourceRows is not null && version is not null
            ? !version.HasClosedStack(callee.CilMethodBody!)
            : !ClosedStack(callee.CilMethodBody!))
        {
            return false;
        }

        var arguments = new Dictionary<Parameter, CilInstruction>();
        var locals = new Dictionary<CilLocalVariable, CilLocalVariable>();
        var trailingVoid = false;
        for (var i = 0; i < count; i++)
        {
            var left = rows[i];
            var right = callerRows[start + i];
            // An interior callee ret must appear in the caller as a br to the row just past the
            // region, callerRows[start + count].
            if (!fullMatch && left.OpCode.Code == CilCode.Ret)
            {
                if (Code(right) == CilCode.Br &&
                    right.Operand is CilInstructionLabel { Instruction: { } continuation } &&
                    continuation == callerRows[start + count])
                {
                    continue;
                }

                return false;
            }
            if (left.IsLdarg())
            {
                var parameter = left.GetParameter(callee.Parameters);
                if (!StableArgument(body, right, parameter.ParameterType))
                    return false;

                // A parameter used more than once must read the same caller value every time.
                if (arguments.TryGetValue(parameter, out var previous))
                {
                    if (!SameRead(body, previous, right))
                        return false;
                }
                else
                {
                    arguments.Add(parameter, right);
                }
            }
            else if (left.IsLdloc() || left.IsStloc())
            {
                if (left.IsLdloc() != right.IsLdloc() || left.IsStloc() != right.IsStloc())
                {
                    // A boolean store in the callee facing `ldc.i4.0; ceq` in the caller is the
                    // complemented form, which is retried on the boolean view.
                    if (left.IsStloc() && left.GetLocalVariable(callee.CilMethodBody!.LocalVariables).VariableType.ElementType == ElementType.Boolean &&
                        right.IsLdcI4() && right.GetLdcI4Constant() == 0 && start + i + 1 < callerRows.Length &&
                        callerRows[start + i + 1].OpCode.Code == CilCode.Ceq)
                    {
                        return TryRecoverAbstraction(body, callee, start, runtime, origins);
                    }
                    return false;
                }
                var calleeLocal = left.GetLocalVariable(callee.CilMethodBody!.LocalVariables);
                var callerLocal = right.GetLocalVariable(body.LocalVariables);
                // Mapped locals must have identical types. The mapping is one-to-one, so two
                // callee locals cannot share one caller local.
                if (!SignatureComparer.Default.Equals(calleeLocal.VariableType, callerLocal.VariableType))
                    return false;

                if (locals.TryGetValue(calleeLocal, out var other))
                {
                    if (other != callerLocal)
                        return false;
                }
                else
                {
                    if (locals.Values.Contains(callerLocal))
                        return false;

                    locals.Add(calleeLocal, callerLocal);
                }

                // This records a complemented-comparison store, the only case where a later
                // brtrue/brfalse mismatch is tolerated.
                if (left.IsStloc() && calleeLocal.VariableType.ElementType == ElementType.Boolean && i >= 3 &&
                    rows[i - 1].OpCode.Code == CilCode.Ceq &&
                    rows[i - 2].IsLdcI4() && rows[i - 2].GetLdcI4Constant() == 0 &&
                    rows[i - 3].OpCode.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un)
                {
                    trailingVoid = true;
                }
            }
            else if (left.Operand is CilInstructionLabel { Instruction: { } target})
            {
                // The caller's branch must target the row at the same offset. For example, a
                // callee branch to rows[5] with start 10 must target callerRows[15].
                var targetIndex = Array.FindIndex(rows, r => r == target);
                if (Code(left) == Code(right) && right.Operand is CilInstructionLabel { Instruction: { } same } && same == callerRows[start + targetIndex])
                    continue;

                return trailingVoid && Code(left) is CilCode.Brfalse or CilCode.Brtrue &&
                       Code(right) is CilCode.Brfalse or CilCode.Brtrue &&
                       TryRecoverAbstraction(body, callee, start, runtime, origins);
            }
            else if (Code(left) != Code(right) || !SameOperand(left, right))
            {
                // The mirror case: callee `ldc.i4.0; ceq` facing a caller boolean store is also
                // retried on the boolean view.
                if (left.IsLdcI4() && left.GetLdcI4Constant() == 0 && i + 1 < rows.Length &&
                    rows[i + 1].OpCode.Code == CilCode.Ceq && right.IsStloc() &&
                    right.GetLocalVariable(body.LocalVariables).VariableType.ElementType == ElementType.Boolean)
                {
                    return TryRecoverAbstraction(body, callee, start, runtime, origins);
                }
                return false;
            }
        }

        // A guard-shaped callee may not match a region that touches any caller local.
        if (GuardLayout(callee, out var guardFirst, out var guardShared, out var guardLast) &&
            callerRows.Skip(start).Take(count).Any(r => r.IsLdloc() || r.IsStloc()))
            return false;

        // Instance callees take `this` as the first argument, ahead of the declared parameters.
        Parameter[] parameters = callee.IsStatic
            ? callee.Parameters.ToArray()
            : [callee.Parameters.ThisParameter!, .. callee.Parameters];

        // A private factory never loads `this`, so its receiver is never bound. An instance caller
        // in the same type supplies its own ldarg.0, provided that both constructors match.
        var hiddenReceiver =
            !callee.IsStatic && !arguments.ContainsKey(callee.Parameters.ThisParameter!) &&
            !callerMethod.IsStatic && callerMethod.DeclaringType == callee.DeclaringType &&
            !CompilerGenerated(callerMethod) && !CompilerGenerated(callerMethod.DeclaringType!) &&
            PrivateConstructionFactory(callee, rows);
        if (hiddenReceiver)
        {
            var creation = Array.FindIndex(rows, r => r.OpCode.Code == CilCode.Newobj);
            if (rows[creation].Operand is not IMethodDescriptor f || callerRows[start + creation].Operand is not IMethodDescriptor g ||
                !SignatureComparer.Default.Equals(f, g))
                return false;

            var receiver = new CilInstruction(CilOpCodes.Ldarg_0);
            if (StableArgument(body, receiver, callee.Parameters.ThisParameter!.ParameterType))
                arguments.Add(callee.Parameters.ThisParameter, receiver);
        }

        // Every parameter, including `this`, needs a bound caller value to load before the call.
        if (parameters.Any(p => !arguments.ContainsKey(p)))
            return false;

        if (!ProtectedReceiverAllowed(callerMethod, callee, arguments))
            return false;

        // The positions here are in the full instruction list, nops included. leave is one past
        // the last matched row.
        var instructions = body.Instructions.ToArray();
        bool IsProtectedEntry(CilInstruction row) => ReferenceEquals(row, callerRows[start]);
        bool IsProtectedLeave(CilInstruction row) => ReferenceEquals(row, callerRows[start + count - 1]);
        var entry = Array.FindIndex(instructions, IsProtectedEntry);
        var leave = Array.FindIndex(instructions, IsProtectedLeave) + 1;
        var region = instructions.Skip(entry).Take(leave - entry).ToArray();
        if (region.Any(r => r.OpCode.Code == CilCode.Nop && r.Operand is not null))
            return false;

        // A bound argument equal to constant 0 rejects the match.
        if (arguments.Values.Any(v => v.IsLdcI4() && v.GetLdcI4Constant() == 0))
            return false;

        // Mapped caller locals are removed later, so any use of them outside the region rejects
        // the match.
        foreach (var instruction in instructions.Where(r => !region.Contains(r)))
        {
            if ((instruction.IsLdloc() || instruction.IsStloc() || instruction.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca) &&
                locals.Values.Contains(instruction.GetLocalVariable(body.LocalVariables)))
                return false;
        }

        // When the region's first row already loads the first argument, that same instruction
        // object is kept as the load. Outside branches to the entry then stay valid.
        var copy = parameters.Length != 0 && SameRead(body, instructions[entry], arguments[parameters[0]]) &&
                   (locals.Count == 0 || !instructions[entry].IsLdloc() ||
                    instructions[entry] is { OpCode.Code: CilCode.Ldloc, Operand: CilLocalVariable });
        var redirectEntry = copy && !CompilerGenerated(callerMethod) && !CompilerGenerated(callee) &&
                            !CompilerGenerated(callerMethod.DeclaringType!) && !CompilerGenerated(callee.DeclaringType!);

        // A branch from outside that targets a row inside the region rejects the match, as does
        // any label that is not an instruction label. The one exception is the entry row when it
        // is being reused.
        foreach (var instruction in body.Instructions.Where(r => !region.Contains(r)))
        {
            IEnumerable<ICilLabel> labels = instruction.Operand switch
            {
                ICilLabel label => new[] { label },
                IEnumerable<ICilLabel> many => many,
                _ => Array.Empty<ICilLabel>()
            };

            foreach (var label in labels)
            {
                if (label is CilInstructionLabel { Instruction: { } target } &&
                    (!region.Any(r => r == target) || redirectEntry && target == instructions[entry]))
                    continue;

                return false;
            }
        }

        var prefix = new List<CilInstruction>(instructions.Take(entry));
        foreach (var argument in parameters)
        {
            var source = arguments[argument];
            // Every other argument load is a fresh copy of the bound caller row, so the region's
            // rows are not reused.
            prefix.Add(copy && argument == parameters[0]
                ? instructions[entry]
                : new CilInstruction(source.OpCode, source.Operand));
        }
        prefix.Add(new CilInstruction(CilOpCodes.Call, callee));
        // The callee's ret lay inside the replaced region, so a full match needs its own.
        if (fullMatch)
            prefix.Add(new CilInstruction(CilOpCodes.Ret));
        prefix.AddRange(instructions.Skip(leave));
        // Short and macro local forms encode a local's index. Rewriting them to ldloc, stloc or
        // ldloca with the local object as operand keeps them correct after mapped locals are
        // removed and indices shift.
        if (locals.Count != 0)
        {
            foreach (var instruction in prefix)
            {
                if (instruction.IsLdloc())
                {
                    var local = instruction.GetLocalVariable(body.LocalVariables);
                    instruction.OpCode = CilOpCodes.Ldloc;
                    instruction.Operand = local;
                }
                else if (instruction.IsStloc())
                {
                    var local = instruction.GetLocalVariable(body.LocalVariables);
                    instruction.OpCode = CilOpCodes.Stloc;
                    instruction.Operand = local;
                }
                else if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
                {
                    var local = instruction.GetLocalVariable(body.LocalVariables);
                    instruction.OpCode = CilOpCodes.Ldloca;
                    instruction.Operand = local;
                }
            }
            foreach (var local in locals.Values)
                body.LocalVariables.Remove(local);
        }

        // The new list replaces the whole body, so rows dropped from the region disappear along
        // with it.
        body.Instructions.Clear();
        foreach (var instruction in prefix)
            body.Instructions.Add(instruction);

        return true;
    }
}
