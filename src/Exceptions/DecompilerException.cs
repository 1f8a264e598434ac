namespace Cpp2IL.Core.Exceptions;

/// <summary>
/// Raised when a method's native code cannot be turned into a certified body. Callers catch it to
/// fall back (drop a lowering, retry without a proof, or leave the method without a body).
/// </summary>
public class DecompilerException : Exception
{
    public DecompilerException(string message) : base(message)
    {
    }
}
