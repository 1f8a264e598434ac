/*
 * Computes and caches, for each target address in a 64-bit PE binary analysed with the x86
 * instruction set, a proof of how many bytes a native helper writes to the destination it returns.
 * Several shape matchers are tried in turn, and every byte range read while matching is stored
 * with the proof so that Matches can later compare it against a binary. InputSafe is the shared
 * walker behind these matchers. It follows a helper's branches and direct callees while tracking
 * which registers still hold a borrowed pointer argument, and here it proves that error-path calls
 * never return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Per-helper proofs of how many bytes a native helper writes to its returned destination, kept together
/// with the code bytes each proof was derived from so that it can be checked again against a binary.
/// </summary>
internal static class NativeReturnWriteSummary
{
	/// <summary>
	/// Extent is the proven byte count, or 0 when no matcher succeeded. Bodies maps each start
	/// address read during matching to the bytes found there, each up to ByteLimit bytes long.
	/// </summary>
	internal sealed record Proof(int Extent, IReadOnlyDictionary<ulong, byte[]> Bodies)
	{
		/// <summary>
		/// A zero-extent proof never matches. Otherwise every recorded range is reread and must
		/// equal the stored bytes exactly, including its length, since ReadBytes stops at the first
		/// unmapped byte.
		/// </summary>
		internal bool Matches(ApplicationAnalysisContext app) =>
			Extent > 0 && Bodies.All(pair => ReadBytes(app, pair.Key).SequenceEqual(pair.Value));
	}

	/// <summary>
	/// Keyed weakly by the binary object, so each binary has its own per-address proofs and they do
	/// not keep the binary alive.
	/// </summary>
	private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, ConcurrentDictionary<ulong, Proof?>> Cache = new();
	/// <summary>
	/// ByteLimit caps each read, InstructionLimit caps both the instructions indexed for branch
	/// targets and the steps walked per helper, and DepthLimit caps call nesting in InputSafe.
	/// </summary>
	private const int ByteLimit = 768, InstructionLimit = 96, DepthLimit = 5;

	/// <summary>
	/// Volatile lists the x64 Windows caller-saved general registers, which are dropped from the
	/// alias set after any call. Arguments lists the four integer argument registers.
	/// </summary>
	private static readonly HashSet<Register> Volatile = new()
	{
		Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11
	}, Arguments = new() { Register.RCX, Register.RDX, Register.R8, Register.R9 };

	/// <summary>
	/// Reports only positive extents, so a cached zero-extent proof reads as null.
	/// </summary>
	internal static int? Read(ApplicationAnalysisContext app, ulong target) =>
		GetProof(app, target) is { Extent: > 0 } proof ? proof.Extent : null;

	internal static Proof? GetProof(ApplicationAnalysisContext app, ulong target)
	{
		// Returns null without caching for unsupported binaries or a zero target.
		if (app.Binary is not PE || app.Binary.is32Bit || app.InstructionSet is not X86InstructionSet || target == 0)
			return null;
		// GetOrAdd caches the first proof built for each target, including zero-extent ones, so a
		// failed match is not retried for the same binary.
		return Cache.GetValue(app.Binary, _ => new()).GetOrAdd(target, key =>
		{
			// Shared by TryReadByte and read, so the proof records every byte the matchers depend
			// on.
			var bodies = new Dictionary<ulong, byte[]>();

			// Serves a byte from any range already read before touching the binary. On a miss it
			// reads and records a full range starting at that address and returns false when
			// nothing there is mapped.
			bool TryReadByte(ulong address, out byte value)
			{
				foreach (var (baseAddress, body) in bodies)
					if (address >= baseAddress && address - baseAddress < (ulong)body.Length)
					{
						value = body[(int)(address - baseAddress)];
						return true;
					}
				var fallback = ReadBytes(app, address);
				bodies[address] = fallback;
				value = fallback.Length == 0 ? (byte)0 : fallback[0];
				return fallback.Length != 0;
			}

			// Records the raw bytes even when they are empty, and yields null rather than an empty
			// list when nothing could be read.
			var read = (Func<ulong, InstructionList?>)(address =>
			{
				var body = ReadBytes(app, address);
				bodies[address] = body;
				return body.Length == 0 ? null : X86Utils.Disassemble(body, address, false);
			});

			var entry = read(target);
			// Matchers are tried in order and the first non-null extent wins. A target with no
			// readable bytes gets no extent.
			var extent = entry is null
				? (int?)null
				: Match(entry, read) ?? NativeConstructedReturnSummary.Match(entry, read,
					address => NativeCallUtils.IsUnobservableNativeHelper(TryReadByte, false, address)
						&& NativeConstructedReturnSummary.CardBarrier(address, read),
					address => NativeCallUtils.IsNoReturnCallInt3Stub(TryReadByte, false, address), out _)
					?? NativeStraightLineReturnWriteSummary.Match(entry,
						address => NativeCallUtils.IsUnobservableNativeHelper(TryReadByte, false, address)
							&& NativeConstructedReturnSummary.CardBarrier(address, read), out _);
			// A missing extent becomes 0, which Read and Matches both treat as failure.
			return new Proof(extent.GetValueOrDefault(), bodies);
		});
	}

	private static byte[] ReadBytes(ApplicationAnalysisContext app, ulong address)
	{
		var bytes = new List<byte>();
		// Reads contiguous bytes until the limit or the first address that fails to map to a raw
		// offset inside the file.
		while (bytes.Count < ByteLimit && app.Binary.TryMapVirtualAddressToRaw(address + (ulong)bytes.Count, out var raw) && raw >= 0 && raw < app.Binary.RawLength)
			bytes.Add(app.Binary.GetByteAtRawAddress((ulong)raw));
		return bytes.ToArray();
	}

	/// <summary>
	/// The single-tile matcher is tried first, and the four-tile shape is tried only if it yields
	/// null.
	/// </summary>
	internal static int? Match(InstructionList code, Func<ulong, InstructionList> helper) =>
		NativeSingleTileReturnSummary.Match(code, helper, out _) ?? MatchFourTile(code, helper);

	private static int? MatchFourTile(InstructionList code, Func<ulong, InstructionList> helper)
	{
		// The shape is exactly 35 instructions. All of them must be valid, free of lock, rep or
		// segment prefixes, and laid out back to back.
		if (code.Count < 35)
			return null;
		for (var n = 0; n < 35; n++)
			if (Bad(code[n]) || n > 0 && code[n - 1].NextIP != code[n].IP)
				return null;
		// With store set, operand 0 is the memory and operand 1 the register; otherwise the
		// reverse. Scale must be 1, and index defaults to none.
		bool Memory(int n, Mnemonic op, Register reg, Register root, long offset, int width, bool store = false, Register index = Register.None) =>
			code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].GetOpKind(store ? 0 : 1) == OpKind.Memory
			&& code[n].GetOpKind(store ? 1 : 0) == OpKind.Register
			&& code[n].GetOpRegister(store ? 1 : 0) == reg && code[n].MemoryBase == root && code[n].MemoryIndex == index
			&& code[n].MemoryIndexScale == 1 && (long)code[n].MemoryDisplacement64 == offset && code[n].MemorySize.GetSize() == width;
		bool Registers(int n, Mnemonic op, Register a, Register b = Register.None) => code[n].Mnemonic == op
			&& code[n].OpCount == (b == Register.None ? 1 : 2) && code[n].Op0Kind == OpKind.Register && code[n].Op0Register == a
			&& (b == Register.None || code[n].Op1Kind == OpKind.Register && code[n].Op1Register == b);
		bool Immediate(int n, Mnemonic op, Register a, ulong value) =>
			code[n].Mnemonic == op && code[n].OpCount == 2 && code[n].Op0Kind == OpKind.Register && code[n].Op0Register == a
			&& code[n].Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && code[n].GetImmediate(1) == value;
		bool BranchTo(int n, Mnemonic op, int destination) =>
			code[n].Mnemonic == op && code[n].OpCount == 1 && code[n].Op0Kind == OpKind.NearBranch64 && code[n].NearBranchTarget == code[destination].IP;
		// The call must be direct and land outside the 35-instruction span. InputSafe must then
		// finish the walk and find no reachable return.
		bool NoReturnCall(int n, bool outputInRcx)
		{
			if (code[n].Mnemonic != Mnemonic.Call || code[n].Op0Kind != OpKind.NearBranch64
				|| code[n].NearBranchTarget >= code[0].IP && code[n].NearBranchTarget < code[34].NextIP)
				return false;
			// At index 10, RCX was just zeroed, so nothing is borrowed. At 31 and 33, RCX still
			// holds the incoming destination, so the callee may not write through it at a nonzero
			// offset.
			var input = outputInRcx ? new HashSet<Register> { Register.RCX } : new HashSet<Register>();
			return InputSafe(helper, code[n].NearBranchTarget, input, 0, new(), out _, out var returns) && !returns;
		}
		int Width(int n) => code[n].MemorySize.GetSize();

		// A sign-extended index from R8D is bounds-checked twice against the 32-bit value at
		// offset 24, first of RDX and then of the pointer loaded from offset 16, with failures
		// going to non-returning calls. The in-range path copies 56 bytes from index times stride
		// plus 32 into the destination and returns it in RAX.
		if (!Memory(0, Mnemonic.Mov, Register.RBX, Register.RSP, 8, 8, true) || !Memory(1, Mnemonic.Mov, Register.RSI, Register.RSP, 16, 8, true)
			|| !Registers(2, Mnemonic.Push, Register.RDI) || !Immediate(3, Mnemonic.Sub, Register.RSP, 32)
			|| !Registers(4, Mnemonic.Movsxd, Register.RBX, Register.R8D) || !Registers(5, Mnemonic.Mov, Register.RSI, Register.RDX)
			|| !Registers(6, Mnemonic.Mov, Register.RDI, Register.RCX) || !Memory(7, Mnemonic.Cmp, Register.EBX, Register.RDX, 24, 4)
			|| !BranchTo(8, Mnemonic.Jb, 11) || !Registers(9, Mnemonic.Xor, Register.ECX, Register.ECX) || !NoReturnCall(10, false)
			|| !Memory(11, Mnemonic.Mov, Register.RDX, Register.RSI, 16, 8) || !Registers(12, Mnemonic.Test, Register.RDX, Register.RDX)
			|| !BranchTo(13, Mnemonic.Je, 31) || !Memory(14, Mnemonic.Cmp, Register.EBX, Register.RDX, 24, 4)
			|| !BranchTo(15, Mnemonic.Jae, 33) || !Memory(16, Mnemonic.Mov, Register.RSI, Register.RSP, 56, 8)
			|| !Registers(17, Mnemonic.Mov, Register.RAX, Register.RDI)
			|| code[18].Mnemonic != Mnemonic.Imul || code[18].OpCount != 3 || code[18].Op0Kind != OpKind.Register || code[18].Op0Register != Register.RCX
			|| code[18].Op1Kind != OpKind.Register || code[18].Op1Register != Register.RBX || code[18].Op2Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64)
			|| !Memory(19, Mnemonic.Mov, Register.RBX, Register.RSP, 48, 8) || !Memory(20, Mnemonic.Movups, Register.XMM0, Register.RCX, 32, 16, index: Register.RDX)
			|| !Memory(21, Mnemonic.Movups, Register.XMM1, Register.RCX, 48, 16, index: Register.RDX) || !Memory(22, Mnemonic.Movups, Register.XMM0, Register.RDI, 0, 16, true)
			|| !Memory(23, Mnemonic.Movups, Register.XMM0, Register.RCX, 64, 16, index: Register.RDX) || !Memory(24, Mnemonic.Movups, Register.XMM1, Register.RDI, 16, 16, true)
			|| !Memory(25, Mnemonic.Movsd, Register.XMM1, Register.RCX, 80, 8, index: Register.RDX) || !Memory(26, Mnemonic.Movups, Register.XMM0, Register.RDI, 32, 16, true)
			|| !Memory(27, Mnemonic.Movsd, Register.XMM1, Register.RDI, 48, 8, true) || !Immediate(28, Mnemonic.Add, Register.RSP, 32) || !Registers(29, Mnemonic.Pop, Register.RDI)
			|| code[30].Code != Code.Retnq || !NoReturnCall(31, true) || code[32].Mnemonic != Mnemonic.Int3 || !NoReturnCall(33, true) || code[34].Mnemonic != Mnemonic.Int3)
			return null;

		// The four stores are 16 + 16 + 16 + 8 = 56 bytes, covering destination offsets 0 through
		// 55.
		var widths = new[] { 22, 24, 26, 27 }.Sum(Width);
		// The extent is proven only when the IMUL stride equals the copied width. A stride of 64,
		// for example, returns null.
		return (long)code[18].GetImmediate(2) == widths ? widths : null;
	}

	/// <summary>
	/// Rejects undecodable rows and any lock, rep, repne or segment-override prefix.
	/// </summary>
	private static bool Bad(Instruction row) => row.IsInvalid || row.HasLockPrefix || row.HasRepPrefix
		|| row.HasRepnePrefix || row.SegmentPrefix != Register.None;

	/// <summary>
	/// Walks the helper at <paramref name="address"/> with <paramref name="input"/> holding a borrowed
	/// argument. Fails when the walk cannot be completed or the argument is written through at a nonzero
	/// offset; otherwise reports the registers still holding the argument at a return and whether the
	/// helper returns at all.
	/// </summary>
	internal static bool InputSafe(Func<ulong, InstructionList?> read, ulong address, HashSet<Register> input,
		int depth, HashSet<ulong> ancestors, out HashSet<Register> returnedAliases, out bool returns,
		Func<Instruction, bool>? importedNoArguments = null, Func<ulong, bool>? inactiveExceptionalState = null,
		bool stopWhenInputsDead = false)
	{
		returnedAliases = new();
		returns = false;
		// Rejects depth above 5, recursion into an address already on the call chain, and
		// unreadable code.
		if (depth > DepthLimit || !ancestors.Add(address) || read(address) is not { Count: > 0 } code)
			return false;
		// Only the first InstructionLimit instructions can be reached through branches. A target
		// outside them fails the walk.
		var positions = code.Take(InstructionLimit).Select((row, index) => (row.IP, index)).ToDictionary(p => p.IP, p => p.index);
		var infoFactory = new InstructionInfoFactory();
		var result = new HashSet<Register>();
		var hasReturn = false;
		// One budget is shared by every path in this helper, so heavy branching can exhaust it and
		// fail the walk.
		var budget = InstructionLimit;

		bool Walk(int index, HashSet<Register> aliases, HashSet<int> visited)
		{
			// Revisiting an index on the same path fails, so any loop rejects the helper.
			if (--budget < 0 || index < 0 || index >= code.Count || !visited.Add(index))
				return false;
			// With stopWhenInputsDead, a path ends successfully once no register holds the
			// argument.
			if (stopWhenInputsDead && aliases.Count == 0)
				return true;
			var row = code[index];
			if (Bad(row))
				return false;
			if (row.FlowControl == FlowControl.Return)
			{
				// Only near 64-bit returns count. Each return adds its live aliases to the
				// reported set.
				if (row.Code is not (Code.Retnq or Code.Retnq_imm16))
					return false;
				hasReturn = true;
				result.UnionWith(aliases);
				return true;
			}

			// Interrupt and exception rows end the path without a return, which is how int3 tails
			// are accepted.
			if (row.FlowControl is FlowControl.Interrupt or FlowControl.Exception)
				return true;
			if (row.FlowControl == FlowControl.IndirectBranch)
				return false;

			var information = infoFactory.GetInfo(row);
			// Writes at displacement 0 through an alias are allowed. Any write with another
			// displacement fails the whole walk.
			foreach (var memory in information.GetUsedMemory())
				if (memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
					&& memory.Displacement != 0 && aliases.Contains(memory.Base.GetFullRegister()))
					return false;

			// A 64-bit register-to-register MOV from an alias adds the destination as a new alias
			// once written registers are removed.
			var copied = row.Mnemonic == Mnemonic.Mov && row.OpCount == 2 && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register
				&& row.Op0Register.GetSize() == 8 && aliases.Contains(row.Op1Register);
			var next = new HashSet<Register>(aliases);
			foreach (var written in information.GetUsedRegisters().Where(r => r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
				next.Remove(written.Register.GetFullRegister());
			if (copied)
				next.Add(row.Op0Register);

			if (row.FlowControl == FlowControl.Call)
			{
				// Caller-saved registers are assumed clobbered before callee results are merged
				// back.
				next.ExceptWith(Volatile);
				if (row.Op0Kind != OpKind.NearBranch64)
					return false;
				// Targets the caller marks as inactive are skipped. Everything else is walked with
				// only the aliases sitting in argument registers, under a copy of the ancestor
				// set.
				if (!(inactiveExceptionalState?.Invoke(row.NearBranchTarget) ?? false))
				{
					var arguments = new HashSet<Register>(aliases);
					arguments.IntersectWith(Arguments);
					if (!InputSafe(read, row.NearBranchTarget, arguments, depth + 1, new(ancestors), out var callee, out var callReturns,
							importedNoArguments, inactiveExceptionalState, stopWhenInputsDead))
						return false;
					// A callee that cannot return ends this path successfully.
					if (!callReturns)
						return true;
					next.UnionWith(callee);
				}
			}
			else if (row.FlowControl == FlowControl.IndirectCall)
			{
				next.ExceptWith(Volatile);
				// An indirect call fails if the argument is still in an argument register, unless
				// importedNoArguments accepts the instruction.
				if (!(importedNoArguments?.Invoke(row) ?? false) && aliases.Overlaps(Arguments))
					return false;
			}

			switch (row.FlowControl)
			{
				case FlowControl.UnconditionalBranch:
					return row.Op0Kind == OpKind.NearBranch64 && positions.TryGetValue(row.NearBranchTarget, out var target)
						&& Walk(target, next, visited);
				case FlowControl.ConditionalBranch:
					// The fall-through and taken paths each get their own copy of visited, and
					// both must succeed.
					return row.Op0Kind == OpKind.NearBranch64 && positions.TryGetValue(row.NearBranchTarget, out var taken)
						&& Walk(index + 1, next, new(visited)) && Walk(taken, next, new(visited));
				default:
					return Walk(index + 1, next, visited);
			}
		}

		// Aliases and returns are reported only after every path succeeded.
		if (!Walk(0, new(input), new()))
			return false;
		returnedAliases = result;
		returns = hasReturn;
		return true;
	}
}
