/*
 * Translates native memory operands from IL2CPP-compiled code into CIL that reads array lengths,
 * array elements, class size fields and values behind pointers or byrefs. Each Try method first
 * checks the operand's shape (base, index, scale, addend) against IL2CPP runtime layout offsets
 * and returns false before emitting anything when it doesn't match. On a match it appends
 * instructions to the method body: it loads the base with shared loaders, then ends with ldlen,
 * get_Length, ldelem, stelem, sizeof or an indirect load. IsUsedAsIl2CppArray scans the control
 * flow graph to decide whether an untyped local behaves like an array, and CollectElementEvidence
 * and DefaultOpaqueElementType supply its element type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Handles reads of the length field on a value whose static type is an array or System.Array.
    /// Only a plain base-plus-addend operand qualifies, and Il2CppArrayUtils must accept the addend
    /// as a length accessor for this binary. Typed arrays get ldlen then conv.i4, and System.Array
    /// gets a virtual get_Length call, so both branches leave an int32.
    /// </summary>
    private static bool TryLoadArrayMetadata(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Index != null || memory.Scale != 0 || memory.Base == null)
            return false;

        var arrayType = GetOperandType(memory.Base);
        var isArrayFamily = arrayType is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext;
        // The !isArrayFamily guard keeps the two flags exclusive, so only one of the two emit
        // branches below can apply.
        var isRuntimeArray = !isArrayFamily && arrayType?.FullName == "System.Array";
        if (!isArrayFamily && !isRuntimeArray)
            return false;

        if (!Il2CppArrayUtils.IsIl2cppLengthAccessor((uint)memory.Addend, context.AppContext.Binary))
            return false;

        var module = method.DeclaringModule!;
        // The base must be on the stack before the length instruction, because ldlen and callvirt
        // both consume it.
        LoadOperandForType(memory.Base, arrayType, context, method, locals);

        if (isRuntimeArray)
        {
            // The get_Length reference is built on the operand's own type and imported into the
            // declaring module before it is used.
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Callvirt, module.GetImporter().ImportMethod(
                new MemberReference(arrayType.ToTypeSignature(module).ToTypeDefOrRef(), "get_Length",
                    MethodSignature.CreateInstance(module.CorLibTypeFactory.Int32))));
        }
        else
        {
            // ldlen yields a native unsigned int, so conv.i4 narrows it to match the int32 that
            // get_Length returns in the other branch.
            method.CilMethodBody!.Instructions.Add(CilOpCodes.Ldlen);
            method.CilMethodBody.Instructions.Add(CilOpCodes.Conv_I4);
        }

        return true;
    }

    /// <summary>
    /// Covers locals with no array type. A 4-byte read at the IL2CPP array length offset becomes
    /// castclass System.Array plus get_Length. This only happens when the local loads as an object
    /// reference and its graph-wide usage passes IsUsedAsIl2CppArray.
    /// </summary>
    private static bool TryLoadOpaqueArrayLength(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Index != null || memory.Scale != 0 || memory.ValueSize != 4)
            return false;

        if (memory.Base is not LocalVariable array
            || memory.Addend != Il2CppRuntimeLayout.ArrayLengthOffset(context.AppContext.Binary.is32Bit)
            || !CanLoadAsObjectReference(array, method, locals)
            || !IsUsedAsIl2CppArray(array, context, out _, out _))
            return false;

        var module = method.DeclaringModule!;
        var factory = module.CorLibTypeFactory;
        var importer = module.GetImporter();
        // The corlib System.Array reference is built directly, because the local has no typed
        // array context to take it from.
        var arrayType = new TypeReference(module, factory.CorLibScope, "System", "Array");
        LoadLocalOrParameter(array, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Castclass, importer.ImportType(arrayType));
        method.CilMethodBody.Instructions.Add(CilOpCodes.Callvirt, importer.ImportMethod(
            arrayType.CreateMemberReference("get_Length", MethodSignature.CreateInstance(factory.Int32))));
        return true;
    }

    /// <summary>
    /// Element reads of the form [local + index*scale + firstItem] become castclass elementType[]
    /// then ldelem. The scale must equal the inferred element size. For example, if every indexed
    /// access on the local scales by 4 and none carries a type or xmm hint, the element type is
    /// Int32 and the cast targets int32[].
    /// </summary>
    private static bool TryLoadOpaqueArrayElement(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Base is not LocalVariable array || memory.Index == null
            || memory.Addend != Il2CppRuntimeLayout.ArrayFirstItemOffset(context.AppContext.Binary.is32Bit)
            || !CanLoadAsObjectReference(array, method, locals)
            || !CanLoadManagedOperand(memory.Index, method, locals)
            || !IsUsedAsIl2CppArray(array, context, out var elementSize, out var elementType) || memory.Scale != elementSize)
            return false;

        var module = method.DeclaringModule!;
        var importer = module.GetImporter();
        var elementSignature = elementType.ToTypeSignature(module);
        LoadLocalOrParameter(array, method, locals);
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Castclass,
            importer.ImportType(new SzArrayTypeSignature(elementSignature).ToTypeDefOrRef()));
        LoadOperandForType(memory.Index, context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
        method.CilMethodBody.Instructions.Add(CilOpCodes.Ldelem, importer.ImportType(elementSignature.ToTypeDefOrRef()));
        return true;
    }

    /// <summary>
    /// Stores use the same shape checks as element reads. stelem needs array, index and value on
    /// the stack in that order, so a value that is already on the stack is spilled first and
    /// reloaded after the index.
    /// </summary>
    private static bool TryStoreOpaqueArrayElement(MemoryOperand memory, object source, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (memory.Base is not LocalVariable array || memory.Index == null
            || memory.Addend != Il2CppRuntimeLayout.ArrayFirstItemOffset(context.AppContext.Binary.is32Bit)
            || !CanLoadAsObjectReference(array, method, locals)
            || !CanLoadManagedOperand(memory.Index, method, locals)
            || !IsUsedAsIl2CppArray(array, context, out var elementSize, out var elementType)
            || memory.Scale != elementSize)
            return false;

        var module = method.DeclaringModule!;
        var instructions = method.CilMethodBody!.Instructions;
        var importer = module.GetImporter();
        var elementSignature = elementType.ToTypeSignature(module);
        CilLocalVariable temporary = null;
        // A null source is treated as a value already on the evaluation stack. stloc pops it into
        // a fresh local of the element type so it can be pushed last.
        if (source == null)
        {
            temporary = new CilLocalVariable(elementSignature);
            method.CilMethodBody.LocalVariables.Add(temporary);
            instructions.Add(CilOpCodes.Stloc, temporary);
        }

        LoadLocalOrParameter(array, method, locals);
        instructions.Add(CilOpCodes.Castclass,
            importer.ImportType(new SzArrayTypeSignature(elementSignature).ToTypeDefOrRef()));
        LoadOperandForType(memory.Index, context.AppContext.SystemTypes.SystemInt32Type, context, method, locals);
        if (temporary != null)
            instructions.Add(CilOpCodes.Ldloc, temporary);
        else
            LoadOperandForType(source, elementType, context, method, locals);
        instructions.Add(CilOpCodes.Stelem, importer.ImportType(elementSignature.ToTypeDefOrRef()));
        return true;
    }

    /// <summary>
    /// Inspects every memory operand in the graph whose base is this local. Indexed accesses at the
    /// first-item offset with a positive scale must all share one scale, and that scale becomes the
    /// element size. Any other access that doesn't lie past the length field must be exactly the
    /// unindexed 4-byte length read, or the local is rejected. It fails when there is no graph, no
    /// indexed access, or no resolvable element type.
    /// </summary>
    internal static bool IsUsedAsIl2CppArray(LocalVariable value, MethodAnalysisContext context,
        out int elementSize, out TypeAnalysisContext elementType)
    {
        elementSize = 0;
        elementType = null;
        if (context.ControlFlowGraph is not { } graph)
            return false;

        var is32Bit = context.AppContext.Binary.is32Bit;
        var expectedLength = Il2CppRuntimeLayout.ArrayLengthOffset(is32Bit);
        var firstItem = Il2CppRuntimeLayout.ArrayFirstItemOffset(is32Bit);
        TypeAnalysisContext namedElement = null;
        var floating = false;
        var integral = false;

        foreach (var instruction in graph.Instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (instruction.Operands[i] is not MemoryOperand access || access.Base != value)
                    continue;

                if (access.Addend == firstItem && access.Index != null && access.Scale > 0)
                {
                    // Two different scales, such as 4 and then 8, mean the local can't be one
                    // array type.
                    if (elementSize != 0 && elementSize != access.Scale) return false;
                    elementSize = access.Scale;
                    CollectElementEvidence(instruction, i, context, access.Scale, ref namedElement, ref floating,
                        ref integral);
                }
                else if (!Il2CppRuntimeLayout.IsPastArrayLength(access.Addend, is32Bit))
                {
                    if (access.Addend != expectedLength || access.Index != null || access.ValueSize != 4)
                        return false;
                }
            }
        }

        if (elementSize == 0)
            return false;

        // A type taken from a move peer overrides the size-based default, which only uses the
        // floating and integral hints.
        var resolved = namedElement ?? DefaultOpaqueElementType(elementSize, floating, integral, context);
        if (resolved == null)
            return false;

        elementType = resolved;
        return true;
    }

    /// <summary>
    /// Gathers element-type hints from one instruction that touches an element. Any integer
    /// arithmetic, shift or bitwise opcode marks the element as integral. For a move, the other
    /// operand is examined: operand 1 when the access is operand 0, otherwise operand 0.
    /// </summary>
    private static void CollectElementEvidence(Instruction instruction, int accessIndex, MethodAnalysisContext context,
        int elementSize, ref TypeAnalysisContext named, ref bool floating, ref bool integral)
    {
        if (instruction.OpCode is OpCode.IntegerAdd or OpCode.IntegerSubtract or OpCode.IntegerMultiply
            or OpCode.IntegerDivide or OpCode.IntegerRemainder or OpCode.ShiftLeft or OpCode.ShiftRight
            or OpCode.BitwiseAnd or OpCode.BitwiseOr or OpCode.BitwiseXor)
            integral = true;

        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2)
            return;
        var peer = instruction.Operands[accessIndex == 0 ? 1 : 0] as LocalVariable;
        if (peer == null)
            return;
        // Registers whose name contains "xmm" are SSE registers, so a move through one marks the
        // element as floating.
        if (peer.Register.Name?.Contains("xmm") == true)
            floating = true;
        // Only the first peer type whose array element size equals the scale is kept. Later peers
        // are ignored once named is set.
        if (named == null && peer.Type is { } peerType
            && Il2CppArrayUtils.GetArrayElementSize(peerType, context.AppContext) == elementSize)
            named = peerType;
    }

    /// <summary>
    /// Maps element size and hints to a fallback type. The pointer-size arm is tested before the
    /// literal 8. On a 64-bit binary, an 8-byte element becomes Double with a floating hint, Int64
    /// with an integral hint, and object otherwise. On a 32-bit binary the 4 arm catches 4-byte
    /// elements first, and 8 becomes Double or Int64. Any other size returns null, which rejects
    /// the local.
    /// </summary>
    private static TypeAnalysisContext DefaultOpaqueElementType(int elementSize, bool floating, bool integral,
        MethodAnalysisContext context)
    {
        var types = context.AppContext.SystemTypes;
        return elementSize switch
        {
            1 => types.SystemByteType,
            2 => types.SystemUInt16Type,
            4 => floating ? types.SystemSingleType : types.SystemInt32Type,
            var size when size == context.AppContext.Binary.PointerSizeBytes
                => floating ? types.SystemDoubleType : integral ? types.SystemInt64Type : types.SystemObjectType,
            8 => floating ? types.SystemDoubleType : types.SystemInt64Type,
            _ => null
        };
    }

    /// <summary>
    /// Rejects operands that can't be loaded or whose analysis type is a pointer, byref, generic
    /// parameter or value type. The emitted CIL type then decides. A parameter with the same name,
    /// the this of a reference-type declaring type, or an existing CIL local that isn't a value
    /// type all pass. A local with no CIL local yet is accepted.
    /// </summary>
    private static bool CanLoadAsObjectReference(LocalVariable local, MethodDefinition method,
        Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        if (!CanLoadLocalOrParameter(local, method, locals))
            return false;
        if (local.Type is PointerTypeAnalysisContext or ByRefTypeAnalysisContext or GenericParameterTypeAnalysisContext
            || local.Type?.IsValueType == true)
            return false;

        // Parameters are matched by name, so a local that shares a parameter's name is judged by
        // that parameter's CIL type.
        var parameter = method.Parameters.FirstOrDefault(p => p.Name == local.Name);
        if (parameter != null)
            return !parameter.ParameterType.IsValueType;
        if (local.IsThis)
            return method.DeclaringType?.IsValueType == false;

        return !TryGetExistingCilLocal(local, locals, out var existing) || !existing.VariableType.IsValueType;
    }

    /// <summary>
    /// Reads of the class's actual-size field become sizeof of the represented type. A null offset
    /// for this metadata version and bitness disables the translation.
    /// </summary>
    private static bool TryLoadRuntimeInstanceSize(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method)
    {
        if (Il2CppClassUsefulOffsets.GetActualSizeOffset(context.AppContext.MetadataVersion,
                context.AppContext.Binary.is32Bit) is not { } offset
            || memory.Index != null || memory.Scale != 0 || memory.Addend != offset
            || SizedTypeOfClassPointer(memory.Base) is not { } sized)
            return false;

        var module = method.DeclaringModule!;
        method.CilMethodBody!.Instructions.Add(CilOpCodes.Sizeof,
            module.GetImporter().ImportType(sized.ToTypeSignature(module).ToTypeDefOrRef()));
        return true;
    }

    private static TypeAnalysisContext SizedTypeOfClassPointer(object classPointer)
    {
        // Takes the represented type from a local typed as a runtime class or from a runtime class
        // operand. A generic parameter is used as is, and anything else yields null.
        TypeAnalysisContext type = classPointer switch
        {
            LocalVariable local => (local.Type as RuntimeClassTypeAnalysisContext)?.RepresentedType,
            RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
            GenericParameterTypeAnalysisContext generic => generic,
            _ => null
        };

        // Only value types and generic parameters are returned, so reference types make the caller
        // bail out.
        return type != null && (type.IsValueType || type is GenericParameterTypeAnalysisContext) ? type : null;
    }

    /// <summary>
    /// Reads of the element-size field off a class pointer become sizeof of the element type. The
    /// class pointer must come from a move of [base+0], with no index or scale, where base has a
    /// wrapped type whose ElementType is known.
    /// </summary>
    private static bool TryLoadArrayElementSize(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method)
    {
        if (Il2CppClassUsefulOffsets.GetElementSizeOffset(context.AppContext.MetadataVersion,
                context.AppContext.Binary.is32Bit) is not { } offset
            || memory.Base is not LocalVariable classPointer || memory.Index != null || memory.Scale != 0
            || memory.Addend != offset)
            return false;

        // The assignment is the last instruction in graph instruction order whose destination is
        // this local.
        var assignment = context.ControlFlowGraph!.Instructions.LastOrDefault(instruction =>
            instruction.Destination == classPointer);
        if (assignment?.OpCode != OpCode.Move || assignment.Operands is not { Count: >= 2 }
            || assignment.Operands[1] is not MemoryOperand
            {
                Base: not null, Index: null, Scale: 0, Addend: 0
            } typeRead
            || GetOperandType(typeRead.Base) is not WrappedTypeAnalysisContext
            {
                ElementType: { } elementType
            })
            return false;

        method.CilMethodBody!.Instructions.Add(CilOpCodes.Sizeof,
            elementType.ToTypeSignature(method.DeclaringModule!).ToTypeDefOrRef());
        return true;
    }

    /// <summary>
    /// Strips pinned and custom-modifier wrappers before testing for an array. For example, pinned
    /// int32[] unwraps to int32[] and yields int32, while non-array types yield null.
    /// </summary>
    private static TypeAnalysisContext ResolveArrayElementType(object operand)
    {
        var type = GetOperandType(operand);
        while (type is PinnedTypeAnalysisContext or CustomModifierTypeAnalysisContext)
            type = ((WrappedTypeAnalysisContext)type).ElementType;

        return type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext
            ? ((WrappedTypeAnalysisContext)type).ElementType
            : null;
    }

    private static bool TryLoadPointerElement(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, TypeAnalysisContext expectedType)
    {
        // The pointee type comes from the base operand's pointer type and is handed to the shared
        // indirect load.
        if (GetOperandType(memory.Base) is not PointerTypeAnalysisContext pointerType)
            return false;

        return TryLoadIndirectElement(memory, pointerType.ElementType, context, method, locals, expectedType);
    }

    internal static bool IsDeclaredByRefParameter(object operand, MethodAnalysisContext context) =>
        DeclaredParameterType(operand, context) is ByRefTypeAnalysisContext;

    /// <summary>
    /// Returns the declared type of the parameter at the local's ParameterIndex. Non-parameter
    /// locals, negative indexes and indexes past the parameter count give null.
    /// </summary>
    private static TypeAnalysisContext DeclaredParameterType(object operand, MethodAnalysisContext context)
    {
        if (operand is not LocalVariable { ParameterIndex: >= 0 } parameter
            || parameter.ParameterIndex >= context.Parameters.Count)
            return null;

        return context.Parameters[parameter.ParameterIndex].ParameterType;
    }

    /// <summary>
    /// The operand's current byref type is preferred. The declared parameter type is the fallback,
    /// so a parameter declared as a byref whose local now has another type still yields its element
    /// type.
    /// </summary>
    private static TypeAnalysisContext ByRefElementType(object operand, MethodAnalysisContext context)
    {
        if (operand != null && GetOperandType(operand) is ByRefTypeAnalysisContext activeType)
            return activeType.ElementType;

        return DeclaredParameterType(operand, context) is ByRefTypeAnalysisContext type ? type.ElementType : null;
    }

    internal static bool TryLoadByRefElement(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals, TypeAnalysisContext expectedType)
    {
        if (ByRefElementType(memory.Base, context) is not { } elementType)
            return false;

        return TryLoadIndirectElement(memory, elementType, context, method, locals, expectedType);
    }

    /// <summary>
    /// Chooses a load opcode from the access size, expected type and element type, and falls back
    /// to a struct type for ldobj. For unmatched 16-, 32- or 64-byte reads, it retries with the
    /// expected value type's own size when that is smaller. For example, a 16-byte read expecting a
    /// 4-byte struct retries with size 4.
    /// </summary>
    private static bool TryLoadIndirectElement(MemoryOperand memory, TypeAnalysisContext elementType,
        MethodAnalysisContext context, MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals,
        TypeAnalysisContext expectedType)
    {
        // Both the base and any index must be loadable. Otherwise the address arithmetic in
        // EmitPointerAddress couldn't be emitted.
        if (memory.Base is null || !CanLoadManagedOperand(memory.Base, method, locals)
            || (memory.Index != null && !CanLoadManagedOperand(memory.Index, method, locals)))
            return false;

        var opCode = PointerLoadOpCode(memory.ValueSize, expectedType, elementType,
            context.AppContext.Binary.PointerSizeBytes);
        var structType = opCode.HasValue ? null :
            FirstMatchingStructType(memory.ValueSize, elementType, expectedType);

        if (!opCode.HasValue && structType == null && memory.ValueSize is 16 or 32 or 64)
        {
            if (expectedType is { IsValueType: true }
                && X64CallingConventionResolver.GetValueTypeSize(expectedType) is var expectedSize
                && expectedSize > 0 && expectedSize < memory.ValueSize)
                opCode = PointerLoadOpCode(expectedSize, expectedType, expectedType,
                    context.AppContext.Binary.PointerSizeBytes);
        }

        if (!opCode.HasValue && structType == null)
            return false;
        // The address is emitted only after a load is known to exist, and the load then consumes
        // it.
        EmitPointerAddress(memory, context, method, locals);
        var instructions = method.CilMethodBody!.Instructions;
        if (structType != null)
            instructions.Add(CilOpCodes.Ldobj, method.DeclaringModule.GetImporter()
                .ImportType(structType.ToTypeSignature(method.DeclaringModule).ToTypeDefOrRef()));
        else
            instructions.Add(opCode.Value);
        return true;
    }

    /// <summary>
    /// Pushes base + addend + (native int)index * scale. A zero addend or a scale of 1 skips the
    /// extra steps. For example, [p + 8 + i*4] emits load p, ldc.i4 8, conv.i, add, load i, conv.i,
    /// ldc.i4 4, conv.i, mul, add.
    /// </summary>
    private static void EmitPointerAddress(MemoryOperand memory, MethodAnalysisContext context,
        MethodDefinition method, Dictionary<LocalVariable, CilLocalVariable> locals)
    {
        var instructions = method.CilMethodBody!.Instructions;
        LoadOperand(memory.Base, context, method, locals);
        if (memory.Addend != 0)
        {
            LoadNativeIntConstant(instructions, memory.Addend);
            instructions.Add(CilOpCodes.Add);
        }

        if (memory.Index == null)
            return;

        LoadOperand(memory.Index, context, method, locals);
        instructions.Add(CilOpCodes.Conv_I);
        if (memory.Scale > 1)
        {
            LoadNativeIntConstant(instructions, memory.Scale);
            instructions.Add(CilOpCodes.Mul);
        }

        instructions.Add(CilOpCodes.Add);
    }

    /// <summary>
    /// Unlike LoadNativeIntConstant, values in int32 range stay plain int32 with no conv.i. Only
    /// out-of-range values take the native-int form.
    /// </summary>
    private static void LoadNativeIntComparisonConstant(CilInstructionCollection instructions, long value)
    {
        if (value is >= int.MinValue and <= int.MaxValue)
            instructions.Add(CilOpCodes.Ldc_I4, (int)value);
        else
            LoadNativeIntConstant(instructions, value);
    }

    /// <summary>
    /// ldc.i4 covers int32-range values and ldc.i8 covers the rest. The trailing conv.i makes
    /// either result a native int, so it combines with pointer values in add and mul.
    /// </summary>
    private static void LoadNativeIntConstant(CilInstructionCollection instructions, long value)
    {
        if (value is >= int.MinValue and <= int.MaxValue)
            instructions.Add(CilOpCodes.Ldc_I4, (int)value);
        else
            instructions.Add(CilOpCodes.Ldc_I8, value);
        instructions.Add(CilOpCodes.Conv_I);
    }
}
