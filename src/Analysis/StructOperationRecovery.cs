/*
 * Rewrites a method's ISIL control-flow graph so that runs of per-field statements on a value-type
 * struct become single whole-value instructions. Run first turns Nullable`1 constructor calls on
 * plain local slots into object constructions. Unless component arithmetic is to be preserved, it
 * then repeats rounds of store-group folding (copy or operator) and operator materialization until
 * a round changes nothing, then folds squared-magnitude sums and finally constructor groups. Each
 * fold gathers its candidates inside one block and checks with IsRegionUndisturbed that nothing
 * between them interferes. It then rewrites instructions in place, turning the absorbed ones into
 * Nops, so block positions stay stable. Definition counts and read lists are rebuilt from the
 * whole graph between phases, and materialization also updates them in place as it rewrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Collapses a struct's per-component work back into whole-value form.
///
/// Native compilers decompose a struct operation into one statement per component — a
/// vector's X, Y and Z each get an add and a store. This pass works on the reduced ISIL
/// graph and recovers whole-struct copies, operator calls, constructor calls and
/// squared-magnitude calls from those component statements.
///
/// Only value types are rewritten, and only when the decomposition is complete.
/// </summary>
public static class StructOperationRecovery {
    /// <summary>
    /// Caps the copy, operator and materialize rounds; a graph that still changes in its eighth
    /// round simply moves on to the magnitude and constructor phases.
    /// </summary>
    private const int MaxFoldRounds = 8;
    /// <summary>
    /// Bounds recursion in TryCollectSumOfSquares; the root add is depth 0, and an add nested more
    /// than eight levels below it makes the whole magnitude fold fail.
    /// </summary>
    private const int MaxSumTreeDepth = 8;

    /// <summary>
    /// Passes the method's own graph, parameter names and locals, with the method itself as owner
    /// so that no operator or constructor is folded into a call to itself; the NativeAliasReplay
    /// result becomes preserveComponentArithmetic.
    /// </summary>
    public static bool Run(MethodAnalysisContext method) =>
        Run(method.ControlFlowGraph, method.Parameters.Select(parameter => parameter.ParameterName),
            method.Locals, method, NativeAliasReplay.PreserveComponentArithmetic(method));

    /// <summary>
    /// Returns true when any phase changed the graph. A null owner disables the IsOwn exclusion,
    /// null parameterNames makes every non-this local a possible store target, and null locals
    /// means recovered locals are created but not registered anywhere.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, IEnumerable<string>? parameterNames = null,
        List<LocalVariable>? locals = null, MethodAnalysisContext? owner = null, bool preserveComponentArithmetic = false) {
        var parameters = new HashSet<string>(parameterNames ?? Array.Empty<string>());
        // The Nullable rewrite runs in every case, including when component arithmetic is
        // preserved and the other phases are skipped.
        var changed = RecoverNullableConstructionCalls(graph, parameters);

        if (preserveComponentArithmetic)
            return changed;

        // Each round can expose new component groups for the next one; the loop stops
        // as soon as a round makes no change.
        for (var pass = 0; pass < MaxFoldRounds; pass++) {
            // Recounted each round because the previous round's folds turned definitions into Nops
            // or calls.
            var counts = CountDefinitions(graph);
            var progress = false;
            foreach (var o in graph.Blocks)
                progress |= RunOnBlock(owner, o, counts, parameters);

            // Reads are gathered after this round's store-group folds, so materialization sees the
            // operands those folds left; it then edits counts and reads in place for the blocks
            // that follow.
            var reads = CollectReads(graph);
            foreach (var v in graph.Blocks)
                progress |= RunMaterializeOnBlock(owner, v, counts, reads, parameters, locals);

            changed |= progress;
            if (!progress)
                break;
        }

        // The magnitude phase runs once, after the rounds, on freshly rebuilt counts and reads.
        var definitionCounts = CountDefinitions(graph);
        var consumerReads = CollectReads(graph);
        foreach (var o in graph.Blocks)
            changed |= RunMagnitudeOnBlock(owner, o, definitionCounts, consumerReads, locals);

        // Counts are rebuilt again because the magnitude fold turned adds, squares and component
        // operations into Nops; the constructor fold needs no read lists.
        definitionCounts = CountDefinitions(graph);
        foreach (var o in graph.Blocks)
            changed |= RunConstructorOnBlock(owner, o, definitionCounts, parameters);

        return changed;
    }

    // A call to Nullable`1<T>::.ctor on a local slot is rewritten to the constructor of the
    // slot's own generic instance and marked as an object construction.
    private static bool RecoverNullableConstructionCalls(ISILControlFlowGraph graph, HashSet<string> parameters) {
        // For CallVoid the operands are [method, receiver, argument], so the receiver sits at 1; a
        // Call also carries its result at 1, moving the receiver to 2. Either way exactly one
        // argument must follow, e.g. a Call [ctor, result, slot, value] has 4 = 2 + 2 operands.
        var changed = false;
        foreach (var instruction in graph.Instructions) {
            var firstArgument = instruction.OpCode == OpCode.CallVoid ? 1 : 2;
            if (instruction.OpCode is not (OpCode.Call or OpCode.CallVoid) || instruction.Operands.Count != firstArgument + 2
                || instruction.Operands[0] is not MethodAnalysisContext { IsStatic: false, Name: ".ctor" } method
                || method.Parameters?.Count != 1)
                continue;

            var argument = instruction.Operands[firstArgument];
            // The receiver may be the slot or its address. `this`, indexed parameters and names in
            // the parameter set are excluded, and the slot's type must be a generic instance of
            // System.Nullable`1 with one argument.
            if ((argument is AddressOfOperand address ? address.Value : argument) is not LocalVariable slot
                || slot.IsThis || slot.ParameterIndex >= 0 || slot.Type is not GenericInstanceTypeAnalysisContext details
                || parameters.Contains(slot.Name) || details.GenericType.Namespace != "System"
                || details.GenericType.Name != "Nullable`1" || details.GenericArguments.Count != 1)
                continue;

            // The target is refined from the receiver. The rewrite goes ahead only when the
            // refined constructor is declared on the slot's own instance type and takes the
            // generic argument, e.g. Nullable<int>::.ctor(int) on a Nullable<int> slot.
            var resolved = IlGenerator.RefineGenericInstanceCallTargetFromReceiver(method, instruction);
            if (resolved.DeclaringType is null || !SameType(resolved.DeclaringType, details)
                || !SameType(resolved.Parameters[0].ParameterType, details.GenericArguments[0]))
                continue;

            var value = instruction.Operands[firstArgument + 1];
            // The new shape [ctor, slot, value, "$object-construction"] is the one the constructor
            // folds also emit; any result operand of an original Call is not carried over.
            instruction.OpCode = OpCode.Call;
            instruction.Operands = [
                resolved, slot,
                value,
                "$object-construction"
            ];
            changed = true;
        }

        return changed;
    }

    // A local assigned once per component is a struct constructor decomposed like any other.
    private static bool RunConstructorOnBlock(MethodAnalysisContext? owner, Block block, IReadOnlyDictionary<LocalVariable, int> definitionCounts, HashSet<string> parameters) {
        var instructions = block.Instructions;
        var changed = false;

        // Every index is tried as the start of a group; after a successful fold the loop jumps
        // past the group's last store.
        for (var start = 0; start < instructions.Count; start++) {
            if (!TryCollectStoreGroup(instructions, start, out var destination, out var stores) ||
                !IsWholeStructStorable(destination!, parameters) ||
                !TryFoldConstructor(owner, instructions, destination!, stores!, definitionCounts))
                continue;

            changed = true;
            // Safe to reuse as a position because Replace edits instructions in place and never
            // removes them.
            start = stores![^1].Index;
        }

        return changed;
    }

    private static bool RunOnBlock(MethodAnalysisContext? owner, Block block, IReadOnlyDictionary<LocalVariable, int> definitionCounts, HashSet<string> parameters) {
        var instructions = block.Instructions;
        var changed = false;

        for (var start = 0; start < instructions.Count; start++) {
            // && binds tighter than ||, so the group is skipped when collection fails, the
            // destination cannot be stored whole, or both folds fail; the operator fold is tried
            // only after the copy fold declines.
            if (!TryCollectStoreGroup(instructions, start, out var destination, out var stores) ||
                !IsWholeStructStorable(destination!, parameters) ||
                !TryFoldCopy(instructions, destination!, stores!) &&
                !TryFoldOperator(owner, instructions, destination!, stores!, definitionCounts))
                continue;

            changed = true;
            start = stores![^1].Index;
        }

        return changed;
    }

    // A struct may be read whole unless it is the method's own `this`.
    private static bool IsWholeStructLoadable(StructLocation source) => source.Reference != null || source.Local?.IsThis != true;

    /// <summary>
    /// A destination reached through a field reference is always storable; a local destination must
    /// be neither `this` nor a name in the parameter set.
    /// </summary>
    private static bool IsWholeStructStorable(StructLocation destination, HashSet<string> parameters) {
        if (destination.Reference != null)
            return true;

        var local = destination.Local;
        if (local == null || local.IsThis)
            return false;

        // A parameter's storage belongs to the caller.
        return !parameters.Contains(local.Name);
    }

    private static bool TryCollectStoreGroup(List<Instruction> instructions, int start, out StructLocation? destination, out List<ComponentStore>? stores) {
        // Starting at a component store, scans forward collecting exactly one store per instance
        // field of the same struct location. For example, stores to v.y, v.x and v.z of a
        // three-field struct, in any order and with pure local writes between them, form a group;
        // a second store to v.x before v.z is seen fails it.
        destination = null;
        stores = null;

        if (!TryGetComponentStore(instructions[start], out var first) ||
            !TryGetStructLocation(first!, out var location))
            return false;

        // A struct with fewer than two instance fields never forms a group.
        var fields = InstanceFields(location!.Type);
        if (fields.Count < 2)
            return false;

        var remaining = new HashSet<string>(fields.Select(field => field.Name));
        // Fields are matched by name against the location's instance fields; the first store must
        // name one of them.
        if (!remaining.Contains(first!.Field.Name))
            return false;

        var result = new List<ComponentStore> { new(start, instructions[start], first) };
        remaining.Remove(first.Field.Name);

        for (var next = start + 1; next < instructions.Count && remaining.Count > 0; next++) {
            var instruction = instructions[next];

            if (TryGetComponentStore(instruction, out var store) && TryGetStructLocation(store!, out var storeLocation) && SameLocation(location, storeLocation!)) {
                // A repeated field fails the whole group rather than being skipped.
                if (!remaining.Remove(store!.Field.Name))
                    return false;

                result.Add(new ComponentStore(next, instruction, store));
                continue;
            }

            // Pure instructions writing a local may sit between the stores; anything
            // else could observe the struct before it is complete.
            if (instruction.OpCode == OpCode.Nop)
                continue;

            // Anything other than a Nop or a pure instruction whose destination is a local ends
            // the search with failure.
            if (!IsPure(instruction.OpCode) || instruction.Destination is not LocalVariable)
                return false;
        }

        // Reaching the end of the block before every field was stored fails the group.
        if (remaining.Count > 0)
            return false;

        destination = location;
        stores = result;
        return true;
    }

    private static bool TryFoldCopy(List<Instruction> instructions, StructLocation destination, List<ComponentStore> stores) {
        // Folds `a.x = b.x; a.y = b.y` into one Move of b into a: each store must read the same
        // field it writes, all from one source location whose type equals the destination's.
        StructLocation? source = null;

        foreach (var store in stores) {
            // The store's value operand; anything other than a field reference rules out a copy.
            if (store.Instruction.Operands[1] is not FieldReference read ||
                !SameField(read.Field, store.Destination.Field) ||
                !TryGetStructLocation(read, out var readLocation))
                return false;

            if (source == null)
                source = readLocation;
            else if (!SameLocation(source, readLocation!))
                return false;
        }

        if (source == null || !SameType(source.Type, destination.Type))
            return false;

        // The span checked runs from the first to the last store, with the stores themselves owned
        // and the source's root local treated as involved.
        if (!IsRegionUndisturbed(instructions, stores[0].Index, stores[^1].Index, stores.Select(s => s.Instruction), destination, [source], Array.Empty<LocalVariable>())) {
            return false;
        }

        // The last store becomes Move [destination, source] and the earlier stores become Nops.
        Replace(stores, OpCode.Move, [destination.Operand, source.Operand]);
        return true;
    }

    private static bool TryFoldOperator(MethodAnalysisContext? owner, List<Instruction> instructions, StructLocation destination, List<ComponentStore> stores, IReadOnlyDictionary<LocalVariable, int> definitionCounts) {
        // Folds `t1 = a.x + b.x; t2 = a.y + b.y; v.x = t1; v.y = t2` into one call v =
        // op_Addition(a, b). Each stored value must be a distinct temporary defined exactly once
        // in the graph, and every defining instruction must use the same operator.
        var firstStore = stores[0].Index;
        var latest = firstStore;
        var operationInstructions = new List<Instruction>();
        var temporaries = new List<LocalVariable>();
        StructLocation? left = null;
        StructLocation? right = null;
        object? scalar = null;
        var opCode = OpCode.Nop;

        foreach (var store in stores) {
            if (store.Instruction.Operands[1] is not LocalVariable temporary ||
                definitionCounts.GetValueOrDefault(temporary) != 1 ||
                temporaries.Any(other => ReferenceEquals(other, temporary)))
                return false;

            // The definition is searched backwards from the first store, so each operator
            // instruction must precede the whole group in this block.
            var definition = FindDefinition(instructions, temporary, firstStore);
            if (definition < 0)
                return false;

            var instruction = instructions[definition];
            if (opCode == OpCode.Nop)
                opCode = instruction.OpCode;
            else if (instruction.OpCode != opCode)
                return false;

            if (!IsStructOperator(opCode) || instruction.Operands.Count < 3)
                return false;

            StructLocation? firstOperand;
            StructLocation? secondOperand;

            // Either value operand may be the struct and the other a scalar.
            if (TryGetComponentOperand(instruction.Operands[1], store.Destination.Field, out firstOperand) &&
                TryGetComponentOperand(instruction.Operands[2], store.Destination.Field, out secondOperand)) {
                // Mixing the two-struct form and the struct-with-scalar form across components
                // fails.
                if (scalar != null)
                    return false;

                if (left == null) {
                    left = firstOperand;
                    right = secondOperand;
                } else if (!(SameLocation(left, firstOperand!) && SameLocation(right!, secondOperand!)) &&
                           !(IsCommutative(opCode) && SameLocation(left, secondOperand!) && SameLocation(right!, firstOperand!)))
                    return false;
            } else if (TryGetScalarComponent(instruction, out var mixedStruct, out var mixedScalar, out var mixedField) &&
                       SameField(mixedField!, store.Destination.Field)) {
                if (right != null)
                    return false;

                if (left == null) {
                    left = mixedStruct;
                    scalar = mixedScalar;
                } else if (!SameLocation(left, mixedStruct!) || !SameScalar(scalar, mixedScalar))
                    return false;
            } else {
                return false;
            }

            operationInstructions.Add(instruction);
            temporaries.Add(temporary);
            // Ends up as the smallest block index among the operator definitions, where the region
            // check starts.
            latest = Math.Min(latest, definition);
        }

        // The struct operand on the left must have the destination's type.
        if (left == null || !SameType(left.Type, destination.Type))
            return false;

        // Slot 0 is held for the operator method, set once it is found; slot 1 is the destination
        // that receives the result.
        var operands = new List<object> { null!, destination.Operand };
        MethodAnalysisContext? method;
        if (right != null) {
            // FindOperatorMethod resolves only add and subtract, so a two-struct multiply or
            // divide never folds here.
            if (!IsWholeStructLoadable(left) || !IsWholeStructLoadable(right)
                || !SameType(right.Type, destination.Type) || (method = FindOperatorMethod(owner, destination.Type, opCode)) == null)
                return false;

            operands.Add(left.Operand);
            operands.Add(right.Operand);
        } else {
            // Only float mixed overloads are accepted (`op_*(T, float)` and, for
            // commutative operators, `op_*(float, T)`).
            if (!IsWholeStructLoadable(left)
                || !IsUniformFloatStruct(destination.Type, InstanceFields(destination.Type), out var uniformElementType)
                || (method = FindScalarOperatorMethod(owner, destination.Type, uniformElementType!, opCode, out var scalarIsSecond)) == null)
                return false;

            // Argument order follows the overload found, not the order in the component
            // instructions, e.g. 2f * v.x matched to op_Multiply(T, float) yields (v, 2f).
            if (scalarIsSecond) {
                operands.Add(left.Operand);
                operands.Add(scalar!);
            } else {
                operands.Add(scalar!);
                operands.Add(left.Operand);
            }

            // A scalar held in a local is involved in the region check as well.
            if (scalar is LocalVariable scalarTemporary)
                temporaries.Add(scalarTemporary);
        }

        operands[0] = method;

        // The operand structs' root locals become involved, so nothing between the fold's
        // instructions may write them.
        var operandLocations = right != null
            ? new[] { left, right }
            : new[] { left };
        // Owned instructions are the stores and the operator definitions; the span runs from the
        // earliest definition to the last store.
        if (!IsRegionUndisturbed(instructions, latest, stores[^1].Index, stores.Select(store => store.Instruction).Concat(operationInstructions), destination,
                operandLocations, temporaries)) {
            return false;
        }

        Replace(stores, OpCode.Call, operands);
        return true;
    }

    private static bool TryFoldConstructor(MethodAnalysisContext? owner, List<Instruction> instructions, StructLocation destination, List<ComponentStore> stores, IReadOnlyDictionary<LocalVariable, int> definitionCounts) {
        // A generic instance is tested by its generic definition, so every Nullable`1
        // instantiation takes the special path.
        var definition = destination.Type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : destination.Type;
        if (definition.Namespace == "System" && definition.Name == "Nullable`1")
            return TryFoldNullableConstructor(owner, instructions, destination, stores);

        // The store count must equal the struct's instance-field count and name exactly one
        // constructor's parameters.
        var constructor = FindComponentConstructor(owner, destination.Type, stores.Count);
        if (constructor == null)
            return false;

        // Components copied one by one from another struct of the same type are a copy,
        // not a construction.
        if (IsWholeStructCopy(instructions, stores, definitionCounts))
            return false;

        var arguments = new object?[stores.Count];
        var involved = new List<LocalVariable>();
        foreach (var store in stores) {
            // Each store must be a plain two-operand Move.
            if (store.Instruction.OpCode != OpCode.Move || store.Instruction.Operands.Count != 2)
                return false;

            // Arguments are placed by parameter name, e.g. for ctor(x, y, z) stores to y, x, z
            // fill positions 1, 0, 2; a name seen twice fails.
            var index = IndexOfParameterNamed(constructor, store.Destination.Field.Name);
            if (index < 0 || arguments[index] != null)
                return false;

            var value = store.Instruction.Operands[1];
            // Rejected values: non-constant memory reads, addresses, anything touching the
            // destination, a parameter type differing from the field type, and a value whose known
            // type differs from the field type.
            if (value is MemoryOperand { IsConstant: false } or AddressOfOperand
                || TouchesDestination(value, destination)
                || !SameType(constructor.Parameters[index].ParameterType, store.Destination.Field.FieldType)
                || !CarriesComponent(value, store.Destination.Field.FieldType))
                return false;

            arguments[index] = value;
            // Locals the arguments read are involved, so nothing between the stores may rewrite
            // them before the call uses them.
            CollectLocals(value, involved);
        }

        // Any constructor position left without a value fails the fold.
        if (arguments.Any(argument => argument == null))
            return false;

        if (!IsRegionUndisturbed(instructions, stores[0].Index, stores[^1].Index, stores.Select(store => store.Instruction), destination,
                Array.Empty<StructLocation>(), involved))
            return false;

        // Same shape as the Nullable rewrite: constructor, destination, arguments in parameter
        // order, then the construction marker.
        Replace(stores, OpCode.Call, [constructor, destination.Operand, ..arguments, "$object-construction"]);
        return true;
    }

    // `value.hasValue = true` and `value.value = x` become the Nullable`1 constructor.
    private static bool TryFoldNullableConstructor(MethodAnalysisContext? owner, List<Instruction> instructions, StructLocation destination, List<ComponentStore> stores) {
        // Needs exactly two stores on a two-field struct: a boolean hasValue and a value field.
        if (stores.Count != 2 || InstanceFields(destination.Type).Count != 2)
            return false;

        var hasValue = stores.SingleOrDefault(s =>
            s.Destination.Field.Name == "hasValue" && s.Destination.Field.FieldType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN);
        var payload = stores.SingleOrDefault(s => s.Destination.Field.Name == "value");
        // hasValue must be stored a literal true or an integer 1 of one of the listed types; a
        // false store, or one from a variable, does not fold.
        if (hasValue == null || payload == null || hasValue.Instruction.Operands.Count != 2
            || hasValue.Instruction.Operands[1] is not (true or 1 or 1L or 1u or 1ul)
            || payload.Instruction.Operands.Count != 2)
            return false;

        // Exactly one instance constructor may take a single parameter of the payload field's
        // type; none or several fails, as does folding inside that constructor itself.
        var constructors = destination.Type.Methods
            .Where(m => !m.IsStatic && m.Name == ".ctor" && m.Parameters.Count == 1 && SameType(m.Parameters[0].ParameterType, payload.Destination.Field.FieldType))
            .ToArray();
        if (constructors.Length != 1 || IsOwn(owner, constructors[0]))
            return false;

        var value = payload.Instruction.Operands[1];
        // The payload value passes the same checks as a general constructor argument.
        if (value is MemoryOperand { IsConstant: false } or AddressOfOperand
            || TouchesDestination(value, destination)
            || !CarriesComponent(value, payload.Destination.Field.FieldType))
            return false;

        var involved = new List<LocalVariable>();
        CollectLocals(value, involved);
        if (!IsRegionUndisturbed(instructions, stores[0].Index, stores[^1].Index, stores.Select(s => s.Instruction), destination,
                Array.Empty<StructLocation>(), involved))
            return false;

        Replace(stores, OpCode.Call, [constructors[0], destination.Operand, value, "$object-construction"]);
        return true;
    }

    // The single instance constructor whose parameters are named exactly after the struct's fields.
    private static MethodAnalysisContext? FindComponentConstructor(MethodAnalysisContext? owner, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type, int componentCount) {
        // Parameter names must be exactly the set of instance-field names, with no repeats; two
        // such constructors make the match ambiguous and return null.
        var names = new HashSet<string>(InstanceFields(type).Select(field => field.Name));
        if (names.Count != componentCount)
            return null;

        MethodAnalysisContext? match = null;
        foreach (var method in type.Methods) {
            if (method.IsStatic || method.Name != ".ctor" || method.Parameters.Count != componentCount
                || !method.Parameters.All(parameter => names.Contains(parameter.ParameterName))
                || method.Parameters.Select(parameter => parameter.ParameterName).Distinct().Count() != componentCount)
                continue;

            if (match != null)
                return null;

            match = method;
        }

        // A constructor is not returned while its own body is being analysed, so its field stores
        // are never turned into a call to itself.
        return IsOwn(owner, match) ? null : match;
    }

    /// <summary>
    /// Field references and typed locals must have the component's type; constants and untyped
    /// locals are accepted as they are.
    /// </summary>
    private static bool CarriesComponent(object value, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext componentType) => value switch {
        FieldReference reference => SameType(reference.Field.FieldType, componentType),
        LocalVariable { Type: { } localType } => SameType(localType, componentType),
        _ => true
    };

    /// <summary>
    /// True only when every store's value resolves to the same field of one single source location;
    /// an empty store list returns false.
    /// </summary>
    private static bool IsWholeStructCopy(List<Instruction> instructions, List<ComponentStore> stores, IReadOnlyDictionary<LocalVariable, int> definitionCounts) {
        StructLocation? source = null;
        foreach (var store in stores) {
            // Moves are looked for anywhere before the last store, so a copy staged entirely
            // through temporaries is still recognised.
            if (ResolveComponentCopy(instructions, store.Instruction.Operands[1], stores[^1].Index, definitionCounts) is not FieldReference read
                || !SameField(read.Field, store.Destination.Field)
                || !TryGetStructLocation(read, out var location)
                || source != null && !SameLocation(source, location!))
                return false;

            source ??= location;
        }

        return source != null;
    }

    // Follows a single-definition local back through the move that filled it.
    private static object ResolveComponentCopy(List<Instruction> instructions, object value, int before, IReadOnlyDictionary<LocalVariable, int> definitionCounts) {
        // Follows one step only: for t = b.x; a.x = t it returns b.x, but for t2 = t; a.x = t2 it
        // returns t, not b.x.
        if (value is not LocalVariable local || definitionCounts.GetValueOrDefault(local) != 1)
            return value;

        // A definition that is not a two-operand Move leaves the value as it was.
        var definition = FindDefinition(instructions, local, before);
        if (definition >= 0 && instructions[definition] is { OpCode: OpCode.Move, Operands: { Count: 2 } } move)
            return move.Operands[1];

        return value;
    }

    /// <summary>
    /// Returns the first parameter with that exact name, or -1.
    /// </summary>
    private static int IndexOfParameterNamed(MethodAnalysisContext constructor, string name) {
        for (var index = 0; index < constructor.Parameters.Count; index++) {
            if (constructor.Parameters[index].ParameterName == name)
                return index;
        }

        return -1;
    }

    /// <summary>
    /// A field reference contributes the local it is read off and, recursively, the locals of its
    /// parent chain.
    /// </summary>
    private static void CollectLocals(object operand, List<LocalVariable> into) {
        switch (operand) {
            case LocalVariable local:
                into.Add(local);
                break;
            case FieldReference reference:
                if (reference.Local != null)
                    into.Add(reference.Local);
                if (reference.Parent != null)
                    CollectLocals(reference.Parent, into);
                break;
        }
    }

    // Every store but the last becomes a Nop; the last carries the recovered operation.
    private static void Replace(List<ComponentStore> stores, OpCode opCode, List<object> operands) {
        // The instructions stay in the block, so stored indices and position maps remain valid
        // after the rewrite.
        for (var index = 0; index < stores.Count - 1; index++) {
            stores[index].Instruction.OpCode = OpCode.Nop;
            stores[index].Instruction.Operands = [];
        }

        var last = stores[^1].Instruction;
        last.OpCode = opCode;
        last.Operands = operands;
    }

    private static bool RunMaterializeOnBlock(MethodAnalysisContext? owner, Block block, Dictionary<LocalVariable, int> definitionCounts,
        Dictionary<LocalVariable, List<Instruction>> reads, HashSet<string> parameters, List<LocalVariable>? locals) {
        // Cheap exit for blocks with no operator that writes a local and reads a field reference.
        var instructions = block.Instructions;
        if (!instructions.Any(instruction => IsStructOperator(instruction.OpCode) && instruction.Destination is LocalVariable &&
                                             instruction.Operands.Skip(1).Any(operand => operand is FieldReference)))
            return false;

        // Positions are taken once; later rewrites change opcodes and operands only, so they stay
        // correct for the rest of the block.
        var positions = new Dictionary<Instruction, int>();
        for (var index = 0; index < instructions.Count; index++)
            positions[instructions[index]] = index;

        var changed = false;
        // Every index is tried; one already rewritten into a Nop or call fails the operator check
        // at once.
        for (var start = 0; start < instructions.Count; start++)
            changed |= TryMaterializeOperation(owner, instructions, positions, start, definitionCounts, reads, parameters, locals);

        return changed;
    }

    // Component operations whose results are read individually become one whole-struct
    // operator call into a fresh local, and each read becomes a field of that local.
    private static bool TryMaterializeOperation(MethodAnalysisContext? owner, List<Instruction> instructions, Dictionary<Instruction, int> positions, int start,
        Dictionary<LocalVariable, int> definitionCounts, Dictionary<LocalVariable, List<Instruction>> reads, HashSet<string> parameters, List<LocalVariable>? locals) {
        // Turns component operations whose results are used separately into one operator call into
        // a new local. For example t1 = a.x + b.x, t2 = a.y + b.y read by later code become Vec_N
        // = op_Addition(a, b), and those reads become Vec_N.x and Vec_N.y.
        var operation = instructions[start];
        if (!IsStructOperator(operation.OpCode) || operation.Destination is not LocalVariable)
            return false;

        StructLocation? right = null;
        object? scalar = null;
        // The two-struct form is tried before the struct-with-scalar form.
        if (TryGetComponentPair(operation, out var left, out var pairRight, out _))
            right = pairRight;
        else if (!TryGetScalarComponent(operation, out left, out scalar, out _))
            return false;

        var type = left!.Type;
        if (right != null && !SameType(right.Type, type))
            return false;

        if (!IsWholeStructLoadable(left) || right != null && !IsWholeStructLoadable(right))
            return false;

        var fields = InstanceFields(type);
        if (fields.Count < 2)
            return false;

        // Stays true for the two-struct form, where it is not used.
        var scalarIsSecond = true;
        MethodAnalysisContext? method;
        if (right != null) {
            if ((method = FindOperatorMethod(owner, type, operation.OpCode)) == null)
                return false;
        } else if (!IsUniformFloatStruct(type, fields, out var elementType)
                   || (method = FindScalarOperatorMethod(owner, type, elementType!, operation.OpCode, out scalarIsSecond)) == null)
            return false;

        var operations = new Instruction[fields.Count];
        var temporaries = new LocalVariable[fields.Count];
        // Scans the whole block for same-opcode instructions over the same operands, one per
        // instance field, stored by field position; a second match for one field aborts the whole
        // materialization.
        foreach (var candidate in instructions) {
            if (candidate.OpCode != operation.OpCode || candidate.Destination is not LocalVariable temporary)
                continue;

            FieldAnalysisContext? field;
            if (right != null) {
                if (!TryGetComponentPair(candidate, out var candidateLeft, out var candidateRight, out field)
                    || !(SameLocation(candidateLeft!, left) && SameLocation(candidateRight!, right))
                    && !(IsCommutative(operation.OpCode) && SameLocation(candidateLeft!, right) && SameLocation(candidateRight!, left)))
                    continue;
            } else if (!TryGetScalarComponent(candidate, out var candidateLeft, out var candidateScalar, out field)
                       || !SameLocation(candidateLeft!, left) || !SameScalar(candidateScalar, scalar))
                continue;

            // A field that is not among the instance fields is skipped.
            var index = fields.FindIndex(instanceField => SameField(instanceField, field!));
            if (index < 0)
                continue;

            if (operations[index] != null)
                return false;

            operations[index] = candidate;
            temporaries[index] = temporary;
        }

        if (operations.Any(instruction => instruction == null))
            return false;

        var matched = operations.ToList();
        // The anchor is the earliest matched operation; it receives the call, so the new local
        // exists before any consumer reads it.
        var first = matched.Min(instruction => positions[instruction]);
        var last = matched.Max(instruction => positions[instruction]);
        var anchor = matched.First(instruction => positions[instruction] == first);

        // Every read of a component result must come after it and use it directly.
        var consumers = new List<Instruction>();
        for (var index = 0; index < operations.Length; index++) {
            var temporary = temporaries[index];
            // Every temporary must be defined exactly once in the graph and appear only once among
            // the matched results.
            if (definitionCounts.GetValueOrDefault(temporary) != 1 || temporaries.Take(index).Any(other => ReferenceEquals(other, temporary)))
                return false;

            if (reads.TryGetValue(temporary, out var readers)) {
                foreach (var reader in readers) {
                    // A reader outside this block, or at or before the operation that defines the
                    // temporary, aborts.
                    if (!positions.TryGetValue(reader, out var position) || position <= positions[matched[index]])
                        return false;

                    // Only direct operands are rewritten below, so a temporary nested inside
                    // another operand aborts.
                    if (!reader.Operands.Any(operand => ReferenceEquals(operand, temporary)))
                        return false;

                    consumers.Add(reader);
                }
            }
        }

        // Results nobody reads give nothing to rewrite.
        if (consumers.Count == 0)
            return false;

        var involved = temporaries.ToList();
        if (scalar is LocalVariable scalarTemporary)
            involved.Add(scalarTemporary);

        var sources = right == null
            ? new[] { left }
            : new[] { left, right };
        // No destination is given; only the operand structs' locals, the temporaries and a local
        // scalar are involved.
        if (!IsRegionUndisturbed(instructions, first, last, matched, destination: null, sources, involved))
            return false;

        // Results that are only stored straight back into one struct are left to the
        // store-group folds.
        if (IsStoredAsWholeStruct(fields, temporaries, reads, parameters))
            return false;

        // Named from the type and the operation's Index, e.g. Vector3 with Index 42 gives
        // Vector3_42.
        var name = $"{type.Name}_{operation.Index}";
        var recovered = new LocalVariable(name, new Register(null, name, -1), type);
        // With no locals list the new local is used in operands but not registered.
        locals?.Add(recovered);

        anchor.OpCode = OpCode.Call;
        if (right != null)
            anchor.Operands = [method, recovered, left.Operand, right.Operand];
        else if (scalarIsSecond)
            anchor.Operands = [method, recovered, left.Operand, scalar!];
        else
            anchor.Operands = [method, recovered, scalar!, left.Operand];

        for (var index = 0; index < operations.Length; index++) {
            var component = operations[index];
            if (!ReferenceEquals(component, anchor))
                Nop(component);

            var temporary = temporaries[index];
            if (reads.TryGetValue(temporary, out var readers)) {
                foreach (var reader in readers) {
                    for (var operand = 0; operand < reader.Operands.Count; operand++) {
                        if (ReferenceEquals(reader.Operands[operand], temporary))
                            reader.Operands[operand] = new FieldReference(fields[index], recovered, fields[index].Offset);
                    }
                }
            }

            // Bookkeeping is updated in place so later starts in this block, and later blocks in
            // this round, see the new local as defined once and read by every consumer.
            reads.Remove(temporary);
            definitionCounts.Remove(temporary);
        }

        reads[recovered] = consumers;
        definitionCounts[recovered] = 1;
        return true;
    }

    // True when each component result is read only by a store into the matching field
    // of one and the same storable struct.
    private static bool IsStoredAsWholeStruct(List<FieldAnalysisContext> fields, LocalVariable[] temporaries,
        IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, HashSet<string> parameters) {
        // Every temporary must have exactly one reader, a store into the field at the same index;
        // all stores must hit one location, which must be storable whole.
        StructLocation? source = null;

        for (var index = 0; index < temporaries.Length; index++) {
            if (!reads.TryGetValue(temporaries[index], out var consumers) || consumers.Count != 1
                || !TryGetComponentStore(consumers[0], out var store) || !SameField(store!.Field, fields[index])
                || !TryGetStructLocation(store, out var location))
                return false;

            if (source == null)
                source = location;
            else if (!SameLocation(source, location!))
                return false;
        }

        return source != null && IsWholeStructStorable(source, parameters);
    }

    /// <summary>
    /// Both value operands must reference the same non-static field, each through some struct
    /// location; the two locations may differ.
    /// </summary>
    private static bool TryGetComponentPair(Instruction instruction, out StructLocation? left, out StructLocation? right, out FieldAnalysisContext? field) {
        left = null;
        right = null;
        field = null;
        if (instruction.Operands.Count < 3
            || instruction.Operands[1] is not FieldReference first
            || instruction.Operands[2] is not FieldReference second
            || first.Field.IsStatic || second.Field.IsStatic || !SameField(first.Field, second.Field)
            || !TryGetStructLocation(first, out left) || !TryGetStructLocation(second, out right))
            return false;

        field = first.Field;
        return true;
    }

    // One operand is a struct component, the other a local or a constant; the component
    // may only come second for commutative operators.
    private static bool TryGetScalarComponent(Instruction instruction, out StructLocation? left, out object? scalar, out FieldAnalysisContext? field) {
        // The component comes from the first value operand when that is a field reference,
        // otherwise the second.
        left = null;
        scalar = null;
        field = null;
        if (instruction.Operands.Count < 3)
            return false;

        // The second position is allowed only for add and multiply, so 2f * v.x is accepted but 2f
        // - v.x is not.
        var componentIndex = instruction.Operands[1] is FieldReference ? 1 : 2;
        if (componentIndex == 2 && !IsCommutative(instruction.OpCode))
            return false;

        // The other operand must not be a field reference, which would be the two-struct form.
        if (instruction.Operands[componentIndex] is not FieldReference component || component.Field.IsStatic
            || instruction.Operands[3 - componentIndex] is FieldReference
            || !TryGetStructLocation(component, out left))
            return false;

        scalar = instruction.Operands[3 - componentIndex];
        field = component.Field;
        // The scalar must be a local or a constant memory operand.
        return scalar is LocalVariable or MemoryOperand { IsConstant: true };
    }

    /// <summary>
    /// Locals match only by reference; constants match when Addend and ValueSize are equal.
    /// </summary>
    private static bool SameScalar(object? a, object? b) {
        if (ReferenceEquals(a, b))
            return true;

        return a is MemoryOperand { IsConstant: true } first && b is MemoryOperand { IsConstant: true } second
            && first.Addend == second.Addend && first.ValueSize == second.ValueSize;
    }

    // A static operator taking the struct and its element type, in either order for
    // commutative operators.
    private static MethodAnalysisContext? FindScalarOperatorMethod(MethodAnalysisContext? owner, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type,
        Cpp2IL.Core.Model.Contexts.TypeAnalysisContext elementType, OpCode opCode, out bool scalarIsSecond) {
        // Tries op(T, element) first and reports the scalar as second; for add and multiply it
        // then tries op(element, T). Every candidate must be static, take two parameters and
        // return T.
        scalarIsSecond = true;
        if (OperatorName(opCode) is not { } name)
            return null;

        var overloads = type.Methods.Where(method =>
            method is { IsStatic: true, Parameters.Count: 2 } && method.Name == name && SameType(method.ReturnType!, type)).ToList();
        var method = overloads.FirstOrDefault(method =>
            SameType(method.Parameters[0].ParameterType, type) && SameType(method.Parameters[1].ParameterType, elementType));
        // When the op(T, element) overload is the method being analysed, null is returned without
        // trying the reversed order.
        if (method != null)
            return IsOwn(owner, method) ? null : method;

        scalarIsSecond = false;
        var reversed = IsCommutative(opCode)
            ? overloads.FirstOrDefault(method => SameType(method.Parameters[0].ParameterType, elementType) && SameType(method.Parameters[1].ParameterType, type))
            : null;
        return IsOwn(owner, reversed) ? null : reversed;
    }

    // A sum of squared components becomes a call to the struct's squared-magnitude getter.
    private static bool RunMagnitudeOnBlock(MethodAnalysisContext? owner, Block block, IReadOnlyDictionary<LocalVariable, int> definitionCounts,
        IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, List<LocalVariable>? locals) {
        // Each add is tried as the root of a sum; an add whose subtree squares fewer components
        // than the struct has fields fails the field count check, so the fold lands on an outer
        // add.
        var changed = false;

        for (var start = 0; start < block.Instructions.Count; start++) {
            if (block.Instructions[start].OpCode != OpCode.Add)
                continue;

            if (TryFoldSquaredMagnitude(owner, block.Instructions, start, definitionCounts, reads, locals))
                changed = true;
        }

        return changed;
    }

    private static bool TryFoldSquaredMagnitude(MethodAnalysisContext? owner, List<Instruction> instructions, int rootIndex,
        IReadOnlyDictionary<LocalVariable, int> definitionCounts, IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, List<LocalVariable>? locals) {
        // The root's result must be a local; it keeps that destination as the getter call's
        // result.
        var root = instructions[rootIndex];
        if (root.Destination is not LocalVariable rootResult)
            return false;

        var adds = new List<Instruction>();
        var squares = new List<Instruction>();
        // For s = (v.x * v.x + v.y * v.y) + v.z * v.z this collects both adds and the three
        // multiplies.
        if (!TryCollectSumOfSquares(instructions, rootIndex, null, definitionCounts, reads, adds, squares))
            return false;

        var components = new List<SquaredComponent>();
        foreach (var square in squares) {
            if (!TryDescribeSquaredComponent(instructions, square, definitionCounts, reads, out var component))
                return false;

            components.Add(component!);
        }

        // A successful collection yields at least two squares, since every add side is an add or a
        // multiply.
        var first = components[0];
        var type = first.Left.Type;
        if (!AllComponentsShareOneValue(components, type))
            return false;

        var fields = InstanceFields(type);
        // Exactly one square per instance field, each field once, e.g. three squares for a
        // three-field struct.
        if (fields.Count < 2 || components.Count != fields.Count || !CoversEveryFieldOnce(components, fields))
            return false;

        // The struct's fields must all share one float type and the struct must expose a matching
        // squared-magnitude getter.
        if (IsUniformFloatStruct(type, fields, out var elementType) &&
            FindSquaredMagnitudeMethod(owner, type, elementType!) is { } magnitudeMethod) {
            MethodAnalysisContext? operatorTarget = null;
            // The difference form also needs the add or subtract operator, e.g. (a.x - b.x)²
            // summed over all fields becomes t = op_Subtraction(a, b) followed by t's squared
            // magnitude.
            if (first.Right != null &&
                (operatorTarget = FindOperatorMethod(owner, type, first.Operation)) == null)
                return false;

            var operationInstructions = new List<Instruction>(adds);
            var temporaries = new List<LocalVariable>();
            foreach (var add in adds) {
                if (add.Destination is LocalVariable temporary)
                    temporaries.Add(temporary);
            }

            foreach (var component in components) {
                operationInstructions.Add(component.Square);
                if (component.Square.Destination is LocalVariable squareTemporary)
                    temporaries.Add(squareTemporary);
                if (component.OperationInstruction is { } operation)
                    operationInstructions.Add(operation);
                if (component.Temporary is { } temporary)
                    temporaries.Add(temporary);
            }

            // Becomes the smallest index among the collected instructions; any of them not found
            // in this block fails the fold.
            var latest = rootIndex;
            foreach (var instruction in operationInstructions) {
                var index = instructions.IndexOf(instruction);
                if (index < 0)
                    return false;
                latest = Math.Min(latest, index);
            }

            var folded = first.Right == null
                ? new[] { first.Left }
                : new[] { first.Left, first.Right };
            // No destination is given; the struct operands' locals and every intermediate
            // temporary are involved.
            if (!IsRegionUndisturbed(instructions, latest, rootIndex, operationInstructions, destination: null, folded, temporaries))
                return false;

            // A two-operand component operation first becomes one whole-struct operator
            // call into a fresh local, whose magnitude is then taken.
            Instruction? combined = null;
            object operatorCall;
            if (first.Right == null)
                operatorCall = first.Left.Operand;
            else {
                // The new local is named from the type and the root's Index.
                var operationTarget = $"{type.Name}_{root.Index}";
                var operationResult = new LocalVariable(operationTarget, new Register(null, operationTarget, -1), type);
                locals?.Add(operationResult);
                operatorCall = operationResult;

                // The operator call goes onto the component operation with the highest block
                // index.
                combined = components.Select(component => component.OperationInstruction)
                    .OrderBy(operation => instructions.IndexOf(operation!)).Last()!;
                combined.OpCode = OpCode.Call;
                combined.Operands = [operatorTarget!, operationResult, first.Left.Operand, first.Right.Operand];
            }

            foreach (var component in components) {
                if (component.OperationInstruction is { } operation && !ReferenceEquals(operation, combined))
                    Nop(operation);

                Nop(component.Square);
            }

            foreach (var add in adds) {
                if (!ReferenceEquals(add, root))
                    Nop(add);
            }

            // The root keeps its result and becomes [getter, result, struct], the struct being the
            // original one or the new operator result.
            root.OpCode = OpCode.Call;
            root.Operands = [magnitudeMethod, rootResult, operatorCall];
            return true;
        }

        return false;
    }

    private static bool TryCollectSumOfSquares(List<Instruction> instructions, int addIndex, Instruction? parent,
        IReadOnlyDictionary<LocalVariable, int> counts, IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, List<Instruction> adds, List<Instruction> squares, int depth = 0) {
        if (depth > MaxSumTreeDepth)
            return false;

        var add = instructions[addIndex];
        if (add.OpCode != OpCode.Add || add.Operands.Count < 3 || add.Destination is not LocalVariable destination)
            return false;

        if (parent != null && (counts.GetValueOrDefault(destination) != 1 || !IsReadOnlyBy(reads, destination, parent)))
            return false;

        adds.Add(add);
        for (var side = 1; side <= 2; side++) {
            if (add.Operands[side] is not LocalVariable temporary || counts.GetValueOrDefault(temporary) != 1 || !IsReadOnlyBy(reads, temporary, add))
                return false;

            // Definitions are searched backwards from this add, so every part of the tree must
            // come earlier in the block.
            var definition = FindDefinition(instructions, temporary, addIndex);
            if (definition < 0)
                return false;

            switch (instructions[definition].OpCode) {
                case OpCode.Add:
                    if (!TryCollectSumOfSquares(instructions, definition, add, counts, reads, adds, squares, depth + 1))
                        return false;
                    break;
                case OpCode.Multiply:
                    squares.Add(instructions[definition]);
                    break;
                default:
                    return false;
            }
        }

        return true;
    }

    private static bool TryDescribeSquaredComponent(List<Instruction> instructions, Instruction square,
        IReadOnlyDictionary<LocalVariable, int> counts, IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, out SquaredComponent? component) {
        // Recognises either the square of one component, where both operands name the same field
        // through the same chain, or the square of a local d defined once as a.x op b.x and read
        // only by that square.
        component = null;
        if (square.Operands.Count < 3)
            return false;

        // square(v.x, v.x)
        if (square.Operands[1] is FieldReference left && square.Operands[2] is FieldReference right) {
            if (left.Field.IsStatic || !SameChain(left, right) || !TryGetStructLocation(left, out var location))
                return false;

            component = new SquaredComponent(square, left.Field, location!);
            return true;
        }

        // square(d, d) where d = a.x op b.x
        LocalVariable? firstLocal;
        if ((firstLocal = square.Operands[1] as LocalVariable) is not null
            && ReferenceEquals(firstLocal, square.Operands[2])) {
            var local = firstLocal;
            // d must be read only by the square, which lists it twice.
            if (counts.GetValueOrDefault(local) != 1 || !IsReadOnlyBy(reads, local, square))
                return false;

            var definition = FindDefinition(instructions, local, instructions.IndexOf(square));
            if (definition < 0)
                return false;

            var operation = instructions[definition];
            // Any of the four operators is accepted here; the magnitude fold later needs an add or
            // subtract operator method on the type.
            if (!IsStructOperator(operation.OpCode) || operation.Operands.Count < 3
                || operation.Operands[1] is not FieldReference leftField
                || operation.Operands[2] is not FieldReference rightField
                || leftField.Field.IsStatic || rightField.Field.IsStatic || !SameField(leftField.Field, rightField.Field)
                || !TryGetStructLocation(leftField, out var leftLocation) || !TryGetStructLocation(rightField, out var rightLocation))
                return false;

            component = new SquaredComponent(square, leftField.Field, leftLocation!) {
                Right = rightLocation,
                Operation = operation.OpCode,
                OperationInstruction = operation,
                Temporary = local
            };
            return true;
        }

        return false;
    }

    private static bool AllComponentsShareOneValue(List<SquaredComponent> components, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type) {
        // All components must use one operator and one form, with every struct of the given type
        // and the same locations throughout.
        var first = components[0];
        if (first.Right != null && !SameType(first.Right.Type, type))
            return false;

        // A non-commutative operation such as subtraction must keep its operand order.
        foreach (var component in components) {
            if (component.Operation != first.Operation
                || (component.Right == null) != (first.Right == null)
                || !SameType(component.Left.Type, type))
                return false;

            if (first.Right == null) {
                if (!SameLocation(component.Left, first.Left))
                    return false;
                continue;
            }

            if (!SameType(component.Right!.Type, type))
                return false;

            // For add the two structs may swap between components; subtraction must keep each
            // struct on its side.
            if (!(SameLocation(component.Left, first.Left) && SameLocation(component.Right, first.Right))
                && !(IsCommutative(first.Operation) && SameLocation(component.Left, first.Right) && SameLocation(component.Right, first.Left)))
                return false;
        }

        return true;
    }

    private static bool CoversEveryFieldOnce(List<SquaredComponent> components, List<FieldAnalysisContext> fields) {
        // Matches by field name; a repeated field or one left uncovered returns false.
        var remaining = new HashSet<string>(fields.Select(field => field.Name));
        foreach (var component in components) {
            if (!remaining.Remove(component.Field.Name))
                return false;
        }

        return remaining.Count == 0;
    }

    // A value type whose instance fields are all the same float or double type.
    private static bool IsUniformFloatStruct(Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type, List<FieldAnalysisContext> fields, out Cpp2IL.Core.Model.Contexts.TypeAnalysisContext? elementType) {
        // Requires a non-enum value type whose instance fields are all float or all double of one
        // type; that type is returned as the element type.
        elementType = null;
        if (!type.IsValueType || type.IsEnumType || fields.Count == 0)
            return false;

        elementType = fields[0].FieldType;
        foreach (var field in fields) {
            if (field.FieldType.Type is not (LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8)
                || !SameType(elementType, field.FieldType))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The squared-magnitude getter names accepted, matched exactly.
    /// </summary>
    private static readonly string[] SquaredMagnitudeNames = [
        "get_sqrMagnitude", "get_SqrMagnitude", "get_lengthSquared", "get_LengthSquared"
    ];

    /// <summary>
    /// First parameterless instance getter with one of these names that returns the element type,
    /// unless it is the method being analysed.
    /// </summary>
    private static MethodAnalysisContext? FindSquaredMagnitudeMethod(MethodAnalysisContext? owner, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext elementType) {
        var method = type.Methods
            .FirstOrDefault(method => !method.IsStatic && SquaredMagnitudeNames.Contains(method.Name) && method.Parameters.Count == 0
                && SameType(method.ReturnType!, elementType));
        return IsOwn(owner, method) ? null : method;
    }

    /// <summary>
    /// False for a local with no reads; a reader listing the local twice, as in a square, still
    /// counts as a single reader.
    /// </summary>
    private static bool IsReadOnlyBy(IReadOnlyDictionary<LocalVariable, List<Instruction>> reads, LocalVariable local, Instruction reader) =>
        reads.TryGetValue(local, out var consumers) && consumers.All(consumer => ReferenceEquals(consumer, reader));

    // The instructions reading each local; an instruction's first operand naming its own
    // destination is a write, not a read.
    private static Dictionary<LocalVariable, List<Instruction>> CollectReads(ISILControlFlowGraph graph) {
        // For an instruction whose operands are [t, t, 1] with destination t, the first t is the
        // write and the second is recorded as a read.
        var result = new Dictionary<LocalVariable, List<Instruction>>();

        foreach (var instruction in graph.Instructions) {
            var destination = instruction.Destination;
            var seenDestination = false;
            foreach (var operand in instruction.Operands) {
                if (!seenDestination && operand is LocalVariable variable && ReferenceEquals(variable, destination)) {
                    seenDestination = true;
                    continue;
                }

                CollectOperandReads(operand, instruction, result);
            }
        }

        return result;
    }

    /// <summary>
    /// A field reference counts as reading only its own Local; memory operands count their base and
    /// index, and addresses count their value.
    /// </summary>
    private static void CollectOperandReads(object operand, Instruction instruction, Dictionary<LocalVariable, List<Instruction>> reads) {
        switch (operand) {
            case LocalVariable local:
                if (!reads.TryGetValue(local, out var accessed))
                    reads[local] = accessed = [];

                accessed.Add(instruction);
                break;
            case FieldReference { Local: { } root }:
                CollectOperandReads(root, instruction, reads);
                break;
            case MemoryOperand memory:
                if (memory.Base != null)
                    CollectOperandReads(memory.Base, instruction, reads);

                if (memory.Index != null)
                    CollectOperandReads(memory.Index, instruction, reads);

                break;
            case AddressOfOperand address:
                CollectOperandReads(address.Value, instruction, reads);
                break;
        }
    }

    /// <summary>
    /// Leaves the instruction in its block with no operands, keeping every stored position valid.
    /// </summary>
    private static void Nop(Instruction instruction) {
        instruction.OpCode = OpCode.Nop;
        instruction.Operands = [];
    }

    // Between start and end, every instruction that is not part of the fold must be a pure
    // write to an uninvolved local that neither touches the destination, reads memory,
    // nor takes the address of an involved local.
    private static bool IsRegionUndisturbed(List<Instruction> instructions, int start, int end, IEnumerable<Instruction> matched,
        StructLocation? destination, IReadOnlyList<StructLocation> sources, IReadOnlyList<LocalVariable> temporaries) {
        // The destination's local, the source locals and the given temporaries form the involved
        // set.
        var involved = new HashSet<LocalVariable>();
        if (destination?.Local != null)
            involved.Add(destination.Local);
        foreach (var source in sources) {
            if (source.Local != null)
                involved.Add(source.Local);
        }

        foreach (var temporary in temporaries)
            involved.Add(temporary);

        var owned = new HashSet<Instruction>(matched);
        // The range is inclusive at both ends; owned instructions and Nops are skipped.
        for (var index = start; index <= end; index++) {
            var instruction = instructions[index];
            if (owned.Contains(instruction) || instruction.OpCode == OpCode.Nop)
                continue;

            // Any other instruction must be pure and write a local outside the involved set.
            if (!IsPure(instruction.OpCode) || instruction.Destination is not LocalVariable destinationLocal || involved.Contains(destinationLocal))
                return false;

            foreach (var operand in instruction.Operands) {
                // Its operands may not read non-constant memory, touch the destination, or take
                // the address of an involved local.
                if (operand is MemoryOperand { IsConstant: false }
                    || destination != null && TouchesDestination(operand, destination)
                    || EscapesInvolvedLocal(operand, involved))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Recurses through memory and address operands; a local touches only when it is the
    /// destination's own local.
    /// </summary>
    private static bool TouchesDestination(object operand, StructLocation destination) {
        switch (operand) {
            case FieldReference field:
                return SameRoot(field, destination);
            case MemoryOperand memory:
                return memory.Base != null && TouchesDestination(memory.Base, destination) || memory.Index != null && TouchesDestination(memory.Index, destination);
            case AddressOfOperand address:
                return TouchesDestination(address.Value, destination);
            case LocalVariable local:
                return ReferenceEquals(local, destination.Local);
        }

        return false;
    }

    /// <summary>
    /// A local destination is compared by root local. A field-reached destination compares
    /// outermost fields only, so b.pos.y counts as touching a destination reached through a.pos.
    /// </summary>
    private static bool SameRoot(FieldReference field, StructLocation destination) {
        if (destination.Local != null)
            return ReferenceEquals(field.Local, destination.Local);

        return destination.Reference is { } component && SameField(RootField(field), RootField(component));
    }

    /// <summary>
    /// Follows parent links to the outermost field of the chain.
    /// </summary>
    private static FieldAnalysisContext RootField(FieldReference field) => field.Parent != null ? RootField(field.Parent) : field.Field;

    /// <summary>
    /// Only the address of an involved local counts; addresses of other operand kinds do not.
    /// </summary>
    private static bool EscapesInvolvedLocal(object operand, HashSet<LocalVariable> involved) {
        if (operand is AddressOfOperand { Value: LocalVariable referenced })
            return involved.Contains(referenced);

        return false;
    }

    // A move into an instance field.
    private static bool TryGetComponentStore(Instruction instruction, out FieldReference? component) {
        // A Move of at least two operands whose first is a non-static field reference.
        component = null;
        if (instruction.OpCode != OpCode.Move || instruction.Operands.Count < 2 || instruction.Operands[0] is not FieldReference destination || destination.Field.IsStatic)
            return false;

        component = destination;
        return true;
    }

    /// <summary>
    /// The operand must reference this very field through a struct location.
    /// </summary>
    private static bool TryGetComponentOperand(object operand, FieldAnalysisContext field, out StructLocation? location) {
        location = null;
        return operand is FieldReference reference && !reference.Field.IsStatic && SameField(reference.Field, field) && TryGetStructLocation(reference, out location);
    }

    // The struct a component reference belongs to: its parent field reference, or the
    // local it is read off.
    private static bool TryGetStructLocation(FieldReference component, out StructLocation? location) {
        // The field's declaring type must be a non-enum value type. Through a parent, the parent's
        // field type must be that declaring type, and a static parent with no further parent is
        // carried as its field; through a local, the local's type must match.
        location = null;
        var declaring = component.Field.DeclaringType;
        if (!declaring.IsValueType || declaring.IsEnumType)
            return false;

        if (component.Parent is { } parent) {
            if (!SameType(parent.Field.FieldType, declaring))
                return false;

            object access = parent is { Parent: null, Field: { IsStatic: true } } ? parent.Field : parent;
            location = new StructLocation(access, parent, parent.Local, parent.Field.FieldType);
            return true;
        }

        if (component.Local is { Type: { } localType } local && SameType(localType, declaring)) {
            location = new StructLocation(local, null, local, localType);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Two field-reached locations compare by chain, two locals by identity; a mixed pair never
    /// matches.
    /// </summary>
    private static bool SameLocation(StructLocation a, StructLocation b) {
        if (a.Reference != null && b.Reference != null)
            return SameChain(a.Reference, b.Reference);

        return a.Reference == null && b.Reference == null && ReferenceEquals(a.Local, b.Local);
    }

    /// <summary>
    /// Fields must match at every level, and the chains must end together at the same local.
    /// </summary>
    private static bool SameChain(FieldReference a, FieldReference b) {
        if (!SameField(a.Field, b.Field))
            return false;

        return a.Parent != null && b.Parent != null ? SameChain(a.Parent, b.Parent) : a.Parent == null && b.Parent == null && ReferenceEquals(a.Local, b.Local);
    }

    /// <summary>
    /// A generic instance uses the fields of its generic definition; static fields are dropped.
    /// </summary>
    private static List<FieldAnalysisContext> InstanceFields(Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type) {
        var definition = type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;
        return definition.Fields.Where(field => !field.IsStatic).ToList();
    }

    /// <summary>
    /// Maps the four arithmetic opcodes to operator method names; anything else gets null.
    /// </summary>
    private static string? OperatorName(OpCode opCode) => opCode switch {
        OpCode.Add => "op_Addition",
        OpCode.Subtract => "op_Subtraction",
        OpCode.Multiply => "op_Multiply",
        OpCode.Divide => "op_Division",
        _ => null
    };

    /// <summary>
    /// True when the candidate is the owner itself, or the base method of a concrete generic owner.
    /// </summary>
    private static bool IsOwn(MethodAnalysisContext? owner, MethodAnalysisContext? candidate) =>
        owner != null && candidate != null && (ReferenceEquals(owner, candidate) || owner is ConcreteGenericMethodAnalysisContext { BaseMethodContext: var baseMethod } && ReferenceEquals(baseMethod, candidate));

    /// <summary>
    /// Only add and subtract; the method must be static, take two parameters of the type and return
    /// it, and the first such method wins.
    /// </summary>
    private static MethodAnalysisContext? FindOperatorMethod(MethodAnalysisContext? owner, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type, OpCode opCode) {
        if (opCode is not OpCode.Add and not OpCode.Subtract || OperatorName(opCode) is not { } name)
            return null;

        var method = type.Methods
            .FirstOrDefault(method => method is { IsStatic: true, Parameters.Count: 2 } && method.Name == name && SameType(method.Parameters[0].ParameterType, type) &&
                                      SameType(method.Parameters[1].ParameterType, type) && SameType(method.ReturnType!, type));
        return IsOwn(owner, method) ? null : method;
    }

    /// <summary>
    /// Returns the nearest earlier instruction writing the local, or -1 when there is none before
    /// the given index.
    /// </summary>
    private static int FindDefinition(List<Instruction> instructions, LocalVariable local, int before) {
        for (var index = before - 1; index >= 0; index--) {
            if (instructions[index].Destination == local)
                return index;
        }

        return -1;
    }

    /// <summary>
    /// Counts, over the whole graph, the instructions whose destination is each local.
    /// </summary>
    private static Dictionary<LocalVariable, int> CountDefinitions(ISILControlFlowGraph graph) {
        var result = new Dictionary<LocalVariable, int>();
        foreach (var instruction in graph.Instructions) {
            if (instruction.Destination is LocalVariable destination)
                result[destination] = result.GetValueOrDefault(destination) + 1;
        }

        return result;
    }

    /// <summary>
    /// The opcodes the folds treat as component-wise struct operators.
    /// </summary>
    private static bool IsStructOperator(OpCode opCode) => opCode is OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide;

    /// <summary>
    /// Only these may have their two operands swapped when matching components.
    /// </summary>
    private static bool IsCommutative(OpCode opCode) => opCode is OpCode.Add or OpCode.Multiply;

    // These produce a fresh value and have no side effects.
    private static bool IsPure(OpCode opCode) => opCode is OpCode.Move or OpCode.Phi or OpCode.Add or OpCode.Subtract or OpCode.Multiply or OpCode.Divide or OpCode.Modulo or OpCode.SquareRoot or OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not or OpCode.Negate or OpCode.IsInstance or OpCode.CheckEqual
        or OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;

    /// <summary>
    /// Fields match by identity, or by name with an equal declaring type.
    /// </summary>
    private static bool SameField(FieldAnalysisContext a, FieldAnalysisContext b) => ReferenceEquals(a, b) || a.Name == b.Name && SameType(a.DeclaringType, b.DeclaringType);

    /// <summary>
    /// Types match by identity or by equal full name.
    /// </summary>
    private static bool SameType(Cpp2IL.Core.Model.Contexts.TypeAnalysisContext a, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext b) => ReferenceEquals(a, b) || a.FullName == b.FullName;

    // A struct as an operand: the operand a folded call carries, the field reference it is
    // reached through (null for a local), the local it roots at, and its type.
    private sealed class StructLocation(object operand, FieldReference? reference, LocalVariable? local, Cpp2IL.Core.Model.Contexts.TypeAnalysisContext type) {
        /// <summary>
        /// What the recovered instruction carries: the local, the parent field reference, or for a
        /// top-level static parent its field.
        /// </summary>
        public readonly object Operand = operand;
        public readonly FieldReference? Reference = reference;
        public readonly LocalVariable? Local = local;
        public readonly Cpp2IL.Core.Model.Contexts.TypeAnalysisContext Type = type;
    }

    // One component store of a struct value.
    private sealed class ComponentStore(int index, Instruction instruction, FieldReference destination) {
        /// <summary>
        /// The store's position in its block when the group was collected.
        /// </summary>
        public readonly int Index = index;
        public readonly Instruction Instruction = instruction;
        public readonly FieldReference Destination = destination;
    }

    // One squared component of a struct's magnitude: the square of a single component,
    // or the square of a component-wise operation between two structs.
    private sealed class SquaredComponent {
        /// <summary>
        /// The plain form leaves Right null and Operation as Nop, so plain components agree with
        /// each other in AllComponentsShareOneValue.
        /// </summary>
        public readonly Instruction Square;
        public readonly FieldAnalysisContext Field;
        public readonly StructLocation Left;

        public StructLocation? Right;
        public OpCode Operation;
        public Instruction? OperationInstruction;
        public LocalVariable? Temporary;

        public SquaredComponent(Instruction square, FieldAnalysisContext field, StructLocation left) {
            Square = square;
            Field = field;
            Left = left;
            Operation = OpCode.Nop;
        }
    }
}
