/*
 * Recovers calls to small framework predicates and comparison methods that appear inlined in other
 * methods, by comparing symbolic expression trees. The first Run probes framework methods through
 * native analysis and IL generation. Getters that only read a field become getter facts, and fully
 * readable operators and one-argument predicates become template trees; each method's previous
 * body is restored afterwards. The second Run reads candidate regions of every method in the given
 * modules with TryRead into the same tree shape and unifies them with templates through Match. A
 * region that matches exactly one template and passes Closed and StableInput is rewritten into a
 * call to that template's method. Field offsets and getter facts must be collected before
 * templates are read, because TryRead relies on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Extensions;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// All state lives in locals and in the Facts instance passed between passes; NoKnownNonNull is the
/// only static field, and Run temporarily switches IlGenerator.Probing.
/// </summary>
internal static class FrameworkOperatorInliningRecovery
{
	/// <summary>
	/// Empty set for a first matching attempt that assumes nothing is known non-null; Match only
	/// reads it, so one instance serves every call.
	/// </summary>
	private static readonly HashSet<string> NoKnownNonNull = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Widens a pair of exit assignments so every 'ldc.i4 k; ret' returning the same constant gets
	/// the same truth value as the exit named in exits. On first use it builds classes, in which
	/// each index of such an ldc.i4, plus the nops directly before it, maps to the shared array of
	/// all indices for that constant. Example: exits {10: true, 14: false} where 10 and 30 both
	/// hold ldc.i4.1 before a ret makes 30 true as well. When both exits fall in one class nothing
	/// changes, since one return cannot be both true and false.
	/// </summary>
	private static void ExpandReturnExits(CilMethodBody body, Dictionary<int,bool> exits, ref Dictionary<int,int[]>? classes)
	{
		if (classes == null)
		{
			var instructions = body.Instructions;
			// following[i] is the first non-nop index at or after i, with Count as the sentinel
			// past the end.
			var following = new int[instructions.Count + 1];
			following[instructions.Count] = instructions.Count;
			for (int i = instructions.Count - 1; i >= 0; i--)
				following[i] = instructions[i].OpCode.Code == CilCode.Nop ? following[i + 1] : i;

			var groups = new Dictionary<int,List<int>>();
			for (int i = 0; i < instructions.Count; i++)
			{
				// Only constants returned directly, possibly through nops, form an exit class.
				if (!instructions[i].IsLdcI4() || following[i + 1] >= instructions.Count || instructions[following[i + 1]].OpCode.Code != CilCode.Ret)
					continue;

				int value = instructions[i].GetLdcI4Constant();
				if (!groups.TryGetValue(value, out var group))
					groups[value] = group = new List<int>();

				group.Add(i);
				// Preceding nops join the class because a branch may target them instead of the
				// ldc.i4 itself.
				int step = i - 1;
				while (step >= 0 && instructions[step].OpCode.Code == CilCode.Nop)
					group.Add(step--);
			}

			classes = new Dictionary<int,int[]>();
			foreach (var instrGroup in groups.Values)
			{
				var array = instrGroup.ToArray();
				foreach (int at in array)
					classes[at] = array;
			}
		}

		// Copied to a local because a lambda cannot capture a ref parameter.
		var known = classes;

		// Materialized first so writing to exits in the loop below does not disturb the
		// enumeration.
		var both = exits.Select(p => (p.Value, known.GetValueOrDefault(p.Key))).ToArray();
		if (both[0].Item2 != null && both[0].Item2 == both[1].Item2)
			return;

		foreach (var (value, group) in both)
		{
			if (group != null)
				foreach (int at in group)
					exits[at] = value;
		}
	}

	/// <summary>
	/// Linear search by reference; returns -1 when the instruction is not in the body, including
	/// when it is null.
	/// </summary>
	private static int Position(CilMethodBody body, CilInstruction? instruction)
	{
		for (int i = 0; i < body.Instructions.Count; i++)
			if (body.Instructions[i] == instruction)
				return i;

		return -1;
	}

	// ---------------------------------------------------------------------------
	// Recovery
	// ---------------------------------------------------------------------------

	internal static int Run(IEnumerable<ModuleDefinition> modules, IEnumerable<MethodAnalysisContext> sources)
	{
		// Both inputs are buffered because they are enumerated more than once.
		var definitionModules = modules.ToArray();
		var contexts = sources.ToArray();

		// Collects the full names of the declaring types of every field and method operand in the
		// definition modules; only framework methods whose own type appears here are probed.
		var declaring = new HashSet<string>(StringComparer.Ordinal);
		foreach (var body in definitionModules.SelectMany(m => m.GetAllTypes()).SelectMany(t => t.Methods).Select(m => m.CilMethodBody).OfType<CilMethodBody>())
			foreach (var instruction in body.Instructions)
			{
				if (instruction.Operand is IFieldDescriptor { DeclaringType: { } field })
					declaring.Add(field.FullName);

				if (instruction.Operand is IMethodDescriptor { DeclaringType: { } method })
					declaring.Add(method.FullName);
			}

		// Instance field offsets of the analysed types, keyed by the AsmResolver field's full
		// name; TryRead uses them to turn ldflda into owner-plus-offset arithmetic.
		var facts = new Facts();
		foreach (var field in contexts.Select(c => c.DeclaringType).Distinct().SelectMany(t => t.Fields))
		{
			if (field.BackingData != null && !field.IsStatic && field.GetExtraData<FieldDefinition>("AsmResolverField") is { } backing)
			{
				facts.Offsets[backing.FullName] = field.Offset;
				facts.OffsetOwners[backing.FullName] = backing;
			}
		}

		var proofs = new List<Proof>();
		// Getters sort first (key 0), so their facts are already in facts.Getters when operators
		// and predicates are read, and calls to them fold into field reads. OrderBy is stable, so
		// the remaining order is kept.
		foreach (var context in contexts.OrderBy(c => c.GetExtraData<MethodDefinition>("AsmResolverMethod")?.IsGetMethod != true ? 1 : 0))
		{
			var method = context.GetExtraData<MethodDefinition>("AsmResolverMethod");
			if (method == null || method.DeclaringType is not { } owner || !declaring.Contains(owner.FullName))
				continue;
			// Only methods of framework assemblies that have a native pointer are probed.
			if (!FrameworkAssemblies.IsFramework(method.DeclaringModule!.Assembly!.Name!.ToString()) || context.UnderlyingPointer == 0)
				continue;
			if (!(Operator(method) || ScalarPredicate(method) || Getter(method)))
				continue;

			// GenerateIl may give the method a new body; the templates below are read from that
			// body, and the finally block then puts the saved one back.
			var original = method.CilMethodBody;
			var previousProbe = IlGenerator.Probing;
			try
			{
				IlGenerator.Probing = true;

				context.Analyze();
				// A null control-flow graph also compares unequal to 0, so such methods are
				// skipped too.
				if (context.ControlFlowGraph?.ExceptionalEntries.Count != 0)
					continue;

				IlGenerator.GenerateIl(context, method);

				if (Getter(method))
				{
					// All probe diagnostics (warnings, fabricated values, invented values) must be
					// zero for the generated IL to be accepted.
					if (TryGetter(method, context.AnalysisWarnings.Count, IlGenerator.FabricatedValuesInMethod, context.InventedUnnameableValue, out var field))
					{
						facts.Getters[method.FullName] = field!;
						facts.GetterOwners[method.FullName] = method;
					}
				}
				else if (TryProof(method, facts, context.AnalysisWarnings.Count, IlGenerator.FabricatedValuesInMethod, context.InventedUnnameableValue, out var proof))
				{
					proofs.Add(proof!);
				}
			}
			catch (Exception)
			{
				// A failure while probing only drops this method; finally still restores the
				// state.
				continue;
			}
			finally
			{
				// Runs even after continue, so the module keeps its saved body and the global
				// Probing flag returns to its earlier value.
				RestoreProbeBody(method, original);
				IlGenerator.Probing = previousProbe;
				context.ReleaseAnalysisData();
			}
		}

		// Applies the collected templates to every definition module; the result counts rewritten
		// regions and methods across all passes.
		var total = Run(definitionModules, proofs, facts);
		Logger.InfoNewline($"Framework operators: {proofs.Count} complete native templates, {facts.Getters.Count} getter facts, {total} refolds", "FrameworkOperatorInlining");
		return total;
	}

	/// <summary>
	/// Reassigns only when the body object changed, so an untouched body is left as it is.
	/// </summary>
	internal static void RestoreProbeBody(MethodDefinition method, CilMethodBody? saved)
	{
		if (!ReferenceEquals(method.CilMethodBody, saved))
			method.CilMethodBody = saved;
	}

	/// <summary>
	/// Accepts a public, parameterless instance get method that cannot be overridden, on a sealed,
	/// non-generic type that is either beforefieldinit or has no static constructor.
	/// </summary>
	private static bool Getter(MethodDefinition method)
	{
		if (!method.IsPublic || method.IsStatic || !method.IsGetMethod || method.Signature is not { ParameterTypes.Count: 0 })
			return false;

		if (!method.DeclaringType!.IsSealed || (method.IsVirtual && !method.IsFinal))
			return false;

		if (method.DeclaringType.GenericParameters.Count != 0)
			return false;

		if (method.DeclaringType.IsBeforeFieldInit)
			return true;

		return !method.DeclaringType.Methods.Any(m => m.IsStatic && m.IsConstructor);
	}

	/// <summary>
	/// Records a getter fact only when the probe was clean and the generated body, ignoring nops,
	/// is exactly 'ldarg this; ldfld F; ret', with F on the same type and of the getter's return
	/// type. Calls to the getter can then be read as reads of F.
	/// </summary>
	internal static bool TryGetter(MethodDefinition method, int warnings, int fabricated, bool invented, out IFieldDescriptor? field)
	{
		field = null;
		if (warnings != 0 || fabricated != 0 || invented || !Getter(method))
			return false;

		var body = method.CilMethodBody;
		// A null body also returns false here, because null != 0.
		if (body?.ExceptionHandlers.Count != 0)
			return false;

		var rows = body!.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
		if (rows.Length != 3 || !rows[0].IsLdarg() || rows[0].GetParameter(method.Parameters) != method.Parameters.ThisParameter || rows[1].OpCode.Code != CilCode.Ldfld ||
			rows[1].Operand is not IFieldDescriptor result || rows[2].OpCode.Code != CilCode.Ret ||
			!SignatureComparer.Default.Equals(result.DeclaringType, method.DeclaringType) ||
			!SignatureComparer.Default.Equals(result.Signature!.FieldType, method.Signature!.ReturnType))
		{
			return false;
		}

		field = result;
		return true;
	}

	/// <summary>
	/// Builds a template tree for an operator or scalar predicate. In formal mode TryRead turns
	/// argument loads into formals numbered by parameter index and rejects ldloc and ldstr. The
	/// read must consume every instruction, nops included, so nothing in the body is left outside
	/// the tree.
	/// </summary>
	internal static bool TryProof(MethodDefinition method, Facts facts, int warnings, int fabricated, bool invented, out Proof? proof)
	{
		proof = null;
		if (warnings != 0 || fabricated != 0 || invented || (!Operator(method) && !ScalarPredicate(method)) || AsyncBody(method))
			return false;

		var body = method.CilMethodBody;
		if (body == null || !TryRead(body, 0, facts, true, out var tree, out var used, null, null, null) || used.Count != body.Instructions.Count)
			return false;

		proof = new Proof(method, tree!);
		return true;
	}

	/// <summary>
	/// Matches a public static special-name method on a public, non-generic class: two parameters
	/// of the declaring type, a bool result, the default calling convention, and a type that is
	/// beforefieldinit or has no static constructor.
	/// </summary>
	internal static bool Operator(MethodDefinition method)
	{
		if (!method.IsPublic || !method.IsStatic || !method.IsSpecialName || method.IsConstructor ||
			method.DeclaringType is not { IsPublic: true, IsValueType: false, GenericParameters.Count: 0 } owner || method.GenericParameters.Count != 0)
		{
			return false;
		}

		if (method.Signature is not { ParameterTypes.Count: 2, ReturnType.FullName: "System.Boolean", Attributes: CallingConventionAttributes.Default } ||
			method.Signature.GenericParameterCount != 0 || !owner.IsBeforeFieldInit && owner.Methods.Any(m => m.IsStatic && m.IsConstructor))
		{
			return false;
		}

		return method.Signature.ParameterTypes.All(p => SignatureComparer.Default.Equals(p, owner.ToTypeSignature()));
	}

	/// <summary>
	/// Same shape as Operator, but for a method that is not special-name, takes one parameter of
	/// the declaring type, returns bool and has no vararg sentinel parameters.
	/// </summary>
	internal static bool ScalarPredicate(MethodDefinition method)
	{
		if (!method.IsPublic || !method.IsStatic || method.IsSpecialName || method.IsConstructor ||
			method.DeclaringType is not { IsPublic: true, IsValueType: false, GenericParameters.Count: 0 } owner || method.GenericParameters.Count != 0)
		{
			return false;
		}

		if (method.Signature is not { ParameterTypes.Count: 1, ReturnType.ElementType: ElementType.Boolean, Attributes: CallingConventionAttributes.Default } ||
			method.Signature.GenericParameterCount != 0 || method.Signature.IncludeSentinel || method.Signature.SentinelParameterTypes.Count != 0 ||
			!owner.IsBeforeFieldInit && owner.Methods.Any(m => m.IsStatic && m.IsConstructor))
		{
			return false;
		}

		return SignatureComparer.Default.Equals(method.Signature.ParameterTypes[0], owner.ToTypeSignature());
	}

	/// <summary>
	/// First pass: in each bool-returning method, looks for a region that starts at an argument,
	/// local or string load, ends in its own returns and matches exactly one applicable template.
	/// That region becomes 'inputs; call template; ret'. At most one rewrite happens per method in
	/// this pass, and the branch-based passes follow.
	/// </summary>
	internal static int Run(IEnumerable<ModuleDefinition> modules, IEnumerable<Proof> proofs, Facts facts)
	{
		var definitionModules = modules.ToArray();
		var templates = proofs.ToArray();
		int total = 0;
		if (templates.Length == 0)
			return 0;

		foreach (var module in definitionModules)
		{
			foreach (var method in module.GetAllTypes().SelectMany(t => t.Methods))
			{
				if (method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body || AsyncBody(method) || method.Signature!.ReturnType.FullName != "System.Boolean")
					continue;

				// Only templates whose declaring type appears among the method's parameter or
				// local types can bind inputs here.
				var inputTypes = new HashSet<string>(method.Parameters.Select(p => p.ParameterType.FullName).Concat(body.LocalVariables.Select(l => l.VariableType.FullName)));
				var applicable = templates.Where(p => inputTypes.Contains(p.Method.DeclaringType!.FullName)).ToArray();
				if (applicable.Length == 0)
					continue;

				// When a scalar predicate applies, a plain field read also qualifies a region, not
				// only object address arithmetic.
				bool scalar = applicable.Any(p => ScalarPredicate(p.Method));
				Dictionary<CilLocalVariable,Expr>? aliases = null;
				for (int at = 0; at < body.Instructions.Count; at++)
				{
					var load = body.Instructions[at];
					if (!load.IsLdarg() && !load.IsLdloc() && load.OpCode.Code != CilCode.Ldstr)
						continue;
					// Read without exits, so the region has to end in ret instructions.
					if (!TryRead(body, at, facts, false, out var tree, out var used, null, null, null))
						continue;

					// Operator templates are tried only on regions that do raw address arithmetic
					// on an object, and scalar ones only on regions that read a field.
					bool objectInput = HasObjectAddress(tree!);
					bool fieldInput = scalar && HasField(tree!);
					if (!objectInput && !fieldInput)
						continue;

					if (objectInput)
					{
						if (aliases == null)
							aliases = InputAliases(body);
						// Re-read with aliases, so a local copied once from an argument or string
						// unifies as that argument or string.
						if (aliases.Count != 0 && !TryRead(body, at, facts, false, out tree, out used, null, null, aliases))
							continue;
					}

					// Arguments and locals proven non-null before at let Match skip null guards;
					// AddAliasNonNullFacts tolerates a null aliases map.
					var nonnull = DominatingNonNull(body, at);
					AddAliasNonNullFacts(body, aliases, nonnull);
					var options = new List<(Proof Proof, Dictionary<int,Expr> Inputs)>();
					foreach (var candidate in applicable)
					{
						// A template is never folded back into its own body.
						if (ReferenceEquals(candidate.Method, method))
							continue;
						if (!(Operator(candidate.Method) && objectInput || ScalarPredicate(candidate.Method) && fieldInput))
							continue;

						var inputs = new Dictionary<int,Expr>();
						// The count check ensures every formal was bound.
						if (Match(candidate.Body, tree!, inputs, nonnull, false) && inputs.Count == candidate.Method.Signature!.ParameterTypes.Count)
							options.Add((candidate, inputs));
					}

					// A second match would make the choice ambiguous; Closed then requires that no
					// jump enters the region except at its first instruction.
					if (options.Count != 1 || !Closed(body, at, used))
						continue;
					// Inputs must be loads whose argument or local never has its address taken in
					// this body.
					if (options[0].Inputs.Values.Any(v => !StableInput(body, v.Input!)))
						continue;

					var selected = options[0];
					var predicate = body.Instructions[at];
					var replacement = new List<CilInstruction>();
					// Formal keys are the parameter indices of the static template, so this loop
					// emits inputs in parameter order.
					for (int formal = 0; formal < selected.Inputs.Count; formal++)
					{
						var input = selected.Inputs[formal].Input!;
						replacement.Add(new CilInstruction(input.OpCode, input.Operand));
					}
					replacement.Add(new CilInstruction(CilOpCodes.Call, module.DefaultImporter.ImportMethod(selected.Proof.Method)));
					replacement.Add(new CilInstruction(CilOpCodes.Ret));

					// The first instruction is changed in place rather than replaced, so labels
					// that already point at the region start stay valid.
					predicate.OpCode = replacement[0].OpCode; predicate.Operand = replacement[0].Operand;
					// Removes from the highest index down so the indices still to be checked do
					// not shift.
					for (int i = body.Instructions.Count - 1; i > at; i--)
					{
						if (used.Contains(i))
							body.Instructions.RemoveAt(i);
					}
					for (int i = 1; i < replacement.Count; i++)
						body.Instructions.Insert(at + i, replacement[i]);

					total++;
					// Stops after one rewrite, since used and the loop position no longer match
					// the changed body.
					break;
				}
			}
		}

		// The branch-based passes run after the return-based one and add their own counts.
		total += RunBranches(definitionModules, templates, facts);

		PerfStats.Snapshot before = default;
		if (PerfStats.Enabled)
			before = PerfStats.Snapshot.Take();
		total += RunScalarBranches(definitionModules, templates, facts);
		if (PerfStats.Enabled)
			PerfStats.Report("FrameworkScalarPredicateInliningRecovery", PerfStats.Snapshot.Take() - before);
		return total;
	}

	/// <summary>
	/// Second pass: finds calls to bool-returning helpers that templates use as leaves, followed by
	/// brtrue or brfalse, and tries each earlier load as a region start. The region is read twice,
	/// once with the branch target as true and the fall-through as false, and once the other way
	/// round. When exactly one operator template matches across both readings, the region becomes
	/// 'inputs; call; brtrue true-exit; br false-exit'.
	/// </summary>
	private static int RunBranches(IEnumerable<ModuleDefinition> modules, Proof[] templates, Facts facts)
	{
		// A call to one of these helpers marks where a caller may contain an inlined template.
		var methods = templates.SelectMany(p => BooleanCalls(p.Body)).ToArray();
		if (methods.Length == 0)
			return 0;

		int count = 0;
		foreach (var module in modules)
		{
			foreach (var method in module.GetAllTypes().SelectMany(t => t.Methods))
			{
				if (method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body || AsyncBody(method))
					continue;

				var inputTypes = new HashSet<string>(method.Parameters.Select(p => p.ParameterType.FullName).Concat(body.LocalVariables.Select(l => l.VariableType.FullName)));
				var applicable = templates.Where(p => !ReferenceEquals(p.Method, method) && Operator(p.Method) && inputTypes.Contains(p.Method.DeclaringType!.FullName)).ToArray();
				if (applicable.Length == 0)
					continue;

				// Snapshot by identity: calls inserted by a rewrite are not in it, so they are
				// never treated as helper calls again.
				var original = new HashSet<CilInstruction>(body.Instructions, new InstructionIdentity());
				Dictionary<CilLocalVariable,Expr>? aliases = null;
				bool changed = false;
				for (int at = 0; at + 1 < body.Instructions.Count && !changed; at++)
				{
					var call = body.Instructions[at];
					if (!original.Contains(call) || call.OpCode.Code is not (CilCode.Call or CilCode.Callvirt))
						continue;
					if (call.Operand is not IMethodDescriptor helper || !methods.Any(h => SignatureComparer.Default.Equals(h, helper)))
						continue;

					// Nops may sit between the call and the branch.
					int branch = at + 1;
					while (branch < body.Instructions.Count && body.Instructions[branch].OpCode.Code == CilCode.Nop)
						branch++;
					if (branch + 1 >= body.Instructions.Count)
						continue;

					var compare = body.Instructions[branch];
					if (compare.OpCode.Code is not (CilCode.Brtrue or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brfalse_S))
						continue;
					if (compare.Operand is not CilInstructionLabel label)
						continue;
					int target = Position(body, label.Instruction);
					int successor = branch + 1;
					// If both arms lead to the same instruction, there is no predicate to recover.
					if (target < 0 || target == successor)
						continue;

					// Computed lazily, at most once per method.
					aliases ??= InputAliases(body);
					for (int start = 0; start <= at && !changed; start++)
					{
						var load = body.Instructions[start];
						if (!load.IsLdarg() && !load.IsLdloc() && load.OpCode.Code != CilCode.Ldstr)
							continue;

						HashSet<string>? nonnull = null;
						var options = new List<(Proof Proof, Dictionary<int,Expr> Inputs, HashSet<int> Used, int TrueExit, int FalseExit)>();
						// Each polarity gives the two exits opposite truth values. TryRead turns
						// reaching an exit into constant 1 or 0 without consuming it, so the exits
						// stay outside used.
						foreach (bool branchValue in new[] { false, true })
						{
							var selectedExits = new Dictionary<int,bool> { [target] = branchValue, [successor] = !branchValue };
							// The region must contain the helper call and do object address
							// arithmetic.
							if (!TryRead(body, start, facts, false, out var tree, out var used, selectedExits, null, aliases) || !used.Contains(at) || !HasObjectAddress(tree!))
								continue;

							if (nonnull == null)
							{
								nonnull = DominatingNonNull(body, start);
								AddAliasNonNullFacts(body, aliases, nonnull);
							}

							foreach (var candidate in applicable)
							{
								var inputs = new Dictionary<int,Expr>();
								if (Match(candidate.Body, tree!, inputs, nonnull, true) && inputs.Count == candidate.Method.Signature!.ParameterTypes.Count &&
									inputs.Values.All(v => StableInput(body, v.Input!)) && Closed(body, start, used))
								{
									// Records which exit stands for true in this reading.
									options.Add((candidate, inputs, used, branchValue ? target : successor, branchValue ? successor : target));
								}
							}
						}

						// No match, or several across candidates and polarities: try the next
						// start.
						if (options.Count != 1)
							continue;

						var selected = options[0];
						// The labels are created on the exit instructions themselves, which are
						// never in Used, so they survive the removal below.
						var whenTrue = body.Instructions[selected.TrueExit];
						var whenFalse = body.Instructions[selected.FalseExit];
						// Inputs are ordered by formal index to follow the parameter order.
						var replacement = selected.Inputs.OrderBy(p => p.Key).Select(p => new CilInstruction(p.Value.Input!.OpCode, p.Value.Input.Operand)).ToList();
						replacement.Add(new CilInstruction(CilOpCodes.Call, module.DefaultImporter.ImportMethod(selected.Proof.Method)));
						replacement.Add(new CilInstruction(CilOpCodes.Brtrue, whenTrue.CreateLabel()));
						replacement.Add(new CilInstruction(CilOpCodes.Br, whenFalse.CreateLabel()));

						load.OpCode = replacement[0].OpCode;
						load.Operand = replacement[0].Operand;
						for (int i = body.Instructions.Count - 1; i > start; i--)
						{
							if (selected.Used.Contains(i))
								body.Instructions.RemoveAt(i);
						}
						for (int i = 1; i < replacement.Count; i++)
							body.Instructions.Insert(start + i, replacement[i]);

						count++;
						changed = true;
					}

					if (changed)
					{
						// Positions shifted, so the scan restarts; the loop increment brings at
						// back to 0.
						at = -1;
						changed = false;
					}
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Treats a method as async state-machine code when its type implements IAsyncStateMachine or
	/// it carries AsyncStateMachineAttribute; such methods are skipped when building proofs and
	/// when rewriting.
	/// </summary>
	private static bool AsyncBody(MethodDefinition method)
	{
		var owner = method.DeclaringType;
		return owner?.Interfaces.Any(i => i.Interface?.FullName == "System.Runtime.CompilerServices.IAsyncStateMachine") == true ||
			method.CustomAttributes.Any(a => a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute");
	}

	/// <summary>
	/// True when any expression in any node, condition or leaf, is flagged ObjectAddress; TryRead
	/// sets that flag only for an add of an 8-byte constant to a reference-typed input.
	/// </summary>
	private static bool HasObjectAddress(Tree tree)
	{
		static bool ObjectAddress(Expr expression)
		{
			return expression.ObjectAddress || expression.Children.Any(ObjectAddress);
		}

		return ObjectAddress(tree.Value) || tree.Taken != null && (HasObjectAddress(tree.Taken) || HasObjectAddress(tree.Fallthrough!));
	}

	/// <summary>
	/// True when any expression anywhere in the tree has a field member, which includes getter
	/// calls that TryRead folded into field reads.
	/// </summary>
	private static bool HasField(Tree tree)
	{
		static bool Field(Expr expression)
		{
			return expression.Member is IFieldDescriptor || expression.Children.Any(Field);
		}

		return Field(tree.Value) || tree.Taken != null && (HasField(tree.Taken) || HasField(tree.Fallthrough!));
	}

	/// <summary>
	/// Accepts an argument or local load only when the body never takes that argument's or local's
	/// address; string literals always qualify, and every other instruction is rejected.
	/// </summary>
	private static bool StableInput(CilMethodBody body, CilInstruction input)
	{
		if (input.IsLdarg())
		{
			var parameter = input.GetParameter(body.Owner!.Parameters);
			return !body.Instructions.Any(r =>
				(r.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S) && r.GetParameter(body.Owner.Parameters) == parameter);
		}

		if (input.IsLdloc())
		{
			var local = input.GetLocalVariable(body.LocalVariables)!;
			return !body.Instructions.Any(r =>
				(r.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S) && r.GetLocalVariable(body.LocalVariables) == local);
		}

		return input.OpCode.Code == CilCode.Ldstr;
	}

	/// <summary>
	/// Checks that the used instructions form a region entered only at start. Every branch or
	/// switch outside the region may target only outside instructions or start itself, and a label
	/// that is not an instruction label fails. Each used instruction whose predecessor is unused
	/// must follow an unconditional transfer. Example: with used {4,5,6,9}, a conditional branch at
	/// 8 would fall into 9, so the check fails.
	/// </summary>
	private static bool Closed(CilMethodBody body, int start, HashSet<int> used)
	{
		var inside = new HashSet<CilInstruction>(used.Select(i => body.Instructions[i]), new InstructionIdentity());
		foreach (var row in body.Instructions.Where(r => !inside.Contains(r)))
		{
			var operand = row.Operand;
			// An operand may be a single label or a list of labels, as for switch.
			var labels = operand is ICilLabel label ? new[] { label } : operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>();
			foreach (var arm in labels)
			{
				if (arm is not CilInstructionLabel instructionLabel || inside.Contains(instructionLabel.Instruction!) && instructionLabel.Instruction != body.Instructions[start])
					return false;
			}
		}

		foreach (int i in used.Where(i => i > start && !used.Contains(i - 1)))
		{
			switch (body.Instructions[i - 1].OpCode.FlowControl)
			{
				case CilFlowControl.Return or CilFlowControl.Branch or CilFlowControl.Throw: continue;
				default: return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Unifies a template tree with a caller tree and binds template formals to caller inputs in
	/// inputs. With branchLeaves, a template leaf ceq matches a caller branch returning 1 or 0, and
	/// a caller zero test returning 0 or 1 matches a template leaf. A null test on a known non-null
	/// or string-literal input, on the caller side or on an already bound template formal, is
	/// skipped to its not-null arm. Otherwise the match is plain structural unification.
	/// </summary>
	internal static bool Match(Tree source, Tree caller, Dictionary<int,Expr> inputs, HashSet<string> nonnull, bool branchLeaves = false)
	{
		// A template leaf 'ceq a b' matches the caller's 'if (a == b) 1 else 0'.
		if (branchLeaves && source.Taken == null && source.Value.Operation == "Ceq" && source.Value.Children.Length == 2 &&
			caller.Taken != null && caller.Value.Operation == "equal" &&
			caller.Taken is { Taken: null, Value: { Operation: "constant:1", Type: "i4" } } &&
			caller.Fallthrough is { Taken: null, Value: { Operation: "constant:0", Type: "i4" } })
		{
			return Unify(new Expr("equal", "bool", source.Value.Children), caller.Value, inputs);
		}

		// The caller's 'if (x == 0) 0 else 1' is the boolean x itself, so the template leaf is
		// unified with x.
		if (branchLeaves && source.Taken == null && caller.Taken != null && caller.Value.Operation == "equal" && caller.Value.Children.Length == 2 &&
			caller.Value.Children[1].Operation == "constant:0" &&
			caller.Taken is { Taken: null, Value: { Operation: "constant:0", Type: "i4" } } &&
			caller.Fallthrough is { Taken: null, Value: { Operation: "constant:1", Type: "i4" } })
		{
			return Unify(source.Value, caller.Value.Children[0], inputs);
		}

		// Tree.Taken is the arm where the equality holds, so Fallthrough is the path where the
		// input is not null.
		if (caller.Taken != null && caller.Value.Operation == "equal" && caller.Value.Children.Length == 2 && caller.Value.Children[0].Input != null &&
			(nonnull.Contains(caller.Value.Children[0].Operation) || LiteralInput(caller.Value.Children[0])) &&
			caller.Value.Children[1] is { Operation: "constant:0", Type: "null" })
		{
			return Match(source, caller.Fallthrough!, inputs, nonnull, branchLeaves);
		}

		// Applies only after the guarded formal is already bound, because the bound caller
		// expression decides whether it is known non-null.
		if (source.Taken != null && source.Value.Operation == "equal" && source.Value.Children.Length == 2 &&
			source.Value.Children[0] is { Formal: >= 0 } guardInput && source.Value.Children[1] is { Operation: "constant:0", Type: "null" } &&
			inputs.TryGetValue(guardInput.Formal, out var nonNullGuard) && (nonnull.Contains(nonNullGuard.Operation) || LiteralInput(nonNullGuard)))
		{
			return Match(source.Fallthrough!, caller, inputs, nonnull, branchLeaves);
		}

		if (!Unify(source.Value, caller.Value, inputs))
			return false;

		// A leaf matches only a leaf; a branch needs both of its arms to match in order.
		if (source.Taken == null)
			return caller.Taken == null;

		return caller.Taken != null && caller.Fallthrough != null && Match(source.Taken, caller.Taken, inputs, nonnull, branchLeaves) && Match(source.Fallthrough!, caller.Fallthrough, inputs, nonnull, branchLeaves);
	}

	/// <summary>
	/// Returns the keys, 'argument:N' or 'local:N' as TryRead uses them, of reference-typed
	/// arguments and locals that are non-null whenever start is reached. A candidate is a brtrue or
	/// brfalse directly after a plain load, where start is reachable from exactly one arm and that
	/// arm is the non-null one. Every path from the entry to start must pass the check, and no
	/// store to the variable may lie on a path from that arm to start.
	/// </summary>
	private static HashSet<string> DominatingNonNull(CilMethodBody body, int start)
	{
		var result = new HashSet<string>();
		var rows = body.Instructions;

		// A label that does not resolve to an instruction is treated as a jump to start, so
		// reaching start is assumed rather than ruled out.
		int Resolve(ICilLabel label)
		{
			int position = label is CilInstructionLabel instructionLabel ? Position(body, instructionLabel.Instruction) : -1;
			return position >= 0 ? position : start;
		}

		IEnumerable<int> Successors(int at)
		{
			var row = rows[at];
			if (row.OpCode.FlowControl is CilFlowControl.Return or CilFlowControl.Throw)
				yield break;

			if (row.Operand is ICilLabel label)
				yield return Resolve(label);

			if (row.Operand is IEnumerable<ICilLabel> labels)
				foreach (var arm in labels)
					yield return Resolve(arm);

			if (row.OpCode.FlowControl != CilFlowControl.Branch && at + 1 < rows.Count)
				yield return at + 1;
		}

		// Depth-first reachability search; avoid names one instruction that paths may not pass,
		// which tests whether the check dominates start.
		bool CanReach(int from, int target, int avoid = -1)
		{
			var pending = new Stack<int>();
			var seen = new HashSet<int>();
			pending.Push(from);
			while (pending.Count != 0)
			{
				int at = pending.Pop();
				if (at == avoid || at < 0 || at >= rows.Count || !seen.Add(at))
					continue;
				if (at == target)
					return true;
				foreach (int next in Successors(at))
					pending.Push(next);
			}

			return false;
		}

		bool Stores(CilInstruction instruction, CilInstruction load)
		{
			if (load.IsLdarg())
				return instruction.OpCode.Code is CilCode.Starg or CilCode.Starg_S && instruction.GetParameter(body.Owner!.Parameters) == load.GetParameter(body.Owner.Parameters);

			return instruction.IsStloc() && instruction.GetLocalVariable(body.LocalVariables) == load.GetLocalVariable(body.LocalVariables);
		}

		// Starts at 1 because the load must sit directly before the branch.
		for (int i = 1; i < start; i++)
		{
			var check = rows[i];
			if (check.OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S or CilCode.Brtrue or CilCode.Brtrue_S))
				continue;
			var load = rows[i - 1];
			if ((!load.IsLdarg() && !load.IsLdloc()) || check.Operand is not CilInstructionLabel label)
				continue;
			var type = load.IsLdarg() ? load.GetParameter(body.Owner!.Parameters)!.ParameterType : load.GetLocalVariable(body.LocalVariables)!.VariableType;
			if (type.IsValueType || type is ByReferenceTypeSignature or PointerTypeSignature)
				continue;
			int target = Position(body, label.Instruction);
			// Whether start can be reached from the jump target and from the fall-through.
			bool @true = CanReach(target, start);
			bool @false = CanReach(i + 1, start);
			// No fact when start is reachable from both arms or from neither, or when start can be
			// reached from the entry without passing the check.
			if (@true == @false || CanReach(0, start, i))
				continue;
			// brtrue jumps on non-null and brfalse on null, so the arm reaching start must be the
			// jump exactly for brtrue. Example: 'ldarg.1; brfalse L' with start only on the
			// fall-through gives @true false and taken false, so argument 1 is non-null at start.
			bool taken = check.OpCode.Code is CilCode.Brtrue or CilCode.Brtrue_S;
			if (@true != taken)
				continue;

			string key = load.IsLdarg() ? "argument:" + load.GetParameter(body.Owner!.Parameters)!.Index.ToString() : "local:" + body.LocalVariables.IndexOf(load.GetLocalVariable(body.LocalVariables)!).ToString();
			int successor = @true ? target : i + 1;
			// The fact is dropped if any store to the same variable lies on a path from the
			// non-null arm to start.
			if (!rows.Select((instruction, at) => (instruction, at)).Any(p => Stores(p.instruction, load) && CanReach(successor, p.at) && CanReach(p.at, start)))
				result.Add(key);
		}

		return result;
	}

	/// <summary>
	/// A template formal binds to any caller load with the same type string and input type. A
	/// formal seen again must meet a structurally equal expression, so 'a == a' matches only the
	/// same input twice. Every other node must agree in operation, type, member and child count,
	/// and children are unified in order.
	/// </summary>
	private static bool Unify(Expr source, Expr caller, Dictionary<int,Expr> inputs)
	{
		if (source.Formal >= 0)
		{
			if (caller.Input == null || caller.Type != source.Type || !SignatureComparer.Default.Equals(source.InputType, caller.InputType))
				return false;
			if (inputs.TryGetValue(source.Formal, out var previous))
				return Equal(previous, caller);
			inputs.Add(source.Formal, caller);
			return true;
		}

		return source.Operation == caller.Operation && source.Type == caller.Type && SameMember(source.Member, caller.Member) &&
			source.Children.Length == caller.Children.Length && source.Children.Zip(caller.Children, (a, b) => Unify(a, b, inputs)).All(b => b);
	}

	/// <summary>
	/// Fields and methods compare by signature, not by object identity; any other member kind never
	/// matches.
	/// </summary>
	private static bool SameMember(object? a, object? b)
	{
		return a switch
		{
			IFieldDescriptor fieldA => b is IFieldDescriptor fieldB && SignatureComparer.Default.Equals(fieldA, fieldB),
			IMethodDescriptor methodA => b is IMethodDescriptor methodB && SignatureComparer.Default.Equals(methodA, methodB),
			null => b == null,
			_ => false
		};
	}

	/// <summary>
	/// ldstr never pushes null, so a literal input needs no null guard.
	/// </summary>
	private static bool LiteralInput(Expr value)
	{
		return value.Input != null && value.Type == "System.String" && value.Operation.StartsWith("literal:", StringComparison.Ordinal);
	}

	/// <summary>
	/// Structural comparison that ignores Input, Formal, InputType and ObjectAddress, so two
	/// separate loads of the same argument count as equal.
	/// </summary>
	private static bool Equal(Expr a, Expr b)
	{
		return a.Operation == b.Operation && a.Type == b.Type && SameMember(a.Member, b.Member) && a.Children.Length == b.Children.Length &&
			a.Children.Zip(b.Children, Equal).All(x => x);
	}

	/// <summary>
	/// Symbolically executes the body from start and builds a decision tree. Straight code pushes
	/// Expr nodes on a stack, a conditional branch becomes a Tree whose Taken arm is where its
	/// equality holds, and each ret becomes a leaf holding the one value left. used receives every
	/// index read. In formal mode arguments become formals and locals and literals fail. exits
	/// turns named positions into constant 1 or 0 leaves, positions resolves labels, and aliases
	/// substitutes copy locals.
	/// </summary>
	internal static bool TryRead(CilMethodBody body, int start, Facts facts, bool formal, out Tree? result, out HashSet<int> used, IReadOnlyDictionary<int,bool>? exits = null, IReadOnlyDictionary<CilInstruction,int>? positions = null, IReadOnlyDictionary<CilLocalVariable,Expr>? aliases = null)
	{
		result = null;
		used = new HashSet<int>();
		if (body.ExceptionHandlers.Count != 0)
			return false;

		var rows = body.Instructions;
		var consumed = used;
		var active = new HashSet<int>();
		var memo = new Dictionary<int, Tree?>();

		int? Target(CilInstruction instruction)
		{
			if (instruction.Operand is not CilInstructionLabel label)
				return null;

			int position = positions != null && label.Instruction != null
				? positions.TryGetValue(label.Instruction, out int known) ? known : -1
				: Position(body, label.Instruction);
			return position >= 0 ? position : null;
		}

		Tree? Read(int at)
		{
			// Exits become leaves before anything is consumed, so exit instructions never enter
			// used.
			if (exits != null && exits.TryGetValue(at, out bool explicitExit))
				return new Tree(new Expr(explicitExit ? "constant:1" : "constant:0", "i4", Array.Empty<Expr>()));

			// Join points reached from several branches are read once and reused.
			if (memo.TryGetValue(at, out var cached))
				return cached;
			// Reaching an instruction that is still being read means a loop, which has no tree
			// form.
			if (!active.Add(at))
				return null;

			int entry = at;
			var pending = new Stack<Expr>();

			// Clears the in-progress mark and caches the result for this entry, including a
			// failure.
			Tree? Finish(Tree? value)
			{
				active.Remove(entry);
				memo[entry] = value;
				return value;
			}

			while (at < rows.Count)
			{
				consumed.Add(at);
				var row = rows[at++];
				var code = row.OpCode.Code;
				if (code == CilCode.Nop)
					continue;

				if (row.IsLdarg())
				{
					var parameter = row.GetParameter(body.Owner!.Parameters)!;
					// In formal mode the parameter index becomes Formal and Input stays null;
					// otherwise Input records the load so a rewrite can copy it.
					pending.Push(new Expr("argument:" + parameter.Index, parameter.ParameterType.FullName, Array.Empty<Expr>(), formal ? null : row, formal ? parameter.Index : -1, null, parameter.ParameterType));
				}
				else if (!formal && row.IsLdloc())
				{
					var local = row.GetLocalVariable(body.LocalVariables)!;
					// An aliased local reads as its source expression but keeps this load as
					// Input.
					if (aliases != null && aliases.TryGetValue(local, out var alias))
						pending.Push(alias with { Input = row });
					else
						pending.Push(new Expr("local:" + body.LocalVariables.IndexOf(local), local.VariableType.FullName, Array.Empty<Expr>(), row, -1, null, local.VariableType));
				}
				else if (row.IsLdcI4())
				{
					pending.Push(Constant("i4", row.GetLdcI4Constant()));
				}
				else if (!formal && code == CilCode.Ldstr)
				{
					pending.Push(new Expr("literal:" + row.Operand?.ToString(), "System.String", Array.Empty<Expr>(), row, -1, null, body.Owner!.DeclaringModule!.CorLibTypeFactory.String));
				}
				else if (code == CilCode.Ldc_I8)
				{
					pending.Push(Constant("i8", row.Operand!));
				}
				else if (code == CilCode.Ldnull)
				{
					pending.Push(Constant("null", 0));
				}
				else if (code is CilCode.Ldfld or CilCode.Ldflda)
				{
					if (pending.Count == 0 || row.Operand is not IFieldDescriptor field)
						return Finish(null);
					var owner = pending.Pop();
					if (code == CilCode.Ldflda)
					{
						// ldflda is accepted only for fields with a known native offset and
						// becomes owner plus offset, the shape raw address arithmetic in a caller
						// has. Example: offset 16 gives Add(owner, constant:16 of type i8), typed
						// native.
						if (!facts.Offsets.TryGetValue(field.FullName, out long offset) || !facts.OffsetOwners.TryGetValue(field.FullName, out var fieldOwner) || !SignatureComparer.Default.Equals(fieldOwner, field))
							return Finish(null);
						pending.Push(new Expr("Add", "native", new[] { owner, Constant("i8", offset) }));
					}
					else
						pending.Push(new Expr("field:" + field.FullName, field.Signature!.FieldType.FullName, new[] { owner }, null, -1, field, field.Signature.FieldType));
				}
				else if (code is CilCode.Call or CilCode.Callvirt)
				{
					if (row.Operand is not IMethodDescriptor method || method.Signature is not { } signature || signature.ReturnType.FullName == "System.Void")
						return Finish(null);
					// Instance calls also pop the receiver.
					int arity = signature.ParameterTypes.Count + (signature.HasThis ? 1 : 0);
					if (pending.Count < arity)
						return Finish(null);
					var arguments = new Expr[arity];
					for (int i = arity - 1; i >= 0; i--)
						arguments[i] = pending.Pop();
					// A call to a known getter yields the same operation, type and member as a
					// direct ldfld of its backing field, so the two unify.
					if (facts.Getters.TryGetValue(method.FullName, out var getter) && facts.GetterOwners.TryGetValue(method.FullName, out var getterOwner) && SignatureComparer.Default.Equals(getterOwner, method))
						pending.Push(new Expr("field:" + getter.FullName, getter.Signature!.FieldType.FullName, arguments, null, -1, getter));
					else
						pending.Push(new Expr(code + ":" + method.FullName, signature.ReturnType.FullName, arguments, null, -1, method));
				}
				else if (code == CilCode.Cgt_Un)
				{
					if (pending.Count < 2)
						return Finish(null);
					var second = pending.Pop();
					var first = pending.Pop();
					// cgt.un against 0 is an unsigned not-zero test; it is kept only for 32-bit or
					// narrower integers, chars and bools.
					if (second is not { Operation: "constant:0", Type: "i4" } ||
						first.Type is not ("System.Int16" or "System.Int32" or "System.SByte" or "System.UInt16" or "System.UInt32" or "System.Byte" or "System.Char" or "i4" or "System.Boolean"))
					{
						return Finish(null);
					}

					pending.Push(new Expr("nonzero", "i4", new[] { first }));
				}
				else if (code is CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Ceq)
				{
					if (pending.Count < 2)
						return Finish(null);
					var right = pending.Pop();
					var left = pending.Pop();
					// ceq(nonzero(x), 0) tests the same thing as ceq(x, 0), so the wrapper is
					// dropped to give both forms one shape.
					if (code == CilCode.Ceq && left is { Operation: "nonzero", Children.Length: 1 } && right is { Operation: "constant:0", Type: "i4" })
						left = left.Children[0];

					// Comparisons yield i4, an add of an 8-byte constant yields a native address,
					// and other results keep the left operand's type.
					string type = code == CilCode.Ceq ? "i4" : code == CilCode.Add && right.Type == "i8" ? "native" : left.Type;
					// Flags pointer arithmetic done directly on a reference-typed input, which
					// HasObjectAddress looks for.
					bool objectAddress = code == CilCode.Add && right.Type == "i8" && left.InputType is { IsValueType: false } inputType &&
						inputType.ElementType is ElementType.String or ElementType.Class or ElementType.Array or ElementType.GenericInst or ElementType.Object or ElementType.SzArray;
					pending.Push(new Expr(code.ToString(), type, new[] { left, right }, null, -1, null, null, objectAddress));
				}
				else if (code == CilCode.Ret)
				{
					// A ret must leave exactly one value.
					return Finish(pending.Count == 1 ? new Tree(pending.Pop()) : null);
				}
				else if (code is CilCode.Br or CilCode.Br_S)
				{
					// Values may not be carried across an unconditional jump.
					if (pending.Count != 0 || Target(row) is not int destination)
						return Finish(null);
					return Finish(Read(destination));
				}
				else if (code is CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Brfalse or CilCode.Brtrue or CilCode.Beq or CilCode.Bne_Un)
				{
					Expr condition;
					if (code is CilCode.Beq_S or CilCode.Bne_Un_S or CilCode.Beq or CilCode.Bne_Un)
					{
						// Branch operands must be the only stack contents, so every arm starts
						// with an empty stack.
						if (pending.Count != 2)
							return Finish(null);
						var right = pending.Pop();
						var left = pending.Pop();
						condition = new Expr("equal", "bool", new[] { left, right });
					}
					else
					{
						if (pending.Count != 1)
							return Finish(null);
						var value = pending.Pop();
						if (value is { Operation: "nonzero", Children.Length: 1 })
							value = value.Children[0];
						// brtrue and brfalse test against zero: an int zero for i4 or Int32
						// values, a null constant otherwise. Example: 'ldarg.0; brfalse L' on an
						// object gives equal(argument:0, constant:0 of type null).
						condition = new Expr("equal", "bool", new[] { value, Constant(value.Type == "i4" || value.Type == "System.Int32" ? "i4" : "null", 0) });
					}

					if (Target(row) is not int destination)
						return Finish(null);
					var taken = Read(destination);
					// at already points past the branch, so this reads the fall-through arm.
					var fallthrough = Read(at);
					if (taken == null || fallthrough == null)
						return Finish(null);

					// brfalse and beq jump when the equality holds, so their target becomes Taken;
					// brtrue and bne.un jump when it fails, so their fall-through becomes Taken.
					bool branchesWhenEqual = code is CilCode.Brfalse_S or CilCode.Beq_S or CilCode.Brfalse or CilCode.Beq;
					return Finish(new Tree(condition, branchesWhenEqual ? taken : fallthrough, branchesWhenEqual ? fallthrough : taken));
				}
				else
				{
					return Finish(null);
				}
			}

			// Running off the end of the body without a ret fails.
			return Finish(null);
		}

		result = Read(start);
		return result != null;
	}

	/// <summary>
	/// Constants are identified by their invariant text; Constant("i4", 5) has operation constant:5
	/// and type i4.
	/// </summary>
	internal static Expr Constant(string type, object value)
	{
		return new Expr("constant:" + Convert.ToString(value, CultureInfo.InvariantCulture), type, Array.Empty<Expr>());
	}

	/// <summary>
	/// When a non-null local aliases an argument or string, the alias's own operation key is added
	/// too, because TryRead reads such a local as the alias expression.
	/// </summary>
	private static void AddAliasNonNullFacts(CilMethodBody body, IReadOnlyDictionary<CilLocalVariable,Expr>? aliases, HashSet<string> nonnull)
	{
		if (aliases == null || nonnull.Count == 0)
			return;
		foreach (var local in aliases)
			if (nonnull.Contains("local:" + body.LocalVariables.IndexOf(local.Key).ToString()))
				nonnull.Add(local.Value.Operation);
	}

	/// <summary>
	/// Maps copy locals to the expression they copy. Such a local has one store, at least one read
	/// and no address taken, its store dominates every read, and it is fed by ldstr (string locals
	/// only), by an argument never stored to or addressed, or by another such local of the same
	/// type. Dominance comes from an instruction-level graph, iterative dominators in reverse
	/// postorder and dominator-tree intervals. A label that does not resolve yields an empty map.
	/// </summary>
	internal static Dictionary<CilLocalVariable,Expr> InputAliases(CilMethodBody body)
	{
		var result = new Dictionary<CilLocalVariable,Expr>();
		var rows = body.Instructions;
		if (rows.Count == 0 || body.ExceptionHandlers.Count != 0)
			return result;

		var definitions = new Dictionary<CilLocalVariable,List<int>>();
		var reads = new Dictionary<CilLocalVariable,List<int>>();
		var addressed = new HashSet<CilLocalVariable>();
		var changedArguments = new HashSet<int>();
		for (int i = 0; i < rows.Count; i++)
		{
			var row = rows[i];
			if (row.OpCode.Code is CilCode.Ldarga or CilCode.Ldarga_S or CilCode.Starg or CilCode.Starg_S)
				changedArguments.Add(row.GetParameter(body.Owner!.Parameters)!.Index);
			if (row.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S)
				addressed.Add(row.GetLocalVariable(body.LocalVariables)!);
			if (row.IsStloc() || row.IsLdloc())
			{
				var local = row.GetLocalVariable(body.LocalVariables)!;
				var map = row.IsStloc() ? definitions : reads;
				if (!map.TryGetValue(local, out var list))
					map[local] = list = new List<int>();
				list.Add(i);
			}
		}

		// Returns early when no local has the single-store, read, never-addressed shape.
		if (!definitions.Any(p => p.Value.Count == 1 && reads.ContainsKey(p.Key) && !addressed.Contains(p.Key)))
			return result;

		var positions = rows.Select((row, at) => (row, at)).ToDictionary(p => p.row, p => p.at, new InstructionIdentity());
		var successors = new List<int>[rows.Count];
		var previous = new List<int>[rows.Count];
		for (int i = 0; i < rows.Count; i++)
		{
			successors[i] = new List<int>();
			previous[i] = new List<int>();
		}
		for (int i = 0; i < rows.Count; i++)
		{
			var row = rows[i];
			var labels = row.Operand is ICilLabel label ? new[] { label } : row.Operand as IEnumerable<ICilLabel> ?? Array.Empty<ICilLabel>();
			foreach (var arm in labels)
			{
				if (arm is not CilInstructionLabel { Instruction: { } target } || !positions.TryGetValue(target, out int position))
					return result;
				successors[i].Add(position);
			}

			// Unconditional transfers have no fall-through edge.
			if (row.OpCode.FlowControl is not (CilFlowControl.Return or CilFlowControl.Branch or CilFlowControl.Throw) && i + 1 < rows.Count)
				successors[i].Add(i + 1);

			foreach (int next in successors[i])
				previous[next].Add(i);
		}

		// Reverse postorder.
		var seen = new bool[rows.Count];
		var order = new List<int>();
		var stack = new Stack<(int At, bool Leave)>();
		stack.Push((0, false));
		while (stack.Count != 0)
		{
			var item = stack.Pop();
			if (item.Leave)
			{
				order.Add(item.At);
				continue;
			}

			if (seen[item.At])
				continue;

			seen[item.At] = true;
			stack.Push((item.At, true));
			for (int i = successors[item.At].Count - 1; i >= 0; i--)
				stack.Push((successors[item.At][i], false));
		}

		// parent holds each instruction's immediate dominator; the entry is its own parent, and
		// unreached instructions stay -1.
		order.Reverse();
		var rank = new int[rows.Count];
		var parent = Enumerable.Repeat(-1, rows.Count).ToArray();
		parent[0] = 0;
		for (int i = 0; i < order.Count; i++)
			rank[order[i]] = i;
		bool changed;
		// Refines immediate dominators until none changes; predecessors without an assigned
		// dominator yet are ignored.
		do
		{
			changed = false;
			foreach (int at in order.Skip(1))
			{
				int candidate = -1;
				foreach (int source in previous[at])
				{
					if (parent[source] < 0)
						continue;
					candidate = candidate < 0 ? source : Intersection(candidate, source);
				}

				if (parent[at] == candidate)
					continue;
				parent[at] = candidate;
				changed = true;
			}
		} while (changed);

		// Walks both nodes up the dominator tree, always moving the one later in reverse
		// postorder, until they meet at their common dominator.
		int Intersection(int a, int b)
		{
			while (a != b)
			{
				while (rank[a] > rank[b])
					a = parent[a];
				while (rank[b] > rank[a])
					b = parent[b];
			}

			return a;
		}

		var children = new List<int>[rows.Count];
		for (int i = 0; i < rows.Count; i++)
			children[i] = new List<int>();
		foreach (int at in order.Skip(1))
			children[parent[at]].Add(at);

		// Dominator-tree interval.
		var enter = new int[rows.Count];
		// Each node gets a preorder interval [enter, leave) in the dominator tree; a dominates b
		// exactly when b's enter time falls inside a's interval.
		var leave = new int[rows.Count];
		int time = 0;
		stack.Push((0, false));
		while (stack.Count != 0)
		{
			var item = stack.Pop();
			if (item.Leave)
				leave[item.At] = time;
			else
			{
				enter[item.At] = time++;
				stack.Push((item.At, true));
				for (int i = children[item.At].Count - 1; i >= 0; i--)
					stack.Push((children[item.At][i], false));
			}
		}

		// Unreachable instructions neither dominate nor are dominated.
		bool Dominates(int a, int b)
		{
			return seen[a] && seen[b] && enter[a] <= enter[b] && enter[b] < leave[a];
		}

		// visiting breaks cycles between locals copied from each other, refused keeps a local from
		// being evaluated twice, and results already found are returned first.
		var visiting = new HashSet<CilLocalVariable>();
		var refused = new HashSet<CilLocalVariable>();

		Expr? Value(CilLocalVariable local)
		{
			if (result.TryGetValue(local, out var existing))
				return existing;
			if (!visiting.Add(local) || refused.Contains(local) || addressed.Contains(local) || !definitions.TryGetValue(local, out var stores) || stores.Count != 1 || !reads.TryGetValue(local, out var loads))
				return null;
			refused.Add(local);

			// def is the nearest non-nop instruction before the store, the one that pushes the
			// stored value.
			int store = stores[0];
			int def = store - 1;
			while (def >= 0 && rows[def].OpCode.Code == CilCode.Nop)
				def--;
			if (def < 0 || loads.Any(at => !Dominates(store, at)))
				return null;

			// The stretch from def to the store must be straight-line, each step entered only from
			// the one before, so no jump can arrive with a different value.
			for (int i = def + 1; i <= store; i++)
			{
				if (previous[i].Count != 1 || previous[i][0] != i - 1)
					return null;
			}

			var initializer = rows[def];
			Expr? value = null;
			// Only a string-typed local can alias a literal.
			if (initializer.OpCode.Code == CilCode.Ldstr && local.VariableType.ElementType == ElementType.String)
			{
				value = new Expr("literal:" + initializer.Operand?.ToString(), "System.String", Array.Empty<Expr>(), initializer, -1, null, body.Owner!.DeclaringModule!.CorLibTypeFactory.String);
			}
			else if (initializer.IsLdarg())
			{
				var parameter = initializer.GetParameter(body.Owner!.Parameters)!;
				// Arguments that are stored to or have their address taken can change, so they are
				// not aliased.
				if (!changedArguments.Contains(parameter.Index) && SignatureComparer.Default.Equals(local.VariableType, parameter.ParameterType))
					value = new Expr("argument:" + parameter.Index, parameter.ParameterType.FullName, Array.Empty<Expr>(), initializer, -1, null, parameter.ParameterType);
			}
			else if (initializer.IsLdloc())
			{
				var source = initializer.GetLocalVariable(body.LocalVariables)!;
				// A copy of another local aliases whatever that local aliases, provided the types
				// agree.
				if (SignatureComparer.Default.Equals(source.VariableType, local.VariableType))
					value = Value(source);
			}

			visiting.Remove(local);
			if (value != null)
				result[local] = value;
			return value;
		}

		foreach (var local in definitions.Keys)
			_ = Value(local);

		return result;
	}

	/// <summary>
	/// Every field referenced in the tree's conditions and leaves; duplicates are possible.
	/// </summary>
	private static IEnumerable<IFieldDescriptor> ScalarFields(Tree tree)
	{
		foreach (var f in Fields(tree.Value))
			yield return f;
		if (tree.Taken != null)
			foreach (var f in ScalarFields(tree.Taken).Concat(ScalarFields(tree.Fallthrough!)))
				yield return f;
	}

	/// <summary>
	/// Third pass: indexes scalar-predicate templates by each field they read. In each method it
	/// looks for a read of such a field (ldfld or a known getter call) on a stable input,
	/// optionally followed by ceq and constants, then brtrue or brfalse. Earlier loads of the same
	/// input are tried as region starts, and a single match across both readings becomes 'input;
	/// call; brtrue true-exit; br false-exit'. Each method gets at most one rewrite, and the result
	/// counts rewritten methods.
	/// </summary>
	private static int RunScalarBranches(IEnumerable<ModuleDefinition> modules, Proof[] templates, Facts facts)
	{
		var scalars = templates.Where(p => ScalarPredicate(p.Method))
			.SelectMany(p => ScalarFields(p.Body).Select(f => (p, f)))
			.GroupBy(p => p.f.FullName).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
		if (scalars.Count == 0)
			return 0;

		int count = 0;
		foreach (var module in modules)
		{
			foreach (var method in module.GetAllTypes().SelectMany(t => t.Methods))
			{
				if (method.CilMethodBody is { ExceptionHandlers.Count: 0 } body && !AsyncBody(method) && Refold(module, method, body))
					count++;
			}
		}

		return count;

		bool Refold(ModuleDefinition module, MethodDefinition method, CilMethodBody body)
		{
			var instructions = body.Instructions;
			// Caches are built lazily for the unchanged body; Refold returns right after it
			// rewrites, so they are never used on the changed body.
			Dictionary<CilInstruction,int>? positions = null;
			Dictionary<(int Kind, int Index, string? Name),List<int>>? starts = null;
			Dictionary<int,int[]>? exitClasses = null;
			for (int at = 1; at < instructions.Count; at++)
			{
				var row = instructions[at];
				IFieldDescriptor? field = null;
				if (row.OpCode.Code == CilCode.Ldfld)
					field = row.Operand as IFieldDescriptor;
				else if (row.OpCode.Code is CilCode.Call or CilCode.Callvirt && row.Operand is IMethodDescriptor getter &&
					facts.Getters.TryGetValue(getter.FullName, out var backing) && facts.GetterOwners.TryGetValue(getter.FullName, out var getterOwner) &&
					SignatureComparer.Default.Equals(getterOwner, getter))
					field = backing;

				if (field == null || !scalars.TryGetValue(field.FullName, out var matches))
					continue;
				var applicable = matches.Where(p => !ReferenceEquals(p.p.Method, method) && SignatureComparer.Default.Equals(p.f, field)).Select(p => p.p).Distinct().ToArray();
				if (applicable.Length == 0)
					continue;

				// The input is the nearest non-nop instruction before the field read.
				int load = at - 1;
				while (load >= 0 && instructions[load].OpCode.Code == CilCode.Nop)
					load--;
				if (load < 0 || !StableInput(body, instructions[load]))
					continue;

				var input = instructions[load];
				int branch = at + 1;
				// Skips nops, ceq and integer constants between the field read and the branch, as
				// in 'ldfld F; ldc.i4.0; ceq; brtrue L'.
				while (branch < instructions.Count && (instructions[branch].OpCode.Code is CilCode.Nop or CilCode.Ceq || instructions[branch].IsLdcI4()))
					branch++;
				if (branch + 1 >= instructions.Count || instructions[branch].OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S or CilCode.Brtrue or CilCode.Brtrue_S) ||
					instructions[branch].Operand is not CilInstructionLabel label)
					continue;

				positions ??= instructions.Select((r, i) => (r, i)).ToDictionary(p => p.r, p => p.i, new InstructionIdentity());
				int target = label.Instruction != null && positions.TryGetValue(label.Instruction, out int position) ? position : -1;
				int fallthrough = branch + 1;
				if (target < 0 || target == fallthrough)
					continue;

				// Positions of every load of the same argument, local or string, in ascending
				// order.
				starts ??= ScalarStarts(body);
				if (ScalarInputKey(body, input) is not { } key || !starts.TryGetValue(key, out var locations))
					continue;

				foreach (int start in locations)
				{
					// Lists are ascending, so the first start past the input load ends the search.
					if (start > load)
						break;

					var options = new List<(Proof Proof, Expr Value, HashSet<int> Used, int TrueExit, int FalseExit)>();
					HashSet<string>? nonnull = null;
					foreach (bool branchValue in new[] { false, true })
					{
						var selectedExits = new Dictionary<int,bool> { [target] = branchValue, [fallthrough] = !branchValue };
						// When the two exits fall in different classes, every return of the same
						// constant gets the same truth value.
						ExpandReturnExits(body, selectedExits, ref exitClasses);
						if (!TryRead(body, start, facts, false, out var tree, out var used, selectedExits, positions, null) || !used.Contains(at) || !used.Contains(branch))
							continue;

						foreach (var candidate in applicable)
						{
							var inputs = new Dictionary<int,Expr>();
							// First tries without non-null facts; the dominance-based set is
							// computed only when that attempt fails.
							bool matched = Match(candidate.Body, tree!, inputs, NoKnownNonNull, true);
							if (!matched)
							{
								inputs.Clear();
								nonnull ??= DominatingNonNull(body, start);
								matched = Match(candidate.Body, tree!, inputs, nonnull, true);
							}

							// A scalar predicate has one parameter, so exactly one input must be
							// bound.
							if (matched && inputs.Count == 1 && StableInput(body, inputs.Single().Value.Input!) && Closed(body, start, used))
								options.Add((candidate, inputs.Single().Value, used, branchValue ? target : fallthrough, branchValue ? fallthrough : target));
						}
					}

					if (options.Count != 1)
						continue;

					var selected = options[0];
					var whenTrue = instructions[selected.TrueExit];
					var whenFalse = instructions[selected.FalseExit];
					var begin = instructions[start];
					var value = selected.Value.Input!;
					// The start instruction is reused in place for the input load to keep incoming
					// labels valid; used instructions after it are then removed from the end
					// backwards.
					begin.OpCode = value.OpCode; begin.Operand = value.Operand;
					for (int i = instructions.Count - 1; i > start; i--)
						if (selected.Used.Contains(i))
							instructions.RemoveAt(i);
					instructions.Insert(start + 1, new CilInstruction(CilOpCodes.Call, module.DefaultImporter.ImportMethod(selected.Proof.Method)));
					instructions.Insert(start + 2, new CilInstruction(CilOpCodes.Brtrue, whenTrue.CreateLabel()));
					instructions.Insert(start + 3, new CilInstruction(CilOpCodes.Br, whenFalse.CreateLabel()));
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Identifies what a load reads: kind 0 is an argument by signature index, kind 1 a local by
	/// index, kind 2 a string literal by value; other instructions get no key.
	/// </summary>
	private static (int Kind, int Index, string? Name)? ScalarInputKey(CilMethodBody body, CilInstruction row)
	{
		if (row.IsLdarg()) return (0, row.GetParameter(body.Owner!.Parameters)!.MethodSignatureIndex, null);
		if (row.IsLdloc()) return (1, body.LocalVariables.IndexOf(row.GetLocalVariable(body.LocalVariables)!), null);
		return row.OpCode.Code == CilCode.Ldstr && row.Operand is string s ? (2, 0, s) : null;
	}

	/// <summary>
	/// Groups instruction positions by ScalarInputKey; the lists are ascending because the body is
	/// scanned in order.
	/// </summary>
	private static Dictionary<(int Kind, int Index, string? Name),List<int>> ScalarStarts(CilMethodBody body)
	{
		var result = new Dictionary<(int Kind, int Index, string? Name),List<int>>();
		for (int i = 0; i < body.Instructions.Count; i++)
			if (ScalarInputKey(body, body.Instructions[i]) is { } key)
			{
				if (!result.TryGetValue(key, out var list)) result[key] = list = new List<int>();
				list.Add(i);
			}
		return result;
	}

	/// <summary>
	/// Same test as ScalarPredicate, except that the method must be special-name.
	/// </summary>
	internal static bool UnaryPredicate(MethodDefinition method)
	{
		if (!method.IsPublic || !method.IsStatic || !method.IsSpecialName || method.IsConstructor || method.DeclaringType is not { IsPublic: true, IsValueType: false, GenericParameters.Count: 0 } owner || method.GenericParameters.Count != 0)
			return false;
		if (method.Signature is not { ParameterTypes.Count: 1, ReturnType.ElementType: ElementType.Boolean, Attributes: CallingConventionAttributes.Default } || method.Signature.GenericParameterCount != 0 || method.Signature.IncludeSentinel || method.Signature.SentinelParameterTypes.Count != 0 ||
			!owner.IsBeforeFieldInit && owner.Methods.Any(m => m.IsStatic && m.IsConstructor))
			return false;
		return SignatureComparer.Default.Equals(method.Signature.ParameterTypes[0], owner.ToTypeSignature());
	}

	/// <summary>
	/// Like TryProof for unary predicates, but the tree is normalized by UnaryBooleanTree, which
	/// MatchClosedRegion also applies to callers so both sides share one shape.
	/// </summary>
	internal static bool TryUnaryProof(MethodDefinition method, Facts facts, int warnings, int fabricated, bool invented, out Proof? proof)
	{
		proof = null;
		if (warnings != 0 || fabricated != 0 || invented || !UnaryPredicate(method) || AsyncBody(method))
			return false;
		var body = method.CilMethodBody;
		if (body == null || !TryRead(body, 0, facts, true, out var tree, out var used, null, null, null) || used.Count != body.Instructions.Count)
			return false;
		proof = new Proof(method, UnaryBooleanTree(tree!));
		return true;
	}

	/// <summary>
	/// Normalizes a boolean tree. Comparisons against zero get a zero typed after the compared
	/// value, and a leaf ceq becomes a branch returning 1 or 0. Example: leaf ceq(ceq(a, b), 0)
	/// becomes a branch on equal(a, b) that returns 0 when equal and 1 otherwise.
	/// </summary>
	private static Tree UnaryBooleanTree(Tree tree)
	{
		static Expr Condition(Expr value)
		{
			var children = value.Children.Select(Condition).ToArray();
			if (value.Operation is "equal" or "Ceq" && children.Length == 2 && children[1].Operation == "constant:0")
				children[1] = children[1] with { Type = "zero:" + children[0].Type };
			return value with { Children = children };
		}

		static Tree Invert(Tree value)
		{
			// Leaves that are constant:0 become constant:1, every other leaf becomes constant:0,
			// and branch conditions are kept.
			return value.Taken == null ? new Tree(value.Value with { Operation = value.Value.Operation == "constant:0" ? "constant:1" : "constant:0" }) : new Tree(value.Value, Invert(value.Taken), Invert(value.Fallthrough!));
		}

		static Tree Boolean(Expr value)
		{
			if (value.Operation == "Ceq" && value.Children.Length == 2)
			{
				if (value.Children[1].Operation == "constant:0" && value.Children[0].Operation == "Ceq")
					return Invert(Boolean(value.Children[0]));
				return new Tree(Condition(value with { Operation = "equal", Type = "bool" }), new Tree(new Expr("constant:1", "i4", Array.Empty<Expr>())), new Tree(new Expr("constant:0", "i4", Array.Empty<Expr>())));
			}
			return new Tree(Condition(value));
		}

		return tree.Taken == null ? Boolean(tree.Value) : new Tree(Condition(tree.Value), UnaryBooleanTree(tree.Taken), UnaryBooleanTree(tree.Fallthrough!));
	}

	/// <summary>
	/// Retypes caller inputs whose reference type is assignable to the predicate's parameter type
	/// to that parameter type, so a value of a derived type can bind to a formal whose type Unify
	/// requires to match exactly. Value-type parameters and non-input nodes stay unchanged.
	/// </summary>
	private static Tree UnaryInputView(Tree tree, TypeSignature parameter, RuntimeContext runtime)
	{
		Expr Adapt(Expr value)
		{
			value = value with { Children = value.Children.Select(Adapt).ToArray() };
			return value.Input == null || value.InputType is not { IsValueType: false } || parameter.IsValueType || !value.InputType.IsAssignableTo(parameter, runtime)
				? value
				: value with { Type = parameter.FullName, InputType = parameter };
		}

		return new Tree(Adapt(tree.Value), tree.Taken == null ? null : UnaryInputView(tree.Taken, parameter, runtime), tree.Fallthrough == null ? null : UnaryInputView(tree.Fallthrough, parameter, runtime));
	}

	/// <summary>
	/// Matches one proof against a region at start with caller-chosen exits. It precomputes
	/// positions, local aliases and non-null facts, reads the region, and fills used and inputs for
	/// the caller's rewrite. An empty exit map or positions outside the body return false.
	/// </summary>
	internal static bool TryMatchClosedRegion(CilMethodBody body, int start, IReadOnlyDictionary<int,bool> exits, Proof proof, Facts facts, out HashSet<int> used, out Dictionary<int,Expr> inputs)
	{
		used = new HashSet<int>();
		inputs = new Dictionary<int,Expr>();
		if (body.Owner == null || body.ExceptionHandlers.Count != 0 || AsyncBody(body.Owner) || start < 0 || start >= body.Instructions.Count ||
			exits.Count == 0 || exits.Keys.Any(at => at < 0 || at >= body.Instructions.Count))
			return false;

		var positions = body.Instructions.Select((row, at) => (row, at)).ToDictionary(p => p.row, p => p.at, new InstructionIdentity());
		var aliases = InputAliases(body);
		var nonnull = DominatingNonNull(body, start);
		AddAliasNonNullFacts(body, aliases, nonnull);
		if (!TryRead(body, start, facts, false, out var tree, out used, exits, positions, aliases))
			return false;

		return MatchClosedRegion(body, start, tree!, used, proof, nonnull, out inputs);
	}

	/// <summary>
	/// Requires a bool-returning proof other than the body's own method. Unary predicates are
	/// compared against the caller tree after UnaryInputView and UnaryBooleanTree. The proof must
	/// match with branch leaves enabled and bind one input per parameter plus one for an instance
	/// receiver, every input must be a stable load, and the region must be closed.
	/// </summary>
	private static bool MatchClosedRegion(CilMethodBody body, int start, Tree tree, HashSet<int> used, Proof proof, HashSet<string> nonnull, out Dictionary<int,Expr> inputs)
	{
		inputs = new Dictionary<int,Expr>();
		if (!ReferenceEquals(proof.Method, body.Owner) &&
			proof.Method.Signature is { ReturnType.ElementType: ElementType.Boolean } signature)
		{
			var matched = UnaryPredicate(proof.Method)
				? UnaryBooleanTree(UnaryInputView(tree, signature.ParameterTypes[0],
					body.Owner!.DeclaringModule?.RuntimeContext!))
				: tree;
			return Match(proof.Body, matched, inputs, nonnull, true)
				&& inputs.Count == signature.ParameterTypes.Count + (proof.Method.IsStatic ? 0 : 1)
				&& inputs.Values.All(input => input.Input is not null && StableInput(body, input.Input))
				&& Closed(body, start, used);
		}

		return false;
	}

	/// <summary>
	/// Per-body version of the scalar pass for unary predicates. It finds an ldfld of a field such
	/// a template reads, on a stable input and followed by brtrue or brfalse, and tries each
	/// earlier load of that input as a start with both exit polarities. The single unambiguous
	/// match becomes 'input; call; brtrue; br'. Returns 1 after the first rewrite and 0 if none
	/// happens.
	/// </summary>
	internal static int RunUnaryBranches(CilMethodBody body, IEnumerable<Proof> templates, Facts facts)
	{
		if (body.ExceptionHandlers.Count != 0 || AsyncBody(body.Owner!))
			return 0;

		var scalars = templates.Where(p => UnaryPredicate(p.Method) && !ReferenceEquals(p.Method, body.Owner))
			.SelectMany(p => ScalarFields(p.Body).Select(f => (p, f)))
			.GroupBy(p => p.f.FullName).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
		if (scalars.Count == 0)
			return 0;

		var instructions = body.Instructions;
		var positions = instructions.Select((row, at) => (row, at)).ToDictionary(p => p.row, p => p.at, new InstructionIdentity());
		var starts = ScalarStarts(body);
		var aliases = InputAliases(body);
		Dictionary<int,int[]>? exitClasses = null;
		// The at + 1 bound leaves room for a following branch.
		for (int at = 1; at + 1 < instructions.Count; at++)
		{
			if (instructions[at].OpCode.Code != CilCode.Ldfld)
				continue;
			if (instructions[at].Operand is not IFieldDescriptor field || !scalars.TryGetValue(field.FullName, out var matches))
				continue;
			var applicable = matches.Where(p => SignatureComparer.Default.Equals(p.f, field)).Select(p => p.p).Distinct().ToArray();
			int load = at - 1;
			while (load >= 0 && instructions[load].OpCode.Code == CilCode.Nop)
				load--;
			if (load < 0 || !StableInput(body, instructions[load]) || ScalarInputKey(body, instructions[load]) is not { } source || !starts.TryGetValue(source, out var locations))
				continue;
			int successor = at + 1;
			while (successor < instructions.Count && (instructions[successor].OpCode.Code is CilCode.Nop or CilCode.Ceq || instructions[successor].IsLdcI4()))
				successor++;
			if (successor + 1 >= instructions.Count || instructions[successor].OpCode.Code is not (CilCode.Brfalse or CilCode.Brfalse_S or CilCode.Brtrue or CilCode.Brtrue_S) || instructions[successor].Operand is not CilInstructionLabel label)
				continue;
			int target = label.Instruction is { } row && positions.TryGetValue(row, out int position) ? position : -1;
			int fallthrough = successor + 1;
			if (target < 0 || target == fallthrough)
				continue;

			foreach (int start in locations)
			{
				if (start > load)
					break;
				var options = new List<(Proof Proof, Expr Value, HashSet<int> Used, int TrueExit, int FalseExit)>();
				// Non-null facts depend on start, so they are recomputed for each start.
				var nonnull = DominatingNonNull(body, start);
				AddAliasNonNullFacts(body, aliases, nonnull);
				foreach (bool branch in new[] { false, true })
				{
					var selectedExits = new Dictionary<int,bool> { [target] = branch, [fallthrough] = !branch };
					ExpandReturnExits(body, selectedExits, ref exitClasses);
					// In a void method, when exactly one exit is a return, every return takes that
					// exit's value.
					ExpandUnaryVoidExits(body, selectedExits);
					if (!TryRead(body, start, facts, false, out var tree, out var used, selectedExits, positions, aliases) || !used.Contains(at) || !used.Contains(successor))
						continue;
					foreach (var candidate in applicable)
					{
						if (MatchClosedRegion(body, start, tree!, used, candidate, nonnull, out var inputs))
							options.Add((candidate, inputs.Single().Value, used, branch ? target : fallthrough, branch ? fallthrough : target));
					}
				}
				if (options.Count != 1)
					continue;
				var selected = options[0];
				var begin = body.Instructions[start];
				var taken = body.Instructions[selected.TrueExit];
				var successorTarget = body.Instructions[selected.FalseExit];
				var input = selected.Value.Input!;
				begin.OpCode = input.OpCode; begin.Operand = input.Operand;
				for (int i = instructions.Count - 1; i > start; i--)
					if (selected.Used.Contains(i))
						instructions.RemoveAt(i);
				instructions.Insert(start + 1, new CilInstruction(CilOpCodes.Call, body.Owner!.DeclaringModule!.DefaultImporter.ImportMethod(selected.Proof.Method)));
				instructions.Insert(start + 2, new CilInstruction(CilOpCodes.Brtrue, taken.CreateLabel()));
				instructions.Insert(start + 3, new CilInstruction(CilOpCodes.Br, successorTarget.CreateLabel()));
				// Positions and maps computed above no longer match the body after this rewrite,
				// so the method stops here.
				return 1;
			}
		}

		return 0;
	}

	/// <summary>
	/// For void methods, collects every ret and every nop chain that leads straight into one; if
	/// exactly one exit lies on such a position, all of them get its value. Example: exits {12:
	/// true, 15: false}, with 12 a nop before the ret at 13 and another ret at 30, set 12, 13 and
	/// 30 to true.
	/// </summary>
	private static void ExpandUnaryVoidExits(CilMethodBody body, Dictionary<int,bool> exits)
	{
		if (body.Owner!.Signature!.ReturnType.ElementType != ElementType.Void)
			return;

		var instructions = body.Instructions;
		var returns = new HashSet<int>();
		for (int i = instructions.Count - 1; i >= 0; i--)
			if (instructions[i].OpCode.Code == CilCode.Ret || instructions[i].OpCode.Code == CilCode.Nop && returns.Contains(i + 1))
				returns.Add(i);

		var known = exits.Where(p => returns.Contains(p.Key)).ToArray();
		if (known.Length != 1)
			return;

		foreach (int at in returns)
			exits[at] = known[0].Value;
	}

	/// <summary>
	/// Yields bool-returning methods that make up a whole leaf value; calls nested inside other
	/// expressions or inside conditions are not yielded.
	/// </summary>
	internal static IEnumerable<IMethodDescriptor> BooleanCalls(Tree tree)
	{
		if (tree.Taken == null && tree.Value.Member is IMethodDescriptor method && method.Signature?.ReturnType.FullName == "System.Boolean")
			yield return method;

		if (tree.Taken != null)
			foreach (var call in BooleanCalls(tree.Taken).Concat(BooleanCalls(tree.Fallthrough!)))
				yield return call;
	}

	/// <summary>
	/// Depth-first enumeration of every field member in an expression, parent first.
	/// </summary>
	internal static IEnumerable<IFieldDescriptor> Fields(Expr value)
	{
		if (value.Member is IFieldDescriptor field)
			yield return field;

		foreach (var child in value.Children)
			foreach (var f in Fields(child))
				yield return f;
	}

	/// <summary>
	/// One symbolic value. Operation is the matching key (argument:1, local:0, field:...,
	/// constant:5, Add and so on), and Type is a type name or one of i4, i8, native, null or bool.
	/// Input is the caller load copied on rewrite, Formal the template parameter index or -1,
	/// Member the field or method read, InputType the loaded type, and ObjectAddress the raw
	/// address flag.
	/// </summary>
	internal sealed record Expr(string Operation, string Type, Expr[] Children, CilInstruction? Input = null, int Formal = -1, object? Member = null, TypeSignature? InputType = null, bool ObjectAddress = false);

	/// <summary>
	/// A leaf when Taken is null; otherwise Value is an equality condition, Taken is the arm where
	/// it holds, and Fallthrough is the other arm.
	/// </summary>
	internal sealed record Tree(Expr Value, Tree? Taken = null, Tree? Fallthrough = null);

	/// <summary>
	/// A template: the framework method and its formal-mode tree.
	/// </summary>
	internal sealed record Proof(MethodDefinition Method, Tree Body);

	/// <summary>
	/// Knowledge shared between probing and matching. Offsets maps a field's full name to its
	/// instance offset, and Getters maps a getter's full name to its backing field. The Owners maps
	/// keep the descriptors, so lookups also check signature equality, not only the name.
	/// </summary>
	internal sealed class Facts
	{
		internal readonly Dictionary<string,long> Offsets = new Dictionary<string,long>();
		internal readonly Dictionary<string,IFieldDescriptor> OffsetOwners = new Dictionary<string,IFieldDescriptor>();
		internal readonly Dictionary<string,IFieldDescriptor> Getters = new Dictionary<string,IFieldDescriptor>();
		internal readonly Dictionary<string,IMethodDescriptor> GetterOwners = new Dictionary<string,IMethodDescriptor>();
	}

	/// <summary>
	/// Keys instructions by object identity, so two instructions with the same opcode and operand
	/// stay distinct.
	/// </summary>
	private sealed class InstructionIdentity : IEqualityComparer<CilInstruction>
	{
		public bool Equals(CilInstruction? x, CilInstruction? y)
		{
			return ReferenceEquals(x, y);
		}

		public int GetHashCode(CilInstruction value)
		{
			return RuntimeHelpers.GetHashCode(value);
		}
	}
}
