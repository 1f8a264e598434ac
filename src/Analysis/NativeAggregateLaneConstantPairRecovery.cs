/*
 * Rewrites ISIL calls whose aggregate parameter was lowered to a 4-byte constant, replacing it
 * with a local built from two proven float literals. Run walks the calls in the control flow
 * graph, filters targets and parameters, and asks a prover (the supplied one or the native one)
 * for the pair. It then inserts the construction before the call and swaps the operand for the new
 * local. It returns whether any call changed.
 */
using System;
using System.Linq;
using LibCpp2IL;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static class NativeAggregateLaneConstantPairRecovery {
    internal static bool Run(MethodAnalysisContext method, Func<Instruction, MethodAnalysisContext, int, float[]?>? prove = null) {
        var graph = method.ControlFlowGraph;
        if(graph is null) return false;
        global::Iced.Intel.Instruction[]? native = null;
        bool read = false;
        bool changed = false;
        // The native body is read once, without the closed-entry check, and is cached even when
        // null so that later parameters reuse it.
        float[]? Prove(Instruction call, MethodAnalysisContext target, int parameter) {
            if(prove is not null) return prove(call, target, parameter);
            if(!read) {
                native = NativeAggregateLaneConstantArgumentProof.Read(method, false);
                read = true;
            }
            var managed = X64CallingConventionResolver.ResolveForManaged(target);
            int managedIndex = parameter + (target.IsStatic ? 0 : 1);
            // The region callback here does require closed direct entries over the span from the
            // traced loads to the end of the call.
            if(native is null || managed[managedIndex] is not Register register || NativeAggregateLaneConstantPairProof.Find(native, call.Address, target.UnderlyingPointer, Enum.Parse<global::Iced.Intel.Register>(register.Name, true), (start, length) => NativeExceptionalEntryProof.HasClosedDirectEntries(method.AppContext.Binary, start, length)) is not { } addresses) return null;
            var values = new float[2];
            for(int field = 0; field < addresses.Length; field++) {
                if(ReadLiteral(method.AppContext.Binary, addresses[field]) is not { } value) return null;
                values[field] = value;
            }
            return values;
        }
        // The instructions are copied to an array first, so inserting before a call does not
        // disturb the loop, and IndexOf finds the call's current position after earlier inserts.
        foreach(var block in graph.Blocks) foreach(var call in block.Instructions.ToArray()) {
            if(call.OpCode is not OpCode.Call and not OpCode.CallVoid || call.Operands.Count == 0 || call.Operands[0] is not MethodAnalysisContext target || target.Definition is null || target.GenericParameters.Count != 0 || target.OverrideReturnType is not null || target.OverrideAttributes is not null || target.IsVoid != (call.OpCode == OpCode.CallVoid) || X64CallingConventionResolver.IsReturningAnOversizedStructure(target) || X64CallingConventionResolver.UsesGenericReturnBuffer(target) || call.ReturnBufferRecovered || call.NativeTrailingReturnBuffer) continue;
            // Operands start with the target, then this for instance methods, then one more slot
            // when the call returns a value. An instance non-void call with two parameters gets
            // first = 3 and needs 5 operands.
            int first = (target.IsStatic ? 1 : 2) + (!target.IsVoid ? 1 : 0);
            if(call.Operands.Count != first + target.Parameters.Count) continue;
            for(int parameter = 0; parameter < target.Parameters.Count; parameter++) {
                var definition = target.Parameters[parameter];
                if(definition.Definition is null || definition.OverrideParameterType is not null || definition.OverrideAttributes is not null || call.Operands[first + parameter] is not MemoryOperand { IsConstant: true, ValueSize: 4 } literal || NativeAggregateLanePairRecovery.Fields(definition.ParameterType) is not { } fields) continue;
                var proven = Prove(call, target, parameter);
                if(proven is null) continue;
                string name = $"native_constant_pair_{method.Locals.Count}";
                var local = new LocalVariable(name, new Register(null, name, -1), definition.ParameterType);
                method.Locals.Add(local);
                int insert = block.Instructions.IndexOf(call);
                var constructor = NativeAggregateLanePairConstructor.Find(definition.ParameterType);
                // When a constructor is found, it receives the local and both floats; otherwise
                // two 4-byte field moves at offsets 0 and 4 are inserted in order, and insert++
                // keeps them ahead of the call.
                if(constructor is not null) block.Instructions.Insert(insert, new Instruction(call.Index, OpCode.Call, constructor, local, proven[0], proven[1], "$object-construction") { Address = call.Address });
                else for(int field = 0; field < 2; field++) block.Instructions.Insert(insert++, new Instruction(call.Index, OpCode.Move, new FieldReference(fields[field], local, field * 4) { NativeWidth = 4 }, proven[field]) { Address = call.Address });
                call.Operands[first + parameter] = local;
                changed = true;
            }
        }
        return changed;
    }
    /// <summary>
    /// Reads only from read-only data, and only when four bytes fit inside the raw image, and
    /// decodes them as a float; any other case gives null.
    /// </summary>
    internal static float? ReadLiteral(Il2CppBinary binary, ulong address) => binary.IsInReadOnlyData(address, 4) && binary.MapVirtualAddressToRaw(address) is var raw && raw <= binary.RawLength - 4 ? BitConverter.ToSingle(binary.GetRawBinaryArray(), checked((int)raw)) : null;
}
