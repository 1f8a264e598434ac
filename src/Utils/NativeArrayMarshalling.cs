/*
 * Recognizes P/Invoke imports of the shape static int f(nint, out T[]) in 64-bit x86 binaries, and
 * caches the verdict for each method. ReadImport checks the signature, disassembles the stub and
 * requires exactly one inlined P/Invoke call. Prove then matches array allocation, card-barrier
 * and free callbacks around that call, checks the allocated array class, and requires the code
 * after the call to be entered only from its start. TrySite repeats the proof at a caller's call
 * site and maps the argument registers back to the caller's parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

internal static class NativeArrayMarshalling
{
    /// <summary>
    /// Weakly keyed per application context, so each cache lives only as long as its context.
    /// Rejected methods are stored as an Outcome with a null proof, so they are not analysed again.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<MethodAnalysisContext, Outcome>> Imports = new();
    /// <summary>
    /// Maps import slot addresses to imported names for each binary. It is built once and used to
    /// resolve indirect jumps in IsCoTaskMemFree.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, Dictionary<ulong, string>> ImportNames = new();

    /// <summary>
    /// The first query for a method runs ReadImport, and later queries reuse the stored Outcome.
    /// </summary>
    internal static bool IsArrayImport(MethodAnalysisContext method) => Imports.GetOrCreateValue(method.AppContext).GetOrAdd(method, static m => new Outcome(ReadImport(m))).Proof != null;

    /// <summary>
    /// Return must be int or uint, the first parameter native int, and the second an out byref to a
    /// single-dimension array of int, uint or float.
    /// </summary>
    internal static bool Signature(MethodAnalysisContext method) =>
        method is
        {
            IsStatic: true,
            GenericParameters.Count: 0,
            Attributes: { } attributes,
            Parameters.Count: 2
        }
        && attributes.HasFlag(MethodAttributes.PinvokeImpl)
        && method.ReturnType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4
        && method.Parameters[0].ParameterType.Type == Il2CppTypeEnum.IL2CPP_TYPE_I
        && method.Parameters[1].Attributes.HasFlag(ParameterAttributes.Out)
        && method.Parameters[1].ParameterType is ByRefTypeAnalysisContext { ElementType: SzArrayTypeAnalysisContext array }
        && array.ElementType.Type is Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4;

    private static NativeArrayMarshalProof.Summary ReadImport(MethodAnalysisContext method)
    {
        // The register checks below assume the x64 convention, so 32-bit binaries are rejected, as
        // is a zero pointer.
        if (!Signature(method) || method.UnderlyingPointer == 0 || method.AppContext.Binary.is32Bit)
        {
            return null;
        }

        var body = X86Utils.Iterate(X86Utils.GetRawManagedOrCaCacheGenMethodBody(method.UnderlyingPointer, false, method.AppContext.Binary), method.UnderlyingPointer, false).ToList();

        // The list pattern accepts exactly one match. Zero matches, several matches or a null
        // result all reject.
        if (NativeInlinedPInvoke.Matches(body, NativeInlinedPInvoke.BranchTargets(body))?.ToList() is not [{ } match])
        {
            return null;
        }

        var call = body.FindIndex(n => n.IP == match.Call);
        if (!Prove(method, body, call, method, out var proof))
        {
            return null;
        }

        // Traces where the count and output registers were loaded from, ignoring stack-frame
        // registers. The stub must forward them unchanged from RCX and RDX, its first two incoming
        // arguments.
        var count = NativeInlinedPInvoke.Source(body, call, Register.RCX, [Register.RSP, Register.RBP], true);
        var originalArray = NativeInlinedPInvoke.Source(body, call, proof.Output, [Register.RSP, Register.RBP], true);
        return count.Register != Register.RCX || originalArray.Register != Register.RDX ? null : proof;
    }

    /// <summary>
    /// Only imports already accepted by IsArrayImport are tried, and proof is null whenever false
    /// is returned before Prove runs.
    /// </summary>
    internal static bool TrySite(MethodAnalysisContext caller, List<Instruction> body, ulong address, MethodAnalysisContext import, out NativeArrayMarshalProof.Summary proof)
    {
        proof = null;
        if (!IsArrayImport(import))
        {
            return false;
        }

        var call = body.FindIndex(n => n.IP == address);
        if (!Prove(caller, body, call, import, out proof))
        {
            return false;
        }

        return SemanticType(Register.RCX) is { } count
            && SemanticType(proof.Output) is { } source
            && SameSignatureType(count, import.Parameters[0].ParameterType)
            && SameSignatureType(source, import.Parameters[1].ParameterType);

        TypeAnalysisContext SemanticType(Register value)
        {
            var argument = NativeInlinedPInvoke.Source(body, call, value, [Register.RSP, Register.RBP], true).Register;
            // RCX to R9 are the first four x64 argument slots, and an instance caller spends RCX
            // on this. Example: instance caller, value from RDX gives 1 - 1 = 0, which is
            // Parameters[0]. A register outside the list gives an index below zero, which yields
            // null.
            var index = Array.IndexOf([Register.RCX, Register.RDX, Register.R8, Register.R9], argument) - (caller.IsStatic ? 0 : 1);
            return index < 0 || index >= caller.Parameters.Count ? null : caller.Parameters[index].ParameterType;
        }
    }

    /// <summary>
    /// Byref and array wrappers must appear at the same depth on both sides, and then their element
    /// types are compared. A wrapper on only one side is a mismatch, and plain types fall through
    /// to SameSnapshotType.
    /// </summary>
    internal static bool SameSignatureType(TypeAnalysisContext left, TypeAnalysisContext right) => left switch
    {
        ByRefTypeAnalysisContext a when right is ByRefTypeAnalysisContext b => SameSignatureType(a.ElementType, b.ElementType),
        SzArrayTypeAnalysisContext a when right is SzArrayTypeAnalysisContext b => SameSignatureType(a.ElementType, b.ElementType),
        ByRefTypeAnalysisContext or SzArrayTypeAnalysisContext => false,
        _ when right is ByRefTypeAnalysisContext or SzArrayTypeAnalysisContext => false,
        _ => ValueTypeStackBufferRecovery.SameSnapshotType(left, right),
    };

    private static bool Prove(MethodAnalysisContext context, List<Instruction> body, int call, MethodAnalysisContext import, out NativeArrayMarshalProof.Summary proof)
    {
        var app = context.AppContext;
        var keys = app.GetOrCreateKeyFunctionAddresses();
        var names = ImportNames.GetValue(app.Binary, static binary => NativeImportedArgumentContract.ReadImportNames(binary));
        // The allocation predicate accepts only a non-zero address equal to one of the three
        // array-new key functions.
        if (!NativeArrayMarshalProof.Match(body, call,
                p => p != 0 && (p == keys.SzArrayNew || p == keys.il2cpp_array_new_specific || p == keys.il2cpp_vm_array_new_specific),
                p => NativeConstructedReturnSummary.CardBarrier(p, Read),
                p => IsCoTaskMemFree(p, Read, slot => names.GetValueOrDefault(slot)), out proof))
        {
            Note("native-effects");
            return false;
        }

        // The cast holds because Signature already required parameter 1 to be a byref to an array.
        var elementType = ((ByRefTypeAnalysisContext)import.Parameters[1].ParameterType).ElementType;
        // The class slot used by the matched allocation must resolve to the out parameter's array
        // type, for example int[] for out int[].
        var managedArray = MetadataResolver.ResolveTypeMetadataSlot(context, proof.ArrayClass);
        if (managedArray == null || !SameSignatureType(managedArray, elementType))
        {
            Note("array-class");
            return false;
        }

        var start = body[call].NextIP;
        var end = proof.Resume;
        var owned = NativeExceptionalEntryProof.TryRead(app.Binary, context.UnderlyingPointer, body[^1].NextIP, out var entries, out _);
        // The checked cast throws OverflowException if the body length does not fit in an int.
        var directEntriesClosed = owned && NativeExceptionalEntryProof.HasClosedDirectEntries(app.Binary, context.UnderlyingPointer, checked((int)(body[^1].NextIP - context.UnderlyingPointer)));
        if (!ClosedRegion(body, start, end, entries, owned, directEntriesClosed))
        {
            Note("region-entry");
            return false;
        }

        Note("proven");
        return true;

        void Note(string reason)
        {
            if (LayoutProbe.Enabled)
            {
                LayoutProbe.RecordNote("array-marshal", context.FullName, reason);
            }
        }

        // Disassembles a 192-byte window as 64-bit code. It returns null when the window is not
        // file-backed or cannot be mapped, and callers treat that as failure.
        InstructionList Read(ulong address)
        {
            if (!app.Binary.IsFileBackedData(address, 192) || !app.Binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0)
            {
                return null;
            }

            var window = new byte[192];
            Array.Copy(app.Binary.GetRawBinaryArray(), raw, window, 0L, window.Length);
            return X86Utils.Disassemble(window, address, false);
        }
    }

    /// <summary>
    /// The region is [start, end). Example: start 0x10 and end 0x30; a jump at 0x40 targeting 0x20
    /// makes this false, while a jump from 0x18 to 0x20 inside the region is allowed.
    /// </summary>
    internal static bool ClosedRegion(IEnumerable<Instruction> body, ulong start, ulong end, IEnumerable<ulong> exceptionalEntries, bool owned, bool directEntriesClosed) =>
        start < end
        && owned
        && directEntriesClosed
        && !body.Any(n => n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch
            && n.Op0Kind == OpKind.NearBranch64
            && n.NearBranchTarget >= start
            && n.NearBranchTarget < end
            && (n.IP < start || n.IP >= end))
        && !exceptionalEntries.Any(p => p >= start && p < end);

    /// <summary>
    /// Follows at most four hops. A rel32 jmp is followed, and a RIP-relative indirect jmp through
    /// a named import slot decides the result. The only other shape accepted is mov rcx,rcx; jmp;
    /// ret, which is followed through its jmp. Prefixes, other code or running out of hops return
    /// false.
    /// </summary>
    internal static bool IsCoTaskMemFree(ulong address, Func<ulong, InstructionList> read, Func<ulong, string> import)
    {
        for (var hop = 0; hop < 4; hop++)
        {
            var run = read(address);
            if (run is not { Count: > 0 })
            {
                return false;
            }

            var start = run[0];
            if (start.IsInvalid || start.HasLockPrefix || start.HasRepPrefix || start.HasRepnePrefix || start.SegmentPrefix != Register.None)
            {
                return false;
            }
            if (start.Code == Code.Jmp_rel32_64)
            {
                address = start.NearBranchTarget;
                continue;
            }
            if (start.Code == Code.Jmp_rm64 && start.Op0Kind == OpKind.Memory && start.IsIPRelativeMemoryOperand &&
                import(start.IPRelativeMemoryAddress) is { } target)
            {
                // The DLL prefix is compared case-insensitively, but the function name must match
                // exactly.
                return target.StartsWith("ole32.dll!", StringComparison.OrdinalIgnoreCase)
                    && target["ole32.dll!".Length..] == "CoTaskMemFree";
            }
            if (run.Count < 3 || start.Mnemonic != Mnemonic.Mov || start.Op0Kind != OpKind.Register || start.Op1Kind != OpKind.Register
                || start.Op0Register != Register.RCX || start.Op1Register != Register.RCX
                || run[1].Mnemonic != Mnemonic.Jmp || run[1].Op0Kind != OpKind.NearBranch64 || run[2].Code != Code.Retnq
                || start.NextIP != run[1].IP || run[1].NextIP != run[2].IP || run.Take(3).Any(row => row.HasLockPrefix
                    || row.HasRepPrefix || row.HasRepnePrefix || row.SegmentPrefix != Register.None))
            {
                return false;
            }
            address = run[1].NearBranchTarget;
        }

        return false;
    }

    /// <summary>
    /// Wraps a summary that may be null, so rejected methods are also held in the cache.
    /// </summary>
    private sealed record Outcome(NativeArrayMarshalProof.Summary Proof);
}
