/*
 * Recovers scalar values that 64-bit x86 code stores into a stack slot and then passes by address
 * to a direct call, so the call can take a typed local instead of the address. Prepare first picks
 * void calls to concrete generic instance methods whose one generic-typed parameter it can check
 * against the callee's native body. Capture then runs memory SSA over frame slots to find the
 * single Move that defines the slot each call reads, and inserts a copy of that value into a new
 * local right after it. Apply later checks each binding against the parameter type and rewrites
 * the call operands. Dispose releases the graph retention and turns each unpublished copy into a
 * Nop, so Apply must run before Dispose.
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
using LibCpp2IL;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal sealed class MemoryScalarRecovery : IDisposable
{
    /// <summary>
    /// Maps a call row to the concrete generic callee resolved from its metadata operand; Apply
    /// restores this callee into operand 0 when it publishes a binding.
    /// </summary>
    private readonly Dictionary<Instruction, MethodAnalysisContext> inputs;
    private readonly ISILControlFlowGraph graph;
    /// <summary>
    /// Bindings produced by Capture; their Capture rows are already inserted into the graph.
    /// </summary>
    private readonly List<Binding> bindings;
    /// <summary>
    /// Bindings whose call operands Apply has rewritten; Dispose keeps their copies and neutralizes
    /// the rest.
    /// </summary>
    private readonly HashSet<Binding> published = [];
    /// <summary>
    /// Handle from RetainForRecovery over every inserted copy row, released once in Dispose.
    /// </summary>
    private readonly IDisposable retention;
    private bool disposed;
    /// <summary>
    /// An empty inputs map is allowed; with no inputs, Apply never restores a callee into operand
    /// 0.
    /// </summary>
    internal MemoryScalarRecovery(ISILControlFlowGraph graph,List<Binding> bindings,Dictionary<Instruction,MethodAnalysisContext>? inputs=null)
    { this.graph=graph;this.bindings=bindings;this.inputs=inputs??[];retention=graph.RetainForRecovery(bindings.Select(b=>b.Capture));}

    internal static MemoryScalarRecovery? Prepare(MethodAnalysisContext method)
    {
        // Only 64-bit PE binaries on the x86 instruction set are handled, because the later native
        // checks read x64 registers and calling conventions.
        if(!method.AppContext.ValueModel.HasFlag(ValueModelMode.Scalar)||method.ControlFlowGraph is not {} graph||
            method.AppContext.Binary is not LibCpp2IL.PE.PE{is32Bit:false}||method.AppContext.InstructionSet is not X86InstructionSet)return null;
        // Built lazily inside the predicate, so methods whose calls all fail the cheap checks
        // never disassemble their native body.
        Dictionary<ulong,Iced.Intel.Instruction>? native=null;
        var inputs=CaptureInputContracts(method);
        // With no proven input contracts nothing can match, but a recovery is still returned so
        // the caller can call Apply and Dispose the same way.
        if(inputs.Count==0)return new MemoryScalarRecovery(graph,[],inputs);
        var captures=Capture(graph,method.FrameAccessWidths,(lea,store,call,position,width)=>
        {
            // Only direct calls, whose first operand is still a raw ulong target, can be compared
            // with native code.
            if(call.Operands[0] is not ulong)return false;
            // The && order matters: native is assigned by the NativeInput term before
            // FreshOutgoingInput dereferences it. Only the second argument qualifies, and the
            // store width must equal the byte size of the callee's parameter type.
            return position==1&&inputs.TryGetValue(call,out var callee)&&Size(callee.Parameters[0].DefaultParameterType.Type)==width&&
                NativeInput(native??=X86Utils.Iterate(method).GroupBy(n=>n.IP).ToDictionary(g=>g.Key,g=>g.First()),lea,store,call,position,width)&&
                FreshOutgoingInput(native,lea.Address,width,UnusedIncomingHomeStart(method));
        });
        // The new locals are registered with the method even before Apply, since their copy rows
        // are already in the graph.
        foreach(var binding in captures)method.Locals.Add(binding.Value);
        return new(graph,captures,inputs);
    }

    /// <summary>
    /// The native predicate receives lea, defining store, call, argument position and width, and
    /// can veto a candidate the SSA pass accepted.
    /// </summary>
    internal static List<Binding> Capture(ISILControlFlowGraph graph,IReadOnlyDictionary<(Instruction Row,int Position),int> widths,
        Func<Instruction,Instruction,Instruction,int,int,bool> native)
    {
        // Only locals with exactly one defining row are followed, so a chain through a reassigned
        // local is never trusted.
        var definitions=graph.Instructions.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!)
            .Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single());
        var memory=new MemoryStorage("scalar-frame");
        // Copied into a mutable dictionary because synthetic reads are prepended to the call rows'
        // effect lists below.
        var effects=MemoryValueModel.CaptureEffects(graph,widths,memory).ToDictionary(p=>p.Key,p=>p.Value);
        // Slot is the index of a synthetic read within the call's effect list; SSA reads are
        // looked up by (call, slot).
        var candidates=new List<(Instruction Call,int Position,Instruction Lea,int Slot,int Width)>();
        foreach(var row in graph.Instructions)
        {
            if((row.OpCode is OpCode.Call or OpCode.CallVoid)&&row.Operands[0] is ulong)
            {
                // For Call, operand 1 holds the destination, so arguments start at 2; CallVoid
                // arguments start at 1.
                var start=row.OpCode==OpCode.Call?2:1;
                foreach(var position in new[]{0,1})
                {
                    if(row.Operands.Count<=start+position)continue;
                    // The argument must trace back, through plain moves only, to an address-of a
                    // frame local with a known offset.
                    var lea=ResolveAddressSource(row.Operands[start+position],definitions);
                    if(lea==null||lea.Operands[1] is not AddressOfOperand{Value:LocalVariable slot}||
                        !MemoryValueModel.TryGetFrameOffset(slot,out var offset))continue;
                    var list=effects.GetValueOrDefault(row,[]).ToList();
                    // Four reads are about to be inserted at the front of this call's list, so
                    // candidates already recorded for the call move up by four. Example: position
                    // 0 gets slots 0-3; handling position 1 shifts those to 4-7 and gives position
                    // 1 slots 0-3.
                    for(var i=0;i<candidates.Count;i++)if(ReferenceEquals(candidates[i].Call,row))
                        candidates[i]=candidates[i] with{Slot=candidates[i].Slot+4};
                    // Inserting widths 1,2,4,8 each at index 0 leaves the list ordered 8,4,2,1,
                    // which matches the slot indexes assigned below.
                    foreach(var width in new[]{1,2,4,8})list.Insert(0,new MemoryEffect(
                        MemoryEffectKind.Read,new MemoryLocation(memory,offset,width)));
                    effects[row]=list;
                    foreach(var(width,slotIndex)in new[]{8,4,2,1}.Select((w,i)=>(w,i)))
                        candidates.Add((row,position,lea,slotIndex,width));
                }
            }
        }
        var ssa=MemorySsa.Build(graph,effects);
        // Any SSA construction failure drops all candidates rather than keeping a partial result.
        if(ssa.Failure!=null)return[];
        var bindings=new List<Binding>();
        foreach(var(call,position,lea,slot,width) in candidates)
        {
            // A candidate is kept only if its read is served by exactly one definition at the same
            // location, and that definition is a two-operand Move accepted by the native predicate
            // and found in a block.
            if(!ssa.Reads.TryGetValue((call,slot),out var read)||read.Slices is not {Count:1}slice||
                slice[0].Definition.Location!=read.Location||slice[0].Definition.Producer is not {} definition||
                definition.OpCode!=OpCode.Move||definition.Operands is not {Count:2}||
                !native(lea,definition,call,position,width)||graph.FindBlockByInstruction(definition) is not {} block)continue;
            var capture=new LocalVariable("memoryScalar",new Cpp2IL.Core.ISIL.Register(null,$"memory_scalar_{bindings.Count}"));
            // The copy takes the Move's stored value and address; PreservesReadTiming marks that
            // it reads the value at the store, not at the call.
            var instruction=new Instruction(definition.Index,OpCode.Move,capture,slice[0].Definition.Value)
            {Address=definition.Address,PreservesReadTiming=true};
            // Inserted directly after the defining store, so the copy sees the same source value
            // even if later rows change it.
            block.Instructions.Insert(block.Instructions.IndexOf(definition)+1,instruction);
            bindings.Add(new(call,position,definition,instruction,capture,width,(ulong)call.Operands[0]));
        }
        return bindings;
    }

    /// <summary>
    /// Only position 1 gets a type; position 0 bindings get null and are skipped by Apply.
    /// </summary>
    internal bool Apply(MethodAnalysisContext method)=>Apply(binding=>binding.NativePosition==1?InputType(method,binding):null,method.FrameAccessWidths);
    /// <summary>
    /// Returns true if at least one binding was published on this pass; published bindings are
    /// skipped on later calls.
    /// </summary>
    internal bool Apply(Func<Binding,TypeAnalysisContext?> contract,IReadOnlyDictionary<(Instruction Row,int Position),int> widths)
    {
        var changed=false;
        foreach(var binding in bindings)
        {
            if(published.Contains(binding))continue;
            var type=contract(binding);
            // Rechecks the width and the shape of the copy, and that the call is still in the
            // graph, because other passes may have changed them since Capture.
            if(type==null||Size(type.Type)!=binding.Width||!IsScalarSnapshot(binding.Capture,type.Type)||!graph.Instructions.Contains(binding.Call))continue;
            var start=binding.Call.OpCode==OpCode.Call?2:1;
            if(binding.Call.OpCode is not (OpCode.Call or OpCode.CallVoid)||binding.Call.Operands.Count<=start+binding.NativePosition)continue;
            binding.Value.Type=type;
            // The call's raw pointer operand is replaced by the resolved callee so later stages
            // see a method context instead of an address.
            if(binding.NativePosition==1&&inputs.TryGetValue(binding.Call,out var original))
                binding.Call.Operands[0]=original;
            // Position 1 passes the value itself; position 0 still passes an address, now of the
            // typed local.
            binding.Call.Operands[start+binding.NativePosition]=binding.NativePosition!=0?binding.Value:new AddressOfOperand(binding.Value);
            published.Add(binding);
            changed=true;
        }
        return changed;
    }
    private static Dictionary<Instruction,MethodAnalysisContext> CaptureInputContracts(MethodAnalysisContext method)
    {
        // Same single-definition rule as in Capture.
        var graph=method.ControlFlowGraph!;var definitions=graph.Instructions.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single());
        // Follows plain moves without conversion or width extension; the set stops the walk on a
        // cycle.
        object? Follow(object? value){var sources=new HashSet<LocalVariable>();while(value is LocalVariable local&&sources.Add(local)&&definitions.TryGetValue(local,out var row)&&
            row.OpCode==OpCode.Move&&row.Operands is {Count:2}&&row.NumericConversion is null&&row.WidthExtension is null)value=row.Operands[1];return value;}
        var result=new Dictionary<Instruction,MethodAnalysisContext>();
        // Selects void direct calls with four operands whose last operand traces to a constant
        // metadata slot. That slot must resolve to a fully instantiated instance method on a
        // generic reference type, with one parameter typed by a class type variable, no overrides,
        // a known scalar size, and a native body that ProveInputBoundary accepts.
        foreach(var row in graph.Instructions)if(row.OpCode==OpCode.CallVoid&&row.Operands is {Count:4}&&row.Operands[0] is ulong pointer&&Follow(row.Operands[3]) is MemoryOperand
            {IsConstant:true}metadata&&MetadataResolver.ResolveMethodMetadataSlot(method,(ulong)metadata.Addend) is ConcreteGenericMethodAnalysisContext target&&
            target.MethodRef!=null&&!target.IsPartialInstantiation&&!target.IsStatic&&target.IsVoid&&target.Parameters.Count==1&&target.BaseMethodContext.Definition?.parameterCount==1&&
            target.DeclaringType is GenericInstanceTypeAnalysisContext{IsValueType:false}&&
            target.BaseMethodContext.Parameters[0].DefaultParameterType.Type==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VAR&&
            target.OverrideAttributes==null&&target.OverrideReturnType==null&&
            target.OverrideImplAttributes==null&&target.Parameters.All(p=>p.OverrideAttributes==null&&p.OverrideParameterType==null)&&Size(target.Parameters[0].DefaultParameterType.Type)>0&&
            ProveInputBoundary(method,target,pointer))result[row]=target;
        return result;
    }
    private TypeAnalysisContext? InputType(MethodAnalysisContext caller,Binding binding)
    {
        // Re-validates the registration and the call target at Apply time, since operand 0 or
        // override data may have changed after Prepare.
        if(!inputs.TryGetValue(binding.Call,out var original)||original is not ConcreteGenericMethodAnalysisContext target||
            target.MethodRef is not {}method||
            !caller.AppContext.Binary.ConcreteGenericMethods.TryGetValue(method.BaseMethod,out var registered)||!RegisteredInput(method,binding.Target,registered)||
            !SameInputTarget(binding.Call.Operands[0],original,binding.Target)||original.OverrideAttributes!=null||original.OverrideReturnType!=null||
            original.Parameters[0].OverrideParameterType!=null||original.Parameters[0].OverrideAttributes is not null)return null;
        var type=original.Parameters[0].DefaultParameterType;
        // When another pass has turned the copy into a comparison, that comparison is accepted
        // only as a boolean snapshot.
        if(binding.Capture.OpCode!=OpCode.Move)return IsScalarSnapshot(binding.Capture,type.Type)?type:null;
        // An integer literal is converted to the parameter's kind in place, for example int 1
        // becomes true for a boolean parameter.
        var source=binding.Capture.Operands![1];if(TryScalarLiteral(source,type.Type,out var value)){binding.Capture.Operands[1]=value!;return type;}
        // A non-literal source is accepted only for boolean parameters and only when it is one of
        // the named flag registers.
        return source is LocalVariable flags&&type.Type==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN&&flags.Register.Name is "ZF" or "CF" or "SF" or "OF" or "PF"?type:null;
    }
    /// <summary>
    /// Accepts a plain two-operand Move of any kind, or a three-operand comparison when the target
    /// kind is boolean.
    /// </summary>
    internal static bool IsScalarSnapshot(Instruction capture,LibCpp2IL.BinaryStructures.Il2CppTypeEnum kind)=>
        (capture.OpCode==OpCode.Move&&capture.Operands is {Count:2})||(kind==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN&&capture.Operands is {Count:3}&&
            capture.OpCode is OpCode.CheckEquals or OpCode.CheckNotEquals or OpCode.CheckGreaterThan or OpCode.CheckGreaterOrEqual or OpCode.CheckLessThan or OpCode.CheckLessOrEqual);

    internal static bool TryScalarLiteral(object? source,LibCpp2IL.BinaryStructures.Il2CppTypeEnum kind,out object? literal)
    {
        literal=null;ulong value;
        // A negative int is widened through uint, so -1 becomes 0xFFFFFFFF; a negative long is
        // rejected.
        if(source is int i)value=unchecked((uint)i);
        else if(source is uint u)value=u;
        else if(source is long l&&l>=0)value=(ulong)l;
        else if(source is ulong q)value=q;else return false;
        // Boolean takes only 0 or 1; R4 reinterprets the low 32 bits as float bits. Every other
        // kind yields no literal and returns false.
        if(kind==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN&&value<=1)literal=value!=0;
        else if(kind==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4&&value<=uint.MaxValue)literal=BitConverter.Int32BitsToSingle((int)(uint)value);
        return literal!=null;
    }
    /// <summary>
    /// Requires the slot to pass NativePrivateScalarFrame.Contains. It also requires that no
    /// instruction before the lea (by address) pushes RSP, or copies an RSP- or RBP-based address
    /// or the RSP/RBP register itself into a register other than RSP/RBP.
    /// </summary>
    internal static bool FreshOutgoingInput(IReadOnlyDictionary<ulong,Iced.Intel.Instruction> native,ulong leaAddress,int width=4,
        int unusedIncomingHomeStart=40)
        =>NativePrivateScalarFrame.Contains(native,leaAddress,width,unusedIncomingHomeStart)&&!native.Values.Any(n=>n.IP<leaAddress&&
            (n.Code==Code.Push_r64&&n.Op0Register==Register.RSP||n.Op0Register is not (Register.RSP or Register.RBP)&&
            (n.Mnemonic==Mnemonic.Lea&&n.MemoryBase is Register.RSP or Register.RBP||Enumerable.Range(1,Math.Max(0,n.OpCount-1)).Any(i=>n.GetOpKind(i)==OpKind.Register&&n.GetOpRegister(i) is Register.RSP or Register.RBP))));
    /// <summary>
    /// Matches an instance virtual method with one declared parameter, a void return, a single bool
    /// parameter and no overrides.
    /// </summary>
    internal static bool OriginalBooleanVirtual(MethodAnalysisContext? method)=>method is
    {
        Definition.parameterCount:1,OverrideAttributes:null,OverrideReturnType:null,OverrideImplAttributes:null,
        IsStatic:false,IsVirtual:true,DefaultReturnType.Type:LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID,
        Parameters:[{OverrideParameterType:null,OverrideAttributes:null,DefaultParameterType.Type:LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN}]
    };

    /// <summary>
    /// Returns the vtable displacement of an indirect call through RAX only when it ends a fixed
    /// four-instruction sequence; otherwise null.
    /// </summary>
    internal static long? NativeBooleanVirtualSlot(IReadOnlyList<Iced.Intel.Instruction> body,int index)
    {
        if(index<3||index>=body.Count)return null;
        var call=body[index];
        if(call.Code!=Code.Call_rm64||call.Op0Kind!=OpKind.Memory||call.MemoryBase!=Register.RAX||call.MemoryIndex!=Register.None)return null;
        // The sequence is mov rax,[rcx]; mov dl,imm8 with value 0 or 1; mov r8,[rax+d+8]; call
        // [rax+d]. For example, call [rax+0x40] needs r8 loaded from [rax+0x48].
        var loadClass=body[index-3];var loadArgument=body[index-2];var loadSlot=body[index-1];
        // A branch landing after the first load and at or before the call rejects the pattern,
        // because control could enter it partway through.
        if(loadClass.Code!=Code.Mov_r64_rm64||loadClass.Op0Register!=Register.RAX||loadClass.Op1Kind!=OpKind.Memory||
            loadClass.MemoryBase!=Register.RCX||loadClass.MemoryIndex!=Register.None||loadClass.MemoryDisplacement64!=0||
            loadArgument.Code!=Code.Mov_r8_imm8||loadArgument.Op0Register!=Register.DL||loadArgument.Immediate8>1||
            loadSlot.Code!=Code.Mov_r64_rm64||loadSlot.Op0Register!=Register.R8||loadSlot.Op1Kind!=OpKind.Memory||
            loadSlot.MemoryBase!=Register.RAX||loadSlot.MemoryIndex!=Register.None||loadSlot.MemoryDisplacement64!=call.MemoryDisplacement64+8||
            body.Any(r=>r.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch&&r.NearBranchTarget>loadClass.IP&&r.NearBranchTarget<=call.IP))return null;
        return (long)call.MemoryDisplacement64;
    }

    /// <summary>
    /// Returns 24 only for a parameterless instance method that returns void and has no overrides,
    /// and 40 otherwise; the value is passed on to NativePrivateScalarFrame.Contains.
    /// </summary>
    internal static int UnusedIncomingHomeStart(MethodAnalysisContext? method)
        =>method is{Definition.parameterCount:0,IsStatic:false,OverrideAttributes:null,OverrideReturnType:null,
            OverrideImplAttributes:null,DefaultReturnType.Type:LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_VOID,Parameters:{Count:0}}
        ?24:40;

    /// <summary>
    /// A raw operand must equal the pointer; a resolved operand must share the MethodSpec or, for a
    /// plain method, the base definition.
    /// </summary>
    internal static bool SameInputTarget(object? operand,MethodAnalysisContext original,ulong pointer)=>operand is ulong raw?raw==pointer:
        original is ConcreteGenericMethodAnalysisContext{MethodRef:{} callee}concrete&&
        (operand is ConcreteGenericMethodAnalysisContext{MethodRef:{} caller}?callee.MethodSpec==caller.MethodSpec:
        operand is MethodAnalysisContext{Definition:{} def}&&def==concrete.BaseMethodContext.Definition);

    /// <summary>
    /// An exact registration match is tried first.
    /// </summary>
    internal static bool RegisteredInput(Cpp2IlMethodRef captured,ulong pointer,IReadOnlyList<Cpp2IlMethodRef> registrations)
    {
        if(ExactGenericMethodRegistration.Matches(captured,pointer,registrations))return true;
        // Otherwise the captured ref must carry no pointers, and there must be exactly one
        // registration with the same base method whose generic variant pointer is this non-zero
        // pointer and whose adjustor thunk pointer is not.
        return captured.GenericVariantPtr==0&&captured.AdjustorThunkPtr==0&&pointer!=0&&registrations is{Count:1}&&registrations[0] is var registered&&
            ReferenceEquals(registered.BaseMethod,captured.BaseMethod)&&registered.GenericVariantPtr==pointer&&registered.AdjustorThunkPtr!=pointer;
    }

    private static bool ProveInputBoundary(MethodAnalysisContext caller,ConcreteGenericMethodAnalysisContext target,ulong pointer)
    {
        // The call pointer must belong to a registered instantiation of the callee before its
        // native body is examined.
        if(target.MethodRef is not {} captured||!caller.AppContext.Binary.ConcreteGenericMethods.TryGetValue(captured.BaseMethod,out var registered)||
            !RegisteredInput(captured,pointer,registered))return false;
        var type=target.Parameters[0].DefaultParameterType;
        var version=caller.AppContext.MetadataVersion;
        // Requires the parameter's raw type to be a value type with the high bit of Bits set, no
        // method generic parameters, exactly one RGCTX data offset among 0-511 for this metadata
        // version, and known layout offsets and RGCTX entries.
        if(type.Definition?.RawType is not {ValueType:1u,Bits:var boxed}||(boxed&0x8000_0000u)==0||
            target.BaseMethodContext.GenericParameters.Count!=0||
            Enumerable.Range(0,512).Where(i=>Il2CppClassUsefulOffsets.IsRGCTXDataPtr((uint)i,version)).ToArray() is not [var rgctxIndex]||
            Il2CppClassUsefulOffsets.UsefulOffsets.SingleOrDefault(o=>o.name=="byval_arg_flags"&&!o.is32Bit&&o.AppliesTo(version)) is not {} typeOffset||
            Il2CppMethodInfoUsefulOffsets.GetKlassOffset(version) is not {} klassOffset||
            Il2CppClassUsefulOffsets.GetActualSizeOffset(version) is not {} sizeOffset||
            target.BaseMethodContext.DeclaringType?.Definition?.RgctXs is not {} entries)return false;
        var binary=caller.AppContext.Binary;
        // The body range comes from unwind data, must start exactly at the pointer, be at most
        // 1024 bytes and be backed by file data.
        if(!NativeUnwindFunctionOwnership.TryGetRange(binary,pointer,out var start,out var end,true)||start!=pointer||end-start>1024||
            !binary.TryMapVirtualAddressToRaw(start,out var raw)||!binary.IsFileBackedData(start,(int)(end-start)))return false;
        var body=X86Utils.Disassemble(binary.GetRawBinaryContent().Slice((int)raw,(int)(end-start)).ToArray(),start,false).ToArray();
        // The RGCTX callback accepts only class entries whose instantiated type matches the
        // parameter type. Relative calls must go to unobservable helpers, and indirect calls must
        // fit the boolean virtual pattern and resolve to a matching virtual method.
        return NativeSharedScalarInputProof.Prove(body,klassOffset,rgctxIndex,sizeOffset,typeOffset.offset,i=>
            i>=0&&i<entries.Length&&entries[i].type==LibCpp2IL.BinaryStructures.Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS&&
            ValueTypeStackBufferRecovery.SameSnapshotType(GenericInstantiation.Instantiate(Il2CppTypeToContext.ResolveIl2CppType(
                caller.AppContext,entries[i].Type),target.TypeGenericParameters,target.MethodGenericParameters),type),
            true,address=>NativeCallUtils.IsBlockCopyHelper(caller,address),
            i=>body[i].Code==Code.Call_rel32_64?NativeCallUtils.IsUnobservableNativeHelper(caller,body[i].NearBranchTarget):
                NativeBooleanVirtualSlot(body,i) is {} slotOffset&&VirtualDispatchRecovery.GetVTableSlot(slotOffset,version,false)
                is var slot&&slot>=0&&OriginalBooleanVirtual(VirtualDispatchRecovery.ResolveVTableMethod(caller,target.DeclaringType,slot)));
    }
    /// <summary>
    /// Byte width of a scalar type kind; 0 for anything else, which callers reject because
    /// candidate widths are 1, 2, 4 or 8.
    /// </summary>
    internal static int Size(LibCpp2IL.BinaryStructures.Il2CppTypeEnum type)=>type switch
    {
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_BOOLEAN or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I1 or
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U1 => 1,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CHAR or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I2 or
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U2 => 2,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U4 or
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R4 => 4,
        LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I8 or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8 or
            LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_R8 => 8,
        _ => 0,
    };
    internal static bool NativeInput(IReadOnlyDictionary<ulong,Iced.Intel.Instruction> native,Instruction leaRow,Instruction storeRow,Instruction callRow,int position,int width)
    {
        // Requires lea of an RSP/RBP slot into RCX for position 0 or RDX for position 1, a store
        // to that same slot of exactly width bytes, a direct call to the same target, and the
        // order lea, store, call by address. The store must be a mov from a register, any mov for
        // position 1, or for a 1-byte position 1 a sete/setne.
        if(position is not (0 or 1)||!native.TryGetValue(leaRow.Address,out var lea)||!native.TryGetValue(storeRow.Address,out var store)||
            !native.TryGetValue(callRow.Address,out var call)||lea.Code!=Code.Lea_r64_m||
            lea.Op0Register!=(position==0?Register.RCX:Register.RDX)||lea.MemoryBase is not (Register.RSP or Register.RBP)||
            lea.MemoryIndex!=Register.None||store.Op0Kind!=OpKind.Memory||store.MemoryBase!=lea.MemoryBase||
            store.MemoryIndex!=Register.None||store.MemoryDisplacement64!=lea.MemoryDisplacement64||
            store.MemorySize.GetSize()!=width||lea.IP>=store.IP||store.IP>=call.IP||call.Code!=Code.Call_rel32_64||
            callRow.Operands[0] is not ulong target||call.NearBranchTarget!=target||
            !(store.Mnemonic==Mnemonic.Mov&&(store.Op1Kind==OpKind.Register||position==1)||
                position==1&&width==1&&store.FlowControl==FlowControl.Next&&store.Mnemonic is Mnemonic.Sete or Mnemonic.Setne))return false;

        // Prefixed instructions are rejected outright.
        if(new[]{lea,store,call}.Any(n=>n.HasLockPrefix||n.HasRepPrefix||n.HasRepnePrefix||n.SegmentPrefix!=Register.None))return false;
        var info=new InstructionInfoFactory();
        // Rejects any instruction between store and call that writes through another base or an
        // index, or whose bytes overlap the stored range. Example: a 4-byte store at displacement
        // 0x28 covers 0x28-0x2B; a 1-byte write at 0x2B fails, one at 0x2C passes.
        return!native.Values.Any(m=>m.IP>store.IP&&m.IP<call.IP&&info.GetInfo(m).GetUsedMemory().Any(u=>(u.Access is
            OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)&&
            (u.Base!=store.MemoryBase||u.Index!=Register.None||(long)u.Displacement<(long)store.MemoryDisplacement64+width&&
                (long)store.MemoryDisplacement64<(long)u.Displacement+u.MemorySize.GetSize())));
    }

    /// <summary>
    /// Target is the raw call pointer captured before Apply may replace operand 0.
    /// </summary>
    internal sealed record Binding(Instruction Call,int NativePosition,Instruction Store,Instruction Capture,
        LocalVariable Value,int Width,ulong Target);

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if(disposed)return;disposed=true;retention.Dispose();
        // Unpublished copies are kept in the graph but emptied, so their locals are no longer
        // assigned.
        foreach(var binding in bindings)if(!published.Contains(binding)){binding.Capture.OpCode=OpCode.Nop;binding.Capture.Operands=[];}
    }

    private static Instruction? ResolveAddressSource(object? operand,Dictionary<LocalVariable,Instruction> definitions)
    {
        var sources=new HashSet<LocalVariable>();
        // Walks back through single-definition plain moves and returns the first move whose source
        // is an address-of local; a cycle, conversion or any other row yields null.
        while(operand is LocalVariable local&&sources.Add(local)&&definitions.TryGetValue(local,out var row)&&row.OpCode==OpCode.Move&&
            row.Operands is {Count:2}&&row.NumericConversion is null&&row.WidthExtension is null)
        {
            if(row.Operands[1] is AddressOfOperand{Value:LocalVariable})return row;
            operand=row.Operands[1];
        }
        return null;
    }
}
