/*
 * Collects diagnostic statistics on how the native exception-protected ranges in a PE image line
 * up with the lifted ISIL control-flow graph and the emitted CIL, and writes them to a file only
 * when an environment variable names one. Record is called per method: on the first qualifying
 * call it reads the image's exception-range table and hooks process exit. It then classifies each
 * range against decoded instruction boundaries, CFG blocks and the CIL-to-native address map, and
 * adds one tab-separated row. RecordLayout, RecordMergedGroup and the two refusal recorders add
 * layout counters or '#'-tagged rows. All state is static: counters change only through
 * Interlocked and rows go into a concurrent bag, so several threads can record at once. Write
 * sorts the rows and prints them after these counters and counters kept by
 * ExceptionHandlerEmission and StackAnalyzer.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.OutputFormats;
using Cpp2IL.Core.Utils;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Measures what the PE exception-range table says about managed code, and how the current
/// emission turns out against it. Enabled by setting CPP2IL_EH_PROBE to an output file path;
/// the results are written when the process exits.
/// </summary>
public static class ExceptionRegionProbe
{
    /// <summary>
    /// Read once, when the type is initialized, so setting the variable later in the run changes
    /// nothing; a null or empty value leaves Enabled false.
    /// </summary>
    public static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_EH_PROBE");

    /// <summary>
    /// Name filter for the per-method IL dump: when set, every CIL instruction in a method
    /// whose full name contains this string gets a line with its index, its native offset
    /// (if it lowered from native code) and where its branch targets point.
    /// </summary>
    public static readonly string? DetailMethod = Environment.GetEnvironmentVariable("CPP2IL_EH_PROBE_METHOD");

    /// <summary>
    /// Holds every output line: per-method rows and the '#refusal', '#layout-refusal', '#merged'
    /// and '#detail' rows. The bag keeps no order, so Write sorts the rows ordinally to give the
    /// same file whatever the thread scheduling.
    /// </summary>
    private static readonly ConcurrentBag<string> Rows = new();
    /// <summary>
    /// Used as a set of method start addresses, and the byte value is ignored. A native address
    /// that reaches Record through more than one context yields one row and one count.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, byte> _seen = new();

    /// <summary>
    /// Set only by the first Record call that passes the dedupe. If it stays null, Write skips the
    /// table summary lines.
    /// </summary>
    private static PeExceptionRegionTable? _table;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange, so exactly one caller reads the table, times
    /// it and subscribes the exit handler.
    /// </summary>
    private static int _registered;

    /// <summary>
    /// The milliseconds taken by the first read of pe.ExceptionRegions.
    /// </summary>
    private static long _buildMilliseconds;
    /// <summary>
    /// Per-method and per-region tallies filled by Record. They are plain ints, changed only
    /// through Interlocked and read without synchronization in Write.
    /// </summary>
    private static int _methods, _methodsWithRegions, _regions, _regionsOnInstructionBoundaries;
    private static int _regionsWithContinuationInBody;
    private static int _regionsWithIl, _regionsContiguousInIl;
    private static int _regionsWithContinuationIl;
    private static int _regionsWithContinuationIsil;
    private static int _regionsWithContinuationLifted;
    private static int _regionsStartingOnABlock, _regionsEndingOnABlock;
    private static int _methodsFullyContiguous;
    private static int _handlerBlocksWired, _handlerBlocksInGraph, _handlerBlocksWithIsil;
    private static int _handlerBlocksWithIl, _handlerIlInstructions;

    /// <summary>
    /// Filled by RecordLayout. A block is "missed" when it has a fall-through successor that is not
    /// placed directly after it in the order. Misses are split into back or forward edges and by
    /// whether the block is reachable only through exception entries.
    /// </summary>
    private static int _layoutBlocks, _layoutBlocksExceptionOnly;
    private static int _layoutMissed, _layoutMissedExceptionOnly, _layoutMissedLeavingExceptionOnly;
    private static int _layoutMissedBackEdge, _layoutMissedBackEdgeExceptionOnly;
    private static int _layoutMissedForward, _layoutMissedForwardExceptionOnly;

    /// <summary>
    /// Per handler entry of each graph passed to RecordLayout: already reached by normal flow, or
    /// not.
    /// </summary>
    private static int _handlerEntriesNormallyReachable, _handlerEntriesWalkedSeparately;

    /// <summary>
    /// Groups of ranges that share a continuation address. "Split in image" means more than one
    /// native range feeds the same continuation.
    /// </summary>
    private static int _mergedGroups, _mergedGroupsSplitInImage, _mergedGroupsWithIl;
    private static int _mergedGroupsContiguous, _mergedGroupsSplitInImageContiguous;

    /// <summary>
    /// Adds one row per call with no dedupe, so a method refused on several paths shows up several
    /// times.
    /// </summary>
    public static void RecordRefusal(MethodAnalysisContext context, string reason)
    {
        if (!Enabled) return;
        Rows.Add($"#refusal\t{context.DeclaringType?.Name}::{context.Name}\t{reason}");
    }

    /// <summary>
    /// A protected group refused by the region-layout pass, as distinct from entry. Records the
    /// reason, the native parts of the group and, when given, the addresses and opcodes of the
    /// instructions involved.
    /// </summary>
    internal static void RecordProtectedLayoutRefusal(string reason, IEnumerable<(ulong, ulong)> parts,
        IEnumerable<Instruction>? instructions = null)
    {
        if (!Enabled) return;

        // Each part is printed as hex start-end, comma separated; for example (0x1000, 0x1020)
        // becomes "1000-1020".
        var partsText = string.Join(",", parts.Select(p => $"{p.Item1:X}-{p.Item2:X}"));
        // Instructions with address 0 are left out. The result is an empty field when none are
        // given.
        var ilText = instructions == null
            ? ""
            : string.Join(",", instructions.Where(i => i.Address != 0).Select(i => $"{i.Address:X}:{i.OpCode}"));
        Rows.Add($"#layout-refusal\t{reason}\t{partsText}\t{ilText}");
    }

    /// <summary>
    /// Runs whether or not the probe is enabled, and parts must be non-empty because Min and Max
    /// throw on an empty sequence. It finds the CIL index window that spans every instruction whose
    /// native address falls in a part. Mapped instructions inside that window that fall in no part
    /// are then sorted into before lo, at or after hi, or in a gap between parts. Example: with
    /// parts [0x10,0x20) and [0x30,0x40), 0x08 counts as before, 0x28 as gap and 0x40 as after.
    /// </summary>
    public static void RecordMergedGroup(MethodAnalysisContext context, CilMethodBody body,
        Dictionary<CilInstruction, ulong> address, List<(ulong Start, ulong End)> parts)
    {
        var lo = parts.Min(p => p.Start);
        var hi = parts.Max(p => p.End);

        // Each part is half-open. An address in a hole between parts is not inside, even though it
        // lies between lo and hi.
        bool Inside(ulong ip) => parts.Any(p => ip >= p.Start && ip < p.End);

        var firstIndex = int.MaxValue;
        var lastIndex = -1;
        for (var index = 0; index < body.Instructions.Count; index++)
        {
            // Instructions missing from the map read as 0, which here and in Record means "no
            // native origin".
            var ip = address.GetValueOrDefault(body.Instructions[index]);
            if (ip != 0 && Inside(ip))
            {
                firstIndex = Math.Min(firstIndex, index);
                lastIndex = index;
            }
        }

        // No CIL maps into any part, so no row is written.
        if (lastIndex < 0) return;

        var span = 0;
        var before = 0;
        var after = 0;
        var sample = new StringBuilder();
        for (var index = firstIndex; index <= lastIndex; index++)
        {
            var ip = address.GetValueOrDefault(body.Instructions[index]);
            // Only mapped instructions that fall outside every part are counted and sampled.
            if (ip == 0 || Inside(ip)) continue;

            if (ip < lo) before++;
            else if (ip >= hi) after++;
            else span++;

            var instruction = body.Instructions[index];
            var operand = (instruction.Operand as IMethodDescriptor)?.Name?.Value
                          ?? (instruction.Operand as IFieldDescriptor)?.Name?.Value;
            // The marker is '<' for below lo, '>' for at or past hi and '=' for a gap, then the
            // opcode, then ":name" when the operand is a method or field.
            sample.Append(' ').Append(ip >= hi ? '>' : ip < lo ? '<' : '=')
                .Append(instruction.OpCode.Code)
                .Append(operand == null ? "" : ":" + operand);
        }

        // Row fields: method, number of parts, CIL window, then the three counts and the sample.
        Rows.Add($"#merged\t{context.DeclaringType?.Name}::{context.Name}\t{parts.Count}\t" +
                 $"{firstIndex}-{lastIndex}\tgap={span}\tbefore={before}\tafter={after}\t{sample}");
    }

    /// <summary>
    /// Runs whether or not the probe is enabled. order is the final block layout, normallyReachable
    /// holds blocks reached without exception edges, and fallThrough gives the block that must
    /// follow each block, or null when none must.
    /// </summary>
    public static void RecordLayout(List<Block> order, ISILControlFlowGraph graph,
        HashSet<Block> normallyReachable, Func<Block, Block?> fallThrough)
    {
        // Index of each block in the layout, used below to tell back edges from forward ones.
        var position = new Dictionary<Block, int>(order.Count);
        for (var index = 0; index < order.Count; index++)
            position[order[index]] = index;

        //Whether each handler entry was already among the normally reachable blocks, or had to
        //be walked separately.
        foreach (var (_, handlerEntry) in graph.ExceptionalEntries)
        {
            if (normallyReachable.Contains(handlerEntry))
                Interlocked.Increment(ref _handlerEntriesNormallyReachable);
            else
                Interlocked.Increment(ref _handlerEntriesWalkedSeparately);
        }

        for (var index = 0; index < order.Count; index++)
        {
            var block = order[index];
            // A block that was laid out but is missing from normallyReachable is reachable only
            // through a handler entry.
            var exceptionOnly = !normallyReachable.Contains(block);
            Interlocked.Increment(ref _layoutBlocks);
            if (exceptionOnly) Interlocked.Increment(ref _layoutBlocksExceptionOnly);

            var nextBlock = fallThrough(block);
            // A block with no fall-through successor cannot miss its placement.
            if (nextBlock == null) continue;

            // The fall-through is met only when the successor sits at the very next index.
            var hasFallThroughSuccessor = index + 1 < order.Count && order[index + 1] == nextBlock;
            if (hasFallThroughSuccessor) continue;

            Interlocked.Increment(ref _layoutMissed);
            if (exceptionOnly) Interlocked.Increment(ref _layoutMissedExceptionOnly);
            // An exception-only block whose missed successor is normal code.
            if (exceptionOnly && normallyReachable.Contains(nextBlock))
                Interlocked.Increment(ref _layoutMissedLeavingExceptionOnly);

            // The successor at or before this block, or the block itself, counts as a back edge; a
            // successor missing from the order counts as forward. Example: with order [A,B,C], if
            // C falls to A then index 2 and nextIndex 0 give a back edge; if A falls to C then
            // nextIndex 2 is greater than 0, so it is forward.
            if (position.TryGetValue(nextBlock, out var nextIndex) && nextIndex <= index)
            {
                Interlocked.Increment(ref _layoutMissedBackEdge);
                if (exceptionOnly) Interlocked.Increment(ref _layoutMissedBackEdgeExceptionOnly);
            }
            else
            {
                Interlocked.Increment(ref _layoutMissedForward);
                if (exceptionOnly) Interlocked.Increment(ref _layoutMissedForwardExceptionOnly);
            }
        }
    }

    /// <summary>
    /// Every public or internal recorder checks this except Record, RecordMergedGroup and
    /// RecordLayout.
    /// </summary>
    public static bool Enabled => !string.IsNullOrEmpty(OutputPath);

    /// <summary>
    /// Works only for PE images and for methods with a native pointer and non-empty raw bytes.
    /// instructionMap maps each ISIL instruction to the CIL instructions emitted for it. The method
    /// also dereferences context.ControlFlowGraph, which must be set.
    /// </summary>
    public static void Record(MethodAnalysisContext context, CilMethodBody body,
        Dictionary<Instruction, List<CilInstruction>> instructionMap)
    {
        if (context.AppContext.Binary is not PE pe || context.UnderlyingPointer == 0) return;

        var start = context.UnderlyingPointer;
        var length = (ulong)context.RawBytes.Length;
        // This returns before the dedupe, so an empty body never claims its address in _seen.
        if (length == 0) return;

        //One row per method, however often the method gets here.
        if (!_seen.TryAdd(start, 0)) return;

        // The dedupe ran first, so the registering call is always one that goes on to count a
        // method.
        if (Interlocked.Exchange(ref _registered, 1) == 0)
        {
            var timer = Stopwatch.StartNew();
            _table = pe.ExceptionRegions;
            _buildMilliseconds = timer.ElapsedMilliseconds;
            // The file is written only if this event is raised.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
        }

        // Counts distinct start addresses with non-empty bodies, whether or not they have ranges.
        Interlocked.Increment(ref _methods);
        // Asks the table for the ranges it relates to the byte span start to start+length.
        var regions = pe.ExceptionRegions.GetRegionsInRange(start, start + length);
        if (regions.Count == 0) return;

        Interlocked.Increment(ref _methodsWithRegions);

        //Working out whether an address is an instruction boundary of what we decoded, or is
        //inside one being jumped into.
        var boundaries = new HashSet<ulong>();
        // These are the start IPs of the x86 instructions decoded from the method. The end address
        // is added too, so a range that ends exactly at the end of the body counts as aligned.
        foreach (var instruction in X86Utils.Iterate(context))
            boundaries.Add(instruction.IP);
        boundaries.Add(start + length);

        //The native address behind every CIL instruction that lowered from native code, found
        //by walking the ISIL-to-IL map.
        var indexOf = new Dictionary<CilInstruction, int>(body.Instructions.Count,
            ExceptionHandlerEmission.ByReference.Instance);
        // Maps each CIL instruction to its index in the body, so the ISIL map can be turned into a
        // per-index array.
        for (var index = 0; index < body.Instructions.Count; index++)
            indexOf[body.Instructions[index]] = index;

        // This array runs parallel to body.Instructions, and 0 means no native origin. Every CIL
        // instruction emitted for one ISIL gets that ISIL's address. If a CIL instruction appears
        // under several ISIL entries, the last one enumerated wins.
        var offsetOf = new ulong[body.Instructions.Count];
        foreach (var (isil, ilInstructions) in instructionMap)
        {
            // ISIL with address 0 has no native location to record.
            if (isil.Address == 0) continue;
            foreach (var ilInstruction in ilInstructions)
                if (indexOf.TryGetValue(ilInstruction, out var index))
                    offsetOf[index] = isil.Address;
        }

        // Despite the name, this holds the address of every ISIL instruction in the CFG, not only
        // the first of each block.
        var leaders = new HashSet<ulong>();
        foreach (var isil in context.ControlFlowGraph!.Instructions)
            leaders.Add(isil.Address);

        // Addresses of the converted ISIL list, which is treated as empty when null.
        var liftAddresses = new HashSet<ulong>();
        foreach (var isil in context.ConvertedIsil ?? new List<Instruction>())
            liftAddresses.Add(isil.Address);

        //The first native address of each block, to tell whether a protected range starts or
        //ends on a block boundary.
        var blockStarts = new HashSet<ulong>();
        // Only the first non-zero address of each block is taken. A block whose instructions all
        // have address 0 adds nothing.
        foreach (var block in context.ControlFlowGraph!.Blocks)
        {
            foreach (var ins in block.Instructions)
            {
                if (ins.Address != 0)
                {
                    blockStarts.Add(ins.Address);
                    break;
                }
            }
        }

        // Keyed by the handler-start address of each exceptional edge. When several edges share an
        // address, the last entry overwrites the earlier ones.
        var continuationOwner = new Dictionary<ulong, Block>();
        foreach (var (edge, handlerEntry) in context.ControlFlowGraph!.ExceptionalEntries)
            continuationOwner[edge.HandlerStart] = handlerEntry;

        // Row prefix: full name, start in hex, byte length and range count. The per-range tokens
        // follow.
        var row = new StringBuilder();
        row.Append(context.DeclaringType?.FullName).Append("::").Append(context.Name);
        row.Append('\t').Append(start.ToString("X")).Append('\t').Append(length);
        row.Append('\t').Append(regions.Count);

        // Stays true only if every range has mapped CIL and that CIL is contiguous.
        var allContiguous = true;
        foreach (var region in regions)
        {
            Interlocked.Increment(ref _regions);

            // Both ends must be decoded instruction starts, or the end of the body.
            var onBoundaries = boundaries.Contains(region.ProtectedStart) && boundaries.Contains(region.ProtectedEnd);
            if (onBoundaries) Interlocked.Increment(ref _regionsOnInstructionBoundaries);

            // The continuation counts as in the body when it falls in the half-open span start to
            // start+length.
            var continuationInBody = region.Continuation >= start && region.Continuation < start + length;
            if (continuationInBody) Interlocked.Increment(ref _regionsWithContinuationInBody);

            //Whether the IL behind the protected bytes is contiguous, so the range can be
            //declared at all.
            var firstIndex = int.MaxValue;
            var lastIndex = -1;
            var lifted = 0;
            // Scans every CIL index for a native address inside the protected span. Unmapped
            // entries (0) fall outside any span that starts above 0.
            for (var insIndex = 0; insIndex < offsetOf.Length; insIndex++)
            {
                if (offsetOf[insIndex] >= region.ProtectedStart && offsetOf[insIndex] < region.ProtectedEnd)
                {
                    lifted++;
                    firstIndex = Math.Min(firstIndex, insIndex);
                    lastIndex = Math.Max(lastIndex, insIndex);
                }
            }

            var outside = 0;
            // Counts mapped instructions in the first..last window that lie outside the span.
            // Example: indices 3..7 are inside and index 5 maps past ProtectedEnd, so lifted is 4,
            // outside is 1 and the token reads "!split3-7/4".
            for (var insIndex = firstIndex; insIndex <= lastIndex && lastIndex >= 0; insIndex++)
                if (offsetOf[insIndex] != 0 && (offsetOf[insIndex] < region.ProtectedStart ||
                                                offsetOf[insIndex] >= region.ProtectedEnd))
                    outside++;

            //Contiguous means no lifted instruction between the first and last one inside the
            //span lies outside it.
            var contiguous = lifted > 0 && outside == 0;

            if (lifted > 0)
            {
                Interlocked.Increment(ref _regionsWithIl);
                if (contiguous) Interlocked.Increment(ref _regionsContiguousInIl);
                else allContiguous = false;
            }
            else
            {
                // A range with no mapped CIL at all also stops the method from counting as fully
                // contiguous.
                allContiguous = false;
            }

            //Whether some IL instruction lowered from the continuation's own address.
            var continuationOnIl = continuationInBody
                && Array.IndexOf(offsetOf, region.Continuation) >= 0;
            // True when at least one CIL instruction came from exactly the continuation address.
            if (continuationOnIl) Interlocked.Increment(ref _regionsWithContinuationIl);

            //Whether an in-body continuation lands on a CFG instruction, and on a lifted one.
            if ((continuationInBody && leaders.Contains(region.Continuation)))
                Interlocked.Increment(ref _regionsWithContinuationIsil);

            if (continuationInBody && liftAddresses.Contains(region.Continuation))
                Interlocked.Increment(ref _regionsWithContinuationLifted);

            // The range counts as wired when its continuation is the handler start of an
            // exceptional edge in this graph. These counters rise once per range, so a handler
            // shared by several ranges is counted several times.
            if (continuationOwner.TryGetValue(region.Continuation, out var handlerBlock))
            {
                Interlocked.Increment(ref _handlerBlocksWired);
                // The entry block may no longer be among the graph's blocks, and then it is not
                // checked further.
                if (context.ControlFlowGraph!.Blocks.Contains(handlerBlock))
                {
                    Interlocked.Increment(ref _handlerBlocksInGraph);
                    if (handlerBlock.Instructions.Count > 0)
                        Interlocked.Increment(ref _handlerBlocksWithIsil);

                    //IL instructions that lowered from code in the handler block.
                    var lowered = 0;
                    // CIL emitted from the handler block's ISIL, summed through instructionMap.
                    foreach (var isil in handlerBlock.Instructions)
                        if (instructionMap.TryGetValue(isil, out var ilInstructions))
                            lowered += ilInstructions.Count;
                    if (lowered > 0)
                    {
                        Interlocked.Increment(ref _handlerBlocksWithIl);
                        Interlocked.Add(ref _handlerIlInstructions, lowered);
                    }
                }
            }

            if (blockStarts.Contains(region.ProtectedStart)) Interlocked.Increment(ref _regionsStartingOnABlock);
            // Ending at the end of the body also counts, since no block starts there.
            if (blockStarts.Contains(region.ProtectedEnd) || region.ProtectedEnd == start + length)
                Interlocked.Increment(ref _regionsEndingOnABlock);

            // Offsets are relative to start and printed in decimal. Example: start 0x1000, range
            // 0x1010-0x1030, continuation 0x1040 and contiguous CIL 3..7 give
            // "16-48@64|il3-7:(any)" when TypeName is null. A continuation outside the body is
            // printed as an absolute hex "@extern:" value.
            row.Append('\t').Append($"{region.ProtectedStart - start}-{region.ProtectedEnd - start}")
                .Append(onBoundaries ? "" : "!unaligned")
                .Append(continuationInBody ? $"@{region.Continuation - start}" : $"@extern:{region.Continuation:X}")
                .Append(continuationOnIl ? "" : "!nocontil")
                .Append(lifted == 0
                    ? "!noil"
                    : contiguous
                        ? $"|il{firstIndex}-{lastIndex}"
                        : $"!split{firstIndex}-{lastIndex}/{lifted}")
                .Append(':').Append(region.TypeName ?? "(any)");
        }

        if (allContiguous) Interlocked.Increment(ref _methodsFullyContiguous);

        //Ranges pooled by continuation, since more than one catch can share one landing pad.
        //Reported separately from the per-method verdict above, which keeps ranges sharing a
        //continuation apart.
        foreach (var group in regions.GroupBy(r => r.Continuation))
        {
            // The native ranges in this group, which share one continuation.
            var spans = group
                .Select(r => (Start: r.ProtectedStart, End: r.ProtectedEnd))
                .ToList();

            // True when the address lies in any span of the group, which is their union.
            bool Inside(ulong address)
            {
                foreach (var span in spans)
                    if (address >= span.Start && address < span.End) return true;

                return false;
            }

            //IL-mapped native instructions inside the union of these spans.
            var liftedInside = 0;
            var firstIndex = int.MaxValue;
            var lastIndex = -1;
            for (var insIndex = 0; insIndex < offsetOf.Length; insIndex++)
            {
                // Zero is skipped explicitly here, so unmapped instructions never count as inside.
                if (offsetOf[insIndex] == 0 || !Inside(offsetOf[insIndex])) continue;
                liftedInside++;
                firstIndex = Math.Min(firstIndex, insIndex);
                lastIndex = Math.Max(lastIndex, insIndex);
            }

            //Lifted instructions between the first and last such one that no span covers.
            var outsideInside = 0;
            for (var insIndex = firstIndex; insIndex <= lastIndex && lastIndex >= 0; insIndex++)
                if (offsetOf[insIndex] != 0 && !Inside(offsetOf[insIndex]))
                    outsideInside++;

            // Every group is counted, including those whose ranges map to no CIL.
            Interlocked.Increment(ref _mergedGroups);
            if (spans.Count > 1) Interlocked.Increment(ref _mergedGroupsSplitInImage);

            // Groups with no mapped CIL stop here and add nothing to the row.
            if (liftedInside == 0) continue;

            Interlocked.Increment(ref _mergedGroupsWithIl);
            // Only groups whose union is contiguous in CIL add a "merged@<continuation
            // offset>/<range count>|il<first>-<last>" token to the row.
            if (outsideInside == 0)
            {
                Interlocked.Increment(ref _mergedGroupsContiguous);
                if (spans.Count > 1) Interlocked.Increment(ref _mergedGroupsSplitInImageContiguous);

                row.Append("\tmerged@").Append(group.Key - start).Append('/').Append(spans.Count)
                    .Append("|il").Append(firstIndex).Append('-').Append(lastIndex);
            }
        }

        // The filter is an ordinal substring match on "FullName::Name", so a short filter can
        // select many methods.
        if (DetailMethod != null && (context.DeclaringType?.FullName + "::" + context.Name)
                .Contains(DetailMethod, StringComparison.Ordinal))
        {
            //Each CIL instruction of this method with its native offset and the indices its
            //branch targets point at.
            var positions = body.Instructions
                .Select((instruction, index) => (instruction, index))
                .ToDictionary(p => p.instruction, p => p.index, ExceptionHandlerEmission.ByReference.Instance);

            // Looks up each branch target's index in this body. A single label gives one index, a
            // label list such as a switch gives a comma list, and a target not found in the body
            // prints as "outside".
            for (var index = 0; index < body.Instructions.Count; index++)
            {
                var o = body.Instructions[index].Operand;
                string to;
                if (o is CilInstructionLabel { Instruction: { } target })
                    to = positions.TryGetValue(target, out var p) ? p.ToString() : "outside";
                else if (o is IList<ICilLabel> many)
                    to = string.Join(",", many.Select(label => label is CilInstructionLabel cil
                                                                && cil.Instruction is { } t
                                                                && positions.TryGetValue(t, out var p)
                        ? p.ToString()
                        : "outside"));
                else
                    to = "";

                // Fields are index, native offset relative to start (or '-' when unmapped), the
                // instruction text and the targets. Write sorts rows as strings, so "#detail\t10"
                // comes before "#detail\t2".
                Rows.Add($"#detail\t{index}\t{(offsetOf[index] == 0 ? "-" : (offsetOf[index] - start).ToString())}\t" +
                         $"{body.Instructions[index]}\tto={to}");
            }
        }

        // The method row is added after its detail rows, but the final sort decides where both
        // appear.
        Rows.Add(row.ToString());
    }

    /// <summary>
    /// Runs from the process-exit handler. It creates or overwrites the file and reads the counters
    /// without locking.
    /// </summary>
    private static void Write()
    {
        if (!Enabled) return;

        // The table summary is written only if some Record call reached registration.
        var table = _table;
        using var writer = new StreamWriter(OutputPath!);

        if (table != null)
        {
            writer.WriteLine($"# tableBuildMs={_buildMilliseconds}");
            writer.WriteLine($"# runtimeFunctions={table.RuntimeFunctions} unwindRecords={table.UnwindRecords} " +
                             $"languageHandlers={table.LanguageHandlers} cxxFunctions={table.CxxFunctions} " +
                             $"cxxTryBlocks={table.CxxTryBlocks} cxxCleanupTryBlocks={table.CxxCleanupTryBlocks} " +
                             $"cxxHandlers={table.CxxHandlers} " +
                             $"scopeRecords={table.ScopeRecords} regions={table.Regions.Count}");

            // Table refusal reasons, most frequent first.
            foreach (var (reason, count) in table.Refusals.OrderByDescending(p => p.Value))
                writer.WriteLine($"# refused {count}\t{reason}");
        }

        writer.WriteLine($"# methods={_methods} methodsWithRegions={_methodsWithRegions} regions={_regions} " +
                         $"onInstructionBoundaries={_regionsOnInstructionBoundaries} " +
                         $"continuationInBody={_regionsWithContinuationInBody} " +
                         $"regionsWithIl={_regionsWithIl} contiguousInIl={_regionsContiguousInIl} " +
                         $"continuationHasIl={_regionsWithContinuationIl} " +
                         $"continuationHasIsil={_regionsWithContinuationIsil} " +
                         $"continuationLifted={_regionsWithContinuationLifted} " +
                         $"startsOnABlock={_regionsStartingOnABlock} endsOnABlock={_regionsEndingOnABlock} " +
                         $"methodsFullyContiguous={_methodsFullyContiguous} " +
                         $"handlerBlocksWired={_handlerBlocksWired} handlerBlocksInGraph={_handlerBlocksInGraph} " +
                         $"handlerBlocksWithIsil={_handlerBlocksWithIsil} handlerBlocksWithIl={_handlerBlocksWithIl} " +
                         $"handlerIlInstructions={_handlerIlInstructions}");
        // These counters come from the emission and recovery passes, not from this class.
        writer.WriteLine($"# clausesEmitted={ExceptionHandlerEmission.ClausesEmitted} " +
                         $"cleanupClauses={ExceptionHandlerEmission.CleanupClausesEmitted} " +
                         $"methodsWithClauses={ExceptionHandlerEmission.MethodsWithClauses} " +
                         $"rejectedNoIl={ExceptionHandlerEmission.RangesRejectedNoIl} " +
                         $"rejectedTrySplit={ExceptionHandlerEmission.RangesRejectedTrySplit} " +
                         $"rejectedHandlerSplit={ExceptionHandlerEmission.RangesRejectedHandlerSplit} " +
                         $"rejectedOverlap={ExceptionHandlerEmission.RangesRejectedOverlap} " +
                         $"rejectedHandlerFallsOut={ExceptionHandlerEmission.RangesRejectedHandlerFallsOut} " +
                         $"rejectedTryNotEntered={ExceptionHandlerEmission.RangesRejectedTryNotEntered} " +
                         $"rejectedBranchedInto={ExceptionHandlerEmission.RangesRejectedBranchedInto} " +
                         $"tryEndsPulledBack={ExceptionHandlerEmission.TryEndsPulledBackOffSpill} " +
                         $"layoutSinks={ExceptionHandlerEmission.LayoutSinks} " +
                         $"sinkSkipCovered={ExceptionHandlerEmission.SinkSkipCovered} " +
                         $"sinkSkipEscapes={ExceptionHandlerEmission.SinkSkipEscapes} " +
                         $"sinkSkipNoGain={ExceptionHandlerEmission.SinkSkipNoGain} " +
                         $"layoutSunkBlocks={ExceptionHandlerEmission.LayoutSunkBlocks} " +
                         $"retriedWithoutHandlers={AsmResolverDllOutputFormatIlRecovery.RetriedWithoutExceptionHandlers}");
        writer.WriteLine($"# layoutBlocks={_layoutBlocks} layoutBlocksExceptionOnly={_layoutBlocksExceptionOnly} " +
                         $"layoutMissed={_layoutMissed} layoutMissedExceptionOnly={_layoutMissedExceptionOnly} " +
                         $"layoutMissedLeavingExceptionOnly={_layoutMissedLeavingExceptionOnly} " +
                         $"layoutMissedBackEdge={_layoutMissedBackEdge} " +
                         $"layoutMissedBackEdgeExceptionOnly={_layoutMissedBackEdgeExceptionOnly} " +
                         $"layoutMissedForward={_layoutMissedForward} " +
                         $"layoutMissedForwardExceptionOnly={_layoutMissedForwardExceptionOnly} " +
                         $"handlerEntriesNormallyReachable={_handlerEntriesNormallyReachable} " +
                         $"handlerEntriesWalkedSeparately={_handlerEntriesWalkedSeparately}");
        writer.WriteLine($"# mergedGroups={_mergedGroups} mergedGroupsSplitInImage={_mergedGroupsSplitInImage} " +
                         $"mergedGroupsWithIl={_mergedGroupsWithIl} mergedGroupsContiguous={_mergedGroupsContiguous} " +
                         $"mergedGroupsSplitInImageContiguous={_mergedGroupsSplitInImageContiguous}");
        writer.WriteLine($"# exceptionsNamed={ExceptionHandlerEmission.ExceptionsNamed} " +
                         $"namedIntoExistingLocal={ExceptionHandlerEmission.ExceptionsNamedIntoExistingLocal} " +
                         $"fabricationsRetracted={ExceptionHandlerEmission.FabricationsRetracted} " +
                         $"clausesWithNoExceptionRead={ExceptionHandlerEmission.ClausesWithNoExceptionRead} " +
                         $"fabricationsInHandlerCode={ExceptionHandlerEmission.FabricationsInHandlerCode}");
        writer.WriteLine($"# cleanupReturnsClosed={ExceptionHandlerEmission.CleanupReturnsClosed} " +
                         $"cleanupBranchesClosed={ExceptionHandlerEmission.CleanupBranchesClosed} " +
                         $"cleanupRethrowsClosed={ExceptionHandlerEmission.CleanupRethrowsClosed} " +
                         $"cleanupGuardsRemoved={ExceptionHandlerEmission.CleanupGuardsRemoved} " +
                         $"cleanupValuesDropped={ExceptionHandlerEmission.CleanupValuesDropped} " +
                         $"cleanupValuesPopped={ExceptionHandlerEmission.CleanupValuesPopped} " +
                         $"cleanupExitsLeftOpen={ExceptionHandlerEmission.CleanupExitsLeftOpen} " +
                         $"cleanupConditionalExitsClosed={ExceptionHandlerEmission.CleanupConditionalExitsClosed} " +
                         $"cleanupHandlersClosed={ExceptionHandlerEmission.CleanupHandlersClosed} " +
                         $"cleanupHandlersStillOpen={ExceptionHandlerEmission.CleanupHandlersStillOpen} " +
                         $"tryBranchesClosed={ExceptionHandlerEmission.TryBranchesClosed} " +
                         $"tryFallthroughsClosed={ExceptionHandlerEmission.TryFallthroughsClosed} " +
                         $"tryFallthroughsLeftOpen={ExceptionHandlerEmission.TryFallthroughsLeftOpen} " +
                         $"tryExitsLeftOpen={ExceptionHandlerEmission.TryExitsLeftOpen} " +
                         $"tryTrampolines={ExceptionHandlerEmission.TryTrampolinesInserted} " +
                         $"tryConditionalExitsClosed={ExceptionHandlerEmission.TryConditionalExitsClosed} " +
                         $"tryConditionalExitsLeftOpen={ExceptionHandlerEmission.TryConditionalExitsLeftOpen} " +
                         $"tryConditionalExitsClosedBeside={ExceptionHandlerEmission.TryConditionalExitsClosedBeside} " +
                         $"tryRangesFallingIntoTrampoline={ExceptionHandlerEmission.TryRangesFallingIntoTrampoline} " +
                         $"tryRangesInsideCleanup={ExceptionHandlerEmission.TryRangesInsideCleanup} " +
                         $"tryEntryPads={ExceptionHandlerEmission.TryEntryPadsInserted} " +
                         $"tryEntriesLeftBranchedInto={ExceptionHandlerEmission.TryEntriesLeftBranchedInto} " +
                         $"protectedReturnsClosed={ExceptionHandlerEmission.ProtectedReturnsClosed} " +
                         $"protectedReturnsLeftOpen={ExceptionHandlerEmission.ProtectedReturnsLeftOpen} " +
                         $"handlerBranchesClosed={ExceptionHandlerEmission.HandlerBranchesClosed} " +
                         $"handlersExtendedOverStranded={ExceptionHandlerEmission.HandlersExtendedOverStrandedCode} " +
                         $"handlersLeftStranded={ExceptionHandlerEmission.HandlersLeftStranded}");
        // Only the 40 most frequent fabrication hints are printed.
        foreach (var (hint, count) in ExceptionHandlerEmission.FabricationsInHandlers
                     .OrderByDescending(p => p.Value).Take(40))
            writer.WriteLine($"# fabricatedInHandler {count}\t{hint}");
        // Counts of handlers whose stack state StackAnalyzer seeded from the range or from the
        // entry.
        writer.WriteLine($"# stackFromRange={StackAnalyzer.HandlersSeededFromRange} " +
                         $"stackFromEntry={StackAnalyzer.HandlersSeededFromEntry}");

        // Rows are written in ordinal order, which puts rows starting with '#' ahead of method
        // rows that start with a letter.
        foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
            writer.WriteLine(row);
    }
}
