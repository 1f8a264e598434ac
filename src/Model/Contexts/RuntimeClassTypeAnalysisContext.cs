using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// The type of a value that is the runtime's class structure (Il2CppClass*) of <see cref="RepresentedType"/>, as
/// native code loads it from metadata slots, objects' headers or RGCTX tables.
/// </summary>
public partial class RuntimeClassTypeAnalysisContext : ReferencedTypeAnalysisContext
{
    public TypeAnalysisContext RepresentedType { get; }

    public RuntimeClassTypeAnalysisContext(TypeAnalysisContext representedType, AssemblyAnalysisContext declaringAssembly)
        : base(declaringAssembly)
    {
        RepresentedType = representedType;
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_PTR;

    public override string DefaultName => "Il2CppClass*<" + RepresentedType.FullName + ">";
}
