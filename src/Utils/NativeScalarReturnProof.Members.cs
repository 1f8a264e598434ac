using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils
{
	internal static partial class NativeScalarReturnProof
	{
		/// <summary>Whether the row writes any part of the floating result register, xmm0.</summary>
		private static bool WritesResultRegister(Instruction instruction, InstructionInfoFactory factory)
			=> factory.GetInfo(instruction).GetUsedRegisters().Any(used => used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite
			                                                            && used.Register.GetFullRegister() == Register.ZMM0);
	}
}
