/*
 * Gates a zero-copy recovery pass for a method's ISIL graph. It runs only for 64-bit x86 PE
 * binaries with aggregate value modelling, and only when some local-to-local move copies a local
 * whose single definition loads literal zero. It then bounds the method's native bytes by its
 * unwind range and disassembles them. Finally it passes the graph, the native instructions and two
 * predicates to the graph-level Run overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeScalarZeroCopyRecovery
{
    internal static int Run(MethodAnalysisContext method)
    {
        // Each unmet precondition returns 0 before the graph is touched.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) ||
            method.ControlFlowGraph is not { } graph ||
            method.AppContext.Binary is not PE binary ||
            binary.is32Bit ||
            method.AppContext.InstructionSet is not X86InstructionSet)
            return 0;
        var definitions = Definitions(graph);
        // This check uses only ISIL, so it runs before any native bytes are read.
        if (!graph.Instructions.Any(row => row.OpCode == OpCode.Move &&
                                           row.Operands is [LocalVariable, LocalVariable { } source] &&
                                           definitions.TryGetValue(source, out var producer) && Zero(producer)))
            return 0;
        // The range must start exactly at the method pointer and span 1 to 0x10000 bytes. That
        // keeps the checked int cast and the raw slice in bounds.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var start, out var end, false) ||
            start != method.UnderlyingPointer ||
            end <= start || end - start > 0x10000UL ||
            !binary.IsFileBackedData(start, checked((int)(end - start))) ||
            !binary.TryMapVirtualAddressToRaw(start, out var raw) ||
            !NativeExceptionalEntryProof.TryRead(binary, start, end, out var entries, out _))
            return 0;
        var native = X86Utils.Disassemble(binary.GetRawBinaryContent().Slice((int)raw, (int)(end - start)).ToArray(), start, false).ToArray();
        // A span is rejected if any exceptional entry lies strictly inside it. For value 0x1000
        // and length 8, entry 0x1004 rejects it, while 0x1000 and 0x1008 do not.
        return Run(graph, native,
            (value, length) => !entries.Any(e => e > value && e < value + (uint)length) && SharedReferenceCallerEntries.Proves(method, value, length),
            destination => ScalarConsumers(graph, destination, native));
    }

    /// <summary>
    /// Locals with two or more defining rows are dropped, so a hit means a unique definition.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> Definitions(ISILControlFlowGraph graph) => graph.Instructions
        .Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

    /// <summary>
    /// Zero counts in int, long, uint or ulong form, but any conversion or width extension
    /// disqualifies the row.
    /// </summary>
    private static bool Zero(Instruction row) =>
        row.OpCode == OpCode.Move && row.NumericConversion is null && row.WidthExtension is null && row.Operands.Count == 2 &&
        row.Operands[1] is 0 or 0L or 0U or 0UL;

    /// <summary>
    /// Comparing full registers makes ECX match RCX. Only 4- or 8-byte general-purpose registers
    /// qualify.
    /// </summary>
    private static bool Physical(LocalVariable local, Register register) =>
        Enum.TryParse<Register>(local.Register.Name, true, out var source) && register.IsGPR() && register.GetSize() is 4 or 8 &&
        source.GetFullRegister() == register.GetFullRegister();

    private static bool Immediate(OpKind kind) => kind is OpKind.Immediate8 or OpKind.Immediate32
        or OpKind.Immediate64 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64;
    /// <summary>
    /// Rejects invalid decodes and any lock, rep, segment or opmask prefix.
    /// </summary>
    private static bool Plain(Iced.Intel.Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix &&
        !n.HasRepnePrefix && n.SegmentPrefix == Register.None && n.OpMask == Register.None;
}
