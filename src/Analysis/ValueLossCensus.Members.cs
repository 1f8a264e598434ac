using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

public static partial class ValueLossCensus
{
    /// <summary>
    /// The native instruction at <paramref name="address"/> in the method's body, for the census row: its
    /// text and, when it accesses memory, the base register, displacement and width; "-" for what is unknown.
    /// </summary>
    private static (string Instruction, string Base, string Offset, string Width) Native(MethodAnalysisContext method, ulong address)
    {
        if (method.RawBytes.Length == 0 || address < method.UnderlyingPointer || address >= method.UnderlyingPointer + (ulong)method.RawBytes.Length)
            return ("-", "-", "-", "-");

        var row = X86Utils.Disassemble(method.RawBytes.ToArray(), method.UnderlyingPointer).FirstOrDefault(n => n.IP == address);
        if (row.IP != address || row.IsInvalid)
            return ("-", "-", "-", "-");

        var memory = Enumerable.Range(0, row.OpCount).Any(i => row.GetOpKind(i) == OpKind.Memory);
        return memory
            ? (row.ToString(), row.IsIPRelativeMemoryOperand ? "rip" : X86Utils.GetRegisterName(row.MemoryBase),
                row.IsIPRelativeMemoryOperand ? row.IPRelativeMemoryAddress.ToString("X") : ((long)row.MemoryDisplacement64).ToString(),
                row.MemorySize.GetSize().ToString())
            : (row.ToString(), "-", "-", "-");
    }
}
