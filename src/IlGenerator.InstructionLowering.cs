/*
 * Lowers one analysed ISIL instruction into CIL by appending to the target method's body, then
 * returns only the instructions it appended. GenerateInstructions switches on the ISIL opcode.
 * Most cases push source operands through the shared load helpers, emit one or a few CIL opcodes,
 * and finish with StoreToOperand into the destination operand. The locals dictionary is passed to
 * every helper, so all instructions of a method resolve analysis locals to the same CIL locals.
 * Some cases also feed static tables created on first use, such as out-argument address loads and
 * nonvirtual reference calls, along with a fabricated-value counter. The call and indirect-call
 * cases keep a mark in the instruction list and truncate back to it when emission fails part way.
 */
using System;
using AsmResolver.PE.DotNet.Cil;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Unsupported cases throw from Unsupported(...) instead of emitting partial code, except where
    /// a case truncates its own output and drops the instruction.
    /// </summary>
    private static List<CilInstruction> GenerateInstructions(Instruction instruction, MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // Taken before any emission. For example, a body of 10 instructions that grows to 14
        // yields the 4 new ones. The rollback marks in the call cases are taken later, so they are
        // never below this one.
        var startCount = method.CilMethodBody.Instructions.Count;

        switch (instruction.OpCode)
        {
            case OpCode.Invalid:
                throw Unsupported($"Invalid instruction: {instruction}");
            case OpCode.NotImplemented:
                throw Unsupported($"Not implemented instruction: {instruction.Operands[0]}");
            case OpCode.Interrupt:
                // An interrupt does not abort lowering: it goes through EmitThrow with a fixed
                // message, so the method still gets a body.
                EmitThrow(method, "Native interrupt reached");
                break;
            case OpCode.Nop:
                method.CilMethodBody.Instructions.Add(CilOpCodes.Nop);
                break;
            case OpCode.Move:
                // The census and the probe are fed before any early exit below, so they see every
                // Move, including ones that end up emitting nothing.
                if (FrameRootCensus.Enabled)
                {
                    FrameRootCensus.RecordEmitted(context, instruction);
                }

                if (WidthExtensionProbe.Enabled)
                {
                    RecordWidthExtension(instruction, context);
                }

                // From here on, each check that breaks either drops the Move or has let a helper
                // emit it. Order matters because the first match wins.
                if (IsRuntimeClassAddressSetupOnly(instruction, context))
                {
                    break;
                }

                // A copy between two analysis locals that map to the very same CIL local would be
                // an ldloc/stloc pair with no effect, so it is skipped.
                if (instruction.Operands.Count == 2
                    && instruction.Operands[0] is LocalVariable lvLeft
                    && instruction.Operands[1] is LocalVariable lvRight
                    && TryGetExistingCilLocal(lvLeft, locals, out var cilLeft)
                    && TryGetExistingCilLocal(lvRight, locals, out var cilRight)
                    && ReferenceEquals(cilLeft, cilRight))
                {
                    break;
                }

                if (TryBlockCopy(instruction, context, method, locals))
                {
                    break;
                }

                // The four element-store helpers are tried in this order and || stops at the first
                // that reports success, so an earlier helper takes precedence when several could
                // match.
                if (instruction.Operands[0] is MemoryOperand arrayStore
                    && (TryStoreArrayElement(arrayStore, instruction.Operands[1], context, method, locals)
                    || TryStorePointerElement(arrayStore, instruction.Operands[1], context, method, locals)
                    || TryStoreOpaqueArrayElement(arrayStore, instruction.Operands[1], context, method, locals)
                    || TryStoreByRefElement(arrayStore, instruction.Operands[1], context, method, locals)))
                {
                    break;
                }

                // A Move that only sets up an unresolved indirect call is dead setup.
                if (IsUnresolvedIndirectCallSetupMove(instruction, context))
                {
                    break;
                }

                // A callee address moved into a variable is not emitted.
                if (instruction.Operands[1] is MethodAnalysisContext)
                {
                    break;
                }

                // stfld needs the owning object below the value on the stack, so LoadFieldOwner
                // runs before the value load in every branch here that ends in stfld.
                if (instruction.Operands[0] is FieldReference movedField)
                {
                    // A non-null plan replaces the single store with one stfld per child. A child
                    // whose type is a whole structure gets its type's default, and every other
                    // child gets the literal 0 loaded as its field type.
                    var projectedChildren = StructReceiverZeroStoreProjection.Plan(instruction, context);

                    if (projectedChildren != null)
                    {
                        foreach (var child in projectedChildren)
                        {
                            LoadFieldOwner(child, method, locals);
                            if (IsWholeStructure(child.Field.FieldType))
                            {
                                LoadDefaultForType(child.Field.FieldType, method);
                            }
                            else
                            {
                                LoadOperandForType(0, child.Field.FieldType, context, method, locals);
                            }

                            method.CilMethodBody.Instructions.Add(CilOpCodes.Stfld, child.Field.ToFieldDescriptor(method.DeclaringModule!));
                        }

                        break;
                    }

                    // When the value goes through a slot that holds the whole structure, that slot
                    // is the destination and the value is loaded as the slot's type rather than
                    // the field's.
                    var wholeStructureSlot = WholeSlotStoredThrough(movedField, instruction.Operands[1]);

                    if (wholeStructureSlot != null)
                    {
                        LoadOperandForType(instruction.Operands[1], wholeStructureSlot.Type, context, method, locals);
                        StoreToOperand(wholeStructureSlot, context, method, locals);
                        break;
                    }

                    LoadFieldOwner(movedField, method, locals);
                    LoadOperandForType(instruction.Operands[1], movedField.Field.FieldType, context, method, locals);

                    method.CilMethodBody.Instructions.Add(CilOpCodes.Stfld, movedField.Field.ToFieldDescriptor(method.DeclaringModule!));

                    break;
                }

                // A store through memory that can neither be stored directly nor resolved to a
                // typed field is dropped, leaving the destination unwritten, and is recorded with
                // LayoutProbe under movedrop.
                if (instruction.Operands[0] is MemoryOperand movedThrough
                    && !CanStoreMemoryOperand(movedThrough)
                    && ResolveTypedFieldMemory(movedThrough, context, isStore: true) is null)
                {
                    LayoutProbe.RecordFailure("movedrop", movedThrough, context);
                    break;
                }

                // NumericConversion pairs a destination type (Item1) with a source type (Item2):
                // the source is loaded as Item2, converted to Item1 and stored. This path needs
                // the destination local to be untyped or already Item1, and the source to be
                // numeric. Otherwise the later paths handle the Move.
                if (instruction.NumericConversion is { } zeroExtend
                    && instruction.Operands[0] is LocalVariable zeroExtended
                    && (zeroExtended.Type is null || SameType(zeroExtended.Type, zeroExtend.Item1))
                    && IsNumericValued(instruction.Operands[1], context))
                {
                    // For example, a source typed wider than a byte-sized Item2 gets the narrowing
                    // that NarrowingConversion yields for width 1, or failing that width 2, before
                    // EmitLiftedNumericConversion widens it.
                    LoadOperandForType(instruction.Operands[1], zeroExtend.Item2, context, method, locals);
                    // A byte or word taken from a wider value is cut to its width before it is extended.
                    if (GetOperandType(instruction.Operands[1]) is { } loaded && !SameType(loaded, zeroExtend.Item2)
                        && (NarrowingConversion(zeroExtend.Item2, 1) ?? NarrowingConversion(zeroExtend.Item2, 2)) is { } narrowing)
                        method.CilMethodBody.Instructions.Add(narrowing);
                    EmitLiftedNumericConversion(zeroExtend.Item2, zeroExtend.Item1, method.CilMethodBody.Instructions);
                    StoreToOperand(instruction.Operands[0], context, method, locals);
                    break;
                }

                // Tried only after every typed path above. If it declines, the generic
                // load-and-store below is the fallback for any Move not yet handled.
                if (TryStoreConstantIntoLeadingMember(instruction, context, method, locals))
                {
                    break;
                }

                // The source is loaded with the destination operand in view, then written by
                // StoreToOperand.
                LoadOperandForStorage(instruction.Operands[1], instruction.Operands[0], context, method, locals);
                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.Phi:
                throw Unsupported($"Phi opcode should not exist at IL generation time: {instruction}");
            case OpCode.NewDelegate:
                // Operand layout: [0] destination, [1] delegate type, [2] target object, [3]
                // target method. A shorter list or other operand kinds throw below.
                if (instruction.Operands.Count >= 4
                    && instruction.Operands[1] is TypeAnalysisContext delegateType
                    && instruction.Operands[3] is MethodAnalysisContext delegateTarget)
                {
                    var targetMethod = delegateTarget;
                    // For a virtual target the receiver is duplicated because ldvirtftn consumes
                    // one copy to look up the method. That leaves the object and the function
                    // pointer that newobj needs.
                    if (instruction.Operands.Contains("$virtual-delegate-target"))
                    {
                        LoadReceiverOperand(instruction.Operands[2], targetMethod, context, method, locals);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Dup);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Ldvirtftn, method.DeclaringModule!.GetImporter().ImportMethod(targetMethod.ToMethodDescriptor(method.DeclaringModule!)));
                    }
                    else
                    {
                        // For a non-virtual target the object is loaded as System.Object and ldftn
                        // pushes the exact method pointer.
                        LoadOperandForType(instruction.Operands[2], context.AppContext.SystemTypes.SystemObjectType, context, method, locals);
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Ldftn, method.DeclaringModule!.GetImporter().ImportMethod(targetMethod.ToMethodDescriptor(method.DeclaringModule!)));
                    }

                    var delegateTypeSignature = delegateType.ToTypeSignature(method.DeclaringModule!);
                    // The constructor is referenced by shape, as instance void .ctor(object,
                    // native int) on the delegate type. Every CLI delegate type has that
                    // constructor, so nothing is looked up in the type itself.
                    var delegateConstructor = new MemberReference(
                        delegateTypeSignature.ToTypeDefOrRef(),
                        ".ctor",
                        MethodSignature.CreateInstance(
                            context.AppContext.SystemTypes.SystemVoidType.ToTypeSignature(method.DeclaringModule!),
                            [context.AppContext.SystemTypes.SystemObjectType.ToTypeSignature(method.DeclaringModule!),
                            context.AppContext.SystemTypes.SystemIntPtrType.ToTypeSignature(method.DeclaringModule!)]));

                    method.CilMethodBody.Instructions.Add(CilOpCodes.Newobj, delegateConstructor);

                    // newobj leaves the delegate on the stack for the store into operand 0.
                    StoreToOperand(instruction.Operands[0], context, method, locals);
                }
                else
                {
                    throw Unsupported($"Invalid delegate construction: {instruction}");
                }

                break;
            case OpCode.Call:
            case OpCode.CallVoid:
                // A recovered dispatch or an inlined import may fail part way, so
                // the emission is rolled back to this mark on failure.
                var recoveredByDispatch = instruction.Operands.Contains("$recovered-dispatch");
                // dispatchMark stays -1 when neither flag is set, which keeps the catch filter
                // below from matching, so failures of ordinary calls propagate unchanged.
                var dispatchMark = recoveredByDispatch || instruction.InlinedImport
                    ? method.CilMethodBody.Instructions.Count
                    : -1;

                // The marker is taken out before anything reads operands by position. It stays
                // removed even if emission later fails, so a second lowering of this instruction
                // no longer sees the flag.
                if (recoveredByDispatch)
                {
                    instruction.Operands.Remove("$recovered-dispatch");
                }

                try
                {
                    // A non-method target is tried first as an IL2CPP helper name, either ignored
                    // outright or generated, and then as a raw native address. Anything left
                    // throws, showing the address in hex when it is one.
                    if (instruction.Operands[0] is not MethodAnalysisContext calledMethod)
                    {
                        if (instruction.Operands[0] is string calledString)
                        {
                            if (IsIgnoredIl2CppHelperCall(calledString))
                            {
                                break;
                            }

                            if (TryGenerateIl2CppHelperCall(calledString, instruction, context, method, locals))
                            {
                                break;
                            }
                        }

                        if (instruction.Operands[0] is ulong nativeCallTarget
                            && TryGenerateUnknownNativeCall(nativeCallTarget, instruction, context, method, locals))
                        {
                            break;
                        }

                        throw instruction.Operands[0] is ulong addr ? Unsupported($"Method not found @0x{addr:X}") : Unsupported($"Unknown call target operand: {instruction}");
                    }

                    // InlinedImport also set dispatchMark, so this refusal is turned into a
                    // dropped call only if its exception passes the catch filter below.
                    if (instruction.InlinedImport)
                    {
                        if (AddressesForeignSlot(instruction, calledMethod))
                        {
                            throw Unsupported($"Inlined import addresses a slot of another type: {instruction}");
                        }
                    }

                    // The target may be replaced by a generic instance derived from the receiver.
                    // The descriptor is imported from the refined target, not the original.
                    var resolvedCalledMethod = RefineGenericInstanceCallTargetFromReceiver(calledMethod, instruction);
                    var callMethodDescriptor = method.DeclaringModule!.GetImporter().ImportMethod(resolvedCalledMethod.ToMethodDescriptor(method.DeclaringModule!));

                    // Object construction applies only to Call, which has a destination at operand
                    // 1, on a .ctor marked $object-construction. Arguments start at operand 2 with
                    // no receiver: for a two-parameter constructor, operands 2 and 3 are loaded,
                    // newobj creates the object, and it is stored into operand 1.
                    if (instruction.OpCode == OpCode.Call && resolvedCalledMethod.Name == ".ctor" && instruction.Operands.Contains("$object-construction"))
                    {
                        for (var parameterIndex = 0; parameterIndex < resolvedCalledMethod.Parameters.Count; parameterIndex++)
                        {
                            LoadOperandForType(instruction.Operands[parameterIndex + 2], resolvedCalledMethod.Parameters[parameterIndex].ParameterType, context, method, locals, widenNarrowIntegers: true);
                        }

                        IMethodDescriptor constructorReference;

                        // A constructed local of the same generic definition names the closed type to construct.
                        if (instruction.Operands[1] is LocalVariable { Type: GenericInstanceTypeAnalysisContext closed } && resolvedCalledMethod.DeclaringType is { } loosened && closed.GenericType.FullName == GetGenericTypeDefinition(loosened).FullName)
                        {
                            // The reference keeps the imported constructor signature but sits on
                            // the closed type, so newobj builds the instantiation the destination
                            // local was typed with.
                            var closedSignature = closed.ToTypeSignature(method.DeclaringModule!);
                            constructorReference = new MemberReference(closedSignature.ToTypeDefOrRef(), ".ctor", callMethodDescriptor.Signature);
                        }
                        else
                        {
                            constructorReference = callMethodDescriptor;
                        }

                        method.CilMethodBody.Instructions.Add(CilOpCodes.Newobj, constructorReference);
                        StoreToOperand(instruction.Operands[1], context, method, locals);
                    }
                    else
                    {
                        // Only the original, unrefined target can consume a proven leading return-buffer argument.
                        var consumesHiddenArgument = ReferenceEquals(resolvedCalledMethod, calledMethod) && HasProvenLeadingReturnBufferArgument(instruction, calledMethod, context);
                        LocalVariable? consumedFieldLocal = null;

                        // When the hidden argument is consumed and an accessor for the field
                        // qualifies, that accessor is called instead, and its receiver local
                        // becomes the call's receiver.
                        if (consumesHiddenArgument
                            && TryGetAccessibleFieldReturnAccessor(instruction, calledMethod, context, out var accessor, out var accessorReceiver))
                        {
                            resolvedCalledMethod = accessor;
                            callMethodDescriptor = method.DeclaringModule!.GetImporter().ImportMethod(accessor.ToMethodDescriptor(method.DeclaringModule!));
                            consumedFieldLocal = accessorReceiver;
                        }

                        // Call operands are [0] target and [1] destination, while CallVoid has
                        // only [0] target, and a consumed hidden argument takes the next slot. For
                        // example, an instance Call with a hidden argument reads its receiver at
                        // operand 3.
                        var argumentsOffset = (instruction.OpCode == OpCode.Call ? 2 : 1) + (consumesHiddenArgument ? 1 : 0);
                        object? receiverObj = null;

                        // Receiver priority is the accessor's receiver, then the operand at
                        // argumentsOffset if the list reaches it, then one recovered by
                        // TryFindMissingInstanceReceiver. With none of these, lowering throws. For
                        // example, offset 3 needs at least 4 operands.
                        if (!resolvedCalledMethod.IsStatic)
                        {
                            if (consumedFieldLocal is not null)
                            {
                                receiverObj = consumedFieldLocal;
                            }
                            else if (instruction.Operands.Count - 1 >= argumentsOffset)
                            {
                                receiverObj = instruction.Operands[argumentsOffset];
                            }
                            else if (TryFindMissingInstanceReceiver(instruction, resolvedCalledMethod, context, out var missingReceiver))
                            {
                                receiverObj = missingReceiver;
                            }
                            else
                            {   // instance method but no instance object? That's a bit stinky.
                                throw Unsupported($"Non-static method called without 'this' parameter: {instruction}");
                            }

                            if (ValueReceiverProbe.Enabled)
                            {
                                RecordValueReceiver(receiverObj, resolvedCalledMethod, instruction, context);
                            }

                            // The receiver is pushed before any argument, matching CIL's order of
                            // the instance first and then the parameters.
                            LoadReceiverOperand(receiverObj, resolvedCalledMethod, context, method, locals, instruction.BoxedReceiverType);
                        }

                        // argStart repeats the offset and then steps past the receiver slot, so in
                        // the example above the arguments begin at operand 4.
                        var argStart = (instruction.OpCode == OpCode.Call ? 2 : 1) + (consumesHiddenArgument ? 1 : 0);

                        if (!resolvedCalledMethod.IsStatic)
                        {
                            argStart++; // Skip the instance parameter, we already added it
                        }

                        // Take caps the loaded arguments at the parameter count, so surplus
                        // operands are never pushed.
                        var limitedArgs = instruction.Operands.Skip(argStart).Take(resolvedCalledMethod.Parameters.Count);
                        var argIndex = 0;

                        foreach (var argument in limitedArgs)
                        {
                            // Because of the Take above, the index always stays within the
                            // parameters here.
                            var parameterType = argIndex < resolvedCalledMethod.Parameters.Count ? resolvedCalledMethod.Parameters[argIndex].ParameterType : null;

                            // An integral constant that TryLoadNativeIntConstant can emit at the
                            // parameter's own width replaces the generic load. Otherwise the
                            // argument is loaded as the parameter type, with narrow integers
                            // widened.
                            if (parameterType is not null && TryGetIntegralConstant(argument, out var constantArgument) && TryLoadNativeIntConstant(constantArgument, parameterType, method.CilMethodBody.Instructions))
                            {
                                // emitted in the parameter's own width
                            }
                            else
                            {
                                LoadOperandForType(argument, parameterType, context, method, locals, widenNarrowIntegers: true);
                            }

                            // An out argument loaded as the address of a local is recorded.
                            if (argIndex < resolvedCalledMethod.Parameters.Count
                                && resolvedCalledMethod.Parameters[argIndex].Attributes.HasFlag(System.Reflection.ParameterAttributes.Out)
                                && method.CilMethodBody.Instructions.Count > 0)
                            {
                                // The set gets an entry only when the argument load itself ended
                                // in ldloca or ldloca.s of a CIL local. The set lives in a static
                                // field and is created on first use.
                                var lastArgInstruction = method.CilMethodBody.Instructions[^1];

                                if (lastArgInstruction is { OpCode: { Code: CilCode.Ldloca or CilCode.Ldloca_S }, Operand: CilLocalVariable })
                                {
                                    (_outArgumentAddressLoads ??= OutArgumentPreInitElimination.NewAddressLoadSet()).Add(lastArgInstruction);
                                }
                            }

                            argIndex++;
                        }

                        // The receiver, whether it is the method's own this, and whether the call
                        // came from a recovered dispatch all feed the choice between call and
                        // callvirt.
                        var actuallyVirtual = UsesVirtualCall(resolvedCalledMethod, instruction, context, receiverObj is LocalVariable { IsThis: true }, recoveredByDispatch, receiverObj);

                        if (actuallyVirtual)
                        {
                            // A virtual call is emitted against the descriptor built for virtual
                            // dispatch, which replaces the one imported earlier.
                            callMethodDescriptor = method.DeclaringModule!.GetImporter().ImportMethod(resolvedCalledMethod.ToVirtualMethodDescriptor(method.DeclaringModule!, context));
                        }

                        method.CilMethodBody.Instructions.Add(actuallyVirtual ? CilOpCodes.Callvirt : CilOpCodes.Call, callMethodDescriptor);

                        // For calls under the nonvirtual reference contract, the call instruction
                        // just emitted is mapped to its descriptor in a table created on first
                        // use.
                        if (NativeCallReferenceForm.HasNonvirtualReferenceContract(resolvedCalledMethod, instruction))
                        {
                            (_nonvirtualReferenceCalls ??= NullConditionalCallReference.NewContractTable())[method.CilMethodBody.Instructions[^1]] = callMethodDescriptor;
                        }

                        // if the call returns a value (i.e. we're doing `var x = Call`), we need to additionally push that value into the local.
                        if (StoresCallResult(instruction.OpCode, resolvedCalledMethod))
                        {
                            // If operand 1 has no slot of the return type, the value is popped to
                            // keep the stack balanced, a warning names the type, and
                            // DefineDroppedCallResult takes care of the destination.
                            if (IsUnstorableCallResult(resolvedCalledMethod.ReturnType, instruction.Operands[1], context))
                            {
                                method.CilMethodBody.Instructions.Add(CilOpCodes.Pop);
                                context.AddWarning("Call result dropped, no slot of its type to hold it: " + resolvedCalledMethod.ReturnType?.Name);
                                DefineDroppedCallResult(instruction, context, method, locals);
                            }
                            else
                            {
                                // Otherwise the result is narrowed as operand 1 needs before the
                                // store.
                                EmitCallResultNarrowing(resolvedCalledMethod.ReturnType, instruction.Operands[1], context, method, method.CilMethodBody.Instructions);

                                StoreToOperand(instruction.Operands[1], context, method, locals);
                            }
                        }
                    }
                }
                catch (DecompilerException ex) when (dispatchMark >= 0 && ex is not LeadingReturnBufferDeclinedException and not ScheduledBitmapEmissionProof.RefusedException)
                {
                    // The partial emission is discarded and the call is treated as dropped.
                    while (method.CilMethodBody.Instructions.Count > dispatchMark)
                    {
                        // Truncating from the end back to dispatchMark removes exactly what the
                        // failed attempt appended, including receiver and argument loads, and
                        // leaves earlier instructions untouched. The two excluded exception types
                        // are not caught here and propagate.
                        method.CilMethodBody.Instructions.RemoveAt(method.CilMethodBody.Instructions.Count - 1);
                    }

                    // The warning and the census entry with reason recovered-emission-rejected
                    // record the drop, and DefineDroppedCallResult covers the destination the call
                    // would have written.
                    context.AddWarning($"Skipping unresolved indirect call: {instruction}");
                    UnresolvedIndirectCallCensus.Note(context, instruction, "recovered-emission-rejected", ex.Message);

                    DefineDroppedCallResult(instruction, context, method, locals);
                }

                break;
            case OpCode.IndirectCall:
                // The mark lets a failed attempt be undone. indirectFailure keeps a default reason
                // until an exception's message replaces it.
                var indirectMark = method.CilMethodBody.Instructions.Count;

                var indirectFailure = "no delegate invocation identified";
                bool resolvedIndirect;

                try
                {
                    resolvedIndirect = TryGenerateDelegateInvoke(instruction, context, method, locals);
                }
                catch (DecompilerException ex)
                {
                    indirectFailure = ex.Message;
                    resolvedIndirect = false;
                }

                if (!resolvedIndirect)
                {
                    // Anything emitted by a failed attempt is discarded.
                    while (method.CilMethodBody.Instructions.Count > indirectMark)
                    {
                        method.CilMethodBody.Instructions.RemoveAt(method.CilMethodBody.Instructions.Count - 1);
                    }

                    context.AddWarning($"Skipping unresolved indirect call: {instruction}");
                    // Recorded like a rejected recovered call, but with reason unresolved-target
                    // and the captured failure text.
                    UnresolvedIndirectCallCensus.Note(context, instruction, "unresolved-target", indirectFailure);

                    DefineDroppedCallResult(instruction, context, method, locals);

                    // A dropped tail call still has to return from the method.
                    if (instruction.Operands.Contains("$tail-call-candidate"))
                    {
                        // For a non-void method, the return type's default is pushed before ret so
                        // the stack holds a return value. It is counted as fabricated in
                        // _fabricatedValuesInMethod and in FabricationCensus, with the mark where
                        // the load starts.
                        if (!context.IsVoid)
                        {
                            var returnFallbackMark = method.CilMethodBody.Instructions.Count;
                            LoadDefaultForType(context.ReturnType, method);
                            _fabricatedValuesInMethod++;
                            FabricationCensus.Note(method, returnFallbackMark, "dropped-tailcall-return", context.ReturnType, true);
                        }

                        method.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
                    }

                    break;
                }

                break;
            case OpCode.Return:
                // A value is loaded only for a non-void method with exactly one operand. Every
                // other return emits a bare ret.
                if (!context.IsVoid && instruction.Operands.Count == 1)
                {
                    // For example, in a method returning T a null constant is produced as
                    // default(T) through initobj instead of ldnull.
                    if (method.Signature!.ReturnType is GenericParameterSignature returnedVariable && IsNullConstant(instruction.Operands[0]))
                    {
                        // ldnull is not assignable to a type variable.
                        LoadDefaultViaInitobj(returnedVariable, method);
                    }
                    else
                    {
                        // Other returns load the operand as the declared return type, widening
                        // narrow integers.
                        LoadOperandForType(instruction.Operands[0], context.ReturnType, context, method, locals, widenNarrowIntegers: true);
                    }
                }

                method.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
                break;
            case OpCode.Jump:
                // The br gets a fresh label that nothing in this method binds, so its target is
                // still open in the returned instruction.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Br, new CilInstructionLabel());
                break;
            case OpCode.ConditionalJump:
                // A constant condition becomes an unconditional branch or nothing.
                if (TryGetBooleanConstant(instruction.Operands[1], out var truthy))
                {
                    // A constant condition always yields exactly one CIL instruction, with a nop
                    // for false, so the ISIL instruction still has CIL of its own.
                    if (truthy)
                    {
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Br, new CilInstructionLabel());
                    }
                    else
                    {
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Nop);
                    }
                }
                else
                {
                    // brtrue branches when the loaded condition is non-zero.
                    LoadOperand(instruction.Operands[1], context, method, locals);
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Brtrue, new CilInstructionLabel());
                }

                break;
            case OpCode.CompareAndJump:
                EmitFusedComparisonBranch(instruction, context, method, locals);
                break;
            case OpCode.Switch:
                // Operand 0 is the selector and each further operand is one case. For example,
                // four operands give three unbound labels for the values 0, 1 and 2.
                var switchLabels = new List<ICilLabel>(instruction.Operands.Count - 1);

                for (var operandIndex = 1; operandIndex < instruction.Operands.Count; operandIndex++)
                {
                    switchLabels.Add(new CilInstructionLabel());
                }

                // CIL switch indexes its label table with the value, so the selector is loaded as
                // Int32. A value past the last label falls through to the next instruction.
                LoadOperandForType(instruction.Operands[0], context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Switch, switchLabels);

                break;
            case OpCode.IndirectJump:
                throw Unsupported($"Indirect jump was not resolved before IL generation: {instruction}");
            case OpCode.ShiftStack:
                throw Unsupported($"Stack shift survived stack analysis: {instruction}");
            case OpCode.SquareRoot:
                // Operand 2 is the width in bytes: 4 for single and 8 for double. Any other width,
                // a non-constant width or a list shorter than three operands throws.
                if (instruction.Operands.Count < 3 || !TryGetIntegralConstant(instruction.Operands[2], out var squareRootByteWidth) || squareRootByteWidth is not (4 or 8))
                {
                    throw Unsupported($"Invalid scalar square root: {instruction}");
                }

                LoadOperand(instruction.Operands[1], context, method, locals);
                // Math.Sqrt takes only double, so the value is widened with conv.r8 first and, for
                // width 4, narrowed back with conv.r4 after the call.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Conv_R8);

                var corLib = method.DeclaringModule!.CorLibTypeFactory;
                var mathSquareRoot = corLib.CorLibScope
                    .CreateTypeReference("System", "Math")
                    .CreateMemberReference("Sqrt", MethodSignature.CreateStatic(corLib.Double, [corLib.Double]))
                    .ImportWith(method.DeclaringModule!.GetImporter());

                method.CilMethodBody.Instructions.Add(CilOpCodes.Call, mathSquareRoot);

                if (squareRootByteWidth == 4)
                {
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Conv_R4);
                }

                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.Abs:
                if (instruction.Operands.Count < 3 || !TryGetIntegralConstant(instruction.Operands[2], out var absoluteByteWidth) || absoluteByteWidth is not (4 or 8))
                {
                    throw Unsupported($"Invalid scalar absolute value: {instruction}");
                }

                var absCorLib = method.DeclaringModule!.CorLibTypeFactory;
                // Here the Math.Abs overload itself is chosen by width, single for 4 and double
                // for 8. The conversion before the call makes the stack value match that overload,
                // so nothing follows the call.
                var absoluteType = absoluteByteWidth == 4 ? absCorLib.Single : absCorLib.Double;
                var mathAbsolute = absCorLib.CorLibScope
                    .CreateTypeReference("System", "Math")
                    .CreateMemberReference("Abs", MethodSignature.CreateStatic(absoluteType, [absoluteType]))
                    .ImportWith(method.DeclaringModule!.GetImporter());

                LoadOperand(instruction.Operands[1], context, method, locals);
                method.CilMethodBody.Instructions.Add(absoluteByteWidth == 4 ? CilOpCodes.Conv_R4 : CilOpCodes.Conv_R8);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Call, mathAbsolute);
                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.RotateLeft:
                // Only 32-bit rotates by a constant count of 1 to 31 are accepted. A count of 0 or
                // 32 would need a 32-bit shift on one side, whose result CIL leaves unspecified.
                if (instruction.Operands.Count < 4
                    || !TryGetIntegralConstant(instruction.Operands[2], out var rotateCount)
                    || !TryGetIntegralConstant(instruction.Operands[3], out var rotateWidth)
                    || rotateWidth != 4
                    || rotateCount is < 1 or > 31)
                {
                    throw Unsupported($"Invalid rotate-left operation: {instruction}");
                }

                // (x << n) | (x >> (32 - n)) over a 32-bit unsigned value.
                LoadOperandForType(instruction.Operands[1], context.AppContext.SystemTypes.SystemUInt32Type, context, method, locals);
                // For example, a count of 3 computes (x << 3) | (x >> 29). The operand is loaded
                // twice as UInt32, and shr.un shifts in zero bits.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Ldc_I4, (int)rotateCount);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Shl);
                LoadOperandForType(instruction.Operands[1], context.AppContext.SystemTypes.SystemUInt32Type, context, method, locals);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Ldc_I4, 32 - (int)rotateCount);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Shr_Un);
                method.CilMethodBody.Instructions.Add(CilOpCodes.Or);
                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.IsInstance:
                // Operand layout: [0] destination, [1] tested value, [2] type tested against.
                if (instruction.Operands.Count < 3 || instruction.Operands[2] is not TypeAnalysisContext isinstanceType)
                {
                    throw Unsupported($"Invalid managed type check: {instruction}");
                }

                LoadOperand(instruction.Operands[1], context, method, locals);
                // isinst needs an object reference, so the operand's stack type goes to the boxing
                // helper before the test.
                BoxGenericParameterForReferenceComparison(GetStackOperandType(instruction.Operands[1], context), method);

                method.CilMethodBody.Instructions.Add(CilOpCodes.Isinst, isinstanceType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
                // isinst leaves the object or null. cgt.un of that against null gives 1 for a
                // match and 0 otherwise, for example 1 when a string is tested against
                // System.String.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Ldnull);
                NullOriginCensus.Note(method.CilMethodBody.Instructions, "isinst-test");

                // `isinst` result compared against null gives an int32 truth value.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Cgt_Un);

                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.AsInstance:
                if (instruction.Operands.Count < 3 || instruction.Operands[2] is not TypeAnalysisContext asinstanceType)
                {
                    throw Unsupported($"Invalid managed type test: {instruction}");
                }

                LoadOperand(instruction.Operands[1], context, method, locals);
                BoxGenericParameterForReferenceComparison(GetStackOperandType(instruction.Operands[1], context), method);

                // Unlike IsInstance, the isinst result itself, the object or null, is what gets
                // stored.
                method.CilMethodBody.Instructions.Add(CilOpCodes.Isinst, asinstanceType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());

                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.CastClass:
                if (instruction.Operands.Count < 3 || instruction.Operands[2] is not TypeAnalysisContext castType)
                {
                    throw Unsupported($"Invalid managed cast: {instruction}");
                }

                if (IsNullConstant(instruction.Operands[1]))
                {
                    // A null constant is cast as the null reference.
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Ldnull);
                    NullOriginCensus.Note(method.CilMethodBody.Instructions, "castclass-nullconst");
                }
                else
                {
                    LoadOperand(instruction.Operands[1], context, method, locals);
                }
                // EmitCastTo follows either load, so a null constant goes through the same cast as
                // any other value.
                EmitCastTo(castType, method, method.CilMethodBody.Instructions);
                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            case OpCode.Add:
            case OpCode.Subtract:
            case OpCode.Multiply:
            case OpCode.Divide:
            case OpCode.Modulo:
            case OpCode.ShiftLeft:
            case OpCode.ShiftRight:
            case OpCode.And:
            case OpCode.Or:
            case OpCode.Xor:
            case OpCode.CheckEqual:
            case OpCode.CheckGreater:
            case OpCode.CheckLess:
            case OpCode.CheckNotEqual:
            case OpCode.CheckGreaterOrEqual:
            case OpCode.CheckLessOrEqual:
                // Two special forms are tried first: a comparison that
                // TryStoreArrayLengthNonNegativeComparison stores itself, and native-call address
                // setup, which emits nothing.
                if (TryStoreArrayLengthNonNegativeComparison(instruction, context, method, locals))
                {
                    break;
                }

                if (IsSkippedNativeCallAddressSetup(instruction, context))
                {
                    break;
                }

                // LoadBinaryOperands pushes operands 1 and 2 and reports their shared domain and
                // whether they were loaded unsigned. The result is stored to operand 0.
                var operandDomain = LoadBinaryOperands(instruction, context, method, locals, out var unsignedOperands);
                // The unsigned flag is kept outright for comparisons. For other opcodes it is kept
                // only when the metadata of both operands agrees, or when the pair forms a biased
                // range test over the method's instructions.
                var recoveredUnsigned = instruction.Unsigned
                    && (ComparisonBranchFusion.IsComparison(instruction.OpCode)
                        || MetadataAgreesUnsigned(instruction.Operands[1], instruction.Operands[2])
                        || IsBiasedRangeTest(instruction.OpCode, instruction.Operands[1], instruction.Operands[2], context.ControlFlowGraph!.Instructions));

                // An unsigned flag that was not kept is noted in the census only for opcodes
                // outside this list, such as Modulo, the shifts and And.
                if (instruction.Unsigned && !recoveredUnsigned && instruction.OpCode is not (
                            OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide
                            or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate
                            or OpCode.CheckEqual))
                {
                    CensusUnsignedRefusal("compare/" + instruction.OpCode, context, instruction.Operands[1], instruction.Operands[2]);
                }

                if (instruction.OpCode is OpCode.CheckEqual or OpCode.CheckGreater
                    or OpCode.CheckLess)
                {
                    // Each of these three maps to a single compare opcode that pushes 1 or 0.
                    method.CilMethodBody.Instructions.Add(ComparisonOpCode(instruction.OpCode, unsignedOperands, recoveredUnsigned, false, false));
                }
                else if (instruction.OpCode is OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual)
                {
                    // The inverse comparison, negated.
                    method.CilMethodBody.Instructions.Add(ComparisonOpCode(instruction.OpCode, unsignedOperands, recoveredUnsigned, HasFloatingOperands(operandDomain, instruction.Operands[1], instruction.Operands[2]), instruction.FloatingDomain != null));
                    // ceq against 0 flips the inverse test's result, so 1 becomes 0 and 0 becomes
                    // 1.
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Ldc_I4_0);
                    method.CilMethodBody.Instructions.Add(CilOpCodes.Ceq);
                }
                else
                {
                    switch (instruction.OpCode)
                    {
                        case OpCode.Add:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Add);
                            break;
                        case OpCode.Subtract:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Sub);
                            break;
                        case OpCode.Multiply:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Mul);
                            break;
                        case OpCode.Divide:
                        case OpCode.Modulo:
                            // Division and remainder take their signed or unsigned form from the
                            // kept flag, while the right shift below reads instruction.Unsigned
                            // directly.
                            method.CilMethodBody.Instructions.Add(DivisionOpCode(instruction.OpCode, recoveredUnsigned));
                            break;
                        case OpCode.ShiftLeft:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Shl);
                            break;
                        case OpCode.ShiftRight:
                            method.CilMethodBody.Instructions.Add(ShiftRightOpCode(instruction.Unsigned));
                            break;
                        case OpCode.And:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.And);
                            break;
                        case OpCode.Or:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Or);
                            break;
                        case OpCode.Xor:
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Xor);
                            break;
                    }
                }

                // Every binary result goes to EmitNarrowingTruncation before any kind conversion
                // and the store.
                EmitNarrowingTruncation(instruction, operandDomain, context, method.CilMethodBody.Instructions);

                // An arithmetic result whose numeric kind differs from its destination's is converted to it.
                if (instruction.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide && operandDomain is TypeAnalysisContext resultKind && instruction.Operands[0] is LocalVariable { Type: not null } binaryResult && DisagreesOnNumericKind(binaryResult.Type!, resultKind))
                {
                    // Only Add, Subtract, Multiply and Divide into a typed local reach here. The
                    // conversion goes from the operand domain's kind to the local's declared type.
                    EmitNumericKindConversion(resultKind, binaryResult.Type!, method.CilMethodBody.Instructions);
                }

                StoreToOperand(instruction.Operands[0], context, method, locals);

                // Runs after the store, with the locals map, once the destination has been
                // written.
                NoteErasedNativeCallArgument(instruction, context, locals);
                break;
            case OpCode.Not:
            case OpCode.Negate:
                LoadOperand(instruction.Operands[1], context, method, locals);
                switch (instruction.OpCode)
                {
                    case OpCode.Not:
                        // If either the destination or the source is boolean, logical negation is
                        // used: ldc.i4.0 with ceq turns 1 into 0 and 0 into 1, whereas not would
                        // turn 1 into -2.
                        if (IsBooleanOperand(instruction.Operands[0]) || IsBooleanOperand(instruction.Operands[1]))
                        {
                            // Logical negation of a boolean: CIL `not` flips every bit.
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Ldc_I4_0);
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Ceq);
                        }
                        else
                        {
                            method.CilMethodBody.Instructions.Add(CilOpCodes.Not);
                        }
                        break;
                    case OpCode.Negate:
                        // Negated at its destination's width (neg rax of a 32-bit value into a long).
                        if (GetOperandType(instruction.Operands[1]) is { } negated && GetStoreDestinationType(instruction.Operands[0], context) is { } negation)
                            EmitIntegerWidthConversion(negated, negation, method.CilMethodBody.Instructions);
                        // When either type is unknown, no width conversion is emitted and neg
                        // applies at the loaded width.
                        method.CilMethodBody.Instructions.Add(CilOpCodes.Neg);
                        break;
                }
                StoreToOperand(instruction.Operands[0], context, method, locals);
                break;
            default:
                // Any opcode without a case here throws instead of being skipped.
                throw Unsupported($"Unknown instruction: {instruction}");
        }

        // ToList copies the whole body and GetRange takes the tail appended since startCount. A
        // case that broke without emitting yields an empty list.
        return method.CilMethodBody.Instructions.ToList().GetRange(startCount, method.CilMethodBody.Instructions.Count - startCount);
    }
}
