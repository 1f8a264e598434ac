// Stand-in for the engine's IL2CPP player build: the numbering both output files share (type definition,
// method, field and parameter indices, metadata tokens, and the binary's Il2CppType table), as the engine
// assigns it: images own consecutive runs of type definitions, types own consecutive runs of methods and
// fields, and tokens count from 1 within each image.

using System.Reflection;
using LibCpp2IL.BinaryStructures;

namespace PlayerBuild;

internal sealed class GameLayout
{
    private readonly Dictionary<(ulong Data, uint Bits), int> _typeIndices = new();

    public GameLayout(GameBuilder game)
    {
        Game = game;
        foreach (var assembly in game.Assemblies)
        {
            var image = new ImageEntry(assembly, TypeDefinitions.Count);
            Images.Add(image);
            foreach (var type in assembly.Types)
            {
                TypeDefinitionIndex[type] = TypeDefinitions.Count;
                TypeTokens[type] = 0x02000000u | (uint)(TypeDefinitions.Count - image.TypeStart + 1);
                TypeDefinitions.Add(type);
            }
        }

        foreach (var type in TypeDefinitions)
            ByvalTypeIndex[type] = GetTypeIndex(type, 0);

        foreach (var image in Images)
        {
            uint methodRid = 0, fieldRid = 0, parameterRid = 0;
            foreach (var type in image.Assembly.Types)
            {
                FieldStart[type] = type.Fields.Count == 0 ? -1 : Fields.Count;
                foreach (var field in type.Fields)
                {
                    FieldTokens[field] = 0x04000000u | ++fieldRid;
                    FieldTypeIndex[field] = GetTypeIndex(field.FieldType, (ushort)field.Attributes);
                    Fields.Add(field);
                }

                MethodStart[type] = type.Methods.Count == 0 ? -1 : Methods.Count;
                foreach (var method in type.Methods)
                {
                    MethodIndex[method] = Methods.Count;
                    MethodTokens[method] = 0x06000000u | ++methodRid;
                    ReturnTypeIndex[method] = GetTypeIndex(method.ReturnType, 0);
                    ParameterStart[method] = method.Parameters.Count == 0 ? -1 : Parameters.Count;
                    foreach (var parameter in method.Parameters)
                        Parameters.Add(new ParameterEntry(parameter, 0x08000000u | ++parameterRid,
                            GetTypeIndex(parameter.Type, (ushort)parameter.RecordedAttributes)));
                    Methods.Add(method);
                }
            }
        }
    }

    public GameBuilder Game { get; }
    public List<ImageEntry> Images { get; } = [];
    public List<GameType> TypeDefinitions { get; } = [];
    public List<GameMethod> Methods { get; } = [];
    public List<GameField> Fields { get; } = [];
    public List<ParameterEntry> Parameters { get; } = [];

    /// <summary>The binary's Il2CppType table (metadataRegistration.types): data and packed bits of each entry.</summary>
    public List<(ulong Data, uint Bits)> Types { get; } = [];

    public Dictionary<GameType, int> TypeDefinitionIndex { get; } = new();
    public Dictionary<GameType, uint> TypeTokens { get; } = new();
    public Dictionary<GameType, int> ByvalTypeIndex { get; } = new();
    public Dictionary<GameType, int> FieldStart { get; } = new();
    public Dictionary<GameType, int> MethodStart { get; } = new();
    public Dictionary<GameField, uint> FieldTokens { get; } = new();
    public Dictionary<GameField, int> FieldTypeIndex { get; } = new();
    public Dictionary<GameMethod, int> MethodIndex { get; } = new();
    public Dictionary<GameMethod, uint> MethodTokens { get; } = new();
    public Dictionary<GameMethod, int> ReturnTypeIndex { get; } = new();
    public Dictionary<GameMethod, int> ParameterStart { get; } = new();

    /// <summary>
    /// The index of the Il2CppType for a use of <paramref name="type"/> with the given attributes (field or
    /// parameter attributes live in the type entry, so uses with other attributes get entries of their own).
    /// </summary>
    public int GetTypeIndex(GameType type, ushort attributes)
    {
        var byRef = type.ByRefElementType != null;
        type = type.ByRefElementType ?? type;
        // SZARRAY: the element's entry index here; the binary writer turns it into the entry's address.
        // VAR/MVAR: the generic parameter's index; GENERICINST: its genericClasses index, linked like SZARRAY.
        var data = type.ArrayElementType is { } element ? (ulong)GetTypeIndex(element, 0)
            : GameGenerics.Of(this).TypeData(type) ?? (ulong)(uint)TypeDefinitionIndex[type];
        var key = (data,
            RegistrationLayout.Type.MakeBits(attributes, type.ElementType, byRef, valueType: type.IsValueType));
        if (!_typeIndices.TryGetValue(key, out var index))
        {
            index = Types.Count;
            Types.Add(key);
            _typeIndices[key] = index;
        }
        return index;
    }

    internal sealed record ImageEntry(GameAssembly Assembly, int TypeStart);

    internal sealed record ParameterEntry(GameParameter Parameter, uint Token, int TypeIndex);
}
