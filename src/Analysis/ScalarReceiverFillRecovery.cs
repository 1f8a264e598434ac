/*
 * Rebinds, in the ISIL graph of a 64-bit PE x86 method, a receiver local that takes the address of
 * one stack-slot local while a scalar is stored through a different local at the same stack offset
 * just before a ToString call. Run makes two passes of Bind: one for float and double receivers
 * and one for int receivers. Width derives the expected store size from the call target's
 * metadata, and Matches confirms the native instruction sequence. The native instruction map is
 * built at most once and is shared by both passes, and Bind rewrites a candidate only after
 * checking every other use of the receiver and of that stack offset.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

// A 4- or 8-byte scalar whose ToString is called on a stack copy: the receiver address is
// taken of one slot while the value is stored into the same stack offset just before the call.
// The receiver is rebound to the stored slot, but only when the native bytes confirm the
// lea / store / call sequence with nothing jumping into it.
internal static class ScalarReceiverFillRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        var binary = method.AppContext.Binary;
        // Any other binary format or instruction set, or a method without a graph, returns false
        // and leaves the method untouched.
        if (binary is not PE { is32Bit: false } || method.AppContext.InstructionSet is not X86InstructionSet
            || method.ControlFlowGraph is not { } graph)
            return false;

        // This map is filled on the first native check and reused afterwards, so it is never built
        // when no candidate gets that far.
        Dictionary<ulong, Instruction>? native = null;
        // The non-short-circuit | makes the integer pass run even when the float pass changed
        // something, and that pass sees the rebinds the first one made.
        return BindAll(false) | BindAll(true);

        // An address with no known method gives 0, which Bind treats as no match.
        int Contract(ulong address, bool integer)
            => method.AppContext.MethodsByAddress.TryGetValue(address, out var targets)
                ? Width(targets, address, integer)
                : 0;

        bool BindAll(bool integer)
            => Bind(graph, method.FrameAccessWidths, address => Contract(address, integer),
                (lea, store, call, target, width, setup) =>
                    Matches(native ??= X86Utils.Iterate(method).ToDictionary(n => n.IP), lea,
                        store, call, target, width, setup, integer));
    }

    // Every method at the address must agree on the width.
    internal static int Width(IEnumerable<MethodAnalysisContext> targets, ulong address, bool integer = false)
    {
        // Two targets that both give 8 collapse to [8] and yield 8, while 4 and 0 stay two values
        // and yield 0; no targets also yields 0.
        var widths = targets.Select(t => Width(t, address, integer)).Distinct().ToArray();
        return widths is [var width] ? width : 0;
    }

    internal static int Width(MethodAnalysisContext target, ulong address, bool integer = false)
    {
        // Only an instance, parameterless, non-generic ToString returning string whose pointers
        // equal the call address, with nothing overridden on it or its type, qualifies.
        if (target.Definition is { MethodPointer: var pointer }
            && address != 0 && pointer == address && target.UnderlyingPointer == address
            && !target.IsStatic && !target.IsAbstract
            && target.Parameters.Count == 0 && target.Definition.parameterCount == 0
            && target.GenericParameters.Count == 0
            && target.OverrideAttributes == null && target.OverrideReturnType == null
            && target.OverrideImplAttributes == null
            && target.DeclaringType is { Definition: not null, OverrideAttributes: null } type
            && type.OverrideBaseType == null && type.GenericParameters.Count == 0
            && target.DefaultName == "ToString"
            && target.DefaultReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_STRING)
        {
            // Integer mode accepts only an I4 declaring type, as 4 bytes; the other mode maps R4
            // to 4 and R8 to 8.
            if (integer)
                return type.Type == Il2CppTypeEnum.IL2CPP_TYPE_I4 ? 4 : 0;
            return type.Type switch
            {
                Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
                Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
                _ => 0
            };
        }
        return 0;
    }

    internal static bool Bind(ISILControlFlowGraph graph, IReadOnlyDictionary<(IsilInstruction, int), int> widths,
        Func<ulong, int> contract, Func<ulong, ulong, ulong, ulong, int, ulong, bool> native)
    {
        // A use of the receiver is harmless when it only feeds phis whose results are never used elsewhere.
        bool DeadPhi(IsilInstruction initial)
        {
            // Phi chains are followed transitively, and seen stops cycles between phis from
            // looping forever.
            var pending = new Stack<IsilInstruction>();
            var seen = new HashSet<IsilInstruction>();
            pending.Push(initial);
            while (pending.Count != 0)
            {
                var phi = pending.Pop();
                if (!seen.Add(phi))
                    continue;
                // The starting instruction must itself be a phi of locals, so any non-phi use of
                // the receiver fails the check.
                if (phi.OpCode != OpCode.Phi || phi.Operands.Count < 2 || phi.Operands.Any(o => o is not LocalVariable))
                    return false;
                var destination = (LocalVariable)phi.Operands[0];
                foreach (var user in graph.Instructions)
                    if (user.Operands.Any(o => Locals(o).Any(local => ReferenceEquals(local, destination))))
                        pending.Push(user);
            }
            return true;
        }

        var changed = false;
        foreach (var block in graph.Blocks)
        {
            // A copy is iterated because a matched lea is moved within this list.
            foreach (var lea in block.Instructions.ToArray())
            {
                if (lea is not { OpCode: OpCode.Move, Address: not 0,
                        Operands: [LocalVariable receiver, AddressOfOperand { Value: LocalVariable slot }] }
                    || lea.NumericConversion != null || lea.WidthExtension != null
                    || !ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out var offset))
                    continue;

                // Up to three following non-Nop instructions are taken: an optional rdx setup, the
                // store and the call.
                var next = block.Instructions.Skip(block.Instructions.IndexOf(lea) + 1)
                    .Where(r => r.OpCode != OpCode.Nop).Take(3).ToArray();
                IsilInstruction? setup = null;
                // A setup that zeroes rdx corresponds to the xor edx, edx that Matches verifies.
                if (next.FirstOrDefault() is { OpCode: OpCode.Move, Address: not 0, NumericConversion: null,
                        WidthExtension: null, Operands: [LocalVariable { Register.Name: "rdx" }, 0] } first)
                {
                    setup = first;
                    next = next.Skip(1).ToArray();
                }
                else
                    next = next.Take(2).ToArray();

                // The call's third operand must be the receiver, and the stored local must differ
                // from the lea's slot, since otherwise there is nothing to rebind.
                if (next is not [{ OpCode: OpCode.Move, Address: not 0, Operands: [LocalVariable stored, LocalVariable] } store,
                        { OpCode: OpCode.Call, Address: not 0, Operands: [ulong target, _, LocalVariable argument, _] } call]
                    || !ReferenceEquals(receiver, argument) || ReferenceEquals(slot, stored)
                    || store.NumericConversion != null || store.WidthExtension != null
                    || call.NumericConversion != null || call.WidthExtension != null)
                    continue;

                // When present, the rdx setup must feed the call's fourth operand.
                if (setup != null && !ReferenceEquals(call.Operands[3], setup.Destination))
                    continue;
                if (!ValueTypeStackBufferRecovery.TryGetStackOffset(stored, out var storedOffset) || storedOffset != offset)
                    continue;

                var width = contract(target);
                // The store's recorded frame width must equal the contract; for a double ToString,
                // for example, both must be 8.
                if (width is not (4 or 8) || widths.GetValueOrDefault((store, 0)) != width)
                    continue;
                // A setup address of 0 tells Matches that there is no xor instruction.
                if (!native(lea.Address, store.Address, call.Address, target, width, setup?.Address ?? 0))
                    continue;

                // The receiver may appear only as the lea destination, as call operand 2, or in
                // dead phis. Other locals at this offset may appear only as the lea source, as the
                // store destination, or in phis whose operands all share the offset.
                var bindable = true;
                foreach (var instruction in graph.Instructions)
                {
                    for (var i = 0; i < instruction.Operands.Count; i++)
                    {
                        foreach (var local in Locals(instruction.Operands[i]))
                        {
                            if (ReferenceEquals(local, receiver)
                                && !(ReferenceEquals(instruction, lea) && i == 0)
                                && !(ReferenceEquals(instruction, call) && i == 2)
                                && !DeadPhi(instruction))
                                bindable = false;

                            if (ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var other) && other == offset
                                && !(ReferenceEquals(instruction, lea) && i == 1)
                                && !(ReferenceEquals(instruction, store) && i == 0)
                                && !(instruction.OpCode == OpCode.Phi && instruction.Operands.All(o =>
                                    o is LocalVariable phiLocal
                                    && ValueTypeStackBufferRecovery.TryGetStackOffset(phiLocal, out var phiOffset)
                                    && phiOffset == offset)))
                                bindable = false;
                        }
                    }
                }

                if (!bindable)
                    continue;

                // The lea now takes the stored slot's address and is placed right after the store.
                // Because the store came after the lea, IndexOf still finds the store once the lea
                // is removed, and the receiver then points at the written value before the call.
                lea.Operands[1] = new AddressOfOperand(stored);
                block.Instructions.Remove(lea);
                block.Instructions.Insert(block.Instructions.IndexOf(store) + 1, lea);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Locals nested in address, memory and field operands are flattened so that every reference to
    /// a local is seen.
    /// </summary>
    private static IEnumerable<LocalVariable> Locals(object operand) => operand switch
    {
        LocalVariable local => [local],
        AddressOfOperand address => Locals(address.Value),
        MemoryOperand memory => Locals(memory.Base).Concat(Locals(memory.Index)),
        FieldReference field => Locals(field.Local).Concat(Locals(field.Parent)),
        _ => []
    };

    // lea rcx, [rsp+d]; optionally xor edx, edx; a store to [rsp+d]; a direct call to the target,
    // all adjacent, unprefixed, and with no branch landing inside the sequence.
    internal static bool Matches(IReadOnlyDictionary<ulong, Instruction> native, ulong leaAddress, ulong storeAddress,
        ulong callAddress, ulong target, int width, ulong setupAddress = 0UL, bool integer = false)
    {
        // When there is no setup, this default instruction joins the prefix check and passes it
        // because it has no prefixes.
        Instruction setup = default;
        if (setupAddress != 0
            && (!native.TryGetValue(setupAddress, out setup)
                || setup.Code is not (Code.Xor_rm32_r32 or Code.Xor_r32_rm32)
                || setup.Op0Register != Register.EDX || setup.Op1Register != Register.EDX))
            return false;

        // NextIP chaining requires lea, the optional xor, the store and the call to be contiguous
        // in that order.
        if (!native.TryGetValue(leaAddress, out var lea) || !native.TryGetValue(storeAddress, out var store)
            || !native.TryGetValue(callAddress, out var call) || store.NextIP != call.IP
            || (setupAddress == 0 ? lea.NextIP != store.IP : lea.NextIP != setup.IP || setup.NextIP != store.IP))
            return false;

        if (new[] { lea, setup, store, call }.Any(n =>
                n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None))
            return false;

        // The receiver must be formed as lea rcx, [rsp+d] with no index register.
        if (lea.Code != Code.Lea_r64_m || lea.Op0Register != Register.RCX || lea.MemoryBase != Register.RSP
            || lea.MemoryIndex != Register.None)
            return false;

        // Integer mode needs width 4 and mov r/m32, r32; otherwise width 4 needs movss and width 8
        // needs movsd.
        if (integer
                ? width != 4 || store.Code != Code.Mov_rm32_r32
                : store.Code != (width == 4 ? Code.Movss_xmmm32_xmm : Code.Movsd_xmmm64_xmm))
            return false;

        // Equal displacements tie the store to the same [rsp+d] slot whose address the lea took.
        if (store.Op0Kind != OpKind.Memory || store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None
            || store.MemoryDisplacement64 != lea.MemoryDisplacement64)
            return false;

        // The call must be a rel32 call to the target, and no near branch may land in the range
        // after the lea up to the call, so the lea is the only entry into the sequence.
        return call.Code == Code.Call_rel32_64 && call.NearBranchTarget == target
            && !native.Values.Any(n => n.Op0Kind == OpKind.NearBranch64
                && n.NearBranchTarget > lea.IP && n.NearBranchTarget <= call.IP);
    }
}
