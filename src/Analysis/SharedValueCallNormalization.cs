/*
 * Rewrites one native call to a concrete generic instance method into a call that returns into a
 * new typed return-buffer local. Before this, the method's value-type result was written through a
 * stack output slot. TryApply first checks the call against the certificate. It then proves the
 * key store and each recorded read of the output slot. Next it scans the graph for aliases,
 * address-taking and later frame accesses that could observe the slot. Only after all of that does
 * it rewrite the reads and the call operands. Offset, AddressesIn and LocalsIn are the operand
 * helpers shared by these scans, and nothing in the graph or locals changes until every check has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

internal static class SharedValueCallNormalization
{
    /// <summary>
    /// reason names the last stage of checks reached, so a false result tells which group failed,
    /// and it becomes "accepted" on success; diagnostic receives the instruction that blocked an
    /// alias or observer check.
    /// </summary>
    internal static bool TryApply(Graphs.ISILControlFlowGraph graph, IReadOnlyDictionary<(Instruction, int), int> widths, Instruction call, ConcreteGenericMethodAnalysisContext target, NativeSharedValueCallerProof.Certificate proof, out string reason, List<LocalVariable>? locals = null, Action<string>? diagnostic = null)
    {
        reason = "normalization-shape";
        // The callee must be an instance method taking one 32-bit integer and returning a value
        // type, with no overridden types; the call must have exactly six operands, the first being
        // the certified native address and the rest locals, and must carry no recovered-buffer,
        // tail-jump or conversion flags.
        if (target.IsStatic || target.Parameters.Count != 1 || !target.ReturnType.IsValueType || target.OverrideReturnType != null || target.BaseMethodContext.OverrideReturnType != null || target.Parameters.Any(p => p.OverrideParameterType != null) || target.BaseMethodContext.Parameters.Any(p => p.OverrideParameterType != null) || target.Parameters[0].ParameterType.Type is not Il2CppTypeEnum.IL2CPP_TYPE_I4 and not Il2CppTypeEnum.IL2CPP_TYPE_U4 || call.OpCode != OpCode.Call || call.Operands.Count != 6 || call.Operands[0] is not ulong value || value != proof.NativeTarget || call.Operands.Skip(1).Any(o => o is not LocalVariable) || call.ReturnBufferRecovered || call.NativeDirectTailJump || call.NumericConversion.HasValue || call.WidthExtension.HasValue)
            return false;

        // Maps each local to its single defining instruction; locals written more than once are
        // left out, so lookups on them fail.
        var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

        bool TryGetAddressedLocal(object value, ulong ip, out LocalVariable? local)
        {
            local = null;
            // Accepts only a scratch local defined once, at the certified address, by a plain move
            // of an address-of another local, and yields that addressed local.
            if (value is LocalVariable scratch && definitions.TryGetValue(scratch, out var load) && load.Address == ip && load.OpCode == OpCode.Move && load.Operands.Count == 2 && !load.NumericConversion.HasValue && !load.WidthExtension.HasValue && load.Operands[1] is AddressOfOperand { Value: LocalVariable addressed } address) { local = addressed; return true; }
            return false;
        }

        // Operand 4 carries the output slot's address and operand 3 the key's address.
        if (!TryGetAddressedLocal(call.Operands[4], proof.OutputAddress, out var outputAddress) || !TryGetAddressedLocal(call.Operands[3], proof.KeyAddress, out var key))
            return false;
        var stores = graph.Instructions.Where(r => r.Address == proof.KeyStore).ToArray();
        reason = "normalization-key-store";
        // The key store must be a single 4-byte plain move of a local into the key's stack
        // register; that source local becomes the key argument of the rewritten call.
        if (stores.Length != 1 || stores[0] is not { OpCode: OpCode.Move, Operands.Count: 2 } store || store.Operands[0] is not LocalVariable frameKey || frameKey.Register.Name != key!.Register.Name || !key.Register.Name.StartsWith("stack_", StringComparison.Ordinal) || store.Operands[1] is not LocalVariable constant || widths.GetValueOrDefault((store, 0)) != 4 || store.NumericConversion.HasValue || store.WidthExtension.HasValue)
            return false;

        reason = "normalization-output";
        var size = proof.OutputSize;
        // The output must be larger than 8 and at most 64 bytes, sit in a parsable stack slot, and
        // match the return type's size when laid out with 8-byte pointers.
        if (size <= 8 || size > 64 || proof.Reads.Count == 0 || !Offset(outputAddress!, out var output) || !GenericFieldLayout.TryGetInlineSizeAndAlignment(target.ReturnType, 8, 0, false, out var sourceSize, out var alignment) || sourceSize != proof.OutputSize)
            return false;
        var accesses = new List<(Instruction Load, FieldAnalysisContext? Field, int Offset, int Width)>();
        var covered = new bool[size];
        var placements = new List<GenericFieldLayout.FieldPlacement>();
        // Partial reads need a field layout: every instance field needs a non-negative offset and
        // a size that fits inside the value, with no overrides, and generic instance types are
        // refused.
        if (proof.Reads.Any(r => r.Offset != 0 || r.Width != size))
        {
            if (target.ReturnType is GenericInstanceTypeAnalysisContext) return false;
            foreach (var field in target.ReturnType.Fields.Where(f => !f.IsStatic))
                if (field.BackingData == null || field.OverrideOffset.HasValue || field.OverrideFieldType != null || field.OverrideAttributes.HasValue || field.DefaultOffset < 0 || !GenericFieldLayout.TryGetInlineSizeAndAlignment(field.DefaultFieldType, 8, 0, false, out var fieldSize, out alignment) || fieldSize <= 0 || fieldSize > size || field.DefaultOffset > size - fieldSize)
                    return false;
                else placements.Add(new(field, field.DefaultFieldType, field.DefaultOffset, fieldSize));
            // Rejects any overlapping pair, e.g. a field at 0 of size 8 and one at 4 of size 8,
            // since 0 < 12 and 4 < 8.
            if (placements.Any(a => placements.Any(b => !ReferenceEquals(a.DefinitionField, b.DefinitionField) && a.Offset < b.Offset + b.Size && b.Offset < a.Offset + a.Size))) return false;
        }
        // Each read must be in range and match exactly one plain local-to-local move whose source
        // is the stack slot at output plus the read offset, with the recorded width; e.g. output
        // at stack_-40 (-64) with a read at offset 8 needs source stack_-38.
        foreach (var read in proof.Reads)
        {
            if (read.Offset < 0 || read.Width <= 0 || read.Offset > size - read.Width)
                return false;
            for (var i = read.Offset; i < read.Offset + read.Width; i++) covered[i] = true;
            var row = graph.Instructions.Where(r => r.Address == read.Address).ToArray();
            if (row.Length != 1 || row[0] is not { OpCode: OpCode.Move, Operands.Count: 2 } load || load.Operands[0] is not LocalVariable || load.Operands[1] is not LocalVariable source || !Offset(source, out var sourceOffset) || sourceOffset != output + read.Offset || widths.GetValueOrDefault((load, 1)) != read.Width || load.NumericConversion.HasValue || load.WidthExtension.HasValue)
                return false;
            FieldAnalysisContext? accessField = null;
            if (read.Offset != 0 || read.Width != size)
            {
                var exact = placements.Where(f => f.Offset == read.Offset && f.Size == read.Width).ToArray();
                // A partial read must match exactly one field's offset and size, and that field
                // becomes its field reference below.
                if (exact.Length != 1) return false;
                accessField = exact[0].DefinitionField;
            }
            accesses.Add((load, accessField, read.Offset, read.Width));
        }
        // Every byte of the output must be read at least once, so the buffer fully replaces the
        // slot.
        if (covered.Any(b => !b)) return false;

        reason = "normalization-output-observer";
        var oldResult = (LocalVariable)call.Operands[1];
        var outputAddress2 = (LocalVariable)call.Operands[4];
        var outputDefinition = definitions[outputAddress2];
        // Checks every use of a local; allowed uses are its own call operand, its definition, or a
        // plain move or clone into another local that recursively has no live alias. Revisiting a
        // local already on the current path counts as live, which ends copy cycles; removing it on
        // success lets a shared alias be checked again from another path.
        bool HasNoLiveAlias(LocalVariable root, HashSet<LocalVariable> visiting)
        {
            if (!visiting.Add(root))
                return false;
            foreach (var instruction in graph.Instructions)
                for (var operand = 0; operand < instruction.Operands.Count; operand++)
                    if (SharedValueCallNormalization.LocalsIn(instruction.Operands[operand]).Any(l => ReferenceEquals(l, root)) &&
                        (!ReferenceEquals(instruction, call) || operand != 4 || !ReferenceEquals(root, outputAddress2))
                        && (!ReferenceEquals(instruction, call) || operand != 1 || !ReferenceEquals(root, oldResult)) &&
                        (operand != 0 || !ReferenceEquals(instruction.Destination, root)) &&
                        !(instruction.OpCode is OpCode.Move or OpCode.Clone && !instruction.NumericConversion.HasValue && !instruction.WidthExtension.HasValue &&
                         instruction.Operands[operand] is LocalVariable &&
                         instruction.Destination is LocalVariable alias && HasNoLiveAlias(alias, visiting)))
                    {
                        diagnostic?.Invoke($"live-alias {instruction}");
                        return false;
                    }
            visiting.Remove(root);
            return true;
        }
        if (!HasNoLiveAlias(outputAddress2, new HashSet<LocalVariable>()) || !HasNoLiveAlias(oldResult, new HashSet<LocalVariable>()))
            return false;
        // Any address-of outside the call and the output address definition that names a stack
        // local possibly overlapping [output, output+size) rejects; locals whose known extent ends
        // at or below output are skipped, with the key treated as 4 bytes wide.
        foreach (var instruction in graph.Instructions)
            if (!ReferenceEquals(instruction, call) && !ReferenceEquals(instruction, outputDefinition))
                foreach (var address in instruction.Operands.SelectMany(AddressesIn))
                    foreach (var local in LocalsIn(address.Value))
                        if (Offset(local, out var localOffset) && localOffset < output + size && (!ReferenceEquals(local, key) || localOffset + 4 > output) &&
                            (local.Type == null || !GenericFieldLayout.TryGetInlineSizeAndAlignment(local.Type, 8, 0, false, out var localSize, out alignment) || localOffset + localSize > output))
                        { diagnostic?.Invoke($"address-observer {instruction}"); return false; }
        // The suffix is everything that can run after the call: the rest of its block plus every
        // block reachable from its successors; if the call itself is reachable again, it rejects.
        var blocks = graph.Blocks.Where(b => b.Instructions.Contains(call)).ToArray();
        if (blocks.Length != 1) return false;
        var block = blocks[0];
        var suffix = new HashSet<Instruction>(block.Instructions.Skip(block.Instructions.IndexOf(call) + 1));
        var seen = new Queue<Graphs.Block>(block.Successors); var visited = new HashSet<Graphs.Block>();
        while (seen.TryDequeue(out var b)) if (visited.Add(b))
            {
                foreach (var i in b.Instructions) suffix.Add(i);
                foreach (var s in b.Successors) seen.Enqueue(s);
            }
        if (suffix.Contains(call)) return false;
        // In the suffix, any stack-local operand whose width is unknown or reaches into the output
        // region rejects, except the source operand of a certified read, which is rewritten below.
        foreach (var instruction in graph.Instructions)
            if (!ReferenceEquals(instruction, call))
                for (var operand = 0; operand < instruction.Operands.Count; operand++)
                    foreach (var local in LocalsIn(instruction.Operands[operand]))
                        if (!ReferenceEquals(local, oldResult) && suffix.Contains(instruction) && Offset(local, out var interval) && interval < output + size)
                        {
                            var localWidth = widths.GetValueOrDefault((instruction, operand));
                            if (localWidth <= 0 || interval + localWidth > output)
                            {
                                if (operand == 1 && instruction.Operands[operand] is LocalVariable && accesses.Any(r => ReferenceEquals(r.Load, instruction))) continue;
                                diagnostic?.Invoke($"frame-observer {instruction} operand={operand} local={local} width={localWidth}"); return false;
                            }
                        }

        // The name comes from the call index; an existing local with this name rejects rather than
        // creating a duplicate.
        var name = "shared_result_" + call.Index;
        if (locals != null && locals.Any(l => l.Name == name)) return false;
        var buffer = new LocalVariable(name, new Register(null, name, -1), target.ReturnType) { IsReturnBuffer = true };
        // New operand order: callee, result buffer, the original operand 2, and the key-store
        // source.
        var normalized = new object[] { target, buffer, call.Operands[2], constant };
        foreach (var access in accesses)
        {
            var raw = access.Load.Operands;
            // Whole-value reads now read the buffer directly; partial reads read a field reference
            // into it at the read's offset and width.
            raw[1] = access.Field == null ? buffer : new FieldReference(access.Field, buffer, access.Offset) { NativeWidth = access.Width, ResolvedAgainst = target.ReturnType };
            access.Load.PreservesReadTiming = true;
        }
        call.Operands.Clear(); call.Operands.AddRange(normalized);
        call.ReturnBufferRecovered = true;
        locals?.Add(buffer);
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// Parses "stack_" register names as hex frame offsets with an optional leading minus:
    /// "stack_-1C" gives -28 and "stack_20" gives 32. HexNumber takes no sign, hence the separate
    /// minus; 16 hex digits with the top bit set parse as negative and are rejected, and values
    /// outside int range fail.
    /// </summary>
    private static bool Offset(LocalVariable local, out int offset)
    {
        offset = 0;
        var name = local.Register.Name;
        if (!name.StartsWith("stack_", StringComparison.Ordinal)) return false;
        var text = name.Substring(6);
        var negative = text.StartsWith('-');
        if (!long.TryParse(negative ? text[1..] : text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var magnitude) || magnitude < 0) return false;
        var signed = negative ? -magnitude : magnitude;
        if (signed < int.MinValue || signed > int.MaxValue) return false;
        offset = (int)signed;
        return true;
    }

    /// <summary>
    /// Yields each address-of operand, including ones nested inside another address-of or a memory
    /// operand's base and index; plain locals and field references yield nothing.
    /// </summary>
    private static IEnumerable<AddressOfOperand> AddressesIn(object? value)
    {
        if (value is AddressOfOperand address)
        {
            yield return address;
            foreach (var nested in AddressesIn(address.Value)) yield return nested;
        }
        else if (value is MemoryOperand memory)
        {
            if (memory.Base != null) foreach (var inner in AddressesIn(memory.Base)) yield return inner;
            if (memory.Index != null) foreach (var inner in AddressesIn(memory.Index)) yield return inner;
        }
    }

    /// <summary>
    /// Collects the locals an operand mentions directly, through address-of, as a field reference
    /// base, or in a memory base or index.
    /// </summary>
    private static IEnumerable<LocalVariable> LocalsIn(object? value)
    {
        if (value is LocalVariable local)
            yield return local;
        else if (value is AddressOfOperand address)
            foreach (var nested in LocalsIn(address.Value)) yield return nested;
        else if (value is FieldReference { Local: { } fieldBase })
            yield return fieldBase;
        else if (value is MemoryOperand memory)
        {
            if (memory.Base != null) foreach (var nested in LocalsIn(memory.Base)) yield return nested;
            if (memory.Index != null) foreach (var nested in LocalsIn(memory.Index)) yield return nested;
        }
    }
}
