using System.Reflection;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class ForeignBodyProbe
{
    internal static readonly object Gate = new();

    //Inlining the accessors underneath a hot framework loop costs far more than their callsites are worth
    internal static bool OwnsBody(MethodAnalysisContext method)
        => OwnsBody(method.DeclaringType?.DeclaringAssembly.Name, method.Attributes);

    internal static bool OwnsBody(string? assembly, MethodAttributes attributes)
        => assembly is not null &&
           FrameworkAssemblies.IsFramework(assembly) &&
           (attributes & MethodAttributes.SpecialName) == 0;
}
