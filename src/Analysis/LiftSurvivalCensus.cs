/*
 * Counts, per machine mnemonic, what becomes of each machine instruction between lifting and the
 * final control flow graph, plus a side count of eliminated frame-slot stores, and writes the
 * results as tab-separated files. RecordLift stores a per-address map of lifted opcodes in
 * thread-local state. A later RecordSurvival on the same thread consumes that map, checks each
 * address against the rows still in the graph and adds to shared per-mnemonic tallies. The first
 * RecordSurvival registers Write to run at process exit, and every entry point returns at once
 * when CPP2IL_LIFTSURVIVAL is unset.
 */
#nullable disable

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Per-machine-mnemonic disposition across a run: which machine instructions the lifter accepts,
/// and which of the lifted rows are gone from the final control flow graph.
/// Env-gated (CPP2IL_LIFTSURVIVAL) and allocation-free unless on.
/// </summary>
public static class LiftSurvivalCensus
{
    /// <summary>
    /// The variable's value is the path of the main output file, and the two side files are written
    /// next to it.
    /// </summary>
    private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_LIFTSURVIVAL");
    public static bool Enabled => OutputPath is not null;

    /// <summary>
    /// The fields are public so Interlocked can increment them by reference. Each machine address
    /// lands in exactly one of LiftedNothing, LiftedNopOnly, Erased or Survived, so those four add
    /// up to Machine.
    /// </summary>
    private sealed class Tally
    {
        /// <summary>Machine instructions seen with this mnemonic.</summary>
        public long Machine;

        /// <summary>Lifter contributed NOTHING for the address.</summary>
        public long LiftedNothing;

        /// <summary>Lifter contributed only Nop rows.</summary>
        public long LiftedNopOnly;

        /// <summary>Something was lifted and no non-Nop row for the address is left in the output CFG.</summary>
        public long Erased;

        /// <summary>Subset of Erased whose lifted rows include a COMPUTING row (Move/arithmetic/logic).</summary>
        public long ErasedComputing;

        /// <summary>
        /// Some non-Nop row for the address is still in a block of the final graph.
        /// </summary>
        public long Survived;
    }

    /// <summary>
    /// These opcodes produce a value. An erased address counts toward ErasedComputing when any of
    /// its lifted rows uses one of them.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<OpCode> Computing =
    [
        OpCode.Move, OpCode.Add, OpCode.Subtract, OpCode.Multiply, OpCode.Divide, OpCode.Modulo,
        OpCode.ShiftLeft, OpCode.ShiftRight, OpCode.RotateLeft, OpCode.And, OpCode.Or, OpCode.Xor,
        OpCode.Not, OpCode.Negate, OpCode.SquareRoot, OpCode.Abs, OpCode.Phi
    ];

    /// <summary>
    /// Keyed by mnemonic text and shared across threads, which is why every counter update goes
    /// through Interlocked.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Tally> Tallies = new();

    /// <summary>
    /// Record the per-address lift outcome against the address's machine mnemonic.
    /// </summary>
    public static void RecordLift(MethodAnalysisContext context, System.Collections.Generic.IEnumerable<(ulong Address, string Mnemonic)> machine, System.Collections.Generic.List<Instruction> lifted)
    {
        if(OutputPath is null)
            return;

        // Groups lifted rows by their machine address; for example, one instruction lifted to a
        // Move and an Add at 0x10 gives 0x10 → [Move, Add].
        var liftedByAddress = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<OpCode>>();
        foreach(var instruction in lifted)
        {
            if(!liftedByAddress.TryGetValue(instruction.Address, out var opCodes))
                liftedByAddress[instruction.Address] = opCodes = [];
            opCodes.Add(instruction.OpCode);
        }

        // A fresh map replaces any earlier one that was never consumed. Lifted rows at addresses
        // absent from the machine list are dropped, and a repeated machine address keeps its last
        // mnemonic.
        _pending = new System.Collections.Generic.Dictionary<ulong, (string Mnemonic, System.Collections.Generic.List<OpCode> OpCodes)>();
        foreach(var (address, mnemonic) in machine)
            _pending[address] = (mnemonic, liftedByAddress.GetValueOrDefault(address) ?? []);
    }

    /// <summary>
    /// Each thread keeps its own pending map, so methods analysed in parallel do not mix. The
    /// hand-off only works when RecordLift and RecordSurvival for a method run on the same thread.
    /// </summary>
    [System.ThreadStatic]
    private static System.Collections.Generic.Dictionary<ulong, (string Mnemonic, System.Collections.Generic.List<OpCode> OpCodes)>? _pending;

    /// <summary>Record the disposition after SSA: lifted-but-absent-from-CFG is the silent erasure.</summary>
    public static void RecordSurvival(MethodAnalysisContext context)
    {
        if(OutputPath is null)
            return;

        Hook();

        var pending = _pending;
        // Clearing the map before use makes a second RecordSurvival without a new RecordLift
        // return early instead of counting the same addresses twice.
        _pending = null;
        if(pending is null)
            return;

        // Only addresses carrying a non-Nop row count as present. A null graph leaves the set
        // empty, so every address with a non-Nop lifted row is then counted as erased.
        var survived = new System.Collections.Generic.HashSet<ulong>();
        if(context.ControlFlowGraph is not null)
            foreach(var block in context.ControlFlowGraph.Blocks)
                foreach(var instruction in block.Instructions)
                    if(instruction.OpCode != OpCode.Nop)
                        survived.Add(instruction.Address);

        foreach(var (address, pair) in pending)
        {
            var (mnemonic, opCodes) = pair;
            var tally = Tallies.GetOrAdd(mnemonic, _ => new Tally());
            Interlocked.Increment(ref tally.Machine);

            // For example, [Nop, Nop] counts as nop-only. A [Move] row missing from the graph
            // counts as erased and erased-computing. A [Call] row missing from the graph counts
            // only as erased and is not sampled.
            if(opCodes.Count == 0)
            {
                Interlocked.Increment(ref tally.LiftedNothing);
                Sample(mnemonic, "lifted-nothing", context, address);
            }
            else if(opCodes.All(o => o == OpCode.Nop))
            {
                Interlocked.Increment(ref tally.LiftedNopOnly);
                Sample(mnemonic, "lifted-nop-only", context, address);
            }
            else if(!survived.Contains(address))
            {
                Interlocked.Increment(ref tally.Erased);
                if(opCodes.Any(Computing.Contains))
                {
                    Interlocked.Increment(ref tally.ErasedComputing);
                    Sample(mnemonic, "erased-computing", context, address);
                }
            }
            else
                Interlocked.Increment(ref tally.Survived);
        }
    }

    private static readonly ConcurrentBag<string> FrameSites = new();

    /// <summary>Eliminated frame-slot Moves, and those of them inside an address-taken region.</summary>
    private static long _framesEliminated, _framesInAddressedRegion;

    /// <summary>The methods that eliminated one inside an address-taken region.</summary>
    private static readonly ConcurrentDictionary<string, byte> FrameMethods = new();

    /// <summary>
    /// Counts dead frame-slot Moves and how many of them fall inside an address-taken stack region.
    /// The caller supplies the definitions map and the set of live rows.
    /// </summary>
    public static void RecordFrameStoreElimination(MethodAnalysisContext context, ISILControlFlowGraph cfg, System.Collections.Generic.Dictionary<LocalVariable, Instruction> definitions, System.Collections.Generic.HashSet<Instruction> live)
    {
        if(OutputPath is null) return;

        //The offsets of address-taken plain stack slots; an eliminated frame store counts as in-region when it lies within 32 bytes above one.
        var regions = new System.Collections.Generic.HashSet<int>();
        foreach(var row in cfg.Instructions)
            foreach(var operand in row.Operands)
                if(operand is AddressOfOperand { Value: LocalVariable addressed } && ValueTypeStackBufferRecovery.IsPlainStackSlotNameFor(addressed) && ValueTypeStackBufferRecovery.TryGetStackOffset(addressed, out var o))
                    regions.Add(o);
        // Returning here means stores eliminated in a method with no address-taken slot never
        // reach the totals.
        if(regions.Count == 0) return;

        foreach(var definition in definitions.Values)
        {
            // Only Moves outside the live set count as eliminated.
            if(definition.OpCode != OpCode.Move || live.Contains(definition)) continue;
            if(definition.Destination is not LocalVariable { } frame) continue;
            if(!ValueTypeStackBufferRecovery.IsPlainStackSlotNameFor(frame) || !ValueTypeStackBufferRecovery.TryGetStackOffset(frame, out var offset)) continue;

            Interlocked.Increment(ref _framesEliminated);
            var inRegion = false;
            foreach(var region in regions)
                if(offset >= region && offset < region + 8 * 4) inRegion = true;

            if(inRegion)
            {
                Interlocked.Increment(ref _framesInAddressedRegion);
                // Used as a set of method names; the byte value carries no meaning.
                FrameMethods[context.FullName] = 0;
                // Limits the site list to about 40000 lines, while both counters stay exact.
                if(FrameSites.Count < 40000) FrameSites.Add($"{context.FullName}\t{offset}\t{definition.Address:X}");
            }
        }
    }

    private static void Sample(string mnemonic, string bucket, MethodAnalysisContext context, ulong address)
    {
        //The erased-computing sites are capped; the counts in the main table stay exact.
        if(bucket == "erased-computing" && Interlocked.Increment(ref _sitesRecorded) > 200000)
            return;

        // Site line columns are mnemonic, bucket, assembly name ("?" when no declaring type or
        // assembly is known), method and hexadecimal address.
        Sites.Add($"{mnemonic}\t{bucket}\t{context.DeclaringType?.DeclaringAssembly?.Name ?? "?"}\t{context.FullName}\t{address:X}");
    }
    /// <summary>
    /// Counts only erased-computing sample attempts, including those rejected by the cap.
    /// </summary>
    private static long _sitesRecorded;

    private static readonly ConcurrentBag<string> Sites = new();
    private static bool _hooked;
    private static readonly object Gate = new();

    /// <summary>
    /// Double-checked under Gate, so the exit handler is attached at most once however many threads
    /// call in.
    /// </summary>
    private static void Hook()
    {
        if(_hooked)
            return;

        lock(Gate)
        {
            if(_hooked)
                return;

            _hooked = true;
            // Output is therefore written only if RecordSurvival ran at least once; otherwise
            // Write must be called directly.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }
    }

    /// <summary>
    /// Each call overwrites all three files with a snapshot of the counters at that moment.
    /// </summary>
    public static void Write()
    {
        if(OutputPath is null)
            return;

        using(var writer = new System.IO.StreamWriter(OutputPath))
        {
            writer.WriteLine("mnemonic\tmachine\tliftedNothing\tliftedNopOnly\terased\terasedComputing\tsurvived");
            // The mnemonics that lose the most computing rows are listed first.
            foreach(var (mnemonic, tally) in Tallies.OrderByDescending(pair => pair.Value.ErasedComputing))
                writer.WriteLine($"{mnemonic}\t{tally.Machine}\t{tally.LiftedNothing}\t{tally.LiftedNopOnly}\t{tally.Erased}\t{tally.ErasedComputing}\t{tally.Survived}");
        }

        using(var writer = new System.IO.StreamWriter(OutputPath + ".sites.tsv"))
        {
            writer.WriteLine("mnemonic\tbucket\tassembly\tmethod\taddress");
            foreach(var line in Sites)
                writer.WriteLine(line);
        }

        using var frames = new System.IO.StreamWriter(OutputPath + ".frames.tsv");
        // The first line is a '#'-prefixed summary ahead of the column header.
        frames.WriteLine($"# eliminated frame stores {_framesEliminated}, of them inside an address-taken region {_framesInAddressedRegion} across {FrameMethods.Count} methods");
        frames.WriteLine("method\toffset\taddress");
        foreach(var line in FrameSites)
            frames.WriteLine(line);
    }
}
