/*
 * Captures, for a method whose calls go to static, non-generic managed targets, which of its
 * native stack-frame regions each call writes through pointer arguments or a hidden return buffer.
 * The captured results become per-call output descriptors. Capture checks each call site by
 * joining the native instructions with the control-flow graph rows that share the call's address.
 * It bounds and checks each callee's native body, then hands per-argument footprint proofs to
 * NativePrivateFrameCalls. FrameClobbers runs a separate proof through NativeFrameCallFootprints
 * for what the calls clobber, and caches callee bodies per application in a weak table. Results
 * exist only when every needed proof succeeds; otherwise null is returned.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Holds the result of one successful Capture, filled only from inside Capture.
/// </summary>
internal sealed class AggregateCallOutputs
{
    /// <summary>
    /// Keyed by the graph's call instruction. Each entry describes the native target and the frame
    /// regions that call writes or outputs.
    /// </summary>
    internal readonly Dictionary<ISIL.Instruction, Call> Calls = [];
    /// <summary>
    /// Native instruction address mapped to the frame offset it reads.
    /// NativePrivateFrameCalls.Prove reports these through a callback.
    /// </summary>
    internal readonly Dictionary<ulong, long> FrameReads = [];
    /// <summary>
    /// Integer argument registers in positional order. Argument i of a call (counting a hidden
    /// return buffer as argument 0) is read from Args[i], so at most four register arguments are
    /// modelled.
    /// </summary>
    static readonly Register[] Args = [Register.RCX, Register.RDX, Register.R8, Register.R9];

    /// <summary>
    /// Operand is the index into the call instruction's operands that receives the value.
    /// NeedsInput is set when the callee is not proven to initialize the whole region, so its
    /// earlier contents still matter.
    /// </summary>
    internal sealed record Output(ISIL.Instruction Call, int Operand, long Offset, int Width, TypeAnalysisContext Type,
        bool ReturnValue = false, bool NeedsInput = false);

    /// <summary>
    /// Pointees carries the proven regions from NativePrivateFrameCalls, kept alongside the derived
    /// writes and outputs.
    /// </summary>
    internal sealed record Call(MethodAnalysisContext Target,
        IReadOnlyList<(long Offset, int Width)> Writes,
        IReadOnlyList<Output> Outputs,
        IReadOnlyList<NativePrivateFrameCalls.Region>? Pointees = null);

    /// <summary>
    /// Code stays null when a body could not be bounded, so failed fetches are cached too.
    /// </summary>
    private sealed record NativeBody(Instruction[] Code);

    private sealed class NativeBodies
    {
        /// <summary>
        /// Sorted method entry addresses, built once on first use. Fetch binary-searches them to
        /// find the next entry after a body's start.
        /// </summary>
        internal readonly Lazy<ulong[]> Entries;
        /// <summary>
        /// Concurrent because the instance is shared by every method of one application through
        /// FrameBodies.
        /// </summary>
        internal readonly ConcurrentDictionary<ulong, NativeBody> Bodies = new();

        public NativeBodies(ApplicationAnalysisContext app) =>
            Entries = new(() => app.MethodsByAddress.Keys.OrderBy(p => p).ToArray());
    }

    /// <summary>
    /// Ties the body cache to the application's lifetime without keeping the application alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, NativeBodies> FrameBodies = new();

    /// <summary>
    /// Returns, per call address, the frame ranges a call may clobber. Returns null when the method
    /// is not eligible or the proof fails. When frameHomes is given, it is filled with the frame
    /// offsets found for registers at each instruction, and it is cleared on failure.
    /// </summary>
    internal static IReadOnlyDictionary<ulong, IReadOnlyList<NativeFrameCallFootprints.Range>>? FrameClobbers(
        MethodAnalysisContext method, IReadOnlyList<Instruction> native,
        Dictionary<(ulong, Register), long>? frameHomes = null)
    {
        var cfg = method.ControlFlowGraph;
        // Bails out early unless the graph has no exceptional entries, contains a call, represents
        // every native call, and has at least one positive-width access to a frame-offset local.
        // Without such an access there is nothing to clobber.
        if (cfg == null || cfg.ExceptionalEntries is not { Count: 0 } ||
            !cfg.Instructions.Any(row => row.IsCall) ||
            !NativeFrameCallFootprints.CallsRepresented(cfg, native) ||
            !method.FrameAccessWidths.Any(p =>
                p.Value > 0 && p.Key.Item2 < p.Key.Item1.Operands.Count &&
                p.Key.Item1.Operands[p.Key.Item2] is LocalVariable local &&
                MemoryValueModel.TryGetFrameOffset(local, out _)))
            return null;
        // The per-call dictionaries below are local to this invocation. Only raw bodies are shared
        // across methods.
        var shared = FrameBodies.GetValue(method.AppContext, app => new(app));
        var bodies = new Dictionary<ulong, Instruction[]>();
        var areas = new Dictionary<ulong, int?>();
        var proofs = new Dictionary<(ulong, Register), NativeFrameCallFootprints.Contract>();
        var active = new HashSet<(ulong, Register)>();
        // Two-level lookup: a local dictionary first, then the shared concurrent cache, which
        // calls Fetch at most once per pointer for a given cache entry.
        Instruction[]? Body(ulong pointer)
        {
            if (bodies.TryGetValue(pointer, out var cached)) return cached;
            return bodies[pointer] = shared.Bodies.GetOrAdd(pointer, p => new(Fetch(p))).Code;
        }

        // Bounds a callee's native code. It uses the unwind range when one exists; otherwise it
        // decodes a fixed 2048-byte window and cuts it at the first return. Any doubt yields null.
        Instruction[]? Fetch(ulong pointer)
        {
            var binary = method.AppContext.Binary;
            Instruction[] body;
            if (NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var start, out var end))
            {
                // The unwind range must start exactly at the pointer and span at most 65536 bytes.
                // It must also pass the stricter ownership lookup and lie wholly within
                // file-backed raw data, or the raw slice could run past the file.
                if (start != pointer || end <= start || end - start > 2048 * 32 ||
                    !NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out _, out _, true) ||
                    !binary.IsFileBackedData(start, checked((int)(end - start))) ||
                    !binary.TryMapVirtualAddressToRaw(start, out var offset) || offset < 0 ||
                    offset > binary.RawLength - (long)(end - start))
                    return null;
                body = X86Utils.Disassemble(
                    binary.GetRawBinaryContent().Slice((int)offset, checked((int)(end - start))).ToArray(), start,
                    false).ToArray();
            }
            else
            {
                // Without unwind data, the whole 2048-byte window must be file-backed and inside
                // the raw image before it is decoded.
                if (!binary.IsFileBackedData(pointer, 32 * 64) ||
                    !binary.TryMapVirtualAddressToRaw(pointer, out var offset) || offset < 0 ||
                    offset > binary.RawLength - (32L * 64))
                    return null;
                var decoded = X86Utils.Disassemble(
                    binary.GetRawBinaryContent().Slice((int)offset, 32 * 64).ToArray(), pointer, false).ToArray();
                var index = Array.FindIndex(decoded, n => n.FlowControl == FlowControl.Return);
                if (index < 0) return null;
                // Keeps instructions up to and including the first return. A function whose code
                // continues past an early return is therefore truncated at that point.
                body = decoded.Take(index + 1).ToArray();
            }
            // Finds the first known entry after the pointer. An exact hit steps one past itself,
            // and a miss uses the insertion point. For example, with entries 0x1000, 0x1040,
            // 0x1100 and pointer 0x1000, location becomes 1. A body ending at 0x1050 is then
            // rejected because 0x1040 lies inside it.
            var entries = shared.Entries.Value;
            var location = Array.BinarySearch(entries, pointer);
            location = location < 0 ? ~location : location + 1;
            if (body.Length == 0 || location < entries.Length && entries[location] < body[^1].NextIP ||
                !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, pointer,
                    checked((int)(body[^1].NextIP - pointer))))
                return null;
            return body;
        }

        // Memoized native argument-area size of a callee, null when its body is unavailable.
        int? Area(ulong pointer)
        {
            if (!areas.TryGetValue(pointer, out var found))
            {
                var body = Body(pointer);
                areas[pointer] = found = body is null ? null : NativeFrameCallFootprints.ArgumentArea(body);
            }

            return found;
        }

        // Argument slot count for a direct rel32 call; other call forms give null. If every
        // managed candidate at the target is an unmodified, non-generic definition, it takes the
        // largest count. That count is parameters plus one for this, one for an oversized return
        // buffer, and one more. An instance method with two parameters gives 2+1+0+1 = 4.
        // Otherwise it falls back to the native analysis.
        int? CallArea(Instruction n)
        {
            if (n.Code != Code.Call_rel32_64) return null;
            if (method.AppContext.MethodsByAddress.TryGetValue(n.NearBranchTarget, out var targets) &&
                targets.Count > 0 &&
                targets.All(c => CallFrameOutputRecovery.HasOriginalSignature(c) &&
                                 c.Definition!.MethodPointer == n.NearBranchTarget &&
                                 c.UnderlyingPointer == n.NearBranchTarget && c is not ConcreteGenericMethodAnalysisContext &&
                                 c.GenericParameters.Count == 0 && c.DeclaringType is not GenericInstanceTypeAnalysisContext &&
                                 c.DeclaringType?.GenericParameters.Count == 0))
                return targets.Max(c => c.Parameters.Count + (c.IsStatic ? 0 : 1) +
                                        (X64CallingConventionResolver.IsReturningAnOversizedStructure(c) ? 1 : 0) + 1);
            return Area(n.NearBranchTarget);
        }

        // Memoized by target and register, including null results. Results of a branch cut off by
        // the guard below are not stored.
        NativeFrameCallFootprints.Contract? ProveTargetContract(ulong pointer, Register register)
        {
            var key = (pointer, register);
            if (proofs.TryGetValue(key, out var found)) return found;
            // Recursive native calls refer back to a contract still being
            // established; finish that branch conservatively instead of
            // recursing until the host process runs out of stack.
            if (active.Count >= 16 || !active.Add(key)) return null;
            try
            {
                var body = Body(pointer);
                // Passes CallContract back in, so a callee's own direct calls are proven with the
                // same machinery, recursively.
                return proofs[key] = body is null ? null :
                    NativeFrameCallFootprints.Argument(body, register, CallContract);
            }
            finally
            {
                // Removing the key on exit lets the same pair be proven again along a different,
                // non-cyclic path.
                active.Remove(key);
            }
        }

        // Combines the contracts of every register passed to a direct call into one contract. Any
        // unprovable register, or two registers returning different addresses, rejects the whole
        // call.
        NativeFrameCallFootprints.Contract? CallContract(Instruction n, IReadOnlyCollection<Register> passed)
        {
            // The callee's natively measured area may not exceed the larger of 4 and the
            // caller-side slot count. This keeps a callee from reading stack beyond what the call
            // site is known to provide.
            if (n.Code != Code.Call_rel32_64 || Area(n.NearBranchTarget) is not { } childArea ||
                CallArea(n) is not { } argumentArea || childArea > Math.Max(4, argumentArea))
                return null;
            List<NativeFrameCallFootprints.Access> nested = [];
            var returned = Register.None;
            foreach (var register in passed)
            {
                var result = ProveTargetContract(n.NearBranchTarget, register);
                if (result is null) return null;
                nested.AddRange(result.Accesses);
                if (result.ReturnedAddress != Register.None)
                {
                    // The call can return at most one argument address. Agreement is required so
                    // the caller knows which register the returned pointer came from.
                    if (returned != Register.None && returned != result.ReturnedAddress) return null;
                    returned = result.ReturnedAddress;
                }
            }

            return new NativeFrameCallFootprints.Contract(argumentArea, nested, returned);
        }

        // Runs the proof over the analysed method's own instructions. The callback records, per
        // instruction address, which frame offset each register holds.
        var clobbers = NativeFrameCallFootprints.Prove(native, [], CallArea, CallContract, (n, homes) =>
        {
            if (frameHomes != null)
                foreach (var (frame, afferent) in homes)
                    frameHomes[(n.IP, frame)] = afferent;
        });
        // A failed proof must not leave partial homes behind for the caller to use.
        if (clobbers is null)
            frameHomes?.Clear();
        return clobbers;
    }

    // Every candidate at one address must agree on being static, on its
    // return type and on memberwise-compatible parameters.
    internal static MethodAnalysisContext? CarrierContract(
        IReadOnlyList<MethodAnalysisContext> candidates, Func<MethodAnalysisContext, bool> original)
    {
        // Rejects empty lists and any list with a candidate that fails the caller-supplied
        // originality test.
        if (candidates.Count == 0 || candidates.Any(candidate => !original(candidate))) return null;
        var first = candidates[0];
        if (candidates.Count == 1) return first;
        // With several candidates, the first is returned as representative only if every other one
        // matches it. Return types are compared by reference, and parameters pairwise with
        // SameCarrier.
        return candidates.All(candidate =>
            candidate.IsStatic == first.IsStatic &&
            candidate.ReturnType == first.ReturnType &&
            candidate.Parameters.Count == first.Parameters.Count &&
            candidate.Parameters.Zip(first.Parameters,
                    (a, b) => SameCarrier(a.ParameterType, b.ParameterType))
                .All(same => same)) ? first : null;
    }

    /// <summary>
    /// Two parameter types carry values the same way if they are identical, both by-ref to the same
    /// element type, or aggregates with equal field counts, offsets, widths and leaf field types. A
    /// type without an aggregate layout matches only itself.
    /// </summary>
    private static bool SameCarrier(TypeAnalysisContext a, TypeAnalysisContext b)
    {
        if (a == b) return true;
        if (a is ByRefTypeAnalysisContext || b is ByRefTypeAnalysisContext)
            return a is ByRefTypeAnalysisContext x && b is ByRefTypeAnalysisContext y &&
                       x.ElementType == y.ElementType;
        var first = AggregateValueModel.Fields(a);
        var second = AggregateValueModel.Fields(b);
        return first != null && second != null && first.Length == second.Length &&
               first.Zip(second).All(p => p.First.Offset == p.Second.Offset &&
                                            p.First.Width == p.Second.Width &&
                                            p.First.Path[^1].FieldType == p.Second.Path[^1].FieldType);
    }

    /// <summary>
    /// Looks up the candidates registered at a native address. The result is null when there are
    /// none or they disagree.
    /// </summary>
    internal static MethodAnalysisContext? CarrierContract(MethodAnalysisContext context, ulong address) =>
        context.AppContext.MethodsByAddress.TryGetValue(address, out var candidates)
            ? CarrierContract(candidates, candidate => Original(candidate, address))
            : null;

    /// <summary>
    /// Accepts only static, non-generic methods with fewer than four parameters whose pointer and
    /// definition pointer both equal the address. Neither the method nor any parameter may carry
    /// override attributes or types, so the signature is exactly the declared one.
    /// </summary>
    static bool Original(MethodAnalysisContext target, ulong address) =>
        target.Definition is not null &&
        target is { IsStatic: true, UnderlyingPointer: var pointer } &&
        pointer == address && target.Definition.MethodPointer == address &&
        target.Parameters.Count < 4 && target.OverrideAttributes == null && target.OverrideReturnType == null &&
        target.OverrideImplAttributes == null && target is not ConcreteGenericMethodAnalysisContext &&
        target.GenericParameters.Count == 0 && target.DeclaringType is not GenericInstanceTypeAnalysisContext &&
        target.DeclaringType?.GenericParameters.Count == 0 &&
        target.Parameters.All(p =>
            p.Definition is not null && p.OverrideAttributes == null && p.OverrideParameterType == null);

    /// <summary>
    /// Requires the analysed method itself to pass Original at its own pointer, with only
    /// primitive-width parameters. Refusal, if given, receives a short reason for some rejected
    /// call sites.
    /// </summary>
    internal static AggregateCallOutputs? Capture(MethodAnalysisContext method, IReadOnlyList<Instruction> native,
        Action<string>? refusal = null)
    {
        var cfg = method.ControlFlowGraph;
        if (!Original(method, method.UnderlyingPointer) || !method.Parameters.All(p => AggregateValueModel.PrimitiveWidth(p.ParameterType.Type) > 0))
            return null;
        // The retained control-flow graph can contain one model row for each
        // SSA operand of an instruction.  Exact call-site identity is the
        // native instruction address; every duplicate row carries the same
        // instruction.  Without that de-duplication only the last operand row
        // for each call survives and the cross-graph join becomes empty.
        var rows = cfg.Instructions.Where(r => r.Address != 0)
            .GroupBy(r => r.Address)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Memoizes pointee proofs per target, register and width, including failures.
        AggregateCallOutputs result = new();
        var footprints = new Dictionary<(MethodAnalysisContext, Register, int), NativePointeeFootprint.Proof?>();
        // Native call address mapped to its graph row and chosen target, filled by NativeTarget.
        // The loop after the proof reads it back for every proven call.
        var descriptors = new Dictionary<ulong, (ISIL.Instruction, MethodAnalysisContext)>();
        // Scans at most 192 instructions within 2048 bytes of the target's entry, ending at the
        // first return. The scan returns null if no return is found.
        List<Instruction>? Body(MethodAnalysisContext target)
        {
            var pointer = target.UnderlyingPointer;
            var body = X86Utils.Iterate(target).Take(192).TakeWhile(n =>
                n.IP - pointer < 2048).ToList();
            var end = body.FindIndex(n => n.FlowControl == FlowControl.Return);
            if (end < 0) return null;
            body = body.Take(end + 1).ToList();
            // Another method's entry inside the body means the range is not the target's alone.
            if (method.AppContext.MethodsByAddress.Keys.Any(p => p > pointer && p < body[^1].NextIP) ||
                body.Any(n => n.FlowControl == FlowControl.Call) &&
                !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, target.UnderlyingPointer,
                    checked((int)(body[^1].NextIP - target.UnderlyingPointer))))
                return null;
            return body;
        }

        // For calls made inside a callee, returns the size of an oversized return buffer the
        // nested target fully initializes. The size must match the return type's total field width
        // and the target's return-write summary.
        int? ReturnArea(Instruction n)
        {
            if (CarrierContract(method, n.NearBranchTarget) is not { } target ||
                !target.Parameters.All(p => AggregateValueModel.PrimitiveWidth(p.ParameterType.Type) > 0) ||
                AggregateValueModel.Fields(target.ReturnType) is not { } fields ||
                NativeReturnWriteSummary.GetProof(method.AppContext, target.UnderlyingPointer) is not { } summary ||
                summary.Extent != fields.Sum(f => f.Width) || !summary.Matches(method.AppContext))
                return null;
            var body = X86Utils.Iterate(target).Take(192).TakeWhile(i =>
                i.IP - target.UnderlyingPointer < 2048).ToList();
            var end = body.FindIndex(i => i.FlowControl == FlowControl.Return);
            // The nested target may itself make no provable calls (the callback yields null), and
            // it must initialize every byte of the buffer addressed by the first argument
            // register.
            return end >= 0 && NativePointeeFootprint.Prove(body.Take(end + 1).ToArray(), Args[0], summary.Extent,
                _ => null, null, true) is { Initializes: true }
                ? summary.Extent
                : null;
        }

        // Builds the register-to-size map of pointer arguments the target may dereference, then
        // proves how the target uses the requested register. Register default with width 0 in
        // effect only asks whether the body can be proven at all.
        NativePointeeFootprint.Proof? Proof(MethodAnalysisContext target, Register register, int width)
        {
            if (footprints.TryGetValue((target, register, width), out var found))
                return found;
            var body = Body(target);
            if (body is null) return footprints[(target, register, width)] = null;
            Dictionary<Register, int> pointees = new();
            // An oversized return takes the first register, shifting every declared parameter one
            // register later.
            var firstStack = X64CallingConventionResolver.IsReturningAnOversizedStructure(target) ? 1 : 0;
            if (firstStack > 0 && AggregateValueModel.Fields(target.ReturnType) is { } result)
                pointees[Args[0]] = result.Sum(f => f.Width);
            for (var index = 0; index < target.Parameters.Count; index++)
            {
                var parameter = target.Parameters[index].ParameterType;
                // A by-ref parameter points to its element type. An aggregate wider than 8 bytes
                // is treated as passed by pointer to itself. For example, a by-ref int in the
                // first declared slot of an oversized-returning method maps the second register to
                // width 4.
                var pointee = parameter is ByRefTypeAnalysisContext reference ? reference.ElementType :
                    AggregateValueModel.Fields(parameter)?.Sum(f => f.Width) > 8 ? parameter : null;
                if (pointee is not null)
                    pointees[Args[index + firstStack]] = AggregateValueModel.Fields(pointee)?.Sum(f => f.Width) ?? AggregateValueModel.PrimitiveWidth(pointee.Type);
            }

            return footprints[(target, register, width)] =
                NativePointeeFootprint.Prove(body, register, width, ReturnArea, pointees, firstStack > 0);
        }

        // Describes one native call site for NativePrivateFrameCalls, or returns null when the
        // site cannot be modelled. It needs a carrier target and a graph call row at the same
        // address.
        NativePrivateFrameCalls.Contract? NativeTarget(Instruction n)
        {
            if (CarrierContract(method, n.NearBranchTarget) is not { } target ||
                rows.GetValueOrDefault(n.IP)?.FirstOrDefault(r => r.IsCall) is not { } call)
                return null;
            var firstStack = X64CallingConventionResolver.IsReturningAnOversizedStructure(target) ? 1 : 0;
            // A Call row is given two leading operands, other call rows one. The operand count
            // must then equal that shift plus the visible arguments plus one. For example, Call
            // with two parameters and no hidden buffer needs 2+2+0+1 = 5.
            var operandShift = call.OpCode == OpCode.Call ? 2 : 1;
            // At most three register arguments including the hidden buffer. Rows whose return
            // buffer was already recovered are skipped so they are not modelled twice. Operand 0
            // must name the same target by address or by context.
            if (target.Parameters.Count + firstStack > 3 ||
                call.ReturnBufferRecovered ||
                call.Operands.Count != operandShift + target.Parameters.Count + firstStack + 1 ||
                (call.Operands[0] is not ulong targetAddress || targetAddress != n.NearBranchTarget) &&
                call.Operands[0] != target)
                return null;
            Dictionary<int, NativePrivateFrameCalls.Pointee> pointees = new();
            if (firstStack > 0)
            {
                // Under the x64 return-buffer convention the address of the
                // caller's oversized return buffer is the first visible
                // argument; the callee must prove that it initializes it.
                if (call.OpCode != OpCode.Call || !target.Parameters.All(p => AggregateValueModel.PrimitiveWidth(p.ParameterType.Type) > 0) ||
                    AggregateValueModel.Fields(target.ReturnType) is not { } returned ||
                    Proof(target, Args[0], returned.Sum(f => f.Width)) is not
                        { Initializes: true } returnBuffer)
                    return null;
                pointees[0] = new NativePrivateFrameCalls.Pointee(returned.Sum(f => f.Width), returnBuffer);
            }

            // By-value parameters need only a primitive width. Pointer parameters need a positive
            // pointee size and a successful footprint proof on their register.
            for (var index = 0; index < target.Parameters.Count; index++)
            {
                var type = target.Parameters[index].ParameterType;
                var pointee = type is ByRefTypeAnalysisContext reference ? reference.ElementType :
                    AggregateValueModel.Fields(type)?.Sum(f => f.Width) > 8 ? type : null;
                if (pointee is null)
                {
                    if (AggregateValueModel.PrimitiveWidth(type.Type) == 0) return null;
                    continue;
                }

                var size = AggregateValueModel.Fields(pointee)?.Sum(f => f.Width) ?? AggregateValueModel.PrimitiveWidth(pointee.Type);
                if (size <= 0 || Proof(target, Args[index + firstStack], size) is not { } pointeeProof)
                {
                    refusal?.Invoke($"{n.IP:X}: pointee-proof {index} {size}");
                    return null;
                }

                pointees[index + firstStack] = new NativePrivateFrameCalls.Pointee(size, pointeeProof);
            }

            // Without any pointee the target's body must still be provable.
            if (pointees.Count == 0 && Proof(target, default, 0) is null)
                return null;
            // Recorded only after every check passes, so descriptors holds exactly the calls
            // NativePrivateFrameCalls may report.
            descriptors[n.IP] = (call, target);
            // The contract gives the visible argument count and pointee map. The last value names
            // argument 0 as the return buffer when one exists.
            return new(target.Parameters.Count + firstStack, pointees, firstStack > 0 ? 0 : null);
        }

        var frames = NativePrivateFrameCalls.Prove(native, NativeTarget, refusal,
            (n, offset) => result.FrameReads[n.IP] = offset);
        // Any unprovable call fails the whole capture; FrameReads already gathered are discarded
        // with result.
        if (frames is null) return null;
        foreach (var (address, regions) in frames)
        {
            var (call, target) = descriptors[address];
            var header = call.OpCode == OpCode.Call ? 2 : 1;
            var firstStack = X64CallingConventionResolver.IsReturningAnOversizedStructure(target) ? 1 : 0;
            // Writes include every region the callee writes. Outputs keep only the return buffer
            // and writes through by-ref parameters whose element has a field layout or a primitive
            // width.
            var writes = regions.Where(r => r.Proof.Writes).Select(r => (r.Offset, r.Width)).ToArray();
            // Region parameter numbers count the hidden buffer as 0, so declared parameter i is
            // r.Parameter minus firstStack. The operand index is header plus r.Parameter.
            var outputs = regions.Where(r =>
                    firstStack != 0 && r.Parameter == 0 ||
                    r.Proof.Writes && target.Parameters[r.Parameter - firstStack].ParameterType is ByRefTypeAnalysisContext reference &&
                    (AggregateValueModel.Fields(reference.ElementType) != null ||
                     AggregateValueModel.PrimitiveWidth(reference.ElementType.Type) > 0))
                .Select(r => firstStack != 0 && r.Parameter == 0
                    ? new Output(call, header, r.Offset, r.Width, target.ReturnType, true, false)
                    : new(call, header + r.Parameter, r.Offset, r.Width,
                        ((ByRefTypeAnalysisContext)target.Parameters[r.Parameter - firstStack].ParameterType).ElementType,
                        false, !r.Proof.Initializes))
                .ToArray();
            // Add throws on a duplicate key. Each graph call row is expected to be reported once.
            result.Calls.Add(call, new(target, writes, outputs, regions));
        }

        return result;
    }

    /// <summary>
    /// True when a region of positive width starts at or above lower and lies either wholly below
    /// offset zero or wholly within offsets 8 to 40. For example, offset 32 with width 8 fits,
    /// while offset 36 with width 8 does not.
    /// </summary>
    internal static bool Owned(long offset, int width, long lower) => width > 0 && offset >= lower &&
                                                                      (offset <= -width || offset >= 8 && offset <= 40 - width);
}
