/*
 * Lifts one method's x86-64 body to flat ISIL rows, one native instruction at a time, every row
 * carrying the address of the instruction it came from and at least one row per instruction, so
 * that a branch naming a native address finds its row. Operands are unversioned registers named by
 * X86Utils.GetRegisterName, StackOffsets for rsp-relative accesses, StackAddress for rsp-relative
 * addresses, MemoryOperands (an absolute address for rip-relative ones) and ulong immediates.
 * Branch targets stay native addresses (ulong) for the graph to resolve. A flag-setting
 * instruction becomes one Check row per later jcc, setcc or cmovcc that reads its flags in the
 * straight line; each such consumer reads its own boolean register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.Il2CppApiFunctions;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using Instruction = Cpp2IL.Core.ISIL.Instruction;
using IsilRegister = Cpp2IL.Core.ISIL.Register;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.InstructionSets;

/// <summary>
/// Lifts one method's x86-64 body to ISIL rows.
/// </summary>
internal sealed partial class X86Lifter
{
    private static readonly string[] ArgumentRegisters = ["rcx", "rdx", "r8", "r9"];

    /// <summary>
    /// The runtime helpers a direct call may name: how many integer arguments each takes and
    /// whether it returns a value.
    /// </summary>
    private static readonly Dictionary<string, (int Arity, bool Returns)> HelperSignatures = new()
    {
        ["il2cpp_codegen_initialize_method"] = (1, false),
        ["il2cpp_codegen_initialize_runtime_metadata"] = (1, false),
        ["il2cpp_vm_metadatacache_initializemethodmetadata"] = (1, false),
        ["il2cpp_runtime_class_init_export"] = (1, false),
        ["il2cpp_runtime_class_init_actual"] = (1, false),
        ["il2cpp_object_new"] = (1, true),
        ["il2cpp_vm_object_new"] = (1, true),
        ["il2cpp_codegen_object_new"] = (1, true),
        ["il2cpp_array_new_specific"] = (2, true),
        ["il2cpp_vm_array_new_specific"] = (2, true),
        ["SzArrayNew"] = (2, true),
        ["il2cpp_type_get_object"] = (1, true),
        ["il2cpp_vm_reflection_get_type_object"] = (1, true),
        ["il2cpp_string_new"] = (1, true),
        ["il2cpp_vm_string_new"] = (1, true),
        ["il2cpp_string_new_wrapper"] = (1, true),
        ["il2cpp_vm_string_newWrapper"] = (1, true),
        ["il2cpp_codegen_string_new_wrapper"] = (1, true),
        ["il2cpp_value_box"] = (2, true),
        ["il2cpp_vm_object_box"] = (2, true),
        ["il2cpp_object_unbox"] = (1, true),
        ["il2cpp_vm_object_unbox"] = (1, true),
        ["il2cpp_vm_object_is_inst"] = (2, true),
        ["il2cpp_codegen_object_is_inst"] = (2, true),
        ["il2cpp_resolve_icall"] = (1, true),
        ["InternalCalls_Resolve"] = (1, true),
        ["il2cpp_raise_exception"] = (1, false),
        ["il2cpp_vm_exception_raise"] = (2, false),
        ["il2cpp_codegen_raise_exception"] = (2, false),
    };

    private readonly MethodAnalysisContext _context;
    private readonly List<NativeInstruction> _body;
    private readonly ulong _start;
    private readonly ulong _end;
    private readonly List<Instruction> _rows = [];
    private readonly List<ulong> _addresses = [];

    /// <summary>Branch targets inside the body, with the addresses of the branches reaching them.</summary>
    private readonly Dictionary<ulong, List<ulong>> _entries = [];

    /// <summary>For a flag-setting instruction, the consumers of its flags.</summary>
    private readonly Dictionary<int, List<int>> _consumers = [];

    /// <summary>For a consumer of flags, what its condition reads as.</summary>
    private readonly Dictionary<int, Condition> _conditions = [];

    /// <summary>The positions of the instructions some path from the entry or a handler reaches.</summary>
    private readonly HashSet<int> _reachable = [];

    /// <summary>Stack-pointer depth below the entry value before each instruction, where known.</summary>
    private readonly Dictionary<ulong, long> _stackDepth = [];

    /// <summary>Conditional branches to another function: conditional tail calls.</summary>
    private readonly List<(Instruction Branch, NativeInstruction Native)> _outwardBranches = [];

    private readonly X86VectorLanes _lanes = new();
    private readonly InstructionInfoFactory _information = new();
    private X86JumpTables.Recovery? _tables;
    private BaseKeyFunctionAddresses? _keyFunctions;
    private NativeInstruction _native;

    public X86Lifter(MethodAnalysisContext context)
    {
        _context = context;
        _start = context.UnderlyingPointer;
        _body = _start == 0 ? [] : X86Utils.Iterate(context).ToList();
        _end = _body.Count > 0 ? _body[^1].NextIP : _start;
    }

    public List<Instruction> Lift()
    {
        if (_body.Count == 0)
            return _rows;

        CollectEntries();
        PairFlags();
        TrackStackDepth();
        _tables = X86JumpTables.Recover(_body, _context);
        if (_tables != null)
            foreach (var dispatch in _tables.Dispatches.Values)
                foreach (var target in dispatch.Targets.Append(dispatch.DefaultTarget))
                    Entry(target, 0);
        FindInlinedImports();

        ComputeReachable();
        CloseImportGuards();

        var closedEntries = NativeAggregateEntryClosure.HasClosedEntries(_context, _start, checked((int)(_end - _start)));
        var entries = _entries.Keys.ToHashSet();

        for (var index = 0; index < _body.Count; index++)
        {
            // Bytes no path reaches (data such as jump tables or constants after the code) are
            // not lifted.
            if (!_reachable.Contains(index))
                continue;

            _native = _body[index];
            _lanes.At(_native.IP);
            if (index > 0 && _entries.TryGetValue(_native.IP, out var sources) && sources.Count > 0)
                _lanes.ForgetAcrossJoin(_native.IP, sources.Min(), sources.Max());

            var before = _rows.Count;
            if (!(closedEntries && NativeZeroExtendedShiftRecovery.TryWindow(_body, index, entries, out _)))
                WidenUpperClearedReads(index);
            if (_tables != null && _tables.Suppressed.Contains(_native.IP))
                Emit(OpCode.Nop);
            else
                LiftInstruction(index);
            if (_rows.Count == before)
                Emit(OpCode.Nop);

            NoteWrites();

            if (_native.Mnemonic is Mnemonic.Shl or Mnemonic.Shr)
                NativeZeroExtendedShiftRecovery.Record(_context, _body, index, _rows, _addresses, entries, closedEntries);
        }

        LiftOutwardBranches();

        X86JoinedLaneStoreRecovery.Recover(_body, _rows, _addresses, closedEntries);

        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Index = i;

        RodataConstantCensus.RecordLift(_context, _rows);
        return _rows;
    }

    /// <summary>
    /// A conditional branch out of the body is a conditional tail call: after the body, the call
    /// and return it makes are lifted as they would be for a jmp there, at the branch's address,
    /// and the branch is pointed at them.
    /// </summary>
    private void LiftOutwardBranches()
    {
        var lifted = new Dictionary<ulong, Instruction>();
        foreach (var (branch, native) in _outwardBranches)
        {
            if (!lifted.TryGetValue(native.NearBranchTarget, out var first))
            {
                _native = native;
                var start = _rows.Count;
                LiftDirectCall(native.NearBranchTarget, true);
                lifted[native.NearBranchTarget] = first = _rows[start];
            }

            branch.Operands[0] = first;
        }
    }

    #region Pre-passes

    private void Entry(ulong target, ulong source)
    {
        if (target < _start || target >= _end)
            return;
        if (!_entries.TryGetValue(target, out var sources))
            _entries[target] = sources = [];
        if (source != 0)
            sources.Add(source);
    }

    private void CollectEntries()
    {
        foreach (var instruction in _body)
            if (IsDirectBranch(instruction))
                Entry(instruction.NearBranchTarget, instruction.IP);
    }

    /// <summary>
    /// Marks the instructions reachable from the entry, from the exception handlers and
    /// continuations inside the body, and through recovered jump tables.
    /// </summary>
    private void ComputeReachable()
    {
        var positions = new Dictionary<ulong, int>();
        for (var i = 0; i < _body.Count; i++)
            positions.TryAdd(_body[i].IP, i);

        var pending = new Stack<int>();
        void Reach(ulong address)
        {
            if (positions.TryGetValue(address, out var position))
                pending.Push(position);
        }

        Reach(_start);
        if (_context.AppContext.Binary is LibCpp2IL.PE.PE pe)
            foreach (var region in pe.ExceptionRegions.GetRegionsInRange(_start, _end))
            {
                Reach(region.Handler);
                Reach(region.Continuation);
            }

        while (pending.Count > 0)
        {
            var position = pending.Pop();
            if (!_reachable.Add(position))
                continue;

            var instruction = _body[position];
            if (instruction.IsInvalid)
                continue;
            if (IsDirectBranch(instruction))
                Reach(instruction.NearBranchTarget);
            if (_tables != null && _tables.Dispatches.TryGetValue(instruction.IP, out var dispatch))
            {
                foreach (var target in dispatch.Targets)
                    Reach(target);
                Reach(dispatch.DefaultTarget);
            }

            if (instruction.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall
                && position + 1 < _body.Count)
                pending.Push(position + 1);
        }
    }

    private static bool IsDirectBranch(NativeInstruction instruction)
        => (instruction.IsJccShortOrNear || instruction.IsJmpShortOrNear) && instruction.Op0Kind is OpKind.NearBranch64 or OpKind.NearBranch32 or OpKind.NearBranch16;

    private bool IsInBody(ulong address) => address >= _start && address < _end;

    /// <summary>
    /// Pairs every flag-reading jcc, setcc and cmovcc with the nearest earlier instruction in the
    /// straight line that sets the flags, and decides what its condition compares.
    /// </summary>
    private void PairFlags()
    {
        for (var setter = 0; setter < _body.Count; setter++)
        {
            if (_body[setter].RflagsModified == RflagsBits.None || _body[setter].FlowControl != FlowControl.Next)
                continue;

            for (var consumer = setter + 1; consumer < _body.Count; consumer++)
            {
                var next = _body[consumer];
                if (IsFlagConsumer(next))
                {
                    if (!_consumers.TryGetValue(setter, out var list))
                        _consumers[setter] = list = [];
                    list.Add(consumer);
                }

                if (next.RflagsModified != RflagsBits.None || next.FlowControl is not (FlowControl.Next or FlowControl.ConditionalBranch))
                    break;
            }
        }
    }

    private static bool IsFlagConsumer(NativeInstruction instruction)
        => instruction.ConditionCode != ConditionCode.None && (instruction.IsJccShortOrNear || IsSetcc(instruction) || IsCmovcc(instruction))
           || IsCarryMask(instruction) || instruction.Mnemonic == Mnemonic.Adc;

    /// <summary>sbb r, r: the register becomes all ones when the carry is set, else zero.</summary>
    private static bool IsCarryMask(NativeInstruction instruction)
        => instruction.Mnemonic == Mnemonic.Sbb && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register &&
           instruction.Op0Register == instruction.Op1Register;

    private static bool IsSetcc(NativeInstruction instruction) => instruction.Mnemonic.ToString().StartsWith("Set", StringComparison.Ordinal) && instruction.ConditionCode != ConditionCode.None;

    private static bool IsCmovcc(NativeInstruction instruction) => instruction.Mnemonic.ToString().StartsWith("Cmov", StringComparison.Ordinal) && instruction.ConditionCode != ConditionCode.None;

    /// <summary>
    /// Follows the stack pointer through pushes, pops and constant adjustments, along the straight
    /// line and into branch targets, so an indirect jump can be told to be in tail position.
    /// </summary>
    private void TrackStackDepth()
    {
        long? depth = 0;
        for (var index = 0; index < _body.Count; index++)
        {
            var instruction = _body[index];
            if (_stackDepth.TryGetValue(instruction.IP, out var known))
                depth = known;
            if (depth is not { } current)
                continue;

            _stackDepth[instruction.IP] = current;
            var after = StackEffect(index) is { } delta ? current - delta : (long?)null;

            if (IsDirectBranch(instruction) && IsInBody(instruction.NearBranchTarget) && after is { } carried)
                _stackDepth.TryAdd(instruction.NearBranchTarget, carried);

            depth = instruction.FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall
                ? after
                : null;
        }
    }

    /// <summary>
    /// How far the instruction moves the stack pointer up (positive) or down; null when it sets
    /// it to something not constant-relative.
    /// </summary>
    private long? StackEffect(int index)
    {
        var instruction = _body[index];
        if (ProbedAllocation(index) is { } probed)
            return -probed;

        switch (instruction.Mnemonic)
        {
            case Mnemonic.Push:
                return -8;
            case Mnemonic.Pop:
                return 8;
            case Mnemonic.Sub or Mnemonic.Add when instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP:
                if (!IsImmediate(instruction.Op1Kind))
                    return null;
                var amount = (long)instruction.GetImmediate(1);
                return instruction.Mnemonic == Mnemonic.Add ? amount : -amount;
            default:
                if (instruction.Op0Kind == OpKind.Register && instruction.Op0Register == Register.RSP)
                    return null;
                return 0;
        }
    }

    /// <summary>
    /// For the `sub rsp, rax` that allocates a large frame after the stack probe (`mov eax, size;
    /// call probe; sub rsp, rax`), the size; the probe leaves rax as it found it.
    /// </summary>
    private long? ProbedAllocation(int index)
    {
        var instruction = _body[index];
        if (instruction.Mnemonic != Mnemonic.Sub || instruction.Op0Kind != OpKind.Register || instruction.Op0Register != Register.RSP ||
            instruction.Op1Kind != OpKind.Register || instruction.Op1Register != Register.RAX || index < 2)
            return null;

        var probe = _body[index - 1];
        var size = _body[index - 2];
        if (probe.Mnemonic != Mnemonic.Call || size.Mnemonic != Mnemonic.Mov || size.Op0Kind != OpKind.Register ||
            size.Op0Register.GetFullRegister() != Register.RAX || !IsImmediate(size.Op1Kind))
            return null;
        return (long)size.GetImmediate(1);
    }

    private static bool IsImmediate(OpKind kind) => kind is OpKind.Immediate8 or OpKind.Immediate16 or OpKind.Immediate32 or OpKind.Immediate64
        or OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64 or OpKind.Immediate8_2nd;

    #endregion

    #region Emission and operands

    private Instruction Emit(OpCode opCode, params object[] operands)
    {
        var row = new Instruction(_rows.Count, opCode, operands) { Address = _native.IP };
        _rows.Add(row);
        _addresses.Add(_native.IP);
        return row;
    }

    private static IsilRegister Reg(string name) => new(null, name);

    private static IsilRegister Reg(Register register) => new(null, X86Utils.GetRegisterName(register));

    /// <summary>A register private to this instruction, for a value the machine keeps in no register.</summary>
    private IsilRegister Temporary(string purpose) => Reg($"{purpose}_{_native.IP:X}");

    private TypeAnalysisContext SingleType => _context.AppContext.SystemTypes.SystemSingleType;
    private TypeAnalysisContext DoubleType => _context.AppContext.SystemTypes.SystemDoubleType;

    /// <summary>The width in bytes of operand <paramref name="operand"/>.</summary>
    private int Size(int operand)
    {
        var kind = _native.GetOpKind(operand);
        if (kind == OpKind.Register)
        {
            var register = _native.GetOpRegister(operand);
            return register.IsVectorRegister() ? VectorElementSize() : register.GetSize();
        }

        if (kind == OpKind.Memory)
            return _native.MemorySize.GetSize();

        return kind switch
        {
            OpKind.Immediate8 => 1,
            OpKind.Immediate16 or OpKind.Immediate8to16 => 2,
            OpKind.Immediate32 or OpKind.Immediate8to32 => 4,
            _ => 8,
        };
    }

    /// <summary>The width an SSE instruction works in: 4 for the single forms, 8 for the double ones, else 16.</summary>
    private int VectorElementSize()
    {
        var name = _native.Mnemonic.ToString();
        if (name.EndsWith("ss", StringComparison.Ordinal) || name.EndsWith("ps", StringComparison.Ordinal) && _native.MemorySize.GetSize() == 4)
            return 4;
        if (name.EndsWith("sd", StringComparison.Ordinal) && !name.StartsWith("Cvtsd", StringComparison.Ordinal))
            return 8;
        return _native.MemorySize.GetSize() is 4 or 8 ? _native.MemorySize.GetSize() : 16;
    }

    /// <summary>
    /// The value or location of operand <paramref name="operand"/>: a register, a memory operand
    /// (StackOffset when rsp-relative) or an immediate as ulong.
    /// </summary>
    private object Operand(int operand)
    {
        var kind = _native.GetOpKind(operand);
        return kind switch
        {
            OpKind.Register => Reg(_native.GetOpRegister(operand)),
            OpKind.Memory => Memory(_native.MemorySize.GetSize()),
            OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64 => _native.NearBranchTarget,
            _ when IsImmediate(kind) => _native.GetImmediate(operand),
            _ => Reg(kind.ToString()),
        };
    }

    /// <summary>The memory operand of the current instruction, accessed with the given width.</summary>
    private object Memory(int size)
    {
        if (_native.IsIPRelativeMemoryOperand)
            return new MemoryOperand(null, null, (long)_native.IPRelativeMemoryAddress, 0, size);

        var displacement = (long)_native.MemoryDisplacement64;
        if (_native.MemoryBase == Register.RSP && _native.MemoryIndex == Register.None)
            return new StackOffset(checked((int)displacement), size);

        // An fs/gs-relative access (thread-local data) keeps its segment as the base, so it is
        // not taken for an absolute address.
        object? baseRegister = _native.MemoryBase != Register.None ? Reg(_native.MemoryBase)
            : _native.SegmentPrefix is Register.FS or Register.GS ? Reg(_native.SegmentPrefix)
            : null;
        object? indexRegister = _native.MemoryIndex == Register.None ? null : Reg(_native.MemoryIndex);
        return new MemoryOperand(baseRegister, indexRegister, displacement, indexRegister == null ? 0 : _native.MemoryIndexScale, size);
    }

    private bool IsRegister(int operand) => _native.GetOpKind(operand) == OpKind.Register;

    private bool SameRegisters() => _native.OpCount >= 2 && IsRegister(0) && IsRegister(1) && _native.Op0Register == _native.Op1Register;

    private int? NarrowBytes() => _native.OpCount > 0 && Size(0) is 1 or 2 && !IsVector(0) ? Size(0) : null;

    private bool IsVector(int operand) => IsRegister(operand) && _native.GetOpRegister(operand).IsVectorRegister();

    #endregion

    #region Instructions

    /// <summary>
    /// A 32-bit register write clears the register's upper half. Where the instruction reads at 64 bits a
    /// register that a 32-bit write set earlier in the straight line, the value it reads is that 32-bit
    /// value zero-extended: a widening move from UInt32 goes first. A return of a 64-bit integer reads rax
    /// so. Constant writes need none: their immediates are already zero-extended.
    /// </summary>
    private void WidenUpperClearedReads(int index)
    {
        if (_native.IsInvalid)
            return;

        var read = new List<Register>();
        if (_native.Mnemonic == Mnemonic.Ret)
        {
            if (!_context.IsVoid && _context.ReturnType.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_I8
                    or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_U8)
                read.Add(Register.RAX);
        }
        else if (_native.Mnemonic is not (Mnemonic.Push or Mnemonic.Pop or Mnemonic.Movsxd or Mnemonic.Xchg) && !IsFlagConsumer(_native))
        {
            var reads = _information.GetInfo(_native).GetUsedRegisters()
                .Where(used => used.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.ReadCondWrite or OpAccess.CondRead)
                .Select(used => used.Register).ToHashSet();
            for (var operand = 0; operand < _native.OpCount; operand++)
                if (_native.GetOpKind(operand) == OpKind.Register && _native.GetOpRegister(operand) is var register && register.IsGPR64() &&
                    register != Register.RSP && reads.Contains(register) && !read.Contains(register))
                    read.Add(register);
        }

        foreach (var register in read)
            if (WrittenAt32Bits(index, register))
                Emit(OpCode.Move, Reg(register), Reg(register)).NumericConversion =
                    (_context.AppContext.SystemTypes.SystemInt64Type, _context.AppContext.SystemTypes.SystemUInt32Type);
    }

    /// <summary>
    /// Whether the last write of <paramref name="register"/> before the instruction at <paramref name="index"/>,
    /// in the straight line with no entry between, is a 32-bit write of a value that is not a constant.
    /// </summary>
    private bool WrittenAt32Bits(int index, Register register)
    {
        if (_entries.ContainsKey(_body[index].IP))
            return false;
        for (var i = index - 1; i >= 0; i--)
        {
            var instruction = _body[i];
            if (instruction.IsInvalid || instruction.FlowControl != FlowControl.Next)
                return false;

            var written = _information.GetInfo(instruction).GetUsedRegisters().Where(used => used.Register.GetFullRegister() == register &&
                used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite).ToList();
            if (written.Count > 0)
                return written.All(used => used.Access != OpAccess.CondWrite) && instruction.Op0Kind == OpKind.Register &&
                       instruction.Op0Register.IsGPR32() && instruction.Op0Register.GetFullRegister() == register &&
                       !(instruction.Mnemonic == Mnemonic.Mov && IsImmediate(instruction.Op1Kind)) &&
                       !(instruction.Mnemonic is Mnemonic.Xor or Mnemonic.Sub && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register);
            if (_entries.ContainsKey(instruction.IP))
                return false;
        }

        return false;
    }

    private void LiftInstruction(int index)
    {
        if (_native.IsInvalid)
        {
            Emit(OpCode.NotImplemented, $"Undecodable bytes at 0x{_native.IP:X}");
            return;
        }

        if (LiftInterop(index))
            return;

        if (_consumers.ContainsKey(index) || IsFlagOnly(_native))
        {
            if (LiftFlagSetter(index))
                return;
        }

        if (_conditions.TryGetValue(index, out _) || IsFlagConsumer(_native))
        {
            LiftFlagConsumer(index);
            return;
        }

        if (LiftControlFlow(index))
            return;
        if (LiftDataMovement())
            return;
        if (LiftArithmetic(index))
            return;
        if (LiftVector())
            return;

        Emit(OpCode.NotImplemented, $"{_native} at 0x{_native.IP:X}");
    }

    private static bool IsFlagOnly(NativeInstruction instruction)
        => instruction.Mnemonic is Mnemonic.Cmp or Mnemonic.Test or Mnemonic.Bt or Mnemonic.Ucomiss or Mnemonic.Comiss or Mnemonic.Ucomisd
            or Mnemonic.Comisd or Mnemonic.Vucomiss or Mnemonic.Vcomiss or Mnemonic.Vucomisd or Mnemonic.Vcomisd;

    private bool LiftControlFlow(int index)
    {
        switch (_native.Mnemonic)
        {
            case Mnemonic.Ret:
                EmitReturn();
                return true;
            case Mnemonic.Int3 or Mnemonic.Ud2 or Mnemonic.Hlt:
                Emit(OpCode.Interrupt);
                return true;
            case Mnemonic.Nop or Mnemonic.Pause or Mnemonic.Endbr64 or Mnemonic.Lfence or Mnemonic.Mfence or Mnemonic.Sfence
                or Mnemonic.Prefetchnta or Mnemonic.Prefetcht0 or Mnemonic.Prefetcht1 or Mnemonic.Prefetcht2 or Mnemonic.Prefetchw
                or Mnemonic.Vzeroupper:
                Emit(OpCode.Nop);
                return true;
            case Mnemonic.Jmp when IsDirectBranch(_native):
                if (IsInBody(_native.NearBranchTarget))
                    Emit(OpCode.Jump, _native.NearBranchTarget);
                else
                    LiftDirectCall(_native.NearBranchTarget, true);
                return true;
            case Mnemonic.Jmp:
                LiftIndirectJump();
                return true;
            case Mnemonic.Call when index + 1 < _body.Count && ProbedAllocation(index + 1) != null:
                // The stack probe before a large frame only touches the pages it is about to use.
                Emit(OpCode.Nop);
                return true;
            case Mnemonic.Call when _native.Op0Kind is OpKind.NearBranch64 or OpKind.NearBranch32:
                LiftDirectCall(_native.NearBranchTarget, false);
                _lanes.ForgetCallClobbered();
                return true;
            case Mnemonic.Call:
                LiftIndirectCall(false);
                _lanes.ForgetCallClobbered();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The method's own return: the value register by its return type, none for void.
    /// </summary>
    private void EmitReturn()
    {
        if (_context.IsVoid)
            Emit(OpCode.Return);
        else
            Emit(OpCode.Return, Reg(X64CallingConventionResolver.IsFloatingPoint(_context.ReturnType) ? "xmm0" : "rax"));
    }

    private void LiftIndirectJump()
    {
        if (_tables != null && _tables.Dispatches.TryGetValue(_native.IP, out var dispatch))
        {
            var operands = new List<object> { Reg(SwitchIndex(dispatch.IndexRegister)) };
            operands.AddRange(dispatch.Targets.Select(target => (object)target));
            Emit(OpCode.Switch, operands.ToArray());
            Emit(OpCode.Jump, dispatch.DefaultTarget);
            return;
        }

        // An indirect jump once the frame is gone leaves the method.
        var tail = _stackDepth.TryGetValue(_native.IP, out var depth) && depth == 0;
        if (tail)
            LiftIndirectCall(true);
        else
            Emit(OpCode.IndirectJump, Operand(0));
    }

    /// <summary>
    /// The register a switch reads: the 32-bit register the index was widened from when the dispatch
    /// widened it (the switch takes an int32), else the index register.
    /// </summary>
    private string SwitchIndex(string index)
    {
        // From the table read indexed by the register, back to the register's write.
        var position = _body.FindIndex(instruction => instruction.IP == _native.IP);
        while (position > 0 && !(_body[position].Op1Kind == OpKind.Memory && _body[position].MemoryIndex != Register.None &&
                                 X86Utils.GetRegisterName(_body[position].MemoryIndex) == index))
            if (_body[--position].FlowControl != FlowControl.Next)
                return index;
        for (var i = position - 1; i >= 0 && _body[i].FlowControl == FlowControl.Next; i--)
        {
            var instruction = _body[i];
            if (instruction.Op0Kind != OpKind.Register || X86Utils.GetRegisterName(instruction.Op0Register) != index)
                continue;
            if (instruction.Mnemonic is not (Mnemonic.Movsxd or Mnemonic.Movzx) || instruction.Op1Kind != OpKind.Register ||
                instruction.Op1Register.GetSize() != 4)
                return index;

            var source = X86Utils.GetRegisterName(instruction.Op1Register);
            for (var j = i + 1; j < position; j++)
                if (_information.GetInfo(_body[j]).GetUsedRegisters().Any(used => X86Utils.GetRegisterName(used.Register) == source &&
                        used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
                    return index;
            return source;
        }

        return index;
    }

    /// <summary>
    /// A call through a register or memory: IndirectCall [target, result, rcx|xmm0, rdx|xmm1, r8|xmm2, r9|xmm3,
    /// target, outgoing stack arguments...]: each argument position in the register the straight line before the call
    /// filled, <see cref="UnsetArgument"/> where an earlier call left neither register set, the result in xmm0 where the code after the call reads it rather than rax. In tail position it is
    /// marked and followed by the return.
    /// </summary>
    private void LiftIndirectCall(bool tail)
    {
        var target = _native.Op0Kind == OpKind.Memory ? Memory(8) : Operand(0);
        var operands = new List<object> { target, Reg(tail ? "rax" : ResultRegister()) };
        var written = RegistersWrittenBeforeCall();
        operands.AddRange(ArgumentRegisters.Select((name, position) =>
        {
            var vector = "xmm" + position;
            var (chosen, other) = written.Contains(vector) && !written.Contains(name) ? (vector, name) : (name, vector);
            if (!ClobberedBeforeCall(chosen))
                return (object)Reg(chosen);
            return ClobberedBeforeCall(other) ? UnsetArgument : Reg(other);
        }));
        operands.Add(target);

        var stackArguments = tail ? new List<object>() : OutgoingStackArguments();
        operands.AddRange(stackArguments);
        if (tail)
            operands.Add("$tail-call-candidate");

        var call = Emit(OpCode.IndirectCall, operands.ToArray());
        call.CapturedStackArguments = stackArguments.Count;
        if (tail)
            EmitReturn();
    }

    /// <summary>The operand of an argument position no callee can take (see <see cref="ClobberedBeforeCall"/>).</summary>
    internal const string UnsetArgument = "$unset-argument";

    /// <summary>Whether some path into the current call passes an earlier call after its last write of
    /// <paramref name="register"/>: that call clobbered the volatile register, so the register holds no argument
    /// here (as after an interface lookup's slow-path call, which joins the scan before the dispatch).</summary>
    private bool ClobberedBeforeCall(string register)
    {
        var index = _body.FindIndex(instruction => instruction.IP == _native.IP);
        var pending = new Stack<int>([index]);
        var visited = new HashSet<int>();
        while (pending.TryPop(out var at))
        {
            var predecessors = new List<int>();
            if (at > 0 && _body[at - 1].FlowControl is FlowControl.Next or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall)
                predecessors.Add(at - 1);
            if (_entries.TryGetValue(_body[at].IP, out var sources))
                predecessors.AddRange(sources.Select(source => _body.FindIndex(instruction => instruction.IP == source)).Where(source => source >= 0));
            foreach (var predecessor in predecessors)
            {
                if (!visited.Add(predecessor) || !_reachable.Contains(predecessor))
                    continue;
                var instruction = _body[predecessor];
                if (instruction.FlowControl is FlowControl.Call or FlowControl.IndirectCall)
                    return true;
                if (!_information.GetInfo(instruction).GetUsedRegisters().Any(used => X86Utils.GetRegisterName(used.Register) == register &&
                        used.Access is OpAccess.Write or OpAccess.ReadWrite))
                    pending.Push(predecessor);
            }
        }

        return false;
    }

    /// <summary>The registers written in the straight line before the current call, with the method's own argument
    /// registers where that line starts at the entry.</summary>
    private HashSet<string> RegistersWrittenBeforeCall()
    {
        var written = new HashSet<string>();
        var i = _rows.Count - 1;
        for (; i >= 0 && _addresses[i] != _native.IP; i--)
        {
            var row = _rows[i];
            if (row.OpCode is OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall || !IsStraightLine(row))
                break;
            if (row.Destination is IsilRegister register)
                written.Add(register.Name);
            if (_entries.ContainsKey(_addresses[i]))
                break;
        }

        if (i < 0)
            written.UnionWith(X64CallingConventionResolver.ResolveForManaged(_context).OfType<IsilRegister>().Select(register => register.Name));
        return written;
    }

    /// <summary>The register the current call's result is read from: xmm0 where the code after the call reads it before
    /// rax on some path (through branches inside the method, up to the next call; a return of a float reads xmm0, and
    /// so does a next call to a managed method taking xmm0 first), else rax.</summary>
    private string ResultRegister()
    {
        var floatingReturn = X64CallingConventionResolver.IsFloatingPoint(_context.ReturnType);
        var pending = new Stack<int>([_body.FindIndex(instruction => instruction.IP == _native.IP) + 1]);
        var visited = new HashSet<int>();
        while (pending.TryPop(out var i))
        {
            var overwritten = new HashSet<string>();
            for (; i < _body.Count && visited.Add(i); i++)
            {
                var instruction = _body[i];
                foreach (var used in _information.GetInfo(instruction).GetUsedRegisters())
                {
                    var name = used.Register == Register.XMM0 ? "xmm0" : used.Register.GetFullRegister() == Register.RAX ? "rax" : null;
                    if (name == null || overwritten.Contains(name))
                        continue;
                    if (used.Access is OpAccess.Read or OpAccess.ReadWrite or OpAccess.CondRead or OpAccess.ReadCondWrite)
                        return name;
                    overwritten.Add(name);
                }

                if (overwritten.Count == 2)
                    break;
                // The next call passing it on: a managed callee taking xmm0 as its first argument reads the result.
                if (instruction is { FlowControl: FlowControl.Call, Op0Kind: OpKind.NearBranch64 } && !overwritten.Contains("xmm0") &&
                    _context.AppContext.MethodsByAddress.TryGetValue(instruction.NearBranchTarget, out var callees) && callees.Count > 0 &&
                    X64CallingConventionResolver.ResolveForManaged(callees[0]) is [IsilRegister { Name: "xmm0" }, ..])
                    return "xmm0";
                if (instruction.FlowControl == FlowControl.Return)
                {
                    if (floatingReturn && !overwritten.Contains("xmm0"))
                        return "xmm0";
                    break;
                }

                if (instruction.FlowControl is FlowControl.ConditionalBranch or FlowControl.UnconditionalBranch
                    && instruction.NearBranchTarget is var target && target >= _start && target < _end
                    && _body.FindIndex(candidate => candidate.IP == target) is >= 0 and var at)
                {
                    // A path that wrote neither register goes on to the branch target.
                    if (overwritten.Count == 0)
                        pending.Push(at);
                    if (instruction.FlowControl == FlowControl.UnconditionalBranch)
                        break;
                }
                else if (instruction.FlowControl != FlowControl.Next)
                    break;
            }
        }

        return "rax";
    }

    /// <summary>
    /// The outgoing stack argument slots ([rsp+20h], [rsp+28h], ...) written in the straight line
    /// before the current call, in order and without gaps.
    /// </summary>
    private List<object> OutgoingStackArguments()
    {
        var written = new HashSet<int>();
        for (var i = _rows.Count - 1; i >= 0 && _addresses[i] != _native.IP; i--)
        {
            var row = _rows[i];
            if (row.OpCode is OpCode.Call or OpCode.CallVoid or OpCode.IndirectCall or OpCode.ShiftStack || !IsStraightLine(row))
                break;
            if (row.OpCode == OpCode.Move && row.Operands.Count == 2 && row.Operands[0] is StackOffset slot)
                written.Add(slot.Offset);
            if (_entries.ContainsKey(_addresses[i]))
                break;
        }

        var arguments = new List<object>();
        for (var offset = X64CallingConventionResolver.GetMicrosoftStackArgumentOffset(4, false); written.Contains(offset); offset += 8)
            arguments.Add(new StackOffset(offset, 8));
        return arguments;
    }

    private static bool IsStraightLine(Instruction row) => row.OpCode is not (OpCode.Jump or OpCode.ConditionalJump or OpCode.Return or OpCode.Switch or OpCode.IndirectJump or OpCode.Interrupt);

    /// <summary>
    /// A direct call, or with <paramref name="tail"/> a jump out of the method to another function.
    /// The target is the managed method at that address when exactly one is there, a runtime
    /// helper's name, or else the address.
    /// </summary>
    private void LiftDirectCall(ulong target, bool tail)
    {
        var app = _context.AppContext;
        object callTarget = target;
        bool returns;
        var floatingReturn = false;
        List<object> arguments;
        if (LiftSetFieldBarrier(target, tail))
            return;

        _keyFunctions ??= app.GetOrCreateKeyFunctionAddresses();
        if (_keyFunctions.IsKeyFunctionAddress(target) && HelperName(target) is { } helper)
        {
            callTarget = helper;
            (int Arity, bool Returns) signature = HelperSignatures.TryGetValue(helper, out var known) ? known : (ArgumentRegisters.Length, true);
            returns = signature.Returns;
            arguments = ArgumentRegisters.Take(signature.Arity).Select(name => (object)Reg(name)).ToList();
        }
        else if (app.MethodsByAddress.TryGetValue(target, out var methods) && methods.Count > 0)
        {
            var candidate = methods[0];
            returns = !candidate.IsVoid;
            floatingReturn = X64CallingConventionResolver.IsFloatingPoint(candidate.ReturnType);
            var native = X64CallingConventionResolver.ResolveForManaged(candidate);
            for (var position = 0; position < native.Length; position++)
                if (native[position] is StackOffset)
                    native[position] = X64CallingConventionResolver.ArgumentOperand(position, false, false);

            // A resolved managed target keeps the trailing method info among its arguments, as the native call
            // passes it; the finish (ManagedCallOperandRecovery) trims it.
            if (methods.Count == 1)
                callTarget = candidate;
            arguments = native.ToList();
        }
        else
        {
            // Native code that is not a method (an outlined invoker, say): its result is where the code after it reads it,
            // its arguments the four registers and the outgoing stack slots.
            returns = true;
            floatingReturn = !tail && ResultRegister() == "xmm0";
            arguments = ArgumentRegisters.Select(name => (object)Reg(name)).ToList();
            if (!tail)
                arguments.AddRange(OutgoingStackArguments());
        }

        if (tail)
        {
            var call = returns || !_context.IsVoid
                ? Emit(OpCode.Call, [callTarget, Reg("rax"), ..arguments])
                : Emit(OpCode.CallVoid, [callTarget, ..arguments]);
            call.NativeDirectTailJump = true;
            EmitReturn();
            return;
        }

        if (returns)
            Emit(OpCode.Call, [callTarget, Reg(floatingReturn ? "xmm0" : "rax"), ..arguments]);
        else
            Emit(OpCode.CallVoid, [callTarget, ..arguments]);
    }

    /// <summary>
    /// The name of the runtime helper at the address: the first of its names that has a known
    /// signature, or else the first.
    /// </summary>
    private string? HelperName(ulong address)
    {
        var names = _keyFunctions!.Pairs.Where(pair => pair.Value == address).Select(pair => pair.Key).ToList();
        return names.FirstOrDefault(HelperSignatures.ContainsKey) ?? names.FirstOrDefault();
    }

    /// <summary>
    /// A pointer-sized rip-relative load of a metadata-usage slot into a register: the class or type the slot
    /// holds (TypeInfo / Type usages), the method (MethodDef / MethodRef usages) or its string literal; null otherwise.
    /// </summary>
    private object? MetadataUsageLiteral()
    {
        if (!_native.IsIPRelativeMemoryOperand || !IsRegister(0) || _native.MemorySize.GetSize() != 8)
            return null;
        var slot = _native.IPRelativeMemoryAddress;
        return _context.AppContext.LibCpp2IlContext.GetAnyGlobalByAddress(slot) switch
        {
            { IsValid: true, Type: LibCpp2IL.MetadataUsageType.StringLiteral } usage => usage.AsLiteral(),
            { IsValid: true, Type: LibCpp2IL.MetadataUsageType.TypeInfo or LibCpp2IL.MetadataUsageType.Type } => MetadataResolver.ResolveTypeMetadataSlot(_context, slot),
            { IsValid: true, Type: LibCpp2IL.MetadataUsageType.MethodDef or LibCpp2IL.MetadataUsageType.MethodRef } => MetadataResolver.ResolveMethodMetadataSlot(_context, slot),
            _ => null,
        };
    }

    private bool LiftDataMovement()
    {
        switch (_native.Mnemonic)
        {
            case Mnemonic.Mov:
                Emit(OpCode.Move, Operand(0), MetadataUsageLiteral() ?? Operand(1));
                return true;
            case Mnemonic.Movzx or Mnemonic.Movsx or Mnemonic.Movsxd:
            {
                var destinationBytes = Size(0);
                var sourceBytes = Size(1);
                var mnemonic = _native.Mnemonic.ToString().ToLowerInvariant();
                var row = Emit(OpCode.Move, Operand(0), Operand(1));
                row.WidthExtension = (mnemonic, destinationBytes, sourceBytes);
                row.NumericConversion = Widening(destinationBytes, sourceBytes, _native.Mnemonic != Mnemonic.Movzx);
                WidthExtensionProbe.RecordLift(mnemonic, destinationBytes, sourceBytes, _context);
                return true;
            }
            case Mnemonic.Cwd or Mnemonic.Cdq or Mnemonic.Cqo:
            {
                // rdx is filled with the sign of rax: an arithmetic shift by the width less one.
                var bits = _native.Mnemonic switch { Mnemonic.Cwd => 15UL, Mnemonic.Cdq => 31UL, _ => 63UL };
                Emit(OpCode.ShiftRight, Reg("rdx"), Reg("rax"), bits).NarrowArithmeticBytes = _native.Mnemonic == Mnemonic.Cwd ? 2 : null;
                return true;
            }
            case Mnemonic.Cbw or Mnemonic.Cwde or Mnemonic.Cdqe:
            {
                var (destinationBytes, sourceBytes) = _native.Mnemonic switch { Mnemonic.Cbw => (2, 1), Mnemonic.Cwde => (4, 2), _ => (8, 4) };
                var mnemonic = _native.Mnemonic.ToString().ToLowerInvariant();
                var row = Emit(OpCode.Move, Reg("rax"), Reg("rax"));
                row.WidthExtension = (mnemonic, destinationBytes, sourceBytes);
                row.NumericConversion = Widening(destinationBytes, sourceBytes, true);
                WidthExtensionProbe.RecordLift(mnemonic, destinationBytes, sourceBytes, _context);
                return true;
            }
            case Mnemonic.Lea:
                LiftLea();
                return true;
            case Mnemonic.Push:
                Emit(OpCode.ShiftStack, -8);
                return true;
            case Mnemonic.Pop:
                Emit(OpCode.ShiftStack, 8);
                return true;
            case Mnemonic.Xadd when _native.HasLockPrefix && !IsRegister(0) && IsRegister(1) && Size(1) is 4 or 8:
            {
                // lock xadd: the register gets the old value; Interlocked.Add returns the new one.
                var addend = Temporary("addend");
                Emit(OpCode.Move, addend, Operand(1));
                Emit(OpCode.Call, new NativeAtomicAddRecovery.Call(Size(1)), Operand(1), Memory(Size(1)), addend);
                Emit(OpCode.Subtract, Operand(1), Operand(1), addend);
                return true;
            }
            case Mnemonic.Xchg when SameRegisters():
                Emit(OpCode.Nop);
                return true;
            case Mnemonic.Xchg when IsRegister(0) != IsRegister(1):
            {
                // A swap of a register with memory (its implied lock makes it atomic; the values are these).
                var register = IsRegister(0) ? Operand(0) : Operand(1);
                var memory = Memory(_native.MemorySize.GetSize());
                var swap = Temporary("swap");
                Emit(OpCode.Move, swap, memory);
                Emit(OpCode.Move, memory, register);
                Emit(OpCode.Move, register, swap);
                return true;
            }
            case Mnemonic.Xchg when IsRegister(0) && IsRegister(1):
            {
                var swap = Temporary("swap");
                Emit(OpCode.Move, swap, Operand(0));
                Emit(OpCode.Move, Operand(0), Operand(1));
                Emit(OpCode.Move, Operand(1), swap);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// The conversion a widening move spells: to the signed integer of the destination's width, from the
    /// integer of the source's width, signed for a sign extension and unsigned for a zero extension.
    /// </summary>
    private (TypeAnalysisContext, TypeAnalysisContext) Widening(int destinationBytes, int sourceBytes, bool signed)
    {
        var types = _context.AppContext.SystemTypes;
        TypeAnalysisContext Integer(int bytes, bool withSign) => bytes switch
        {
            1 => withSign ? types.SystemSByteType : types.SystemByteType,
            2 => withSign ? types.SystemInt16Type : types.SystemUInt16Type,
            4 => withSign ? types.SystemInt32Type : types.SystemUInt32Type,
            _ => withSign ? types.SystemInt64Type : types.SystemUInt64Type,
        };
        return (Integer(destinationBytes, true), Integer(sourceBytes, signed));
    }

    /// <summary>
    /// lea: an address from the stack pointer is a StackAddress; a rip-relative or absolute one a
    /// constant; otherwise the sum is computed, with a scaled index as Multiply [t, index, scale],
    /// Move [d, base], Add [d, d, t].
    /// </summary>
    private void LiftLea()
    {
        var destination = Operand(0);
        var displacement = (long)_native.MemoryDisplacement64;

        if (_native.IsIPRelativeMemoryOperand)
        {
            Emit(OpCode.Move, destination, _native.IPRelativeMemoryAddress);
            return;
        }

        if (_native.MemoryBase == Register.RSP && _native.MemoryIndex == Register.None)
        {
            Emit(OpCode.Move, destination, new StackAddress(checked((int)displacement)));
            return;
        }

        if (_native.MemoryBase == Register.None && _native.MemoryIndex == Register.None)
        {
            Emit(OpCode.Move, destination, _native.MemoryDisplacement64);
            return;
        }

        var scale = _native.MemoryIndexScale;
        object? index = _native.MemoryIndex == Register.None ? null : Reg(_native.MemoryIndex);
        object? baseRegister = _native.MemoryBase == Register.None ? null : Reg(_native.MemoryBase);

        if (baseRegister == null)
        {
            // [index*scale+disp]
            Emit(OpCode.Multiply, destination, index!, scale);
        }
        else if (index == null)
        {
            // [base+disp]
            if (displacement == 0)
                Emit(OpCode.Move, destination, baseRegister);
            else
            {
                Emit(displacement < 0 ? OpCode.Subtract : OpCode.Add, destination, baseRegister, (ulong)Math.Abs(displacement));
                return;
            }
        }
        else if (scale == 1)
            Emit(OpCode.Add, destination, baseRegister, index);
        else
        {
            var scaled = Temporary("scaled");
            Emit(OpCode.Multiply, scaled, index, scale);
            Emit(OpCode.Move, destination, baseRegister);
            Emit(OpCode.Add, destination, destination, scaled);
        }

        if (displacement != 0)
            Emit(displacement < 0 ? OpCode.Subtract : OpCode.Add, destination, destination, (ulong)Math.Abs(displacement));
    }

    private bool LiftArithmetic(int index)
    {
        switch (_native.Mnemonic)
        {
            case Mnemonic.Sub or Mnemonic.Add when _native.Op0Kind == OpKind.Register && _native.Op0Register == Register.RSP && IsImmediate(_native.Op1Kind):
            {
                var amount = (long)_native.GetImmediate(1);
                Emit(OpCode.ShiftStack, (int)(_native.Mnemonic == Mnemonic.Add ? amount : -amount));
                return true;
            }
            case Mnemonic.Sub when ProbedAllocation(index) is { } probed:
                Emit(OpCode.ShiftStack, (int)-probed);
                return true;
            case Mnemonic.Xor or Mnemonic.Sub when SameRegisters():
                Emit(OpCode.Move, Operand(0), 0UL);
                return true;
            case Mnemonic.Add or Mnemonic.Sub or Mnemonic.And or Mnemonic.Or or Mnemonic.Xor:
            {
                var opCode = _native.Mnemonic switch
                {
                    Mnemonic.Add => OpCode.Add,
                    Mnemonic.Sub => OpCode.Subtract,
                    Mnemonic.And => OpCode.And,
                    Mnemonic.Or => OpCode.Or,
                    _ => OpCode.Xor,
                };
                var destination = Operand(0);
                var source = Operand(1);
                if (source is StackOffset && IsRegister(0))
                {
                    // A frame slot read is its own move, as the frame passes read slots (a field of a struct in the frame).
                    var loaded = Temporary("slot");
                    Emit(OpCode.Move, loaded, source);
                    source = loaded;
                }

                var row = Emit(opCode, destination, destination, source);
                row.NarrowArithmeticBytes = NarrowBytes();
                return true;
            }
            case Mnemonic.Inc or Mnemonic.Dec:
            {
                var destination = Operand(0);
                var row = Emit(_native.Mnemonic == Mnemonic.Inc ? OpCode.Add : OpCode.Subtract, destination, destination, 1UL);
                row.NarrowArithmeticBytes = NarrowBytes();
                return true;
            }
            case Mnemonic.Neg:
                Emit(OpCode.Negate, Operand(0), Operand(0));
                return true;
            case Mnemonic.Not:
                Emit(OpCode.Not, Operand(0), Operand(0));
                return true;
            case Mnemonic.Imul when _native.OpCount == 3:
                Emit(OpCode.Multiply, Operand(0), Operand(1), Operand(2)).NarrowArithmeticBytes = NarrowBytes();
                return true;
            case Mnemonic.Imul when _native.OpCount == 2:
            {
                var destination = Operand(0);
                Emit(OpCode.Multiply, destination, destination, Operand(1)).NarrowArithmeticBytes = NarrowBytes();
                return true;
            }
            case Mnemonic.Imul or Mnemonic.Mul when _native.OpCount == 1 && Size(0) is 1 or 2 or 4 or 8:
                LiftWideMultiply();
                return true;
            case Mnemonic.Popcnt when Size(0) is 4 or 8:
                LiftPopulationCount();
                return true;
            case Mnemonic.Rol or Mnemonic.Ror when _native.Op1Kind == OpKind.Register && Size(0) is 4 or 8:
            {
                // By cl: (x << n) | (x >>> (-n & mask)) for rol, mirrored for ror; n is taken modulo the width.
                var bits = (ulong)Size(0) * 8 - 1;
                var value = Temporary("rotated");
                var count = Temporary("count");
                var back = Temporary("back");
                var other = Temporary("other");
                Emit(OpCode.Move, value, Operand(0)).NumericConversion = Widening(Size(0), Size(0), false);
                Emit(OpCode.And, count, Operand(1), bits);
                Emit(OpCode.Negate, back, count);
                Emit(OpCode.And, back, back, bits);
                var left = _native.Mnemonic == Mnemonic.Rol;
                Emit(left ? OpCode.ShiftLeft : OpCode.ShiftRight, other, value, count).Unsigned = !left;
                Emit(left ? OpCode.ShiftRight : OpCode.ShiftLeft, value, value, back).Unsigned = left;
                Emit(OpCode.Or, Operand(0), value, other);
                return true;
            }
            case Mnemonic.Idiv or Mnemonic.Div:
            {
                // The remainder reads the dividend before the quotient replaces it.
                var divisor = Operand(0);
                var unsigned = _native.Mnemonic == Mnemonic.Div;
                Emit(OpCode.Modulo, Reg("rdx"), Reg("rax"), divisor).Unsigned = unsigned;
                Emit(OpCode.Divide, Reg("rax"), Reg("rax"), divisor).Unsigned = unsigned;
                return true;
            }
            case Mnemonic.Shl or Mnemonic.Sal or Mnemonic.Shr or Mnemonic.Sar:
            {
                var destination = Operand(0);
                var count = _native.OpCount > 1 ? Operand(1) : 1UL;
                var row = Emit(_native.Mnemonic is Mnemonic.Shl or Mnemonic.Sal ? OpCode.ShiftLeft : OpCode.ShiftRight, destination, destination, count);
                row.Unsigned = _native.Mnemonic == Mnemonic.Shr;
                row.NarrowArithmeticBytes = NarrowBytes();
                return true;
            }
            case Mnemonic.Rol or Mnemonic.Ror when IsImmediate(_native.Op1Kind):
            {
                var width = Size(0);
                var count = (int)(_native.GetImmediate(1) % (ulong)(width * 8));
                if (_native.Mnemonic == Mnemonic.Ror)
                    count = (width * 8 - count) % (width * 8);
                Emit(OpCode.RotateLeft, Operand(0), Operand(0), count, width);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// One-operand mul/imul: rdx:rax (edx:eax) = rax * operand, the high half in rdx. At 8 bits ax = al * operand;
    /// at 8 and 16 bits the product is taken at 32, at 32 bits at 64; at 64 bits the high half is built from the
    /// 32-bit halves, and for imul corrected by the operands' signs.
    /// </summary>
    private void LiftWideMultiply()
    {
        var signed = _native.Mnemonic == Mnemonic.Imul;
        var types = _context.AppContext.SystemTypes;
        if (Size(0) is 1 or 2)
        {
            var wide = signed ? types.SystemInt32Type : types.SystemUInt32Type;
            var (narrow, half) = Size(0) == 1
                ? (signed ? types.SystemSByteType : types.SystemByteType, signed ? types.SystemInt16Type : types.SystemUInt16Type)
                : (signed ? types.SystemInt16Type : types.SystemUInt16Type, signed ? types.SystemInt16Type : types.SystemUInt16Type);
            var product = Temporary("product");
            var factor = Temporary("factor");
            Emit(OpCode.Move, product, Reg("rax")).NumericConversion = (wide, narrow);
            Emit(OpCode.Move, factor, Operand(0)).NumericConversion = (wide, narrow);
            if (Size(0) == 1)
            {
                // al * operand fits ax.
                Emit(OpCode.Multiply, product, product, factor);
                Emit(OpCode.Move, Reg("rax"), product).NumericConversion = (half, wide);
                return;
            }

            // ax is the product cut to 16 bits (a narrow multiply into a word-typed local), dx its high half, which fits.
            var word = Temporary("word");
            var high = Temporary("high");
            Emit(OpCode.Multiply, word, product, factor).NarrowArithmeticBytes = 2;
            Emit(OpCode.Multiply, product, product, factor);
            Emit(OpCode.ShiftRight, high, product, 16UL).Unsigned = !signed;
            Emit(OpCode.Move, Reg("rdx"), high).NumericConversion = (half, wide);
            Emit(OpCode.Move, Reg("rax"), word).NumericConversion = (half, half);
            return;
        }

        if (Size(0) == 4)
        {
            var wide = signed ? types.SystemInt64Type : types.SystemUInt64Type;
            var narrow = signed ? types.SystemInt32Type : types.SystemUInt32Type;
            var product = Temporary("product");
            var factor = Temporary("factor");
            var high = Temporary("high");
            Emit(OpCode.Move, product, Reg("rax")).NumericConversion = (wide, narrow);
            Emit(OpCode.Move, factor, Operand(0)).NumericConversion = (wide, narrow);
            Emit(OpCode.Multiply, product, product, factor);
            Emit(OpCode.ShiftRight, high, product, 32UL).Unsigned = !signed;
            Emit(OpCode.Move, Reg("rax"), product).NumericConversion = (types.SystemInt32Type, wide);
            Emit(OpCode.Move, Reg("rdx"), high).NumericConversion = (types.SystemInt32Type, wide);
            return;
        }

        const ulong low = 0xFFFFFFFF;
        IsilRegister Part(string name) => Temporary("mul" + name);
        var (a, b, aLow, aHigh, bLow, bHigh) = (Part("a"), Part("b"), Part("al"), Part("ah"), Part("bl"), Part("bh"));
        var (lowLow, lowHigh, highLow, highHigh, middle, top, carry) = (Part("ll"), Part("lh"), Part("hl"), Part("hh"), Part("mid"), Part("hi"), Part("t"));

        // Every part is a 64-bit value: each result is kept in a typed copy.
        void Typed(IsilRegister part, object value) => Emit(OpCode.Move, part, value).NumericConversion = Widening(8, 8, true);
        void Part64(OpCode opCode, IsilRegister part, object left, object right, bool unsigned = false)
        {
            Emit(opCode, part, left, right).Unsigned = unsigned;
            Typed(part, part);
        }

        Typed(a, Reg("rax"));
        Typed(b, Operand(0));
        Part64(OpCode.And, aLow, a, low);
        Part64(OpCode.ShiftRight, aHigh, a, 32UL, true);
        Part64(OpCode.And, bLow, b, low);
        Part64(OpCode.ShiftRight, bHigh, b, 32UL, true);
        Part64(OpCode.Multiply, lowLow, aLow, bLow);
        Part64(OpCode.Multiply, lowHigh, aLow, bHigh);
        Part64(OpCode.Multiply, highLow, aHigh, bLow);
        Part64(OpCode.Multiply, highHigh, aHigh, bHigh);
        Part64(OpCode.ShiftRight, middle, lowLow, 32UL, true);
        Part64(OpCode.And, carry, lowHigh, low);
        Part64(OpCode.Add, middle, middle, carry);
        Part64(OpCode.Add, middle, middle, highLow);
        Part64(OpCode.ShiftRight, top, lowHigh, 32UL, true);
        Part64(OpCode.Add, top, top, highHigh);
        Part64(OpCode.ShiftRight, carry, middle, 32UL, true);
        Part64(OpCode.Add, top, top, carry);
        if (signed)
        {
            // high(signed) = high(unsigned) - (a < 0 ? b : 0) - (b < 0 ? a : 0)
            Part64(OpCode.ShiftRight, carry, a, 63UL);
            Part64(OpCode.And, carry, carry, b);
            Part64(OpCode.Subtract, top, top, carry);
            Part64(OpCode.ShiftRight, carry, b, 63UL);
            Part64(OpCode.And, carry, carry, a);
            Part64(OpCode.Subtract, top, top, carry);
        }

        Emit(OpCode.Multiply, Reg("rax"), a, b);
        Emit(OpCode.Move, Reg("rdx"), top);
    }

    /// <summary>popcnt: the bits counted in pairs, nibbles and bytes, the bytes summed by a multiply.</summary>
    private void LiftPopulationCount()
    {
        var width = Size(0);
        var (fives, threes, nibbles, ones) = width == 4
            ? (0x55555555UL, 0x33333333UL, 0x0F0F0F0FUL, 0x01010101UL)
            : (0x5555555555555555UL, 0x3333333333333333UL, 0x0F0F0F0F0F0F0F0FUL, 0x0101010101010101UL);
        var value = Temporary("bits");
        var part = Temporary("pairs");
        Emit(OpCode.Move, value, Operand(1)).NumericConversion = Widening(width, width, false);
        Emit(OpCode.ShiftRight, part, value, 1UL).Unsigned = true;
        Emit(OpCode.And, part, part, fives);
        Emit(OpCode.Subtract, value, value, part);
        Emit(OpCode.ShiftRight, part, value, 2UL).Unsigned = true;
        Emit(OpCode.And, part, part, threes);
        Emit(OpCode.And, value, value, threes);
        Emit(OpCode.Add, value, value, part);
        Emit(OpCode.ShiftRight, part, value, 4UL).Unsigned = true;
        Emit(OpCode.Add, value, value, part);
        Emit(OpCode.And, value, value, nibbles);
        Emit(OpCode.Multiply, value, value, ones);
        Emit(OpCode.ShiftRight, Operand(0), value, (ulong)(width * 8 - 8)).Unsigned = true;
    }

    /// <summary>A static one-parameter method of the game's corlib, found by its type, name and parameter type.</summary>
    private MethodAnalysisContext? CorlibMethod(string type, string name, TypeAnalysisContext parameter)
        => _context.AppContext.GetAssemblyByName("mscorlib")?.GetTypeByFullName(type)?.Methods.FirstOrDefault(method =>
            method.Name == name && method.IsStatic && method.Parameters.Count == 1 && method.Parameters[0].ParameterType.FullName == parameter.FullName);

    /// <summary>For a movd/movq between a general and an xmm register, the BitConverter method that keeps its bits.</summary>
    private MethodAnalysisContext? BitReinterpretation()
    {
        var types = _context.AppContext.SystemTypes;
        var wide = Size(IsVector(0) ? 1 : 0) == 8;
        return IsVector(0)
            ? wide ? CorlibMethod("System.BitConverter", "Int64BitsToDouble", types.SystemInt64Type) : CorlibMethod("System.BitConverter", "Int32BitsToSingle", types.SystemInt32Type)
            : wide ? CorlibMethod("System.BitConverter", "DoubleToInt64Bits", DoubleType) : CorlibMethod("System.BitConverter", "SingleToInt32Bits", SingleType);
    }

    /// <summary>Whether the xmm register of operand <paramref name="operand"/> was zeroed by a self-xor in the straight line.</summary>
    private bool ZeroedVector(int operand) => LastWriteInLine(operand, instruction =>
        instruction.Mnemonic is Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor && instruction.Op0Register == instruction.Op1Register);

    /// <summary>
    /// Whether the general register of operand <paramref name="operand"/> holds a constant a mov or zeroing xor
    /// set in the straight line (the float constants spelled from their bits).
    /// </summary>
    private bool ConstantInRegister(int operand) => LastWriteInLine(operand, instruction =>
        instruction.Mnemonic == Mnemonic.Mov && IsImmediate(instruction.Op1Kind)
        || instruction.Mnemonic == Mnemonic.Xor && instruction.Op1Kind == OpKind.Register && instruction.Op0Register == instruction.Op1Register);

    /// <summary>
    /// Whether the last write of the register of operand <paramref name="operand"/> in the straight line before this
    /// instruction (not crossing a branch target) satisfies <paramref name="test"/>.
    /// </summary>
    private bool LastWriteInLine(int operand, Func<Iced.Intel.Instruction, bool> test)
    {
        var register = _native.GetOpRegister(operand).GetFullRegister();
        var index = _body.FindIndex(instruction => instruction.IP == _native.IP);
        for (var i = index - 1; i >= 0 && _body[i].FlowControl == FlowControl.Next; i--)
        {
            var instruction = _body[i];
            if (!_information.GetInfo(instruction).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == register &&
                    used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
            {
                if (_entries.ContainsKey(instruction.IP))
                    return false;
                continue;
            }

            return test(instruction);
        }

        return false;
    }

    /// <summary>
    /// Whether the 8 bytes at <paramref name="half"/> past this instruction's rsp-based store are stored again, whole,
    /// in the straight line after it before any other memory access, branch target or change of rsp.
    /// </summary>
    private bool OverwrittenInLine(int half)
    {
        var displacement = (long)_native.MemoryDisplacement64 + half;
        for (var i = _body.FindIndex(instruction => instruction.IP == _native.IP) + 1; i < _body.Count && !_entries.ContainsKey(_body[i].IP); i++)
        {
            var next = _body[i];
            var info = _information.GetInfo(next);
            if (next.FlowControl != FlowControl.Next || info.GetUsedRegisters().Any(used => used.Register == Register.RSP && used.Access != OpAccess.Read))
                return false;
            var memory = info.GetUsedMemory().ToList();
            if (memory.Count == 0 && next.Mnemonic != Mnemonic.Lea)
                continue;
            if (next.Mnemonic != Mnemonic.Mov || memory is not [{ Access: OpAccess.Write, Base: Register.RSP, Index: Register.None } store]
                || store.MemorySize.GetSize() is not (var width and > 0))
                return false;
            var start = (long)store.Displacement;
            if (start == displacement && width == 8)
                return true;
            if (start < displacement + 8 && displacement < start + width)
                return false;
        }

        return false;
    }

    private bool LiftVector()
    {
        switch (_native.Mnemonic)
        {
            case Mnemonic.Movd or Mnemonic.Movq or Mnemonic.Vmovd or Mnemonic.Vmovq
                when IsRegister(0) && IsRegister(1) && IsVector(0) != IsVector(1) && !(IsVector(0) && ConstantInRegister(1))
                     && BitReinterpretation() is { } reinterpretation:
            {
                // A move between a general and an xmm register keeps the bits: BitConverter's reinterpretation.
                Emit(OpCode.Call, reinterpretation, Operand(0), Operand(1));
                if (IsVector(0))
                    _lanes.Define(X86Utils.GetRegisterName(_native.Op0Register), 1, false);
                return true;
            }
            case Mnemonic.Movss or Mnemonic.Vmovss or Mnemonic.Movsd or Mnemonic.Vmovsd when _native.OpCount == 2:
            case Mnemonic.Movaps or Mnemonic.Movups or Mnemonic.Movapd or Mnemonic.Movupd or Mnemonic.Movdqa or Mnemonic.Movdqu
                or Mnemonic.Vmovaps or Mnemonic.Vmovups or Mnemonic.Vmovapd or Mnemonic.Vmovupd or Mnemonic.Vmovdqa or Mnemonic.Vmovdqu
                or Mnemonic.Movd or Mnemonic.Movq or Mnemonic.Vmovd or Mnemonic.Vmovq:
            {
                if (_native.Mnemonic is Mnemonic.Movsd && !IsVector(0) && !IsVector(1))
                    return false;
                if (_native.Op0Kind == OpKind.Memory && _native.MemorySize.GetSize() == 16 && Memory(16) is StackOffset { Offset: var zeroed }
                    && IsVector(1) && ZeroedVector(1))
                {
                    // A zeroed xmm stored into the frame clears two 8-byte slots, the width of the field stores that follow;
                    // a half that a field store overwrites before anything reads it is not written.
                    if (!OverwrittenInLine(0))
                        Emit(OpCode.Move, new StackOffset(zeroed, 8), 0UL);
                    if (!OverwrittenInLine(8))
                        Emit(OpCode.Move, new StackOffset(zeroed + 8, 8), 0UL);
                    return true;
                }

                var destination = _native.Op0Kind == OpKind.Memory ? Memory(_native.MemorySize.GetSize()) : Operand(0);
                var source = _native.Op1Kind == OpKind.Memory ? Memory(_native.MemorySize.GetSize()) : Operand(1);
                Emit(OpCode.Move, destination, source);
                if (IsVector(0))
                {
                    var lanes = Math.Max(1, (_native.Op1Kind == OpKind.Memory ? _native.MemorySize.GetSize() : 4) / X86VectorLanes.LaneSize);
                    _lanes.Define(X86Utils.GetRegisterName(_native.Op0Register), Math.Min(lanes, X86VectorLanes.MaxLanes), lanes > 1);
                }
                return true;
            }
            case Mnemonic.Cvtsi2ss or Mnemonic.Cvtsi2sd or Mnemonic.Vcvtsi2ss or Mnemonic.Vcvtsi2sd:
            {
                var to = _native.Mnemonic is Mnemonic.Cvtsi2ss or Mnemonic.Vcvtsi2ss ? SingleType : DoubleType;
                var from = Size(_native.OpCount - 1) == 8 ? _context.AppContext.SystemTypes.SystemInt64Type : _context.AppContext.SystemTypes.SystemInt32Type;
                Emit(OpCode.Move, Operand(0), Operand(_native.OpCount - 1)).NumericConversion = (to, from);
                return true;
            }
            case Mnemonic.Cvttss2si or Mnemonic.Cvtss2si or Mnemonic.Cvttsd2si or Mnemonic.Cvtsd2si
                or Mnemonic.Vcvttss2si or Mnemonic.Vcvtss2si or Mnemonic.Vcvttsd2si or Mnemonic.Vcvtsd2si:
            {
                var from = _native.Mnemonic.ToString().Contains("ss2", StringComparison.Ordinal) ? SingleType : DoubleType;
                var to = _native.Op0Register.GetSize() == 8 ? _context.AppContext.SystemTypes.SystemInt64Type : _context.AppContext.SystemTypes.SystemInt32Type;
                var source = Operand(_native.OpCount - 1);
                // cvtss2si/cvtsd2si round to nearest (even), the cvtt forms truncate as conv does.
                if (!_native.Mnemonic.ToString().StartsWith("Cvtt", StringComparison.Ordinal) && !_native.Mnemonic.ToString().StartsWith("Vcvtt", StringComparison.Ordinal)
                    && CorlibMethod("System.Math", "Round", DoubleType) is { } round)
                {
                    var rounded = Temporary("rounded");
                    Emit(OpCode.Call, round, rounded, source);
                    source = rounded;
                    from = DoubleType;
                }

                Emit(OpCode.Move, Operand(0), source).NumericConversion = (to, from);
                return true;
            }
            case Mnemonic.Cvtss2sd or Mnemonic.Vcvtss2sd:
                Emit(OpCode.Move, Operand(0), Operand(_native.OpCount - 1)).NumericConversion = (DoubleType, SingleType);
                return true;
            case Mnemonic.Cvtsd2ss or Mnemonic.Vcvtsd2ss:
                Emit(OpCode.Move, Operand(0), Operand(_native.OpCount - 1)).NumericConversion = (SingleType, DoubleType);
                return true;
            case Mnemonic.Addss or Mnemonic.Subss or Mnemonic.Mulss or Mnemonic.Divss
                or Mnemonic.Addsd or Mnemonic.Subsd or Mnemonic.Mulsd or Mnemonic.Divsd
                or Mnemonic.Vaddss or Mnemonic.Vsubss or Mnemonic.Vmulss or Mnemonic.Vdivss
                or Mnemonic.Vaddsd or Mnemonic.Vsubsd or Mnemonic.Vmulsd or Mnemonic.Vdivsd:
            {
                var name = _native.Mnemonic.ToString().TrimStart('V');
                var opCode = name.ToLowerInvariant()[..3] switch
                {
                    "add" => OpCode.Add,
                    "sub" => OpCode.Subtract,
                    "mul" => OpCode.Multiply,
                    _ => OpCode.Divide,
                };
                var single = name.EndsWith("ss", StringComparison.Ordinal);
                var (left, right) = _native.OpCount == 3 ? (Operand(1), Operand(2)) : (Operand(0), Operand(1));
                Emit(opCode, Operand(0), left, right).FloatingDomain = single ? SingleType : DoubleType;
                return true;
            }
            case Mnemonic.Sqrtss or Mnemonic.Sqrtsd or Mnemonic.Vsqrtss or Mnemonic.Vsqrtsd:
            {
                var width = _native.Mnemonic is Mnemonic.Sqrtss or Mnemonic.Vsqrtss ? 4 : 8;
                Emit(OpCode.SquareRoot, Operand(0), Operand(_native.OpCount - 1), width);
                return true;
            }
            case Mnemonic.Xorps or Mnemonic.Xorpd or Mnemonic.Pxor or Mnemonic.Vxorps or Mnemonic.Vxorpd or Mnemonic.Vpxor
                when _native.OpCount == 2 && SameRegisters() || _native.OpCount == 3 && IsRegister(1) && IsRegister(2) && _native.Op1Register == _native.Op2Register:
                Emit(OpCode.Move, Operand(0), _native.Mnemonic switch
                {
                    Mnemonic.Xorps or Mnemonic.Vxorps => 0f,
                    Mnemonic.Xorpd or Mnemonic.Vxorpd => 0d,
                    _ => (object)0UL,
                });
                _lanes.Forget(X86Utils.GetRegisterName(_native.Op0Register));
                return true;
            case Mnemonic.Andps or Mnemonic.Andpd or Mnemonic.Orps or Mnemonic.Orpd or Mnemonic.Xorps or Mnemonic.Xorpd
                or Mnemonic.Pand or Mnemonic.Por or Mnemonic.Pxor:
            {
                var name = _native.Mnemonic.ToString();
                var opCode = name.StartsWith("And", StringComparison.Ordinal) || name == "Pand" ? OpCode.And
                    : name.StartsWith("Or", StringComparison.Ordinal) || name == "Por" ? OpCode.Or
                    : OpCode.Xor;
                var destination = Operand(0);
                Emit(opCode, destination, destination, _native.Op1Kind == OpKind.Memory ? Memory(_native.MemorySize.GetSize()) : Operand(1));
                return true;
            }
            default:
                return false;
        }
    }

    #endregion

    #region Flags

    /// <summary>What a flag consumer's condition reads as: a boolean register, or a constant.</summary>
    private readonly record struct Condition(IsilRegister? Flag, bool? Constant);

    /// <summary>
    /// Lifts a flag-setting instruction: the row for its own effect (none for cmp, test, bt and the
    /// float compares) and, for each consumer of its flags, a Check row into that consumer's
    /// boolean register. Returns false when the instruction is not one handled here, so it is lifted
    /// as an ordinary instruction and its consumers get no condition.
    /// </summary>
    private bool LiftFlagSetter(int index)
    {
        var consumers = _consumers.GetValueOrDefault(index) ?? [];
        var mnemonic = _native.Mnemonic;
        object left, right;
        TypeAnalysisContext? floating = null;
        var resultBased = false;
        var carryFromBit = false;

        switch (mnemonic)
        {
            case Mnemonic.Cmp:
                left = Operand(0);
                right = Operand(1);
                break;
            case Mnemonic.Test when SameRegisters():
                left = Operand(0);
                right = 0UL;
                resultBased = true;
                break;
            case Mnemonic.Test:
            {
                if (consumers.Count == 0)
                {
                    Emit(OpCode.Nop);
                    return true;
                }

                var masked = Temporary("test");
                Emit(OpCode.And, masked, Operand(0), Operand(1));
                left = masked;
                right = 0UL;
                resultBased = true;
                break;
            }
            case Mnemonic.Bt:
            {
                if (consumers.Count == 0)
                {
                    Emit(OpCode.Nop);
                    return true;
                }

                var bit = Temporary("bit");
                Emit(OpCode.ShiftRight, bit, Operand(0), Operand(1)).Unsigned = true;
                Emit(OpCode.And, bit, bit, 1UL);
                left = bit;
                right = 0UL;
                carryFromBit = true;
                break;
            }
            case Mnemonic.Ucomiss or Mnemonic.Comiss or Mnemonic.Vucomiss or Mnemonic.Vcomiss:
                left = Operand(0);
                right = Operand(1);
                floating = SingleType;
                break;
            case Mnemonic.Ucomisd or Mnemonic.Comisd or Mnemonic.Vucomisd or Mnemonic.Vcomisd:
                left = Operand(0);
                right = Operand(1);
                floating = DoubleType;
                break;
            case Mnemonic.Sub when !SameRegisters() && !(IsRegister(0) && _native.Op0Register == Register.RSP):
            {
                // The comparison reads the operands before the subtraction replaces the first.
                left = Operand(0);
                right = Operand(1);
                foreach (var consumer in consumers)
                    EmitCheck(consumer, left, right, null);
                if (!LiftArithmetic(index))
                    return false;
                _rows[^1].IntegerFlagsRead = consumers.Count > 0;
                return true;
            }
            case Mnemonic.Add when !(IsRegister(0) && _native.Op0Register == Register.RSP)
                                   && consumers.Any(consumer => ConsumerCondition(consumer) is ConditionCode.b or ConditionCode.ae):
            {
                // The carry of an addition: the sum wrapped, so it is below the first operand it replaced.
                var addend = Temporary("augend");
                Emit(OpCode.Move, addend, Operand(0));
                if (!LiftArithmetic(index))
                    return false;
                foreach (var consumer in consumers)
                {
                    if (ConsumerCondition(consumer) is not (ConditionCode.b or ConditionCode.ae))
                    {
                        EmitResultCheck(consumer, Operand(0), false, false);
                        continue;
                    }

                    var flag = FlagRegister(consumer);
                    Emit(ConsumerCondition(consumer) == ConditionCode.b ? OpCode.CheckLess : OpCode.CheckGreaterOrEqual, flag, Operand(0), addend)
                        .Unsigned = true;
                    _conditions[consumer] = new Condition(flag, null);
                }

                return true;
            }
            case Mnemonic.Adc when _conditions.TryGetValue(index, out var incoming)
                                   && consumers.All(consumer => ConsumerCondition(consumer) is ConditionCode.b or ConditionCode.ae):
            {
                // The carry out of an add with carry (a chained adc reads it): the sum wrapped below the first operand
                // it replaced, or, with the carry in, came round to it again.
                var augend = Temporary("augend");
                Emit(OpCode.Move, augend, Operand(0));
                LiftFlagConsumer(index);
                var carry = Temporary("carried");
                Emit(incoming.Constant == true ? OpCode.CheckLessOrEqual : OpCode.CheckLess, carry, Operand(0), augend).Unsigned = true;
                if (incoming.Flag is { } carryIn)
                {
                    var again = Temporary("again");
                    Emit(OpCode.CheckEqual, again, Operand(0), augend);
                    Emit(OpCode.And, again, again, carryIn);
                    Emit(OpCode.Or, carry, carry, again);
                }

                foreach (var consumer in consumers)
                {
                    var flag = FlagRegister(consumer);
                    if (ConsumerCondition(consumer) == ConditionCode.b)
                        Emit(OpCode.Move, flag, carry);
                    else
                        Emit(OpCode.CheckEqual, flag, carry, 0UL);
                    _conditions[consumer] = new Condition(flag, null);
                }

                return true;
            }
            case Mnemonic.Add or Mnemonic.And or Mnemonic.Or or Mnemonic.Xor or Mnemonic.Inc or Mnemonic.Dec or Mnemonic.Neg
                or Mnemonic.Shl or Mnemonic.Shr or Mnemonic.Sar or Mnemonic.Sub:
            {
                if (!LiftArithmetic(index))
                    return false;
                // A zeroing xor, or an rsp adjustment, leaves no value to test; its flags are constant.
                left = _rows[^1].OpCode == OpCode.ShiftStack ? Reg("rsp") : Operand(0);
                right = 0UL;
                var logical = mnemonic is Mnemonic.And or Mnemonic.Or or Mnemonic.Xor;
                foreach (var consumer in consumers)
                    EmitResultCheck(consumer, left, logical, mnemonic == Mnemonic.Neg);
                return true;
            }
            default:
                return false;
        }

        foreach (var consumer in consumers)
        {
            if (resultBased)
                EmitResultCheck(consumer, left, true, false);
            else if (carryFromBit)
                EmitBitCheck(consumer, left);
            else
                EmitCheck(consumer, left, right, floating);
        }

        return true;
    }

    /// <summary>The condition the consumer acts on; a cmov acts when its condition fails, skipping the move.</summary>
    private ConditionCode ConsumerCondition(int consumer)
    {
        var instruction = _body[consumer];
        if (IsCarryMask(instruction) || instruction.Mnemonic == Mnemonic.Adc)
            return ConditionCode.b;
        if (!IsCmovcc(instruction))
            return instruction.ConditionCode;
        instruction.NegateConditionCode();
        return instruction.ConditionCode;
    }

    /// <summary>A Check for a comparison of left with right (cmp, sub, or a float compare).</summary>
    private void EmitCheck(int consumer, object left, object right, TypeAnalysisContext? floating)
    {
        var condition = ConsumerCondition(consumer);
        (OpCode OpCode, bool Unsigned)? check = condition switch
        {
            ConditionCode.e => (OpCode.CheckEqual, false),
            ConditionCode.ne => (OpCode.CheckNotEqual, false),
            ConditionCode.l => (OpCode.CheckLess, false),
            ConditionCode.le => (OpCode.CheckLessOrEqual, false),
            ConditionCode.g => (OpCode.CheckGreater, false),
            ConditionCode.ge => (OpCode.CheckGreaterOrEqual, false),
            ConditionCode.b => (OpCode.CheckLess, true),
            ConditionCode.be => (OpCode.CheckLessOrEqual, true),
            ConditionCode.a => (OpCode.CheckGreater, true),
            ConditionCode.ae => (OpCode.CheckGreaterOrEqual, true),
            ConditionCode.s => (OpCode.CheckLess, false),
            ConditionCode.ns => (OpCode.CheckGreaterOrEqual, false),
            _ => null,
        };

        if (floating != null && condition is ConditionCode.p or ConditionCode.np)
        {
            // The parity branch of a float compare only sorts out NaN operands, which the
            // comparison that follows it already treats as unequal.
            _conditions[consumer] = new Condition(null, false);
            return;
        }

        if (check is not { } found)
            return;

        var flag = FlagRegister(consumer);
        var row = Emit(found.OpCode, flag, left, right);
        // After a float compare the carry is also set for unordered operands: b and be are true on NaN
        // (the unordered comparison), a and ae false (the ordered one).
        row.Unsigned = found.Unsigned && (floating == null || condition is ConditionCode.b or ConditionCode.be);
        row.FloatingDomain = floating;
        _conditions[consumer] = new Condition(flag, null);
    }

    /// <summary>
    /// A Check for flags set by a result (test, and/or/xor, add, inc, dec...): the result compared
    /// with zero. Carry and overflow are clear after the logical instructions, which decides the
    /// unsigned and signed orderings against zero; neg sets the carry when the value is not zero.
    /// </summary>
    private void EmitResultCheck(int consumer, object value, bool logical, bool negation)
    {
        var condition = ConsumerCondition(consumer);
        OpCode? opCode = condition switch
        {
            // neg sets the carry exactly when its operand, and so its result, is not zero.
            ConditionCode.b when negation => OpCode.CheckNotEqual,
            ConditionCode.ae when negation => OpCode.CheckEqual,
            ConditionCode.e => OpCode.CheckEqual,
            ConditionCode.ne => OpCode.CheckNotEqual,
            ConditionCode.s or ConditionCode.l => OpCode.CheckLess,
            ConditionCode.ns or ConditionCode.ge => OpCode.CheckGreaterOrEqual,
            ConditionCode.le => OpCode.CheckLessOrEqual,
            ConditionCode.g => OpCode.CheckGreater,
            ConditionCode.a when logical => OpCode.CheckNotEqual,
            ConditionCode.be when logical => OpCode.CheckEqual,
            _ => null,
        };

        if (logical && condition is ConditionCode.b or ConditionCode.ae or ConditionCode.o or ConditionCode.no)
        {
            _conditions[consumer] = new Condition(null, condition is ConditionCode.ae or ConditionCode.no);
            return;
        }

        if (opCode is not { } found)
            return;

        var flag = FlagRegister(consumer);
        Emit(found, flag, value, 0UL);
        _conditions[consumer] = new Condition(flag, null);
    }

    /// <summary>A Check for the carry of bt: the tested bit, already isolated in <paramref name="bit"/>.</summary>
    private void EmitBitCheck(int consumer, object bit)
    {
        var condition = ConsumerCondition(consumer);
        if (condition is not (ConditionCode.b or ConditionCode.ae))
            return;
        var flag = FlagRegister(consumer);
        Emit(condition == ConditionCode.b ? OpCode.CheckNotEqual : OpCode.CheckEqual, flag, bit, 0UL);
        _conditions[consumer] = new Condition(flag, null);
    }

    private IsilRegister FlagRegister(int consumer) => Reg($"flag_{_body[consumer].IP:X}");

    /// <summary>
    /// Lifts a jcc, setcc or cmovcc from the condition its flag setter recorded for it.
    /// </summary>
    private void LiftFlagConsumer(int index)
    {
        if (!_conditions.TryGetValue(index, out var condition))
        {
            Emit(OpCode.NotImplemented, $"{_native} at 0x{_native.IP:X} reads flags no straight-line instruction sets");
            return;
        }

        if (_native.IsJccShortOrNear)
        {
            if (condition.Flag is { } flag)
            {
                var jump = Emit(OpCode.ConditionalJump, _native.NearBranchTarget, flag);
                if (!IsInBody(_native.NearBranchTarget))
                    _outwardBranches.Add((jump, _native));
            }
            else if (condition.Constant == true)
            {
                var jump = Emit(OpCode.Jump, _native.NearBranchTarget);
                if (!IsInBody(_native.NearBranchTarget))
                    _outwardBranches.Add((jump, _native));
            }
            else
                Emit(OpCode.Nop);
            return;
        }

        if (_native.Mnemonic == Mnemonic.Adc)
        {
            // adc: the sum and the carry, as 0 or 1 of the operation's width.
            var sum = Operand(0);
            Emit(OpCode.Add, sum, sum, Operand(1));
            if (condition.Flag is { } carried)
            {
                var carry = Temporary("carry");
                // The carry is a 0 or 1 of the sum's width; a carried sum is unsigned (the typing gives the add's operands that).
                var types = _context.AppContext.SystemTypes;
                Emit(OpCode.Move, carry, carried).NumericConversion = (Size(0) == 8 ? types.SystemUInt64Type : types.SystemUInt32Type, types.SystemByteType);
                Emit(OpCode.Add, sum, sum, carry);
            }
            else if (condition.Constant == true)
                Emit(OpCode.Add, sum, sum, 1UL);
            return;
        }

        if (IsCarryMask(_native))
        {
            var mask = Operand(0);
            if (condition.Flag is { } carry)
            {
                Emit(OpCode.Move, mask, carry);
                Emit(OpCode.Negate, mask, mask);
            }
            else
                Emit(OpCode.Move, mask, condition.Constant == true ? ulong.MaxValue : 0UL);
            return;
        }

        if (IsSetcc(_native))
        {
            var destination = _native.Op0Kind == OpKind.Memory ? Memory(1) : Operand(0);
            Emit(OpCode.Move, destination, condition.Flag is { } flag ? flag : condition.Constant == true ? 1UL : 0UL);
            return;
        }

        // cmovcc: the recorded condition is the negated one, which skips the move.
        if (condition.Flag is { } skip)
        {
            Emit(OpCode.ConditionalJump, _native.NextIP, skip);
            Emit(OpCode.Move, Operand(0), Operand(1));
        }
        else if (condition.Constant == false)
            Emit(OpCode.Move, Operand(0), Operand(1));
        else
            Emit(OpCode.Nop);
    }

    #endregion

    /// <summary>
    /// Tells the vector-lane model which registers and memory the instruction wrote.
    /// </summary>
    private void NoteWrites()
    {
        if (_native.IsInvalid)
            return;

        var info = _information.GetInfo(_native);
        foreach (var used in info.GetUsedRegisters())
            if (used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                _lanes.NoteRegisterWrite(X86Utils.GetRegisterName(used.Register));
        if (info.GetUsedMemory().Any(memory => memory.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite))
            _lanes.NoteMemoryWrite();
    }
}
