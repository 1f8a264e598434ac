/*
 * Decides whether a direct call in a 64-bit PE method, analysed with the x86 instruction set,
 * targets a shared generic method whose nominal identity can be read from the MethodInfo argument
 * loaded just before it. Create builds a per-method resolver that disassembles the method's unwind
 * range once and caches the rows. TryGet then ties the ISIL call to its native call and traces the
 * MethodInfo register back to a single RIP-relative load. It resolves that slot through metadata
 * and requires the same signature and ABI. The data-flow helpers reject calls whose result escapes
 * into memory writes or, for callers returning a value type, reaches a return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis
{
    /// <summary>
    /// Recovers a nominal reference-return shared method from its copied
    /// MethodInfo. The identity remains tied to the certified native MethodInfo
    /// load, the argument ABI/metadata signature, the invocation result use, and
    /// no unresolved member store reached by the result.
    /// </summary>
    internal static class NativeNominalReturnMethodInfoProof
    {
        /// <summary>
        /// Each returned closure keeps its own cache, so all calls checked through one closure
        /// share a single disassembly of the method.
        /// </summary>
        internal static Func<Instruction, MethodAnalysisContext?> Create(MethodAnalysisContext method)
        {
            // Tri-state: null means not yet tried, false means the method bytes failed a check,
            // and true means native and entries are filled; a failed attempt is never retried.
            bool? readable = null;
            Dictionary<ulong, Iced.Intel.Instruction>? native = null;
            HashSet<ulong>? entries = null;
            return call =>
            {
                // Only a call whose target address maps to exactly one method, a shared
                // instantiation passing Signature, is considered; anything else returns null
                // before any disassembly.
                if (call.OpCode != OpCode.Call || call.Operands[0] is not ulong target || !method.AppContext.MethodsByAddress.TryGetValue(target, out var variants) || variants.Count != 1 || variants[0] is not ConcreteGenericMethodAnalysisContext shared || !Signature(shared))
                    return null;
                LibCpp2IL.Il2CppBinary binary = method.AppContext.Binary;
                // The native proof runs only for 64-bit PE images analysed with the x86
                // instruction set that already have a built control-flow graph.
                if (binary is not LibCpp2IL.PE.PE pe || binary.is32Bit || method.AppContext.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet || method.ControlFlowGraph == null)
                    return null;
                if (readable == null)
                {
                    // Set before the checks so any early return below leaves the cache marked
                    // unreadable.
                    readable = false;
                    // The unwind range must start at the method's own pointer, be non-empty, be at
                    // most 64 KiB and file-backed, and map to a contiguous raw span: for a
                    // 0x100-byte range the raw end must sit exactly 0xFF past the raw start.
                    if (!NativeUnwindFunctionOwnership.TryGetRange(pe, method.UnderlyingPointer, out ulong start, out ulong end, false) || start != method.UnderlyingPointer || end <= start || end - start > 65536 || !binary.IsFileBackedData(start, (int)(end - start)) || !binary.TryMapVirtualAddressToRaw(start, out long rs) || !binary.TryMapVirtualAddressToRaw(end - 1, out long re) || rs < 0 || re - rs != (long)(end - start - 1) || re >= binary.RawLength)
                        return null;
                    byte[] bytes = new byte[end - start];
                    Array.Copy(binary.GetRawBinaryArray(), rs, bytes, 0, bytes.Length);
                    var rows = X86Utils.Disassemble(bytes, start, false).ToArray();
                    // Readable only if at most 4096 valid, back-to-back instructions cover the
                    // whole range exactly and the range's exceptional entry points can be read.
                    readable = rows.Length > 0 && rows.Length <= 4096 && rows[0].IP == start && rows[^1].NextIP == end && !rows.Where((row, index) => row.IsInvalid || (index > 0 && rows[index - 1].NextIP != row.IP)).Any() && NativeExceptionalEntryProof.TryRead(pe, start, end, out entries, out _);
                    if (readable == true)
                        native = rows.ToDictionary(row => row.IP);
                }
                // The metadata, registration and closed-entry checks reach TryGet as delegates
                // bound to this method, its variants and the image; the last argument is whether
                // the caller returns a value type.
                return readable != true ? null : TryGet(method.ControlFlowGraph, call, shared, native!, entries!, address => MetadataResolver.ResolveMethodMetadataSlot(method, address), (address, target) => NativeMethodInfoArgumentProof.IsRegisteredSharedTarget(address, target, variants), (start, length) => NativeExceptionalEntryProof.HasClosedDirectEntries(pe, start, length), method.DefaultReturnType.IsValueType);
            };
        }

        /// <summary>
        /// Accepts a fully instantiated method returning a plain reference type (not wrapped and
        /// not a generic parameter) that has System.Object among its type or method generic
        /// arguments.
        /// </summary>
        private static bool Signature(ConcreteGenericMethodAnalysisContext shared) =>
            !shared.IsPartialInstantiation &&
            !shared.DefaultReturnType.IsValueType &&
            shared.DefaultReturnType is not (WrappedTypeAnalysisContext or GenericParameterTypeAnalysisContext) &&
            shared.TypeGenericParameters.Concat(shared.MethodGenericParameters).Any(t => t == shared.AppContext.SystemTypes.SystemObjectType);

        /// <summary>
        /// Returns the nominal method only when every check below holds, otherwise null; the ISIL
        /// and graph checks run before the native and metadata lookups.
        /// </summary>
        internal static MethodAnalysisContext? TryGet(ISILControlFlowGraph graph, Instruction call, ConcreteGenericMethodAnalysisContext shared, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native, IReadOnlyCollection<ulong> entries, Func<ulong, MethodAnalysisContext?> metadata, Func<ulong, MethodAnalysisContext, bool> registered, Func<ulong, int, bool> closedEntries, bool callerReturnsValue = false)
        {
            // The call must be an unconverted direct call to the shared method's address. Its
            // result must not be written to memory, or returned when callerReturnsValue is set,
            // and no frame address may appear in the graph. The native row at the call must be a
            // plain rel32 call to the same target.
            if (!Signature(shared) || call.OpCode != OpCode.Call || call.NumericConversion != null || call.WidthExtension != null || call.ReturnBufferRecovered || call.Operands[0] is not ulong target || target == 0 || target != shared.UnderlyingPointer || ReachesUnresolvedMemberStore(graph, call) || callerReturnsValue && ReferenceCarrierReachesReturn(graph, call) || HasUncertifiedFrameAddress(graph) || !native.TryGetValue(call.Address, out var direct) || !Ordinary(direct) || direct.Code != Code.Call_rel32_64 || direct.NearBranchTarget != target)
                return null;
            var abi = X64CallingConventionResolver.ResolveForManaged(shared);
            // Operand 0 is the target, and the operands from index 2 on line up one-to-one with
            // the ABI registers. The last register carries the MethodInfo, so with four ABI
            // registers there must be six operands, and operand 5 must be a local held in that
            // register.
            if (call.Operands.Count != abi.Length + 2 || abi.LastOrDefault() is not Register methodRegister || call.Operands[^1] is not LocalVariable info || info.Register.Name != methodRegister.Name || abi.Where((r, i) => r is not Register g || call.Operands[i + 2] is not LocalVariable a || g.Name != a.Register.Name).Any())
                return null;
            // The MethodInfo local must have exactly one definition, so its value has a single
            // source.
            Instruction[] defs = graph.Instructions.Where(i => i.Destination == info).ToArray();
            // That definition must be a prefix-free 64-bit mov into the MethodInfo register from
            // an 8-byte, 8-aligned RIP-relative slot.
            if (defs.Length != 1 || defs[0] is not { OpCode: OpCode.Move, Operands.Count: 2 } load || load.NumericConversion != null || load.WidthExtension != null || !native.TryGetValue(load.Address, out var mload) || !Ordinary(mload) || mload.Code != Code.Mov_r64_rm64 || !mload.IsIPRelativeMemoryOperand || mload.MemorySize.GetSize() != 8 || mload.IPRelativeMemoryAddress % 8 != 0 || !string.Equals(mload.Op0Register.ToString(), methodRegister.Name, StringComparison.OrdinalIgnoreCase))
                return null;
            // The slot must resolve to a shared method that returns a reference, matches the
            // callee's signature and ABI, and is registered for the target. The ISIL load source
            // must be either the absolute slot address or that resolved method itself.
            if (metadata(mload.IPRelativeMemoryAddress) is not ConcreteGenericMethodAnalysisContext nominalShared || nominalShared.DefaultReturnType.IsValueType || !NativeMethodInfoArgumentProof.SameMetadataSignatureAndAbi(shared, nominalShared) || !registered(target, nominalShared) || (!(load.Operands[1] is MemoryOperand { Base: null, Index: null, Scale: 0, ValueSize: 8, IsRecoveredLane: false } offset && offset.Addend > 0 && offset.Addend == (long)mload.IPRelativeMemoryAddress) && load.Operands[1] != nominalShared))
                return null;
            var block = graph.FindBlockByInstruction(load);
            var callBlock = graph.FindBlockByInstruction(call);
            // The load must come before the call in the same block and pass the fresh-register
            // check up to the call. The native span from the load through the end of the call must
            // be at most 64 KiB and pass the closed-entry check.
            return block == null || callBlock != block || block.Instructions.IndexOf(load) >= block.Instructions.IndexOf(call) || !NativeAggregateLaneRecovery.FreshNativeRegister(native, load.Address, call.Address, mload.Op0Register, entries, false) || direct.NextIP <= load.Address || direct.NextIP - load.Address > 65536 || !closedEntries(load.Address, (int)(direct.NextIP - load.Address)) ? null : nominalShared;
        }

        /// <summary>
        /// Collects every local that carries the call result through moves, phis and loads
        /// addressed through a carrier, then reports whether any memory write has a carrier as its
        /// base or among its sources. Example: r = call; l1 = r; [x+8] = l1 yields true.
        /// </summary>
        internal static bool ReachesUnresolvedMemberStore(ISILControlFlowGraph graph, Instruction call)
        {
            // A call without a local destination is treated as reaching a store, so TryGet rejects
            // it.
            if (call.Destination is not LocalVariable result)
                return true;
            var carriers = new HashSet<LocalVariable> { result };
            // An operand uses a carrier if it is the local itself or addresses through one: as a
            // memory base, as a field's owning local or as an address-of value.
            bool Used(object? operand) =>
                operand is LocalVariable local ? carriers.Contains(local) : operand is MemoryOperand memory ? Used(memory.Base) : operand is FieldReference field ? Used(field.Local) : operand is AddressOfOperand { Value: var value } ? Used(value) : false;
            bool changed;
            // Repeats until nothing new is added, because a move can come before the row that
            // defines its source; each pass only adds locals, so the loop ends.
            do
            {
                changed = false;
                foreach (var row in graph.Instructions)
                {
                    if (row.Destination is not LocalVariable destination)
                        continue;
                    // Phi operands after the first are scanned as incoming values.
                    if (row.OpCode == OpCode.Move && row.Operands.Count == 2 && Used(row.Operands[1]) || row.OpCode == OpCode.Phi && row.Operands.Skip(1).Any(Used))
                        changed |= carriers.Add(destination);
                }
            } while (changed);
            return graph.Instructions.Any(row => row.Destination is MemoryOperand destination && (Used(destination.Base) || row.Sources.Any(Used)));
        }

        /// <summary>
        /// Narrower than the store check: carriers spread only through plain local-to-local moves
        /// and phis, and the result is whether any Return names a carrier.
        /// </summary>
        internal static bool ReferenceCarrierReachesReturn(ISILControlFlowGraph graph, Instruction call)
        {
            // A call without a local destination counts as reaching the return, so TryGet rejects
            // it when this check applies.
            if (call.Destination is not LocalVariable result)
                return true;
            var carriers = new HashSet<LocalVariable> { result };
            bool changed;
            do
            {
                changed = false;
                foreach (var row in graph.Instructions)
                {
                    if (row.Destination is not LocalVariable destination)
                        continue;
                    if (row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.Operands[1] is LocalVariable source && carriers.Contains(source) || row.OpCode == OpCode.Phi && row.Operands.Skip(1).OfType<LocalVariable>().Any(carriers.Contains))
                        changed |= carriers.Add(destination);
                }
            } while (changed);
            return graph.Instructions.Any(row => row.OpCode == OpCode.Return && row.Operands.OfType<LocalVariable>().Any(carriers.Contains));
        }

        /// <summary>
        /// True when any operand addresses the stack slot of an ordinary local, in which case
        /// TryGet rejects every call in the method.
        /// </summary>
        internal static bool HasUncertifiedFrameAddress(ISILControlFlowGraph graph) =>
            graph.Instructions.Any(row => row.Operands.Any(Frame));

        /// <summary>
        /// Rejects invalid decodes and any lock, rep, repne or segment prefix.
        /// </summary>
        private static bool Ordinary(Iced.Intel.Instruction instruction) => !instruction.IsInvalid && !instruction.HasLockPrefix && !instruction.HasRepPrefix && !instruction.HasRepnePrefix && instruction.SegmentPrefix == Iced.Intel.Register.None;

        /// <summary>
        /// Matches the address of a local that is neither the return buffer nor a parameter and has
        /// a recovered stack offset, including when it is nested as a memory base or index.
        /// </summary>
        internal static bool Frame(object? operand) =>
            operand switch
            {
                AddressOfOperand { Value: LocalVariable { IsReturnBuffer: false, ParameterIndex: < 0 } local } when ValueTypeStackBufferRecovery.TryGetStackOffset(local, out _) => true,
                AddressOfOperand address => Frame(address.Value),
                MemoryOperand memory => Frame(memory.Base) || Frame(memory.Index),
                _ => false
            };
    }
}
