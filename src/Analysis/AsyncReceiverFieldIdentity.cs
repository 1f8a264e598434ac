using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Re-roots the async state machine's field accesses when the compiler spilled the `this` argument into a local first
/// and only ever reached the fields through that spill.
/// </summary>
internal static class AsyncReceiverFieldIdentity
{
    /// <returns>True when at least one field was re-rooted.</returns>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.ValueModel is (ValueModelMode.Mono or ValueModelMode.Mono2023)
            || method.AppContext.Binary.is32Bit
            || method.Name != "MoveNext"
            || method.DeclaringType is not { IsValueType: true } owner
            || !owner.Methods.Any(static m => m.Name == "SetStateMachine")
            || method.ControlFlowGraph is not { } graph)
            return false;

        //`this` arrives through a spellable entry rule — a CLR machine declares the parameter explicitly and a C++ one
        //maps the only integer argument register. An alias of the receiver that a Move minted from a non-argument
        //register (the address routed through a global, say) would let us root the fields on something we never chose
        var candidates = graph.Instructions.SelectMany(static r => r.Operands).OfType<LocalVariable>()
            .Where(l => l.IsThis && l.Type == owner).Distinct().ToArray();
        return candidates.Length == 1 && Run(graph, owner, candidates[0]);
    }

    internal static bool Run(ISILControlFlowGraph graph, TypeAnalysisContext owner, LocalVariable receiver)
    {
        var instructions = graph.Instructions;
        if (!receiver.IsThis || !owner.IsValueType || receiver.Type != owner
            || instructions.Any(r => r.Destination == receiver)
            || graph.Blocks.Any(b => b.Predecessors.Any(p => !graph.Blocks.Contains(p))))
        {
            return false;
        }

        //Register-named locals each leave one copy of `this` — the frame offsets past them (`[rbp - 0x18]`) are a
        //different value and the accesses through them have to keep their own identity. The register name test is what
        //keeps the scan off the IL2CPP temporaries, which are a suffix of each other (`var10_1_1`).
        var singleCopies = instructions
            .Where(static r => r.Destination is LocalVariable)
            .GroupBy(static r => (LocalVariable)r.Destination!)
            .ToDictionary(static g => g.Key, static g => g.ToArray());
        var addressed = LocalVariables.CollectAddressedLocals(instructions);

        var aliases = new HashSet<LocalVariable> { receiver };
        foreach (var (alias, copies) in singleCopies)
            if (!addressed.Contains(alias) && alias.Type == owner && NativePointerRegister(alias.Register.Name)
                && copies.All(r => r.OpCode == OpCode.Move && r.Operands.Count == 2 && r.Operands[1] == receiver
                                   && r.NumericConversion == null && r.WidthExtension == null && !r.CarriesASpellableConversion))
            {
                aliases.Add(alias);
            }

        var changed = false;
        foreach (var alias in aliases.Where(a => a != receiver))
        {
            //Blocks Il2CppToCSharp already split out of a terminal dispatcher leave the compiled block empty
            //with the work behind a fall-through to a clone. Only dominance may be trusted across that seam: a scan in
            //source order would stop at the fall-through and misjudge whether a store reaches a later access
            var downstream = new HashSet<Block>();
            bool grew;
            do
            {
                grew = false;
                foreach (var block in graph.Blocks)
                    if (!downstream.Contains(block) && (block.Instructions.Any(r => r.Destination == alias)
                        || (block != graph.EntryBlock && block.Predecessors.Count > 0 && block.Predecessors.All(downstream.Contains))))
                    {
                        grew |= downstream.Add(block);
                    }
            } while (grew);

            var fields = new HashSet<FieldReference>();
            var allRooted = true;
            foreach (var block in graph.Blocks)
            {
                var afterStore = block != graph.EntryBlock && block.Predecessors.Count > 0 && block.Predecessors.All(downstream.Contains);
                foreach (var instruction in block.Instructions)
                {
                    foreach (var reference in instruction.Operands.OfType<FieldReference>().Where(f => f.Local == alias))
                    {
                        if (!afterStore || reference.IsStaticRooted || reference.Root.Field.DeclaringType != owner)
                            allRooted = false;
                        fields.Add(reference);
                    }
                    if (instruction.Destination == alias)
                        afterStore = true;
                }
            }

            if (!allRooted || fields.Count == 0)
                continue;
            foreach (var reference in fields)
            {
                reference.Local = receiver;
                changed = true;
            }
        }

        return changed;
    }

    private static bool NativePointerRegister(string name) => name is "rax" or "rbx" or "rcx" or "rdx" or "rsi" or "rdi"
        or "rbp" or "r10" or "r11" or "r12" or "r13" or "r14" or "r15" or "r8" or "r9";
}
