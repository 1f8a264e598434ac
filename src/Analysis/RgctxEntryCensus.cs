/*
 * Collects, when the CPP2IL_RGCTX environment variable names an output file, one tab-separated row
 * per memory access in a method's control flow graph that reads a pointer-aligned slot of an RGCTX
 * table. Record traces each candidate operand's base back through Move definitions to decide
 * whether the table hangs off a MethodInfo or a class. It maps the slot index onto the declared
 * RGCTX definitions and asks GenericContextMethodRecovery how the same operand fares. Rows
 * accumulate in a concurrent bag, so Record can run on several methods at once, and Flush must be
 * called afterwards to write them sorted to the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Opt-in census of resolved instructions that read the RGCTX table.
/// It records both the base operand and the final memory access so constant
/// folding can be measured without changing the operations being measured.
/// </summary>
public static class RgctxEntryCensus
{
    /// <summary>
    /// Null when the variable is unset, which disables every public entry point; the value is read
    /// once when the class is first initialised.
    /// </summary>
    private static readonly string OutputPath = Environment.GetEnvironmentVariable("CPP2IL_RGCTX");
    /// <summary>
    /// Filled by Record from any thread and read only by Flush; bag order is arbitrary, hence the
    /// sort there.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new ConcurrentBag<string>();

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method)
    {
        // Methods without a control flow graph have no resolved instructions to inspect.
        if (OutputPath == null || method.ControlFlowGraph is not { } graph)
            return;

        var version = method.AppContext.MetadataVersion;
        var is32Bit = method.AppContext.Binary.is32Bit;
        var pointerSize = method.AppContext.Binary.PointerSizeBytes;
        // Either offset may be null, which switches off the classification that needs it below.
        var classOffset = Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version, is32Bit);
        var rgctxOffset = Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(version, is32Bit);
        var instructions = graph.Instructions.ToList();
        // Maps each local to its defining instruction; Resolve and IsMethodInfo walk Move chains
        // through it.
        var definitions = ClassPointerProvenance.BuildUniqueDefinitionMap(instructions);
        // The tab inside the string makes assembly and method two separate columns, matching the
        // last two header fields in Flush.
        var methodName = $"{method.DeclaringType?.DeclaringAssembly?.Name ?? "-"}\t{method.DeclaringType?.Name ?? "-"}::{method.Name}";

        foreach (var instruction in instructions)
            for (var i = 0; i < instruction.Operands.Count; i++)
                foreach (var entry in EntryOperands(instruction.Operands[i]))
                {
                    // Only plain base-plus-displacement reads at a non-negative multiple of the
                    // pointer size can address a table slot; with 8-byte pointers an addend of 20
                    // is skipped and 24 is kept.
                    if (entry.Index != null || entry.Scale != 0 || entry.Addend < 0 || entry.Addend % pointerSize != 0)
                        continue;

                    string kind;
                    // The entry's base must itself be a memory read (the table pointer loaded from
                    // a header), and that read's displacement decides which header it is.
                    if (Resolve(definitions, entry.Base) is MemoryOperand classHeader && classHeader.Index == null && classHeader.Scale == 0)
                    {
                        // Method table: the pointer is read at the rgctx-data offset of a
                        // MethodInfo, and the header's base must trace back to a method-info
                        // local.
                        if (rgctxOffset != null && classHeader.Addend == rgctxOffset.Value && Resolve(definitions, classHeader.Base) is LocalVariable methodInfoLocal && IsMethodInfo(definitions, methodInfoLocal))
                            kind = "method-table";
                        else if (Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)classHeader.Addend, version, is32Bit))
                        {
                            // The class table is proven to belong to the running method only when
                            // the class was read from the klass field of a method-info local;
                            // other class pointers keep separate tags so the groups can be counted
                            // apart.
                            if (classOffset != null && Resolve(definitions, classHeader.Base) is MemoryOperand klassHeader && klassHeader.Index == null && klassHeader.Scale == 0 && klassHeader.Addend == classOffset.Value)
                                kind = Resolve(definitions, klassHeader.Base) is LocalVariable ownerLocal && IsMethodInfo(definitions, ownerLocal) ? "type-table" : "type-table-unproven";
                            else
                                kind = "type-table-other-base";
                        }
                        else
                            continue;

                        // Slot index from displacement: 8-byte pointers and addend 24 give
                        // position 3; checked turns an addend beyond int range into an
                        // OverflowException instead of a wrapped index.
                        var position = checked((int)(entry.Addend / pointerSize));
                        var table = Entries(method, kind);
                        // Falls back to no-table or out-of-range, so a row is still written when
                        // the declared table cannot confirm the index.
                        var slot = table == null ? "no-table" : position >= table.Length ? "out-of-range" : table[position].type.ToString().Replace("IL2CPP_RGCTX_DATA_", "");
                        // Columns follow the header in Flush; derefAddend is filled only when the
                        // entry was the base of a further memory read, and nativeTarget only for
                        // calls whose first operand is a raw address.
                        Rows.Add(string.Join('\t', kind, position, table?.Length.ToString() ?? "-", slot, table != null && position < table.Length ? Resolution(method, table[position]) : "-",
                            ClassPointerProvenance.Describe(definitions, classHeader.Base, pointerSize, version, is32Bit), Role(instruction, i, instruction.Operands[i], entry),
                            instruction.Operands[i] is MemoryOperand actual && !EqualsOperand(actual, entry) ? "0x" + actual.Addend.ToString("X") : "-", instruction.IsCall && instruction.Operands.Count > 0 && instruction.Operands[0] is ulong target ? "0x" + target.ToString("X") : "-",
                            i + "/" + instruction.Operands.Count, PassVerdict(method, definitions, entry, pointerSize, version, is32Bit), Ordinal(method, definitions, instruction, i, entry, pointerSize, version, is32Bit), instruction.OpCode.ToString(), methodName));
                    }
                }
    }

    private static IEnumerable<MemoryOperand> EntryOperands(object operand)
    {
        if (operand is not MemoryOperand memory)
            yield break;
        // Yields the operand and, when its base is itself a memory read, that base too, so both a
        // direct slot read and a load through the slot's pointer are checked.
        yield return memory;
        if (memory.Base is MemoryOperand baseMemory)
            yield return baseMemory;
    }

    private static string Role(Instruction instruction, int operandIndex, object operand, MemoryOperand entry)
    {
        // Reference comparison: the operand counts as written only if it is the very object held
        // as the destination.
        var write = ReferenceEquals(operand, instruction.Destination) ? "write" : null;
        // -deref marks an operand that reads through the table entry instead of being the entry
        // itself.
        var dereference = operand is MemoryOperand actual && !EqualsOperand(actual, entry) ? "-deref" : "";
        if (write != null)
            return write + dereference;

        // Indirect calls treat operand 0 as the target; direct calls are labelled managed when
        // operand 0 is a method context and native otherwise.
        return instruction.OpCode switch
        {
            OpCode.IndirectCall => (operandIndex == 0 ? "indirect-target" : "indirect-arg") + dereference,
            OpCode.Call or OpCode.CallVoid => (instruction.Operands[0] is MethodAnalysisContext ? "managed-arg" : "native-arg") + dereference,
            OpCode.Move => "move" + dereference,
            _ => instruction.OpCode.ToString().ToLowerInvariant() + dereference
        };
    }

    private static string Ordinal(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Instruction instruction, int operandIndex, MemoryOperand entry, int pointerSize, float version, bool is32Bit)
    {
        if (!instruction.IsCall)
            return "-";

        MethodAnalysisContext? callee = null;
        if (GenericContextMethodRecovery.TryGetRGCTXDataIndex(entry, definitions, pointerSize, version, is32Bit, out var typeIndex))
            callee = GenericContextMethodRecovery.ResolveRGCTXDataMethod(method, typeIndex, false);
        else if (GenericContextMethodRecovery.TryGetMethodRGCTXDataIndex(entry, definitions, pointerSize, version, is32Bit, out var methodIndex))
            callee = GenericContextMethodRecovery.ResolveRGCTXDataMethod(method, methodIndex, true);

        if (callee == null)
            return "-";

        // Turns the operand position into a zero-based argument position by skipping leading
        // operands, two for Call and one otherwise.
        var offset = operandIndex - (instruction.OpCode == OpCode.Call ? 2 : 1);
        int expected;
        try
        {
            // Instance methods get one extra slot for the this argument; reading the callee's
            // parameters can throw, which yields unknown.
            expected = callee.Parameters.Count + (!callee.IsStatic ? 1 : 0);
        }
        catch
        {
            return "unknown";
        }

        // An entry passed right after all declared arguments is the hidden generic-context
        // argument; an instance callee with two parameters expects 3, so offset 3 gives
        // hidden-last and offset 1 gives ordinal1-expected3.
        return offset == expected ? "hidden-last" : "ordinal" + offset + "-expected" + expected;
    }

    private static string PassVerdict(MethodAnalysisContext method, IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        MemoryOperand entry, int pointerSize, float version, bool is32Bit)
    {
        // A type-table match is tried first; a method-table match is consulted only when it fails.
        if (GenericContextMethodRecovery.TryGetRGCTXDataIndex(entry, definitions, pointerSize, version, is32Bit, out var typeIndex))
            return GenericContextMethodRecovery.ResolveRGCTXDataMethod(method, typeIndex, false) == null ? "pass-type-nomethod" : "pass-type-ok";
        if (GenericContextMethodRecovery.TryGetMethodRGCTXDataIndex(entry, definitions, pointerSize, version, is32Bit, out var methodIndex))
            return GenericContextMethodRecovery.ResolveRGCTXDataMethod(method, methodIndex, true) == null ? "pass-method-nomethod" : "pass-method-ok";
        return "pass-nomatch";
    }

    /// <summary>
    /// Bases compare by reference, so two structurally equal but separate base objects count as
    /// different.
    /// </summary>
    private static bool EqualsOperand(MemoryOperand a, MemoryOperand b) => ReferenceEquals(a.Base, b.Base) && a.Addend == b.Addend && a.Index == b.Index;

    private static Il2CppRGCTXDefinition[]? Entries(MethodAnalysisContext method, string kind)
    {
        try
        {
            // Method tables are looked up only on generic shared methods; for others the slot
            // reads no-table.
            if (kind == "method-table")
                return IsGenericShared(method) ? method.Definition?.RgctXs : null;
            // Generic instances carry their RGCTX definitions on the generic type definition, so
            // the lookup goes there.
            var declaringType = method.DeclaringType is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : method.DeclaringType;
            return declaringType?.Definition?.RgctXs;
        }
        catch
        {
            // Any failure while reading metadata is reported as a missing table instead of
            // aborting the census.
            return null;
        }
    }

    private static bool IsGenericShared(MethodAnalysisContext method)
    {
        // A method counts as shared when it or its declaring type declares generic parameters, or
        // the type is a generic instance; a throw means not shared.
        try { return method.GenericParameters.Count > 0 || method.DeclaringType?.GenericParameters?.Count > 0 || method.DeclaringType is GenericInstanceTypeAnalysisContext; }
        catch { return false; }
    }

    private static string Resolution(MethodAnalysisContext method, Il2CppRGCTXDefinition entry)
    {
        try
        {
            // Type, array and class slots resolve to a type context, method slots to a method
            // context; the result text keeps success, null results and failures apart.
            switch (entry.type)
            {
                case Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_TYPE:
                case Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_ARRAY:
                case Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS:
                {
                    var resolved = Utils.Il2CppTypeToContext.ResolveIl2CppType(method.DeclaringType!.DeclaringAssembly.AppContext, entry.Type!);
                    return resolved != null ? "ok:" + resolved.FullName : "null-type";
                }
                case Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD:
                {
                    var resolved = method.AppContext.ResolveContextForMethod(new Cpp2IlMethodRef(entry.MethodSpec!));
                    return resolved != null ? $"ok:{resolved.DeclaringType?.Name}::{resolved.Name}" : "null-method";
                }
                default:
                    return "unhandled-kind";
            }
        }
        catch (Exception e)
        {
            // Exceptions become a column value naming the exception type, so one bad entry does
            // not stop the row.
            return "throw:" + e.GetType().Name;
        }
    }

    private static bool IsMethodInfo(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local)
    {
        var seen = new HashSet<LocalVariable>();
        // Follows local-to-local moves back to the first local not defined by such a move; the
        // seen set stops on a cycle.
        while (seen.Add(local) && definitions.TryGetValue(local, out var definition)
            && definition.OpCode == OpCode.Move && definition.Operands.Count >= 2
            && definition.Operands[1] is LocalVariable source)
            local = source;

        // The chain's end counts as a MethodInfo if the local is flagged so or was loaded directly
        // from a method context.
        return local.IsMethodInfo || (definitions.TryGetValue(local, out var final) && final.OpCode == OpCode.Move && final.Operands.Count >= 2 && final.Operands[1] is MethodAnalysisContext);
    }

    private static object? Resolve(IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? operand)
    {
        var seen = new HashSet<LocalVariable>();
        // Unlike IsMethodInfo, accepts any Move source, stopping at the first non-local value, an
        // undefined local, a non-Move definition or a revisited local.
        while (operand is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition)
            && definition.OpCode == OpCode.Move && definition.Operands.Count >= 2)
            operand = definition.Operands[1];
        return operand;
    }

    public static void Flush()
    {
        if (OutputPath == null)
            return;

        // Creates or overwrites the file, so a second Flush rewrites it with all rows gathered so
        // far.
        using var output = new StreamWriter(OutputPath);
        output.WriteLine("table\tindex\ttableLen\tslotKind\tresolution\tbaseProvenance\trole\tderefAddend\tnativeTarget\tpos\tpassVerdict\tordinal\topcode\tassembly\tmethod");
        // Ordinal sort makes the output independent of thread scheduling.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            output.WriteLine(row);
    }
}
