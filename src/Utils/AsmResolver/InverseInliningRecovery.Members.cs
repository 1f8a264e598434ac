using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class InverseInliningRecovery
{
    private sealed partial class BodyVersion
    {
        /// <summary>The method whose body this version was taken from.</summary>
        internal readonly MethodDefinition? Method;

        internal RunStatistics? Statistics => _statistics;
    }

    /// <summary>
    /// The search entries of one body version: an anchor row in its stable prefix (preferring a row that names a
    /// member, type or string), and, for a guard-shaped body, a second anchor inside its throwing arm so that a
    /// separated guard can be found from the arm. None when the method may not be recovered as a call.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(BodyVersion version, int sequence)
    {
        var method = version.Method;
        if (method?.CilMethodBody is null || !Eligible(method, version.Statistics, OpenVirtual(method)))
            yield break;

        var rows = version.LogicalRows;
        var at = Anchor(rows, 0, Math.Min(version.StablePrefixEnd, rows.Length));
        if (at >= 0)
            yield return new(method, version, at, sequence, false, 0, 0);

        if (GuardLayout(method, out _, out var throwing, out var count))
        {
            var guardAt = Anchor(rows, throwing, throwing + count);
            if (guardAt >= 0)
                yield return new(method, version, guardAt, sequence, true, throwing, count);
        }
    }

    private static int Anchor(CilInstruction[] rows, int begin, int end)
    {
        var anchors = Enumerable.Range(begin, Math.Max(0, end - begin)).Where(i =>
            !rows[i].IsLdarg() && !rows[i].IsLdloc() && !rows[i].IsStloc() && rows[i].Operand is not ICilLabel &&
            rows[i].OpCode.Code != CilCode.Ret).ToArray();
        var named = anchors.Where(i => rows[i].Operand is IMethodDescriptor or IFieldDescriptor or ITypeDefOrRef or string);
        return named.Concat(anchors).DefaultIfEmpty(-1).First();
    }

    /// <summary>
    /// Matches one callee row of a separated guard against the caller's row: an argument load binds the callee's
    /// parameter to a stable caller value (the same value at every use), every other row must be the same
    /// instruction with the same operand.
    /// </summary>
    private static bool MatchGuardRow(CilMethodBody body, MethodDefinition callee, Dictionary<Parameter, CilInstruction> arguments,
        CilInstruction left, CilInstruction right)
    {
        if (left.IsLdarg())
        {
            var parameter = left.GetParameter(callee.Parameters);
            if (!StableArgument(body, right, parameter.ParameterType))
                return false;
            if (arguments.TryGetValue(parameter, out var previous))
                return SameRead(body, previous, right);
            arguments.Add(parameter, right);
            return true;
        }

        return !left.IsLdloc() && !left.IsStloc() && left.Operand is not ICilLabel &&
               Code(left) == Code(right) && SameOperand(left, right);
    }

    /// <summary>
    /// Retries a start site on the boolean view of both bodies: where one side stores a comparison's complement in a
    /// boolean local and branches on it, and the other branches on the comparison itself, both are projected to the
    /// plain comparison with the branch sense flipped, and the exact match runs on the projection.
    /// </summary>
    private static bool TryRecoverAbstraction(CilMethodBody body, MethodDefinition callee, int start, RuntimeContext runtime,
        IReadOnlyDictionary<CilInstruction, MethodDefinition> origins)
        => InverseInliningBooleanView.TryRecover(body, callee, start,
            match => TryRecoverBody(body, callee, match, runtime, origins, true));
}
