using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers stack-resident valuetype objects from direct constructor shapes before
/// pointer storages collapse their address derivations into SSA phis.
/// </summary>
public static partial class ValueTypeStackBufferRecovery
{
    internal enum AffineCopyRefusal
    {
        Extent,
        FrameOverlap,
        ObservableTile,
        AddressDominance,
        WrittenRoot,
        InterferingRegisterWrite
    }
}
