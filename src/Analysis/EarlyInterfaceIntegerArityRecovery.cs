/*
 * Recognizes calls to a native interface invoker helper on 64-bit PE x86 binaries and trims their
 * ISIL argument list. The call must be preceded by a fixed six-instruction native setup: a
 * receiver load into r8, a null test and branch, a RIP-relative metadata load into rdx, a slot
 * immediate into ecx, then the call. The method-level Run supplies the metadata lookup and a
 * lazily decoded native instruction map to the graph-level Run. The graph-level Run asks TrySetup
 * for the metadata address and slot, then checks the interface method in that slot. TrySetup
 * matches the native bytes against ISIL moves at the same addresses, requires the receiver load to
 * dominate the call, and allows only the setup itself on every path between them.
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
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Cpp2IL.Core.ISIL.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

// Trims the surplus arguments of native interface invoker calls whose target slot resolves to a
// parameterless instance method returning an int. The receiver load must dominate the call.
internal static class EarlyInterfaceIntegerArityRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Any other binary format, a 32-bit PE, another instruction set or a missing graph leaves
        // the method untouched and reports no change.
        if (method.AppContext.Binary is not (LibCpp2IL.PE.PE { is32Bit: false })
            || method.AppContext.InstructionSet is not X86InstructionSet
            || method.ControlFlowGraph is not { } graph)
            return false;

        // Decoded only when a candidate call first reaches TrySetup, then reused for every later
        // candidate in this method.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        return Run(graph, address => NativeInterfaceScalarReturnInvoker.Matches(method.AppContext, address), address =>
        {
            // Only TypeInfo or Type metadata usages resolve to a type; any other global, or none
            // at the address, yields null and the call is skipped.
            var field = method.AppContext.LibCpp2IlContext.GetAnyGlobalByAddress(address);
            return field?.Type is LibCpp2IL.MetadataUsageType.TypeInfo or LibCpp2IL.MetadataUsageType.Type
                ? Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, field.AsType())
                : null;
        }, () => native ??= X86Utils.Iterate(method).ToDictionary(i => i.IP));
    }

    /// <summary>
    /// The lookups are injected: forwards filters invoker targets, typeAt maps a metadata address
    /// to a type, and native supplies decoded instructions keyed by address.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        Func<ulong, bool> forwards,
        Func<ulong, TypeAnalysisContext?> typeAt,
        Func<IReadOnlyDictionary<ulong, Iced.Intel.Instruction>> native)
    {
        var changed = false;
        foreach (var call in graph.Instructions)
        {
            // Only calls with more than five operands have anything to trim, and address 0 has no
            // native counterpart to match against.
            if (call is not { OpCode: OpCode.Call, Address: not 0 } || call.Operands is not { Count: > 5 })
                continue;
            if (call is { CarriesASpellableConversion: true }
                or { NumericConversion: not null }
                or { WidthExtension: not null })
                continue;
            // Operands must be the target, then unversioned rax, rcx, rdx and r8 in that order,
            // and any extras must also be unversioned registers, so trimming removes only register
            // placeholders.
            if (call.Operands[0] is not ulong target || !forwards(target)
                || call.Operands[1] is not Register { Name: "rax", Version: -1 }
                || call.Operands[2] is not Register { Name: "rcx", Version: -1 }
                || call.Operands[3] is not Register { Name: "rdx", Version: -1 }
                || call.Operands[4] is not Register { Name: "r8", Version: -1 }
                || call.Operands.Skip(5).Any(o => o is not Register { Version: -1 }))
                continue;
            // TrySetup yields the RIP-relative address loaded into rdx and the slot number loaded
            // into ecx.
            if (!TrySetup(graph, call, native(), out var metadata, out var slot) || typeAt(metadata) is not { IsInterface: true } interfaceType)
                continue;

            // Take(2) is enough to tell whether exactly one method occupies the slot; the list
            // pattern then rejects both zero and two matches.
            var slotMethods = interfaceType.Methods.Where(m => m.VTableSlot == slot).Take(2).ToArray();
            if (slotMethods is not [{ IsStatic: false, Parameters.Count: 0, GenericParameters.Count: 0, ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 }])
                continue;

            // For example, eight operands become five: RemoveRange(5, 3) keeps the target and rax,
            // rcx, rdx, r8.
            call.Operands.RemoveRange(5, call.Operands.Count - 5);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A negative int never matches, and any other operand type, including null, gives false.
    /// </summary>
    private static bool IntegerEquals(object? value, uint expected) => value switch
    {
        int i => i >= 0 && i == (int)expected,
        uint u => u == expected,
        long l => l == expected,
        ulong u64 => u64 == expected,
        _ => false,
    };

    /// <summary>
    /// Returns false with metadata and slot left at 0 unless every check passes; allowZeroSlot also
    /// accepts a xor-cleared slot register as slot 0.
    /// </summary>
    internal static bool TrySetup(ISILControlFlowGraph graph, Instruction call, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        out ulong metadata, out ushort slot, bool allowZeroSlot = false)
    {
        metadata = 0;
        slot = 0;
        if (!native.TryGetValue(call.Address, out var invoke))
            return false;

        // Take exactly six consecutive native instructions ending in the call.
        var instructions = native.Values.Where(i => i.IP <= call.Address).OrderByDescending(i => i.IP).Take(6).Reverse().ToArray();
        // Fewer than six instructions at or below the call, or a last instruction that is not the
        // call, cannot form the sequence.
        if (instructions.Length != 6 || instructions[^1].IP != call.Address)
            return false;

        // The six must be back to back (each NextIP equals the following IP) and carry no lock,
        // rep, repne or segment prefix.
        for (var i = 0; i < instructions.Length; i++)
            if (instructions[i].HasLockPrefix || instructions[i].HasRepPrefix || instructions[i].HasRepnePrefix
                || instructions[i].SegmentPrefix != Iced.Intel.Register.None
                || (i > 0 && instructions[i - 1].NextIP != instructions[i].IP))
                return false;

        var (load, component, branch, interfaceLoad, slotLoad) =
            (instructions[0], instructions[1], instructions[2], instructions[3], instructions[4]);
        // With allowZeroSlot, the slot instruction is tested against a synthetic move of 0 into
        // rcx; only a matching xor counts as slot 0, otherwise the mov's 32-bit immediate is the
        // slot.
        var slotLoadsUsesNull = allowZeroSlot
                                && EarlyInterfaceScalarReturnRecovery.MatchesNativeSetup(
                                    new Instruction(0, OpCode.Move, new Register(null, "rcx", -1), 0), 0, slotLoad);
        var zeroSlot = slotLoadsUsesNull && slotLoad.Mnemonic == Mnemonic.Xor;
        var slotValue = zeroSlot ? 0u : slotLoad.Immediate32;

        // The je must branch outside the range from the load through the call, and a mov slot must
        // not exceed 65535.
        if (load is not
            {
                Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op0Register: Iced.Intel.Register.R8, Op1Kind: OpKind.Memory,
                IsIPRelativeMemoryOperand: false, MemoryIndex: Iced.Intel.Register.None
            }
            || load.MemorySize.GetSize() != 8 || load.MemoryBase.GetSize() != 8
            || component is not { Mnemonic: Mnemonic.Test, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register, Op0Register: Iced.Intel.Register.R8, Op1Register: Iced.Intel.Register.R8 }
            || branch is not { Mnemonic: Mnemonic.Je, Op0Kind: OpKind.NearBranch64 }
            || (branch.NearBranchTarget >= load.IP && branch.NearBranchTarget <= invoke.IP)
            || interfaceLoad is not
            {
                Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op0Register: Iced.Intel.Register.RDX, Op1Kind: OpKind.Memory,
                IsIPRelativeMemoryOperand: true
            }
            || interfaceLoad.MemorySize.GetSize() != 8
            || (!zeroSlot && (slotLoad is not
                {
                    Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op0Register: Iced.Intel.Register.ECX, Op1Kind: OpKind.Immediate32
                } || slotValue > ushort.MaxValue))
            || invoke is not { Mnemonic: Mnemonic.Call, Op0Kind: OpKind.NearBranch64 }
            || call.Operands[0] is not ulong callTarget || invoke.NearBranchTarget != callTarget)
            return false;

        // A native branch landing after the load and up to the call would enter mid-sequence, so
        // it rejects the match; a target exactly at load.IP is still allowed.
        if (native.Values.Any(i => i.Op0Kind == OpKind.NearBranch64 && i.NearBranchTarget > load.IP && i.NearBranchTarget <= invoke.IP))
            return false;

        // Each argument register must be set by a single move at the matching native address.
        var receiver = FindSetup(load.IP, "r8");
        var interfaceLoaded = FindSetup(interfaceLoad.IP, "rdx");
        var slotLoaded = FindSetup(slotLoad.IP, "rcx");
        // The ISIL receiver move must read 8 bytes from the same base register name and
        // displacement as the native load. The rdx move must read a constant 8-byte operand at the
        // RIP-relative address, and the rcx source must equal the slot value.
        if (receiver is not
            {
                Operands: [Register receiverDestination, MemoryOperand
                {
                    ValueSize: 8, Base: Register { Name: var receiverName, Version: -1 }, Index: null
                } receiverMemory],
                OpCode: OpCode.Move
            }
            || receiverName != X86Utils.GetRegisterName(load.MemoryBase) || receiverMemory.Addend != (long)load.MemoryDisplacement64
            || interfaceLoaded is not { Operands: [_, MemoryOperand { IsConstant: true, ValueSize: 8 } meta], OpCode: OpCode.Move } || meta.Addend != (long)interfaceLoad.IPRelativeMemoryAddress
            || slotLoaded is not { OpCode: OpCode.Move } || !IntegerEquals(slotLoaded.Operands[1], slotValue))
            return false;

        // Yields null both when no ISIL move to the register exists at that address and when more
        // than one does.
        Instruction? FindSetup(ulong address, string name)
        {
            var found = graph.Instructions.Where(i => i.Address == address && i.OpCode == OpCode.Move
                                                      && i.Operands is [Register { Version: -1, Name: var registerName }, _] && registerName == name)
                .Take(2).ToArray();
            return found.Length == 1 ? found[0] : null;
        }

        // Dominance guarantees every path into the call block passes the receiver's block.
        var loadBlock = graph.FindBlockByInstruction(receiver);
        var callBlock = graph.FindBlockByInstruction(call);
        if (loadBlock is null || callBlock is null || !DominatorInfo.ForDominanceQueries(graph).Dominates(loadBlock, callBlock))
            return false;

        // Holds the six native addresses; any ISIL instruction from elsewhere met on the way back
        // invalidates the match.
        var permitted = instructions.Select(i => i.IP).ToHashSet();
        var visited = new HashSet<Block>();
        // Every path back to the receiver load may only pass through the setup sequence itself.
        bool Clean(Block block, int end)
        {
            // An already visited block returns true so loops terminate; only its first visit
            // decides.
            if (!visited.Add(block))
                return true;
            for (var index = end; index >= 0; index--)
            {
                var instruction = block.Instructions[index];
                // Reaching the receiver ends this path, and the receiver itself must carry no
                // conversion.
                if (ReferenceEquals(instruction, receiver))
                    return !instruction.CarriesASpellableConversion && instruction.NumericConversion is null && instruction.WidthExtension is null;
                if (instruction.OpCode == OpCode.Nop)
                    continue;
                if (!permitted.Contains(instruction.Address) || instruction.IsCall || instruction.Destination is MemoryOperand or FieldReference
                    || instruction.CarriesASpellableConversion || instruction.NumericConversion is not null || instruction.WidthExtension is not null)
                    return false;
                // Inside the sequence, only the rdx and rcx setup moves may write an argument
                // register; r8 may be written only by the receiver handled above.
                if (instruction.Destination is Register { Name: "rcx" or "rdx" or "r8" } && !ReferenceEquals(instruction, interfaceLoaded) && !ReferenceEquals(instruction, slotLoaded))
                    return false;
            }
            // A block without predecessors means the entry was reached without meeting the
            // receiver, so that path fails; every predecessor path must succeed.
            return block.Predecessors.Count > 0 && block.Predecessors.All(predecessor => Clean(predecessor, predecessor.Instructions.Count - 1));
        }

        // If the call is first in its block, the start index is -1, the loop is skipped and the
        // walk goes straight to the predecessors.
        if (!Clean(callBlock, callBlock.Instructions.IndexOf(call) - 1))
            return false;
        // The slot was limited to 65535 above, so the ushort cast loses nothing.
        metadata = interfaceLoad.IPRelativeMemoryAddress;
        slot = (ushort)slotValue;
        return true;
    }
}
