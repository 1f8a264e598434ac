/*
 * Finds direct calls in a 64-bit PE method's graph whose only argument is a one-field scalar value
 * type carried in rdx and set to zero, and marks the move that writes that zero so its read timing
 * is kept. Run filters call instructions by target signature. It then checks that the method's
 * unwind range is a self-contained, file-backed byte span, disassembles those bytes, and gets from
 * FindZeroArguments a map from call address to setup address. A call is accepted only when its
 * direct target resolves to exactly that method and Preserve finds a single zero move at the setup
 * address, in the same block and before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Preserves direct non-virtual arguments materialized as zero when the
/// formal parameter is a scalar structure carrier. A sole private definition
/// reaching the call through single-fact moves is required.
/// </summary>
internal static partial class NativeScalarZeroArgumentRecovery
{
    /// <summary>
    /// The integer registers the Windows x64 calling convention treats as caller-saved.
    /// </summary>
    private static readonly Register[] Volatile =
    [
        Register.RAX, Register.RCX, Register.RDX, Register.R8,
        Register.R9, Register.R10, Register.R11
    ];

    internal static bool Run(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries analysed with the x86 instruction set qualify, and a control
        // flow graph is needed to locate writers.
        if (method.ControlFlowGraph is not { } graph || method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } binary ||
            method.AppContext.InstructionSet is not X86InstructionSet)
        {
            return false;
        }

        // Calls already rewritten for a return buffer are skipped. OriginalSignature requires an
        // oversized structure return, whose hidden buffer pointer takes rcx, so the real argument
        // is the local at operand 3 and Preserve expects it in rdx.
        var calls = graph.Instructions.Where(c => c.OpCode == OpCode.Call && c.Operands.Count is 4 or 5 &&
                                                 !c.ReturnBufferRecovered && !c.NativeTrailingReturnBuffer &&
                                                 c.Operands[0] is MethodAnalysisContext target &&
                                                 OriginalSignature(target) && c.Operands[3] is LocalVariable)
            .ToArray();
        if (calls.Length == 0)
        {
            return false;
        }

        // The unwind range must start exactly at the method pointer and be at most 0x4000 bytes
        // long. It must have no exceptional entries and closed direct entries, and map
        // contiguously to raw file bytes: for a 0x100-byte range, the raw offsets of the first and
        // last byte must differ by exactly 0xFF.
        if (!NativeUnwindFunctionOwnership.TryGetRange(binary, method.UnderlyingPointer, out var start, out var end, true) ||
            start != method.UnderlyingPointer || end <= start || end - start > 0x4000 ||
            !NativeExceptionalEntryProof.TryRead(binary, start, end, out var entries, out _) || entries.Count != 0 ||
            !NativeExceptionalEntryProof.HasClosedDirectEntries(binary, start, checked((int)(end - start))) ||
            !binary.IsFileBackedData(start, checked((int)(end - start))) ||
            !binary.TryMapVirtualAddressToRaw(start, out var raw) ||
            !binary.TryMapVirtualAddressToRaw(end - 1, out var rawEnd) || raw < 0 ||
            rawEnd - raw != (long)(end - start - 1) || rawEnd >= binary.RawLength)
        {
            return false;
        }

        // The checked casts throw rather than wrap if the length ever exceeded int range.
        var bytes = new byte[checked((int)(end - start))];
        Array.Copy(binary.GetRawBinaryArray(), raw, bytes, 0, bytes.Length);
        // Disassembling at start gives instructions their virtual addresses, so setup keys line up
        // with call.Address.
        var setups = FindZeroArguments(X86Utils.Disassemble(bytes, start), AcceptsCallTarget);
        var accepted = false;
        foreach (var call in calls)
        {
            var target = (MethodAnalysisContext)call.Operands[0];
            // The decoded direct target must equal the target's pointer, and that address must map
            // to this one method context only. An address shared by several methods is rejected.
            if (WriteBarrierRecovery.TryGetDirectCallTarget(method, call, out var direct) &&
                direct == target.UnderlyingPointer && method.AppContext.MethodsByAddress.TryGetValue(direct, out var owners) &&
                owners.Count == 1 && ReferenceEquals(owners[0], target) &&
                setups.TryGetValue(call.Address, out var setup) &&
                Preserve(graph, call, target.Parameters[0].DefaultParameterType, setup))
            {
                accepted = true;
                // Tracing is printed only when the variable is exactly "1".
                if (Environment.GetEnvironmentVariable("CPP2IL_SCALAR_ZERO_TRACE") == "1")
                {
                    Console.Error.WriteLine($"[scalar-zero] {method.FullName} {call.Address:X}: accepted");
                }
            }
        }

        return accepted;

        // True when an unwind range begins exactly at the address, not merely contains it.
        bool StartsFunction(ulong address) =>
            NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var functionStart, out _, false) && functionStart == address;

        // A call target qualifies if it starts a function, matches a known register-preserving
        // helper, or is a five-byte stateless entry thunk.
        bool AcceptsCallTarget(ulong address)
        {
            if (StartsFunction(address) || NativeHelperRegisterPreservationProof.Matches(method, address))
            {
                return true;
            }
            // The five thunk bytes must be file-backed and contiguous in the raw file, so address
            // + 4 must map to exactly thunkRaw + 4.
            if (!binary.IsFileBackedData(address, 5) || !binary.TryMapVirtualAddressToRaw(address, out var thunkRaw) ||
                !binary.TryMapVirtualAddressToRaw(address + 4, out var thunkRawEnd) || thunkRaw < 0 ||
                thunkRawEnd - thunkRaw != 4 || thunkRawEnd >= binary.RawLength)
            {
                return false;
            }
            byte[] thunk = new byte[5];
            Array.Copy(binary.GetRawBinaryArray(), thunkRaw, thunk, 0, 5);
            return NativeReturnedOutputPointerProof.IsStatelessEntryThunk(thunk, address, StartsFunction);
        }
    }

    /// <summary>
    /// Accepts only static, concrete, non-generic targets whose metadata is unmodified by
    /// overrides. Each needs one scalar-layout parameter and a value-type return whose fields are
    /// unmodified and which is returned through a hidden buffer.
    /// </summary>
    internal static bool OriginalSignature(MethodAnalysisContext target) =>
        target.Definition != null && target.Definition.MethodPointer != 0 &&
        target.UnderlyingPointer == target.Definition.MethodPointer && target.IsStatic && !target.IsAbstract &&
        target is not ConcreteGenericMethodAnalysisContext && target.GenericParameters.Count == 0 &&
        target.OverrideAttributes == null && target.OverrideImplAttributes == null &&
        target.OverrideReturnType == null && (target.DefaultAttributes & MethodAttributes.PinvokeImpl) == 0 &&
        target.DeclaringType is { Definition: not null, OverrideAttributes: null, OverrideBaseType: null } declaring &&
        !GenericInstantiation.HasAnyGenericParameters(declaring) && declaring is not WrappedTypeAnalysisContext &&
        declaring is not GenericInstanceTypeAnalysisContext && target.Definition.parameterCount == 1 &&
        target.Parameters.Count == 1 && target.Parameters[0] is { Definition: not null, OverrideParameterType: null, OverrideAttributes: null } parameter &&
        ScalarLayout(parameter.DefaultParameterType, out _) &&
        target.DefaultReturnType is { Definition: not null, IsValueType: true } returnType && !GenericInstantiation.HasAnyGenericParameters(returnType) && returnType is not WrappedTypeAnalysisContext && returnType is not GenericInstanceTypeAnalysisContext &&
        returnType.OverrideAttributes == null && returnType.OverrideBaseType == null &&
        returnType.Fields.All(f => f.BackingData != null && f.OverrideAttributes == null && f.OverrideFieldType == null &&
            f.OverrideOffset == null) && X64CallingConventionResolver.IsReturningAnOversizedStructure(target);

    /// <summary>
    /// Recognises a value type with exactly one instance field of a 1, 2, 4 or 8-byte integer type
    /// at offset 0, declared on the type itself. On failure size is left at 0.
    /// </summary>
    internal static bool ScalarLayout(TypeAnalysisContext type, out int size)
    {
        size = 0;
        if (type.Definition == null || type.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE || type.IsEnumType ||
            GenericInstantiation.HasAnyGenericParameters(type) || type is WrappedTypeAnalysisContext || type is GenericInstanceTypeAnalysisContext ||
            type.OverrideAttributes != null || type.OverrideBaseType != null ||
            type.Fields.Where(f => !f.IsStatic).ToArray() is not [{ BackingData: not null, OverrideAttributes: null,
            OverrideFieldType: null, OverrideOffset: null, DefaultOffset: 0 } field] ||
            !ReferenceEquals(field.DeclaringType, type))
        {
            return false;
        }

        // Any other field type, such as bool, char or float, maps to 0 and is rejected below.
        size = field.DefaultFieldType.Type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_I1 or Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
            Il2CppTypeEnum.IL2CPP_TYPE_I2 or Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => 4,
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 => 8,
            _ => 0
        };
        // InstanceSize must be exactly 16 more than the field width, and the inline layout with
        // 8-byte pointers must agree: a lone int field gives size 4, so InstanceSize must be 20
        // and fieldSize 4.
        return size != 0 && (long)type.Definition.InstanceSize == 16 + size &&
               GenericFieldLayout.TryGetInlineSizeAndAlignment(type, 8, 0, false, out var fieldSize, out _) &&
               fieldSize == size;
    }

    internal static bool Preserve(ISILControlFlowGraph graph, Instruction call, TypeAnalysisContext formal, ulong setup)
    {
        // The argument must be a non-parameter local typed exactly as the formal parameter, not
        // typed from a sibling slot, and held in rdx.
        if (!ScalarLayout(formal, out var size) || call.Operands.Count < 4 || call.Operands[3] is not LocalVariable argument ||
            !ReferenceEquals(argument.Type, formal) || argument.TypeFromSiblingSlotVersion || argument.ParameterIndex >= 0 || argument.Register.Name != "rdx")
        {
            return false;
        }

        // Exactly one instruction may write the argument: a plain two-operand move at the
        // disassembled setup address, with no conversion or width extension, whose source resolves
        // to zero.
        var writers = graph.Instructions.Where(r => r.Destination == argument).ToArray();
        // Dominator information is built once here and reused by every recursive IsZeroValue step.
        var dominators = DominatorInfo.ForDominanceQueries(graph);
        if (writers is not [{ OpCode: OpCode.Move, Operands.Count: 2 } writer] || writer.Address != setup ||
            writer.NumericConversion != null || writer.WidthExtension != null || writer.CarriesASpellableConversion ||
            !IsZeroValue(writer.Operands[1], writer, []))
        {
            return false;
        }

        // The writer must sit in the call's own block and come before the call.
        var block = graph.FindBlockByInstruction(call);
        if (block == null || !ReferenceEquals(graph.FindBlockByInstruction(writer), block) ||
            block.Instructions.IndexOf(writer) >= block.Instructions.IndexOf(call))
        {
            return false;
        }
        // The flag is set only after every check passes, so a rejected call leaves the graph
        // untouched.
        writer.PreservesReadTiming = true;
        return true;

        // Accepts a literal int, uint, long or ulong zero, or follows a chain of plain moves back
        // to one. Each local in the chain needs a single definition that dominates its consumer
        // and precedes it within a shared block. For rdx = b; b = a; a = 0, the chain goes b, then
        // a, then 0, giving true. The seen set stops cycles and caps the chain at 16 locals.
        bool IsZeroValue(object? value, Instruction consumer, HashSet<LocalVariable> seen)
        {
            if (value is int i && i == 0 || value is uint u && u == 0 || value is long l && l == 0 || value is ulong q && q == 0)
            {
                return true;
            }
            if (value is not LocalVariable local || local.ParameterIndex >= 0 || !seen.Add(local) || seen.Count > 16)
            {
                return false;
            }
            var definitions = graph.Instructions.Where(r => r.Destination == local).ToArray();
            return definitions is [{ OpCode: OpCode.Move } copy] && copy.Operands != null && copy.Operands.Count == 2 &&
                   !copy.CarriesASpellableConversion && copy.WidthExtension == null && copy.NumericConversion == null &&
                   graph.FindBlockByInstruction(copy) is { } copyBlock &&
                   graph.FindBlockByInstruction(consumer) is { } consumerBlock &&
                   dominators.Dominates(copyBlock, consumerBlock) &&
                   (!ReferenceEquals(copyBlock, consumerBlock) ||
                    copyBlock.Instructions.IndexOf(copy) < copyBlock.Instructions.IndexOf(consumer)) &&
                   IsZeroValue(copy.Operands[1], copy, seen);
        }
    }
}
