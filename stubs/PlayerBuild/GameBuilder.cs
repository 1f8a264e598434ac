// Stand-in for the engine's IL2CPP player build (the program's input maker): a short description of a game
// (assemblies, types, fields, methods with their x86-64 code written with Iced's Assembler) from which it
// writes the pair the engine writes: GameAssembly.dll and global-metadata.dat (metadata version 31).

namespace PlayerBuild;

/// <summary>
/// A game to build. The corlib image (mscorlib.dll) with the System types in <see cref="Corlib"/> is always
/// present and comes first; <see cref="AddAssembly"/> adds the game's own assemblies.
/// </summary>
/// <example>
/// var game = new GameBuilder();
/// var calc = game.AddAssembly("Assembly-CSharp").AddType("Game", "Calc", TypeAttributes.Public, game.Corlib.Object);
/// calc.AddField("count", game.Corlib.Int32, FieldAttributes.Public);
/// calc.AddMethod("Add", MethodAttributes.Public, game.Corlib.Int32, [("a", game.Corlib.Int32), ("b", game.Corlib.Int32)],
///     a => { a.lea(eax, __[rdx + r8]); a.ret(); });
/// var (binary, metadata) = game.Write(folder);
/// </example>
public sealed class GameBuilder
{
    /// <summary>Preferred load address of GameAssembly.dll (the usual one of 64-bit DLLs).</summary>
    public const ulong ImageBase = 0x180000000;

    private readonly List<GameAssembly> _assemblies = [];
    private readonly List<GameFunction> _functions = [];

    public GameBuilder()
    {
        var corlib = new GameAssembly(this, "mscorlib", isCorlib: true);
        _assemblies.Add(corlib);
        Corlib = new CorlibTypes(corlib);
    }

    public CorlibTypes Corlib { get; }

    /// <summary>The metadata-usage slots and string literals the code uses (see <see cref="GameUsages"/>).</summary>
    internal GameUsages.Table Usages { get; } = new();

    /// <summary>All assemblies in metadata order, mscorlib first.</summary>
    public IReadOnlyList<GameAssembly> Assemblies => _assemblies;

    /// <summary>Adds an assembly and its image "<paramref name="name"/>.dll".</summary>
    public GameAssembly AddAssembly(string name)
    {
        var assembly = new GameAssembly(this, name, isCorlib: false);
        _assemblies.Add(assembly);
        return assembly;
    }

    /// <summary>Helper functions (native code that is not a method), in .text after the methods.</summary>
    public IReadOnlyList<GameFunction> Functions => _functions;

    /// <summary>Adds a helper function with its own .pdata entry; method code calls it with `a.call(f.Address)`.</summary>
    public GameFunction AddFunction(string name, Action<Iced.Intel.Assembler> code)
    {
        var function = new GameFunction(name, code);
        _functions.Add(function);
        return function;
    }

    /// <summary>Adds a writable 8-byte global in .data holding <paramref name="initialValue"/> on disk (a cache slot).</summary>
    public GameGlobal AddGlobal(string name, ulong initialValue = 0) => AddGlobal(name, BitConverter.GetBytes(initialValue));

    /// <summary>Adds a global in .data holding <paramref name="initialBytes"/> (e.g. a NUL-terminated name code points at).</summary>
    public GameGlobal AddGlobal(string name, byte[] initialBytes)
    {
        var global = new GameGlobal(Usages, name, initialBytes, Usages.GlobalsSize);
        Usages.Globals.Add(global);
        return global;
    }

    /// <summary>The il2cpp_* runtime API functions GameAssembly.dll exports (each a small body of its own).</summary>
    public static IReadOnlyList<string> ExportNames => NativeCode.ExportNames;

    /// <summary>Virtual address of an exported runtime function (fixed: they open the code section), e.g. for `a.call(...)`.</summary>
    public static ulong ExportAddress(string name) => NativeCode.ExportAddress(name);

    /// <summary>Writes GameAssembly.dll and global-metadata.dat into <paramref name="outputFolder"/> and returns their paths.</summary>
    public (string BinaryPath, string MetadataPath) Write(string outputFolder)
    {
        Directory.CreateDirectory(outputFolder);
        var layout = new GameLayout(this);
        var binaryPath = Path.Combine(outputFolder, "GameAssembly.dll");
        var metadataPath = Path.Combine(outputFolder, "global-metadata.dat");
        BinaryFileWriter.Write(layout, binaryPath);
        File.WriteAllBytes(metadataPath, MetadataFileWriter.Build(layout));
        return (binaryPath, metadataPath);
    }
}
