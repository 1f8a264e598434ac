// Stand-in for the engine's IL2CPP player build: virtual method slots and each type's vtable, as the engine
// assigns them. A type's vtable starts as a copy of its base type's; a virtual method without NewSlot that
// matches a base slot's method (same name, return and parameter types) takes over that slot, every other
// virtual method opens a new slot at the end. The metadata records the slot in MethodDefinition.slot and the
// vtable as EncodedMethodIndex entries (MethodDef usages) in vtableMethods[vtableStart .. +vtable_count];
// at run time Il2CppClass ends in VirtualInvokeData vtable[] = { methodPtr, method } per slot.

using System.Reflection;
using LibCpp2IL;

namespace PlayerBuild;

/// <summary>
/// Vtable slots of virtual methods and the offsets compiled code reads them at.
/// </summary>
/// <example>
/// // A virtual call `receiver.Speak()` (receiver in rcx), as IL2CPP's VirtualActionInvoker0 compiles:
/// a.mov(rax, __qword_ptr[rcx]);                                  // klass
/// a.mov(rdx, __qword_ptr[rax + speak.VTableMethodInfoOffset()]); // vtable[slot].method
/// a.call(__qword_ptr[rax + speak.VTableMethodPointerOffset()]);   // vtable[slot].methodPtr
/// </example>
public static class GameVirtuals
{
    /// <summary>Byte offset of Il2CppClass.vtable (metadata v31, x64, with stack_slot_size; the same in v29).</summary>
    public const int ClassVTableOffset = 0x138;

    /// <summary>Bytes of one VirtualInvokeData (methodPtr, method).</summary>
    public const int VirtualInvokeDataSize = 16;

    /// <summary>The vtable slot of a virtual method, or 0xFFFF for a non-virtual one.</summary>
    public static ushort VTableSlot(this GameMethod method)
    {
        if ((method.Attributes & MethodAttributes.Virtual) == 0)
            return ushort.MaxValue;
        var slot = VTable(method.DeclaringType).IndexOf(method);
        return slot < 0 ? ushort.MaxValue : (ushort)slot;
    }

    /// <summary>Offset from the Il2CppClass of <c>vtable[slot].methodPtr</c>.</summary>
    public static int VTableMethodPointerOffset(this GameMethod method)
        => ClassVTableOffset + VirtualInvokeDataSize * CheckedSlot(method);

    /// <summary>Offset from the Il2CppClass of <c>vtable[slot].method</c> (the MethodInfo* passed as last argument).</summary>
    public static int VTableMethodInfoOffset(this GameMethod method) => method.VTableMethodPointerOffset() + 8;

    /// <summary>The vtable of <paramref name="type"/>: the method in each slot (base slots first).</summary>
    public static List<GameMethod> VTable(GameType type) => Layout(type).VTable;

    /// <summary>
    /// Where each interface's slots start in <paramref name="type"/>'s vtable (Il2CppClass.interfaceOffsets): an
    /// interface the type (or an interface it implements) names and its base does not implement gets a run of slots
    /// after the type's own, one per interface vtable slot, holding the type's implementation (the public virtual
    /// method of that name and signature, or the explicit "Namespace.IName.Method").
    /// </summary>
    public static List<(GameType Interface, int Offset)> InterfaceOffsets(GameType type) => Layout(type).Offsets;

    private static (List<GameMethod> VTable, List<(GameType Interface, int Offset)> Offsets) Layout(GameType type)
    {
        var (vtable, offsets) = type.BaseType is { } baseType ? Layout(baseType) : ([], []);
        foreach (var method in type.Methods)
        {
            if ((method.Attributes & MethodAttributes.Virtual) == 0)
                continue;
            var overridden = (method.Attributes & MethodAttributes.NewSlot) != 0 ? -1 : vtable.FindIndex(slot => SameSignature(slot, method));
            if (overridden >= 0)
                vtable[overridden] = method;
            else
                vtable.Add(method);
        }
        if (type.IsInterface)
            return (vtable, []);
        foreach (var implemented in type.Interfaces.SelectMany(i => InterfaceOffsets(i).Select(o => o.Interface).Prepend(i)))
        {
            if (offsets.Any(o => o.Interface == implemented))
                continue;
            offsets.Add((implemented, vtable.Count));
            foreach (var slot in VTable(implemented))
                vtable.Add(Implementation(type, implemented, slot) ?? slot);
        }
        return (vtable, offsets);
    }

    private static GameMethod? Implementation(GameType type, GameType implemented, GameMethod slot)
    {
        for (var current = type; current != null; current = current.BaseType)
            if (current.Methods.FirstOrDefault(m => (m.Attributes & MethodAttributes.Virtual) != 0
                    && (m.Name == implemented.FullName + "." + slot.Name || m.Name == slot.Name) && SameSignature(m, slot, byName: false)) is { } found)
                return found;
        return null;
    }

    /// <summary>The encoded vtableMethods entry of a method: a MethodDef usage.</summary>
    internal static uint Encode(GameLayout layout, GameMethod method)
        => ((uint)MetadataUsageType.MethodDef << 29) | ((uint)layout.MethodIndex[method] << 1) | 1;

    private static int CheckedSlot(GameMethod method) => method.VTableSlot() is var slot && slot != ushort.MaxValue
        ? slot
        : throw new ArgumentException($"{method.DeclaringType}.{method.Name} is not virtual", nameof(method));

    private static bool SameSignature(GameMethod a, GameMethod b, bool byName = true)
        => (!byName || a.Name == b.Name) && a.ReturnType == b.ReturnType
           && a.Parameters.Select(p => p.Type).SequenceEqual(b.Parameters.Select(p => p.Type));
}
