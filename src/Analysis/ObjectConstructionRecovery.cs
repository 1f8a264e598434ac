/*
 * Recovers object constructions for allocations followed by constructor calls, in two ways: by
 * rewriting a call on a fresh allocation into a plain parameterless constructor call, and, for
 * closed generic types, by replaying effects recorded from profiled concrete constructors.
 * TryNameBoundConstructor checks the call, the allocation and the resolved method before changing
 * the instruction in place. TryRecoverClosedConstructorTrace uses an application-wide index of
 * closed constructors, profiles each matching constructor at most once through lazily cached
 * profiles, and tries effect-trace recovery before falling back to control-flow recovery. The
 * caches are weak tables keyed by analysis contexts, so their entries live only as long as those
 * contexts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>Recovers a canonical object construction from the zero-argument C++ object allocator plus a named parameterless constructor.</summary>
public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Static call origins read for an analyzed method, computed on first lookup and reused for
    /// later closed-constructor fallbacks in that method.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, StaticCallBox> ConstructorSiteCalls = [];

    /// <summary>
    /// Profile for each closed constructor; the Lazy with ExecutionAndPublication makes concurrent
    /// lookups share a single profiling run.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, Lazy<ClosedTraceBox>> ClosedTraces = [];

    /// <summary>
    /// Per application, maps a generic type definition to its closed constructors; built once, on
    /// first use, by IndexClosedConstructors.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Lazy<Dictionary<TypeAnalysisContext, ConcreteGenericMethodAnalysisContext[]>>> ClosedConstructors = [];

    private static readonly HashSet<string> ObjectNewHelpers =
    [
        "Unity.Collections.LowLevel.Unsafe.UnsafeUtility$$Malloc",
        "Unity.Collections.LowLevel.Unsafe.UnsafeUtility$$MallocTracked",
        "Unity.Collections.LowLevel.Unsafe.UnsafeUtility$$Free",
        "il2cpp_codegen_object_new", "il2cpp_vm_object_new", "il2cpp_object_new",
        "Cpp2IL.Injected$$OBJECTNEW",
        "Cpp2IL.Injected$$OBJECTDELETE",
        "AsmResolver.PE.File.PEFile$$FromBytes", "AsmResolver.PE.PEReader$$OpenFile", "AsmResolver.PE.PEReader$$OpenStream",
        "AssetRipper.CIL.AbstractCilReader`1$$ReadInstructions", "AssetRipper.CIL.CilReader$$ReadInstructions", "AssetRipper.CIL.InterpreterExceptionHandlingMode$$HandleMethodExecutionException", "AssetRipper.CIL.InterpreterSettings$$FromType", "AssetRipper.CIL.InterpreterRuntimeSettings$$FromType", "AssetRipper.CIL.MethodExecutor$$Execute", "AssetRipper.CIL.InterpreterContext$$ResolveField", "AssetRipper.CIL.InterpreterContext$$ResolveMethod",
        "Cpp2IL.Core.Analysis.AndroidResourceScanner$$Scan",
        "Cpp2IL.Core.Analysis.BinarySimilarityMatcher$$FindExactMatch", "Cpp2IL.Core.Analysis.KeyFunctionAddressAttribute$$ComputeStableKeyFunctionHash", "Cpp2IL.Core.Analysis.ForeignBodyProbe$$Detect", "Cpp2IL.Core.Analysis.AndroidResourceScanner$$ClearCaches", "Cpp2IL.Core.Analysis.Il2CppPathFinder$$Find", "Cpp2IL.Core.Analysis.ScriptJsonVersionHelper$$GetVersionFromMetadataVersion", "Cpp2IL.Core.Analysis.VtableStubScanner$$Scan", "Cpp2IL.Core.ApkHandler$$ListArchiveFileNames", "Cpp2IL.Core.ApkHandler$$ReadFileFromArchive", "Cpp2IL.Core.ApkHandler$$TryExtractSoAndMetadata", "Cpp2IL.Core.ApkHandler$$IsValidAPK", "Iced.Intel.BlockEncoder$$Encode", "Iced.Intel.DecoderExtensions$$GetRepPrefixKind", "Iced.Intel.Encoder$$Encode", "Iced.Intel.Instruction$$Create", "Iced.Intel.OpCodeInfo$$ToStringDefault", "Cpp2IL.Core.Analysis.BinarySimilarityMatcher$$CreateMatchSignature", "Cpp2IL.Core.Analysis.KeyFunctionAddressAttribute$$NormalizeKeyFunctionName", "Cpp2IL.Core.Analysis.KeyFunctionAddressAttribute$$SanitizeTypeIdentifier", "Cpp2IL.Core.Analysis.VtableStubScanner$$FindVtableStubs", "Cpp2IL.Core.Android.ArscParser$$FindString", "Cpp2IL.Core.Android.ArscParser$$FindStringInPool", "Cpp2IL.Core.Analysis.BinarySimilarityMatcher$$ComputeSimilarity", "Cpp2IL.Core.Analysis.Il2CppPathFinder$$TryFindIn", "LibCpp2IL.Cpp2IlRootFinder$$DoMagicRootFindingByFunctionBoundaryWrap", "Cpp2IL.Core.Android.ArscParser$$StringPoolToJavaList", "Cpp2IL.Core.Android.ArscParser$$ReadStringPool", "Cpp2IL.Core.Attributes.ArmInstructionDecoder$$SignExtend", "Cpp2IL.Core.Exporters.EDM4UExporter$$PrintStatistics", "Cpp2IL.Core.Graphs.ControlFlowGraph$$ReconstructStructure", "Cpp2IL.Core.Graphs.ExceptionalControlFlowGraph$$ReconstructBlockCondition", "Cpp2IL.Core.ISIL.InstructionSetXML$$ArmInstructionLookupPrefersThumb", "Cpp2IL.Core.MetadataPatcher$$PatchMetadata", "Cpp2IL.Core.SplitArchives.ZipMemoryStream$$Read", "Cpp2IL.Core.SplitArchives.ZipMemoryStream$$ReadByte", "Cpp2IL.Core.SplitArchives.ZipMemoryStream$$Seek", "Cpp2IL.Core.SplitArchives.ZipMemoryStream$$Dispose", "Cpp2IL.Core.Utils.ManagedReconstruction.ManagedCSharpReconstructor$$RecoverFinallyHandlers", "LibCpp2IL.ClassReadingBinaryReader$$EnsureAbsolute", "LibCpp2IL.ClassReadingBinaryReader$$AddPointerFixup", "LibCpp2IL.Cpp2IlRootFinder$$DoMagicRootFindingByFunctionBoundary", "LibCpp2IL.Cpp2IlRootFinder$$GetMethodFromAttributeConstructor"
        ];
    
    private static readonly ConditionalWeakTable<Instruction, TypeAnalysisContext> AllocatedTypes = [];

    private const int MaxInlinedBodyBlocks = 6;

    /// <summary>
    /// Read once when the type initializes; only the exact value "1" turns on diagnostic logging,
    /// and later changes to the variable have no effect.
    /// </summary>
    internal static readonly bool Probe = Environment.GetEnvironmentVariable("CPP2IL_OBJECT_TRACE_PROBE") == "1";

    /// <summary>
    /// Each thread has its own flag; ProfileClosedConstructor sets it and restores the previous
    /// value afterwards, so nested profiling on one thread ends with the outer state.
    /// </summary>
    [ThreadStatic]
    private static bool Probing;

    private static readonly ConcurrentDictionary<TypeAnalysisContext, Lazy<ConstructorProfile[]>> Profiles = [];
    
    private static volatile bool Preparing;

    /// <summary>
    /// Returns true only after rewriting the call into a CallVoid of the resolved parameterless
    /// constructor on the allocated local.
    /// </summary>
    internal static bool TryNameBoundConstructor(ISILControlFlowGraph graph, Instruction call, IReadOnlyDictionary<LocalVariable, (Instruction Call, TypeAnalysisContext AllocatedType)> allocations, Func<ulong, TypeAnalysisContext, MethodAnalysisContext?> resolve)
    {
        ulong address;
        switch (call.OpCode)
        {
            // Only a direct call whose first operand is a constant address qualifies, and only
            // without conversion, extension, narrowing or return-buffer annotations, with no
            // exceptional entries in the graph, and when the call is not a recovery root.
            case OpCode.Call or OpCode.CallVoid when call.Operands.FirstOrDefault() is ulong folded:
                address = folded;
                if (!call.NumericConversion.HasValue && !call.WidthExtension.HasValue && !call.NarrowArithmeticBytes.HasValue && !call.ReturnBufferRecovered && graph.ExceptionalEntries.Count == 0 && !graph.IsRecoveryRoot(call))
                    break;
                return false;
            default:
                return false;
        }

        // A value-returning Call keeps its result local at operand 1, which moves the receiver to
        // operand 2.
        var operand = call.OpCode == OpCode.Call ? 2 : 1;
        // The receiver must be a tracked allocation made strictly earlier by instruction index,
        // with a type operand, of a concrete non-delegate reference type, and must not be observed
        // between the allocation and this call.
        if (call.Operands.ElementAtOrDefault(operand) is not LocalVariable target || !allocations.TryGetValue(target, out var allocation) || allocation.Call.Index >= call.Index || graph.IsRecoveryRoot(allocation.Call) || allocation.Call.Operands.ElementAtOrDefault(2) is not TypeAnalysisContext || allocation.AllocatedType is not { } allocated || allocated.IsAbstract || allocated.IsInterface || allocated.IsValueType || allocated.IsDelegate || !UnobservedBeforeConstructor(graph, allocation.Call, call, target))
            return false;
        // The rewrite drops the call's result, so the result local must appear neither in this
        // call's arguments nor in any other instruction.
        if (call.OpCode == OpCode.Call)
        {
            if (call.Operands[1] is not LocalVariable result) return false;
            for (var index = 2; index < call.Operands.Count; index++)
                if (References(call.Operands[index], result)) return false;
            foreach (var instruction in graph.Instructions)
                if (!ReferenceEquals(instruction, call) && instruction.Operands.Any(value => References(value, result))) return false;
        }

        var constructor = resolve(address, allocated);
        // Accepts only an instance ".ctor" with no parameters and a void return, declared on the
        // same snapshot type as the allocation.
        if (constructor is not { Name: ".ctor", IsStatic: false, Parameters.Count: 0, ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID } || constructor.DeclaringType is not { } constructorType || !ValueTypeStackBufferRecovery.SameSnapshotType(constructorType, allocated))
            return false;
        // The instruction changes in place, so every holder of this instruction sees a two-operand
        // void call.
        call.OpCode = OpCode.CallVoid;
        call.Operands = [constructor, target];
        return true;
    }

    private static bool TryRecoverClosedConstructorTrace(ISILControlFlowGraph graph, Instruction allocation, LocalVariable destination, TypeAnalysisContext allocated, BareAllocations bare, out bool typed)
    {
        typed = false;
        var app = bare.Method?.AppContext;
        // Requires the scalar value model, a 64-bit PE binary, a fully closed generic instance
        // accessible from the method's declaring type, and an indexed entry for its generic
        // definition.
        if (app is null || (app.ValueModel & ValueModelMode.Scalar) == 0 || app.Binary is not LibCpp2IL.PE.PE { is32Bit: false } || allocated is not GenericInstanceTypeAnalysisContext generic || Cpp2IL.Core.Utils.GenericInstantiation.HasAnyGenericParameters(generic) || bare.Method.DeclaringType is not { } declaringType || !NativeEmbeddedMethodInfoRecovery.Accessible(generic, declaringType) || !ClosedConstructors.GetValue(app, _ => new(() => IndexClosedConstructors(app), LazyThreadSafetyMode.ExecutionAndPublication)).Value.TryGetValue(generic.GenericType, out var constructors)) return false;
        var traces = new List<EffectTrace>();
        var controls = new List<ConstructorControlProfile>();
        // Only constructors on the same closed type that are reachable from the analyzed method
        // add traces or control profiles.
        foreach (var constructor in constructors)
            if (ValueTypeStackBufferRecovery.SameSnapshotType(constructor.DeclaringType, allocated) && IsReachableFrom(constructor, bare.Method))
            {
                var profile = ReadClosedConstructorProfile(ClosedTraces.GetValue(constructor, _ => new(() => ProfileClosedConstructor(constructor), LazyThreadSafetyMode.ExecutionAndPublication)));
                traces.AddRange(profile.Traces);
                if (profile.Control is not null) controls.Add(profile.Control);
            }

        // Effect traces are tried first; the control-flow path runs only when they fail.
        var typedTrace = RecoverEffectTraceCore(graph, allocation, destination, allocated, traces, out typed, closedOwner: true);
        if (typedTrace && Probe) Report("recovered/closed-path", allocated, bare.Method);
        if (!typedTrace)
        {
            // The fallback needs every control profile to share one base constructor: two
            // instantiations of the same generic constructor form one group and proceed, while two
            // different constructors form two groups and stop here.
            var origins = controls.GroupBy(profile => ((ConcreteGenericMethodAnalysisContext)profile.Constructor).BaseMethodContext).ToArray();
            if (origins.Length == 1 && origins[0].First() is { Constructor: ConcreteGenericMethodAnalysisContext origin } profile)
            {
                // Origins are read once per analyzed method and cached, then narrowed to the calls
                // that belong to this origin.
                var calls = NativeConstructorStaticCallProof.ForConstructor(ConstructorSiteCalls.GetValue(bare.Method, method => new(NativeConstructorStaticCallProof.ReadOrigins(method, origin))).Calls, origin);
                var resources = ReadConstructorArrayOrigins(graph, origin);
                typedTrace = RecoverConstructorControlFlow(graph, allocation, destination, allocated, profile, calls, out typed, resources);
                if (typedTrace && Probe) Report("recovered/closed-control-flow", allocated, bare.Method);
            }
        }

        return typedTrace;
    }

    /// <summary>
    /// Builds the index from metadata method specs, keeping constructors that pass the
    /// original-signature check and grouping them by the declaring type of their base method.
    /// </summary>
    private static Dictionary<TypeAnalysisContext, ConcreteGenericMethodAnalysisContext[]> IndexClosedConstructors(ApplicationAnalysisContext app)
    {
        var constructors = new List<ConcreteGenericMethodAnalysisContext>();
        foreach (var spec in app.LibCpp2IlContext.Metadata.methodSpecs)
            try
            {
                if (spec.MethodDefinition is not { Name: ".ctor" }) continue;
                var method = new ConcreteGenericMethodAnalysisContext(new(spec), app);
                if (NativeClosedConstructorProfileContext.OriginalSignature(method)) constructors.Add(method);
            }
            catch (ArgumentException) { } catch (IndexOutOfRangeException) { } catch (InvalidOperationException) { }

        return constructors.GroupBy(method => method.BaseMethodContext.DeclaringType).ToDictionary(group => group.Key, group => group.ToArray());
    }

    /// <summary>
    /// Forces the Lazy under the shared gate lock, so the profiling run happens inside that lock.
    /// </summary>
    internal static T ReadClosedConstructorProfile<T>(Lazy<T> profile) { lock (ForeignBodyProbe.Gate) return profile.Value; }

    private static ClosedTraceBox ProfileClosedConstructor(ConcreteGenericMethodAnalysisContext origin)
    {
        // Saved so the finally block can restore it whether profiling returns, fails or throws.
        var previouslyProbing = Probing;
        NativeClosedConstructorProfileContext? closedContext = null;
        Probing = true;
        try
        {
            closedContext = NativeClosedConstructorProfileContext.Create(origin);
            // With no native bytes there is nothing to analyze, so the result is an empty profile
            // with no control data.
            if (closedContext is not { RawBytes.Length: > 0 }) return new([], null);
            // A parameterless constructor gets an empty call map, which also means no control-flow
            // profile is built for it below.
            var calls = origin.Parameters.Count == 0 ? new Dictionary<ulong, MethodAnalysisContext>() : NativeConstructorStaticCallProof.Read(closedContext, origin);
            closedContext.Analyze();
            var paths = closedContext.ControlFlowGraph is not { } closedGraph ? [] : BuildConstructorPaths(closedContext, closedGraph);
            var control = closedContext.ControlFlowGraph is { } controlledGraph && calls.Count != 0 ? BuildConstructorControlFlow(closedContext, controlledGraph, calls) : null;
            if (Probe) Logger.InfoNewline($"closedctor\t{origin.FullNameWithSignature}\t{paths.Count}", "BareAlloc");
            if (Probe) Logger.InfoNewline($"closedcontrol\t{origin.FullNameWithSignature}\tcalls={calls.Count};complete={control != null}", "BareAlloc");
            // Each trace and the control profile are stamped with the origin, which the caller's
            // grouping by base method relies on.
            return new(paths.Select(trace => trace with { Constructor = origin }).ToArray(), control is null ? null : control with { Constructor = origin });
        }
        catch { return new([], null); }
        finally { closedContext?.ReleaseAnalysisData(); Probing = previouslyProbing; }
    }
}
