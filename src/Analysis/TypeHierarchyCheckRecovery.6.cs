using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>One structural diamond: the instance fact captured before the null guard is the exact receiver the successful hierarchy check casts.</summary>
    private readonly record struct TypeTestDiamond(Block Guard, Block NullArm, Block InstanceArm, Instruction TypeBranch, Instruction TypeTest, LocalVariable Instance, LocalVariable CastResult);
}
