/*
 * Lowers ISIL calls that target IL2CPP runtime helpers or unresolved native functions into CIL on
 * the method body being built. Each emitter loads its operands, emits the CIL, then stores to the
 * destination operand at Operands[1]. TryGenerateIl2CppHelperCall matches helper names: boxing,
 * object and array allocation, unboxing, isinst and exception raising.
 * TryGenerateUnknownNativeCall runs a fixed chain of recognizers, and the first that succeeds
 * wins; if none does, it falls back to storing a default-value placeholder and recording a warning
 * and census notes. Helpers here map locals to single definitions, follow move chains, turn memory
 * operands into array element indices and find a unique user-defined conversion operator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.DotNet.Serialized;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// Maps each local to the one instruction that writes it as Destination. The duplicates set
        /// keeps a local from coming back after a repeat write. Example: v1 written at A, then B,
        /// then C. A is added, B removes it and marks v1 as duplicate, and C is skipped by the
        /// check below.
        /// </summary>
        private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(Cpp2IL.Core.Graphs.ISILControlFlowGraph graph)
        {
            var definitions = new Dictionary<LocalVariable, Instruction>();
            var duplicates = new HashSet<LocalVariable>();
            foreach (var instruction in graph.Instructions)
            {
                if (instruction.Destination is not LocalVariable destination || duplicates.Contains(destination))
                    continue;

                if (definitions.ContainsKey(destination))
                {
                    definitions.Remove(destination);
                    duplicates.Add(destination);
                }
                else
                {
                    definitions.Add(destination, instruction);
                }
            }

            return definitions;
        }

        /// <summary>
        /// Follows Move chains through uniquely defined locals, taking each Move's Operands[1] as
        /// its source. It stops at the first operand that is not a local, has no unique definition,
        /// or is not defined by a Move with at least two operands. The visited set ends cycles such
        /// as v1 = v2 and v2 = v1; the loop then returns the repeated local.
        /// </summary>
        private static object ResolveAlias(object operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
        {
            var visited = new HashSet<LocalVariable>();

            while (operand is LocalVariable local && visited.Add(local))
            {
                if (!definitions.TryGetValue(local, out var definition) || definition.OpCode != OpCode.Move || definition.Operands.Count < 2)
                    return operand;

                operand = definition.Operands[1];
            }

            return operand;
        }

        /// <summary>
        /// A memory operand can be treated as an array element access when it has a base and its
        /// addend is at or past the first element's offset. Any index must be a loadable local or
        /// field, and the base must resolve to an array element type.
        /// </summary>
        private static bool CanLoadArrayBaseAndIndex(MemoryOperand memory, int elementSize, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (memory.Base == null)
                return false;

            var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
            if (memory.Addend < firstItemOffset)
                return false;

            // A misaligned offset is only rejected when there is no index or the scale equals the
            // element size. With a different scale, TryLoadArrayBaseAndIndex folds the offset into
            // byte arithmetic and divides. Example, element size 4 and offset remainder 2: with no
            // index it is rejected, but with scale 1 it is accepted as (index + 2) / 4.
            if ((memory.Addend - firstItemOffset) % elementSize != 0 && (memory.Index == null || memory.Scale == elementSize))
                return false;

            if (memory.Index != null && !CanLoadManagedOperand(memory.Index, method, locals))
                return false;

            return ResolveArrayElementType(memory.Base) != null;
        }

        /// <summary>
        /// Pushes the array reference, then an int32 element index, which is the stack shape ldelem
        /// and stelem expect. It re-runs CanLoadArrayBaseAndIndex first, so nothing is emitted when
        /// it returns false.
        /// </summary>
        private static bool TryLoadArrayBaseAndIndex(MemoryOperand memory, int elementSize, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (!CanLoadArrayBaseAndIndex(memory, elementSize, context, method, locals))
                return false;

            var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
            var directOffset = memory.Addend - firstItemOffset;
            var baseType = GetOperandType(memory.Base)!;
            LoadOperandForType(memory.Base, baseType, context, method, locals);

            if (memory.Index != null)
            {
                LoadOperandForType(memory.Index, context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
                // A scale of zero or one, as for an unscaled index, is treated as a byte
                // multiplier of 1.
                var scale = memory.Scale > 1 ? memory.Scale : 1;
                // When the scale already equals the element size and there is no extra offset, the
                // pushed index is already the element index. Otherwise it emits (index * scale +
                // directOffset) / elementSize. Example: scale 1, size 4, offset 8 gives index, +8,
                // /4.
                if (scale != elementSize || directOffset != 0)
                {
                    if (scale > 1)
                    {
                        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, scale);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Mul);
                    }

                    if (directOffset != 0)
                    {
                        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)directOffset);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Add);
                    }

                    if (elementSize != 1)
                    {
                        method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, elementSize);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Div);
                    }
                }
            }
            else
            {
                // With no index register, the element index is a constant. Example: directOffset
                // 12 with element size 4 gives index 3.
                method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldc_I4, (int)(directOffset / elementSize));
            }

            return true;
        }

        /// <summary>
        /// Only locals or parameters that resolve through the locals map, and field references,
        /// count as loadable. Constants and memory operands return false.
        /// </summary>
        private static bool CanLoadManagedOperand(object operand, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            return operand switch
            {
                LocalVariable local => CanLoadLocalOrParameter(local, method, locals),
                FieldReference => true,
                _ => false,
            };
        }

        private static int GetArrayElementSize(TypeAnalysisContext elementType, MethodAnalysisContext method)
        {
            return Il2CppArrayUtils.GetArrayElementSize(elementType, method.AppContext);
        }

        private static bool TryGenerateIl2CppHelperCall(string helperName, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            // Exception raising is matched before the Call and operand-count check below, so it
            // applies to any opcode.
            if (helperName == "il2cpp_codegen_raise_exception")
            {
                EmitRaiseExceptionCall(instruction, context, method, locals);
                return true;
            }

            if (helperName is "il2cpp_vm_exception_raise" or "il2cpp_raise_exception")
                return TryEmitThrowOfHandedException(instruction, context, method, locals);

            // Every remaining helper writes its result to Operands[1], so the instruction must be
            // a Call carrying at least a target and a destination.
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 2)
                return false;

            var instructions = method.CilMethodBody!.Instructions;
            switch (helperName)
            {
                case "il2cpp_value_box":
                case "il2cpp_vm_object_box":
                    // Operands[2] must be the boxed type, and the value at Operands[3] must be a
                    // numeric constant or a loadable managed operand.
                    if (BoxedValueRecovery.IsRecoveredBoxCall(instruction)
                        && instruction.Operands[2] is TypeAnalysisContext boxType
                        && (instruction.Operands[3].IsNumeric() || CanLoadManagedOperand(instruction.Operands[3], method, locals)))
                    {
                        LoadOperandForType(instruction.Operands[3], boxType, context, method, locals);
                        instructions.Add(CilOpCodes.Box, boxType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                        StoreToOperand(instruction.Operands[1], context, method, locals);
                        return true;
                    }

                    // A box call that can't be recovered falls through to the allocation case, so
                    // its result becomes null.
                    goto case "il2cpp_codegen_object_new";

                case "il2cpp_codegen_object_new":
                    // The allocation is lowered to a null reference and no constructor is modeled;
                    // the census note records where this null came from.
                    instructions.Add(CilOpCodes.Ldnull);
                    NullOriginCensus.Note(instructions, "object-new");
                    StoreToOperand(instruction.Operands[1], context, method, locals);
                    return true;

                case "il2cpp_array_new_specific":
                case "il2cpp_vm_array_new_specific":
                    if (instruction.Operands.Count != 4 || instruction.Operands[2] is not TypeAnalysisContext arrayClass || GetRuntimeClassOperandType(arrayClass) is not SzArrayTypeAnalysisContext arrayType)
                        return false;

                    var length = instruction.Operands[3];
                    // Lengths that are int32-range constants, or values produced as int32, load
                    // through LoadArrayLengthOperand. Other constants, and 64-bit or native-int
                    // producers, are loaded and converted with conv.u, a length type newarr also
                    // accepts. Example: a constant of 5000000000 is over int.MaxValue and takes
                    // the conv.u path. Any other length rejects the helper.
                    if (!(TryGetIntegralConstant(length, out var constantLength) && constantLength >= int.MinValue && constantLength <= int.MaxValue) && !IsInt32Producer(length, context))
                    {
                        if (!TryGetIntegralConstant(length, out _) && !IsInt64Producer(length, context) && !IsNativeIntProducer(length, context))
                            return false;

                        LoadOperand(length, context, method, locals);
                        instructions.Add(CilOpCodes.Conv_U);
                    }
                    else
                    {
                        LoadArrayLengthOperand(length, context, method, locals);
                    }

                    instructions.Add(CilOpCodes.Newarr, arrayType.ElementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                    StoreToOperand(instruction.Operands[1], context, method, locals);
                    return true;

                case "SzArrayNew":
                    if (instruction.Operands.Count < 4)
                        return false;

                    // The element type comes from the class operand or the destination's array
                    // type. A non-wrapped allocation type is used directly as the element type,
                    // and when none is found it falls back to System.Object.
                    var allocationType = GetArrayAllocationType(instruction);
                    var elementType = allocationType is WrappedTypeAnalysisContext arrayType2 ? arrayType2.ElementType : allocationType;
                    elementType ??= context.AppContext.SystemTypes.SystemObjectType;
                    LoadArrayLengthOperand(instruction.Operands[3], context, method, locals);
                    instructions.Add(CilOpCodes.Newarr, elementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                    StoreToOperand(instruction.Operands[1], context, method, locals);
                    return true;

                case "il2cpp_object_unbox":
                case "il2cpp_vm_object_unbox":
                    if (instruction.Operands.Count < 3)
                        return false;

                    // When no unboxed type can be found, the call result is defined through
                    // DefineDroppedCallResult, and the helper still counts as handled.
                    var unboxedType = UnboxedValueType(instruction);
                    if (unboxedType != null)
                    {
                        LoadOperand(instruction.Operands[2], context, method, locals);
                        // unbox.any copies the value when the destination is a value-typed local.
                        // Otherwise unbox leaves a managed pointer to the boxed data.
                        instructions.Add(UnboxOpensTheBox(instruction) ? CilOpCodes.Unbox_Any : CilOpCodes.Unbox, unboxedType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                        StoreToOperand(instruction.Operands[1], context, method, locals);
                        return true;
                    }

                    DefineDroppedCallResult(instruction, context, method, locals);
                    return true;

                case "il2cpp_vm_object_is_inst":
                case "il2cpp_codegen_object_is_inst":
                    if (instruction.Operands.Count < 3)
                        return false;

                    // The object is loaded even when there is no usable cast target; it is then
                    // stored to the destination unchanged.
                    LoadOperand(instruction.Operands[2], context, method, locals);
                    if (instruction.Operands.Count >= 4 && GetRuntimeClassOperandType(instruction.Operands[3]) is { } castTarget)
                    {
                        var targetType = castTarget.ToTypeSignature(method.DeclaringModule!);
                        instructions.Add(CilOpCodes.Isinst, targetType.ToTypeDefOrRef());
                        // For a generic parameter target, isinst produces a boxed object, so
                        // unbox.any turns it back into the parameter type.
                        if (targetType is GenericParameterSignature)
                            instructions.Add(CilOpCodes.Unbox_Any, targetType.ToTypeDefOrRef());
                    }

                    StoreToOperand(instruction.Operands[1], context, method, locals);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the destination is a local whose type is a value type, meaning the result
        /// should hold the value rather than a pointer.
        /// </summary>
        internal static bool UnboxOpensTheBox(Instruction instruction)
            => instruction.Operands.Count > 1 && instruction.Operands[1] is LocalVariable { Type.IsValueType: true };

        /// <summary>
        /// Prefers an explicit runtime class at Operands[2]. Otherwise it uses the destination
        /// local's array type, and returns null with fewer than three operands or no array-typed
        /// destination.
        /// </summary>
        internal static TypeAnalysisContext? GetArrayAllocationType(Instruction instruction)
        {
            if (instruction.Operands.Count < 3)
                return null;

            if (GetRuntimeClassOperandType(instruction.Operands[2]) is { } explicitArrayClass)
                return explicitArrayClass;

            if (instruction.Destination is LocalVariable { Type: SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext } result)
                return result.Type;

            return null;
        }

        /// <summary>
        /// The order of these checks sets precedence: the first recognizer that handles the call
        /// ends the search. Every path returns true, since an unresolved call still becomes a
        /// placeholder.
        /// </summary>
        private static bool TryGenerateUnknownNativeCall(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            // A ret stub does nothing, so a Call gets its result slot filled with the slot type's
            // default value. Other opcodes emit nothing.
            if (NativeCallUtils.IsRetStub(context, targetAddress))
            {
                if (instruction.OpCode == OpCode.Call)
                {
                    var start = method.CilMethodBody!.Instructions.Count;
                    var resultSlotType = EmittedSlotType(instruction.Operands[1], context, locals);
                    LoadDefaultForOperand(instruction.Operands[1], method, resultSlotType);
                    StoreToOperand(instruction.Operands[1], context, method, locals);
                    _fabricatedValuesInMethod++;
                    FabricationCensus.Note(method, start, "ret-stub-result", instruction.Operands[1] is LocalVariable { Type: {} ret } ? ret : resultSlotType, true, targetAddress.ToString("X"));
                }

                return true;
            }

            if (NativeCallUtils.IsNoReturnCallInt3Stub(context, targetAddress))
            {
                EmitNoReturnHelperThrow(targetAddress, instruction, context, method, locals);
                return true;
            }

            if (instruction.OpCode == OpCode.Call && TryGenerateBlockOperation(targetAddress, instruction, context, method, locals))
                return true;

            if (TryGenerateArrayElementStore(targetAddress, instruction, context, method, locals))
                return true;

            // The helper hands back its first argument and doesn't write through it, so the call
            // acts as a copy. The argument is loaded and stored into the result, provided it is a
            // constant that fits the result or a loadable managed operand.
            if (instruction.OpCode == OpCode.Call && instruction.Operands.Count > 2 &&
                ArgumentCanStandForResult(instruction.Operands[1], instruction.Operands[2]) &&
                NativeCallUtils.ReturnsFirstArgumentUnchanged(context, targetAddress) &&
                !NativeCallUtils.WritesThroughFirstArgument(context, targetAddress) &&
                (ConstantStandsForResult(instruction.Operands[2], instruction.Operands[1], context) ||
                    CanLoadConversionArgument(instruction.Operands[2], context, method, locals)))
            {
                LoadOperandForStorage(instruction.Operands[2], instruction.Operands[1], context, method, locals);
                StoreToOperand(instruction.Operands[1], context, method, locals);
                return true;
            }

            if (TryGenerateArgumentConversion(targetAddress, instruction, context, method, locals))
                return true;

            // The same copy pattern, but the argument is passed by address. The local's value is
            // copied only when the result slot accepts the local's type.
            if (instruction.OpCode == OpCode.Call && instruction.Operands.Count > 2 &&
                instruction.Operands[2] is AddressOfOperand { Value: LocalVariable source } &&
                source.Type is {} sourceType &&
                ArgumentCanStandForResult(instruction.Operands[1], source) &&
                EmittedSlotAccepts(instruction.Operands[1], sourceType, method, locals) &&
                NativeCallUtils.ReturnsFirstArgumentUnchanged(context, targetAddress) &&
                CanLoadLocalOrParameter(source, method, locals))
            {
                LoadLocalOrParameter(source, method, locals);
                StoreToOperand(instruction.Operands[1], context, method, locals);
                return true;
            }

            // Void helpers produce no value, so the call is dropped with no CIL.
            if (NativeCallUtils.IsVoidHelper(context, targetAddress))
                return true;

            // A zero-fill helper given a buffer address is modeled as storing the slot type's
            // default value into the destination.
            if (instruction.OpCode == OpCode.Call && instruction.Operands.Count > 2 && instruction.Operands[2] is AddressOfOperand && NativeCallUtils.IsBufferZeroFillHelper(context, targetAddress))
            {
                LoadDefaultForOperand(instruction.Operands[1], method, EmittedSlotType(instruction.Operands[1], context, locals));
                StoreToOperand(instruction.Operands[1], context, method, locals);
                return true;
            }

            if (TryGenerateArgumentEqualityTest(targetAddress, instruction, context, method, locals))
                return true;

            if (TryGenerateConstantResult(targetAddress, instruction, context, method, locals))
                return true;

            if (TryGenerateInstanceFieldLoad(targetAddress, instruction, context, method, locals))
                return true;

            ScheduledBitmapEmissionProof.RequireLoweredNativeCall(context.UsedScheduledBitmapRegions, context.SuppressScheduledBitmapRegions || context.ReplayBaselineScheduledBitmapRegions);
            NativeIcallOutRefReturns.RequireLoweredCall(context);

            // This point is reached only after every recognizer has declined.
            context.AddWarning($"Emitting placeholder for unresolved native call 0x{targetAddress:X}");

            // A placeholder is only emitted when something reads the result; an unread, unresolved
            // call leaves no CIL behind.
            var callReadsResult = instruction.OpCode == OpCode.Call && ResultIsRead(instruction, context);
            LayoutProbe.RecordNote("native-call", targetAddress.ToString("X"), instruction.OpCode.ToString(), callReadsResult ? "read" : "unread", instruction.Operands.Count > 1 ? (instruction.Operands[1] as LocalVariable)?.Type?.Name ?? "-" : "-", context.DeclaringType?.Name ?? "-", context.Name);
            if (callReadsResult)
            {
                _fabricatedValuesInMethod++;
                var start = method.CilMethodBody!.Instructions.Count;
                var resultSlotType = EmittedSlotType(instruction.Operands[1], context, locals);
                LoadDefaultForOperand(instruction.Operands[1], method, resultSlotType);
                StoreToOperand(instruction.Operands[1], context, method, locals);
                RecordFabricatedValue(method, start, instruction.Operands[1] is LocalVariable { Type: {} seed } ? seed : resultSlotType);
                // The census detail joins each recognizer's refusal reason with '/' separators.
                // The costlier helper classifications are only computed when the census is
                // enabled, with "-" standing in otherwise.
                FabricationCensus.Note(method, start, "native-call-result", instruction.Operands[1] is LocalVariable { Type: {} callSeed } ? callSeed : resultSlotType, true, targetAddress.ToString("X") + "/" + ArgumentReturnerRefusal(targetAddress, instruction, context, method, locals) + "/" + (FabricationCensus.Enabled ? NativeCallUtils.ClassifyHelper(context, targetAddress) : "-") + "/" + (InterfaceDispatchRecovery.DeclineReason(instruction) ?? "-") + "/" + ArgumentEqualityRefusal(targetAddress, instruction, context, method, locals) + "/" + (FabricationCensus.Enabled ? NativeCallUtils.DescribeMergeSite(context, targetAddress, instruction) : "-") + "/" + DescribeResultSlot(instruction.Operands[1], locals) + "/" + FieldLoadRefusal(targetAddress, instruction, context), FabricationCensus.Enabled ? NativeCallUtils.DescribeHelper(context, targetAddress) : null);
            }

            return true;
        }

        /// <summary>
        /// Lowers a helper that returns its argument unchanged into a call to a user-defined
        /// conversion operator. This applies when the destination local's type differs from the
        /// argument's type and exactly one matching operator exists.
        /// </summary>
        private static bool TryGenerateArgumentConversion(ulong targetAddress, Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count <= 2)
                return false;

            if (instruction.Operands[1] is not LocalVariable { Type: { } destinationType })
                return false;
            if (GetOperandType(instruction.Operands[2]) is not { } sourceType || SameType(destinationType, sourceType))
                return false;

            if (FindConversionOperator(destinationType, sourceType) is not { } conversion)
                return false;
            if (!NativeCallUtils.ReturnsFirstArgumentUnchanged(context, targetAddress) || !CanLoadConversionArgument(instruction.Operands[2], context, method, locals))
                return false;

            var declaringModule = method.DeclaringModule!;
            // The operator belongs to the analysis model, so it must be imported into the target
            // module before a call instruction can reference it.
            var conversionReference = declaringModule.GetImporter().ImportMethod(conversion.ToMethodDescriptor(declaringModule));

            LoadOperandForType(instruction.Operands[2], sourceType, context, method, locals);
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Call, conversionReference);
            StoreToOperand(instruction.Operands[1], context, method, locals);
            return true;
        }

        /// <summary>
        /// A static field argument must be visible from the method being generated; any other
        /// operand falls back to CanLoadManagedOperand.
        /// </summary>
        internal static bool CanLoadConversionArgument(object operand, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
            => operand is FieldAnalysisContext { IsStatic: true } field ? IsFieldVisibleFrom(field, context) : CanLoadManagedOperand(operand, method, locals);

        /// <summary>
        /// Searches the methods of both the target and source types for a static, non-generic,
        /// single-parameter op_Implicit or op_Explicit taking from and returning to. Generic
        /// instances and generic parameters are excluded from the start.
        /// </summary>
        internal static MethodAnalysisContext? FindConversionOperator(TypeAnalysisContext to, TypeAnalysisContext from)
        {
            if (to is GenericInstanceTypeAnalysisContext or GenericParameterTypeAnalysisContext || from is GenericInstanceTypeAnalysisContext or GenericParameterTypeAnalysisContext)
                return null;

            MethodAnalysisContext? match = null;
            foreach (var conversionType in new[] { to, from })
            {
                foreach (var method in conversionType.Methods)
                {
                    if (method.IsStatic && method.Name is "op_Implicit" or "op_Explicit" && method.Parameters.Count == 1 && method.GenericParameters.Count == 0 && SameType(method.ReturnType, to) && SameType(method.Parameters[0].ParameterType, from))
                    {
                        // A second candidate makes the choice ambiguous, so null is returned. For
                        // example, when both types declare a matching operator, no conversion is
                        // emitted.
                        if (match != null)
                            return null;

                        match = method;
                    }
                }
            }

            return match;
        }

        /// <summary>The storage class behind a fabricated call result.</summary>
        private static string DescribeResultSlot(object? destination, Dictionary<LocalVariable, CilLocalVariable> locals)
        {
            // With the census disabled this returns "-" right away, keeping the detail string
            // cheap.
            if (!FabricationCensus.Enabled)
                return "-";

            if (destination is not LocalVariable slot)
                return "slot:not-a-local";
            if (slot.Type != null)
                return "slot:typed";
            // For an untyped local, "objslot" means a CIL local already exists for it, while
            // "fresh" means one would still have to be created.
            return TryGetExistingCilLocal(slot, locals, out var existing)
                ? "slot:objslot"
                : "slot:fresh";
        }
    }
}
