/*
 * Adds an extension method that returns the module's shared concurrent importer from
 * ConcurrentReferenceImporter.For.
 */
using AsmResolver.DotNet;

namespace Cpp2IL.Core.Utils.AsmResolver;

public static class ConcurrentReferenceImporterExtensions
{
    public static ConcurrentReferenceImporter GetImporter(this ModuleDefinition module) => ConcurrentReferenceImporter.For(module);
}
