using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Narrow proof for an actual caller-provided struct-return buffer.  Physical
/// rules such as the original x64 eight-byte ABI class are useful priors, but
/// they cannot justify dead-ending a recursive CFG by themselves.  This locator
/// intentionally handles only the common compiler idiom for manipulating a
/// small buffer in registers before publishing it through the ordinary
/// implicit hidden return GPR.  A full conservative block is preserved whenever
/// the machine-code shape is not of that precisely bounded form.
/// </summary>
internal static class NativeBoundedStructReturnEffects
{
    internal static bool Contract(MethodAnalysisContext target, out int extent)
    {
        extent = 0;
        if (!CallFrameOutputRecovery.HasOriginalSignature(target) ||
            !target.IsStatic ||
            target.Definition?.parameterCount != 1 ||
            target.GenericParameters.Count != 0 ||
            target.DeclaringType is GenericInstanceTypeAnalysisContext ||
            target.DeclaringType?.GenericParameters.Count != 0)
            return false;

        if (target.Parameters is not [{ DefaultParameterType.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 } parameter] ||
            !X64CallingConventionResolver.IsReturningAnOversizedStructure(target))
            return false;

        extent = X64CallingConventionResolver.GetValueTypeSize(target.DefaultReturnType);
        return extent is > 8 and <= 32;
    }

    internal static bool Prove(IReadOnlyList<Instruction> code, int extent)
    {
        if (extent <= 8 ||
            extent > 32 ||
            code.Count > 128) return false;

        var factory = new InstructionInfoFactory();
        var hiddenReturnClobbered = false;
        var bufferStored = false;
        for (var i = 0; i < code.Count; i++)
        {
            var instruction = code[i];
            if (instruction.HasLockPrefix || instruction.HasRepPrefix || instruction.HasRepnePrefix ||
                instruction.SegmentPrefix != Register.None || instruction.OpMask != Register.None ||
                i > 0 && code[i - 1].NextIP != instruction.IP)
                return false;

            if (instruction.Code is Code.Retnq)
                return i == code.Count - 1 && hiddenReturnClobbered && bufferStored;
            if (instruction.FlowControl is not FlowControl.Next)
                return false; // Branches would make the receiver-local result contingent on unrecovered path conditions.

            var info = factory.GetInfo(ref instruction);
            if (info.GetUsedRegisters().Any(r =>
                {
                    var full = r.Register.GetFullRegister();
                    return full is Register.RCX or Register.RSP && r.Access is not OpAccess.Read and not OpAccess.CondRead and not OpAccess.None and not OpAccess.NoMemAccess;
                }))
                return false;

            foreach (var memory in info.GetUsedMemory())
            {
                if (memory.Base != Register.RCX || memory.Index != Register.None || memory.Access != OpAccess.Write)
                    return false;

                var size = memory.MemorySize.GetSize();
                if (size is not (4 or 8) || memory.Displacement > (ulong)(extent - size))
                    return false;
                bufferStored = true;
            }

            if (info.GetUsedRegisters().Any(r => r.Register.GetFullRegister() is Register.RAX && r.Access is not OpAccess.Read and not OpAccess.CondRead and not OpAccess.None and not OpAccess.NoMemAccess))
                hiddenReturnClobbered = instruction.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64 &&
                    instruction.Op0Kind is OpKind.Register && instruction.Op0Register is Register.RAX &&
                    instruction.Op1Kind is OpKind.Register && instruction.Op1Register is Register.RCX;
        }
        return false;
    }

    internal static IReadOnlyList<MemoryEffect> Bound(IReadOnlyList<MemoryEffect> effects, MemoryLocation location) =>
        effects.Select(effect => effect.Kind == MemoryEffectKind.ClobberStorage
            ? new MemoryEffect(MemoryEffectKind.Clobber, Location: location, Reason: "native-bounded-sret")
            : effect).ToArray();
}
