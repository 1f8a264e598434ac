/*
 * Enums classify how a call argument travels and what role each read plays.
 */
namespace Cpp2IL.Core.Analysis;

internal static class NativeUnreadCallInput
{
}

public enum CallArgumentTransport
{
    Integer,
    Floating,
    Pointer
}
