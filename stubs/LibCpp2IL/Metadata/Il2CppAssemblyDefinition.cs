// Stand-in for the reader of IL2CPP binaries and metadata (outside code): an assembly of
// global-metadata.dat and its name (name, culture, version, public key token).

namespace LibCpp2IL.Metadata;

public sealed class Il2CppAssemblyDefinition
{
    internal Il2CppAssemblyDefinition(int index, MetadataLayout.AssemblyDefinition raw, Il2CppAssemblyNameDefinition name)
    {
        Index = index;
        Raw = raw;
        AssemblyName = name;
    }

    public int Index { get; }

    internal MetadataLayout.AssemblyDefinition Raw { get; }

    public uint Token => Raw.token;

    public Il2CppAssemblyNameDefinition AssemblyName { get; }

    public Il2CppImageDefinition Image { get; internal set; }

    public override string ToString() => AssemblyName.Name;
}

public sealed class Il2CppAssemblyNameDefinition
{
    internal Il2CppAssemblyNameDefinition(MetadataLayout.AssemblyNameDefinition raw, string name, string culture)
    {
        Name = name;
        Culture = culture;
        HashAlg = raw.hash_alg;
        Flags = raw.flags;
        Version = new Version(Math.Max(raw.major, 0), Math.Max(raw.minor, 0), Math.Max(raw.build, 0), Math.Max(raw.revision, 0));
        PublicKeyToken = BitConverter.GetBytes(raw.public_key_token);
    }

    /// <summary>The assembly name, e.g. "Assembly-CSharp".</summary>
    public string Name { get; }

    public string Culture { get; }

    public Version Version { get; }

    public uint HashAlg { get; }

    public uint Flags { get; }

    /// <summary>The 8 bytes of the public key token (all zero when the assembly has none).</summary>
    public byte[] PublicKeyToken { get; }

    public override string ToString() => $"{Name}, Version={Version}";
}
