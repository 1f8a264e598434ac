/*
 * Resolves which imported function an x64 PE call reaches through its import slot, then answers
 * two questions about such a call: does it reach the import that IsNoArgumentThreadId accepts, and
 * does it leave a given integer argument unread. ReadImportNames builds a map from slot address to
 * name once. Create and CreateUnusedInput capture that map in closures, and both predicates pass
 * IsDirectImport before they look a slot up.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.Reflection;

namespace Cpp2IL.Core.Utils;

internal static class NativeImportedArgumentContract
{
    internal static Func<Instruction, bool> Create(Il2CppBinary binary)
    {
        // The map is read once, so the returned predicate never touches the file.
        // GetValueOrDefault yields null for an unknown slot, and null counts as a non-match.
        var imports = ReadImportNames(binary);
        return instruction => IsNoArgumentThreadId(instruction, slot => imports.GetValueOrDefault(slot));
    }

    internal static Func<Instruction, int, bool> CreateUnusedInput(Il2CppBinary binary)
    {
        var imports = ReadImportNames(binary);
        return (instruction, argument) => DoesNotReadIntegerInput(instruction, argument, slot => imports.GetValueOrDefault(slot));
    }

    internal static bool DoesNotReadIntegerInput(Instruction instruction, int argument, Func<ulong, string?> import)
    {
        // Only argument indices 0 through 3 are considered, and only direct slot calls; everything
        // else returns false.
        if (argument < 0 || argument >= 4 || !IsDirectImport(instruction))
            return false;
        var name = import(instruction.IPRelativeMemoryAddress);
        if (name == null || !name.StartsWith("baselib.dll!", StringComparison.OrdinalIgnoreCase))
            return false;
        // The 12 characters skipped are the "baselib.dll!" prefix. Each value is the lowest
        // argument index the listed import leaves unread. For example, for the entry mapped to 1,
        // argument 0 gives false and arguments 1 to 3 give true. Unlisted names map to -1 and give
        // false.
        var required = name[12..] switch
        {
            "?Baselib_Thread_GetCurrentThreadId@il2cpp_baselib@@YA_JXZ" => 0,
            "?Baselib_SystemSemaphore_Acquire@il2cpp_baselib@@YAXUBaselib_SystemSemaphore_Handle@1@@Z" => 1,
            "?Baselib_SystemSemaphore_Release@il2cpp_baselib@@YAXUBaselib_SystemSemaphore_Handle@1@I@Z" => 2,
            _ => -1,
        };
        return required >= 0 && argument >= required;
    }

    /// <summary>
    /// Accepts only an unprefixed 64-bit call through an 8-byte RIP-relative slot, whose resolved
    /// address becomes the lookup key.
    /// </summary>
    private static bool IsDirectImport(Instruction instruction) => !instruction.IsInvalid && !instruction.HasLockPrefix
        && !instruction.HasRepPrefix && !instruction.HasRepnePrefix && instruction.SegmentPrefix == Register.None
        && instruction.Code == Code.Call_rm64 && instruction.OpCount == 1 && instruction.Op0Kind == OpKind.Memory
        && instruction.IsIPRelativeMemoryOperand && instruction.MemorySize.GetSize() == 8;

    internal static Dictionary<ulong, string> ReadImportNames(Il2CppBinary binary)
    {
        var names = new Dictionary<ulong, string>();
        if (binary is LibCpp2IL.PE.PE && !binary.is32Bit
            && NativeBodyEquivalence.TryReadPeSections(binary.GetRawBinaryArray(), out var imageBase, out var dataSections))
        {
            names = NativeExceptionalEntryProof.ReadImports(binary.GetRawBinaryArray(), imageBase, (rva, count) =>
            {
                // The reader returns null to refuse a read. Non-positive counts and an imageBase
                // plus rva that would overflow are refused first.
                if (count <= 0 || imageBase > ulong.MaxValue - rva)
                    return null;
                var dataBacked = false;
                // The whole range must lie inside the raw data of one section that lacks the
                // writable flag 0x80000000. The address must then be file-backed and map to a raw
                // range that fits the image.
                foreach (var section in dataSections)
                    dataBacked |= (section.Characteristics & 0x80000000U) == 0
                        && rva >= section.Rva && (ulong)rva - section.Rva + (uint)count <= section.RawSize;
                var address = imageBase + rva;
                if (!dataBacked || !binary.IsFileBackedData(address, count)
                    || !binary.TryMapVirtualAddressToRaw(address, out var raw)
                    || raw < 0 || raw + count > binary.RawLength)
                    return null;
                var bytes = new byte[count];
                Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, count);
                return bytes;
            });
        }
        return names;
    }

    internal static bool IsNoArgumentThreadId(Instruction instruction, Func<ulong, string?> import)
    {
        if (!IsDirectImport(instruction))
            return false;
        var name = import(instruction.IPRelativeMemoryAddress);
        return name != null && name.StartsWith("baselib.dll!", StringComparison.OrdinalIgnoreCase)
            && name[12..] == "?Baselib_Thread_GetCurrentThreadId@il2cpp_baselib@@YA_JXZ";
    }
}
