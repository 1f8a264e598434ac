using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// The runtime helper that resolves a generic virtual method for a receiver (its result is a <c>MethodInfo*</c>
/// whose virtual method pointer is then called). Unexported, so it is recognised by what it is not: native code
/// outside every managed body and every known allocation, initialisation or raise helper.
/// </summary>
internal static class NativeGenericVirtualLookup
{
    internal static bool IsHelper(MethodAnalysisContext method, ulong address)
    {
        var app = method.AppContext;
        return address != 0
               && !app.MethodsByAddress.ContainsKey(address)
               && !app.GetOrCreateKeyFunctionAddresses().IsKeyFunctionAddress(address)
               && app.Binary.IsFileBackedData(address, 1);
    }
}
