// Stand-in for the engine's IL2CPP player build: the runtime's raise helpers that compiled managed code calls
// for its implicit checks (a null `this`/array: NullReferenceException; an index not below max_length:
// IndexOutOfRangeException; an unbox of a box of another class: InvalidCastException). As in the engine, they are not exported: each builds its exception from the
// corlib by name (Exception::FromNameMsg(corlib, "System", "...") -> Class::FromName) and raises it, never
// returning (`call raise; int3`). The exported il2cpp_class_from_name jumps to the same Class::FromName.
// They sit in .text right after the exports, at fixed addresses, with the names they load beside them.
// Then the raise itself: il2cpp_raise_exception(ex) passes a null last managed frame and jumps to
// vm::Exception::Raise(ex, lastManagedFrame), which throws the Il2CppExceptionWrapper { ex } as a C++ exception
// (_CxxThrowException, whose unwinding by the OS the stand-in does not model: it traps) and never returns.
// Generated code raises a managed exception by calling vm::Exception::Raise (`call raise; int3`).

using System.Reflection;
using System.Text;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace PlayerBuild;

public static class RuntimeThrowHelpers
{
    private const int FunctionAlignment = NativeRegion.FunctionAlignment;

    private static readonly Lazy<(byte[] Code, List<NativeCode.Function> Functions, ulong[] Entries)> Region = new(Build);

    /// <summary>Virtual address of the helper raising System.NullReferenceException (e.g. `a.call(...)`).</summary>
    public static ulong RaiseNullReferenceException => Region.Value.Entries[2];

    /// <summary>Virtual address of the helper raising System.IndexOutOfRangeException.</summary>
    public static ulong RaiseIndexOutOfRangeException => Region.Value.Entries[3];

    /// <summary>Virtual address of the helper raising System.InvalidCastException.</summary>
    public static ulong RaiseInvalidCastException => Region.Value.Entries[4];

    /// <summary>Virtual address of vm::Exception::Raise(ex, lastManagedFrame), which never returns (e.g. `a.call(...); a.int3()`).</summary>
    public static ulong Raise => Region.Value.Entries[6];

    /// <summary>Virtual address of _CxxThrowException(object, throwInfo) (both null: rethrow the exception being handled).</summary>
    public static ulong CxxThrowException => Region.Value.Entries[5];

    /// <summary>Offset of the region in .text: right after the exports, one 16-byte slot each.</summary>
    internal static int Offset => NativeCode.ExportNames.Count * FunctionAlignment;

    private static ulong Start => GameBuilder.ImageBase + NativeCode.TextRva + (ulong)Offset;

    private static ulong ClassFromName => Region.Value.Entries[0];

    /// <summary>The functions of the region, offsets from the start of .text (for .pdata).</summary>
    internal static IReadOnlyList<NativeCode.Function> Functions => Region.Value.Functions;

    /// <summary>The export's body when it is not the plain one: il2cpp_class_from_name jumps to Class::FromName, il2cpp_raise_exception to vm::Exception::Raise.</summary>
    internal static byte[]? ExportBody(string name, ulong address)
    {
        var assembler = new Assembler(64);
        switch (name)
        {
            case "il2cpp_class_from_name":
                assembler.jmp(ClassFromName);
                break;
            case "il2cpp_raise_exception":
                assembler.xor(edx, edx); // no last managed frame
                assembler.jmp(Raise);
                break;
            default:
                return null;
        }
        return NativeRegion.Assemble(assembler, address);
    }

    /// <summary>Writes the region; <paramref name="text"/> must end at <see cref="Offset"/>.</summary>
    internal static void Write(MemoryStream text)
    {
        if (text.Length != Offset)
            throw new InvalidOperationException("the raise helpers must follow the 16-byte export slots");
        text.Write(Region.Value.Code);
    }

    /// <summary>The System exceptions the helpers raise, each with the parameterless constructor the corlib has.</summary>
    internal static void AddExceptionTypes(CorlibTypes corlib)
    {
        const TypeAttributes Class = TypeAttributes.Public | TypeAttributes.BeforeFieldInit;
        const MethodAttributes Constructor = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                                             | MethodAttributes.RTSpecialName;
        var systemException = corlib.Assembly.AddType("System", "SystemException", Class, corlib.Exception);
        foreach (var name in new[] { "NullReferenceException", "IndexOutOfRangeException", "InvalidCastException" })
            corlib.Assembly.AddType("System", name, Class | TypeAttributes.Sealed, systemException)
                .AddMethod(".ctor", Constructor, corlib.Void);
    }

    private static (byte[], List<NativeCode.Function>, ulong[]) Build()
    {
        var region = new NativeRegion(Start);
        var functions = new List<NativeCode.Function>();
        var entries = region.Entries;

        ulong String(string value)
        {
            var at = region.Here;
            region.Code.Write(Encoding.ASCII.GetBytes(value + "\0"));
            return at;
        }

        var system = String("System");
        var nullReference = String("NullReferenceException");
        var indexOutOfRange = String("IndexOutOfRangeException");
        var invalidCast = String("InvalidCastException");
        region.Pad();

        void Function(Action<Assembler> code)
        {
            var offset = Offset + (int)region.Code.Length;
            functions.Add(new NativeCode.Function(offset, region.Function(code)));
        }

        // Class::FromName(image, namespace, name): no classes at run time in the stand-in.
        Function(a => { a.xor(eax, eax); a.ret(); });
        var classFromName = entries[0];
        // Exception::FromNameMsg(image, namespace, name): the class, then a new object of it.
        Function(a =>
        {
            a.sub(rsp, 0x28);
            a.call(classFromName);
            a.mov(rcx, rax);
            a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
            a.add(rsp, 0x28);
            a.ret();
        });
        var fromName = entries[1];

        void Raise(ulong name) => Function(a =>
        {
            a.sub(rsp, 0x28);
            a.call(GameBuilder.ExportAddress("il2cpp_get_corlib"));
            a.mov(rcx, rax);
            a.AddInstruction(Instruction.Create(Code.Lea_r64_m, Register.RDX, new MemoryOperand(Register.RIP, (long)system)));
            a.AddInstruction(Instruction.Create(Code.Lea_r64_m, Register.R8, new MemoryOperand(Register.RIP, (long)name)));
            a.call(fromName);
            a.mov(rcx, rax);
            a.xor(edx, edx);
            a.call(GameBuilder.ExportAddress("il2cpp_raise_exception"));
            a.int3();
        });
        Raise(nullReference);
        Raise(indexOutOfRange);
        Raise(invalidCast);

        // _CxxThrowException(object, throwInfo): the OS unwinder takes over; not modelled, it traps.
        Function(a => a.ud2());
        var cxxThrow = entries[5];
        // vm::Exception::Raise(ex, lastManagedFrame): throws Il2CppExceptionWrapper { ex } from its frame.
        Function(a =>
        {
            a.sub(rsp, 0x38);
            a.mov(__qword_ptr[rsp + 0x20], rcx);
            a.lea(rcx, __[rsp + 0x20]);
            a.call(cxxThrow);
            a.int3();
        });

        return (region.Code.ToArray(), functions, entries.ToArray());
    }
}
