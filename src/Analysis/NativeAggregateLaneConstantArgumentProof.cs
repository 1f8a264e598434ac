/*
 * Returns the disassembled x86 body of a managed method only when the instructions the analyser
 * iterates for it agree with a fresh disassembly of the bytes its unwind range covers, and yields
 * null otherwise. Matches maps a managed parameter to its native argument register so that a call
 * site can be checked against a literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static partial class NativeAggregateLaneConstantArgumentProof {
    internal static Instruction[]? Read(MethodAnalysisContext method, bool requireClosedEntries = true) {
        if(method.AppContext.InstructionSet is not X86InstructionSet) return null;
        var binary = method.AppContext.Binary;
        // Functions with no unwind entry go to the leaf reader, which is given the same
        // closed-entry flag.
        if(!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var start, out var end)) return NativeAggregateLeaf.Read(method, requireClosedEntries);
        // The range must start at the method pointer, span 1 to 0x10000 bytes and map to one
        // contiguous raw run: a 0x40-byte function at raw 0x1000 must have its last byte at raw
        // 0x103F.
        if(start != method.UnderlyingPointer || end <= start || end - start > 0x10000 || !binary.IsFileBackedData(start, (int)(end - start)) || !binary.TryMapVirtualAddressToRaw(start, out var first) || !binary.TryMapVirtualAddressToRaw(end - 1, out var last) || first < 0 || last >= binary.RawLength || last - first != (long)(end - start - 1) || requireClosedEntries && !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, (int)(end - start))) return null;
        var arch = binary.GetRawBinaryContent().Slice((int)first, (int)(end - start)).ToArray();
        var rows = X86Utils.Iterate(method).ToArray();
        var owned = X86Utils.Disassemble(arch, start).ToArray();
        return MatchReadBody(rows, owned);
    }
    internal static Instruction[]? MatchReadBody(IReadOnlyList<Instruction> body, IReadOnlyList<Instruction> owned) => X86JoinedLaneStoreRecovery.MatchesOwnedBody(body, owned, out _) ? body.ToArray() : null;
    internal static bool Matches(IReadOnlyList<Instruction> body, ulong callAddress, MethodAnalysisContext target, int parameter, ulong literal) {
        var registers = X64CallingConventionResolver.ResolveForManaged(target);
        // Instance methods use slot 0 for this, so parameter 1 of an instance method resolves to
        // slot 2.
        int managedIndex = parameter + (target.IsStatic ? 0 : 1);
        return registers[managedIndex] is ISIL.Register r && Matches(body, callAddress, target.UnderlyingPointer, Enum.Parse<global::Iced.Intel.Register>(r.Name, true), literal);
    }
    private static bool Wide(Instruction row) => row.Mnemonic is Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movups;
    private static bool Writes(OpAccess access) => access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
