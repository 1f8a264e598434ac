/*
 * Restores calls to methods whose bodies appear inlined in other methods, one module at a time.
 * The main pass builds a caller graph from method operands, then indexes anchor candidates taken
 * from each body's current version. It scans bodies from smallest to largest for anchor
 * instructions. For each hit, it briefly applies the candidate's recorded callee version, tries
 * recovery at one or more start rows, and then restores the callee. A success adds a caller edge,
 * re-indexes the caller and restarts its scan. Two later passes, for base-class overrides and
 * scalar generic aliases, reuse the same caller graph. Every pass skips a callee that already
 * reaches the caller, so no call cycle is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Recovers calls that were inlined: searches each body for the logical form
/// of another method in the module and restores the call to that method.
/// </summary>
internal static partial class InverseInliningRecovery
{
    internal static void Run(IEnumerable<ModuleDefinition> modules, RuntimeContext? runtime = null, IEnumerable<Cpp2IL.Core.Model.Contexts.MethodAnalysisContext>? sources = null, IReadOnlyDictionary<CilInstruction, MethodDefinition>? provenOrigins = null, RunStatistics? statistics = null)
    {
        // When provenOrigins is supplied, sources is not read at all.
        var origins = provenOrigins ?? InlineThrowOrigin.Read(sources);
        foreach (var module in modules)
        {
            var runStart = PerfStats.Enabled ? PerfStats.Snapshot.Take() : default;
            // Includes methods without bodies, so definitions can map a full name to several
            // definitions, such as duplicates.
            var methods = module.GetAllTypes().SelectMany(t => t.Methods).ToArray();
            var definitions = methods
                .GroupBy(m => m.FullName)
                .ToDictionary(g => g.Key, g => g.ToArray());
            var bodyMethods = methods.Where(m => m.CilMethodBody is not null).ToArray();
            // Keeps only full names that occur once among methods with bodies, so each referenced
            // name resolves to exactly one callee for the caller graph.
            var byName = bodyMethods.GroupBy(m => m.FullName)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single());
            // Maps each callee to the bodies that reference it. Any method-descriptor operand
            // counts, not only call instructions.
            var callers = bodyMethods.ToDictionary(m => m, _ => new HashSet<MethodDefinition>());
            foreach (var method in bodyMethods)
                foreach (var reference in method.CilMethodBody!.Instructions.Select(r => r.Operand).OfType<IMethodDescriptor>())
                    if (byName.TryGetValue(reference.FullName, out var callee))
                        callers[callee].Add(method);
            // Remember the current version of each body so a trial can apply
            // a candidate's version and revert after the attempt. Do not
            // precompute all matches: changing a body changes the search space.
            var currentVersions = new Dictionary<MethodDefinition, BodyVersion>();
            // Buckets of candidates keyed by the string from Key. Buckets are only ever added to,
            // so candidates built from older body versions stay indexed.
            var anchors = new Dictionary<string, CandidateIndex>();
            // Each refresh passes a new sequence number to Candidates.
            var candidateSequence = 0;
            // Counts the attempt, then tries recovery with the candidate version's logical rows
            // against the caller's current row snapshot.
            bool recover(CilMethodBody body, CilInstruction[] rows, int start, MethodDefinition callee, BodyVersion version){if (statistics is not null) statistics.MatchAttempts++; return TryRecoverCore(body, callee, start, runtime, origins, true, statistics, version, false, version.LogicalRows, rows);}
            // Replaces the method's current version and indexes its candidates. Candidates from
            // the replaced version remain in their buckets with their own version.
            void refresh(MethodDefinition method){currentVersions[method] = new(method.CilMethodBody!, definitions, statistics); foreach (var c in Candidates(currentVersions[method], candidateSequence++)) { if (!anchors.TryGetValue(c.Key, out var bucket)) { bucket = new(); anchors.Add(c.Key, bucket); } bucket.Add(c); }}
            foreach (var method in bodyMethods)
                refresh(method);
            // Processes bodies in ascending instruction count, so smaller bodies are rewritten
            // before larger ones that may contain them.
            foreach (var body in bodyMethods.Select(m => m.CilMethodBody!).OrderBy(b => b.Instructions.Count))
            {
                // Skips bodies with exception handlers and async bodies in every pass of this
                // class.
                if (body.ExceptionHandlers.Count > 0 || AsyncBody(body.Owner))
                    continue;
                // A proof can merge a larger callee body. Snapshot each
                // iteration; reject and retry when that body contains us.
                var rows = Rows(body);
                // Ancestors depend only on the inline graph, which can change
                // only when a proof commits. Reuse until then: a landmark that
                // matches does not invalidate the cached graph.
                HashSet<MethodDefinition>? ancestors = null;
                // The loop counter can be reset to -1 inside, which restarts the scan at row 0
                // after the increment.
                for (var at = 0; at < rows.Length; at++)
                {
                    // Argument loads and local loads and stores are never used as anchors.
                    if (rows[at].IsLdarg() || rows[at].IsLdloc() || rows[at].IsStloc() || !anchors.TryGetValue(Key(rows[at])!, out var bucket))
                        continue;
                    foreach (var candidate in bucket.Find(rows, at))
                    {
                        if (statistics is not null) statistics.CandidateProbes++;
                        var callee = candidate.Method;
                        // Rejects self-recovery and any candidate whose MayMatch check fails at
                        // this row.
                        if (callee == body.Owner || !candidate.MayMatch(rows, at))
                            continue;
                        // The set is computed once per body and kept after a success. Adding the
                        // owner to callers[callee] cannot change the owner's ancestors, because
                        // the callee was checked not to be among them.
                        if (ancestors is null)
                        {
                            if (statistics is not null) statistics.ReachabilitySearches++;
                            ancestors = Ancestors(body.Owner!, callers);
                        }
                        // A callee among the owner's ancestors already reaches the owner through
                        // the graph, so restoring a call to it would form a cycle.
                        if (ancestors.Contains(callee))
                            continue;
                        var store = currentVersions[callee];
                        var version = candidate.Version;
                        // A candidate can hold an older version than the callee's current one. In
                        // that case the older version is applied for the trial only.
                        var changed = !ReferenceEquals(store, version);
                        bool recovered;
                        try
                        {
                            if (changed)
                            {
                                if (statistics is not null) statistics.VersionApplications += 1;
                                version.Apply(callee.CilMethodBody!);
                            }
                            // The first start aligns the candidate's anchor with this row: anchor
                            // row 12 and candidate.At 3 give start 9. Guarded candidates add
                            // further starts, and Any stops at the first success.
                            recovered = new[] { at - candidate.At }.Concat(candidate.Guard ? SeparatedGuardStarts(rows, callee, at, candidate.At) : Array.Empty<int>()).Any(start => recover(body, rows, start, callee, version));
                        }
                        finally { if (changed) { if (statistics is not null) statistics.VersionApplications += 1; store.Apply(callee.CilMethodBody!); } }
                        // After a success, the rows are stale. The code records the edge, rebuilds
                        // the owner's version and candidates, re-snapshots the rows and restarts
                        // from row 0. It breaks out because the bucket enumeration used the old
                        // rows.
                        if (recovered) { callers[callee].Add(body.Owner!); refresh(body.Owner!); rows = Rows(body); at = -1; break; }
                    }
                }
            }
            // Both follow-up passes update the same callers graph that the main pass filled.
            RunBaseOverrides(module, bodyMethods, definitions, callers, runtime, origins, statistics);
            RunScalarGenericAliases(bodyMethods, callers, runtime, origins, statistics);
            // The reported cost covers the whole module, including both follow-up passes.
            if (PerfStats.Enabled) PerfStats.Report("InverseInliningRecovery:" + module.Name, PerfStats.Snapshot.Take() - runStart);
        }
    }

    /// <summary>
    /// A recognised wrapper, with its single generic call and the number of argument loads before
    /// that call.
    /// </summary>
    sealed class ScalarGenericAlias
    {
        internal ScalarGenericAlias(MethodDefinition method, CilInstruction call, int callOffset){Method = method; Call = call; CallOffset = callOffset;}
        internal MethodDefinition Method {get;}
        internal CilInstruction Call {get;}
        internal int CallOffset {get;}
    }

    /// <summary>
    /// Returns an alias only for a static, non-generic, non-accessor, non-compiler-generated method
    /// with a plain signature and a scalar return. Its body, ignoring nops, must be only argument
    /// loads, one call or callvirt to a generic instantiation, then ret. Otherwise it returns null.
    /// </summary>
    static ScalarGenericAlias? ScalarGenericAliasBody(MethodDefinition method)
    {
        if (!method.IsStatic || method.IsConstructor || method.IsGetMethod || method.IsSetMethod || method.GenericParameters.Count != 0 || method.ImplAttributes != 0 || method.Signature is not { IncludeSentinel: false, SentinelParameterTypes.Count: 0, Attributes: 0 } signature || !ScalarAliasResult(signature.ReturnType) || method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body || CompilerGenerated(method))
            return null;
        // Every enclosing type must also be non-generic and not compiler-generated.
        for (var declaring = method.DeclaringType; declaring is not null; declaring = declaring.DeclaringType)
            if (declaring.GenericParameters.Count != 0 || CompilerGenerated(declaring))
                return null;
        CilInstruction? call = null;
        var argument = 0;
        var returned = false;
        // Example: ldarg.0, ldarg.1, call M<int>, ret gives argument 2. An argument load after the
        // call, a second call, or any instruction after ret rejects the body.
        foreach (var instruction in body.Instructions)
        {
            if (instruction.OpCode.Code == CilCode.Nop)
                continue;
            if (returned)
                return null;
            if (call is null && instruction.IsLdarg())
                argument++;
            else if (call is null && instruction.OpCode.Code is CilCode.Call or CilCode.Callvirt && instruction.Operand is MethodSpecification)
                call = instruction;
            else if (call is not null && instruction.OpCode.Code == CilCode.Ret)
                returned = true;
            else
                return null;
        }
        // The target's declared return type must be a method type parameter !!N with a valid
        // index, and every type argument must be scalar. The Nth argument must equal the wrapper's
        // return type, so T M<T>() used as M<int> fits a wrapper returning int.
        if (!returned || call?.Operand is not MethodSpecification target || target.Signature is not { } arguments || target.Method?.Signature?.ReturnType is not GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: var parameter and >= 0 } || parameter >= arguments.TypeArguments.Count || arguments.TypeArguments.Any(argument => !ScalarAliasResult(argument)) || !SignatureComparer.Default.Equals(arguments.TypeArguments[parameter], signature.ReturnType))
            return null;
        return new(method, call, argument);
    }

    /// <summary>
    /// Covers bool, char and the fixed-size integer and floating types. Native-sized integers and
    /// reference types are excluded.
    /// </summary>
    static bool ScalarAliasResult(TypeSignature type) => type.ElementType is ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8;

    static void RunScalarGenericAliases(MethodDefinition[] methods, Dictionary<MethodDefinition, HashSet<MethodDefinition>> callers, RuntimeContext? runtime, IReadOnlyDictionary<CilInstruction, MethodDefinition> origins, RunStatistics? statistics)
    {
        // A key produced by two wrappers is set to null and stays null, so an ambiguous call never
        // picks a wrapper.
        var bodies = new Dictionary<string, ScalarGenericAlias?>();
        foreach (var method in methods)
        {
            var alias = ScalarGenericAliasBody(method);
            if (alias is null)
                continue;
            var key = Key(alias.Call);
            if (bodies.ContainsKey(key))
                bodies[key] = null;
            else
                bodies.Add(key, alias);
        }
        foreach (var method in methods)
        {
            // These methods come from the body-bearing list built in Run.
            var body = method.CilMethodBody!;
            if (body.ExceptionHandlers.Count > 0 || AsyncBody(method))
                continue;
            HashSet<MethodDefinition>? ancestors = null;
            for (var index = 0; index < body.Instructions.Count; index++)
            {
                var instruction = body.Instructions[index];
                // Acts only on a generic-instantiation call whose key maps to one wrapper other
                // than this method, and whose target signature equals the wrapper's call target.
                if ((instruction.OpCode.Code is not (CilCode.Call or CilCode.Callvirt) || instruction.Operand is not MethodSpecification) || !bodies.TryGetValue(Key(instruction), out var alias) || alias is null || alias.Method == method || instruction.Operand is not IMethodDescriptor target || !SignatureComparer.Default.Equals((IMethodDescriptor)alias.Call.Operand!, target))
                    continue;
                if (statistics is not null)
                    statistics.CandidateProbes++;
                if (ancestors is null)
                {
                    if (statistics is not null)
                        statistics.ReachabilitySearches++;
                    ancestors = Ancestors(method, callers);
                }
                if (ancestors.Contains(alias.Method))
                    continue;
                // Uses the position in Rows, which can differ from the raw instruction index.
                // Subtracting CallOffset moves back to the first argument load: call row 5 with
                // offset 2 gives start 3.
                var call = Array.IndexOf(Rows(body), instruction);
                if (statistics is not null) statistics.MatchAttempts++;
                // On success the body changed, so the edge is recorded and the instruction scan
                // restarts from index 0.
                if (!TryRecoverCore(body, alias.Method, call - alias.CallOffset, runtime, origins, true, statistics))
                    continue;
                callers[alias.Method].Add(method);
                index = -1;
            }
        }
    }

    /// <summary>
    /// Collects every method that reaches target through the callers map, including target itself.
    /// Because of the Add check, each method is expanded once, so cycles terminate.
    /// </summary>
    static HashSet<MethodDefinition> Ancestors(MethodDefinition target, Dictionary<MethodDefinition, HashSet<MethodDefinition>> callers)
    {
        var result = new HashSet<MethodDefinition>();
        var stack = new Stack<MethodDefinition>();
        stack.Push(target);
        while (stack.Count > 0)
        {
            var method = stack.Pop();
            if (result.Add(method) && callers.TryGetValue(method, out var incoming))
                foreach (var caller in incoming)
                    stack.Push(caller);
        }
        return result;
    }

    /// <summary>
    /// True when an override can still exist: the method is virtual, not final, and its type is not
    /// sealed.
    /// </summary>
    static bool OpenVirtual(MethodDefinition method) => method.IsVirtual && !method.IsFinal && method.DeclaringType?.IsSealed != true;

    /// <summary>
    /// Each method is mapped to a base target when that target is open virtual, belongs to this
    /// module and passes Eligible. The target's body is then matched inside the override's own
    /// body.
    /// </summary>
    static void RunBaseOverrides(ModuleDefinition module, MethodDefinition[] methods, IReadOnlyDictionary<string, MethodDefinition[]> definitions, Dictionary<MethodDefinition, HashSet<MethodDefinition>> callers, RuntimeContext? runtime, IReadOnlyDictionary<CilInstruction, MethodDefinition> origins, RunStatistics? statistics)
    {
        var descriptors = new Dictionary<TypeDefinition, TypeDefinition?>();
        var stackValues = new Dictionary<TypeDefinition, bool>();
        var canonical = new Dictionary<MethodDefinition, MethodDefinition?>();
        var open = new Dictionary<MethodDefinition, bool>();
        foreach (var method in methods)
        {
            var start = BaseOverrideTarget(method, descriptors, stackValues);
            // Eligible is run once per target, and the assignment caches its result in open.
            if (start is not null && OpenVirtual(start) && start.DeclaringModule == module && (open.TryGetValue(start, out var proven) ? proven : open[start] = Eligible(start, statistics, true)))
                canonical[method] = start;
        }
        // Match the action body once: callees and versions do not depend on a
        // caller cohort.
        var matches = new Dictionary<MethodDefinition, Candidate>();
        // Anchors on the first logical row that is not an argument or local access and has no
        // label operand. A target without such a row gets no match and is skipped.
        foreach (var callee in canonical.Values.Distinct())
        {
            var version = new BodyVersion(callee.CilMethodBody!, definitions, statistics);
            var at = Array.FindIndex(version.LogicalRows, r => !r.IsLdarg() && !r.IsLdloc() && !r.IsStloc() && r.Operand is not ICilLabel);
            if (at >= 0)
                matches[callee] = new(callee, version, at, 0, false, 0, 0);
        }
        // Each proven override body absorbs the canonical body from its own
        // caller graph, keeping the initially matched canonical version
        // logically stable as unrelated subclasses are processed.
        foreach (var entry in canonical.OrderBy(pair => pair.Key.CilMethodBody!.Instructions.Count))
        {
            var caller = entry.Key;
            var callee = entry.Value;
            if (!matches.TryGetValue(callee!, out var match))
                continue;
            var callerBody = caller.CilMethodBody!;
            if (callerBody is null || callerBody.ExceptionHandlers.Count > 0 || AsyncBody(caller))
                continue;
            var calleeRows = Rows(callerBody);
            var signature = Key(match.Version.LogicalRows[match.At]);
            HashSet<MethodDefinition>? ancestors = null;
            // This loop can also be reset to -1 to rescan, and ancestors stays cached for the same
            // reason as in the main pass.
            for (var at = 0; at < calleeRows.Length; at++)
            {
                // Needs the same anchor key as the matched row, and MayMatch must accept this
                // position.
                if (Key(calleeRows[at]) != signature || !match.MayMatch(calleeRows, at))
                    continue;
                if (statistics is not null)
                    statistics.CandidateProbes++;
                if (ancestors is null)
                {
                    if (statistics is not null)
                        statistics.ReachabilitySearches++;
                    ancestors = Ancestors(caller, callers);
                }
                if (ancestors.Contains(callee!))
                    continue;
                // If the callee's body no longer equals the matched version, its current form is
                // captured in trial, the matched version is applied, and the captured form is
                // restored afterwards.
                var sameVersion = Rows(callee.CilMethodBody!).SequenceEqual(match.Version.LogicalRows);
                // Snapshot the current body so it can be restored after the trial.
                var trial = sameVersion ? null : new BodyVersion(callee.CilMethodBody!, definitions, statistics);
                try
                {
                    if (!sameVersion)
                    {
                        if (statistics is not null)
                            statistics.VersionApplications++;
                        match.Version.Apply(callee.CilMethodBody!);
                    }
                    if (statistics is not null) statistics.MatchAttempts++;
                    // A continue inside the try still runs the finally, so a failed trial also
                    // restores the callee.
                    if (!TryRecoverCore(callerBody, callee, at - match.At, runtime, origins, true, statistics, match.Version, true))
                        continue;
                    callers[callee].Add(caller);
                    // One proven motif may merge several sibling candidates
                    // into the same body; resume the scan from the start.
                    calleeRows = Rows(callerBody);
                    // One success can merge several sibling occurrences into this body, so the
                    // scan re-snapshots the rows and restarts.
                    at = -1;
                }
                finally
                {
                    if (trial is not null)
                    {
                        if (statistics is not null)
                            statistics.VersionApplications++;
                        trial.Apply(callee.CilMethodBody!);
                    }
                }
            }
        }
    }
}
