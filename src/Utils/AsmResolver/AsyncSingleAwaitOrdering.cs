/*
 * Finds async methods whose state machine is a value type with an Int32 <>1__state field and a
 * <>t__builder field, and rewrites each matching parameterless void MoveNext in place. The public
 * Run walks every type of the given modules and passes each body and its two fields to the
 * internal Run. The internal Run first checks the body against a fixed shape: one builder catch
 * handler, a known 14-row head, a single AwaitOnCompleted or AwaitUnsafeOnCompleted call, and
 * limited state writes. Only when every check passes does it move the resume block and route the
 * state check through a new local.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Reorders the single await of a value-type async state machine's <c>MoveNext</c>: the block
/// between the resume branch target and the end of the try region is moved directly behind the
/// leading state check, and every non-initial state write is also cached in a new local that the
/// state check then reads.
/// </summary>
public static class AsyncSingleAwaitOrdering
{
    /// <summary>
    /// Counts the MoveNext bodies rewritten during the last call to the public Run, which resets it
    /// to zero first.
    /// </summary>
    public static int MachinesOrdered { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules)
    {
        MachinesOrdered = 0;

        foreach (var module in modules)
            foreach (var type in module.GetAllTypes())
                foreach (var method in type.Methods)
                {
                    // The attribute is matched by the full name of its constructor's declaring
                    // type. A constructor with no declaring type yields null and the method is
                    // skipped.
                    if (!method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName ==
                            "System.Runtime.CompilerServices.AsyncStateMachineAttribute"))
                        continue;

                    var machine = StateMachineDeclaration.FindStateMachine(type, method);
                    if (machine == null || !machine.IsValueType)
                        continue;

                    var state = machine.Fields.FirstOrDefault(f =>
                        !f.IsStatic && f.Name == "<>1__state" && f.Signature?.FieldType.FullName == "System.Int32");
                    var builder = machine.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>t__builder");
                    if (state == null || builder == null)
                        continue;

                    // More than one method could pass this filter, so each one with a body is
                    // attempted and counted separately.
                    foreach (var moveNext in machine.Methods.Where(m => !m.IsStatic && m.Name == "MoveNext" &&
                                 m.Parameters.Count == 0 && m.Signature?.ReturnType.FullName == "System.Void"))
                    {
                        var body = moveNext.CilMethodBody;
                        if (body != null && Run(body, state, builder))
                            MachinesOrdered++;
                    }
                }
    }

    /// <summary>
    /// Returns true only when the body was rewritten. These guards repeat the caller's field
    /// checks, so both fields must be instance fields of the owning value type, and the body must
    /// have exactly one exception handler.
    /// </summary>
    internal static bool Run(CilMethodBody body, FieldDefinition state, FieldDefinition builder)
    {
        var declaringType = body.Owner?.DeclaringType;
        if (declaringType == null || !declaringType.IsValueType || body.ExceptionHandlers.Count != 1)
            return false;
        if (state.IsStatic || !ReferenceEquals(state.DeclaringType, declaringType) || state.Signature?.FieldType.FullName != "System.Int32")
            return false;
        if (builder.IsStatic || !ReferenceEquals(builder.DeclaringType, declaringType))
            return false;

        var instructions = body.Instructions;
        // Short forms are expanded so the checks below compare only long opcodes, and offsets are
        // recomputed. Both edits stay even when a later check returns false.
        instructions.ExpandMacros();
        instructions.CalculateOffsets();

        var handler = body.ExceptionHandlers[0];
        // The try region must begin at the first row, all four handler bounds must be labels into
        // this body, and bodies shorter than 30 rows are rejected.
        if (instructions.Count < 30 ||
            (handler.TryStart as CilInstructionLabel)?.Instruction is not { } tryStart || !ReferenceEquals(tryStart, instructions[0]) ||
            (handler.TryEnd as CilInstructionLabel)?.Instruction is not { } tryEnd || !instructions.Contains(tryEnd) ||
            (handler.HandlerStart as CilInstructionLabel)?.Instruction is not { } handlerStart ||
            (handler.HandlerEnd as CilInstructionLabel)?.Instruction is not { } handlerEnd ||
            !instructions.Contains(handlerStart) || !instructions.Contains(handlerEnd) ||
            !AsyncNullGuardRefolding.IsBuilderCatch(body, handler, state, builder))
        {
            return false;
        }

        // Every branch must resolve to an instruction of this body, and none may target the
        // leading state check.
        var targeted = new HashSet<CilInstruction>();
        foreach (var instruction in instructions)
        {
            if ((instruction.OpCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.ShortInlineBrTarget &&
                 instruction.Operand is not CilInstructionLabel { Instruction: not null }) ||
                (instruction.OpCode.OperandType == CilOperandType.InlineSwitch &&
                 (instruction.Operand is not IList<ICilLabel> targets || targets.Any(l => (l as CilInstructionLabel)?.Instruction == null))))
                return false;

            if (instruction.Operand is CilInstructionLabel { Instruction: { } target })
                targeted.Add(target);
            if (instruction.Operand is IList<ICilLabel> switchTargets)
                foreach (var label in switchTargets.OfType<CilInstructionLabel>())
                    targeted.Add(label.Instruction!);
        }

        // The first three rows are rewritten at the end: row 0 becomes a Nop and new rows are
        // inserted ahead of it. A branch into them would skip the new state load.
        if (targeted.Any(e => !instructions.Contains(e)) || instructions.Take(3).Any(targeted.Contains))
            return false;

        // Matches an ldarg of signature index 0, the implicit this of the instance MoveNext.
        static bool IsThis(CilInstruction row) => row.IsLdarg() && row.Operand is Parameter { MethodSignatureIndex: 0 };

        // Expected head (post-ExpandMacros): this; Ldfld state; Brtrue resume;
        // this; Ldfld awaiter; Stloc awaiter; this; Ldflda awaiter; Initobj;
        // this; Ldc.I4 -1; Stfld state; Ldloca awaiter; Call GetResult
        if (!(IsThis(instructions[0]) && instructions[1].OpCode.Code == CilCode.Ldfld && ReferenceEquals(instructions[1].Operand, state) &&
              instructions[2].OpCode.Code == CilCode.Brtrue && instructions[2].Operand is CilInstructionLabel { Instruction: { } awaiterExpression }))
            return false;

        // The Brtrue target starts the block to move and the try end bounds it. Both must follow a
        // Leave, so the code left behind and the moved block each still end in a Leave. The start
        // must also lie past the 14-row head.
        var start = instructions.IndexOf(awaiterExpression);
        var setState = instructions.IndexOf(tryEnd);
        if (start <= 14 || setState <= start || instructions[start - 1].OpCode.Code != CilCode.Leave || instructions[setState - 1].OpCode.Code != CilCode.Leave)
            return false;

        // Checks rows 3 to 13: copy the awaiter field into a local of the same type, reset the
        // field with Initobj of that type, store -1 to state, then call GetResult, owned by the
        // local's type, on the local.
        if (!(IsThis(instructions[3]) && instructions[4].OpCode.Code == CilCode.Ldfld && instructions[4].Operand is FieldDefinition { IsStatic: false } awaiterField &&
              ReferenceEquals(awaiterField.DeclaringType, declaringType) &&
              instructions[5].OpCode.Code == CilCode.Stloc && instructions[5].Operand is CilLocalVariable { } awaiterLocal &&
              body.LocalVariables.Contains(awaiterLocal) &&
              SignatureComparer.Default.Equals(awaiterLocal.VariableType, awaiterField.Signature?.FieldType) &&
              IsThis(instructions[6]) && instructions[7].OpCode.Code == CilCode.Ldflda && ReferenceEquals(instructions[7].Operand, awaiterField) &&
              instructions[8].OpCode.Code == CilCode.Initobj && instructions[8].Operand is ITypeDefOrRef initType &&
              SignatureComparer.Default.Equals(initType, awaiterLocal.VariableType.ToTypeDefOrRef()) &&
              IsThis(instructions[9]) && instructions[10].IsLdcI4() && instructions[10].GetLdcI4Constant() == -1 &&
              instructions[11].OpCode.Code == CilCode.Stfld && ReferenceEquals(instructions[11].Operand, state) &&
              instructions[12].OpCode.Code == CilCode.Ldloca && ReferenceEquals(instructions[12].Operand, awaiterLocal) &&
              instructions[13].OpCode.Code == CilCode.Call && instructions[13].Operand is IMethodDescriptor getResult && getResult.Name == "GetResult" &&
              getResult.DeclaringType?.FullName == awaiterLocal.VariableType.FullName))
            return false;

        // Exactly one such call may exist, inside the block being moved, on the builder field's
        // type.
        var adjacent = instructions.Where(r => r.OpCode.Code == CilCode.Call && r.Operand is IMethodDescriptor method &&
                                               method.Name?.ToString() is "AwaitUnsafeOnCompleted" or "AwaitOnCompleted").ToArray();
        if (adjacent.Length != 1 || instructions.IndexOf(adjacent[0]) < start || instructions.IndexOf(adjacent[0]) >= setState ||
            (adjacent[0].Operand as IMethodDescriptor)?.DeclaringType?.FullName != builder.Signature?.FieldType.FullName)
            return false;

        // Every store must be this, ldc.i4 k, stfld state with k being -2, -1 or 0, with exactly
        // one -1 and one 0. Stores of -1, 0, -2, -2 pass; two stores of 0 fail.
        var stateWrites = instructions.Where(r => r.OpCode.Code == CilCode.Stfld && ReferenceEquals(r.Operand, state)).ToArray();
        if (stateWrites.Any(s => instructions.IndexOf(s) < 2 || !IsThis(instructions[instructions.IndexOf(s) - 2]) ||
                                 !instructions[instructions.IndexOf(s) - 1].IsLdcI4() ||
                                 instructions[instructions.IndexOf(s) - 1].GetLdcI4Constant() is not (-2 or -1 or 0)) ||
            stateWrites.Count(s => instructions[instructions.IndexOf(s) - 1].GetLdcI4Constant() == -1) != 1 ||
            stateWrites.Count(s => instructions[instructions.IndexOf(s) - 1].GetLdcI4Constant() == 0) != 1)
        {
            return false;
        }

        // Because the block starts past index 14, removing it leaves ret at index 3, and
        // reinserting the block at 3 moves ret to 3 plus the block length, for example 43 for a
        // 40-row block.
        var ret = instructions[3];
        var blocks = instructions.Skip(start).Take(setState - start).ToArray();
        foreach (var row in blocks)
            instructions.Remove(row);
        for (var i = 0; i < blocks.Length; i++)
            instructions.Insert(3 + i, blocks[i]);
        // A non-zero state still reaches the moved block, now by falling through, and zero jumps
        // over it to ret, the old fall-through path.
        instructions[2].OpCode = CilOpCodes.Brfalse;
        instructions[2].Operand = new CilInstructionLabel(ret);

        // The new local has the state field's type.
        var cachedAwaiter = new CilLocalVariable(state.Signature!.FieldType);
        body.LocalVariables.Add(cachedAwaiter);
        foreach (var write in stateWrites)
        {
            // The index is looked up again on each pass because earlier insertions shift later
            // rows. Dup then Stloc turn the stack this, k into this, k, k and back to this, k. The
            // local records each -1 or 0 written while the field store is unchanged. Writes of -2
            // are left alone.
            var index = instructions.IndexOf(write);
            if (instructions[index - 1].GetLdcI4Constant() == -2) continue;
            instructions.Insert(index, new CilInstruction(CilOpCodes.Dup));
            instructions.Insert(index + 1, new CilInstruction(CilOpCodes.Stloc, cachedAwaiter));
        }

        // The head becomes this, ldfld state, stloc local, then a Nop and ldloc local before the
        // Brfalse, which now tests the local. The new rows precede the row the try start label
        // refers to, so they lie outside the try region.
        var receiver = new CilInstruction(instructions[0].OpCode, instructions[0].Operand);
        var stateLoad = new CilInstruction(instructions[1].OpCode, instructions[1].Operand);
        instructions[0].OpCode = CilOpCodes.Nop;
        instructions[0].Operand = null;
        instructions[1].OpCode = CilOpCodes.Ldloc;
        instructions[1].Operand = cachedAwaiter;
        instructions.Insert(0, receiver);
        instructions.Insert(1, stateLoad);
        instructions.Insert(2, new CilInstruction(CilOpCodes.Stloc, cachedAwaiter));
        // The Dup in each cached state write holds this and two copies of the value at once, so
        // three slots are needed.
        body.MaxStack = Math.Max(body.MaxStack, 3);
        return true;
    }
}
