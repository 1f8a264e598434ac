using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    ///     Finds locals that share one stack slot and can be treated as one variable.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Locals are grouped by stack offset and type. Where exactly one local of a group is
    ///         stored, once, and never read, every other local of the group whose uses that store
    ///         reaches is aliased to it.
    ///     </para>
    ///     <para>
    ///         The store reaches a use when it precedes it in the same block or dominates its block,
    ///         so coalescing cannot change which value any use reads.
    ///     </para>
    /// </remarks>
    internal static Dictionary<LocalVariable, LocalVariable> FindStackSlotAliases(MethodAnalysisContext context)
    {
        var aliases = new Dictionary<LocalVariable, LocalVariable>();

        // Only slot-backed locals. A local held only in a CPU register may well be mid-flight at
        // its second definition, so it is never a single variable in the first place.
        var slots = new Dictionary<(int Offset, string Type), List<LocalVariable>>();
        foreach (var local in context.Locals)
            if (local.Type != null && TryGetStackSlotOffset(local, out var offset))
            {
                var key = (offset, local.Type.FullName ?? local.Type.Name ?? "?");

                if (!slots.TryGetValue(key, out var group))
                    slots[key] = group = new List<LocalVariable>();

                group.Add(local);
            }

        // A pair needs two locals on one slot; most methods have none.
        if (slots.Count == 0 || slots.Values.All(l => l.Count < 2))
            return aliases;

        var defined = new Dictionary<LocalVariable, int>();
        var read = new HashSet<LocalVariable>();
        var addressed = new HashSet<LocalVariable>();
        var definition = new Dictionary<LocalVariable, Instruction>();
        var definedAt = new Dictionary<LocalVariable, (Block Block, int Index)>();
        var uses = new Dictionary<LocalVariable, List<(Block Block, int Index)>>();

        foreach (var block in context.ControlFlowGraph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];

                // operands[0] is written rather than read by most opcodes.
                var written = instruction.Operands.Count > 0 ? instruction.Operands[0] : null;

                // operands[0] and Destination may name the same local (Phi's merged output).
                // Counting a local more than once here would count one definition twice.
                if (written is LocalVariable writtenLocal)
                {
                    defined[writtenLocal] = defined.GetValueOrDefault(writtenLocal) + 1;
                    definition[writtenLocal] = instruction;
                    definedAt[writtenLocal] = (block, index);
                }

                var destination = instruction.Destination;

                if (destination is LocalVariable destinationLocal && !ReferenceEquals(
                        destinationLocal, written))
                {
                    defined[destinationLocal] = defined.GetValueOrDefault(destinationLocal) + 1;
                    definition[destinationLocal] = instruction;
                    definedAt[destinationLocal] = (block, index);
                }

                // The destination is a definition, counted above, not a read.
                for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++)
                    if (operandIndex != instruction.DestinationIndex)
                        VisitUse(instruction.Operands[operandIndex]);

                void VisitUse(object? operand)
                {
                    if (operand is LocalVariable localVariable)
                    {
                        read.Add(localVariable);
                        Use(uses, localVariable, block, index);
                    }
                    else if (operand is AddressOfOperand { Value: LocalVariable addressedLocal })
                    {
                        addressed.Add(addressedLocal);
                        Use(uses, addressedLocal, block, index);
                    }
                }
            }
        }

        DominatorInfo? dominators = null;
        Dictionary<Block, (Block Block, ulong)>? protectedBy = null;

        foreach (var candidates in slots.Values)
        {
            if (candidates.Count < 2)
                continue;

            LocalVariable? stored = null;
            var ambiguous = false;
            foreach (var candidate in candidates)
                if (defined.ContainsKey(candidate))
                {
                    if (stored != null)
                        ambiguous = true;

                    stored = candidate;
                }

            // Several stored locals on one slot is already two simultaneous values, so there is no
            // single one to merge into; nor must the stored value feed the local being replaced,
            // which would be aliasing a variable with itself through a store.
            if (stored == null || ambiguous || read.Contains(stored) || defined[stored] != 1)
                continue;

            dominators ??= new DominatorInfo(context.ControlFlowGraph);
            protectedBy ??= MapHandlerRegions(context.ControlFlowGraph, dominators);

            foreach (var later in candidates)
                if (!defined.ContainsKey(later) &&
                    Reaches(dominators, definedAt[stored], uses, later, protectedBy))
                    aliases[later] = stored;
        }

        AliasSelfCopiedSlots(slots, defined, definition, addressed, aliases);
        return aliases;
    }

    /// <summary>
    ///     Records a use of a local.
    /// </summary>
    private static void Use(
        Dictionary<LocalVariable, List<(Block Block, int Index)>> uses,
        LocalVariable local,
        Block block,
        int index)
    {
        if (!uses.TryGetValue(local, out var record))
            uses[local] = record = new List<(Block Block, int Index)>();

        record.Add((block, index));
    }

    /// <summary>
    ///     Whether every use of the later definition is reached by the earlier store.
    /// </summary>
    /// <remarks>
    ///     Within its own block the store counts as having fallen through only when it precedes the
    ///     use; across blocks domination already excludes a later store, since that would be a second
    ///     reaching definition and domination means this one is the only one reaching the use.
    /// </remarks>
    private static bool Reaches(
        DominatorInfo dominators,
        (Block Block, int Index) store,
        Dictionary<LocalVariable, List<(Block Block, int Index)>> uses,
        LocalVariable candidate,
        Dictionary<Block, (Block Handler, ulong Start)>? protectedBy = null)
    {
        if (!uses.TryGetValue(candidate, out var positions))
            return true;

        foreach (var position in positions)
            if (ReferenceEquals(position.Block, store.Block)
                    ? position.Index <= store.Index
                    : !dominators.Dominates(store.Block, position.Block))
            {
                // A use inside a handler counts as reached when the store reaches the protected
                // range that enters the handler.
                if (protectedBy != null && protectedBy.TryGetValue(position.Block, out var range) &&
                    ReachesRange(dominators, store, range))
                    continue;

                return false;
            }

        return true;
    }

    private static bool ReachesRange(
        DominatorInfo dominators,
        (Block Block, int Index) store,
        (Block Block, ulong Start) range)
    {
        if (!ReferenceEquals(range.Block, store.Block))
            return dominators.Dominates(store.Block, range.Block);

        var storeOffset = store.Index < store.Block.Instructions.Count
            ? store.Block.Instructions[store.Index].Address
            : 0;

        return storeOffset != 0 && storeOffset < range.Start;
    }

    /// <summary>
    ///     Maps each handler block to the protected block and start address of the region that enters it.
    /// </summary>
    private static Dictionary<Block, (Block Handler, ulong Start)> MapHandlerRegions(
        ISILControlFlowGraph graph,
        DominatorInfo dominators)
    {
        var result = new Dictionary<Block, (Block, ulong)>();

        foreach (var (edge, handler) in graph.ExceptionalEntries)
        {
            var protectedBlock = HandlerLiveInRecovery.FindProtectedBlock(graph, edge);

            if (protectedBlock == null)
                continue;

            foreach (var block in graph.Blocks)
                if (ReferenceEquals(block, handler) || dominators.Dominates(handler, block))
                    result.TryAdd(block, (protectedBlock, edge.ProtectedStart));
        }

        return result;
    }

    /// <summary>
    ///     Aliases a local whose only definition copies another local of the same slot to that local.
    /// </summary>
    /// <remarks>
    ///     Only applies where either of the two locals has its address taken, and where neither is
    ///     already aliased.
    /// </remarks>
    private static void AliasSelfCopiedSlots(
        Dictionary<(int Offset, string Type), List<LocalVariable>> slots,
        Dictionary<LocalVariable, int> defined,
        Dictionary<LocalVariable, Instruction> definition,
        HashSet<LocalVariable> addressed,
        Dictionary<LocalVariable, LocalVariable> aliases)
    {
        foreach (var candidates in slots.Values)
        {
            if (candidates.Count < 2)
                continue;

            foreach (var candidate in candidates)
                if (!aliases.ContainsKey(candidate) &&
                    defined.GetValueOrDefault(candidate) == 1 &&
                    definition.TryGetValue(candidate, out var prologue) &&
                    prologue.OpCode == OpCode.Move &&
                    prologue.Operands.Count == 2 &&
                    ReferenceEquals(prologue.Operands[0], candidate) &&
                    prologue.Operands[1] is LocalVariable spilled &&
                    candidates.Contains(spilled) &&
                    !aliases.ContainsKey(spilled) &&
                    (addressed.Contains(candidate) || addressed.Contains(spilled)))
                    aliases[candidate] = spilled;
        }
    }

    /// <summary>
    ///     Reads the stack offset out of a spill local's name, as <c>stack_10</c> or <c>stack_-8</c>.
    /// </summary>
    private static bool TryGetStackSlotOffset(LocalVariable local, out int offset)
    {
        offset = 0;
        var name = local.Register.Name;

        if (name is not { } || !name.StartsWith("stack_", StringComparison.Ordinal))
            return false;

        var span = name.AsSpan(6);
        var negative = span is { Length: > 0 } && span[0] == '-';

        if (negative)
            span = span[1..];

        var separator = span.IndexOf('_');

        if (separator >= 0)
            span = span[..separator];

        if (span is not { Length: > 0 } ||
            !int.TryParse(span, NumberStyles.HexNumber, null, out offset))
            return false;

        if (negative)
            offset = -offset;

        return true;
    }

    /// <summary>
    ///     Gets the index a local instruction names directly, if it names one.
    /// </summary>
    private static int ProbeLocalIndex(CilInstruction instruction) =>
        instruction.OpCode.Code switch
        {
            CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
            CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
            CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
            CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
            CilCode.Ldloc_S or CilCode.Ldloc or CilCode.Stloc_S or CilCode.Stloc or
                CilCode.Ldloca_S or CilCode.Ldloca => (instruction.Operand as CilLocalVariable)?.Index ??
                                                      -1,
            _ => -1
        };

    /// <summary>
    ///     Ends a method whose last instruction merely falls through, as <c>ret</c>.
    /// </summary>
    /// <remarks>
    ///     What the method declares matters here: leaving a value-returning method without a value
    ///     is its own invalid program, so such a method gets a default value before the <c>ret</c>.
    /// </remarks>
    internal static void TerminateFallThroughOffTheEnd(
        MethodAnalysisContext context,
        MethodDefinition method)
    {
        var instructions = method.CilMethodBody!.Instructions;

        if (instructions.Count == 0)
            return;

        var flow = instructions[^1].OpCode.FlowControl;

        if (flow is CilFlowControl.Return or CilFlowControl.Throw or
            CilFlowControl.Branch)
            return;

        if (method.Signature!.ReturnsValue)
        {
            var insertedAt = instructions.Count;
            LoadDefaultForType(context.ReturnType, method);
            _fabricatedValuesInMethod++;

            FabricationCensus.Note(
                method, insertedAt, "fallthrough-return", context.ReturnType, true, "-", null);
        }

        instructions.Add(CilOpCodes.Ret);
    }

    /// <summary>
    ///     Computes the body's <c>maxstack</c>, falling back to a bound where the computation fails.
    /// </summary>
    private static void TrySetComputedMaxStack(CilMethodBody body)
    {
        try
        {
            body.MaxStack = body.ComputeMaxStack(true);
        }
        catch (Exception error)
        {
            // A method can pull a value off the stack without anything pushing one, in which case
            // the true figure does not exist.
            body.MaxStack = MaxStackBound.Compute(body);

            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote(
                    "maxstack",
                    body.Owner.DeclaringType?.Name ?? "-",
                    body.Owner.Name ?? "-",
                    error.GetType().Name,
                    error.Message.Replace('\t', ' ').Replace('\n', ' '));
        }
    }

    /// <summary>
    ///     Removes a field-address load that precedes an instance call on the field's own declaring type.
    /// </summary>
    /// <remarks>
    ///     The load is replaced with a <c>nop</c> only when the field's declaring type is exactly the
    ///     callee's declaring type, so this is not a general patch for user code that really chained
    ///     through a member.
    /// </remarks>
    private static void DropSelfFieldAddressReceivers(CilMethodBody body)
    {
        var instructions = body.Instructions;

        for (var index = 1; index < instructions.Count; index++)
        {
            if (instructions[index].OpCode.Code is not (CilCode.Callvirt or CilCode.Call))
                continue;

            if (instructions[index].Operand is not IMethodDescriptor { Signature.HasThis: true } callee)
                continue;

            if (instructions[index - 1].OpCode.Code != CilCode.Ldflda)
                continue;

            if (instructions[index - 1].Operand is not IFieldDescriptor field)
                continue;

            if (field.DeclaringType?.FullName is not { } fieldOwner ||
                fieldOwner != callee.DeclaringType?.FullName)
                continue;

            instructions[index - 1].OpCode = CilOpCodes.Nop;
            instructions[index - 1].Operand = null;
        }
    }

    /// <summary>
    ///     Gives repeated delegate-cache initialisers Roslyn's shape when they address one static slot.
    /// </summary>
    /// <remarks>
    ///     A second load of the cached field is replaced with a load of the local the first one was
    ///     stored into, and the construction's store-then-reload is spelled as <c>dup</c>, the field
    ///     store and the local store. Instructions that are branch targets are left alone.
    /// </remarks>
    internal static void SpellCachedDelegateLikeRoslyn(CilMethodBody body)
    {
        var instructions = body.Instructions;
        HashSet<CilInstruction>? branchTargets = null;
        HashSet<(string? Name, string? Type, CilLocalVariable Local)>? resultCaches = null;

        for (var index = 0; index + 3 < instructions.Count; index++)
        {
            if (instructions[index].OpCode.Code is not CilCode.Ldsfld ||
                instructions[index + 2].OpCode.Code is not CilCode.Ldsfld ||
                instructions[index + 1].OpCode.Code is not (CilCode.Stloc_0 or CilCode.Stloc_1 or
                    CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc) ||
                !TestsForNull(instructions, index + 3))
                continue;

            if (instructions[index].Operand is not IFieldDescriptor firstField)
                continue;

            if (instructions[index + 2].Operand is not IFieldDescriptor secondField ||
                !SameFieldSlot(firstField, secondField))
                continue;

            branchTargets ??= CollectBranchTargets(body);

            if (branchTargets.Contains(instructions[index + 2]))
                continue;

            if (instructions[index + 1].GetLocalVariable(body.LocalVariables) is not
                { } resultCache)
                continue;

            instructions[index + 2] = new CilInstruction(
                instructions[index + 2].Offset,
                CilOpCodes.Ldloc,
                resultCache);

            (resultCaches ??= []).Add(
            (firstField.Name?.ToString(), firstField.DeclaringType?.FullName, resultCache));
        }

        if (resultCaches == null)
            return;

        for (var index = 0; index + 3 < instructions.Count; index++)
        {
            if (instructions[index].OpCode.Code != CilCode.Newobj || instructions[index + 3].OpCode.Code !=
                CilCode.Stsfld || instructions[index + 1].OpCode.Code is not (CilCode.Stloc_0 or
                    CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or
                    CilCode.Stloc) || instructions[index + 2].OpCode
                        .Code is not (CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3
                            or CilCode.Ldloc_S or CilCode.Ldloc))
                continue;

            if (instructions[index + 1].GetLocalVariable(body.LocalVariables) is not
                { } constructionCache ||
                instructions[index + 2].GetLocalVariable(body.LocalVariables) != constructionCache)
                continue;

            if (instructions[index + 3].Operand is not IFieldDescriptor cachedField ||
                !resultCaches.Contains(
                    (cachedField.Name?.ToString(), cachedField.DeclaringType?.FullName, constructionCache)))
                continue;

            branchTargets ??= CollectBranchTargets(body);

            if (branchTargets.Contains(instructions[index + 1]) || branchTargets.Contains(
                    instructions[index + 2]) || branchTargets.Contains(instructions[index + 3]))
                continue;

            // Publish the constructed value first, then keep it in the cache local.
            var store = instructions[index + 3];
            instructions.RemoveRange(index + 1, 3);
            instructions.Insert(index + 1, new CilInstruction(CilOpCodes.Dup));
            instructions.Insert(index + 2, store);
            instructions.Insert(
                index + 3, new CilInstruction(CilOpCodes.Stloc, constructionCache));
        }
    }

    /// <summary>
    ///     Recognises Roslyn's two null checks on a cached delegate.
    /// </summary>
    /// <remarks>
    ///     Besides a direct <c>brtrue</c> or <c>brfalse</c>, accepts <c>ldnull; ceq; ldc.i4.0</c>
    ///     followed by <c>beq</c> or <c>bne.un</c>.
    /// </remarks>
    private static bool TestsForNull(CilInstructionCollection instructions, int index) =>
        instructions[index].OpCode.Code is CilCode.Brtrue or CilCode.Brtrue_S or CilCode.Brfalse or
            CilCode.Brfalse_S ||
        (index + 3 < instructions.Count &&
         instructions[index].OpCode.Code is CilCode.Ldnull &&
         instructions[index + 1].OpCode.Code is CilCode.Ceq &&
         instructions[index + 2].OpCode.Code is CilCode.Ldc_I4_0 &&
         instructions[index + 3].OpCode.Code is CilCode.Beq or CilCode.Beq_S or CilCode.Bne_Un or
             CilCode.Bne_Un_S);

    private static bool SameFieldSlot(IFieldDescriptor left, IFieldDescriptor right) =>
        ReferenceEquals(left, right) || (left.Name?.ToString() == right.Name?.ToString() &&
                                         left.DeclaringType?.FullName ==
                                         right.DeclaringType?.FullName);

    private static HashSet<CilInstruction> CollectBranchTargets(CilMethodBody body)
    {
        var targets = new HashSet<CilInstruction>();

        foreach (var instruction in body.Instructions)
            if (instruction.Operand is ICilLabel label)
                add(label);
            else if (instruction.Operand is IEnumerable<ICilLabel> labels)
                foreach (var entry in labels)
                    add(entry);

        foreach (var handler in body.ExceptionHandlers)
        {
            add(handler.TryStart);
            add(handler.TryEnd);
            add(handler.HandlerStart);
            add(handler.HandlerEnd);
            add(handler.FilterStart);
        }

        return targets;

        void add(ICilLabel? label)
        {
            if (label is CilInstructionLabel { Instruction: { } instruction })
                targets.Add(instruction);
        }
    }

    /// <summary>
    ///     Rewrites an integer zero compared against a reference as <c>ldnull</c>.
    /// </summary>
    /// <remarks>
    ///     CoreCLR rejects the integer constant the moment it meets a reference slot. Only equality
    ///     comparisons and branches of a reference against a zero constant are rewritten, because that
    ///     is the shape the null-check idiom has.
    /// </remarks>
    internal static void RetypeNullTestedAgainstAnIntegerZero(CilMethodBody body)
    {
        var instructions = body.Instructions;

        for (var index = 2; index < instructions.Count; index++)
        {
            var operatorInstruction = instructions[index];

            var compares = operatorInstruction.OpCode.Code is
                CilCode.Ceq or CilCode.Beq or CilCode.Beq_S or CilCode.Bne_Un or CilCode.Bne_Un_S;

            if (!compares)
                continue;

            var constant = instructions[index - 1];

            if (constant.OpCode.Code is not (CilCode.Ldc_I4_0 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or
                    CilCode.Ldc_I8) ||
                !IsZero(constant))
                continue;

            if (!PushesAReference(instructions[index - 2], body))
                continue;

            constant.OpCode = CilOpCodes.Ldnull;
            constant.Operand = null;
        }
    }

    private static bool IsZero(CilInstruction instruction) =>
        instruction.OpCode.Code is CilCode.Ldc_I4_0 || instruction.Operand is 0 or 0L or (sbyte)0;
}
