// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the in-binary layout of the
// registration tables of metadata version 31, x86-64 (every pointer and every size_t 8 bytes; every
// 32-bit count that precedes a pointer is padded to 8 bytes, so those fields are declared ulong here).
// Records are Pack = 1 blittable structs with the engine's exact field order and width, so
// MemoryMarshal.Read<T>/Write<T> on the file bytes give the real layout. Pointers are virtual
// addresses (ImageBase + RVA), 0 = null.
//
// HOW THE READER FINDS THINGS (the game-build stand-in must lay the file out so that this works):
// * "Data sections" = PE sections with IMAGE_SCN_CNT_INITIALIZED_DATA and without IMAGE_SCN_MEM_EXECUTE
//   (e.g. .rdata, .data); only their file-backed bytes (below SizeOfRawData) are scanned, at offsets
//   that are multiples of 8 from the section start. Everything below lives in data sections, file-backed.
// * Code registration: for the first image of the metadata, the reader finds the bytes of its name
//   (e.g. "Assembly-CSharp.dll" + NUL) in a data section; every 8-aligned qword equal to that string's
//   VA is a candidate CodeGenModule (moduleName is its first field); every 8-aligned qword equal to a
//   candidate module's VA is a candidate element of the codeGenModules array; for each position i the
//   element could have (0 <= i < image count), arrayStart = elementVA - 8*i, and every 8-aligned qword
//   equal to arrayStart whose preceding qword equals the image count is CodeRegistration.codeGenModules,
//   so the CodeRegistration starts 128 bytes before it (codeGenModulesCount at +120, codeGenModules at
//   +128). Accepted when all codeGenModulesCount modules have a moduleName that is an image name.
//   Module for image X = the module whose moduleName equals X's name exactly.
// * Metadata registration: the reader scans 8-aligned qwords for fieldOffsetsCount (at +80) ==
//   metadata type-definition count, with typeDefinitionsSizesCount (+96) == the same count, and
//   fieldOffsets (+88), typeDefinitionsSizes (+104), types (+56) all pointing into file-backed data;
//   the MetadataRegistration starts 80 bytes before fieldOffsetsCount.
// * Method pointer of a method definition: module.methodPointers[rid - 1], rid = token & 0x00FFFFFF
//   (tokens 0x06000001.. in metadata order within the image; methodPointerCount = methods in the image;
//   0 = no native body, e.g. abstract or generic definitions).
// * Generic method instances: genericMethodTable[i] -> methodSpecs[genericMethodIndex] (the spec),
//   codeRegistration.genericMethodPointers[indices.methodIndex] (its code), and
//   codeRegistration.genericAdjustorThunks[indices.adjustorThunkIndex] when that index >= 0.
// * RGCTX of a method or type: module.rgctxRanges (token, start, length) -> module.rgctxs[start ..
//   start+length); each RGCTXDefinition.data points to an int32 index (TYPE/CLASS/ARRAY: TypeIndex into
//   types; METHOD: index into methodSpecs) or, for CONSTRAINED, to (int32 TypeIndex, uint32 EncodedMethodIndex).
// * Types: metadataRegistration.types[TypeIndex] -> Type (16 bytes). Type.data by kind:
//   CLASS/VALUETYPE: TypeDefinitionIndex of the definition; primitives, STRING, OBJECT, I, U, TYPEDBYREF:
//   TypeDefinitionIndex of the corlib definition when the game has one, else -1 (read as the low int32);
//   VAR/MVAR: GenericParameterIndex; PTR/SZARRAY: VA of the element Type; ARRAY: VA of an ArrayType;
//   GENERICINST: VA of a GenericClass. bits: attrs 0-15 (FieldAttributes/ParameterAttributes of the
//   use), type 16-23 (Il2CppTypeEnum), num_mods 24-28, byref 29, pinned 30, valuetype 31.
//   Types that differ in attrs/byref are separate entries.
// * Field offsets: fieldOffsets[typeDefIndex] -> int32[field_count] (0 = null for types without fields);
//   instance field offsets include the 16-byte object header, for value types too (boxed layout).
//   Sizes: typeDefinitionsSizes[typeDefIndex] -> TypeDefinitionSizes.
// * Metadata usages (GetAnyGlobalByAddress ...): metadataUsages -> metadataUsagesCount pointers, each the
//   VA of an 8-byte global slot (writable data, file-backed) that holds, on disk, the encoded token
//   (usage << 29) | (index << 1) | 1. usage: 1 TypeInfo (TypeIndex), 2 Il2CppType (TypeIndex),
//   3 MethodDef (MethodIndex), 4 FieldInfo (fieldRefs index), 5 StringLiteral, 6 MethodRef (methodSpecs).
// * Exports come from the PE export directory; function starts/ends and exception regions from .pdata.
//
// Stable; any later change is noted here.

using System.Runtime.InteropServices;

namespace LibCpp2IL.BinaryStructures;

public static class RegistrationLayout
{
    /// <summary>Il2CppCodeRegistration, v31 (v29.1+): 17 qwords = 136 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CodeRegistration
    {
        public const int Size = 136;
        public const int CodeGenModulesCountOffset = 120;
        public ulong reversePInvokeWrapperCount;
        public ulong reversePInvokeWrappers;
        public ulong genericMethodPointersCount;
        public ulong genericMethodPointers;       // ulong[genericMethodPointersCount] code VAs
        public ulong genericAdjustorThunks;       // ulong[] code VAs (count not stored)
        public ulong invokerPointersCount;
        public ulong invokerPointers;
        public ulong unresolvedVirtualCallCount;
        public ulong unresolvedVirtualCallPointers;
        public ulong unresolvedInstanceCallPointers;
        public ulong unresolvedStaticCallPointers;
        public ulong interopDataCount;
        public ulong interopData;
        public ulong windowsRuntimeFactoryCount;
        public ulong windowsRuntimeFactoryTable;
        public ulong codeGenModulesCount;         // == metadata image count
        public ulong codeGenModules;              // ulong[codeGenModulesCount] -> CodeGenModule
    }

    /// <summary>Il2CppCodeGenModule, v29 - v31: 17 qwords = 136 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CodeGenModule
    {
        public const int Size = 136;
        public ulong moduleName;                  // VA of "Name.dll\0"
        public ulong methodPointerCount;
        public ulong methodPointers;              // ulong[methodPointerCount] code VAs, index rid - 1
        public ulong adjustorThunkCount;
        public ulong adjustorThunks;              // TokenAdjustorThunkPair[]
        public ulong invokerIndices;              // int32[methodPointerCount]
        public ulong reversePInvokeWrapperCount;
        public ulong reversePInvokeWrapperIndices;
        public ulong rgctxRangesCount;
        public ulong rgctxRanges;                 // TokenRangePair[rgctxRangesCount]
        public ulong rgctxsCount;
        public ulong rgctxs;                      // RGCTXDefinition[rgctxsCount]
        public ulong debuggerMetadata;
        public ulong moduleInitializer;
        public ulong staticConstructorTypeIndices;
        public ulong metadataRegistration;        // per-assembly mode only, else 0
        public ulong codeRegistration;            // per-assembly mode only, else 0
    }

    /// <summary>Il2CppMetadataRegistration, v29 - v31: 16 qwords = 128 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MetadataRegistration
    {
        public const int Size = 128;
        public const int FieldOffsetsCountOffset = 80;
        public ulong genericClassesCount;
        public ulong genericClasses;              // ulong[] -> GenericClass
        public ulong genericInstsCount;
        public ulong genericInsts;                // ulong[] -> GenericInst
        public ulong genericMethodTableCount;
        public ulong genericMethodTable;          // GenericMethodFunctionsDefinitions[]
        public ulong typesCount;
        public ulong types;                       // ulong[] -> Type
        public ulong methodSpecsCount;
        public ulong methodSpecs;                 // MethodSpec[]
        public ulong fieldOffsetsCount;           // == type-definition count
        public ulong fieldOffsets;                // ulong[] -> int32[]
        public ulong typeDefinitionsSizesCount;   // == type-definition count
        public ulong typeDefinitionsSizes;        // ulong[] -> TypeDefinitionSizes
        public ulong metadataUsagesCount;
        public ulong metadataUsages;              // ulong[] -> 8-byte global slots
    }

    /// <summary>Il2CppType, v27.2+: data (8) + packed bits (4) + padding (4) = 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Type
    {
        public const int Size = 16;
        public ulong data;
        public uint bits;                         // attrs:16, type:8, num_mods:5, byref:1, pinned:1, valuetype:1
        public uint padding;

        public static uint MakeBits(ushort attrs, Il2CppTypeEnum type, bool byref = false, bool pinned = false, bool valueType = false, int numMods = 0)
            => attrs | ((uint)(byte)type << 16) | ((uint)(numMods & 0x1F) << 24) | (byref ? 1u << 29 : 0) | (pinned ? 1u << 30 : 0) | (valueType ? 1u << 31 : 0);
    }

    /// <summary>Il2CppArrayType: 32 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ArrayType
    {
        public const int Size = 32;
        public ulong etype;                       // VA of the element Type
        public byte rank;
        public byte numsizes;
        public byte numlobounds;
        public byte pad0; public uint pad1;
        public ulong sizes;                       // int32[numsizes] or 0
        public ulong lobounds;                    // int32[numlobounds] or 0
    }

    /// <summary>Il2CppGenericClass, v27+: 32 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GenericClass
    {
        public const int Size = 32;
        public ulong type;                        // VA of the generic type definition's Type (CLASS/VALUETYPE)
        public ulong class_inst;                  // VA of a GenericInst
        public ulong method_inst;                 // VA of a GenericInst or 0
        public ulong cached_class;                // 0 on disk
    }

    /// <summary>Il2CppGenericInst: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GenericInst
    {
        public const int Size = 16;
        public ulong type_argc;
        public ulong type_argv;                   // ulong[type_argc] -> Type
    }

    /// <summary>Il2CppMethodSpec: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MethodSpec
    {
        public const int Size = 12;
        public int methodDefinitionIndex;
        public int classIndexIndex;               // genericInsts index or -1
        public int methodIndexIndex;              // genericInsts index or -1
    }

    /// <summary>Il2CppGenericMethodFunctionsDefinitions (with Il2CppGenericMethodIndices): 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GenericMethodFunctionsDefinitions
    {
        public const int Size = 16;
        public int genericMethodIndex;            // methodSpecs index
        public int methodIndex;                   // genericMethodPointers index
        public int invokerIndex;
        public int adjustorThunkIndex;            // genericAdjustorThunks index or -1
    }

    /// <summary>Il2CppTypeDefinitionSizes: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TypeDefinitionSizes
    {
        public const int Size = 16;
        public uint instance_size;                // includes the 16-byte object header (value types: boxed size)
        public int native_size;
        public uint static_fields_size;
        public uint thread_static_fields_size;
    }

    /// <summary>Il2CppTokenRangePair: 12 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TokenRangePair
    {
        public const int Size = 12;
        public uint token;
        public int start;
        public int length;
    }

    /// <summary>Il2CppTokenAdjustorThunkPair: 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TokenAdjustorThunkPair
    {
        public const int Size = 16;
        public ulong token;                       // uint32 padded
        public ulong adjustorThunk;
    }

    /// <summary>Il2CppRGCTXDefinition, v29 - v31: type (enum, padded) + pointer to its data = 16 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RGCTXDefinition
    {
        public const int Size = 16;
        public ulong type;                        // Il2CppRGCTXDataType
        public ulong data;                        // VA of an int32 index, or of RGCTXConstrainedData
    }

    /// <summary>Il2CppRGCTXConstrainedData: 8 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RGCTXConstrainedData
    {
        public const int Size = 8;
        public int typeIndex;
        public uint encodedMethodIndex;
    }
}
