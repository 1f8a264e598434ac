using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// A method of the application: its metadata (definition, signature, flags), its native body
/// (<see cref="UnderlyingPointer"/>, <see cref="RawBytes"/>) and the state the analysis builds for it
/// (lifted ISIL, control-flow graph, locals and the facts the passes leave for each other).
/// <c>Analyze()</c>, <c>ResetAnalysis()</c> and <c>ReleaseAnalysisData()</c> live in MethodAnalysisContext.Pipeline.cs.
/// </summary>
public partial class MethodAnalysisContext : ContextWithExtraData
{
    public ApplicationAnalysisContext AppContext { get; }

    public Il2CppMethodDefinition? Definition { get; }

    public TypeAnalysisContext? DeclaringType { get; protected set; }

    public List<ParameterAnalysisContext> Parameters { get; } = [];

    /// <summary>The method's own generic parameters (MVARs), for a generic method definition.</summary>
    internal List<GenericParameterTypeAnalysisContext> OwnGenericParameters { get; } = [];

    public string? OverrideName { get; set; }

    public TypeAnalysisContext? OverrideReturnType { get; set; }

    public MethodAttributes? OverrideAttributes { get; set; }

    public MethodImplAttributes? OverrideImplAttributes { get; set; }

    /// <summary>The native body's bytes, from the entry point to the end of its function (empty when there is none).
    /// Read on first use of <see cref="RawBytes"/> unless a subclass sets it first.</summary>
    protected Memory<byte> rawMethodBody;

    private bool _rawMethodBodyRead;
    private TypeAnalysisContext? _defaultReturnType;

    public MethodAnalysisContext(Il2CppMethodDefinition definition, TypeAnalysisContext declaringType)
    {
        Definition = definition;
        DeclaringType = declaringType;
        AppContext = declaringType.AppContext;
    }

    /// <summary>For methods that are made from another one (see <see cref="ConcreteGenericMethodAnalysisContext"/>).</summary>
    protected MethodAnalysisContext(Il2CppMethodDefinition? definition, ApplicationAnalysisContext appContext)
    {
        Definition = definition;
        AppContext = appContext;
    }

    #region Metadata

    /// <summary>The native entry point: the method's code address from the binary's code registration, 0 when it has
    /// no native body (abstract, extern without stub, or a generic definition, whose code lives in its instances).
    /// A generic definition answers the shared body chosen for it (<see cref="SharedBodyPointer"/>).</summary>
    public virtual ulong UnderlyingPointer => Definition?.MethodPointer is > 0 and var pointer ? pointer : SharedBodyPointer;

    /// <summary>For a generic definition: the registered instance body that stands for it
    /// (<see cref="GenericMethodBodySelection.FullySharedBody"/>, set by the output format), else 0.</summary>
    public ulong SharedBodyPointer { get; internal set; }

    public Memory<byte> RawBytes
    {
        get
        {
            if (!_rawMethodBodyRead)
            {
                if (rawMethodBody.IsEmpty && UnderlyingPointer != 0)
                    rawMethodBody = AppContext.InstructionSet.GetRawBytesForMethod(this, false);
                _rawMethodBodyRead = true;
            }

            return rawMethodBody;
        }
    }

    public virtual string DefaultName => Definition?.Name ?? string.Empty;

    public string Name => OverrideName ?? DefaultName;

    public string FullName => (DeclaringType?.FullName ?? "<unknown>") + "::" + Name;

    /// <summary>e.g. "System.Int32 Namespace.Type::Method(System.String, System.Int32&amp;)".</summary>
    public string FullNameWithSignature
        => ReturnType.FullName + " " + FullName + "(" + string.Join(", ", Parameters.Select(p => p.ParameterType.FullName)) + ")";

    public virtual TypeAnalysisContext DefaultReturnType
        => _defaultReturnType ??= Il2CppTypeToContext.ResolveIl2CppType(AppContext, Definition!.RawReturnType)!;

    public TypeAnalysisContext ReturnType => OverrideReturnType ?? DefaultReturnType;

    public bool IsVoid => ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID;

    public virtual MethodAttributes DefaultAttributes => Definition?.Attributes ?? 0;

    public MethodAttributes Attributes => OverrideAttributes ?? DefaultAttributes;

    public MethodAttributes Visibility => Attributes & MethodAttributes.MemberAccessMask;

    public virtual MethodImplAttributes DefaultImplAttributes => Definition?.MethodImplAttributes ?? 0;

    public MethodImplAttributes ImplAttributes => OverrideImplAttributes ?? DefaultImplAttributes;

    public bool IsStatic => (Attributes & MethodAttributes.Static) != 0;

    public bool IsVirtual => (Attributes & MethodAttributes.Virtual) != 0;

    public bool IsAbstract => (Attributes & MethodAttributes.Abstract) != 0;

    public bool IsFinal => (Attributes & MethodAttributes.Final) != 0;

    public bool IsNewSlot => (Attributes & MethodAttributes.NewSlot) != 0;

    /// <summary>The method's slot in its declaring type's vtable (0xFFFF when it has none).</summary>
    public virtual ushort VTableSlot => Definition?.slot ?? ushort.MaxValue;

    /// <summary>The metadata token (0x06xxxxxx).</summary>
    public uint Token => Definition?.token ?? 0;

    /// <summary>The method's own generic parameters; for a concrete generic method, its method type arguments.</summary>
    public virtual IReadOnlyList<TypeAnalysisContext> GenericParameters => OwnGenericParameters;

    /// <summary>The arguments for the declaring type's generic parameters (the parameters themselves for a definition).</summary>
    public virtual IReadOnlyList<TypeAnalysisContext> TypeGenericParameters => DeclaringType?.GenericParameters ?? [];

    /// <summary>The arguments for the method's own generic parameters (the parameters themselves for a definition).</summary>
    public virtual IReadOnlyList<TypeAnalysisContext> MethodGenericParameters => GenericParameters;

    public AssemblyAnalysisContext? CustomAttributeAssembly => DeclaringType?.DeclaringAssembly;

    /// <summary>This method (of a generic type and/or generic itself) instantiated over the given arguments.</summary>
    public ConcreteGenericMethodAnalysisContext MakeConcreteGenericMethod(IEnumerable<TypeAnalysisContext> typeGenericArguments,
        IEnumerable<TypeAnalysisContext>? methodGenericArguments = null)
    {
        var baseMethod = this is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : this;
        return new ConcreteGenericMethodAnalysisContext(baseMethod, typeGenericArguments, methodGenericArguments ?? []);
    }

    /// <summary>This generic method instantiated over <paramref name="methodGenericArguments"/>, keeping the declaring
    /// type's arguments (its own parameters for a definition).</summary>
    public ConcreteGenericMethodAnalysisContext MakeGenericInstanceMethod(IEnumerable<TypeAnalysisContext> methodGenericArguments)
    {
        var baseMethod = this is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : this;
        return new ConcreteGenericMethodAnalysisContext(baseMethod, TypeGenericParameters, methodGenericArguments);
    }

    #endregion

    #region Native helpers

    /// <summary>True when <paramref name="address"/> is a throw helper whose thrown exception is System.InvalidCastException.</summary>
    public Func<ulong, bool> RaisesInvalidCastException
        => address => NativeThrowHelpers.GetThrownExceptionType(AppContext, address)?.FullName == "System.InvalidCastException";

    /// <summary>True when <paramref name="address"/> is a throw helper whose thrown exception is System.NullReferenceException.</summary>
    public Func<ulong, bool> RaisesNullReferenceException
        => address => NativeThrowHelpers.GetThrownExceptionType(AppContext, address)?.FullName == "System.NullReferenceException";

    /// <summary>
    /// True when the native instruction the lifted <paramref name="call"/> came from is a direct call (or tail jump)
    /// to <paramref name="helper"/>, i.e. the recovered call still stands for that native call.
    /// </summary>
    public bool BaselineRecoveredCallMatchesNative(Instruction call, ulong helper)
    {
        if (helper == 0 || call.Address == 0 || UnderlyingPointer == 0 || call.Address < UnderlyingPointer)
            return false;
        var body = RawBytes;
        var offset = call.Address - UnderlyingPointer;
        if (offset >= (ulong)body.Length)
            return false;
        var decoder = Iced.Intel.Decoder.Create(64, new Iced.Intel.ByteArrayCodeReader(body.ToArray(), (int)offset, body.Length - (int)offset));
        decoder.IP = call.Address;
        var native = decoder.Decode();
        return native.Code != Iced.Intel.Code.INVALID
               && native.Mnemonic is Iced.Intel.Mnemonic.Call or Iced.Intel.Mnemonic.Jmp
               && native.Op0Kind is Iced.Intel.OpKind.NearBranch64 or Iced.Intel.OpKind.NearBranch32
               && native.NearBranchTarget == helper;
    }

    #endregion

    #region Analysis state

    /// <summary>The lifter's output; null until the method is analysed.</summary>
    public List<Instruction>? ConvertedIsil { get; set; }

    public ISILControlFlowGraph? ControlFlowGraph { get; set; }

    public DominatorInfo? DominatorInfo { get; set; }

    public List<LocalVariable> Locals { get; set; } = [];

    /// <summary>this (for instance methods), the declared parameters, then the method-info argument.</summary>
    public List<LocalVariable> ParameterLocals { get; set; } = [];

    /// <summary>The operands carrying the native arguments on entry: [return buffer?][this?][parameters][methodInfo].</summary>
    public List<object> ParameterOperands { get; set; } = [];

    /// <summary>Byte width of each frame access, by (ISIL instruction, operand index).</summary>
    public Dictionary<(Instruction Instruction, int Slot), int> FrameAccessWidths { get; set; } = [];

    /// <summary>(call, operand) → (arity, frame offset, width) of stack-passed arguments the callee reads.</summary>
    public Dictionary<(Instruction Call, int Operand), (int Arity, int Offset, int Width)> NativeCallFrameReads { get; set; } = [];

    public MemorySsa? InitialMemorySsa { get; set; }

    public Dictionary<Instruction, (int Offset, int Width)> ReturnScratchNativeWrites { get; set; } = [];

    public List<Instruction> ClaimedReturnCopyStores { get; set; } = [];

    internal Dictionary<Instruction, FrameReturnCopyRecovery.NativeZeroArgumentCapture> NativeZeroArgumentCaptures { get; set; } = [];

    internal Dictionary<Instruction, FrameReturnCopyRecovery.NativeStaticReturnCapture> NativeStaticReturnCaptures { get; set; } = [];

    public List<FrameZeroFillSurvey.ZeroFill> ZeroFilledFrame { get; set; } = [];

    /// <summary>Callees whose receiver checks are deferred (a field: updated with Interlocked/Volatile).</summary>
    public HashSet<MethodAnalysisContext>? DeferredNativeIcallReceivers;

    public bool HasRecoveredNativeIcall { get; set; }

    public IReadOnlyDictionary<Instruction, LocalVariable[]>? FloatArgumentSurvey { get; set; }

    public bool BoxedGenericThis { get; set; }

    public HashSet<int>? ProbeFrameStores { get; set; }

    public Dictionary<int, string>? ProbeFrameStoreSources { get; set; }

    public Dictionary<int, List<(Instruction Site, LocalVariable Stored)>>? ProbeFrameStoreTargets { get; set; }

    public Dictionary<int, string>? ProbeEntryVersionReads { get; set; }

    public Dictionary<int, string>? ProbeComposedRefusals { get; set; }

    public Dictionary<int, string>? ProbeFillRefusals { get; set; }

    public bool InventedUnnameableValue { get; set; }

    public bool NamedArgumentRefill { get; set; }

    public bool UsedScheduledBitmapRegions { get; set; }

    public bool UsedNewInstructionLowering { get; set; }

    public bool UsedFrameAddressLowering { get; set; }

    public bool HasNativeAtomicAdds { get; set; }

    public List<string> AnalysisWarnings { get; set; } = [];

    public void AddWarning(string warning) => AnalysisWarnings.Add(warning);

    // Modes the output format sets before (re-)analysing; ClearAnalysisState keeps them.

    public bool SuppressNewInstructionLowering { get; set; }

    public bool EnableFrameAddressLowering { get; set; }

    public bool AllowScheduledBitmapEmission { get; set; }

    public bool SuppressScheduledBitmapRegions { get; set; }

    public bool ReplayBaselineScheduledBitmapRegions { get; set; }

    public bool SuppressExceptionalEdges { get; set; }

    /// <summary>
    /// Puts every analysis fact back to its state before the first analysis (no ISIL, graph, locals, surveys or
    /// warnings). The mode flags the output format sets stay as they are.
    /// </summary>
    public void ClearAnalysisState()
    {
        ConvertedIsil = null;
        ControlFlowGraph = null;
        DominatorInfo = null;
        Locals = [];
        ParameterLocals = [];
        ParameterOperands = [];
        FrameAccessWidths = [];
        NativeCallFrameReads = [];
        InitialMemorySsa = null;
        ReturnScratchNativeWrites = [];
        ClaimedReturnCopyStores = [];
        NativeZeroArgumentCaptures = [];
        NativeStaticReturnCaptures = [];
        ZeroFilledFrame = [];
        DeferredNativeIcallReceivers = null;
        HasRecoveredNativeIcall = false;
        FloatArgumentSurvey = null;
        BoxedGenericThis = false;
        ProbeFrameStores = null;
        ProbeFrameStoreSources = null;
        ProbeFrameStoreTargets = null;
        ProbeEntryVersionReads = null;
        ProbeComposedRefusals = null;
        ProbeFillRefusals = null;
        InventedUnnameableValue = false;
        NamedArgumentRefill = false;
        UsedScheduledBitmapRegions = false;
        UsedNewInstructionLowering = false;
        UsedFrameAddressLowering = false;
        HasNativeAtomicAdds = false;
        AnalysisWarnings = [];
    }

    #endregion

    public override string ToString() => FullName;
}
