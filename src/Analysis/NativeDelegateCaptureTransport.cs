/*
 * Follows the owner of a captured register back through plain pointer copies in the ISIL
 * definitions, until it reaches either the rax result of a native call or the incoming rcx of a
 * void instance method. From that point it runs a native proof up to the allocation. The decoded
 * bytes of each method are cached together with a memo of proof results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.BinaryStructures;
using Instruction = Iced.Intel.Instruction;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using Register = Iced.Intel.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeDelegateCaptureTransport
{
    internal static bool Prove(MethodAnalysisContext method, LocalVariable owner, IsilInstruction allocation,
        Register captured, IReadOnlyDictionary<LocalVariable, IsilInstruction> definitions)
    {
        // Bodies are cached per method context and native address. An unreadable method caches an
        // empty body, so every later query on it returns false here.
        var body = Bodies.GetValue(method, _ => new()).GetOrAdd(method.UnderlyingPointer, _ => Read(method));
        if (body.Code.Length == 0) return false;

        var (start, end, code) = (body.Start, body.End, body.Native);
        var seen = new HashSet<LocalVariable>();
        Register expected;
        ulong stash;
        var enterThunk = false;
        // The seen set stops a copy cycle such as a = b, b = a. A move that the native code does
        // not show as a full pointer copy ends the proof, since the value may have been narrowed.
        while (seen.Add(owner) && definitions.TryGetValue(owner, out var def) && def.OpCode is OpCode.Move)
        {
            if (def.NumericConversion == null && def.WidthExtension == null &&
                def.Operands is [LocalVariable target, LocalVariable source] &&
                code.TryGetValue(def.Address, out var copy) &&
                NativeDelegatePointerTransfers.FullPointerMove(copy, target.Register.Name, source))
            {
                owner = source;
                continue;
            }
            return false;
        }
        // Any definition left after the walk must be a native call read from rax. A cycle leaves a
        // move here, and a move fails this check.
        if (definitions.TryGetValue(owner, out var producer))
        {
            if (producer.OpCode != OpCode.Call || !code.TryGetValue(producer.Address, out var create) ||
                create.FlowControl != FlowControl.Call || owner.Register.Name != "rax")
                return false;
            stash = producer.Address;
            expected = Register.RAX;
        }
        else if (owner.IsThis && !method.IsStatic && owner.Register.Name == "rcx" &&
            method.ReturnType.Type == Il2CppTypeEnum.IL2CPP_TYPE_VOID)
        {
            stash = start;
            expected = Register.RCX;
            enterThunk = true;
        }
        else
        {
            return false;
        }
        // The memo key holds every input of the native proof. A true result also needs closed
        // direct entries over the whole byte range.
        return body.Results.GetOrAdd((stash, expected, allocation.Address, captured, enterThunk), _ =>
            Prove(body.Code, stash, expected, allocation.Address, captured, enterThunk) &&
            NativeExceptionalEntryProof.HasClosedDirectEntries(
                method.AppContext.Binary, start, (int)(end - start)));
    }

    /// <summary>
    /// Only a range from the unwind data that begins exactly at the method pointer, fits in an int,
    /// is file-backed and decodes end to end with no invalid instruction gives a real body.
    /// </summary>
    private static Body Read(MethodAnalysisContext method)
    {
        static Body invalid() => new(0, 0, Array.Empty<Instruction>());
        var binary = method.AppContext.Binary;
        if (!NativeUnwindFunctionOwnership.TryGetRange(
                binary, method.UnderlyingPointer, out var start, out var end, true) ||
            start != method.UnderlyingPointer || end <= start || end - start > int.MaxValue ||
            !binary.IsFileBackedData(start, (int)(end - start)) ||
            !binary.TryMapVirtualAddressToRaw(start, out var offset))
            return invalid();
        var code = new byte[(int)(end - start)];
        var data = binary.GetRawBinaryArray();
        Array.Copy(data, offset, code, 0, code.Length);
        var rows = X86Utils.Disassemble(code, start, false).ToArray();
        if (rows.Length == 0 || rows[0].IP != start || rows[^1].NextIP != end ||
            rows.Any(row => row.IsInvalid)) return invalid();
        return new(start, end, rows);
    }
    private sealed class Body(ulong start, ulong end, Instruction[] code)
    {
        internal readonly ulong Start = start, End = end;
        internal readonly Instruction[] Code = code;
        internal readonly Dictionary<ulong, Instruction> Native = code.ToDictionary(r => r.IP);
        internal readonly ConcurrentDictionary<(ulong, Register, ulong, Register, bool), bool> Results = new();
    }
    /// <summary>
    /// Weakly keyed, so cached bodies are released along with their method context.
    /// </summary>
    private static readonly ConditionalWeakTable<MethodAnalysisContext, ConcurrentDictionary<ulong, Body>> Bodies = new();
}
