/*
 * Recovers typed struct and scalar values at call sites of 64-bit PE methods and replaces raw
 * argument operands with locals built field by field. Run captures memory effects for the
 * control-flow graph through callbacks that record each modelled argument read as a Binding. It
 * also adds stores for the method's own entry parameters and builds a MemorySsa over frame and
 * register storage. PlanAll resolves the bytes each Binding reads into a Plan, using Fields to
 * flatten a value type into contiguous primitive leaves; Apply and ApplyOutputs accept plans, and
 * Emit inserts the building moves or getter call before the consuming call. ApplyOutputs also
 * turns certified call outputs into named locals and retires the copies that carried them, while
 * TypeScalarResult separately retypes a struct-typed arithmetic result to its int field type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Cpp2IL.Core.ISIL.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Holds no state; all working data lives in locals of each call, and results are written into the
/// method's graph, locals and call operands.
/// </summary>
internal static class AggregateValueModel
{
    /// <summary>
    /// Returns true after setting the destination's type to an int field type. This happens when an
    /// ISIL Multiply, Add or Subtract writes a struct-typed scratch local from the first int field
    /// of an 8-byte parameter struct, and the native imul, add or sub proves the same registers.
    /// For example, imul eax, ecx, 5 passes when ecx holds the parameter and eax is the
    /// destination, provided the destination is never written elsewhere or seen through fields or
    /// addresses. Any failed check returns false and leaves the type alone.
    /// </summary>
    internal static bool TypeScalarResult(ISILControlFlowGraph graph,
        Instruction row,
        Iced.Intel.Instruction native,
        TypeAnalysisContext? declaredInput)
    {
        // The row needs exactly three operands, the destination plus two sources. The destination
        // must be a plain struct local that is not this, a parameter, a return buffer, a return or
        // a signature-derived value. The native instruction must be unprefixed, have a 32-bit
        // general register first operand on the destination's full register, and use the mnemonic
        // matching the ISIL opcode.
        if (row.Operands.Count != 3 ||
            row.Destination is not LocalVariable { Type: { } type } destination ||
            !type.IsValueType || type.IsEnumType ||
            type.Type != Il2CppTypeEnum.IL2CPP_TYPE_VALUETYPE || destination.IsThis ||
            destination.ParameterIndex >= 0 || destination.IsReturnBuffer ||
            destination.TypeFromCallSignature || destination.IsReturn ||
            native.IsInvalid || native.HasLockPrefix || native.HasRepPrefix ||
            native.HasRepnePrefix || native.SegmentPrefix != Iced.Intel.Register.None ||
            native.Op0Kind != Iced.Intel.OpKind.Register ||
            !native.Op0Register.IsGPR32() ||
            !Enum.TryParse(destination.Register.Name, true, out Iced.Intel.Register scalar) ||
            scalar.GetFullRegister() != native.Op0Register.GetFullRegister() ||
            !(row.OpCode == OpCode.Multiply && native.Mnemonic == Iced.Intel.Mnemonic.Imul ||
              row.OpCode == OpCode.Add && native.Mnemonic == Iced.Intel.Mnemonic.Add ||
              row.OpCode == OpCode.Subtract && native.Mnemonic == Iced.Intel.Mnemonic.Sub))
            return false;

        // The first source must be an I4 field at offset 0 with no parent, declared by the
        // parameter struct itself. That parameter must be exactly declaredInput, with an inline
        // size of 8, and must live in the register native reads: operand 1 for the three-operand
        // imul form, operand 0 for the two-operand add or sub form.
        if (row.Operands[1] is not FieldReference { Field: { } input, Offset: 0, Parent: null } source
            || input.FieldType.Type != Il2CppTypeEnum.IL2CPP_TYPE_I4
            || source.Local is not { } payload
            || payload.ParameterIndex < 0 || payload.IsThis
            || declaredInput is null || !ReferenceEquals(payload.Type, declaredInput)
            || !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                declaredInput, 8, 0, false, out var extent, out _)
            || extent != 8 || ReferenceEquals(payload, destination)
            || !ReferenceEquals(input.DeclaringType, payload.Type)
            || native.OpCount is not (2 or 3)
            || (native.OpCount == 3 && native.Op1Kind != Iced.Intel.OpKind.Register)
            || !Enum.TryParse(payload.Register.Name, true, out Iced.Intel.Register payloadRegister)
            || payloadRegister.GetFullRegister() != (native.OpCount == 3
                ? native.Op1Register
                : native.Op0Register).GetFullRegister()) return false;

        // The last native operand is the second source: index 2 for imul r32, r/m32, imm and index
        // 1 for add or sub r32, imm.
        var immediateIndex = native.OpCount - 1;
        // An ISIL immediate is accepted only if the native operand is an immediate kind carrying
        // the same value.
        if (row.Operands[2] is ulong immediate &&
            native.GetOpKind(immediateIndex) is Iced.Intel.OpKind.Immediate32
                or Iced.Intel.OpKind.Immediate8to32 or Iced.Intel.OpKind.Immediate8to64
                or Iced.Intel.OpKind.Immediate32to64
            && native.GetImmediate(immediateIndex) == immediate)
        {
            // An immediate operand that matches its native encoding.
        }
        else if (row.Operands[2] is LocalVariable { Type.Type: Il2CppTypeEnum.IL2CPP_TYPE_I4 } count &&
            native.GetOpKind(immediateIndex) == Iced.Intel.OpKind.Register &&
            native.GetOpRegister(immediateIndex).IsGPR32() &&
            Enum.TryParse(count.Register.Name, true, out Iced.Intel.Register countRegister) &&
            countRegister.GetFullRegister() == native.GetOpRegister(immediateIndex).GetFullRegister())
        {
            // A 32-bit local held in the same native register.
        }
        else
        {
            // Neither an equal immediate nor an I4 local in the same full register matched, so the
            // row is not the supported form.
            return false;
        }

        // The destination may be written only here and otherwise read whole by
        // plain moves or field accesses; any field coordinate or address escape
        // keeps the declared type and the false result.
        foreach (var other in graph.Instructions)
        for (var operand = 0; operand < other.Operands.Count; operand++)
        {
            var value = other.Operands[operand];
            // Reaching into the destination through a field reference, a memory base or an address
            // reads it as an aggregate, so any of these rejects.
            if ((value is FieldReference { Local: { } local } && ReferenceEquals(local, destination)) ||
                (value is MemoryOperand { Base: { } slotBase } && slotBase == destination) ||
                (value is AddressOfOperand { Value: { } address } && address == destination))
                return false;
            // Only this row's destination slot may write the local. Rejection follows if it is any
            // other row's destination, or a source of something other than a move or field load or
            // store, including a source of this row.
            if (value == destination &&
                (!ReferenceEquals(other, row) || operand != 0) &&
                (operand == 0 || other.OpCode is not (OpCode.Move or OpCode.LoadField or OpCode.StoreField)))
                return false;
        }

        // The type changes only after the whole graph scan, so a rejection never leaves a partial
        // edit.
        destination.Type = input.FieldType;
        return true;
    }

    /// <summary>
    /// Runs the aggregate value model for one method and reports whether any call operand, register
    /// return or output was rewritten. It returns false at once without the Aggregates flag, a
    /// control-flow graph, a 64-bit PE binary or a native instruction list from the lane-constant
    /// proof.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method, ValueModelMode mode)
    {
        if (!mode.HasFlag(ValueModelMode.Aggregates) || method.ControlFlowGraph is not { } graph ||
            method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false } ||
            NativeAggregateLaneConstantArgumentProof.Read(method, true) is not { } native) return false;

        // Holds the per-instruction memory effects and register storages that the callbacks below
        // fill in and MemorySsa later reads.
        var transport = new AggregateVectorEffects();
        // Maps every local to all rows that write it, so FrameAddress can insist on a single
        // defining move.
        var definitions = graph.Instructions
            .Where(row => row.Destination is LocalVariable).GroupBy(row => (LocalVariable)row.Destination!)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Filled by the call-argument callback; each entry ties a call operand to the index of its
        // read effect and one candidate type.
        var bindings = new List<Binding>();
        // Certified outputs and pointee regions of calls. When null, by-reference parameters are
        // not modelled, the pointee check for large arguments is skipped and no output effects are
        // added.
        var outputs = AggregateCallOutputs.Capture(method, native, null);
        // Native instructions keyed by instruction address, used to match ISIL rows back to their
        // encodings.
        var nativeByAddress = native.ToDictionary(row => row.IP);
        var dominators = new DominatorInfo(graph);
        // Capture receives a literal reader and callbacks for call arguments, call outputs,
        // frame-read offsets and register returns; a false result abandons the method before
        // anything is edited.
        if (!transport.Capture(graph, native, method.FrameAccessWidths,
            (address, width) => Literal(method, address, width),
            (n, row, effects, frame) =>
            {
                // Only a native jump or proven tail transfer that ISIL keeps
                // as a call carries the callee's managed parameter contract.
                if (n.Code != Iced.Intel.Code.Jmp_rel32_64 &&
                    !AggregateRegisterReturns.IsTail(graph, n, row) ||
                    row.OpCode is not (OpCode.Call or OpCode.VirtualCall or OpCode.DelegateInvoke))
                    return;
                // The native branch target selects every method at that address; none means there
                // is no managed contract to apply.
                if (!method.AppContext.MethodsByAddress.TryGetValue(n.NearBranchTarget, out var candidates))
                    return;
                // Prefers the method ISIL already names if it is among the candidates, then a sole
                // candidate, then the carrier contract for an address shared by several.
                var resolved = row.Operands[0] is MethodAnalysisContext direct &&
                    candidates.Contains(direct) ? direct :
                    candidates.Count == 1 ? candidates[0] : AggregateCallOutputs.CarrierContract(
                        method, n.NearBranchTarget);
                // The contract must be a non-generic definition at exactly this address, with no
                // overrides and a void or primitive return. A jump hands its result straight back
                // as the caller's own return, so it must also share the caller's return type.
                if (resolved is not { Definition: not null } ||
                    (!resolved.IsVoid && PrimitiveWidth(resolved.ReturnType.Type) == 0) ||
                    resolved.UnderlyingPointer != n.NearBranchTarget ||
                    resolved.Definition.MethodPointer != n.NearBranchTarget ||
                    resolved.OverrideReturnType is not null ||
                    resolved.OverrideAttributes.HasValue || resolved.GenericParameters.Count > 0 ||
                    (n.FlowControl == Iced.Intel.FlowControl.UnconditionalBranch &&
                     !ReferenceEquals(resolved.ReturnType, method.DefaultReturnType))) return;
                // ABI slots for the managed arguments, indexed with this at slot 0 for instance
                // methods.
                var allocations = Cpp2IL.Core.Utils.X64CallingConventionResolver
                    .ResolveForManaged(resolved, false);
                // A Call row has one more leading operand than VirtualCall and DelegateInvoke
                // before its arguments start.
                var firstOperand = row.OpCode == OpCode.Call ? 2 : 1;
                // True when the ISIL row already names the resolved method rather than a raw
                // address.
                var selectedSignature = row.Operands[0] is MethodAnalysisContext signature &&
                    ReferenceEquals(signature, resolved);
                // A raw target must equal the native branch target, so the contract really
                // describes this row.
                if ((row.Operands[0] is not ulong target || target != n.NearBranchTarget) && !selectedSignature) return;
                // The operand count must match the arguments: declared parameters plus this for a
                // named signature, or one per ABI slot for a raw target.
                if (row.Operands.Count != (selectedSignature
                        ? firstOperand + resolved.Parameters.Count + (resolved.IsStatic ? 0 : 1)
                        : firstOperand + allocations.Length)) return;
                for (var parameter = 0; parameter < resolved.Parameters.Count; parameter++)
                {
                    var definition = resolved.Parameters[parameter];
                    // Example: for an instance method on a Call row, parameter 0 is slot 1 and
                    // operand 3.
                    var slot = parameter + (resolved.IsStatic ? 0 : 1);
                    var operand = firstOperand + slot;
                    var valueType = definition.ParameterType;
                    // A by-reference parameter is modelled only when the call is certified to read
                    // its pointee before writing it, and then the element type is what gets read.
                    if (valueType is ByRefTypeAnalysisContext byRef)
                    {
                        if (outputs?.Calls.TryGetValue(row, out var outputCall) != true ||
                            !outputCall.Outputs.Any(p => p.Operand == operand && p.NeedsInput))
                            continue;
                        valueType = byRef.ElementType;
                    }
                    // Parameters with overridden types or attributes are left alone.
                    if (definition.Definition is null || definition.OverrideParameterType is not null ||
                        definition.OverrideAttributes.HasValue) continue;
                    var fields = Fields(valueType);
                    // Width is the sum of flattened leaves for a struct or the primitive width
                    // otherwise; zero means the type is not modelled.
                    var size = fields is null ? PrimitiveWidth(valueType.Type) : fields.Sum(f => f.Width);
                    if (size <= 0) continue;
                    MemoryLocation location;
                    if (size > 8 || definition.ParameterType is ByRefTypeAnalysisContext)
                    {
                        // Large and by-reference payloads are passed by address;
                        // only a proven frame address reaches memory.
                        if (FrameAddress(row.Operands[operand], row, graph, dominators,
                                nativeByAddress, definitions, [], 64) is not { } offset)
                            continue;
                        // The frame search starts with no active locals and a budget of 64 steps.
                        // With certified outputs present, the call must also list this parameter
                        // as reading exactly these bytes at this offset.
                        if (outputs != null && (!outputs.Calls.TryGetValue(row, out var call) ||
                                call.Pointees is not { } pointeeRegions || !pointeeRegions.Any(p =>
                                    p.Parameter == parameter && p.Offset == offset &&
                                    p.Width == size)))
                            continue;
                        location = new MemoryLocation(frame, offset, size);
                    }
                    else
                    {
                        // Small values travel in the parameter's ABI register; a slot not in a
                        // register, with an unknown name or with no transport storage, is skipped.
                        if (allocations[slot] is not Register abi ||
                            !Enum.TryParse<Iced.Intel.Register>(abi.Name, true, out var register) ||
                            transport.Storage(register) is not { } storage) continue;
                        location = new MemoryLocation(storage, 0, size);
                    }
                    // The read's index in this call's effect list is what PlanAll later uses to
                    // find the read in the memory model.
                    var effect = effects.Count;
                    effects.Add(new MemoryEffect(MemoryEffectKind.Read, location, null));
                    // A selected signature fixes one parameter type; otherwise every
                    // distinct candidate parameter type is bound to the same read.
                    foreach (var type in selectedSignature || definition.ParameterType is ByRefTypeAnalysisContext
                                 ? [valueType]
                                 : candidates.Select(c => c.Parameters[parameter].ParameterType).Distinct().ToArray())
                        bindings.Add(new Binding(row, operand, effect, type));
                }
            },
            (n, row, effects, frame) =>
            {
                // Only a certified callee clobbers its written pointee bytes and
                // stores its outputs into their fixed frame homes.
                if (outputs?.Calls.TryGetValue(row, out var call) != true) return false;
                // Each certified pointee write destroys the old frame bytes before the outputs are
                // stored.
                foreach (var (offset, width) in call.Writes)
                    effects.Add(new MemoryEffect(MemoryEffectKind.Clobber,
                        new MemoryLocation(frame, offset, width), null, "certified-pointee-write"));
                // Each output is stored into its frame home as a CallResultValue naming this call
                // and operand, which HasOutput and WholeHomeOwners later recognise.
                foreach (var output in call.Outputs)
                    effects.Add(new MemoryEffect(MemoryEffectKind.Store,
                        new MemoryLocation(frame, output.Offset, output.Width),
                        new CallResultValue(row, output.Operand, output.Type, row.Address)));
                // Returns true only for calls with certified outputs.
                return true;
            },
            n => outputs?.FrameReads.TryGetValue(n.IP, out var offset) == true ? offset : null,
            (n, row, effects) =>
            {
                // A scalar return captured from the call's result register is stored into that
                // register's storage at its own width.
                var scalar = AggregateRegisterReturns.Capture(method, n, row, out var register);
                if (scalar != null)
                    effects.Add(new MemoryEffect(MemoryEffectKind.Store,
                        new MemoryLocation(transport.Storage(register), 0, scalar.Width), scalar));
            },
            null)) return false;
        // Register reads and conversion inputs are gathered now and applied together with the
        // bindings once the model is built.
        var registerReads = AggregateRegisterReturns.Reads(method, native, transport);
        registerReads.AddRange(AggregateRegisterReturns.ConversionInputs(method, native, transport));

        // An empty entry block receives a temporary carrier instruction for the
        // entry inputs; it is removed again before returning.
        var firstInstruction = graph.EntryBlock.Instructions.FirstOrDefault();
        Instruction? entryBarrier = null;
        // Entry stores need an instruction to attach to, so an empty entry block gets a Nop with
        // index -1.
        if (firstInstruction is null)
            graph.EntryBlock.Instructions.Add(entryBarrier = firstInstruction = new(
                -1, OpCode.Nop));
        var entryEffects = EntryInputs(method, transport, firstInstruction);
        // Entry stores go ahead of the first instruction's own effects, so its reads already see
        // the parameter values.
        if (entryEffects.Count > 0)
            transport.Effects[firstInstruction] = [.. entryEffects, ..
                transport.Effects.GetValueOrDefault(firstInstruction, Array.Empty<MemoryEffect>())];
        // The model is built under two fixed limits; a non-null Failure means no reads are usable.
        var memory = MemorySsa.Build(graph, transport.Effects, 250000, 2000);
        if (memory.Failure != null)
        {
            // The temporary Nop must leave the graph on this exit as well as on the normal one.
            if (entryBarrier != null)
                graph.EntryBlock.Instructions.Remove(entryBarrier);
            return false;
        }

        var typeClassExact = AggregateRegisterReturns.Apply(method, memory,
            registerReads.Concat(bindings), nativeByAddress);
        // Bindings for outputs that need an input are held back here, because ApplyOutputs emits
        // those inputs together with the output locals.
        var changed = Apply(method, memory, bindings.Where(binding =>
            outputs?.Calls.TryGetValue(binding.Call, out var outputCall) != true ||
            !outputCall.Outputs.Any(p => p.Operand == binding.Operand && p.NeedsInput)));
        if (outputs != null) changed |= ApplyOutputs(method, memory, bindings, outputs);
        if (entryBarrier != null)
            graph.EntryBlock.Instructions.Remove(entryBarrier);
        // The result is true if register returns were typed exactly or any plan or output was
        // emitted.
        return changed | typeClassExact;
    }

    /// <summary>
    /// Builds store effects that give each non-this parameter its incoming value at entry, at its
    /// proven frame home or in its register. Primitive parameters store one Scalar; struct
    /// parameters store one InputField per flattened leaf. For example, a struct of two ints homed
    /// at 0x10 yields stores at 0x10 and 0x14, each of width 4. Overridden parameters, out-of-range
    /// indices and locals typed unlike their parameter give nothing.
    /// </summary>
    internal static List<MemoryEffect> EntryInputs(MethodAnalysisContext method,
        AggregateVectorEffects transport,
        Instruction entry)
    {
        var effects = new List<MemoryEffect>();
        // Only methods with the original managed ABI receive entry inputs.
        if (!AggregateRegisterReturns.HasOriginalManagedAbi(method)) return effects;
        foreach (var local in method.Locals.Where(l => l.ParameterIndex >= 0 && !l.IsThis))
        {
            if (local.ParameterIndex >= method.Parameters.Count ||
                method.Parameters[local.ParameterIndex].Definition is null ||
                method.Parameters[local.ParameterIndex].OverrideParameterType is not null ||
                method.Parameters[local.ParameterIndex].OverrideAttributes is not null) continue;
            var valueType = method.Parameters[local.ParameterIndex].DefaultParameterType;
            // A local typed differently from its parameter is not an entry input.
            if (local.Type is not null && !ReferenceEquals(local.Type, valueType)) continue;

            // A struct is flattened only when the type is not a primitive.
            var primitive = PrimitiveWidth(valueType.Type);
            var fields = primitive == 0 ? Fields(valueType) : null;
            var size = primitive != 0 ? primitive : fields?.Sum(f => f.Width) ?? 0;
            // Only structs of 1, 2, 4 or 8 bytes are entered; other sizes are skipped.
            if (primitive == 0 && (fields is null || size is not (1 or 2 or 4 or 8))) continue;

            // A proven frame home is used; otherwise the parameter's own register.
            MemoryLocation location;
            if (MemoryValueModel.TryGetFrameOffset(local, out var frameOffset))
                location = new MemoryLocation(transport.Frame, frameOffset, size);
            else if (!Enum.TryParse<Iced.Intel.Register>(local.Register.Name, true, out var register) ||
                     transport.Storage(register) is not { } storage)
                continue;
            else
                location = new MemoryLocation(storage, 0, size);

            if (fields is null)
                effects.Add(new MemoryEffect(MemoryEffectKind.Store, location,
                    new AggregateByteValue.Scalar(entry, local, valueType.Type, size, valueType)));
            else foreach (var field in fields)
                effects.Add(new MemoryEffect(MemoryEffectKind.Store, new MemoryLocation(
                    location.Storage, location.Offset + field.Offset, field.Width),
                    new AggregateByteValue.InputField(entry, local, valueType, field)));
        }
        return effects;
    }

    /// <summary>
    /// Replaces certified call outputs with named locals. The call receives the local's address or,
    /// for a return value, the local itself, and the reads and copies that carried the output
    /// become Nops. Every check runs before the first edit, so any rejection returns false with no
    /// local added and no instruction changed.
    /// </summary>
    internal static bool ApplyOutputs(MethodAnalysisContext method,
        MemorySsa model,
        List<Binding> bindings,
        AggregateCallOutputs outputs)
    {
        var graph = method.ControlFlowGraph!;
        var actual = outputs.Calls.Values.SelectMany(c => c.Outputs).ToArray();
        if (actual.Length == 0) return false;

        // Every output gets a nominal declaration first; nothing is
        // materialized until the whole candidate has been accepted.
        var nominal = actual.ToDictionary(p => (p.Call, p.Operand), p =>
        {
            // Example: output operand 3 of the call with index 12 gets the name call_output_12_3.
            var n = "call_output_" + p.Call.Index + "_" + p.Operand;
            return new LocalVariable(n, new Register(null, n), p.Type);
        });
        // Plans are made with the nominal map, so reads of an output resolve to its nominal local;
        // plans that would still need a scalar call are dropped.
        var plans = PlanAll(model, bindings, graph, nominal)
            .Where(p => p.Values.All(v => !AggregateExpressionPlan.ScalarCalls(v).Any())).ToList();
        // A plan is wanted only if it builds a struct and consumes some output's nominal local.
        var selected = plans.Where(p => p.Fields.Length != 0 && p.Values.Any(v =>
            AggregateExpressionPlan.NominalLocals(v).Any())).ToList();
        if (selected.Count == 0) return false;

        var used = selected.SelectMany(p => p.Values.SelectMany(
            AggregateExpressionPlan.NominalLocals)).ToHashSet();
        // A selected plan that itself feeds an output needing input makes that output used as
        // well.
        foreach (var plan in selected)
            if (actual.Any(p => ReferenceEquals(p.Call, plan.Call) && p.Operand == plan.Operand && p.NeedsInput))
                used.Add(nominal[(plan.Call, plan.Operand)]);

        // Close the selection under data dependence: every used output that
        // needs its input must have a plan, whose own nominal inputs are used.
        AggregateCallOutputs.Output[] live;
        bool changed;
        // Each round recomputes live outputs from the used locals. An output that needs input but
        // has no plan rejects the whole edit. Newly selected plans can make more outputs live, so
        // the loop repeats until no local is added.
        do
        {
            live = actual.Where(p => used.Contains(nominal[(p.Call, p.Operand)])).ToArray();
            changed = false;
            foreach (var producer in live.Where(p => p.NeedsInput))
            {
                var plan = plans.SingleOrDefault(candidate => ReferenceEquals(candidate.Call, producer.Call) &&
                    candidate.Operand == producer.Operand);
                if (plan is null) return false;
                if (!selected.Contains(plan)) selected.Add(plan);
                foreach (var local in plan.Values.SelectMany(AggregateExpressionPlan.NominalLocals))
                    changed |= used.Add(local);
            }
        } while (changed);

        // Instructions consumed inside planned expressions, whose reads of outputs are already
        // accounted for.
        var operations = selected.SelectMany(p => p.Values.SelectMany(
            AggregateExpressionPlan.Operations)).ToHashSet();
        var retired = new HashSet<Instruction>();
        var locals = new HashSet<LocalVariable>();
        // The frame storage comes from any read slice defined by a live call's output; it may be
        // null, and then Cover records nothing.
        var frame = model.Reads.Values.SelectMany(r => r.Slices).Select(s => s.Definition)
            .FirstOrDefault(d => d.Value is CallResultValue output &&
                live.Any(p => ReferenceEquals(p.Call, output.Transfer)))?.Location.Storage;
        var frameBytes = new HashSet<long>();
        // Cover records each frame byte of a location; for example, offset 0x20 with width 8 adds
        // 0x20 through 0x27.
        void Cover(MemoryLocation location)
        {
            if (!ReferenceEquals(location.Storage, frame)) return;
            for (var offset = 0; offset < location.Width; offset++)
                frameBytes.Add(location.Offset + offset);
        }
        // An operand is owned when a selected plan replaces it or a live output sits there; these
        // are rewritten later and never count as stray uses.
        bool Owned(Instruction row, int operand) =>
            selected.Any(p => ReferenceEquals(p.Call, row) && p.Operand == operand) ||
            live.Any(p => ReferenceEquals(p.Call, row) && p.Operand == operand);

        // The homes read by selected plans are covered, so copies out of them are followed below.
        foreach (var plan in selected)
        {
            var binding = bindings.Single(b => ReferenceEquals(b.Call, plan.Call) &&
                b.Operand == plan.Operand && ReferenceEquals(b.Type, plan.Type));
            Cover(model.Reads[(binding.Call, binding.Effect)].Location);
        }

        // Every other read of a selected output must be a planned operation or
        // a plain copy; both are retired once the outputs are materialized.
        foreach (var read in model.Reads)
        {
            var row = read.Key.Item1;
            // Reads whose resolved bytes hold no live output, or that belong to a selected call,
            // need no treatment.
            if (!HasOutput(new AggregateMemoryBytes(model).Resolve(read.Value, 4096), live) ||
                selected.Any(p => ReferenceEquals(p.Call, row))) continue;
            if (operations.Contains(row) && row.Destination is LocalVariable produced)
            {
                retired.Add(row);
                locals.Add(produced);
                Cover(read.Value.Location);
                continue;
            }
            // Any other consumer of an output's bytes would lose its value once the output moves
            // into a local, so it rejects the edit.
            if (row is not { OpCode: OpCode.Move, Operands.Count: 2 } || row.NumericConversion.HasValue ||
                row.WidthExtension.HasValue || row.Destination is not LocalVariable copy) return false;
            retired.Add(row);
            locals.Add(copy);
            Cover(read.Value.Location);
        }

        // Follow plain copies of retired values and covered frame bytes.
        var growing = true;
        while (growing)
        {
            growing = false;
            // When a row has a destination, operand 0 is that destination and is skipped; only
            // sources are examined.
            foreach (var row in graph.Instructions)
            for (var operand = row.Destination != null ? 1 : 0; operand < row.Operands.Count; operand++)
            {
                // A source reading a tracked local, or a local whose frame offset is a covered
                // byte, must be a plain move; the move is retired and its destination tracked in
                // turn.
                if (!LocalsIn(row.Operands[operand]).Any(local => locals.Contains(local) ||
                        MemoryValueModel.TryGetFrameOffset(local, out var offset) && frameBytes.Contains(offset)) ||
                    Owned(row, operand) || retired.Contains(row)) continue;
                if (row is not { OpCode: OpCode.Move, Operands.Count: 2 } || row.NumericConversion.HasValue ||
                    row.WidthExtension.HasValue || row.Destination is not LocalVariable copy) return false;
                retired.Add(row);
                // The scan repeats while new copy locals appear.
                growing |= locals.Add(copy);
            }
        }

        // An address taken of an output home may only reach the owned operands.
        foreach (var row in graph.Instructions)
        for (var operand = row.Destination != null ? 1 : 0; operand < row.Operands.Count; operand++)
        {
            // A source touching a frame local inside a live output's bytes must be an address-of
            // move into a pointer local; for example, an output at 0x30 of width 16 spans 0x30
            // through 0x3f.
            if (!LocalsIn(row.Operands[operand]).Any(local =>
                    MemoryValueModel.TryGetFrameOffset(local, out var offset) &&
                    live.Any(p => offset >= p.Offset && offset < p.Offset + p.Width)) ||
                retired.Contains(row) || Owned(row, operand)) continue;
            if (row is not { OpCode: OpCode.Move, Operands.Count: 2 } || row.Operands[1] is not AddressOfOperand ||
                row.Destination is not LocalVariable pointer) return false;
            // Each instruction reading that pointer must pass it in at least one owned operand;
            // otherwise the address escapes and the edit is rejected.
            if (graph.Instructions.Any(use => use.Sources.Any(source => LocalsIn(source).Contains(pointer)) &&
                    !Enumerable.Range(0, use.Operands.Count).Any(i =>
                        use.Operands[i] == pointer && Owned(use, i))))
                return false;
            retired.Add(row);
        }

        // One snapshot dictionary is passed to every Emit of this edit.
        var snapshots = new Dictionary<(Instruction Call, object Value), LocalVariable>();
        foreach (var producer in live)
        {
            var local = nominal[(producer.Call, producer.Operand)];
            method.Locals.Add(local);
            // An output needing input gets its plan emitted into the nominal local before the
            // call. The plan is then removed from the selection so the later loop does not emit it
            // twice.
            if (producer.NeedsInput)
            {
                var plan = selected.Single(candidate => ReferenceEquals(candidate.Call, producer.Call) &&
                    candidate.Operand == producer.Operand);
                Emit(method, plan, local, snapshots);
                selected.Remove(plan);
            }
            // A recovered return value takes the call's result operand, and the operand that
            // carried the buffer is dropped.
            if (producer.ReturnValue)
            {
                producer.Call.Operands[1] = local;
                producer.Call.Operands.RemoveAt(producer.Operand);
                producer.Call.ReturnBufferRecovered = true;
            }
            else
            {
                // Otherwise the call now receives the address of the named local.
                producer.Call.Operands[producer.Operand] = new AddressOfOperand(local);
            }
        }

        // The remaining plans only consume outputs and get fresh aggregate_value locals.
        foreach (var plan in selected) Emit(method, plan, null, snapshots);
        foreach (var call in selected.Select(p => p.Call).Distinct())
            BindNominalConsumer(method, call);
        // Retired rows stay in their blocks as Nops with no operands.
        foreach (var row in retired)
        {
            row.OpCode = OpCode.Nop;
            row.Operands = [];
        }

        // The cached memory model no longer matches the edited instructions.
        method.InitialMemorySsa = null;
        return true;
    }

    /// <summary>
    /// When several methods share the call's target address, names the one whose parameter types
    /// fit the operands and drops the last operand. It needs a carrier contract that does not
    /// return an oversized structure and exactly one operand beyond that contract's parameters. A
    /// recovered return buffer, a single candidate or no unique match returns false and changes
    /// nothing.
    /// </summary>
    internal static bool BindNominalConsumer(MethodAnalysisContext method, Instruction call)
    {
        if (call.ReturnBufferRecovered || call.Operands[0] is not ulong target ||
            !method.AppContext.MethodsByAddress.TryGetValue(target, out var candidates) ||
            candidates.Count <= 1 ||
            AggregateCallOutputs.CarrierContract(method, target) is not { } contract ||
            X64CallingConventionResolver.IsReturningAnOversizedStructure(contract)) return false;
        var firstOperand = call.OpCode == OpCode.Call ? 2 : 1;
        if (call.Operands.Count != firstOperand + contract.Parameters.Count + 1) return false;
        var consumer = SelectNominalConsumer(candidates,
            call.Operands.Skip(firstOperand).Take(contract.Parameters.Count).ToArray());
        if (consumer == null) return false;
        call.Operands[0] = consumer;
        call.Operands.RemoveAt(call.Operands.Count - 1);
        return true;
    }

    /// <summary>
    /// Returns the only candidate whose parameters fit the operands, or null. For example, with
    /// struct types S and T at one address, a local typed T picks the candidate taking T. An
    /// untyped operand disqualifies every candidate unless all agree on that parameter's type.
    /// </summary>
    internal static MethodAnalysisContext? SelectNominalConsumer(
        IReadOnlyList<MethodAnalysisContext> candidates, IReadOnlyList<object> operands)
    {
        // A candidate with a different parameter count makes the choice impossible.
        if (candidates.Count == 0 ||
            candidates.Any(candidate => candidate.Parameters.Count != operands.Count)) return null;
        // A typed operand picks the candidate whose parameter has exactly that
        // type; untyped operands must agree across every candidate.
        var matches = candidates.Where(candidate => candidate.Parameters.Select((parameter, index) =>
        {
            var operand = operands[index];
            if (operand is LocalVariable { Type: { } type })
                return ReferenceEquals(type, parameter.ParameterType);
            if (operand is AddressOfOperand { Value: LocalVariable { Type: { } pointee } })
                return parameter.ParameterType is ByRefTypeAnalysisContext byRef &&
                    ReferenceEquals(byRef.ElementType, pointee);
            return candidates.All(other =>
                ReferenceEquals(other.Parameters[index].ParameterType, parameter.ParameterType));
        }).All(match => match)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Lists the locals an operand touches, directly or through an address, a memory base or index,
    /// or a field reference; other operands give none.
    /// </summary>
    private static IEnumerable<LocalVariable> LocalsIn(object? value) => value switch
    {
        LocalVariable local => [local],
        AddressOfOperand address => LocalsIn(address.Value),
        MemoryOperand memory => LocalsIn(memory.Base).Concat(LocalsIn(memory.Index)),
        FieldReference { Local: { } local } => [local], _ => []
    };

    /// <summary>
    /// True when a resolved byte value contains a piece from any listed call output, searching
    /// compositions, computation inputs and choice arms recursively.
    /// </summary>
    private static bool HasOutput(AggregateByteValue value, AggregateCallOutputs.Output[] selected) => value switch
    {
        AggregateByteValue.CallOutput output => selected.Any(p => p.Call == output.Result.Transfer
            && p.Operand == output.Result.Ordinal),
        AggregateByteValue.Compose compose => compose.Pieces.Any(p => HasOutput(p.Value, selected)),
        AggregateByteValue.Computation computation => computation.Inputs.Any(input => HasOutput(input, selected)),
        AggregateByteValue.Choice choice => choice.Arms.Any(arm => HasOutput(arm.Item2, selected)),
        _ => false,
    };

    /// <summary>
    /// Emits plans that choose among scalars or are wholly constant, skipping any that need a
    /// scalar call; no nominal locals take part. Clears the cached memory model and returns true
    /// when at least one plan is emitted.
    /// </summary>
    internal static bool Apply(MethodAnalysisContext method, MemorySsa model, IEnumerable<Binding> bindings)
    {
        var plans = PlanAll(model, bindings, method.ControlFlowGraph).Where(plan =>
            plan.Values.Any(value => value is AggregateScalarChoice) || plan.ConstantBytes != null
        ).Where(plan => plan.Values.All(value => !AggregateExpressionPlan.ScalarCalls(value).Any())).ToList();
        foreach (var plan in plans) Emit(method, plan);
        if (plans.Count > 0) method.InitialMemorySsa = null;
        return plans.Count > 0;
    }

    /// <summary>
    /// Builds at most one plan per binding from the bytes its read resolves to. A primitive binding
    /// must match the read's width and becomes a single-value plan with no fields. A struct binding
    /// needs leaves exactly spanning the read, each resolved to a constant, an expression or, given
    /// a graph, a scalar choice; the first unresolved leaf drops the binding. A failed model yields
    /// no plans.
    /// </summary>
    internal static List<Plan> PlanAll(MemorySsa model, IEnumerable<Binding> bindings,
        ISILControlFlowGraph? graph = null,
        IReadOnlyDictionary<(Instruction Call, int Operand), LocalVariable>? nominal = null)
    {
        var plans = new List<Plan>();
        if (model.Failure != null) return plans;
        foreach (var binding in bindings)
        {
            // Bindings whose read is absent from the model are skipped.
            if (!model.Reads.TryGetValue((binding.Call, binding.Effect), out var read)) continue;
            var fields = Fields(binding.Type);
            if (fields == null)
            {
                var width = PrimitiveWidth(binding.Type.Type);
                // Example: an I4 binding against an 8-byte read is skipped.
                if (width != read.Location.Width) continue;
                var planned = AggregateExpressionPlan.Plan(
                    new AggregateMemoryBytes(model).Resolve(read, 4096), binding.Type, nominal, 0);
                if (planned != null)
                {
                    plans.Add(new(binding.Call, binding.Operand, binding.Type,
                        [], [planned]));
                }
                continue;
            }

            // When several types are bound to one operand, only the single
            // whole-home owner type is planned.
            var selectedTypes = bindings.Where(other =>
                other.Call == binding.Call && other.Operand == binding.Operand)
                .Select(other => other.Type).Distinct().ToArray();
            if (selectedTypes.Length > 1)
            {
                var owners = AggregateValueModel.WholeHomeOwners(
                    new AggregateMemoryBytes(model).Resolve(read, 4096),
                    read.Location.Width).Distinct().ToArray();
                // Several candidate types for one operand are settled by the call output filling
                // the whole read; unless there is exactly one such owner and it is this type, the
                // binding is skipped.
                if (owners.Length != 1 || !ReferenceEquals(owners[0], binding.Type)) continue;
            }
            if (fields.Sum(f => f.Width) != read.Location.Width) continue;

            var values = new List<object?>();
            var constant = new List<byte>();
            foreach (var field in fields)
            {
                var value = new AggregateMemoryBytes(model).ResolveSlice(read, field.Offset, field.Width, 4096);
                var declaredType = field.Path[^1].FieldType;
                var literal = AggregateMemoryBytes.Constant(value);
                // Constant bytes collect in field order; since the leaves partition the read, a
                // full count means every leaf was constant.
                if (literal != null) constant.AddRange(literal);
                // A constant leaf becomes a typed scalar; otherwise an expression plan is tried
                // before a scalar choice.
                var planned = literal == null ? AggregateExpressionPlan.Plan(
                        value, declaredType, nominal, 0) ??
                    (graph is null ? null : AggregateScalarChoice.Plan(value, declaredType,
                        binding.Call, graph)) :
                    Scalar(declaredType.Type, literal);
                if (planned == null) break;
                values.Add(planned);
            }
            // Constant bytes are kept only when every byte of the read was constant, which lets
            // Emit try a getter for 16-byte values.
            if (values.Count == fields.Length)
                plans.Add(new(binding.Call, binding.Operand, binding.Type, fields, [.. values],
                    constant.Count == read.Location.Width ? constant.ToArray() : null));
        }
        return plans;
    }

    /// <summary>
    /// Yields the type identity of each call output that spans the whole extent and sits at the
    /// given offset, looking through compositions. A composition advances a cursor by each piece's
    /// width and follows only pieces whose own Offset is 0. Example: a composition holding one
    /// 16-byte piece of a 16-byte output at offset 0 yields that output's type once.
    /// </summary>
    internal static IEnumerable<object> WholeHomeOwners(AggregateByteValue payload,
        int extent, int offset = 0)
    {
        switch (payload)
        {
            case AggregateByteValue.CallOutput output when output.Extent == extent && output.Offset == offset:
                yield return output.Result.TypeIdentity!;
                yield break;
            case AggregateByteValue.Compose compose:
                var cursor = offset;
                foreach (var piece in compose.Pieces)
                {
                    if (piece.Offset == 0)
                        foreach (var owner in WholeHomeOwners(piece.Value, extent, cursor))
                            yield return owner;
                    cursor += piece.Width;
                }
                yield break;
        }
    }

    /// <summary>
    /// Matches a value to one leaf of a nominal output local, first looking through single pieces
    /// at offset 0. The value must be a call output whose nominal local carries the output's own
    /// type and whose flattened size equals the output extent. That local must have exactly one
    /// leaf at the output's offset and width with the requested type; otherwise the result is null.
    /// </summary>
    internal static NominalField? Nominal(AggregateByteValue payload, TypeAnalysisContext type,
        IReadOnlyDictionary<(Instruction Call, int Operand), LocalVariable>? nominal)
    {
        // A contract parameter that receives only a prefix of an exact home
        // looks through single-piece compositions at offset zero.
        while (payload is AggregateByteValue.Compose { Pieces.Count: 1 } composeView &&
            composeView.Pieces[0].Offset == 0)
            payload = composeView.Pieces[0].Value;
        if (payload is not AggregateByteValue.CallOutput output ||
            nominal?.TryGetValue((output.Result.Transfer, output.Result.Ordinal), out var local) != true ||
            !ReferenceEquals(local!.Type, output.Result.TypeIdentity) || local.Type is null)
            return null;
        var fields = Fields(local.Type);
        if (fields?.Sum(f => f.Width) != output.Extent) return null;

        // Exactly one leaf must match the output's offset, width and type.
        if (fields?.Where(f => f.Offset == output.Offset && f.Width == output.Width &&
                ReferenceEquals(f.Path[^1].FieldType, type)).ToArray() is not { Length: 1 } match)
            return null;

        return new(local, match[0]);
    }

    /// <summary>
    /// Inserts rows before plan.Call that build the plan's value, then puts the local holding it
    /// into the call's operand. The local is the given destination or a new aggregate_value local
    /// added to the method. Each inserted row copies the call's index and address and is marked to
    /// preserve read timing.
    /// </summary>
    internal static void Emit(MethodAnalysisContext method, Plan plan,
        LocalVariable? destination = null,
        Dictionary<(Instruction Call, object Value), LocalVariable>? snapshots = null)
    {
        var block = method.ControlFlowGraph!.FindBlockByInstruction(plan.Call)!;
        // Example: with seven locals already present, the new name is aggregate_value_7.
        var name = $"aggregate_value_{method.Locals.Count}";
        var target = destination ?? new LocalVariable(name, new Register(null, name), plan.Type);
        if (destination is null) method.Locals.Add(target);
        snapshots ??= [];
        if (plan.Fields.Length == 0)
        {
            // Recover the payload directly at its producer.
            var expression = AggregateExpressionPlan.Emit(
                method, plan.Values[0], snapshots);
            block.Instructions.Insert(block.Instructions.IndexOf(plan.Call), new(
                plan.Call.Index, OpCode.Move, target, expression)
            { Address = plan.Call.Address, PreservesReadTiming = true });
            plan.Call.Operands[plan.Operand] = target;
            return;
        }

        // A 16-byte constant with a known lane-constant getter becomes a call to it.
        if (plan.ConstantBytes is { Length: 16 })
        {
            // The getter must load exactly these 16 bytes from read-only data.
            var getter = NativeAggregateLaneConstantGetter.Find(plan.Type,
                address => Literal(method, address, 16) is { } bytes &&
                    bytes.SequenceEqual(plan.ConstantBytes));
            if (getter != null)
            {
                block.Instructions.Insert(block.Instructions.IndexOf(plan.Call), new(
                    plan.Call.Index, OpCode.Call, getter, target)
                { Address = plan.Call.Address, ReturnBufferRecovered = true, PreservesReadTiming = true });
                plan.Call.Operands[plan.Operand] = target;
                return;
            }
        }

        // Each insert lands just before the call, so the field moves stay in field order.
        for (var index = 0; index < plan.Fields.Length; index++)
        {
            var value = plan.Values[index] is AggregateScalarChoice selected
                ? selected.Emit(method, plan.Call)
                : AggregateExpressionPlan.Emit(method, plan.Values[index], snapshots);
            var field = plan.Fields[index];
            FieldReference? path = null;
            // The chain starts at the outermost field, and each level takes the previous one as
            // parent; only the leaf carries a native width.
            for (var level = 0; level < field.Path.Length; level++)
                path = new(field.Path[level], target, field.PathOffsets[level], path)
                {
                    NativeWidth = level == field.Path.Length - 1 ? field.Width : 0
                };
            block.Instructions.Insert(block.Instructions.IndexOf(plan.Call), new(
                plan.Call.Index, OpCode.Move, path!, value)
            { Address = plan.Call.Address, PreservesReadTiming = true });
        }
        plan.Call.Operands[plan.Operand] = target;
    }

    /// <summary>
    /// Path runs from the outermost field to the leaf, PathOffsets holds each level's offset from
    /// the start of the struct, and Offset and Width describe the leaf.
    /// </summary>
    internal sealed record FieldView(FieldAnalysisContext[] Path, int[] PathOffsets, int Offset, int Width);
    /// <summary>
    /// Effect is the index of the read effect added for this operand in the call's effect list.
    /// </summary>
    internal sealed record Binding(Instruction Call, int Operand, int Effect, TypeAnalysisContext Type);
    /// <summary>
    /// Values align one to one with Fields, or hold one value when Fields is empty; ConstantBytes
    /// is set only when every byte is constant.
    /// </summary>
    internal sealed record Plan(Instruction Call, int Operand, TypeAnalysisContext Type, FieldView[] Fields,
        object[] Values, byte[]? ConstantBytes = null);
    internal sealed record NominalField(LocalVariable Local, FieldView Field);

    /// <summary>
    /// Builds the same nested field reference as Emit does for a leaf of a local, returning the
    /// leaf with its parents chained outward.
    /// </summary>
    internal static FieldReference Reference(LocalVariable local, FieldView view)
    {
        FieldReference? reference = null;
        for (var index = 0; index < view.Path.Length; index++)
            reference = new(view.Path[index], local, view.PathOffsets[index], reference)
            {
                NativeWidth = index == view.Path.Length - 1 ? view.Width : 0
            };
        return reference!;
    }

    /// <summary>
    /// Flattens a closed value type into primitive leaves ordered by offset that cover every byte
    /// of its inline size, or returns null. Sizes from 1 to 0x40 bytes are accepted; enums, open
    /// generics, overridden types and types without a definition are not. Example: a struct whose
    /// layout reports 8 bytes with an int at 0 and a byte at 4 ends at 5 and is rejected.
    /// </summary>
    internal static FieldView[]? Fields(TypeAnalysisContext type)
    {
        if (!type.IsValueType || type.IsEnumType || type.Definition == null ||
            type.OverrideBaseType != null || type.OverrideAttributes != null ||
            (type is not GenericInstanceTypeAnalysisContext &&
             type.Definition.GenericContainerIndex.IsNonNull) ||
            GenericInstantiation.HasAnyGenericParameters(type) ||
            !GenericFieldLayout.TryGetInlineSizeAndAlignment(
                type, 8, 0, false, out var native, out _) ||
            native <= 0 || native > 0x40)
            return null;

        // Appends leaves for owner's instance fields at baseOffset, recursing into nested structs,
        // and returns false on anything it cannot place.
        bool Flatten(TypeAnalysisContext owner,
            int baseOffset, FieldAnalysisContext[] parents, int[] parentOffsets,
            ref HashSet<TypeAnalysisContext> path, ref List<FieldView> fields)
        {
            // Nesting stops at eight levels, and a type already on the current path rejects the
            // cycle.
            if (parents.Length >= 8 || !path.Add(owner)) return false;
            try
            {
                using var raw = owner.Fields.Where(field => !field.IsStatic).GetEnumerator();
                var layout = GenericFieldLayout.NeedsComputedLayout(owner)
                    ? GenericFieldLayout.Get(owner) : null;
                // A type that needs a computed layout must have one whose widths are real.
                if (GenericFieldLayout.NeedsComputedLayout(owner) &&
                    (layout == null || layout.WidthsAreStoodIn)) return false;

                while (raw.MoveNext())
                {
                    // Value-type fields need exact concrete generated field
                    // definitions, not representative generic metadata. Use the
                    // same safe instantiation path as ordinary Cpp2IL fields.
                    var original = raw.Current;
                    var adapted = owner is GenericInstanceTypeAnalysisContext instance
                        ? original.MakeConcreteGenericField(instance.GenericArguments)
                        : original;
                    // Unsupported storage is outside the aggregate model.
                    if (original.BackingData == null || original.OverrideOffset != null ||
                        original.OverrideAttributes != null || original.OverrideFieldType != null ||
                        adapted.Visibility != System.Reflection.FieldAttributes.Public ||
                        (adapted.DefaultAttributes & System.Reflection.FieldAttributes.InitOnly) != 0)
                        return false;
                    var placements = layout?.Fields
                        .Where(p => ReferenceEquals(p.DefinitionField, original)).ToArray();
                    // With a computed layout, exactly one placement must belong to this field.
                    if (layout != null && placements?.Length != 1) return false;
                    var offset = layout?.Fields.First(p =>
                        ReferenceEquals(p.DefinitionField, original)).Offset ?? adapted.Offset;
                    if (offset < 0) return false;
                    var fieldPath = parents.Append(adapted).ToArray();
                    var pathOffsets = parentOffsets.Append(baseOffset + offset).ToArray();
                    var leaf = PrimitiveWidth(adapted.FieldType.Type);
                    // Primitive fields become leaves and nested structs recurse; any other field
                    // type rejects the whole type.
                    if (leaf > 0)
                        fields.Add(new(fieldPath, pathOffsets, baseOffset + offset, leaf));
                    else if (!adapted.FieldType.IsValueType || adapted.FieldType.Definition == null ||
                             !Flatten(adapted.FieldType, baseOffset + offset,
                                 fieldPath, pathOffsets, ref path, ref fields))
                        return false;
                }
                return true;
            }
            finally
            {
                // Removing the owner on exit lets a sibling field reuse the same struct type.
                path.Remove(owner);
            }
        }

        var path = new HashSet<TypeAnalysisContext>();
        var fields = new List<FieldView>();
        if (!Flatten(type, 0, [], [], ref path, ref fields)) return null;
        // The leaves must exactly partition every byte of the declaration.
        var ordered = fields.OrderBy(field => field.Offset).ToArray();
        var next = 0;
        foreach (var field in ordered)
        {
            // A gap or overlap between consecutive leaves rejects the type.
            if (field.Offset != next) return null;
            next += field.Width;
        }
        // The leaves must also end exactly at the inline size, and a type with no instance fields
        // is rejected.
        return next == native && ordered.Length > 0 ? ordered : null;
    }

    /// <summary>
    /// Byte width of a fixed-size primitive; every other kind, including native-sized integers,
    /// pointers and references, gives 0, which callers treat as not modelled.
    /// </summary>
    internal static int PrimitiveWidth(Il2CppTypeEnum type) => type switch
    {
        Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or Il2CppTypeEnum.IL2CPP_TYPE_I1 or
            Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
        Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_I2 or
            Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
        Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 or
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
        Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 or
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
        _ => 0,
    };

    /// <summary>
    /// Decodes a literal of exactly the primitive's width into a boxed value, or returns null.
    /// Narrow integers widen to int, so an I1 byte 0xFF gives -1 and a U1 byte 0xFF gives 255; a
    /// boolean byte other than 0 or 1 gives null.
    /// </summary>
    internal static object? Scalar(Il2CppTypeEnum type, ReadOnlySpan<byte> bytes) =>
        bytes.Length != PrimitiveWidth(type) ? null : type switch
        {
            Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN when bytes[0] <= 1 => bytes[0] != 0,
            Il2CppTypeEnum.IL2CPP_TYPE_I1 => (int)unchecked((sbyte)bytes[0]),
            Il2CppTypeEnum.IL2CPP_TYPE_U1 => (int)bytes[0],
            Il2CppTypeEnum.IL2CPP_TYPE_I2 => (int)BitConverter.ToInt16(bytes),
            Il2CppTypeEnum.IL2CPP_TYPE_CHAR or Il2CppTypeEnum.IL2CPP_TYPE_U2 => (int)BitConverter.ToUInt16(bytes),
            Il2CppTypeEnum.IL2CPP_TYPE_I4 or Il2CppTypeEnum.IL2CPP_TYPE_U4 => BitConverter.ToInt32(bytes),
            Il2CppTypeEnum.IL2CPP_TYPE_I8 or Il2CppTypeEnum.IL2CPP_TYPE_U8 => BitConverter.ToInt64(bytes),
            Il2CppTypeEnum.IL2CPP_TYPE_R4 => BitConverter.ToSingle(bytes),
            Il2CppTypeEnum.IL2CPP_TYPE_R8 => BitConverter.ToDouble(bytes),
            _ => null,
        };

    /// <summary>
    /// Proves that a value is the address of a frame local and returns that local's frame offset.
    /// One route is a consumer that is a lea r64 with an rbp or rsp base, no index and a matching
    /// destination register, taking the address of a local with a known frame offset. The other is
    /// a local with one dominating plain move definition, followed back with the budget reduced by
    /// one. Example: lea rcx,[rsp+20h] into A and a move of A into B lead from a B argument to the
    /// move, then to the lea.
    /// </summary>
    internal static long? FrameAddress(object? value, Instruction consumer,
        ISILControlFlowGraph graph, DominatorInfo dominators,
        IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
        IReadOnlyDictionary<LocalVariable, Instruction[]> definitions,
        HashSet<LocalVariable> active, int budget)
    {
        if (budget <= 0) return null;
        // The returned offset comes from the addressed local's frame home, not from the lea
        // displacement.
        if (value is AddressOfOperand { Value: LocalVariable root } &&
            native.TryGetValue(consumer.Address, out var instruction) &&
            instruction.Code == Iced.Intel.Code.Lea_r64_m &&
            instruction.MemoryBase is Iced.Intel.Register.RBP or Iced.Intel.Register.RSP &&
            instruction.MemoryIndex == Iced.Intel.Register.None &&
            consumer.Destination is LocalVariable destination &&
            Enum.TryParse(destination.Register.Name, true, out Iced.Intel.Register register) &&
            register == instruction.Op0Register &&
            MemoryValueModel.TryGetFrameOffset(root, out var constant))
            return constant;

        // A local already on the active path would loop, so it gives null.
        if (value is not LocalVariable local || !active.Add(local)) return null;
        try
        {
            // A frame address is followed back from its consumer to the
            // unique dominating plain copy that defines the passed value.
            if (definitions.TryGetValue(local, out var definitionRows) is not true ||
                definitionRows is not [
                    { OpCode: OpCode.Move, Operands.Count: 2 } definition ] ||
                definition.NumericConversion != null ||
                definition.WidthExtension.HasValue ||
                graph.FindBlockByInstruction(definition) is not { } source ||
                graph.FindBlockByInstruction(consumer) is not { } target ||
                !dominators.Dominates(source, target) ||
                (source == target &&
                 source.Instructions.IndexOf(definition) >=
                 source.Instructions.IndexOf(consumer)))
                return null;
            // The move's source is checked with the move itself as consumer, so a lea reached this
            // way must be that defining row's own encoding.
            return FrameAddress(definition.Operands[1], definition,
                graph, dominators, native, definitions, active, budget - 1);
        }
        finally
        {
            active.Remove(local);
        }
    }

    /// <summary>
    /// Copies width bytes at a virtual address from the binary's read-only data. It returns null
    /// when width is not positive, the range is not read-only, the address does not map to a raw
    /// offset, or the bytes would run past the raw image. Example: with a raw length of 0x1000 and
    /// width 16, the raw offset may be at most 0xFF0.
    /// </summary>
    private static byte[]? Literal(MethodAnalysisContext method, ulong address, int width)
    {
        var binary = method.AppContext.Binary;
        if (width <= 0 || !binary.IsInReadOnlyData(address, width) ||
            !binary.TryMapVirtualAddressToRaw(address, out var offset) || offset < 0 ||
            offset > binary.RawLength - width) return null;
        return Enumerable.Range(0, width).Select(i =>
            binary.GetByteAtRawAddress((ulong)offset + (ulong)i)).ToArray();
    }
}
