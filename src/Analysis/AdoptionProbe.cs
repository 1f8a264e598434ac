/*
 * Logs accept or refuse outcomes to standard error, prefixed with ADOPT, as a switchable
 * diagnostic.
 */
using System;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Analysis;

internal static class AdoptionProbe
{
    /// <summary>
    /// Read once at class initialization, so setting the variable afterwards has no effect.
    /// </summary>
    private static readonly bool Enabled = Environment.GetEnvironmentVariable("CPP2IL_ADOPT_PROBE") != null;

    // Always returns null.
    internal static LocalVariable Refuse(string reason)
    {
        Record("REFUSE " + reason);
        return null;
    }

    internal static void Accept()
    {
        Record("ACCEPT");
    }

    private static void Record(string key)
    {
        if (Enabled)
            Console.Error.WriteLine("ADOPT " + key);
    }
}
