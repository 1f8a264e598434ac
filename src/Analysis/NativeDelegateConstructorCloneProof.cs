/*
 * Finds call targets whose native code copies a runtime-implemented delegate constructor taking an
 * object and an IntPtr. On first use per application it fingerprints every such constructor body
 * and groups their addresses by fingerprint. A call target is fingerprinted the same way, and if
 * it matches a group it is then compared against each group member through NativeBodyEquivalence,
 * with the result memoized per address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognises call targets in a 64-bit PE binary whose native body matches
/// that of a runtime-implemented delegate <c>.ctor(object, IntPtr)</c>.
/// </summary>
internal static class NativeDelegateConstructorCloneProof
{
    internal static bool IsClone(MethodAnalysisContext caller, Instruction call)
    {
        var binary = caller.AppContext.Binary;
        // On binaries that are not 64-bit PE, every call is reported as not a clone.
        if (binary is not PE || binary.is32Bit) return false;
        var raw = call.Operands.FirstOrDefault();
        // A constant first operand is taken as the target; otherwise the direct target is
        // recovered, and 0 means none was found.
        var target = raw is ulong constant ? constant :
            WriteBarrierRecovery.TryGetDirectCallTarget(caller, call, out var value) ? value : 0;
        // The Lazy makes the template scan run once per application, even when several threads
        // reach GetValue together.
        return target != 0 &&
            Cache.GetValue(caller.AppContext, app => new(() => new(app))).Value.IsClone(target) &&
            WriteBarrierRecovery.IncomingArgumentIsUnused(caller, target, 3);
    }
    internal static bool IsRuntimeConstructor(MethodAnalysisContext method)
    {
        // Attributes and overrides come from the base definition of a concrete generic method. A
        // value with every CodeTypeMask bit set is the Runtime code type.
        var definition = method is ConcreteGenericMethodAnalysisContext concrete
            ? concrete.BaseMethodContext : method;
        return definition.Definition != null && !definition.OverrideAttributes.HasValue &&
            !definition.OverrideImplAttributes.HasValue && definition.OverrideReturnType == null &&
            method.Name == ".ctor" && !method.IsStatic &&
            method.DeclaringType?.IsDelegate == true &&
            (definition.ImplAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.CodeTypeMask &&
            method.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID && method.Parameters.Count == 2 &&
            method.Parameters.All(parameter => !parameter.IsRef && parameter.OverrideParameterType == null) &&
            method.Parameters[0].ParameterType.FullName == "System.Object" &&
            method.Parameters[1].ParameterType.FullName == "System.IntPtr";
    }
    internal static string? Fingerprint(byte[] bytes, ulong address)
    {
        if (bytes.Length == 0 || address > ulong.MaxValue - (ulong)bytes.Length) return null;
        var rows = X86Utils.Disassemble(bytes, address, false).ToArray();
        // Decoding must start at address, be contiguous, end exactly after the last byte and hold
        // no invalid instruction.
        if (rows.Length == 0 || rows[0].IP != address || rows[^1].NextIP != address + (uint)bytes.Length ||
            rows.Where((row, i) => row.IsInvalid || (i > 0 && rows[i - 1].NextIP != row.IP)).Any())
            return null;
        var index = rows.Select((row, i) => (row.IP, i)).ToDictionary(pair => pair.IP, pair => pair.i);
        var signature = new StringBuilder();
        foreach (var row in rows)
        {
            signature.Append(row.Code).Append('/').Append(row.HasLockPrefix).Append('/')
                .Append(row.HasRepPrefix).Append('/').Append(row.HasRepnePrefix).Append('/')
                .Append(row.SegmentPrefix);
            for (var i = 0; i < row.OpCount; i++)
            {
                var kind = row.GetOpKind(i);
                signature.Append('|').Append(kind).Append(':');
                if (kind == OpKind.Register)
                    signature.Append(row.GetOpRegister(i));
                else if (kind == OpKind.NearBranch64)
                {
                    // A branch inside the body becomes its row position, so a jump to the fourth
                    // instruction reads row3 in every copy, wherever it sits. A call into the body
                    // gives no fingerprint. Targets outside the body keep their absolute address.
                    if (index.TryGetValue(row.NearBranchTarget, out var target))
                    {
                        if (row.FlowControl == FlowControl.Call) return null;
                        signature.Append("row").Append(target);
                    }
                    else signature.Append("address").Append(row.NearBranchTarget);
                }
                else if (kind == OpKind.Memory)
                {
                    signature.Append(row.MemorySize).Append(':');
                    // A RIP-relative operand is written as the address it reaches, so copies must
                    // use the same global.
                    if (row.IsIPRelativeMemoryOperand) signature.Append("global").Append(row.IPRelativeMemoryAddress);
                    else signature.Append(row.MemoryBase).Append(':').Append(row.MemoryIndex).Append(':')
                        .Append(row.MemoryIndexScale).Append(':').Append(row.MemoryDisplacement64);
                }
                else if (kind is OpKind.Immediate8 or OpKind.Immediate8_2nd or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64 or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64)
                    signature.Append(row.GetImmediate(i));
                else return null;
            }
            signature.Append(';');
        }
        return signature.ToString();
    }

    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Lazy<Templates>> Cache = new();

    private sealed class Templates
    {
        private readonly ApplicationAnalysisContext app;
        /// <summary>
        /// Maps a fingerprint to the addresses of the constructors that produce it.
        /// </summary>
        private readonly Dictionary<string, List<ulong>> bodies = new();
        private readonly ConcurrentDictionary<ulong, bool> candidates = new();

        internal Templates(ApplicationAnalysisContext app)
        {
            this.app = app;
            foreach (var method in app.MethodsByAddress.Values.SelectMany(group => group)
                .Where(IsRuntimeConstructor))
            {
                if (!Read(method.UnderlyingPointer, out var bytes)) continue;
                var fingerprint = Fingerprint(bytes, method.UnderlyingPointer);
                if (fingerprint == null) continue;
                if (!bodies.TryGetValue(fingerprint, out var owners))
                    bodies[fingerprint] = owners = [];
                if (!owners.Contains(method.UnderlyingPointer)) owners.Add(method.UnderlyingPointer);
            }
        }

        /// <summary>
        /// A matching fingerprint only narrows the search. The target is a clone when TryCompare
        /// succeeds against at least one reference.
        /// </summary>
        internal bool IsClone(ulong address) => candidates.GetOrAdd(address, target =>
        {
            if (!Read(target, out var targetBytes) ||
                Fingerprint(targetBytes, target) is not { } targetFingerprint ||
                !bodies.TryGetValue(targetFingerprint, out var owners)) return false;
            return owners.Any(reference =>
                NativeBodyEquivalence.TryCompare(
                    app, target, reference, out _, (_, _) => false));
        });

        /// <summary>
        /// Succeeds only when the unwind range starts exactly at address and TryReadBody returns
        /// exactly that range's length.
        /// </summary>
        private bool Read(ulong address, out byte[] bytes)
        {
            bytes = [];
            return NativeUnwindFunctionOwnership.TryGetRange(
                       app.Binary, address, out var start, out var end, true) &&
                   start == address && end > start && NativeBodyEquivalence.TryReadBody(
                       app.Binary, address, out bytes) && bytes.Length == (long)(end - start);
        }
    }
}
