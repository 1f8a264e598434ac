namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
}
