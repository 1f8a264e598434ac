/*
 * Records for native call operands: a named, numbered and versioned register, a wrapper around
 * another operand, or a memory access built from optional base and index operands.
 */
namespace Cpp2IL.Core.Analysis;

public abstract record NativeCallOperand;

public sealed record CallRegister(string Name, int Number, int Version) : NativeCallOperand;

public sealed record CallAddress(NativeCallOperand Value) : NativeCallOperand;

public sealed record CallMemory(NativeCallOperand? Base, NativeCallOperand? Index, long Displacement,
    int Scale, int Width) : NativeCallOperand;
