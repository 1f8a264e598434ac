/*
 * Rewrites calls to native dispatch helpers into direct calls on the interface method they resolve
 * to. RunStandaloneHelperCalls walks each Call whose numeric target is accepted by dispatches and
 * skips helpers whose result only feeds a delegate (ResolvesADelegateTargetOnly, backed by
 * BuildCopyGraph). It then finds the interface type, slot and receiver among the aliased arguments
 * and replaces the instruction's opcode and operands in place, reporting each refused call through
 * Probe with a reason. CanPublishNamedHelperArguments gates interfaces that need argument proof.
 * TryFillStackSingleArguments, with IsStackSingleValue and HasStackSingleProducer, handles (int,
 * float) targets.
 */
using LibCpp2IL.BinaryStructures;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class InterfaceDispatchRecovery
{
    /// <summary>
    /// Returns true when at least one call was rewritten. Refused calls are left untouched apart
    /// from the Probe record, and a null result local's Type may already have been filled.
    /// </summary>
    public static bool RunStandaloneHelperCalls(MethodAnalysisContext currentMethod,
        Func<ulong, bool>? dispatches = null, Func<ulong, bool>? forwardsStackSingle = null)
    {
        // Without a caller-supplied test, an address counts as a dispatch helper when
        // NativeCallUtils.ReadsSlotArgument accepts it for this method.
        dispatches ??= address => NativeCallUtils.ReadsSlotArgument(currentMethod, address);
        var graph = currentMethod.ControlFlowGraph!;
        var definitions = BuildUniqueDefinitionMap(graph);
        // Built on first use by ResolvesADelegateTargetOnly and reused for every later call in
        // this method.
        Dictionary<LocalVariable, List<LocalVariable>>? copies = null;
        bool changed = false;
        foreach (var instruction in graph.Instructions)
        {
            // Five operands means target, result slot and at least three arguments. An already
            // resolved MethodAnalysisContext target is not a helper address.
            if (instruction.OpCode != OpCode.Call || instruction.Operands.Count < 5
                || instruction.Operands[0] is MethodAnalysisContext
                || !instruction.Operands[0].IsNumeric() || !dispatches(Convert.ToUInt64(instruction.Operands[0]))) continue;
            if (ResolvesADelegateTargetOnly(graph, instruction, ref copies, currentMethod))
            {
                Probe(currentMethod, instruction, "delegate-target", "-");
                continue;
            }
            // Operands 0 and 1 are dropped, so all indexes below count from the first helper
            // argument.
            var operands = instruction.Operands.Skip(2).ToList();
            var resolved = operands.Select(operand => ResolveAlias(operand, definitions)).ToList();
            var interfaceType = resolved.OfType<TypeAnalysisContext>().FirstOrDefault(type => type.IsInterface);
            var slot = resolved.FirstOrDefault(IsInteger);
            var receiverIndex = resolved.FindIndex(operand =>
                (operand is FieldReference || operand is LocalVariable { IsMethodInfo: false }) && CanBeReceiver(operand));
            // FindIndex gives -1 when the interface is absent, so the + 1 makes 0 mean "none" and
            // otherwise points just past the interface.
            var interfaceIndex = resolved.FindIndex(operand => ReferenceEquals(operand, interfaceType)) + 1;
            // An 8-byte memory read right after the interface, taken from a local that can be a
            // receiver, wins over a later receiver. For example, resolved [2, IFoo, [rbx], x]
            // gives interfaceIndex 2, which replaces receiverIndex 3.
            if (interfaceIndex > 0 && (receiverIndex < 0 || interfaceIndex < receiverIndex) && interfaceIndex < resolved.Count
                && resolved[interfaceIndex] is MemoryOperand pointerField
                && pointerField.ValueSize == 8 && operands[interfaceIndex] is LocalVariable pointerReceiver && !pointerReceiver.IsMethodInfo && CanBeReceiver(pointerReceiver))
                receiverIndex = interfaceIndex;
            if (interfaceType is null || slot is null || receiverIndex < 0)
            {
                // The virtual helper path is tried only when no interface type was found; a
                // missing slot or receiver is reported without it.
                if (interfaceType is null && TryRecoverVirtualHelperCall(currentMethod, instruction, operands, resolved))
                {
                    changed = true;
                    continue;
                }
                Probe(currentMethod, instruction, interfaceType is null ? "no-interface" : slot is null ? "no-slot" : "no-receiver", "-");
                continue;
            }
            if (!TryGetSlot(slot, out var index) || !TryFindInterfaceMethod(interfaceType, index, out var target))
            {
                Probe(currentMethod, instruction, "no-target", interfaceType.Name);
                continue;
            }
            // Interfaces that require argument proof are rewritten only when the receiver and the
            // target's parameter count of following arguments are all nameable from this method.
            if (NamedMethodClassOrigins.RequiresArgumentProof(graph, interfaceType) && !CanPublishNamedHelperArguments(currentMethod, resolved.Skip(receiverIndex).Take(target.Parameters.Count + 1), definitions))
            {
                Probe(currentMethod, instruction, "named-class-argument", target.Name);
                continue;
            }
            // The replacement is built as target, then the result local for non-void targets, then
            // the receiver, then the arguments.
            var replacement = new List<object> { target };
            if (!IsVoid(target))
            {
                if (instruction.Operands[1] is not LocalVariable result) { Probe(currentMethod, instruction, "no-result", target.Name); continue; }
                result.Type ??= target.ReturnType;
                replacement.Add(result);
            }
            // When the receiver resolved to a memory read, the original local is kept, so the call
            // uses the loaded value rather than repeating the load.
            replacement.Add(resolved[receiverIndex] is MemoryOperand ? operands[receiverIndex] : resolved[receiverIndex]);
            // The stack-single path needs layout [slot, interface, receiver, integer, scalar].
            // slot must be the same boxed object as resolved[0], which holds when the first
            // resolved operand is the first integer. If that path fails, the general
            // TryFillArguments is tried.
            if (!(target.Parameters.Any(parameter => IsFloatingPoint(parameter.ParameterType))
                && operands.Count >= 5 && receiverIndex == 2 && resolved[1] == interfaceType && slot == resolved[0]
                && TryFillStackSingleArguments(currentMethod, instruction, target, resolved, replacement, operands[3], operands[4], definitions, forwardsStackSingle))
                && !TryFillArguments(target, resolved, receiverIndex, replacement))
            {
                Probe(currentMethod, instruction, "argument", ArgumentRefusal(target, resolved, receiverIndex));
                continue;
            }
            // The marker string stays as the last operand of the rewritten call.
            replacement.Add("$recovered-dispatch");
            HelperShapeCensus.Record(currentMethod, instruction, target);
            instruction.OpCode = IsVoid(target) ? OpCode.CallVoid : OpCode.CallAndStoreResult;
            instruction.Operands = replacement; changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Depth-first over the operand trees of the arguments. It refuses when any field reached is
    /// not visible from the caller, any memory read is unnameable, or any local is produced by an
    /// indirect or unresolved call.
    /// </summary>
    internal static bool CanPublishNamedHelperArguments(MethodAnalysisContext caller,
        IEnumerable<object> arguments, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var pending = new Stack<object>(arguments);
        var visited = new HashSet<LocalVariable>();
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case FieldReference field:
                    if (!IlGenerator.IsFieldVisibleFrom(field.Field, caller)) return false;
                    if (field.Parent is not null) pending.Push(field.Parent);
                    if (field.Local is not null) pending.Push(field.Local);
                    break;
                case FieldAnalysisContext directField when !IlGenerator.IsFieldVisibleFrom(directField, caller):
                    return false;
                case MemoryOperand memory:
                    if (IsUnnameableFieldRead(memory))
                        return false;
                    // An index-free read at a known offset on a typed base is checked against the
                    // field found at that offset.
                    if (memory.Index is null && OperandType(memory.Base) is { } containerType && MetadataResolver.FindFieldAtOffset(containerType, memory.Addend) is
                        { } resolvedField && !IlGenerator.IsFieldVisibleFrom(resolvedField, caller)) return false;
                    if (memory.Base is not null) pending.Push(memory.Base);
                    if (memory.Index is not null) pending.Push(memory.Index);
                    break;
                case AddressOfOperand address:
                    pending.Push(address.Value);
                    break;
                case LocalVariable local:
                    // Each local is expanded once. A local with no unique definition is accepted
                    // as it is.
                    if (!visited.Add(local) || !definitions.TryGetValue(local, out var instruction)) break;
                    if (instruction.OpCode == OpCode.IndirectCall || instruction.OpCode == OpCode.Call && !(instruction.Operands[0] is MethodAnalysisContext))
                        return false;
                    // Move and Phi sources are followed, so a value merged from several paths is
                    // checked on each of them.
                    if (instruction.OpCode is OpCode.Move or OpCode.Phi)
                        foreach (var operand in instruction.Operands.Skip(1)) pending.Push(operand);
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Appends the integer and float arguments for a void instance target taking exactly (I4, R4).
    /// It succeeds only when the integer is int-typed, the scalar is a readable 4-byte constant, an
    /// R4 value or literal int 0, the helper forwards that float, and both values have a proven
    /// producer.
    /// </summary>
    internal static bool TryFillStackSingleArguments(MethodAnalysisContext currentMethod, Instruction call,
        MethodAnalysisContext target, List<object> resolved, List<object> operands, object capturedInteger,
        object capturedScalar, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Func<ulong, bool>? forwards,
        Func<MemoryOperand, bool>? readOnly = null, Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad = null,
        Func<Instruction, LocalVariable, bool>? zeroProducer = null)
    {
        if (call.Operands.Contains("$tail-call-candidate") || target.IsStatic
            || target.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID
            || target.Parameters.Count != 2
            || target.Parameters[0].ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
            || target.Parameters[1].ParameterType.Type != Il2CppTypeEnum.IL2CPP_TYPE_R4 || resolved.Count < 5)
            return false;
        // resolved[3] is the resolved form of capturedInteger in the layout
        // RunStandaloneHelperCalls passes in.
        var receiver = resolved[3];
        var scalar = capturedScalar;
        var aliases = new HashSet<LocalVariable>();
        // Only non-converting moves are followed, because a numeric conversion changes what the
        // bits mean as a float.
        while (scalar is LocalVariable alias && aliases.Add(alias) && definitions.TryGetValue(alias, out var move)
            && move.OpCode == OpCode.Move && !move.NumericConversion.HasValue && move.Operands.Count == 2)
            scalar = move.Operands[1];

        var receiverType = receiver is LocalVariable receiverLocal ? receiverLocal.Type
            : receiver is FieldReference receiverField ? receiverField.Field.FieldType
            : receiver is FieldAnalysisContext { IsStatic: true } receiverFieldContext ? receiverFieldContext.FieldType
            : null;
        var scalarType = scalar is LocalVariable scalarLocal ? scalarLocal.Type
            : scalar is FieldReference scalarField ? scalarField.Field.FieldType
            : scalar is FieldAnalysisContext { IsStatic: true } scalarFieldContext ? scalarFieldContext.FieldType
            : null;
        // && binds tighter than ||: the integer must be an int literal or I4-typed, and the scalar
        // must pass the single-value test or be literal 0.
        if (receiver is not int && receiverType?.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
            || !(IsStackSingleValue(scalar, memory => readOnly?.Invoke(memory) ?? ConstantMemoryRead.IsNameable(memory, currentMethod.AppContext.Binary))
                || scalar is int and 0)
            || IsUnnameableFieldRead(receiver))
        {
            if (LayoutProbe.Enabled) LayoutProbe.RecordNote("stack-single-arg", [receiver.GetType().Name + "/" + receiverType?.Name, scalar.GetType().Name + "/" + scalarType?.Name, currentMethod.DeclaringType?.Name ?? "-", currentMethod.Name]);
            return false;
        }
        var address = Convert.ToUInt64(call.Operands[0]);
        if (!(forwards?.Invoke(address) ?? NativeInterfaceFloatInvoker.Matches(currentMethod.AppContext, address)))
            return false;
        // For a local or field scalar the captured operand is passed and its inferred type applied
        // later. A constant memory read or int 0 is passed as its value.
        var typeTransport = scalar is not (MemoryOperand or int and 0);
        if (!HasStackSingleProducer(currentMethod, capturedScalar, call, definitions, capturedInteger, constantLoad, target.Parameters[1].ParameterType, typeTransport, zeroProducer))
            return false;
        operands.Add(capturedInteger);
        // An int 0 scalar becomes 0f, so the R4 parameter receives a float literal.
        operands.Add(typeTransport ? capturedScalar : scalar is int ? 0f : scalar);
        return true;
    }

    /// <summary>
    /// A constant 4-byte memory read is judged only by readOnly; any other value must be a float
    /// literal or an R4-typed local, field reference or static field.
    /// </summary>
    internal static bool IsStackSingleValue(object value, Func<MemoryOperand, bool> readOnly)
    {
        if (value is MemoryOperand memory && memory.IsConstant && memory.ValueSize == 4) return readOnly(memory);
        var type = value is LocalVariable local ? local.Type
            : value is FieldReference field ? field.Field.FieldType
            : value is FieldAnalysisContext { IsStatic: true } directField ? directField.FieldType
            : null;
        return (value is float || type?.Type == Il2CppTypeEnum.IL2CPP_TYPE_R4) && !IsUnnameableFieldRead(value);
    }

    /// <summary>
    /// Proves that the integer, when given, and then the float have producers that reach the
    /// consumer. Both proofs share their visited, capture and type records, and nothing is changed
    /// unless both succeed.
    /// </summary>
    internal static bool HasStackSingleProducer(MethodAnalysisContext method, object operand, Instruction consumer,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions, object? integer = null, Func<Instruction, LocalVariable, MemoryOperand, bool>? constantLoad = null,
        TypeAnalysisContext? singleType = null, bool typeTransport = true, Func<Instruction, LocalVariable, bool>? zeroProducer = null)
    {
        var graph = method.ControlFlowGraph!;
        var rows = graph.Instructions;
        // Maps each instruction to its block so that the proofs can make dominance queries per
        // instruction.
        var blocks = graph.Blocks.SelectMany(block => block.Instructions.Select(row => (row, block))).ToDictionary(pair => pair.row, pair => pair.block);
        var dominance = DominatorInfo.ForDominanceQueries(graph);
        var visiting = new HashSet<LocalVariable>();
        var captures = new HashSet<Instruction>();
        var stackTypes = new Dictionary<LocalVariable, TypeAnalysisContext>();

        if (integer is not null && !ProveStackInteger(integer, consumer, method, definitions, rows, blocks, dominance, visiting, captures, stackTypes, singleType, constantLoad, zeroProducer)) return false;
        if (!ProveStackSingle(operand, consumer, method, definitions, rows, blocks, dominance, visiting, captures, stackTypes, singleType, constantLoad, zeroProducer)) return false;
        // Captured loads are marked to keep their read timing. Locals get their inferred stack
        // types only when typeTransport is set.
        foreach (var row in captures) row.PreservesReadTiming = true;
        if (typeTransport) foreach (var (local, type) in stackTypes) local.Type = type;
        return true;
    }

    /// <summary>
    /// True when the call result is used as a delegate target, either recorded in
    /// DelegateTargetLookups or passed as operand 3 of a delegate construction. It is false at once
    /// if the result, or a pointer loaded from it, is the target of an indirect call or jump.
    /// </summary>
    private static bool ResolvesADelegateTargetOnly(ISILControlFlowGraph graph, Instruction call,
        ref Dictionary<LocalVariable, List<LocalVariable>>? copies, MethodAnalysisContext? currentMethod = null)
    {
        if (call.Operands.Count < 2 || call.Operands[1] is not LocalVariable result) return false;
        var named = DelegateTargetLookups.TryGetValue(call, out var _);
        copies ??= BuildCopyGraph(graph.Instructions);
        var alias = CopyClosure(result, copies);
        var pointer = new HashSet<LocalVariable>();
        // Locals loaded from memory based on any alias of the result, together with their copies,
        // count as pointers taken from it.
        foreach (var move in graph.Instructions)
            if (move.OpCode == OpCode.Move && move.Operands.Count == 2 && move.Operands[0] is LocalVariable loaded
                && move.Operands[1] is MemoryOperand { Base: LocalVariable receiver } && alias.Contains(receiver))
                pointer.UnionWith(CopyClosure(loaded, copies));
        var certain = named;
        foreach (var consumer in graph.Instructions)
        for (var index = 0; index < consumer.Operands.Count; index++)
        {
            var value = consumer.Operands[index] is LocalVariable direct && pointer.Contains(direct) || consumer.Operands[index] is MemoryOperand { Base: LocalVariable entry } && alias.Contains(entry);
            // An operand that is the instruction's own destination is a write, not a use, and is
            // ignored.
            if (!value || consumer.Destination == consumer.Operands[index]) continue;
            if (consumer.OpCode is OpCode.IndirectCall or OpCode.IndirectJump) { if (index == 0) return false; continue; }
            if (index == 3 && IsDelegateConstruction(consumer)) certain = true;
        }
        if (certain && DelegateTargetProbe && currentMethod != null)
        { Logger.InfoNewline(string.Join('\t', ["delegatetargetonly", named ? "named" : "operand", "0x" + call.Address.ToString("x"), currentMethod.DeclaringType?.DeclaringAssembly.Name, currentMethod.FullName]), "DelegateTarget"); }
        return certain;
    }

    private static bool IsDelegateConstruction(Instruction instruction) =>
        instruction.OpCode == OpCode.NewDelegate || instruction.OpCode is OpCode.Call or OpCode.CallAndStoreResult
            && (instruction.Operands.FirstOrDefault() as MethodAnalysisContext)?.Name == ".ctor"
            && (instruction.Operands.FirstOrDefault() as MethodAnalysisContext)?.DeclaringType is { } type
            && ObjectConstructionRecovery.IsDelegateType(type);

    /// <summary>
    /// Keyed by each local read in operands from index 1 of a Move or Phi, listing the operand-0
    /// locals written from it, so each edge runs from a value to its copies.
    /// </summary>
    private static Dictionary<LocalVariable, List<LocalVariable>> BuildCopyGraph(List<Instruction> instructions)
    {
        var result = new Dictionary<LocalVariable, List<LocalVariable>>();
        foreach (var instruction in instructions)
            if (instruction.OpCode is OpCode.Move or OpCode.Phi && instruction.Operands.Count >= 2
                && instruction.Operands[0] is LocalVariable source)
                foreach (var target in instruction.Operands.Skip(1).OfType<LocalVariable>())
                {
                    if (!result.TryGetValue(target, out var sources)) result[target] = sources = [];
                    sources.Add(source);
                }
        return result;
    }
}
