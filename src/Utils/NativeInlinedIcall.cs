/*
 * Finds native call sites in an x64 PE method body that resolve an internal call through a cached
 * resolver pointer or call a shared wrapper, and binds each site to the single managed method it
 * provably stands for. Find first binds direct calls to addresses shared by several methods, then
 * binds inline resolver sites once the function's unwind range, trailing padding and
 * exception-handler entries check out. Every binding needs the resolved name to match exactly one
 * eligible wrapper whose cache slot, resolver, argument transport and failure path agree with the
 * caller's site. Results land in a Sites object, and bindings with open guards are withdrawn
 * together if any resolver call stays outside a guarded range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils
{
    /// <summary>
    /// Binds native call sites that resolve internal calls through il2cpp_resolve_icall to the managed methods they stand for.
    /// </summary>
    internal static class NativeInlinedIcall
    {
        /// <summary>
        /// The index is keyed weakly by application context, so each application builds its
        /// metadata and proof caches once, and they live only as long as that context does.
        /// </summary>
        private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Index> Indices = new();

        /// <summary>
        /// Bindings for one caller, all keyed by the address of the call or jump instruction that
        /// was bound.
        /// </summary>
        internal sealed class Sites
        {
            internal Dictionary<ulong, NativeIcallOutRefReturns.Contract>? OutRefReturns;
            internal Dictionary<ulong, NativeIcallInputArguments.Contract>? InputArguments;
            /// <summary>
            /// Guards maps a guard instruction address to its join address, and every bound
            /// resolver call must fall strictly inside one of these ranges. Calls maps a call
            /// address to the bound method.
            /// </summary>
            internal readonly Dictionary<ulong,ulong> Guards = []; internal readonly Dictionary<ulong,MethodAnalysisContext> Calls = [];
        }

        /// <summary>
        /// Returns null when nothing was bound, so callers can treat null and "no sites" alike. The
        /// optional entry lists add known indirect-branch targets that the cache proof must account
        /// for.
        /// </summary>
        internal static Sites? Find(MethodAnalysisContext caller,List<Instruction> body, IEnumerable<ulong>? indirectEntries = null,
            IEnumerable<ulong>? dispatches = null)
        {
            // Only 64-bit PE images are handled, because the unwind, handler and wrapper readers
            // below take a PE.
            var app=caller.AppContext; if(app.Binary is not PE pe || app.Binary.is32Bit || body.Count==0)return null;
            var directCalls=body.Where(row=>row.Mnemonic==Mnemonic.Call && row.Op0Kind==OpKind.NearBranch64).ToArray();
            if(directCalls.Length==0)return null;
            // A zero address never counts as a resolver, so a key function that was never found
            // cannot match a call to address 0.
            var keys=app.GetOrCreateKeyFunctionAddresses(); bool Resolver(ulong p)=>p!=0 && (p==keys.il2cpp_resolve_icall || p==keys.InternalCalls_Resolve);
            // Inline cache sites are searched only when the body calls a resolver directly, which
            // saves a full proof pass over bodies that never resolve internal calls.
            var nativeResolvers=directCalls.Any(row=>Resolver(row.NearBranchTarget))? NativeIcallCacheProof.Find(body,Resolver,indirectEntries).ToArray():[];
            Index? index=null; Sites? result=null; Dictionary<ulong,ulong?>? extensions=null;
            NativeIcallOutRefReturns.Caller? outRefCaller=null;
            // Only calls to an address shared by more than one method are handled here, since a
            // single method at that address needs no disambiguation, and key functions are
            // skipped.
            foreach(var call in directCalls.Where(row=>app.MethodsByAddress.TryGetValue(row.NearBranchTarget,out var candidates) && candidates.Count>1 && !keys.IsKeyFunctionAddress(row.NearBranchTarget)))
            {
                index??=Indices.GetValue(app,a=>new(a));
                // The per-address result is cached, so an empty array also marks an address that
                // was already refused and keeps it from being disassembled again.
                var targets=index.Direct.GetOrAdd(call.NearBranchTarget,address=>{
                    if(!TryReadHandlerFreeWrapper(app,address,out var bytes))return [];
                    var instructions=X86Utils.Disassemble(bytes,address).ToArray();
                    NativeIcallCacheProof.Site certificate;
                    // The wrapper must contain exactly one resolver site. With zero or several the
                    // certificate would be ambiguous.
                    if(NativeIcallCacheProof.Find(instructions,Resolver).ToArray() is [var wrapperResolver])certificate=wrapperResolver;
                    else return [];
                    var name=ReadName(app,certificate.Literal,index.MaximumNameLength);
                    if(name==null)return [];
                    var proven=Resolve(app,index,name,Resolver);
                    // The name must resolve to exactly one proven method that uses the same slot
                    // and resolver as this wrapper, moves arguments or the receiver correctly, and
                    // ends on an equivalent failure path.
                    if(proven is [var exact] && exact.Site.Slot==certificate.Slot
                        && exact.Site.Resolver==certificate.Resolver && (exact.Method.Parameters.Count==0
                            ? IsScalarTailWrapper(instructions,certificate) || NativeIcallReceiverProof.Proves(instructions,certificate)
                            : ProvesTransport(exact.Method,instructions,certificate)) && SameFailure(app,certificate,exact.Site,out _))return proven;
                    return [];
                });
                // A target equal to the caller is skipped, so a method is never bound to itself.
                if(targets is not[{Method:{} target}] || target==caller)continue;
                // A proven target becomes a binding only if one of the alias selectors picks a
                // receiver for it. If none matches, the call stays unbound.
                if(NativeIcallReceiverAliases.TrySelect(caller,target,out var selectedReceiver)
                    || NativeIcallArgumentAliases.TrySelect(caller,target,out selectedReceiver)
                    || NativeIcallStaticAliases.TrySelect(caller,target,out selectedReceiver)){
                    result??=new();RecordBinding(result,ref extensions,call.IP,selectedReceiver);LayoutProbe.RecordNote("icall-direct",caller.FullName,call.IP.ToString("X"),selectedReceiver.FullName);
                }
            }
            // Inline sites need the function's exact extent and its exception entries, so the
            // checks below run only when resolver sites were found.
            if(nativeResolvers.Length==0)return Finish();
            if(NativeIcallCacheProof.HasUnknownIndirectEntries(body,nativeResolvers,dispatches))return Finish();
            // end is the first address after the body, where trap padding is expected to start.
            var last=body[^1];ulong end=last.NextIP;
            // The unwind entry must start at the body's first instruction and cover the whole
            // body, and every byte after the body up to the entry's end must be padding. Otherwise
            // code or data outside the body could reach the sites.
            if(!NativeUnwindFunctionOwnership.TryGetRange(pe,body[0].IP,out var fnStart,out var fnEnd) || fnStart!=body[0].IP || fnEnd<end || !IsTrimmedTrapPadding(app,end,fnEnd))return Finish();
            if(!NativeExceptionalEntryProof.TryRead(pe,body[0].IP,fnEnd,out var handlerEntries,out var handlerFamily,out var handlerStates,out _)){
                LayoutProbe.RecordNote("icall-refused",caller.FullName,handlerFamily,end.ToString("X"));return Finish();
            }
            // The search is repeated with handler entry points added, because exception handlers
            // are further ways into the body that the cache proof must see.
            nativeResolvers=NativeIcallCacheProof.Find(body,Resolver,handlerEntries.Concat(indirectEntries ?? Array.Empty<ulong>())).ToArray();
            if(NativeIcallCacheProof.HasUnknownIndirectEntries(body,nativeResolvers,dispatches))return Finish();
            index??=Indices.GetValue(app,a=>new(a));
            foreach(var site in nativeResolvers){
                var name=ReadName(app,site.Literal,index.MaximumNameLength);
                if(name==null || !index.Methods.ContainsKey(name)){LayoutProbe.RecordNote("icall-refused",caller.FullName,"metadata-name",name??"-");continue;}
                // A site is skipped when its cached value is published from elsewhere, or when
                // another site shares its slot with a different resolver or name, since the slot
                // would then not belong to one method.
                if(NativeIcallCacheProof.HasForeignPublication(body,site,nativeResolvers) || nativeResolvers.Any(other=>other.Slot==site.Slot
                    && (other.Resolver!=site.Resolver || ReadName(app,other.Literal,index.MaximumNameLength)!=name)))continue;
                // Resolve is cached per name, so a name shared by many call sites is proven only
                // once per application.
                var proven=Resolve(app,index,name,Resolver);if(proven is not[{Method:{} target}] || target==caller)
                {LayoutProbe.RecordNote("icall-refused",caller.FullName,"wrapper",name,proven.Length.ToString());continue;}
                NativeIcallOutRefReturns.Contract? output=null;
                NativeIcallInputArguments.Contract? inputs=null;
                MethodAnalysisContext? selected;
                // Selection tries, in order: alias selectors, an out-ref return contract, then an
                // input-argument contract. The first that succeeds decides the binding.
                if(NativeIcallReceiverAliases.TrySelect(caller,target,out selected)
                    || NativeIcallArgumentAliases.TrySelect(caller,target,out selected)
                    || NativeIcallStaticAliases.TrySelect(caller,target,out selected)){
                }else if(!NativeIcallOutRefReturns.TrySelect(caller,target,proven[0].Site,Resolver,out output)){
                    // For an input-argument binding the expected argument count is the target's
                    // parameters, plus one for the receiver of an instance method.
                    if(!NativeIcallInputArguments.TrySelect(caller,target,proven[0].Site,Resolver,out inputs)){
                        LayoutProbe.RecordNote("icall-refused",caller.FullName,"wrapper",name,proven.Length.ToString());continue;
                    }
                    if(!NativeIcallInputLifetime.Proves(body,site,inputs.Parameters.Select(p=>new NativeIcallInputLifetime.Input(p.Register,p.Width)).ToArray(),
                        inputs.Target.Parameters.Count+(inputs.Target.IsStatic?0:1),handlerEntries,out var why,null,NativeIcallOutRefReturns.OwnsIncomingHomes(caller))){LayoutProbe.RecordNote("icall-input-refused",caller.FullName,why,name);continue;}
                    selected=inputs.Target;
                }else{
                    // An out-ref contract that also takes inputs has its input lifetimes proven
                    // with the native output as an extra input. The count is the native arguments
                    // plus one.
                    var parameters=output.Inputs;
                    if(parameters!=null && parameters.Length>0){
                        if(!NativeIcallInputLifetime.Proves(body,site,parameters.Select(p=>new NativeIcallInputLifetime.Input(p.Register,p.Width)).ToArray(),
                            output.NativeArguments.Length+1,handlerEntries,out var why,new NativeIcallInputLifetime.Input(output.NativeOutput,output.Width),NativeIcallOutRefReturns.OwnsIncomingHomes(caller))){
                            LayoutProbe.RecordNote("icall-input-output-refused",caller.FullName,why,name);continue;
                        }
                        inputs=new(output.Getter,parameters,output.StillValid);selected=output.Getter;
                    }else{
                        // The out-ref ownership checker is built lazily, at most once per Find,
                        // and is shared by every output-only site in this body.
                        outRefCaller??=new(body,handlerEntries,NativeIcallOutRefReturns.OwnsIncomingHomes(caller),
                            nativeResolvers.Select(candidate=>candidate.Call).ToArray());
                        if(!outRefCaller.OwnsOutput(site,output)){LayoutProbe.RecordNote("icall-out-ref-refused",caller.FullName,outRefCaller.Refusal,name);continue;}
                        selected=output.Getter;
                    }
                }
                var native=proven[0].Site;
                // The wrapper's certificate must use the same slot and resolver as the caller's
                // site. Otherwise the two caches are different and the binding would be unsound.
                if(native.Slot!=site.Slot || native.Resolver!=site.Resolver)continue;
                // failureEnd from SameFailure bounds the failure block that SameExceptionState
                // inspects.
                if(!SameFailure(app,site,native,out var failureEnd) || !SameExceptionState(site,handlerStates,failureEnd)){LayoutProbe.RecordNote("icall-refused",caller.FullName,"failure-or-eh",name);continue;}
                var call=body.Single(row=>row.IP==site.Call);
                // A tail jump hands the target's return value straight back to the caller, so a
                // non-void caller needs a result type compatible with the target's.
                if(call.Mnemonic==Mnemonic.Jmp && !caller.IsVoid && !NativeIcallResultProof.TailCompatible(caller.DefaultReturnType,selected.DefaultReturnType))continue;
                result??=new();
                if(output!=null)RecordOutputBinding(result,ref extensions,site,output);
                else RecordBinding(result,ref extensions,site.Call,selected,site.Guard,site.Join);
                if(inputs!=null)(result.InputArguments??=[])[site.Call]=inputs;
                LayoutProbe.RecordNote("icall-inline",caller.FullName,site.Call.ToString("X"),selected.FullName);
            }
            return Finish();

            // Every exit after the first binding goes through Finish, so the completeness check
            // and the census run on every result.
            Sites? Finish(){
                // The resolver calls passed here are only the direct ones. Any of them outside
                // every recorded guard range withdraws all bindings that were added to extensions.
                if(result!=null && extensions!=null && RefuseIncompleteExtensions(result,extensions,directCalls.Where(row=>Resolver(row.NearBranchTarget)).Select(row=>row.IP)))LayoutProbe.RecordNote("icall-refused",caller.FullName,"incomplete-binding-plan");
                if(result?.OutRefReturns!=null && NativeIcallOutRefCensus.Enabled)foreach(var output in result.OutRefReturns)NativeIcallOutRefCensus.Record(caller,output.Key,output.Value);
                return result;
            }
        }

        /// <summary>
        /// extensions collects call sites whose binding depends on a guard being complete, mapping
        /// each call to its guard or null. It is created only when needed.
        /// </summary>
        internal static void RecordBinding(Sites sites,ref Dictionary<ulong,ulong?>? extensions,ulong call,MethodAnalysisContext target,ulong? guard=null,ulong join=0)
        {
            sites.Calls[call]=target;if(guard is {} entry)sites.Guards[entry]=join;
            // Only a static, parameterless target with a non-reference result stays out of
            // extensions. Receivers, arguments or reference results make a binding depend on its
            // guard.
            if(!target.IsStatic || target.Parameters.Count!=0 || IsReferenceResult(target.DefaultReturnType.Type))(extensions??=[])[call]=guard;
        }

        /// <summary>
        /// Output bindings always enter extensions, because the out-ref return is only valid
        /// together with its guard.
        /// </summary>
        internal static void RecordOutputBinding(Sites sites,ref Dictionary<ulong,ulong?>? extensions,
            NativeIcallCacheProof.Site site,NativeIcallOutRefReturns.Contract output){
            RecordBinding(sites,ref extensions,site.Call,output.Getter,site.Guard,site.Join);
            (sites.OutRefReturns??=[])[site.Call]=output;(extensions??=[])[site.Call]=site.Guard;
        }

        /// <summary>
        /// Returns true when bindings were withdrawn. The withdrawal covers every extension entry,
        /// not only the ones near the unguarded call.
        /// </summary>
        internal static bool RefuseIncompleteExtensions(Sites sites,IReadOnlyDictionary<ulong,ulong?> extensions,
            IEnumerable<ulong> resolvers){
            // With no resolver addresses, All is true and nothing is refused. A resolver at 0x150
            // counts as guarded by an entry 0x120→0x160, but not by one ending at 0x150.
            if(extensions.Count==0 || resolvers.All(ip=>sites.Guards.Any(g=>ip>g.Key && ip<g.Value)))return false;
            // A binding is removed from all three maps together with its guard, so no half binding
            // is left in Sites.
            foreach(var site in extensions){sites.Calls.Remove(site.Key);sites.OutRefReturns?.Remove(site.Key);sites.InputArguments?.Remove(site.Key);if(site.Value is {} guard)sites.Guards.Remove(guard);}
            return true;
        }

        /// <summary>
        /// Per-application caches: eligible methods by metadata name, proven targets by name, and
        /// direct-call results by address.
        /// </summary>
        private sealed class Index
        {
            /// <summary>
            /// The metadata walk over all types is deferred until the first name lookup, so
            /// applications with no candidate sites never pay for it.
            /// </summary>
            internal Index(ApplicationAnalysisContext app) => _metadata = new(() => new(app));
            private readonly System.Lazy<Metadata> _metadata;
            internal Dictionary<string,MethodAnalysisContext[]> Methods => _metadata.Value.Methods;
            internal int MaximumNameLength => _metadata.Value.MaximumNameLength;
            /// <summary>
            /// Both proof caches are concurrent, so analysis threads can share one Index.
            /// </summary>
            internal readonly ConcurrentDictionary<string,Target[]> Proven = new(StringComparer.Ordinal); internal readonly ConcurrentDictionary<ulong,Target[]> Direct=new();
            private sealed class Metadata
            {
                internal readonly Dictionary<string,MethodAnalysisContext[]> Methods;
                internal readonly int MaximumNameLength;
                internal Metadata(ApplicationAnalysisContext app)
                {
                    // Methods whose metadata names collide stay grouped under one key. Resolve
                    // then needs exactly one of them to be proven.
                    Methods = app.AllTypes.SelectMany(t=>t.Methods).Where(Eligible)
                        .GroupBy(MetadataName,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.Ordinal);
                    // With no eligible methods the maximum is 0, so ReadName accepts only an empty
                    // string.
                    MaximumNameLength = Methods.Keys.Select(s=>s.Length).DefaultIfEmpty().Max();
                }
            }
        }
        /// <summary>
        /// A method paired with the resolver-cache site proven inside its own native wrapper.
        /// </summary>
        private sealed record Target(MethodAnalysisContext Method,NativeIcallCacheProof.Site Site);
        /// <summary>
        /// Proven methods are kept per name. The name lookup fails and yields an empty array when
        /// the name is not among the eligible metadata names.
        /// </summary>
        private static Target[] Resolve(ApplicationAnalysisContext app,Index index,string name,Func<ulong,bool> resolver) => index.Proven.GetOrAdd(name,key=>
            index.Methods.TryGetValue(key,out var methods)? methods.Select(method=>ProvesWrapper(method,key,resolver,out var c)? new Target(method,c!):null).Where(target=>target!=null).Select(target=>target!).ToArray() : [] );

        /// <summary>
        /// states maps addresses to exception-handling states, with each state taking effect from
        /// its address onward. The site must stay in one state from guard to call, and on the
        /// failure path too.
        /// </summary>
        internal static bool SameExceptionState(NativeIcallCacheProof.Site site,Dictionary<ulong,uint> states,ulong failureEnd=0)
        {
            // StateAt picks the entry with the greatest address not above the given one, or 0 when
            // there is none. With {0x100:1, 0x180:2}, address 0x140 gives 1.
            uint StateAt(ulong address) => states.Where(pair=>pair.Key<=address).OrderByDescending(pair=>pair.Key).Select(pair=>pair.Value).FirstOrDefault(); var state=StateAt(site.Guard);
            // Any entry that changes to another state may sit only outside the guarded range
            // (guard, join] and outside the failure block (failure, failureEnd).
            return StateAt(site.Call)==state && (site.Failure==0 || StateAt(site.Failure)==state) && states.All(pair=>pair.Value==state ||
                ((pair.Key<=site.Guard || pair.Key>site.Join) && (site.Failure==0 || pair.Key<=site.Failure || pair.Key>=failureEnd)));
        }
        /// <summary>
        /// Checks that the caller's site and the wrapper's site fail the same way, and reports
        /// where the caller's failure block ends.
        /// </summary>
        internal static bool SameFailure(ApplicationAnalysisContext app,NativeIcallCacheProof.Site caller,NativeIcallCacheProof.Site wrapper,out ulong failureEnd)
        {
            failureEnd=0;
            // A site with no failure path matches only another site with none, and failureEnd then
            // stays 0.
            if(caller.Failure==0 || wrapper.Failure==0)return caller.Failure==wrapper.Failure;
            if(!ReadFailure(app,caller.Failure,out var left) || !ReadFailure(app,wrapper.Failure,out var right)
                || !NativeBodyEquivalence.TryCompare(left,caller.Failure,right,wrapper.Failure,out _))return false;
            // failureEnd is the caller's failure start plus the length of the compared block, for
            // example 0x2000 plus 0x18 gives 0x2018.
            failureEnd=caller.Failure+(ulong)left.Length;return true;
        }

        /// <summary>
        /// Reads the bytes of a failure block from its start to the end of the unwind range that
        /// contains it, then trims them to the block's decoded length.
        /// </summary>
        private static bool ReadFailure(ApplicationAnalysisContext app,ulong start,out byte[] bytes)
        {
            // The range must be non-empty, at most 4096 bytes, file-backed and contiguous in the
            // raw file, which the first-to-last mapping distance confirms.
            bytes=[];var binary=app.Binary;if(!NativeUnwindFunctionOwnership.TryGetRange(binary,start,out _,out var end) || end<=start || end-start>4096
                || !binary.IsFileBackedData(start,checked((int)(end-start))) || !binary.TryMapVirtualAddressToRaw(start,out var first)
                || !binary.TryMapVirtualAddressToRaw(end-1,out var last) || first<0 || last-first!=(long)(end-start-1) || last>=binary.RawLength)return false;
            var raw=new byte[(int)(end-start)];Array.Copy(binary.GetRawBinaryArray(),first,raw,0,raw.Length);
            if(!NativeIcallCacheProof.TryFailureLength(X86Utils.Disassemble(raw,start).ToArray(),out var length))return false;
            // Only the first length bytes are kept, so equivalence is judged on the failure block
            // alone and not on the rest of the function.
            bytes=raw.Take(length).ToArray();return true;
        }
        /// <summary>
        /// Eligible methods have metadata, known argument layouts, no generics, a supported
        /// receiver, a native body, no overridden attributes or return type, and a supported return
        /// type.
        /// </summary>
        private static bool Eligible(MethodAnalysisContext method) => method.Definition!=null && (method.Parameters.Count==0 || NativeIcallArgumentProof.Arguments(method)!=null)
            && method.GenericParameters.Count==0 && method.DeclaringType is{Definition:not null} declaring
            && !GenericInstantiation.HasAnyGenericParameters(declaring) && HasSupportedReceiver(method) && method.UnderlyingPointer!=0
            && method.OverrideAttributes==null && method.OverrideImplAttributes==null && method.OverrideReturnType==null
            && NativeIcallResultProof.Supported(method.DefaultReturnType);
        /// <summary>
        /// Builds keys such as A.B::M(System.Int32,System.String), with parameter types joined by
        /// commas and no spaces, compared with ordinal rules.
        /// </summary>
        internal static string MetadataName(MethodAnalysisContext method)=>method.DeclaringType.DefaultFullName+"::"+method.DefaultName+"("+string.Join(",",method.Parameters.Select(p=>p.ParameterType.DefaultFullName))+")";
        /// <summary>
        /// Methods with parameters need an argument-transport proof, instance methods without them
        /// a receiver proof, and static parameterless methods the scalar tail-wrapper shape.
        /// </summary>
        private static bool ProvesTransport(MethodAnalysisContext method,IReadOnlyList<Instruction> body,NativeIcallCacheProof.Site site)
            => method.Parameters.Count!=0 ? NativeIcallArgumentProof.Arguments(method) is {} values && NativeIcallArgumentProof.Proves(body,site,values)
                : !method.IsStatic ? NativeIcallReceiverProof.Proves(body,site) : IsScalarTailWrapper(body,site);

        /// <summary>
        /// An instance method is supported only if it is non-virtual on a class that is neither a
        /// value type nor an interface. Static methods always pass.
        /// </summary>
        internal static bool HasSupportedReceiver(MethodAnalysisContext method)
        {
            if(!method.IsStatic)return !method.IsVirtual && method.DeclaringType is{IsValueType:false,IsInterface:false};return true;
        }
        internal static bool IsReferenceResult(Il2CppTypeEnum type)=>type is Il2CppTypeEnum.IL2CPP_TYPE_STRING or Il2CppTypeEnum.IL2CPP_TYPE_CLASS or Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or Il2CppTypeEnum.IL2CPP_TYPE_ARRAY
            or Il2CppTypeEnum.IL2CPP_TYPE_OBJECT;
        internal static bool ReferenceTailCompatible(TypeAnalysisContext caller,TypeAnalysisContext result)=>!IsReferenceResult(result.Type)||result.IsAssignableTo(caller);
        internal static bool IsScalar(Il2CppTypeEnum type)=>type is >=Il2CppTypeEnum.IL2CPP_TYPE_VOID and <=Il2CppTypeEnum.IL2CPP_TYPE_R8
            or Il2CppTypeEnum.IL2CPP_TYPE_I or Il2CppTypeEnum.IL2CPP_TYPE_U;

        /// <summary>
        /// The wrapper has to contain exactly one resolver site whose string reads back as this
        /// method's own metadata name, capped at that name's length.
        /// </summary>
        private static bool ProvesWrapper(MethodAnalysisContext method,string name,Func<ulong,bool> resolver,out NativeIcallCacheProof.Site? certificate)
        {
            certificate=null;if(!TryReadHandlerFreeWrapper(method.AppContext,method.UnderlyingPointer,out var bytes))return false;
            var instructions=X86Utils.Disassemble(bytes,method.UnderlyingPointer).ToArray();NativeIcallCacheProof.Site site;if(NativeIcallCacheProof.Find(instructions,resolver).ToArray() is[var proof] && ReadName(method.AppContext,proof.Literal,name.Length)==name)site=proof;else return false;
            if(!ProvesTransport(method,instructions,site))return false;
            certificate=site;return true;
        }

        internal static bool TryReadHandlerFreeWrapper(ApplicationAnalysisContext app,ulong address,out byte[] bytes)
            => NativeIcallWrapperBody.TryRead(app.Binary,address,out bytes);
        /// <summary>
        /// Accepts only a wrapper that loads the cached slot into RAX, tests it, balances any stack
        /// adjustment, and then tail-jumps at the call site.
        /// </summary>
        internal static bool IsScalarTailWrapper(IReadOnlyList<Instruction> body,NativeIcallCacheProof.Site site)
        {
            // shadow is the net RSP change. For example, sub rsp,0x28 followed by add rsp,0x28
            // leaves 0, which the tail jump requires.
            long shadow=0;
            foreach(var row in body){
                // The guard and everything strictly before the join are skipped, because the cache
                // proof covers them.
                if(row.IP>site.Guard && row.IP<site.Join)continue;
                if(row.IP==site.Guard)continue;
                // The site's call must be a jump, and the stack must be back where it started.
                if(row.IP==site.Call)return row.Mnemonic==Mnemonic.Jmp && shadow==0;
                if(row.Mnemonic==Mnemonic.Endbr64)continue;
                // Any instruction other than endbr64, RSP add/sub by immediate, a qword
                // RIP-relative load of the slot into RAX, or test rax,rax refuses the wrapper.
                if((row.Mnemonic==Mnemonic.Sub || row.Mnemonic==Mnemonic.Add) && row.Op0Kind==OpKind.Register
                    && row.Op0Register==Register.RSP && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
                    shadow+=(row.Mnemonic==Mnemonic.Sub?-1:1)*(long)row.GetImmediate(1);
                else if(!(row.Mnemonic==Mnemonic.Mov && row.Op0Kind==OpKind.Register && row.Op0Register==Register.RAX
                    && row.Op1Kind==OpKind.Memory && row.IsIPRelativeMemoryOperand
                    && row.IPRelativeMemoryAddress==site.Slot && row.MemorySize==MemorySize.UInt64)
                    && !(row.Mnemonic==Mnemonic.Test && row.Op0Kind==OpKind.Register && row.Op1Kind==OpKind.Register
                        && row.Op0Register==Register.RAX && row.Op1Register==Register.RAX))return false;
            }
            // Reaching the end without meeting the call site means the shape is not proven.
            return false;
        }

        /// <summary>
        /// Reads a NUL-terminated ASCII string of at most maximum characters from file-backed data,
        /// or returns null.
        /// </summary>
        private static string? ReadName(ApplicationAnalysisContext app,ulong address,int maximum)
        {
            var chars=new List<byte>();var binary=app.Binary;
            // The loop runs maximum+1 times, so the terminator may sit just after a string of full
            // maximum length.
            for(var i=0;i<=maximum;i++){
                // This guard keeps address+i from wrapping past the end of the 64-bit address
                // space.
                if(address>unchecked((ulong)(-1L-i)) || !binary.IsFileBackedData(address+(ulong)i,1)
                    || !binary.TryMapVirtualAddressToRaw(address+(ulong)i,out var raw) || raw<0 || raw>=binary.RawLength)return null;
                var b=binary.GetRawBinaryArray()[raw];
                if(b==0)return System.Text.Encoding.ASCII.GetString(chars.ToArray());
                // Bytes above 127 are not ASCII, so the whole string is refused.
                if(b>127)return null;chars.Add(b);
            }
            // No terminator within the limit means the string is longer than any metadata name.
            return null;
        }

        /// <summary>
        /// True when every byte in [start, end) is file-backed and equal to 0xCC, the x86 int3
        /// byte. An empty range passes.
        /// </summary>
        private static bool IsTrimmedTrapPadding(ApplicationAnalysisContext app,ulong start,ulong end)
        {
            var binary=app.Binary;
            for(var address=start;address<end;address++)
                if(!binary.IsFileBackedData(address,1) || !binary.TryMapVirtualAddressToRaw(address,out var raw)
                    || raw<0 || raw>=binary.RawLength || binary.GetRawBinaryArray()[raw]!=0xCC)return false;
            return true;
        }
    }
}
