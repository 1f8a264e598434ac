using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Resolution against the metadata: which field lives at an offset of a type (directly, or inside embedded
/// structs), how wide fields and values are, which method or class a metadata global slot holds, which of several
/// methods sharing one native body a call means, and the rewrite of typed memory accesses into field references.
/// Field offsets are those of <see cref="FieldAnalysisContext.Offset"/>: from the object pointer (header included)
/// for reference types, and from the start of the unboxed value for value types. Instances of generic types take
/// their offsets from <see cref="GenericFieldLayout"/>.
/// </summary>
public static class MetadataResolver
{
    /// <summary>One instance field of a type with its offset and inline width.</summary>
    private readonly record struct Placement(FieldAnalysisContext Field, TypeAnalysisContext FieldType, long Offset, int Size);

    private const int MaxNestingDepth = 16;

    #region Fields at offsets

    /// <summary>
    /// The field of <paramref name="type"/> that starts exactly at <paramref name="offset"/>: an instance field
    /// (including inherited ones of reference types), or with <paramref name="isStatic"/> a static field at that offset
    /// of the class's static storage. Pointers and by-refs to structs resolve against their element type.
    /// </summary>
    public static FieldAnalysisContext? FindFieldAtOffset(TypeAnalysisContext? type, long offset, bool isStatic = false)
        => isStatic ? FindStaticFieldAtOffset(type, offset) : Find(type, offset, followNestedStructs: false, throwExceptions: false);

    /// <summary>
    /// As <see cref="FindFieldAtOffset(TypeAnalysisContext?, long, bool)"/>; with <paramref name="followNestedStructs"/>,
    /// an offset inside an embedded struct field (where no field of the type itself starts) resolves to the innermost
    /// field of that struct starting there.
    /// </summary>
    public static FieldAnalysisContext? FindFieldAtOffset(TypeAnalysisContext? type, int offset, bool followNestedStructs)
        => Find(type, offset, followNestedStructs, throwExceptions: false);

    /// <summary>
    /// As <see cref="FindFieldAtOffset(TypeAnalysisContext?, long, bool)"/>; with <paramref name="throwExceptions"/>
    /// a missing field throws a <see cref="DecompilerException"/> instead of returning null.
    /// </summary>
    public static FieldAnalysisContext? FindFieldAtOffset(TypeAnalysisContext? type, int offset, bool throwExceptions, bool followNestedStructs = false)
        => Find(type, offset, followNestedStructs, throwExceptions);

    /// <summary>
    /// As <see cref="FindFieldAtOffset(TypeAnalysisContext?, long, bool)"/>; when <paramref name="instanceOnly"/> is
    /// false, members of embedded structs count too, not only the fields the type itself declares.
    /// </summary>
    public static FieldAnalysisContext? FindFieldAtOffset(TypeAnalysisContext? type, long offset, bool instanceOnly, bool throwExceptions = false)
        => Find(type, offset, followNestedStructs: !instanceOnly, throwExceptions);

    /// <summary>The field starting exactly at <paramref name="offset"/> of the value (unboxed for value types) of <paramref name="owner"/>.</summary>
    public static FieldAnalysisContext? FindValueFieldAtExactOffset(TypeAnalysisContext owner, long offset)
        => Find(owner, offset, followNestedStructs: false, throwExceptions: false);

    /// <summary>
    /// For a generic type (definition or instance) whose field offsets the metadata does not fix, the field at
    /// <paramref name="offset"/> of the layout computed for it, as observed from <paramref name="method"/>. Null for
    /// other types, and where the computed layout had to assume widths for open type parameters before that offset.
    /// </summary>
    public static FieldAnalysisContext? FindObservedGenericFieldAtOffset(MethodAnalysisContext method, TypeAnalysisContext? type, long offset)
    {
        type = Unwrap(type);
        if (type == null || !GenericFieldLayout.NeedsComputedLayout(type))
            return null;

        if (GenericFieldLayout.FirstStoodInFieldOffset(type) is { } stoodIn && offset > stoodIn)
            return null;

        return Placements(type, 0).Where(p => p.Offset == offset).Select(p => p.Field).FirstOrDefault();
    }

    /// <summary>
    /// The chain of fields from <paramref name="type"/> down to the field that starts at <paramref name="offset"/> and is
    /// read as a whole by an access of <paramref name="width"/> bytes: a field of that width, a struct no wider than the
    /// access, or a scalar. Embedded structs wider than the access, or containing the offset, are descended into.
    /// </summary>
    public static bool TryFindLeafFieldPath(TypeAnalysisContext? type, long offset, int width, MethodAnalysisContext method, out IReadOnlyList<FieldAnalysisContext> path)
    {
        var result = new List<FieldAnalysisContext>();
        path = result;
        type = Unwrap(type);

        for (var depth = 0; type != null && depth < MaxNestingDepth; depth++)
        {
            if (Containing(type, offset) is not { } placement)
                return false;

            result.Add(placement.Field);
            var relative = offset - placement.Offset;
            var container = IsContainer(placement.FieldType);

            if (relative == 0 && (width <= 0 || placement.Size == width || !container || placement.Size < width))
                return true;

            if (!container)
                return false;

            type = placement.FieldType;
            offset = relative;
        }

        return false;
    }

    /// <summary>
    /// The chain of fields from <paramref name="type"/> down to the innermost field covering
    /// [<paramref name="offset"/>, <paramref name="offset"/> + <paramref name="width"/>). Stops at a field exactly that
    /// wide starting at the offset, or at the deepest field that still covers the start of the access.
    /// </summary>
    public static bool TryFindNestedFieldAtOffset(TypeAnalysisContext? type, int offset, int width, MethodAnalysisContext method, out IReadOnlyList<FieldAnalysisContext> containing)
    {
        var result = new List<FieldAnalysisContext>();
        containing = result;
        type = Unwrap(type);
        long at = offset;

        for (var depth = 0; type != null && depth < MaxNestingDepth; depth++)
        {
            if (Containing(type, at) is not { } placement || at + Math.Max(width, 1) > placement.Offset + Math.Max(placement.Size, 1))
                break;

            result.Add(placement.Field);
            var relative = at - placement.Offset;
            if (relative == 0 && placement.Size == width || !IsContainer(placement.FieldType))
                break;

            type = placement.FieldType;
            at = relative;
        }

        return result.Count > 0;
    }

    private static FieldAnalysisContext? Find(TypeAnalysisContext? type, long offset, bool followNestedStructs, bool throwExceptions)
    {
        type = Unwrap(type);
        FieldAnalysisContext? found = null;

        if (type != null && offset >= 0)
        {
            var placements = Placements(type, 0);
            found = placements.Where(p => p.Offset == offset).Select(p => p.Field).FirstOrDefault();

            for (var depth = 0; found == null && followNestedStructs && depth < MaxNestingDepth; depth++)
            {
                var container = placements.FirstOrDefault(p => IsContainer(p.FieldType) && p.Offset < offset && offset < p.Offset + p.Size);
                if (container.Field == null)
                    break;

                offset -= container.Offset;
                placements = Placements(container.FieldType, 0);
                found = placements.Where(p => p.Offset == offset).Select(p => p.Field).FirstOrDefault();
            }
        }

        if (found == null && throwExceptions)
            throw new DecompilerException($"No field at offset 0x{offset:X} of {type?.FullName ?? "an unknown type"}");

        return found;
    }

    private static FieldAnalysisContext? FindStaticFieldAtOffset(TypeAnalysisContext? type, long offset)
    {
        if (type == null || GenericFieldLayout.NeedsComputedLayout(type) && type is not GenericInstanceTypeAnalysisContext)
            return null;

        if (type is GenericInstanceTypeAnalysisContext instance)
        {
            var layout = GenericFieldLayout.StaticLayoutOf(type) ?? OwnGenericStaticInitializerRecovery.ReferenceFields(instance, false)
                ?? InvariantGenericStaticLayout.ReferenceParameterStorage(instance);
            var placement = layout?.FirstOrDefault(p => p.Offset == offset);
            return placement is { DefinitionField: { } definitionField } ? ToInstanceField(instance, definitionField) : null;
        }

        return type.Fields.FirstOrDefault(field => field.IsStatic && !field.Attributes.HasFlag(FieldAttributes.Literal)
                                                   && TryGetOffset(field, out var at) && at == offset);
    }

    /// <summary>The placement covering <paramref name="offset"/>, preferring one that starts there.</summary>
    private static Placement? Containing(TypeAnalysisContext type, long offset)
    {
        Placement? covering = null;
        foreach (var placement in Placements(type, 0))
        {
            if (placement.Offset == offset)
                return placement;
            if (covering == null && placement.Offset < offset && offset < placement.Offset + placement.Size)
                covering = placement;
        }

        return covering;
    }

    /// <summary>The instance fields of <paramref name="type"/>, inherited ones included for reference types.</summary>
    private static List<Placement> Placements(TypeAnalysisContext type, int depth)
    {
        var result = new List<Placement>();
        if (depth > MaxNestingDepth)
            return result;

        var pointerSize = type.AppContext.Binary.PointerSizeBytes;

        if (GenericFieldLayout.NeedsComputedLayout(type))
        {
            if (GenericFieldLayout.Get(type) is { } layout)
            {
                var instance = type as GenericInstanceTypeAnalysisContext;
                foreach (var placement in layout.Fields)
                {
                    var field = instance != null ? ToInstanceField(instance, placement.DefinitionField) : placement.DefinitionField;
                    result.Add(new Placement(field, placement.FieldType, placement.Offset, placement.Size));
                }
            }
        }
        else
        {
            foreach (var field in type.Fields)
            {
                if (field.IsStatic || field.Attributes.HasFlag(FieldAttributes.Literal) || !TryGetOffset(field, out var offset))
                    continue;

                TypeAnalysisContext fieldType;
                try
                {
                    fieldType = field.FieldType;
                }
                catch (Exception)
                {
                    continue;
                }

                result.Add(new Placement(field, fieldType, offset, InlineSize(fieldType, pointerSize)));
            }
        }

        if (!type.IsValueType && type.BaseType is { } baseType && !ReferenceEquals(baseType, type))
            result.AddRange(Placements(baseType, depth + 1));

        return result;
    }

    private static FieldAnalysisContext ToInstanceField(GenericInstanceTypeAnalysisContext instance, FieldAnalysisContext definitionField)
    {
        foreach (var field in instance.Fields)
            if (ReferenceEquals(field, definitionField) || field is ConcreteGenericFieldAnalysisContext concrete && ReferenceEquals(concrete.BaseFieldContext, definitionField))
                return field;

        try
        {
            return definitionField.MakeConcreteGenericField(instance.GenericArguments);
        }
        catch (Exception)
        {
            return definitionField;
        }
    }

    private static bool TryGetOffset(FieldAnalysisContext field, out long offset)
    {
        try
        {
            offset = field.Offset;
        }
        catch (Exception)
        {
            offset = field.BackingData?.FieldOffset ?? -1;
        }

        return offset >= 0;
    }

    /// <summary>By-refs and pointers to value types are resolved against the value type.</summary>
    private static TypeAnalysisContext? Unwrap(TypeAnalysisContext? type) => type switch
    {
        // `ref int` (or int*) points at the number itself: its element has no field to read there.
        WrappedTypeAnalysisContext { ElementType: { IsValueType: true } element } when IsScalarPrimitive(element) || element.IsEnumType => null,
        ByRefTypeAnalysisContext { ElementType: { IsValueType: true } element } => element,
        PointerTypeAnalysisContext { ElementType: { IsValueType: true } element } => element,
        RuntimeClassTypeAnalysisContext => null,
        _ => type
    };

    /// <summary>A struct that has fields of its own: not a primitive, not an enum.</summary>
    private static bool IsContainer(TypeAnalysisContext type)
        => type.IsValueType && !type.IsEnumType && !IsScalarPrimitive(type)
           && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;

    #endregion

    #region Sizes

    /// <summary>True for the primitive scalars: bool, char, the integers, float, double and native ints.</summary>
    public static bool IsScalarPrimitive(TypeAnalysisContext? type) => type?.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN
        or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1
        or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4
        or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8
        or Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8 or Il2CppTypeEnum.IL2CPP_TYPE_I
        or Il2CppTypeEnum.IL2CPP_TYPE_U;

    /// <summary>Bytes <paramref name="field"/> occupies inline in its owner; 0 when unknown.</summary>
    public static int EstimateFieldSize(FieldAnalysisContext? field, int pointerSize)
        => field == null ? 0 : EstimateInstanceFieldSize(field.FieldType, pointerSize);

    /// <summary>Bytes a field of <paramref name="type"/> occupies inline in an instance; open type parameters stand in as pointers.</summary>
    public static int EstimateInstanceFieldSize(TypeAnalysisContext? type, int pointerSize)
    {
        if (type == null)
            return 0;
        if (type is GenericParameterTypeAnalysisContext)
            return pointerSize;
        return InlineSize(type, pointerSize);
    }

    /// <summary>Bytes of a value of <paramref name="type"/>: the unboxed size of a value type, a pointer for reference types; 0 when unknown.</summary>
    public static int EstimateStructSize(TypeAnalysisContext? type, int pointerSize)
        => type == null ? 0 : InlineSize(type, pointerSize);

    /// <summary>
    /// True if an access of <paramref name="width"/> bytes at the start of <paramref name="field"/> reads or writes that
    /// field: the whole scalar or reference, or a leading part of a struct. An unknown width (0) fits.
    /// </summary>
    public static bool AccessFitsField(FieldAnalysisContext? field, int width, MethodAnalysisContext method)
    {
        if (field == null)
            return false;
        if (width <= 0)
            return true;

        var size = EstimateFieldSize(field, method.AppContext.Binary.PointerSizeBytes);
        if (size <= 0)
            return false;

        return IsContainer(field.FieldType) ? width <= size : width == size;
    }

    private static int InlineSize(TypeAnalysisContext type, int pointerSize)
        => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out var size, out _) ? size : 0;

    #endregion

    #region Metadata globals

    /// <summary>The method a metadata global slot (a <c>MethodInfo*</c> usage) holds, or null.</summary>
    public static MethodAnalysisContext? ResolveMethodMetadataSlot(MethodAnalysisContext method, ulong slot)
    {
        var app = method.AppContext;
        try
        {
            if (app.LibCpp2IlContext.GetAnyGlobalByAddress(slot) is not { IsValid: true, Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef } usage)
                return null;
            return app.ResolveContextForMethod(usage);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The type a metadata global slot (an <c>Il2CppClass*</c> or <c>Il2CppType*</c> usage) holds, or null.</summary>
    public static TypeAnalysisContext? ResolveTypeMetadataSlot(MethodAnalysisContext method, ulong slot)
    {
        var app = method.AppContext;
        try
        {
            if (app.LibCpp2IlContext.GetAnyGlobalByAddress(slot) is not { IsValid: true, Type: MetadataUsageType.TypeInfo or MetadataUsageType.Type } usage)
                return null;
            return Il2CppTypeToContext.ResolveIl2CppType(app, usage.AsType());
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// True if <paramref name="incomingMethodInfo"/> is the hidden <c>MethodInfo*</c> argument of a generic method,
    /// live on entry and never redefined: reads through it address the runtime method structure, not managed fields.
    /// </summary>
    public static bool IsIncomingGenericMethodInfo(LocalVariable incomingMethodInfo, MethodAnalysisContext context, IEnumerable<Instruction> instructions)
    {
        if (!incomingMethodInfo.IsMethodInfo)
            return false;

        var generic = context is ConcreteGenericMethodAnalysisContext || context.GenericParameters.Count > 0
                      || context.DeclaringType?.GenericParameters.Count > 0;
        if (!generic)
            return false;

        if (!context.ParameterLocals.Contains(incomingMethodInfo) && incomingMethodInfo.Register.Version != -1)
            return false;

        return !instructions.Any(instruction => ReferenceEquals(instruction.Destination, incomingMethodInfo));
    }

    /// <summary>
    /// True if <paramref name="candidate"/>, found on the generic bound of <paramref name="receiver"/>'s type, can be
    /// named in IL from <paramref name="context"/>: an instance field declared on the receiver's type or one of its
    /// bases, visible from the context, and for a store not read-only outside the declaring type's constructors.
    /// </summary>
    public static bool CanNameGenericBoundField(FieldAnalysisContext candidate, LocalVariable receiver, MethodAnalysisContext context, bool isStore)
    {
        if (candidate.IsStatic || candidate.Attributes.HasFlag(FieldAttributes.Literal))
            return false;

        if (!AddressExpressionRecovery.IsVisibleFrom(candidate, context))
            return false;

        if (isStore && candidate.Attributes.HasFlag(FieldAttributes.InitOnly)
                    && !(context.Name == ".ctor" && ReferenceEquals(context.DeclaringType, candidate.DeclaringType)))
            return false;

        var receiverType = Unwrap(receiver.Type);
        if (receiverType == null)
            return false;

        var declaring = candidate.DeclaringType;
        if (receiverType is GenericParameterTypeAnalysisContext)
            return true;

        return receiverType.IsAssignableTo(declaring)
               || declaring is GenericInstanceTypeAnalysisContext declaredInstance
               && Ancestors(receiverType).Any(a => a is GenericInstanceTypeAnalysisContext ai && ReferenceEquals(ai.GenericType, declaredInstance.GenericType)
                                                || ReferenceEquals(a, declaredInstance.GenericType));
    }

    private static IEnumerable<TypeAnalysisContext> Ancestors(TypeAnalysisContext type)
    {
        var seen = new HashSet<TypeAnalysisContext>();
        for (var current = type; current != null && seen.Add(current); current = current.BaseType)
            yield return current;
    }

    #endregion

    #region Memory operands to fields

    /// <summary>
    /// Rewrites fixed-offset memory accesses through typed locals into field references: <c>[obj+off]</c> on a local
    /// of a class type (or a pointer/by-ref to a struct) becomes a <see cref="FieldReference"/> on that local, an access
    /// inside an embedded struct becomes a child reference of the struct's field, and accesses through an already
    /// resolved struct field become its children. Also resolves addresses taken of such accesses. Only accesses whose
    /// width fits the field are rewritten. Returns true if anything changed.
    /// </summary>
    public static bool ResolveFieldOffsets(MethodAnalysisContext method, List<Instruction> instructions)
    {
        var changed = false;

        foreach (var instruction in instructions)
        {
            if (instruction.OpCode is OpCode.Phi or OpCode.Nop)
                continue;

            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                // The target of a call is the callee, not a memory access to name.
                if (i == 0 && (instruction.IsCall || instruction.OpCode == OpCode.IndirectCall))
                    continue;

                switch (instruction.Operands[i])
                {
                    case MemoryOperand memory when TryResolveStatic(method, memory, instructions) is { } staticField:
                        instruction.Operands[i] = staticField;
                        changed = true;
                        break;
                    case MemoryOperand memory when TryResolve(method, memory, instructions) is { } reference:
                        instruction.Operands[i] = reference;
                        changed = true;
                        break;
                    case AddressOfOperand { Value: MemoryOperand addressed } address when TryResolve(method, addressed, instructions, addressOnly: true) is { } addressedField:
                        address.Value = addressedField;
                        changed = true;
                        break;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// A read or write of a static field: <c>[statics+off]</c> where <c>statics</c> is a local defined once as
    /// <c>klass->static_fields</c> of a class literal (or a local holding one).
    /// </summary>
    private static FieldAnalysisContext? TryResolveStatic(MethodAnalysisContext method, MemoryOperand memory, List<Instruction> instructions)
    {
        if (memory is not { Base: LocalVariable statics, Index: null, Scale: 0, Addend: >= 0 })
            return null;
        var definitions = instructions.Where(row => ReferenceEquals(row.Destination, statics)).Take(2).ToList();
        if (definitions is not [{ OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [_, MemoryOperand { Index: null, Scale: 0 } pointer] }]
            || pointer.ValueSize != method.AppContext.Binary.PointerSizeBytes || pointer.Addend is < 0 or > uint.MaxValue
            || !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)pointer.Addend, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit))
            return null;
        var owner = pointer.Base switch
        {
            LocalVariable { Type: RuntimeClassTypeAnalysisContext runtimeClass } => runtimeClass.RepresentedType,
            TypeAnalysisContext type => type,
            _ => null,
        };
        var field = FindStaticFieldAtOffset(owner, memory.Addend);
        return AccessFitsField(field, memory.ValueSize, method) ? field : null;
    }

    private static FieldReference? TryResolve(MethodAnalysisContext method, MemoryOperand memory, List<Instruction> instructions, bool addressOnly = false)
    {
        if (memory.Index != null || memory.Scale != 0 || memory.Addend < 0 || memory.Addend > int.MaxValue)
            return null;

        var pointerSize = method.AppContext.Binary.PointerSizeBytes;

        switch (memory.Base)
        {
            case LocalVariable { Type: { } localType } local:
            {
                if (local.IsMethodInfo || localType is RuntimeClassTypeAnalysisContext or GenericParameterTypeAnalysisContext
                        or SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext
                    || localType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U or Il2CppTypeEnum.IL2CPP_TYPE_ENUM
                        or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT || IsScalarPrimitive(localType))
                    return null;

                var owner = Unwrap(localType);
                if (owner == null || owner is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
                    return null;

                return Build(owner, memory, local, null, (int)memory.Addend, pointerSize, method, addressOnly);
            }
            case FieldReference { Field.FieldType: { } parentType } parent when memory.Addend != 0 && IsContainer(parentType):
                return Build(parentType, memory, null, parent, (int)memory.Addend, pointerSize, method, addressOnly);
            default:
                return null;
        }
    }

    /// <summary>The (possibly nested) reference for an access at <paramref name="offset"/> of <paramref name="owner"/>.</summary>
    private static FieldReference? Build(TypeAnalysisContext owner, MemoryOperand memory, LocalVariable? local, FieldReference? parent,
        int offset, int pointerSize, MethodAnalysisContext method, bool addressOnly)
    {
        // Offsets of references are relative to the root local; a child under a parent adds the parent's offset.
        var rootOffset = parent?.Offset ?? 0;
        var width = memory.ValueSize;

        if (!TryFindLeafFieldPath(owner, offset, width, method, out var path) || path.Count == 0)
            return null;

        var leaf = path[^1];
        if (leaf.IsStatic || !addressOnly && !AccessFitsField(leaf, width, method))
            return null;

        FieldReference? current = parent;
        var type = owner;
        var cumulative = (long)rootOffset;
        foreach (var field in path)
        {
            if (!TryGetOffsetIn(type, field, out var fieldOffset))
                return null;

            cumulative += fieldOffset;
            current = new FieldReference(field, current == null ? local : null, (int)cumulative, current)
            {
                ResolvedAgainst = type
            };
            type = field.FieldType;
        }

        current!.Origin = memory;
        current.NativeWidth = width;
        return current;
    }

    private static bool TryGetOffsetIn(TypeAnalysisContext owner, FieldAnalysisContext field, out long offset)
    {
        foreach (var placement in Placements(Unwrap(owner) ?? owner, 0))
        {
            if (ReferenceEquals(placement.Field, field))
            {
                offset = placement.Offset;
                return true;
            }
        }

        offset = 0;
        return false;
    }

    #endregion

    #region Ambiguous calls

    private sealed class CandidateIndex
    {
        public readonly Dictionary<ulong, Dictionary<TypeAnalysisContext, List<MethodAnalysisContext>>> ByDeclaringType = new();
    }

    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, CandidateIndex> Indexes = new();

    /// <summary>
    /// Chooses the managed method meant by direct calls to a native address that several methods share (identical
    /// bodies folded by the linker): by the receiver's type for instance methods (the candidates declared on a type the
    /// receiver is assignable to), then by argument types, then by the type the result is stored in. A call whose
    /// candidates narrow to exactly one with the call's arity gets that method as its target. Returns true if any call
    /// was resolved.
    /// </summary>
    public static bool ResolveAmbiguousCalls(MethodAnalysisContext method, List<Instruction> instructions)
    {
        var counters = AmbiguityProbe.Enabled ? AmbiguityProbe.NewLocal() : null;
        var started = AmbiguityProbe.Timing ? Stopwatch.GetTimestamp() : 0;
        var changed = false;
        var app = method.AppContext;

        Count(counters, AmbiguityProbe.Counter.Invocations);

        foreach (var instruction in instructions)
        {
            if (instruction.OpCode is not (OpCode.Call or OpCode.CallVoid) || instruction.Operands.Count == 0)
                continue;

            Count(counters, AmbiguityProbe.Counter.CallInstructions);
            if (instruction.Operands[0] is not ulong target)
                continue;

            Count(counters, AmbiguityProbe.Counter.NumericTargets);
            if (!app.MethodsByAddress.TryGetValue(target, out var candidates) || candidates.Count < 2)
            {
                Count(counters, AmbiguityProbe.Counter.SingleOrMissing);
                continue;
            }

            Count(counters, AmbiguityProbe.Counter.AmbiguousSites);
            Count(counters, AmbiguityProbe.Counter.CandidateSum, candidates.Count);
            Count(counters, Bucket(candidates.Count));

            var chosen = Choose(instruction, target, candidates, app, counters);
            if (chosen == null)
                continue;

            instruction.Operands[0] = chosen;
            changed = true;
            Count(counters, AmbiguityProbe.Counter.Resolved);
        }

        if (counters != null)
            AmbiguityProbe.Flush(counters);
        if (AmbiguityProbe.Timing)
            AmbiguityProbe.AddTicks(Stopwatch.GetTimestamp() - started);

        return changed;
    }

    private static MethodAnalysisContext? Choose(Instruction call, ulong target, List<MethodAnalysisContext> candidates, ApplicationAnalysisContext app, long[]? counters)
    {
        var first = call.OpCode == OpCode.Call ? 2 : 1;
        var arguments = call.Operands.Skip(first).TakeWhile(operand => operand is not string marker || !marker.StartsWith('$')).ToList();

        if (SharedInstance(candidates, arguments) is { } unified)
            return unified;

        // Generic instances' code takes the hidden MethodInfo* after the declared arguments.
        IEnumerable<MethodAnalysisContext> matching = candidates.Where(c => (c.IsStatic ? 0 : 1) + c.Parameters.Count is var arity
            && (arity == arguments.Count || c is ConcreteGenericMethodAnalysisContext && arity + 1 == arguments.Count));

        var allStatic = candidates.All(c => c.IsStatic);
        if (allStatic)
        {
            Count(counters, AmbiguityProbe.Counter.AllStaticSites);
            Count(counters, AmbiguityProbe.Counter.AllStaticCandidateSum, candidates.Count);
        }

        if (candidates[0].IsStatic)
        {
            Count(counters, AmbiguityProbe.Counter.Candidate0Static);
            Count(counters, AmbiguityProbe.Counter.Candidate0StaticSum, candidates.Count);
        }

        if (!allStatic)
        {
            // Instance candidates are told apart by the receiver's type.
            if (arguments.Count == 0 || arguments[0] is not LocalVariable { Type: { } receiverType })
            {
                Count(counters, AmbiguityProbe.Counter.NoTypedReceiver);
                return null;
            }

            var indexed = IndexedByReceiver(app, target, candidates, receiverType);
            if (AmbiguityProbe.Verifying)
            {
                var scanned = candidates.Where(c => !c.IsStatic && c.DeclaringType != null && receiverType.IsAssignableTo(c.DeclaringType)).ToList();
                if (!scanned.ToHashSet().SetEquals(indexed))
                    AmbiguityProbe.RecordMismatch($"{receiverType.FullName} @ {candidates.Count} candidates: indexed {indexed.Count}, scanned {scanned.Count}");
            }

            if (indexed.Count == 0)
            {
                Count(counters, AmbiguityProbe.Counter.IndexEmptySkip);
                return null;
            }

            matching = matching.Where(indexed.Contains);
        }
        else
        {
            Count(counters, AmbiguityProbe.Counter.StaticPathWalked);
        }

        var remaining = matching.ToList();

        if (remaining.Count > 1)
        {
            // Argument types that are known must be assignable to the parameter types.
            Count(counters, AmbiguityProbe.Counter.ExamsExact);
            var byArguments = remaining.Where(c => ArgumentsFit(c, arguments)).ToList();
            if (byArguments.Count > 0)
                remaining = byArguments;

            if (remaining.Count == 1 && allStatic)
                Count(counters, AmbiguityProbe.Counter.StaticResolved);
        }

        if (remaining.Count > 1 && call.OpCode == OpCode.Call && call.Operands[1] is LocalVariable { Type: { } resultType })
        {
            var byReturn = remaining.Where(c => !c.IsVoid && SameOrAssignable(c.ReturnType, resultType)).ToList();
            if (byReturn.Count == 1)
            {
                Count(counters, AmbiguityProbe.Counter.ReturnTypeResolved);
                remaining = byReturn;
            }
        }

        if (remaining.Count == 1)
            return remaining[0];

        if (remaining.Count > 1)
            Count(counters, AmbiguityProbe.Counter.TooManyMatches);
        return null;
    }

    /// <summary>
    /// Instances of one generic method registered at one shared body (System.Object for reference types, the fully
    /// shared placeholder): the argument types name the instance the call means
    /// (<see cref="SharedGenericUnification.Recover"/> on the canonical one). The call may pass the hidden MethodInfo*
    /// after the declared arguments. Null when the candidates are not such a set or the arguments name no instance.
    /// </summary>
    private static MethodAnalysisContext? SharedInstance(List<MethodAnalysisContext> candidates, List<object> arguments)
    {
        if (candidates.Any(c => c is not ConcreteGenericMethodAnalysisContext))
            return null;
        var concretes = candidates.Cast<ConcreteGenericMethodAnalysisContext>().ToList();
        var definition = concretes[0].BaseMethodContext;
        var arity = (definition.IsStatic ? 0 : 1) + definition.Parameters.Count;
        if (concretes.Any(c => !ReferenceEquals(c.BaseMethodContext, definition)) || arguments.Count != arity && arguments.Count != arity + 1)
            return null;

        var canonical = concretes.Where(c => c.MethodGenericParameters.Any(SharedGenericUnification.IsSharedCanonical)).ToList();
        if (canonical.Count != 1)
            return null;
        var types = arguments.Skip(definition.IsStatic ? 0 : 1).Take(definition.Parameters.Count).Select(SharedGenericUnification.TypeOf).ToList();
        return SharedGenericUnification.Recover(canonical[0], types, out _);
    }

    /// <summary>The instance candidates at <paramref name="target"/> declared on a type <paramref name="receiverType"/> is assignable to.</summary>
    private static List<MethodAnalysisContext> IndexedByReceiver(ApplicationAnalysisContext app, ulong target, List<MethodAnalysisContext> candidates, TypeAnalysisContext receiverType)
    {
        var index = Indexes.GetValue(app, static _ => new CandidateIndex());
        Dictionary<TypeAnalysisContext, List<MethodAnalysisContext>> byType;
        lock (index)
        {
            if (!index.ByDeclaringType.TryGetValue(target, out byType!))
            {
                byType = new Dictionary<TypeAnalysisContext, List<MethodAnalysisContext>>();
                foreach (var candidate in candidates)
                {
                    if (candidate.IsStatic || candidate.DeclaringType is not { } declaring)
                        continue;
                    if (!byType.TryGetValue(declaring, out var list))
                        byType[declaring] = list = new List<MethodAnalysisContext>();
                    list.Add(candidate);
                }

                index.ByDeclaringType[target] = byType;
            }
        }

        var result = new List<MethodAnalysisContext>();
        foreach (var (declaring, methods) in byType)
            if (receiverType.IsAssignableTo(declaring))
                result.AddRange(methods);
        return result;
    }

    private static bool ArgumentsFit(MethodAnalysisContext candidate, List<object> arguments)
    {
        var offset = candidate.IsStatic ? 0 : 1;
        for (var i = 0; i < candidate.Parameters.Count && i + offset < arguments.Count; i++)
        {
            if (arguments[i + offset] is not LocalVariable { Type: { } argumentType })
                continue;

            TypeAnalysisContext parameterType;
            try
            {
                parameterType = candidate.Parameters[i].ParameterType;
            }
            catch (Exception)
            {
                return false;
            }

            if (!SameOrAssignable(argumentType, parameterType))
                return false;
        }

        return true;
    }

    private static bool SameOrAssignable(TypeAnalysisContext actual, TypeAnalysisContext expected)
    {
        if (expected is GenericParameterTypeAnalysisContext || actual is GenericParameterTypeAnalysisContext)
            return true;
        if (ReferenceEquals(actual, expected) || actual.FullName == expected.FullName)
            return true;
        if (IsScalarPrimitive(actual) && IsScalarPrimitive(expected))
            return EstimateStructSize(actual, 8) == EstimateStructSize(expected, 8);
        return !actual.IsValueType && !expected.IsValueType && actual.IsAssignableTo(expected);
    }

    /// <summary>
    /// How the return types of several candidates for one call relate to what the call's result is used as:
    /// <c>distinct return types;result type;candidates returning it</c>.
    /// </summary>
    public static string DescribeReturnTypeResidue(MethodAnalysisContext context, Instruction instruction, IReadOnlyList<MethodAnalysisContext> candidates)
    {
        var returnTypes = new HashSet<string>();
        foreach (var candidate in candidates)
        {
            try
            {
                returnTypes.Add(candidate.ReturnType.FullName);
            }
            catch (Exception)
            {
                returnTypes.Add("?");
            }
        }

        var result = instruction.OpCode == OpCode.Call && instruction.Operands.Count > 1 ? instruction.Operands[1] as LocalVariable : null;
        if (result?.Type is not { } resultType)
            return $"{returnTypes.Count};-;-";

        var agreeing = candidates.Count(candidate =>
        {
            try
            {
                return !candidate.IsVoid && SameOrAssignable(candidate.ReturnType, resultType);
            }
            catch (Exception)
            {
                return false;
            }
        });

        return $"{returnTypes.Count};{resultType.FullName};{agreeing}";
    }

    private static void Count(long[]? counters, AmbiguityProbe.Counter counter, long amount = 1)
    {
        if (counters != null)
            AmbiguityProbe.Add(counters, counter, amount);
    }

    private static AmbiguityProbe.Counter Bucket(int count) => count switch
    {
        <= 2 => AmbiguityProbe.Counter.Bucket2,
        <= 4 => AmbiguityProbe.Counter.Bucket4,
        <= 16 => AmbiguityProbe.Counter.Bucket16,
        <= 64 => AmbiguityProbe.Counter.Bucket64,
        <= 256 => AmbiguityProbe.Counter.Bucket256,
        <= 1024 => AmbiguityProbe.Counter.Bucket1024,
        _ => AmbiguityProbe.Counter.BucketHuge
    };

    #endregion
}
