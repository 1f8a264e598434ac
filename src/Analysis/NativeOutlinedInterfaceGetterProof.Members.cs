using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeOutlinedInterfaceGetterProof
{
    private static readonly Register[] ArgumentRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Proves that a contiguous native stub is an outlined interface getter: it reads the class of one argument,
    /// searches that class's interface offsets (count at <paramref name="countOffset"/>, table at
    /// <paramref name="tableOffset"/>) with a counter that runs from 0 in a single loop comparing each entry's
    /// interface with one non-variant interface global, and on a match dispatches through the vtable slot at the
    /// entry's offset plus a fixed slot: the method pointer is called (or tail-jumped to) with the receiver in rcx
    /// and that slot's method info in rdx, and the result is returned unchanged. The not-found paths (the empty
    /// table and the exhausted loop) belong to the runtime's fallback and are not followed. Null when any step of
    /// the found path is not of that shape.
    /// </summary>
    internal static Contract? Prove(IReadOnlyList<Instruction> code, long countOffset, long tableOffset, long vtableOffset,
        int pointerSize, Func<ulong, bool> isNonvariantInterface)
    {
        if (code.Count == 0 || pointerSize != 8 || code.Any(IsUnsupported))
            return null;
        var scope = new Scope
        {
            code = code, pointerSize = pointerSize, isNonvariantInterface = isNonvariantInterface, objectReads = [],
            countOffset = countOffset, tableOffset = tableOffset, arguments = ArgumentRegisters, vtableOffset = vtableOffset,
            receiver = -1, counter = Register.None,
        };
        if (code.Skip(1).Where(scope.IsGap).Any())
            return null;

        var offsets = new Dictionary<ulong, int>();
        for (var index = 0; index < code.Count; index++)
            offsets[code[index].IP] = index;

        // The single search loop: one backward branch, closing a body that increments the counter.
        var backward = Enumerable.Range(0, code.Count).Where(index => IsBackwardBranch(code[index])).ToArray();
        if (backward is not [var back] || !offsets.TryGetValue(code[back].NearBranchTarget, out var head) || head > back)
            return null;
        var increments = Enumerable.Range(head, back - head + 1).Where(index => IsWordIncrement(code[index])).ToArray();
        if (increments is not [var increment])
            return null;
        scope.counter = code[increment].Op0Register.GetFullRegister();

        // Registers the loop body reads before it writes them: those must come round the loop unchanged.
        var factory = new InstructionInfoFactory();
        var exposed = new HashSet<Register>();
        var written = new HashSet<Register>();
        for (var index = head; index <= back; index++)
        {
            var used = factory.GetInfo(code[index]).GetUsedRegisters().ToArray();
            foreach (var read in used.Where(u => u.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                if (!written.Contains(read.Register.GetFullRegister()))
                    exposed.Add(read.Register.GetFullRegister());
            foreach (var write in used.Where(u => u.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                written.Add(write.Register.GetFullRegister());
        }

        var state = new State();
        for (var argument = 0; argument < ArgumentRegisters.Length; argument++)
            state.Set(ArgumentRegisters[argument], Value.Of(Kind.Argument, argument));
        state.Set(Register.RSP, Value.Of(Kind.Stack));
        scope.state = state;

        long interfaceGlobal = 0;
        var entryArgument = -1L;
        var found = -1;
        var loopClosed = false;
        var steps = 0;
        var position = 0;
        // The search: from the entry through the loop to its back edge, remembering the state of the match.
        while (!loopClosed)
        {
            if (++steps > 4096 || position < 0 || position >= code.Count)
                return null;
            var row = code[position];
            if (position == head)
            {
                if (scope.invariant != null || !state.Get(scope.counter).Is(0))
                    return null;
                state.Set(scope.counter, Value.Of(Kind.Index));
                state.Comparison = null;
                scope.invariant = state.Clone();
            }

            if (row.FlowControl == FlowControl.ConditionalBranch)
            {
                if (row.Op0Kind is not (OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64) ||
                    state.Comparison is not { } comparison || !offsets.TryGetValue(row.NearBranchTarget, out var taken))
                    return null;
                if (position == back)
                {
                    // The back edge: counter + 1 compared with the receiver's count, everything read round the loop kept.
                    var next = scope.invariant!.Get(scope.counter).Add(new(1));
                    if (row.Mnemonic is not (Mnemonic.Jb or Mnemonic.Jl or Mnemonic.Jne) || !state.Get(scope.counter).Same(next) ||
                        !(comparison.Left.Same(next) && comparison.Right.Single(Kind.Count, out var counted) ||
                          comparison.Right.Same(next) && comparison.Left.Single(Kind.Count, out counted)) ||
                        counted != scope.receiver ||
                        exposed.Any(scope.ChangesRegister) ||
                        state.Stack.Count != scope.invariant.Stack.Count)
                        return null;
                    loopClosed = true;
                    continue;
                }

                if (row.Mnemonic is not (Mnemonic.Je or Mnemonic.Jne))
                    return null;
                var equalSide = row.Mnemonic == Mnemonic.Je ? taken : position + 1;
                var otherSide = row.Mnemonic == Mnemonic.Je ? position + 1 : taken;
                if (IsInterfaceMatch(comparison, out var argument, out var global))
                {
                    // Inside the loop: the equal side is the match, the search goes on the other side.
                    if (scope.invariant == null || found >= 0 || position < head || position > back)
                        return null;
                    scope.match = state.Clone();
                    found = equalSide;
                    interfaceGlobal = global;
                    entryArgument = argument;
                    position = otherSide;
                    continue;
                }
                if (IsEmptyTest(comparison))
                {
                    // Before the loop: an empty table goes to the fallback; the search goes on at the other side.
                    if (scope.invariant != null)
                        return null;
                    position = otherSide == equalSide ? -1 : row.Mnemonic == Mnemonic.Je ? position + 1 : taken;
                    continue;
                }
                return null;
            }

            if (row.FlowControl == FlowControl.UnconditionalBranch &&
                row.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                offsets.TryGetValue(row.NearBranchTarget, out var jumped) && jumped > position)
            {
                position = jumped;
                continue;
            }
            if (row.FlowControl != FlowControl.Next || !Transfer(scope, state, row))
                return null;
            position++;
        }

        if (found < 0 || scope.match is null || entryArgument != scope.receiver || scope.receiver < 0 ||
            scope.objectReads.Any(scope.IsOtherArgument) || !scope.KeepsInvariant(ArgumentRegisters[scope.receiver]))
            return null;

        // The found path: compute the slot, load its method pointer and method info, and hand over.
        state = scope.match.Clone();
        scope.state = state;
        position = found;
        long? slot = null;
        steps = 0;
        while (true)
        {
            if (++steps > 4096 || position < 0 || position >= code.Count)
                return null;
            var row = code[position];
            if (row.FlowControl is FlowControl.IndirectBranch or FlowControl.IndirectCall)
            {
                var target = row.Op0Kind == OpKind.Register ? state.Get(row.Op0Register) : scope.Evaluate(state, row, 0);
                if (target is null || !target.Single(Kind.Pointer, out var pointer) || pointer >> 32 != scope.receiver ||
                    !state.Get(Register.RCX).Single(Kind.Argument, out var passed) || passed != scope.receiver ||
                    !state.Get(Register.RDX).Single(Kind.MethodInfo, out var info) || info != pointer ||
                    state.Width(Register.RCX) != 8 || state.Width(Register.RDX) != 8)
                    return null;
                slot = pointer & 0xffffffff;
                if (row.FlowControl == FlowControl.IndirectBranch)
                    return state.Get(Register.RSP).Single(Kind.Stack, out _)
                        ? new Contract((int)scope.receiver, (ulong)interfaceGlobal, (int)slot)
                        : null;
                position++;
                break;
            }
            if (row.FlowControl == FlowControl.UnconditionalBranch &&
                row.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 &&
                offsets.TryGetValue(row.NearBranchTarget, out var jumped))
            {
                position = jumped;
                continue;
            }
            if (row.FlowControl != FlowControl.Next || !Transfer(scope, state, row))
                return null;
            position++;
        }

        // After a called getter: only the frame is unwound, and the result register comes back untouched.
        for (steps = 0; position < code.Count && steps < 64; steps++, position++)
        {
            var row = code[position];
            if (row.Mnemonic == Mnemonic.Ret)
                return row.Code == Code.Retnq && state.Get(Register.RSP).Single(Kind.Stack, out _)
                    ? new Contract((int)scope.receiver, (ulong)interfaceGlobal, (int)slot!.Value)
                    : null;
            var writes = factory.GetInfo(row).GetUsedRegisters()
                .Where(u => u.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                .Select(u => u.Register.GetFullRegister()).ToHashSet();
            if (writes.Contains(Register.RAX) || row.FlowControl != FlowControl.Next ||
                row.Mnemonic is not (Mnemonic.Add or Mnemonic.Pop or Mnemonic.Nop or Mnemonic.Lea))
                return null;
            if (row.Mnemonic is Mnemonic.Add or Mnemonic.Lea && (row.Op0Kind != OpKind.Register || row.Op0Register != Register.RSP))
                return null;
            if (row.Mnemonic == Mnemonic.Pop)
            {
                var top = state.Get(Register.RSP);
                if (!top.Has(Kind.Stack, 0, 1) || top.Terms.Count != 1 || !state.Stack.ContainsKey(top.Constant))
                    return null;
                state.Set(row.Op0Register, state.Stack[top.Constant]);
                state.Set(Register.RSP, top.Add(new(pointerSize)));
                continue;
            }
            if (row.Mnemonic == Mnemonic.Add)
            {
                if (scope.Evaluate(state, row, 1) is not { Terms.Count: 0 } amount)
                    return null;
                state.Set(Register.RSP, state.Get(Register.RSP).Add(amount));
            }
            else if (row.Mnemonic == Mnemonic.Lea)
            {
                if (scope.EvaluateAddress(state, row) is not { } address)
                    return null;
                state.Set(Register.RSP, address);
            }
        }
        return null;
    }

    /// <summary>One step of the symbolic walk: a sub of rsp, a test, or any row <see cref="Scope.TransferInstruction"/> reads.</summary>
    private static bool Transfer(Scope scope, State state, Instruction row)
    {
        if (row.Mnemonic == Mnemonic.Test && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
            row.Op0Register == row.Op1Register)
        {
            if (scope.Evaluate(state, row, 0) is not { } tested)
                return false;
            state.Comparison = (tested, new(0));
            return true;
        }
        if (row.Mnemonic == Mnemonic.Sub && row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP)
        {
            if (scope.Evaluate(state, row, 1) is not { Terms.Count: 0 } amount)
                return false;
            state.Set(Register.RSP, state.Get(Register.RSP).Add(amount, -1));
            return true;
        }
        if (!scope.TransferInstruction(state, row))
            return false;
        // The receiver is the (only) argument whose object header is read.
        foreach (var argument in scope.objectReads)
        {
            if (scope.receiver < 0)
                scope.receiver = argument;
            else if (scope.receiver != argument)
                return false;
        }
        return true;
    }

    /// <summary>An interface-table entry's interface compared with an interface global, either way round.</summary>
    private static bool IsInterfaceMatch((Value Left, Value Right) comparison, out long argument, out long global)
    {
        global = 0;
        if (comparison.Left.Single(Kind.EntryInterface, out argument) && comparison.Right.Single(Kind.Interface, out global))
            return true;
        return comparison.Right.Single(Kind.EntryInterface, out argument) && comparison.Left.Single(Kind.Interface, out global);
    }

    /// <summary>A receiver's interface count compared with zero.</summary>
    private static bool IsEmptyTest((Value Left, Value Right) comparison)
        => comparison.Left.Single(Kind.Count, out _) && comparison.Right.Is(0) ||
           comparison.Right.Single(Kind.Count, out _) && comparison.Left.Is(0);
}
