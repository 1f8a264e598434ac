/*
 * Collects diagnostic rows about calls that pass an async state machine by reference, and does
 * nothing unless the CPP2IL_ASYNCREGION environment variable is set. Record first indexes locals
 * that are defined exactly once, along with moves into locals that have a stack offset. For each
 * qualifying call argument it then resolves the argument to a stack slot, keeps the stores inside
 * the machine's extent that reach the call, and formats one tab-separated row. Rows build up in a
 * shared list under a lock. Write dumps them with a header, so it must come after the Record calls
 * whose rows it should include.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A measurement for the step before the async state machine is routed through the general property rule.
///
/// For every call that takes a machine by reference, it records the slot the argument resolves to, the machine's extent,
/// the stores into that extent that reach the call and the fields they land on.
/// </summary>
public static class AsyncRegionCensus
{
    /// <summary>
    /// Read once when the type initialises; null turns both Record and Write into no-ops, so
    /// setting the variable afterwards has no effect.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_ASYNCREGION");
    /// <summary>
    /// Shared by every Record call and guarded by locking on itself in both Record and Write.
    /// </summary>
    private static readonly List<string> Rows = new();

    public static bool Enabled => OutputPath != null;

    public static void Record(MethodAnalysisContext method, string stage)
    {
        if (OutputPath == null || method.ControlFlowGraph is not { } graph)
            return;

        // Holds a local's defining instruction only while it has exactly one definition.
        // recordedLabels remembers locals already seen twice, so a third definition cannot re-add
        // them through TryAdd. For definitions A, B and C: A is added, B removes it and marks it,
        // and C is skipped.
        var singleDefinitions = new Dictionary<LocalVariable, Cpp2IL.Core.ISIL.Instruction>();
        var recordedLabels = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
            if (instruction.Destination is LocalVariable label && !recordedLabels.Contains(label) && !singleDefinitions.TryAdd(label, instruction))
            {
                singleDefinitions.Remove(label);
                recordedLabels.Add(label);
            }

        // Every two-operand Move into a stack-offset local, with the source's kind and its block
        // and index so that Reaches can later order it against a call.
        var storesByRootedSlot = new List<(int Offset, string Kind, Block Block, int Index)>();
        foreach (var block in graph.Blocks)
        for (var i = 0; i < block.Instructions.Count; i++)
        {
            var instruction = block.Instructions[i];
            if (instruction.OpCode == Cpp2IL.Core.ISIL.OpCode.Move && instruction.Operands.Count == 2
                && instruction.Destination is LocalVariable stored
                && ValueTypeStackBufferRecovery.TryGetStackOffset(stored, out var slot))
                storesByRootedSlot.Add((slot, KindOf(instruction.Operands[1]), block, i));
        }

        var rows = new List<string>();
        foreach (var callBlock in graph.Blocks)
        for (var callIndex = 0; callIndex < callBlock.Instructions.Count; callIndex++)
        {
            var instruction = callBlock.Instructions[callIndex];
            if (!instruction.IsCall || instruction.Operands[0] is not MethodAnalysisContext callee)
                continue;

            //Operand 0 is the callee and 1 the IL2CPP method pointer; a CLR instance call spells `this` first, a native one leaves it to the parameter walk
            var firstArgument = (callee.IsStatic ? 1 : 2) + (instruction.OpCode == Cpp2IL.Core.ISIL.OpCode.Call ? 1 : 0);
            for (var operand = firstArgument; operand < instruction.Operands.Count; operand++)
            {
                // Argument positions map straight onto the callee's declared parameters; operands
                // past the declared count are skipped.
                var parameterIndex = operand - firstArgument;
                if (parameterIndex >= callee.Parameters.Count || callee.Parameters[parameterIndex].ParameterType is not ByRefTypeAnalysisContext { ElementType: var machine }
                    || !IsStateMachine(machine))
                    continue;

                var resolved = TryResolveSlot(instruction.Operands[operand], singleDefinitions, out var slotOffset);
                // Instance size minus two pointers. For example, 0x40 on a 64-bit binary gives 64
                // - 16 = 48 bytes. A missing size gives 0, which turns off the store search below.
                var extent = machine.InstanceSize is { } width ? (long)width - method.AppContext.Binary.PointerSizeBytes * 2 : 0L;
                // A store counts when its offset lies in [slot, slot + extent) and it reaches the
                // call; with slot 32 and extent 48 that covers offsets 32 through 79. An
                // unresolved slot yields an empty list.
                var rooted = resolved && extent > 0
                    ? storesByRootedSlot.Where(s => s.Offset >= slotOffset && s.Offset < slotOffset + extent
                            && Reaches(s.Block, s.Index, callBlock, callIndex, method.DominatorInfo)).ToList()
                    : new List<(int Offset, string Kind, Block Block, int Index)>();

                // Field names keyed by offset within the machine, with static fields excluded;
                // when two fields share an offset, the first one wins.
                var byOffset = new Dictionary<int, string>();
                foreach (var field in machine.Fields)
                    if (!field.IsStatic)
                        byOffset.TryAdd(field.Offset, field.Name);

                // Each rooted store is written relative to the slot, using the field name at that
                // offset or "+n" when none matches, then its value kind; a store at 40 into slot
                // 32 is looked up at offset 8.
                rows.Add(string.Join('\t', stage,
                    method.DeclaringType?.FullName + "::" + method.Name, callee.DeclaringType?.FullName + "::" + callee.Name,
                    machine.FullName, machine.DeclaringType?.FullName ?? "-",
                    resolved ? slotOffset.ToString() : "-", extent.ToString(),
                    OperandShape(instruction.Operands[operand]), rooted.Count.ToString(),
                    rooted.Count == 0 ? "-" : string.Join(',', rooted.Select(s => (byOffset.TryGetValue(s.Offset - slotOffset, out var name) ? name : "+" + (s.Offset - slotOffset)) + ":" + s.Kind)),
                    string.Join(',', machine.Fields.Where(static f => !f.IsStatic).Select(static f => $"{f.Name}@{f.Offset}"))));
            }
        }

        // A method with no state-machine arguments contributes nothing and never takes the lock.
        if (rows.Count == 0)
            return;

        lock (Rows)
            Rows.AddRange(rows);
    }

    //A store contributes only once it dominates the call.
    private static bool Reaches(Block store, int storeIndex, Block use, int useIndex, DominatorInfo? dominance)
        => store == use ? storeIndex < useIndex : dominance?.Dominates(store, use) == true;

    /// <summary>
    /// Fills the operand column with the argument's form and whether its local carries a type.
    /// </summary>
    private static string OperandShape(object operand)
        => operand switch
        {
            AddressOfOperand { Value: LocalVariable { Type: null } } => "addrof-untyped",
            AddressOfOperand { Value: LocalVariable } => "addrof-typed",
            LocalVariable { Type: null } => "local-untyped",
            LocalVariable => "local-typed",
            MemoryOperand => "memory",
            _ => operand.GetType().Name,
        };

    /// <summary>
    /// Coarse category of the stored value; every integer width collapses to "const".
    /// </summary>
    private static string KindOf(object operand)
        => operand switch
        {
            ulong or long or int or uint or short or ushort or byte or sbyte => "const",
            LocalVariable => "local",
            FieldReference => "field",
            AddressOfOperand => "addr",
            MemoryOperand => "mem",
            _ => "other",
        };

    //A slot argument is the address of a rooted local, sometimes through a temporary
    private static bool TryResolveSlot(object operand, Dictionary<LocalVariable, Cpp2IL.Core.ISIL.Instruction> definitions, out int offset)
    {
        offset = 0;
        // At most eight hops through single-definition temporaries, so a chain of copies that
        // loops back ends with false instead of spinning.
        for (var steps = 0; steps < 8; steps++)
            switch (operand)
            {
                case AddressOfOperand { Value: LocalVariable addressed }:
                    // An address-of succeeds or fails on its own local; no further hop is tried.
                    return ValueTypeStackBufferRecovery.TryGetStackOffset(addressed, out offset);
                case LocalVariable labelled when ValueTypeStackBufferRecovery.TryGetStackOffset(labelled, out offset):
                    return true;
                // Follows the sole definition's source, operand 1, and tries again.
                case LocalVariable labelled when definitions.TryGetValue(labelled, out var definition) && definition.Operands.Count >= 2:
                    operand = definition.Operands[1];
                    break;
                default:
                    return false;
            }

        return false;
    }

    //IAsyncStateMachine rather than a compiler-generated name test, so a lambda's display class and anything else
    //handed around by ref can never be mistaken for one.
    private static bool IsStateMachine(TypeAnalysisContext type)
    {
        // Only the type's own interface contexts are checked, matched by namespace and name.
        foreach (var iface in type.InterfaceContexts)
            if (iface is { Namespace: "System.Runtime.CompilerServices", Name: "IAsyncStateMachine" })
                return true;
        return false;
    }

    public static void Write()
    {
        if (OutputPath == null)
            return;

        // Rewrites the whole file on each call with the header and every row gathered so far.
        lock (Rows)
            File.WriteAllLines(OutputPath, new[] { "stage\tmethod\tcallee\tmachine\tmachinedecl\tslot\textent\toperand\tstores\toffsets\tfields" }.Concat(Rows));
    }
}
