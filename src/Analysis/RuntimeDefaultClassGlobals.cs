/*
 * Recognises, in 64-bit x86 PE binaries, reads of the runtime's global table of default class
 * pointers and of a few fields of class structures, for the Unity and metadata versions that
 * Layout knows. FindRoot finds the table base once per application, from the il2cpp_get_corlib
 * export or from stripped-runtime helper discovery, and caches it in Roots. TryField turns a byte
 * offset from that base into a System type name, which TryResolve looks up in the assembly
 * declaring System.Object and ReplaceLoad puts into a move instruction. LiteralClassConstant
 * instead turns selected class-field reads into integer constants, but only once the helper check
 * cached in Heads has passed.
 */
using System.Runtime.CompilerServices;
using AssetRipper.Primitives;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class RuntimeDefaultClassGlobals
{
    private sealed record Root(ulong Address);
    private sealed record Head(bool Verified);
    
    /// <summary>
    /// Table bases keyed weakly by application, so each application's base is computed once and
    /// dropped with its context; an address of 0 means no base was found.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Root> Roots = new();
    /// <summary>
    /// Per-application result of whether stripped-runtime discovery found the class-assignability
    /// helper; LiteralClassConstant folds nothing unless it did.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Head> Heads = new();
    
    /// <summary>
    /// Type names in table order: index 0 sits at base + 0x10, so with layout false Int32 (index 7)
    /// is at base + 0x48. With layout true an unlisted slot sits at base + 0x28, and Boolean and
    /// every later name move one slot further.
    /// </summary>
    private static readonly string[] Prefix =
    [
        "Object", "Byte", "Void", "Boolean", "SByte", "Int16", "UInt16", "Int32", "UInt32", "IntPtr", "UIntPtr",
        "Int64", "UInt64", "Single", "Double", "Char", "String", "Enum", "Array", "Delegate", "MulticastDelegate"
    ];

    /// <summary>
    /// Checks that the operand is a plain type-based read with no index or scale, in a supported
    /// 64-bit x86 PE. It then delegates with is32Bit fixed to false, the cached verification flag
    /// and an instance-size lookup.
    /// </summary>
    internal static int? LiteralClassConstant(MemoryOperand memory, MethodAnalysisContext method)
    {
        var app = method.AppContext;
        if (memory.Base is not TypeAnalysisContext || memory.Index != null || memory.Scale != 0 ||
            app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit || app.InstructionSet is not X86InstructionSet ||
            Layout(app.UnityVersion, app.MetadataVersion) == null)
            return null;
        
        var verified = Heads.GetValue(app, a =>
            new(new StrippedRuntimeHelperDiscovery(a).FindClassIsAssignableFrom() != 0)).Verified;
        return LiteralClassConstant(memory, app.UnityVersion, app.MetadataVersion, false, verified,
            type =>
            {
                // Reading the definition's instance size can throw; any exception means that read
                // is not folded.
                try
                {
                    return type.Definition.InstanceSize;
                }
                catch (Exception)
                {
                    return null;
                }
            });
    }

    /// <summary>
    /// Maps an absolute 8-byte constant load to the System type whose default class pointer lives
    /// in that table slot. type stays null and false is returned when the binary or version is
    /// unsupported, no base was found, the offset names no slot, or corlib has no such type.
    /// </summary>
    internal static bool TryResolve(MethodAnalysisContext method, MemoryOperand memory, out TypeAnalysisContext? type)
    {
        type = null;
        var app = method.AppContext;
        if (!memory.IsConstant || app.Binary is not LibCpp2IL.PE.PE || app.Binary.is32Bit ||
            app.InstructionSet is not X86InstructionSet || memory.ValueSize != 8 ||
            Layout(app.UnityVersion, app.MetadataVersion) == null)
            return false;
        
        var root = Roots.GetValue(app, FindRoot).Address;
        // The addend is the absolute address being read, so TryField measures it from the cached
        // base.
        if (!TryField(root, (ulong)memory.Addend, memory.ValueSize, app.UnityVersion, app.MetadataVersion, out var name))
            return false;
        
        type = app.SystemTypes.SystemObjectType.DeclaringAssembly.GetTypeByFullName("System." + name);
        return type != null;
    }

    /// <summary>
    /// Rewrites, in place, a Move of an 8-byte constant load into a local or register so that its
    /// source becomes the resolved type context; it returns true only when it rewrote the
    /// instruction.
    /// </summary>
    internal static bool ReplaceLoad(Instruction instruction,
        Func<MemoryOperand, TypeAnalysisContext?> resolve) =>
        instruction.OpCode == OpCode.Move && instruction.Operands.Count == 2 &&
        instruction.Operands[0] is LocalVariable or Register &&
        instruction.Operands[1] is MemoryOperand { IsConstant: true, ValueSize: 8 } memory &&
        resolve(memory) is { } type && (instruction.Operands[1] = type) == type; // This weird syntax allows it to be an expression

    internal static int? LiteralClassConstant(MemoryOperand memory, UnityVersion version, float metadata,
        bool is32Bit, bool verifiedHead,
        Func<TypeAnalysisContext, uint?>? instanceSize = null)
    {
        // Requires the passed head check, 64-bit code, a known layout, and an addend that fits the
        // uint offset lookup.
        if (verifiedHead && !is32Bit && Layout(version, metadata) != null &&
            memory.Index == null && memory.Scale == 0 && memory.Addend is >= 0 and <= 0xFFFFFFFF &&
            memory.Base is TypeAnalysisContext type)
        {
            var offsetName = Il2CppClassUsefulOffsets.GetOffsetName((uint)memory.Addend, metadata, false, version);
            // A 4-byte read of cctor_finished folds to 1 for any type base.
            if (memory.ValueSize == 4 && offsetName == "cctor_finished")
                return 1;
            
            // The remaining folds apply only to an exact TypeAnalysisContext (not a subclass)
            // whose definition has no generic container; an 8-byte read at class offset 96 then
            // folds to 0.
            if (type.GetType() == typeof(TypeAnalysisContext) && type.Definition is { GenericContainerIndex.IsNull: true })
            {
                if (memory.ValueSize == 8 && memory.Addend == 96)
                    return 0;
                // instance_size folds to the definition's size, or to nothing when the lookup
                // returned null or threw.
                if (memory.ValueSize == 4 && offsetName == "instance_size" &&
                    instanceSize?.Invoke(type) is { } size)
                    return (int)size;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Follows il2cpp_get_corlib through rel32 jumps until a body matching TryCorlibRead yields the
    /// base. A missing export, unreadable body, jump cycle or non-matching body falls back to the
    /// helper's object-class global minus 0x10 (the Object slot's offset), and failing that to 0.
    /// </summary>
    private static Root FindRoot(ApplicationAnalysisContext app)
    {
        var binary = app.Binary;
        var address = binary.GetVirtualAddressOfExportedFunctionByName("il2cpp_get_corlib");
        var seen = new HashSet<ulong>();
        
        // seen ends jump chains that loop back to an address already visited.
        while (address != 0 && seen.Add(address))
        {
            Iced.Intel.Instruction[]? body;
            if (NativeBodyEquivalence.TryReadBody(binary, address, out var bytes))
                body = bytes!.Disassemble(address).ToArray();
            else if (binary.IsFileBackedData(address, 0x1000) && binary.TryMapVirtualAddressToRaw(address, out var raw))
            {
                // Without a known body, decode from up to 0x1000 file-backed bytes, keeping
                // instructions up to and including the first one that branches, returns or is
                // invalid.
                var decoded = new List<Iced.Intel.Instruction>();
                foreach (var instruction in binary.ReadByteArrayAtRawAddress(raw, 0x1000).AsMemory().Iterate(address))
                {
                    decoded.Add(instruction);
                    if (instruction.FlowControl != Iced.Intel.FlowControl.Next || instruction.IsInvalid)
                        break;
                }
                body = decoded.ToArray();
            }
            else break;
            
            // A body that is a single 64-bit rel32 jmp is a thunk, so continue at its target.
            if (body is [{ Code: Iced.Intel.Code.Jmp_rel32_64 } jump])
            {
                address = jump.NearBranchTarget;
                continue;
            }
            if (!TryCorlibRead(body, out var root))
                break;
            return new(root);
        }
        var helpers = new StrippedRuntimeHelperDiscovery(app);
        return helpers.FindClassIsAssignableFrom() != 0 && helpers.ObjectClassGlobal >= 0x10
            ? new(helpers.ObjectClassGlobal - 0x10) : new(0);
    }

    /// <summary>
    /// Accepts only nop padding, exactly one mov rax from an RIP-relative address, then retnq, with
    /// the instructions contiguous and nothing after the ret; that RIP-relative address becomes the
    /// root. Prefixes, gaps, a second load or any other instruction reject the body.
    /// </summary>
    internal static bool TryCorlibRead(IReadOnlyList<Iced.Intel.Instruction> body, out ulong root)
    {
        root = 0;
        var load = false;
        var ret = false;
        for (var i = 0; i < body.Count; i++)
        {
            var instruction = body[i];
            if (instruction.IsInvalid || instruction.HasLockPrefix || instruction.HasRepPrefix ||
                instruction.HasRepnePrefix || instruction.SegmentPrefix != Iced.Intel.Register.None ||
                ret || (i > 0 && body[i - 1].NextIP != instruction.IP))
                return false;
            
            if (instruction.Mnemonic == Iced.Intel.Mnemonic.Nop)
                continue;
            else if (!load && instruction.Mnemonic == Iced.Intel.Mnemonic.Mov &&
                     instruction.Op0Kind == Iced.Intel.OpKind.Register && instruction.Op0Register == Iced.Intel.Register.RAX &&
                     instruction.Op1Kind == Iced.Intel.OpKind.Memory && instruction.IsIPRelativeMemoryOperand)
            {
                root = instruction.IPRelativeMemoryAddress;
                load = true;
            }
            else if (load && instruction.Code == Iced.Intel.Code.Retnq)
                ret = true;
            else
                return false;
        }
        // An empty body, a missing ret or a computed address of 0 all fail.
        return load && ret && root != 0;
    }

    /// <summary>
    /// Converts an 8-byte read at address into a Prefix name from its slot offset to root. For
    /// example, root + 0x40 gives index 8 - 2 = 6, UInt16, with layout false, and 6 - 1 = 5, Int16,
    /// with layout true. A zero root, offsets below 0x10, unaligned offsets and offsets past the
    /// last slot all fail.
    /// </summary>
    internal static bool TryField(ulong root, ulong address, int width, UnityVersion version, float metadata, out string name)
    {
        name = "";
        var layout = Layout(version, metadata);
        if (root == 0 || address < root || width != 8 || layout is null || (address - root) % 8 != 0 ||
            (address - root) / 8 > 0x7FFFFFFF)
            return false;
        
        var index = (int)((address - root) / 8) - 2;
        // With layout false, offset 0xE0 (index 26, past Prefix) is a special case and maps to
        // Type.
        if (!layout.Value && address - root == 0xE0)
        {
            name = "Type";
            return true;
        }
        // With layout true, slot index 3 has no name and is rejected, and later slots shift down
        // one.
        if (layout.Value && index >= 3)
        {
            if (index == 3)
                return false;
            index--;
        }
        if (index is < 0 or >= 21)
            return false;
        name = Prefix[index];
        return true;
    }

    /// <summary>
    /// Table layout per Unity and metadata version: false for 2022.3 and 6000.0 with metadata 31 or
    /// 31.1 and for 6000.3 with 39, true for 6000.6 with 108 and 6000.7 with 111. Any other pair
    /// gives null, which makes TryField, TryResolve and both LiteralClassConstant overloads give
    /// up.
    /// </summary>
    private static bool? Layout(UnityVersion version, float metadata) => version.Major == 2022 && version.Minor == 3 && metadata is 31 or 31.1f
        ? false
        : version.Major != 6000
            ? null
            : version.Minor == 0 && metadata is 31 or 31.1f || version.Minor == 3 && metadata == 39
                ? false
                : version.Minor == 6 && metadata == 108 || version.Minor == 7 && metadata == 111
                    ? true
                    : null;
}
