// Stand-in for the engine's IL2CPP player build: one property of a described type (a PropertyDefinition row).

using System.Reflection;

namespace PlayerBuild;

/// <summary>A property: its name, attributes and accessor methods (at least one).</summary>
public sealed record GameProperty(string Name, PropertyAttributes Attributes, GameMethod? Getter, GameMethod? Setter);
