/*
 * Recognizes calls to unnamed native helpers that each load one method's static result, and
 * rewrites such calls into direct calls to that managed method. The instance Run caches one proof
 * per helper address per application and passes it to the graph-level Run. The graph-level Run
 * rewrites a call only if the target is public and the result local can take its return type. When
 * a readability check is supplied, CanNameMemberReads must also pass. Prove disassembles the
 * helper's unwind range and accepts it only when exactly one method slot yields the same
 * class-shaped result proof.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class OutlinedGenericStaticResultRecovery
{
    /// <summary>
    /// Keyed weakly by application so each app's proof dictionary is released with it; entries map
    /// a helper entry address to its proof.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<ulong, Proof>> Cache = new();

    internal static bool Run(MethodAnalysisContext method)
    {
        // GetOrAdd may run the factory more than once under concurrency, but only one Proof is
        // kept per address, and failed proofs (null Target) are cached as well.
        var proofs = Cache.GetOrCreateValue(method.AppContext);
        return Run(method.ControlFlowGraph, address => proofs.GetOrAdd(address, entry => new Proof(Prove(method, entry))).Target,
            field => IlGenerator.IsFieldVisibleFrom(field, method));
    }

    /// <summary>
    /// Wraps the possibly null proof result.
    /// </summary>
    private sealed record Proof(MethodAnalysisContext? Target);

    /// <summary>
    /// Returns true when at least one call was rewritten; prove maps a raw call address to its
    /// managed target or null.
    /// </summary>
    internal static bool Run(Graphs.ISILControlFlowGraph graph, Func<ulong, MethodAnalysisContext?> prove, Func<FieldAnalysisContext, bool>? readable = null)
    {
        var changed = false;
        foreach (var call in graph.Instructions)
        {
            // Only address-operand calls whose result sits in a local bound to rax qualify;
            // tail-call candidates are left untouched.
            if (call.OpCode != OpCode.Call || call.Operands.Count < 2 || !call.Operands[0].IsNumeric() || call.Operands[1] is not LocalVariable { Register.Name: "rax" } result || call.Operands.Contains("$tail-call-candidate"))
                continue;
            var target = prove(Convert.ToUInt64(call.Operands[0]));
            // MemberAccessMask comparison admits exactly Public, so family, assembly and private
            // targets are skipped.
            if (target == null || (target.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public || !CanPublish(result.Type, target.ReturnType))
                continue;
            if (readable != null && !CanNameMemberReads(graph, result, target.ReturnType, readable))
                continue;
            // The numeric address is replaced by the method, and the argument list is reduced to
            // the result local.
            call.Operands = [target, result];
            result.Type = target.ReturnType;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Seeds the result local with the proved type, spreads that type through plain moves and
    /// reference field loads, then rejects any use that would read a member the caller cannot see
    /// or treat a reference as a scalar.
    /// </summary>
    internal static bool CanNameMemberReads(Graphs.ISILControlFlowGraph graph, LocalVariable result, TypeAnalysisContext type, Func<FieldAnalysisContext, bool> readable)
    {
        var instructions = graph.Instructions;
        var receivers = new Dictionary<LocalVariable, TypeAnalysisContext> { [result] = type };
        // Only locals defined exactly once take part, so a propagated annotation can never
        // conflict with a second definition.
        var uniqueDefinitions = instructions
            .Where(row => row.Destination is LocalVariable)
            .GroupBy(row => (LocalVariable)row.Destination!)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .ToArray();
        var pointerSize = type.AppContext.Binary.PointerSizeBytes;
        // Fails on any field that resolves as unreadable, either directly or through an annotated
        // base, and walks Base or Parent chains recursively.
        bool CanRead(object? operand)
        {
            switch (operand)
            {
                case FieldReference { Field: var field } when !readable(field):
                    return false;
                case { } loaded when ObjectField(loaded) is { } field && !readable(field):
                    return false;
                case MemoryOperand { Base: { } parent }:
                    return CanRead(parent);
                case FieldReference { Parent: { } parent }:
                    return CanRead(parent);
                default:
                    return true;
            }
        }
        // Prefers the propagated annotation, otherwise the type of the field the operand resolves
        // to.
        TypeAnalysisContext? AnnotatedType(object? value)
            => value is LocalVariable declared && receivers.TryGetValue(declared, out var annotated) ? annotated : ObjectField(value)?.FieldType;
        // Matches a load at the runtime array-length offset, with no index, from a base annotated
        // as an array.
        bool IsArrayLength(object? operand)
            => operand is MemoryOperand
            {
                Base: { } arrayBase,
                Index: null,
                Scale: 0,
            } memory
            && memory.Addend == Il2CppRuntimeLayout.ArrayLengthOffset(type.AppContext.Binary.is32Bit)
            && AnnotatedType(arrayBase) is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext;

        // Falls back from the annotation to the declared local or field type, Int32 for an array
        // length, and finally a field found by offset on the base's class.
        TypeAnalysisContext? ObjectType(object? operand)
        {
            if (operand == null)
                return null;
            if (AnnotatedType(operand) is { } annotated)
                return annotated;
            switch (operand)
            {
                case LocalVariable local:
                    return local.Type;
                case FieldReference field:
                    return field.Field.FieldType;
            }
            if (IsArrayLength(operand))
                return type.AppContext.SystemTypes.SystemInt32Type;
            if (operand is MemoryOperand { Base: { } objectBase, Index: null, Scale: 0 } memory && ObjectType(objectBase) is { Definition: not null } objectClass)
                return MetadataResolver.FindFieldAtOffset(objectClass, memory.Addend, false)?.FieldType;
            return null;
        }

        // Field references are re-resolved at their offset on the annotated parent or local,
        // falling back to the field they already name.
        FieldAnalysisContext? ObjectField(object? operand) => operand switch
        {
            MemoryOperand { Base: { } objectBase, Index: null, Scale: 0 } memory
                => AnnotatedType(objectBase) is { } objectClass
                    ? MetadataResolver.FindFieldAtOffset(objectClass, memory.Addend, false)
                    : null,
            FieldReference { Offset: var offset } field
                => AnnotatedType((object?)field.Parent ?? field.Local) is { } objectClass
                    ? MetadataResolver.FindFieldAtOffset(objectClass, offset, false) ?? field.Field
                    : null,
            _ => null,
        };

        // Repeats until no new local is annotated, because a move can come before the move that
        // annotates its source; each pass adds an entry or stops, so the loop is bounded by the
        // number of unique definitions.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var row in uniqueDefinitions)
            {
                // Only unconverted, unextended two-operand moves into a not yet annotated local
                // propagate.
                if (row.OpCode != OpCode.Move || row.NumericConversion.HasValue || row.WidthExtension.HasValue || row.Operands is not { Count: 2 } || row.Operands is not [LocalVariable destination, var source] || receivers.ContainsKey(destination))
                    continue;
                var receiver = source is LocalVariable value && receivers.TryGetValue(value, out var declared) ? declared : null;
                if (ObjectField(source) is { } loadedField)
                {
                    if (!readable(loadedField))
                        return false;
                    if (IsReferenceMemberType(loadedField.FieldType))
                    {
                        // A reference field must be loaded at full pointer width, so for example a
                        // 4-byte read on a 64-bit binary (pointer size 8) rejects the rewrite.
                        int loadSize = source is MemoryOperand memory
                            ? memory.ValueSize
                            : source is FieldReference { Access: { } access } ? access.Item2 : pointerSize;
                        if (loadSize != pointerSize)
                            return false;
                        receiver = loadedField.FieldType;
                    }
                }
                if (receiver == null)
                    continue;
                // If the destination's existing type cannot accept the receiver, the whole rewrite
                // is refused rather than just this move.
                if (!CanPublish(destination.Type, receiver))
                    return false;
                receivers.Add(destination, receiver);
                changed = true;
            }
        }
        // Calls carrying a hidden return buffer shift their argument positions by one.
        var returnBufferCalls = HiddenReturnBufferRecovery.FindCallsCarryingReturnBuffer(instructions);
        foreach (var row in instructions)
        {
            // Ordering comparisons on a reference-typed value, or on a memory load whose type
            // cannot be resolved, make the rewrite unsafe.
            var fieldConsumer = row.OpCode is OpCode.CheckGreater or OpCode.CheckLess or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;
            foreach (var load in fieldConsumer ? row.Operands.Skip(1) : [])
            {
                var loadType = ObjectType(load);
                if ((loadType != null && IsReferenceMemberType(loadType)) || (load is MemoryOperand && ObjectType(load) == null))
                    return false;
            }
            // A string operand in arithmetic means the value is being used as a raw pointer.
            if (row.OpCode is OpCode.Add or OpCode.Sub && row.Operands.Skip(1).Any(input => ObjectType(input) is { Type: LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING }))
                return false;
            // Phi inputs that carry a reference annotation must fit the merged local's type.
            if (row.OpCode == OpCode.Phi && row.Destination is LocalVariable phiDestination && row.Operands.Skip(1).Any(input => AnnotatedType(input) is { } inputType && IsReferenceMemberType(inputType) && !CanPublish(phiDestination.Type, inputType)))
                return false;
            if (row.IsCall && row.Operands[0] is MethodAnalysisContext callee)
            {
                // Example: an instance callee under OpCode.Call with a return buffer starts
                // actuals at 2 + 1 + 1 = 4; a static callee under another call opcode starts at 1.
                var firstActual = (row.OpCode == OpCode.Call ? 2 : 1) + (!callee.IsStatic ? 1 : 0) + (returnBufferCalls.Contains(row) ? 1 : 0);
                for (var parameter = 0; parameter < callee.Parameters.Count && firstActual + parameter < row.Operands.Count; parameter++)
                {
                    var actual = AnnotatedType(row.Operands[firstActual + parameter]);
                    // A reference-typed actual bound to a value-type parameter is rejected.
                    if (actual is not null && IsReferenceMemberType(actual) && LocalVariables.GetCallParameterType(callee, row, parameter) is { IsValueType: true })
                        return false;
                }
            }
            // An array length compared for equality with a numeric constant is rejected.
            if (row.OpCode is OpCode.CheckEqual or OpCode.CheckNotEqual
                && row.Operands.Count == 3
                && ((IsArrayLength(row.Operands[1]) && row.Operands[2] is long or ulong)
                    || (IsArrayLength(row.Operands[2]) && row.Operands[1] is long or ulong)))
                return false;
            if (row.Operands.Any(operand => !CanRead(operand)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts an untyped destination, a nominal capture match, an Object or IntPtr slot, or a
    /// reference-typed slot the actual type is assignable to.
    /// </summary>
    private static bool CanPublish(TypeAnalysisContext? previous, TypeAnalysisContext actual)
        => previous == null || VirtualDispatchRecovery.NominalCaptureAccepts(previous, actual)
            || (actual.AppContext?.SystemTypes is { } system
                && (ReferenceEquals(previous, system.SystemObjectType)
                    || ReferenceEquals(previous, system.SystemIntPtrType)))
            || (!previous.IsValueType
                && AccessibilityExtensions.IsAssignableTo(actual, previous));

    /// <summary>
    /// Returns null unless the helper's code is a single handler-free unwind range in a 64-bit PE
    /// that maps to one contiguous block of file bytes.
    /// </summary>
    private static MethodAnalysisContext? Prove(MethodAnalysisContext caller, ulong entry)
    {
        var app = caller.AppContext;
        // The final mapping check requires contiguity: for start 0x1000 and end 0x1040, rawEnd
        // must equal rawStart + 63.
        if (app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit || app.MethodsByAddress.ContainsKey(entry) || !NativeUnwindFunctionOwnership.TryGetRange(app.Binary, entry, out var start, out var end, false) || start != entry || end <= start || end - start > int.MaxValue || !NativeExceptionalEntryProof.TryRead(app.Binary, start, end, out var handlers, out _) || handlers.Count != 0 || !app.Binary.IsFileBackedData(start, (int)(end - start)) || !app.Binary.TryMapVirtualAddressToRaw(start, out var rawStart) || rawStart < 0 || !app.Binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd) || rawEnd - rawStart != (long)(end - start - 1))
            return null;
        var raw = new byte[(int)(end - start)];
        Array.Copy(app.Binary.GetRawBinaryArray(), rawStart, raw, 0, raw.Length);
        var instructions = X86Utils.Disassemble(raw, start);
        var keys = app.GetOrCreateKeyFunctionAddresses();
        MethodAnalysisContext? selected = null;
        // Each distinct RIP-relative 8-byte load address is tried as a method metadata slot.
        foreach (var methodSlot in instructions.Where(IsMethodLoad).Select(row => row.IPRelativeMemoryAddress).Distinct())
        {
            var usage = app.LibCpp2IlContext.GetAnyGlobalByAddress(methodSlot);
            if (usage?.Type is not (LibCpp2IL.MetadataUsageType.MethodDef or LibCpp2IL.MetadataUsageType.MethodRef))
                continue;
            var target = app.ResolveContextForMethod(usage);
            // Targets whose declaring type has a static constructor are skipped.
            if (target == null || !NoManagedInitializer(target.DeclaringType))
                continue;
            // The flag chooses the target's declaring type; otherwise the index resolves a static
            // owner through the caller's assembly.
            Func<bool, int, bool> ownerReady = (owner, index)
                => NoManagedInitializer(owner ? target.DeclaringType : GenericStaticPropertyRecovery.ResolveStaticOwner(target, index, caller.DeclaringType.DeclaringAssembly)?.RepresentedType);
            var ownerShape = MethodRgctxStaticResult.ProveClass(target, ownerReady);
            if (ownerShape is not { } shape || !ownerReady(false, shape.Entry))
                continue;
            // The helper's own instructions must produce exactly the class-level shape, with calls
            // to unknown addresses that return their first argument and the runtime class-init
            // exports as the allowed calls.
            if (MethodRgctxStaticResult.Prove(instructions, app.MetadataVersion, address => !app.MethodsByAddress.ContainsKey(address) && NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(caller, address),
                    address => address != 0 && (address == keys.il2cpp_runtime_class_init_export || address == keys.il2cpp_runtime_class_init_actual),
                    true,
                    true,
                    methodSlot,
                    ownerReady) != shape)
                continue;
            // Two different methods proved from one helper make it ambiguous.
            if (selected != null && selected != target)
                return null;
            selected = target;
        }
        return selected;
    }

    /// <summary>
    /// Generic instances are checked through their generic definition, which must exist and declare
    /// no method named .cctor.
    /// </summary>
    internal static bool NoManagedInitializer(TypeAnalysisContext? type)
        => (type is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : type)?.Definition is not null
            && !(type is GenericInstanceTypeAnalysisContext instance2 ? instance2.GenericType : type)!.Methods.Any(method => method.DefaultName == ".cctor" || method.Name == ".cctor");

    /// <summary>
    /// Matches mov reg, [rip+disp] with an 8-byte memory operand.
    /// </summary>
    private static bool IsMethodLoad(Iced.Intel.Instruction row)
        => row.Mnemonic == Iced.Intel.Mnemonic.Mov && row is { Op0Kind: Iced.Intel.OpKind.Register, Op1Kind: Iced.Intel.OpKind.Memory, IsIPRelativeMemoryOperand: true }
        && Iced.Intel.MemorySizeExtensions.GetSize(row.MemorySize) == 8;

    /// <summary>
    /// Pointers and byrefs are excluded even though they are not value types.
    /// </summary>
    internal static bool IsReferenceMemberType(TypeAnalysisContext fieldType)
        => !fieldType.IsValueType && fieldType is not (PointerTypeAnalysisContext or ByRefTypeAnalysisContext);
}
