/*
 * Picks the method a caller should target for an instance internal call. If the caller may access
 * the certified method, that method is used. Otherwise the choice is the single accessible sibling
 * in the same type that shares its native pointer and return type. Supported limits both sides to
 * non-generic, parameterless instance methods with supported receivers and no overrides.
 */
using Cpp2IL.Core.Model.Contexts;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallReceiverAliases
{
    internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext certified, out MethodAnalysisContext target)
    {
        target = certified;
        if (NativeInlinedPInvoke.Accessible(certified, caller)) return true;
        // An instance method that shares the caller's own native pointer yields no alias.
        if (!certified.IsStatic && certified.UnderlyingPointer != 0 && certified.UnderlyingPointer == caller.UnderlyingPointer) return false;
        if (!Supported(certified)) return false;
        MethodAnalysisContext? selected = null;
        foreach (var method in certified.DeclaringType!.Methods)
        {
            if (method == certified || !Supported(method) || method.UnderlyingPointer != certified.UnderlyingPointer || method.DeclaringType != certified.DeclaringType || !SameReturnType(method.DefaultReturnType, certified.DefaultReturnType) || !NativeInlinedPInvoke.Accessible(method, caller)) continue;
            // A second matching sibling makes the choice ambiguous, so selection fails instead of
            // picking one.
            if (selected != null) return false;
            selected = method;
        }
        if (selected == null) return false;
        target = selected;
        return true;
    }

    private static bool Supported(MethodAnalysisContext method)
    {
        return !method.IsStatic
            && NativeInlinedIcall.HasSupportedReceiver(method)
            && method.UnderlyingPointer != 0
            && method.Parameters.Count == 0
            && method.GenericParameters.Count == 0
            && method.DeclaringType!.GenericParameters.Count == 0
            && !GenericInstantiation.HasAnyGenericParameters(method.DeclaringType)
            && method.OverrideAttributes == null
            && method.OverrideImplAttributes == null
            && method.OverrideReturnType == null;
    }

    private static bool SameReturnType(TypeAnalysisContext left, TypeAnalysisContext right)
    {
        // Distinct array contexts still match when their element types match. Example: two
        // separate int[] contexts match, and a rank-2 array matches only another rank-2 array with
        // the same element type.
        return left == right || left is SzArrayTypeAnalysisContext leftArray && right is SzArrayTypeAnalysisContext rightArray && SameReturnType(leftArray.ElementType, rightArray.ElementType)
            || left is ArrayTypeAnalysisContext leftMatrix && right is ArrayTypeAnalysisContext rightMatrix && leftMatrix.Rank == rightMatrix.Rank && SameReturnType(leftMatrix.ElementType, rightMatrix.ElementType);
    }
}
