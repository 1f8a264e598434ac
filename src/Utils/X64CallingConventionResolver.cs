using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Where the Windows x64 calling convention puts the native arguments of a managed method: the
/// first four arguments in rcx, rdx, r8 and r9 (a float or double in xmm0..xmm3 instead, by
/// position), the rest on the stack above the callee's 32-byte home area. A value type returns in
/// rax when it is 1, 2, 4 or 8 bytes and otherwise through a buffer the caller passes first.
/// </summary>
public static class X64CallingConventionResolver
{
    private const int PointerSize = 8;

    private static readonly string[] IntegerArgumentRegisters = ["rcx", "rdx", "r8", "r9"];

    /// <summary>
    /// The operand of each native argument of <paramref name="method"/> as seen on entry: the hidden
    /// return buffer (when the method returns through one and <paramref name="includeReturnBuffer"/>),
    /// this, the declared parameters, and the method info pointer. The first four are
    /// <see cref="Register"/>s; later ones are the <see cref="StackOffset"/> of their slot from the
    /// entry stack pointer. A generic return buffer sits after the parameters, just before the method
    /// info.
    /// </summary>
    public static object[] ResolveForManaged(MethodAnalysisContext method, bool includeReturnBuffer = true)
    {
        var floating = new List<bool>();
        if (includeReturnBuffer && IsReturningAnOversizedStructure(method))
            floating.Add(false);
        if (!method.IsStatic)
            floating.Add(false);
        foreach (var parameter in method.Parameters)
            floating.Add(IsFloatingPoint(parameter.ParameterType));
        if (includeReturnBuffer && UsesGenericReturnBuffer(method))
            floating.Add(false);
        floating.Add(false);

        var operands = new object[floating.Count];
        for (var position = 0; position < operands.Length; position++)
            operands[position] = ArgumentOperand(position, floating[position], true);
        return operands;
    }

    /// <summary>
    /// The operand of native argument <paramref name="position"/>: a register for the first four,
    /// otherwise the stack slot, from the entry stack pointer when <paramref name="atEntry"/> or
    /// from the stack pointer at the call.
    /// </summary>
    internal static object ArgumentOperand(int position, bool floatingPoint, bool atEntry)
    {
        if (position < IntegerArgumentRegisters.Length)
            return new Register(null, floatingPoint ? "xmm" + position : IntegerArgumentRegisters[position]);
        return new StackOffset(GetMicrosoftStackArgumentOffset(position, atEntry), PointerSize);
    }

    /// <summary>
    /// The stack-pointer offset of native argument <paramref name="index"/>'s slot (its home slot for
    /// the first four): from the stack pointer at the call, or from the entry stack pointer, which is
    /// 8 lower because the call pushed the return address.
    /// </summary>
    public static int GetMicrosoftStackArgumentOffset(int index, bool atEntry)
        => index * PointerSize + (atEntry ? PointerSize : 0);

    /// <summary>
    /// Whether the value passes in a vector register: float and double.
    /// </summary>
    internal static bool IsFloatingPoint(TypeAnalysisContext? type)
        => type?.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8;

    /// <summary>
    /// Whether the method returns a value type that does not fit rax (not 1, 2, 4 or 8 bytes), so the
    /// caller passes a buffer for it as the first native argument.
    /// </summary>
    public static bool IsReturningAnOversizedStructure(MethodAnalysisContext method)
    {
        var type = method.ReturnType;
        if (type is null || method.IsVoid || !type.IsValueType || type.IsEnumType)
            return false;
        if (type.Type is >= Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN and <= Il2CppTypeEnum.IL2CPP_TYPE_R8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U
            or Il2CppTypeEnum.IL2CPP_TYPE_PTR or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR or Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
            return false;
        return GetValueTypeSize(type) is not (1 or 2 or 4 or 8);
    }

    /// <summary>
    /// Whether the method's return type is a generic parameter (or the fully shared placeholder of a fully
    /// shared instance), which shared code returns through a buffer the caller passes since its size is not
    /// known when the code is compiled.
    /// </summary>
    public static bool UsesGenericReturnBuffer(MethodAnalysisContext method)
        => !method.IsVoid && (method.ReturnType?.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR
            || method.ReturnType is { Namespace: "Unity.IL2CPP.Metadata", Name: "__Il2CppFullySharedGenericType" });

    /// <summary>
    /// The size of a value of <paramref name="type"/> stored inline: the primitive's width, a
    /// pointer for a reference, the instance size less the object header for a value type. 0 when
    /// unknown. The caller's file and line are for diagnostics only.
    /// </summary>
    public static int GetValueTypeSize(this TypeAnalysisContext type, [CallerFilePath] string callerFile = "", [CallerLineNumber] int callerLine = 0)
        => GetValueTypeSize(type, PointerSize);

    /// <summary>
    /// The size of a value of <paramref name="type"/> stored inline with pointers of
    /// <paramref name="pointerSize"/> bytes. 0 when unknown.
    /// </summary>
    public static int GetValueTypeSize(this TypeAnalysisContext type, int pointerSize)
    {
        if (type is null || type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
            return 0;
        if (type.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
            return pointerSize;
        if (GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out var size, out _))
            return size;
        if (type.IsValueType && type.Definition is { } definition && definition.InstanceSize > (uint)(2 * pointerSize))
            return (int)definition.InstanceSize - 2 * pointerSize;
        return type.IsValueType ? 0 : pointerSize;
    }

    /// <summary>
    /// The size of a value of <paramref name="type"/> passed by value: as <see cref="GetValueTypeSize(TypeAnalysisContext, int)"/>.
    /// </summary>
    public static int GetByValueSize(TypeAnalysisContext type) => GetValueTypeSize(type, PointerSize);

    /// <summary>
    /// The inline size of a value of <paramref name="type"/>, or null when its layout is unknown.
    /// </summary>
    public static int? TryGetInstanceInlineSize(TypeAnalysisContext type, int pointerSize)
        => GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointerSize, 0, false, out var size, out _) ? size : null;

    /// <summary>
    /// The underlying integral type of an enum, or null when <paramref name="type"/> is no enum or
    /// its underlying type cannot be found.
    /// </summary>
    public static TypeAnalysisContext? TryGetEnumUnderlyingType(this TypeAnalysisContext? type)
    {
        if (type is null || !type.IsEnumType)
            return null;

        try
        {
            if (type.EnumUnderlyingType is { } underlying && !ReferenceEquals(underlying, type))
                return underlying;
        }
        catch (Exception)
        {
            // Falls back to the instance field below.
        }

        return type.Fields.FirstOrDefault(field => !field.IsStatic)?.FieldType;
    }
}
