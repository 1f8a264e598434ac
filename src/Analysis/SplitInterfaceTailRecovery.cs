/*
 * Recovers one split interface tail dispatch per call by rewriting an analysed control-flow graph.
 * The outer Run checks that the method and binary qualify, collects the native x86 instructions
 * and supplies two lookups: one that resolves a metadata global to a type, and one that vets a
 * helper call target. The inner Run tries each r10-from-rbx load as a candidate start and checks
 * it against the native pattern and the interface's slot. It then checks that the graph region
 * from that load contains only that native range before replacing it. The first candidate that
 * passes is rewritten.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using PE = LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recovers a split interface tail dispatch in x86-64 PE binaries. The native code may start with a
/// load into r10 through rbx and then match the interface dispatch sequence. If the looked-up slot
/// names a single parameterless, non-generic instance method of the interface, and that method
/// returns the expected reference type, the instructions from that load onward are replaced. A
/// direct call to that method takes their place and terminates the method. A branch from outside
/// into the matched native range rejects the match.
/// </summary>
internal static class SplitInterfaceTailRecovery
{
    internal static bool Run(MethodAnalysisContext method)
    {
        var app = method.AppContext;
        // At least two tail-call candidates must exist, because a match later consumes exactly two
        // of them. The three class offsets depend on the metadata version, and a null offset stops
        // the analysis.
        if (method.ControlFlowGraph.Instructions.Count(row => row.OpCode == OpCode.IndirectCall && row.Operands.Contains("$tail-call-candidate")) < 2 ||
            app.Binary is not PE.PE pe || pe.is32Bit || app.InstructionSet is not InstructionSets.X86InstructionSet ||
            Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(app.MetadataVersion, false) is not { } count ||
            Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(app.MetadataVersion, false) is not { } offsets ||
            Il2CppClassUsefulOffsets.GetVtableOffset(app.MetadataVersion, false) is not { } vtable)
            return false;
        var native = X86Utils.Iterate(method).ToArray();
        return Run(method.ControlFlowGraph, method.ReturnType, native, count, offsets, vtable, address =>
        {
            // Only TypeInfo or Type metadata usages resolve to a type; any other global, or none,
            // yields null so the candidate is skipped.
            var global = app.LibCpp2IlContext.GetAnyGlobalByAddress(address);
            return global?.Type is MetadataUsageType.TypeInfo or MetadataUsageType.Type
                ? Il2CppTypeToContext.ResolveIl2CppType(app, global.AsType())
                : null;
        }, address => !app.MethodsByAddress.ContainsKey(address) && NativeCallUtils.ReadsSlotArgument(app, address) && !NativeCallUtils.IsDispatchInvoker(app, address));
    }

    internal static bool Run(ISILControlFlowGraph graph, TypeAnalysisContext? expected,
        IReadOnlyList<Iced.Intel.Instruction> native,
        long count, long offsets, long vtable,
        System.Func<ulong, TypeAnalysisContext?> typeAt, System.Func<ulong, bool> lookup)
    {
        MethodAnalysisContext? target = null;
        foreach (var first in graph.Instructions.Where(row => row is { OpCode: OpCode.Move, Address: not 0 }
            && row.Operands is { Count: 2 } x && x[0] is LocalVariable { Register.Name: "r10" } && x[1] is MemoryOperand { Base: LocalVariable { Register.Name: "rbx" } }).ToArray())
        {
            // The window is the 38 native instructions from the load's address; indices 17, 23 and
            // 37 below refer into it.
            var code = native.Where(row => row.IP >= first.Address).Take(38).ToArray();
            if (!NativeSplitInterfaceTail.Match(code, count, offsets, vtable, out var typeAddress, out var slot) || !lookup(code[17].NearBranchTarget) || typeAt(typeAddress) is not { IsInterface: true } type)
                continue;
            // Taking two is enough to tell a unique slot owner from an ambiguous one.
            var matches = type.Methods.Where(m => m.VTableSlot == slot).Take(2).ToArray();
            if (matches.Length != 1)
                continue;
            target = matches[0];
            if (target.IsStatic || target.Parameters.Count != 0 || target.GenericParameters.Count != 0
                || target.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY)
                || target.ReturnType.FullName != expected.FullName)
                continue;
            var start = code[0].IP;
            // End is exclusive: NextIP of the last instruction.
            var end = code[^1].NextIP;
            // The target test is strictly greater than start, so a branch from outside to the load
            // itself is still allowed; only jumps into its interior reject the match.
            if (native.Any(row => (row.IP < start || row.IP >= end) && row.Op0Kind == Iced.Intel.OpKind.NearBranch64 && row.NearBranchTarget > start && row.NearBranchTarget < end))
                continue;
            if (first.Operands is not { Count: 2 } operands || operands[0] is not LocalVariable || operands[1] is not MemoryOperand { Base: LocalVariable dispatcher, Index: null, Addend: 0, ValueSize: 8 } || dispatcher.Register.Name != "rbx")
                continue;
            var entry = graph.FindBlockByInstruction(first);
            if (entry is null)
                continue;
            // The graph's tail-call candidates must sit at the addresses of window instructions 23
            // and 37. The first one's destination becomes the recovered call's result.
            var tails = graph.Instructions.Where(row => row.Address == code[23].IP || row.Address == code[37].IP)
                .Where(row => row.OpCode == OpCode.IndirectCall && row.Operands.Contains("$tail-call-candidate")).ToArray();
            if (tails is not [{ Destination: LocalVariable returnVariable }, _])
                continue;
            var calls = graph.Instructions.Where(row => row.Address == code[17].IP && row.OpCode == OpCode.Call).ToArray();
            // The graph must hold exactly one Call at window instruction 17, and its target must
            // equal that instruction's native branch target.
            if (calls is not [var convert] || convert.Operands[0] is not ulong call || call != code[17].NearBranchTarget)
                continue;
            var region = new HashSet<Block>();
            var pending = new Queue<Block>(); pending.Enqueue(entry);
            var valid = true;
            // Walks every block reachable from the entry block, stopping at the exit block. Every
            // non-Nop instruction with an address must lie inside the native range. Address-less
            // instructions are allowed only if they are Phi.
            while (pending.TryDequeue(out var block))
            {
                if (block == graph.ExitBlock || !region.Add(block))
                    continue;
                foreach (var inside in block.Instructions.Skip(block == entry ? block.Instructions.IndexOf(first) : 0))
                    if (inside.OpCode != OpCode.Nop && (inside.Address == 0 ? inside.OpCode != OpCode.Phi : inside.Address < start || inside.Address >= end)) valid = false;
                foreach (var successor in block.Successors) pending.Enqueue(successor);
            }
            // No block in the region other than the entry block may be entered from outside it.
            if (!valid || region.Any(block => block != entry && block.Predecessors.Any(previous => !region.Contains(previous))))
                continue;
            var location = entry.Instructions.IndexOf(first);
            // Drops the entry block's instructions from the load to the block's end; the rest of
            // the region becomes unreachable.
            entry.Instructions.RemoveRange(location, entry.Instructions.Count - location);
            returnVariable.Type = target.ReturnType;
            // The call reuses the load's index, passes rbx's variable as the receiver, and takes
            // the address of the first tail call.
            var dispatch = new Instruction(first.Index, OpCode.Call, target, returnVariable, dispatcher, "$recovered-dispatch") { Address = code[23].IP };
            entry.Instructions.Add(dispatch);
            TailCallTermination.Terminate(graph, dispatch, false);
            // The truncated region has lost its entry and is pruned here.
            graph.RemoveUnreachableBlocks();
            return true;
        }
        return false;
    }
}
