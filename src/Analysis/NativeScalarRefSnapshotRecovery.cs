/*
 * Marks an int frame-slot read so its read timing is preserved when that slot's address is later
 * passed to a static int(int, ref int) callee that writes through it. Run keeps only short
 * straight-line methods and, for each single-assignment 32-bit frame read, looks for a later call
 * taking the same slot by reference. Window then confirms the native code between them is a load
 * from [rsp+d] and, just before a direct call, `lea rdx,[rsp+d]`, with contiguous instructions and
 * no RSP writes. The callee must be proven to write four bytes through RDX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;
using Iced.Intel;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativeScalarRefSnapshotRecovery
{
    /// <summary>
    /// The load is at the read's IP, and the lea must be the instruction right before the call; a
    /// missing IP or fewer than two instructions between them fails.
    /// </summary>
    internal static bool Window(IReadOnlyList<Iced.Intel.Instruction> native, ulong read, ulong invoke, ulong target, string register)
    {
        var list = native.ToList();
        var start = list.FindIndex(n => n.IP == read);
        var call = list.FindIndex(n => n.IP == invoke);
        if (start < 0 || call < start + 2) return false;

        var load = native[start];
        var store = native[call - 1];
        var branch = native[call];
        // The load's full register is compared, ignoring case, with the part of the given register
        // name before the first underscore; both the load and the lea must use the same RSP
        // displacement with no index.
        if (load.Code != Code.Mov_r32_rm32
            || load.Op1Kind != OpKind.Memory
            || load.MemoryBase != Register.RSP
            || load.MemoryIndex != Register.None
            || !string.Equals(load.Op0Register.GetFullRegister().ToString(), register.Split('_')[0], StringComparison.OrdinalIgnoreCase)
            || store.Code != Code.Lea_r64_m
            || store.Op0Register != Register.RDX
            || store.MemoryBase != Register.RSP
            || store.MemoryIndex != Register.None
            || store.MemoryDisplacement64 != load.MemoryDisplacement64
            || branch.Code != Code.Call_rel32_64
            || branch.NearBranchTarget != target)
            return false;

        var info = new InstructionInfoFactory();
        // Rejects prefixed or masked instructions, any IP gap (each IP must equal the previous
        // NextIP), and any write to RSP from the load up to, not including, the call.
        return !native.Skip(start).Take(call - start + 1).Any(n =>
                   n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None || n.OpMask != Register.None)
               && !native.Skip(start + 1).Take(call - start)
                    .Where((n, i) => native[start + i].NextIP != n.IP)
                    .Any()
               && !native.Skip(start).Take(call - start)
                    .Any(n => info.GetInfo(n).GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RSP
                        && r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite));
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        if (!NativeLowWordLeaRecovery.Eligible(method))
            return false;

        var graph = method.ControlFlowGraph;
        // At most 129 instructions are taken, so a full count means the method is too long; any
        // flow other than next, call or return disqualifies it.
        var native = X86Utils.Iterate(method).Take(129).ToArray();
        if (native.Length == 129 || native.Any(n => n.FlowControl is not (FlowControl.Next or FlowControl.Return or FlowControl.Call)))
            return false;
        var all = graph.Instructions;
        // Only locals with exactly one defining instruction are kept, so "the" assignment of a
        // value is unambiguous.
        var assigned = all.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var changed = false;
        foreach (var read in all)
        {
            // The read must be a plain 4-byte int move from a stack-frame local into a
            // single-assignment int local.
            if (read.PreservesReadTiming || read.OpCode is not OpCode.Move
                || read.Operands is not [LocalVariable captured, LocalVariable frame]
                || read.NumericConversion is not null || read.WidthExtension is not null
                || captured.Type?.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
                || frame.Type?.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
                || !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out _)
                || method.FrameAccessWidths.GetValueOrDefault((read, 1)) != 4 || assigned.GetValueOrDefault(captured) != read)
                continue;

            foreach (var call in all.Where(r => r.IsCall && r.Address > read.Address))
            {
                // The callee must be non-generic, static, with the original (int, ref int) to int
                // signature.
                if (call.Operands.FirstOrDefault() is not MethodAnalysisContext { } target || !CallFrameOutputRecovery.HasOriginalSignature(target)
                    || !target.IsStatic || target.Definition?.parameterCount != 2 || target.GenericParameters.Count != 0
                    || target.DeclaringType?.GenericParameters.Count != 0 || target.DeclaringType is GenericInstanceTypeAnalysisContext
                    || target.DefaultReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
                    || target.Parameters is not [{ DefaultParameterType.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 },
                        { DefaultParameterType: ByRefTypeAnalysisContext { ElementType.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 } }])
                    continue;
                // The by-ref argument sits at operand 3 for Call and 2 otherwise.
                var pointerIndex = call.OpCode == OpCode.Call ? 3 : 2;
                if (call.Operands.Count <= pointerIndex) continue;
                var pointer = call.Operands[pointerIndex];
                // A temp filled by one plain move is looked through, so `&slot` copied into a temp
                // still matches.
                if (pointer is LocalVariable temp
                    && assigned.GetValueOrDefault(temp) is { OpCode: OpCode.Move } move
                    && move.Operands is [_, { } value]
                    && move.NumericConversion is null && move.WidthExtension is null)
                    pointer = value;
                if (pointer is not AddressOfOperand { Value: LocalVariable slot } || slot != frame)
                    continue;
                // The captured value must also be read after the call, otherwise preserving timing
                // changes nothing.
                if (!Window(native, read.Address, call.Address, target.UnderlyingPointer, captured.Register!.Name)
                    || !all.Any(r => r.Address > call.Address && r.Sources.Contains(captured)))
                    continue;
                // Continues only when a proof exists and reports writes; a null proof or no writes
                // skips this call.
                if (!NativePointeeFootprint.Prove(X86Utils.Iterate(target).Take(129).ToArray(), Register.RDX, 4, _ => null, null, false)
                        ?.Writes ?? true)
                    continue;
                // The first qualifying call suffices; remaining calls for this read are not
                // checked.
                read.PreservesReadTiming = true;
                changed = true;
                break;
            }
        }
        return changed;
    }
}
