/*
 * Walks every block of a method's control-flow graph looking for void calls to instance value-type
 * constructors whose receiver is the address of a return-buffer local. Each candidate passes
 * ordered checks: the types differ and no parameter is by-ref or pointer, the constructed type has
 * a known inline size, the buffer's address is taken nowhere else, a whole-width zero store
 * precedes the call, and a straight tail of moves ends in a return. When all checks pass, the
 * clear, the call receiver and every recorded whole load are pointed at one new local of the
 * constructed type.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces a caller return-buffer local that a value-type constructor initialises in place
/// with a new local of the constructed type, when the buffer's own type differs from it.
/// The buffer must be cleared whole just before the call, passed only as the constructor's
/// receiver, and afterwards only read whole on a straight path ending in a return; otherwise
/// ISIL is left untouched and the reason is kept in <see cref="LastRefusal"/>.
/// </summary>
internal static class ValueTypeConstructorStorageRecovery
{
    /// <summary>
    /// Each thread keeps its own value. Run resets it to "constructor-shape", and the shape checks
    /// leave it unchanged, so afterwards it names the outcome of the last candidate that reached
    /// the size check.
    /// </summary>
    [ThreadStatic]
    internal static string? LastRefusal;

    /// <summary>
    /// Returns true if at least one call was rewritten. Edits replace operands in place, so each
    /// block's instruction list keeps its length while it is scanned.
    /// </summary>
    public static bool Run(Model.Contexts.MethodAnalysisContext method) {
        LastRefusal = "constructor-shape";
        var graph = method.ControlFlowGraph;
        var changed = false;
        foreach (var block in graph.Blocks) {
            var instructions = block.Instructions.ToArray();
            for (var callIndex = 0; callIndex < instructions.Length; callIndex++) {
                var call = instructions[callIndex];
                // Operand 0 is the constructor and operand 1 is the receiver, which must be the
                // address of a return-buffer local.
                if (call.OpCode != OpCode.CallVoid || call.Operands is not { Count: >= 2 } ||
                    call.Operands[0] is not MethodAnalysisContext { Name: ".ctor", IsStatic: false, DeclaringType: { IsValueType: true } constructed } constructor ||
                    call.Operands[1] is not AddressOfOperand { Value: LocalVariable { IsReturnBuffer: true } oldReturnBuffer } returnArgument)
                    continue;

                // Skips the call if the buffer already has the constructed type (compared by
                // FullName), if any constructor parameter is by-ref or a pointer, or if the buffer
                // appears in any later argument.
                if (oldReturnBuffer.Type is not { IsValueType: true } bufferType || bufferType.FullName == constructed.FullName ||
                    constructor.Parameters.Any(parameter => parameter.ParameterType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext) ||
                    call.Operands.Skip(2).Any(operand => Mentions(operand, oldReturnBuffer)))
                    continue;

                int size, align;
                // Sized with the binary's pointer width. The clear and the later loads must match
                // this width exactly; for example, a 16-byte struct needs a 16-byte zero store at
                // offset 0.
                if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(constructed, method.AppContext.Binary.PointerSizeBytes, 0, false, out size, out align) || size <= 0) {
                    LastRefusal = "unknown-size";
                    continue;
                }
                // Any address-of the buffer anywhere in the graph refuses the call, including
                // nested inside memory base or index operands. The one exception is operand 1 of
                // this call.
                if (graph.Instructions.Any(instruction => instruction.Operands.Select((operand, index) => (operand, index))
                    .Any(entry => (!ReferenceEquals(instruction, call) || entry.index != 1) && TakesAddress(entry.operand, oldReturnBuffer)))) {
                    LastRefusal = "address-alias";
                    continue;
                }

                var constructorIndex = block.Instructions.IndexOf(call);
                Instruction? clear = null;
                // Scans backwards from the call, skipping Nops and moves that do not touch the
                // buffer. A non-move stops the search, and the first move that touches the buffer
                // must be the clear.
                for (var candidate = constructorIndex - 1; candidate >= 0; candidate--) {
                    var instruction = block.Instructions[candidate];
                    if (instruction.OpCode == OpCode.Nop) continue;
                    if (instruction.OpCode != OpCode.Move) break;
                    if (!instruction.Operands.Any(operand => Mentions(operand, oldReturnBuffer))) continue;
                    // A clear has exactly two operands: an offset-0 field reference on this buffer
                    // whose native width equals size, and a zero source.
                    if (instruction.Operands is not { Count: 2 } || instruction.Operands[0] is not FieldReference { Offset: 0 } stored ||
                        !ReferenceEquals(stored.Local, oldReturnBuffer) || stored.NativeWidth != size || !IsZero(instruction.Operands[1]))
                        break;
                    clear = instruction;
                    break;
                }
                if (clear is null) {
                    LastRefusal = "whole-clear";
                    continue;
                }

                // After the call, every use of the buffer must be a whole-width load, on a
                // straight-line path of moves and calls that ends in a return.
                var copies = new List<(Instruction Instruction, int OperandIndex)>();
                var seen = new HashSet<Block>();
                var tail = block;
                var start = constructorIndex + 1;
                var ok = true;
                var returns = false;
                // The seen set stops the walk if block successors loop back. The walk ends at a
                // return, at an instruction other than a move or address load, or at a disallowed
                // use of the buffer.
                while (ok && seen.Add(tail)) {
                    for (var position = start; position < tail.Instructions.Count; position++) {
                        var instruction = tail.Instructions[position];
                        if (instruction.OpCode == OpCode.Return) returns = true;
                        else if (instruction.OpCode is not (OpCode.Move or OpCode.LoadAddress)) { ok = false; break; }
                        for (var operandIndex = 0; operandIndex < instruction.Operands.Count; operandIndex++) {
                            if (!Mentions(instruction.Operands[operandIndex], oldReturnBuffer)) continue;
                            // The only allowed use is the source operand of a Move that reads the
                            // buffer whole at offset 0. Its position is kept so it can be
                            // retargeted.
                            if (instruction.OpCode == OpCode.Move && operandIndex == 1 &&
                                instruction.Operands[operandIndex] is FieldReference { Offset: 0 } load &&
                                ReferenceEquals(load.Local, oldReturnBuffer) && load.NativeWidth == size) {
                                copies.Add((instruction, operandIndex));
                                continue;
                            }
                            ok = false;
                            break;
                        }
                        if (!ok || returns) break;
                    }
                    if (!ok || returns) break;
                    // Follows only a lone successor whose only predecessor is this block; any
                    // branch or join refuses the call.
                    if (tail.Successors.Count != 1 || tail.Successors[0].Predecessors.Count != 1) { ok = false; break; }
                    tail = tail.Successors[0];
                    start = 0;
                }
                // The tail must reach a return and read the buffer whole at least once.
                if (!ok || !returns || copies.Count == 0) { LastRefusal = "whole-copy-tail"; continue; }
                var replacementName = "constructed_" + oldReturnBuffer.Name;
                // The new local is named after the buffer, uses a synthetic register with index
                // -1, and has the constructed type. The old buffer stays in Locals.
                var replacementLocal = new LocalVariable(replacementName, new Register(null, replacementName, -1), constructed);
                method.Locals.Add(replacementLocal);
                // The clear now stores to the whole new local rather than to a field reference.
                clear.Operands[0] = replacementLocal;
                call.Operands[1] = new AddressOfOperand(replacementLocal);
                foreach (var (instruction, operandIndex) in copies) instruction.Operands[operandIndex] = replacementLocal;
                changed = true;
                LastRefusal = "accepted";
            }
        }
        return changed;
    }

    /// <summary>
    /// True only for address-of forms: a direct AddressOfOperand, or one nested as a memory
    /// operand's base or index.
    /// </summary>
    private static bool TakesAddress(object operand, LocalVariable local) =>
        operand switch {
            AddressOfOperand address => Mentions(address.Value, local),
            MemoryOperand memory => (memory.Base is not null && TakesAddress(memory.Base, local)) || (memory.Index is not null && TakesAddress(memory.Index, local)),
            _ => false
        };

    /// <summary>
    /// Matches a boxed zero of type int, long, ulong or uint only; a zero of any other type, such
    /// as a byte, does not count.
    /// </summary>
    private static bool IsZero(object? value) => value is 0 or 0L or 0UL or 0u;

    /// <summary>
    /// Searches recursively through address-of values, field-reference parent chains, and memory
    /// base and index operands.
    /// </summary>
    private static bool Mentions(object? operand, LocalVariable local) =>
        operand switch {
            LocalVariable value => ReferenceEquals(value, local),
            AddressOfOperand address => Mentions(address.Value, local),
            FieldReference field => ReferenceEquals(field.Local, local) || (field.Parent is not null && Mentions(field.Parent, local)),
            MemoryOperand memory => (memory.Base is not null && Mentions(memory.Base, local)) || (memory.Index is not null && Mentions(memory.Index, local)),
            _ => false,
        };
}
