// Stand-in for the engine's IL2CPP player build: the C++ exception data MSVC writes for methods with a try/catch
// (GameTryCatch), on Windows x64 with __CxxFrameHandler4 ("FH4"):
// * .text: after the methods, each catch funclet (its own function, with its own .pdata entry), then the import
//   thunk `jmp qword ptr [rip+IAT]` of VCRUNTIME140_1.dll!__CxxFrameHandler4, the personality routine;
// * UNWIND_INFO of the method (and of its funclets) with UNW_FLAG_EHANDLER|UNW_FLAG_UHANDLER, the thunk's RVA as
//   the language-specific handler and the RVA of a FuncInfo4 as its data;
// * FuncInfo4: header byte (UnwindMap|TryBlockMap), RVAs of the unwind map, try-block map and IP-to-state map,
//   all counts and offsets in FH4's compressed integers; the handler map's HandlerType4 with adjectives (by
//   reference), the caught TypeDescriptor's RVA, the catch object's frame offset, the funclet's RVA and one
//   continuation (offset from the function start); a catch funclet's own FuncInfo4 is marked isCatch;
// * the import directory naming the personality routine.

using System.Runtime.CompilerServices;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace PlayerBuild;

public static class GameExceptionData
{
    private const int FunctionAlignment = 16;
    private const byte EhFlags = 3; // UNW_FLAG_EHANDLER | UNW_FLAG_UHANDLER

    private static readonly ConditionalWeakTable<GameMethod, List<GameTryCatch>> Declared = new();
    private static readonly ConditionalWeakTable<GameLayout, Placement> Placements = new();

    /// <summary>Declares a try/catch in <paramref name="method"/>'s code (marked in the code by <paramref name="tryCatch"/>).</summary>
    public static GameMethod AddTryCatch(this GameMethod method, GameTryCatch tryCatch)
    {
        Declared.GetOrCreateValue(method).Add(tryCatch);
        return method;
    }

    /// <summary>A placed try/catch: addresses of the protected range, the continuation and the funclet (offsets in .text).</summary>
    internal sealed record Placed(GameTryCatch TryCatch, int Begin, int End, int Continuation, NativeCode.Function Funclet);

    internal sealed class Placement
    {
        public Dictionary<GameMethod, (NativeCode.Function Method, List<Placed> Catches)> Methods { get; } = new();
        public int ThunkOffset { get; set; } = -1;
    }

    /// <summary>While .text is laid out: the addresses of a method's marks, read back from its assembled code.</summary>
    internal static void RecordMethod(GameLayout layout, GameMethod method, Assembler assembler, MemoryStream text, int offset)
    {
        if (!Declared.TryGetValue(method, out var catches))
            return;
        var placement = Placements.GetValue(layout, _ => new Placement());
        var length = (int)text.Length - offset;
        var code = text.GetBuffer().AsSpan(offset, length).ToArray();
        var decoder = Decoder.Create(64, code, GameBuilder.ImageBase + NativeCode.TextRva + (ulong)offset);
        var starts = new List<int>();
        while (decoder.IP < GameBuilder.ImageBase + NativeCode.TextRva + (ulong)(offset + length))
        {
            starts.Add(offset + (int)(decoder.IP - (GameBuilder.ImageBase + NativeCode.TextRva + (ulong)offset)));
            decoder.Decode();
        }
        starts.Add(offset + length);

        var placed = catches.Select(c =>
        {
            var (begin, end, continuation) = c.Indices(assembler);
            return new Placed(c, starts[begin], starts[end], starts[continuation], default);
        }).ToList();
        placement.Methods[method] = (new NativeCode.Function(offset, length), placed);
    }

    /// <summary>While .text is laid out, after the methods: the catch funclets and the personality routine's thunk.</summary>
    internal static void WriteFunclets(GameLayout layout, MemoryStream text)
    {
        if (!Placements.TryGetValue(layout, out var placement))
            return;
        var address = (int offset) => GameBuilder.ImageBase + NativeCode.TextRva + (ulong)offset;
        foreach (var (key, (method, catches)) in placement.Methods.OrderBy(m => m.Value.Method.Offset).ToList())
        {
            for (var i = 0; i < catches.Count; i++)
            {
                var start = (int)text.Length;
                var slot = catches[i].TryCatch;
                var a = new Assembler(64);
                var rethrow = a.CreateLabel();
                a.mov(__qword_ptr[rsp + 0x10], rdx); // the establisher frame (the method's rsp after its prolog)
                a.push(rbp);
                a.sub(rsp, 0x20);
                a.mov(rbp, rdx);
                if (slot.CaughtClass is { } caught)
                {
                    a.mov(rax, __qword_ptr[rbp + slot.CatchObjectSlot]);
                    a.mov(rax, __qword_ptr[rax]);
                    a.mov(rdx, __qword_ptr[rax]);                    // ex->klass
                    a.LoadSlot(rcx, layout.Game.TypeInfoSlot(caught));
                    a.call(GameBuilder.ExportAddress("il2cpp_class_is_assignable_from"));
                    a.test(al, al);
                    a.je(rethrow);
                }
                if (slot.CaughtTypeName != null)
                {
                    a.mov(rax, __qword_ptr[rbp + slot.CatchObjectSlot]); // &wrapper
                    a.mov(rax, __qword_ptr[rax]);                        // wrapper.ex
                    a.mov(__qword_ptr[rbp + slot.ExceptionSlot], rax);
                }
                a.AddInstruction(Instruction.Create(Code.Lea_r64_m, Register.RAX,
                    new MemoryOperand(Register.RIP, (long)address(catches[i].Continuation))));
                a.add(rsp, 0x20);
                a.pop(rbp);
                a.ret();
                if (slot.CaughtClass != null)
                {
                    a.Label(ref rethrow);
                    a.xor(ecx, ecx); // throw; rethrows the exception being handled
                    a.xor(edx, edx);
                    a.call(RuntimeThrowHelpers.CxxThrowException);
                    a.int3();
                }
                a.Assemble(new StreamCodeWriter(text), address(start));
                catches[i] = catches[i] with { Funclet = new NativeCode.Function(start, (int)text.Length - start) };
                Pad(text);
            }
            placement.Methods[key] = (method, catches);
        }

        placement.ThunkOffset = (int)text.Length;
        text.Write([0xFF, 0x25, 0, 0, 0, 0]); // jmp qword ptr [rip+IAT slot], linked in Tables.Link
        Pad(text);
    }

    private static void Pad(MemoryStream text)
    {
        while (text.Length % FunctionAlignment != 0)
            text.WriteByte(0xCC);
    }

    /// <summary>Writes the EH tables and the import of the personality routine into .rdata.</summary>
    internal static Tables WriteTables(GameLayout layout, SectionBuffer text, SectionBuffer rdata)
        => new(Placements.TryGetValue(layout, out var placement) ? placement : null, text, rdata);

    internal sealed class Tables
    {
        private readonly Placement? _placement;
        private readonly SectionBuffer _text;
        private readonly Dictionary<int, SectionBuffer.Location> _funcInfo = new();
        private readonly SectionBuffer.Location _iat;

        public Tables(Placement? placement, SectionBuffer text, SectionBuffer rdata)
        {
            _placement = placement;
            _text = text;
            if (placement == null || placement.Methods.Count == 0)
                return;

            // The import of the personality routine: descriptor, lookup table, address table, hint/name, module name.
            var hintName = rdata.Align(2);
            rdata.UInt16(0);
            rdata.CString("__CxxFrameHandler4");
            var module = rdata.CString("VCRUNTIME140_1.dll");
            var lookup = rdata.Align(8);
            rdata.RelativeAddress(hintName);
            rdata.UInt32(0);
            rdata.UInt64(0);
            _iat = rdata.Here;
            rdata.RelativeAddress(hintName);
            rdata.UInt32(0);
            rdata.UInt64(0);
            IatSize = 16;
            ImportDirectory = rdata.Align(4);
            rdata.RelativeAddress(lookup);
            rdata.UInt32(0);
            rdata.UInt32(0);
            rdata.RelativeAddress(module);
            rdata.RelativeAddress(_iat);
            rdata.Bytes(new byte[20]);
            ImportDirectorySize = 40;

            var typeDescriptors = new Dictionary<string, SectionBuffer.Location>();
            foreach (var (method, catches) in placement.Methods.Values)
            {
                var offset = method.Offset;
                // TypeDescriptor { pVFTable, spare, name } of each caught type.
                foreach (var name in catches.Select(c => c.TryCatch.CaughtTypeName).OfType<string>().Where(n => !typeDescriptors.ContainsKey(n)))
                {
                    typeDescriptors[name] = rdata.Align(8);
                    rdata.UInt64(0);
                    rdata.UInt64(0);
                    rdata.CString(name);
                }

                // States: catch i has try state 2i and catch state 2i+1; all unwind to -1 (no nesting).
                var unwindMap = rdata.Here;
                var states = catches.Count * 2;
                var map = new List<byte>(Compressed((uint)states));
                for (var s = 0; s < states; s++)
                    map.AddRange(Compressed((uint)(map.Count << 2))); // nextOffset back to the count: state -1, type 0
                rdata.Bytes(map.ToArray());

                var handlerMaps = new List<SectionBuffer.Location>();
                foreach (var placed in catches)
                {
                    handlerMaps.Add(rdata.Here);
                    rdata.Bytes(Compressed(1));
                    if (placed.TryCatch.CaughtTypeName is { } caughtName)
                    {
                        rdata.Bytes([0x17]); // adjectives, type, catch object, one continuation as a function offset
                        rdata.Bytes(Compressed(0x08)); // HT_IsReference
                        rdata.RelativeAddress(typeDescriptors[caughtName]);
                        rdata.Bytes(Compressed((uint)placed.TryCatch.CatchObjectSlot));
                    }
                    else
                    {
                        rdata.Bytes([0x11]); // adjectives, one continuation as a function offset: catch (...)
                        rdata.Bytes(Compressed(0x40)); // HT_IsStdDotDot
                    }
                    rdata.RelativeAddress(new SectionBuffer.Location(text, placed.Funclet.Offset));
                    rdata.Bytes(Compressed((uint)(placed.Continuation - offset)));
                }

                var tryMap = rdata.Here;
                rdata.Bytes(Compressed((uint)catches.Count));
                for (var i = 0; i < catches.Count; i++)
                {
                    rdata.Bytes([.. Compressed((uint)(2 * i)), .. Compressed((uint)(2 * i)), .. Compressed((uint)(2 * i + 1))]);
                    rdata.RelativeAddress(handlerMaps[i]);
                }

                // IP-to-state: state -1 from the start, the try state over each protected range (state + 1 stored).
                var transitions = new List<(int At, int State)> { (offset, -1) };
                for (var i = 0; i < catches.Count; i++)
                {
                    transitions.Add((catches[i].Begin, 2 * i));
                    transitions.Add((catches[i].End, -1));
                }
                var ipMap = rdata.Here;
                var ip = new List<byte>(Compressed((uint)transitions.Count));
                var previous = offset;
                foreach (var (at, state) in transitions)
                {
                    ip.AddRange(Compressed((uint)(at - previous)));
                    ip.AddRange(Compressed((uint)(state + 1)));
                    previous = at;
                }
                rdata.Bytes(ip.ToArray());

                _funcInfo[offset] = rdata.Here;
                rdata.Bytes([0x18]); // UnwindMap | TryBlockMap
                rdata.RelativeAddress(unwindMap);
                rdata.RelativeAddress(tryMap);
                rdata.RelativeAddress(ipMap);

                // Each catch funclet's own FuncInfo4: isCatch, its IP-to-state map (the catch state), its frame.
                for (var i = 0; i < catches.Count; i++)
                {
                    var funcletIp = rdata.Here;
                    rdata.Bytes([.. Compressed(1), .. Compressed(0), .. Compressed((uint)(2 * i + 2))]);
                    _funcInfo[catches[i].Funclet.Offset] = rdata.Here;
                    rdata.Bytes([0x01]);
                    rdata.RelativeAddress(funcletIp);
                    rdata.Bytes(Compressed(0x38));
                }
            }
        }

        public SectionBuffer.Location? ImportDirectory { get; }
        public uint ImportDirectorySize { get; }
        public SectionBuffer.Location Iat => _iat;
        public uint IatSize { get; }

        /// <summary>The catch funclets, each a function of its own in .pdata.</summary>
        public IEnumerable<NativeCode.Function> Functions
            => _placement?.Methods.Values.SelectMany(m => m.Catches.Select(c => c.Funclet)) ?? [];

        /// <summary>Writes a function's UNWIND_INFO, with the handler flags and the handler's RVA and data where it has EH tables.</summary>
        public void WriteUnwind(NativeCode.Function function, byte[] info, SectionBuffer rdata)
        {
            if (!_funcInfo.TryGetValue(function.Offset, out var funcInfo) || _placement == null)
            {
                rdata.Bytes(info);
                return;
            }
            info = (byte[])info.Clone();
            info[0] |= EhFlags << 3;
            rdata.Bytes(info);
            rdata.RelativeAddress(new SectionBuffer.Location(_text, _placement.ThunkOffset));
            rdata.RelativeAddress(funcInfo);
        }

        /// <summary>Once the sections have their RVAs: points the thunk at its import address table slot.</summary>
        public void Link()
        {
            if (_placement == null || ImportDirectory == null)
                return;
            var from = _text.Rva + (uint)_placement.ThunkOffset + 6;
            _text.Patch(_placement.ThunkOffset + 2, _iat.RelativeAddress - from);
        }
    }

    /// <summary>FH4's compressed unsigned integer: the low bits of the first byte give the length.</summary>
    internal static byte[] Compressed(uint value) => value switch
    {
        < 0x80 => [(byte)(value << 1)],
        < 0x4000 => BitConverter.GetBytes((ushort)(value << 2 | 1)),
        < 0x200000 => BitConverter.GetBytes(value << 3 | 3)[..3],
        < 0x10000000 => BitConverter.GetBytes(value << 4 | 7),
        _ => [0x0F, .. BitConverter.GetBytes(value)],
    };
}
