/*
 * Decides per method whether a specialized emission may run, one that rewrites inaccessible scalar
 * field reads into proved getter calls, and otherwise falls back to the ordinary method. Record
 * marks a control flow graph, and Applies tests that mark. Generate wraps emission in a
 * transaction that re-checks scalar sources, and hands it callbacks that add or remove a
 * Suppressed entry for the method. Require refuses on value loss, folds ldfld into callvirt, and
 * then checks the whole body with a bitmap proof. Refusals are raised as RefusedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils.AsmResolver;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Normal emission starts with no owned set; the method-scoped graph marker
/// grants the specialized pipeline only after the scalar source typing proof
/// succeeds, and a candidate refusal suppresses the marker and emits the
/// ordinary baseline method.
/// </summary>
internal static class FiniteScalarFieldEmission
{
    internal sealed class RefusedException : DecompilerException
    {
        public RefusedException(string reason)
            : base($"Scalar member lowering is not certified: {reason}")
        {
        }
    }

    /// <summary>
    /// Keyed weakly by graph, so a mark lives only as long as its graph, and presence alone is the
    /// mark.
    /// </summary>
    private static readonly ConditionalWeakTable<ISILControlFlowGraph, Marker> Used = new();
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Marker> Suppressed = new();
    /// <summary>
    /// Built lazily, once per application context, on the first field that Require needs to look
    /// up.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Dictionary<FieldDefinition, FieldAnalysisContext>> Fields = new();

    internal static void Record(ISILControlFlowGraph graph)
    {
        // GetValue only creates a marker when none exists, so repeated calls leave a single mark.
        Used.GetValue(graph, static _ => new Marker());
    }

    internal static bool IsSuppressed(MethodAnalysisContext method)
    {
        return Suppressed.TryGetValue(method, out _);
    }

    internal static bool Applies(MethodAnalysisContext method)
    {
        return method.ControlFlowGraph is { } graph && Used.TryGetValue(graph, out _);
    }

    /// <summary>
    /// Unmarked methods return at once. Any nonzero fabricated count refuses, as does an invented
    /// value or any value-loss warning.
    /// </summary>
    internal static void Require(MethodAnalysisContext method, CilMethodBody body, int fabricated)
    {
        if(!Applies(method))
            return;

        // Value loss in the shared manager is not merely a warning: it has already
        // changed the ISIL from a write/field value into a propagated default.
        // The scheduled finite set must refuse before any source-parity witness.
        if(fabricated != 0 || method.InventedUnnameableValue
           || method.AnalysisWarnings.Any(IsValueLossWarning))
            throw new RefusedException("incomplete-value");
        RequireScalarSources(method);

        Refold(body, descriptor =>
        {
            // A null result tells Refold to keep the original ldfld, so unresolved fields stay as
            // direct reads.
            if(descriptor.Resolve(body.Owner.DeclaringModule?.RuntimeContext, out var field) != ResolutionStatus.Success)
                return null;
            var fields = Fields.GetValue(method.AppContext, static app =>
            {
                var map = new Dictionary<FieldDefinition, FieldAnalysisContext>();
                foreach(var type in app.AllTypes)
                {
                    foreach(var member in type.Fields)
                    {
                        var definition = member.GetExtraData<FieldDefinition>("AsmResolverField");
                        if(definition is not null)
                            map[definition] = member;
                    }
                }
                return map;
            });
            // Only fields not visible from the method are rewritten, so visible fields and fields
            // without a wrapper keep their ldfld.
            if(!fields.TryGetValue(field, out var wrapper)
               || IlGenerator.IsFieldVisibleFrom(wrapper, method))
                return null;
            // The guarded scalar getter proof is tried first, and the direct reference getter
            // proof only when it finds nothing.
            var proof = NativeGuardedScalarGetterProof.Find(method, wrapper)
                        ?? (NativeInlinePairGetterProof.TryProveDirectReferenceGetter(
                               method, wrapper, out var directGetter, out _)
                            ? directGetter
                            : null);
            return proof is null
                ? null
                : proof.ToMethodDescriptor(body.Owner.DeclaringModule);
        });
        // The check runs after refolding, so it sees the rewritten calls. Its counterexample
        // becomes the refusal reason.
        if(!ScheduledBitmapEmissionProof.Check(body, out var counterexample, certifyAggregateHomes: true))
            throw new RefusedException(counterexample);
    }

    internal static void RequireScalarSources(MethodAnalysisContext method)
    {
        // A scalar destination assigned from a non-enum value type of no
        // primitive width is an unproved aggregate view and is refused.
        if(method.ControlFlowGraph.Instructions.Any(UnprovedScalarAssignment))
            throw new RefusedException("implicit-aggregate-scalar-view");
    }

    internal static bool UnprovedScalarAssignment(Instruction row)
    {
        // Only two-operand moves are considered, with the destination at index 0 and the source at
        // index 1.
        if(row.OpCode != OpCode.Move || row.Operands.Count != 2)
            return false;

        var destination = OperandType(row.Operands[0]);
        var source = OperandType(row.Operands[1]);
        // A move of a non-enum struct with primitive width 0 into an int local returns true. A
        // source that is an enum or a primitive returns false, as does any operand whose type is
        // unknown.
        return destination is not null
               && (destination.IsEnumType || AggregateValueModel.PrimitiveWidth(destination.Type) > 0)
               && source is not null
               && source.IsValueType
               && !source.IsEnumType
               && AggregateValueModel.PrimitiveWidth(source.Type) == 0;
    }

    /// <summary>
    /// Replace scalar field reads rendered as direct `ldfld` with a proved
    /// parameterless property/method call.
    /// </summary>
    internal static bool Refold(CilMethodBody body, Func<IFieldDescriptor, IMethodDescriptor?> prove)
    {
        var changed = false;
        for(var index = 0; index < body.Instructions.Count; index++)
        {
            var instruction = body.Instructions[index];
            // An ldfld after a prefix instruction is skipped, because swapping it for callvirt
            // would leave that prefix on a different opcode.
            if(instruction.OpCode.Code != CilCode.Ldfld
               || instruction.Operand is not IFieldDescriptor field
               || (index > 0 && body.Instructions[index - 1].OpCode.OpCodeType == CilOpCodeType.Prefix))
                continue;

            var getter = prove(field);
            // The getter must be instance, non-generic and parameterless, return exactly the field
            // type and share its declaring type. Ldfld and callvirt both pop one object and push
            // one value, so the stack shape is unchanged.
            if(getter?.Signature is not { HasThis: true, GenericParameterCount: 0, ParameterTypes.Count: 0 }
               || !SignatureComparer.Default.Equals(field.Signature?.FieldType, getter.Signature.ReturnType)
               || !SignatureComparer.Default.Equals(
                   field.DeclaringType?.ToTypeSignature(body.Owner.DeclaringModule?.RuntimeContext),
                   getter.DeclaringType?.ToTypeSignature(body.Owner.DeclaringModule?.RuntimeContext)))
                continue;

            instruction.OpCode = CilOpCodes.Callvirt;
            instruction.Operand = getter;
            changed = true;
        }
        return changed;
    }

    internal static bool IsValueLossWarning(string warning)
    {
        // Matching is ordinal. The default-value phrase may appear anywhere, while every other
        // pattern must start the warning.
        return warning.IndexOf("read as its default value", StringComparison.Ordinal) >= 0
               || warning.StartsWith("Assignment dropped", StringComparison.Ordinal)
               || warning.StartsWith("Call result dropped", StringComparison.Ordinal)
               || warning.StartsWith("Emitting placeholder for unresolved native call", StringComparison.Ordinal)
               || warning.StartsWith("Skipping unresolved indirect call", StringComparison.Ordinal)
               || warning.StartsWith("Method ends with non empty stack", StringComparison.Ordinal);
    }

    internal static void Generate(
        MethodAnalysisContext method,
        MethodDefinition definition,
        Action emit,
        bool reanalyze = true)
    {
        // Without reanalysis the already prepared context goes straight into
        // the transaction and its scalar sources are not checked again.
        if(reanalyze && !Applies(method))
        {
            emit();
            return;
        }

        CompletedEmissionTransaction.Run(method, definition, () =>
        {
            if(reanalyze && Applies(method))
                RequireScalarSources(method);
            emit();
        }, () => Applies(method) && !IsSuppressed(method),
        () => Suppressed.Add(method, new Marker()),
        () => Suppressed.Remove(method),
        exception =>
        {
            // Refusal notes are recorded only while the layout probe is enabled.
            if(LayoutProbe.Enabled)
                LayoutProbe.RecordNote("scalar-member-emission-refused",
                    method.FullName, exception.Message);
        }, reanalyze);
    }

    /// <summary>
    /// Any exception from the candidate is passed to refused, then reset runs before baseline.
    /// Release runs on every path, including when the fallback itself throws.
    /// </summary>
    internal static void Run(Action candidate, Action reset, Action baseline, Action<Exception> refused, Action release)
    {
        try
        {
            candidate();
        }
        catch(Exception exception)
        {
            refused(exception);
            reset();
            baseline();
        }
        finally
        {
            release();
        }
    }

    private sealed class Marker;

    /// <summary>
    /// Only locals and field references yield a type. Any other operand gives null, which makes
    /// UnprovedScalarAssignment return false.
    /// </summary>
    internal static TypeAnalysisContext? OperandType(object operand)
    {
        return operand switch
        {
            LocalVariable local => local.Type,
            FieldReference field => field.Field.FieldType,
            _ => null,
        };
    }
}
