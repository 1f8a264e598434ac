/*
 * Traces floating-point call arguments in x64 PE methods back to where they came from, using both
 * the ISIL graph and the method's native x86 instructions. Root, ImageRoot and ZeroRoot each
 * follow a chain of register-to-register moves backwards from a consumer. Every step must pass a
 * reachability check that walks single-predecessor blocks and gives up at calls or redefinitions.
 * Root ends at a scalar-returning call, ImageRoot at a constant image load, and ZeroRoot at a
 * zeroed vector register. ProducerProof and VectorProof share one cached native-instruction map
 * per method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;
using LibCpp2IL.PE;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class FloatingCallArgumentSurvey
{
	/// <summary>
	/// Maps each surveyed instruction to its argument locals; the extra tables hold facts found for
	/// individual values and instructions.
	/// </summary>
	internal sealed class Results : Dictionary<Instruction, LocalVariable[]>
	{
		/// <summary>
		/// Return values whose float or double type was proven from the calling convention;
		/// MatchesConsumer checks this table before any callee contract.
		/// </summary>
		internal readonly Dictionary<LocalVariable, Il2CppTypeEnum> AbiProven = [];
		/// <summary>
		/// Per instruction, one optional slot per argument holding the native address and memory
		/// operand of a constant image load.
		/// </summary>
		internal readonly Dictionary<Instruction, (ulong Address, MemoryOperand Memory)?[]> ImageLoads = [];
		internal readonly Dictionary<Instruction, int[]> ZeroArguments = [];
	}

	/// <summary>
	/// Width is the proven byte count of the vector write (4, 8 or 16), and 0 means no proof.
	/// </summary>
	internal readonly record struct VectorEvidence(bool IsZero,int Width);

	/// <summary>
	/// Caches the method's native instructions so the producer and vector checks built from one
	/// instance decode the method only once.
	/// </summary>
	private sealed class NativeProof(MethodAnalysisContext method)
	{
		private Dictionary<ulong, NativeInstruction>? native;
		private NativeInstruction[]? rows;
		private Dictionary<ulong, NativeInstruction> Native => native ??= X86Utils.Iterate(method).ToDictionary(row => row.IP);

		/// <summary>
		/// Returns default unless the binary is a 64-bit PE on x86 and a native instruction sits at
		/// the ISIL instruction's address.
		/// </summary>
		internal VectorEvidence Vector(Instruction instruction, Instruction use)
		{
			ApplicationAnalysisContext analysis=method.AppContext;
			if(analysis.Binary is not PE{is32Bit: false}||analysis.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet||instruction.Address==0||instruction.Destination is not LocalVariable destination||!Native.TryGetValue(instruction.Address,out NativeInstruction row))return default;
			// The rows are sorted by IP once, so reachability can be checked in address order.
			rows??=[.. Native.Values.OrderBy(n=>n.IP)];
			return NativeVectorCertificate(rows,row,use.Address,destination.Register.Name,(instruction.Operands.ElementAtOrDefault(1) as LocalVariable)?.Register.Name,use.OpCode==OpCode.IndirectCall);
		}

		/// <summary>
		/// Accepts an indirect call that already carries a float or double native return. A direct
		/// call also qualifies when every method at its target is a static, parameterless,
		/// non-generic scalar getter and the native instruction is a rel32 call to that same
		/// target.
		/// </summary>
		internal bool ScalarProducer(Instruction call)
		{
			if(call.OpCode==OpCode.IndirectCall&&call.NativeVirtualScalarReturn is Il2CppTypeEnum.R4 or Il2CppTypeEnum.R8)return true;
			ApplicationAnalysisContext analysis=method.AppContext;
			if(analysis.Binary is PE{is32Bit:false}&&analysis.InstructionSet is Cpp2IL.Core.InstructionSets.X86InstructionSet&&call.OpCode==OpCode.Call&&call.Address!=0&&!call.NativeDirectTailJump&&call.Operands[0] is ulong target&&analysis.MethodsByAddress.TryGetValue(target,out List<MethodAnalysisContext>? callees)&&HasScalarZeroArgumentContract(callees)&&Native.TryGetValue(call.Address,out NativeInstruction row))return IsDirectProducer(row,target);
			return false;
		}
	}

	/// <summary>
	/// Builds a resolver that decodes the method's native code lazily, on its first query, and
	/// returns the float or double stored at a proven image load, or null.
	/// </summary>
	internal static Func<ulong,MemoryOperand,TypeAnalysisContext,object?> ImageLoadProof(MethodAnalysisContext method)
	{
		Dictionary<ulong,NativeInstruction>? native=null;
		return (address,memory,expected)=>{
			ApplicationAnalysisContext analysis=method.AppContext;
			if(analysis.Binary is not PE{is32Bit:false}||analysis.InstructionSet is not Cpp2IL.Core.InstructionSets.X86InstructionSet||address==0)return null;
			native??=X86Utils.Iterate(method).ToDictionary(row=>row.IP);
			return native.TryGetValue(address,out NativeInstruction row)?ReadImageLiteral(analysis.Binary,row,memory,expected.Type):null;
		};
	}

	/// <summary>
	/// The raw offset must leave room for the whole value. For example, with a 100-byte image and
	/// an 8-byte load, offsets up to 92 are accepted.
	/// </summary>
	internal static object? ReadImageLiteral(LibCpp2IL.Il2CppBinary binary,NativeInstruction row,MemoryOperand memory,Il2CppTypeEnum expected)
	{
		if(!ConstantMemoryRead.IsNameable(memory,binary)||!IsScalarImageLoad(row,memory,expected)||!binary.TryMapVirtualAddressToRaw(unchecked((ulong)memory.Addend),out long raw)||raw<0)return null;
		byte[] raw_binary=binary.GetRawBinaryArray();
		if(raw>raw_binary.Length-memory.ValueSize)return null;
		return expected==Il2CppTypeEnum.R4?(object)BitConverter.ToSingle(raw_binary,checked((int)raw)):BitConverter.ToDouble(raw_binary,checked((int)raw));
	}

	internal static bool IsScalarImageLoad(NativeInstruction row,MemoryOperand memory,Il2CppTypeEnum expected)
	{
		// The native operand must address exactly the ISIL addend, through an RIP-relative address
		// or a bare displacement, with no base or index register. A based operand yields 0, which
		// matches only an addend of 0. The opcode must be movss for a 4-byte R4 load or movsd for
		// an 8-byte R8 load.
		return memory.IsConstant&&row.Op1Kind==OpKind.Memory&&row.MemoryIndex==Register.None&&row.SegmentPrefix==Register.None&&
			(long)(row.IsIPRelativeMemoryOperand?row.IPRelativeMemoryAddress:row.MemoryBase==Register.None?row.MemoryDisplacement64:0)==memory.Addend&&(
			expected==Il2CppTypeEnum.R4&&memory.ValueSize==4&&row.Code==Code.Movss_xmm_xmmm32||expected==Il2CppTypeEnum.R8&&memory.ValueSize==8&&row.Code==Code.Movsd_xmm_xmmm64);
	}

	/// <summary>
	/// Walks back through xmm moves from the consumer, stopping at the first move that reads 4 or 8
	/// bytes of constant memory. The visited set ends the walk on a cycle of locals.
	/// </summary>
	internal static (ulong Address,MemoryOperand Memory)? ImageRoot(ISILControlFlowGraph graph,LocalVariable value,Instruction consumer,IReadOnlyDictionary<LocalVariable,Instruction> definitions)
	{
		HashSet<LocalVariable> visited=[];
		Instruction current=consumer;
		while(visited.Add(value))
		{
			if(!value.Register.Name.StartsWith("xmm",StringComparison.Ordinal)||value.TypeFromSiblingSlotVersion||!definitions.TryGetValue(value,out Instruction? definition)||
				definition.NumericConversion!=null||definition.WidthExtension!=null||!Reaches(graph,definition,current,value.Register.Name)||definition.OpCode!=OpCode.Move)return null;
			if(definition.Address!=0&&definition.Operands[1] is MemoryOperand{IsConstant:true,ValueSize:4 or 8} memory)return (definition.Address,memory);
			if(definition.Operands[1] is not LocalVariable source)return null;
			value=source;
			current=definition;
		}
		return null;
	}

	/// <summary>
	/// Returns the narrowest proven width along a move chain that ends in an immediate 0 proven to
	/// be a vector zeroing. For example, movss xmm1,xmm0 (4) after xorps xmm0,xmm0 (16) gives 4.
	/// Any failure gives 0.
	/// </summary>
	internal static int ZeroRoot(ISILControlFlowGraph graph,LocalVariable value,Instruction consumer,IReadOnlyDictionary<LocalVariable,Instruction> definitions,Func<Instruction,Instruction,VectorEvidence>? evidence)
	{
		HashSet<LocalVariable> visited=[];
		Instruction current=consumer;
		// Starts at int.MaxValue so the first step's width is always smaller and becomes the
		// minimum.
		int width=int.MaxValue;
		if(evidence==null)return 0;
		while(visited.Add(value))
		{
			if(!value.Register.Name.StartsWith("xmm",StringComparison.Ordinal)||value.TypeFromSiblingSlotVersion||!definitions.TryGetValue(value,out Instruction? definition)||
				definition.NumericConversion!=null||definition.WidthExtension!=null||!ZeroReaches(graph,definition,current,value.Register.Name,evidence)||definition.OpCode!=OpCode.Move||definition.Operands.Count!=2)return 0;
			VectorEvidence proof=evidence(definition,current);
			if(proof.Width<=0)return 0;
			width=Math.Min(width,proof.Width);
			if(definition.Operands[1] is int zero)return zero==0&&proof.IsZero?width:0;
			if(definition.Operands[1] is not LocalVariable source)return 0;
			value=source;
			current=definition;
		}
		return 0;
	}

	/// <summary>
	/// Like Reaches, but writes to sub-slots named register plus "_" may appear between definition
	/// and use when each is a move of 0 with native zero evidence.
	/// </summary>
	private static bool ZeroReaches(ISILControlFlowGraph graph,Instruction definition,Instruction use,string register,Func<Instruction,Instruction,VectorEvidence> evidence)
	{
		Block? block=graph.FindBlockByInstruction(use);
		if(block==null)return false;
		int index=block.Instructions.IndexOf(use)-1;
		HashSet<Block> visited=[];
		while(visited.Add(block))
		{
			for(int i=index;i>=0;i--)
			{
				Instruction evidenceInstruction=block.Instructions[i];
				if(ReferenceEquals(evidenceInstruction,definition))return true;
				if(evidenceInstruction.IsCall||evidenceInstruction.OpCode==OpCode.IndirectCall)return false;
				if(evidenceInstruction.Destination is not LocalVariable destination)continue;
				if(destination.Register.Name==register)return false;
				if(destination.Register.Name.StartsWith(register+"_",StringComparison.Ordinal))
				{
					if(evidenceInstruction is not{OpCode:OpCode.Move,Operands:[_,int zero],NumericConversion:null,WidthExtension:null}||zero!=0||!evidence(evidenceInstruction,use).IsZero)return false;
				}
			}
			// Stops at a merge point, because a value from another path could reach the use there.
			if(block.Predecessors.Count!=1)return false;
			block=block.Predecessors[0];
			index=block.Instructions.Count-1;
		}
		return false;
	}

	/// <summary>
	/// The delegate's Target is the NativeProof instance, which VectorProof recovers later.
	/// </summary>
	internal static Func<Instruction,bool>? ProducerProof(MethodAnalysisContext method)=>new NativeProof(method).ScalarProducer;

	/// <summary>
	/// Works only on a delegate from ProducerProof and returns null for any other delegate. This
	/// lets the vector check reuse the same cached native map.
	/// </summary>
	internal static Func<Instruction,Instruction,VectorEvidence>? VectorProof(Func<Instruction,bool>? producer)
	{
		if(producer?.Target is not NativeProof proof)return null;
		return proof.Vector;
	}

	/// <summary>
	/// Both operands must be xmm registers, and the first must be the register named before the
	/// first "_" of the ISIL destination. A xorps, xorpd or pxor of a register with itself zeroes
	/// all 16 bytes.
	/// </summary>
	internal static VectorEvidence NativeVectorEvidence(NativeInstruction row,string destination)
	{
		string root=destination.Split('_')[0];
		if(row.OpCount!=2||row.Op0Kind!=OpKind.Register||row.Op1Kind!=OpKind.Register||!root.StartsWith("xmm",StringComparison.Ordinal)||X86Utils.GetRegisterName(row.Op0Register)!=root||!X86Utils.GetRegisterName(row.Op1Register).StartsWith("xmm",StringComparison.Ordinal))
			return default;
		if((row.Mnemonic==Mnemonic.Xorps||row.Mnemonic is Mnemonic.Xorpd or Mnemonic.Pxor)&&row.Op0Register==row.Op1Register)return new(true,16);
		int width=row.Mnemonic switch{Mnemonic.Movss=>4,Mnemonic.Movsd=>8,Mnemonic.Movapd or Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movupd or Mnemonic.Movups=>16,_=>0};
		return new(false,width);
	}

	internal static VectorEvidence NativeVectorCertificate(IReadOnlyList<NativeInstruction> rows,NativeInstruction definition,ulong use,string destination,string? source,bool indirectUse=false)
	{
		VectorEvidence proof=NativeVectorEvidence(definition,destination);
		// Rejects four cases: an instruction with no width; an indirect use with no native
		// indirect branch or call at its address; a non-zeroing move whose native source register
		// differs from the ISIL source; and a definition that NativeVectorReaches does not accept
		// for the destination's root register.
		return proof.Width==0||indirectUse&&!rows.Any(n=>n.IP==use&&n.FlowControl is FlowControl.IndirectBranch or FlowControl.IndirectCall)||!proof.IsZero&&(source==null||source.Split('_')[0]!=X86Utils.GetRegisterName(definition.Op1Register))||!NativeVectorReaches(rows,definition.IP,use,destination.Split('_')[0])?default:proof;
	}

	internal static bool IsDirectProducer(NativeInstruction row,ulong target)=>row.Code==Code.Call_rel32_64&&row.NearBranchTarget==target;

	/// <summary>
	/// Every candidate must return the same scalar type, so a float getter and a double getter
	/// sharing one address fail.
	/// </summary>
	internal static bool HasScalarZeroArgumentContract(IEnumerable<MethodAnalysisContext> methods)
	{
		MethodAnalysisContext[] all=methods.ToArray();
		return all.Length!=0&&all.All(target=>target.IsStatic&&target.Parameters.Count==0&&target.GenericParameters.Count==0&&target.ReturnType.Type is Il2CppTypeEnum.R4 or Il2CppTypeEnum.R8)&&
			all.Select(target=>target.ReturnType.Type).Distinct().Count()==1;
	}

	/// <summary>
	/// Follows xmm moves back to a call result in xmm0 that is not a return buffer. At least one
	/// move must lie between the call and the consumer, and the producer proof must accept the
	/// call; a null producer fails.
	/// </summary>
	internal static LocalVariable? Root(ISILControlFlowGraph graph,LocalVariable value,Instruction consumer,IReadOnlyDictionary<LocalVariable,Instruction> definitions,Func<Instruction,bool>? producer)
	{
		HashSet<LocalVariable> visited=[];
		Instruction current=consumer;
		// Set after the first move, so a consumer that reads the call result directly returns
		// null.
		bool hasHelper=false;
		while(visited.Add(value))
		{
			if(!value.Register.Name.StartsWith("xmm",StringComparison.Ordinal)||value.TypeFromSiblingSlotVersion||!definitions.TryGetValue(value,out Instruction? definition)||
				definition.NumericConversion!=null||definition.WidthExtension!=null||!Reaches(graph,definition,current,value.Register.Name))return null;
			if(definition.OpCode is OpCode.Call or OpCode.IndirectCall)
			{
				if(!hasHelper||value.Register.Name!="xmm0"||value.IsReturnBuffer||producer?.Invoke(definition)!=true)return null;
				return value;
			}
			if(definition is not{OpCode:OpCode.Move,Operands:[_,LocalVariable source]})return null;
			hasHelper=true;
			value=source;
			current=definition;
		}
		return null;
	}

	internal static bool MatchesConsumer(LocalVariable value,TypeAnalysisContext expected,IReadOnlyDictionary<LocalVariable,Instruction> definitions,IReadOnlyDictionary<Instruction,LocalVariable[]>? survey=null)
	{
		if(!definitions.TryGetValue(value,out Instruction? definition)||definition.OpCode!=OpCode.Call||value.Type?.Type!=expected.Type)return false;
		// A proven ABI type overrides the callee contracts. If the call operand is a method, its
		// declared return type must also agree.
		if(survey is Results results&&results.AbiProven.TryGetValue(value,out Il2CppTypeEnum proven))return proven==expected.Type&&(definition.Operands[0] is not MethodAnalysisContext proofTarget||proofTarget.ReturnType.Type==proven);
		if(definition.Operands[0] is MethodAnalysisContext target&&(HasScalarZeroArgumentContract([target])||HasVirtualScalarContract(definition,target)))return target.ReturnType.Type==expected.Type;
		return false;
	}

	/// <summary>
	/// Covers instance virtual getters that are not concrete generic instantiations, and only when
	/// the native scalar return equals the declared return type.
	/// </summary>
	internal static bool HasVirtualScalarContract(Instruction call,MethodAnalysisContext target)
	{
		return call.NativeVirtualScalarReturn is Il2CppTypeEnum.R4 or Il2CppTypeEnum.R8&&target is{IsStatic:false,IsVirtual:true,Parameters.Count:0,GenericParameters.Count:0} and not ConcreteGenericMethodAnalysisContext&&
			call.NativeVirtualScalarReturn==target.ReturnType.Type;
	}

	/// <summary>
	/// Scans backwards from just before the use, block by block through sole predecessors. It
	/// succeeds on reaching the definition instruction itself and fails on any call or on any write
	/// to the exact register name.
	/// </summary>
	private static bool Reaches(ISILControlFlowGraph graph,Instruction definition,Instruction use,string register)
	{
		Block? block=graph.FindBlockByInstruction(use);
		if(block==null)return false;
		int index=block.Instructions.IndexOf(use)-1;
		HashSet<Block> visited=[];
		while(visited.Add(block))
		{
			for(int i=index;i>=0;i--)
			{
				Instruction evidence=block.Instructions[i];
				if(ReferenceEquals(evidence,definition))return true;
				if(evidence.IsCall||evidence.OpCode==OpCode.IndirectCall||evidence.Destination is LocalVariable{Register.Name:var other}&&other==register)return false;
			}
			if(block.Predecessors.Count!=1)return false;
			block=block.Predecessors[0];
			index=block.Instructions.Count-1;
		}
		return false;
	}
}
