// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the kind code of a runtime
// generic context entry (Il2CppRGCTXDefinition.type). Metadata v29 writes 1..5; the three after
// CONSTRAINED belong to later formats (ordered so CONSTRAINED/RUNTIME_METHOD_INFO precede their
// METHOD_INFO/METHOD_INFO_OFFSET headers and METHOD_INFO_OFFSET is the highest code).

namespace LibCpp2IL.BinaryStructures;

public enum Il2CppRGCTXDataType
{
    IL2CPP_RGCTX_DATA_INVALID = 0,
    IL2CPP_RGCTX_DATA_TYPE = 1,
    IL2CPP_RGCTX_DATA_CLASS = 2,
    IL2CPP_RGCTX_DATA_METHOD = 3,
    IL2CPP_RGCTX_DATA_ARRAY = 4,
    IL2CPP_RGCTX_DATA_CONSTRAINED = 5,
    IL2CPP_RGCTX_DATA_METHOD_INFO = 6,
    IL2CPP_RGCTX_DATA_RUNTIME_METHOD_INFO = 7,
    IL2CPP_RGCTX_DATA_METHOD_INFO_OFFSET = 8,

    Class = IL2CPP_RGCTX_DATA_CLASS,
    Method = IL2CPP_RGCTX_DATA_METHOD,
    METHOD = IL2CPP_RGCTX_DATA_METHOD,
}
