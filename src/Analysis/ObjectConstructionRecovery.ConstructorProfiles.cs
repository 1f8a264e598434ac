/*
 * Builds and caches per-type profiles of instance constructors whose bodies reduce to
 * straight-line stores into fields of the receiver. Profile analyses a constructor with Probing
 * set, and ProfileGraph accepts only a limited set of instructions: skipped moves and phis, opaque
 * calls on the receiver, one chained parameterless base constructor, result-only calls and simple
 * parameter arithmetic. Each field store is recorded with its source as a parameter slot, call
 * slot, scalar expression or constant. Profiles are computed lazily once per type; PrepareProfiles
 * warms them in parallel with Preparing set, and BuildProfiles otherwise serialises work on
 * ForeignBodyProbe.Gate. A rejected constructor gets an effect trace stored in EffectProfiles
 * instead, and IsReachableFrom applies accessibility rules between a constructor and an allocating
 * method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class ObjectConstructionRecovery
{
    /// <summary>
    /// Builds a diagnostic key. For example, a base constructor called on the receiver with two
    /// operands gives "opcode/CallVoid/base-ctor/this/n2".
    /// </summary>
    static string Shape(MethodAnalysisContext constructor, Instruction instruction)
    {
        var first = instruction.Operands.FirstOrDefault() switch
        {
            MethodAnalysisContext { Name: ".ctor" } method => ReferenceEquals(method.DeclaringType, constructor.DeclaringType) ? "self-ctor" : constructor.DeclaringType?.IsAssignableTo(method.DeclaringType) == true ? "base-ctor" : "other-ctor",
            MethodAnalysisContext => "method",
            ulong => "helper",
            string text => text,
            FieldReference => "field",
            LocalVariable => "local",
            MemoryOperand => "memory",
            AddressOfOperand => "address",
            null => "none",
            var operand => operand.GetType().Name,
        };
        var second = instruction.Operands.ElementAtOrDefault(1) switch
        {
            LocalVariable { IsThis: true } => "this",
            LocalVariable => "local",
            FieldReference { Parent: null, Local.IsThis: true } => "this.field",
            FieldReference => "field",
            null => "none",
            var operand => operand.GetType().Name,
        };
        return $"opcode/{instruction.OpCode}/{first}/{second}/n{instruction.Operands.Count}";
    }

    /// <summary>
    /// Logs only under Probe and returns null, so callers can write return Reject(...) directly.
    /// </summary>
    static ConstructorProfile? Reject(MethodAnalysisContext constructor, string reason)
    {
        if (Probe)
            Logging.Logger.InfoNewline("ctorprofile\t" + reason + "\t" + constructor.DeclaringType?.FullName, "BareAlloc");
        return null;
    }

    static string DescribeFunctionPointer(Instruction instruction)
    {
        // Describes every operand after the first two, joined with '+', for delegate diagnostics.
        return string.Join('+', instruction.Operands.Skip(2).Select(operand => operand switch
        {
            MethodAnalysisContext method => "method/" + method.Name,
            LocalVariable { IsMethodInfo: true } => "methodinfo",
            LocalVariable local => "local/" + (local.Type?.Name ?? "untyped"),
            MemoryOperand { Base: LocalVariable { Type: RuntimeClassTypeAnalysisContext } } => "vtable",
            MemoryOperand { Base: LocalVariable baseLocal } => "load/" + (baseLocal.Type?.Name ?? "untyped"),
            MemoryOperand => "load/other",
            null => "null",
            _ when operand.IsNumeric() => "const",
            _ => operand.GetType().Name,
        }));
    }

    static void Report(string outcome, TypeAnalysisContext type, MethodAnalysisContext owner)
    {
        // Writes a tab-separated line; a null type prints as "?".
        Logging.Logger.InfoNewline($"barealloc\t{outcome}\t{type?.FullName ?? "?"}\t{owner?.DeclaringType?.DeclaringAssembly.Name}\t{owner?.FullName}", "BareAlloc");
    }

    internal static object? ReadScalarExpression(Graphs.ISILControlFlowGraph graph, Instruction use,
        object? source, bool profile)
    {
        // A ScalarExpression is returned only under these conditions. The local must have exactly
        // one defining instruction, the use must lie on the straight line after that definition,
        // and the definition must be an Add or CheckGreaterOrEqual of a non-this I4 parameter with
        // a numeric constant and no numeric conversion.
        if (source is not LocalVariable local)
            return null;
        var definitions = graph.Instructions.Where(i => i.Destination == local).ToList();
        if (definitions.Count != 1)
            return null;
        var definition = definitions[0];
        var definitionBlock = graph.Blocks.FirstOrDefault(b => b.Instructions.Contains(definition));
        // A definition that cannot reach the use in straight-line order might not be the value the
        // use sees, so it is not trusted.
        if (definitionBlock is null || !StraightLineFrom(definitionBlock,
                definitionBlock.Instructions.IndexOf(definition) + 1).Contains(use))
            return null;
        if (definition.OpCode is not (OpCode.Add or OpCode.CheckGreaterOrEqual) ||
            definition.NumericConversion is not null || definition.Operands is not { Count: 3 } operands ||
            operands[1] is not LocalVariable { IsThis: false, ParameterIndex: >= 0 } parameter ||
            parameter.Type?.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 ||
            operands[2] is not { } constant || !constant.IsNumeric())
            return null;
        // With profile set, the parameter becomes a ParameterSlot so the expression can later be
        // matched against call arguments.
        return new ScalarExpression(definition.OpCode,
            profile ? new ParameterSlot(parameter.ParameterIndex) : parameter,
            constant,
            definition.Unsigned);
    }

    static bool MatchesScalarExpression(object expected, object? actual, object[] arguments)
    {
        // A slot matches when the argument at its index is non-null and equal to the actual value.
        // For example, with arguments[0] = 7, slot 0 matches an actual value of 7.
        if (expected is ParameterSlot slot)
            return arguments[slot.Index] is { } argument && Equals(argument, actual);
        // Expressions match structurally: the same operation and signedness, then both sides
        // compared recursively.
        if (expected is ScalarExpression expression)
            return actual is ScalarExpression other &&
                   expression.Operation == other.Operation &&
                   expression.Unsigned == other.Unsigned &&
                   MatchesScalarExpression(expression.Left, other.Left, arguments) &&
                   MatchesScalarExpression(expression.Right, other.Right, arguments);
        return Equals(expected, actual);
    }

    /// <summary>
    /// Warm the profile cache before clean-target delegate resolution is parallelized.
    /// Each type has its own lazy profile, so probing IL cannot mutate an assembly
    /// while another worker is reading it.
    /// </summary>
    public static void PrepareProfiles(ApplicationAnalysisContext context, ISet<MethodAnalysisContext>? emitted = null)
    {
        // Framework assemblies are excluded from warming.
        var types = TypesToPrepare(
            context.AssembliesToProcess.Where(assembly => !FrameworkAssemblies.IsFramework(assembly.Name))
                .SelectMany(assembly => assembly.Types), emitted);
        // Chained constructors profile their base chain while probing, so the
        // shared probe gate is not taken while preparing.
        Preparing = true;
        try
        {
            // Each type is profiled on a worker. Types share no profile state, because the cache
            // holds a separate lazy entry per type.
            MiscUtils.ExecuteParallel(types, type => ProfileConstructors(type));
        }
        finally
        {
            // Reset in finally so a failure during warming cannot leave later profiling without
            // the gate.
            Preparing = false;
        }
    }

    internal static List<TypeAnalysisContext> TypesToPrepare(IEnumerable<TypeAnalysisContext> types,
        ISet<MethodAnalysisContext>? emitted)
    {
        // A type qualifies when at least one instance .ctor has a body and, if emitted is given,
        // belongs to that set.
        return types
            .Where(type => type.Methods.Any(method =>
                method is { Name: ".ctor", IsStatic: false, RawBytes.Length: > 0 } &&
                (emitted is null || emitted.Contains(method))))
            .ToList();
    }

    static IReadOnlyList<ConstructorProfile> ProfileConstructors(TypeAnalysisContext definition)
    {
        // ExecutionAndPublication lets only one thread run BuildProfiles for a given stored Lazy,
        // so concurrent callers for one type share the result.
        return Profiles.GetOrAdd(definition, key => new Lazy<ConstructorProfile[]>(
            () => BuildProfiles(key), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    static ConstructorProfile[] BuildProfiles(TypeAnalysisContext definition)
    {
        // While warming, no lock is taken. Outside warming, every profile build is serialised on
        // ForeignBodyProbe.Gate.
        if (Preparing)
            return ProfileEach(definition);
        lock (ForeignBodyProbe.Gate)
            return ProfileEach(definition);
    }

    static ConstructorProfile[] ProfileEach(TypeAnalysisContext definition)
    {
        var profiles = new List<ConstructorProfile>();
        // Static constructors are skipped, and rejected constructors are simply left out, so the
        // array can be empty.
        foreach (var method in definition.Methods)
        {
            if (method.Name != ".ctor" || method.IsStatic)
                continue;
            if (Profile(method) is { } profile)
                profiles.Add(profile);
        }
        return profiles.ToArray();
    }

    internal static ConstructorProfile? Profile(MethodAnalysisContext constructor)
    {
        if (constructor.RawBytes.Length == 0)
            return null;
        // A body that was already converted may hold flattened caller code,
        // which must not be attributed to this constructor.
        if (constructor.ConvertedIsil is not null)
            return null;
        // The previous value is saved so nested profiling, such as a chained base constructor,
        // restores it correctly.
        var wasProbing = Probing;
        Probing = true;
        try
        {
            // Analysis runs while Probing is set, so code that checks the flag, such as the
            // recoveries in Run, stays off.
            constructor.Analyze();
            if (constructor.ControlFlowGraph is not { } graph)
                return null;

            var profile = ProfileGraph(constructor, graph);
            // Rejection is signalled by a null profile. It stores the full effect trace, replacing
            // any earlier entry for this constructor.
            if (profile is null) // this costly companion is computed only on rejection, not for every target delegate
                EffectProfiles.AddOrUpdate(constructor, new TraceBox(BuildEffectTrace(constructor, graph)));
            return profile;
        }
        catch
        {
            return null;
        }
        finally
        {
            Probing = wasProbing;
            // Analysis data is released whether or not profiling succeeded.
            constructor.ReleaseAnalysisData();
        }
    }

    internal static ConstructorProfile? ProfileGraph(MethodAnalysisContext constructor,
        Graphs.ISILControlFlowGraph graph,
        Func<TypeAnalysisContext, IReadOnlyList<ConstructorProfile>>? chainedProfiles = null)
    {
        // Profiles of the base constructor are taken from the shared cache unless a caller
        // supplies them.
        chainedProfiles ??= ProfileConstructors;
        var stores = new List<(FieldAnalysisContext Field, object Source)>();
        var fields = new HashSet<FieldAnalysisContext>();
        var opaque = new HashSet<ulong>();
        // The ordered effect stream becomes null once a base profile lacks one, and then
        // OrderedEffects stays null for this constructor.
        var ordered = new List<object>();
        // An ISIL result keeps its operand list even when no source result is
        // emitted. Remember each directly consumed result by destination, then
        // connect it to the field store after operand copy propagation.
        var pendingCalls = new Dictionary<LocalVariable, CallSlot>();
        ConstructorProfile? chained = null;
        foreach (var instruction in graph.Instructions)
        {
            switch (instruction.OpCode)
            {
                // Copies into locals are not effects. Their values are picked up where they reach
                // a field store.
                case OpCode.Move or OpCode.Phi when instruction.Destination is LocalVariable:
                {
                    continue;
                }
                // A call to an unresolved address on the receiver is kept as an opaque effect.
                case OpCode.CallVoid when instruction.Operands is [ulong address, LocalVariable { IsThis: true }, ..]:
                    // The ?. matters because ordered may already be null after a chained base
                    // without ordered effects.
                    opaque.Add(address);
                    ordered?.Add(address);
                    continue;
                // A parameterless base constructor called on the receiver is chained in.
                case OpCode.CallVoid when chained is null && instruction.Operands is [MethodAnalysisContext { Name: ".ctor", IsStatic: false, Parameters.Count: 0 } chainedMethod, LocalVariable { IsThis: true }] &&
                                          !ReferenceEquals(GetDefinition(chainedMethod.DeclaringType), GetDefinition(constructor.DeclaringType)) &&
                                          constructor.DeclaringType?.IsAssignableTo(GetDefinition(chainedMethod.DeclaringType)) == true:
                {
                    // Takes the first base profile that is either the called constructor or any
                    // parameterless constructor. Only the first such call is chained; a second one
                    // fails this guard and is rejected by the default case.
                    chained = chainedProfiles(GetDefinition(chainedMethod.DeclaringType)!)
                              .FirstOrDefault(profile => profile.Constructor.Equals(chainedMethod) ||
                                                         profile.Constructor.Parameters.Count == 0);
                    if (chained is null)
                        return Reject(constructor, "chained-ctor-unprofilable");
                    // The base's effects must run before the derived constructor's own,
                    // so its ordered stream is spliced in exactly once.
                    if (chained.OrderedEffects is null)
                        ordered = null;
                    else
                        ordered?.AddRange(chained.OrderedEffects);
                    continue;
                }
                // The result must later be stored into a field, or the profile is rejected as an
                // unstored call.
                case OpCode.Call when IsResultOnlyCall(instruction, out var chosenType, out var chosenReference):
                    pendingCalls[chosenReference] = new CallSlot(chosenType);
                    continue;
                // Unsupported construction semantics reject the whole constructor.
                case OpCode.NewDelegate or OpCode.IndirectCall or OpCode.IndirectJump or
                     OpCode.ConditionalJump or OpCode.CompareAndJump or OpCode.Switch:
                    return Reject(constructor, Probe ? Shape(constructor, instruction) : $"opcode/{instruction.OpCode}");
                // Straight-line control flow needs no reconstruction.
                case OpCode.Nop or OpCode.Return or OpCode.Jump or OpCode.ShiftStack:
                {
                    continue;
                }
                // The arithmetic is skipped here because its result is rebuilt by
                // ReadScalarExpression when it is stored.
                case OpCode.Add or OpCode.CheckGreaterOrEqual when instruction.Operands is [LocalVariable, LocalVariable { IsThis: false, ParameterIndex: >= 0 } discriminator, var constant] &&
                                                   discriminator.Type?.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 &&
                                                   constant.IsNumeric() && !instruction.NumericConversion.HasValue:
                {
                    continue;
                }
                case OpCode.Move when instruction.Operands is [FieldReference { Parent: null, Local.IsThis: true } field, var value]:
                {
                    // Sources are classified as follows. Parameters become slots, and a pending
                    // call's result is consumed as its slot. Other locals become scalar
                    // expressions or null. Field, memory and address sources give null, and
                    // constants are kept as they are.
                    var adapted = value switch
                    {
                        LocalVariable { IsThis: false, ParameterIndex: >= 0 } parameter => new ParameterSlot(parameter.ParameterIndex),
                        LocalVariable receiver
                            when pendingCalls.Remove(receiver, out var call) => (object)call,
                        LocalVariable receiver => ReadScalarExpression(graph, instruction, receiver, true),
                        FieldReference => null,
                        MemoryOperand or AddressOfOperand => null,
                        _ => value,
                    };
                    // Each underlying field may be stored only once. For example, storing
                    // parameter 0 into the same field twice is rejected as store-duplicate.
                    if (adapted is not null && fields.Add(Underlying(field.Field)))
                    {
                        // Stores through a concrete generic field are recorded against its base field.
                        stores.Add((Underlying(field.Field), adapted));
                        ordered?.Add(Underlying(field.Field));
                        continue;
                    }
                    return Reject(constructor,
                        adapted is null ? $"store-source/{value.GetType().Name}" : $"store-duplicate/{value.GetType().Name}");
                }
                default:
                    return Reject(constructor, Probe
                        ? Shape(constructor, instruction)
                        : $"opcode/{instruction.OpCode}");
            }
        }

        // A call result that no field store consumed makes the profile reject.
        if (pendingCalls.Count > 0)
            return Reject(constructor, $"unstored-call/{pendingCalls.Count}");

        if (chained is not null)
        {
            // Base stores are added only for fields the derived constructor did not store, because
            // the derived store runs after the base and wins.
            foreach (var store in chained.Stores.Where(store => fields.Add(store.Field)))
                stores.Add(store);
            opaque.UnionWith(chained.Opaque);
        }

        // Every constructor parameter must be stored into some field.
        if (!Enumerable.Range(0, constructor.Parameters.Count).All(index =>
                stores.Any(store => store.Source is ParameterSlot slot && slot.Index == index)))
        {
            return Reject(constructor, Probe
                ? $"unmapped-parameter/{stores.Count}/p{constructor.Parameters.Count}/o{string.Join(",", opaque.Select(h => h.ToString("X")))}/c{CtorCount(constructor)}"
                : $"unmapped-parameter/{stores.Count}");
        }

        return new(constructor, stores, opaque)
            { OrderedEffects = ordered, HasCompleteStoreTrace = IsCompleteStoreTrace(constructor, graph, stores) };
    }

    internal static bool IsReachableFrom(MethodAnalysisContext constructor, MethodAnalysisContext? allocatingMethod)
    {
        // Either type missing makes the constructor unreachable.
        var constructorType = constructor.DeclaringType;
        var allocatingType = allocatingMethod?.DeclaringType;
        if (constructorType is null || allocatingType is null)
            return false;

        var sameAssembly = ReferenceEquals(constructorType.DeclaringAssembly, allocatingType.DeclaringAssembly);
        // From another assembly, the type and every type enclosing it must be public.
        if (!sameAssembly && !IsPubliclyVisible(constructorType))
            return false;

        // Applies member access. Family requires the allocating type to derive from the
        // constructor's type, and Private requires both to share the same outermost declaring
        // type.
        return (constructor.Attributes & MethodAttributes.MemberAccessMask) switch
        {
            MethodAttributes.Public => true,
            MethodAttributes.Family => allocatingType.IsAssignableTo(constructorType),
            MethodAttributes.FamORAssem => sameAssembly || allocatingType.IsAssignableTo(constructorType),
            MethodAttributes.Assembly => sameAssembly,
            MethodAttributes.FamANDAssem => sameAssembly && allocatingType.IsAssignableTo(constructorType),
            MethodAttributes.Private => ReferenceEquals(constructorType.UltimateDeclaringType, allocatingType.UltimateDeclaringType),
            _ => false,
        };
    }

    static bool IsPubliclyVisible(TypeAnalysisContext type)
    {
        // Walks outward through declaring types; any level that is not Public or NestedPublic
        // hides the type.
        for (TypeAnalysisContext? current = type; current is not null; current = current.DeclaringType)
        {
            var access = current.Attributes & System.Reflection.TypeAttributes.VisibilityMask;
            if (access is not (System.Reflection.TypeAttributes.Public or System.Reflection.TypeAttributes.NestedPublic))
                return false;
        }
        return true;
    }

    static FieldAnalysisContext Underlying(FieldAnalysisContext field)
    {
        // Concrete generic fields are unwrapped recursively to their base field, so stores through
        // different instantiations map to one field.
        if (field is not ConcreteGenericFieldAnalysisContext concrete)
            return field;
        return Underlying(concrete.BaseFieldContext);
    }
}
