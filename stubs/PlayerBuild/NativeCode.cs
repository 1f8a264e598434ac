// Stand-in for the engine's IL2CPP player build: lays out and assembles the code section of GameAssembly.dll:
// first the exported il2cpp_* runtime API functions (small bodies of their own), then every described
// method's body, then the helper functions (GameFunction), each 16-aligned and padded with int3 as MSVC does.

using Iced.Intel;

namespace PlayerBuild;

internal static class NativeCode
{
    /// <summary>RVA of the code section (the first section after the headers).</summary>
    public const uint TextRva = 0x1000;

    private const int FunctionAlignment = 16;

    /// <summary>
    /// The runtime API functions the program looks up by export name, sorted by name as the export name table
    /// is. Each is a tiny body returning 0/null unless the raise helpers, write barriers or resolvers give it one: the runtime itself is not part of the stand-in.
    /// </summary>
    public static readonly IReadOnlyList<string> ExportNames = new[]
    {
        "il2cpp_array_new_specific",
        "il2cpp_class_is_assignable_from",
        "il2cpp_class_from_name",
        "il2cpp_gc_wbarrier_set_field",
        "il2cpp_get_corlib",
        "il2cpp_object_new",
        "il2cpp_object_unbox",
        "il2cpp_raise_exception",
        "il2cpp_resolve_icall",
        "il2cpp_runtime_class_init",
        "il2cpp_string_new",
        "il2cpp_string_new_wrapper",
        "il2cpp_type_get_object",
        "il2cpp_value_box",
    }.Order(StringComparer.Ordinal).ToArray();

    // xor eax, eax; ret — padded to one 16-byte slot.
    private static readonly byte[] ExportBody = [0x31, 0xC0, 0xC3];

    public static ulong ExportAddress(string name)
    {
        var index = ExportNames.ToList().IndexOf(name);
        if (index < 0)
            throw new ArgumentException($"GameAssembly.dll exports no {name}", nameof(name));
        return GameBuilder.ImageBase + TextRva + (ulong)(index * FunctionAlignment);
    }

    /// <summary>One function in the code section: its offset from the section start and its length.</summary>
    public readonly record struct Function(int Offset, int Length);

    /// <summary>
    /// Assembles the code section. Methods may refer to each other's <see cref="GameMethod.Address"/>, so the
    /// layout is repeated until every address stays the same.
    /// </summary>
    public static (byte[] Text, List<Function> Exports, List<(GameMethod Method, Function Function)> Methods, List<Function> Helpers) Build(GameLayout layout)
    {
        var withCode = layout.Methods.Concat(GameGenerics.InstanceBodies(layout.Game)).Where(m => m.Code != null).ToList();
        foreach (var method in layout.Methods.Concat(withCode))
            method.Address = method.Code != null ? GameBuilder.ImageBase + TextRva : 0;

        var usages = layout.Game.Usages;
        usages.LayingOut = true;
        for (var pass = 0; ; pass++)
        {
            var text = new MemoryStream();
            var exports = new List<Function>();
            foreach (var name in ExportNames)
            {
                var body = RuntimeThrowHelpers.ExportBody(name, GameBuilder.ImageBase + TextRva + (ulong)text.Length)
                           ?? GameWriteBarrier.ExportBody(name, GameBuilder.ImageBase + TextRva + (ulong)text.Length)
                           ?? RuntimeResolvers.ExportBody(name, GameBuilder.ImageBase + TextRva + (ulong)text.Length) ?? ExportBody;
                exports.Add(new Function((int)text.Length, body.Length));
                text.Write(body);
                Pad(text);
            }
            RuntimeThrowHelpers.Write(text);
            GameWriteBarrier.Write(text);
            RuntimeResolvers.Write(text);

            var methods = new List<(GameMethod, Function)>();
            var stable = true;
            foreach (var method in withCode)
            {
                var offset = (int)text.Length;
                var address = GameBuilder.ImageBase + TextRva + (ulong)offset;
                stable &= method.Address == address;
                method.Address = address;

                var assembler = new Assembler(64);
                method.Code!(assembler);
                var writer = new StreamCodeWriter(text);
                assembler.Assemble(writer, address);
                GameExceptionData.RecordMethod(layout, method, assembler, text, offset);
                var length = (int)text.Length - offset;
                if (length == 0)
                    throw new InvalidOperationException($"{method.DeclaringType}.{method.Name}: the code writes no instruction");
                method.CodeLength = length;
                methods.Add((method, new Function(offset, length)));
                Pad(text);
            }

            var helpers = new List<Function>();
            foreach (var function in layout.Game.Functions)
            {
                var offset = (int)text.Length;
                var address = GameBuilder.ImageBase + TextRva + (ulong)offset;
                stable &= function.Address == address;
                function.Address = address;
                var assembler = new Assembler(64);
                function.Code(assembler);
                assembler.Assemble(new StreamCodeWriter(text), address);
                if (text.Length == offset)
                    throw new InvalidOperationException($"{function.Name}: the code writes no instruction");
                helpers.Add(new Function(offset, (int)text.Length - offset));
                Pad(text);
            }

            GameExceptionData.WriteFunclets(layout, text);
            stable &= usages.PlaceAfter(TextRva + (uint)text.Length);
            if (stable)
            {
                usages.LayingOut = false;
                return (text.ToArray(), exports, methods, helpers);
            }
            if (pass == 16)
                throw new InvalidOperationException("method addresses do not settle");
        }
    }

    private static void Pad(MemoryStream text)
    {
        while (text.Length % FunctionAlignment != 0)
            text.WriteByte(0xCC);
    }
}
