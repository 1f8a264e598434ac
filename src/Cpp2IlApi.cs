using System;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL;

namespace Cpp2IL.Core;

/// <summary>
/// The program's entry into the analysis: loads a game through the reader, builds its model, and keeps the options
/// of the run that passes read (<see cref="RuntimeOptions"/>).
/// </summary>
public static class Cpp2IlApi
{
    /// <summary>The value-model stages, as <see cref="ValueModelOptions.TryParse"/> reads them (off, observe, or a
    /// comma list of on, calls, scalar, aggregates); beside the program's other CPP2IL_* switches.</summary>
    public const string ValueModelVariable = "CPP2IL_VALUE_MODEL";

    /// <summary>The options of the current run; null until a game is loaded.</summary>
    public static RuntimeArgs? RuntimeOptions { get; private set; }

    /// <summary>
    /// Loads the game binary and its metadata and builds the application model. The binary's path becomes
    /// <see cref="RuntimeArgs.PathToAssembly"/> (its folder is where the player's managed assemblies are looked for);
    /// the value-model stages come from <see cref="ValueModelVariable"/> (unset: the model's default, off).
    /// </summary>
    /// <exception cref="ArgumentException">The value-model variable is set to something it can't read.</exception>
    public static ApplicationAnalysisContext InitializeLibCpp2Il(string assemblyPath, string metadataPath)
    {
        var stages = ValueModelMode.Off;
        var text = Environment.GetEnvironmentVariable(ValueModelVariable);
        if (!string.IsNullOrWhiteSpace(text) && !ValueModelOptions.TryParse(text, out stages))
            throw new ArgumentException($"{ValueModelVariable}={text} is not one of off, observe or a comma list of on, calls, scalar, aggregates", ValueModelVariable);

        RuntimeOptions = new RuntimeArgs { PathToAssembly = assemblyPath };
        return new ApplicationAnalysisContext(LibCpp2IlContext.Load(assemblyPath, metadataPath)) { ValueModel = stages };
    }

    public sealed class RuntimeArgs
    {
        /// <summary>The game binary (GameAssembly.dll).</summary>
        public string? PathToAssembly { get; init; }
    }
}
