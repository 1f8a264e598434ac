/*
 * Scans every instruction of a method's control-flow graph and rewrites recognised
 * compare-exchange calls so their operands name a managed helper, the destination local and the
 * address of a resolved field. Three shapes are tried in turn: native atomic-add recovery, calls
 * tagged with a NativeAtomicFieldRecovery.Call proof whose field AtomicField resolves, and calls
 * to a numeric address that NativeCallUtils reports as a compare-exchange helper. The last shape
 * resolves its field through TryGetExchangedField and the generic Interlocked.CompareExchange.
 * Field resolution follows unique definitions through moves to an owner-plus-offset add.
 */
using System;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrites native compare-exchange primitives back into the managed atomic helpers they came from.
/// </summary>
public static class CompareExchangeRecovery
{
    /// <summary>
    /// Returns true if at least one instruction was rewritten; a method without a control-flow
    /// graph is left untouched and returns false.
    /// </summary>
    public static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        if (graph is null)
            return false;

        var changed = false;
        foreach (var instruction in graph.Instructions)
        {
            if (NativeAtomicAddRecovery.TryRecover(method, instruction))
            {
                changed = true;
                continue;
            }

            // The proof-tagged shape needs exactly five operands; if its field cannot be resolved,
            // nothing is rewritten here and the instruction falls through to the numeric-helper
            // check below.
            if (instruction.OpCode == OpCode.Call &&
                instruction.Operands is [NativeAtomicFieldRecovery.Call proof, LocalVariable destination, var locationAst, var newValueAst, var expectedAst])
            {
                var location = AtomicField(method, graph, proof, locationAst);
                if (location is not null)
                {
                    instruction.Operands = [
                        proof.Target,
                        destination,
                        new AddressOfOperand(location),
                        newValueAst,
                        expectedAst
                    ];
                    // This branch overwrites the destination type with the field type, while the
                    // helper branch below only fills a type that is missing.
                    destination.Type = proof.Field.FieldType;
                    changed = true;
                    continue;
                }
            }

            if (instruction.OpCode == OpCode.Call &&
                instruction.Operands.Count >= 5 &&
                instruction.Operands[1] is LocalVariable direct &&
                instruction.Operands[0].IsNumeric())
            {
                // Operand 0 holds the native call target as a number; operands 2 to 4 are carried
                // over in the same positions as in the proof-tagged form.
                var helper = Convert.ToUInt64(instruction.Operands[0]);
                if (NativeCallUtils.IsCompareExchangeHelper(method, helper))
                {
                    var location = TryGetExchangedField(method, graph, instruction.Operands[2]);
                    // The call stays as it was unless a field is found and GetCompareExchange
                    // yields a helper, which it does not for value-type or unreadable field types.
                    var comparison = location is null ? null : GetCompareExchange(method, location);
                    if (location is not null && comparison is not null)
                    {
                        instruction.Operands = [
                            comparison,
                            direct,
                            new AddressOfOperand(location),
                            instruction.Operands[3],
                            instruction.Operands[4]
                        ];
                        direct.Type ??= SafeFieldType(location.Field);
                        changed = true;
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// The this, parameter and capture cases return without the final identity check; only fields
    /// resolved from the location operand must match proof.Field by reference and proof.Offset.
    /// SingleOrDefault throws if more than one local matches.
    /// </summary>
    private static FieldReference? AtomicField(MethodAnalysisContext method, ISILControlFlowGraph graph, NativeAtomicFieldRecovery.Call proof, object? location)
    {
        if (proof.OriginalThis)
        {
            var instance = method.ParameterLocals.SingleOrDefault(l => l.IsThis);
            return instance is null ? null : new FieldReference(proof.Field, instance, proof.Offset);
        }

        if (proof.ParameterIndex >= 0)
        {
            var parameter = method.ParameterLocals.SingleOrDefault(l => !l.IsThis && l.ParameterIndex == proof.ParameterIndex);
            return parameter is null ? null : new FieldReference(proof.Field, parameter, proof.Offset);
        }

        // A CaptureAt of 0 turns this case off; the local is matched by register name and gets
        // proof.Owner as its type only if it had none.
        if (proof.CaptureAt is not 0 && location is LocalVariable capture && capture.Register.Name == proof.CaptureName)
        {
            capture.Type ??= proof.Owner;
            return new FieldReference(proof.Field, capture, proof.Offset);
        }

        var field = TryGetExchangedField(method, graph, location);
        // Fallback for a memory operand with a local base, no index and no scale: a zero addend
        // means the base itself holds the field address, otherwise the addend is looked up as an
        // offset in the base's known type.
        if (field is null && location is MemoryOperand { Base: LocalVariable memoryBase, Index: null, Scale: 0 } memory)
        {
            if (memory.Addend == 0)
                field = TryGetExchangedField(method, graph, memoryBase);
            else if (memoryBase.Type is { } baseType && MetadataResolver.FindFieldAtOffset(baseType, memory.Addend) is { } target)
                field = new FieldReference(target, memoryBase, (int)memory.Addend);
        }

        return field is null || !ReferenceEquals(field.Field, proof.Field) || field.Offset != proof.Offset ? null : field;
    }

    /// <summary>
    /// Example: if x is defined only by x = y and y only by y = obj + 24, with obj's type known,
    /// the result is the field at offset 24 of that type, owned by obj.
    /// </summary>
    private static FieldReference? TryGetExchangedField(MethodAnalysisContext method, ISILControlFlowGraph graph, object? argument)
    {
        if (argument is FieldReference field)
            return field;

        if (argument is not LocalVariable local)
            return null;

        // Concurrent code often passes the exact same managed field address through simple SSA moves.
        var definition = UniqueDefinition(graph, local);
        // At most eight moves are followed; a local with no definition or several ends the chain
        // with null, which then fails the Add check.
        for (var i = 0; i < 8 && definition?.OpCode == OpCode.Move && definition.Operands is [var _, LocalVariable source]; i++)
            definition = UniqueDefinition(graph, source);

        if (definition is not { OpCode: OpCode.Add, Operands: [var _, LocalVariable owner, var offsetAst] } || owner.Type is not { } ownerType || !offsetAst.IsNumeric())
            return null;

        var offset = Convert.ToInt64(offsetAst);
        // Offsets of zero or less never resolve to a field here.
        if (offset <= 0)
            return null;

        var target = MetadataResolver.FindFieldAtOffset(ownerType, offset);
        return target is null ? null : new FieldReference(target, owner, (int)offset);
    }

    /// <summary>
    /// A definition is any instruction whose first operand is this exact local object, compared by
    /// reference. The whole graph is scanned on each call, and null comes back for no definition or
    /// for two or more.
    /// </summary>
    private static Instruction? UniqueDefinition(ISILControlFlowGraph graph, LocalVariable local)
    {
        Instruction? result = null;
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Operands.Count is 0 || !ReferenceEquals(instruction.Operands[0], local))
                continue;

            if (result is not null)
                return null;
            result = instruction;
        }
        return result;
    }

    private static MethodAnalysisContext? GetCompareExchange(MethodAnalysisContext method, FieldReference field)
        => GetCompareExchange(method, SafeFieldType(field.Field));

    /// <summary>
    /// Only reference types qualify, matching the class constraint of the generic
    /// Interlocked.CompareExchange&lt;T&gt;. The open method is found in mscorlib as a static
    /// overload with three parameters and one generic parameter, then instantiated over the field
    /// type; a missing assembly, type or method gives null.
    /// </summary>
    internal static MethodAnalysisContext? GetCompareExchange(MethodAnalysisContext method, TypeAnalysisContext? fieldType)
    {
        if (fieldType is null || fieldType.IsValueType || fieldType is GenericParameterTypeAnalysisContext)
            return null;

        var method_helper = method.AppContext.GetAssemblyByName("mscorlib")?.GetTypeByFullName("System.Threading.Interlocked")?.Methods
            .FirstOrDefault(candidate => candidate.Name == "CompareExchange" && candidate.IsStatic && candidate.Parameters.Count == 3 && candidate.GenericParameters.Count == 1);
        return method_helper?.MakeGenericInstanceMethod([fieldType]);
    }

    /// <summary>
    /// Any exception from reading FieldType is swallowed and reported as null, so callers treat it
    /// like an unknown type.
    /// </summary>
    private static TypeAnalysisContext? SafeFieldType(FieldAnalysisContext field)
    {
        try
        {
            return field.FieldType;
        }
        catch
        {
            return null;
        }
    }
}
