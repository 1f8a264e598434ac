using AsmResolver.DotNet.Code.Cil;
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
/// No contract is selected in this build: no lifter step lowers an out-ref icall site into a normalised getter call,
/// so <see cref="TrySelect"/> refuses every candidate, no call is normalised, and the requirements hold trivially.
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
            Refusal = "no-normalised-lowering";
            return false;
        }
    }

    /// <summary>
    /// Selects the getter contract for an inlined icall of <paramref name="target"/> in <paramref name="caller"/>.
    /// Always refuses in this build (see the class summary).
    /// </summary>
    internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext target, NativeIcallCacheProof.Site site,
        Func<ulong, bool> resolver, out Contract? output)
    {
        output = null;
        return false;
    }

    /// <summary>True if the caller's incoming argument homes belong to normalised output calls; none do.</summary>
    internal static bool OwnsIncomingHomes(MethodAnalysisContext caller) => false;

    /// <summary>True if <paramref name="target"/> is called in <paramref name="method"/> with a normalised output.</summary>
    internal static bool UsesNormalizedOutput(MethodAnalysisContext method, MethodAnalysisContext target) => false;

    /// <summary>True if <paramref name="instruction"/> is a normalised out-ref getter call.</summary>
    internal static bool IsNormalizedOutputCall(Instruction instruction) => false;

    /// <summary>True if <paramref name="producer"/> is a certified normalised call of <paramref name="method"/>.</summary>
    internal static bool IsCertifiedCall(MethodAnalysisContext method, Instruction producer) => false;

    /// <summary>Requires every normalised call of <paramref name="method"/> to have had its output recovered.</summary>
    internal static void RequireRecovered(MethodAnalysisContext method)
    {
    }

    /// <summary>Requires that no normalised call of <paramref name="context"/> reaches emission unlowered.</summary>
    internal static void RequireLoweredCall(MethodAnalysisContext context)
    {
    }

    /// <summary>Requires the emitted <paramref name="body"/> to carry every normalised call of <paramref name="caller"/>.</summary>
    internal static void CertifyEmission(MethodAnalysisContext caller, CilMethodBody body)
    {
    }
}
