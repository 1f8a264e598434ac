// Stand-in for the engine's IL2CPP player build: single-dimensional array types (`int[]`). IL2CPP has no type
// definition for them: a use of `T[]` is an Il2CppType of kind SZARRAY whose data is the address of T's
// Il2CppType entry in the binary's type table.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace PlayerBuild;

public sealed partial class GameType
{
    private GameType? _arrayType;

    /// <summary>For `T[]`: T; null for type definitions.</summary>
    public GameType? ArrayElementType { get; private init; }

    /// <summary>`T[]` (derived from System.Array), e.g. a parameter type; the same object on every call.</summary>
    public GameType MakeArrayType()
        => _arrayType ??= new GameType(Assembly, Namespace, Name + "[]", TypeAttributes.Public | TypeAttributes.Sealed,
            Assembly.Game.Corlib.Array) { ArrayElementType = this };
}

internal static class GameArrays
{
    /// <summary>Points the data of every SZARRAY entry of the written type table at its element's entry.</summary>
    public static void LinkElementTypes(GameLayout layout, SectionBuffer rdata, List<SectionBuffer.Location> types)
    {
        for (var i = 0; i < layout.Types.Count; i++)
        {
            var (data, bits) = layout.Types[i];
            if ((Il2CppTypeEnum)(byte)(bits >> 16) == Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY)
                rdata.SetPointer<RegistrationLayout.Type>(types[i], nameof(RegistrationLayout.Type.data), types[(int)data]);
        }
    }
}
