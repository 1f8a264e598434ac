using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>Removes leading pairs of a default-value push and the <c>stloc</c> that stores it, which are redundant when the
/// body zero-initialises its locals. The <c>.locals init</c> flag itself is kept.</summary>
public static class RedundantLocalPreInitElimination
{
    /// <param name="body">The method body to process.</param>
    public static void Run(CilMethodBody body)
    {
        if(!body.InitializeLocals) return;

        var instructions = body.Instructions;
        var branchTargets = EmptyDiscardElimination.CollectBranchTargets(body);
        var pinnedInstructions = EmptyDiscardElimination.CollectPinnedInstructions(body);

        while(instructions.Count > 2
              && instructions[1].IsStloc()
              && instructions[1].GetLocalVariable(body.LocalVariables) is { } pairLocal
              && WritesDefault(instructions[0], pairLocal.VariableType)
              && !branchTargets.Contains(instructions[0])
              && !branchTargets.Contains(instructions[1])
              && !pinnedInstructions.Contains(instructions[0])
              && !pinnedInstructions.Contains(instructions[1]))
        {
            instructions.RemoveAt(0);
            instructions.RemoveAt(0);
        }
    }

    /// <summary>True only for a push whose <i>bit pattern</i> is the CLR default of the slot's declared type.
    /// For a reference slot — including a generic <c>!!T</c> — only the null literal qualifies.</summary>
    internal static bool WritesDefault(CilInstruction push, TypeSignature slot)
    {
        return push.OpCode.Code switch
        {
            CilCode.Ldnull => !slot.IsValueType,
            CilCode.Ldc_I4_0 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 => push.GetLdcI4Constant() == 0 && IsIntegral(slot),
            CilCode.Ldc_I8 => push.Operand is long l && l == 0 && slot.FullName is "System.Int64" or "System.UInt64",
            CilCode.Ldc_R4 => push.Operand is float f && BitConverter.SingleToInt32Bits(f) == 0 && slot.FullName == "System.Single",
            CilCode.Ldc_R8 => push.Operand is double d && BitConverter.DoubleToInt64Bits(d) == 0 && slot.FullName == "System.Double",
            _ => false
        };
    }

    static bool IsIntegral(TypeSignature slot) => slot.FullName is
        "System.Int32" or "System.Int16" or "System.SByte" or "System.UInt32" or "System.UInt16" or "System.Byte" or "System.Char" or "System.Boolean";
}
