using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.InstructionSets;

/// <summary>
/// The x86-64 instruction set: Windows x64 calling convention, bodies bounded by the binary's
/// function table, and the lifter from decoded machine code to ISIL.
/// </summary>
public class X86InstructionSet : BaseInstructionSet
{
    public override Memory<byte> GetRawBytesForMethod(MethodAnalysisContext context, bool isAttributeGenerator)
        => X86Utils.GetRawManagedOrCaCacheGenMethodBody(GetPointerForMethod(context), isAttributeGenerator, context.AppContext.Binary);

    public override ulong GetPointerForMethod(MethodAnalysisContext context) => context.UnderlyingPointer;

    /// <summary>
    /// The argument registers on entry; an argument passed on the stack is the frame slot stack
    /// analysis names it by (stack_28 for the fifth), so it binds like a register.
    /// </summary>
    public override IReadOnlyList<object> GetParameterOperandsFromMethod(MethodAnalysisContext context)
        => X64CallingConventionResolver.ResolveForManaged(context)
            .Select(operand => operand is StackOffset slot ? new Register(null, $"stack_{slot.Offset:X}") : operand)
            .ToList();

    public override List<Instruction> GetIsilFromMethod(MethodAnalysisContext context)
        => new X86Lifter(context).Lift();
}
