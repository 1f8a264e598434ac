/*
 * Recognizes a native x86-64 method that takes one struct parameter, reads its two 32-bit halves,
 * and returns high + low + high*scale, where scale is 2, 4 or 8. It then rewrites the ISIL of that
 * method as explicit field reads and arithmetic. Run checks that the method qualifies and finds
 * the low and high fields, Prove matches the exact machine code, and Rewrite replaces the graph's
 * instructions in place. Rewrite calls Prove again itself.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class NativePairConsumerArithmeticRecovery
{
    /// <summary>
    /// Matches mov rax,rcx; shr rax,32; lea edx,[rcx+rax*scale]; add eax,edx; ret, with no prefixes
    /// or masks and no gaps between instructions. In the last check, the index i from Skip(1)
    /// points at the previous instruction, so n[i].NextIP must equal n[i+1].IP. For example, with
    /// low 3, high 2 and scale 4: rax becomes 2, edx becomes 3+8=11, and eax becomes 13.
    /// </summary>
    internal static bool Prove(IReadOnlyList<NativeInstruction> n) => n.Count == 5
        && n[0].Code == Code.Mov_r64_rm64 && n[0].Op0Register == Register.RAX && n[0].Op1Kind == OpKind.Register && n[0].Op1Register == Register.RCX
        && n[1].Code == Code.Shr_rm64_imm8 && n[1].Op0Kind == OpKind.Register && n[1].Op0Register == Register.RAX && n[1].Immediate8 == 32
        && n[2].Code == Code.Lea_r32_m && n[2].Op0Register == Register.EDX && n[2].MemoryBase == Register.RCX && n[2].MemoryIndex == Register.RAX
        && n[2].MemoryDisplacement64 == 0 && n[2].MemoryIndexScale is 2 or 4 or 8
        && n[3].Code == Code.Add_r32_rm32 && n[3].Op0Register == Register.EAX && n[3].Op1Kind == OpKind.Register && n[3].Op1Register == Register.EDX
        && n[4].Code == Code.Retnq && n[4].OpCount is 0
        && !n.Any(r => r.HasLockPrefix || r.HasRepPrefix || r.HasRepnePrefix || r.SegmentPrefix != Register.None || r.OpMask != Register.None)
        && !n.Skip(1).Where((r, i) => n[i].NextIP != r.IP).Any();

    internal static bool Rewrite(
        ISILControlFlowGraph graph,
        List<LocalVariable> locals,
        LocalVariable input,
        FieldAnalysisContext low,
        FieldAnalysisContext high,
        TypeAnalysisContext int32,
        IReadOnlyList<NativeInstruction> native)
    {
        var instructions = graph.Instructions.Where(r => r.OpCode != OpCode.Nop).ToArray();
        var blocks = instructions.Select(graph.FindBlockByInstruction).Distinct().ToArray();
        // The rewrite is refused unless the graph has exactly one non-null block holding the
        // non-Nop instructions. There must be no calls or phis, a local destination on every
        // non-return instruction, exactly one return, and no exceptional entries.
        if (!Prove(native) || input.ParameterIndex != 0 || input.IsThis
            || input.Type != low.DeclaringType
            || blocks is not [var block] || block is null || instructions.Length == 0
            || instructions.Any(r => r.IsCall || r.OpCode == OpCode.Phi
                || (r.OpCode != OpCode.Return && r.Destination is not LocalVariable))
            || instructions.Count(r => r.OpCode == OpCode.Return) != 1
            || graph.ExceptionalEntries.Count != 0)
            return false;
        var next = 0;
        LocalVariable Temp(string name)
        {
            var local = new LocalVariable(name, new Cpp2IL.Core.ISIL.Register(null, $"{name}_{locals.Count}", -1), int32);
            locals.Add(local);
            return local;
        }
        Instruction I(OpCode code, ulong address, params object[] operands) => new(next++, code, operands) { Address = address };
        var seed = Temp("pairLow"); var upper = Temp("pairHigh"); var product = Temp("pairProduct"); var sum = Temp("pairSum"); var result = Temp("pairResult");
        // New instructions are numbered from the index of the first replaced instruction, and each
        // takes the native address it comes from.
        next = instructions[0].Index;
        var seedInstruction = I(OpCode.Move, native[0].IP, seed, new FieldReference(low, input, 0) { NativeWidth = 4 });
        var highInstruction = I(OpCode.Move, native[1].IP, upper, new FieldReference(high, input, 4) { NativeWidth = 4 });
        // The lea is split into a multiply and an add, so both share native[2]'s address, and the
        // scale comes from the lea's index scale.
        var productInstruction = I(OpCode.Multiply, native[2].IP, product, upper, native[2].MemoryIndexScale);
        var sumInstruction = I(OpCode.Add, native[2].IP, sum, seed, product);
        var resultInstruction = I(OpCode.Add, native[3].IP, result, upper, sum);
        var returnInstruction = I(OpCode.Return, native[4].IP, result);
        seedInstruction.PreservesReadTiming = highInstruction.PreservesReadTiming = true;
        // The old instructions become empty Nops rather than being removed, so this position stays
        // valid, and the new sequence goes before them.
        int index = block.Instructions.IndexOf(instructions[0]);
        foreach (var old in instructions) { old.OpCode = OpCode.Nop; old.Operands = new(); }
        block.Instructions.InsertRange(index, [seedInstruction, highInstruction, productInstruction, sumInstruction, resultInstruction, returnInstruction]);
        return true;
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        // Returns false unless the method is static, non-generic, declared on a non-generic type,
        // and has a single parameter whose type yields a low field.
        if (!NativeLowWordLeaRecovery.Eligible(method) || !method.IsStatic
            || method.Definition?.parameterCount != 1
            || method.Parameters is not [var parameter]
            || method.GenericParameters.Count != 0
            || method.DeclaringType?.GenericParameters.Count != 0
            || method.DeclaringType is GenericInstanceTypeAnalysisContext
            || NativeLowWordLeaRecovery.LowField(parameter.DefaultParameterType) is not { } low)
            return false;
        var native = Utils.X86Utils.Iterate(method).ToArray();
        if (!Prove(native)) return false;
        // The high field must be the one instance field at offset 4; Single throws if there is
        // none or more than one.
        return method.Locals.Where(l => l.ParameterIndex == 0 && !l.IsThis).ToArray() is [var input]
            && Rewrite(method.ControlFlowGraph, method.Locals, input, low,
                low.DeclaringType!.Fields.Single(f => !f.IsStatic && f.Offset == 4),
                method.AppContext.SystemTypes.SystemInt32Type, native);
    }
}
