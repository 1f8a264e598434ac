using System.Collections.Generic;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.InstructionSets;

/// <summary>
/// Recovers x86 compiler jump tables by tracking where values come from instead of following every control transfer.
/// </summary>
/// <remarks>
/// The tracked operations are deliberately small. lea and mov preserve or synthesise addresses and copy origins,
/// cmp followed by ja or jae, and and, record upper bounds for the tested origin, movzx and movsx recognise byte-coded selectors,
/// and mov or movsxd from [base+origin*4] recognise offset tables. The later jump supplies a target list only if every entry
/// is within that known bound and names a decoded block start.
/// </remarks>
internal static partial class X86JumpTables
{
    private const int MaxCases = 4096;
    private const ulong NoDefaultArm = 0UL;

    /// <summary>
    /// The dispatch table recovered for one jump.
    /// </summary>
    internal sealed class Dispatch(string indexRegister, ulong[] targets, ulong defaultTarget)
    {
        /// <summary>
        /// The register used to choose the case for each execution of the jump.
        /// </summary>
        public readonly string IndexRegister = indexRegister;

        /// <summary>
        /// The case target for each selector value.
        /// </summary>
        public readonly ulong[] Targets = targets;

        /// <summary>
        /// The block used by an out-of-range selector.
        /// </summary>
        public readonly ulong DefaultTarget = defaultTarget;
    }

    /// <summary>
    /// The tables recoverable from one instruction block.
    /// </summary>
    internal sealed class Recovery
    {
        /// <summary>
        /// Dispatch tables keyed by the address of their indirect jump.
        /// </summary>
        public readonly Dictionary<ulong, Dispatch> Dispatches = [];

        /// <summary>
        /// Instructions consumed by a relative table dispatch.
        /// </summary>
        public readonly HashSet<ulong> Suppressed = [];
    }

    /// <summary>
    /// Tracks one instruction's effect on the table state and recognises a jump through a table.
    /// </summary>
    private static bool TryRecognise(Instruction instruction,
        (Value Origin, ulong Bound, bool Known) compare,
        State state, HashSet<ulong> starts, MethodAnalysisContext context, ref Recovery? recovery,
        ref (Value Origin, ulong Bound, bool Known) pendingCompare)
    {
        switch (instruction.Mnemonic)
        {
            // Record the symbolic origin and compared constant for a later unsigned jcc.
            case Mnemonic.Cmp when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind.IsImmediate():
                pendingCompare = (state.ValueOf(instruction.Op0Register.GetFullRegister()),
                    instruction.GetImmediate(1), true);
                return true;
            // Convert an unsigned comparison into an origin-specific upper bound; the taken branch is the default arm.
            case Mnemonic.Ja when compare.Known && IsNearBranch(instruction):
                if (compare.Bound < MaxCases)
                    state.Bounds[compare.Origin] = new Bound((int)compare.Bound + 1, instruction.NearBranchTarget);
                return true;
            case Mnemonic.Jae when compare.Known && IsNearBranch(instruction):
                if (compare.Bound > 0 && compare.Bound <= MaxCases)
                    state.Bounds[compare.Origin] = new Bound((int)compare.Bound, instruction.NearBranchTarget);
                return true;
            // Convert a low-bit mask into the count of valid cases.
            case Mnemonic.And when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind.IsImmediate():
                {
                    if (instruction.Op0Register.GetInfo().Size < 4)
                        return false;
                    ulong mask = instruction.GetImmediate(1);
                    Register destination = instruction.Op0Register.GetFullRegister();
                    state.Forget(destination);
                    if (mask > 0 && mask < MaxCases && (mask & (mask + 1)) == 0)
                        state.Bounds[state.ValueOf(destination)] = new Bound((int)mask + 1, NoDefaultArm);
                    return true;
                }
            // Sign extensions of the accumulator keep its origin but end any table state held in it.
            case Mnemonic.Cbw or Mnemonic.Cdqe or Mnemonic.Cwde:
                state.Redefine(Register.RAX);
                return true;
            // An absolute or IP-relative address becomes a constant; base plus displacement preserves the origin.
            case Mnemonic.Lea when instruction.Op0Kind == OpKind.Register:
                {
                    Register addressDestination = instruction.Op0Register.GetFullRegister();
                    if (TryGetAddressConstant(instruction, out ulong address))
                    {
                        state.Forget(addressDestination);
                        state.Constants[addressDestination] = address;
                        return true;
                    }
                    if (instruction.MemoryBase == Register.None || instruction.MemoryIndex != Register.None ||
                        instruction.IsIPRelativeMemoryOperand)
                        return false;
                    Value previous = state.ValueOf(instruction.MemoryBase.GetFullRegister());
                    Value loaded = previous with { Addend = previous.Addend + (long)instruction.MemoryDisplacement64 };
                    state.Forget(addressDestination);
                    state.Values[addressDestination] = loaded;
                    return true;
                }
            // Inc/dec by one adjusts only that origin's addend.
            case Mnemonic.Inc or Mnemonic.Dec when instruction.Op0Kind == OpKind.Register:
                {
                    Register stepped = instruction.Op0Register.GetFullRegister();
                    Value current = state.ValueOf(stepped);
                    Value next = current with
                    {
                        Addend = current.Addend + (instruction.Mnemonic == Mnemonic.Inc ? 1 : -1),
                    };
                    state.Forget(stepped);
                    state.Values[stepped] = next;
                    return true;
                }
            // Add/sub by a constant adjusts only that origin's addend.
            case Mnemonic.Add or Mnemonic.Sub when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind.IsImmediate():
                {
                    Register tableBase = instruction.Op0Register.GetFullRegister();
                    Value before = state.ValueOf(tableBase);
                    long immediate = (long)instruction.GetImmediate(1);
                    Value shifted = before with
                    {
                        Addend = before.Addend + (instruction.Mnemonic == Mnemonic.Sub ? -immediate : immediate),
                    };
                    state.Forget(tableBase);
                    state.Values[tableBase] = shifted;
                    return true;
                }
            // Rebase: add a constant base register to the entry that was just loaded.
            case Mnemonic.Add when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                {
                    Register destination = instruction.Op0Register.GetFullRegister();
                    Register source = instruction.Op1Register.GetFullRegister();
                    if (!state.EntryLoads.TryGetValue(destination, out EntryLoad pending) ||
                        !state.Constants.TryGetValue(source, out ulong rebase))
                        return false;
                    List<ulong> rebasedSites = state.Sites.TryGetValue(destination, out List<ulong>? existing) ? new List<ulong>(existing) : [];
                    rebasedSites.Add(instruction.IP);
                    state.Forget(destination);
                    state.DispatchAddresses[destination] = new DispatchAddress(pending, rebase);
                    state.Sites[destination] = rebasedSites;
                    return true;
                }
            // Register to register moves copy the origin, and a full-width constant with it.
            case Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx
                when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                {
                    Register origin = instruction.Op0Register.GetFullRegister();
                    Register sourceRegister = instruction.Op1Register.GetFullRegister();
                    Value transferred = state.ValueOf(sourceRegister);
                    bool copied = state.Constants.TryGetValue(sourceRegister, out ulong constantValue) && instruction.Op1Register.GetInfo().Size == 8;
                    state.Forget(origin);
                    state.Values[origin] = transferred;
                    if (copied)
                        state.Constants[origin] = constantValue;
                    return true;
                }
            case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind.IsImmediate() &&
                                   instruction.Op0Register.GetInfo().Size >= 4:
                {
                    Register constantDestination = instruction.Op0Register.GetFullRegister();
                    state.Forget(constantDestination);
                    state.Constants[constantDestination] = instruction.GetImmediate(1);
                    return true;
                }
            // Byte-table selector indexed by a bounded origin.
            case Mnemonic.Movsx or Mnemonic.Movzx:
                {
                    if (instruction.Op0Kind != OpKind.Register || instruction.Op1Kind != OpKind.Memory ||
                        instruction.MemorySize.GetSize() != 1 || !TryGetIndexedTable(instruction, state, 1, out ulong byteTable, out Register byteOrigin))
                        return false;
                    if (!state.Bounds.TryGetValue(state.ValueOf(byteOrigin), out Bound byteBound))
                        return false;
                    Register byteIndex = instruction.Op0Register.GetFullRegister();
                    state.Forget(byteIndex);
                    state.ByteIndices[byteIndex] = new ByteIndex(byteTable, byteOrigin, byteBound);
                    state.Sites[byteIndex] = [instruction.IP];
                    return true;
                }
            // Unsigned/signed dword entry load. A preceding byte selector creates a nested table.
            case Mnemonic.Mov or Mnemonic.Movsxd:
                {
                    if (instruction.Op0Kind != OpKind.Register || instruction.Op1Kind != OpKind.Memory ||
                        instruction.MemorySize.GetSize() != 4 || !TryGetIndexedTable(instruction, state, 4, out ulong entryTable, out Register entryIndex))
                        return false;
                    bool signed = instruction.Mnemonic == Mnemonic.Movsxd;
                    List<ulong> sites = [instruction.IP];
                    if (state.ByteIndices.TryGetValue(entryIndex, out ByteIndex byteSelector))
                    {
                        EntryLoad load = new(entryTable, byteSelector.OuterIndex, byteSelector.Bound, signed,
                            byteSelector.TableAddress, true);
                        if (state.Sites.TryGetValue(entryIndex, out List<ulong>? byteSites))
                            sites.AddRange(byteSites);
                        Register tableIndex = instruction.Op0Register.GetFullRegister();
                        state.Forget(tableIndex);
                        state.EntryLoads[tableIndex] = load;
                        state.Sites[tableIndex] = sites;
                        return true;
                    }
                    if (!state.Bounds.TryGetValue(state.ValueOf(entryIndex), out Bound entryBound))
                        return false;
                    EntryLoad simpleLoad = new(entryTable, entryIndex, entryBound, signed, 0, false);
                    Register loadedIndex = instruction.Op0Register.GetFullRegister();
                    state.Forget(loadedIndex);
                    state.EntryLoads[loadedIndex] = simpleLoad;
                    state.Sites[loadedIndex] = sites;
                    return true;
                }
            // A jump through a rebased entry uses a relative table; a jump through [base+origin*scale] uses an absolute one.
            case Mnemonic.Jmp:
                {
                    if (instruction.Op0Kind == OpKind.Register &&
                        state.DispatchAddresses.TryGetValue(instruction.Op0Register.GetFullRegister(), out DispatchAddress dispatchAddress))
                    {
                        Dispatch? relative = BuildRelative(dispatchAddress, context, starts);
                        if (relative is null)
                            return false;
                        (recovery ??= new Recovery()).Dispatches[instruction.IP] = relative;
                        if (state.Sites.TryGetValue(instruction.Op0Register.GetFullRegister(), out List<ulong>? consumed))
                            recovery.Suppressed.UnionWith(consumed);
                        return true;
                    }
                    if (instruction.Op0Kind != OpKind.Memory ||
                        !TryGetIndexedTable(instruction, state, context.AppContext.Binary.PointerSizeBytes, out ulong table, out Register index))
                        return false;
                    if (!state.Bounds.TryGetValue(state.ValueOf(index), out Bound arrayBound))
                        return false;
                    Dispatch? absolute = BuildAbsolute(table, index, arrayBound, context, starts);
                    if (absolute is null)
                        return false;
                    (recovery ??= new Recovery()).Dispatches[instruction.IP] = absolute;
                    return true;
                }
            default:
                return false;
        }
    }

    private static bool IsNearBranch(Instruction instruction) => instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64;

    /// <summary>
    /// Reads an IP-relative or absolute, non-zero memory operand as an address constant.
    /// </summary>
    private static bool TryGetAddressConstant(Instruction instruction, out ulong value)
    {
        if (instruction.IsIPRelativeMemoryOperand)
        {
            value = instruction.IPRelativeMemoryAddress;
            return true;
        }

        if (instruction.Op1Kind == OpKind.Memory && instruction.MemoryBase == Register.None && instruction.MemoryIndex == Register.None)
        {
            value = instruction.MemoryDisplacement64;
            return value != 0;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Recognises a scaled table access indexed by a register, either at an absolute displacement or from a base holding a known constant.
    /// </summary>
    private static bool TryGetIndexedTable(Instruction instruction, State state, int scale, out ulong table, out Register index)
    {
        table = 0;
        index = Register.None;
        if (instruction.MemoryIndex == Register.None || instruction.MemoryIndexScale != scale)
            return false;
        ulong displacement = instruction.MemoryDisplacement64;
        if (instruction.MemoryBase == Register.None)
        {
            table = displacement;
            index = instruction.MemoryIndex.GetFullRegister();
            return table != 0;
        }
        if (!state.Constants.TryGetValue(instruction.MemoryBase.GetFullRegister(), out ulong poolBase))
            return false;
        table = poolBase + displacement;
        index = instruction.MemoryIndex.GetFullRegister();
        return true;
    }

    /// <summary>
    /// Reads a table of 32-bit offsets, optionally selected through a byte table, and adds the rebase constant to each entry.
    /// </summary>
    private static Dispatch? BuildRelative(DispatchAddress dispatch, MethodAnalysisContext context,
        HashSet<ulong> starts)
    {
        Bound bound = dispatch.Load.Bound;
        if (bound.Count is < 1 or > MaxCases)
            return null;
        Il2CppBinary binary = context.AppContext.Binary;
        ulong[] targets = new ulong[bound.Count];
        for (int i = 0; i < bound.Count; i++)
        {
            ulong entry = (ulong)i;
            if (dispatch.Load.HasByteTable)
            {
                if (!TryReadByte(binary, dispatch.Load.ByteTableAddress + entry, out byte selector))
                    return null;
                entry = selector;
            }

            if (!TryReadUInt32(binary, dispatch.Load.TableAddress + entry * 4ul, out uint offset))
                return null;

            ulong target = dispatch.Load.Signed ? dispatch.Bias + (ulong)(int)offset : dispatch.Bias + offset;

            if (!starts.Contains(target))
                return null;

            targets[i] = target;
        }

        return Finish(dispatch.Load.Index, targets, bound, starts);
    }

    /// <summary>
    /// Reads a table of absolute pointers and admits it only if every entry names a known block start.
    /// </summary>
    private static Dispatch? BuildAbsolute(ulong table, Register index, Bound bound, MethodAnalysisContext context,
        HashSet<ulong> starts)
    {
        if (bound.Count is < 1 or > MaxCases)
            return null;
        Il2CppBinary binary = context.AppContext.Binary;
        int width = binary.PointerSizeBytes;
        ulong[] targets = new ulong[bound.Count];
        for (int i = 0; i < bound.Count; i++)
        {
            if (!TryReadPointer(binary, table + (ulong)(i * width), out ulong target))
                return null;

            if (!starts.Contains(target))
                return null;

            targets[i] = target;
        }

        return Finish(index, targets, bound, starts);
    }

    /// <summary>
    /// Requires at least one case, a known index register and a default target that starts a block.
    /// </summary>
    private static Dispatch? Finish(Register index, ulong[] targets, Bound bound, HashSet<ulong> starts)
    {
        if (targets.Length == 0 || index == Register.None)
            return null;
        ulong defaultTarget = bound.DefaultTarget == NoDefaultArm ? targets[0] : bound.DefaultTarget;
        return starts.Contains(defaultTarget) ? new Dispatch(X86Utils.GetRegisterName(index), targets, defaultTarget) : null;
    }

    /// <summary>
    /// Reads one byte at a virtual address by translating it into its file address.
    /// </summary>
    private static bool TryReadByte(Il2CppBinary binary, ulong virtualAddress, out byte value)
    {
        value = 0;
        if (!binary.TryMapVirtualAddressToRaw(virtualAddress, out long raw) ||
            raw < 0 || raw >= binary.RawLength)
            return false;
        value = binary.GetByteAtRawAddress((ulong)raw);
        return true;
    }

    private static bool TryReadUInt32(Il2CppBinary binary, ulong virtualAddress, out uint value)
    {
        value = 0;

        for (int i = 0; i < 4; i++)
        {
            if (!TryReadByte(binary, virtualAddress + (ulong)i, out byte part))
                return false;
            value |= (uint)part << (i * 8);
        }

        return true;
    }

    private static bool TryReadPointer(Il2CppBinary binary, ulong virtualAddress, out ulong value)
    {
        value = 0;

        for (int i = 0; i < binary.PointerSizeBytes; i++)
        {
            if (!TryReadByte(binary, virtualAddress + (ulong)i, out byte part))
                return false;
            value |= (ulong)part << (i * 8);
        }

        return true;
    }

    /// <summary>
    /// A register origin: the register and its write generation, plus a constant added since.
    /// </summary>
    private readonly record struct Value(Register Base, int Generation, long Addend);

    /// <summary>
    /// Unsigned range facts tied to a symbolic origin rather than to the volatile register spelling.
    /// </summary>
    private readonly record struct Bound(int Count, ulong DefaultTarget);

    /// <summary>
    /// A byte loaded from a table indexed by a bounded outer origin, together with that origin's bound.
    /// </summary>
    private readonly record struct ByteIndex(ulong TableAddress, Register OuterIndex, Bound Bound);

    /// <summary>
    /// A dword entry load, indexed either directly by a bounded origin or through a preceding byte selector.
    /// </summary>
    private readonly record struct EntryLoad(ulong TableAddress, Register Index, Bound Bound, bool Signed,
        ulong ByteTableAddress, bool HasByteTable);

    /// <summary>
    /// A rebased dword load awaiting indirect dispatch. Bias is the constant base added to the loaded entry.
    /// </summary>
    private readonly record struct DispatchAddress(EntryLoad Load, ulong Bias);

    /// <summary>
    /// Per-register facts gathered while walking a block.
    /// </summary>
    private sealed class State
    {
        public readonly Dictionary<Register, ulong> Constants = [];
        public readonly Dictionary<Register, ByteIndex> ByteIndices = [];
        public readonly Dictionary<Register, EntryLoad> EntryLoads = [];
        public readonly Dictionary<Register, DispatchAddress> DispatchAddresses = [];
        public readonly Dictionary<Value, Bound> Bounds = [];
        public readonly Dictionary<Register, Value> Values = [];
        public readonly Dictionary<Register, List<ulong>> Sites = [];
        private readonly Dictionary<Register, int> _generations = [];

        public Value ValueOf(Register register)
        {
            if (!Values.TryGetValue(register, out Value value))
                return new Value(register, Generation(register), 0);
            return value;
        }

        private int Generation(Register register)
        {
            if (!_generations.TryGetValue(register, out int generation))
                return 0;
            return generation;
        }

        /// <summary>
        /// Drops everything known about a register and starts a new origin for it.
        /// </summary>
        public void Forget(Register register)
        {
            Constants.Remove(register);
            ByteIndices.Remove(register);
            EntryLoads.Remove(register);
            DispatchAddresses.Remove(register);
            Sites.Remove(register);
            Values.Remove(register);
            _generations[register] = Generation(register) + 1;
        }

        /// <summary>
        /// Drops the table facts of a register but keeps its origin.
        /// </summary>
        public void Redefine(Register register)
        {
            Constants.Remove(register);
            ByteIndices.Remove(register);
            EntryLoads.Remove(register);
            DispatchAddresses.Remove(register);
            Sites.Remove(register);
        }

        public void ForgetAll()
        {
            ByteIndices.Clear();
            EntryLoads.Clear();
            DispatchAddresses.Clear();
            Bounds.Clear();
            Values.Clear();
            Sites.Clear();
        }
    }
}
