/*
 * Rebuilds calls to framework wrapper methods whose native x64 body only constructs a struct and
 * passes it to a static helper. It then rewrites CIL bodies that contain that
 * construct-then-forward sequence into a single call to the wrapper. Run(contexts) picks candidate
 * wrappers and re-analyzes each one in probing mode. Read, ReadBody and ReadChain turn the
 * wrapper's ISIL rows and native code into a Proof: atoms that map wrapper formals and constants
 * onto the constructor and helper arguments. Run(contexts, proofs) then offers every body that
 * calls a proved helper to RecoverBody. There, TryPlan checks the CIL shape, NativeFacts checks
 * the caller's native code, and Apply splices the wrapper call in place of the most specific
 * matching proof. Wrappers guarded by a null test of one formal are read along the non-null path
 * and need KnownNonNull evidence at the call site.
 */
using System.Globalization;
using System.Collections.Concurrent;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Register = Iced.Intel.Register;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>Recognizes framework wrappers that construct a struct and forward it to a static helper, and refolds matching call sites into wrapper calls.</summary>
internal static partial class FrameworkConstructedForwarderRecovery
{
    /// <summary>
    /// Only the length of this array is used here: it limits null-guarded formals in
    /// ReferenceFormals to indices 0 through 3.
    /// </summary>
    private static readonly Register[] FormalRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Matches by reference identity, and also matches two separately created single-dimension
    /// array contexts when their element contexts match, recursing for nested arrays. Two nulls
    /// compare equal.
    /// </summary>
    internal static bool SameSourceType(TypeAnalysisContext? left, TypeAnalysisContext? right) =>
        ReferenceEquals(left, right) || left is SzArrayTypeAnalysisContext a && right is SzArrayTypeAnalysisContext b && SameSourceType(a.ElementType, b.ElementType);

    /// <summary>True for the normalized context of the same instruction sequence using values that are more specific.</summary>
    internal static bool MoreSpecific(Proof specific, Proof general)
    {
        // This is a strict order. Two proofs that are each an instance of the other are
        // equivalent, so neither is more specific, and RecoverBody then finds no unique best plan.
        return InstanceOf(specific, general) && !InstanceOf(general, specific);
    }

    /// <summary>
    /// Succeeds when every position in the general proof can be filled consistently from the
    /// specific proof, in the manner of one-way unification over atom sequences.
    /// </summary>
    private static bool InstanceOf(Proof specific, Proof general)
    {
        // Both proofs must use the same constructor and helper objects, aggregate slot and byte
        // extent before their atoms are compared.
        if (!ReferenceEquals(specific.Constructor, general.Constructor) || !ReferenceEquals(specific.Helper, general.Helper) ||
            specific.Aggregate != general.Aggregate || specific.Extent != general.Extent) return false;

        // Construction and consumption are joined so that one binding table covers both calls; a
        // formal reused across the two calls must stay consistent.
        var sequence = specific.Construction.Concat(specific.Consumption).ToArray();
        var abstractSequence = general.Construction.Concat(general.Consumption).ToArray();
        if (sequence.Length != abstractSequence.Length) return false;

        // Maps each general formal index to the concrete atom first seen in its place; every later
        // occurrence must match that first atom.
        var bindings = new Dictionary<int, Atom>();
        for (var i = 0; i < sequence.Length; i++)
        {
            var concrete = sequence[i];
            var abstractAtom = abstractSequence[i];
            // The aggregate marker (-2) only lines up with another aggregate marker.
            if (abstractAtom.Formal == -2) { if (concrete.Formal != -2) return false; continue; }
            // A constant in the general proof is matched only by the same constant, never by a
            // formal.
            if (abstractAtom.Formal < 0) { if (concrete.Formal >= 0 || !SameConstant(concrete.Constant, abstractAtom.Constant)) return false; continue; }
            // A formal paired with a formal needs the same source parameter type on both wrappers.
            if (concrete.Formal >= 0 && !SameSourceType(specific.Method.Parameters[concrete.Formal].ParameterType, general.Method.Parameters[abstractAtom.Formal].ParameterType)) return false;
            // A constant may fill a general formal only when Stable allows it for that formal's
            // type. For example, general (f0, f1:string) against specific (f0, "x") passes here,
            // while the reverse fails at the constant check, so the specific proof is more
            // specific.
            if (concrete.Formal < 0 && !Stable(concrete.Constant, general.Method.Parameters[abstractAtom.Formal].ParameterType)) return false;
            if (bindings.TryGetValue(abstractAtom.Formal, out var bound))
            {
                // A repeated general formal needs the same concrete formal index each time, and
                // when that binding is a constant it needs the same constant.
                if (bound.Formal != concrete.Formal || concrete.Formal < 0 && !SameConstant(bound.Constant, concrete.Constant)) return false;
            }
            else bindings.Add(abstractAtom.Formal, concrete);
        }
        // When the general proof needs a non-null formal, the value bound to it must be the
        // specific proof's own non-null formal or a string constant. A specific proof without a
        // precondition therefore cannot instantiate a conditional one through a formal.
        if (general.NonNullFormal >= 0 && (!bindings.TryGetValue(general.NonNullFormal, out var nonNull) || (nonNull.Formal >= 0 ? nonNull.Formal != specific.NonNullFormal : nonNull.Constant is not string))) return false;
        return true;
    }

    /// <summary>Reads a normalized framework constructed-forwarder proof from an analyzed x86 method.</summary>
    internal static Proof? Read(MethodAnalysisContext method, out string reason)
    {
        // Inline size of the struct, computed with 8-byte pointers; it is 0 when layout fails, and
        // ReadChain rejects that.
        int Extent(TypeAnalysisContext type) =>
            GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var size, out _) ? size : 0;

        // Preset so that the platform rejection reports a reason.
        reason = "native-platform";
        var binary = method.AppContext.Binary;
        // Only 64-bit PE binaries analyzed with the x86 instruction set are read.
        if (binary is not LibCpp2IL.PE.PE || binary.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet) return null;
        // exactCall checks that an ISIL call's resolved direct target equals the expected method's
        // native pointer.
        return ReadBody(method, X86Utils.Iterate(method).ToArray(),
            (call, target) => ExactCall(method, call, target), Extent, out reason);
    }

    /// <summary>Matches a wrapper from its ISIL rows and native code, directly or under a single non-null precondition.</summary>
    internal static Proof? ReadBody(MethodAnalysisContext method, IReadOnlyList<Instruction> native,
        Func<IsilInstruction, MethodAnalysisContext, bool> exactCall, Func<TypeAnalysisContext, int> extent, out string reason)
    {
        // Nop rows are dropped so that ReadChain's fixed positions 0, 1 and 2 refer to real rows;
        // a missing graph yields no rows and the match fails.
        var rows = method.ControlFlowGraph?.Instructions.Where(i => i.OpCode != OpCode.Nop).ToArray() ?? [];
        // First try the whole body as an unconditional chain, with no non-null formal (-1).
        var direct = ReadChain(method, native, rows, -1, exactCall, extent, out reason);
        if (direct != null) return direct;

        /* Otherwise try each reference formal under a proved non-null precondition on both the
         * native and the ISIL side; more than one matching formal is ambiguous. */
        Proof? conditional = null;
        // ReferenceFormals yields only reference-typed formals that fit the first four argument
        // slots.
        foreach (var formal in ReferenceFormals(method))
        {
            var nativePath = NonNullNativePath(native, formal);
            if (nativePath == null) continue;
            var isilPath = NonNullIsilPath(method, formal);
            if (isilPath == null) continue;
            var candidate = ReadChain(method, nativePath, isilPath, formal, exactCall, extent, out reason);
            if (candidate == null) continue;
            // A second matching formal discards the first and reports ambiguity. If no candidate
            // matches, reason keeps the last attempt's value.
            if (conditional != null) { reason = "ambiguous-precondition"; return null; }
            conditional = candidate;
        }
        // Null when no guarded path produced a chain.
        return conditional;
    }

    /// <summary>
    /// Matches exactly three rows (constructor CallVoid, helper Call, Return) and builds the atoms
    /// for both calls. nonNullFormal is stored unchanged in the resulting proof.
    /// </summary>
    private static Proof? ReadChain(MethodAnalysisContext method, IReadOnlyList<Instruction> native,
        IsilInstruction[] rows, int nonNullFormal, Func<IsilInstruction, MethodAnalysisContext, bool> exactCall,
        Func<TypeAnalysisContext, int> extent, out string reason)
    {
        // A parameter local with its declared source type becomes a formal atom, a string or
        // integral zero becomes a constant atom, and anything else becomes null, which later fails
        // formal-mapping.
        Atom? AtomOf(object? value) =>
            value is LocalVariable { ParameterIndex: >= 0 } formal && formal.ParameterIndex < method.Parameters.Count &&
            SameSourceType(formal.Type, method.Parameters[formal.ParameterIndex].ParameterType)
                ? new Atom(formal.ParameterIndex)
                : Constant(value) ? new Atom(-1, value) : null;

        reason = "wrapper-signature";
        // The wrapper must be a public, static, non-special IL method in a public, non-generic
        // reference type, and must return its declaring type. Its signature must use the default
        // calling convention with no vararg sentinel and no byref or pointer parameters. Its type
        // must have no static constructor unless it is beforefieldinit, and its analysis must have
        // no exception entries, warnings or invented values.
        if (method.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { IsPublic: true, IsStatic: true, IsSpecialName: false, ImplAttributes: MethodImplAttributes.IL } helper
            || helper.GenericParameters.Count != 0 || helper.DeclaringType!.GenericParameters.Count != 0 || !helper.DeclaringType.IsPublic || helper.DeclaringType.IsValueType || !ReferenceEquals(method.ReturnType, method.DeclaringType)
            || helper.Signature is not { Attributes: 0, IncludeSentinel: false, SentinelParameterTypes.Count: 0 } signature
            || signature.ParameterTypes.Any(t => t is ByReferenceTypeSignature or PointerTypeSignature)
            || !helper.DeclaringType.IsBeforeFieldInit && helper.DeclaringType.Methods.Any(m => m.IsStatic && m.IsConstructor)
            || method.ControlFlowGraph is not { ExceptionalEntries.Count: 0 } || method.AnalysisWarnings.Count != 0 || method.InventedUnnameableValue)
            return null;

        /* This is deliberately a complete wrapper: no arithmetic, conversions, stores, branches, or
         * control flow are admitted around the two calls.  Exactly one live aggregate address is
         * required. */
        var constructorRow = rows.FirstOrDefault();
        // Positions 1 and 2 are taken directly; any fourth row rejects the chain.
        var helperRow = rows.Skip(1).FirstOrDefault();
        // Only the first three rows are considered, in this order.
        var returnRow = rows.Skip(2).FirstOrDefault();
        // In the operand layout, a CallVoid has the target, the constructed 'this' address, then
        // the arguments, and a Call has the target, the result destination, then the arguments.
        // Both counts are therefore parameter count plus 2. The Return must return exactly the
        // helper's result operand.
        reason = "complete-forwarder";
        // The constructor must be a non-generic instance constructor of a non-generic value type.
        // Its 'this' must be the address of a local of that exact struct type, and the helper must
        // be static and return the wrapper's return type.
        if (rows.Skip(3).Any() || constructorRow?.OpCode != OpCode.CallVoid || helperRow?.OpCode != OpCode.Call ||
            returnRow?.OpCode != OpCode.Return || constructorRow.Operands.FirstOrDefault() is not MethodAnalysisContext constructor ||
            constructor.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { IsConstructor: true, IsStatic: false } ||
            !constructor.DeclaringType!.IsValueType || constructor.GenericParameters.Count != 0 || constructor.DeclaringType.GenericParameters.Count != 0 ||
            helperRow.Operands.FirstOrDefault() is not MethodAnalysisContext { IsStatic: true } callee ||
            !ReferenceEquals(callee.ReturnType, method.ReturnType) || returnRow.Operands.Count != 1 ||
            returnRow.Operands[0] != helperRow.Operands[1] ||
            constructorRow.Operands.Count != constructor.Parameters.Count + 2 || helperRow.Operands.Count != callee.Parameters.Count + 2 ||
            constructorRow.Operands[1] is not AddressOfOperand { Value: LocalVariable { Type: not null } local } || !ReferenceEquals(local.Type, constructor.DeclaringType)) return null;

        // The helper must take the constructed struct in exactly one parameter position.
        reason = "aggregate-consumer";
        // Positions are indices among the helper's parameters; helper operands are offset by 2
        // when read.
        var indirect = callee.Parameters
            .Select((p, at) => (p, at)).Where(p => ReferenceEquals(p.p.ParameterType, constructor.DeclaringType)).Select(p => p.at).ToArray();
        // A non-positive extent, meaning no inline layout was found, rejects the chain.
        var extentBytes = extent(local.Type);
        // The argument in the aggregate slot must be a local of the same struct type, which is the
        // copy passed by value.
        if (indirect.Length != 1 || helperRow.Operands[indirect[0] + 2] is not LocalVariable copied || !ReferenceEquals(copied.Type, local.Type) || extentBytes <= 0)
            return null;

        // Target and 'this' are skipped, leaving one atom per constructor argument.
        var construction = constructorRow.Operands.Skip(2).Select(AtomOf).ToArray();
        // Target and result are skipped; the aggregate slot gets the -2 marker instead of an atom.
        var consumption = helperRow.Operands.Skip(2).Select((o, at) => at == indirect[0] ? new Atom(-2) : AtomOf(o)).ToArray();
        reason = "formal-mapping";
        // Every argument must map to an atom, and the distinct formals used across both calls must
        // cover every wrapper parameter. For example, wrapper(a, b) with constructor(a) and
        // helper(agg, b) uses {0, 1}, count 2, and passes.
        if (construction.Any(a => a == null) || consumption.Any(a => a == null) || construction.Where(a => a!.Formal >= 0)
            .Concat(consumption.Where(a => a!.Formal >= 0)).Select(a => a!.Formal).Distinct().Count() != method.Parameters.Count) return null;
        /* The native body must consist of exactly these two calls and the aggregate copy between
         * them; any other effect keeps the fallback. */
        reason = "native-whole-body";
        // WholeNative bounds the native body by the two call addresses, exactCall confirms both
        // native targets, and FrameworkConstructedArgumentCopy.Prove checks the aggregate copy
        // between them for the given extent and slot; the two trailing counts are passed as given.
        // Prove overwrites reason on failure.
        if (!WholeNative(native, rows[0].Address, rows[1].Address) || !exactCall(rows[0], constructor) || !exactCall(rows[1], callee) ||
            FrameworkConstructedArgumentCopy.Prove(native, rows[0].Address, rows[1].Address, extentBytes, indirect[0], out reason,
                constructor.Parameters.Count + 2, callee.Parameters.Count + 1) == null)
            return null;
        reason = "proved";
        // The null checks above guarantee that every atom is non-null here.
        return new Proof(method, constructor, callee, indirect[0], extentBytes, construction.Select(a => a!).ToArray(), consumption.Select(a => a!).ToArray(), nonNullFormal);
    }

    /// <summary>
    /// A constant a formal of this type could stand for: a string for a System.String formal, or
    /// integral zero (null) for any reference type.
    /// </summary>
    private static bool Stable(object? value, TypeAnalysisContext type) =>
        value is string && ReferenceEquals(type, type.AppContext.SystemTypes.SystemStringType) ||
        Zero(value) && !type.IsValueType;

    /// <summary>
    /// Only boxed integral types count; a zero float, bool or char does not. Converting to decimal
    /// compares a ulong zero without overflow.
    /// </summary>
    private static bool Zero(object? value) => value is byte or sbyte or short or ushort or int or uint or long or ulong &&
                                               Convert.ToDecimal(value, CultureInfo.InvariantCulture) == 0m;

    /// <summary>
    /// The only constants admitted as atoms.
    /// </summary>
    private static bool Constant(object? value) => value is string || Zero(value);

    /// <summary>
    /// Strings compare ordinally, and zeros of any integral width are equal, so int 0 matches long
    /// 0.
    /// </summary>
    private static bool SameConstant(object? left, object? right) =>
        left is string a ? right is string b && string.Equals(a, b, StringComparison.Ordinal) : Zero(left) && Zero(right);

    /// <summary>
    /// A zero pointer means the target has no native address, so it never matches.
    /// </summary>
    private static bool ExactCall(MethodAnalysisContext owner, IsilInstruction call, MethodAnalysisContext target) =>
        target.UnderlyingPointer != 0 && WriteBarrierRecovery.TryGetDirectCallTarget(owner, call, out var a) && a == target.UnderlyingPointer;


    /// <summary>
    /// Indices of the first four parameters whose type is not a value type.
    /// </summary>
    private static IEnumerable<int> ReferenceFormals(MethodAnalysisContext method) =>
        Enumerable.Range(0, Math.Min(method.Parameters.Count, FormalRegisters.Length)).Where(i => !method.Parameters[i].ParameterType.IsValueType);

    /// <summary>
    /// Returns the ISIL rows on the path where the formal is non-null, without the test, jump and
    /// branch rows, ending with the Return. It returns null when the walk meets anything it cannot
    /// follow.
    /// </summary>
    internal static IsilInstruction[]? NonNullIsilPath(MethodAnalysisContext method, int formal)
    {
        // The formal local must have the parameter's declared source type.
        bool IsFormal(object? value) => value is LocalVariable l && l.ParameterIndex == formal && SameSourceType(l.Type, method.Parameters[formal].ParameterType);
        // Also rejects a missing graph: the null-conditional count is then null, which is not 0.
        if (formal < 0 || formal >= method.Parameters.Count || method.Parameters[formal].ParameterType.IsValueType ||
            method.ControlFlowGraph?.ExceptionalEntries.Count != 0) return null;

        // selected collects the rows on the path, excluding the null tests and jumps that steer
        // it.
        var selected = new List<IsilInstruction>();
        var seen = new HashSet<Block>();
        // Each guard is a Boolean local holding a null test of the formal; Then is true when that
        // local being true means the formal is non-null.
        var guards = new List<(object Condition, bool Then)>();
        // Records that at least one guarded branch was followed, so an unconditional body is left
        // to the direct path.
        var branched = false;

        /* Walk forward from the entry block, following only the successor that a tracked null test
         * of the formal proves non-null, and collect the remaining rows up to the return.  A block
         * visited twice ends the walk without a path. */
        var block = method.ControlFlowGraph!.EntryBlock;
        while (seen.Add(block))
        {
            Block? next = null;
            var rows = block.Instructions.Where(r => r.OpCode != OpCode.Nop).ToArray();
            foreach (var row in rows)
            {
                // Recognized tests compare the formal with zero in either operand order and write
                // a Boolean local.
                if (row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual &&
                    row.Operands.Count == 3 && row.Operands[0] is LocalVariable { Type: { } result } &&
                    ReferenceEquals(result, method.AppContext.SystemTypes.SystemBooleanType) &&
                    (IsFormal(row.Operands[1]) && Zero(row.Operands[2]) || IsFormal(row.Operands[2]) && Zero(row.Operands[1])))
                {
                    // A new test into the same local replaces its earlier guard.
                    guards.RemoveAll(f => f.Condition == row.Operands[0]);
                    // CheckNotEqual being true means non-null; CheckEqual being true means null.
                    guards.Add((row.Operands[0], row.OpCode == OpCode.CheckNotEqual));
                    continue;
                }

                if (row.OpCode == OpCode.ConditionalJump)
                {
                    if (row.Operands.Count != 2) return null;
                    // Null when the jump's condition is not a tracked guard.
                    var proof = guards.Where(f => ReferenceEquals(f.Condition, row.Operands[1])).Select(f => (bool?)f.Then).FirstOrDefault();
                    // The jump must end its block and target one of the block's successors.
                    if (!ReferenceEquals(row, rows.Last()) || proof is null || row.Operands[0] is not Block target || !block.Successors.Contains(target)) return null;
                    /* The branch must have exactly one other successor. */
                    var remainder = block.Successors.Where(b => !ReferenceEquals(b, target)).Distinct().ToArray();
                    if (remainder.Length != 1) return null;
                    // The jump is taken when the condition is true. For 'x == null' (Then false),
                    // the walk follows the other successor; for 'x != null', it follows the jump
                    // target.
                    next = proof.Value ? target : remainder[0];
                    branched = true;
                    break;
                }
                if (row.OpCode == OpCode.Jump)
                {
                    /* An unconditional jump must end the block and be its only exit. */
                    if (!ReferenceEquals(row, rows.Last()) || row.Operands.Count != 1 || row.Operands[0] is not Block target ||
                        block.Successors.Count != 1 || block.Successors[0] != target) return null;
                    next = target;
                    break;
                }

                // Rows that do not steer the walk belong to the selected path.
                selected.Add(row);
                // A Return ends the path only as the block's last row, and only after a guarded
                // branch.
                if (row.OpCode == OpCode.Return)
                    return ReferenceEquals(row, rows.Last()) && branched ? selected.ToArray() : null;
                /* Calls invalidate every guard; any other row invalidates a guard it overwrites. */
                if (row.OpCode is OpCode.Call or OpCode.CallVoid) guards.Clear();
                else if (row.Operands.Count != 0) guards.RemoveAll(f => ReferenceEquals(f.Condition, row.Operands[0]));
            }
            // A block with no jump continues only into a single successor.
            next ??= block.Successors is [{ } single] ? single : null;
            if (next == null) return null;
            block = next;
        }
        // Reached when a block repeats, meaning the walk found a loop.
        return null;
    }

    /// <summary>
    /// Checks on the CIL side that a value is non-null: it follows locals back through a single
    /// defining store to an ldstr or newarr, recursively.
    /// </summary>
    private static bool KnownNonNull(CilMethodBody body, Input input)
    {
        // Guards against cycles between locals.
        var visiting = new HashSet<CilLocalVariable>();
        var rows = input.Evaluation;
        // For a captured expression the last evaluation row produces the value; otherwise the load
        // itself is checked.
        return NonNull(rows is { Length: > 0 } ? rows[^1] : input.Load);

        bool NonNull(CilInstruction load)
        {
            // String literals and array allocations are the only roots accepted as non-null.
            if (load.OpCode.Code is CilCode.Ldstr or CilCode.Newarr) return true;
            if (!load.IsLdloc()) return false;
            var local = load.GetLocalVariable(body.LocalVariables);
            // The local must be definitely assigned at this load, never have its address taken,
            // and not already be on the chain.
            if (!visiting.Add(local) || !DefinedAt(body, local, load) || body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S && ReferenceEquals(r.GetLocalVariable(body.LocalVariables), local))) return false;
            var stores = body.Instructions.Where(r => r.IsStloc() && ReferenceEquals(r.GetLocalVariable(body.LocalVariables), local)).ToArray();
            // Exactly one store to the local is allowed; zero or several fail.
            if (stores.Length != 1) return false;
            var at = body.Instructions.IndexOf(stores[0]);
            /* The only definition must be fed by the directly preceding non-nop row, and no branch
             * may land between that row and the store. */
            var before = at - 1;
            while (before >= 0 && body.Instructions[before].OpCode.Code == CilCode.Nop) before--;
            // A store with no preceding real row has no source to check.
            if (before < 0) return false;
            foreach (var i in body.Instructions)
            {
                var labels = i.Operand is ICilLabel l ? new[] { l } : i.Operand as IEnumerable<ICilLabel> ?? [];
                // Labels that do not resolve to an instruction in this body also fail. The window
                // runs from just after the source row through the store, so a branch to the store
                // or to a nop before it fails.
                foreach (var label in labels) if (label is not CilInstructionLabel { Instruction: { } target } || (body.Instructions.IndexOf(target) is var pos && (pos < 0 || (pos > before && pos <= at)))) return false;
            }
            // Recurses on the source row. For example, ldstr; stloc.0; ...; ldloc.0 proves
            // non-null.
            return NonNull(body.Instructions[before]);
        }
    }

    /// <summary>Collects native proofs for framework wrappers and refolds their call sites.</summary>
    internal static int Run(IEnumerable<MethodAnalysisContext> contexts)
    {
        // Materialized because the contexts are enumerated here and again in the second pass.
        var all = contexts.ToArray();
        // Collects the full names of the declaring types of static methods that some body calls
        // with a non-primitive value-type parameter (ElementType.ValueType excludes int and the
        // like). A wrapper is probed only when its own declaring type is in this set.
        var helpers = new HashSet<string>(Enumerable.Select(all, c => c.GetExtraData<MethodDefinition>("AsmResolverMethod"))
            .SelectMany(m => m?.CilMethodBody?.Instructions ?? Enumerable.Empty<CilInstruction>())
            .Where(c => c.OpCode.Code == CilCode.Call)
            .Select(c => c.Operand)
            .OfType<IMethodDescriptor>()
            .Where(m => m is { Signature.HasThis: false } && m.Signature!.ParameterTypes.Any(p => p.IsValueType && p.ElementType == ElementType.ValueType))
            .Select(m => m.DeclaringType!.FullName),
            StringComparer.Ordinal);

        // With no such calls, nothing is probed or logged.
        if (helpers.Count == 0) return 0;
        var proofs = new List<Proof>();
        foreach (var context in all)
        {
            // A cheap filter before probing: a public, static, non-special method that has a
            // native address, returns its declaring type, and is declared in a collected type
            // within a framework assembly.
            if (context.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { IsPublic: true, IsStatic: true, IsSpecialName: false } helper
                || context.UnderlyingPointer == 0 || !ReferenceEquals(context.ReturnType, context.DeclaringType)
                || !helpers.Contains(helper.DeclaringType!.FullName)
                || !FrameworkAssemblies.IsFramework(helper.DeclaringModule!.Assembly!.Name!.ToString())) continue;
            // The current CIL body is kept so the finally block can pass it to RestoreProbeBody
            // after the probe's reanalysis.
            var originalBody = helper.CilMethodBody;
            var probe = IlGenerator.Probing;
            try
            {
                var native = X86Utils.Iterate(context).ToArray();
                // Native prefilter: the whole body, or some null-guarded native path, must contain
                // exactly two calls that bound it.
                if (!IsTwoCallBody(native) && !ReferenceFormals(context).Any(i => NonNullNativePath(native, i) is { } path && IsTwoCallBody(path))) continue;
                // The previous Probing value is restored in finally, along with the body and the
                // released analysis data.
                IlGenerator.Probing = true;
                context.ResetAnalysis();
                // Analysis is rebuilt from scratch before Read looks at the control flow graph.
                NativeAliasReplay.Analyze(context);
                var proof = Read(context, out _);
                if (proof != null) proofs.Add(proof);
            }
            catch (Exception)
            {
            }
            finally { FrameworkOperatorInliningRecovery.RestoreProbeBody(helper, originalBody); IlGenerator.Probing = probe; context.ReleaseAnalysisData(); }
        }
        // The second pass tries the collected proofs on every context, not only on the probed
        // ones.
        var count = Run(all, proofs);
        // Logged only when the set of collected declaring types is non-empty.
        Logging.Logger.InfoNewline($"Framework constructed forwarders: {proofs.Count} complete native templates, {count} refolds", "FrameworkConstructedForwarder");
        return count;
    }

    /// <summary>Refolds call sites of already-proved wrappers in every eligible method body.</summary>
    internal static int Run(IEnumerable<MethodAnalysisContext> contexts, IReadOnlyList<Proof> proofs)
    {
        if (proofs.Count == 0) return 0;
        // Several wrappers may forward to the same helper, so each helper name maps to all proofs
        // that use it.
        var byHelper = proofs.GroupBy(p => p.Helper.GetExtraData<MethodDefinition>("AsmResolverMethod")!.FullName)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        var recovered = 0;
        foreach (var context in contexts)
        {
            // Only bodies with no exception handlers, in contexts whose exceptional edges are not
            // suppressed, are rewritten.
            if (context.SuppressExceptionalEdges || context.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { CilMethodBody: { ExceptionHandlers.Count: 0 } body } method) continue;
            // Async state machine types and methods marked as async state machines are skipped.
            if (method.DeclaringType!.Interfaces.Any(i => i.Interface?.FullName == "System.Runtime.CompilerServices.IAsyncStateMachine")) continue;
            if (method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute")) continue;
            // Candidate proofs are those whose helper this body calls directly; Distinct collapses
            // repeats from multiple call rows.
            var callees = body.Instructions.Where(r => r.OpCode.Code == CilCode.Call).Select(r => r.Operand).OfType<IMethodDescriptor>()
                .SelectMany(m => byHelper.TryGetValue(m.FullName, out var group) ? group : []).Distinct().ToArray();
            // Native code is read lazily through the delegate, so bodies that fail the CIL checks
            // never decode it.
            if (callees.Length != 0 && RecoverBody(body, callees, () => X86Utils.Iterate(context).ToArray(), out _)) recovered++;
        }
        return recovered;
    }

    /// <summary>Applies the single most specific matching proof to a method body.</summary>
    internal static bool RecoverBody(CilMethodBody body, IReadOnlyList<Proof> proofs, Func<IReadOnlyList<Instruction>> readNative, out string reason)
    {
        // Built at most once per body, and only when some proof reaches its native check.
        NativeFacts? native = null;
        var plans = new List<Plan>();
        reason = "no-match";
        foreach (var proof in proofs)
        {
            // A failing proof overwrites reason, so with no plans the last failure is reported.
            if (TryPlan(body, proof, () => native ??= new NativeFacts(readNative()), out var plan, out reason))
                plans.Add(plan!);
        }
        // A plan wins only if it is more specific than every other plan. With one plan it wins
        // trivially; two equivalent plans leave no winner.
        var best = plans.Where(p => plans.All(other => p == other || MoreSpecific(p.Proof, other.Proof))).ToArray();
        if (best.Length != 1)
        {
            // When no plan matched, reason keeps the last failure instead of "ambiguous".
            if (plans.Count != 0) reason = "ambiguous";
            return false;
        }
        Apply(body, best[0]);
        reason = "proved";
        return true;
    }

    /// <summary>Applies one proof to a method body against the given native code.</summary>
    internal static bool TryRecover(CilMethodBody body, Proof proof, IReadOnlyList<Instruction> native, out string reason)
    {
        // Unlike RecoverBody, this skips the specificity choice and applies the given proof if it
        // plans.
        var facts = new NativeFacts(native);
        if (!TryPlan(body, proof, () => facts, out var plan, out reason)) return false;
        Apply(body, plan!);
        return true;
    }

    /// <summary>
    /// Builds a rewrite plan only when the body's CIL mirrors the proof and the caller's native
    /// code passes NativeFacts. Every check runs before the native proof, which is the most
    /// expensive.
    /// </summary>
    private static bool TryPlan(CilMethodBody body, Proof proof, Func<NativeFacts> native, out Plan? plan, out string reason)
    {
        plan = null;
        reason = "body";
        if (body.ExceptionHandlers.Count != 0 || body.Owner?.DeclaringModule == null) return false;
        // Indices below refer to this nop-free view; they are mapped back to body.Instructions
        // before planning the splice.
        var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
        var constructor = proof.Constructor.GetExtraData<MethodDefinition>("AsmResolverMethod")!;
        var helper = proof.Helper.GetExtraData<MethodDefinition>("AsmResolverMethod")!;
        var constructorCalls = rows.Select((r, at) => (r, at)).Where(p => Call(p.r, constructor)).ToArray();
        var helperCalls = rows.Select((r, at) => (r, at)).Where(p => Call(p.r, helper)).ToArray();
        reason = "unique-calls";
        // Exactly one call to each of the constructor and the helper is allowed in the whole body.
        if (constructorCalls.Length != 1 || helperCalls.Length != 1) return false;
        var constructorAt = constructorCalls[0].at;
        var helperAt = helperCalls[0].at;
        var cursor = constructorAt;
        // One CIL slice per constructor argument, filled from the last argument backwards.
        var expressions = new CilInstruction[proof.Construction.Length][];

        /* Walk backwards from the constructor call, splitting the pushed stack values into one
         * side-effect-free expression per constructor argument. */
        reason = "constructor-expressions";
        // needed counts the stack values still owed to the current argument. For a single argument
        // 'ldarg.0; ldarg.1; call F(a, b)', walking back from the constructor call: F makes needed
        // 1 - 1 + 2 = 2, ldarg.1 makes it 1, and ldarg.0 makes it 0.
        for (var at = expressions.Length - 1; at >= 0; at--)
        {
            var stop = cursor;
            var needed = 1;
            while (needed > 0)
            {
                if (--cursor < 0) return false;
                var row = rows[cursor];
                // Only straight-line rows and calls are admitted; branches, stores, dup and
                // prefixes end the match.
                if (row.OpCode.FlowControl is not (CilFlowControl.Call or CilFlowControl.Next) ||
                    row.OpCode.Code is CilCode.Starg_S or CilCode.Dup or CilCode.Starg ||
                    row.IsStloc() || row.OpCode.OpCodeType == CilOpCodeType.Prefix) return false;
                try
                {
                    var pushed = row.GetStackPushCount();
                    var popped = row.GetStackPopCount(body);
                    // A row pushing more than is still owed would straddle two arguments.
                    if (popped < 0 || pushed > needed) return false;
                    needed = needed - pushed + popped;
                }
                catch (Exception) { return false; }
            }
            // The slice runs from cursor up to, but not including, where this argument began.
            expressions[at] = rows.Skip(cursor).Take(stop - cursor).ToArray();
        }

        // The row before the first argument must be the ldloca that supplies the constructor's
        // 'this'.
        var before = cursor - 1;
        reason = "adjacent-effects";
        // Each helper argument must be exactly one row immediately before the helper call, and all
        // must come after the constructor call.
        var argumentsAt = helperAt - proof.Consumption.Length;
        if (before < 0 || argumentsAt < constructorAt + 1) return false;
        // Rows between the constructor call and the helper's arguments are allowed only as
        // constants or stable loads, and Apply replays them before the wrapper call.
        var prefix = rows.Skip(constructorAt + 1).Take(argumentsAt - constructorAt - 1).ToArray();
        if (prefix.Any(r => !StablePrefix(body, r))) return false;

        var address = rows[before];
        reason = "constructor-local";
        if (address.OpCode.Code is not (CilCode.Ldloca_S or CilCode.Ldloca)) return false;
        var local = address.GetLocalVariable(body.LocalVariables);
        // The helper's aggregate argument must load a local of the same struct type as the
        // constructed local.
        var copy = rows[argumentsAt + proof.Aggregate];
        if (local == null || !copy.IsLdloc()) return false;
        var copied = copy.GetLocalVariable(body.LocalVariables);
        if (copied == null || !SignatureComparer.Default.Equals(local.VariableType, constructor.DeclaringType!.ToTypeSignature()) ||
            !SignatureComparer.Default.Equals(copied.VariableType, local.VariableType)) return false;

        reason = "aggregate-escape";
        // The constructed local and its copy may be touched only by that ldloca and that ldloc, so
        // the struct never escapes or gets changed elsewhere.
        foreach (var row in rows)
        {
            if ((row.IsLdloc() || row.IsStloc() || row.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca) &&
                (ReferenceEquals(row.GetLocalVariable(body.LocalVariables), local) || ReferenceEquals(row.GetLocalVariable(body.LocalVariables), copied)) &&
                !ReferenceEquals(row, address) && !ReferenceEquals(row, copy)) return false;
        }

        var arguments = new Dictionary<int, Input>();
        reason = "operand-mapping";
        var inputs = new Input[expressions.Length];
        var capture = false;
        // A single stable load becomes a keyed input; anything longer must be a typed,
        // side-effect-free expression and is captured.
        for (var at = 0; at < proof.Construction.Length; at++)
        {
            var expression = expressions[at];
            var expected = constructor.Signature!.ParameterTypes[at];
            if (expression.Length == 1 && ReadInput(body, expression[0], expected, out var input)) inputs[at] = input;
            else
            {
                if (!Expression(body, expression, expected)) return false;
                capture = true;
                // Keyed by the position of its first row, so two different expressions never bind
                // as the same value.
                inputs[at] = new Input(expression[0], "expression:" + body.Instructions.IndexOf(expression[0]));
            }
        }
        // Once any argument is captured, all of them get fresh locals, so Apply evaluates every
        // constructor argument in its original order.
        if (capture)
        {
            for (var at = 0; at < inputs.Length; at++)
            {
                var variable = new CilLocalVariable(constructor.Signature!.ParameterTypes[at]);
                // The load becomes an ldloc of the new local, and the original slice is kept as
                // its evaluation.
                inputs[at] = new Input(new CilInstruction(CilOpCodes.Ldloc, variable), inputs[at].Key, expressions[at], variable);
            }
        }
        // Each constructor argument is checked against its atom, binding formals along the way.
        for (var at = 0; at < proof.Construction.Length; at++)
            if (!Construct(proof.Construction[at], inputs[at], expressions[at], constructor.Signature!.ParameterTypes[at])) return false;
        // The aggregate slot is skipped; the other helper arguments must match their atoms.
        for (var at = 0; at < proof.Consumption.Length; at++)
            if (at != proof.Aggregate && !Consume(proof.Consumption[at], rows[argumentsAt + at], helper.Signature!.ParameterTypes[at])) return false;
        // Every wrapper parameter must have been bound.
        if (arguments.Count != proof.Method.Parameters.Count) return false;

        reason = "nonnull-precondition";
        // A conditional proof applies only when the value bound to its guarded formal is shown to
        // be non-null here.
        if (proof.NonNullFormal >= 0 && (!arguments.TryGetValue(proof.NonNullFormal, out var nonNull) || !KnownNonNull(body, nonNull))) return false;

        // Both positions are in the full instruction list. start is the ldloca row, which Apply
        // rewrites in place.
        var start = body.Instructions.IndexOf(rows[before]);
        var end = body.Instructions.IndexOf(rows[helperAt]);
        reason = "interior-entry";
        // Everything after start through the helper call is removed; start survives, so branches
        // to it stay valid.
        var removed = new HashSet<CilInstruction>(body.Instructions.Skip(start + 1).Take(end - start));
        foreach (var row in body.Instructions)
        {
            var labels = row.Operand is ICilLabel single ? new[] { single } : row.Operand as IEnumerable<ICilLabel> ?? [];
            // Any branch into the removed range, or any label that does not resolve to an
            // instruction, aborts.
            if (labels.Any(label => label is not CilInstructionLabel target || removed.Contains(target.Instruction))) return false;
        }

        // Native evidence comes last and is created lazily through the delegate.
        if (!native().Prove(proof, out reason)) return false;
        // Arguments are ordered by wrapper parameter index for the replacement call.
        plan = new Plan(proof, start, end, Enumerable.Range(0, proof.Method.Parameters.Count).Select(i => arguments[i]).ToArray(), inputs, prefix);
        return true;

        bool Consume(Atom atom, CilInstruction load, TypeSignature expected)
        {
            // A string constant needs an identical ldstr. A zero needs ldnull for a reference
            // parameter or ldc.i4 0 for a value-type one.
            if (atom.Formal < 0)
            {
                if (atom.Constant is string text) return load.OpCode.Code == CilCode.Ldstr && object.Equals(load.Operand, text);
                return Zero(atom.Constant) &&
                       (load.OpCode.Code == CilCode.Ldnull && !expected.IsValueType || load.IsLdcI4() && load.GetLdcI4Constant() == 0 && expected.IsValueType);
            }
            // A formal position must be a stable load accepted by the wrapper's parameter type,
            // bound consistently with earlier uses.
            var formal = proof.Method.GetExtraData<MethodDefinition>("AsmResolverMethod")!.Signature!.ParameterTypes[atom.Formal];
            return ReadInput(body, load, formal, out var read) && Bind(atom, read);
        }

        bool Construct(Atom atom, Input input, CilInstruction[] expression, TypeSignature expected)
        {
            // A constant constructor argument must be a single row; a formal one needs the
            // wrapper's parameter type to equal the constructor's exactly.
            if (atom.Formal < 0) return expression.Length == 1 && Consume(atom, expression[0], expected);
            var formal = proof.Method.GetExtraData<MethodDefinition>("AsmResolverMethod")!.Signature!.ParameterTypes[atom.Formal];
            return SignatureComparer.Default.Equals(formal, expected) && Bind(atom, input);
        }

        bool Bind(Atom atom, Input input)
        {
            // A formal used in several places must read the same key each time, such as "arg:1"
            // twice; two captured expressions never share a key.
            if (arguments.TryGetValue(atom.Formal, out var bound)) return bound.Key == input.Key;
            arguments.Add(atom.Formal, input);
            return true;
        }
    }

    /// <summary>
    /// Matches only direct call rows whose target equals the method under signature comparison.
    /// </summary>
    private static bool Call(CilInstruction row, MethodDefinition method) =>
        row.OpCode.Code == CilCode.Call && row.Operand is IMethodDescriptor target && SignatureComparer.Default.Equals(method, target);

    /// <summary>True when the native path holds exactly two calls that bound the whole body.</summary>
    internal static bool IsTwoCallBody(IReadOnlyList<Instruction> path)
    {
        // Exactly two native call instructions, and WholeNative must accept the path bounded by
        // their addresses.
        var calls = path.Where(n => n.FlowControl == FlowControl.Call).ToArray();
        return calls.Length == 2 && WholeNative(path, calls[0].IP, calls[1].IP);
    }

    private static bool StablePrefix(CilMethodBody body, CilInstruction row)
    {
        // Constants of any kind are stable; argument and local loads must pass ReadInput against
        // their own declared type.
        if (row.IsLdcI4() || row.OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8) return true;
        var expected = row.IsLdloc() ? row.GetLocalVariable(body.LocalVariables).VariableType : row.IsLdarg() ? row.GetParameter(body.Owner!.Parameters).ParameterType : null;
        return expected != null && ReadInput(body, row, expected, out _);
    }

    /// <summary>
    /// Keys identify values for binding: "arg:i", "local:i", "literal:text" or "null".
    /// </summary>
    private static bool ReadInput(CilMethodBody body, CilInstruction load, TypeSignature expected, out Input input)
    {
        input = null!;
        string key;
        TypeSignature type;
        if (load.IsLdarg())
        {
            var p = load.GetParameter(body.Owner!.Parameters);
            type = p.ParameterType;
            key = "arg:" + p.Index;
            // The argument is rejected if the body ever stores to it or takes its address.
            if (body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S or CilCode.Starg or CilCode.Starg_S &&
                                           ReferenceEquals(r.GetParameter(body.Owner!.Parameters), p))) return false;
        }
        else if (load.IsLdloc())
        {
            var local = load.GetLocalVariable(body.LocalVariables);
            type = local.VariableType;
            key = "local:" + local.Index;
            // The local must be definitely assigned at this load and never have its address taken.
            if (!DefinedAt(body, local, load) || body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S &&
                                                 ReferenceEquals(r.GetLocalVariable(body.LocalVariables), local))) return false;
        }
        else if (load.OpCode.Code == CilCode.Ldstr)
        {
            /* Literals are already immutable, so the literal text itself identifies the input. */
            type = body.Owner!.DeclaringModule!.CorLibTypeFactory.String;
            key = "literal:" + load.Operand;
        }
        else if (load.OpCode.Code == CilCode.Ldnull && !expected.IsValueType)
        {
            /* Null observationally equals any rebuilt reference-typed constructed operand. */
            type = expected;
            key = "null";
        }
        else return false;
        // The value's type must equal the expected type, or be a reference type when object is
        // expected.
        if (!AcceptsReference(type, expected, body)) return false;
        input = new(load, key);
        return true;
    }

    /// <summary>
    /// Accepts a slice that takes no addresses and reads only definitely assigned locals. The type
    /// check covers only the result of its last row.
    /// </summary>
    private static bool Expression(CilMethodBody body, CilInstruction[] rows, TypeSignature expected)
    {
        if (rows.Length == 0 || rows.Any(r => r.IsLdloc() && !DefinedAt(body, r.GetLocalVariable(body.LocalVariables), r) ||
                                              r.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S or CilCode.Ldloca or CilCode.Ldloca_S)) return false;
        var root = rows[^1];
        TypeSignature? resultType = null;
        // Only box, call, field load and newarr roots give a result type; any other root is
        // rejected.
        if (root.OpCode.Code is CilCode.Box) resultType = body.Owner!.DeclaringModule!.CorLibTypeFactory.Object;
        else if (root.OpCode.Code is CilCode.Call or CilCode.Callvirt && root.Operand is IMethodDescriptor m) resultType = m.Signature?.ReturnType;
        else if (root.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld && root.Operand is IFieldDescriptor f) resultType = f.Signature?.FieldType;
        /* CIL array allocations produce references. */
        else if (root.OpCode.Code is CilCode.Newarr && root.Operand is ITypeDefOrRef arrayElementType)
            resultType = arrayElementType.ToTypeSignature(body.Owner!.DeclaringModule?.RuntimeContext).MakeSzArrayType();
        return resultType != null && AcceptsReference(resultType, expected, body);
    }

    /// <summary>
    /// Value types never widen to object here, so a boxing conversion is admitted only through an
    /// explicit box root in Expression.
    /// </summary>
    private static bool AcceptsReference(TypeSignature actual, TypeSignature expected, CilMethodBody body)
    {
        if (SignatureComparer.Default.Equals(actual, expected)) return true;
        if (!SignatureComparer.Default.Equals(expected, body.Owner!.DeclaringModule!.CorLibTypeFactory.Object)) return false;
        // Besides exact equality, only these reference element types and reference-typed generic
        // instances are accepted for an object parameter.
        return actual.ElementType is ElementType.String or ElementType.Class or ElementType.Array or ElementType.Object or ElementType.SzArray ||
            actual is GenericInstanceTypeSignature { IsValueType: false };
    }

    /// <summary>
    /// A depth-first walk from the entry that fails if any path reaches the load without passing a
    /// store to the local. It also fails on a label that does not resolve, and returns true when
    /// the load is unreachable.
    /// </summary>
    private static bool DefinedAt(CilMethodBody body, CilLocalVariable local, CilInstruction load)
    {
        var rows = body.Instructions;
        var pending = new Stack<int>();
        var seen = new HashSet<int>();
        pending.Push(0);
        while (pending.Count != 0)
        {
            var i = pending.Pop();
            if (i < 0 || i >= rows.Count || !seen.Add(i)) continue;
            var row = rows[i];
            // A store to the local ends that path, since it is assigned from there on.
            if (!ReferenceEquals(row, load) && row.IsStloc() && ReferenceEquals(row.GetLocalVariable(body.LocalVariables), local)) continue;
            if (ReferenceEquals(row, load)) return false;
            if (row.OpCode.FlowControl is CilFlowControl.Return or CilFlowControl.Throw) continue;
            var labels = row.Operand is ICilLabel l ? new[] { l } : row.Operand as IEnumerable<ICilLabel> ?? [];
            foreach (var label in labels)
            {
                if (label is not CilInstructionLabel { Instruction: { } target }) return false;
                var next = rows.IndexOf(target);
                if (next < 0) return false;
                pending.Push(next);
            }
            // Every row except an unconditional branch also falls through to the next row.
            if (row.OpCode.FlowControl != CilFlowControl.Branch) pending.Push(i + 1);
        }
        return true;
    }

    /// <summary>
    /// Replaces the removed range with the captured evaluations, the moved prefix, the wrapper
    /// arguments and the wrapper call.
    /// </summary>
    private static void Apply(CilMethodBody body, Plan plan)
    {
        var replacement = new List<CilInstruction>();
        /* When any argument is captured, evaluate every constructor expression into its local first,
         * then replay the moved prefix and the wrapper's arguments before the wrapper call. */
        if (plan.Construction.Any(a => a.Capture != null)) foreach (var atom in plan.Construction)
        {
            // Captured local types are imported into the body's module before the locals are
            // added.
            atom.Capture!.VariableType = body.Owner!.DeclaringModule!.DefaultImporter.ImportTypeSignature(atom.Capture.VariableType);
            body.LocalVariables.Add(atom.Capture);
            // Fresh copies of the original rows are emitted; the originals are removed below.
            replacement.AddRange(atom.Evaluation!.Select(r => new CilInstruction(r.OpCode, r.Operand)));
        }
        // Stored in reverse because the last evaluated argument is on top of the stack: with
        // arguments a and b, b is stored first, then a.
        if (plan.Construction.Any(a => a.Capture != null)) foreach (var atom in Enumerable.Reverse(plan.Construction))
            replacement.Add(new CilInstruction(CilOpCodes.Stloc, atom.Capture));
        replacement.AddRange(plan.Prefix.Select(r => new CilInstruction(r.OpCode, r.Operand)));
        // Argument loads are copied from each bound input, so a captured argument becomes an ldloc
        // of its new local.
        replacement.AddRange(plan.Arguments.Select(a => new CilInstruction(a.Load.OpCode, a.Load.Operand)));
        // The wrapper's definition is imported into the caller's module.
        replacement.Add(new CilInstruction(CilOpCodes.Call, body.Owner!.DeclaringModule!.DefaultImporter.ImportMethod(plan.Proof.Method.GetExtraData<MethodDefinition>("AsmResolverMethod")!)));
        // The first replacement row is written into the existing start instruction, keeping labels
        // that point at it valid.
        var first = body.Instructions[plan.Start];
        first.OpCode = replacement[0].OpCode;
        first.Operand = replacement[0].Operand;
        // Removal runs downward from End to Start + 1 so that indices still to be removed do not
        // shift.
        for (var i = plan.End; i > plan.Start; i--) body.Instructions.RemoveAt(i);
        for (var i = 1; i < replacement.Count; i++) body.Instructions.Insert(plan.Start + i, replacement[i]);
        int stack;
        // ComputeMaxStack(true) is tried first, and MaxStackBound.Compute is used if it throws.
        try { stack = body.ComputeMaxStack(true); }
        catch (Exception) { stack = MaxStackBound.Compute(body); }
        /* Fall back to a conservative bound when the stack analysis fails, and never shrink the
         * declared bound. */
        if (stack > body.MaxStack) body.MaxStack = stack;
    }

    /// <summary>A wrapper formal index, or -1 with a constant, or -2 for the constructed aggregate.</summary>
    internal sealed record Atom(int Formal, object? Constant = null);

    /// <summary>
    /// Aggregate is the helper parameter index that receives the struct, Extent its inline byte
    /// size, and NonNullFormal -1 when the wrapper has no precondition.
    /// </summary>
    internal sealed record Proof(MethodAnalysisContext Method, MethodAnalysisContext Constructor, MethodAnalysisContext Helper,
        int Aggregate, int Extent, Atom[] Construction, Atom[] Consumption, int NonNullFormal = -1);

    /// <summary>
    /// Key decides binding equality; Evaluation and Capture are set only for arguments stored into
    /// new locals.
    /// </summary>
    private sealed record Input(CilInstruction Load, string Key, CilInstruction[]? Evaluation = null, CilLocalVariable? Capture = null);

    /// <summary>
    /// Start and End index body.Instructions. Arguments are in wrapper parameter order;
    /// Construction is in constructor argument order.
    /// </summary>
    private sealed record Plan(Proof Proof, int Start, int End, Input[] Arguments, Input[] Construction, CilInstruction[] Prefix);

    /// <summary>
    /// Facts about one caller's native code: every near call target mapped to the addresses of all
    /// its call sites.
    /// </summary>
    private sealed class NativeFacts(IReadOnlyList<Instruction> native)
    {
        private readonly IReadOnlyList<Instruction> rows = native;
        private readonly Dictionary<ulong, ulong[]> calls = native.Where(n => n.FlowControl == FlowControl.Call && n.IsCallNear).GroupBy(n => n.NearBranchTarget)
            .ToDictionary(g => g.Key, g => g.Select(n => n.IP).ToArray());
        /// <summary>
        /// Outcomes memoized per constructor pointer, helper pointer, extent and aggregate slot.
        /// </summary>
        private readonly Dictionary<(ulong, ulong, int, int), (bool Proved, string Reason)> memo = new();

        /// <summary>Proves the constructor/helper call pair once per key and memoizes the outcome.</summary>
        internal bool Prove(Proof proof, out string reason)
        {
            // Proofs that share this key share one outcome, so several wrappers over the same pair
            // are proved once per caller.
            var key = (proof.Constructor.UnderlyingPointer, proof.Helper.UnderlyingPointer, proof.Extent, proof.Aggregate);
            if (!memo.TryGetValue(key, out var result))
            {
                var value = false;
                reason = "unique-native-calls";
                // The constructor and the helper must each be called exactly once in the caller's
                // native code; otherwise the unique-call reason is cached as a failure.
                if (calls.TryGetValue(key.Item1, out var first) && first.Length == 1 &&
                    calls.TryGetValue(key.Item2, out var second) && second.Length == 1)
                    value = FrameworkConstructedArgumentCopy.Prove(rows, first[0], second[0], proof.Extent, proof.Aggregate, out reason,
                        proof.Constructor.Parameters.Count + 2, proof.Helper.Parameters.Count + 1) != null;
                result = (value, reason);
                memo.Add(key, result);
            }
            reason = result.Reason;
            return result.Proved;
        }
    }

}
