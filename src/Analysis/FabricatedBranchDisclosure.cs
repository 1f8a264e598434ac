/*
 * Replaces fabricated constant loads that form a whole branch condition with a load of a marker
 * static field for the constant's slot kind. The fabricated instructions go into a set, then the
 * body is scanned in order. An instruction is rewritten only when its slot resolves and its
 * neighbours show it is an entire condition. Offsets are recalculated once, and only if something
 * changed.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

public static class FabricatedBranchDisclosure
{
    public static void Run(MethodDefinition method, CilMethodBody body,
        List<(CilInstruction At, TypeAnalysisContext Type)> fabricated)
    {
        if (fabricated is not { Count: > 0 })
            return;

        if (method.DeclaringModule is not { } module)
            return;

        var remaining = new HashSet<CilInstruction>(ExceptionHandlerEmission.ByReference.Instance);
        foreach (var (at, _) in fabricated)
            remaining.Add(at);

        var instructions = body.Instructions;
        var patched = false;

        for (var index = 0; index < instructions.Count; index++)
        {
            var at = instructions[index];
            if (!remaining.Contains(at))
                continue;

            var slot = SlotFor(at);
            if (slot is not { } resolved)
                continue;

            // Only a load whose value directly decides a branch is rewritten; a constant used
            // anywhere else stays as it is.
            if (!IsWholeCondition(instructions, index))
                continue;

            at.OpCode = CilOpCodes.Ldsfld;
            // The marker field for this slot is imported into the method's module before it
            // becomes the operand.
            at.Operand = module.DefaultImporter.ImportField(UnnamedSlotMarker.Get(module, resolved));
            patched = true;
        }

        if (!patched)
            return;

        // The new instruction differs in size from the old one, for example a one-byte ldnull
        // becoming a five-byte ldsfld, so every later offset moves.
        instructions.CalculateOffsets();
    }

    private static bool IsWholeCondition(CilInstructionCollection instructions, int index)
    {
        if (index + 1 >= instructions.Count)
            return false;

        var next = instructions[index + 1].OpCode.Code;
        if (next is CilCode.Brfalse or CilCode.Brtrue or CilCode.Brfalse_S or CilCode.Brtrue_S)
            return true;

        // Here the load is the second operand, so the earlier instruction must be a constant: for
        // example, ldc.i4.5, then the load, then beq.
        if (IsComparingBranch(next))
            return index > 0 && IsConstant(instructions[index - 1]);

        // Here the load is the first operand, followed by a constant and then a comparing branch.
        if (index + 2 < instructions.Count && IsConstant(instructions[index + 1]))
            return IsComparingBranch(instructions[index + 2].OpCode.Code);

        return false;
    }

    private static bool IsConstant(CilInstruction instruction)
        => instruction.IsLdcI4() || instruction.OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8;

    private static bool IsComparingBranch(CilCode code)
        => code is >= CilCode.Beq_S and <= CilCode.Blt_Un_S or >= CilCode.Beq and <= CilCode.Blt_Un;

    private static UnnamedSlotMarker.Slot? SlotFor(CilInstruction instruction)
    {
        if (instruction.IsLdcI4())
            return instruction.GetLdcI4Constant() is 0 ? UnnamedSlotMarker.Slot.Int32 : null;

        return instruction.OpCode.Code switch
        {
            CilCode.Ldc_I8 => UnnamedSlotMarker.Slot.Int64,
            CilCode.Ldc_R4 => UnnamedSlotMarker.Slot.Single,
            CilCode.Ldc_R8 => UnnamedSlotMarker.Slot.Double,
            CilCode.Ldnull => UnnamedSlotMarker.Slot.Reference,
            _ => null,
        };
    }
}
