/*
 * Rewrites the non-generic IEnumerable.GetEnumerator of a sealed iterator state machine into a
 * forward to its single generic GetEnumerator, but only after Refold proves both bodies equal:
 * same local types, same instruction count, and pairwise equal opcodes and operands. SameOperand
 * compares locals, parameters and labels by position, with LabelIndex turning labels into
 * instruction indexes, because each body owns its own objects. EntriesRefolded counts the rewrites
 * of the latest Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// In an iterator state machine, replaces the body of the non-generic <c>IEnumerable.GetEnumerator</c>
/// with a forward to the generic <c>GetEnumerator</c> when both bodies are identical, instruction for
/// instruction.
/// </summary>
public static class IteratorInterfaceForwarding
{
    /// <summary>
    /// Reset at the start of each Run and increased once per rewritten wrapper.
    /// </summary>
    public static int EntriesRefolded { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        EntriesRefolded = 0;
        foreach (var module in modules)
        foreach (var type in module.GetAllTypes())
        foreach (var method in type.Methods)
        {
            if (!method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName == typeof(System.Runtime.CompilerServices.IteratorStateMachineAttribute).FullName))
                continue;
            var machine = StateMachineDeclaration.FindStateMachine(type, method);
            // Being sealed means the non-virtual call that Refold emits cannot skip an override of
            // the target.
            if (machine == null || !machine.IsSealed)
                continue;
            var targets = machine.Methods.Where(m => !m.IsStatic && m.Parameters.Count == 0 && m.Name?.Value?.EndsWith(".GetEnumerator", StringComparison.Ordinal) == true && m.Signature?.ReturnType is GenericInstanceTypeSignature g && g.GenericType.FullName == "System.Collections.Generic.IEnumerator`1" && g.TypeArguments.Count == 1).ToArray();
            // Zero or several candidates leave the forwarding target ambiguous, so the machine is
            // skipped.
            if (targets.Length != 1)
                continue;
            var target = targets[0];
            foreach (var wrapper in machine.Methods.Where(m => !m.IsStatic && m.Parameters.Count == 0 && m.Name == "System.Collections.IEnumerable.GetEnumerator" && m.Signature?.ReturnType.FullName == "System.Collections.IEnumerator"))
                if (Refold(wrapper, target)) EntriesRefolded++;
        }
    }

    internal static bool Refold(MethodDefinition wrapper, MethodDefinition target)
    {
        if (wrapper == target || wrapper.DeclaringType != target.DeclaringType || wrapper.IsStatic || target.IsStatic || wrapper.Parameters.Count != 0 || target.Parameters.Count != 0)
            return false;
        if (wrapper.CilMethodBody is not { } b || target.CilMethodBody is not { } source || b.ExceptionHandlers.Count != 0 || source.ExceptionHandlers.Count != 0 || source.Instructions.Count < 4 || b.LocalVariables.Count != source.LocalVariables.Count || b.LocalVariables.Where((l, i) => !SignatureComparer.Default.Equals(l.VariableType, source.LocalVariables[i].VariableType)).Any())
            return false;
        // Expanding macros lets ldloc.0 and ldloc with local 0 compare equal; both bodies stay
        // expanded even if a later check returns false.
        source.Instructions.ExpandMacros();
        b.Instructions.ExpandMacros();
        source.Instructions.CalculateOffsets();
        b.Instructions.CalculateOffsets();
        if (source.Instructions.Count != b.Instructions.Count)
            return false;
        // If the generic body called the wrapper, the forward would make the two methods call each
        // other endlessly.
        if (source.Instructions.Any(i => i.Operand is IMethodDescriptor r && (r.FullName == wrapper.FullName || r.FullName == target.FullName)))
            return false;
        for (var i = 0; i < source.Instructions.Count; i++)
            if (source.Instructions[i].OpCode != b.Instructions[i].OpCode || !SameOperand(source.Instructions[i].Operand, b.Instructions[i].Operand, source, b))
                return false;

        // The new body is ldarg.0, call target, ret, so the wrapper's locals are no longer used.
        b.Instructions.Clear();
        b.LocalVariables.Clear();
        b.Instructions.Add(CilOpCodes.Ldarg_0);
        var instantiation = ContextToTypeSignature.SelfInstantiation(target.DeclaringType, target.DeclaringModule);
        // When SelfInstantiation yields a type signature, the call goes through a MemberReference
        // on it; otherwise the definition itself is the operand.
        IMethodDescriptor call = instantiation == null ? target : new MemberReference(instantiation, target.Name, target.Signature);
        b.Instructions.Add(CilOpCodes.Call, call);
        b.Instructions.Add(CilOpCodes.Ret);
        return true;
    }

    private static bool SameOperand(object? left, object? right, CilMethodBody a, CilMethodBody b)
    {
        if (left is CilLocalVariable la && right is CilLocalVariable lb) return la.Index == lb.Index;
        if (left is Parameter pa && right is Parameter pb) return pa.MethodSignatureIndex == pb.MethodSignatureIndex;
        // Labels match when both resolve to the same row index, such as a branch to row 5 in each
        // body; the left label must resolve at all.
        if (left is ICilLabel sa && right is ICilLabel sb) return LabelIndex(a, sa) >= 0 && LabelIndex(a, sa) == LabelIndex(b, sb);
        if (left is IList<ICilLabel> ta && right is IList<ICilLabel> tb) return ta.Count == tb.Count && ta.All(l => LabelIndex(a, l) >= 0) && ta.Select(l => LabelIndex(a, l)).SequenceEqual(tb.Select(l => LabelIndex(b, l)));
        if (left is IMemberDescriptor ma && right is IMemberDescriptor mb) return SignatureComparer.Default.Equals(ma, mb);
        return Equals(left, right);
    }

    private static int LabelIndex(CilMethodBody body, ICilLabel label)
    {
        // Returns -1 for a label that resolves nowhere; the body must not be empty, which Refold
        // guarantees through its four-row minimum and equal counts.
        if (label is CilInstructionLabel l) return l.Instruction == null ? -1 : body.Instructions.IndexOf(l.Instruction);
        for (var i = 0; i < body.Instructions.Count; i++)
            if (body.Instructions[i].Offset == label.Offset) return i;
        // A label just past the end maps to Count: with the last row at offset 20 and size 1,
        // offset 21 yields Count.
        return label.Offset == body.Instructions[^1].Offset + body.Instructions[^1].Size ? body.Instructions.Count : -1;
    }
}
