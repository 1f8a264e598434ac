/*
 * Checks whether a straight-line instruction tail after a native call reaches a retnq with the
 * frame's recorded Rsp at zero while never reading the given home ranges. Proves walks the tail
 * once, keeping per-byte flags in a dictionary keyed by full register; Window and Vouched read
 * those flags, Assign writes them, and Data classifies memory operands by frame offset. Any
 * instruction outside the accepted patterns, any other control flow, or running out of
 * instructions yields false.
 */
namespace Cpp2IL.Core.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Iced.Intel;
using Register = Iced.Intel.Register;
using Instruction = Iced.Intel.Instruction;

internal static class NativeIcallInputTail
{
	/// <summary>
	/// Registers whose bytes start out flagged; a pop may also restore them.
	/// </summary>
	private static readonly Register[] Saved = { Register.RBX, Register.RBP, Register.RSI, Register.RDI,
		Register.R12, Register.R13, Register.R14, Register.R15 };

	private static Register Full(Register r) => r is >= Register.XMM0 and <= Register.XMM15
		? r : r.GetFullRegister();
	/// <summary>
	/// AH, CH, DH and BH sit at byte 1 of their full register, so flag arrays are indexed from
	/// there.
	/// </summary>
	private static int Offset(Register r) => r is >= Register.AH and <= Register.BH ? 1 : 0;

	internal static bool Proves(IReadOnlyList<Instruction> tail,
		NativeFrameCoordinates frame, ulong call, IReadOnlyList<(long Offset, int Width)> homes,
		IReadOnlyList<(long Offset, int Width)>? outputs = null)
	{
		if (!frame.Before.TryGetValue(call, out var entry)
			|| !NativeUnaddressedFrame.Prove(tail, frame))
			return false;
		var safe = new Dictionary<Register, bool[]>();
		foreach (var r in Saved)
			safe[r] = Enumerable.Repeat(r != Register.RBP || !entry.Rbp.HasValue, 8).ToArray();
		// Register enum arithmetic: this covers XMM6 through XMM15, each with 16 flagged bytes.
		for (int i = 6; i < 16; i++)
			safe[Register.XMM0 + i] = Enumerable.Repeat(true, 16).ToArray();
		foreach (var n in tail)
		{
			if (n.IsInvalid || n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix
				|| n.SegmentPrefix != Register.None || n.OpMask != Register.None || n.IsPrivileged
				|| n.IsSaveRestoreInstruction)
				return false;
			if (n.Code == Code.Retnq)
				return frame.Before.TryGetValue(n.IP, out var state) && state.Rsp == 0;
			if (n.FlowControl != FlowControl.Next)
				return false;
			for (int i = 0; i < n.OpCount; i++)
				if (n.GetOpKind(i) == OpKind.Register)
				{
					var full = Full(n.GetOpRegister(i));
					// Register operands other than general-purpose or XMM registers reject the
					// whole tail.
					if (full is < Register.RAX or > Register.R15 && full is < Register.XMM0 or > Register.XMM15)
						return false;
				}
			if (n.Mnemonic == Mnemonic.Nop)
				continue;
			// Immediate adjustments of RSP change no flags; stack positions come from frame.Before
			// instead.
			if (n.Mnemonic is Mnemonic.Add or Mnemonic.Sub && n.Op0Kind == OpKind.Register
				&& n.Op0Register == Register.RSP
				&& n.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
				continue;
			if (n.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64 && n.Op0Kind == OpKind.Register
				&& n.Op1Kind == OpKind.Register && n.Op0Register is Register.RSP or Register.RBP
				&& n.Op1Register is Register.RSP or Register.RBP
				|| n.Code == Code.Lea_r64_m && n.Op0Register is Register.RSP or Register.RBP
				&& n.MemoryBase is Register.RSP or Register.RBP
				&& n.MemoryIndex == Register.None)
			{
				// Writing RBP from RSP/RBP clears all eight of its flags.
				if (n.Op0Register == Register.RBP)
					safe[Register.RBP] = new bool[8];
				continue;
			}
			else if (n.Code == Code.Pop_r64 && Saved.Contains(n.Op0Register)
				&& frame.Before.TryGetValue(n.IP, out var state))
			{
				// Popping from a slot overlapping any home fails outright.
				if (homes.Any(h => state.Rsp < h.Offset + h.Width && h.Offset < state.Rsp + 8))
					return false;
				// For example Rsp 16 gives true through the second clause (16 >= 8, 24 <= 40),
				// while Rsp 40 fails it since 48 > 40.
				Assign(safe, n.Op0Register, Enumerable.Repeat((state.Rsp >= entry.Rsp + 32
					&& state.Rsp + 8 <= 0)
					|| (state.Rsp >= 8 && !(state.Rsp + 8 > 40)), 8).ToArray());
				continue;
			}
			else if (n.Mnemonic is Mnemonic.Xor or Mnemonic.Pxor or Mnemonic.Xorps
				&& n.Op0Kind == OpKind.Register && n.Op1Kind == OpKind.Register
				&& n.Op0Register == n.Op1Register)
			{
				// GetSize is 16 for XMM and 4 for EAX; Assign then sets the upper EAX bytes as
				// well.
				Assign(safe, n.Op0Register, Enumerable.Repeat(true, n.Op0Register.GetSize()).ToArray());
				continue;
			}
			else if (n.Code == Code.Mov_r64_rm64 && n.Op0Kind == OpKind.Register
				&& n.MemoryBase != Register.None && n.MemoryIndex == Register.None
				&& Vouched(safe, n.MemoryBase, 8))
			{
				Assign(safe, n.Op0Register, Enumerable.Repeat(true, 8).ToArray());
				continue;
			}
			else if (n.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqa
				or Mnemonic.Movdqu or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movsx
				or Mnemonic.Movsxd or Mnemonic.Movups or Mnemonic.Movzx))
				return false;
			bool scalar = n.Mnemonic is Mnemonic.Movsd or Mnemonic.Movss;
			// For example movzx eax, byte [rsp+8] gives 1 from the memory size, mov rax, rbx gives
			// 8 from the source, and mov eax, 5 gives 4 from the destination.
			int width = n.Mnemonic == Mnemonic.Movss ? 4
				: n.Mnemonic == Mnemonic.Movsd ? 8
				: n.Op0Kind == OpKind.Memory || n.Op1Kind == OpKind.Memory
				? n.MemorySize.GetSize() : n.Op1Kind == OpKind.Register
				? n.Op1Register.GetSize() : n.Op0Register.GetSize();
			if (width <= 0 || width > 16)
				return false;
			bool[] bytes;
			if (n.Op1Kind == OpKind.Register)
				bytes = Window(safe, n.Op1Register, width);
			else if (n.Op1Kind==OpKind.Memory && Data(safe, frame, homes, outputs, entry, n, width, out var dataHome))
				bytes = Enumerable.Repeat(dataHome, width).ToArray();
			else if (n.Op1Kind is OpKind.Immediate8 or OpKind.Immediate16
				or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64)
				bytes = Enumerable.Repeat(true, width).ToArray();
			else
				return false;
			// Stores need an address Data accepts and every source byte flagged; the data flag
			// itself is not used here.
			if (n.Op0Kind == OpKind.Memory)
			{
				if (Data(safe, frame, homes, outputs, entry, n, width, out _) && bytes.All(b => b))
					continue;
				return false;
			}
			if (n.Op0Kind != OpKind.Register)
				return false;
			if (n.Mnemonic is Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx)
			{
				// Movzx flags the extended bytes; movsx only when every source byte is flagged,
				// since the sign comes from the source: a word with flags [true,false] extends to
				// all-false upper bytes.
				var widened = new bool[n.Op0Register.GetSize()];
				Array.Copy(bytes, widened, bytes.Length);
				for (int i = bytes.Length; i < widened.Length; i++)
					widened[i] = n.Mnemonic == Mnemonic.Movzx || bytes.All(b => b);
				bytes = widened;
			}
			// Movss and movsd loaded from memory also flag the rest of the XMM register.
			Assign(safe, n.Op0Register, bytes, scalar && n.Op1Kind == OpKind.Memory);
		}
		return false;
	}
	private static bool Vouched(Dictionary<Register, bool[]> safe, Register r, int size) =>
		safe.TryGetValue(Full(r), out var bytes) && size > 0
			&& Offset(r) + size <= bytes.Length && bytes.Skip(Offset(r)).Take(size).All(b => b);
	/// <summary>
	/// A register missing from the dictionary yields all-false bytes.
	/// </summary>
	private static bool[] Window(Dictionary<Register, bool[]> safe, Register r, int size) => Enumerable.Range(0, size)
		.Select(i => safe.TryGetValue(Full(r), out var v) && Offset(r) + i < v.Length && v[Offset(r) + i]).ToArray();
	private static void Assign(Dictionary<Register, bool[]> safe, Register r,
		bool[] bytes, bool zeroUpper = false)
	{
		var full=Full(r);
		var width = r is >= Register.XMM0 and <= Register.XMM15 ? 16 : 8;
		if (!safe.TryGetValue(full, out var value))
			safe[full] = value = new bool[width];
		Array.Copy(bytes, 0, value, Offset(r), bytes.Length);
		// A 32-bit write to a general-purpose register flags the rest of its eight bytes, as
		// x86-64 zero-extends it.
		if ((r.GetSize()==4&&width==8)|zeroUpper)
			for (int i=bytes.Length;i<width;i++)
				value[i] = true;
	}
	private static bool Data(Dictionary<Register, bool[]> safe, NativeFrameCoordinates frame,
		IReadOnlyList<(long Offset, int Width)> homes, IReadOnlyList<(long Offset, int Width)>? outputs,
		NativeFrameCoordinates.State entry, Instruction n, int width, out bool data)
	{
		data = false;
		// Indexed addressing is never classified.
		if (width<=0 || n.MemoryIndex!=Register.None)
			return false;
		if(frame.TryOffset(n.IP, n.MemoryBase, (long)n.MemoryDisplacement64, out var at))
		{
			if (homes.Any(h=>at<h.Offset+h.Width&&h.Offset<at+width))
				return false;
			// For example at 8 with width 8 lies within 8..40 and is data unless it overlaps an
			// output.
			data = (at>=entry.Rsp+32 && at+width<=0 || at>=8 && at+width<=40)
				&& (outputs==null||!outputs.Any(h=>at<h.Offset+h.Width&&h.Offset<at+width));
			return true;
		}
		// Unresolved addresses are accepted only through a fully flagged base register, with data
		// left false.
		return n.MemoryBase!=Register.None && Vouched(safe, n.MemoryBase, 8);
	}
}
