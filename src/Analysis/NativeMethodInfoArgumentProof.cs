/*
 * Resolve checks each argument operand of a native call from index 2 onward. SameBitsProducer
 * traces the operand back through a map of singly-defined locals and the dominator tree to an
 * absolute memory slot, and the metadata callback turns that slot into a method. The method must
 * then pass shape, target, override, return-buffer and position checks. IsRegisteredSharedTarget
 * is a separate entry point that decides whether a concrete clone may stand in for a call target.
 * It relies on SameMetadataSignatureAndAbi, which uses NoOverrides, Arguments, ClosedArgument and
 * Abi. Abi reduces each type to a string token, and tokens are compared only by equality.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis
{
    // Proves that a native method metadata pointer reaches a native call operand through unique,
    // dominating, non-synthetic move chains. Only an absolute, pointer-aligned metadata slot is accepted, and
    // the resolved method must match the call target, carry no overrides and sit at its expected argument position.
    internal static class NativeMethodInfoArgumentProof
    {
        /// <summary>
        /// Returns the single accepted method, or null when a precondition fails or no argument is
        /// accepted. It also returns null as soon as two arguments accept different methods. The
        /// same method accepted at two positions is kept.
        /// </summary>
        internal static MethodAnalysisContext Resolve(
            ISILControlFlowGraph graph,
            Instruction call,
            int pointerSize,
            Func<ulong, MethodAnalysisContext> metadata,
            DominatorInfo dominators = null,
            Action<string> trace = null,
            Func<ulong, MethodAnalysisContext, bool> registeredSharedTarget = null)
        {
            // Arguments start at operand index 2, so a call needs at least three operands. A call
            // with Address 0 is rejected, just as a producer with Address 0 is refused in
            // SameBitsProducer.
            if (pointerSize != 8 || call.OpCode != OpCode.Call || call.Address == 0 || call.Operands.Count < 3 ||
                call.Operands[0] is not ulong nativeTarget || nativeTarget == 0)
                return null;

            // Only locals written by exactly one non-Nop instruction enter the map. A local
            // assigned in two branches is left out, so tracing through it ends with
            // producer-not-unique.
            var definitions = graph.Instructions
                .Where(i => i.OpCode != OpCode.Nop && i.Destination is LocalVariable)
                .GroupBy(i => (LocalVariable)i.Destination)
                .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
            // When the caller passes no dominator info, it is built here once per call to Resolve.
            // Callers resolving many calls in one graph can pass a shared instance instead.
            dominators ??= DominatorInfo.ForDominanceQueries(graph);

            MethodAnalysisContext resolved = null;
            // The loop does not stop at the first accepted argument, so a conflicting later
            // argument can still void the result.
            for (var argument = 2; argument < call.Operands.Count; argument++)
            {
                var value = SameBitsProducer(call.Operands[argument], out var refusal);
                if (value is null)
                {
                    trace?.Invoke($"arg={argument} {refusal}");
                    continue;
                }
                // A non-null result that is not a memory operand means the chain ended at
                // something other than a slot read, such as a register or a constant, so it proves
                // nothing.
                if (value is not MemoryOperand slot)
                {
                    trace?.Invoke($"arg={argument} terminal={value.GetType().Name}");
                    continue;
                }
                // The slot must be a plain 8-byte read of a positive absolute address with no base
                // or index. An addend of 0x1A2B8 passes the alignment test because 0x1A2B8 % 8 ==
                // 0, while 0x1A2BC leaves 4 and is refused.
                if (slot is not { Base: null, Index: null, Scale: 0, Addend: > 0, ValueSize: 8, IsRecoveredLane: false } ||
                    slot.Addend % pointerSize != 0)
                {
                    trace?.Invoke($"arg={argument} metadata-slot-shape:{slot}");
                    continue;
                }
                var candidate = metadata((ulong)slot.Addend);
                // The trace text is built before the null check, and the null-conditional access
                // keeps it from throwing when the lookup failed.
                var detail = $"arg={argument} slot={slot.Addend:X} target={nativeTarget:X} metadataTarget={candidate?.UnderlyingPointer:X} signature={candidate}";
                if (candidate is null)
                {
                    trace?.Invoke($"{detail} unresolved-metadata");
                    continue;
                }
                // The metadata must name the call target itself unless the caller registers the target as a
                // shared variant of it.
                if (candidate.UnderlyingPointer != nativeTarget &&
                    registeredSharedTarget?.Invoke(nativeTarget, candidate) != true)
                {
                    trace?.Invoke($"{detail} target-mismatch");
                    continue;
                }
                // The position and ABI checks below read the default signature, so any override of
                // return type, attributes or a parameter type disqualifies the candidate.
                if (candidate.OverrideReturnType is not null || candidate.OverrideAttributes.HasValue ||
                    candidate.Parameters.Any(p => p.OverrideParameterType is not null))
                {
                    trace?.Invoke($"{detail} signature-override");
                    continue;
                }
                // A concrete clone keeps its generic base's override state separately, so check the base as well.
                if (candidate is ConcreteGenericMethodAnalysisContext graphOwned &&
                    (graphOwned.BaseMethodContext.OverrideReturnType is not null ||
                     graphOwned.BaseMethodContext.OverrideAttributes.HasValue ||
                     graphOwned.BaseMethodContext.Parameters.Any(p => p.OverrideParameterType is not null)))
                {
                    trace?.Invoke($"{detail} generic-base-signature-override");
                    continue;
                }
                // Concrete methods are checked for their MethodRef, all others for their definition.
                if ((candidate is ConcreteGenericMethodAnalysisContext { MethodRef: null }) ||
                    (candidate is not ConcreteGenericMethodAnalysisContext && candidate.Definition is null))
                {
                    trace?.Invoke($"{detail} no-metadata-definition");
                    continue;
                }
                // The position formula below counts no extra slot for a hidden return buffer, so
                // methods that need one are excluded.
                if (X64CallingConventionResolver.IsReturningAnOversizedStructure(candidate))
                {
                    trace?.Invoke($"{detail} hidden-return-buffer");
                    continue;
                }
                if (X64CallingConventionResolver.UsesGenericReturnBuffer(candidate))
                {
                    trace?.Invoke($"{detail} generic-return-buffer");
                    continue;
                }
                // The metadata argument follows the receiver (for instance methods) and all parameters.
                var expectedArgument = 2 + (!candidate.IsStatic ? 1 : 0) + candidate.Parameters.Count;
                // An instance method with two parameters expects argument 2 + 1 + 2 = 5. A static
                // method without parameters expects argument 2.
                if (argument != expectedArgument)
                {
                    trace?.Invoke($"{detail} metadata-position expected={expectedArgument}");
                    continue;
                }
                // Different methods proven at two positions make the call ambiguous, so the whole
                // proof is dropped rather than picking one.
                if (resolved is not null && !ReferenceEquals(resolved, candidate))
                {
                    trace?.Invoke($"{detail} conflicting-metadata");
                    return null;
                }
                trace?.Invoke($"{detail} accepted");
                resolved = candidate;
            }
            // This is still null if every argument was skipped.
            return resolved;

            // Follows unique, dominating, non-synthetic, non-converting moves back from the operand.
            object SameBitsProducer(object operand, out string refusal)
            {
                // The walk can only end with "terminal" still set when it reaches a null operand,
                // since every other failure sets its own refusal.
                refusal = "terminal";
                var seen = new HashSet<LocalVariable>();
                // The use starts at the call and then moves to each producer in turn. Each move
                // therefore has to dominate the next instruction in the chain, not only the call.
                var use = call;
                while (operand is LocalVariable local)
                {
                    // A local seen twice means the moves form a loop, which would otherwise never
                    // end.
                    if (!seen.Add(local))
                    {
                        refusal = "producer-cycle";
                        return null;
                    }
                    // The check runs after adding, so chains through up to 16 distinct locals are
                    // allowed and the 17th aborts the walk.
                    if (seen.Count > 16)
                    {
                        refusal = "producer-depth";
                        return null;
                    }
                    if (!definitions.TryGetValue(local, out var producer))
                    {
                        refusal = $"producer-not-unique:{local}";
                        return null;
                    }
                    if (producer.Address == 0)
                    {
                        refusal = "producer-synthetic";
                        return null;
                    }
                    // Only two-operand moves are followed. Operand 1 is the source, which becomes
                    // the next operand to trace.
                    if (producer is not { OpCode: OpCode.Move, Operands.Count: 2 })
                    {
                        refusal = $"producer-opcode:{producer.OpCode}";
                        return null;
                    }
                    if (producer.CarriesASpellableConversion)
                    {
                        refusal = "producer-conversion";
                        return null;
                    }
                    var producerBlock = graph.FindBlockByInstruction(producer);
                    var useBlock = graph.FindBlockByInstruction(use);
                    if (producerBlock is null || useBlock is null)
                    {
                        refusal = "producer-block-missing";
                        return null;
                    }
                    if (!dominators.Dominates(producerBlock, useBlock))
                    {
                        refusal = "producer-not-dominating";
                        return null;
                    }
                    // Dominance is trivially true within one block, so order there is decided by
                    // instruction index instead.
                    if (ReferenceEquals(producerBlock, useBlock) &&
                        producerBlock.Instructions.IndexOf(producer) >= producerBlock.Instructions.IndexOf(use))
                    {
                        refusal = "producer-after-use";
                        return null;
                    }
                    operand = producer.Operands[1];
                    use = producer;
                }
                return operand;
            }
        }

        /// <summary>
        /// Captured must be a concrete clone with a MethodRef. Variants may hold at most one
        /// generic base of it at this pointer plus exactly one concrete clone with a MethodRef. Any
        /// other entry, a second base or a second clone makes the answer false, and so does an
        /// empty list.
        /// </summary>
        internal static bool IsRegisteredSharedTarget(ulong pointer, MethodAnalysisContext captured,
            IReadOnlyList<MethodAnalysisContext> variants)
        {
            if (pointer == 0 || captured is not ConcreteGenericMethodAnalysisContext { MethodRef: not null } native)
                return false;
            // Besides at most one generic base at this pointer, exactly one concrete clone with a MethodRef
            // may be registered; it must point at the target and match the captured method exactly.
            ConcreteGenericMethodAnalysisContext registeredGenericBase = null;
            var foundRegisteredGenericBase = false;
            foreach (var method in variants)
            {
                // An entry counts as the registered base only if it is the captured clone's base
                // context, is generic on the method or its declaring type, has a definition and
                // sits at the same pointer.
                if (ReferenceEquals(method, native.BaseMethodContext) &&
                    (method.GenericParameters.Count > 0 || method.DeclaringType?.GenericParameters.Count > 0) &&
                    method.Definition is not null && method.UnderlyingPointer == pointer)
                {
                    if (foundRegisteredGenericBase)
                        return false;
                    foundRegisteredGenericBase = true;
                    continue;
                }
                // Any entry that is not that base must be the first concrete clone with a
                // MethodRef. Seeing a second one, or any other kind, fails the whole check.
                if (registeredGenericBase is not null || method is not ConcreteGenericMethodAnalysisContext { MethodRef: not null } concrete)
                    return false;
                registeredGenericBase = concrete;
            }
            // The clone must sit at the pointer, its MethodRef's generic variant pointer must
            // equal it, and its signature and ABI must match the captured clone.
            return registeredGenericBase is { UnderlyingPointer: var target } && target == pointer &&
                   registeredGenericBase.MethodRef is { GenericVariantPtr: var variant } && variant == pointer &&
                   SameMetadataSignatureAndAbi(registeredGenericBase, native);
        }

        internal static bool SameMetadataSignatureAndAbi(ConcreteGenericMethodAnalysisContext native,
            ConcreteGenericMethodAnalysisContext concrete)
        {
            // Both must be clones of the same base method, free of overrides, with matching generic arguments,
            // no return buffers, and identical return and parameter ABI.
            if (!ReferenceEquals(native.BaseMethodContext, concrete.BaseMethodContext) ||
                native.BaseMethodContext.Definition is null || !ReferenceEquals(native.BaseMethodContext.Definition, concrete.BaseMethodContext.Definition) ||
                native.IsStatic != concrete.IsStatic || native.Parameters.Count != concrete.Parameters.Count ||
                !NoOverrides(native) || !NoOverrides(concrete) ||
                !SharedGenericInstantiation.IsInstantiationOf(native, concrete) ||
                !Arguments(native.TypeGenericParameters, concrete.TypeGenericParameters) ||
                !Arguments(native.MethodGenericParameters, concrete.MethodGenericParameters) ||
                X64CallingConventionResolver.IsReturningAnOversizedStructure(native) ||
                X64CallingConventionResolver.IsReturningAnOversizedStructure(concrete) ||
                X64CallingConventionResolver.UsesGenericReturnBuffer(native) ||
                X64CallingConventionResolver.UsesGenericReturnBuffer(concrete))
                return false;

            // A null token on either side rejects the pair. The parameter counts were already
            // required to be equal, so Zip pairs every parameter in order. An int parameter and an
            // enum with an int underlying type both give "integer:4" and match.
            var returnAbi = Abi(native.DefaultReturnType);
            return returnAbi is not null && returnAbi == Abi(concrete.DefaultReturnType) &&
                   native.Parameters.Zip(concrete.Parameters, (first, second) =>
                   {
                       var firstAbi = Abi(first.DefaultParameterType);
                       return firstAbi is not null && firstAbi == Abi(second.DefaultParameterType);
                   }).All(matches => matches);
        }

        /// <summary>
        /// The base definition's parameterCount must equal both the clone's and the base context's
        /// parameter counts, and every base parameter needs a definition.
        /// </summary>
        private static bool NoOverrides(ConcreteGenericMethodAnalysisContext method) =>
            !method.OverrideAttributes.HasValue && method.OverrideReturnType is null &&
            !method.OverrideImplAttributes.HasValue &&
            method.Parameters.All(p => p.OverrideParameterType is null && !p.OverrideAttributes.HasValue) &&
            method.BaseMethodContext.Definition is { } metadata &&
            metadata.parameterCount == method.Parameters.Count &&
            method.BaseMethodContext.Parameters.Count == metadata.parameterCount &&
            !method.BaseMethodContext.OverrideAttributes.HasValue &&
            method.BaseMethodContext.OverrideReturnType is null &&
            !method.BaseMethodContext.OverrideImplAttributes.HasValue &&
            method.BaseMethodContext.Parameters.All(p =>
                p.Definition is not null && p.OverrideParameterType is null && !p.OverrideAttributes.HasValue);

        /// <summary>
        /// Arguments are compared pairwise and both must be closed. Only the native side may be a
        /// placeholder. Native object against concrete string gives "reference:8" and passes, while
        /// object against int gives "integer:4" and fails.
        /// </summary>
        private static bool Arguments(IReadOnlyList<TypeAnalysisContext> native, IReadOnlyList<TypeAnalysisContext> concrete)
        {
            if (native.Count != concrete.Count) return false;
            for (var i = 0; i < native.Count; i++)
            {
                var first = native[i];
                var second = concrete[i];
                if (!ClosedArgument(first) || !ClosedArgument(second))
                    return false;
                if (ReferenceEquals(first, second))
                    continue;
                // A System.Object placeholder may stand for any reference type, and an enum placeholder for an
                // enum with the same ABI.
                var sharedObjectPlaceholder = ReferenceEquals(first, first.AppContext.SystemTypes.SystemObjectType) && Abi(second) == "reference:8";
                var sharedEnumPlaceholder = SharedGenericInstantiation.NamesAnEnumPlaceholder(first) && second.IsEnumType && Abi(first) == Abi(second);
                if (!sharedObjectPlaceholder && !sharedEnumPlaceholder)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Open or indirect forms are refused outright. Array element types and generic arguments
        /// are checked recursively, with the depth capped at 16. Any other type needs a definition
        /// and no generic parameters of its own.
        /// </summary>
        private static bool ClosedArgument(TypeAnalysisContext type, int depth = 0)
        {
            if (depth > 16) return false;
            // The type with this namespace and name is refused outright as a generic argument.
            if (type is { Namespace: "Unity.IL2CPP.Metadata", Name: "__Il2CppFullySharedGenericType" })
                return false;
            if (type is GenericParameterTypeAnalysisContext or ByRefTypeAnalysisContext or PointerTypeAnalysisContext or RuntimeClassTypeAnalysisContext or
                { Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID or Il2CppTypeEnum.IL2CPP_TYPE_FNPTR })
                return false;
            switch (type)
            {
                case SzArrayTypeAnalysisContext sz:
                    return ClosedArgument(sz.ElementType, depth + 1);
                case ArrayTypeAnalysisContext array:
                    return ClosedArgument(array.ElementType, depth + 1);
                case GenericInstanceTypeAnalysisContext generic:
                    return generic.GenericArguments.All(argument => ClosedArgument(argument, depth + 1));
                case WrappedTypeAnalysisContext:
                    return false;
                default:
                    return type.Definition is not null && type.GenericParameters.Count == 0;
            }
        }

        // A null is a proof rejection; values are spellable size tokens only.
        private static string Abi(TypeAnalysisContext type, int depth = 0)
        {
            if (depth > 16)
                return null;
            // A by-ref is handled before ClosedArgument, which refuses by-refs. Its token wraps
            // the element's token, and a by-ref to void yields null.
            if (type is ByRefTypeAnalysisContext byRef)
            {
                var byRefElement = Abi(byRef.ElementType, depth + 1);
                return byRefElement is null || byRefElement == "void" ? null : $"byref:{byRefElement}";
            }
            // Void is matched before ClosedArgument, which refuses void, so return types of void
            // still produce a token.
            if (type.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
                return "void";
            if (!ClosedArgument(type))
                return null;
            // Every reference type shares one 8-byte token, and that is what lets an object
            // placeholder match any reference type.
            if (!type.IsValueType)
                return "reference:8";
            // An enum reduces to its underlying type, so an enum over short gives "integer:2".
            if (type.IsEnumType)
            {
                var enumUnderlying = type.EnumUnderlyingType;
                return enumUnderlying is null ? null : Abi(enumUnderlying, depth + 1);
            }
            return type.Type switch
            {
                Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => "integer:1",
                Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => "integer:2",
                Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => "integer:4",
                Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => "integer:8",
                Il2CppTypeEnum.IL2CPP_TYPE_R4 => "float:4",
                Il2CppTypeEnum.IL2CPP_TYPE_R8 => "float:8",
                _ => null
            };
        }
    }
}
