/*
 * Classifies native x86 call targets in an IL2CPP binary by decoding a short run of machine code
 * at each address and matching it against fixed instruction shapes. The analysis uses these
 * results to decide how a call affects managed dataflow: whether it returns its first argument,
 * writes through it, only produces a result, never returns, or has no visible effect. Public
 * predicates go through Classify or a GetOrAdd on a per-binary ConcurrentDictionary held in a
 * ConditionalWeakTable, so a result is cached per binary and per address. Raw bytes come from
 * TryGetRawByte, TryDecodeHelperBody disassembles them, and FollowThunks or TryResolveHelperEntry
 * first skip short forwarding jumps. The internal InstructionList and RawByteReader overloads hold
 * the matching logic and need no analysis context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Decides whether a call site targets a native helper whose effect is invisible to whole-image managed dataflow.
/// </summary>
public static class NativeCallUtils
{
    /// <summary>
    /// Number of bytes read from a candidate helper before it is decoded.
    /// </summary>
    private const int MaxHelperBodyBytes = 192;

    /// <summary>
    /// TryDecodeHelperBody cuts the decoded list to this many instructions. A matcher whose ret or
    /// deciding instruction lies beyond the cut reaches the end of its loop and returns its
    /// negative result.
    /// </summary>
    private const int MaxHelperInstructions = 40;

    /// <summary>
    /// Deepest chain of thunks followed before the candidate is abandoned.
    /// </summary>
    private const int MaxThunkHops = 4;

    /// <summary>
    /// Distance a stack-probing helper steps back by.
    /// </summary>
    private const int PageSize = 4096;

    /// <summary>
    /// Shift that turns an object address into its card index in a card-marking write barrier.
    /// </summary>
    private const uint CardIndexShift = 12;

    /// <summary>
    /// Constant that spreads one byte across all eight bytes of a register, used by block fill helpers.
    /// </summary>
    private const ulong ByteSplatMultiplier = 0x0101_0101_0101_0101;

    /// <summary>
    /// Each table maps a binary to that binary's own address-to-result cache. ConditionalWeakTable
    /// holds its key weakly, so a binary's caches are released with the binary, and two binaries
    /// never share a result for the same address.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> UnobservableHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> NoReturnStubs = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> ResultOnlyHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> ArgumentReturners = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> NormalArgumentReturners = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> ArgumentWriters = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> VoidHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> LazyMetadataResolvers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> CompareExchangeHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> BlockFillHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> BlockCopyHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> BufferZeroFillHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> DispatchInvokers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> SlotArgumentReaders = new();
    /// <summary>
    /// Holds (slot argument, receiver argument) pairs; (-1, -1) records an address already found
    /// not to be a readable virtual invoker.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, (int, int)>> VirtualInvokerLayouts = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> FieldAddressHelpers = new();
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> ArrayElementStoreHelpers = new();
    /// <summary>
    /// A null value caches "no constant result", so a failed decode is not repeated.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, ulong?>> ConstantResults = new();
    /// <summary>
    /// A non-null value is the negated flag of a recognised equality test; null caches a miss.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool?>> ArgumentEqualityTests = new();
    /// <summary>
    /// Null caches "not a single field load"; otherwise the tuple holds the displacement, memory
    /// width and kind of the load.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, (long Offset, int Width, bool IsFloat, bool IsSigned)?>> InstanceFieldLoads = new();

    /// <summary>
    /// Reads one byte at a virtual address and returns false when the address does not map into the
    /// file. Context-free matchers take this reader so they can run over any byte source.
    /// </summary>
    internal delegate bool RawByteReader(ulong virtualAddress, out byte value);

    /// <summary>
    /// Determines whether <paramref name="address"/> is an executable body that does nothing other than <c>ret</c>.
    /// </summary>
    public static bool IsRetStub(MethodAnalysisContext context, ulong address) => IsRetStub((ulong ip, out byte value) => TryGetRawByte(context, ip, out value), address);

    /// <summary>
    /// Reads at most three bytes, so it is cheap enough to call without decoding a helper body.
    /// </summary>
    internal static bool IsRetStub(RawByteReader read, ulong address)
    {
        if (!read(address, out var first))
            return false;

        // 0xC3 is the one-byte near return.
        if (first == 0xC3)
            return true;

        // 0xC2 is a return with a 16-bit immediate that pops extra stack bytes; any other first
        // byte is not a return stub.
        if (first != 0xC2)
            return false;

        // Only a zero immediate is accepted, because it pops nothing extra and behaves like a
        // plain return: C2 00 00 matches, C2 08 00 does not. An unreadable second or third byte
        // also gives false.
        return read(address + 1, out var second) && read(address + 2, out var third) && second == 0 && third == 0;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> is an executable stub that raises a managed exception and then stops.
    /// </summary>
    public static bool IsNoReturnCallInt3Stub(MethodAnalysisContext context, ulong address) => Classify(context, NoReturnStubs, address, static (context, address) => IsLegacyNoReturnCallInt3Stub(context, address) || !IsManagedMethod(context, address) && TryDecodeHelperBody(context, address, out var body) && IsNoReturnThrowHelper(body));

    /// <summary>
    /// Determines whether <paramref name="address"/> is a stub that calls a helper and then reaches an <c>int3</c>.
    /// </summary>
    public static bool IsNoReturnCallInt3Stub(ApplicationAnalysisContext appContext, ulong address)
    {
        // Adapts the application context's byte lookup to the RawByteReader shape the context-free
        // overload needs.
        RawByteReader read = (ulong virtualAddress, out byte value) => TryGetRawByte(appContext, virtualAddress, out value);
        // Non-x86 instruction sets return false before any byte is read. This overload reads
        // neither the NoReturnStubs cache nor the raw legacy byte check used by the method-context
        // overload.
        return appContext.InstructionSet is X86InstructionSet && IsNoReturnCallInt3Stub(read, appContext.Binary.is32Bit, address);
    }

    /// <summary>
    /// True only when the decoded body reaches an int3 directly after a call, with no branch,
    /// return or invalid instruction earlier.
    /// </summary>
    internal static bool IsNoReturnCallInt3Stub(RawByteReader read, bool is32Bit, ulong address)
        => TryDecodeHelperBody(read, is32Bit, address, out var instructions) && IsNoReturnThrowHelper(instructions);

    /// <summary>
    /// Determines whether <paramref name="address"/> simply returns its first argument unchanged.
    /// </summary>
    public static bool ReturnsFirstArgumentUnchanged(MethodAnalysisContext context, ulong address) => Classify(context, ArgumentReturners, address, static (context, address) => TryDecodeHelperBody(context, FollowThunks(context, address), out var body) && ReturnsFirstArgumentUnchanged(body, context.AppContext.Binary.is32Bit));

    /// <summary>
    /// Tracks the set of registers that still hold the incoming first argument, and whether RAX
    /// currently holds one of them. Traces: "mov rax, rcx; ret" gives true. "mov rbx, rcx; call f;
    /// mov rax, rbx; ret" also gives true, because RBX is callee-saved and survives the call. "mov
    /// rdx, rcx; call f; mov rax, rdx; ret" gives false, because RDX is dropped at the call.
    /// </summary>
    internal static bool ReturnsFirstArgumentUnchanged(InstructionList instructions, bool is32Bit)
    {
        // Only the 64-bit register convention is modelled, where the first argument arrives in
        // RCX; 32-bit bodies are never matched.
        if (is32Bit)
            return false;

        // RCX is the first argument register and RAX the return register in the Windows x64
        // convention. The callee-saved list is the set of general registers that convention
        // requires a callee to preserve.
        var aliases = new HashSet<Register> { Register.RCX };
        var calleeSaved = new HashSet<Register> { Register.RBX, Register.RBP, Register.RDI, Register.RSI, Register.R12, Register.R13, Register.R14, Register.R15 };
        var returned = false;

        foreach (var instruction in instructions)
        {
            // Only straight-line code and direct or relative calls are accepted. Any branch,
            // indirect call, trap or undecodable byte ends the match with false, so paths that
            // branch are never reasoned about.
            if (instruction.Mnemonic is Mnemonic.INVALID or Mnemonic.Int3 || instruction.FlowControl is not (FlowControl.Next or FlowControl.Return or FlowControl.Call))
                return false;

            switch (instruction.Mnemonic)
            {
                // A register-to-register move copies alias status. Moves from memory or immediates
                // fall through to the generic destination-kill below. Sub-registers are normalised
                // with GetFullRegister, so "mov eax, ecx" is handled as a move between RAX and
                // RCX.
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                    var destination = instruction.Op0Register.GetFullRegister();
                    var source = instruction.Op1Register.GetFullRegister();

                    // A move into RAX decides the current return value: it becomes "returned"
                    // exactly when the source is an alias. A later ret then reports that state.
                    if (destination == Register.RAX)
                    {
                        returned = aliases.Contains(source);
                        continue;
                    }

                    // Any other destination inherits or loses alias status from its source.
                    if (aliases.Contains(source))
                        aliases.Add(destination);
                    else
                        aliases.Remove(destination);
                    continue;
                case Mnemonic.Call:
                    //Only callee-saved registers survive a call.
                    aliases.IntersectWith(calleeSaved);
                    // The call leaves its own result in RAX, so whatever RAX held before no longer
                    // counts as returned.
                    returned = false;
                    continue;
                case Mnemonic.Ret:
                    // The first ret decides; code decoded after it is ignored.
                    return returned;
            }

            // Any other instruction whose first operand is a register counts as overwriting that
            // register. Overwriting RAX this way clears "returned".
            if (instruction.Op0Kind == OpKind.Register)
            {
                var reg = instruction.Op0Register.GetFullRegister();
                aliases.Remove(reg);

                if (reg == Register.RAX)
                    returned = false;
            }
        }

        // Reached when no ret appears within the decoded window.
        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> returns its first argument along its normal return path, ignoring
    /// conditional branches into no-return stubs.
    /// </summary>
    public static bool ReturnsFirstArgumentOnNormalReturn(MethodAnalysisContext context, ulong address) => Classify(
        context,
        NormalArgumentReturners,
        address,
        static (context, address) => TryDecodeHelperBody(context, address, out var body)
                                     && ReturnsFirstArgumentOnNormalReturn(body, context.AppContext.Binary.is32Bit, target => IsNoReturnCallInt3Stub(context, target)));

    /// <summary>
    /// Builds a reduced instruction list for the path that returns normally, then hands it to
    /// ReturnsFirstArgumentUnchanged. Trace: "test rcx, rcx; je stub; mov rax, rcx; ret", where
    /// stub is a call followed by int3, reduces to "test; mov; ret" and gives true.
    /// </summary>
    internal static bool ReturnsFirstArgumentOnNormalReturn(InstructionList instructions, bool is32Bit, Func<ulong, bool> isNoReturn)
    {
        var normalReturn = new InstructionList();

        foreach (var instruction in instructions)
        {
            // A conditional jump into a stub that never returns cannot reach the normal return, so
            // only the jump itself is dropped. The instructions after it are kept as the
            // fall-through path.
            if (instruction.IsJccShortOrNear && isNoReturn(instruction.NearBranchTarget))
                continue;

            // Any mnemonic outside this small set rejects the body, including conditional jumps
            // whose target is not a no-return stub.
            if (instruction.Mnemonic is not (Mnemonic.Add or Mnemonic.Call or Mnemonic.Cmp or Mnemonic.Mov or Mnemonic.Nop or Mnemonic.Pop or Mnemonic.Push or Mnemonic.Ret or Mnemonic.Sub or Mnemonic.Test))
                return false;

            // A move that replaces RSP switches stacks, so the body is rejected rather than traced
            // further.
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetFullRegister() == Register.RSP)
                return false;

            // Narrow register moves are rejected here because the alias tracker widens registers
            // to full size and would count such a move as a full-width copy.
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register.GetSize() < 8)
                return false;

            normalReturn.Add(instruction);

            // Stops at the first return, so code decoded past it never reaches the alias check.
            if (instruction.FlowControl == FlowControl.Return)
                break;
        }

        // The reduced list ends at its return, so the alias check sees only the normal path.
        return ReturnsFirstArgumentUnchanged(normalReturn, is32Bit);
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> writes through its first argument.
    /// </summary>
    public static bool WritesThroughFirstArgument(MethodAnalysisContext context, ulong address) => Classify(context, ArgumentWriters, address, static (context, address) => TryDecodeHelperBody(context, FollowThunks(context, address), out var body) && WritesThroughFirstArgument(body, context.AppContext.Binary.is32Bit));

    /// <summary>
    /// Uses the same alias tracking as ReturnsFirstArgumentUnchanged, but succeeds on the first
    /// memory write whose base register holds the first argument. Trace: "mov rax, rcx; mov
    /// [rax+8], rdx" gives true at the second instruction, because RAX became an alias at the
    /// first.
    /// </summary>
    internal static bool WritesThroughFirstArgument(InstructionList instructions, bool is32Bit)
    {
        if (is32Bit)
            return false;

        var aliases = new HashSet<Register> { Register.RCX };
        var calleeSaved = new HashSet<Register> { Register.RBX, Register.RBP, Register.RDI, Register.RSI, Register.R12, Register.R13, Register.R14, Register.R15 };

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.INVALID or Mnemonic.Ret or Mnemonic.Int3)
                return false;

            // WritesMemory needs a memory first operand that the mnemonic modifies. Only the base
            // register is checked, so a write indexed by the argument but based on another
            // register does not count.
            if (WritesMemory(instruction) && aliases.Contains(instruction.MemoryBase.GetFullRegister()))
                return true;

            if (instruction.Mnemonic == Mnemonic.Call)
            {
                // Only callee-saved aliases survive a call. Writes made inside the called function
                // are not examined.
                aliases.IntersectWith(calleeSaved);
            }
            else if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register)
            {
                var destination = instruction.Op0Register.GetFullRegister();

                if (aliases.Contains(instruction.Op1Register.GetFullRegister()))
                    aliases.Add(destination);
                else
                    aliases.Remove(destination);
            }
            else if (instruction.Op0Kind == OpKind.Register)
            {
                // Any other instruction with a register first operand counts as overwriting that
                // register.
                aliases.Remove(instruction.Op0Register.GetFullRegister());
            }
        }

        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> is a native body that returns without calling anything and without
    /// touching the return register.
    /// </summary>
    public static bool IsVoidHelper(MethodAnalysisContext context, ulong address) => Classify(context, VoidHelpers, address, static (context, address) => !IsManagedMethod(context, address) && !IsRetStub(context, address) && TryDecodeHelperBody(context, address, out var body) && IsVoidHelper(body, context.AppContext.Binary.is32Bit));

    /// <summary>
    /// Scans in address order without following branches. Succeeds when a ret is reached before any
    /// call and before any instruction whose first operand is RAX or one of its sub-registers.
    /// </summary>
    internal static bool IsVoidHelper(InstructionList instructions, bool is32Bit)
    {
        if (is32Bit)
            return false;

        var returns = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic == Mnemonic.Ret)
            {
                returns = true;
                break;
            }

            // A call is rejected even if the callee returns nothing, because its effect on RAX is
            // unknown here.
            if (instruction.Mnemonic == Mnemonic.Call)
                return false;

            // Writing RAX in any width means the helper may return a value, so it is not void.
            if (instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetFullRegister() == Register.RAX)
                return false;
        }

        // False when the window ends without reaching a ret.
        return returns;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> is, or tail-jumps into, a helper that atomically reads a metadata slot.
    /// </summary>
    public static bool IsLazyMetadataResolver(MethodAnalysisContext context, ulong address) => Classify(context, LazyMetadataResolvers, address, static (context, address) => !IsManagedMethod(context, address) && ReachesLazyMetadataResolver(context, address, 0));

    /// <summary>
    /// Follows direct 64-bit jumps recursively. The depth check stops at MaxThunkHops, so bodies at
    /// depths 0 to 3 are decoded, four at most, before giving up.
    /// </summary>
    private static bool ReachesLazyMetadataResolver(MethodAnalysisContext context, ulong address, int depth)
    {
        // An undecodable address also ends the search with false.
        if (depth >= MaxThunkHops || !TryDecodeHelperBody(context, address, out var body))
            return false;

        if (IsLazyMetadataResolver(body))
            return true;

        foreach (var instruction in body)
        {
            // The first direct jump met before any call, return or trap is followed. The
            // instructions before it are not checked, and conditional jumps have other mnemonics,
            // so they are skipped.
            if (instruction.Mnemonic == Mnemonic.Jmp && instruction.Op0Kind == OpKind.NearBranch64)
                return ReachesLazyMetadataResolver(context, instruction.NearBranchTarget, depth + 1);

            if (instruction.Mnemonic is Mnemonic.Call or Mnemonic.Ret or Mnemonic.Int3)
                return false;
        }

        return false;
    }

    /// <summary>
    /// Proves registers zero through "xor r, r" or moves from a proven-zero register, then looks
    /// for "lock xadd [mem], r" with such a register. Trace: "xor eax, eax; lock xadd [rcx], rax"
    /// gives true, because xor marks RAX zero.
    /// </summary>
    internal static bool IsLazyMetadataResolver(InstructionList instructions)
    {
        var provenZero = new HashSet<Register>();

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.Ret or Mnemonic.Int3)
                return false;

            switch (instruction.Mnemonic)
            {
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register:
                    var destination = instruction.Op0Register.GetFullRegister();

                    // A register copy keeps or drops proven-zero status from its source; moves of
                    // immediates fall to the generic removal below.
                    if (provenZero.Contains(instruction.Op1Register.GetFullRegister()))
                        provenZero.Add(destination);
                    else
                        provenZero.Remove(destination);
                    continue;
                // Only the first locked xadd with a memory destination decides; earlier
                // instructions cannot end the match except ret or int3.
                case Mnemonic.Xadd when instruction.HasLockPrefix && instruction.Op0Kind == OpKind.Memory && instruction.Op1Kind == OpKind.Register:
                    //Adding zero atomically is an atomic read of the slot.
                    return provenZero.Contains(instruction.Op1Register.GetFullRegister());
                // The self-xor idiom always produces zero. Sub-register forms such as "xor eax,
                // eax" count through GetFullRegister.
                case Mnemonic.Xor when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register:
                    provenZero.Add(instruction.Op0Register.GetFullRegister());
                    continue;
            }

            // Every other register write loses proof of zero.
            if (instruction.Op0Kind == OpKind.Register)
                provenZero.Remove(instruction.Op0Register.GetFullRegister());
        }

        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> performs a compare-exchange.
    /// </summary>
    public static bool IsCompareExchangeHelper(MethodAnalysisContext context, ulong address) => Classify(context, CompareExchangeHelpers, address, static (context, address) => !IsManagedMethod(context, address) && TryDecodeHelperBody(context, address, out var body) && IsCompareExchangeHelper(body));

    /// <summary>
    /// Succeeds on the first locked cmpxchg reached before a ret or int3. No other instruction is
    /// constrained, so any body containing such an exchange early enough matches.
    /// </summary>
    internal static bool IsCompareExchangeHelper(InstructionList instructions)
    {
        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                case Mnemonic.Ret or Mnemonic.Int3:
                    return false;
                case Mnemonic.Cmpxchg when instruction.HasLockPrefix:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> is a block fill helper (its value is spread across a whole register).
    /// </summary>
    public static bool IsBlockFillHelper(MethodAnalysisContext context, ulong address) => Classify(context, BlockFillHelpers, address, static (context, address) => !IsManagedMethod(context, address) && TryDecodeHelperBody(context, address, out var body) && IsBlockOperationHelper(body, true));

    /// <summary>
    /// Determines whether <paramref name="address"/> is a block copy helper.
    /// </summary>
    public static bool IsBlockCopyHelper(MethodAnalysisContext context, ulong address) => Classify(context, BlockCopyHelpers, address, static (context, address) => !IsManagedMethod(context, address) && TryDecodeHelperBody(context, address, out var body) && IsBlockOperationHelper(body, false));

    /// <summary>
    /// Determines whether <paramref name="address"/> stores zeroed registers through its first argument and returns that argument.
    /// </summary>
    public static bool IsBufferZeroFillHelper(MethodAnalysisContext context, ulong address) => Classify(context, BufferZeroFillHelpers, address, static (context, address) => TryDecodeHelperBody(context, FollowThunks(context, address), out var body) && IsBufferZeroFillHelper(body, context.AppContext.Binary.is32Bit));

    /// <summary>
    /// Decodes at the given address without following thunks and without going through a cache or
    /// the managed-method check.
    /// </summary>
    internal static int? ExactZeroReturnExtent(MethodAnalysisContext context, ulong address)
    {
        if (!TryDecodeHelperBody(context, address, out var body))
            return null;

        return ExactZeroReturnExtent(body, context.AppContext.Binary.is32Bit);
    }

    /// <summary>
    /// The number of bytes a helper zeroes contiguously from the start of its first argument before returning that argument,
    /// or null if the body does anything else.
    /// </summary>
    internal static int? ExactZeroReturnExtent(InstructionList instructions, bool is32Bit)
    {
        if (is32Bit)
            return null;

        // Maps each zeroed register to how many zero bytes a store from it may take. A 32-bit xor
        // zero-extends into the full 64-bit register, so it is recorded as 8; a vector xor gives
        // 16.
        var zeroWidths = new Dictionary<Register, int>();
        // Bytes stored so far. Each store must start exactly at this offset from RCX, which keeps
        // the zeroed range contiguous from offset 0.
        var extent = 0;
        var returnsBuffer = false;

        foreach (var instruction in instructions)
        {
            // Locked, repeated or segment-overridden instructions are outside the accepted shape.
            if (instruction.HasLockPrefix || instruction.HasRepPrefix || instruction.HasRepnePrefix || instruction.SegmentPrefix != Register.None)
                return null;

            // Only a plain 64-bit near return ends the body. It succeeds only when at least one
            // store happened and RAX was last set to the buffer.
            if (instruction.Code == Code.Retnq)
                return extent > 0 && returnsBuffer ? extent : null;

            // Any call, branch, trap or other change of flow rejects the body.
            if (instruction.FlowControl != FlowControl.Next)
                return null;

            if (instruction.Mnemonic is Mnemonic.Pxor or Mnemonic.Xor or Mnemonic.Xorpd or Mnemonic.Xorps
                && instruction.OpCount == 2
                && instruction.Op0Kind == OpKind.Register
                && instruction.Op1Kind == OpKind.Register
                && instruction.Op0Register == instruction.Op1Register)
            {
                var register = instruction.Op0Register;
                var fullRegister = register.GetFullRegister();
                var size = register.GetSize();
                // Only registers the helper may clobber freely under the Windows x64 convention
                // are accepted, leaving out RCX because it holds the buffer.
                var scratch = fullRegister is Register.RAX or Register.RDX or Register.R8 or Register.R9 or Register.R10 or Register.R11
                              || register is >= Register.XMM0 and <= Register.XMM5;

                // A general register must be zeroed at 32 or 64 bits, and any vector xor must zero
                // a 16-byte XMM register. "xor ax, ax" has size 2 and is rejected.
                if (!scratch || (instruction.Mnemonic == Mnemonic.Xor ? size is not (4 or 8) : size != 16))
                    return null;

                // Writing a 32-bit general register clears its upper half, so size 4 becomes 8
                // available zero bytes.
                zeroWidths[fullRegister] = size == 4 ? 8 : size;

                // Zeroing RAX after the buffer was copied into it means the buffer is no longer
                // returned.
                if (fullRegister == Register.RAX)
                    returnsBuffer = false;
            }
            else if (instruction.Mnemonic is Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movq or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movups
                     && instruction.OpCount == 2
                     && instruction.Op0Kind == OpKind.Memory
                     && instruction.Op1Kind == OpKind.Register)
            {
                var width = instruction.MemorySize.GetSize();

                // Trace: "xor eax, eax; mov [rcx], rax; mov [rcx+8], eax; mov rax, rcx; ret" moves
                // extent from 0 to 8 (width 8 at displacement 0), then to 12 (width 4 at
                // displacement 8), and returns 12. A first store to [rcx+16] fails because its
                // displacement is not 0.
                if (instruction.MemoryBase != Register.RCX
                    || instruction.MemoryIndex != Register.None
                    || (long)instruction.MemoryDisplacement64 != extent
                    || width is not (1 or 2 or 4 or 8 or 16)
                    || !zeroWidths.TryGetValue(instruction.Op1Register.GetFullRegister(), out var available)
                    || width > available
                    || extent > int.MaxValue - width)
                {
                    // The last condition keeps extent + width from overflowing int.
                    return null;
                }

                // The next store must begin right after this one.
                extent += width;
            }
            else if (instruction.Code == Code.Mov_r64_rm64 && instruction.Op0Register == Register.RAX && instruction.Op1Kind == OpKind.Register && instruction.Op1Register == Register.RCX)
            {
                // RAX now holds the buffer, not a zero, so it cannot feed later zero stores.
                zeroWidths.Remove(Register.RAX);
                returnsBuffer = true;
            }
            else
            {
                // Every instruction outside the three accepted shapes rejects the body.
                return null;
            }
        }

        // No return was reached within the decoded window.
        return null;
    }

    /// <summary>
    /// A looser form of ExactZeroReturnExtent: stores may use any size and any non-negative
    /// displacement from RCX, in any order, and a zeroed register carries no width. Trace: "xor
    /// eax, eax; mov [rcx+16], rax; mov rax, rcx; ret" gives true here, while ExactZeroReturnExtent
    /// returns null for it.
    /// </summary>
    internal static bool IsBufferZeroFillHelper(InstructionList instructions, bool is32Bit)
    {
        if (is32Bit)
            return false;

        var zeroed = new HashSet<Register>();
        var stores = false;
        var returnsBuffer = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.INVALID or Mnemonic.Int3 || instruction.FlowControl is not (FlowControl.Next or FlowControl.Return))
                return false;

            // At the return, both a store and the final copy of RCX into RAX must have been seen.
            if (instruction.Mnemonic == Mnemonic.Ret)
                return stores && returnsBuffer;

            switch (instruction.Mnemonic)
            {
                // Self-xor of any register, general or vector, marks it zeroed.
                case Mnemonic.Pxor or Mnemonic.Xor or Mnemonic.Xorpd or Mnemonic.Xorps when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register:
                    zeroed.Add(instruction.Op0Register.GetFullRegister());
                    continue;
                // A store must go through RCX with no index and must take a zeroed register as its
                // source.
                case Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movq or Mnemonic.Movsd or Mnemonic.Movss or Mnemonic.Movups when instruction.Op0Kind == OpKind.Memory && instruction.Op1Kind == OpKind.Register:
                    if (instruction.MemoryBase != Register.RCX || instruction.MemoryIndex != Register.None || (long)instruction.MemoryDisplacement64 < 0 || !zeroed.Contains(instruction.Op1Register.GetFullRegister()))
                        return false;

                    stores = true;
                    continue;
                // Only the exact 64-bit "mov rax, rcx" marks the buffer as returned. It also ends
                // RAX's zero status, so later stores from RAX are rejected.
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == Register.RAX && instruction.Op1Register == Register.RCX:
                    zeroed.Remove(Register.RAX);
                    returnsBuffer = true;
                    continue;
            }

            // Any other instruction, including other register moves, rejects the body.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Both block-operation shapes start with "mov rax, rcx", so the destination argument is
    /// returned. Each compares R8, the third argument, against an immediate, and dispatches through
    /// a register jump. Fill and copy differ only by whether the byte-splat constant was loaded
    /// before that jump, so a single body matches at most one of the two.
    /// </summary>
    internal static bool IsBlockOperationHelper(InstructionList instructions, bool fill)
    {
        if (instructions.Count == 0
            || instructions[0].Mnemonic != Mnemonic.Mov
            || instructions[0].Op0Kind != OpKind.Register
            || instructions[0].Op1Kind != OpKind.Register
            || instructions[0].Op0Register != Register.RAX
            || instructions[0].Op1Register != Register.RCX)
        {
            return false;
        }

        // Set once a move loads ByteSplatMultiplier, which spreads the fill byte across a
        // register.
        var splatsByte = false;
        var comparesLength = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.Call or Mnemonic.Ret or Mnemonic.Int3)
                return false;

            // The multiplier is matched on the 64-bit immediate as returned by GetImmediate.
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind is OpKind.Immediate64 or OpKind.Immediate32to64 && instruction.GetImmediate(1) == ByteSplatMultiplier)
                splatsByte = true;

            // A compare of R8 against an immediate is taken as the length check.
            if (instruction.Mnemonic == Mnemonic.Cmp && instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.R8 && instruction.Op1Kind is OpKind.Immediate32 or OpKind.Immediate8to64)
                comparesLength = true;

            // The first register-indirect jump ends the scan. A call, ret or int3 before it
            // rejects the body, as does reaching the end of the window.
            if (instruction.Mnemonic == Mnemonic.Jmp && instruction.Op0Kind == OpKind.Register)
                return comparesLength && splatsByte == fill;
        }

        return false;
    }

    /// <summary>
    /// For a virtual dispatch invoker, finds which argument carries the slot index and which carries the receiver.
    /// </summary>
    public static bool TryGetVirtualInvokerLayout(ApplicationAnalysisContext appContext, ulong address, out int slotArgument, out int receiverArgument)
    {
        (slotArgument, receiverArgument) = VirtualInvokerLayouts.GetValue(appContext.Binary, static _ => new ConcurrentDictionary<ulong, (int, int)>()).GetOrAdd(address, static (target, context) =>
        {
            var is32Bit = context.Binary.is32Bit;

            // The address must first pass IsDispatchInvoker, and the metadata version must define
            // a vtable offset. Every failure stores (-1, -1), so the negative result is cached
            // too.
            if (!IsDispatchInvoker(context, target)
                || Il2CppClassUsefulOffsets.GetVtableOffset(context.MetadataVersion, is32Bit) is not { } vtable
                || !TryDecodeHelperBody((ulong virtualAddress, out byte value) => TryGetRawByte(context, virtualAddress, out value), is32Bit, target, out var body))
            {
                return (-1, -1);
            }

            // The vtable offset and pointer size both come from the binary's bitness and metadata
            // version.
            return ReadVirtualInvokerLayout(body, vtable, context.Binary.PointerSizeBytes);
        }, appContext);

        // Both outputs must be valid argument indexes; the cached (-1, -1) gives false.
        return slotArgument >= 0 && receiverArgument >= 0;
    }

    /// <summary>
    /// Tracks registers holding an argument index and registers holding a pointer loaded from
    /// [argument register]. Trace: "mov rax, [rcx]" records RAX as a receiver loaded from argument
    /// 0. "mov r10, [rax+rdx*8+vtable]" then has a receiver base and an index holding argument 1,
    /// so the result is (1, 0).
    /// </summary>
    internal static (int, int) ReadVirtualInvokerLayout(InstructionList instructions, long vtable, int pointerSize)
    {
        // The four integer argument registers of the Windows x64 convention, mapped to their
        // argument positions.
        var arguments = new Dictionary<Register, int> { [Register.RCX] = 0, [Register.RDX] = 1, [Register.R8] = 2, [Register.R9] = 3 };
        var receivers = new Dictionary<Register, int>();

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.Ret or Mnemonic.Int3)
                break;

            for (var i = 0; i < instruction.OpCount; i++)
            {
                if (instruction.GetOpKind(i) != OpKind.Memory)
                    continue;

                var displacement = (long)instruction.MemoryDisplacement64;

                // A memory operand at the vtable offset, or one pointer further, counts only when
                // its base is a tracked receiver and its index a tracked argument. The index scale
                // is not checked.
                if ((displacement == vtable || displacement == vtable + pointerSize)
                    && receivers.TryGetValue(instruction.MemoryBase.GetFullRegister(), out var receiver)
                    && arguments.TryGetValue(instruction.MemoryIndex.GetFullRegister(), out var slot))
                {
                    // Returns on the first such access; later code is not examined.
                    return (slot, receiver);
                }
            }

            if (instruction.Op0Kind != OpKind.Register)
                continue;

            var destination = instruction.Op0Register.GetFullRegister();

            // "add r, r" doubles a register in place, so it keeps its tracked identity. A slot
            // index scaled this way still counts as the slot argument.
            if (instruction.Mnemonic == Mnemonic.Add && instruction.Op1Kind == OpKind.Register && instruction.Op1Register.GetFullRegister() == destination)
                continue;

            // Any other write to a register ends what it was known to hold.
            arguments.Remove(destination);
            receivers.Remove(destination);

            // Only mov and its sign- and zero-extending forms carry identity to the destination.
            if (instruction.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movzx))
                continue;

            if (instruction.Op1Kind == OpKind.Register)
            {
                var source = instruction.Op1Register.GetFullRegister();

                if (arguments.TryGetValue(source, out var argument))
                    arguments[destination] = argument;

                if (receivers.TryGetValue(source, out var receiver))
                    receivers[destination] = receiver;
            }
            else if (instruction.Op1Kind == OpKind.Memory
                     && instruction.MemoryDisplacement64 == 0
                     && instruction.MemoryIndex == Register.None
                     && arguments.TryGetValue(instruction.MemoryBase.GetFullRegister(), out var owner))
            {
                // A load through a plain argument register with no displacement or index marks the
                // destination as that argument's receiver pointer.
                receivers[destination] = owner;
            }
        }

        // No qualifying lookup was found before the first ret, int3 or the end of the window.
        return (-1, -1);
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> is a native invoker that looks a method up in a class's vtable or interface
    /// offsets and then tail-calls it.
    /// </summary>
    public static bool IsDispatchInvoker(ApplicationAnalysisContext appContext, ulong address)
        => DispatchInvokers.GetValue(appContext.Binary, static _ => new ConcurrentDictionary<ulong, bool>()).GetOrAdd(address, static (target, context) =>
        {
            // Excludes any address present in MethodsByAddress, even with an empty list, unlike
            // IsManagedMethod, which needs at least one method.
            if (context.InstructionSet is not X86InstructionSet || context.MethodsByAddress.ContainsKey(target))
                return false;

            var is32Bit = context.Binary.is32Bit;
            // Both offsets depend on the metadata version and bitness, and either may be null.
            var vtable = Il2CppClassUsefulOffsets.GetVtableOffset(context.MetadataVersion, is32Bit);
            var interfaceOffsetsCount = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(context.MetadataVersion, is32Bit);

            // With neither offset known there is nothing to match lookups against.
            if (vtable is null && interfaceOffsetsCount is null)
                return false;

            // Decodes at the address itself; thunks are not followed here.
            if (!TryDecodeHelperBody((ulong virtualAddress, out byte value) => TryGetRawByte(context, virtualAddress, out value), is32Bit, target, out var body))
                return false;

            // The result is cached per binary through GetOrAdd, including false.
            return LooksUpThenTailCalls(body, vtable, interfaceOffsetsCount, context.Binary.PointerSizeBytes);
        }, appContext);

    /// <summary>
    /// Forwards to the application-level overload and its cache, so both overloads share results
    /// for an address.
    /// </summary>
    public static bool ReadsSlotArgument(MethodAnalysisContext context, ulong address) => ReadsSlotArgument(context.AppContext, address);

    /// <summary>
    /// Determines whether <paramref name="address"/> reads the 16-bit part of an argument register before overwriting it.
    /// </summary>
    public static bool ReadsSlotArgument(ApplicationAnalysisContext appContext, ulong address)
        => SlotArgumentReaders.GetValue(appContext.Binary, static _ => new ConcurrentDictionary<ulong, bool>()).GetOrAdd(address, static (target, context) =>
            TryDecodeHelperBody(context, FollowThunks(context, target), out var body) && ReadsSlotArgument(body, context.Binary.is32Bit), appContext);

    /// <summary>
    /// True when an instruction reads the 16-bit form of an argument register (CX, DX, R8W or R9W)
    /// while that register still holds its incoming value. Trace: "movzx eax, dx" gives true. "mov
    /// edx, 5; movzx eax, dx" gives false, because the first move removes RDX from the set.
    /// </summary>
    internal static bool ReadsSlotArgument(InstructionList instructions, bool is32Bit)
    {
        if (is32Bit)
            return false;

        var arguments = new HashSet<Register> { Register.RCX, Register.RDX, Register.R8, Register.R9 };

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.INVALID or Mnemonic.Ret or Mnemonic.Int3)
                return false;

            // These mnemonics only read their first operand, so it is checked too; for every other
            // mnemonic, operand 0 counts as written.
            var readsAllOperands = instruction.Mnemonic is Mnemonic.Cmp or Mnemonic.Push or Mnemonic.Test;

            // For most instructions the scan starts at operand 1, the first operand treated as a
            // source.
            for (var i = readsAllOperands ? 0 : 1; i < instruction.OpCount; i++)
            {
                if (instruction.GetOpKind(i) != OpKind.Register)
                    continue;

                var register = instruction.GetOpRegister(i);

                // Only 2-byte register views count; reading ECX or RCX does not.
                if (register.GetSize() == 2 && arguments.Contains(register.GetFullRegister()))
                    return true;
            }

            // A register written as operand 0 no longer holds its argument.
            if (!readsAllOperands && instruction.Op0Kind == OpKind.Register)
                arguments.Remove(instruction.Op0Register.GetFullRegister());
        }

        return false;
    }

    /// <summary>
    /// Records whether any memory operand uses the vtable displacement, the slot after it, or the
    /// interface-offsets count displacement. The first indirect jump then decides. A ret or int3
    /// before that jump gives false.
    /// </summary>
    internal static bool LooksUpThenTailCalls(InstructionList instructions, long? vtable, long? interfaceOffsetsCount, int pointerSize)
    {
        var looksUp = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.Ret or Mnemonic.Int3)
                return false;

            for (var i = 0; i < instruction.OpCount; i++)
            {
                if (instruction.GetOpKind(i) != OpKind.Memory)
                    continue;

                var displacement = (long)instruction.MemoryDisplacement64;

                // The vtable test is skipped when that offset is unknown for this metadata
                // version.
                if (vtable is not null && (displacement == vtable || displacement == vtable + pointerSize))
                    looksUp = true;

                // Lifted comparison with a null offset is always false, so an unknown count never
                // matches.
                if (displacement == interfaceOffsetsCount)
                    looksUp = true;
            }

            // A jump through a register, or through memory with a computed base, counts as
            // indirect. A jump through a fixed absolute or RIP-relative slot does not.
            var indirect = instruction.Op0Kind == OpKind.Register
                           || instruction.Op0Kind == OpKind.Memory && instruction.MemoryBase is not (Register.None or Register.EIP or Register.RIP);

            // The tail call decides the result only if a table lookup was seen before it.
            if (instruction.Mnemonic == Mnemonic.Jmp && indirect)
                return looksUp;
        }

        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> reads a field offset relative to a generic context and adjusts a base
    /// pointer by it.
    /// </summary>
    public static bool IsFieldAddressHelper(MethodAnalysisContext context, ulong address) => Classify(context, FieldAddressHelpers, address, static (context, address) => !IsManagedMethod(context, address) && TryDecodeHelperBody(context, FollowThunks(context, address), out var body) && IsFieldAddressHelper(body, context.AppContext.Binary.PointerSizeBytes));

    private static ulong FollowThunks(MethodAnalysisContext context, ulong address) => FollowThunks(context.AppContext, address);

    /// <summary>
    /// Follows bodies that begin with a direct 64-bit jump, for up to MaxThunkHops hops. Trace: A
    /// is "jmp B", B is "jmp C", and C has a real body, so A resolves to C. If C is a managed
    /// method, A resolves to B, because managed targets are never entered.
    /// </summary>
    private static ulong FollowThunks(ApplicationAnalysisContext appContext, ulong address)
    {
        for (var hop = 0; hop < MaxThunkHops; hop++)
        {
            // The jump must be the first instruction; a body that does anything before jumping is
            // treated as the destination.
            if (!TryDecodeHelperBody(appContext, address, out var body) || body.Count == 0 || body[0].Mnemonic != Mnemonic.Jmp || body[0].Op0Kind != OpKind.NearBranch64)
                return address;

            var target = body[0].NearBranch64;

            // A jump to itself, or into a managed method, ends the walk at the current address.
            if (target == address || IsManagedMethod(appContext, target))
                return address;

            address = target;
        }

        // After four hops the address reached is returned, even if it is still a thunk.
        return address;
    }

    /// <summary>
    /// Needs three features before the first ret: a movsxd load from 3 × pointer size, a lea with
    /// displacement -2 × pointer size, and a conditional move chosen by sign. With 8-byte pointers
    /// these are displacements 0x18 and -0x10. Conditional jumps are allowed, because only the Jmp,
    /// Call and Int3 mnemonics reject.
    /// </summary>
    internal static bool IsFieldAddressHelper(InstructionList instructions, int pointerSize)
    {
        // Both slots scale with pointer size, which comes from the binary.
        var offsetSlot = 3L * pointerSize;
        var baseSlot = 2L * pointerSize;
        var loadsOffset = false;
        var rebases = false;
        var selectsBySign = false;

        foreach (var instruction in instructions)
        {
            // Unconditional jumps, calls and traps reject the body, so it must be self-contained.
            if (instruction.Mnemonic is Mnemonic.Call or Mnemonic.Jmp or Mnemonic.Int3)
                return false;

            // The offset is read sign-extended from the slot at three pointers in.
            if (instruction.Mnemonic == Mnemonic.Movsxd && instruction.Op1Kind == OpKind.Memory && (long)instruction.MemoryDisplacement64 == offsetSlot)
                loadsOffset = true;

            // The base is rebased two pointers back.
            if (instruction.Mnemonic == Mnemonic.Lea && instruction.Op1Kind == OpKind.Memory && (long)instruction.MemoryDisplacement64 == -baseSlot)
                rebases = true;

            // Any of these sign-based conditional moves counts.
            if (instruction.Mnemonic is Mnemonic.Cmovge or Mnemonic.Cmovl or Mnemonic.Cmovns or Mnemonic.Cmovs)
                selectsBySign = true;

            if (instruction.Mnemonic == Mnemonic.Ret)
                return loadsOffset && rebases && selectsBySign;
        }

        return false;
    }

    /// <summary>
    /// Determines whether <paramref name="address"/> stores a reference into an array element after reading the array's length.
    /// </summary>
    public static bool IsArrayElementStoreHelper(MethodAnalysisContext context, ulong address) => Classify(context, ArrayElementStoreHelpers, address, static (context, address) => !IsManagedMethod(context, address) && TryDecodeHelperBody(context, FollowThunks(context, address), out var body) && IsArrayElementStoreHelper(body, context.AppContext.Binary.is32Bit));

    /// <summary>
    /// Array length and first-item offsets, and the element size, come from Il2CppRuntimeLayout for
    /// the binary's bitness. The first memory write other than a stack spill decides the result.
    /// </summary>
    internal static bool IsArrayElementStoreHelper(InstructionList instructions, bool is32Bit)
    {
        // All three layout values depend only on bitness.
        var lengthOffset = Il2CppRuntimeLayout.ArrayLengthOffset(is32Bit);
        var firstItemOffset = Il2CppRuntimeLayout.ArrayFirstItemOffset(is32Bit);
        var pointerSize = Il2CppRuntimeLayout.PointerSize(is32Bit);
        var readsLength = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic is Mnemonic.INVALID or Mnemonic.Ret or Mnemonic.Int3)
                return false;

            // Only the form with the length as the second cmp operand, on a non-stack base with no
            // index, marks the length as read.
            if (instruction.Mnemonic == Mnemonic.Cmp && instruction.Op1Kind == OpKind.Memory && instruction.MemoryIndex == Register.None && !IsStackPointer(instruction.MemoryBase) && (long)instruction.MemoryDisplacement64 == lengthOffset)
                readsLength = true;

            // Earlier instructions cannot end the scan except INVALID, ret or int3.
            if (WritesMemory(instruction))
            {
                // Unindexed stores relative to the stack pointer are frame spills and are skipped.
                if (IsStackPointer(instruction.MemoryBase) && instruction.MemoryIndex == Register.None)
                    continue;

                // The deciding store must be a register move into base + index × pointer size +
                // first-item offset, after a length read. Any other first non-stack write gives
                // false.
                return readsLength && instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Register && instruction.MemoryIndex != Register.None && instruction.MemoryIndexScale == pointerSize && (long)instruction.MemoryDisplacement64 == firstItemOffset;
            }
        }

        return false;
    }

    /// <summary>
    /// A single instance-field load: a load at a fixed displacement off argument 0 into the return register, with no
    /// other instruction than padding.
    /// </summary>
    public static bool TryGetInstanceFieldLoad(MethodAnalysisContext context, ulong address, out long offset, out int width, out bool isFloat, out bool isSigned)
    {
        // The classifier returns a nullable tuple, so misses are cached as null just like hits.
        // Only 64-bit x86 binaries are considered, after following thunks.
        var decoded = Classify(context, InstanceFieldLoads, address, static (context, address) =>
            context.AppContext.InstructionSet is X86InstructionSet
            && !context.AppContext.Binary.is32Bit
            && TryDecodeHelperBody(context, FollowThunks(context, address), out var body)
            && TryGetInstanceFieldLoad(body, out var load)
                ? load
                : ((long Offset, int Width, bool IsFloat, bool IsSigned)?)null);
        (offset, width, isFloat, isSigned) = decoded ?? (0L, 0, false, false);
        // On a miss, the out values are zeros and false.
        return decoded.HasValue;
    }

    /// <summary>
    /// Accepts padding, then exactly one load into RAX's family or XMM0 from [rcx + disp], then
    /// ret. Traces: "mov eax, [rcx+0x10]; ret" gives (16, 4, false, false). "movsx eax, word ptr
    /// [rcx+8]; ret" gives (8, 2, false, true). "movss xmm0, [rcx+0x20]; ret" gives (32, 4, true,
    /// false).
    /// </summary>
    internal static bool TryGetInstanceFieldLoad(InstructionList instructions, out (long Offset, int Width, bool IsFloat, bool IsSigned) load)
    {
        load = default;
        var loaded = false;

        foreach (var instruction in instructions)
        {
            // Single nops and a self-exchange of AX are padding and are skipped.
            if (instruction.Mnemonic == Mnemonic.Nop || IsNopExchange(instruction))
                continue;

            if (instruction.Mnemonic == Mnemonic.Ret)
                return loaded;

            // A second real instruction rejects, because loaded is already set.
            // MemoryDisplacement64 is unsigned, so negative displacements appear as huge values
            // and are rejected, leaving offsets 0 to int.MaxValue.
            if (loaded || instruction.Op0Kind != OpKind.Register || instruction.Op1Kind != OpKind.Memory || instruction.MemoryBase != Register.RCX || instruction.MemoryIndex != Register.None || instruction.MemoryDisplacement64 > int.MaxValue)
                return false;

            var register = instruction.Op0Register;
            // Only the integer or floating-point return register may receive the load.
            if (register.GetFullRegister() != Register.RAX && register != Register.XMM0)
                return false;

            var floatLoad = instruction.Mnemonic is Mnemonic.Movsd or Mnemonic.Movss;
            if (!floatLoad && instruction.Mnemonic is not (Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx))
                return false;

            // Width is the memory operand's size, not the register's: "movzx eax, byte ptr
            // [rcx+4]" gives width 1. Only movsx and movsxd mark the load as signed.
            load = ((long)instruction.MemoryDisplacement64, instruction.MemorySize.GetSize(), floatLoad, instruction.Mnemonic is Mnemonic.Movsx or Mnemonic.Movsxd);
            loaded = true;
        }

        return false;
    }

    /// <summary>
    /// Exchanging AX with itself changes nothing, so it is treated as padding.
    /// </summary>
    private static bool IsNopExchange(in Instruction instruction)
        => instruction.Mnemonic == Mnemonic.Xchg
           && instruction.Op0Kind == OpKind.Register
           && instruction.Op0Register == Register.AX
           && instruction.Op1Kind == OpKind.Register
           && instruction.Op1Register == Register.AX;

    /// <summary>
    /// A body that merely returns a compile-time constant.
    /// </summary>
    public static bool TryGetConstantResult(MethodAnalysisContext context, ulong address, out ulong value)
    {
        // Follows thunks on x86 only; null is cached for bodies that do not reduce to a constant.
        var result = Classify(context, ConstantResults, address, static (context, address) =>
            context.AppContext.InstructionSet is X86InstructionSet
            && TryDecodeHelperBody(context, FollowThunks(context, address), out var body)
            && TryGetConstantResult(body, out var constant)
                ? (ulong?)constant
                : null);
        // A miss yields 0 together with false.
        value = result.GetValueOrDefault();
        return result.HasValue;
    }

    /// <summary>
    /// Tracks registers whose value is known, and at ret reports RAX if known. Traces: "xor eax,
    /// eax; ret" gives 0, "mov eax, 5; ret" gives 5, and "mov ecx, 7; mov eax, ecx; ret" gives 7.
    /// </summary>
    internal static bool TryGetConstantResult(InstructionList instructions, out ulong value)
    {
        value = 0;
        var known = new Dictionary<Register, ulong>();

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic == Mnemonic.Ret)
                return known.TryGetValue(Register.RAX, out value);

            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            // Any branch or call, any memory operand (lea included, since its operand kind is
            // memory) and any instruction without a register destination rejects the body.
            if (instruction.Mnemonic == Mnemonic.INVALID || instruction.FlowControl != FlowControl.Next || instruction.Op0Kind != OpKind.Register || TouchesMemory(instruction))
                return false;

            var destination = instruction.Op0Register.GetFullRegister();

            // Self-sub and self-xor give zero; an immediate move or a copy from a known register
            // gives a known value. Any other register write, such as add or inc, forgets the
            // destination.
            if (instruction.Mnemonic is Mnemonic.Sub or Mnemonic.Xor && instruction.Op1Kind == OpKind.Register && instruction.Op1Register == instruction.Op0Register)
                known[destination] = 0;
            else if (instruction.Mnemonic == Mnemonic.Mov && IsImmediate(instruction.Op1Kind))
                known[destination] = instruction.GetImmediate(1);
            else if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op1Kind == OpKind.Register && known.TryGetValue(instruction.Op1Register.GetFullRegister(), out var source))
                known[destination] = source;
            else
                known.Remove(destination);
        }

        // No return was reached within the window.
        return false;
    }

    /// <summary>
    /// A method whose entire body compares its first two arguments and returns the result of that comparison.
    /// <paramref name="negated"/> is true when the body returns the inequality rather than the equality.
    /// </summary>
    public static bool TryGetArgumentEqualityTest(MethodAnalysisContext context, ulong address, out bool negated)
    {
        // Considered only on 64-bit x86, after following thunks; null caches a miss.
        var result = Classify(context, ArgumentEqualityTests, address, static (context, address) =>
            context.AppContext.InstructionSet is X86InstructionSet
            && !context.AppContext.Binary.is32Bit
            && TryDecodeHelperBody(context, FollowThunks(context, address), out var body)
            && TryGetArgumentEqualityTest(body, out var isNegated)
                ? (bool?)isNegated
                : null);
        // A miss reports negated as false together with a false return.
        negated = result.GetValueOrDefault();
        return result.HasValue;
    }

    /// <summary>
    /// Accepts only: one cmp between the first two argument registers, one sete or setne into RAX's
    /// family, nops, and ret. Trace: "cmp rcx, rdx; sete al; ret" gives true with negated false;
    /// with setne, negated is true.
    /// </summary>
    internal static bool TryGetArgumentEqualityTest(InstructionList instructions, out bool negated)
    {
        negated = false;
        var compared = false;
        var returned = false;

        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                case Mnemonic.Ret:
                    return returned;
                // The comparison may be written either way round; a second cmp falls to default
                // and rejects.
                case Mnemonic.Cmp when !compared && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register && ArgumentRegisters(instruction.Op0Register, instruction.Op1Register):
                    compared = true;
                    continue;
                // The set must follow the compare and happen only once.
                case Mnemonic.Sete or Mnemonic.Setne when compared && !returned && instruction.Op0Kind == OpKind.Register && instruction.Op0Register.GetFullRegister() == Register.RAX:
                    negated = instruction.Mnemonic == Mnemonic.Setne;
                    returned = true;
                    continue;
                case Mnemonic.Nop:
                    continue;
                // Any other instruction rejects the body.
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Register width is ignored, so "cmp ecx, edx" counts as well as "cmp rcx, rdx".
    /// </summary>
    private static bool ArgumentRegisters(Register left, Register right)
    {
        var l = left.GetFullRegister();
        var r = right.GetFullRegister();
        return (l == Register.RCX && r == Register.RDX) || (l == Register.RDX && r == Register.RCX);
    }

    /// <summary>
    /// Lists every Iced immediate operand kind used for data immediates.
    /// </summary>
    private static bool IsImmediate(OpKind kind) => kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64;

    /// <summary>
    /// True for any memory operand, including lea, whose operand is of memory kind even though no
    /// memory is accessed.
    /// </summary>
    private static bool TouchesMemory(in Instruction instruction)
    {
        for (var i = 0; i < instruction.OpCount; i++)
        {
            if (instruction.GetOpKind(i) == OpKind.Memory)
                return true;
        }

        return false;
    }

    /// <summary>
    /// An address counts as managed only when MethodsByAddress holds at least one method for it.
    /// </summary>
    private static bool IsManagedMethod(MethodAnalysisContext context, ulong address) => IsManagedMethod(context.AppContext, address);

    private static bool IsManagedMethod(ApplicationAnalysisContext appContext, ulong address)
        => appContext.MethodsByAddress.TryGetValue(address, out var methods) && methods.Count > 0;

    /// <summary>
    /// Determines whether <paramref name="address"/> is a write barrier, stack probe or locked fence whose effect managed
    /// dataflow does not need to see.
    /// </summary>
    public static bool IsUnobservableNativeHelper(MethodAnalysisContext context, ulong address) => Classify(context, UnobservableHelpers, address, static (context, address) =>
        context.AppContext.InstructionSet is X86InstructionSet
        && IsUnobservableNativeHelper((ulong virtualAddress, out byte value) => TryGetRawByte(context, virtualAddress, out value), context.AppContext.Binary.is32Bit, address));

    /// <summary>
    /// Determines whether <paramref name="address"/> only resolves a metadata slot or guards a class initialisation, so
    /// that its only effect on the caller is its result.
    /// </summary>
    public static bool IsResultOnlyNativeHelper(MethodAnalysisContext context, ulong address) => Classify(context, ResultOnlyHelpers, address, static (context, address) =>
    {
        if (context.AppContext.InstructionSet is not X86InstructionSet)
            return false;

        var keyFunctions = context.AppContext.GetOrCreateKeyFunctionAddresses();
        // The resolved class-initializer address is preferred; the exported one is used only when
        // the resolved one is 0.
        var classInitializer = keyFunctions.il2cpp_runtime_class_init_actual != 0 ? keyFunctions.il2cpp_runtime_class_init_actual : keyFunctions.il2cpp_runtime_class_init_export;

        // Both known addresses are passed as raw values; a zero value disables the matching branch
        // in the context-free check.
        return IsResultOnlyNativeHelper((ulong virtualAddress, out byte value) => TryGetRawByte(context, virtualAddress, out value), context.AppContext.Binary.is32Bit, keyFunctions.il2cpp_codegen_initialize_runtime_metadata, classInitializer, address);
    });

    /// <summary>
    /// Looks up the binary's cache, then runs the classifier only on a miss. TryGetValue followed
    /// by the indexer store is not atomic, so concurrent callers may both classify the same
    /// address; the store left last is what later lookups see.
    /// </summary>
    private static T Classify<T>(MethodAnalysisContext context, ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, T>> cache, ulong address, Func<MethodAnalysisContext, ulong, T> classify)
    {
        var cacheForBinary = cache.GetValue(context.AppContext.Binary, static _ => new ConcurrentDictionary<ulong, T>());

        // The cached value is returned as is, including negative results such as false or null.
        if (cacheForBinary.TryGetValue(address, out var cachedResult))
            return cachedResult;

        var result = classify(context, address);
        // Stored before returning, so later calls for this binary and address skip decoding.
        cacheForBinary[address] = result;
        return result;
    }

    /// <summary>
    /// Needs a shift right by CardIndexShift, a bts on a register, and a locked cmpxchg as the only
    /// memory write. All branches must stay inside the body, and the ret must lie at or after the
    /// furthest branch target, so no path leads past the examined ret.
    /// </summary>
    private static bool IsCardMarkingWriteBarrier(InstructionList instructions)
    {
        // The first instruction's address is the lower bound for branch targets; the list is
        // non-empty because TryDecodeHelperBody rejects empty decodes.
        var start = instructions[0].IP;
        var shiftsToCard = false;
        var setsCardBit = false;
        var publishesCard = false;
        var end = start;

        foreach (var instruction in instructions)
        {
            // Trace: a forward jump to an address past the ret raises end above the ret's IP and
            // the body is rejected.
            if (instruction.Mnemonic == Mnemonic.Ret)
                return shiftsToCard && setsCardBit && publishesCard && end <= instruction.IP;

            // Calls, indirect jumps, returns other than the final ret, and backward jumps before
            // the start all reject.
            if (!IsInternalControlFlow(instruction, start, ref end))
                return false;

            //The only memory write allowed is the locked compare-exchange that publishes the card.
            if (WritesMemory(instruction))
            {
                if (instruction.Mnemonic != Mnemonic.Cmpxchg || !instruction.HasLockPrefix)
                    return false;

                publishesCard = true;
            }

            switch (instruction.Mnemonic)
            {
                // Setting a bit in a register stands for marking the card.
                case Mnemonic.Bts when instruction.Op0Kind == OpKind.Register:
                    setsCardBit = true;
                    break;
                // Only an 8-bit immediate shift of exactly 12 counts.
                case Mnemonic.Shr when instruction.Op1Kind == OpKind.Immediate8 && instruction.Immediate8 == CardIndexShift:
                    shiftsToCard = true;
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs a segment-overridden access, a step back of exactly one page, and byte-zero probe
    /// writes outside the stack frame. Like the write barrier, the ret must lie at or after every
    /// branch target. Trace: a loop with "sub r10, 0x1000; mov byte ptr [r10], 0" sets both
    /// stepsBack and probes.
    /// </summary>
    private static bool IsStackProbe(InstructionList instructions)
    {
        var start = instructions[0].IP;
        var usesSegment = false;
        var stepsBack = false;
        var probes = false;
        var end = start;

        foreach (var instruction in instructions)
        {
            // All three features must be present, and no branch may jump past the ret.
            if (instruction.Mnemonic == Mnemonic.Ret)
                return usesSegment && stepsBack && probes && end <= instruction.IP;

            if (!IsInternalControlFlow(instruction, start, ref end))
                return false;

            // Any instruction with a segment override sets this flag.
            if (instruction.SegmentPrefix != Register.None)
                usesSegment = true;

            //Writes relative to the stack pointer are the helper's own frame; anything else must be a zero-byte probe.
            if (WritesMemory(instruction) && (!IsStackPointer(instruction.MemoryBase) || instruction.MemoryIndex != Register.None))
            {
                // A probe writes the byte 0, so memory contents are left as zero.
                if (instruction.Mnemonic != Mnemonic.Mov || instruction.MemorySize != MemorySize.UInt8 || instruction.Op1Kind != OpKind.Immediate8 || instruction.Immediate8 != 0)
                    return false;

                probes = true;
            }

            // Recognised through either lea with displacement -4096 or sub of 4096.
            if (StepsBackOnePage(instruction))
                stepsBack = true;
        }

        return false;
    }

    /// <summary>
    /// Accepts nops around exactly one locked zero update on the stack, then ret. Trace: "lock or
    /// dword ptr [rsp], 0; ret" gives true; two such instructions give false.
    /// </summary>
    private static bool IsLockedNoOpFence(InstructionList instructions)
    {
        var hasInterlockedRead = false;

        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                case Mnemonic.Nop:
                    break;
                case Mnemonic.Ret:
                    return hasInterlockedRead;
                default:
                    // A second locked update, or any other instruction, rejects.
                    if (hasInterlockedRead || !IsValuePreservingLockedStackRmw(instruction))
                        return false;

                    hasInterlockedRead = true;
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Adding, or-ing, subtracting or xor-ing 0 leaves the value unchanged. The lock prefix still
    /// orders memory, so the instruction serves as a fence. Only unindexed operands relative to the
    /// stack pointer qualify.
    /// </summary>
    private static bool IsValuePreservingLockedStackRmw(in Instruction instruction) => instruction.HasLockPrefix
                                                                                      && instruction.Op0Kind == OpKind.Memory
                                                                                      && IsStackPointer(instruction.MemoryBase)
                                                                                      && instruction.MemoryIndex == Register.None
                                                                                      && instruction.Mnemonic is Mnemonic.Add or Mnemonic.Or or Mnemonic.Sub or Mnemonic.Xor
                                                                                      && instruction.Op1Kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64
                                                                                      && instruction.GetImmediate(1) == 0;

    /// <summary>
    /// Looks for an atomic read through "lock xadd [mem], r" with a register proven zero, then a
    /// test of that register's low bit, then ret. Trace: "xor eax, eax; lock xadd [rcx], rax; test
    /// al, 1; ret" gives true. Other instructions between these steps are allowed.
    /// </summary>
    private static bool IsTaggedMetadataSlotResolver(InstructionList instructions)
    {
        var zeroed = new HashSet<Register>();
        var source = Register.None;
        var tested = false;

        foreach (var instruction in instructions)
        {
            // Only the first qualifying xadd is taken, because source is set once.
            if (source == Register.None
                && instruction.HasLockPrefix
                && instruction.Mnemonic == Mnemonic.Xadd
                && instruction.Op0Kind == OpKind.Memory
                && instruction.Op1Kind == OpKind.Register
                && zeroed.Contains(instruction.Op1Register.GetFullRegister()))
            {
                //Atomic read of the slot into a register that was proved zero.
                source = instruction.Op1Register.GetFullRegister();
            }
            else if (source != Register.None
                     && !tested
                     && instruction.Mnemonic is Mnemonic.And or Mnemonic.Bt or Mnemonic.Test
                     && instruction.Op0Kind == OpKind.Register
                     && instruction.Op0Register.GetFullRegister() == source
                     && instruction.Op1Kind == OpKind.Immediate8
                     && instruction.Immediate8 == (instruction.Mnemonic == Mnemonic.Bt ? 0 : 1))
            {
                //The read value is then tested for its tag bit.
                tested = true;
            }
            else if (instruction.Mnemonic == Mnemonic.Ret)
            {
                return tested;
            }

            // Zero tracking runs after the pattern checks, so the xadd that records source then
            // clears that register's zero status.
            TrackZeroedRegisters(instruction, zeroed);
        }

        return false;
    }

    /// <summary>
    /// Keeps the set of registers known to hold zero. Self-xor adds a register, and a move of zero
    /// or of a zeroed register adds its destination. Other register writes remove it, including
    /// exchange-style instructions that write back into a register operand.
    /// </summary>
    private static void TrackZeroedRegisters(in Instruction instruction, HashSet<Register> zeroed)
    {
        if (instruction.Mnemonic == Mnemonic.Xor
            && instruction.Op0Kind == OpKind.Register
            && instruction.Op1Kind == OpKind.Register
            && instruction.Op0Register == instruction.Op1Register)
        {
            zeroed.Add(instruction.Op0Register.GetFullRegister());
            return;
        }

        if (instruction.Op0Kind != OpKind.Register)
        {
            // These instructions write their register operand even when the destination is memory,
            // so that register's zero status is lost.
            if (instruction.Mnemonic is Mnemonic.Cmpxchg or Mnemonic.Xadd or Mnemonic.Xchg && instruction.Op1Kind == OpKind.Register)
                zeroed.Remove(instruction.Op1Register.GetFullRegister());

            return;
        }

        var destination = instruction.Op0Register.GetFullRegister();

        // "mov eax, 0" and a copy from a zeroed register both leave the destination zero.
        if (instruction.Mnemonic == Mnemonic.Mov
            && (instruction.Op1Kind == OpKind.Register
                ? zeroed.Contains(instruction.Op1Register.GetFullRegister())
                : IsImmediate(instruction.Op1Kind) && instruction.GetImmediate(1) == 0))
        {
            zeroed.Add(destination);
            return;
        }

        // Any other write to a register clears its zero status.
        zeroed.Remove(destination);
    }

    /// <summary>
    /// Ignoring nops, accepts exactly "cmp [base+disp], 0" on a non-stack object with no index,
    /// then one conditional branch whose resolved target is the class initializer, then ret. Trace:
    /// "cmp dword ptr [rcx+X], 0; jne T; ret" matches when T resolves to the initializer.
    /// </summary>
    private static bool IsClassInitializationGuard(RawByteReader read, bool is32Bit, ulong classInitializer, InstructionList instructions)
    {
        var comparesFlag = false;
        var branchesToInitializer = false;

        foreach (var instruction in instructions)
        {
            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            if (instruction.Mnemonic == Mnemonic.Ret)
                return comparesFlag && branchesToInitializer;

            // The first non-nop instruction must be the flag compare; every later one must be the
            // single branch.
            if (!comparesFlag)
            {
                //The body opens by comparing a field of a non-stack object against zero.
                if (instruction.Mnemonic != Mnemonic.Cmp
                    || instruction.Op0Kind != OpKind.Memory
                    || instruction.MemoryBase == Register.None
                    || IsStackPointer(instruction.MemoryBase)
                    || instruction.MemoryIndex != Register.None
                    || instruction.Op1Kind is not (OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64)
                    || instruction.GetImmediate(1) != 0)
                {
                    return false;
                }

                comparesFlag = true;
            }
            else
            {
                //Then it branches conditionally into the class initializer, and does nothing else.
                if (branchesToInitializer
                    || instruction.FlowControl != FlowControl.ConditionalBranch
                    || instruction.Op0Kind != OpKind.NearBranch64
                    || !TryResolveHelperEntry(read, is32Bit, instruction.NearBranch64, out var helper, out _)
                    || helper != classInitializer)
                {
                    return false;
                }

                // Any further instruction before ret is rejected at the next pass, because this
                // flag is already set.
                branchesToInitializer = true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks through thunks (moves and nops ending in a direct jump) and forwarders (one direct
    /// call wrapped by stack adjustments). Outputs the first address that is neither, with its
    /// decoded body. Hops 0 to MaxThunkHops allow five decodes; a chain longer than that gives
    /// false.
    /// </summary>
    private static bool TryResolveHelperEntry(RawByteReader read, bool is32Bit, ulong address, out ulong body, out InstructionList? instructions)
    {
        instructions = null;
        body = 0;

        // The inclusive bound gives five iterations, one more than FollowThunks allows.
        for (var hop = 0; hop <= MaxThunkHops; hop++)
        {
            if (!TryDecodeHelperBody(read, is32Bit, address, out instructions))
                return false;

            // Jump thunks are tried before call forwarders.
            if (TryGetThunkTarget(instructions, out var target) || TryGetForwardedCallTarget(instructions, out target))
            {
                address = target;
                continue;
            }

            body = address;
            return true;
        }

        // The chain was still forwarding at its last allowed hop.
        return false;
    }

    /// <summary>
    /// Accepts stack-pointer adjustments by a non-register operand, nops and locked zero updates of
    /// the stack around exactly one direct call, then ret. Trace: "sub rsp, 0x28; call F; add rsp,
    /// 0x28; ret" yields F.
    /// </summary>
    private static bool TryGetForwardedCallTarget(InstructionList instructions, out ulong target)
    {
        target = 0;

        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                case Mnemonic.Ret:
                    return target != 0;
                // Stack-frame setup and teardown do not affect what the forwarder calls.
                case Mnemonic.Add or Mnemonic.Sub when instruction.Op0Kind == OpKind.Register
                                                      && IsStackPointer(instruction.Op0Register)
                                                      && instruction.Op1Kind != OpKind.Register:
                    continue;
                case Mnemonic.Nop:
                    continue;
            }

            // Locked zero updates on the stack act only as fences and are skipped.
            if (IsValuePreservingLockedStackRmw(instruction))
                continue;

            // Only the first direct call is recorded; a second one falls through to rejection.
            if (target == 0 && instruction.FlowControl == FlowControl.Call && instruction.Op0Kind == OpKind.NearBranch64)
            {
                target = instruction.NearBranch64;
                continue;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Matches "lea r, [base-4096]" with no index, where the displacement is compared as its
    /// unsigned two's-complement form, or "sub r, 4096".
    /// </summary>
    private static bool StepsBackOnePage(in Instruction instruction) => instruction.Mnemonic switch
                                                                        {
                                                                            Mnemonic.Lea => instruction.Op1Kind == OpKind.Memory
                                                                                            && instruction.MemoryIndex == Register.None
                                                                                            && instruction.MemoryDisplacement64 == unchecked((ulong)-PageSize),
                                                                            Mnemonic.Sub => instruction.Op0Kind == OpKind.Register
                                                                                            && instruction.Op1Kind is OpKind.Immediate32 or OpKind.Immediate8to64 or OpKind.Immediate32to64
                                                                                            && instruction.GetImmediate(1) == PageSize,
                                                                            _ => false
                                                                        };

    /// <summary>
    /// Covers both the 64-bit and the 32-bit stack pointer.
    /// </summary>
    private static bool IsStackPointer(Register register) => register is Register.RSP or Register.ESP;

    /// <summary>
    /// Accepts straight-line code with direct calls and succeeds when an int3 immediately follows a
    /// call. Trace: "sub rsp, 0x28; call T; int3" gives true, while "call T; nop; int3" gives
    /// false, because the nop clears lastWasCall.
    /// </summary>
    private static bool IsNoReturnThrowHelper(InstructionList instructions)
    {
        var lastWasCall = false;

        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                // Any return, or undecodable bytes, means the body can come back to its caller or
                // is not code.
                case Mnemonic.INVALID or Mnemonic.Ret or Mnemonic.Retf:
                    return false;
                case Mnemonic.Int3:
                    // A trap right after a call marks the call as the end of the path.
                    return lastWasCall;
            }

            switch (instruction.FlowControl)
            {
                case FlowControl.UnconditionalBranch:
                case FlowControl.IndirectBranch:
                case FlowControl.ConditionalBranch:
                case FlowControl.Return:
                case FlowControl.IndirectCall:
                case FlowControl.XbeginXabortXend:
                case FlowControl.Exception:
                    return false;
            }

            // Only the immediately preceding instruction counts.
            lastWasCall = instruction.FlowControl == FlowControl.Call;
        }

        return false;
    }

    /// <summary>
    /// Checks raw bytes without decoding. Forms: E8 at offset 0 with CC at offset 5, or the 4-byte
    /// "48 83 EC ib" with E8 at 4 and CC at 9. A direct call with a 32-bit displacement is 5 bytes
    /// long, which places the trap five bytes after the call opcode.
    /// </summary>
    private static bool IsLegacyNoReturnCallInt3Stub(MethodAnalysisContext context, ulong address)
    {
        //Either "call <helper>; int3" or "sub rsp, imm8; call <helper>; int3".
        if (!TryGetRawByte(context, address, out var first))
            return false;

        ulong cursor = 0;

        // When the first byte is not a call opcode, it must begin the stack-adjustment form.
        if (first != 0xE8)
        {
            if (!TryGetRawByte(context, address + 1, out var opcode) || !TryGetRawByte(context, address + 2, out var modRm) || !TryGetRawByte(context, address + 3, out _) || first != 0x48 || opcode != 0x83 || modRm != 0xEC)
                return false;

            // The call begins right after the 4-byte adjustment.
            cursor = 4;
        }

        // The call's target bytes are not read; only the opcode and the trap that follows are
        // checked.
        return TryGetRawByte(context, address + cursor, out var callOpcode)
               && TryGetRawByte(context, address + cursor + 5, out var trap)
               && callOpcode == 0xE8
               && trap == 0xCC;
    }

    /// <summary>
    /// Accepts movs from registers or immediates into registers, and nops, before a single direct
    /// 64-bit jump. Trace: "mov ecx, 3; jmp F" yields F. A load from memory, or any other first
    /// instruction, rejects.
    /// </summary>
    private static bool TryGetThunkTarget(InstructionList instructions, out ulong target)
    {
        target = 0;

        //A small forwarding helper may load registers before its single direct branch.
        foreach (var instruction in instructions)
        {
            switch (instruction.Mnemonic)
            {
                case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register
                                       && instruction.Op1Kind is OpKind.Register or OpKind.Immediate8 or OpKind.Immediate32 or OpKind.Immediate8to64 or OpKind.Immediate32to64:
                case Mnemonic.Nop:
                    continue;
                case Mnemonic.Jmp when instruction.Op0Kind == OpKind.NearBranch64:
                    target = instruction.NearBranch64;
                    return true;
                default:
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Lets sequential instructions and direct jumps through, rejecting calls, returns, indirect
    /// jumps and traps. Records in furthestBranch the highest target seen, which callers compare
    /// with the ret address.
    /// </summary>
    private static bool IsInternalControlFlow(in Instruction instruction, ulong start, ref ulong furthestBranch)
    {
        switch (instruction.FlowControl)
        {
            case FlowControl.Next:
                return true;
            case FlowControl.UnconditionalBranch:
            case FlowControl.ConditionalBranch:
                if (instruction.Op0Kind is not (OpKind.NearBranch64 or OpKind.NearBranch32))
                    return false;

                var target = instruction.NearBranchTarget;

                // A branch before the start leaves the decoded body.
                if (target < start)
                    return false;

                // Forward targets raise the bound the final ret must reach.
                if (target > furthestBranch)
                    furthestBranch = target;

                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A memory first operand counts as written unless the mnemonic only reads or ignores it.
    /// </summary>
    private static bool WritesMemory(in Instruction instruction)
    {
        if (instruction.Op0Kind != OpKind.Memory)
            return false;

        // Compare, test, nop and the prefetch family use a memory first operand without writing
        // it.
        return instruction.Mnemonic switch
               {
                   Mnemonic.Cmp or Mnemonic.Nop or Mnemonic.Prefetch or Mnemonic.Prefetchnta or Mnemonic.Prefetcht0 or Mnemonic.Prefetcht1 or Mnemonic.Prefetcht2 or Mnemonic.Prefetchw or Mnemonic.Test => false,
                   _ => true
               };
    }

    /// <summary>
    /// Builds a colon-separated diagnostic for a call site. The fields are: methods at the address,
    /// methods at the thunk-followed address, up to six host names, the type of operand 2, a
    /// return-type agreement code, and a residue string. Failures while formatting become "!threw"
    /// markers rather than exceptions.
    /// </summary>
    internal static string DescribeMergeSite(MethodAnalysisContext context, ulong address, Cpp2IL.Core.ISIL.Instruction instruction)
    {
        // Zero when the address is absent from MethodsByAddress.
        var implementationCount = context.AppContext.MethodsByAddress.TryGetValue(address, out var candidates) ? candidates.Count : 0;
        // Thunks are followed only for the second count; host names and agreement use the
        // unfollowed candidates.
        var followed = FollowThunks(context, address);
        var followedCount = context.AppContext.MethodsByAddress.TryGetValue(followed, out var followedCandidates) ? followedCandidates.Count : 0;

        string explicitArgument;

        // Operand 2 may be a typed local, the address of one, or anything else, which is reported
        // by its CLR type name.
        try
        {
            explicitArgument = instruction.Operands.Count > 2
                ? instruction.Operands[2] switch
                {
                    Cpp2IL.Core.ISIL.LocalVariable l => l.Type?.FullName ?? "!untyped",
                    Cpp2IL.Core.ISIL.AddressOfOperand { Value: Cpp2IL.Core.ISIL.LocalVariable l } => "&" + (l.Type?.FullName ?? "!untyped"),
                    var o => "!" + o.GetType().Name
                }
                : "!noarg";
        }
        catch
        {
            explicitArgument = "!threw";
        }

        string hosts;

        // Names are listed only for 1 to 400 candidates, and then at most six of them; otherwise
        // the field is "-".
        if (candidates is not null && candidates.Count is > 0 and <= 400)
        {
            try
            {
                hosts = string.Join("|", candidates.Take(6).Select(static c => $"{c.DeclaringType?.Name}::{c.Name}"));
            }
            catch
            {
                hosts = "!threw";
            }
        }
        else
        {
            hosts = "-";
        }

        // Operand 1 is read only when it is a local variable; any other operand leaves no type to
        // compare.
        var recovery = instruction.Operands.Count > 1 ? instruction.Operands[1] as Cpp2IL.Core.ISIL.LocalVariable : null;
        var recoveryType = recovery?.Type?.FullName;
        // Codes: -1 when no comparison ran, -3 for more than 20,000 candidates, -2 if reading a
        // return type threw. Otherwise it is the count of candidates whose return type name equals
        // operand 1's type. Trace: three candidates, two with the matching return type, give 2.
        var agreement = -1;

        // Large candidate sets are not scanned.
        if (recoveryType is not null && candidates is not null && candidates.Count > 20_000)
        {
            agreement = -3;
        }
        else if (recoveryType is not null && candidates is not null && candidates.Count > 1)
        {
            agreement = 0;

            foreach (var candidate in candidates)
            {
                try
                {
                    if (candidate.ReturnType.FullName == recoveryType)
                        agreement++;
                }
                catch
                {
                    agreement = -2;
                    break;
                }
            }
        }

        // The residue is computed only when there is more than one candidate.
        var residue = candidates is not null && candidates.Count > 1
            ? MetadataResolver.DescribeReturnTypeResidue(context, instruction, candidates)
            : "-;-;-";

        // Fields are joined with ":", so the output is parsed by position.
        return implementationCount + ":" + followedCount + ":" + hosts + ":" + explicitArgument + ":" + agreement + ":" + residue;
    }

    /// <summary>
    /// Returns the first matching label, so order matters. A card-marking barrier decoded at the
    /// address also contains a locked cmpxchg before its ret, and it is reported as
    /// "compare-exchange" because that check comes before "unobservable".
    /// </summary>
    internal static string ClassifyHelper(MethodAnalysisContext context, ulong address)
    {
        if (IsFieldAddressHelper(context, address))
            return "field-address";
        if (IsCompareExchangeHelper(context, address))
            return "compare-exchange";
        if (IsBlockFillHelper(context, address))
            return "block-fill";
        if (IsBlockCopyHelper(context, address))
            return "block-copy";
        if (IsArrayElementStoreHelper(context, address))
            return "array-store";
        if (IsDispatchInvoker(context.AppContext, address))
            return DescribeDispatchInvoker(context, address);
        if (IsLazyMetadataResolver(context, address))
            return "lazy-metadata";
        if (IsResultOnlyNativeHelper(context, address))
            return "result-only";
        if (IsUnobservableNativeHelper(context, address))
            return "unobservable";
        if (IsNoReturnCallInt3Stub(context, address))
            return "no-return";
        if (IsVoidHelper(context, address))
            return "void";
        if (TryGetConstantResult(context, address, out _))
            return "const-result";
        if (TryGetArgumentEqualityTest(context, address, out _))
            return "arg-equality";
        if (IsBufferZeroFillHelper(context, address))
            return "buffer-zero-fill";
        if (ReturnsFirstArgumentUnchanged(context, address))
            return "arg-returner";
        return "unknown";
    }

    /// <summary>
    /// Reports "interface-invoker" when any memory operand before the first ret or int3 uses the
    /// interface-offsets count displacement. Every other case, including an unknown offset or a
    /// failed decode, reports "vtable-invoker".
    /// </summary>
    private static string DescribeDispatchInvoker(MethodAnalysisContext context, ulong address)
    {
        var interfaceCount = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(context.AppContext.MetadataVersion, context.AppContext.Binary.is32Bit);

        // Decodes the address itself without following thunks, as IsDispatchInvoker does.
        if (interfaceCount is not null && TryDecodeHelperBody(context, address, out var body))
        {
            foreach (var instruction in body)
            {
                if (instruction.Mnemonic == Mnemonic.Ret || instruction.Mnemonic == Mnemonic.Int3)
                    break;

                for (var i = 0; i < instruction.OpCount; i++)
                {
                    if (instruction.GetOpKind(i) == OpKind.Memory && (long)instruction.MemoryDisplacement64 == interfaceCount.Value)
                        return "interface-invoker";
                }
            }
        }

        return "vtable-invoker";
    }

    /// <summary>
    /// Joins the text of the thunk-followed body's instructions with " ; ", ending after the first
    /// unconditional branch or return; null when nothing decodes.
    /// </summary>
    internal static string? DescribeHelper(MethodAnalysisContext context, ulong address)
    {
        var body = FollowThunks(context, address);

        if (!TryDecodeHelperBody(context, body, out var instructions))
            return null;

        var builder = new System.Text.StringBuilder();

        foreach (var instruction in instructions)
        {
            if (builder.Length > 0)
                builder.Append(" ; ");

            builder.Append(instruction);

            // The stopping instruction is included in the text.
            if (instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.Return)
                break;
        }

        return builder.ToString();
    }

    private static bool TryDecodeHelperBody(MethodAnalysisContext context, ulong address, out InstructionList? instructions)
        => TryDecodeHelperBody(context.AppContext, address, out instructions);

    private static bool TryDecodeHelperBody(ApplicationAnalysisContext appContext, ulong address, out InstructionList? instructions)
    {
        instructions = null;

        RawByteReader read = (ulong virtualAddress, out byte value) => TryGetRawByte(appContext, virtualAddress, out value);

        return appContext.InstructionSet is X86InstructionSet && TryDecodeHelperBody(read, appContext.Binary.is32Bit, address, out instructions);
    }

    /// <summary>
    /// Reads up to 192 bytes, stopping at the first unreadable address, then disassembles them. The
    /// read ignores function boundaries, so the list can run into following code; the matchers
    /// therefore stop at ret or another deciding instruction.
    /// </summary>
    private static bool TryDecodeHelperBody(RawByteReader read, bool is32Bit, ulong address, out InstructionList? instructions)
    {
        instructions = null;

        // A fixed buffer of MaxHelperBodyBytes; shorter reads are trimmed below.
        var bytes = new byte[MaxHelperBodyBytes];
        var length = 0;

        for (; length < bytes.Length; length++)
        {
            if (!read(address + (ulong)length, out var value))
                break;

            bytes[length] = value;
        }

        // Nothing readable at the address.
        if (length == 0)
            return false;

        // Trimmed so no padding zeros are decoded as instructions.
        if (length < bytes.Length)
            Array.Resize(ref bytes, length);

        instructions = X86Utils.Disassemble(bytes, address, is32Bit);

        // An empty list or an invalid first instruction means the address is not decodable code.
        if (instructions.Count == 0 || instructions[0].IsInvalid)
            return false;

        // The cap bounds the work each matcher does on a body.
        if (instructions.Count > MaxHelperInstructions)
            instructions.RemoveRange(MaxHelperInstructions, instructions.Count - MaxHelperInstructions);

        return true;
    }

    /// <summary>
    /// Follows only jump thunks, not call forwarders, for up to five decodes, then tests the
    /// resolved body against three shapes: card-marking write barrier, stack probe and locked no-op
    /// fence.
    /// </summary>
    internal static bool IsUnobservableNativeHelper(RawByteReader read, bool is32Bit, ulong address)
    {
        // The inclusive bound allows MaxThunkHops jumps before the final body is examined.
        for (var hop = 0; hop <= MaxThunkHops; hop++)
        {
            if (!TryDecodeHelperBody(read, is32Bit, address, out var instructions))
                return false;

            // A thunk is never matched itself; only its destination is.
            if (TryGetThunkTarget(instructions, out var target))
            {
                address = target;
                continue;
            }

            return IsCardMarkingWriteBarrier(instructions)
                   || IsStackProbe(instructions)
                   || IsLockedNoOpFence(instructions);
        }

        return false;
    }

    /// <summary>
    /// Resolves the address and compares it with the resolved metadata initializer, then checks the
    /// tagged-slot shape. Failing that, it checks for a class-initialization guard. A known address
    /// of 0 disables its branch.
    /// </summary>
    internal static bool IsResultOnlyNativeHelper(RawByteReader read, bool is32Bit, ulong knownMetadataInitializer, ulong knownClassInitializer, ulong address)
    {
        // The resolved instructions are non-null whenever this succeeds, which the null-forgiving
        // uses below depend on.
        if (!TryResolveHelperEntry(read, is32Bit, address, out var body, out var instructions))
            return false;

        //The helper is the metadata initializer itself and only reads and tests its tagged slot.
        if (knownMetadataInitializer != 0
            && TryResolveHelperEntry(read, is32Bit, knownMetadataInitializer, out var resolver, out _)
            && resolver == body
            && IsTaggedMetadataSlotResolver(instructions!))
        {
            return true;
        }

        //Or it only guards a call into the class initializer.
        return knownClassInitializer != 0
               && TryResolveHelperEntry(read, is32Bit, knownClassInitializer, out var classInitializer, out _)
               && IsClassInitializationGuard(read, is32Bit, classInitializer, instructions!);
    }

    /// <summary>
    /// Maps the virtual address to a file offset and reads one byte. Unmapped addresses and offsets
    /// outside the raw data give false, which ends reads such as TryDecodeHelperBody at that point.
    /// </summary>
    private static bool TryGetRawByte(ApplicationAnalysisContext appContext, ulong virtualAddress, out byte value)
    {
        value = 0;
        var binary = appContext.Binary;

        // A negative offset or one at or past RawLength is treated as unreadable.
        if (!binary.TryMapVirtualAddressToRaw(virtualAddress, out var raw) || raw < 0 || raw >= binary.RawLength)
            return false;

        value = binary.GetByteAtRawAddress((ulong)raw);
        return true;
    }

    /// <summary>
    /// Same lookup as the application overload, reaching the binary through the method's
    /// AppContext.
    /// </summary>
    private static bool TryGetRawByte(MethodAnalysisContext context, ulong virtualAddress, out byte value)
    {
        value = 0;
        var binary = context.AppContext.Binary;

        if (!binary.TryMapVirtualAddressToRaw(virtualAddress, out var raw) || raw < 0 || raw >= binary.RawLength)
            return false;

        value = binary.GetByteAtRawAddress((ulong)raw);
        return true;
    }
}
