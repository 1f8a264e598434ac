using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Logging;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Restores <c>CompilerGenerated</c> attributes on compiler-generated auto-property accessors and their
/// backing fields.
/// </summary>
public static class AutoPropertyDeclaration
{
    private const string AttributeName = "System.Runtime.CompilerServices.CompilerGeneratedAttribute";

    /// <summary>Number of auto-properties marked during the last <see cref="Run"/> (for verbose logging).</summary>
    public static int PropertiesMarked { get; private set; }

    public static void Run(IReadOnlyList<ModuleDefinition> modules, RuntimeContext runtimeContext)
    {
        var attributeCtor = FindAttributeConstructor();
        if (attributeCtor is null)
            return;

        //Count every hit, but only stamp the corlib constructor into a module when a member in it actually matches --
        //most modules contain no auto-properties.
        var marked = 0;

        foreach (var module in modules)
        {
            var importer = module.GetImporter();
            ICustomAttributeType? importedCtor = null;

            foreach (var type in module.GetAllTypes())
                foreach (var property in type.Properties)
                {
                    if (!IsAutoProperty(type, property, runtimeContext, out var backingField))
                        continue;

                    importedCtor ??= importer.ImportMethod(attributeCtor);
                    Mark(backingField!, importedCtor);
                    Mark(property.GetMethod!, importedCtor);
                    if (property.SetMethod is not null)
                        Mark(property.SetMethod, importedCtor);

                    marked++;
                }
        }

        PropertiesMarked = marked;
        Logger.VerboseNewline($"Auto-properties: {marked} restored", "DllOutput");
    }

    /// <summary>
    /// Does the property consist exactly of `get => backing` and, if settable, `set => backing = value` over a
    /// compiler-shaped backing field of the same static-ness?
    /// </summary>
    public static bool IsAutoProperty(TypeDefinition type, PropertyDefinition property, RuntimeContext runtimeContext, out FieldDefinition? field)
    {
        field = null;

        var propertyName = property.Name?.ToString();
        if (propertyName is null)
            return false;

        var backingField = FindBackingField(type, propertyName);
        if (backingField is null)
            return false;

        var getter = property.GetMethod;
        if (getter is null || !MovesOnly(getter, backingField, isGetter: true, runtimeContext))
            return false;

        var setter = property.SetMethod;
        if (setter is not null && !MovesOnly(setter, backingField, isGetter: false, runtimeContext))
            return false;

        field = backingField;
        return true;
    }

    /// <summary>The compiler's auto-property backing field: `&lt;Name&gt;k__BackingField`.</summary>
    private static FieldDefinition? FindBackingField(TypeDefinition type, string propertyName)
    {
        var target = $"<{propertyName}>k__BackingField";
        foreach (var field in type.Fields)
            if (field.Name == target)
                return field;
        return null;
    }

    /// <summary>
    /// Is the accessor's entire body `ret(ldarg.0[, ldarg.1]; ldfld/stfld &lt;backing&gt;)` -- nothing else, no
    /// locals and no exception handlers?
    /// </summary>
    private static bool MovesOnly(MethodDefinition accessor, FieldDefinition field, bool isGetter, RuntimeContext runtimeContext)
    {
        if (accessor.IsStatic != field.IsStatic || accessor.CilMethodBody is not { } body || body.ExceptionHandlers.Count > 0 || body.LocalVariables.Count > 0)
            return false;

        var instructions = body.Instructions;
        var expected = (isGetter ? 1 : 2) + (accessor.IsStatic ? 0 : 1);
        if (instructions.Count != expected + 1 || instructions[^1].OpCode.Code != CilCode.Ret)
            return false;

        var index = 0;
        if (!accessor.IsStatic && ArgumentIndex(instructions[index++]) != 0)
            return false;
        if (!isGetter && ArgumentIndex(instructions[index++]) != (accessor.IsStatic ? 0 : 1))
            return false;

        var access = instructions[index];
        var expectedCode = isGetter
            ? accessor.IsStatic ? CilCode.Ldsfld : CilCode.Ldfld
            : accessor.IsStatic ? CilCode.Stsfld : CilCode.Stfld;
        return access.OpCode.Code == expectedCode
               && access.Operand is IFieldDescriptor fieldRef
               && (ReferenceEquals(fieldRef, field)
                   || (fieldRef.Resolve(runtimeContext, out var resolved) == ResolutionStatus.Success && resolved == field));
    }

    /// <summary>
    /// Add our attribute construction unless an equivalent marker is already there. Checked by type name rather
    /// than resolved equality, so a pre-existing marker written by another generator is not duplicated.
    /// </summary>
    private static void Mark(IHasCustomAttribute member, ICustomAttributeType constructor)
    {
        foreach (var attribute in member.CustomAttributes)
            if (attribute.Constructor?.DeclaringType?.FullName == AttributeName)
                return;

        member.CustomAttributes.Add(new CustomAttribute(constructor, new CustomAttributeSignature()));
    }

    /// <summary>
    /// The method-signature index an argument-loading instruction refers to, or <c>-1</c> for anything else
    /// (every instruction that is not a plain argument load).
    /// </summary>
    private static int ArgumentIndex(CilInstruction instruction) =>
        instruction.OpCode.Code switch
        {
            CilCode.Ldarg_0 => 0,
            CilCode.Ldarg_1 => 1,
            CilCode.Ldarg_2 => 2,
            CilCode.Ldarg_3 => 3,
            CilCode.Ldarg_S or CilCode.Ldarg => (instruction.Operand as Parameter)?.MethodSignatureIndex ?? -1,
            _ => -1
        };

    /// <summary>The corlib <c>CompilerGeneratedAttribute..ctor()</c>, or <c>null</c> when the type cannot be found.</summary>
    private static MethodDefinition? FindAttributeConstructor() =>
        AsmResolverUtils.TryLookupTypeDefKnownNotGeneric(AttributeName)?.Methods
            .FirstOrDefault(m => m.Name == ".ctor" && m.Parameters.Count == 0);
}
