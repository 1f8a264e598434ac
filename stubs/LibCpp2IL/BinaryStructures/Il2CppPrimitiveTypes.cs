// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the corlib types whose own
// Il2CppType has a primitive element type rather than CLASS/VALUETYPE (System.Int32 is I4, System.String
// is STRING, ...), by their name in namespace System of mscorlib.

namespace LibCpp2IL.BinaryStructures;

public static class Il2CppPrimitiveTypes
{
    public static readonly IReadOnlyDictionary<string, Il2CppTypeEnum> ByName = new Dictionary<string, Il2CppTypeEnum>
    {
        ["Void"] = Il2CppTypeEnum.IL2CPP_TYPE_VOID,
        ["Boolean"] = Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN,
        ["Char"] = Il2CppTypeEnum.IL2CPP_TYPE_CHAR,
        ["SByte"] = Il2CppTypeEnum.IL2CPP_TYPE_I1,
        ["Byte"] = Il2CppTypeEnum.IL2CPP_TYPE_U1,
        ["Int16"] = Il2CppTypeEnum.IL2CPP_TYPE_I2,
        ["UInt16"] = Il2CppTypeEnum.IL2CPP_TYPE_U2,
        ["Int32"] = Il2CppTypeEnum.IL2CPP_TYPE_I4,
        ["UInt32"] = Il2CppTypeEnum.IL2CPP_TYPE_U4,
        ["Int64"] = Il2CppTypeEnum.IL2CPP_TYPE_I8,
        ["UInt64"] = Il2CppTypeEnum.IL2CPP_TYPE_U8,
        ["Single"] = Il2CppTypeEnum.IL2CPP_TYPE_R4,
        ["Double"] = Il2CppTypeEnum.IL2CPP_TYPE_R8,
        ["String"] = Il2CppTypeEnum.IL2CPP_TYPE_STRING,
        ["TypedReference"] = Il2CppTypeEnum.IL2CPP_TYPE_TYPEDBYREF,
        ["IntPtr"] = Il2CppTypeEnum.IL2CPP_TYPE_I,
        ["UIntPtr"] = Il2CppTypeEnum.IL2CPP_TYPE_U,
        ["Object"] = Il2CppTypeEnum.IL2CPP_TYPE_OBJECT,
    };
}
