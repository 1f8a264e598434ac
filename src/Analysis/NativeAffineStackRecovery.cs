/*
 * Runs only for 64-bit x86 code in a PE image under a value model other than None or IL, and only
 * when the method's disassembly contains a MOV or LEA that writes RSP. The continuation addresses
 * of exception regions inside the method's byte range are collected as extra roots and passed with
 * the graph and native instructions to the graph-level Run. The helpers match a native MOV or LEA
 * source to its ISIL operand, classify write accesses, and read register offsets from an
 * AffineState in which RSP counts as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers the small affine stack-pointer adjustments (MOV or LEA into RSP) of
/// 64-bit x86 methods in PE binaries. The continuations of the method's
/// exception regions are used as additional roots of the analysis.
/// </summary>
internal static partial class NativeAffineStackRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.ValueModel is ValueModelMode.None or ValueModelMode.IL || method.ControlFlowGraph is not { } graph || method.AppContext.Binary is not PE { is32Bit: false } pe || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        // Disassembles the raw bytes at the method's native address, so the instructions carry
        // their real addresses.
        var code = X86Utils.Disassemble(method.RawBytes.ToArray(), method.UnderlyingPointer);
        if (!HasRestore(code))
            return false;
        // Only regions lying within pointer to pointer + length contribute, each giving its
        // continuation address.
        var roots = pe.ExceptionRegions.GetRegionsInRange(method.UnderlyingPointer, method.UnderlyingPointer + (ulong)method.RawBytes.Length).Select(r => r.Continuation);
        return Run(graph, code, roots);
    }

    /// <summary>
    /// Any MOV or LEA whose destination register is RSP counts; without one, Run returns false.
    /// </summary>
    private static bool HasRestore(IEnumerable<Instruction> code) => code.Any(n => n.Mnemonic is Mnemonic.Mov or Mnemonic.Lea && n.Op0Kind == OpKind.Register && n.Op0Register == Register.RSP);

    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    /// <summary>
    /// Example: mov rsp, rbp matches an ISIL register named rbp; lea rsp, [rsp+20h] matches a
    /// StackAddress with offset 20h; lea rsp, [rbp] matches register rbp. The displacement is cast
    /// to long, so a negative offset compares as negative.
    /// </summary>
    private static bool MatchesSource(Instruction native, object? source)
        => native.Mnemonic == Mnemonic.Mov && source is Cpp2IL.Core.ISIL.Register register && register.Name == X86Utils.GetRegisterName(native.Op1Register) ||
           native.Mnemonic == Mnemonic.Lea && (native.MemoryBase == Register.RSP && source is StackAddress address && address.Offset == (long)native.MemoryDisplacement64 ||
                                               native.MemoryDisplacement64 == 0 && source is Cpp2IL.Core.ISIL.Register memoryRegister && memoryRegister.Name == X86Utils.GetRegisterName(native.MemoryBase));

    private struct AffineState
    {
        public Dictionary<Register, long> aliases;
    }

    /// <summary>
    /// RSP reads as zero, so stored values are offsets from RSP; returns false when the register
    /// has no recorded alias.
    /// </summary>
    private static bool TryGetDelta(Register register, out long value, ref AffineState state)
    {
        if (register == Register.RSP)
        {
            value = 0;
            return true;
        }
        return state.aliases.TryGetValue(register, out value);
    }
}
