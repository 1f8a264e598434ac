/*
 * Decides whether an instance factory on a core-library reference type builds its value-type
 * result only by handing its own arguments to one constructor, by reading the managed IL of both
 * methods. The first Get reads player modules once per application and passes the single module to
 * the second Get. The second Get checks the signatures, finds the IL definitions by metadata
 * token, and checks the factory body with FactoryBody. It then maps each constructor store to a
 * layout field with ConstructorFields. When the result wraps one value-type field, it also finds
 * exactly one public getter that reads that field, using FieldReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proof that an instance factory on a core library type only constructs its result from its arguments.
/// The constructor's <c>ldarg.0; ldarg.n; stfld this.field</c> rows map each argument onto a field of the
/// resulting layout; a single wrapped value field is read back through a public parameterless getter.
/// </summary>
internal static class ManagedAggregateFactoryProof
{
    /// <summary>
    /// Holds the modules read for one application context; it is cached even when it holds zero or
    /// several modules.
    /// </summary>
    private sealed record Sources(ModuleDefinition[] Modules);

    /// <summary>
    /// Fields lists each stored argument as offset, size and argument index. Projection is null
    /// when the result has no value-type field at offset 0. Result is then the constructed type;
    /// otherwise it is the wrapped field's type.
    /// </summary>
    internal sealed record Proof(
        IReadOnlyList<NativeConstructedValuePayloadProof.Field> Fields,
        MethodAnalysisContext? Projection,
        TypeAnalysisContext Result);

    /// <summary>
    /// A ConditionalWeakTable does not keep its application-context keys alive, so a cached entry
    /// can be dropped once its context is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ApplicationAnalysisContext, Sources> Cache = new();

    internal static Proof? Get(ConcreteGenericMethodAnalysisContext factory,
        ConcreteGenericMethodAnalysisContext constructor)
    {
        var app = factory.AppContext;
        var core = app.SystemTypes.SystemObjectType.DeclaringAssembly;
        // Only a core assembly with a real definition and no overridden version or public key
        // token passes, because the reference built below uses its default identity.
        if (!ReferenceEquals(factory.DeclaringType.DeclaringAssembly, core) ||
            !ReferenceEquals(constructor.DeclaringType.DeclaringAssembly, core) ||
            core.Definition == null || core.OverrideVersion != null || core.OverridePublicKeyToken != null)
            return null;

        // The lambda runs for the first call per application, and later calls reuse its result,
        // including an empty or ambiguous one.
        var modules = Cache.GetValue(app, _ =>
        {
            // This empty module only carries an assembly reference to the core library. It is
            // passed to ReadPlayerModules together with the configured assembly path.
            var mscorlib = new ModuleDefinition("aggregate-proof.dll");
            mscorlib.AssemblyReferences.Add(new AssemblyReference(core.DefaultName, core.DefaultVersion)
            {
                Culture = core.DefaultCulture,
                PublicKeyOrToken = core.DefaultPublicKeyToken
            });
            return new Sources([.. FrameworkInliningRecovery.ReadPlayerModules(
                Cpp2IlApi.RuntimeOptions?.PathToAssembly, [mscorlib])]);
        }).Modules;
        // Any module count other than one gives no proof.
        return modules.Length != 1 ? null : Get(factory, constructor, modules[0]);
    }

    internal static Proof? Get(ConcreteGenericMethodAnalysisContext factory,
        ConcreteGenericMethodAnalysisContext constructor, ModuleDefinition source)
    {
        // The factory must be an instance method on a reference type and return a value type equal
        // to the constructor's declaring type. The constructor takes one extra leading parameter,
        // the factory's own instance. For example, a factory with 2 parameters needs a 3-parameter
        // constructor. Neither method may have method generics, the factory must use exactly its
        // definition's type generic parameters, and neither type may contain an open generic
        // parameter.
        if (!Original(factory) || !Original(constructor) || factory.IsStatic || constructor.Name != ".ctor" ||
            constructor.IsStatic || !constructor.IsVoid ||
            factory.Parameters.Count + 1 != constructor.Parameters.Count ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(factory.ReturnType, constructor.DeclaringType) ||
            factory.DeclaringType.IsValueType || !factory.ReturnType.IsValueType ||
            factory.TypeGenericParameters.Count !=
            factory.BaseMethodContext.DeclaringType.GenericParameters.Count || factory.MethodGenericParameters.Count != 0 ||
            constructor.MethodGenericParameters.Count != 0 ||
            GenericInstantiation.HasAnyGenericParameters(factory.ReturnType) ||
            GenericInstantiation.HasAnyGenericParameters(constructor.DeclaringType))
            return null;

        var factoryDefinition = SourceMethod(factory.BaseMethodContext, source);
        var constructorDefinition = SourceMethod(constructor.BaseMethodContext, source);
        if (factoryDefinition == null || constructorDefinition == null ||
            !FactoryBody(factoryDefinition, constructorDefinition) ||
            !ValueTypeStackBufferRecovery.SameSnapshotType(constructor.Parameters[0].ParameterType, factory.DeclaringType))
            return null;
        // Factory parameter i must match constructor parameter i + 1.
        for (var i = 0; i < factory.Parameters.Count; i++)
            if (!ValueTypeStackBufferRecovery.SameSnapshotType(constructor.Parameters[i + 1].ParameterType,
                    factory.Parameters[i].ParameterType))
                return null;

        var fields = ConstructorFields(constructor, constructorDefinition, source, 0);
        if (fields == null)
            return null;

        var resultDeclaration = constructor.DeclaringType;
        // The result must be a generic instance, because the getter search below uses its
        // GenericType and GenericArguments.
        if (resultDeclaration is not GenericInstanceTypeAnalysisContext result)
            return null;
        var resultLayout = GenericFieldLayout.Get(resultDeclaration);
        // Layouts whose field widths are stood in are rejected, since the field offsets and sizes
        // in the proof come from them.
        if (resultLayout is not { WidthsAreStoodIn: false })
            return null;
        var definitionFields = resultLayout.Fields.Where(f => f.Offset == 0 && f.FieldType.IsValueType).ToArray();
        // With no value-type field at offset 0, the constructed type itself is the result and no
        // getter is needed.
        if (definitionFields.Length == 0)
            return new Proof(fields, null, resultDeclaration);
        // Otherwise the layout must consist of that single value-type field, making the result a
        // one-field wrapper.
        if (resultLayout.Fields.Length != 1 || definitionFields.Length != 1)
            return null;
        var field = definitionFields[0];

        MethodAnalysisContext? projection = null;
        foreach (var method in result.GenericType.Methods)
        {
            // Only public, instance, parameterless, non-generic methods can serve as the getter.
            if (method.IsStatic || method.Parameters.Count != 0 ||
                method.GenericParameters.Count != 0 ||
                (method.DefaultAttributes & System.Reflection.MethodAttributes.MemberAccessMask) !=
                System.Reflection.MethodAttributes.Public)
                continue;
            var definition = SourceMethod(method, source);
            if (definition == null || !FieldReader(definition, field.DefinitionField))
                continue;
            // The getter is instantiated with the result's generic arguments, so that its return
            // type can be compared with the concrete field type.
            var concreteMethod = new ConcreteGenericMethodAnalysisContext(
                method, result.GenericArguments, Array.Empty<TypeAnalysisContext>());
            if (!ValueTypeStackBufferRecovery.SameSnapshotType(concreteMethod.ReturnType, field.FieldType))
                continue;
            // A second matching getter makes the choice ambiguous, so no proof is returned.
            if (projection != null)
                return null;
            projection = concreteMethod;
        }

        // Reaching here with no getter gives null, unlike the earlier field-free case, which
        // returns a proof.
        return projection == null ? null : new Proof(fields, projection, field.FieldType);
    }

    internal static bool FactoryBody(MethodDefinition factory, MethodDefinition constructor)
    {
        // The factory must be a public, non-virtual IL method with a signature, no exception
        // handlers and no locals.
        if (!factory.IsPublic || factory.IsStatic || factory.IsVirtual || factory.IsConstructor ||
            factory.ImplAttributes != MethodImplAttributes.IL || factory.Signature == null ||
            constructor.Signature == null || factory.CilMethodBody is not { ExceptionHandlers.Count: 0 } body ||
            body.LocalVariables.Count != 0)
            return false;
        // Nop rows are dropped so that they do not affect the row counts.
        var rows = body.Instructions.Where(static r => r.OpCode.Code != CilCode.Nop).ToArray();
        var arguments = factory.Signature.ParameterTypes.Count + 1;
        // With arguments = n + 1, the body must be exactly ldarg.0 through ldarg.n, then newobj,
        // then ret. For example, 2 parameters give 5 rows: ldarg.0, ldarg.1, ldarg.2, newobj, ret.
        // The newobj target must resolve to the very constructor definition that was passed in.
        return rows.Length == arguments + 2 && Enumerable.Range(0, arguments).All(i => Argument(rows[i]) == i) &&
            rows[arguments].OpCode.Code == CilCode.Newobj &&
            rows[arguments].Operand is IMethodDescriptor descriptor &&
            ReferenceEquals(Resolve(descriptor, factory.DeclaringModule), constructor) &&
            rows[arguments + 1].OpCode.Code == CilCode.Ret;
    }

    /// <summary>
    /// Accepts two constructor shapes: direct stores, or forwarding every argument to a nested
    /// constructor whose result is stored in the sole field at offset 0. The recursion stops after
    /// depth 2, so at most three constructor levels are followed. Because the wrapper field is at
    /// offset 0, the nested offsets also hold for the outer type.
    /// </summary>
    private static IReadOnlyList<NativeConstructedValuePayloadProof.Field>? ConstructorFields(
        ConcreteGenericMethodAnalysisContext target, MethodDefinition source, ModuleDefinition module, int depth)
    {
        // Only constructors with one or two parameters are accepted.
        if (depth > 2 || !Original(target) || !source.IsConstructor || source.IsStatic ||
            target.DeclaringType is not GenericInstanceTypeAnalysisContext || target.Parameters.Count is < 1 or > 2)
            return null;
        var layout = GenericFieldLayout.Get(target.DeclaringType);
        if (layout is not { WidthsAreStoodIn: false } || source.CilMethodBody is not { ExceptionHandlers.Count: 0 } body ||
            body.LocalVariables.Count != 0)
            return null;
        var rows = body.Instructions.Where(static r => r.OpCode.Code != CilCode.Nop).ToArray();
        var count = target.Parameters.Count;
        if (rows.Length == 0 || rows[^1].OpCode.Code != CilCode.Ret)
            return null;

        // In the direct shape each parameter takes three rows, followed by ret. For example, 2
        // parameters give 7 rows: ldarg.0, ldarg.1, stfld, ldarg.0, ldarg.2, stfld, ret.
        if (rows.Length == count * 3 + 1)
        {
            var direct = new List<NativeConstructedValuePayloadProof.Field>();
            for (var field = 0; field < count; field++)
            {
                // Parameter k must be stored into a field of the same type. A value-type field
                // must also have a nonzero primitive width.
                if (Argument(rows[field * 3]) != 0 || Argument(rows[field * 3 + 1]) != field + 1 ||
                    rows[field * 3 + 2].OpCode.Code != CilCode.Stfld ||
                    Placement(rows[field * 3 + 2].Operand) is not { } placement ||
                    !ValueTypeStackBufferRecovery.SameSnapshotType(placement.FieldType, target.Parameters[field].ParameterType) ||
                    (placement.FieldType.IsValueType &&
                     AggregateValueModel.PrimitiveWidth(placement.FieldType.Type) == 0))
                    return null;
                // The argument index is field + 1, because argument 0 is the constructor's own
                // instance.
                direct.Add(new(placement.Offset, placement.Size, field + 1));
            }
            return direct;
        }

        // In the forwarding shape, ldarg.0 stays on the stack for the stfld while ldarg.1 through
        // ldarg.count feed newobj. For example, 1 parameter gives 5 rows: ldarg.0, ldarg.1,
        // newobj, stfld, ret.
        if (rows.Length != count + 4 || !Enumerable.Range(0, count + 1).All(p => Argument(rows[p]) == p) ||
            rows[count + 1].OpCode.Code != CilCode.Newobj ||
            rows[count + 1].Operand is not IMethodDescriptor nestedDescriptor)
            return null;
        var nested = Resolve(nestedDescriptor, module);
        if (nested == null || rows[count + 2].OpCode.Code != CilCode.Stfld ||
            Placement(rows[count + 2].Operand) is not { } @base ||
            @base.FieldType is not GenericInstanceTypeAnalysisContext definitionType ||
            layout.Fields.Length != 1 || @base.Offset != 0)
            return null;
        // The nested constructor is matched by metadata token among the methods of the field
        // type's generic definition, and exactly one match is required.
        var nestedMethods = definitionType.GenericType.Methods.Where(m =>
            m.Definition?.token == nested.MetadataToken.ToUInt32()).ToArray();
        if (nestedMethods is not [var method])
            return null;
        var nestedTarget = new ConcreteGenericMethodAnalysisContext(
            method, definitionType.GenericArguments, Array.Empty<TypeAnalysisContext>());
        // Arguments are forwarded unchanged, so the nested parameters must match the outer ones in
        // order.
        if (nestedTarget.Parameters.Count != count || nestedTarget.Parameters.Where((p, i) =>
                !ValueTypeStackBufferRecovery.SameSnapshotType(p.ParameterType, target.Parameters[i].ParameterType)).Any())
            return null;
        return ConstructorFields(nestedTarget, nested, module, depth + 1);

        // A stfld operand maps to the one layout entry whose backing field token and declaring
        // type token both match the resolved field. No match or several matches give null.
        GenericFieldLayout.FieldPlacement? Placement(object? operand)
        {
            if (operand is not IFieldDescriptor descriptor || Resolve(descriptor, module) is not { } resolved)
                return null;
            var matches = layout.Fields.Where(f =>
                f.DefinitionField.BackingData?.Field.token == resolved.MetadataToken.ToUInt32() &&
                f.DefinitionField.DeclaringType.Definition?.Token == resolved.DeclaringType?.MetadataToken.ToUInt32())
                .ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
    }

    private static bool FieldReader(MethodDefinition method, FieldAnalysisContext field)
    {
        if (method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body || body.LocalVariables.Count != 0 ||
            method.ImplAttributes != MethodImplAttributes.IL)
            return false;
        var rows = body.Instructions.Where(static r => r.OpCode.Code != CilCode.Nop).ToArray();
        // The getter body must be exactly ldarg.0, ldfld of the given field, ret, with the field
        // identified by field token and declaring type token.
        return rows.Length == 3 && Argument(rows[0]) == 0 &&
            rows[1].OpCode.Code == CilCode.Ldfld && rows[1].Operand is IFieldDescriptor descriptor &&
            Resolve(descriptor, method.DeclaringModule) is { } resolved &&
            resolved.MetadataToken.ToUInt32() == field.BackingData?.Field.token &&
            resolved.DeclaringType?.MetadataToken.ToUInt32() == field.DeclaringType.Definition?.Token &&
            rows[2].OpCode.Code == CilCode.Ret;
    }

    /// <summary>
    /// A type matches on metadata token and full name, with the nested-type separator '/' turned
    /// into '+'. A method then matches on token, name, static flag and parameter count, and exactly
    /// one match is required.
    /// </summary>
    private static MethodDefinition? SourceMethod(MethodAnalysisContext method, ModuleDefinition source)
    {
        if (method.Definition == null || method.DeclaringType?.Definition == null)
            return null;
        var matches = source.GetAllTypes().Where(t =>
            t.MetadataToken.ToUInt32() == method.DeclaringType.Definition.Token &&
            t.FullName.Replace('/', '+') == method.DeclaringType.FullName)
            .SelectMany(t => t.Methods).Where(m =>
                m.MetadataToken.ToUInt32() == method.Definition.token && m.Name == method.DefaultName &&
                m.IsStatic == method.IsStatic && m.Signature?.ParameterTypes.Count == method.Parameters.Count)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Definitions are returned as they are, while references are resolved through the module's
    /// runtime context.
    /// </summary>
    private static MethodDefinition? Resolve(IMethodDescriptor descriptor, ModuleDefinition module)
    {
        if (descriptor is MethodDefinition definition)
            return definition;
        descriptor.Resolve(module.RuntimeContext, out var method);
        return method;
    }

    private static FieldDefinition? Resolve(IFieldDescriptor descriptor, ModuleDefinition module)
    {
        if (descriptor is FieldDefinition definition)
            return definition;
        descriptor.Resolve(module.RuntimeContext, out var field);
        return field;
    }

    /// <summary>
    /// Only concrete generic methods with a real definition and no overridden attributes, return
    /// type or parameter types count. This keeps the analysed signature aligned with the IL being
    /// read.
    /// </summary>
    private static bool Original(MethodAnalysisContext method) =>
        method is ConcreteGenericMethodAnalysisContext { BaseMethodContext.Definition: not null } &&
        method.OverrideAttributes == null && method.OverrideReturnType == null && method.OverrideImplAttributes == null &&
        method.Parameters.All(static p => p.OverrideAttributes == null && p.OverrideParameterType == null);

    /// <summary>
    /// Short forms map to their fixed index, and long forms take the Parameter operand's
    /// MethodSignatureIndex. Every other opcode gives -1, which never equals a checked index.
    /// </summary>
    private static int Argument(CilInstruction row) => row.OpCode.Code switch
    {
        CilCode.Ldarg_0 => 0,
        CilCode.Ldarg_1 => 1,
        CilCode.Ldarg_2 => 2,
        CilCode.Ldarg_3 => 3,
        CilCode.Ldarg_S or CilCode.Ldarg => row.Operand is Parameter parameter ? parameter.MethodSignatureIndex : -1,
        _ => -1
    };
}
