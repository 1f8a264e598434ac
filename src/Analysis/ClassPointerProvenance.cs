using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>
    /// Provenance classifier for loads of il2cpp runtime class-pointer slots. The base of a read is traced back through its unique
    /// defining instruction (and any chain of plain copies) to a short label, and that label is mapped to a <see cref="Verdict"/>.
    /// <para>
    /// A load whose base unwinds to a class-runtime root is scaffold; a frame-address or indexed read is game data; everything else
    /// is reported as unjudgeable rather than guessed.
    /// </para>
    /// </summary>
    internal static class ClassPointerProvenance
    {
        internal enum Verdict
        {
            /// <summary>Identifies a runtime class-pointer slot: dispatch scaffolding, excluded from facilitative-getter reports.</summary>
            Scaffold,
            /// <summary>Genuine game data: report.</summary>
            GameField,
            /// <summary>The origin does not unwind to recognisable provenance: report rather than guess.</summary>
            Unjudgeable,
        }

        /// <summary>The verdict for a load whose provenance label is <paramref name="label"/>, as produced by
        /// <see cref="Describe"/>.</summary>
        internal static Verdict VerdictOf(string label) => label switch
        {
            "runtimeclass-typed" or "methodinfo-klass" or "klass-offset-load" or "base-klass-offset-load" or "class-literal" or "methodinfo" => Verdict.Scaffold,
            "base-frame-address" or "frame-address" or "indexed-load" => Verdict.GameField,
            _ when label.StartsWith("class-field:") || label.StartsWith("base-class-field:") || label.StartsWith("object-header:")
                    || label.StartsWith("base-TypeAnalysisContext") || label.StartsWith("base-Generic") || label.StartsWith("base-Array") || label.StartsWith("base-Pointer") => Verdict.Scaffold,
            _ => Verdict.Unjudgeable
        };

        internal static Verdict Classify(IReadOnlyList<Instruction> instructions, MemoryOperand read, int pointerSize, float metadataVersion, bool is32Bit) =>
            VerdictOf(Describe(BuildUniqueDefinitionMap(instructions), read.Base, pointerSize, metadataVersion, is32Bit));

        /// <summary>
        /// If <paramref name="operand"/> reads a mapped class-pointer field of an IL2CPP class from any base, returns that field's name;
        /// <see langword="null"/> otherwise. Offset↔field arithmetic against `(metadataVersion, is32Bit)`.
        /// </summary>
        internal static string? ModelledField(object operand, float metadataVersion, bool is32Bit) =>
            operand is MemoryOperand { Index: null, Scale: 0 } memory && memory.Addend is > 0 and < 512
                && Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadataVersion, is32Bit) is { } name
                && Il2CppClassUsefulOffsets.IdentifiesClassPointer((uint)memory.Addend, metadataVersion, is32Bit)
                ? name : null;

        private static string CallTarget(Instruction call) => call.OpCode == OpCode.IndirectCall ? "indirect"
            : call.Operands.Count > 0 && call.Operands[0] is MethodAnalysisContext ? "managed" : "native";

        private static string HeaderBaseKind(object? headerBase, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        {
            // Field bases arrive unwrapped as `FieldReference` as well as behind a staging LocalVariable; both are resolved to their type.
            TypeAnalysisContext? baseType = headerBase is LocalVariable baseLocal ? UnwrapCopies(definitions, baseLocal).Type
                : headerBase is FieldReference fieldRef ? TryFieldType(fieldRef.Field) : null;
            return baseType is null ? (headerBase is null ? "no-base" : "untyped-base")
                : baseType.IsValueType ? "value-type-base"
                : baseType is RuntimeClassTypeAnalysisContext ? "class-ptr-base"
                : baseType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext ? "byref-base"
                : baseType is GenericParameterTypeAnalysisContext ? "generic-base"
                : "object";
        }

        private static TypeAnalysisContext? TryFieldType(FieldAnalysisContext field)
        {
            try { return field.FieldType; } // unresolvable field type → null base
            catch { return null; }
        }

        /// <remarks>
        /// A LocalVariable defined more than once is not single-assignment, so its map entry is dropped and unwinding stops at it:
        /// recognition misses conservatively rather than proving something false.
        /// </remarks>
        internal static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(IReadOnlyList<Instruction> instructions)
        {
            var definitions = new Dictionary<LocalVariable, Instruction>();
            var multi = new HashSet<LocalVariable>();

            foreach (var instruction in instructions)
            {
                if (instruction.Destination is not LocalVariable local || multi.Contains(local))
                    continue; // once multi, stays multi

                if (!definitions.Remove(local))
                    definitions.Add(local, instruction); // first sighting; the Remove above confirmed it absent
                else
                    multi.Add(local);
            }

            return definitions;
        }

        /// <summary>Unwinds a chain of `rX = Move(rY)` copies to the origin local (cycle-guarded by `seen`).</summary>
        private static LocalVariable UnwrapCopies(IReadOnlyDictionary<LocalVariable, Instruction> definitions, LocalVariable local)
        {
            var seen = new HashSet<LocalVariable>();
            while (seen.Add(local) && definitions.TryGetValue(local, out var def) && def.OpCode == OpCode.Move && def.Operands.Count >= 2 && def.Operands[1] is LocalVariable source)
                local = source;
            return local;
        }

        /// <summary>
        /// One-line provenance of a read's base (`base-load:0x30`, `class-field:...`, `no-unique-def`, …).
        /// Diagnostic output, also consumed by <see cref="VerdictOf"/>.
        /// </summary>
        internal static string Describe(IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? baseOperand, int pointerSize, float metadataVersion, bool is32Bit)
        {
            if (baseOperand is not LocalVariable baseLocal)
                return baseOperand switch
                {
                    null => "no-base",
                    FieldReference => "base-managed-field",
                    MemoryOperand { Index: null, Scale: 0 } baseMemory when Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, is32Bit) == baseMemory.Addend =>
                        "base-klass-offset-load",
                    MemoryOperand { Index: null, Scale: 0 } baseMemory when baseMemory.Addend is > 0 and < 512
                        && Il2CppClassUsefulOffsets.GetOffsetName((uint)baseMemory.Addend, metadataVersion, is32Bit) is { } baseField =>
                        "base-class-field:" + baseField,
                    MemoryOperand baseMemory => "base-load:0x" + baseMemory.Addend.ToString("X"),
                    AddressOfOperand => "base-frame-address",
                    _ => "base-" + baseOperand.GetType().Name
                };

            // Walk back from the base's unique defining instruction, chasing `Move(Y)` copies to the origin first.
            var definition = UnwrapCopies(definitions, baseLocal);

            if (definition.Type is RuntimeClassTypeAnalysisContext)
                return "runtimeclass-typed";
            if (!definitions.TryGetValue(definition, out var defining))
                return definition.ParameterIndex >= 0 ? "parameter" : definition.IsMethodInfo ? "methodinfo" : "no-unique-def";
            if (defining.OpCode != OpCode.Move || defining.Operands.Count < 2)
                return defining.IsCall || defining.OpCode == OpCode.IndirectCall ? "call:" + CallTarget(defining) : "not-a-move:" + defining.OpCode;

            switch (defining.Operands[1])
            {
                case TypeAnalysisContext:
                    return "class-literal";
                case MemoryOperand memory when memory.Index is not null || memory.Scale != 0:
                    return "indexed-load";
                case MemoryOperand headerBase when headerBase.Addend == 0 && headerBase.ValueSize == pointerSize:
                    return "object-header:" + HeaderBaseKind(headerBase.Base, definitions);
                case MemoryOperand memory when Il2CppMethodInfoUsefulOffsets.GetKlassOffset(metadataVersion, is32Bit) == memory.Addend:
                    return memory.Base is LocalVariable klassBase && UnwrapCopies(definitions, klassBase).IsMethodInfo ? "methodinfo-klass" : "klass-offset-load";
                case MemoryOperand memory:
                    if (memory.Addend is > 0 and < 512 && Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadataVersion, is32Bit) is { } field)
                        return "class-field:" + field;
                    return "other-load:0x" + memory.Addend.ToString("X");
                case FieldReference:
                    return "managed-field";
                case AddressOfOperand:
                    return "frame-address";
                default:
                    return (definition.Type == null ? "untyped:" : "managed-typed:") + defining.Operands[1].GetType().Name;
            }
        }
    }
}
