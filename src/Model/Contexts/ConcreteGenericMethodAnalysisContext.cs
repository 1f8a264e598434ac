using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A generic method, or a method of a generic type, instantiated over type arguments: either one the binary registers
/// (made from its <see cref="MethodRef"/>, with its own native body) or one the analysis makes from a base method and
/// arguments. Its declaring type, parameter types and return type are the base method's, instantiated.
/// </summary>
public partial class ConcreteGenericMethodAnalysisContext : MethodAnalysisContext
{
    public MethodAnalysisContext BaseMethodContext { get; }

    /// <summary>The binary's registration this instance comes from; null for instances the analysis made.</summary>
    public Cpp2IlMethodRef? MethodRef { get; }

    public override IReadOnlyList<TypeAnalysisContext> TypeGenericParameters { get; }

    public override IReadOnlyList<TypeAnalysisContext> MethodGenericParameters { get; }

    private TypeAnalysisContext? _returnType;

    /// <summary>The instance a registration of the binary stands for (its base method, arguments and native code).</summary>
    public ConcreteGenericMethodAnalysisContext(Cpp2IlMethodRef methodRef, ApplicationAnalysisContext appContext)
        : this(appContext.ResolveContextForMethod(methodRef.BaseMethod)
               ?? throw new System.ArgumentException($"No method context for the base method of {methodRef}", nameof(methodRef)),
            methodRef.TypeGenericParams.Select(t => Il2CppTypeToContext.ResolveIl2CppType(appContext, t)!),
            methodRef.MethodGenericParams.Select(t => Il2CppTypeToContext.ResolveIl2CppType(appContext, t)!),
            methodRef)
    {
    }

    /// <summary><paramref name="baseMethod"/> instantiated over the given arguments for its declaring type's and its own
    /// generic parameters.</summary>
    public ConcreteGenericMethodAnalysisContext(MethodAnalysisContext baseMethod, IEnumerable<TypeAnalysisContext> typeGenericParameters,
        IEnumerable<TypeAnalysisContext> methodGenericParameters)
        : this(baseMethod, typeGenericParameters, methodGenericParameters, null)
    {
    }

    private ConcreteGenericMethodAnalysisContext(MethodAnalysisContext baseMethod, IEnumerable<TypeAnalysisContext> typeGenericParameters,
        IEnumerable<TypeAnalysisContext> methodGenericParameters, Cpp2IlMethodRef? methodRef)
        : base(baseMethod.Definition, baseMethod.AppContext)
    {
        if (baseMethod is ConcreteGenericMethodAnalysisContext concrete)
            baseMethod = concrete.BaseMethodContext;
        BaseMethodContext = baseMethod;
        MethodRef = methodRef;
        TypeGenericParameters = typeGenericParameters.ToArray();
        MethodGenericParameters = methodGenericParameters.ToArray();

        var baseType = baseMethod.DeclaringType;
        DeclaringType = baseType != null && TypeGenericParameters.Count != 0 && TypeGenericParameters.Count == baseType.GenericParameters.Count
            ? baseType.MakeGenericInstanceType(TypeGenericParameters)
            : baseType;

        foreach (var parameter in baseMethod.Parameters)
            Parameters.Add(new ConcreteGenericParameterAnalysisContext(parameter,
                GenericInstantiation.Instantiate(parameter.ParameterType, TypeGenericParameters, MethodGenericParameters), this));
    }

    /// <summary>The registration's code (the shared code for reference-type arguments), 0 for made instances.</summary>
    public override ulong UnderlyingPointer => MethodRef?.GenericVariantPtr ?? 0;

    /// <summary>True when the arguments do not cover every generic parameter of the base method and its declaring type.</summary>
    public bool IsPartialInstantiation
        => TypeGenericParameters.Count != (BaseMethodContext.DeclaringType?.GenericParameters.Count ?? 0)
           || MethodGenericParameters.Count != BaseMethodContext.GenericParameters.Count;

    public override string DefaultName => BaseMethodContext.DefaultName;

    public override TypeAnalysisContext DefaultReturnType
        => _returnType ??= GenericInstantiation.Instantiate(BaseMethodContext.ReturnType, TypeGenericParameters, MethodGenericParameters);

    public override MethodAttributes DefaultAttributes => BaseMethodContext.Attributes;

    public override MethodImplAttributes DefaultImplAttributes => BaseMethodContext.ImplAttributes;

    public override ushort VTableSlot => BaseMethodContext.VTableSlot;

    /// <summary>The method type arguments.</summary>
    public override IReadOnlyList<TypeAnalysisContext> GenericParameters => MethodGenericParameters;
}
