/*
 * Rewrites x64 code where a direct instance call returns a 9 to 64 byte value type through a
 * pointer in rax, and its bytes are then copied into a stack slot whose address a following void
 * instance call takes in rdx. Run scans the method's decoded native instructions and picks
 * candidate calls whose callee and return type pass the Original and OriginalType checks. TryMatch
 * checks the native instruction shape after such a call, and unwind and exceptional-entry proofs
 * must all hold. Rewrite then finds the matching ISIL rows and checks dataflow and dominance. It
 * inserts a move of the call's result into a new local before the first tile load and passes that
 * local to the consumer instead of the stack slot's address.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
namespace Cpp2IL.Core.Analysis
{
    /// <summary>
    /// Recognizes an x64 call whose returned value type is copied tile by tile from
    /// <c>[rax+offset]</c> into a caller stack slot, whose address is then passed in
    /// <c>rdx</c> to a following instance void call, and lets that call consume a copy
    /// of the returned value instead.
    /// </summary>
    internal static class NativeClosedReturnArgumentCopyRecovery
    {
        /// <summary>
        /// Native addresses of one load from [rax+Offset] and of its store to the stack, with the
        /// byte offset inside the returned value and the access width, which is 8 or 16.
        /// </summary>
        internal sealed record Tile(ulong Load, ulong Store, int Offset, int Width);

        /// <summary>
        /// Consumer is the void call, Setup is the lea rdx instruction, and FrameOffset is that
        /// lea's rsp displacement, which is the base that every tile store is checked against.
        /// </summary>
        internal sealed record Shape(ulong Consumer, ulong Setup, long FrameOffset, Tile[] Tiles);

        /// <summary>
        /// Walks forward from the producing call at index producer and succeeds only at the first
        /// following call, and only if everything before it belongs to the allowed shape. extent is
        /// the returned value's size in bytes.
        /// </summary>
        internal static bool TryMatch(IReadOnlyList<NativeInstruction> body, int producer, int extent,
            out Shape? shape)
        {
            shape = null;
            // The 9 to 64 byte range matches the range that OriginalType accepts, so values of 8
            // bytes or less, which are not handled here, are rejected early.
            if (extent <= 8 || extent > 64 ||
                producer < 0 || producer >= body.Count || body[producer].FlowControl != FlowControl.Call ||
                body[producer].Op0Kind != OpKind.NearBranch64)
                return false;

            // Maps an xmm register to its latest load from rax; a later load into the same
            // register replaces the earlier entry.
            var produced = new Dictionary<Register, (ulong Load, int Offset, int Width)>();
            var copies = new List<(ulong Load, ulong Store, int Offset, int Width, long Source)>();
            ulong setup = 0;
            long source = 0;
            ulong firstLoad = 0;
            // Targets of je branches taken on a null test; at the consumer each one must lie at or
            // beyond the consumer's end, so the branch skips the whole sequence.
            var falseTargets = new List<ulong>();
            // Expected IP of the next row; requiring each row to start exactly there makes any gap
            // in the decoded list end the match.
            var endOfMaskedSequence = body[producer].NextIP;
            // Only the 24 instructions after the producer are examined; if no call appears in that
            // window, the loop runs out and the method returns false.
            for (var index = producer + 1; index < body.Count && index <= producer + 24; index++)
            {
                var row = body[index];
                if (row.IP != endOfMaskedSequence || !Ordinary(row))
                    return false;
                endOfMaskedSequence = row.NextIP;

                if (row.FlowControl == FlowControl.Call)
                {
                    // A consumer is accepted only when it is direct, comes after the lea rdx,
                    // follows at least two copies, and no branch anywhere in the body lands
                    // between the first load and the consumer's end.
                    if (row.Op0Kind != OpKind.NearBranch64 || setup == 0 || copies.Count < 2 ||
                        falseTargets.Any(target => target < row.NextIP) ||
                        body.Any(n => n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch
                            && n.NearBranchTarget >= firstLoad && n.NearBranchTarget < row.NextIP))
                        return false;
                    var covered = 0;
                    // Sorted tiles must cover 0..extent without gaps or overlaps, and each one
                    // must be stored at the same distance from the lea base. Example: extent 24,
                    // base 0x20, tiles (0,16) and (16,8) stored at 0x20 and 0x30 give covered 0,
                    // then 16, then 24.
                    foreach (var c in copies.OrderBy(t => t.Offset))
                    {
                        if (c.Offset != covered || c.Source != source + covered ||
                            c.Width > extent - covered)
                            return false;
                        covered += c.Width;
                    }
                    if (covered != extent)
                        return false;
                    shape = new(row.IP, setup, source,
                        copies.Select(t => new Tile(t.Load, t.Store, t.Offset, t.Width)).ToArray());
                    return true;
                }

                if (row.FlowControl == FlowControl.ConditionalBranch)
                {
                    // A je is allowed only before the first load and only right after test of a
                    // 64-bit register against itself, which is the null-check form.
                    if (firstLoad != 0 || row.Mnemonic != Mnemonic.Je || row.Op0Kind != OpKind.NearBranch64 ||
                        index == 0 || body[index - 1].Mnemonic != Mnemonic.Test ||
                        body[index - 1].Op0Kind != OpKind.Register || body[index - 1].Op1Kind != OpKind.Register ||
                        body[index - 1].Op0Register != body[index - 1].Op1Register ||
                        body[index - 1].Op0Register.GetSize() != 8)
                        return false;
                    falseTargets.Add(row.NearBranchTarget);
                    continue;
                }
                if (row.FlowControl != FlowControl.Next)
                    return false;
                switch (row.Mnemonic)
                {
                    case Mnemonic.Movaps or Mnemonic.Movsd or Mnemonic.Movups:
                        {
                            var width = row.MemorySize.GetSize();
                            var qwordLoad = row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Memory &&
                                row.MemoryBase == Register.RAX && row.MemoryIndex == Register.None &&
                                width is 8 or 16;
                            // The first comparison keeps the displacement small, so adding the
                            // width in the second comparison cannot wrap around.
                            if (qwordLoad && row.MemoryDisplacement64 <= (ulong)extent &&
                                row.MemoryDisplacement64 + (uint)width <= (ulong)extent)
                            {
                                firstLoad = firstLoad == 0 ? row.IP : firstLoad;
                                // The checked cast cannot fail here, because the displacement has
                                // just been limited to at most 64.
                                produced[row.Op0Register] = (row.IP, checked((int)row.MemoryDisplacement64), width);
                            }
                            else if (row.Op0Kind == OpKind.Memory && row.Op1Kind == OpKind.Register &&
                                row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None &&
                                produced.TryGetValue(row.Op1Register, out var copied) && width == copied.Width)
                            {
                                copies.Add((copied.Load, row.IP, copied.Offset, width, (long)row.MemoryDisplacement64));
                            }
                            else
                            {
                                return false;
                            }
                        }
                        break;
                    // Only the first lea rdx,[rsp+disp] is taken as the setup. A second one fails
                    // this guard, matches no other case and reaches default.
                    case Mnemonic.Lea when row.Op0Kind == OpKind.Register &&
                        row.Op0Register == Register.RDX && row.Op1Kind == OpKind.Memory &&
                        row.MemoryBase == Register.RSP && row.MemoryIndex == Register.None && setup == 0:
                        setup = row.IP;
                        source = (long)row.MemoryDisplacement64;
                        break;
                    case Mnemonic.Mov or Mnemonic.Test or Mnemonic.Xor:
                        // Scalar register-to-register moves, tests and xors are tolerated as long
                        // as they leave rax and rsp alone, and leave rdx alone once the setup lea
                        // is seen, so the result pointer and the argument stay intact.
                        if (row.Op0Kind != OpKind.Register || row.Op1Kind != OpKind.Register ||
                            row.Op0Register.GetSize() > 8 || row.Op1Register.GetSize() > 8 ||
                            row.Op0Register.GetFullRegister() is Register.RAX or Register.RSP ||
                            setup != 0 && row.Op0Register.GetFullRegister() == Register.RDX ||
                            row.Op1Register.GetFullRegister() is Register.RAX or Register.RSP ||
                            setup != 0 && row.Op1Register.GetFullRegister() == Register.RDX)
                            return false;
                        break;
                    default:
                        return false;
                }
            }
            return false;
        }

        internal static bool Run(MethodAnalysisContext method)
        {
            var graph = method.ControlFlowGraph;
            // Only 64-bit PE binaries decoded with the x86 instruction set are handled, and only
            // when the graph reports no exceptional entries.
            if (graph is not { ExceptionalEntries.Count: 0 } || method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } ||
                method.AppContext.InstructionSet is not X86InstructionSet)
                return false;

            var native = X86Utils.Iterate(method).ToArray();
            var changed = false;
            for (var callIndex = 0; callIndex < native.Length; callIndex++)
            {
                var call = native[callIndex];
                if (call.FlowControl != FlowControl.Call || call.Op0Kind != OpKind.NearBranch64)
                    continue;
                var target = Original(method, call.NearBranchTarget);
                // Each check failing skips only this call. The checks are: the callee is an
                // instance method with no parameters, its return type is sized, the native shape
                // matches, the unwind range begins at this method, no exceptional entries are read
                // from that range, the direct entries are closed, and the callee's
                // returned-output-pointer proof holds.
                if (target is not { IsStatic: false, Parameters.Count: 0 } || !OriginalType(target.ReturnType, out var extent) ||
                    !TryMatch(native, callIndex, extent, out var shape) ||
                    !NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer,
                        out var ownerStart, out var ownerEnd, false) ||
                    ownerStart != method.UnderlyingPointer ||
                    !NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, ownerStart, ownerEnd,
                        out var exceptionalEntries, out _) || exceptionalEntries.Count != 0 ||
                    !NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, ownerStart,
                        checked((int)(ownerEnd - ownerStart))) ||
                    !NativeReturnedOutputPointerProof.Matches(method.AppContext, call.NearBranchTarget))
                    continue;
                // changed accumulates, so one rewritten call makes Run report true even if later
                // candidates fail.
                changed |= Rewrite(method, native, call, target, extent, shape!);
            }
            return changed;
        }

        private static bool Rewrite(MethodAnalysisContext method, NativeInstruction[] native, NativeInstruction call,
            MethodAnalysisContext target, int extent, Shape shape)
        {
            // A call target operand may be either a raw address or a method context, and both
            // forms are accepted when they name the expected callee.
            static bool Bound(object? value, MethodAnalysisContext expected, ulong pointer) =>
                value is ulong address ? address == pointer : ReferenceEquals(value, expected);

            var graph = method.ControlFlowGraph!;
            var instructions = graph.Instructions;
            var preservedCall = instructions.SingleOrDefault(r => r.Address == call.IP && r.OpCode == OpCode.Call);
            var consumerNative = native.Single(n => n.IP == shape.Consumer);
            var consumer = instructions.SingleOrDefault(r => r.Address == shape.Consumer && r.OpCode == OpCode.CallVoid);
            var originalCallee = Original(method, consumerNative.NearBranchTarget);
            // The ISIL rows must have the expected operand counts, with operand 1 of the producing
            // call as its result local. The consumer's callee must be a void instance method whose
            // single parameter has the producer's return type definition and the same computed
            // size.
            if (preservedCall is not { Operands.Count: 5 } || preservedCall.NativeTrailingReturnBuffer ||
                preservedCall.Operands[1] is not LocalVariable result || consumer is not { Operands.Count: 4 } ||
                originalCallee is not { IsStatic: false, Parameters: [{ } returnedParameter], ReturnType.Type: Il2CppTypeEnum.IL2CPP_TYPE_VOID } ||
                !ReferenceEquals(returnedParameter.ParameterType.Definition, target.ReturnType.Definition) ||
                !OriginalType(returnedParameter.ParameterType, out var originalExtent) || originalExtent != extent ||
                !Bound(preservedCall.Operands[0], target, call.NearBranchTarget) ||
                !Bound(consumer.Operands[0], originalCallee, consumerNative.NearBranchTarget))
                return false;

            // Only locals with exactly one defining instruction are listed, so address tracing
            // stops at any local that is assigned more than once.
            var defs = instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
                .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
            bool Plain(Instruction? row) => row is { OpCode: OpCode.Move, Operands.Count: 2, NumericConversion: null, WidthExtension: null };
            // Follows plain moves backwards until it reaches an address-of-local operand; the seen
            // set ends the walk on cyclic copy chains.
            bool LocalAddress(object? value, out LocalVariable home)
            {
                var seen = new HashSet<LocalVariable>();
                while (value is LocalVariable local && seen.Add(local) && defs.TryGetValue(local, out var def) && Plain(def))
                    value = def.Operands[1];
                home = ((value as AddressOfOperand)?.Value as LocalVariable)!;
                return home is not null;
            }
            var setup = instructions.SingleOrDefault(r => r.Address == shape.Setup && Plain(r));
            // The setup must write the consumer's operand 2 from the caller slot's address, and
            // the producer's operand 2 must trace to the callee slot. The two extent-byte ranges
            // must be disjoint. Example: caller 0x20, callee 0x30, extent 24 overlap (0x30 < 0x38
            // and 0x20 < 0x48), so the call is rejected.
            if (setup?.Operands[0] is not LocalVariable argument || !ReferenceEquals(argument, consumer.Operands[2]) ||
                !LocalAddress(setup.Operands[1], out var callerSlot) ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(callerSlot, out var callerOffset) ||
                !LocalAddress(preservedCall.Operands[2], out var calleeSlot) ||
                !ValueTypeStackBufferRecovery.TryGetStackOffset(calleeSlot, out var calleeOffset) ||
                calleeOffset < callerOffset + extent && callerOffset < calleeOffset + extent)
                return false;

            var tiles = new List<(Instruction Load, Instruction Store)>();
            foreach (var tile in shape.Tiles)
            {
                // Each tile's load must be a plain move from [result + Offset] with the tile's
                // width, so it reads from the producer's result and not from some other base.
                var load = instructions.SingleOrDefault(r => r.Address == tile.Load && Plain(r) && r.Operands[0] is LocalVariable &&
                    r.Operands[1] is MemoryOperand memory && memory.Base is LocalVariable loaded &&
                    memory.Index is null && ReferenceEquals(loaded, result) &&
                    memory.Addend == tile.Offset && memory.ValueSize == tile.Width);
                var store = instructions.SingleOrDefault(r => r.Address == tile.Store && Plain(r));
                // The store must write the very operand object the load produced, into a stack
                // local at callerOffset + Offset, with a frame access width equal to the tile's
                // width.
                if (load is null || store?.Operands[0] is not LocalVariable accessBase || store.Operands[1] != load.Operands[0] ||
                    method.FrameAccessWidths.GetValueOrDefault((store, 0)) != tile.Width ||
                    !ValueTypeStackBufferRecovery.TryGetStackOffset(accessBase, out var storedOffset) ||
                    storedOffset != callerOffset + tile.Offset)
                    return false;
                tiles.Add((load, store));
            }
            var dominators = DominatorInfo.ForDominanceQueries(graph);
            // In different blocks, the first block must dominate the second; in the same block,
            // the first instruction must come earlier in it. Instructions that belong to no block
            // never precede anything.
            bool Precedes(Instruction a, Instruction b)
            {
                var blockA = graph.FindBlockByInstruction(a);
                var blockB = graph.FindBlockByInstruction(b);
                if (blockA is null || blockB is null)
                    return false;
                if (!ReferenceEquals(blockA, blockB))
                    return dominators.Dominates(blockA, blockB);
                return blockA.Instructions.IndexOf(a) < blockA.Instructions.IndexOf(b);
            }
            var first = tiles.OrderBy(p => p.Load.Address).First().Load;
            // The producing call must come before the first load, every load must come before its
            // store, every store must come before the consumer, and the first load must come
            // before every other load.
            if (!Precedes(preservedCall, first) || tiles.Any(p => !Precedes(p.Load, p.Store) || !Precedes(p.Store, consumer) ||
                !ReferenceEquals(p.Load, first) && !Precedes(first, p.Load)))
                return false;

            // The name includes the call's index and the current local count, so several rewrites
            // in one method get distinct names.
            var copy = $"return_argument_{preservedCall.Index}_{method.Locals.Count}";
            var temporary = new LocalVariable(copy, new(null, copy, -1), target.ReturnType);
            method.Locals.Add(temporary);
            var block = graph.FindBlockByInstruction(first)!;
            // The move takes the first load's index and address and is placed right before it, so
            // the copy reads the result at the point where the tiles began reading it.
            block.Instructions.Insert(block.Instructions.IndexOf(first), new Instruction(first.Index, OpCode.Move, temporary, result)
            {
                Address = first.Address, PreservesReadTiming = true
            });
            // Only the consumer's argument is redirected; the tile loads and stores stay in the
            // graph.
            consumer.Operands[2] = temporary;
            return true;
        }

        private static bool OriginalType(TypeAnalysisContext type, out int size)
        {
            size = 0;
            // Accepts only defined, non-generic value types without override data whose fields all
            // have backing data, and computes the inline size with 8-byte pointers.
            if (type.Definition is not null && type.IsValueType && !GenericInstantiation.HasAnyGenericParameters(type) &&
                type is not (WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext) &&
                !type.OverrideAttributes.HasValue && type.OverrideBaseType is null &&
                type.Fields.All(f => f.BackingData is not null && f.OverrideAttributes is null && f.OverrideFieldType is null && f.OverrideOffset is null) &&
                GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out size, out _))
            {
                return size > 8 && size <= 64;
            }
            return false;
        }

        private static MethodAnalysisContext? Original(MethodAnalysisContext method, ulong pointer)
        {
            // A pointer shared by several methods or by none resolves to null, as does any method
            // with mismatched pointers, parameter counts, override data, generic parameters, an
            // abstract body, P/Invoke, or a generic declaring type.
            if (!method.AppContext.MethodsByAddress.TryGetValue(pointer, out var methods) || methods.Count != 1)
                return null;
            var result = methods[0];
            if (result.Definition is null || result.Definition.parameterCount != result.Parameters.Count ||
                result.Definition.MethodPointer != pointer || result.UnderlyingPointer != pointer ||
                result.OverrideAttributes.HasValue || result.OverrideImplAttributes.HasValue ||
                result.OverrideReturnType is not null || result is ConcreteGenericMethodAnalysisContext ||
                result.GenericParameters.Count != 0 || result.IsAbstract ||
                result.DeclaringType is not { Definition: not null } declaringType ||
                declaringType.OverrideAttributes.HasValue || declaringType.OverrideBaseType is not null ||
                GenericInstantiation.HasAnyGenericParameters(declaringType) || (result.DefaultAttributes & System.Reflection.MethodAttributes.PinvokeImpl) != 0 ||
                result.Parameters.Any(p => p.Definition is null || p.OverrideParameterType is not null || p.OverrideAttributes.HasValue))
                return null;
            return result;
        }

        /// <summary>
        /// Rejects invalid decodes and instructions with lock, rep or repne prefixes or a segment
        /// override.
        /// </summary>
        private static bool Ordinary(NativeInstruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix &&
            !n.HasRepnePrefix && n.SegmentPrefix == Register.None;
    }
}
