/*
 * Turns memory reads and calls in the instruction graph into CIL loads whose values can be settled
 * without running the code. It covers constant data read from the binary image, fixed fields of
 * runtime class structures, interface-offset counts and tables, and static field addresses reached
 * through a class pointer. It also loads type tokens and System.Type objects, and can supply a
 * missing instance receiver for a call. Each TryLoad method appends instructions only when it
 * returns true and leaves the collection unchanged otherwise, so callers can try them one after
 * another. Reads of globals that have no file backing load zero, and each one is recorded through
 * a warning, census entries and the shared per-method fabrication state.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using AssetRipper.Primitives;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// Returns false with a null receiver for static targets or targets with no declaring type.
        /// Otherwise it takes the first candidate local, searching from the call backwards, whose
        /// type fits the target's declaring type.
        /// </summary>
        internal static bool TryFindMissingInstanceReceiver(Instruction call, MethodAnalysisContext targetMethod,
            MethodAnalysisContext context, out object? receiver)
        {
            receiver = null;
            if (targetMethod.IsStatic || targetMethod.DeclaringType == null)
                return false;

            TypeAnalysisContext receiverType = targetMethod.DeclaringType;
            // Filtering by Index below the call and then reversing puts the nearest earlier
            // instruction first, so the most recent fitting local wins.
            foreach (Instruction instruction in context.ControlFlowGraph!.Instructions
                         .Where(instruction => instruction.Index < call.Index)
                         .Reverse())
            {
                // Operands are also walked last to first. A local counts when it appears directly,
                // or as the base local of a field reference whose address is taken.
                foreach (object operand in instruction.Operands.AsEnumerable().Reverse())
                {
                    LocalVariable? local = operand switch
                    {
                        AddressOfOperand { Value: FieldReference { Local: { } fieldBase } } => fieldBase,
                        LocalVariable value => value,
                        _ => null
                    };
                    // Method-info locals are skipped. So are locals already among the call's
                    // operands, which keeps an argument that is already passed from also being
                    // used as the receiver.
                    if (local == null || local.IsMethodInfo || call.Operands.Contains(local) ||
                        !CanBeInstanceReceiver(local, receiverType))
                        continue;

                    receiver = local;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An exact type match is accepted at once. Otherwise assignability decides. An exception
        /// from the hierarchy lookup rejects the candidate instead of stopping the search.
        /// </summary>
        private static bool CanBeInstanceReceiver(object operand, TypeAnalysisContext declaringType)
        {
            TypeAnalysisContext? operandType = GetOperandType(operand);
            if (operandType == null)
                return false;
            if (SameType(operandType, declaringType))
                return true;
            try
            {
                return operandType.IsAssignableTo(declaringType);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a bool, or an integral constant that is exactly 0 or 1. For example 1 gives true
        /// and 0 gives false, while 2 is rejected and value is left false.
        /// </summary>
        private static bool TryGetBooleanConstant(object? operand, out bool value)
        {
            switch (operand)
            {
                case bool typedValue:
                    value = typedValue;
                    return true;
                case var _ when TryGetIntegralConstant(operand, out long integralValue) && integralValue is 0 or 1:
                    value = integralValue == 1;
                    return true;
                default:
                    value = false;
                    return false;
            }
        }

        /// <summary>
        /// Emits ldtoken only when the operand is a type and the expected type is
        /// System.RuntimeTypeHandle. In every other case nothing is emitted, so the caller falls
        /// back to another load.
        /// </summary>
        internal static bool TryLoadTypeToken(object? operand, TypeAnalysisContext? expectedType, MethodDefinition method)
        {
            if (operand is not TypeAnalysisContext sourceType || expectedType == null ||
                expectedType.Namespace != "System" || expectedType.Name != "RuntimeTypeHandle")
                return false;

            var module = method.DeclaringModule!;
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldtoken,
                sourceType.ToTypeSignature(module).ToTypeDefOrRef());
            return true;
        }

        /// <summary>
        /// Leaves a System.Type on the stack by pairing ldtoken with a static call to
        /// Type.GetTypeFromHandle. A member reference with that signature is built and imported
        /// into the method's module on each call.
        /// </summary>
        private static void LoadSystemType(TypeAnalysisContext type, MethodDefinition method)
        {
            var module = method.DeclaringModule!;
            var instructions = method.CilMethodBody!.Instructions;
            ConcurrentReferenceImporter importer = module.GetImporter();
            instructions.Add(CilOpCodes.Ldtoken, type.ToTypeSignature(module).ToTypeDefOrRef());
            TypeDefinition runtimeTypeHandle = AsmResolverUtils.TryLookupTypeDefKnownNotGeneric("System.RuntimeTypeHandle") ??
                                              throw Unsupported("Could not resolve System.RuntimeTypeHandle");
            var fromHandleSignature = MethodSignature.CreateStatic(
                TypeDefinitionsAsmResolver.Type.ToTypeSignature(),
                [runtimeTypeHandle.ToTypeSignature()]);
            MemberReference getTypeFromHandle = TypeDefinitionsAsmResolver.Type.CreateMemberReference(
                "GetTypeFromHandle",
                fromHandleSignature);
            instructions.Add(CilOpCodes.Call, importer.ImportMethod(getTypeFromHandle));
        }

        /// <summary>
        /// With the census off, or while probing, this only delegates. Otherwise it records a
        /// successful load along with the first instruction it appended, whether the address lies
        /// in read-only data, and the expected-type category. Failed loads are not recorded.
        /// </summary>
        private static bool TryLoadConstantMemory(MemoryOperand memory, MethodAnalysisContext context,
            CilInstructionCollection instructions, TypeAnalysisContext? expectedType = null)
        {
            if (!MutableGlobalCensus.Enabled || Probing)
                return TryLoadConstantMemoryCore(memory, context, instructions, expectedType);

            var before = instructions.Count;
            if (!TryLoadConstantMemoryCore(memory, context, instructions, expectedType))
                return false;

            var binary = context.AppContext.Binary;
            ulong va = (ulong)memory.Addend;
            MutableGlobalCensus.Record(va, memory.ValueSize, binary.IsInReadOnlyData(va, memory.ValueSize),
                expectedType == null ? "no-expected-type"
                    : IsFloatingPointStackType(expectedType) ? "float" : "non-float",
                context.FullName, instructions[before], instructions);
            return true;
        }

        private static bool TryLoadConstantMemoryCore(MemoryOperand memory, MethodAnalysisContext context,
            CilInstructionCollection instructions, TypeAnalysisContext? expectedType = null)
        {
            // Addend is taken as the absolute virtual address and the base is not consulted. The
            // mapped raw range must lie wholly inside the file. For example, with a raw length of
            // 100, an 8-byte read at raw 93 ends at 101 and fails.
            var va = (ulong)memory.Addend;
            var binary = context.AppContext.Binary;
            if (!binary.TryMapVirtualAddressToRaw(va, out long rawAddressSigned) ||
                rawAddressSigned < 0 || rawAddressSigned + memory.ValueSize > binary.RawLength)
                return false;

            var rawAddress = (ulong)rawAddressSigned;
            if (RodataConstantCensus.Enabled)
                RodataConstantCensus.RecordEmission(binary, va, memory.ValueSize,
                    expectedType == null ? "no-expected-type" : IsFloatingPointStackType(expectedType) ? "float" : "non-float");
            // Globals without file backing read as zero, and the read is disclosed.
            var fileBacked = binary.IsFileBackedData(va, memory.ValueSize);
            var instCountBefore = instructions.Count;
            // Sizes 1 and 2 load as zero-extended ints. Sizes 4 and 8 load as float or double
            // constants only when the expected type is floating, and otherwise as integer bit
            // patterns. Size 16 loads only its low 8 bytes. Any other size fails with nothing
            // emitted.
            switch (memory.ValueSize)
            {
                case 1:
                    instructions.Add(CilOpCodes.Ldc_I4, fileBacked ? binary.GetByteAtRawAddress(rawAddress) : 0);
                    break;
                case 2:
                    instructions.Add(CilOpCodes.Ldc_I4, fileBacked ? ReadUInt16AtRawAddress(binary, rawAddress) : 0);
                    break;
                case 4:
                    // The cast from uint to int keeps the bit pattern, so 0xFFFFFFFF loads as -1.
                    var int32Value = fileBacked ? (int)ReadUInt32AtRawAddress(binary, rawAddress) : 0;
                    // The same 32 bits are reinterpreted, not converted numerically. For example,
                    // the pattern 0x3F800000 loads as 1.0f.
                    if (expectedType != null && IsFloatingPointStackType(expectedType))
                        instructions.Add(CilOpCodes.Ldc_R4, ReinterpretInt32AsSingle(int32Value));
                    else
                        instructions.Add(CilOpCodes.Ldc_I4, int32Value);
                    break;
                case 8:
                    var int64Value = fileBacked ? (long)ReadUInt64AtRawAddress(binary, rawAddress) : 0L;
                    if (expectedType != null && IsFloatingPointStackType(expectedType))
                        instructions.Add(CilOpCodes.Ldc_R8, ReinterpretInt64AsDouble(int64Value));
                    else
                        instructions.Add(CilOpCodes.Ldc_I8, int64Value);
                    break;
                case 16:
                    instructions.Add(CilOpCodes.Ldc_I8, fileBacked ? (long)ReadUInt64AtRawAddress(binary, rawAddress) : 0L);
                    break;
                default:
                    return false;
            }
            // The disclosure is handed the index of the first emitted load, so the zero
            // instruction itself can be found again later.
            if (!fileBacked)
                DiscloseZeroFilledGlobalRead(memory, context, instructions, expectedType, instCountBefore);
            return true;
        }

        /// <summary>
        /// Does nothing unless the collection belongs to a method definition. Otherwise it adds a
        /// warning, bumps the per-method fabricated-value counter, and creates the retractable-zero
        /// list on first use before storing the zero load in it. The read is also noted in both
        /// censuses, tagged with its size, for example "+4".
        /// </summary>
        private static void DiscloseZeroFilledGlobalRead(MemoryOperand memory, MethodAnalysisContext context,
            CilInstructionCollection instructions, TypeAnalysisContext? expectedType, int mark)
        {
            if (instructions.Owner?.Owner is not MethodDefinition method)
                return;
            context.AddWarning($"Zero-filled global read as its image value: {memory}");
            _fabricatedValuesInMethod++;
            (_retractableZeros ??= []).Add(instructions[mark]);
            FabricationCensus.Note(method, mark, "zero-filled-global", expectedType, counted: true, "+" + memory.ValueSize);
            ValueLossCensus.Record("zero-filled-global", context, memory, method, mark);
        }

        /// <summary>
        /// Assembles the value little-endian. For example, bytes 0x34 then 0x12 give 0x1234.
        /// </summary>
        private static ushort ReadUInt16AtRawAddress(LibCpp2IL.Il2CppBinary binary, ulong rawAddress)
        {
            return (ushort)(binary.GetByteAtRawAddress(rawAddress) |
                (binary.GetByteAtRawAddress(rawAddress + 1) << 8));
        }

        private static uint ReadUInt32AtRawAddress(LibCpp2IL.Il2CppBinary binary, ulong rawAddress)
        {
            return binary.GetByteAtRawAddress(rawAddress) |
                ((uint)binary.GetByteAtRawAddress(rawAddress + 1) << 8) |
                ((uint)binary.GetByteAtRawAddress(rawAddress + 2) << 16) |
                ((uint)binary.GetByteAtRawAddress(rawAddress + 3) << 24);
        }

        /// <summary>
        /// The low half comes from the four bytes at rawAddress and the high half from the four
        /// bytes at rawAddress + 4.
        /// </summary>
        private static ulong ReadUInt64AtRawAddress(LibCpp2IL.Il2CppBinary binary, ulong rawAddress)
        {
            return ReadUInt32AtRawAddress(binary, rawAddress) |
                ((ulong)ReadUInt32AtRawAddress(binary, rawAddress + 4) << 32);
        }

        /// <summary>
        /// Only the low 32 bits of the argument are reinterpreted, because of the cast to int.
        /// </summary>
        private static float ReinterpretInt32AsSingle(long value)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes((int)value), 0);
        }

        private static double ReinterpretInt64AsDouble(long value)
        {
            return BitConverter.ToDouble(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Tries each source in a fixed order and stops at the first that applies. First come
        /// literal constants for per-class default globals, then simple reads from a runtime-class
        /// local that have a known metadata constant. Next, offsets treated as an invented null
        /// load a fabricated native-int zero, and the interfaceOffsets table loads a plain zero.
        /// Anything else returns false.
        /// </summary>
        private static bool TryLoadRuntimeClassMetadata(MemoryOperand memory, MethodAnalysisContext context,
            MethodDefinition method)
        {
            // Per-class default class globals load as their literal class constant.
            if (Cpp2IL.Core.Analysis.RuntimeDefaultClassGlobals.LiteralClassConstant(memory, context) is { } knownClass)
            {
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, knownClass);
                // ldc.i4 pushes 32 bits, so a pointer-sized 8-byte read is widened to native int.
                if (memory.ValueSize == 8) method.CilMethodBody.Instructions.Add(CilOpCodes.Conv_I);
                return true;
            }
            if (memory.Index != null || memory.Scale != 0 || memory.Base is not LocalVariable
                {
                    Type: RuntimeClassTypeAnalysisContext
                })
                return false;

            var instructions = method.CilMethodBody!.Instructions;
            // The addend is taken as an offset into the class structure. The offset name lookup
            // below depends on the metadata version, the bitness and the Unity version.
            var offset = (uint)memory.Addend;
            bool is32Bit = context.AppContext.Binary.is32Bit;
            float metadataVersion = context.AppContext.MetadataVersion;
            if (TryGetRuntimeClassMetadataConstant(memory, context) is { } constant)
            {
                instructions.Add(CilOpCodes.Ldc_I4, constant);
                return true;
            }
            var semanticName = Il2CppClassUsefulOffsets.GetOffsetName(offset, metadataVersion, is32Bit,
                context.AppContext.UnityVersion);
            if (IsInventedRuntimeClassNull(offset, metadataVersion, is32Bit))
            {
                // The label falls back to "vtable" when the offset has no semantic name.
                LoadFabricatedNativeIntZero(instructions, method,
                    "runtime-class-" + (semanticName ?? "vtable"));
                return true;
            }
            if (semanticName == "interfaceOffsets")
            {
                // A null table: this type implements no interfaces.
                LoadNativeIntZero(instructions, "interfaceOffsets");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Convenience overload that reads the graph, metadata version, bitness and Unity version
        /// from the method's context.
        /// </summary>
        internal static int? TryGetRuntimeClassMetadataConstant(MemoryOperand memory, MethodAnalysisContext context) =>
            TryGetRuntimeClassMetadataConstant(memory, context.ControlFlowGraph!, context.AppContext.MetadataVersion,
                context.AppContext.Binary.is32Bit, context.AppContext.UnityVersion);

        internal static int? TryGetRuntimeClassMetadataConstant(MemoryOperand memory, ISILControlFlowGraph? graph,
            float metadataVersion, bool is32Bit, UnityVersion? unityVersion = null)
        {
            // Only [local + offset] reads with no index or scale, through a local typed as a
            // runtime class, can produce a constant.
            if (memory.Index != null || memory.Scale != 0 || memory.Base is not LocalVariable { Type: RuntimeClassTypeAnalysisContext local })
                return null;

            // Without a Unity version, the offset name comes from the metadata version and bitness
            // alone.
            string? name = unityVersion != null
                ? Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadataVersion, is32Bit, unityVersion.Value)
                : Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadataVersion, is32Bit);
            // A name matches only at its expected read width. For example, a 4-byte read of
            // cctor_finished gives 1, while a 2-byte read of it gives null. Depth and byval flags
            // also need the class pointer to describe an exact type.
            return name switch
            {
                "cctor_finished" when memory.ValueSize == 4 => 1,
                "flags1" when memory.ValueSize == 1 => 0x1,
                "interface_offsets_count" when memory.ValueSize == 2 => 0,
                "typeHierarchyDepth" when memory.ValueSize == 1 && DescribesExactType(memory.Base, graph) =>
                    GetTypeHierarchyDepth(local.RepresentedType),
                "byval_arg_flags" when memory.ValueSize == 4 && DescribesExactType(memory.Base, graph)
                    => (int)GetByValArgFlags(local.RepresentedType, metadataVersion),
                _ => null
            };
        }

        /// <summary>
        /// Looks at the last instruction in graph order that assigns the local. That instruction
        /// must be a Move whose second operand is a type, which ties the pointer to exactly that
        /// type.
        /// </summary>
        private static bool DescribesExactType(object? classPointer, ISILControlFlowGraph? graph)
        {
            return classPointer is LocalVariable local && graph!.Instructions.LastOrDefault(instruction =>
                    instruction.Destination == local) is
            {
                OpCode: OpCode.Move,
                Operands: [_, TypeAnalysisContext, ..]
            };
        }

        /// <summary>
        /// Counts the type itself plus each base type. A class deriving directly from System.Object
        /// gets 2, and System.Object itself gets 1. The seen set stops a cyclic base chain from
        /// looping forever.
        /// </summary>
        internal static int GetTypeHierarchyDepth(TypeAnalysisContext type)
        {
            var depth = 1;
            var seen = new HashSet<TypeAnalysisContext>();
            for (TypeAnalysisContext? current = type.BaseType; current != null && seen.Add(current); current = current.BaseType)
                depth++;
            return depth;
        }

        /// <summary>
        /// Puts the type enum value above bit 16. For example, 0x11 becomes 0x00110000. For a value
        /// type that is not a generic parameter, at metadata version 27.2 or later, the top bit is
        /// also set, giving 0x80110000.
        /// </summary>
        private static uint GetByValArgFlags(TypeAnalysisContext representedType, float metadataVersion)
        {
            var genericParameter = representedType is GenericParameterTypeAnalysisContext;
            var innerType = representedType is GenericParameterTypeAnalysisContext
                ? Il2CppTypeEnum.IL2CPP_TYPE_VAR
                : representedType.Type;
            var valueType = !genericParameter && representedType.IsValueType;
            var flags = (uint)innerType << 16;
            if (valueType && metadataVersion >= 27.2f)
                flags |= 0x80000000;
            return flags;
        }

        /// <summary>
        /// The class pointer must have a unique definition that moves [base + 0], with no index or
        /// scale, into the local. Then a 2-byte read at the interface-offsets count loads 0, and a
        /// pointer-sized read at the table pointer loads a native-int zero.
        /// </summary>
        private static bool TryLoadObjectClassInterfaceMetadata(MemoryOperand memory, MethodAnalysisContext context,
            CilInstructionCollection instructions)
        {
            // A class pointer loaded from an object header: its interface-offsets count and table pointer both
            // load as zero.
            if (memory.Base is not LocalVariable local || memory.Index != null || memory.Scale != 0 ||
                !BuildUniqueDefinitionMap(context.ControlFlowGraph!).TryGetValue(local, out var definition) ||
                definition.OpCode != OpCode.Move || definition.Operands.Count < 2 ||
                definition.Operands[1] is not MemoryOperand { Base: not null, Index: null, Scale: 0, Addend: 0 })
                return false;

            if (memory.ValueSize == 2 &&
                Il2CppClassUsefulOffsets.IsInterfaceOffsetsCount((uint)memory.Addend,
                    context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit))
            {
                instructions.Add(CilOpCodes.Ldc_I4_0);
                return true;
            }

            if (memory.ValueSize == context.AppContext.Binary.PointerSizeBytes &&
                Il2CppClassUsefulOffsets.IsInterfaceOffsetsPtr((uint)memory.Addend,
                    context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit))
            {
                LoadNativeIntZero(instructions, "interface-offsets-ptr");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches [local + index * pointerSize + addend], where the addend is a member of an
        /// interface-offset pair. The local must be uniquely defined by a pointer-sized read of the
        /// interface-offsets pointer field. This agrees with the zero count and null table loaded
        /// above.
        /// </summary>
        private static bool TryLoadInterfaceOffsetTableEntry(MemoryOperand memory, MethodAnalysisContext context,
            CilInstructionCollection instructions)
        {
            if (memory.Base is not LocalVariable local || memory.Index == null ||
                memory.Scale != context.AppContext.Binary.PointerSizeBytes ||
                !Il2CppRuntimeLayout.IsInterfaceOffsetPairMember(memory.Addend,
                    context.AppContext.Binary.is32Bit) ||
                !BuildUniqueDefinitionMap(context.ControlFlowGraph!).TryGetValue(local, out var definition) ||
                definition.OpCode != OpCode.Move || definition.Operands.Count < 2 ||
                definition.Operands[1] is not MemoryOperand
                {
                    ValueSize: var holderSize,
                    Addend: var holderField
                } holder ||
                holderSize != context.AppContext.Binary.PointerSizeBytes ||
                !Il2CppClassUsefulOffsets.IsInterfaceOffsetsPtr((uint)holderField,
                    context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit))
                return false;

            // Pointer-sized entries load a native-int zero and 4-byte entries load int zero. Other
            // sizes return false before anything is emitted.
            if (memory.ValueSize == context.AppContext.Binary.PointerSizeBytes)
                LoadNativeIntZero(instructions, "interface-offset-entry");
            else if (memory.ValueSize == 4)
                instructions.Add(CilOpCodes.Ldc_I4_0);
            else return false;

            return true;
        }

        private static bool TryLoadStaticFieldAddress(MemoryOperand memory, MethodAnalysisContext context,
            MethodDefinition method)
        {
            // An address taken through a class pointer at a static field's offset from the static-fields pointer
            // becomes that static field's address.
            if (memory.Index != null || memory.Scale != 0 || memory.Base is not LocalVariable runtimeClassLocal)
                return false;

            // The class comes from the last instruction in graph order that assigns the base
            // local, and that instruction must move a type into it.
            var definition = context.ControlFlowGraph!.Instructions.LastOrDefault(instruction =>
                instruction.Destination == runtimeClassLocal);
            if (definition?.OpCode != OpCode.Move || definition.Operands.Count < 2 ||
                definition.Operands[1] is not TypeAnalysisContext backingClass)
                return false;

            // Literal constants are excluded. The first static field whose offset, subtracted from
            // the addend, lands on the static-fields pointer offset is used.
            var field = backingClass.Fields.FirstOrDefault(candidate => candidate.IsStatic &&
                !candidate.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal) &&
                StaticFieldAddressMatches(candidate, memory.Addend, context));
            if (field == null)
                return false;

            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldsflda,
                field.ToFieldDescriptor(method.DeclaringModule!));
            return true;
        }

        /// <summary>
        /// Subtracts the field's offset from the address offset. For a field at offset 8, an addend
        /// of P + 8 matches when P is the static-fields pointer offset. If reading Offset throws,
        /// the backing data's offset is used instead, and without that there is no match. Negative
        /// differences are rejected.
        /// </summary>
        private static bool StaticFieldAddressMatches(FieldAnalysisContext field, long addressOffset,
            MethodAnalysisContext context)
        {
            long fieldOffset;
            try { fieldOffset = field.Offset; }
            catch { if (field.BackingData?.FieldOffset is { } fallback) fieldOffset = fallback; else return false; }

            var staticsOffset = addressOffset - fieldOffset;
            return staticsOffset >= 0 &&
                Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)staticsOffset,
                    context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit);
        }

        /// <summary>
        /// True only when a move of a type into a local is used elsewhere solely as the base of
        /// memory operands that resolve to that type's static fields. The move itself is excluded
        /// from the scan.
        /// </summary>
        private static bool IsRuntimeClassAddressSetupOnly(Instruction instruction, MethodAnalysisContext context)
        {
            if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2 ||
                instruction.Operands[0] is not LocalVariable local ||
                instruction.Operands[1] is not TypeAnalysisContext sourceType)
                return false;

            var references = false;
            foreach (Instruction other in context.ControlFlowGraph!.Instructions)
            {
                if (ReferenceEquals(other, instruction))
                    continue;
                foreach (object? operand in other.Operands)
                {
                    if (!ReferencesLocal(operand, local))
                        continue;

                    references = true;
                    // Any other use disqualifies the local, whether it is a plain operand, an
                    // index, or an offset matching no static field.
                    if (operand is not MemoryOperand memory || memory.Base != local ||
                        !sourceType.Fields.Any(field => field.IsStatic &&
                            !field.Attributes.HasFlag(System.Reflection.FieldAttributes.Literal) &&
                            StaticFieldAddressMatches(field, memory.Addend, context)))
                        return false;
                }
            }

            // A local with no other references returns false, so an unused move is not treated as
            // setup-only.
            return references;
        }
    }
}
