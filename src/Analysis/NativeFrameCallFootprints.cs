/*
 * Answers conservative questions about native x64 method bodies decoded with Iced: whether every
 * native call appears in an ISIL graph, how many 8-byte stack slots a body touches above its frame
 * base, and which byte ranges a body reads or writes through its pointer arguments. Argument runs
 * a worklist walk over the instructions that tracks which registers hold an argument pointer plus
 * a constant offset, gives up on any pattern it cannot model, and yields a Contract. Contracts
 * returned by a nested callback are folded in at direct calls, so callee footprints become part of
 * the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>Conservative frame-pointer pointee lifetimes across direct calls.</summary>
internal static partial class NativeFrameCallFootprints
{
    internal sealed record Range(long Offset, int Width);

    /// <summary>
    /// True when the address of every native Call or IndirectCall instruction is also the address
    /// of a call row in the graph; a body with no native calls passes trivially.
    /// </summary>
    internal static bool CallsRepresented(ISILControlFlowGraph graph, IReadOnlyList<Instruction> native)
    {
        var calls = graph.Instructions.Where(row => row.IsCall).Select(row => row.Address).ToHashSet();
        return native.Where(row => row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                     .All(row => calls.Contains(row.IP));
    }

    /// <summary>
    /// With no nested callback, a call reached while any argument alias is still live makes the
    /// result null, so only bodies that drop their argument pointers before any call can succeed.
    /// </summary>
    internal static NativeFrameCallFootprints.Contract? Leaf(IReadOnlyList<Instruction> body)
        => Argument(body, null, null);

    /// <summary>
    /// Returns a slot count that starts at 4 and grows to cover the highest frame-relative access
    /// at offset 8 or more. It returns null when the frame cannot be built or when an instruction
    /// has a prefix or mask, takes the address of a stack location, or reads RSP or RBP as a value.
    /// </summary>
    internal static int? ArgumentArea(IReadOnlyList<Instruction> body)
    {
        Analysis.NativeFrameCoordinates coordinates;
        if (!Analysis.NativeFrameCoordinates.TryBuild(
                body, Array.Empty<ulong>(), _ => true, out coordinates, out _))
            return null;

        InstructionInfoFactory factory = new();
        int area = 4;
        foreach (Instruction row in body.Where(n => coordinates.Before.ContainsKey(n.IP)))
        {
            Instruction instruction = row;
            if (instruction.HasLockPrefix || instruction.HasRepPrefix ||
                instruction.HasRepnePrefix || instruction.SegmentPrefix != Register.None ||
                instruction.OpMask != Register.None) return null;

            // Instructions that only move or adjust RSP/RBP, plus push, pop, return and calls, are
            // passed over without counting any memory use.
            if (instruction.Op0Kind == OpKind.Register &&
                    instruction.Op0Register is Register.RSP or Register.RBP ||
                instruction.Code is Code.Push_r64 or Code.Pop_r64 or Code.Retnq ||
                instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                continue;

            if (instruction.Mnemonic == Mnemonic.Lea &&
                    instruction.MemoryBase is Register.RSP or Register.RBP)
                return null;

            InstructionInfo info = factory.GetInfo(ref instruction);
            for (int i = 0; i < instruction.OpCount; i++)
                if (instruction.GetOpKind(i) == OpKind.Register &&
                    instruction.GetOpRegister(i).GetFullRegister() is Register.RSP or Register.RBP &&
                    Reads(info.GetOpAccess(i))) return null;

            foreach (UsedMemory memory in info.GetUsedMemory())
                if (memory.Base is Register.RSP or Register.RBP)
                {
                    int width;
                    long offset;
                    if (memory.Index != Register.None || (width = memory.MemorySize.GetSize()) <= 0 ||
                        !coordinates.TryOffset(instruction.IP, memory.Base, (long)memory.Displacement, out offset))
                        return null;

                    // Example: offset 40 with width 8 gives limit 40 and ceil(40 / 8) = 5 slots;
                    // offset 8 with width 8 gives 1 slot, leaving the floor of 4 in place.
                    if (offset >= 8)
                    {
                        long limit = offset + width - 8;
                        if (limit > 32_768) return null;
                        area = Math.Max(area, checked((int)((limit + 7) / 8)));
                    }
                }
        }
        return area;
    }

    /// <summary>
    /// Tracks either the single register input or all four argument registers from the first
    /// instruction, and records every memory access made through them. It succeeds only if every
    /// return agrees on which root, or none, comes back in RAX.
    /// </summary>
    internal static NativeFrameCallFootprints.Contract? Argument(
        IReadOnlyList<Instruction> body, Register? input,
        Func<Instruction, IReadOnlyCollection<Register>, Contract?>? nested)
    {
        if (input is { } inputRegister && (!inputRegister.IsGPR64() || inputRegister == Register.RSP) ||
            !Analysis.NativeFrameCoordinates.TryBuild(
                body, Array.Empty<ulong>(), _ => nested != null, out Analysis.NativeFrameCoordinates coordinates, out _))
            return null;

        Dictionary<ulong, Instruction> rows = body.ToDictionary(n => n.IP);
        Dictionary<ulong, Dictionary<Register, Pointer>> visited = new();
        Queue<(ulong address, Dictionary<Register, Pointer> state)> work = new();
        // Each tracked register starts as an alias of itself at offset 0, e.g. RDX maps to (RDX,
        // 0).
        work.Enqueue((body[0].IP, (input is { } argument
            ? new[] { argument }
            : (IReadOnlyList<Register>)Arguments).ToDictionary(r => r, r => new Pointer(r, 0))));
        HashSet<Access> accesses = new();
        HashSet<Register> returned = new();
        InstructionInfoFactory factory = new();
        // Caps total dequeues at 8192 so that loops which keep re-entering cannot run without end.
        int visits = 8_192;
        try
        {
            while (work.Count > 0)
            {
                var (address, state) = work.Dequeue();
                if (--visits < 0 || !rows.TryGetValue(address, out Instruction n)) return null;

                if (n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix ||
                    n.SegmentPrefix != Register.None || n.OpMask != Register.None) return null;
                // States are never merged: reaching an address a second time is accepted only with
                // an identical alias map, and any difference rejects the body.
                if (visited.TryGetValue(address, out Dictionary<Register, Pointer>? seen))
                {
                    if (Same(seen, state)) continue;
                    return null;
                }
                visited[address] = state;
                // Works on a copy, so the map kept in visited, which successors may share, is
                // never changed.
                Dictionary<Register, Pointer> next = new(state);

            if (n.Code == Code.Retnq)
            {
                Pointer? framePointer = next.GetValueOrDefault(Register.RAX);
                // A return may hand back an argument only at offset 0. Otherwise Register.None,
                // the default, is recorded, meaning no alias is returned.
                if (framePointer != null && framePointer.Offset != 0) return null;
                returned.Add(framePointer?.Root ?? default);
                continue;
            }
            else if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                Register[] available = next.Keys.ToArray();
                Pointer? returnedPointer = null;
                if (available.Length > 0)
                {
                    Contract? child = nested?.Invoke(n, available);
                    if (child == null) return null;
                    // Callee accesses are rebased through the caller's aliases. Example: if RDX
                    // holds (RCX, 16) and the callee touches RDX at offset 8 with width 4, the
                    // caller records RCX at offset 24 with width 4.
                    foreach (var access in child.Accesses)
                        if (next.TryGetValue(access.Argument, out var pointer))
                            accesses.Add(access with
                            {
                                Argument = pointer.Root,
                                Offset = checked(pointer.Offset + access.Offset)
                            });
                    if (child.ReturnedAddress != default)
                        returnedPointer = next.GetValueOrDefault(child.ReturnedAddress);
                }
                // Caller-saved registers lose their aliases after the call. Only RAX can pick one
                // up again, from the callee's returned argument.
                foreach (Register register in Volatile) next.Remove(register);
                if (returnedPointer != null) next[Register.RAX] = returnedPointer;
            }
            else if (!Transfer(n, next))
            {
                var info = factory.GetInfo(ref n);
                HashSet<Register> addresses = new();
                // An aliased index register rejects the access, because a scaled index offset
                // cannot be given as one constant.
                foreach (UsedMemory memory in info.GetUsedMemory())
                    if (next.ContainsKey(memory.Index)) return null;
                    else if (next.TryGetValue(memory.Base, out Pointer? value))
                    {
                        int width = memory.MemorySize.GetSize();
                        // Example: base RCX holding (RCX, 16) with displacement 8 records an
                        // access at offset 24; a negative offset, or one whose end would pass
                        // int.MaxValue, rejects the body.
                        long offset = checked(value.Offset + unchecked((long)memory.Displacement));
                        if (memory.Index != Register.None || width <= 0 || offset < 0 ||
                            offset > int.MaxValue - width) return null;
                        accesses.Add(new Access(value.Root, offset, width, Writes(memory.Access)));
                        addresses.Add(memory.Base);
                    }
                    else
                    {
                        long offset;
                        // A read through a non-aliased frame base at a resolved offset of 40 or
                        // more rejects the body.
                        if (coordinates.TryOffset(n.IP, memory.Base, (long)memory.Displacement, out offset) &&
                            offset >= 40 && Reads(memory.Access)) return null;
                    }
                if (!Consume(n, info, next, addresses)) return null;
            }

                if (!Next(n, next, rows, work)) return null;
            }
        }
        catch (OverflowException)
        {
            return null;
        }

        // Arguments is always the four-register count, even when a single input register was
        // tracked.
        return returned.Count == 1
            ? new Contract(Arguments.Length, accesses.ToArray(), returned.Single())
            : null;
    }

    /// <summary>
    /// Passes pointedContract on as a two-argument callback that ignores its second argument, with
    /// null as the final argument.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, IReadOnlyList<Range>>? Prove(
        IReadOnlyList<Instruction> body, IReadOnlyCollection<ulong> exceptionalEntries,
        Func<Instruction, int?> argumentCount, Func<Instruction, Contract?> pointedContract)
        => Prove(body, exceptionalEntries, argumentCount, (n, _) => pointedContract(n), null);

    internal sealed record Access(
        Register Argument, long Offset, int Width, bool Writes);

    internal sealed record Contract(
        int Arguments, IReadOnlyList<Access> Accesses, Register ReturnedAddress = Register.None);

    private sealed record Pointer(Register Root, long Offset);

    private static readonly Register[] Arguments
        = { Register.RCX, Register.RDX, Register.R8, Register.R9 };
    private static readonly Register[] Volatile = {
        Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9,
        Register.R10, Register.R11
    };

    /// <summary>
    /// Handles the three instruction shapes that move aliases without touching memory. Returns
    /// false for anything else so the caller falls back to the generic memory and register check.
    /// </summary>
    private static bool Transfer(Instruction n, Dictionary<Register, Pointer> aliases)
    {
        if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register &&
            n.Op1Kind == OpKind.Register && n.Op0Register.GetSize() == 8 &&
            n.Op1Register.GetSize() == 8)
        {
            // A 64-bit register move copies the source alias or clears the destination, so a stale
            // alias never outlives an overwrite.
            var pointer = aliases.GetValueOrDefault(n.Op1Register);
            aliases.Remove(n.Op0Register);
            if (pointer != null) aliases[n.Op0Register] = pointer;
            return true;
        }
        // An lea from an aliased base with no index shifts the alias by the displacement, e.g. lea
        // rax, [rcx+8] on (RCX, 0) gives RAX = (RCX, 8).
        if (n.Code == Code.Lea_r64_m && n.MemoryIndex == Register.None &&
            aliases.TryGetValue(n.MemoryBase, out Pointer? source))
        {
            aliases[n.Op0Register] = source with
            {
                Offset = checked(source.Offset + unchecked((long)n.MemoryDisplacement64))
            };
            return true;
        }
        // xor of a register with itself zeroes it. Sizes of 4 or more cover the whole 64-bit
        // register on x64, so the full register's alias is dropped.
        if (n.Mnemonic == Mnemonic.Xor && n.Op0Kind == OpKind.Register &&
            n.Op1Kind == OpKind.Register && n.Op0Register == n.Op1Register && n.Op0Register.GetSize() >= 4)
        {
            aliases.Remove(n.Op0Register.GetFullRegister());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when an instruction would use an aliased pointer as a value or change it only
    /// in part. Whole-register writes clear the alias, and cmp/test without memory writes are
    /// allowed to look at pointers.
    /// </summary>
    private static bool Consume(
        Instruction n, InstructionInfo info, Dictionary<Register, Pointer> aliases, HashSet<Register> addresses)
    {
        if (n.Mnemonic is Mnemonic.Cmp or Mnemonic.Test &&
            !info.GetUsedMemory().Any(m => Writes(m.Access)))
            return true;
        for (int i = 0; i < n.OpCount; i++)
            if (n.GetOpKind(i) == OpKind.Register && aliases.ContainsKey(n.GetOpRegister(i).GetFullRegister()) &&
                Reads(info.GetOpAccess(i))) return false;
        foreach (UsedRegister used in info.GetUsedRegisters())
        {
            Register full = used.Register.GetFullRegister();
            // Reading an aliased register is allowed only when it served as the base of a memory
            // access that was just recorded.
            if (aliases.ContainsKey(full) && Reads(used.Access) && !addresses.Contains(full))
                return false;
            // 8- and 16-bit writes keep the upper bits, and read-modify or conditional writes keep
            // part of the old value. The pointer then becomes unknown in a way the map cannot
            // express, so the body is rejected.
            if (Writes(used.Access) && aliases.ContainsKey(full) &&
                (used.Register.GetSize() < 4 || used.Access != OpAccess.Write))
                return false;
            if (Writes(used.Access)) aliases.Remove(full);
        }
        return true;
    }

    /// <summary>
    /// Record equality compares Pointer by root and offset, so two maps match only with the same
    /// keys and the same values.
    /// </summary>
    private static bool Same(Dictionary<Register, Pointer> a, Dictionary<Register, Pointer> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && p.Value == other);

    private static bool Reads(OpAccess a) => a is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite;

    private static bool Writes(OpAccess a) => a is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;

    private static bool Next(Instruction n,
        Dictionary<Register, Pointer> state, Dictionary<ulong, Instruction> rows,
        Queue<(ulong address, Dictionary<Register, Pointer> state)> work)
        => Next(n, state, rows, (address, aliases) => work.Enqueue((address, aliases)));

    /// <summary>
    /// Queues successors with the same state: the target only for an unconditional branch, and both
    /// target and fall-through for a conditional one. Returns false for a branch leaving the body,
    /// an indirect branch, or any other flow kind.
    /// </summary>
    private static bool Next(Instruction n, Dictionary<Register, Pointer> state,
        Dictionary<ulong, Instruction> rows, Action<ulong, Dictionary<Register, Pointer>> enqueue)
    {
        if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
        {
            if (n.Op0Kind != OpKind.NearBranch64 || !rows.ContainsKey(n.NearBranchTarget)) return false;
            enqueue(n.NearBranchTarget, state);
            if (n.FlowControl == FlowControl.UnconditionalBranch) return true;
        }
        else if (n.FlowControl is not (FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall))
            return false;
        if (!rows.ContainsKey(n.NextIP)) return false;

        enqueue(n.NextIP, state);
        return true;
    }
}
