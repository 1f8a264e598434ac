/*
 * Recognises, inside an x64 method body, the lazy resolve-then-cache sequence for a P/Invoke entry
 * and ties the final indirect call to the managed wrapper that owns the same cache slot. Matches
 * finds a direct resolver call whose result is stored to a RIP-relative slot, a jne guard on that
 * slot before it, a join that only the guard branches to, and a call or indirect jmp through the
 * cached pointer after the join. BuildImports runs the same scan over every P/Invoke wrapper's own
 * body to map slots to wrappers, and the result is cached per application. Select checks each
 * caller match against that map and against argument rules, then gathers the accepted
 * guard-to-join and call-to-method sites.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using static LibCpp2IL.BinaryStructures.Il2CppTypeEnum;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Recover inlined native P/Invoke wrappers. Generic IL2CPP emits these helpers lazily: resolve once,
/// store at a direct RIP-relative global, and use the cached value afterward. Only immutable statically
/// reachable P/Invoke wrappers are accepted; managed methods and arbitrary indirect calls are not.
/// </summary>
internal static partial class NativeInlinedPInvoke
{
    /// <summary>
    /// Slot-to-wrapper map, built once per application context by BuildImports and kept only as
    /// long as that context is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Dictionary<ulong, Import>> Imports = new();
    /// <summary>
    /// Integer argument registers of the Microsoft x64 convention, in parameter order; a
    /// parameter's position in this array is its index.
    /// </summary>
    private static readonly Register[] ArgumentRegisters = [Register.RCX, Register.RDX, Register.R8, Register.R9];
    /// <summary>
    /// Each thread lazily creates its own factory on first use of Info, so no instance is shared
    /// between threads.
    /// </summary>
    [ThreadStatic]
    private static InstructionInfoFactory? _info;
    private static InstructionInfoFactory Info => _info ??= new();

    /// <summary>
    /// Accepted sites for one caller, filled by Select; an entry is created only when at least one
    /// match is accepted.
    /// </summary>
    internal sealed class Sites
    {
        /// <summary>Guard -> join for accepted inline resolver checks</summary>
        internal readonly Dictionary<ulong, ulong> Guards = [];
        /// <summary>Call -> managed import for accepted entry calls</summary>
        internal readonly Dictionary<ulong, MethodAnalysisContext> Calls = [];
        /// <summary>Call -> bit mask of frame-address arguments</summary>
        internal readonly Dictionary<ulong, int> FrameArguments = [];
        /// <summary>
        /// Call -&gt; array marshalling summary, for calls to marshalled wrappers whose array
        /// arguments were proven by NativeArrayMarshalling.TrySite.
        /// </summary>
        internal readonly Dictionary<ulong, NativeArrayMarshalProof.Summary> MarshalledArrays = [];
    }

    /// <summary>
    /// Descriptor holds the RIP-relative lea addresses read before the guard in the wrapper's own
    /// body.
    /// </summary>
    internal sealed record Import(MethodAnalysisContext Method, ulong Resolver, HashSet<ulong> Descriptor);

    /// <summary>
    /// Every field except Descriptor is an instruction or target address; Slot is the cache global,
    /// Join is the guard's branch target and Call is the instruction that uses the cached pointer.
    /// </summary>
    internal readonly record struct Match(ulong Resolver, ulong Slot, ulong Store, ulong Guard, ulong Join, ulong Call, HashSet<ulong> Descriptor);

    /// <summary>
    /// Reads a P/Invoke method's own compiled body and lets NativePInvokeDescriptor.TryFind
    /// recognise its descriptor; descriptor stays null whenever false is returned.
    /// </summary>
    internal static bool TryReadDescriptor(MethodAnalysisContext method, out NativePInvokeDescriptor? descriptor)
    {
        descriptor = null;
        var context = method.AppContext;
        // Only 64-bit binaries are handled, and only methods that carry PinvokeImpl and have a
        // compiled address.
        if (context.Binary.is32Bit || !IsPInvoke(method) || method.UnderlyingPointer == 0)
            return false;
        var raw = X86Utils.GetRawManagedOrCaCacheGenMethodBody(method.UnderlyingPointer, false, context.Binary);
        if (raw.Length == 0) return false;
        var body = X86Utils.Iterate(raw, method.UnderlyingPointer, false).ToList();
        return NativePInvokeDescriptor.TryFind(context.Binary, body, out descriptor);
    }

    /// <summary>
    /// Entry point for a caller body; branchTargets is expected in the shape BranchTargets
    /// produces, so label checks line up with the body.
    /// </summary>
    internal static Sites? Find(MethodAnalysisContext context, List<Instruction> body,
        IReadOnlyDictionary<ulong, (ulong Start, ulong End)> branchTargets)
    {
        if (context.AppContext.Binary.is32Bit || body.Count == 0) return null;
        var matches = Matches(body, branchTargets).ToList();
        // A P/Invoke method's own body holds the pattern that defines an import, so it is not
        // treated as a caller.
        if (matches.Count == 0 || IsPInvoke(context)) return null;
        // GetValue runs BuildImports only the first time an application is seen; later callers
        // reuse that map.
        return Select(context, body, matches, Imports.GetValue(context.AppContext, BuildImports),
            (verdict, match, import) =>
            {
                // Each verdict, including rejections, is recorded with the call, resolver, wrapper
                // and caller names when the layout probe is on; a missing wrapper or declaring
                // type is written as "-".
                if (LayoutProbe.Enabled)
                    LayoutProbe.RecordNote("pinvoke-inline", verdict, match.Call.ToString("X"),
                        match.Resolver.ToString("X"), import?.Method.FullName ?? "-",
                        context.DeclaringType?.FullName ?? "-", context.Name);
            });
    }

    /// <summary>
    /// Applies the checks in a fixed order, and the first failing check names the verdict. For
    /// example, a match whose slot is in the map with the same resolver, but whose wrapper takes an
    /// auto-layout struct, ends as "marshalled" unless array marshalling is proven. The note
    /// callback receives every match, with import null when the slot is not in the map.
    /// </summary>
    internal static Sites? Select(MethodAnalysisContext caller, List<Instruction> body,
        IEnumerable<Match> matches, IReadOnlyDictionary<ulong, Import> imports,
        Action<string, Match, Import?>? note = null)
    {
        // Stays null until a match is accepted, so a null result means no accepted site.
        Sites? sites = null;
        foreach (var match in matches)
        {
            string verdict;
            // The slot must belong to a single wrapper with the same resolver, the caller's
            // descriptor addresses must all appear in the wrapper's, and no instruction other than
            // the matched store may write the slot.
            if (!imports.TryGetValue(match.Slot, out var import))
                verdict = "slot-not-import";
            else if (import.Resolver != match.Resolver)
                verdict = "resolver-differs";
            else if (!match.Descriptor.IsSubsetOf(import.Descriptor))
                verdict = "descriptor-differs";
            else if (body.Any(row => row.IP != match.Store && WritesMemory(row, match.Slot)))
                verdict = "slot-rewritten";
            else if (!PassesUnmarshalled(import.Method))
            {
                verdict = "marshalled";
                // A marshalled wrapper is still accepted when its array arguments are proven at
                // this call; such a site gets no frame-argument mask.
                if (Accessible(import.Method, caller)
                    && NativeArrayMarshalling.TrySite(caller, body, match.Call, import.Method, out var arrays))
                {
                    verdict = "accepted-array-marshalling";
                    sites ??= new();
                    // Keyed by guard and call address, so a later match at the same address
                    // overwrites the earlier entry.
                    sites.Guards[match.Guard] = match.Join;
                    sites.Calls[match.Call] = import.Method;
                    sites.MarshalledArrays[match.Call] = arrays;
                }
            }
            else if (!Accessible(import.Method, caller)) verdict = "inaccessible";
            else if (!TryFrameArguments(body, match, import.Method, out var frames)) verdict = "frame-address-argument";
            else if (PassesIndirectEntryValue(body, match, import.Method, caller)) verdict = "frame-address-argument";
            else if (PassesUpperHalf(body, match, import.Method)) verdict = "split-argument";
            else
            {
                // Reached only when the call is accessible, its frame-address arguments all go to
                // by-ref parameters, no incoming value is forwarded in a form the parameter
                // rejects, and no argument is the upper half of a 64-bit register.
                verdict = "accepted";
                sites ??= new();
                sites.Guards[match.Guard] = match.Join;
                sites.Calls[match.Call] = import.Method;
                // A zero mask means no argument is a stack-frame address, so no entry is stored.
                if (frames != 0) sites.FrameArguments[match.Call] = frames;
            }
            // Invoked after every branch, so the callback also sees matches that were rejected.
            note?.Invoke(verdict, match, import);
        }
        return sites;
    }

    /// <summary>
    /// The wrapper's type must be visible to the caller's type before member access is checked;
    /// family and the combined access levels always give false.
    /// </summary>
    internal static bool Accessible(MethodAnalysisContext import, MethodAnalysisContext caller)
    {
        // A method with no declaring type on either side is treated as not accessible.
        if (import.DeclaringType is not { } type || caller.DeclaringType is not { } user || !type.IsAccessibleTo(user))
            return false;
        // Public is always visible, assembly needs the very same assembly object, and private
        // needs the caller type to be the wrapper's type or nested inside it.
        return (import.Attributes & System.Reflection.MethodAttributes.MemberAccessMask) switch
        {
            System.Reflection.MethodAttributes.Public => true,
            System.Reflection.MethodAttributes.Assembly => ReferenceEquals(type.DeclaringAssembly, user.DeclaringAssembly),
            System.Reflection.MethodAttributes.Private => IsWithin(user, type),
            _ => false
        };
    }

    /// <summary>
    /// Walks from type outward through its declaring types and compares by reference, so a type
    /// counts as within itself.
    /// </summary>
    private static bool IsWithin(TypeAnalysisContext? type, TypeAnalysisContext outer)
    {
        for (; type is not null; type = type.DeclaringType)
            if (ReferenceEquals(type, outer)) return true;
        return false;
    }

    /// <summary>
    /// Tests the PinvokeImpl bit of the method attributes.
    /// </summary>
    private static bool IsPInvoke(MethodAnalysisContext method)
        => (method.Attributes & System.Reflection.MethodAttributes.PinvokeImpl) != 0;

    /// <summary>
    /// Maps the cache slot of every P/Invoke wrapper that alone owns its address to that wrapper.
    /// A slot read by more than one wrapper is dropped instead of choosing an arbitrary one.
    /// </summary>
    private static Dictionary<ulong, Import> BuildImports(ApplicationAnalysisContext app)
    {
        // A null value marks a slot that has been seen more than once and must be dropped.
        var unique = new Dictionary<ulong, Import?>();
        foreach (var (body, methods) in app.MethodsByAddress)
        {
            // Only addresses hosting exactly one method are read, and that method must be a
            // P/Invoke whose own pointer is this address, so folded or shared bodies are skipped.
            if (methods is not { Count: 1 } || methods[0] is not { } method || !IsPInvoke(method)
                || method.UnderlyingPointer != body)
                continue;
            var raw = X86Utils.GetRawManagedOrCaCacheGenMethodBody(body, false, app.Binary);
            // On a second hit the entry becomes null, and any later hit keeps it null because the
            // key already exists.
            if (raw.Length != 0 && TryReadImport(method, X86Utils.Iterate(raw, body, false).ToList(), out var import))
                unique[import.Item1] = unique.ContainsKey(import.Item1) ? null : import.Item2;
        }
        // Drops the shared slots, leaving one wrapper per slot.
        return unique.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!);
    }

    /// <summary>
    /// The first tuple item is the cache slot. The wrapper body must contain exactly one match,
    /// with labels taken from its own branches; zero or several matches give false.
    /// </summary>
    internal static bool TryReadImport(MethodAnalysisContext method, List<Instruction> body, out (ulong Mode, Import Value) import)
    {
        import = default;
        // Branch targets come from this body alone, since the wrapper is scanned on its own.
        if (Matches(body, BranchTargets(body)).ToList() is not [var match]) return false;
        import = (match.Slot, new(method, match.Resolver, match.Descriptor));
        return true;
    }

    /// <summary>
    /// Maps each direct branch target to the lowest and highest address of the branches reaching
    /// it; branches at 0x10 and 0x40 to 0x80 give 0x80 -&gt; (0x10, 0x40).
    /// </summary>
    internal static Dictionary<ulong, (ulong Start, ulong End)> BranchTargets(IEnumerable<Instruction> body)
    {
        var targets = new Dictionary<ulong, (ulong Start, ulong End)>();
        // Calls and returns are not counted, so only jumps create labels.
        foreach (var row in body.Where(r => r.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch))
            targets[row.NearBranchTarget] = targets.TryGetValue(row.NearBranchTarget, out var span)
                ? (Math.Min(span.Start, row.IP), Math.Max(span.End, row.IP))
                : (row.IP, row.IP);
        return targets;
    }

    /// <summary>
    /// Lazily yields at most one match per direct call, because every branch that yields also
    /// breaks out of the forward scan. Each stage stops at a label or at any instruction that does
    /// not fall through, so the whole pattern stays inside straight-line runs.
    /// </summary>
    internal static IEnumerable<Match> Matches(List<Instruction> body,
        IReadOnlyDictionary<ulong, (ulong Start, ulong End)> branchTargets)
    {
        // Instruction address -> list position, used to find the join from the guard's branch
        // target.
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < body.Count; i++)
        {
            var row = body[i];
            index[row.IP] = i;
        }

        // Each direct near call is tried as the resolver, whatever it targets.
        for (var resolve = 0; resolve < body.Count; resolve++)
        {
            var call = body[resolve];
            if (call.Mnemonic != Mnemonic.Call || call.Op0Kind != OpKind.NearBranch64) continue;
            // Registers holding the resolver result, starting with the return register.
            var callee = new HashSet<Register> { Register.RAX };
            var store = -1;
            ulong slot = 0;
            // The store must come within three instructions of the call; 64-bit register copies on
            // the way are followed by Track.
            for (var i = resolve + 1; i < body.Count && i <= resolve + 3; i++)
            {
                var row = body[i];
                if (IsLabel(branchTargets, row.IP) || IsControl(row)) break;
                // A 64-bit register-to-RIP-relative store of the result fixes the cache slot.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory && row.IsIPRelativeMemoryOperand
                    && row.MemorySize == MemorySize.UInt64 && row.Op1Kind == OpKind.Register
                    && callee.Contains(row.Op1Register))
                {
                    store = i;
                    slot = row.IPRelativeMemoryAddress;
                    break;
                }
                Track(row, callee, 0);
            }
            // A call whose result is never cached is not a resolver.
            if (store < 0) continue;

            var guard = -1;
            HashSet<ulong> descriptor = [];
            // Searches at most 48 instructions back for the jne. Every RIP-relative lea passed on
            // the way goes into the descriptor, and the search stops at a label or at any
            // control-flow instruction.
            for (var i = resolve - 1; i >= 0 && i >= resolve - 48; i--)
            {
                var row = body[i];
                if (row.Mnemonic == Mnemonic.Jne && row.Op0Kind == OpKind.NearBranch64)
                {
                    guard = i;
                    break;
                }
                // A label on the next instruction means a block boundary lies between the guard
                // and the call.
                if (IsLabel(branchTargets, body[i + 1].IP) || IsControl(row)) break;
                if (row.Mnemonic == Mnemonic.Lea && row.IsIPRelativeMemoryOperand)
                    descriptor.Add(row.IPRelativeMemoryAddress);
            }
            // The instruction after the guard must not be a label, so the resolve path is entered
            // only by falling through the guard, and at least one descriptor address is required.
            if (guard < 0 || IsLabel(branchTargets, body[guard + 1].IP) || descriptor.Count == 0) continue;

            // The guard's branch target is the join, reached directly when the slot already holds
            // a value.
            var mode = body[guard].NearBranchTarget;
            // The join must be reached only by this guard, must lie after the store, and the
            // guard's flags must test the slot.
            if (!branchTargets.TryGetValue(mode, out var span) || span.Start != body[guard].IP
                || span.End != body[guard].IP || !index.TryGetValue(mode, out var join) || join <= store
                || !TryGuardHolders(body, branchTargets, guard, slot, out var guardHolders))
                continue;

            // The path from store to join must run straight and unlabelled; copies of the result,
            // and reloads of the slot, are tracked along it.
            var valid = true;
            for (var i = store + 1; i < join && valid; i++)
            {
                valid = !IsLabel(branchTargets, body[i].IP) && !IsControl(body[i]);
                Track(body[i], callee, slot);
            }
            if (!valid) continue;

            // Only registers that hold the resolved pointer both on the resolve path and at the
            // guard are trusted after the join.
            var survivors = new HashSet<Register>(callee);
            survivors.IntersectWith(guardHolders);
            // Scans forward from the join until another label, a control-flow instruction or a
            // write to the slot.
            for (var i = join; i < body.Count; i++)
            {
                var row = body[i];
                if (i != join && IsLabel(branchTargets, row.IP)) break;
                // The first call or register/memory jmp decides: it must use a surviving register
                // or read the slot itself, otherwise the scan stops with no match.
                if (row.Mnemonic == Mnemonic.Call
                    || (row.Mnemonic == Mnemonic.Jmp && row.Op0Kind is OpKind.Register or OpKind.Memory))
                {
                    var direct = row.Op0Kind == OpKind.Register && survivors.Contains(row.Op0Register);
                    // QwordOffset is accepted as well as UInt64 for a read of the slot itself.
                    var cached = row.Op0Kind == OpKind.Memory && row.IsIPRelativeMemoryOperand
                        && row.IPRelativeMemoryAddress == slot && row.MemorySize is MemorySize.UInt64 or MemorySize.QwordOffset;
                    if (!direct && !cached) break;
                    yield return new(call.NearBranchTarget, slot, body[store].IP, body[guard].IP, mode, row.IP, descriptor);
                    break;
                }
                // Any other branch, or a write to the slot, ends the search before a use is found.
                if (IsControl(row) || WritesMemory(row, slot)) break;
                Track(row, survivors, slot);
            }
        }
    }

    /// <summary>
    /// Confirms that the flags tested by the guard come from the cache slot, and returns the
    /// registers that hold the slot value when the guard is reached.
    /// </summary>
    private static bool TryGuardHolders(
        List<Instruction> body,
        IReadOnlyDictionary<ulong, (ulong Start, ulong End)> branchTargets,
        int guard,
        ulong slot,
        out HashSet<Register> holders)
    {
        holders = [];
        var previous = -1;
        // Looks back at most 16 instructions for the nearest flag-setting instruction, giving up
        // at a block boundary.
        for (var i = guard - 1; i >= 0 && i >= guard - 16; i--)
        {
            if (IsLabel(branchTargets, body[i + 1].IP) || IsControl(body[i])) return false;
            if (body[i].RflagsModified != 0)
            {
                previous = i;
                break;
            }
        }
        // No flag setter within range means the guard cannot be tied to the slot.
        if (previous < 0) return false;

        var flagless = body[previous];
        // Form one: cmp qword [slot], 0. Here true is returned even with no holders, which suits a
        // later call that reads the slot directly.
        if (flagless is { Mnemonic: Mnemonic.Cmp, Op0Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true, IPRelativeMemoryAddress: var memorySlot, MemorySize: MemorySize.UInt64 }
            && memorySlot == slot && flagless.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64
            && flagless.GetImmediate(1) == 0)
        {
            // Loads of the slot between the compare and the guard become holders; a write to the
            // slot fails.
            for (var i = previous + 1; i < guard; i++)
            {
                Track(body[i], holders, slot);
                if (WritesMemory(body[i], slot)) return false;
            }
            return true;
        }

        // Form two: test reg, reg on a full 64-bit register.
        if (flagless is not { Mnemonic: Mnemonic.Test, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register }
            || flagless.Op0Register != flagless.Op1Register
            || flagless.Op0Register.GetSize() != sizeof(ulong))
            return false;
        var register = flagless.Op0Register;

        // The nearest earlier write to that register, within 16 instructions and one block, must
        // be a 64-bit load of the same slot.
        for (var i = previous - 1; i >= 0 && i >= previous - 16; i--)
        {
            var row = body[i];
            if (IsLabel(branchTargets, body[i + 1].IP) || IsControl(row)) return false;
            // Instructions that leave the tested register untouched are skipped.
            if (!Writes(row, register)) continue;
            if (row is not { Mnemonic: Mnemonic.Mov, Op1Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true, IPRelativeMemoryAddress: var loadSlot, MemorySize: MemorySize.UInt64 }
                || loadSlot != slot)
                return false;
            // From the load to the guard, only register copies are followed (slot 0 disables slot
            // reloads), and a slot write fails.
            holders.Add(register);
            for (var j = i + 1; j < guard; j++)
            {
                Track(body[j], holders, 0);
                if (WritesMemory(body[j], slot)) return false;
            }
            // False when the tested register was overwritten before the guard.
            return holders.Count != 0;
        }
        return false;
    }

    /// <summary>
    /// Builds a bit mask of arguments that are stack-frame addresses; for example, a lea rdx,
    /// [rsp+20h] for parameter 1 gives frames = 2. Any such argument must go to a by-ref parameter
    /// with index below 32, or the whole call is rejected.
    /// </summary>
    internal static bool TryFrameArguments(List<Instruction> body, Match match, MethodAnalysisContext import, out int frames)
    {
        frames = 0;
        var frame = FrameRegisters(body);
        foreach (var (index, source, register) in ArgumentSources(body, match, import))
        {
            // Arguments with an unknown or non-frame source leave the mask unchanged.
            if (!IsFrameAddress(body, source, frame, 0)) continue;
            // Indexes of 32 or more cannot fit the int mask, so they are rejected rather than
            // shifted.
            if (index >= 32 || import.Parameters[index].ParameterType is not ByRefTypeAnalysisContext) return false;
            frames |= 1 << index;
        }
        return true;
    }

    /// <summary>
    /// RBP counts as a frame register only when the body sets it from RSP by a mov or an RSP-based
    /// lea.
    /// </summary>
    private static Register[] FrameRegisters(List<Instruction> body)
        => body.Any(r => r.Op0Kind == OpKind.Register && r.Op0Register == Register.RBP
                         && ((r.Mnemonic == Mnemonic.Mov && r.Op1Kind == OpKind.Register && r.Op1Register == Register.RSP)
                             || (r.Mnemonic == Mnemonic.Lea && r.MemoryBase == Register.RSP)))
            ? [Register.RSP, Register.RBP]
            : [Register.RSP];

    /// <summary>
    /// A value is a frame address when it is copied from a frame register or made by an lea with no
    /// index off a frame register, possibly through up to four chained leas.
    /// </summary>
    private static bool IsFrameAddress(List<Instruction> body, int source, Register[] frame, int depth)
    {
        // A negative source means the definition was not found in the body.
        if (source < 0 || depth > 4) return false;
        var row = body[source];
        if (row is { Mnemonic: Mnemonic.Mov, Op1Kind: OpKind.Register })
            return frame.Contains(row.Op1Register);
        if (row is not { Mnemonic: Mnemonic.Lea, IsIPRelativeMemoryOperand: false, MemoryIndex: Register.None })
            return false;
        // A non-frame lea base is traced back to its own definition and checked one level deeper.
        return frame.Contains(row.MemoryBase)
            || IsFrameAddress(body, Source(body, source, row.MemoryBase, frame).Source, frame, depth + 1);
    }

    /// <summary>
    /// True when an argument still holds a value the caller received at entry and the wrapper
    /// parameter cannot take it as it stands. The caller's incoming values are laid out in
    /// argument-register order: hidden return buffer, then this, then the declared parameters.
    /// </summary>
    internal static bool PassesIndirectEntryValue(
        List<Instruction> body,
        Match match,
        MethodAnalysisContext import,
        MethodAnalysisContext caller)
    {
        // Null stands for the hidden return buffer, with no managed type.
        var values = new List<TypeAnalysisContext?>();
        if (X64CallingConventionResolver.IsReturningAnOversizedStructure(caller))
            values.Add(null); // hidden ABI pointer
        if (!caller.IsStatic) values.Add(caller.DeclaringType);
        values.AddRange(caller.Parameters.Select(p => p.ParameterType));

        foreach (var (index, _, register) in ArgumentSources(body, match, import))
        {
            // Only arguments traced unchanged to an entry register are checked, and that register
            // must fall within the caller's incoming values.
            if (register is not { } set || Array.IndexOf(ArgumentRegisters, set) is var pos && (pos < 0 || pos >= values.Count)) continue;
            var value = values[pos];
            // The receiver sits at position 1 when a hidden buffer precedes it, else at 0.
            var receiver = !caller.IsStatic && pos == (values[0] is null ? 1 : 0);
            var target = import.Parameters[index].ParameterType;
            if (value is null)
            {
                // the hidden return buffer may only be passed on as a by-ref of the same return type
                if (target is ByRefTypeAnalysisContext { ElementType: var buffer }
                    && ValueTypeStackBufferRecovery.SameSnapshotType(buffer, caller.ReturnType))
                    continue;
                // Any other use of the hidden buffer rejects the call.
                return true;
            }
            // a value-type argument forwarded from our own parameters must reach the callee as it stands
            if (!receiver && value is not ByRefTypeAnalysisContext && value.IsValueType && !IsScalar(value))
            {
                // For example, an 8-byte struct must match the parameter type or reach it through
                // a leading member, while a 16-byte struct is allowed only into a by-ref of the
                // same type.
                var width = X64CallingConventionResolver.GetByValueSize(value);
                // only a register-sized struct is a single load the callee can take by value
                var loadable = width is 1 or 2 or 4 or 8;
                // a register-sized struct must match the parameter or reach it through a leading-member path;
                // a larger one may only be forwarded as a by-ref of the same type
                var forwarded = loadable
                    ? ValueTypeStackBufferRecovery.SameSnapshotType(target, value)
                      || IlGenerator.TryFindLeadingMemberPath(value, target, caller, out _, true)
                    : target is ByRefTypeAnalysisContext { ElementType: var inout }
                      && ValueTypeStackBufferRecovery.SameSnapshotType(inout, value);
                // A value-type forward that fits neither rule rejects the call.
                if (!forwarded) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects a call where any argument is produced by a 64-bit shr or sar by 32, the upper half
    /// of a value split across two arguments.
    /// </summary>
    internal static bool PassesUpperHalf(List<Instruction> body, Match match, MethodAnalysisContext import)
        => ArgumentSources(body, match, import).Any(source => source.Source is >= 0 and var index
            && body[index] is { Mnemonic: Mnemonic.Shr or Mnemonic.Sar, Op1Kind: OpKind.Immediate8 } row
            && row.Op0Register.GetSize() == sizeof(ulong) && row.GetImmediate(1) == 32);

    /// <summary>
    /// Yields, for each non-floating parameter, the list index of the instruction defining its
    /// value and, when tracing ran back to the start of the body, the entry register it came from.
    /// </summary>
    private static IEnumerable<(int Index, int Source, Register? Register)> ArgumentSources(
        List<Instruction> body, Match match, MethodAnalysisContext import)
    {
        // The call instruction's position is the starting point for every backward trace.
        var call = body.FindIndex(r => r.IP == match.Call);
        var frame = FrameRegisters(body);
        for (var index = 0; index < import.Parameters.Count; index++)
        {
            // floating parameters travel in vector registers
            if (import.Parameters[index].ParameterType.Type is IL2CPP_TYPE_R4 or IL2CPP_TYPE_R8) continue;
            // The first four parameters occupy RCX, RDX, R8 and R9 by position; a skipped floating
            // parameter still uses up its position.
            if (index < ArgumentRegisters.Length)
            {
                var (source, register) = Source(body, call, ArgumentRegisters[index], frame);
                yield return (index, source, register);
                continue;
            }
            // Later parameters live in the outgoing stack area at the offset the Microsoft x64
            // convention gives for their index.
            var offset = X64CallingConventionResolver.GetMicrosoftStackArgumentOffset(index, false);
            // the latest store to this argument's outgoing stack slot before the call
            var store = body.FindLastIndex(call, Math.Min(call + 1, 64),
                r => r.Mnemonic == Mnemonic.Mov && r.Op0Kind == OpKind.Memory && r.MemoryBase == Register.RSP
                     && r.MemoryIndex == Register.None && r.MemoryDisplacement64 == (ulong)offset);
            // A register store is traced to its origin; otherwise the store itself, or -1 when
            // none is found within the 64 instructions before the call, is the source.
            if (store >= 0 && body[store].Op1Kind == OpKind.Register)
            {
                var (origin, register) = Source(body, store, body[store].Op1Register.GetFullRegister(), frame);
                yield return (index, origin, register);
            }
            else
                yield return (index, store, null);
        }
    }

    /// <summary>Track one outgoing-argument register to the non-copy definition that initialises it</summary>
    internal static (int Source, Register? Register) Source(List<Instruction> body, int before,
        Register register, Register[] frame, bool pointer = false)
    {
        // Steps backward from before. It returns (-1, null) when a volatile register crosses a
        // call, (i, null) at the first non-copy write, and (-1, register) when the trace reaches
        // the start of the body with the value unchanged.
        for (var i = before - 1; i >= 0; i--)
        {
            var row = body[i];
            // Non-volatile registers survive calls, so tracing continues past the call for them.
            if (row.FlowControl == FlowControl.Call)
            {
                if (register is Register.RAX or Register.R10 or Register.R11 or Register.RCX or Register.RDX or Register.R8 or Register.R9)
                    return (-1, null); // crossed an earlier call's clobber
                continue;
            }
            if (!Writes(row, register)) continue;
            // A copy from a frame register ends the trace so that the copy itself is the
            // definition; when pointer is set, a copy narrower than 64 bits also ends it.
            if (row is not { Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register } || frame.Contains(row.Op1Register)
                || (pointer && row.Op0Register.GetSize() != sizeof(ulong)))
                return (i, null);
            // A full 64-bit register copy moves tracing to its source; for example, rcx copied
            // from rbx, which was copied from rdx, with no earlier write gives (-1, RDX).
            register = row.Op1Register.GetFullRegister();
        }
        // Reaching index 0 without a write means the value was live at entry in this register.
        return (-1, register);
    }

    /// <summary>
    /// Updates the set of registers known to hold one value: a 64-bit mov from a holder, or from
    /// the slot when slot is non-zero, adds the destination; any other instruction removes every
    /// holder it writes.
    /// </summary>
    private static void Track(Instruction row, HashSet<Register> holders, ulong slot)
    {
        // A 32-bit or narrower copy does not count, so its destination is dropped as a write.
        if (row is { Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Register} && row.Op0Register.GetSize() == sizeof(ulong)
            && (row.Op1Kind == OpKind.Register && holders.Contains(row.Op1Register)
                || slot != 0 && row is { Op1Kind: OpKind.Memory, IsIPRelativeMemoryOperand: true }
                   && row.IPRelativeMemoryAddress == slot && row.MemorySize == MemorySize.UInt64))
        {
            holders.Add(row.Op0Register);
            return;
        }
        // Removal covers any register that Writes reports as written by this instruction,
        // including a mov from an unrelated source.
        holders.RemoveWhere(register => Writes(row, register));
    }

    /// <summary>
    /// Calls, returns, branches and interrupts all count as control flow.
    /// </summary>
    private static bool IsControl(Instruction row) => row.FlowControl != FlowControl.Next;
    /// <summary>
    /// Any address targeted by a branch starts a block.
    /// </summary>
    private static bool IsLabel(IReadOnlyDictionary<ulong, (ulong Start, ulong End)> branchTargets, ulong address)
        => branchTargets.ContainsKey(address);

    /// <summary>True when a static, non-generic method takes and returns only blittable values,
    /// so the runtime needs no marshalling for the call.</summary>
    internal static bool PassesUnmarshalled(MethodAnalysisContext method)
    {
        // Instance and generic methods are always treated as marshalled.
        if (!method.IsStatic || method.GenericParameters.Count != 0) return false;
        // Void, bool and scalar returns pass through unchanged; any other return type means
        // marshalling.
        if (method.ReturnType.Type is not (IL2CPP_TYPE_VOID or IL2CPP_TYPE_BOOLEAN) && !IsScalar(method.ReturnType)) return false;
        foreach (var parameter in method.Parameters)
        {
            var type = parameter.ParameterType;
            if (type is ByRefTypeAnalysisContext buffer)
            {
                if (IsBlittable(buffer.ElementType, 0)) continue;
                return false;
            }
            // Bool is allowed by value only; a by-ref bool or a bool struct field is not blittable
            // under IsBlittable.
            if (type.Type != IL2CPP_TYPE_BOOLEAN && !IsBlittable(type, 0)) return false;
        }
        return true;
    }

    /// <summary>A bit-copyable primitive, pointer or enum representation, whose marshalling is the number loaded unchanged.</summary>
    private static bool IsScalar(TypeAnalysisContext type) => type.Type switch
    {
        IL2CPP_TYPE_I1 or IL2CPP_TYPE_U1 or IL2CPP_TYPE_I2 or IL2CPP_TYPE_U2 or IL2CPP_TYPE_I4 or IL2CPP_TYPE_U4
            or IL2CPP_TYPE_I8 or IL2CPP_TYPE_U8 or IL2CPP_TYPE_R4 or IL2CPP_TYPE_R8 or IL2CPP_TYPE_PTR
            or IL2CPP_TYPE_I or IL2CPP_TYPE_U => true,
        IL2CPP_TYPE_ENUM => type.EnumUnderlyingType is { } underlying && IsScalar(underlying),
        _ => false
    };

    /// <summary>A sequential or explicit layout value type whose instance fields are all blittable; auto layout is rejected.</summary>
    private static bool IsBlittable(TypeAnalysisContext type, int depth)
    {
        // Scalars need no layout check, at any depth.
        if (IsScalar(type)) return true;
        // Nesting deeper than eight levels, generic structs, structs without a definition and auto
        // layout (LayoutMask bits all zero) are rejected.
        if (depth > 8 || type.Type != IL2CPP_TYPE_VALUETYPE || type.Definition is null
            || type is GenericInstanceTypeAnalysisContext || type.GenericParameters.Count != 0
            || (type.Attributes & System.Reflection.TypeAttributes.LayoutMask) == 0)
            return false;
        // A struct with no instance fields is rejected, and every instance field must itself be
        // blittable.
        var fields = type.Fields.Where(field => !field.IsStatic).ToList();
        return fields.Count != 0 && fields.All(field => IsBlittable(field.FieldType, depth + 1));
    }
}
