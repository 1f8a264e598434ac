/*
 * Versions a stack frame's memory so that chosen reads at chosen instructions can be asked which
 * store supplies their value and whether a captured value reaches a later read unchanged. The
 * constructor checks the requests and call contracts, then rewrites each instruction's effect
 * list, adding synthetic Read effects before and after it and replacing or bounding call effects
 * on the frame. It hands those lists to MemorySsa.Build and keeps the resulting reads by request.
 * A stamp taken at build time gates every query, so answers lapse once a recorded fact changes or
 * a contract's StillValid returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
namespace Cpp2IL.Core.Analysis;
public sealed class FrameHomeVersions
{
 readonly ISILControlFlowGraph _graph;
 readonly MemoryStorage _frame;
 readonly IReadOnlyDictionary<Instruction,IReadOnlyList<MemoryEffect>> _input;
 readonly Dictionary<Instruction,IReadOnlyList<MemoryEffect>> _effects=new();
 readonly IReadOnlyDictionary<Instruction,FrameHomeCallEffects> _calls;
 /// <summary>
 /// Where each request's synthetic Read sits: its block, the instruction's index in that block, and
 /// its position in the rewritten effect list, which is the offset MemorySsa keys reads by.
 /// </summary>
 readonly Dictionary<FrameHomeReadRequest,(Block Block,int Index,int Offset)> _points=new();
 readonly Dictionary<FrameHomeReadRequest,MemoryRead> _reads=new();
 readonly IReadOnlyDictionary<(Instruction Instruction,int Index),int>? _widths;
 /// <summary>
 /// Snapshot from Stamp() that IsCurrent compares against; it is empty when construction stops at
 /// validation.
 /// </summary>
 readonly object?[] _stamp;
 public string? Failure{get;}
 FrameHomeVersions(ISILControlFlowGraph graph,MemoryStorage frame,IReadOnlyDictionary<Instruction,IReadOnlyList<MemoryEffect>> effects,IEnumerable<FrameHomeReadRequest> requests,IReadOnlyDictionary<Instruction,FrameHomeCallEffects>? calls,IReadOnlyDictionary<(Instruction,int),int>? widths,int stateLimit,int iterationLimit)
 {
  _graph=graph;_frame=frame;_input=effects;_calls=calls??new Dictionary<Instruction,FrameHomeCallEffects>();_widths=widths;
  var queries=requests.Distinct().ToArray();
  var locations=graph.Blocks.SelectMany(b=>b.Instructions.Select((r,i)=>(r,b,i))).ToArray();
  // A request is rejected unless it reads the frame, is positioned Before or After, and names an
  // instruction found exactly once in the graph. A contract must sit on a call or indirect call
  // occurring once, supply both StillValid and Effects, and touch only the frame. Any miss sets
  // Failure and leaves no points, reads or effects.
  if(queries.Any(q=>q.Location.Storage!=frame||q.Position is not(FrameHomeReadPosition.Before or FrameHomeReadPosition.After)||locations.Count(p=>p.r==q.Instruction)!=1)||_calls.Any(p=>locations.Count(r=>r.r==p.Key)!=1||!(p.Key.IsCall||p.Key.OpCode==OpCode.IndirectCall)||p.Value.StillValid==null||p.Value.Effects==null||p.Value.Effects.Any(e=>e.Location.Storage!=frame)))
  {Failure="invalid-frame-query-or-contract";_stamp=Array.Empty<object?>();return;}
  _stamp=Stamp();
  // Returning here leaves _effects and _reads empty, so TryRead and both queries return false.
  if(!ContractsValid()){Failure="withdrawn-call-contract";return;}
  foreach(var(row,block,index)in locations)
  {
   var source=effects.GetValueOrDefault(row,Array.Empty<MemoryEffect>()); var rewritten=new List<MemoryEffect>();
   // Synthetic reads for one position get consecutive offsets in request order. Before reads
   // precede all of the instruction's own effects, and After reads follow them.
   void AddQueries(FrameHomeReadPosition position)
   {foreach(var q in queries.Where(q=>q.Instruction==row&&q.Position==position)){_points.Add(q,(block,index,rewritten.Count));rewritten.Add(new(MemoryEffectKind.Read,q.Location,null));}}
   AddQueries(FrameHomeReadPosition.Before);
   if(row.IsCall||row.OpCode==OpCode.IndirectCall)
   {
    // With a contract, the call's own frame effects are dropped except Pin effects, and the
    // contract's effects stand in for them. Without one, a ClobberStorage on the frame is
    // appended, so no frame value is treated as surviving the call.
    if(_calls.TryGetValue(row,out var contract)){rewritten.AddRange(source.Where(e=>e.Kind==MemoryEffectKind.Pin||e.Location.Storage!=frame));rewritten.AddRange(contract.Effects!);}
    else {rewritten.AddRange(source);rewritten.Add(new(MemoryEffectKind.ClobberStorage,new(frame,0,1),null,"uncertified-frame-call"));}
   }
   else rewritten.AddRange(source);
   AddQueries(FrameHomeReadPosition.After);
   _effects[row]=rewritten.ToArray();
  }
  var ssa=MemorySsa.Build(graph,_effects,stateLimit,iterationLimit);Failure=ssa.Failure;
  // A request whose read MemorySsa did not produce is absent from _reads, and TryRead reports
  // false for it.
  foreach(var(query,point)in _points){if(ssa.Reads.TryGetValue((query.Instruction,point.Offset),out var read))_reads.Add(query,read);}
 }
 /// <summary>Builds frame SSA from explicitly supplied effects.</summary>
 public static FrameHomeVersions Build(ISILControlFlowGraph graph,MemoryStorage frame,IReadOnlyDictionary<Instruction,IReadOnlyList<MemoryEffect>> effects,IEnumerable<FrameHomeReadRequest> requests,IReadOnlyDictionary<Instruction,FrameHomeCallEffects>? calls=null,int stateLimit=250_000,int iterationLimit=2000)
 =>new(graph,frame,effects,requests,calls,widths:null,stateLimit,iterationLimit);
 /// <summary>Build frame SSA with effects captured from use-site operand widths.</summary>
 public static FrameHomeVersions Build(ISILControlFlowGraph graph,MemoryStorage frame,IReadOnlyDictionary<(Instruction Instruction,int Index),int> widths,IEnumerable<FrameHomeReadRequest> requests,IReadOnlyDictionary<Instruction,FrameHomeCallEffects>? calls=null)
 =>new(graph,frame,MemoryValueModel.CaptureEffects(graph,widths,frame),requests,calls,widths,250_000,2000);
 bool ContractsValid()=>_calls.Values.All(c=>c.StillValid!());
 /// <summary>
 /// Stamp is rebuilt on every check, so this walks the whole graph each time.
 /// </summary>
 public bool IsCurrent=>Failure==null&&ContractsValid()&&_stamp.SequenceEqual(Stamp());
 public bool TryRead(FrameHomeReadRequest query,out MemoryRead read){read=null!;return IsCurrent&&_reads.TryGetValue(query,out read!);}
 /// <summary>Resolve one non-empty, exactly contiguous Phi/Store-only source to a load-width store.</summary>
 public bool TryGetUniqueStore(FrameHomeReadRequest query,out FrameHomeStore store,int budget=250_000)
 {
  store=null!; if(!TryRead(query,out var read))return false;
  // only is the single Store every slice must resolve to. requiredStart is the summed width of the
  // slices already handled. sourceStart is where the first slice begins inside that store.
  MemoryDefinition? only=null; int? sourceStart=null; int requiredStart=0;
  foreach(var slice in read.Slices)
  {
   var seen=new HashSet<(MemoryDefinition Definition,int Source,int Width)>();
   var pending=new Stack<MemorySlice>(); pending.Push(slice);
   var found=false;
   while(pending.TryPop(out var current))
   {
    // The budget counts pops across all slices, and running out yields false rather than a partial
    // answer.
    if(--budget<0)return false;
    if(!seen.Add((current.Definition,current.SourceOffset,current.Width)))continue;
    var definition=current.Definition;
    if(definition.Kind==MemoryDefinitionKind.Store)
    {
     if(only!=null&&!ReferenceEquals(only,definition))return false;
     only=definition;
     found=true;
     // Example: a first slice reaching the store at SourceOffset 2 fixes sourceStart at 2, so a
     // following slice, coming after 4 bytes, must reach it at SourceOffset 6.
     var requiredSourceStart=sourceStart??current.SourceOffset-requiredStart;
     var expectedOccurrence=current.SourceOffset==requiredSourceStart+requiredStart;
     // the slice must lie within its store's width
     if((expectedOccurrence&&current.SourceOffset>=0&&current.SourceOffset+current.Width<=definition.Location.Width)&&(sourceStart==null||sourceStart.Value==requiredSourceStart))
     {sourceStart??=requiredSourceStart;continue;}
     return false;
    }
    // Each incoming slice must be wide enough to hold the requested window, and the offset is
    // shifted into the incoming definition; checked makes an overflowing sum throw. A Phi with no
    // incoming, and any other definition kind, end the search with false.
    if(definition.Kind==MemoryDefinitionKind.Phi&&definition.Incoming.Count>0)
     {
      foreach(var incoming in definition.Incoming)
       if(current.SourceOffset<0||current.SourceOffset>incoming.Slice.Width-current.Width)return false;
       else pending.Push(new MemorySlice(incoming.Slice.Definition,checked(incoming.Slice.SourceOffset+current.SourceOffset),current.Width));
      continue;
     }
    return false;
   }
   // A slice whose Phis only loop back on themselves finds no store and fails.
   if(!found)return false;
   requiredStart+=slice.Width;
  }
  // Empty Slices leave only null. The slices must add up to exactly the requested width, for
  // example two 4-byte slices for an 8-byte location.
  if(only?.Producer==null||sourceStart is not {} start||requiredStart!=query.Location.Width)return false;
  store=new(only,start,requiredStart);return true;
 }
 /// <summary>Proves only the occurrence values identified by exact memory locations.</summary>
 public bool CanForward(FrameHomeReadRequest capture,FrameHomeReadRequest use,int budget=250_000)
 {
  if(!TryRead(capture,out _)||!_reads.ContainsKey(use)||capture.Location!=use.Location) return false;
  var start=_points[capture]; var end=_points[use];
  if(ReferenceEquals(start.Block,end.Block)&&start.Index==end.Index&&start.Offset==end.Offset) return true;
  // The capture must dominate the use and, within one block, come no later than it.
  if(!DominatorInfo.ForDominanceQueries(_graph).Dominates(start.Block,end.Block)||ReferenceEquals(start.Block,end.Block)&&(start.Index>end.Index||(start.Index==end.Index&&start.Offset>end.Offset))) return false;
  // Collects the blocks that can reach the use block; the forward walk only follows successors in
  // this set.
  var reverse=new HashSet<Block>(); var queue=new Queue<Block>(); queue.Enqueue(end.Block);
  while(queue.TryDequeue(out var block)) if(reverse.Add(block)) foreach(var pred in block.Predecessors) queue.Enqueue(pred);
  if(!reverse.Contains(start.Block)) return false;
  var work=new Queue<(Block Block,int Index,int Offset,bool Preserved)>(); var visited=new HashSet<(Block,int,int,bool)>();
  // The walk starts just past the capture's own Read. The flag named Preserved is set once a frame
  // effect from the kill test is seen on the path, and it must be false whenever the walk arrives
  // at the use.
  work.Enqueue((start.Block,start.Index,start.Offset+1,false));
  bool sawUseWithoutKill=false;
  while(work.TryDequeue(out var item)){ if(--budget<0) return false; if(!visited.Add(item)) continue;
   var preserved=item.Preserved;
   for(int i=item.Index;i<item.Block.Instructions.Count;i++)
   {
    var effects=_effects[item.Block.Instructions[i]];
    for(int effect=i==item.Index?item.Offset:0;effect<effects.Count;effect++)
    {
     // This check runs before the kill test, so the use's own Read does not count against itself.
     // Because only Pin is excepted, other overlapping Reads do set the flag.
     if(ReferenceEquals(item.Block,end.Block)&&i==end.Index&&effect==end.Offset){if(preserved)return false;sawUseWithoutKill=true;}
     // Passing the capture point again, around a loop, takes a fresh value, so the path starts
     // clean.
     if(ReferenceEquals(item.Block,start.Block)&&i==start.Index&&effect==start.Offset)preserved=false;
     var e=effects[effect];
     // The capture's value survives every non-frame effect; only a frame clobber
     // or a frame effect overlapping the captured location kills it
     if(e.Kind!=MemoryEffectKind.Pin&&e.Location.Storage==_frame&&(e.Kind==MemoryEffectKind.ClobberStorage||e.Location.Offset<capture.Location.End&&capture.Location.Offset<e.Location.End))
      preserved=true;
    }
   }
   // Any exceptional edge toward the use makes the answer false.
   foreach(var successor in item.Block.Successors.Where(reverse.Contains)){if(_graph.IsExceptionalEdge(item.Block,successor))return false;work.Enqueue((successor,0,0,preserved));}
  }
  // True only if the use was reached at least once and never with the flag set.
  return sawUseWithoutKill;
 }
 object?[] Stamp()
 {
  // Facts are mostly references and scalar properties, compared element by element with Equals.
  // List lengths are included, so added or removed items shift the sequence.
  var facts=new List<object?>{_graph.EntryBlock,_graph.ExitBlock};
  foreach(var b in _graph.Blocks){facts.Add(b);facts.Add(b.Instructions.Count);facts.Add(b.Successors.Count);facts.Add(b.Predecessors.Count);foreach(var s in b.Successors){facts.Add(s);facts.Add(_graph.IsExceptionalEdge(b,s));}facts.AddRange(b.Predecessors);
   foreach(var i in b.Instructions){facts.Add(i);facts.Add(i.Address);facts.Add(i.OpCode);facts.Add(i.Operands.Count);facts.Add(i.NumericConversion);facts.Add(i.WidthExtension);facts.Add(i.ReturnBufferRecovered);facts.Add(i.NativeTrailingReturnBuffer);
    foreach(var o in i.Operands)StampValue(o,new());
    for(int j=0;j<i.Operands.Count;j++)facts.Add(_widths?.GetValueOrDefault((i,j)));
    StampEffects(_input.GetValueOrDefault(i,Array.Empty<MemoryEffect>()));
    facts.Add(_calls.ContainsKey(i)); if(_calls.TryGetValue(i,out var c)){facts.Add(c.StillValid);StampEffects(c.Effects!);}}}
  return facts.ToArray();
  // active holds only the values on the current recursion path. It cuts cycles, while a value
  // shared by two operands is stamped at each occurrence.
  void StampValue(object? value,HashSet<object> active){facts.Add(value); if(value==null||!active.Add(value))return;
   switch(value){case LocalVariable l: facts.Add(l.Register);facts.Add(l.Type);facts.Add(l.IsReturnBuffer);break;
    case AddressOfOperand a: StampValue(a.Value,active);break;
    case FieldReference f: facts.Add(f.Field);facts.Add(f.Offset);facts.Add(f.NativeWidth);facts.Add(f.ResolvedAgainst);facts.Add(f.Field.OverrideOffset);facts.Add(f.Field.OverrideFieldType);facts.Add(f.Field.OverrideAttributes);StampValue(f.Parent,active);StampValue(f.Local,active);StampValue(f.Origin,active);break;
    case MemoryOperand m: facts.Add(m.Addend);facts.Add(m.Scale);facts.Add(m.ValueSize);StampValue(m.Base,active);StampValue(m.Index,active);break;
    case Cpp2IL.Core.Model.Contexts.MethodAnalysisContext cctx: {
     facts.Add(cctx.ReturnType);
     facts.Add(cctx.OverrideAttributes);
     facts.Add(cctx.OverrideImplAttributes);
     facts.Add(cctx.Parameters.Count);
     foreach(var p in cctx.Parameters){facts.Add(p.ParameterType);facts.Add(p.OverrideAttributes);}
     break;
    }
   }
   active.Remove(value);}
  // Each effect's value gets a fresh active set, as each operand does.
  void StampEffects(IReadOnlyList<MemoryEffect>effects){facts.Add(effects.Count);foreach(var e in effects){facts.Add(e.Kind);facts.Add(e.Location);facts.Add(e.Reason);StampValue(e.Value,new());}}
 }
}
