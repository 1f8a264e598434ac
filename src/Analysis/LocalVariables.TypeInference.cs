using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Type inference for ISIL locals from array loads, object headers, moves, phis, numeric operations and runtime helper calls.
/// </summary>
public static partial class LocalVariables
{
    /// <summary>
    /// Types the destination of a load from an array element slot as the array's element type, when the access size, scale and offset line up with the element layout.
    /// </summary>
    internal static bool PropagateArrayElementLoad(Instruction instruction, MethodAnalysisContext method)
    {
        if (instruction.Operands.Count < 2
            || instruction.Operands[0] is not LocalVariable { Type: null } destination
            || instruction.Operands[1] is not MemoryOperand { Base: { } arrayBase } memory)
            return false;

        if (GetOperandType(arrayBase) is not WrappedTypeAnalysisContext { ElementType: { } elementType } arrayType
            || arrayType is not (SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext))
            return false;

        if (elementType.IsInterface || elementType == method.AppContext.SystemTypes.SystemObjectType)
            return false;

        var elementSize = Il2CppArrayUtils.GetArrayElementSize(elementType, method.AppContext);
        if (elementSize <= 0 || memory.ValueSize != elementSize)
            return false;

        var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary);
        if (memory.Index is null ? memory.Scale != 0 : memory.Scale != 1 && memory.Scale != elementSize)
            return false;

        if ((memory.Index is null || memory.Scale != 1) && memory.Addend < firstItemOffset)
            return false;

        if ((memory.Addend - firstItemOffset) % elementSize != 0)
            return false;

        return SetTypeIfUnknown(destination, elementType);
    }

    /// <summary>
    /// A pointer-sized load from offset 0 of a reference-typed container reads its object header, so a destination that is later used as a class pointer is typed as the container's runtime class.
    /// </summary>
    private static bool PropagateRuntimeClassFromObjectHeader(Instruction instruction, MethodAnalysisContext method, HashSet<LocalVariable> readAsRuntimeClass,
        IReadOnlyDictionary<LocalVariable, LocalVariable>? copies = null)
    {
        if (instruction.Operands.Count < 2
            || instruction.Operands[0] is not LocalVariable destination
            || destination.Type is RuntimeClassTypeAnalysisContext
            || !readAsRuntimeClass.Contains(destination)
            || instruction.Operands[1] is not MemoryOperand memory
            || memory is not { Index: null, Scale: 0, Addend: 0 }
            || memory.ValueSize != method.AppContext.Binary.PointerSizeBytes)
            return false;

        var container = memory.Base switch
        {
            LocalVariable local => TypeThroughCopies(local, copies),
            FieldReference fieldRef => SafeFieldType(fieldRef.Field),
            _ => null
        };
        if (container is not { IsValueType: false } or RuntimeClassTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext or GenericParameterTypeAnalysisContext)
            return false;

        destination.Type = new RuntimeClassTypeAnalysisContext(container, container.DeclaringAssembly);

        return true;
    }

    /// <summary>
    /// Resolving a field's type may fail; that is treated as unknown rather than aborting inference.
    /// </summary>
    private static TypeAnalysisContext? SafeFieldType(FieldAnalysisContext field)
    {
        try
        {
            return field.FieldType;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the local copy chain only far enough to find the first typed source.
    /// </summary>
    private static TypeAnalysisContext? TypeThroughCopies(LocalVariable local, IReadOnlyDictionary<LocalVariable, LocalVariable>? copies)
    {
        if (local.Type is not null || copies is null)
            return local.Type;

        HashSet<LocalVariable> seen = [local];
        while (copies.TryGetValue(local, out var source) && seen.Add(source))
        {
            if (source.Type is not null)
                return source.Type;

            local = source;
        }

        return null;
    }

    private static Dictionary<LocalVariable, LocalVariable> BuildCopyMap(List<Instruction> instructions)
    {
        Dictionary<LocalVariable, LocalVariable> copies = new();
        HashSet<LocalVariable> assigned = new();
        foreach (var instruction in instructions)
        {
            if (instruction.Destination is not LocalVariable destination)
                continue;

            if (!assigned.Add(destination))
            {
                copies.Remove(destination);
                continue;
            }

            if (instruction.OpCode == OpCode.Move && instruction.Operands is [_, LocalVariable source])
                copies[destination] = source;
        }

        return copies;
    }

    /// <summary>
    /// Finds locals dereferenced at offsets that identify an Il2CppClass field or a vtable slot, i.e. locals holding a class pointer.
    /// </summary>
    private static HashSet<LocalVariable> FindLocalsReadAsRuntimeClass(MethodAnalysisContext method, List<Instruction> instructions)
    {
        HashSet<LocalVariable> classBases = new();
        var is32Bit = method.AppContext.Binary.is32Bit;
        var version = method.AppContext.MetadataVersion;
        foreach (var instruction in instructions)
        {
            foreach (var operand in instruction.Operands)
            {
                if (operand is not MemoryOperand memory
                    || memory.Base is not LocalVariable local
                    || memory.Index is not null
                    || memory.Scale != 0
                    || memory.Addend <= 0
                    || memory.Addend > uint.MaxValue)
                    continue;

                var offset = (uint)memory.Addend;
                if (Il2CppClassUsefulOffsets.IdentifiesClassPointer(offset, version, is32Bit) || Il2CppClassUsefulOffsets.IsPointerIntoVtable(offset, version, is32Bit))
                    classBases.Add(local);
            }
        }

        return classBases;
    }

    internal static void PropagateMethodInfoDerivedPointerTypes(MethodAnalysisContext method)
    {
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var instruction in method.ControlFlowGraph!.Instructions)
                changed |= PropagateMethodInfoDerivedPointerType(instruction, method.AppContext.SystemTypes.SystemIntPtrType, null);
        }

        SeedMachineIntegers(method, method.ControlFlowGraph!.Instructions);
        TypeMethodInfoLocals(method);
    }

    private static void TypeMethodInfoLocals(MethodAnalysisContext method) =>
        TypeMethodInfoLocals(method.ControlFlowGraph!.Instructions, method.ParameterLocals, method.AppContext.SystemTypes.SystemIntPtrType);

    internal static void TypeMethodInfoLocals(List<Instruction> instructions, IEnumerable<LocalVariable> parameterLocals, TypeAnalysisContext intPtr)
    {
        var indexed = FindLocalsUsedAsIndexedBase(instructions);

        foreach (var local in instructions.SelectMany(i => i.Operands.OfType<LocalVariable>()))

            // Untyped locals default to machine-sized handles; indexed bases stay raw pointers so scaled loads can rematerialise.
            TypeMethodInfoLocal(local);

        foreach (var local in parameterLocals)
            TypeMethodInfoLocal(local);

        return;

        void TypeMethodInfoLocal(LocalVariable local)
        {
            if (local is not null
                && local.Type is null or PointerTypeAnalysisContext { ElementType: GenericParameterTypeAnalysisContext }
                && !indexed.Contains(local))
                local.Type = intPtr;
        }
    }

    private static HashSet<LocalVariable> FindLocalsUsedAsIndexedBase(List<Instruction> instructions)
    {
        HashSet<LocalVariable> bases = new();
        foreach (var operand in instructions.SelectMany(i => i.Operands))
            if (operand is MemoryOperand { Base: LocalVariable baseLocal } memory && (memory.Index is not null || memory.Scale > 0))
                bases.Add(baseLocal);

        return bases;
    }

    private static bool IsMethodInfoDerivedMemory(MemoryOperand memory, TypeAnalysisContext intPtrType)
    {
        return memory is { Index: null, Scale: 0 }
               && memory.Base is LocalVariable baseLocal
               && (baseLocal.IsMethodInfo || baseLocal.Type == intPtrType);
    }

    internal static bool PropagateBinaryNumericOperation(Instruction instruction)
    {
        if (instruction.Operands.Count < 3)
            return false;

        var changed = false;
        var dest = instruction.Operands[0] as LocalVariable;
        var op1 = instruction.Operands[1];
        var op2 = instruction.Operands[2];

        //Any place it's to do with an object pointer (which we represent with Il2CppClass* locals), it's got nothing to do with the value, so don't propagate.
        if (GetOperandType(op1) is RuntimeClassTypeAnalysisContext || GetOperandType(op2) is RuntimeClassTypeAnalysisContext)
            return false;

        var knownType = dest?.Type ?? GetOperandType(op1) ?? GetOperandType(op2);

        if (dest is not null)
            changed |= SetTypeIfUnknown(dest, knownType);

        //A managed reference result is not pushed onto the operands of the arithmetic.
        var destType = dest?.Type ?? knownType;
        if (IsManagedReference(destType))
            return changed;

        if (op1 is LocalVariable localOp1)
            changed |= SetTypeIfUnknown(localOp1, destType);
        if (op2 is LocalVariable localOp2)
            changed |= SetTypeIfUnknown(localOp2, destType);

        changed |= PropagateBinaryOperandTypes(instruction);

        return changed;
    }

    /// <summary>
    /// True for arrays, reference-typed generic instances and other defined reference types.
    /// </summary>
    private static bool IsManagedReference(TypeAnalysisContext? type)
        => type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext
            or GenericInstanceTypeAnalysisContext { IsValueType: false }
            || (type is not null && !type.IsValueType && type.Definition is not null);

    private static bool PropagateUnaryNumericOperation(Instruction instruction)
    {
        if (instruction.Operands.Count < 2 || instruction.Operands[0] is not LocalVariable dest)
            return false;

        var op1 = instruction.Operands[1];

        var knownType = dest.Type ?? GetOperandType(op1);

        var changed = SetTypeIfUnknown(dest, knownType);

        if (op1 is LocalVariable op1Var)
            changed |= SetTypeIfUnknown(op1Var, dest.Type);

        return changed;
    }

    private static bool PropagateBinaryOperandTypes(Instruction instruction)
    {
        if (instruction.Operands.Count < 3)
            return false;

        var op1 = instruction.Operands[1];
        var op2 = instruction.Operands[2];

        var op1Type = GetOperandType(op1);
        var op2Type = GetOperandType(op2);

        var changed = false;

        if (op1 is LocalVariable op1Local)
            changed |= SetTypeIfUnknown(op1Local, op2Type);

        if (op2 is LocalVariable op2Local)
            changed |= SetTypeIfUnknown(op2Local, op1Type);

        return changed;
    }

    private static TypeAnalysisContext? GetOperandType(object operand) => operand switch
    {
        LocalVariable localVariable => localVariable.Type,
        FieldReference fieldRef => fieldRef.Field.FieldType,
        FieldAnalysisContext fieldContext => fieldContext.FieldType,
        _ => null
    };

    /// <summary>
    /// A void* field of a value-type generic instance with a single closed argument is treated as a pointer to that argument.
    /// </summary>
    private static TypeAnalysisContext? ElementTypedBuffer(FieldAnalysisContext field)
    {
        if (field.FieldType is not PointerTypeAnalysisContext { ElementType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID }
            || field.DeclaringType is not GenericInstanceTypeAnalysisContext { IsValueType: true, GenericArguments.Count: 1 } declaring
            || declaring.GenericArguments[0] is GenericParameterTypeAnalysisContext)
            return null;

        return new PointerTypeAnalysisContext(declaring.GenericArguments[0]);
    }

    /// <summary>
    /// Seeds both operands of a converting conv.* move with their pseudo-types.
    /// </summary>
    /// <param name="move">The move emitted for the converting opcode. Operand 0 is the destination, operand 1 the source.</param>
    /// <param name="conversion">Item1 is the destination pseudo-type, Item2 the source pseudo-type.</param>
    /// <returns>True if any operand type changed</returns>
    internal static bool SeedNumericConversion(Instruction move, (TypeAnalysisContext DestinationType, TypeAnalysisContext SourceType) conversion)
    {
        var changed = false;

        if (move.Operands[0] is LocalVariable destination)
            changed |= SetTypeIfUnknown(destination, conversion.DestinationType);

        if (move.Operands[1] is LocalVariable source)
            changed |= SetTypeIfUnknown(source, conversion.SourceType);

        return changed;
    }

    /// <summary>
    /// Seeds the value operands of a floating-point instruction (arithmetic, compare, or negate) with its floating domain so they leave the integer class. Operand 0 is skipped for comparisons.
    /// </summary>
    internal static bool PropagateFloatingDomainOperands(Instruction instruction)
    {
        if (instruction.FloatingDomain is not { } domain)
            return false;

        var changed = false;
        var firstOperand = ComparisonBranchFusion.IsComparison(instruction.OpCode) ? 1 : 0;

        for (var i = firstOperand; i < 3 && i < instruction.Operands.Count; i++)
            if (instruction.Operands[i] is LocalVariable operand)
                changed |= SetTypeIfUnknown(operand, domain);

        return changed;
    }

    /// <summary>
    /// Types locals from moves between locals, fields and memory. A polymorphic-zero source only takes the destination's type and never
    /// passes its own on.
    /// </summary>
    internal static bool PropagateMove(Instruction move, HashSet<LocalVariable>? polymorphicZeroes = null)
    {
        var destination = move.Operands[0];
        var source = move.Operands[1];

        if (destination is LocalVariable destinationLocal && source is LocalVariable sourceLocal)
        {
            //A local holding a byref store pointer keeps its storage type; it is not retyped from the move.
            if (destinationLocal.ByRefReferenceStorageType is not null && destinationLocal.Type == destinationLocal.ByRefReferenceStorageType)
                return false;

            //Zero in a polymorphic phi: only takes the destination's type.
            if (polymorphicZeroes is not null && polymorphicZeroes.Contains(sourceLocal))
                return SetTypeIfUnknown(sourceLocal, destinationLocal.Type!);

            return SetTypeIfUnknown(destinationLocal, sourceLocal.Type!) || SetTypeIfUnknown(sourceLocal, destinationLocal.Type!);
        }

        if (destination is LocalVariable destinationLocalField && source is FieldReference fromFieldRef)
            return SetTypeIfUnknownOrObject(destinationLocalField, ElementTypedBuffer(fromFieldRef.Field) ?? fromFieldRef.Field.FieldType);

        // `local = *((GenericParameter*) reg)` copies the value out of the pointed-at location, so the local carries the type
        // of the pointed-at value, not a pointer to it.
        if (destination is LocalVariable unboxed
            && move.Operands[1] is MemoryOperand { Base: { } unboxedBase, Index: null, Scale: 0, Addend: 0 }
            && GetOperandType(unboxedBase) is GenericParameterTypeAnalysisContext unboxedGp)
            return SetTypeIfUnknown(unboxed, unboxedGp);

        if (move.Operands[0] is LocalVariable localVariable && source is FieldAnalysisContext fieldCtx)
            return SetTypeIfUnknown(localVariable, fieldCtx.FieldType);

        if (destination is FieldReference toFieldRef && source is LocalVariable fieldSrcLocal)
            return SetTypeIfUnknownOrObject(fieldSrcLocal, toFieldRef.Field.FieldType);

        if (destination is FieldAnalysisContext dstFieldCtx && source is LocalVariable fieldSrcCtx)
            return SetTypeIfUnknownOrObject(fieldSrcCtx, dstFieldCtx.FieldType);

        return false;
    }

    /// <summary>
    /// Types a phi's result and operands. An untyped result takes the method's declared return type when the phi is proven to return it,
    /// otherwise the type of a suitable typed operand; a typed result is then pushed onto its untyped operands.
    /// </summary>
    internal static bool PropagatePhi(Instruction phi, HashSet<LocalVariable>? zeroDerived = null, MethodAnalysisContext? method = null)
    {
        if (phi.Operands[0] is not LocalVariable phiDestination)
            return false;

        var changed = false;

        // A phi proven to return the method's declared shape takes the declared return type.
        if (phiDestination.Type is null && method?.ControlFlowGraph is { } phiCfg && DeclaredReturnPhiTypeRecovery.Prove(phiCfg, phi, method.ReturnType) == DeclaredReturnPhiTypeRecovery.Refusal.None)
            changed |= SetTypeIfUnknown(phiDestination, method.ReturnType);

        // Otherwise the result is read from the first typed operand that is either a non-reference value or not a zero-derived marker local.
        if (phiDestination.Type is null)
            for (var i = 1; i < phi.Operands.Count; i++)
                if (phi.Operands[i] is LocalVariable phiSource && phiSource.Type is { } type && ((!IsManagedReference(type) && !GenericContextMethodRecovery.IsCallerReferenceReturn(type, method)) || zeroDerived?.Contains(phiSource) != true))
                {
                    changed |= SetTypeIfUnknown(phiDestination, type);
                    break;
                }

        if (phiDestination.Type is not null)
            for (var i = 1; i < phi.Operands.Count; i++)
                if (phi.Operands[i] is LocalVariable phiSource)
                    changed |= SetTypeIfUnknown(phiSource, phiDestination.Type);

        return changed;
    }

    /// <summary>
    /// When a call passes the address of a value-type local as its hidden return buffer, the untyped rax result is that same struct.
    /// </summary>
    private static bool PropagateFromHiddenReturnBufferArgument(Instruction call)
    {
        if (call.OpCode is not (OpCode.Call or OpCode.IndirectCall)
            || call.Operands.Count < 3
            || call.Destination is not LocalVariable { Type: null, Register.Name: "rax" } returnLocal
            || call.Operands[2] is not AddressOfOperand { Value: LocalVariable buffer } || buffer.Type is not { IsValueType: true } bufferType
            || call.OpCode == OpCode.Call && !call.Operands[0].IsNumeric())
            return false;

        var byValueSize = X64CallingConventionResolver.GetByValueSize(bufferType);

        // Structs of 1, 2, 4 or 8 bytes are returned by value in a register, not through the buffer.
        return byValueSize is not (1 or 2 or 4 or 8) && SetTypeIfUnknown(returnLocal, bufferType);
    }

    /// <summary>
    /// Types the result of object allocation, type check and boxing runtime helpers.
    /// </summary>
    internal static bool PropagateFromRuntimeHelperReturn(Instruction call, MethodAnalysisContext method)
    {
        if (call.OpCode != OpCode.Call
            || call.Operands[0] is not string helperName
            || call.Destination is not LocalVariable result)
            return false;

        TypeAnalysisContext? resultType = helperName switch
        {
            "il2cpp_codegen_object_new" or "il2cpp_vm_object_new" => RuntimeClassOperand(call, 2),
            "il2cpp_codegen_object_is_inst" or "il2cpp_vm_object_is_inst" => RuntimeClassOperand(call, 3),
            "il2cpp_value_box" or "il2cpp_vm_object_box" => method.AppContext.SystemTypes.SystemObjectType,
            _ => null
        };

        return resultType is not null && SetTypeIfUnknown(result, resultType);
    }

    /// <summary>
    /// The type represented by a runtime class operand, whether given directly, through a runtime-class-typed local, or as a plain type.
    /// </summary>
    private static TypeAnalysisContext? RuntimeClassOperand(Instruction call, int index)
    {
        if (call.Operands.Count <= index)
            return null;

        return call.Operands[index] switch
        {
            RuntimeClassTypeAnalysisContext runtimeClass => runtimeClass.RepresentedType,
            LocalVariable { Type: RuntimeClassTypeAnalysisContext localClass } => localClass.RepresentedType,
            TypeAnalysisContext type => type,
            _ => null
        };
    }
}
