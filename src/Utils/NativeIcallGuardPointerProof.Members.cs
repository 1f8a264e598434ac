using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal sealed partial class NativeIcallGuardPointerProof
{
	/// <summary>
	/// The global slot whose pointer-sized content <paramref name="register"/> holds after the instruction at
	/// <paramref name="index"/>: a load from the slot, a copy of a register holding it, or an instruction leaving the
	/// register alone (a call keeps only the callee-saved registers). Null when unknown.
	/// </summary>
	private ulong? After(int index, Register register, ref int budget)
	{
		var row = _body[index];
		if (row.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
			return register is Register.RAX or Register.RCX or Register.RDX or Register.R8 or Register.R9 or Register.R10 or Register.R11
				? null : Before(index, register, ref budget);
		if (!_factory.GetInfo(row).GetUsedRegisters().Any(u => u.Register.GetFullRegister() == register &&
		        u.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
			return Before(index, register, ref budget);
		if (row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Register || row.Op0Register != register)
			return null;
		if (row.Op1Kind == OpKind.Memory)
			return row.IsIPRelativeMemoryOperand && row.MemorySize == MemorySize.UInt64 ? row.IPRelativeMemoryAddress : null;
		return row.Op1Kind == OpKind.Register && row.Op1Register.IsGPR64() ? Before(index, row.Op1Register, ref budget) : null;
	}
}
