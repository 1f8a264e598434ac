/*
 * Recognizes, in decoded x64 instructions, a call preceded by a fixed four-instruction setup (an
 * RIP-relative 8-byte load into R9, stack addresses in R8 and RDX, and a 4-byte store to the RDX
 * slot) and followed by register loads that read back the whole R8 buffer. TryGet matches the
 * setup, checks the trailing reads, and rejects any branch into the span. On success it fills a
 * Certificate; on failure, reason names the stage that rejected the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using OpKind = Iced.Intel.OpKind;

namespace Cpp2IL.Core.Analysis;

/// <summary>Exact decoded caller shape for the native GAD output-parameter support proof.</summary>
internal static class NativeSharedValueCallerProof
{
	/// <summary>
	/// The constructor copies reads into a new array, so later changes to the passed sequence do
	/// not alter Reads.
	/// </summary>
	internal sealed class Certificate
	{
		public Certificate(ulong metadataSlot, ulong keyStore, ulong outputAddress, ulong keyAddress, ulong nativeTarget, int outputSize = 0, IEnumerable<Read>? reads = null)
		{
			MetadataSlot = metadataSlot; KeyStore = keyStore; OutputAddress = outputAddress; KeyAddress = keyAddress; NativeTarget = nativeTarget; OutputSize = outputSize; Reads = Array.AsReadOnly((reads?.ToArray()) ?? Array.Empty<Read>());
		}

		internal ulong MetadataSlot { get; }

		internal ulong KeyStore { get; }

		internal ulong OutputAddress { get; }

		internal ulong KeyAddress { get; }

		internal ulong NativeTarget { get; }

		internal int OutputSize { get; }

		internal IReadOnlyList<Read> Reads { get; }
	}

	/// <summary>
	/// One post-call load: its instruction address, byte offset into the output buffer, and byte
	/// width.
	/// </summary>
	internal readonly record struct Read(ulong Address, int Offset, int Width);

	/// <summary>
	/// Rejects undecodable rows and any with lock, rep, repne or segment-override prefixes.
	/// </summary>
	private static bool Plain(Instruction row)
		=> !row.IsInvalid && !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None;

	private static bool Address(Instruction row, Register destination)
		=> Plain(row) && row.Mnemonic == Mnemonic.Lea && row.Op0Register == destination && row.Op1Kind == OpKind.Memory
			&& row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None;

	internal static bool TryGet(IReadOnlyList<Instruction> rows, ulong callAddress, int keySize, int outputSize,
		out Certificate? certificate, out string reason)
	{
		certificate = null;
		// reason is overwritten before each stage, so a false return reports the last stage
		// reached.
		reason = "caller-shape";
		var index = -1;
		for (var i = 0; i < rows.Count; i++) if (rows[i].IP == callAddress) { index = i; break; }
		// index < 4 also rejects a call address that was not found (-1).
		if (index < 4 || keySize != 4 || outputSize <= 8 || outputSize > 64) return false;
		// The sequence is metadata, &output, &key, store key, native call.
		Instruction metadata = rows[index - 4], output = rows[index - 3], key = rows[index - 2], load = rows[index - 1], call = rows[index];
		if (!Plain(call) || call.Mnemonic != Mnemonic.Call || call.Op0Kind != Iced.Intel.OpKind.NearBranch64 || !Plain(metadata) || metadata.Mnemonic != Mnemonic.Mov
				|| metadata.Op0Register != Register.R9 || metadata.Op1Kind != Iced.Intel.OpKind.Memory
				|| !metadata.IsIPRelativeMemoryOperand || metadata.MemorySize.GetSize() != 8
				|| !Address(output, Register.R8) || !Address(key, Register.RDX) || !Plain(load) || load.Mnemonic != Mnemonic.Mov
				|| load.Op0Kind != Iced.Intel.OpKind.Memory || load.MemoryBase != Register.RSP || load.MemoryIndex != Register.None
				|| load.MemorySize.GetSize() != keySize || load.MemoryDisplacement64 != key.MemoryDisplacement64
				|| load.Op1Kind != Iced.Intel.OpKind.Register || load.Op1Register.GetSize() != keySize
				|| metadata.NextIP != output.IP || output.NextIP != key.IP || key.NextIP != load.IP || load.NextIP != call.IP)
			return false;
		var offset = (long)output.MemoryDisplacement64;
		var keyOffset = (long)key.MemoryDisplacement64;
		reason = "caller-overlap";
		// Guards the additions against overflow, then tests interval intersection: output at 0x20
		// with size 16 spans [0x20,0x30), and a key at 0x30 spans [0x30,0x34); 0x30 < 0x30 fails,
		// so no overlap.
		if (offset > long.MaxValue - outputSize || keyOffset > long.MaxValue - keySize
			|| (offset < keyOffset + keySize && keyOffset < offset + outputSize)) return false;
		reason = "caller-output-reads";
		// One flag per output byte; every byte must be read back.
		var covered = new bool[outputSize];
		var next = call.NextIP;
		var reads = new List<Read>();
		// Each accepted read covers at least one byte, so outputSize rows bound the scan.
		for (var i = index + 1; i < rows.Count && i <= index + outputSize; i++)
		{
			// Reads must follow the call back to back, load into a register, and address RSP
			// without an index.
			var read = rows[i];
			if (!Plain(read) || read.IP != next || read.FlowControl != FlowControl.Next
				|| read.Op1Kind != Iced.Intel.OpKind.Memory || read.MemoryBase != Register.RSP || read.MemoryIndex != Register.None
				|| (int)read.Op0Kind > (int)OpKind.Register || read.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movss or Mnemonic.Movups)) return false;
			next = read.NextIP;
			// Decimal keeps the subtraction from overflowing; output at rsp+0x20 and an 8-byte
			// read at rsp+0x28 give delta 8, which passes 8 <= 16 - 8 and marks bytes 8 to 15.
			var delta = (decimal)(long)read.MemoryDisplacement64 - offset;
			var size = read.MemorySize.GetSize();
			if (delta < 0 || size <= 0 || delta > outputSize - size) return false;
			for (var j = (int)delta; j < delta + size; j++) covered[j] = true;
			reads.Add(new Read(read.IP, (int)delta, size));
			if (covered.All(value => value)) break;
		}
		if (covered.Any(value => !value)) return false;
		reason = "caller-entry";
		// No branch may enter the caller sequence.
		if (rows.Any(row => row.Op0Kind == Iced.Intel.OpKind.NearBranch64 && row.NearBranchTarget > metadata.IP && row.NearBranchTarget < next)) return false;
		// KeyStore, OutputAddress and KeyAddress hold instruction addresses, not stack offsets.
		certificate = new Certificate(metadata.IPRelativeMemoryAddress, load.IP, output.IP, key.IP, call.NearBranchTarget, outputSize, reads);
		reason = "accepted";
		return true;
	}
}
