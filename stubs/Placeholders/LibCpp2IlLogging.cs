// Stand-in for the logging namespace of the reader of IL2CPP binaries and metadata (outside code): the
// first commit only imports LibCpp2IL.Logging and binds no name in it, so it needs just one type.

namespace LibCpp2IL.Logging;

public static class Placeholder
{
}
