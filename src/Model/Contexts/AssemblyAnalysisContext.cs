using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>An assembly of the application (one metadata image), with all its types, nested ones included.</summary>
public partial class AssemblyAnalysisContext : ContextWithExtraData
{
    public ApplicationAnalysisContext AppContext { get; }

    public Il2CppAssemblyDefinition Definition { get; }

    public Il2CppImageDefinition Image { get; }

    /// <summary>Every type defined in the assembly, nested types included, in metadata order.</summary>
    public List<TypeAnalysisContext> Types { get; } = [];

    public Version? OverrideVersion { get; set; }

    public byte[]? OverridePublicKeyToken { get; set; }

    private readonly Dictionary<string, TypeAnalysisContext> _typesByFullName = new(StringComparer.Ordinal);

    public AssemblyAnalysisContext(Il2CppAssemblyDefinition definition, Il2CppImageDefinition image, ApplicationAnalysisContext appContext)
    {
        Definition = definition;
        Image = image;
        AppContext = appContext;
    }

    /// <summary>The assembly's simple name (no extension), e.g. "mscorlib" or "Assembly-CSharp".</summary>
    public string DefaultName => Definition.AssemblyName.Name;

    public string Name => DefaultName;

    public Version DefaultVersion => Definition.AssemblyName.Version;

    public Version Version => OverrideVersion ?? DefaultVersion;

    public Utf8String? DefaultCulture => string.IsNullOrEmpty(Definition.AssemblyName.Culture) ? null : Definition.AssemblyName.Culture;

    public byte[]? DefaultPublicKeyToken => Definition.AssemblyName.PublicKeyToken is { } token && token.Any(b => b != 0) ? token : null;

    public byte[]? PublicKeyToken => OverridePublicKeyToken ?? DefaultPublicKeyToken;

    internal void IndexTypes()
    {
        foreach (var type in Types)
            _typesByFullName.TryAdd(type.FullName, type);
    }

    /// <summary>The type of this assembly with that full name (nested types as Outer+Inner), or null.</summary>
    public TypeAnalysisContext? GetTypeByFullName(string fullName)
        => _typesByFullName.TryGetValue(fullName, out var type) ? type : Types.FirstOrDefault(t => t.FullName == fullName);

    public override string ToString() => Name;
}
