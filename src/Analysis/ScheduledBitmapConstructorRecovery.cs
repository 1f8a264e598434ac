/*
 * Queues reference-type instance constructors during per-method analysis and, after the whole
 * application is analysed, tries to fold the tail of each one that repeats a parent's
 * parameterless constructor into one call to that constructor. Capture records the method, its
 * body at that moment and the parent type in a queue tied to the application context. Finish must
 * run afterwards: it installs the recorded body and passes it to TryRecover with the parent's
 * known method definitions. TryRecover matches the suffix instruction by instruction and keeps a
 * rewrite only if the emission proof accepts it, otherwise restoring the instruction list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Suffix recovery for a base constructor call the lowering could not rebuild.
/// A reference-type instance constructor whose straight-line body ends in exactly
/// the body of its parent's parameterless constructor has that suffix folded back
/// into a this-call to the parent constructor. The fold is kept only when the
/// result passes the emission proof; otherwise the original body is restored.
/// </summary>
internal static class ScheduledBitmapConstructorRecovery
{
	/// <summary>
	/// Base is the parent type's analysis context; Capture only enqueues entries with it set, which
	/// is why Finish can dereference it directly.
	/// </summary>
	private sealed record Pending(MethodDefinition Method, CilMethodBody Attempt, TypeAnalysisContext? Base);

	// A method carrying any of our injected loss markers is never rewritten.
	private static bool HasLossMark(MethodDefinition method)
		=> method.CustomAttributes.Any(a =>
			a.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected" &&
			a.Constructor.DeclaringType.Name?.Value is "FabricatedValueAttribute" or "SlotWidthLossAttribute" or "NullDereferenceAttribute");

	// Constructors queued per application. Keyed on the context instance, so an
	// entry lives exactly as long as its ApplicationAnalysisContext and one
	// application's queue is never processed by another.
	private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentBag<Pending>> PendingBodies = new();

	internal static void Capture(MethodAnalysisContext context, MethodDefinition? method)
	{
		// Static and value-type constructors, bodiless ones, those with no parent type and any
		// method with invented or fabricated values are never queued.
		if (method is null || !method.IsConstructor || method.IsStatic
			|| method.DeclaringType is not { IsValueType: false } type
			|| context.DeclaringType?.BaseType is not { } baseType
			|| method.CilMethodBody is not { } attempt
			|| context.InventedUnnameableValue
			|| IlGenerator.FabricatedValuesInMethod != 0)
			return;

		// The bag is created on first use per application, and ConcurrentBag lets concurrent
		// callers add entries without further locking.
		PendingBodies.GetValue(context.AppContext, _ => new()).Add(new(method, attempt, baseType));
	}

	internal static void Finish(ApplicationAnalysisContext context)
	{
		if (!PendingBodies.TryGetValue(context, out var queued))
			return;

		foreach (var pending in queued)
		{
			if (ReferenceEquals(pending.Method.CilMethodBody, pending.Attempt))
				continue;

			// The body current at this point is what gets put back if recovery fails.
			var original = pending.Method.CilMethodBody;
			// Give up rather than overwrite when the method already carries a loss mark.
			if (HasLossMark(pending.Method))
				continue;

			// TryRecover edits the attempt body in place, so it must be installed on the method
			// before the attempt.
			pending.Method.CilMethodBody = pending.Attempt;
			// Parent methods without an attached AsmResolver definition are dropped here; choosing
			// which of the rest are usable constructors happens in TryRecover.
			var roots = pending.Base!.Methods
				.Select(m => m.GetExtraData<MethodDefinition>("AsmResolverMethod"))
				.Where(m => m is not null)
				.Cast<MethodDefinition>()
				.ToArray();

			if (TryRecover(pending.Attempt, roots))
				SynthesisedBodyCensus.Note(pending.Method, "base-ctor-suffix");
			else
				pending.Method.CilMethodBody = original;
		}

		// Dropping the queue makes a later Finish for the same context return at once.
		PendingBodies.Remove(context);
	}

	/// <summary>
	/// Tries each candidate parent constructor in turn; on a suffix match the
	/// caller's body is rewritten and kept if the emission proof accepts it,
	/// otherwise it is restored and the next candidate is tried.
	/// </summary>
	internal static bool TryRecover(CilMethodBody caller, IReadOnlyList<MethodDefinition> candidates)
	{
		// Exception handler ranges could cover the instructions removed below, so bodies with
		// handlers are rejected.
		if (caller.Owner is not { IsConstructor: true, IsStatic: false } owner
			|| owner.DeclaringType is not { IsValueType: false } type
			|| caller.ExceptionHandlers.Count != 0 || !Straight(caller))
			return false;

		// This snapshot serves both for matching and for restoring after a rejected rewrite.
		var callerBody = caller.Instructions.ToArray();
		foreach (var root in candidates)
		{
			if (ReferenceEquals(root, owner) || !root.IsConstructor || root.IsStatic
				|| root.GenericParameters.Count != 0
				|| root.Signature is not { HasThis: true } rootSig
				|| rootSig.ParameterTypes is not { Count: 0 }
				|| rootSig.ReturnType.ElementType != AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void
				|| !SignatureComparer.Default.Equals(type.BaseType, root.DeclaringType)
				|| root.CilMethodBody is not { } rootBody
				|| rootBody.LocalVariables.Count != 0 || rootBody.ExceptionHandlers.Count != 0
				|| !Straight(rootBody) || HasLossMark(root)
				|| !ScheduledBitmapEmissionProof.Check(rootBody, out _, true))
				continue;

			var seq = rootBody.Instructions.ToArray();
			// For a caller of 7 instructions and a root of 3, start is 4 and callerBody[4..6] is
			// compared; a root longer than the caller gives a negative start and is skipped.
			var start = callerBody.Length - seq.Length;
			if (start < 0)
				continue;

			bool match = true;
			for (var i = 0; i < seq.Length && match; i++)
			{
				var r = seq[i]; var c = callerBody[start + i];
				// Loads of this are matched by parameter rather than by opcode or operand, so the
				// root's ldarg.0 matches any ldarg form that loads the caller's this.
				if (r.IsLdarg() && ReferenceEquals(r.GetParameter(root.Parameters), root.Parameters.ThisParameter))
				{
					if (!c.IsLdarg() || !ReferenceEquals(c.GetParameter(owner.Parameters), owner.Parameters.ThisParameter))
						match = false;
				}
				else if (r.OpCode != c.OpCode || !SameOperand(r.Operand, c.Operand))
					match = false;
			}
			if (!match)
				continue;

			// Removes exactly the matched suffix from the end, its trailing ret included.
			foreach (var _ in seq)
				caller.Instructions.RemoveAt(caller.Instructions.Count - 1);

			// The replacement pushes this, calls the parent constructor imported into the caller's
			// module, and returns.
			caller.Instructions.Add(CilOpCodes.Ldarg_0);
			caller.Instructions.Add(CilOpCodes.Call, caller.Owner!.DeclaringModule!.GetImporter().ImportMethod(root));
			caller.Instructions.Add(CilOpCodes.Ret);

			if (ScheduledBitmapEmissionProof.Check(caller, out _, true))
				return true;

			// Rebuilding from the snapshot lets the next candidate be matched against the
			// unmodified body.
			caller.Instructions.Clear();
			foreach (var instruction in callerBody)
				caller.Instructions.Add(instruction);
		}

		return false;
	}

	// Last instruction is a ret and every instruction before it either falls
	// through or is a call, so removing a suffix cannot redirect a branch.
	private static bool Straight(CilMethodBody body)
		=> body.Instructions.Count > 0
			&& body.Instructions[body.Instructions.Count - 1].OpCode.Code is CilCode.Ret
			&& body.Instructions.Take(body.Instructions.Count - 1)
				.All(i => i.OpCode.FlowControl is CilFlowControl.Call or CilFlowControl.Next);

	// Operand equality by content: float/double compare by bit pattern, members
	// go through the signature comparer, strings and integers by value. Any
	// other operand type fails closed.
	private static bool SameOperand(object? a, object? b) => a is null ? b is null
		: a is float af && b is float bf ? BitConverter.SingleToInt32Bits(af) == BitConverter.SingleToInt32Bits(bf)
		: a is double da && b is double db ? BitConverter.DoubleToInt64Bits(da) == BitConverter.DoubleToInt64Bits(db)
		: a is IMemberDescriptor ma && b is IMemberDescriptor mb ? SignatureComparer.Default.Equals(ma, mb)
		: a is string sa && b is string sb ? sa == sb
		: a is int ia && b is int ib ? ia == ib
		: a is sbyte ba && b is sbyte bb ? ba == bb
		: a is long la && b is long lb ? la == lb
		: false;
}
