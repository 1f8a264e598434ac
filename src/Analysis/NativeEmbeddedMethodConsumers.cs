using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>Certify bounded consumers of an embedded callee view.</summary>
internal static class NativeEmbeddedMethodConsumers
{
    internal static Dictionary<LocalVariable, TypeAnalysisContext> NamedCallResults(MethodAnalysisContext caller)
    {
        var results = new Dictionary<LocalVariable, TypeAnalysisContext>();
        if (caller.ControlFlowGraph == null)
            return results;
        foreach (var call in caller.ControlFlowGraph.Instructions)
            if (call.OpCode == OpCode.Call && call.Destination is LocalVariable destination
                && call.Operands[0] is MethodAnalysisContext callee
                && callee.ReturnType.Type != Il2CppTypeEnum.IL2CPP_TYPE_VOID)
                results[destination] = callee.ReturnType;
        return results;
    }

    internal static bool CanName(MethodAnalysisContext caller, Instruction call, TypeAnalysisContext result,
        out string refusal, bool strict = true, Func<FieldAnalysisContext, bool>? readableField = null)
    {
        bool ConflictsWithStructHome(LocalVariable local, TypeAnalysisContext nominal)
        {
            var existing = local.Type;
            return existing is { IsValueType: true }
                   && existing.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST
                   && !ReferenceEquals(existing, nominal);
        }

        refusal = "result";
        if (call.OpCode != OpCode.Call || call.Destination is not LocalVariable destination
            || call.NumericConversion != null || call.WidthExtension != null || call.ReturnBufferRecovered
            || caller.ControlFlowGraph == null)
            return false;
        if (result.IsValueType && !string.Equals(destination.Register.Name, "rax", StringComparison.OrdinalIgnoreCase))
        {
            refusal = "integer-result-register";
            return false;
        }

        // Proof: nominal return method witnesses are certified boundaries for this view,
        // but other coherent outgoing ownership cannot be treated as owner-free.
        if (NativeNominalReturnMethodInfoProof.ReachesUnresolvedMemberStore(caller.ControlFlowGraph, call))
        {
            refusal = "unresolved-store";
            return false;
        }

        if (!result.IsValueType && caller.ReturnType.IsValueType
            && NativeNominalReturnMethodInfoProof.ReferenceCarrierReachesReturn(caller.ControlFlowGraph, call))
        {
            refusal = "scalar-return-carrier";
            return false;
        }

        // Proof: RAX carries an enum or integral-compatible owner only; an interface,
        // class, generic, pointer, or array return would otherwise be laundered as a
        // scalar simply because the register and certificate lookup match.
        if (result.IsValueType && !NativeEmbeddedMethodInfoRecovery.IntegerRegisterResult(caller.ReturnType)
            && NativeNominalReturnMethodInfoProof.ReferenceCarrierReachesReturn(caller.ControlFlowGraph, call))
        {
            refusal = "non-integral-return-carrier";
            return false;
        }

        if (ConflictsWithStructHome(destination, result))
        {
            refusal = "result-struct-home";
            return false;
        }

        var types = new Dictionary<LocalVariable, TypeAnalysisContext> { [destination] = result };
        readableField ??= field => NativeReadableFieldView.CanRead(caller, field);

        var rows = caller.ControlFlowGraph.Instructions.ToArray();
        bool invalid = false;
        var existing = new Dictionary<LocalVariable, TypeAnalysisContext>();
        var declaredResults = NamedCallResults(caller);
        var definitions = rows.Where(r => r.Destination is LocalVariable)
            .GroupBy(r => (LocalVariable)r.Destination!)
            .ToDictionary(g => g.Key, g => g.ToArray());

        bool ReadField(FieldAnalysisContext field, int width)
        {
            // Any method-local read is part of this analysis's I/O contract, including a
            // public generic/collection field sampled while proving an opaque callee keeps
            // an enum result generic.  A certified nominal facade may hide an ordinary
            // read of the receiver; ownership remains the stricter predicate below.
            return IlGenerator.IsFieldVisibleFrom(field, caller)
                || (strict && width == caller.AppContext.Binary.PointerSizeBytes && readableField(field))
                || (strict && NativeFinalReadReplay.CanRead(caller, field, width));
        }

        IEnumerable<MethodAnalysisContext> Targets(Instruction row)
        {
            if (row.Operands[0] is MethodAnalysisContext direct)
                return [direct];
            return row.Operands[0] is ulong address
                   && caller.AppContext.MethodsByAddress.TryGetValue(address, out var overloads)
                ? overloads
                : [];
        }

        bool SameOwnerAccessible(MethodAnalysisContext method)
        {
            var current = caller.DeclaringType;
            if (current == null)
                return false;
            if (ReferenceEquals(method.DeclaringType, current))
                return true;
            return method.Visibility switch
            {
                System.Reflection.MethodAttributes.Public => true,
                System.Reflection.MethodAttributes.Assembly => ReferenceEquals(method.DeclaringType?.DeclaringAssembly, current.DeclaringAssembly),
                System.Reflection.MethodAttributes.Family => method.DeclaringType != null && current.IsAssignableTo(method.DeclaringType),
                System.Reflection.MethodAttributes.FamORAssem => ReferenceEquals(method.DeclaringType?.DeclaringAssembly, current.DeclaringAssembly) || (method.DeclaringType != null && current.IsAssignableTo(method.DeclaringType)),
                System.Reflection.MethodAttributes.FamANDAssem => method.DeclaringType != null && ReferenceEquals(method.DeclaringType.DeclaringAssembly, current.DeclaringAssembly) && current.IsAssignableTo(method.DeclaringType),
                _ => false,
            };
        }

        // An exact class/struct operand names its resolved storage type.  An enum
        // carrier is an original scalar, an abstract class can be a base read hidden
        // by a derived-layout offset, and an interface-owned offset names an
        // implementation below the interface.  Keep those public syntax facts out of
        // the internal type-analysis context and recover a complete member path.
        TypeAnalysisContext? OperandType(object operand)
        {
            switch (operand)
            {
                case LocalVariable local when existing.TryGetValue(local, out var inferred):
                    return inferred;
                case LocalVariable local:
                    return local.Type ?? (local.IsThis ? caller.DeclaringType : null);
                case FieldReference reference:
                    return reference.Field.FieldType;
                case MemoryOperand memory when memory.Index == null
                    && OperandType(memory.Base) is { } compound
                    && compound is not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext and not RuntimeClassTypeAnalysisContext
                    && MetadataResolver.TryFindLeafFieldPath(compound, memory.Addend, memory.ValueSize, caller, out var path)
                    && path.Count != 0:
                    return path[^1].FieldType;
                default:
                    return null;
            }
        }

        bool ProvenScalar(object operand)
        {
            var type = OperandType(operand);
            return type is { IsValueType: false } and not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext and not RuntimeClassTypeAnalysisContext;
        }

        // A flat scalar absorbs one value-typed member in its original home.  A class
        // carrier never does; mixed scalar/class source forms are refused by the caller.
        bool ProvenStructScalar(object operand, HashSet<LocalVariable> seen)
        {
            if (operand is byte or sbyte or short or ushort or int or uint or long or ulong or float or double)
                return true;
            if (operand is not LocalVariable scalar || !seen.Add(scalar) || !definitions.TryGetValue(scalar, out var producers) || producers.Length == 0)
                return false;
            return producers.All(row => row.OpCode == OpCode.Move
                                        && row.Operands.Count == 2
                                        && ProvenStructScalar(row.Operands[1], [..seen]));
        }

        bool ProvenStructReference(object operand, HashSet<LocalVariable> seen)
        {
            if (operand is not LocalVariable reference || !seen.Add(reference) || !definitions.TryGetValue(reference, out var producers))
                return false;
            return producers.Any(row => (row.OpCode is OpCode.Add or OpCode.Subtract && row.SourcesAndConstants.Any(ProvenScalar))
                || (row.OpCode is OpCode.Move or OpCode.Phi && row.SourcesAndConstants.Any(source => ProvenStructReference(source, [..seen]))));
        }

        bool MemberAccess(object operand, bool read = true)
        {
            if (operand is FieldReference field)
                return !(read ? ReadField(field.Field, field.Access?.Item2 ?? 0) : IlGenerator.IsFieldVisibleFrom(field.Field, caller))
                       || MemberAccess(field.Parent);
            if (operand is AddressOfOperand address)
                return MemberAccess(address.Value, read: false);
            if (operand is MemoryOperand memory)
            {
                // Backends can spell the same otherwise-new interface-owned owner as
                // the class declaration.  Certify the exact storage member before the
                // ordinary view prepass can reject an otherwise coherent embedded use.
                if (!strict)
                {
                    var ownerType = OperandType(memory.Base);
                    if (ownerType != null && ownerType is not RuntimeClassTypeAnalysisContext
                        && memory.Index == null
                        && MetadataResolver.FindFieldAtOffset(ownerType, memory.Addend, false) is { } atOffset
                        && !(read ? ReadField(atOffset, memory.ValueSize) : IlGenerator.IsFieldVisibleFrom(atOffset, caller)))
                        return true;
                    return MemberAccess(memory.Base) || MemberAccess(memory.Index);
                }
                // Native member accesses address the base owner through ordinary local
                // variables or a closed global carrier.  Demanding a trusted static type
                // here would reject exact embedded storage-address calls (for example an
                // NSNumber-valued speed property returning through RAX) that the SSA
                // type propagation has not yet reached, while still certifying the exact
                // member and visibility through the existing type-free resolver.
                var owner = memory.Base is LocalVariable ownerLocal
                            && declaredResults.TryGetValue(ownerLocal, out var named)
                                ? named
                                : OperandType(memory.Base);
                if (owner != null && owner is not RuntimeClassTypeAnalysisContext
                    && memory.Index == null && MetadataResolver.TryFindLeafFieldPath(owner, memory.Addend, memory.ValueSize, caller, out var path)
                    && path.Where((member, i) => !(read || i != path.Count - 1 ? ReadField(member, memory.ValueSize) : IlGenerator.IsFieldVisibleFrom(member, caller))).Any())
                    return true;
                return MemberAccess(memory.Base) || MemberAccess(memory.Index);
            }
            return false;
        }

        bool ExistingMemberAccess(Instruction row)
        {
            return row.Operands.Where((operand, i) => MemberAccess(operand, NativeReadableFieldView.ReadOperand(row, i))).Any();
        }

        bool ExistingCalleeAccess(Instruction row)
        {
            return row.IsCall && Targets(row).Any(m => !SameOwnerAccessible(m));
        }

        TypeAnalysisContext? LocalType(object operand)
        {
            switch (operand)
            {
                case LocalVariable local:
                    return types.GetValueOrDefault(local);
                // Proof: an arbitrary recovered nominal offset is still not a field.
                // Only contiguous declared members, identified by paired index/value
                // width, can contribute their exact target owner to this view.
                case MemoryOperand memory:
                {
                    var owner = LocalType(memory.Base);
                    if (owner == null)
                        return null;
                    if (memory.Index == null && memory.Scale == 0 && memory.ValueSize > 0
                        && MetadataResolver.TryFindLeafFieldPath(owner, memory.Addend, memory.ValueSize, caller, out var path) && path.Count > 0
                        && !path.Any(f => !ReadField(f, memory.ValueSize) || caller.DeclaringType == null
                                          || !NativeEmbeddedMethodInfoRecovery.Accessible(f.FieldType, caller.DeclaringType))
                        && MetadataResolver.EstimateFieldSize(path[^1], caller.AppContext.Binary.PointerSizeBytes) == memory.ValueSize)
                        return path[^1].FieldType;
                    invalid = true;
                    return null;
                }
                case FieldReference field when field.Local != null && types.ContainsKey(field.Local):
                {
                    for (FieldReference? part = field; part != null; part = part.Parent)
                        if (!ReadField(part.Field, part.Access?.Item2 ?? 0))
                            invalid = true;
                    return field.Field.FieldType;
                }
                case AddressOfOperand address:
                    if (LocalType(address.Value) != null) invalid = true;
                    return null;
                default:
                    return null;
            }
        }

        // Seed later SSA/register definitions from the assignment using their normalization.
        for (bool addedExisting = true; addedExisting;)
        {
            addedExisting = false;
            foreach (var row in rows.Where(r => r.OpCode == OpCode.Move && r.Operands is [LocalVariable { } l, var source]
                                                && !existing.ContainsKey(l) && OperandType(source) != null))
            {
                existing.Add((LocalVariable)row.Operands[0], OperandType(row.Operands[1])!);
                addedExisting = true;
            }
        }

        // Any other scalarized use of a pointer is a conflicting use of the same object.
        foreach (var row in rows)
        {
            if (!row.IsCall)
                continue;

            var addressParameter = row.OpCode == OpCode.Call ? 2 : 1;
            foreach (var target in Targets(row))
            {
                for (var i = 0; i < target.Parameters.Count; i++)
                {
                    var operandIndex = addressParameter + (target.IsStatic ? 0 : 1) + i;
                    if (operandIndex >= row.Operands.Count)
                        continue;

                    var parameterType = target.Parameters[i].ParameterType;
                    var argument = row.Operands[operandIndex];
                    if (parameterType is { IsValueType: true, IsEnumType: false } and { Type: Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST }
                        && ProvenStructScalar(argument, []))
                    {
                        refusal = "scalar-struct-argument";
                        return false;
                    }
                    if (parameterType is ByRefTypeAnalysisContext && ProvenStructReference(argument, []))
                    {
                        refusal = "raw-member-address";
                        return false;
                    }
                }
            }
        }

        if (NativeNominalReturnMethodInfoProof.HasUncertifiedFrameAddress(caller.ControlFlowGraph))
        {
            if (LayoutProbe.Enabled)
            {
                foreach (var probeRow in rows)
                for (var operandIndex = 0; operandIndex < probeRow.Operands.Count; operandIndex++)
                    if (probeRow.Operands[operandIndex] is AddressOfOperand address
                        && address.Value is LocalVariable frameOwner
                        && ValueTypeStackBufferRecovery.TryGetStackOffset(frameOwner, out var offset))
                        LayoutProbe.RecordNote("embedded-frame-contract",
                            caller.FullName, probeRow.Address.ToString("X"), offset.ToString(),
                            frameOwner.Type?.FullName ?? "-", probeRow.OpCode.ToString(),
                            operandIndex.ToString(),
                            probeRow.IsCall ? probeRow.Operands[0].ToString() ?? "-" : "-",
                            caller.FrameAccessWidths.GetValueOrDefault((probeRow, operandIndex)).ToString());
            }
            refusal = "uncertified-frame";
            return false;
        }

        if (rows.Any(ExistingMemberAccess))
        {
            refusal = "existing-member-access";
            return false;
        }

        if (rows.Any(ExistingCalleeAccess))
        {
            refusal = "existing-callee-access";
            return false;
        }

        // Use local dataflow to cover the register-to-SSA copies left by the v4 CFG:
        // a typed pointer may be carried through several locals before its member loads.
        for (bool added = true; added;)
        {
            added = false;
            foreach (var row in rows)
            {
                foreach (var address in row.Operands.OfType<AddressOfOperand>())
                    LocalType(address);

                var typedOperands = row.SourcesAndConstants.Select(LocalType).OfType<TypeAnalysisContext>().ToArray();
                if (invalid)
                {
                    refusal = "member-view";
                    return false;
                }
                if (typedOperands.Length == 0)
                    continue;

                // A callee's declared result forms a view only downstream; it is not
                // evidence that this caller's parameter/temporary used the same layout.
                if (row.IsCall)
                {
                    var targets = Targets(row).ToArray();
                    var receiverIndex = row.OpCode == OpCode.Call ? 2 : 1;
                    var receiver = row.Operands.Count > receiverIndex ? LocalType(row.Operands[receiverIndex]) : null;
                    if (receiver != null && targets.Length > 0 && !targets.Any(m => m.IsStatic || (m.DeclaringType != null && receiver.IsAssignableTo(m.DeclaringType))))
                    {
                        refusal = "receiver-contract";
                        return false;
                    }
                    if (row.Destination is LocalVariable calleeResult && targets.Length > 0 && targets.All(m => ReferenceEquals(m.ReturnType, targets[0].ReturnType)) && !types.ContainsKey(calleeResult))
                    {
                        if (ConflictsWithStructHome(calleeResult, targets[0].ReturnType))
                        {
                            refusal = "callee-result-struct-home";
                            return false;
                        }
                        types.Add(calleeResult, targets[0].ReturnType);
                        added = true;
                    }
                }
                // Direct copies must not preserve a struct view through arbitrary arithmetic.
                else if (row.OpCode is not (OpCode.Move or OpCode.Phi or OpCode.Return)
                         && typedOperands.Any(t => t.IsValueType && t.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST))
                {
                    refusal = "struct-scalar-use";
                    return false;
                }

                // Any value/reference mixture is an ill-typed scalar use. A nominal address
                // alias is safe only as a plain representation copy; arithmetic and branch
                // comparisons require the carrier's scalar identity rather than its owner.
                if (typedOperands.Any(t => !t.IsValueType)
                    && row.OpCode is not (OpCode.Move or OpCode.Phi or OpCode.Call or OpCode.CallVoid or OpCode.Return
                        or OpCode.IsInstance or OpCode.AsInstance or OpCode.CastClass or OpCode.CheckEqual or OpCode.CheckNotEqual))
                {
                    refusal = "reference-arithmetic";
                    return false;
                }

                // Proof: a certified value copy pins its alias to the value operand,
                // while an exact reference copy keeps the ordinary dataflow path open.
                TypeAnalysisContext? inferred = null;
                if (row.OpCode == OpCode.Move && row.Operands.Count == 2)
                    inferred = LocalType(row.Operands[1]);
                else if (row.OpCode == OpCode.Phi)
                {
                    var first = typedOperands[0];
                    // Proof: a constant zero is a typed null reference. It cannot
                    // choose a value-typed member view; two proven reference owners
                    // remain ambiguous and refuse through first differing from second.
                    bool AccidentalNull(object source)
                    {
                        var type = LocalType(source);
                        return type == null && source switch
                        {
                            int zero => zero == 0,
                            long zero => zero == 0,
                            ulong zero => zero == 0,
                            _ => false,
                        };
                    }
                    if (row.Operands.Skip(1).Any(source => AccidentalNull(source) ? first.IsValueType : !ReferenceEquals(LocalType(source), first)))
                    {
                        refusal = "mixed-phi";
                        return false;
                    }
                    inferred = first;
                }
                if (inferred != null && row.Destination is LocalVariable target)
                {
                    // Allow the exact reference choice to propagate through a constant-zero
                    // join, but keep the certified-value rule: a struct in an otherwise
                    // incompatible-reference join is a carrier conflict, not an accident.
                    if (!(result.IsValueType || !inferred.IsValueType
                          || inferred.Type is Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE or Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST))
                        continue;
                    if (ConflictsWithStructHome(target, inferred))
                    {
                        refusal = "member-struct-home";
                        return false;
                    }
                    if (types.TryGetValue(target, out var previous))
                    {
                        if (!ReferenceEquals(previous, inferred))
                        {
                            refusal = "conflicting-view";
                            return false;
                        }
                    }
                    else
                    {
                        types.Add(target, inferred);
                        added = true;
                    }
                }
            }
        }

        // Proof: managed ordered-comparison opcodes carry typed operands; an unvisited
        // value memory load would otherwise preserve only its width and hide its result.
        if (rows.Any(r => r.OpCode is OpCode.CheckGreaterThan or OpCode.CheckLessThan or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual
                          && r.SourcesAndConstants.OfType<MemoryOperand>().Any(m => OperandType(m) == null && LocalType(m) == null)))
        {
            refusal = "untyped-ordered-load";
            return false;
        }

        refusal = "";
        return true;
    }
}
