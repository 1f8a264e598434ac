using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Spells a field of the model as the <see cref="IFieldDescriptor"/> a body in a given module uses: the output
/// definition (the field's "AsmResolverField" extra data), referenced through its type's own instantiation when
/// that type is generic; for a field of a generic instance, a reference on the instance with the definition's
/// open field type.
/// </summary>
public static class ContextToFieldDescriptor
{
    public static IFieldDescriptor ToFieldDescriptor(this FieldAnalysisContext field, ModuleDefinition module)
    {
        var importer = module.GetImporter();
        if (field is ConcreteGenericFieldAnalysisContext concrete)
        {
            var instance = new TypeSpecification(concrete.DeclaringType.ToTypeSignature(module));
            var openType = concrete.BaseFieldContext.GetExtraData<FieldDefinition>("AsmResolverField")?.Signature?.FieldType
                           ?? concrete.BaseFieldContext.FieldType.ToTypeSignature(module);
            return importer.ImportField(new MemberReference(instance, concrete.Name, new FieldSignature(openType)));
        }

        if (field.GetExtraData<FieldDefinition>("AsmResolverField") is { } definition)
        {
            if (ContextToTypeSignature.SelfInstantiation(definition.DeclaringType, module) is { } self)
                return importer.ImportField(new MemberReference(self, definition.Name, definition.Signature));
            return definition.DeclaringModule == module ? definition : importer.ImportField(definition);
        }

        IMemberRefParent parent = field.DeclaringType is GenericInstanceTypeAnalysisContext
            ? new TypeSpecification(field.DeclaringType.ToTypeSignature(module))
            : field.DeclaringType.ToTypeDefOrRef(module);
        return importer.ImportField(new MemberReference(parent, field.Name, new FieldSignature(field.FieldType.ToTypeSignature(module))));
    }
}
