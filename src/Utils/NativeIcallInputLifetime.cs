/*
 * Declares the shapes used for native icall input tracking: an input register with a width, a home
 * slot, and a write-access test.
 */
namespace Cpp2IL.Core.Utils;

using Cpp2IL.Core.Analysis;
using Iced.Intel;

internal static partial class NativeIcallInputLifetime
{
	internal sealed record Input(Register Register, int Width);
	private sealed record Home(ulong Setup, Register Register, long Offset, int Width);
	/// <summary>
	/// True for access kinds that may write the operand, including conditional and read-write
	/// forms.
	/// </summary>
	private static bool Writes(OpAccess access) =>
		access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
