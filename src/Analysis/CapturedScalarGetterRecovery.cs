/*
 * Rewrites equality checks that compare a private 4-byte field of a given owner local so that they
 * compare a new local filled by a getter call. The first Run only accepts fields whose declaring
 * type the original type is assignable to and looks the getter up through
 * NativeGuardedScalarGetterProof. The second Run does the rewriting for any resolver and reports
 * whether anything changed.
 */
using System;
using System.Reflection;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using static Cpp2IL.Core.Utils.AsmResolver.AsmResolverUtils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces private 4-byte field reads on an owner local inside equality checks with a call
/// to the getter resolved for that field.
/// </summary>
internal static class CapturedScalarGetterRecovery
{
	internal static bool Run(MethodAnalysisContext method, LocalVariable owner, TypeAnalysisContext originalType)
		=> Run(method, owner, field => originalType.IsAssignableTo(field.Field.DeclaringType) ? NativeGuardedScalarGetterProof.Find(method, field.Field) : null);

	internal static bool Run(MethodAnalysisContext method, LocalVariable owner, Func<FieldReference, MethodAnalysisContext?> resolve)
	{
		var cfg = method.ControlFlowGraph;
		if (cfg is null)
			return false;

		var promoted = false;
		foreach (var block in cfg.Blocks)
		foreach (var read in block.Instructions.ToArray())
		{
			bool edge = read.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual;
			if (!edge || read.NumericConversion.HasValue || cfg.IsRecoveryRoot(read))
				continue;
			for (var index = 1; index < read.Operands.Count; index++)
			{
				// Operand 0 is never examined, and the access must start exactly at the field's
				// declared offset.
				if (read.Operands[index] is not FieldReference { Parent: null, Access: { Item2: 4 } range, Local: { } receiver } field || !ReferenceEquals(receiver, owner) || field.Field.Visibility != FieldAttributes.Private || range.Item1 != field.Field.Offset)
					continue;
				var getter = resolve(field);
				if (getter is null)
					continue;
				// Locals.Count grows with each added local, so two operands of one check get
				// distinct names.
				var holder = $"captured_scalar_{read.Index}_{method.Locals.Count}";
				var real = new LocalVariable(holder, new Register(null, holder), field.Field.FieldType);
				method.Locals.Add(real);
				// The call reuses the read's Index and Address and is placed directly before the
				// check that consumes its result.
				block.Instructions.Insert(block.Instructions.IndexOf(read), new(read.Index, OpCode.Call, getter, real, owner) { Address = read.Address, PreservesReadTiming = true });
				read.Operands[index] = real;
				promoted = true;
			}
		}
		return promoted;
	}
}
