// Stand-in for the engine's IL2CPP player build: by-reference types (`ref int`). Like arrays they have no type
// definition: a use of `ref T` is T's Il2CppType entry with the byref bit set.

using System.Reflection;

namespace PlayerBuild;

public sealed partial class GameType
{
    private GameType? _byRefType;

    /// <summary>For `ref T`: T; null otherwise.</summary>
    public GameType? ByRefElementType { get; private init; }

    /// <summary>`ref T`, e.g. a parameter type; the same object on every call.</summary>
    public GameType MakeByRefType()
        => _byRefType ??= new GameType(Assembly, Namespace, Name + "&", Attributes, BaseType) { ByRefElementType = this };
}

internal static class GameByRefs
{
    /// <summary>System.Threading.Interlocked with the `Add` and `CompareExchange` overloads of int and long and `CompareExchange&lt;T&gt;` (no method bodies).</summary>
    internal static void AddInterlocked(CorlibTypes corlib)
    {
        var interlocked = corlib.Assembly.AddType("System.Threading", "Interlocked",
            TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit, corlib.Object);
        foreach (var type in new[] { corlib.Int32, corlib.Int64 })
            interlocked.AddMethod("Add", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, type,
                [("location1", type.MakeByRefType()), ("value", type)]);
        foreach (var type in new[] { corlib.Int32, corlib.Int64 })
            interlocked.AddMethod("CompareExchange", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, type,
                [("location1", type.MakeByRefType()), ("value", type), ("comparand", type)]);
        interlocked.AddGenericMethod("CompareExchange", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, ["T"],
            t => (t[0], [("location1", t[0].MakeByRefType()), ("value", t[0]), ("comparand", t[0])]),
            GenericParameterAttributes.ReferenceTypeConstraint);
    }
}
