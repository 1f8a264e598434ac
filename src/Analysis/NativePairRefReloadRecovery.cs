/*
 * Recognizes one native caller shape and rewrites its lifted instructions. The caller is a static
 * method taking one int. It calls a loader that returns an 8-byte struct in RAX, spills that value
 * to the stack, and passes a pointer to the spill (or to its upper four bytes) to a static void
 * callee with one by-ref parameter. It then reloads the halves and combines them into the result.
 * Run filters the ISIL call sites and locals, and Caller confirms the exact native layout.
 * Rewrite, RewriteFolded or RewriteField then replace whole-local or wrapped operands with
 * explicit 4-byte low and high field references on the cell.
 */
using System.Reflection;
using Cpp2IL.Core.ISIL;
namespace Cpp2IL.Core.Analysis;
internal static class NativePairRefReloadRecovery
{
    /// <summary>
    /// Matches the whole native body: 12 instructions for the whole-cell case, 11 when field is
    /// true. The fixed frame is sub rsp,0x28; xor edx,edx; call producer; xor edx,edx, followed by
    /// the middle window and then add rsp,0x28; ret. For the whole-cell case, rows[4] must be the
    /// spill and rows[6] the mutator call, and the spill displacement must be 64.
    /// </summary>
    internal static bool Caller(IReadOnlyList<Iced.Intel.Instruction> rows,ulong producer,ulong mutator,bool field=false)
    {
        var prologue=rows.Count==(field?11:12)&&rows[0] is{Code:Iced.Intel.Code.Sub_rm64_imm8,Op0Register:Iced.Intel.Register.RSP}&&rows[0].Immediate8to64==0x28&&rows[1] is{Code:Iced.Intel.Code.Xor_rm32_r32 or Iced.Intel.Code.Xor_r32_rm32,Op0Register:Iced.Intel.Register.EDX,Op1Register:Iced.Intel.Register.EDX}&&rows[2] is{Code:Iced.Intel.Code.Call_rel32_64,NearBranchTarget:var __}&&__==producer&&rows[3] is{Code:Iced.Intel.Code.Xor_rm32_r32 or Iced.Intel.Code.Xor_r32_rm32,Op0Register:Iced.Intel.Register.EDX,Op1Register:Iced.Intel.Register.EDX};
        var recovered=prologue&&(!field?Window(rows,rows[4].IP,rows[6].IP,mutator,out var source)&&source==64:FieldWindow(rows,mutator));
        // The Where index i pairs rows[i+1] with rows[i], so any gap between consecutive
        // instructions fails the match, as does any lock, rep, repne, segment or opmask prefix
        // anywhere in the body.
        return recovered&&rows[^2] is{Code:Iced.Intel.Code.Add_rm64_imm8,Op0Register:Iced.Intel.Register.RSP,Immediate8to64:0x28}&&rows[^1] is{Code:Iced.Intel.Code.Retnq,OpCount:0}&&!rows.Any(n=>n.HasLockPrefix||n.HasRepPrefix||n.HasRepnePrefix||n.SegmentPrefix is not 0||n.OpMask is not 0)&&!rows.Skip(1).Where((n,i)=>rows[i].NextIP!=n.IP).Any();
    }
    /// <summary>
    /// Fixed rows 4 to 8 must read mov [rsp+64],rax; lea rcx,[rsp+68]; call target; mov
    /// eax,[rsp+68]; add eax,[rsp+64]. The callee therefore receives a pointer to the upper four
    /// bytes of the spilled RAX, and the result is upper plus lower. Only Caller's count check
    /// guarantees that index 8 exists.
    /// </summary>
    private static bool FieldWindow(IReadOnlyList<Iced.Intel.Instruction> rows,ulong target)
    {
        var value=rows[4];
        var lsb=rows[5];
        var jump=rows[6];
        var exchange=rows[7];
        var restore=rows[8];
        return value.Code==Iced.Intel.Code.Mov_rm64_r64&&value.Op0Kind==Iced.Intel.OpKind.Memory&&value.Op1Register==Iced.Intel.Register.RAX&&value.MemoryBase==Iced.Intel.Register.RSP&&value.MemoryIndex==Iced.Intel.Register.None&&value.MemoryDisplacement64==64&&lsb.Code==Iced.Intel.Code.Lea_r64_m&&lsb.Op0Register==Iced.Intel.Register.RCX&&lsb.MemoryBase==Iced.Intel.Register.RSP&&lsb.MemoryIndex==Iced.Intel.Register.None&&lsb.MemoryDisplacement64==68&&jump.Code==Iced.Intel.Code.Call_rel32_64&&jump.NearBranchTarget==target&&exchange.Code==Iced.Intel.Code.Mov_r32_rm32&&exchange.Op0Register==Iced.Intel.Register.EAX&&exchange.MemoryBase==Iced.Intel.Register.RSP&&exchange.MemoryIndex==Iced.Intel.Register.None&&exchange.MemoryDisplacement64==68&&restore.Code==Iced.Intel.Code.Add_r32_rm32&&restore.Op0Register==Iced.Intel.Register.EAX&&restore.MemoryBase==Iced.Intel.Register.RSP&&restore.MemoryIndex==Iced.Intel.Register.None&&restore.MemoryDisplacement64==64;
    }
    /// <summary>
    /// Expects the lifted reload as load: dest = upper, and add: dest2 = dest + low, where low may
    /// be the cell or its offset-0 low field. The upper local must sit at stack offset 0x1c, four
    /// bytes past the 0x18 cell that Run requires. On success the call passes the address of
    /// cell.high, load reads cell.high and add reads cell.low, each 4 bytes wide.
    /// </summary>
    internal static bool RewriteField(Instruction call,Instruction? load,Instruction? add,LocalVariable upper,LocalVariable cell,Model.Contexts.FieldAnalysisContext low,Model.Contexts.FieldAnalysisContext high)
    {
        // The four-way Distinct keeps the replaced operands from aliasing each other; any mismatch
        // returns false before anything is mutated.
        if (call.Operands.Count<2||load is not{OpCode:OpCode.Move,Operands:[LocalVariable dest,var source],NumericConversion:null,WidthExtension:null}||!ReferenceEquals(source,upper)||add is not{OpCode:OpCode.Add,Operands:[LocalVariable dest2,var partial,var low2],NumericConversion:null,WidthExtension:null}||!ReferenceEquals(partial,dest)||!Low(low2,cell,low)||new[]{upper,cell,dest,dest2}.Distinct().Count()!=4||!ValueTypeStackBufferRecovery.TryGetStackOffset(upper,out var value)||value!=0x1c) return false;
        call.Operands[1]=new AddressOfOperand(new FieldReference(high,cell,4){NativeWidth=4});
        load.Operands[1]=new FieldReference(high,cell,4){NativeWidth=4};
        add.Operands[2]=new FieldReference(low,cell,0){NativeWidth=4};
        load.PreservesReadTiming=add.PreservesReadTiming=true;
        return true;
    }
    /// <summary>
    /// Finds the spill and call by IP and requires the call two rows after the spill, with three
    /// rows following it. The expected sequence is mov [rsp+d],rax; lea rcx,[rsp+d]; call target;
    /// mov eax,[rsp+d]; lea eax,[rax+rax*s]; sub eax,[rsp+d+4], computing low*(s+1)-high. For
    /// example, s=4 gives low*5-high. On failure, offset may already hold d.
    /// </summary>
    internal static bool Window(IReadOnlyList<Iced.Intel.Instruction> rows,ulong spill,ulong invoke,ulong target,out long offset)
    {
        offset=0;
        var start=rows.ToList().FindIndex(n=>n.IP==spill);
        var mutatorStart=rows.ToList().FindIndex(n=>n.IP==invoke);
        if(start<0||mutatorStart!=start+2||mutatorStart+3>=rows.Count)return false;
        // The prefix and contiguity checks span the six rows from the spill through the sub.
        if(rows[start] is not{Code:Iced.Intel.Code.Mov_rm64_r64,Op0Kind:Iced.Intel.OpKind.Memory,Op1Register:Iced.Intel.Register.RAX,MemoryBase:Iced.Intel.Register.RSP,MemoryIndex:Iced.Intel.Register.None} compare||rows[start+1] is not{Code:Iced.Intel.Code.Lea_r64_m,Op0Register:Iced.Intel.Register.RCX,MemoryBase:Iced.Intel.Register.RSP,MemoryIndex:Iced.Intel.Register.None} load||load.MemoryDisplacement64!=compare.MemoryDisplacement64||rows[mutatorStart] is not{Code:Iced.Intel.Code.Call_rel32_64,NearBranchTarget:var nearTarget}||nearTarget!=target||rows.Skip(start).Take(6).Any(n=>n.HasLockPrefix||n.HasRepPrefix||n.HasRepnePrefix||n.SegmentPrefix is not 0||n.OpMask is not 0)||rows.Skip(start+1).Take(5).Where((n,i)=>rows[start+i].NextIP!=n.IP).Any())return false;
        offset=(long)compare.MemoryDisplacement64;
        if(rows[mutatorStart+1] is not{Code:Iced.Intel.Code.Mov_r32_rm32,Op0Register:Iced.Intel.Register.EAX,MemoryBase:Iced.Intel.Register.RSP,MemoryIndex:Iced.Intel.Register.None} store||(long)store.MemoryDisplacement64!=offset||rows[mutatorStart+2] is not{Code:Iced.Intel.Code.Lea_r32_m,Op0Register:Iced.Intel.Register.EAX,MemoryBase:Iced.Intel.Register.RAX,MemoryIndex:Iced.Intel.Register.RAX,MemoryIndexScale:2 or 4 or 8,MemoryDisplacement64:0}||rows[mutatorStart+3] is not{Code:Iced.Intel.Code.Sub_r32_rm32,Op0Register:Iced.Intel.Register.EAX,MemoryBase:Iced.Intel.Register.RSP,MemoryIndex:Iced.Intel.Register.None} restore||(long)restore.MemoryDisplacement64!=offset+4)return false;
        return true;
    }
    /// <summary>
    /// Handles the five-row lifted form of the lea: carrier = cell; product = carrier*s; pair =
    /// carrier; reference = pair + product; difference = reference - subtractCell. Here
    /// subtractCell is the local four bytes above cell, and operands may appear wrapped as offset-0
    /// low-field references, which Low accepts. The rewrite reads cell.low, unwraps the middle
    /// operands, substitutes cell.high for subtractCell and types the five temporaries as Int32,
    /// matching the 32-bit EAX arithmetic.
    /// </summary>
    internal static bool Rewrite(IReadOnlyList<Instruction> rows,LocalVariable cell,Model.Contexts.FieldAnalysisContext low,Model.Contexts.FieldAnalysisContext high,Model.Contexts.TypeAnalysisContext int32,Iced.Intel.Instruction lea)
    {
        if(rows is not[{OpCode:OpCode.Move,Operands:[LocalVariable carrier,var source],NumericConversion:null,WidthExtension:null} load,{OpCode:OpCode.Multiply,Operands:[LocalVariable product,var productUse,int productScale]} convert,{OpCode:OpCode.Move,Operands:[LocalVariable pair,var pairUse]} pairLoad,{OpCode:OpCode.Add,Operands:[LocalVariable reference,var refUse,var lowWord]} addref,{OpCode:OpCode.Subtract,Operands:[LocalVariable difference,var lhs,LocalVariable subtractCell]} subtract])return false;
        // The three middle rows must carry the lea's address, because that single native
        // instruction was lifted into them. The seven locals must be distinct so that reassigning
        // operands cannot create aliases.
        if(!ReferenceEquals(source,cell)||ReferenceEquals(carrier,cell)||productScale!=lea.MemoryIndexScale||!ValueTypeStackBufferRecovery.TryGetStackOffset(cell,out var low0)||!ValueTypeStackBufferRecovery.TryGetStackOffset(subtractCell,out var high0)||high0!=low0+4||new[]{cell,carrier,product,pair,reference,difference,subtractCell}.Distinct().Count()!=7||new[]{convert,pairLoad,addref}.Any(r=>r.Address!=lea.IP||r.NumericConversion.HasValue||r.WidthExtension.HasValue)||subtract.NumericConversion.HasValue||subtract.WidthExtension.HasValue||!Low(productUse,carrier,low)||!Low(pairUse,carrier,low)||!Low(refUse,pair,low)||!Low(lowWord,product,low)||!Low(lhs,reference,low))return false;
        load.Operands[1]=new FieldReference(low,cell,0){NativeWidth=4};
        convert.Operands[1]=carrier;
        pairLoad.Operands[1]=carrier;
        addref.Operands[1]=pair;
        addref.Operands[2]=product;
        subtract.Operands[1]=reference;
        subtract.Operands[2]=new FieldReference(high,cell,4){NativeWidth=4};
        load.PreservesReadTiming=subtract.PreservesReadTiming=true;
        foreach(var retype in new[]{carrier,product,pair,reference,difference})retype.Type=int32;
        return true;
    }
    /// <summary>
    /// Handles the three-row form, in which the lea was lifted as one multiply by s+1 (for example,
    /// scale 8 lifted as multiply by 9). Here the subtract's left operand is the product itself.
    /// </summary>
    internal static bool RewriteFolded(IReadOnlyList<Instruction> rows,LocalVariable cell,Model.Contexts.FieldAnalysisContext low,Model.Contexts.FieldAnalysisContext high,Model.Contexts.TypeAnalysisContext int32,Iced.Intel.Instruction lea)
    {
        if(rows is not[{OpCode:OpCode.Move,Operands:[LocalVariable carrier,var source],NumericConversion:null,WidthExtension:null} load,{OpCode:OpCode.Multiply,Operands:[LocalVariable product,var productUse,int productScale],NumericConversion:null,WidthExtension:null,Address:var address} convert,{OpCode:OpCode.Subtract,Operands:[LocalVariable difference,var lhs,LocalVariable subtractCell],NumericConversion:null,WidthExtension:null}subtract])return false;
        if(!ReferenceEquals(source,cell)||address!=lea.IP||productScale!=lea.MemoryIndexScale+1||!Low(productUse,carrier,low)||!Low(lhs,product,low)||!ValueTypeStackBufferRecovery.TryGetStackOffset(cell,out var low0)||!ValueTypeStackBufferRecovery.TryGetStackOffset(subtractCell,out var high0)||high0!=low0+4||new[]{cell,carrier,product,difference,subtractCell}.Distinct().Count()!=5)return false;
        load.Operands[1]=new FieldReference(low,cell,0){NativeWidth=4};convert.Operands[1]=carrier;subtract.Operands[1]=product;subtract.Operands[2]=new FieldReference(high,cell,4){NativeWidth=4};load.PreservesReadTiming=subtract.PreservesReadTiming=true;
        foreach(var retype in new[]{carrier,product,difference})retype.Type=int32;
        return true;
    }
    /// <summary>
    /// True when value is the local itself, or an unparented offset-0 field reference that selects
    /// the given field on that local.
    /// </summary>
    private static bool Low(object value,LocalVariable local,Model.Contexts.FieldAnalysisContext field)=>ReferenceEquals(value,local)||value is FieldReference{Parent:null,Offset:0,Local:var owner,Field:var selected}&&ReferenceEquals(owner,local)&&ReferenceEquals(selected,field);
    internal static bool Run(Model.Contexts.MethodAnalysisContext method)
    {
        // Only static methods with a single Int32 parameter, in both the context and the
        // definition, are considered.
        if(!NativeLowWordLeaRecovery.Eligible(method)||!method.IsStatic||method.Parameters is not[var parameter]||method.Definition?.parameterCount is not 1||parameter.DefaultParameterType.Type!=LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4)return false;
        var cfg=method.ControlFlowGraph!;
        var native=Utils.X86Utils.Iterate(method).ToArray();
        var byIp=native.GroupBy(n=>n.IP).ToDictionary(g=>g.Key,g=>g.First());
        // Maps each local that has exactly one writing instruction to that instruction; locals
        // written more than once are absent, so every later lookup follows a unique definition.
        var loadsByDestination=cfg.Instructions.Where(r=>r.Destination is LocalVariable).GroupBy(r=>(LocalVariable)r.Destination!).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single());
        var changed=false;
        foreach(var call in cfg.Instructions.Where(r=>r.OpCode==OpCode.CallVoid).ToArray())
        {
            // The callee must be a non-generic static void method with one by-ref parameter, on a
            // non-generic declaring type.
            if(call.Operands.FirstOrDefault() is not Model.Contexts.MethodAnalysisContext callee||!CallFrameOutputRecovery.HasOriginalSignature(callee)||!callee.IsStatic||!callee.IsVoid||callee.GenericParameters.Count!=0||callee.DeclaringType?.GenericParameters.Count!=0||callee.DeclaringType is Model.Contexts.GenericInstanceTypeAnalysisContext||callee.Definition?.parameterCount is not 1||callee.Parameters is not[var calleeParameter]||calleeParameter.DefaultParameterType is not Model.Contexts.ByRefTypeAnalysisContext cellType)continue;
            // When the second operand is missing, the call itself becomes the argument and fails
            // the AddressOfOperand test below.
            var argument=call.Operands.Count>1?call.Operands[1]:call;
            // Follows at most one Move from a single-writer local to reach the address-of operand.
            if(argument is LocalVariable address&&loadsByDestination.GetValueOrDefault(address) is{OpCode:OpCode.Move,Operands:[_,var hidden]})argument=hidden;
            if(argument is not AddressOfOperand{Value:LocalVariable hiddenCell})continue;
            // When the by-ref element is Int32, the hidden cell is only the upper half, and the
            // full cell must be the unique single-writer local at offset 0x18. Otherwise the
            // hidden cell is itself the cell and must have the by-ref element type.
            var field=cellType.ElementType.Type==LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4;
            var candidates=loadsByDestination.Keys.Where(l=>ValueTypeStackBufferRecovery.TryGetStackOffset(l,out var offset)&&offset==0x18).ToArray();
            // Traces cell ← spill Move ← materialized RAX local ← loader call, then checks the
            // loader's signature, the 8-byte frame write and the native layout through Caller. The
            // spill and call must be native rows 4 and 6.
            if((field?(candidates is not[var byRef])?(LocalVariable?)null:byRef:hiddenCell) is not LocalVariable cell||!field&&!ReferenceEquals(cell.Type,cellType.ElementType)||loadsByDestination.GetValueOrDefault(cell) is not{OpCode:OpCode.Move,Operands:[_,LocalVariable materialized]} spill||loadsByDestination.GetValueOrDefault(materialized) is not{OpCode:OpCode.Call}load||load.ReturnBufferRecovered||load.Operands is not[Model.Contexts.MethodAnalysisContext loader,..]||NativeLowWordLeaRecovery.LowField(loader) is not{} low||!ReferenceEquals(loader.DefaultReturnType,cell.Type)||!ReferenceEquals(materialized.Type,loader.DefaultReturnType)||!materialized.Register.Name.Split('_')[0].Equals("rax",StringComparison.OrdinalIgnoreCase)||loader.IsStatic is not true||loader.Parameters is not[var loaderParameter]||loaderParameter.DefaultParameterType.Type!=LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I4||loader.Definition?.parameterCount is not 1||!ValueTypeStackBufferRecovery.TryGetStackOffset(cell,out var offset)||offset!=0x18||method.FrameAccessWidths.GetValueOrDefault((spill,0))!=8||!NativeLowWordLeaRecovery.ReturnCall(byIp.GetValueOrDefault(load.Address),loader)||cell.Type.Fields.Any(f=>!f.IsStatic&&f.Attributes.HasFlag(FieldAttributes.InitOnly))||!Caller(native,loader.UnderlyingPointer,callee.UnderlyingPointer,field)||spill.Address!=native[4].IP||call.Address!=native[6].IP||!NativePrivateScalarFrame.ContainsRange(byIp,spill.Address,8,0x18))continue;
            // Examines at most 129 callee instructions through RCX with width 4 for the field
            // pointer or 8 for the whole cell; a proof that reports writes is required.
            var safeReference=NativePointeeFootprint.Prove(Utils.X86Utils.Iterate(callee).Take(129).ToArray(),Iced.Intel.Register.RCX,field?4:8,_=>null,null,false);
            if(safeReference is not{Writes:true})continue;
            // The segment is made of the non-Nop ISIL rows lifted from the native instructions
            // after the call, up to the add (field case) or the sub.
            var invoke=Array.FindIndex(native,n=>n.IP==call.Address);var segment=cfg.Instructions.Where(r=>r.OpCode!=OpCode.Nop&&r.Address>=native[invoke+1].IP&&r.Address<=native[invoke+(field?2:3)].IP).ToArray();
            // The field case needs exactly two rows (mov and add); the whole-cell case needs three
            // (folded) or five.
            if((field?segment.Length!=2:segment.Length is not(3 or 5))||segment[0].Address!=native[invoke+1].IP||segment[^1].Address!=native[invoke+(field?2:3)].IP)continue;
            var destinations=segment.Select(r=>r.Destination).OfType<LocalVariable>().ToArray();
            // Any other instruction that writes a segment destination or reads it aborts. Reads
            // count as plain operands, field-reference owners, address-of targets or memory base
            // and index. Plain local operands of a Return are exempt, so the combined value may
            // still be returned.
            if(cfg.Instructions.Except(segment).Any(r=>destinations.Contains(r.Destination)||r.Operands.Skip(r.Destination is null?0:1).Any(o=>r.OpCode!=OpCode.Return&&destinations.Contains(o)||o is FieldReference{Local:var local}&&destinations.Contains(local)||o is AddressOfOperand{Value:LocalVariable cellLocal}&&destinations.Contains(cellLocal)||o is MemoryOperand memory&&(destinations.Contains(memory.Base)||destinations.Contains(memory.Index as LocalVariable)))))continue;
            // Single throws unless the cell type has exactly one instance field at offset 4.
            var data=cell.Type.Fields.Single(f=>!f.IsStatic&&f.Offset==4);
            changed|=field?RewriteField(call,segment[0],segment[1],hiddenCell,cell,low,data):segment.Length==3?RewriteFolded(segment,cell,low,data,method.AppContext.SystemTypes.SystemInt32Type,native[invoke+2]):Rewrite(segment,cell,low,data,method.AppContext.SystemTypes.SystemInt32Type,native[invoke+2]);
        }
        return changed;
    }
}
