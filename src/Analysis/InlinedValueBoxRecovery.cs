/*
 * Helpers for recovering boxed value payloads from ISIL control flow graphs. They detect calls to
 * non-returning targets, keep frame bytes 8 to 40 out of clobber effects, zero 8-byte reads at a
 * fixed offset from objects whose exact class is known, and test whether a literal or variable
 * fits a boxed value type. ExactClass and LiteralBits both follow plain Move definitions back
 * through local variables, and a caller-supplied predicate decides whether each definition on that
 * chain may be used. FoldInflationReads changes instruction operands in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis
{
    internal static class InlinedValueBoxRecovery
    {
        /// <summary>
        /// A call counts only when its first operand is a ulong target that the predicate reports
        /// as non-returning; calls with any other first operand never count.
        /// </summary>
        internal static bool HasOpaqueTerminalTransfer(Graphs.ISILControlFlowGraph graph, Func<ulong, bool> noReturn) => graph.Instructions.Any(row => row.IsCall && row.Operands.FirstOrDefault() is ulong target && noReturn(target));

        internal static IReadOnlyList<MemoryEffect> PreserveOwnedRegisterHomes(IReadOnlyList<MemoryEffect> effects, MemoryStorage frame)
        {
            var result = new List<MemoryEffect>();
            foreach (var effect in effects)
            {
                var location = effect.Location;
                // Effects pass through unchanged unless they clobber this exact frame and overlap
                // the byte range 8 to 40.
                if (effect.Kind != MemoryEffectKind.Clobber || !ReferenceEquals(location.Storage, frame) || location.End <= 8 || location.Offset >= 40)
                {
                    result.Add(effect);
                    continue;
                }

                // Overlapping clobbers are clipped around that range. For example, offset 0 with
                // End 48 becomes [0,8) and [40,48), while a clobber lying wholly inside 8 to 40 is
                // dropped.
                if (location.Offset < 8)
                    result.Add(effect with { Location = new MemoryLocation(frame, location.Offset, checked((int)(8 - location.Offset))) });
                if (location.End > 40)
                    result.Add(effect with { Location = new MemoryLocation(frame, 40, checked((int)(location.End - 40))) });
            }

            return result;
        }

        internal static bool FoldInflationReads(Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions, ISet<TypeAnalysisContext> classes, long offset, Func<bool> current, Func<Instruction, Instruction, bool> dominates)
        {
            // When the gate returns false, the graph is left untouched.
            if (!current())
                return false;
            var changed = false;
            foreach (var row in graph.Instructions)
            {
                // For call opcodes the first two operands are skipped, and for every other opcode
                // only the first.
                var firstArgument = row.OpCode is OpCode.Call or OpCode.IndirectCall ? 2 : 1;
                for (var index = firstArgument; index < row.Operands.Count; index++)
                {
                    // Only plain base+offset reads are matched, with no index, no scale and an
                    // 8-byte width.
                    if (row.Operands[index] is not MemoryOperand { Base: { } baseValue, Index: null, Scale: 0, ValueSize: 8 } operand || operand.Addend != offset)
                        continue;
                    var type = ExactClass(baseValue, definitions, definition => dominates(definition, row));
                    if (type == null || !classes.Contains(type))
                        continue;
                    // The read is replaced by the literal 0L in place. The method returns true if
                    // any operand was replaced.
                    row.Operands[index] = 0L;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The result is null if the predicate rejects any definition on the chain, if a variable
        /// repeats, or if the chain ends on a conversion or a non-Move. Runtime-class,
        /// generic-instance, wrapped, generic-parameter and generic types also give null.
        /// </summary>
        internal static TypeAnalysisContext ExactClass(object value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, bool> available = null)
        {
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable id && seen.Add(id) && definitions.TryGetValue(id, out var definition) && definition != null && definition.OpCode == OpCode.Move && definition.NumericConversion == null && definition.WidthExtension == null && definition.Operands is { Count: 2 })
            {
                if (available != null && !available(definition))
                    return null;
                value = definition.Operands[1];
            }
            return value is TypeAnalysisContext type && type is not (RuntimeClassTypeAnalysisContext or GenericInstanceTypeAnalysisContext or WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext) && type.GenericParameters.Count == 0 ? type : null;
        }

        private static int Width(TypeAnalysisContext type)
        {
            // An enum is measured by the size of its underlying type.
            var underlying = type.IsEnumType ? type.EnumUnderlyingType : null;
            return MemoryScalarRecovery.Size(underlying?.Type ?? type.Type);
        }

        /// <summary>
        /// Unlike ExactClass, this method needs the availability predicate. Floats are
        /// reinterpreted as their raw bits, so a float fills only the low 32 bits. Signed integers
        /// sign-extend, so int -1 gives all 64 bits set.
        /// </summary>
        private static ulong? LiteralBits(object value, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<Instruction, bool> available)
        {
            var seen = new HashSet<LocalVariable>();
            while (value is LocalVariable id && seen.Add(id) && definitions.TryGetValue(id, out var definition) && definition != null && definition.OpCode == OpCode.Move && definition.NumericConversion == null && definition.WidthExtension == null && definition.Operands is { Count: 2 })
            {
                if (!available(definition))
                    return null;
                value = definition.Operands[1];
            }
            return value switch
            {
                float single => (uint)BitConverter.SingleToInt32Bits(single),
                double real => (ulong)BitConverter.DoubleToInt64Bits(real),
                ulong bits => bits,
                sbyte or byte or short or ushort or int or uint or long => (ulong)Convert.ToInt64(value),
                _ => null
            };
        }

        internal static bool ScalarValue(object value, InlinedBoxPayloadRecovery.Allocation allocation)
        {
            // The type is compared by reference for variables and fields, and by element kind for
            // literals.
            var type = allocation.ValueType;
            var underlying = type.IsEnumType ? type.EnumUnderlyingType : null;
            var scalar = underlying?.Type ?? type.Type;
            switch (value)
            {
                // Variables that take their type from a sibling slot, or that live in the frame,
                // fail this guard and then reach the integer check, which returns false.
                case LocalVariable id when !id.TypeFromSiblingSlotVersion && !MemoryValueModel.TryGetFrameOffset(id, out _):
                    return ReferenceEquals(id.Type, type);
                case FieldReference field:
                    return ReferenceEquals(field.Field.FieldType, type);
                case float:
                    return scalar == Il2CppTypeEnum.IL2CPP_TYPE_R4;
                case double:
                    return scalar == Il2CppTypeEnum.IL2CPP_TYPE_R8;
            }
            if (value is not (sbyte or byte or short or ushort or int or uint or long or ulong))
                return false;
            // Decimal holds the full long and ulong ranges, so none of these comparisons can
            // overflow. For example, 300 fails for U1, and -1 fails for U4.
            var number = Convert.ToDecimal(value);
            return scalar switch
            {
                Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN => number == decimal.Zero || number == decimal.One,
                Il2CppTypeEnum.IL2CPP_TYPE_I1 => number >= sbyte.MinValue && number <= sbyte.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_U1 => number >= byte.MinValue && number <= byte.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_I2 => number >= short.MinValue && number <= short.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR => number >= ushort.MinValue && number <= ushort.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_I4 => number >= int.MinValue && number <= int.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_U4 => number >= 0 && number <= uint.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_I8 => number >= long.MinValue && number <= long.MaxValue,
                Il2CppTypeEnum.IL2CPP_TYPE_U8 => number >= 0 && number <= ulong.MaxValue,
                _ => false
            };
        }
    }
}
