// The start: Security <GameAssembly.dll> <global-metadata.dat> <output folder>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3 || !File.Exists(args[0]) || !File.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: Security <GameAssembly.dll> <global-metadata.dat> <output folder>");
            return 1;
        }

        return 0;
    }
}
