/*
 * Recognises a 16-byte value that is written through a by-ref parameter after merging at a two-way
 * phi, and marks the copies involved as whole-value moves. A second mode instead points reads of
 * constructor-filled stack buffers back at the buffer. Run accepts only static methods in 64-bit
 * PE x86 binaries; it re-reads the method's bytes within its unwind range and disassembles them.
 * For each candidate store, the native two-load proof, the parameter trace, the layout check, the
 * phi match and the helper-origin test must all pass before any operand is rewritten. A candidate
 * that fails any test leaves the graph untouched.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeWholeValuePhiCopyRecovery
{
    /// <summary>
    /// Default mode: tags the matched phi roots and the final store as whole-value copies.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method) => Run(method, false);

    /// <summary>
    /// Second mode: matching is identical, but the only rewrite is of constructor-built roots,
    /// which are made to read the constructor's buffer.
    /// </summary>
    internal static bool RebindConstructedReads(MethodAnalysisContext method) => Run(method, true);

    private static bool Run(MethodAnalysisContext method, bool rebindConstructed)
    {
        var graph = method.ControlFlowGraph;
        // All later register reasoning assumes the x64 Windows convention and a hidden-return-free
        // signature, so anything else is rejected up front.
        if (graph is null || !Original(method) || !method.IsStatic
            || X64CallingConventionResolver.IsReturningAnOversizedStructure(method)
            || method.AppContext.Binary is not PE binary || binary.is32Bit
            || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;
        var rows = graph.Instructions;
        // Candidates are moves of a local into the 16 bytes at [local+0], with no index or
        // displacement, matching one vector store to a pointer.
        var copies = rows
            .Where(r => r.OpCode == OpCode.Move
                && r.Operands is { Count: 2 } && r.Operands[0] is MemoryOperand
                {
                    ValueSize: 16, Addend: 0, Index: null, Scale: 0, Base: LocalVariable
                } && r.Operands[1] is LocalVariable)
            .ToArray();
        // The method must start its own unwind range, span at most 16384 bytes, have no
        // exceptional entries, and map to one contiguous raw span. For example, range
        // 0x1000..0x1400 with raw start 0x400 requires the last byte to map to 0x7FF.
        if (copies.Length == 0 || !rows.Any(r => r.OpCode == OpCode.Phi)
            || !NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer,
                out var start, out var end, true)
            || start != method.UnderlyingPointer || end <= start || end - start > 16384
            || !NativeExceptionalEntryProof.TryRead(binary, start, end, out var exceptionalEntries, out _)
            || exceptionalEntries.Count != 0
            || !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, (int)(end - start))
            || !binary.IsFileBackedData(start, (int)(end - start))
            || !binary.TryMapVirtualAddressToRaw(start, out var first)
            || !binary.TryMapVirtualAddressToRaw(end - 1, out var last)
            || first < 0 || last - first != (long)(end - start - 1) || last >= binary.RawLength)
            return false;
        var bytes = new byte[(int)(end - start)];
        Array.Copy(binary.GetRawBinaryArray(), first, bytes, 0, bytes.Length);
        // Disassembly starts at the method's virtual address so native IPs line up with ISIL
        // instruction addresses through positions.
        var native = X86Utils.Disassemble(bytes, start, false).ToArray();
        var positions = native.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
        // Every local is mapped to all of its defining rows; later checks insist on exactly one
        // definition.
        var definitions = rows.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        var accepted = false;
        // Collects constructor roots and their buffers for the current capture; it is cleared each
        // iteration so entries from a rejected candidate never leak into the next one.
        var constructed = new Dictionary<Instruction, LocalVariable>();
        foreach (var capture in copies)
        {
            constructed.Clear();
            var destination = (MemoryOperand)capture.Operands[0];
            var local = (LocalVariable)capture.Operands[1];
            // The stored local must come only from a phi, and the native store must have exactly
            // two vector loads as sources; the destination pointer must trace back to a by-ref
            // parameter whose element type is 16 bytes.
            if (!definitions.TryGetValue(local, out var defs) || defs is not { Length: 1 }
                || defs[0] is not { OpCode: OpCode.Phi } phi
                || !positions.TryGetValue(capture.Address, out var store) || !TrySources(native, store, out var sources)
                || sources.Count != 2
                || !TryTraceParameter((LocalVariable)destination.Base, capture, native[store].MemoryBase,
                    out var type)
                || !ExactLayout(type, 16)
                || !TryPhiRoots(graph, phi, capture, sources, out var roots)
                || roots.Any(root => !ComesFromHelper(root, type)))
                continue;
            // Only roots recorded by the constructor path are rewritten here; roots taken from a
            // returned pointer add no entries.
            if (rebindConstructed)
            {
                foreach (var (call, variable) in constructed)
                {
                    ApplyConstructedRead(call, variable);
                    accepted = true;
                    if (Environment.GetEnvironmentVariable("CPP2IL_WHOLE_PHI_TRACE") == "1")
                        Console.Error.WriteLine(
                            $"[whole-phi] {method.FullName} {call.Address:X}: rebound constructed {type.FullName}");
                }
                continue;
            }
            // Constructor roots read a local rather than memory, so only returned-pointer roots
            // receive the flag.
            foreach (var root in roots)
                if (root.Operands[1] is MemoryOperand source)
                    root.Operands[1] = source with { IsWholeValueCopy = true, PreserveWholeCopyOnAlias = true };
            capture.Operands[0] = destination with { IsWholeValueCopy = true, PreserveWholeCopyOnAlias = true };
            accepted = true;
            if (Environment.GetEnvironmentVariable("CPP2IL_WHOLE_PHI_TRACE") == "1")
                Console.Error.WriteLine(
                    $"[whole-phi] {method.FullName} {capture.Address:X}: accepted {type.FullName}");
        }
        return accepted;

        // An address counts as a function start when an unwind range begins exactly there.
        bool IsFunctionStart(ulong address) =>
            NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var entry, out _, false)
            && entry == address;
        // A callee counts as transparent if it begins a function, matches the
        // register-preservation proof, or is a 5-byte stateless entry thunk.
        bool IsTransparentCallee(ulong address)
        {
            if (IsFunctionStart(address) || NativeHelperRegisterPreservationProof.Matches(method, address))
                return true;
            // The five thunk bytes must be file-backed and contiguous in raw data before they are
            // copied.
            if (!binary.IsFileBackedData(address, 5)
                || !binary.TryMapVirtualAddressToRaw(address, out var begin)
                || !binary.TryMapVirtualAddressToRaw(address + 4, out var finish)
                || begin < 0 || finish - begin != 4 || finish >= binary.RawLength)
                return false;
            var code = new byte[5];
            Array.Copy(binary.GetRawBinaryArray(), begin, code, 0, 5);
            return NativeReturnedOutputPointerProof.IsStatelessEntryThunk(code,
                address, IsFunctionStart);
        }
        // True when the definition's block dominates the consumer's block and, if both share a
        // block, the definition comes first.
        bool Precedes(Instruction definition, Instruction consumer)
        {
            var block = graph.FindBlockByInstruction(definition);
            var useBlock = graph.FindBlockByInstruction(consumer);
            return block is not null && useBlock is not null && dominators.Dominates(block, useBlock)
                && (!ReferenceEquals(block, useBlock)
                    || block.Instructions.IndexOf(definition) < block.Instructions.IndexOf(consumer));
        }
        // Walks back through register-to-register moves until a parameter local is reached,
        // requiring the native register to stay unchanged at each hop.
        bool TryTraceParameter(LocalVariable local, Instruction consumer, Register physical,
            out TypeAnalysisContext? type)
        {
            type = null;
            var seen = new HashSet<LocalVariable>();
            while (local.ParameterIndex < 0)
            {
                // The walk stops at repeats or after eight locals, and it fails on any non-move or
                // multiply defined link.
                if (!seen.Add(local) || seen.Count > 8
                    || !definitions.TryGetValue(local, out var localDefinitions) || localDefinitions is not { Length: 1 }
                    || localDefinitions[0] is not { OpCode: OpCode.Move } definition
                    || definition.Operands is not { Count: 2 } op
                    || op[1] is not LocalVariable nextLocal
                    || !Precedes(definition, consumer)
                    || !positions.TryGetValue(definition.Address, out var position))
                    return false;
                var copy = native[position];
                // Each hop must be a 64-bit mov between registers that writes the register being
                // followed and is not clobbered before the consumer, with transparent callees
                // allowed in between.
                if (copy.Code != Code.Mov_r64_rm64 || copy.Op1Kind != OpKind.Register
                    || copy.Op0Register != physical || copy.Op1Register.GetSize() != 8
                    || !UnchangedUntil(native, position + 1, positions[consumer.Address], physical, IsTransparentCallee))
                    return false;
                // Following continues with the mov's source register and local, and the move
                // itself becomes the next consumer.
                physical = copy.Op1Register;
                local = nextLocal;
                consumer = definition;
            }
            // These are the first four integer argument registers of the x64 Windows convention,
            // indexed by parameter position.
            var parameterRegisters = new[]
            {
                Register.RCX, Register.RDX, Register.R8, Register.R9
            };
            // The parameter must arrive in the register the chain ended on, be by-ref, and keep
            // that register intact from the method's first instruction to the consumer.
            if (local.ParameterIndex >= parameterRegisters.Length
                || local.ParameterIndex >= method.Parameters.Count
                || parameterRegisters[local.ParameterIndex] != physical
                || method.Parameters[local.ParameterIndex].DefaultParameterType
                    is not ByRefTypeAnalysisContext byRef
                || !UnchangedUntil(native, 0, positions[consumer.Address], physical, IsTransparentCallee))
                return false;
            type = byRef.ElementType;
            return true;
        }
        // Decides whether a phi root's native load sits directly after a direct call to a single
        // known method, and whether that call is what produced the loaded value.
        bool ComesFromHelper(Instruction root, TypeAnalysisContext? type)
        {
            var index = positions[root.Address];
            // The load must be the very next native instruction after a rel32 call; index 0 has no
            // earlier instruction.
            if (index == 0 || native[index - 1].Code != Code.Call_rel32_64)
                return false;
            var previous = native[index - 1];
            if (!method.AppContext.MethodsByAddress.TryGetValue(previous.NearBranchTarget,
                    out var helpers) || helpers.Count != 1 || !Original(helpers[0]))
                return false;
            var helper = helpers[0];
            var load = native[index];
            LocalVariable? returnedValue = null;
            // A load from [rax+0] reads through the pointer the helper returned.
            if (load.MemoryBase == Register.RAX && load.MemoryDisplacement64 == 0)
            {
                // The returned local is the base of the root's 16-byte memory read; in rebind mode
                // it may also be a local of the value type.
                returnedValue = root.Operands[1] is MemoryOperand
                {
                    Base: LocalVariable baseValue,
                    ValueSize: 16,
                    Addend: 0,
                    Index: null
                }
                    ? baseValue
                    : root.Operands[1] is LocalVariable outputPointer
                        && rebindConstructed && ReferenceEquals(outputPointer.Type, type)
                            ? outputPointer
                            : null;
                // The helper must return the value type, match the returned-output-pointer proof,
                // and the returned local must be defined only by the call at that native address.
                return ReferenceEquals(helper.DefaultReturnType, type)
                    && NativeReturnedOutputPointerProof.Matches(method.AppContext, previous.NearBranchTarget)
                    && returnedValue is not null && definitions.TryGetValue(returnedValue, out var returned)
                    && returned is [{ OpCode: OpCode.Call } call]
                    && call.Address == previous.IP
                    && (!rebindConstructed || ReferenceEquals(call.Operands[0], helper));
            }
            // Otherwise the load must read the stack right after an instance constructor of the
            // same type, with a 16-byte frame access on the root's source.
            if (load.MemoryBase != Register.RSP || helper.IsStatic
                || helper.DefaultName != ".ctor" || !ReferenceEquals(helper.DeclaringType, type)
                || root.Operands[1] is not LocalVariable
                || !method.FrameAccessWidths.TryGetValue((root, 1), out var width) || width != 16
                || !TryConstructorSetup(native, index, out var proof))
                return false;
            if (!rebindConstructed)
                return true;
            // Exactly one ISIL call row must sit at the native call address and target the
            // constructor.
            var calls = rows.Where(r => r.Address == previous.IP && r.IsCall).ToArray();
            if (calls.Length != 1 || !ReferenceEquals(calls[0].Operands[0], helper)
                || !TryBindConstructedRead(graph, calls[0], root, type, width,
                    native[proof].IP, out var buffer))
                return false;
            constructed.Add(root, buffer);
            return true;
        }
    }

    /// <summary>
    /// Checks that a constructor call's address-of argument names the same stack slot that the
    /// capture later reads, with no other access to that slot in between. If so, it returns the
    /// constructor's local as the buffer to read.
    /// </summary>
    internal static bool TryBindConstructedRead(ISILControlFlowGraph graph, Instruction call,
        Instruction capture, TypeAnalysisContext type, int width, ulong setupAddress,
        out LocalVariable? buffer)
    {
        buffer = null;
        // The capture must be a plain local-to-local move whose source shares the home's stack
        // offset. The argument count must be the helper's parameters plus two or three.
        if (width != 16 || call.OpCode != OpCode.CallVoid
            || call.Operands is not { Count: >= 2 }
            || call.Operands[0] is not MethodAnalysisContext helper
            || call.Operands[1] is not AddressOfOperand
            {
                Value: LocalVariable home
            } || !ReferenceEquals(home.Type, type)
            || capture.Operands is not [LocalVariable destination, LocalVariable source]
            || capture.NumericConversion is not null || capture.WidthExtension is not null
            || !ValueTypeStackBufferRecovery.TryGetStackOffset(home, out var homeOffset)
            || !ValueTypeStackBufferRecovery.TryGetStackOffset(source, out var sourceOffset)
            || sourceOffset != homeOffset
            || (call.Operands.Count != helper.Parameters.Count + 2
                && call.Operands.Count != helper.Parameters.Count + 3))
            return false;
        // The call must come before the capture in dominance order, using the same test as
        // Precedes.
        var block = graph.FindBlockByInstruction(call);
        var read = graph.FindBlockByInstruction(capture);
        if (block is null || read is null
            || !DominatorInfo.ForDominanceQueries(graph).Dominates(block, read)
            || (ReferenceEquals(block, read)
                && block.Instructions.IndexOf(call) >= block.Instructions.IndexOf(capture)))
            return false;
        // Only singly defined locals are kept, so BindingMentions follows copies that cannot
        // change.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // Scans every operand in the graph to prove that the home and source slots are touched
        // only by the expected rows.
        foreach (var row in graph.Instructions)
            for (var i = 0; i < row.Operands.Count; i++)
            {
                // Skipped are destination slots, the capture's own read, and the constructor's
                // address-of argument.
                if ((i == 0 && row.Destination is LocalVariable) || ReferenceEquals(row, capture)
                    && i == 1 || ReferenceEquals(row, call) && i == 1)
                    continue;
                var operand = row.Operands[i];
                // The native setup instruction that takes the source's address is also allowed.
                if (row.Address == setupAddress && row.OpCode == OpCode.Move && i == 1
                    && operand is AddressOfOperand
                    {
                        Value: LocalVariable marked
                    } && ReferenceEquals(marked, source))
                    continue;
                if (Mentions(operand, source) || Mentions(operand, home))
                    return false;
                // The constructor's other arguments may not reach the 16-byte buffer, directly or
                // through single-definition copies.
                if (ReferenceEquals(row, call) && BindingMentions(operand, []))
                    return false;
            }
        buffer = home;
        return true;

        // A local aliases the buffer if its stack offset lies in [homeOffset, homeOffset+16), for
        // example 0x20..0x2F when homeOffset is 0x20. seen stops copy cycles.
        bool BindingMentions(object? operand, HashSet<LocalVariable> seen) => operand switch
        {
            AddressOfOperand address => BindingMentions(address.Value, seen),
            LocalVariable variable => ValueTypeStackBufferRecovery.TryGetStackOffset(variable, out var offset)
                && offset >= homeOffset && offset < homeOffset + 16
                || seen.Add(variable) && definitions.TryGetValue(variable, out var definition)
                && definition.OpCode == OpCode.Move && definition.Operands is [_, var copied]
                && BindingMentions(copied, seen),
            MemoryOperand memory => BindingMentions(memory.Base, seen) || BindingMentions(memory.Index, seen),
            FieldReference field => BindingMentions(field.Local, seen) || BindingMentions(field.Parent, seen),
            _ => false,
        };
    }

    /// <summary>
    /// PreservesReadTiming keeps the read at its position after the capture now refers to the
    /// buffer.
    /// </summary>
    internal static void ApplyConstructedRead(Instruction capture, LocalVariable buffer)
    {
        capture.Operands[1] = buffer;
        capture.PreservesReadTiming = true;
    }

    /// <summary>
    /// Matches each input of a two-input phi to one of the two native load addresses and returns
    /// the move rows that feed those inputs, in phi-input order.
    /// </summary>
    internal static bool TryPhiRoots(ISILControlFlowGraph graph, Instruction phi, Instruction store,
        ISet<ulong> sources, out List<Instruction> roots)
    {
        roots = [];
        // The phi's predecessor list must hold two entries that are exactly its block's
        // predecessors.
        if (phi.OpCode != OpCode.Phi || phi.Operands.Count != 3
            || phi.Operands[0] is not LocalVariable result || phi.PhiPredecessors is not { Count: 2 } predecessors
            || sources.Count != 2 || graph.FindBlockByInstruction(phi) is not { } phiBlock
            || graph.FindBlockByInstruction(store) is not { } copyBlock
            || phiBlock.Predecessors.Count != 2 || !predecessors.ToHashSet().SetEquals(phiBlock.Predecessors))
            return false;
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        // The phi must come before the store in dominance order.
        if (!dominators.Dominates(phiBlock, copyBlock)
            || ReferenceEquals(phiBlock, copyBlock) && phiBlock.Instructions.IndexOf(phi)
                >= phiBlock.Instructions.IndexOf(store))
            return false;
        var rows = graph.Instructions;
        var definitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // True when local appears in no row other than expected, apart from the row's own
        // destination slot.
        bool OnlyUse(LocalVariable local, Instruction expected)
        {
            foreach (var row in rows)
                for (var i = 0; i < row.Operands.Count; i++)
                    if ((i != 0 || row.Destination != local) && Mentions(row.Operands[i], local)
                        && !ReferenceEquals(row, expected))
                        return false;
            return true;
        }
        // The phi result must have a single definition, and the store must be its only use.
        if (!definitions.TryGetValue(result, out var local) || local is not { Length: 1 }
            || !OnlyUse(result, store))
            return false;
        for (var i = 1; i < phi.Operands.Count; i++)
        {
            // Input i must be copied from a source load in a block that dominates predecessor i-1,
            // for example input 1 against predecessors[0], and it may feed only the phi.
            if (phi.Operands[i] is not LocalVariable input
                || !definitions.TryGetValue(input, out var incoming) || incoming is not { Length: 1 }
                || incoming[0] is not { OpCode: OpCode.Move } copy || copy.Operands is not { Count: 2 }
                || !sources.Contains(copy.Address) || copy.NumericConversion is not null
                || copy.WidthExtension is not null || graph.FindBlockByInstruction(copy) is not { } edgeBlock
                || !dominators.Dominates(edgeBlock, predecessors[roots.Count]) || !OnlyUse(input, phi))
                return false;
            roots.Add(copy);
        }
        // Two inputs produced by the same native load do not form a real two-way merge.
        return roots[0].Address != roots[1].Address;
    }

    /// <summary>
    /// Requires a method that has a definition and a non-zero pointer equal to that definition's
    /// pointer, with no generics, overrides, abstractness or P/Invoke. Its declaring type and
    /// parameters must also be free of overrides.
    /// </summary>
    private static bool Original(MethodAnalysisContext m) =>
        m.Definition is not null && m.UnderlyingPointer == m.Definition.MethodPointer
        && m.UnderlyingPointer != 0 && m is not ConcreteGenericMethodAnalysisContext
        && m.GenericParameters.Count == 0 && !m.OverrideAttributes.HasValue
        && !m.OverrideImplAttributes.HasValue && m.OverrideReturnType is null && !m.IsAbstract
        && (m.DefaultAttributes & MethodAttributes.PinvokeImpl) == 0
        && m.DeclaringType is { Definition: not null } mt && !mt.OverrideAttributes.HasValue
        && mt.OverrideBaseType is null
        && !GenericInstantiation.HasAnyGenericParameters(mt)
        && mt is not (WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext)
        && m.Definition.parameterCount == m.Parameters.Count
        && m.Parameters.All(p => p.Definition is not null && p.OverrideParameterType is null
            && !p.OverrideAttributes.HasValue);

    /// <summary>
    /// True only for a 16-byte extent and a value type whose fields, recursively, are unmodified
    /// value types with the expected size.
    /// </summary>
    internal static bool ExactLayout(TypeAnalysisContext type, int extent)
    {
        // Recursion stops at depth 4; seen catches cycles and is cleared on exit so sibling fields
        // may share a type.
        bool OriginalFields(TypeAnalysisContext value, HashSet<TypeAnalysisContext> seen, int depth)
        {
            if (depth > 4 || !seen.Add(value) || value.Definition is null
                || !value.IsValueType || GenericInstantiation.HasAnyGenericParameters(value)
                || value is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext
                || value.OverrideAttributes.HasValue
                || value.OverrideBaseType is not null)
                return false;
            foreach (var field in value.Fields.Where(field => !field.IsStatic))
            {
                // Each instance field must be declared on this type and carry no offset, type or
                // attribute override.
                if (field.BackingData is null || field.DeclaringType is not { } declaring
                    || !ReferenceEquals(declaring, value)
                    || field.OverrideOffset.HasValue
                    || field.OverrideFieldType is not null
                    || field.OverrideAttributes.HasValue)
                    return false;
                var fieldType = field.DefaultFieldType;
                if (!fieldType.IsValueType
                    || fieldType
                        is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext
                    || fieldType.OverrideAttributes.HasValue
                    || fieldType.OverrideBaseType is not null
                    || (fieldType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE
                        && !OriginalFields(fieldType, seen, depth + 1)))
                    return false;
            }
            seen.Remove(value);
            return true;
        }

        // The recorded instance size must be the extent plus 16, that is 32, and the inline layout
        // with 8-byte pointers must come to exactly 16.
        return extent == 16 && OriginalFields(type, [], 0) && type.Definition.InstanceSize == extent + 16
            && GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false,
                out var layoutSize, out _) && layoutSize == extent;
    }

    /// <summary>
    /// Recursively checks whether an operand refers to the given local, directly or through a
    /// memory base, index, address-of or field reference.
    /// </summary>
    private static bool Mentions(object? operand, LocalVariable local) => operand switch
    {
        LocalVariable v => ReferenceEquals(v, local),
        MemoryOperand m => Mentions(m.Base, local) || Mentions(m.Index, local),
        AddressOfOperand a => Mentions(a.Value, local),
        FieldReference f => Mentions(f.Local, local) || Mentions(f.Parent, local),
        _ => false
    };

    /// <summary>
    /// Starting from a native 16-byte vector store, walks backwards through control flow and
    /// returns the addresses of the exactly two vector loads that can supply the stored register.
    /// </summary>
    internal static bool TrySources(IReadOnlyList<Iced.Intel.Instruction> body, int store,
        out HashSet<ulong> sources)
    {
        sources = [];
        // Bodies over 4096 instructions, or any invalid, privileged, prefixed or indirect-branch
        // instruction, are refused.
        if (store < 0 || store >= body.Count || body.Count > 4096
            || body.Any(n => n.IsInvalid || n.IsPrivileged || n.HasLockPrefix
                || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None
                || n.FlowControl == FlowControl.IndirectBranch))
            return false;
        var terminal = body[store];
        // The store must be a 16-byte SSE move from a register to [reg64] with no index or
        // displacement.
        if (terminal.Mnemonic is not (Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqa
                or Mnemonic.Movdqu)
            || terminal.Op0Kind != OpKind.Memory || terminal.Op1Kind != OpKind.Register
            || terminal.MemorySize.GetSize() != 16
            || terminal.MemoryBase.GetSize() != 8 || terminal.MemoryIndex != Register.None
            || terminal.MemoryDisplacement64 != 0)
            return false;
        var byIp = body.Select((n, i) => (n.IP, i)).ToDictionary(p => p.IP, p => p.i);
        // Builds predecessor lists by index. Direct branches must land inside the body, and
        // fall-through may not run past the last instruction.
        var predecessors = Enumerable.Range(0, body.Count).Select(_ => new List<int>()).ToArray();
        for (var i = 0; i < body.Count; i++)
        {
            var n = body[i];
            // A gap between consecutive instructions means the decoded stream is not contiguous.
            if (i != 0 && body[i - 1].NextIP != n.IP)
                return false;
            if (n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
            {
                if (n.Op0Kind != OpKind.NearBranch64 || !byIp.TryGetValue(n.NearBranchTarget, out var target))
                    return false;
                predecessors[target].Add(i);
            }
            if (n.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch
                or FlowControl.Call or FlowControl.IndirectCall)
            {
                if (i + 1 >= body.Count)
                    return false;
                predecessors[i + 1].Add(i);
            }
        }

        var found = new HashSet<ulong>();
        var active = new HashSet<int>();
        var complete = new HashSet<int>();
        var factory = new InstructionInfoFactory();
        var full = terminal.Op1Register.GetFullRegister();
        // Memoised backward search. Reaching a row already on the active path is a loop with no
        // defining load, so it fails.
        bool Ancestor(int index)
        {
            if (complete.Contains(index)) return true;
            if (!active.Add(index)) return false;
            var node = body[index];
            var info = factory.GetInfo(node);
            var uses = info.GetUsedRegisters().Where(r => r.Register.GetFullRegister() == full).ToArray();
            // A write to any width of the register must be a 16-byte load from [reg64] into that
            // register, which is recorded as a source and ends that path. Any other row may not
            // read the register, call, write memory, or lack predecessors.
            if (uses.Any(r => r.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite
                or OpAccess.ReadCondWrite))
            {
                if (node.Mnemonic is not (Mnemonic.Movaps or Mnemonic.Movups or Mnemonic.Movdqa or Mnemonic.Movdqu)
                    || node.Op0Register != terminal.Op1Register || node.Op1Kind != OpKind.Memory
                    || node.MemorySize.GetSize() != 16
                    || node.MemoryBase.GetSize() != 8 || node.MemoryIndex != Register.None)
                    return false;
                found.Add(node.IP);
            }
            else if (uses.Length != 0 || node.FlowControl is FlowControl.Call or FlowControl.IndirectCall
                     || info.GetUsedMemory().Any(m => m.Access is not (OpAccess.Read or OpAccess.CondRead))
                     || predecessors[index].Count == 0
                     || predecessors[index].Any(p => !Ancestor(p)))
                return false;
            active.Remove(index);
            complete.Add(index);
            return true;
        }
        // Every path into the store must end in a recorded load, and exactly two distinct loads
        // must be found.
        if (predecessors[store].Count == 0
            || predecessors[store].Any(p => !Ancestor(p)) || found.Count != 2)
            return false;
        sources = found;
        return true;
    }
}
