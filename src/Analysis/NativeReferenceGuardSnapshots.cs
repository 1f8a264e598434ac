/*
 * Rewrites a CIL null check that reads the same reference field twice, so that the second read
 * loads the local that already holds the value, but only where the native x64 code shows one load,
 * a test and a conditional jump. The first Run checks the app settings and the CIL shape, then
 * disassembles the method once and hands it to the second Run. The second Run indexes native
 * instructions by address and collects branch targets. It then matches each six-instruction window
 * against the ISIL-to-CIL map and the native instructions, edits matching windows in place and
 * returns how many it changed.
 */
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Drop a repeated reference-field read in front of a null branch. When the
/// native code loads the field once (<c>mov r64,[reg+disp]; test r64,r64;
/// je/jne</c>), the second <c>ldarg/ldloc; ldfld</c> pair is replaced by a
/// load of the local that already holds the value.
/// </summary>
internal static class NativeReferenceGuardSnapshots
{
    internal static int Run(MethodAnalysisContext context, CilMethodBody body,
        Dictionary<Instruction, List<CilInstruction>> map)
    {
        // Returns 0 unless the value model is Metadata or Hybrid, the instruction set is x86, and
        // the binary is non-null and 64-bit.
        if (context.AppContext.ValueModel is not ValueModelMode.Metadata and not ValueModelMode.Hybrid
            || context.AppContext.InstructionSet is not
                Cpp2IL.Core.InstructionSets.X86InstructionSet
            || context.AppContext.Binary is not { is32Bit: false })
            return 0;
        // This is a cheap prefilter on opcodes at offsets 1, 2, 4 and 5. At the first window that
        // fits, it disassembles the method and returns the worker's count, and the worker rescans
        // the whole body from the start.
        for (var i = 0; i + 5 < body.Instructions.Count; i++)
        {
            if (body.Instructions[i + 1].OpCode.Code == CilCode.Ldfld
                && body.Instructions[i + 2].OpCode.Code is CilCode.Stloc_S
                    or CilCode.Stloc
                && body.Instructions[i + 4].OpCode.Code == CilCode.Ldfld
                && body.Instructions[i + 5].OpCode.Code
                    is CilCode.Brfalse or CilCode.Brfalse_S
                    or CilCode.Brtrue or CilCode.Brtrue_S)
                return Run(body, map,
                    [.. X86Utils.Iterate(context)]);
        }
        return 0;
    }

    /// <summary>
    /// native is the method's disassembly in order, and rows and j index into it. The result is the
    /// number of windows rewritten.
    /// </summary>
    internal static int Run(CilMethodBody body,
        Dictionary<Instruction, List<CilInstruction>> map,
        IReadOnlyList<Iced.Intel.Instruction> native)
    {
        // Maps each IP to its index only when that IP occurs once, so a duplicated address never
        // resolves to an ambiguous row.
        var rows = native.Select((n, i) => (n.IP, i)).GroupBy(p => p.IP)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().Item2);
        // Gathers, by reference, every instruction that a single label or a switch label list
        // points to.
        var targets = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);
        foreach (var cil in body.Instructions)
            if (cil.Operand is CilInstructionLabel label && label.Instruction is not null)
                targets.Add(label.Instruction);
            else if (cil.Operand is IList<ICilLabel> labels)
                foreach (var item in labels.OfType<CilInstructionLabel>())
                    if (item.Instruction is not null) targets.Add(item.Instruction);
        var count = 0;
        for (var i = 0; i + 5 < body.Instructions.Count; i++)
        {
            // The window shape is, for example, ldarg.0; ldfld F; stloc V; ldarg.0; ldfld F;
            // brtrue L.
            var receiver = body.Instructions[i];
            var read = body.Instructions[i + 1];
            var compare = body.Instructions[i + 2];
            var guard = body.Instructions[i + 3];
            var expected = body.Instructions[i + 4];
            var branch = body.Instructions[i + 5];
            // The two receiver loads must match in opcode and operand, and both reads must use the
            // same field object. The field and the stored local must be plain reference types. No
            // instruction after the receiver may be a branch target, because a jump into the
            // window would skip the stloc.
            if ((!receiver.IsLdarg() && !receiver.IsLdloc())
                || receiver.OpCode.Code != guard.OpCode.Code
                || !Equals(receiver.Operand, guard.Operand)
                || read.OpCode.Code != CilCode.Ldfld
                || expected.OpCode.Code != CilCode.Ldfld
                || read.Operand is not AsmResolver.DotNet.IFieldDescriptor field
                || !ReferenceEquals(field, expected.Operand)
                || field.Signature?.FieldType.IsValueType != false
                || field.Signature.FieldType
                    is ByReferenceTypeSignature or PointerTypeSignature
                        or CustomModifierTypeSignature
                        or GenericParameterSignature
                || compare.OpCode.Code is not (CilCode.Stloc_S or CilCode.Stloc)
                || compare.Operand is not CilLocalVariable local
                || local.VariableType.IsValueType
                || local.VariableType is ByReferenceTypeSignature
                    or PointerTypeSignature or GenericParameterSignature
                || branch.OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S
                    or CilCode.Brtrue or CilCode.Brtrue_S)
                || Enumerable.Range(i + 1, 5).Any(n => targets.Contains(body.Instructions[n])))
                continue;
            // Finds the ISIL rows that produced the first ldfld and the branch. Each must be
            // exactly one row.
            var loadRows = map.Where(p => p.Value.Any(c => ReferenceEquals(c, read)))
                .Select(p => p.Key).ToArray();
            var compareRows = map.Where(p => p.Value.Any(c => ReferenceEquals(c, branch)))
                .Select(p => p.Key).ToArray();
            // The ISIL load must be an unconverted move from an instance field of a receiver
            // local, at the field's own offset. The field's name and declaring type must match the
            // CIL field, and the conditional jump must be exactly two native instructions after
            // the load.
            if (loadRows is not [var loadInstruction] || compareRows is not [var compareInstruction]
                || loadInstruction.OpCode != OpCode.Move || loadInstruction.Operands.Count != 2
                || compareInstruction.OpCode != OpCode.ConditionalJump
                || loadInstruction.Operands[0] is not LocalVariable loadedLocal
                || loadInstruction.Operands[1] is not FieldReference scalarLoad
                || scalarLoad.Local is not { } receiverLocal
                || loadInstruction.NumericConversion is not null
                || loadInstruction.WidthExtension is not null
                || loadInstruction.CarriesASpellableConversion
                || scalarLoad.Parent is not null || scalarLoad.Field.IsStatic
                || scalarLoad.Offset != scalarLoad.Field.Offset
                || scalarLoad.Field.Name != field.Name?.ToString()
                || scalarLoad.Field.DeclaringType.FullName != field.DeclaringType?.FullName
                || !rows.TryGetValue(loadInstruction.Address, out var j)
                || j + 2 >= native.Count
                || compareInstruction.Address != native[j + 2].IP) continue;
            var ins = native[j];
            var bridge = native[j + 1];
            var jump = native[j + 2];
            // Requires, for example, mov rax,[rcx+18h]; test rax,rax; jne. The displacement must
            // equal the field offset, there must be no index register, the base and destination
            // registers must match the ISIL locals, and the test must compare the loaded register
            // with itself.
            var pair = ins is
            {
                IsInvalid: false,
                HasLockPrefix: false,
                HasRepPrefix: false,
                HasRepnePrefix: false,
                SegmentPrefix: Iced.Intel.Register.None,
                Code: Code.Mov_r64_rm64,
                Op0Kind: OpKind.Register,
                Op1Kind: OpKind.Memory,
                MemoryIndex: Iced.Intel.Register.None,
            } && Plain(bridge) && Plain(jump) &&
                ins.MemoryDisplacement64 == (ulong)scalarLoad.Offset &&
                receiverLocal.Register.Name == X86Utils.GetRegisterName(ins.MemoryBase) &&
                loadedLocal.Register.Name == X86Utils.GetRegisterName(ins.Op0Register) &&
                bridge is
                {
                    Code: Code.Test_rm64_r64,
                    Op0Kind: OpKind.Register,
                    Op1Kind: OpKind.Register,
                } &&
                bridge.Op0Register == ins.Op0Register &&
                bridge.Op1Register == ins.Op0Register &&
                jump.Mnemonic is Mnemonic.Je or Mnemonic.Jne;
            if (!pair) continue;
            // The second receiver load becomes a nop instead of being removed, which keeps the
            // instruction count and the window indexes unchanged. The second ldfld becomes ldloc
            // of the local stored at i+2.
            body.Instructions[i + 3].OpCode = CilOpCodes.Nop;
            body.Instructions[i + 3].Operand = null;
            body.Instructions[i + 4].OpCode = CilOpCodes.Ldloc;
            body.Instructions[i + 4].Operand = local;
            count++;
        }
        return count;

        // Rejects invalid decodes and any lock, rep, repne or segment prefix.
        static bool Plain(Iced.Intel.Instruction row) => row is
        {
            IsInvalid: false,
            HasLockPrefix: false,
            HasRepPrefix: false,
            HasRepnePrefix: false,
            SegmentPrefix: Iced.Intel.Register.None,
        };
    }

    /// <summary>
    /// Performs the same check as the local Plain, at class level.
    /// </summary>
    internal static bool IsPlain(Iced.Intel.Instruction row) => row is
    {
        IsInvalid: false,
        HasLockPrefix: false,
        HasRepPrefix: false,
        HasRepnePrefix: false,
        SegmentPrefix: Iced.Intel.Register.None,
    };
}
