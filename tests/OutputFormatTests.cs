/*
 * Checks what Program.Main writes for the default TwoMethodGame: which DLL files appear, and in
 * Assembly-CSharp.dll the Calc type with its field, the signatures of Add and Zero, and Add's
 * body. The file is read with AsmResolver and again with System.Reflection.Metadata. A second test
 * swaps the input paths and expects a nonzero exit code.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

using AsmResolver.PE.DotNet.Cil;
using Xunit;

namespace Security.Tests;

public class OutputFormatTests
{
    [Fact]
    public void StartWritesOneAssemblyPerGameAssemblyWithTypesFieldsSignaturesAndBodies()
    {
        using var game = new TwoMethodGame();

        // Main takes the binary path, the metadata path and an output folder, and returns 0 on
        // success.
        var code = Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]);

        Assert.Equal(0, code);
        // The names are sorted, so the check does not depend on the order in which the file system
        // lists them.
        var written = Directory.GetFiles(game.OutputFolder, "*.dll").Select(f => Path.GetFileName(f)!).Order().ToArray();
        Assert.Equal(["Assembly-CSharp.dll", "mscorlib.dll"], written);

        var module = AsmResolver.DotNet.ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"));
        var calc = module.TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        Assert.Equal("System.Object", calc.BaseType?.FullName);
        var count = calc.Fields.Single(f => f.Name == "count");
        Assert.Equal("System.Int32", count.Signature!.FieldType.FullName);

        var add = calc.Methods.Single(m => m.Name == "Add");
        Assert.True(add.Signature!.HasThis);
        Assert.Equal("System.Int32", add.Signature.ReturnType.FullName);
        Assert.Equal(["System.Int32", "System.Int32"], add.Signature.ParameterTypes.Select(p => p.FullName).ToArray());
        Assert.Equal(["a", "b"], add.ParameterDefinitions.Select(p => p.Name!.Value).ToArray());
        // Arguments start at Ldarg_1 because Add is an instance method whose argument 0 is this.
        // Nop instructions are dropped before comparing.
        Assert.Equal([CilCode.Ldarg_1, CilCode.Ldarg_2, CilCode.Add, CilCode.Ret],
            add.CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop).Select(i => i.OpCode.Code).ToArray());

        var zero = calc.Methods.Single(m => m.Name == "Zero");
        Assert.False(zero.Signature!.HasThis);
        Assert.Empty(zero.Signature.ParameterTypes);

        // Reading the same file with PEReader shows that it also parses with the platform's own
        // metadata reader.
        using var reader = new PEReader(File.OpenRead(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")));
        var metadata = reader.GetMetadataReader();
        var names = metadata.TypeDefinitions.Select(h => metadata.GetTypeDefinition(h))
            .Select(t => metadata.GetString(t.Namespace) + "." + metadata.GetString(t.Name)).ToArray();
        Assert.Contains("Game.Calc", names);
    }

    [Fact]
    public void UnreadableInputSaysSoAndFails()
    {
        using var game = new TwoMethodGame();
        // The metadata file sits where the binary is expected and the binary where the metadata is
        // expected.
        var code = Program.Main([game.MetadataPath, game.BinaryPath, game.OutputFolder]);
        Assert.NotEqual(0, code);
    }
}
