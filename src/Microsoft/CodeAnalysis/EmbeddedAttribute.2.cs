using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis;

/// <summary>
/// Applies to every target kind; this file declares no members.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
[ExcludeFromCodeCoverage]
internal sealed class EmbeddedAttribute : Attribute;
