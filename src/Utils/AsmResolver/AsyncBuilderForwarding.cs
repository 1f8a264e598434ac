/*
 * Scans async methods in the given modules, finds each value-type state machine, and inside its
 * MoveNext rewrites calls that reach through a field nested in the builder field so that they call
 * a method on the builder type itself. Candidate builder methods come from pattern-matching every
 * method in the source modules, which are the player modules read from disk plus the given
 * modules, against a fixed forwarding shape. A call-site is rewritten only when exactly one
 * wrapper matches its inner field, builder type and called method. The rewrite turns the inner
 * ldflda into a nop and points the call at that wrapper, instantiated with the call's own type
 * arguments. SitesRefolded is static state: the outer Run resets it, and each processed MoveNext
 * body adds its count to it.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class AsyncBuilderForwarding
{
    /// <summary>
    /// Number of call-sites rewritten by the last <see cref="Run"/> across the supplied
    /// modules. Diagnostic.
    /// </summary>
    public static int SitesRefolded { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        // Reset so the count reflects only this run, not earlier calls.
        SitesRefolded = 0;

        // Forwarder sources: the player modules read from the game assembly (when it is on disk)
        // plus the supplied modules.
        var forwardingModules = FrameworkInliningRecovery.ReadPlayerModules(Cpp2IlApi.RuntimeOptions?.PathToAssembly, modules).Concat(modules).ToArray();

        foreach (var module in modules)
        {
            foreach (var type in module.GetAllTypes())
            {
                foreach (var method in type.Methods)
                {
                    // The attribute is compared by full name, so a copy of the attribute type in
                    // any assembly qualifies.
                    if (!method.CustomAttributes.Any(a =>
                        a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute"))
                        continue;

                    var sm = StateMachineDeclaration.FindStateMachine(type, method);
                    // Class-based state machines are skipped here; the inner Run also rejects
                    // them.
                    if (sm is not { IsValueType: true })
                        continue;
                    var builderField = sm.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>t__builder");
                    if (builderField is null)
                        continue;

                    // Rewrite inside MoveNext only.
                    foreach (var moveNext in sm.Methods.Where(m => !m.IsStatic && m.Name == "MoveNext" && m.Parameters.Count == 0 && m.Signature?.ReturnType.FullName == "System.Void"))
                    {
                        var body = moveNext.CilMethodBody;
                        // MoveNext overloads without a CIL body are passed over.
                        if (body is not null)
                            SitesRefolded += Run(body, builderField, forwardingModules);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Refolds calls that go through an inlined inner field of <paramref name="builder"/>
    /// back into the builder's own forwarding wrapper (see <see cref="TryWrapper"/>); returns
    /// the number of call-sites rewritten in <paramref name="body"/>.
    /// </summary>
    internal static int Run(CilMethodBody body, FieldDefinition builder, IEnumerable<ModuleDefinition> sources)
    {
        var instance = body.Owner?.DeclaringType;
        // The builder must be an instance field of the very struct that owns this body; otherwise
        // nothing is touched and 0 is returned.
        if (instance is not { IsValueType: true } || builder.IsStatic || builder.DeclaringType != instance)
            return 0;

        // The wrapper table is built anew on every call, from all methods of all sources.
        var wrappers = sources
            .SelectMany(m => m.GetAllTypes())
            .SelectMany(t => t.Methods)
            .Select(TryWrapper)
            .Where(p => p != null)
            .Cast<Forwarder>()
            .ToArray();

        // Expand macros so branch operands are instruction references; intraprocedural control
        // flow may only target the marked origin instructions.
        var rows = body.Instructions;
        // After expansion, short forms such as ldloca.s and ldarg.0 become ldloca and ldarg with
        // explicit operands, which the exact opcode comparisons and This() below rely on.
        rows.ExpandMacros();
        var entries = new HashSet<CilInstruction>();
        // Records each branch or handler target. A null label is accepted, but a label that does
        // not resolve to an instruction of this body makes the whole body ineligible.
        bool Label(ICilLabel? label)
        {
            if (label == null)
                return true;
            if (label is not CilInstructionLabel { Instruction: { } instruction } || !rows.Contains(instruction))
                return false;
            entries.Add(instruction);
            return true;
        }

        foreach (var row in rows)
        {
            // A single unresolvable target, plain or inside a switch list, leaves the body
            // unchanged with 0 rewrites.
            if (!Label(row.Operand as ICilLabel))
                return 0;
            if (row.Operand is IList<ICilLabel> targets && targets.Any(l => !Label(l)))
                return 0;
        }

        foreach (var handler in body.ExceptionHandlers)
        {
            // Handler boundaries count as entry points too; FilterStart is null for non-filter
            // handlers and passes.
            if (!new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart }.All(Label))
                return 0;
        }

        var rewritten = 0;

        // The window spans six rows, and i + 5 < Count keeps rows[i + 5] in range; with Count 6
        // only i = 0 is tried.
        for (var i = 0; i + 5 < rows.Count; i++)
        {
            // ldarg.0; ldflda <>t__builder; ldflda <inner>; ldloca local; ldarg.0; call Method<TLocal, TStateMachine>.
            if (!This(rows[i]) || rows[i + 1].OpCode != CilOpCodes.Ldflda || !SignatureComparer.Default.Equals(rows[i + 1].Operand as IFieldDescriptor, builder))
                continue;
            if (rows[i + 2].OpCode != CilOpCodes.Ldflda || rows[i + 2].Operand is not IFieldDescriptor inner)
                continue;
            if (rows[i + 3].OpCode != CilOpCodes.Ldloca || rows[i + 3].Operand is not CilLocalVariable local || !This(rows[i + 4]))
                continue;
            // Only the first row may be a jump target. A jump into rows i+1..i+5 would expect the
            // inner field's address on the stack, which the rewrite no longer provides.
            if (rows[i + 5].OpCode != CilOpCodes.Call || rows[i + 5].Operand is not MethodSpecification { Signature.TypeArguments.Count: 2 } call ||
                Enumerable.Range(i + 1, 5).Any(n => entries.Contains(rows[n])))
                continue;

            var setter = call.Signature!.TypeArguments;
            // For example, with local awaiter of type A in state machine S, the call must be
            // Method<A, S>, and those same arguments later instantiate the wrapper.
            if (!SignatureComparer.Default.Equals(setter[0], local.VariableType) || !SignatureComparer.Default.Equals(setter[1], instance.ToTypeSignature()))
                continue;

            // The wrapper must address the same inner field, belong to the builder field's type,
            // and forward to the same generic method that the site calls directly.
            var matching = wrappers.Where(w => SignatureComparer.Default.Equals(w.Field, inner) && SignatureComparer.Default.Equals(w.Method.DeclaringType!.ToTypeSignature(), builder.Signature?.FieldType) && SignatureComparer.Default.Equals((IMethodDescriptor)w.Inner.Method!, (IMethodDescriptor)call.Method!)).ToArray();
            // No match or an ambiguous match leaves the site as it was.
            if (matching.Length != 1)
                continue;
            // The wrapper is imported into the body's own module before it is instantiated.
            var modified = body.Owner!.DeclaringModule!.DefaultImporter.ImportMethod(matching[0].Method).MakeGenericInstanceMethod(setter);

            // A nop keeps the instruction count and label objects intact; the builder's address
            // now stays on the stack as the wrapper's this.
            rows[i + 2].OpCode = CilOpCodes.Nop;
            rows[i + 2].Operand = null;

            // The opcode stays call; only the target changes.
            rows[i + 5].Operand = modified;
            rewritten++;
        }

        return rewritten;
    }

    /// <summary>
    /// Matches a forwarding wrapper: <c>ldarg.0; ldflda &lt;inner field&gt;; ldarg.1; ldarg.2;
    /// call inner-method; ret</c>, where both parameters are passed by reference at the
    /// wrapper's own method generic parameters, and the inner method is found by exact name
    /// and signature in the wrapper's module, with matching generic parameter attributes
    /// and constraints.
    /// </summary>
    private static Forwarder? TryWrapper(MethodDefinition method)
    {
        // Any implementation flag at all disqualifies the method.
        if (!method.IsPublic || method.IsStatic || method.IsVirtual || method.IsConstructor || method.ImplAttributes != 0)
            return null;

        var builder = method.DeclaringType;
        if (builder is not { IsValueType: true, IsPublic: true, DeclaringType: null })
            return null;

        // A non-generic builder lets its type signature be compared directly with the builder
        // field's type.
        if (builder.GenericParameters is not { Count: 0 })
            return null;

        // Broad parameter-shape envelope; the inner method's exact signature is what
        // ultimately decides the wrapper's identity.
        var signature = method.Signature;
        if (signature is not { HasThis: true, GenericParameterCount: 2 } ||
            signature.ReturnType is not { ElementType: ElementType.Void } ||
            signature.IncludeSentinel || signature.SentinelParameterTypes.Count != 0 || signature.ParameterTypes.Count != 2 ||
            method.GenericParameters.Count != 2)
            return null;

        if (method.CilMethodBody is not { ExceptionHandlers: { Count: 0 }, LocalVariables: { Count: 0 } })
            return null;

        // Nops are removed before counting, so bodies padded with nops still match.
        var rows = method.CilMethodBody.Instructions.ToArray()
            .Where(r => r.OpCode != CilOpCodes.Nop)
            .ToArray();

        // Argument index 0 means this; indices 1 and 2 mean the two declared parameters.
        if (rows.Length != 6 || !Argument(rows[0], method, 0) ||
            rows[1].OpCode != CilOpCodes.Ldflda || rows[1].Operand is not FieldDefinition { IsStatic: false } field || field.DeclaringType != method.DeclaringType ||
            !Argument(rows[2], method, 1) || !Argument(rows[3], method, 2) ||
            rows[4].OpCode != CilOpCodes.Call || rows[4].Operand is not MethodSpecification { Signature.TypeArguments.Count: 2 } inner ||
            rows[5].OpCode != CilOpCodes.Ret)
            return null;

        var called = ((IMethodDescriptor?)inner.Method)?.Signature;
        // The inner method must have the same instance signature as the wrapper, so the by-ref
        // arguments pass through unchanged.
        if (called is not { HasThis: true, GenericParameterCount: 2 } || !SignatureComparer.Default.Equals(called, signature))
            return null;
        // The called method must be declared on the type of the field whose address was taken.
        if (!SignatureComparer.Default.Equals(inner.DeclaringType?.ToTypeSignature(true), field.Signature?.FieldType))
            return null;

        for (var index = 0; index < 2; index++)
        {
            // The wrapper takes ref !!0 then ref !!1 and forwards !!0, !!1 in that order; any
            // reordering rejects it.
            if (signature.ParameterTypes[index] is not ByReferenceTypeSignature { BaseType: GenericParameterSignature { ParameterType: GenericParameterType.Method } parameter } || parameter.Index != index)
                return null;
            if (inner.Signature!.TypeArguments[index] is not GenericParameterSignature { ParameterType: GenericParameterType.Method } argument || argument.Index != index)
                return null;
        }

        // Reduces the call's declaring type to a definition, whether it is referenced directly or
        // as a generic instance; anything else yields null and fails the candidate check.
        var declaringType = inner.DeclaringType switch
        {
            TypeDefinition definition => definition,
            TypeSpecification { Signature: GenericInstanceTypeSignature { GenericType: TypeDefinition definition } } => definition,
            _ => null
        };

        // When the call goes through a reference rather than a definition, it is looked up by name
        // and exact signature.
        var candidates = inner.Method is MethodDefinition direct
            ? new[] { direct }
            : declaringType?.Methods.Where(m => m.Name == inner.Name && SignatureComparer.Default.Equals(m.Signature, called)).ToArray();

        // Exactly one candidate, from the wrapper's own module, with two generic parameters.
        if (candidates is not { Length: 1 } || candidates[0].DeclaringModule != method.DeclaringModule || candidates[0].GenericParameters.Count != 2)
            return null;

        var target = candidates[0];
        for (var index = 0; index < 2; index++)
        {
            var parameter = method.GenericParameters[index];
            var innerParameter = target.GenericParameters[index];
            // Attributes must be equal, and every constraint on the wrapper's parameter must also
            // appear on the inner one, so instantiating the wrapper never demands more than the
            // original call satisfied.
            if (parameter.Attributes != innerParameter.Attributes ||
                parameter.Constraints.Any(c => !innerParameter.Constraints.Any(other => SignatureComparer.Default.Equals(c.Constraint, other.Constraint))))
                return null;
        }

        return new(method, field, inner);
    }

    private static bool Argument(CilInstruction row, MethodDefinition method, int index)
    {
        var parameters = method.Parameters;
        // For index 2, this compares against parameters[1], the second declared parameter.
        return row.IsLdarg() && row.GetParameter(parameters) == (index == 0 ? parameters.ThisParameter : parameters[index - 1]);
    }

    private static bool This(CilInstruction row)
    {
        // Matches only ldarg of signature slot 0, which in an instance method such as MoveNext is
        // this.
        return row.IsLdarg() && row.Operand is Parameter { MethodSignatureIndex: 0 };
    }

    /// <summary>
    /// Holds the wrapper, the inner field it addresses and the generic call it forwards to.
    /// </summary>
    private sealed record Forwarder(MethodDefinition Method, IFieldDescriptor Field, MethodSpecification Inner);
}
