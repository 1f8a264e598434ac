using System.Runtime.CompilerServices;
using AssetRipper.CIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeReferenceAggregateReturn
{
    // The image is read once per binary, not once per method: this runs for every strict value-type
    // method, and on a large binary the parse would otherwise be paid for all of them.
    private static readonly ConditionalWeakTable<Il2CppBinary, Image> Images = new();

    internal static int? Read(MethodAnalysisContext method)
    {
        if (method.OverrideReturnType != null || method.OverrideAttributes != null || method.OverrideImplAttributes != null || method.Parameters.Any(p => p.OverrideParameterType != null || p.OverrideAttributes != null) || Payload(method.ReturnType, method.AppContext.Binary.PointerSizeBytes) is null) return null;

        Instruction[]? arguments = NativeAggregateLaneConstantArgumentProof.Read(method, requireClosedEntries: false) ?? ReadLeaf(method);
        if (arguments is null) return null;
        Image image = Images.GetValue(method.AppContext.Binary, binary =>
        {
            byte[] bytes = binary.GetRawBinaryArray();
            return NativeBodyEquivalence.TryReadPeSections(bytes, out ulong imageBase, out List<NativeBodyEquivalence.ImageSection> sections) ? new(imageBase, sections) : new(0, []);
        });
        return NativeReferencePayloadFlow.Argument(arguments, (address, width) => width > 0 && address >= image.Base && image.Sections.Any(s => (s.Characteristics & 0xA0000000u) == 0x80000000u && address - image.Base >= s.Rva && address - image.Base - s.Rva < s.VirtualSize && (ulong)width <= s.VirtualSize - (address - image.Base - s.Rva)));
    }

    /// <summary>The one plain, layout-addressable reference field an aggregate return may read through, or null.</summary>
    internal static FieldAnalysisContext? Payload(TypeAnalysisContext type, int pointer)
    {
        if (pointer != 8 || !type.IsValueType || type.IsEnumType) return null;
        if (type is not GenericInstanceTypeAnalysisContext inline) return SingleReferenceComparisonRecovery.FindPayload(type, pointer);

        GenericFieldLayout.FieldPlacement payload;
        if (!GenericFieldLayout.TryGetInlineSizeAndAlignment(type, pointer, 0, false, out int widthSize, out _) || widthSize != pointer || GenericFieldLayout.Get(type) is not { WidthsAreStoodIn: false, Fields: [var field] } || field.Offset != 0 || field.Size != 8 || field.DefinitionField.BackingData is null || field.FieldType.IsValueType)
            return null;
        payload = field;
        if (payload.FieldType is ByRefTypeAnalysisContext or PointerTypeAnalysisContext || payload.FieldType.Type is Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR) return null;

        // The definition's declaring instantiation closes it, so its own unresolved parameters name
        // nothing here: `KeyValuePair<string, string>.key` must not be addressed as open `T6.key`.
        return new ConcreteGenericFieldAnalysisContext(payload.DefinitionField, inline);
    }

    private sealed record Image(ulong Base, List<NativeBodyEquivalence.ImageSection> Sections);
}
