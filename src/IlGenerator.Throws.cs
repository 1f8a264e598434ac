/*
 * Helpers for the CIL emitter that tidy struct defaults, load native-int constants, decide call
 * dispatch and emit throws for native no-return helpers. WriteStructDefaultsInPlace is a peephole
 * pass that rewrites a default-through-temporary sequence into an initobj on the real target.
 * LoadFabricatedNativeIntZero remembers each zero it emits in _retractableZeros.
 * RetractFoldedZeros then retracts the zeros no longer in the body and clears the list, so it only
 * sees removals made before it runs. The throw helpers try three things in turn: a statically
 * known exception type, then the exception handed to the helper, then a NullReferenceException or
 * a generic Exception carrying a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AsmResolver.Collections;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using static Cpp2IL.Core.Analysis.ExceptionHandlerEmission;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    // Folds `ldloca x; initobj T; ldloc x; <store>` into an initobj on the store's own target,
    // dropping the temporary x.
    internal static void WriteStructDefaultsInPlace(CilMethodBody body, bool duringEmission = false,
        ISet<FieldDefinition>? deferredFields = null)
    {
        var instructions = body.Instructions;

        // How often each local is used, so only a temporary used by the pattern alone is folded.
        var reads = new Dictionary<CilLocalVariable, int>();

        // Instructions a branch or an exception handler points at must not be removed.
        var labelled = new HashSet<CilInstruction>(ByReference.Instance);

        // FilterStart can be null, and a label may not point at an instruction; the pattern match
        // below skips both cases.
        foreach (var handler in body.ExceptionHandlers)
        {
            foreach (var label in new ICilLabel?[]
                     {
                         handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd,
                         handler.FilterStart
                     })
                if (label is CilInstructionLabel { Instruction: { } target })
                    labelled.Add(target);
        }

        foreach (var instruction in instructions)
        {
            // Every instruction whose operand is the local is counted, whether it loads, stores or
            // takes the address. The folded pattern itself uses the local twice, so a count of
            // exactly 2 means it has no other use.
            if (instruction.Operand is CilLocalVariable local)
            {
                reads[local] = reads.GetValueOrDefault(local) + 1;
            }

            // Branch targets count too, including each target in a switch's label list.
            foreach (var label in Labels(instruction))
                if (label is CilInstructionLabel { Instruction: { } target })
                    labelled.Add(target);
        }

        // Walking backwards keeps removals from shifting instructions still to be visited.
        for (int i = instructions.Count - 4; i >= 0; i--)
        {
            // The loop starts at Count - 4 so that i + 3, the store, is always in range. With
            // fewer than four instructions it does not run.
            if (instructions[i].OpCode.Code is not CilCode.Ldloca_S and not CilCode.Ldloca)
                continue;

            // Instruction i may carry a label because it is kept and rewritten in place. The three
            // after it must not be labelled, because initobj and ldloc are removed and the store
            // changes meaning.
            if (instructions[i + 1].OpCode.Code is not CilCode.Initobj
                || !instructions[i + 2].IsLdloc()
                || instructions[i + 2].Operand != instructions[i].Operand
                || instructions[i].Operand is not CilLocalVariable defaultedLocal
                || reads.GetValueOrDefault(defaultedLocal) != 2
                || labelled.Contains(instructions[i + 1])
                || labelled.Contains(instructions[i + 2])
                || labelled.Contains(instructions[i + 3]))
                continue;
            var fieldType = instructions[i + 1].Operand as ITypeDefOrRef;
            var store = instructions[i + 3];

            // With a set given, only stores into those fields are folded.
            if (deferredFields is not null
                && (store.Operand is not FieldDefinition deferred || !deferredFields.Contains(deferred)))
                continue;

            // During emission, a store into a field that AutoPropertyAccess may rewrite is left
            // untouched here and handed to DeferDefaultStore instead.
            if (duringEmission
                && store.Operand is FieldDefinition defaultedField
                && Utils.AsmResolver.AutoPropertyAccess.MayRewriteStore(defaultedField))
            {
                Utils.AsmResolver.AutoPropertyAccess.DeferDefaultStore(body, defaultedField);
                continue;
            }

            // The store decides which address the initobj writes to. stfld becomes ldflda on the
            // same field, which uses the object reference already on the stack below. stsfld
            // becomes ldsflda, and a local store becomes ldloca of the target local. Any other
            // store, or a write that fails its retraction-safety check, leaves the pattern
            // unchanged.
            if (!(store.OpCode.Code switch
                {
                    CilCode.Stfld when store.Operand is IFieldDescriptor field && RetractionSafeFieldWrite(field, fieldType) =>
                        (Opcode: CilOpCodes.Ldflda, Operand: (object)field),
                    CilCode.Stsfld when store.Operand is IFieldDescriptor field && RetractionSafeFieldWrite(field, fieldType) =>
                        (Opcode: CilOpCodes.Ldsflda, Operand: (object)field),
                    CilCode.Stloc or CilCode.Stloc_S or CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3
                        when store.GetLocalVariable(body.LocalVariables) is
                             { } target && RetractionSafeLocalWrite(target.VariableType, fieldType) =>
                        (Opcode: CilOpCodes.Ldloca, Operand: (object)target),
                    _ => default((CilOpCode Opcode, object Operand)?)
                } is { } redirect))
                continue;

            // For example, `ldloca x; initobj T; ldloc x; stloc y` ends as `ldloca y; initobj T`,
            // with the last instruction object reused. Mutating objects rather than replacing them
            // keeps any label on instruction i valid.
            instructions[i].OpCode = redirect.Opcode;
            instructions[i].Operand = redirect.Operand;
            store.OpCode = CilOpCodes.Initobj;
            store.Operand = fieldType;

            // The higher index is removed first so that i + 1 still names the initobj.
            instructions.RemoveAt(i + 2);
            instructions.RemoveAt(i + 1);

            // Both uses of the temporary are gone, so the temporary local is dropped.
            body.LocalVariables.Remove(defaultedLocal);
        }

        static IEnumerable<ICilLabel> Labels(CilInstruction instruction) => instruction.Operand switch
        {
            ICilLabel label => [label],
            IEnumerable<ICilLabel> labels => labels,
            _ => []
        };
    }

    /// <summary>
    /// Returns true when the offset names one of the listed Il2CppClass members or points into the
    /// vtable, for the given metadata version and bitness.
    /// </summary>
    internal static bool IsInventedRuntimeClassNull(uint offset, float metadataVersion, bool is32Bit)
    {
        var name = Il2CppClassUsefulOffsets.GetOffsetName(offset, metadataVersion, is32Bit);
        return name is "static_fields" or "rgctx_data" or "elementType" or "fields"
               || Il2CppClassUsefulOffsets.IsPointerIntoVtable(offset, metadataVersion, is32Bit);
    }

    /// <summary>
    /// The zero's first instruction (ldc.i4.0, at the old Count) is remembered so that
    /// RetractFoldedZeros can later tell whether a pass removed it. The arm, when given, replaces
    /// the cause only as the NativeZeroCensus label.
    /// </summary>
    internal static void LoadFabricatedNativeIntZero(CilInstructionCollection instructions, MethodDefinition method,
        string cause, string? arm = null)
    {
        var index = instructions.Count;
        LoadNativeIntZero(instructions, arm ?? cause);
        _fabricatedValuesInMethod++;
        (_retractableZeros ??= new List<CilInstruction>()).Add(instructions[index]);
        FabricationCensus.Note(method, index, cause, null, true, "native-int-zero", null);
    }

    /// <summary>
    /// Instructions are compared by reference identity, not by value, so only the exact ldc.i4.0
    /// objects that were emitted are found. Each remembered zero missing from the body goes to
    /// RetractFabricatedValue. The list is then cleared for the next method.
    /// </summary>
    internal static void RetractFoldedZeros(CilMethodBody body)
    {
        if (_retractableZeros is not { Count: > 0 })
            return;

        var emitted = new HashSet<CilInstruction>(ByReference.Instance);
        foreach (var instruction in body.Instructions)
            emitted.Add(instruction);

        foreach (var zero in _retractableZeros)
            if (!emitted.Contains(zero))
                RetractFabricatedValue(zero);

        _retractableZeros.Clear();
    }

    /// <summary>
    /// Only native int or native uint stack widths and values within int32 range are handled;
    /// otherwise the method returns false and emits nothing. For example, -1 as native uint emits
    /// `ldc.i4 -1; conv.i`, which sign-extends, and 5 as native uint emits `ldc.i4 5; conv.u`. Zero
    /// goes through LoadNativeIntZero so it is noted by the census.
    /// </summary>
    internal static bool TryLoadNativeIntConstant(long value, TypeAnalysisContext expectedType,
        CilInstructionCollection instructions)
    {
        var type = StackWidthType(expectedType).Type;
        if (type is not (Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U)
            || value < int.MinValue || value > int.MaxValue)
            return false;

        if (value == 0)
        {
            LoadNativeIntZero(instructions, "native-int-argument");
            return true;
        }

        instructions.Add(CilOpCodes.Ldc_I4, (int)value);
        instructions.Add(type == Il2CppTypeEnum.IL2CPP_TYPE_I || value < 0 ? CilOpCodes.Conv_I : CilOpCodes.Conv_U);
        return true;
    }

    internal static void LoadNativeIntZero(CilInstructionCollection instructions, string arm)
    {
        // Both census calls run after ldc.i4.0 is added and before conv.i, so the zero is the
        // newest instruction when they see it.
        instructions.Add(CilOpCodes.Ldc_I4_0);
        NullOriginCensus.Note(instructions, "native-int-zero");
        NativeZeroCensus.Note(instructions, arm);
        instructions.Add(CilOpCodes.Conv_I);
    }

    internal static bool UsesVirtualCall(MethodAnalysisContext target, Instruction call, MethodAnalysisContext caller,
        bool receiverIsThis, bool recoveredVirtualDispatch = false, object? receiverOperand = null)
    {
        // Native generic virtual dispatch, or a call flagged or marked "$recovered-dispatch" as
        // recovered virtual dispatch, is always virtual. Otherwise all four tests below must
        // agree.
        if (call.NativeGenericVirtualDispatch
            || NativeCallReferenceForm.IsRecoveredVirtualCall(target,
                recoveredVirtualDispatch || call.Operands.Contains("$recovered-dispatch")))
            return true;

        return !NativeCallReferenceForm.IsDirectAncestorCall(target, call, caller, receiverIsThis)
               && !NativeCallReferenceForm.IsNonVirtualLiteralCall(target, receiverOperand)
               && DispatchesVirtually(target, receiverIsThis)
               && !IsBaseCall(target, call, caller);
    }

    internal static bool DispatchesVirtually(MethodAnalysisContext target, bool receiverIsThis)
    {
        // Statics, constructors and value-type members never dispatch virtually. Interface members
        // always do, as do calls on a receiver other than `this`. On `this`, only a virtual,
        // non-final method dispatches virtually.
        if (target.IsStatic || target.Name == ".ctor" || target.DeclaringType is { IsValueType: true })
            return false;

        if (target.DeclaringType?.Attributes.HasFlag(TypeAttributes.Interface) == true)
            return true;

        if (!receiverIsThis)
            return true;

        return target.IsVirtual && !target.IsFinal;
    }

    /// <summary>
    /// Only a direct Call with a non-void return stores a result.
    /// </summary>
    internal static bool StoresCallResult(OpCode opCode, MethodAnalysisContext target)
        => opCode == OpCode.Call && !target.IsVoid;

    internal static bool IsBaseCall(MethodAnalysisContext target, Instruction instruction, MethodAnalysisContext context)
    {
        // A base call needs both methods to be instance methods in different types, with the same
        // name and parameter count.
        if (context.DeclaringType is not { } callerType
            || target.DeclaringType is not { } targetType
            || ReferenceEquals(targetType, callerType)
            || context.IsStatic
            || target.IsStatic
            || target.Name != context.Name
            || target.Parameters.Count != context.Parameters.Count)
            return false;

        // The receiver is read from operand 2 for Call and from operand 1 otherwise, and it must
        // be `this`.
        var receiverIndex = instruction.OpCode == OpCode.Call ? 2 : 1;
        if (instruction.Operands.Count <= receiverIndex
            || instruction.Operands[receiverIndex] is not LocalVariable { IsThis: true })
            return false;

        // Generic instances are reduced to their definitions, then the caller's base chain is
        // walked. For example, Derived.Foo calling Base<int>.Foo on `this` matches when Derived's
        // base resolves to Base<T>. Matching is by reference or by full name.
        var targetDefinition = Definition(targetType);
        var baseType = callerType.BaseType;
        while (baseType != null)
        {
            var baseDefinition = Definition(baseType);
            if (ReferenceEquals(baseDefinition, targetDefinition) || baseDefinition.FullName == targetDefinition.FullName)
                return true;

            baseType = baseDefinition.BaseType;
        }

        return false;

        static TypeAnalysisContext Definition(TypeAnalysisContext type)
            => type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;
    }

    /// <summary>
    /// True only if the block holding the instruction has predecessors and every predecessor ends
    /// its branching on an equal or not-equal test against a null constant. A predecessor with no
    /// jump at all makes the result false.
    /// </summary>
    private static bool IsNullCheckFailurePath(Instruction instruction, MethodAnalysisContext context)
    {
        var graph = context.ControlFlowGraph;
        var block = graph?.FindBlockByInstruction(instruction);
        if (block == null || block.Predecessors.Count == 0)
            return false;

        foreach (var predecessor in block.Predecessors)
        {
            var jump = predecessor.Instructions.LastOrDefault(i =>
                i.OpCode is OpCode.ConditionalJump or OpCode.CompareAndJump);

            if (jump?.OpCode == OpCode.CompareAndJump)
            {
                // For CompareAndJump, operand 1 holds the comparison opcode, and the null constant
                // may sit in any operand from index 2.
                if ((OpCode)jump.Operands[1] is OpCode.CheckEqual or OpCode.CheckNotEqual
                    && jump.Operands.Skip(2).Any(operand => IsNullConstant(operand)))
                    continue;

                return false;
            }

            var condition = jump?.Operands.OfType<LocalVariable>().FirstOrDefault();
            if (condition == null)
                return false;

            // For a conditional jump, the first instruction in the whole graph that defines the
            // condition local, or takes it as its first operand, is taken as the comparison.
            var comparison = graph!.Instructions.FirstOrDefault(i =>
                ReferenceEquals(i.Destination, condition)
                || i.Operands.Count > 0 && ReferenceEquals(i.Operands[0], condition));

            if (comparison == null
                || comparison.OpCode != OpCode.CheckEqual && comparison.OpCode != OpCode.CheckNotEqual)
                return false;

            if (!comparison.Operands.Skip(1).Any(operand => IsNullConstant(operand)))
                return false;
        }

        return true;
    }

    private static void EmitThrowNullReference(MethodDefinition method)
    {
        var module = method.DeclaringModule!;
        var instructions = method.CilMethodBody!.Instructions;
        var factory = module.CorLibTypeFactory;
        // Builds a reference to the parameterless constructor of corlib's NullReferenceException,
        // then emits newobj followed by throw.
        var constructor = new TypeReference(module, factory.CorLibScope, "System", "NullReferenceException")
            .CreateMemberReference(".ctor", MethodSignature.CreateInstance(factory.Void));

        instructions.Add(CilOpCodes.Newobj, module.GetImporter().ImportMethod(constructor));
        instructions.Add(CilOpCodes.Throw);
    }

    private static void EmitNoReturnHelperThrow(ulong targetAddress, Instruction instruction,
        MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // A helper whose thrown type is known becomes `throw new T()`, using T's parameterless
        // constructor.
        var thrownType = NativeThrowHelpers.GetThrownExceptionType(context.AppContext, targetAddress);
        if (thrownType != null)
        {
            EmitThrowNew(method, thrownType);
            return;
        }

        // On a null-check failure path, the handed exception is rethrown only when the helper
        // raises its first argument and that argument comes from a managed value. Otherwise a
        // NullReferenceException is thrown, and for argument-raising helpers that throw is
        // reported as a placeholder.
        if (IsNullCheckFailurePath(instruction, context))
        {
            if (NativeThrowHelpers.RaisesFirstArgument(context.AppContext, targetAddress))
            {
                var argument = NativeThrowHelpers.GetFirstArgumentOperand(instruction);
                if (argument != null
                    && NativeThrowArgumentReplay.ManagedValueSource(context, argument, new HashSet<LocalVariable>())
                    && TryEmitThrowOfHandedException(instruction, context, method, locals))
                    return;
            }

            EmitThrowNullReference(method);
            if (NativeThrowHelpers.RaisesFirstArgument(context.AppContext, targetAddress))
                NativeThrowArgumentReplay.PlaceholderEmitted(context, method.CilMethodBody!.Instructions.Last());
        }
        else if (!NativeThrowHelpers.RaisesFirstArgument(context.AppContext, targetAddress)
                 || !TryEmitThrowOfHandedException(instruction, context, method, locals))
        {
            // The message names the helper's address in hex.
            EmitThrow(method, $"Native no-return helper 0x{targetAddress:X} was not resolved");
            NativeThrowArgumentReplay.PlaceholderEmitted(context, method.CilMethodBody!.Instructions.Last());
        }
    }

    private static bool TryEmitThrowOfHandedException(Instruction instruction, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var argument = NativeThrowHelpers.GetFirstArgumentOperand(instruction);
        // Nothing is emitted unless all three checks pass, so a false return leaves the body
        // unchanged for the caller's fallback.
        if (argument == null
            || !NativeThrowHelpers.IsExceptionType(context.AppContext, GetOperandType(argument))
            || !CanLoadManagedOperand(argument, method, locals))
            return false;

        LoadOperand(argument, context, method, locals, null, null);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Throw);
        return true;
    }

    private static void EmitRaiseExceptionCall(Instruction instruction, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        // The fallback treats the call as the il2cpp_codegen_raise_exception helper.
        if (!TryEmitThrowOfHandedException(instruction, context, method, locals))
            EmitNoReturnHelperThrow(context.AppContext.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_raise_exception,
                instruction, context, method, locals);
    }

    private static void EmitThrowNew(MethodDefinition method, TypeAnalysisContext exceptionType)
    {
        var module = method.DeclaringModule!;
        var instructions = method.CilMethodBody!.Instructions;
        // The exception type is assumed to have a parameterless instance constructor.
        var constructor = exceptionType.ToTypeSignature(module).ToTypeDefOrRef()
            .CreateMemberReference(".ctor", MethodSignature.CreateInstance(module.CorLibTypeFactory.Void));

        instructions.Add(CilOpCodes.Newobj, module.GetImporter().ImportMethod(constructor));
        instructions.Add(CilOpCodes.Throw);
    }

    private static void EmitThrow(MethodDefinition method, string message)
    {
        var module = method.DeclaringModule!;
        var instructions = method.CilMethodBody!.Instructions;
        var factory = module.CorLibTypeFactory;
        // Uses the System.Exception constructor that takes a string, with the message pushed
        // first.
        var constructor = TypeDefinitionsAsmResolver.Exception
            .CreateMemberReference(".ctor", MethodSignature.CreateInstance(factory.Void, [factory.String]));

        instructions.Add(CilOpCodes.Ldstr, message);
        instructions.Add(CilOpCodes.Newobj, module.GetImporter().ImportMethod(constructor));
        instructions.Add(CilOpCodes.Throw);
    }

    private static bool ResultIsRead(Instruction instruction, MethodAnalysisContext context)
    {
        // A missing or non-local result operand is treated as read.
        if (instruction.Operands.Count < 2 || instruction.Operands[1] is not LocalVariable result)
            return true;

        var reads = 0;
        // Without a control-flow graph the list is empty, so a result held in a local counts as
        // unread.
        foreach (var other in context.ControlFlowGraph?.Instructions ?? new List<Instruction>())
        {
            if (ReferenceEquals(other, instruction))
                continue;

            for (var i = 0; i < other.Operands.Count; i++)
            {
                // Operand 0 of a Move that is a local is skipped: it is the target being written,
                // not a read.
                if (other.OpCode == OpCode.Move && i == 0 && other.Operands[i] is LocalVariable)
                    continue;

                if (MentionsLocal(other.Operands[i], result))
                    reads++;
            }
        }

        return reads > 0;
    }

    /// <summary>
    /// A memory base is searched recursively, and a null base is replaced by a fresh object that
    /// matches nothing. The index, a field's local, an element's array and an address's value are
    /// all checked by reference.
    /// </summary>
    private static bool MentionsLocal(object operand, LocalVariable local) => operand switch
    {
        LocalVariable variable => ReferenceEquals(variable, local),
        MemoryOperand memory => MentionsLocal(memory.Base ?? new object(), local)
                                || memory.Index != null && ReferenceEquals(memory.Index, local),
        FieldReference field => field.Local != null && ReferenceEquals(field.Local, local),
        ElementReference element => MentionsLocal(element.Array, local),
        AddressOfOperand address => MentionsLocal(address.Value, local),
        _ => false
    };
}
