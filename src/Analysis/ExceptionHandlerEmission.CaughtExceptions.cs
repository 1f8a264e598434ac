/*
 * Finds the instructions in a catch handler that read the caught exception and binds them all to
 * one local, returning the `stloc` that stores the exception. It gathers three kinds of read
 * inside the handler's inclusive index range: fabricated slot reads typed `System.Exception`,
 * loads of never-written `System.Exception` locals used nowhere else, and the single value passed
 * to an async method builder's `SetException`. Instructions are matched by reference through index
 * dictionaries and sets, so two equal-looking instructions stay distinct. Statistics go into
 * shared counters through `Interlocked` and a concurrent dictionary, so the census methods can run
 * from several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>Names the exception a catch block captured.</summary>
    public static partial class ExceptionHandlerEmission
    {
        /// <summary>An instruction without side effects that leaves one value on the stack: a
        /// load, an indirect or field load, or pure arithmetic, comparison, cast or conversion.</summary>
        private static bool IsPureLoad(CilInstruction instruction)
        {
            // Operand-free loads are accepted first; the switch then adds indirect, field and
            // object loads, arithmetic, comparisons, casts and conversions. Any other opcode, such
            // as a call or a store, falls through to false.
            if (PushesOneValue(instruction))
                return true;

            switch (instruction.OpCode.Code)
            {
                case CilCode.Nop:
                case CilCode.Ldind_I1:
                case CilCode.Ldind_U1:
                case CilCode.Ldind_I2:
                case CilCode.Ldind_U2:
                case CilCode.Ldind_I4:
                case CilCode.Ldind_U4:
                case CilCode.Ldind_I8:
                case CilCode.Ldind_I:
                case CilCode.Ldind_R4:
                case CilCode.Ldind_R8:
                case CilCode.Ldind_Ref:
                case CilCode.Add:
                case CilCode.Sub:
                case CilCode.Mul:
                case CilCode.And:
                case CilCode.Or:
                case CilCode.Xor:
                case CilCode.Shl:
                case CilCode.Shr:
                case CilCode.Shr_Un:
                case CilCode.Neg:
                case CilCode.Not:
                case CilCode.Conv_I1:
                case CilCode.Conv_I2:
                case CilCode.Conv_I4:
                case CilCode.Conv_I8:
                case CilCode.Conv_R4:
                case CilCode.Conv_R8:
                case CilCode.Conv_U4:
                case CilCode.Conv_U8:
                case CilCode.Ldobj:
                case CilCode.Castclass:
                case CilCode.Isinst:
                case CilCode.Ldfld:
                case CilCode.Ldflda:
                case CilCode.Box:
                case CilCode.Ldlen:
                case CilCode.Unbox_Any:
                case CilCode.Conv_U2:
                case CilCode.Conv_U1:
                case CilCode.Conv_I:
                case CilCode.Conv_U:
                case CilCode.Ceq:
                case CilCode.Cgt:
                case CilCode.Cgt_Un:
                case CilCode.Clt:
                case CilCode.Clt_Un:
                    return true;
            }

            return false;
        }

        /// <summary>Turns the instruction into `endfinally`.</summary>
        private static void Close(CilInstruction instruction)
        {
            // The operand is cleared before the opcode changes, so no stale label or member is
            // left on an instruction that takes no operand.
            instruction.Operand = null;
            instruction.OpCode = CilOpCodes.Endfinally;
        }

        /// <summary>Every instruction an exception handler's labels point at.</summary>
        private static HashSet<CilInstruction> Boundaries(List<CilExceptionHandler> handlers)
        {
            // The by-reference comparer keeps distinct instructions apart; an instruction named by
            // several labels, such as a try end that is also the handler start, is stored once.
            var boundaries = new HashSet<CilInstruction>(ByReference.Instance);

            foreach (var handler in handlers)
            {
                foreach (var label in new ICilLabel[]
                    { handler.TryStart, handler.TryEnd, handler.HandlerStart, handler.HandlerEnd })
                {
                    // Labels that are not instruction labels, or that point at no instruction, are
                    // skipped.
                    if (label is CilInstructionLabel { Instruction: { } instruction })
                        _ = boundaries.Add(instruction);
                }
            }

            return boundaries;
        }

        /// <summary>The instructions a handler body spans, as indices.
        ///
        /// <para>A handler with no resolvable end runs to the end of the body.</para></summary>
        private static bool Bounds(CilMethodBody body, Dictionary<CilInstruction, int> index, CilExceptionHandler handler,
            out int low, out int high)
        {
            // Both outputs are meaningful only when the method returns true.
            low = -1;
            high = -1;

            // The start must resolve to an instruction in `index`; otherwise there is no range.
            if (handler.HandlerStart is not CilInstructionLabel { Instruction: { } start } || !index.TryGetValue(start, out low))
                return false;

            // `HandlerEnd` is exclusive, so the last handler instruction is the one before it. For
            // a start at index 10 and an end at 15, the range is 10 to 14; with no usable end in a
            // 20-instruction body it is 10 to 19.
            if (handler.HandlerEnd is CilInstructionLabel { Instruction: { } end } && index.TryGetValue(end, out var stop))
                high = stop - 1;
            else
                high = body.Instructions.Count - 1;

            // False for an empty range, where the end label sits at or before the start.
            return high >= low;
        }

        /// <summary>Whether any target of this branch lies within the given index range.</summary>
        private static bool Leaves(CilInstruction instruction, Dictionary<CilInstruction, int> index, int low, int high)
        {
            static bool InsideHandler(ICilLabel label, Dictionary<CilInstruction, int> index, int low, int high)
            {
                // A target counts only if it is an instruction label found in `index` with its
                // position between `low` and `high` inclusive.
                return label is CilInstructionLabel { Instruction: { } target }
                       && index.TryGetValue(target, out var at)
                       && at >= low && at <= high;
            }

            // A branch carries one label; a `switch` carries a list, and any one case landing in
            // the range is enough. Any other operand, including none, gives false.
            switch (instruction.Operand)
            {
                case ICilLabel label:
                    return InsideHandler(label, index, low, high);
                case System.Collections.Generic.IList<ICilLabel> cases:
                    foreach (var label in cases)
                        if (InsideHandler(label, index, low, high))
                            return true;
                    return false;
            }

            return false;
        }

        /// <summary>A `newobj` of a type whose name ends in `Exception`.</summary>
        private static bool IsSynthesisedException(CilInstruction instruction)
        {
            // The name test is ordinal and case-sensitive, and `== true` turns a missing name into
            // false.
            return instruction.OpCode.Code == CilCode.Newobj
                   && instruction.Operand is IMethodDescriptor { DeclaringType: { } owner }
                   && owner.Name?.ToString().EndsWith("Exception", StringComparison.Ordinal) == true;
        }

        /// <summary>Whether this instruction takes nothing off the evaluation stack and puts
        /// exactly one value on it: an argument, local, constant, string, static field or
        /// function pointer load.</summary>
        private static bool PushesOneValue(CilInstruction instruction)
        {
            // Only operand-free pushes are listed, so any instruction that pops a value first
            // never qualifies here.
            switch (instruction.OpCode.Code)
            {
                case CilCode.Ldarg_0:
                case CilCode.Ldarg_1:
                case CilCode.Ldarg_2:
                case CilCode.Ldarg_3:
                case CilCode.Ldloc_0:
                case CilCode.Ldloc_1:
                case CilCode.Ldloc_2:
                case CilCode.Ldloc_3:
                case CilCode.Ldarg_S:
                case CilCode.Ldarga_S:
                case CilCode.Ldloc_S:
                case CilCode.Ldloca_S:
                case CilCode.Ldnull:
                case CilCode.Ldc_I4_M1:
                case CilCode.Ldc_I4_0:
                case CilCode.Ldc_I4_1:
                case CilCode.Ldc_I4_2:
                case CilCode.Ldc_I4_3:
                case CilCode.Ldc_I4_4:
                case CilCode.Ldc_I4_5:
                case CilCode.Ldc_I4_6:
                case CilCode.Ldc_I4_7:
                case CilCode.Ldc_I4_8:
                case CilCode.Ldc_I4_S:
                case CilCode.Ldc_I4:
                case CilCode.Ldc_I8:
                case CilCode.Ldc_R4:
                case CilCode.Ldc_R8:
                case CilCode.Ldstr:
                case CilCode.Ldsfld:
                case CilCode.Ldsflda:
                case CilCode.Ldftn:
                case CilCode.Ldarg:
                case CilCode.Ldarga:
                case CilCode.Ldloc:
                case CilCode.Ldloca:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Counts the fabricated slot reads that fall inside handler code.</summary>
        private static void CensusFabricationsInHandlerCode(HashSet<CilInstruction> handlerIl,
            List<(CilInstruction Argument, TypeAnalysisContext? Type)>? fabricatedSlotReads)
        {
            // Each fabricated read that is a member of `handlerIl` adds one, so a read is counted
            // once per call.
            if (handlerIl == null || fabricatedSlotReads == null || fabricatedSlotReads.Count == 0)
                return;

            foreach (var (load, _) in fabricatedSlotReads)
                if (handlerIl.Contains(load))
                    Interlocked.Increment(ref FabricationsInHandlerCode);
        }

        /// <summary>Counts, by the slot's type, the fabricated slot reads that fall inside an
        /// accepted handler.</summary>
        private static void CensusFabricationsInHandlers(CilMethodBody body, List<Candidate> accepted,
            List<(CilInstruction Argument, TypeAnalysisContext? Type)>? fabricatedSlotReads)
        {
            // Nothing is computed unless the probe is enabled, which keeps the index-building cost
            // off the normal path.
            if (!ExceptionRegionProbe.Enabled || fabricatedSlotReads == null || fabricatedSlotReads.Count == 0)
                return;

            // Maps each instruction to its position so candidate ranges can be checked by index.
            var index = new Dictionary<CilInstruction, int>(body.Instructions.Count, ByReference.Instance);
            for (var at = 0; at < body.Instructions.Count; at++)
                index[body.Instructions[at]] = at;

            foreach (var (load, type) in fabricatedSlotReads)
            {
                // Reads no longer in this body have no position and are skipped.
                if (!index.TryGetValue(load, out var at))
                    continue;

                foreach (var candidate in accepted)
                {
                    // The `break` stops after the first accepted candidate whose range holds the
                    // read, so overlapping ranges still count a read once.
                    if (at >= candidate.HandlerLow && at <= candidate.HandlerHigh)
                    {
                        // Reads whose slot type is unknown are grouped under one shared key.
                        var key = type?.FullName ?? "<untyped>";
                        FabricationsInHandlers.AddOrUpdate(key, 1, (_, count) => count + 1);
                        break;
                    }
                }
            }
        }

        /// <summary>The fabricated slot reads whose slot is typed `System.Exception`.</summary>
        private static HashSet<CilInstruction> FindExceptionReads(
            List<(CilInstruction Argument, TypeAnalysisContext? Type)>? fabricatedSlotReads)
        {
            var reads = new HashSet<CilInstruction>(ByReference.Instance);

            // A null list gives an empty set; the type check compares the full name exactly.
            foreach (var (argument, type) in fabricatedSlotReads ?? [])
                if (type?.FullName == "System.Exception")
                    reads.Add(argument);

            return reads;
        }

        /// <summary>The instruction that catches the exception, naming the local it binds and
        /// redirecting the handler's reads of the exception to that local.</summary>
        private static CilInstruction? NameCaughtException(CilMethodBody body, Candidate candidate,
            HashSet<CilInstruction> exceptionReads, HashSet<CilLocalVariable> neverWritten,
            AsmResolver.DotNet.ITypeDefOrRef exceptionType)
        {
            List<int>? fabricated = null;
            List<int>? defaulted = null;

            // The loop covers the handler range inclusively; a read found in `exceptionReads` is
            // recorded as fabricated and is not tested again as a local load.
            for (var at = candidate.HandlerLow; at <= candidate.HandlerHigh; at++)
            {
                var instruction = body.Instructions[at];

                if (exceptionReads.Contains(instruction))
                    (fabricated ??= []).Add(at);
                else if (IsExceptionLoad(instruction, body, neverWritten))
                    (defaulted ??= []).Add(at);
            }

            // A local that is also loaded outside this handler is not this handler's to name.
            if (defaulted != null && !AllReadsAreInside(body, candidate, defaulted))
                defaulted = null;

            // The builder arguments leave out positions already collected, so no instruction is
            // redirected twice.
            var arguments = FindBuilderExceptionArguments(body, candidate.HandlerLow, candidate.HandlerHigh,
                fabricated, defaulted);

            // With no read of any kind, the handler never uses the exception and no store is
            // produced.
            if (fabricated == null && defaulted == null && arguments == null)
            {
                Interlocked.Increment(ref ClausesWithNoExceptionRead);
                return null;
            }

            if (fabricated != null)
            {
                // Every fabricated read is retracted from `IlGenerator`, whichever local ends up
                // bound.
                Interlocked.Add(ref FabricationsRetracted, fabricated.Count);

                for (var i = 0; i < fabricated.Count; i++)
                    IlGenerator.RetractFabricatedValue(body.Instructions[fabricated[i]]);

                // Reuse is attempted only for exactly one fabricated read; with two or more, a
                // fresh local is declared below.
                if (fabricated.Count == 1 && FindReusableStore(body, candidate, fabricated[0]) is { } reusable)
                {
                    // A single fabricated read stored straight into a reusable local binds that
                    // local instead of a new one.
                    Interlocked.Increment(ref ExceptionsNamedIntoExistingLocal);
                    // The read and the instruction straight after it are both erased; the returned
                    // store to the reusable local stands in for them.
                    Erase(body.Instructions[fabricated[0]]);
                    Erase(body.Instructions[fabricated[0] + 1]);
                    var declared = reusable;
                    if (defaulted != null) Redirect(body, defaulted, declared);
                    if (arguments != null)
                    {
                        Interlocked.Add(ref BuilderExceptionArgumentsBound, arguments.Count);
                        Redirect(body, arguments, declared);
                    }
                    Interlocked.Increment(ref ExceptionsNamed);
                    // The store is returned without being placed in the body.
                    return new CilInstruction(CilOpCodes.Stloc, declared);
                }
            }

            CilLocalVariable local;

            // Counted here for the paths that declare or reuse a local, since the reuse branch
            // above has already returned.
            if (arguments != null)
                Interlocked.Add(ref BuilderExceptionArgumentsBound, arguments.Count);

            if (fabricated != null)
            {
                // When fabricated reads exist, a new local of `exceptionType` is declared even if
                // defaulted loads were also found; those loads are then redirected to it as well.
                local = Declare(body, exceptionType);
                Redirect(body, fabricated, local);
            }
            else if (defaulted != null)
            {
                // The local of the first defaulted load is reused. It cannot be null, because
                // `IsExceptionLoad` accepted only loads whose local resolved.
                local = LocalOf(body.Instructions[defaulted[0]], body)!;
                Interlocked.Increment(ref ExceptionsNamedIntoExistingLocal);
            }
            else
                local = Declare(body, exceptionType);

            // For example, a handler spanning 10 to 14 with a defaulted load at 11 and a
            // `SetException` argument at 13 ends with both positions redirected to the one local.
            if (defaulted != null) Redirect(body, defaulted, local);
            if (arguments != null) Redirect(body, arguments, local);

            Interlocked.Increment(ref ExceptionsNamed);
            return new CilInstruction(CilOpCodes.Stloc, local);
        }

        /// <summary>The indices of the single values passed to an async method builder's
        /// `SetException` within the handler, leaving out the reads already collected as
        /// fabricated or defaulted.</summary>
        internal static List<int>? FindBuilderExceptionArguments(CilMethodBody body, int handlerLow, int handlerHigh, List<int>? fabricated = null, List<int>? defaulted = null)
        {
            List<int>? arguments = null;

            // Scanning starts one past `handlerLow`, so the argument position `at - 1` never falls
            // before the handler.
            for (var at = handlerLow + 1; at <= handlerHigh; at++)
            {
                var instruction = body.Instructions[at];

                if (instruction.OpCode.Code is not (CilCode.Call or CilCode.Callvirt))
                    continue;

                // Only a direct or virtual call named `SetException` on an async method builder
                // qualifies.
                if (instruction.Operand is not IMethodDescriptor target || target.Name?.Value != "SetException"
                    || !IsAsyncMethodBuilder(target))
                    continue;

                // Only the instruction right before the call is considered. If the argument is
                // computed by more than one instruction, the call is skipped.
                if (!PushesOneValueAlone(body.Instructions[at - 1]))
                    continue;

                if (fabricated?.Contains(at - 1) == true)
                    continue;

                if (defaulted?.Contains(at - 1) == true)
                    continue;

                (arguments ??= []).Add(at - 1);
            }

            return arguments;
        }

        /// <summary>Whether this is a `SetException(Exception)` on one of the runtime's async
        /// method builders.</summary>
        private static bool IsAsyncMethodBuilder(IMethodDescriptor target)
        {
            // The target must take exactly one parameter whose type's full name is
            // `System.Exception`.
            if (target.Signature is not { ParameterTypes.Count: 1 }
                || target.Signature.ParameterTypes[0].FullName != "System.Exception")
                return false;

            // The declaring type must be in `System.Runtime.CompilerServices`, with a name
            // starting with `Async` and containing `MethodBuilder`. For example,
            // `AsyncVoidMethodBuilder` matches, while `TaskCompletionSource` does not.
            return target.DeclaringType is { Namespace: "System.Runtime.CompilerServices" } &&
                   target.DeclaringType.Name is { } name
                   && name.StartsWith("Async", StringComparison.Ordinal)
                   && name.Contains("MethodBuilder");
        }

        /// <summary>Whether this instruction pushes exactly one value read from an argument,
        /// a local, a static field or null.</summary>
        private static bool PushesOneValueAlone(CilInstruction instruction)
        {
            // This set is narrower than `PushesOneValue`: it excludes address loads, numeric and
            // string constants and `ldftn`.
            switch (instruction.OpCode.Code)
            {
                case CilCode.Ldarg_0:
                case CilCode.Ldarg_1:
                case CilCode.Ldarg_2:
                case CilCode.Ldarg_3:
                case CilCode.Ldloc_0:
                case CilCode.Ldloc_1:
                case CilCode.Ldloc_2:
                case CilCode.Ldloc_3:
                case CilCode.Ldarg_S:
                case CilCode.Ldloc_S:
                case CilCode.Ldnull:
                case CilCode.Ldsfld:
                case CilCode.Ldarg:
                case CilCode.Ldloc:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Whether this loads a `System.Exception` local that is never written.</summary>
        private static bool IsExceptionLoad(CilInstruction instruction, CilMethodBody body, HashSet<CilLocalVariable> neverWritten)
        {
            // Only `ldloc` forms qualify; address loads (`ldloca`) are not treated as reads of the
            // exception.
            switch (instruction.OpCode.Code)
            {
                case CilCode.Ldloc_0:
                case CilCode.Ldloc_1:
                case CilCode.Ldloc_2:
                case CilCode.Ldloc_3:
                case CilCode.Ldloc_S:
                case CilCode.Ldloc:
                {
                    var local = LocalOf(instruction, body);

                    // The local must resolve, have a type named exactly `System.Exception`, and
                    // belong to `neverWritten`.
                    return local?.VariableType.FullName == "System.Exception"
                           && neverWritten.Contains(local);
                }

                default:
                    return false;
            }
        }

        /// <summary>Whether no instruction outside `candidate`'s handler refers to a local that
        /// one of `reads` loads.</summary>
        private static bool AllReadsAreInside(CilMethodBody body, Candidate candidate, List<int> reads)
        {
            // Every position in `reads` is a load accepted by `IsExceptionLoad`, so `LocalOf`
            // resolves each of them. Locals are compared with the default equality here.
            var locals = new HashSet<CilLocalVariable>();

            foreach (var load in reads)
                _ = locals.Add(LocalOf(body.Instructions[load], body)!);

            // Any reference outside the handler counts, whether a load, a store or an address load
            // that has a local operand. One such reference is enough to return false.
            for (var at = 0; at < body.Instructions.Count; at++)
            {
                if (at >= candidate.HandlerLow && at <= candidate.HandlerHigh)
                    continue;

                if (LocalOf(body.Instructions[at], body) is { } local && locals.Contains(local))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the local an instruction uses. The four short forms of `ldloc` and `stloc` take
        /// their index from the opcode; any other instruction uses its operand, which gives null
        /// when the operand is not a local, as with an argument load.
        /// </summary>
        private static CilLocalVariable? LocalOf(CilInstruction instruction, CilMethodBody body)
        {
            // The short forms carry no operand; their index is in the opcode.
            var index = instruction.OpCode.Code switch
            {
                CilCode.Ldloc_0 or CilCode.Stloc_0 => 0,
                CilCode.Ldloc_1 or CilCode.Stloc_1 => 1,
                CilCode.Ldloc_2 or CilCode.Stloc_2 => 2,
                CilCode.Ldloc_3 or CilCode.Stloc_3 => 3,
                _ => -1
            };

            // A short-form index beyond the declared locals gives null rather than throwing.
            return index < 0
                ? instruction.Operand as CilLocalVariable
                : index < body.LocalVariables.Count ? body.LocalVariables[index] : null;
        }

        private static bool IsStore(CilCode code)
        {
            // Recognises every `stloc` encoding, short and long.
            return code is CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc;
        }

        private static CilLocalVariable Declare(CilMethodBody body, AsmResolver.DotNet.ITypeDefOrRef exceptionType)
        {
            // The signature is built as a reference type (`false` means not a value type); the new
            // local takes the next free index at the end of the list.
            var local = new CilLocalVariable(exceptionType.ToTypeSignature(false));
            body.LocalVariables.Add(local);
            return local;
        }
    }
}
