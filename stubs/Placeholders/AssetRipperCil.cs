// Stand-in for AssetRipper.CIL (outside package, a CIL interpreter): the first commit only imports the
// namespace and binds no name in it, so the namespace needs just one type to exist.

namespace AssetRipper.CIL;

public static class Placeholder
{
}
