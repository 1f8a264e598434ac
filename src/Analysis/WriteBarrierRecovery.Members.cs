using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    internal sealed partial record BitmapProof
    {
        /// <summary>The barrier helper the bitmap was read from; calls to it are the ones the arms replace.</summary>
        internal ulong Helper { get; init; }
    }

    internal sealed partial record BitmapRegion
    {
        /// <summary>The first native address of the region's rows: the flag test.</summary>
        internal ulong FillerStart => Start;

        /// <summary>The last native address the region's rows may have: the arm ends before <see cref="BitmapRegion.End"/>.</summary>
        internal ulong FillerEnd => End - 1;

        /// <summary>The call that completes an initialisation the arm follows, when the region was found through one; none otherwise.</summary>
        internal ulong PostInitializeCall { get; init; } = ulong.MaxValue;

        /// <summary>The start of the bitmap fill loop, when the region was found through it rather than its branch; none otherwise.</summary>
        internal ulong FillLoop { get; init; } = ulong.MaxValue;

        /// <summary>The bitmap regions of a method's own native body, against the binary's barrier proof.</summary>
        internal static BitmapRegion[] Compute(Cpp2IL.Core.Model.Contexts.MethodAnalysisContext method)
        {
            var proof = ReadBitmapProof(method);
            if (proof.Bitmap == 0 || method.RawBytes.Length == 0)
                return [];

            var code = Cpp2IL.Core.Utils.X86Utils.Disassemble(method.RawBytes.ToArray(), method.UnderlyingPointer).ToList();
            var entries = method.ControlFlowGraph?.ExceptionalEntries.Select(entry => entry.Edge.HandlerStart).ToArray() ?? [];
            var regions = FindBitmapRegions(code, proof, entries, returnsVoid: method.IsVoid).ToArray();
            // RemoveBitmapRegions asks the gate block (the flag test and its branch) to lie inside the filler, so a
            // block starts at each region's first row.
            foreach (var region in regions)
                method.ControlFlowGraph?.StartBlockAt(region.FillerStart);
            return regions;
        }
    }

    private static NativeValue EmptyRegister(Register register, ref Dictionary<Register, NativeValue> state)
    {
        var analysis = new RegisterAnalysis { state = state };
        return ReadRegister(register, ref analysis);
    }

    private static bool ResolveMemoryAddress(Instruction instruction, out ulong cellBase, out ulong wordMaximum, bool allowOffset,
        ref Dictionary<Register, NativeValue> state)
    {
        var analysis = new RegisterAnalysis { state = state };
        return TryGetTableCell(instruction, out cellBase, out wordMaximum, allowOffset, ref analysis);
    }

    /// <summary>
    /// The value <paramref name="register"/> holds before row <paramref name="at"/>, when every path that
    /// reaches it agrees: the incremental-marking flag loaded from <paramref name="incrementalFlag"/>, or
    /// one constant (an immediate or an RIP-relative address). Copies are followed; anything else, a
    /// call on the way or an entry reached, is unknown.
    /// </summary>
    private static ReachingValue? ProveNativeValue(IReadOnlyList<Instruction> code, List<int>[] predecessors, int at, Register register, ulong incrementalFlag)
    {
        var results = new HashSet<ReachingValue>();
        var visited = new HashSet<(int, Register)>();
        var pending = new Stack<(int Row, Register Register)>();
        foreach (var predecessor in predecessors[at])
            pending.Push((predecessor, register.GetFullRegister()));
        if (pending.Count == 0 || at == 0)
            return null;

        var factory = new InstructionInfoFactory();
        while (pending.Count > 0)
        {
            var (row, wanted) = pending.Pop();
            if (row < 0 || !visited.Add((row, wanted)) || visited.Count > 4096)
                return null;

            var n = code[row];
            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                return null;
            if (!factory.GetInfo(n).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
                                                                    && used.Register.GetFullRegister() == wanted))
            {
                if (row == 0 || predecessors[row].Count == 0)
                    return null;
                foreach (var predecessor in predecessors[row])
                    pending.Push((predecessor, wanted));
                continue;
            }

            if (IsFlagLoad(n, incrementalFlag) && n.Op0Register.GetFullRegister() == wanted)
                results.Add(new ReachingValue(0, true));
            else if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register && n.Op1Kind is OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
                results.Add(new ReachingValue(n.GetImmediate(1), false));
            else if (n.Mnemonic == Mnemonic.Xor && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register && n.Op0Register == n.Op1Register)
                results.Add(new ReachingValue(0, false));
            else if (n.Mnemonic == Mnemonic.Lea && n.IsIPRelativeMemoryOperand)
                results.Add(new ReachingValue(n.IPRelativeMemoryAddress, false));
            else if (n.Mnemonic == Mnemonic.Mov && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register && n.Op0Register.GetSize() == n.Op1Register.GetSize())
            {
                foreach (var predecessor in predecessors[row])
                    pending.Push((predecessor, n.Op1Register.GetFullRegister()));
                if (predecessors[row].Count == 0)
                    return null;
            }
            else
                return null;

            if (results.Count > 1)
                return null;
        }

        return results.Count == 1 ? results.First() : null;
    }

    /// <summary>
    /// Whether the arm's copy of the return tail, the rows from <paramref name="candidate"/> up to
    /// <paramref name="terminalEnd"/>, is the same code as the tail at <paramref name="terminalEnd"/>:
    /// row for row the same instruction with the same operands, straight-line up to one return, and
    /// with no extra entry into either copy.
    /// </summary>
    private static bool IdenticalUnclobberedReturnTails(IReadOnlyList<Instruction> code, int armStart, int candidate, int terminalEnd,
        IReadOnlyCollection<ulong>? additionalEntries)
    {
        var length = terminalEnd - candidate;
        if (length <= 0 || candidate <= armStart || terminalEnd + length > code.Count)
            return false;

        for (var k = 0; k < length; k++)
        {
            var arm = code[candidate + k];
            var tail = code[terminalEnd + k];
            var last = k == length - 1;
            if (arm.IsInvalid || tail.IsInvalid || !SameInstruction(arm, tail)
                || (last ? arm.FlowControl != FlowControl.Return : arm.FlowControl != FlowControl.Next)
                || k > 0 && additionalEntries != null && (additionalEntries.Contains(arm.IP) || additionalEntries.Contains(tail.IP)))
                return false;
        }

        return true;
    }

    private static bool SameInstruction(in Instruction left, in Instruction right)
    {
        if (left.Code != right.Code || left.OpCount != right.OpCount || left.HasLockPrefix != right.HasLockPrefix || left.SegmentPrefix != right.SegmentPrefix)
            return false;
        for (var i = 0; i < left.OpCount; i++)
        {
            var kind = left.GetOpKind(i);
            if (kind != right.GetOpKind(i))
                return false;
            switch (kind)
            {
                case OpKind.Register when left.GetOpRegister(i) != right.GetOpRegister(i):
                    return false;
                case OpKind.Memory when left.IsIPRelativeMemoryOperand
                    ? !right.IsIPRelativeMemoryOperand || left.IPRelativeMemoryAddress != right.IPRelativeMemoryAddress
                    : left.MemoryBase != right.MemoryBase || left.MemoryIndex != right.MemoryIndex || left.MemoryIndexScale != right.MemoryIndexScale
                      || left.MemoryDisplacement64 != right.MemoryDisplacement64 || left.MemorySize != right.MemorySize:
                    return false;
                case OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 when left.NearBranchTarget != right.NearBranchTarget:
                    return false;
                case OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16
                    or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64 when left.GetImmediate(i) != right.GetImmediate(i):
                    return false;
            }
        }

        return true;
    }

    /// <summary>A helper whose integer arity is known uses exactly its first <paramref name="knownCount"/> integer arguments.</summary>
    private static bool KnownIntegerBodyUsesArgument(IReadOnlyList<Instruction> code, int argument, IReadOnlyList<ulong> entrypoints, int knownCount)
        => argument < knownCount;

    /// <summary>Rows whose definition must stay even when nothing reads it: calls and rows that leave the method.</summary>
    private static bool IsVolatile(IsilInstruction instruction)
        => instruction.IsCall || instruction.OpCode is OpCode.IndirectCall or OpCode.CallNoReturn or OpCode.VirtualCall or OpCode.DelegateInvoke
            or OpCode.NewObject or OpCode.Interrupt or OpCode.Return or OpCode.Throw;

    private static readonly Register[] IncomingArguments = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Whether a native body never reads its incoming integer argument <paramref name="argument"/>: on
    /// every path from the entry, the register is overwritten (a 32- or 64-bit write, or a call that
    /// clobbers it) before anything reads it. A call while it still holds the argument counts as a
    /// read, unless <paramref name="noArgumentImport"/> or <paramref name="unreadImport"/> vouches for the
    /// callee; so does leaving the body, unless <paramref name="tailJumpsForward"/> is false.
    /// Exception entries start without the argument.
    /// </summary>
    internal static bool IncomingArgumentIsUnused(IReadOnlyList<Instruction> code, int argument, Func<Instruction, bool> noArgumentImport,
        IReadOnlyList<ulong>? entrypoints, bool tailJumpsForward = true, Func<Instruction, bool>? unreadImport = null)
    {
        if (argument is < 0 or >= 4 || code.Count == 0)
            return false;

        var register = IncomingArguments[argument];
        var rows = code.GroupBy(row => row.IP).ToDictionary(group => group.Key, group => group.First());
        var factory = new InstructionInfoFactory();
        var visited = new HashSet<ulong>();
        var pending = new Stack<ulong>();
        pending.Push(code[0].IP);
        while (pending.Count > 0)
        {
            var address = pending.Pop();
            if (!visited.Add(address))
                continue;
            if (visited.Count > 16384 || !rows.TryGetValue(address, out var n) || n.IsInvalid)
                return false;

            if (n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
            {
                if (!noArgumentImport(n) && unreadImport?.Invoke(n) != true)
                    return false;
                continue;
            }

            var zeroing = n.Mnemonic is Mnemonic.Xor or Mnemonic.Sub && n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register
                          && n.Op0Register == n.Op1Register;
            var overwritten = false;
            foreach (var used in factory.GetInfo(n).GetUsedRegisters())
            {
                if (used.Register.GetFullRegister() != register)
                    continue;
                if (!zeroing && used.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite)
                    return false;
                if (used.Access == OpAccess.Write && used.Register.GetSize() >= 4)
                    overwritten = true;
            }
            if (overwritten)
                continue;

            switch (n.FlowControl)
            {
                case FlowControl.Return:
                    continue;
                case FlowControl.IndirectBranch:
                    if (!tailJumpsForward)
                        continue;
                    return false;
                case FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch:
                    if (n.Op0Kind != OpKind.NearBranch64)
                        return false;
                    if (rows.ContainsKey(n.NearBranchTarget))
                        pending.Push(n.NearBranchTarget);
                    else if (tailJumpsForward)
                        return false;
                    if (n.FlowControl == FlowControl.UnconditionalBranch)
                        continue;
                    break;
                case FlowControl.Next:
                    break;
                default:
                    return false;
            }

            pending.Push(n.NextIP);
        }

        return true;
    }
}
