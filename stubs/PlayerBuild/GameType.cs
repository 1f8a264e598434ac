// Stand-in for the engine's IL2CPP player build: one type definition of a described game, with its fields,
// methods and the instance layout IL2CPP records for it.

using System.Reflection;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace PlayerBuild;

public sealed partial class GameType
{
    private readonly List<GameField> _fields = [];
    private readonly List<GameMethod> _methods = [];
    private uint? _instanceSize;
    private Dictionary<GameField, int>? _offsets;
    private uint _computedInstanceSize;
    private uint _staticFieldsSize;
    private int _alignment;

    internal GameType(GameAssembly assembly, string ns, string name, TypeAttributes attributes, GameType? baseType)
    {
        Assembly = assembly;
        Namespace = ns;
        Name = name;
        Attributes = attributes;
        BaseType = baseType;
    }

    public GameAssembly Assembly { get; }
    public string Namespace { get; }
    public string Name { get; }
    public string FullName => Namespace.Length == 0 ? Name : Namespace + "." + Name;
    public TypeAttributes Attributes { get; }
    public GameType? BaseType { get; }
    public IReadOnlyList<GameField> Fields => _fields;
    public IReadOnlyList<GameMethod> Methods => _methods;

    private bool IsCorlib => Assembly.IsCorlib && Namespace == "System";

    /// <summary>Structs and enums: types whose base is System.ValueType or System.Enum (System.Enum itself is a class).</summary>
    public bool IsValueType => BaseType is { IsCorlib: true, Name: "ValueType" or "Enum" } && !(IsCorlib && Name == "Enum");

    public bool IsEnum => BaseType is { IsCorlib: true, Name: "Enum" };

    /// <summary>The Il2CppType kind of this definition's own type: a primitive for the corlib primitives, else VALUETYPE or CLASS.</summary>
    public Il2CppTypeEnum ElementType
        => ArrayElementType != null ? Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
            : GenericElementType is { } generic ? generic
            : IsCorlib && Il2CppPrimitiveTypes.ByName.TryGetValue(Name, out var kind) ? kind
            : IsValueType ? Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE : Il2CppTypeEnum.IL2CPP_TYPE_CLASS;

    /// <summary>
    /// Instance size as IL2CPP records it (object header included; value types: boxed size). Computed from
    /// the fields unless set.
    /// </summary>
    public uint InstanceSize
    {
        get { EnsureLayout(); return _instanceSize ?? _computedInstanceSize; }
        set => _instanceSize = value;
    }

    /// <summary>Bytes of static field data.</summary>
    public uint StaticFieldsSize { get { EnsureLayout(); return _staticFieldsSize; } }

    public GameField AddField(string name, GameType type, FieldAttributes attributes, int? offset = null)
    {
        var field = new GameField(this, name, type, attributes, offset);
        _fields.Add(field);
        _offsets = null;
        return field;
    }

    /// <summary>Adds a method; <paramref name="code"/> writes its native body (null: no method pointer).</summary>
    public GameMethod AddMethod(string name, MethodAttributes attributes, GameType returnType,
        GameParameter[]? parameters = null, Action<Assembler>? code = null)
    {
        var method = new GameMethod(this, name, attributes, returnType, parameters ?? [], code);
        _methods.Add(method);
        return method;
    }

    public override string ToString() => FullName;

    internal int GetFieldOffset(GameField field)
    {
        EnsureLayout();
        return _offsets![field];
    }

    // ----- layout as the engine's C++ compiler makes it (x64) ------------------------------------------

    private const int ObjectHeaderSize = 0x10;

    /// <summary>Bytes a field of this type takes inside an object or struct, and their alignment.</summary>
    private (int Size, int Alignment) SlotSize()
    {
        switch (ElementType)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1:
                return (1, 1);
            case Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2:
                return (2, 2);
            case Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or Il2CppTypeEnum.IL2CPP_TYPE_R4:
                return (4, 4);
            case Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or Il2CppTypeEnum.IL2CPP_TYPE_R8
                or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U:
                return (8, 8);
        }

        if (!IsValueType)
            return (8, 8);
        if (GenericTypeDefinition is { } definition)
        {
            // A generic struct instance: its definition's instance fields, each type parameter its argument.
            var (cursor, alignment) = (0, 1);
            foreach (var field in definition._fields.Where(f => !f.IsStatic && (f.Attributes & FieldAttributes.Literal) == 0))
            {
                var type = field.FieldType.GenericParameterOwner == definition ? GenericArguments[field.FieldType.GenericParameterPosition] : field.FieldType;
                var (size, fieldAlignment) = type.SlotSize();
                cursor = Align(cursor, fieldAlignment) + size;
                alignment = Math.Max(alignment, fieldAlignment);
            }
            return (Math.Max(1, Align(cursor, alignment)), alignment);
        }
        EnsureLayout();
        return ((int)InstanceSize - ObjectHeaderSize, _alignment);
    }

    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    private void EnsureLayout()
    {
        if (_offsets != null)
            return;
        var offsets = new Dictionary<GameField, int>();

        // Reference types start after the base class (MSVC never reuses its tail padding); value types
        // after the object header of their boxed form.
        var alignment = 1;
        var cursor = ObjectHeaderSize;
        if (!IsValueType && BaseType != null)
            cursor = (int)BaseType.InstanceSize;
        var staticCursor = 0;

        foreach (var field in _fields)
        {
            if ((field.Attributes & FieldAttributes.Literal) != 0)
            {
                offsets[field] = 0;
                continue;
            }

            var (size, fieldAlignment) = field.FieldType.SlotSize();
            if (field.IsStatic)
            {
                var at = field.RequestedOffset ?? Align(staticCursor, fieldAlignment);
                offsets[field] = at;
                staticCursor = Math.Max(staticCursor, at + size);
            }
            else
            {
                var at = field.RequestedOffset ?? Align(cursor, fieldAlignment);
                offsets[field] = at;
                cursor = Math.Max(cursor, at + size);
                alignment = Math.Max(alignment, fieldAlignment);
            }
        }

        _alignment = alignment;
        if (IsValueType)
            _computedInstanceSize = (uint)(ObjectHeaderSize + Math.Max(1, Align(cursor - ObjectHeaderSize, alignment)));
        else
            _computedInstanceSize = (uint)Align(cursor, Math.Max(8, alignment));
        _staticFieldsSize = (uint)Align(staticCursor, 8);
        _offsets = offsets;
    }
}
