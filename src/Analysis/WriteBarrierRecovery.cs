/*
 * Recovers the x86-64 PE pattern in which a method's incremental write barrier marks a native GC
 * bitmap, and tidies the ISIL control-flow graph around it. Run gates on the binary and on raw
 * bytes, reads a bitmap proof, filters the method's bitmap regions by the scheduling flags, then
 * in order defers regions, drops the fourth argument of proven helper calls, zeroes other unused
 * captured arguments, and removes regions. Unused-argument proofs are memoized per binary in
 * concurrent dictionaries keyed by target address and argument index, so one proof serves every
 * method of that binary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognizes native GC bitmap marking exposed by the method's own incremental write barrier.
/// </summary>
public static partial class WriteBarrierRecovery
{
	public static bool Run(MethodAnalysisContext method)
	{
		// The generic graph pass always runs first; its result is returned even when the native
		// checks below bail out.
		var cfgChanged = Run(method.ControlFlowGraph!);
		// The native work applies only to methods with a real address in a 64-bit PE decoded with
		// the x86 instruction set.
		if (method.UnderlyingPointer == 0 || method.AppContext.Binary is not LibCpp2IL.PE.PE pe || pe.is32Bit
		    || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet)
			return cfgChanged;
		var hasAtomicOperationBytes = false;
		// A raw 0xF0 byte, the x86 LOCK prefix value, is a cheap precondition; methods without any
		// such byte skip bitmap proof reading entirely.
		foreach (var value in method.RawBytes.Span)
			if (value == 0xf0)
			{
				hasAtomicOperationBytes = true;
				break;
			}
		if (!hasAtomicOperationBytes)
			return cfgChanged;
		// A zero bitmap in the proof means no barrier pattern was recognized, so nothing more is
		// changed.
		var bitmap = ReadBitmapProof(method);
		if (bitmap.Bitmap == 0)
			return cfgChanged;
		// Regions are computed once per method and cached; typed-emission regions are kept only
		// when emission is allowed and not suppressed, and enhanced-recovery regions are dropped
		// during baseline replay.
		var regions = NativeRegions.GetValue(method, BitmapRegion.Compute)
			.Where(region => MayUseBitmapRegion(region, method.AllowScheduledBitmapEmission,
				method.SuppressScheduledBitmapRegions, method.ReplayBaselineScheduledBitmapRegions)).ToArray();
		// Once any kept region needs typed emission the flag stays set, because it is only ever
		// OR-ed here.
		method.UsedScheduledBitmapRegions |= regions.Any(static region => region.RequiresTypedEmission);
		DeferBitmapRegions(method.ControlFlowGraph!, regions);
		// Runs before neutralizing so a pruned call has five operands and is skipped by the
		// six-operand check there; pruning needs the bitmap helper itself, a native-matching call
		// and a proven unused fourth argument.
		cfgChanged |= PruneBitmapHelperCaptures(method.ControlFlowGraph!, regions,
			(call, helper) => helper == bitmap.Helper && method.BaselineRecoveredCallMatchesNative(call, bitmap.Helper)
			                  && IncomingArgumentIsUnused(method, bitmap.Helper, 3));
		// Unused inputs can become constants only after the schedule has been certified.
		cfgChanged |= NeutralizeUnusedBitmapCaptures(method.ControlFlowGraph!, regions,
			(call, helper, argument) => argument != 1 && method.BaselineRecoveredCallMatchesNative(call, helper)
			                           && IncomingArgumentIsUnused(method, helper, argument),
			call => call.Operands is [string symbol, ..] && method.BaselineRecoveredCallMatchesNative(
				call,
				new List<MethodAnalysisContext>(method.AppContext.MethodsByPointer.Values).FirstOrDefault(context => context.Name == symbol)
				?.UnderlyingPointer ?? 0)
				? (ulong?)new List<MethodAnalysisContext>(method.AppContext.MethodsByPointer.Values).FirstOrDefault(context => context.Name == symbol)?.UnderlyingPointer
				: null);
		// Each status reported by region removal is logged with the declaring type name, or "-"
		// when there is none, and the method name.
		var removedRegions = RemoveBitmapRegionsAfterDeadCaptures(method.ControlFlowGraph!, regions,
			status => LayoutProbe.RecordNote("gc-bitmap",
				status, method.DeclaringType?.Name ?? "-", method.Name));
		// The summary note is written only when probing is on and removal actually changed the
		// graph.
		if (LayoutProbe.Enabled && removedRegions)
			LayoutProbe.RecordNote("gc-bitmap",
				"cleanup-changed", regions.Length.ToString(),
				method.DeclaringType?.Name ?? "-", method.Name);
		cfgChanged |= removedRegions;
		return cfgChanged;
	}

	/// <summary>
	/// Example: a typed-emission region with emitting true and suppressed false is usable outside
	/// replay; with baselineReplay true it is still rejected if it also requires enhanced recovery.
	/// </summary>
	internal static bool MayUseBitmapRegion(BitmapRegion region, bool emitting, bool suppressed, bool baselineReplay = false) =>
		(!baselineReplay || !region.RequiresEnhancedRecovery)
		&& (!region.RequiresTypedEmission || emitting && !suppressed);

	/// <summary>
	/// Only void-returning methods qualify; any other return type is refused.
	/// </summary>
	internal static bool MayCertifyDuplicatedReturnTail(Il2CppTypeEnum returnType) =>
		returnType == Il2CppTypeEnum.IL2CPP_TYPE_VOID;

	/// <summary>
	/// True when at most eight instructions lie strictly between the comparison and the branch and
	/// all are lea or mov; for comparison 3 and branch 7 it checks indexes 4 to 6. When branch is
	/// not after comparison the range is empty and the result is true.
	/// </summary>
	internal static bool WasLegacyBitmapSchedule(IReadOnlyList<Instruction> code, int comparison, int branch)
	{
		return branch - comparison - 1 <= 8 && code.Skip(comparison + 1).Take(branch - comparison - 1)
			.All(static instruction => instruction.Mnemonic is Mnemonic.Lea or Mnemonic.Mov);
	}

	/// <summary>
	/// The cached legacy proof is tried first; the transitive proof is used only when scheduled
	/// emission is allowed, not suppressed and not replaying, and a success there marks the method
	/// as having used scheduled regions.
	/// </summary>
	internal static bool IncomingArgumentIsUnused(MethodAnalysisContext method, ulong target, int argument)
	{
		if (IncomingArgumentIsUnusedLegacy(method, target, argument))
			return true;
		if (!method.AllowScheduledBitmapEmission || method.SuppressScheduledBitmapRegions
		    || method.ReplayBaselineScheduledBitmapRegions
		    || !IncomingArgumentIsUnusedTransitively(method, target, argument))
			return false;
		method.UsedScheduledBitmapRegions = true;
		return true;
	}

	private static bool IncomingArgumentIsUnusedLegacy(MethodAnalysisContext method, ulong target, int argument)
	{
		// Handler and continuation addresses of exception regions inside the body are passed as
		// extra entrypoints so code reached only by unwinding is also checked.
		return IncomingArgumentProofs
			.GetValue(method.AppContext.Binary, static _ => new ConcurrentDictionary<(ulong Target, int Argument), bool>())
			.GetOrAdd((target, argument), key =>
			{
				var binary = method.AppContext.Binary;
				if (!NativeBodyEquivalence.TryReadBody(binary, key.Target, out var body))
					return false;
				var entrypoints = ((LibCpp2IL.PE.PE)binary).ExceptionRegions.GetRegionsInRange(key.Target, key.Target + (ulong)body.Length)
					.SelectMany(region => new[] { region.Handler, region.Continuation }).ToArray();
				return IncomingArgumentIsUnused(X86Utils.Disassemble(body, key.Target), key.Argument,
					NoArgumentImports.GetValue(binary, NativeImportedArgumentContract.Create), entrypoints);
			});
	}

	private static bool IncomingArgumentIsUnusedTransitively(MethodAnalysisContext method, ulong target, int argument)
	{
		return TransitiveIncomingArgumentProofs
			.GetValue(method.AppContext.Binary, static _ => new ConcurrentDictionary<(ulong Target, int Argument), bool>())
			.GetOrAdd((target, argument), key =>
			{
				var binary = method.AppContext.Binary;
				return IncomingArgumentIsUnusedAcrossCalls(key.Target, key.Argument, address =>
				{
					// When no known body exists, a 2048-byte window is decoded only if the address
					// is not a function start, is file-backed and maps to a raw offset that leaves
					// 2048 bytes before the end of the file.
					if (!NativeBodyEquivalence.TryReadBody(binary, address, out var body))
					{
						if (binary.TryGetFunctionStart(address, out _) || !binary.IsFileBackedData(address, 2048)
						    || !binary.TryMapVirtualAddressToRaw(address, out var start) || start < 0
						    || start > binary.RawLength - 2048)
							return null;
						var prefix = DecodeUnreadEntryPrefix(X86Utils.Disassemble(
							binary.GetRawBinaryContent().Slice((int)start, 2048).ToArray(), address));
						// A decoded prefix carries no exception entrypoints; an undecodable window
						// yields null, which the caller treats as unproven.
						return prefix is null
							? null
							: ((IReadOnlyList<Instruction>, IReadOnlyList<ulong>)?)(prefix, Array.Empty<ulong>());
					}
					var entrypoints = ((LibCpp2IL.PE.PE)binary).ExceptionRegions.GetRegionsInRange(address, address + (ulong)body.Length)
						.SelectMany(region => new[] { region.Handler, region.Continuation }).ToArray();
					return (X86Utils.Disassemble(body, address), entrypoints);
				}, NoArgumentImports.GetValue(binary, NativeImportedArgumentContract.Create),
					address => NativeHelperArityRecovery.KnownIntegerArity(method.AppContext.GetOrCreateKeyFunctionAddresses(), address),
					UnreadImportedInputs.GetValue(binary, NativeImportedArgumentContract.CreateUnusedInput));
			});
	}

	internal static bool IncomingArgumentIsUnusedAcrossCalls(
		ulong target,
		int argument,
		Func<ulong, (IReadOnlyList<Instruction> Code, IReadOnlyList<ulong> Entrypoints)?> read,
		Func<Instruction, bool> noArgumentImport,
		Func<ulong, int?>? knownArity = null,
		Func<Instruction, int, bool>? unreadImport = null)
	{
		// proven memoizes results per address, active rejects an address already being evaluated,
		// and remaining caps the number of evaluated queries at 128.
		var active = new HashSet<ulong>();
		var proven = new Dictionary<ulong, bool>();
		var remaining = 128;
		bool Query(ulong address)
		{
			if (proven.TryGetValue(address, out var cached))
				return cached;
			if (--remaining < 0 || !active.Add(address))
				return false;
			try
			{
				var source = read(address);
				// Unreadable bodies and bodies over 8192 instructions get the full analysis
				// skipped; a readable oversized body can still be proven through its known integer
				// arity, otherwise the answer is false.
				if (!source.HasValue || source.Value.Code.Count > 8192)
				{
					if (source.HasValue && knownArity?.Invoke(address) is { } knownCount)
					{
						var knownUnused = !KnownIntegerBodyUsesArgument(source.Value.Code, argument, source.Value.Entrypoints, knownCount);
						proven[address] = knownUnused;
						return knownUnused;
					}
					return false;
				}
				var (code, entrypoints) = source.Value;
				var unobserved = IncomingArgumentIsUnused(code, argument, noArgumentImport, entrypoints, false,
					unreadImport is null ? null : instruction => unreadImport(instruction, argument));
				proven[address] = unobserved;
				return unobserved;
			}
			finally
			{
				// Clearing the address in finally keeps it from staying marked active when reading
				// or analysis throws.
				active.Remove(address);
			}
		}
		return Query(target);
	}

	/// <summary>
	/// Accepts a contiguous run of valid, advancing instructions that ends at a plain near ret; a
	/// gap, an indirect branch, interrupt, exception, other return, or running out of code yields
	/// null.
	/// </summary>
	internal static IReadOnlyList<Instruction>? DecodeUnreadEntryPrefix(IReadOnlyList<Instruction> code)
	{
		var prefix = new List<Instruction>();
		foreach (var instruction in code)
		{
			if (instruction.IsInvalid || instruction.Length == 0 || instruction.NextIP <= instruction.IP
			    || prefix.Count > 0 && prefix[^1].NextIP != instruction.IP)
				return null;
			prefix.Add(instruction);
			if (instruction.Code == Code.Retnq)
				return prefix;
			if (instruction.FlowControl is FlowControl.IndirectBranch or FlowControl.Interrupt or FlowControl.Exception
			    or FlowControl.Return)
				return null;
		}
		return null;
	}

	/// <summary>
	/// Operand 0 of a six-operand call is its target and operands 2 to 5 hold arguments 0 to 3, so
	/// argument 2 is operand 4; a string target is resolved only through namedTarget, and recovery
	/// roots are never touched.
	/// </summary>
	internal static bool NeutralizeUnusedBitmapCaptures(
		ISILControlFlowGraph graph,
		IReadOnlyList<BitmapRegion> regions,
		Func<ISIL.Instruction, ulong, int, bool> unusedArgument,
		Func<ISIL.Instruction, ulong?>? namedTarget = null)
	{
		var captures = BitmapRelatedCaptures(graph, regions);
		var changed = false;
		foreach (var call in graph.Instructions)
		{
			if (call == null || call.OpCode != ISIL.OpCode.Call || call.Operands is not { Count: 6 } operands
			    || graph.IsRecoveryRoot(call))
				continue;
			ulong? helper = operands[0] switch
			{
				ulong address => address,
				string when namedTarget != null => namedTarget(call),
				_ => null,
			};
			if (!helper.HasValue)
				continue;
			for (var argument = 0; argument < 4; argument++)
			{
				if (call.Operands[argument + 2] is ISIL.LocalVariable capture && captures.Contains(capture)
				    && unusedArgument(call, helper.Value, argument))
				{
					// The captured local is replaced by the constant 0, so the call no longer
					// reads the bitmap-related value.
					call.Operands[argument + 2] = 0;
					changed = true;
				}
			}
		}
		return changed;
	}

	private static bool FourthArgumentIsUnused(MethodAnalysisContext method, ulong target)
	{
		// Reads a fixed 384-byte window at the target instead of a recovered body, and caches the
		// answer per binary and address; unmappable or non-file-backed addresses answer false.
		return FourthArgumentProofs
			.GetValue(method.AppContext.Binary, static _ => new ConcurrentDictionary<ulong, bool>())
			.GetOrAdd(target, address =>
			{
				var binary = method.AppContext.Binary;
				if (!binary.IsFileBackedData(address, 384) || !binary.TryMapVirtualAddressToRaw(address, out var start))
					return false;
				var body = new byte[384];
				Array.Copy(binary.GetRawBinaryArray(), start, body, 0L, 384L);
				return FourthArgumentIsUnused(X86Utils.Disassemble(body, address));
			});
	}

	/// <summary>
	/// Index 3 is the fourth incoming argument; no imported call is treated as taking no arguments.
	/// </summary>
	internal static bool FourthArgumentIsUnused(IReadOnlyList<Instruction> code) =>
		IncomingArgumentIsUnused(code, 3, static _ => false, null);

	/// <summary>
	/// Removes operand 5, the fourth argument slot, when it holds a bitmap-related capture, the
	/// call is not a recovery root and the predicate accepts the helper.
	/// </summary>
	internal static bool PruneBitmapHelperCaptures(
		ISILControlFlowGraph graph,
		IReadOnlyList<BitmapRegion> regions,
		Func<ISIL.Instruction, ulong, bool> isThreeArgumentHelper)
	{
		var captures = BitmapRelatedCaptures(graph, regions);
		var changed = false;
		foreach (var call in graph.Instructions)
		{
			if (call == null || call.OpCode != ISIL.OpCode.Call || call.Operands is not { Count: 6 } operands
			    || operands[0] is not ulong helper)
				continue;
			if (operands[5] is ISIL.LocalVariable capture && captures.Contains(capture) && !graph.IsRecoveryRoot(call)
			    && isThreeArgumentHelper(call, helper))
			{
				call.Operands.RemoveAt(5);
				changed = true;
			}
		}
		return changed;
	}

	private static HashSet<ISIL.LocalVariable> BitmapRelatedCaptures(ISILControlFlowGraph graph, IReadOnlyList<BitmapRegion> regions)
	{
		// Seeds with every local written by a row whose address lies in a region's half-open range
		// from Branch to End.
		var rows = graph.Instructions;
		var captures = rows
			.Where(row => regions.Any(region => row.Address >= region.Branch && row.Address < region.End))
			.Select(row => row.Destination)
			.OfType<ISIL.LocalVariable>()
			.ToHashSet();
		if (captures.Count == 0)
			return captures;
		// Copies are plain local-to-local moves and phis whose sources are locals or integral
		// constants; timing-preserving rows and numeric conversions are excluded so they do not
		// spread the capture set. Example: with t1 captured, t2 = move t1 and t3 = phi(t2, 5) add
		// t2 and then t3.
		var copies = rows
			.Where(row => row.Destination is ISIL.LocalVariable && !row.PreservesReadTiming && !row.NumericConversion.HasValue
			              && (row.OpCode == ISIL.OpCode.Move && row.Operands is [ISIL.LocalVariable, ISIL.LocalVariable]
			                  || row.OpCode == ISIL.OpCode.Phi
			                  && row.Operands.Skip(1).All(source => source is ISIL.LocalVariable || TryGetIntegralConstant(source, out _))))
			.ToArray()
			.SelectMany(row => row.Operands.Skip(1).OfType<ISIL.LocalVariable>().Select(local => (Local: local, Row: row)))
			.ToLookup(pair => pair.Local, pair => pair.Row);
		// Each local is enqueued only when newly added, so the worklist ends even with cyclic
		// phis.
		var pending = new Queue<ISIL.LocalVariable>(captures);
		while (pending.Count != 0)
		{
			foreach (var row in copies[pending.Dequeue()])
			{
				if (captures.Add((ISIL.LocalVariable)row.Destination!))
					pending.Enqueue((ISIL.LocalVariable)row.Destination!);
			}
		}
		return captures;
	}

	internal static BitmapProof? ReadExportBitmap(IReadOnlyList<Instruction> code)
	{
		// Expects an incremental test first, an optional move of RDX into one of five scratch
		// registers, a store of R8 to [RDX], then a forward je; sixteen instructions are the
		// minimum considered.
		if (code.Count < 16 || !IsIncrementalTest(code[0], out var bitmap))
			return null;
		var store = 1;
		if (code[store].Code == Code.Mov_r64_rm64 && code[store].Op1Kind == OpKind.Register && code[store].Op1Register == Register.RDX
		    && code[store].Op0Register is Register.RAX or Register.RCX or Register.R9 or Register.R10 or Register.R11)
			store++;
		var branch = store + 1;
		if (code[store].Code != Code.Mov_rm64_r64 || code[store].Op0Kind != OpKind.Memory
		    || code[store].MemoryBase != Register.RDX || code[store].MemoryIndex != Register.None
		    || code[store].MemoryDisplacement64 != 0 || code[store].Op1Register != Register.R8
		    || code[branch].Mnemonic != Mnemonic.Je || code[branch].Op0Kind != OpKind.NearBranch64
		    || code.Take(branch + 1).Any(static instruction => instruction.IsInvalid || instruction.HasLockPrefix
		                                                       || instruction.HasRepPrefix || instruction.HasRepnePrefix
		                                                       || instruction.SegmentPrefix != Register.None))
			return null;
		// The header instructions must be byte-contiguous so nothing else can sit between test,
		// store and branch.
		for (var index = 1; index <= branch; index++)
			if (code[index - 1].NextIP != code[index].IP)
				return null;
		// An undecoded je target gives -1 and fails the next check; otherwise the target must be a
		// ret at least six instructions after the branch, e.g. branch 3 needs exit 9 or later.
		var exit = code.ToList().FindIndex(instruction => instruction.IP == code[branch].NearBranchTarget);
		if (exit < branch + 6 || code[exit].Code != Code.Retnq)
			return null;
		// The helper comes from the arm between the branch and the ret.
		if (!CheckBitmapArm(code, branch + 1, exit, null, out var helper, null))
			return null;
		return new BitmapProof(bitmap, helper);
	}

	internal static BitmapProof? ReadExportBitmapFromAddresses(IEnumerable<ulong> addresses, Func<ulong, IReadOnlyList<Instruction>?> read)
	{
		BitmapProof? proof = null;
		foreach (var address in addresses)
		{
			var current = address;
			// Up to four near jmp hops are followed per address, and a zero address stops the
			// walk.
			for (var hops = 0; current != 0 && hops < 4; hops++)
			{
				var code = read(current);
				if (code == null || code.Count == 0)
					break;
				var first = code[0];
				if (first.IsInvalid || first.HasLockPrefix || first.HasRepPrefix || first.HasRepnePrefix
				    || first.SegmentPrefix != Register.None)
					break;
				if (first.Mnemonic == Mnemonic.Jmp && first.Op0Kind == OpKind.NearBranch64)
				{
					current = first.NearBranchTarget;
					continue;
				}
				var candidate = ReadExportBitmap(code);
				if (candidate == null)
					break;
				// All matching addresses must agree on everything but Helper, otherwise the whole
				// result is null; addresses that do not match are simply skipped.
				if (proof != null && proof != candidate with { Helper = proof.Helper })
					return null;
				// Helper becomes the address where the first match was found after following
				// jumps, and later matches keep it.
				proof = candidate with { Helper = proof?.Helper ?? current };
				break;
			}
		}
		return proof;
	}
}
