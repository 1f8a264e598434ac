// Stand-in for the engine's IL2CPP runtime: the two resolvers generated code calls for a native function pointer,
// placed after the write barriers. Each looks a name up in a list the runtime fills at run time (empty on disk)
// of entries { next, const char* name, void* function } and returns the function, or null:
// - InternalCalls::Resolve(name), behind the exported il2cpp_resolve_icall: the registered internal calls;
// - PlatformInvoke::Resolve(const PInvokeArguments* args), args = { moduleName, entryPoint, ... }: the entry point
//   among the exports of the native libraries loaded so far.
// Both are leaves without a frame. After them, vm::Object::IsInst(obj, klass), which generated code calls for a
// cast it does not inline: obj when its class is klass or derives from it (il2cpp_class_is_assignable_from), else null.

using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace PlayerBuild;

public static class RuntimeResolvers
{
    private static readonly Lazy<(byte[] Code, ulong[] Entries)> Region = new(Build);

    /// <summary>Entry of InternalCalls::Resolve(name) (il2cpp_resolve_icall jumps here).</summary>
    public static ulong ResolveInternalCall => Region.Value.Entries[1];

    /// <summary>Entry of PlatformInvoke::Resolve(args), the P/Invoke resolver generated code calls before caching the target.</summary>
    public static ulong ResolvePInvoke => Region.Value.Entries[2];

    /// <summary>Entry of vm::Object::IsInst(obj, klass) (e.g. `a.call(...)` with the object in rcx, the class in rdx).</summary>
    public static ulong IsInst => Region.Value.Entries[3];

    // The region begins with the two list heads.
    private static ulong InternalCalls => Start;

    private static ulong LoadedExports => Start + 8;

    private static ulong Start => GameWriteBarrier.End;

    internal static byte[]? ExportBody(string name, ulong address)
    {
        if (name != "il2cpp_resolve_icall")
            return null;
        var assembler = new Assembler(64);
        assembler.jmp(ResolveInternalCall);
        return NativeRegion.Assemble(assembler, address);
    }

    internal static void Write(MemoryStream text)
    {
        if (GameBuilder.ImageBase + NativeCode.TextRva + (ulong)text.Length != Start)
            throw new InvalidOperationException("the resolvers must follow the write barriers");
        text.Write(Region.Value.Code);
    }

    private static (byte[], ulong[]) Build()
    {
        var region = new NativeRegion(Start);
        region.Code.Write(new byte[NativeRegion.FunctionAlignment]); // the list heads
        var entries = region.Entries;
        void Function(Action<Assembler> code) => region.Function(code);

        // Lookup(first entry, name): the function of the entry whose name equals name, or null.
        Function(a =>
        {
            var entry = a.CreateLabel();
            var compare = a.CreateLabel();
            var mismatch = a.CreateLabel();
            var found = a.CreateLabel();
            var missing = a.CreateLabel();
            a.test(rcx, rcx);
            a.je(missing);
            a.Label(ref entry);
            a.mov(r8, __qword_ptr[rcx + 8]);
            a.mov(r9, rdx);
            a.Label(ref compare);
            a.movzx(eax, __byte_ptr[r8]);
            a.cmp(al, __byte_ptr[r9]);
            a.jne(mismatch);
            a.test(al, al);
            a.je(found);
            a.inc(r8);
            a.inc(r9);
            a.jmp(compare);
            a.Label(ref mismatch);
            a.mov(rcx, __qword_ptr[rcx]);
            a.test(rcx, rcx);
            a.jne(entry);
            a.Label(ref missing);
            a.xor(eax, eax);
            a.ret();
            a.Label(ref found);
            a.mov(rax, __qword_ptr[rcx + 16]);
            a.ret();
        });
        var lookup = entries[0];
        Function(a =>
        {
            a.mov(rdx, rcx);
            a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.RCX, new MemoryOperand(Register.RIP, (long)InternalCalls)));
            a.jmp(lookup);
        });
        Function(a =>
        {
            a.mov(rdx, __qword_ptr[rcx + 8]); // args->entryPoint
            a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, Register.RCX, new MemoryOperand(Register.RIP, (long)LoadedExports)));
            a.jmp(lookup);
        });
        Function(a =>
        {
            var none = a.CreateLabel();
            a.test(rcx, rcx);
            a.je(none);
            a.push(rbx);
            a.sub(rsp, 0x20);
            a.mov(rbx, rcx);
            a.mov(rcx, rdx);
            a.mov(rdx, __qword_ptr[rbx]); // obj->klass
            a.call(GameBuilder.ExportAddress("il2cpp_class_is_assignable_from"));
            a.test(al, al);
            a.mov(eax, 0);
            a.cmovne(rax, rbx);
            a.add(rsp, 0x20);
            a.pop(rbx);
            a.ret();
            a.Label(ref none);
            a.xor(eax, eax);
            a.ret();
        });
        return (region.Code.ToArray(), entries.ToArray());
    }
}
