using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReferenceAggregateReturn
{
    /// <summary>The method's body when it is a proven stack-free leaf with no unwind record of its own; null otherwise.</summary>
    private static Instruction[]? ReadLeaf(MethodAnalysisContext method)
        => NativeMetadataLeafBody.Resolver(method.AppContext)(method.UnderlyingPointer) is { } leaf && leaf.Start == method.UnderlyingPointer
            ? X86Utils.Disassemble(leaf.Bytes, leaf.Start, false).ToArray()
            : null;
}
