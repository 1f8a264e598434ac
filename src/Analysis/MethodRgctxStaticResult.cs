/*
 * Checks, by simulating x64 code, whether a static parameterless generic instantiation only
 * returns a static field of a class taken from an RGCTX slot, and reports that slot and field
 * offset. The metadata entry point screens the method and finds its native address, either
 * directly or from concrete generic registrations through RegisteredPointer. It follows at most
 * three leading jump thunks and trims the body to its unwind range. The instruction-level Prove
 * then walks every path with a register map, allows each guarded call only on the branch its Je or
 * Jne selects, and accepts only if every path returns the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Interprets the unwound x64 machine code of a static generic method body and proves that it
/// returns a field of the static fields of a class read from one of its RGCTX slots. The slot is
/// reached through the method's own RGCTX table or through its owning class. A call is only
/// accepted behind a class initialization or table guard.
/// </summary>
internal static class MethodRgctxStaticResult
{
    /// <summary>
    /// Entry is the RGCTX slot index (byte offset divided by 8) that holds the class; Field is the
    /// byte offset of the returned value inside that class's static fields.
    /// </summary>
    internal readonly record struct Shape(int Entry, long Field);
    /// <summary>
    /// Uses the method's own RGCTX table, read at the rgctx-data offset of the MethodInfo passed in
    /// RCX.
    /// </summary>
    internal static Shape? Prove(MethodAnalysisContext method) => Prove(method, false);
    /// <summary>
    /// Uses the owning class's RGCTX table, reached through the MethodInfo's klass pointer, and
    /// requires type generic parameters rather than method ones.
    /// </summary>
    internal static Shape? ProveClass(MethodAnalysisContext method) => Prove(method, true);

    /// <summary>
    /// canInitialize receives whether a guarded call's argument is the owning class (true) or a
    /// slot class (false), plus that value's entry (0 for the owner), and can veto the call.
    /// </summary>
    internal static Shape? ProveClass(MethodAnalysisContext method, Func<bool, int, bool> canInitialize) =>
        Prove(method, true, canInitialize);

    private static Shape? Prove(MethodAnalysisContext method, bool classTable, Func<bool, int, bool>? canInitialize = null)
    {
        // Rejects what the simulation cannot model: partial instantiations, instantiations lacking
        // the parameters the chosen table needs, instance or parameterized methods, value-type,
        // void, pointer, by-ref or open generic returns, 32-bit binaries and non-x86 instruction
        // sets.
        if (method is not ConcreteGenericMethodAnalysisContext {
                IsPartialInstantiation: false,
            } generic || (classTable ? generic.TypeGenericParameters.Count == 0 : generic.MethodGenericParameters.Count == 0)
                || !method.IsStatic || method.Parameters.Count != 0 || method.ReturnType.IsValueType ||
            method.ReturnType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VOID or Il2CppTypeEnum.IL2CPP_TYPE_PTR
                or Il2CppTypeEnum.IL2CPP_TYPE_BYREF or Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR ||
            method.AppContext.Binary.is32Bit || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet ||
            !NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(generic, generic))
        {
            return null;
        }

        var address = method.UnderlyingPointer;
        // With no compiled body of its own, the instantiation is looked up among the concrete
        // generic registrations of its base method.
        if (address == 0)
        {
            if (generic.MethodRef is not { } methodRef ||
                !method.AppContext.Binary.ConcreteGenericMethods.TryGetValue(methodRef.BaseMethod,
                    out var registrations))
            {
                return null;
            }

            // A registration counts as shared only when it resolves to a method with the same
            // metadata signature and ABI as this one.
            address = RegisteredPointer(methodRef, registrations, registration => method.AppContext.ResolveContextForMethod(registration) is { } resolved &&
                                                                                 NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(resolved, generic));
            if (address == 0)
                return null;
        }

        // Each hop whose first instruction is a direct jmp moves to its target, so a fourth jump
        // in a row gives up.
        for (var hop = 0; hop < 4; hop++)
        {
            var body = X86Utils.GetRawManagedOrCaCacheGenMethodBody(address, false, method.AppContext.Binary);
            // Bodies over 2048 bytes are rejected rather than analysed.
            if (body.Length is 0 or > 2048)
                return null;
            var first = X86Utils.Disassemble(body, address, false)[0];
            if (first.Mnemonic == Mnemonic.Jmp && first.Op0Kind == OpKind.NearBranch64)
            {
                address = first.NearBranchTarget;
                continue;
            }

            // The unwind range must start exactly at the entry and fit inside the bytes read, so
            // the analysed slice is exactly one function.
            if (!NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, address, out var start,
                    out var end, false) || start != address || end <= start || end - start > (ulong)body.Length)
            {
                return null;
            }

            var machine = X86Utils.Disassemble(body.Slice(0, checked((int)(end - start))), address, false);
            // Analysis goes ahead only if the exceptional-entry table reads successfully and lists
            // no internal entries.
            var exceptionalEntries = NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, start, end,
                out var internals, out _) && internals.Count == 0;

            var keys = method.AppContext.GetOrCreateKeyFunctionAddresses();
            // A non-constructor guarded call is accepted when the callee returns its first
            // argument on a normal return; a constructor guard needs either class-init address.
            return Prove(
                machine,
                method.AppContext.MetadataVersion,
                target => NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(method, target),
                target => target != 0 && (target == keys.il2cpp_runtime_class_init_export ||
                                          target == keys.il2cpp_runtime_class_init_actual),
                exceptionalEntries,
                classTable,
                canInitialize: canInitialize);
        }

        return null;
    }

    /// <summary>
    /// Picks one native address for a captured reference. With an exact MethodSpec match, the first
    /// distinct pointer ExactGenericMethodRegistration accepts wins, or 0. Otherwise only
    /// registrations the predicate accepts count, and without a predicate none do. Any adjustor
    /// thunk among them, or anything other than one distinct pointer, gives 0: two shared
    /// registrations at 0x1000 give 0x1000, while 0x1000 and 0x2000 give 0.
    /// </summary>
    internal static ulong RegisteredPointer(Cpp2IlMethodRef captured,
        IEnumerable<Cpp2IlMethodRef> registrations, Func<Cpp2IlMethodRef, bool>? sharesSignature = null)
    {
        // Materialized once because it is scanned several times and passed on to Matches.
        var original = registrations.ToArray();
        if (original.Any(method => method.MethodSpec == captured.MethodSpec))
        {
            return original.Select(method => method.GenericVariantPtr).Distinct()
                .FirstOrDefault(address => ExactGenericMethodRegistration.Matches(captured, address, original));
        }

        var shared = original.Where(method => sharesSignature?.Invoke(method) == true).ToArray();
        return shared.Any(method => method.AdjustorThunkPtr != 0) ||
               shared.Select(method => method.GenericVariantPtr).Distinct().Count() != 1
            ? 0
            : shared[0].GenericVariantPtr;
    }

    /// <summary>
    /// Each tracked register holds a Value whose Kind marks how far along the chain MethodInfo,
    /// owner, table, class, statics, field it has got. Any unmodelled instruction, operand or
    /// branch rejects the whole body. When methodGlobal is given, the MethodInfo comes from an
    /// 8-byte RIP-relative load of that address instead of from RCX.
    /// </summary>
    internal static Shape? Prove(InstructionList body, float version,
        Func<ulong, bool> returnsArgument, Func<ulong, bool> initializesClass,
        bool noExceptionalEntries, bool classTable = false, ulong? methodGlobal = null,
        Func<bool, int, bool>? canInitialize = null)
    {
        if (!noExceptionalEntries || body.Count == 0 ||
            Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(version, false) is not { } tableOffset)
        {
            return null;
        }

        // Maps instruction addresses to positions so a branch can resume there; a target outside
        // the body fails the branch case and falls to the default rejection.
        var index = body.Select((instruction, index) => (instruction.IP, index))
            .ToDictionary(p => p.IP, p => p.index);
        // Paths are explored depth-first, and each pending state owns a private copy of the
        // register map.
        var pending = new Stack<State>();
        pending.Push(new State(0, methodGlobal != null
            ? new Dictionary<Register, Value>()
            : new Dictionary<Register, Value> { [Register.RCX] = new(Kind.Method, 0) }));
        Shape? result = null;
        var steps = 0;
        while (pending.TryPop(out var state))
        {
            var registers = state.Registers;
            Guard? pendingGuard = null;
            Guard? argumentGuard = state.Allowed;
            var changed = false;
            for (var at = state.Index; at < body.Count; at++)
            {
                // All paths share this 1024-step budget, which also bounds any backward-branch
                // loop.
                if (++steps > 1024) return null;
                var instruction = body[at];
                var destination = instruction.Op0Register;
                switch (instruction.Mnemonic)
                {
                    case Mnemonic.Nop:
                        break;
                    // RAX, RCX and RSP may not be pushed or popped, since they carry the result,
                    // the argument and the stack.
                    case Mnemonic.Push:
                        if (instruction.Op0Kind != OpKind.Register ||
                            destination is Register.RAX or Register.RCX or Register.RSP)
                            return null;
                        break;
                    case Mnemonic.Pop:
                        if (instruction.Op0Kind != OpKind.Register ||
                            destination is Register.RAX or Register.RCX or Register.RSP)
                            return null;
                        // A popped register's new content is unknown, so its tracked value is
                        // dropped.
                        registers.Remove(destination);
                        break;
                    // Stack adjustment overwrites the flags, so an earlier comparison can no
                    // longer guard a branch.
                    case Mnemonic.Add or Mnemonic.Sub when destination == Register.RSP &&
                                                           instruction.Op0Kind == OpKind.Register &&
                                                           instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64:
                        pendingGuard = null;
                        break;
                    case Mnemonic.Mov when instruction.Op0Kind == OpKind.Register && destination != Register.RSP:
                    {
                        // A register copy needs a tracked source; otherwise only an 8-byte load
                        // from a tracked base with no index register moves the chain on. In
                        // method-table mode: [Method+rgctx offset] gives Table, [Table+0x18] gives
                        // Class entry 3, [Class+static-fields offset] gives Statics entry 3, and
                        // [Statics+0x10] gives Result(3, 0x10).
                        Value? value = instruction.Op1Kind == OpKind.Register
                            ? registers.TryGetValue(instruction.Op1Register, out var copied) ? copied : null
                            : methodGlobal is { } global
                              && instruction.Op1Kind == OpKind.Memory && instruction.IsIPRelativeMemoryOperand &&
                              instruction.MemorySize.GetSize() == 8 && instruction.IPRelativeMemoryAddress == global
                                ? new Value(Kind.Method) :
                            instruction.Op1Kind == OpKind.Memory && instruction.MemorySize.GetSize() == 8 &&
                            instruction.MemoryIndex == Register.None && registers.TryGetValue(instruction.MemoryBase, out var owner) &&
                            (long)instruction.MemoryDisplacement64 is var displacement ? (owner.Kind, displacement) switch
                            {
                                (Kind.Method, var entry) when !classTable && entry == tableOffset =>
                                    new Value(Kind.Table),
                                (Kind.Method, var fields) when classTable &&
                                                               fields == Il2CppMethodInfoUsefulOffsets.GetKlassOffset(
                                                                   version, false) => new Value(Kind.Owner),
                                (Kind.Owner, var table) when Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)table,
                                    version,
                                    false) => new Value(Kind.Table),
                                (Kind.Table, >= 0 and var offset) when offset % 8 == 0 && offset / 8 <= int.MaxValue =>
                                    new Value(Kind.Class, checked((int)(offset / 8))),
                                (Kind.Class, var statics) when Il2CppClassUsefulOffsets.IsStaticFieldsPtr(
                                    (uint)statics, version,
                                    false) => new Value(Kind.Statics, owner.Entry),
                                (Kind.Statics, >= 0 and var field) => new Value(Kind.Result, owner.Entry, field),
                                _ => null,
                            } : null;
                        // An untracked source or an unrecognised load rejects, so a tracked
                        // register never holds an unknown value.
                        if (value is not { } address) return null;
                        registers[destination] = address;
                        break;
                    }
                    case Mnemonic.Cmp or Mnemonic.Test
                        when instruction.Op0Kind == OpKind.Memory && instruction.MemoryIndex == Register.None &&
                             registers.TryGetValue(instruction.MemoryBase, out var statusOwner) &&
                             instruction.Op1Kind is OpKind.Immediate8 or OpKind.Immediate32 or OpKind.Immediate8to32
                                 or OpKind.Immediate8to64:
                    {
                        var statusName = Il2CppClassUsefulOffsets.GetOffsetName((uint)instruction.MemoryDisplacement64,
                            version, false);
                        var statusMask = instruction.GetImmediate(1);
                        // Class guard before the class initializer, or table/flags guard before a callback.
                        var constructor = statusOwner.Kind == Kind.Class && statusName == "cctor_finished" &&
                                          instruction.MemorySize.GetSize() == 4;
                        // Cmp with 0 accepts an 8-byte check of the method's RGCTX table pointer,
                        // or the 4-byte cctor_finished check on a slot class.
                        var accepted = instruction.Mnemonic == Mnemonic.Cmp && statusMask == 0 &&
                                       ((statusOwner.Kind == Kind.Method &&
                                         (long)instruction.MemoryDisplacement64 == tableOffset &&
                                         instruction.MemorySize.GetSize() == 8) || constructor);
                        // Test with mask 1 accepts only the 1-byte flags1 of the owner or of a
                        // slot class.
                        if (!accepted)
                            accepted = instruction.Mnemonic == Mnemonic.Test && statusMask == 1 &&
                                       statusOwner.Kind is (Kind.Owner or Kind.Class) && statusName == "flags1" &&
                                       instruction.MemorySize.GetSize() == 1;
                        if (!accepted) return null;
                        // The tested value becomes the argument the next guarded call must pass in
                        // RCX.
                        pendingGuard = new Guard(statusOwner, constructor);
                        break;
                    }
                    // Je grants the call on the taken branch and Jne on the fall-through; the
                    // other side carries no guard. A conditional jump without a pending guard is
                    // rejected by the default case.
                    case Mnemonic.Je or Mnemonic.Jne when pendingGuard is { } guard &&
                                                         instruction.Op0Kind == OpKind.NearBranch64 &&
                                                         index.TryGetValue(instruction.NearBranchTarget, out var helper):
                        pending.Push(new State(helper, new Dictionary<Register, Value>(registers),
                            instruction.Mnemonic == Mnemonic.Je ? guard : null));
                        argumentGuard = instruction.Mnemonic == Mnemonic.Jne ? guard : null;
                        pendingGuard = null;
                        break;
                    case Mnemonic.Call when instruction.Op0Kind == OpKind.NearBranch64 && argumentGuard is { } allowed:
                        // Record equality compares kind, entry and field, so the call must receive
                        // exactly the tested value.
                        if (!registers.TryGetValue(Register.RCX, out var argument) || argument != allowed.Argument)
                            return null;
                        if (canInitialize is not null &&
                            !canInitialize(argument.Kind == Kind.Owner, argument.Entry))
                            return null;

                        // A cctor_finished guard permits only the runtime class initializer; the
                        // other guards require a helper that returns its first argument.
                        if (allowed.Constructor
                                ? !initializesClass(instruction.NearBranchTarget)
                                : !returnsArgument(instruction.NearBranchTarget)) return null;
                        // Drops the caller-saved registers of the Microsoft x64 convention, whose
                        // contents the callee may change.
                        foreach (var clobbered in new[]
                                 {
                                     Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9,
                                     Register.R10, Register.R11
                                 })
                            registers.Remove(clobbered);
                        // A non-constructor helper returns its argument, so RAX again holds the
                        // tested value.
                        if (!allowed.Constructor)
                            registers[Register.RAX] = argument;
                        // Clearing both guards means each guard authorizes one call only.
                        argumentGuard = null;
                        pendingGuard = null;
                        break;
                    // A ret is accepted only with a Result in RAX; any other ret falls to the
                    // default rejection.
                    case Mnemonic.Ret when registers.TryGetValue(Register.RAX, out var returned) &&
                                           returned.Kind == Kind.Result:
                    {
                        var shape = new Shape(returned.Entry, returned.Field);
                        // All returning paths must agree on entry and field.
                        if (result is { } seen && seen != shape) return null;
                        result = shape;
                        changed = true;
                        break;
                    }
                    default:
                        return null;
                }

                // A ret ends the current path, and the next pending state is taken.
                if (changed) break;
            }

            // A path that runs off the end without a ret rejects the body.
            if (!changed) return null;
        }

        return result;
    }

    /// <summary>
    /// Links of the pointer chain, in the order the loads must follow.
    /// </summary>
    private enum Kind
    {
        Method,
        Owner,
        Table,
        Class,
        Statics,
        Result
    }

    /// <summary>
    /// Entry is the slot index, set from Class onward; Field is set only for Result.
    /// </summary>
    private readonly record struct Value(Kind Kind, int Entry = 0, long Field = 0);
    /// <summary>
    /// Argument is the tested value; Constructor marks the cctor_finished guard.
    /// </summary>
    private readonly record struct Guard(Value Argument, bool Constructor);

    /// <summary>
    /// Index is where a branch resumes; Allowed carries a Je guard into the taken branch.
    /// </summary>
    private sealed record State(int Index, Dictionary<Register, Value> Registers, Guard? Allowed = null);
}
