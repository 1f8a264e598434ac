/*
 * Finds x86-64 PE call targets that have no registered method but load an IL2CPP method-metadata
 * pointer and are judged equivalent to the registered body of a parameterless static method, then
 * trims the register arguments captured for calls to them. TryResolve checks the application
 * settings and caches, per application and address, the outcome of Prove. Prove decodes the target
 * with Read and checks each RIP-relative load of a MethodDef or MethodRef usage with Signature. It
 * then compares the target with that method's body at RegisteredPointer. TrimCaptures uses the
 * resolution to cut each matching call's operand list.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis
{
    internal static class NativeEmbeddedMethodInfoRecovery
    {
        /// <summary>
        /// Default entry point. A call is certified only when TryResolve proves its target; the
        /// resolved method itself is discarded.
        /// </summary>
        internal static void TrimCaptures(MethodAnalysisContext caller) =>
            TrimCaptures(caller, address => TryResolve(caller, address, out _));

        internal static void TrimCaptures(MethodAnalysisContext caller, Func<ulong, bool> certified)
        {
            // Nothing happens without a control flow graph or when the replay component gives no
            // trimming mode. The mode is passed as apply, so a false mode still calls Inspected
            // for matching calls but leaves their operands untouched.
            if (caller.ControlFlowGraph is not { } graph ||
                NativeEmbeddedArgumentReplay.TrimmingMode(caller) is not { } mode) return;
            foreach (var call in graph.Instructions)
                if (TrimCaptures(call, certified, mode))
                    NativeEmbeddedArgumentReplay.Inspected(caller);
        }

        /// <summary>
        /// Matches a direct call whose first operand is a numeric address and whose second is the
        /// rax destination, with at least one further operand, all of them registers. Calls with a
        /// numeric conversion, width extension or recovered return buffer are left alone. Example:
        /// operands [0x1000, rax, rcx, rdx] with 0x1000 certified become [0x1000, rax]. With apply
        /// false it only reports whether the call would match.
        /// </summary>
        internal static bool TrimCaptures(Cpp2IL.Core.ISIL.Instruction call, Func<ulong, bool> certified, bool apply = true)
        {
            if (call.OpCode != OpCode.Call || call.Operands.Count <= 2 ||
                call.Operands[0] is not ulong address ||
                call.Operands[1] is not Cpp2IL.Core.ISIL.Register destination ||
                !string.Equals(destination.Name, "rax", StringComparison.OrdinalIgnoreCase) ||
                call.NumericConversion is not null || call.WidthExtension is not null ||
                call.ReturnBufferRecovered ||
                call.Operands.Skip(2).Any(operand => operand is not Cpp2IL.Core.ISIL.Register) || !certified(address)) return false;
            if (apply) call.Operands.RemoveRange(2, call.Operands.Count - 2);
            return true;
        }

        /// <summary>
        /// Works only under the scalar value model on a 64-bit PE binary with the x86 instruction
        /// set. It also only handles addresses that MethodsByAddress does not already list.
        /// </summary>
        internal static bool TryResolve(MethodAnalysisContext caller, ulong address, out MethodAnalysisContext target)
        {
            target = null;
            var app = caller.AppContext;
            if ((app.ValueModel & ValueModelMode.Scalar) == 0 || app.Binary.is32Bit ||
                app.Binary is not LibCpp2IL.PE.PE || app.InstructionSet is not X86InstructionSet ||
                app.MethodsByAddress.ContainsKey(address)) return false;
            // Prove runs at most once per application and address. A failed proof is stored as a
            // Result with a null Method, so it is not retried.
            var result = Cache.GetOrCreateValue(app).GetOrAdd(address, value => new Result(Prove(app, value)))
                .Method;
            // A proven method is still rejected unless its declaring type and return type are
            // accessible from the caller's declaring type. A caller with no declaring type never
            // resolves.
            if (result is null || caller.DeclaringType is null ||
                !Accessible(result.DeclaringType, caller.DeclaringType) ||
                !Accessible(result.ReturnType, caller.DeclaringType)) return false;
            target = result;
            return true;
        }

        /// <summary>
        /// Generic parameters are never accessible. Arrays defer to their element type, and generic
        /// instances need the generic type and every argument to be accessible. Any other type must
        /// have no generic parameters and be accessible itself.
        /// </summary>
        internal static bool Accessible(TypeAnalysisContext type, TypeAnalysisContext from) => type switch
        {
            GenericParameterTypeAnalysisContext => false,
            SzArrayTypeAnalysisContext array => Accessible(array.ElementType, from),
            ArrayTypeAnalysisContext array => Accessible(array.ElementType, from),
            GenericInstanceTypeAnalysisContext generic => generic.GenericType.IsAccessibleTo(from) &&
                generic.GenericArguments.All(arg => Accessible(arg, from)),
            _ => type.GenericParameters.Count is 0 && type.IsAccessibleTo(from)
        };

        /// <summary>
        /// True for enums and for the integral primitives, including bool, char and the
        /// native-sized integers. Floating-point types and other value types are excluded.
        /// </summary>
        internal static bool IntegerRegisterResult(TypeAnalysisContext type) =>
            type.IsEnumType ||
            type.Type is Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_CHAR or
                Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 or Il2CppTypeEnum.IL2CPP_TYPE_I2 or
                Il2CppTypeEnum.IL2CPP_TYPE_U2 or Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or
                Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or
                Il2CppTypeEnum.IL2CPP_TYPE_U;

        /// <summary>
        /// Accepts only public, static, non-abstract, non-P/Invoke methods with no parameters, no
        /// generic parameters and no override data. The return must be a reference type or an
        /// integer value type, and not void, pointer, byref or a generic variable. A concrete
        /// generic takes its parameter count from its base definition and fails if partially
        /// instantiated. The declaring type must be BeforeFieldInit or, looking through a generic
        /// instance to its generic type, declare no .cctor.
        /// </summary>
        internal static bool Signature(MethodAnalysisContext method)
        {
            var definition = method is ConcreteGenericMethodAnalysisContext concrete
                ? concrete.BaseMethodContext.Definition
                : method.Definition;
            if (definition is not { parameterCount: 0 } || !method.IsStatic || method.IsAbstract ||
                method.OverrideAttributes is not null || method.OverrideReturnType is not null ||
                method.OverrideImplAttributes is not null ||
                (method.DefaultAttributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public ||
                method.DefaultAttributes.HasFlag(MethodAttributes.PinvokeImpl) ||
                method.Parameters.Count != 0 || method.GenericParameters.Count != 0 ||
                (method is ConcreteGenericMethodAnalysisContext { IsPartialInstantiation: true }) ||
                (method.ReturnType.IsValueType && !IntegerRegisterResult(method.ReturnType)) ||
                method.ReturnType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VOID or Il2CppTypeEnum.IL2CPP_TYPE_PTR
                    or Il2CppTypeEnum.IL2CPP_TYPE_BYREF or Il2CppTypeEnum.IL2CPP_TYPE_VAR
                    or Il2CppTypeEnum.IL2CPP_TYPE_MVAR ||
                method.DeclaringType is not { } declaring ||
                (!declaring.Attributes.HasFlag(TypeAttributes.BeforeFieldInit) &&
                 !((declaring as GenericInstanceTypeAnalysisContext)?.GenericType ?? declaring)
                    .Methods.All(m => m.DefaultName != ".cctor"))) return false;
            return true;
        }

        /// <summary>
        /// Scans the decoded target for pointer-sized RIP-relative loads into a 64-bit register
        /// that hit a valid MethodDef or MethodRef usage. A candidate counts only if it passes
        /// Signature and has a nonzero registered body at another address that also reads cleanly.
        /// TryCompare must also match both bodies at row i, and both must have closed direct
        /// entries over their full decoded length.
        /// </summary>
        private static MethodAnalysisContext? Prove(ApplicationAnalysisContext app, ulong address)
        {
            if (!Read(app, address, out var rows)) return null;
            MethodAnalysisContext? result = null;
            for (var i = 0; i < rows.Length; i++)
            {
                if (rows[i].Code != Code.Mov_r64_rm64 || !rows[i].IsIPRelativeMemoryOperand ||
                    rows[i].MemorySize.GetSize() != app.Binary.PointerSizeBytes ||
                    app.LibCpp2IlContext.GetAnyGlobalByAddress(rows[i].IPRelativeMemoryAddress) is not
                        { IsValid: true, Type: MetadataUsageType.MethodDef or MetadataUsageType.MethodRef }
                        metadata)
                    continue;
                MethodAnalysisContext method;
                // Usages that cannot be resolved to a method context are skipped instead of ending
                // the scan.
                try { method = app.ResolveContextForMethod(metadata); }
                catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { continue; }
                if (Signature(method) &&
                    RegisteredPointer(app, method) is var registered && registered != 0 && registered != address &&
                    Read(app, registered, out var companion) &&
                    NativeBoundMethodInfoEquivalence.TryCompare(rows, companion, i, out _) &&
                    NativeExceptionalEntryProof.HasClosedDirectEntries(app.Binary, address,
                        checked((int)(rows[^1].NextIP - address))) &&
                    NativeExceptionalEntryProof.HasClosedDirectEntries(app.Binary, registered,
                        checked((int)(companion[^1].NextIP - registered))))
                {
                    // Two different methods proven for one target make it ambiguous, so the result
                    // is null. Repeated hits on the same method are allowed.
                    if (result is not null && !ReferenceEquals(result, method)) return null;
                    result = method;
                }
            }
            return result;
        }

        /// <summary>
        /// For a concrete generic with a method reference, the pointer comes from the binary's
        /// registrations for its base method. A registration is accepted only if it resolves to a
        /// sibling with the same metadata signature and ABI. Any other method uses its own pointer
        /// only if that pointer is nonzero and MethodsByAddress lists the method there. 0 means no
        /// registered body.
        /// </summary>
        internal static ulong RegisteredPointer(ApplicationAnalysisContext app, MethodAnalysisContext method) =>
            method is ConcreteGenericMethodAnalysisContext { MethodRef: { } reference } generic
                ? app.Binary.ConcreteGenericMethods.TryGetValue(reference.BaseMethod, out var registrations)
                    ? MethodRgctxStaticResult.RegisteredPointer(reference, registrations,
                        registration => app.ResolveContextForMethod(registration) is { } sibling &&
                            NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(sibling, generic))
                    : 0
                : method.UnderlyingPointer is var pointer && pointer != 0 &&
                  app.MethodsByAddress.TryGetValue(pointer, out var overloads) && overloads.Contains(method)
                    ? pointer : 0;

        /// <summary>
        /// Decodes a function only when its unwind range starts exactly at address, is non-empty
        /// and is at most 4096 bytes long.
        /// </summary>
        private static bool Read(ApplicationAnalysisContext app, ulong address, out Iced.Intel.Instruction[] rows)
        {
            rows = [];
            var binary = app.Binary;
            if (!NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var start, out var end,
                    false) || start != address || end <= start || end - start > 4096)
                return false;
            // The range must be file-backed and map to one contiguous raw span inside the file.
            // Its exceptional-entry data must read successfully with no entry starts.
            var length = checked((int)(end - start));
            if (!binary.IsFileBackedData(start, length) ||
                !binary.TryMapVirtualAddressToRaw(start, out var rawStart) ||
                !binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd) || rawStart < 0 ||
                rawEnd >= binary.RawLength || rawEnd - rawStart != length - 1 ||
                !NativeExceptionalEntryProof.TryRead(binary, start, end, out var starts, out _) ||
                starts.Count != 0)
                return false;
            var bytes = new byte[length];
            Array.Copy(binary.GetRawBinaryArray(), rawStart, bytes, 0, length);
            rows = X86Utils.Disassemble(bytes, address).ToArray();
            // Decoding must cover the bytes exactly: the first row at address, the last row ending
            // at the range end, no invalid rows, and each row starting where the previous one
            // ended. Example: for 12 bytes at 0x2000, the last NextIP must be 0x200C.
            if (rows.Length == 0 || rows[0].IP != address || rows[^1].NextIP != address + (ulong)bytes.Length ||
                rows.Any(x => x.IsInvalid)) return false;
            for (var i = 1; i < rows.Length; i++)
                if (rows[i - 1].NextIP != rows[i].IP) return false;
            return true;
        }

        /// <summary>
        /// Keyed weakly by application, so cached proofs do not keep an application context alive;
        /// the inner map goes from target address to outcome.
        /// </summary>
        private static readonly ConditionalWeakTable<ApplicationAnalysisContext, ConcurrentDictionary<ulong,
            Result>> Cache = new();

        private sealed record Result(MethodAnalysisContext? Method);
    }
}
