/*
 * Rewrites scalar float bit-mask operations in a method's ISIL into Abs and Negate. Each And or
 * Xor whose second operand is a single- or double-typed local or field, and whose third operand
 * resolves to a constant, is checked against the sign-bit pattern for that width. Constants come
 * either from the instruction itself or, for bare memory displacements, from eight little-endian
 * bytes read out of the binary.
 */
using System;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class FloatSignMaskRecovery
{
    public static bool Run(MethodAnalysisContext method)
        => Run(method.ControlFlowGraph, address => ReadConstant(method, address));

    /// <summary>
    /// Takes the constant reader as a delegate, which the public overload binds to the method's
    /// binary, and returns true when at least one instruction was rewritten.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, Func<long, ulong?> readConstant)
    {
        var changed = false;

        foreach (var instruction in graph.Instructions)
        {
            if (instruction.OpCode is not (OpCode.And or OpCode.Xor) || instruction.Operands.Count < 3 ||
                !TryGetFloatSize(instruction.Operands[1], out var size) ||
                !TryGetMask(instruction.Operands[2], readConstant, out var mask))
                continue;

            // Only the low lane of the mask is compared. For a 4-byte float, an AndPS mask of
            // 0x7FFFFFFF7FFFFFFF is cut to 0x7FFFFFFF, which equals whole ^ sign, so the upper
            // lane's bits do not matter.
            var whole = size == 4 ? 0xFFFFFFFFUL : 0xFFFFFFFFFFFFFFFFUL;
            var sign = size == 4 ? 0x80000000UL : 0x8000000000000000UL;

            //GCC/LLVM spell Abs's clear-sign-bit as AndPS with all bits except the sign, and negation as XorPS with just the sign
            var lanes = mask & whole;

            if (instruction.OpCode == OpCode.And && lanes == (whole ^ sign))
            {
                instruction.OpCode = OpCode.Abs;
                // Abs keeps the destination and source and takes the float width as its third
                // operand in place of the mask.
                instruction.Operands = [instruction.Operands[0], instruction.Operands[1], size];
                changed = true;
            }
            else if (instruction.OpCode == OpCode.Xor && lanes == sign)
            {
                //XORing an N-byte float mask carries only sign bits, which makes it float negation
                instruction.OpCode = OpCode.Negate;
                // Negate drops the mask and keeps only the destination and source.
                instruction.Operands = [instruction.Operands[0], instruction.Operands[1]];
                changed = true;
            }
        }

        return changed;
    }

    private static bool TryGetFloatSize(object operand, out int size)
    {
        switch ((operand is LocalVariable variable ? variable.Type : (operand as FieldReference)?.Field.FieldType)?.Type)
        {
            case LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4:
                size = 4;
                return true;
            case LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8:
                size = 8;
                return true;
            default:
                size = 0;
                return false;
        }
    }

    private static ulong? ReadConstant(MethodAnalysisContext method, long address)
    {
        var binary = method.AppContext.Binary;
        // Rejects addresses that do not map into the file, or whose eight bytes would run past its
        // end. Eight bytes are read even for 4-byte floats, because the caller masks the value
        // down to the low lane.
        if (!binary.TryMapVirtualAddressToRaw((ulong)address, out var raw) || raw < 0 || raw + 8 > binary.RawLength)
            return null;

        ulong value = 0;
        // Assembles the value little-endian, so byte i lands at bits 8i through 8i+7.
        for (var i = 0; i < 8; i++)
            value |= (ulong)binary.GetByteAtRawAddress((ulong)raw + (ulong)i) << (i * 8);

        return value;
    }

    private static bool TryGetMask(object operand, Func<long, ulong?> readConstant, out ulong mask)
    {
        switch (operand)
        {
            case long value:
                mask = (ulong)value;
                return true;
            case ulong value:
                mask = value;
                return true;
            case int value:
                // An int is zero-extended through uint, so -1 becomes 0xFFFFFFFF rather than a
                // 64-bit all-ones mask.
                mask = (uint)value;
                return true;
            //Constant operands and RIP-relative XMM constants arrive as bare displacements
            case MemoryOperand { Base: null, Index: null, ValueSize: >= 4 } memory:
                // A failed read and a constant of zero both become 0 here, and both are rejected
                // alike.
                mask = readConstant(memory.Addend) ?? 0;
                return mask != 0;
            default:
                mask = 0;
                return false;
        }
    }
}
