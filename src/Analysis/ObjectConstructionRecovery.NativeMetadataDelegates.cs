/*
 * Decides whether a delegate constructor call in a method's ISIL graph can be rewritten from
 * runtime metadata backed by native-code evidence, and proves that a local reaching a use is
 * non-null. The method overload works only on 64-bit PE binaries. It disassembles the native body
 * lazily, keyed by instruction address, and passes the graph overload two callbacks: one resolves
 * and certifies a delegate's constructor and target, and one confirms that a move copies a whole
 * pointer. ProvenNonNullCapture follows move chains back to a defining instruction, requiring
 * dominance and a single other read at every hop. UnmodifiedDelegateTarget rejects targets whose
 * metadata has been overridden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Returns true only when the chain of plain moves ending at use starts at an allocation or
    /// construction that cannot yield null. Every step must pass the read-count, dominance and
    /// ordering checks below.
    /// </summary>
    internal static bool ProvenNonNullCapture(
        LocalVariable owner,
        Instruction use,
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<LocalVariable,Instruction> definitions,
        Func<Instruction,bool> fullPointerMove
    )
    {
        // Dominators are computed once per call and reused at every hop of the move chain.
        var dominators = new DominatorInfo(graph);
        // The set ends the walk if the move chain loops back to a local already visited, and the
        // method then returns false.
        var seen = new HashSet<LocalVariable>();
        while (seen.Add(owner))
        {
            // Apart from the current use, at most one instruction may read owner. For example, the
            // use plus two other readers returns false.
            if (graph.Instructions.Where(instruction => instruction != use && instruction.Reads(owner)).ToArray().Length > 1)
                return false;
            // A local with no recorded defining instruction cannot be proven non-null.
            definitions.TryGetValue(owner, out var row);
            if (row == null)
                return false;
            var ownerBlock = graph.FindBlockByInstruction(row);
            var useBlock = graph.FindBlockByInstruction(use);
            // The definition must dominate the use. When both are in one block, the definition
            // must also come strictly earlier in its instruction list.
            if (ownerBlock == null
                || useBlock == null
                || !dominators.Dominates(ownerBlock, useBlock)
                || ReferenceEquals(ownerBlock, useBlock) && ownerBlock.Instructions.IndexOf(row) >= ownerBlock.Instructions.IndexOf(use))
            {
                return false;
            }

            if (owner.Type is { IsValueType: false } type
                && type.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
                && graph.Instructions.Any(instruction => instruction.OpCode == OpCode.Newarr && instruction == row && instruction.Writes(owner)))
            {
                return true;
            }

            // A newobj of a concrete reference type (not abstract, not an interface) always yields
            // an object.
            if (row is { OpCode: OpCode.Newobj, NumericConversion: null, Operands: [LocalVariable, TypeAnalysisContext definitionType] }
                && definitionType is { IsValueType: false, IsInterface: false, IsAbstract: false })
            {
                return true;
            }

            // This matches the call shape TryRecoverObjectConstruction emits, with the constructor
            // first, the receiver second and the "$object-construction" tag last.
            if (row is { OpCode: OpCode.Call, NumericConversion: null, Operands.Count: >= 2 }
                && row.Operands[0] is MethodAnalysisContext { Name: ".ctor", IsStatic: false, DeclaringType: { IsValueType: false } } constructor
                && row.Operands[1] is LocalVariable && row.Operands.LastOrDefault() is string { } usageReason
                && usageReason == "$object-construction")
            {
                return true;
            }

            // A three-operand call to an object-new helper, writing the local in operand 1, is an
            // allocation.
            if (row is { OpCode: OpCode.Call, NumericConversion: null, Operands.Count: 3 }
                && row.Operands[0] is string { } helper && row.Operands[1] is LocalVariable && IsObjectNewHelper(helper))
            {
                return true;
            }

            // Otherwise only a plain local-to-local move, with no numeric conversion or width
            // extension, can be followed further back.
            if (row is not { OpCode: OpCode.Move, NumericConversion: null, WidthExtension: null, Operands: [LocalVariable receiver, LocalVariable source] })
                return false;
            // The move is followed only if the callback confirms from native code that the whole
            // pointer is copied. A null callback stops the walk.
            if (fullPointerMove == null || !fullPointerMove(row))
                return false;
            // The next hop treats the move as the use and its source as the local to prove.
            owner = source;
            use = row;
        }
        return false;
    }

    /// <summary>
    /// Only 64-bit PE binaries are handled. All other binaries return false without touching the
    /// graph.
    /// </summary>
    private static bool RecoverMetadataDelegateConstructors(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false })
            return false;
        // Lazy means disassembly runs only when a move actually needs checking. Addresses that
        // decode to more than one instruction are dropped, so each lookup finds at most one
        // instruction.
        var nativeRows = new Lazy<Dictionary<ulong,Iced.Intel.Instruction>>(() => X86Utils.Disassemble(method).GroupBy(row => row.IP).Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single()));
        return RecoverMetadataDelegateConstructors(
            method.ControlFlowGraph,
            (call, type, owner, targetInfo, ctorInfo, definitions) =>
            {
                try
                {
                    // When a bound constructor resolves directly, it is used without the metadata
                    // path. It still has to be accessible and pass a pointer-transfer proof that
                    // has no extra authority reads.
                    var boundConstructor = NativeBoundDelegateConstructorProof.Resolve(method, call, type);
                    if (boundConstructor != null)
                    {
                        return NativeDelegateAccess.Accessible(boundConstructor, method)
                            && NativeDelegatePointerTransfers.Prove(method, call, definitions, Array.Empty<Instruction>(), boundConstructor.IsStatic)
                            ? new(boundConstructor, Array.Empty<Instruction>(), boundConstructor.IsStatic, !boundConstructor.IsStatic)
                            : null;
                    }

                    // Metadata is resolved separately for the constructor info and the target
                    // info. Each result pairs a registered method, a named method and the
                    // instructions read to find it.
                    var metadata = GenericContextMethodRecovery.ResolveDelegateMetadata(method, call, ctorInfo, definitions);
                    var targetMetadata = GenericContextMethodRecovery.ResolveDelegateMetadata(method, call, targetInfo, definitions);
                    // A target that cannot be resolved, or whose metadata has been overridden,
                    // ends the attempt.
                    if (targetMetadata == null || !UnmodifiedDelegateTarget(targetMetadata.Registered))
                        return null;
                    // A certified clone is either proven directly, or has a zero owner (a static
                    // target) together with a bound-constructor match on the target.
                    var certifiedClone = NativeDelegateConstructorCloneProof.IsClone(method, call)
                        || owner is 0 or 0u or 0L or 0UL && NativeBoundDelegateConstructorProof.IsConstructor(method, call, type, targetMetadata.Named);
                    // If the constructor metadata is missing, is not the runtime constructor, or
                    // belongs to a different type, only a certified clone may continue, and it
                    // uses the type's own runtime constructor.
                    if (metadata == null || !NativeDelegateConstructorCloneProof.IsRuntimeConstructor(metadata.Registered) || metadata.Named.DeclaringType is not { } constructorType
                        || !ValueTypeStackBufferRecovery.SameSnapshotType(constructorType, type))
                    {
                        if (!certifiedClone)
                            return null;
                        var runtimeConstructor = GetDefinition(type).Methods.SingleOrDefault(NativeDelegateConstructorCloneProof.IsRuntimeConstructor);
                        if (runtimeConstructor == null)
                            return null;
                        // For a generic instance type, the runtime constructor is instantiated
                        // with that instance's generic arguments.
                        var clonedMethod = type is GenericInstanceTypeAnalysisContext generic
                            ? new ConcreteGenericMethodAnalysisContext(runtimeConstructor, generic.GenericArguments, Array.Empty<TypeAnalysisContext>())
                            : runtimeConstructor;
                        // Reads gathered by the failed constructor lookup are kept as authorities,
                        // or an empty list if there was no metadata.
                        metadata = new(runtimeConstructor, clonedMethod, metadata?.Reads ?? Array.Empty<Instruction>());
                    }
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("delegate-contract", [method.FullNameWithSignature, call.Address.ToString("X"), "metadata", metadata.Named.FullNameWithSignature, targetMetadata?.Named.FullNameWithSignature ?? "no-target", type.FullName]);
                    // The native address the call jumps to is needed so it can be compared with
                    // the constructor's registered native pointer.
                    if (targetMetadata == null || !WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var registration))
                        return null;
                    var constructorNative = NativeEmbeddedMethodInfoRecovery.RegisteredPointer(method.AppContext, metadata.Registered);
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("delegate-contract", [method.FullNameWithSignature, call.Address.ToString("X"), "registration", registration.ToString("X"), constructorNative.ToString("X"), certifiedClone ? "certified-clone" : "no-clone"]);
                    // The call is accepted when the registered pointer is non-zero and either
                    // equals the call target or has an equivalent native body. Without that, it is
                    // accepted only as a certified clone.
                    if (!((constructorNative != 0 && (registration == constructorNative || Utils.NativeBodyEquivalence.TryCompare(method.AppContext, registration, constructorNative, out var constructorProof))) || certifiedClone))
                    {
                        if (LayoutProbe.Enabled)
                            LayoutProbe.RecordNote("delegate-decline", [call.Address.ToString("X"), "constructor-native"]);
                        return null;
                    }
                    if (!NativeDelegateAccess.Accessible(targetMetadata.Named, method))
                    {
                        if (LayoutProbe.Enabled)
                            LayoutProbe.RecordNote("delegate-decline", [call.Address.ToString("X"), "access", targetMetadata.Named.Attributes.ToString(), targetMetadata.Named.FullNameWithSignature]);
                        return null;
                    }
                    // The reads behind both lookups, with duplicates removed, become the
                    // authorities the pointer-transfer proof may rely on.
                    var authorities = metadata.Reads.Concat(targetMetadata.Reads).Distinct().ToArray();
                    if (!NativeDelegatePointerTransfers.Prove(method, call, definitions, authorities, false))
                    {
                        if (LayoutProbe.Enabled)
                            LayoutProbe.RecordNote("delegate-decline", [call.Address.ToString("X"), "pointer-transfer"]);
                        return null;
                    }
                    // The result carries the named target and its authorities, and both flags are
                    // false.
                    return new(targetMetadata.Named, authorities, false, false);
                }
                catch (ArgumentException exception)
                {
                    // Resolution errors are noted and turn into a declined construction, so one
                    // bad call does not abort recovery for the whole method.
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("delegate-contract", [call.Address.ToString("X"), "metadata-error", exception.Message]);
                    return null;
                }
                catch (IndexOutOfRangeException exception)
                {
                    if (LayoutProbe.Enabled)
                        LayoutProbe.RecordNote("delegate-contract", [call.Address.ToString("X"), "metadata-error", exception.Message]);
                    return null;
                }
            },
            move => nativeRows.Value.TryGetValue(move.Address, out var native) && move.Operands is [LocalVariable destination, var source] && NativeDelegatePointerTransfers.FullPointerMove(native, destination.Register.Name, source)
        );
    }

    /// <summary>
    /// A concrete generic target is checked on its base method and on itself, so overrides on
    /// either one count as modifications.
    /// </summary>
    internal static bool UnmodifiedDelegateTarget(MethodAnalysisContext target)
    {
        var method = (target as ConcreteGenericMethodAnalysisContext)?.BaseMethodContext ?? target;
        // The base method and every parameter must come from a definition. A partially
        // instantiated generic target is rejected.
        return method.Definition != null
            && method.OverrideName == null
            && method.OverrideAttributes == null
            && method.OverrideReturnType == null
            && method.OverrideImplAttributes == null
            && target.OverrideReturnType == null
            && target.OverrideAttributes == null
            && target.OverrideImplAttributes == null
            && method.Parameters.All(p => p.Definition != null && p.OverrideParameterType == null && p.OverrideAttributes == null)
            && target.Parameters.All(p => p.OverrideParameterType == null && p.OverrideAttributes == null)
            && target is not ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: true };
    }
}
