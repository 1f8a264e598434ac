/*
 * Survey finds native calls whose argument is a stack copy of an incoming parameter, and records
 * each match as a Capture in a table keyed by the control-flow graph. Run must come after Survey
 * on the same graph. It reads those captures and checks the call and target again. It then
 * re-reads and disassembles the native body, and only then puts the parameter into operand 2.
 * MatchWindow holds the fixed eight-instruction copy pattern that both passes depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using IcedInstruction = Iced.Intel.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces a call argument with the incoming parameter it was copied from. The argument
/// must be a complete copy of a 24-byte value-type parameter, and the callee must be a
/// non-generic static method that takes that single value type and returns a reference
/// type. The native copy sequence before the call is checked again, with no exceptional
/// entry inside it, before the argument is rewritten.
/// </summary>
internal static class NativeParameterCopyArgumentRecovery
{
	/// <summary>
	/// The weak table keeps one capture list per graph instance, and the entry is dropped when the
	/// graph is collected.
	/// </summary>
	private static readonly ConditionalWeakTable<ISILControlFlowGraph, List<Capture>> Captures = new();

	internal static void Survey(MethodAnalysisContext method)
	{
		// Only 64-bit PE binaries qualify; methods with no graph or no parameters have nothing to
		// recover.
		if (method.AppContext.Binary is not PE { is32Bit: false } || method.ControlFlowGraph is not { } graph || method.Parameters.Count == 0)
			return;

		// Operand 0 is the native target address, and operand 2 is the argument that Run may
		// replace.
		var calls = graph.Instructions.Where(row => row.OpCode == OpCode.Call && row.Operands is { Count: 4 } o
			&& o[0] is ulong && o[1] is LocalVariable && o[2] is LocalVariable).ToArray();
		IcedInstruction[]? body = null;
		var captures = new List<Capture>();
		var trace = Environment.GetEnvironmentVariable("CPP2IL_PARAMETER_COPY_TRACE") == "1";
		foreach (var call in calls)
		{
			var pointer = (ulong)call.Operands[0]!;
			// An address shared by several methods, or by none, is skipped; only a single
			// qualifying target goes on.
			if (!method.AppContext.MethodsByAddress.TryGetValue(pointer, out var targets) || targets is not [var target] || !Target(target, pointer)) continue;
			if (trace)
				Console.Error.WriteLine($"PARAMETER-COPY {call.Address:X} target={target.FullName}");
			// The method is disassembled lazily, at most once, and only when some call qualifies.
			body ??= X86Utils.Iterate(method).ToArray();
			var index = Array.FindIndex(body, row => row.IP == call.Address);
			if (index < 7) continue;
			// The window is the seven instructions before the call plus the call itself, so a call
			// at index 10 gives rows 3 to 10.
			var window = body.Skip(index - 7).Take(8).ToArray();
			if (!MatchWindow(window, out var source, out var frame)) continue;
			if (trace)
				Console.Error.WriteLine($"PARAMETER-COPY {call.Address:X} native-window");
			// This looks for the lifted form of the window's first instruction: a plain 16-byte
			// load from a local's register with no index or offset. Exactly one such row must
			// exist.
			var loads = graph.Instructions.Where(row => row.Address == window[0].IP && row.OpCode == OpCode.Move && !row.CarriesASpellableConversion
				&& row.Operands is { Count: 2 } operands && operands[0] is LocalVariable destination
				&& operands[1] is MemoryOperand { Base: LocalVariable, Index: null, Scale: 0, Addend: 0, ValueSize: 16 })
				.ToArray();
			if (loads is not [var load]) continue;
			var memory = (MemoryOperand)load.Operands[1]!;
			var copiedValue = (LocalVariable)memory.Base!;
			// The lifted base local must use the same register that the native pattern reads from.
			if (copiedValue.Register.Name != X86Utils.GetRegisterName(source)) continue;
			// A null result means the copied value cannot be traced to an incoming parameter of
			// the callee's type, so no capture is made.
			var parameter = InterfaceArgumentSnapshotRecovery.OriginalParameter(method, copiedValue, load,
				target.Parameters[0].DefaultParameterType);
			if (parameter is not null)
			{
				captures.Add(new Capture(call, call.Operands[2]!, target, parameter, window));
				if (trace)
					Console.Error.WriteLine($"PARAMETER-COPY {call.Address:X} captured");
			}
		}
		// Add throws on an existing key, so old captures are removed first. A survey that finds
		// nothing leaves no entry, and Run then returns false.
		Captures.Remove(graph);
		if (captures.Count != 0)
			Captures.Add(graph, captures);
	}

	internal static bool Run(MethodAnalysisContext method)
	{
		if (method.ControlFlowGraph is not { } graph || !Captures.TryGetValue(graph, out var captures)) return false;
		var changed = false;
		foreach (var capture in captures)
		{
			var call = capture.Call;
			var trace = Environment.GetEnvironmentVariable("CPP2IL_PARAMETER_COPY_TRACE") == "1";
			// Other passes may change the call between Survey and Run. Operand 0 must now be the
			// very target context, compared by reference, and operand 2 the same argument object.
			// The call's rel32 destination must still satisfy Target.
			if (call.OpCode != OpCode.Call || call.Operands is not { Count: 4 } operands
				|| operands[0] != capture.Target || operands[2] != capture.Argument || !Target(capture.Target, capture.Window[^1].NearBranchTarget)
				|| !ParameterMatches(method, capture.Parameter, capture.Target.Parameters[0].DefaultParameterType)) continue;
			if (trace)
				Console.Error.WriteLine($"PARAMETER-COPY {call.Address:X} retained-identity");
			var window = capture.Window;
			var binary = method.AppContext.Binary;
			// The body bytes are read fresh; if the read fails, the capture is skipped without any
			// change.
			if (!NativeBodyEquivalence.TryReadBody(binary, method.UnderlyingPointer, out var machineCode)) continue;
			var body = X86Utils.Disassemble(machineCode, method.UnderlyingPointer).ToArray();
			var bodyIndex = Array.FindIndex(body, row => row.IP == window[0].IP);
			// The eight instructions at the window start must equal the stored window. No
			// exceptional entry may land after the first copy instruction and up to the call,
			// because control would then enter partway through the copy. The window's byte length
			// is cast with checked, so it throws rather than wraps.
			if (bodyIndex < 0 || !body.Skip(bodyIndex).Take(8).SequenceEqual(window)
				|| !NativeExceptionalEntryProof.TryRead(binary, method.UnderlyingPointer, body[^1].NextIP, out var entries, out _)
				|| entries.Any(entry => entry > window[0].IP && entry <= call.Address)
				|| !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, window[0].IP, checked((int)(window[^1].NextIP - window[0].IP)))) continue;
			// This is the only mutation the class makes.
			call.Operands[2] = capture.Parameter;
			changed = true;
			if (trace)
				Console.Error.WriteLine($"PARAMETER-COPY {call.Address:X} accepted");
		}
		return changed;
	}

	private sealed record Capture(Instruction Call, object Argument, MethodAnalysisContext Target, LocalVariable Parameter, IcedInstruction[] Window);

	/// <summary>
	/// A local with no type passes the last test; a typed one must match the callee's parameter
	/// type just as the declared parameter does.
	/// </summary>
	internal static bool ParameterMatches(MethodAnalysisContext method, LocalVariable parameter, TypeAnalysisContext type)
		=> method.ParameterLocals.Contains(parameter) && parameter.ParameterIndex >= 0 && parameter.ParameterIndex < method.Parameters.Count
		&& method.Parameters[parameter.ParameterIndex].OverrideParameterType is null
		&& ValueTypeStackBufferRecovery.SameSnapshotType(method.Parameters[parameter.ParameterIndex].DefaultParameterType, type)
		&& (parameter.Type is null || ValueTypeStackBufferRecovery.SameSnapshotType(parameter.Type, type));

	/// <summary>
	/// The call address must equal both the context's pointer and the definition's pointer. No
	/// override, wrapped type or generic parameter may appear anywhere in the signature.
	/// </summary>
	private static bool Target(MethodAnalysisContext target, ulong pointer)
		=> target.Definition is not null && target is not ConcreteGenericMethodAnalysisContext && target.IsStatic && target.GenericParameters.Count == 0
		&& target.DeclaringType is { GenericParameters.Count: 0 } parent
		&& !GenericInstantiation.HasAnyGenericParameters(parent)
		&& target.UnderlyingPointer == pointer && target.Definition.MethodPointer == pointer
		&& target.OverrideAttributes is null && target.OverrideReturnType is null && target.OverrideImplAttributes is null
		&& target.Parameters is [{ OverrideParameterType: null } parameter]
		&& parameter.DefaultParameterType is not WrappedTypeAnalysisContext and not GenericParameterTypeAnalysisContext
		&& parameter.DefaultParameterType.IsValueType && !GenericInstantiation.HasAnyGenericParameters(parameter.DefaultParameterType)
		&& ObjectFieldZeroRecovery.ExactSize(parameter.DefaultParameterType, target) is 24 && !target.ReturnType.IsValueType
		&& !target.IsVoid && !GenericInstantiation.HasAnyGenericParameters(target.ReturnType);

	/// <summary>
	/// The pattern loads 16 bytes at source into XMM0 and 8 bytes at source+16 into XMM1. It stores
	/// them at frame and frame+16 off RSP or RBP, so frame 0x20 covers bytes 0x20 to 0x37. RCX gets
	/// the copy's address. When the result is false, source and frame may hold partial values.
	/// </summary>
	internal static bool MatchWindow(System.Collections.Generic.IReadOnlyList<IcedInstruction> rows, out Register source, out long frame)
	{
		source = default; frame = 0;
		// Invalid rows, prefixes and mask registers are rejected, as are rows that are not
		// contiguous in memory.
		if (rows.Count != 8 || rows.Any(row => row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != default || row.OpMask != 0)
			|| rows.Where((row, i) => i > 0 && rows[i - 1].NextIP != row.IP).Any())
			return false;
		// A store keeps its register in operand 1 and a load keeps it in operand 0.
		static bool Memory(IcedInstruction row, Code code, Register register, Register root, long offset, bool store)
			=> row.Code == code && row.GetOpRegister(store ? 1 : 0) == register && row.MemoryBase == root
			&& row.MemoryIndex == default && (long)row.MemoryDisplacement64 == offset;
		source = rows[0].MemoryBase; frame = (long)rows[1].MemoryDisplacement64;
		var frameRoot = rows[1].MemoryBase;
		// The source may not be RCX or RDX, because rows 1 and 2 write them before row 3 reads
		// through source again.
		if (frameRoot is not (Register.RSP or Register.RBP) || source is Register.None or Register.RCX or Register.RDX or Register.RSP or Register.RBP || source.GetSize() != 8) return false;
		return Memory(rows[0], Code.Movups_xmm_xmmm128, Register.XMM0, source, 0, false)
			&& rows[1] is { Code: Code.Lea_r64_m, Op0Register: Register.RCX, MemoryIndex: Register.None }
			&& rows[2] is { Code: Code.Xor_r32_rm32, Op0Register: Register.EDX, Op1Register: Register.EDX } && Memory(rows[3], Code.Movsd_xmm_xmmm64, Register.XMM1, source, 16, false)
			&& rows[4] is { Code: Code.Mov_r64_rm64, Op0Register: Register.RBX, Op1Register: Register.RAX }
			&& Memory(rows[5], Code.Movaps_xmmm128_xmm, Register.XMM0, frameRoot, frame, true)
			&& Memory(rows[6], Code.Movsd_xmmm64_xmm, Register.XMM1, frameRoot, frame + 16, true)
			&& rows[7].Code == Code.Call_rel32_64;
	}
}
