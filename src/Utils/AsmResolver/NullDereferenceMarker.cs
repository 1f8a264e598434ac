using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Marks methods whose bodies contain instructions that dereference a receiver which is provably
/// null: a callvirt, a field access or an array access whose object or array reference is null
/// on the path that reaches it.
///
/// A null receiver is one of:
///   <c>ldnull</c>,
///   <c>castclass</c>/<c>isinst</c>, or <c>unbox.any</c> to a reference type, over a null source (these yield null, they do not throw), and
///   a local whose every store takes null from the instruction right before it and whose address is never taken.
/// </summary>
public static class NullDereferenceMarker
{
    public const string Namespace = "Cpp2ILInjected";
    public const string TypeName = "NullDereferenceAttribute";

    private static readonly ConcurrentDictionary<ModuleDefinition, MarkConstructors> Constructors = new();
    private static readonly object CreationLock = new();
    private static int _marked;
    private static int _sites;

    /// <summary>Methods marked by this run.</summary>
    public static int Marked => _marked;

    /// <summary>Callsites found across all marked methods.</summary>
    public static int Sites => _sites;

    public static void Mark(MethodDefinition method, CilMethodBody body)
    {
        var module = method.DeclaringModule;
        if (module == null)
            return;

        int sites = CountGuaranteedDereferences(body);
        if (sites == 0)
            return;

        Interlocked.Increment(ref _marked);
        Interlocked.Add(ref _sites, sites);

        var ctor = Constructors.TryGetValue(module, out var cached) ? cached : CreateAttributeType(module);
        InjectedMark.Attach(method, ctor, new CustomAttributeArgument(module.CorLibTypeFactory.Int32, sites));
    }

    /// <summary>
    /// The number of instructions in the body whose receiver is provably null.
    /// The method is a pure function of the body.
    /// </summary>
    internal static int CountGuaranteedDereferences(CilMethodBody body)
    {
        var instructions = body.Instructions;
        if (instructions.Count == 0)
            return 0;

        instructions.CalculateOffsets();
        var joins = BranchTargets(body);
        var alwaysNull = AlwaysNullLocals(body, joins);
        var reachable = Reachable(body);

        // The stack as { the top k entries are guaranteed null }. Tracking entries rather than depths
        // is what lets a recognised transparent conversion (castclass, isinst, unbox.any) propagate the
        // fact: they pop one entry and push one.
        var stack = new List<bool>();
        int sites = 0;

        foreach (var instruction in instructions)
        {
            // A region start - branch target, or the start of a handler or filter - is a join: the
            // stack the analysis built up there is meaningless, and at runtime it is empty. An exception
            // handler starts with its exception on the stack; that entry is not a null source.
            if (joins.Contains(instruction.Offset))
                stack.Clear();

            // Count before applying the instruction's own stack effect, and only where the
            // instruction is reachable.
            int depth = ReceiverDepth(instruction);
            if (depth >= 0 && depth < stack.Count && stack[stack.Count - 1 - depth] && reachable.Contains(instruction.Offset))
                sites++;

            int pops = PopCount(instruction, body);
            int pushes = instruction.GetStackPushCount();

            bool transparent = pops == 1 && pushes == 1
                && stack.Count > 0 && stack[stack.Count - 1]
                && IsTransparent(instruction);

            for (int i = 0; i < pops && stack.Count > 0; i++)
                stack.RemoveAt(stack.Count - 1);
            for (int i = 0; i < pushes; i++)
                stack.Add(false);

            if (stack.Count == 0)
                continue;

            bool nullSource = instruction.OpCode.Code == CilCode.Ldnull
                || transparent
                || (LocalIndex(instruction, out bool isStore, out bool isAddress) is var index && index >= 0 && !isStore && !isAddress && alwaysNull.Contains(index));

            if (nullSource)
                stack[stack.Count - 1] = true;
        }

        return sites;
    }

    /// <summary>castclass, isinst and unbox.any to a reference type are no-ops on a null reference.</summary>
    private static bool IsTransparent(CilInstruction instruction)
    {
        var code = instruction.OpCode.Code;
        return code is CilCode.Castclass or CilCode.Isinst
            || (code == CilCode.Unbox_Any && !IsValueTypeOperand(instruction));
    }

    private static bool IsValueTypeOperand(CilInstruction instruction) =>
        instruction.Operand is ITypeDescriptor type && type.TryGetIsValueType(type.ContextModule?.RuntimeContext) == true;

    /// <summary>
    /// How many stack entries an instruction removes, or int.MaxValue when the answer is not knowable
    /// from the body alone, so that the whole modelled stack is dropped.
    /// </summary>
    private static int PopCount(CilInstruction instruction, CilMethodBody body)
    {
        try
        {
            return instruction.GetStackPopCount(body);
        }
        catch
        {
            return int.MaxValue; // keep no entry whose position is no longer known
        }
    }

    /// <summary>
    /// How deep the receiver of an instruction that dereferences an object or array sits in the
    /// evaluation stack, or -1 when the instruction has no such receiver.
    /// </summary>
    private static int ReceiverDepth(CilInstruction instruction)
    {
        switch (instruction.OpCode.Code)
        {
            case CilCode.Unbox:
            case CilCode.Ldfld:
            case CilCode.Ldflda:
            case CilCode.Ldlen:
                return 0; // the object reference on top of the stack

            case CilCode.Unbox_Any:
                // Unboxing null to a value type throws; to a reference type it yields null.
                return IsValueTypeOperand(instruction) ? 0 : -1;

            case CilCode.Stfld:
                return 1; // the object under the stored value

            case CilCode.Ldelema:
            case CilCode.Ldelem:
            case CilCode.Ldelem_I:
            case CilCode.Ldelem_I1:
            case CilCode.Ldelem_I2:
            case CilCode.Ldelem_I4:
            case CilCode.Ldelem_I8:
            case CilCode.Ldelem_U1:
            case CilCode.Ldelem_U2:
            case CilCode.Ldelem_U4:
            case CilCode.Ldelem_R4:
            case CilCode.Ldelem_R8:
            case CilCode.Ldelem_Ref:
                return 1; // the array reference under the index

            case CilCode.Stelem:
            case CilCode.Stelem_I:
            case CilCode.Stelem_I1:
            case CilCode.Stelem_I2:
            case CilCode.Stelem_I4:
            case CilCode.Stelem_I8:
            case CilCode.Stelem_R4:
            case CilCode.Stelem_R8:
            case CilCode.Stelem_Ref:
                return 2; // the array reference under the index and the stored value

            case CilCode.Callvirt:
                // An instance call passes the receiver first, under all its arguments; a method
                // without a `this` parameter has no receiver at all.
                if (instruction.Operand is IMethodDescriptor callee && callee.Signature?.HasThis == true)
                    return callee.Signature.ParameterTypes.Count;
                return -1;

            default:
                return -1;
        }
    }

    /// <summary>
    /// Locals whose every store takes null from the instruction right before it, with no join
    /// between the two, and whose address is never taken.
    /// </summary>
    private static HashSet<int> AlwaysNullLocals(CilMethodBody body, HashSet<int> joins)
    {
        var stored = new HashSet<int>();
        var nonNull = new HashSet<int>();
        var addressed = new HashSet<int>();

        var instructions = body.Instructions;

        // Iterated, so that a copy from another local is judged against stores and address-taking
        // that appear later in the body.
        for (int pass = 0, previous = -1; pass < 2 || nonNull.Count != previous; pass++)
        {
            previous = nonNull.Count;
            for (int i = 0; i < instructions.Count; i++)
            {
                int index = LocalIndex(instructions[i], out bool isStore, out bool isAddress);
                if (index < 0)
                    continue;

                if (isAddress)
                {
                    addressed.Add(index);
                    continue;
                }

                if (!isStore)
                    continue;

                stored.Add(index);

                // The stored value is the one the previous instruction pushed, unless the store starts a block.
                var source = i > 0 && !joins.Contains(instructions[i].Offset) ? instructions[i - 1] : null;
                if (source == null || !IsNullSource(source, stored, nonNull, addressed))
                    nonNull.Add(index);
            }
        }

        stored.ExceptWith(nonNull);
        stored.ExceptWith(addressed);
        return stored;
    }

    private static bool IsNullSource(CilInstruction source, HashSet<int> stored, HashSet<int> nonNull, HashSet<int> addressed)
    {
        if (source.OpCode.Code == CilCode.Ldnull)
            return true;

        int index = LocalIndex(source, out bool isStore, out bool isAddress);
        return index >= 0 && !isStore && !isAddress && stored.Contains(index) && !nonNull.Contains(index) && !addressed.Contains(index);
    }

    /// <summary>
    /// Every offset that starts a block: try, handler and filter starts, branch targets, and the
    /// instruction after any branch, conditional branch, return or throw.
    /// </summary>
    private static HashSet<int> BranchTargets(CilMethodBody body)
    {
        var joins = new HashSet<int>();

        foreach (var handler in body.ExceptionHandlers)
        {
            if (handler.TryStart != null)
                joins.Add(handler.TryStart.Offset);
            if (handler.HandlerStart != null)
                joins.Add(handler.HandlerStart.Offset);
            if (handler.FilterStart != null)
                joins.Add(handler.FilterStart.Offset);
        }

        for (int i = 0; i < body.Instructions.Count; i++)
        {
            var instruction = body.Instructions[i];

            switch (instruction.Operand)
            {
                case ICilLabel label:
                    joins.Add(label.Offset);
                    break;
                case IEnumerable<ICilLabel> labels:
                    foreach (var l in labels) joins.Add(l.Offset);
                    break;
            }

            switch (instruction.OpCode.FlowControl)
            {
                case CilFlowControl.Branch:
                case CilFlowControl.ConditionalBranch:
                case CilFlowControl.Return:
                case CilFlowControl.Throw:
                    if (i + 1 < body.Instructions.Count)
                        joins.Add(body.Instructions[i + 1].Offset);
                    break;
            }
        }

        return joins;
    }

    /// <summary>
    /// The offsets the method's control-flow graph can reach from its entry and from every handler
    /// entry. Callers use this to ignore dead scaffolding such as a null load followed by throw where
    /// the callvirt is unreachable.
    /// </summary>
    private static HashSet<int> Reachable(CilMethodBody body)
    {
        var byOffset = new Dictionary<int, int>();
        for (int i = 0; i < body.Instructions.Count; i++)
            byOffset[body.Instructions[i].Offset] = i;

        var reachable = new HashSet<int>();
        var work = new Stack<int>();
        void Seed(int offset)
        {
            if (byOffset.ContainsKey(offset))
                work.Push(offset);
        }

        if (body.Instructions.Count > 0)
            Seed(body.Instructions[0].Offset);

        foreach (var handler in body.ExceptionHandlers)
        {
            if (handler.HandlerStart != null)
                Seed(handler.HandlerStart.Offset);
            if (handler.FilterStart != null)
                Seed(handler.FilterStart.Offset);
        }

        while (work.Count > 0)
        {
            int offset = work.Pop();
            if (!reachable.Add(offset) || !byOffset.TryGetValue(offset, out int index))
                continue;

            var instruction = body.Instructions[index];
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    Seed(label.Offset);
                    break;
                case IEnumerable<ICilLabel> labels:
                    foreach (var label in labels)
                        Seed(label.Offset);
                    break;
            }

            switch (instruction.OpCode.FlowControl)
            {
                case CilFlowControl.Branch:
                case CilFlowControl.Return:
                case CilFlowControl.Throw:
                    break;
                default:
                    if (index + 1 < body.Instructions.Count)
                        Seed(body.Instructions[index + 1].Offset);
                    break;
            }
        }

        return reachable;
    }

    /// <summary>
    /// The local a stloc/ldloc/ldloca instruction refers to, and which of the three forms it is, or -1.
    /// Works on the instruction rather than the opcode so the short forms (stloc.0 ... stloc.3) fold
    /// into the same index as stloc.s and stloc.
    /// </summary>
    private static int LocalIndex(CilInstruction instruction, out bool isStore, out bool isAddress)
    {
        isStore = false;
        isAddress = false;

        switch (instruction.OpCode.Code)
        {
            case CilCode.Ldloc_0: return 0;
            case CilCode.Ldloc_1: return 1;
            case CilCode.Ldloc_2: return 2;
            case CilCode.Ldloc_3: return 3;

            case CilCode.Stloc_0: isStore = true; return 0;
            case CilCode.Stloc_1: isStore = true; return 1;
            case CilCode.Stloc_2: isStore = true; return 2;
            case CilCode.Stloc_3: isStore = true; return 3;

            case CilCode.Ldloc:
            case CilCode.Ldloc_S:
                return Index(instruction);

            case CilCode.Stloc:
            case CilCode.Stloc_S:
                isStore = true;
                return Index(instruction);

            case CilCode.Ldloca:
            case CilCode.Ldloca_S:
                isAddress = true;
                return Index(instruction);

            default:
                return -1;
        }
    }

    private static int Index(CilInstruction instruction) => instruction.Operand switch
    {
        CilLocalVariable variable => variable.Index,
        int i => i,
        sbyte b => b,
        byte u => u,
        _ => -1,
    };

    private static MarkConstructors CreateAttributeType(ModuleDefinition module)
    {
        lock (CreationLock)
        {
            if (Constructors.TryGetValue(module, out var existing))
                return existing;

            var ctor = InjectedMark.CreateAttributeType(module, TypeName, module.CorLibTypeFactory.Int32, "sites");
            Constructors[module] = ctor;
            return ctor;
        }
    }

    /// <summary>Reset state for tests - do not call this in production code.</summary>
    public static void Reset()
    {
        Constructors.Clear();
        _marked = 0;
        _sites = 0;
    }
}
