// Stand-in for the engine's IL2CPP player build: the declarations of a described type beyond its fields and
// methods, as the metadata records them: its nesting (declaringTypeIndex and the declaring type's nestedTypes
// run), the interfaces it implements (interfaces run, and interfaceOffsets: where each interface's methods
// start in the type's vtable), and its properties and events (rows naming their accessors by method index
// relative to the type's methodStart).

using System.Reflection;

namespace PlayerBuild;

public sealed partial class GameType
{
    private readonly List<GameType> _nestedTypes = [];
    private readonly List<GameType> _interfaces = [];
    private readonly List<GameProperty> _properties = [];
    private readonly List<GameEvent> _events = [];

    /// <summary>The type this one is nested in, or null.</summary>
    public GameType? DeclaringType { get; private set; }

    public IReadOnlyList<GameType> NestedTypes => _nestedTypes;

    /// <summary>The interfaces this type implements itself (not those of its base type).</summary>
    public IReadOnlyList<GameType> Interfaces => _interfaces;

    public IReadOnlyList<GameProperty> Properties => _properties;

    public IReadOnlyList<GameEvent> Events => _events;

    public bool IsInterface => (Attributes & TypeAttributes.ClassSemanticsMask) == TypeAttributes.Interface;

    /// <summary>A type nested in this one (in the same image, without a namespace, as the metadata keeps nested types).</summary>
    public GameType AddNestedType(string name, TypeAttributes attributes, GameType? baseType)
    {
        var nested = Assembly.AddType("", name, attributes, baseType);
        nested.DeclaringType = this;
        _nestedTypes.Add(nested);
        return nested;
    }

    /// <summary>Declares that this type implements <paramref name="implemented"/>; its vtable gets the interface's slots (GameVirtuals).</summary>
    public GameType AddInterface(GameType implemented)
    {
        if (!implemented.IsInterface)
            throw new ArgumentException($"{implemented} is not an interface", nameof(implemented));
        _interfaces.Add(implemented);
        return this;
    }

    /// <summary>A property with the given accessors (methods of this type); its type is the getter's return type or the setter's value.</summary>
    public GameProperty AddProperty(string name, GameMethod? getter, GameMethod? setter, PropertyAttributes attributes = PropertyAttributes.None)
    {
        var property = new GameProperty(name, attributes, OwnAccessor(getter), OwnAccessor(setter));
        _properties.Add(property);
        return property;
    }

    /// <summary>An event of the delegate type <paramref name="handlerType"/> with its add and remove accessors (methods of this type).</summary>
    public GameEvent AddEvent(string name, GameType handlerType, GameMethod adder, GameMethod remover, EventAttributes attributes = EventAttributes.None)
    {
        var declared = new GameEvent(name, attributes, handlerType, OwnAccessor(adder)!, OwnAccessor(remover)!);
        _events.Add(declared);
        return declared;
    }

    private GameMethod? OwnAccessor(GameMethod? method) => method == null || method.DeclaringType == this
        ? method
        : throw new ArgumentException($"{method.DeclaringType}.{method.Name} is not a method of {this}", nameof(method));
}
