namespace Cpp2IL.Core.Analysis;

public static partial class GenericContextMethodRecovery
{
    internal sealed partial record DelegateMetadata;
}
