/*
 * Finds locals proven to hold zero in ISIL code, rewrites reads of them where a typed counterpart
 * fixes the value's width, and propagates types to and from zero-valued locals.
 * FindProvenPhiZeroes asks a shared PhiZeroProof which phi destinations are zero, collects their
 * inputs, extends the set through local-to-local moves, and then prunes any local whose proof does
 * not dominate every non-phi read. FindPollutedPhiZeroes narrows that result to struct-like
 * value-type locals. RewriteKnownZeroReads takes a zero set and uses ClassifyZeroFieldUse and
 * ClassifyZeroUse to pick the operand positions whose expected type is known. The remaining
 * helpers find zero locals shared by several copies, follow their single-definition copies, fill
 * in missing or placeholder local types, and specialize shared generic call targets from the types
 * of their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Finds the inputs of proven-zero phi destinations, extended through
    /// plain local-to-local moves, whose proof dominates every non-phi read.
    /// </summary>
    internal static HashSet<LocalVariable> FindProvenPhiZeroes(ISILControlFlowGraph graph)
    {
        // Only phis that define a local are gathered, because the proof and the candidate set both
        // work on locals.
        var phis = graph.Blocks
            .SelectMany(block => block.Instructions)
            .Where(instruction => instruction.OpCode == OpCode.Phi && instruction.Destination is LocalVariable)
            .ToList();

        // With no phi there is nothing to prove, so the proof object is never built.
        if (phis.Count == 0)
            return [];

        // The same proof object answers every Prove and DominatesUse query in this method.
        var proof = new PhiZeroProof(graph);
        var candidates = new HashSet<LocalVariable>();

        foreach (var phi in phis)
        {
            // Only a definite True counts; any other status skips the phi, and CollectInputs then
            // adds this phi's inputs to the candidates.
            if (proof.Prove((LocalVariable)phi.Destination) != PhiZeroStatus.True)
                continue;

            proof.CollectInputs((LocalVariable)phi.Destination, candidates);
        }

        if (candidates.Count == 0)
            return [];

        // Repeats until a full pass adds nothing, because a move can come before the move that
        // feeds it. For example, with a a candidate, "c = b" listed before "b = a": the first pass
        // adds b, and the second pass adds c.
        bool progress;
        do
        {
            progress = false;
            foreach (var instruction in graph.Blocks.SelectMany(block => block.Instructions))
            {
                // Operand 0 is the move's destination and operand 1 its source; moves from
                // constants or fields are ignored.
                if (instruction is not { OpCode: OpCode.Move, Operands: [LocalVariable destination, LocalVariable source] })
                    continue;
                // Destinations already present are skipped, and the set only grows inside this
                // loop, so the loop must end.
                if (!candidates.Contains(source) || candidates.Contains(destination))
                    continue;
                if (proof.Prove(destination) != PhiZeroStatus.True)
                    continue;

                progress |= candidates.Add(destination);
            }
        } while (progress);

        // A candidate survives only if its proof dominates every non-phi instruction that reads
        // it, checked at that block and instruction index; one failing read removes the local.
        foreach (var block in graph.Blocks)
        {
            for (var index = 0; index < block.Instructions.Count; index++)
            {
                var instruction = block.Instructions[index];
                if (instruction.OpCode == OpCode.Phi)
                    continue;

                // Removing inside this loop is allowed because candidates is only queried here,
                // not enumerated.
                foreach (var local in instruction.Sources.OfType<LocalVariable>())
                    if (candidates.Contains(local) && !proof.DominatesUse(local, block, index))
                        candidates.Remove(local);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Finds proven zeroes held in non-scalar value-type locals, extended
    /// through move and phi links between proven zeroes.
    /// </summary>
    internal static HashSet<LocalVariable> FindPollutedPhiZeroes(ISILControlFlowGraph graph)
    {
        // Keeps the proven zeroes whose type is a non-enum value type that is not a pointer,
        // byref, runtime class or scalar primitive, so in effect struct-like locals.
        var provenZeroes = FindProvenPhiZeroes(graph);
        var scalarZeroes = provenZeroes
            .Where(local => local.Type is { IsValueType: true, IsEnumType: false }
                and not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext
                    and not RuntimeClassTypeAnalysisContext
                && !MetadataResolver.IsScalarPrimitive(local.Type))
            .ToHashSet();
        if (scalarZeroes.Count == 0)
            return [];

        // A move or phi whose own destination is a proven zero joins the set when any operand
        // after operand 0 already belongs to it. For example, a phi d = (s, t) with s in the set
        // adds d even when d's type is scalar.
        bool progress;
        do
        {
            progress = false;
            foreach (var instruction in graph.Blocks.SelectMany(block => block.Instructions))
            {
                if (instruction.OpCode is not (OpCode.Move or OpCode.Phi))
                    continue;
                if (instruction.Destination is not LocalVariable destination || !provenZeroes.Contains(destination))
                    continue;
                if (!instruction.Operands.Skip(1).OfType<LocalVariable>().Any(scalarZeroes.Contains))
                    continue;

                progress |= scalarZeroes.Add(destination);
            }
        } while (progress);
        return scalarZeroes;
    }

    /// <summary>
    /// Walks the instructions once and asks TryRewriteUse to rewrite zero reads in three positions:
    /// a move's source stored into a field, either side of an integer equality test against a
    /// field, and call arguments typed by the callee's parameters. Returns true if any rewrite
    /// succeeded.
    /// </summary>
    internal static bool RewriteKnownZeroReads(
        List<Instruction> instructions,
        HashSet<LocalVariable> zeroes,
        HashSet<Instruction> carryingReturnBuffer)
    {
        // With no known zeroes, nothing is attempted and nothing is recorded in HappyPaths.
        if (zeroes.Count == 0)
            return false;

        var changed = false;
        // Every attempt is recorded: a success marks the list as changed, and a refusal is
        // recorded with its reason.
        void RewriteUse(Instruction instruction, int operandIndex, TypeAnalysisContext? expectedType)
        {
            var refusal = TryRewriteUse(instruction, operandIndex, expectedType, zeroes);
            if (refusal == ZeroUseRefusal.None)
            {
                changed = true;
                ApplicationAnalysisContext.HappyPaths.Record(ZeroHappyPath.UsageSynthesized);
            }
            else
            {
                ApplicationAnalysisContext.HappyPaths.Refuse(refusal);
            }
        }
        foreach (var instruction in instructions)
        {
            // Converting moves are excluded. The field in operand 0 supplies the expected type for
            // the source in operand 1, and only when its width is confirmed.
            if (instruction is { OpCode: OpCode.Move, NumericConversion: null, Operands.Count: 2 }
                && ClassifyZeroFieldUse(instruction.Operands[0]) == ZeroUseRefusal.None)
            {
                RewriteUse(instruction, 1, GetOperandType(instruction.Operands[0]));
            }

            // Floating-point comparisons are excluded. Each side is rewritten against the type of
            // the other side, but only when that other side is a field of confirmed width.
            if (instruction.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual && instruction.Operands.Count == 3
                && instruction.FloatingDomain == null)
            {
                if (ClassifyZeroFieldUse(instruction.Operands[1]) == ZeroUseRefusal.None)
                    RewriteUse(instruction, 2, GetOperandType(instruction.Operands[1]));
                if (ClassifyZeroFieldUse(instruction.Operands[2]) == ZeroUseRefusal.None)
                    RewriteUse(instruction, 1, GetOperandType(instruction.Operands[2]));
            }

            // Calls whose result goes through a return buffer are left alone.
            if (instruction.IsCall && !carryingReturnBuffer.Contains(instruction))
            {
                // Constructors are skipped. Call has one more leading operand than the other call
                // opcodes, and an instance receiver adds one more, so an instance target via Call
                // has its first argument at index 3 and a static one via another call opcode at
                // index 1.
                if (instruction.Operands[0] is MethodAnalysisContext { Name: not ".ctor" } method)
                {
                    var firstArgument = (instruction.OpCode == OpCode.Call ? 2 : 1)
                        + (!method.IsStatic ? 1 : 0);
                    // If the operands do not cover every declared parameter, no argument of this
                    // call is touched.
                    if (instruction.Operands.Count >= firstArgument + method.Parameters.Count)
                    {
                        for (var parameter = 0; parameter < method.Parameters.Count; parameter++)
                        {
                            var argument = firstArgument + parameter;
                            RewriteUse(instruction, argument, method.Parameters[parameter].ParameterType);
                        }
                    }
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Classifies a zero-source operand whose counterpart fixes its width.
    /// </summary>
    internal static ZeroUseRefusal ClassifyZeroFieldUse(object operand)
    {
        // A counterpart that is not a field gives no width to compare against.
        if (operand is not FieldReference field)
            return ZeroUseRefusal.UnknownExtent;
        var fieldType = field.Field.FieldType;
        // The type check comes first, so unsupported types are refused with their type reason
        // rather than an extent reason.
        var typeRefusal = ClassifyZeroUse(fieldType);
        if (typeRefusal != ZeroUseRefusal.None)
            return typeRefusal;
        // The access must carry an offset and a positive length in bytes.
        if (field.Access is not ({ } offset, var length) || length <= 0)
            return ZeroUseRefusal.UnknownExtent;

        if (fieldType.IsEnumType)
        {
            var underlying = X64CallingConventionResolver.TryGetEnumUnderlyingType(fieldType);
            if (underlying == null || underlying.IsEnumType)
                // Unsized and nested metadata are not an authority for operand width.
                return ZeroUseRefusal.UnknownExtent;
            fieldType = underlying;
        }
        // Enums are measured by their underlying type. A managed reference counts as
        // pointer-sized, but only when the declared field is not an enum.
        var fieldSize = fieldType.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
            Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR => 2,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => 4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 => 8,
            _ when !field.Field.FieldType.IsEnumType && IsManagedReference(fieldType) => fieldType.AppContext.Binary.PointerSizeBytes,
            _ => 0,
        };
        // For example, an I4 field read with length 4 gives None, with length 8 gives
        // ExtentMismatch, and a type with no entry in the table gives UnknownExtent.
        return fieldSize <= 0 ? ZeroUseRefusal.UnknownExtent : length != fieldSize ? ZeroUseRefusal.ExtentMismatch : ZeroUseRefusal.None;
    }

    /// <summary>
    /// Decides whether a resolved zero-use type can have its zero read rewritten.
    /// </summary>
    internal static ZeroUseRefusal ClassifyZeroUse(TypeAnalysisContext? type)
    {
        if (type == null)
            return ZeroUseRefusal.UnknownType;
        // These kinds are refused outright, before any element-type check.
        if (type is GenericParameterTypeAnalysisContext or PointerTypeAnalysisContext or ByRefTypeAnalysisContext
            or RuntimeClassTypeAnalysisContext)
            return ZeroUseRefusal.UnsupportedType;
        // Enums, booleans, chars, and 1- to 8-byte integers are accepted, as are managed
        // references; floating-point types and other value types fall through to UnsupportedType.
        if (type.IsEnumType
            || type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1
            or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_CHAR
            or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2
            or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
            or Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8
            || IsManagedReference(type))
            return ZeroUseRefusal.None;

        return ZeroUseRefusal.UnsupportedType;
    }

    /// <summary>
    /// Copies the value type of a polymorphic zero onto the untyped
    /// destination of a plain local-to-local move.
    /// </summary>
    private static bool ApplyPolymorphicZeroCopies(List<Instruction> instructions, HashSet<LocalVariable> polymorphicZeroes)
    {
        var changed = false;
        foreach (var instruction in instructions)
        {
            if (instruction is not { OpCode: OpCode.Move, NumericConversion: null, Operands.Count: >= 2 }) continue;
            if (instruction.Operands[0] is not LocalVariable destination) continue;
            if (instruction.Operands[1] is not LocalVariable source || !polymorphicZeroes.Contains(source)) continue;
            // Only value-type zero sources are copied; a reference-typed zero source never assigns
            // a type here.
            if (source.Type is not { IsValueType: true }) continue;

            // A legitimate type is not replaced: this pass only fills an
            // otherwise unknown carrier through proven zero provenance.
            changed |= SetTypeIfUnknown(destination, source.Type);
        }
        return changed;
    }

    /// <summary>
    /// Scans in order and tracks, for each local written through operand 0, whether every such
    /// write is a plain move of a zero constant. Candidates are all-zero locals marked
    /// DetachedSharedZero or copied by moves into more than one distinct local. For example, "z =
    /// 0; a = z; b = z" makes z a candidate.
    /// </summary>
    private static HashSet<LocalVariable> FindPolymorphicZeroes(List<Instruction> instructions)
    {
        var zero = new Dictionary<LocalVariable, bool>();
        var incomingSources = new Dictionary<LocalVariable, HashSet<LocalVariable>>();
        foreach (var instruction in instructions)
        {
            if (instruction.Operands.Count > 0 && instruction.Operands[0] is LocalVariable updated)
            {
                // Once one instruction writes an independent value, its old
                // zero definition no longer identifies this carrier.
                var definesZero = instruction.OpCode == OpCode.Move
                    && instruction.NumericConversion == null
                    && instruction.Operands.Count > 1 && IsZeroConstant(instruction.Operands[1]);
                // The first write sets the flag, and later writes are combined with AND, so "z =
                // 0" followed by "z = x" leaves z false for good.
                zero[updated] = zero.TryGetValue(updated, out var current) ? current && definesZero : definesZero;
            }

            // A Destination separate from operand 0 is a definition that is not a zero move, so it
            // clears the flag.
            if (instruction.Destination is LocalVariable destination && (instruction.Operands.Count == 0 || destination != instruction.Operands[0]))
                zero[destination] = false;

            if (instruction.OpCode == OpCode.Move && instruction.Operands.Count > 1
                && instruction.Operands[0] is LocalVariable copiedDestination
                && instruction.Operands[1] is LocalVariable copiedSource)
            {
                if (!incomingSources.TryGetValue(copiedSource, out var destinations))
                    incomingSources[copiedSource] = destinations = [];
                destinations.Add(copiedDestination);
            }
        }

        var candidates = new HashSet<LocalVariable>();
        foreach (var (local, isZero) in zero)
        {
            if (!isZero)
                continue;
            // Locals with no recorded copies are kept only through the DetachedSharedZero flag.
            if (local.DetachedSharedZero || incomingSources.TryGetValue(local, out var destinations) && destinations.Count > 1)
                candidates.Add(local);
        }
        return candidates;
    }

    /// <summary>
    /// Includes single-definition copies of polymorphic zeroes.
    ///
    /// Limiting the closure to one definition avoids incorrectly typing the
    /// join point after a genuinely different branch value.
    /// </summary>
    private static HashSet<LocalVariable> FindZeroDerivedLocals(List<Instruction> instructions, HashSet<LocalVariable> polymorphicZeroes)
    {
        if (polymorphicZeroes.Count == 0)
            return [];

        // Builds the copy graph from source to destinations using plain, non-converting
        // local-to-local moves only.
        var outputs = new Dictionary<LocalVariable, List<LocalVariable>>();
        foreach (var instruction in instructions)
        {
            if (instruction is not { OpCode: OpCode.Move, NumericConversion: null, Operands.Count: > 1 })
                continue;
            if (instruction.Operands[0] is not LocalVariable destination || instruction.Operands[1] is not LocalVariable source)
                continue;
            if (!outputs.TryGetValue(source, out var destinations))
                outputs[source] = destinations = [];
            destinations.Add(destination);
        }

        var definitions = CountDefinitions(instructions);
        var result = new HashSet<LocalVariable>(polymorphicZeroes);
        var queue = new Queue<LocalVariable>(polymorphicZeroes);
        // Breadth-first walk from the seeds. A destination joins only if it has exactly one
        // definition, and a failed Add stops re-queuing, so copy cycles terminate. For example,
        // with z→a→b where b has two definitions, a is added and b is not.
        while (queue.Count > 0)
        {
            if (!outputs.TryGetValue(queue.Dequeue(), out var destinations))
                continue;
            foreach (var destination in destinations)
                if (definitions.GetValueOrDefault(destination) == 1 && result.Add(destination))
                    queue.Enqueue(destination);
        }
        return result;
    }

    /// <summary>
    /// Counts definitions per local: operand 0 when it is a local, plus a distinct Destination. A
    /// local that is both in one instruction counts once.
    /// </summary>
    private static Dictionary<LocalVariable, int> CountDefinitions(List<Instruction> instructions)
    {
        var counts = new Dictionary<LocalVariable, int>();
        void Record(LocalVariable local) => counts[local] = counts.TryGetValue(local, out var count) ? count + 1 : 1;
        foreach (var instruction in instructions)
        {
            var first = instruction.Operands.Count > 0 ? instruction.Operands[0] : null;
            if (first is LocalVariable existing)
                Record(existing);
            if (instruction.Destination is LocalVariable destination && destination != first)
                Record(destination);
        }
        return counts;
    }

    /// <summary>
    /// Sets the type of a local that has none yet; void is never assigned.
    /// </summary>
    private static bool SetTypeIfUnknown(LocalVariable local, TypeAnalysisContext? type)
    {
        // Returns true only when a type was actually assigned, and callers use that result as
        // their change flag.
        if (type == null) return false;
        if (local.Type != null) return false;
        if (IsVoid(type)) return false;

        local.Type = type;
        return true;
    }

    private static bool IsVoid(TypeAnalysisContext type)
    {
        var voidType = type.AppContext?.SystemTypes;
        // Void is matched either by identity with the system void type or by its IL2CPP element
        // type, but only when system types are available.
        return voidType != null && (ReferenceEquals(type, voidType.SystemVoidType) || type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID);
    }

    /// <summary>
    /// Like <see cref="SetTypeIfUnknown"/> but also overwrites an Object
    /// or IntPtr placeholder, and replaces a shared generic instantiation
    /// with a more specific one, for locals that are not parameters.
    /// </summary>
    internal static bool SetTypeIfUnknownOrObject(LocalVariable local, TypeAnalysisContext? type)
    {
        // An untyped local is filled first; the remaining steps apply only to locals that already
        // have a type.
        if (SetTypeIfUnknown(local, type))
            return true;

        // Parameters keep their declared type, and a missing type on either side changes nothing.
        if (local.ParameterIndex >= 0 || type == null || local.Type == null)
            return false;

        // Same generic owner, more concrete applied arguments.
        if (IsMoreSpecificInstantiation(local.Type, type))
        {
            local.Type = type;
            return true;
        }
        // The Object or IntPtr placeholder is replaced only by a class type that is not itself a
        // placeholder, not a value type, not an interface and not a generic parameter.
        if (!IsUnidentifiedSlotType(local.Type) || IsUnidentifiedSlotType(type) || type.IsValueType || type.IsInterface
            || type is GenericParameterTypeAnalysisContext)
            return false;

        local.Type = type;
        return true;
    }

    /// <summary>
    /// Uses identity with the system Object and IntPtr types, not name comparison.
    /// </summary>
    private static bool IsUnidentifiedSlotType(TypeAnalysisContext type)
    {
        var systemTypes = type.AppContext?.SystemTypes;
        return systemTypes != null
            && (ReferenceEquals(type, systemTypes.SystemObjectType) || ReferenceEquals(type, systemTypes.SystemIntPtrType));
    }

    /// <summary>
    /// True only for the same generic definition and arity, where every differing argument moves
    /// from one that IsSharedGenericArgument accepts to a non-shared reference type, with at least
    /// one such change. Identical instantiations return false.
    /// </summary>
    private static bool IsMoreSpecificInstantiation(TypeAnalysisContext current, TypeAnalysisContext candidate)
    {
        if (current is not GenericInstanceTypeAnalysisContext currentInstance
            || candidate is not GenericInstanceTypeAnalysisContext candidateInstance
            || currentInstance.GenericArguments.Count != candidateInstance.GenericArguments.Count
            || !SameTypeName(currentInstance.GenericType, candidateInstance.GenericType))
        {
            return false;
        }

        var strengthenedArgument = false;
        for (var index = 0; index < currentInstance.GenericArguments.Count; index++)
        {
            var currentArgument = currentInstance.GenericArguments[index];
            var candidateArgument = candidateInstance.GenericArguments[index];
            if (SameTypeName(currentArgument, candidateArgument))
                continue;
            if (!IsSharedGenericArgument(currentArgument) || IsSharedGenericArgument(candidateArgument)
                || candidateArgument.IsValueType || candidateArgument is GenericParameterTypeAnalysisContext)
                return false;
            strengthenedArgument = true;
        }

        return strengthenedArgument;
    }

    /// <summary>
    /// Materializes a specialized shared-method target once its generic
    /// arguments are known from already-typed call operands.
    /// </summary>
    private static bool RefineGenericMethodTargets(List<Instruction> instructions)
    {
        // Rewrites operand 0 of each qualifying call in place with the refined target.
        var changed = false;
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode is not (OpCode.Call or OpCode.CallVoid) || instruction.Operands.Count == 0
                || instruction.Operands[0] is not ConcreteGenericMethodAnalysisContext target)
                continue;
            var concrete = RefineGenericMethodTarget(target, instruction);
            if (concrete == null)
                continue;
            instruction.Operands[0] = concrete;
            changed = true;
        }
        return changed;
    }

    private static MethodAnalysisContext? RefineGenericMethodTarget(
        ConcreteGenericMethodAnalysisContext target, Instruction instruction)
    {
        var baseMethod = target.BaseMethodContext;
        // Requires method generic arguments and matching parameter counts, so parameters can be
        // paired by index.
        if (target.MethodGenericParameters.Count == 0 || baseMethod.Parameters.Count != target.Parameters.Count)
            return null;
        var arguments = target.MethodGenericParameters.ToArray();
        // Nothing to refine unless at least one method generic argument is shared.
        if (!Array.Exists(arguments, IsSharedGenericArgument))
            return null;

        // Uses the same operand layout as call arguments in RewriteKnownZeroReads: one more
        // leading slot for Call, and one more for a receiver.
        var first = instruction.OpCode == OpCode.Call ? 2 : 1;
        if (!target.IsStatic)
            first++;
        for (var index = 0; index < baseMethod.Parameters.Count; index++)
        {
            var operand = first + index;
            // Parameters beyond the available operands are simply not checked.
            if (operand >= instruction.Operands.Count)
                break;
            var actual = GetOperandType(instruction.Operands[operand]);
            // Untyped operands are skipped, and any failed unification cancels the refinement.
            // UnifyMethodArgument receives the working argument array, which the loop below
            // inspects for changes.
            if (actual != null && !UnifyMethodArgument(baseMethod.Parameters[index].ParameterType, actual, arguments))
                return null;
        }

        // A new target is built only if some argument slot no longer holds the original reference;
        // otherwise null means no refinement was found.
        for (var i = 0; i < arguments.Length; i++)
        {
            if (!ReferenceEquals(arguments[i], target.MethodGenericParameters[i]))
                return new ConcreteGenericMethodAnalysisContext(baseMethod, target.TypeGenericParameters, arguments);
        }
        return null;
    }
}
