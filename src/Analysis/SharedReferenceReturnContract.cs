/*
 * Decides whether the native code at a concrete generic method's address can be proven to return a
 * managed reference of the method's closed return type. Both entry points first require
 * UnchangedSignature, then locate the function's extent from unwind data, disassemble those bytes
 * and hand the instructions to a pattern prover. Proves matches a trailing return-buffer shape and
 * caches the result per binary. ProvesNormalOutput instead builds RGCTX context tables through
 * Contexts and succeeds if any table proves the output via ProvesNormalOutputBody.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace Cpp2IL.Core.Analysis;

internal static class SharedReferenceReturnContract
{
    internal static bool Proves(MethodAnalysisContext caller, ConcreteGenericMethodAnalysisContext target, ulong pointer)
    {
        // Rejects anything other than a 64-bit PE with an x86 instruction set or a zero pointer,
        // and requires that the exact base method object is registered at this address with that
        // same UnderlyingPointer.
        if (caller.AppContext.Binary is not LibCpp2IL.PE.PE binary
            || binary.is32Bit
            || caller.AppContext.InstructionSet is not InstructionSets.X86InstructionSet
            || pointer == 0
            || !UnchangedSignature(target)
            || !caller.AppContext.MethodsByAddress.TryGetValue(pointer, out var methods)
            || !methods.Any(registered => ReferenceEquals(registered, target.BaseMethodContext)
                && registered.UnderlyingPointer == pointer))
            return false;

        // ConditionalWeakTable ties each cache's lifetime to its binary object. The key is
        // (address, parameter count), so the same address with different argument counts is proven
        // separately.
        return Cache.GetValue(binary, static _ => new())
            .GetOrAdd((pointer, target.Parameters.Count), key =>
            {
                // The unwind range must start exactly at the pointer, span at most 0x300 bytes and
                // be file-backed; checked casts throw on overflow instead of truncating.
                if (!NativeUnwindFunctionOwnership.TryGetRange(binary, key.Address, out var start, out var end)
                    || start != key.Address
                    || end - start > 0x300
                    || !binary.TryMapVirtualAddressToRaw(start, out var rawStart)
                    || !binary.IsFileBackedData(start, checked((int)(end - start))))
                    return false;

                // Disassembles with start as the base IP so instruction addresses match virtual
                // addresses used by the helper predicates.
                var rows = X86Utils.Disassemble(binary.GetRawBinaryContent().Slice(checked((int)rawStart), checked((int)(end - start))).ToArray(), start);
                return NativeTrailingReturnBuffer.MatchesReference(rows, key.Arguments,
                    address => NativeCallUtils.IsBlockCopyHelper(caller, address),
                    address => NativeCallUtils.IsNoReturnCallInt3Stub(caller, address));
            });
    }

    internal static bool ProvesNormalOutput(MethodAnalysisContext caller, ConcreteGenericMethodAnalysisContext target, ulong pointer)
    {
        var binary = caller.AppContext.Binary;
        // Only parameterless targets qualify here, and the concrete implementation list at this
        // pointer must contain the very same definition object; the function may be up to 0x2000
        // bytes.
        if (!UnchangedSignature(target)
            || target.Parameters.Count != 0
            || !binary.ConcreteGenericImplementationsByAddress.TryGetValue(pointer, out var generics)
            || !HasOriginalDefinition(target.BaseMethodContext.Definition,
                generics.Select(static item => item.BaseMethod))
            || Il2CppClassUsefulOffsets.GetActualSizeOffset(caller.AppContext.MetadataVersion) is not { } actualSizeOffset
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, pointer, out var start, out var end)
            || start != pointer || end <= start || end - start > 0x2000
            || !binary.IsFileBackedData(start, checked((int)(end - start)))
            || !binary.TryMapVirtualAddressToRaw(start, out var raw))
            return false;
        var rows = X86Utils.Disassemble(binary.GetRawBinaryContent().Slice(
            checked((int)raw), checked((int)(end - start))).ToArray(), start).ToArray();
        // The decode must end exactly at the range end with no invalid instruction; if the last
        // instruction's NextIP overshoots end, decoding ran past the function.
        if (rows.Length == 0 || rows[^1].NextIP != end || rows.Any(static row => row.IsInvalid))
            return false;

        // The returned RGCTX table is either the active method/class RGCTX pointer or a
        // structural RGCTX cell in that active context. Do not read another method's
        // context or invent an array length: only a real context-owned cell can prove the
        // requested element type and supplied size.
        var version = caller.AppContext.MetadataVersion;
        var declaringClass = target.BaseMethodContext.DeclaringType.Definition;
        // Null when the declaring type has no definition, which later suppresses the class context
        // table.
        var classEntries = declaringClass?.RgctXs;

        // Builds one ContextTable whose Size and IsReturn callbacks interpret RGCTX indexes
        // against the given entry array.
        ContextTable Table(Il2CppRGCTXDefinition[] entries, long klass, long table, NativeSharedValueOutputProof.CallLayout layout)
        {
            TypeAnalysisContext? Resolve(int index)
            {
                // Only in-range class-kind entries resolve; any other index yields null, so Size
                // returns null and IsReturn returns false.
                if (index < 0 || index >= entries.Length
                    || entries[index].type != Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS)
                    return null;
                return GenericInstantiation.Instantiate(Il2CppTypeToContext.ResolveIl2CppType(caller.AppContext, entries[index].Type),
                    target.TypeGenericParameters, target.MethodGenericParameters);
            }

            return new(klass, table, layout,
                index => Resolve(index) is { } item && GenericFieldLayout.TryGetInlineSizeAndAlignment(item, 8, 0, false, out var length, out _)
                    ? length
                    : null,
                index => Resolve(index) is { } item && ReferenceValueProof.SameClosedType(item, target.ReturnType));
        }

        // The method table is listed before the class table; the class table is omitted entirely
        // when the declaring type has no RGCTX entries.
        var tables = Contexts(
            version,
            (klass, table, layout) => Table(target.BaseMethodContext.Definition!.RgctXs, klass, table, layout),
            classEntries is null ? null : (klass, table, layout) => Table(classEntries!, klass, table, layout));

        // When this variable is non-empty, each rejection reason is appended to the file named by
        // its value plus ".native".
        var probe = Environment.GetEnvironmentVariable("CPP2IL_SHARED_REFERENCE_PROBE");

        return ProvesNormalOutputBody(rows, actualSizeOffset,
            tables,
            address => NativeCallUtils.IsBlockCopyHelper(caller, address),
            address => NativeCallUtils.IsBlockFillHelper(caller, address),
            (address, register) => SharedValueCallRecovery.RegisterPreserved(address, register, false, ip =>
            {
                // Decodes one instruction at ip, reading at most 15 bytes (the x86 maximum
                // instruction length) and fewer near the end of the image.
                if (!binary.TryMapVirtualAddressToRaw(ip, out var offset)) return null;
                var data = binary.GetRawBinaryContent();
                return offset >= 0 && offset < data.Length
                    ? X86Utils.Disassemble(data.Slice(checked((int)offset), Math.Min(15, data.Length - checked((int)offset))).ToArray(), ip).First()
                    : null;
            }),
            probe != null && probe.Length > 0 ? reason =>
            {
                // The lock serializes appends when several methods are analysed concurrently.
                lock (ProbeLock) File.AppendAllText(probe + ".native", $"{target.FullName} {pointer:X} {reason}\n");
            } : null,
            address => NativeCallUtils.ReturnsFirstArgumentOnNormalReturn(caller, address));
    }

    // Overload definitions can bind to the same concrete implementation pointer; accept only the
    // exact definition object.
    internal static bool HasOriginalDefinition(Il2CppMethodDefinition? definition,
        IEnumerable<Il2CppMethodDefinition> cohort)
        => definition is not null && cohort.Any(entry => ReferenceEquals(entry, definition));

    /// <summary>
    /// Returns between zero and two tables; an empty list makes ProvesNormalOutputBody return
    /// false.
    /// </summary>
    internal static IReadOnlyList<ContextTable> Contexts(float version,
        Func<long, long, NativeSharedValueOutputProof.CallLayout, ContextTable>? method,
        Func<long, long, NativeSharedValueOutputProof.CallLayout, ContextTable>? declaringClass)
    {
        List<ContextTable> contexts = [];
        // The method context uses zero klass and table offsets and carries the RGCTX data offset
        // in its layout; it is added only when the metadata version defines that offset.
        if (method is not null
            && Il2CppMethodInfoUsefulOffsets.GetRgctxDataOffset(version) is { } methodContextOffset)
            contexts.Add(method(0, 0, new(Register.RDX, Register.R8, methodContextOffset)));

        // Collects 64-bit class offsets valid for this version that denote the RGCTX data pointer.
        var classTables = Il2CppClassUsefulOffsets.UsefulOffsets
            .Where(o => !o.is32Bit && o.AppliesTo(version) && Il2CppClassUsefulOffsets.IsRGCTXDataPtr(o.offset, version))
            .ToArray();

        // A class table is added only when exactly one such offset exists; zero or several
        // candidates leave the class context out.
        if (declaringClass is not null
            && Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version) is { } klassOffset
            && classTables.Length == 1)
            contexts.Add(declaringClass(klassOffset, (long)classTables[0].offset, new(Register.RDX, Register.R8, null)));

        return contexts;
    }

    /// <summary>
    /// Succeeds as soon as any table's proof holds, trying them in list order with pointer size 8;
    /// the fixed arguments disable the options this contract does not use.
    /// </summary>
    internal static bool ProvesNormalOutputBody(IReadOnlyList<Instruction> rows,
        long actualSizeOffset,
        IEnumerable<ContextTable> tables,
        Func<ulong, bool> isCopy,
        Func<ulong, bool> isFill,
        Func<ulong, Register, bool> helperPreserves,
        Action<string>? diagnostic = null,
        Func<ulong, bool>? returnsFirstArgument = null)
        => tables.Any(table => NativeSharedValueOutputProof.Prove(
            rows, table.KlassOffset, table.TableOffset, actualSizeOffset, table.Size, 8,
            isCopy, isFill, static (_, __) => false, out _, helperPreserves,
            table.IsReturn, null, -1, 0, diagnostic, null, null,
            table.Layout, true, returnsFirstArgument));

    private static readonly object ProbeLock = new();
    // Proofs depend only on the binary image, so they are cached per binary.
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<(ulong Address, int Arguments), bool>> Cache = new();

    /// <summary>
    /// Size maps an RGCTX index to an inline byte size or null; IsReturn tells whether that index
    /// resolves to the return type.
    /// </summary>
    internal sealed record ContextTable(long KlassOffset, long TableOffset, NativeSharedValueOutputProof.CallLayout Layout,
        Func<int, int?> Size, Func<int, bool> IsReturn);

    internal static bool UnchangedSignature(ConcreteGenericMethodAnalysisContext target)
    {
        var method = target.BaseMethodContext;
        // Requires an instance, fully instantiated method with zero or one parameter, a managed
        // reference return, a base return type that is a type or method generic parameter, and no
        // overridden types, attributes or ref parameters.
        if (method.Definition is null || target.IsStatic || target.IsPartialInstantiation || target.Parameters.Count is not (0 or 1)
            || !ReferenceValueProof.ManagedReference(target.ReturnType) || target.Parameters.Count != method.Parameters.Count
            || method.Parameters.Count != method.Definition!.parameterCount
            || method.DefaultReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR)
            || target.OverrideAttributes is not null || target.OverrideReturnType is not null
            || method.OverrideReturnType is not null || target.Parameters.Any(p => p.OverrideParameterType is not null || p.OverrideAttributes is not null || p.IsRef)
            || method.Parameters.Any(p => p.OverrideParameterType is not null))
            return false;
        for (var i = 0; i < target.Parameters.Count; i++)
        {
            // Each concrete parameter must wrap the exact base parameter object at the same
            // position.
            if (target.Parameters[i] is not ConcreteGenericParameterAnalysisContext { BaseParameterContext: var p } || !ReferenceEquals(p, method.Parameters[i]))
                return false;
        }
        // A single parameter must be int32 or uint32, and instantiating the base return type with
        // the target's generic arguments must give the same closed type as the target's return
        // type.
        return (target.Parameters.Count is 0
                || target.Parameters[0].ParameterType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4)
               && ReferenceValueProof.SameClosedType(target.ReturnType,
                   GenericInstantiation.Instantiate(method.DefaultReturnType, target.TypeGenericParameters, target.MethodGenericParameters));
    }
}
