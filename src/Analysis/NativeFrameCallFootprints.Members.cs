/*
 * Computes which frame bytes each call in a native body may reach through stack addresses handed
 * to it in argument registers. A single pass in address order tracks registers holding rsp/rbp
 * plus a displacement, as frame offsets from NativeFrameCoordinates. lea creates such a register
 * and 64-bit register moves copy it. Writes and calls drop it, and any use other than as a memory
 * base or index rejects the body. At each call the carried registers are matched against the
 * callee's contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFrameCallFootprints
{
    /// <summary>
    /// For every call of the body, the frame ranges it may touch through frame addresses passed in
    /// its argument registers: each register holding <c>rsp/rbp + d</c> is handed to
    /// <paramref name="pointedContract"/>, whose accesses are rebased onto the frame. Null when a frame
    /// address escapes anywhere else (memory, a merge of paths, a branch), when a call's argument
    /// count is unknown, or when a call that receives a frame address has no contract.
    /// <paramref name="homes"/> hears, per call, the argument registers and the frame offsets they carry.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, IReadOnlyList<Range>>? Prove(
        IReadOnlyList<Instruction> body, IReadOnlyCollection<ulong> exceptionalEntries,
        Func<Instruction, int?> argumentCount, Func<Instruction, IReadOnlyCollection<Register>, Contract?> pointedContract,
        Action<Instruction, IEnumerable<(Register Frame, long Offset)>>? homes)
    {
        if (!NativeFrameCoordinates.TryBuild(body, exceptionalEntries, _ => true, out var coordinates, out _) || coordinates == null)
            return null;

        // Rows other code can jump to, plus handler entries; a pass in address order cannot know
        // what a register holds when control arrives from elsewhere, so reaching one with a
        // tracked frame address fails.
        var targets = body.Where(n => n.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch && n.Op0Kind == OpKind.NearBranch64)
            .Select(n => n.NearBranchTarget).ToHashSet();
        targets.UnionWith(exceptionalEntries);
        var result = new Dictionary<ulong, IReadOnlyList<Range>>();
        var pointers = new Dictionary<Register, long>();
        var factory = new InstructionInfoFactory();

        foreach (var row in body)
        {
            var n = row;
            if (targets.Contains(n.IP) && pointers.Count != 0)
                return null;
            // Rows with no frame state were not reached from any entry; tracking restarts empty
            // after them.
            if (!coordinates.Before.ContainsKey(n.IP))
            {
                pointers.Clear();
                continue;
            }

            if (n.Code == Code.Lea_r64_m && n.MemoryIndex == Register.None && n.MemoryBase is Register.RSP or Register.RBP)
            {
                // Fails when the base has no known place, such as RBP not yet set from RSP.
                if (!coordinates.TryOffset(n.IP, n.MemoryBase, (long)n.MemoryDisplacement64, out var offset))
                    return null;
                pointers[n.Op0Register] = offset;
                continue;
            }

            if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register
                && n.Op0Register.GetSize() == 8 && n.Op1Register.GetSize() == 8)
            {
                // A copy carries the offset; a copy from an untracked register makes the
                // destination untracked.
                if (pointers.TryGetValue(n.Op1Register, out var copied))
                    pointers[n.Op0Register] = copied;
                else
                    pointers.Remove(n.Op0Register);
                continue;
            }

            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (argumentCount(n) is not { } count)
                    return null;
                // Of the first count argument registers, those carrying frame addresses; a count
                // above the list's length is cut to it.
                var passed = Arguments.Take(Math.Min(count, Arguments.Length)).Where(pointers.ContainsKey).ToArray();
                // A frame address in a volatile register the call is not given fails the proof;
                // tracked non-volatile registers survive the call.
                if (pointers.Keys.Any(register => !passed.Contains(register) && Volatile.Contains(register)))
                    return null;

                var ranges = new List<Range>();
                if (passed.Length != 0)
                {
                    if (pointedContract(n, passed) is not { } contract)
                        return null;
                    foreach (var access in contract.Accesses)
                        if (pointers.TryGetValue(access.Argument, out var frame))
                            ranges.Add(new Range(checked(frame + access.Offset), access.Width));
                    homes?.Invoke(n, passed.Select(register => (register, pointers[register])).ToArray());
                }

                // Every call reached gets an entry, empty when it receives no frame address.
                result[n.IP] = ranges;
                foreach (var register in Volatile)
                    pointers.Remove(register);
                continue;
            }

            if (pointers.Count != 0)
            {
                var info = factory.GetInfo(n);
                // Registers used as a memory base or index; using a tracked register this way is a
                // dereference, not an escape.
                var dereferenced = info.GetUsedMemory().SelectMany(memory => new[] { memory.Base, memory.Index }).ToHashSet();
                foreach (var used in info.GetUsedRegisters())
                {
                    var full = used.Register.GetFullRegister();
                    if (!pointers.ContainsKey(full))
                        continue;
                    // Reading a tracked register as a value, such as in arithmetic or a store of
                    // it, lets the address escape.
                    if (Reads(used.Access) && !dereferenced.Contains(full))
                        return null;
                    if (Writes(used.Access))
                        pointers.Remove(full);
                }

                // Branches and returns leave the straight-line order, so live frame addresses
                // there fail.
                if (n.FlowControl is not (FlowControl.Next or FlowControl.Interrupt) && pointers.Count != 0)
                    return null;
            }
        }

        return result;
    }
}
