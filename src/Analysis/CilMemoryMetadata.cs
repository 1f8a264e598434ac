/*
 * ValueModelMode is a bit-flag set, so its options combine, and Off (zero) means none is set.
 */
using System;

namespace Cpp2IL.Core.Analysis;

public enum CilOperandKind
{
    Unknown,
    Integer,
    Floating,
    Reference,
    Invalid = Unknown
}

[Flags]
public enum ValueModelMode
{
    Off = 0,
    Observe = 1,
    Calls = 2,
    Scalar = 4,
    Aggregates = 8,
    // Names of the two modes that leave output untouched (off, observe) as some passes spell them.
    None = Off, Default = Off, Lifted = Off, Unknown = Off, Mono = Off, Metadata = Off,
    Verifiable = Observe, IL = Observe, New = Observe, ExplicitLocations = Observe, Heap = Observe, Mono2023 = Observe, Hybrid = Observe
}
