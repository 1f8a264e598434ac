/*
 * Repoints by-value memory reads of a value-type local to a reference local when that value-type
 * local is the single result of a native call that writes its reference payload through an
 * argument register. Run checks for the aggregate value model, an x86 control flow graph and at
 * least one read based on a value-type local. It then maps decoded native instructions by address
 * and gives Rewrite a callback that names the payload argument. Rewrite checks each local once,
 * caches the decision, and edits operands in place, reporting whether any changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using LibCpp2IL.BinaryStructures;
using Code = Iced.Intel.Code;

namespace Cpp2IL.Core.Analysis;

/// <summary>A value-type local defined once by an original-signature call whose reference-aggregate return is written
/// through a payload argument is a stack temporary. Its by-value memory reads are repointed to the local passed as that
/// payload argument, provided the relevant definitions dominate the reads.</summary>
internal static class AggregateReferencePayloadViews
{
     internal static bool Run(MethodAnalysisContext method)
     {
          if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates)
              || method.ControlFlowGraph is not { } graph
              || method.AppContext.InstructionSet is not X86InstructionSet
              || !graph.Instructions.Any(r => r.Operands.Any(o => o is MemoryOperand { Base: LocalVariable { Type.IsValueType: true } })))
               return false;
          // Decoded instructions can share an address, so only the first one at each address is
          // kept; this stops ToDictionary from throwing on duplicate keys.
          var native = X86Utils.Iterate(method).GroupBy(n => n.IP).ToDictionary(g => g.Key, g => g.First());
          return Rewrite(graph, (call, target) =>
          {
               // The callback declines unless the call is a direct rel32 call and the target has
               // no overridden return type, attributes or parameter types.
               if (!native.TryGetValue(call.Address, out var nativeCall)
                   || nativeCall.Code != Code.Call_rel32_64
                   || target.OverrideReturnType != null
                   || target.OverrideAttributes.HasValue
                   || target.OverrideImplAttributes.HasValue
                   || target.Parameters.Any(p => p.OverrideParameterType != null || p.OverrideAttributes.HasValue))
                    return null;
               // The native branch target picks whose signature is read. It is the target itself
               // when its pointer matches. Otherwise it is the base method of a concrete generic
               // that has no pointer and no adjustor thunk, provided the base's pointer matches.
               MethodAnalysisContext? original = target.UnderlyingPointer == nativeCall.NearBranchTarget
                    ? target
                    : target is ConcreteGenericMethodAnalysisContext { UnderlyingPointer: 0 } concrete
                       && (concrete.MethodRef == null || concrete.MethodRef.AdjustorThunkPtr == 0)
                       && concrete.BaseMethodContext.UnderlyingPointer == nativeCall.NearBranchTarget
                         ? concrete.BaseMethodContext
                         : null;
               return original is null ? null : NativeReferenceAggregateReturn.Read(original);
          });
     }

     internal static bool Rewrite(ISILControlFlowGraph graph, Func<Instruction, MethodAnalysisContext, int?> payloadArgument)
     {
          var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable)
               .GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
          // The dominator tree is built only when a definition and a use lie in different blocks,
          // and is then reused.
          DominatorInfo? dominance = null;
          var cache = new Dictionary<LocalVariable, LocalVariable?>();
          // Within one block dominance is instruction order, so an instruction does not dominate
          // itself there; an instruction in no block dominates nothing.
          bool Dominates(Instruction definition, Instruction use)
          {
               var a = graph.FindBlockByInstruction(definition); var b = graph.FindBlockByInstruction(use);
               if (a == null || b == null)
                    return false;
               if (a == b)
                    return a.Instructions.IndexOf(definition) < b.Instructions.IndexOf(use);
               return (dominance ??= new(graph)).Dominates(a, b);
          }

          LocalVariable? Writable(LocalVariable nominal)
          {
               // Null is stored before the checks, so a rejected local is remembered and not
               // analysed again.
               if (cache.TryGetValue(nominal, out var existing)) return existing;
               cache[nominal] = null;
               if (!definitions.TryGetValue(nominal, out var defs) || defs is not { Length: 1 } || defs[0] is not { OpCode: OpCode.Call, ReturnBufferRecovered: false } call
                   || call.Operands.Count < 3 || call.Operands[0] is not MethodAnalysisContext target
                   || !ValueTypeStackBufferRecovery.SameSnapshotType(nominal.Type, target.ReturnType)
                   || payloadArgument(call, target) is not { } argument)
                    return null;
               // The payload index picks a register: index 1 means rdx. The parameter position
               // whose resolved slot is rdx then selects call operand position + 2, since the
               // arity check requires two operands ahead of the arguments.
               var slots = X64CallingConventionResolver.ResolveForManaged(target);
               string[] registers = ["rcx", "rdx", "r8", "r9"];
               int arity = target.Parameters.Count + (target.IsStatic ? 0 : 1);
               if (argument is < 0 or >= 4 || call.Operands.Count != arity + 2)
                    return null;
               var actual = slots.Select((slot, p) => (slot, p))
                    .Where(p => p.slot is Register register && register.Name == registers[argument]).ToArray();
               if (actual is not { Length: 1 } || actual[0].p >= arity || call.Operands[actual[0].p + 2] is not LocalVariable { TypeFromSiblingSlotVersion: false, Type: { IsValueType: false } and not ByRefTypeAnalysisContext and not PointerTypeAnalysisContext and not { Type: Il2CppTypeEnum.IL2CPP_TYPE_VAR or Il2CppTypeEnum.IL2CPP_TYPE_MVAR } } value
                   || NativeReferenceAggregateReturn.Payload(target.ReturnType, 8) is not { } payload || !ValueTypeStackBufferRecovery.SameSnapshotType(value.Type, payload.FieldType))
                    return null;
               // The replacement must exist at the call: either its single definition dominates
               // the call, or it has no definition and is this or a parameter.
               if (definitions.TryGetValue(value, out var valueDefs) && (valueDefs is not { Length: 1 } || !Dominates(valueDefs[0], call))
                   || !definitions.ContainsKey(value) && !value.IsThis && value.ParameterIndex < 0)
                    return null;
               return cache[nominal] = value;
          }

          bool changed = false;
          foreach (var instruction in graph.Instructions) for (int i = 0; i < instruction.Operands.Count; i++)
          {
               if (i == 0 && instruction.OpCode == OpCode.Move)
                    continue; // A move's first operand is written, not a by-value read.
               // Only reads with a plain base and displacement and a positive size are rewritten.
               // The local's single definition must also dominate the read.
               if (instruction.Operands[i] is not MemoryOperand { Base: LocalVariable { Type.IsValueType: true } local } memory || memory.Index != null || memory.Scale != 0 || memory.ValueSize <= 0
                   || Writable(local) is not { } replacement || !Dominates(definitions[local][0], instruction))
                    continue;
               // Only the base changes, and the displacement and size stay. Storing the operand
               // back makes the instruction hold the rebased operand.
               memory.Base = replacement;
               instruction.Operands[i] = memory;
               changed = true;
          }
          return changed;
     }
}
