/*
 * Retypes locals that are only ever loaded. Run counts the instructions that touch each slot and
 * marks slots that are stored to or have their address taken. Collect then walks the body with a
 * simulated stack whose entries remember which instruction pushed them. When an instruction pops a
 * value that a local load pushed, RequiredTypes supplies the operand type it expects, and Collect
 * records that type for the slot and counts the load. Run adopts the recorded type only if every
 * load was counted, no conflicting type was seen, and a value type is involved.
 */
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Re-types local variables that are never written in the method body, using
/// the types their loaded values are consumed as.
///
/// A slot is only retyped when every load of it is consumed by an instruction
/// whose required operand type is known, all of those types agree, and either
/// the declared or the required type is a value type. Slots that are stored to
/// or have their address taken are left alone.
/// </summary>
internal static class UnwrittenSlotRetyping
{
	public static void Run(CilMethodBody body)
	{
		if (body.LocalVariables.Count == 0)
			return;

		// Any slot touched by something other than a plain load, such as a stloc form or ldloca,
		// is added here and is never retyped.
		var problems = new HashSet<CilLocalVariable>();
		// Number of load instructions per slot, compared later with how many of those loads got a
		// known required type.
		var consumed = new Dictionary<CilLocalVariable, int>();

		foreach (var instruction in body.Instructions)
		{
			var local = Slot(body, instruction);
			if (local == null)
				continue;

			var code = instruction.OpCode.Code;
			if (code is CilCode.Ldloc or CilCode.Ldloc_S or CilCode.Ldloc_0
				or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3)
				consumed[local] = consumed.GetValueOrDefault(local) + 1;
			else
				problems.Add(local);
		}

		//No local is ever read, so there are no uses to go on.
		if (consumed.Count == 0)
			return;

		var required = new Dictionary<CilLocalVariable, TypeSignature>();
		var attributed = new Dictionary<CilLocalVariable, int>();

		Collect(body, problems, required, attributed);

		foreach (var (local, wanted) in required)
		{
			// For example, a slot declared as object and loaded twice, each time passed as an
			// int32 argument, has consumed 2 and attributed 2, so it becomes int32. If one load
			// were the receiver of a value-type member instead, attributed would be 1 and the slot
			// would stay object. Two reference types, such as object and string, are never
			// swapped.
			if (wanted == null
				|| problems.Contains(local)
				||
				//Every load has to be accounted for by a use with a known type.
				attributed.GetValueOrDefault(local) != consumed.GetValueOrDefault(local)
				|| local.VariableType == null
				|| local.VariableType.FullName == wanted.FullName
				|| !(local.VariableType.IsValueType || wanted.IsValueType))
			{
				continue;
			}

			local.VariableType = wanted;
		}
	}

	/// <summary>
	/// Forward stack simulation: each instruction consumes the values the
	/// previous ones pushed, so the type required of every loaded local can be
	/// recorded.
	/// </summary>
	private static void Collect(CilMethodBody body, HashSet<CilLocalVariable> blocked, Dictionary<CilLocalVariable, TypeSignature> required, Dictionary<CilLocalVariable, int> attributed)
	{
		var instructions = body.Instructions;
		var targets = BranchTargets(body);

		var stack = new List<CilInstruction?>();

		for (var i = 0; i < instructions.Count; i++)
		{
			var instruction = instructions[i];

			// Values pushed before a join are dropped, so loads consumed after it are never
			// counted, and their slots fail the count check in Run.
			if (targets.Contains(instruction)) //Can't trust the stack across a join
				stack.Clear();

			int pop, push;
			try
			{
				pop = instruction.GetStackPopCount(body);
				push = instruction.GetStackPushCount();
			}
			catch
			{
				// Nothing is pushed here, so a later consumer finds too few tracked values and
				// takes the unknown-depth branch below.
				stack.Clear();
				continue;
			}

			if (pop < 0 || pop > stack.Count)
			{
				stack.Clear();
				Push(stack, instruction, push);
				continue;
			}

			var pops = RequiredTypes(body, instruction, pop);

			for (var p = 0; p < pop; p++)
			{
				// Operands are the top pop entries, bottom first. With stack [a, b, c], an
				// instance call with one parameter pops 2, so p = 0 reads index 1 (b, the
				// receiver) and p = 1 reads index 2 (c, the argument).
				var load = stack[stack.Count - pop + p];
				var local = load == null ? null : Load(body, load);
				var wanted = pops?[p];

				// By-reference, pointer and generic-parameter types are not recorded, so such
				// loads stay uncounted and block the retype.
				if (local == null || wanted == null || wanted is ByReferenceTypeSignature or PointerTypeSignature
					|| MentionsGenericParameter(wanted))
					continue;

				// A second, different type for the same slot blocks it, and the later type still
				// overwrites the entry.
				if (required.TryGetValue(local, out var earlier) && earlier?.FullName != wanted.FullName)
					blocked.Add(local);
				required[local] = wanted;
				attributed[local] = attributed.GetValueOrDefault(local) + 1;
			}

			stack.RemoveRange(stack.Count - pop, pop);
			// Each pushed value is represented by the instruction that produced it, so a later pop
			// can tell whether it came from a local load.
			Push(stack, instruction, push);
		}
	}

	private static void Push(List<CilInstruction?> stack, CilInstruction instruction, int pushes)
	{
		for (var i = 0; i < pushes; i++)
			stack.Add(instruction);
	}

	/// <summary>
	/// The type each operand of <paramref name="instruction"/> must have, or
	/// null where we don't know it. First operand is the bottom of the stack.
	/// </summary>
	private static TypeSignature[]? RequiredTypes(CilMethodBody body, CilInstruction instruction, int pops)
	{
		var result = new TypeSignature?[pops];
		var context = body.Owner.DeclaringModule?.RuntimeContext;

		switch (instruction.OpCode.Code)
		{
			case CilCode.Call or CilCode.Callvirt or CilCode.Newobj:
			{
				if (instruction.Operand is not IMethodDescriptor { Signature: { } signature })
					return null;

				var first = 0;

				//The receiver is pushed before the arguments, so it is the first operand.
				if (signature.HasThis && instruction.OpCode.Code != CilCode.Newobj)
				{
					// A pop count that doesn't match the signature gives no types at all.
					if (pops != signature.ParameterTypes.Count + 1)
						return null;

					result[0] = Receiver(instruction.Operand as IMemberDescriptor, context);
					first = 1;
				}
				else if (pops != signature.ParameterTypes.Count)
				{
					return null;
				}

				// For newobj the constructor's this is not on the stack, so parameters start at
				// operand 0.
				for (var i = 0; i + first < pops; i++)
					result[i + first] = signature.ParameterTypes[i];

				return result;
			}

			case CilCode.Ret when pops == 1:
				result[0] = body.Owner.Signature?.ReturnType;
				return result;

			case CilCode.Stfld: //receiver, value - value on top
				if (pops != 2 || instruction.Operand is not IFieldDescriptor { Signature: { } field })
					return null;
				result[0] = Receiver(instruction.Operand as IMemberDescriptor, context);
				result[1] = field.FieldType;
				return result;

			case CilCode.Ldfld or CilCode.Ldflda when pops == 1:
				result[0] = Receiver(instruction.Operand as IMemberDescriptor, context);
				return result;

			case CilCode.Stsfld when pops == 1:
				if (instruction.Operand is not IFieldDescriptor { Signature: { } staticField })
					return null;
				result[0] = staticField.FieldType;
				return result;

			default:
				return null;
		}
	}

	/// <summary>
	/// The declaring type of <paramref name="member"/> as the receiver's type,
	/// or null when it is a value type, whose receiver is passed by reference.
	/// </summary>
	private static TypeSignature? Receiver(IMemberDescriptor? member, RuntimeContext? context)
	{
		var type = member?.DeclaringType?.ToTypeSignature(context);
		// A value-type receiver is an address rather than the value itself, so no type is given
		// for it.
		return type == null || type.IsValueType ? null : type;
	}

	private static bool MentionsGenericParameter(TypeSignature type)
	{
		// For example, List<T> is a generic instance whose argument T is a generic parameter, so
		// it counts. Arrays and other type specifications are checked through their base type.
		return type is GenericParameterSignature
			|| (type is TypeSpecificationSignature { BaseType: { } baseType } && MentionsGenericParameter(baseType))
			|| (type is GenericInstanceTypeSignature generic && generic.TypeArguments.Any(MentionsGenericParameter));
	}

	private static HashSet<CilInstruction> BranchTargets(CilMethodBody body)
	{
		var targets = new HashSet<CilInstruction>();

		foreach (var instruction in body.Instructions)
		{
			switch (instruction.Operand)
			{
				case ICilLabel label:
					Add(label, ref body, targets);
					break;
				case IList<ICilLabel> labels:
					foreach (var each in labels)
						Add(each, ref body, targets);
					break;
			}
		}

		// Boundaries of protected regions also count as joins, because control can enter a handler
		// with a different stack.
		foreach (var handler in body.ExceptionHandlers)
		{
			Add(handler.TryStart, ref body, targets);
			Add(handler.TryEnd, ref body, targets);
			Add(handler.HandlerStart, ref body, targets);
			Add(handler.HandlerEnd, ref body, targets);
			Add(handler.FilterStart, ref body, targets);
		}

		return targets;
	}

	private static CilLocalVariable? Load(CilMethodBody body, CilInstruction instruction)
	{
		return instruction.OpCode.Code is CilCode.Ldloc or CilCode.Ldloc_S or CilCode.Ldloc_0
			or CilCode.Ldloc_1 or CilCode.Ldloc_2 or CilCode.Ldloc_3
			? Slot(body, instruction)
			: null;
	}

	private static CilLocalVariable? Slot(CilMethodBody body, CilInstruction instruction)
	{
		int index;

		// Short forms from ldloc.0 to ldloc.3 and stloc.0 to stloc.3 take their index from the
		// opcode, and an index past the declared locals gives null. Every other instruction yields
		// its operand only when that operand is a local variable.
		switch (instruction.OpCode.Code)
		{
			case CilCode.Ldloc_0 or CilCode.Stloc_0:
				index = 0;
				break;
			case CilCode.Ldloc_1 or CilCode.Stloc_1:
				index = 1;
				break;
			case CilCode.Ldloc_2 or CilCode.Stloc_2:
				index = 2;
				break;
			case CilCode.Ldloc_3 or CilCode.Stloc_3:
				index = 3;
				break;
			default:
				index = -1;
				break;
		}

		if (index >= 0)
			return index < body.LocalVariables.Count ? body.LocalVariables[index] : null;

		return instruction.Operand as CilLocalVariable;
	}

	private static void Add(ICilLabel? label, ref CilMethodBody body, HashSet<CilInstruction> targets)
	{
		if (label is CilInstructionLabel { Instruction: { } target })
		{
			targets.Add(target);
			return;
		}

		// Labels that aren't tied to an instruction are resolved by offset, and offsets that match
		// no instruction are ignored. A null label, such as an absent filter start, fails both
		// checks.
		if (label is { } offset)
		{
			var byOffset = body.Instructions.GetByOffset(offset.Offset);
			if (byOffset != null)
				targets.Add(byOffset);
		}
	}
}
