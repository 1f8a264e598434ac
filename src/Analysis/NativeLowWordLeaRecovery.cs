/*
 * Changes a method's use of an 8-byte struct returned in rax into an int32 read of the struct's
 * low field. The struct has two public int32 fields, at offsets 0 and 4. Run groups the graph's
 * rows by native address and keeps each row group whose second operand is a local in rax with a
 * single definition. That definition must be a direct call to the producer. Run then checks that
 * rax survives until that address and that other rows touch the local only through 32-bit
 * registers. RewriteLea then turns the lea expansion's reads of the whole local into reads of the
 * field.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using static Iced.Intel.RegisterExtensions;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeLowWordLeaRecovery
{
    /// <summary>
    /// A producer that is generic, or declared on a generic or generic-instance type, gives null,
    /// and so does a null declaring type, because null == 0 is false.
    /// </summary>
    internal static FieldAnalysisContext? LowField(MethodAnalysisContext producer)
    {
        var type = producer.DefaultReturnType;
        return CallFrameOutputRecovery.HasOriginalSignature(producer) && producer.GenericParameters.Count == 0 && producer.DeclaringType?.GenericParameters.Count == 0 && producer.DeclaringType is not GenericInstanceTypeAnalysisContext ? LowField(type) : null;
    }

    internal static FieldAnalysisContext? LowField(TypeAnalysisContext type)
    {
        // Only a non-generic value type that is 8 bytes when passed by value on x64 can qualify.
        if (type.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE || Utils.X64CallingConventionResolver.GetByValueSize(type) != 8 || type.GenericParameters.Count != 0)
            return null;
        var fields = type.Fields.Where(f => !f.IsStatic).ToArray();
        // It needs exactly two instance fields, declared here, public, int32 and without
        // overrides, one at offset 0 and one at offset 4. For example, struct {int A @0; int B @4}
        // returns A.
        if (fields.Length != 2 || fields.Any(f => f.DeclaringType != type || f.BackingData is null || f.OverrideOffset.HasValue || f.OverrideFieldType is not null || f.OverrideAttributes.HasValue ||
                !f.Attributes.HasFlag(System.Reflection.FieldAttributes.Public) || f.DefaultFieldType.Type != LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4) ||
            fields.Count(f => f.DefaultOffset == 0) != 1 || fields.Count(f => f.DefaultOffset == 4) != 1)
            return null;
        return fields.Single(f => f.DefaultOffset == 0);
    }

    internal static bool RewriteLea(IReadOnlyList<Instruction>? rows, Iced.Intel.Instruction native, LocalVariable source, FieldAnalysisContext field, TypeAnalysisContext int32)
    {
        // It accepts only lea r32,[b+b*s] with s = 2, 4 or 8, no displacement and b the source
        // register. It must expand to exactly multiply, move and add at that IP with no
        // conversions, where product = source*s, copy = source and sum = copy+product. The four
        // locals must be distinct, and both copy and sum must sit in the destination's full
        // register.
        if (native.Code != Iced.Intel.Code.Lea_r32_m || native.HasLockPrefix || native.HasRepPrefix || native.HasRepnePrefix || native.SegmentPrefix != Iced.Intel.Register.None ||
            native.OpMask != Iced.Intel.Register.None || native.Op0Kind != Iced.Intel.OpKind.Register || !native.Op0Register.IsGPR32() || native.MemoryDisplacement64 != 0 ||
            native.MemoryIndexScale is not (2 or 4 or 8) || !string.Equals(native.MemoryBase.ToString(), source.Register.Name, StringComparison.OrdinalIgnoreCase) || native.MemoryIndex != native.MemoryBase ||
            rows is not [{ OpCode: OpCode.Multiply } multiply, { OpCode: OpCode.Move } move, { OpCode: OpCode.Add } add] ||
            rows.Any(r => r.Address != native.IP || r.NumericConversion is not null || r.WidthExtension is not null) ||
            multiply.Operands is not [LocalVariable product, var left, int scale] || !ReferenceEquals(left, source) || scale != native.MemoryIndexScale ||
            move.Operands is not [LocalVariable copy, var copySource] || !ReferenceEquals(copySource, source) ||
            add.Operands is not [LocalVariable sum, var addLeft, var addRight] || !ReferenceEquals(addLeft, copy) || !ReferenceEquals(addRight, product) ||
            new LocalVariable[] { source, product, copy, sum }.Distinct().Count() != 4 || !string.Equals(copy.Register.Name, native.Op0Register.GetFullRegister().ToString(), StringComparison.OrdinalIgnoreCase) || sum.Register.Name != copy.Register.Name)
            return false;
        // The 32-bit result is (s+1)*b mod 2^32 and depends only on b's low 32 bits. On
        // little-endian x86 those bits are the field at offset 0. With s=4, eax = 5*low(rax).
        multiply.Operands[1] = new FieldReference(field, source, 0) { NativeWidth = 4 };
        move.Operands[1] = new FieldReference(field, source, 0) { NativeWidth = 4 };
        multiply.PreservesReadTiming = move.PreservesReadTiming = true;
        // The three results become int32 to match the 4-byte field reads.
        product.Type = copy.Type = sum.Type = int32;
        return true;
    }

    /// <summary>
    /// A null control flow graph fails the final comparison, so that method is ineligible.
    /// </summary>
    internal static bool Eligible(MethodAnalysisContext method) =>
        method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar) && CallFrameOutputRecovery.HasOriginalSignature(method) &&
        method.DefaultReturnType.Type == LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 && method.AppContext.Binary is LibCpp2IL.PE.PE pe && !pe.is32Bit &&
        method.AppContext.InstructionSet is InstructionSets.X86InstructionSet && method.ControlFlowGraph?.ExceptionalEntries.Count == 0;

    internal static bool ScalarUses(IEnumerable<Instruction> graph, IReadOnlyList<Instruction> expansion, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native)
    {
        // These are the locals defined by this native instruction's expansion.
        var locals = expansion.Select(r => r.Destination).OfType<LocalVariable>().ToArray();
        foreach (var row in graph.Where(r => !expansion.Contains(r)))
        {
            // Any other row that redefines one of them breaks the single-value assumption.
            if (locals.Contains(row.Destination))
                return false;
            foreach (var value in locals)
            {
                // Taking the local's address, using it as a memory base or index, or rooting a
                // field reference at it could expose all 8 bytes, so each of these is rejected.
                if (row.Operands.Any(o => o is AddressOfOperand { Value: var value2 } && value2 == value || o is MemoryOperand m && (m.Base == value || m.Index == value) ||
                        o is FieldReference { Root.Local: var local } && local == value))
                    return false;
                // When a row has a destination, operand 0 is skipped, so only reads are checked.
                for (var i = row.Destination is null ? 0 : 1; i < row.Operands.Count; i++)
                {
                    if (!ReferenceEquals(row.Operands[i], value))
                        continue;
                    // This finds which native register supplied the operand. It does so only for
                    // rows whose native instruction writes a 32-bit register whose full register
                    // is the row's destination. For mov r32,r32, operand 1 is the source register.
                    // For add or sub r32,rm32, operand 1 is the destination register and operand 2
                    // is the second register. Every other shape gives default.
                    var lane = native.TryGetValue(row.Address, out var nativeRow) && row.NumericConversion is null && row.WidthExtension is null && row.Destination is LocalVariable definition && nativeRow.Op0Kind == Iced.Intel.OpKind.Register && nativeRow.Op0Register.IsGPR32() && string.Equals(nativeRow.Op0Register.GetFullRegister().ToString(), definition.Register.Name, StringComparison.OrdinalIgnoreCase) ?
                        row.OpCode == OpCode.Move && nativeRow.Code == Iced.Intel.Code.Mov_r32_rm32 && i == 1 && nativeRow.Op1Kind == Iced.Intel.OpKind.Register ? nativeRow.Op1Register :
                        (row.OpCode == OpCode.Add && nativeRow.Code == Iced.Intel.Code.Add_r32_rm32 || row.OpCode == OpCode.Subtract && nativeRow.Code == Iced.Intel.Code.Sub_r32_rm32) && i == 1 ? nativeRow.Op0Register :
                        (row.OpCode == OpCode.Add && nativeRow.Code == Iced.Intel.Code.Add_r32_rm32 || row.OpCode == OpCode.Subtract && nativeRow.Code == Iced.Intel.Code.Sub_r32_rm32) && i == 2 && nativeRow.Op1Kind == Iced.Intel.OpKind.Register ? nativeRow.Op1Register : default : default;
                    // The read must go through the local's own register at 32-bit width. For
                    // example, mov ecx,eax with the local in rax gives eax, whose full register is
                    // rax.
                    if (!string.Equals(lane.GetFullRegister().ToString(), value.Register.Name, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// It matches only a direct rel32 call in 64-bit mode that targets the producer's address.
    /// </summary>
    internal static bool ReturnCall(Iced.Intel.Instruction invoke, MethodAnalysisContext producer) => invoke.Code == Iced.Intel.Code.Call_rel32_64 && invoke.NearBranchTarget == producer.UnderlyingPointer;

    internal static bool Run(MethodAnalysisContext method)
    {
        if (!Eligible(method))
            return false;
        var graph = method.ControlFlowGraph!;
        // Decoded instructions are keyed by IP, and the first one is kept when an address repeats.
        var native = Utils.X86Utils.Iterate(method).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First());
        // Locals defined more than once are left out, so the matched call is known to be the
        // value's only source.
        var returnDefinitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var changed = false;
        foreach (var rows in graph.Instructions.Where(r => r.OpCode != OpCode.Nop).GroupBy(r => r.Address).ToArray())
        {
            var expansion = rows.ToArray();
            var invoke = native.GetValueOrDefault(rows.Key);
            // Calls whose return buffer was already recovered are skipped.
            if (expansion.First().Operands is not { Count: >= 2 } invokeOperands || invokeOperands[1] is not LocalVariable returned || !returnDefinitions.TryGetValue(returned, out var invocation) || invocation.ReturnBufferRecovered)
                continue;
            if (invocation.Operands is not [MethodAnalysisContext producer, ..] || LowField(producer) is not { } field || returned.Type != producer.DefaultReturnType || !string.Equals(returned.Register.Name, "rax", StringComparison.OrdinalIgnoreCase) || !ReturnCall(native.GetValueOrDefault(invocation.Address), producer))
                continue;
            // Indexing here cannot throw: ReturnCall fails on the default instruction, so it only
            // passes when a native entry exists at the call address.
            if (!PreservesReturnRegister(native, native[invocation.Address], invoke))
                continue;
            if (!ScalarUses(graph.Instructions, expansion, native))
                continue;
            // The result is ORed in, so one successful rewrite makes Run report a change.
            changed |= RewriteLea(expansion, invoke, returned, field, method.AppContext.SystemTypes.SystemInt32Type);
        }
        return changed;
    }
}
