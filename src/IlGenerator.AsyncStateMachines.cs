/*
 * Finds the async state machine that a method starts, and retypes locals from the calls and
 * arithmetic that define them. TryFindAsyncStartCall scans the ISIL control-flow graph for a Start
 * call on an async method builder and closes Start over the state machine type. When that call
 * names no usable state machine, it searches the declaring type's nested types by kickoff name
 * and, in the fuller search, by builder kind, task return type and one field per parameter. Small
 * helpers compare types by reference or full name, unwrap generic instances to their definitions,
 * and list instance fields. A generic instance's fields come back as concrete generic fields bound
 * to that instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils.AsmResolver;

namespace Cpp2IL.Core
{
    public static partial class IlGenerator
    {
        /// <summary>
        /// On success, gives the builder's Start method closed over the state machine, together
        /// with the state machine type. Call instructions are tried in graph order and the first
        /// acceptable one wins. Needs a built ControlFlowGraph. On failure both outs are null.
        /// </summary>
        private static bool TryFindAsyncStartCall(MethodAnalysisContext context, out ConcreteGenericMethodAnalysisContext startMethod, out TypeAnalysisContext stateMachineType)
        {
            foreach (var instruction in context.ControlFlowGraph!.Instructions)
            {
                // Only calls whose first operand is a method named Start, declared on
                // AsyncTaskMethodBuilder, AsyncTaskMethodBuilder`1 or AsyncVoidMethodBuilder, are
                // considered.
                if (instruction.IsCall 
                    && instruction.Operands[0] is MethodAnalysisContext { Name: "Start" } startCandidate
                    && IsAsyncMethodBuilderType(startCandidate.DeclaringType))
                {
                    // An already-closed Start with exactly one method argument names its state
                    // machine directly, and that argument becomes the candidate.
                    if (startCandidate is ConcreteGenericMethodAnalysisContext concreteStart
                        && concreteStart.MethodGenericParameters is { Count: 1 } closedStateMachineType)
                    {
                        var stateMachineTypeCandidate = closedStateMachineType[0];
                        // If the candidate is this method's own <Name>d type with every argument
                        // erased to System.Object, the nested-type search is preferred. That
                        // search rebuilds the type over the method's own generic parameters. If it
                        // fails, the ownership check below still runs.
                        if (IsErasedGenericStateMachineType(context, stateMachineTypeCandidate)
                            && TryFindOwnAsyncStartCall(context, out startMethod, out stateMachineType))
                        {
                            return true;
                        }

                        // A candidate whose kickoff name differs from this method's is never
                        // accepted as is. The nested-type search is tried; if that also fails, the
                        // refusal is recorded and later Start calls are still scanned.
                        if (!IsOwnStateMachineType(context, stateMachineTypeCandidate))
                        {
                            if (TryFindOwnAsyncStartCall(context, out startMethod, out stateMachineType))
                            {
                                return true;
                            }

                            AsyncKickoffProbe.RecordRefusal(context, stateMachineTypeCandidate);
                            continue;
                        }

                        // The candidate belongs to this method, so the closed Start found in the
                        // body is used unchanged.
                        startMethod = concreteStart;
                        stateMachineType = stateMachineTypeCandidate;
                        return true;
                    }

                    // Reached for a Start that is not a concrete generic instance, or one without
                    // exactly one method argument. The generic arity comes from the underlying
                    // definition, and only arity 1 leads to a lookup of the state machine by name.
                    var startGenericParameters = (startCandidate as ConcreteGenericMethodAnalysisContext)?.BaseMethodContext.GenericParameters.Count
                        ?? startCandidate.GenericParameters.Count;
                    if (startGenericParameters == 1 && TryFindAsyncStateMachineType(context, out stateMachineType))
                    {
                        startMethod = startCandidate.MakeGenericInstanceMethod([stateMachineType]);
                        return true;
                    }
                }
            }

            // No Start call qualified, so the outs are cleared to keep the out contract.
            startMethod = null;
            stateMachineType = null;
            return false;
        }

        /// <summary>
        /// A name-only search: it takes the first nested type whose name starts with
        /// "&lt;Kickoff&gt;d" and runs no builder, return or parameter checks. It fails when there
        /// is no declaring type or no match.
        /// </summary>
        private static bool TryFindAsyncStateMachineType(MethodAnalysisContext context, out TypeAnalysisContext stateMachineType)
        {
            if (context.DeclaringType == null)
            {
                stateMachineType = null;
                return false;
            }

            // For example, method name Get.Value gives the prefix "<Get-Value>d", which matches a
            // nested type named "<Get-Value>d__5".
            var expectedNamePrefix = "<" + KickoffName(context) + ">d";
            var stateMachineTypeDefinition = context.DeclaringType.NestedTypes.FirstOrDefault(t =>
                t.Name == expectedNamePrefix || t.Name.StartsWith(expectedNamePrefix, StringComparison.Ordinal));

            if (stateMachineTypeDefinition == null)
            {
                stateMachineType = null;
                return false;
            }

            // A non-generic state machine is returned as is. A generic one is closed over the
            // method's own generic parameters, which must be equal in number.
            var typeGenericParameterCount = stateMachineTypeDefinition.GenericParameters.Count;
            if (typeGenericParameterCount == 0)
            {
                stateMachineType = stateMachineTypeDefinition;
                return true;
            }

            if (context.GenericParameters.Count != typeGenericParameterCount)
            {
                stateMachineType = null;
                return false;
            }

            stateMachineType = stateMachineTypeDefinition.MakeGenericInstanceType(context.GenericParameters);
            return true;
        }

        /// <summary>
        /// Finds the method's own state machine among the declaring type's nested types: it must carry
        /// the method's kickoff name, a builder matching the method's void/task return, and a field for
        /// every parameter. The builder's <c>Start</c> is then closed over that state machine.
        /// </summary>
        private static bool TryFindOwnAsyncStartCall(MethodAnalysisContext context, out ConcreteGenericMethodAnalysisContext startMethod, out TypeAnalysisContext stateMachineType)
        {
            // Outs are cleared first, so every false return leaves them null.
            startMethod = null;
            stateMachineType = null;
            if (context.DeclaringType == null)
            {
                return false;
            }

            var kickoffName = KickoffName(context);
            foreach (var candidateDefinition in context.DeclaringType.NestedTypes)
            {
                // The kickoff name parsed from the nested type's name must equal this method's,
                // which skips unrelated nested types.
                if (StateMachineAttributeRecovery.GetKickoffName(candidateDefinition.Name) != kickoffName)
                {
                    continue;
                }

                TypeAnalysisContext candidate;
                var arity = candidateDefinition.GenericParameters.Count;
                // A generic candidate can only be closed over the method's generic parameters when
                // the arities match; otherwise it is skipped.
                if (arity != 0 && context.GenericParameters.Count != arity)
                {
                    continue;
                }

                candidate = arity == 0 ? candidateDefinition : candidateDefinition.MakeGenericInstanceType(context.GenericParameters);
                // A candidate with no instance field of a builder type is not treated as an async
                // state machine.
                var builderType = FindBuilderField(candidate)?.FieldType;
                if (builderType == null)
                {
                    continue;
                }

                // The builder kind must match the method: a void method needs
                // AsyncVoidMethodBuilder, and a non-void method needs a task builder.
                var isVoidBuilder = GetGenericTypeDefinition(builderType).FullName == "System.Runtime.CompilerServices.AsyncVoidMethodBuilder";
                if (context.IsVoid != isVoidBuilder)
                {
                    continue;
                }

                // For a non-void method, the builder's get_Task return type must equal the
                // method's return type. For example, a method returning Task`1 rejects a state
                // machine whose builder's get_Task returns plain Task.
                if (!context.IsVoid && !SameType(FindGetTaskMethod(context, builderType)?.ReturnType, context.ReturnType))
                {
                    continue;
                }

                // Every method parameter needs an instance field with the same name and type. This
                // tells apart overloads that share a kickoff name, and a parameterless method
                // passes trivially.
                if (context.Parameters.Any(p => !GetInstanceFields(candidate).Any(f =>
                        string.Equals(f.Name, p.ParameterName, StringComparison.Ordinal) && SameType(f.FieldType, p.ParameterType))))
                {
                    continue;
                }

                // If the builder has no Start, this candidate is dropped and the loop goes on to
                // the next nested type.
                if (FindMethodOnType(builderType, "Start") is { } builderStart)
                {
                    startMethod = builderStart.MakeGenericInstanceMethod([candidate]);
                    stateMachineType = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares kickoff names, after reducing a generic instance state machine to its
        /// definition.
        /// </summary>
        internal static bool IsOwnStateMachineType(MethodAnalysisContext context, TypeAnalysisContext stateMachineType)
            => StateMachineAttributeRecovery.GetKickoffName(GetGenericTypeDefinition(stateMachineType).Name) == KickoffName(context);

        /// <summary>
        /// Dots become hyphens, so an explicit implementation named IFoo.Bar gives the kickoff name
        /// IFoo-Bar.
        /// </summary>
        private static string KickoffName(MethodAnalysisContext context) => context.Name.Replace('.', '-');

        /// <summary>
        /// True when a generic method's state machine is an instance of its own <c>&lt;Name&gt;d</c>
        /// nested type whose generic arguments are all <c>System.Object</c>, i.e. the arguments were erased.
        /// </summary>
        private static bool IsErasedGenericStateMachineType(MethodAnalysisContext context, TypeAnalysisContext stateMachineType)
        {
            // Only a generic method whose candidate is a generic instance nested in the same
            // declaring type can have an erased state machine.
            if (context.GenericParameters.Count == 0
                || stateMachineType is not GenericInstanceTypeAnalysisContext generic
                || generic.GenericType.DeclaringType != context.DeclaringType)
            {
                return false;
            }

            // The stem is built from the raw method name. The type name must equal it or start
            // with it, and every generic argument must be System.Object.
            var nameStem = "<" + context.Name + ">d";
            return (generic.GenericType.Name == nameStem || generic.GenericType.Name.StartsWith(nameStem, StringComparison.Ordinal))
                && generic.GenericArguments.All(IsSystemObject);
        }

        /// <summary>
        /// Checks method names only, and requires both MoveNext and SetStateMachine on the
        /// definition.
        /// </summary>
        private static bool HasAsyncStateMachineMethods(TypeAnalysisContext type)
            => GetGenericTypeDefinition(type).Methods.Any(m => m.Name == "MoveNext")
               && GetGenericTypeDefinition(type).Methods.Any(m => m.Name == "SetStateMachine");

        /// <summary>
        /// Unwraps a generic instance, so AsyncTaskMethodBuilder`1 matches whatever its type
        /// argument is.
        /// </summary>
        private static bool IsAsyncMethodBuilderType(TypeAnalysisContext type)
        {
            if (type is GenericInstanceTypeAnalysisContext generic)
            {
                type = generic.GenericType;
            }

            return type?.FullName is "System.Runtime.CompilerServices.AsyncTaskMethodBuilder"
                or "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1"
                or "System.Runtime.CompilerServices.AsyncVoidMethodBuilder";
        }

        private static FieldAnalysisContext? FindBuilderField(TypeAnalysisContext stateMachineType)
            => GetInstanceFields(stateMachineType).FirstOrDefault(f => IsAsyncMethodBuilderType(f.FieldType));

        /// <summary>
        /// Prefers an Int32 instance field whose name contains "state" in any case, or is int_0 or
        /// &lt;&gt;1__state. Otherwise it takes the first Int32 instance field, or null if there is
        /// none.
        /// </summary>
        private static FieldAnalysisContext? FindStateField(TypeAnalysisContext stateMachineType)
        {
            var stateField = GetInstanceFields(stateMachineType).FirstOrDefault(f =>
                f.FieldType.FullName == "System.Int32"
                && (f.Name.IndexOf("state", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name is "int_0" or "<>1__state"));

            return stateField ?? GetInstanceFields(stateMachineType).FirstOrDefault(f => f.FieldType.FullName == "System.Int32");
        }

        /// <summary>
        /// Prefers a field whose type is the declaring type's definition, then the first
        /// System.Object field. Returns null without a declaring type.
        /// </summary>
        private static FieldAnalysisContext? FindThisField(TypeAnalysisContext stateMachineType, TypeAnalysisContext? declaringType)
        {
            if (declaringType == null)
            {
                return null;
            }

            var owner = GetGenericTypeDefinition(declaringType);
            return GetInstanceFields(stateMachineType).FirstOrDefault(f => SameType(f.FieldType, owner))
                   ?? GetInstanceFields(stateMachineType).FirstOrDefault(f => IsSystemObject(f.FieldType));
        }

        /// <summary>
        /// Prefers a get_Task call already present in the method body on the same builder type, and
        /// otherwise looks up get_Task on the builder itself.
        /// </summary>
        private static MethodAnalysisContext? FindGetTaskMethod(MethodAnalysisContext context, TypeAnalysisContext builderType)
        {
            var call = context.ControlFlowGraph!.Instructions
                .Where(i => i.IsCall)
                .Select(i => i.Operands[0])
                .OfType<MethodAnalysisContext>()
                .FirstOrDefault(m => m.Name == "get_Task" && SameType(m.DeclaringType, builderType));

            return call ?? FindMethodOnType(builderType, "get_Task");
        }

        /// <summary>
        /// Matches by name only, taking the first overload. On a generic instance it searches the
        /// definition and wraps the hit with the instance's type arguments and no method arguments.
        /// requireStatic limits matches to static methods.
        /// </summary>
        private static MethodAnalysisContext? FindMethodOnType(TypeAnalysisContext type, string name, bool requireStatic = false)
        {
            if (type is GenericInstanceTypeAnalysisContext generic)
            {
                var definitionMethod = generic.GenericType.Methods.FirstOrDefault(m => m.Name == name && (!requireStatic || m.IsStatic));
                return definitionMethod == null
                    ? null
                    : new ConcreteGenericMethodAnalysisContext(definitionMethod, generic.GenericArguments, []);
            }

            return type.Methods.FirstOrDefault(m => m.Name == name && (!requireStatic || m.IsStatic));
        }

        /// <summary>
        /// Null on either side never matches, even when both are null. Otherwise types match by
        /// reference identity or by equal FullName.
        /// </summary>
        private static bool SameType(TypeAnalysisContext? left, TypeAnalysisContext? right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left.FullName == right.FullName;
        }

        private static TypeAnalysisContext GetGenericTypeDefinition(TypeAnalysisContext type)
            => type is GenericInstanceTypeAnalysisContext generic ? generic.GenericType : type;

        /// <summary>
        /// Static fields are excluded. For a generic instance, new
        /// ConcreteGenericFieldAnalysisContext wrappers are made on each enumeration, so wrappers
        /// from two calls are separate objects.
        /// </summary>
        private static IEnumerable<FieldAnalysisContext> GetInstanceFields(TypeAnalysisContext type)
        {
            if (type is GenericInstanceTypeAnalysisContext genericInstance)
            {
                return genericInstance.GenericType.Fields
                    .Where(f => !f.IsStatic)
                    .Select(f => new ConcreteGenericFieldAnalysisContext(f, genericInstance));
            }

            return type.Fields.Where(f => !f.IsStatic);
        }

        /// <summary>
        /// Refines locals that currently have no useful type from the callable they flow into.
        /// This covers values such as <c>Receive(out T message)</c>, where the out reference local has
        /// no callable-slot type until the callee's by-reference target type is known.
        /// </summary>
        internal static void RefineCallReturnLocalTypes(MethodAnalysisContext context)
        {
            // Collects locals whose address is taken anywhere in the method. The second pass below
            // will not replace their System.Object type with a call's return type.
            var addressedLocals = context.ControlFlowGraph!.Instructions
                .SelectMany(i => i.Operands)
                .OfType<AddressOfOperand>()
                .Select(a => a.Value)
                .OfType<LocalVariable>()
                .ToHashSet();

            var calls = context.ControlFlowGraph!.Instructions;

            foreach (var instruction in calls)
            {
                if (instruction.IsCall && instruction.Operands[0] is MethodAnalysisContext callee)
                {
                    // Arguments follow the callee operand: from index 2 for OpCode.Call, from
                    // index 1 for other call opcodes, and one further for an instance callee's
                    // this. For example, an instance callee under Call has its first argument at
                    // Operands[3].
                    var firstArg = instruction.OpCode == OpCode.Call ? 2 : 1;
                    if (!callee.IsStatic)
                    {
                        firstArg++;
                    }

                    // Bounded by both the parameter count and the operands present, so a short
                    // operand list stops early.
                    for (int i = 0; i < callee.Parameters.Count && firstArg + i < instruction.Operands.Count; i++)
                    {
                        // Only an ordinary local passed by address, with a type
                        // IsCallerReferenceReturn accepts, into a by-ref System.Object parameter
                        // is retyped. It takes the by-ref's element type.
                        if (instruction.Operands[firstArg + i] is AddressOfOperand { Value: LocalVariable { ParameterIndex: < 0, IsThis: false, IsReturnBuffer: false } addressedLocal }
                            && Cpp2IL.Core.Analysis.GenericContextMethodRecovery.IsCallerReferenceReturn(addressedLocal.Type, context)
                            && Cpp2IL.Core.Analysis.LocalVariables.GetCallParameterType(callee, instruction, i) is ByRefTypeAnalysisContext byRefParameter
                            && IsSystemObject(byRefParameter.ElementType))
                        {
                            addressedLocal.Type = byRefParameter.ElementType;
                        }
                    }
                }
            }

            // A destination local takes the callee's return type when it is untyped. It also does
            // so when it is System.Object, the return type is more specific, and its address is
            // never taken.
            foreach (var instruction in calls)
            {
                if (instruction.IsCall && instruction.Destination is LocalVariable dest && instruction.Operands[0] is MethodAnalysisContext callee)
                {
                    var returnType = GetCallReturnType(callee);

                    if (returnType != null && (dest.Type == null || IsSystemObject(dest.Type) && !IsSystemObject(returnType) && !addressedLocals.Contains(dest)))
                    {
                        dest.Type = returnType;
                    }
                }
            }
        }

        /// <summary>
        /// Retypes a value-type local to a scalar when its single definition is a scalar
        /// arithmetic/bitwise instruction and every read of it is a zero-offset field read of that
        /// same scalar type; those reads are then replaced by the local itself. Locals that have
        /// structural uses keep their struct type.
        /// </summary>
        private static void RetypeStructNamedScalarSlots(MethodAnalysisContext context)
        {
            var instructions = context.ControlFlowGraph!.Instructions;

            // Maps each destination local to its only defining instruction; a second definition
            // sets the entry to null.
            var definitionCounts = new Dictionary<LocalVariable, Instruction?>();
            foreach (var instruction in instructions)
            {
                if (instruction.Destination is LocalVariable destination)
                {
                    definitionCounts[destination] = definitionCounts.ContainsKey(destination) ? null : instruction;
                }
            }

            // Zero-offset field reads of a value-typed local are candidate reads. A local read directly
            // by an opcode that is not scalar-neutral, and any other operand, keeps its locals structural.
            var reads = new Dictionary<LocalVariable, List<(Instruction Consumer, int Index)>>();
            var structuralReads = new HashSet<LocalVariable>();
            foreach (var instruction in instructions)
            {
                // The destination operand is skipped, so writes are not counted as reads.
                var destinationIndex = instruction.Destination == null ? -1 : DestinationOperandIndex(instruction);
                for (int i = 0; i < instruction.Operands.Count; i++)
                {
                    if (i == destinationIndex)
                    {
                        continue;
                    }

                    switch (instruction.Operands[i])
                    {
                        // A parentless field read at offset 0 of a value-type local is recorded
                        // with its operand position, so it can be replaced later.
                        case FieldReference { Parent: null, Offset: 0, Local: { Type.IsValueType: true } localRead } read:
                            (reads.TryGetValue(localRead, out var readList) ? readList : reads[localRead] = []).Add((instruction, i));
                            break;
                        case LocalVariable:
                            if (!IsScalarNeutralReader(instruction.OpCode))
                            {
                                BlockLocalsIn(instruction.Operands[i], structuralReads);
                            }

                            break;
                        default:
                            BlockLocalsIn(instruction.Operands[i], structuralReads);
                            break;
                    }
                }
            }

            // A local is retyped only if all of these hold: it has no structural reads, it has a
            // non-primitive value type, it has exactly one definition, and that definition is
            // scalar arithmetic. The scalar result type must also differ from the slot type and
            // match each read field's type by FullName.
            foreach (var (local, localReads) in reads)
            {
                if (structuralReads.Contains(local)
                    || local.Type is not { IsValueType: true } structSlot
                    || IsPrimitiveType(structSlot)
                    || !definitionCounts.TryGetValue(local, out var definition)
                    || definition == null
                    || !ScalarProducingArithmetic.Contains(definition.OpCode)
                    || !TryGetScalarResultType(definition, out var scalar)
                    || SameType(structSlot, scalar)
                    || localReads.Any(read => ((FieldReference)read.Consumer.Operands[read.Index]).Field.FieldType.FullName != scalar.FullName))
                {
                    continue;
                }

                // For example, a local of struct type S defined once by Add of two Int32 locals,
                // and read only as its offset-0 Int32 field, becomes an Int32 local. Each of those
                // field reads is replaced by the local.
                local.Type = scalar;
                foreach (var (consumer, index) in localReads)
                {
                    consumer.Operands[index] = local;
                }
            }
        }

        /// <summary>
        /// These opcodes may read the local bare without making it structural: scalar arithmetic,
        /// compare-and-jump, shifts, rotate, bitwise operators and the Check comparisons.
        /// </summary>
        private static bool IsScalarNeutralReader(OpCode opCode)
            => ScalarProducingArithmetic.Contains(opCode) || opCode
                is OpCode.CompareAndJump or OpCode.RotateLeft or OpCode.ShiftLeft or OpCode.ShiftRight
                or OpCode.And or OpCode.Or or OpCode.Xor or OpCode.Not
                or OpCode.CheckEqual or OpCode.CheckGreater or OpCode.CheckLess
                or OpCode.CheckNotEqual or OpCode.CheckGreaterOrEqual or OpCode.CheckLessOrEqual;

        /// <summary>
        /// Gets the single scalar type shared by the inputs of an arithmetic/bitwise instruction
        /// (one input for unary opcodes, two otherwise); false if any input is not a primitive
        /// or the inputs disagree.
        /// </summary>
        internal static bool TryGetScalarResultType(Instruction definition, out TypeAnalysisContext scalar)
        {
            // The inputs are Operands[1] through Operands[inputCount], and Operands[0] is not
            // examined. On a false return, scalar may still hold the first input's type.
            scalar = null!;
            var inputCount = definition.OpCode is OpCode.Not or OpCode.SizeOf or OpCode.Negate ? 1 : 2;
            if (definition.Operands.Count <= inputCount)
            {
                return false;
            }

            for (var i = 1; i <= inputCount; i++)
            {
                var operandType = GetOperandType(definition.Operands[i]);
                if (operandType == null || !IsPrimitiveType(operandType))
                {
                    return false;
                }

                if (scalar == null)
                {
                    scalar = operandType;
                }
                else if (scalar.FullName != operandType.FullName)
                {
                    return false;
                }
            }

            // Only reached after at least one input set scalar, so this is true whenever the loop
            // completes.
            return scalar != null;
        }
    }
}
