using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>
    /// Proves that a local holds a managed reference of its declared type at a given use.
    /// The proof follows single dominating definitions through copies, field loads, calls and object construction, within a fixed step budget.
    /// Any step it cannot prove makes the whole proof fail.
    /// </summary>
    internal static class ReferenceValueProof
    {
        /// <summary>
        /// State shared by the steps of one proof
        /// </summary>
        private struct ProofState
        {
            public Dictionary<Instruction, Block> blocks;
            public DominatorInfo dominance;
            public int budget;
            public Dictionary<LocalVariable, Instruction[]> groups;
            public MethodAnalysisContext method;
            /// <summary>
            /// Every move this proof accepted as a capture, so success can seal exactly the instructions it relies on
            /// </summary>
            public HashSet<Instruction> captures;
        }

        internal static bool Proves(MethodAnalysisContext method, LocalVariable value, Instruction use)
        {
            var state = new ProofState { method = method };
            var graph = state.method.ControlFlowGraph;
            state.blocks = graph.Blocks
                .SelectMany(b => b.Instructions.Select(i => (i, b)))
                .ToDictionary(p => p.Item1, p => p.Item2);
            state.groups = graph.Instructions
                .Where(i => i.Destination is LocalVariable)
                .GroupBy(i => (LocalVariable)i.Destination)
                .ToDictionary(g => g.Key, g => g.ToArray());
            state.dominance = DominatorInfo.ForDominanceQueries(graph);
            state.budget = 128;
            state.captures = new HashSet<Instruction>();

            if (!AdmitsReferenceValue(value, use, ref state))
            {
                return false;
            }

            foreach (var capture in state.captures)
            {
                capture.PreservesReadTiming = true;
            }
            return true;
        }

        /// <summary>
        /// Whether a value denotes a GC-tracked managed reference under il2cpp
        /// Pointers, IntPtr and value types are excluded
        /// String 14, Class 18, Array 20, GenericInst 21, Object 28, SZArray 29
        /// </summary>
        internal static bool ManagedReference(TypeAnalysisContext type)
        {
            return type is not null && !type.IsValueType && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY;
        }

        /// <summary>
        /// A managed reference that is the expected type itself or assignable to it
        /// </summary>
        private static bool Compatible(TypeAnalysisContext actual, TypeAnalysisContext expected)
        {
            return ManagedReference(actual) && (ReferenceEquals(actual, expected) || actual.IsAssignableTo(expected));
        }

        /// <summary>
        /// Whether the accessed offset is the field's offset; for a field of a closed generic the computed closed layout decides
        /// </summary>
        internal static bool FieldOffsetMatches(FieldReference field)
        {
            if (field.Field is not ConcreteGenericFieldAnalysisContext concrete)
            {
                return field.Offset == field.Field.Offset;
            }
            var layout = GenericFieldLayout.Get(concrete.DeclaringType);
            return layout is not null && !layout.WidthsAreStoodIn
                && layout.Fields.Any(placement => ReferenceEquals(placement.DefinitionField, concrete.BaseFieldContext) && placement.Offset == field.Offset && placement.Size == 8 && SameClosedType(placement.FieldType, concrete.FieldType));
        }

        /// <summary>
        /// Generic instances are DISTINCT objects never reference-equal, so closed type identity compares heads and arguments pairwise
        /// </summary>
        internal static bool SameClosedType(TypeAnalysisContext left, TypeAnalysisContext right)
        {
            return ReferenceEquals(left, right)
                || left is GenericInstanceTypeAnalysisContext a && right is GenericInstanceTypeAnalysisContext b && ReferenceEquals(a.GenericType, b.GenericType)
                && a.GenericArguments.Count() == b.GenericArguments.Count() && a.GenericArguments.Zip(b.GenericArguments, (x, y) => SameClosedType(x, y)).All(same => same);
        }

        /// <summary>
        /// Block membership, then definition dominates consumer, or same block with the definition earlier
        /// </summary>
        private static bool Dominates(Instruction definition, Instruction consumer, ref ProofState state)
        {
            if (!state.blocks.TryGetValue(definition, out var definitionBlock) || !state.blocks.TryGetValue(consumer, out var consumerBlock))
            {
                return false;
            }

            return ReferenceEquals(definitionBlock, consumerBlock)
                ? definitionBlock.Instructions.IndexOf(definition) < definitionBlock.Instructions.IndexOf(consumer)
                : state.dominance.Dominates(definitionBlock, consumerBlock);
        }

        /// <summary>
        /// No opaque memory mutation along ANY path between definition and consumer: walk consumer's predecessors backwards to the definition, fail on a call, or fail if the walk escapes to entry
        /// </summary>
        private static bool NoInterveningMemoryMutation(LocalVariable local, Instruction definition, Instruction consumer, ref ProofState state)
        {
            if (ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _))
            {
                return true;
            }

            if (local.Register.Name.ToUpperInvariant() is "RBX" or "RBP" or "RSI" or "RDI" or "R12" or "R13" or "R14" or "R15")
            {
                return true;
            }

            var pending = new Stack<(Block block, int before)>();
            var settled = new HashSet<(Block block, int before)>();
            pending.Push((state.blocks[consumer], state.blocks[consumer].Instructions.IndexOf(consumer)));
            while (pending.TryPop(out var item))
            {
                if (!settled.Add(item))
                {
                    continue;
                }

                var reachesDefinition = false;
                for (var i = item.before - 1; i >= 0; i--)
                {
                    var instruction = item.block.Instructions[i];
                    if (ReferenceEquals(instruction, definition))
                    {
                        reachesDefinition = true;
                        break;
                    }
                    if (instruction.OpCode is OpCode.Call or OpCode.IndirectCall)
                    {
                        return false;
                    }
                }

                if (reachesDefinition)
                {
                    continue;
                }
                if (item.block.Predecessors.Count == 0 && definition is not null)
                {
                    return false;
                }
                foreach (var edge in item.block.Predecessors)
                {
                    pending.Push((edge, edge.Instructions.Count));
                }
            }

            return true;
        }

        /// <summary>
        /// Whether local, read at consumer, provably holds a managed reference of its declared type; each step spends budget
        /// </summary>
        private static bool AdmitsReferenceValue(LocalVariable local, Instruction consumer, ref ProofState state)
        {
            if (local.TypeFromSiblingSlotVersion || !ManagedReference(local.Type) || --state.budget < 0)
            {
                return false;
            }
            if (!state.groups.TryGetValue(local, out var defs))
            {
                // No instruction writes this local, so it is an argument: implicit this, or a declared parameter
                return (local.IsThis ? state.method.DeclaringType : local.ParameterIndex >= 0 && local.ParameterIndex < state.method.Parameters.Count ? state.method.Parameters[local.ParameterIndex].ParameterType : null) == local.Type
                    && NoInterveningMemoryMutation(local, null, consumer, ref state);
            }

            if (defs is not { Length: 1 } || defs[0] is not { } onlyDefinition || !Dominates(onlyDefinition, consumer, ref state) || !NoInterveningMemoryMutation(local, onlyDefinition, consumer, ref state))
            {
                return false;
            }

            switch (onlyDefinition)
            {
                case { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } move:
                    switch (move.Operands[1])
                    {
                        case LocalVariable { } source:
                            return Compatible(source.Type, local.Type) && AdmitsReferenceValue(source, move, ref state);
                        case FieldReference { Parent: null, Access: (_, 8) } field when FieldOffsetMatches(field) && Compatible(field.Field.FieldType, local.Type):
                            if (!(field.Field.IsStatic || field.Local is { } receiver && Compatible(receiver.Type, field.Field.DeclaringType) && AdmitsReferenceValue(receiver, move, ref state)))
                            {
                                return false;
                            }
                            state.captures.Add(move);
                            return true;
                        default:
                            return false;
                    }
                case { OpCode: OpCode.Call, Operands.Count: >= 2 } call when call.Operands[1] == local && call.Operands[0] is MethodAnalysisContext constructor:
                {
                    // Only a call binding THE slot this proof named can grant it: an ambiguous or typeless construction proves nothing
                    var objectConstruction = call.Operands is [.., var tail] && tail is "$object-construction";
                    if (call.Operands.Count < constructor.Parameters.Count + (objectConstruction || !constructor.IsStatic ? 3 : 2))
                    {
                        return false;
                    }
                    return objectConstruction
                        ? constructor.Name == ".ctor" && !constructor.IsStatic && ReferenceEquals(constructor.DeclaringType, local.Type)
                        : Compatible(constructor.ReturnType, local.Type);
                }
                case { OpCode: OpCode.Call, Operands.Count: 3 } whole when whole.Operands[1] == local && whole.Operands[0] is string helper && ObjectConstructionRecovery.IsObjectNewHelper(helper):
                {
                    // The class argument may reach the helper through plain copies, which are followed back to the runtime class or type
                    var classArgument = whole.Operands[2];
                    var castInstruction = whole;
                    while (classArgument is LocalVariable { } cast)
                    {
                        if (--state.budget < 0 || cast.TypeFromSiblingSlotVersion
                            || !state.groups.TryGetValue(cast, out var castDefs) || castDefs is not { Length: 1 } || castDefs[0] is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } castMove
                            || !Dominates(castMove, castInstruction, ref state) || !NoInterveningMemoryMutation(cast, castMove, castInstruction, ref state))
                        {
                            return false;
                        }
                        classArgument = castMove.Operands[1];
                        castInstruction = castMove;
                    }
                    return ReferenceEquals(classArgument is RuntimeClassTypeAnalysisContext rt ? rt.RepresentedType : classArgument as TypeAnalysisContext, local.Type);
                }
            }
            return false;
        }
    }
}
