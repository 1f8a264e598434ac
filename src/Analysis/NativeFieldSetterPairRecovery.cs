/*
 * Recovers calls to a two-bool instance setter that native code inlined as two adjacent byte
 * stores into private bool fields of a type other than the method's own. Run screens the method
 * and its whole native body, then offers each adjacent pair of non-Nop ISIL rows in a block to
 * Rewrite. Rewrite matches the pair against the disassembled stores and traces each stored
 * register back to an entry register or a field load. It then asks FindSetter for the one owner
 * method whose native body is exactly those two stores and a ret. On success the first row becomes
 * a CallVoid to that setter and the second a Nop.
 */
using System;
using System.IO;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeFieldSetterPairRecovery
{
    /// <summary>
    /// Returns true only when at least one pair was rewritten; every earlier guard returns false
    /// without touching the graph.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        var graph = method.ControlFlowGraph;
        // Only plain instance methods returning void, with no exceptional entries and no
        // overridden signature parts, are considered.
        if (graph == null || graph.ExceptionalEntries.Count != 0 || method.IsStatic || method.Definition == null || method.OverrideAttributes != null ||
            method.OverrideReturnType != null || method.OverrideImplAttributes != null || method.GenericParameters.Count != 0 || method.ReturnType.FullName != "System.Void")
            return false;

        var owner = method.DeclaringType;
        // The register checks further down assume 64-bit x86 PE code, so 32-bit binaries and other
        // instruction sets are rejected here.
        if (owner?.Definition == null || owner.OverrideAttributes != null || owner.OverrideBaseType != null || owner.HasAnyGenericParameters() ||
            method.AppContext.Binary is not LibCpp2IL.PE.PE pe || pe.is32Bit || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)
            return false;

        // Cheap prefilter: at least two moves must read a private bool field declared on another
        // type before any native bytes are read.
        if (graph.Instructions.Count(r => r.OpCode == OpCode.Move &&
                r.Operands is [FieldReference source, _] && source.Parent == null && source.Field.Visibility == System.Reflection.FieldAttributes.Private && IsBool(source.Field.FieldType) && !ReferenceEquals(source.Field.DeclaringType, method.DeclaringType)) < 2)
            return false;

        Note(method, "candidate-pair");
        // The unwind range must begin exactly at the method pointer and span at most 16 KiB;
        // otherwise the bytes may belong to a caller or be too large to scan.
        if (!Utils.NativeUnwindFunctionOwnership.TryGetRange(method.AppContext.Binary, method.UnderlyingPointer, out var start, out var end, false) ||
            start != method.UnderlyingPointer || end <= start || end - start > 16 * 1024)
        {
            Note(method, "caller-owner");
            return false;
        }

        var binary = method.AppContext.Binary;
        var length = checked((int)(end - start));
        // The range must map to raw bytes in one contiguous run: for start 0x1000 and length 0x40,
        // rawEnd minus rawStart must be 0x3F and rawEnd must lie inside the file.
        if (!binary.IsFileBackedData(start, length) || !binary.TryMapVirtualAddressToRaw(start, out var rawStart) ||
            !binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd) || rawStart < 0 || rawEnd - rawStart != length - 1 || rawEnd >= binary.RawLength)
        {
            Note(method, "caller-bytes");
            return false;
        }

        var bytes = new byte[length];
        Array.Copy(binary.GetRawBinaryArray(), rawStart, bytes, 0, length);
        var native = Utils.X86Utils.Disassemble(bytes, start, false).ToArray();
        // An indirect branch could land between the two stores, so any such branch in the body
        // rejects the whole method.
        if (native.Any(n => n.FlowControl == Iced.Intel.FlowControl.IndirectBranch))
        {
            Note(method, "caller-indirect-entry");
            return false;
        }
        // The last decoded instruction's NextIP bounds the search for exceptional entries, and any
        // entry found rejects the method.
        if (native.Length == 0 || native.Any(n => n.IsInvalid) ||
            !Utils.NativeExceptionalEntryProof.TryRead(method.AppContext.Binary, method.UnderlyingPointer, native[^1].NextIP,
                out var nativeEntries, out _) || nativeEntries.Count != 0)
        {
            Note(method, "caller-entry-closure");
            return false;
        }

        var changed = false;
        foreach (var block in graph.Blocks)
        {
            // Nops are dropped so that a pair separated only by earlier rewrites is still seen as
            // adjacent.
            var rows = block.Instructions.Where(r => r.OpCode != OpCode.Nop).ToArray();
            for (var index = 0; index + 1 < rows.Length; index++)
                if (Rewrite(method, rows[index], rows[index + 1], graph.Instructions.ToArray(), native, (left, right) => FindSetter(method, left, right)))
                {
                    changed = true;
                    // The second row of an accepted pair is now a Nop, so the next candidate
                    // starts after it.
                    index++;
                }
        }
        return changed;
    }


    private static void Note(MethodAnalysisContext method, string reason)
    {
        // Tracing is active only when the variable names a non-empty path; each call appends one
        // tab-separated line of the method name and reason.
        var path = Environment.GetEnvironmentVariable("CPP2IL_SETTER_PAIR_TRACE");
        if (path is { Length: > 0 }) File.AppendAllText(path, $"{method.DeclaringType?.FullName}::{method.Name}\t{reason}{Environment.NewLine}");
    }

    internal static bool Rewrite(MethodAnalysisContext method, Instruction first, Instruction second, Instruction[] allRows, Iced.Intel.Instruction[] native,
        Func<FieldAnalysisContext, FieldAnalysisContext, MethodAnalysisContext?> prove)
    {
        // The first row must store a bool local or bool field into a field of the receiver local,
        // and the second row must store a bool local into another field of the same receiver. Both
        // field references must use their declared offsets and an access whose second element is
        // 1.
        if (first.OpCode != OpCode.Move || second.OpCode != OpCode.Move || first.CarriesASpellableConversion || second.CarriesASpellableConversion ||
            first.Operands is not [FieldReference { Parent: null, Local: { } receiver } left, { } source] || second.Operands is not [FieldReference { Parent: null } right, LocalVariable outputLocal] ||
            !ReferenceEquals(receiver, right.Local) || receiver.Type == null || !ReferenceEquals(receiver.Type, left.Field.DeclaringType) || !ReferenceEquals(left.Field.DeclaringType, right.Field.DeclaringType) ||
            left.Offset != left.Field.Offset || right.Offset != right.Field.Offset || left.Access is not (_, 1) || right.Access is not (_, 1) || !IsBool(outputLocal.Type) ||
            !(source is LocalVariable { Type: { } input } && IsBool(input) || source is FieldReference { Field.FieldType: var boolSource } && IsBool(boolSource)))
            return false;

        // The two ISIL rows must map to two consecutive native instructions at the same addresses.
        var pair = Array.FindIndex(native, n => n.IP == first.Address);
        // A near branch targeting the second store would allow the first store to be skipped, so
        // it is rejected. The receiver local must also live in the stores' base register.
        if (pair < 0 || pair + 1 >= native.Length || native[pair + 1].IP != second.Address || !MatchCaller(native[pair], native[pair + 1], left.Offset, right.Offset) ||
            native.Any(branch => branch.Op0Kind == Iced.Intel.OpKind.NearBranch64 && branch.NearBranchTarget == second.Address) || receiver.Register.Name != Utils.X86Utils.GetRegisterName(native[pair].MemoryBase))
        {
            Note(method, "native-pair");
            return false;
        }

        // Each check after this point records its own reason before rejecting.
        if (!ReceiverMatches(receiver, allRows, native, pair)) { Note(method, "receiver"); return false; }
        // The register stored by each native instruction must trace back to the ISIL value it
        // claims to store.
        if (!SourceMatches(method, native, pair, native[pair].Op1Register, source)) { Note(method, "first-source"); return false; }
        if (!SourceMatches(method, native, pair + 1, native[pair + 1].Op1Register, outputLocal)) { Note(method, "second-source"); return false; }
        var setter = prove(left.Field, right.Field);
        if (setter == null) { Note(method, "metadata-setter"); return false; }

        // The receiver becomes the call target, and source and outputLocal become the two
        // arguments in store order, matching the setter's dl and r8b layout.
        first.OpCode = OpCode.CallVoid;
        first.Operands = [setter, receiver, source, outputLocal];
        second.OpCode = OpCode.Nop;
        second.Operands.Clear();
        Note(method, "accepted");
        return true;
    }

    private static bool IsBool(TypeAnalysisContext? type) => type?.FullName == "System.Boolean" && type.Definition != null && type.OverrideAttributes == null;

    /// <summary>
    /// Returns the single owner method whose native code stores its two bool arguments at a's and
    /// b's offsets, or null if the layout is doubtful or no method, or more than one, matches.
    /// </summary>
    internal static MethodAnalysisContext? FindSetter(MethodAnalysisContext site, FieldAnalysisContext a, FieldAnalysisContext b)
    {
        var owner = a.DeclaringType;
        // A field counts only if its metadata is unmodified, it is private, instance and bool, and
        // it is the unique own field at its offset.
        bool Original(FieldAnalysisContext f) => f.BackingData != null && f.OverrideAttributes == null && f.OverrideOffset == null && f.OverrideFieldType == null && !f.IsStatic &&
            f.Visibility == System.Reflection.FieldAttributes.Private && IsBool(f.DefaultFieldType) && GuardedReferenceFieldRecovery.HasUniqueOwnField(owner, f, f.Offset);
        // Offsets below 16 are rejected, as are equal offsets and offsets at or past the owner's
        // instance size.
        if (owner.Definition == null || owner.IsValueType || owner is Model.Contexts.GenericInstanceTypeAnalysisContext or Model.Contexts.WrappedTypeAnalysisContext or Model.Contexts.GenericParameterTypeAnalysisContext ||
            owner.HasAnyGenericParameters() || owner.GenericParameters.Count != 0 || owner.OverrideAttributes != null || owner.OverrideBaseType != null || !ReferenceEquals(owner, b.DeclaringType) ||
            !Original(a) || !Original(b) || a.Offset < 16 || b.Offset < 16 || a.Offset == b.Offset || owner.InstanceSize is not { } layoutSize || a.Offset >= layoutSize || b.Offset >= layoutSize)
            return null;

        // Checks every instance field up the base chain for overlap with a or b; a modified type
        // or field anywhere in the chain aborts.
        for (var type = owner; type != null; type = type.BaseType)
        {
            if (type.Definition == null || type.OverrideBaseType != null || type.OverrideAttributes != null)
                return null;
            foreach (var field in type.Fields.Where(f => !f.IsStatic))
            {
                if (ReferenceEquals(field, a) || ReferenceEquals(field, b))
                    continue;
                if (field.BackingData == null || field.OverrideOffset != null || field.OverrideFieldType != null || field.OverrideAttributes != null)
                    return null;
                // Value types use their exact size; every other field is counted as 8 bytes.
                var size = field.DefaultFieldType.IsValueType ? Analysis.HiddenReturnBufferRecovery.GetExactReturnSize(field.DefaultFieldType) : 8;
                // Because a and b are single bytes, only a field starting at or before them can
                // cover them. For example, a 4-byte field at 16 covers a bool at 18, since 18
                // minus 16 is 2, which is less than 4.
                if (size <= 0 || field.Offset <= a.Offset && a.Offset - field.Offset < size || field.Offset <= b.Offset && b.Offset - field.Offset < size)
                    return null;
            }
        }

        for (var type = owner; type != null; type = type.DeclaringType)
        {
            // Masking with 7 gives the visibility bits: a top-level type must be Public (1) and
            // each nested type NestedPublic (2), so the setter is reachable from outside.
            if (type.OverrideAttributes != null || (((int)type.DefaultAttributes & 7) != (type.DeclaringType == null ? 1 : 2))) return null;
        }

        MethodAnalysisContext? match = null;
        foreach (var method in owner.Methods)
        {
            // Candidates are public, non-virtual, non-generic instance methods with two unmodified
            // bool parameters whose native pointer matches their definition.
            if (method.Definition is { } definition && method.OverrideAttributes == null && method.OverrideImplAttributes == null && method.OverrideReturnType == null &&
                !method.IsStatic && !method.IsAbstract && method.GenericParameters.Count == 0 && AllowedMethodAttributes(method.DefaultAttributes, method.DefaultImplAttributes) && method.ReturnType.FullName == "System.Void" &&
                method.Parameters.Count == 2 && !method.Parameters.Any(p => p.Definition == null || p.OverrideAttributes != null || p.OverrideParameterType != null || !IsBool(p.DefaultParameterType)) && ReferenceEquals(method.DeclaringType, owner) && definition.MethodPointer != 0 &&
                method.UnderlyingPointer == definition.MethodPointer)
            {
                // 24 bytes is enough for the two stores and the ret that MatchNative decodes.
                var native = new byte[24];
                var bounded = true;
                for (var i = 0; i < native.Length; i++)
                {
                    // Each byte is mapped separately, and an unmapped address skips the candidate
                    // rather than failing the search.
                    if (!site.AppContext.Binary.TryMapVirtualAddressToRaw(method.UnderlyingPointer + (ulong)i, out var raw) || raw < 0 || raw >= site.AppContext.Binary.RawLength) { bounded = false; break; }
                    native[i] = site.AppContext.Binary.GetByteAtRawAddress((ulong)raw);
                }
                if (bounded && MatchNative(native, a.Offset, b.Offset))
                {
                    // A second matching method makes the choice ambiguous, so no setter is
                    // returned.
                    if (match != null) return null;
                    match = method;
                }
            }
        }
        return match;
    }

    /// <summary>
    /// Accepts only public methods with no implementation flags that are not static, virtual,
    /// abstract, runtime-special or P/Invoke.
    /// </summary>
    internal static bool AllowedMethodAttributes(System.Reflection.MethodAttributes attributes, System.Reflection.MethodImplAttributes implementation) =>
        implementation == 0 && (attributes & System.Reflection.MethodAttributes.MemberAccessMask) == System.Reflection.MethodAttributes.Public &&
        (attributes & (System.Reflection.MethodAttributes.Static | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Abstract | System.Reflection.MethodAttributes.RTSpecialName | System.Reflection.MethodAttributes.PinvokeImpl)) == 0;

    /// <summary>
    /// Trace result for a value that comes straight from an entry register.
    /// </summary>
    private sealed record Entry(Iced.Intel.Register Register);
    /// <summary>
    /// Trace result for a value loaded from Base plus Offset, with NextIP giving the instruction
    /// after the load.
    /// </summary>
    private sealed record Load(Iced.Intel.Register Base, long Offset, ulong NextIP);
    /// <summary>
    /// Rejects invalid decodes and any lock, rep, repne or segment-override prefix.
    /// </summary>
    private static bool Clean(Iced.Intel.Instruction n) => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Iced.Intel.Register.None;
    /// <summary>
    /// Accepts only an 8-bit register store to a 64-bit general base register, with no index, whose
    /// displacement equals the field offset. Excluding RIP makes the displacement independent of
    /// the instruction's address.
    /// </summary>
    private static bool Store(Iced.Intel.Instruction n, int offset) => Clean(n) && n.Code == Iced.Intel.Code.Mov_rm8_r8 && n.Op0Kind == Iced.Intel.OpKind.Memory && n.Op1Kind == Iced.Intel.OpKind.Register &&
        n.MemoryBase is not (Iced.Intel.Register.None or Iced.Intel.Register.RSP or Iced.Intel.Register.RIP) && Iced.Intel.RegisterExtensions.GetSize(n.MemoryBase) == 8 && n.MemoryIndex == Iced.Intel.Register.None && n.MemoryDisplacement64 == (ulong)offset;
    /// <summary>
    /// Two stores through the same base, back to back, to distinct offsets of at least 16.
    /// </summary>
    internal static bool MatchCaller(Iced.Intel.Instruction a, Iced.Intel.Instruction b, int firstOffset, int secondOffset) => firstOffset >= 16 && secondOffset >= 16 && firstOffset != secondOffset && Store(a, firstOffset) && Store(b, secondOffset) &&
        a.NextIP == b.IP && a.MemoryBase == b.MemoryBase;
    internal static bool MatchNative(byte[] bytes, int firstOffset, int secondOffset)
    {
        // The base address 0x1000 is arbitrary, because Store rejects RIP-relative forms and only
        // relative layout matters.
        var n = Utils.X86Utils.Disassemble(bytes, 0x1000, false).Take(3).ToArray();
        // Under the Windows x64 convention this is receiver in rcx, the first bool in dl and the
        // second in r8b, followed directly by ret.
        return n.Length == 3 && MatchCaller(n[0], n[1], firstOffset, secondOffset) && n[0].MemoryBase == Iced.Intel.Register.RCX && n[0].Op1Register == Iced.Intel.Register.DL &&
            n[1].Op1Register == Iced.Intel.Register.R8L && Clean(n[2]) && n[2].Code == Iced.Intel.Code.Retnq;
    }

    /// <summary>
    /// Traces register backward from native[before] and checks that its origin matches source,
    /// either as an entry register for a local or as a field load for a field reference.
    /// </summary>
    internal static bool SourceMatches(MethodAnalysisContext method, Iced.Intel.Instruction[] native, int before, Iced.Intel.Register register, object source)
    {
        var origin = Trace(native, before, register, 0, false);
        if (source is LocalVariable { } local) return origin is Entry entry && EntryMatches(method, entry.Register, local);
        // A field source must come from a load that ends right before the store and reads an
        // unmodified bool instance field at its declared offset. Its base register must then match
        // the local holding the object.
        if (source is FieldReference { Parent: null, Local: { } field, Access: (_, 1) } fieldReference && origin is Load { Offset: long sourceOffset, Base: var sourceBase, NextIP: var sourceNext } &&
            sourceOffset == fieldReference.Offset && fieldReference.Field.BackingData != null && !fieldReference.Field.IsStatic && fieldReference.Field.OverrideOffset == null && fieldReference.Field.OverrideAttributes == null && fieldReference.Field.OverrideFieldType == null &&
            fieldReference.Field.Offset == fieldReference.Offset && IsBool(fieldReference.Field.DefaultFieldType) && ReferenceEquals(field.Type, fieldReference.Field.DeclaringType) && fieldReference.Field.DeclaringType.Definition != null && fieldReference.Field.DeclaringType.OverrideAttributes == null && fieldReference.Field.DeclaringType.OverrideBaseType == null && !fieldReference.Field.DeclaringType.HasAnyGenericParameters() &&
            GuardedReferenceFieldRecovery.HasUniqueOwnField(fieldReference.Field.DeclaringType, fieldReference.Field, fieldReference.Offset) && sourceNext == native[before].IP) return EntryMatches(method, sourceBase, field);
        return false;
    }
    private static bool EntryMatches(MethodAnalysisContext method, Iced.Intel.Register register, LocalVariable local)
    {
        // this is passed in rcx and must have the method's declaring type.
        if (local.IsThis) return register == Iced.Intel.Register.RCX && ReferenceEquals(local.Type, method.DeclaringType);
        if (local.ParameterIndex < 0 || local.ParameterIndex >= method.Parameters.Count) return false;
        var parameter = method.Parameters[local.ParameterIndex];
        // With this in rcx, bool parameters 0, 1 and 2 arrive in rdx, r8 and r9; any later
        // parameter maps to None and never matches.
        return parameter.Definition != null && parameter.OverrideParameterType == null && parameter.OverrideAttributes == null && IsBool(parameter.DefaultParameterType) &&
            IsBool(local.Type) && register == (local.ParameterIndex switch { 0 => Iced.Intel.Register.RDX, 1 => Iced.Intel.Register.R8, 2 => Iced.Intel.Register.R9, _ => Iced.Intel.Register.None });
    }
}
