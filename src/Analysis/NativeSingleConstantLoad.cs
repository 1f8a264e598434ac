/*
 * Checks that an IL float load really comes from a movss instruction that reads a 4-byte constant
 * through a RIP-relative address. The first Matches re-reads the native bytes at the load's
 * address and decodes them. The second Matches compares that decoded instruction with the IL
 * operand and destination register.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeSingleConstantLoad
{
    internal static bool Matches(MethodAnalysisContext method,
        ISIL.Instruction load, LocalVariable destination, ISIL.MemoryOperand memory)
    {
        var context = method.AppContext;
        // Decoding below is hard-wired to 64-bit mode, so anything other than a 64-bit PE on x86
        // is rejected before bytes are read.
        if (load.Address == 0 || context.Binary is not PE { is32Bit: false } ||
            context.InstructionSet is not X86InstructionSet)
        {
            return false;
        }

        var bytes = new List<byte>();
        // 15 bytes is the longest possible x86 instruction. Reading stops at the first address
        // that doesn't map into the file, which can leave a truncated buffer that decodes as an
        // invalid instruction and then fails the Code test.
        for (var i = 0; i < 15; i++)
        {
            if (!context.Binary.TryMapVirtualAddressToRaw(load.Address + (ulong)i, out var offset) ||
                offset < 0 || offset >= context.Binary.RawLength) break;
            bytes.Add(context.Binary.GetByteAtRawAddress((ulong)offset));
        }

        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes.ToArray()));
        // The IP must be the real address so that IPRelativeMemoryAddress comes out as the
        // absolute target compared with memory.Addend.
        decoder.IP = load.Address;
        var original = decoder.Decode();
        return Matches(original, destination.Register.Name, memory,
            value => ConstantMemoryRead.IsNameable(value, context.Binary));
    }

    /// <summary>
    /// The readOnly check runs last, so it is only reached once every structural test has passed.
    /// The register name match ignores case.
    /// </summary>
    internal static bool Matches(Iced.Intel.Instruction load, string register,
        ISIL.MemoryOperand memory, System.Func<ISIL.MemoryOperand, bool> readOnly) =>
        memory.IsConstant && memory.ValueSize == 4 && load.Code == Code.Movss_xmm_xmmm32 &&
        load.IsIPRelativeMemoryOperand &&
        (long)load.IPRelativeMemoryAddress == memory.Addend &&
        string.Equals(load.Op0Register.ToString(), register, System.StringComparison.OrdinalIgnoreCase) &&
        load.SegmentPrefix == Iced.Intel.Register.None && readOnly(memory);
}
