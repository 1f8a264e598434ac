using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Graphs;

/// <summary>
/// Folds generic collection appends whose fast path was inlined back into calls.
///
/// The head block tests the count against the backing array's length. One arm stores the element at the array's first item
/// and raises the count; the other calls a helper on the same receiver with the same element. Such a diamond is rewritten as
/// a single call to the collection's own append method, which is derived once per generic type from a member whose body
/// contains the same diamond.
/// </summary>
public static class InlinedAppendRefolding
{
    internal static readonly bool Probe = Environment.GetEnvironmentVariable("CPP2IL_APPEND_PROBE") is "1" or "2" or "true";
    private static readonly bool ProbeBodies = Environment.GetEnvironmentVariable("CPP2IL_APPEND_PROBE") == "2";

    private const int MaxChain = 4;
    private const int MaxRounds = 8;

    [ThreadStatic]
    private static bool _recovering;

    [ThreadStatic]
    private static string? _probeMethod;

    private static readonly ConcurrentDictionary<TypeAnalysisContext, MethodAnalysisContext?> FoldTargets = new();
    private static readonly ConcurrentDictionary<TypeAnalysisContext, MethodAnalysisContext?> FoldHelpers = new();

    public static bool Run(MethodAnalysisContext context)
    {
        if (_recovering || context.ControlFlowGraph is not { } graph)
            return false;

        if (Probe)
            _probeMethod = context.FullName;

        var lengthOffset = Il2CppArrayUtils.GetLengthOffset(context.AppContext.Binary);
        var firstItemOffset = Il2CppArrayUtils.GetFirstItemOffset(context.AppContext.Binary);
        return Run(graph, lengthOffset, firstItemOffset,
            (collection, helper) => ResolveFoldTarget(collection, helper, lengthOffset, firstItemOffset) is { } target && Definition(target) != Definition(context) ? target : null);
    }

    internal static bool Run(ISILControlFlowGraph graph, long lengthOffset, long firstItemOffset,
        Func<TypeAnalysisContext?, MethodAnalysisContext?, MethodAnalysisContext?> resolveFoldTarget)
    {
        var changed = false;

        for (var round = 0; round < MaxRounds && Pass(graph, lengthOffset, firstItemOffset, resolveFoldTarget); round++)
            changed = true;

        return changed;
    }

    private static bool Pass(ISILControlFlowGraph graph, long lengthOffset, long firstItemOffset,
        Func<TypeAnalysisContext?, MethodAnalysisContext?, MethodAnalysisContext?> resolveFoldTarget)
    {
        var changed = false;

        foreach (var block in graph.Blocks.ToList())
        {
            while (graph.Blocks.Contains(block) && TryMatch(graph, block, lengthOffset, firstItemOffset, strict: true) is { } site)
            {
                var target = resolveFoldTarget(site.Collection, site.Helper);

                if (target is null)
                {
                    if (Probe)
                        Logger.InfoNewline("reject target", "AppendRefold");

                    break;
                }

                if (Probe)
                    Logger.InfoNewline($"folded {(site.Hoisted.Count > 0 ? "hoisted" : "plain")}", "AppendRefold");

                Fold(graph, site, target);
                changed = true;
            }
        }

        return changed;
    }

    private static Site? TryMatch(ISILControlFlowGraph graph, Block head, long lengthOffset, long firstItemOffset, bool strict)
    {
        if (head == graph.EntryBlock || head == graph.ExitBlock || head.Successors.Count != 2)
            return null;

        var probing = Probe && strict && IsCapacityTest(head, lengthOffset);

        if (probing)
            Logger.InfoNewline($"head @{_probeMethod}#{head.ID}", "AppendRefold");

        if (graph.ExceptionalEntries.Count > 0)
            return Reject("eh");

        // Trailing nops are skipped; the last effectful instruction must be the conditional jump.
        if (LastEffectful(head) is not { OpCode: OpCode.ConditionalJump, Operands.Count: >= 2 } jump)
            return null;

        if (jump.Operands[0] is not Block taken || jump.Operands[1] is not LocalVariable condition)
            return null;

        if (head.Successors.FirstOrDefault(successor => successor != taken) is not { } fallthrough || taken == fallthrough)
            return null;

        var inlineArm = Chain(graph, head, taken);
        var helperArm = Chain(graph, head, fallthrough);

        if (inlineArm is null || helperArm is null || inlineArm.Intersect(helperArm).Any())
            return Reject("chain");

        if (Sole(inlineArm[^1].Successors) is not { } join || join != Sole(helperArm[^1].Successors) || join == head)
            return Reject("join");

        var inlineBody = ArmBody(inlineArm);
        var helperBody = ArmBody(helperArm);

        if (probing && ProbeBodies)
            Logger.InfoNewline($"  inline:\n    {string.Join("\n    ", inlineBody)}\n  helper:\n    {string.Join("\n    ", helperBody)}", "AppendRefold");

        // A return both arms end in identically is taken off both and re-emitted after the folded call.
        var sharedReturn = SharedReturn(inlineBody, helperBody, join == graph.ExitBlock);

        if (sharedReturn is not null)
        {
            inlineBody.RemoveAt(inlineBody.Count - 1);
            helperBody.RemoveAt(helperBody.Count - 1);
        }

        if (MatchHelperArm(helperBody, strict) is not { } helperCall)
            return Reject("helper");

        if (head.Instructions.LastOrDefault(instruction => instruction.OpCode == OpCode.CheckLess && instruction.Destination == condition) is not { Operands.Count: 3 } check)
            return null;

        // The test compares the receiver's count field against the checked array's length.
        if (check.Operands[1] is not FieldReference { Parent: null } countRead)
            return null;

        if (check.Operands[2] is not MemoryOperand { Index: null, Addend: var checkedOffset, Base: LocalVariable checkedArray } || checkedOffset != lengthOffset)
            return null;

        var array = checkedArray;
        var receiver = countRead.Local;

        if (receiver is null || helperCall.Receiver != receiver || (strict && receiver.Type is null))
            return Reject("receiver");

        var prologue = Prologue(head);

        // The checked array is loaded from a field of the receiver in the prologue.
        if (Find(prologue, instruction => instruction is
            {
                OpCode: OpCode.Move,
                Operands: [_, FieldReference { Parent: null } load]
            } && instruction.Destination == array && load.Local == receiver) is not { } loadItems)
            return Reject("items");

        var itemsField = ((FieldReference)loadItems.Operands[1]).Field;

        if (SameField(itemsField, countRead.Field))
            return Reject("items");

        if (MatchInlineArm(inlineBody, receiver, countRead.Field, array, firstItemOffset, strict) is not { } inlineStore)
            return Reject("inline");

        if (strict && !SameValue(inlineStore.Element, helperCall.Element))
            return Reject("element");

        // Another field of the receiver raised by one in the prologue belongs to the inlined append as well.
        var counter = Find(prologue, instruction => instruction is
            {
                OpCode: OpCode.Add,
                Destination: FieldReference { Parent: null } target,
                Operands: [_, FieldReference read, var one]
            } && target.Local == receiver && !SameField(target.Field, countRead.Field) && !SameField(target.Field, itemsField) &&
            SameField(read.Field, target.Field) && read.Local == receiver && IsOne(one));

        var removed = new List<Instruction> { loadItems, check, jump };

        if (counter is not null)
            removed.Add(counter);

        if (ReadsOutside(graph, array, inlineArm, removed) || ReadsOutside(graph, condition, inlineArm, removed))
            return Reject("outside");

        var inlineExtras = inlineStore.Extras.Concat(helperCall.Extras).ToList();

        if (inlineExtras.Any(extra => !IsPureComputation(extra)))
            return RejectDiagnostic(inlineStore.Extras, helperCall.Extras);

        // Only the extras whose values are read after the diamond, and what they depend on, need to survive the fold.
        var inlineObservable = Observable(inlineStore.Extras, extra => ReadOutsideBoth(graph, (LocalVariable)extra.Operands[0], inlineArm, helperArm, removed));
        var helperObservable = Observable(helperCall.Extras, extra => ReadOutsideBoth(graph, (LocalVariable)extra.Operands[0], inlineArm, helperArm, removed));

        // Both arms must compute those values identically, up to the names they use.
        if (MatchDuplicated(inlineObservable, helperObservable) is not { } duplicates)
            return RejectDiagnostic(inlineObservable, helperObservable);

        // A hoisted computation may read nothing the diamond defines, unless a hoisted one before it defined it.
        var available = new HashSet<LocalVariable>();
        var arms = new HashSet<LocalVariable>(inlineBody.Except(inlineObservable).Select(instruction => instruction.Destination).OfType<LocalVariable>()) { array, condition };

        foreach (var instruction in inlineObservable)
        {
            for (var i = 1; i < instruction.Operands.Count; i++)
                if (arms.Any(local => !available.Contains(local) && References(instruction.Operands[i], local)))
                    return Reject("hoist-reads-diamond");

            available.Add((LocalVariable)instruction.Operands[0]);
        }

        // A value read later under the helper arm's name is copied from the inline arm's name.
        foreach (var (inlineName, helperName) in duplicates)
        {
            if (!ReadOutsideBoth(graph, helperName, inlineArm, helperArm, removed))
                continue;

            var last = inlineObservable[^1];
            inlineObservable.Add(new(last.Index, OpCode.Move, [helperName, inlineName]) { Address = last.Address });
        }

        if (sharedReturn is not null)
            inlineObservable.Add(sharedReturn);

        return new(head, prologue, inlineArm, helperArm, join, receiver, inlineStore.Element, receiver.Type!, helperCall.Method, removed, inlineObservable);

        Site? Reject(string reason)
        {
            if (probing)
                Logger.InfoNewline($"reject {reason} @{_probeMethod}#{head.ID}", "AppendRefold");

            return null;
        }

        Site? RejectDiagnostic(List<Instruction> inlineLeftovers, List<Instruction> helperLeftovers)
        {
            if (!probing)
                return null;

            return Reject(LeftoverDetail(inlineLeftovers, helperLeftovers));
        }
    }

    /// <summary>The arm's instructions in order, without nops and unconditional jumps.</summary>
    private static List<Instruction> ArmBody(List<Block> arm)
    {
        // Neither changes what the arm does to the collection.
        var body = new List<Instruction>();

        foreach (var block in arm)
            foreach (var instruction in block.Instructions)
                if (instruction.OpCode is not (OpCode.Nop or OpCode.Jump))
                    body.Add(instruction);

        return body;
    }

    /// <summary>Both arms' trailing return, when they return the same things; otherwise null.</summary>
    private static Instruction? SharedReturn(List<Instruction> inline, List<Instruction> helper, bool armsExit)
    {
        // Only a diamond whose arms run to the exit block.
        if (!armsExit || inline.Count == 0 || helper.Count == 0)
            return null;

        if (inline[^1] is not { OpCode: OpCode.Return } inlineReturn || helper[^1] is not { OpCode: OpCode.Return } helperReturn || inlineReturn.Operands.Count != helperReturn.Operands.Count)
            return null;

        for (var i = 0; i < inlineReturn.Operands.Count; i++)
            if (!SameValue(inlineReturn.Operands[i], helperReturn.Operands[i]))
                return null;

        return inlineReturn;
    }

    /// <summary>The computations needed to materialise the observed ones, in order.</summary>
    private static List<Instruction> Observable(List<Instruction> extras, Func<Instruction, bool> observed)
    {
        var needed = new HashSet<Instruction>(extras.Where(observed));

        for (var changed = false; !changed;)
        {
            changed = true;

            for (var i = extras.Count - 1; i >= 0; i--)
            {
                if (needed.Contains(extras[i]))
                    continue;

                var defined = (LocalVariable)extras[i].Operands[0];

                if (extras.Skip(i + 1).Any(later => needed.Contains(later) && Reads(later, defined)))
                {
                    needed.Add(extras[i]);
                    changed = false;
                }
            }
        }

        return extras.Where(needed.Contains).ToList();
    }

    /// <summary>The operand pairs to materialise when each arm computes the same value into its own name, or null when they differ otherwise.</summary>
    private static List<(LocalVariable Inline, LocalVariable Helper)>? MatchDuplicated(List<Instruction> inline, List<Instruction> helper)
    {
        if (inline.Count != helper.Count)
            return null;

        var pairs = new List<(LocalVariable, LocalVariable)>();
        var corresponding = new Dictionary<LocalVariable, LocalVariable>();
        var defined = new HashSet<LocalVariable>();

        for (var i = 0; i < inline.Count; i++)
        {
            var a = inline[i];
            var b = helper[i];

            if (a.OpCode != b.OpCode || a.Operands.Count != b.Operands.Count || a.Operands[0] is not LocalVariable an || b.Operands[0] is not LocalVariable bn)
                return null;

            for (var j = 1; j < a.Operands.Count; j++)
                if (!Corresponds(a.Operands[j], b.Operands[j], corresponding, defined))
                    return null;

            if (an != bn)
            {
                if (corresponding.TryGetValue(an, out var earlier) && earlier != bn)
                    return null;

                // One to one, or a use written against the other pair would bind a single name twice.
                if (corresponding.ContainsKey(bn) || corresponding.ContainsValue(an))
                    return null;

                corresponding[an] = bn;
                pairs.Add((an, bn));
            }

            defined.Add(an);
        }

        return pairs;
    }

    /// <summary>Alpha equivalence of operands, where a name equals only the distinct counterpart already decided for it.</summary>
    private static bool Corresponds(object a, object b, Dictionary<LocalVariable, LocalVariable> pairs, HashSet<LocalVariable> defined)
    {
        if (a == b)
            return true;

        switch (a)
        {
            case LocalVariable an when defined.Contains(an) && pairs.TryGetValue(an, out var bn):
                return b is LocalVariable bm && bm == bn;

            case MemoryOperand ma when b is MemoryOperand mb:
                return ma.Addend == mb.Addend && ma.Scale == mb.Scale && ma.ValueSize == mb.ValueSize &&
                       CorrespondsOrBothNull(ma.Base, mb.Base, pairs, defined) && CorrespondsOrBothNull(ma.Index, mb.Index, pairs, defined);

            case FieldReference { Parent: null } fa when b is FieldReference { Parent: null } fb:
                return SameField(fa.Field, fb.Field) && CorrespondsOrBothNull(fa.Local, fb.Local, pairs, defined);

            case int or uint or long or ulong or float or double or bool or string:
                return a.Equals(b);

            default:
                return false;
        }
    }

    private static bool CorrespondsOrBothNull(object? a, object? b, Dictionary<LocalVariable, LocalVariable> pairs, HashSet<LocalVariable> defined) =>
        a is null ? b is null : b is not null && Corresponds(a, b, pairs, defined);

    private static bool Reads(Instruction instruction, LocalVariable local)
    {
        for (var i = 1; i < instruction.Operands.Count; i++)
            if (References(instruction.Operands[i], local))
                return true;

        return false;
    }

    /// <summary>The head's own test: the count below the checked array's length.</summary>
    private static bool IsCapacityTest(Block head, long lengthOffset)
    {
        if (LastEffectful(head) is not { OpCode: OpCode.ConditionalJump, Operands.Count: >= 2 } jump || jump.Operands[1] is not LocalVariable condition)
            return false;

        return head.Instructions.Any(instruction =>
            instruction is { OpCode: OpCode.CheckLess, Destination: var dest, Operands.Count: 3 } &&
            dest == condition &&
            instruction.Operands[1] is FieldReference { Parent: null } &&
            instruction.Operands[2] is MemoryOperand { Index: null, Base: LocalVariable, Addend: var addend } && addend == lengthOffset);
    }

    /// <summary>Describes why the leftover instructions of both arms did not match, for the probe log.</summary>
    private static string LeftoverDetail(List<Instruction> inline, List<Instruction> helper)
    {
        var inlineOps = string.Join("+", inline.Select(instruction => instruction.OpCode));

        if (inline.Count != helper.Count)
            return $"extras-uneven i{inline.Count}/h{helper.Count} [{inlineOps}]";

        var sameShape = Enumerable.Range(0, inline.Count).All(i => inline[i].OpCode == helper[i].OpCode && inline[i].Operands.Count == helper[i].Operands.Count);
        return $"extras-{(sameShape ? "operand" : "shape")} [{inlineOps}]";
    }

    /// <summary>
    /// Rewrite the diamond as `prologue; helper(receiver, element); join`. The call owns the store, the bump and the items
    /// load, so those leave the prologue and both arms leave the graph.
    /// </summary>
    private static void Fold(ISILControlFlowGraph graph, Site site, MethodAnalysisContext foldTarget)
    {
        var index = site.Removed.First(instruction => instruction.OpCode == OpCode.ConditionalJump);
        var call = new Instruction(index.Index, OpCode.CallVoid, [foldTarget, site.Receiver, site.Element]) { Address = index.Address };

        foreach (var prologue in site.Prologue)
            foreach (var instruction in site.Removed)
                prologue.Instructions.Remove(instruction);

        site.Head.Instructions.Add(call);

        // Values read after the diamond, and a shared return, follow the call.
        foreach (var instruction in site.Hoisted)
            site.Head.Instructions.Add(instruction);

        site.Head.Successors.Clear();
        site.Head.Successors.Add(site.Join);
        site.Join.Predecessors.Remove(site.InlineArm[^1]);
        site.Join.Predecessors.Remove(site.HelperArm[^1]);
        site.Join.Predecessors.Add(site.Head);

        foreach (var arm in site.InlineArm.Concat(site.HelperArm))
        {
            arm.Predecessors.Clear();
            arm.Successors.Clear();
            graph.Blocks.Remove(arm);
        }

        // A join now entered only from the head is merged into it, unless it is the exit block.
        if (site.Join.Predecessors.Count == 1 && site.Join != graph.ExitBlock)
        {
            foreach (var instruction in site.Join.Instructions)
                site.Head.Instructions.Add(instruction);

            site.Head.Successors.Clear();

            foreach (var successor in site.Join.Successors)
            {
                site.Head.Successors.Add(successor);
                successor.Predecessors.Remove(site.Join);

                if (!successor.Predecessors.Contains(site.Head))
                    successor.Predecessors.Add(site.Head);
            }

            site.Join.Predecessors.Clear();
            site.Join.Successors.Clear();
            graph.Blocks.Remove(site.Join);
        }
        // Otherwise the head jumps to the join, unless it already ends in the shared return.
        else if (site.Hoisted.LastOrDefault()?.OpCode != OpCode.Return)
            site.Head.Instructions.Add(new(index.Index, OpCode.Jump, [site.Join]) { Address = index.Address });

        site.Head.CalculateBlockType();
    }

    /// <summary>
    /// The helper arm: its first void call, with the receiver and the element as its first two arguments; every other
    /// instruction is an extra. A call to a method must be a non-public instance method taking one argument and returning
    /// nothing; a call through an address may carry at most one further operand.
    /// </summary>
    private static HelperCall? MatchHelperArm(List<Instruction> arm, bool strict)
    {
        Instruction? call = null;
        var extras = new List<Instruction>();

        foreach (var instruction in arm)
            switch (instruction.OpCode)
            {
                case OpCode.Return when !strict:
                    break;

                case OpCode.CallVoid when call is null:
                    call = instruction;
                    break;

                default:
                    extras.Add(instruction);
                    break;
            }

        if (call is null || call.Operands.Count < 3)
            return null;

        if (call.Operands[0] is MethodAnalysisContext original)
        {
            // A method reachable from outside may be called with other meanings, so it is not taken as the helper.
            if (call.Operands.Count != 3 || original.IsStatic || original.Parameters.Count != 1 || !IsVoid(original) || IsCallableFromOutside(original))
                return null;

            return new(original, call.Operands[1], call.Operands[2], extras);
        }

        if (call.Operands[0] is not ulong || call.Operands.Count > 4)
            return null;

        if (call.Operands.Count == 4 && call.Operands[3] is not (MemoryOperand or ulong or LocalVariable))
            return null;

        return new(null, call.Operands[1], call.Operands[2], extras);
    }

    /// <summary>
    /// The inline arm: one store of the element at the first item of the checked array and one raise of the count through
    /// the receiver. Every other instruction is an extra.
    /// </summary>
    private static InlineAppend? MatchInlineArm(List<Instruction> arm, object? receiver, FieldAnalysisContext countField, LocalVariable array, long firstItemOffset, bool strict)
    {
        object? element = null;
        var raised = false;
        var extras = new List<Instruction>();

        foreach (var instruction in arm)
        {
            if (!strict && instruction.OpCode == OpCode.Return)
                continue;

            if (element is null && instruction is { OpCode: OpCode.Move, Operands.Count: 2, Operands: [MemoryOperand { Addend: var written, Base: var dest }, var value] } && written == firstItemOffset && dest == array)
            {
                element = value;
                continue;
            }

            if (!raised && IsCountRaise(instruction, receiver, countField))
            {
                raised = true;
                continue;
            }

            extras.Add(instruction);
        }

        return raised && element is not null ? new(element, extras) : null;
    }

    /// <summary>`this.size_ = this.size_ + 1`, or the compiler's spelling of the same bump: both write the count back through the diamond's receiver.</summary>
    private static bool IsCountRaise(Instruction instruction, object? receiver, FieldAnalysisContext countField)
    {
        if (instruction.Destination is not FieldReference store || store.Parent is not null || !SameField(store.Field, countField) || !ReferenceEquals(store.Local, receiver))
            return false;

        switch (instruction.OpCode)
        {
            // `int count2 = this.size_ + 1; this.size_ = count2;` when the expression has been lowered into a local.
            case OpCode.Move when instruction.Operands is [_, LocalVariable]:
                return true;

            // `this.size_ = this.size_ + 1;` when the add is still an expression.
            case OpCode.Add when instruction.Operands is [_, FieldReference { Field: var read } reference, var one]
                && SameField(read, countField) && ReferenceEquals(reference.Local, receiver):
                return IsOne(one);

            default:
                return false;
        }
    }

    /// <summary>The method a diamond on `collection` folds into, or null when none is proven.</summary>
    /// <remarks>
    /// The target is derived once per generic declaration; a concrete instantiation gets it with its arguments bound in. A
    /// candidate that fails to analyse yields nothing.
    /// </remarks>
    private static MethodAnalysisContext? ResolveFoldTarget(TypeAnalysisContext? collection, MethodAnalysisContext? siteHelper, long lengthOffset, long firstItemOffset)
    {
        if (collection is null)
            return null;

        var generic = collection is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : collection;

        // A helper declared on another type is not this collection's.
        if (siteHelper is not null && Definition(siteHelper).DeclaringType != generic)
            return null;

        if (!FoldTargets.TryGetValue(generic, out var target))
            lock (ForeignBodyProbe.Gate)
                target = FoldTargets.TryGetValue(generic, out target) ? target : FoldTargets[generic] = DeriveFoldTarget(generic, lengthOffset, firstItemOffset);

        if (target is null)
            return null;

        // Only the helper the derivation proved for this type may be folded.
        if (siteHelper is not null && (!FoldHelpers.TryGetValue(generic, out var proven) || Definition(siteHelper) != proven))
            return null;

        // A concrete instantiation gets the target with its generic arguments bound.
        return collection is GenericInstanceTypeAnalysisContext generic2
            ? new ConcreteGenericMethodAnalysisContext(target, generic2.GenericArguments, [])
            : target;
    }

    private static MethodAnalysisContext? DeriveFoldTarget(TypeAnalysisContext collection, long lengthOffset, long firstItemOffset)
    {
        MethodAnalysisContext? target = null;
        MethodAnalysisContext? helper = null;

        foreach (var candidate in collection.Methods)
        {
            if (candidate.IsStatic || candidate.IsAbstract || !IsVoid(candidate) || candidate.GenericParameters.Count > 0 || candidate.Parameters.Count != 1 || !IsCallableFromOutside(candidate) || !ForeignBodyProbe.OwnsBody(candidate))
                continue;

            if (DiamondHelperIn(candidate, lengthOffset, firstItemOffset) is not { } called)
                continue;

            // Two declarations with such a body leave it ambiguous which one a site means, so none folds.
            if (target is not null)
            {
                FoldHelpers[collection] = null;
                return null;
            }

            target = candidate;
            helper = called;
        }

        FoldHelpers[collection] = helper;

        if (Probe)
            Logger.InfoNewline($"fold-target {collection.FullName} -> {target?.FullName ?? "(none)"}", "AppendRefold");

        return target;
    }

    /// <summary>The helper a method's own body calls from an append diamond, as a declaration.</summary>
    private static MethodAnalysisContext? DiamondHelperIn(MethodAnalysisContext candidate, long lengthOffset, long firstItemOffset)
    {
        // A method that was not analysed before is released again afterwards.
        var wasAnalyzed = candidate.ConvertedIsil is not null;
        _recovering = true;

        try
        {
            if (candidate.RawBytes.Length == 0)
                return null;

            candidate.Analyze();

            if (candidate.ControlFlowGraph is not { } graph)
                return null;

            foreach (var block in graph.Blocks)
                if (TryMatch(graph, block, lengthOffset, firstItemOffset, strict: false) is { Helper: { } helper })
                    return Definition(helper);

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            _recovering = false;

            if (!wasAnalyzed)
                candidate.ReleaseAnalysisData();
        }
    }

    /// <summary>The declaration-level method a context stands for; concrete generic instances all resolve to it.</summary>
    private static MethodAnalysisContext Definition(MethodAnalysisContext method) =>
        method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;

    private static bool IsVoid(MethodAnalysisContext method) => method.ReturnType is { Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID };

    private static bool IsCallableFromOutside(MethodAnalysisContext method) =>
        (method.Attributes & MethodAttributes.MemberAccessMask) is MethodAttributes.Family or MethodAttributes.FamORAssem or MethodAttributes.Public;

    /// <summary>A maximal chain of blocks entered only through their predecessor and leaving down a single edge, starting at first.</summary>
    private static List<Block>? Chain(ISILControlFlowGraph graph, Block head, Block first)
    {
        var chain = new List<Block>();
        var previous = head;
        var block = first;

        while (chain.Count < MaxChain)
        {
            if (block == graph.EntryBlock || block == graph.ExitBlock || block == head || block.Predecessors.Count != 1 || block.Predecessors[0] != previous ||
                block.Successors.Count != 1 || chain.Contains(block))
                return null;

            chain.Add(block);

            var next = block.Successors[0];

            if (next.Predecessors.Count != 1 || next == head)
                return chain;

            previous = block;
            block = next;
        }

        return null;
    }

    /// <summary>The head and the straight-line blocks leading into it, earliest first.</summary>
    private static List<Block> Prologue(Block head)
    {
        var chain = new List<Block> { head };
        var node = head;

        while (chain.Count < MaxChain && node.Predecessors.Count == 1 && node.Predecessors[0].Successors.Count == 1 && !chain.Contains(node.Predecessors[0]))
            chain.Insert(0, node = node.Predecessors[0]);

        return chain;
    }

    private static Instruction? Find(List<Block> blocks, Func<Instruction, bool> predicate)
    {
        Instruction? found = null;

        foreach (var block in blocks)
            foreach (var instruction in block.Instructions)
                if (predicate(instruction))
                    found = instruction;

        return found;
    }

    private static bool SameField(FieldAnalysisContext a, FieldAnalysisContext b) => ReferenceEquals(Underlying(a), Underlying(b));

    /// <summary>The declared field a concrete generic field stands for.</summary>
    private static FieldAnalysisContext Underlying(FieldAnalysisContext field) =>
        field is ConcreteGenericFieldAnalysisContext concrete ? Underlying(concrete.BaseFieldContext) : field;
    private static bool IsPureComputation(Instruction instruction) =>
        instruction.OpCode is OpCode.Move or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.ShiftLeft or OpCode.ShiftRight
            or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate
            or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckNotEqual
        && instruction.Destination is LocalVariable;

    private static Block? Sole(List<Block> blocks) => blocks.Count == 1 ? blocks[0] : null;

    /// <summary>The last instruction that is not a `nop`.</summary>
    private static Instruction? LastEffectful(Block block)
    {
        for (var i = block.Instructions.Count - 1; i >= 0; i--)
            if (block.Instructions[i].OpCode != OpCode.Nop)
                return block.Instructions[i];

        return null;
    }

    private static bool SameValue(object a, object b) =>
        a == b || (a is int or uint or long or ulong or float or double or bool or string && a.Equals(b));

    private static bool IsOne(object operand) => operand switch
    {
        int i => i == 1,
        long l => l == 1,
        uint u => u == 1,
        ulong u => u == 1,
        _ => false
    };

    private static bool ReadOutsideBoth(ISILControlFlowGraph graph, LocalVariable local, List<Block> inline, List<Block> helper, List<Instruction> removed)
    {
        foreach (var block in graph.Blocks)
        {
            if (inline.Contains(block) || helper.Contains(block))
                continue;

            foreach (var instruction in block.Instructions)
            {
                // Operand 0 is not a read when it is the local the instruction defines; any other operand 0 may read through the local.
                if (removed.Contains(instruction) || instruction.Operands.Count == 0)
                    continue;

                var definesLocal = instruction.Destination is LocalVariable defined && instruction.Operands[0] == defined;

                if (Reads(instruction, local) || (!definesLocal && References(instruction.Operands[0], local)))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Whether a definition is read by anything not destined to be deleted.</summary>
    private static bool ReadsOutside(ISILControlFlowGraph graph, LocalVariable local, List<Block> arm, List<Instruction> removed)
    {
        foreach (var block in graph.Blocks)
        {
            if (arm.Contains(block))
                continue;

            foreach (var instruction in block.Instructions)
            {
                if (removed.Contains(instruction))
                    continue;

                foreach (var operand in instruction.Operands)
                    if (References(operand, local))
                        return true;
            }
        }

        return false;
    }

    private static bool References(object? operand, LocalVariable local)
    {
        switch (operand)
        {
            case LocalVariable l:
                return ReferenceEquals(l, local);

            case FieldReference f:
                return ReferenceEquals(f.Local, local);

            case MemoryOperand m:
                return References(m.Base, local) || References(m.Index, local);

            case AddressOfOperand a:
                return References(a.Value, local);

            default:
                return false;
        }
    }

    private sealed record Site(
        Block Head,
        List<Block> Prologue,
        List<Block> InlineArm,
        List<Block> HelperArm,
        Block Join,
        object Receiver,
        object Element,
        TypeAnalysisContext Collection,
        MethodAnalysisContext? Helper,
        List<Instruction> Removed,
        List<Instruction> Hoisted);

    private sealed record HelperCall(MethodAnalysisContext? Method, object Receiver, object Element, List<Instruction> Extras);

    private sealed record InlineAppend(object Element, List<Instruction> Extras);
}
