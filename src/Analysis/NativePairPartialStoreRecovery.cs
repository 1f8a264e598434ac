/*
 * Recognizes a static x64 method whose whole native body adds its int argument to the upper 32-bit
 * half of an 8-byte value passed in RCX and returns that value, then replaces its ISIL with an
 * equivalent field load, add, store and return. Run filters by binary, signature and declaring
 * type, reads at most seven native instructions and calls Rewrite. Rewrite checks the pattern
 * again with Prove and requires a single-block ISIL graph before replacing it in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using IsilRegister = Cpp2IL.Core.ISIL.Register;
namespace Cpp2IL.Core.Analysis;
internal static class NativePairPartialStoreRecovery
{
    /// <summary>
    /// Matches exactly six contiguous instructions: spill RCX to [rsp+8], shift RCX right by 32,
    /// add EDX, store ECX at [rsp+12], reload RAX from [rsp+8], return. Any lock, rep, segment or
    /// mask prefix rejects the match. Example: RCX=0x0000000700000005 and EDX=3 give
    /// RAX=0x0000000A00000005, so only the 32-bit word at offset 4 changes.
    /// </summary>
    internal static bool Prove(IReadOnlyList<Instruction> n) => n.Count == 6
        && n[0].Code==Code.Mov_rm64_r64 && n[0].Op0Kind==OpKind.Memory && n[0].Op1Register==Register.RCX && n[0].MemoryBase==Register.RSP && n[0].MemoryIndex==Register.None && n[0].MemoryDisplacement64==8
        && n[1].Code==Code.Shr_rm64_imm8 && n[1].Op0Register==Register.RCX && n[1].Immediate8==32
        && n[2].Code==Code.Add_r32_rm32 && n[2].Op0Register==Register.ECX && n[2].Op1Kind==OpKind.Register && n[2].Op1Register==Register.EDX
        && n[3].Code==Code.Mov_rm32_r32 && n[3].Op0Kind==OpKind.Memory && n[3].Op1Register==Register.ECX && n[3].MemoryBase==Register.RSP && n[3].MemoryIndex==Register.None && n[3].MemoryDisplacement64==12
        && n[4].Code==Code.Mov_r64_rm64 && n[4].Op0Register==Register.RAX && n[4].Op1Kind==OpKind.Memory && n[4].MemoryBase==Register.RSP && n[4].MemoryIndex==Register.None && n[4].MemoryDisplacement64==8
        && n[5].Code==Code.Retnq && !n.Any(r=>r.HasLockPrefix || r.HasRepPrefix || r.HasRepnePrefix || r.SegmentPrefix!=Register.None || r.OpMask!=Register.None) && !n.Skip(1).Where((r,i)=>n[i].NextIP!=r.IP).Any();
    /// <summary>
    /// Returns false without touching the graph unless every guard holds; on success the four new
    /// instructions take the place of all live ones.
    /// </summary>
    internal static bool Rewrite(ISILControlFlowGraph graph,List<LocalVariable> locals,LocalVariable input,LocalVariable delta,FieldAnalysisContext high,TypeAnalysisContext int32,IReadOnlyList<Instruction> native)
    {
        var live=graph.Instructions.Where(r=>r.OpCode!=OpCode.Nop).ToArray();
        var blocks=live.Select(graph.FindBlockByInstruction).Distinct().ToArray();
        // The old ISIL is discarded wholesale, so only a single straight-line block with no calls,
        // phis or exception handlers is accepted, and it must have exactly one return.
        if(!Prove(native) || input.ParameterIndex!=0 || input.IsThis || input.Type!=high.DeclaringType || delta.ParameterIndex!=1 || delta.IsThis || delta.Type!=int32 || input==delta || blocks is not {Length:1} || blocks[0] is not {} block || graph.ExceptionalEntries.Count!=0 || live.Any(r=>r.IsCall || r.OpCode==OpCode.Phi || (r.OpCode!=OpCode.Return && r.Destination is not LocalVariable)) || live.Count(r=>r.OpCode==OpCode.Return)!=1)return false;
        // The two register names differ because the first local is added to locals before the
        // second name reads locals.Count.
        var pairHigh=new LocalVariable("pairHigh",new IsilRegister(null,"pair_high_"+locals.Count,-1),int32);locals.Add(pairHigh);
        var updatedHigh=new LocalVariable("pairUpdatedHigh",new IsilRegister(null,"pair_updated_high_"+locals.Count,-1),int32);locals.Add(updatedHigh);
        // New instructions take consecutive indices starting at the first live instruction's
        // index.
        var counter=new IndexCounter{index=live[0].Index};
        // Each emitted instruction carries the address of the native instruction it mirrors: the
        // shift as the load from offset 4, then the add, the 32-bit store and the ret.
        var replacement=new[]{Emit(OpCode.Move,native[1].IP,[pairHigh,new FieldReference(high,input,4,null){NativeWidth=4}],ref counter),Emit(OpCode.Add,native[2].IP,[updatedHigh,pairHigh,delta],ref counter),Emit(OpCode.Move,native[3].IP,[new FieldReference(high,input,4,null){NativeWidth=4},updatedHigh],ref counter),Emit(OpCode.Return,native[5].IP,[input],ref counter)};
        replacement[0].PreservesReadTiming=replacement[2].PreservesReadTiming=true;var insertAt=block.Instructions.IndexOf(live[0]);
        // Old instructions become operand-less Nops rather than being removed, and the replacement
        // is inserted where the first of them sits in the block.
        foreach(var instruction in live){instruction.OpCode=OpCode.Nop;instruction.Operands=[];}block.Instructions.InsertRange(insertAt,replacement);return true;
    }
    internal static bool Run(MethodAnalysisContext method)
    {
        // Requires a 64-bit PE with the x86 instruction set and a static, non-generic method
        // taking (T, int) and returning T. LowField must find a field on T, and T must have no
        // readonly instance fields.
        if(!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar) || method.AppContext.Binary is not PE{is32Bit:false} || method.AppContext.InstructionSet is not InstructionSets.X86InstructionSet || !CallFrameOutputRecovery.HasOriginalSignature(method) || !method.IsStatic || method.Definition?.parameterCount is not 2 || method.DeclaringType?.GenericParameters.Count!=0 || method.DeclaringType is GenericInstanceTypeAnalysisContext || method.Parameters is not [var p0,var p1] || p0.DefaultParameterType!=method.DefaultReturnType || p1.DefaultParameterType.Type!=Il2CppTypeEnum.IL2CPP_TYPE_I4 || NativeLowWordLeaRecovery.LowField(method) is not {} lowField || lowField.DeclaringType.Fields.Any(f=>!f.IsStatic && f.Attributes.HasFlag(FieldAttributes.InitOnly)))return false;
        // Taking seven lets Prove's count check reject any body longer than six instructions.
        var native=X86Utils.Iterate(method).Take(7).ToArray();
        if(!Prove(native))return false;
        // Each parameter must map to exactly one local, or the method is left unchanged.
        var input=method.Locals.Where(l=>l.ParameterIndex==0 && !l.IsThis).ToArray();
        var delta=method.Locals.Where(l=>l.ParameterIndex==1 && !l.IsThis).ToArray();
        // Single throws if T has no instance field at offset 4 or has several.
        return input is [var inputLocal] && delta is [var deltaLocal] && method.ControlFlowGraph is {} graph && Rewrite(graph,method.Locals,inputLocal,deltaLocal,lowField.DeclaringType.Fields.Single(f=>!f.IsStatic && f.Offset==4),method.AppContext.SystemTypes.SystemInt32Type,native);
    }
    /// <summary>
    /// Post-increments the caller's counter, so successive calls receive consecutive indices.
    /// </summary>
    static IsilInstruction Emit(OpCode code,ulong address,object[] operands,ref IndexCounter counter){var result=new IsilInstruction(counter.index++,code,operands){Address=address};return result;}
    struct IndexCounter{public int index;}
}
