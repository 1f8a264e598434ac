/*
 * Checks that an IL instruction comes from a native xorps that clears a register by XORing it with
 * itself. Bytes at the instruction address are re-read and decoded as 64-bit code, then tested by
 * the second Matches.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeSingleZeroProducer
{
    internal static bool Matches(MethodAnalysisContext method,
        ISIL.Instruction producer, LocalVariable destination)
    {
        var context = method.AppContext;
        // Only 64-bit PE binaries on x86 pass, because the decoder below always runs in 64-bit
        // mode.
        if (producer.Address == 0 || context.Binary is not PE { is32Bit: false } ||
            context.InstructionSet is not X86InstructionSet)
        {
            return false;
        }

        var bytes = new List<byte>();
        // Up to 15 bytes, the longest x86 instruction; stops early at an unmappable address.
        for (var i = 0; i < 15; i++)
        {
            if (!context.Binary.TryMapVirtualAddressToRaw(producer.Address + (ulong)i, out var offset) ||
                offset < 0 || offset >= context.Binary.RawLength) break;
            bytes.Add(context.Binary.GetByteAtRawAddress((ulong)offset));
        }

        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes.ToArray()));
        decoder.IP = producer.Address;
        return Matches(decoder.Decode(), destination.Register.Name);
    }

    /// <summary>
    /// Matching operands make the result zero whatever the register held before; xorps with two
    /// different registers is rejected.
    /// </summary>
    internal static bool Matches(Iced.Intel.Instruction producer, string register) =>
        producer.Code == Code.Xorps_xmm_xmmm128 && producer.Op0Register == producer.Op1Register &&
        string.Equals(producer.Op0Register.ToString(), register, System.StringComparison.OrdinalIgnoreCase);
}
