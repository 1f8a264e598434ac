/*
 * Rewrites emitted CIL so that loads of instance fields the calling type cannot access become
 * calls to a public getter whose body is exactly that field load. Finish walks every method with
 * an AsmResolver body and gives Rewrite a prover for each one. The prover maps a field definition
 * back to its analysis context and asks NativeReadableFieldView for an exact getter. Rewrite then
 * checks the getter's signature, accessibility, dispatch and body shape itself, so a getter from
 * the prover is not enough for a rewrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

internal static class NativeExactGetterEmissionRecovery
{
    internal static void Finish(ApplicationAnalysisContext app)
    {
        if ((app.ValueModel & ValueModelMode.Scalar) == 0) return;
        var runtime = app.GetExtraData<RuntimeContext>("AsmResolverRuntimeContext");
        // Built lazily on first use and shared by all callers. It holds instance fields of
        // reference type on reference types, keyed by their AsmResolver definition.
        Dictionary<FieldDefinition, FieldAnalysisContext>? fields = null;
        foreach (var caller in app.AllTypes.SelectMany(type => type.Methods))
        {
            var method = caller.GetExtraData<MethodDefinition>("AsmResolverMethod");
            if (method?.CilMethodBody is null) continue;
            Rewrite(method, runtime, field =>
            {
                if (fields is null)
                {
                    fields = [];
                    foreach (var candidate in app.AllTypes.SelectMany(type => type.Fields))
                        if (!candidate.IsStatic && !candidate.FieldType.IsValueType &&
                            !candidate.DeclaringType.IsValueType &&
                            candidate.GetExtraData<FieldDefinition>("AsmResolverField") is { } candidateField)
                            fields[candidateField] = candidate;
                }
                // Import failures become null through Try, which Rewrite treats as having no
                // getter.
                return fields.TryGetValue(field, out var metadataField) &&
                    NativeReadableFieldView.ExactGetter(caller, metadataField) is { } getter &&
                    method.DeclaringModule is { } module
                        ? Try(() => getter.ToMethodDescriptor(module)) : null;
            });
        }
    }

    /// <summary>
    /// Returns how many ldfld instructions were replaced. Loads after a prefix instruction are
    /// skipped, as are static fields and fields already accessible from the method's declaring
    /// type.
    /// </summary>
    internal static int Rewrite(MethodDefinition method, RuntimeContext? runtime,
        Func<FieldDefinition, IMethodDescriptor?> prove)
    {
        if (method.CilMethodBody is not { } body || method.DeclaringType is null) return 0;
        var replaced = 0;
        for (var i = 0; i < body.Instructions.Count; i++)
        {
            var instruction = body.Instructions[i];
            if (instruction.OpCode.Code != CilCode.Ldfld || instruction.Operand is not IFieldDescriptor reference ||
                (i > 0 && body.Instructions[i - 1].OpCode.OpCodeType == CilOpCodeType.Prefix)) continue;
            // Any exception while resolving or checking leaves this instruction unchanged and
            // moves on to the next.
            try
            {
                var field = reference as FieldDefinition;
                if (field is null && runtime is not null) reference.Resolve(runtime, out field);
                // The getter must be an instance method with no parameters or generic parameters,
                // declared on the field reference's declaring type and returning exactly the
                // field's type.
                if (field is null || field.IsStatic || field.IsAccessibleFromType(method.DeclaringType, runtime) ||
                    prove(field) is not { } getter || getter.Signature is not { HasThis: true } signature ||
                    signature.ParameterTypes.Count != 0 || signature.GenericParameterCount != 0 ||
                    !SignatureComparer.Default.Equals(getter.DeclaringType, reference.DeclaringType) ||
                    !SignatureComparer.Default.Equals(signature.ReturnType, reference.Signature?.FieldType))
                    continue;
                var exact = getter as MethodDefinition;
                if (exact is null && runtime is not null) getter.Resolve(runtime, out exact);
                // The resolved getter must be public, concrete, not a constructor and accessible.
                // If it is virtual, it must be final or on a sealed type. It may have no exception
                // handlers and no locals.
                if (exact is not { IsStatic: false, IsPublic: true, IsAbstract: false } ||
                    exact.DeclaringType is not { } declaring ||
                    exact.CilMethodBody is not { } targetBody ||
                    exact.IsConstructor || !exact.IsAccessibleFromType(method.DeclaringType, runtime) ||
                    exact.IsVirtual && !exact.IsFinal && !declaring.IsSealed ||
                    targetBody.ExceptionHandlers.Count != 0 || targetBody.LocalVariables.Count != 0)
                    continue;
                // Ignoring nops, the body must be exactly three instructions: ldarg.0 (or
                // ldarg/ldarg.s whose parameter has signature index 0), ldfld of the same field,
                // then ret.
                var executable = targetBody.Instructions.Where(
                    instruction => instruction.OpCode.Code != CilCode.Nop).ToArray();
                if (executable.Length != 3 ||
                    !(executable[0].OpCode.Code == CilCode.Ldarg_0 ||
                        (executable[0].OpCode.Code is CilCode.Ldarg or CilCode.Ldarg_S &&
                            executable[0].Operand is Parameter { MethodSignatureIndex: 0 })) ||
                    executable[1].OpCode.Code != CilCode.Ldfld ||
                    executable[1].Operand is not IFieldDescriptor accessed ||
                    !SignatureComparer.Default.Equals(accessed, reference) ||
                    executable[2].OpCode.Code != CilCode.Ret) continue;
                // Both ldfld and a parameterless instance call pop the object reference and push a
                // value of the field's type, so the stack shape is unchanged.
                instruction.OpCode = CilOpCodes.Callvirt;
                instruction.Operand = getter;
                replaced++;
            }
            catch
            {
            }
        }
        return replaced;
    }

    /// <summary>
    /// Returns null instead of letting any exception from produce escape.
    /// </summary>
    private static T? Try<T>(Func<T?> produce)
        where T : class
    {
        try { return produce(); } catch { return null; }
    }
}
