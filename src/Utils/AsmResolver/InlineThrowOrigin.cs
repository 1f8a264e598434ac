using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.Metadata;
using LibCpp2IL.PE;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Recovers the managed method a <c>throw</c> site was compiled from when the Il2Cpp toolchain has
/// made the site inline.
/// </summary>
internal static class InlineThrowOrigin
{
	/// <summary>
	/// Compares instructions by reference.
	/// </summary>
	internal static readonly IEqualityComparer<CilInstruction> Identity = new InstructionIdentity();

	private sealed class InstructionIdentity : IEqualityComparer<CilInstruction>
	{
		public bool Equals(CilInstruction? x, CilInstruction? y) => ReferenceEquals(x, y);

		public int GetHashCode(CilInstruction instruction) => RuntimeHelpers.GetHashCode(instruction);
	}

	/// <summary>
	/// Caches the entry point each initializer address resolves to.
	/// </summary>
	internal sealed class InitializerCache
	{
		private readonly Func<ulong, IReadOnlyList<Instruction>> _read;
		private readonly Dictionary<ulong, ulong> _roots;

		public InitializerCache(Func<ulong, IReadOnlyList<Instruction>> read)
		{
			_read = read;
			_roots = new Dictionary<ulong, ulong>();
		}

		internal ulong Normalize(ulong address)
		{
			if (_roots.TryGetValue(address, out var root))
				return root;

			root = NormalizeInitializer(address, _read);
			_roots.Add(address, root);
			return root;
		}
	}

	/// <summary>
	/// Resolves the throwing sites for every destination that carries no method token.
	/// </summary>
	/// <param name="methods">Every recovered method body, decoded or not.</param>
	/// <returns>
	/// Each elided call in <paramref name="methods"/> mapped to the method it was compiled from.
	/// </returns>
	internal static Dictionary<CilInstruction, MethodDefinition> Read(IEnumerable<MethodAnalysisContext>? methods)
	{
		var result = new Dictionary<CilInstruction, MethodDefinition>(Identity);
		if (methods == null)
			return result;

		var resolved = methods.Where(m => m.GetExtraData<MethodDefinition>("AsmResolverMethod")?.CilMethodBody != null).ToArray();
		var definitions = resolved.Where(m => m.Definition != null)
				.GroupBy(m => m.Definition!)
				.Where(g => g.Count() == 1)
				.ToDictionary(g => g.Key, g => g.Single().GetExtraData<MethodDefinition>("AsmResolverMethod")!);

		var proofs = new List<(MethodAnalysisContext Host, CilInstruction[] Sites, Instruction[] Code, Func<ulong, bool> Initializer)>();
		var cache = new Dictionary<ApplicationAnalysisContext, InitializerCache>();

		foreach (var context in resolved)
		{
			var calls = context.GetExtraData<MethodDefinition>("AsmResolverMethod")!.CilMethodBody!.Instructions
					.Where(i => i.OpCode.Code == CilCode.Call)
					.ToArray();
			if (calls.Length == 0 || context.Definition is null || context.UnderlyingPointer == 0 || context.AppContext.InstructionSet is not X86InstructionSet || !SupportsThrowAbi(context.AppContext.Binary))
				continue;

			try
			{
				var app = context.AppContext;
				var initializeRuntimeMetadata = app.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_initialize_runtime_metadata;
				if (initializeRuntimeMetadata == 0)
					continue;

				if (!cache.TryGetValue(app, out var initializerCache))
					cache.Add(app, initializerCache = new InitializerCache(target => X86Utils.GetMethodBodyAtVirtAddressNew(target, true, app.Binary).ToArray()));

				var initializer = initializerCache.Normalize(initializeRuntimeMetadata);

				var code = X86Utils.Disassemble(context).ToArray();

				var raise = app.GetOrCreateKeyFunctionAddresses().il2cpp_codegen_raise_exception;
				if (raise == 0)
				{
					proofs.Add((context, calls, code, a => initializer != 0 && initializerCache.Normalize(a) == initializer));
					continue;
				}

				var sites = ReadSites(code.ToArray(), raise, a => initializer != 0 && initializerCache.Normalize(a) == initializer, a =>
						{
							var global = app.LibCpp2IlContext.GetMethodGlobalByAddress(a);
							return global is not null && definitions.TryGetValue(global.AsMethod(), out var m) ? m : null;
						})
						.ToArray();

				if (!Uniform(sites, calls.Length, out var origin))
					continue;

				foreach (var call in calls)
					result[call] = origin;
			}
			catch (Exception)
			{
				// One method this library cannot follow must not discard the rest of the catalogue.
			}
		}

		var owners = new Dictionary<ApplicationAnalysisContext, HashSet<ulong>>();
		foreach (var proof in proofs)
			foreach (var destination in DirectTargets(proof.Code).Distinct())
			{
				try
				{
					if (!ProvesTerminalCallee(ReadSites(proof.Code, destination, proof.Initializer, a =>
						{
							var global = proof.Host.AppContext.LibCpp2IlContext.GetMethodGlobalByAddress(a);
							return global is not null && definitions.TryGetValue(global.AsMethod(), out var m) ? m : null;
						}), proof.Sites.Length, proof.Host.GetExtraData<MethodDefinition>("AsmResolverMethod")))
						continue;
					if (!IsTerminalHelper(X86Utils.GetMethodBodyAtVirtAddressNew(destination, true, proof.Host.AppContext.Binary).ToArray()))
						continue;
					if (!owners.TryGetValue(proof.Host.AppContext, out var terminals))
						owners[proof.Host.AppContext] = terminals = new HashSet<ulong>();
					terminals.Add(destination);
				}
				catch (Exception)
				{
					// A wrapper this library cannot follow is merely left unproved.
				}
			}

		foreach (var proof in proofs)
		{
			if (!owners.TryGetValue(proof.Host.AppContext, out var terminals))
				continue;

			try
			{
				var sites = terminals.SelectMany(target => ReadSites(proof.Code, target, proof.Initializer, a =>
						{
							var global = proof.Host.AppContext.LibCpp2IlContext.GetMethodGlobalByAddress(a);
							return global is not null && definitions.TryGetValue(global.AsMethod(), out var m) ? m : null;
						}))
						.ToArray();

				if (!Uniform(sites, proof.Sites.Length, out var origin))
					continue;

				foreach (var site in proof.Sites)
					result[site] = origin;
			}
			catch (Exception)
			{
				// A host this library cannot follow is merely left unresolved.
			}
		}

		return result;
	}

	/// <summary>
	/// Whether every site agrees on one method and that method is <paramref name="callee"/>.
	/// </summary>
	internal static bool ProvesTerminalCallee(IReadOnlyList<MethodDefinition?> sites, int count, MethodDefinition? callee)
		=> Uniform(sites, count, out var origin) && origin == callee;

	/// <summary>
	/// Every direct near call target in the body.
	/// </summary>
	internal static IEnumerable<ulong> DirectTargets(IReadOnlyList<Instruction> code)
	{
		foreach (var instruction in code)
		{
			if (instruction.Mnemonic == Mnemonic.Call && instruction.Op0Kind == OpKind.NearBranch64)
				yield return instruction.NearBranchTarget;
		}
	}

	/// <summary>
	/// Whether the body runs straight-line into a direct call that is followed by <c>int3</c>.
	/// </summary>
	internal static bool IsTerminalHelper(IReadOnlyList<Instruction> code)
	{
		var index = 0;
		while (index < code.Count && code[index].Code != Code.Int3)
		{
			if (code[index].FlowControl is not (FlowControl.Next or FlowControl.Call) || code[index].IsInvalid)
				return false;

			index++;
		}

		return index > 0 && index < code.Count
			&& code[index - 1].Mnemonic == Mnemonic.Call
			&& code[index - 1].Op0Kind == OpKind.NearBranch64;
	}

	internal static bool SupportsThrowAbi(Il2CppBinary binary) => binary is LibCpp2IL.PE.PE && !binary.is32Bit;

	/// <summary>
	/// Follows jump thunks and stack-probe wrappers from <paramref name="address"/> to the body they lead to,
	/// giving up after four hops.
	/// </summary>
	internal static ulong NormalizeInitializer(ulong address, Func<ulong, IReadOnlyList<Instruction>> read)
	{
		for (var hop = 0; hop < 4; hop++)
		{
			var code = read(address);

			// An optional "mov dl, 0/1" may precede the jump.
			var jump = 0;
			if (code.Count >= 2
				&& code[0].Mnemonic == Mnemonic.Mov
				&& code[0].Op0Register == Register.DL
				&& code[0].Op1Kind == OpKind.Immediate8
				&& code[0].Immediate8 <= 1)
				jump = 1;

			if (code.Count > jump
				&& code[jump].FlowControl == FlowControl.UnconditionalBranch
				&& code[jump].Op0Kind is OpKind.NearBranch32 or OpKind.NearBranch64)
			{
				address = code[jump].NearBranchTarget;
				continue;
			}

			// sub rsp, 40; call target; lock or dword ptr [rsp], 0; add rsp, 40; ret
			if (code.Count >= 5
				&& code[0].Mnemonic == Mnemonic.Sub && code[0].Op0Register == Register.RSP && code[0].Op1Kind == OpKind.Immediate8to64 && code[0].Immediate8to64 == 40
				&& code[1].Mnemonic == Mnemonic.Call && code[1].Op0Kind == OpKind.NearBranch64
				&& code[2].Mnemonic == Mnemonic.Or && code[2].HasLockPrefix && code[2].Op0Kind == OpKind.Memory
				&& code[2].MemoryBase == Register.RSP && code[2].MemoryIndex == Register.None && code[2].MemoryDisplacement64 == 0
				&& code[2].MemorySize == MemorySize.UInt32 && code[2].Op1Kind == OpKind.Immediate8to32 && code[2].Immediate8to32 == 0
				&& code[3].Mnemonic == Mnemonic.Add && code[3].Op0Register == Register.RSP && code[3].Op1Kind == OpKind.Immediate8to64 && code[3].Immediate8to64 == 40
				&& code[4].Code == Code.Retnq)
			{
				address = code[1].NearBranchTarget;
				continue;
			}

			return address;
		}

		return 0;
	}

	/// <summary>
	/// Whether exactly <paramref name="count"/> sites were read and all of them name the same method.
	/// </summary>
	internal static bool Uniform(IReadOnlyList<MethodDefinition?> sites, int count, [NotNullWhen(true)] out MethodDefinition? origin)
	{
		origin = null;
		if (count == 0 || sites.Count != count || sites.Any(m => m == null) || sites.Distinct().Count() != 1)
			return false;

		origin = sites[0]!;
		return true;
	}

	/// <summary>
	/// For every direct call to <paramref name="raise"/>, the method whose metadata slot is initialized and passed
	/// as the exception's origin just before it, or <c>null</c> where the call does not follow that shape.
	/// </summary>
	internal static IReadOnlyList<MethodDefinition?> ReadSites(IReadOnlyList<Instruction> code, ulong raise, Func<ulong, bool> initializer, Func<ulong, MethodDefinition?> methodAt)
	{
		var sites = new List<MethodDefinition?>();
		for (var index = 0; index < code.Count; index++)
		{
			var call = code[index];
			if (call.Mnemonic != Mnemonic.Call || call.Op0Kind != OpKind.NearBranch64 || call.NearBranchTarget != raise)
				continue;

			MethodDefinition? origin = null;
			if (index >= 4)
			{
				var slot = code[index - 4];
				var initialize = code[index - 3];
				var argument = code[index - 2];
				var exception = code[index - 1];

				// lea rcx, [slot]; call initializer; mov rdx, rax; mov rcx, <non-volatile register>
				var shaped = slot.Mnemonic == Mnemonic.Lea && slot.Op0Register == Register.RCX && slot.IsIPRelativeMemoryOperand
					&& initialize.Mnemonic == Mnemonic.Call && initialize.Op0Kind == OpKind.NearBranch64 && initializer(initialize.NearBranchTarget)
					&& argument.Mnemonic == Mnemonic.Mov && argument.Op0Register == Register.RDX && argument.Op1Kind == OpKind.Register && argument.Op1Register == Register.RAX
					&& exception.Mnemonic == Mnemonic.Mov && exception.Op0Register == Register.RCX && exception.Op1Kind == OpKind.Register
					&& exception.Op1Register is Register.RBX or Register.RBP or Register.RSI or Register.RDI
						or Register.R12 or Register.R13 or Register.R14 or Register.R15;

				if (shaped
					&& !code.Any(i => i.FlowControl == FlowControl.IndirectBranch)
					&& !code.Any(i => i.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch
						&& i.NearBranchTarget > slot.IP && i.NearBranchTarget <= call.IP))
					origin = methodAt(slot.IPRelativeMemoryAddress);
			}

			sites.Add(origin);
		}

		return sites;
	}
}
