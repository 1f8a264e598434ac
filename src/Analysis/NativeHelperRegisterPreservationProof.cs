/*
 * Decides, once per binary and address, whether x64 code behaves as a frameless leaf that leaves
 * the caller's nonvolatile state intact. Matches rejects 32-bit binaries and a zero address, then
 * defers to Prove. Prove decodes file bytes along every reachable path and fails on any write to a
 * nonvolatile register or rsp, any stack instruction or rsp-based store, or any transfer other
 * than a return, a conditional branch, or a direct jump.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Proves that a native helper without unwind data preserves the caller's state as the Windows x64 convention requires
/// of a leaf: it never moves rsp, never writes a nonvolatile register (rbx, rbp, rdi, rsi, r12-r15, xmm6-xmm15) and
/// never stores to the stack, and every path ends in a return or in a jump to a function start.
/// </summary>
internal static class NativeHelperRegisterPreservationProof
{
    /// <summary>
    /// Caps distinct decoded instructions; with 15 bytes as the longest x86 instruction, it also
    /// sizes the byte window.
    /// </summary>
    private const int MaxInstructions = 256;

    /// <summary>
    /// The binary is a weak key, so its cache can be collected with it; false verdicts are cached
    /// like true ones.
    /// </summary>
    private static readonly ConditionalWeakTable<Il2CppBinary, ConcurrentDictionary<ulong, bool>> Cache = new();

    internal static bool Matches(MethodAnalysisContext method, ulong address)
    {
        var binary = method.AppContext.Binary;
        if (binary.is32Bit || address == 0)
            return false;
        return Cache.GetValue(binary, static _ => new()).GetOrAdd(address, at => Prove(binary, at));
    }

    private static bool Prove(Il2CppBinary binary, ulong address)
    {
        if (!binary.IsFileBackedData(address, 16) || !binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0)
            return false;

        var bytes = binary.GetRawBinaryArray();
        // The window is clipped to the file image, e.g. raw 0x1000 in a 0x1100-byte file gives 256
        // bytes rather than 3840.
        var length = (int)Math.Min(MaxInstructions * 15L, bytes.Length - raw);
        var reader = new ByteArrayCodeReader(bytes, (int)raw, length);
        var decoder = Decoder.Create(64, reader, address);
        var code = new Dictionary<ulong, Instruction>();
        var pending = new Stack<ulong>();
        pending.Push(address);
        var info = new InstructionInfoFactory();

        while (pending.Count > 0)
        {
            var at = pending.Pop();
            // One path runs straight on until it meets an instruction already decoded, whose
            // successors are checked on that earlier path.
            while (!code.ContainsKey(at))
            {
                // Targets outside the window, including any before the entry, fail rather than
                // being read from elsewhere.
                if (code.Count >= MaxInstructions || at < address || at - address >= (ulong)length)
                    return false;

                decoder.IP = at;
                reader.Position = (int)(at - address);
                decoder.Decode(out var instruction);
                if (instruction.IsInvalid)
                    return false;
                code[at] = instruction;

                foreach (var used in info.GetInfo(instruction).GetUsedRegisters())
                {
                    // Only writes matter; reading rbx or xmm6 is allowed.
                    if (used.Access is OpAccess.Read or OpAccess.CondRead or OpAccess.None or OpAccess.NoMemAccess)
                        continue;
                    if (IsNonvolatile(used.Register.GetFullRegister()))
                        return false;
                }

                if (instruction.IsStackInstruction)
                    return false;
                // Any non-read access through an rsp-based address would touch caller-owned stack,
                // such as the return address.
                foreach (var memory in info.GetInfo(instruction).GetUsedMemory())
                    if (memory.Base.GetFullRegister() == Register.RSP && memory.Access is not (OpAccess.Read or OpAccess.NoMemAccess))
                        return false;

                switch (instruction.FlowControl)
                {
                    case FlowControl.Return:
                        goto nextPath;
                    case FlowControl.UnconditionalBranch when instruction.Op0Kind is OpKind.NearBranch64:
                        var target = instruction.NearBranchTarget;
                        // An in-window jump that is not another function's entry is treated as
                        // part of this body and followed.
                        if (target >= address && target - address < (ulong)length && !IsFunctionStart(binary, target))
                        {
                            at = target;
                            continue;
                        }

                        // A jump to a function start is a tail call and ends this path; any other
                        // target fails.
                        if (IsFunctionStart(binary, target))
                            goto nextPath;
                        return false;
                    case FlowControl.ConditionalBranch:
                        pending.Push(instruction.NearBranchTarget);
                        break;
                    case FlowControl.Next:
                        break;
                    default:
                        return false;
                }

                at = instruction.NextIP;
            }

            nextPath: ;
        }

        return code.Count > 0;
    }

    private static bool IsFunctionStart(Il2CppBinary binary, ulong address)
        => NativeUnwindFunctionOwnership.TryGetRange(binary, address, out var start, out _, false) && start == address;

    /// <summary>
    /// rsp is listed so a direct write to the stack pointer fails; the YMM and ZMM ranges catch
    /// xmm6-xmm15 under the wider names GetFullRegister can return.
    /// </summary>
    private static bool IsNonvolatile(Register register) => register is Register.RBX or Register.RBP or Register.RDI
        or Register.RSI or Register.RSP or Register.R12 or Register.R13 or Register.R14 or Register.R15
        || register >= Register.XMM6 && register <= Register.XMM15 || register >= Register.YMM6 && register <= Register.YMM15
        || register >= Register.ZMM6 && register <= Register.ZMM15;
}
