/*
 * Proves that a local holds a copy of a reference field read from this, returning the field's type
 * and the copying instruction, or null when any step fails. Prove walks back from the read through
 * locals that each have exactly one writer placed before its consumer. That chain must end in a
 * move from an 8-byte field read whose receiver FromThis traces back to an unwritten this. The
 * field must then resolve to the same field object and have a closed reference type.
 */
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves a local assigned by copying a closed reference field read from this object.
/// </summary>
internal static class CapturedReferenceFieldOwner
{
	internal sealed record Proof(TypeAnalysisContext Type, Instruction Capture);
	internal static Proof? Prove(MethodAnalysisContext method, LocalVariable owner, Instruction read)
	{
		var cfg = method.ControlFlowGraph;
		var block = cfg?.FindBlockByInstruction(read);
		if (block is null)
			return null;
		var instructions = cfg.Instructions;
		var dominators = DominatorInfo.ForDominanceQueries(cfg);
		var current = owner;
		var consumer = read;
		Instruction capture;
		Block captureBlock;
		while (true)
		{
			// This and parameters get values from outside the method's writers, and address-taken
			// locals are rejected too, so any of these ends the proof.
			if (current.IsThis || current.ParameterIndex >= 0 || instructions.Any(r => r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o, current))))
				return null;
			var writers = instructions.Where(r => r.Destination == current).ToArray();
			if (writers is not [var only] || only.CarriesASpellableConversion || cfg.IsRecoveryRoot(only))
				return null;
			captureBlock = cfg.FindBlockByInstruction(only);
			// Dominance alone allows either order within one block, so in the same block the
			// writer must sit strictly before the consumer.
			if (captureBlock is null || !dominators.Dominates(captureBlock, block) || (ReferenceEquals(captureBlock, block) && captureBlock.Instructions.IndexOf(only) >= captureBlock.Instructions.IndexOf(consumer)))
				return null;
			capture = only;
			// Example: owner = a, a = b, b = field read; the loop follows owner to a to b and
			// stops with capture set to b's writer.
			if (only.OpCode != OpCode.Move || only.Operands is not [_, LocalVariable source])
				break;
			current = source;
			consumer = only;
			block = captureBlock;
		}
		TypeAnalysisContext? type = null;
		if (capture.OpCode == OpCode.Move && capture.Operands is [_, FieldReference { Parent: null, Local: { } receiver } field] && field.Access is { Item2: 8 } range && FromThis(method, receiver, capture))
		{
			// This only resolves; the resolved field must be the same field object and a closed reference.
			var resolved = GuardedReferenceFieldRecovery.ResolveReferenceField(method, method.DeclaringType, new MemoryOperand(field.Local!, null, range.Item1, 0, 8));
			// Resolution is only a cross-check: a different or missing field object leaves type
			// null and the proof fails.
			if (resolved is not null && ReferenceEquals(resolved, field.Field))
				type = resolved.FieldType;
		}
		return type is { } fieldType && NativeFamilyReferenceGetterProof.ClosedReference(fieldType) ? new(fieldType, capture) : null;
	}
	internal static bool FromThis(MethodAnalysisContext method, LocalVariable receiver, Instruction consumer)
	{
		if (method.IsStatic || method.ControlFlowGraph is not { } cfg)
			return false;
		var dominators = DominatorInfo.ForDominanceQueries(cfg);
		var instructions = cfg.Instructions;
		while (true)
		{
			var current = receiver;
			if (instructions.Any(r => r.Operands.Any(o => ConditionalFieldAddressRecovery.AddressOfOwner(o, current))))
				return false;
			var writers = instructions.Where(r => r.Destination == current).ToArray();
			// The chain succeeds only on reaching this when nothing in the method writes to it.
			if (current.IsThis)
				return writers.Length == 0;
			// Each link must be a plain move from another local, with the same dominance and
			// ordering rule that Prove applies.
			if (current.ParameterIndex >= 0 || writers is not [var only] || only.OpCode != OpCode.Move || only.CarriesASpellableConversion || only.Operands is not [_, LocalVariable source])
				return false;
			var block = cfg.FindBlockByInstruction(only);
			var consumerBlock = cfg.FindBlockByInstruction(consumer);
			if (block is null || consumerBlock is null || !dominators.Dominates(block, consumerBlock) || (ReferenceEquals(block, consumerBlock) && block.Instructions.IndexOf(only) >= block.Instructions.IndexOf(consumer)))
				return false;
			receiver = source;
			consumer = only;
		}
	}
}
