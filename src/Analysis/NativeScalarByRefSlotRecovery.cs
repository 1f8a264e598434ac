/*
 * Recovers the type of a stack slot that a 64-bit x86 method zeroes and passes by reference to a
 * static callee expecting a ref to a four-byte enum. Run picks direct calls whose single resolved
 * target passes Original and Enum4, proves the caller's native byte range from unwind data, and
 * disassembles that range. For each qualifying by-ref argument it calls Seed, which checks the
 * ISIL shape (one zero store of width 4 into an untyped stack local, one address-of move, then the
 * call) and that no other local overlaps the slot. Seed confirms the same pattern in native code
 * by calling back into Matches. Only when both checks pass is the slot typed as the enum and its
 * store rewritten to a literal zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using static LibCpp2IL.BinaryStructures.Il2CppTypeEnum;
using LibCpp2IL.PE;
using static LibCpp2IL.BinaryStructures.Il2CppTypeEnum;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

internal static class NativeScalarByRefSlotRecovery
{
    /// <summary>
    /// Returns true if at least one slot was seeded. Returns false without changes when any
    /// precondition on the graph, binary or native range fails.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries with the x86 instruction set are handled. A graph without calls
        // cannot contain the pattern.
        if (method.ControlFlowGraph is not { } graph || method.AppContext.Binary is not PE { is32Bit: false } binary || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet || !graph.Instructions.Any(r => r.IsCall))
            return false;

        List<(ISIL.Instruction Call, MethodAnalysisContext Target)> targets = [];
        foreach (ISIL.Instruction call in graph.Instructions.Where(r => r.OpCode is ISIL.OpCode.Call or ISIL.OpCode.CallVoid))
        {
            // A call is kept only if its address resolves to exactly one method. That method must
            // pass Original and have at least one by-ref parameter whose element type passes
            // Enum4.
            if (!WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out ulong pointer) || !method.AppContext.MethodsByAddress.TryGetValue(pointer, out var matches) || matches.Count != 1 || !Original(matches[0]) || !matches[0].Parameters.Any(p => p.DefaultParameterType is ByRefTypeAnalysisContext { ElementType: var type } && Enum4(type)))
                continue;
            targets.Add((call, matches[0]));
        }

        // The native range must begin exactly at the method pointer and span at most 0x4000 bytes.
        // It must have no exceptional entries and must map to one contiguous raw block. The tail
        // check requires the raw distance to equal the virtual distance, so the later Array.Copy
        // reads exactly this function.
        if (targets.Count == 0 ||
            !NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out ulong start, out ulong end, true) ||
            start != method.UnderlyingPointer ||
            end <= start ||
            end - start > 0x4000 ||
            !NativeExceptionalEntryProof.TryRead(binary, start, end, out HashSet<ulong> entries, out _) || entries.Count != 0 ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, checked((int)(end - start))) ||
            !binary.IsFileBackedData(start, checked((int)(end - start))) ||
            !binary.TryMapVirtualAddressToRaw(start, out long raw) ||
            !binary.TryMapVirtualAddressToRaw(end - 1, out long tail) ||
            raw < 0 ||
            tail - raw != (long)(end - start - 1) ||
            tail >= binary.RawLength)
            return false;

        byte[] bytes = new byte[checked((int)(end - start))];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        InstructionList native = X86Utils.Disassemble(bytes, start, false);

        // An address counts as a foreign entry when it lies outside this function and unwind data
        // shows a range starting exactly there.
        bool ForeignEntry(ulong address) => (address < start || address >= end) && NativeUnwindFunctionOwnership.TryGetRange(binary, address, out ulong entryStart, out _, false) && entryStart == address;
        bool Entry(ulong address)
        {
            if (ForeignEntry(address))
                return true;
            // Otherwise the address may still be a five-byte thunk. That thunk must lie outside
            // this function and its five bytes must map contiguously into the file before they are
            // copied and checked.
            if (address >= start && address < end || !binary.IsFileBackedData(address, 5) || !binary.TryMapVirtualAddressToRaw(address, out long thunkRaw) || !binary.TryMapVirtualAddressToRaw(address + 4, out long thunkTail) || thunkRaw < 0 || thunkTail - thunkRaw != 4 || thunkTail >= binary.RawLength)
                return false;
            byte[] thunk = new byte[5];
            Array.Copy(binary.GetRawBinaryArray(), thunkRaw, thunk, 0, thunk.Length);
            return NativeReturnedOutputPointerProof.IsStatelessEntryThunk(thunk, address, ForeignEntry);
        }

        bool changed = false;
        foreach ((ISIL.Instruction call, MethodAnalysisContext target) in targets)
        {
            // Calls already given a return buffer are skipped. A call whose first operand names a
            // method other than the resolved target is also skipped.
            if (call.ReturnBufferRecovered || call.NativeTrailingReturnBuffer || call.Operands.Count == 0 || call.Operands[0] is MethodAnalysisContext { } receiver && receiver != target)
                continue;
            // Call carries two operands ahead of the arguments and CallVoid carries one. For
            // example, a Call to a three-parameter target must have 5 or 6 operands; one extra
            // trailing operand is tolerated.
            int shift = call.OpCode == ISIL.OpCode.Call ? 2 : 1;
            if (call.Operands.Count != shift + target.Parameters.Count && call.Operands.Count != shift + target.Parameters.Count + 1)
                continue;
            // Only the first four parameters are tried, matching the four register slots that
            // Matches knows.
            for (int n = 0; n < target.Parameters.Count && n < 4; n++)
            {
                if (target.Parameters[n].DefaultParameterType is not ByRefTypeAnalysisContext { ElementType: var type } || !Enum4(type))
                    continue;
                // In the callback, init is Seed's zero store and setup is its address-of move.
                // Their addresses, plus the call's, locate the native mov, lea and call.
                if (Seed(graph, call, shift + n, type, method.FrameAccessWidths, (init, setup) => Matches(native, init.Address, setup.Address, call.Address, n, target.UnderlyingPointer, Entry)))
                {
                    changed = true;
                    // Setting the variable to "1" logs each seeded slot to standard error.
                    if (Environment.GetEnvironmentVariable("CPP2IL_SCALAR_BYREF_TRACE") == "1")
                        Console.Error.WriteLine($"[scalar-byref] {method.FullName} {call.Address:X}: seeded {type.FullName}");
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Accepts only a plain static, non-generic, non-abstract, non-P/Invoke method with no
    /// overrides on it, its parameters or its declaring type. Its pointer must be its definition's
    /// own, and its return type must be void, bool, int or uint.
    /// </summary>
    private static bool Original(MethodAnalysisContext m) => m.Definition is { MethodPointer: not 0 } && m.UnderlyingPointer == m.Definition.MethodPointer && m.IsStatic && !m.IsAbstract && m is not ConcreteGenericMethodAnalysisContext && m.GenericParameters.Count == 0 && m.OverrideAttributes == null && m.OverrideImplAttributes == null && m.OverrideReturnType == null && (m.DefaultAttributes & System.Reflection.MethodAttributes.PinvokeImpl) == 0 && m.DeclaringType is { Definition: not null, OverrideAttributes: null, OverrideBaseType: null } blueprint && !GenericInstantiation.HasAnyGenericParameters(blueprint) && blueprint is not (WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext) && m.Definition.parameterCount == m.Parameters.Count && m.Parameters.All(p => p.Definition != null && p.OverrideParameterType == null && p.OverrideAttributes == null) && m.DefaultReturnType.Type is IL2CPP_TYPE_VOID or IL2CPP_TYPE_BOOLEAN or IL2CPP_TYPE_I4 or IL2CPP_TYPE_U4;

    /// <summary>
    /// True for a non-generic enum whose single instance field is an int or uint at offset 0 and
    /// whose definition has InstanceSize 20.
    /// </summary>
    internal static bool Enum4(TypeAnalysisContext type)
    {
        if (type.Definition == null || !type.IsEnumType || GenericInstantiation.HasAnyGenericParameters(type) || type is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext || type.OverrideAttributes != null || type.OverrideBaseType != null)
            return false;
        FieldAnalysisContext[]? fields = type.Fields.Where(static f => !f.IsStatic).ToArray();
        return fields is [{ BackingData: not null, OverrideAttributes: null, OverrideFieldType: null, OverrideOffset: null, DefaultOffset: 0 } field] && field.DeclaringType == type && field.DefaultFieldType.Type is IL2CPP_TYPE_I4 or IL2CPP_TYPE_U4 && type.Definition.InstanceSize == 20;
    }

    /// <summary>
    /// Operand is the index of the by-ref argument in call's operands. Widths maps an (instruction,
    /// operand index) pair to the byte width of that access. Native receives the zero store and the
    /// address-of move and must confirm them in machine code.
    /// </summary>
    internal static bool Seed(ISILControlFlowGraph graph, ISIL.Instruction call, int operand, TypeAnalysisContext type, IReadOnlyDictionary<(ISIL.Instruction, int), int> widths, Func<ISIL.Instruction, ISIL.Instruction, bool> native)
    {
        if (!Enum4(type) || operand >= call.Operands.Count || call.Operands[operand] is not LocalVariable local)
            return false;

        List<ISIL.Instruction> all = graph.Instructions;
        // Groups every instruction by the local it writes, so each "single definition" check below
        // is a length-one array test.
        Dictionary<LocalVariable, ISIL.Instruction[]> defs = all.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        DominatorInfo dominance = DominatorInfo.ForDominanceQueries(graph);
        // A is before at when a's block dominates at's block. Within the same block, a must also
        // come earlier in the instruction list.
        bool Before(ISIL.Instruction a, ISIL.Instruction at) => graph.FindBlockByInstruction(a) is { } ab && graph.FindBlockByInstruction(at) is { } ap && dominance.Dominates(ab, ap) && (!ReferenceEquals(ab, ap) || ab.Instructions.IndexOf(a) < ab.Instructions.IndexOf(at));
        // Decides whether value is zero, either as an integer literal or through a chain of single
        // plain Move definitions that each precede their use. Seen stops cycles and limits the
        // chain to 8 locals.
        bool Zero(object? value, ISIL.Instruction use, HashSet<LocalVariable> seen)
        {
            if (value is int i32)
                return i32 == 0;
            if (value is uint u32)
                return u32 == 0;
            if (value is long i64)
                return i64 == 0;
            if (value is ulong u64)
                return u64 == 0;
            if (value is not LocalVariable local || seen.Count >= 8)
                return false;
            if (!seen.Add(local))
                return false;
            if (!defs.TryGetValue(local, out var locals))
                return false;
            if (locals is not [{ OpCode: ISIL.OpCode.Move, Destination: LocalVariable } def])
                return false;
            return def is { OpCode: ISIL.OpCode.Move, NumericConversion: null, WidthExtension: null, Operands.Count: 2 } && Before(def, use) && Zero(def.Operands[1], def, seen);
        }

        // Requires the argument local to have one plain Move definition, taking the address of an
        // untyped stack local. That buffer must itself have exactly one definition: a 4-byte store
        // of zero that precedes the address-of move, which precedes the call.
        if (!defs.TryGetValue(local, out ISIL.Instruction[]? callers) || callers is not [{ OpCode: ISIL.OpCode.Move, Operands.Count: 2 } load] || load is not { NumericConversion: null, WidthExtension: null, Operands: [_, AddressOfOperand { Value: LocalVariable buffer }] } || !Before(load, call) ||
            buffer.Type != null || !ValueTypeStackBufferRecovery.TryGetStackOffset(buffer, out int offset) || !defs.TryGetValue(buffer, out ISIL.Instruction[]? stores) || stores is not [{ OpCode: ISIL.OpCode.Move, Operands.Count: 2 } setup] ||
            setup is not { NumericConversion: null, WidthExtension: null } || !Before(setup, load) || !widths.TryGetValue((setup, 0), out int width) || width != 4 || !Zero(setup.Operands[1], setup, []) ||
            !native(setup, load))
            return false;

        // Records the widest access seen for each local, used as its extent in the overlap check.
        Dictionary<LocalVariable, int> lifetimes = [];
        foreach (ISIL.Instruction instruction in all)
            for (int i = 0; i < instruction.Operands.Count; i++)
                if (instruction.Operands[i] is LocalVariable l && widths.TryGetValue((instruction, i), out int bytes) && bytes > 0)
                    lifetimes[l] = Math.Max(lifetimes.GetValueOrDefault(l), bytes);

        foreach (ISIL.Instruction instruction in all)
        {
            for (int i = 0; i < instruction.Operands.Count; i++)
            foreach (LocalVariable current in Locals(instruction.Operands[i]))
            {
                if (!ReferenceEquals(current, buffer) && ValueTypeStackBufferRecovery.TryGetStackOffset(current, out int currentOffset))
                {
                    var hasLifetime = lifetimes.TryGetValue(current, out int currentWidth);
                    // Any other stack local overlapping bytes [offset, offset+4) rejects the slot;
                    // a lower local with no recorded width counts as overlapping. For example,
                    // with offset 0x20, a local at 0x1C of width 8 ends at 0x24 and is rejected,
                    // while width 4 ends at 0x20 and is kept. A local at 0x22 is always rejected.
                    if (currentOffset == offset || currentOffset > offset && currentOffset < offset + 4 || currentOffset < offset && (!hasLifetime || (long)currentOffset + currentWidth > offset))
                        return false;
                }

                // The buffer may appear only as the store's destination and inside the address-of.
                // The argument local may appear only as the move's destination and as the call
                // argument. Any other use rejects the slot.
                if (ReferenceEquals(current, buffer) && (!ReferenceEquals(instruction, setup) || i != 0) && (!ReferenceEquals(instruction, load) || i != 1) || ReferenceEquals(current, local) && (!ReferenceEquals(instruction, load) || i != 0) && (!ReferenceEquals(instruction, call) || i != operand))
                    return false;
            }
        }
        buffer.Type = type;
        // Normalises the zero source, which may have been a local chain, to a literal int zero.
        setup.Operands[1] = 0;
        return true;
    }

    /// <summary>
    /// Yields every local inside an operand, looking through address-of, memory base and index, and
    /// field references.
    /// </summary>
    private static IEnumerable<LocalVariable> Locals(object? operand) => operand switch
    {
        LocalVariable l => [l],
        AddressOfOperand a => Locals(a.Value),
        MemoryOperand m => Locals(m.Base).Concat(Locals(m.Index)),
        FieldReference f => Locals(f.Local).Concat(Locals(f.Parent)),
        _ => []
    };

    internal static bool Matches(IReadOnlyList<Instruction> body, ulong initAddress, ulong setupAddress, ulong callAddress, int parameter, ulong target, Func<ulong, bool>? entry = null)
    {
        // Parameter must be 0 to 3. Any invalid, privileged, lock-, rep-, repne- or
        // segment-prefixed instruction anywhere in the body rejects the match.
        if (parameter is < 0 or > 3 || body.Count == 0 || body.Any(n => n.IsInvalid || n.IsPrivileged || n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != 0))
            return false;

        Dictionary<ulong, int> index = body.Select(static (n, i) => (n.IP, i)).ToDictionary(static p => p.IP, static p => p.i);
        // All three addresses must be instruction starts in the body, in the order zero store,
        // lea, call.
        if (!index.TryGetValue(initAddress, out int initializer) || !index.TryGetValue(setupAddress, out int setup) || !index.TryGetValue(callAddress, out int call) || initializer >= setup || setup >= call)
            return false;

        Register parameterRegister = new[] { Register.RCX, Register.RDX, Register.R8, Register.R9 }[parameter];
        Instruction local = body[initializer], store = body[setup], calling = body[call];
        // Expects a mov of a 32-bit register into [rsp+d], then lea of the parameter register from
        // [rsp+d] with the same d, then a direct rel32 call to the target.
        if (calling.Code != Code.Call_rel32_64 || calling.NearBranchTarget != target || store.Code != Code.Lea_r64_m || store.Op0Register != parameterRegister || store.MemoryBase != Register.RSP || store.MemoryIndex != Register.None || local.Code != Code.Mov_rm32_r32 || local.Op0Kind != OpKind.Memory || local.MemoryBase != Register.RSP || local.MemoryIndex != Register.None || local.MemoryDisplacement64 != store.MemoryDisplacement64)
            return false;

        InstructionInfoFactory info = new();
        // True when n writes, possibly conditionally, any part of the full register r.
        bool StackFree(Instruction n, Register r) => info.GetInfo(n).GetUsedRegisters().Any(u => u.Register.GetFullRegister() == r && u.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite);
        for (int i = initializer + 1; i < call; i++)
        {
            Instruction n = body[i];
            // Instructions from the store to the call must be contiguous. Before the lea, only
            // direct calls to outside entries are allowed and RSP must not be written. After the
            // lea, only straight-line code that writes neither RSP nor the parameter register is
            // allowed.
            if (n.IP != body[i - 1].NextIP || ((n.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                    ? i >= setup || n.Code != Code.Call_rel32_64 || index.ContainsKey(n.NearBranchTarget) || entry?.Invoke(n.NearBranchTarget) is not true
                    : StackFree(n, Register.RSP) || i > setup && (n.FlowControl != FlowControl.Next || StackFree(n, parameterRegister))))
                return false;
        }
        // No branch anywhere may land after the store and at or before the call, so the region is
        // entered only from the store.
        if (body.Any(n => n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch && n.NearBranchTarget > initAddress && n.NearBranchTarget <= callAddress))
            return false;

        // The stored value's register is traced back to prove it holds zero.
        Register pointer = local.Op1Register.GetFullRegister();
        // Scans at most 32 straight-line instructions back from the store, with no branch landing
        // in between. The first one that writes the register must be a 32- or 64-bit xor of the
        // register with itself. Reaching the window's end or the body's start without such a write
        // fails.
        for (int i = initializer - 1; i >= 0 && i >= initializer - 32; i--)
        {
            Instruction n = body[i];
            if (n.FlowControl != FlowControl.Next || n.NextIP != body[i + 1].IP || body.Any(b => b.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch && b.NearBranchTarget > n.IP && b.NearBranchTarget <= initAddress))
                return false;
            if (StackFree(n, pointer))
                return n is { Mnemonic: Mnemonic.Xor, Op0Kind: OpKind.Register, Op1Kind: OpKind.Register } clear && clear.Op0Register == clear.Op1Register && clear.Op0Register.GetSize() is 4 or 8;
        }
        return false;
    }
}
