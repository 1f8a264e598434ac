using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>A field of a generic type definition seen as a member of one of its instances: its type is instantiated
/// over the instance's arguments, and its offset is the one of the instance's computed layout where there is one.</summary>
public partial class ConcreteGenericFieldAnalysisContext : FieldAnalysisContext
{
    public FieldAnalysisContext BaseFieldContext { get; }

    private readonly GenericInstanceTypeAnalysisContext _declaringType;
    private TypeAnalysisContext? _fieldType;

    public ConcreteGenericFieldAnalysisContext(FieldAnalysisContext baseFieldContext, GenericInstanceTypeAnalysisContext declaringType)
        : base(baseFieldContext.BackingData, declaringType)
    {
        BaseFieldContext = baseFieldContext;
        _declaringType = declaringType;
    }

    public override TypeAnalysisContext DeclaringType => _declaringType;

    public override string Name => BaseFieldContext.Name;

    public override TypeAnalysisContext DefaultFieldType
        => _fieldType ??= GenericInstantiation.Instantiate(BaseFieldContext.FieldType, _declaringType.GenericArguments, []);

    public override FieldAttributes DefaultAttributes => BaseFieldContext.Attributes;

    public override int DefaultOffset
    {
        get
        {
            if (!IsStatic && GenericFieldLayout.Get(_declaringType) is { } layout)
                foreach (var placement in layout.Fields)
                    if (ReferenceEquals(placement.DefinitionField, BaseFieldContext))
                        return placement.Offset;
            return BaseFieldContext.Offset;
        }
    }
}
