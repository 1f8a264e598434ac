/*
 * Replaces direct reads of an instance field in one control-flow graph with calls to a proven
 * public getter. CanRead checks the getter's signature and every occurrence of the field in the
 * graph, then caches either a list of replaceable reads or null. A single occurrence that cannot
 * be replaced rejects the field outright. Apply then walks all accepted reads in instruction
 * order, either turning a plain move into a getter call or inserting a getter call into a fresh
 * temporary ahead of the consuming instruction. CanRead must run for each field before Apply,
 * because Apply only rewrites what the plans hold and empties them afterwards.
 */
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// proveGetter supplies the candidate getter for a field, or null; registerLocal, when given,
/// receives each temporary local that Apply creates.
/// </summary>
internal sealed class OutlinedGetterReadPlan(
    ISILControlFlowGraph graph, Func<FieldAnalysisContext, MethodAnalysisContext?> proveGetter,
    Action<LocalVariable>? registerLocal = null)
{
    /// <summary>
    /// Operand is the index of the field reference within Row.Operands, kept so Apply can check and
    /// replace that exact slot.
    /// </summary>
    private sealed record Read(
        Instruction Row, int Operand, FieldReference Reference, MethodAnalysisContext Getter);

    /// <summary>
    /// A null entry marks a field that was rejected or is still being examined; a list holds the
    /// reads Apply will rewrite.
    /// </summary>
    private readonly Dictionary<FieldAnalysisContext, List<Read>?> plans = new();
    private int temporaryId;

    internal bool CanRead(FieldAnalysisContext field)
    {
        if (plans.TryGetValue(field, out var existing))
            return existing != null;
        // Recording null before any check turns every early return into a cached rejection, and a
        // repeated request for the same field while it is being examined answers false.
        plans.Add(field, null);

        var getter = proveGetter(field);
        // The getter must be a public, non-generic, parameterless instance method whose return
        // type matches the field's type.
        if (getter is not { IsStatic: false, Parameters.Count: 0, GenericParameters.Count: 0 } ||
            (getter.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(field.FieldType, getter.ReturnType))
            return false;

        var referenceType = IlGenerator.IsPlainReferenceType(field.FieldType);
        // References are taken as 8 bytes wide; a width of 0 means the scalar type is unsupported.
        var width = referenceType ? 8 : GuardedReferenceFieldRecovery.ScalarWidth(field.FieldType);
        if (width == 0 || field.IsStatic || field.BackingData is null)
            return false;

        var reads = new List<Read>();
        foreach (var row in graph.Instructions)
        {
            for (var index = 0; index < row.Operands.Count; index++)
            {
                var operand = row.Operands[index];
                // ContainsField also finds the field nested in parents, addresses, memory bases or
                // array elements, so any such use falls into the rejecting branch below.
                if (!ContainsField(operand, field))
                    continue;

                // A read qualifies only as a direct, unconverted access at the field's own offset
                // and width, through a reference-typed local whose type is assignable to the
                // declaring type.
                if (row is
                    {
                        NumericConversion: null,
                        WidthExtension: null
                    } &&
                    operand is FieldReference reference &&
                    reference.Field == field &&
                    reference.Parent == null &&
                    !reference.IsStaticRooted &&
                    reference.Offset == field.Offset &&
                    reference.Access is ({ } _, { } accessWidth) &&
                    accessWidth == width &&
                    reference.Local is { Type: { IsValueType: false } type } owner &&
                    !owner.TypeFromSiblingSlotVersion &&
                    type.IsAssignableTo(field.DeclaringType) &&
                    CanReplaceRead(row, index, field, graph.Instructions))
                    reads.Add(new Read(row, index, reference, getter));
                else
                {
                    if (LayoutProbe.Enabled)
                    {
                        var access = operand as FieldReference;
                        LayoutProbe.RecordNote(
                            "outlined-consumer-read", row.ToString(),
                            $"offset={access?.Offset}/{field.Offset}; access={access?.Access}; owner={access?.Local}; " +
                            $"owner-sibling={access?.Local?.TypeFromSiblingSlotVersion}; destination={row.Destination}; " +
                            $"destination-sibling={(row.Destination as LocalVariable)?.TypeFromSiblingSlotVersion}",
                            field.DeclaringType.FullName, field.Name);
                    }
                    // One unreplaceable occurrence rejects the whole field, leaving its cached
                    // entry null.
                    return false;
                }
            }
        }
        // A field that is never read gets no plan either.
        if (reads.Count == 0)
            return false;

        plans[field] = reads;
        return true;
    }

    internal void Apply()
    {
        if (plans.Values.All(reads => reads is null or { Count: 0 }))
            return;
        // Position in graph.Instructions orders the rewrites, and localNames collects names
        // already written so that temporaries do not collide with them.
        var order = graph.Instructions.Select((row, index) => (row, index)).ToDictionary(pair => pair.row, pair => pair.index);
        var localNames = graph.Instructions.Select(row => row.Destination).OfType<LocalVariable>()
            .Select(local => local.Register.Name).ToHashSet();
        foreach (var read in plans.Values.Where(reads => reads != null)
                     .SelectMany(reads => reads!).OrderBy(read => order[read.Row]).ThenBy(read => read.Operand))
        {
            var row = read.Row;
            // A slot that no longer holds the recorded reference, or a reference without an owner
            // local, is left alone.
            if (!ReferenceEquals(row.Operands[read.Operand], read.Reference) || read.Reference.Local is not { } owner)
                continue;
            // A move [dest, field] becomes the call [getter, dest, owner], matching the Call
            // layout of method, destination, then receiver that CanReplaceRead assumes.
            if (row.OpCode == OpCode.Move && row.Operands[0] is LocalVariable destination)
            {
                row.OpCode = OpCode.Call;
                row.Operands = [read.Getter, destination, owner];
                row.PreservesReadTiming = true;
                destination.Type ??= read.Getter.ReturnType;
                continue;
            } 
            // temporaryId keeps counting across Apply calls, and the loop skips any name already
            // present.
            string name;
            do
            {
                name = "outlined_consumer_read_" + temporaryId++;
            } while (!localNames.Add(name));
            var local = new LocalVariable(name, new Register(null, name), read.Getter.ReturnType);
            registerLocal?.Invoke(local);
            // The getter call goes immediately before the consuming row and shares its index and
            // address; its result then replaces the field operand.
            var block = graph.FindBlockByInstruction(row);
            block.Instructions.Insert(block.Instructions.IndexOf(row),
                new Instruction(row.Index, OpCode.Call, read.Getter, local, owner)
                {
                    Address = row.Address,
                    PreservesReadTiming = true
                });
            row.Operands[read.Operand] = local;
        }
        // Emptying the lists keeps a second Apply from rewriting again, while CanRead still
        // answers true for these fields.
        foreach (var reads in plans.Values)
            reads?.Clear();
    }

    /// <summary>
    /// Decides whether the field operand at index can be swapped for a getter result without
    /// changing what the row does.
    /// </summary>
    private static bool CanReplaceRead(
        Instruction row, int index, FieldAnalysisContext field, IReadOnlyList<Instruction> rows)
    {
        if (row.OpCode == OpCode.Move)
        {
            // The field must be the source of a two-operand move into an ordinary local that is
            // assigned nowhere else in the graph and whose type, if known, matches the field's.
            return index == 1 && row.Operands is { Count: 2 } &&
                   row.Operands[0] is LocalVariable destination and
                       { IsThis: false, IsMethodInfo: false, IsReturnBuffer: false, ParameterIndex: < 0,
                         TypeFromSiblingSlotVersion: false } &&
                   (destination.Type == null || ValueTypeStackBufferRecovery.SameSnapshotType(destination.Type, field.FieldType))
                   && rows.Count(other => ReferenceEquals(other.Destination, destination)) == 1;
        }

        if (row.OpCode is OpCode.Call or OpCode.Transfer)
        {
            // Calls that return a non-enum struct are refused.
            if (row.Operands[0] is not MethodAnalysisContext called ||
                called.ReturnType is { IsValueType: true, IsEnumType: false, Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST })
                return false;
            // Call operands are method, destination, then arguments, while Transfer has no
            // destination. For an instance call [m, dest, receiver, a0] with the field at 3, the
            // receiver takes 2, argumentIndex becomes 3, and parameterIndex is 0.
            var argumentIndex = row.OpCode == OpCode.Call ? 2 : 1;
            if (!called.IsStatic)
            {
                // As a receiver, the field must be a plain reference and the called method's
                // declaring type a reference type.
                if (index == argumentIndex)
                    return !called.DeclaringType!.IsValueType && IlGenerator.IsPlainReferenceType(field.FieldType) &&
                           PrefixCannotThrow(row, index);
                argumentIndex++;
            }
            var parameterIndex = index - argumentIndex;
            // The index must fall on a declared parameter that is not passed by reference.
            if (parameterIndex < 0 || parameterIndex >= called.Parameters.Count ||
                LocalVariables.GetCallParameterType(called, row, parameterIndex) is ByRefTypeAnalysisContext)
                return false;
        }
        else if (row.OpCode is
                 OpCode.CheckEqual or OpCode.CheckGreaterEqual or OpCode.CheckGreaterThan or
                 OpCode.CheckLessOrEqual or OpCode.BranchIfFalse or OpCode.BranchIfTrue)
        {
            // For comparisons and branches only later operands qualify; a return accepts the field
            // only as its first operand, and every other opcode is refused.
            if (index == 0)
                return false;
        }
        else if (row.OpCode != OpCode.Return || index != 0)
            return false;
        return PrefixCannotThrow(row, index);
    }

    /// <summary>
    /// Earlier operands are limited to locals, method references and numeric or bool constants, so
    /// running the getter before the row moves it past no other memory read.
    /// </summary>
    private static bool PrefixCannotThrow(Instruction row, int index) =>
        row.Operands.Take(index).All(value => value is LocalVariable or MethodAnalysisContext or bool or byte or sbyte or
            short or ushort or int or uint or long or ulong or float or double);

    /// <summary>
    /// Searches recursively for the field, compared by reference, anywhere inside an operand's
    /// nested structure.
    /// </summary>
    private static bool ContainsField(object? operand, FieldAnalysisContext field) => operand switch
    {
        FieldReference reference => ReferenceEquals(reference.Field, field) || ContainsField(reference.Parent, field),
        FieldAnalysisContext candidate => ReferenceEquals(candidate, field),
        AddressOfOperand address => ContainsField(address.Value, field),
        MemoryOperand memory => ContainsField(memory.Base, field) || ContainsField(memory.Index, field),
        ElementReference element => ContainsField(element.Array, field),
        _ => false
    };
}
