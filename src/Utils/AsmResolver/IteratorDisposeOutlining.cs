using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Replaces copies of an iterator's <c>&lt;&gt;m__Finally</c> helpers inside its Dispose method with
/// <c>ldarg.0; call &lt;helper&gt;</c>, then drops exception handlers that are left doing nothing
/// and joins identical helper calls at the ends of finally blocks.
/// </summary>
public static class IteratorDisposeOutlining
{
    private const string HelperPrefix = "<>m__Finally";
    private const string StateField = "<>1__state";
    public static int BodiesOutlined { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        BodiesOutlined = 0;
        foreach (var module in modules)
        foreach (var type in module.GetAllTypes())
        {
            // `<>1__state` is what the compiler names the field it threads resume points through.
            // A non-generator type never has one, so this skips most of the assembly before loading a single body.
            if (!type.Fields.Any(f => f.Name?.Value == StateField))
                continue;

            foreach (var method in type.Methods.Where(m => m.CilMethodBody != null))
                IteratorReceiverCopyElimination.Run(method.CilMethodBody);

            var dispose = type.Methods.FirstOrDefault(m =>
                m.Name?.Value?.EndsWith("Dispose", StringComparison.Ordinal) == true &&
                m.Parameters.Count == 0 &&
                m.CilMethodBody != null);
            if (dispose != null)
            {
                SubtractStateOffsets(dispose.CilMethodBody!);
                var helpers = type.Methods.Where(m =>
                        m.Name?.Value?.StartsWith(HelperPrefix, StringComparison.Ordinal) == true && IsUsableHelper(m))
                    .OrderByDescending(m => m.CilMethodBody!.Instructions.Count).ToList();

                if (helpers.Count > 0)
                    Outline(dispose.CilMethodBody!, helpers, SelfReference);

                RemoveInertHandlers(dispose.CilMethodBody!);

                if (helpers.Count > 0)
                    Outline(dispose.CilMethodBody!, helpers, SelfReference);

                MergeDuplicateFinallyTails(dispose.CilMethodBody!);
            }
        }
    }

    /// <summary>
    /// Removes every exception handler of the body when all of them are finallys whose
    /// handler blocks do nothing, and turns the leaves into plain branches.
    /// </summary>
    private static void RemoveInertHandlers(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count == 0)
            return;
        body.Instructions.CalculateOffsets();
        foreach (var handler in body.ExceptionHandlers)
        {
            if (handler.HandlerType == CilExceptionHandlerType.Finally &&
                handler.HandlerStart is { } start && handler.HandlerEnd is { } end &&
                IsInert(body.Instructions, start.Offset, end.Offset))
                continue;

            return;
        }

        body.ExceptionHandlers.Clear();
        // Without handlers every leave becomes a plain branch.
        foreach (var instruction in body.Instructions)
            if (instruction.OpCode.Code is CilCode.Leave or CilCode.Leave_S)
                instruction.OpCode = CilOpCodes.Br;
    }

    private static bool IsInert(CilInstructionCollection instructions, int from, int to)
    {
        var any = false;
        foreach (var instruction in instructions)
        {
            if (instruction.Offset < from || instruction.Offset >= to) continue;

            any = true;
            switch (instruction.OpCode.Code)
            {
                case CilCode.Nop or CilCode.Ldloc_0 or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3
                    or CilCode.Ldloc_S or CilCode.Ldloc
                    or CilCode.Br_S or CilCode.Brfalse_S or CilCode.Brtrue_S
                    or CilCode.Br or CilCode.Brfalse or CilCode.Brtrue
                    or CilCode.Endfinally:
                    // Reaching out of the handler means it has work to do.
                    if (instruction.Operand is ICilLabel j && (j.Offset < from || j.Offset >= to))
                        return false;

                    continue;
                default:
                    return false;
            }
        }

        return any;
    }

    // Rewrites `ldfld <>1__state; ldc.i4 n; add` into the equivalent `ldfld <>1__state; ldc.i4 -n; sub`.
    private static void SubtractStateOffsets(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (var i = 2; i < instructions.Count; i++)
        {
            if (instructions[i].OpCode.Code != CilCode.Add)
                continue;
            if (instructions[i - 1].OpCode.Code != CilCode.Ldc_I4 ||
                instructions[i - 1].Operand is not int net || net == int.MinValue)
                continue;
            if (instructions[i - 2].OpCode.Code != CilCode.Ldfld)
                continue;
            if (instructions[i - 2].Operand is not IFieldDescriptor f || f.Name?.Value != StateField)
                continue;

            instructions[i - 1].Operand = -net;
            instructions[i].OpCode = CilOpCodes.Sub;
        }
    }

    /// <summary>
    /// Joins finally tails that end in the same lone helper call: every later copy
    /// branches to the first one instead.
    /// </summary>
    /// <remarks>
    /// Only a tail where every protected range agrees is joinable, and only when every
    /// call to that helper is such a tail.
    /// </remarks>
    private static void MergeDuplicateFinallyTails(CilMethodBody body)
    {
        var instructions = body.Instructions;
        instructions.CalculateOffsets();

        var calls = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var usesPerHelper = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].OpCode.Code is not (CilCode.Call or CilCode.Callvirt))
                continue;
            if (instructions[i].Operand is not IMethodDescriptor target || target.Name?.Value is not { } name ||
                !name.StartsWith(HelperPrefix, StringComparison.Ordinal))
                continue;

            usesPerHelper[name] = usesPerHelper.TryGetValue(name, out var n) ? n + 1 : 1;

            // Only a lone `ldarg.0; call; ret` counts.
            if (i == 0 || i + 1 >= instructions.Count || instructions[i].OpCode.Code != CilCode.Call)
                continue;
            if (instructions[i - 1].OpCode.Code != CilCode.Ldarg_0 || instructions[i + 1].OpCode.Code != CilCode.Ret)
                continue;

            if (!calls.TryGetValue(name, out var here))
                calls[name] = here = [];
            here.Add(i);
        }

        var plan = new List<(int Block, CilInstruction Keep)>();
        foreach (var (name, sites) in calls)
        {
            if (sites.Count < 2 || usesPerHelper[name] != sites.Count)
                continue;

            foreach (var block in sites.Skip(1))
                if (SharesEveryRange(body, instructions[sites[0] - 1].Offset, instructions[block - 1].Offset))
                    plan.Add((block, instructions[sites[0] - 1]));
        }

        if (plan.Count == 0)
            return;

        var removed = plan.SelectMany(d => new[] { instructions[d.Block].Offset, instructions[d.Block + 1].Offset }).ToHashSet();
        if (EntersAny(body, removed))
            return;

        foreach (var (block, keep) in plan.OrderByDescending(d => d.Block))
        {
            instructions[block - 1].OpCode = CilOpCodes.Br;
            instructions[block - 1].Operand = new CilInstructionLabel(keep);
            instructions.RemoveAt(block + 1);
            instructions.RemoveAt(block);
        }

        instructions.CalculateOffsets();
    }

    // The two chains have to agree on every protected range, not just the one they were found under.
    private static bool SharesEveryRange(CilMethodBody body, int keep, int discard)
    {
        foreach (var handler in body.ExceptionHandlers)
            foreach (var (from, to) in new[] { (handler.TryStart, handler.TryEnd), (handler.HandlerStart, handler.HandlerEnd) })
                if (from is not null && to is not null && (keep >= from.Offset && keep < to.Offset) != (discard >= from.Offset && discard < to.Offset))
                    return false;

        return true;
    }

    private static bool EntersAny(CilMethodBody body, HashSet<int> offsets)
    {
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
                if (label is not null && offsets.Contains(label.Offset))
                    return true;

        foreach (var instruction in body.Instructions)
        {
            if (instruction.Operand is ICilLabel target && offsets.Contains(target.Offset))
                return true;
            if (instruction.Operand is IList<ICilLabel> listed && listed.Any(l => offsets.Contains(l.Offset)))
                return true;
        }

        return false;
    }

    private static bool IsUsableHelper(MethodDefinition helper)
    {
        var body = helper.CilMethodBody;
        if (body == null || helper.Parameters.Count != 0 || helper.IsStatic || body.ExceptionHandlers.Count > 0)
            return false;

        var instructions = body.Instructions;
        // At least three instructions, ending in a return.
        if (instructions.Count < 3 || instructions[^1].OpCode.Code != CilCode.Ret)
            return false;

        // No switches, throws or exception-handling control flow.
        return !instructions.Any(i =>
            i.OpCode.Code is CilCode.Switch or CilCode.Throw or CilCode.Endfinally
                or CilCode.Leave or CilCode.Leave_S or CilCode.Rethrow);
    }

    /// <summary>
    /// How a call site refers to its helper: the definition itself when the owner is not generic,
    /// otherwise a reference through the owner instantiated over its own type parameters.
    /// </summary>
    private static IMethodDefOrRef SelfReference(MethodDefinition helper)
    {
        var owner = helper.DeclaringType!;
        if (owner.GenericParameters.Count == 0)
            return helper;

        var arguments = owner.GenericParameters.Select((_, index) => (TypeSignature)new GenericParameterSignature(GenericParameterType.Type, index)).ToArray();
        var instance = new GenericInstanceTypeSignature(owner, owner.IsValueType, arguments);
        return new MemberReference(instance.ToTypeDefOrRef(), helper.Name, helper.Signature);
    }

    private static void Outline(CilMethodBody body, List<MethodDefinition> helpers, Func<MethodDefinition, IMethodDefOrRef> reference)
    {
        var self = body.Instructions;
        self.CalculateOffsets();

        foreach (var helper in helpers)
        {
            var block = helper.CilMethodBody!.Instructions;
            block.CalculateOffsets();

            // Collect every site first, then rewrite from the back so earlier indices stay valid.
            var sites = new List<(int Start, int Length)>();
            for (var i = 0; i + 3 <= self.Count; i++)
            {
                // First as an exact copy, then with the helper's returns collapsed into one tail.
                int length;
                if (i + block.Count <= self.Count && Matches(self, i, block) && EnteredOnlyAtHead(body, i, block.Count, boundaryAtHeadAllowed: false))
                    length = block.Count;
                else if (MatchesCollapsed(self, i, block, out var collapsed) && EnteredOnlyAtHead(body, i, collapsed, boundaryAtHeadAllowed: true))
                    length = collapsed;
                else
                    continue;

                sites.Add((i, length));
                // Claimed wholly, so no later site can start inside one.
                i += length - 1;
            }

            foreach (var (s, n) in sites.OrderByDescending(s => s.Start))
            {
                var tail = self[s + n - 1];
                var op = tail.OpCode;
                var argument = tail.Operand;

                self[s].OpCode = CilOpCodes.Ldarg_0;
                self[s].Operand = null;

                self[s + 1].OpCode = CilOpCodes.Call;
                self[s + 1].Operand = reference(helper);

                self[s + 2].OpCode = op;
                self[s + 2].Operand = argument;

                // Everything between the call and the tail belonged to the copy.
                for (var k = s + n - 1; k > s + 2; k--)
                    self.RemoveAt(k);

                BodiesOutlined++;
            }

            self.CalculateOffsets();
        }
    }

    private static bool MatchesCollapsed(CilInstructionCollection target, int at, CilInstructionCollection source, out int length)
    {
        length = 0;
        var split = new List<int>();
        for (var i = 0; i < source.Count; i++)
            if (source[i].OpCode.Code is not CilCode.Ret)
                split.Add(i);

        if (split.Count < 2 || split.Count == source.Count || at + split.Count + 1 > target.Count)
            return false;

        // The copy ends in a single return or leave in place of the helper's returns.
        var tailIndex = at + split.Count;
        if (target[tailIndex].OpCode.Code is not (CilCode.Ret or CilCode.Leave or CilCode.Leave_S))
            return false;

        // Returns may only follow the last non-return instruction.
        for (var i = 0; i < source.Count; i++)
            if (source[i].OpCode.Code is CilCode.Ret && i != 0 && source[i - 1].OpCode.Code is not CilCode.Ret && split[^1] != i - 1)
                return false;

        // Source index -> target index once the returns are gone.
        var map = new int[source.Count];
        for (var i = 0; i < source.Count; i++)
            map[i] = tailIndex;
        for (var k = 0; k < split.Count; k++)
            map[split[k]] = at + k;

        for (var k = 0; k < split.Count; k++)
            if (!SameInstruction(target, at + k, source, split[k], map))
                return false;

        length = split.Count + 1;
        return true;
    }

    /// <summary>
    /// Compares one instruction of a collapsed copy with the helper's. Labels are resolved to
    /// instruction indices and checked against the map; members are compared by full name.
    /// </summary>
    private static bool SameInstruction(CilInstructionCollection target, int actualIndex, CilInstructionCollection source, int expectedIndex, int[] map)
    {
        var actual = target[actualIndex];
        var expected = source[expectedIndex];
        if (actual.OpCode.Code != expected.OpCode.Code)
            return false;

        if (expected.Operand is ICilLabel label)
        {
            if (actual.Operand is not ICilLabel heldLabel)
                return false;

            // The label has to land where the map puts the helper's target.
            var here = IndexOfOffset(source, label.Offset);
            return here >= 0 && IndexOfOffset(target, heldLabel.Offset) == map[here];
        }

        return expected.Operand switch
        {
            IFieldDescriptor f => actual.Operand is IFieldDescriptor g && g.FullName == f.FullName,
            IMethodDescriptor m => actual.Operand is IMethodDescriptor n && n.FullName == m.FullName,
            Parameter pa => actual.Operand is Parameter pb && pb.Index == pa.Index,
            null => actual.Operand is null,
            var other => Equals(actual.Operand, other)
        };
    }

    private static bool Matches(CilInstructionCollection target, int at, CilInstructionCollection source)
    {
        for (var i = 0; i < source.Count; i++)
        {
            var actual = target[at + i];
            var expected = source[i];
            if (actual.OpCode.Code != expected.OpCode.Code)
                return false;

            // Branch targets are compared by their position relative to the start of the copy.
            if (expected.Operand is ICilLabel label)
            {
                if (actual.Operand is not ICilLabel here)
                    return false;
                var wanted = IndexOfOffset(source, label.Offset);
                var got = IndexOfOffset(target, here.Offset);
                if (wanted < 0 || got < 0 || got - at != wanted)
                    return false;
                continue;
            }

            var same = expected.Operand switch
            {
                IFieldDescriptor f => actual.Operand is IFieldDescriptor g && g.FullName == f.FullName,
                IMethodDescriptor m => actual.Operand is IMethodDescriptor n && n.FullName == m.FullName,
                Parameter pa => actual.Operand is Parameter pb && pb.Index == pa.Index,
                null => actual.Operand is null,
                var other => Equals(actual.Operand, other)
            };
            if (!same)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only a block with no other way in may be pulled out: no exception handler boundary may
    /// fall inside it, and no branch from outside may target anything past its head.
    /// </summary>
    private static bool EnteredOnlyAtHead(CilMethodBody body, int at, int count, bool boundaryAtHeadAllowed)
    {
        var instructions = body.Instructions;
        instructions.CalculateOffsets();
        var headOffset = instructions[at].Offset;
        var interiorStart = instructions[at + 1].Offset;
        var end = instructions[at + count - 1].Offset;

        // Whether a handler boundary on the head itself is tolerated.
        var regionStart = boundaryAtHeadAllowed ? interiorStart : headOffset;

        foreach (var handler in body.ExceptionHandlers)
        foreach (var label in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
            if (label is not null && label.Offset >= regionStart && label.Offset <= end)
                return false;

        for (var i = 0; i < instructions.Count; i++)
        {
            if (i >= at && i < at + count)
                continue;
            if (instructions[i].Operand is ICilLabel { Offset: var target } && target >= interiorStart && target <= end)
                return false;
            if (instructions[i].Operand is IList<ICilLabel> targets && targets.Any(l => l.Offset >= interiorStart && l.Offset <= end))
                return false;
        }

        return true;
    }

    private static int IndexOfOffset(CilInstructionCollection instructions, int offset)
    {
        for (var i = 0; i < instructions.Count; i++)
            if (instructions[i].Offset == offset)
                return i;
        return -1;
    }
}
