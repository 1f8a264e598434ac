// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the loaded game (binary +
// metadata) and the lookups of metadata-usage globals.
// It reads one metadata version, 31 (Unity 2022.2 - 6000.0), and x86-64 PE binaries. The inputs carry
// no Unity version of their own, so UnityVersion is 2022.3.0 for v31 metadata (the long-term-support
// line that writes it).
//
// MODEL-FACING SURFACE (what an application model needs; every object is one shared instance per
// metadata / binary index, so reference equality and dictionary keys work):
//   var ctx = LibCpp2IlContext.Load(binaryPath, metadataPath);
//   ctx.Binary (Il2CppBinary; runtime type LibCpp2IL.PE.PE), ctx.Metadata (Il2CppMetadata),
//   ctx.MetadataVersion (31f), ctx.UnityVersion (2022.3.0).
// Images -> types -> members:
//   Metadata.ImageDefinitions[i]: Name ("X.dll"), Assembly (.AssemblyName: Name, Culture, Version,
//     PublicKeyToken), Types (Il2CppTypeDefinition[], nested ones included, in metadata order).
//   Metadata.AssemblyDefinitions / TypeDefinitions / MethodDefinitions / FieldDefinitions /
//     ParameterDefinitions / PropertyDefinitions / GenericContainers / GenericParameters: whole tables.
//   Il2CppTypeDefinition: Index, Name, Namespace, FullName, Token, Attributes (TypeAttributes),
//     DeclaringType, NestedTypes, RawType (own Il2CppType), RawBaseType, RawElementType (enum
//     underlying), Interfaces (Il2CppType[]), GenericContainer (.GenericParameters), Fields,
//     FieldInfos (FieldBackingData: Field + FieldOffset), Methods, Properties (Getter/Setter), VTable
//     (MetadataUsage?[]: MethodDef / MethodRef), InstanceSize, NativeSize, StaticFieldsSize,
//     IsValueType, IsEnumType, PackingSize, ClassSizeIsDefault, HasCctor, RgctXs.
//   Il2CppMethodDefinition: Index, Name, token, Attributes (MethodAttributes), MethodImplAttributes,
//     slot, DeclaringType, RawReturnType, Parameters (Il2CppParameterDefinition: Name, RawType,
//     Attributes, Position), GenericContainer, MethodPointer (native code VA from the image's codegen
//     module methodPointers[rid - 1]; 0 = none), RgctXs.
//   Il2CppFieldDefinition: FieldIndex, Name, token, RawFieldType, Attributes (FieldAttributes from the
//     type's attrs), IsStatic, Offset (as the binary records it; instance fields include the 16-byte
//     object header, value types too), DeclaringType.
// Types (Il2CppType, from Binary.AllTypes / GetTypeByIndex(TypeIndex)):
//   Type (Il2CppTypeEnum), Byref, Attrs, ValueType, Bits; by kind: TypeDefinition (CLASS, VALUETYPE and
//   primitives when the game has their corlib definition), ElementType + ArrayRank (PTR, SZARRAY,
//   ARRAY), GenericClass (GENERICINST: TypeDefinition, ClassArguments), GenericParameter (VAR / MVAR:
//   Name, Num, Container.OwnerType / OwnerMethod).
// Generic method instances:
//   Binary.ConcreteGenericMethods[definition] / ConcreteGenericImplementationsByAddress[va]:
//   List<Cpp2IlMethodRef> (MethodSpec, BaseMethod, TypeGenericParams, MethodGenericParams,
//   GenericVariantPtr = native code, AdjustorThunkPtr); Binary.MethodSpecs / Metadata.methodSpecs.
// Usages: GetAnyGlobalByAddress(slotVa) etc. -> MetadataUsage (Type, Index, IsValid, AsType(),
//   AsMethod(), AsMethodSpec(), AsGenericMethodRef(), AsLiteral()); Metadata.StringLiterals.
// Native code: Binary.GetExportedFunctions(), TryGetFunctionStart/End (.pdata), MapVirtualAddressToRaw,
//   GetRawBinaryArray(), ((PE)Binary).ExceptionRegions.

using AssetRipper.Primitives;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace LibCpp2IL;

public sealed class LibCpp2IlContext
{
    private LibCpp2IlContext(Il2CppBinary binary, Il2CppMetadata metadata)
    {
        Binary = binary;
        Metadata = metadata;
        UnityVersion = new UnityVersion(2022, 3, 0);
    }

    /// <summary>Reads GameAssembly.dll and global-metadata.dat and joins them.</summary>
    public static LibCpp2IlContext Load(string binaryPath, string metadataPath)
    {
        var metadata = new Il2CppMetadata(File.ReadAllBytes(metadataPath));
        var binary = new PE.PE(File.ReadAllBytes(binaryPath));
        binary.Init(metadata);
        metadata.Link(binary);
        return new LibCpp2IlContext(binary, metadata);
    }

    public Il2CppBinary Binary { get; }

    public Il2CppMetadata Metadata { get; }

    public float MetadataVersion => Metadata.MetadataVersion;

    public UnityVersion UnityVersion { get; }

    /// <summary>The metadata usage held in the global slot at this address, or null when the address is no usage slot.</summary>
    public MetadataUsage? GetAnyGlobalByAddress(ulong address) => Binary.GetUsageBySlot(address);

    /// <summary>As GetAnyGlobalByAddress, for MethodDef / MethodRef usages only.</summary>
    public MetadataUsage? GetMethodGlobalByAddress(ulong address) =>
        GetAnyGlobalByAddress(address) is { Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef, IsValid: true } usage ? usage : null;

    /// <summary>The type of a TypeInfo / Il2CppType usage slot, or null.</summary>
    public Il2CppType? GetTypeGlobalByAddress(ulong address) =>
        GetAnyGlobalByAddress(address) is { Type: MetadataUsageType.TypeInfo or MetadataUsageType.Type, IsValid: true } usage ? usage.AsType() : null;
}
