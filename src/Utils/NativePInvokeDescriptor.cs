/*
 * Scans a method's x64 instructions for a direct call whose RAX result is stored to a RIP-relative
 * slot. For each such call it rebuilds the bytes the preceding code wrote into a stack block whose
 * address is passed in RCX, and decodes that block as a module name, an entry name and marshalling
 * settings. TryFind drives the search: PublishesResult picks candidate calls, ReadFields replays
 * the straight-line code leading up to each one, and TryReadString reads both names from the
 * binary image. A result is reported only when exactly one call yields a complete, in-range
 * descriptor with readable names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recover an inlined P/Invoke descriptor from native code.
/// </summary>
internal sealed partial record NativePInvokeDescriptor(string Module, string Entry, int CallingConvention, int CharSet, bool NoMangle)
{
    private static readonly InstructionInfoFactory Info = new();

    /// <summary>
    /// Byte offsets of the marshalling fields in the descriptor.
    /// </summary>
    private const int CallingConventionOffset = 32;
    /// <summary>
    /// Calling convention and charset are each read as 4 bytes and are accepted only in the ranges
    /// 0..4 and 0..2.
    /// </summary>
    private const int CharSetOffset = 36;
    /// <summary>
    /// The NoMangle flag is a single byte and must be 0 or 1.
    /// </summary>
    private const int NoMangleOffset = 44;
    /// <summary>
    /// Upper bound on a name's length in characters, checked before any bytes of the name are read.
    /// </summary>
    private const int MaximumName = 1024;

    /// <summary>
    /// Return the only descriptor whose call result is stored right after the call.
    /// </summary>
    internal static bool TryFind(Il2CppBinary binary, List<Instruction> body, out NativePInvokeDescriptor descriptor)
    {
        descriptor = null;
        // Keys are instruction addresses; ReadFields stops its backward walk when it reaches one
        // of them.
        var targets = NativeInlinedPInvoke.BranchTargets(body);
        var found = new List<NativePInvokeDescriptor>();
        // ReadFields returns null on success, so `is null` means the fields were filled. The
        // strings are read only after that: the module name may be UTF-16 or single-byte, the
        // entry name single-byte only.
        for (var call = 0; call < body.Count; call++)
            if (PublishesResult(body, call)
                && ReadFields(body, call, targets, out var fields) is null
                && TryReadString(binary, fields.Module, fields.ModuleLength, true, out var module)
                && TryReadString(binary, fields.Entry, fields.EntryLength, false, out var entry))
                found.Add(new NativePInvokeDescriptor(module, entry, fields.CallingConvention, fields.CharSet, fields.NoMangle));

        // Zero matches and several matches both fail, so an ambiguous body yields no descriptor.
        if (found is [var binding])
        {
            descriptor = binding;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Check that a direct call stores its result in RAX to an IP-relative slot
    /// within the next three instructions.
    /// </summary>
    internal static bool PublishesResult(List<Instruction> body, int call)
    {
        // Only calls with a direct 64-bit target qualify; calls through a register or memory
        // operand are rejected.
        if (body[call].Mnemonic is not Mnemonic.Call || body[call].Op0Kind is not OpKind.NearBranch64)
            return false;

        for (var index = call + 1; index < body.Count && index <= call + 3; index++)
        {
            // The instruction before each candidate must fall through, and on the first pass that
            // is the call itself. A jump or return in between ends the search, because the store
            // would no longer run directly after the call.
            if (body[index - 1].FlowControl is not FlowControl.Next and not FlowControl.Call)
                return false;

            // Matches `mov qword [rip+disp], rax`, which stores the 64-bit return value to a
            // global slot.
            if (body[index].Mnemonic is Mnemonic.Mov
                && body[index].Op0Kind is OpKind.Memory
                && body[index].IsIPRelativeMemoryOperand
                && body[index].MemorySize is MemorySize.UInt64
                && body[index].Op1Kind is OpKind.Register
                && body[index].Op1Register is Register.RAX)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Read the descriptor fields stored on the stack before the call, located
    /// through the address passed in RCX.
    /// </summary>
    internal static string? ReadFields(List<Instruction> body, int call, IReadOnlyDictionary<ulong, (ulong, ulong)> targets, out Fields fields)
    {
        fields = default;
        var start = call;
        // Walks back until `start` is a branch target or the previous instruction does not fall
        // through. One conditional branch may be crossed (`guard`) so a single check ahead of the
        // setup does not cut the region off, and a second one stops the walk.
        for (var guard = false; start > 0 && !targets.ContainsKey(body[start].IP); start--)
        {
            var flow = body[start - 1].FlowControl;
            if (flow is FlowControl.ConditionalBranch && !guard)
                guard = true;
            else if (flow is not FlowControl.Next and not FlowControl.Call)
                break;
        }

        // `registers` holds known constants, `aliases` holds registers pointing into the stack as
        // offsets from RSP at region start, `frame` holds known bytes keyed by base register and
        // offset, and `stack` is the current RSP offset, null once unknown.
        var registers = new Dictionary<Register, ulong>();
        var aliases = new Dictionary<Register, long>();
        var frame = new Dictionary<(Register, long), byte>();
        long? stack = 0L;
        (Register, long)? descriptor = null;
        for (var index = start; index < call; index++)
        {
            var row = body[index];
            // The conditional branch crossed on the way back is treated as falling through.
            if (row.FlowControl is FlowControl.ConditionalBranch)
                continue;

            var destination = row.Op0Kind is OpKind.Register ? row.Op0Register.GetFullRegister() : Register.None;
            long? stackAfter = null;
            // Computed before this row adjusts `stack`, so addresses use the RSP in effect while
            // it runs. For example, with `stack` at -0x48, `lea rdx,[rsp+0x20]` makes RDX alias
            // -0x28.
            if (row.Mnemonic is Mnemonic.Mov && row.Op0Kind is OpKind.Register && row.Op1Kind is OpKind.Register
                && row.Op0Register.GetSize() is 8)
                stackAfter = row.Op1Register is Register.RSP ? stack
                    : aliases.TryGetValue(row.Op1Register, out var copied) ? copied : null;
            else if (row.Mnemonic is Mnemonic.Lea && row.Op0Kind is OpKind.Register && !row.IsIPRelativeMemoryOperand
                     && DirectStackAddress(in row) is (Register.RSP, var offset))
                stackAfter = offset;
            (Register, long)? argument = null;
            // An `lea` of a stack slot into RCX marks where the descriptor block starts; RBP-based
            // slots are accepted as well.
            if (row.Mnemonic is Mnemonic.Lea && destination is Register.RCX && !row.IsIPRelativeMemoryOperand)
                argument = DirectStackAddress(in row);
            (Register, long)? target = null;
            if (row.Mnemonic is Mnemonic.Mov && row.Op0Kind is OpKind.Memory)
                target = DirectStackAddress(in row);

            // The value this row would store, when known: a tracked register constant or an
            // immediate, which GetImmediate sign-extends for Immediate32to64.
            ulong? source = row.Op1Kind switch
            {
                OpKind.Register => registers.TryGetValue(row.Op1Register.GetFullRegister(), out var value) ? value : null,
                OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate32to64 => row.GetImmediate(1),
                _ => null,
            };

            var written = Written(row);
            // Any other write to RSP makes `stack` unknown. Starting at 0, `push` followed by `sub
            // rsp,0x28` gives -0x30.
            if (written.Contains(Register.RSP) && row.FlowControl is not FlowControl.Call)
                stack = row.Mnemonic switch
                {
                    Mnemonic.Push when stack is { } current => current - 8,
                    Mnemonic.Pop when stack is { } current => current + 8,
                    Mnemonic.Sub when row.Op0Register is Register.RSP && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && stack is { } current => current - (long)row.GetImmediate(1),
                    Mnemonic.Add when row.Op0Register is Register.RSP && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && stack is { } current => current + (long)row.GetImmediate(1),
                    _ => null,
                };
            // A call may overwrite memory, a push writes below RSP without being modelled, and a
            // new RBP invalidates RBP-keyed bytes. While RBP held a tracked alias, stores through
            // it were keyed by RSP instead.
            if (row.FlowControl is FlowControl.Call || row.Mnemonic is Mnemonic.Push
                || (written.Contains(Register.RBP) && !aliases.ContainsKey(Register.RBP)))
                frame.Clear();
            // Stale knowledge is dropped before new values are recorded below; doing it in the
            // other order would erase the new values.
            foreach (var register in written)
            {
                registers.Remove(register);
                aliases.Remove(register);
            }

            // Writing RCX forgets the descriptor, and an `lea` into RCX sets it again just below,
            // so only the last one before the call counts.
            if (written.Contains(Register.RCX))
                descriptor = null;
            if (row.FlowControl is FlowControl.Call)
                continue;
            if (stackAfter is { } alias)
            {
                if (destination is not Register.None)
                    aliases[destination] = alias;
            }

            if (argument.HasValue)
                descriptor = argument;

            if (row.Mnemonic is Mnemonic.Mov && row.Op0Kind is OpKind.Memory && target is { } location)
            {
                var (baseRegister, baseOffset) = location;
                var width = row.MemorySize switch
                {
                    MemorySize.UInt8 => 1,
                    MemorySize.UInt16 => 2,
                    MemorySize.UInt32 => 4,
                    MemorySize.UInt64 => 8,
                    _ => 0,
                };
                // An unrecognized store width clears everything, because the code cannot tell
                // which bytes changed.
                if (width is 0)
                    frame.Clear();
                // Stores little-endian, keeping known bytes and removing unknown ones. With
                // `stack` at -0x58, `mov dword [rsp+0x40],2` sets key -0x18 to 2 and -0x17..-0x15
                // to 0.
                for (var byteIndex = 0; byteIndex < width; byteIndex++)
                    if (source is { } bytes)
                        frame[(baseRegister, baseOffset + byteIndex)] = (byte)(bytes >> (8 * byteIndex));
                    else
                        frame.Remove((baseRegister, baseOffset + byteIndex));
            }
            else
            {
                // Any other non-IP-relative memory write could hit any tracked byte, so the frame
                // is cleared.
                if (row.Op0Kind is OpKind.Memory && !row.IsIPRelativeMemoryOperand)
                    frame.Clear();
                if (row.Mnemonic is Mnemonic.Lea && destination is not Register.None && row.IsIPRelativeMemoryOperand)
                    registers[destination] = row.IPRelativeMemoryAddress;
                else if (row.Mnemonic is Mnemonic.Mov && destination is not Register.None
                         && row.Op1Kind is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
                    registers[destination] = row.Op0Register.GetSize() is 4 ? (uint)row.GetImmediate(1) : row.GetImmediate(1);
                else if (row.Mnemonic is Mnemonic.Xor && destination is not Register.None
                         && row.Op1Kind is OpKind.Register && row.Op0Register == row.Op1Register)
                    registers[destination] = 0;
            }
        }

        if (descriptor is not (var descriptorBase, var descriptorOffset))
            return "no-descriptor-argument";
        // Layout: module pointer at 0, its length at 8, entry pointer at 16, its length at 24,
        // then convention, charset and flag. Every byte of each field must be known.
        if (!Field(0, 8, out var module) || !Field(8, 8, out var moduleLength)
            || !Field(16, 8, out var entry) || !Field(24, 8, out var entryLength)
            || !Field(CallingConventionOffset, 4, out var convention) || !Field(CharSetOffset, 4, out var charSet)
            || !Field(NoMangleOffset, 1, out var noMangle))
            return "field-unknown";
        if (convention > 4 || charSet > 2 || noMangle > 1)
            return "field-range";

        fields = new Fields(module, moduleLength, entry, entryLength, (int)convention, (int)charSet, noMangle is 1);
        return null;

        (Register, long)? DirectStackAddress(in Instruction row)
        {
            // An RSP base maps to a region-relative offset, and an aliased base is translated to
            // RSP. An unaliased RBP keeps its own key with the raw displacement, and every other
            // base gives null. The cast turns `[rbp-8]` into -8.
            if (row.MemoryIndex is not Register.None)
                return null;
            var displacement = (long)row.MemoryDisplacement64;
            if (row.MemoryBase is Register.RSP)
                return stack is { } stackAddress ? (Register.RSP, stackAddress + displacement) : null;
            if (aliases.TryGetValue(row.MemoryBase, out var aliasBase))
                return (Register.RSP, aliasBase + displacement);
            return row.MemoryBase is Register.RBP ? (Register.RBP, displacement) : null;
        }

        bool Field(int offset, int size, out ulong value)
        {
            value = 0UL;
            for (var byteIndex = 0; byteIndex < size; byteIndex++)
            {
                // Stops at the first unknown byte; bytes 03 00 00 00 assemble to 3.
                if (!frame.TryGetValue((descriptorBase, descriptorOffset + offset + byteIndex), out var bytes))
                    return false;
                value |= (ulong)bytes << (8 * byteIndex);
            }

            return true;
        }
    }

    private static bool TryReadString(Il2CppBinary binary, ulong address, ulong length, bool mayBeWide, out string text)
    {
        text = "";
        if (length is 0UL or > MaximumName || !binary.TryMapVirtualAddressToRaw(address, out var rawAddress) || rawAddress <= 0)
            return false;

        var image = binary.GetRawBinaryArray();
        // UTF-16 is tried first. ASCII text read as byte pairs gives non-printable characters, so
        // it falls through to single-byte.
        foreach (var encoding in mayBeWide ? new[] { 2, 1 } : new[] { 1 })
        {
            // `length` counts characters. With length 6 and UTF-16, the characters span 12 bytes,
            // and bytes 12 and 13 must both be zero.
            var terminator = rawAddress + (long)length * encoding;
            // Skips an encoding when the image has no room for the terminator.
            if (terminator + encoding > image.Length)
                continue;

            var value = new StringBuilder();
            var printable = true;
            for (var offset = rawAddress; offset < terminator && printable; offset += encoding)
            {
                var character = encoding is 2 ? (char)(image[offset] | (image[offset + 1] << 8)) : (char)image[offset];
                // Only 0x20 to 0x7E is accepted, and the loop stops at the first character outside
                // that range.
                printable = character is >= ' ' and < (char)127;
                value.Append(character);
            }

            if (printable && image[terminator] is 0 && (encoding is 1 || image[terminator + 1L] is 0))
            {
                text = value.ToString();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Module and Entry are virtual addresses, and their lengths are character counts; all are
    /// resolved by TryReadString.
    /// </summary>
    internal readonly record struct Fields(ulong Module, ulong ModuleLength, ulong Entry, ulong EntryLength, int CallingConvention, int CharSet, bool NoMangle);
}
