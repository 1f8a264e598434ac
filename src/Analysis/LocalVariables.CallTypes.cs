/*
 * Infers types for local variables from the calls, allocation helpers, parameters and returns that
 * touch them. PropagateFromCallParameters walks every instruction: indirect and unresolved calls
 * go to helper propagators, while for a resolved call it types the destination from the return
 * type and then the receiver and arguments by operand position. GetCallParameterType and
 * GetCallReturnType instantiate a callee's generic signature, using the receiver's own generic
 * arguments when TryGetReceiverGenericArguments finds a matching instantiation. The return passes
 * build an index of isinst and IsType checks, so that a local tested against a compatible type
 * keeps its type. Most passes report whether any type changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis
{
    public static partial class LocalVariables
    {
        /// <summary>
        /// Operand layout relied on: Operands[0] is the call address and Operands[2] is the address
        /// of the return local. Both locals are typed only when at least two methods share the
        /// address, the first returns an oversized structure, and every candidate's return type is
        /// the very same object.
        /// </summary>
        static bool PropagateFromAgreedAmbiguousReturn(Instruction call, MethodAnalysisContext method)
        {
            // `call 0x..u, parameters, &lV` with several methods at one address: when all of them
            // agree on the (oversized) return type, both the result local and the return local
            // take that type.
            if (call.OpCode != OpCode.Call || call.Operands.Count < 3)
                return false;

            if (call.Destination is not LocalVariable resultLocal)
                return false;

            if (call.Operands[2] is not AddressOfOperand { Value: LocalVariable returnLocal })
                return false;

            // A non-numeric target, an address with no entry, or a single candidate all bail here,
            // as does a first candidate that does not return an oversized structure.
            if (!call.Operands[0].IsNumeric()
                || !method.AppContext.MethodsByAddress.TryGetValue((ulong)call.Operands[0], out var candidates)
                || candidates.Count < 2
                || !X64CallingConventionResolver.IsReturningAnOversizedStructure(candidates[0]))
                return false;

            var agreedType = candidates[0].ReturnType;

            // Reference equality is used, so two distinct contexts describing the same type count
            // as a disagreement.
            foreach (var candidate in candidates)
                if (!ReferenceEquals(candidate.ReturnType, agreedType))
                    return false;

            // The single | makes both calls run, so the result local is still typed when the
            // return local already had a type.
            return SetTypeIfUnknown(returnLocal, agreedType) | SetTypeIfUnknown(resultLocal, agreedType);
        }

        /// <summary>
        /// A null parameter type, a non-generic type or a generic instance without an argument list
        /// all give false.
        /// </summary>
        static bool MentionsSharedGenericArgument(TypeAnalysisContext type)
            => type is GenericInstanceTypeAnalysisContext { GenericArguments: { } } generic
               && generic.GenericArguments.Exists(IsSharedGenericArgument);

        /// <summary>
        /// Stack slots are recognised only by the "stack_" prefix on the register name.
        /// </summary>
        static bool IsStackSlot(LocalVariable local)
            => local.Register.Name.StartsWith("stack_", StringComparison.Ordinal);

        /// <summary>
        /// Operands are read by position, with offsets depending on the opcode, on staticness and
        /// on whether the call is in carryingReturnBuffer with a leading rather than a trailing
        /// buffer. Returns true when any local's type changed.
        /// </summary>
        static bool PropagateFromCallParameters(MethodAnalysisContext method, List<Instruction> instructions, HashSet<Instruction> carryingReturnBuffer)
        {
            var changed = false;

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode == OpCode.IndirectCall)
                {
                    // The result may arrive through a hidden by-ref return buffer argument.
                    changed |= PropagateFromHiddenReturnBufferArgument(instruction);

                    continue;
                }

                if (!instruction.IsCall)
                    continue;

                // All three propagators are tried with |=, so each gets a chance even after an
                // earlier one has typed the destination.
                if (instruction.Operands[0] is not MethodAnalysisContext calledMethod)
                {
                    // Calls not resolved to a single method: runtime helpers and shared addresses.
                    changed |= PropagateFromRuntimeHelperReturn(instruction, method);
                    changed |= PropagateFromAgreedAmbiguousReturn(instruction, method);
                    changed |= PropagateFromHiddenReturnBufferArgument(instruction);

                    continue;
                }

                // This goes through SetTypeFromCallReturn, which unlike the other setters may
                // replace a type the destination already has.
                if (instruction.Destination is LocalVariable destinationLocal)
                    changed |= SetTypeFromCallReturn(destinationLocal, GetCallReturnType(calledMethod, instruction));

                //Object construction calls - the operands from index 2 on are the constructor's parameters.
                if (instruction.OpCode == OpCode.Call && calledMethod.Name == ".ctor"
                                                      && instruction.Operands.Contains("$object-construction"))
                {
                    // The bound on the callee's parameter count ignores extra trailing operands; a
                    // constructor with two parameters reads only operands 2 and 3.
                    for (var i = 2; i < instruction.Operands.Count && i - 2 < calledMethod.Parameters.Count; i++)
                        if (instruction.Operands[i] is LocalVariable local)
                            changed |= SetTypeIfUnknown(local, GetCallParameterType(calledMethod, instruction, i - 2));

                    continue;
                }

                //A call with a carried return buffer provides one extra, leading operand of
                //the result's address, which the receiver and parameters sit after.
                var bufferOffset = carryingReturnBuffer.Contains(instruction) && !instruction.NativeTrailingReturnBuffer ? 1 : 0;

                // Worked values: CallVoid without a buffer puts the receiver at 1, Call without a
                // buffer at 2, and Call with a leading buffer at 3.
                var receiverOperandIndex = (instruction.OpCode == OpCode.CallVoid ? 1 : 2) + bufferOffset;

                // A receiver is typed only for instance callees that NativeIcallReceiverBounds
                // does not defer, and only when that operand is present and is a local.
                if (!calledMethod.IsStatic
                    && !NativeIcallReceiverBounds.ShouldDefer(method, calledMethod)
                    && instruction.Operands.Count > receiverOperandIndex
                    && instruction.Operands[receiverOperandIndex] is LocalVariable receiver)
                    changed |= SetTypeIfUnknownOrObject(receiver, calledMethod.DeclaringType);

                // Worked values: a static CallVoid starts at 1; an instance Call with a leading
                // buffer starts at 2 + 1 + 1 = 4, one past its receiver at 3.
                var firstParameterIndex = (calledMethod.IsStatic ? 1 : 2) + bufferOffset;

                //Call instructions carry one more leading operand.
                if (instruction.OpCode == OpCode.Call)
                    firstParameterIndex++;
                
                for (var j = firstParameterIndex; j < instruction.Operands.Count; j++)
                {
                    var parameterIndex = j - firstParameterIndex;
                    // Operands past the last declared parameter are not typed.
                    if (parameterIndex > calledMethod.Parameters.Count - 1)
                        break;

                    var parameterType = GetCallParameterType(calledMethod, instruction, parameterIndex);
                    switch (instruction.Operands[j])
                    {
                        // By precedence, a call without a buffer types any local argument. With a
                        // buffer, the parameter type must be null or non-interface, the local must
                        // not be a stack slot, and the type must not mention a shared generic
                        // argument.
                        case LocalVariable local:
                            //With a return buffer, interface-typed parameters, stack slots and
                            //parameters mentioning shared generic arguments don't type the argument.
                            if (bufferOffset == 0 || (parameterType == null || !parameterType.IsInterface) && !IsStackSlot(local) && !MentionsSharedGenericArgument(parameterType))
                                changed |= SetTypeIfUnknownOrObject(local, parameterType);

                            break;
                        // A local passed by address to a by-ref parameter takes the parameter's
                        // element type, not the by-ref type itself.
                        case AddressOfOperand { Value: LocalVariable byRefLocal }:
                            if (parameterType is ByRefTypeAnalysisContext byRefParameter)
                                changed |= SetTypeIfUnknown(byRefLocal, byRefParameter.ElementType);

                            break;
                    }
                }
            }

            return changed;
        }

        //When the receiver's static type belongs to the called method's declaring class,
        //parameters and return values must be written through that same instantiation.
        static IReadOnlyList<TypeAnalysisContext>? TryGetReceiverGenericArguments(MethodAnalysisContext calledMethod, Instruction instruction)
        {
            if (calledMethod.IsStatic)
                return null;

            // This index has no return-buffer offset, unlike the receiver index in
            // PropagateFromCallParameters.
            var receiverOperandIndex = instruction.OpCode == OpCode.Call ? 2 : 1;

            if (instruction.Operands.Count <= receiverOperandIndex
                || GetOperandType(instruction.Operands[receiverOperandIndex]) is not GenericInstanceTypeAnalysisContext receiverType
                || calledMethod.DeclaringType is not { } declaringType)
                return null;

            var openDeclaringType = declaringType is GenericInstanceTypeAnalysisContext declaringInstance
                ? declaringInstance.GenericType
                : declaringType;

            // They match when the open declaring type is the receiver's generic type itself, or
            // when both share the same non-null Definition. A method declared on the open type of
            // List called on a List<int> receiver yields [int].
            if (!ReferenceEquals(openDeclaringType, receiverType.GenericType)
                && (openDeclaringType.Definition == null || !ReferenceEquals(openDeclaringType.Definition, receiverType.GenericType.Definition)))
                return null;

            return receiverType.GenericArguments!;
        }

        /// <summary>
        /// With receiver arguments, the uninstantiated parameter type (the base method's, for a
        /// concrete generic method) is instantiated with them and the callee's method generic
        /// parameters. Otherwise, a non-concrete callee on a generic-instance declaring type is
        /// instantiated with that type's arguments, and failing both the declared type is returned.
        /// </summary>
        internal static TypeAnalysisContext GetCallParameterType(MethodAnalysisContext calledMethod, Instruction instruction, int parameterIndex)
        {
            var parameterType = calledMethod.Parameters[parameterIndex].ParameterType;

            var receiverGenericArguments = TryGetReceiverGenericArguments(calledMethod, instruction);
            if (receiverGenericArguments != null)
            {
                var baseParameterType = calledMethod is ConcreteGenericMethodAnalysisContext concreteMethod
                    ? concreteMethod.BaseMethodContext.Parameters[parameterIndex].ParameterType
                    : parameterType;

                var methodParameters = calledMethod is ConcreteGenericMethodAnalysisContext concreteParameters
                    ? concreteParameters.MethodGenericParameters
                    : calledMethod.GenericParameters;
                
                return GenericInstantiation.Instantiate(baseParameterType, receiverGenericArguments, methodParameters);
            }
            
            if (calledMethod is not ConcreteGenericMethodAnalysisContext && GenericInstantiation.HasAnyGenericParameters(parameterType) && calledMethod.DeclaringType is GenericInstanceTypeAnalysisContext receiverType)
                return GenericInstantiation.Instantiate(parameterType, receiverType.GenericArguments!, calledMethod.GenericParameters);

            return parameterType;
        }

        /// <summary>
        /// Constructors and static constructors yield their declaring type. Unlike
        /// GetCallParameterType, the receiver route applies only when the base return type mentions
        /// generic parameters; otherwise control falls through to the declaring-type route.
        /// </summary>
        internal static TypeAnalysisContext GetCallReturnType(MethodAnalysisContext calledMethod, Instruction instruction)
        {
            if (calledMethod.Name is ".ctor" or ".cctor")
                return calledMethod.DeclaringType!;

            var returnType = calledMethod.ReturnType;

            var receiverGenericArguments = TryGetReceiverGenericArguments(calledMethod, instruction);
            if (receiverGenericArguments != null)
            {
                var baseReturnType = calledMethod is ConcreteGenericMethodAnalysisContext concreteMethod
                    ? concreteMethod.BaseMethodContext.ReturnType
                    : returnType;

                var methodParameters = calledMethod is ConcreteGenericMethodAnalysisContext concreteParameters
                    ? concreteParameters.MethodGenericParameters
                    : calledMethod.GenericParameters;

                if (GenericInstantiation.HasAnyGenericParameters(baseReturnType))
                    return GenericInstantiation.Instantiate(baseReturnType, receiverGenericArguments, methodParameters);
            }

            if (calledMethod is not ConcreteGenericMethodAnalysisContext && GenericInstantiation.HasAnyGenericParameters(returnType) && calledMethod.DeclaringType is GenericInstanceTypeAnalysisContext receiverType)
                return GenericInstantiation.Instantiate(returnType, receiverType.GenericArguments!, calledMethod.GenericParameters);

            return returnType;
        }

        /// <summary>
        /// An unknown type is filled first. After that, a known type is replaced only by a more
        /// specific instantiation or by the rule below, and never by null, by void or by the same
        /// object.
        /// </summary>
        static bool SetTypeFromCallReturn(LocalVariable local, TypeAnalysisContext? type)
        {
            if (SetTypeIfUnknown(local, type))
                return true;

            // Return types are the one place a better guess may legitimately replace an
            // existing value, such as a more specific instantiation of the same generic.
            if (type == null || local.Type == null || ReferenceEquals(type, local.Type) || IsVoid(type))
                return false;

            if (IsMoreSpecificInstantiation(local.Type, type))
            {
                local.Type = type;
                return true;
            }

            // An identified type replaces an unidentified slot type, and a value type
            // replaces a reference type.
            if (IsUnidentifiedSlotType(type)
                || !IsUnidentifiedSlotType(local.Type) && (local.Type.IsValueType || !type.IsValueType))
                return false;

            // Reached when the new type is identified and either the current type is an
            // unidentified slot type, or the current type is a reference type and the new one is a
            // value type.
            local.Type = type;
            return true;
        }

        static bool PropagateFromRuntimeHelpers(MethodAnalysisContext method, List<Instruction> instructions)
        {
            var changed = false;

            foreach (var instruction in instructions)
                changed |= PropagateRuntimeHelperReturnType(instruction, method);

            return changed;
        }

        /// <summary>
        /// Without a method, an SzArrayNew lacking a class operand gets no object[] fallback. The
        /// single-assignment narrowing is also skipped, because the null graph makes the definition
        /// count null, never 1.
        /// </summary>
        internal static bool PropagateRuntimeHelperReturnType(Instruction instruction)
            => PropagateRuntimeHelperReturnType(instruction, null);

        internal static bool PropagateRuntimeHelperReturnType(Instruction instruction, MethodAnalysisContext? method)
        {
            // The helper name is expected in Operands[0] and its class operand in Operands[2].
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 3)
                return false;

            if (instruction.Operands[0] is not string { } helperName || instruction.Destination is not LocalVariable destination)
                return false;

            //Both array allocation helpers are treated as SzArrayNew.
            if (helperName is "il2cpp_array_new_specific" or "il2cpp_vm_array_new_specific")
                helperName = "SzArrayNew";

            //A single-dimensional array allocation replaces an object[] type by the allocated array class.
            if (helperName == "SzArrayNew"
                && GetRuntimeClassOperandType(instruction.Operands[2]) is { } szClass
                && IsObjectArray(destination.Type) && !IsObjectArray(szClass))
            {
                // An existing object[] type gives way to the allocated array class whenever that
                // class is not itself object[].
                destination.Type = szClass;
                return true;
            }

            // Helpers not listed give null, which the final SetTypeIfUnknown call receives.
            TypeAnalysisContext? helperReturn = helperName switch
            {
                "SzArrayNew" => GetRuntimeClassOperandType(instruction.Operands[2])
                                ?? method?.AppContext.SystemTypes.SystemObjectType.MakeSzArrayType(),
                "il2cpp_codegen_object_new" or "il2cpp_object_new" or "il2cpp_vm_object_new" => GetRuntimeClassOperandType(instruction.Operands[2]),
                _ => null
            };

            // A single-assignment local allocated by an object-new helper takes the allocated
            // class when that class is assignable to its current type.
            if (ObjectConstructionRecovery.IsObjectNewHelper(helperName)
                && instruction.Operands[2] is TypeAnalysisContext
                && helperReturn is { IsValueType: false, IsAbstract: false }
                && destination is { IsThis: false, ParameterIndex: < 0 }
                && destination.Type is { } destinationType
                && !ReferenceEquals(destinationType, helperReturn)
                && helperReturn.IsAssignableTo(destinationType)
                && method?.ControlFlowGraph?.Instructions.Count(i => i.OpCode != OpCode.Nop && i.Destination == destination) == 1)
            {
                // Narrowing needs the class operand to be a type directly, the class to be a
                // concrete reference type, and the destination to be neither this nor a parameter.
                // It must already hold a different type the class is assignable to, and be written
                // by exactly one non-Nop instruction; a local typed as a base class then takes the
                // allocated subclass.
                destination.Type = helperReturn;
                return true;
            }

            return SetTypeIfUnknown(destination, helperReturn);
        }

        /// <summary>
        /// A null type, a multi-dimensional array or an array of anything but the app's
        /// System.Object type object gives false.
        /// </summary>
        static bool IsObjectArray(TypeAnalysisContext? type)
            => type is SzArrayTypeAnalysisContext { ElementType: { } szElement }
               && type.AppContext?.SystemTypes is { } systemTypes
               && ReferenceEquals(szElement, systemTypes.SystemObjectType);
        
        /// <summary>
        /// The runtime class case must come before the plain type case, because a runtime class is
        /// itself a type context and would otherwise be returned unwrapped.
        /// </summary>
        static TypeAnalysisContext? GetRuntimeClassOperandType(object operand)
            => operand switch
            {
                RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
                LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass } => runtimeClass.RepresentedType,
                TypeAnalysisContext type => type,
                _ => null
            };

        //Parameter types are known, named, and often aren't even variables - seed all of them up front.
        //`this` takes the declaring type.
        internal static void PropagateFromParameters(MethodAnalysisContext method)
        {
            // this is overwritten with the declaring type whatever it held before.
            if (!method.IsStatic && method.ParameterLocals.FirstOrDefault(p => p.IsThis) is { } thisLocal)
                thisLocal.Type = method.DeclaringType;

            // The hidden buffer a method returning an oversized structure receives first is the structure it returns.
            if (X64CallingConventionResolver.IsReturningAnOversizedStructure(method) && method.ParameterOperands is [Register buffer, ..]
                && method.Locals.FirstOrDefault(l => l.Register.Number == buffer.Number && l.Register.Version == -1) is { Type: null } incoming)
                incoming.Type = method.ReturnType;

            // The hidden buffer is the incoming (Version -1) local of the first parameter
            // register, typed only while it is still untyped.
            if (method.Parameters.Count == 0)
                return;
            
            // Declared types overwrite existing ones; indices that are negative (as for this) or
            // out of range are skipped.
            foreach (var parameterLocal in method.ParameterLocals)
            {
                if (parameterLocal.ParameterIndex >= 0 && parameterLocal.ParameterIndex < method.Parameters.Count)
                    parameterLocal.Type = method.Parameters[parameterLocal.ParameterIndex].ParameterType;
            }
        }

        /// <summary>
        /// Only Return instructions with a single local operand count. The type-check index is
        /// built at the first such return, so methods without one never scan for checks.
        /// </summary>
        static void PropagateFromReturn(MethodAnalysisContext method, List<Instruction> instructions)
        {
            if (IsVoid(method.ReturnType))
                return;

            Dictionary<LocalVariable, List<TypeAnalysisContext>>? typeChecked = null;

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode == OpCode.Return && instruction.Operands.Count == 1 && instruction.Operands[0] is LocalVariable returnedLocal)
                {
                    typeChecked ??= CollectTypeCheckOperands(instructions);

                    if (!IsUnderTypeCheck(returnedLocal, method.ReturnType, typeChecked))
                        returnedLocal.Type = method.ReturnType;
                }
            }
        }

        // Slots that a returned value is copied through take the method's return type where it
        // is assignable to their own type, unless they are type-checked against it.
        internal static bool NarrowReturnValueCopies(MethodAnalysisContext method, List<Instruction> instructions)
        {
            if (IsVoid(method.ReturnType))
                return false;

            var returnType = method.ReturnType;
            var changed = false;
            Dictionary<LocalVariable, List<LocalVariable>>? copies = null;
            Dictionary<LocalVariable, List<TypeAnalysisContext>>? typeChecked = null;

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode != OpCode.Return || instruction.Operands.Count != 1
                    || instruction.Operands[0] is not LocalVariable returnedLocal)
                    continue;

                // Both indexes are built once, at the first qualifying return, and then reused for
                // the rest.
                copies ??= BuildCopyGraph(instructions);
                typeChecked ??= CollectTypeCheckOperands(instructions);

                // Each slot reachable by copies from the returned local is narrowed. A slot typed
                // object in a method returning string becomes string, unless it is untyped,
                // already string, not a supertype of string, or type-checked against it.
                foreach (var slot in CopyClosure(returnedLocal, copies))
                {
                    if (slot.Type == null || ReferenceEquals(slot.Type, returnType)
                        || !returnType.IsAssignableTo(slot.Type)
                        || IsUnderTypeCheck(slot, returnType, typeChecked))
                        continue;

                    slot.Type = returnType;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Maps each tested local (operand 1) to every type (operand 2) it is checked against;
        /// repeated checks add duplicate entries.
        /// </summary>
        static Dictionary<LocalVariable, List<TypeAnalysisContext>> CollectTypeCheckOperands(List<Instruction> instructions)
        {
            var result = new Dictionary<LocalVariable, List<TypeAnalysisContext>>();

            foreach (var instruction in instructions)
            {
                if (!IsTypeCheck(instruction.OpCode) || instruction.Operands.Count < 3)
                    continue;

                if (instruction.Operands[1] is not LocalVariable tested
                    || instruction.Operands[2] is not TypeAnalysisContext checkType)
                    continue;

                if (!result.TryGetValue(tested, out var types))
                    result[tested] = types = new List<TypeAnalysisContext>();

                types.Add(checkType);
            }

            return result;
        }

        static bool IsTypeCheck(OpCode opCode)
            => opCode is OpCode.CheckedIsInst or OpCode.UncheckedIsInst or OpCode.IsType;

        /// <summary>
        /// A local checked against an interface is shielded from any candidate that implements it,
        /// as well as from a candidate whose name matches a check type.
        /// </summary>
        static bool IsUnderTypeCheck(LocalVariable local, TypeAnalysisContext candidate, Dictionary<LocalVariable, List<TypeAnalysisContext>> tested)
        {
            if (!tested.TryGetValue(local, out var types))
                return false;

            foreach (var checkType in types)
            {
                if (SameTypeName(checkType, candidate) || candidate.IsAssignableTo(checkType))
                    return true;
            }

            return false;
        }

        // Refines reference slot types from the types their producers write into them.
        internal static void NarrowSlotsToProducedTypes(MethodAnalysisContext method)
        {
            // The four passes run in this order over the same instructions, each seeing the types
            // the previous ones set; the graph must already exist.
            NarrowExactByRefReferenceSlots(method.ControlFlowGraph!.Instructions);
            NarrowCallReturnCopies(method.ControlFlowGraph!.Instructions);
            NarrowMultiplyAssignedSlots(method.ControlFlowGraph!.Instructions);
            WidenReferenceMergeSlots(method.ControlFlowGraph!.Instructions);
        }
    }
}
