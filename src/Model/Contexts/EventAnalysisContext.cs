/*
 * Holds one event of a declaring type. The metadata definition supplies the name, the attributes
 * and the raw delegate type. The adder, remover and raiser arrive already resolved, and any of
 * them may be null. The delegate type is resolved against the declaring type's application on
 * every read rather than cached.
 */
using System.Reflection;
using Cpp2IL.Core.Utils;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>An event of a type, with its delegate type and accessor methods.</summary>
public class EventAnalysisContext : ContextWithExtraData
{
    public Il2CppEventDefinition Definition { get; }

    public TypeAnalysisContext DeclaringType { get; }

    public MethodAnalysisContext? Adder { get; }

    public MethodAnalysisContext? Remover { get; }

    public MethodAnalysisContext? Raiser { get; }

    public EventAnalysisContext(Il2CppEventDefinition definition, TypeAnalysisContext declaringType, MethodAnalysisContext? adder,
        MethodAnalysisContext? remover, MethodAnalysisContext? raiser)
    {
        Definition = definition;
        DeclaringType = declaringType;
        Adder = adder;
        Remover = remover;
        Raiser = raiser;
    }

    public string Name => Definition.Name;

    public EventAttributes Attributes => Definition.Attributes;

    /// <summary>The delegate type of the handlers.</summary>
    public TypeAnalysisContext? EventType => Il2CppTypeToContext.ResolveIl2CppType(DeclaringType.AppContext, Definition.RawType);

    /// <summary>
    /// Gives, for example, "Ns.Owner::Changed", the same Owner::Name form that fields use.
    /// </summary>
    public override string ToString() => DeclaringType.FullName + "::" + Name;
}
