/*
 * Decides whether the frame homes that carry an inlined icall's by-value inputs die at the call.
 * Proves finds each input's `lea reg, [rsp+home]` between the resolver join and the call. It then
 * checks each home's register, offset and overlap, and compares the homes against the prologue
 * frame measured by FrameSize. DeadAfter walks every path after the call, tracking which home
 * bytes are still live in a bitmask through Cover. HandlerLeaves scans exception handler code for
 * any access overlapping a home. Each failure reports a short reason through Refuse.
 */
namespace Cpp2IL.Core.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

internal static partial class NativeIcallInputLifetime
{
	/// <summary>
	/// The Win64 integer argument registers in order. An input's position here must be below the
	/// call's argument count, so with two arguments only RCX and RDX qualify.
	/// </summary>
	private static readonly Register[] ArgumentRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];

	/// <summary>
	/// Proves that each by-value input of the inlined icall at <paramref name="site"/> is passed as a private frame copy
	/// whose life ends at the call: its register is last set, after the resolver join, by <c>lea reg, [rsp+home]</c>;
	/// the homes (and the output home, if any) don't overlap, lie in the caller's own frame (unless it owns its incoming
	/// homes), and no path after the call, nor any exception handler, reads a home byte before overwriting it.
	/// </summary>
	internal static bool Proves(List<Instruction> body, NativeIcallCacheProof.Site site, Input[] inputs, int arguments,
		HashSet<ulong> handlerEntries, out string why, Input? output, bool ownsIncomingHomes)
	{
		// Maps each address to its first row so that sites and branch targets become row
		// positions; a duplicate address keeps the earliest row.
		var index = new Dictionary<ulong, int>();
		for (var i = 0; i < body.Count; i++)
			index.TryAdd(body[i].IP, i);
		// The join must not come after the call, because the home search walks backward from the
		// call down to the join.
		if (!index.TryGetValue(site.Call, out var call) || !index.TryGetValue(site.Join, out var join) || join > call)
			return Refuse("call", out why);
		// The home tracking below follows only rsp-relative addresses, so a body that derives rbp
		// from rsp is refused.
		if (body.Any(r => r.Mnemonic == Mnemonic.Mov && r.Op0Kind == OpKind.Register && r.Op0Register == Register.RBP &&
		                  r.Op1Kind == OpKind.Register && r.Op1Register == Register.RSP ||
		                  r.Mnemonic == Mnemonic.Lea && r.Op0Kind == OpKind.Register && r.Op0Register == Register.RBP &&
		                  r.MemoryBase == Register.RSP))
			return Refuse("frame-pointer", out why);
		// No branch or call may land after the join up to and including the call. The straight
		// line from the join is then the only way in, and the backward scan sees every write on
		// it.
		for (var i = join + 1; i <= call; i++)
			if (body.Any(r => r.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch or FlowControl.Call &&
			                  r.Op0Kind == OpKind.NearBranch64 && r.NearBranchTarget == body[i].IP))
				return Refuse("entry", out why);

		var factory = new InstructionInfoFactory();
		var homes = new List<Home>();
		// The output, when given, goes through the same register, home and overlap checks as the
		// inputs; only the liveness checks further down leave it out.
		foreach (var input in output is null ? inputs : inputs.Append(output))
		{
			var position = Array.IndexOf(ArgumentRegisters, input.Register);
			if (position < 0 || position >= arguments || input.Width is <= 0 or > 64)
				return Refuse("register", out why);
			Home? home = null;
			// Walks back from the row before the call to the join and stops at the first row that
			// writes the input register. That write must be the lea, so a later mov or add over
			// the pointer refuses.
			for (var i = call - 1; i >= join && home is null; i--)
			{
				var row = body[i];
				// Only straight-line rows are accepted and rsp must not move, so the lea
				// displacement is still rsp-relative at the call.
				if (row.FlowControl != FlowControl.Next)
					return Refuse("home-path", out why);
				var info = factory.GetInfo(row);
				if (info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RSP && Writes(u.Access)))
					return Refuse("stack-move", out why);
				if (!info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == input.Register && Writes(u.Access)))
					continue;
				if (row.Code != Code.Lea_r64_m || row.Op0Register != input.Register || row.MemoryBase != Register.RSP ||
				    row.MemoryIndex != Register.None)
					return Refuse("home", out why);
				home = new Home(row.IP, input.Register, (long)row.MemoryDisplacement64, input.Width);
			}
			if (home is null)
				return Refuse("home", out why);
			// Offsets below 32 are the callee's register home area at the call, so an input placed
			// there is refused.
			if (home.Offset < 32)
				return Refuse("shadow-home", out why);
			// Two byte ranges overlap when each starts before the other ends. For homes at 0x30
			// width 16 and 0x38 width 8, 0x30 < 0x40 and 0x38 < 0x40 hold, so the second home is
			// refused.
			if (homes.Any(h => h.Offset < home.Offset + home.Width && home.Offset < h.Offset + h.Width))
				return Refuse("overlap", out why);
			homes.Add(home);
		}

		// A home reaching past the prologue frame lies at the return address or in the incoming
		// homes. With a frame of 0x48, a home at 0x48 of width 8 ends at 0x50 and is refused
		// unless those homes are owned.
		var frame = FrameSize(body);
		if (!ownsIncomingHomes && homes.Any(h => h.Offset + h.Width > frame))
			return Refuse("incoming-home", out why);
		// Only the input homes must be dead after the call and untouched by handlers; the output's
		// home is left out of both checks.
		foreach (var home in homes.Where(h => output is null || h.Register != output.Register))
		{
			if (!DeadAfter(body, index, call, home, factory, out why))
				return false;
			if (handlerEntries.Any(entry => !HandlerLeaves(body, index, entry, home, factory)))
				return Refuse("handler", out why);
		}
		why = "";
		return true;
	}

	/// <summary>
	/// Lets each check record its reason and fail in a single return statement.
	/// </summary>
	private static bool Refuse(string reason, out string why)
	{
		why = reason;
		return false;
	}

	/// <summary>Bytes the prologue reserves below the return address: pushes and the frame allocation.</summary>
	private static long FrameSize(List<Instruction> body)
	{
		// Scans from the first row, adding 8 per register push and the immediate of a `sub rsp`,
		// and skipping register spills to rsp-based memory; the first other row ends the prologue.
		// For `push rbx; sub rsp, 0x40` the result is 0x48.
		long frame = 0;
		foreach (var row in body)
		{
			if (row.Mnemonic == Mnemonic.Push && row.Op0Kind == OpKind.Register)
				frame += 8;
			else if (row.Mnemonic == Mnemonic.Sub && row.Op0Kind == OpKind.Register && row.Op0Register == Register.RSP &&
			         row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
				frame += (long)row.GetImmediate(1);
			else if (!(row.Mnemonic is Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movups && row.Op0Kind == OpKind.Memory &&
			           row.MemoryBase == Register.RSP && row.Op1Kind == OpKind.Register))
				break;
		}
		return frame;
	}

	/// <summary>Every path after the call overwrites or drops the home before any read of it.</summary>
	private static bool DeadAfter(List<Instruction> body, Dictionary<ulong, int> index, int call, Home home,
		InstructionInfoFactory factory, out string why)
	{
		// Width counts bytes, and live keeps one bit per home byte. A 16-byte home starts live as
		// 0xFFFF; a width of 64 sets every bit.
		var full = home.Width >= 64 ? ulong.MaxValue : (1UL << home.Width) - 1;
		// States are deduplicated on position, rsp delta and live mask, so loops end once no new
		// combination appears; the budget bounds everything else.
		var seen = new HashSet<(int, long, ulong)>();
		var work = new Stack<(int Index, long Delta, ulong Live)>();
		// Delta is rsp's offset from its value at the call, so a home byte's address at any row is
		// compared with delta plus the access displacement.
		work.Push((call + 1, 0, full));
		var budget = Math.Max(4096, body.Count * 16);
		while (work.Count > 0)
		{
			var (at, delta, live) = work.Pop();
			while (true)
			{
				// A path stops once all home bytes are overwritten or its state was already
				// explored.
				if (live == 0 || !seen.Add((at, delta, live)))
					break;
				if (--budget < 0)
					return Refuse("budget", out why);
				if (at >= body.Count)
					return Refuse("fall-through", out why);
				var row = body[at];
				// A return or int3 leaves the home unread on this path.
				if (row.FlowControl == FlowControl.Return || row.Code == Code.Int3)
					break;
				// An indirect jump, or a jump out of the body, also ends the path as accepted.
				if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.IndirectBranch &&
				    (row.Op0Kind != OpKind.NearBranch64 || !index.ContainsKey(row.NearBranchTarget)))
					break;
				// A push writes the eight bytes at the new rsp and clears any live home bytes
				// there.
				if (row.Mnemonic == Mnemonic.Push)
				{
					delta -= 8;
					live = Cover(live, home, delta, 8, false, out _);
				}
				else if (row.Mnemonic == Mnemonic.Pop)
				{
					// A pop reads the eight bytes at the current rsp before moving it, so popping
					// a live home byte counts as a read after the call.
					live = Cover(live, home, delta, 8, true, out var read);
					if (read)
						return Refuse("read-after-call", out why);
					delta += 8;
					if (row.Op0Kind != OpKind.Register || row.Op0Register == Register.RSP)
						return Refuse("stack-move", out why);
				}
				else if (row.FlowControl is not (FlowControl.Call or FlowControl.IndirectCall))
				{
					var info = factory.GetInfo(row);
					foreach (var memory in info.GetUsedMemory().Where(m => m.Base == Register.RSP && m.Index == Register.None))
					{
						// An rsp-based access covers delta plus its displacement, for its size.
						// NoMemAccess is an address computation such as lea, and it is refused as
						// address-taken when it spans a live byte.
						var size = Math.Max(1, memory.MemorySize.GetSize());
						var start = delta + (long)memory.Displacement;
						if (memory.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadWrite or OpAccess.ReadCondWrite or OpAccess.NoMemAccess)
						{
							Cover(live, home, start, size, true, out var read);
							if (read)
								return Refuse(memory.Access == OpAccess.NoMemAccess ? "address-taken" : "read-after-call", out why);
						}
						// Only unconditional writes clear bytes; after a conditional write the
						// bytes stay live.
						if (memory.Access is OpAccess.Write or OpAccess.ReadWrite)
							live = Cover(live, home, start, size, false, out _);
					}
					// Any other rsp change must be an add or sub of an immediate, and it is
					// tracked in delta. After `sub rsp, 0x20`, an access to [rsp+0x50] is home
					// offset 0x30.
					if (info.GetUsedRegisters().Any(u => u.Register.GetFullRegister() == Register.RSP && Writes(u.Access)))
					{
						if (row.Mnemonic is not (Mnemonic.Add or Mnemonic.Sub) || row.Op0Kind != OpKind.Register ||
						    row.Op1Kind is not (OpKind.Immediate8to64 or OpKind.Immediate32to64))
							return Refuse("stack-move", out why);
						var amount = (long)row.GetImmediate(1);
						delta += row.Mnemonic == Mnemonic.Add ? amount : -amount;
					}
				}
				// A conditional branch queues its fall-through with the current state and follows
				// the taken target. Call rows are not inspected for memory and simply continue to
				// the next row.
				if (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
				{
					if (row.Op0Kind != OpKind.NearBranch64 || !index.TryGetValue(row.NearBranchTarget, out var target))
						return Refuse("branch", out why);
					if (row.FlowControl == FlowControl.ConditionalBranch)
						work.Push((at + 1, delta, live));
					at = target;
					continue;
				}
				if (row.FlowControl is not (FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall))
					return Refuse("flow", out why);
				at++;
			}
		}
		why = "";
		return true;
	}

	/// <summary>Intersects an access with the home's live bytes: reports a read of a live byte, or clears written ones.</summary>
	private static ulong Cover(ulong live, Home home, long start, int size, bool reading, out bool read)
	{
		// Tests each home byte against [start, start+size). With a home at 0x40 of width 16 and
		// live 0xFFFF, an 8-byte write at 0x48 clears bits 8 to 15 and leaves 0x00FF; a read only
		// sets the flag and leaves live as it was.
		read = false;
		for (var b = 0; b < home.Width && b < 64; b++)
		{
			var address = home.Offset + b;
			if (address < start || address >= start + size || (live & (1UL << b)) == 0)
				continue;
			if (reading)
				read = true;
			else
				live &= ~(1UL << b);
		}
		return live;
	}

	/// <summary>Handler code reached from <paramref name="entry"/> touches no frame-relative bytes of the home.</summary>
	private static bool HandlerLeaves(List<Instruction> body, Dictionary<ulong, int> index, ulong entry, Home home,
		InstructionInfoFactory factory)
	{
		// A handler entry that is not a row of the body is not examined and passes.
		if (!index.TryGetValue(entry, out var start))
			return true;
		var seen = new HashSet<int>();
		var work = new Stack<int>();
		work.Push(start);
		while (work.Count > 0)
		{
			var at = work.Pop();
			if (at >= body.Count || !seen.Add(at))
				continue;
			var row = body[at];
			// Only displacements are compared, whatever the base register, so an access to
			// [rbp+0x40] also hits a home at 0x40.
			if (factory.GetInfo(row).GetUsedMemory().Any(m => m.Base is not (Register.RIP or Register.None) &&
			        m.Index == Register.None && (long)m.Displacement < home.Offset + home.Width &&
			        home.Offset < (long)m.Displacement + Math.Max(1, m.MemorySize.GetSize())))
				return false;
			// Returns, indirect jumps and int3 end a handler path. Conditional branches follow
			// both ways, unconditional ones follow only their target, and every other row, calls
			// included, falls through.
			if (row.FlowControl is FlowControl.Return or FlowControl.IndirectBranch || row.Code == Code.Int3)
				continue;
			if (row.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch)
			{
				if (row.Op0Kind == OpKind.NearBranch64 && index.TryGetValue(row.NearBranchTarget, out var target))
					work.Push(target);
				if (row.FlowControl == FlowControl.UnconditionalBranch)
					continue;
			}
			work.Push(at + 1);
		}
		return true;
	}
}
