/*
 * Builds abstract values for a forward dataflow over x86-64 instructions decoded with Iced. Each
 * Value carries a textual origin, a byte width and an optional role that follows argument-derived
 * class pointers through fixed field offsets. State holds one block's registers,
 * stack-pointer-relative frame slots, guards, a captured comparison, initialization operands and a
 * call count. Read and Write move values between operands and this state. Join merges another path
 * into the state and reports whether anything changed, so a caller can repeat it until nothing
 * does.
 */
using System.Linq;
using System.Collections.Generic;
using Iced.Intel;
using Cpp2IL.Core.Extensions;

namespace Cpp2IL.Core.Il2CppApiFunctions;

/// <summary>Forward dataflow state over a helper function: registers, a
/// frame slot map, guard conditions and a reaching comparison.</summary>
internal static partial class RuntimeHelperFlow
{
    /// <summary>A data origin: named pointer/u64 bases, arguments and globals
    /// with known widths.</summary>
    internal readonly partial record struct Value(string Origin, int Bytes, ulong SetBits = 0, string Role = "", bool ClassPointer = false)
    {
        internal static Value Unknown => new("?", 0);
        /// <summary>
        /// The constant is encoded in the origin text, e.g. Constant(5) has origin "#5" and SetBits
        /// 5, which is what IsConstant compares against.
        /// </summary>
        internal static Value Constant(ulong value) => new("#" + value, 8, value);
        internal static Value Argument(int index)
        {
            var role = "arg" + index;
            return new(role, 8, 0, role, true);
        }
        internal string QueryOrigin => Role.Length == 0 ? Origin : Role;
        /// <summary>
        /// Only class pointers get a class role: "arg0" or "arg1" itself, or their 64, 72 or 88
        /// fields, which map back to the bare argument; any other role such as "arg0/16" gives an
        /// empty string.
        /// </summary>
        internal string ClassRole => ClassPointer ? Role is "arg0" or "arg1" ? Role : Role is "arg0/64" or "arg0/72" or "arg0/88" ? "arg0" : Role is "arg1/64" or "arg1/72" or "arg1/88" ? "arg1" : "" : "";
        internal static Value Field(Value owner, long offset, int bytes)
        {
            // A non-8-byte load at offset 0 of a class pointer yields Unknown.
            if (owner.ClassRole.Length != 0 && offset == 0 && bytes != 8)
                return Unknown;
            // Origins grow as paths, e.g. "arg0" at offset 72 becomes "arg0/72"; an origin longer
            // than 80 characters collapses to "?" so chains stay bounded.
            var origin = owner.Origin == "?" || owner.Origin.Length > 80 ? "?" : owner.Origin + "/" + offset;
            var role = owner.ClassRole.Length == 0 ? owner.Role : owner.ClassRole;
            // Example: an 8-byte load at 72 from Argument(0) gives role "arg0/72", still a class
            // pointer; loading offset 16 from that gives origin "arg0/72/16" but role "arg0/16",
            // and it is no longer a class pointer.
            return origin == "?" && role.Length == 0 ? Unknown : new(origin, bytes, 0, role.Length == 0 ? "" : role + "/" + offset, owner.ClassRole.Length != 0 && bytes == 8 && offset is 0 or 64 or 72 or 88);
        }
        internal bool IsConstant(ulong value) => Origin == "#" + value;
    }
    /// <summary>A guard condition between two named operands.</summary>
    internal readonly record struct Guard(string Left, string Right, bool Test, string Relation);
    /// <summary>The captured compare retains its operand widths.</summary>
    internal readonly partial record struct Predicate(Value Left, Value Right, bool Test);
    /// <summary>Per-block abstract state.</summary>
    internal sealed partial class State
    {
        /// <summary>Abstract register values.</summary>
        internal Dictionary<Register, Value> Registers = [];
        /// <summary>Frame slots keyed by frame offset.</summary>
        internal Dictionary<long, Value> Stack = [];
        /// <summary>Captured ordinary compare, if any.</summary>
        internal Predicate? Comparison;
        /// <summary>Current stack pointer offset.</summary>
        internal int StackOffset;
        /// <summary>Captured initialization operands, reset to zero when paths disagree.</summary>
        internal ulong InitLeft, InitRight;
        /// <summary>Call count already executed on this path.</summary>
        internal int Calls;
        /// <summary>Active block guards.</summary>
        internal HashSet<Guard> Guards = [];
        /// <summary>Copy of this state.</summary>
        internal State Copy() => new()
        {
            Registers = new(Registers),
            Stack = new(Stack),
            Comparison = Comparison,
            Guards = new(Guards),
            StackOffset = StackOffset,
            InitLeft = InitLeft,
            InitRight = InitRight,
            Calls = Calls,
        };
        /// <summary>Read a sub-register view, refusing views wider than the stored origin.</summary>
        internal Value Read(Register register)
        {
            var value = Registers.GetValueOrDefault(register.GetFullRegister(), Value.Unknown);
            // Reading AL of a stored 8-byte value returns it, but reading EAX of a stored 1-byte
            // value gives Unknown.
            return register.GetSize() <= value.Bytes ? value : Value.Unknown;
        }
        /// <summary>Read an instruction operand with known width and global identity.</summary>
        internal Value Read(Instruction row, int operand)
        {
            if (row.GetOpKind(operand) == OpKind.Register)
                return Read(row.GetOpRegister(operand));
            if (row.GetOpKind(operand).IsImmediate())
                return Value.Constant(row.GetImmediate(operand));
            // Segment-prefixed memory and any other operand kind are not tracked.
            if (row.GetOpKind(operand) != OpKind.Memory || row.SegmentPrefix != Register.None)
                return Value.Unknown;
            var width = row.MemorySize.GetSize();
            // Both IP-relative and absolute addresses become "global@address" values with the
            // access width.
            if (row.IsIPRelativeMemoryOperand)
                return new("global@" + row.IPRelativeMemoryAddress, width);
            if (row.MemoryBase == Register.None && row.MemoryIndex == Register.None)
                return new("global@" + row.MemoryDisplacement64, width);
            if (row.MemoryBase == Register.RSP)
            {
                // Frame slots are keyed by StackOffset plus the displacement, e.g. StackOffset 16
                // with [rsp+8] reads slot 24; a slot narrower than the access is refused.
                var frame = Stack.GetValueOrDefault(StackOffset + (long)row.MemoryDisplacement64, Value.Unknown);
                return width <= frame.Bytes ? frame : Value.Unknown;
            }
            var address = Read(row.MemoryBase);
            if (row.MemoryIndex != Register.None)
            {
                var index = Read(row.MemoryIndex);
                // Indexed accesses build text such as "X[8*Y+16]" from the base and index origins;
                // the result is never a class pointer.
                var origin = address.Origin == "?" ? "?" : address.Origin + "[" + row.MemoryIndexScale + "*" + index.Origin + "+" + (long)row.MemoryDisplacement64 + "]";
                var role = address.Role.Length == 0 ? "" : address.Role + "[" + row.MemoryIndexScale + "*" + index.QueryOrigin + "+" + (long)row.MemoryDisplacement64 + "]";
                return origin == "?" && role.Length == 0 ? Value.Unknown : new(origin, width, 0, role, false);
            }
            // Plain base-plus-displacement loads go through Field, so class-pointer rules apply.
            return Value.Field(address, (long)row.MemoryDisplacement64, width);
        }
        /// <summary>Store a frame slot, dropping any overlapping slots.</summary>
        internal void WriteStack(long offset, Value value, int bytes)
        {
            // A slot at k covers k up to k plus its width, so a 4-byte write at 8 removes an
            // 8-byte slot at 4, because 4 < 12 and 8 < 12.
            foreach (var key in Stack.Keys.Where(k => k < offset + bytes && offset < k + Stack[k].Bytes).ToArray())
                Stack.Remove(key);
            // Class pointers stored with a width other than 8 become Unknown; other values are
            // restamped with the store width.
            Stack[offset] = value.ClassPointer && bytes != 8 ? Value.Unknown : value with { Bytes = bytes };
        }
        /// <summary>Write a register, storing the value under its full register.</summary>
        internal void Write(Register register, Value value)
        {
            var width = register.GetSize();
            // Writing a class-derived value that is not a bare argument clears every active guard.
            if ((value.ClassRole.Length != 0) && value.Origin is not ("arg0" or "arg1"))
                Guards.Clear();
            // Widths of 4 or more are recorded as 8, matching x86-64, where a 32-bit register
            // write clears the upper half; zero-width values, and class pointers written through a
            // narrower register, become Unknown.
            Registers[register.GetFullRegister()] = value.Bytes != 0 && (!value.ClassPointer || width == 8) ? value with { Bytes = width >= 4 ? 8 : width } : Value.Unknown;
        }
        /// <summary>Whether a value is a boolean or the constant zero or one.</summary>
        private static bool Boolean(Value v) => v.Origin == "bool" || v.IsConstant(0) || v.IsConstant(1);
        /// <summary>Whether a value is the first argument, possibly null, or the constant zero.</summary>
        private static bool NullableObject(Value v) => v.Origin is "arg0" or "nullable-arg0" || v.IsConstant(0);
        /// <summary>
        /// Equal values survive; mixes of bool, 0 and 1 become "bool"; arg0 or 0 becomes
        /// "nullable-arg0"; a shared role keeps the role with intersected SetBits; a shared class
        /// role keeps only that class role; anything else is Unknown. Widths take the minimum, e.g.
        /// Constant(0) and Constant(1) give "bool" of 8 bytes.
        /// </summary>
        private static Value Merge(Value a, Value b) => a == b ? a :
            Boolean(a) && Boolean(b) ? new("bool", System.Math.Min(a.Bytes, b.Bytes)) :
            NullableObject(a) && NullableObject(b) ? new("nullable-arg0", System.Math.Min(a.Bytes, b.Bytes)) :
            a.Role.Length != 0 && a.Role == b.Role ? new("?", System.Math.Min(a.Bytes, b.Bytes), a.SetBits & b.SetBits, a.Role, a.ClassPointer && b.ClassPointer) :
            a.ClassRole.Length != 0 && a.ClassRole == b.ClassRole ? new("?", System.Math.Min(a.Bytes, b.Bytes), 0, a.ClassRole, true) : Value.Unknown;
        /// <summary>Merge another state's registers, stack and guards.</summary>
        /// <returns>Whether anything changed.</returns>
        internal bool Join(State other, System.Func<Value, Value, Value?>? mergeValues = null)
        {
            var changed = false;
            // Keys come from both states, so a register known on only one path is merged against
            // Unknown.
            foreach (var reg in Registers.Keys.Union(other.Registers.Keys).ToArray())
            {
                var a = Registers.GetValueOrDefault(reg, Value.Unknown);
                var b = other.Registers.GetValueOrDefault(reg, Value.Unknown);
                var merged = mergeValues?.Invoke(a, b) ?? Merge(a, b);
                if (a != merged)
                {
                    Registers[reg] = merged;
                    changed = true;
                }
            }
            foreach (var slot in Stack.Keys.Union(other.Stack.Keys).ToArray())
            {
                var a = Stack.GetValueOrDefault(slot, Value.Unknown);
                var b = other.Stack.GetValueOrDefault(slot, Value.Unknown);
                var merged = mergeValues?.Invoke(a, b) ?? Merge(a, b);
                if (a != merged)
                {
                    Stack[slot] = merged;
                    changed = true;
                }
            }
            var before = Guards.Count;
            // Only guards present on both paths survive.
            Guards.IntersectWith(other.Guards);
            changed |= before != Guards.Count;
            // A missing local comparison stays missing; an existing one survives only if both
            // paths test the same query origins with the same Test, with its operands merged.
            if (Comparison != other.Comparison && Comparison is { } left)
            {
                Predicate? comparison = other.Comparison is { } right && left.Test == right.Test && left.Left.QueryOrigin == right.Left.QueryOrigin && left.Right.QueryOrigin == right.Right.QueryOrigin
                    ? new Predicate(Merge(left.Left, right.Left), Merge(left.Right, right.Right), left.Test)
                    : null;
                if (Comparison != comparison)
                {
                    Comparison = comparison; changed = true;
                }
            }
            // A disagreement resets the operand to 0 and the call count to -1; since those
            // sentinels are skipped afterwards, each reset reports a change only once and Join can
            // settle.
            if (InitLeft != other.InitLeft && InitLeft != 0) { InitLeft = 0; changed = true; }
            if (InitRight != other.InitRight && InitRight != 0) { InitRight = 0; changed = true; }
            if (Calls != other.Calls && Calls != -1) { Calls = -1; changed = true; }
            return changed;
        }
    }
}
