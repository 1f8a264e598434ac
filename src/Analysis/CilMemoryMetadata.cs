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
    Reference
}

[Flags]
public enum ValueModelMode
{
    Off = 0,
    Observe = 1,
    Calls = 2,
    Scalar = 4,
    Aggregates = 8
}
