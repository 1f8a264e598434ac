/*
 * Declares an internal, sealed marker attribute with no body, usable on any target and excluded
 * from code coverage.
 */
using System;
using System.Diagnostics.CodeAnalysis;

// ReSharper disable once CheckNamespace
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Applies to every target kind; this file declares no members.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class EmbeddedAttribute : Attribute;
}
