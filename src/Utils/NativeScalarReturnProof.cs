/*
 * Decides whether a direct native call inside a method that returns System.Single can be taken as
 * producing that method's float return value in XMM0. The address-based TryProve checks the
 * declared and resolved return types and requires a 64-bit PE binary whose caller and callee
 * bodies can be read. It then disassembles both bodies and hands the instruction lists to the
 * list-based overload. The caller must reach a ret after the exact call without branching or
 * writing XMM0. In the callee, every path that reaches a ret must define a single-precision result
 * in XMM0. On false, refusal holds a short code for the first check that failed; on success it is
 * empty.
 */
using System;
using System.Collections.Generic;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils
{
	internal static partial class NativeScalarReturnProof
	{
		/// <summary>
		/// Each stage sets refusal before it tests, so a false result leaves the code of the
		/// failing stage. The resolved raw return type and the context's ReturnType must both be
		/// System.Single.
		/// </summary>
		internal static bool TryProve(MethodAnalysisContext caller, ulong callAddress, ulong nativeTarget, out string refusal)
		{
			refusal = "caller-return-type";
			if (caller.Definition == null || Il2CppTypeToContext.ResolveIl2CppType(caller.AppContext, caller.Definition.RawReturnType) != caller.AppContext.SystemTypes.SystemSingleType || caller.ReturnType != caller.AppContext.SystemTypes.SystemSingleType)
				return false;
			refusal = "native-extent";
			var binary = caller.AppContext.Binary;
			// 32-bit and non-PE binaries are refused here, before any disassembly, because the
			// later checks look only for 64-bit encodings such as Call_rel32_64 and Retnq.
			if (binary.is32Bit || binary is not PE || !NativeBodyEquivalence.TryReadBody(binary, caller.UnderlyingPointer, out var callerBytes) || !NativeBodyEquivalence.TryReadBody(binary, nativeTarget, out var calleeBytes))
				return false;
			var caller64 = X86Utils.Disassemble(callerBytes, caller.UnderlyingPointer, false).ToArray();
			var callee = X86Utils.Disassemble(calleeBytes, nativeTarget, false).ToArray();
			// callerReturnsSingle is passed as true because the return-type check above has
			// already passed.
			return TryProve(caller64, callee, callAddress, nativeTarget, true, out refusal);
		}

		internal static bool TryProve(IReadOnlyList<Instruction> caller, IReadOnlyList<Instruction> callee, ulong callAddress, ulong nativeTarget, bool callerReturnsSingle, out string refusal)
		{
			// The && short-circuits, so the callee is examined only when the caller passes, and
			// the callee's refusal then replaces the caller's empty one.
			return TryProveCaller(caller, callAddress, nativeTarget, callerReturnsSingle, out refusal) && TryProveCallee(callee, nativeTarget, out refusal);
		}

		internal static bool TryProveCaller(IReadOnlyList<Instruction> caller, ulong callAddress, ulong nativeTarget, bool callerReturnsSingle, out string refusal)
		{
			refusal = "caller-return-type";
			if (!callerReturnsSingle)
				return false;
			refusal = "native-layout";
			if (!HasCompleteLayout(caller))
				return false;

			refusal = "caller-call-target";
			// If callAddress matches no instruction start, callIndex stays -1 and the call is
			// refused.
			var callIndex = -1;
			for (var index = 0; index < caller.Count; index++)
				if (caller[index].IP == callAddress)
					callIndex = index;
			// Only a direct rel32 call to exactly nativeTarget counts as the call being proved.
			if (callIndex < 0 || caller[callIndex].Code != Code.Call_rel32_64 || caller[callIndex].NearBranchTarget != nativeTarget)
				return false;

			// Returning XMM0 only accepts a compiler epilogue after the original call. Any explicit XMM0
			// definition, branch, or non-return terminator invalidates that ABI evidence.
			var factory = new InstructionInfoFactory();
			// Example: call, add rsp,28h, ret. The add has FlowControl.Next, so it passes unless
			// WritesResultRegister reports it, and the ret then accepts. A jmp, or any further
			// call, has a different FlowControl and is refused.
			for (var index = callIndex + 1; index < caller.Count; index++)
			{
				var instruction = caller[index];
				if (instruction.Code == Code.Retnq)
				{
					refusal = "";
					return true;
				}
				refusal = "caller-epilogue-control-flow";
				if (instruction.FlowControl != FlowControl.Next)
					return false;
				refusal = "caller-xmm0-clobber";
				if (WritesResultRegister(instruction, factory))
					return false;
			}
			// Reached when the list ends before any ret.
			refusal = "caller-missing-return";
			return false;
		}

		internal static bool TryProveCallee(IReadOnlyList<Instruction> body, ulong nativeTarget, out string refusal)
		{
			refusal = "native-layout";
			// The entry instruction must be first, so that index 0 is the callee's start.
			if (!HasCompleteLayout(body) || body[0].IP != nativeTarget)
				return false;
			// Maps each instruction start to its index, so a branch whose target is not an
			// instruction start in this body is refused.
			var targets = new Dictionary<ulong, int>();
			for (var index = 0; index < body.Count; index++)
				targets.Add(body[index].IP, index);
			// A state pairs an index with whether XMM0 currently holds a defined float. Because
			// seen removes repeats, each instruction is visited at most twice, once per flag, and
			// loops terminate.
			var work = new Queue<(int Index, bool DefinedState)>();
			var seen = new HashSet<(int Index, bool DefinedState)>();
			var factory = new InstructionInfoFactory();
			var returnsDefined = false;
			work.Enqueue((0, false));
			while (work.Count != 0)
			{
				var current = work.Dequeue();
				if (!seen.Add(current))
					continue;
				refusal = "callee-fallthrough";
				// A path fell past the last decoded instruction.
				if (current.Index >= body.Count)
					return false;
				var instruction = body[current.Index];
				// The definition is tracked per path, so every path reaching a return must define XMM0.
				if (instruction.Code == Code.Retnq)
				{
					refusal = "callee-return-without-float-definition";
					if (!current.DefinedState)
						return false;
					returnsDefined = true;
					continue;
				}
				var nextState = current.DefinedState;
				// A call clears the flag because its target may leave anything in XMM0. A float
				// definition is tested before the generic write check, so that instructions like
				// addss xmm0 set the flag instead of clearing it.
				if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
					nextState = false;
				else if (DefinesFloat32(instruction))
					nextState = true;
				else if (WritesResultRegister(instruction, factory))
					nextState = false;
				// Jumps must be direct NearBranch64 into this body, and conditional jumps also
				// queue the fall-through. Every other kind of flow, such as indirect jumps or
				// interrupts, is refused.
				switch (instruction.FlowControl)
				{
					case FlowControl.UnconditionalBranch:
					case FlowControl.ConditionalBranch:
						refusal = "callee-branch-target";
						if (instruction.Op0Kind != OpKind.NearBranch64 || !targets.TryGetValue(instruction.NearBranchTarget, out var branchTarget))
							return false;
						work.Enqueue((branchTarget, nextState));
						if (instruction.FlowControl == FlowControl.ConditionalBranch)
							work.Enqueue((current.Index + 1, nextState));
						break;
					case FlowControl.Next:
					case FlowControl.Call:
					case FlowControl.IndirectCall:
						work.Enqueue((current.Index + 1, nextState));
						break;
					default:
						refusal = "callee-control-flow";
						return false;
				}
			}
			// This can be false without an earlier refusal, for example when every path loops back
			// and no ret is ever reached.
			refusal = returnsDefined ? "" : "callee-no-normal-return";
			return returnsDefined;
		}

		private static bool HasCompleteLayout(IReadOnlyList<Instruction> body)
		{
			// An empty body, or one longer than 4096 instructions, is refused.
			if (body.Count == 0 || body.Count > 4096)
				return false;
			// Each instruction must be valid, non-empty, and start exactly where the previous one
			// ends, so the list is a gapless decoding of one address range.
			for (var index = 0; index < body.Count; index++)
				if (body[index].IsInvalid || body[index].Length == 0 || body[index].NextIP <= body[index].IP || index > 0 && body[index - 1].NextIP != body[index].IP)
					return false;
			return true;
		}

		private static bool DefinesFloat32(Instruction instruction)
		{
			// Only register writes to XMM0 with no AVX-512 opmask count.
			var result = instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.XMM0 && instruction.OpMask == Register.None;
			// The accepted mnemonics are the legacy and VEX forms of scalar-single arithmetic and
			// of conversions that produce single-precision values in the low lane.
			return result && instruction.Mnemonic is Mnemonic.Addss or Mnemonic.Subss or Mnemonic.Mulss or Mnemonic.Divss or Mnemonic.Maxss or Mnemonic.Minss or Mnemonic.Sqrtss or Mnemonic.Rcpss or Mnemonic.Rsqrtss or Mnemonic.Cvtsi2ss or Mnemonic.Cvtsd2ss or Mnemonic.Cvtdq2ps or Mnemonic.Cvtpd2ps or Mnemonic.Vaddss or Mnemonic.Vsubss or Mnemonic.Vmulss or Mnemonic.Vdivss or Mnemonic.Vmaxss or Mnemonic.Vminss or Mnemonic.Vsqrtss or Mnemonic.Vrcpss or Mnemonic.Vrsqrtss or Mnemonic.Vcvtsi2ss or Mnemonic.Vcvtsd2ss or Mnemonic.Vcvtdq2ps or Mnemonic.Vcvtpd2ps;
		}
	}
}
