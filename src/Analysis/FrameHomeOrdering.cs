/*
 * Enums label memory effects and memory definitions, and place a frame-home read before or after.
 */
namespace Cpp2IL.Core.Analysis;

public enum MemoryEffectKind
{
    Read,
    Store,
    Clobber,
    ClobberStorage,
    Pin,
    Load = Read,
    Define = Store,
    Invalidate = Clobber,
    PartialWrite = Clobber,
    Write = ClobberStorage
}

public enum MemoryDefinitionKind
{
    Unknown,
    Store,
    Phi
}

public enum FrameHomeReadPosition
{
    Before,
    After
}
