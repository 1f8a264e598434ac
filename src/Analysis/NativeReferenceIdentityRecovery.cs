using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Iced.Intel;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognise a native procedure whose body is exactly `mov rax,rcx; ret`
/// and turn calls to it into plain moves. The match is on the exact
/// instructions and operands.
/// </summary>
internal static class NativeReferenceIdentityRecovery
{
    // The answer for an address never changes, so it is cached per binary
    // and the same bytes are not disassembled again.
    static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary,
            ConcurrentDictionary<ulong, bool>>
        Bodies = [];

    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet)
            return false;
        return Run(method.ControlFlowGraph, address => Bodies
            .GetOrCreateValue(method.AppContext.Binary).GetOrAdd(address, target =>
        {
            // The pure body is one REX move plus a one-byte return, so only
            // four bytes are read.
            var binary = method.AppContext.Binary;
            if (!binary.TryMapVirtualAddressToRaw(target, out var raw))
                return false;
            var bytes = binary.GetRawBinaryArray();
            if (raw < 0 || raw > bytes.Length - 4)
                return false;
            var body = X86Utils.Disassemble(bytes.AsMemory((int)raw, 4), target);
            return IsPurePointerIdentity(body, binary.is32Bit);
        }));
    }

    internal static bool IsPurePointerIdentity(IReadOnlyList<Iced.Intel.Instruction> body,
        bool is32Bit = false) =>
        !is32Bit && body is [var mov, var ret]
        && mov.Mnemonic is Mnemonic.Mov && mov.Op0Register is Iced.Intel.Register.RAX
        && mov.Op1Register is Iced.Intel.Register.RCX && ret.Code is Code.Retnq;

    static bool IsReference(TypeAnalysisContext? type) =>
        type is { IsValueType: false, Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
            or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING };

    static bool HasHeaderRead(ISILControlFlowGraph graph, LocalVariable result)
    {
        var aliases = new HashSet<LocalVariable> { result };
        bool ReadsAlias(object operand) => operand is MemoryOperand
            { Base: LocalVariable { } local, Addend: 0, ValueSize: 8 } && aliases.Contains(local)
            || operand is MemoryOperand { } memory
                && (memory.Base is LocalVariable { } baseLocal && aliases.Contains(baseLocal)
                    || memory.Index is LocalVariable { } indexLocal && aliases.Contains(indexLocal));
        bool changed;
        do
        {
            changed = false;
            foreach (var row in graph.Instructions)
            {
                if (row.Destination is not LocalVariable { } destination || row.OpCode is not (OpCode.Move or OpCode.Add)
                    || !row.Operands.Skip(1).OfType<LocalVariable>().Any(aliases.Contains)) continue;
                changed |= aliases.Add(destination);
            }
        } while (changed);
        return graph.Instructions.Any(row => row.Operands.Any(ReadsAlias));
    }

    /// <summary>
    /// Replace calls to a pure identity procedure with a move when both the
    /// argument and the result are references, unless the result or a value
    /// derived from it is used as a memory address. The result takes the
    /// argument's type.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph,
        Func<ulong, bool> pureIdentity)
    {
        var any = false;
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 3
                || instruction.Operands[0] is not ulong target
                || instruction.Operands[1] is not LocalVariable { } result
                || instruction.Operands[2] is not LocalVariable
                    { Type: { } sourceType } value
                || !IsReference(sourceType)
                || result.Type is { } declared && !IsReference(declared)
                || !pureIdentity(target)
                || HasHeaderRead(graph, result))
                continue;
            instruction.OpCode = OpCode.Move;
            instruction.Operands = [result, value];
            result.Type = sourceType;
            any = true;
        }
        return any;
    }
}
