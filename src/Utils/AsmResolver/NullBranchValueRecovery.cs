/*
 * Finds the sequence ldloc x; brtrue; ldloc x; stloc y, where the fall-through path copies x only
 * when it is null. When x's reference type is not assignable to y's, the second load becomes
 * ldnull. The public entry point runs this over every method body of every type in the given
 * modules. The per-body pass first gathers branch and handler targets and address-taken locals,
 * which disqualify a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// The native branch predicates are recovered from opaque branch-producing helpers, so the
/// assigned reference target has no metadata-derived type edge.  Replace only a copied null
/// with a null literal; never copy a recovered non-null value to an unrelated target.
/// </summary>
public static class NullBranchValueRecovery
{
    public static void Run(IEnumerable<ModuleDefinition> modules)
    {
        foreach (var module in modules)
            foreach (var method in module.GetAllTypes().SelectMany(type => type.Methods))
                if (method.CilMethodBody is { } body)
                    Run(body);
    }

    internal static void Run(CilMethodBody body)
    {
        var instructions = body.Instructions;
        // Labels are compared by offset below, so offsets must be current before they are
        // collected.
        instructions.CalculateOffsets();
        var targets = new HashSet<int>();
        var addressedLocals = new HashSet<CilLocalVariable>();
        foreach (var instruction in instructions)
        {
            if (instruction.Operand is ICilLabel direct)
                targets.Add(direct.Offset);
            else if (instruction.Operand is IEnumerable<ICilLabel> labels)
                foreach (var label in labels)
                    targets.Add(label.Offset);
            if (instruction.OpCode.Code is CilCode.Ldloca or CilCode.Ldloca_S
                && instruction.GetLocalVariable(body.LocalVariables) is { } local)
                addressedLocals.Add(local);
        }
        // Handler boundaries are treated as targets as well, so a match never straddles the start
        // or end of a protected region.
        foreach (var handler in body.ExceptionHandlers)
            foreach (var label in new ICilLabel?[] { handler.TryStart, handler.TryEnd,
                handler.HandlerStart, handler.HandlerEnd, handler.FilterStart })
                if (label != null) targets.Add(label.Offset);

        for (var i = 1; i + 2 < instructions.Count; i++)
        {
            var branch = instructions[i];
            var nullLoad = instructions[i - 1];
            var copiedValue = instructions[i + 1];
            var store = instructions[i + 2];
            // A jump into the branch, the copy or the store could reach them by another path, and
            // a local whose address is taken may be written through that address, so either case
            // is skipped; identical or assignable types need no rewrite.
            if (branch.OpCode.Code is not (CilCode.Brtrue_S or CilCode.Brtrue)
                || branch.Operand is not ICilLabel
                || !nullLoad.IsLdloc()
                || !copiedValue.IsLdloc()
                || !store.IsStloc()
                || targets.Contains(branch.Offset)
                || targets.Contains(copiedValue.Offset)
                || targets.Contains(store.Offset)
                || nullLoad.GetLocalVariable(body.LocalVariables) is not { } source
                || copiedValue.GetLocalVariable(body.LocalVariables) is not { } sourceCopy
                || !ReferenceEquals(source, sourceCopy)
                || store.GetLocalVariable(body.LocalVariables) is not { } target
                || addressedLocals.Contains(source)
                || !IsReference(source.VariableType)
                || !IsReference(target.VariableType)
                || SignatureComparer.Default.Equals(source.VariableType, target.VariableType))
                continue;

            try
            {
                if (source.VariableType.IsAssignableTo(target.VariableType,
                        body.Owner.DeclaringModule?.RuntimeContext))
                    continue;
            }
            catch (Exception)
            {
                // When assignability cannot be resolved, the copy is kept unchanged.
                continue;
            }
            // ldnull pushes one value just as ldloc does, so stack depth and the following store
            // are unchanged.
            copiedValue.OpCode = CilOpCodes.Ldnull;
            copiedValue.Operand = null;
        }
    }

    /// <summary>
    /// System.Object and System.String are matched by name because corlib element types are
    /// CorLibTypeSignature instances, not TypeDefOrRefSignature.
    /// </summary>
    static bool IsReference(TypeSignature type)
        => (!type.IsValueType
                && type is TypeDefOrRefSignature or GenericInstanceTypeSignature
                    or ArrayTypeSignature or SzArrayTypeSignature)
            || type.FullName is "System.Object" or "System.String";
}
