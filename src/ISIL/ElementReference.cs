/*
 * Records the address of an array slot at a fixed index, together with the element type, without
 * knowing the value stored there. ToString renders the array object, the index and the element
 * type's full name, e.g. a local arr at index 3 prints as arr[3] followed by the type in
 * parentheses.
 */
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.ISIL;

/// <summary>
/// Represents a pattern where we know the address of a memory location in an array, but don't actually know what's there.
/// E.g. `LocalVariable or Register : INT64 = &MyArray[3]`
/// </summary>
public sealed class ElementReference(object array, TypeAnalysisContext elementType, int index)
{
    public object Array = array;
    public TypeAnalysisContext ElementType = elementType;
    public int Index = index;

    /// <summary>
    /// Convenience accessor for the local variable backing the array. Null when <see cref="Array"/> is not a local variable.
    /// </summary>
    public LocalVariable? ArrayLocal => Array as LocalVariable;

    public override string ToString()
    {
        return $"{Array}[{Index}] ({ElementType.FullName})";
    }
}
