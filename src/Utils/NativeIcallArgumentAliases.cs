using System.Reflection;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Utils
{
    internal static class NativeIcallArgumentAliases
    {
        /// <summary>
        /// On a false result target still holds certified, so callers must check the return value
        /// before using it.
        /// </summary>
        internal static bool TrySelect(MethodAnalysisContext caller, MethodAnalysisContext certified, out MethodAnalysisContext? target)
        {
            target = certified;
            if (NativeInlinedPInvoke.Accessible(certified, caller)) return true;
            // When the caller sits at the certified method's own native address, no alias is
            // searched.
            if (!Supported(certified) || caller.UnderlyingPointer == certified.UnderlyingPointer) return false;

            MethodAnalysisContext? selected = null;
            foreach (var candidate in certified.DeclaringType!.Methods)
            {
                if (ReferenceEquals(candidate, certified) || candidate.UnderlyingPointer != certified.UnderlyingPointer ||
                    !ReferenceEquals(candidate.DeclaringType, certified.DeclaringType) || candidate.IsStatic != certified.IsStatic ||
                    candidate.Parameters.Count != certified.Parameters.Count || !Supported(candidate) ||
                    !SameType(candidate.DefaultReturnType, certified.DefaultReturnType) ||
                    !NativeInlinedPInvoke.Accessible(candidate, caller))
                    continue;

                var parameters = true;
                // A mismatch in type or attributes at any parameter index rejects the candidate.
                for (int i = 0; i < candidate.Parameters.Count; i++)
                    if (!SameType(candidate.Parameters[i].DefaultParameterType, certified.Parameters[i].DefaultParameterType) ||
                        candidate.Parameters[i].DefaultAttributes != certified.Parameters[i].DefaultAttributes)
                        parameters = false;

                if (!parameters) continue;
                // A second match makes the choice ambiguous, so the search fails instead of
                // picking one.
                if (selected != null) return false;
                selected = candidate;
            }

            if (selected == null) return false;
            target = selected;
            return true;
        }

        private static bool Supported(MethodAnalysisContext method)
        {
            // Rejects instance methods with no parameters, methods with pointer 0 and methods with
            // their own generic parameters.
            if (!method.IsStatic && method.Parameters.Count == 0 || !NativeInlinedIcall.HasSupportedReceiver(method) ||
                method.UnderlyingPointer == 0 || method.GenericParameters.Count != 0)
                return false;
            var declaringType = method.DeclaringType;
            // Generic declaring types, RTSpecialName members and any overridden attributes, return
            // type or parameter types also rule a method out.
            if (declaringType == null || declaringType.GenericParameters.Count != 0 ||
                GenericInstantiation.HasAnyGenericParameters(declaringType) ||
                method.DefaultAttributes.HasFlag(MethodAttributes.RTSpecialName) ||
                method.OverrideAttributes.HasValue || method.OverrideImplAttributes.HasValue || method.OverrideReturnType != null ||
                !method.Parameters.TrueForAll(p => !p.OverrideAttributes.HasValue && p.OverrideParameterType == null))
                return false;
            return NativeIcallArgumentProof.Arguments(method) != null;
        }

        /// <summary>
        /// Distinct contexts match when both are by-ref, both single-dimension arrays or both
        /// arrays of equal rank, with element types compared recursively. For example, two separate
        /// int[] contexts with the same int element context match.
        /// </summary>
        private static bool SameType(TypeAnalysisContext left, TypeAnalysisContext right) =>
            ReferenceEquals(left, right) || left is ByRefTypeAnalysisContext lb && right is ByRefTypeAnalysisContext rb &&
                                            SameType(lb.ElementType, rb.ElementType) ||
                                     left is SzArrayTypeAnalysisContext ls && right is SzArrayTypeAnalysisContext rs &&
                                            SameType(ls.ElementType, rs.ElementType) ||
                                     left is ArrayTypeAnalysisContext la && right is ArrayTypeAnalysisContext ra &&
                                            la.Rank == ra.Rank && SameType(la.ElementType, ra.ElementType);
    }
}
