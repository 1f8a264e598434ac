/*
 * Rewrites ISIL operands that load entries from a method's generic context table so that they
 * refer to the resolved type directly. Run walks each operand backwards through single-definition,
 * dominating moves and pointer-sized slot loads to a method root, collecting slot indexes that the
 * resolve callback turns into a type. A resolved type is published only when canName accepts it
 * and neither HasUnresolvedCastJoin nor HasMetadataStorageAlias links the rewritten row to
 * unresolved or stored values. CanNameType applies C# nested and assembly accessibility rules
 * relative to a scope type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces loads of method generic-context class entries with the classes they resolve to, where those classes can be named.
/// </summary>
internal static class NamedMethodClassEntries
{
    /// <summary>
    /// Collects every local that is connected to the publication's destination through plain moves
    /// and phis, then reports whether any instruction writes through a memory operand addressed by
    /// one of those locals. It returns false when the destination is not a local.
    /// </summary>
    internal static bool HasMetadataStorageAlias(ISILControlFlowGraph graph, Instruction publication)
    {
        if (publication.Destination is not LocalVariable root) return false;

        // Moves and phis create equivalent aliases. Numeric conversions sever the identity.
        var identityEdges = new Dictionary<LocalVariable, HashSet<LocalVariable>>();
        foreach (var instruction in graph.Instructions)
        {
            // Conversions and width extensions are skipped, so only value-preserving copies join
            // the set.
            if (instruction.OpCode is not (OpCode.Move or OpCode.Phi) ||
                instruction.NumericConversion is not null ||
                instruction.WidthExtension is not null) continue;

            if (instruction.Destination is not LocalVariable destination) continue;
            // For moves and phis the first operand is the written one, so sources start at the
            // second.
            foreach (var source in instruction.Operands.Skip(1).OfType<LocalVariable>())
            {
                if (!identityEdges.TryGetValue(destination, out var destinationEdges))
                    identityEdges[destination] = destinationEdges = [];
                if (!identityEdges.TryGetValue(source, out var sourceEdges))
                    identityEdges[source] = sourceEdges = [];
                // Edges go both ways so the flood below reaches both the sources of a copy and the
                // copies made from it.
                destinationEdges.Add(source);
                sourceEdges.Add(destination);
            }
        }

        var connected = new HashSet<LocalVariable>();
        var pending = new Stack<LocalVariable>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var local = pending.Pop();
            // Add fails for locals already reached, which stops phi loops from cycling forever.
            if (!connected.Add(local) || !identityEdges.TryGetValue(local, out var related)) continue;
            foreach (var value in related) pending.Push(value);
        }

        // For example, if the root r is copied to t and some row writes to [t+0x10], the result is
        // true.
        return graph.Instructions.Any(row => row.Destination is MemoryOperand dest &&
                                              TouchesConnected(dest));

        bool TouchesConnected(object? value) => value switch
        {
            LocalVariable local => connected.Contains(local),
            MemoryOperand memory => TouchesConnected(memory.Base) || TouchesConnected(memory.Index),
            _ => false,
        };
    }

    internal static bool CanPublishInterface(TypeAnalysisContext type, TypeAnalysisContext scope) =>
        type.IsInterface && CanNameType(type, scope);

    /// <summary>
    /// Follows the publication's local forward through moves, phis and class tests, tracking
    /// whether a test has been passed. It returns true when such a tested value meets, at a phi,
    /// another incoming local produced by an indirect call or an unresolved call.
    /// </summary>
    internal static bool HasUnresolvedCastJoin(ISILControlFlowGraph graph, Instruction publication)
    {
        if (publication.Destination is not LocalVariable root) return false;

        // Casts, boxes and the two is-inst helper calls count as class tests; for calls the first
        // operand is the target name.
        bool ClassTest(Instruction i) => i.OpCode is OpCode.Cast or OpCode.Box ||
            i.OpCode == OpCode.Call && i.Operands.Count >= 4 && i.Operands[0] is "il2cpp_vm_object_is_inst" or "il2cpp_codegen_object_is_inst";

        var rows = graph.Instructions.ToArray();
        var definitions = rows.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var uses = new Dictionary<LocalVariable, List<Instruction>>();
        foreach (var row in rows)
            // A call's destination is its result, not an operand.
            foreach (var value in row.Operands.Where(value => value != row.Destination).OfType<LocalVariable>().Distinct())
            {
                if (!uses.TryGetValue(value, out var users)) uses[value] = users = [];
                users.Add(row);
            }

        // Each item pairs a local with whether a class test lies on its path. Visited keys on the
        // pair, so a local first reached untested is visited again once it is reached tested.
        var pending = new Queue<(LocalVariable Local, bool Class)>();
        var visited = new HashSet<(LocalVariable, bool)>();
        // The publication row itself counts as a test when it is a cast, box or is-inst call.
        pending.Enqueue((root, ClassTest(publication)));

        bool Definition(LocalVariable local, HashSet<LocalVariable> seen)
        {
            // The seen set stops recursion through phi cycles, and a local with no definition is
            // not treated as unresolved.
            if (!seen.Add(local) || !definitions.TryGetValue(local, out var rows)) return false;
            foreach (var producer in rows)
            {
                // Indirect calls, and calls whose target is not a resolved method, produce values
                // whose class is unknown here.
                if (producer.OpCode == OpCode.IndirectCall || producer.OpCode == OpCode.Call && producer.Operands[0] is not MethodAnalysisContext)
                    return true;
                // Move and Phi both forward the values of their sources.
                if (producer.OpCode is OpCode.Move or OpCode.Phi)
                    foreach (var source in producer.Operands.Skip(1).OfType<LocalVariable>())
                        if (Definition(source, seen)) return true;
            }
            return false;
        }

        while (pending.Count > 0)
        {
            var item = pending.Dequeue();
            if (!visited.Add(item) || !uses.TryGetValue(item.Local, out var users)) continue;

            foreach (var row in users)
            {
                // A phi only matters once a test has been passed. For example, if root is cast
                // into c and c meets x at a phi, where x comes from an indirect call, the result
                // is true.
                if (item.Class && row.OpCode == OpCode.Phi && row.Operands.Skip(1).OfType<LocalVariable>()
                    .Any(incoming => incoming != item.Local && Definition(incoming, [])))
                    return true;
                bool test = ClassTest(row);
                // The flag is ORed, so once it is set it stays set for every later copy.
                if ((row.OpCode is OpCode.Move or OpCode.Phi || test) &&
                    row.Destination is LocalVariable copied)
                    pending.Enqueue((copied, item.Class | test));
            }
        }
        return false;
    }

    internal static bool CanNameType(TypeAnalysisContext type, TypeAnalysisContext scope)
    {
        // Wrapped and generic instance types are nameable when all of their components are.
        if (type is WrappedTypeAnalysisContext wrap) return CanNameType(wrap.ElementType, scope);
        if (type is GenericInstanceTypeAnalysisContext instance)
            return CanNameType(instance.GenericType, scope) && instance.GenericArguments.All(argument => CanNameType(argument, scope));

        // AnsiClass has the value zero, the same as NotPublic, so the top-level rule admits public
        // types and non-public types from the scope's assembly.
        var scopeAssembly = type.DeclaringAssembly == scope.DeclaringAssembly;
        if (type.DeclaringType is not { } owner)
            return type.Visibility == System.Reflection.TypeAttributes.Public ||
                   type.Visibility == System.Reflection.TypeAttributes.AnsiClass && scopeAssembly;
        // A nested type is nameable only if every enclosing type is nameable as well.
        if (!CanNameType(owner, scope)) return false;

        // Nested access is granted to the owner and its nested types, and where allowed to derived types.
        bool DerivedFromOwner(bool includeDerived)
        {
            // Generic instances are compared by their definitions, so any instantiation of the
            // owner grants access.
            var ownerDefinition = owner is GenericInstanceTypeAnalysisContext genericOwner ? genericOwner.GenericType : owner;
            // The scope and each type enclosing it are checked, because nested types inherit their
            // container's access.
            for (TypeAnalysisContext? context = scope; context is not null; context = context.DeclaringType)
            {
                var contextDefinition = context is GenericInstanceTypeAnalysisContext contextInstance
                    ? contextInstance.GenericType
                    : context;
                if (ReferenceEquals(contextDefinition, ownerDefinition) ||
                    includeDerived && contextDefinition.IsAssignableTo(ownerDefinition)) return true;
            }
            return false;
        }

        // Any visibility not listed is treated as not nameable.
        return type.Visibility switch
        {
            System.Reflection.TypeAttributes.NestedPublic => true,
            System.Reflection.TypeAttributes.NestedAssembly => scopeAssembly,
            System.Reflection.TypeAttributes.NestedPrivate => DerivedFromOwner(false),
            System.Reflection.TypeAttributes.NestedFamily => DerivedFromOwner(true),
            System.Reflection.TypeAttributes.NestedFamORAssem => scopeAssembly || DerivedFromOwner(true),
            System.Reflection.TypeAttributes.NestedFamANDAssem => scopeAssembly && DerivedFromOwner(true),
            _ => false,
        };
    }

    /// <summary>
    /// Only a concrete, fully closed generic method instance is complete at this boundary.
    /// </summary>
    internal static bool IsClosedMetadataRoot(MethodAnalysisContext root) =>
        root is ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: false, MethodRef: not null } instance &&
        !instance.TypeGenericParameters.Any(type => type.HasAnyGenericParameters()) &&
        !instance.MethodGenericParameters.Any(type => type.HasAnyGenericParameters());

    /// <summary>
    /// Returns true only when at least one operand was replaced. The resolve callback receives the
    /// root method and the ordered slot indexes. When a callback is null, that filter passes or
    /// that notification is skipped.
    /// </summary>
    internal static bool Run(ISILControlFlowGraph graph, float version, bool is32Bit,
        Func<MethodAnalysisContext, IReadOnlyList<int>, TypeAnalysisContext?> resolve,
        Func<ulong, MethodAnalysisContext?>? metadataAt = null,
        Func<MethodAnalysisContext, bool>? eligibleRoot = null,
        Func<TypeAnalysisContext, bool>? canName = null, Action<TypeAnalysisContext>? onNamed = null)
    {
        // Nothing is rewritten for 32-bit code, or when no context offset is known for this
        // metadata version.
        if (is32Bit || Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(version, false) is not long contextOffset) return false;

        // Matches an 8-byte load at the context offset with no index, at any depth inside a nested
        // address.
        bool IsContext(object? value) => value is MemoryOperand memory &&
                                         (memory is { Index: null, Scale: 0, ValueSize: 8 } && memory.Addend == contextOffset ||
                                          IsContext(memory.Base) || IsContext(memory.Index));

        bool HasRoot(ISILControlFlowGraph current) =>
            current.Instructions.Any(row => row.Operands.Any(IsContext)) &&
            current.Instructions.Any(row => row.Operands.Any(value => RootValue(value) != null));

        // Skips all further work unless the graph both reads a context table and references a root
        // method.
        if (!HasRoot(graph)) return false;

        // Only one textual store to the base; combined with full dominance, every path into a use shares that definition.
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // Dominance ensures that a definition followed by Source reaches the use on every path.
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // The set is seeded with existing register names so generated locals cannot collide with
        // them.
        var names = new HashSet<string>(definitions.Keys.Select(local => local.Register.Name));
        int number = 0;
        bool changed = false;

        // Used only by HasRoot. It finds a root either as a method operand or through a constant
        // address that metadataAt maps to a method.
        MethodAnalysisContext? RootValue(object? value)
        {
            if (value is MethodAnalysisContext root)
                return eligibleRoot?.Invoke(root) == false ? null : root;

            if (value is not MemoryOperand memory) return null;

            // A constant load may address method metadata directly.
            if (memory is { IsConstant: true, ValueSize: 8 } &&
                metadataAt?.Invoke((ulong)memory.Addend) is { } metadataRoot)
                return eligibleRoot?.Invoke(metadataRoot) == false ? null : metadataRoot;

            return RootValue(memory.Base) ?? RootValue(memory.Index);
        }

        // Walks a local back through uniquely defined plain moves and returns the first value that
        // is not such a local. sourceUse is the last move reached, which becomes the use point for
        // the next step outward.
        bool Source(object value, Instruction use, HashSet<LocalVariable> visited,
                     out object? source, out Instruction? sourceUse)
        {
            sourceUse = use;
            while (value is LocalVariable local && definitions.TryGetValue(local, out var producer))
            {
                var producerBlock = graph.FindBlockByInstruction(producer);
                var useBlock = graph.FindBlockByInstruction(use);

                if (!visited.Add(local) || producer.OpCode != OpCode.Move ||
                    producer.NumericConversion is not null || producer.WidthExtension is not null ||
                    producer.Operands.Count != 2 || producerBlock == null || useBlock == null ||
                    !dominators.Dominates(producerBlock, useBlock) ||
                    producerBlock == useBlock && producerBlock.Instructions.IndexOf(producer) >= producerBlock.Instructions.IndexOf(use))
                {
                    source = null;
                    return false;
                }
                value = producer.Operands[1];
                use = producer;
                sourceUse = use;
            }
            source = value;
            return true;
        }

        bool Path(object value, Instruction use, List<int> path,
                   HashSet<LocalVariable> visited, out MethodAnalysisContext? root)
        {
            root = null;
            // For example, [[m + contextOffset] + 0x18], with m moved from the method root, gives
            // the root and slot 3 (0x18 / 8). Outer slots are added after the recursive call, so
            // the path runs from the root outward.
            if (!Source(value, use, visited, out var source, out var sourceUse)) return false;
            if (source is MethodAnalysisContext current)
            {
                root = current;
                // A null eligibleRoot accepts every root.
                return eligibleRoot?.Invoke(current) != false;
            }
            if (source is MemoryOperand { IsConstant: true, ValueSize: 8 } constant &&
                metadataAt?.Invoke((ulong)constant.Addend) is { } constantRoot)
            {
                root = constantRoot;
                return eligibleRoot?.Invoke(constantRoot) != false;
            }

            // A slot load reads a pointer-aligned entry from the context table reached by an outer path.
            if (source is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } memory ||
                memory.Addend < 0 || memory.Addend % 8 != 0 || memory.Addend / 8 > int.MaxValue ||
                !Source(memory.Base, sourceUse, visited, out var add, out var addUse) ||
                add is not MemoryOperand { Index: null, Scale: 0, ValueSize: 8 } addMemory ||
                addMemory.Addend != contextOffset ||
                !Path(addMemory.Base, addUse, path, visited, out root)) return false;

            // Each context slot is pointer-sized.
            path.Add(Convert.ToInt32(memory.Addend / 8));
            // The slot index was range-checked above, so the conversion cannot overflow.
            return true;
        }

        // Returns the value to store in the operand. A move's source is replaced by the type
        // itself. Elsewhere, a setup move into a fresh local is queued and that local is returned.
        // Unresolved memory is searched recursively and changed in place.
        object? Passthrough(object value, bool direct, ref (Instruction Row, List<Instruction> Setup) a)
        {
            if (value is not MemoryOperand memory) return value;

            var path = new List<int>();
            // A bare root with no slots is not a context entry, so it is left alone.
            if (Path(memory, a.Row, path, [], out var root) && root != null && path.Count > 0)
            {
                var type = resolve(root, path);
                if (type != null)
                {
                    bool publishable = canName == null || canName(type);

                    // Reference casts and metadata rematerialisations are aliases of the class published here.
                    bool join = publishable && (HasUnresolvedCastJoin(graph, a.Row) || HasMetadataStorageAlias(graph, a.Row));
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("named-method-class",
                            a.Row.Address.ToString("X") + " " + a.Row, $"type={type.FullName}; interface={type.IsInterface}; eligible={publishable}; joined={join}; root={root.FullNameWithSignature}; path={string.Join(",", path)}",
                            root.DeclaringType?.FullName ?? "-", root.Name);
                    // A joined or unnameable type is logged but not published, and its address
                    // parts are still searched.
                    if (publishable && !join)
                    {
                        changed = true;
                        onNamed?.Invoke(type);
                        if (direct) return type;

                        string name;
                        // The counter increases until it produces a name not already in use.
                        do name = "named_rgctx_class_" + number++;
                        while (!names.Add(name));

                        var replacement = new LocalVariable(name, new Register(null, name, -1), null);
                        // The address -1 marks the setup move as generated rather than taken from
                        // the binary.
                        a.Setup.Add(new Instruction(-1, OpCode.Move, replacement, type));
                        return replacement;
                    }
                }
            }

            // Inner context loads inside a larger address are rewritten through their base and
            // index.
            memory.Base = memory.Base == null ? null : Passthrough(memory.Base, false, ref a);
            memory.Index = memory.Index == null ? null : Passthrough(memory.Index, false, ref a);
            return memory;
        }

        foreach (var block in graph.Blocks)
            for (int iteration = 0; iteration < block.Instructions.Count; iteration++)
            {
                var row = block.Instructions[iteration];
                // Rows with conversions are left untouched.
                if (row.NumericConversion != null || row.WidthExtension != null) continue;
                // The setup list is shared by all operands of a row, so it gathers every setup
                // move that row needs.
                var a = (Row: row, Setup: new List<Instruction>());
                for (int index = 0; index < row.Operands.Count; index++)
                    if (row.Destination == null || row.Destination != row.Operands[index])
                        row.Operands[index] = Passthrough(row.Operands[index], row.OpCode == OpCode.Move && index == 1, ref a);

                if (a.Setup.Count > 0)
                {
                    // Setup moves are inserted before the row. Advancing by their count makes the
                    // next step skip past the row, so neither the setup moves nor the row are
                    // scanned again.
                    block.Instructions.InsertRange(iteration, a.Setup);
                    iteration += a.Setup.Count;
                }
            }

        return changed;
    }
}
