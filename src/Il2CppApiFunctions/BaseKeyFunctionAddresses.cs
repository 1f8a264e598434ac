/*
 * Finds the addresses of il2cpp runtime helpers in a native binary so that later passes can
 * recognise calls to them. The constructor runs three lookups in a fixed order: exported names,
 * then the jump chains behind those exports, then a scan of every managed method body. Each step
 * compares against addresses set by the steps before it. Code is decoded as x86-64 with Iced, and
 * a body ends at its unwind-data end when one is known, otherwise at a byte cap or its first
 * return. Candidates found at many call sites are merged so that disagreement yields 0, and
 * guarded initialiser calls are tallied so the single most frequent callee wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Il2CppApiFunctions;

/// <summary>
/// Addresses of the il2cpp runtime helpers that compiled managed code calls, which the analysis passes compare call
/// targets with. Found in three steps:
/// 1. the exported API (<c>il2cpp_object_new</c>, <c>il2cpp_value_box</c>, ...) by name;
/// 2. the runtime implementation behind each export, when the export is a thunk that only moves its arguments and
///    jumps on (<c>il2cpp_object_new</c> → <c>vm::Object::New</c>, ...);
/// 3. the code-generation helpers, which are not exported, from the direct calls made by managed method bodies:
///    the callee guarded by a "method initialised" flag is the metadata initialiser, and a callee that is (or thunks
///    to) a runtime implementation found in step 2 is that implementation's code-generation entry.
/// A helper that is not found stays 0.
/// </summary>
public class BaseKeyFunctionAddresses
{
    /// <summary>
    /// FollowThunks follows at most four jumps. With a chain A0→A1→…→A5, the loop stops after hop 3
    /// and returns A4 even if A4 is itself a thunk.
    /// </summary>
    private const int MaxThunkHops = 4;
    /// <summary>
    /// 16 KiB cap on decoded body length; it also clamps ends taken from unwind data.
    /// </summary>
    private const int MaxBodyBytes = 0x4000;

    /// <summary>
    /// Setters are private and only the constructor's lookups assign them. A 32-bit binary never
    /// gets the values from the managed-body scan.
    /// </summary>
    public ulong il2cpp_codegen_initialize_method { get; private set; }
    public ulong il2cpp_codegen_initialize_runtime_metadata { get; private set; }
    public ulong il2cpp_vm_metadatacache_initializemethodmetadata { get; private set; }

    public ulong il2cpp_runtime_class_init_export { get; private set; }
    public ulong il2cpp_runtime_class_init_actual { get; private set; }

    public ulong il2cpp_object_new { get; private set; }
    public ulong il2cpp_vm_object_new { get; private set; }
    public ulong il2cpp_codegen_object_new { get; private set; }

    public ulong il2cpp_array_new_specific { get; private set; }
    public ulong il2cpp_vm_array_new_specific { get; private set; }
    public ulong SzArrayNew { get; private set; }

    public ulong il2cpp_type_get_object { get; private set; }
    public ulong il2cpp_vm_reflection_get_type_object { get; private set; }

    public ulong il2cpp_string_new { get; private set; }
    public ulong il2cpp_vm_string_new { get; private set; }
    public ulong il2cpp_string_new_wrapper { get; private set; }
    public ulong il2cpp_vm_string_newWrapper { get; private set; }
    public ulong il2cpp_codegen_string_new_wrapper { get; private set; }

    public ulong il2cpp_value_box { get; private set; }
    public ulong il2cpp_vm_object_box { get; private set; }
    public ulong il2cpp_object_unbox { get; private set; }
    public ulong il2cpp_vm_object_unbox { get; private set; }

    public ulong il2cpp_vm_object_is_inst { get; private set; }
    public ulong il2cpp_codegen_object_is_inst { get; private set; }

    public ulong il2cpp_resolve_icall { get; private set; }
    public ulong InternalCalls_Resolve { get; private set; }

    public ulong il2cpp_raise_exception { get; private set; }
    public ulong il2cpp_vm_exception_raise { get; private set; }
    public ulong il2cpp_codegen_raise_exception { get; private set; }

    /// <summary>Every helper by name, found or not (0).</summary>
    public IReadOnlyList<KeyValuePair<string, ulong>> Pairs { get; }

    /// <summary>
    /// The nonzero values of Pairs, built once at the end of the constructor; later changes to the
    /// properties are not seen by IsKeyFunctionAddress.
    /// </summary>
    private readonly HashSet<ulong> _addresses;

    public BaseKeyFunctionAddresses(ApplicationAnalysisContext app)
    {
        var binary = app.Binary;

        // The order is required: FindRuntimeImplementations starts from the export addresses, and
        // FindCodegenHelpers matches callees against both exports and implementations.
        FindExports(binary);
        FindRuntimeImplementations(binary);
        FindCodegenHelpers(app);

        // A new helper property must also be listed here, or it will be missing from Pairs and
        // from the lookup set.
        Pairs = new List<KeyValuePair<string, ulong>>
        {
            new(nameof(il2cpp_codegen_initialize_method), il2cpp_codegen_initialize_method),
            new(nameof(il2cpp_codegen_initialize_runtime_metadata), il2cpp_codegen_initialize_runtime_metadata),
            new(nameof(il2cpp_vm_metadatacache_initializemethodmetadata), il2cpp_vm_metadatacache_initializemethodmetadata),
            new(nameof(il2cpp_runtime_class_init_export), il2cpp_runtime_class_init_export),
            new(nameof(il2cpp_runtime_class_init_actual), il2cpp_runtime_class_init_actual),
            new(nameof(il2cpp_object_new), il2cpp_object_new),
            new(nameof(il2cpp_vm_object_new), il2cpp_vm_object_new),
            new(nameof(il2cpp_codegen_object_new), il2cpp_codegen_object_new),
            new(nameof(il2cpp_array_new_specific), il2cpp_array_new_specific),
            new(nameof(il2cpp_vm_array_new_specific), il2cpp_vm_array_new_specific),
            new(nameof(SzArrayNew), SzArrayNew),
            new(nameof(il2cpp_type_get_object), il2cpp_type_get_object),
            new(nameof(il2cpp_vm_reflection_get_type_object), il2cpp_vm_reflection_get_type_object),
            new(nameof(il2cpp_string_new), il2cpp_string_new),
            new(nameof(il2cpp_vm_string_new), il2cpp_vm_string_new),
            new(nameof(il2cpp_string_new_wrapper), il2cpp_string_new_wrapper),
            new(nameof(il2cpp_vm_string_newWrapper), il2cpp_vm_string_newWrapper),
            new(nameof(il2cpp_codegen_string_new_wrapper), il2cpp_codegen_string_new_wrapper),
            new(nameof(il2cpp_value_box), il2cpp_value_box),
            new(nameof(il2cpp_vm_object_box), il2cpp_vm_object_box),
            new(nameof(il2cpp_object_unbox), il2cpp_object_unbox),
            new(nameof(il2cpp_vm_object_unbox), il2cpp_vm_object_unbox),
            new(nameof(il2cpp_vm_object_is_inst), il2cpp_vm_object_is_inst),
            new(nameof(il2cpp_codegen_object_is_inst), il2cpp_codegen_object_is_inst),
            new(nameof(il2cpp_resolve_icall), il2cpp_resolve_icall),
            new(nameof(InternalCalls_Resolve), InternalCalls_Resolve),
            new(nameof(il2cpp_raise_exception), il2cpp_raise_exception),
            new(nameof(il2cpp_vm_exception_raise), il2cpp_vm_exception_raise),
            new(nameof(il2cpp_codegen_raise_exception), il2cpp_codegen_raise_exception),
        };

        _addresses = Pairs.Select(p => p.Value).Where(v => v != 0).ToHashSet();
    }

    /// <summary>True if <paramref name="target"/> is the address of one of the helpers found.</summary>
    public bool IsKeyFunctionAddress(ulong target) => target != 0 && _addresses.Contains(target);

    /// <summary>
    /// Any exception from the export lookup is treated as "not exported" and gives 0.
    /// </summary>
    private static ulong FindExport(Il2CppBinary binary, string name)
    {
        try
        {
            return binary.GetVirtualAddressOfExportedFunctionByName(name);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private void FindExports(Il2CppBinary binary)
    {
        ulong Export(string name) => FindExport(binary, name);

        il2cpp_object_new = Export("il2cpp_object_new");
        il2cpp_array_new_specific = Export("il2cpp_array_new_specific");
        il2cpp_type_get_object = Export("il2cpp_type_get_object");
        il2cpp_string_new = Export("il2cpp_string_new");
        il2cpp_string_new_wrapper = Export("il2cpp_string_new_wrapper");
        il2cpp_value_box = Export("il2cpp_value_box");
        il2cpp_object_unbox = Export("il2cpp_object_unbox");
        il2cpp_resolve_icall = Export("il2cpp_resolve_icall");
        il2cpp_raise_exception = Export("il2cpp_raise_exception");
        // The property name differs from the export it is looked up by.
        il2cpp_runtime_class_init_export = Export("il2cpp_runtime_class_init");
    }

    private void FindRuntimeImplementations(Il2CppBinary binary)
    {
        // Gives 0 when the export is missing or is not a thunk. For example, an export whose body
        // is `mov rcx, rdx; jmp I` yields I, while an export that opens with `push rbx` resolves
        // to itself and so yields 0.
        ulong Behind(ulong export) => export == 0 ? 0 : FollowThunks(binary, export) is var target && target != export ? target : 0;

        il2cpp_vm_object_new = Behind(il2cpp_object_new);
        il2cpp_vm_array_new_specific = Behind(il2cpp_array_new_specific);
        il2cpp_vm_reflection_get_type_object = Behind(il2cpp_type_get_object);
        il2cpp_vm_string_new = Behind(il2cpp_string_new);
        il2cpp_vm_string_newWrapper = Behind(il2cpp_string_new_wrapper);
        il2cpp_vm_object_box = Behind(il2cpp_value_box);
        il2cpp_vm_object_unbox = Behind(il2cpp_object_unbox);
        InternalCalls_Resolve = Behind(il2cpp_resolve_icall);
        il2cpp_vm_exception_raise = Behind(il2cpp_raise_exception);
        il2cpp_runtime_class_init_actual = Behind(il2cpp_runtime_class_init_export);
    }

    private void FindCodegenHelpers(ApplicationAnalysisContext app)
    {
        var binary = app.Binary;
        // The scan decodes 64-bit code and matches rcx/ecx argument patterns, so 32-bit binaries
        // leave every helper from this step at 0.
        if (binary.is32Bit)
            return;

        // Entry points of managed methods. Calls into them are skipped, so only runtime and helper
        // targets are tallied.
        var managed = app.MethodsByAddress.Keys.Where(address => address != 0).ToHashSet();
        // Guarded calls whose argument is a `lea rcx, [rip+…]` usage address; the other dictionary
        // below counts those passing a `mov ecx, imm32` token.
        var guardedRuntimeMetadata = new Dictionary<ulong, int>();
        var guardedMethodIndex = new Dictionary<ulong, int>();
        var callees = new HashSet<ulong>();

        foreach (var entry in managed)
        {
            // With an exact end the whole body is decoded past any return; with only the cap,
            // decoding stops at the first return or trap.
            var (end, exact) = BodyEnd(binary, entry);
            var body = Decode(binary, entry, end, stopAtReturn: !exact);
            for (var i = 0; i < body.Count; i++)
            {
                var instruction = body[i];
                // Only direct `call rel32` instructions are considered; calls through a register
                // or memory are ignored.
                if (instruction.Code != Code.Call_rel32_64)
                    continue;

                var target = instruction.NearBranchTarget;
                if (target == 0 || managed.Contains(target))
                    continue;

                callees.Add(target);
                // Every non-managed direct call target becomes a callee for the later matching,
                // whether or not it sits in an initialisation guard.
                if (IsGuardedInitializerCall(body, i, out var byToken))
                {
                    var counts = byToken ? guardedMethodIndex : guardedRuntimeMetadata;
                    counts[target] = counts.GetValueOrDefault(target) + 1;
                }
            }
        }

        // A tie for the top count gives 0. For example, {A:40, B:3} gives A, but {A:40, B:40}
        // gives 0.
        il2cpp_codegen_initialize_runtime_metadata = MostFrequent(guardedRuntimeMetadata);
        il2cpp_codegen_initialize_method = MostFrequent(guardedMethodIndex);
        if (il2cpp_codegen_initialize_method != 0)
        {
            // The metadata-cache implementation is whatever the initialiser thunks to; it stays 0
            // if the initialiser is not a thunk.
            var behind = FollowThunks(binary, il2cpp_codegen_initialize_method);
            il2cpp_vm_metadatacache_initializemethodmetadata = behind != il2cpp_codegen_initialize_method ? behind : 0;
        }

        // vm::Object::IsInst is not exported: it is the callee that null-tests its object and asks
        // il2cpp_class_is_assignable_from (or the implementation behind it) about the object's class.
        var assignable = FindExport(binary, "il2cpp_class_is_assignable_from");
        // Without this export both is-instance helpers stay 0, because the later match needs a
        // nonzero il2cpp_vm_object_is_inst.
        if (assignable != 0)
        {
            // Both the export and its implementation are accepted below, since a callee may call
            // either one.
            var assignableActual = FollowThunks(binary, assignable);
            foreach (var callee in callees)
                if (IsInstanceTest(binary, callee, assignable, assignableActual))
                    il2cpp_vm_object_is_inst = Pick(il2cpp_vm_object_is_inst, callee);
            // Two or more distinct matching callees make the result 0.
            il2cpp_vm_object_is_inst = Settle(il2cpp_vm_object_is_inst);
        }

        foreach (var callee in callees)
        {
            var resolved = FollowThunks(binary, callee);
            if (resolved == 0)
                continue;

            // `&&` binds tighter than `||`, so a callee matches if it resolves to the
            // implementation, or to the export itself when that is nonzero. A callee that is the
            // export itself also matches, since it resolves to the implementation. The first
            // matching branch wins.
            if (resolved == il2cpp_vm_object_new || resolved == il2cpp_object_new && resolved != 0)
                il2cpp_codegen_object_new = Pick(il2cpp_codegen_object_new, callee);
            else if (resolved == il2cpp_vm_array_new_specific || resolved == il2cpp_array_new_specific && resolved != 0)
                SzArrayNew = Pick(SzArrayNew, callee);
            else if (resolved == il2cpp_vm_exception_raise || resolved == il2cpp_raise_exception && resolved != 0)
                il2cpp_codegen_raise_exception = Pick(il2cpp_codegen_raise_exception, callee);
            else if (resolved == il2cpp_vm_object_is_inst && resolved != 0)
                il2cpp_codegen_object_is_inst = Pick(il2cpp_codegen_object_is_inst, callee);
            else if (resolved == il2cpp_vm_string_newWrapper || resolved == il2cpp_string_new_wrapper && resolved != 0)
                il2cpp_codegen_string_new_wrapper = Pick(il2cpp_codegen_string_new_wrapper, callee);
        }

        // Ambiguous (more than one distinct entry) is recorded as not found.
        il2cpp_codegen_object_new = Settle(il2cpp_codegen_object_new);
        SzArrayNew = Settle(SzArrayNew);
        il2cpp_codegen_raise_exception = Settle(il2cpp_codegen_raise_exception);
        il2cpp_codegen_string_new_wrapper = Settle(il2cpp_codegen_string_new_wrapper);
        il2cpp_codegen_object_is_inst = Settle(il2cpp_codegen_object_is_inst);
    }

    /// <summary>
    /// A body that opens with <c>test rcx, rcx</c> and makes a direct call of the class-assignability test.
    /// </summary>
    private static bool IsInstanceTest(Il2CppBinary binary, ulong callee, ulong assignable, ulong assignableActual)
    {
        // The whole body is decoded when its end is known, otherwise the first 0x100 bytes. Either
        // way at most 64 instructions are read, and decoding does not stop at a return.
        var (end, exact) = BodyEnd(binary, callee);
        var body = Decode(binary, callee, exact ? end : callee + 0x100, stopAtReturn: false, 64);
        // The first instruction must test rcx against itself, which is a null check of the first
        // integer argument in the Windows x64 convention. The assignability call can appear
        // anywhere in the decoded range, and its target is resolved through thunks before
        // comparing.
        return body is [{ Mnemonic: Mnemonic.Test, Op0Register: Register.RCX, Op1Register: Register.RCX }, ..]
               && body.Any(instruction => instruction.Code == Code.Call_rel32_64
                                          && FollowThunks(binary, instruction.NearBranchTarget) is var target
                                          && (target == assignable || target == assignableActual));
    }

    /// <summary>
    /// A marker for "two different candidates seen"; Settle turns it into 0.
    /// </summary>
    private const ulong Ambiguous = ulong.MaxValue;

    /// <summary>
    /// For example: (0, A) gives A; (A, A) gives A; (A, B) gives Ambiguous; and Ambiguous stays
    /// Ambiguous for any other candidate.
    /// </summary>
    private static ulong Pick(ulong current, ulong candidate) => current == 0 || current == candidate ? candidate : Ambiguous;

    private static ulong Settle(ulong value) => value == Ambiguous ? 0 : value;

    private static ulong MostFrequent(Dictionary<ulong, int> counts)
    {
        if (counts.Count == 0)
            return 0;

        // Only the top two counts matter: equal counts mean there is no unique winner.
        var ordered = counts.OrderByDescending(pair => pair.Value).ToList();
        return ordered.Count > 1 && ordered[1].Value == ordered[0].Value ? 0 : ordered[0].Key;
    }

    /// <summary>
    /// The initialisation guard emitted at the top of managed methods that use metadata:
    /// <c>cmp byte [rip+flag], 0; jne skip; (lea rcx, [rip+usage] | mov ecx, token); call helper; mov byte [rip+flag], 1</c>.
    /// </summary>
    private static bool IsGuardedInitializerCall(List<Instruction> body, int callIndex, out bool byToken)
    {
        byToken = false;
        // The pattern needs three instructions before the call and one after it, so calls near
        // either end of the body are rejected.
        if (callIndex < 3 || callIndex + 1 >= body.Count)
            return false;

        var argument = body[callIndex - 1];
        var branch = body[callIndex - 2];
        var check = body[callIndex - 3];
        var set = body[callIndex + 1];

        // A rip-relative `lea rcx` passes a usage address (not by token); a `mov ecx, imm32`
        // passes a token.
        if (argument.Code == Code.Lea_r64_m && argument.Op0Register == Register.RCX && argument.IsIPRelativeMemoryOperand)
            byToken = false;
        else if (argument.Code == Code.Mov_r32_imm32 && argument.Op0Register == Register.ECX)
            byToken = true;
        else
            return false;

        // Any conditional branch is accepted; its condition and target are not checked.
        if (branch.FlowControl != FlowControl.ConditionalBranch)
            return false;

        // The compare must read one byte at a rip-relative address against immediate 0.
        if (check.Mnemonic != Mnemonic.Cmp || check.Op0Kind != OpKind.Memory || !check.IsIPRelativeMemoryOperand ||
            check.MemorySize != MemorySize.UInt8 || check.Op1Kind is not (OpKind.Immediate8 or OpKind.Immediate8to32) ||
            check.GetImmediate(1) != 0)
            return false;

        // After the call, the same flag byte must be set to 1, which ties the guard's check and
        // its set together.
        return set.Mnemonic == Mnemonic.Mov && set.Op0Kind == OpKind.Memory && set.IsIPRelativeMemoryOperand &&
               set.IPRelativeMemoryAddress == check.IPRelativeMemoryAddress && set.Op1Kind == OpKind.Immediate8 &&
               set.Immediate8 == 1;
    }

    /// <summary>
    /// Follows functions that only set up arguments in registers and jump on, returning the final target.
    /// Returns <paramref name="address"/> itself when it is not such a thunk.
    /// </summary>
    private static ulong FollowThunks(Il2CppBinary binary, ulong address)
    {
        var seen = new HashSet<ulong>();
        // The seen set stops on a jump cycle and returns the address that repeats; a zero address
        // ends the loop at once.
        for (var hop = 0; hop < MaxThunkHops && address != 0 && seen.Add(address); hop++)
        {
            // A thunk is looked for only in its first 8 instructions or 64 bytes, whichever ends
            // first.
            var body = Decode(binary, address, address + 64, true, 8);
            ulong next = 0;
            foreach (var instruction in body)
            {
                // Only an unconditional near jump ends a thunk; its target becomes the next hop.
                if (instruction.Code == Code.Jmp_rel32_64 || instruction.Code == Code.Jmp_rel8_64)
                {
                    next = instruction.NearBranchTarget;
                    break;
                }

                // A call, stack write or any other non-setup instruction before the jump means
                // this address is not a thunk.
                if (!IsArgumentSetup(instruction))
                    break;
            }

            // No jump was found at this hop, so the current address is the final target.
            if (next == 0)
                return address;
            address = next;
        }

        return address;
    }

    private static bool IsArgumentSetup(Instruction instruction)
    {
        // The destination must be a register; any write to memory disqualifies the instruction.
        if (instruction.Op0Kind != OpKind.Register)
            return false;

        // Allowed setups are register or immediate moves, `xor r, r` zeroing, and a `lea` that is
        // neither rip-relative nor based on rsp.
        return instruction.Mnemonic switch
        {
            Mnemonic.Mov => instruction.Op1Kind is OpKind.Register or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate32to64,
            Mnemonic.Xor => instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register,
            Mnemonic.Lea => !instruction.IsIPRelativeMemoryOperand && instruction.MemoryBase != Register.RSP,
            _ => false
        };
    }

    /// <summary>The function's end from its unwind data (exact), or a cap.</summary>
    private static (ulong End, bool Exact) BodyEnd(Il2CppBinary binary, ulong start)
    {
        try
        {
            // The unwind end is used only if it lies past the start; it is still marked exact when
            // the cap cuts it short.
            if (binary.TryGetFunctionEnd(start, out var end) && end > start)
                return (Math.Min(end, start + MaxBodyBytes), true);
        }
        catch (Exception)
        {
            // No unwind data for this address: decode up to the cap.
        }

        // Reached when there is no usable unwind end: decoding runs to the cap and the end is
        // marked not exact.
        return (start + MaxBodyBytes, false);
    }

    private static List<Instruction> Decode(Il2CppBinary binary, ulong start, ulong end, bool stopAtReturn, int maxInstructions = int.MaxValue)
    {
        var result = new List<Instruction>();
        // An unmapped address, or a raw offset outside the file, gives an empty list.
        if (end <= start || !binary.TryMapVirtualAddressToRaw(start, out var raw) || raw < 0 || raw >= binary.RawLength)
            return result;

        // Reading is clamped to the bytes left in the file after the raw offset.
        var length = (int)Math.Min((long)(end - start), binary.RawLength - raw);
        var bytes = binary.GetRawBinaryArray();
        // The decoder's IP starts at the virtual address, so NearBranchTarget and rip-relative
        // addresses come out as virtual addresses.
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes, (int)raw, length), start);
        while (decoder.IP < start + (ulong)length && result.Count < maxInstructions)
        {
            decoder.Decode(out var instruction);
            // Decoding stops at the first invalid instruction, such as data or a truncated final
            // instruction.
            if (instruction.IsInvalid)
                break;

            result.Add(instruction);
            // Without unwind data the end is a cap: stop at the first return or padding trap.
            if (stopAtReturn && instruction.FlowControl is FlowControl.Return or FlowControl.Interrupt)
                break;
        }

        return result;
    }
}
