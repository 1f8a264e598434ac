// Stand-in for the engine's IL2CPP player build: one event of a described type (an EventDefinition row).

using System.Reflection;

namespace PlayerBuild;

/// <summary>An event: its name, attributes, delegate type and add/remove accessors.</summary>
public sealed record GameEvent(string Name, EventAttributes Attributes, GameType HandlerType, GameMethod Adder, GameMethod Remover);
