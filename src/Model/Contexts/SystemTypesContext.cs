/*
 * Resolves a fixed set of System types in the corlib assembly once, when it is constructed, and
 * exposes them as read-only properties. Code elsewhere compares types against these instances by
 * reference, as IsDelegate and IsAssignableTo do in the type context, so the same context object
 * must be used throughout.
 */
namespace Cpp2IL.Core.Model.Contexts;

/// <summary>The corlib types the analysis names directly, looked up once in the application's corlib assembly.</summary>
public sealed class SystemTypesContext
{
    public SystemTypesContext(AssemblyAnalysisContext corlib)
    {
        // Each lookup prefixes "System.", so Get("Int32") asks for System.Int32. The
        // null-forgiving operator does no check at run time, so a name the corlib lacks leaves its
        // property null.
        TypeAnalysisContext Get(string name) => corlib.GetTypeByFullName("System." + name)!;

        // Every lookup runs eagerly here; the properties have only getters, so the set is fixed
        // once construction ends.
        SystemObjectType = Get("Object");
        SystemValueType = Get("ValueType");
        // EnumType does not follow the System*Type naming of the others, but it is looked up the
        // same way, as System.Enum.
        EnumType = Get("Enum");
        SystemVoidType = Get("Void");
        SystemBooleanType = Get("Boolean");
        SystemCharType = Get("Char");
        SystemSByteType = Get("SByte");
        SystemByteType = Get("Byte");
        SystemInt16Type = Get("Int16");
        SystemUInt16Type = Get("UInt16");
        SystemInt32Type = Get("Int32");
        SystemUInt32Type = Get("UInt32");
        SystemInt64Type = Get("Int64");
        SystemUInt64Type = Get("UInt64");
        SystemSingleType = Get("Single");
        SystemDoubleType = Get("Double");
        SystemIntPtrType = Get("IntPtr");
        SystemUIntPtrType = Get("UIntPtr");
        SystemStringType = Get("String");
        SystemTypeType = Get("Type");
        SystemExceptionType = Get("Exception");
        SystemArrayType = Get("Array");
        SystemMulticastDelegateType = Get("MulticastDelegate");
    }

    /// <summary>
    /// These are matched with ReferenceEquals in the type context, so a different context that has
    /// the same full name does not count as equal.
    /// </summary>
    public TypeAnalysisContext SystemObjectType { get; }
    public TypeAnalysisContext SystemValueType { get; }
    public TypeAnalysisContext EnumType { get; }
    public TypeAnalysisContext SystemVoidType { get; }
    public TypeAnalysisContext SystemBooleanType { get; }
    public TypeAnalysisContext SystemCharType { get; }
    public TypeAnalysisContext SystemSByteType { get; }
    public TypeAnalysisContext SystemByteType { get; }
    public TypeAnalysisContext SystemInt16Type { get; }
    public TypeAnalysisContext SystemUInt16Type { get; }
    public TypeAnalysisContext SystemInt32Type { get; }
    public TypeAnalysisContext SystemUInt32Type { get; }
    public TypeAnalysisContext SystemInt64Type { get; }
    public TypeAnalysisContext SystemUInt64Type { get; }
    public TypeAnalysisContext SystemSingleType { get; }
    public TypeAnalysisContext SystemDoubleType { get; }
    public TypeAnalysisContext SystemIntPtrType { get; }
    public TypeAnalysisContext SystemUIntPtrType { get; }
    public TypeAnalysisContext SystemStringType { get; }
    public TypeAnalysisContext SystemTypeType { get; }
    public TypeAnalysisContext SystemExceptionType { get; }

    /// <summary>Base type of every array type.</summary>
    public TypeAnalysisContext SystemArrayType { get; }

    /// <summary>Base type of every delegate type.</summary>
    public TypeAnalysisContext SystemMulticastDelegateType { get; }
}
