// Stand-in for the reader of IL2CPP binaries and metadata (outside code): one Il2CppCodeGenModule of
// the binary's code registration (v31), read: its name, its method pointers (by method RID - 1) and its
// runtime generic context entries grouped by the owning type or method token.

namespace LibCpp2IL.BinaryStructures;

internal sealed class Il2CppCodeGenModule(ulong address, string name, ulong[] methodPointers, Dictionary<uint, Il2CppRGCTXDefinition[]> rgctxsByToken)
{
    public ulong Address { get; } = address;

    public string Name { get; } = name;

    public ulong[] MethodPointers { get; } = methodPointers;

    public Il2CppRGCTXDefinition[]? GetRgctxs(uint token) => rgctxsByToken.GetValueOrDefault(token);
}
