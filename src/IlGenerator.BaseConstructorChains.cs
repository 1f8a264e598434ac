/*
 * Adds missing base-constructor calls to generated IL and records diagnostics about locals the IL
 * reads without ever storing. EmitElidedBaseConstructorChain decides whether to add a call with
 * GetElidedBaseConstructorTarget, which uses BodyDoesNothing and HasReachableDefaultConstructor.
 * It skips bodies that AlreadyChains finds already calling a constructor on ldarg.0.
 * ProbeDefaultedLocals scans the finished CIL for read-only locals and cross-references them with
 * the ISIL control flow graph and the probe data held on the method context. It then records one
 * note per such local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core;

public static partial class IlGenerator
{
    /// <summary>
    /// Returns true only when it prepended the base call. It returns false when no target applies
    /// or a constructor call on ldarg.0 is already present. Both checks read the current
    /// instruction list, so the body must be populated first.
    /// </summary>
    private static bool EmitElidedBaseConstructorChain(MethodAnalysisContext context, MethodDefinition definition, CilMethodBody body)
    {
        var systemObject = context.AppContext.SystemTypes.SystemObjectType;
        // BodyDoesNothing runs before anything is inserted, so it sees the body exactly as
        // generated.
        var targetBase = GetElidedBaseConstructorTarget(context, systemObject, BodyDoesNothing(body));
        if (targetBase == null || AlreadyChains(body))
            return false;

        var module = definition.DeclaringModule!;
        // The parent is the corlib Object reference for a System.Object base, otherwise the base
        // type's signature in this module. The signature is an instance void method with no
        // parameters, matching the parameterless constructor HasReachableDefaultConstructor looks
        // for.
        var systemObjectMember = new MemberReference(
            targetBase == systemObject
                ? module.CorLibTypeFactory.Object.ToTypeDefOrRef()
                : targetBase.ToTypeSignature(module).ToTypeDefOrRef(),
            ".ctor",
            MethodSignature.CreateInstance(module.CorLibTypeFactory.Void));

        // Both inserts target index 0, so the call goes in first and is then pushed down by
        // ldarg.0, leaving "ldarg.0; call .ctor" at the start of the body.
        body.Instructions.Insert(0, new CilInstruction(CilOpCodes.Call, module.GetImporter().ImportMethod(systemObjectMember)));
        body.Instructions.Insert(0, new CilInstruction(CilOpCodes.Ldarg_0));
        return true;
    }

    /// <summary>
    /// A System.Object base qualifies whatever the body contains. Any other base qualifies only
    /// when the body is just ret/nop and has an accessible parameterless constructor. Static
    /// constructors, other methods, value types and types with no base type give null.
    /// </summary>
    internal static TypeAnalysisContext? GetElidedBaseConstructorTarget(MethodAnalysisContext constructor, TypeAnalysisContext systemObject, bool bodyDoesNothing)
    {
        if (constructor.IsStatic || constructor.Name != ".ctor")
            return null;

        if (constructor.DeclaringType is not { IsValueType: false } declaringType || declaringType.BaseType is not { } baseType)
            return null;

        if (baseType == systemObject)
            return baseType;

        return bodyDoesNothing && HasReachableDefaultConstructor(declaringType, baseType) ? baseType : null;
    }

    /// <summary>
    /// For each call to a method named .ctor, walks backwards summing each instruction's net stack
    /// effect until the total covers the call's arguments plus the receiver. For example, with a
    /// .ctor(int) call, needed is 2: a preceding ldc.i4 gives 1, then an ldarg.0 before it gives 2,
    /// so the receiver is ldarg.0 and the result is true. Newobj is not counted because only Call
    /// opcodes are matched.
    /// </summary>
    private static bool AlreadyChains(CilMethodBody body)
    {
        var instructions = body.Instructions;
        for (var i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].OpCode != CilOpCodes.Call || instructions[i].Operand is not IMethodDescriptor { Name.Value: ".ctor", Signature: { } signature })
                continue;

            var needed = signature.ParameterTypes.Count + 1;
            var delta = 0;
            for (var j = i - 1; j >= 0; j--)
            {
                // After this step, delta is the number of values left by instructions j through
                // i-1. When it first reaches needed, instruction j supplied the deepest argument,
                // the receiver.
                delta += instructions[j].GetStackPushCount() - instructions[j].GetStackPopCount(body);
                if (delta < needed)
                    continue;
                if (delta == needed && instructions[j].OpCode.Code == CilCode.Ldarg_0)
                    return true;
                // Overshooting the count, or reaching it at anything other than ldarg.0, ends the
                // scan for this call, and the search moves to the next call.
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// An empty instruction list also counts as doing nothing.
    /// </summary>
    private static bool BodyDoesNothing(CilMethodBody body)
    {
        foreach (var instruction in body.Instructions)
            if (instruction.OpCode != CilOpCodes.Ret && instruction.OpCode != CilOpCodes.Nop)
                return false;
        return true;
    }

    private static bool HasReachableDefaultConstructor(TypeAnalysisContext declaringType, TypeAnalysisContext baseType)
    {
        // For a generic instance, the constructors are read from its generic definition.
        var definition = (baseType as GenericInstanceTypeAnalysisContext)?.GenericType ?? baseType;
        foreach (var method in definition.Methods)
        {
            // Only the first parameterless instance constructor found decides the result.
            if (method is { IsStatic: false, Name: ".ctor", Parameters.Count: 0 })
            {
                // Public, protected and protected-internal are reachable from any derived type.
                // Internal and private-protected are reachable only when both types share the same
                // assembly object. Private and any other access are not reachable.
                return (method.Attributes & System.Reflection.MethodAttributes.MemberAccessMask) switch
                {
                    System.Reflection.MethodAttributes.Public or System.Reflection.MethodAttributes.FamORAssem or System.Reflection.MethodAttributes.Family => true,
                    System.Reflection.MethodAttributes.FamANDAssem or System.Reflection.MethodAttributes.Assembly => ReferenceEquals(definition.DeclaringAssembly, declaringType.DeclaringAssembly),
                    _ => false
                };
            }
        }

        return false;
    }

    private static void ProbeDefaultedLocals(MethodAnalysisContext context, CilMethodBody body, Dictionary<LocalVariable, CilLocalVariable> locals, Dictionary<Instruction, List<CilInstruction>> instructionMap)
    {
        // A local lands in zeroInitAssigned when some instruction other than ldloca or stloc
        // references it. It lands in conditionalAssigned when it is stored or has its address
        // taken.
        var zeroInitAssigned = new HashSet<int>();
        var conditionalAssigned = new HashSet<int>();
        foreach (var ins in body.Instructions)
        {
            var local = ProbeLocalIndex(ins);
            if (local < 0)
                continue;

            if (ins.OpCode is { Code: CilCode.Ldloca_S or CilCode.Ldloca }
                || ins.OpCode is { Code: CilCode.Stloc_0 or CilCode.Stloc_1 or CilCode.Stloc_2 or CilCode.Stloc_3 or CilCode.Stloc_S or CilCode.Stloc })
                conditionalAssigned.Add(local);
            else
                zeroInitAssigned.Add(local);
        }

        // Any store or address-take removes the local, leaving only locals the CIL reads without
        // ever writing. When none remain, the ISIL scan below is skipped.
        zeroInitAssigned.ExceptWith(conditionalAssigned);
        if (zeroInitAssigned.Count == 0)
            return;

        var reachable = new HashSet<Instruction>(context.ControlFlowGraph!.Instructions);

        var definitions = new Dictionary<LocalVariable, List<Instruction>>();
        var ldlocUses = new Dictionary<LocalVariable, List<Instruction>>();
        var addrofUses = new Dictionary<LocalVariable, List<Instruction>>();

        foreach (var block in context.ControlFlowGraph.Blocks)
        foreach (var ins in block.Instructions)
        {
            // An instruction counts as a definition of the local in its first operand, and also of
            // a different destination local. The reference check keeps the same instruction from
            // being added twice.
            if (ins.Operands.Count > 0 && ins.Operands[0] is LocalVariable read)
                (definitions.TryGetValue(read, out var uses) ? uses : definitions[read] = []).Add(ins);
            if (ins.Destination is LocalVariable written && !ReferenceEquals(written, ins.Operands.Count > 0 ? ins.Operands[0] : null))
                (definitions.TryGetValue(written, out var uses) ? uses : definitions[written] = []).Add(ins);

            for (var i = 0; i < ins.Operands.Count; i++)
            {
                // A Move's first operand is its target, so it is not a use. A memory operand's
                // base register and an address-of target are both uses.
                LocalVariable? used = ins.Operands[i] switch
                {
                    LocalVariable register => i == 0 && ins.OpCode == OpCode.Move ? null : register,
                    MemoryOperand { Base: LocalVariable local } => local,
                    AddressOfOperand { Value: LocalVariable address } => address,
                    _ => null
                };
                if (used == null)
                    continue;
                (ldlocUses.TryGetValue(used, out var uses) ? uses : ldlocUses[used] = []).Add(ins);
                if (ins.Operands[i] is AddressOfOperand)
                    (addrofUses.TryGetValue(used, out var sites) ? sites : addrofUses[used] = []).Add(ins);
            }
        }

        foreach (var (local, @in) in locals)
        {
            if (!zeroInitAssigned.Contains(@in.Index))
                continue;

            string reason;
            var description = "-";
            // Reasons are tried in this order. The "stack" or "reg" suffix depends only on the
            // register name's prefix.
            if (context.ParameterLocals.Contains(local))
                reason = "parameterLocal";
            else if (local.IsMethodInfo)
                reason = "methodInfo";
            else if (!definitions.TryGetValue(local, out var defs))
                reason = "nodef|" + ((local.Register.Name?.StartsWith("stack", StringComparison.Ordinal) == true) ? "stack" : "reg");
            else
            {
                // Definitions missing from the graph's instruction set make the reason
                // def|unreachableBlock. Otherwise a reachable definition that mapped to emitted
                // CIL gives def|emittedNoStore.
                var defsHere = defs.Where(reachable.Contains).ToList();
                // The description uses reachable definitions when there are any, falling back to
                // all of them. Entries are deduplicated and sorted ordinally so notes are stable
                // across runs.
                description = string.Join(";", (defsHere.Count > 0 ? defsHere : defs).Select(d => d.DescribeUntypedDefinition(context)).Distinct().OrderBy(k => k, StringComparer.Ordinal));
                reason = defsHere.Count == 0 ? "def|unreachableBlock"
                    : defsHere.Any(d => instructionMap.TryGetValue(d, out var emitted) && emitted.Count > 0) ? "def|emittedNoStore"
                    : "def|emittedNothing";
            }

            var readUses = string.Join(",", (ldlocUses.TryGetValue(local, out var lu) ? lu : []).Select(r => r.DescribeUse(local, context)).Distinct().OrderBy(u => u, StringComparer.Ordinal));
            var addrofRead = string.Join(",", (addrofUses.TryGetValue(local, out var au) ? au : []).Select(r => r.DescribeUse(local, context)).Distinct().OrderBy(u => u, StringComparer.Ordinal));

            var syntacticCover = "-";
            var syntacticCoverPartialField = "-";
            // Locals without a stack slot offset keep "-" for both cover fields.
            if (TryGetStackSlotOffset(local, out var slotOffset))
            {
                syntacticCover = FrameZeroFillSurvey.CoversUndisturbed(context.ZeroFilledFrame, slotOffset, 1) ? "zeroed"
                    : FrameZeroFillSurvey.Covers(context.ZeroFilledFrame, slotOffset) ? "zeroedDisturbed"
                    : "-";
                // Lists every other local that shares this exact slot offset, tagged by whether it
                // has definitions and whether its type matches.
                foreach (var other in context.Locals!)
                {
                    if (ReferenceEquals(other, local) || !TryGetStackSlotOffset(other, out var otherOffset) || otherOffset != slotOffset)
                        continue;
                    var defs = definitions.ContainsKey(other) ? "defined" : "nodef";
                    var type = SameType(other.Type, local.Type) ? "sameType" : "otherType:" + (other.Type?.Name ?? "object");
                    syntacticCoverPartialField = syntacticCoverPartialField == "-" ? defs + "|" + type : syntacticCoverPartialField + "," + defs + "|" + type;
                }
            }

            var survival = "noSnapshot";
            // Stores strictly within 32 bytes count as neighbours. For example, a slot at 64 with
            // a store at 88 (distance 24) and none at 64 gives neighbourStoredThenLost.
            if (context.ProbeFrameStores is { } stores && TryGetStackSlotOffset(local, out var survOffset))
            {
                var stored = stores.Contains(survOffset);
                var nearbyStore = false;
                foreach (var other in stores)
                    if (other > survOffset - 32 && other < survOffset + 32)
                        nearbyStore = true;
                survival = stored ? "storedThenLost" : nearbyStore ? "neighbourStoredThenLost" : "neverStored";
            }

            var slotStores = "-";
            if (context.ProbeFrameStoreTargets is { } targets && TryGetStackSlotOffset(local, out var storeOffset) && targets.TryGetValue(storeOffset, out var sites))
            {
                var storers = new SortedDictionary<string, int>(StringComparer.Ordinal);
                // Counts each store site into this slot by who stored and whether the site
                // survived. A site turned into Nop counts as gone. Keys are sorted, giving strings
                // like "self:alive=2,sameName@v1->v3:gone=1".
                foreach (var (site, storedNow) in sites)
                {
                    var storer = ReferenceEquals(storedNow, local) ? "self"
                        : storedNow.Register.Name == local.Register.Name ? "sameName@v" + storedNow.Register.Version + "->v" + local.Register.Version
                        : "otherName:" + storedNow.Register.Name;
                    var fate = site.OpCode == OpCode.Nop ? "gone" : "alive";
                    storers[storer + ":" + fate] = storers.GetValueOrDefault(storer + ":" + fate) + 1;
                }
                slotStores = string.Join(",", storers.Select(c => c.Key + "=" + c.Value));
            }

            LayoutProbe.RecordNote("defaultedlocal", reason, description, local.Type?.Name ?? "object", context.DeclaringType?.Name ?? "-", context.Name ?? "-", local.Name ?? "-",
                local.Register.Name ?? "-", readUses.Length == 0 ? "<none>" : readUses, addrofRead.Length == 0 ? "-" : addrofRead,
                syntacticCoverPartialField, syntacticCover, survival,
                TryGetStackSlotOffset(local, out var offset) ? context.ProbeFrameStoreSources?.GetValueOrDefault<int, string>(offset, "-") ?? "-" : "-",
                TryGetStackSlotOffset(local, out var offset2) ? context.ProbeFillRefusals?.GetValueOrDefault<int, string>(offset2, "not-surveyed") ?? "-" : "-",
                TryGetStackSlotOffset(local, out var offset3) ? context.ProbeComposedRefusals?.GetValueOrDefault<int, string>(offset3, "not-surveyed") ?? "-" : "-",
                slotStores,
                TryGetStackSlotOffset(local, out var offset4) ? context.ProbeEntryVersionReads?.GetValueOrDefault<int, string>(offset4, "-") ?? "-" : "-");
        }
    }
}
