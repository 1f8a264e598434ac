/*
 * Proves the concrete generic method behind a native call on 64-bit x86 PE binaries. It checks
 * that the call site loads its MethodInfo argument from a metadata slot that the surrounding
 * native code provably sets just before the call. Create builds a per-method closure that decodes
 * the method's native bytes once and then passes each call to TryGet, which runs staged checks.
 * ApplyFinal later swaps the call operand for the proven target. Each failing stage leaves a short
 * reason that can be recorded through LayoutProbe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using Register = Iced.Intel.Register;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using LibCpp2IL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeReferenceMethodInfoProof
{
	internal static void ApplyFinal(MethodAnalysisContext method)
	{
		ApplyFinal(method.ControlFlowGraph);
	}

	internal static void ApplyFinal(ISILControlFlowGraph graph)
	{
		foreach (Instruction instruction in graph.Instructions)
		{
			// The call must be a plain four-operand void call with no numeric conversion, width
			// extension or recovered return buffer, and must already carry a concrete generic
			// native target.
			if (instruction.NativeReferenceCallTarget is not ConcreteGenericMethodAnalysisContext target || instruction.OpCode != OpCode.CallVoid || instruction.Operands.Count != 4 || instruction.NumericConversion != null || instruction.WidthExtension != null || instruction.ReturnBufferRecovered)
				continue;
			// Operand 0 is replaced only when the current method passes Signature and matches the
			// proven one in metadata signature and ABI.
			if (instruction.Operands[0] is ConcreteGenericMethodAnalysisContext current && SameFinalTarget(current, target))
				instruction.Operands[0] = target;
		}
	}

	internal static bool SameFinalTarget(ConcreteGenericMethodAnalysisContext current, ConcreteGenericMethodAnalysisContext proven) => Signature(current) && NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(current, proven);

	internal static Func<Instruction, MethodAnalysisContext, MethodAnalysisContext?> Create(MethodAnalysisContext method)
	{
		// These three captured values form a lazy cache that lives as long as the closure, so the
		// native code is decoded at most once per method.
		IReadOnlyDictionary<ulong, Iced.Intel.Instruction>? native = null;
		HashSet<ulong>? entries = null;
		bool? readable = null;
		return (call, shared) =>
		{
			if (!Signature(shared)) { Log(call, "signature:" + shared); return null; }
			// Only 64-bit PE images analysed with the x86 instruction set and having a control
			// flow graph are handled; anything else yields null without logging.
			if (method.AppContext.Binary is not PE binary || binary.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet || method.ControlFlowGraph is not { } graph)
				return null;
			if (readable is null)
			{
				// Setting false before any check means a failed decode is not retried on later
				// calls.
				readable = false;
				// The unwind range must start exactly at the method, be non-empty and at most 64
				// KiB, and map to one contiguous raw span. For example, range 0x1000 to 0x1040
				// needs rawEnd - rawStart == 63, with rawEnd inside the file.
				if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out ulong start, out ulong end, false) || start != method.UnderlyingPointer || end <= start || end - start > 65536UL || !binary.IsFileBackedData(start, (int)(end - start)) || !binary.TryMapVirtualAddressToRaw(start, out long rawStart) || !binary.TryMapVirtualAddressToRaw(end - 1, out long rawEnd) || rawStart < 0 || rawEnd - rawStart != (long)(end - start - 1) || rawEnd >= binary.RawLength) { Log(call, "native-ownership"); return null; }
				byte[] bytes = new byte[(int)(end - start)];
				Array.Copy(binary.GetRawBinaryArray(), rawStart, bytes, 0, bytes.Length);
				Iced.Intel.Instruction[] rows = X86Utils.Disassemble(bytes, start, false).ToArray();
				string failure = "native-decode";
				// Decoding succeeds only with 1 to 4096 valid rows that start at the method, chain
				// each NextIP to the next IP, end exactly at the range end, and allow the
				// exceptional entries to be read.
				readable = rows.Length is > 0 and <= 4096 && rows[0].IP == method.UnderlyingPointer && rows[^1].NextIP == end && !rows.Where((row, index) => row.IsInvalid || (index > 0 && rows[index - 1].NextIP != row.IP)).Any() && NativeExceptionalEntryProof.TryRead(binary, method.UnderlyingPointer, rows[^1].NextIP, out entries, out failure);
				if (readable == true) native = rows.ToDictionary(row => row.IP);
				else Log(call, failure);
			}
			if (readable != true) return null;
			// A method counts as registered only if it is a concrete generic with a MethodRef
			// listed under the call address in MethodsByAddress. Closed entries are checked
			// against the binary over a given address span.
			bool accepted = TryGet(graph, call, shared, native!, entries!, address => MetadataResolver.ResolveMethodMetadataSlot(method, address), (pointer, candidate) => candidate is ConcreteGenericMethodAnalysisContext { MethodRef: { } } && method.AppContext.MethodsByAddress.TryGetValue(pointer, out List<MethodAnalysisContext>? methods) && NativeMethodInfoArgumentProof.IsRegisteredSharedTarget(pointer, candidate, methods), (start, length) => NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, length), out MethodAnalysisContext? target, out string reason);
			Log(call, reason);
			return accepted ? target : null;

			void Log(Instruction call, string reason)
			{
				if (LayoutProbe.Enabled)
					LayoutProbe.RecordNote("reference-method-info", [method.FullName, call.Address.ToString("X"), reason]);
			}
		};
	}

	/// <summary>
	/// Accepts only fully instantiated instance methods on reference types that return void and are
	/// not constructors. The method must take exactly two parameters, each a reference type that is
	/// neither wrapped nor a generic parameter. At least one type or method generic argument must
	/// be System.Object.
	/// </summary>
	private static bool Signature(MethodAnalysisContext method) => method is ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: false } target && !method.IsStatic && method.DeclaringType is { IsValueType: false } && target.ReturnType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID && target.DefaultName is not (".ctor" or ".cctor") && target.Parameters.Count == 2 && target.Parameters.All(p => p.ParameterType is not (WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext) && !p.ParameterType.IsValueType) && target.TypeGenericParameters.Concat(target.MethodGenericParameters).Any(t => t == method.AppContext.SystemTypes.SystemObjectType);

	/// <summary>
	/// Each stage first sets reason, so on a false return the reason names the stage that failed.
	/// </summary>
	internal static bool TryGet(ISILControlFlowGraph graph, Instruction call, MethodAnalysisContext shared, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, IReadOnlyCollection<ulong> entries, Func<ulong, MethodAnalysisContext?> metadataAt, Func<ulong, MethodAnalysisContext, bool> registered, Func<ulong, int, bool> closedEntries, out MethodAnalysisContext? target, out string reason)
	{
		target = null;
		reason = "signature";
		if (!Signature(shared) || call.OpCode != OpCode.CallVoid || call.Operands.Count != 5 || call.CarriesASpellableConversion || call.ReturnBufferRecovered) return false;
		reason = "argument-position";
		// Operands 1 to 4 must be locals in the Windows x64 argument registers, in order. This
		// puts the MethodInfo argument in r9.
		foreach ((int index, string name) in new (int Index, string Name)[] { (1, "rcx"), (2, "rdx"), (3, "r8"), (4, "r9") })
			if (call.Operands[index] is not LocalVariable value || value.Register.Name != name) return false;
		reason = "native-call";
		// The native row must be a plain rel32 call whose target equals both the shared method's
		// pointer and ISIL operand 0.
		if (!native.TryGetValue(call.Address, out Iced.Intel.Instruction callRow) || !Ordinary(callRow) || callRow.Code != Code.Call_rel32_64 || callRow.NearBranchTarget == 0 || shared.UnderlyingPointer != callRow.NearBranchTarget || call.Operands[0] is not ulong pointer || pointer != callRow.NearBranchTarget) return false;
		reason = "metadata-definition";
		// The r9 local must have exactly one defining instruction in the whole graph. Its native
		// form must be mov r9, qword [rip+disp] with an 8-byte-aligned slot.
		if (!graph.Instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single()).TryGetValue((LocalVariable)call.Operands[4], out Instruction? metadataMove) || metadataMove.OpCode != OpCode.Move || metadataMove.Operands.Count != 2 || metadataMove.CarriesASpellableConversion || !native.TryGetValue(metadataMove.Address, out Iced.Intel.Instruction slotRow) || !Ordinary(slotRow) || slotRow.Code != Code.Mov_r64_rm64 || slotRow.Op0Register != Register.R9 || !slotRow.IsIPRelativeMemoryOperand || slotRow.MemorySize.GetSize() != 8 || slotRow.IPRelativeMemoryAddress % 8 != 0) return false;
		reason = "metadata-slot";
		// The ISIL source may be either an absolute 8-byte memory operand whose addend equals the
		// slot address, or the loaded method itself.
		if (metadataAt(slotRow.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext loaded || (shared is not ConcreteGenericMethodAnalysisContext current || !NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(current, loaded)) || (metadataMove.Operands[1] is not MemoryOperand { Base: null, Index: null, Scale: 0, ValueSize: 8, IsRecoveredLane: false, Addend: > 0 } source || source.Addend != (long)slotRow.IPRelativeMemoryAddress) && metadataMove.Operands[1] != loaded) return false;
		reason = "registered-target";
		if (!registered(callRow.NearBranchTarget, loaded)) return false;
		reason = "metadata-freshness";
		// The load must come before the call in the same block, and r9 must not be overwritten
		// natively between them.
		if (graph.FindBlockByInstruction(metadataMove) is not { } metadataBlock || graph.FindBlockByInstruction(call) != metadataBlock || metadataBlock.Instructions.IndexOf(metadataMove) >= metadataBlock.Instructions.IndexOf(call) || !NativeAggregateLaneRecovery.FreshNativeRegister(native, metadataMove.Address, call.Address, Register.R9, entries, false)) return false;
		reason = "external-entry";
		// The span from the load to the end of the call must be non-empty, at most 64 KiB, and
		// free of outside entry points.
		if (callRow.NextIP <= metadataMove.Address || callRow.NextIP - metadataMove.Address > 65536 || !closedEntries(metadataMove.Address, (int)(callRow.NextIP - metadataMove.Address))) return false;
		target = loaded;
		reason = "accepted";
		return true;
	}

	/// <summary>
	/// Rejects invalid rows and any lock, rep, repne or segment prefix.
	/// </summary>
	private static bool Ordinary(Iced.Intel.Instruction instruction) => !instruction.IsInvalid && !instruction.HasLockPrefix && !instruction.HasRepPrefix && !instruction.HasRepnePrefix && instruction.SegmentPrefix == Register.None;
}
