/*
 * Finds, in 64-bit PE x86 methods, a native call whose two by-reference `in` arguments are stack
 * copies of two 12-byte values: one returned through a pointer by an earlier static call, the
 * other a static field. It rewrites the ISIL call so those arguments become snapshots taken where
 * the native code actually read them. Run validates the method's native range and walks its direct
 * calls. For each, TryMatch proves the raw Iced pattern, Original and Type check the managed
 * signatures, and Rewrite changes the call; RewriteInputs may then do the same for the producer
 * call's own inputs. Both rewriters find ISIL rows by native address, prove order with dominators,
 * resolve the field's owner through ResolveClassAt and insert new locals before the reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
namespace Cpp2IL.Core.Analysis;
internal static partial class NativePairedArgumentSnapshotRecovery
{
    /// <summary>
    /// Proves that the direct call at consumer is preceded by a fixed ten-instruction argument
    /// setup and, further back, by a producer call whose 12-byte result was read into registers
    /// that survive calls. entry must return true for addresses that are function starts. On
    /// success, shape holds the indices and the two stack homes; the first qualifying read found
    /// scanning backwards wins.
    /// </summary>
    internal static bool TryMatch(IReadOnlyList<NativeInstruction> body,int consumer,Func<ulong,bool> entry,out Shape shape)
    {
        shape=null;
        // Ten setup instructions precede the call, and the minimum of 12 leaves room before them
        // for the two reads of the producer's result.
        if(consumer<12||consumer>=body.Count||!Call(body[consumer]))return false;
        var start=consumer-10;
        // w[10] is the call itself.
        var w=body.Skip(start).Take(11).ToArray();
        // Expected window, with a and b the homes: lea r8,[rsp+b]; xor r9d,r9d; movsd
        // [rsp+a],first; lea rdx,[rsp+a]; mov [rsp+a+8],second; lea rcx,[rsp+target]; movsd
        // x,[base+d]; mov y,[base+d+8]; movsd [rsp+b],x; mov [rsp+b+8],y. The value copied to b
        // must come from a non-stack base, and its two stores must move exactly the registers the
        // two loads filled.
        if(w.Any(n=>!Ordinary(n))||!Lea(w[0],Register.R8)||!Zero(w[1],Register.R9D)||!Store(w[2],8)||w[2].Mnemonic!=Mnemonic.Movsd||
            !Lea(w[3],Register.RDX)||!Store(w[4],4)||w[4].Mnemonic!=Mnemonic.Mov||!Lea(w[5],Register.RCX)||!Load(w[6],8)||w[6].Mnemonic!=Mnemonic.Movsd||!Load(w[7],4)||w[7].Mnemonic!=Mnemonic.Mov||!Store(w[8],8)||
            w[8].Mnemonic!=Mnemonic.Movsd||!Store(w[9],4)||w[9].Mnemonic!=Mnemonic.Mov||w[6].MemoryBase!=w[7].MemoryBase||w[6].MemoryBase==Register.RSP||w[7].MemoryDisplacement64!=w[6].MemoryDisplacement64+8||
            w[8].Op1Register!=w[6].Op0Register||w[9].Op1Register!=w[7].Op0Register)return false;
        // a is the home passed in RDX, b the home passed in R8, and target the RCX buffer.
        var a=(long)w[3].MemoryDisplacement64;var b=(long)w[0].MemoryDisplacement64;var target=(long)w[5].MemoryDisplacement64;
        // Both 12-byte homes must hold 8 bytes and then 4 at +8, and must be disjoint from each
        // other and from the 16-byte RCX buffer. For example, a=0x20 and b=0x30 give [0x20,0x2C)
        // and [0x30,0x3C), which pass, while b=0x28 would overlap a.
        if((long)w[2].MemoryDisplacement64!=a||(long)w[4].MemoryDisplacement64!=a+8|| (long)w[8].MemoryDisplacement64!=b||(long)w[9].MemoryDisplacement64!=b+8||
            Overlap(a,12,b,12)||Overlap(a,12,target,16)||Overlap(b,12,target,16))return false;
        var first=w[2].Op1Register;var second=w[4].Op1Register;
        // first must be XMM6 to XMM15 and second a 32-bit view of RBX, RBP, RDI, RSI or R12 to
        // R15. The Windows x64 convention preserves these across calls, so the direct calls
        // accepted below cannot change them.
        if(first<Register.XMM6||first>Register.XMM15||second.GetSize()!=4||!Preserved(second.GetFullRegister()))return false;
        // Rejects any function that uses RSP as a source operand or addresses the stack with an
        // index register. Stack homes are then reached only through fixed RSP displacements, which
        // the displacement checks can see. RSP as the first operand, as when adjusting it, is
        // allowed.
        if(body.Any(n=>Enumerable.Range(0,n.OpCount).Any(k=>n.GetOpKind(k)==OpKind.Register&&n.GetOpRegister(k).GetFullRegister()==Register.RSP&&k!=0)||
            n.MemoryBase==Register.RSP&&n.MemoryIndex!=Register.None))return false;
        // One info factory is reused by Writes for every instruction checked.
        var factory=new InstructionInfoFactory();
        // Scans backwards from just before the setup for the two reads of the producer's result
        // through RAX: i holds movsd first,[rax] and i-1 holds mov second,[rax+8].
        for(var i=start-1;i>0;i--)
        {
            if(!Load(body[i],8)||body[i].Mnemonic!=Mnemonic.Movsd||body[i].Op0Register!=first||body[i].MemoryBase!=Register.RAX||
                body[i].MemoryDisplacement64!=0||!Load(body[i-1],4)||body[i-1].Mnemonic!=Mnemonic.Mov||body[i-1].Op0Register!=second||
                body[i-1].MemoryBase!=Register.RAX||body[i-1].MemoryDisplacement64!=8)continue;
            // The producer must be a direct call two to five instructions before the 8-byte read;
            // for example, with i=40 the producer can sit at 35 through 38.
            var producer=i-2;while(producer>=0&&i-producer<=5&&!Call(body[producer]))producer--;
            // Everything from the producer through the read must be prefix-free, and nothing
            // between the call and the 4-byte read may be an indirect call or jump.
            if(producer<0||i-producer>5||body.Skip(producer).Take(i-producer+1).Any(n=>!Ordinary(n))||body.Skip(producer+1).Take(i-producer-2).Any(n=>n.FlowControl is FlowControl.IndirectCall or FlowControl.IndirectBranch))continue;
            var sharedProducerEntry=true;
            // Between the read and the setup, direct calls may go only to real function starts
            // outside this body, and no instruction may write first, second or RSP. Because those
            // registers are preserved, such calls leave the captured value intact.
            for(var m=i+1;m<start;m++)
            {
                var n=body[m];if(!Ordinary(n)){sharedProducerEntry=false;break;}
                // Calls are judged by their target only; Writes is not applied to them.
                if(n.FlowControl==FlowControl.Call)
                {if(!Call(n)||n.NearBranchTarget>=body[0].IP&&n.NearBranchTarget<body[^1].NextIP||!entry(n.NearBranchTarget)){sharedProducerEntry=false;break;}continue;}
                // Anything other than fall-through or a direct branch, such as a return or an
                // indirect jump, ends the candidate.
                if(n.FlowControl is not(FlowControl.Next or FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)||
                    Writes(n,first,factory)||Writes(n,second,factory)||Writes(n,Register.RSP,factory)){sharedProducerEntry=false;break;}
            }
            // Rejects a branch that lands strictly inside either sequence: after the producer up
            // to the read, or after the first setup instruction up to the call. Such an entry
            // would skip part of the proven path. Also rejects any later RSP-based memory access
            // that overlaps either home.
            if(!sharedProducerEntry||body.Any(n=>(n.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)&&
                    (n.NearBranchTarget>body[producer].IP&&n.NearBranchTarget<=body[i].IP||n.NearBranchTarget>w[0].IP&&n.NearBranchTarget<=body[consumer].IP))||
                body.Skip(consumer+1).Any(n=>n.OpCount>0&&Enumerable.Range(0,n.OpCount).Any(k=>n.GetOpKind(k)==OpKind.Memory)&&n.MemoryBase==Register.RSP&&
                    (Overlap((long)n.MemoryDisplacement64,Math.Max(1,n.MemorySize.GetSize()),a,12)||Overlap((long)n.MemoryDisplacement64,Math.Max(1,n.MemorySize.GetSize()),b,12))))continue;
            // TailRead is the 4-byte read at i-1, HeadRead the 8-byte read at i, and StaticRead
            // the 8-byte copy load at start+6.
            shape=new(producer,i-1,i,start,consumer,start+6,a,b);return true;
        }
        return false;
    }
    /// <summary>
    /// Returns true when at least one consumer call was rewritten; the input rewrites do not affect
    /// the result.
    /// </summary>
    internal static bool Run(MethodAnalysisContext method)
    {
        var graph=method.ControlFlowGraph;
        // Only 64-bit PE x86 methods that have a graph and no exceptional entries qualify.
        if(graph==null||graph.ExceptionalEntries.Count!=0||method.AppContext.Binary is not PE binary||binary.is32Bit||
            method.AppContext.InstructionSet is not X86InstructionSet)return false;
        // The unwind range must begin exactly at the method, be non-empty and at most 4096 bytes,
        // and report no exception entries.
        if(!NativeUnwindFunctionOwnership.TryGetRange(binary,method.UnderlyingPointer,out var nativeStart,out var nativeEnd)||nativeStart!=method.UnderlyingPointer||
            nativeEnd<=nativeStart||nativeEnd-nativeStart>4096||!NativeExceptionalEntryProof.TryRead(binary,nativeStart,nativeEnd,out var exceptionEntries,out var _)||
            exceptionEntries.Count!=0)return false;
        var native=X86Utils.Iterate(method).ToArray();
        // The decoded instructions must start at the range start, end inside it and be contiguous.
        // Because of Skip(1), the Where index i points at the predecessor, so each IP is compared
        // with the previous instruction's NextIP.
        if(native.Length==0||native[0].IP!=nativeStart||native[^1].NextIP>nativeEnd||native.Skip(1)
            .Where((n,i)=>n.IP!=native[i].NextIP).Any())return false;
        // closed is computed once, on the first candidate that reaches it, and reused for all
        // later calls.
        var run=false;bool? closed=null;
        // Starts at 12 to match TryMatch's minimum.
        for(var i=12;i<native.Length;i++)
        {
            if(!Call(native[i]))continue;
            var target=Original(method,native[i].NearBranchTarget);if(target is not{IsStatic:true})continue;
            // The consumer must be a plain static method with two `in` by-ref parameters whose
            // element types are the producer's 12-byte return type, and it must return a 16-byte
            // type. The producer must be static, take a 16-byte first parameter and a 12-byte
            // second parameter of that same type, and return it. TryMatch treats as function
            // starts the addresses that open their own unwind range.
            if(target.Parameters?.Count!=2||
                target.Parameters.Any(p=>p.DefaultParameterType is not ByRefTypeAnalysisContext||(p.DefaultAttributes&System.Reflection.ParameterAttributes.In)==0)||
                !TryMatch(native,i,t=>NativeUnwindFunctionOwnership.TryGetRange(binary,t,out var entryStart,out _)&&t==entryStart,out var shape)||
                Original(method,native[shape.Producer].NearBranchTarget) is not { IsStatic: true } producer||producer.Parameters is null||producer.Parameters.Count!=2||
                !Type(producer.DefaultReturnType,12)||
                !Type(target.DefaultReturnType,16)||!Type(producer.Parameters[0].DefaultParameterType,16)||
                !Type(producer.Parameters[1].DefaultParameterType,12)||producer.Parameters[1].DefaultParameterType.Definition!=producer.DefaultReturnType.Definition||
                target.Parameters.Any(p=>!Type(((ByRefTypeAnalysisContext)p.DefaultParameterType).ElementType,12)||((ByRefTypeAnalysisContext)p.DefaultParameterType).ElementType.Definition!=producer.DefaultReturnType.Definition)||
                !NativeReturnedOutputPointerProof.Matches(method.AppContext,native[shape.Producer].NearBranchTarget))continue;
            // The cast is bounded by the 4096-byte check above.
            closed??=NativeExceptionalEntryProof.HasClosedDirectEntries(binary,nativeStart,checked((int)(nativeEnd-nativeStart)));
            // Rewrite runs only once the direct entries are proven closed.
            if(closed!=true||!Rewrite(method,native,shape,producer,target))continue;
            run=true;
            var initialize=method.AppContext.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_initialize_runtime_metadata;
            // Inputs are tried only when this method is itself the plain definition at its address
            // and passes the same returned-output proof as the producer. The producer then becomes
            // the target of RewriteInputs.
            if(Original(method,method.UnderlyingPointer)?.Definition!=method.Definition||
                !NativeReturnedOutputPointerProof.Matches(method.AppContext,method.UnderlyingPointer)||
                !TryMatchInputs(native,shape.Producer,initialize,out var inputShape))continue;
            // The result is ignored, because run already records the consumer rewrite.
            RewriteInputs(method,native,inputShape,producer);
        }
        return run;
    }
    /// <summary>
    /// For a static method that takes and returns a 16-byte value, replaces operands 3 and 4 of its
    /// call to target. They become snapshots of the method's parameter and of a 12-byte static
    /// field, taken where the native code read them. staticOwner and accessorProof replace the
    /// default class-slot resolver and getter search.
    /// </summary>
    internal static bool RewriteInputs(MethodAnalysisContext method,NativeInstruction[] native,InputShape shape,MethodAnalysisContext target,Func<ulong,TypeAnalysisContext>? staticOwner=null,Func<FieldAnalysisContext,MethodAnalysisContext>? accessorProof=null)
    {
        var graph=method.ControlFlowGraph;if(graph==null||!method.IsStatic||method.Parameters.Count!=1||!Type(method.DefaultReturnType,16)||
            !Type(method.Parameters[0].DefaultParameterType,16)||!target.IsStatic||target.Parameters.Count!=2||!Type(target.DefaultReturnType,12)||
            !Type(target.Parameters[0].DefaultParameterType,16)||!Type(target.Parameters[1].DefaultParameterType,12)||
            method.Parameters[0].DefaultParameterType.Definition!=target.Parameters[0].DefaultParameterType.Definition)return false;
        // Exactly one parameter local must stand for parameter 0.
        if(method.ParameterLocals.Where(p=>p.ParameterIndex==0).ToArray()is not[var parameter])return false;
        // T returns the single ISIL row at a native instruction's address that satisfies match, or
        // null when none or several do.
        var rows=graph.Instructions;Instruction? T(int index,Func<Instruction,bool> match)
        {
            var matches=rows.Where(r=>r.Address==native[index].IP&&match(r)).ToArray();
            return matches.Length==1?matches[0]:null;
        }
        // The call row must have six operands and point at target, either as a raw address equal
        // to the native call target or as the same context object.
        if(T(shape.Consumer,r=>r.OpCode==OpCode.Call) is not{Operands: [var op0,_,_,var third,var fourth,_]}consumer||
            consumer.ReturnBufferRecovered||consumer.NativeTrailingReturnBuffer||
            (op0 is ulong address?address!=native[shape.Consumer].NearBranchTarget:!ReferenceEquals(op0,target)))return false;
        // savedLoad must copy the parameter into a local, saved.
        if(T(shape.SavedParameter,r=>Plain(r)&&r.Operands[1]==parameter) is not{Destination: LocalVariable saved}savedLoad)return false;
        // The row at Start+9 must read 16 bytes directly at saved, with no offset.
        var proofLoad=T(shape.Start+9,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base: LocalVariable proofBase,Index:null,Scale:0,Addend:0,ValueSize:16 }&&
            ReferenceEquals(proofBase,saved));
        // Start holds an absolute 8-byte load. The rows at Start+5 and Start+6 read 8 bytes
        // through a base, and the row at Start+7 reads 4 bytes.
        var tailLoad=T(shape.Start,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base:null,Index:null,Scale:0,ValueSize:8 });
        var headLoad=T(shape.Start+5,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Index:null,Scale:0,ValueSize:8 });
        var dynamicLoad=T(shape.Start+6,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Index:null,Scale:0,ValueSize:8 });
        var staticLoad=T(shape.Start+7,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Index:null,Scale:0,ValueSize:4 });
        // Start+3 and Start+1 must be plain moves; they produce the addresses used as operands 3
        // and 4.
        var tailLeaAt=T(shape.Start+3,Plain);var headLeaAt=T(shape.Start+1,Plain);
        // Operands 3 and 4 must be exactly those address moves, each taking the address of a stack
        // home. The homes' stack offsets must differ by the same amount as the native
        // displacements.
        if(proofLoad is null||tailLoad is null||headLoad is null||staticLoad is null||dynamicLoad is null||tailLeaAt is null||headLeaAt is null||
            tailLoad.Destination is not LocalVariable tail||headLoad.Destination is not LocalVariable headBase||
            third!=tailLeaAt.Destination||fourth!=headLeaAt.Destination||tailLeaAt.Operands[1] is not AddressOfOperand{Value:LocalVariable tailHome}||
            headLeaAt.Operands[1] is not AddressOfOperand{Value:LocalVariable headHome}||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(tailHome,out var tailOffset)||!ValueTypeStackBufferRecovery.TryGetStackOffset(headHome,out var headOffset)||
            tailOffset-headOffset!=(long)(native[shape.Start+3].MemoryDisplacement64-native[shape.Start+1].MemoryDisplacement64))return false;
        // proof is the Start+5 read, head the Start+6 read and target64 the Start+7 read.
        var proof=(MemoryOperand)headLoad.Operands[1];var head=(MemoryOperand)dynamicLoad.Operands[1];var target64=(MemoryOperand)staticLoad.Operands[1];
        // Checks the whole chain. tail holds the slot at the native IP-relative address, and
        // headLoad reads tail at the class's static-fields-pointer offset. The 8-byte and 4-byte
        // loads read that pointer at the field offset and at offset+8, which together form one
        // 12-byte field.
        if(!ReferenceEquals(proof.Base,tail)||proof.Addend<0||((MemoryOperand)tailLoad.Operands[1]).Addend!=(long)native[shape.Start].IPRelativeMemoryAddress||
            proof.Addend!=(long)native[shape.Start+5].MemoryDisplacement64||head.Addend!=(long)native[shape.Start+6].MemoryDisplacement64||
            !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)proof.Addend,method.AppContext.MetadataVersion)||!ReferenceEquals(head.Base,headBase)||!ReferenceEquals(target64.Base,headBase)||target64.Addend!=head.Addend+8)return false;
        // The class is resolved from the local holding the slot value, as it stands at headLoad.
        var ownerClass=ResolveClassAt(graph,tail,headLoad,staticOwner??(address=>MetadataResolver.ResolveTypeMetadataSlot(method,address)));
        // Only a concrete, non-generic class with no overridden attributes or base type is
        // accepted.
        if(ownerClass is null||ownerClass.Definition is null||ownerClass.OverrideAttributes is not null||ownerClass.OverrideBaseType is not null||
            GenericInstantiation.HasAnyGenericParameters(ownerClass))return false;
        // Exactly one static, backed, non-overridden field must sit at the read offset and share
        // target's second parameter type, and it must be 12 bytes.
        var candidates=ownerClass.Fields.Where(f=>f is{IsStatic:true,BackingData:not null,OverrideAttributes:null,OverrideFieldType:null,OverrideOffset:null}&&f.Offset==head.Addend&&f.FieldType.Definition==target.Parameters[1].DefaultParameterType.Definition).ToArray();
        if(candidates is not[var field]||!Type(field.FieldType,12))return false;
        MethodAnalysisContext? accessor=null;
        // A field not visible from this method needs a getter, from accessorProof or
        // NativeStaticAggregateGetterProof; without one, nothing is changed.
        if(!IlGenerator.IsFieldVisibleFrom(field,method)&&(accessor=accessorProof is null?NativeStaticAggregateGetterProof.TryFind(method,field,out var prolonged)?prolonged:null:accessorProof(field))is null)return false;
        var graphDominance=DominatorInfo.ForDominanceQueries(graph);
        // Before holds when x's block dominates y's block or, within a shared block, when x comes
        // first.
        bool Before(Instruction x,Instruction y){var bx=graph.FindBlockByInstruction(x);var by=graph.FindBlockByInstruction(y);return bx!=null&&by!=null&&(bx!=by?graphDominance.Dominates(bx,by):bx.Instructions.IndexOf(x)<bx.Instructions.IndexOf(y));}
        // Requires the reads to occur in native order and before the call. saved must be assigned
        // once and the parameter never reassigned, so the inserted snapshots see the same values.
        if(!Before(savedLoad,proofLoad)||!Before(tailLoad,headLoad)||!Before(headLoad,dynamicLoad)||!Before(dynamicLoad,staticLoad)||
            !Before(proofLoad,consumer)||!Before(staticLoad,consumer)||!Before(tailLeaAt,consumer)||!Before(headLeaAt,consumer)||
            rows.Count(r=>r.Destination==saved)!=1||rows.Any(r=>r.Destination==parameter))return false;
        // Creates a fresh local of type and inserts it before at, either as a call to getter that
        // fills it or as a move of value into it. The new row reuses at's index and address and is
        // marked to keep its read timing.
        LocalVariable LoadBefore(Instruction at,object value,TypeAnalysisContext type,string kind)
        {
            // The instruction index and the current local count keep names apart, for example
            // producer_snapshot_field_17_4.
            var name=$"producer_snapshot_{kind}_{at.Index}_{method.Locals.Count}";
            var returned=new LocalVariable(name,new Cpp2IL.Core.ISIL.Register(null,name,-1),type);
            method.Locals.Add(returned);
            var load=value is MethodAnalysisContext getter?new Instruction(at.Index,OpCode.Call,new object[]{getter,returned}){ReturnBufferRecovered=true}:new Instruction(at.Index,OpCode.Move,new object[]{returned,value});
            load.Address=at.Address;load.PreservesReadTiming=true;
            var block=graph.FindBlockByInstruction(at)!;block.Instructions.Insert(block.Instructions.IndexOf(at),load);return returned;
        }
        // The parameter is captured before the 16-byte read, and the field before its first 8-byte
        // read.
        var parameterSnapshot=LoadBefore(proofLoad,parameter,target.Parameters[0].DefaultParameterType,"parameter");
        var fieldSnapshot=LoadBefore(dynamicLoad,accessor??(object)new FieldReference(field),field.FieldType,"field");
        // Operands 3 and 4 now take the snapshots by value instead of the stack-home addresses.
        consumer.Operands[3]=parameterSnapshot;
        consumer.Operands[4]=fieldSnapshot;
        return true;
    }
    /// <summary>
    /// Replaces the consumer call's operands 3 and 4 with the addresses of two new locals: one
    /// captured where the producer's result was read, one captured where the static field was read.
    /// Returns false, changing nothing, if any row, offset, type, field or order check fails.
    /// </summary>
    internal static bool Rewrite(MethodAnalysisContext method,NativeInstruction[] native,Shape shape,MethodAnalysisContext source,MethodAnalysisContext target,Func<ulong,TypeAnalysisContext>? staticOwner=null,Func<FieldAnalysisContext,MethodAnalysisContext>? accessorProof=null)
    {
        var graph=method.ControlFlowGraph;var rows=graph.Instructions;
        // Maps each local assigned exactly once to its defining row; locals assigned more than
        // once are left out.
        var defs=rows.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!).Where(g=>g.Count()==1)
            .ToDictionary(g=>g.Key,g=>g.Single());
        // Accepts a call operand that is either the raw native target address or the expected
        // method context.
        static bool Bound(object value,MethodAnalysisContext expected,ulong pointer)=>value is ulong address?address==pointer:ReferenceEquals(value,expected);
        Instruction? T(int index,Func<Instruction,bool> match)
        {
            var matches=rows.Where(r=>r.Address==native[index].IP&&match(r)).ToArray();
            return matches.Length==1?matches[0]:null;
        }
        // Both calls must have six operands, must not be return-buffer rows, and must point at
        // target and source. The producer's second operand is the local holding its result
        // pointer.
        if(T(shape.Consumer,r=>r.OpCode==OpCode.Call) is not{Operands: [var op0,_,_,_,_,_]}consumer||
            consumer.ReturnBufferRecovered||consumer.NativeTrailingReturnBuffer||
            T(shape.Producer,r=>r.OpCode==OpCode.Call) is not{Operands: [var producerTarget,var produced,_,_,_,_]}producer||
            producer.ReturnBufferRecovered||producer.NativeTrailingReturnBuffer||
            produced is not LocalVariable result||!Bound(op0,target,native[shape.Consumer].NearBranchTarget)||!Bound(producerTarget,source,native[shape.Producer].NearBranchTarget))return false;
        // Setup+3 (the RDX load) and Setup (the R8 load) must each move a stack home's address
        // into the temps used as operands 3 and 4. Their offsets must differ by FirstHome minus
        // SecondHome; for example, homes 0x20 and 0x30 need offsets that differ by -0x10.
        if(T(shape.Setup+3,Plain) is not{Operands: [LocalVariable firstTemp,AddressOfOperand{Value:LocalVariable firstLocal}]}firstLoad||
            T(shape.Setup,Plain) is not{Operands: [LocalVariable secondTemp,AddressOfOperand{Value:LocalVariable secondLocal}]}secondLoad||
            !ReferenceEquals(consumer.Operands[3],firstTemp)||!ReferenceEquals(consumer.Operands[4],secondTemp)||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(firstLocal,out var firstOffset)||
            !ValueTypeStackBufferRecovery.TryGetStackOffset(secondLocal,out var secondOffset)||firstOffset-secondOffset!=shape.FirstHome-shape.SecondHome)return false;
        // The two reads through the producer's result are 4 bytes at +8 and 8 bytes at +0.
        var tailRead=T(shape.TailRead,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base:LocalVariable tailBase,Index:null,Scale:0,Addend:8,ValueSize:4}&&ReferenceEquals(tailBase,result));
        var headRead=T(shape.HeadRead,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base:LocalVariable headBase,Index:null,Scale:0,Addend:0,ValueSize:8}&&ReferenceEquals(headBase,result));
        // StaticRead and the row after it read 8 and 4 bytes through a base local; the check below
        // needs the same base and offsets 8 apart.
        var staticRead=T(shape.StaticRead,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base:LocalVariable,Index:null,Scale:0,ValueSize:8});
        var staticBase=T(shape.StaticRead+1,r=>Plain(r)&&r.Operands[1] is MemoryOperand { Base:LocalVariable,Index:null,Scale:0,ValueSize:4});
        if(tailRead is null||headRead is null||staticRead is null||staticBase is null)return false;
        var memory=(MemoryOperand)staticRead.Operands[1];var target64=(MemoryOperand)staticBase.Operands[1];
        // The base local must be defined once, by an 8-byte load at the static-fields-pointer
        // offset of a class local, and that offset must be non-negative.
        if(!ReferenceEquals(memory.Base,target64.Base)||target64.Addend!=memory.Addend+8||memory.Base is not LocalVariable baseLocal||
            !defs.TryGetValue(baseLocal,out var baseLoad)||!Plain(baseLoad)||baseLoad.Operands[1] is not MemoryOperand { Base:LocalVariable classLocal,Index:null,Scale:0,ValueSize:8,Addend:>=0} slot||
            !Il2CppClassUsefulOffsets.IsStaticFieldsPtr((uint)slot.Addend,method.AppContext.MetadataVersion))return false;
        var ownerClass=ResolveClassAt(graph,classLocal,baseLoad,staticOwner??(address=>MetadataResolver.ResolveTypeMetadataSlot(method,address)));
        if(ownerClass is null||ownerClass.Definition is null||ownerClass.OverrideAttributes is not null||ownerClass.OverrideBaseType is not null||
            GenericInstantiation.HasAnyGenericParameters(ownerClass))return false;
        // The field must be the only static, non-overridden field at the read offset whose type is
        // the producer's return type.
        var candidates=ownerClass.Fields.Where(f=>f is{IsStatic:true,BackingData:not null,OverrideOffset:null,OverrideFieldType:null,OverrideAttributes:null}&&f.Offset==memory.Addend&&f.FieldType.Definition==source.DefaultReturnType.Definition).ToArray();
        if(candidates is not[var field]||!Type(field.FieldType,12))return false;
        MethodAnalysisContext? accessor=null;
        // A hidden field needs a getter, as in RewriteInputs.
        if(!IlGenerator.IsFieldVisibleFrom(field,method)) {if((accessor=accessorProof is null?NativeStaticAggregateGetterProof.TryFind(method,field,out var prolongedProducer)?prolongedProducer:null:accessorProof(field))is null)return false;}
        var graphDominance=DominatorInfo.ForDominanceQueries(graph);
        bool Before(Instruction x,Instruction y){var bx=graph.FindBlockByInstruction(x);var by=graph.FindBlockByInstruction(y);return bx!=null&&by!=null&&(bx!=by?graphDominance.Dominates(bx,by):bx.Instructions.IndexOf(x)<bx.Instructions.IndexOf(y));}
        // All reads must follow native order and precede the consumer. The result pointer and the
        // stack homes must be touched only by these rows.
        if(!Before(baseLoad,staticRead)||!Before(producer,tailRead)||!Before(tailRead,headRead)||!Before(headRead,consumer)||
            !Before(staticRead,staticBase)||!Before(staticBase,consumer)||!Before(secondLoad,consumer)||!Before(firstLoad,consumer)||
            !PrivateHomes(graph,producer,consumer,result,tailRead.Address,headRead.Address))return false;
        // Works as in RewriteInputs, but the new locals take the producer's return type.
        LocalVariable LoadBefore(Instruction at,object value,string kind)
        {
            var name=$"argument_snapshot_{kind}_{at.Index}_{method.Locals.Count}";
            var returned=new LocalVariable(name,new Cpp2IL.Core.ISIL.Register(null,name,-1),source.DefaultReturnType);
            method.Locals.Add(returned);
            var block=graph.FindBlockByInstruction(at)!;
            var load=value is MethodAnalysisContext getter?new Instruction(at.Index,OpCode.Call,new object[]{getter,returned}){ReturnBufferRecovered=true}:new Instruction(at.Index,OpCode.Move,new object[]{returned,value});
            load.Address=at.Address;load.PreservesReadTiming=true;
            block.Instructions.Insert(block.Instructions.IndexOf(at),load);return returned;
        }
        // The returned value is captured before the 4-byte read, where the native code copied it
        // into preserved registers. The field is captured before its 8-byte read.
        var firstArgument=LoadBefore(tailRead,result,kind:"returned");
        var secondArgument=LoadBefore(staticRead,accessor??(object)new FieldReference(field),kind:"static");
        // The consumer arguments now point at the snapshots instead of the stack homes.
        consumer.Operands[3]=new AddressOfOperand(firstArgument);
        consumer.Operands[4]=new AddressOfOperand(secondArgument);
        return true;
    }
    /// <summary>
    /// Returns true only when the returned pointer, any stack-home address and every local copied
    /// from them have no readers besides alias copies, phi inputs, operands 2 to 4 of the producer
    /// and consumer, and the two result reads that stay within 12 bytes.
    /// </summary>
    internal static bool PrivateHomes(ISILControlFlowGraph graph,Instruction producer,Instruction consumer,LocalVariable returnedPointer,ulong tailRead,ulong headRead)
    {
        // Matches the address of a local that has a stack offset.
        static bool Home(object? value)=>value is AddressOfOperand{Value:LocalVariable l}&&ValueTypeStackBufferRecovery.TryGetStackOffset(l,out _);
        var aliases=new HashSet<LocalVariable>{returnedPointer};
        // True for an alias, a stack-home address, a memory operand based or indexed by one, the
        // address of such a value, or a field reference whose local is an alias.
        bool Reads(object? value)=>Home(value)||(value is LocalVariable local&&aliases.Contains(local))||value is AddressOfOperand address&&Reads(address.Value)||
            value is MemoryOperand memory&&((memory.Base is not null&&Reads(memory.Base))||(memory.Index is not null&&Reads(memory.Index)))||
            value is FieldReference { Local: { } field }&&aliases.Contains(field);
        var rows=graph.Instructions;
        // Grows aliases to a fixed point. It adds the destination of any plain copy from a home
        // address or an alias, and of any phi with an alias input, and repeats while a pass adds
        // something.
        for(var changed=true;changed;)
        {
            changed=false;
            foreach(var instruction in rows)
            {
                if(instruction.Destination is not LocalVariable destination)continue;
                if(!((Plain(instruction)&&(Home(instruction.Operands[1])||instruction.Operands[1] is LocalVariable local&&aliases.Contains(local)))||
                    (instruction.OpCode==OpCode.Phi&&instruction.Operands.Skip(1).OfType<LocalVariable>().Any(aliases.Contains))))continue;
                // An alias stored into a local with its own stack offset could leave through that
                // slot, so the proof fails.
                if(ValueTypeStackBufferRecovery.TryGetStackOffset(destination,out _))return false;
                changed|=aliases.Add(destination);
            }
        }
        foreach(var reader in rows)for(var i=0;i<reader.Operands.Count;i++)
        {
            // The destination operand is index 1 for calls and index 0 otherwise, and it is
            // skipped as a write.
            if((reader.OpCode is OpCode.Call or OpCode.IndirectCall?i==1:i==0)&&reader.Destination is LocalVariable destination&&ReferenceEquals(reader.Operands[i],destination))continue;
            if(!Reads(reader.Operands[i]))continue;
            // The copies that created aliases are allowed reads.
            if(Plain(reader)&&i==1&&reader.Destination is LocalVariable copyDestination&&aliases.Contains(copyDestination))continue;
            if(reader.OpCode==OpCode.Phi&&i>0)continue;
            var staticTable=ReferenceEquals(reader,producer)||ReferenceEquals(reader,consumer);
            // Operands 2 to 4 of the producer and consumer calls carry the buffer and home
            // addresses.
            var staticTableOperand=staticTable&&i>=2&&i<=4;
            if(staticTableOperand)continue;
            // Reads at the two native read addresses pass only through the returned pointer and
            // within 12 bytes. For example, Addend 8 with ValueSize 4 ends at 12 and passes;
            // Addend 8 with ValueSize 8 fails.
            if(i==1&&Plain(reader)&&(reader.Address==tailRead||reader.Address==headRead)&&reader.Operands[i] is MemoryOperand{Base:LocalVariable source,Index:null,Scale:0}&&ReferenceEquals(source,returnedPointer)&&reader.Operands[i] is MemoryOperand{Addend:>=0,ValueSize:>0}pair&&pair.Addend+pair.ValueSize<=12)continue;
            // Any other read could observe or change the buffers.
            return false;
        }
        return true;
    }
    /// <summary>
    /// Follows local back to an absolute 8-byte load and returns resolve applied to its address,
    /// going through plain copies and phis whose inputs all reach the same class. Each definition
    /// must be single and occur before its read.
    /// </summary>
    internal static TypeAnalysisContext? ResolveClassAt(ISILControlFlowGraph graph,LocalVariable local,Instruction use,Func<ulong,TypeAnalysisContext?> resolve)
    {
        var defs=graph.Instructions.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!).Where(g=>g.Count()==1)
            .ToDictionary(g=>g.Key,g=>g.Single());
        var dominance=DominatorInfo.ForDominanceQueries(graph);
        // Checks that def comes before the read: across blocks by dominance, within one block by
        // order. When edge, a predecessor block, is given, a definition in that block counts,
        // since it lies before the edge's end.
        bool Earlier(Instruction def,Instruction? read,Block? edge)
        {
            var definitionBlock=graph.FindBlockByInstruction(def);var readBlock=edge??(read==null?null:graph.FindBlockByInstruction(read));
            return definitionBlock!=null&&readBlock!=null&&(!ReferenceEquals(definitionBlock,readBlock)?dominance.Dominates(definitionBlock,readBlock):edge!=null||definitionBlock.Instructions.IndexOf(def)<definitionBlock.Instructions.IndexOf(read!));
        }
        TypeAnalysisContext? Resolve(LocalVariable value,Instruction? read,Block? edge,HashSet<LocalVariable> seen)
        {
            // seen stops cycles through copies or phis; unknown locals and locals with several
            // definitions fail.
            if(!seen.Add(value)||!defs.TryGetValue(value,out var def)||!Earlier(def,read,edge))return null;
            // The address must be positive, so zero never reaches resolve.
            if(Plain(def)&&def.Operands[1] is MemoryOperand{Base:null,Index:null,Scale:0,Addend:>0,ValueSize:8} load)return resolve((ulong)load.Addend);
            // A copy is followed with the copy row as the new read point.
            if(Plain(def)&&def.Operands[1] is LocalVariable copy)return Resolve(copy,def,null,seen);
            // A phi needs one incoming operand per recorded predecessor, and those predecessors
            // must be distinct and match the block's predecessors exactly.
            if(def.OpCode!=OpCode.Phi||def.PhiPredecessors is not{Count:>0}predecessors||def.Operands.Count-1!=predecessors.Count)return null;
            var block=graph.FindBlockByInstruction(def)!;
            if(predecessors.Count!=block.Predecessors.Count||predecessors.Distinct().Count()!=predecessors.Count||!block.Predecessors.All(predecessors.Contains))return null;
            TypeAnalysisContext? merged=null;
            for(var i=0;i<predecessors.Count;i++)
            {
                if(!block.Predecessors.Contains(predecessors[i])||def.Operands[i+1] is not LocalVariable incoming)return null;
                // Each incoming value is resolved at the end of its predecessor with a copy of
                // seen, so two branches may share a local. All must give the same class object;
                // otherwise the result is null.
                var type=Resolve(incoming,null,predecessors[i],new HashSet<LocalVariable>(seen));if(type is null||merged is not null&&!ReferenceEquals(type,merged))return null;merged=type;
            }
            return merged;
        }
        return Resolve(local,use,null,new());
    }
    /// <summary>
    /// Accepts a non-generic value type that has a definition, is not a wrapped or generic-instance
    /// form, and has no overridden attributes, base type or fields, with every field backed by
    /// data. Its computed inline size must equal size, for example 12 for the producer's return or
    /// 16 for the buffer types.
    /// </summary>
    static bool Type(TypeAnalysisContext type,int size)=>type is{Definition:not null,IsValueType:true}&&!GenericInstantiation.HasAnyGenericParameters(type)&&type is not WrappedTypeAnalysisContext&&type is not GenericInstanceTypeAnalysisContext&&
        type.OverrideAttributes is null&&type.OverrideBaseType is null&&type.Fields.All(f=>f is{BackingData:not null,OverrideAttributes:null,OverrideFieldType:null,OverrideOffset:null})&&
        GenericFieldLayout.TryGetInlineSizeAndAlignment(type,8,0,false,out var inline,out _)&&inline==size;
    /// <summary>
    /// Returns the only method registered at pointer when it is a plain, non-generic, non-abstract,
    /// non-P/Invoke definition whose pointers match and whose owner type and parameters carry no
    /// overrides; otherwise returns null.
    /// </summary>
    static MethodAnalysisContext? Original(MethodAnalysisContext method,ulong pointer)
    {
        // Several methods sharing the address also give null.
        if(!method.AppContext.MethodsByAddress.TryGetValue(pointer,out var matches)||matches is not[var original])return null;
        if(original.Definition is null||original.Definition.MethodPointer!=pointer||original.UnderlyingPointer!=pointer||original.OverrideAttributes is not null||
            original.OverrideImplAttributes is not null||original.OverrideReturnType is not null||original is ConcreteGenericMethodAnalysisContext||original.GenericParameters.Count!=0||
            original.IsAbstract||original.Definition.parameterCount!=original.Parameters.Count||(original.DefaultAttributes&System.Reflection.MethodAttributes.PinvokeImpl)!=0||
            original.DeclaringType is not{Definition:not null,OverrideAttributes:null,OverrideBaseType:null}owner||owner is WrappedTypeAnalysisContext or GenericInstanceTypeAnalysisContext||
            GenericInstantiation.HasAnyGenericParameters(owner)||
            !original.Parameters.All(p=>p.Definition is not null&&p.OverrideAttributes is null&&p.OverrideParameterType is null))return null;
        return original;
    }
    /// <summary>
    /// A Move with exactly two operands and no numeric conversion or width extension, that is, a
    /// bare copy.
    /// </summary>
    static bool Plain(Instruction r)=>r is{OpCode:OpCode.Move}&&r.Operands is[_,_]&&r.NumericConversion is null&&r.WidthExtension is null;
    /// <summary>
    /// A direct call with a 64-bit near target.
    /// </summary>
    static bool Call(NativeInstruction n)=>n.FlowControl==FlowControl.Call&&n.Op0Kind==OpKind.NearBranch64;
    /// <summary>
    /// Rejects invalid encodings, lock or repeat prefixes and segment overrides.
    /// </summary>
    static bool Ordinary(NativeInstruction n)=>!n.IsInvalid&&!n.HasLockPrefix&&!n.HasRepPrefix&&!n.HasRepnePrefix&&n.SegmentPrefix==Register.None;
    /// <summary>
    /// Conditional writes count as writes.
    /// </summary>
    static bool IsWrite(OpAccess a)=>a is OpAccess.Write or OpAccess.ReadWrite or OpAccess.CondWrite or OpAccess.ReadCondWrite;
    /// <summary>
    /// The Windows x64 nonvolatile general registers, apart from RSP.
    /// </summary>
    static bool Preserved(Register r)=>r is Register.RBX or Register.RDI or Register.RBP or Register.RSI or
        Register.R12 or Register.R13 or Register.R14 or Register.R15;
    /// <summary>
    /// lea reg,[rsp+disp] with no index register.
    /// </summary>
    static bool Lea(NativeInstruction n,Register r)=>n.Mnemonic==Mnemonic.Lea&&n.Op0Kind==OpKind.Register&&n.Op0Register==r&&
        n.Op1Kind==OpKind.Memory&&n.MemoryBase==Register.RSP&&n.MemoryIndex==Register.None;
    static bool Zero(NativeInstruction n,Register r)=>n.Mnemonic==Mnemonic.Xor&&n.Op0Kind==OpKind.Register&&n.Op1Kind==OpKind.Register&&
        n.Op0Register==r&&n.Op1Register==r;
    /// <summary>
    /// Loads accept any base without an index, while Store requires RSP.
    /// </summary>
    static bool Load(NativeInstruction n,int width)=>n.Op0Kind==OpKind.Register&&n.Op1Kind==OpKind.Memory&&n.MemoryBase!=Register.None&&
        n.MemoryIndex==Register.None&&n.MemorySize.GetSize()==width;
    static bool Store(NativeInstruction n,int width)=>n.Op0Kind==OpKind.Memory&&n.Op1Kind==OpKind.Register&&
        n.MemoryBase==Register.RSP&&n.MemoryIndex==Register.None&&n.MemorySize.GetSize()==width;
    /// <summary>
    /// Compares the half-open ranges [a,a+an) and [b,b+bn); for example, (0,12) and (12,12) do not
    /// overlap, because 12&lt;12 is false.
    /// </summary>
    static bool Overlap(long a,int an,long b,int bn)=>a<b+bn&&b<a+an;
    /// <summary>
    /// Indices into the native list, plus the RDX and R8 home displacements that TryMatch found.
    /// </summary>
    internal sealed record Shape(int Producer,int TailRead,int HeadRead,int Setup,int Consumer,int StaticRead,long FirstHome,long SecondHome);
    /// <summary>
    /// Indices used by RewriteInputs, where Start is the base of its fixed offsets.
    /// </summary>
    internal sealed record InputShape(int Start,int SavedParameter,int Consumer);
}
