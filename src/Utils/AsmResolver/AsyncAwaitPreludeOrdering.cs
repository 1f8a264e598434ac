using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Moves the state and awaiter-field stores that precede an await's scheduling call into the <c>try</c> block that
/// holds the call, right after the block's first instruction.
/// </summary>
/// <remarks>
/// The matched shape, with the <c>try</c> block starting at <c>ldarg.0</c> (row <c>i</c>):
/// <code>
/// i-6: ldarg.0
/// i-5: ldc.i4 N           (N &gt;= 0)
/// i-4: stfld &lt;&gt;1__state
/// i-3: ldarg.0
/// i-2: ldloc awaiter
/// i-1: stfld &lt;&gt;u__x
/// i  : ldarg.0            (try start)
/// i+1: ldflda &lt;&gt;t__builder
/// i+2: ldloca awaiter
/// i+3: ldarg.0
/// i+4: call AwaitUnsafeOnCompleted / AwaitOnCompleted
/// </code>
/// The six rows before the <c>try</c> are turned into <c>nop</c>s and copies of them are inserted after row <c>i</c>.
/// </remarks>
public static class AsyncAwaitPreludeOrdering {
	/// <summary>Number of preludes moved by the last run.</summary>
	public static int PreludesOrdered { get; private set; }

	/// <summary>
	/// Moves the preludes of every async state machine in <paramref name="modules"/>, in place.
	/// </summary>
	public static void Run(IReadOnlyList<ModuleDefinition> modules) {
		PreludesOrdered = 0;
		foreach (var type in modules.SelectMany(module => module.GetAllTypes()))
		foreach (var method in type.Methods.Where(m => m.CustomAttributes.Any(a =>
			         a.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute"))) {
			if (StateMachineDeclaration.FindStateMachine(type, method) is not { IsValueType: true } machine)
			{
				continue;
			}

			var state = machine.Fields.FirstOrDefault(f =>
				!f.IsStatic && f.Name == "<>1__state" && f.Signature?.FieldType.FullName == "System.Int32");
			var builder = machine.Fields.FirstOrDefault(f => !f.IsStatic && f.Name == "<>t__builder");

			if (state is not null && builder is not null)
			{
				foreach (var entry in machine.Methods.Where(m =>
					         !m.IsStatic && m.Name == "MoveNext" && m.Parameters.Count == 0 &&
					         m.Signature?.ReturnType.FullName == "System.Void"))
				{
					if (entry.CilMethodBody is { } body)
						PreludesOrdered += Run(body, state, builder);
				}
			}
		}
	}

	/// <summary>
	/// Applies the rewrite to one body and returns how many preludes were moved.
	/// </summary>
	internal static int Run(CilMethodBody body, FieldDefinition state, FieldDefinition builder) {
		if (body.Owner?.DeclaringType is not { IsValueType: true } owner || state.IsStatic || builder.IsStatic ||
		    !ReferenceEquals(state.DeclaringType, owner) || !ReferenceEquals(builder.DeclaringType, owner)) {
			return 0;
		}

		var rows = body.Instructions;

		rows.ExpandMacros();

		var entries = new HashSet<CilInstruction>();

		foreach (var row in rows)
		{
			if (row.OpCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.ShortInlineBrTarget &&
			    row.Operand is not (CilInstructionLabel { Instruction: not null })) {
				return 0;
			}

			if (row.OpCode.OperandType == CilOperandType.InlineSwitch) {
				if (row.Operand is not IList<ICilLabel> switchTargets ||
				    switchTargets.Any(l => l is not (CilInstructionLabel { Instruction: not null }))) {
					return 0;
				}
			}

			if (row.Operand is CilInstructionLabel { Instruction: { } single })
				entries.Add(single);

			if (row.Operand is IList<ICilLabel> targets)
			{
				foreach (var target in targets.OfType<CilInstructionLabel>())
					entries.Add(target.Instruction);
			}
		}

		if (entries.Any(e => !rows.Contains(e)))
			return 0;

		// Every `try` and `handler` boundary is an edge into the stream that no instruction sees; moving a statement
		// across one would run it under a different handler. Branch labels cover the rest.
		var boundaries = new HashSet<CilInstruction>();

		foreach (var handler in body.ExceptionHandlers)
		{
			if (handler.TryStart is null || handler.TryEnd is null || handler.HandlerStart is null || handler.HandlerEnd is null)
				return 0;

			foreach (var marker in new[] { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
			{
				if (marker is CilInstructionLabel { Instruction: { } target } && rows.Contains(target))
					boundaries.Add(target);
				else if (marker is not null)
					return 0;
			}
		}

		var retargeted = 0;

		foreach (var handler in body.ExceptionHandlers)
		{
			var setup = ((CilInstructionLabel)handler.TryStart!).Instruction;
			var index = rows.IndexOf(setup);

			if (index < 6 || index + 4 >= rows.Count || !IsThis(setup))
				continue;

			// The `try` must open with the builder's await call, and the six rows before it must store the state
			// and the awaiter.
			if (rows[index + 1].OpCode.Code != CilCode.Ldflda || !ReferenceEquals(rows[index + 1].Operand, builder) ||
			    rows[index + 2].OpCode.Code != CilCode.Ldloca || rows[index + 2].Operand is not CilLocalVariable awaiter ||
			    !body.LocalVariables.Contains(awaiter) || !IsThis(rows[index + 3]) ||
			    rows[index + 4].OpCode.Code != CilCode.Call || rows[index + 4].Operand is not IMethodDescriptor method ||
			    method.Name?.ToString() is not ("AwaitUnsafeOnCompleted" or "AwaitOnCompleted") ||
			    method.DeclaringType?.FullName != builder.Signature?.FieldType.FullName ||
			    method.Signature is not { HasThis: true } signature ||
			    signature.ReturnType.FullName != "System.Void" || signature.ParameterTypes.Count != 2 ||
			    !IsThis(rows[index - 6]) || !rows[index - 5].IsLdcI4() || rows[index - 5].GetLdcI4Constant() < 0 ||
			    rows[index - 4].OpCode.Code != CilCode.Stfld || !ReferenceEquals(rows[index - 4].Operand, state) ||
			    !IsThis(rows[index - 3]) ||
			    rows[index - 2].OpCode.Code != CilCode.Ldloc || !ReferenceEquals(rows[index - 2].Operand, awaiter) ||
			    rows[index - 1].OpCode.Code != CilCode.Stfld || rows[index - 1].Operand is not FieldDefinition store ||
			    store.IsStatic || !ReferenceEquals(store.DeclaringType, owner) ||
			    ReferenceEquals(store, state) || ReferenceEquals(store, builder) ||
			    !SignatureComparer.Default.Equals(store.Signature?.FieldType, awaiter.VariableType))
			{
				continue;
			}

			// No branch may target the rows around the `try` start, none of them but the start itself may be a
			// handler boundary, the start may not open a handler or filter, and the call must lie inside the `try`.
			var window = Enumerable.Range(index - 5, 10);
			if (window.Any(i => entries.Contains(rows[i])) ||
			    Enumerable.Range(index - 5, 5).Any(i => boundaries.Contains(rows[i])) ||
			    Enumerable.Range(index + 1, 4).Any(i => boundaries.Contains(rows[i])) ||
			    Enumerable.Any(body.ExceptionHandlers, h =>
				    h.HandlerStart is CilInstructionLabel { Instruction: var start } && start == setup ||
				    h.FilterStart is CilInstructionLabel { Instruction: var filtered } && filtered == setup) ||
			    rows.IndexOf(((CilInstructionLabel)handler.TryEnd!).Instruction) <= index + 4)
			{
				continue;
			}

			// Copy the six source instructions and empty them in place, then insert those copies where the
			// statement is wanted. Emptying rather than moving keeps every reference to the original rows valid.
			var replacement = rows.Skip(index - 6).Take(6).Select(r => new CilInstruction(r.OpCode, r.Operand)).ToArray();

			foreach (var row in rows.Skip(index - 6).Take(6))
			{
				row.OpCode = CilOpCodes.Nop;
				row.Operand = null;
			}

			for (var offset = 0; offset < replacement.Length; offset++)
				rows.Insert(index + 1 + offset, replacement[offset]);

			// The moved stores now run above the `this` already pushed by the `try` start.
			body.MaxStack = Math.Max(body.MaxStack, 3);

			retargeted++;
		}

		return retargeted;
	}

	private static bool IsThis(CilInstruction row) => row.IsLdarg() && row.Operand is Parameter { MethodSignatureIndex: 0 };
}
