/*
 * Decides whether a native body is a short x64 leaf that only loads from memory at RDX and stores
 * to memory at RCX. ReadLeaf decodes up to 128 file-backed bytes from an address until a near
 * return. RegisteredUnboxed checks that every registration sharing the captured method spec has
 * its generic variant pointer set to the target. Match accepts the decoded instructions only if
 * every input byte is read and every store stays inside the receiver.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static class NativeBoundedValueConsumerProof
{
    internal static bool ReadLeaf(LibCpp2IL.Il2CppBinary binary, ulong address, out Instruction[] code, out int length)
    {
        code = [];
        length = 0;
        var raw = new List<byte>();
        // Collection stops at the first byte that is not file-backed or not mappable, or where the
        // address would overflow.
        for (var i = 0; i < 128 && address <= ulong.MaxValue - (uint)i && binary.IsFileBackedData(address + (uint)i, 1) && binary.TryMapVirtualAddressToRaw(address + (uint)i, out var offset) && offset >= 0 && offset < binary.RawLength; i++)
            raw.Add(binary.GetByteAtRawAddress((ulong)offset));

        var decoder = Decoder.Create(64, new ByteArrayCodeReader(raw.ToArray()), DecoderOptions.None);
        decoder.IP = address;
        var decoded = new List<Instruction>();
        // Decoding is bounded by the bytes collected and by 32 instructions. Only reaching a near
        // return succeeds, and length then counts the bytes up to and including that return.
        while (decoder.IP - address < (ulong)raw.Count && decoded.Count < 32)
        {
            var instruction = decoder.Decode();
            if (instruction.IsInvalid)
                return false;
            decoded.Add(instruction);
            if (instruction.Code == Code.Retnq)
            {
                code = decoded.ToArray();
                length = checked((int)(instruction.NextIP - address));
                return true;
            }
        }
        return false;
    }

    internal static bool RegisteredUnboxed(LibCpp2IL.Cpp2IlMethodRef captured, ulong target, IEnumerable<LibCpp2IL.Cpp2IlMethodRef> registrations)
    {
        // The captured reference must itself carry neither a generic variant pointer nor an
        // adjustor thunk pointer.
        if (target == 0 || captured.GenericVariantPtr != 0 || captured.AdjustorThunkPtr != 0)
            return false;
        var seen = false;
        foreach (var candidate in registrations)
        {
            if (!ReferenceEquals(candidate.MethodSpec, captured.MethodSpec))
                continue;
            // A single disagreeing registration fails at once, and seen requires at least one
            // registration to share the spec.
            if (candidate.GenericVariantPtr != target || candidate.AdjustorThunkPtr == target)
                return false;
            seen = true;
        }
        return seen;
    }

    internal static bool Match(IReadOnlyList<Instruction> code, int inputSize, int receiverSize, out string reason)
    {
        // When false is returned, reason names the category of the check that failed.
        reason = "consumer-extent";
        if (inputSize <= 8 || inputSize > 64 || receiverSize <= 0 || receiverSize > 128)
            return false;
        var covered = new HashSet<int>();
        var aliases = new Dictionary<Register, int>();
        reason = "consumer-shape";
        if (code.Count < 2 || code.Count > 32)
            return false;
        for (var i = 0; i < code.Count; i++)
        {
            var instruction = code[i];
            // Each instruction must begin where the previous one ended, so the body is one
            // straight run with no lock, rep, segment or mask prefixes.
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.HasRepPrefix || instruction.HasRepnePrefix || instruction.SegmentPrefix != Register.None || instruction.OpMask != Register.None || i > 0 && code[i - 1].NextIP != instruction.IP)
                return false;
            if (instruction.Code == Code.Retnq)
            {
                reason = "consumer-coverage";
                // Since covered only holds offsets below inputSize, equal counts mean every input
                // byte was read. For example, with inputSize 16, two 8-byte loads at offsets 0 and
                // 8 each stored to RCX, then a return, is accepted.
                if (i != code.Count - 1 || covered.Count != inputSize)
                    return false;
                reason = "accepted";
                return true;
            }
            if (instruction.FlowControl != FlowControl.Next || (instruction.Mnemonic != Mnemonic.Mov && instruction.Mnemonic != Mnemonic.Movsd && instruction.Mnemonic != Mnemonic.Movss) || instruction.OpCount != 2 || instruction.MemoryIndex != Register.None)
                return false;
            var width = instruction.MemorySize.GetSize();
            var displacement = (long)instruction.MemoryDisplacement64;
            if (instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Memory)
            {
                reason = "consumer-input-read";
                // A load must read 4 or 8 bytes at a nonnegative offset from RDX inside the input.
                // Its destination may not be RCX, RDX or RSP, so the base registers are never
                // overwritten.
                if (instruction.MemoryBase != Register.RDX || displacement < 0 || width is not (4 or 8) || displacement + width > inputSize || instruction.Op0Register.GetFullRegister() is Register.RCX or Register.RDX or Register.RSP || instruction.Op0Register.GetSize() < width)
                    return false;
                // The alias records how many loaded bytes the full register holds, and a reload
                // replaces it. Coverage only grows.
                aliases[instruction.Op0Register.GetFullRegister()] = width;
                for (var export = 0; export < width; export++)
                    covered.Add((int)displacement + export);
            }
            else if (instruction.Op0Kind == OpKind.Memory)
            {
                reason = "consumer-receiver-write";
                // Stores must fall entirely within the receiver, measured from RCX.
                if (instruction.MemoryBase != Register.RCX || displacement < 0 || width <= 0 || displacement + width > receiverSize)
                    return false;
                if (instruction.Op1Kind == OpKind.Register)
                {
                    // A register source must have been loaded with at least as many bytes as the
                    // store writes. Otherwise only a plain mov of an immediate is allowed.
                    if (instruction.Op1Register.GetSize() < width || !aliases.TryGetValue(instruction.Op1Register.GetFullRegister(), out var alias) || alias < width)
                        return false;
                }
                else if (instruction.Mnemonic != Mnemonic.Mov || instruction.Op1Kind is not (OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate32to64))
                    return false;
            }
            else
                return false;
            reason = "consumer-shape";
        }
        // A sequence without a return is rejected with the last reason, normally consumer-shape.
        return false;
    }
}
