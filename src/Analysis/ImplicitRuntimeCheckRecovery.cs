/*
 * Finds null checks and array bounds checks in an ISIL control flow graph whose failing branch
 * goes to a block that never returns, and deletes them. Run first strips metadata initialisation
 * guards and then builds per-graph tables: unique local definitions, fields written anywhere,
 * phi-to-block links, and dominators, which are built only when first needed. Each block ending in
 * a conditional jump to such a helper block is tested against the matching rules. Accepted checks
 * are collected and rewritten only after the scan, and then unreachable blocks are pruned. Refused
 * checks are counted in a process-wide table and recorded as notes only when LayoutProbe.Enabled;
 * DumpRefusals emits that table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Recognises implicit runtime null checks and array bounds checks in a method's control flow graph
/// and removes them, together with the branch to the helper that raises the exception.
/// </summary>
public static class ImplicitRuntimeCheckRecovery
{
    /// <summary>
    /// Describes how array elements are placed: the byte offset of the first element from the array
    /// reference, and a function giving the element size for an array operand. A size of zero or
    /// less means unknown, and AddressesCheckedElement then declines the match.
    /// </summary>
    internal sealed record ArrayElementLayout(long FirstItemOffset, Func<object, int> ElementSizeOf);

    /// <summary>
    /// Counters keyed by refusal reason, shared by every Run call across all methods and never
    /// cleared here. AddOrUpdate seeds a new key with 1 and otherwise increments it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> Refusals = new();

    /// <summary>
    /// Binds the general Run to one method: every recogniser callback is tied to the method's
    /// application context, and the binary's bitness and metadata version are passed through.
    /// </summary>
    public static void Run(MethodAnalysisContext method)
    {
        Run(method.ControlFlowGraph, target =>
        {
            // The no-return test used by IsNoReturnHelper for numeric call targets.
            return NativeCallUtils.IsNoReturnCallInt3Stub(method, target);
        }, method.AppContext.Binary.is32Bit, method.AppContext.MetadataVersion, method.FullName, new ArrayElementLayout(Il2CppArrayUtils.GetFirstItemOffset(method.AppContext.Binary), array =>
        {
            // An element type that cannot be determined yields size 0, so layout-based element
            // matching is switched off for that array.
            var elementType = ElementTypeOf(array);
            return elementType == null ? 0 : Il2CppArrayUtils.GetArrayElementSize(elementType, method.AppContext);
        }), address =>
        {
            // A failure block is treated as raising index-out-of-range only when the helper's
            // thrown exception type resolves to exactly this full name; an unresolved type gives
            // false.
            return NativeThrowHelpers.GetThrownExceptionType(method.AppContext, address) is { FullName: "System.IndexOutOfRangeException" };
        }, address =>
        {
            return NativeThrowHelpers.GetThrownExceptionType(method.AppContext, address) is { FullName: "System.NullReferenceException" };
        }, address =>
        {
            // Lets the null-check rule turn down a field check when the field is passed to a ret
            // stub on the success path.
            return NativeCallUtils.IsRetStub(method, address);
        });
    }

    /// <summary>
    /// The element type of the single-dimensional array held by <paramref name="array"/>, if its type is known.
    /// </summary>
    private static TypeAnalysisContext? ElementTypeOf(object array)
    {
        // Only single-dimensional arrays held in a typed local or declared as a field's type are
        // recognised; multidimensional arrays and other operands give null.
        if (array is LocalVariable { Type: SzArrayTypeAnalysisContext { ElementType: { } local } })
        {
            return local;
        }

        if (array is FieldReference { Field.FieldType: SzArrayTypeAnalysisContext { ElementType: { } field } })
        {
            return field;
        }

        return null;
    }

    /// <summary>
    /// Every recogniser after isNoReturn is optional. When only the graph and isNoReturn are
    /// supplied, the helper-exception, ret-stub and layout rules are all off, and a check can be
    /// accepted only through evidence that the checked value is dereferenced or indexed.
    /// </summary>
    internal static void Run(ISILControlFlowGraph graph, Func<ulong, bool> isNoReturn, bool is32Bit = false, float metadataVersion = 0, string? methodName = null, ArrayElementLayout? layout = null, Func<ulong, bool>? raisesIndexOutOfRange = null, Func<ulong, bool>? raisesNullReference = null, Func<ulong, bool>? isRetStub = null)
    {
        // Runs before any table is built, so the definition map, mutated-field set and phi map
        // describe the graph after guard removal.
        MetadataInitializationGuards.Remove(graph, metadataVersion, is32Bit);

        // Holds only locals written exactly once. Every later alias resolution and induction match
        // depends on that uniqueness.
        var definitions = BuildUniqueDefinitionMap(graph);
        var mutatedFields = FindMutatedFields(graph);
        var phiBlocks = BuildPhiBlockMap(graph);
        // Lazy because only HasEarlierDereference walks the dominator tree, and many graphs never
        // reach that step.
        var dominators = new Lazy<DominatorInfo>(() => new(graph));
        // Rewrites are deferred so that clearing instructions during the scan cannot change the
        // definitions or successor lists that later blocks are judged against.
        var rewrites = new List<(Block Block, Instruction Check, Instruction Definition, Instruction Helper, Block SuccessPath)>();

        // Iterates over a snapshot of the block list.
        foreach (var block in graph.Blocks.ToList())
        {
            // The jump's first operand is the block taken when the condition holds, and its second
            // is the condition local. Any other terminator shape is skipped without counting a
            // refusal.
            if (block.Instructions.LastOrDefault() is not { OpCode: OpCode.ConditionalJump, Operands: [Block target, LocalVariable condition] })
                continue;
            // The taken branch must end in an interrupt or a call that never returns. Otherwise
            // this is ordinary control flow and is skipped silently.
            if (!IsNoReturnHelper(target, graph.ExitBlock, isNoReturn))
                continue;
            // A condition local written more than once cannot be traced to a single comparison, so
            // the check is refused.
            if (!definitions.TryGetValue(condition, out var definition))
            {
                Refused("noUniqueDefinition", null, methodName);
                continue;
            }

            // The first successor other than the helper block. It is null when the helper is the
            // block's only successor.
            var successPath = block.Successors.FirstOrDefault(successor => successor != target);
            if (successPath == null)
            {
                Refused("noSuccessPath", definition, methodName);
                continue;
            }

            if (IsImplicitManagedCheck(block, definition, definitions, mutatedFields, successPath, target, dominators, is32Bit, phiBlocks, layout, raisesIndexOutOfRange, raisesNullReference, isRetStub, out var helperCall))
            {
                // The tuple's last slot, named SuccessPath, receives target, the helper block;
                // that is the edge cut later. helperCall is null except when the
                // array-element-type rule accepted the check.
                rewrites.Add((block, block.Instructions.Last(), definition, helperCall!, target));
            }
            else
            {
                // The refusal reason depends only on the comparison opcode; the detailed cause is
                // recorded separately through NoteNullDetail.
                Refused(definition.OpCode switch
                {
                    OpCode.CheckEqual or OpCode.CheckNotEqual => "nullCheckGuardedAccessNotFound",
                    OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual => "boundsCheckAccessNotFound",
                    _ => "unrecognisedCheckShape"
                }, definition, methodName);
                // Diagnostic only: records whether the refused null check's operand is used past
                // the check.
                NoteCheckedValueUse(definition, definitions, successPath, mutatedFields, methodName);
            }
        }

        foreach (var (block, check, definition, helper, successPath) in rewrites)
        {
            // Instructions are turned into Nop with empty operands rather than removed, so
            // instruction lists and indices in the block stay the same length.
            check.OpCode = OpCode.Nop;
            check.Operands = [];
            definition.OpCode = OpCode.Nop;
            definition.Operands = [];
            // The call whose result fed the comparison, set only by the array-element-type rule.
            if (helper != null)
            {
                helper.OpCode = OpCode.Nop;
                helper.Operands = [];
            }
            // Removes the edge in both directions, leaving the block with only its fall-through
            // successor.
            block.Successors.Remove(successPath);
            successPath.Predecessors.Remove(block);
            // The block type is re-derived because its terminator is now a Nop and it has lost a
            // successor.
            block.CalculateBlockType();
        }

        // A helper block left with no predecessors after the cuts is dropped here.
        graph.RemoveUnreachableBlocks();
    }

    /// <summary>
    /// Maps each local to its single defining instruction. A second write removes the entry and
    /// records the local in duplicates, so a third write cannot re-add it. For example, x written
    /// at i1, i2 and i3: i1 is added, i2 removes x and marks it, and i3 is skipped.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var duplicates = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable local || duplicates.Contains(local))
                continue;

            if (definitions.ContainsKey(local))
            {
                definitions.Remove(local);
                duplicates.Add(local);
            }
            else
            {
                definitions.Add(local, instruction);
            }
        }
        return definitions;
    }

    /// <summary>
    /// A block counts as a no-return helper when it ends in Interrupt, or in CallVoid whose target
    /// is the named raise-exception routine or an address that isNoReturn accepts. It also counts
    /// when the call is to an address, has no further operands, and the block's only successor is
    /// the exit block.
    /// </summary>
    private static bool IsNoReturnHelper(Block block, Block exitBlock, Func<ulong, bool> isNoReturn)
    {
        var terminator = block.Instructions.LastOrDefault();
        if (terminator?.OpCode == OpCode.Interrupt)
            return true;

        if (terminator?.OpCode is not OpCode.CallVoid || terminator.Operands is not [{ } address, ..])
            return false;

        return address switch
        {
            string name => name == "il2cpp_codegen_raise_exception",
            ulong value => isNoReturn(value) || (terminator.Operands.Count == 1 && block.Successors.Count == 1 && block.Successors[0] == exitBlock),
            _ => false
        };
    }

    /// <summary>
    /// Counts a refusal detail, only when <see cref="LayoutProbe.Enabled"/>.
    /// </summary>
    private static void NoteNullDetail(string detail)
    {
        // Counted under the nullDetail/ prefix in the same table as the refusal reasons, so
        // DumpRefusals emits both.
        if (LayoutProbe.Enabled)
            Refusals.AddOrUpdate("nullDetail/" + detail, 1, (_, count) => count + 1);
    }

    /// <summary>
    /// Records whether the operand of a refused null check is ever used on the path the check lets through.
    /// </summary>
    private static void NoteCheckedValueUse(Instruction definition, IReadOnlyDictionary<LocalVariable, Instruction> definitions, Block successPath, HashSet<FieldAnalysisContext> mutatedFields, string? methodName)
    {
        // Does nothing unless probing is on and a method name is available, because notes are
        // filed per method.
        if (!LayoutProbe.Enabled || methodName == null)
            return;

        if (definition.OpCode is not (OpCode.CheckEqual or OpCode.CheckNotEqual))
            return;

        // The checked value is whichever side of the comparison is a literal zero, resolved
        // through Move chains. For example, CheckEqual(d, x, 0) checks x. When neither side is
        // zero, no value is checked.
        object? checkedOperand = IsZero(definition.Operands[1])
            ? ResolveMoveAlias(definition.Operands[2], definitions)
            : IsZero(definition.Operands[2])
                ? ResolveMoveAlias(definition.Operands[1], definitions)
                : null;
        if (checkedOperand is null)
        {
            LayoutProbe.RecordNote("implicitnulluse", definition.OpCode + "/notANullComparison", methodName);
            return;
        }

        // Stops at the first use found. The note records the using opcode, the operand position
        // and the operand count. The search is bounded by EnumerateReachableInstructions' 16-block
        // limit.
        foreach (var instruction in EnumerateReachableInstructions(successPath))
        {
            for (var i = 0; i < instruction.Operands.Count; i++)
            {
                if (SameValue(ResolveMoveAlias(instruction.Operands[i], definitions), checkedOperand, mutatedFields))
                {
                    LayoutProbe.RecordNote("implicitnulluse", definition.OpCode + "/" + instruction.OpCode + "/arg" + i + "/of" + instruction.Operands.Count, methodName);
                    return;
                }
            }
        }

        LayoutProbe.RecordNote("implicitnulluse", definition.OpCode + "/valueNeverUsedOnSuccessPath", methodName);
    }

    /// <summary>
    /// Builds the key as reason/opcode when a definition is given, for example
    /// boundsCheckAccessNotFound/CheckGreaterOrEqual, and as the bare reason otherwise.
    /// </summary>
    private static void Refused(string reason, Instruction? definition, string? methodName)
    {
        if (!LayoutProbe.Enabled)
            return;

        var key = definition == null ? reason : $"{reason}/{definition.OpCode}";
        Refusals.AddOrUpdate(key, 1, (_, count) => count + 1);
        if (methodName != null)
            LayoutProbe.RecordNote("implicitsite", key, methodName);
    }

    /// <summary>
    /// Emits one note per counter, passing the count as text in the slot that Refused fills with a
    /// method name.
    /// </summary>
    public static void DumpRefusals()
    {
        foreach (var (reason, count) in Refusals)
            LayoutProbe.RecordNote("implicitcheck", reason, count.ToString());
    }

    /// <summary>
    /// Tries the acceptance rules in a fixed order and returns true at the first one that holds.
    /// Only CheckEqual, CheckGreaterOrEqual and CheckLessOrEqual can be accepted; any other opcode,
    /// CheckNotEqual included, reaches the final false. helperCall is non-null only when the last
    /// CheckEqual rule succeeds.
    /// </summary>
    private static bool IsImplicitManagedCheck(Block block, Instruction definition, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields, Block successPath, Block target, Lazy<DominatorInfo> dominators, bool is32Bit, IReadOnlyDictionary<Instruction, Block> phiBlocks, ArrayElementLayout? layout, Func<ulong, bool>? raisesIndexOutOfRange, Func<ulong, bool>? raisesNullReference, Func<ulong, bool>? isRetStub, out Instruction? helperCall)
    {
        helperCall = null;
        if (definition.OpCode == OpCode.CheckEqual)
        {
            var checkedOperand = IsZero(definition.Operands[1]) ? ResolveMoveAlias(definition.Operands[2], definitions) : IsZero(definition.Operands[2]) ? ResolveMoveAlias(definition.Operands[1], definitions) : null;
            // A string compared with zero is accepted outright, before any dereference search.
            if (checkedOperand is string)
                return true;

            // A field compared with zero is rejected at once, skipping every later rule, when a
            // ret-stub call on the success path takes that same field as its first argument.
            if (checkedOperand is FieldReference && isRetStub != null && EnumerateReachableInstructions(successPath).Any(row => row.OpCode == OpCode.CallVoid && row.Operands is [ulong token, _, ..] && isRetStub(token) && SameValue(ResolveMoveAlias(row.Operands[1], definitions), checkedOperand, mutatedFields)))
                return false;

            // Accepted when the success path reaches a field access, memory base or call receiver
            // that is the checked value.
            if (checkedOperand != null && HasDereference(successPath, checkedOperand, definitions, mutatedFields))
                return true;

            // Accepted when the value was already dereferenced before the check, in this block or
            // in a block that dominates it.
            if (checkedOperand != null && HasEarlierDereference(block, checkedOperand, definitions, mutatedFields, dominators))
                return true;

            // Accepted when the failure block raises a null-reference exception and the value is
            // managed-reference typed. Values produced directly by a call are excluded.
            if (checkedOperand != null && IsRuntimeNullCheck(target, checkedOperand, raisesNullReference) && !WouldOrphanACall(checkedOperand, definitions))
                return true;

            NoteNullDetail(checkedOperand != null
                ? (checkedOperand is LocalVariable ? "noDereferenceOnSuccessPath/" + (definitions.TryGetValue((LocalVariable)checkedOperand, out var checkedDefinition) ? checkedDefinition.OpCode.ToString() : "noDefinition") : "checkedOperandNotALocal/" + checkedOperand.GetType().Name)
                : "noCheckedOperand");

            // Last rule: the checked local was defined by a Call, and one of that call's operands
            // from index 2 on is stored into memory on the success path. TryGetValue leaves
            // helperCall null when the local has no unique definition.
            return checkedOperand is LocalVariable condition && definitions.TryGetValue(condition, out helperCall) && IsArrayElementTypeCheck(helperCall, successPath, definitions);
        }

        if (definition.OpCode == OpCode.CheckGreaterOrEqual)
        {
            // In this form, operand 1 is the compared index, held in lengthValue and then in
            // array, and operand 2 must be a memory load of the length. The load's base is the
            // array being checked. Note that array is passed in HasIndexedAccess's index position.
            if (ResolveMoveAlias(definition.Operands[1], definitions) is { } lengthValue && ResolveMoveAlias(definition.Operands[2], definitions) is MemoryOperand lengthLoad)
            {
                var array = lengthValue;
                var length = lengthLoad;
                // A length load with no base register cannot be tied to any array, so the check is
                // refused.
                if (length.Base == null)
                {
                    NoteNullDetail("bounds/lengthHasNoBase");
                    return false;
                }

                var checkedArray = ResolveMoveAlias(length.Base, definitions);
                if (HasIndexedAccess(successPath, checkedArray, array, definitions, mutatedFields, is32Bit, phiBlocks, layout))
                    return true;
                // Fallback when no matching indexed access is found: the failure block raises
                // index-out-of-range and the load reads an array's length field.
                if (IsRuntimeArrayBoundsCheck(target, checkedArray, length, is32Bit, raisesIndexOutOfRange))
                    return true;

                // Diagnostic only: distinguishes an array that is accessed with a different index
                // shape from one that is never accessed.
                if (AnyAccessOf(successPath, checkedArray, definitions, mutatedFields))
                    NoteNullDetail("boundsIndex/" + DescribeIndexShape(successPath, checkedArray, array, definitions, mutatedFields));
                else
                    NoteNullDetail("bounds/arrayNotAccessed");
                return false;
            }
        }

        if (definition.OpCode == OpCode.CheckLessOrEqual)
        {
            // The mirrored form, with the length load in operand 1 and the compared index in
            // operand 2. The rules that follow are the same as for CheckGreaterOrEqual.
            if (ResolveMoveAlias(definition.Operands[1], definitions) is MemoryOperand lengthLoad)
            {
                var length = lengthLoad;
                if (ResolveMoveAlias(definition.Operands[2], definitions) is { } lengthValue)
                {
                    var array = lengthValue;
                    if (length.Base == null)
                    {
                        NoteNullDetail("bounds/lengthHasNoBase");
                        return false;
                    }

                    var checkedArray = ResolveMoveAlias(length.Base, definitions);
                    if (HasIndexedAccess(successPath, checkedArray, array, definitions, mutatedFields, is32Bit, phiBlocks, layout))
                        return true;
                    if (IsRuntimeArrayBoundsCheck(target, checkedArray, length, is32Bit, raisesIndexOutOfRange))
                        return true;

                    if (AnyAccessOf(successPath, checkedArray, definitions, mutatedFields))
                        NoteNullDetail("boundsIndex/" + DescribeIndexShape(successPath, checkedArray, array, definitions, mutatedFields));
                    else
                        NoteNullDetail("bounds/arrayNotAccessed");
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Recognises an array bounds check on the length field of an array-typed value whose failure path
    /// ends in a call that raises an index-out-of-range exception.
    /// </summary>
    private static bool IsRuntimeArrayBoundsCheck(Block target, object array, MemoryOperand length, bool is32Bit, Func<ulong, bool>? raisesIndexOutOfRange)
    {
        // Requires the length load to be the base plus exactly the array-length field offset for
        // this bitness, with no index register. The base must be typed as an array, and the
        // failure block's final CallVoid target must be accepted by raisesIndexOutOfRange.
        return raisesIndexOutOfRange != null
               && length.Index == null && length.Addend == Il2CppRuntimeLayout.ArrayLengthOffset(is32Bit)
               && IsArrayValued(array)
               && target.Instructions.LastOrDefault() is { OpCode: OpCode.CallVoid, Operands: [ulong token, ..] } && raisesIndexOutOfRange(token);
    }

    /// <summary>
    /// Recognises a null check on a managed reference whose failure path ends in a call that raises a
    /// null-reference exception.
    /// </summary>
    private static bool IsRuntimeNullCheck(Block target, object checkedOperand, Func<ulong, bool>? raisesNullReference)
    {
        // Both conditions must hold: the operand has a managed reference type, and the helper's
        // final CallVoid target raises a null-reference exception. A null callback disables this
        // rule.
        return raisesNullReference != null
               && IsManagedReference(checkedOperand)
               && target.Instructions.LastOrDefault() is { OpCode: OpCode.CallVoid, Operands: [ulong token, ..] } && raisesNullReference(token);
    }

    /// <summary>
    /// Whether the checked value is the result of a call.
    /// </summary>
    private static bool WouldOrphanACall(object checkedOperand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // True only for a local with a unique definition that is a call instruction.
        return checkedOperand is LocalVariable local && definitions.TryGetValue(local, out var definition) && definition.IsCall;
    }

    private static bool IsManagedReference(object value)
    {
        // Only typed locals and fields have a known type; any other operand kind is never treated
        // as a managed reference.
        var type = value switch
        {
            LocalVariable local when local.Type is { }
                => local.Type,
            FieldReference { Field.FieldType: { } fieldType }
                => fieldType,
            _ => null
        };
        return type != null && IsManagedReferenceType(type);
    }

    private static bool IsManagedReferenceType(TypeAnalysisContext type)
    {
        // Pointers, by-refs and generic parameters are excluded along with value types, since none
        // of them is known here to be a nullable object reference.
        return type is not PointerTypeAnalysisContext and not ByRefTypeAnalysisContext and not GenericParameterTypeAnalysisContext && !type.IsValueType;
    }

    private static bool IsArrayValued(object value)
    {
        // Accepts both single-dimensional and multidimensional array types, unlike ElementTypeOf.
        var type = value switch
        {
            LocalVariable local => local.Type,
            FieldReference { Field.FieldType: { } fieldType } => fieldType,
            _ => null
        };
        return type is SzArrayTypeAnalysisContext or ArrayTypeAnalysisContext;
    }

    /// <summary>
    /// Collects every field written anywhere in the graph, whether as a destination or by having
    /// its address taken. The whole Parent chain is marked, so writing a.b.c also marks b and a,
    /// and a later read of a.b is not treated as stable.
    /// </summary>
    private static HashSet<FieldAnalysisContext> FindMutatedFields(ISILControlFlowGraph graph)
    {
        var mutatedFields = new HashSet<FieldAnalysisContext>();
        foreach (var instruction in graph.Instructions)
        {
            for (var destination = instruction.Destination as FieldReference; destination != null; destination = destination.Parent)
            {
                mutatedFields.Add(destination.Field);
            }
            foreach (var operand in instruction.Operands)
            {
                if (operand is AddressOfOperand { Value: FieldReference deepestMutatedField })
                {
                    for (var mutatedField = deepestMutatedField; mutatedField != null; mutatedField = mutatedField.Parent)
                    {
                        mutatedFields.Add(mutatedField.Field);
                    }
                }
            }
        }
        return mutatedFields;
    }

    private static bool IsArrayElementTypeCheck(Instruction call, Block successPath, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Only a Call can define the checked local in this rule; CallVoid and other call forms are
        // rejected.
        if (call.OpCode != OpCode.Call)
            return false;

        return call.Operands.Skip(2).Select(operand => ResolveMoveAlias(operand, definitions)).Any(value => HasArrayStore(successPath, value, definitions));
    }

    private static bool HasArrayStore(Block block, object value, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // Looks for a Move whose destination is a memory operand and whose source resolves to the
        // value. OperandsEquivalent is used here, so field writes elsewhere in the method do not
        // prevent a match.
        return EnumerateReachableInstructions(block).Any(instruction => instruction is { OpCode: OpCode.Move, Operands: [MemoryOperand, var element] } && OperandsEquivalent(ResolveMoveAlias(element, definitions), value));
    }

    /// <summary>
    /// Follows a local back through its unique Move definitions to the first value that is not
    /// aliased. For example, with a = Move b and b = Move F, resolving a gives F. It stops at a
    /// non-local, at a local without a unique definition, at a non-Move definition, or on a cycle
    /// detected by seen.
    /// </summary>
    private static object? ResolveMoveAlias(object? operand, IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        var seen = new HashSet<LocalVariable>();
        while (operand is LocalVariable local && seen.Add(local) && definitions.TryGetValue(local, out var definition) && definition.OpCode == OpCode.Move)
        {
            operand = definition.Operands[1];
        }
        return operand;
    }

    private static bool HasDereference(Block block, object checkedOperand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields)
    {
        return EnumerateReachableInstructions(block).Any(instruction => DereferencesValue(instruction, checkedOperand, definitions, mutatedFields));
    }

    /// <summary>
    /// A value is dereferenced when it is the local a field access goes through, the base of a
    /// memory operand, or the receiver of a call, after resolving Move aliases on both sides.
    /// </summary>
    private static bool DereferencesValue(Instruction instruction, object checkedOperand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields)
    {
        foreach (var operand in instruction.Operands)
        {
            if (operand is FieldReference { Local: { } local } && SameValue(ResolveMoveAlias(local, definitions), checkedOperand, mutatedFields))
                return true;
            if (operand is MemoryOperand { Base: { } baseValue } && SameValue(ResolveMoveAlias(baseValue, definitions), checkedOperand, mutatedFields))
                return true;
        }

        if (GetCallReceiver(instruction) is { } receiver)
            return SameValue(ResolveMoveAlias(receiver, definitions), checkedOperand, mutatedFields);

        return false;
    }

    private static bool HasEarlierDereference(Block block, object checkedOperand, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields, Lazy<DominatorInfo> dominators)
    {
        // Earlier uses prove the checked value non-null only if that value cannot have changed in
        // the meantime. This requires a field whose path contains no written field, or a local
        // with a unique definition.
        if (checkedOperand is FieldReference checkedField ? !IsAnyFieldMutated(checkedField, mutatedFields) : checkedOperand is LocalVariable checkedLocal && definitions.ContainsKey(checkedLocal))
        {
            var visited = new HashSet<Block>();
            // Walks up the immediate-dominator chain from the check's block. GetValueOrDefault
            // returns null at the root, which ends the walk, and visited guards against a repeated
            // block.
            for (Block? candidate = block; candidate != null && visited.Add(candidate); candidate = dominators.Value.ImmediateDominators.GetValueOrDefault(candidate))
            {
                // The check's own block is searched without its final conditional jump.
                var count = ReferenceEquals(candidate, block) ? candidate.Instructions.Count - 1 : candidate.Instructions.Count;
                for (var i = 0; i < count; i++)
                {
                    if (DereferencesValue(candidate.Instructions[i], checkedOperand, definitions, mutatedFields))
                        return true;
                }
            }
        }

        return false;
    }

    private static object? GetCallReceiver(Instruction instruction)
    {
        if (!instruction.IsCall)
            return null;

        // A Call keeps its receiver at operand 2, while other call opcodes keep it at operand 1.
        // Too few operands means there is no receiver.
        var receiverIndex = instruction.OpCode == OpCode.Call ? 2 : 1;
        return receiverIndex < instruction.Operands.Count ? instruction.Operands[receiverIndex] : null;
    }

    /// <summary>
    /// Diagnostic description of how the array is indexed on the success path. The first indexed
    /// access decides it, giving for example indexLocalVariableByPhi/checkedLocalVariable. Without
    /// an indexed access, the result is onlyUnindexedAccesses or none.
    /// </summary>
    private static string DescribeIndexShape(Block block, object array, object index, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields)
    {
        var unindexed = false;
        foreach (var others in EnumerateReachableInstructions(block).SelectMany(instruction => instruction.Operands).OfType<MemoryOperand>())
        {
            if (others.Base != null && SameValue(ResolveMoveAlias(others.Base, definitions), array, mutatedFields))
            {
                if (others.Index == null)
                    unindexed = true;
                else
                {
                    var resolved = ResolveMoveAlias(others.Index, definitions);
                    var defOf = resolved is LocalVariable local && definitions.TryGetValue(local, out var definition) ? definition.OpCode.ToString() : "-";
                    return $"index{resolved.GetType().Name}By{defOf}/checked{index.GetType().Name}";
                }
            }
        }
        return unindexed ? "onlyUnindexedAccesses" : "none";
    }

    private static bool AnyAccessOf(Block block, object array, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields)
    {
        // True when any memory operand reached from the block has the array as its base, whatever
        // its index.
        foreach (var operands in EnumerateReachableInstructions(block).SelectMany(instruction => instruction.Operands).OfType<MemoryOperand>())
        {
            if (operands.Base != null && SameValue(ResolveMoveAlias(operands.Base, definitions), array, mutatedFields))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Phi instructions keyed to the block that carries them.
    /// </summary>
    private static Dictionary<Instruction, Block> BuildPhiBlockMap(ISILControlFlowGraph graph)
    {
        // Lets TryGetPairedInductionShapes require that two induction phis sit in the same loop
        // header.
        var map = new Dictionary<Instruction, Block>();
        foreach (var block in graph.Blocks)
            foreach (var instruction in block.Instructions)
                if (instruction.OpCode == OpCode.Phi)
                    map[instruction] = block;
        return map;
    }

    /// <summary>
    /// Whether the accessed index and the checked index are two phis of the same block with the same induction shape.
    /// </summary>
    private static bool IsCongruentInduction(object accessIndex, object checkedIndex, IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyDictionary<Instruction, Block> phiBlocks)
    {
        if (!TryGetPairedInductionShapes(accessIndex, checkedIndex, definitions, phiBlocks, out var accessStart, out var accessStep, out var checkedStart, out var checkedStep))
            return false;

        // Both phis must advance by the same step and share the same start local and both start
        // constants, so on every iteration they hold equal values.
        return accessStep == checkedStep && ReferenceEquals(accessStart.Item1, checkedStart.Item1) && accessStart.Item2 == checkedStart.Item2 && accessStart.Item3 == checkedStart.Item3;
    }

    /// <summary>
    /// Whether an element offset provably addresses the same element as a checked value, given the array's
    /// element size and first item offset.
    /// </summary>
    private static bool AddressesCheckedElement(MemoryOperand memory, object accessIndex, object checkedIndex, object array, IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyDictionary<Instruction, Block> phiBlocks, ArrayElementLayout? layout)
    {
        // Without a layout, element sizes are unknown and no offset arithmetic is tried.
        if (layout == null)
            return false;

        if (!TryGetPairedInductionShapes(accessIndex, checkedIndex, definitions, phiBlocks, out var accessStart, out var accessStep, out var checkedStart, out var checkedStep))
            return false;

        var elementSize = layout.ElementSizeOf(array);
        if (elementSize <= 0)
            return false;

        // A scale of zero or less is treated as 1.
        var scale = memory.Scale <= 0 ? 1 : memory.Scale;
        // The byte address and the checked element index must agree on the start local, the step
        // and both start constants. For example, with element size 4 and first item offset 32, an
        // access with scale 1, step 4, start (v, 4, 0) and addend 32 matches a checked index with
        // step 1 and start (v, 1, 0), since 4 = 4·1, 4 = 4·1 and 32 + 0 − 32 = 4·0.
        return ReferenceEquals(accessStart.Item1, checkedStart.Item1)
            && scale * accessStep == elementSize * checkedStep
            && scale * accessStart.Item2 == elementSize * checkedStart.Item2
            && memory.Addend + scale * accessStart.Item3 - layout.FirstItemOffset == elementSize * checkedStart.Item3;
    }

    /// <summary>
    /// Succeeds only for two distinct uniquely-defined locals whose definitions are phis in the
    /// same block, whose induction shapes ArrayPointerRecovery can recover, and whose induction
    /// depths are equal. Identical indices fail here and are matched by SameValue instead.
    /// </summary>
    private static bool TryGetPairedInductionShapes(object accessIndex, object checkedIndex, IReadOnlyDictionary<LocalVariable, Instruction> definitions, IReadOnlyDictionary<Instruction, Block> phiBlocks, out (LocalVariable, long, long) accessStart, out long accessStep, out (LocalVariable, long, long) checkedStart, out long checkedStep)
    {
        accessStart = default;
        accessStep = 0;
        checkedStart = default;
        checkedStep = 0;

        if (accessIndex is not LocalVariable accessLocal || checkedIndex is not LocalVariable checkedLocal || !definitions.TryGetValue(accessLocal, out var accessDefinition) || !definitions.TryGetValue(checkedLocal, out var checkedDefinition))
            return false;
        if (ReferenceEquals(accessDefinition, checkedDefinition) || !phiBlocks.TryGetValue(accessDefinition, out var accessBlock) || !phiBlocks.TryGetValue(checkedDefinition, out var checkedBlock) || !ReferenceEquals(accessBlock, checkedBlock))
            return false;
        if (!ArrayPointerRecovery.TryGetInductionShape(accessDefinition, definitions, out accessStart, out accessStep, out var accessDepth) || !ArrayPointerRecovery.TryGetInductionShape(checkedDefinition, definitions, out checkedStart, out checkedStep, out var checkedDepth))
            return false;

        return accessDepth == checkedDepth;
    }

    /// <summary>
    /// An access matches when it uses the checked array as its base and its index equals the
    /// checked index, steps with it, or addresses the same element by offset. An access with no
    /// index also matches when the checked index is a non-negative constant and the addend lies
    /// past the length field, as IsPastArrayLength decides for the bitness.
    /// </summary>
    private static bool HasIndexedAccess(Block block, object array, object index, IReadOnlyDictionary<LocalVariable, Instruction> definitions, HashSet<FieldAnalysisContext> mutatedFields, bool is32Bit, IReadOnlyDictionary<Instruction, Block> phiBlocks, ArrayElementLayout? layout)
    {
        foreach (var operands in EnumerateReachableInstructions(block).SelectMany(instruction => instruction.Operands).OfType<MemoryOperand>())
        {
            if (operands.Base != null && SameValue(ResolveMoveAlias(operands.Base, definitions), array, mutatedFields))
            {
                if (operands.Index != null && (SameValue(ResolveMoveAlias(operands.Index, definitions), index, mutatedFields) || IsCongruentInduction(ResolveMoveAlias(operands.Index, definitions), index, definitions, phiBlocks) || AddressesCheckedElement(operands, ResolveMoveAlias(operands.Index, definitions), index, array, definitions, phiBlocks, layout)))
                    return true;
                if (operands.Index == null && TryGetIntegralConstant(index, out var constant) && constant >= 0 && Il2CppRuntimeLayout.IsPastArrayLength(operands.Addend, is32Bit))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lazy breadth-first walk over successors, starting with the start block itself and yielding
    /// at most 16 distinct blocks. Callers that use Any stop as soon as a match is found.
    /// </summary>
    private static IEnumerable<Instruction> EnumerateReachableInstructions(Block start)
    {
        var visited = new HashSet<Block>();
        var queue = new Queue<Block>();
        queue.Enqueue(start);
        while (queue.Count > 0 && visited.Count < 16)
        {
            var block = queue.Dequeue();
            if (!visited.Add(block))
                continue;

            foreach (var instruction in block.Instructions)
                yield return instruction;

            foreach (var successor in block.Successors)
                queue.Enqueue(successor);
        }
    }

    /// <summary>
    /// Matches a boxed zero of any of the listed integral types. Other types, such as char or
    /// floating-point zero, do not match.
    /// </summary>
    private static bool IsZero(object? operand) => operand is (byte)0 or (sbyte)0 or (short)0 or (ushort)0 or 0 or 0u or 0L or 0UL;

    /// <summary>
    /// Widens any integral constant to long. A ulong above long.MaxValue is refused rather than
    /// being wrapped to a negative number.
    /// </summary>
    private static bool TryGetIntegralConstant(object? operand, out long value)
    {
        switch (operand)
        {
            case byte byteValue:
                value = byteValue;
                return true;
            case sbyte byteValue:
                value = byteValue;
                return true;
            case short shortValue:
                value = shortValue;
                return true;
            case ushort shortValue:
                value = shortValue;
                return true;
            case int intValue:
                value = intValue;
                return true;
            case uint intValue:
                value = intValue;
                return true;
            case long longValue:
                value = longValue;
                return true;
            case ulong longValue when longValue <= long.MaxValue:
                value = (long)longValue;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool OperandsEquivalent(object? left, object? right)
    {
        if (Equals(left, right))
            return true;
        // Beyond plain equality, two field references match when they share the field, the local
        // and the offset at their own level only. The Parent chain is not walked, and whether the
        // field is written is not considered.
        return left is FieldReference leftField && right is FieldReference rightField && ReferenceEquals(leftField.Field, rightField.Field) && ReferenceEquals(leftField.Local, rightField.Local) && leftField.Offset == rightField.Offset;
    }

    /// <summary>
    /// Whether two operands hold the same value: equal operands, or references along the same field path
    /// none of whose fields is written in the method.
    /// </summary>
    private static bool SameValue(object? left, object? right, HashSet<FieldAnalysisContext> mutatedFields)
    {
        // Field paths count as the same value only when no field along the path is written
        // anywhere in the method. Otherwise two reads of the same path could see different values.
        if (Equals(left, right))
            return true;

        if (left is FieldReference leftField && right is FieldReference rightField)
            return SameFieldPath(leftField, rightField) && !IsAnyFieldMutated(leftField, mutatedFields);

        return false;
    }

    /// <summary>
    /// Whether the field named by the reference, or any field it is reached through, is ever written.
    /// </summary>
    private static bool IsAnyFieldMutated(FieldReference reference, HashSet<FieldAnalysisContext> mutatedFields)
    {
        // Starts at the deepest field and follows Parent outward, so a write to any containing
        // field also counts.
        for (var field = reference; field != null; field = field.Parent)
        {
            if (mutatedFields.Contains(field.Field))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Compares two field paths level by level, matching field identity and offset at each level.
    /// At the root, both must go through the same local object. When one chain ends before the
    /// other, the loop exits and the paths differ. For example, a.b against a.b.c fails.
    /// </summary>
    private static bool SameFieldPath(FieldReference left, FieldReference right)
    {
        while (left != null && right != null)
        {
            if (!ReferenceEquals(left.Field, right.Field) || left.Offset != right.Offset)
                return false;

            if (left.Parent == null && right.Parent == null)
                return ReferenceEquals(left.Local, right.Local);

            left = left.Parent!;
            right = right.Parent!;
        }

        return false;
    }
}
