/*
 * Rewrites a property accessor into a minimal ISIL control flow graph that reads or writes the
 * property's compiler-named backing field. Run matches the method to a property of its declaring
 * type as getter or setter and finds the field by name. It checks that the field and the method
 * agree on being static and picks the receiver local, then calls RewriteGetter or RewriteSetter.
 * Those replace the graph and rebuild dominator info, and Run returns true only when a rewrite
 * happened.
 */
using System.Linq;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

public static class AutoPropertyRecovery
{
    public static bool Run(MethodAnalysisContext method)
    {
        if (method.DeclaringType == null)
            return false;

        var property = method.DeclaringType.Properties.FirstOrDefault(candidate =>
            ReferenceEquals(candidate.Getter, method) || ReferenceEquals(candidate.Setter, method));

        if (property == null)
            return false;

        var field = method.DeclaringType.Fields.FirstOrDefault(field =>
            field.Name == $"<{property.Name}>k__BackingField" ||
            field.Name == $"<{property.Name}>i__Field");

        // A static field cannot back an instance accessor or the reverse, so a mismatch leaves the
        // method untouched.
        if (field == null || field.IsStatic != method.IsStatic)
            return false;

        var receiver = method.IsStatic ? null : method.ParameterLocals.FirstOrDefault(local => local.IsThis);
        if (!method.IsStatic && receiver == null)
            return false;

        if (ReferenceEquals(property.Getter, method) && method.Parameters.Count == 0)
        {
            RewriteGetter(method, field, receiver);
            return true;
        }

        if (ReferenceEquals(property.Setter, method) && method.Parameters.Count == 1)
        {
            // The value is the first parameter local that is neither the receiver nor the
            // method-info local.
            var value = method.ParameterLocals.FirstOrDefault(local => !local.IsThis && !local.IsMethodInfo);
            if (value == null)
                return false;

            RewriteSetter(method, field, receiver, value);
            return true;
        }

        return false;
    }

    internal static void RewriteGetter(MethodAnalysisContext method, FieldAnalysisContext field,
        LocalVariable? receiver)
    {
        // With no receiver the field itself is the operand; otherwise it is accessed through the
        // receiver local.
        object target = receiver == null ? field : new FieldReference(field, receiver);
        method.ControlFlowGraph = new ISILControlFlowGraph([
            new Instruction(0, OpCode.Return, target)
        ]);
        // Dominator info is derived from the graph, so it must be rebuilt after each replacement.
        method.DominatorInfo = new DominatorInfo(method.ControlFlowGraph);
    }

    internal static void RewriteSetter(MethodAnalysisContext method, FieldAnalysisContext field,
        LocalVariable? receiver, LocalVariable value)
    {
        object target = receiver == null ? field : new FieldReference(field, receiver);
        method.ControlFlowGraph = new ISILControlFlowGraph([
            new Instruction(0, OpCode.Move, target, value),
            new Instruction(1, OpCode.Return)
        ]);
        method.DominatorInfo = new DominatorInfo(method.ControlFlowGraph);
    }
}
