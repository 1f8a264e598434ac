/*
 * Kinds of slot that a custom attribute argument can fill.
 */
namespace Cpp2IL.Core.Model.CustomAttributes
{
    public enum CustomAttributeParameterKind
    {
        ConstructorParam,
        Field,
        Property,
        ArrayElement
    }
}
