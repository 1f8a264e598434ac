using System.Reflection;
using PlayerBuild;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>A two-method game written by the game-build stand-in into a fresh temporary folder.</summary>
internal sealed class TwoMethodGame : IDisposable
{
    public TwoMethodGame()
    {
        Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        var game = new GameBuilder();
        var calc = game.AddAssembly("Assembly-CSharp").AddType("Game", "Calc", TypeAttributes.Public, game.Corlib.Object);
        calc.AddField("count", game.Corlib.Int32, FieldAttributes.Public);
        calc.AddMethod("Add", MethodAttributes.Public, game.Corlib.Int32,
            [("a", game.Corlib.Int32), ("b", game.Corlib.Int32)],
            a => { a.lea(eax, __[rdx + r8]); a.ret(); });
        calc.AddMethod("Zero", MethodAttributes.Public | MethodAttributes.Static, game.Corlib.Int32, [],
            a => { a.xor(eax, eax); a.ret(); });
        (BinaryPath, MetadataPath) = game.Write(Folder);
        OutputFolder = Path.Combine(Folder, "out");
    }

    public string Folder { get; }
    public string BinaryPath { get; }
    public string MetadataPath { get; }
    public string OutputFolder { get; }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
