/*
 * Copies the raw bytes of a wrapper function when unwind data gives a range that starts exactly at
 * the address and spans at most 4096 bytes. The whole range must also map to contiguous
 * file-backed bytes.
 */
using System;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallWrapperBody
{
    internal static bool TryRead(Il2CppBinary binary, ulong address, out byte[] bytes)
    {
        bytes = [];
        return NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var start, out var end, true)
               && TryRead(address, start, end, (at, length) =>
               {
                   // Both ends are mapped separately. Example: 64 bytes starting at raw offset
                   // 0x200 need the last byte at raw 0x23F, so a range split across sections is
                   // rejected.
                   if (!binary.IsFileBackedData(at, length)
                       || !binary.TryMapVirtualAddressToRaw(at, out var raw)
                       || !binary.TryMapVirtualAddressToRaw(at + (ulong)length - 1, out var rawEnd)
                       || raw < 0 || rawEnd >= binary.RawLength || rawEnd - raw != length - 1)
                       return null;
                   var result = new byte[length];
                   Array.Copy(binary.GetRawBinaryArray(), raw, result, 0, length);
                   return result;
               }, out bytes);
    }

    internal static bool TryRead(ulong address,
        ulong start, ulong end,
        Func<ulong, int, byte[]?> read,
        out byte[] bytes)
    {
        bytes = [];
        if (address != start || end <= start || end - start > 4096) return false;
        var length = checked((int)(end - start));
        var read1 = read(start, length);
        if (read1 == null || read1.Length != length) return false;
        bytes = read1;
        return true;
    }
}
