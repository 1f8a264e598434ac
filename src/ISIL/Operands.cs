/*
 * Defines the basic operand values of ISIL instructions: versioned registers, memory addresses
 * built from base, index, scale and addend, and stack offsets. Register compares equal only when
 * name, number and version all match, so each version of a register is a distinct value. The
 * ToString methods produce the bracketed, hexadecimal text used when instructions are printed.
 */
using System;
using System.Text;

namespace Cpp2IL.Core.ISIL;

/// <summary>
/// A CPU register or a synthetic "global" variable used in ISIL code.
/// </summary>
public struct Register(int? number, string? name, int version = -1) : IEquatable<Register>
{
    /// <summary>
    /// A named register with no number takes its name's hash as its number. Passing null for both
    /// throws.
    /// </summary>
    public int Number = number ?? name?.GetHashCode() ?? throw new ArgumentException("Either number or name must be provided, not both null.");
    /// <summary>
    /// A numbered register with no name gets a generated one, e.g. number 5 becomes "reg5".
    /// </summary>
    public string Name = name ?? $"reg{number}";

    public int Version = version;

    // -1 for no version, otherwise a positive integer

    public Register Copy(int version = -1)
    {
        // Keeps the identity (number and name) and replaces only the version, which defaults to
        // none.
        return new Register(Number, Name, version);
    }

    public override string ToString()
    {
        // Example: reg5 at version 2 prints as "reg5_v2"; an unversioned register prints as just
        // its name.
        return Name + (Version == -1 ? "" : $"_v{Version}");
    }

    public static bool operator ==(Register left, Register right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Register left, Register right)
    {
        return !(left == right);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not Register reg)
            return false;

        return Equals(reg);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Mixes number, name and version so that hashing agrees with Equals. Unchecked lets
            // the multiplications wrap instead of throwing.
            var hashCode = Number;
            hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ Version;
            return hashCode;
        }
    }

    public bool Equals(Register other)
    {
        return Name == other.Name && Number == other.Number && Version == other.Version;
    }
}

public struct MemoryOperand
{
    /// <summary>
    /// Base and Index hold any operand object, such as a register or a local.
    /// </summary>
    public object? Base;
    public object? Index;
    public long Addend;
    public int Scale;
    public int ValueSize;
    public bool IsRecoveredLane;

    /// <summary>
    /// True when this operand copies a whole value.
    /// </summary>
    public bool IsWholeValueCopy;

    /// <summary>
    /// True when this operand is a view whose width exactly matches the value it reads or writes.
    /// </summary>
    public bool IsExactWidthView;

    /// <summary>
    /// When true, this operand is kept when it is read back through an alias register.
    /// </summary>
    internal bool PreserveWholeCopyOnAlias;

    /// <summary>
    /// The resolution generation in effect when this operand was stored.
    /// </summary>
    internal int ResolutionGeneration;

    public MemoryOperand(object? baseRegister = null, object? indexRegister = null, long addend = 0, int scale = 0, int valueSize = 0)
    {
        Base = baseRegister;
        Index = indexRegister;
        Addend = addend;
        Scale = scale;
        ValueSize = valueSize;
        IsRecoveredLane = false;
        IsWholeValueCopy = false;
        IsExactWidthView = false;
        PreserveWholeCopyOnAlias = false;
        ResolutionGeneration = 0;
    }

    /// <summary>
    /// True when this operand carries no base, no index and no scale — i.e. it is a plain numeric literal.
    /// </summary>
    public bool IsConstant => Base == null && Index == null && Scale == 0;

    /// <summary>
    /// What the address is based on: a fixed address, the stack pointer (rsp), or another value.
    /// </summary>
    public Cpp2IL.Core.Analysis.MemoryBaseKind BaseKind => Base switch
    {
        null when Index == null => Cpp2IL.Core.Analysis.MemoryBaseKind.Absolute,
        Register { Name: "rsp" } or LocalVariable { Register.Name: "rsp" } => Cpp2IL.Core.Analysis.MemoryBaseKind.Stack,
        _ => Cpp2IL.Core.Analysis.MemoryBaseKind.Value,
    };

    /// <summary>
    /// The offset from the stack pointer, for a stack-based operand.
    /// </summary>
    public long Stack => Addend;

    /// <summary>
    /// The storage a based address names, resolved against a candidate base type on demand; null for an
    /// address without a base.
    /// </summary>
    public Lazy<ManagedStorage>? Type
    {
        get
        {
            if (Base == null)
                return null;
            var (addend, size) = (Addend, ValueSize);
            return new(() => new ManagedStorage(addend, size));
        }
    }

    /// <summary>
    /// Example: base rbx, addend 0x10, index rcx, scale 4 and size 8 prints "[rbx+10+rcx*4]:8". A
    /// lone addend of -0x10 prints "[-10]".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder("[");
        var wroteTerm = false;

        if (Base != null)
        {
            builder.Append(Base);
            wroteTerm = true;
        }

        if (Addend != 0)
        {
            // A leading positive addend gets no sign, while a negative one always shows its minus.
            if (wroteTerm || Addend < 0)
                builder.Append(Addend > 0 ? '+' : '-');

            builder.Append($"{Math.Abs(Addend):X}");
            wroteTerm = true;
        }

        if (Index != null)
        {
            if (wroteTerm)
                builder.Append('+');

            builder.Append(Index);

            // Scales of 0 and 1 are both left out of the text.
            if (Scale > 1)
            {
                builder.Append('*');
                builder.Append(Scale);
            }
        }

        builder.Append(']');

        if (ValueSize > 0)
            builder.Append(':').Append(ValueSize);

        return builder.ToString();
    }
}

public struct StackAddress(int offset)
{
    public int Offset = offset;

    public override string ToString()
    {
        // Offsets print in hexadecimal with an explicit minus for negatives, e.g. -32 becomes
        // "&stack[-20]".
        return "&stack[" + (Offset < 0 ? "-" + (-Offset).ToString("X") : Offset.ToString("X")) + "]";
    }
}
