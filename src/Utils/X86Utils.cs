using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Decoding of x86-64 machine code with Iced, the bounds of native function bodies, and the ISIL
/// names of machine registers.
/// </summary>
public static class X86Utils
{
    /// <summary>
    /// The most bytes a body whose end the binary's function table does not give is scanned for.
    /// </summary>
    private const int MaxScannedBodyLength = 0x10000;

    /// <summary>
    /// The ISIL name of a machine register. General-purpose registers are named by their full
    /// 64-bit register whatever the width used (eax, ax and al are all "rax"); vector registers by
    /// their xmm register ("ymm3" is "xmm3"); everything else by its lower-case name. None gives an
    /// empty name.
    /// </summary>
    public static string GetRegisterName(Register register)
    {
        if (register == Register.None)
            return string.Empty;

        if (register.IsVectorRegister())
            return "xmm" + (register.GetNumber() & 31);

        if (register.IsGPR())
            register = register.GetFullRegister();

        return register.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Decodes the method's native body.
    /// </summary>
    public static InstructionList Disassemble(this MethodAnalysisContext method)
        => Disassemble(method.RawBytes, method.UnderlyingPointer);

    /// <inheritdoc cref="Disassemble(ReadOnlyMemory{byte}, ulong, bool)"/>
    public static InstructionList Disassemble(this byte[] bytes, ulong methodBase, bool allowInlineData = true)
        => Disassemble(new ReadOnlyMemory<byte>(bytes), methodBase, allowInlineData);

    /// <inheritdoc cref="Disassemble(ReadOnlyMemory{byte}, ulong, bool)"/>
    public static InstructionList Disassemble(this Memory<byte> bytes, ulong methodBase, bool allowInlineData = true)
        => Disassemble((ReadOnlyMemory<byte>)bytes, methodBase, allowInlineData);

    /// <summary>
    /// Decodes the bytes as 64-bit code placed at <paramref name="methodBase"/>. With
    /// <paramref name="allowInlineData"/> the whole range is decoded and bytes that are no
    /// instruction (data inside the code) come out as invalid instructions; without it decoding
    /// stops before the first such bytes, which also drops a trailing partial instruction.
    /// </summary>
    public static InstructionList Disassemble(this ReadOnlyMemory<byte> bytes, ulong methodBase, bool allowInlineData = true)
    {
        var instructions = new InstructionList();
        foreach (var instruction in Iterate(bytes, methodBase, allowInlineData))
            instructions.Add(instruction);
        return instructions;
    }

    /// <summary>
    /// Decodes the method's native body lazily, one instruction at a time.
    /// </summary>
    public static IEnumerable<Instruction> Iterate(this MethodAnalysisContext method)
        => Iterate(method.RawBytes, method.UnderlyingPointer);

    /// <inheritdoc cref="Iterate(ReadOnlyMemory{byte}, ulong, bool)"/>
    public static IEnumerable<Instruction> Iterate(this byte[] bytes, ulong methodBase, bool allowInlineData = true)
        => Iterate(new ReadOnlyMemory<byte>(bytes), methodBase, allowInlineData);

    /// <inheritdoc cref="Iterate(ReadOnlyMemory{byte}, ulong, bool)"/>
    public static IEnumerable<Instruction> Iterate(this Memory<byte> bytes, ulong methodBase, bool allowInlineData = true)
        => Iterate((ReadOnlyMemory<byte>)bytes, methodBase, allowInlineData);

    /// <summary>
    /// Decodes the bytes lazily as 64-bit code placed at <paramref name="methodBase"/>, with the
    /// same handling of undecodable bytes as <see cref="Disassemble(ReadOnlyMemory{byte}, ulong, bool)"/>.
    /// </summary>
    public static IEnumerable<Instruction> Iterate(this ReadOnlyMemory<byte> bytes, ulong methodBase, bool allowInlineData = true)
    {
        if (bytes.IsEmpty)
            yield break;

        var reader = MemoryMarshal.TryGetArray(bytes, out var segment)
            ? new ByteArrayCodeReader(segment.Array!, segment.Offset, segment.Count)
            : new ByteArrayCodeReader(bytes.ToArray());
        var decoder = Decoder.Create(64, reader, methodBase);
        var end = methodBase + (ulong)bytes.Length;

        while (decoder.IP < end)
        {
            decoder.Decode(out var instruction);
            if (instruction.IsInvalid && !allowInlineData)
                yield break;
            yield return instruction;
        }
    }

    /// <summary>
    /// The native bytes of the function that starts at <paramref name="address"/>: up to the end the
    /// binary's function table gives for it or, for a function the table does not list (a leaf
    /// function needs no unwind entry), up to the end found by following its control flow. Empty
    /// when the address is 0 or not in the file.
    /// </summary>
    public static Memory<byte> GetRawManagedOrCaCacheGenMethodBody(ulong address, bool isCaGen, Il2CppBinary binary)
    {
        if (address == 0 || !binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0 || raw >= binary.RawLength)
            return Memory<byte>.Empty;

        var file = binary.GetRawBinaryArray();
        var available = (int)Math.Min(file.LongLength - raw, MaxScannedBodyLength);

        // The mapped range must stay inside one section: the last byte maps back to the same
        // distance from the first.
        int length;
        if (binary.TryGetFunctionStart(address, out var start) && start == address &&
            binary.TryGetFunctionEnd(address, out var end) && end > address && end - address <= (ulong)available)
            length = (int)(end - address);
        else
            length = FollowBodyLength(file.AsMemory((int)raw, available), address, binary);

        if (length <= 0 || !binary.TryMapVirtualAddressToRaw(address + (ulong)length - 1, out var last) || last != raw + length - 1)
            return Memory<byte>.Empty;

        return file.AsMemory((int)raw, length);
    }

    /// <summary>
    /// The decoded instructions of the function at <paramref name="address"/>, bounded as in
    /// <see cref="GetRawManagedOrCaCacheGenMethodBody"/>. With <paramref name="peek"/> decoding ends
    /// before any bytes that are no instruction.
    /// </summary>
    public static IEnumerable<Instruction> GetMethodBodyAtVirtAddressNew(ulong address, bool peek, Il2CppBinary binary)
        => Iterate(GetRawManagedOrCaCacheGenMethodBody(address, false, binary), address, !peek);

    /// <summary>
    /// The length of a function body found by decoding forward from its entry: the body ends after
    /// the first return, unconditional jump or trap that no earlier branch jumps past, or where a
    /// function the binary lists begins.
    /// </summary>
    private static int FollowBodyLength(ReadOnlyMemory<byte> bytes, ulong start, Il2CppBinary binary)
    {
        var end = start + (ulong)bytes.Length;
        ulong furthestTarget = start;
        foreach (var instruction in Iterate(bytes, start, false))
        {
            switch (instruction.FlowControl)
            {
                case FlowControl.ConditionalBranch:
                case FlowControl.UnconditionalBranch when instruction.Op0Kind is OpKind.NearBranch64:
                    var target = instruction.NearBranchTarget;
                    if (target > instruction.IP && target < end && target > furthestTarget)
                    {
                        // A conditional branch forward extends the body; so does a short jump over
                        // code that goes on, but not a jump followed by padding (a tail jump).
                        var span = bytes.Span;
                        var following = (int)(instruction.NextIP - start);
                        if (instruction.FlowControl == FlowControl.ConditionalBranch ||
                            target - instruction.NextIP < 0x1000 && following < span.Length && span[following] != 0xCC)
                            furthestTarget = target;
                    }
                    break;
            }

            var terminal = instruction.FlowControl is FlowControl.Return or FlowControl.UnconditionalBranch or FlowControl.IndirectBranch or FlowControl.Interrupt
                           || instruction.Mnemonic == Mnemonic.Ud2;
            if (terminal && instruction.NextIP > furthestTarget)
                return (int)(instruction.NextIP - start);
            if (binary.TryGetFunctionStart(instruction.NextIP, out var next) && next == instruction.NextIP)
                return (int)(instruction.NextIP - start);
        }

        return 0;
    }
}
