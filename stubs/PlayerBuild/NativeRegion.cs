// Stand-in for the engine's IL2CPP player build: a run of the runtime's native functions in .text at a fixed
// address (the raise helpers, the write barriers, the resolvers), each assembled where it lands and padded with
// int3 to the next 16 bytes.

using Iced.Intel;

namespace PlayerBuild;

internal sealed class NativeRegion(ulong start)
{
    internal const int FunctionAlignment = 16;

    /// <summary>The bytes written so far.</summary>
    internal MemoryStream Code { get; } = new();

    /// <summary>The address of each function, in the order written.</summary>
    internal List<ulong> Entries { get; } = [];

    /// <summary>The address the next bytes land at.</summary>
    internal ulong Here => start + (ulong)Code.Length;

    /// <summary>Assembles <paramref name="code"/> at <see cref="Here"/>, notes its entry and pads; returns its length.</summary>
    internal int Function(Action<Assembler> code)
    {
        var at = Here;
        var assembler = new Assembler(64);
        code(assembler);
        var bytes = Assemble(assembler, at);
        Entries.Add(at);
        Code.Write(bytes);
        Pad();
        return bytes.Length;
    }

    internal void Pad()
    {
        while (Code.Length % FunctionAlignment != 0)
            Code.WriteByte(0xCC);
    }

    internal static byte[] Assemble(Assembler assembler, ulong address)
    {
        var output = new MemoryStream();
        assembler.Assemble(new StreamCodeWriter(output), address);
        return output.ToArray();
    }
}
