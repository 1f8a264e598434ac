/*
 * Record types and the BareAllocations holder used by the construction-recovery passes of this
 * partial class. BareAllocations takes an optional method and builds default lookups from it in
 * its constructor. Each lookup is an init property, so an object initializer can replace it after
 * the defaults are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Graphs;

namespace Cpp2IL.Core.Analysis;

/// <summary>
///     Rebuilds Unity construction idioms where the constructor invocation is expressed by CIL
///     metadata rather than by an analysed method body in cpp2il's object model.
/// </summary>
public static partial class ObjectConstructionRecovery
{
    internal sealed record ConstructorControlProfile(MethodAnalysisContext Constructor, ConstructorControlNode Root);

    private sealed record ControlCursor(Block Block, int Index);

    private sealed record TraceMetadata(NativeConstructorStaticCallProof.Origin Origin);

    internal sealed partial record ConstructorPathCondition(
        OpCode Comparison,
        object? Left,
        object? Right,
        bool Unsigned,
        bool Taken);

    internal sealed class BareAllocations
    {
        private readonly MethodAnalysisContext? _method;

        public BareAllocations(MethodAnalysisContext? method)
        {
            _method = method;
            // Without a method every lookup yields null. With one, the lookup goes to
            // NativeBoundConstructorRecovery, using the captured method.
            BoundConstructor = (address, type) => _method is null
                ? null
                : NativeBoundConstructorRecovery.Resolve(_method, address, type);
            // A call's target is its first operand when that operand is a ulong constant.
            // Otherwise it is a direct target that WriteBarrierRecovery can prove. 0 means no
            // known target, and 0 is the only result when there is no method.
            CallTarget = _method is null
                ? _ => 0UL
                : call => call.Operands.FirstOrDefault() is ulong constant
                    ? constant
                    : WriteBarrierRecovery.TryGetDirectCallTarget(_method, call, out var target) ? target : 0UL;
            Profiles = ObjectConstructionRecovery.ProfileConstructors;
        }

        internal MethodAnalysisContext? Method => _method;
        internal Action<string>? PrefixDecision { get; init; }
        internal Func<ulong, TypeAnalysisContext, MethodAnalysisContext?> BoundConstructor { get; init; }
        internal Func<Instruction, ulong> CallTarget { get; init; }
        internal Func<TypeAnalysisContext, IReadOnlyList<ConstructorProfile>> Profiles { get; init; }
    }
    private readonly record struct InlinedItem(
        Instruction Instruction,
        FieldAnalysisContext Field,
        object? Source,
        ulong Helper,
        Instruction? Producer = null,
        object? Match = null);

    internal sealed record ParameterSlot(int Index);
    internal sealed record CallSlot(object? Target);

    internal sealed partial record ScalarExpression;
}
