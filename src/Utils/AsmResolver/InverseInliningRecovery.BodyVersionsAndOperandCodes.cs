/*
 * Per-body snapshot and opcode helpers for comparing instruction sequences. BodyVersion captures a
 * method body's rows once and derives facts from them in its constructor. It also caches two
 * costlier checks, counting the uncached private-field-action check in RunStatistics when one is
 * given. Code and SameOperand normalise opcodes and operands so that the same instruction in
 * different encodings compares equal, and Conversion and FrameIndependent classify single rows by
 * opcode.
 */
using AssetRipper.CIL;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Cpp2IL.Core.ISIL;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class InverseInliningRecovery
{
    private sealed partial class BodyVersion
    {
        /// <summary>
        /// Holds all rows as the body stood when the snapshot was taken, nops included.
        /// </summary>
        internal readonly CilInstruction[] Rows;
        /// <summary>
        /// Holds the rows without nops; the constructor's index arithmetic works on this list.
        /// </summary>
        internal readonly CilInstruction[] LogicalRows;
        /// <summary>
        /// Counts the logical rows up to and including the first comparison that feeds a boolean
        /// local, or all of them when there is none.
        /// </summary>
        internal readonly int StablePrefixEnd;
        /// <summary>
        /// Set when some boolean local is stored from a comparison negated by ldc.i4.0; ceq.
        /// </summary>
        internal readonly bool HasBooleanComplement;
        /// <summary>
        /// Set when the last logical row is a throw and a ret appears elsewhere in the body.
        /// </summary>
        internal readonly bool HasColdTerminalArm;
        private readonly CilLocalVariable[] _locals;
        private readonly IReadOnlyDictionary<string, MethodDefinition[]> _definitions;
        private readonly RunStatistics? _statistics;
        /// <summary>
        /// Both caches are null until first asked, then hold the computed answer.
        /// </summary>
        private bool? _privateFieldAction;
        private bool? _closedStack;

        internal BodyVersion(CilMethodBody body, IReadOnlyDictionary<string, MethodDefinition[]> definitions, RunStatistics? statistics)
        {
            _definitions = definitions;
            _statistics = statistics;
            Method = body.Owner;
            Rows = body.Instructions.ToArray();
            LogicalRows = [.. Rows.Where(r => r.OpCode.Code is not CilCode.Nop)];
            _locals = body.LocalVariables.ToArray();
            StablePrefixEnd = LogicalRows.Length;
            HasColdTerminalArm = LogicalRows is [.., { } last] && last.OpCode.Code is CilCode.Throw && LogicalRows.Any(r => r.OpCode.Code is CilCode.Ret);
            // Example: cgt; ldc.i4.0; ceq; stloc.0 into a bool local at logical rows 2 to 5 sets
            // start to 2, and, when Comparison accepts cgt, sets StablePrefixEnd to 3. Without the
            // negation, start is the row just before the stloc.
            for (var i = 1; i < LogicalRows.Length; i++)
                if (LogicalRows[i].IsStloc() && LogicalRows[i].GetLocalVariable(body.LocalVariables).VariableType.ElementType is ElementType.Boolean)
                {
                    var start = i - 1;
                    if (i >= 3 && LogicalRows[i - 1].OpCode.Code is CilCode.Ceq && LogicalRows[i - 2] is { } constant && constant.IsLdcI4() && constant.GetLdcI4Constant() is 0 && Comparison(LogicalRows[i - 3]))
                    {
                        start = i - 3;
                        HasBooleanComplement = true;
                    }
                    // Only the smallest end is kept, so the earliest qualifying store decides.
                    if (Comparison(LogicalRows[start]))
                        StablePrefixEnd = Math.Min(StablePrefixEnd, start + 1);
                }
        }

        /// <summary>
        /// The first result is kept whatever body later calls pass, so callers must pass the
        /// snapshot's own body.
        /// </summary>
        internal bool HasClosedStack(CilMethodBody body) => _closedStack ??= ClosedStack(body);

        /// <summary>
        /// Cached like HasClosedStack; the statistic counts only the first, uncached check, and the
        /// definitions index spares a module scan.
        /// </summary>
        internal bool PrivateFieldAction(MethodDefinition method)
        {
            if (_privateFieldAction is { } result) return result;
            if (_statistics is not null) _statistics.PrivateFieldActionChecks++;
            return (_privateFieldAction = InverseInliningRecovery.PrivateFieldAction(method, _definitions)).Value;
        }
    }
    /// <summary>
    /// Holds counters for a recovery run, updated by plain increments.
    /// </summary>
    internal sealed class RunStatistics
    {
        internal long EligibilityChecks;
        internal long CandidateProbes;
        internal long MatchAttempts;
        internal long VersionApplications;
        internal long ReachabilitySearches;
        internal long PrivateFieldActionChecks;
    }
    /// <summary>
    /// Folds every ldc.i4 form into Ldc_I4 and short branches into their long forms, so ldc.i4.s 5
    /// and ldc.i4.5 share a code; their values are left to SameOperand.
    /// </summary>
    private static CilCode Code(CilInstruction r) => r.IsLdcI4() ? CilCode.Ldc_I4 : r.OpCode.Code switch
    {
        CilCode.Br_S => CilCode.Br,
        CilCode.Brtrue_S => CilCode.Brtrue,
        CilCode.Brfalse_S => CilCode.Brfalse,
        CilCode.Beq_S => CilCode.Beq,
        CilCode.Bne_Un_S => CilCode.Bne_Un,
        CilCode.Bgt_S => CilCode.Bgt,
        CilCode.Bge_S => CilCode.Bge,
        CilCode.Blt_S => CilCode.Blt,
        CilCode.Ble_S => CilCode.Ble,
        CilCode.Bgt_Un_S => CilCode.Bgt_Un,
        CilCode.Bge_Un_S => CilCode.Bge_Un,
        CilCode.Blt_Un_S => CilCode.Blt_Un,
        CilCode.Ble_Un_S => CilCode.Ble_Un,
        var code => code
    };

    /// <summary>
    /// Constants compare by value across encodings, metadata operands with SignatureComparer, and
    /// floats by bit pattern, so 0.0 and -0.0 differ while identical NaNs match. Any other operand,
    /// such as a label, local or parameter, compares unequal, even to itself.
    /// </summary>
    private static bool SameOperand(CilInstruction a, CilInstruction b) => a.IsLdcI4() && b.IsLdcI4()
        ? a.GetLdcI4Constant() == b.GetLdcI4Constant()
        : a.Operand switch
        {
            null => b.Operand is null,
            IFieldDescriptor af when b.Operand is IFieldDescriptor bf => SignatureComparer.Default.Equals(af, bf),
            IMethodDescriptor am when b.Operand is IMethodDescriptor bm => SignatureComparer.Default.Equals(am, bm),
            ITypeDefOrRef at when b.Operand is ITypeDefOrRef bt => SignatureComparer.Default.Equals(at, bt),
            float x when b.Operand is float y => BitConverter.SingleToInt32Bits(x) == BitConverter.SingleToInt32Bits(y),
            double x when b.Operand is double y => BitConverter.DoubleToInt64Bits(x) == BitConverter.DoubleToInt64Bits(y),
            int x when b.Operand is int y => x == y,
            long x when b.Operand is long y => x == y,
            string x when b.Operand is string y => x == y,
            _ => false
        };
    /// <summary>
    /// Matches on the enum name, so the overflow-checked Conv_Ovf forms count too.
    /// </summary>
    private static bool Conversion(CilInstruction row) => row.OpCode.Code.ToString().StartsWith("Conv_", StringComparison.Ordinal);
    /// <summary>
    /// True only for the listed opcodes; no argument or local load, store or address form is
    /// listed, so any row touching them yields false.
    /// </summary>
    private static bool FrameIndependent(CilInstruction row) => row.OpCode.Code switch
    {
        CilCode.Ldnull or CilCode.Ldc_I4_M1 or CilCode.Ldc_I4_0 or CilCode.Ldc_I4_1 or CilCode.Ldc_I4_2 or CilCode.Ldc_I4_3 or CilCode.Ldc_I4_4 or CilCode.Ldc_I4_5 or CilCode.Ldc_I4_6 or CilCode.Ldc_I4_7 or CilCode.Ldc_I4_8 or CilCode.Ldc_I4_S or CilCode.Ldc_I4 or CilCode.Ldc_I8 or CilCode.Ldc_R4 or CilCode.Ldc_R8 or CilCode.Dup or CilCode.Pop or CilCode.Call or CilCode.Ret or CilCode.Br_S or CilCode.Brfalse_S or CilCode.Brtrue_S or CilCode.Beq_S or CilCode.Bge_S or CilCode.Bgt_S or CilCode.Ble_S or CilCode.Blt_S or CilCode.Bne_Un_S or CilCode.Bge_Un_S or CilCode.Bgt_Un_S or CilCode.Ble_Un_S or CilCode.Blt_Un_S or CilCode.Br or CilCode.Brfalse or CilCode.Brtrue or CilCode.Beq or CilCode.Bge or CilCode.Bgt or CilCode.Ble or CilCode.Blt or CilCode.Bne_Un or CilCode.Bge_Un or CilCode.Bgt_Un or CilCode.Ble_Un or CilCode.Blt_Un or CilCode.Add or CilCode.Sub or CilCode.Mul or CilCode.Div or CilCode.Div_Un or CilCode.Rem or CilCode.Rem_Un or CilCode.And or CilCode.Or or CilCode.Xor or CilCode.Shl or CilCode.Shr or CilCode.Shr_Un or CilCode.Neg or CilCode.Not or CilCode.Conv_I1 or CilCode.Conv_I2 or CilCode.Conv_I4 or CilCode.Conv_I8 or CilCode.Conv_R4 or CilCode.Conv_R8 or CilCode.Conv_U4 or CilCode.Conv_U8 or CilCode.Callvirt or CilCode.Ldstr or CilCode.Newobj or CilCode.Castclass or CilCode.Isinst or CilCode.Conv_R_Un or CilCode.Throw or CilCode.Ldfld or CilCode.Ldflda or CilCode.Stfld or CilCode.Ldsfld or CilCode.Stsfld or CilCode.Newarr or CilCode.Ldlen or CilCode.Ldelem_I1 or CilCode.Ldelem_U1 or CilCode.Ldelem_I2 or CilCode.Ldelem_U2 or CilCode.Ldelem_I4 or CilCode.Ldelem_U4 or CilCode.Ldelem_I8 or CilCode.Ldelem_I or CilCode.Ldelem_R4 or CilCode.Ldelem_R8 or CilCode.Ldelem_Ref or CilCode.Stelem_I or CilCode.Stelem_I1 or CilCode.Stelem_I2 or CilCode.Stelem_I4 or CilCode.Stelem_I8 or CilCode.Stelem_R4 or CilCode.Stelem_R8 or CilCode.Stelem_Ref or CilCode.Ldelem or CilCode.Stelem or CilCode.Ldtoken or CilCode.Conv_U2 or CilCode.Conv_U1 or CilCode.Conv_I or CilCode.Conv_U or CilCode.Ceq or CilCode.Cgt or CilCode.Cgt_Un or CilCode.Clt or CilCode.Clt_Un or CilCode.Initobj => true,
        _ => false
    };
}
