/*
 * Decides whether a native call that writes a value-type result through a leading hidden buffer
 * argument can be given its managed operand shape, and routes IL generation for a method through
 * layered emission wrappers. The private HasProvenLeadingReturnBufferArgument gate first limits
 * itself to 64-bit PE x86 binaries. It then checks the operand layout with
 * HasProvenLeadingReturnBufferLayout and classifies argument storage with
 * ClassifyLeadingReturnBufferStorage, which is built on HasCompatibleReturnBufferCallStorage.
 * Declined storage throws, and a tolerated mismatch only warns. Most bookkeeping fields are
 * thread-static, so each thread keeps its own copy, while the count of methods with fabricated
 * values is one shared static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AssetRipper.CIL;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using OpCodes = AsmResolver.PE.DotNet.Cil.CilOpCodes;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Read once when the type is initialized; only the exact value "1" turns it on, and unset or
    /// any other text leaves it false.
    /// </summary>
    internal static readonly bool PlaceholderMemoryLoads =
        Environment.GetEnvironmentVariable("CPP2IL_PLACEHOLDER_MEMORY_LOADS") == "1";

    /// <summary>
    /// Plain static, so every thread sees and shares the same count through
    /// MethodsWithFabricatedValues.
    /// </summary>
    private static int _methodsWithFabricatedValues;
    /// <summary>
    /// Per-thread counter reached through FabricatedValuesInMethod; RetractFabricatedValue lowers
    /// it but never below zero.
    /// </summary>
    [ThreadStatic]
    private static int _fabricatedValuesInMethod;
    /// <summary>
    /// This and the following collections are thread-static and nullable, so each thread starts
    /// with null and code reading them must handle that.
    /// </summary>
    [ThreadStatic]
    private static List<(CilInstruction Push, TypeAnalysisContext DeclaringType)>? _fabricatedSlotReads;
    [ThreadStatic]
    private static HashSet<CilLocalVariable>? _erasedCallArguments;
    [ThreadStatic]
    private static HashSet<CilInstruction>? _outArgumentAddressLoads;
    [ThreadStatic]
    private static Dictionary<CilInstruction, IMethodDescriptor>? _nonvirtualReferenceCalls;
    [ThreadStatic]
    private static List<CilInstruction>? _retractableZeros;
    [ThreadStatic]
    internal static bool Probing;
    /// <summary>
    /// Integer ISIL opcodes, including the three shift forms, gathered into one set for membership
    /// tests.
    /// </summary>
    private static readonly HashSet<OpCode> ScalarProducingArithmetic = [OpCode.IAdd, OpCode.ISub, OpCode.IMul, OpCode.IAnd, OpCode.IOr, OpCode.IXor, OpCode.IShl, OpCode.UShr, OpCode.IShr];

    private const int MaxTypeHierarchyDepth = 24;

    /// <summary>
    /// Returns false for anything but a plain Call in a 64-bit PE x86 binary that has no recovered
    /// or trailing buffer, at least three operands, operand 2 an address-of, and either a call
    /// already tagged with this target or a registered direct call. It returns true when storage is
    /// compatible or only mismatched, and throws when storage is declined.
    /// </summary>
    private static bool HasProvenLeadingReturnBufferArgument(Instruction call, MethodAnalysisContext target, MethodAnalysisContext context)
    {
        if (context.AppContext.Binary is not PE || context.AppContext.Binary.is32Bit ||
            context.AppContext.InstructionSet is not X86InstructionSet || call.OpCode != OpCode.Call ||
            call.ReturnBufferRecovered || call.NativeTrailingReturnBuffer || call.Operands.Count < 3 ||
            call.Operands[2] is not AddressOfOperand ||
            (!ReferenceEquals(call.NativeLeadingReturnBufferTarget, target) &&
             !WriteBarrierRecovery.TryGetDirectCallTarget(context, call, out _)))
            return false;

        // The lookup is repeated to obtain the registered native address; when nothing is
        // registered, 0 is passed, and the layout check then relies on the call's leading-buffer
        // tag.
        var registeredDirectCall = WriteBarrierRecovery.TryGetDirectCallTarget(context, call, out var directCallTarget);
        // The target counts as returning through a buffer when its result is an oversized
        // structure or it uses a generic return buffer.
        if (!HasProvenLeadingReturnBufferLayout(
                call,
                target,
                registeredDirectCall ? directCallTarget : 0,
                X64CallingConventionResolver.IsReturningAnOversizedStructure(target) || X64CallingConventionResolver.UsesGenericReturnBuffer(target),
                ExactGenericMethodRegistration.Matches(target, directCallTarget))) return false;

        // Exact registration holds only for a target with no native pointer whose generic
        // registration matches and which the call is not already tagged for; the original base
        // receiver is allowed only for a registered direct call with an unaltered original
        // signature.
        var storage = ClassifyLeadingReturnBufferStorage(
            call,
            target,
            target.UnderlyingPointer == 0 && ExactGenericMethodRegistration.Matches(target, directCallTarget) && !ReferenceEquals(call.NativeLeadingReturnBufferTarget, target),
            registeredDirectCall && HasOriginalDirectReturnBufferSignature(target, directCallTarget),
            operand =>
            {
                context.AddWarning($"Exact registered return-buffer argument indexing refused: unproven reference argument {operand}");
                LayoutProbe.RecordFailure("exact-spec-reference-argument-refused", operand, context);
            },
            out var mismatch);
        // Callers must expect an exception here, not a false result, once the layout has been
        // proven.
        if (storage == LeadingReturnBufferStorage.Declined)
            throw new LeadingReturnBufferDeclinedException("Proven leading return-buffer call has incompatible managed operands: " + target.FullName);
        // A mismatch still yields true; the offending operand stays in its slot, and a warning
        // plus a probe failure record it.
        if (storage == LeadingReturnBufferStorage.Mismatched)
        {
            context.AddWarning($"Proven leading return-buffer call keeps mismatched operand {mismatch} in place: {target.FullName}");
            LayoutProbe.RecordFailure("leading-return-buffer-operand-mismatch", call.Operands[mismatch], context);
        }
        return true;
    }

    /// <summary>
    /// Operand slots are 0 target, 1 return snapshot, 2 return buffer, 3 receiver for instance
    /// methods, then parameters. Reference arguments are required when the call is flagged
    /// reference-only or exactRegistration is set. The out value is the first failing slot, or -1.
    /// </summary>
    internal static LeadingReturnBufferStorage ClassifyLeadingReturnBufferStorage(
        Instruction call,
        MethodAnalysisContext target,
        bool exactRegistration,
        bool allowOriginalBaseReceiver,
        Action<object> rejectedReference,
        out int mismatch)
    {
        // -1 stays when the storage check fails without reporting an index, such as too few
        // operands or no declaring type.
        var failed = -1;
        object? rejected = null;
        if (HasCompatibleReturnBufferCallStorage(
                call,
                target,
                call.NativeLeadingReturnBufferReferenceArgumentsOnly || exactRegistration,
                operand =>
                {
                    rejected = operand;
                    rejectedReference?.Invoke(operand);
                },
                allowOriginalBaseReceiver,
                index => failed = index))
        {
            mismatch = failed;
            return LeadingReturnBufferStorage.Compatible;
        }
        mismatch = failed;
        // A failure with no reported slot cannot be kept in place.
        if (failed < 0) return LeadingReturnBufferStorage.Declined;
        // For reference-only calls only a receiver failure survives: a static target fails at slot
        // 3 or later and is always declined, while an instance target failing at slot 3 (the
        // receiver) continues but at 4 or later is declined.
        if (call.NativeLeadingReturnBufferReferenceArgumentsOnly && failed > (target.IsStatic ? 2 : 3))
            return LeadingReturnBufferStorage.Declined;
        // Only managed reference storage may keep its CFG-derived slot.
        if (rejected is not null && (!IsManagedReferenceStorage(rejected) ||
                target.Parameters[failed - 3 - (target.IsStatic ? 0 : 1)].ParameterType is GenericParameterTypeAnalysisContext))
            return LeadingReturnBufferStorage.Declined;
        // An instance receiver slot holding an integral constant is declined; for example, a
        // receiver written as 0 at slot 3 cannot stand for an object.
        if (!target.IsStatic && failed == 3 && TryGetIntegralConstant(call.Operands[failed], out _))
            return LeadingReturnBufferStorage.Declined;
        // Every remaining case keeps the operand where it is and lets the caller warn.
        return LeadingReturnBufferStorage.Mismatched;
    }

    /// <summary>
    /// Only locals, field references and static fields are considered; any other operand, or one
    /// whose type cannot be resolved, gives false. The type must also be a non-value type that is
    /// not a pointer, by-ref or generic parameter.
    /// </summary>
    private static bool IsManagedReferenceStorage(object operand)
    {
        var type = operand is LocalVariable or FieldReference or FieldAnalysisContext { IsStatic: true }
            ? GetOperandType(operand)
            : null;
        return type is not null && !type.IsValueType && type is not (PointerTypeAnalysisContext or ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext);
    }

    /// <summary>
    /// Combines the layout and storage checks into a single bool without classifying or throwing.
    /// Reference arguments are required for reference-only calls or for an exact generic
    /// registration of a pointerless target the call is not already tagged for.
    /// </summary>
    internal static bool HasProvenLeadingReturnBufferArgument(
        Instruction call,
        MethodAnalysisContext target,
        ulong nativeTarget,
        bool nativeReturnsThroughBuffer,
        bool exactGenericRegistration = false,
        Action<object>? rejectedReference = null)
    {
        return HasProvenLeadingReturnBufferLayout(call, target, nativeTarget, nativeReturnsThroughBuffer, exactGenericRegistration) &&
               HasCompatibleReturnBufferCallStorage(
                   call,
                   target,
                   call.NativeLeadingReturnBufferReferenceArgumentsOnly ||
                   (target.UnderlyingPointer == 0 && exactGenericRegistration && !ReferenceEquals(call.NativeLeadingReturnBufferTarget, target)),
                   rejectedReference,
                   HasOriginalDirectReturnBufferSignature(target, nativeTarget));
    }

    /// <summary>
    /// Operand 0 must be the target itself and the count must be 3, plus 1 for a receiver, plus the
    /// parameters, so an instance method with two parameters needs 6 operands. Operand 1 must be a
    /// typed local matching the return type, and operand 2 the address of a local. A stack-backed
    /// snapshot or a buffer local without a stack offset needs an extra proof, such as the
    /// leading-buffer tag, the original signature or a coalesced layout.
    /// </summary>
    internal static bool HasProvenLeadingReturnBufferLayout(
        Instruction call,
        MethodAnalysisContext target,
        ulong nativeTarget,
        bool nativeReturnsThroughBuffer,
        bool exactGenericRegistration = false)
    {
        return call.OpCode == OpCode.Call &&
               call.Operands.Count > 0 &&
               ReferenceEquals(call.Operands[0], target) &&
               !call.ReturnBufferRecovered &&
               !call.NativeTrailingReturnBuffer &&
               nativeReturnsThroughBuffer &&
               (ReferenceEquals(call.NativeLeadingReturnBufferTarget, target) ||
                (nativeTarget != 0 && (target.UnderlyingPointer == nativeTarget ||
                                       (target.UnderlyingPointer == 0 && exactGenericRegistration)))) &&
               target.ReturnType.IsValueType &&
               !target.ReturnType.HasAnyGenericParameters() &&
               call.Operands.Count == 3 + (target.IsStatic ? 0 : 1) + target.Parameters.Count &&
               call.Operands[1] is LocalVariable returnSnapshot &&
               returnSnapshot.Type is { } returnSnapshotType &&
               (!ValueTypeStackBufferRecovery.TryGetStackOffset(returnSnapshot, out _) ||
                ReferenceEquals(call.NativeLeadingReturnBufferTarget, target) ||
                HasOriginalDirectReturnBufferSignature(target, nativeTarget) ||
                (NativeReferenceSliceRecovery.ReferenceField(target.DefaultReturnType) != null &&
                 CoalescedReturnBufferLayout.Matches(call, target, nativeTarget, nativeReturnsThroughBuffer))) &&
               ValueTypeStackBufferRecovery.SameSnapshotType(returnSnapshotType, target.ReturnType) &&
               call.Operands[2] is AddressOfOperand returnBuffer &&
               returnBuffer.Value is LocalVariable returnTarget &&
               (ValueTypeStackBufferRecovery.TryGetStackOffset(returnTarget, out _) ||
                CoalescedReturnBufferLayout.Matches(call, target, nativeTarget, nativeReturnsThroughBuffer)) &&
               (!call.NativeLeadingReturnBufferReferenceArgumentsOnly ||
                target.Parameters.All(static parameter => IsPlainReferenceType(parameter.ParameterType)));
    }

    /// <summary>
    /// Holds only when nothing about the target has been altered: metadata pointer, underlying
    /// pointer and native target all match, and the method is instance, non-abstract, non-generic
    /// and not P/Invoke. The declaring type and value-type return type must be plain definitions,
    /// and every parameter must be unaltered with a count equal to the metadata count. A native
    /// target of 0 always gives false.
    /// </summary>
    private static bool HasOriginalDirectReturnBufferSignature(MethodAnalysisContext target, ulong nativeTarget)
    {
        if (nativeTarget == 0 ||
            target.Definition is not { } definition ||
            definition.MethodPointer != nativeTarget ||
            target.UnderlyingPointer != nativeTarget ||
            target.OverrideAttributes != null ||
            target.OverrideImplAttributes != null ||
            target.OverrideReturnType != null ||
            target.IsStatic ||
            target.IsAbstract ||
            target.GenericParameters.Count != 0 ||
            (target.DefaultAttributes & MethodAttributes.PinvokeImpl) != 0 ||
            target is ConcreteGenericMethodAnalysisContext ||
            target.DeclaringType is not { Definition: not null } declaringType ||
            declaringType is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext ||
            declaringType.HasAnyGenericParameters() ||
            declaringType.OverrideAttributes is not null ||
            declaringType.OverrideBaseType != null ||
            target.DefaultReturnType is not { Definition: not null } returnType ||
            !returnType.IsValueType ||
            returnType.OverrideAttributes is not null ||
            returnType.OverrideBaseType != null ||
            returnType.HasAnyGenericParameters() ||
            target.Parameters.Count != definition.parameterCount)
            return false;
        return target.Parameters.All(static parameter =>
            parameter.Definition is not null &&
            parameter.OverrideAttributes is null &&
            parameter.OverrideParameterType == null);
    }

    /// <summary>
    /// Only a local or field-reference receiver resolving to a defined reference type qualifies;
    /// other operand kinds leave the type null and give false. The walk starts at the declaring
    /// type itself, so a receiver of exactly that type also passes.
    /// </summary>
    private static bool IsOriginalBaseReceiver(object receiver, TypeAnalysisContext declaring)
    {
        TypeAnalysisContext? receiverType = null;
        if (receiver is LocalVariable or FieldReference)
        {
            receiverType = GetOperandType(receiver);
            if (receiverType is not { Definition: not null, IsValueType: not true })
                return false;
        }
        if (receiverType is null or WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext or GenericInstanceTypeAnalysisContext ||
            receiverType.IsInterface ||
            receiverType.HasAnyGenericParameters() ||
            receiverType.OverrideAttributes is not null ||
            receiverType.OverrideBaseType != null)
            return false;
        // Only GENUINE inheritance qualifies: the receiver must be a base of the method's
        // declaring type through shared, unparameterized original-definition links before
        // it is an exact original-assembly call shape.
        for (var current = declaring; current != null; current = current.BaseType)
        {
            if (current.Definition is null ||
                current.OverrideAttributes is not null ||
                current.OverrideBaseType != null ||
                current.HasAnyGenericParameters())
                return false;
            // Identity comparison, so a structurally equal but distinct context does not count as
            // the same base.
            if (ReferenceEquals(current, receiverType))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks operands from slot 3 onward. A typed failure reports its slot through mismatched and
    /// returns false, while structural failures return false without a slot, which the classifier
    /// treats as declined.
    /// </summary>
    internal static bool HasCompatibleReturnBufferCallStorage(
        Instruction call,
        MethodAnalysisContext target,
        bool requireReferenceArguments = false,
        Action<object>? rejectedReference = null,
        bool allowOriginalBaseReceiver = false,
        Action<int>? mismatched = null)
    {
        bool Mismatch(int index)
        {
            mismatched?.Invoke(index);
            return false;
        }

        // Unwraps an address-of operand and a by-ref type, so both &local and a ref-typed local
        // compare by their element type.
        static bool SameStorage(object operand, TypeAnalysisContext expected)
        {
            var type = operand is AddressOfOperand address
                ? GetOperandType(address.Value)
                : GetOperandType(operand);
            if (type is ByRefTypeAnalysisContext byRef)
                type = byRef.ElementType;
            return type != null && ValueTypeStackBufferRecovery.SameSnapshotType(type, expected);
        }
        // Slots 0 to 2 are fixed: target, return snapshot and return buffer.
        var operandIndex = 3;
        if (!target.IsStatic)
        {
            if (target.DeclaringType is not { } declaring || call.Operands.Count <= operandIndex)
                return false;
            var receiver = call.Operands[operandIndex++];
            // A value-type receiver must be storage of the declaring type. A reference-type
            // receiver given as an address-of is accepted unchecked; otherwise it must be
            // instance-compatible, an original base, or an object passed to an exactly tagged
            // interface member.
            if (declaring.IsValueType)
            {
                if (!SameStorage(receiver, declaring))
                    return Mismatch(operandIndex - 1);
            }
            else if (receiver is not AddressOfOperand &&
                     !(CanBeInstanceReceiver(receiver, declaring) ||
                       (allowOriginalBaseReceiver && IsOriginalBaseReceiver(receiver, declaring)) ||
                       // Exact direct calls through instance members of an interface
                       // type may pass an object that is not an assignment-compatible source.
                       (ReferenceEquals(call.NativeLeadingReturnBufferTarget, target) &&
                        declaring.IsInterface && GetOperandType(receiver) is { IsValueType: false } receiverType &&
                        receiverType is not ByRefTypeAnalysisContext and not PointerTypeAnalysisContext and not GenericParameterTypeAnalysisContext)))
                return Mismatch(operandIndex - 1);
        }

        // Running out of operands before the parameters end fails without a reported slot.
        foreach (var parameter in target.Parameters)
        {
            if (operandIndex >= call.Operands.Count)
                return false;
            var operand = call.Operands[operandIndex++];
            // A by-ref parameter needs an address-of or by-ref operand whose element type matches.
            if (parameter.ParameterType is ByRefTypeAnalysisContext byRefParameter)
            {
                if (operand is not AddressOfOperand &&
                    GetOperandType(operand) is not ByRefTypeAnalysisContext)
                    return Mismatch(operandIndex - 1);
                if (SameStorage(operand, byRefParameter.ElementType))
                    continue;
                return Mismatch(operandIndex - 1);
            }
            // Only non-enum, non-primitive structs are checked here; enums and primitives pass at
            // any storage.
            if (parameter.ParameterType.IsValueType &&
                !parameter.ParameterType.IsEnumType &&
                !IsPrimitiveType(parameter.ParameterType) &&
                !SameStorage(operand, parameter.ParameterType))
                return Mismatch(operandIndex - 1);
            // Reference parameters are checked only when required, and pointers are exempt. The
            // operand is reported before the slot so the classifier can test its storage kind.
            if (requireReferenceArguments && !parameter.ParameterType.IsValueType &&
                parameter.ParameterType is not PointerTypeAnalysisContext &&
                !CompatibleReference(operand, parameter.ParameterType))
            {
                rejectedReference?.Invoke(operand);
                return Mismatch(operandIndex - 1);
            }
        }

        // A null constant always fits, and a generic-parameter type never does. Otherwise the
        // operand must be managed reference storage, accepted for System.Object or when
        // instance-compatible with the expected type.
        bool CompatibleReference(object operand, TypeAnalysisContext expected)
        {
            if (expected is GenericParameterTypeAnalysisContext) return false;
            if (IsNullConstant(operand)) return true;
            return IsManagedReferenceStorage(operand) && (SameType(expected, expected.AppContext.SystemTypes.SystemObjectType) || CanBeInstanceReceiver(operand, expected));
        }
        // Operands after the last parameter are not inspected here; the layout check enforces the
        // exact count.
        return true;
    }

    /// <summary>
    /// An accessible sibling's property over a private field of the candidate's own declaring type.
    /// </summary>
    private static bool TryGetAccessibleFieldReturnAccessor(
        Instruction call,
        MethodAnalysisContext target,
        MethodAnalysisContext context,
        out MethodAnalysisContext? accessor,
        out LocalVariable? owner)
    {
        // Needs a parameterless instance target, exactly four operands with slot 3 an instance
        // field read directly off a local, a field not visible from the caller, a caller declaring
        // type, and a known inline return size.
        accessor = null;
        owner = null;
        if (target.IsStatic || target.Parameters.Count != 0 || call.Operands.Count != 4 ||
            call.Operands[3] is not FieldReference { Parent: null, Local: { } receiver } field ||
            field.Field.IsStatic || IsFieldVisibleFrom(field.Field, context) ||
            context.DeclaringType is not { } caller ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(target.ReturnType, 8, 0, false, out var returnSize, out _))
            return false;

        MethodAnalysisContext? candidate = null;
        // A usable getter is a non-static, non-virtual, parameterless, non-generic getter with a
        // native pointer, the same return type, and a receiver that can call it.
        foreach (var property in field.Field.DeclaringType.Properties)
        {
            if (property.Getter is not { } getter || getter.IsStatic || getter.IsVirtual ||
                getter.Parameters.Count != 0 || getter.UnderlyingPointer == 0 ||
                getter.GenericParameters.Count != 0 || getter.DeclaringType is not { } getterType ||
                getterType.HasAnyGenericParameters() || !SameType(getter.ReturnType, target.ReturnType) ||
                !CanBeInstanceReceiver(receiver, getter.DeclaringType))
                continue;

            // Family access needs the caller to derive from the getter's type and the receiver to
            // be assignable to the caller; assembly access needs the same assembly; every other
            // visibility is refused.
            var accessible = getter.Visibility switch
            {
                MethodAttributes.Public => true,
                MethodAttributes.Family or MethodAttributes.FamORAssem =>
                    caller.IsAssignableTo(getter.DeclaringType) &&
                    GetOperandType(receiver) is { } receiverType &&
                    receiverType.IsAssignableTo(caller),
                MethodAttributes.Assembly => getter.DeclaringType.DeclaringAssembly == caller.DeclaringAssembly,
                _ => false
            };
            if (!accessible)
                continue;
            // Only getters whose result also goes through a return buffer can match the target's
            // native shape.
            if (!X64CallingConventionResolver.IsReturningAnOversizedStructure(getter) &&
                !X64CallingConventionResolver.UsesGenericReturnBuffer(getter))
                continue;
            // The getter's native code is decoded into a list, copying each instruction because
            // Add takes it by reference.
            var instructions = new InstructionList();
            foreach (var instruction in X86Utils.Iterate(getter))
            {
                var copy = instruction;
                instructions.Add(ref copy);
            }
            if (instructions.Count == 0)
                continue;
            // When the last instruction is a direct call to a no-return int3 stub that throws
            // NullReferenceException, its address is passed as the accepted null-check fault;
            // otherwise none is.
            ulong? nullFaultTarget = instructions[instructions.Count - 1] is { Mnemonic: Mnemonic.Call, Op0Kind: OpKind.NearBranch64 } fault &&
                NativeCallUtils.IsNoReturnCallInt3Stub(context.AppContext, fault.NearBranchTarget) &&
                NativeThrowHelpers.GetThrownExceptionType(context.AppContext, fault.NearBranchTarget)?.FullName == "System.NullReferenceException"
                    ? fault.NearBranchTarget
                    : null;
            // The decoded body must read the field's offset for the target and the computed return
            // size.
            if (!NativeFieldReturnAccessor.TryMatch(
                    instructions,
                    field.Offset,
                    target.UnderlyingPointer,
                    returnSize,
                    nullFaultTarget,
                    out _))
                continue;

            // A second matching getter makes the choice ambiguous, so the search fails instead of
            // picking one.
            if (candidate != null)
                return false;
            candidate = getter;
        }

        if (candidate is null)
            return false;
        accessor = candidate;
        owner = receiver;
        return true;
    }

    public static int MethodsWithFabricatedValues
    {
        get { return _methodsWithFabricatedValues; }
    }

    internal static int FabricatedValuesInMethod
    {
        get { return _fabricatedValuesInMethod; }
        set { _fabricatedValuesInMethod = value; }
    }

    /// <summary>
    /// The counter stops at zero, but the census is told to retract in every case, even when the
    /// counter was already zero.
    /// </summary>
    internal static void RetractFabricatedValue(CilInstruction? at = null)
    {
        if (_fabricatedValuesInMethod > 0)
            _fabricatedValuesInMethod--;
        FabricationCensus.Retract(at);
    }

    /// <summary>
    /// While NativeAliasReplay is emitting for this method, the core generator runs directly with
    /// no wrappers; otherwise ScalarMinMaxEmission receives the scalar-member step as a callback.
    /// </summary>
    public static void GenerateIl(MethodAnalysisContext context, MethodDefinition definition)
    {
        if (NativeAliasReplay.IsEmitting(context))
        {
            GenerateIlCore(context, definition);
            return;
        }
        ScalarMinMaxEmission.Generate(context, definition, () => GenerateScalarMembers(context, definition), true);
    }

    /// <summary>
    /// When finite scalar field emission does not apply, the core generator runs unwrapped.
    /// </summary>
    private static void GenerateScalarMembers(MethodAnalysisContext context, MethodDefinition definition)
    {
        if (!FiniteScalarFieldEmission.Applies(context))
        {
            GenerateIlCore(context, definition);
            return;
        }
        GenerateCertifiedScalarFields(context, definition);
    }

    /// <summary>
    /// FiniteScalarFieldEmission gets the core generator as its callback, together with a true
    /// flag.
    /// </summary>
    private static void GenerateCertifiedScalarFields(MethodAnalysisContext context, MethodDefinition definition)
    {
        FiniteScalarFieldEmission.Generate(context, definition, () => GenerateIlCore(context, definition), true);
    }
}
