using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Logging;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Cpp2IL.Core.Utils.AsmResolver;
using EventAttributes = AsmResolver.PE.DotNet.Metadata.Tables.EventAttributes;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using GenericParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.GenericParameterAttributes;
using ImplementationMapAttributes = AsmResolver.PE.DotNet.Metadata.Tables.ImplementationMapAttributes;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;
using MethodSemanticsAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodSemanticsAttributes;
using ParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.ParameterAttributes;
using PropertyAttributes = AsmResolver.PE.DotNet.Metadata.Tables.PropertyAttributes;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;

namespace Cpp2IL.Core.OutputFormats;

/// <summary>
/// The output format that writes one .NET assembly per game assembly with CIL bodies recovered from the native code.
/// It builds an AsmResolver module per assembly of the model (types with their nesting, base types, interfaces and
/// generic parameters; fields with their constants; methods with their signatures, parameters, explicit overrides and
/// P/Invoke maps; properties and events), recovers
/// the body of every method with native code (AsmResolverDllOutputFormatIlRecovery.Bodies.cs), runs the module-level
/// passes over the finished modules, and writes the assemblies into the output folder.
/// </summary>
public partial class AsmResolverDllOutputFormatIlRecovery
{
    private const string Source = "DllOutput";

    private static int _retriedWithoutExceptionHandlers;

    /// <summary>Methods whose body was emitted again without exception handlers after the first emission failed.</summary>
    public static int RetriedWithoutExceptionHandlers => Volatile.Read(ref _retriedWithoutExceptionHandlers);

    /// <summary>
    /// Builds the assemblies of <paramref name="context"/>, recovers their bodies, and writes them into
    /// <paramref name="outputRoot"/>. Returns the paths written, in the model's assembly order.
    /// </summary>
    public IReadOnlyList<string> DoOutput(ApplicationAnalysisContext context, string outputRoot)
    {
        Directory.CreateDirectory(outputRoot);
        var modules = BuildModules(context);
        var runtime = context.GetExtraData<RuntimeContext>("AsmResolverRuntimeContext")!;

        RecoverBodies(context, modules, runtime, outputRoot);

        var written = new List<string>();
        foreach (var module in modules)
        {
            foreach (var body in module.GetAllTypes().SelectMany(t => t.Methods).Select(m => m.CilMethodBody).OfType<CilMethodBody>())
                body.Instructions.OptimizeMacros();
            var path = Path.Combine(outputRoot, module.Name!.ToString());
            WriteDeterministic(module, path);
            written.Add(path);
        }

        return written;
    }

    /// <summary>
    /// Writes <paramref name="module"/> so that the same game gives the same bytes: the injected marker types, which the
    /// parallel recovery creates in whatever order its bodies finish, in name order, and the module version id taken
    /// from the module's own content.
    /// </summary>
    private static void WriteDeterministic(ModuleDefinition module, string path)
    {
        var injected = module.TopLevelTypes.Where(type => type.Namespace == InjectedMark.Namespace).ToList();
        foreach (var type in injected.OrderBy(type => type.Name?.Value, StringComparer.Ordinal))
        {
            module.TopLevelTypes.Remove(type);
            module.TopLevelTypes.Add(type);
        }

        module.Mvid = Guid.Empty;
        using var image = new MemoryStream();
        module.Write(image);
        module.Mvid = new Guid(SHA256.HashData(image.ToArray()).AsSpan(0, 16));
        module.Write(path);
    }

    /// <summary>
    /// One module per assembly of the model, with the types, fields, methods and properties the model holds. Every
    /// method's definition starts with the failure body (<see cref="ThrowingBody"/>) when it needs a body at all; the
    /// recovery replaces it. The definitions are left as extra data on the contexts ("AsmResolverType",
    /// "AsmResolverField", "AsmResolverMethod"), and the runtime context joining the modules on the application
    /// ("AsmResolverRuntimeContext").
    /// </summary>
    public List<ModuleDefinition> BuildModules(ApplicationAnalysisContext context)
    {
        var corlib = context.SystemTypes.SystemObjectType.DeclaringAssembly;
        var corlibReference = new AssemblyReference(corlib.Name, corlib.Version);
        var modules = new List<ModuleDefinition>();
        var runtime = new RuntimeContext(DotNetRuntimeInfo.NetFramework(4, 0), (IAssemblyResolver?)null, corlibReference, null);

        foreach (var assembly in context.Assemblies)
        {
            var definition = new AssemblyDefinition(assembly.Name, assembly.Version);
            if (assembly.DefaultCulture is { } culture)
                definition.Culture = culture;
            var module = new ModuleDefinition(assembly.Image.Name, ReferenceEquals(assembly, corlib) ? null : corlibReference);
            definition.Modules.Add(module);
            runtime.AddAssembly(definition);
            modules.Add(module);
            assembly.PutExtraData("AsmResolverModule", module);

            foreach (var type in assembly.Types)
                DeclareType(type, module);
            foreach (var type in assembly.Types.Where(t => t.DeclaringType is null))
                NestType(type, module);
        }

        context.PutExtraData("AsmResolverRuntimeContext", runtime);
        AsmResolverUtils.IndexTypes(modules);
        TypeDefinitionsAsmResolver.CacheTypes();

        foreach (var assembly in context.Assemblies)
        {
            var module = assembly.GetExtraData<ModuleDefinition>("AsmResolverModule")!;
            foreach (var type in assembly.Types)
                FillTypeHeader(type, module);
            foreach (var type in assembly.Types)
                FillMembers(type, module);
        }

        Logger.InfoNewline($"Built {modules.Count} modules with {modules.Sum(m => m.GetAllTypes().Count())} types", Source);
        return modules;
    }

    private static void DeclareType(TypeAnalysisContext type, ModuleDefinition module)
    {
        if (type.DeclaringType is null && type.Name == "<Module>")
        {
            type.PutExtraData(ContextToTypeReference.ExtraDataKey, module.GetOrCreateModuleType());
            return;
        }

        var definition = new TypeDefinition(type.DeclaringType is null ? type.Namespace : null, type.Name, (TypeAttributes)type.Attributes);
        type.PutExtraData(ContextToTypeReference.ExtraDataKey, definition);
    }

    private static void NestType(TypeAnalysisContext type, ModuleDefinition module)
    {
        var definition = type.GetExtraData<TypeDefinition>(ContextToTypeReference.ExtraDataKey)!;
        if (!definition.IsModuleType)
            module.TopLevelTypes.Add(definition);
        NestChildren(type);
    }

    private static void NestChildren(TypeAnalysisContext type)
    {
        var definition = type.GetExtraData<TypeDefinition>(ContextToTypeReference.ExtraDataKey)!;
        foreach (var nested in type.NestedTypes)
        {
            definition.NestedTypes.Add(nested.GetExtraData<TypeDefinition>(ContextToTypeReference.ExtraDataKey)!);
            NestChildren(nested);
        }
    }

    /// <summary>Generic parameters (with their constraints), base type and interfaces.</summary>
    private static void FillTypeHeader(TypeAnalysisContext type, ModuleDefinition module)
    {
        var definition = type.GetExtraData<TypeDefinition>(ContextToTypeReference.ExtraDataKey)!;
        if (definition.IsModuleType)
            return;

        foreach (var parameter in type.GenericParameters)
            definition.GenericParameters.Add(new GenericParameter(parameter.Name, (GenericParameterAttributes)parameter.Attributes));
        foreach (var (parameter, declared) in type.GenericParameters.Zip(definition.GenericParameters))
            foreach (var constraint in parameter.ConstraintTypes)
                declared.Constraints.Add(new GenericParameterConstraint(TypeDefOrRef(constraint, module)));

        if (type.BaseType is { } baseType)
            definition.BaseType = TypeDefOrRef(baseType, module);
        foreach (var implemented in type.InterfaceContexts)
            definition.Interfaces.Add(new InterfaceImplementation(TypeDefOrRef(implemented, module)));
    }

    /// <summary>Fields, methods (with their bodies' starting state), explicit overrides and properties.</summary>
    private static void FillMembers(TypeAnalysisContext type, ModuleDefinition module)
    {
        var definition = type.GetExtraData<TypeDefinition>(ContextToTypeReference.ExtraDataKey)!;
        var explicitLayout = (definition.Attributes & TypeAttributes.LayoutMask) == TypeAttributes.ExplicitLayout;
        var pointerSize = type.AppContext.Binary.PointerSizeBytes;

        foreach (var field in type.Fields)
        {
            var fieldDefinition = new FieldDefinition(field.Name, (FieldAttributes)field.Attributes, new FieldSignature(field.FieldType.ToTypeSignature(module)));
            if (explicitLayout && !field.IsStatic)
                fieldDefinition.FieldOffset = Math.Max(0, field.Offset - HeaderSize(type, pointerSize));
            if (((FieldAttributes)field.Attributes & FieldAttributes.HasDefault) != 0 && ConstantOf(field.DefaultValue) is { } constant)
                fieldDefinition.Constant = constant;
            definition.Fields.Add(fieldDefinition);
            field.PutExtraData("AsmResolverField", fieldDefinition);
        }

        foreach (var method in type.Methods)
        {
            var methodDefinition = new MethodDefinition(method.Name, (MethodAttributes)method.Attributes, null)
            {
                ImplAttributes = (MethodImplAttributes)method.ImplAttributes,
            };
            foreach (var parameter in method.GenericParameters.OfType<GenericParameterTypeAnalysisContext>())
                methodDefinition.GenericParameters.Add(new GenericParameter(parameter.Name, (GenericParameterAttributes)parameter.Attributes));
            definition.Methods.Add(methodDefinition);
            method.PutExtraData("AsmResolverMethod", methodDefinition);
        }

        // Signatures once every method of the type is declared, so that they can name each other.
        foreach (var method in type.Methods)
        {
            var methodDefinition = method.GetExtraData<MethodDefinition>("AsmResolverMethod")!;
            var returnType = method.ReturnType.ToTypeSignature(module);
            var parameterTypes = method.Parameters.Select(p => p.ParameterType.ToTypeSignature(module)).ToArray();
            methodDefinition.Signature = method.IsStatic
                ? MethodSignature.CreateStatic(returnType, methodDefinition.GenericParameters.Count, parameterTypes)
                : MethodSignature.CreateInstance(returnType, methodDefinition.GenericParameters.Count, parameterTypes);
            foreach (var parameter in method.Parameters)
                methodDefinition.ParameterDefinitions.Add(new ParameterDefinition((ushort)(parameter.ParameterIndex + 1), parameter.ParameterName,
                    (ParameterAttributes)parameter.Attributes)
                {
                    Constant = ((ParameterAttributes)parameter.Attributes & ParameterAttributes.HasDefault) != 0 ? ConstantOf(parameter.DefaultValue) : null,
                });
            foreach (var (parameter, declared) in method.GenericParameters.OfType<GenericParameterTypeAnalysisContext>().Zip(methodDefinition.GenericParameters))
                foreach (var constraint in parameter.ConstraintTypes)
                    declared.Constraints.Add(new GenericParameterConstraint(TypeDefOrRef(constraint, module)));

            if (methodDefinition.IsPInvokeImpl)
                MapImport(method, methodDefinition, module);
            if (NeedsBody(methodDefinition))
                methodDefinition.CilMethodBody = ThrowingBody(methodDefinition, method.UnderlyingPointer == 0
                    ? "This method has no native code in the game binary."
                    : "The body of this method could not be recovered.");

            if (ExplicitOverride(method, module) is { } overridden)
                definition.MethodImplementations.Add(new MethodImplementation(overridden, methodDefinition));
        }

        foreach (var property in type.Properties)
        {
            if (property.PropertyType is not { } propertyType)
                continue;
            var accessor = property.Getter ?? property.Setter;
            var indexTypes = property.Getter is { } getter
                ? getter.Parameters.Select(p => p.ParameterType.ToTypeSignature(module))
                : property.Setter!.Parameters.SkipLast(1).Select(p => p.ParameterType.ToTypeSignature(module));
            var signature = accessor is { IsStatic: true }
                ? PropertySignature.CreateStatic(propertyType.ToTypeSignature(module), indexTypes)
                : PropertySignature.CreateInstance(propertyType.ToTypeSignature(module), indexTypes);
            var propertyDefinition = new PropertyDefinition(property.Name, (PropertyAttributes)property.Attributes, signature);
            if (property.Getter?.GetExtraData<MethodDefinition>("AsmResolverMethod") is { } getMethod)
                propertyDefinition.Semantics.Add(new MethodSemantics(getMethod, MethodSemanticsAttributes.Getter));
            if (property.Setter?.GetExtraData<MethodDefinition>("AsmResolverMethod") is { } setMethod)
                propertyDefinition.Semantics.Add(new MethodSemantics(setMethod, MethodSemanticsAttributes.Setter));
            definition.Properties.Add(propertyDefinition);
        }

        foreach (var declared in type.Events)
        {
            if (declared.EventType is not { } eventType)
                continue;
            var eventDefinition = new EventDefinition(declared.Name, (EventAttributes)declared.Attributes, TypeDefOrRef(eventType, module));
            foreach (var (accessor, semantics) in new[] { (declared.Adder, MethodSemanticsAttributes.AddOn),
                         (declared.Remover, MethodSemanticsAttributes.RemoveOn), (declared.Raiser, MethodSemanticsAttributes.Fire) })
                if (accessor?.GetExtraData<MethodDefinition>("AsmResolverMethod") is { } accessorMethod)
                    eventDefinition.Semantics.Add(new MethodSemantics(accessorMethod, semantics));
            definition.Events.Add(eventDefinition);
        }
    }

    /// <summary>A field's or parameter's constant as a metadata Constant row (the types a constant can have), or null.</summary>
    private static Constant? ConstantOf(object? value) => value switch
    {
        bool v => Constant.FromValue(v),
        char v => Constant.FromValue(v),
        sbyte v => Constant.FromValue(v),
        byte v => Constant.FromValue(v),
        short v => Constant.FromValue(v),
        ushort v => Constant.FromValue(v),
        int v => Constant.FromValue(v),
        uint v => Constant.FromValue(v),
        long v => Constant.FromValue(v),
        ulong v => Constant.FromValue(v),
        float v => Constant.FromValue(v),
        double v => Constant.FromValue(v),
        string v => Constant.FromValue(v),
        _ => null,
    };

    /// <summary>
    /// A P/Invoke method's ImplementationMap (module reference, entry point, character set, calling convention), read
    /// from the descriptor its native wrapper builds for the runtime's resolver (NativeInlinedPInvoke.TryReadDescriptor).
    /// Without a descriptor the method is written as an ordinary one, since PinvokeImpl without a map is invalid.
    /// </summary>
    private static void MapImport(MethodAnalysisContext method, MethodDefinition definition, ModuleDefinition module)
    {
        if (!NativeInlinedPInvoke.TryReadDescriptor(method, out var descriptor) || descriptor is null)
        {
            definition.IsPInvokeImpl = false;
            return;
        }

        var moduleReference = module.ModuleReferences.FirstOrDefault(m => m.Name == descriptor.Module);
        if (moduleReference is null)
        {
            moduleReference = new ModuleReference(descriptor.Module);
            module.ModuleReferences.Add(moduleReference);
        }
        // The runtime's Il2CppCharSet (Ansi, Unicode, NotSpecified) and Il2CppCallConvention (default, C, stdcall, thiscall, fastcall).
        var charSet = descriptor.CharSet switch
        {
            0 => ImplementationMapAttributes.CharSetAnsi,
            1 => ImplementationMapAttributes.CharSetUnicode,
            _ => ImplementationMapAttributes.CharSetNotSpec,
        };
        var convention = descriptor.CallingConvention switch
        {
            1 => ImplementationMapAttributes.CallConvCdecl,
            2 => ImplementationMapAttributes.CallConvStdcall,
            3 => ImplementationMapAttributes.CallConvThiscall,
            4 => ImplementationMapAttributes.CallConvFastcall,
            _ => ImplementationMapAttributes.CallConvWinapi,
        };
        definition.ImplementationMap = new ImplementationMap(moduleReference, descriptor.Entry,
            charSet | convention | (descriptor.NoMangle ? ImplementationMapAttributes.NoMangle : 0));
    }

    /// <summary>The type as a base type, interface or constraint: definitions directly, generic instances as specifications.</summary>
    private static ITypeDefOrRef TypeDefOrRef(TypeAnalysisContext type, ModuleDefinition module)
        => type is ReferencedTypeAnalysisContext ? new TypeSpecification(type.ToTypeSignature(module)) : type.ToTypeDefOrRef(module);

    /// <summary>Bytes before a type's own instance fields: the object header for a value type, the base's size for a class.</summary>
    private static int HeaderSize(TypeAnalysisContext type, int pointerSize)
        => type.IsValueType ? 2 * pointerSize : type.BaseType?.InstanceSize ?? 2 * pointerSize;

    private static bool NeedsBody(MethodDefinition method)
        => !method.IsAbstract
           && (method.ImplAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.IL
           && (method.ImplAttributes & MethodImplAttributes.InternalCall) == 0
           && (method.ImplAttributes & MethodImplAttributes.Runtime) == 0
           && !method.IsPInvokeImpl;

    /// <summary>
    /// The interface method an explicit implementation overrides: the method is named after the interface
    /// ("Namespace.IName.Method") and the type implements that interface with a method of that name and arity; else, for
    /// a method that is not public (which the runtime never matches to an interface by name), the interface slot the
    /// metadata's vtable puts it in (an entry past one of the type's interface offsets).
    /// </summary>
    private static IMethodDefOrRef? ExplicitOverride(MethodAnalysisContext method, ModuleDefinition module)
    {
        var dot = method.Name.LastIndexOf('.');
        if (!method.IsVirtual || method.DeclaringType is not { } type)
            return null;
        var interfaceName = dot > 0 ? method.Name[..dot] : null;
        var shortName = method.Name[(dot + 1)..];
        foreach (var implemented in dot > 0 ? type.InterfaceContexts : [])
        {
            var open = implemented is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : implemented;
            if (SpelledName(implemented) != interfaceName && open.FullName != interfaceName)
                continue;
            if (open.Methods.FirstOrDefault(m => m.Name == shortName && m.Parameters.Count == method.Parameters.Count) is { } target)
                return InterfaceMethod(implemented, target, module);
        }

        if ((method.Attributes & System.Reflection.MethodAttributes.MemberAccessMask) == System.Reflection.MethodAttributes.Public || type.Definition is not { } definition)
            return null;
        for (var slot = 0; slot < definition.VTable.Length; slot++)
        {
            if (method.AppContext.ResolveContextForMethod(definition.VTable[slot])?.Definition != method.Definition)
                continue;
            foreach (var (implemented, offset) in definition.InterfaceOffsets)
                if (Il2CppTypeToContext.ResolveIl2CppType(method.AppContext, implemented) is { } interfaceType
                    && (interfaceType is GenericInstanceTypeAnalysisContext instance ? instance.GenericType : interfaceType).Methods
                        .FirstOrDefault(m => m.VTableSlot == slot - offset && m.Parameters.Count == method.Parameters.Count) is { } target)
                    return InterfaceMethod(interfaceType, target, module);
        }

        return null;
    }

    private static IMethodDefOrRef? InterfaceMethod(TypeAnalysisContext implemented, MethodAnalysisContext target, ModuleDefinition module)
        => (implemented is GenericInstanceTypeAnalysisContext generic
            ? new ConcreteGenericMethodAnalysisContext(target, generic.GenericArguments, [])
            : target).ToMethodDescriptor(module) as IMethodDefOrRef;

    /// <summary>An interface as C# names it in an explicit implementation (generic arguments in angle brackets).</summary>
    private static string SpelledName(TypeAnalysisContext type)
        => type is GenericInstanceTypeAnalysisContext instance
            ? instance.GenericType.FullName.Split('`')[0] + "<" + string.Join(",", instance.GenericArguments.Select(SpelledName)) + ">"
            : type.FullName;

    /// <summary>
    /// The body a method keeps when its own cannot be recovered: <c>ldstr message; newobj Exception(string); throw</c>,
    /// the shape the code's own failure paths give (see IcallFieldAccessRefold.IsFailureStub).
    /// </summary>
    internal static CilMethodBody ThrowingBody(MethodDefinition method, string message)
    {
        var module = method.DeclaringModule ?? method.DeclaringType?.DeclaringModule;
        var body = new CilMethodBody();
        var factory = module!.CorLibTypeFactory;
        var exception = (ITypeDefOrRef?)TypeDefinitionsAsmResolver.Exception
                        ?? new TypeReference(module, factory.CorLibScope, "System", "Exception");
        var constructor = exception.CreateMemberReference(".ctor", MethodSignature.CreateInstance(factory.Void, [factory.String]));
        body.Instructions.Add(CilOpCodes.Ldstr, message);
        body.Instructions.Add(CilOpCodes.Newobj, module.GetImporter().ImportMethod(constructor));
        body.Instructions.Add(CilOpCodes.Throw);
        return body;
    }
}
