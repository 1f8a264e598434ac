/*
 * Decides whether one indirect call in a compiled method is the native invocation of a delegate
 * whose single argument is a 32-bit integer and whose result is a value type larger than 8 bytes.
 * Applies is a cheap shape test, and Signature adds the override and generic checks. TryGet then
 * locates the method's machine code through its unwind range, disassembles it, and hands the rows
 * to TryTransport, which matches the five register moves that feed the call and traces the owner
 * loads through SameSlot. Finally it checks that nothing jumps into the argument setup from
 * outside and records the result when probing is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognizes a delegate invocation in a 64-bit PE binary whose single 32-bit integer argument is handed over
/// through a stack buffer. The method's own body, the register transport into the indirect call and the absence
/// of foreign entries into the argument setup are all checked.
/// </summary>
internal static class NativeDelegateArgumentProof
{
    /// <summary>
    /// This only checks shape: exactly one parameter of type I4 or U4 and a value-type return;
    /// static methods, overrides and generics are left to Signature.
    /// </summary>
    internal static bool Applies(MethodAnalysisContext invoke) =>
        invoke.Parameters.Count == 1 &&
        invoke.Parameters[0].ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 &&
        invoke.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE;

    /// <summary>
    /// The checks run in a fixed order: signature, 64-bit PE, owned body, decoded rows, register
    /// transport, then outside entries. On success argument is the call's slot-4 local; on any
    /// failure it stays null.
    /// </summary>
    internal static bool TryGet(
        MethodAnalysisContext method,
        Instruction call,
        object owner,
        MethodAnalysisContext invoke,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        out object? argument)
    {
        argument = null;
        // Holds the name of the stage being checked, so the finally block can report where a
        // rejection happened. A non-PE or 32-bit binary is therefore reported as "signature".
        string diagnostic = "signature";
        var accepted = false;
        try
        {
        if (!Signature(invoke, owner))
            return false;
        if (method.AppContext.Binary is not PE pe || pe.is32Bit)
            return false;
        // The owning unwind range must start at the method and map to contiguous file bytes.
        diagnostic = "owned-body";
        // The unwind range must begin exactly at the method, be non-empty and at most 64 KiB, and
        // be file-backed. Its first and last bytes must also map to raw offsets exactly length-1
        // apart. For example, 0x1000..0x1040 mapping first to raw 0x400 requires last to be 0x43F,
        // so one raw slice covers the whole body.
        if (
            !NativeUnwindFunctionOwnership.TryGetRange(pe, method.UnderlyingPointer, out var ownedStart, out var ownedEnd, true) ||
            ownedStart != method.UnderlyingPointer ||
            ownedEnd <= ownedStart ||
            ownedEnd - ownedStart > 65536 ||
            !pe.IsFileBackedData(ownedStart, checked((int)(ownedEnd - ownedStart))) ||
            !pe.TryMapVirtualAddressToRaw(ownedStart, out var first) ||
            !pe.TryMapVirtualAddressToRaw(ownedEnd - 1, out var last) ||
            first < 0 || last - first != (long)(ownedEnd - ownedStart - 1) || last >= pe.RawLength
        )
            return false;
        var bytes = new byte[(int)(ownedEnd - ownedStart)];
        System.Array.Copy(pe.GetRawBinaryArray(), first, bytes, 0, bytes.Length);
        // Decoding at ownedStart makes each row's IP a virtual address, which lets rows be
        // compared directly with ISIL instruction addresses.
        var rows = X86Utils.Disassemble(bytes, ownedStart, false).ToArray();
        if (rows.Length == 0 || rows.Length > 4096 || rows[0].IP != ownedStart)
            return false;
        // The decode must tile the range exactly: no invalid rows, each row starting where the
        // previous one ended, and the last row ending at ownedEnd.
        var contiguous = rows.Last().NextIP == ownedEnd && !rows.Where((r, i) => r.IsInvalid || (i > 0 && rows[i - 1].NextIP != r.IP)).Any();
        if (!contiguous)
            return false;

        diagnostic = "transport";
        // Fills argument only when the native rows and the ISIL operands agree on every register.
        if (!TryTransport(call, owner, invoke.Parameters[0].ParameterType, definitions, rows, out argument))
            return false;
        // The argument setup, from its first register definition to the end of the call, must have no other direct entries.
        var firstSlotStore = new[] { 0, 2, 3, 4, 5 }.Min(slot => definitions[(LocalVariable)call.Operands[slot]].Address);
        // Single cannot fail here, because TryTransport has already confirmed that exactly one row
        // sits at the call address. NextIP marks the end of the call instruction.
        var invocationAddress = rows.Single(row => row.IP == call.Address).NextIP;
        diagnostic = "external-entry";
        // Checks the bytes from the earliest of the five register definitions through the end of
        // the call. For example, a first store at 0x1020 and a call ending at 0x1035 give 0x15
        // bytes.
        if (!NativeExceptionalEntryProof.HasClosedDirectEntries(pe, firstSlotStore, checked((int)(invocationAddress - firstSlotStore))))
            return false;
        accepted = true;
        return true;
        }
        finally
        {
            // Runs on every exit, including an exception from a checked conversion. The note
            // carries the method name, the call address in hex, and either "accepted" or the last
            // stage reached.
            if (LayoutProbe.Enabled)
                LayoutProbe.RecordNote(
                    "delegate-scalar-proof",
                    method.FullName,
                    call.Address.ToString("X"),
                    accepted ? "accepted" : diagnostic
                );
        }
    }

    /// <summary>
    /// Requires a non-generic instance invoke without overrides, declared on the receiver's own type, with one
    /// non-ref 32-bit integer parameter and a non-generic value-type return whose fields are not overridden and
    /// whose inline size is between 9 and 4096 bytes. A concrete generic invoke must be a complete type
    /// instantiation whose signature matches the instantiated base signature.
    /// </summary>
    internal static bool Signature(MethodAnalysisContext invoke, object owner)
    {
        // The owner must be a typed local whose type is the same snapshot type as the invoke's
        // declaring type, so the receiver really is that delegate type.
        if (!Applies(invoke) || invoke.IsStatic || invoke.OverrideAttributes is not null || invoke.OverrideReturnType is not null ||
            invoke.OverrideImplAttributes is not null || invoke.GenericParameters.Count != 0 ||
            owner is not LocalVariable { Type: { } scalarType } ||
            invoke.DeclaringType is not { } receiverOwner || !ValueTypeStackBufferRecovery.SameSnapshotType(scalarType, receiverOwner))
            return false;

        // A generic instance is checked through its generic type as well; both must be free of
        // overrides, and that type must have a definition.
        var type = scalarType is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : scalarType;
        if (scalarType.OverrideAttributes is not null || scalarType.OverrideBaseType is not null ||
            type.Definition is null || type.OverrideAttributes is not null || type.OverrideBaseType is not null)
            return false;
        // For a concrete generic invoke, the definition-level method is checked, because overrides
        // and parameter definitions live there.
        var method = invoke is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : invoke;
        if (
            method.Definition is null ||
            method.OverrideAttributes is not null || method.OverrideReturnType is not null ||
            method.OverrideImplAttributes is not null || method.GenericParameters.Count != 0 ||
            method.Parameters.Count != 1 || method.Parameters.Any(p => p.Definition is null || p.OverrideAttributes is not null || p.OverrideParameterType is not null)
        )
            return false;
        // A concrete invoke must be fully closed, with no method type arguments and no open type
        // arguments. Its return and parameter types must equal the base defaults instantiated with
        // its type arguments.
        if (
            invoke is ConcreteGenericMethodAnalysisContext same
            && (
                same.IsPartialInstantiation || same.MethodGenericParameters.Count != 0 ||
                same.TypeGenericParameters.Any(GenericInstantiation.HasAnyGenericParameters) ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(invoke.ReturnType, GenericInstantiation.Instantiate(method.DefaultReturnType, same.TypeGenericParameters.ToArray(), null)) ||
                !ValueTypeStackBufferRecovery.SameSnapshotType(invoke.Parameters[0].ParameterType, GenericInstantiation.Instantiate(method.Parameters[0].DefaultParameterType, same.TypeGenericParameters.ToArray(), null))
            )
        )
            return false;
        var parameter = invoke.Parameters[0];
        var returnType = invoke.ReturnType;
        // The return type's inline size must be 9 to 4096 bytes. For example, a struct of two ints
        // (8 bytes) is rejected, while three ints (12 bytes) are accepted.
        return !(
            parameter.OverrideAttributes is not null || parameter.OverrideParameterType is not null || parameter.IsRef ||
            returnType.Definition is null || returnType is GenericInstanceTypeAnalysisContext || GenericInstantiation.HasAnyGenericParameters(returnType) ||
            returnType.OverrideAttributes is not null || returnType.OverrideBaseType is not null || returnType.OverrideEnumUnderlyingType is not null ||
            returnType.Fields.Any(f => f.OverrideFieldType is not null || f.OverrideOffset is not null) ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(returnType, 8, 0, false, out var returnSize, out _) ||
            returnSize <= 8 || returnSize > 4096
        );
    }

    /// <summary>
    /// The call's ISIL operands are expected as seven entries: slot 0 and slot 6 are the same
    /// target, slot 1 is a local, and slots 0, 2, 3, 4 and 5 are the locals for RAX, RCX, RDX, R8
    /// and R9.
    /// </summary>
    internal static bool TryTransport(
        Instruction call,
        object owner,
        TypeAnalysisContext scalarType,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions,
        IReadOnlyList<Iced.Intel.Instruction> rows,
        out object? argument)
    {
        argument = null;
        // Requiring distinct row IPs keeps the ToDictionary below from throwing.
        if (
            call.OpCode != OpCode.IndirectCall || call.NumericConversion is not null || call.Operands.Count != 7 ||
            call.Operands[1] is not LocalVariable || call.Operands[0] != call.Operands[6] ||
            scalarType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4) ||
            rows.Count == 0 || rows.Any(r => r.IsInvalid) || rows.Select(r => r.IP).Distinct().Count() != rows.Count
        )
            return false;
        var byIp = rows.ToDictionary(r => r.IP);
        // The native row at the call address must be call rax, matching the slot-0 target
        // register.
        if (
            !byIp.TryGetValue(call.Address, out var placement) || placement.Code != Code.Call_rm64 ||
            placement.Op0Kind != OpKind.Register || placement.Op0Register != Register.RAX
        )
            return false;

        // Each argument register must come from a plain move whose native row writes that register.
        var copies = new Dictionary<int, (Instruction Serialization, Iced.Intel.Instruction Register)>();
        var registers = new[] { (0, Register.RAX), (2, Register.RCX), (3, Register.RDX), (4, Register.R8), (5, Register.R9) };
        foreach (var (slot, registerAnchor) in registers)
        {
            // Each slot's local must be named after its register and defined by a plain
            // two-operand Move with no conversion. The native row at that address must write the
            // same full register (R8D counts as R8), carry no prefixes, and leave the register
            // fresh up to the call.
            if (call.Operands[slot] is not LocalVariable value || value.Register.Name != X86Utils.GetRegisterName(registerAnchor) || !definitions.TryGetValue(value, out var serialization) || serialization.OpCode != OpCode.Move || serialization.NumericConversion is not null || serialization.Operands.Count != 2 || !byIp.TryGetValue(serialization.Address, out var physical) || physical.Op0Kind != OpKind.Register || physical.Op0Register.GetFullRegister() != registerAnchor || !Ordinary(physical) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(byIp, serialization.Address, call.Address, registerAnchor, null, false))
                return false;
            // Copies are keyed by slot, so the fixed slot numbers below can index them directly.
            copies.Add(slot, (serialization, physical));
        }
        var target = copies[0].Register;

        // Slots 0, 3 and 5 are qword loads from the owner at fixed offsets, all off the target's base register.
        var ptrSize = Il2CppRuntimeLayout.PointerSize(false);
        // Slot 0 reads the delegate invoker field, slot 3 reads 8 pointers in and slot 5 reads 5
        // pointers in. With an 8-byte pointer these offsets are 0x40 and 0x28. Each must be a mov
        // from base plus displacement, with no index, using the same base as the RAX load.
        foreach (var (slot, offset) in new[] { (0, Il2CppRuntimeLayout.DelegateInvokerOffset(false)), (3, ptrSize * 8L), (5, ptrSize * 5L) })
        {
            var (serialization, physical) = copies[slot];
            if (
                physical.Code != Code.Mov_r64_rm64 || physical.Op1Kind != OpKind.Memory || physical.MemoryIndex != Register.None ||
                physical.MemoryBase == Register.None || physical.MemoryBase != target.MemoryBase || physical.MemoryDisplacement64 != (ulong)offset ||
                !SameSlot(serialization.Operands[1], owner, offset, definitions)
            )
                return false;
        }
        // The five register writes must be the only rows directly before the call, with no branch into that range.
        var firstLoad = copies.Values.Min(c => c.Register.IP);
        var extent = rows.Where(r => r.IP >= firstLoad && r.IP < call.Address).ToArray();
        // The only rows between the first write and the call must be the five moves, ending right
        // before the call and without flow control. No branch anywhere may land after the first
        // write. None of the five may overwrite the shared base register, which would change the
        // meaning of the later loads.
        if (
            extent.Length != 5 || !extent.Select(r => r.IP).OrderBy(ip => ip).SequenceEqual(copies.Values.Select(c => c.Register.IP).OrderBy(ip => ip)) || extent[^1].NextIP != call.Address ||
            extent.Any(r => r.FlowControl != FlowControl.Next) ||
            rows.Any(r => r.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch && r.Op0Kind == OpKind.NearBranch64 && r.NearBranchTarget > firstLoad && r.NearBranchTarget <= call.Address) ||
            extent.Any(r => r.Op0Register.GetFullRegister() == target.MemoryBase)
        )
            return false;
        // Slot 2 carries the address of a stack buffer.
        var (secondSerialization, secondPhysical) = copies[2];
        // Slot 2 must be lea from RSP with no index, and its ISIL operand must take the address of
        // a local that has a recoverable stack offset.
        if (
            secondPhysical.Code != Code.Lea_r64_m || secondPhysical.MemoryBase != Register.RSP || secondPhysical.MemoryIndex != Register.None ||
            secondSerialization.Operands[1] is not AddressOfOperand { Value: LocalVariable address } ||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(address, out _)
        )
            return false;
        // Slot 4 carries the scalar argument, moved as a 32-bit value into R8D.
        var (mask, maskPhysical) = copies[4];
        // Slot 4 must be mov r8d from a 32-bit register whose ISIL source local is named after
        // that register. Both that source local and the call's slot-4 local must have the scalar
        // parameter type.
        if (
            maskPhysical.Code != Code.Mov_r32_rm32 || maskPhysical.Op0Register != Register.R8D ||
            maskPhysical.Op1Kind != OpKind.Register || maskPhysical.Op1Register.GetSize() != 4 ||
            mask.Operands[1] is not LocalVariable { Type: { } maskType } maskSource ||
            maskSource.Register.Name != X86Utils.GetRegisterName(maskPhysical.Op1Register.GetFullRegister()) ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(maskType, scalarType) ||
            call.Operands[4] is not LocalVariable promotedMask ||
            promotedMask.Type is not { } typedMask || !ValueTypeStackBufferRecovery.SameSnapshotType(typedMask, scalarType)
        )
            return false;
        // The call's own slot-4 local is returned, not the source of the move.
        argument = call.Operands[4];
        return true;
    }

    /// <summary>
    /// Follows plain moves back to a qword memory slot or a field of the owner at the given offset.
    /// </summary>
    private static bool SameSlot(object? operand, object owner, long offset, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Visited stops the walk if a chain of moves loops back on itself.
        var visited = new HashSet<LocalVariable>();
        while (
            operand is LocalVariable value && visited.Add(value) &&
            definitions.TryGetValue(value, out var movement) && movement.OpCode == OpCode.Move &&
            movement.NumericConversion is null && movement.Operands.Count == 2
        )
            operand = movement.Operands[1];
        // The chain must end either in an 8-byte memory operand based on the owner (no index,
        // scale 0, addend equal to offset) or in a field reference directly on the owner local at
        // that offset.
        return operand is MemoryOperand { Base: { } @base, Index: null, Scale: 0, ValueSize: 8 } memory
                ? Equals(@base, owner) && memory.Addend == offset
            : operand is FieldReference { Parent: null, Local: { } local } field
                && Equals(local, owner) && field.Offset == offset;
    }

    /// <summary>
    /// Rejects invalid rows and any row with a lock, rep or repne prefix or a segment override.
    /// </summary>
    private static bool Ordinary(Iced.Intel.Instruction n) =>
        !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None;
}
