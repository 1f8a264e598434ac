/*
 * Row-level tests that the inverse-inlining match relies on. Rows removes nops, and TargetIndex
 * maps branch targets into that nop-free view. The two flow walks, PrivateLocals and ClosedStack,
 * use both. PrivateLocals requires that every local is written on each path before it is read.
 * ClosedStack requires consistent stack heights that end empty. StableArgument, IntegerEnum and
 * ReturnCompatible decide whether a caller value or return type can stand in for the callee's. Key
 * and SecondaryOperandKey build the string identities used for exact comparison and for the
 * candidate index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class InverseInliningRecovery {
    /// <summary>
    /// For each local, this runs a depth-first walk from row 0 that stops on each path at a store
    /// to that local. If a read is reached first, the value would flow in from outside the body,
    /// and the result is false.
    /// </summary>
    private static bool PrivateLocals(CilMethodBody body) {
        CilInstruction[] rows = Rows(body);
        foreach (var local in body.LocalVariables) {
            // Pointer, byref, function-pointer and generic-parameter locals are rejected outright.
            if (local.VariableType.ElementType is ElementType.Ptr or ElementType.ByRef or ElementType.Var or ElementType.FnPtr or ElementType.MVar)
                return false;
            var reads = rows.Select((r, i) => (r, i)).Where(p => p.r.IsLdloc() && p.r.GetLocalVariable(body.LocalVariables) == local).Select(p => p.i).ToHashSet();
            // A local that is never read also makes the result false.
            if (reads.Count == 0)
                return false;
            var reachable = new HashSet<int>();
            var work = new Stack<int>();
            work.Push(0);
            while (work.Count != 0) {
                int i = work.Pop();
                // Falling off the end, or a target that TargetIndex could not resolve (-1), fails
                // the test.
                if (i < 0 || i >= rows.Length)
                    return false;
                if (!reachable.Add(i))
                    continue;
                if (reads.Contains(i))
                    return false;
                var r = rows[i];
                // A store to the local ends this path, because every later read on it sees the new
                // value.
                if (r.IsStloc() && r.GetLocalVariable(body.LocalVariables) == local)
                    continue;
                if (r.OpCode.Code is CilCode.Ret or CilCode.Throw)
                    continue;
                if (r.Operand is ICilLabel) {
                    if (r.Operand is not CilInstructionLabel { Instruction: { } target })
                        return false;
                    work.Push(TargetIndex(body, rows, target));
                }
                // An unconditional br only follows its target. Conditional branches follow both
                // the target and the fall-through.
                if (r.OpCode.Code is not (CilCode.Br_S or CilCode.Br))
                    work.Push(i + 1);
            }
        }
        return true;
    }

    /// <summary>
    /// Exact signature equality is accepted. Otherwise both types must be managed reference types
    /// and actual must be assignable to expected. A null expected type rejects, and any exception
    /// thrown while resolving counts as incompatible.
    /// </summary>
    private static bool ReturnCompatible(CilMethodBody body, TypeSignature actual, TypeSignature expected, RuntimeContext runtime) {
        if (expected is null)
            return false;
        if (SignatureComparer.Default.Equals(actual, expected))
            return true;
        if (!ManagedReference(actual) || !ManagedReference(expected))
            return false;
        try {
            // When no runtime context is passed, the caller module's context is used.
            return actual.IsAssignableTo(expected, runtime ?? body.Owner.DeclaringModule.RuntimeContext);
        } catch (Exception) {
            return false;
        }
    }

    private static bool Comparison(CilInstruction row) => row.OpCode.Code is CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un;

    /// <summary>
    /// GenericInst counts only when it is not a value type, so generic structs are excluded.
    /// </summary>
    private static bool ManagedReference(TypeSignature type) => !type.IsValueType && type.ElementType is ElementType.String or ElementType.Class or ElementType.Array or ElementType.GenericInst or ElementType.Object or ElementType.SzArray;

    /// <summary>
    /// Matches a private, non-virtual, non-generated instance method. Its body may hold only
    /// argument loads, constants, ldnull, ldstr, exactly one newobj and a final ret. It must never
    /// load `this`, and the constructor must take at least one parameter value.
    /// </summary>
    private static bool PrivateConstructionFactory(MethodDefinition method, CilInstruction[] rows) {
        if (!method.IsPrivate || method.IsStatic || method.IsVirtual || CompilerGenerated(method) || CompilerGenerated(method.DeclaringType) || rows.Length == 0 || rows[^1].OpCode.Code != CilCode.Ret || rows.Count(r => r.OpCode.Code == CilCode.Newobj) != 1 || !rows.All(r => (r.IsLdarg() || r.IsLdcI4()) || r.OpCode.Code is CilCode.Ldnull or CilCode.Ret or CilCode.Ldstr or CilCode.Newobj) || !rows.All(r => !r.IsLdarg() || r.GetParameter(method.Parameters) != method.Parameters.ThisParameter))
            return false;
        return ConstructsFromFormal(rows);
    }

    /// <summary>
    /// The constructor's declared parameter count says how many rows before the newobj are its
    /// arguments. For example, `ldarg.1; ldc.i4.2; newobj .ctor(int,int)` gives count 2. Those two
    /// rows include a parameter load and are all simple loads, so the result is true.
    /// </summary>
    private static bool ConstructsFromFormal(CilInstruction[] rows) {
        for (int i = 0; i < rows.Length; i++) {
            if (rows[i].OpCode.Code != CilCode.Newobj || rows[i].Operand is not IMethodDescriptor ctor)
                continue;
            int count = ctor.Signature?.ParameterTypes.Count ?? 0;
            var values = rows.Skip(i - count).Take(count).ToArray();
            if (values.Any(r => r.IsLdarg()) && values.All(r => r.IsLdarg() || r.IsLdcI4() || r.OpCode.Code is CilCode.Ldnull or CilCode.Ldstr))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a caller row can serve as the callee's argument value. A parameter qualifies
    /// only if it is never address-taken or stored. A local qualifies only if it is never
    /// address-taken. A constant, string or null qualifies only if it fits the expected type. A
    /// caller value's type must then equal, be object-compatible with, or derive from the expected
    /// type.
    /// </summary>
    private static bool StableArgument(CilMethodBody body, CilInstruction row, TypeSignature expected) {
        TypeSignature? actual = null;
        if (row.IsLdarg()) {
            var param = row.GetParameter(body.Owner.Parameters);
            actual = param.ParameterType;
            if (body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldarga_S or CilCode.Starg_S or CilCode.Ldarga or CilCode.Starg && r.GetParameter(body.Owner.Parameters) == param))
                return false;
        } else if (row.IsLdloc()) {
            var local = row.GetLocalVariable(body.LocalVariables);
            actual = local.VariableType;
            if (body.Instructions.Any(r => r.OpCode.Code is CilCode.Ldloca_S or CilCode.Ldloca && r.GetLocalVariable(body.LocalVariables) == local))
                return false;
        } else if (row.IsLdcI4()) {
            int value = row.GetLdcI4Constant();
            // An ldc.i4 fits int32 or uint32, a boolean only when it is 0 or 1, or an integer enum
            // in range. For example, 2 for a bool is rejected.
            return expected.ElementType is ElementType.I4 or ElementType.U4 || expected.ElementType is ElementType.Boolean && value is 0 or 1 || IntegerEnum(body, expected, value);
        } else if (row.OpCode.Code == CilCode.Ldstr)
            return expected.ElementType is ElementType.String or ElementType.Object;
        else if (row.OpCode.Code == CilCode.Ldnull)
            return !expected.IsValueType && expected.ElementType is not (ElementType.Ptr or ElementType.ByRef or ElementType.Var or ElementType.FnPtr or ElementType.MVar);
        else
            return false;
        if (actual.ElementType is ElementType.Ptr or ElementType.ByRef or ElementType.Var or ElementType.FnPtr or ElementType.MVar || expected.ElementType is ElementType.Ptr or ElementType.ByRef or ElementType.Var or ElementType.FnPtr or ElementType.MVar)
            return false;
        if (SignatureComparer.Default.Equals(actual, expected))
            return true;
        if (actual.IsValueType || expected.IsValueType)
            return false;
        if (expected.ElementType == ElementType.Object)
            return true;
        // This walks the base-class chain, resolving each level through the module's runtime
        // context. Interfaces are not consulted.
        var type = actual.ToTypeDefOrRef();
        if (type is null)
            return false;
        TypeDefinition? definition = type as TypeDefinition;
        if (definition is null)
            type.Resolve(body.Owner.DeclaringModule.RuntimeContext, out definition);
        // The seen set ends the walk if a base chain loops back on itself.
        var seen = new HashSet<TypeDefinition>();
        while (definition is not null && seen.Add(definition)) {
            if (SignatureComparer.Default.Equals(definition.ToTypeSignature(), expected))
                return true;
            var baseType = definition.BaseType;
            if (baseType is null)
                return false;
            if (baseType is TypeDefinition baseDefinition)
                definition = baseDefinition;
            else
                baseType.Resolve(body.Owner.DeclaringModule.RuntimeContext, out definition);
        }
        return false;
    }

    /// <summary>
    /// The enum's underlying type bounds the constant. For an enum backed by byte, 255 passes and
    /// 300 or -1 fail. 64-bit underlying types always fail.
    /// </summary>
    private static bool IntegerEnum(CilMethodBody body, TypeSignature type, int value) {
        if (type.ElementType != ElementType.ValueType || type.ToTypeDefOrRef() is not { } td)
            return false;
        TypeDefinition? definition = td as TypeDefinition;
        if (definition is null)
            td.Resolve(body.Owner.DeclaringModule.RuntimeContext, out definition);
        if (definition is null || !definition.IsEnum)
            return false;
        return definition.GetEnumUnderlyingType()?.ElementType switch {
            ElementType.I4 or ElementType.U4 => true,
            ElementType.I1 => value is >= sbyte.MinValue and <= sbyte.MaxValue,
            ElementType.U1 => value is >= 0 and <= byte.MaxValue,
            ElementType.I2 => value is >= short.MinValue and <= short.MaxValue,
            ElementType.U2 => value is >= 0 and <= ushort.MaxValue,
            _ => false,
        };
    }

    /// <summary>
    /// A breadth-first walk from row 0 records the stack height at each row. Every route must
    /// arrive at a row with the same height. Pops may never exceed the current height, and ret or
    /// throw must leave the stack empty. For example, `ldarg.0; ret` goes from height 0 to 1, and
    /// the ret pops 1 to reach 0.
    /// </summary>
    private static bool ClosedStack(CilMethodBody body) {
        var rows = Rows(body);
        var heights = new Dictionary<int, int>();
        var work = new Queue<(int Index, int Height)>();
        work.Enqueue((0, 0));
        while (work.Count != 0) {
            var (i, height) = work.Dequeue();
            if (i < 0 || i >= rows.Length)
                return false;
            if (heights.TryGetValue(i, out var seen)) {
                if (seen != height)
                    return false;
                continue;
            }
            heights.Add(i, height);
            var row = rows[i];
            int pops, pushes;
            // Stack effects that cannot be computed count as an open stack.
            try {
                pops = row.GetStackPopCount(body);
                pushes = row.GetStackPushCount();
            } catch {
                return false;
            }
            if (pops < 0 || pops > height)
                return false;
            int after = height - pops + pushes;
            if (row.OpCode.Code is CilCode.Ret or CilCode.Throw) {
                if (after != 0)
                    return false;
                continue;
            }
            if (row.Operand is ICilLabel) {
                if (row.Operand is not CilInstructionLabel { Instruction: { } target })
                    return false;
                work.Enqueue((TargetIndex(body, rows, target), after));
            }
            if (row.OpCode.Code is not (CilCode.Br or CilCode.Br_S))
                work.Enqueue((i + 1, after));
        }
        // Every row must also be reachable. A row no path reaches leaves the count short and fails
        // the test.
        return heights.Count == rows.Length;
    }

    /// <summary>
    /// All row indices used in matching refer to this nop-free view, not to body.Instructions.
    /// </summary>
    private static CilInstruction[] Rows(CilMethodBody body) => [.. body.Instructions.Where(r => r.OpCode.Code != CilCode.Nop)];

    /// <summary>
    /// A branch may target a nop, so the search skips forward to the next real instruction before
    /// locating it in the nop-free rows. It returns -1 when there is no such instruction.
    /// </summary>
    private static int TargetIndex(CilMethodBody body, CilInstruction[] rows, CilInstruction target) {
        int k = body.Instructions.IndexOf(target);
        while (k >= 0 && k < body.Instructions.Count && body.Instructions[k].OpCode.Code == CilCode.Nop)
            k++;
        if (k < 0 || k >= body.Instructions.Count)
            return -1;
        var resolved = body.Instructions[k];
        return Array.FindIndex(rows, x => ReferenceEquals(x, resolved));
    }
    
    /// <summary>
    /// Two reads are the same if they load the same parameter, load the same local, or have the
    /// same code and operand.
    /// </summary>
    private static bool SameRead(CilMethodBody body, CilInstruction a, CilInstruction b)
        => a.IsLdarg() && b.IsLdarg() ? a.GetParameter(body.Owner.Parameters) == b.GetParameter(body.Owner.Parameters)
            : a.IsLdloc() && b.IsLdloc() ? a.GetLocalVariable(body.LocalVariables) == b.GetLocalVariable(body.LocalVariables)
            : Code(a) == Code(b) && SameOperand(a, b);
    /// <summary>
    /// Integer constants are keyed by their value, and member or type operands by their full name.
    /// Any other operand is keyed by its ToString text, or by nothing when it is null.
    /// </summary>
    private static string Key(CilInstruction row) => Code(row) + ":" + (row.IsLdcI4() ? row.GetLdcI4Constant().ToString() : row.Operand is IMethodDescriptor m ? m.FullName : row.Operand is IFieldDescriptor f ? f.FullName : row.Operand is ITypeDefOrRef t ? t.FullName : row.Operand?.ToString());
    /// <summary>
    /// Coarser than Key: methods and fields are keyed by name only, and all type operands of one
    /// code share a key. Candidates that differ only in declaring type or signature therefore land
    /// in one bucket, and the finer comparison happens later.
    /// </summary>
    private static string SecondaryOperandKey(CilInstruction row) => row.Operand is IMethodDescriptor m ? Code(row) + ":member:" + m.Name : row.Operand is IFieldDescriptor f ? Code(row) + ":member:" + f.Name : row.Operand is ITypeDefOrRef ? Code(row) + ":type" : Key(row);
}
