/*
 * Symbolically runs an x64 wrapper to show that it loads a cached pointer from a fixed slot, tests
 * it and tail-jumps to it. At the jump, RCX, the stack and the callee-saved registers must be as
 * they were at entry. Proves walks the body twice: once with the cache already filled, and once
 * through the resolver path. Registers hold symbolic labels, and pushed slots are tracked by their
 * offset below the entry stack pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Utils;

internal static class NativeIcallReceiverProof
{
    private static readonly Register[] Saved = [Register.RBX, Register.RBP, Register.RSI, Register.RDI, Register.R12, Register.R13, Register.R14, Register.R15];
    private static readonly Register[] Volatile = [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    internal static bool Proves(IReadOnlyList<Instruction> body,
        NativeIcallCacheProof.Site site)
    {
        return Path(body, site, false) && Path(body, site, true);
    }

    private static bool Path(IReadOnlyList<Instruction> body,
        NativeIcallCacheProof.Site site, bool cold)
    {
        var values = Saved.Concat(Volatile).ToDictionary(r => r, r => "entry:" + r);
        var spills = new Dictionary<long, string>();
        var sp = 0L;
        foreach (var instruction in body)
        {
            // Instructions between guard and join are never simulated; on the cold path the guard
            // stands in for their effect.
            if (instruction.IP > site.Guard && instruction.IP < site.Join) continue;
            if (instruction.IP == site.Guard)
            {
                if (!cold) continue;
                // sp is relative to entry, where rsp sits 8 bytes past a 16-byte boundary, so (sp
                // + 8) % 16 == 0 means the resolver call is aligned. The 32-byte home area above
                // sp must exist and hold no saved values. Example: sp = -40 passes, while sp = -32
                // fails alignment.
                if (sp > -32 || (sp + 8) % 16 != 0
                    || spills.Keys.Any(at => at >= sp && at < sp + 32))
                    return false;
                // The resolver may overwrite every volatile register and leaves the filled cache
                // in RAX.
                foreach (var register in Volatile) values[register] = "resolver-clobber:" + register;
                values[Register.RAX] = "cache";
                continue;
            }
            if (instruction.IP == site.Call)
            {
                // The site must be a jmp through a register holding the cache, with RCX unchanged,
                // sp back at entry and each callee-saved register restored.
                return instruction.Mnemonic == Mnemonic.Jmp
                    && instruction.Op0Kind == OpKind.Register
                    && values.TryGetValue(instruction.Op0Register, out var resolver)
                    && resolver == "cache"
                    && values[Register.RCX] == "entry:RCX"
                    && sp == 0
                    && Saved.All(r => values[r] == "entry:" + r);
            }
            if (instruction.Mnemonic == Mnemonic.Nop) continue;
            if ((instruction.Mnemonic == Mnemonic.Sub || instruction.Mnemonic == Mnemonic.Add)
                && instruction.Op0Kind == OpKind.Register
                && instruction.Op0Register == Register.RSP
                && instruction.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64)
            {
                var delta = (long)instruction.GetImmediate(1);
                // Example: sub rsp, 0x28 moves sp from 0 to -40. A negative or non-multiple-of-8
                // step, or any move above entry, fails.
                if (delta < 0 || delta % 8 != 0) return false;
                var next = sp + (instruction.Mnemonic == Mnemonic.Sub ? -delta : delta);
                // Growing the frame over saved slots fails, and shrinking it drops the saved
                // values in the released range.
                if (next > 0 || (next < sp && spills.Keys.Any(at => at >= next && at < sp))) return false;
                if (next > sp)
                    foreach (var at in spills.Keys.Where(at => at >= sp && at < next).ToArray())
                        spills.Remove(at);
                sp = next;
                continue;
            }
            if (instruction.Mnemonic == Mnemonic.Push && instruction.Op0Kind == OpKind.Register
                && Iced.Intel.RegisterExtensions.GetSize(instruction.Op0Register) == 8
                && values.TryGetValue(instruction.Op0Register, out var pushed))
            {
                sp -= 8;
                spills[sp] = pushed;
                continue;
            }
            // A pop is modelled only when a saved value sits exactly at sp; otherwise it falls
            // through and fails.
            if (instruction.Mnemonic == Mnemonic.Pop && instruction.Op0Kind == OpKind.Register
                && values.ContainsKey(instruction.Op0Register)
                && spills.TryGetValue(sp, out var popped))
            {
                values[instruction.Op0Register] = popped;
                spills.Remove(sp);
                sp += 8;
                continue;
            }
            if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register
                && Iced.Intel.RegisterExtensions.GetSize(instruction.Op0Register) == 8
                && values.ContainsKey(instruction.Op0Register))
            {
                // Only register-to-register copies and qword loads from the cache slot are
                // modelled; any other mov falls through and fails.
                if (instruction.Op1Kind == OpKind.Register && values.TryGetValue(instruction.Op1Register, out var source))
                {
                    values[instruction.Op0Register] = source;
                    continue;
                }
                if (instruction.Op1Kind == OpKind.Memory && instruction.IsIPRelativeMemoryOperand
                    && instruction.IPRelativeMemoryAddress == site.Slot
                    && instruction.MemorySize == MemorySize.UInt64)
                {
                    values[instruction.Op0Register] = "cache";
                    continue;
                }
            }
            // The only other instruction allowed is a self-test of a register holding the cache.
            if (instruction.Mnemonic != Mnemonic.Test || instruction.Op0Kind != OpKind.Register
                                                      || instruction.Op1Kind != OpKind.Register
                                                      || instruction.Op0Register != instruction.Op1Register
                                                      || !values.TryGetValue(instruction.Op0Register, out var tested)
                                                      || tested != "cache")
                return false;
        }
        return false;
    }
}
