/*
 * What a memory operand's address is based on: a fixed address, the stack pointer (a frame slot)
 * or another value.
 */
namespace Cpp2IL.Core.Analysis;

public enum MemoryBaseKind
{
    Absolute,
    Stack,
    Value,
}
