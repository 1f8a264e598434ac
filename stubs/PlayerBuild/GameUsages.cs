// Stand-in for the engine's IL2CPP player build: metadata usages (v27+ layout). Compiled code reaches a
// class (TypeInfo), a type, a method or a string literal through an 8-byte global slot in writable data,
// which on disk holds the encoded usage (kind << 29) | (index << 1) | 1 and at run time the resolved
// pointer. metadataRegistration.metadataUsages lists every slot's address. The build puts the slots in a
// .data section right after .text; string literals go to the metadata's string-literal table.

using Iced.Intel;
using LibCpp2IL;

namespace PlayerBuild;

/// <summary>
/// Usage slots of a game. Call the slot methods INSIDE a method's code (the Action&lt;Assembler&gt;), as with
/// <see cref="GameMethod.Address"/>: slot addresses are known only while the build lays the code out.
/// </summary>
/// <example>
/// calc.AddMethod("Get", MethodAttributes.Public | MethodAttributes.Static, game.Corlib.Int32, [], a =>
/// {
///     a.LoadSlot(rax, game.TypeInfoSlot(calc));       // mov rax, [rip+slot]  (Il2CppClass*)
///     a.mov(rax, __qword_ptr[rax + 0xB8]);            // klass->static_fields
///     a.mov(eax, __dword_ptr[rax + field.Offset]);
///     a.ret();
/// });
/// </example>
public static class GameUsages
{
    /// <summary>The VA of the TypeInfo (Il2CppClass*) slot of <paramref name="type"/>.</summary>
    public static ulong TypeInfoSlot(this GameBuilder game, GameType type) => game.Usages.Slot(MetadataUsageType.TypeInfo, type);

    /// <summary>The VA of the StringLiteral (Il2CppString*) slot of <paramref name="literal"/>; adds it to the literal table.</summary>
    public static ulong StringLiteralSlot(this GameBuilder game, string literal) => game.Usages.Slot(MetadataUsageType.StringLiteral, literal);

    /// <summary>A RIP-relative memory operand addressing <paramref name="address"/> (for Assembler.AddInstruction).</summary>
    public static MemoryOperand RipRelative(ulong address) => new(Register.RIP, (long)address);

    /// <summary>`mov <paramref name="register"/>, qword ptr [rip+slot]`.</summary>
    public static void LoadSlot(this Assembler a, AssemblerRegister64 register, ulong slot)
        => a.AddInstruction(Instruction.Create(Code.Mov_r64_rm64, register, RipRelative(slot)));

    /// <summary>`mov qword ptr [rip+slot], <paramref name="register"/>` (the runtime's lazy store of a resolved pointer).</summary>
    public static void StoreSlot(this Assembler a, ulong slot, AssemblerRegister64 register)
        => a.AddInstruction(Instruction.Create(Code.Mov_rm64_r64, RipRelative(slot), register));

    /// <summary>The slots of one game, in first-use order, and the string-literal table.</summary>
    internal sealed class Table
    {
        private const uint SectionAlignment = 0x1000;
        private readonly Dictionary<(MetadataUsageType, object), int> _indices = new();

        /// <summary>(kind, GameType or literal) of each slot.</summary>
        public List<(MetadataUsageType Kind, object Target)> Slots { get; } = [];

        /// <summary>The game's own globals (<see cref="GameBuilder.AddGlobal"/>), which open .data before the slots.</summary>
        public List<GameGlobal> Globals { get; } = [];

        /// <summary>Bytes the globals take, each padded to 8.</summary>
        public int GlobalsSize => Globals.Sum(g => (g.InitialBytes.Length + 7) / 8 * 8);

        /// <summary>The string literals in StringLiteral-index order.</summary>
        public List<string> Literals { get; } = [];

        /// <summary>RVA of the .data section holding the slots (set by the code layout; 0 when not laying out).</summary>
        public uint DataRva { get; private set; }

        internal bool LayingOut { get; set; }

        public ulong Slot(MetadataUsageType kind, object target)
        {
            if (!LayingOut)
                throw new InvalidOperationException("usage slots are known only inside a method's code, while the build lays it out");
            if (!_indices.TryGetValue((kind, target), out var index))
            {
                index = Slots.Count;
                _indices[(kind, target)] = index;
                Slots.Add((kind, target));
                if (kind == MetadataUsageType.StringLiteral)
                    Literals.Add((string)target);
            }
            return GameBuilder.ImageBase + DataRva + (ulong)(GlobalsSize + 8 * index);
        }

        /// <summary>Places .data after code ending at <paramref name="textEnd"/> (an RVA); false when the place moved.</summary>
        public bool PlaceAfter(uint textEnd)
        {
            var rva = (textEnd + SectionAlignment - 1) / SectionAlignment * SectionAlignment;
            var same = rva == DataRva;
            DataRva = rva;
            return same;
        }

        /// <summary>The encoded usage a slot holds on disk.</summary>
        public ulong Encoded(GameLayout layout, int slot)
        {
            var (kind, target) = Slots[slot];
            var index = kind switch
            {
                MetadataUsageType.StringLiteral => Literals.IndexOf((string)target),
                MetadataUsageType.MethodDef or MetadataUsageType.MethodRef => GameGenerics.Of(layout).UsageIndex(kind, target),
                _ => layout.GetTypeIndex((GameType)target, 0),
            };
            return ((ulong)kind << 29) | ((ulong)(uint)index << 1) | 1;
        }
    }
}
