/*
 * Turns the register operands in a method's control-flow-graph instructions into named local
 * variables, then labels the special ones. CreateAll gathers every distinct register and gives
 * each a "v{i}" local. It rewrites plain, memory base/index and address-of operands to those
 * locals and stores them in method.Locals. It then names return values, 'this', the declared
 * parameters and the method-info slot by matching entry registers (Version -1) against
 * method.ParameterOperands. Helper heuristics, based on where locals are dereferenced at non-zero
 * pointer-sized offsets, decide whether a leading injected buffer shifts those slots and which
 * trailing slot holds method info. RemoveUnused runs after CreateAll, prunes method.Locals to
 * locals seen in block use/def sets and optionally records notes about locals still lacking a
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Needs a built ControlFlowGraph and rewrites its instructions in place, so later steps see
    /// LocalVariable operands instead of registers.
    /// </summary>
    public static void CreateAll(MethodAnalysisContext method)
    {
        var instructions = method.ControlFlowGraph!.Instructions;
        var registers = new List<Register>();
        foreach (var instruction in instructions)
            registers.AddRange(GetRegisters(instruction));

        // Distinct keeps the first occurrence of each register, so numbering follows first
        // appearance: registers met as [a, b, a] become a→v0, b→v1.
        registers = registers.Distinct().ToList();

        // Exactly one local per register, so every occurrence of the same register across all
        // instructions becomes the same LocalVariable object.
        Dictionary<Register, LocalVariable> lookup = new();
        for (var i = 0; i < registers.Count; i++)
        {
            var reg = registers[i];
            lookup.Add(reg, new LocalVariable($"v{i}", reg));
        }

        foreach (var instruction in instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                var operand = instruction.Operands[i];
                if (operand is Register register)
                {
                    // A register that GetRegisters did not report would make these lookups throw
                    // KeyNotFoundException.
                    instruction.Operands[i] = lookup[register];
                }

                if (operand is MemoryOperand memOp)
                {
                    if (memOp.Base != null)
                    {
                        // Any non-null base or index is cast to Register, so they are expected to
                        // still be registers at this point.
                        memOp.Base = lookup[(Register)memOp.Base];
                    }

                    if (memOp.Index != null)
                    {
                        memOp.Index = lookup[(Register)memOp.Index];
                    }

                    // The operand is stored back so the list holds the memory operand with its
                    // rewritten base and index.
                    instruction.Operands[i] = memOp;
                }

                if (operand is AddressOfOperand addressOfOperand && addressOfOperand.Value is Register addrReg)
                {
                    addressOfOperand.Value = lookup[addrReg];
                }
            }
        }

        // This holds every register local, used or not; RemoveUnused prunes the unreferenced ones
        // later.
        method.Locals = lookup.Select(kv => kv.Value).ToList();

        var returnIndex = 0;
        //Rename return variables
        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];
            // Only single-operand returns count, numbered from 1 in instruction order. Two such
            // returns of different locals give returnVal1 and returnVal2. A local returned twice
            // keeps the later name.
            if (instruction.OpCode == OpCode.Return && instruction.Operands.Count == 1)
            {
                // The cast relies on the operand rewrite above having turned the returned register
                // into a local.
                var local = (LocalVariable)instruction.Sources[0];
                local.Name = $"returnVal{returnIndex + 1}";
                local.IsReturn = true;
                returnIndex++;
            }
        }

        //Get parameter locals
        var parameterLocals = new List<LocalVariable>();

        //Indexes into parameterOperands are offset by 1 if an oversized structure or a generic buffer is returned via a leading injected param, and by 1 more if we weren't static (for 'this').
        var injectedPrecedingParameterCount =
            X64CallingConventionResolver.IsReturningAnOversizedStructure(method) || TakesLeadingGenericReturnBuffer(method, instructions) ? 1 : 0;

        // Example: an instance method returning an oversized struct has injected 1 and leading 2
        // (buffer, then this). A static method with no buffer has 0.
        var leadingParameterOperands = !method.IsStatic ? injectedPrecedingParameterCount + 1 : injectedPrecedingParameterCount;

        // 'this' sits right after any injected buffer. Only an entry local (register Version -1)
        // is accepted. If none exists, a warning is recorded instead of failing.
        if (!method.IsStatic && method.Locals.Count > 0 && method.ParameterOperands.Count > 0)
        {
            //Tag 'this' as first argument for instance calls
            var thisOperand = (Register)method.ParameterOperands[injectedPrecedingParameterCount];
            var thisLocal = method.Locals.FirstOrDefault(l => l.Register.Number == thisOperand.Number && l.Register.Version == -1);
            if (thisLocal != null)
            {
                thisLocal.Name = "this";
                thisLocal.IsThis = true;
                parameterLocals.Add(thisLocal);
            }
            else
                method.AddWarning($"'this' local not found (operand: {thisOperand})");
        }

        // Operands left over after the leading ones and the declared parameters. Example: an
        // instance method with no buffer, 2 parameters and 4 operands gives 4-1-2=1, so a
        // method-info slot is assumed. Zero or a negative count means no slot.
        var trailingSlotCount = method.ParameterOperands.Count - leadingParameterOperands - method.Parameters.Count;
        var methodInfoSlotInjected = trailingSlotCount > 0;
        // The search starts from the last operand. With exactly two trailing slots it may step
        // back one.
        var methodInfoIndex = ResolveMethodInfoIndex(method, instructions, method.ParameterOperands.Count - 1, trailingSlotCount);

        for (var i = 0; i < method.Parameters.Count; i++)
        {
            var operandIndex = i + leadingParameterOperands;
            // Stops at the method-info slot so it is never named as a parameter. Without an
            // injected slot, methodInfoIndex is ignored.
            if (methodInfoSlotInjected && operandIndex == methodInfoIndex)
                break;

            // Guards against fewer operands than declared parameters.
            if (operandIndex >= method.ParameterOperands.Count)
                break;

            // A parameter whose operand is not a Register gets no local.
            if (method.ParameterOperands[operandIndex] is Register register)
            {
                var local = method.Locals.FirstOrDefault(l => l.Register.Number == register.Number && l.Register.Version == -1);
                if (local is null)
                {
                    //Snapshot register
                    local = new LocalVariable($"v{method.Locals.Count}", register.Copy());
                    // A parameter register that no instruction used still gets a local, numbered
                    // after the existing ones, so every register parameter is named.
                    method.Locals.Add(local);
                }

                local.Name = method.Parameters[i].ParameterName;
                local.ParameterIndex = i;
                parameterLocals.Add(local);
            }
        }

        if (methodInfoSlotInjected)
        {
            // If no entry local reads this register, the slot is left unmarked.
            var methodInfoRegister = (Register)method.ParameterOperands[methodInfoIndex];
            var local = method.Locals.FirstOrDefault(l => l.Register.Number == methodInfoRegister.Number && l.Register.Version == -1);

            if (local != null)
            {
                local.Name = "methodInfo";
                local.IsMethodInfo = true;
                parameterLocals.Add(local);
            }
        }

        // Order is 'this', then declared parameters in order, then methodInfo.
        method.ParameterLocals = parameterLocals;
    }

    /// <summary>
    /// Whether an instance method returning through a generic return buffer takes that buffer in the
    /// leading injected parameter, ahead of `this`.
    /// </summary>
    private static bool TakesLeadingGenericReturnBuffer(MethodAnalysisContext method, List<Instruction> instructions)
    {
        // Only instance methods that use a generic return buffer qualify.
        if (method.IsStatic || !X64CallingConventionResolver.UsesGenericReturnBuffer(method))
            return false;

        // Needs room for buffer, this, every parameter and a trailing slot: with 2 parameters, at
        // least 5 operands. This also keeps indexes 0 and 1 in range below.
        if (method.ParameterOperands.Count < method.Parameters.Count + 3)
            return false;

        // Slot 0 is 'this' in the usual layout, slot 1 is 'this' when a buffer leads, and the last
        // slot is the trailing one. Either heuristic alone is enough.
        var assumedThis = FindEntryLocal(method, 0);
        var actualThis = FindEntryLocal(method, 1);
        var trailingSlot = FindEntryLocal(method, method.ParameterOperands.Count - 1);

        return BufferOccupiesLeadingSlot(assumedThis, actualThis, trailingSlot, instructions, method.AppContext.Binary.PointerSizeBytes)
            || BufferIsFilledWholeAndReturned(assumedThis, actualThis, instructions, method.AppContext.Binary.PointerSizeBytes);
    }

    /// <summary>
    /// Whether the trailing slot and the actual `this` are both dereferenced at a non-zero offset,
    /// while the assumed `this` is not.
    /// </summary>
    internal static bool BufferOccupiesLeadingSlot(LocalVariable? assumedThis, LocalVariable? actualThis,
        LocalVariable? trailingSlot, List<Instruction> instructions, int pointerSize)
    {
        // Null checks come first, so the scans only run on locals that exist. A missing assumed
        // 'this' counts as not dereferenced.
        return trailingSlot != null
            && IsDereferencedAtOffset(trailingSlot, instructions, pointerSize)
            && actualThis != null
            && IsDereferencedAtOffset(actualThis, instructions, pointerSize)
            && (assumedThis == null || !IsDereferencedAtOffset(assumedThis, instructions, pointerSize));
    }

    /// <summary>
    /// Treats slot 0 as an output buffer when its accesses are only stores that begin at offset 0
    /// and reach beyond one pointer, the actual 'this' is used as a memory base, and the buffer is
    /// returned.
    /// </summary>
    internal static bool BufferIsFilledWholeAndReturned(LocalVariable? assumedThis, LocalVariable? actualThis, List<Instruction> instructions, int pointerSize)
    {
        if (assumedThis == null || actualThis == null)
            return false;

        // Covers the buffer local and any single-assignment copies made from it.
        var buffer = SingleAssignmentCopiesOf(assumedThis, instructions);

        var hasFirstWord = false;
        long written = 0;
        var reducesActualThis = false;

        foreach (var instruction in instructions)
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                // Only plain base+addend operands are considered. Indexed or scaled ones are
                // skipped.
                if (instruction.Operands[i] is not MemoryOperand memory || memory.Index != null || memory.Scale != 0)
                    continue;

                // The first operand of a move is its destination, so this marks a store.
                var storesThroughCopy = i == 0 && instruction.OpCode == OpCode.Move;

                if (memory.Base is LocalVariable baseVariable && buffer.Contains(baseVariable))
                {
                    // Any read through the buffer or a copy disqualifies it at once.
                    if (!storesThroughCopy)
                        return false;

                    hasFirstWord |= memory.Addend == 0;

                    // Tracks the furthest byte end of any store. Example: 8-byte stores at addends
                    // 0 and 8 with pointerSize 8 give written 16 > 8 and hasFirstWord true.
                    if (memory.Addend >= 0)
                        written = Math.Max(written, memory.Addend + memory.ValueSize);
                }
                else if (!storesThroughCopy && memory.Base == actualThis)
                {
                    // Any non-store memory access based on the actual 'this' sets this flag.
                    reducesActualThis = true;
                }
            }
        }

        // The cheap flags are tested before IsHandedBack scans the instructions again.
        return hasFirstWord && written > pointerSize && reducesActualThis && IsHandedBack(buffer, instructions);
    }

    /// <summary>
    /// The variables that are assigned, only the once, from the one which is known to be the buffer.
    /// </summary>
    private static HashSet<LocalVariable> SingleAssignmentCopiesOf(LocalVariable root, List<Instruction> instructions)
    {
        // Counts how many instructions name each local as their Destination.
        var assignments = new Dictionary<LocalVariable, int>();

        foreach (var instruction in instructions)
        {
            if (instruction.Destination is LocalVariable assigned)
                assignments[assigned] = assignments.GetValueOrDefault(assigned) + 1;
        }

        var known = new HashSet<LocalVariable> { root };
        var grew = true;

        // Repeats passes until nothing new is added, so copy chains are found whatever their
        // instruction order. Example: v3 = v0 and v5 = v3, each assigned once, gives {v0, v3, v5}.
        // A local assigned twice is never added.
        while (grew)
        {
            grew = false;

            foreach (var instruction in instructions)
            {
                if (instruction.OpCode != OpCode.Move || instruction.Operands.Count != 2 || instruction.Operands[0] is not LocalVariable target)
                    continue;

                // Null when the source is not a local, such as a constant or memory operand.
                var moved = instruction.Operands[1] as LocalVariable;

                if (moved != null && assignments.GetValueOrDefault(target) == 1 && known.Contains(moved))
                    grew |= known.Add(target);
            }
        }

        return known;
    }

    /// <summary>
    /// Whether a return hands back the buffer, or a variable moved straight from it.
    /// </summary>
    private static bool IsHandedBack(HashSet<LocalVariable> buffer, List<Instruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode != OpCode.Return || instruction.Operands.Count != 1)
                continue;

            // Returns of non-locals are ignored.
            if (instruction.Operands[0] is not LocalVariable returned)
                continue;

            if (buffer.Contains(returned))
                return true;

            // Also accepts a returned local that any move copies from the buffer set, even if that
            // local is assigned more than once.
            foreach (var move in instructions)
            {
                if (move.OpCode == OpCode.Move && move.Operands.Count == 2 && move.Operands[0] == returned && move.Operands[1] is LocalVariable source && buffer.Contains(source))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With two trailing slots, the MethodInfo slot is the earlier of them when that one, rather than
    /// the last, is dereferenced at a non-zero offset.
    /// </summary>
    private static int ResolveMethodInfoIndex(MethodAnalysisContext method, List<Instruction> instructions, int methodInfoIndex, int trailingSlotCount)
    {
        // Only exactly two trailing slots are reconsidered. The index check keeps methodInfoIndex
        // - 1 non-negative.
        if (trailingSlotCount != 2 || methodInfoIndex < 1)
            return methodInfoIndex;

        // Assumed is the last slot and candidate is the one before it.
        if (!UsesEarlierMethodInfoSlot(FindEntryLocal(method, methodInfoIndex), FindEntryLocal(method, methodInfoIndex - 1), instructions, method.AppContext.Binary.PointerSizeBytes))
            return methodInfoIndex;

        return methodInfoIndex - 1;
    }

    /// <summary>
    /// The method info pointer is dereferenced at a non-zero, pointer-sized offset. The candidate slot
    /// is taken when it is dereferenced that way and the assumed slot is not.
    /// </summary>
    internal static bool UsesEarlierMethodInfoSlot(LocalVariable? assumed, LocalVariable? candidate, List<Instruction> instructions, int pointerSize)
    {
        return candidate != null
            && IsDereferencedAtOffset(candidate, instructions, pointerSize)
            && (assumed == null || !IsDereferencedAtOffset(assumed, instructions, pointerSize));
    }

    /// <summary>
    /// Returns null when the operand is not a register or no local holds that register at Version
    /// -1. The index must be within ParameterOperands.
    /// </summary>
    private static LocalVariable? FindEntryLocal(MethodAnalysisContext method, int parameterOperandIndex)
    {
        Register register;

        if (method.ParameterOperands[parameterOperandIndex] is Register operand)
            register = operand;
        else
            return null;

        return method.Locals.FirstOrDefault(l => l.Register.Number == register.Number && l.Register.Version == -1);
    }

    private static bool IsDereferencedAtOffset(LocalVariable local, List<Instruction> instructions, int pointerSize)
    {
        foreach (var instruction in instructions)
        {
            // A plain move which targets one is the base being forged rather than
            // being dereferenced, and must not settle the question by itself.
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (i == 0 && instruction.OpCode == OpCode.Move)
                    continue;

                if (instruction.Operands[i] is not MemoryOperand memory)
                    continue;

                // Matches only a pointer-sized access at a non-zero addend with no index or scale.
                // With pointerSize 8, an 8-byte [v2+0x18] counts, but [v2+0] or a 4-byte access
                // does not.
                if (memory.Index == null && memory.Scale == 0 && memory.Addend != 0 && memory.ValueSize == pointerSize && memory.Base == local)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the use/def lists before reading them, so changes made since CreateAll are seen.
    /// </summary>
    public static void RemoveUnused(MethodAnalysisContext method)
    {
        var cfg = method.ControlFlowGraph!;
        cfg.BuildUseDefLists();

        // Keeps any local found in any block's Use or Def. The rest are removed from Locals.
        var referenced = new HashSet<object>();

        foreach (var block in cfg.Blocks)
        {
            foreach (var use in block.Use)
                referenced.Add(use);

            foreach (var def in block.Def)
                referenced.Add(def);
        }

        method.Locals.RemoveAll(local => !referenced.Contains(local));

        // Runs after pruning, so only surviving locals are reported.
        if (LayoutProbe.Enabled)
            ProbeUntypedLocals(method);
    }

    /// <summary>
    /// Probe-only accounting of locals left without a datatype.
    /// </summary>
    private static void ProbeUntypedLocals(MethodAnalysisContext method)
    {
        var definitions = new Dictionary<LocalVariable, List<Instruction>>();
        var memoryBases = new HashSet<LocalVariable>();
        var referencedLocals = new HashSet<LocalVariable>();
        var addressTaken = new HashSet<LocalVariable>();

        // Every instruction which reads a local.
        var reads = new Dictionary<LocalVariable, List<Instruction>>();

        // An instruction reached through a block but absent from this list counts as unreachable
        // below.
        var reachable = new HashSet<Instruction>(method.ControlFlowGraph!.Instructions);

        foreach (var block in method.ControlFlowGraph.Blocks)
        {
            foreach (var instruction in block.Instructions)
            {
                var firstOperand = instruction.Operands.Count > 0 ? instruction.Operands[0] : null;

                // The first operand counts as a definition for every opcode, not only moves.
                if (firstOperand is LocalVariable written)
                    AddDefinition(written, instruction);

                // Destination is added as well unless it is that same first operand, so one
                // instruction does not define a local twice.
                if (instruction.Destination is LocalVariable defined && defined != firstOperand)
                    AddDefinition(defined, instruction);

                for (var i = 0; i < instruction.Operands.Count; i++)
                {
                    var operand = instruction.Operands[i];

                    // The first operand of a move is a write rather than a read.
                    if (operand is LocalVariable local)
                    {
                        // A non-move's first operand is therefore both a definition and a read.
                        if (!(i == 0 && instruction.OpCode == OpCode.Move))
                        {
                            referencedLocals.Add(local);
                            AddRead(local, instruction);
                        }
                    }
                    else if (operand is MemoryOperand memory)
                    {
                        // A memory base counts as read even when the memory operand is a store
                        // destination.
                        if (memory.Base is LocalVariable dereferenced)
                        {
                            referencedLocals.Add(dereferenced);
                            memoryBases.Add(dereferenced);
                            AddRead(dereferenced, instruction);
                        }

                        if (memory.Index is LocalVariable indexed)
                        {
                            referencedLocals.Add(indexed);
                            AddRead(indexed, instruction);
                        }
                    }
                    else if (operand is AddressOfOperand addressOf && addressOf.Value is LocalVariable taken)
                    {
                        referencedLocals.Add(taken);
                        addressTaken.Add(taken);
                        AddRead(taken, instruction);
                    }
                }
            }
        }

        foreach (var local in method.Locals)
        {
            if (local.Type != null)
                continue;

            // A local that is never defined and only read by calls that pass it after their
            // leading operands is noted as a dropped call argument, not as untyped.
            if (!definitions.ContainsKey(local) && reads.TryGetValue(local, out var uses) && uses.Count > 0 && uses.TrueForAll(u => IsDroppedCallArgument(u, local)))
            {
                LayoutProbe.RecordNote("inertlocal", new[] { "droppedCallArg", method.DeclaringType?.Name ?? "-", method.Name!, local.Name ?? "-" });
            }
            else
            {
                string classification;

                // Checked in priority order: the method-info flag, then parameter membership, then
                // whether any definition exists.
                if (local.IsMethodInfo)
                    classification = "methodInfo";
                else if (method.ParameterLocals.Contains(local))
                    classification = "parameterLocal";
                else if (!definitions.TryGetValue(local, out var defs))
                {
                    // Register names starting with "stack" are put in the stack domain. All others
                    // are "reg".
                    var domain = local.Register.Name?.StartsWith("stack", StringComparison.Ordinal) == true ? "stack" : "reg";

                    // Example: a never-defined register local used only as a memory base, not
                    // address-taken, with no injections, gives "nodef|reg|memBase|-|<name>|".
                    var role = !referencedLocals.Contains(local) ? "unread" : memoryBases.Contains(local) ? "memBase" : "read";
                    var taken = addressTaken.Contains(local) ? "&taken" : "-";
                    // The distinct Injection values of the reading instructions, ordinally sorted
                    // and comma-joined. The result is empty when nothing reads the local.
                    var injection = string.Join(",", (reads.TryGetValue(local, out var uses1) ? uses1 : []).Select(u => u.Injection).Distinct().OrderBy(u => u, StringComparer.Ordinal));
                    classification = $"nodef|{domain}|{role}|{taken}|{local.Register.Name}|{injection}";

                    // Prefixed "unreachable|" when every read lies outside the graph's instruction
                    // list.
                    if (reads.TryGetValue(local, out var uses2) && uses2.Count > 0 && uses2.TrueForAll(u => !reachable.Contains(u)))
                        classification = "unreachable|" + classification;
                }
                else
                {
                    // With a single distinct Operation, that string is the classification. Two
                    // give "multidef(2):a;b".
                    var operations = definitions[local].Select(d => d.Operation!).Distinct().OrderBy(o => o, StringComparer.Ordinal).ToList();
                    classification = operations.Count == 1 ? operations[0] : $"multidef({operations.Count}):{string.Join(";", operations)}";

                    if (definitions[local].TrueForAll(d => !reachable.Contains(d)))
                        classification = "unreachable|" + classification;
                }

                var readInjections = string.Join(",", (reads.TryGetValue(local, out var uses3) ? uses3 : []).Select(u => u.Injection).Distinct().OrderBy(u => u, StringComparer.Ordinal));

                LayoutProbe.RecordNote("untypedlocal", new[]
                {
                    classification, method.DeclaringType?.Name ?? "-",
                    method.Name!, local.Name ?? "-",
                    readInjections.Length == 0 ? "<none>" : readInjections, local.Register.Name ?? "-"
                });
            }
        }

        // Ends the method before the local functions, which share the dictionaries above through
        // closure.
        return;

        void AddRead(LocalVariable local, Instruction instruction)
        {
            if (!reads.TryGetValue(local, out var collected))
                reads[local] = collected = [];

            collected.Add(instruction);
        }

        void AddDefinition(LocalVariable local, Instruction instruction)
        {
            if (!definitions.TryGetValue(local, out var collected))
                definitions[local] = collected = [];

            collected.Add(instruction);
        }
    }

    /// <summary>
    /// Whether the instruction is a call which reads the local only past its leading operands.
    /// </summary>
    private static bool IsDroppedCallArgument(Instruction instruction, LocalVariable local)
    {
        // Only Call, IndirectCall and CallVoid qualify.
        if (instruction.OpCode != OpCode.Call && instruction.OpCode != OpCode.IndirectCall && instruction.OpCode != OpCode.CallVoid)
            return false;

        if (instruction.Operands.Count <= 0)
            return false;

        // Rejects direct calls whose first operand is not numeric and indirect calls whose first
        // operand is a MethodAnalysisContext.
        if (instruction.OpCode is OpCode.Call or OpCode.CallVoid && !instruction.Operands[0].IsNumeric()
            || instruction.OpCode == OpCode.IndirectCall && instruction.Operands[0] is MethodAnalysisContext)
            return false;

        // CallVoid has one leading operand and the others two. Example: a Call with operands [x,
        // v3, v7] gives true for v7 and false for v3.
        var receiverOperands = instruction.OpCode == OpCode.CallVoid ? 1 : 2;

        for (var i = 0; i < receiverOperands && i < instruction.Operands.Count; i++)
        {
            if (instruction.Operands[i] == local)
                return false;
        }

        return true;
    }
}
