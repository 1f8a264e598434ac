// Stand-in for the reflection-helper namespace of the reader of IL2CPP binaries and metadata (outside
// code): the first commit only imports LibCpp2IL.Reflection and binds no name in it, so it needs just
// one type.

namespace LibCpp2IL.Reflection;

public static class Placeholder
{
}
