// Stand-in for the engine's IL2CPP player build: writes GameAssembly.dll, a PE32+ for AMD64 built with
// AsmResolver.PE: .text (the runtime exports' bodies, every method's code and the helper functions), .data (the
// game's globals and metadata-usage slots, when there are any: GameGlobal, GameUsages), .rdata (module names, the
// Il2CppType table, field offsets, type sizes, method pointers, codegen modules, the code and metadata
// registrations, UNWIND_INFO and the export directory), .pdata (one RUNTIME_FUNCTION per function) and
// .reloc (a base relocation for every pointer). The registration tables follow the engine's layout (the
// reader stand-in's LibCpp2IL.BinaryStructures.RegistrationLayout), so the reader finds them as it finds
// them in a real build.

using AsmResolver;
using AsmResolver.PE.File;
using LibCpp2IL.BinaryStructures;
using static LibCpp2IL.BinaryStructures.RegistrationLayout;

namespace PlayerBuild;

/// <summary>
/// Lays the player build's native code and IL2CPP registration data into a PE32+ image.
/// NativeCode.Build supplies the code, and Write fills one SectionBuffer per section, whose
/// Locations point into one another. It gives each section its RVA by chaining the sections at
/// 0x1000 alignment. Resolve then turns the Locations into addresses and collects the pointer RVAs,
/// which BuildBaseRelocations groups into 4 KiB blocks. The registrations and exports are written
/// before the unwind pass and Link. Write checks the planned RVAs against where AsmResolver puts
/// the sections and throws on any mismatch.
/// </summary>
internal static class BinaryFileWriter
{
    private const uint SectionAlignment = 0x1000;
    private const uint FileAlignment = 0x200;
    private const uint CodeSection = 0x60000020;        // code, execute, read
    private const uint ReadOnlyDataSection = 0x40000040; // initialised data, read
    private const uint WritableDataSection = 0xC0000040; // initialised data, read, write
    private const uint RelocationSection = 0x42000040;  // initialised data, discardable, read

    public static void Write(GameLayout layout, string path)
    {
        var (code, exportFunctions, methodFunctions, helperFunctions) = NativeCode.Build(layout);
        var text = new SectionBuffer(".text", CodeSection) { Rva = NativeCode.TextRva };
        text.Bytes(code);
        var rdata = new SectionBuffer(".rdata", ReadOnlyDataSection);
        // Metadata-usage slots (GameUsages), placed right after .text as the code was laid out for.
        var usages = layout.Game.Usages;
        var data = new SectionBuffer(".data", WritableDataSection) { Rva = usages.DataRva };
        foreach (var global in usages.Globals)
        {
            data.Bytes(global.InitialBytes);
            data.Align(8);
        }
        var slots = Enumerable.Range(0, usages.Slots.Count).Select(i => data.UInt64(usages.Encoded(layout, i))).ToList();
        var pdata = new SectionBuffer(".pdata", ReadOnlyDataSection);

        WriteRegistrations(layout, text, methodFunctions, rdata, slots);
        var exportDirectory = WriteExports(text, exportFunctions, rdata);

        // Unwind data (MSVC merges .xdata into .rdata) and the function table, sorted by start address.
        var exceptionData = GameExceptionData.WriteTables(layout, text, rdata);
        var functions = exportFunctions.Concat(RuntimeThrowHelpers.Functions).Concat(methodFunctions.Select(m => m.Function)).Concat(helperFunctions).Concat(exceptionData.Functions).OrderBy(f => f.Offset).ToList();
        foreach (var function in functions)
        {
            var unwind = rdata.Align(4);
            exceptionData.WriteUnwind(function, UnwindInfoEncoder.Encode(code.AsSpan(function.Offset, function.Length),
                GameBuilder.ImageBase + NativeCode.TextRva + (ulong)function.Offset), rdata);
            pdata.RelativeAddress(new SectionBuffer.Location(text, function.Offset));
            pdata.RelativeAddress(new SectionBuffer.Location(text, function.Offset + function.Length));
            pdata.RelativeAddress(unwind);
        }

        // Lay the sections out one after another, as the PE builder below does.
        var sections = data.Length > 0 ? new List<SectionBuffer> { text, data, rdata, pdata } : [text, rdata, pdata];
        for (var i = 1; i < sections.Count; i++)
            sections[i].Rva = AlignUp(sections[i - 1].Rva + (uint)sections[i - 1].Length, SectionAlignment);
        if (data.Length > 0 && data.Rva != usages.DataRva)
            throw new InvalidOperationException(".data was placed elsewhere than the code was laid out for");
        exceptionData.Link();
        var relocations = new List<uint>();
        var contents = sections.Select(s => s.Resolve(relocations)).ToList();
        var relocRva = AlignUp(pdata.Rva + (uint)pdata.Length, SectionAlignment);
        var relocContents = BuildBaseRelocations(relocations);

        var pe = new PEFile();
        pe.FileHeader.Machine = MachineType.Amd64;
        pe.FileHeader.Characteristics = Characteristics.Image | Characteristics.LargeAddressAware | Characteristics.Dll;
        var header = pe.OptionalHeader;
        header.Magic = OptionalHeaderMagic.PE32Plus;
        header.ImageBase = GameBuilder.ImageBase;
        header.SectionAlignment = SectionAlignment;
        header.FileAlignment = FileAlignment;
        header.MajorLinkerVersion = 14;
        header.MajorOperatingSystemVersion = 6;
        header.MajorSubsystemVersion = 6;
        header.SubSystem = SubSystem.WindowsGui;
        header.DllCharacteristics = DllCharacteristics.DynamicBase | DllCharacteristics.NxCompat | DllCharacteristics.HighEntropyVA;
        for (var i = 0; i < sections.Count; i++)
            pe.Sections.Add(new PESection(sections[i].Name, (SectionFlags)sections[i].Characteristics, new DataSegment(contents[i])));
        pe.Sections.Add(new PESection(".reloc", (SectionFlags)RelocationSection, new DataSegment(relocContents)));
        pe.UpdateHeaders();

        for (var i = 0; i < sections.Count; i++)
            if (pe.Sections[i].Rva != sections[i].Rva)
                throw new InvalidOperationException($"{sections[i].Name} was placed at RVA 0x{pe.Sections[i].Rva:X}, not 0x{sections[i].Rva:X}");
        if (pe.Sections[^1].Rva != relocRva)
            throw new InvalidOperationException(".reloc was placed elsewhere than planned");

        header.BaseOfCode = text.Rva;
        header.SizeOfCode = AlignUp((uint)text.Length, FileAlignment);
        header.SizeOfInitializedData = (uint)pe.Sections.Skip(1).Sum(s => AlignUp(s.GetPhysicalSize(), FileAlignment));
        header.SetDataDirectory(DataDirectoryIndex.ExportDirectory, new DataDirectory(exportDirectory.Start.RelativeAddress, exportDirectory.Size));
        header.SetDataDirectory(DataDirectoryIndex.ExceptionDirectory, new DataDirectory(pdata.Rva, (uint)pdata.Length));
        if (exceptionData.ImportDirectory is { } imports)
        {
            header.SetDataDirectory(DataDirectoryIndex.ImportDirectory, new DataDirectory(imports.RelativeAddress, exceptionData.ImportDirectorySize));
            header.SetDataDirectory(DataDirectoryIndex.IatDirectory, new DataDirectory(exceptionData.Iat.RelativeAddress, exceptionData.IatSize));
        }
        header.SetDataDirectory(DataDirectoryIndex.BaseRelocationDirectory, new DataDirectory(relocRva, (uint)relocContents.Length));
        pe.Write(path);
    }

    private static uint AlignUp(uint value, uint alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// The registration data: module names, Il2CppTypes, field offsets, type sizes, per-image method pointers
    /// and invoker indices, codegen modules, and the code and metadata registrations.
    /// </summary>
    private static void WriteRegistrations(GameLayout layout, SectionBuffer text,
        List<(GameMethod Method, NativeCode.Function Function)> methodFunctions, SectionBuffer rdata, List<SectionBuffer.Location> slots)
    {
        var code = methodFunctions.ToDictionary(m => m.Method, m => new SectionBuffer.Location(text, m.Function.Offset));

        var moduleNames = layout.Images.Select(image => rdata.CString(image.Assembly.ImageName)).ToList();
        var generics = GameGenerics.Of(layout);
        generics.Prepare();
        GameDeclarationTables.Of(layout);

        rdata.Align(8);
        var types = layout.Types.Select(entry => rdata.Record(new RegistrationLayout.Type { data = entry.Data, bits = entry.Bits })).ToList();
        GameArrays.LinkElementTypes(layout, rdata, types);

        var fieldOffsets = layout.TypeDefinitions.Select(type =>
        {
            if (type.Fields.Count == 0)
                return (SectionBuffer.Location?)null;
            var start = rdata.Align(4);
            foreach (var field in type.Fields)
                rdata.UInt32((uint)field.Offset);
            return start;
        }).ToList();

        rdata.Align(8);
        var sizes = layout.TypeDefinitions.Select(type => rdata.Record(new TypeDefinitionSizes
        {
            instance_size = type.InstanceSize,
            native_size = type.IsValueType ? (int)type.InstanceSize - 0x10 : -1,
            static_fields_size = type.StaticFieldsSize,
            thread_static_fields_size = 0,
        })).ToList();

        var typesTable = rdata.Here;
        foreach (var entry in types)
            rdata.Pointer(entry);
        var fieldOffsetsTable = rdata.Here;
        foreach (var entry in fieldOffsets)
            rdata.Pointer(entry);
        var sizesTable = rdata.Here;
        foreach (var entry in sizes)
            rdata.Pointer(entry);

        // Per image: method pointers by token rid, invoker indices, then the module itself.
        var modules = new List<SectionBuffer.Location>();
        for (var i = 0; i < layout.Images.Count; i++)
        {
            var methods = layout.Images[i].Assembly.Types.SelectMany(t => t.Methods).ToList();
            var methodPointers = rdata.Align(8);
            foreach (var method in methods)
                rdata.Pointer(code.TryGetValue(method, out var body) ? body : null);
            var invokerIndices = rdata.Here;
            // Every method's invoker index is 0xFFFFFFFF, so no method has an invoker. A real
            // build stores each method's index into the code registration's invoker table.
            foreach (var _ in methods)
                rdata.UInt32(uint.MaxValue);

            var rgctx = generics.WriteRgctxs(layout.Images[i].Assembly, rdata);
            var module = rdata.Align(8);
            rdata.Record(new CodeGenModule
            {
                methodPointerCount = (ulong)methods.Count, rgctxRangesCount = (ulong)rgctx.RangeCount, rgctxsCount = (ulong)rgctx.EntryCount,
            });
            rdata.SetPointer<CodeGenModule>(module, nameof(CodeGenModule.rgctxRanges), rgctx.Ranges);
            rdata.SetPointer<CodeGenModule>(module, nameof(CodeGenModule.rgctxs), rgctx.Entries);
            rdata.SetPointer<CodeGenModule>(module, nameof(CodeGenModule.moduleName), moduleNames[i]);
            if (methods.Count > 0)
            {
                rdata.SetPointer<CodeGenModule>(module, nameof(CodeGenModule.methodPointers), methodPointers);
                rdata.SetPointer<CodeGenModule>(module, nameof(CodeGenModule.invokerIndices), invokerIndices);
            }
            modules.Add(module);
        }

        var usagesTable = rdata.Align(8);
        foreach (var slot in slots)
            rdata.Pointer(slot);

        var codeGenModules = rdata.Here;
        foreach (var module in modules)
            rdata.Pointer(module);

        var codeRegistration = rdata.Record(new CodeRegistration { codeGenModulesCount = (ulong)modules.Count });
        rdata.SetPointer<CodeRegistration>(codeRegistration, nameof(CodeRegistration.codeGenModules), codeGenModules);

        var metadataRegistration = rdata.Record(new MetadataRegistration
        {
            typesCount = (ulong)types.Count,
            fieldOffsetsCount = (ulong)layout.TypeDefinitions.Count,
            typeDefinitionsSizesCount = (ulong)layout.TypeDefinitions.Count,
            metadataUsagesCount = (ulong)slots.Count,
        });
        if (slots.Count > 0)
            rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.metadataUsages), usagesTable);
        rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.types), typesTable);
        rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.fieldOffsets), fieldOffsetsTable);
        rdata.SetPointer<MetadataRegistration>(metadataRegistration, nameof(MetadataRegistration.typeDefinitionsSizes), sizesTable);
        generics.Write(rdata, types, code, codeRegistration, metadataRegistration);
    }

    /// <summary>The export directory of the runtime API functions (names sorted, ordinals from 1).</summary>
    private static (SectionBuffer.Location Start, uint Size) WriteExports(SectionBuffer text, List<NativeCode.Function> functions, SectionBuffer rdata)
    {
        var directory = rdata.Align(4);
        rdata.Bytes(new byte[40]); // IMAGE_EXPORT_DIRECTORY, filled in below
        var addressTable = rdata.Here;
        foreach (var function in functions)
            rdata.RelativeAddress(new SectionBuffer.Location(text, function.Offset));
        var namePointers = rdata.Here;
        var namePointerSlots = NativeCode.ExportNames.Select(_ => rdata.UInt32(0)).ToList();
        var ordinals = rdata.Here;
        for (var i = 0; i < functions.Count; i++)
            rdata.UInt16((ushort)i);
        var dllName = rdata.CString("GameAssembly.dll");
        for (var i = 0; i < functions.Count; i++)
            rdata.SetRelativeAddress(namePointerSlots[i], rdata.CString(NativeCode.ExportNames[i]));
        var size = (uint)(rdata.Length - directory.Offset);

        SectionBuffer.Location Field(int offset) => new(rdata, directory.Offset + offset);
        // Characteristics, TimeDateStamp and version stay 0; Base = 1.
        rdata.SetRelativeAddress(Field(12), dllName);
        rdata.Patch(directory.Offset + 16, 1);
        rdata.Patch(directory.Offset + 20, (uint)functions.Count);
        rdata.Patch(directory.Offset + 24, (uint)functions.Count);
        rdata.SetRelativeAddress(Field(28), addressTable);
        rdata.SetRelativeAddress(Field(32), namePointers);
        rdata.SetRelativeAddress(Field(36), ordinals);
        return (directory, size);
    }

    /// <summary>The .reloc contents: one block per 4 KiB page, IMAGE_REL_BASED_DIR64 entries, blocks 4-aligned.</summary>
    private static byte[] BuildBaseRelocations(List<uint> relocations)
    {
        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        foreach (var page in relocations.Order().GroupBy(rva => rva & ~0xFFFu))
        {
            var entries = page.Select(rva => (ushort)(0xA000 | (rva & 0xFFF))).ToList();
            if (entries.Count % 2 != 0)
                entries.Add(0); // IMAGE_REL_BASED_ABSOLUTE padding
            writer.Write(page.Key);
            writer.Write((uint)(8 + entries.Count * 2));
            foreach (var entry in entries)
                writer.Write(entry);
        }
        return output.ToArray();
    }
}
