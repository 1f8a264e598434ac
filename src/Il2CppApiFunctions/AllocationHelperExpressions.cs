using System;
using Iced.Intel;

namespace Cpp2IL.Core.Il2CppApiFunctions;

static class AllocationHelperExpressions
{
    internal static RuntimeHelperFlow.Value Size => new("size", 8, 0, "");

    internal static RuntimeHelperFlow.Value Cell(string origin) => new(origin, 8, 0, "cell", true);

    internal static RuntimeHelperFlow.Value Head(string slot, string origin) =>
        new(origin, 8, 0, "head:" + slot, true);

    internal static RuntimeHelperFlow.Value? MergeCells(RuntimeHelperFlow.Value a, RuntimeHelperFlow.Value b)
    {
        static bool CellOrZero(RuntimeHelperFlow.Value v) =>
            v.IsConstant() || (v.Role == "cell" && v.ClassPointer && v.Bytes == 8);
        if (a == b)
            return null;
        // Allocation cells are values. A literal zero on the non-allocating path
        // is not a fresh allocation, but the root is still the guarded cell.
        if (CellOrZero(a) && CellOrZero(b) && (a.Role == "cell" || b.Role == "cell"))
            return Cell("?");
        //Two known allocation sizes are still known size facts.
        if (Known(a) && Known(b) && !a.ClassPointer && !b.ClassPointer &&
            (a.Origin.Contains("size") || b.Origin.Contains("size")))
            return new RuntimeHelperFlow.Value("size-choice", Math.Min(a.Bytes, b.Bytes), 0, "");
        return null;
    }

    internal static bool Known(RuntimeHelperFlow.Value value) => value.Bytes != 0 && value.Origin != "?";

    internal static string? Address(Instruction row, RuntimeHelperFlow.State state)
    {
        if (row.SegmentPrefix != Register.None)
            return null;
        if (row.IsIPRelativeMemoryOperand)
            return "global@" + row.IPRelativeMemoryAddress;
        if (row.MemoryBase == Register.None && row.MemoryIndex == Register.None)
            return "global@" + row.MemoryDisplacement64;
        if (row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None)
            return "stack@" + (state.StackOffset + unchecked((long)row.MemoryDisplacement64));
        var baseValue = row.MemoryBase == Register.None ? RuntimeHelperFlow.Value.Constant(0) : state.Read(row.MemoryBase);
        if (!Known(baseValue))
            return null;
        var indexValue = row.MemoryIndex == Register.None ? RuntimeHelperFlow.Value.Constant(0) : state.Read(row.MemoryIndex);
        if (!Known(indexValue))
            return null;
        //Keep the root's expression, but do not repeat a whole address(...)
        //tree every time a pointer is copied.
        var address = baseValue.Origin.StartsWith("address(") && baseValue.Origin.EndsWith(")")
            ? baseValue.Origin.Substring(8, baseValue.Origin.Length - 9)
            : baseValue.Origin;
        if (!indexValue.IsConstant())
            address = Expression("+", address, Expression("*", indexValue.Origin, "#" + row.MemoryIndexScale));
        if (row.MemoryDisplacement64 != 0)
            address = Expression("+", address, "#" + row.MemoryDisplacement64);
        return address == "?" ? null : address;
    }

    internal static RuntimeHelperFlow.Value Read(Instruction row, int operand,
        RuntimeHelperFlow.State state)
    {
        if (row.GetOpKind(operand) != OpKind.Memory)
            return state.Read(row, operand);
        //Stack traffic is a spill, which the state tracks directly.
        if (row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None)
            return state.Read(row, operand);
        if (state.Read(row.MemoryBase) is var basePointer && basePointer.Role.StartsWith("head:") &&
            row.MemoryIndex == Register.None && row.MemoryDisplacement64 == 0 && row.MemorySize.GetSize() == 8)
        {
            //A pointer-sized load through an allocation head yields the next
            //reservation slot of that head.
            var slot = basePointer.Role.Substring(5);
            return new RuntimeHelperFlow.Value("next(" + slot + ")", 8, 0, "next:" + slot, true);
        }
        if (row.MemoryIndex == Register.None && state.Read(row.MemoryBase).ClassRole.Length > 0)
            return state.Read(row, operand);
        if (Address(row, state) is { } address)
            return new RuntimeHelperFlow.Value("load(" + address + ")", row.MemorySize.GetSize(), 0, "");
        return RuntimeHelperFlow.Value.Unknown;
    }

    static string Expression(string op, string left, string right)
    {
        if (left == "?" || right == "?" || left.Length + right.Length > 256)
            return "?";
        return op + "(" + left + "," + right + ")";
    }

    internal static RuntimeHelperFlow.Value? Transfer(Instruction row, RuntimeHelperFlow.State state)
    {
        //LEA computes an address. It must not read the memory operand.
        if (row.Mnemonic == Mnemonic.Lea && row.Op1Kind == OpKind.Memory)
        {
            var address = Address(row, state);
            return address == null ? RuntimeHelperFlow.Value.Unknown : new RuntimeHelperFlow.Value("address(" + address + ")", 8, 0, "");
        }
        if (row.Mnemonic is Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx &&
            row.Op1Kind == OpKind.Memory)
            return Read(row, 1, state);
        // Writes to the stack pointer are not tracked as values.
        if (row.Op0Register == Register.RSP)
            return null;
        // Increment and decrement of a known plain value stay an expression.
        if (row.Mnemonic is Mnemonic.Inc or Mnemonic.Dec &&
            row.Op0Kind == OpKind.Register)
        {
            var value = state.Read(row, 0);
            return Known(value) && !value.ClassPointer
                ? new RuntimeHelperFlow.Value(Expression(
                    row.Mnemonic == Mnemonic.Inc ? "+" : "-", value.Origin, "#1"),
                    row.Op0Register.GetSize(), 0, "")
                : new RuntimeHelperFlow.Value?(RuntimeHelperFlow.Value.Unknown);
        }
        // A conditional move is a branchless merge of its two operands,
        // not a fresh unknown.
        if (row.Mnemonic.ToString().StartsWith("Cmov", StringComparison.Ordinal) &&
            row.OpCount == 2)
        {
            var replacement = state.Read(row, 0);
            var current = Read(row, 1, state);
            if (MergeCells(replacement, current) is { } merged)
                return merged;
            //Two known plain values become a choice between them.
            if (Known(replacement) && Known(current) && !replacement.ClassPointer && !current.ClassPointer)
                return new RuntimeHelperFlow.Value(Expression("choice", replacement.Origin, current.Origin), row.Op0Register.GetSize(), 0, "");
        }

        if (row.Mnemonic is Mnemonic.Add or Mnemonic.Sub or Mnemonic.Shl or Mnemonic.Shr or Mnemonic.And && row.OpCount == 2)
        {
            var left = state.Read(row, 0);
            var right = Read(row, 1, state);
            if (!Known(left) || !Known(right))
                return RuntimeHelperFlow.Value.Unknown;
            var op = row.Mnemonic == Mnemonic.Add ? "+" : row.Mnemonic == Mnemonic.Sub ? "-" : row.Mnemonic == Mnemonic.Shl ? "<<" : row.Mnemonic == Mnemonic.Shr ? ">>" : "&";
            return new RuntimeHelperFlow.Value(Expression(op, left.Origin, right.Origin), row.Op0Register.GetSize(), 0, "");
        }
        return null;
    }
}
