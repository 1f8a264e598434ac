/*
 * Looks in a static method's body for calls made through a vtable slot of a field of the first
 * parameter, and returns the set produced by the inner Find overload. If the method's shape,
 * return layout or receiver type fails any check, the result is an empty set. Otherwise two
 * callbacks are passed on: one turns a field offset into a 1-based field id, and the other accepts
 * an id and slot only if the slot resolves to a suitable virtual method. Both callbacks share the
 * types dictionary, so the slot check passes only for ids the offset callback has already handed
 * out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;

namespace Cpp2IL.Core.Utils
{
    /// <summary>
    /// Recognises, in a non-generic static method that returns an oversized structure and takes a plain
    /// reference receiver, the calls that dispatch through a vtable slot of one of the receiver's
    /// reference fields. The dispatched method must be a parameterless, non-generic virtual method
    /// returning a plain reference type.
    /// </summary>
    internal static partial class NativeManagedVirtualEntryProof
    {
        internal static HashSet<ulong> Find(
            MethodAnalysisContext method,
            IReadOnlyList<Instruction> body,
            System.Func<ulong, bool> entry,
            System.Func<ulong, bool> noReturn)
        {
            // Every condition is a rejection; the last one also binds vtableOffset, so the body
            // below runs only when the metadata version defines it.
            if (method.Definition is null || method is ConcreteGenericMethodAnalysisContext || !method.IsStatic
                || method.IsAbstract || method.GenericParameters.Count != 0 || method.OverrideAttributes is not null
                || method.OverrideImplAttributes is not null || method.OverrideReturnType is not null
                || (method.DefaultAttributes & MethodAttributes.PinvokeImpl) != 0 || method.DeclaringType.Definition is null
                || GenericInstantiation.HasAnyGenericParameters(method.DeclaringType)
                || method.DeclaringType.OverrideAttributes is not null
                || method.DeclaringType.OverrideBaseType is not null || method.Parameters.Count == 0
                || method.Definition.parameterCount != method.Parameters.Count
                || method.Parameters.Any(p => p.Definition is null || p.OverrideAttributes is not null
                    || p.OverrideParameterType is not null)
                || !OriginalLeadingLayout(method.DefaultReturnType)
                || !X64CallingConventionResolver.IsReturningAnOversizedStructure(method)
                || X64CallingConventionResolver.UsesGenericReturnBuffer(method)
                || !PlainReference(method.Parameters[0].DefaultParameterType)
                || Il2CppClassUsefulOffsets.GetVtableOffset(method.AppContext.MetadataVersion, false)
                    is not { } vtableOffset)
                return new();
            var receiverType = method.Parameters[0].DefaultParameterType;

            // A field's identity is its 1-based index in the receiver type; the type of each
            // identified field is kept for the slot check.
            var types = new Dictionary<int, TypeAnalysisContext>();
            // An offset shared by several instance fields is treated like an offset with no field:
            // both return null.
            return Find(body, vtableOffset, offset =>
            {
                var fields = receiverType.Fields
                    .Where(f => !f.IsStatic && f.DefaultOffset == offset).ToArray();
                if (fields.Length != 1)
                    return null;
                var f = fields[0];
                if (f.BackingData is null || f.DeclaringType != receiverType || f.OverrideAttributes is not null
                    || f.OverrideOffset is not null || f.OverrideFieldType is not null
                    || !PlainReference(f.DefaultFieldType))
                    return null;
                // IndexOf runs over all fields, static ones included, so the third entry in Fields
                // gets id 3, and id 0 is never produced.
                var id = receiverType.Fields.IndexOf(f) + 1;
                types[id] = f.DefaultFieldType;
                return id;
            }, (id, slot) =>
            {
                // An id never recorded above fails, and so does a slot outside the field type's
                // vtable, including any negative slot.
                if (!types.TryGetValue(id, out var type) || type.Definition?.VTable is not { } table
                    || slot < 0 || slot >= table.Length)
                    return false;
                // The resolved method's own VTableSlot must equal the slot used to find it, which
                // rules out table entries that point to a method registered under another slot.
                var target = method.AppContext.ResolveContextForMethod(table[slot]);

                return target is not null && target.Definition is not null && !target.IsStatic && target.IsVirtual
                    && target is not ConcreteGenericMethodAnalysisContext
                    && target.GenericParameters.Count == 0 && target.OverrideAttributes is null
                    && target.OverrideImplAttributes is null && target.OverrideReturnType is null
                    && target.Parameters.Count == 0 && target.Definition.parameterCount == 0
                    && target.VTableSlot == slot
                    && PlainReference(target.DeclaringType) && PlainReference(target.DefaultReturnType)
                    && (target.DefaultAttributes & MethodAttributes.PinvokeImpl) == 0;
            }, entry, noReturn);
        }

        /// <summary>
        /// These are the general-purpose registers that the Microsoft x64 calling convention treats
        /// as volatile across calls.
        /// </summary>
        private static readonly Register[] Volatile =
        [
            Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11
        ];

        /// <summary>Whether the native reference slice recovery finds a reference field in the type.</summary>
        internal static bool OriginalLeadingLayout(TypeAnalysisContext type)
            => NativeReferenceSliceRecovery.ReferenceField(type) is not null;

        /// <summary>
        /// Rejects value types, interfaces, open or instantiated generics, wrapped types, the fully
        /// shared generic placeholder type and any type with overridden attributes or base type.
        /// </summary>
        private static bool PlainReference(TypeAnalysisContext type) => type.Definition is not null && !type.IsValueType
            && !type.IsInterface && !GenericInstantiation.HasAnyGenericParameters(type)
            && type is not WrappedTypeAnalysisContext and not GenericInstanceTypeAnalysisContext
            && !(type is { Namespace: "Unity.IL2CPP.Metadata", Name: "__Il2CppFullySharedGenericType" })
            && type.OverrideAttributes is null && type.OverrideBaseType is null;

        /// <summary>
        /// Slot defaults to -1, a value the slot callback above always rejects because it requires
        /// slot &gt;= 0.
        /// </summary>
        private readonly record struct Value(int Kind, int Type, ulong Origin, int Slot = -1);
    }
}
