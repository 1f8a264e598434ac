/*
 * Rewrites memory accesses that reach a field inside a public struct, where that struct sits in a
 * static field of a generic instance type, into nested field references, but only on 64-bit PE x86
 * binaries. Run matches a two-step pattern: a local is loaded from the static-fields pointer slot
 * of a runtime class, and a memory access then goes through that local. ResolveMember maps the
 * access offset and width onto the owner's static layout. NativeRoot and NativeAccess then require
 * the decoded machine instructions at both addresses to agree. RewriteMembers performs the operand
 * replacement for each match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static class StaticAggregateMemberRecovery
{
    /// <summary>
    /// Returns true when at least one operand was rewritten, and returns false without touching the
    /// graph for other binaries or instruction sets.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        if (method.AppContext.Binary is not PE pe || pe.is32Bit || method.AppContext.InstructionSet is not X86InstructionSet)
            return false;
        var graph = method.ControlFlowGraph!;
        // Only locals assigned by exactly one instruction are kept, so the move that defines the
        // base pointer is unambiguous; accesses through locals written twice are left alone.
        var definitions = graph.Instructions.Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        // The native instruction map is built lazily, once a candidate survives the cheaper ISIL
        // checks, and is reused for later operands.
        Dictionary<ulong, NativeInstruction>? native = null;
        return RewriteMembers(graph, method.AppContext.ValueModel, (row, memory) =>
        {
            // The access must be a plain base-plus-displacement address whose base local is
            // defined by a single Move.
            if (memory.Base is not LocalVariable root || memory.Index != null || memory.Scale != 0 || !definitions.TryGetValue(root, out var rootInstruction) || rootInstruction == null || rootInstruction.OpCode != OpCode.Move)
                return null;
            // The defining move must load eight bytes from [klass + addend] with no index or
            // conversion, where klass is typed as the runtime class of a generic instance and the
            // addend is the static fields pointer offset for the metadata version.
            if (rootInstruction.Operands is not { Count: 2 } ops || ops[0] is not LocalVariable || ops[1] is not MemoryOperand source || source.Base is not LocalVariable klass || source.Index != null || source.Scale != 0 || rootInstruction.NumericConversion != null || rootInstruction.WidthExtension != null || klass.Type is not RuntimeClassTypeAnalysisContext { RepresentedType: GenericInstanceTypeAnalysisContext owner } || source.ValueSize != 8 || !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)source.Addend, method.AppContext.MetadataVersion))
                return null;
            var layout = GenericFieldLayout.StaticLayoutOf(owner);
            // Concrete owner fields come from instantiating the layout's definition field with the
            // owner's generic arguments.
            var resolved = layout == null ? null : ResolveMember(layout, memory.Addend, memory.ValueSize, placement => placement.DefinitionField.MakeConcreteGenericField(owner.GenericArguments), MetadataResolver.FindValueFieldAtExactOffset);
            if (resolved == null)
                return null;
            // Where several decoded instructions share an IP, the first one is kept.
            native ??= X86Utils.Iterate(method).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First());
            // Both ISIL rows must map back to native instructions whose registers, displacements
            // and sizes match; otherwise the ISIL pattern alone is not accepted.
            if (!native.TryGetValue(rootInstruction.Address, out var nativeRoot)
                || !native.TryGetValue(row.Address, out var nativeAccess)
                || !NativeRoot(nativeRoot, root.Register.Name, klass.Register.Name, source.Addend)
                || !NativeAccess(nativeAccess, root.Register.Name, memory.Addend, memory.ValueSize))
                return null;
            // Records the access width in bytes on the returned reference.
            resolved.NativeWidth = memory.ValueSize;
            return resolved;
        });
    }

    /// <summary>
    /// When resolve returns null, the operand stays unchanged; the whole pass does nothing unless
    /// the value model includes scalar mode.
    /// </summary>
    internal static bool RewriteMembers(ISILControlFlowGraph graph, ValueModelMode mode, Func<Instruction, MemoryOperand, ISIL.FieldReference?> resolve)
    {
        if (!mode.HasFlag(ValueModelMode.Scalar))
            return false;
        var changed = false;
        foreach (var row in graph.Instructions)
            for (var i = 0; i < row.Operands.Count; i++)
                if (row.Operands[i] is MemoryOperand memory && resolve(row, memory) is { } field)
                {
                    row.Operands[i] = field;
                    // Index 1 of a Move is its source, so a rewritten load is flagged to keep its
                    // read timing.
                    if (row.OpCode == OpCode.Move && i == 1) row.PreservesReadTiming = true;
                    changed = true;
                }
        return changed;
    }

    /// <summary>
    /// layout holds the owner's static field placements, root produces the owning static field for
    /// a placement, and member finds an instance field of a struct type at an exact offset.
    /// </summary>
    internal static ISIL.FieldReference? ResolveMember(IReadOnlyList<GenericFieldLayout.FieldPlacement> layout, long offset, int width, Func<GenericFieldLayout.FieldPlacement, FieldAnalysisContext> root, Func<TypeAnalysisContext, long, FieldAnalysisContext?> member)
    {
        if (width <= 0) return null;
        // Example: a placement at offset 16 with size 12 contains offsets 16 through 27; if more
        // than one placement contains the offset, the match fails.
        var containing = layout.Where(p => offset >= p.Offset && offset < (long)p.Offset + p.Size).ToArray();
        // An access at offset 20 with width 4 fits, since 16 + 12 - 20 = 8 bytes remain. The
        // containing field must be a public, writable, non-literal, non-generic struct without
        // overrides, and the member found must be a public, writable, non-float instance field
        // whose scalar size equals the width.
        if (containing is not [var placement] || width > (long)placement.Offset + placement.Size - offset || placement.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE || placement.FieldType.GenericParameters.Count != 0 || placement.DefinitionField.OverrideFieldType != null || placement.DefinitionField.OverrideAttributes.HasValue || placement.DefinitionField.Attributes.HasFlag(FieldAttributes.Literal) || !placement.DefinitionField.Attributes.HasFlag(FieldAttributes.Public) || placement.DefinitionField.Attributes.HasFlag(FieldAttributes.InitOnly)
            || member(placement.FieldType, offset - placement.Offset) is not { IsStatic: false, OverrideFieldType: null, OverrideAttributes: null } nested
            || !nested.Attributes.HasFlag(FieldAttributes.Public) || nested.Attributes.HasFlag(FieldAttributes.InitOnly)
            || nested.DefaultFieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8
            || !ValueTypeStackBufferRecovery.SameSnapshotType(nested.DeclaringType, placement.FieldType) || MemoryScalarRecovery.Size(nested.DefaultFieldType.Type) != width)
            return null;
        var owner = root(placement);
        // The owning field must be static and of the same struct type as the placement; otherwise
        // nothing is returned.
        if (!owner.IsStatic || !ValueTypeStackBufferRecovery.SameSnapshotType(owner.FieldType, placement.FieldType)) return null;
        // In the example, the nested reference gets offset 4 and its parent reference points at
        // the owner at offset 16.
        return new ISIL.FieldReference(nested, null, checked((int)(offset - placement.Offset)), new ISIL.FieldReference(owner, null, placement.Offset));
    }

    /// <summary>
    /// Requires mov r64, r/m64 with no index, segment or mask, a displacement equal to offset, and
    /// destination and base registers whose full 64-bit names match the ISIL register names,
    /// ignoring case.
    /// </summary>
    internal static bool NativeRoot(NativeInstruction row, string pointer, string klass, long offset) =>
        row.Code == Code.Mov_r64_rm64 && row.MemoryIndex == Register.None && row.SegmentPrefix == Register.None && row.OpMask == 0 && (long)row.MemoryDisplacement64 == offset && string.Equals(row.Op0Register.GetFullRegister().ToString(), pointer, StringComparison.OrdinalIgnoreCase) && string.Equals(row.MemoryBase.GetFullRegister().ToString(), klass, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any opcode is accepted, but the memory operand must use pointer as its base with no index,
    /// the given displacement, and a memory size of exactly width bytes.
    /// </summary>
    internal static bool NativeAccess(NativeInstruction row, string pointer, long offset, int width) =>
        row.MemoryIndex == Register.None && row.SegmentPrefix == Register.None && row.OpMask == 0 && row.MemorySize.GetInfo().Size == width && (long)row.MemoryDisplacement64 == offset && string.Equals(row.MemoryBase.GetFullRegister().ToString(), pointer, StringComparison.OrdinalIgnoreCase);
}
