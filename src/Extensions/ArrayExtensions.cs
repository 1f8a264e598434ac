/*
 * Adds an array membership test built on Array.IndexOf.
 */
namespace Cpp2IL.Core.Extensions;

internal static class ArrayExtensions
{
    public static bool Contains<T>(this T[] array, T item)
        => Array.IndexOf(array, item) >= 0;
}
