/*
 * Retargets direct native calls in 64-bit PE x86 methods from a shared native body to the concrete
 * generic method whose metadata is loaded into the register that follows the call's proved
 * arguments. Run first rejects methods cheaply. It then gathers single-definition locals, the
 * unwind range with its exceptional entries, and the decoded native instructions, and hands each
 * raw-address call that has registered methods to TryBind. TryBind links an argument local to a
 * RIP-relative lea in the same block and resolves the loaded metadata slot. It accepts the slot
 * only when signature, receiver, register, ABI and by-ref parameters match the registered group
 * and nothing else reads the metadata; Run then swaps the target and trims surplus operands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class NativeReferenceMethodInfoAliases
{
    /// <summary>
    /// Integer argument registers of the x64 Windows calling convention, in order; the metadata
    /// register is the entry just after the proved arguments.
    /// </summary>
    private static readonly Iced.Intel.Register[] Arguments =
    [
        Iced.Intel.Register.RCX,
        Iced.Intel.Register.RDX,
        Iced.Intel.Register.R8,
        Iced.Intel.Register.R9
    ];

    /// <summary>
    /// Returns true if at least one call was retargeted, and false on any early rejection.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries decoded with the x86 instruction set that already have a control
        // flow graph are handled.
        if (method.AppContext.Binary is not PE { is32Bit: false } binary ||
            method.AppContext.InstructionSet is not X86InstructionSet ||
            method.ControlFlowGraph is not { } graph)
            return false;

        // Only calls that still target a raw native address are candidates; calls already bound to
        // a method context are skipped.
        var calls = graph.Instructions.Where(i => i.OpCode == OpCode.Call && i.Operands[0] is ulong).ToArray();
        if (calls.Length == 0)
            return false;

        // Maps each local written by exactly one instruction to that instruction; a local written
        // twice is left out, so it can never be used as a metadata argument.
        var definitions = graph.Instructions
            .Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // Cheap pre-filter before native decoding: some call must pass a local set by a
        // two-operand Move from a method context or from an 8-byte constant memory operand.
        if (!calls.Any(c => c.Operands.Skip(2).OfType<LocalVariable>().Any(l =>
                definitions.TryGetValue(l, out var d) && d.OpCode == OpCode.Move && d.Operands.Count == 2 &&
                (d.Operands[1] is MethodAnalysisContext ||
                 d.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 }))))
            return false;

        // The unwind function range must begin exactly at the method's own pointer, and its
        // exceptional entry points must be readable; TryBind uses them to reject a lea and call
        // split by a landing pad.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var start,
                out var end, false) || start != method.UnderlyingPointer ||
            !NativeExceptionalEntryProof.TryRead(binary, start, end, out var exceptional, out _))
            return false;
        // Only instructions lying wholly inside the unwind range are kept, keyed by IP so ISIL
        // addresses can be matched to native instructions.
        var instructions = X86Utils.Iterate(method)
            .Where(n => n.IP >= start && n.NextIP <= end)
            .ToArray();
        if (instructions.Length == 0) return false;
        var native = instructions.ToDictionary(n => n.IP);
        var changed = false;
        foreach (var call in calls)
        {
            // MethodsByAddress gives every method that shares this native body; an address with no
            // registered methods is skipped.
            if (!method.AppContext.MethodsByAddress.TryGetValue((ulong)call.Operands[0], out var registered)) continue;
            if (!TryBind(
                    graph,
                    native,
                    exceptional,
                    call,
                    slot => MetadataResolver.ResolveMethodMetadataSlot(method, slot),
                    registered,
                    out var overload,
                    definitions))
                continue;
            call.Operands[0] = overload;
            // Operand count kept: two leading slots, the declared parameters, one for the instance
            // if the method is not static, and one more for the metadata argument. Example: a
            // static method with two parameters keeps 2 + 2 + 0 + 1 = 5 operands, and anything
            // from index 5 onward is removed.
            var required = 2 + overload.Parameters.Count + (overload.IsStatic ? 0 : 1) + 1;
            if (call.Operands.Count > required) call.Operands.RemoveRange(required, call.Operands.Count - required);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Binds call to the first argument operand that proves to be a metadata load for a concrete
    /// generic method compatible with registered. definitions can be passed in to avoid recomputing
    /// the single-definition map.
    /// </summary>
    internal static bool TryBind(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyCollection<ulong> exceptionalEntries,
        Instruction call,
        Func<ulong, MethodAnalysisContext?> metadataAt,
        IReadOnlyList<MethodAnalysisContext> registered,
        out MethodAnalysisContext target,
        IReadOnlyDictionary<LocalVariable, Instruction>? definitions = null)
    {
        target = null!;
        // The ISIL call must be unconverted and must not have a recovered return buffer. Its
        // native instruction must be a rel32 call whose target equals the ISIL target, and it must
        // sit in a known block.
        if (call.OpCode != OpCode.Call || call.Operands[0] is not ulong direct || call.NumericConversion != null ||
            call.WidthExtension != null || call.ReturnBufferRecovered ||
            !native.TryGetValue(call.Address, out var invoke) || invoke.Code != Iced.Intel.Code.Call_rel32_64 ||
            invoke.NearBranchTarget != direct || graph.FindBlockByInstruction(call) is not { } block)
            return false;
        definitions ??= graph.Instructions.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        for (var index = 2; index < call.Operands.Count; index++)
        {
            // The candidate local must come from one plain Move earlier in the same block. The
            // native instruction at that address must be an unprefixed lea of a 64-bit register
            // from a RIP-relative address.
            if (call.Operands[index] is not LocalVariable metadata || !definitions.TryGetValue(metadata, out var definition) ||
                definition.OpCode != OpCode.Move || definition.Operands.Count != 2 || definition.NumericConversion != null ||
                definition.WidthExtension != null || !ReferenceEquals(graph.FindBlockByInstruction(definition), block) ||
                block.Instructions.IndexOf(definition) >= block.Instructions.IndexOf(call) ||
                !native.TryGetValue(definition.Address, out var read) || read.Code != Iced.Intel.Code.Lea_r64_m ||
                !read.IsIPRelativeMemoryOperand || read.SegmentPrefix != 0 || read.HasLockPrefix ||
                read.HasRepPrefix || read.HasRepnePrefix)
                continue;
            // The lea's effective address is treated as a metadata slot and resolved to the method
            // it describes, if any.
            var runtime = metadataAt(read.IPRelativeMemoryAddress);
            // The resolved method must be closed, public and non-void, keep its original signature
            // and have no overrides. It must take at least one by-ref parameter to a managed
            // reference, and no instruction other than this call may read the metadata.
            if (runtime is not ConcreteGenericMethodAnalysisContext named ||
                !NativeByRefMethodInfoProof.Closed(named) ||
                !CallFrameOutputRecovery.HasOriginalSignature(named.BaseMethodContext) ||
                named.OverrideReturnType != null ||
                named.Parameters.Any(p => p.OverrideParameterType != null || p.OverrideAttributes != null) ||
                named.IsVoid || !HasSupportedReceiver(named) ||
                (named.DefaultAttributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public ||
                !named.Parameters.Any(p => p.ParameterType is ByRefTypeAnalysisContext by && NativeByRefMethodInfoProof.ManagedReference(by.ElementType)) ||
                HasOtherConsumer(graph, call, metadata))
                continue;
            var arguments = NativeIcallArgumentProof.Arguments(named);
            // Position checks: with two proved arguments the metadata must be operand 4 and loaded
            // into R8. It is rejected when four or more arguments leave no register free, when an
            // exceptional entry falls after the lea up to and including the call, or when the
            // register is written again before the call. The ISIL Move source must also name the
            // same method or be an 8-byte constant at the lea address.
            if (arguments == null || arguments.Length >= Arguments.Length ||
                index != 2 + arguments.Length || read.Op0Register != Arguments[arguments.Length] ||
                metadata.Register.Name != X86Utils.GetRegisterName(read.Op0Register) ||
                exceptionalEntries.Any(ip => ip > read.IP && ip <= invoke.IP) ||
                !NativeAggregateLaneRecovery.FreshNativeRegister(native, read.IP, invoke.IP, read.Op0Register) ||
                definition.Operands[1] is not (MethodAnalysisContext or MemoryOperand) ||
                (definition.Operands[1] is MethodAnalysisContext runtimeMethod &&
                 (runtimeMethod is not ConcreteGenericMethodAnalysisContext runtimeNamed ||
                  !NativeByRefMethodInfoProof.SameMethod(runtimeNamed, named))) ||
                (definition.Operands[1] is MemoryOperand memory &&
                 (!memory.IsConstant || memory.ValueSize != 8 || memory.Addend != (long)read.IPRelativeMemoryAddress)))
                continue;
            // Every registered method sharing the resolved method's generic definition must match
            // its ABI, and at least one must agree on by-ref managed parameters.
            var group = registered.Where(r => Definition(r) == named.BaseMethodContext).ToArray();
            if (group.Length == 0 || group.Any(r => !SameAbi(named, r)) || !group.Any(r => ReferenceShared(named, r)))
                continue;
            target = named;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Breadth-first search over the metadata local and every copy made through Phi or plain
    /// local-to-local Move; the aliases set stops cycles. Any instruction reading an alias, other
    /// than the call itself and such copies, is checked by ConsumesMetadata.
    /// </summary>
    private static bool HasOtherConsumer(ISILControlFlowGraph graph, Instruction call, LocalVariable metadata)
    {
        var aliases = new HashSet<LocalVariable> { metadata };
        var pending = new Queue<LocalVariable>();
        pending.Enqueue(metadata);
        while (pending.Count != 0)
        {
            var source = pending.Dequeue();
            foreach (var use in graph.Instructions)
            {
                if (ReferenceEquals(use, call) || use.Sources.All(s => !Mentions(s, source))) continue;
                if (use.Destination is LocalVariable destination && use.NumericConversion == null && use.WidthExtension == null &&
                    (use.OpCode == OpCode.Phi ||
                     (use.OpCode == OpCode.Move && use.Operands[1] is LocalVariable)))
                {
                    if (!aliases.Add(destination)) continue;
                    pending.Enqueue(destination);
                    continue;
                }

                if (ConsumesMetadata(use, source)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads of the metadata are treated as consuming it unless the reader is a call to a fully
    /// known non-generic method. In that case only an appearance among its proved arguments plus
    /// one following slot counts.
    /// </summary>
    private static bool ConsumesMetadata(Instruction instruction, LocalVariable metadata)
    {
        if (instruction.Sources.All(source => !Mentions(source, metadata))) return false;
        if (instruction.OpCode is OpCode.Call or OpCode.Call_void &&
            instruction.Operands[0] is MethodAnalysisContext target && !instruction.ReturnBufferRecovered &&
            CallFrameOutputRecovery.HasOriginalSignature(target) && Definition(target).GenericParameters.Count == 0 &&
            Definition(target).DeclaringType is { GenericParameters.Count: 0 } &&
            (target.IsVoid || Result(target.ReturnType) != null) &&
            NativeIcallArgumentProof.Arguments(target) is { } arguments)
        {
            // Arguments begin at operand 2 for Call and operand 1 for Call_void, matching the
            // operand layout assumed in Run.
            var start = instruction.OpCode == OpCode.Call ? 2 : 1;
            return instruction.Operands.Skip(start).Take(arguments.Length + 1)
                .Any(source => Mentions(source, metadata));
        }

        return true;
    }

    /// <summary>
    /// A local is mentioned when it is the operand itself or, recursively, the base or index of a
    /// memory operand.
    /// </summary>
    private static bool Mentions(object? source, LocalVariable metadata)
    {
        return ReferenceEquals(source, metadata) ||
               source is MemoryOperand memory && (Mentions(memory.Base, metadata) || Mentions(memory.Index, metadata));
    }

    /// <summary>
    /// Concrete generic methods are compared through their base method, so all instantiations of
    /// one definition compare equal.
    /// </summary>
    private static MethodAnalysisContext Definition(MethodAnalysisContext method) =>
        method is ConcreteGenericMethodAnalysisContext concrete ? concrete.BaseMethodContext : method;

    /// <summary>
    /// Static methods, or methods on a reference class that are non-virtual or sealed with Final,
    /// are accepted; value-type and interface receivers are rejected.
    /// </summary>
    private static bool HasSupportedReceiver(MethodAnalysisContext method) =>
        method.IsStatic || method.DeclaringType is { IsValueType: false, IsInterface: false } &&
        (!method.IsVirtual || method.DefaultAttributes.HasFlag(MethodAttributes.Final));

    /// <summary>
    /// Two methods share an ABI when b keeps its original signature without overrides and both
    /// agree on staticness and on the exact argument sequence. Their results must also use the same
    /// register class and size; an unclassifiable result on either side fails.
    /// </summary>
    private static bool SameAbi(MethodAnalysisContext a, MethodAnalysisContext b)
    {
        if (!CallFrameOutputRecovery.HasOriginalSignature(Definition(b)) || b.OverrideReturnType != null ||
            b.Parameters.Any(p => p.OverrideParameterType != null || p.OverrideAttributes != null))
            return false;
        var left = NativeIcallArgumentProof.Arguments(a);
        var right = NativeIcallArgumentProof.Arguments(b);
        if (a.IsStatic != b.IsStatic || left == null || right == null || !left.SequenceEqual(right) ||
            Result(a.DefaultReturnType) is not { } result) return false;
        return Result(b.DefaultReturnType) is { } resultB && result.RawFpa == resultB.RawFpa &&
               result.Size == resultB.Size;
    }

    /// <summary>
    /// For each parameter of a that is a by-ref to a managed reference, the same position in b must
    /// be one as well; other parameters are not compared.
    /// </summary>
    private static bool ReferenceShared(MethodAnalysisContext a, MethodAnalysisContext b) =>
        a.Parameters.Select((p, i) => (p.ParameterType, b.Parameters[i].ParameterType)).All(
            p => p.Item1 is not ByRefTypeAnalysisContext expected ||
                 !NativeByRefMethodInfoProof.ManagedReference(expected.ElementType) ||
                 p.Item2 is ByRefTypeAnalysisContext actual && NativeByRefMethodInfoProof.ManagedReference(actual.ElementType));

    /// <summary>
    /// Classifies a return type as (floating-point register, byte size), for example CHAR gives
    /// (false, 2), R8 gives (true, 8) and reference results give (false, 8). Other types yield null
    /// and cause rejection.
    /// </summary>
    private static (bool RawFpa, int Size)? Result(TypeAnalysisContext type)
    {
        return type.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => (false, 1),
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => (false, 2),
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => (false, 4),
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U => (false, 8),
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => (true, 4),
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => (true, 8),
            _ when NativeInlinedIcall.IsReferenceResult(type.Type) => (false, 8),
            _ => null,
        };
    }
}
