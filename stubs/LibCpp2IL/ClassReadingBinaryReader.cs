// Stand-in for the reader of IL2CPP binaries and metadata (outside code): the base of the binary
// reader, holding the file's bytes as on disk and whether the file is 32-bit, with little-endian
// reads of plain records at file offsets.

using System.Runtime.InteropServices;

namespace LibCpp2IL;

public class ClassReadingBinaryReader
{
    private protected readonly byte[] Raw;

    public ClassReadingBinaryReader(byte[] raw) => Raw = raw;

    /// <summary>True for a 32-bit (PE32) file, false for a 64-bit (PE32+) one.</summary>
    public bool is32Bit { get; protected set; }

    /// <summary>Reads a blittable record at a file offset.</summary>
    public T ReadClassAtRawAddr<T>(long offset) where T : unmanaged
    {
        var size = Marshal.SizeOf<T>();
        if (offset < 0 || offset + size > Raw.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"0x{offset:X} + {size} is outside the file");
        return MemoryMarshal.Read<T>(Raw.AsSpan((int)offset, size));
    }
}
