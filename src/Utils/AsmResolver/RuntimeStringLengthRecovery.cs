/*
 * Rewrites reads of String's private length field, in methods not declared on String, into calls
 * to its public Length getter. The outer Run resolves each module's corlib String type, skipping
 * modules where that fails. It then passes every method body to the inner Run, which finds the
 * single field and getter, rewrites matching ldfld instructions in place and returns how many
 * changed.
 */
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Cpp2IL.Core.Utils.AsmResolver;

/// <summary>
/// Keeps a recovered <c>System.String::Length</c> from being rewritten back into the runtime's private string-length
/// field.
///
/// The String type is resolved from each module's CorLib reference; methods declared on that type itself are left
/// alone.
/// </summary>
public static class RuntimeStringLengthRecovery
{
    public static void Run(IEnumerable<ModuleDefinition> modules, RuntimeContext runtimeContext)
    {
        foreach (var module in modules)
        {
            if (module.CorLibTypeFactory.String.Type.Resolve(runtimeContext,
                    out var text) is not ResolutionStatus.Success || text is null)
            {
                continue;
            }

            foreach (var type in module.GetAllTypes())
            {
                foreach (var method in type.Methods)
                {
                    if (method.CilMethodBody is { } body)
                        Run(body, text, runtimeContext);
                }
            }
        }
    }

    internal static int Run(CilMethodBody body, TypeDefinition text, RuntimeContext? runtimeContext = null)
    {
        // Methods declared on String itself keep their direct field reads; only outside code is
        // rewritten.
        if (text.FullName != "System.String" || body.Owner.DeclaringType == text)
            return 0;

        var fields = text.Fields
            .Where(f => !f.IsStatic && f.IsPrivate && f.Signature?.FieldType.FullName == "System.Int32"
                        && f.Name?.ToString() is "_stringLength" or "m_stringLength")
            .ToArray();
        var getters = text.Properties
            .Where(p => p.Name == "Length")
            .Select(p => p.GetMethod)
            .Where(m => m is
            {
                IsPublic: true,
                IsStatic: false,
                IsVirtual: false,
                Signature:
                {
                    HasThis: true,
                    ParameterTypes.Count: 0,
                    GenericParameterCount: 0,
                    ReturnType.FullName: "System.Int32"
                }
            })
            .ToArray();

        // Zero or several candidates for either the field or the getter make the target ambiguous,
        // so the body is left untouched and 0 is returned.
        if (fields.Length != 1 || getters.Length != 1 || getters[0]!.DeclaringType != text)
            return 0;

        var rewritten = 0;
        foreach (var instruction in body.Instructions)
        {
            if (instruction.OpCode.Code != CilCode.Ldfld)
                continue;

            if (instruction.Operand is not IFieldDescriptor operand)
                continue;

            // A field reference that is not a definition is resolved only when a context is given;
            // if that fails, field stays null and the load is skipped.
            var field = operand as FieldDefinition;
            if (field is null && runtimeContext is not null)
                operand.Resolve(runtimeContext, out field);

            if (field != fields[0])
                continue;

            // Both ldfld and a parameterless instance getter pop the string and push an Int32, so
            // the stack shape is unchanged. Callvirt also keeps the null check that ldfld made.
            instruction.OpCode = CilOpCodes.Callvirt;
            // The getter is imported into the body's own module so the operand is valid there.
            instruction.Operand = body.Owner.DeclaringModule!.DefaultImporter.ImportMethod(getters[0]!);
            rewritten++;
        }

        return rewritten;
    }
}
