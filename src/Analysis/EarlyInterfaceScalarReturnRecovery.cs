/*
 * Recovers float and double return values for calls that reach interface methods through a
 * forwarding invoker in 64-bit PE x86 code, where the lifted call records its result in rax. The
 * first Run adapts a method context into callbacks: invoker matching, metadata-to-type resolution,
 * and checks against a map of decoded native instructions that is built lazily and shared by all
 * callbacks. The second Run finds qualifying calls and recovers the interface metadata address and
 * vtable slot from the rcx, rdx and r8 setup. It tries a straight-line backward scan first and
 * falls back to EarlyInterfaceIntegerArityRecovery. It keeps calls whose single matching member
 * returns float or double. Some of these must then pass an xmm0 liveness check before the
 * surviving calls have their return operand rewritten to xmm0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Graphs;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Cpp2IL.Core.ISIL.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

internal static class EarlyInterfaceScalarReturnRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE images that use the x86 instruction set and already have a graph are
        // handled; anything else changes nothing and returns false.
        if (method.AppContext.Binary is not PE { is32Bit: false } ||
            method.AppContext.InstructionSet is not X86InstructionSet ||
            method.ControlFlowGraph is not { } graph)
            return false;

        // Decoded on the first demand by any callback below and reused afterwards, keyed by
        // instruction address.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        return Run(graph,
            address => NativeInterfaceScalarReturnInvoker.Matches(method.AppContext, address),
            slot =>
            {
                var global = method.AppContext.LibCpp2IlContext.GetAnyGlobalByAddress(slot);
                // Only metadata usages that name a type can give an owner; any other global, or no
                // global at all, yields null, and the call is skipped.
                return global?.Type is MetadataUsageType.TypeInfo
                    or MetadataUsageType.Type
                    ? Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, global.AsType())
                    : null;
            },
            (row, role) =>
            {
                native ??= X86Utils.Iterate(method).ToDictionary(i => i.IP);
                return native.TryGetValue(row.Address, out var instruction) && MatchesNativeSetup(row, role, instruction);
            },
            (call, setup) =>
            {
                native ??= X86Utils.Iterate(method).ToDictionary(i => i.IP);
                return MatchesNativeSequence(call, setup, native);
            },
            () => native ??= X86Utils.Iterate(method).ToDictionary(i => i.IP));
    }

    /// <summary>
    /// Returns true when at least one call was rewritten. When native is null, only straight-line
    /// setups can succeed.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, Func<ulong, bool> forwards, Func<ulong, TypeAnalysisContext?> typeAt, Func<Instruction, int, bool> nativeSetup, Func<Instruction, IReadOnlyList<Instruction>, bool> nativeSequence, Func<IReadOnlyDictionary<ulong, Iced.Intel.Instruction>>? native = null)
    {
        var result = new HashSet<Instruction>();
        var numericResult = new HashSet<Instruction>();
        var expectedReturnTypes = new Dictionary<Instruction, Il2CppTypeEnum>();

        foreach (var call in graph.Instructions)
        {
            // The expected operand layout is the target, then the return register rax, then the
            // argument registers rcx, rdx and r8, all unversioned (Version -1). Calls that carry
            // any conversion or width extension are left alone.
            if (call is null || call.OpCode != OpCode.Call || call.Address == 0 ||
                call.Operands is not { Count: >= 5 } || call.NumericConversion.HasValue ||
                call.WidthExtension.HasValue || call.CarriesASpellableConversion ||
                call.Operands[0] is not ulong target || !forwards(target) ||
                call.Operands[1] is not Register { Name: "rax", Version: -1 } ||
                call.Operands[2] is not Register { Name: "rcx", Version: -1 } ||
                call.Operands[3] is not Register { Name: "rdx", Version: -1 } ||
                call.Operands[4] is not Register { Name: "r8", Version: -1 })
                continue;

            if (graph.FindBlockByInstruction(call) is not { } block)
                continue;
            var straightLine = TryStraightLineSetup(call, block, nativeSetup, nativeSequence, out var metadata, out var slot);
            var recovered = straightLine;
            // The fallback writes its own metadata and slot, replacing the zeros left by the
            // failed straight-line attempt.
            if (!recovered && native != null)
                recovered = EarlyInterfaceIntegerArityRecovery.TrySetup(graph, call, native(), out metadata, out slot, true);
            if (!recovered || typeAt(metadata) is not { IsInterface: true } owner)
                continue;

            // Take(2) is enough to tell a unique member from a shared slot, because zero or two
            // matches both fail the pattern below.
            var methods = owner.Methods.Where(m => m.VTableSlot == slot).Take(2).ToArray();
            if (methods is not [{ IsStatic: false, Parameters.Count: 0, GenericParameters.Count: 0 } member] ||
                member.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8))
                continue;
            // A double-returning member found through the fallback must also pass TrySetup with
            // the flag set to false.
            if (!straightLine && member.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R8 &&
                !EarlyInterfaceIntegerArityRecovery.TrySetup(graph, call, native!(), out _, out _, false))
                continue;

            result.Add(call);
            // Fallback recoveries, and straight-line ones with slot 0, must pass the xmm0 lifetime
            // check below; other calls are accepted as they are.
            if (!straightLine || slot == 0)
                numericResult.Add(call);
            expectedReturnTypes[call] = member.ReturnType.Type;
        }

        bool removed;
        // Removing one call shrinks the planned set. That can expose a post-clobber xmm0 read for
        // another call whose path used to stop at it, so checking repeats until a pass removes
        // nothing.
        do
        {
            removed = false;
            foreach (var call in numericResult.ToArray())
                if (!HasResultLifetime(graph, call, result))
                {
                    numericResult.Remove(call);
                    result.Remove(call);
                    removed = true;
                }
        } while (removed);

        foreach (var call in result)
        {
            // Under the x64 convention a float or double comes back in xmm0, so the rax result
            // operand is replaced and the expected type is recorded with it.
            call.Operands[1] = new Register(null, "xmm0", -1);
            call.NativeFloatingReturnType = expectedReturnTypes[call];
        }

        return result.Count != 0;
    }

    /// <summary>
    /// Searches breadth-first forward from the call over (block, start index, clobbered) states. A
    /// path ends where xmm0 is redefined, either by a planned call or by an instruction writing
    /// xmm0. The search fails as soon as xmm0 is read after some other call or indirect call on the
    /// path. The visited set stops loops from repeating.
    /// </summary>
    internal static bool HasResultLifetime(ISILControlFlowGraph graph, Instruction call, HashSet<Instruction> planned)
    {
        var block = graph.FindBlockByInstruction(call)!;
        var blocks = new Queue<(Block Block, int Index, bool Clobbered)>();
        var visited = new HashSet<(Block, int, bool)>();
        blocks.Enqueue((block, block.Instructions.IndexOf(call) + 1, false));

        while (blocks.TryDequeue(out var state))
        {
            if (!visited.Add(state))
                continue;
            var clobbered = state.Clobbered;
            var changed = false;
            for (var index = state.Index; index < state.Block.Instructions.Count; index++)
            {
                var current = state.Block.Instructions[index];
                // The read check runs before the redefinition check, so an instruction that both
                // reads and writes xmm0 after a clobber still fails.
                if (clobbered && current.Sources.Any(source => source is Register { Name: "xmm0" }))
                    return false;
                if (planned.Contains(current) || current.Destination is Register { Name: "xmm0" })
                {
                    changed = true;
                    break;
                }
                if (current.IsCall || current.OpCode == OpCode.IndirectCall)
                    clobbered = true;
            }
            // Only a block scanned to its end without a redefinition passes the clobbered flag on
            // to its successors.
            if (!changed)
                foreach (var successor in state.Block.Successors)
                    blocks.Enqueue((successor, 0, clobbered));
        }
        return true;
    }

    /// <summary>
    /// Walks back from the call for at most 12 instructions, with nops counted, keeping the nearest
    /// unconverted move into each of rcx, rdx and r8. Any other instruction, or a converted move,
    /// stops the walk.
    /// </summary>
    private static bool TryStraightLineSetup(Instruction call, Block block, Func<Instruction, int, bool> nativeSetup, Func<Instruction, IReadOnlyList<Instruction>, bool> nativeSequence, out ulong metadata, out ushort slot)
    {
        metadata = 0;
        slot = 0;
        var rows = new Instruction?[3];
        var roles = 0;

        for (int index = block.Instructions.IndexOf(call) - 1, steps = 0;
             index >= 0 && roles != rows.Length && steps < 12; index--, steps++)
        {
            var row = block.Instructions[index];
            if (row.OpCode == OpCode.Nop)
                continue;
            if (row is not
                {
                    OpCode: OpCode.Move,
                    Address: not 0,
                    Operands: [Register { Version: -1 } destination, _]
                } ||
                row.Address >= call.Address)
                break;
            // The role index is both the position in rows and the argument order that the native
            // checks expect.
            var role = destination.Name switch { "rcx" => 0, "rdx" => 1, "r8" => 2, _ => -1 };
            if (row.CarriesASpellableConversion ||
                row.NumericConversion.HasValue || row.WidthExtension.HasValue)
                break;
            // An earlier move into a role that is already filled is skipped, because the move
            // nearest the call is the one the call sees.
            if (role < 0 || rows[role] != null)
                continue;
            rows[role] = row;
            roles++;
        }

        // All three roles must be found and match native code laid out contiguously. rcx must hold
        // a slot, rdx must load from a constant 8-byte memory location, and r8 must copy a
        // register.
        if (roles != 3 || rows.Where((row, role) => !nativeSetup(row!, role)).Any() ||
            !nativeSequence(call, rows.ToArray()!) || !TrySlot(rows[0]!.Operands[1], out slot) ||
            rows[1]!.Operands[1] is not MemoryOperand { IsConstant: true, ValueSize: 8 } table ||
            rows[2]!.Operands[1] is not Register { Version: -1 })
            return false;

        // The metadata address is the constant address that rdx is loaded from; typeAt resolves it
        // later.
        metadata = (ulong)table.Addend;
        return true;
    }

    /// <summary>
    /// Accepts non-negative integers up to ushort.MaxValue. For example, 3L gives slot 3, while -1
    /// and 70000 both fail.
    /// </summary>
    private static bool TrySlot(object value, out ushort slot)
    {
        slot = 0;
        var raw = value switch
        {
            int v when v >= 0 => (ulong)v,
            uint v => v,
            long v when v >= 0 => (ulong)v,
            ulong v => v,
            _ => (ulong?)null,
        };
        if (raw is not { } address || address > ushort.MaxValue)
            return false;

        slot = (ushort)address;
        return true;
    }

    /// <summary>
    /// Requires the native call to be a direct near call to the same target. It then follows NextIP
    /// from the lowest setup address, and every step must be a setup row or a nop with no prefixes.
    /// For example, rows at 0x100 (5 bytes), 0x105 (7 bytes) and 0x10C (3 bytes) reach a call at
    /// 0x10F in three steps.
    /// </summary>
    internal static bool MatchesNativeSequence(Instruction call, IReadOnlyList<Instruction> setup, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native)
    {
        if (setup.Count != 3 || !native.TryGetValue(call.Address, out var producerRow) || producerRow.Mnemonic != Mnemonic.Call || producerRow.Op0Kind != OpKind.NearBranch64 ||
            call.Operands[0] is not ulong target || producerRow.NearBranchTarget != target ||
            (producerRow.HasLockPrefix || producerRow.HasRepPrefix || producerRow.HasRepnePrefix || producerRow.SegmentPrefix != Iced.Intel.Register.None))
            return false;

        var roles = setup.Select(row => row.Address).ToHashSet();
        // Fewer than three distinct addresses means one row was counted for two roles.
        if (roles.Count != 3)
            return false;
        var start = roles.Min();
        for (var steps = 0; start < call.Address && steps < 16; steps++)
        {
            if (!native.TryGetValue(start, out var instruction) ||
                instruction.NextIP <= start || instruction.HasLockPrefix || instruction.HasRepPrefix ||
                instruction.HasRepnePrefix || instruction.SegmentPrefix != Iced.Intel.Register.None ||
                !roles.Contains(start) && instruction.Mnemonic != Mnemonic.Nop)
                return false;
            start = instruction.NextIP;
        }
        return start == call.Address;
    }

    /// <summary>
    /// Role 0 accepts xor ecx,ecx or xor rcx,rcx when the lifted slot is 0, or a mov of an
    /// immediate equal to the slot into ecx or rcx. Role 1 accepts an 8-byte RIP-relative load into
    /// rdx at the lifted addend. Role 2 accepts a copy into r8 from a 64-bit register with the same
    /// name as the lifted source.
    /// </summary>
    internal static bool MatchesNativeSetup(Instruction row, int role, Iced.Intel.Instruction native)
    {
        if (native.OpCount != 2 || native.Op0Kind != OpKind.Register ||
            native.HasLockPrefix || native.HasRepPrefix || native.HasRepnePrefix ||
            native.SegmentPrefix != Iced.Intel.Register.None)
            return false;

        if (role == 0 && native.Mnemonic == Mnemonic.Xor)
            return native.Op0Register is Iced.Intel.Register.ECX or Iced.Intel.Register.RCX &&
                native.Op1Register == native.Op0Register &&
                TrySlot(row.Operands[1], out var zero) && zero == 0;

        if (native.Mnemonic != Mnemonic.Mov)
            return false;

        if (role == 0 && native.Op0Register is Iced.Intel.Register.ECX or Iced.Intel.Register.RCX &&
            native.Op1Kind is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64 &&
            TrySlot(row.Operands[1], out var slot) && native.GetImmediate(1) == slot)
            return true;
        if (role == 1)
        {
            return native.Op0Register == Iced.Intel.Register.RDX && native.Op1Kind == OpKind.Memory &&
                native.IsIPRelativeMemoryOperand && native.MemorySize.GetSize() == 8 &&
                row.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 } metadata &&
                (long)native.IPRelativeMemoryAddress == metadata.Addend;
        }
        return role == 2 && native.Op0Register == Iced.Intel.Register.R8 && native.Op1Kind == OpKind.Register && native.Op1Register.GetSize() == 8 &&
            row.Operands[1] is Register source && source.Name == X86Utils.GetRegisterName(native.Op1Register);
    }
}
