/*
 * Repairs the base-constructor calls in the instance constructors of reference types across a set
 * of modules. Run builds a Graph that indexes each non-static .ctor with a signature and resolves
 * base types, then runs four passes over those constructors in a fixed order. The passes replace
 * bodies identical to the base constructor's with a plain forwarding chain, insert a chain where
 * none exists, move a leading System.Object chain behind field initialisers, and point calls that
 * skip over forwarding-only ancestors at the direct base instead. Every pass edits bodies in
 * place, so later passes see earlier results, and the counts of each pass are stored in the static
 * properties and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Logging;
using AsmResolver.DotNet.Collections;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class BaseConstructorChain
{
    /// <summary>
    /// Matched against DeclaringType.FullName to recognise a call to the parameterless
    /// System.Object constructor.
    /// </summary>
    private const string ObjectTypeName = "System.Object";

    /// <summary>
    /// These counters are overwritten by each Run, so they describe only the most recent run.
    /// </summary>
    public static int BodiesReplaced { get; private set; }
    public static int CallsRetargeted { get; private set; }
    public static int ChainsEmitted { get; private set; }
    public static int ChainsMoved { get; private set; }

    /// <summary>
    /// The order matters: bodies rebuilt by the first pass already contain a chain call, so
    /// EmitMissingChains skips them, and retargeting runs last so it sees the chains emitted and
    /// moved before it.
    /// </summary>
    public static void Run(IReadOnlyList<ModuleDefinition> modules, RuntimeContext? runtimeContext)
    {
        var graph = new Graph(modules, runtimeContext);
        BodiesReplaced = ReplaceFoldedBodies(graph);
        EmitMissingChains(graph);
        MoveObjectChainsPastFieldInitialisers(graph);
        RetargetAncestorCalls(graph);
        Logger.VerboseNewline($"Constructor chains: {BodiesReplaced} folded bodies replaced, {ChainsEmitted} chains emitted, {ChainsMoved} moved past field initialisers, {CallsRetargeted} ancestor calls retargeted", "DllOutput");
    }

    private static int ReplaceFoldedBodies(Graph graph)
    {
        // Keys are computed for all constructors before any body is replaced, so every comparison
        // uses the bodies as they were loaded; a constructor with no body or no instructions gets
        // no key and is skipped below.
        var keys = new Dictionary<MethodDefinition, string>();
        foreach (var constructor in graph.Constructors)
        {
            var body = constructor.CilMethodBody;
            if (body is { Instructions.Count: > 0 })
                keys[constructor] = BodyKey(body!, true);
        }

        int replaced = 0;
        foreach (var constructor in graph.Constructors)
        {
            var type = constructor.DeclaringType;
            // Value types have no base-constructor chain to rebuild.
            if (type is null || type.IsValueType)
                continue;
            if (!keys.TryGetValue(constructor, out var ownKey))
                continue;

            var baseType = graph.DirectBase(type);
            if (baseType is null)
                continue;

            // Only constructors the runtime folded onto the shared base entry contain exactly this body.
            var baseConstructor = graph.FindConstructor(baseType, constructor.Signature!);
            // FindConstructor gives null when the base has no constructor with these parameter
            // types, or more than one.
            if (baseConstructor is null || !keys.TryGetValue(baseConstructor, out var baseKey) || baseKey != ownKey)
                continue;
            // Also refuses a base constructor that is the constructor itself, and one the derived
            // type may not call.
            if (!IsReachable(baseConstructor, type) || baseConstructor == constructor)
                continue;

            var chain = BuildChain(constructor, graph.BaseReference(type), baseConstructor);
            // When the forwarding chain would produce the very same key, the replacement would
            // change nothing and is not counted.
            if (BodyKey(chain, true) == ownKey)
                continue;

            constructor.CilMethodBody = chain;
            SynthesisedBodyCensus.Note(constructor, "base-ctor-chain");
            // The rebuilt body is a real chain, so any FabricatedValueAttribute on the constructor
            // is dropped.
            RemoveFabricatedValueMarker(constructor);
            replaced++;
        }

        return replaced;
    }

    private static void EmitMissingChains(Graph graph)
    {
        int emitted = 0;
        foreach (var constructor in graph.Constructors)
        {
            var type = constructor.DeclaringType;
            // Bodies shorter than two instructions are left alone.
            if (type is null || type.IsValueType || constructor.CilMethodBody is not { Instructions.Count: >= 2 } body)
                continue;
            // Any existing call to a .ctor, wherever it sits in the body, counts as an existing
            // chain.
            if (FindChainCall(body).Item2 is not null)
                continue;

            var baseType = graph.DirectBase(type);
            if (baseType is null)
                continue;

            // A base constructor with the same parameter types is preferred, with all arguments
            // forwarded. If there is none, or it does more than forward, the base's first
            // parameterless constructor is used and no arguments are passed.
            bool sameSignature = true;
            var baseConstructor = graph.FindConstructor(baseType, constructor.Signature!);
            if (baseConstructor is null || !ContributesNothing(baseConstructor))
            {
                sameSignature = false;
                baseConstructor = graph.FindParameterlessConstructor(baseType);
            }
            // Both candidates must contribute nothing and be callable from this type, so adding
            // the call cannot introduce new side effects.
            if (baseConstructor is null || !ContributesNothing(baseConstructor) || !IsReachable(baseConstructor, type))
                continue;

            var instructions = body.Instructions;
            // Example: for ctor(int, string) with a matching base, the chain is ldarg.0, ldarg a,
            // ldarg b, call, so three stack slots are needed.
            int argumentCount = sameSignature ? constructor.Signature!.ParameterTypes.Count : 0;

            // ldarg.0
            var ldarg0 = new CilInstruction(CilOpCodes.Ldarg_0);
            var chainInstructions = new List<CilInstruction> { ldarg0 };
            for (int i = 0; i < argumentCount; i++)
                chainInstructions.Add(new CilInstruction(CilOpCodes.Ldarg, constructor.Parameters[i]));
            chainInstructions.Add(new CilInstruction(CilOpCodes.Call, Reference(constructor, graph.BaseReference(type), baseConstructor)));

            // A body made only of field initialisers gets the chain after them, just before ret, as C# emits it;
            // anything else gets it at the front.
            if (body.ExceptionHandlers.Count == 0
                && instructions[^1].OpCode == CilOpCodes.Ret
                && IsFieldInitialiserRun(body, 0, type))
            {
                // The ret is kept so that branches which targeted it can be moved onto the new
                // ldarg.0; without that, a jump to the end would skip the chain.
                var retInstruction = instructions[^1];
                instructions.InsertRange(instructions.Count - 1, chainInstructions);
                RedirectLabels(body, retInstruction, ldarg0);
            }
            else
            {
                instructions.InsertRange(0, chainInstructions);
            }

            // Only raised, never lowered, because the existing body may already need more than the
            // chain does.
            if (body.MaxStack < argumentCount + 1)
                body.MaxStack = argumentCount + 1;
            emitted++;
        }

        ChainsEmitted = emitted;
    }

    // C# runs field initialisers before the base chain. A sole constructor that starts with the object chain and is
    // otherwise only field initialisers gets that chain moved behind them, just before ret.
    private static void MoveObjectChainsPastFieldInitialisers(Graph graph)
    {
        int moved = 0;
        foreach (var constructor in graph.Constructors)
        {
            var type = constructor.DeclaringType;
            if (type is null || type.IsValueType || constructor.CilMethodBody is not { } body || body.ExceptionHandlers.Count > 0)
                continue;

            var instructions = body.Instructions;
            // Four is the minimum: ldarg.0, call, at least one initialiser instruction, and ret.
            // Below that, IsFieldInitialiserRun from index 2 would fail anyway.
            if (instructions.Count < 4)
                continue;

            if (instructions[0].OpCode != CilOpCodes.Ldarg_0)
                continue;
            if (instructions[1].OpCode != CilOpCodes.Call || instructions[1].Operand is not IMethodDescriptor { Name.Value: ".ctor", Signature.ParameterTypes.Count: 0, DeclaringType.FullName: ObjectTypeName })
                continue;
            if (instructions[^1].OpCode != CilOpCodes.Ret)
                continue;
            // Only types with exactly one constructor in the graph are changed.
            if (graph.ConstructorCount(type) != 1)
                continue;
            if (!IsFieldInitialiserRun(body, 2, type))
                continue;

            var first = instructions[0];
            var second = instructions[1];

            // Removing index 1 before index 0 keeps the first index valid, and inserting both
            // before ret in turn keeps ldarg.0 ahead of the call.
            instructions.RemoveAt(1);
            instructions.RemoveAt(0);
            instructions.Insert(instructions.Count - 1, first);
            instructions.Insert(instructions.Count - 1, second);
            // Branches that pointed at the moved pair now land on the new first instruction, the
            // start of the first initialiser, so a jump to the body's start still reaches its
            // start.
            RedirectLabels(body, first, instructions[0]);
            RedirectLabels(body, second, instructions[0]);
            moved++;
        }

        ChainsMoved = moved;
    }

    // Everything from start up to the final instruction must be statements of the form:
    // load this, compute a value, store it to a field of this.
    private static bool IsFieldInitialiserRun(CilMethodBody body, int start, TypeDefinition type)
    {
        var instructions = body.Instructions;
        // At least one instruction must lie between start and the final instruction, which is
        // never examined.
        if (start >= instructions.Count - 1)
            return false;

        var branchTargets = BranchTargets(body);

        for (int i = start; i < instructions.Count - 1; i++)
        {
            // Each statement must open with ldarg.0 that nothing branches to, so the run can only
            // be entered at its top.
            if (instructions[i].OpCode != CilOpCodes.Ldarg_0 || branchTargets.Contains(instructions[i]))
                return false;
            i++;

            // Value portion: anything up to the stfld except argument access, dup and branches.
            var valueStart = i;
            while (i < instructions.Count - 1 && instructions[i].OpCode != CilOpCodes.Stfld)
            {
                var opCode = instructions[i].OpCode;
                // Argument loads, argument stores and dup are rejected, so the value cannot depend
                // on constructor arguments or on this, and any branch or switch ends the check.
                bool isForbidden = opCode.Code is CilCode.Ldarg_0 or CilCode.Ldarg_1 or CilCode.Ldarg_2 or CilCode.Ldarg_3
                        or CilCode.Ldarg_S or CilCode.Ldarga_S or CilCode.Starg_S or CilCode.Dup
                        or CilCode.Ldarg or CilCode.Ldarga or CilCode.Starg
                    || opCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.InlineSwitch or CilOperandType.ShortInlineBrTarget;
                if (isForbidden || branchTargets.Contains(instructions[i]))
                    return false;
                i++;
            }

            // Running into the final instruction without meeting a stfld means the last statement
            // is incomplete.
            if (i >= instructions.Count - 1)
                return false;

            // stfld targeting a field declared by the initialised type itself.
            if (instructions[i].Operand is not IFieldDescriptor { DeclaringType: TypeDefinition declaringType } || declaringType != type)
                return false;
            if (branchTargets.Contains(instructions[i]))
                return false;
        }

        return true;
    }

    private static HashSet<CilInstruction> BranchTargets(CilMethodBody body)
    {
        // Both single-label operands and label lists, as used by switch, are collected; labels
        // without an instruction are ignored.
        var targets = new HashSet<CilInstruction>();
        foreach (var instruction in body.Instructions)
        {
            if (instruction.Operand is CilInstructionLabel { Instruction: { } single })
                targets.Add(single);
            else if (instruction.Operand is IList<ICilLabel> many)
                foreach (var label in many)
                    if (label is CilInstructionLabel { Instruction: { } target })
                        targets.Add(target);
        }
        return targets;
    }

    private static void RedirectLabels(CilMethodBody body, CilInstruction from, CilInstruction to)
    {
        // One new label object is shared by every operand that gets redirected.
        var newLabel = new CilInstructionLabel(to);
        foreach (var instruction in body.Instructions)
        {
            if (instruction.Operand is CilInstructionLabel { Instruction: { } target } && ReferenceEquals(target, from))
            {
                instruction.Operand = newLabel;
                continue;
            }

            // Switch label lists are edited in place, member by member.
            if (instruction.Operand is IList<ICilLabel> many)
                for (int i = 0; i < many.Count; i++)
                    if (many[i] is CilInstructionLabel { Instruction: { } member } && ReferenceEquals(member, from))
                        many[i] = newLabel;
        }
    }

    /// <summary>
    /// True for a body that is just ret, or one that only forwards all of its arguments in order to
    /// some .ctor. Example: ctor(int, string) must be exactly 5 instructions: ldarg.0, the two
    /// argument loads, call .ctor, ret.
    /// </summary>
    private static bool ContributesNothing(MethodDefinition constructor)
    {
        if (constructor.CilMethodBody is not { } body || constructor.Signature is not { } signature)
            return false;
        var instructions = body.Instructions;

        if (instructions.Count == 1 && instructions[0].OpCode == CilOpCodes.Ret)
            return true;

        int parameterCount = signature.ParameterTypes.Count;
        if (instructions.Count != parameterCount + 3 || instructions[^1].OpCode != CilOpCodes.Ret)
            return false;
        // Position i must load the argument whose ArgumentIndex is i, starting with this at
        // position 0.
        for (int i = 0; i <= parameterCount; i++)
            if (ArgumentIndex(instructions[i]) != i)
                return false;
        // Any call to a method named .ctor qualifies here; which type it belongs to and its
        // signature are not checked.
        return instructions[parameterCount + 1].OpCode == CilOpCodes.Call
               && instructions[parameterCount + 1].Operand is IMethodDescriptor { Name.Value: ".ctor" };
    }

    private static void RetargetAncestorCalls(Graph graph)
    {
        // Computed once, before any operand changes, for the ancestor walk below.
        var pureTarget = new Dictionary<MethodDefinition, TypeDefinition?>();
        foreach (var constructor in graph.Constructors)
            pureTarget[constructor] = PureChainTarget(constructor, graph);

        int retargeted = 0;
        // Bounds the climb up the base chain so that an unresolved or looping hierarchy cannot run
        // forever.
        const int depthLimit = 32;
        foreach (var constructor in graph.Constructors)
        {
            var type = constructor.DeclaringType;
            if (type is null || type.IsValueType || constructor.CilMethodBody is not { } body)
                continue;

            var baseType = graph.DirectBase(type);
            if (baseType is null)
                continue;

            var (index, chainCall) = FindChainCall(body);
            if (chainCall is null)
                continue;
            var chainDeclaring = graph.Resolve(chainCall.DeclaringType!);
            // Chains to the type itself or to its direct base are already correct.
            if (chainDeclaring is null || chainDeclaring == type || chainDeclaring == baseType)
                continue;

            // Only retarget when every constructor between the declared base and the called type merely forwards its arguments.
            var ancestors = new List<TypeDefinition>();
            TypeDefinition? current = baseType;
            // Collects the ancestors from the direct base upward, stopping before the called type.
            // If that type is not reached within the limit, it is not an ancestor and the call
            // stays.
            while (current is not null && current != chainDeclaring && ancestors.Count < depthLimit)
            {
                ancestors.Add(current);
                current = graph.DirectBase(current);
            }
            if (current != chainDeclaring)
                continue;

            if (chainCall.Signature is not { } chainSignature)
                continue;
            // The call's argument pushes must sit directly after a ldarg.0 receiver, so the call
            // really initialises this.
            if (!ReceiverIsThis(body, index, chainSignature.ParameterTypes.Count))
                continue;

            bool pure = true;
            var previous = baseType;
            // Follows the chain one step at a time from the direct base. Example: C : B : A, where
            // C calls A::.ctor(int) and B::.ctor(int) only forwards to A::.ctor(int); previous
            // moves from B to A, which equals chainDeclaring, so the call is retargeted to
            // B::.ctor(int).
            foreach (var ancestor in ancestors)
            {
                var candidate = graph.FindConstructor(previous, chainSignature);
                if (candidate is null || !pureTarget.TryGetValue(candidate, out var target) || target is null)
                {
                    pure = false;
                    break;
                }
                previous = target;
            }
            if (!pure || previous != chainDeclaring)
                continue;

            var retargetTo = graph.FindConstructor(baseType, chainSignature);
            if (retargetTo is null || !IsReachable(retargetTo, type))
                continue;

            // Only the operand changes; the argument loads stay valid because the new target has
            // the same parameter types.
            body.Instructions[index].Operand = Reference(constructor, graph.BaseReference(type), retargetTo);
            retargeted++;
        }

        CallsRetargeted = retargeted;
    }

    /// <summary>
    /// Returns the type a constructor forwards to, given exactly the ldarg.0, args-in-order, call
    /// .ctor, ret shape, where the callee's parameter types match by full name. Otherwise it
    /// returns null, including for a lone ret.
    /// </summary>
    private static TypeDefinition? PureChainTarget(MethodDefinition constructor, Graph graph)
    {
        if (constructor.CilMethodBody is not { } body || constructor.Signature is not { } signature)
            return null;
        var instructions = body.Instructions;

        int parameterCount = signature.ParameterTypes.Count;
        if (instructions.Count != parameterCount + 3 || instructions[^1].OpCode != CilOpCodes.Ret)
            return null;
        for (int i = 0; i <= parameterCount; i++)
            if (ArgumentIndex(instructions[i]) != i)
                return null;
        if (instructions[parameterCount + 1].OpCode != CilOpCodes.Call
            || instructions[parameterCount + 1].Operand is not IMethodDescriptor { Name.Value: ".ctor" } chain
            || !SameParameters(chain.Signature, signature))
            return null;

        return graph.Resolve(chain.DeclaringType!);
    }

    /// <summary>
    /// Finds the first call opcode whose target is named .ctor, or gives index -1 and null.
    /// </summary>
    private static (int Index, IMethodDescriptor? Call) FindChainCall(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (int i = 0; i < instructions.Count; i++)
            if (instructions[i].OpCode == CilOpCodes.Call && instructions[i].Operand is IMethodDescriptor { Name.Value: ".ctor" } call)
                return (i, call);
        return (-1, null);
    }

    // ldarg.0, followed by exactly one stack push per argument of the chain call.
    private static bool ReceiverIsThis(CilMethodBody body, int callIndex, int argumentCount)
    {
        // Example: call at index 5 with two arguments puts the receiver at 3; instruction 4 must
        // push one value and pop none, and instruction 3 must be ldarg.0.
        int receiverIndex = callIndex - argumentCount - 1;
        if (receiverIndex < 0)
            return false;
        for (int i = receiverIndex + 1; i < callIndex; i++)
            if (body.Instructions[i].GetStackPushCount() != 1 || body.Instructions[i].GetStackPopCount(body) != 0)
                return false;
        return body.Instructions[receiverIndex].OpCode == CilOpCodes.Ldarg_0;
    }

    private static CilMethodBody BuildChain(MethodDefinition constructor, ITypeDefOrRef? baseReference, MethodDefinition baseConstructor)
    {
        // MaxStack is set by hand to this ∑ of this plus the arguments instead of being computed
        // on build.
        var body = new CilMethodBody { ComputeMaxStackOnBuild = false };
        int parameterCount = constructor.Signature!.ParameterTypes.Count;
        body.Instructions.Add(CilOpCodes.Ldarg_0);
        for (int i = 0; i < parameterCount; i++)
            body.Instructions.Add(CilOpCodes.Ldarg, constructor.Parameters[i]);
        body.Instructions.Add(CilOpCodes.Call, Reference(constructor, baseReference, baseConstructor));
        body.Instructions.Add(CilOpCodes.Ret);
        body.MaxStack = parameterCount + 1;
        return body;
    }

    // A base given as a type specification (a generic instantiation) needs a member reference on that specification.
    private static IMethodDescriptor Reference(MethodDefinition constructor, ITypeDefOrRef? baseReference, MethodDefinition baseConstructor)
    {
        var module = constructor.DeclaringModule!;

        // A plain base uses the definition itself; a specification base gets a new reference
        // carrying the base constructor's signature. Either is imported into the deriving
        // constructor's module.
        IMethodDescriptor target = baseReference is TypeSpecification
            ? new MemberReference(baseReference, ".ctor", baseConstructor.Signature)
            : baseConstructor;

        return module.GetImporter().ImportMethod(target);
    }

    private static void RemoveFabricatedValueMarker(MethodDefinition constructor)
    {
        // Walks backwards so that removing an attribute does not shift the ones still to be
        // checked; matching is by type name only.
        for (int i = constructor.CustomAttributes.Count - 1; i >= 0; i--)
            if (constructor.CustomAttributes[i].Constructor?.DeclaringType?.Name == "FabricatedValueAttribute")
                constructor.CustomAttributes.RemoveAt(i);
    }

    private static bool IsReachable(MethodDefinition baseConstructor, TypeDefinition from)
    {
        // Public, protected and protected-internal constructors are callable from any derived
        // type. Internal and private-protected ones need the same module, and private ones are
        // never reachable.
        if (baseConstructor.IsPublic || baseConstructor.IsFamily || baseConstructor.IsFamilyOrAssembly)
            return true;
        return (baseConstructor.IsAssembly || baseConstructor.IsFamilyAndAssembly)
               && baseConstructor.DeclaringModule == from.DeclaringModule;
    }

    private static bool SameParameters(MethodSignature? left, MethodSignature? right)
    {
        // Compares parameter types by full name only; return types are not compared, and a null
        // signature or a count mismatch gives false.
        if (left is null || right is null || left.ParameterTypes.Count != right.ParameterTypes.Count)
            return false;
        for (int i = 0; i < left.ParameterTypes.Count; i++)
            if (left.ParameterTypes[i].FullName != right.ParameterTypes[i].FullName)
                return false;
        return true;
    }

    /// <summary>
    /// Gives -1 for anything that is not an argument load, and for ldarg forms whose operand is not
    /// a Parameter.
    /// </summary>
    private static int ArgumentIndex(CilInstruction instruction)
        => instruction.OpCode.Code switch
        {
            CilCode.Ldarg_0 => 0,
            CilCode.Ldarg_1 => 1,
            CilCode.Ldarg_2 => 2,
            CilCode.Ldarg_3 => 3,
            CilCode.Ldarg_S or CilCode.Ldarg => instruction.Operand is Parameter parameter ? parameter.MethodSignatureIndex : -1,
            _ => -1,
        };

    private static string BodyKey(CilMethodBody body, bool skipElidedObjectChain = false)
    {
        // Offsets are recalculated first so that label operands, which are written as offsets,
        // reflect the current layout.
        body.Instructions.CalculateOffsets();

        var builder = new StringBuilder();
        builder.Append(body.ExceptionHandlers.Count).Append('|');

        // With skipping enabled, a leading ldarg.0; call System.Object::.ctor is left out when the
        // body has more than two instructions, so bodies that differ only by that elided chain
        // give equal keys.
        int skip = skipElidedObjectChain && body.Instructions.Count > 2
                   && body.Instructions[0].OpCode == CilOpCodes.Ldarg_0
                   && body.Instructions[1].OpCode == CilOpCodes.Call
                   && body.Instructions[1].Operand is IMethodDescriptor { Name.Value: ".ctor", DeclaringType.FullName: ObjectTypeName }
            ? 2
            : 0;

        // Example: a body of just ret with no handlers gives "0|ret:;". Members are written by
        // full name, parameters as "a" plus their signature index and locals as "l" plus their
        // index.
        foreach (var instruction in body.Instructions.Skip(skip))
        {
            builder.Append(instruction.OpCode.Mnemonic).Append(':');
            builder.Append(instruction.Operand switch
            {
                null => "",
                ICilLabel label => label.Offset.ToString(),
                IFullNameProvider full => full.FullName,
                Parameter parameter => "a" + parameter.MethodSignatureIndex,
                CilLocalVariable local => "l" + local.Index,
                _ => instruction.Operand.ToString(),
            });
            builder.Append(';');
        }

        return builder.ToString();
    }

    private sealed class Graph
    {
        private readonly RuntimeContext? _runtimeContext;
        /// <summary>
        /// Failed resolutions are cached as null, so they are not retried.
        /// </summary>
        private readonly Dictionary<ITypeDefOrRef, TypeDefinition?> _resolved = new();
        private readonly Dictionary<TypeDefinition, List<MethodDefinition>> _constructors = [];

        public readonly List<MethodDefinition> Constructors = [];

        /// <summary>
        /// Constructors are listed in module, type and method order, and each pass visits them in
        /// that order.
        /// </summary>
        public Graph(IReadOnlyList<ModuleDefinition> modules, RuntimeContext? runtimeContext)
        {
            _runtimeContext = runtimeContext;
            foreach (var module in modules)
                foreach (var type in module.GetAllTypes())
                    foreach (var method in type.Methods)
                    {
                        if (method.IsStatic || method.Name != ".ctor" || method.Signature is null)
                            continue;
                        Constructors.Add(method);
                        if (!_constructors.TryGetValue(type, out var list))
                            _constructors[type] = list = [];
                        list.Add(method);
                    }
        }

        /// <summary>
        /// The unresolved base as declared, which can be a generic instance; Reference needs it in
        /// that form.
        /// </summary>
        public ITypeDefOrRef BaseReference(TypeDefinition type) => type.BaseType!;

        /// <summary>
        /// A type without a base gives a null BaseType, which Resolve maps to null.
        /// </summary>
        public TypeDefinition? DirectBase(TypeDefinition type) => Resolve(type.BaseType!);

        public TypeDefinition? Resolve(ITypeDescriptor type)
        {
            // A generic instantiation resolves through its generic type definition, and a
            // definition is returned as it is without going through the cache.
            var reference = type switch
            {
                TypeSpecification { Signature: GenericInstanceTypeSignature generic } => generic.GenericType,
                ITypeDefOrRef typeDefOrRef => typeDefOrRef,
                _ => null,
            };
            if (reference is TypeDefinition definition)
                return definition;
            if (reference is null)
                return null;
            if (_resolved.TryGetValue(reference, out var cached))
                return cached;
            return _resolved[reference] = reference.Resolve(_runtimeContext, out var resolved) == ResolutionStatus.Success
                ? resolved
                : null;
        }

        public int ConstructorCount(TypeDefinition type)
            => _constructors.TryGetValue(type, out var constructors) ? constructors.Count : 0;

        /// <summary>
        /// Returns the first zero-parameter constructor in declaration order.
        /// </summary>
        public MethodDefinition? FindParameterlessConstructor(TypeDefinition type)
        {
            if (!_constructors.TryGetValue(type, out var constructors))
                return null;
            foreach (var constructor in constructors)
                if (constructor.Signature!.ParameterTypes.Count == 0)
                    return constructor;
            return null;
        }

        /// <summary>
        /// Returns a match only when it is unique; two constructors whose parameter types have
        /// equal full names give null.
        /// </summary>
        public MethodDefinition? FindConstructor(TypeDefinition type, MethodSignature signature)
        {
            if (!_constructors.TryGetValue(type, out var constructors))
                return null;
            MethodDefinition? match = null;
            foreach (var constructor in constructors)
                if (SameParameters(constructor.Signature, signature))
                {
                    if (match is not null)
                        return null;
                    match = constructor;
                }
            return match;
        }
    }
}
