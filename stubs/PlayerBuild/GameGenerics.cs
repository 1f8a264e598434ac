// Stand-in for the engine's IL2CPP player build: generics. A generic type or method definition owns a generic
// container of its parameters (metadata); a use of a parameter is an Il2CppType VAR (type's) or MVAR (method's)
// whose data is the GenericParameterIndex; a closed or open instance `Crate<int>` is a GENERICINST type whose
// data is the address of an Il2CppGenericClass (definition's type + a GenericInst of the arguments). A generic
// definition has no method pointer: its code lives in registered instances, each a method spec (definition +
// class and method GenericInsts) listed in the generic method table with its entry in genericMethodPointers;
// instances that share code (reference types: System.Object; full sharing: __Il2CppFullySharedGenericType)
// name the same pointer. Shared code reaches what depends on its arguments through the runtime generic context:
// per-module rgctxRanges (token, start, length) over rgctxs (kind, pointer to an int32 TypeIndex or methodSpecs
// index). Compiled code reaches a method through a MethodDef (method index) or MethodRef (methodSpecs index)
// usage slot.

using System.Reflection;
using System.Runtime.CompilerServices;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using static LibCpp2IL.BinaryStructures.RegistrationLayout;

namespace PlayerBuild;

public sealed partial class GameType
{
    private readonly List<GameType> _genericParameters = [];
    private readonly List<GameType> _instances = [];

    /// <summary>The generic parameters of a generic type definition (VAR types), in order.</summary>
    public IReadOnlyList<GameType> GenericParameters => _genericParameters;

    /// <summary>For a generic parameter: its owner, a <see cref="GameType"/> (VAR) or a <see cref="GameMethod"/> (MVAR).</summary>
    public object? GenericParameterOwner { get; internal set; }

    /// <summary>For a generic parameter: its position in the owner's container.</summary>
    public int GenericParameterPosition { get; private init; }

    /// <summary>For a generic parameter: its flags (variance, constraints such as `class`).</summary>
    public GenericParameterAttributes GenericParameterAttributes { get; private init; }

    /// <summary>For a generic instance: the generic type definition; null otherwise.</summary>
    public GameType? GenericTypeDefinition { get; private init; }

    /// <summary>For a generic instance: its type arguments.</summary>
    public IReadOnlyList<GameType> GenericArguments { get; private init; } = [];

    /// <summary>The runtime generic context of this generic type (shared code of its methods reads it from klass->rgctx_data).</summary>
    public List<GameRgctxEntry> Rgctx { get; } = [];

    private Il2CppTypeEnum? GenericElementType
        => GenericTypeDefinition != null ? Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
            : GenericParameterOwner is GameMethod ? Il2CppTypeEnum.IL2CPP_TYPE_MVAR
            : GenericParameterOwner != null ? Il2CppTypeEnum.IL2CPP_TYPE_VAR : null;

    /// <summary>Adds a generic parameter to this type definition (name it "Crate`1" as the compiler does) and returns its VAR type.</summary>
    public GameType AddGenericParameter(string name, GenericParameterAttributes attributes = GenericParameterAttributes.None)
    {
        var parameter = new GameType(Assembly, "", name, 0, null)
        {
            GenericParameterOwner = this, GenericParameterPosition = _genericParameters.Count, GenericParameterAttributes = attributes,
        };
        _genericParameters.Add(parameter);
        return parameter;
    }

    /// <summary>`Definition&lt;arguments&gt;`; the same object for the same arguments.</summary>
    public GameType MakeGenericType(params GameType[] arguments)
    {
        if (arguments.Length != _genericParameters.Count)
            throw new ArgumentException($"{FullName} takes {_genericParameters.Count} type arguments", nameof(arguments));
        var known = _instances.FirstOrDefault(i => i.GenericArguments.SequenceEqual(arguments));
        if (known != null)
            return known;
        var instance = new GameType(Assembly, Namespace, Name, Attributes, BaseType) { GenericTypeDefinition = this, GenericArguments = arguments };
        _instances.Add(instance);
        return instance;
    }

    /// <summary>
    /// Adds a generic method: <paramref name="signature"/> gets its MVAR types (one per name) and gives the return type
    /// and parameters. No method pointer: register instances with <see cref="GameGenerics.AddGenericInstance"/>.
    /// </summary>
    public GameMethod AddGenericMethod(string name, MethodAttributes attributes, string[] genericParameters,
        Func<GameType[], (GameType ReturnType, (string Name, GameType Type)[] Parameters)> signature,
        GenericParameterAttributes parameterAttributes = GenericParameterAttributes.None)
    {
        var parameters = genericParameters.Select((n, i) => new GameType(Assembly, "", n, 0, null)
            { GenericParameterPosition = i, GenericParameterAttributes = parameterAttributes }).ToArray();
        var (returnType, methodParameters) = signature(parameters);
        var method = AddMethod(name, attributes, returnType, methodParameters.Select(p => (GameParameter)p).ToArray());
        foreach (var parameter in parameters)
            parameter.GenericParameterOwner = method;
        method.GenericParameters = parameters;
        return method;
    }
}

public sealed partial class GameMethod
{
    /// <summary>The method's own generic parameters (MVAR types).</summary>
    public IReadOnlyList<GameType> GenericParameters { get; internal set; } = [];

    /// <summary>The runtime generic context of this generic method (shared code reads it from methodInfo->rgctx_data).</summary>
    public List<GameRgctxEntry> Rgctx { get; } = [];
}

/// <summary>One runtime generic context entry: CLASS/TYPE/ARRAY name a type, METHOD a method spec.</summary>
public sealed record GameRgctxEntry(Il2CppRGCTXDataType Kind, GameType? Type = null, GameMethodSpec? Method = null);

/// <summary>A method spec: a method of a generic type and/or a generic method, with its type and method arguments.</summary>
public sealed class GameMethodSpec
{
    internal GameMethodSpec(GameMethod method, GameType[] typeArguments, GameType[] methodArguments)
    {
        Method = method;
        TypeArguments = typeArguments;
        MethodArguments = methodArguments;
    }

    public GameMethod Method { get; }
    public IReadOnlyList<GameType> TypeArguments { get; }
    public IReadOnlyList<GameType> MethodArguments { get; }

    /// <summary>The registered native body (its own, or the one it shares), null when the spec is only referred to.</summary>
    internal GameMethod? Body { get; set; }

    /// <summary>Address of the registered body (set while the build lays the code out), for `a.call(spec.Address)`.</summary>
    public ulong Address => Body?.Address ?? 0;

    public override string ToString() => $"{Method.DeclaringType}<{string.Join(", ", TypeArguments)}>::{Method.Name}<{string.Join(", ", MethodArguments)}>";
}

public static class GameGenerics
{
    private static readonly ConditionalWeakTable<GameBuilder, List<GameMethodSpec>> Specs = new();
    private static readonly ConditionalWeakTable<GameLayout, Tables> Laid = new();

    /// <summary>The method spec of <paramref name="method"/> over the arguments; the same object for the same arguments.</summary>
    public static GameMethodSpec MethodSpec(this GameBuilder game, GameMethod method, GameType[] typeArguments, GameType[]? methodArguments = null)
    {
        methodArguments ??= [];
        var specs = Specs.GetValue(game, _ => []);
        var spec = specs.FirstOrDefault(s => s.Method == method && s.TypeArguments.SequenceEqual(typeArguments) && s.MethodArguments.SequenceEqual(methodArguments));
        if (spec == null)
            specs.Add(spec = new GameMethodSpec(method, typeArguments, methodArguments));
        return spec;
    }

    /// <summary>
    /// Registers an instance of a generic method (generic method table): with <paramref name="code"/> its own body,
    /// or the body of <paramref name="sharesCodeOf"/> (shared generic code).
    /// </summary>
    public static GameMethodSpec AddGenericInstance(this GameBuilder game, GameMethod method, GameType[] typeArguments, GameType[]? methodArguments = null,
        Action<Assembler>? code = null, GameMethodSpec? sharesCodeOf = null)
    {
        var spec = game.MethodSpec(method, typeArguments, methodArguments);
        spec.Body = sharesCodeOf?.Body ?? new GameMethod(method.DeclaringType, method.Name, method.Attributes, method.ReturnType, method.Parameters,
            code ?? throw new ArgumentNullException(nameof(code), "an instance needs code or a spec whose code it shares"));
        return spec;
    }

    /// <summary>Unity.IL2CPP.Metadata.__Il2CppFullySharedGenericType, the argument of fully shared instances (added to mscorlib on first use).</summary>
    public static GameType FullySharedGenericType(this GameBuilder game)
        => game.Corlib.Assembly.Types.FirstOrDefault(t => t.Name == "__Il2CppFullySharedGenericType")
           ?? game.Corlib.Assembly.AddType("Unity.IL2CPP.Metadata", "__Il2CppFullySharedGenericType", TypeAttributes.Public | TypeAttributes.Sealed, game.Corlib.Object);

    /// <summary>The VA of the MethodDef (MethodInfo*) usage slot of <paramref name="method"/>.</summary>
    public static ulong MethodDefSlot(this GameBuilder game, GameMethod method) => game.Usages.Slot(MetadataUsageType.MethodDef, method);

    /// <summary>The VA of the MethodRef (MethodInfo* of an instance) usage slot of <paramref name="spec"/>.</summary>
    public static ulong MethodRefSlot(this GameBuilder game, GameMethodSpec spec) => game.Usages.Slot(MetadataUsageType.MethodRef, spec);

    /// <summary>The native bodies of registered instances (each once), laid out after the methods' code.</summary>
    internal static IEnumerable<GameMethod> InstanceBodies(GameBuilder game)
        => Specs.TryGetValue(game, out var specs) ? specs.Select(s => s.Body).OfType<GameMethod>().Distinct() : [];

    internal static Tables Of(GameLayout layout) => Laid.GetValue(layout, l => new Tables(l));

    /// <summary>The generic tables of one build: containers, parameters, generic classes, insts and method specs.</summary>
    internal sealed class Tables
    {
        private readonly GameLayout _layout;
        private readonly Dictionary<GameType, int> _parameterIndex = new();
        private readonly Dictionary<object, int> _containerIndex = new();
        private readonly List<int[]> _insts = [];
        private readonly List<GameMethodSpec> _specs;

        public Tables(GameLayout layout)
        {
            _layout = layout;
            var owners = layout.TypeDefinitions.Where(t => t.GenericParameters.Count > 0).Cast<object>()
                .Concat(layout.TypeDefinitions.SelectMany(t => t.Methods).Where(m => m.GenericParameters.Count > 0));
            foreach (var owner in owners)
            {
                _containerIndex[owner] = Owners.Count;
                Owners.Add(owner);
                foreach (var parameter in Parameters(owner))
                {
                    _parameterIndex[parameter] = GenericParameterCount;
                    GenericParameterCount++;
                }
            }
            _specs = Specs.TryGetValue(layout.Game, out var specs) ? specs : [];
        }

        /// <summary>Owners of the generic containers (GameType or GameMethod), in container order.</summary>
        public List<object> Owners { get; } = [];
        public int GenericParameterCount { get; }

        /// <summary>Generic instance types (GENERICINST), in genericClasses order.</summary>
        public List<GameType> Classes { get; } = [];

        private static IReadOnlyList<GameType> Parameters(object owner) => owner is GameType type ? type.GenericParameters : ((GameMethod)owner).GenericParameters;

        public int ContainerIndex(object owner) => _containerIndex.TryGetValue(owner, out var index) ? index : -1;

        /// <summary>Il2CppType.data of a VAR/MVAR (parameter index) or GENERICINST (genericClasses index, linked later); null for others.</summary>
        public ulong? TypeData(GameType type)
        {
            if (type.GenericParameterOwner != null)
                return (ulong)_parameterIndex[type];
            if (type.GenericTypeDefinition == null)
                return null;
            var index = Classes.IndexOf(type);
            if (index < 0)
            {
                index = Classes.Count;
                Classes.Add(type);
            }
            return (ulong)index;
        }

        public int InstIndex(IReadOnlyList<GameType> arguments)
        {
            if (arguments.Count == 0)
                return -1;
            var indices = arguments.Select(a => _layout.GetTypeIndex(a, 0)).ToArray();
            var index = _insts.FindIndex(i => i.SequenceEqual(indices));
            if (index < 0)
            {
                index = _insts.Count;
                _insts.Add(indices);
            }
            return index;
        }

        public int SpecIndex(GameMethodSpec spec)
        {
            var index = _specs.IndexOf(spec);
            return index >= 0 ? index : throw new InvalidOperationException($"{spec} is not a method spec of this game");
        }

        public MetadataLayout.GenericContainer[] Containers() => Owners.Select(owner => new MetadataLayout.GenericContainer
        {
            ownerIndex = owner is GameType type ? _layout.TypeDefinitionIndex[type] : _layout.MethodIndex[(GameMethod)owner],
            type_argc = Parameters(owner).Count,
            is_method = owner is GameMethod ? 1 : 0,
            genericParameterStart = _parameterIndex[Parameters(owner)[0]],
        }).ToArray();

        public MetadataLayout.GenericParameter[] GenericParameters(Func<string, int> name) => Owners.SelectMany((owner, container)
            => Parameters(owner).Select(parameter => new MetadataLayout.GenericParameter
            {
                ownerIndex = container,
                nameIndex = name(parameter.Name),
                constraintsStart = 0,
                constraintsCount = 0,
                num = (ushort)parameter.GenericParameterPosition,
                flags = (ushort)parameter.GenericParameterAttributes,
            })).ToArray();

        /// <summary>
        /// Writes genericClasses, genericInsts, methodSpecs, the generic method table and genericMethodPointers, and
        /// links every GENERICINST type entry to its class. Call once every type entry exists (see <see cref="Prepare"/>).
        /// </summary>
        public void Write(SectionBuffer rdata, List<SectionBuffer.Location> types, Dictionary<GameMethod, SectionBuffer.Location> code,
            SectionBuffer.Location codeRegistration, SectionBuffer.Location metadataRegistration)
        {
            var specRecords = _specs.Select(spec => new MethodSpec
            {
                methodDefinitionIndex = _layout.MethodIndex[spec.Method],
                classIndexIndex = InstIndex(spec.TypeArguments),
                methodIndexIndex = InstIndex(spec.MethodArguments),
            }).ToArray();

            rdata.Align(8);
            var insts = _insts.Select(indices =>
            {
                var argv = rdata.Here;
                foreach (var index in indices)
                    rdata.Pointer(types[index]);
                var inst = rdata.Record(new GenericInst { type_argc = (ulong)indices.Length });
                rdata.SetPointer<GenericInst>(inst, nameof(GenericInst.type_argv), argv);
                return inst;
            }).ToList();
            var classes = Classes.Select(type =>
            {
                var generic = rdata.Record(new GenericClass());
                rdata.SetPointer<GenericClass>(generic, nameof(GenericClass.type), types[_layout.GetTypeIndex(type.GenericTypeDefinition!, 0)]);
                rdata.SetPointer<GenericClass>(generic, nameof(GenericClass.class_inst), insts[InstIndex(type.GenericArguments)]);
                return generic;
            }).ToList();
            for (var i = 0; i < _layout.Types.Count; i++)
            {
                var (data, bits) = _layout.Types[i];
                if ((Il2CppTypeEnum)(byte)(bits >> 16) == Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST)
                    rdata.SetPointer<RegistrationLayout.Type>(types[i], nameof(RegistrationLayout.Type.data), classes[(int)data]);
            }

            var classTable = rdata.Here;
            foreach (var generic in classes)
                rdata.Pointer(generic);
            var instTable = rdata.Here;
            foreach (var inst in insts)
                rdata.Pointer(inst);
            var specTable = rdata.Align(4);
            foreach (var record in specRecords)
                rdata.Record(record);

            var bodies = _specs.Select(s => s.Body).OfType<GameMethod>().Distinct().ToList();
            var pointerTable = rdata.Align(8);
            foreach (var body in bodies)
                rdata.Pointer(code[body]);
            var methodTable = rdata.Here;
            var registered = 0;
            for (var i = 0; i < _specs.Count; i++)
            {
                if (_specs[i].Body is not { } body)
                    continue;
                rdata.Record(new GenericMethodFunctionsDefinitions
                {
                    genericMethodIndex = i, methodIndex = bodies.IndexOf(body), invokerIndex = -1, adjustorThunkIndex = -1,
                });
                registered++;
            }

            Patch<MetadataRegistration>(rdata, metadataRegistration, nameof(MetadataRegistration.genericClassesCount), (ulong)classes.Count);
            rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.genericClasses), classes.Count > 0 ? classTable : null);
            Patch<MetadataRegistration>(rdata, metadataRegistration, nameof(MetadataRegistration.genericInstsCount), (ulong)insts.Count);
            rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.genericInsts), insts.Count > 0 ? instTable : null);
            Patch<MetadataRegistration>(rdata, metadataRegistration, nameof(MetadataRegistration.methodSpecsCount), (ulong)specRecords.Length);
            rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.methodSpecs), specRecords.Length > 0 ? specTable : null);
            Patch<MetadataRegistration>(rdata, metadataRegistration, nameof(MetadataRegistration.genericMethodTableCount), (ulong)registered);
            rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.genericMethodTable), registered > 0 ? methodTable : null);
            Patch<CodeRegistration>(rdata, codeRegistration, nameof(CodeRegistration.genericMethodPointersCount), (ulong)bodies.Count);
            rdata.SetPointer<CodeRegistration>(codeRegistration, nameof(CodeRegistration.genericMethodPointers), bodies.Count > 0 ? pointerTable : null);
        }

        /// <summary>
        /// Gives every type the generic tables and rgctx entries name its type-table entry, and every spec its insts,
        /// so the type table is complete before it is written.
        /// </summary>
        public void Prepare()
        {
            foreach (var spec in _specs)
            {
                InstIndex(spec.TypeArguments);
                InstIndex(spec.MethodArguments);
            }
            foreach (var entry in _layout.TypeDefinitions.SelectMany(t => t.Rgctx.Concat(t.Methods.SelectMany(m => m.Rgctx))))
                if (entry.Type != null)
                    _layout.GetTypeIndex(entry.Type, 0);
            // Classes named only by other classes' arguments: every GENERICINST argument gets its entry too.
            for (var i = 0; i < Classes.Count; i++)
                InstIndex(Classes[i].GenericArguments);
        }

        /// <summary>The rgctx ranges and entries of one image's generic types and methods, for its codegen module.</summary>
        public (SectionBuffer.Location? Ranges, int RangeCount, SectionBuffer.Location? Entries, int EntryCount) WriteRgctxs(GameAssembly image, SectionBuffer rdata)
        {
            var owners = image.Types.Where(t => t.Rgctx.Count > 0).Select(t => (Token: _layout.TypeTokens[t], t.Rgctx))
                .Concat(image.Types.SelectMany(t => t.Methods).Where(m => m.Rgctx.Count > 0).Select(m => (Token: _layout.MethodTokens[m], m.Rgctx)))
                .ToList();
            if (owners.Count == 0)
                return (null, 0, null, 0);

            var data = rdata.Align(4);
            var indices = new List<SectionBuffer.Location>();
            foreach (var entry in owners.SelectMany(o => o.Rgctx))
                indices.Add(rdata.UInt32((uint)(entry.Kind == Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD
                    ? SpecIndex(entry.Method ?? throw new InvalidOperationException("a METHOD rgctx entry names a method spec"))
                    : _layout.GetTypeIndex(entry.Type ?? throw new InvalidOperationException($"a {entry.Kind} rgctx entry names a type"), 0))));

            var entries = rdata.Align(8);
            var at = 0;
            foreach (var entry in owners.SelectMany(o => o.Rgctx))
            {
                var record = rdata.Record(new RGCTXDefinition { type = (ulong)entry.Kind });
                rdata.SetPointer<RGCTXDefinition>(record, nameof(RGCTXDefinition.data), indices[at++]);
            }

            var ranges = rdata.Align(4);
            var start = 0;
            foreach (var (token, rgctx) in owners)
            {
                rdata.Record(new TokenRangePair { token = token, start = start, length = rgctx.Count });
                start += rgctx.Count;
            }
            _ = data;
            return (ranges, owners.Count, entries, start);
        }

        /// <summary>The encoded index of a MethodDef / MethodRef usage slot.</summary>
        public int UsageIndex(MetadataUsageType kind, object target)
            => kind == MetadataUsageType.MethodDef ? _layout.MethodIndex[(GameMethod)target] : SpecIndex((GameMethodSpec)target);

        private static void Patch<T>(SectionBuffer rdata, SectionBuffer.Location record, string field, ulong value) where T : struct
        {
            var offset = record.Offset + (int)System.Runtime.InteropServices.Marshal.OffsetOf<T>(field);
            rdata.Patch(offset, (uint)value);
            rdata.Patch(offset + 4, (uint)(value >> 32));
        }
    }
}
