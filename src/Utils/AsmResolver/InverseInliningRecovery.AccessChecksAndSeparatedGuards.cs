/*
 * Access checks, layout checks and a rewrite for turning an inlined guard back into a call.
 * GuardLayout accepts void callees made of a condition prefix, one brtrue or brfalse, a throw
 * block and one ret. SeparatedGuardStarts uses that layout to propose caller indices where the
 * prefix may start, given an anchor row inside the inlined throw block. TrySeparatedGuard then
 * matches the prefix and the throw block at such a start, checks the receiver with
 * ProtectedReceiverAllowed, and replaces both with argument loads and a call.
 * InheritedFamilyMethod, CompilerGenerated, AsyncBody and PrivateFieldAction are standalone
 * metadata predicates.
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
    /// True when the callee is protected and its declaring type is the caller's type or one of that
    /// type's bases. For a static callee the walk repeats for each enclosing type of the caller;
    /// for an instance callee only the caller's own type is walked. Both seen sets stop the walks
    /// on cyclic type graphs.
    /// </summary>
    private static bool InheritedFamilyMethod(MethodDefinition caller, MethodDefinition callee)
    {
        if (!callee.IsFamily && !callee.IsFamilyAndAssembly)
            return false;

        var seen = new HashSet<TypeDefinition>();
        for (var current = caller.DeclaringType; current is not null && seen.Add(current); current = callee.IsStatic ? current.DeclaringType : null) {
            var currentSeen = new HashSet<TypeDefinition>();
            TypeDefinition? currentType = current;
            while (currentType is not null && currentSeen.Add(currentType)) {
                // This is an identity comparison, so a distinct definition object for the same
                // type does not match.
                if (ReferenceEquals(currentType, callee.DeclaringType))
                    return true;
                var baseType = currentType.BaseType;
                if (baseType is null)
                    break;
                // A base given as a definition is followed directly; a reference is resolved
                // through the caller module's runtime context, and a throw there ends this chain
                // without a match.
                if (baseType is TypeDefinition next)
                    currentType = next;
                else {
                    try {
                        baseType.Resolve(caller.DeclaringModule.RuntimeContext, out currentType);
                    } catch (Exception) {
                        break;
                    }
                }
            }
        }

        return false;
    }

    private static bool CompilerGenerated(IHasCustomAttribute member)
    {
        // Matches on the attribute constructor's declaring type name; an attribute whose
        // constructor or type is absent matches nothing.
        return member.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName is
            "System.Runtime.CompilerServices.CompilerGeneratedAttribute" or
            "System.Diagnostics.DebuggerHiddenAttribute" or
            "System.Diagnostics.CodeAnalysis.UnscopedRefAttribute" or
            "System.Runtime.CompilerServices.RequiredMemberAttribute" or
            "System.Runtime.CompilerServices.SetsRequiredMembersAttribute");
    }

    /// <summary>
    /// Decides whether the caller may reach the callee through the receiver bound in arguments,
    /// which maps each callee parameter to the caller instruction that loads it.
    /// </summary>
    private static bool ProtectedReceiverAllowed(MethodDefinition caller, MethodDefinition callee,
        Dictionary<Parameter, CilInstruction> arguments)
    {
        // For callees that OpenVirtual accepts, the receiver must be an ldarg of the caller's own
        // this, even within the same type.
        if (OpenVirtual(callee)) {
            return arguments.TryGetValue(callee.Parameters.ThisParameter, out var receiver) && receiver.IsLdarg() &&
                   receiver.GetParameter(caller.Parameters) == caller.Parameters.ThisParameter;
        }

        // Callees of the same type, non-protected callees and static callees pass without a
        // receiver check. A protected instance callee needs the caller's this as receiver, so a
        // call on another instance of a base class is refused.
        if (ReferenceEquals(caller.DeclaringType, callee.DeclaringType) || (!callee.IsFamily && !callee.IsFamilyAndAssembly))
            return true;
        if (callee.IsStatic)
            return true;
        return arguments.TryGetValue(callee.Parameters.ThisParameter, out var first) && first.IsLdarg() &&
               first.GetParameter(caller.Parameters) == caller.Parameters.ThisParameter;
    }

    /// <summary>
    /// branch is the index of the only conditional branch, throwing is the first row of the throw
    /// block, and count is its length including the throw. Example: ldarg.0, brtrue to ret, ldstr,
    /// newobj, throw, ret gives branch 1, throwing 2 and count 3, and 1 + 1 + 3 + 1 equals the six
    /// rows.
    /// </summary>
    private static bool GuardLayout(MethodDefinition callee, out int branch, out int throwing, out int count)
    {
        branch = throwing = count = -1;
        if (callee.Signature!.ReturnType.ElementType != ElementType.Void || callee.CilMethodBody!.LocalVariables.Count != 0)
            return false;

        var rows = Rows(callee.CilMethodBody);
        if (rows.Count(r => r.OpCode.Code == CilCode.Ret) != 1 ||
            rows.Count(r => r.OpCode.Code == CilCode.Throw) != 1 ||
            rows.Count(r => r.Operand is ICilLabel) != 1)
            return false;

        branch = Array.FindIndex(rows, r => r.Operand is ICilLabel);
        // A branch at index 0 is rejected because it would have no prefix to compute its
        // condition.
        if (branch <= 0 || Code(rows[branch]) is not (CilCode.Brfalse or CilCode.Brtrue) || rows[branch].Operand is not CilInstructionLabel { Instruction: { } target })
            return false;
        var throwIndex = Array.FindIndex(rows, r => ReferenceEquals(r, target));
        if (throwIndex < 0 || branch + 1 >= rows.Length)
            return false;
        // If the branch targets the ret, the throw block is the fall-through; otherwise the
        // fall-through must be the ret and the target starts the throw block.
        var returnIndex = rows[throwIndex].OpCode.Code == CilCode.Ret ? throwIndex : branch + 1;
        if (rows[returnIndex].OpCode.Code != CilCode.Ret)
            return false;
        throwing = returnIndex == throwIndex ? branch + 1 : throwIndex;
        // If no throw follows throwing, FindIndex gives -1 and the count is not positive.
        var endThrow = Array.FindIndex(rows, throwing, r => r.OpCode.Code == CilCode.Throw);
        count = endThrow - throwing + 1;
        // The length check leaves no room for rows outside the prefix, branch, throw block and
        // ret; ClosedStack must also hold.
        return count > 0 && endThrow < rows.Length && branch + 1 + count + 1 == rows.Length &&
               !Enumerable.Range(throwing, count).Contains(returnIndex) && ClosedStack(callee.CilMethodBody);
    }

    private static bool AsyncBody(MethodDefinition method)
    {
        // Both tests go by full name: a type implementing the state-machine interface, or a method
        // carrying the state-machine attribute, counts.
        return method.DeclaringType?.Interfaces.Any(i => i.Interface?.FullName == "System.Runtime.CompilerServices.IAsyncStateMachine") == true ||
               method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute");
    }

    /// <summary>
    /// Yields candidate caller indices where the callee's prefix could start, given that caller row
    /// actualAnchor was inlined from callee row sourceAnchor inside the throw block.
    /// </summary>
    private static IEnumerable<int> SeparatedGuardStarts(CilInstruction[] rows, MethodDefinition callee,
        int actualAnchor, int sourceAnchor)
    {
        if (!GuardLayout(callee, out var branch, out var throwing, out var actualCount) ||
            sourceAnchor < throwing || sourceAnchor >= throwing + actualCount)
            yield break;
        // Shifts the anchor back to where the throw block starts in the caller: throwing 2,
        // sourceAnchor 3 and actualAnchor 10 give 9.
        var actualThrow = actualAnchor - (sourceAnchor - throwing);
        for (var i = branch; i < rows.Length; i++) {
            if (Code(rows[i]) is not (CilCode.Brfalse or CilCode.Brtrue))
                continue;
            // A brtrue or brfalse qualifies when it falls through into that throw start or targets
            // it. The scan begins at branch because the prefix needs that many rows ahead of the
            // branch.
            if (i + 1 != actualThrow &&
                (rows[i].Operand is not CilInstructionLabel { Instruction: { } target } || actualThrow < 0 ||
                 actualThrow >= rows.Length || !ReferenceEquals(target, rows[actualThrow])))
                continue;
            // Example: a branch at 7 with callee branch 1 yields start 6.
            yield return i - branch;
        }
    }

    /// <summary>
    /// Replaces a guard with a call to callee when its prefix and branch sit at start and its throw
    /// block sits elsewhere in body; any failed check returns false.
    /// </summary>
    private static bool TrySeparatedGuard(CilMethodBody body, MethodDefinition callee, int start,
        IReadOnlyDictionary<CilInstruction, MethodDefinition> origins)
    {
        if (!GuardLayout(callee, out var calleeBranch, out var calleeThrow, out var throwCount))
            return false;
        // A non-private callee declared on the caller's own type is rejected.
        if (ReferenceEquals(body.Owner.DeclaringType, callee.DeclaringType) && !callee.IsPrivate)
            return false;

        var calleeRows = Rows(callee.CilMethodBody!);
        var actualRows = Rows(body);
        var actualBranch = start + calleeBranch;
        if (actualBranch >= actualRows.Length || Code(actualRows[actualBranch]) is not (CilCode.Brfalse or CilCode.Brtrue) ||
            actualRows[actualBranch].Operand is not CilInstructionLabel { Instruction: { } target })
            return false;
        // actualThrow is just the caller branch's target, which may be either the throw block or
        // the continuation.
        var actualThrow = Array.FindIndex(actualRows, r => ReferenceEquals(r, target));
        if (actualThrow < 0 || actualBranch + 1 >= actualRows.Length)
            return false;
        // polarity is true when the caller's branch target is the continuation: either the callee
        // branches to ret with the same opcode, or it branches to its throw block with the
        // opposite opcode. falls is then the target and guarded is the fall-through; otherwise the
        // two swap.
        var polarity = ReferenceEquals(((CilInstructionLabel)calleeRows[calleeBranch].Operand!).Instruction,
            calleeRows.Single(r => r.OpCode.Code == CilCode.Ret)) == (Code(calleeRows[calleeBranch]) == Code(actualRows[actualBranch]));
        var falls = polarity ? actualThrow : actualBranch + 1;
        var guarded = polarity ? actualBranch + 1 : actualThrow;
        // The throw block must lie at or after the prefix start and fit within the rows.
        if (guarded < start || guarded + throwCount > actualRows.Length)
            return false;
        // indices lists every row the call will replace; an overlap between them, or covering the
        // continuation itself, rejects the match.
        var indices = Enumerable.Range(start, calleeBranch + 1).Concat(Enumerable.Range(guarded, throwCount)).ToArray();
        if (indices.Distinct().Count() != indices.Length || indices.Contains(falls))
            return false;

        // One parameter map is passed to every row match; afterwards it must bind each parameter,
        // with this first for instance callees.
        var arguments = new Dictionary<Parameter, CilInstruction>();
        for (var i = 0; i < calleeBranch; i++) {
            if (!MatchGuardRow(body, callee, arguments, calleeRows[i], actualRows[start + i]))
                return false;
        }

        for (var i = 0; i < throwCount; i++) {
            if (!MatchGuardRow(body, callee, arguments, calleeRows[calleeThrow + i], actualRows[guarded + i]))
                return false;
        }

        var parameters = callee.IsStatic
            ? callee.Parameters.ToArray()
            : new[] { callee.Parameters.ThisParameter }.Concat(callee.Parameters).ToArray();
        if (parameters.Any(p => !arguments.ContainsKey(p)))
            return false;

        if (!ProtectedReceiverAllowed(body.Owner, callee, arguments))
            return false;

        // A region row that is a return, or that is already recorded in origins, disqualifies the
        // match.
        if (indices.Select(i => actualRows[i]).Any(r => r.OpCode.Code == CilCode.Ret || origins.ContainsKey(r) || origins.Values.Contains(callee)))
            return false;

        var region = indices.Select(i => actualRows[i]).ToHashSet(InlineThrowOrigin.Identity);

        var instructions = body.Instructions.ToArray();
        var firstArgIndex = Array.IndexOf(instructions, actualRows[start]);
        // Scans the rows outside the region. No label may lead into the region or be other than an
        // instruction label, and no fall-through may enter it except at its first row.
        for (var i = 0; i < instructions.Length; i++) {
            var instruction = instructions[i];
            // A nop carrying an operand rejects the body outright.
            if (instruction.OpCode.Code == CilCode.Nop && instruction.Operand is not null)
                return false;
            if (region.Contains(instruction))
                continue;

            IEnumerable<ICilLabel> labels = instruction.Operand is ICilLabel single
                ? new[] { single }
                : instruction.Operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>();
            foreach (var entry in labels) {
                if (entry is CilInstructionLabel { Instruction: { } referenced } && !region.Contains(referenced))
                    continue;
                return false;
            }

            var flow = instruction.OpCode.FlowControl;
            if (flow is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw)) {
                var next = instructions.Skip(i + 1).FirstOrDefault(r => r.OpCode.Code != CilCode.Nop);
                if (next is not null && region.Contains(next) && !ReferenceEquals(next, actualRows[start]))
                    return false;
            }
        }

        // The new body holds the rows before the prefix, fresh copies of each bound argument load
        // in parameter order, the call, and then the remaining rows without the region.
        var replacement = instructions.Take(firstArgIndex).ToList();
        foreach (var parameter in parameters) {
            var argument = arguments[parameter];
            replacement.Add(new CilInstruction(argument.OpCode, argument.Operand));
        }
        replacement.Add(new CilInstruction(CilOpCodes.Call, callee));
        var after = instructions.Skip(firstArgIndex).Where(r => !region.Contains(r)).ToArray();
        // When other rows now stand between the call and the continuation, for example when the
        // removed throw block did not directly precede the branch target, an explicit br is added.
        if (!ReferenceEquals(after.FirstOrDefault(r => r.OpCode.Code != CilCode.Nop), actualRows[falls]))
            replacement.Add(new CilInstruction(CilOpCodes.Br, actualRows[falls].CreateLabel()));
        replacement.AddRange(after);

        // The body's instruction list is rebuilt in place from the replacement list.
        body.Instructions.Clear();
        foreach (var instruction in replacement)
            body.Instructions.Add(instruction);
        return true;
    }

    /// <summary>
    /// True for a parameterless void instance method whose only call is a single callvirt to a
    /// unique method that is not a constructor or accessor. It must read at least two distinct
    /// private instance fields of its own type and use only argument, constant, null, string,
    /// field-load, callvirt and ret rows.
    /// </summary>
    private static bool PrivateFieldAction(MethodDefinition callee, IReadOnlyDictionary<string, MethodDefinition[]>? index = null)
    {
        if (callee.IsStatic || callee.Parameters.Count != 0 || callee.Signature!.ReturnType.ElementType != ElementType.Void)
            return false;

        var rows = Rows(callee.CilMethodBody!);
        var calls = rows.Where(r => r.OpCode.Code == CilCode.Callvirt).ToArray();
        if (calls.Length != 1 || calls[0].Operand is not IMethodDescriptor target)
            return false;
        // index, keyed by full name, spares a scan of every method in the module; without it the
        // module is searched on each call.
        var targets = index is not null
            ? (index.TryGetValue(target.FullName, out var indexed) ? indexed : Array.Empty<MethodDefinition>())
            : callee.DeclaringModule!.GetAllTypes().SelectMany(t => t.Methods).Where(m => m.FullName == target.FullName).ToArray();
        if (targets.Length != 1 || targets[0].IsConstructor || targets[0].IsGetMethod || targets[0].IsSetMethod)
            return false;

        var fields = rows.Where(r => r.OpCode.Code == CilCode.Ldfld).ToArray();
        // Each ldfld must name a private instance field declared on the callee's type.
        if (fields.Select(r => r.Operand is IFieldDescriptor field ? field.FullName : null).Distinct().Count() < 2 ||
            fields.Any(r => r.Operand is not IFieldDescriptor field || !callee.DeclaringType!.Fields.Any(f => f.IsPrivate && !f.IsStatic && SignatureComparer.Default.Equals(f, field))))
            return false;

        return rows.All(r => r.IsLdarg() || r.IsLdcI4() || r.OpCode.Code is CilCode.Ldnull or CilCode.Ret or CilCode.Callvirt or CilCode.Ldstr or CilCode.Ldfld);
    }
}
