using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core;
using Cpp2IL.Core.Model.Contexts;
using PlayerBuild;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>
/// A game written by the game-build stand-in into a fresh temporary folder: type Game.Calc with field `count`,
/// methods `Add` and `Zero`, and whatever <c>more</c> adds to Game.Calc.
/// </summary>
internal sealed class TwoMethodGame : IDisposable
{
    public TwoMethodGame(Action<GameType, CorlibTypes>? more = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        var game = new GameBuilder();
        Calc = game.AddAssembly("Assembly-CSharp").AddType("Game", "Calc", TypeAttributes.Public, game.Corlib.Object);
        Calc.AddField("count", game.Corlib.Int32, FieldAttributes.Public);
        Calc.AddMethod("Add", MethodAttributes.Public, game.Corlib.Int32,
            [("a", game.Corlib.Int32), ("b", game.Corlib.Int32)],
            a => { a.lea(eax, __[rdx + r8]); a.ret(); });
        Calc.AddMethod("Zero", MethodAttributes.Public | MethodAttributes.Static, game.Corlib.Int32, [],
            a => { a.xor(eax, eax); a.ret(); });
        more?.Invoke(Calc, game.Corlib);
        (BinaryPath, MetadataPath) = game.Write(Folder);
        OutputFolder = Path.Combine(Folder, "out");
    }

    public GameType Calc { get; }
    public string Folder { get; }
    public string BinaryPath { get; }
    public string MetadataPath { get; }
    public string OutputFolder { get; }

    /// <summary>The game's model, as the start builds it.</summary>
    public ApplicationAnalysisContext Load() => Cpp2IlApi.InitializeLibCpp2Il(BinaryPath, MetadataPath);

    /// <summary>Game.Calc's written method <paramref name="name"/>: each instruction but nop, with the member it names.</summary>
    public string[] Body(string name)
        => ModuleDefinition.FromFile(Path.Combine(OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc")
            .Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.Name + "::" + member.Name : ""))
            .ToArray();

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
