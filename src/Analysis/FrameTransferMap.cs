/*
 * Declares three immutable records with value equality that only carry data and hold no logic.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>
    /// Position is Before unless the caller passes another value.
    /// </summary>
    public sealed record FrameHomeReadRequest(
        Instruction Instruction,
        MemoryLocation Location,
        FrameHomeReadPosition Position = FrameHomeReadPosition.Before);

    /// <summary>
    /// StillValid is a callback, so validity is decided each time it is invoked, not when the
    /// record is built.
    /// </summary>
    public sealed record FrameHomeCallEffects(
        IReadOnlyList<MemoryEffect> Effects,
        Func<bool> StillValid);

    public sealed record FrameHomeStore(MemoryDefinition Definition, int SourceOffset, int Width);
}
