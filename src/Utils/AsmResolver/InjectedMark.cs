using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Writes the marker attributes that flag injected members. The marker attribute types are
/// defined in their own namespace, <see cref="Namespace"/>.
/// </summary>
public static class InjectedMark
{
    public const string Namespace = "Cpp2ILInjected";

    private static int _relocated;

    /// <summary>
    /// The innermost open emission capture on this thread, if any.
    /// </summary>
    [ThreadStatic]
    private static EmissionCapture? _capture;

    /// <summary>
    /// How many marks were relocated from a closure method onto its closure type.
    /// </summary>
    public static int Relocated => _relocated;

    /// <summary>
    /// Whether a mark aimed at <paramref name="method"/> would be relocated instead:
    /// exactly the members <see cref="Attach"/> diverts into the buffer, i.e. methods
    /// with a compiler-generated name inside a <c>&lt;&gt;c</c> closure class.
    /// </summary>
    public static bool RendersAsLambda(this MethodDefinition method)
    {
        if (method.DeclaringType?.Name?.Value is not { } type || !type.StartsWith("<>c", StringComparison.Ordinal))
            return false;

        var name = method.Name?.Value ?? "";
        return name.StartsWith("<", StringComparison.Ordinal);
    }

    /// <param name="payload">
    /// What to put in the attribute's required first constructor argument. The value is
    /// opaque to this class.
    /// </param>
    public static void Attach(MethodDefinition method,
        MarkConstructors constructors,
        CustomAttributeArgument payload)
    {
        // A closure method is not marked directly: the mark goes on its closure type,
        // naming the method, once the buffer is flushed.
        if (RendersAsLambda(method))
        {
            var mark = new Pending(method.DeclaringType!, method.Name?.Value ?? "", constructors.OnClosureType, payload);

            // If an open capture belongs to this method, the mark waits for that capture
            // to be committed instead of going straight into the buffer.
            if (EmissionCapture.Capture(method, mark))
                return;

            Interlocked.Increment(ref _relocated);
            Buffered.Add(mark);
            return;
        }

        method.CustomAttributes.Add(new CustomAttribute(constructors.OnMember, new CustomAttributeSignature([payload])));
    }

    internal readonly struct Pending
    {
        public Pending(TypeDefinition owner, string method, ICustomAttributeType constructor,
            CustomAttributeArgument payload)
        {
            Owner = owner;
            Method = method;
            Constructor = constructor;
            Payload = payload;
        }

        public TypeDefinition Owner { get; }
        public string Method { get; }
        public ICustomAttributeType Constructor { get; }
        public CustomAttributeArgument Payload { get; }
    }

    /// <summary>
    /// A mark captured against its emitting method instead of being committed.
    /// A captured mark only reaches the buffer when <see cref="Commit"/> is called.
    /// </summary>
    internal sealed class EmissionCapture : IDisposable
    {
        private readonly List<Pending> pending = [];
        private readonly MethodDefinition method;
        private readonly EmissionCapture? parent;
        private bool committed;

        // When set, a nested capture for the same method hands its marks to this one on
        // commit instead of putting them into the buffer.
        private readonly bool deferNestedCommits;

        internal EmissionCapture(MethodDefinition method, bool deferNestedCommits = false)
        {
            this.method = method;
            this.deferNestedCommits = deferNestedCommits;
            parent = _capture;
            _capture = this;
        }

        /// <summary>
        /// Idempotent: only the first call moves the captured marks.
        /// </summary>
        internal void Commit()
        {
            if (committed)
                return;

            committed = true;

            for (var ancestor = parent; ancestor is not null; ancestor = ancestor.parent)
                if (ancestor.deferNestedCommits && ReferenceEquals(ancestor.method, method))
                {
                    ancestor.pending.AddRange(pending);
                    return;
                }

            foreach (var mark in pending)
                Buffered.Add(mark);

            Interlocked.Add(ref _relocated, pending.Count);
        }

        public void Dispose()
        {
            _capture = parent;
        }

        /// <summary>True if captured. With no open capture for the method anywhere up-stack
        /// the mark is relocated as before; with one, it commits with that capture or not at all.</summary>
        internal static bool Capture(MethodDefinition method, Pending mark)
        {
            for (var capture = _capture; capture is not null; capture = capture.parent)
                if (ReferenceEquals(capture.method, method))
                {
                    capture.pending.Add(mark);
                    return true;
                }

            return false;
        }
    }

    private static readonly ConcurrentBag<Pending> Buffered = new();

    /// <summary>
    /// Attaches buffered closure marks to their closure types, in a stable order, and
    /// clears the buffer.
    /// </summary>
    public static void Flush()
    {
        foreach (var mark in Buffered.OrderBy(p => p.Owner.FullName, StringComparer.Ordinal)
                     .ThenBy(p => p.Method, StringComparer.Ordinal)
                     .ThenBy(p => p.Constructor.FullName, StringComparer.Ordinal))
        {
            // A closure type no longer in any module is skipped.
            var module = mark.Owner.DeclaringModule;
            if (module is null)
                continue;

            mark.Owner.CustomAttributes.Add(new CustomAttribute(mark.Constructor,
                new CustomAttributeSignature(
                    mark.Payload,
                    new CustomAttributeArgument(module.CorLibTypeFactory.String, mark.Method
                    )
                )));
        }

        Buffered.Clear();
    }

    /// <summary>
    /// Defines the marker attribute type with two constructors: one taking only the payload,
    /// for marks on members, and one taking the payload and the method's name, for marks
    /// relocated onto a closure type.
    /// </summary>
    public static MarkConstructors CreateAttributeType(ModuleDefinition module, string typeName,
        TypeSignature payloadType, string payloadName)
    {
        var factory = module.CorLibTypeFactory;
        var baseType = new TypeReference(module, factory.CorLibScope, "System", "Attribute");

        var type = new TypeDefinition(Namespace, typeName, TypeAttributes.Public | TypeAttributes.AnsiClass | TypeAttributes.BeforeFieldInit,
            module.DefaultImporter.ImportType(baseType));
        module.TopLevelTypes.Add(type);

        var objectCtor = module.DefaultImporter.ImportMethod(baseType.CreateMemberReference(
            ".ctor", MethodSignature.CreateInstance(factory.Void))!);

        var onMember = AddConstructor(module, type, objectCtor, [payloadType], [payloadName]);
        var onClosureType = AddConstructor(module, type, objectCtor,
            [payloadType, factory.String], [payloadName, "method"]);

        return new MarkConstructors(onMember, onClosureType);
    }

    private static MethodDefinition AddConstructor(ModuleDefinition module, TypeDefinition type,
        IMethodDescriptor baseConstructor, TypeSignature[] parameters, string[] names)
    {
        var ctor = new MethodDefinition(".ctor",
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
            MethodAttributes.RuntimeSpecialName,
            MethodSignature.CreateInstance(module.CorLibTypeFactory.Void, parameters));

        for (var i = 0; i < names.Length; i++)
            ctor.ParameterDefinitions.Add(new ParameterDefinition((ushort)(i + 1), names[i], 0)
            );

        type.Methods.Add(ctor);

        var body = new CilMethodBody();
        body.Instructions.Add(CilOpCodes.Ldarg_0);
        body.Instructions.Add(CilOpCodes.Call, baseConstructor);
        body.Instructions.Add(CilOpCodes.Ret);
        ctor.CilMethodBody = body;
        return ctor;
    }

    public static void Reset()
    {
        Buffered.Clear();
        _relocated = 0;
    }
}
