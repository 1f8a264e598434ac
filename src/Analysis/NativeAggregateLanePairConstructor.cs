/*
 * Recognises a public two-float instance constructor whose x86 body in a PE binary does nothing
 * but store both float arguments into consecutive four-byte slots of the object and return. Find
 * filters by metadata first, then decodes the single candidate's body and passes it to Matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLanePairConstructor
{
    /// <summary>
    /// Accepts exactly three contiguous, prefix-free instructions: movss [rcx+i*4] from XMM1 at i =
    /// 0, the same from XMM2 at i = 1, then ret; under the Windows x64 convention RCX holds the
    /// instance and XMM1/XMM2 the two floats.
    /// </summary>
    internal static bool Matches(IReadOnlyList<Instruction> body)
    {
        if (body.Count != 3 || body[2].Code != Code.Retnq)
            return false;
        for (var i = 0; i < body.Count; i++)
        {
            var row = body[i];
            if (row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None || (i > 0 && body[i - 1].NextIP != row.IP))
                return false;
            // The return row only needs the prefix and contiguity checks above.
            if (i == 2)
                return true;
            if (row.Code != Code.Movss_xmmm32_xmm || row.Op0Kind != OpKind.Memory || row.MemoryBase != Register.RCX || row.MemoryIndex != Register.None || row.MemoryDisplacement64 != (ulong)(i * 4) || row.Op1Register != (i == 0 ? Register.XMM1 : Register.XMM2))
                return false;
        }
        return false;
    }

    internal static MethodAnalysisContext Find(TypeAnalysisContext type)
    {
        if (type.AppContext.InstructionSet is not X86InstructionSet || type.AppContext.Binary is not PE || NativeAggregateLanePairRecovery.Fields(type) is null || (type.DefaultAttributes & TypeAttributes.BeforeFieldInit) == 0)
            return null!;
        var constructors = type.Methods.Where(method => method.DefaultName == ".ctor" && !method.IsStatic && method.IsVoid && method.Parameters.Count == 2).ToArray();
        // Exactly one candidate may exist, and it must be public and non-generic, with no
        // overrides, and both of its defined parameters must be floats.
        if (constructors.Length != 1 || constructors[0].Definition is null || constructors[0].OverrideAttributes is not null || constructors[0].OverrideReturnType is not null || constructors[0].GenericParameters.Count != 0 || (constructors[0].DefaultAttributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public || constructors[0].Parameters.Any(p =>
                p.Definition is null || p.OverrideParameterType is not null || p.OverrideAttributes is not null || p.ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4))
            return null!;
        var method = constructors[0];
        return Matches(method.Iterate().ToArray()) ? method : null!;
    }
}
