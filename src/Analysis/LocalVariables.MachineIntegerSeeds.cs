/*
 * Fills in local types in several independent ways. Int32 spreads to untyped locals across plain
 * moves and phis until nothing changes. Versions of an address-taken stack slot share a type when
 * all their known types agree. Single-definition locals loaded with a type, method or string
 * literal are seeded. Separately, PhiZeroProof with dominance checks lets a proven-zero local in a
 * 4-byte store through a pointer, or in an equality test against a reference field read through an
 * accumulator pointer, be replaced by a literal 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Full passes repeat until one changes nothing. The result says whether any pass changed
    /// something, so a single extra pass settles even when the first succeeded.
    /// </summary>
    private static bool SpreadMachineIntegerSeeds(List<Instruction> instructions, TypeAnalysisContext int32, HashSet<LocalVariable> excluded)
    {
        var anyChange = false;
        var changed = true;

        while (changed)
        {
            changed = false;

            foreach (var instruction in instructions)
            {
                switch (instruction.OpCode)
                {
                    // The source's Int32 is tried first; only when the source is not Int32 does
                    // the target's Int32 flow back into the source.
                    case OpCode.Move when instruction.Operands is [LocalVariable target, LocalVariable source]:
                        if (ReferenceEquals(source.Type, int32))
                            changed |= SetMachineIntegerIfUnknown(target, int32, excluded);
                        else if (ReferenceEquals(target.Type, int32))
                            changed |= SetMachineIntegerIfUnknown(source, int32, excluded);
                        break;

                    case OpCode.Phi when instruction.Operands is { Count: >= 1 } operands && operands[0] is LocalVariable result:
                        changed |= SpreadAcrossPhi(instruction, result, int32, excluded);
                        break;
                }
            }

            anyChange |= changed;
        }

        return anyChange;
    }

    /// <summary>
    /// Operand 0 is the result and the rest are inputs. phi(r, a:Int32, b:untyped) types r and b as
    /// Int32, while phi(r, a:Int32, b:string) bails with no change. An untyped result with all
    /// inputs untyped also yields nothing.
    /// </summary>
    private static bool SpreadAcrossPhi(Instruction phi, LocalVariable result, TypeAnalysisContext int32, HashSet<LocalVariable> excluded)
    {
        var resultIsInt32 = ReferenceEquals(result.Type, int32);
        
        for (var i = 1; i < phi.Operands.Count; i++)
        {
            if (phi.Operands[i] is LocalVariable local && local.Type is { } type)
            {
                if (!ReferenceEquals(type, int32))
                    return false; // Mixed types, bail out.
                resultIsInt32 = true;
            }
        }

        if (!resultIsInt32)
            return false;
        
        var changed = SetMachineIntegerIfUnknown(result, int32, excluded);

        for (var i = 1; i < phi.Operands.Count; i++)
        {
            if (phi.Operands[i] is LocalVariable local)
                changed |= SetMachineIntegerIfUnknown(local, int32, excluded);
        }

        return changed;
    }

    /// <summary>
    /// Only operands 1 and 2, the compared values, are inspected; HasTypedOperand below also
    /// includes operand 0.
    /// </summary>
    private static bool HasTypedComparisonOperand(Instruction instruction)
    {
        for (var i = 1; i < instruction.Operands.Count && i < 3; i++)
        {
            if (GetOperandType(instruction.Operands[i]) is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A numeric value outside Int64, such as a ulong above long.MaxValue, raises OverflowException
    /// and counts as non-zero.
    /// </summary>
    private static bool IsZeroConstant(object operand)
    {
        if (!operand.IsNumeric())
            return false;

        try
        {
            return Convert.ToInt64(operand) == 0;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both bounds are exclusive: 0xFFFFFF and -0xFFFFFF pass, 0x1000000 and 0 do not.
    /// </summary>
    private static bool IsSmallNonZeroConstant(object operand)
    {
        if (!operand.IsNumeric())
            return false;

        try
        {
            var value = Convert.ToInt64(operand);
            return value != 0 && value is > -0x1000000 and < 0x1000000;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static bool HasTypedOperand(Instruction instruction)
    {
        for (var i = 0; i < instruction.Operands.Count && i < 3; i++)
        {
            if (GetOperandType(instruction.Operands[i]) is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A local is unsafe when it is a memory operand base, the local behind a field reference, or
    /// has its address taken anywhere.
    /// </summary>
    private static HashSet<LocalVariable> FindLocalsUnsafeToSeed(List<Instruction> instructions)
    {
        var unsafeLocals = new HashSet<LocalVariable>();

        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                switch (operand)
                {
                    case MemoryOperand { Base: LocalVariable baseLocal }: unsafeLocals.Add(baseLocal); break;
                    case FieldReference { Local: { } fieldLocal }: unsafeLocals.Add(fieldLocal); break;
                    case AddressOfOperand { Value: LocalVariable addressedLocal }: unsafeLocals.Add(addressedLocal); break;
                }
            }
        }

        return unsafeLocals;
    }

    /// <summary>
    /// Vector registers and excluded locals are never typed, even when their type is unknown.
    /// </summary>
    private static bool SetMachineIntegerIfUnknown(LocalVariable local, TypeAnalysisContext int32, HashSet<LocalVariable> excluded)
    {
        return !IsVectorRegister(local)
               && !excluded.Contains(local)
               && SetTypeIfUnknown(local, int32);
    }

    private static bool IsVectorRegister(LocalVariable local)
    {
        var name = local.Register.Name;
        return name is not null && (name.StartsWith("xmm", StringComparison.Ordinal) ||
                                    name.StartsWith("ymm", StringComparison.Ordinal) ||
                                    name.StartsWith("zmm", StringComparison.Ordinal));
    }

    /// <summary>
    /// The copy map is built once and shared by every per-instruction call.
    /// </summary>
    private static void SeedRuntimeClassesFromObjectHeaders(MethodAnalysisContext method, List<Instruction> instructions, HashSet<LocalVariable> readAsRuntimeClass)
    {
        if (readAsRuntimeClass.Count == 0)
            return;

        var copies = BuildCopyMap(instructions);

        foreach (var instruction in instructions)
            PropagateRuntimeClassFromObjectHeader(instruction, method, readAsRuntimeClass, copies);
    }

    /// <summary>
    /// Keyed by register number, so different versions of the same slot share one group; each local
    /// is listed once, and slots addressed through a single version are dropped.
    /// </summary>
    private static List<List<LocalVariable>> GroupAddressedStackSlotVersions(List<Instruction> instructions)
    {
        var groups = new Dictionary<int, List<LocalVariable>>();

        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is not AddressOfOperand { Value: LocalVariable { Register.Name: not null } local })
                    continue;

                if (!local.Register.Name!.StartsWith("stack", StringComparison.Ordinal))
                    continue;

                if (!groups.TryGetValue(local.Register.Number, out var versions))
                    groups[local.Register.Number] = versions = [];

                if (!versions.Contains(local))
                    versions.Add(local);
            }
        }

        return groups.Values.Where(v => v.Count > 1).ToList();
    }

    private static void NoteAddressedSlotVersions(MethodAnalysisContext method, List<List<LocalVariable>> slots)
    {
        foreach (var versions in slots)
        {
            var knownTypes = versions.Select(v => v.Type?.FullName).Where(n => n is not null).Distinct().ToList();
            // The third figure is the version count minus the number of distinct type names, not a
            // count of untyped versions. RecordNote discards the row unless the probe is enabled.
            LayoutProbe.RecordNote(
                "slotversion",
                knownTypes.Count.ToString(), versions.Count.ToString(), (versions.Count - knownTypes.Count).ToString(),
                "-", "-",
                method.DeclaringType?.Name ?? "-", method.Name ?? "-", "-",
                string.Join(",", knownTypes.Take(6))
            );
        }
    }

    /// <summary>
    /// Agreement is judged by FullName. Versions typed int and int with one untyped take int and
    /// are flagged TypeFromSiblingSlotVersion, while int against long leaves the group untouched.
    /// </summary>
    private static bool PropagateAcrossAddressedStackSlots(List<List<LocalVariable>> slots)
    {
        var anyChange = false;

        foreach (var versions in slots)
        {
            TypeAnalysisContext? consensus = null;
            var disagreement = false;

            foreach (var local in versions)
            {
                var type = local.Type;
                if (type is null)
                    continue;

                if (consensus is null)
                    consensus = type;
                else if (consensus.FullName != type.FullName)
                    disagreement = true;
            }

            if (consensus is null || disagreement)
                continue;

            foreach (var local in versions)
            {
                if (!SetTypeIfUnknown(local, consensus))
                    continue;

                local.TypeFromSiblingSlotVersion = true;
                anyChange = true;
            }
        }

        return anyChange;
    }

    /// <summary>
    /// A type, method or string literal seeds a local only when it is written exactly once, since
    /// any other write could hold something else. Seeded types overwrite existing ones, and
    /// definition counts are computed only when a literal move appears.
    /// </summary>
    internal static void SeedRuntimeClassTypes(MethodAnalysisContext method, List<Instruction> instructions)
    {
        // We need to know which locals only ever receive one value before
        // committing a type to them.
        Dictionary<LocalVariable, int>? definitionCounts = null;

        bool IsSingleDefinition(LocalVariable local)
        {
            definitionCounts ??= CountDefinitions(instructions);
            return definitionCounts.TryGetValue(local, out var count) && count == 1;
        }

        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2)
                continue;

            if (instruction.Operands[0] is not LocalVariable destination)
                continue;

            switch (instruction.Operands[1])
            {
                // The literal is wrapped as a runtime class of that type rather than given the
                // type itself.
                case TypeAnalysisContext typeLiteral when IsSingleDefinition(destination):
                    destination.Type = new RuntimeClassTypeAnalysisContext(typeLiteral, typeLiteral.DeclaringAssembly);
                    break;

                case MethodAnalysisContext when IsSingleDefinition(destination):
                    // il2cpp takes a method argument as a pointer to its handle,
                    // `&$METHOD`, and the receiving code reads it as a MethodInfo.
                    destination.IsMethodInfo = true;
                    break;

                case string when IsSingleDefinition(destination):
                    destination.Type = method.AppContext.SystemTypes.SystemStringType;
                    break;
            }
        }
    }

    internal static ZeroProofRefusal ProveZeroLocal(ISILControlFlowGraph graph, LocalVariable local)
    {
        // Each call builds a new PhiZeroProof over the graph.
        return new PhiZeroProof(graph).Prove(local);
    }

    /// <summary>
    /// Rewrite a 4 byte store through a local pointer as a store of a literal 0
    /// when the stored local is proven to be zero, its definition dominates the
    /// store, and the stored type resolves to a 32-bit integer (or an enum over one).
    /// Only runs when the method has at least one by-ref parameter.
    /// </summary>
    internal static bool RewriteByRefScalarZeroStores(ISILControlFlowGraph graph, IReadOnlyList<TypeAnalysisContext> parameters)
    {
        if (!parameters.Any(p => p is ByRefTypeAnalysisContext))
            return false;

        // Graphs whose entry or exit block is not among their blocks, or that contain an empty
        // block, are left alone.
        var blocks = graph.Blocks.ToHashSet();
        if (!blocks.Contains(graph.EntryBlock) || !blocks.Contains(graph.ExitBlock) || blocks.Any(b => b.Instructions.Count == 0))
            return false;

        var allInstructions = graph.Blocks
            .SelectMany(b => b.Instructions.Select((i, n) => (Instruction: i, Block: b, Index: n)))
            .ToList();
        // Every writer of each local is kept, so the pointer chase below can demand exactly one.
        var definitions = allInstructions
            .Where(r => r.Instruction.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Instruction.Destination!)
            .ToDictionary(g => g.Key, g => g.ToList());

        var dominance = DominatorInfo.ForDominanceQueries(graph);

        var proof = new PhiZeroProof(graph);
        var rewrote = false;

        // The pointee type of the pointer a zero is stored through: the element of the by-ref type
        // it is, or is a plain single-definition copy of, where that copy dominates the store.
        TypeAnalysisContext? TypeOfFirstZeroOutStore(LocalVariable pointer, Block block, int position, HashSet<LocalVariable> visited)
        {
            // The visited set ends the chase on a copy cycle.
            if (!visited.Add(pointer))
                return null;
            if (pointer.Type is ByRefTypeAnalysisContext byRef)
                return byRef.ElementType;
            // The pointer must have exactly one writer, a plain Move from another local without a
            // spellable conversion, placed earlier in the same block or in a dominating block;
            // anything else gives up.
            if (!definitions.TryGetValue(pointer, out var writers) || writers is not [var (writer, writerBlock, writerIndex)]
                || writer is not { OpCode: OpCode.Move, Operands: [_, LocalVariable copied] } || writer.CarriesASpellableConversion
                || (ReferenceEquals(writerBlock, block) ? writerIndex >= position : !dominance.Dominates(writerBlock, block)))
                return null;
            return TypeOfFirstZeroOutStore(copied, writerBlock, writerIndex, visited);
        }

        foreach (var (instruction, writeBlock, writePosition) in allInstructions)
        {
            if (instruction.OpCode != OpCode.Move)
                continue;

            // A conversion stamp or a width extension makes this Move something
            // other than a plain 4 byte store, so decline it.
            if (instruction.NumericConversion is not null || instruction.WidthExtension is not null)
                continue;

            // Only a store through a bare local base (no index, zero addend and scale, 4-byte
            // value) of a local source qualifies.
            if (instruction.Operands is not [MemoryOperand { Base: LocalVariable localBase, Index: null, Addend: 0, Scale: 0, ValueSize: 4 }, LocalVariable source])
                continue;

            if (proof.Prove(source) != ZeroProofRefusal.ProvenZero)
                continue;

            // Dominance, not mere reachability: a live store elsewhere in the
            // graph must not license a rewrite at a read it never reaches.
            if (!proof.DominatesUse(source, writeBlock, writePosition))
                continue;

            var storedType = TypeOfFirstZeroOutStore(localBase, writeBlock, writePosition, new HashSet<LocalVariable>());
            // An enum is reduced to its underlying type, so an enum over int or uint also
            // qualifies.
            if (storedType?.IsEnumType == true)
                storedType = X64CallingConventionResolver.TryGetEnumUnderlyingType(storedType);

            if (storedType?.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4))
                continue;

            // Only the stored value becomes 0; the store target is untouched.
            instruction.Operands[1] = 0;
            rewrote = true;
        }

        return rewrote;
    }

    /// <summary>
    /// Rewrite the value operand of a CheckEqual / CheckNotEqual comparison to a
    /// literal 0 when the other operand is a pointer-sized managed-reference field
    /// read through a local that traces back, through plain copies, to an
    /// accumulator pointer, the value operand is a non-enum, non-primitive value
    /// type local proven to be zero, and its definition dominates the comparison.
    /// </summary>
    internal static bool RewriteOutReferenceZeroComparisons(ISILControlFlowGraph graph)
    {
        var instructions = graph.Instructions;

        // Cheap pre-check: no point building the index below unless some
        // instruction defines an accumulator pointer.
        if (!instructions.Any(i => i.Destination is LocalVariable v && IsAccumulatorPointer(v)))
            return false;

        // Only locals written exactly once are indexed, so the copy chase below stops at any
        // multiply-written local.
        var definitions = instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());

        var proof = new PhiZeroProof(graph);
        var rewrote = false;

        foreach (var block in graph.Blocks)
        {
            for (var i = 0; i < block.Instructions.Count; i++)
            {
                var comparison = block.Instructions[i];
                if (comparison.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
                    continue;

                if (comparison.FloatingDomain is not null || comparison.Operands.Count != 3)
                    continue;

                // Each side is tried as the field read; the value is the opposite operand, so slot
                // 1 pairs with operand 2 and slot 2 with operand 1.
                for (var slot = 1; slot <= 2; slot++)
                {
                    if (comparison.Operands[slot] is not FieldReference { Local: { } loaded } field)
                        continue;

                    if (!IsManagedReference(field.Field.FieldType) || ClassifyZeroFieldUse(field) != FieldZeroUse.PointerSized)
                        continue;

                    var valueOperand = comparison.Operands[3 - slot];

                    // Only non-enum, non-primitive value types qualify.
                    if (valueOperand is not LocalVariable { Type: { IsValueType: true, IsEnumType: false } valueType } valueLocal
                        || MetadataResolver.IsScalarPrimitive(valueType))
                        continue;

                    // Follow single-definition plain copies back from the loaded
                    // local until it reaches an accumulator pointer.
                    var seen = new HashSet<LocalVariable>();
                    LocalVariable blind = loaded;

                    // The chase stops at an accumulator pointer, a revisit, a local without a
                    // single definition, or a definition that is not a plain local-to-local Move.
                    while (!IsAccumulatorPointer(blind)
                           && seen.Add(blind)
                           && definitions.TryGetValue(blind, out var definition)
                           && definition.OpCode == OpCode.Move
                           && !definition.CarriesASpellableConversion
                           && definition.Operands is [_, LocalVariable nested])
                    {
                        blind = nested;
                    }

                    if (!IsAccumulatorPointer(blind))
                        continue;

                    if (proof.Prove(valueLocal) != ZeroProofRefusal.ProvenZero || !proof.DominatesUse(valueLocal, block, i))
                        continue;

                    // After operand 2 is rewritten for slot 1, the slot 2 check sees the literal,
                    // not a field reference, and skips it.
                    comparison.Operands[3 - slot] = 0;
                    rewrote = true;
                }
            }
        }

        return rewrote;
    }
}
