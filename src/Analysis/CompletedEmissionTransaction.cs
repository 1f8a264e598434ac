using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

/// <summary>Owns whole-transaction recovery after an on-reference body has already been emitted.</summary>
internal static class CompletedEmissionTransaction
{
    /// <summary>Runs <paramref name="transaction"/> inside an emission capture. If it throws and
    /// <paramref name="applies"/> holds, the exception is passed to <paramref name="refused"/>,
    /// <paramref name="withdraw"/> runs, the custom attributes present before the first attempt are restored, the
    /// analysis is reset, the method gets a fresh CIL body, optionally the method is analysed again, and the
    /// transaction runs once more. A failure of that second attempt propagates. <paramref name="release"/> runs
    /// after any recovery attempt, whether it succeeded or not.</summary>
    internal static void Run(MethodAnalysisContext method, MethodDefinition definition,
        Action transaction, Func<bool> applies, Action withdraw, Action release, Action<Exception> refused,
        bool reanalyze)
    {
        var protectedAttributes = definition.CustomAttributes.ToArray();
        var rebuildOwner = false;
        try
        {
            using (var capture = new InjectedMark.EmissionCapture(definition, true))
            {
                try
                {
                    transaction();
                    capture.Commit();
                    return;
                }
                catch (Exception e) when (applies())
                {
                    refused(e);
                }
            }

            withdraw();
            rebuildOwner = true;
            definition.CustomAttributes.Clear();
            foreach (var attribute in protectedAttributes) definition.CustomAttributes.Add(attribute);
            method.ResetAnalysis();
            definition.CilMethodBody = new CilMethodBody();
            if (reanalyze) NativeAliasReplay.Analyze(method);
            using var completion = new InjectedMark.EmissionCapture(definition, true);
            try
            {
                transaction();
            }
            finally
            {
                completion.Commit();
            }
        }
        finally
        {
            if (rebuildOwner) release();
        }
    }
}
