/*
 * Finds framework property getters whose analyzed native code reduces to a test on one hidden
 * field, then rewrites callers that read that field directly so they call the getter instead. The
 * first Run scans every body for field reads that TryUse accepts, to collect the owner types in
 * demand. It then probes matching framework getters by analysis and IL generation in probing mode,
 * and keeps only the proofs that TryReadComplete accepts. The second Run matches each field use to
 * exactly one proof and patches the body in place. IlGenerator.Probing and each probed getter's
 * body are saved before every probe and restored after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils.AsmResolver
{
	internal static class FrameworkPredicateInliningRecovery
	{
		/// <summary>
		/// Returns the number of field reads rewritten into getter calls.
		/// </summary>
		internal static int Run(IEnumerable<ModuleDefinition> modules, IEnumerable<MethodAnalysisContext> sources)
		{
			var all = modules.ToArray();
			// Only getters on types whose fields are actually read in a recognisable pattern are
			// worth probing, so this set limits the costly analysis below.
			var owners = new HashSet<string>(StringComparer.Ordinal);
			foreach(var body in all.SelectMany(m => m.GetAllTypes()).SelectMany(t => t.Methods).Select(m => m.CilMethodBody).OfType<CilMethodBody>())
				for(var i = 0; i < body.Instructions.Count; i++)
					if(body.Instructions[i].OpCode.Code == CilCode.Ldfld && body.Instructions[i].Operand is IFieldDescriptor field && TryUse(body, i, out _, out _) && field.DeclaringType is { } owner)
						owners.Add(owner.FullName);
			var proofs = new List<Predicate>();
			var getters = 0;
			foreach(var source in sources)
			{
				// Skips contexts with no AsmResolver method, an undemanded owner, a non-framework
				// assembly, a getter shape that Signature rejects, or no native address.
				if(source.GetExtraData<MethodDefinition>("AsmResolverMethod") is not { } method || method.DeclaringType is not { } type || !owners.Contains(type.FullName) || !FrameworkAssemblies.IsFramework(method.DeclaringModule!.Assembly!.Name!.ToString()) || !Signature(method) || source.UnderlyingPointer == 0) continue;
				var original = method.CilMethodBody;
				var probing = IlGenerator.Probing;
				try
				{
					getters++;
					// Probing mode is set for the generation step and then put back in the finally
					// block, together with the getter's own body, so a probe leaves the modules as
					// they were.
					IlGenerator.Probing = true;
					source.Analyze();
					if(source.ConvertedIsil is not { Count: > 0 }) continue;
					IlGenerator.GenerateIl(source, method);
					// The body that TryReadComplete inspects is the generated one, and it is read
					// before the finally block puts back the original.
					var proved = TryReadComplete(method, source.AnalysisWarnings.Count, IlGenerator.FabricatedValuesInMethod, source.InventedUnnameableValue, out var predicate);
					if(proved) proofs.Add(predicate!);
					ProbeCensus.Record(method, method.CilMethodBody, source.RawBytes.Length, proved ? "predicate-proved" : "predicate-declined", source);
				}
				catch(Exception)
				{
				}
				finally
				{
					method.CilMethodBody = original;
					IlGenerator.Probing = probing;
					source.ReleaseAnalysisData();
				}
			}
			// Calls the overload that takes predicates, because List<Predicate> does not convert
			// to IEnumerable<MethodAnalysisContext>.
			var refolds = Run(all, proofs);
			if(ProbeCensus.Enabled)
			{
				ProbeCensus.Dump();
				Logger.InfoNewline($"Framework predicates: {owners.Count} demanded owners, {getters} native getters, {proofs.Count} complete proofs, {refolds} refolds", "FrameworkPredicateInlining");
			}
			return refolds;
		}
		/// <summary>
		/// A proof is accepted only if analysis left no warnings, fabricated values or invented
		/// values, so a partial translation is never treated as a complete predicate.
		/// </summary>
		internal static bool TryReadComplete(MethodDefinition method, int warnings, int fabricated, bool invented, out FrameworkPredicateInliningRecovery.Predicate? predicate)
		{
			predicate = null;
			return warnings == 0 && fabricated == 0 && !invented && TryRead(method, out predicate);
		}
		/// <summary>
		/// Patches every matching ldfld use in place and returns the number of rewrites; an empty
		/// proof list returns 0 without scanning.
		/// </summary>
		internal static int Run(IEnumerable<ModuleDefinition> modules, IEnumerable<FrameworkPredicateInliningRecovery.Predicate> predicates)
		{
			var all = modules.ToArray();
			var proofs = predicates.ToArray();
			if(proofs.Length == 0) return 0;
			var byField = proofs.GroupBy(p => p.Field.FullName).ToDictionary(g => g.Key, g => g.ToArray());
			// Indexes types by full name across the scanned modules and the getters' own modules,
			// so ReferenceReceiver can walk base types; names that several types share are kept
			// together and treated as ambiguous later.
			var types = all.Concat(proofs.Select(p => p.Method.DeclaringModule!)).Distinct().SelectMany(m => m.GetAllTypes()).GroupBy(t => t.FullName).ToDictionary(g => g.Key, g => g.ToArray());
			var refolds = 0;
			foreach(var module in all)
				foreach(var method in module.GetAllTypes().SelectMany(t => t.Methods))
				{
					if(method.CilMethodBody is not { } body) continue;
					for(var at = 0; at < body.Instructions.Count; at++)
					{
						var row = body.Instructions[at];
						if(row.OpCode.Code != CilCode.Ldfld || row.Operand is not IFieldDescriptor field || !byField.TryGetValue(field.FullName, out var candidates) || !TryUse(body, at, out var end, out var truth)) continue;
						// A candidate fits only if the caller cannot reach the field, the field
						// signature is identical, the receiver is the getter's type or derives
						// from it, and the use tests the same truth as the getter or its negation.
						var matches = candidates.Where(p => Inaccessible(p, module) && SignatureComparer.Default.Equals(p.Field, field) && ReferenceReceiver(body, at, p.Method.DeclaringType, types) && (Truth(p.Value) == truth || Negate(Truth(p.Value)) == truth)).ToArray();
						// An ambiguous match, or a jump into the instructions to be replaced,
						// leaves the use untouched.
						if(matches.Length != 1 || !ClosedRegion(body, at, end)) continue;
						var predicate = matches[0];
						var last = body.Instructions[end];
						// Uses ending in ret or stloc keep the boolean value itself, while the
						// other uses end in a conditional branch.
						var stores = last.OpCode.Code == CilCode.Ret || last.IsStloc();
						// A kept value is replaced only when the getter's expression is a
						// comparison, which yields 0 or 1.
						if(stores && !CanonicalBoolean(predicate.Value)) continue;
						// Example: the use is ldfld; ldc.i4.0; ceq; brtrue, so truth is
						// "!(nz(field))", and the getter just returns the field, "nz(field)". The
						// truths differ, so the branch becomes brfalse.
						if(!stores) last.OpCode = Truth(predicate.Value) == truth ? CilOpCodes.Brtrue : CilOpCodes.Brfalse;
						// The receiver object is still on the stack, so the instance getter call
						// takes the place of the ldfld without any other change.
						row.OpCode = CilOpCodes.Callvirt;
						row.Operand = module.DefaultImporter.ImportMethod(predicate.Method);
						// Removes the instructions strictly between the read and the final one,
						// working backwards so the remaining indices stay valid.
						for(var i = end - 1; i > at; i--) body.Instructions.RemoveAt(i);
						// Appending ceq with 0 inverts the getter's 0/1 result when the kept value
						// was the negation of the getter.
						if(stores && Truth(predicate.Value) != truth)
						{
							body.Instructions.Insert(at + 1, new CilInstruction(CilOpCodes.Ldc_I4_0));
							body.Instructions.Insert(at + 2, new CilInstruction(CilOpCodes.Ceq));
						}
						refolds++;
					}
				}
			return refolds;
		}
		/// <summary>
		/// Accepts only public, non-generic, parameterless instance property getters that return
		/// bool and cannot be overridden, on reference types with no generic or non-public
		/// enclosing type, and either beforefieldinit or with no static constructor.
		/// </summary>
		private static bool Signature(MethodDefinition method)
		{
			if(!method.IsPublic || method.IsStatic || !method.IsGetMethod || method.IsConstructor) return false;
			if(method.IsVirtual && !method.IsFinal && method.DeclaringType?.IsSealed != true) return false;
			if(method.GenericParameters.Count != 0 || method.ImplAttributes != 0) return false;
			if(method.Signature is not { HasThis: true } signature || signature.ParameterTypes is not { Count: 0 } || signature.Attributes != CallingConventionAttributes.HasThis || signature.IncludeSentinel || signature.SentinelParameterTypes.Count != 0 || signature.ReturnType.ElementType != ElementType.Boolean) return false;
			if(method.DeclaringType is not { IsValueType: false } type || !type.Properties.Any(p => p.GetMethod == method) || !type.IsBeforeFieldInit && type.Methods.Any(m => m.IsStatic && m.IsConstructor)) return false;
			for(var current = type; current is not null; current = current.DeclaringType)
				if(current.GenericParameters.Count != 0 || (current.DeclaringType is null ? !current.IsPublic : !current.IsNestedPublic))
					return false;
			return true;
		}
		/// <summary>
		/// Infers the static type of the object just before the ldfld and follows base types to see
		/// whether it reaches the expected type.
		/// </summary>
		private static bool ReferenceReceiver(CilMethodBody body, int at, TypeDefinition? expected, IReadOnlyDictionary<string, TypeDefinition[]> types)
		{
			if(at == 0 || expected is null) return false;
			var first = body.Instructions[at];
			// A label that is not an instruction label counts as a target, so an unknown jump
			// target makes the check fail.
			bool Targets(ICilLabel? label) => label is not null && (label is not CilInstructionLabel i || i.Instruction == first);
			// If control can jump straight to the ldfld, the instruction before it may not be what
			// pushed the receiver, so such uses are rejected.
			if(body.Instructions.Any(r => r.Operand is ICilLabel l && Targets(l) || r.Operand is IEnumerable<ICilLabel> many && many.Any(Targets)) || body.ExceptionHandlers.Any(h => Targets(h.TryStart) || Targets(h.HandlerStart) || Targets(h.FilterStart))) return false;
			var before = body.Instructions[at - 1]; TypeSignature? type = null;
			if(before.IsLdarg()) type = before.GetParameter(body.Owner.Parameters)?.ParameterType;
			else if(before.IsLdloc()) type = before.GetLocalVariable(body.LocalVariables)?.VariableType;
			else if(before.OpCode.Code is CilCode.Ldfld or CilCode.Ldsfld) type = (before.Operand as IFieldDescriptor)?.Signature?.FieldType;
			else if(before.OpCode.Code is CilCode.Call or CilCode.Callvirt) type = (before.Operand as IMethodDescriptor)?.Signature?.ReturnType;
			var seen = new HashSet<string>(StringComparer.Ordinal);
			// The seen set stops the walk if a base-type chain loops back on itself.
			while(type is not null && seen.Add(type.FullName))
			{
				if(SignatureComparer.Default.Equals(type, expected.ToTypeSignature())) return true;
				var named = type is GenericInstanceTypeSignature generic ? generic.GenericType : (type as TypeDefOrRefSignature)?.Type;
				if(named is null || !types.TryGetValue(named.FullName, out var candidates)) return false;
				var matches = candidates.Where(t => SignatureComparer.Default.Equals(named, t)).ToArray();
				// Several types with the same name, or a value type, end the walk with false.
				if(matches.Length != 1 || matches[0].IsValueType) return false;
				type = matches[0].BaseType?.ToTypeSignature(false);
			}
			return false;
		}
		/// <summary>
		/// True only when the field belongs to another assembly and is private, or is internal with
		/// no InternalsVisibleTo attribute naming the caller's assembly.
		/// </summary>
		private static bool Inaccessible(FrameworkPredicateInliningRecovery.Predicate predicate, ModuleDefinition caller)
		{
			if(predicate.Field is not FieldDefinition field || field.DeclaringModule?.Assembly is not AssemblyDefinition other || caller.Assembly is not AssemblyDefinition self || SignatureComparer.Default.Equals(other, self)) return false;
			if(field.IsPrivate) return true;
			foreach(var attribute in other.CustomAttributes)
				if(attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.InternalsVisibleToAttribute")
				{
					// A malformed attribute, or an assembly name that cannot be parsed, is treated
					// as granting access, which leaves the use alone.
					if(attribute.Signature?.FixedArguments is not { Count: 1 } args || args[0].Element is null) return false;
					try
					{
						var name = new AssemblyName(args[0].Element!.ToString()!);
						if(string.Equals(name.Name, self.Name?.ToString(), StringComparison.OrdinalIgnoreCase)) return false;
					}
					catch
					{
						return false;
					}
				}
			return field.IsAssembly;
		}
		/// <summary>
		/// Recognises getter bodies of the form ldarg this; ldfld own field; arithmetic or
		/// comparisons; ret, ignoring nops, and captures the result as a symbolic expression.
		/// </summary>
		internal static bool TryRead(MethodDefinition method, out FrameworkPredicateInliningRecovery.Predicate? predicate)
		{
			predicate = null;
			if(!Signature(method) || method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body) return false;
			var rows = body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop).ToArray();
			// The field must be a private or internal instance field of the getter's own type, of
			// type bool, int or uint.
			if(rows.Length < 3 || !rows[0].IsLdarg() || rows[0].GetParameter(method.Parameters) != method.Parameters.ThisParameter || rows[1].OpCode.Code != CilCode.Ldfld || rows[1].Operand is not FieldDefinition field || field.IsPrivate is false && !field.IsAssembly || field.IsStatic || field.DeclaringType != method.DeclaringType || field.Signature?.FieldType.ElementType is not (ElementType.Boolean or ElementType.I4 or ElementType.U4) || rows[^1].OpCode.Code != CilCode.Ret) return false;
			var stack = new Stack<Expression>();
			stack.Push(new("field", field.Signature.FieldType.ElementType == ElementType.Boolean));
			for(var i = 2; i < rows.Length - 1; i++)
				if(!Evaluate(rows[i], stack))
					return false;
			// The whole body must reduce to one value that is known to be boolean.
			if(stack.Count != 1 || !stack.Peek().Boolean) return false;
			predicate = new(method, field, stack.Pop());
			return true;
		}
		/// <summary>
		/// Follows a field read forward in straight-line order until it reaches a stloc, ret or
		/// conditional branch, and reports that end index and the truth the code tests.
		/// </summary>
		private static bool TryUse(CilMethodBody body, int start, out int end, out string truth)
		{
			end = start;
			truth = "";
			if(body.Instructions[start].Operand is not IFieldDescriptor field || field.Signature?.FieldType.ElementType is not (ElementType.Boolean or ElementType.I4 or ElementType.U4)) return false;
			var stack = new Stack<Expression>();
			stack.Push(new("field", field.Signature.FieldType.ElementType == ElementType.Boolean));
			for(var i = start + 1; i < body.Instructions.Count; i++)
			{
				var row = body.Instructions[i];
				// A stored value is accepted only in a bool, int or uint local, and only when it
				// is a 0/1 comparison.
				if(row.IsStloc()) { if(row.GetLocalVariable(body.LocalVariables)?.VariableType.ElementType is not (ElementType.Boolean or ElementType.I4 or ElementType.U4) || stack.Count != 1 || !CanonicalBoolean(stack.Peek())) return false; truth = Truth(stack.Pop()); end = i; return true; }
				if(row.OpCode.Code == CilCode.Ret)
				{
					if(body.Owner.Signature is not { ReturnType.ElementType: ElementType.Boolean } || stack.Count != 1 || !CanonicalBoolean(stack.Peek())) return false;
					truth = Truth(stack.Pop());
					end = i;
					return true;
				}
				// A brfalse inverts the truth, because it jumps when the value is zero.
				if(row.OpCode.Code is CilCode.Brtrue or CilCode.Brtrue_S or CilCode.Brfalse or CilCode.Brfalse_S)
				{
					if(stack.Count != 1) return false;
					truth = Truth(stack.Pop());
					if(row.OpCode.Code is CilCode.Brfalse or CilCode.Brfalse_S) truth = Negate(truth);
					end = i;
					return true;
				}
				// Equality branches compare the two values on the stack as ceq would, and bne
				// inverts the result.
				if(row.OpCode.Code is CilCode.Beq or CilCode.Beq_S or CilCode.Bne_Un or CilCode.Bne_Un_S)
				{
					if(stack.Count != 2) return false;
					var right = stack.Pop();
					var left = stack.Pop();
					truth = Truth(Binary(CilCode.Ceq, left, right));
					if(row.OpCode.Code is CilCode.Bne_Un or CilCode.Bne_Un_S) truth = Negate(truth);
					end = i;
					return true;
				}
				if(!Evaluate(row, stack)) return false;
			}
			return false;
		}
		/// <summary>
		/// Applies one instruction to the symbolic stack; any opcode outside this small arithmetic
		/// and comparison set makes the caller give up.
		/// </summary>
		private static bool Evaluate(CilInstruction row, Stack<Expression> stack)
		{
			if(row.IsLdcI4()) { var value = row.GetLdcI4Constant(); stack.Push(new("const:" + value.ToString(CultureInfo.InvariantCulture), constant: value)); return true; }
			switch(row.OpCode.Code)
			{
				case CilCode.Add: case CilCode.Sub: case CilCode.Mul: case CilCode.And: case CilCode.Or: case CilCode.Xor: case CilCode.Shl: case CilCode.Shr: case CilCode.Shr_Un: case CilCode.Ceq: case CilCode.Cgt: case CilCode.Cgt_Un: case CilCode.Clt: case CilCode.Clt_Un:
					if(stack.Count < 2) return false; var right = stack.Pop(); var left = stack.Pop(); stack.Push(Binary(row.OpCode.Code, left, right)); return true;
				case CilCode.Neg: case CilCode.Not:
					if(stack.Count == 0) return false; var value = stack.Pop(); stack.Push(new(row.OpCode.Code + "(" + value.Key + ")", code: row.OpCode.Code, left: value)); return true;
				// The conversions to int32 and uint32 are treated as no-ops on the symbolic value.
				case CilCode.Conv_I4: case CilCode.Conv_U4: return stack.Count != 0;
				default: return false;
			}
		}
		/// <summary>
		/// Builds keys like "Ceq(field,const:0)", and marks comparison opcodes as boolean.
		/// </summary>
		private static Expression Binary(CilCode code, Expression left, Expression right) => new(code + "(" + left.Key + "," + right.Key + ")", code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un, code: code, left: left, right: right);
		private static bool CanonicalBoolean(Expression value) => value.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un;
		/// <summary>
		/// Normalises an expression into a truth string so that equivalent tests match. Example:
		/// Cgt_Un(field,0) becomes "nz(field)", and Ceq(field,0) becomes "!(nz(field))".
		/// </summary>
		private static string Truth(Expression expression)
		{
			if(expression.Code == CilCode.Ceq && expression.Right?.Constant == 0) return Negate(Truth(expression.Left!));
			if(expression.Code == CilCode.Ceq && expression.Left?.Constant == 0) return Negate(Truth(expression.Right!));
			if(expression.Code == CilCode.Cgt_Un && expression.Right?.Constant == 0) return Truth(expression.Left!);
			return expression.Constant is { } constant ? constant != 0 ? "true" : "false" : "nz(" + expression.Key + ")";
		}
		/// <summary>
		/// Removes an existing "!(" wrapper instead of nesting another, so negating twice returns
		/// the original string.
		/// </summary>
		private static string Negate(string expression) => expression == "false" ? "true" : expression == "true" ? "false" : expression.StartsWith("!(", StringComparison.Ordinal) ? expression[2..^1] : "!(" + expression + ")";
		/// <summary>
		/// Checks that no branch, switch or exception-handler boundary points into the instructions
		/// after start, up to and including end.
		/// </summary>
		private static bool ClosedRegion(CilMethodBody body, int start, int end)
		{
			// Take(end - start) starting at start + 1 covers the indices from start + 1 to end.
			var removed = new HashSet<CilInstruction>(body.Instructions.Skip(start + 1).Take(end - start), new ByIdentity());
			bool A(ICilLabel? label) => label is not null && (label is not CilInstructionLabel i || removed.Contains(i.Instruction));
			return !body.Instructions.Any(r => r.Operand is ICilLabel l && A(l) || r.Operand is IEnumerable<ICilLabel> many && many.Any(A)) && !body.ExceptionHandlers.Any(h => A(h.TryStart) || A(h.TryEnd) || A(h.HandlerStart) || A(h.HandlerEnd) || A(h.FilterStart));
		}
		/// <summary>
		/// A proven getter, the field it reads, and the symbolic value it returns.
		/// </summary>
		internal sealed class Predicate
		{
			internal readonly MethodDefinition Method; internal readonly IFieldDescriptor Field; internal readonly Expression Value;
			internal Predicate(MethodDefinition method, IFieldDescriptor field, Expression value) { Method = method; Field = field; Value = value; }
		}
		/// <summary>
		/// Symbolic stack value: Key is its canonical text, Boolean marks a 0/1 result, Constant
		/// holds an ldc.i4 value, and Code, Left and Right hold an operation and its operands.
		/// </summary>
		internal sealed class Expression
		{
			internal readonly string Key; internal readonly bool Boolean; internal readonly int? Constant; internal readonly CilCode Code; internal readonly Expression? Left; internal readonly Expression? Right;
			internal Expression(string key, bool boolean = false, int? constant = null, CilCode code = CilCode.Nop, Expression? left = null, Expression? right = null) { Key = key; Boolean = boolean; Constant = constant; Code = code; Left = left; Right = right; }
		}
		/// <summary>
		/// Compares instructions by object identity, so only those exact instruction objects count
		/// as removed.
		/// </summary>
		private sealed class ByIdentity : IEqualityComparer<CilInstruction>
		{
			public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);
			public int GetHashCode(CilInstruction value) => RuntimeHelpers.GetHashCode(value);
		}
	}
}
