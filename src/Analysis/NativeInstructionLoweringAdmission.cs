/*
 * Checks and retries native instruction lowering for a method. Require runs only outside probing.
 * If the method used such lowering, it checks the body with the scheduled bitmap proof, and on
 * failure it records the reason and then throws. TryReplay first tries frame-address replay. For a
 * refusal that is not yet suppressed, it turns off new-instruction lowering, clears the analysis,
 * gives the method an empty body and runs analyze and then emit again.
 */
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

internal static class NativeInstructionLoweringAdmission
{
    internal static void Require(MethodAnalysisContext context, CilMethodBody body, bool probing)
    {
        if (probing)
            return;
        // && binds tighter than ||, so frame-address lowering alone forces the proof check,
        // whatever the suppression flag says.
        if (context.UsedFrameAddressLowering || context.UsedNewInstructionLowering && !context.SuppressNewInstructionLowering)
        {
            if (!ScheduledBitmapEmissionProof.Check(body, out var reason, false))
            {
                LayoutProbe.RecordFailure("instruction-admission", reason!, context);
                throw new RefusedException(reason!);
            }
        }
    }

    internal static bool TryReplay(MethodAnalysisContext context, AsmResolver.DotNet.MethodDefinition method, Exception initial, Action analyze, Action emit, out Exception failure)
    {
        failure = initial;
        if (NativeFrameAddressLowering.TryReplay(context, method, initial, analyze, emit, out failure))
            return true;
        if (initial is not RefusedException || context.SuppressNewInstructionLowering)
            return false;
        // The flag is set before the rerun, so a second refusal fails the check above and the
        // retry happens only once.
        context.SuppressNewInstructionLowering = true;
        context.ResetAnalysis();
        method.CilMethodBody = new CilMethodBody();
        try { analyze(); emit(); return true; }
        catch (Exception e) { failure = e; return false; }
    }

    internal sealed class RefusedException(string reason) : DecompilerException("Native instruction lowering is not certified: " + reason);
}
