/*
 * Recovers write-barrier structure by matching ISIL rows against native x86 code.
 * BuildUniqueDefinitionMap maps each local that is written exactly once to its defining row.
 * TryResolveAddress, CertifiedFrameEdgeCopies and SameFrameRestore use that map to tell whether
 * copies inside a bitmap region's arms reload a register that was saved to a frame slot. On the
 * native side, RegistersConverge and CopiesConverge walk predecessor rows backwards to prove two
 * registers hold the same value, and they share lazily built predecessor lists through a
 * ConvergenceContext passed by reference. TryGetTableCell reads known register facts through
 * ReadRegister to find a table's base and its largest word index.
 */
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using LocalVariable = Cpp2IL.Core.ISIL.LocalVariable;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using OpCode = Cpp2IL.Core.ISIL.OpCode;
using Register = Iced.Intel.Register;
using Mnemonic = Iced.Intel.Mnemonic;
using OpKind = Iced.Intel.OpKind;

namespace Cpp2IL.Core.Analysis;

public static partial class WriteBarrierRecovery
{
    /// <summary>
    /// Follows a local through its unique definitions until it reaches a non-local, an undefined
    /// local or another opcode; a Move steps to its source, while a constant Add or Subtract ends
    /// the walk as a memory operand. For example, t = Subtract(p, 16) resolves t to
    /// MemoryOperand(p, null, -16, 0, 0); if p were already a memory operand, its addend would
    /// shift by -16 instead.
    /// </summary>
    private static object TryResolveAddress(
        object operand,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // A local seen twice means the definitions form a cycle, so the walk stops and returns
        // that local.
        var visited = new HashSet<LocalVariable>();
        while (operand is LocalVariable local && visited.Add(local))
        {
            // Locals with no single definition (none, or several) cannot be followed further.
            if (!definitions.TryGetValue(local, out var definition))
                return operand;
            if (definition.OpCode == OpCode.Move &&
                definition.Operands.Count >= 2)
            {
                // If the source is not a local, the loop condition fails and the source itself is
                // returned.
                operand = definition.Operands[1];
                continue;
            }
            // A constant add or subtract folds into the
            // address's byte offset.
            if ((definition.OpCode is OpCode.Add or
                    OpCode.Subtract) &&
                definition.Operands.Count >= 3 &&
                TryGetIntegralConstant(
                    definition.Operands[2], out var delta))
            {
                // Turning the subtraction into a negative delta lets both opcodes share the same
                // addend arithmetic.
                if (definition.OpCode == OpCode.Subtract)
                    delta = -delta;
                return definition.Operands[1] is MemoryOperand memory
                    ? new(
                        memory.Base,
                        memory.Index,
                        memory.Addend + delta,
                        memory.Scale,
                        memory.ValueSize)
                    : new MemoryOperand(
                        definition.Operands[1],
                        null,
                        delta,
                        0,
                        0);
            }
            // Any other defining opcode, or a non-constant Add or Subtract, leaves the operand
            // unresolved.
            return operand;
        }
        return operand;
    }

    /// <summary>
    /// Only locals with exactly one write in the whole graph are kept, so a lookup never picks one
    /// of several definitions arbitrarily. For example, for a local written at the 3rd, 9th and
    /// 12th rows, the 9th row removes the entry and the redefined set stops the 12th row from
    /// re-adding it.
    /// </summary>
    private static Dictionary<LocalVariable, Instruction> BuildUniqueDefinitionMap(
        ISILControlFlowGraph graph)
    {
        var definitions = new Dictionary<LocalVariable, Instruction>();
        var redefined = new HashSet<LocalVariable>();
        foreach (var instruction in graph.Instructions)
        {
            if (instruction.Destination is not LocalVariable local ||
                redefined.Contains(local))
                continue;
            if (definitions.ContainsKey(local))
            {
                definitions.Remove(local);
                redefined.Add(local);
            }
            else
                definitions.Add(local, instruction);
        }
        return definitions;
    }

    /// <summary>
    /// Widens any boxed integer to long. A ulong above long.MaxValue fails, as does anything that
    /// is not an integer, leaving value at 0.
    /// </summary>
    private static bool TryGetIntegralConstant(object operand, out long value)
    {
        switch (operand)
        {
            case sbyte signedByte:
                value = signedByte;
                return true;
            case byte unsignedByte:
                value = unsignedByte;
                return true;
            case short signedShort:
                value = signedShort;
                return true;
            case ushort unsignedShort:
                value = unsignedShort;
                return true;
            case int signedInt:
                value = signedInt;
                return true;
            case uint unsignedInt:
                value = unsignedInt;
                return true;
            case long signedLong:
                value = signedLong;
                return true;
            case ulong unsignedLong when unsignedLong <= long.MaxValue:
                value = (long)unsignedLong;
                return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Returns the copies in the region's inner blocks that reload a register saved to a frame
    /// slot. For each restore, the single store at the restore's address must be matched by a gate
    /// copy before the branch that reads the same resolved source into that register at full width.
    /// An inner copy into the very same local is then certified if it reads a matching frame
    /// restore or the same resolved source as the gate copy.
    /// </summary>
    private static HashSet<Instruction> CertifiedFrameEdgeCopies(
        BitmapPlan plan,
        IReadOnlyList<Instruction> rows,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        // A plain copy is an unconverted, unextended two-operand Move into a local. Only rows
        // whose Address is 0 qualify.
        static bool IsPlainCopy(Instruction row) =>
            row != null &&
            row.Address == 0 &&
            row.OpCode == OpCode.Move &&
            row.Operands is { Count: 2 } &&
            !row.NumericConversion.HasValue &&
            !row.WidthExtension.HasValue &&
            !row.PreservesReadTiming &&
            row.Destination is LocalVariable &&
            !row.CarriesASpellableConversion;

        var certified = new HashSet<Instruction>();
        // A region without frame restores certifies nothing.
        if (plan.Region.FrameRestores == null)
            return certified;
        foreach (var restore in plan.Region.FrameRestores)
        {
            var stores = rows.Where(r =>
                r.Address == restore.Store &&
                r.OpCode == OpCode.Move &&
                r.Operands.Count == 2 &&
                !r.NumericConversion.HasValue &&
                !r.WidthExtension.HasValue &&
                r.Destination is LocalVariable slot &&
                MemoryValueModel.TryGetFrameOffset(slot, out _) &&
                FitsView(slot.Type, restore.Width)).ToArray();
            // Zero or several matching stores make the restore ambiguous, so it is skipped.
            if (stores.Length != 1)
                continue;
            var store = stores[0];
            foreach (var gateCopy in plan.Gate.Instructions
                         .TakeWhile(r => !ReferenceEquals(r, plan.Branch))
                         .Where(IsPlainCopy))
            {
                var target = (LocalVariable)gateCopy.Destination;
                // The register name is parsed case-insensitively, and the restore width must equal
                // the register's full size, for example 8 for RBX.
                if (!FitsView(target.Type, restore.Width) ||
                    !Enum.TryParse<Register>(target.Register.Name, true, out var register) ||
                    register != restore.Register ||
                    restore.Width != register.GetSize() ||
                    !Equals(TryResolveAddress(store.Operands[1], definitions),
                        TryResolveAddress(gateCopy.Operands[1], definitions)))
                    continue;
                foreach (var innerCopy in plan.Inner
                             .SelectMany(b => b.Instructions)
                             .Where(IsPlainCopy))
                {
                    // Reference equality requires the same local instance the gate copy wrote, not
                    // just an equal one.
                    if (!ReferenceEquals(innerCopy.Destination, target))
                        continue;
                    if (SameFrameRestore(plan.Region, innerCopy.Operands[1], target, definitions) ||
                        Equals(TryResolveAddress(innerCopy.Operands[1], definitions),
                            TryResolveAddress(gateCopy.Operands[1], definitions)))
                        certified.Add(innerCopy);
                }
            }
        }
        return certified;
    }

    /// <summary>
    /// Decides whether active, followed through plain moves, comes from a frame restore of the
    /// 64-bit general-purpose register that bypass names. Success requires either a definition at
    /// the restore's read address that lies strictly between the region's Branch and End and reads
    /// that register, or a definition at the restore's store address whose destination is a frame
    /// slot. In both cases the widths must fit both locals.
    /// </summary>
    private static bool SameFrameRestore(
        BitmapRegion region,
        object active,
        object bypass,
        IReadOnlyDictionary<LocalVariable, Instruction> definitions)
    {
        if (region.FrameRestores == null ||
            bypass is not LocalVariable bypassLocal ||
            !Enum.TryParse<Register>(bypassLocal.Register.Name, true, out var register) ||
            !register.IsGPR64())
            return false;
        // The walk also ends when a local has no unique definition. A revisited local stops it to
        // break cycles.
        var visited = new HashSet<LocalVariable>();
        while (active is LocalVariable local &&
               visited.Add(local) &&
               definitions.TryGetValue(local, out var definition))
        {
            // Any definition other than a plain, unconverted two-operand move breaks the chain.
            if (definition.OpCode != OpCode.Move ||
                definition.Operands.Count != 2 ||
                definition.NumericConversion.HasValue ||
                definition.WidthExtension.HasValue ||
                definition.CarriesASpellableConversion ||
                definition.PreservesReadTiming)
                return false;
            foreach (var restore in region.FrameRestores)
            {
                if (definition.Address == restore.Read &&
                    restore.Read > region.Branch &&
                    restore.Read < region.End &&
                    restore.Register == register &&
                    restore.Width == register.GetSize() &&
                    FitsView(bypassLocal.Type, restore.Width) &&
                    FitsView(local.Type, restore.Width) &&
                    Enum.TryParse<Register>(local.Register.Name, true, out var read) &&
                    read == restore.Register)
                    return true;
            }
            foreach (var restore in region.FrameRestores)
            {
                if (definition.Address == restore.Store &&
                    restore.Register == register &&
                    restore.Width == register.GetSize() &&
                    MemoryValueModel.TryGetFrameOffset(local, out _) &&
                    FitsView(bypassLocal.Type, restore.Width) &&
                    FitsView(local.Type, restore.Width))
                    return true;
            }
            // The walk continues only through rows with Address 0 whose source is another local.
            if (definition.Address != 0 ||
                definition.Operands[1] is not LocalVariable)
                return false;
            active = definition.Operands[1];
        }
        return false;
    }

    /// <summary>
    /// Reference types always fit. A value type fits when its scalar size (using the underlying
    /// type for enums) or its inline struct size is positive and no larger than width; for example,
    /// a 4-byte scalar fits a width of 8 but not 2.
    /// </summary>
    private static bool FitsView(TypeAnalysisContext type, int width)
    {
        if (type == null)
            return false;
        if (!type.IsValueType)
            return true;
        var kind = type.IsEnumType && type.EnumUnderlyingType is { } underlying
            ? underlying.Type
            : type.Type;
        var size = MemoryScalarRecovery.Size(kind);
        if (size > 0)
            return size <= width;
        return type.Definition is not null &&
               GenericFieldLayout.TryGetInlineSizeAndAlignment(
                   type, 8, 0, false, out var inlineSize, out _) &&
               inlineSize > 0 &&
               inlineSize <= width;
    }

    /// <summary>
    /// ConditionalWeakTable ties each cached entry's lifetime to its key binary, method or graph,
    /// so the caches never keep those objects alive. The ConcurrentDictionary values allow proofs
    /// to be added from several threads.
    /// </summary>
    private static readonly
        ConditionalWeakTable<LibCpp2IL.Il2CppBinary,BitmapProof> BitmapProofs=new();
    private static readonly ConditionalWeakTable
        <MethodAnalysisContext,BitmapRegion[]> NativeRegions=new();
    private static readonly ConditionalWeakTable
        <ISILControlFlowGraph,BitmapRegion[]>
        DeferredBitmapRegions=new();
    private static readonly ConditionalWeakTable
        <LibCpp2IL.Il2CppBinary,ConcurrentDictionary<ulong,bool>>
        FourthArgumentProofs=new();
    private static readonly ConditionalWeakTable
        <LibCpp2IL.Il2CppBinary,
            ConcurrentDictionary<(ulong Target,int Argument),bool>>
        IncomingArgumentProofs=new();
    private static readonly ConditionalWeakTable
        <LibCpp2IL.Il2CppBinary,
            ConcurrentDictionary<(ulong Target, int Argument), bool>>
        TransitiveIncomingArgumentProofs = new();
    private static readonly
        ConditionalWeakTable<LibCpp2IL.Il2CppBinary,Func<Iced.Intel.Instruction,bool>>
        NoArgumentImports=new();
    private static readonly
        ConditionalWeakTable<LibCpp2IL.Il2CppBinary,Func<Iced.Intel.Instruction,int,bool>>
        UnreadImportedInputs=new();
    /// <summary>
    /// Looks up the full register, so EAX and RAX share one entry. An unknown register yields a
    /// value with null parts and ulong.MaxValue bounds.
    /// </summary>
    private static NativeValue ReadRegister(Register register,ref RegisterAnalysis analysis){
            return analysis.state.TryGetValue(register.GetFullRegister(),out
                var value)
                ? value
                : new NativeValue(null, ulong.MaxValue,
                    null, ulong.MaxValue);
        }
        /// <summary>
        /// Recognises three table-cell forms. The first is a base register with a known constant
        /// plus an index scaled by 8; for example, base 0x1000, displacement 0x20 and index maximum
        /// 5 give cellBase 0x1020 and wordMaximum 5. The second, only with allowOffset, has no
        /// base, so the displacement alone is the cell. The third has no index, so the base
        /// register already holds a cell and the displacement is added to it.
        /// </summary>
        private static bool TryGetTableCell(Iced.Intel.Instruction instruction,out ulong cellBase,
            out ulong wordMaximum,[Optional,DefaultParameterValue(
            false)]bool allowOffset,ref RegisterAnalysis analysis)
        {
            cellBase=0;
            wordMaximum=ulong.MaxValue;
            var baseValue=ReadRegister(instruction.MemoryBase,ref analysis);
            if(instruction.MemoryIndex!=Register.None&&instruction.MemoryIndexScale==8&&
                baseValue.Constant is
                { } constant)
            {
                cellBase=constant+instruction.MemoryDisplacement64;
                wordMaximum=ReadRegister(instruction.MemoryIndex,ref analysis).Maximum;
            }
            else if (allowOffset &&
                     instruction.MemoryBase == Register.None &&
                     instruction.MemoryIndex != Register.None &&
                     instruction.MemoryIndexScale == 8)
            {
                cellBase = instruction.MemoryDisplacement64;
                wordMaximum = ReadRegister(instruction.MemoryIndex, ref analysis).Maximum;
            }
            else if(instruction.MemoryIndex==Register.None&&
                    baseValue.CellBase is { } cell)
            {
                cellBase=cell+instruction.MemoryDisplacement64;
                wordMaximum=baseValue.CellWordMaximum;
            }else return false;
            // Because | binds tighter than &&, this reads (cellBase != 0 | allowOffset) &&
            // wordMaximum <= 32767. With allowOffset a zero cell is accepted, and an unknown index
            // maximum (ulong.MaxValue) always fails.
            return cellBase!=0|allowOffset&&
                   wordMaximum<=32767;
        }
        /// <summary>
        /// Walks every entering path back until both registers meet; a write
        /// to either on the way must be a plain 64-bit register copy.
        /// </summary>
        private static bool CopiesConverge(Register first,Register second,ref ConvergenceContext context){
            // Views of one full register, such as EAX and RAX, converge trivially.
            if(first.GetFullRegister()==second.GetFullRegister())return true;
            // Predecessors are built once and stored back through the ref context, so later calls
            // on the same context reuse them.
            context.predecessors ??=NativePredecessorsWithEntries(
                context.code,context.entries);
            // Each entry is a row to look back from, plus the two full registers that must be
            // shown equal on paths into it.
            var stack=new Stack<(int Next,Register Entering,
                Register Departing)>();
            stack.Push((context.armStart,first.GetFullRegister(),
                second.GetFullRegister()));
            var active=new HashSet<(int Next,Register Entering,
                Register Departing)>();
            while(stack.Count!=0){
                var(next,entering,departing)=stack.Pop();
                // A pair that has become equal is proven on this path, and a repeated state is
                // skipped so loops in the code terminate.
                if(entering==departing||!active.Add(
                    (next,entering,departing)))continue;
                // Reaching the entry row, a row without predecessors or a negative predecessor
                // index before the registers meet fails, because those paths could bring in
                // different values.
                if(next==0||context.predecessors[next].Count==0)return false;
                foreach(var pr in context.predecessors[next]){
                    if(pr<0)return false;var step=new ConvergenceStep{n=context.code[pr]};
                    if(step.n.IsInvalid)return false;
                    var getter=entering;
                    var producer=departing;
                    // When a predecessor writes a tracked register, it must be a prefix-free
                    // 64-bit mov from register to register into exactly that register, and
                    // tracking moves to the mov's source. For example, a path tracking (RBX, RDI)
                    // through mov rbx, rsi continues as (RSI, RDI). Calls count as writes to
                    // volatile registers, so they fail here.
                    foreach(var checked_ in new[]{entering,departing}){
                        if(!WritesRegister(checked_,ref context,ref step))continue;
                        if(step.n.Mnemonic!=Mnemonic.Mov||step.n.Op0Kind!=
                            OpKind.Register||step.n.Op1Kind!=
                            OpKind.Register||step.n.Op0Register!=
                            checked_||step.n.Op0Register.GetSize()!=8||
                            step.n.Op1Register.GetSize()!=8||step.n.IsInvalid||
                            step.n.HasLockPrefix||step.n.HasRepPrefix||
                            step.n.HasRepnePrefix||step.n.SegmentPrefix!=
                            Register.None)return false;
                        if(checked_==entering)getter=
                            step.n.Op1Register.GetFullRegister();
                        else producer=
                            step.n.Op1Register.GetFullRegister();
                    }
                    // Rows that write neither register pass the pair through unchanged.
                    stack.Push((pr,getter,producer));
                }
            }
            // Every entering path reached a point where both registers hold the same register's
            // value.
            return true;
        }
        /// <summary>Exact, or one preceding assignment per entering path proves the convergence.</summary>
        private static bool RegistersConverge(Register first,Register second,ref ConvergenceContext context){
            // None and RIP only match themselves. Otherwise the sizes must match and the first
            // register must not be in the clobbered set before the path walk runs; only the first
            // register is checked against that set.
            return first is Register.None or Register.RIP ? first==second :
                first.GetSize()==second.GetSize()&&!context.clobbered.Contains(
                first.GetFullRegister())&&CopiesConverge(first,second,ref context);
        }

    /// <summary>What <see cref="ReadRegister"/> knows about each full register.</summary>
    private struct RegisterAnalysis
    {
        /// <summary>
        /// Keyed by full registers, matching the lookup in ReadRegister.
        /// </summary>
        internal Dictionary<Register, NativeValue> state;
    }

    /// <summary>The native body and arm that <see cref="RegistersConverge"/> walks back from.</summary>
    private struct ConvergenceContext
    {
        internal IReadOnlyList<Iced.Intel.Instruction> code;
        /// <summary>
        /// Extra entry addresses, such as exception handler starts, that are given to
        /// NativePredecessorsWithEntries along with the code.
        /// </summary>
        internal IReadOnlyCollection<ulong>? entries;
        /// <summary>
        /// Null until CopiesConverge builds it; it is indexed by row, like code.
        /// </summary>
        internal List<int>[]? predecessors;
        /// <summary>
        /// Row index in code where the backward walk starts.
        /// </summary>
        internal int armStart;
        /// <summary>
        /// Full registers that RegistersConverge refuses as its first operand.
        /// </summary>
        internal HashSet<Register> clobbered;
    }

    /// <summary>One predecessor row on a path <see cref="CopiesConverge"/> walks.</summary>
    private struct ConvergenceStep
    {
        internal Iced.Intel.Instruction n;
    }

    /// <summary>Whether the step's row writes any part of <paramref name="register"/>; a call clobbers the volatile registers.</summary>
    private static bool WritesRegister(Register register, ref ConvergenceContext context, ref ConvergenceStep step)
    {
        // RAX, RCX, RDX and R8 to R11 are the volatile integer registers of the Windows x64
        // calling convention. The comparison uses the register as given, so callers pass full
        // registers, as CopiesConverge does.
        if (step.n.FlowControl is FlowControl.Call or FlowControl.IndirectCall
            && register is Register.RAX or Register.RCX or Register.RDX or Register.R8 or Register.R9 or Register.R10 or Register.R11)
            return true;
        // Any write access, including conditional and read-write, to any part of the full register
        // counts; a write to BL, for example, counts for RBX.
        foreach (var used in new InstructionInfoFactory().GetInfo(step.n).GetUsedRegisters())
            if (used.Register.GetFullRegister() == register.GetFullRegister()
                && used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                return true;
        return false;
    }

    internal sealed partial record BitmapProof(
        ulong IncrementalFlag,
        ulong Bitmap
    );

    internal sealed partial record BitmapRegion(
        ulong Start,
        ulong Branch,
        ulong End,
        bool RequiresTypedEmission = false,
        ulong Continuation = 0,
        bool DuplicatedReturnSuffix = false,
        bool RequiresEnhancedRecovery = false,
        bool DuplicatedReturn = false,
        IReadOnlyList<NativeFrameRegisterSnapshots.Restore>? FrameRestores = null,
        bool RequiresGlobalFrameProof = false)
    {
        /// <summary>
        /// A Continuation of 0 means none, so the arms rejoin at End.
        /// </summary>
        internal ulong Join =>
            Continuation != 0 ? Continuation : End;
    }

    /// <summary>
    /// The locals a row reads: every source, plus those in a
    /// stored-to address.
    /// </summary>
    internal static HashSet<LocalVariable> ReadLocals(Instruction row)
    {
        // A local destination is written, not read, so only a non-local destination, such as a
        // memory address, adds its locals.
        var names=new HashSet<LocalVariable>();
        foreach(var value in row.SourcesAndConstants)
            AddReadLocals(value,names);
        if(row.Destination is not LocalVariable)
            AddReadLocals(row.Destination,names);
        return names;
    }
}
