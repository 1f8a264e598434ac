using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A field of a type.</summary>
public partial class FieldAnalysisContext : ContextWithExtraData
{
    public FieldBackingData? BackingData { get; }

    public virtual TypeAnalysisContext DeclaringType { get; }

    public ApplicationAnalysisContext AppContext => DeclaringType.AppContext;

    public TypeAnalysisContext? OverrideFieldType { get; set; }

    public int? OverrideOffset { get; set; }

    public FieldAttributes? OverrideAttributes { get; set; }

    private TypeAnalysisContext? _defaultFieldType;

    public FieldAnalysisContext(FieldBackingData? backingData, TypeAnalysisContext declaringType)
    {
        BackingData = backingData;
        DeclaringType = declaringType;
    }

    public virtual string Name => BackingData?.Field.Name ?? string.Empty;

    public virtual TypeAnalysisContext DefaultFieldType
        => _defaultFieldType ??= Il2CppTypeToContext.ResolveIl2CppType(AppContext, BackingData!.Field.RawFieldType)!;

    public TypeAnalysisContext FieldType => OverrideFieldType ?? DefaultFieldType;

    public virtual int DefaultOffset => BackingData?.FieldOffset ?? 0;

    public int Offset => OverrideOffset ?? DefaultOffset;

    /// <summary>The field's attributes, which IL2CPP keeps in the attrs bits of the field's type.</summary>
    public virtual FieldAttributes DefaultAttributes => BackingData?.Field.Attributes ?? 0;

    public FieldAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    public FieldAttributes Visibility => Attributes & FieldAttributes.FieldAccessMask;

    public bool IsStatic => (Attributes & FieldAttributes.Static) != 0;

    /// <summary>The constant of a literal or HasDefault field, as the metadata records it; null when none.</summary>
    public virtual object? DefaultValue => BackingData?.Field.DefaultValue;

    /// <summary>This field (of a generic type definition) as a member of the instance over <paramref name="genericArguments"/>.</summary>
    public FieldAnalysisContext MakeConcreteGenericField(IEnumerable<TypeAnalysisContext> genericArguments)
    {
        var definitionField = this is ConcreteGenericFieldAnalysisContext concrete ? concrete.BaseFieldContext : this;
        var owner = definitionField.DeclaringType.MakeGenericInstanceType(genericArguments);
        return new ConcreteGenericFieldAnalysisContext(definitionField, (GenericInstanceTypeAnalysisContext)owner);
    }

    public override string ToString() => DeclaringType.FullName + "::" + Name;
}
