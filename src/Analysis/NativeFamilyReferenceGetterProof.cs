/*
 * Finds a protected property getter whose native body only loads a reference field of this at a
 * given offset. Find proves that the receiver's type tower is non-generic and unmodified, and that
 * exactly one instance field sits at that offset. It also proves that exactly one qualifying
 * getter of that field's type exists. Native reads the getter's first bytes from the image and
 * Match decodes them, so the check needs only a fixed header.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using Reflection = System.Reflection;

namespace Cpp2IL.Core.Analysis;

internal static class NativeFamilyReferenceGetterProof
{
    internal static GuardedReferenceFieldRecovery.Read Find(MethodAnalysisContext site,LocalVariable receiver,long offset)
    {
        // Only a read through this of the enclosing type on x64 PE qualifies. Offsets under 16 or
        // beyond int range are rejected, which keeps the later int cast and offset + 8 from
        // overflowing.
        if (!receiver.IsThis || !ReferenceEquals(receiver.Type,site.DeclaringType) || site.IsStatic
            || site.AppContext.InstructionSet is not X86InstructionSet
            || site.AppContext.Binary is not PE { is32Bit: false } || offset is < 16 or > int.MaxValue)
            return null;

        List<FieldAnalysisContext> fields = [];
        HashSet<TypeAnalysisContext> visitedTypes = [];
        // Walks from the receiver up through every base, gathering instance fields at the offset.
        // A repeated type (a cycle), or any generic, value-type or overridden level, aborts the
        // search.
        for (TypeAnalysisContext cursor = receiver.Type; cursor != null; cursor = cursor.BaseType)
        {
            // Only the final receiver's closed shape is identity-proven.
            // Every base in its live tower remains an exclusivity guard.
            if (!visitedTypes.Add(cursor) || cursor.Definition == null || cursor.IsValueType
                || cursor.GenericParameters.Count != 0 || cursor.OverrideBaseType != null
                || cursor.OverrideAttributes != null)
                return null;
            fields.AddRange(cursor.Fields.Where(f => !f.IsStatic && f.Offset == offset));
        }

        // The walk must yield exactly one field, with backing data and no overrides, whose 8 bytes
        // fit in its type's instance size. At offset 0x18, an instance size of 0x20 passes and
        // 0x1C fails.
        if (fields.ToArray() is not [{ BackingData: not null } field]
            || !visitedTypes.Contains(field.DeclaringType)
            || !field.DeclaringType.Fields.Contains(field)
            || field.OverrideAttributes != null
            || field.OverrideOffset != null || field.OverrideFieldType != null
            || field.DeclaringType.InstanceSize is not { } typeSize
            || checked(offset + 8) > typeSize || !ClosedReference(field.FieldType))
            return null;

        MethodAnalysisContext getter = null;
        foreach (PropertyAnalysisContext property in field.DeclaringType.Properties)
        {
            // A getter qualifies only if it is non-static and parameterless, has Family access, is
            // not P/Invoke, and is not overridable (virtual needs Final or a sealed type). It must
            // also be declared on the field's type, registered at its own pointer, return the
            // field's type and have the exact native body.
            if (property.Definition == null || property.OverrideAttributes != null
                || property.OverridePropertyType != null
                || property.Getter is not { Definition: { } definition } candidate
                || candidate.IsStatic || candidate.IsAbstract
                || candidate.OverrideAttributes != null || candidate.OverrideReturnType != null
                || candidate.OverrideImplAttributes != null
                || candidate.Parameters.Count != 0 || candidate.GenericParameters.Count != 0
                || definition.parameterCount != 0
                || (candidate.DefaultAttributes & Reflection.MethodAttributes.MemberAccessMask) != Reflection.MethodAttributes.Family
                || candidate.DefaultAttributes.HasFlag(Reflection.MethodAttributes.PinvokeImpl)
                || (candidate.DefaultAttributes.HasFlag(Reflection.MethodAttributes.Virtual)
                    && !candidate.DefaultAttributes.HasFlag(Reflection.MethodAttributes.Final)
                    && !field.DeclaringType.DefaultAttributes.HasFlag(Reflection.TypeAttributes.Sealed))
                || !ReferenceEquals(candidate.DeclaringType,field.DeclaringType)
                || !field.DeclaringType.Methods.Contains(candidate)
                || definition.MethodPointer == 0uL
                || candidate.UnderlyingPointer != definition.MethodPointer
                || !ValueTypeStackBufferRecovery.SameSnapshotType(field.FieldType,candidate.ReturnType)
                || !site.AppContext.MethodsByAddress.TryGetValue(candidate.UnderlyingPointer,out var candidateMethods)
                || !candidateMethods.Contains(candidate) || !Native(candidate,(int)offset))
                continue;
            // A second qualifying getter makes the choice ambiguous, so nothing is returned.
            if (getter != null)
                return null;
            getter = candidate;
        }
        return getter == null ? null : new(field,getter);
    }

    internal static bool ClosedReference(TypeAnalysisContext type)
        => type.Definition != null && !type.IsValueType && type.GenericParameters.Count == 0
            && type.OverrideAttributes == null && type.OverrideBaseType == null;

    private static bool Native(MethodAnalysisContext method,int offset)
    {
        // Prefetch only the fixed header. The pure matcher owns exact two-instruction identity.
        Il2CppBinary pe = method.AppContext.Binary;
        // mov rax, [rcx+disp32] takes 7 bytes and ret takes 1, so 16 bytes cover the pattern. Each
        // byte is mapped separately, so one unmapped byte fails the check.
        byte[] bytes = new byte[16];
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!pe.TryMapVirtualAddressToRaw(method.UnderlyingPointer + (ulong)i, out long raw)
                || raw is < 0 || raw >= pe.RawLength)
                return false;
            bytes[i] = pe.GetByteAtRawAddress((ulong)raw);
        }
        return Match(bytes,offset);
    }

    internal static bool Match(byte[] bytes,int offset)
    {
        // The base 0x1000 is arbitrary because the load must be rcx-relative, so its displacement
        // doesn't depend on the IP. For offset 0x18 the accepted bytes decode as mov rax,
        // [rcx+18h] then ret, with no lock, rep or segment prefix.
        Instruction[] instructions = X86Utils.Disassemble(bytes,0x1000uL,false).Take(2).ToArray();
        return offset >= 16 && instructions is [
            { IsInvalid: false, HasLockPrefix: false, HasRepPrefix: false, HasRepnePrefix: false,
              SegmentPrefix: Register.None } load,
            { IsInvalid: false, HasLockPrefix: false, HasRepPrefix: false, HasRepnePrefix: false,
              SegmentPrefix: Register.None } ret]
            && load.Code == Code.Mov_r64_rm64 && load.Op0Register == Register.RAX
            && load.Op1Kind == OpKind.Memory && load.MemoryBase == Register.RCX
            && load.MemoryIndex == Register.None && (long)load.MemoryDisplacement64 == offset
            && ret.Code == Code.Retnq;
    }
}
