namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recognises the FH4 C++ exception personality routine (<c>__CxxFrameHandler4</c> of the VC runtime): the unwind
/// records' personality address is an import thunk, <c>jmp qword ptr [rip+slot]</c>, whose slot is the import of that
/// routine.
/// </summary>
internal static class NativeFh4RuntimeProof
{
    private const string Routine = "__CxxFrameHandler4";

    internal static bool TryRecognize(ulong personalityAddress, ulong imageBase, Func<ulong, int, byte[]?> readImageAddress,
        Func<ulong, int, byte[]?> readAddress, Func<ulong, string?> readImport, out string? import)
    {
        import = null;
        if (personalityAddress < imageBase)
            return false;

        // FF 25 disp32: jmp qword ptr [rip+disp32], the thunk the linker emits for an imported function.
        if (readImageAddress(personalityAddress, 6) is not { Length: 6 } thunk || thunk[0] != 0xFF || thunk[1] != 0x25)
            return false;

        var slot = personalityAddress + 6 + (ulong)(long)BitConverter.ToInt32(thunk, 2);
        if (readAddress(slot, 8) is not { Length: 8 })
            return false;

        import = readImport(slot);
        if (import is null)
            return false;

        var separator = import.IndexOf('!');
        var name = separator >= 0 ? import[(separator + 1)..] : import;
        return name == Routine && import.StartsWith("vcruntime", StringComparison.OrdinalIgnoreCase);
    }
}
