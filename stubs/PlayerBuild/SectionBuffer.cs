// Stand-in for the engine's IL2CPP player build: the bytes of one section of GameAssembly.dll while it is
// built, with the places that hold another location's address (64-bit VAs, which the base relocations
// list, or 32-bit RVAs) filled in once every section has its RVA.

using System.Buffers.Binary;
using System.Text;

namespace PlayerBuild;

internal sealed class SectionBuffer
{
    private readonly MemoryStream _bytes = new();
    private readonly List<(int At, Location Target, bool Rva)> _fixups = [];

    public SectionBuffer(string name, uint characteristics)
    {
        Name = name;
        Characteristics = characteristics;
    }

    public string Name { get; }
    public uint Characteristics { get; }

    /// <summary>The section's RVA, known once the sections are laid out.</summary>
    public uint Rva { get; set; }

    public int Length => (int)_bytes.Length;

    /// <summary>A place in a section.</summary>
    public readonly record struct Location(SectionBuffer Section, int Offset)
    {
        public ulong VirtualAddress => GameBuilder.ImageBase + Section.Rva + (ulong)Offset;
        public uint RelativeAddress => Section.Rva + (uint)Offset;
    }

    public Location Here => new(this, Length);

    public Location Align(int alignment, byte fill = 0)
    {
        while (_bytes.Length % alignment != 0)
            _bytes.WriteByte(fill);
        return Here;
    }

    public Location Bytes(ReadOnlySpan<byte> bytes)
    {
        var at = Here;
        _bytes.Write(bytes);
        return at;
    }

    public Location CString(string value)
    {
        var at = Bytes(Encoding.UTF8.GetBytes(value));
        _bytes.WriteByte(0);
        return at;
    }

    public Location UInt16(ushort value)
    {
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        return Bytes(buffer);
    }

    public Location UInt32(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        return Bytes(buffer);
    }

    public Location UInt64(ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        return Bytes(buffer);
    }

    /// <summary>A 64-bit pointer: the VA of <paramref name="target"/>, or 0 (null) when it is null.</summary>
    public Location Pointer(Location? target)
    {
        var at = UInt64(0);
        if (target is { } t)
            _fixups.Add((at.Offset, t, false));
        return at;
    }

    /// <summary>A 32-bit RVA of <paramref name="target"/>.</summary>
    public Location RelativeAddress(Location target)
    {
        var at = UInt32(0);
        _fixups.Add((at.Offset, target, true));
        return at;
    }

    /// <summary>Patches a 64-bit pointer written earlier at <paramref name="at"/>.</summary>
    public void SetPointer(Location at, Location target) => _fixups.Add((at.Offset, target, false));

    /// <summary>Overwrites a 32-bit value written earlier.</summary>
    public void Patch(int offset, uint value)
    {
        var position = _bytes.Position;
        _bytes.Position = offset;
        UInt32(value);
        _bytes.Position = position;
    }

    /// <summary>Patches a 32-bit RVA written earlier at <paramref name="at"/>.</summary>
    public void SetRelativeAddress(Location at, Location target) => _fixups.Add((at.Offset, target, true));

    /// <summary>Writes a blittable record (the engine's layout, see the reader stand-in's layout records).</summary>
    public Location Record<T>(in T value) where T : struct
        => Bytes(System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

    /// <summary>Patches the pointer field <paramref name="field"/> of a record of type <typeparamref name="T"/> written at <paramref name="record"/>.</summary>
    public void SetPointer<T>(Location record, string field, Location? target) where T : struct
    {
        if (target is { } t)
            SetPointer(new Location(this, record.Offset + (int)System.Runtime.InteropServices.Marshal.OffsetOf<T>(field)), t);
    }

    /// <summary>The final bytes; adds the RVA of every 64-bit pointer to <paramref name="relocations"/>.</summary>
    public byte[] Resolve(List<uint> relocations)
    {
        var bytes = _bytes.ToArray();
        foreach (var (at, target, rva) in _fixups)
        {
            if (rva)
                BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at), target.RelativeAddress);
            else
            {
                BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(at), target.VirtualAddress);
                relocations.Add(Rva + (uint)at);
            }
        }
        return bytes;
    }
}
