using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>An unmanaged function pointer (method*): a native-sized value whose signature IL2CPP does not record.</summary>
public partial class FunctionPointerTypeAnalysisContext : ReferencedTypeAnalysisContext
{
    public FunctionPointerTypeAnalysisContext(AssemblyAnalysisContext declaringAssembly) : base(declaringAssembly)
    {
    }

    public override Il2CppTypeEnum Type => Il2CppTypeEnum.IL2CPP_TYPE_FNPTR;

    public override string DefaultName => "method*";
}
