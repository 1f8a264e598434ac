/*
 * Inspects the arguments of a call that dispatch recovery is about to rebuild, and reports hazards
 * that make a direct managed argument unsafe to use. The hazards are a compared out value that
 * native code only zero- or sign-extended from a narrower width, a stack slot that shares its
 * offset with another address-taken slot written through its address, and a value with no typed
 * producer. Most walks go back through copies, using either the caller's definitions map or a scan
 * of graph.Instructions for rows whose Destination is the local. IsWrittenThroughItsAddress, with
 * Matches, is the shared test behind the frame-alias check and parameter-home resolution.
 * IsolateFrameZeroInitializers is the only method here that edits the graph.
 */
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// For each by-ref parameter whose argument is the address of a stack-offset local, this finds
    /// comparisons that read a local at that same offset, then walks the compared locals back
    /// through copies. Example: an out long has size 8, and a compared value defined by movzx from
    /// a byte reports width 1; since 1 &lt; 8, the method returns true.
    /// </summary>
    static bool HasNarrowComparedOutValue(MethodAnalysisContext target, List<object> arguments, Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions, MethodAnalysisContext method)
    {
        // Without a method there is no binary pointer size and no frame-width table to consult, so
        // nothing is reported.
        if (method == null)
            return false;
        for (var index = 0; index < target.Parameters.Count; index++)
        {
            // Parameter i is paired with arguments[i + 1]; arguments[0] is never matched to a
            // parameter.
            if (target.Parameters[index].ParameterType is not ByRefTypeAnalysisContext parameterType || arguments[index + 1] is not AddressOfOperand address || address.Value is not LocalVariable storage)
                continue;
            if (!ValueTypeStackBufferRecovery.TryGetStackOffset(storage, out var offset))
                continue;
            var size = X64CallingConventionResolver.GetValueTypeSize(parameterType.ElementType, (int)method.AppContext.Binary.PointerSize);
            // The whole graph is rescanned for every qualifying parameter, so the cost grows with
            // parameters times rows.
            foreach (var use in graph.Instructions.Where(row => row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEquals or OpCode.CheckLess or OpCode.CheckGreater or OpCode.CheckLessOrEqual or OpCode.CheckGreaterOrEqual))
            {
                // Operand 0 of a comparison row is left out of the inputs that are matched against
                // the slot.
                var uses = use.Operands.Skip(1).ToArray();

                // Aliases are resolved only for this offset test; the walk below starts from the
                // raw local operands.
                if (!uses.Any(input => ResolveAlias(input, definitions) is LocalVariable local && ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var candidate) && candidate == offset))
                    continue;

                var pending = new Stack<LocalVariable>(uses.OfType<LocalVariable>());
                var visited = new HashSet<LocalVariable>();
                while (pending.Count > 0)
                {
                    var current = pending.Pop();
                    // The visited set stops a copy cycle from looping, and a local with no
                    // recorded definition ends that branch.
                    if (!visited.Add(current) || !definitions.TryGetValue(current, out var definition))
                        continue;
                    // Definitions that carry a NumericConversion are neither tested nor followed.
                    if (definition.NumericConversion.HasValue)
                        continue;

                    var extension = NativeExtensionWidth(method, definition);
                    if (extension > 0 && extension < size)
                        return true;

                    // A copy from a stack slot whose recorded access width for operand 1 is
                    // narrower than the element also counts as a narrow read.
                    if (definition is { OpCode: OpCode.Move, Operands: [_, LocalVariable slot] } && ValueTypeStackBufferRecovery.TryGetStackOffset(slot, out _) && method.FrameAccessWidths.TryGetValue((definition, 1), out var moveWidth) && moveWidth > 0 && moveWidth < size)
                        return true;

                    if (definition.OpCode is OpCode.Move or OpCode.NumericConversion)
                        foreach (var operand in definition.Operands.Skip(1).OfType<LocalVariable>())
                            pending.Push(operand);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the byte width of an extension's source: the recorded WidthExtension if present,
    /// otherwise the width from re-decoding the native instruction at the row's address.
    /// Non-extensions give 0.
    /// </summary>
    static int NativeExtensionWidth(MethodAnalysisContext method, Instruction row)
    {
        if (row.WidthExtension is { } recorded)
            return recorded.Item3;
        // Address 0 means the row has no native instruction to decode.
        if (row.Address == 0)
            return 0;

        // Each call iterates the method's native code again to find the single instruction at this
        // address.
        var instruction = X86Utils.Iterate(method).FirstOrDefault(instruction => instruction.IP == row.Address);
        return instruction.Mnemonic is Iced.Intel.Mnemonic.Movzx or Iced.Intel.Mnemonic.Movsx or Iced.Intel.Mnemonic.Movsxd ? (instruction.Op1Kind == Iced.Intel.OpKind.Memory ? Iced.Intel.MemorySizeExtensions.GetSize(instruction.MemorySize) : Iced.Intel.RegisterExtensions.GetSize(instruction.Op1Register)) : 0;
    }

    /// <summary>
    /// True when the argument, or a copy it comes from, is a stack slot whose offset also belongs
    /// to a different address-taken local that is written through its address. A read of the
    /// argument could then miss that write.
    /// </summary>
    static bool HasStaleFrameAlias(object argument, Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Homes are every local whose address appears as an operand anywhere in the graph.
        var homes = graph.Instructions.SelectMany(row => row.Operands).OfType<AddressOfOperand>().Select(address => address.Value).OfType<LocalVariable>().Distinct().ToArray();
        var pending = new Stack<object>();
        var visited = new HashSet<LocalVariable>();
        pending.Push(argument);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current is not LocalVariable local || !visited.Add(local))
                continue;
            if (ValueTypeStackBufferRecovery.TryGetStackOffset(local, out var offset) && homes.Any(home => !ReferenceEquals(home, local) && ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var homeOffset) && homeOffset == offset && IsWrittenThroughItsAddress(home, graph)))
                return true;
            if (definitions.TryGetValue(local, out var definition) && definition.OpCode is OpCode.Move or OpCode.NumericConversion)
                foreach (var operand in definition.Operands.Skip(1))
                    pending.Push(operand);
        }

        return false;
    }

    /// <summary>
    /// For each address-of argument on a stack slot, rewrites every Move into a local at that
    /// offset whose source was set by a two-operand Move of a zero literal, so the store uses the
    /// literal directly. Example: with t = 0 and stack_10 = t, the store becomes stack_10 = 0.
    /// </summary>
    internal static void IsolateFrameZeroInitializers(IEnumerable<object> arguments, Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        foreach (var address in arguments.OfType<AddressOfOperand>())
        {
            if (address.Value is not LocalVariable home || !ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var offset))
                continue;

            foreach (var store in graph.Instructions)
                if (store is { OpCode: OpCode.Move, Operands: [LocalVariable destination, LocalVariable source] } && ValueTypeStackBufferRecovery.TryGetStackOffset(destination, out var destinationOffset) && destinationOffset == offset && definitions.TryGetValue(source, out var zero) && zero is { OpCode: OpCode.Move, Operands.Count: 2 } && IsZeroLiteral(zero.Operands[1]))
                    store.Operands[1] = zero.Operands[1];
        }
    }

    /// <summary>
    /// True when any value feeding the argument lacks a typed origin. Locals marked IsThis and
    /// parameter locals end their branch without a finding.
    /// </summary>
    static bool HasUntypedProducer(object argument, Graphs.ISILControlFlowGraph graph)
    {
        var seen = new HashSet<LocalVariable>();
        var pending = new Stack<object>();
        pending.Push(argument);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            // The field's size is computed with a fixed pointer size of 8. Example: an 8-byte
            // access of an int field (size 4) is reported.
            if (current is FieldReference { Access: { } access } andThen && access.Item2 > X64CallingConventionResolver.GetValueTypeSize(andThen.Field.FieldType, 8))
                return true;
            if (current is not LocalVariable local || !seen.Add(local) || local.IsThis || local.ParameterIndex >= 0)
                continue;
            var producers = graph.Instructions.Where(row => row.Destination == local).ToArray();
            // A non-parameter local that no row writes has no producer to vouch for its type.
            if (producers.Length == 0)
                return true;
            foreach (var producer in producers)
            {
                // Calls whose first operand is neither a resolved method nor a string, and all
                // indirect calls, give values of unknown type.
                if (producer.OpCode == OpCode.IndirectCall || producer.OpCode == OpCode.Call && producer.Operands[0] is not (MethodAnalysisContext or string))
                    return true;
                if (producer.OpCode is OpCode.Move or OpCode.NumericConversion or OpCode.SignExtend or OpCode.ZeroExtend or OpCode.ExtendThenLoad or OpCode.MemoryLoad or OpCode.MemoryLoadSigned or OpCode.MemoryLoadZeroExtended or OpCode.Truncate or OpCode.BitCast)
                {
                    // An untyped local is acceptable only when it is filled by a plain Move of a
                    // numeric literal.
                    if (local.Type == null && !(producer is { OpCode: OpCode.Move, Operands: [_, var literal] } && literal.IsNumeric()))
                        return true;
                    foreach (var next in producer.Operands.Skip(1))
                        pending.Push(next);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a stack_ local back to a single this or parameter local when every definition path,
    /// through phis, ends in a Move from that same local. Otherwise the argument is returned
    /// unchanged. Example: stack_8 = phi(a, b), where a = arg1 and b = arg1, gives arg1; if b =
    /// arg2, the argument comes back as it was.
    /// </summary>
    static object ResolveParameterHome(object argument, Graphs.ISILControlFlowGraph graph)
    {
        if (argument is not LocalVariable local || local.IsThis || local.ParameterIndex >= 0 || !local.Register.Name.StartsWith("stack_", StringComparison.Ordinal))
            return argument;
        LocalVariable resolved = null;
        var seen = new HashSet<LocalVariable>();
        var pending = new Stack<LocalVariable>();
        pending.Push(local);
        while (pending.Count > 0)
        {
            local = pending.Pop();
            if (!seen.Add(local))
                continue;

            var definitions = graph.Instructions.Where(row => row.Destination == local).ToList();
            // Zero definitions, or more than one, make the home ambiguous.
            var definition = definitions is [var only] ? only : null;
            if (definition == null) return argument;
            if (definition.OpCode == OpCode.Phi)
            {
                foreach (var source in definition.Operands.Skip(1))
                {
                    // A non-local phi input, such as a literal, cannot lead to a parameter.
                    if (source is not LocalVariable incoming)
                        return argument;
                    pending.Push(incoming);
                }

                continue;
            }

            if (definition is { OpCode: OpCode.Move, Operands: [_, LocalVariable home] } && (home.IsThis || home.ParameterIndex >= 0) && (resolved == null || resolved == home))
            {
                resolved = home;
                continue;
            }

            return argument;
        }

        // If any local on the resolved paths is written through its address, its value may differ
        // from the parameter, so the original argument is kept.
        return resolved == null || seen.Any(value => IsWrittenThroughItsAddress(value, graph)) ? argument : resolved;
    }

    /// <summary>
    /// First pass: Moves that store the local's address into another local make that local a
    /// carrier, and any other use of the address returns true at once. The loop then adds every
    /// copy of the local or of a carrier to the carriers. The last pass returns true for any
    /// remaining use of these locals that is not a copy source, a Move's memory source, or the
    /// row's own destination, including a memory base or index.
    /// </summary>
    static bool IsWrittenThroughItsAddress(LocalVariable local, Graphs.ISILControlFlowGraph graph)
    {
        var carriers = new HashSet<LocalVariable>();
        foreach (var row in graph.Instructions)
        {
            if (row is { OpCode: OpCode.Move, Operands: [LocalVariable carrier, AddressOfOperand { Value: LocalVariable address }] } && address == local)
            {
                carriers.Add(carrier);
                continue;
            }

            if (row.Operands.Any(value => value is AddressOfOperand { Value: LocalVariable taken } && taken == local))
                return true;
        }

        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var row in graph.Instructions)
                if (row.OpCode is OpCode.Move or OpCode.NumericConversion && row.Destination is LocalVariable destination && !carriers.Contains(destination) && row.Operands.Skip(1).Any(value => Matches(value, local, carriers, false)))
                    changed = carriers.Add(destination);
        }

        foreach (var row in graph.Instructions)
        for (var index = 0; index < row.Operands.Count; index++)
        {
            var operand = row.Operands[index];
            var address = row.OpCode is OpCode.Move or OpCode.NumericConversion && row.Destination is LocalVariable && index > 0 && operand is LocalVariable;
            var move = row.OpCode == OpCode.Move && index == 1 && operand is MemoryOperand;
            var assignment = operand is LocalVariable && operand == row.Destination;
            if (!address && !move && !assignment && Matches(operand, local, carriers, true))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A local matches when it is the target local, a carrier, or a local whose OwnedStorage is a
    /// carrier. Memory operands match on their base or index only when includeMemory is set.
    /// </summary>
    static bool Matches(object value, LocalVariable local, ISet<LocalVariable> carriers, bool includeMemory) => value switch
    {
        LocalVariable { OwnedStorage: { } owner } operand => carriers.Contains(operand) || carriers.Contains(owner) || Equals(operand, local),
        LocalVariable operand => carriers.Contains(operand) || Equals(operand, local),
        MemoryOperand operand when includeMemory => (operand.Base is LocalVariable baseLocal && (carriers.Contains(baseLocal) || baseLocal.OwnedStorage is { } owner && carriers.Contains(owner) || Equals(baseLocal, local))) || (operand.Index is LocalVariable index && (carriers.Contains(index) || index.OwnedStorage is { } indexOwner && carriers.Contains(indexOwner) || Equals(index, local))),
        _ => false
    };

    /// <summary>
    /// Accepts a read-timing-preserving Move of a field from a value-type local whose only producer
    /// is a Call returning exactly that type. The Call must come before the first dispatch row,
    /// with only local Moves between it and the row.
    /// </summary>
    internal static bool IsIndependentEntryCapture(Graphs.ISILControlFlowGraph graph, Graphs.Block block, int firstDispatch, Instruction row)
    {
        if (firstDispatch < 0 || !block.Instructions.Contains(row) || !row.PreservesReadTiming || row.OpCode != OpCode.Move || row.Operands is not [LocalVariable, FieldReference { Parent: null, Local: { } owner, Origin: { } access } andThen] || !ReferenceEquals(access.Base, owner) || access.Index != null || owner.Type is not { IsValueType: true } valueType || !ReferenceEquals(andThen.Field.DeclaringType, valueType))
            return false;

        var producer = graph.Instructions.Where(instruction => instruction.Destination == owner).ToArray();
        if (producer is not [{ OpCode: OpCode.Call, Operands: [MethodAnalysisContext { ReturnType: var returned }, ..] } call] || !ReferenceEquals(returned, valueType))
            return false;

        // IndexOf gives -1 when the Call sits in another block, which the final test handles.
        var dispatch = block.Instructions.IndexOf(call);
        if (dispatch >= firstDispatch)
            return false;

        // When the Call is in another block, it must be the last row of the single non-exceptional
        // predecessor, and this block must be that predecessor's only successor. Example: with
        // dispatch = -1 and the row at index 3, Skip(0).Take(3) checks rows 0 to 2.
        return (dispatch >= 0 || block.Predecessors.Count == 1 && block.Predecessors[0].Successors.Count == 1 && !graph.IsExceptionalEdge(block.Predecessors[0], block) && block.Predecessors[0].Instructions.LastOrDefault() == call) && block.Instructions.Skip(dispatch + 1).Take(block.Instructions.IndexOf(row) - dispatch - 1).All(i => i.OpCode == OpCode.Move && i.Destination is LocalVariable);
    }
}
