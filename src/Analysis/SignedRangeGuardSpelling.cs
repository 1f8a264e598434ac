/*
 * Matches a nop-free, ten-instruction, boolean instance method with no locals or handlers. Its
 * Int32 or Int32-backed enum argument is tested against a non-negative constant and an instance
 * field's ldlen, and the method is rebuilt in place. Run checks the shape, the argument type, the
 * field and the clt/and/ret tail in turn, and edits nothing until every check passes; any failure
 * returns false.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Rewrite a frontend transcription of Il2CppEnum.IsDefined&lt;T&gt;'s
/// ((uint)value &lt; count) bound as ((value &gt;= 0) &amp; (value &lt; count)).
/// The original remains consumable when the enum is represented as Int32.
/// </summary>
internal static class SignedRangeGuardSpelling
{
    internal static bool Run(CilMethodBody body,
        RuntimeContext? runtimeContext = null)
    {
        var owner = body.Owner;
        if (owner == null || owner.IsStatic ||
            owner.Signature?.ReturnType.ElementType != ElementType.Boolean ||
            body.ExceptionHandlers.Count != 0 ||
            body.LocalVariables.Count != 0)
            return false;

        var rows = body.Instructions
            .Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        // Expected rows: ldarg value, ldc.i4 k (k ≥ 0), bge(.s) to rows[7], ldarg this, ldarg
        // value, ldfld, ldlen, clt, and, ret; Nops are ignored here but Clear below drops them.
        if (rows.Length != 10 ||
            !rows[0].IsLdarg() || !rows[1].IsLdcI4() ||
            rows[1].GetLdcI4Constant() < 0 ||
            rows[2].OpCode.Code is not (CilCode.Bge or CilCode.Bge_S) ||
            rows[2].Operand is not CilInstructionLabel migrationTarget ||
            migrationTarget.Instruction != rows[7])
            return false;

        var value = rows[0].GetParameter(owner.Parameters);
        var valueType = value.ParameterType;
        // Plain Int32 passes directly; otherwise the type must resolve to an enum with an Int32
        // underlying type, and an unresolved type leaves typedef null and is rejected.
        if (valueType.ElementType != ElementType.I4)
        {
            var typeRef = valueType.ToTypeDefOrRef();
            TypeDefinition? typedef = typeRef as TypeDefinition;
            if (typedef == null)
                typeRef.Resolve(
                    runtimeContext ?? owner.DeclaringModule!.RuntimeContext,
                    out typedef);
            if (typedef is not { IsEnum: true } ||
                typedef.GetEnumUnderlyingType().ElementType !=
                ElementType.I4)
                return false;
        }

        if (!rows[3].IsLdarg() ||
            rows[3].GetParameter(owner.Parameters) !=
                owner.Parameters.ThisParameter ||
            !rows[4].IsLdarg() ||
            rows[4].GetParameter(owner.Parameters) != value ||
            rows[5].OpCode.Code != CilCode.Ldfld ||
            rows[6].OpCode.Code != CilCode.Ldlen)
            return false;
        // The field's type must equal the argument type under SignatureComparer, and it must
        // resolve to an instance field of the owner's declaring type.
        if (rows[5].Operand is not IFieldDescriptor field ||
            !SignatureComparer.Default.Equals(field.Signature?.FieldType,
                valueType))
            return false;
        FieldDefinition? resolved = field as FieldDefinition;
        if (resolved == null)
            field.Resolve(runtimeContext ?? owner.DeclaringModule!.RuntimeContext,
                out resolved);
        if (resolved == null || resolved.IsStatic ||
            !SignatureComparer.Default.Equals(resolved.DeclaringType,
                owner.DeclaringType))
            return false;

        if (rows[7].OpCode.Code != CilCode.Clt ||
            rows[8].OpCode.Code != CilCode.And ||
            rows[9].OpCode.Code != CilCode.Ret)
            return false;

        // Only the matched bge may carry labels, since any other branch or switch would target
        // instructions that are about to be rebuilt.
        if (body.Instructions.Any(r => !ReferenceEquals(r, rows[2]) &&
            (r.Operand is ICilLabel ||
             r.Operand is IEnumerable<ICilLabel>)))
            return false;

        // With k = 5, value -1 takes the first blt to clt, value 3 takes the second blt into the
        // moved field-load block, whose br returns to clt, and value 7 falls through to clt.
        var rewritten = new[]
        {
            new CilInstruction(rows[0].OpCode, rows[0].Operand),
            new CilInstruction(CilOpCodes.Ldc_I4_0),
            new CilInstruction(CilOpCodes.Blt, rows[7].CreateLabel()),
            new CilInstruction(rows[0].OpCode, rows[0].Operand),
            new CilInstruction(rows[1].OpCode, rows[1].Operand),
            new CilInstruction(CilOpCodes.Blt, rows[3].CreateLabel())
        }.Concat(rows.Skip(7)).Concat(rows.Skip(3).Take(4))
            .Append(new CilInstruction(CilOpCodes.Br, rows[7].CreateLabel()))
            .ToArray();
        // Rows 3 to 9 are the original instruction objects, so the labels created above still
        // point into the new list.
        body.Instructions.Clear();
        foreach (var row in rewritten) body.Instructions.Add(row);
        return true;
    }
}
