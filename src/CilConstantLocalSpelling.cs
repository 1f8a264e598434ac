using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Analysis;

// Analysis > Spelling > Constant Local — the constant is spelled inline
//
// Where `ldc.i4.*`, `ldc.i8` or `ldnull` is stored into a local and a read of that local is
// reached by exactly one such literal, the literal is written at the read, and a store that no
// longer feeds any other read becomes a `nop` together with its push.
//
// A local that is taken by address, or accessed right after a prefix, is left alone, and so is a
// store whose literal does not fit the local's storage. A body with exception handlers, jumps or
// branches that leave the body's own rows is not touched at all.
public static class CilConstantLocalSpelling
{
    /// <summary>
    /// Applies the rule to one body and returns how many locals it rewrote.
    /// </summary>
    public static int Run(CilMethodBody body)
    {
        if (body.ExceptionHandlers.Count != 0 || body.LocalVariables.Count == 0)
            return 0;

        var rows = body.Instructions;
        var anyCandidate = false;
        for (var i = 1; i < rows.Count; i++)
            if (rows[i].IsStloc() && (rows[i - 1].IsLdcI4() || rows[i - 1].OpCode.Code is CilCode.Ldnull or CilCode.Ldc_I8))
            {
                anyCandidate = true;
                break;
            }

        if (!anyCandidate)
            return 0;

        // Synthetic rows that stand for a statement someone else wrote: they are the spelling
        // of a nested call, not redundant locals.
        if (
            body.Owner?.CustomAttributes.Any(IsFabricated) == true
            || body.Owner?.DeclaringType?.CustomAttributes.Any(IsFabricated) == true
        )
            return 0;

        var index = new Dictionary<CilInstruction, int>(Identity.Instance);
        for (var i = 0; i < rows.Count; i++)
            index.Add(rows[i], i);

        // --- Intraprocedural control-flow graph ------------------------------------
        //
        // Branch targets and fall-through edges between the rows of this body.
        var inTargets = new HashSet<CilInstruction>(Identity.Instance);
        var variables = new Dictionary<CilLocalVariable, List<int>>();
        var successors = new List<int>[rows.Count];
        var preceders = new List<int>[rows.Count];
        for (var i = 0; i < rows.Count; i++)
            preceders[i] = [];

        for (var i = 0; i < rows.Count; i++)
        {
            var here = rows[i];
            successors[i] = [];

            // Jumps and transfers out of protected regions are not modeled, so the body is
            // left alone.
            if (
                here.OpCode.Code == CilCode.Jmp
                || (CilCode.Endfinally <= here.OpCode.Code && here.OpCode.Code <= CilCode.Leave_S)
                || here.OpCode.Code == CilCode.Endfilter
            )
                return 0;

            // A branch whose target is not a row of this body leaves the body alone.
            foreach (var raw in here.Operand is ICilLabel one ? [one] : here.Operand as IEnumerable<ICilLabel> ?? [])
            {
                if (raw is not CilInstructionLabel { Instruction: { } target } || !index.TryGetValue(target, out var landing))
                    return 0;

                inTargets.Add(target);
                successors[i].Add(landing);
            }

            if (here.OpCode.OperandType is CilOperandType.InlineBrTarget or CilOperandType.ShortInlineBrTarget && here.Operand is not ICilLabel)
                return 0;
            if (here.OpCode.OperandType == CilOperandType.InlineSwitch && here.Operand is not IEnumerable<ICilLabel>)
                return 0;

            if (i + 1 < rows.Count && here.OpCode.FlowControl is not (CilFlowControl.Branch or CilFlowControl.Return or CilFlowControl.Throw))
                successors[i].Add(i + 1);

            foreach (var landing in successors[i])
                preceders[landing].Add(i);

            // Every access to a local, including taking its address, is recorded by row.
            if (!here.IsLdloc() && !here.IsStloc() && here.OpCode.Code is not (CilCode.Ldloca or CilCode.Ldloca_S))
                continue;

            try
            {
                var local =
                    here.Operand as CilLocalVariable
                    ?? here.GetLocalVariable(body.LocalVariables);
                if (local is null || !body.LocalVariables.Contains(local))
                    return 0;
                if (!variables.TryGetValue(local, out var sites))
                    variables.Add(local, sites = new List<int>());
                sites.Add(i);
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0;
            }
        }

        // --- Basic blocks -----------------------------------------------------------
        //
        // A block starts at entry, at every branch target, and after every branch, return
        // or throw.
        var starts = new SortedSet<int> { 0 };
        foreach (var target in inTargets)
            starts.Add(index[target]);

        for (var i = 0; i + 1 < rows.Count; i++)
            if (rows[i].OpCode.FlowControl is CilFlowControl.Branch or CilFlowControl.ConditionalBranch or CilFlowControl.Return or CilFlowControl.Throw)
                starts.Add(i + 1);

        var blocks = starts.ToArray();
        var blockOf = new int[rows.Count];
        for (var n = 0; n < blocks.Length; n++)
        for (var i = blocks[n]; i < (n + 1 < blocks.Length ? blocks[n + 1] : rows.Count); i++)
            blockOf[i] = n;

        // --- Each local is rewritten on its own ---------------------------------------
        var rewrote = 0;

        foreach (var (local, sites) in variables)
        {
            // A local taken by address, or accessed right after a prefix, is left alone.
            var blockLocal =
                sites.Any(i => !rows[i].IsStloc() && !rows[i].IsLdloc() || (i > 0 && rows[i - 1].OpCode.FlowControl == CilFlowControl.Meta));
            if (blockLocal)
                continue;

            var stores = sites.Where(i => rows[i].IsStloc()).ToArray();
            var loads = sites.Where(i => rows[i].IsLdloc()).ToArray();
            if (stores.Length == 0 || loads.Length == 0)
                continue;

            var factories = new List<Literal>();
            var members = new Dictionary<int, int>();
            var sources = new HashSet<int>();

            foreach (var store in stores)
            {
                if (
                    store == 0
                    || inTargets.Contains(rows[store])
                    || (store > 1 && rows[store - 2].OpCode.FlowControl == CilFlowControl.Meta)
                    || !PreservesStorage(body, local.VariableType, rows[store - 1])
                )
                {
                    // A store that cannot be spelled inline makes every read it reaches unknown.
                    members.Add(store, -1);
                    continue;
                }

                // The literal's push is the last evaluation before the store.
                var value = rows[store - 1];
                var literal = value.IsLdcI4()
                    ? new Literal(CilOpCodes.Ldc_I4, value.GetLdcI4Constant())
                    : new Literal(value.OpCode, value.Operand);

                var factory = factories.IndexOf(literal);
                if (factory < 0)
                {
                    factory = factories.Count;
                    factories.Add(literal);
                }

                members.Add(store, factory);
                sources.Add(store);
            }

            if (factories.Count == 0)
                continue;

            // --- Reaching-definition walk ------------------------------------------------
            //
            // Entry carries nothing, a flow edge carries its predecessor's straight-line
            // exit state, and a member store sets the state to its own factory before any
            // member of the same block reads.
            var reaching = Enumerable.Repeat(-2, rows.Count).ToArray();
            reaching[0] = -1; // seed: nothing reaches entry

            var queue = new Queue<int>();
            queue.Enqueue(0); // `-2` from here on reads as "not reached yet"
            while (queue.Count != 0)
            {
                var here = queue.Dequeue();
                var entry = members.TryGetValue(here, out var member) ? member : reaching[here];

                foreach (var next in successors[here])
                {
                    var before = reaching[next];
                    var after = before == -2 ? entry : before == entry ? entry : -1;
                    if (after != before)
                    {
                        reaching[next] = after;
                        queue.Enqueue(next);
                    }
                }
            }

            // A read reached by no member cannot be rewritten safely.
            var members2 = loads.Where(i => reaching[i] >= 0).ToArray();
            if (members2.Length == 0)
                continue;

            // --- Must-define -------------------------------------------------------------
            //
            // Rows from which a read that no single literal reaches can be reached without
            // passing a store of the local.
            var live = new bool[rows.Count];
            var settling = new Queue<int>();
            foreach (var load in loads.Where(i => reaching[i] < 0))
            {
                live[load] = true;
                settling.Enqueue(load);
            }

            while (settling.Count != 0)
            {
                var here = settling.Dequeue();
                foreach (var pred in preceders[here])
                    if (!live[pred] && !members.ContainsKey(pred))
                    {
                        live[pred] = true;
                        settling.Enqueue(pred);
                    }
            }

            // A store is removed only when no such read follows it. Removing the store also
            // removes its operand push.
            var removals = new HashSet<int>();
            foreach (var store in sources)
                if (!successors[store].Any(successor => live[successor]))
                {
                    removals.Add(store - 1);
                    removals.Add(store);
                }

            // A block that would be left with nothing but nops and branches is not emptied.
            var blocksToRepair = removals.Select(i => blockOf[i]).Distinct();
            var canRepair = false;
            foreach (var n in blocksToRepair)
            {
                var canSkipBody = false;
                for (
                    var i = blocks[n];
                    i < (n + 1 < blocks.Length ? blocks[n + 1] : rows.Count);
                    i++
                )
                {
                    if (removals.Contains(i))
                        continue;

                    if (rows[i].OpCode.Code is CilCode.Nop)
                        continue;

                    if (rows[i].OpCode.FlowControl is CilFlowControl.Branch)
                        continue;

                    canSkipBody = true;
                    break;
                }

                if (!canSkipBody)
                {
                    canRepair = true;
                    break;
                }
            }

            if (!canRepair)
            {
                // Replace only the target storage's load with its spelling. The underlying term keeps its
                // own producer/type; nothing is copied between stack slots.
                foreach (var load in members2)
                {
                    var product = factories[reaching[load]];
                    rows[load].OpCode = product.Code;
                    rows[load].Operand = product.Operand;
                }

                foreach (var store in removals)
                {
                    rows[store].OpCode = CilOpCodes.Nop;
                    rows[store].Operand = null;
                }

                rewrote++;
            }
        }

        if (rewrote == 0)
            return 0;

        // The rewritten rows are expanded to their long forms before the offsets are recomputed.
        rows.ExpandMacros();
        RedundantTemporaryElimination.RemoveUnusedDeclarations(body);
        rows.CalculateOffsets();

        return rewrote;
    }

    private static bool IsFabricated(CustomAttribute attribute)
        => attribute.Constructor?.DeclaringType?.Namespace == "Cpp2ILInjected"
           && attribute.Constructor.DeclaringType.Name?.Value == "FabricatedValueAttribute";

    /// <summary>
    /// Whether the literal pushed by <paramref name="value"/> fits the storage of a local of
    /// <paramref name="type"/>, so that it can be written in place of every read of that local.
    /// </summary>
    private static bool PreservesStorage(CilMethodBody body, AsmResolver.DotNet.Signatures.TypeSignature type, CilInstruction value)
    {
        if (value.OpCode.Code == CilCode.Ldnull)
            return type is SzArrayTypeSignature or ArrayTypeSignature or TypeDefOrRefSignature { IsValueType: false }
                                               or GenericInstanceTypeSignature { IsValueType: false }
                                               or CorLibTypeSignature
                                               {
                                                   ElementType: ElementType.Object or ElementType.String,
                                               };

        var kind = type.ElementType;

        // A value type is accepted only as a non-generic enum, measured by its underlying type.
        if (type is TypeDefOrRefSignature { IsValueType: true } valueType)
        {
            try
            {
                var declared = valueType.Type as TypeDefinition;
                if (declared is null && body.Owner?.DeclaringModule is { } module)
                    valueType.Type.Resolve(module.RuntimeContext, out declared);

                if (declared is null || !declared.IsEnum || declared.GenericParameters.Count != 0)
                    return false;

                var underlying = declared.GetEnumUnderlyingType();
                if (underlying is null)
                    return false;

                kind = underlying.ElementType;
            }
            catch (Exception)
            {
                return false;
            }
        }
        else if (type is not CorLibTypeSignature)
            return false;

        // The `ldc.i4` spelling has no long form: a 64-bit literal is `Ldc_I8`.
        if (value.OpCode.Code == CilCode.Ldc_I8)
            return kind is ElementType.I8 or ElementType.U8;

        if (!value.IsLdcI4())
            return false;

        var constant = value.GetLdcI4Constant();
        return kind switch
        {
            ElementType.I4 or ElementType.U4 => true,
            ElementType.Boolean => constant is 0 or 1,
            ElementType.I1 => constant is >= sbyte.MinValue and <= sbyte.MaxValue,
            ElementType.U1 => constant is >= 0 and <= byte.MaxValue,
            ElementType.I2 => constant is >= short.MinValue and <= short.MaxValue,
            ElementType.Char or ElementType.U2 => constant is >= 0 and <= ushort.MaxValue,
            _ => false,
        };
    }

    /// <summary>Identity-based equality for instructions (every row is a distinct object).</summary>
    private sealed class Identity : IEqualityComparer<CilInstruction>
    {
        public static readonly Identity Instance = new();

        public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);

        public int GetHashCode(CilInstruction obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>An inlined constant's identity: its opcode and operand.</summary>
    private sealed record Literal(CilOpCode Code, object? Operand);
}
