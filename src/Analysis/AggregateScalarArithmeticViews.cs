/*
 * Retypes a struct local to Int32 when its only content is one 32-bit integer lane and all
 * arithmetic on it matches plain 32-bit native instructions. Run pairs each ISIL row with the
 * native instruction at the same address and passes the pair to Rewrite. Rewrite checks mnemonic,
 * registers and operands, then scans the graph for every use of the local. It changes operands and
 * the type only if that whole scan passes.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL.BinaryStructures;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

internal static class AggregateScalarArithmeticViews
{
    internal static bool Run(MethodAnalysisContext method)
    {
        // The Any test is a cheap filter for an arithmetic row whose left operand is an Int32 lane
        // and whose destination is a non-enum struct local. The native proof is read only after it
        // and the managed ABI check pass.
        if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) || method.ControlFlowGraph is not { } graph || !graph.Instructions.Any(row => row.Operands.Count == 3 && row.OpCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply && Scalar(row.Operands[1], out _) && row.Destination is LocalVariable { Type: { } preserved } && preserved.IsValueType && !preserved.IsEnumType && preserved.Type == Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE) || !AggregateRegisterReturns.HasOriginalManagedAbi(method) || NativeAggregateLaneConstantArgumentProof.Read(method, true) is not { } native)
        {
            return false;
        }

        // Native instructions are keyed by instruction pointer and matched to each row's Address,
        // so a row with no native counterpart is never a candidate.
        var instructions = native.ToDictionary(n => n.IP);
        var changed = false;
        // Once a local is retyped to Int32, later rows writing it no longer pass Rewrite's
        // struct-type check.
        foreach (var row in graph.Instructions.ToArray())
        {
            if (instructions.TryGetValue(row.Address, out var candidate))
            {
                changed |= Rewrite(graph, row, candidate, instructions, method.AppContext.SystemTypes.SystemInt32Type);
            }
        }

        return changed;
    }

    /// <summary>
    /// Requires a three-operand row writing a plain struct local (not this, a parameter, a return
    /// buffer, a call-signature type or the return value). Native must write the local's 32-bit
    /// register, and the row's left operand must be a register-held Int32 lane.
    /// </summary>
    internal static bool Rewrite(ISILControlFlowGraph graph, ISIL.Instruction row, Instruction native, IReadOnlyDictionary<ulong, Instruction> instructions, TypeAnalysisContext integer)
    {
        if (row.Operands.Count != 3
            || row.Destination is not LocalVariable { Type: { } preserved } resultLocal
            || !preserved.IsValueType
            || preserved.IsEnumType
            || preserved.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
            || resultLocal.IsThis
            || resultLocal.ParameterIndex >= 0
            || resultLocal.IsReturnBuffer
            || resultLocal.TypeFromCallSignature
            || resultLocal.IsReturn
            || !Plain(native)
            || native.Op0Kind != OpKind.Register
            || !native.Op0Register.IsGPR32()
            || !SameRegister(resultLocal, native.Op0Register)
            || !Scalar(row.Operands[1], out var localLane)
            || localLane is null)
        {
            return false;
        }

        // Three-operand imul reads its second native operand; two-operand add, sub or imul reads
        // the destination register.
        var sourceRegister = native.OpCount == 3 ? native.Op1Register : native.Op0Register;
        // lea can only express a multiply: base and index must both be the lane's register with no
        // displacement. So [rcx+rcx*2] computes rcx*3, and the ISIL scale must equal 1 +
        // MemoryIndexScale, here 3. A scale operand that is neither int nor an in-range ulong
        // becomes -1 and never matches.
        if (native.Mnemonic == Mnemonic.Lea)
        {
            if (row.OpCode != OpCode.Multiply
                || native is not
                {
                    Op1Kind: OpKind.Memory,
                    MemoryDisplacement64: 0,
                    MemoryBase: not Register.None and var memoryBase,
                    MemoryIndex: var memoryIndex
                }
                || memoryBase.GetFullRegister() != memoryIndex.GetFullRegister()
                || !SameRegister(localLane, memoryBase)
                || (row.Operands[2] switch
                {
                    int scale => scale,
                    ulong scale when scale <= int.MaxValue => (int)scale,
                    _ => -1
                }) != 1 + native.MemoryIndexScale)
            {
                return false;
            }
        }
        else if (!(row.OpCode == OpCode.Multiply && native.Mnemonic == Mnemonic.Imul
                   || row.OpCode == OpCode.Add && native.Mnemonic == Mnemonic.Add
                   || row.OpCode == OpCode.Subtract && native.Mnemonic == Mnemonic.Sub)
                 || native.OpCount is not (2 or 3)
                 || !sourceRegister.IsGPR32()
                 || !SameRegister(localLane, sourceRegister)
                 || !(native.OpCount - 1 is var immediateOperand
                      && row.Operands[2] is ulong value
                      && native.GetOpKind(immediateOperand) is OpKind.Immediate32 or OpKind.Immediate8to32
                      && native.GetImmediate(immediateOperand) == value
                      || Scalar(row.Operands[2], out var nativeLane)
                      && nativeLane is not null
                      && native.GetOpKind(native.OpCount - 1) == OpKind.Register
                      && native.GetOpRegister(native.OpCount - 1).IsGPR32()
                      && SameRegister(nativeLane, native.GetOpRegister(native.OpCount - 1))))
        {
            return false;
        }

        // Lane references to redirect; nothing is written until every instruction has passed.
        var updates = new List<(ISIL.Instruction Row, int Index)>();
        foreach (var writer in graph.Instructions)
        {
            for (var i = 0; i < writer.Operands.Count; i++)
            {
                var retained = writer.Operands[i];
                // The candidate's own destination is the only write allowed.
                if (writer != row || i != 0)
                {
                    var projected = retained is FieldReference { Local: var retainedLocal } && retainedLocal == resultLocal;
                    if (projected && !(Scalar(retained, out _) && retained is FieldReference { Offset: 0, Parent: null }))
                    {
                        // A field of the result local must be its zero-offset scalar lane;
                        // any larger or non-zero projection fails closed.
                        return false;
                    }

                    // A memory base, a memory index or an address-of on the local or its field
                    // could reach bytes past the lane, so these reject the candidate.
                    if (retained != resultLocal && !projected)
                    {
                        if (retained is MemoryOperand { Base: var memoryBase } && memoryBase == resultLocal
                            || retained is MemoryOperand { Index: var memoryIndex } && memoryIndex == resultLocal
                            || retained is AddressOfOperand { Value: var addressed }
                            && (addressed == resultLocal || addressed is FieldReference { Local: var addressedLocal } && addressedLocal == resultLocal))
                        {
                            return false;
                        }

                        continue;
                    }

                    // Any other use must be a source of a paired, plain Add, Subtract or Multiply
                    // that reads this local's register in the matching native position. A second
                    // write to the local rejects the candidate.
                    if (i == 0
                        || writer.OpCode is not (OpCode.Add or OpCode.Subtract or OpCode.Multiply)
                        || !instructions.TryGetValue(writer.Address, out var nativeWriter)
                        || !Plain(nativeWriter)
                        || nativeWriter.Op0Kind != OpKind.Register
                        || !nativeWriter.Op0Register.IsGPR32()
                        || !(writer.OpCode == OpCode.Add && nativeWriter.Mnemonic == Mnemonic.Add
                             || writer.OpCode == OpCode.Subtract && nativeWriter.Mnemonic == Mnemonic.Sub
                             || writer.OpCode == OpCode.Multiply && nativeWriter.Mnemonic is Mnemonic.Imul or Mnemonic.Lea)
                        || !ReadsOperand(nativeWriter, i, resultLocal))
                    {
                        return false;
                    }

                    if (projected)
                    {
                        updates.Add((writer, i));
                    }
                }
            }
        }

        foreach (var (writer, index) in updates)
        {
            writer.Operands[index] = resultLocal;
        }

        resultLocal.Type = integer;
        return true;
    }

    /// <summary>
    /// Rejects invalid decodes and lock, rep, repne, segment-override or opmask forms.
    /// </summary>
    private static bool Plain(Instruction n) => n is not (
        { IsInvalid: true }
        or { HasLockPrefix: true }
        or { HasRepPrefix: true }
        or { HasRepnePrefix: true }
        or { SegmentPrefix: not Register.None }
        or { OpMask: not Register.None });

    /// <summary>
    /// Parses the register name case-insensitively and compares full registers, so "ecx" matches
    /// RCX; a missing or unparsable name never matches.
    /// </summary>
    private static bool SameRegister(LocalVariable local, Register register) =>
        local.Register.Name is not null &&
        System.Enum.TryParse(local.Register.Name, true, out Register actual) &&
        actual.GetFullRegister() == register.GetFullRegister();

    /// <summary>
    /// ISIL operand 1 maps to native operand 1 in three-operand forms and operand 0 otherwise; ISIL
    /// operand 2 maps to the last native operand. For lea only operand 1 counts, using the
    /// base-equals-index shape.
    /// </summary>
    private static bool ReadsOperand(Instruction native, int operand, LocalVariable local) =>
        native.Mnemonic == Mnemonic.Lea
            ? operand == 1 && native is
            {
                MemoryDisplacement64: 0,
                MemoryBase: not Register.None and var memoryBase,
                MemoryIndex: var memoryIndex
            }
              && memoryBase.GetFullRegister() == memoryIndex.GetFullRegister() && SameRegister(local, memoryBase)
            : (operand == 1 ? native.OpCount == 3 ? 1 : 0 : native.OpCount - 1) is var roperand
              && native.GetOpKind(roperand) == OpKind.Register
              && native.GetOpRegister(roperand).IsGPR32()
              && SameRegister(local, native.GetOpRegister(roperand));

    /// <summary>
    /// Accepts one of two forms. The first is an Int32 local. The second is an Int32 field at
    /// offset 0 declared by its local's own non-enum struct, which lays out inline as 4 or 8 bytes,
    /// has no wider width or origin, and is not indexed. The out value is the local holding the
    /// lane.
    /// </summary>
    private static bool Scalar(object? value, out LocalVariable? local)
    {
        switch (value)
        {
            case LocalVariable { Type: { Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 } } scalar:
                local = scalar;
                break;
            case FieldReference
                {
                    Offset: 0,
                    Parent: null,
                    NativeWidth: 0 or 4,
                    Local: { } owner,
                    Field.FieldType.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4,
                    Field.DeclaringType: var declaring,
                    Local.Type: { } parent
                } aggregate
                when parent.IsValueType && !parent.IsEnumType && declaring == parent &&
                     GenericFieldLayout.TryGetInlineSizeAndAlignment(parent, 8, 0, false, out var inlineSize, out _)
                     && inlineSize is 4 or 8 &&
                     (aggregate.Origin is not { } origin || origin is { ValueSize: 0 or 4, Index: null, Scale: 0 }):
                local = owner;
                break;
            default:
                local = null;
                break;
        }

        return local is not null;
    }
}
