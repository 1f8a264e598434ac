// Stand-in for the reader of IL2CPP binaries and metadata (outside code): a reference to a generic
// method instance (a method spec), with the native code the binary registered for it
// (genericMethodTable -> genericMethodPointers / genericAdjustorThunks). A ref built from a spec alone
// (new Cpp2IlMethodRef(spec)) carries no pointer.

using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace LibCpp2IL;

public class Cpp2IlMethodRef
{
    public Cpp2IlMethodRef(Il2CppMethodSpec methodSpec)
    {
        MethodSpec = methodSpec;
        BaseMethod = methodSpec.MethodDefinition;
        TypeGenericParams = methodSpec.GenericClassParams;
        MethodGenericParams = methodSpec.GenericMethodParams;
    }

    public Il2CppMethodSpec MethodSpec { get; }

    /// <summary>The generic method definition (the shared metadata object).</summary>
    public Il2CppMethodDefinition BaseMethod { get; }

    public Il2CppTypeDefinition DeclaringType => BaseMethod.DeclaringType;

    /// <summary>The class generic arguments.</summary>
    public Il2CppType[] TypeGenericParams { get; }

    /// <summary>The method generic arguments.</summary>
    public Il2CppType[] MethodGenericParams { get; }

    /// <summary>The instance's native code (0 = none).</summary>
    public ulong GenericVariantPtr { get; set; }

    /// <summary>The instance's adjustor thunk (0 = none).</summary>
    public ulong AdjustorThunkPtr { get; set; }

    public override string ToString() => $"{MethodSpec} @0x{GenericVariantPtr:X}";
}
