using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Exceptions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Internal calls that return their value through an out-ref argument (<c>void X_Injected(..., out T ret)</c>) and the
/// managed getters that wrap them. A selected contract lets an inlined icall site be spelled as a call of the getter,
/// its out-ref argument normalised into the getter's hidden return buffer; the recovery, lowering and emission checks
/// below then require every such normalised call to have been recovered and emitted.
/// A contract is selected for an icall whose only argument (after the receiver) is the out-ref of a struct that the
/// getter returns through a hidden buffer, when the getter's own body hands its entry registers to the same cached
/// icall unchanged. The lifter lowers a bound site to the getter call (<see cref="Normalize"/>), the output pointer
/// in the buffer's place.
/// </summary>
internal static class NativeIcallOutRefReturns
{
    /// <summary>An out-ref icall and the getter that stands for it.</summary>
    internal sealed class Contract(MethodAnalysisContext getter, int width, NativeIcallInputArguments.Parameter[]? inputs,
        NativeIcallArgumentProof.Argument[] nativeArguments, Register nativeOutput, Func<bool> stillValid)
    {
        /// <summary>The managed getter whose result is the icall's output.</summary>
        public MethodAnalysisContext Getter { get; } = getter;

        /// <summary>Bytes the icall writes through its output pointer.</summary>
        public int Width { get; } = width;

        /// <summary>By-value inputs the getter passes by reference, or null.</summary>
        public NativeIcallInputArguments.Parameter[]? Inputs { get; } = inputs;

        /// <summary>The icall's native arguments before the output pointer.</summary>
        public NativeIcallArgumentProof.Argument[] NativeArguments { get; } = nativeArguments;

        /// <summary>The register carrying the output pointer.</summary>
        public Register NativeOutput { get; } = nativeOutput;

        /// <summary>Re-checks that the proof still holds against the binary.</summary>
        public Func<bool> StillValid { get; } = stillValid;
    }

    /// <summary>Ownership proof of a caller's output homes at its out-ref icall sites.</summary>
    internal sealed class Caller(List<Iced.Intel.Instruction> body, IEnumerable<ulong> handlerEntries, bool ownsIncomingHomes, ulong[] resolverCalls)
    {
        /// <summary>Why the last <see cref="OwnsOutput"/> refused.</summary>
        public string Refusal { get; private set; } = "";

        /// <summary>
        /// True if the caller's output home at <paramref name="site"/> is owned by the call: only contracts selected by
        /// <see cref="TrySelect"/> are admitted, and none is.
        /// </summary>
        public bool OwnsOutput(NativeIcallCacheProof.Site site, Contract output)
        {
            // The output pointer is set after the join to a home of the caller's own frame that no other input shares.
            if (body.All(row => row.IP != site.Call) || resolverCalls.Length == 0)
            {
                Refusal = "call";
                return false;
            }
            var owned = NativeIcallInputLifetime.Proves(body, site, [], output.NativeArguments.Length + 1, [.. handlerEntries], out var why,
                new NativeIcallInputLifetime.Input(output.NativeOutput, output.Width), ownsIncomingHomes);
            Refusal = owned ? "" : why;
            return owned;
        }
    }

    private static readonly ConditionalWeakTable<MethodAnalysisContext, HashSet<Instruction>> NormalizedCalls = new();
    private static readonly ConditionalWeakTable<Instruction, MethodAnalysisContext> NormalizedRows = new();
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<MethodAnalysisContext, Contract[]>> Getters = new();

    /// <summary>
    /// Selects the getter contract for an inlined icall of <paramref name="target"/> in <paramref name="caller"/>: the one
    /// public method of the icall's type, with its receiver and no parameters, returning the out-ref's struct through a
    /// hidden buffer, whose own body is the same cached icall (slot, name, resolver, failure) called with its buffer.
    /// </summary>
    internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext target, NativeIcallCacheProof.Site site,
        Func<ulong, bool> resolver, out Contract? output)
    {
        output = null;
        if (!target.IsVoid || target.Parameters is not [{ ParameterType: ByRefTypeAnalysisContext { ElementType: { IsValueType: true } value } }]
            || target.GenericParameters.Count != 0 || NativeIcallArgumentProof.Arguments(target) is not { } arguments)
            return false;
        var width = HiddenReturnBufferRecovery.GetExactReturnSize(value);
        if (width <= 8)
            return false;
        var candidates = Getters.GetValue(caller.AppContext, _ => new()).GetOrAdd(target, icall =>
        {
            var found = new List<Contract>();
            foreach (var getter in icall.DeclaringType!.Methods)
            {
                if (ReferenceEquals(getter, icall) || getter.IsStatic != icall.IsStatic || getter.Parameters.Count != 0 || getter.GenericParameters.Count != 0
                    || !ReferenceEquals(getter.DefaultReturnType, value) || getter.UnderlyingPointer == 0
                    || (getter.DefaultAttributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public
                    || !X64CallingConventionResolver.IsReturningAnOversizedStructure(getter)
                    || !NativeIcallWrapperBody.TryRead(getter.AppContext.Binary, getter.UnderlyingPointer, out var bytes))
                    continue;
                var body = X86Utils.Disassemble(bytes, getter.UnderlyingPointer).ToArray();
                if (NativeIcallCacheProof.Find(body, resolver).ToArray() is not [var proven] || proven.Slot != site.Slot || proven.Literal != site.Literal
                    || proven.Resolver != site.Resolver || !NativeInlinedIcall.SameFailure(getter.AppContext, proven, site, out _)
                    || !NativeIcallArgumentProof.ProvesVoidCall(body, proven, arguments))
                    continue;
                var entry = getter.UnderlyingPointer;
                found.Add(new(getter, width, null, arguments[..^1], arguments[^1].Register,
                    () => getter.UnderlyingPointer == entry && NativeIcallWrapperBody.TryRead(getter.AppContext.Binary, entry, out var now) && now.SequenceEqual(bytes)));
            }
            return found.ToArray();
        });
        if (candidates is not [var contract] || contract.Getter == caller || !contract.StillValid() || !NativeInlinedPInvoke.Accessible(contract.Getter, caller))
            return false;
        output = contract;
        return true;
    }

    /// <summary>
    /// Records <paramref name="call"/> (the lifted getter call of an out-ref site, its output pointer in the buffer
    /// position) as a normalised output call of <paramref name="method"/>.
    /// </summary>
    internal static void Normalize(MethodAnalysisContext method, Instruction call)
    {
        NormalizedCalls.GetValue(method, _ => []).Add(call);
        NormalizedRows.AddOrUpdate(call, method);
    }

    /// <summary>True if the caller's incoming argument homes belong to normalised output calls; none are lowered there.</summary>
    internal static bool OwnsIncomingHomes(MethodAnalysisContext caller) => false;

    /// <summary>True if <paramref name="target"/> is called in <paramref name="method"/> with a normalised output.</summary>
    internal static bool UsesNormalizedOutput(MethodAnalysisContext method, MethodAnalysisContext target)
        => NormalizedCalls.TryGetValue(method, out var calls) && calls.Any(call => call.Operands.FirstOrDefault() == target);

    /// <summary>True if <paramref name="instruction"/> is a normalised out-ref getter call.</summary>
    internal static bool IsNormalizedOutputCall(Instruction instruction)
        => NormalizedRows.TryGetValue(instruction, out _);

    /// <summary>True if <paramref name="producer"/> is a certified normalised call of <paramref name="method"/>.</summary>
    internal static bool IsCertifiedCall(MethodAnalysisContext method, Instruction producer)
        => NormalizedCalls.TryGetValue(method, out var calls) && calls.Contains(producer);

    /// <summary>Requires every normalised call of <paramref name="method"/> to have had its output recovered.</summary>
    internal static void RequireRecovered(MethodAnalysisContext method)
    {
        foreach (var call in Live(method))
            if (!call.ReturnBufferRecovered && call.Operands.Count > 2 && call.Operands[2] is not (AddressOfOperand or LocalVariable { Type: not null }))
                throw new DecompilerException($"The output of the out-ref icall getter call was not recovered: {call}");
    }

    /// <summary>Requires that no normalised call of <paramref name="context"/> reaches emission unlowered.</summary>
    internal static void RequireLoweredCall(MethodAnalysisContext context)
    {
        foreach (var call in Live(context))
            if (call.Operands.FirstOrDefault() is not MethodAnalysisContext)
                throw new DecompilerException($"An out-ref icall getter call reached emission unlowered: {call}");
    }

    /// <summary>Requires the emitted <paramref name="body"/> to carry every normalised call of <paramref name="caller"/>.</summary>
    internal static void CertifyEmission(MethodAnalysisContext caller, CilMethodBody body)
    {
        foreach (var getter in Live(caller).Select(call => call.Operands[0]).OfType<MethodAnalysisContext>().Distinct())
            if (!body.Instructions.Any(row => row.OpCode.Code == CilCode.Call && row.Operand is IMethodDescriptor called
                                              && called.Name == getter.Name && called.DeclaringType?.FullName == getter.DeclaringType?.FullName))
                throw new DecompilerException($"The emitted body lost the out-ref icall getter call of {getter.FullName}");
    }

    /// <summary>The normalised calls of the method still in its graph.</summary>
    private static IEnumerable<Instruction> Live(MethodAnalysisContext method)
        => NormalizedCalls.TryGetValue(method, out var calls) && method.ControlFlowGraph is { } graph
            ? graph.Instructions.Where(calls.Contains).ToList()
            : [];
}
