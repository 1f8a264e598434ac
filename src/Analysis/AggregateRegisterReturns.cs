/*
 * Finds where small values travel through x64 registers and records them as memory reads for the
 * aggregate value model. IsTail and Capture recognise a lifted call whose scalar result sits in
 * RAX or XMM0. Reads and ConversionInputs add register Read effects to an AggregateVectorEffects
 * and return a binding that points at each new effect. Apply plans values from a MemorySsa and
 * first checks with ClosedUses that every use of the planned definitions stays inside the plans or
 * plain register moves. Only then does it emit the plans and delete the moves it collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Register = Iced.Intel.Register;
using Instruction = Iced.Intel.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

internal static class AggregateRegisterReturns
{
    /// <summary>
    /// Returns true when a 64-bit relative jmp was lifted as a Call into a local, followed by a
    /// Return of that same local at the same address. The two rows must also be adjacent in the
    /// graph.
    /// </summary>
    internal static bool IsTail(ISILControlFlowGraph graph, Instruction native, ISIL.Instruction row)
    {
        // The jump's address must map to exactly two rows, in the order call then return, and the
        // call must be the row passed in.
        if (native.Code is not (Code.Jmp_rel32_64 or Code.Jmp_rel8_64) ||
            row.Address != native.IP ||
            row.OpCode != OpCode.Call ||
            row.Destination is not LocalVariable pseudo ||
            graph.Instructions.Where(r => r.Address == native.IP).ToArray() is not [var call, var ret] ||
            !ReferenceEquals(call, row) ||
            ret.OpCode != OpCode.Return ||
            ret.Operands is not [var value] ||
            value != pseudo)
            return false;

        var current = graph.FindBlockByInstruction(row);
        var exit = graph.FindBlockByInstruction(ret);
        if (current == null || exit == null)
            return false;
        // When the rows sit in different blocks, the call must end its block and the return must
        // start the next. The two blocks must be linked only to each other, so no other path
        // reaches the return.
        if (!ReferenceEquals(current, exit))
            return current.Instructions.LastOrDefault() == row &&
                   exit.Instructions.FirstOrDefault() == ret &&
                   current.Successors is [var successor] &&
                   ReferenceEquals(successor, exit) &&
                   exit.Predecessors is [var predecessor] &&
                   ReferenceEquals(predecessor, current);
        // When both rows sit in one block, the return must come directly after the call.
        return current.Instructions.IndexOf(ret) == current.Instructions.IndexOf(row) + 1;
    }

    /// <summary>
    /// Gives a ScalarCall for a direct rel32 call whose result lands in a plain register local,
    /// that is, not this, a parameter or a return buffer. Every candidate target at the branch
    /// address must be unaltered and share one primitive return type.
    /// </summary>
    internal static AggregateByteValue.ScalarCall? Capture(
        MethodAnalysisContext method,
        Instruction native,
        ISIL.Instruction row,
        out Register register)
    {
        // Zeroed first so that every rejected case leaves the out register at 0.
        register = 0;
        if (native.Code is not Code.Call_rel32_64 ||
            row.Address != native.IP ||
            row.OpCode != OpCode.Call ||
            row.ReturnBufferRecovered ||
            row.Operands.Count < 2 ||
            row.Destination is not LocalVariable pseudo ||
            pseudo.IsThis ||
            pseudo.ParameterIndex >= 0 ||
            pseudo.IsReturnBuffer ||
            !method.AppContext.MethodsByAddress.TryGetValue(native.NearBranchTarget, out var targets) ||
            targets.Count == 0)
            return null;

        // The return type is compared by reference across the targets. A width of 0 means the type
        // is not a primitive this code handles.
        var type = targets[0].ReturnType;
        var width = AggregateValueModel.PrimitiveWidth(type.Type);
        if (width == 0 || targets.Any(target =>
                !Original(target, native.NearBranchTarget) || !ReferenceEquals(target.ReturnType, type)))
            return null;
        // The callee operand must be either one of the candidate contexts or the raw address equal
        // to the branch target.
        switch (row.Operands[0])
        {
            case MethodAnalysisContext method2 when targets.Contains(method2):
            case ulong routine when routine == native.NearBranchTarget:
                break;
            default:
                return null;
        }

        foreach (var target in targets)
        {
            // A raw-address callee takes its argument count from the calling-convention resolver.
            // A context callee counts its parameters plus one for this on instance methods. For
            // example, an instance method with two parameters needs 3 + 2 = 5 operands.
            var parameters = row.Operands[0] is not MethodAnalysisContext
                ? Cpp2IL.Core.Utils.X64CallingConventionResolver.ResolveForManaged(target).Length
                : target.Parameters.Count + (!target.IsStatic ? 1 : 0);
            if (row.Operands.Count != parameters + 2)
                return null;
        }

        // R4 and R8 results come back in XMM0; every other primitive comes back in RAX.
        register = type.Type is Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8
            ? Register.XMM0
            : Register.RAX;
        // The local's register name is parsed without regard to case and compared by full
        // register, so a local named EAX still matches RAX.
        if (!Enum.TryParse(pseudo.Register.Name, true, out Register actual) ||
            actual.GetFullRegister() != register.GetFullRegister())
        {
            register = 0;
            return null;
        }

        return new AggregateByteValue.ScalarCall(row, pseudo, type, width);
    }

    /// <summary>
    /// True only when the context has a definition, and both its pointer and the definition's
    /// pointer equal the address. It must have no overridden return type, attributes or parameters,
    /// and no generics on the method or its declaring type. A null declaring type makes the last
    /// type check false.
    /// </summary>
    private static bool Original(MethodAnalysisContext target, ulong address)
    {
        return target.Definition != null && target.UnderlyingPointer == address &&
               target.Definition.MethodPointer == address &&
               target.OverrideReturnType == null && target.OverrideAttributes == null &&
               target.OverrideImplAttributes == null && target is not ConcreteGenericMethodAnalysisContext &&
               target.GenericParameters.Count == 0 && target.DeclaringType is not GenericInstanceTypeAnalysisContext &&
               target.DeclaringType?.GenericParameters.Count == 0 &&
               target.Parameters.All(p => p.Definition != null && p.OverrideAttributes == null &&
                                          p.OverrideParameterType == null);
    }

    internal static bool HasOriginalManagedAbi(MethodAnalysisContext method)
    {
        return method.Definition != null && Original(method, method.UnderlyingPointer);
    }

    /// <summary>
    /// Only methods whose return type splits into fields with a total width of 1, 2, 4 or 8 bytes
    /// qualify. Each retnq whose single lifted Return returns a local held in RAX gets a Read of
    /// that width from RAX storage.
    /// </summary>
    internal static List<AggregateValueModel.Binding> Reads(
        MethodAnalysisContext method,
        IReadOnlyList<Instruction> native,
        AggregateVectorEffects transport)
    {
        var result = new List<AggregateValueModel.Binding>();
        if (!HasOriginalManagedAbi(method) ||
            AggregateValueModel.Fields(method.ReturnType) is not { } fields)
            return result;
        // For example, two 4-byte fields give 8 and are accepted, while three 4-byte fields give
        // 12 and leave the result empty.
        var width = fields.Sum(f => f.Width);
        if (width is not (1 or 2 or 4 or 8))
            return result;
        foreach (var item in native.Where(n => n.Code == Code.Retnq))
        {
            if (method.ControlFlowGraph.Instructions
                    .Where(r => r.Address == item.IP && r.OpCode == OpCode.Return)
                    .ToArray() is not [var ret] ||
                ret.Operands is not [LocalVariable { } local] ||
                !Enum.TryParse(local.Register.Name, true, out Register register) ||
                register.GetFullRegister() != Register.RAX)
                continue;
            // The existing effects are copied, and the binding stores the count taken before the
            // append. That count is the index of the new read within the rewritten list.
            var effects = transport.Effects.GetValueOrDefault(ret, [])
                .ToList();
            result.Add(new AggregateValueModel.Binding(ret, 0, effects.Count, method.ReturnType));
            effects.Add(new MemoryEffect(
                MemoryEffectKind.Read,
                new MemoryLocation(transport.Storage(Register.RAX), 0, width)));
            transport.Effects[ret] = effects;
        }

        return result;
    }

    /// <summary>
    /// Matches cvttss2si or cvttsd2si from an XMM register into a 32- or 64-bit register. The
    /// instruction must be lifted as one two-operand Move with a numeric conversion and no width
    /// extension. The lifted registers must match the native ones.
    /// </summary>
    internal static List<AggregateValueModel.Binding> ConversionInputs(
        MethodAnalysisContext method,
        IReadOnlyList<Instruction> native,
        AggregateVectorEffects transport)
    {
        var result = new List<AggregateValueModel.Binding>();
        foreach (var item in native)
        {
            if (item.Mnemonic is not (Mnemonic.Cvttss2si or Mnemonic.Cvttsd2si) ||
                item.Op0Kind != OpKind.Register ||
                item.Op1Kind != OpKind.Register ||
                Iced.Intel.RegisterExtensions.GetSize(item.Op0Register) is not (4 or 8) ||
                Iced.Intel.RegisterExtensions.GetSize(item.Op1Register) != 16 ||
                method.ControlFlowGraph.Instructions.Where(r => r.Address == item.IP).ToArray() is not [
                    { OpCode: OpCode.Move, Operands.Count: 2 } row] ||
                row.NumericConversion is not (var source, var destination) ||
                row.WidthExtension.HasValue ||
                row.Destination is not LocalVariable target ||
                row.Operands[1] is not LocalVariable pseudo ||
                !Enum.TryParse(target.Register.Name, true, out Register actual) ||
                actual.GetFullRegister() != item.Op0Register.GetFullRegister() ||
                !Enum.TryParse(pseudo.Register.Name, true, out Register xmm) ||
                xmm.GetFullRegister() != item.Op1Register.GetFullRegister())
                continue;
            // The mnemonic picks the float type and the destination register's size picks the
            // integer type. Both must be the exact type objects held in the conversion pair.
            var expectedSource = item.Mnemonic == Mnemonic.Cvttss2si ? method.AppContext.SystemTypes.SystemSingleType : method.AppContext.SystemTypes.SystemDoubleType;
            var expectedDestination = item.Op0Register.GetSize() == 4 ? method.AppContext.SystemTypes.SystemInt32Type : method.AppContext.SystemTypes.SystemInt64Type;
            if (!ReferenceEquals(destination, expectedSource) || !ReferenceEquals(source, expectedDestination))
                continue;
            var effects = transport.Effects.GetValueOrDefault(row, []).ToList();
            // The binding targets operand 1, the XMM source. The read spans the width of the float
            // primitive.
            result.Add(new AggregateValueModel.Binding(row, 1, effects.Count, expectedSource));
            effects.Add(new MemoryEffect(
                MemoryEffectKind.Read,
                new MemoryLocation(
                    transport.Storage(item.Op1Register),
                    0,
                    AggregateValueModel.PrimitiveWidth(expectedSource.Type))));
            transport.Effects[row] = effects;
        }

        return result;
    }

    internal static bool Apply(
        MethodAnalysisContext method,
        MemorySsa model,
        IEnumerable<AggregateValueModel.Binding> bindings,
        IReadOnlyDictionary<ulong, Instruction> native)
    {
        var graph = method.ControlFlowGraph;
        // Only plans that contain a scalar call or an expression plan are kept.
        var plans = AggregateValueModel.PlanAll(model, bindings, graph)
            .Where(p => p.Values.Any(v => AggregateExpressionPlan.ScalarCalls(v).Any() || v is AggregateExpressionPlan))
            .ToList();
        var removable = new HashSet<ISIL.Instruction>();
        // When no plan is left, or any use is not closed, the method returns false before changing
        // the graph.
        if (plans.Count == 0 || !ClosedUses(graph, plans, native, removable))
            return false;
        // Shared by every Emit call, so each (row, key) pair is materialized into only one local.
        var materialized = new Dictionary<(ISIL.Instruction, object), LocalVariable>();
        foreach (var plan in plans)
            AggregateValueModel.Emit(method, plan, destination: null, materialized);
        foreach (var row in removable)
            graph.FindBlockByInstruction(row)!.Instructions.Remove(row);
        // Cleared because the rows it was built from have now been rewritten.
        method.InitialMemorySsa = null;
        return true;
    }

    /// <summary>
    /// Runs a worklist over the locals defined by scalar calls and plan operations. Each use must
    /// be a plan's consumer slot, or a write into another plain local through a plan operation or a
    /// native register move. That local then joins the worklist. The removable set may be null when
    /// only the check is wanted.
    /// </summary>
    internal static bool ClosedUses(
        ISILControlFlowGraph graph,
        IReadOnlyList<AggregateValueModel.Plan> plans,
        IReadOnlyDictionary<ulong, Instruction> native,
        HashSet<ISIL.Instruction>? removable = null)
    {
        var calls = plans.SelectMany(p => p.Values.SelectMany(AggregateExpressionPlan.ScalarCalls)).Distinct().ToArray();
        // Each captured call must still write to the destination it was captured with.
        if (calls.Any(call => !ReferenceEquals(call.Call.Destination, call.Destination)))
            return false;
        var planOperations = plans.SelectMany(p => p.Values.SelectMany(AggregateExpressionPlan.Operations)).ToHashSet();
        if (planOperations.Any(row => row.Destination is not LocalVariable))
            return false;
        var definitions = calls.Select(c => c.Destination)
            .Concat(planOperations.Select(row => (LocalVariable)row.Destination!))
            .ToHashSet();
        var pending = new Queue<LocalVariable>(definitions);
        while (pending.Count > 0)
        {
            var variable = pending.Dequeue();
            foreach (var row in graph.Instructions)
            for (var operand = 0; operand < row.Operands.Count; operand++)
            {
                var value = row.Operands[operand];
                // A tracked local nested inside another operand, such as a memory base, rejects
                // the whole set.
                if (value is not LocalVariable && ContainsLocal(value, variable))
                    return false;
                if (value != variable)
                    continue;
                // The destination occupies operand 1 for calls and operand 0 otherwise, so writes
                // to a tracked local are not counted as uses.
                var receiver = row.OpCode is OpCode.Call or OpCode.IndirectCall ? 1 : 0;
                if (row.Destination != null && operand == receiver)
                    continue;
                if (plans.Any(p => ReferenceEquals(p.Call, row) && p.Operand == operand))
                    continue;
                // The receiving local must not be this, a parameter or a frame slot.
                if (!(row.Destination is LocalVariable destination && !destination.IsThis &&
                      destination.ParameterIndex < 0 &&
                      !MemoryValueModel.TryGetFrameOffset(destination, out _)))
                    return false;
                if (!planOperations.Contains(row) &&
                    (row.OpCode != OpCode.Move || row.Operands.Count != 2 || operand != 1 ||
                     row.NumericConversion != null || row.WidthExtension != null ||
                     !native.TryGetValue(row.Address, out var n) ||
                     !RegisterTransport(n)))
                    return false;
                removable?.Add(row);
                // Add returns false for locals already seen, so each local is queued once, even
                // across cycles of moves.
                if (definitions.Add(destination))
                    pending.Enqueue(destination);
            }
        }

        return true;
    }

    /// <summary>
    /// Walks memory base and index operands and address-of chains depth first. The visited set
    /// stops an address-of chain from being followed twice. Other operand kinds count as not
    /// containing the local.
    /// </summary>
    private static bool ContainsLocal(object? operand, LocalVariable local)
    {
        var pending = new Stack<object>();
        var visited = new HashSet<AddressOfOperand>();
        if (operand != null)
            pending.Push(operand);
        while (pending.Count > 0)
            switch (pending.Pop())
            {
                case LocalVariable variable when ReferenceEquals(variable, local):
                    return true;
                case FieldReference { Local: not null } field when ReferenceEquals(field.Local, local):
                    return true;
                case MemoryOperand memory:
                    if (memory.Base != null)
                        pending.Push(memory.Base);
                    if (memory.Index != null)
                        pending.Push(memory.Index);
                    break;
                case AddressOfOperand address when visited.Add(address):
                    pending.Push(address.Value!);
                    break;
            }

        return false;
    }

    /// <summary>
    /// The destination must be a register, and the mnemonic must be one of the listed moves,
    /// shifts, shuffles or unpacks.
    /// </summary>
    private static bool RegisterTransport(Instruction n)
    {
        return n.Op0Kind == OpKind.Register && n.Mnemonic is Mnemonic.Mov or Mnemonic.Movaps or Mnemonic.Movd or
            Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movq or Mnemonic.Movsd or Mnemonic.Movss or
            Mnemonic.Movups or Mnemonic.Psrldq or Mnemonic.Shufps or Mnemonic.Unpcklpd or Mnemonic.Unpcklps;
    }
}
