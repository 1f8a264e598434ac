/*
 * Checks the three arguments, loads the binary and metadata into an analysis context, writes
 * recovered assemblies into the output folder, and prints each written path. Exit code 1 means bad
 * usage or a rejected value-model argument, 2 means another load failure, and 3 means an I/O or
 * access error while writing.
 */
using Cpp2IL.Core;
using Cpp2IL.Core.OutputFormats;
using Cpp2IL.Core.Utils;

// The start: Security <GameAssembly.dll> <global-metadata.dat> <output folder>
public static class Program
{
    public static int Main(string[] args)
    {
        // Only the two input files must exist; the output folder is not checked here.
        if (args.Length != 3 || !File.Exists(args[0]) || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: Security <GameAssembly.dll> <global-metadata.dat> <output folder>");
            return 1;
        }

        PerfStats.ReportEnvironment();

        Cpp2IL.Core.Model.Contexts.ApplicationAnalysisContext context;
        try
        {
            context = Cpp2IlApi.InitializeLibCpp2Il(args[0], args[1]);
        }
        catch (ArgumentException e) when (e.ParamName == Cpp2IlApi.ValueModelVariable)
        {
            // An argument error naming the value-model variable prints its own message instead of
            // the generic load error.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"cannot read {args[0]} with {args[1]}: {e.Message}");
            return 2;
        }

        IReadOnlyList<string> written;
        try
        {
            written = new AsmResolverDllOutputFormatIlRecovery().DoOutput(context, args[2]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"cannot write into {args[2]}: {e.Message}");
            return 3;
        }

        // Paths go to standard output in the order the writer returns them; all errors went to
        // standard error.
        foreach (var path in written)
            Console.WriteLine(path);
        return 0;
    }
}
