/*
 * Rewrites the IL of output modules in two ways. Direct loads and stores of non-public fields that
 * live in other assemblies become calls to the one trivial getter or setter exposing that field. A
 * call followed by a constant mask and comparison becomes a call to a matching reader method.
 * Run(IEnumerable) gathers the output modules plus exactly matching assemblies read from the
 * managed folders beside the binary, and Run(module, sources) then scans every source method with
 * TryAccessor and TryMaskedReader, keeps only unambiguous candidates and rewrites instructions in
 * place. A rewrite needs several proofs: the member is out of the caller's reach, the receiver on
 * the stack fits the accessor, the result fits its consumer, and no branch or handler lands inside
 * the changed rows. The helpers answer false whenever a fact cannot be established, which leaves
 * the instruction untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Replaces direct accesses to non-public fields of referenced assemblies with calls to the trivial accessors
/// which expose them, and folds masked flag tests back into calls to the readers performing them.
/// </summary>
internal static partial class FrameworkInliningRecovery
{
    /// <summary>
    /// Materialises the modules once, so the same instances serve both as rewrite targets and as
    /// sources. Modules loaded from the folders are appended only as sources and are never
    /// rewritten. The per-module counts returned by the inner Run are discarded here.
    /// </summary>
    internal static void Run(IEnumerable<ModuleDefinition> modules)
    {
        var output = modules.ToArray();
        // When RuntimeOptions or its path is null, ReadPlayerModules yields nothing, and the
        // output modules then supply accessors only to one another.
        var sources = output.Concat(ReadPlayerModules(Cpp2IlApi.RuntimeOptions?.PathToAssembly, output)).ToArray();
        foreach (var module in output)
            Run(module, sources);
    }

    /// <summary>
    /// Returns how many instructions of this module were rewritten, counting field accesses and
    /// folded masked tests together.
    /// </summary>
    internal static int Run(ModuleDefinition module, IEnumerable<ModuleDefinition> sources)
    {
        //References of identical versions are interchangeable however many times they were emitted.
        var references = module.AssemblyReferences
            .GroupBy(a => a.Name.ToString(), StringComparer.Ordinal)
            .Where(g => g.All(a => SignatureComparer.Default.Equals(a, g.First())))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Each tuple holds the accessor method, the field it exposes, and whether it stores rather
        // than loads.
        var accessors = new List<(MethodDefinition, FieldDefinition, bool)>();
        // Each tuple holds the reader, the method whose result it tests, the mask, the compared
        // constant and the comparison opcode, in the order RefoldMaskedReaders matches them.
        var readers = new List<(MethodDefinition, IMethodDescriptor, int, int, CilCode)>();

        foreach (var other in sources)
        {
            // Neither this module nor any other module of its own assembly ever supplies
            // candidates.
            if (ReferenceEquals(other, module))
                continue;
            var assembly = other.Assembly;
            if (assembly is null || SignatureComparer.Default.Equals(assembly, module.Assembly))
                continue;
            // A source counts only when its identity equals the single identity this module
            // references under that name; a name referenced with differing identities is missing
            // from references and so never matches.
            if (!references.TryGetValue(assembly.Name.ToString(), out var expected)
                || !SignatureComparer.Default.Equals(expected, assembly))
                continue;
            foreach (var type in other.GetAllTypes())
            foreach (var method in type.Methods)
            {
                if (TryAccessor(method, out var field, out var store))
                    accessors.Add((method, field, store));
                if (TryMaskedReader(method, out var target, out var low, out var high, out var code))
                    readers.Add((method, target, low, high, code));
            }
        }

        // An accessor survives only when it is the sole accessor of its direction for that field
        // within its assembly; two getters of one field make the choice ambiguous, so both are
        // dropped. Survivors are keyed by field full name, so one key can still hold candidates
        // from several assemblies.
        var available = accessors
            .GroupBy(c => (c.Item2.FullName, c.Item2.DeclaringModule!.Assembly!.FullName, c.Item3))
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToArray()
            .GroupBy(c => c.Item2.FullName)
            .ToDictionary(g => g.Key, g => g.ToArray());

        var recovered = 0;
        foreach (var method in module.GetAllTypes().SelectMany(t => t.Methods))
        {
            var body = method.CilMethodBody;
            if (body is null)
                continue;
            for (var i = 0; i < body.Instructions.Count; i++)
            {
                var row = body.Instructions[i];
                switch (row.OpCode.Code)
                {
                    case CilCode.Ldfld:
                    case CilCode.Ldsfld:
                    case CilCode.Stfld:
                    case CilCode.Stsfld:
                        // The lookup by full name is only a prefilter; the checks below still
                        // compare signatures and accessibility.
                        if (row.Operand is IFieldDescriptor field && available.TryGetValue(field.FullName, out var candidates))
                        {
                            //A prefixed access is left as it is.
                            if (i <= 0 || body.Instructions[i - 1].OpCode.OpCodeType != CilOpCodeType.Prefix)
                            {
                                // Example: an ldfld of a private instance field F keeps only
                                // non-static getters recorded for F (store false, IsStatic false),
                                // while an stsfld keeps only static setters.
                                var proven = candidates.Where(c =>
                                    c.Item3 == (row.OpCode.Code is CilCode.Stfld or CilCode.Stsfld)
                                    && c.Item1.IsStatic == (row.OpCode.Code is CilCode.Ldsfld or CilCode.Stsfld)
                                    && SignatureComparer.Default.Equals(c.Item2, field)
                                    && Inaccessible(c.Item2, module, method.DeclaringType!)
                                    //A non-public accessor must be called on this of a type deriving from the accessor's type.
                                    && (c.Item1.IsPublic || BaseReceiver(body, i, c.Item1))
                                    //A value type receiver must be the address of a place of its own type.
                                    && (c.Item1.IsStatic || !c.Item1.DeclaringType!.IsValueType || ManagedReceiver(body, i, c.Item1.DeclaringType!))
                                    //A read whose field type differs from the accessor's result must flow into a consumer accepting that result.
                                    && (c.Item3 || SignatureComparer.Default.Equals(c.Item2.Signature!.FieldType, c.Item1.Signature!.ReturnType)
                                        || AcceptsResult(body, i, c.Item1.Signature.ReturnType, c.Item1.DeclaringModule!)))
                                    .ToArray();
                                // Zero or several proven candidates leave the instruction as it
                                // was.
                                if (proven.Length == 1)
                                {
                                    // Static and value type accessors, and protected getters, are
                                    // invoked with call; a public instance accessor of a reference
                                    // type gets callvirt, which like ldfld throws on a null
                                    // receiver.
                                    row.OpCode = (proven[0].Item1.IsStatic || proven[0].Item1.DeclaringType!.IsValueType || !proven[0].Item1.IsPublic)
                                        ? CilOpCodes.Call : CilOpCodes.Callvirt;
                                    // The stack still lines up: a getter pops the same receiver
                                    // ldfld popped, and a setter pops the receiver and value stfld
                                    // popped.
                                    row.Operand = module.DefaultImporter.ImportMethod(proven[0].Item1);
                                    recovered++;
                                }
                            }
                        }
                        break;
                }
            }
        }

        return recovered + RefoldMaskedReaders(module, readers);
    }

    /// <summary>
    /// True for int32 and uint32, and for an enum whose only instance field has one of those two
    /// types.
    /// </summary>
    private static bool IsInt32(TypeSignature signature)
        => signature.ElementType is ElementType.I4 or ElementType.U4
           || signature is TypeDefOrRefSignature { Type: TypeDefinition { IsEnum: true } e }
              && e.Fields.Count(f => !f.IsStatic) == 1
              && e.Fields.First(f => !f.IsStatic).Signature?.FieldType.ElementType is ElementType.I4 or ElementType.U4;

    /// <summary>
    /// Replaces a call followed by a constant mask and comparison with the one reader method performing the same test.
    /// The call's target must be inaccessible to the caller, and no branch or handler may point into the removed rows.
    /// </summary>
    private static int RefoldMaskedReaders(
        ModuleDefinition module,
        List<(MethodDefinition, IMethodDescriptor, int, int, CilCode)> candidates)
    {
        var recovered = 0;
        foreach (var method in module.GetAllTypes().SelectMany(t => t.Methods))
        {
            if (method.CilMethodBody is not { } body)
                continue;
            var rows = body.Instructions;
            // The bound keeps rows i+1 to i+4 in range for the basic shape: callvirt, ldc.i4 mask,
            // and, ldc.i4 value, comparison.
            for (var i = 0; i + 4 < rows.Count; i++)
            {
                if (rows[i].OpCode.Code != CilCode.Callvirt || rows[i].Operand is not IMethodDescriptor target)
                    continue;
                //A prefixed call is left as it is.
                if (i > 0 && rows[i - 1].OpCode.OpCodeType == CilOpCodeType.Prefix)
                    continue;
                if (!rows[i + 1].IsLdcI4())
                    continue;
                if (rows[i + 2].OpCode.Code != CilCode.And || !rows[i + 3].IsLdcI4())
                    continue;
                // Example: callvirt M; ldc.i4 4; and; ldc.i4 4; ceq matches a candidate with mask
                // 4, value 4 and Ceq, and tail 5 means rows i+1 to i+4 are dropped.
                var compare = rows[i + 4].OpCode.Code;
                var tail = 5;
                // The form (x & m) == 0 == 0 tests whether any masked bit is set. It is normalised
                // to Cgt_Un with value 0 and tail 7, so it matches a reader recorded as an
                // unsigned greater-than-zero test.
                if (compare == CilCode.Ceq && rows[i + 3].GetLdcI4Constant() == 0
                    && i + 6 < rows.Count && rows[i + 5].IsLdcI4() && rows[i + 5].GetLdcI4Constant() == 0
                    && rows[i + 6].OpCode.Code == CilCode.Ceq)
                {
                    compare = CilCode.Cgt_Un;
                    tail = 7;
                }
                // The candidate's tested method must be a definition that is inaccessible from
                // this caller.
                var proven = candidates.Where(c =>
                        SignatureComparer.Default.Equals(c.Item2, target)
                        && c.Item3 == rows[i + 1].GetLdcI4Constant() && c.Item4 == rows[i + 3].GetLdcI4Constant()
                        && c.Item5 == compare
                        && c.Item2 is MethodDefinition md
                        && InaccessibleMember(md.DeclaringType!, md.IsPrivate, md.IsAssembly, md.IsFamily, md.IsFamilyOrAssembly, module, method.DeclaringType!))
                    .ToArray();
                if (proven.Length != 1)
                    continue;
                //No branch or exception handler may point into the rows being removed.
                var removed = new HashSet<CilInstruction>(rows.Skip(i + 1).Take(tail - 1));
                // A label that is not an instruction label cannot be located, so it is taken as
                // pointing into the removed rows.
                bool Targets(ICilLabel? label)
                    => label is not null && (label is not CilInstructionLabel instructionLabel || removed.Contains(instructionLabel.Instruction));
                bool Referenced(CilInstruction r)
                    => r.Operand is ICilLabel label && Targets(label)
                       || r.Operand is System.Collections.Generic.IEnumerable<ICilLabel> labels && labels.Any(Targets);
                // End labels of protected ranges count as well, because an end resting on a
                // deleted row would be left dangling.
                if (rows.Any(Referenced)
                    || body.ExceptionHandlers.Any(h => Targets(h.TryStart) || Targets(h.TryEnd) || Targets(h.HandlerStart) || Targets(h.HandlerEnd) || Targets(h.FilterStart)))
                    continue;
                // The call row keeps its callvirt opcode and changes only its operand. The
                // following rows are each removed at index i+1, since every removal shifts the
                // next row into that place.
                rows[i].Operand = module.DefaultImporter.ImportMethod(proven[0].Item1);
                for (var j = 0; j < tail - 1; j++)
                    rows.RemoveAt(i + 1);
                // The loop resumes at the row after the rewritten call, so the same result is
                // never folded twice.
                recovered++;
            }
        }
        return recovered;
    }

    /// <summary>
    /// Recognises a trivial public accessor, or a protected virtual getter, which only reads or writes
    /// a non-public field declared by its own public, non-generic type.
    /// </summary>
    private static bool TryAccessor(MethodDefinition method, out FieldDefinition? field, out bool store)
    {
        field = null;
        store = false;

        // Either a public non-virtual method or a protected, overridable, non-abstract property
        // getter qualifies. Beyond that the method needs zero implementation flags, a default
        // calling convention without vararg parts, no generic parameters, no locals and no
        // handlers.
        if (!(method is { IsPublic: true, IsVirtual: false }
              || method is { IsFamily: true, IsVirtual: true, IsAbstract: false, IsGetMethod: true })
            || method.IsConstructor || method.GenericParameters.Count != 0
            || method.ImplAttributes != 0 || method.DeclaringType is not { } type
            || method.Signature is not { } signature
            || signature.Attributes != (method.IsStatic ? 0 : CallingConventionAttributes.HasThis)
            || signature.IncludeSentinel || signature.SentinelParameterTypes.Count != 0
            || method.CilMethodBody is not { ExceptionHandlers.Count: 0 } body || body.LocalVariables.Count != 0)
            return false;
        //Every enclosing type must be public and non-generic.
        for (var t = type; t is not null; t = t.DeclaringType)
        {
            // The walk covers the declaring type and every type enclosing it.
            if (t.GenericParameters.Count != 0)
                return false;
            // Under the ECMA type initialisation rules, calling an instance method of a value type
            // lacking beforefieldinit can run its static constructor, while reading one of its
            // fields does not; such types are therefore skipped.
            if (!method.IsStatic && t.IsValueType && !t.IsBeforeFieldInit
                && t.Methods.Any(m => m is { IsStatic: true } and { IsConstructor: true }))
                return false;
            if (t.DeclaringType is null ? !t.IsPublic : !t.IsNestedPublic)
                return false;
        }

        // Nops are dropped before matching, so padding does not stop an accessor from being
        // recognised.
        var code = body.Instructions.Where(r => r.OpCode.Code != 0).ToArray();

        // Instance getter shape: ldarg.0, ldfld, ret. Besides property getters, an ordinary
        // non-special method of a value type is accepted, and the field type only needs to be
        // assignable to the return type.
        if (!method.IsStatic && code.Length == 3
            && ((method.IsGetMethod && type.Properties.Any(p => p.GetMethod == method))
                || (type.IsValueType && !method.IsSpecialName))
            && signature.ParameterTypes.Count == 0 && LoadsArgument(code[0], method, 0)
            && code[1].OpCode.Code == CilCode.Ldfld && code[1].Operand is FieldDefinition directGetField
            && code[2].OpCode.Code == CilCode.Ret && Assignable(directGetField.Signature?.FieldType, signature.ReturnType, method.DeclaringModule!))
        {
            field = directGetField;
        }
        else if (!type.IsValueType && !method.IsStatic && code.Length == 4
            && method.IsSetMethod && type.Properties.Any(p => p.SetMethod == method)
            && signature.ParameterTypes.Count == 1 && signature.ReturnType.ElementType == ElementType.Void
            && LoadsArgument(code[0], method, 0) && LoadsArgument(code[1], method, 1)
            && code[2].OpCode.Code == CilCode.Stfld && code[2].Operand is FieldDefinition directSetField
            && code[3].OpCode.Code == CilCode.Ret && SignatureComparer.Default.Equals(signature.ParameterTypes[0], directSetField.Signature?.FieldType))
        {
            // Instance setter shape: ldarg.0, ldarg.1, stfld, ret. It is accepted on reference
            // types only, and the parameter type must equal the field type exactly.
            field = directSetField; store = true;
        }
        else if (method.IsStatic && code.Length == 2
            && method.IsGetMethod && type.Properties.Any(p => p.GetMethod == method)
            && signature.ParameterTypes.Count == 0 && code[0].OpCode.Code == CilCode.Ldsfld
            && code[0].Operand is FieldDefinition staticGetField
            && code[1].OpCode.Code == CilCode.Ret && Assignable(staticGetField.Signature?.FieldType, signature.ReturnType, method.DeclaringModule!))
        {
            // Static getter shape: ldsfld, ret, with the same assignability rule as the instance
            // getter.
            field = staticGetField;
        }
        else if (method.IsStatic && code.Length == 3
            && method.IsSetMethod && type.Properties.Any(p => p.SetMethod == method)
            && signature.ParameterTypes.Count == 1 && signature.ReturnType.ElementType == ElementType.Void
            && LoadsArgument(code[0], method, 0) && code[1].OpCode.Code == CilCode.Stsfld
            && code[1].Operand is FieldDefinition staticSetField
            && code[2].OpCode.Code == CilCode.Ret && SignatureComparer.Default.Equals(signature.ParameterTypes[0], staticSetField.Signature?.FieldType))
        {
            // Static setter shape: ldarg.0, stsfld, ret, where argument 0 is the value parameter
            // itself.
            field = staticSetField; store = true;
        }
        //The field must be non-public, match the accessor's staticness and be declared by the accessor's own type.
        if (field is null || (!field.IsPrivate && !field.IsAssembly && !field.IsFamily && !field.IsFamilyOrAssembly)
            || field.IsStatic != method.IsStatic || field.DeclaringType != type)
            return false;
        return true;
    }

    /// <summary>
    /// For instance methods position 0 is this, so instance argument n maps to Parameters[n - 1];
    /// for static methods positions map directly.
    /// </summary>
    private static bool LoadsArgument(CilInstruction row, MethodDefinition method, int position)
        => row.IsLdarg()
           && row.GetParameter(method.Parameters) == (method.IsStatic ? method.Parameters[position]
               : position == 0 ? method.Parameters.ThisParameter : method.Parameters[position - 1]);

    /// <summary>
    /// A non-public getter may replace a field read only when the row before it loads <c>this</c> of the caller,
    /// no branch or handler starts at the read, and the caller's type derives from the getter's type.
    /// </summary>
    private static bool BaseReceiver(CilMethodBody body, int at, MethodDefinition getter)
    {
        // The preceding row must load the caller's own this, so the protected call is made on an
        // instance of the caller's type.
        if (getter.IsStatic || getter.DeclaringType!.IsValueType || at == 0
            || body.Owner is not { IsStatic: false } caller || !LoadsArgument(body.Instructions[at - 1], caller, 0))
            return false;
        //A branch onto the field read would run the getter without its receiver copy.
        var fieldRow = body.Instructions[at];
        // Non-instruction labels are treated as landing on the field row.
        bool Targets(ICilLabel? label)
            => label is not null && (label is not CilInstructionLabel instructionLabel || ReferenceEquals(instructionLabel.Instruction, fieldRow));
        if (body.Instructions.Any(r => r.Operand is ICilLabel label && Targets(label) || r.Operand is IEnumerable<ICilLabel> labels && labels.Any(Targets))
            || body.ExceptionHandlers.Any(h => Targets(h.TryStart) || Targets(h.HandlerStart) || Targets(h.FilterStart)))
            return false;
        // A repeated type stops the walk, so a cyclic base chain cannot loop forever.
        var seen = new HashSet<TypeDefinition>();
        for (TypeDefinition? type = caller.DeclaringType; type is not null && seen.Add(type);)
        {
            if (type.BaseType is null)
                return false;
            // Succeeds as soon as some base of the caller's type equals the getter's declaring
            // type.
            if (SignatureComparer.Default.Equals(type.BaseType, getter.DeclaringType))
                return true;
            if (type.BaseType is TypeDefinition inherited)
                type = inherited;
            else
            {
                //The specification may be outside the module set or ambiguous inside it, so prove no more than that.
                var candidates = getter.DeclaringModule!.GetAllTypes().Where(t => SignatureComparer.Default.Equals(t, type.BaseType)).Take(2).ToArray();
                // A base reference is resolved only when exactly one type in the getter's module
                // matches it.
                if (candidates.Length != 1)
                    return false;
                type = candidates[0];
            }
            // The walk gives up on any type that belongs neither to the caller's module nor to the
            // getter's module.
            if (type.DeclaringModule != caller.DeclaringModule && type.DeclaringModule != getter.DeclaringModule)
                return false;
        }
        // Reached only after a repeated type; no proof of derivation was found.
        return false;
    }

    /// <summary>
    /// A value type receiver must be the address of a local, a parameter or a field of the receiver's own type,
    /// and no branch or handler may start at the access.
    /// </summary>
    private static bool ManagedReceiver(CilMethodBody body, int at, TypeDefinition type)
    {
        // At row 0 there is no preceding receiver to inspect.
        if (at == 0)
            return false;
        var fieldRow = body.Instructions[at];
        bool Targets(ICilLabel? label)
            => label is not null && (label is not CilInstructionLabel instructionLabel || ReferenceEquals(instructionLabel.Instruction, fieldRow));
        if (body.Instructions.Any(r => r.Operand is ICilLabel label && Targets(label) || r.Operand is IEnumerable<ICilLabel> labels && labels.Any(Targets))
            || body.ExceptionHandlers.Any(h => Targets(h.TryStart) || Targets(h.HandlerStart) || Targets(h.FilterStart)))
            return false;
        // Only the preceding row counts. Accepted rows are ldloca, ldarga, ldflda or ldsflda of a
        // place of the receiver type, or ldarg of a by-reference parameter to it. Any other row
        // leaves loaded null and fails the comparison.
        var row = body.Instructions[at - 1];
        TypeSignature? loaded = null;
        switch (row.OpCode.Code)
        {
            case CilCode.Ldloca or CilCode.Ldloca_S: loaded = row.GetLocalVariable(body.LocalVariables)?.VariableType; break;
            case CilCode.Ldarga or CilCode.Ldarga_S: loaded = row.GetParameter(body.Owner!.Parameters)?.ParameterType; break;
            case CilCode.Ldflda or CilCode.Ldsflda: loaded = (row.Operand as IFieldDescriptor)?.Signature?.FieldType; break;
            default:
                if (row.IsLdarg() && row.GetParameter(body.Owner!.Parameters)?.ParameterType is ByReferenceTypeSignature byref)
                    loaded = byref.BaseType;
                break;
        }
        // Example: ldloca of a local typed as the accessor's struct yields that struct's signature
        // and passes, while ldloc of the same local yields null and fails.
        return SignatureComparer.Default.Equals(loaded, type.ToTypeSignature());
    }

    /// <summary>
    /// True means the field's own accessibility is proven to exclude the calling type.
    /// </summary>
    private static bool Inaccessible(FieldDefinition field, ModuleDefinition caller, TypeDefinition callerType)
        => InaccessibleMember(field.DeclaringType!, field.IsPrivate, field.IsAssembly, field.IsFamily, field.IsFamilyOrAssembly, caller, callerType);

    /// <summary>
    /// True only when the member is provably out of reach. Private always is. Protected is when the
    /// caller type and each type enclosing it derive from object through types of the calling
    /// module only. Internal or protected internal is when the owner assembly grants the caller no
    /// InternalsVisibleTo. Any other accessibility, public included, gives false.
    /// </summary>
    private static bool InaccessibleMember(TypeDefinition owner, bool isPrivate, bool isAssembly, bool isFamily, bool isFamilyOrAssembly, ModuleDefinition caller, TypeDefinition? callerType)
    {
        if (isPrivate)
            return true;
        if (isFamily || isFamilyOrAssembly)
        {
            //Every type enclosing the caller must reach object through types of the calling module only.
            for (var t = callerType; t is not null; t = t.DeclaringType)
            {
                var seen = new HashSet<TypeDefinition>();
                for (TypeDefinition? current = t; current is not null;)
                {
                    if (!seen.Add(current) || current.BaseType is null)
                        return false;
                    // Reaching the calling module's corlib Object ends this chain successfully.
                    if (SignatureComparer.Default.Equals(current.BaseType, caller.CorLibTypeFactory.Object.Type))
                        break;
                    if (current.BaseType is not TypeDefinition def || def.DeclaringModule != caller)
                        return false;
                    current = def;
                }
            }
            // Without a caller type the family rule cannot be proven.
            if (callerType is null)
                return false;
            if (isFamily)
                return true;
        }
        // Only internal and protected internal members go on to the InternalsVisibleTo check.
        if (!(isAssembly || isFamilyOrAssembly) || caller.Assembly?.Name is not { } callerAssembly)
            return false;
        foreach (var attribute in owner.DeclaringModule!.Assembly!.CustomAttributes)
        {
            if (attribute.Constructor?.DeclaringType?.FullName != "System.Runtime.CompilerServices.InternalsVisibleToAttribute")
                continue;
            // A malformed attribute makes the grant unknown, so the member is not treated as
            // inaccessible.
            if (attribute.Signature?.FixedArguments is not { Count: 1 } arguments || arguments[0].Element is not { } element)
                return false;
            try
            {
                // Only simple names are compared, ignoring case, so an argument such as "Caller,
                // PublicKey=..." counts as a grant to an assembly named caller.
                if (string.Equals(new AssemblyName(element.ToString()!).Name, callerAssembly.ToString(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch
            {
                // An argument that AssemblyName cannot parse is likewise treated as a possible
                // grant.
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Succeeds when from equals to, or reaches it through base types and interfaces. Only
    /// reference types declared in source are expanded, so a chain stops at its first type from
    /// elsewhere. Any reference type of source also counts as assignable to object.
    /// </summary>
    private static bool Assignable(TypeSignature? from, TypeSignature? to, ModuleDefinition source)
    {
        if (from is null || to is null)
            return false;
        var pending = new Stack<TypeSignature>([from]);
        // Types are tracked by full name to guard against cycles and interfaces that are inherited
        // more than once.
        var visited = new HashSet<string>();
        while (pending.Count is not 0)
        {
            var value = pending.Pop();
            if (SignatureComparer.Default.Equals(value, to))
                return true;
            if (value is TypeDefOrRefSignature { Type: TypeDefinition { DeclaringModule: { } module } type } && module == source && !type.IsValueType && visited.Add(type.FullName))
            {
                // Reached only for a reference type of source, so object is accepted without
                // walking up to the root.
                if (SignatureComparer.Default.Equals(to, source.CorLibTypeFactory.Object))
                    return true;
                if (type.BaseType is not null)
                    pending.Push(HierarchySignature(type.BaseType));
                foreach (var contract in type.Interfaces)
                    if (contract.Interface is not null)
                        pending.Push(HierarchySignature(contract.Interface));
            }
        }
        return false;
    }

    /// <summary>
    /// A type specification, such as a generic instantiation, keeps its own signature. A plain
    /// definition or reference is wrapped as a signature that is not a value type, which fits base
    /// classes and interfaces.
    /// </summary>
    private static TypeSignature HierarchySignature(ITypeDefOrRef type)
        => type is TypeSpecification specification
            ? specification.Signature!
            : new TypeDefOrRefSignature(type, false);

    /// <summary>
    /// Checks that the value loaded at <paramref name="at"/> goes straight into a consumer accepting the given result type:
    /// a return, a field store, the last argument of a call, a discard or a local store.
    /// </summary>
    private static bool AcceptsResult(CilMethodBody body, int at, TypeSignature result, ModuleDefinition source)
    {
        var rows = body.Instructions;
        // Skips nops to the first real row. A branch in between is not followed, and any unlisted
        // row is rejected below.
        while (++at < rows.Count && rows[at].OpCode.Code == 0)
        {
        }
        if (at >= rows.Count)
            return false;
        var consumer = rows[at];
        // A local store is checked against the local's declared type.
        if (consumer.IsStloc()
            && consumer.GetLocalVariable(body.LocalVariables) is { VariableType: var localType }
            && Assignable(result, localType, source))
            return true;
        TypeSignature? accepted;
        switch (consumer.OpCode.Code)
        {
            case CilCode.Ret:
                accepted = body.Owner!.Signature?.ReturnType;
                break;
            case CilCode.Stfld or CilCode.Stsfld:
                accepted = (consumer.Operand as IFieldDescriptor)?.Signature?.FieldType;
                break;
            // The loaded value sits on top of the stack, so it is the last parameter the call
            // pops. On an instance call without parameters it is the receiver instead, and a
            // parameterless newobj has nothing to accept it.
            case CilCode.Call or CilCode.Callvirt or CilCode.Newobj:
                if (consumer.Operand is not IMethodDescriptor target || target.Signature is not { } signature)
                    return false;
                try
                {
                    var parameter = signature.ParameterTypes.Count != 0
                        ? signature.ParameterTypes.Last()
                        : signature.HasThis && consumer.OpCode.Code != CilCode.Newobj
                            ? target.DeclaringType?.ToTypeSignature(body.Owner?.DeclaringModule?.RuntimeContext)
                            : null;
                    // The target's generic arguments are substituted, so a parameter typed by a
                    // generic parameter compares as its instantiated type; any exception in this
                    // step rejects the read.
                    accepted = parameter?.InstantiateGenericTypes(GenericContext.FromMethod(target));
                }
                catch
                {
                    return false;
                }
                break;
            // Pop discards the value, so any type is acceptable.
            case CilCode.Pop:
                return true;
            default:
                // Any other consumer, such as arithmetic or a branch, is not analysed.
                accepted = null;
                break;
        }
        if (accepted is null)
            return false;
        return Assignable(result, accepted, source);
    }

    /// <summary>
    /// Loads the assemblies from the game's managed folders whose identity exactly matches a reference of the
    /// output modules and which the output does not already contain.
    /// </summary>
    internal static IEnumerable<ModuleDefinition> ReadPlayerModules(string? binaryPath, IReadOnlyCollection<ModuleDefinition> output)
    {
        // As an iterator, nothing here runs until the sequence is enumerated. An empty path or a
        // missing folder yields no modules.
        if (string.IsNullOrEmpty(binaryPath)
            || Path.GetDirectoryName(Path.GetFullPath(binaryPath)) is not { } game
            || !Directory.Exists(game))
            yield break;

        // Searches Managed beside the binary, and Managed under each sibling folder whose name
        // ends in _Data or the backup suffix.
        var directories = new List<string> { Path.Combine(game, "Managed") };
        foreach (var data in Directory.GetDirectories(game))
            if (data.EndsWith("_Data", StringComparison.OrdinalIgnoreCase) || data.EndsWith("_BackUpThisFolder_ButDontShipItWithYourGame", StringComparison.OrdinalIgnoreCase))
                directories.Add(Path.Combine(data, "Managed"));

        // Assemblies already in the output are excluded below, so a second copy of the same
        // identity is not scanned.
        var recovered = output.Where(m => m.Assembly is not null).ToDictionary(m => m.Assembly!.Name.ToString(), StringComparer.Ordinal);
        // Same rule as in Run: a name referenced with differing identities is dropped, because no
        // single file can match all of them.
        var references = output.SelectMany(m => m.AssemblyReferences)
            .GroupBy(a => a.Name.ToString(), StringComparer.Ordinal)
            .Where(g => g.All(a => SignatureComparer.Default.Equals(a, g.First())))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var directory in directories.Where(Directory.Exists))
        foreach (var path in Directory.GetFiles(directory, "*.dll"))
        {
            // The file name must equal a referenced assembly name exactly, case included, before
            // the file is read at all.
            if (!references.ContainsKey(Path.GetFileNameWithoutExtension(path)))
                continue;
            ModuleDefinition module;
            try
            {
                module = ModuleDefinition.FromFile(path, (ModuleReaderParameters?)null, true);
            }
            catch (Exception)
            {
                // A load failure skips the file instead of ending the enumeration.
                continue;
            }
            // The loaded identity decides, not the file name: it must equal the referenced
            // identity and must not already be an output assembly.
            if (module.Assembly is { } assembly && references.TryGetValue(assembly.Name.ToString(), out var reference)
                && SignatureComparer.Default.Equals(reference, assembly) && !recovered.ContainsKey(assembly.Name.ToString()))
                yield return module;
        }
    }
}
