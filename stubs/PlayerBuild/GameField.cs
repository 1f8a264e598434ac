// Stand-in for the engine's IL2CPP player build: one field of a described type.

using System.Reflection;

namespace PlayerBuild;

/// <summary>
/// A field. <see cref="Offset"/> is the offset IL2CPP records for it: instance fields count the 16-byte
/// object header, value types included (boxed layout); static fields are offsets into the class's static
/// data. When not given, the build lays the field out as the engine's C++ compiler would.
/// </summary>
public sealed class GameField
{
    internal GameField(GameType declaringType, string name, GameType fieldType, FieldAttributes attributes, int? offset)
    {
        DeclaringType = declaringType;
        Name = name;
        FieldType = fieldType;
        Attributes = attributes;
        RequestedOffset = offset;
    }

    public GameType DeclaringType { get; }
    public string Name { get; }
    public GameType FieldType { get; }
    public FieldAttributes Attributes { get; }
    public bool IsStatic => (Attributes & FieldAttributes.Static) != 0;

    internal int? RequestedOffset { get; }

    /// <summary>The constant of a field with <see cref="FieldAttributes.HasDefault"/> (enum literals, `const`), written to the metadata's default values.</summary>
    public object? DefaultValue { get; set; }

    /// <summary>The recorded offset (valid once the type's layout is computed, e.g. after <see cref="GameBuilder.Write"/>).</summary>
    public int Offset => DeclaringType.GetFieldOffset(this);
}
