/*
 * Decides whether a CIL method body stays inside a closed, fully typed subset of IL. It returns
 * true with reason "closed-typed-lowering", or false with a short refusal code. Check builds one
 * Checker per body. Run first rejects unsupported body shapes, then replays reachable instructions
 * from a worklist through Step against a simulated stack of Kind-tagged values, merging entry
 * states where paths join. While walking, it records which locals, and which scalar leaves of
 * struct locals, each instruction reads or writes. After the walk Run requires every read local to
 * be written, scalar ldloc reads and (when certifying) struct leaf reads to be written on every
 * path reaching them, and every constructed local to be read.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using AssetRipper.CIL;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

internal static class ScheduledBitmapEmissionProof
{
    /// <summary>
    /// Throws with refusal "unresolved-native-call" only when extended regions were used and this
    /// is not a legacy retry; every other combination returns without effect.
    /// </summary>
    internal static void RequireLoweredNativeCall(bool usedExtendedRegions, bool legacyRetry)
    {
        if (usedExtendedRegions && !legacyRetry)
            throw new RefusedException("unresolved-native-call");
    }

    /// <summary>
    /// Runs a fresh Checker and copies its Reason, so a false result always carries the code of the
    /// refusing rule; with certifyAggregateHomes false no leaf facts are recorded or checked.
    /// </summary>
    internal static bool Check(CilMethodBody body, out string reason, bool certifyAggregateHomes = true)
    {
        reason = "unproved-lowering";
        try
        {
            var checker = new Checker(body, certifyAggregateHomes);
            var result = checker.Run();
            reason = checker.Reason;
            return result;
        }
        catch (Exception exception)
        {
            // Any exception becomes a refusal instead of propagating; for example the
            // InvalidOperationException that CheckDefinitions raises for an unresolved label gives
            // "metadata-InvalidOperationException".
            reason = "metadata-" + exception.GetType().Name;
            return false;
        }
    }

    internal sealed class RefusedException(string reason) : DecompilerException(reason)
    {
        internal string Refusal { get; } = reason;
    }

    /// <summary>
    /// Stack categories the checker tells apart: Boolean, char and integers up to 32 bits collapse
    /// into I4, both float sizes into Float; Null is what ldnull pushes, and UninitializedThis is a
    /// constructor's this before its constructor chain has run.
    /// </summary>
    private enum Kind
    {
        I4,
        I8,
        Native,
        Float,
        Reference,
        Value,
        Address,
        Null,
        UninitializedThis
    }

    /// <summary>
    /// One simulated stack slot. Local is the local an Address points into, or -1; Path is the
    /// field chain under that local, null meaning the whole local; FromConstruction marks a newobj
    /// result that must not be discarded.
    /// </summary>
    private readonly record struct Value(
        Kind Kind,
        TypeSignature? Type = null,
        bool IsThis = false,
        int Local = -1,
        bool FromConstruction = false,
        IReadOnlyList<FieldDefinition>? Path = null);

    /// <summary>
    /// Entry state of an instruction: the stack before it runs and whether this is initialized.
    /// </summary>
    private sealed record State(Value[] Stack, bool Initialized);

    /// <summary>
    /// Keeps the whole analysis in fields that Run never clears, which is why Check creates a fresh
    /// instance per call; Step and its helpers work on _stack, _initialized and
    /// _currentInstruction, reloaded before each instruction.
    /// </summary>
    private sealed class Checker
    {
        private readonly CilMethodBody _body;
        private readonly MethodDefinition _method;
        private readonly TypeDefinition? _owner;
        /// <summary>
        /// Position of each instruction, used for fall-through successors and to reject branch
        /// targets outside this body.
        /// </summary>
        private readonly Dictionary<CilInstruction, int> _indices;
        /// <summary>
        /// Shared by all locals, so leaf fact ids of different locals never collide.
        /// </summary>
        private int _nextAggregateFact;
        /// <summary>
        /// Set when a struct local's layout cannot be flattened; Run then refuses whenever
        /// aggregate homes are certified.
        /// </summary>
        private bool _invalidAggregateSchema;
        private readonly bool _certifyAggregateHomes;
        /// <summary>
        /// The first state reaching an instruction is stored as is; later arrivals are merged into
        /// it by Enqueue.
        /// </summary>
        private readonly Dictionary<CilInstruction, State> _states = new(ExceptionHandlerEmission.ByReference.Instance);
        private readonly Queue<CilInstruction> _pending = new();
        private readonly List<Value> _stack = [];
        /// <summary>
        /// These three sets are flow-insensitive: they only record that some reached instruction
        /// read, wrote or stored a construction into a local.
        /// </summary>
        private readonly HashSet<int> _localReads = [];
        private readonly HashSet<int> _localWrites = [];
        private readonly HashSet<int> _constructedLocals = [];
        /// <summary>
        /// Locals written, fully or partially, by each instruction; the generators for the
        /// path-sensitive check of the ldloc reads in _scalarReads.
        /// </summary>
        private readonly Dictionary<CilInstruction, HashSet<int>> _instructionWrites = new(ExceptionHandlerEmission.ByReference.Instance);
        private readonly Dictionary<CilInstruction, int> _scalarReads = new(ExceptionHandlerEmission.ByReference.Instance);
        /// <summary>
        /// Leaf facts written per instruction and, in _aggregateReads, leaf facts read per
        /// instruction; filled only when certifying.
        /// </summary>
        private readonly Dictionary<CilInstruction, HashSet<int>> _aggregateWrites = new(ExceptionHandlerEmission.ByReference.Instance);
        private readonly List<KeyValuePair<CilInstruction, int>> _aggregateReads = [];
        private readonly Dictionary<int, IReadOnlyList<AggregateLeaf>> _aggregateLeaves = [];
        private CilInstruction _currentInstruction = null!;
        private bool _initialized;
        internal string Reason = "unsupported";

        internal Checker(CilMethodBody body, bool certifyAggregateHomes)
        {
            _certifyAggregateHomes = certifyAggregateHomes;
            _body = body;
            _method = body.Owner;
            _owner = _method.DeclaringType;
            _indices = body.Instructions.Select((row, i) => (row, i)).ToDictionary(p => p.row, p => p.i, ExceptionHandlerEmission.ByReference.Instance);
        }

        /// <summary>
        /// Returns true only if every reachable instruction type-checks under the merged states and
        /// every definition check after the walk holds.
        /// </summary>
        internal bool Run()
        {
            // Refuses up front bodies with handlers, generic parameters on the method or its type,
            // a by-ref return, no instructions, or locals not zero-initialized; a body without
            // locals passes the last test whatever InitializeLocals says.
            if (_owner == null || _method.Signature == null || _body.Instructions.Count == 0 ||
                _body.ExceptionHandlers.Count != 0 || _method.GenericParameters.Count != 0 ||
                _owner.GenericParameters.Count != 0 || _method.Signature.ReturnType is ByReferenceTypeSignature ||
                (!_body.InitializeLocals && _body.LocalVariables.Count != 0))
                return Fail("open-body");

            // Starts with an empty stack; Initialized is false only where NeedsConstructorChain
            // holds, so such a constructor must call a constructor on this before returning.
            if (!Enqueue(_body.Instructions[0], new State([], !NeedsConstructorChain())))
                return false;

            // An instruction is stepped again whenever Enqueue widens its entry state; widening
            // only moves a slot from Null to Reference, clears IsThis or sets FromConstruction, so
            // the loop ends.
            while (_pending.Count != 0)
            {
                // The live stack and flag still hold what the previous instruction left, so they
                // are restored from this instruction's stored state first.
                var row = _pending.Dequeue();
                var state = _states[row];
                _stack.Clear();
                _stack.AddRange(state.Stack);
                _initialized = state.Initialized;
                _currentInstruction = row;
                if (!Step(row, out var terminal))
                    return false;

                // Conditional branches and switch enqueue their targets inside Step and still fall
                // through here; running off the end or a failed merge into the next instruction
                // refuses as "fallthrough".
                if (!terminal)
                {
                    var next = _indices[row] + 1;
                    if (next >= _body.Instructions.Count || !Enqueue(_body.Instructions[next], Snapshot()))
                        return Fail("fallthrough");
                }
            }

            // A local read somewhere but written by no reached instruction, such as one only
            // passed as a ref argument, fails here before the path checks.
            if (_localReads.Any(local => !_localWrites.Contains(local)))
                return Fail("unwritten-local");
            // Path-sensitive check of ldloc reads of scalar and reference locals; struct locals
            // are covered by the aggregate check.
            if (!CheckScalarDefinitions()) return false;
            if (_certifyAggregateHomes &&
                (_invalidAggregateSchema ||
                 !CheckDefinitions(_aggregateWrites, _aggregateReads, "incomplete-aggregate-home")))
                return Fail("incomplete-aggregate-home");
            // Every local that received a newobj result or had a struct constructor called on it
            // must also be read somewhere.
            if (_constructedLocals.Any(local => !_localReads.Contains(local)))
                return Fail("unread-construction");

            Reason = "closed-typed-lowering";
            return true;
        }

        /// <summary>
        /// complete is true for stloc, which replaces the whole local and so writes every leaf;
        /// partial writes pass false and the caller marks just the leaves under its path. Example:
        /// stfld through &amp;s.f counts s as written for the scalar check but only f's leaves for
        /// the aggregate check.
        /// </summary>
        private void WriteLocal(int local, bool complete = true)
        {
            if (complete)
                WriteAggregateHome(local, []);
            _localWrites.Add(local);
            if (!_instructionWrites.TryGetValue(_currentInstruction, out var locals))
                _instructionWrites.Add(_currentInstruction, locals = []);
            locals.Add(local);
        }

        private bool CheckScalarDefinitions() =>
            CheckDefinitions(_instructionWrites, _scalarReads, "unwritten-local-path");

        /// <summary>
        /// Forward must-be-defined analysis: the set before an instruction is the intersection over
        /// its reached predecessors, and the set leaving it adds that instruction's writes. A
        /// recorded read whose id is missing from the set before its instruction refuses.
        /// </summary>
        private bool CheckDefinitions(
            Dictionary<CilInstruction, HashSet<int>> writesByInstruction,
            IEnumerable<KeyValuePair<CilInstruction, int>> reads,
            string refusal)
        {
            var before = new Dictionary<CilInstruction, HashSet<int>>(ExceptionHandlerEmission.ByReference.Instance);
            var pending = new Queue<CilInstruction>();
            // The first arrival copies the set; later arrivals can only shrink it, and the target
            // is re-queued only when it shrank, so iteration ends.
            void Meet(CilInstruction target, HashSet<int> definitions)
            {
                if (!before.TryGetValue(target, out var known))
                {
                    before.Add(target, [..definitions]);
                    pending.Enqueue(target);
                    return;
                }
                var count = known.Count;
                known.IntersectWith(definitions);
                if (known.Count != count)
                    pending.Enqueue(target);
            }

            // A label that is not a resolved instruction throws, which Check reports as a metadata
            // refusal.
            CilInstruction Target(ICilLabel label) => label is CilInstructionLabel { Instruction: { } target }
                ? target
                : throw new InvalidOperationException("Unresolved certified branch.");

            Meet(_body.Instructions[0], []);
            while (pending.Count != 0)
            {
                var row = pending.Dequeue();
                // Copied so the stored entry set of this instruction is not changed by its own
                // writes.
                var out1 = new HashSet<int>(before[row]);
                if (writesByInstruction.TryGetValue(row, out var writes))
                    out1.UnionWith(writes);
                // switch is a conditional branch whose operand is a label list, so each case
                // target is met.
                switch (row.OpCode.FlowControl)
                {
                    case CilFlowControl.Branch or CilFlowControl.ConditionalBranch:
                        if (row.Operand is IEnumerable<ICilLabel> table)
                            foreach (var label in table) Meet(Target(label), out1);
                        else Meet(Target((ICilLabel)row.Operand!), out1);
                        break;
                }
                // Everything except unconditional branches, returns and throws also feeds the next
                // instruction, which covers the not-taken edge of conditional branches and switch.
                switch (row.OpCode.FlowControl)
                {
                    case CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw:
                        break;
                    default:
                    {
                        var next = _indices[row] + 1;
                        if (next < _body.Instructions.Count)
                            Meet(_body.Instructions[next], out1);
                        break;
                    }
                }
            }

            // Reads at instructions never reached are ignored. Example: stloc.0 on one arm of a
            // brtrue only gives {0} and {} at the join; the intersection is empty, so an ldloc.0
            // there refuses.
            return !reads.Any(read => before.TryGetValue(read.Key, out var set) && !set.Contains(read.Value)) ||
                Fail(refusal);
        }

        /// <summary>
        /// Static constructors, struct constructors and types without a base start initialized.
        /// </summary>
        private bool NeedsConstructorChain() =>
            _method.IsConstructor && !_method.IsStatic && !_owner!.IsValueType && _owner.BaseType != null;

        private bool Fail(string reason) { Reason = reason; return false; }

        /// <summary>
        /// Copies the stack so later pushes and pops do not alter a state already stored for a
        /// successor.
        /// </summary>
        private State Snapshot() => new(_stack.ToArray(), _initialized);

        /// <summary>
        /// Stores a first state for row, or merges into the stored one and re-queues row only when
        /// it widened.
        /// </summary>
        private bool Enqueue(CilInstruction row, State state)
        {
            if (!_indices.ContainsKey(row)) return Fail("branch-outside-body");
            if (!_states.TryGetValue(row, out var old))
            {
                _states.Add(row, state);
                _pending.Enqueue(row);
                return true;
            }

            // Different stack depths, or this initialized on one path only, are refused rather
            // than reconciled.
            if (old.Initialized != state.Initialized || old.Stack.Length != state.Stack.Length)
                return Fail("join-state");
            var joined = old.Stack.ToArray();
            var changed = false;
            for (var i = 0; i < joined.Length; i++)
            {
                // Merged addresses must point into the same local (both -1 counts) and, when
                // certifying, along the same path with null as empty; &s on one path and &s.f on
                // the other refuses.
                if (joined[i].Kind == Kind.Address && state.Stack[i].Kind == Kind.Address &&
                    (joined[i].Local != state.Stack[i].Local ||
                     (_certifyAggregateHomes && joined[i].Local >= 0 &&
                      (!WithinPath(joined[i].Path ?? [], state.Stack[i].Path) ||
                       !WithinPath(state.Stack[i].Path ?? [], joined[i].Path)))))
                    return Fail("local-address-join");
                // Sticky: once any incoming path carries a fresh construction in this slot, a
                // later pop still refuses.
                if (state.Stack[i].FromConstruction && !joined[i].FromConstruction)
                {
                    joined[i] = joined[i] with { FromConstruction = true };
                    changed = true;
                }
                // Only Null against a Reference, or two References of one type differing in
                // IsThis, merge; references of different types, or I4 against I8, refuse, as no
                // common base type is computed.
                if (!Same(joined[i], state.Stack[i]))
                {
                    if (joined[i].Kind == Kind.Null && state.Stack[i].Kind == Kind.Reference)
                    {
                        // Example: ldnull on one path and ldarg.0 on the other give a Reference of
                        // the owner type without IsThis, since the merged value need not be this.
                        joined[i] = state.Stack[i] with { IsThis = false };
                        changed = true;
                    }
                    else if (joined[i].Kind == Kind.Reference && state.Stack[i].Kind == Kind.Reference &&
                             SignatureComparer.Default.Equals(joined[i].Type, state.Stack[i].Type))
                    {
                        if (joined[i].IsThis)
                        {
                            joined[i] = joined[i] with { IsThis = false };
                            changed = true;
                        }
                    }
                    else if (state.Stack[i].Kind == Kind.Null && joined[i].Kind == Kind.Reference)
                    {
                        if (joined[i].IsThis)
                        {
                            joined[i] = joined[i] with { IsThis = false };
                            changed = true;
                        }
                    }
                    else return Fail("join-type");
                }
            }
            if (changed)
            {
                _states[row] = old with { Stack = joined };
                _pending.Enqueue(row);
            }
            return true;
        }

        /// <summary>
        /// An operand that is not a resolved instruction label returns false.
        /// </summary>
        private bool Branch(object? operand) => operand is CilInstructionLabel { Instruction: { } row } && Enqueue(row, Snapshot());

        private bool Pop(out Value value)
        {
            value = default;
            if (_stack.Count == 0) return Fail("stack-underflow");
            value = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            return true;
        }

        /// <summary>
        /// Refuses with "open-type" when TryValue cannot classify the type.
        /// </summary>
        private bool Push(TypeSignature? type)
        {
            if (!TryValue(type, out var value)) return Fail("open-type");
            _stack.Add(value);
            return true;
        }

        /// <summary>
        /// Consuming an address into a local counts as reading the local and the leaves under its
        /// path.
        /// </summary>
        private bool Take(TypeSignature type)
        {
            if (!Pop(out var value) || !Compatible(value, type)) return false;
            if (value.Local >= 0)
            {
                _localReads.Add(value.Local);
                ReadAggregateHome(value);
            }
            return true;
        }

        /// <summary>
        /// Accepts an exact match, null for any reference type, or an assignable reference; numeric
        /// kinds never widen and struct values must match their signature exactly.
        /// </summary>
        private bool Compatible(Value value, TypeSignature type)
        {
            if (!TryValue(type, out var expected)) return Fail("open-type");
            if (Same(value, expected) || value.Kind == Kind.Null && expected.Kind == Kind.Reference) return true;
            if (value.Kind == Kind.Reference && expected.Kind == Kind.Reference && value.Type != null && type != null &&
                value.Type.IsAssignableTo(type, _method.DeclaringModule?.RuntimeContext))
                return true;
            return Fail("stack-type");
        }

        /// <summary>
        /// Kind and IsThis must match; Type matters only for non-numeric, non-null kinds. Local,
        /// Path and FromConstruction are not compared.
        /// </summary>
        private static bool Same(Value a, Value b) => a.Kind == b.Kind && a.IsThis == b.IsThis &&
            (a.Kind is Kind.I4 or Kind.I8 or Kind.Native or Kind.Float or Kind.Null || SignatureComparer.Default.Equals(a.Type, b.Type));

        private TypeDefinition? Resolve(ITypeDefOrRef type) => type as TypeDefinition ??
            (type.Resolve(_method.DeclaringModule?.RuntimeContext, out var resolved) == ResolutionStatus.Success ? resolved : null);

        /// <summary>
        /// Prefers the corlib factory so a reference to a core type gets its corlib signature and
        /// ElementType; a null descriptor throws, reported by Check as a metadata refusal.
        /// </summary>
        private TypeSignature Signature(ITypeDescriptor? type) => type == null
            ? throw new InvalidOperationException("Missing signature owner.")
            : (type is ITypeDefOrRef row ? _method.DeclaringModule!.CorLibTypeFactory.FromType(row) : null) ??
              type.ToTypeSignature(_method.DeclaringModule?.RuntimeContext);

        /// <summary>
        /// Open means a generic parameter, one nested in a generic instance, by-ref or array
        /// element, or a generic type definition named without arguments.
        /// </summary>
        private bool Open(TypeSignature type) => type is GenericParameterSignature ||
            (type is GenericInstanceTypeSignature generic && generic.TypeArguments.Any(Open)) ||
            (type is ByReferenceTypeSignature reference && Open(reference.BaseType)) ||
            (type is SzArrayTypeSignature array && Open(array.BaseType)) ||
            (type is TypeDefOrRefSignature { Type: var descriptor } && Resolve(descriptor)?.GenericParameters.Count > 0);

        /// <summary>
        /// Returns false for types not modelled: null, open generics, pointers, function pointers
        /// and void.
        /// </summary>
        private bool TryValue(TypeSignature? type, out Value value)
        {
            value = default;
            if (type == null || type is GenericParameterSignature || Open(type)) return false;
            if (type is ByReferenceTypeSignature reference)
            {
                // Local stays -1, so by-ref parameters and results are tied to no local.
                value = new(Kind.Address, reference.BaseType);
                return true;
            }
            if (type is PointerTypeSignature or FunctionPointerTypeSignature) return false;
            // An enum is classified by its underlying type, so an int-backed enum lands in I4.
            if (type is TypeDefOrRefSignature definition)
            {
                var row = Resolve(definition.Type);
                if (row != null && row.IsEnum)
                    type = row.DeclaringModule?.CorLibTypeFactory.FromType(row.GetEnumUnderlyingType()!);
            }

            if (type == null) return false;
            // Example: System.Byte gives I4, System.UInt64 I8, System.IntPtr Native, a struct
            // Value, a string or array Reference.
            var kind = type.ElementType switch
            {
                ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or
                ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 => Kind.I4,
                ElementType.I8 or ElementType.U8 => Kind.I8,
                ElementType.I or ElementType.U => Kind.Native,
                ElementType.R4 or ElementType.R8 => Kind.Float,
                ElementType.Void => (Kind?)null,
                _ => type.IsValueType ? Kind.Value : Kind.Reference
            };
            if (kind is null) return false;
            value = new(kind.Value, type);
            return true;
        }

        private static bool Numeric(Value value) => value.Kind is Kind.I4 or Kind.I8 or Kind.Native or Kind.Float;
        private static bool Integer(Value value) => value.Kind is Kind.I4 or Kind.I8 or Kind.Native;

        /// <summary>
        /// Every nesting level must be public, be a top-level non-public type in the same assembly,
        /// or have a declaring type that encloses the method's own type.
        /// </summary>
        private bool TypeAccessible(TypeDefinition? type)
        {
            if (type == null) return false;
            for (var current = type; current != null; current = current.DeclaringType)
            {
                var visibility = current.Attributes & TypeAttributes.VisibilityMask;
                if (visibility is not (TypeAttributes.Public or TypeAttributes.NestedPublic))
                {
                    if (visibility != TypeAttributes.NotPublic || !SameAssembly(current))
                    {
                        var outer = current.DeclaringType;
                        if (outer == null || !Within(_owner!, outer)) return false;
                    }
                }
            }
            return true;
        }

        private bool SameAssembly(TypeDefinition type) => type.DeclaringModule?.Assembly != null &&
            type.DeclaringModule.Assembly == _owner!.DeclaringModule?.Assembly;

        private static bool Within(TypeDefinition type, TypeDefinition scope)
        {
            for (var current = type; current != null; current = current.DeclaringType)
                if (current == scope) return true;
            return false;
        }

        /// <summary>
        /// The declaring type must be visible, then the member's access value decides: 6, or a
        /// member of a type enclosing the method's type, passes; 3 needs the same assembly, 4
        /// family, 5 either, 2 both; every other value refuses.
        /// </summary>
        private bool Access(TypeDefinition owner, int visibility, Value? receiver)
        {
            if (!TypeAccessible(owner)) return false;
            if (visibility is 6 || Within(_owner!, owner)) return true;
            var samePackage = SameAssembly(owner);
            // Family holds when the method's type derives from the member's type and there is no
            // receiver, the receiver is the uninitialized this, or its type is assignable to the
            // method's type.
            var family = Signature(_owner!).IsAssignableTo(Signature(owner), _method.DeclaringModule?.RuntimeContext) &&
                (receiver is not { Kind: not Kind.UninitializedThis } ||
                 receiver.Value.Type?.IsAssignableTo(Signature(_owner!), _method.DeclaringModule?.RuntimeContext) == true);
            return visibility switch
            {
                3 => samePackage,
                4 => family,
                5 => family || samePackage,
                2 => family && samePackage,
                _ => false
            };
        }

        /// <summary>
        /// For stores the value is popped before the receiver because it sits on top.
        /// </summary>
        private bool Field(CilInstruction row)
        {
            if (row.Operand is not IFieldDescriptor { Signature: { } signature } field ||
                field.Resolve(_method.DeclaringModule?.RuntimeContext, out var definition) != ResolutionStatus.Success ||
                definition is not { DeclaringType: { } })
                return Fail("field-resolution");
            // Substitutes the type arguments of the field reference's declaring type, so fields of
            // closed generic instances get concrete types.
            var type = signature.FieldType.InstantiateGenericTypes(GenericContext.FromField(field));
            var store = row.OpCode.Code is CilCode.Stfld or CilCode.Stsfld;
            var stat = row.OpCode.Code is CilCode.Ldsfld or CilCode.Ldsflda or CilCode.Stsfld;
            if (definition.IsStatic != stat || (store && !Take(type))) return Fail("field-store-type");
            Value? receiver = null;
            if (!stat)
            {
                if (!Pop(out var value)) return false;
                receiver = value;
                // Before the chain runs, this may only store into fields of the method's own type.
                if (value.Kind == Kind.UninitializedThis && (!store || definition.DeclaringType != _owner)) return Fail("uninitialized-field-owner");
                // Only ldfld may read a struct value straight off the stack; other struct field
                // accesses need an address of exactly that struct.
                if (value.Kind != Kind.UninitializedThis && !Receiver(value, Signature(field.DeclaringType), !store && row.OpCode.Code == CilCode.Ldfld)) return false;
            }
            if (!Access(definition.DeclaringType!, (int)definition.Attributes & 7, receiver)) return Fail("field-access");
            // Init-only fields can be stored or addressed only in a constructor of their type with
            // matching staticness, and instance ones only through this.
            if (definition.IsInitOnly && (store || row.OpCode.Code is CilCode.Ldflda or CilCode.Ldsflda) &&
                (!_method.IsConstructor || definition.DeclaringType != _owner || _method.IsStatic != stat || (!stat && receiver is not { IsThis: true })))
                return Fail("readonly-field");
            if (store)
            {
                // A store through an address into a local is partial: only the leaves under the
                // extended path count as written.
                if (receiver is { Local: >= 0 } pointer)
                {
                    WriteLocal(pointer.Local, false);
                    WriteAggregateHome(pointer.Local, AppendField(pointer.Path, definition));
                }
                return true;
            }
            // Keeping the local and extended path lets later stores through this address mark the
            // right leaves.
            if (row.OpCode.Code is CilCode.Ldflda or CilCode.Ldsflda)
            {
                _stack.Add(new Value(Kind.Address, type, Local: receiver?.Local ?? -1,
                    Path: _certifyAggregateHomes && receiver is { Local: >= 0 } source
                        ? AppendField(source.Path, definition)
                        : null));
                return true;
            }
            if (receiver is { Local: >= 0 } write)
            {
                _localReads.Add(write.Local);
                ReadAggregateHome(write.Local, AppendField(write.Path, definition));
            }
            return Push(type);
        }

        /// <summary>
        /// A struct owner needs an address of exactly that struct, or the value itself when
        /// allowValue is set.
        /// </summary>
        private bool Receiver(Value value, TypeSignature? owner, bool allowValue = false)
        {
            if (owner == null) return Fail("receiver-type");
            return owner.IsValueType
                ? (value.Kind is Kind.Address || (allowValue && value.Kind == Kind.Value)) &&
                  SignatureComparer.Default.Equals(value.Type, owner) || Fail("value-receiver")
                : Compatible(value, owner);
        }

        /// <summary>
        /// Returns true once any base is System.Delegate or System.MulticastDelegate; an
        /// unresolvable base ends the walk with false.
        /// </summary>
        private bool IsDelegate(TypeDefinition type)
        {
            for (var current = type; current?.BaseType != null; current = Resolve(current.BaseType))
            {
                var name = current.BaseType.FullName;
                if (name is "System.Delegate" or "System.MulticastDelegate") return true;
            }
            return false;
        }

        /// <summary>
        /// Arguments are checked from last to first because the last one is on top, then the
        /// receiver; the return or constructed type is pushed.
        /// </summary>
        private bool Call(CilInstruction row)
        {
            if (row.Operand is not IMethodDescriptor { Signature: { } signature } method || method is MethodSpecification ||
                signature.GenericParameterCount != 0 || signature.IncludeSentinel ||
                method.Resolve(_method.DeclaringModule?.RuntimeContext, out var definition) != ResolutionStatus.Success ||
                definition?.DeclaringType is not { } owner)
                return Fail("call-resolution");
            var context = GenericContext.FromMethod(method);
            // Only plain HasThis or Default conventions pass, and constructors must return void.
            if (signature.Attributes != (signature.HasThis ? CallingConventionAttributes.HasThis : CallingConventionAttributes.Default) ||
                (definition.IsConstructor && signature.ReturnType.ElementType != ElementType.Void))
                return Fail("calling-convention");
            var construction = row.OpCode.Code == CilCode.Newobj;
            // Abstract targets need callvirt; callvirt on struct methods or constructors, and
            // newobj of delegates, refuse.
            if (definition.IsAbstract && row.OpCode.Code != CilCode.Callvirt ||
                (owner.IsValueType && row.OpCode.Code == CilCode.Callvirt) ||
                (definition.IsConstructor && row.OpCode.Code == CilCode.Callvirt) ||
                (construction && IsDelegate(owner)))
                return Fail("call-kind");
            if (construction && (!definition.IsConstructor || definition.IsStatic || owner.IsAbstract)) return Fail("construction");
            for (var i = signature.ParameterTypes.Count - 1; i >= 0; i--)
            {
                if (!Pop(out var value) || !Compatible(value, signature.ParameterTypes[i].InstantiateGenericTypes(context)))
                    return Fail("call-argument");
                // Out parameters write the local, other by-ref parameters read it; sequence is i +
                // 1 because sequence 0 is the return value.
                if (value.Local >= 0 && signature.ParameterTypes[i] is ByReferenceTypeSignature)
                {
                    if (definition.ParameterDefinitions.Any(p => p.Sequence == i + 1 && p.IsOut))
                        WriteAddress(value);
                    else
                    {
                        _localReads.Add(value.Local);
                        ReadAggregateHome(value);
                    }
                }
            }
            Value? receiver = null;
            if (!construction && signature.HasThis)
            {
                if (!Pop(out var value)) return false;
                receiver = value;
                // A struct constructor called on a local's address writes the leaves under that
                // address and marks the local constructed.
                if (definition.IsConstructor && owner.IsValueType && value.Local >= 0)
                {
                    WriteAddress(value);
                    _constructedLocals.Add(value.Local);
                }
                else if (value.Local >= 0)
                {
                    _localReads.Add(value.Local);
                    ReadAggregateHome(value);
                }
                // Only a call to a constructor of the own or direct base type completes the chain,
                // for the rest of this path.
                if (value.Kind == Kind.UninitializedThis)
                {
                    if (!definition.IsConstructor || row.OpCode.Code != CilCode.Call ||
                        (owner != _owner && !SignatureComparer.Default.Equals(_owner!.BaseType, method.DeclaringType)))
                        return Fail("constructor-chain");
                    _initialized = true;
                }
                else if ((definition.IsConstructor && !owner.IsValueType) ||
                         !Receiver(value, Signature(method.DeclaringType)))
                    return Fail("call-receiver");
            }
            // Also refuses a static target with an instance signature, or the reverse.
            if (definition.IsStatic == signature.HasThis || !Access(owner, (int)definition.Attributes & 7, receiver))
                return Fail("method-access");
            // Flagged so the new object must be stored, passed or returned rather than popped.
            if (construction)
            {
                if (!Push(Signature(method.DeclaringType))) return false;
                _stack[^1] = _stack[^1] with { FromConstruction = true };
                return true;
            }
            return signature.ReturnType.ElementType == ElementType.Void || Push(signature.ReturnType.InstantiateGenericTypes(context));
        }

        /// <summary>
        /// terminal is set for ret, throw and br, so Run adds no fall-through edge.
        /// </summary>
        private bool Step(CilInstruction row, out bool terminal)
        {
            terminal = false;
            if (row.IsLdloc())
            {
                var local = row.GetLocalVariable(_body.LocalVariables);
                _localReads.Add(local.Index);
                if (!TryValue(local.VariableType, out var value)) return Fail("open-type");
                // Scalars go to the path check; a struct local reads all its leaves; a by-ref
                // local feeds neither.
                if (value.Kind is not (Kind.Value or Kind.Address))
                    _scalarReads[row] = local.Index;
                if (value.Kind == Kind.Value)
                    ReadAggregateHome(local.Index, []);
                _stack.Add(value);
                return true;
            }
            if (row.IsStloc())
            {
                var local = row.GetLocalVariable(_body.LocalVariables);
                WriteLocal(local.Index);
                // Inspected before Take pops the value.
                if (_stack.Count != 0 && _stack[^1].FromConstruction)
                    _constructedLocals.Add(local.Index);
                return Take(local.VariableType);
            }
            // Before the chain runs, ldarg.0 yields UninitializedThis; afterwards this has its
            // declared type with IsThis set.
            if (row.IsLdarg())
            {
                var parameter = row.GetParameter(_method.Parameters);
                if (parameter == _method.Parameters.ThisParameter && !_initialized)
                {
                    _stack.Add(new Value(Kind.UninitializedThis, Signature(_owner), true));
                    return true;
                }
                if (parameter == _method.Parameters.ThisParameter)
                {
                    if (!TryValue(parameter.ParameterType, out var value)) return false;
                    _stack.Add(value with { IsThis = true });
                    return true;
                }
                return Push(parameter.ParameterType);
            }
            if (row.IsLdcI4()) { _stack.Add(new Value(Kind.I4)); return true; }
            switch (row.OpCode.Code)
            {
                case CilCode.Nop: return true;
                case CilCode.Ldc_I8: _stack.Add(new Value(Kind.I8)); return true;
                case CilCode.Ldc_R4 or CilCode.Ldc_R8: _stack.Add(new Value(Kind.Float)); return true;
                case CilCode.Ldnull: _stack.Add(new Value(Kind.Null)); return true;
                case CilCode.Ldstr: return Push(_method.DeclaringModule!.CorLibTypeFactory.String);
                // A null path means operations through this address cover the whole local.
                case CilCode.Ldloca or CilCode.Ldloca_S:
                {
                    var local = row.GetLocalVariable(_body.LocalVariables);
                    _stack.Add(new Value(Kind.Address, local.VariableType, Local: local.Index));
                    return true;
                }
                // Argument addresses are tied to no local; the address of this is refused.
                case CilCode.Ldarga or CilCode.Ldarga_S:
                {
                    var parameter = row.GetParameter(_method.Parameters);
                    if (parameter == _method.Parameters.ThisParameter) return Fail("this-address");
                    _stack.Add(new Value(Kind.Address, parameter.ParameterType));
                    return true;
                }
                case CilCode.Starg or CilCode.Starg_S:
                    return Take(row.GetParameter(_method.Parameters).ParameterType);
                // The copy keeps every flag, so popping a duplicated newobj result still refuses.
                case CilCode.Dup:
                    if (_stack.Count == 0) return Fail("dup-underflow");
                    _stack.Add(_stack[^1]);
                    return true;
                case CilCode.Pop: return Pop(out var popped) && (!popped.FromConstruction || Fail("discarded-construction"));
                case CilCode.Ldfld or CilCode.Ldflda or CilCode.Ldsfld or CilCode.Ldsflda or CilCode.Stfld or CilCode.Stsfld:
                    return Field(row);
                case CilCode.Call or CilCode.Callvirt or CilCode.Newobj:
                    return Call(row);
                // ret needs the chain completed, a fitting value for non-void methods, and no
                // other slots left.
                case CilCode.Ret:
                    terminal = true;
                    if (!_initialized || _method.Signature!.ReturnType.ElementType != ElementType.Void && !Take(_method.Signature.ReturnType))
                        return Fail("return-type-or-chain");
                    return _stack.Count == 0 || Fail("return-stack");
                case CilCode.Throw:
                    terminal = true;
                    return Pop(out var exception) && exception.Kind is Kind.Reference or Kind.Null && _stack.Count == 0 ||
                        Fail("throw-stack");
                case CilCode.Br or CilCode.Br_S:
                    terminal = true; return Branch(row.Operand);
                // Floats, struct values and addresses are refused as conditions.
                case CilCode.Brfalse or CilCode.Brfalse_S or CilCode.Brtrue or CilCode.Brtrue_S:
                    return Pop(out var condition) && condition.Kind is Kind.I4 or Kind.I8 or Kind.Native or Kind.Reference or Kind.Null && Branch(row.Operand) ||
                        Fail("branch-condition");
                // All stops at the first target that fails to enqueue.
                case CilCode.Switch:
                {
                    if (!Pop(out var selector) || selector.Kind != Kind.I4 ||
                        row.Operand is not IEnumerable<ICilLabel> table)
                        return Fail("switch-selector");
                    return table.All(Branch);
                }
                // ceq and cgt.un also accept two references or nulls; the result is I4.
                case CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un:
                    if (!Compare(row.OpCode.Code is CilCode.Ceq or CilCode.Cgt_Un)) return false;
                    _stack.Add(new Value(Kind.I4));
                    return true;
                case CilCode.Beq or CilCode.Beq_S or CilCode.Bne_Un or CilCode.Bne_Un_S:
                    return Compare(true) && Branch(row.Operand);
                case CilCode.Blt or CilCode.Blt_S or CilCode.Blt_Un or CilCode.Blt_Un_S or CilCode.Bgt or CilCode.Bgt_S or CilCode.Bgt_Un or CilCode.Bgt_Un_S or
                     CilCode.Ble or CilCode.Ble_S or CilCode.Ble_Un or CilCode.Ble_Un_S or CilCode.Bge or CilCode.Bge_S or CilCode.Bge_Un or CilCode.Bge_Un_S:
                    return Compare(false) && Branch(row.Operand);
                // I4 with Native is refused; overflow-checked forms need integers; the left slot
                // is pushed back.
                case CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Rem or
                     CilCode.Add_Ovf or CilCode.Add_Ovf_Un or CilCode.Mul_Ovf or CilCode.Mul_Ovf_Un or
                     CilCode.Sub_Ovf or CilCode.Sub_Ovf_Un:
                {
                    if (!Pop(out var right) || !Pop(out var left) || !Numeric(left) || left.Kind != right.Kind)
                        return Fail("arithmetic-type");
                    if (row.OpCode.Code is not (CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Rem) && !Integer(left))
                        return Fail("integer-arithmetic");
                    _stack.Add(left);
                    return true;
                }
                case CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Rem_Un or CilCode.Div_Un:
                {
                    if (!Pop(out var right) || !Pop(out var left) || !Integer(left) || left.Kind != right.Kind)
                        return Fail("integer-type");
                    _stack.Add(left);
                    return true;
                }
                // The result keeps the shifted value's kind whatever the shift amount's kind.
                case CilCode.Shl or CilCode.Shr or CilCode.Shr_Un:
                {
                    if (!Pop(out var right) || !Pop(out var value) || !Integer(value) || right.Kind is not (Kind.I4 or Kind.Native))
                        return Fail("shift-type");
                    _stack.Add(value);
                    return true;
                }
                case CilCode.Not or CilCode.Neg:
                {
                    if (!Pop(out var value) || !(row.OpCode.Code == CilCode.Not ? Integer(value) : Numeric(value))) return Fail("unary-type");
                    _stack.Add(value);
                    return true;
                }
                // Casts to value types are refused.
                case CilCode.Isinst or CilCode.Castclass:
                {
                    if (!Pop(out var value) || value.Kind is not (Kind.Reference or Kind.Null) ||
                        row.Operand is not ITypeDefOrRef { } type || Signature(type).IsValueType)
                        return Fail("cast-type");
                    return Push(Signature(type));
                }
                // Leaves System.Object, not the boxed type.
                case CilCode.Box:
                    if (row.Operand is not ITypeDefOrRef { } boxed || !Signature(boxed).IsValueType || !Take(Signature(boxed)))
                        return Fail("box-type");
                    return Push(_method.DeclaringModule!.CorLibTypeFactory.Object);
                case CilCode.Unbox_Any:
                {
                    if (!Pop(out var value) || value.Kind is not (Kind.Reference or Kind.Null) ||
                        row.Operand is not ITypeDefOrRef { } unboxable)
                        return Fail("unbox-type");
                    return Push(Signature(unboxable));
                }
                // Each address must point at exactly the operand type; cpobj reads the source,
                // popped first, then writes the destination.
                case CilCode.Initobj:
                    return row.Operand is ITypeDefOrRef { } initialized && Address(Signature(initialized), true);
                case CilCode.Ldobj:
                    return row.Operand is ITypeDefOrRef { } loaded && Address(Signature(loaded)) && Push(Signature(loaded));
                case CilCode.Stobj:
                    return row.Operand is ITypeDefOrRef { } stored && Take(Signature(stored)) && Address(Signature(stored), true);
                case CilCode.Cpobj:
                    return row.Operand is ITypeDefOrRef { } copied && Address(Signature(copied)) && Address(Signature(copied), true);
                case CilCode.Newarr:
                {
                    return Pop(out var length) && length.Kind is Kind.I4 or Kind.Native && row.Operand is ITypeDefOrRef { } element &&
                        Push(new SzArrayTypeSignature(Signature(element)));
                }
                case CilCode.Ldlen:
                    if (!Array(out _)) return false;
                    _stack.Add(new Value(Kind.Native));
                    return true;
                // The index is popped before the array because it lies above it; the address is
                // tied to no local.
                case CilCode.Ldelema:
                {
                    if (!Index() || !Array(out var element) || row.Operand is not ITypeDefOrRef { } expected ||
                        !SignatureComparer.Default.Equals(element, Signature(expected)))
                        return Fail("array-address-type");
                    _stack.Add(new Value(Kind.Address, element));
                    return true;
                }
                default:
                    if (row.OpCode.Mnemonic.StartsWith("conv.", StringComparison.Ordinal))
                    {
                        if (!Pop(out var value) || !Numeric(value)) return Fail("conversion-input");
                        if (row.OpCode.Mnemonic == "conv.r.un" && !Integer(value)) return Fail("unsigned-conversion-input");
                        // conv.ovf.u2.un gives u2 and I4; conv.r.un gives r and Float.
                        var suffix = row.OpCode.Mnemonic.Split('.');
                        var target = suffix[^1] == "un" ? suffix[^2] : suffix[^1];
                        var kind = target switch
                        {
                            "i1" or "u1" or "i2" or "u2" or "i4" or "u4" => Kind.I4,
                            "i8" or "u8" => Kind.I8,
                            "i" or "u" => Kind.Native,
                            "r4" or "r8" or "r" => Kind.Float,
                            _ => (Kind?)null
                        };
                        if (kind is null) return Fail("conversion-target");
                        _stack.Add(new Value(kind.Value));
                        return true;
                    }
                    // Stores pop the value first, then index and array; a suffixed form such as
                    // ldelem.i4 is checked by StorageOpcode.
                    if (row.OpCode.Mnemonic.StartsWith("ldelem", StringComparison.Ordinal) || row.OpCode.Mnemonic.StartsWith("stelem", StringComparison.Ordinal))
                    {
                        var store = row.OpCode.Mnemonic.StartsWith("stelem", StringComparison.Ordinal);
                        Value value = default;
                        if (store && !Pop(out value) || !Index() || !Array(out var element))
                            return false;
                        if (row.Operand is ITypeDefOrRef explicitType)
                        {
                            if (!SignatureComparer.Default.Equals(element, Signature(explicitType))) return Fail("array-element-type");
                        }
                        else if (!StorageOpcode(row.OpCode.Mnemonic[(row.OpCode.Mnemonic.IndexOf('.') + 1)..], element))
                            return Fail("array-storage-type");
                        return store ? Compatible(value, element) : Push(element);
                    }
                    // Example: stind.i4 through &int passes; through a local's address a store is
                    // a partial write of the leaves under its path.
                    if (row.OpCode.Mnemonic.StartsWith("ldind.", StringComparison.Ordinal) || row.OpCode.Mnemonic.StartsWith("stind.", StringComparison.Ordinal))
                    {
                        var store = row.OpCode.Mnemonic.StartsWith("stind", StringComparison.Ordinal);
                        Value value = default;
                        if (store && !Pop(out value) || !Pop(out var pointer) || pointer.Kind != Kind.Address ||
                            pointer.Type == null || !StorageOpcode(row.OpCode.Mnemonic[(row.OpCode.Mnemonic.IndexOf('.') + 1)..], pointer.Type))
                            return Fail("indirect-storage-type");
                        if (pointer.Local >= 0)
                        {
                            if (store) WriteAddress(pointer); else { _localReads.Add(pointer.Local); ReadAggregateHome(pointer); }
                        }
                        return store ? Compatible(value, pointer.Type) : Push(pointer.Type);
                    }
                    // Every other opcode refuses, naming its mnemonic.
                    return Fail("unsupported-" + row.OpCode.Mnemonic);
            }
        }

        /// <summary>
        /// Builds a new list, leaving the shared prefix untouched.
        /// </summary>
        private static IReadOnlyList<FieldDefinition> AppendField(
            IReadOnlyList<FieldDefinition>? prefix,
            FieldDefinition field) =>
            [.. prefix ?? [], field];

        /// <summary>
        /// Example: leaf [a, b] matches prefixes null, [], [a] and [a, b], not [b] or [a, c];
        /// fields compare by reference.
        /// </summary>
        private static bool WithinPath(IReadOnlyList<FieldDefinition> leaf, IReadOnlyList<FieldDefinition>? prefix) =>
            prefix == null || prefix.Count <= leaf.Count &&
            prefix.Select((field, i) => ReferenceEquals(field, leaf[i])).All(equal => equal);

        /// <summary>
        /// Only struct locals get leaves; scalars are left to the scalar check. Example: struct S {
        /// int x; T t } with T { long y; object z } gives [x], [t, y], [t, z].
        /// </summary>
        private IReadOnlyList<AggregateLeaf> Leaves(int local)
        {
            if (_aggregateLeaves.TryGetValue(local, out var known)) return known;
            var leaves = new List<AggregateLeaf>();
            var active = new HashSet<TypeDefinition>();
            bool Walk(TypeSignature type, IReadOnlyList<FieldDefinition> path)
            {
                if (!TryValue(type, out var value)) return false;
                if (value.Kind is not Kind.Value)
                {
                    leaves.Add(new(_nextAggregateFact++, path));
                    return true;
                }
                // A struct reached again inside itself fails the walk; the same struct in two
                // sibling fields is fine because it is removed afterwards.
                if (type.ToTypeDefOrRef() is not { } reference ||
                    Resolve(reference) is not { } definition || !active.Add(definition)) return false;
                foreach (var field in definition.Fields.Where(field => !field.IsStatic))
                {
                    if (field.Signature == null) return false;
                    var member = new MemberReference(reference, field.Name, field.Signature);
                    var fieldType = field.Signature.FieldType.InstantiateGenericTypes(GenericContext.FromField(member));
                    if (!Walk(fieldType, AppendField(path, field)))
                        return false;
                }
                active.Remove(definition);
                return true;
            }
            // A failed layout is still cached with the leaves collected so far, so the local is
            // not walked again.
            if (!TryValue(_body.LocalVariables[local].VariableType, out var localValue)) _invalidAggregateSchema = true;
            else if (localValue.Kind is Kind.Value && !Walk(_body.LocalVariables[local].VariableType, []))
                _invalidAggregateSchema = true;
            _aggregateLeaves.Add(local, leaves);
            return leaves;
        }

        /// <summary>
        /// An empty or null path marks every leaf.
        /// </summary>
        private void WriteAggregateHome(int local, IReadOnlyList<FieldDefinition> path)
        {
            if (!_certifyAggregateHomes)
                return;
            if (!_aggregateWrites.TryGetValue(_currentInstruction, out var facts))
                _aggregateWrites.Add(_currentInstruction, facts = []);
            foreach (var leaf in Leaves(local).Where(leaf => WithinPath(leaf.Path, path)))
                facts.Add(leaf.Fact);
        }

        private void ReadAggregateHome(int local, IReadOnlyList<FieldDefinition> path)
        {
            if (!_certifyAggregateHomes)
                return;
            foreach (var leaf in Leaves(local).Where(leaf => WithinPath(leaf.Path, path)))
                _aggregateReads.Add(new(_currentInstruction, leaf.Fact));
        }

        private void ReadAggregateHome(Value pointer)
        {
            if (pointer.Local >= 0) ReadAggregateHome(pointer.Local, pointer.Path ?? []);
        }

        private void WriteAddress(Value pointer) { WriteLocal(pointer.Local, false); WriteAggregateHome(pointer.Local, pointer.Path ?? []); }

        /// <summary>
        /// Pops an address of exactly type and records a write or read of the local behind it.
        /// </summary>
        private bool Address(TypeSignature type, bool write = false)
        {
            if (!Pop(out var value) || value.Kind != Kind.Address || !SignatureComparer.Default.Equals(value.Type, type)) return Fail("address-type");
            if (value.Local >= 0) { if (write) WriteAddress(value); else { _localReads.Add(value.Local); ReadAggregateHome(value); } }
            return true;
        }

        private bool Compare(bool references)
        {
            if (!Pop(out var right) || !Pop(out var left)) return false;
            if (Numeric(left) && left.Kind == right.Kind) return true;
            return references && left.Kind is Kind.Reference or Kind.Null && right.Kind is Kind.Reference or Kind.Null || Fail("comparison-type");
        }

        private bool Index() => Pop(out var index) && index.Kind is Kind.I4 or Kind.Native || Fail("array-index");

        /// <summary>
        /// Null and multi-dimensional arrays are refused.
        /// </summary>
        private bool Array(out TypeSignature element)
        {
            element = null!;
            if (!Pop(out var value) || value.Kind != Kind.Reference || value.Type is not SzArrayTypeSignature array) return Fail("array-type");
            element = array.BaseType;
            return true;
        }

        /// <summary>
        /// i1 and u1 also accept Boolean, i2 and u2 Char, i8 U8; ref accepts non-struct types
        /// except generic parameters; unknown suffixes refuse.
        /// </summary>
        private bool StorageOpcode(string suffix, TypeSignature type)
        {
            if (type is TypeDefOrRefSignature { Type: var descriptor } && Resolve(descriptor) is { IsEnum: true } enumType)
                type = enumType.DeclaringModule!.CorLibTypeFactory.FromType(enumType.GetEnumUnderlyingType()!)!;
            return suffix switch
            {
                "i1" or "u1" => type.ElementType is ElementType.I1 or ElementType.U1 or ElementType.Boolean,
                "i2" or "u2" => type.ElementType is ElementType.I2 or ElementType.U2 or ElementType.Char,
                "i4" or "u4" => type.ElementType is ElementType.I4 or ElementType.U4,
                "i8" => type.ElementType is ElementType.I8 or ElementType.U8,
                "i" => type.ElementType is ElementType.I or ElementType.U,
                "r4" => type.ElementType is ElementType.R4,
                "r8" => type.ElementType is ElementType.R8,
                "ref" => !type.IsValueType && type is not GenericParameterSignature,
                _ => false
            };
        }

        private sealed record AggregateLeaf(int Fact, IReadOnlyList<FieldDefinition> Path);
    }
}
