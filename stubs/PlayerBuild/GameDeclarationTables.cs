// Stand-in for the engine's IL2CPP player build: the metadata tables of the declarations beyond fields and methods
// (GameDeclarations): nestedTypes (TypeDefinitionIndex runs), interfaces (TypeIndex runs), interfaceOffsets
// (interface TypeIndex, first vtable slot), properties and events (accessors as method indices relative to the
// declaring type's methodStart, tokens 0x17/0x14 with rids counted per image), and field default values
// and parameter default values (fieldDefaultValues / parameterDefaultValues rows with the constant's TypeIndex and an offset into fieldAndParameterDefaultValueData).
// Default value data, v29+: bool/I1/U1 1 byte, char/I2/U2 2 bytes, I4/U4 compressed, I8/U8/R8 8 bytes, R4 4
// bytes, strings a compressed int32 length then UTF-8; a null constant has dataIndex -1.

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.Metadata;

namespace PlayerBuild;

internal sealed class GameDeclarationTables
{
    private static readonly ConditionalWeakTable<GameLayout, GameDeclarationTables> Laid = new();

    private readonly GameLayout _layout;
    private readonly MemoryStream _defaultValueData = new();

    private GameDeclarationTables(GameLayout layout)
    {
        _layout = layout;
        // The interface uses get their Il2CppType entries now, before the binary writes the type table.
        foreach (var type in layout.TypeDefinitions)
        {
            foreach (var implemented in type.Interfaces)
                layout.GetTypeIndex(implemented, 0);
            foreach (var declared in type.Events)
                layout.GetTypeIndex(declared.HandlerType, (ushort)declared.Attributes);
        }
    }

    public List<int> NestedTypes { get; } = [];
    public List<int> Interfaces { get; } = [];
    public List<MetadataLayout.InterfaceOffsetPair> InterfaceOffsets { get; } = [];
    public List<MetadataLayout.PropertyDefinition> Properties { get; } = [];
    public List<MetadataLayout.EventDefinition> Events { get; } = [];
    public List<MetadataLayout.DefaultValue> FieldDefaultValues { get; } = [];

    /// <summary>The parameterDefaultValues rows (owner: the global parameter index).</summary>
    public MetadataLayout.DefaultValue[] ParameterDefaultValues() => _layout.Parameters
        .Select((entry, index) => (entry.Parameter, index)).Where(p => p.Parameter.DefaultValue != null)
        .Select(p => DefaultValue(p.index, p.Parameter.Type, p.Parameter.DefaultValue, $"parameter {p.Parameter.Name}")).ToArray();
    public byte[] DefaultValueData => _defaultValueData.ToArray();

    internal static GameDeclarationTables Of(GameLayout layout) => Laid.GetValue(layout, l => new GameDeclarationTables(l));

    /// <summary>Appends <paramref name="type"/>'s rows to the tables and sets its runs (and its enum's underlying type) in <paramref name="definition"/>.</summary>
    public void Fill(GameType type, ref MetadataLayout.TypeDefinition definition, Func<string, int> addString, ref uint propertyRid, ref uint eventRid)
    {
        var layout = _layout;
        if (type.DeclaringType is { } declaring)
            definition.declaringTypeIndex = layout.ByvalTypeIndex[declaring];
        if (type.IsEnum && type.Fields.FirstOrDefault(f => !f.IsStatic) is { } value)
            definition.elementTypeIndex = layout.ByvalTypeIndex[value.FieldType];

        (definition.nestedTypesStart, definition.nested_type_count) = Run(NestedTypes, type.NestedTypes.Select(n => layout.TypeDefinitionIndex[n]));
        (definition.interfacesStart, definition.interfaces_count) = Run(Interfaces, type.Interfaces.Select(i => layout.GetTypeIndex(i, 0)));
        (definition.interfaceOffsetsStart, definition.interface_offsets_count) = Run(InterfaceOffsets, GameVirtuals.InterfaceOffsets(type)
            .Select(o => new MetadataLayout.InterfaceOffsetPair { interfaceTypeIndex = layout.GetTypeIndex(o.Interface, 0), offset = o.Offset }));

        int Relative(GameMethod? method) => method == null ? -1 : layout.MethodIndex[method] - layout.MethodStart[type];
        var properties = new List<MetadataLayout.PropertyDefinition>();
        foreach (var property in type.Properties)
            properties.Add(new MetadataLayout.PropertyDefinition
            {
                nameIndex = addString(property.Name), get = Relative(property.Getter), set = Relative(property.Setter),
                attrs = (uint)property.Attributes, token = 0x17000000u | ++propertyRid,
            });
        (definition.propertyStart, definition.property_count) = Run(Properties, properties);
        var events = new List<MetadataLayout.EventDefinition>();
        foreach (var declared in type.Events)
            events.Add(new MetadataLayout.EventDefinition
            {
                nameIndex = addString(declared.Name), typeIndex = layout.GetTypeIndex(declared.HandlerType, (ushort)declared.Attributes),
                add = Relative(declared.Adder), remove = Relative(declared.Remover), raise = -1, token = 0x14000000u | ++eventRid,
            });
        (definition.eventStart, definition.event_count) = Run(Events, events);

        foreach (var field in type.Fields.Where(f => (f.Attributes & FieldAttributes.HasDefault) != 0))
            FieldDefaultValues.Add(DefaultValue(_layout.Fields.IndexOf(field), field.FieldType, field.DefaultValue, $"{field.DeclaringType}.{field.Name}"));
    }

    private static (int Start, ushort Count) Run<T>(List<T> table, IEnumerable<T> rows)
    {
        var start = table.Count;
        table.AddRange(rows);
        return table.Count == start ? (-1, (ushort)0) : (start, (ushort)(table.Count - start));
    }

    /// <summary>The default value row of a constant field or parameter: an enum's constant has the enum's underlying type.</summary>
    private MetadataLayout.DefaultValue DefaultValue(int owner, GameType type, object? constant, string what)
    {
        var constantType = type.IsEnum ? type.Fields.First(f => !f.IsStatic).FieldType : type;
        var row = new MetadataLayout.DefaultValue
        {
            ownerIndex = owner, typeIndex = _layout.ByvalTypeIndex[constantType], dataIndex = -1,
        };
        if (constant is not { } value)
            return row;
        row.dataIndex = (int)_defaultValueData.Length;
        var writer = new BinaryWriter(_defaultValueData);
        switch (constantType.ElementType)
        {
            case Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN: writer.Write(Convert.ToBoolean(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I1: writer.Write(Convert.ToSByte(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U1: writer.Write(Convert.ToByte(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_CHAR: writer.Write((ushort)Convert.ToChar(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I2: writer.Write(Convert.ToInt16(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U2: writer.Write(Convert.ToUInt16(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I4: WriteCompressed(writer, EncodeSigned(Convert.ToInt32(value))); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U4: WriteCompressed(writer, Convert.ToUInt32(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_I8: writer.Write(Convert.ToInt64(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_U8: writer.Write(Convert.ToUInt64(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R4: writer.Write(Convert.ToSingle(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_R8: writer.Write(Convert.ToDouble(value)); break;
            case Il2CppTypeEnum.IL2CPP_TYPE_STRING:
                var utf8 = Encoding.UTF8.GetBytes((string)value);
                WriteCompressed(writer, EncodeSigned(utf8.Length));
                writer.Write(utf8);
                break;
            default:
                throw new ArgumentException($"{what}: no constant of type {constantType}");
        }
        return row;
    }

    // Signed: the magnitude shifted left, the sign in bit 0 (negative n as ((-n - 1) << 1) | 1); int.MinValue is all ones.
    private static uint EncodeSigned(int value)
        => value == int.MinValue ? uint.MaxValue : value >= 0 ? (uint)value << 1 : ((uint)(-(value + 1)) << 1) | 1;

    // 1 byte below 0x80, 2 bytes (10xxxxxx) below 0x4000, 4 bytes (110xxxxx) below 0x20000000, else 0xF0 + 4 bytes LE.
    private static void WriteCompressed(BinaryWriter writer, uint value)
    {
        if (value < 0x80)
            writer.Write((byte)value);
        else if (value < 0x4000)
            writer.Write([(byte)(0x80 | (value >> 8)), (byte)value]);
        else if (value < 0x20000000)
            writer.Write([(byte)(0xC0 | (value >> 24)), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
        else
        {
            writer.Write((byte)0xF0);
            writer.Write(value);
        }
    }
}
