using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Spells a method of the model as the <see cref="IMethodDescriptor"/> a body in a given module calls: the output
/// definition (the method's "AsmResolverMethod" extra data), referenced through its type's own instantiation when that
/// type is generic; for an instance of a generic method or of a method of a generic type, a reference on the
/// instantiated type with the definition's open signature, wrapped in a method specification for method arguments.
/// Also retargets calls to the generic instance their receiver proves.
/// </summary>
public static class ContextToMethodDescriptor
{
    public static IMethodDescriptor ToMethodDescriptor(this MethodAnalysisContext method, ModuleDefinition module)
    {
        var importer = module.GetImporter();
        if (method is ConcreteGenericMethodAnalysisContext concrete)
        {
            var baseMethod = concrete.BaseMethodContext;
            IMethodDefOrRef target = concrete.DeclaringType is GenericInstanceTypeAnalysisContext instance
                ? new MemberReference(new TypeSpecification(instance.ToTypeSignature(module)), baseMethod.Name, OpenSignature(baseMethod, module))
                : Plain(baseMethod, module);
            if (concrete.MethodGenericParameters.Count != 0)
                return importer.ImportMethod(new MethodSpecification(target,
                    new GenericInstanceMethodSignature(concrete.MethodGenericParameters.Select(argument => argument.ToTypeSignature(module)))));
            return importer.ImportMethod(target);
        }

        var plain = Plain(method, module);
        if (method.GenericParameters.Count != 0)
            return importer.ImportMethod(new MethodSpecification(plain, new GenericInstanceMethodSignature(
                method.GenericParameters.Select((_, index) => (TypeSignature)new GenericParameterSignature(module, GenericParameterType.Method, index)))));
        return plain.ContextModule == module ? plain : importer.ImportMethod(plain);
    }

    /// <summary>
    /// The descriptor a <c>callvirt</c> from <paramref name="caller"/> names: the method itself, or, when it overrides a
    /// slot and can't be reached from the caller's type, the declaration of that slot in the nearest base type that can.
    /// </summary>
    public static IMethodDescriptor ToVirtualMethodDescriptor(this MethodAnalysisContext method, ModuleDefinition module, MethodAnalysisContext caller)
    {
        if (caller.DeclaringType is { } from && method.DeclaringType is { } owner && !owner.IsAccessibleTo(from) && method.VTableSlot != ushort.MaxValue)
        {
            for (var type = owner.BaseType; type != null; type = type.BaseType)
            {
                var declaration = type.Methods.FirstOrDefault(candidate => candidate.VTableSlot == method.VTableSlot && candidate.Name == method.Name
                                                                           && candidate.Parameters.Count == method.Parameters.Count);
                if (declaration != null && type.IsAccessibleTo(from))
                    return declaration.ToMethodDescriptor(module);
            }
        }

        return method.ToMethodDescriptor(module);
    }

    /// <summary>The target instantiated over the generic arguments of the field type its receiver is the address of.</summary>
    public static MethodAnalysisContext OnAddressedFieldType(MethodAnalysisContext targetMethod, TypeAnalysisContext fieldType)
        => OnReceiverType(targetMethod, fieldType);

    /// <summary>
    /// <paramref name="method"/> on the generic instance <paramref name="receiverType"/> when that instance is of the
    /// method's own declaring type; the method's own generic arguments stay. Otherwise the method itself.
    /// </summary>
    public static MethodAnalysisContext OnReceiverType(MethodAnalysisContext method, TypeAnalysisContext receiverType)
    {
        while (receiverType is WrappedTypeAnalysisContext { ElementType: { } element } && receiverType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext)
            receiverType = element;
        if (receiverType is not GenericInstanceTypeAnalysisContext instance || method.DeclaringType is null)
            return method;
        var baseMethod = method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;
        var declaringType = baseMethod.DeclaringType!;
        if (!ReferenceEquals(declaringType, instance.GenericType)
            && (declaringType.Definition == null || declaringType.Definition != instance.GenericType.Definition))
            return method;
        if (ReferenceEquals(method.DeclaringType, instance))
            return method;
        return new ConcreteGenericMethodAnalysisContext(baseMethod, instance.GenericArguments, method.MethodGenericParameters);
    }

    /// <summary>
    /// The call retargeted to the generic instance that the field loaded as its receiver has as its type, when that
    /// instance is of the called method's declaring type; otherwise the call as it is.
    /// </summary>
    public static IMethodDescriptor OnLoadedFieldReceiver(IMethodDescriptor call, CilInstruction receiverLoad)
    {
        if (receiverLoad.OpCode.Code is not (CilCode.Ldfld or CilCode.Ldflda or CilCode.Ldsfld or CilCode.Ldsflda)
            || receiverLoad.Operand is not IFieldDescriptor { Signature: { } fieldSignature } field)
            return call;

        var fieldType = fieldSignature.FieldType;
        if (field.DeclaringType is TypeSpecification { Signature: GenericInstanceTypeSignature owner } && !IsSelfInstantiation(owner))
            fieldType = fieldType.InstantiateGenericTypes(GenericContext.FromType(owner));
        if (fieldType is ByReferenceTypeSignature byReference)
            fieldType = byReference.BaseType;
        if (fieldType is not GenericInstanceTypeSignature receiver || receiver.TypeArguments.Any(ContainsGenericParameter))
            return call;

        var method = call is MethodSpecification specification ? specification.Method : call as IMethodDefOrRef;
        if (method?.Signature is not { } signature || method.DeclaringType is not { } declaringType)
            return call;
        var declaredGeneric = declaringType is TypeSpecification { Signature: GenericInstanceTypeSignature declared } ? declared.GenericType : declaringType;
        if (declaredGeneric.FullName != receiver.GenericType.FullName
            || declaringType is TypeSpecification { Signature: { } same } && SignatureComparer.Default.Equals(same, receiver))
            return call;

        var module = method.ContextModule ?? (receiverLoad.Operand as IModuleProvider)?.ContextModule;
        IMethodDefOrRef retargeted = new MemberReference(new TypeSpecification(receiver), method.Name, signature);
        IMethodDescriptor result = call is MethodSpecification generic
            ? new MethodSpecification(retargeted, generic.Signature)
            : retargeted;
        return module is null ? result : module.GetImporter().ImportMethod(result);
    }

    private static bool IsSelfInstantiation(GenericInstanceTypeSignature signature)
        => signature.TypeArguments.Select((argument, index) => argument is GenericParameterSignature { ParameterType: GenericParameterType.Type } parameter && parameter.Index == index).All(x => x);

    private static bool ContainsGenericParameter(TypeSignature signature) => signature switch
    {
        GenericParameterSignature => true,
        GenericInstanceTypeSignature instance => instance.TypeArguments.Any(ContainsGenericParameter),
        TypeSpecificationSignature specification => ContainsGenericParameter(specification.BaseType),
        _ => false,
    };

    /// <summary>The method definition as its module holds it, through its type's own instantiation when that type is generic.</summary>
    private static IMethodDefOrRef Plain(MethodAnalysisContext method, ModuleDefinition module)
    {
        var importer = module.GetImporter();
        if (method.GetExtraData<MethodDefinition>("AsmResolverMethod") is { } definition)
        {
            if (ContextToTypeSignature.SelfInstantiation(definition.DeclaringType, module) is { } self)
                return importer.ImportMethod(new MemberReference(self, definition.Name, definition.Signature));
            return definition.DeclaringModule == module ? definition : importer.ImportMethod(definition);
        }

        var owner = method.DeclaringType!;
        IMemberRefParent parent = owner is GenericInstanceTypeAnalysisContext
            ? new TypeSpecification(owner.ToTypeSignature(module))
            : owner.ToTypeDefOrRef(module);
        return importer.ImportMethod(new MemberReference(parent, method.Name, OpenSignature(method, module)));
    }

    /// <summary>The signature of a method definition: in terms of its type's and its own generic parameters.</summary>
    internal static MethodSignature OpenSignature(MethodAnalysisContext method, ModuleDefinition module)
    {
        if (method.GetExtraData<MethodDefinition>("AsmResolverMethod")?.Signature is { } signature)
            return signature;
        var returnType = method.ReturnType.ToTypeSignature(module);
        var parameterTypes = method.Parameters.Select(parameter => parameter.ParameterType.ToTypeSignature(module)).ToArray();
        var genericCount = method.GenericParameters.Count;
        return method.IsStatic
            ? MethodSignature.CreateStatic(returnType, genericCount, parameterTypes)
            : MethodSignature.CreateInstance(returnType, genericCount, parameterTypes);
    }
}
