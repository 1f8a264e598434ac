// Stand-in for the engine's IL2CPP player build: a writable 8-byte global in .data that is not a metadata usage,
// e.g. a cache slot the generated code fills on first use (a P/Invoke target or an icall's function pointer), or
// constant bytes code points at (a P/Invoke's module and entry names). The globals open .data, each 8-aligned,
// before the metadata-usage slots.

namespace PlayerBuild;

/// <summary>A global of <see cref="GameBuilder.AddGlobal"/>; code loads or stores it by <see cref="Address"/> (e.g. `a.LoadSlot(rax, g.Address)`).</summary>
public sealed class GameGlobal
{
    private readonly GameUsages.Table _table;

    internal GameGlobal(GameUsages.Table table, string name, byte[] initialBytes, int offset)
    {
        _table = table;
        Name = name;
        InitialBytes = initialBytes;
        Offset = offset;
    }

    public string Name { get; }

    /// <summary>The bytes the global holds on disk.</summary>
    public byte[] InitialBytes { get; }

    /// <summary>Offset from the start of .data.</summary>
    internal int Offset { get; }

    /// <summary>Virtual address of the global: known while the build lays the code out (in method or function code) and after it.</summary>
    public ulong Address => GameBuilder.ImageBase + _table.DataRva + (ulong)Offset;

    public override string ToString() => Name;
}
