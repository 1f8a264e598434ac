using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AssetRipper.Primitives;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// The whole game as the analysis sees it: the reader's binary and metadata, and one context per assembly, type,
/// field, method (with its native pointer), property and generic parameter, plus one per generic method instance
/// the binary registers. Built eagerly by the constructor; made types (generic instances, arrays, by-refs,
/// pointers) are shared from caches here, so one instantiation is one object.
/// </summary>
public partial class ApplicationAnalysisContext : ContextWithExtraData
{
    /// <summary>Tallies of the analyses' named success paths and refusals, for the whole process.</summary>
    public static readonly HappyPathCounts HappyPaths = new();

    public LibCpp2IlContext LibCpp2IlContext { get; }

    public Il2CppBinary Binary { get; }

    public Il2CppMetadata Metadata { get; }

    public float MetadataVersion { get; }

    public UnityVersion UnityVersion { get; }

    /// <summary>The instruction set of the binary (x86-64: every binary the reader reads is a 64-bit PE).</summary>
    public BaseInstructionSet InstructionSet { get; }

    public SystemTypesContext SystemTypes { get; }

    public List<AssemblyAnalysisContext> Assemblies { get; } = [];

    /// <summary>The assemblies whose methods the program recovers: all of them.</summary>
    public List<AssemblyAnalysisContext> AssembliesToProcess => Assemblies;

    public IEnumerable<TypeAnalysisContext> AllTypes => Assemblies.SelectMany(a => a.Types);

    /// <summary>Every method with native code, by its entry address; several methods can share one body.</summary>
    public Dictionary<ulong, List<MethodAnalysisContext>> MethodsByAddress { get; } = [];

    /// <summary>One method per native entry address (the first one registered there).</summary>
    public Dictionary<ulong, MethodAnalysisContext> MethodsByPointer { get; } = [];

    /// <summary>The generic method instances the binary registers, by their registration.</summary>
    public Dictionary<Cpp2IlMethodRef, ConcreteGenericMethodAnalysisContext> ConcreteGenericMethodsByRef { get; } = [];

    /// <summary>Which value models the analysis uses; set by the pipeline.</summary>
    public ValueModelMode ValueModel { get; set; }

    private readonly Dictionary<Il2CppTypeDefinition, TypeAnalysisContext> _typesByDefinition = [];
    private readonly Dictionary<Il2CppMethodDefinition, MethodAnalysisContext> _methodsByDefinition = [];
    private readonly Dictionary<Il2CppGenericParameter, GenericParameterTypeAnalysisContext> _genericParameters = [];
    private readonly ConcurrentDictionary<Il2CppMethodSpec, ConcreteGenericMethodAnalysisContext> _concreteMethodsBySpec = new();
    private readonly ConcurrentDictionary<GenericInstanceKey, GenericInstanceTypeAnalysisContext> _genericInstances = new();
    private readonly ConcurrentDictionary<(TypeAnalysisContext Element, Il2CppTypeEnum Kind, int Rank), WrappedTypeAnalysisContext> _wrappedTypes = new();
    internal readonly ConcurrentDictionary<Il2CppType, TypeAnalysisContext> ResolvedTypes = new();
    private FunctionPointerTypeAnalysisContext? _functionPointerType;
    private BaseKeyFunctionAddresses? _keyFunctionAddresses;

    /// <summary>Builds the model of the game the reader loaded.</summary>
    public ApplicationAnalysisContext(LibCpp2IlContext context)
    {
        LibCpp2IlContext = context;
        Binary = context.Binary;
        Metadata = context.Metadata;
        MetadataVersion = context.MetadataVersion;
        UnityVersion = context.UnityVersion;
        InstructionSet = new X86InstructionSet();

        // Assemblies and their types, with nesting and the types' generic parameters.
        foreach (var image in Metadata.ImageDefinitions)
        {
            var assembly = new AssemblyAnalysisContext(image.Assembly, image, this);
            Assemblies.Add(assembly);
            foreach (var definition in image.Types)
            {
                var type = new TypeAnalysisContext(definition, assembly);
                assembly.Types.Add(type);
                _typesByDefinition.Add(definition, type);
            }
        }

        foreach (var (definition, type) in _typesByDefinition)
        {
            foreach (var nested in definition.NestedTypes)
                if (_typesByDefinition.TryGetValue(nested, out var nestedType))
                {
                    nestedType.DeclaringType = type;
                    type.NestedTypes.Add(nestedType);
                }

            foreach (var parameter in definition.GenericContainer?.GenericParameters ?? [])
            {
                var parameterContext = new GenericParameterTypeAnalysisContext(parameter, type);
                type.OwnGenericParameters.Add(parameterContext);
                _genericParameters[parameter] = parameterContext;
            }
        }

        foreach (var assembly in Assemblies)
            assembly.IndexTypes();

        var corlib = Assemblies.FirstOrDefault(a => a.Image.Name == "mscorlib.dll")
                     ?? Assemblies.First(a => a.GetTypeByFullName("System.Object") != null);
        SystemTypes = new SystemTypesContext(corlib);

        // Members: methods (with parameters and generic parameters), fields with their offsets, properties, events.
        foreach (var (definition, type) in _typesByDefinition)
        {
            foreach (var methodDefinition in definition.Methods)
            {
                var method = new MethodAnalysisContext(methodDefinition, type);
                type.Methods.Add(method);
                _methodsByDefinition.Add(methodDefinition, method);

                foreach (var parameter in methodDefinition.GenericContainer?.GenericParameters ?? [])
                {
                    var parameterContext = new GenericParameterTypeAnalysisContext(parameter, method);
                    method.OwnGenericParameters.Add(parameterContext);
                    _genericParameters[parameter] = parameterContext;
                }

                foreach (var parameter in methodDefinition.Parameters)
                    method.Parameters.Add(new ParameterAnalysisContext(parameter, parameter.Position, method));

                AddMethodAtAddress(method);
            }

            foreach (var field in definition.FieldInfos)
                type.Fields.Add(new FieldAnalysisContext(field, type));

            foreach (var property in definition.Properties)
                type.Properties.Add(new PropertyAnalysisContext(property, type,
                    property.Getter != null ? _methodsByDefinition.GetValueOrDefault(property.Getter) : null,
                    property.Setter != null ? _methodsByDefinition.GetValueOrDefault(property.Setter) : null));

            foreach (var declared in definition.Events)
                type.Events.Add(new EventAnalysisContext(declared, type,
                    declared.Adder != null ? _methodsByDefinition.GetValueOrDefault(declared.Adder) : null,
                    declared.Remover != null ? _methodsByDefinition.GetValueOrDefault(declared.Remover) : null,
                    declared.Raiser != null ? _methodsByDefinition.GetValueOrDefault(declared.Raiser) : null));
        }

        // The generic method instances the binary has code (or a registration) for.
        foreach (var methodRef in Binary.ConcreteGenericMethods.Values.SelectMany(refs => refs))
        {
            if (ResolveContextForMethod(methodRef.BaseMethod) == null)
                continue;
            var concrete = new ConcreteGenericMethodAnalysisContext(methodRef, this);
            ConcreteGenericMethodsByRef[methodRef] = concrete;
            _concreteMethodsBySpec.TryAdd(methodRef.MethodSpec, concrete);
            AddMethodAtAddress(concrete);
        }
    }

    private void AddMethodAtAddress(MethodAnalysisContext method)
    {
        var address = method.UnderlyingPointer;
        if (address == 0)
            return;
        if (!MethodsByAddress.TryGetValue(address, out var methods))
            MethodsByAddress[address] = methods = [];
        methods.Add(method);
        MethodsByPointer.TryAdd(address, method);
    }

    public AssemblyAnalysisContext? GetAssemblyByName(string name)
    {
        if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return Assemblies.FirstOrDefault(a => a.Name == name);
    }

    /// <summary>The context of a type definition of the metadata.</summary>
    public TypeAnalysisContext? ResolveContextForType(Il2CppTypeDefinition? definition)
        => definition != null && _typesByDefinition.TryGetValue(definition, out var type) ? type : null;

    internal GenericParameterTypeAnalysisContext? ResolveGenericParameter(Il2CppGenericParameter parameter)
        => _genericParameters.GetValueOrDefault(parameter);

    /// <summary>The context of a method definition of the metadata.</summary>
    public MethodAnalysisContext? ResolveContextForMethod(Il2CppMethodDefinition? definition)
        => definition != null && _methodsByDefinition.TryGetValue(definition, out var method) ? method : null;

    /// <summary>
    /// The generic method instance a method ref stands for: the registered one (for the same registration, or else
    /// for the same method spec), or a new one for a spec the binary registers no code for.
    /// </summary>
    public ConcreteGenericMethodAnalysisContext? ResolveContextForMethod(Cpp2IlMethodRef? methodRef)
    {
        if (methodRef == null)
            return null;
        if (ConcreteGenericMethodsByRef.TryGetValue(methodRef, out var registered))
            return registered;
        if (_concreteMethodsBySpec.TryGetValue(methodRef.MethodSpec, out var bySpec)
            && (methodRef.GenericVariantPtr == 0 || methodRef.GenericVariantPtr == bySpec.UnderlyingPointer))
            return bySpec;
        if (ResolveContextForMethod(methodRef.BaseMethod) == null)
            return null;
        var made = new ConcreteGenericMethodAnalysisContext(methodRef, this);
        return methodRef.GenericVariantPtr == 0 ? _concreteMethodsBySpec.GetOrAdd(methodRef.MethodSpec, made) : made;
    }

    /// <summary>The method a MethodDef or MethodRef usage (a metadata slot or vtable entry) names; null for others.</summary>
    public MethodAnalysisContext? ResolveContextForMethod(MetadataUsage? usage)
    {
        if (usage is not { IsValid: true })
            return null;
        return usage.Type switch
        {
            MetadataUsageType.MethodDef => ResolveContextForMethod(usage.AsMethod()),
            MetadataUsageType.MethodRef => ResolveContextForMethod(usage.AsGenericMethodRef()),
            _ => null,
        };
    }

    /// <summary>The addresses of the runtime's helper functions, found on first use.</summary>
    public BaseKeyFunctionAddresses GetOrCreateKeyFunctionAddresses()
    {
        if (_keyFunctionAddresses != null)
            return _keyFunctionAddresses;
        var created = new BaseKeyFunctionAddresses(this);
        return Interlocked.CompareExchange(ref _keyFunctionAddresses, created, null) ?? created;
    }

    internal GenericInstanceTypeAnalysisContext GetOrCreateGenericInstance(TypeAnalysisContext genericType, IReadOnlyList<TypeAnalysisContext> arguments)
    {
        var key = new GenericInstanceKey(genericType, arguments.ToArray());
        return _genericInstances.TryGetValue(key, out var existing)
            ? existing
            : _genericInstances.GetOrAdd(key, new GenericInstanceTypeAnalysisContext(genericType, key.Arguments));
    }

    internal WrappedTypeAnalysisContext GetOrCreateWrapped(TypeAnalysisContext element, Il2CppTypeEnum kind, int rank)
    {
        var key = (element, kind, rank);
        if (_wrappedTypes.TryGetValue(key, out var existing))
            return existing;
        WrappedTypeAnalysisContext made = kind switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY => new SzArrayTypeAnalysisContext(element),
            Il2CppTypeEnum.IL2CPP_TYPE_ARRAY => new ArrayTypeAnalysisContext(element, rank),
            Il2CppTypeEnum.IL2CPP_TYPE_BYREF => new ByRefTypeAnalysisContext(element),
            Il2CppTypeEnum.IL2CPP_TYPE_PTR => new PointerTypeAnalysisContext(element),
            Il2CppTypeEnum.IL2CPP_TYPE_PINNED => new PinnedTypeAnalysisContext(element),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a wrapping kind"),
        };
        return _wrappedTypes.GetOrAdd(key, made);
    }

    /// <summary>The one context for unmanaged function pointers (IL2CPP records no signature for them).</summary>
    internal FunctionPointerTypeAnalysisContext FunctionPointerType
        => _functionPointerType ??= new FunctionPointerTypeAnalysisContext(SystemTypes.SystemObjectType.DeclaringAssembly);

    /// <summary>A generic type and its arguments, equal when the same type contexts appear in the same order.</summary>
    private readonly struct GenericInstanceKey(TypeAnalysisContext genericType, TypeAnalysisContext[] arguments) : IEquatable<GenericInstanceKey>
    {
        public TypeAnalysisContext GenericType { get; } = genericType;

        public TypeAnalysisContext[] Arguments { get; } = arguments;

        public bool Equals(GenericInstanceKey other)
        {
            if (!ReferenceEquals(GenericType, other.GenericType) || Arguments.Length != other.Arguments.Length)
                return false;
            for (var i = 0; i < Arguments.Length; i++)
                if (!ReferenceEquals(Arguments[i], other.Arguments[i]))
                    return false;
            return true;
        }

        public override bool Equals(object? obj) => obj is GenericInstanceKey other && Equals(other);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(GenericType);
            foreach (var argument in Arguments)
                hash.Add(argument);
            return hash.ToHashCode();
        }
    }
}
