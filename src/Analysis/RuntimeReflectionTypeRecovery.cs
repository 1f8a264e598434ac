/*
 * Rewrites IL2CPP native reflection sequences in a method's ISIL graph into managed calls to
 * Type.GetTypeFromHandle or Object.GetType. Run gates on a 64-bit PE x86 binary whose graph calls
 * one of two named reflection functions, then fetches a per-application Contract that Discover
 * builds once by matching the native bodies of Type.internal_from_handle and Object.GetType.
 * RecoverLiterals folds a conversion call, an add of the byval offset and a reflection call into
 * GetTypeFromHandle(type); RecoverObjectTypes folds a header load, the same add and the reflection
 * call into GetType on the object. Consumed rows become operand-free Nops, and Run re-resolves
 * local types when anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Analysis;

internal static class RuntimeReflectionTypeRecovery
{
    /// <summary>
    /// Holds one contract per application context. Lazy with ExecutionAndPublication makes
    /// concurrent method analyses share a single Discover run, and a null result is cached as well,
    /// so a failed discovery disables recovery for every method of that application.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Lazy<Contract?>> Contracts = new();

    internal static bool Run(MethodAnalysisContext method)
    {
        ISILControlFlowGraph graph = method.ControlFlowGraph!;
        // These checks come before Discover, so applications that fail them never pay for anchor
        // disassembly. Methods with no call named by IsReflectionName return at once.
        if (method.AppContext.Binary is not PE
            || method.AppContext.Binary.is32Bit
            || method.AppContext.InstructionSet is not X86InstructionSet
            || !graph.Instructions.Any(IsReflectionName))
            return false;
        Contract? contract = Contracts.GetValue(method.AppContext, app => new(() => Discover(app), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        if (contract is null)
            return false;
        // The native disassembly is keyed by instruction pointer and shared by the local
        // predicates through ??=, so it is built at most once per Run and only when a predicate
        // needs it.
        Dictionary<ulong, Iced.Intel.Instruction>? native = null;
        // Looks up the native instruction at the ISIL row's address and asks
        // NativeTypeHandleConversionProof whether it forms a wide address with the byval offset.
        // Both recoveries pass it as wideAddress and apply it to the add row.
        bool IsConversionCall(Instruction call)
            => (native ??= X86Utils.Disassemble(method).ToDictionary(n => n.IP)).TryGetValue(call.Address, out Iced.Intel.Instruction conversionCall)
               && NativeTypeHandleConversionProof.IsWideTypeAddress(conversionCall, contract.ByvalArgumentOffset);

        // Yields the direct near target of the native call, or of an unconditional jump only when
        // the ISIL row is flagged as a direct tail jump. Anything else yields 0, which never
        // matches Reflection because Discover removes 0 from that set.
        ulong TargetOf(Instruction call)
        {
            Dictionary<ulong, Iced.Intel.Instruction> targets = native ??= X86Utils.Disassemble(method).ToDictionary(n => n.IP);
            return targets.TryGetValue(call.Address, out Iced.Intel.Instruction target)
                   && (target.Op0Kind == Iced.Intel.OpKind.NearBranch64
                       && (target.FlowControl == Iced.Intel.FlowControl.Call
                           || target.FlowControl == Iced.Intel.FlowControl.UnconditionalBranch && call.NativeDirectTailJump))
                ? target.NearBranchTarget : 0;
        }
        // A row counts only when both its symbolic name and its resolved native target agree, so a
        // name without a known direct target is rejected.
        bool IsTypeCall(Instruction call)
            => IsReflectionName(call) && contract.Reflection.Contains(TargetOf(call));
        // Confirms a candidate conversion row names the contract's conversion address as its first
        // operand and that the native code really calls that address.
        bool IsCallTo(Instruction call)
            => call.Operands.FirstOrDefault() is ulong address
               && address == contract.Conversion
               && TargetOf(call) == address;
        bool IsObjectCall(Instruction call)
            => IsReflectionName(call) && contract.Reflection.Contains(TargetOf(call));
        // Returns the native header address proved for the add and its optional load, or null when
        // NativeObjectTypeProof finds no proof.
        ulong? HeaderAddress(Instruction add, Instruction? load)
            => NativeObjectTypeProof.HeaderAddress(native ??= X86Utils.Disassemble(method).ToDictionary(n => n.IP),
                add.Address, load?.Address);

        // |= makes object recovery run even when literal recovery changed nothing. Rows rewritten
        // here lose their string name, so IsReflectionName keeps the second pass from matching
        // them again.
        var literals = RecoverLiterals(graph, contract.ByvalArgumentOffset, contract.GetTypeFromHandle, IsTypeCall,
            IsCallTo, IsConversionCall);
        if (contract.ObjectGetType is MethodAnalysisContext objectGetType)
            literals |= RecoverObjectTypes(graph, contract.ByvalArgumentOffset, objectGetType, IsObjectCall,
                IsConversionCall, HeaderAddress);
        // The rewritten call operands carry new type information, so local types and fields are
        // resolved again.
        if (literals)
            LocalVariables.ResolveTypesAndFields(method, true);
        return literals;
    }

    /// <summary>
    /// ISIL reflection calls carry the native function's name as a string first operand.
    /// </summary>
    private static bool IsReflectionName(Instruction call)
        => call.OpCode == OpCode.Call && call.Operands.FirstOrDefault() is string name
           && (name == "il2cpp_vm_reflection_get_type_object" || name == "il2cpp_type_get_object");

    /// <summary>
    /// Conversion is the native handle-to-class routine found in internal_from_handle; Reflection
    /// holds the nonzero key function addresses; ByvalArgumentOffset is the offset reported by
    /// Il2CppClassUsefulOffsets; ObjectGetType is null when its anchor did not match.
    /// </summary>
    private sealed record Contract(
        ulong Conversion,
        HashSet<ulong> Reflection,
        long ByvalArgumentOffset,
        MethodAnalysisContext GetTypeFromHandle,
        MethodAnalysisContext? ObjectGetType);

    private static Contract? Discover(ApplicationAnalysisContext app)
    {
        long? byvalArgumentOffset = Il2CppClassUsefulOffsets.GetByvalArgumentOffset(
            app.MetadataVersion, app.Binary.is32Bit);
        // Discovery fails unless the offset is known for this metadata version and bitness,
        // exactly one internal_from_handle anchor exists with a non-empty body, and exactly one
        // public static non-generic GetTypeFromHandle takes a by-value System.RuntimeTypeHandle
        // from the same assembly as System.Object. Two candidates fail just as none do.
        if (byvalArgumentOffset is not { } byvalArgumentOffsetValue
            || app.SystemTypes.SystemTypeType
                .Methods.Where(m => IsAnchor(m, app.SystemTypes.SystemTypeType,
                    app.SystemTypes.SystemIntPtrType)).ToArray() is not [{ RawBytes.Length: > 0 } anchor]
            || app.SystemTypes.SystemTypeType.Methods.Where(m =>
                m.Name == nameof(Type.GetTypeFromHandle) && m.IsStatic
                && m.Definition is not null && m.OverrideAttributes is null
                && m.OverrideImplAttributes is null && m.OverrideReturnType is null
                && m.GenericParameters.Count == 0
                && (m.Attributes & System.Reflection.MethodAttributes.MemberAccessMask)
                    == System.Reflection.MethodAttributes.Public
                && ReferenceEquals(m.ReturnType, app.SystemTypes.SystemTypeType)
                && m.Parameters is [{ IsRef: false, OverrideParameterType: null } parameter]
                && parameter.ParameterType is { Namespace: "System", Name: "RuntimeTypeHandle", IsValueType: true } handleType
                && ReferenceEquals(m.Parameters[0].ParameterType!.DeclaringAssembly,
                    app.SystemTypes.SystemObjectType.DeclaringAssembly)).ToArray() is not [var getTypeFromHandle])
            return null;

        Il2CppApiFunctions.BaseKeyFunctionAddresses keyFunctions = app.GetOrCreateKeyFunctionAddresses();
        HashSet<ulong> addresses = new()
        {
            keyFunctions.il2cpp_type_get_object,
            keyFunctions.il2cpp_vm_reflection_get_type_object
        };
        // A key function that could not be located is 0; removing it keeps unresolved targets,
        // which TargetOf reports as 0, from counting as reflection calls.
        addresses.Remove(0);
        // Match scans the anchor's native code and returns the conversion routine's address, or 0
        // when the pattern is absent.
        ulong conversion = NativeTypeHandleConversionProof.Match(X86Utils.Disassemble(anchor).ToArray(),
            byvalArgumentOffsetValue, addresses.Contains);
        // The Object.GetType anchor is optional; when its native body does not prove the expected
        // header pattern, only literal recovery runs.
        MethodAnalysisContext? objectGetType = app.SystemTypes.SystemObjectType
            .Methods.Where(m => IsObjectAnchor(m, app.SystemTypes.SystemObjectType,
                app.SystemTypes.SystemTypeType)).ToArray() is [{ RawBytes.Length: > 0 } objectAnchor]
            && NativeObjectTypeProof.Match(X86Utils.Disassemble(objectAnchor).ToArray(),
                byvalArgumentOffsetValue, addresses.Contains)
                ? objectAnchor
                : null;
        return conversion is 0 ? null : new(conversion, addresses, byvalArgumentOffsetValue,
            getTypeFromHandle, objectGetType);
    }

    /// <summary>
    /// Recognises Type.internal_from_handle(IntPtr) as a static internal call returning Type,
    /// comparing types by reference against the application's own System.Type and IntPtr and
    /// rejecting methods with overridden attributes or signatures.
    /// </summary>
    internal static bool IsAnchor(MethodAnalysisContext method, TypeAnalysisContext systemType,
        TypeAnalysisContext intPtr)
        => method.Definition is not null
           && method.OverrideAttributes is null && method.OverrideImplAttributes is null
           && method.OverrideReturnType is null
           && method.Name == "internal_from_handle" && method.IsStatic
           && method.DeclaringType is { Namespace: "System", Name: "Type" } type
           && ReferenceEquals(type, systemType)
           && (method.Definition.iflags & (int)System.Reflection.MethodImplAttributes.InternalCall) != 0
           && method.GenericParameters.Count == 0
           && method.Parameters is [{ IsRef: false, OverrideParameterType: null } parameter]
           && ReferenceEquals(parameter.ParameterType, intPtr)
           && ReferenceEquals(method.ReturnType, systemType);

    /// <summary>
    /// Matches the shape conversion(address, targetType, 1), then source = address + offset, then
    /// dst = reflection(source), and rewrites the last row to dst = getTypeFromHandle(targetType).
    /// Every intermediate local must have a single definition and no other readers.
    /// </summary>
    internal static bool RecoverLiterals(ISILControlFlowGraph graph, long offset,
        MethodAnalysisContext getTypeFromHandle, Func<Instruction, bool> reflectionCall,
        Func<Instruction, bool> conversionCall, Func<Instruction, bool> wideAddress)
    {
        // A local with two or more definitions is absent from TargetedDefinition's view, so values
        // merged from several paths are never folded.
        var definitions = graph.Instructions.Where(i => i.Destination is LocalVariable).GroupBy(i => (LocalVariable)i.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        var parents = graph.Blocks.SelectMany(b => b.Instructions.Select(i => (Instruction: i, Block: b))).ToDictionary(x => x.Instruction, x => x.Block);

        bool TargetedDefinition(LocalVariable local, out Instruction? definition)
        {
            definition = null;
            if (!definitions.TryGetValue(local, out Instruction[]? rows) || rows is not [var single])
                return false;
            definition = single;
            return true;
        }

        // Scans every row's operands, including memory, field, element and address-of operands,
        // for the local; any third user blocks the rewrite because its producer is about to be
        // erased.
        bool Private(LocalVariable value, Instruction producer, Instruction consumer)
            => !graph.Instructions.Any(row => row != producer && row != consumer
                                              && row.Operands.Any(operand => References(operand, value)));

        bool changed = false;
        // Iterates a snapshot of the rows because matching rows are rewritten in place during the
        // loop.
        foreach (Instruction call in graph.Instructions.ToArray())
        {
            // Only calls with exactly three operands qualify: target, destination local and source
            // local.
            if (call.OpCode != OpCode.Call || call.Operands is not [_, LocalVariable dst, LocalVariable source])
                continue;
            if (!reflectionCall(call) || !TargetedDefinition(source, out Instruction? add))
                continue;
            // An add with a numeric conversion or width extension does not compute a plain address
            // and is skipped.
            if (add!.OpCode != OpCode.Add || add is not { NumericConversion: null, WidthExtension: null }
                || add.Operands is not [_, LocalVariable address, { } addressOffset])
                continue;
            object? storageArgument = add.Operands[2];
            // The conversion's third operand must equal 1 and its type must not be a
            // RuntimeClassTypeAnalysisContext. The conversion and the reflection call must lie on
            // the same side of every protected region's bounds, so the fold never moves work into
            // or out of a try range.
            if (!EqualsOffset(storageArgument, offset) || !wideAddress(add)
                || !TargetedDefinition(address, out Instruction? conversion)
                || conversion!.OpCode != OpCode.Call || conversion.Operands.Count < 4
                || !ReferenceEquals(conversion.Operands[1], address)
                || conversion.Operands[2] is not TypeAnalysisContext targetType
                || targetType is RuntimeClassTypeAnalysisContext
                || !EqualsOffset(conversion.Operands[3], 1)
                || !conversionCall(conversion) || !Private(source, add, call)
                || !Private(address, conversion, add) || !parents.TryGetValue(conversion, out Block? block) || !ExclusiveChain(block, conversion, add, call)
                || graph.ExceptionalEntries.Any(entry => Inside(entry.Item1, conversion.Address) != Inside(entry.Item1, call.Address)))
                continue;
            // Consumed rows become Nops with no operands instead of being removed from their
            // blocks; the chain walks treat Nops as transparent.
            conversion.OpCode = OpCode.Nop;
            conversion.Operands.Clear();
            add.OpCode = OpCode.Nop;
            add.Operands.Clear();
            call.Operands = [getTypeFromHandle, dst, targetType];
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Protected ranges are half-open: ProtectedEnd itself lies outside.
    /// </summary>
    private static bool Inside(ExceptionalEdge edge, ulong address)
        => address >= edge.ProtectedStart && address < edge.ProtectedEnd;

    /// <summary>
    /// Walks forward from just after conversion and succeeds only if exactly one add occurs before
    /// call and every other row between them is a Nop. It crosses into a block only when the
    /// current block has one successor with one predecessor, and the visited set ends cycles. For
    /// conversion, Nop, add, call in one block it returns true; for conversion, add, add, call it
    /// returns false at the second add.
    /// </summary>
    private static bool ExclusiveChain(Block block, Instruction conversion, Instruction add, Instruction call)
    {
        HashSet<Block> visited = [];
        int index = block.Instructions.IndexOf(conversion) + 1;
        bool candidate = false;
        while (visited.Add(block))
        {
            foreach (Instruction row in block.Instructions.Skip(index))
                if (row == call)
                    return candidate;
                else if (row == add)
                {
                    if (candidate)
                        return false;
                    candidate = true;
                }
                else if (row.OpCode != OpCode.Nop)
                    return false;

            if (block.Successors is not [{ } next] || next.Predecessors.Count != 1)
                return false;
            block = next;
            index = 0;
        }
        return false;
    }
    /// <summary>
    /// Compares an immediate of any integral width with the expected offset. For value 1, int 1,
    /// uint 1, long 1 and ulong 1 all match; a negative value never matches a ulong, and other
    /// operand kinds never match.
    /// </summary>
    private static bool EqualsOffset(object? operand, long value) => operand switch
    {
        int i => i == value,
        uint u => (long)u == value,
        long l => l == value,
        ulong u => value >= 0 && (long)u == value,
        _ => false
    };

    /// <summary>
    /// Recurses through compound operands so a local used as a memory base or index, a field's
    /// owner, an array or index, or under an address-of still counts as referenced.
    /// </summary>
    private static bool References(object? operand, LocalVariable value) => operand switch
    {
        LocalVariable local => ReferenceEquals(local, value),
        MemoryOperand memory => (memory.Base != null && References(memory.Base, value))
                                || (memory.Index != null && References(memory.Index, value)),
        FieldReference field => ReferenceEquals(field.Local, value),
        ElementReference element => References(element.Array, value) || References(element.Index, value),
        AddressOfOperand address => References(address.Value, value),
        _ => false
    };

    /// <summary>
    /// Recognises the public non-virtual instance internal call Object.GetType() with no parameters
    /// and a Type return, by reference identity against the application's System.Object and
    /// System.Type.
    /// </summary>
    internal static bool IsObjectAnchor(MethodAnalysisContext method, TypeAnalysisContext objectType,
        TypeAnalysisContext systemType)
        => method.Definition is not null
           && method.OverrideAttributes is null && method.OverrideImplAttributes is null
           && method.OverrideReturnType is null
           && ReferenceEquals(method.DeclaringType, objectType)
           && method.Name == "GetType" && !method.IsStatic && !method.IsVirtual
           && (method.Attributes & System.Reflection.MethodAttributes.MemberAccessMask)
               == System.Reflection.MethodAttributes.Public
           && (method.Definition.iflags & (int)System.Reflection.MethodImplAttributes.InternalCall) != 0
           && method.GenericParameters.Count == 0
           && method.Parameters.Count == 0
           && ReferenceEquals(method.ReturnType, systemType);

    /// <summary>
    /// Matches dst = reflection(source) where source = header + offset, and header is either a
    /// memory operand [address] or a temporary loaded once from it by a plain Move. The matched
    /// rows are folded into dst = getType(address).
    /// </summary>
    internal static bool RecoverObjectTypes(ISILControlFlowGraph graph, long offset,
        MethodAnalysisContext getType, Func<Instruction, bool> reflectionCall,
        Func<Instruction, bool> wideAddress, Func<Instruction, Instruction?, ulong?> nativeHeader)
    {
        var definitions = graph.Instructions.Where(i => i.Destination is LocalVariable)
            .GroupBy(i => (LocalVariable)i.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        var parents = graph.Blocks.SelectMany(b => b.Instructions.Select(i => (Instruction: i,
            Block: b))).ToDictionary(x => x.Instruction, x => x.Block);

        bool TargetedDefinition(LocalVariable local, out Instruction? row)
        {
            row = null;
            if (!definitions.TryGetValue(local, out Instruction[]? rows) || rows is not [var single])
                return false;
            row = single;
            return true;
        }

        bool Private(LocalVariable local, Instruction producer, Instruction consumer)
            => !graph.Instructions.Any(row => row != producer && row != consumer
                                              && row.Operands.Any(operand => References(operand, local)));

        bool changed = false;
        foreach (Instruction call in graph.Instructions.ToArray())
        {
            if (call.OpCode != OpCode.Call || call.Operands is not [_, LocalVariable dst, LocalVariable source])
                continue;
            // Rows the graph marks as recovery roots are left as they are, whether call, add or
            // load.
            if (!reflectionCall(call) || !TargetedDefinition(source, out Instruction? add)
                || graph.IsRecoveryRoot(call) || add!.OpCode != OpCode.Add)
                continue;

            if (add is { NumericConversion: null, WidthExtension: null,
                NarrowArithmeticBytes: null }
                && add.Operands is [_, { } nativeAdded, { } nativeAddend]
                && !graph.IsRecoveryRoot(add) && EqualsOffset(nativeAddend, offset)
                && wideAddress(add) && Private(source, add, call))
            {
                Instruction? loadedAdded = null;
                object offsetAddress = nativeAdded;
                // When the add reads a temporary, that temporary needs exactly one plain Move from
                // a memory operand, read by nothing but the add, and the Move becomes the header
                // operand to check.
                if (nativeAdded is LocalVariable temporary)
                {
                    if (!TargetedDefinition(temporary, out loadedAdded) || loadedAdded!.OpCode != OpCode.Move
                        || loadedAdded is not { NumericConversion: null, WidthExtension: null }
                        || loadedAdded.Operands is not [_, MemoryOperand] || graph.IsRecoveryRoot(loadedAdded)
                        || !Private(temporary, loadedAdded, add))
                        continue;
                    offsetAddress = loadedAdded.Operands[1];
                }

                // The header must be an 8-byte read at exactly [address] with no index, addend,
                // scale or special copy flags. address must hold a reference type of string,
                // class, array, generic instance, object or single-dimension array kind, and
                // differ from dst and source. With a load, ExclusiveChain allows one add between
                // load and call; without one, DirectChain starts at the add. The exception-region
                // check compares the native header address with the call.
                if (offsetAddress is MemoryOperand { Base: LocalVariable address } header && header.Index is null
                    && header.Addend is 0 && header.Scale is 0
                    && header.ValueSize is 8 && !header.IsRecoveredLane && !header.IsWholeValueCopy
                    && !header.IsExactWidthView && !header.PreserveWholeCopyOnAlias
                    && !address.TypeFromSiblingSlotVersion
                    && address.Type is { IsValueType: false } type
                    && type is not RuntimeClassTypeAnalysisContext
                    && type.Type is Il2CppTypeEnum.IL2CPP_TYPE_STRING
                                    or Il2CppTypeEnum.IL2CPP_TYPE_CLASS
                                    or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
                                    or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
                                    or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT
                                    or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY
                    && address != dst && address != source
                    && nativeHeader(add, loadedAdded) is { } headerAddress
                    && parents.TryGetValue(loadedAdded ?? add, out Block? exclusiveBlock)
                    && (loadedAdded != null
                        ? ExclusiveChain(exclusiveBlock, loadedAdded, add, call)
                        : DirectChain(exclusiveBlock, add, call))
                    && !graph.ExceptionalEntries.Any(entry =>
                        Inside(entry.Item1, headerAddress) != Inside(entry.Item1, call.Address)))
                {
                    // The load row is erased only when one was matched; a direct memory operand
                    // has no separate row.
                    if (loadedAdded is not null)
                    {
                        loadedAdded.OpCode = OpCode.Nop;
                        loadedAdded.Operands.Clear();
                    }
                    add.OpCode = OpCode.Nop;
                    add.Operands.Clear();
                    call.Operands = [getType, dst, address];
                    changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Like ExclusiveChain but starting after the add: only Nops may stand between it and call,
    /// along the same single-successor, single-predecessor blocks, with the visited set ending
    /// cycles.
    /// </summary>
    private static bool DirectChain(Block block, Instruction add, Instruction call)
    {
        HashSet<Block> visited = [];
        int index = block.Instructions.IndexOf(add) + 1;
        while (visited.Add(block))
        {
            foreach (Instruction row in block.Instructions.Skip(index))
                if (row == call)
                    return true;
                else if (row.OpCode != OpCode.Nop)
                    return false;
            if (block.Successors is not [{ } next] || next.Predecessors.Count != 1)
                return false;
            block = next;
            index = 0;
        }
        return false;
    }
}
