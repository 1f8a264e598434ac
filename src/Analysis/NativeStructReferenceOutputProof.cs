/*
 * Accepts a void native call as a struct instance method that writes a managed reference through
 * one of its two by-ref parameters. TryGet cross-checks each ISIL row against the native x64
 * instruction at the same address: the call target, the metadata load into r9, the three
 * rsp-relative lea arguments, their slot overlap, the output slot's single initializer and every
 * read of that slot. Before each stage it sets reason, so a false result names the stage that
 * stopped it. OriginalEntry, SharesArguments and SameLayout test whether a generic method's entry
 * pointer is the one the runtime variant with matching arguments and field layout would use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

static class NativeStructReferenceOutputProof
{
    /// <summary>
    /// parameter picks which of the two by-ref parameters is the output, and only 0 or 1 is
    /// accepted. On success, element is that parameter's element type.
    /// </summary>
    internal static bool TryGet(
        ISILControlFlowGraph graph,
        IReadOnlyDictionary<(Instruction, int),int> widths,
        IReadOnlyDictionary<ulong,Iced.Intel.Instruction> native,
        Instruction call,
        int parameter,
        Func<ulong,MethodAnalysisContext?> metadataAt,
        Func<ulong,ConcreteGenericMethodAnalysisContext, bool> registered,
        out TypeAnalysisContext element,
        out string reason,
        Func<ulong,Register,bool>? unread = null)
    {
        // An out parameter must be assigned on every return path, so it is set before the first
        // early exit.
        element = null!;
        reason = "struct-output-signature";
        // The call must hold exactly the method and four register operands, with no conversion or
        // extension, and its return buffer must not already be recovered.
        if (parameter is not (0 or 1) || call.OpCode != OpCode.CallVoid || call.Operands.Count != 5 || call.NumericConversion != null || call.WidthExtension != null || call.ReturnBufferRecovered) return false;
        if (call.Operands[0] is not ConcreteGenericMethodAnalysisContext named || !Names(call.Operands[1],"rcx") || !Names(call.Operands[2],"rdx") || !Names(call.Operands[3],"r8") || !Names(call.Operands[4],"r9")) return false;
        reason = "struct-output-native-call";
        // The call must be a direct near call with a nonzero target, and that target is later
        // passed to registered.
        if (!native.TryGetValue(call.Address,out var nativeCall) || !NativeByRefMethodInfoProof.Ordinary(nativeCall) || nativeCall.Mnemonic != Mnemonic.Call || nativeCall.OpCount != 1 || nativeCall.Op0Kind != OpKind.NearBranch64 || nativeCall.NearBranchTarget == 0) return false;
        var rows=graph.Instructions;
        // Maps each local that exactly one row writes to that row. A local written twice is
        // dropped entirely, so each operand lookup below finds a unique definition or fails.
        var singles=rows.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single());
        var dom=DominatorInfo.ForDominanceQueries(graph);
        // Across blocks, ordering uses dominance. Inside one block it compares positions. If
        // either row has no block, the answer is false.
        bool Before(Instruction first,Instruction last){var a=graph.FindBlockByInstruction(first);var b=graph.FindBlockByInstruction(last);return a!=null&&b!=null&&(a!=b?dom.Dominates(a,b):a.Instructions.IndexOf(first)<a.Instructions.IndexOf(last));}
        reason="struct-output-metadata";
        // r9 must come from one plain move whose native form is an 8-byte RIP-relative load into
        // R9. The loaded address is resolved through metadataAt.
        if (!singles.TryGetValue((LocalVariable)call.Operands[4],out var metadata)||!Plain(metadata)||!native.TryGetValue(metadata.Address,out var metadataNative)||!NativeByRefMethodInfoProof.Ordinary(metadataNative)||metadataNative.Mnemonic!=Mnemonic.Mov||metadataNative.OpCount!=2||metadataNative.Op0Kind!=OpKind.Register||metadataNative.Op0Register!=Register.R9||metadataNative.Op1Kind!=OpKind.Memory||!metadataNative.IsIPRelativeMemoryOperand||metadataNative.MemorySize.GetSize()!=8) return false;
        if (metadata.Operands[1] is not ConcreteGenericMethodAnalysisContext namedMethod) return false;
        var method=metadataAt(metadataNative.IPRelativeMemoryAddress) as ConcreteGenericMethodAnalysisContext;
        // The resolved method must match both the named method and the call's base method. It must
        // be an instance method of a value type, return void, be closed and take two by-ref
        // parameters. The output parameter must point to a managed reference.
        if(method==null||!NativeByRefMethodInfoProof.SameMethod(namedMethod,method)||!ReferenceEquals(method.BaseMethodContext,named.BaseMethodContext)||method.IsStatic||method.DeclaringType is not { IsValueType:true }||method.Parameters.Count!=2||method.ReturnType.Type!=Il2CppTypeEnum.IL2CPP_TYPE_VOID||!NativeByRefMethodInfoProof.Closed(method)||method.Parameters[parameter].ParameterType is not ByRefTypeAnalysisContext output||!NativeByRefMethodInfoProof.ManagedReference(output.ElementType)||method.Parameters[1-parameter].ParameterType is not ByRefTypeAnalysisContext other) return false;
        reason="struct-output-registration";
        if(!registered(nativeCall.NearBranchTarget,method))return false;
        reason="struct-output-metadata-freshness";
        // The metadata load must sit in the call's block, come before the call, and leave R9
        // unchanged up to the call.
        if(!Before(metadata,call)||!ReferenceEquals(graph.FindBlockByInstruction(metadata),graph.FindBlockByInstruction(call))||!NativeAggregateLaneRecovery.FreshNativeRegister(native,metadata.Address,call.Address,Register.R9,null,false))return false;
        // The struct's width sizes the this slot, and the other parameter's element width sizes
        // its slot. A zero result means no inline size was found.
        var width=InlineWidth(method.DeclaringType!);var valueWidth=InlineWidth(other.ElementType);if(width<=0||valueWidth<=0)
        {
            reason="struct-output-layout";
            return false;
        }
        reason="struct-output-addresses";
        // Operands 1 to 3 correspond to rcx, rdx and r8, which carry the this pointer and the two
        // by-ref arguments in order.
        var sources=new Instruction[3];var bases=new LocalVariable[3];var offsets=new long[3];var registers=new[]{Register.RCX,Register.RDX,Register.R8};
        for (int i=0;i<3;i++)
        {
            // Each argument must be a single lea of an rsp-based frame address, with no index,
            // into the matching register. It must sit in the call's block with that register
            // unchanged up to the call.
            if(!singles.TryGetValue((LocalVariable)call.Operands[i+1],out var lea)||!Plain(lea)||lea.Operands[1] is not AddressOfOperand{Value:LocalVariable frame} || !ValueTypeStackBufferRecovery.TryGetStackOffset(frame,out _)||!Before(lea,call)||!ReferenceEquals(graph.FindBlockByInstruction(lea),graph.FindBlockByInstruction(call))||!native.TryGetValue(lea.Address,out var leaNative)||!NativeByRefMethodInfoProof.Ordinary(leaNative)||leaNative.Mnemonic!=Mnemonic.Lea||leaNative.OpCount!=2||leaNative.Op0Kind!=OpKind.Register||leaNative.Op0Register!=registers[i]||leaNative.Op1Kind!=OpKind.Memory||leaNative.MemoryBase!=Register.RSP||leaNative.MemoryIndex!=Register.None||!NativeAggregateLaneRecovery.FreshNativeRegister(native,lea.Address,call.Address,registers[i],null,false))return false;
            sources[i]=lea;bases[i]=frame;offsets[i]=(long)leaNative.MemoryDisplacement64;
        }
        // The output lives in slot parameter+1 and is 8 bytes wide. For parameter=1, returnIndex
        // is 2 and the widths are {width, valueWidth, 8}.
        int returnIndex=parameter+1;var widths3=new[]{width,parameter==0?8:valueWidth,parameter==1?8:valueWidth};
        reason="struct-output-overlap";
        for(int i=0;i<3;i++)
        {
            // The upper bound keeps offset plus width within int. Two slots are rejected when
            // their ranges intersect. For example, offset 40 width 16 against offset 48 width 8
            // gives 48<56 and 40<56, so the slots overlap.
            if(offsets[i]<32||offsets[i]>int.MaxValue-widths3[i])return false;
            for(int j=0;j<i;j++)if(offsets[i]<offsets[j]+widths3[j]&&offsets[j]<offsets[i]+widths3[i])return false;
        }
        var returnBase=bases[returnIndex];var returnOffset=(ulong)offsets[returnIndex];
        reason="struct-output-initializer";
        // The frame local behind the output slot needs exactly one plain 8-byte store before the
        // call. That store must natively write frame memory at the output offset and be the only
        // reference initializer there.
        if(!singles.TryGetValue(returnBase,out var initializer)||!Plain(initializer)||!Before(initializer,call)||widths.GetValueOrDefault((initializer,0)) is not 8||!native.TryGetValue(initializer.Address,out var initializerNative)||!NativeByRefMethodInfoProof.FrameMemory(initializerNative,0,returnOffset)||!NativeByRefMethodInfoProof.SoleReferenceFrameInitializer(native,initializer.Address,returnOffset))return false;
        reason="struct-output-alias";
        // PointerUsesAreSafe checks every use of the output pointer local, using the output
        // register and parameter+3.
        if(!NativeByRefMethodInfoProof.PointerUsesAreSafe((LocalVariable)call.Operands[returnIndex+1],call,rows,native,unread,parameter+3,registers[returnIndex]))return false;
        reason="struct-output-read";
        // Any row, other than the initializer and the lea, that reads the output slot must be a
        // plain 8-byte load into a local after the initializer. Its native form must read frame
        // memory at the same offset, or the proof fails.
        foreach (var read in rows)
            if(!ReferenceEquals(read,initializer)&&!ReferenceEquals(read,sources[returnIndex])&&FrameReturnCopyRecovery.ReadsValue(read,returnBase)&&(!Plain(read)||read.Destination is not LocalVariable||!ReferenceEquals(read.Operands[1],returnBase)||!Before(initializer,read)||widths.GetValueOrDefault((read,1)) is not 8||!native.TryGetValue(read.Address,out var readNative)||!NativeByRefMethodInfoProof.FrameMemory(readNative,1,returnOffset)))return false;
        element=output.ElementType;reason="struct-output-accepted";return true;
    }

    /// <summary>
    /// Returns true only when at least one runtime variant shares the requested arguments. A
    /// sharing variant with a different pointer, a pointer equal to its adjustor thunk, or a
    /// different layout returns false at once. Variants that do not share arguments are skipped.
    /// </summary>
    internal static bool OriginalEntry(ConcreteGenericMethodAnalysisContext named,ulong pointer)
    {
        if(pointer==0||!Original(named))return false;
        var method=named.MethodRef;
        // The requested method reference must carry no variant or thunk pointer and no method
        // generic parameters, and it must sit on a generic instance type with known concrete
        // variants.
        if(method==null||method.GenericVariantPtr!=0||method.AdjustorThunkPtr!=0||named.MethodGenericParameters.Count!=0||method.MethodGenericParams.Length!=0||named.DeclaringType is not GenericInstanceTypeAnalysisContext requestedType||!named.AppContext.Binary.ConcreteGenericMethods.TryGetValue(method.BaseMethod,out var variants))return false;
        bool proven=false;
        foreach(var runtimeVariant in variants)
        {
            var variant=named.AppContext.ResolveContextForMethod(runtimeVariant);
            if(variant==null||!Original(variant)||variant.MethodGenericParameters.Count!=0||variant.DeclaringType is not GenericInstanceTypeAnalysisContext canonicalType)continue;
            // The runtime tags for each type argument are compared alongside the analysis
            // contexts, because the array case below depends on them.
            var canonicalTags=runtimeVariant.TypeGenericParams.Select(t=>t.Type).ToArray();
            var requestedTags=method.TypeGenericParams.Select(t=>t.Type).ToArray();
            if(!SharesArguments(named.TypeGenericParameters,variant.TypeGenericParameters,requestedTags,canonicalTags,named.AppContext.SystemTypes.SystemObjectType))continue;
            if(runtimeVariant.GenericVariantPtr!=pointer||runtimeVariant.AdjustorThunkPtr==pointer||!SameLayout(requestedType,canonicalType))return false;
            proven=true;
        }
        return proven;
    }

    /// <summary>
    /// Argument lists must be nonempty and of equal length. Array arguments are decided here, and
    /// every other argument is passed one by one to SharesOnlyReferenceArguments.
    /// </summary>
    internal static bool SharesArguments(IReadOnlyList<TypeAnalysisContext> requested,IReadOnlyList<TypeAnalysisContext> canonical,IReadOnlyList<Il2CppTypeEnum> requestedTags,IReadOnlyList<Il2CppTypeEnum> canonicalTags,TypeAnalysisContext objectType)
    {
        if(requested.Count==0||requested.Count!=canonical.Count||requested.Count!=requestedTags.Count||canonical.Count!=canonicalTags.Count)return false;
        for(int i=0;i<requested.Count;i++)
        {
            if(requested[i] is SzArrayTypeAnalysisContext && requestedTags[i]==Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY)
            {
                if(requested[i].HasAnyGenericParameters()||requested[i].OverrideAttributes!=null||canonical[i].OverrideAttributes!=null)return false;
                // A requested array matches a canonical array of the same nominal type, or the
                // System.Object context tagged as object.
                if(!((canonicalTags[i]==Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY&&NativeByRefMethodInfoProof.SameNominalType(requested[i],canonical[i]))||(ReferenceEquals(canonical[i],objectType)&&canonicalTags[i]==Il2CppTypeEnum.IL2CPP_TYPE_OBJECT)))return false;
            }
            else if(!NativeByRefOutputPairRecovery.SharesOnlyReferenceArguments([requested[i]],[canonical[i]],[requestedTags[i]],[canonicalTags[i]],objectType))return false;
        }
        return true;
    }

    /// <summary>
    /// Both instances must share one generic definition and carry no attribute overrides before
    /// their computed layouts are compared.
    /// </summary>
    internal static bool SameLayout(GenericInstanceTypeAnalysisContext a,GenericInstanceTypeAnalysisContext b)
    {
        if(!ReferenceEquals(a.GenericType,b.GenericType)||a.OverrideAttributes!=null||b.OverrideAttributes!=null)return false;
        return SameLayout(GenericFieldLayout.Get(a),GenericFieldLayout.Get(b));
    }

    internal static bool SameLayout(GenericFieldLayout.ComputedLayout? x,GenericFieldLayout.ComputedLayout? y)
    {
        // Layouts match only with known widths, equal instance size, equal field counts, and each
        // field pair sharing a definition with no overrides, equal offset and equal positive size.
        // Zip covers every field because the counts are checked equal first.
        return x!=null&&!x.WidthsAreStoodIn&&y!=null&&!y.WidthsAreStoodIn&&x.InstanceSize==y.InstanceSize&&x.Fields.Length==y.Fields.Length&&x.Fields.Zip(y.Fields,(p,q)=>ReferenceEquals(p.DefinitionField,q.DefinitionField)&&p.DefinitionField.BackingData!=null&&p.DefinitionField.OverrideFieldType==null&&p.DefinitionField.OverrideAttributes==null&&p.DefinitionField.OverrideOffset==null&&p.Offset==q.Offset&&p.Size>0&&p.Size==q.Size).All(v=>v);
    }

    /// <summary>
    /// A method counts as original when neither it nor its base method has a return, attribute or
    /// parameter type override.
    /// </summary>
    private static bool Original(ConcreteGenericMethodAnalysisContext method)=>method.OverrideReturnType==null&&method.BaseMethodContext.OverrideAttributes==null&&method.BaseMethodContext.OverrideReturnType==null&&method.Parameters.All(p=>p.OverrideParameterType==null)&&method.BaseMethodContext.Parameters.All(p=>p.OverrideParameterType==null);
    /// <summary>
    /// A managed reference occupies 8 bytes. Other types use TryGetInlineSizeAndAlignment, and 0
    /// means no size was obtained.
    /// </summary>
    private static int InlineWidth(TypeAnalysisContext type)=>NativeByRefMethodInfoProof.ManagedReference(type)?8:GenericFieldLayout.TryGetInlineSizeAndAlignment(type,8,0,false,out var size,out _)?size:0;
    /// <summary>
    /// A plain row is a two-operand Move with no numeric conversion or width extension.
    /// </summary>
    private static bool Plain(Instruction row)=>row.OpCode==OpCode.Move&&row.Operands.Count==2&&row.NumericConversion==null&&row.WidthExtension==null;
    /// <summary>
    /// Matches a local bound to a register with exactly this name.
    /// </summary>
    private static bool Names(object? value,string name)=>value is LocalVariable{Register:{Name:var actual}}&&actual==name;
}
