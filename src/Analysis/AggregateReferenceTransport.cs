/*
 * Replaces a container-production or unbox operand that holds a whole by-value aggregate with a
 * field reference to the aggregate's reference payload, so the consumer reads the reference
 * itself. Run checks for the aggregate value model, a 64-bit PE binary, the x86 instruction set
 * and at least one candidate instruction. It then maps decoded native instructions by address and
 * supplies the test for an original-signature call. Rewrite proves wholeness for each local from
 * its single definition and caches the result. It collects every replacement before applying any
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

/// <summary>On 64-bit PE x86 binaries, container-production and unbox instructions that consume a whole by-value
/// aggregate read its reference payload instead. A value counts as whole when it is the direct register result of an
/// original-signature native call, a plain 8-byte load of a matching field, or a plain register copy of a whole value.</summary>
internal static class AggregateReferenceTransport
{
     internal static bool Run(MethodAnalysisContext method)
     {
          if (!method.AppContext.ValueModel.HasFlag(ValueModelMode.Aggregates) || method.ControlFlowGraph is not { } graph || method.AppContext.Binary is not LibCpp2IL.PE.PE { is32Bit: false }
              || method.AppContext.InstructionSet is not X86InstructionSet
              || !graph.Instructions.Any(r => r.OpCode is OpCode.ContainerProduction or OpCode.Unbox
                    && r.Destination is LocalVariable { Type.IsValueType: false } && r.Operands.Skip(1).Any(o => o is LocalVariable { Type.IsValueType: true })))
               return false;
          var native = X86Utils.Iterate(method).GroupBy(n => n.IP)
               .ToDictionary(g => g.Key, g => g.First());
          // A call counts as original only when it is a direct rel32 call to the target's own
          // pointer, has no recovered return buffer, has an original signature and does not return
          // an oversized structure.
          return Rewrite(graph, native, (row, target) =>
               native.TryGetValue(row.Address, out var call) && call.Code == Code.Call_rel32_64
               && !row.ReturnBufferRecovered && CallFrameOutputRecovery.HasOriginalSignature(target)
               && target.UnderlyingPointer == call.NearBranchTarget
               && !X64CallingConventionResolver.IsReturningAnOversizedStructure(target));
     }

     internal static bool Rewrite(ISILControlFlowGraph graph, IReadOnlyDictionary<ulong, Iced.Intel.Instruction> native,
          Func<Instruction, MethodAnalysisContext, bool> originalCall)
     {
          var definitions = graph.Instructions.Where(r => r.Destination is LocalVariable)
               .GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
          // The local's register name is parsed without regard to case, and full registers are
          // compared. For example, a local in eax matches RAX because eax widens to RAX. A name
          // that does not parse never matches.
          bool RegisterIs(LocalVariable local, Register register)
               => Enum.TryParse<Register>(local.Register.Name, true, out var actual)
                  && actual.GetFullRegister() == register.GetFullRegister();
          var proven = new Dictionary<LocalVariable, bool>();
          bool Whole(LocalVariable value)
          {
               if (proven.TryGetValue(value, out var known))
                    return known;
               proven[value] = false; // Cycle guard: recursion is not an independent whole-value witness.
               // Only a payload-bearing value with exactly one definition can be whole. It must
               // not be this, a parameter or a return buffer, and its type must not come from a
               // sibling slot.
               if (value.Type is null || value.TypeFromSiblingSlotVersion
                   || NativeReferenceAggregateReturn.Payload(value.Type, 8) is null
                   || value.IsThis || value.ParameterIndex >= 0 || value.IsReturnBuffer
                   || !definitions.TryGetValue(value, out var defs) || defs is not { Length: 1 } || defs[0] is not { } only)
                    return false;
               // A call result counts only when it lands in RAX and its return type matches.
               if (only.OpCode == OpCode.Call && only.Operands[0] is MethodAnalysisContext callee
                   && ValueTypeStackBufferRecovery.SameSnapshotType(value.Type, callee.ReturnType)
                   && RegisterIs(value, Register.RAX) && originalCall(only, callee))
                    return proven[value] = true; // Direct by-value return contract.
               // A move counts only when it has no conversion or extension and its native
               // instruction is a plain register move into the local's own register.
               if (only is { OpCode: OpCode.Move, Operands.Count: 2, CarriesASpellableConversion: false,
                    NumericConversion: null, WidthExtension: null } && native.TryGetValue(only.Address, out var passThrough)
                   && PlainMove(passThrough) && RegisterIs(value, passThrough.Op0Register)) switch (only.Operands)
               {
                    // An 8-byte field load counts when the native read is 8 bytes, based on the
                    // referenced local's register, has no index, and has a displacement equal to
                    // the field offset. For example, [rcx+0x10] matches offset 16.
                    case [_, FieldReference { Access: { Item2: 8 } } reference]
                         when ValueTypeStackBufferRecovery.SameSnapshotType(reference.Field.FieldType, value.Type) && passThrough.Op1Kind == OpKind.Memory
                         && passThrough.MemorySize.GetSize() == 8
                         && reference.Local is { } referenced && RegisterIs(referenced, passThrough.MemoryBase)
                         && passThrough.MemoryIndex == Register.None && (long)passThrough.MemoryDisplacement64 == reference.Offset:
                         return proven[value] = true;
                    // A 64-bit register copy inherits wholeness from its source. A chain of copies
                    // that loops back fails because of the cycle guard.
                    case [_, LocalVariable { Type: { } } input]
                         when ValueTypeStackBufferRecovery.SameSnapshotType(input.Type, value.Type)
                         && passThrough.Op1Kind == OpKind.Register && passThrough.Op1Register.IsGPR64()
                         && RegisterIs(input, passThrough.Op1Register) && Whole(input):
                         return proven[value] = true;
                    default:
                         return false;
               }
               return false;
          }
          // Applying the replacements after the scan means every decision sees the operands as
          // they were before any rewrite.
          var replacements = new List<(Instruction Owner, int Operand, FieldReference Reference)>();
          foreach (var instruction in graph.Instructions)
          {
               if (instruction.Destination is not LocalVariable { Type: { IsValueType: false } destination }
                   || destination is ByRefTypeAnalysisContext or PointerTypeAnalysisContext
                   || (instruction.OpCode != OpCode.ContainerProduction && instruction.OpCode != OpCode.Unbox)
                   || instruction is { CarriesASpellableConversion: true } or { NumericConversion: not null } or { WidthExtension: not null }
                   || instruction.OpCode == OpCode.Move && (instruction.Operands.Count != 2 || !native.TryGetValue(instruction.Address, out var destinationMove)
                        || !PlainMove(destinationMove) || destinationMove.Op1Kind != OpKind.Register || !destinationMove.Op1Register.IsGPR64()
                        || !RegisterIs((LocalVariable)instruction.Destination!, destinationMove.Op0Register)))
                    continue;
               // Operand 0 is skipped; each later operand is replaced when it is a whole local
               // whose payload field type matches the destination's type.
               for (int i = 1; i < instruction.Operands.Count; i++)
               {
                    if (instruction.Operands[i] is not LocalVariable { Type: { } input } whole
                        || (instruction.OpCode == OpCode.Move && !RegisterIs(whole, native[instruction.Address].Op1Register))
                        || NativeReferenceAggregateReturn.Payload(input, 8) is not { } payload
                        || !ValueTypeStackBufferRecovery.SameSnapshotType(payload.FieldType, destination) || !Whole(whole))
                         continue;
                    replacements.Add((instruction, i, new FieldReference(payload, whole, 0)
                         { NativeWidth = 8 }));
               }
          }
          foreach (var replacement in replacements) replacement.Owner.Operands[replacement.Operand] = replacement.Reference;
          return replacements.Count != 0;
     }

     /// <summary>
     /// A plain move is mov r/m64, r64 into a 64-bit general-purpose register, with no lock, rep or
     /// segment prefix and no opmask.
     /// </summary>
     private static bool PlainMove(Iced.Intel.Instruction n) => n is { Code: Code.Mov_rm64_r64, Op0Kind: OpKind.Register, IsInvalid: false,
          HasLockPrefix: false, HasRepPrefix: false, HasRepnePrefix: false, SegmentPrefix: Register.None, OpMask: Register.None }
          && n.Op0Register.IsGPR64();
}
