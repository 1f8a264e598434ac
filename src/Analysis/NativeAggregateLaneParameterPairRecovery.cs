/*
 * Recognizes a five-instruction x64 body that spills an integer argument register to the stack,
 * reloads one 4-byte lane of it into an XMM register, interleaves it with another XMM argument and
 * returns the pair in RAX. It then rewrites the method's ISIL so the returned value is built field
 * by field. Run checks the method's preconditions. Find matches the raw machine code and yields a
 * Proof. Recover maps the proof's registers back to parameter locals and inserts two field moves
 * before the existing RAX store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using LibCpp2IL.PE;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
namespace Cpp2IL.Core.Analysis;

internal static class NativeAggregateLaneParameterPairRecovery
{
    /// <summary>
    /// Example: mov [rsp+8],rcx; movss xmm0,[rsp+0Ch]; unpcklps xmm0,xmm1; movq rax,xmm0; ret gives
    /// Aggregate RCX, Scalar XMM1, Offset 4, FieldFirst true.
    /// </summary>
    internal static Proof? Find(IReadOnlyList<Instruction> body)
    {
        if(body.Count != 5) return null;
        for(int i = 0;i < body.Count;i++)
        {
            var x = body[i];
            // Every instruction must follow the previous one with no gap and carry no lock, rep or
            // segment prefix; otherwise the match fails.
            if(!x.HasLockPrefix && !x.HasRepPrefix && !x.HasRepnePrefix && x.SegmentPrefix == Register.None && (i == 0 || body[i - 1].NextIP == x.IP)) continue;
            return null;
        }
        var storeX = body[0]; var storeY = body[1]; var scalar = body[2]; var pack = body[3]; var ret = body[4];
        if(storeX.Code != Code.Mov_rm64_r64 || storeX.Op0Kind != OpKind.Memory || storeX.MemoryBase != Register.RSP || storeX.MemoryIndex != Register.None || storeX.MemoryDisplacement64 is not (8 or 16 or 24 or 32) || storeX.Op1Register is not (Register.RCX or Register.RDX or Register.R8 or Register.R9)) return null;
        // The reload reads either the low (same displacement) or high (+4) 4 bytes of the spilled
        // register, so Offset can only be 0 or 4.
        if(storeY.Code != Code.Movss_xmm_xmmm32 || storeY.Op1Kind != OpKind.Memory || storeY.MemoryBase != Register.RSP || storeY.MemoryIndex != Register.None || (storeY.MemoryDisplacement64 != storeX.MemoryDisplacement64 && storeY.MemoryDisplacement64 != storeX.MemoryDisplacement64 + 4)) return null;
        // unpcklps puts op0's low float in lane 0 and op1's in lane 1, so the reloaded register
        // must be one of the two distinct operands.
        if(scalar.Code != Code.Unpcklps_xmm_xmmm128 || scalar.Op1Kind != OpKind.Register || scalar.Op0Register == scalar.Op1Register || storeY.Op0Register != scalar.Op0Register && storeY.Op0Register != scalar.Op1Register || pack.Code != Code.Movq_rm64_xmm || pack.Op0Register != Register.RAX || pack.Op1Register != scalar.Op0Register || ret.Code != Code.Retnq) return null;
        // When the reloaded lane sits in op0 it becomes the first field, and the other XMM
        // register is the scalar.
        var fieldFirst = storeY.Op0Register == scalar.Op0Register;
        return new Proof(storeX.Op1Register, fieldFirst ? scalar.Op1Register : scalar.Op0Register, (int)(storeY.MemoryDisplacement64 - storeX.MemoryDisplacement64), fieldFirst, pack.IP, ret.IP);
    }

    internal static bool Run(MethodAnalysisContext method)
    {
        // Any failing gate returns false and leaves the method unchanged.
        if(method.AppContext.Binary is not PE || method.AppContext.InstructionSet is not X86InstructionSet || method.ControlFlowGraph is not { } cfg || cfg.ExceptionalEntries.Any() || method.Definition is null || method.OverrideReturnType is not null || method.OverrideAttributes is not null || method.GenericParameters.Count is not 0 || NativeAggregateLanePairRecovery.Fields(method.ReturnType) is not { } fields) return false;
        return Find(X86Utils.Iterate(method).ToArray()) is { } proof && Recover(method, proof, fields);
    }

    internal static bool Recover(MethodAnalysisContext method, Proof proof, FieldAnalysisContext[] fields)
    {
        var cfg = method.ControlFlowGraph!; var rows = cfg.Instructions;
        var layout = X64CallingConventionResolver.ResolveForManaged(method, false).ToArray();
        var currentAggregateLocal = LocalLoad(proof.Aggregate, method.ReturnType); var currentScalarLocal = LocalLoad(proof.Scalar, method.AppContext.SystemTypes.SystemSingleType);
        if(currentAggregateLocal is null || currentScalarLocal is null) return false;
        var stores = rows.Where(r => r.Address == proof.Move && r.OpCode == OpCode.Move && r.NumericConversion is null && r.WidthExtension is null && r.Operands is { Count: 2 } && r.Operands[0] is LocalVariable { Register.Name: "rax" }).ToArray();
        // There must be exactly one RAX store at the movq address and one single-operand return at
        // the ret address, returning that same operand.
        if(stores is not [{ } pairStore] || rows.Where(r => r.Address == proof.Return && r.OpCode == OpCode.Return && r.Operands.Count == 1).ToArray() is not [{ } ret] || ret.Operands[0] != pairStore.Operands[0]) return false;
        var block = cfg.FindBlockByInstruction(pairStore);
        // IndexOf gives -1 when ret is outside this block, so this also rejects a return in
        // another block.
        if(block.Instructions.IndexOf(pairStore) >= block.Instructions.IndexOf(ret)) return false;
        var temp = new LocalVariable($"parameter_pair_{method.Locals.Count}", new Cpp2IL.Core.ISIL.Register(null, $"parameter_pair_{method.Locals.Count}"), method.ReturnType);
        // Offset 0 selects fields[0] and Offset 4 selects fields[1] of the aggregate parameter.
        object originalAggregate = new FieldReference(fields[proof.Offset / 4], currentAggregateLocal, proof.Offset) { NativeWidth = 4 };
        var insertion = block.Instructions.IndexOf(pairStore);
        // Both moves reuse the store's Index and movq address and go directly before it, filling
        // the temp's two fields in order.
        block.Instructions.Insert(insertion++, new(pairStore.Index, OpCode.Move, new FieldReference(fields[0], temp, 0){ NativeWidth = 4 }, proof.FieldFirst ? originalAggregate : currentScalarLocal){ Address = proof.Move });
        block.Instructions.Insert(insertion, new(pairStore.Index, OpCode.Move, new FieldReference(fields[1], temp, 4){ NativeWidth = 4 }, proof.FieldFirst ? currentScalarLocal : originalAggregate){ Address = proof.Move });
        // The RAX store now copies the temp, and its destination takes the return type.
        method.Locals.Add(temp); pairStore.Operands[1] = temp; ((LocalVariable)pairStore.Operands[0]).Type = method.ReturnType;
        return true;

        LocalVariable? LocalLoad(Register register, TypeAnalysisContext type)
        {
            var raw = Array.FindIndex(layout, o => o is Cpp2IL.Core.ISIL.Register r && r.Name == X86Utils.GetRegisterName(register));
            // For instance methods the layout's first entry is the implicit this, so the parameter
            // index is shifted down by one.
            var index = raw - (method.IsStatic ? 0 : 1);
            if(index < 0 || index >= method.Parameters.Count) return null;
            var parameter = method.Parameters[index];
            if(parameter.Definition is null || parameter.OverrideParameterType is not null || !ReferenceEquals(parameter.ParameterType, type) || parameter.OverrideAttributes is not null) return null;
            // Exactly one parameter local must match, and no ISIL row may write it, so it still
            // holds the incoming argument.
            if(method.ParameterLocals.Where(l => l.ParameterIndex == index && l.Register.Name == X86Utils.GetRegisterName(register)).ToArray() is not [{ } local] || rows.Any(r => r.Destination == local)) return null;
            return local;
        }
    }

    /// <summary>
    /// Move and Return hold the addresses of the movq and ret instructions, which Recover uses to
    /// find their ISIL rows.
    /// </summary>
    internal sealed record Proof(Register Aggregate, Register Scalar, int Offset, bool FieldFirst, ulong Move, ulong Return);
}
