/*
 * Enumerates refusal reasons for a hierarchy bypass as a nested enum.
 */
namespace Cpp2IL.Core.Analysis;

public static partial class TypeHierarchyCheckRecovery
{
    internal enum HierarchyBypassRefusal
    {
        /// <summary>
        /// Value zero, so this is the default.
        /// </summary>
        None,
        Effects,
        PhiEdges,
        StatusValue,
        StatusUse,
        LiveDefinition,
        ConditionUse
    }
}
