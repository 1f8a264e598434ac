// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an Il2CppMethodSpec record of
// the binary's metadata registration (a generic method definition plus the class and method generic
// instantiations). One shared object per methodSpecs index.

using LibCpp2IL.Metadata;

namespace LibCpp2IL.BinaryStructures;

public sealed class Il2CppMethodSpec
{
    internal Il2CppMethodSpec(int index, RegistrationLayout.MethodSpec raw)
    {
        Index = index;
        methodDefinitionIndex = raw.methodDefinitionIndex;
        classIndexIndex = raw.classIndexIndex;
        methodIndexIndex = raw.methodIndexIndex;
    }

    /// <summary>Index in metadataRegistration.methodSpecs.</summary>
    public int Index { get; }

    public int methodDefinitionIndex { get; }

    public int classIndexIndex { get; }

    public int methodIndexIndex { get; }

    public Il2CppMethodDefinition MethodDefinition { get; internal set; }

    /// <summary>genericInsts[classIndexIndex] (empty when -1).</summary>
    public Il2CppType[] GenericClassParams { get; internal set; } = [];

    /// <summary>genericInsts[methodIndexIndex] (empty when -1).</summary>
    public Il2CppType[] GenericMethodParams { get; internal set; } = [];

    public override string ToString() =>
        $"{MethodDefinition?.DeclaringType?.FullName}" +
        (GenericClassParams.Length > 0 ? "<" + string.Join(", ", GenericClassParams.Select(t => t.ToString())) + ">" : "") +
        $"::{MethodDefinition?.Name}" +
        (GenericMethodParams.Length > 0 ? "<" + string.Join(", ", GenericMethodParams.Select(t => t.ToString())) + ">" : "");
}
