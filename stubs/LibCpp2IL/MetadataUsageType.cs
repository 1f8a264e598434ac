// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the kind of a metadata usage
// (the top three bits of an encoded usage token, Il2CppMetadataUsage in the engine).

namespace LibCpp2IL;

public enum MetadataUsageType
{
    Invalid = 0,
    TypeInfo = 1,
    Type = 2,
    MethodDef = 3,
    FieldInfo = 4,
    StringLiteral = 5,
    MethodRef = 6,
}
