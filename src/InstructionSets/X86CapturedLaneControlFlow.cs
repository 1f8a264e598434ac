/*
 * Builds successor and predecessor lists over a contiguous x86 instruction list, then walks
 * backward from a load to find the direct call whose RAX result it reads. The constructor checks
 * extra entries, size, layout, branch targets and flow kinds, and stores a reason string at the
 * first failure. Once a reason is set, the edge lists stay incomplete and every search returns
 * false. A separate static check tests whether a method returns a non-generic value type made of
 * exactly four float fields with an inline size of 16.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.InstructionSets;

internal sealed class X86CapturedLaneControlFlow
{
    private readonly IReadOnlyList<Instruction> _body;
    private readonly Dictionary<ulong, int> _indices = new();
    /// <summary>
    /// Indexed by instruction position, not address. AddBranch fills both arrays together, so every
    /// successor entry has a matching predecessor entry.
    /// </summary>
    private readonly List<int>[] _next;
    private readonly List<int>[] _previous;
    private readonly InstructionInfoFactory _information = new();
    private readonly bool _win64;
    /// <summary>
    /// Null while the graph is usable; otherwise it names the first check that failed.
    /// </summary>
    private readonly string? _invalid;

    internal X86CapturedLaneControlFlow(IReadOnlyList<Instruction> body, bool win64, bool hasOtherEntries = false)
    {
        _body = body;
        _win64 = win64;
        _next = Enumerable.Range(0, body.Count).Select(_ => new List<int>()).ToArray();
        _previous = Enumerable.Range(0, body.Count).Select(_ => new List<int>()).ToArray();

        if (hasOtherEntries)
        {
            _invalid = "exceptional-or-indirect-entry";
            return;
        }

        // Empty bodies and bodies over 4096 instructions are refused.
        if (body.Count is 0 or > 4096)
        {
            _invalid = "native-extent";
            return;
        }

        // Each instruction must be valid, non-empty, have a unique IP and start exactly where the
        // previous one ends. This lets _indices map every address to one position.
        for (var index = 0; index < body.Count; index++)
            if (body[index].IsInvalid || body[index].Length == 0 || !_indices.TryAdd(body[index].IP, index) || index > 0 && body[index - 1].NextIP != body[index].IP)
            {
                _invalid = "native-layout";
                return;
            }

        for (var index = 0; index < body.Count; index++)
        {
            var instruction = body[index];
            if (instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (instruction.Op0Kind != OpKind.NearBranch64 || !_indices.TryGetValue(instruction.NearBranchTarget, out var target))
                {
                    _invalid = "external-or-unresolved-branch";
                    return;
                }

                AddBranch(index, target);
            }

            if (instruction.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall)
            {
                // Only a call may be the last instruction without a fallthrough edge; any other
                // fallthrough past the end invalidates the graph.
                if (index + 1 >= body.Count && instruction.FlowControl is not (FlowControl.Call or FlowControl.IndirectCall))
                {
                    _invalid = "fallthrough-outside-body";
                    return;
                }

                if (index + 1 < body.Count)
                    AddBranch(index, index + 1);
                continue;
            }

            // Returns and unconditional branches end without a fallthrough edge; any other flow
            // kind invalidates the graph.
            if (instruction.FlowControl is not (FlowControl.Return or FlowControl.UnconditionalBranch))
            {
                _invalid = "unsupported-control-flow";
                return;
            }
        }
    }

    internal bool TryFindReturnProducer(ulong capturedAt, out ulong callAddress, out ulong target)
    {
        callAddress = target = 0;
        if (_invalid != null || !_indices.TryGetValue(capturedAt, out var index))
            return false;

        var load = _body[index];
        // Only loads through [rax] with no index register and zero displacement qualify.
        if (load.Op1Kind != OpKind.Memory || load.MemoryBase != Register.RAX || load.MemoryIndex != Register.None || load.MemoryDisplacement64 != 0)
            return false;

        // The backward walk is capped at 64 steps and stops at the first instruction.
        for (var depth = 0; depth < 64 && index > 0; depth++)
        {
            // Each step needs a straight-line link: the current instruction's only predecessor is
            // the one before it, and that one's only successor is the current instruction. A
            // branch merging in between ends the search.
            if (_previous[index].Count != 1 || _previous[index][0] != index - 1 || _next[index - 1].Count != 1 || _next[index - 1][0] != index)
                return false;

            var instruction = _body[--index];
            // A direct near call is reported as the producer, because the steps already walked
            // never touched RAX or memory.
            if (instruction.FlowControl == FlowControl.Call && instruction.Op0Kind == OpKind.NearBranch64)
            {
                callAddress = instruction.IP;
                target = instruction.NearBranchTarget;
                return true;
            }

            if (instruction.FlowControl != FlowControl.Next)
                return false;

            var info = _information.GetInfo(ref instruction);
            // GetFullRegister folds EAX, AX and AL into RAX, so a write to any part of RAX stops
            // the search. Any memory write also stops it, since either could change the pointer or
            // its target.
            if (info.GetUsedRegisters().Any(r => r.Register.GetFullRegister() == Register.RAX && r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite) ||
                info.GetUsedMemory().Any(m => m.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                return false;
        }

        return false;
    }

    internal static bool HasScalarReturnLayout(MethodAnalysisContext method)
    {
        if (method.OverrideReturnType != null)
            return false;

        var returnType = method.ReturnType;
        if (!returnType.IsValueType || returnType.Definition == null || returnType.GenericParameters.Count != 0 || returnType is GenericInstanceTypeAnalysisContext)
            return false;

        // After sorting by offset, the instance fields must be four R4 fields at offsets 0, 4, 8
        // and 12, each with backing data and no type or offset override.
        var fields = returnType.Fields.Where(field => !field.IsStatic).OrderBy(field => field.Offset).ToArray();
        if (fields.Length != 4 || !fields.Select((field, index) =>
                field.BackingData != null && field.OverrideFieldType == null && !field.OverrideOffset.HasValue && field.Offset == index * sizeof(float) &&
                field.FieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4).All(valid => valid))
            return false;

        return GenericFieldLayout.TryGetInlineSizeAndAlignment(returnType, 8, 0, false, out var size, out _) && size == 16;
    }

    /// <summary>
    /// Depth-first search from start along the given edges. It never enters excluded and visits
    /// each node once.
    /// </summary>
    private static HashSet<int> Reach(int start, List<int>[] edges, int excluded = -1)
    {
        var reachable = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(start);

        while (stack.TryPop(out var index))
            if (index != excluded && reachable.Add(index))
                foreach (var successor in edges[index])
                    stack.Push(successor);

        return reachable;
    }

    private void AddBranch(int from, int to)
    {
        _next[from].Add(to);
        _previous[to].Add(from);
    }
}
