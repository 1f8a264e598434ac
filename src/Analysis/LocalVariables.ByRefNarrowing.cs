using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cpp2IL.Core.Analysis;

public static partial class LocalVariables
{
    /// <summary>
    /// Narrows local slots whose address is passed to a by-ref parameter of a more derived
    /// managed reference type, provided that every other use of the slot accepts that type.
    /// </summary>
    internal static bool NarrowExactByRefReferenceSlots(List<Instruction> instructions)
    {
        //Calls that return through a hidden buffer do not use the ordinary argument layout.
        bool HasOrdinaryArguments(MethodAnalysisContext target)
        {
            return !X64CallingConventionResolver.IsReturningAnOversizedStructure(target)
                   && !X64CallingConventionResolver.UsesGenericReturnBuffer(target);
        }

        bool Accepts(TypeAnalysisContext value, TypeAnalysisContext required)
        {
            return ValueTypeStackBufferRecovery.SameSnapshotType(value, required)
                   || value.IsAssignableTo(required)
                   || IlGenerator.WidensTo(value, required);
        }

        bool Safe(LocalVariable slot, TypeAnalysisContext exact)
        {
            for (int i = 0; i < instructions.Count; i++)
            {
                var use = instructions[i];
                if (use.OpCode == OpCode.Nop) continue;
                for (int o = 0; o < use.Operands.Count; o++)
                {
                    if (!ReferencesSlot(use.Operands[o], slot)) continue;

                    //A zero store to the slot is no evidence against the exact type.
                    if (use.OpCode == OpCode.Move && o == 0 && ReferenceEquals(use.Operands[0], slot)
                        && use.Operands.Count == 2 && IsZeroConstant(use.Operands[1])
                        && use.NumericConversion == null && use.WidthExtension == null)
                        continue;

                    //Any other use must be an ordinary call that receives the slot as its
                    //receiver or as an argument the exact type satisfies.
                    if (use.OpCode is OpCode.Call or OpCode.CallVoid
                        && use.Operands[0] is MethodAnalysisContext callee
                        && HasOrdinaryArguments(callee)
                        && !use.Operands.Contains("$object-construction"))
                    {
                        int slots = use.OpCode == OpCode.Call ? 2 : 1;
                        if (!callee.IsStatic && o == slots && ReferenceEquals(use.Operands[o], slot)
                            && Accepts(exact, callee.DeclaringType))
                            continue;
                        int parameter = o - slots - (callee.IsStatic ? 0 : 1);
                        if (parameter < 0 || parameter >= callee.Parameters.Count) return false;
                        var expected = GetCallParameterType(callee, use, parameter);

                        //A by-ref parameter whose element type is exactly the slot's type accepts its address.
                        if (use.Operands[o] is AddressOfOperand { Value: LocalVariable narrowed }
                            && ReferenceEquals(narrowed, slot)
                            && expected is ByRefTypeAnalysisContext { ElementType: var byRefElement }
                            && ValueTypeStackBufferRecovery.SameSnapshotType(exact, byRefElement))
                            continue;

                        if (!ReferenceEquals(use.Operands[o], slot)
                            || !Accepts(exact, expected))
                            return false;
                    }
                    else
                        return false;
                }
            }

            return true;
        }

        var candidates = new Dictionary<LocalVariable, TypeAnalysisContext>();
        foreach (var use in instructions)
        {
            if (use.OpCode is not (OpCode.Call or OpCode.CallVoid)
                || use.Operands.Count < 1 || use.Operands[0] is not MethodAnalysisContext callee
                || !HasOrdinaryArguments(callee)) continue;

            int callOffset = use.OpCode == OpCode.Call ? 2 : 1;
            int firstParameterIndex = callee.IsStatic ? 0 : 1;
            int firstArgument = callOffset + firstParameterIndex;
            for (int p = 0; p < callee.Parameters.Count && firstArgument + p < use.Operands.Count; p++)
            {
                if (use.Operands[firstArgument + p] is not AddressOfOperand address
                    || address.Value is not LocalVariable slot) continue;

                if (GetCallParameterType(callee, use, p) is not ByRefTypeAnalysisContext { ElementType: var exact }
                    || !IsManagedReference(exact) || GenericInstantiation.HasAnyGenericParameters(exact)) continue;
                var declared = slot.Type;
                if (declared == null || !IsStrictlyMoreDerived(exact, declared)) continue;

                //Receivers, return slots and parameters keep their declared types.
                if (slot.IsThis || slot.IsReturn || slot.IsReturnBuffer || slot.ParameterIndex >= 0) continue;

                candidates.TryAdd(slot, exact);
            }
        }

        bool changed = false;
        foreach (var (slot, exact) in candidates)
        {
            if (!Safe(slot, exact)) continue;

            slot.Type = exact;
            changed = true;
        }

        return changed;
    }
}
