// Stand-in for the engine's IL2CPP player build: native code that is not a method's body (the runtime's or the
// C++ compiler's helper functions: outlined invokers, slow-path lookups, outlined compare-exchange or RGCTX
// getters). Each has its own .pdata entry and no metadata.

using Iced.Intel;

namespace PlayerBuild;

/// <summary>A helper function in .text, laid out after the methods; method code may call it by <see cref="Address"/>.</summary>
public sealed class GameFunction
{
    internal GameFunction(string name, Action<Assembler> code)
    {
        Name = name;
        Code = code;
    }

    /// <summary>A name for the reader of the description (not exported, not in the metadata).</summary>
    public string Name { get; }

    public Action<Assembler> Code { get; }

    /// <summary>Virtual address of the function, set while the build lays the code out (as <see cref="GameMethod.Address"/>).</summary>
    public ulong Address { get; internal set; }

    public override string ToString() => Name;
}
