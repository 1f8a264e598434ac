using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using Cpp2IL.Core.Exceptions;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Deferred application-wide field-read recovery for icall property bodies. Every row delegates to
/// the native <c>Field.*</c> lanes shared with ordinary executable bodies.
/// </summary>
internal static class IcallFieldAccessRefold
{
	// Relation -> method without changing the public context objects.
	// Entries are removed in Finish().
	private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<MethodAnalysisContext, Pending>> Attempts = new();

	internal static void CertifyEmission(MethodAnalysisContext caller, CilMethodBody body, bool allowDeferredBody = true)
	{
		try
		{
			NativeIcallOutRefReturns.CertifyEmission(caller, body);
		}
		catch (DecompilerException)
		{
			// Final production: suspend the certificate until the shared post-hoc field-read
			// improvement proves or refuses the complete body.
			if (allowDeferredBody && !ScheduledBitmapEmissionProof.Check(body, out var refusal, true))
				Capture(caller, body, refusal, candidate => NativeIcallOutRefReturns.CertifyEmission(caller, candidate));
			throw;
		}
	}

	internal static void CertifyBitmapEmission(MethodAnalysisContext caller, CilMethodBody body, bool certifyAggregateHomes, bool allowDeferredBody)
	{
		try { RequireBitmapEmission(body, certifyAggregateHomes); }
		catch (ScheduledBitmapEmissionProof.RefusedException refused)
		{
			if (certifyAggregateHomes && allowDeferredBody)
				Capture(caller, body, refused.Refusal, BitmapCertificate(caller, certifyAggregateHomes));
			else if (LayoutProbe.Enabled)
				LayoutProbe.RecordNote("field-refold-source-refused", caller.FullNameWithSignature, certifyAggregateHomes ? "undisclosed-read" : "legacy-native-call-receipt");
			throw;
		}
	}

	internal static void RequireBitmapEmission(CilMethodBody body, bool certifyAggregateHomes)
	{
		if (!ScheduledBitmapEmissionProof.Check(body, out var refusal, certifyAggregateHomes))
			throw new ScheduledBitmapEmissionProof.RefusedException(refusal);
	}

	internal static Action<CilMethodBody> BitmapCertificate(MethodAnalysisContext caller, bool certifyAggregateHomes) => candidate =>
	{
		RequireBitmapEmission(candidate, certifyAggregateHomes);
		NativeIcallOutRefReturns.CertifyEmission(caller, candidate);
	};

	internal static void Capture(MethodAnalysisContext caller, CilMethodBody body, string refusal, Action<CilMethodBody> certify)
	{
		if (LayoutProbe.Enabled)
			LayoutProbe.RecordNote("field-refold-capture", caller.FullNameWithSignature, refusal,
				"warnings=" + string.Join(";", caller.AnalysisWarnings),
				"invented=" + caller.InventedUnnameableValue,
				"fabricated=" + IlGenerator.FabricatedValuesInMethod,
				"slots=" + string.Join(";", SlotWidthCensus.Collect(caller)));
		if (IlGenerator.Probing || refusal is not ("field-access" or "method-access")
			|| caller.AnalysisWarnings.Count != 0 || caller.InventedUnnameableValue
			|| IlGenerator.FabricatedValuesInMethod != 0
			|| SlotWidthCensus.Collect(caller).Any(slot => slot[0] is not ('=' or '?' or '~'))
			|| body.Owner == null || body.ExceptionHandlers.Count != 0
			|| body.Instructions.Any(row => row.OpCode.FlowControl == CilFlowControl.Throw))
			return;
		Attempts.GetValue(caller.AppContext, _ => new())[caller] = new Pending(caller, body, certify);
	}

	/// <summary>
	/// Replay every proof after all il2cpp executable bodies exist. Equal candidates do not
	/// consume each other: every delegated field-read row certifies independently, and exact
	/// primitive-singleton defaulting can now see bodies generated afterwards. Exception regions
	/// and field writes still remain outside the property-read lane.
	/// </summary>
	internal static void Finish(ApplicationAnalysisContext app, Action<CilMethodBody>? finish = null)
	{
		if (!Attempts.TryGetValue(app, out var attempts)) return;
		Attempts.Remove(app);
		var ordered = attempts.Values.OrderBy(p => p.Caller.UnderlyingPointer).ThenBy(p => p.Caller.FullNameWithSignature, StringComparer.Ordinal).ToArray();
		var facts = new FrameworkOperatorInliningRecovery.Facts();
		var proofs = Probe(app, ordered.Select(p => p.Body), facts);
		foreach (var p in ordered)
		{
			// Ordinary executable bodies may already have installed a caught synthesis.
			// Never turn that exception contract into a removable failure stub.
			if (p.Caller.GetExtraData<AsmResolver.DotNet.MethodDefinition>("AsmResolverMethod") is { } method && IsFailureStub(method.CilMethodBody)
				&& TryRecover(method, p.Body, body => { AutoPropertyAccess.Run(body); while (FrameworkOperatorInliningRecovery.RunUnaryBranches(body, proofs, facts) != 0); finish?.Invoke(body); }, p.Certify))
				SynthesisedBodyCensus.Note(method, "icall-field-refold");
		}
	}

	/// <summary>
	/// Collects unary proofs from the methods of every declaring type whose fields the
	/// pending bodies read.
	/// </summary>
	private static IReadOnlyList<FrameworkOperatorInliningRecovery.Proof> Probe(ApplicationAnalysisContext app, IEnumerable<CilMethodBody> bodies, FrameworkOperatorInliningRecovery.Facts facts)
	{
		var names = new HashSet<string>(bodies.SelectMany(b => b.Instructions)
			.Select(r => r.Operand).OfType<AsmResolver.DotNet.IFieldDescriptor>().Where(f => f.DeclaringType != null)
			.Select(f => f.DeclaringType!.FullName), StringComparer.Ordinal);
		var proofs = new List<FrameworkOperatorInliningRecovery.Proof>();
		foreach (var candidate in app.Assemblies.SelectMany(a => a.Types).SelectMany(t => t.Methods))
		{
			if (candidate.UnderlyingPointer == 0) continue;
			if (candidate.GetExtraData<AsmResolver.DotNet.MethodDefinition>("AsmResolverMethod") is not { } method
				|| !FrameworkOperatorInliningRecovery.UnaryPredicate(method) || !names.Contains(method.DeclaringType!.FullName)) continue;
			var old = method.CilMethodBody;
			var wasProbing = IlGenerator.Probing;
			try
			{
				IlGenerator.Probing = true;
				candidate.Analyze();
				if (candidate.ControlFlowGraph?.ExceptionalEntries.Count != 0) continue;
				IlGenerator.GenerateIl(candidate, method);
				// Inspect only the emitted standalone body.
				if (FrameworkOperatorInliningRecovery.TryUnaryProof(method, facts, candidate.AnalysisWarnings.Count,
					IlGenerator.FabricatedValuesInMethod, candidate.InventedUnnameableValue, out var proof)) proofs.Add(proof);
			}
			catch (Exception) { }
			finally
			{
				// Restore the original body and release the probe's analysis data.
				FrameworkOperatorInliningRecovery.RestoreProbeBody(method, old);
				IlGenerator.Probing = wasProbing;
				candidate.ReleaseAnalysisData();
			}
		}
		return proofs;
	}

	private static bool IsFailureStub(CilMethodBody body)
	{
		if (body == null || body.ExceptionHandlers.Count != 0) return false;
		return body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray() is [{ OpCode.Code: CilCode.Ldstr }, { OpCode.Code: CilCode.Newobj }, { OpCode.Code: CilCode.Throw }];
	}

	/// <summary>
	/// True when a call returning a non-primitive value type has its result popped.
	/// </summary>
	internal static bool DiscardedStructResult(CilMethodBody body)
	{
		var rows = body.Instructions;
		for (var i = 0; i < rows.Count; i++)
		{
			if (rows[i].OpCode.Code is not (CilCode.Call or CilCode.Callvirt)
				|| rows[i].Operand is not AsmResolver.DotNet.IMethodDescriptor { Signature.ReturnType: { IsValueType: true } result } || result is AsmResolver.DotNet.Signatures.CorLibTypeSignature)
				continue;
			var store = i + 1;
			while (store < rows.Count && rows[store].OpCode.Code == CilCode.Nop) store++;
			if (store < rows.Count && rows[store].OpCode.Code == CilCode.Pop) return true;
		}
		return false;
	}

	internal static bool TryRecover(AsmResolver.DotNet.MethodDefinition method, CilMethodBody attempt,
		Action<CilMethodBody> refold, Action<CilMethodBody> certify)
	{
		var original = method.CilMethodBody;
		var oldAttributes = method.CustomAttributes.ToArray();
		var kept = false;
		try
		{
			method.CilMethodBody = attempt;
			refold(attempt);
			// Refuse a body that discards a struct call result.
			if (DiscardedStructResult(attempt))
			{
				if (LayoutProbe.Enabled)
					LayoutProbe.RecordNote("field-refold-final-refused", method.FullName, "discarded-struct");
				return false;
			}
			if (!ScheduledBitmapEmissionProof.Check(attempt, out var remaining, true))
			{
				if (LayoutProbe.Enabled)
				{
					LayoutProbe.RecordNote("field-refold-final-refused", method.FullName, remaining);
					if (remaining == "field-access") // which row blocked the proof
						LayoutProbe.RecordNote("field-refold-remaining-fields", method.FullName,
							string.Join(" | ", attempt.Instructions.Where(row => row.Operand is AsmResolver.DotNet.IFieldDescriptor)));
				}
				return false;
			}
			certify(attempt);
			kept = true;
			return true;
		}
		catch (Exception) { return false; }
		finally
		{
			// Restore the original body and attributes unless the attempt was certified.
			if (!kept)
			{
				method.CilMethodBody = original;
				method.CustomAttributes.Clear();
				foreach (var attribute in oldAttributes) method.CustomAttributes.Add(attribute);
			}
		}
	}

	private sealed record Pending(MethodAnalysisContext Caller, CilMethodBody Body, Action<CilMethodBody> Certify);
}
