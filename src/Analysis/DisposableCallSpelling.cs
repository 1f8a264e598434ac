/*
 * Rewrites a direct `call` to a value type's own `Dispose` into a `constrained.` prefix followed
 * by `callvirt IDisposable::Dispose`, but only in bodies shaped like a loop over an enumerator
 * local. `Run` first lays out offsets. `IsEnumeration` then checks for the single try/finally
 * pattern around the enumerator local. Only when it matches does `Spell` scan for qualifying calls
 * and patch them. Both steps locate instructions and handler bounds by comparing `Offset` values,
 * so they rely on the offsets `Run` computes before either runs.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

public static class DisposableCallSpelling
{
    public static void Run(CilMethodBody body, RuntimeContext? runtimeContext = null)
    {
        body.Instructions.CalculateOffsets();

        if (IsEnumeration(body))
            Spell(body, runtimeContext);
    }

    /// <summary>
    /// Accepts only a body with these features: its one exception handler is a finally, and that
    /// finally holds just `ldloca local; call`. The try starts right after the `stloc local` that
    /// follows a GetEnumerator call. Every other use of the local is an address load followed by an
    /// accessor: exactly one get_Current and one MoveNext inside the try, and only Dispose outside
    /// it. A second handler of any kind, or a catch, fails the first test.
    /// </summary>
    internal static bool IsEnumeration(CilMethodBody body)
    {
        if (body.ExceptionHandlers is not [{ HandlerType: CilExceptionHandlerType.Finally } handler] ||
            handler.TryStart is not { } begin || handler.TryEnd is not { } end ||
            handler.HandlerStart is not { } cleanup)
            return false;

        var rows = body.Instructions;

        // The finally body, nops and endfinally aside, is the enumerator's address and one call.
        var cleanupCode = rows.Where(r =>
                r.Offset >= cleanup.Offset && r.Offset < (handler.HandlerEnd?.Offset ?? rows.EndLabel.Offset))
            .Where(r => r.OpCode.Code is not (CilCode.Nop or CilCode.Endfinally))
            .ToArray();

        if (cleanupCode is not [{ OpCode.Code: CilCode.Ldloca_S or CilCode.Ldloca } source, { OpCode.Code: CilCode.Call }] ||
            source.GetLocalVariable(body.LocalVariables) is not { } enumerable)
            return false;

        // ...and the enumerator is what produced it: the try is straight off a `GetEnumerator` call.
        var enumerator = Enumerable.Range(0, rows.Count)
            .Where(i => rows[i].Offset == begin.Offset).DefaultIfEmpty(-1).First();

        // `enumerator` is -1 when no instruction sits at the try start offset. Below 2 there is no
        // room for both the GetEnumerator call and the store before the try; a try starting at
        // index 1, for example, has only one row ahead of it.
        if (enumerator < 2
            || !rows[enumerator - 1].IsStloc()
            || rows[enumerator - 1].GetLocalVariable(body.LocalVariables) != enumerable
            || rows[enumerator - 2].Operand is not IMethodDescriptor { Name.Value: "GetEnumerator" })
            return false;

        var currents = 0;
        var moveNexts = 0;

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var addressed = row.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca;

            // Only loads, stores and address loads of locals matter here. A row touching some
            // other local passes this test and is dropped by the next one.
            if (!addressed && !row.IsLdloc() && !row.IsStloc())
                continue;

            // The store of the fresh enumerator is the one touch that needs no accessor call.
            if (row.GetLocalVariable(body.LocalVariables) != enumerable || i == enumerator - 1)
                continue;

            // Every other touch of the enumerator takes its address for an accessor call.
            if (!addressed || i + 1 >= rows.Count || rows[i + 1].Operand is not IMethodDescriptor accessor)
                return false;

            // Inside the try: `get_Current` and `MoveNext`; outside it: only `Dispose`.
            if (row.Offset >= begin.Offset && row.Offset < end.Offset)
            {
                // Names are counted here rather than returning early, so a second get_Current or
                // MoveNext inside the try makes the final check fail.
                if (accessor.Name == "get_Current")
                    currents++;
                else if (accessor.Name == "MoveNext")
                    moveNexts++;
                else
                    return false;
            }
            else if (accessor.Name != "Dispose")
                return false;
        }

        // Exactly one of each is required: a loop that reads Current twice or tests MoveNext in
        // two places is not accepted.
        return currents == 1 && moveNexts == 1;
    }

    /// <summary>
    /// Walks the body from the end, rewriting each `ldloca local; call T::Dispose()` that sits
    /// inside a finally and whose local is typed exactly T. T must be a value type that lists
    /// IDisposable and has a single public virtual Dispose and no explicit Dispose override. The
    /// call instruction object itself becomes the prefix, so any label already pointing at it still
    /// lands at the start of the rewritten pair.
    /// </summary>
    internal static void Spell(CilMethodBody body, RuntimeContext? runtimeContext = null)
    {
        var owner = body.Owner?.DeclaringModule;

        // With no declaring module there is nowhere to create the IDisposable reference, so the
        // body is left unchanged.
        if (owner is null)
            return;

        var rows = body.Instructions;

        // Bail out on any label that is neither an instruction label nor the end label.
        if (Labels(body).Any(l => l is not CilInstructionLabel && l != rows.EndLabel))
            return;

        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);

        // The IDisposable reference is scoped to the module's core library, and this reference and
        // the signature below serve both for matching candidate calls and for the inserted
        // callvirt.
        var contract = new TypeReference(owner, owner.CorLibTypeFactory.CorLibScope, "System", "IDisposable");
        // `instance void ()`: Dispose overloads that take arguments or return a value fail the
        // signature check below.
        var disposeSignature = MethodSignature.CreateInstance(owner.CorLibTypeFactory.Void);
        var spelled = false;

        // Iterating backwards means each insertion at i + 1 shifts only rows already visited, and
        // stopping at index 1 guarantees rows[i - 1] exists.
        for (var i = rows.Count - 1; i > 0; i--)
        {
            var call = rows[i];

            if (call.OpCode.Code != CilCode.Call ||
                call.Operand is not IMethodDescriptor { Name.Value: "Dispose" } method ||
                method.DeclaringType is not ITypeDefOrRef disposed ||
                !SignatureComparer.Default.Equals(method.Signature, disposeSignature) ||
                branchTargets.Contains(call))
                continue;

            if (rows[i - 1].OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca) ||
                rows[i - 1].GetLocalVariable(body.LocalVariables) is not { } local)
                continue;

            // The local must hold exactly the declaring type, and the call must sit in a finally.
            if (!SignatureComparer.Default.Equals(local.VariableType,
                    disposed is TypeSpecification specification ? specification.Signature : disposed.ToTypeSignature(true))
                || !body.ExceptionHandlers.Any(h => h.HandlerType == CilExceptionHandlerType.Finally &&
                    h.HandlerStart is { } start && call.Offset >= start.Offset &&
                    call.Offset < (h.HandlerEnd?.Offset ?? rows.EndLabel.Offset)))
                continue;

            // A generic struct such as `S<int>` is inspected through its generic type `S<T>`,
            // which carries the interface list and methods; the constrained prefix still names the
            // full instance.
            var target = disposed is TypeSpecification { Signature: GenericInstanceTypeSignature generic }
                ? generic.GenericType
                : disposed;

            var definition = target as TypeDefinition;

            // Resolution uses the supplied runtime context if there is one, otherwise the module's
            // own. A failed resolve leaves `definition` null, and the next test then skips the
            // call.
            if (definition is null)
                target.Resolve(runtimeContext ?? owner.RuntimeContext, out definition);

            // A value type implementing IDisposable through one public virtual Dispose, without an explicit override.
            if (definition is not { IsValueType: true }
                || !definition.Interfaces.Any(implementation => SignatureComparer.Default.Equals(implementation.Interface, contract))
                || definition.Methods
                    .Where(candidate => candidate.Name == method.Name && SignatureComparer.Default.Equals(candidate.Signature, method.Signature))
                    .ToArray() is not [{ IsPublic: true, IsVirtual: true, IsAbstract: false, IsStatic: false }]
                || definition.MethodImplementations.Any(implementation => implementation.Declaration?.Name == "Dispose"))
                continue;

            // For `ldloca e; call Enumerator<int>::Dispose()` this yields `ldloca e; constrained.
            // Enumerator<int>; callvirt IDisposable::Dispose()`.
            call.OpCode = CilOpCodes.Constrained;
            call.Operand = disposed;

            rows.Insert(i + 1, new CilInstruction(
                CilOpCodes.Callvirt,
                new MemberReference(contract, "Dispose", disposeSignature)));

            spelled = true;
        }

        if (!spelled)
            return;

        // Only changed bodies are expanded. Expansion turns short and macro opcodes into their
        // full forms, so branch displacements stretched by the inserted instructions still fit.
        rows.ExpandMacros();
    }

    // Every label a branch or an exception handler refers to.
    static IEnumerable<ICilLabel> Labels(CilMethodBody body)
    {
        foreach (var row in body.Instructions)
        {
            // A branch operand is a single label, while a switch operand is a list of labels; both
            // are yielded.
            if (row.Operand is ICilLabel single)
                yield return single;

            if (row.Operand is IList<ICilLabel> targets)
                foreach (var target in targets)
                    yield return target;
        }

        // Handler bounds count too, so a handler or filter boundary held as anything but an
        // instruction label also stops the rewrite.
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
                if (label is not null)
                    yield return label;
    }
}
