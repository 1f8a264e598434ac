// Stand-in for the engine's IL2CPP player build: one assembly (and its single image) of a described game.

using System.Reflection;

namespace PlayerBuild;

/// <summary>
/// An assembly and its image "Name.dll". As in every IL2CPP build, each image's first type definition is
/// its `&lt;Module&gt;` class.
/// </summary>
public sealed class GameAssembly
{
    private readonly List<GameType> _types = [];

    internal GameAssembly(GameBuilder game, string name, bool isCorlib)
    {
        Game = game;
        Name = name;
        IsCorlib = isCorlib;
        ModuleType = AddType("", "<Module>", 0, null);
    }

    public GameBuilder Game { get; }

    /// <summary>Assembly name, e.g. "Assembly-CSharp".</summary>
    public string Name { get; }

    /// <summary>Image name, e.g. "Assembly-CSharp.dll" (also the codegen module's name in GameAssembly.dll).</summary>
    public string ImageName => Name + ".dll";

    public bool IsCorlib { get; }

    public GameType ModuleType { get; }

    /// <summary>The type definitions in metadata order, `&lt;Module&gt;` first.</summary>
    public IReadOnlyList<GameType> Types => _types;

    public GameType AddType(string ns, string name, TypeAttributes attributes, GameType? baseType)
    {
        var type = new GameType(this, ns, name, attributes, baseType);
        _types.Add(type);
        return type;
    }
}
