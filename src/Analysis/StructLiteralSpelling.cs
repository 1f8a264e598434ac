/*
 * Detects a method whose body, ignoring nops, only stores integer or floating constants into
 * instance fields of its single value-type local and then returns that local, and prefixes such a
 * body with ldloca and initobj. Run checks the method's shape, then walks the stores in
 * three-instruction groups, returning false at the first mismatch and changing the body only when
 * every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognizes a branch-free method that fills its single value-type local with constant field
/// stores and returns it, and prefixes the body with an explicit <c>ldloca</c>/<c>initobj</c>.
/// </summary>
internal static class StructLiteralSpelling
{
    internal static bool Run(
        CilMethodBody body,
        RuntimeContext? runtimeContext = null)
    {
        // If any of these checks fails, the body is left unchanged.
        if (!body.InitializeLocals
            || body.Owner is null
            || body.ExceptionHandlers.Count != 0
            || body.LocalVariables.Count != 1)
            return false;

        var local = body.LocalVariables[0];
        var typeRef = local.VariableType.ToTypeDefOrRef();
        var type = typeRef as TypeDefinition;
        if (type is null)
            typeRef.Resolve(runtimeContext ?? body.Owner.DeclaringModule!.RuntimeContext, out type);
        if (type is not { IsValueType: true }
            || !SignatureComparer.Default.Equals(body.Owner.Signature?.ReturnType, local.VariableType))
            return false;

        var instructions = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // Ldloc_0 has no operand, so it is matched to the sole local by its opcode. Label operands
        // mean branches or switches, which rule the method out.
        if (instructions is [.., { } read, { OpCode.Code: CilCode.Ret }]
            && read.IsLdloc()
            && ReferenceEquals(read.Operand is CilLocalVariable variable
                ? variable
                : read.OpCode.Code == CilCode.Ldloc_0 ? local : null, local)
            && !body.Instructions.Any(r => r.Operand is ICilLabel or IEnumerable<ICilLabel>)
            && instructions.Length is >= 5)
        {
            // The loop stops before the final ldloc and ret, so only lengths of 3k+2 pass: with 8
            // instructions, groups start at 0 and 3; with 7, the group at 3 ends on the ldloc and
            // fails.
            for (var index = 0; index < instructions.Length - 2; index += 3)
            {
                if (instructions[index].OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca)
                    || !ReferenceEquals(instructions[index].Operand, local)
                    || instructions[index + 2].OpCode.Code != CilCode.Stfld
                    || instructions[index + 2].Operand is not IFieldDescriptor field)
                    return false;

                var resolved = field as FieldDefinition;
                if (resolved is null)
                    field.Resolve(runtimeContext ?? body.Owner.DeclaringModule!.RuntimeContext, out resolved);
                if (resolved is not { IsStatic: false }
                    || !SignatureComparer.Default.Equals(resolved.DeclaringType, type))
                    return false;

                var value = instructions[index + 1];
                if (!(value.IsLdcI4() && field.Signature?.FieldType.ElementType is ElementType.I4 or ElementType.U4)
                    && !(value.OpCode.Code == CilCode.Ldc_R4 && field.Signature?.FieldType.ElementType == ElementType.R4)
                    && !(value.OpCode.Code == CilCode.Ldc_R8 && field.Signature?.FieldType.ElementType == ElementType.R8))
                    return false;
            }
            // Inserting at index 0 twice in this order leaves ldloca first and initobj second.
            body.Instructions.Insert(0, new CilInstruction(CilOpCodes.Initobj, local.VariableType.ToTypeDefOrRef()));
            body.Instructions.Insert(0, new CilInstruction(CilOpCodes.Ldloca, local));
            return true;
        }
        return false;
    }
}
