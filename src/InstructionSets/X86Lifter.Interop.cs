/*
 * The lifter's interop and memory-model rows: inlined P/Invoke and internal-call sites (the cached
 * resolution skipped, the call through the pointer made a call of the method), the locked
 * compare-exchange, the store that the GC's
 * field write barrier (il2cpp_gc_wbarrier_set_field) performs, and a reference store through an
 * element address that a lea computed just before (the address the card-marking barrier is then
 * called with), spelled as the element access it is.
 */
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using MemoryOperand = Cpp2IL.Core.ISIL.MemoryOperand;
using NativeInstruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.InstructionSets;

internal sealed partial class X86Lifter
{
    private ulong? _setFieldBarrier;
    private NativeInlinedPInvoke.Sites? _imports;
    private readonly Dictionary<ulong, ulong> _importGuards = [];
    private readonly Dictionary<ulong, MethodAnalysisContext> _importCalls = [];
    private readonly HashSet<ulong> _icallTargets = [];
    private readonly Dictionary<ulong, NativeIcallOutRefReturns.Contract> _outRefCalls = [];
    private int _index = -1;
    private readonly Dictionary<ulong, MemoryOperand> _keptLeas = [];

    /// <summary>The rows of this file for the instruction at <paramref name="index"/>; false when it is none of theirs.</summary>
    private bool LiftInterop(int index)
    {
        _index = index;
        if (_importGuards.TryGetValue(_native.IP, out var join))
        {
            // The cache slot's test: the resolved pointer stands, the resolution is not the method's.
            Emit(OpCode.Jump, join);
            return true;
        }
        if (_importCalls.TryGetValue(_native.IP, out var import))
        {
            LiftImportCall(import);
            return true;
        }
        return _native.Mnemonic switch
        {
            Mnemonic.Cmpxchg => LiftCompareExchange(index),
            Mnemonic.Mov => LiftElementAddressStore(index),
            Mnemonic.Lea => KeepLeaOperands(index),
            _ => false,
        };
    }

    /// <summary>
    /// The inlined P/Invoke and internal-call sites (the wrapper's cached-pointer resolution copied into this body):
    /// each guard on the cache slot, and each call through the resolved pointer with the method it calls.
    /// </summary>
    private void FindInlinedImports()
    {
        if (_context.AppContext.Binary is not LibCpp2IL.PE.PE)
            return;
        _imports = NativeInlinedPInvoke.Find(_context, _body, NativeInlinedPInvoke.BranchTargets(_body));
        // A site whose arrays the runtime marshals is left unbound: its copy-back (NativeArrayMarshalProof.Summary) is
        // not lowered here.
        foreach (var (call, target) in _imports?.Calls ?? [])
        {
            var guards = _imports!.Guards.Where(pair => pair.Value <= call && !_imports.Calls.Keys.Any(other => other < call && other >= pair.Value)).ToList();
            if (_imports.MarshalledArrays.ContainsKey(call) || !Callable(target))
                continue;
            foreach (var (guard, join) in guards)
                _importGuards[guard] = join;
            _importCalls[call] = target;
        }

        // Internal calls: a site binds where the argument replay allows its result; the input contracts and the
        // receiver bounds are recorded for the passes that read them.
        if (NativeInlinedIcall.Find(_context, _body) is not { } icalls)
            return;
        foreach (var (call, target) in icalls.Calls)
        {
            var guards = icalls.Guards.Where(pair => pair.Value <= call && !icalls.Calls.Keys.Any(other => other < call && other >= pair.Value)).ToList();
            // A primitive in rax or xmm0 binds as a reference does; another value type where the replay allows it; a void
            // call or a getter filling a buffer returns none.
            var outRef = icalls.OutRefReturns?.ContainsKey(call) == true;
            if (!Callable(target) || !target.IsVoid && !outRef && !NativeInlinedIcall.IsScalar(target.ReturnType.Type)
                && !NativeEmbeddedArgumentReplay.CanBind(_context, target.ReturnType))
                continue;
            foreach (var (guard, join) in guards)
                _importGuards[guard] = join;
            _importCalls[call] = target;
            _icallTargets.Add(call);
            if (outRef)
                _outRefCalls[call] = icalls.OutRefReturns![call];
            NativeIcallReceiverBounds.Record(_context, target);
            if (icalls.InputArguments?.TryGetValue(call, out var contract) == true)
                NativeIcallInputArguments.Record(_context, call, contract, icalls.Guards);
        }
    }

    /// <summary>A guard's fall-through (the resolution up to the join) is reached only from the guard, which now jumps.</summary>
    private void CloseImportGuards()
    {
        foreach (var (guard, join) in _importGuards)
        {
            var from = _body.FindIndex(row => row.IP == guard);
            for (var i = from + 1; from >= 0 && i < _body.Count && _body[i].IP < join; i++)
                _reachable.Remove(i);
        }
    }

    /// <summary>A method whose body is its own: a call of its address names it.</summary>
    private bool Callable(MethodAnalysisContext method)
        => method.UnderlyingPointer != 0 && _context.AppContext.MethodsByAddress.TryGetValue(method.UnderlyingPointer, out var methods)
           && methods is [var only] && ReferenceEquals(only, method);

    /// <summary>The call through the resolved pointer: a call of the import (the extern method) with its arguments.</summary>
    private void LiftImportCall(MethodAnalysisContext import)
    {
        var tail = _native.FlowControl == FlowControl.IndirectBranch;
        var first = _rows.Count;
        if (_outRefCalls.TryGetValue(_native.IP, out var output))
        {
            // The icall's output pointer is the getter's hidden buffer, which comes first (then the receiver).
            var arguments = output.NativeArguments.Select(argument => (object)Reg(argument.Register)).ToList();
            arguments.Insert(0, Reg(output.NativeOutput));
            Emit(OpCode.Call, [import, Reg("rax"), ..arguments]);
            NativeIcallOutRefReturns.Normalize(_context, _rows[first]);
            if (tail)
                EmitReturn();
        }
        else
            LiftDirectCall(import.UnderlyingPointer, tail);
        var call = _rows[first];
        call.InlinedImport = true;
        if (_imports != null && _imports.FrameArguments.TryGetValue(_native.IP, out var frames))
            call.ImportFrameArguments = frames;
        if (_icallTargets.Contains(_native.IP))
            NativeEmbeddedArgumentReplay.Bound(_context, call, import);
        if (!tail)
            _lanes.ForgetCallClobbered();
    }

    /// <summary>
    /// lock cmpxchg [m], r: rax receives the old value of [m], which takes r when it equalled rax; the flags tell
    /// whether it did. Lifted as the exchange call with the expected value kept aside, and a Check per consumer.
    /// </summary>
    private bool LiftCompareExchange(int index)
    {
        if (!_native.HasLockPrefix || IsRegister(0) || !IsRegister(1) || Size(1) is not (4 or 8))
            return false;
        var expected = Temporary("expected");
        Emit(OpCode.Move, expected, Reg("rax"));
        Emit(OpCode.Call, new NativeCompareExchangeRecovery.Call(Size(1)), Reg("rax"), Memory(Size(1)), Operand(1), expected);
        foreach (var consumer in _consumers.GetValueOrDefault(index) ?? [])
            EmitCheck(consumer, Reg("rax"), expected, null);
        return true;
    }

    /// <summary>
    /// A pointer-sized store through a register that a lea in the same straight line set to an element address
    /// ([base+index*scale+disp]): the store addresses that element.
    /// </summary>
    private bool LiftElementAddressStore(int index)
    {
        if (_native.Op0Kind != OpKind.Memory || _native.MemoryIndex != Register.None || _native.MemoryDisplacement64 != 0
            || _native.SegmentPrefix != Register.None || Size(0) != 8 || !IsRegister(1)
            || LeaAddress(index, _native.MemoryBase, 8) is not { Index: not null } element)
            return false;
        Emit(OpCode.Move, element, Operand(1));
        return true;
    }

    /// <summary>
    /// il2cpp_gc_wbarrier_set_field(obj, target, value) stores value at target (then marks it for the collector):
    /// lifted as that store, through the lea'd address where there is one.
    /// </summary>
    private bool LiftSetFieldBarrier(ulong target, bool tail)
    {
        if (!IsSetFieldBarrier(target))
            return false;
        var index = _index >= 0 && _body[_index].IP == _native.IP ? _index : -1;
        var destination = (index < 0 ? null : LeaAddress(index, Register.RDX, 8)) ?? new MemoryOperand(Reg("rdx"), null, 0, 0, 8);
        Emit(OpCode.Move, destination, Reg("r8"));
        if (tail)
            EmitReturn();
        return true;
    }

    private bool IsSetFieldBarrier(ulong target)
    {
        _setFieldBarrier ??= SetFieldBarrierAddress();
        return _setFieldBarrier != 0 && (target == _setFieldBarrier || FollowJump(target) == _setFieldBarrier);
    }

    private ulong SetFieldBarrierAddress()
    {
        var export = _context.AppContext.Binary.GetExportedFunctions().FirstOrDefault(e => e.Key == "il2cpp_gc_wbarrier_set_field").Value;
        return export == 0 ? 0 : FollowJump(export);
    }

    /// <summary>The target of the direct jmp at the address (an export's thunk), else the address.</summary>
    private ulong FollowJump(ulong address)
    {
        var binary = _context.AppContext.Binary;
        if (!binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0 || raw + 16 > binary.RawLength)
            return address;
        var bytes = Enumerable.Range(0, 16).Select(i => binary.GetByteAtRawAddress((ulong)raw + (ulong)i)).ToArray();
        var decoder = Decoder.Create(64, bytes, address);
        var instruction = decoder.Decode();
        return instruction.Mnemonic == Mnemonic.Jmp && instruction.Op0Kind == OpKind.NearBranch64 ? instruction.NearBranchTarget : address;
    }

    /// <summary>
    /// At a lea whose 64-bit result is then, in the same straight line, the address of a pointer-sized register store
    /// or the target of il2cpp_gc_wbarrier_set_field: its base and index are kept aside first, so that the store can
    /// name the element or field it writes (the lea or the barrier's arguments may overwrite them). Lifts nothing.
    /// </summary>
    private bool KeepLeaOperands(int index)
    {
        if (_native.IsIPRelativeMemoryOperand || _native.MemoryBase is Register.None or Register.RSP or Register.RBP
            || !IsRegister(0) || _native.Op0Register.GetSize() != 8)
            return false;
        var destination = _native.Op0Register;
        for (var i = index + 1; i < _body.Count && !_entries.ContainsKey(_body[i].IP); i++)
        {
            var row = _body[i];
            var store = row is { Mnemonic: Mnemonic.Mov, Op0Kind: OpKind.Memory, MemoryIndex: Register.None, MemoryDisplacement64: 0, Op1Kind: OpKind.Register }
                        && row.MemoryBase == destination && row.MemorySize.GetSize() == 8;
            var barrier = row.Mnemonic == Mnemonic.Call && row.Op0Kind == OpKind.NearBranch64 && destination == Register.RDX && IsSetFieldBarrier(row.NearBranchTarget);
            if (store || barrier)
            {
                // Operands still standing at the store need no copy.
                var overwritten = Enumerable.Range(index, i - index + 1).Any(j => Writes(_body[j], _native.MemoryBase)
                    || _native.MemoryIndex != Register.None && Writes(_body[j], _native.MemoryIndex));
                if (!overwritten)
                {
                    _keptLeas[_native.IP] = new MemoryOperand(Reg(_native.MemoryBase), _native.MemoryIndex == Register.None ? null : Reg(_native.MemoryIndex),
                        (long)_native.MemoryDisplacement64, _native.MemoryIndex == Register.None ? 0 : _native.MemoryIndexScale, 8);
                    return false;
                }
                var kept = Temporary("leabase");
                Emit(OpCode.Move, kept, Reg(_native.MemoryBase));
                object? keptIndex = null;
                if (_native.MemoryIndex != Register.None)
                    Emit(OpCode.Move, keptIndex = Temporary("leaindex"), Reg(_native.MemoryIndex));
                _keptLeas[_native.IP] = new MemoryOperand(kept, keptIndex, (long)_native.MemoryDisplacement64, keptIndex == null ? 0 : _native.MemoryIndexScale, 8);
                return false;
            }
            if (row.FlowControl != FlowControl.Next || Writes(row, destination))
                return false;
        }
        return false;
    }

    /// <summary>
    /// The memory a register addresses before the instruction at <paramref name="index"/> when the last write of it
    /// in the same straight line was a lea whose operands were kept aside; null otherwise.
    /// </summary>
    private MemoryOperand? LeaAddress(int index, Register register, int size)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            var row = _body[i];
            if (row.FlowControl != FlowControl.Next || _entries.ContainsKey(_body[i + 1].IP))
                return null;
            if (Writes(row, register))
                return _keptLeas.TryGetValue(row.IP, out var kept) ? kept : null;
        }
        return null;
    }

    private bool Writes(NativeInstruction row, Register register)
        => _information.GetInfo(row).GetUsedRegisters().Any(used => used.Register.GetFullRegister() == register.GetFullRegister()
            && used.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite);
}
