/*
 * Recognises a short native stub that reads an object's header through RCX, derives a type address
 * from it and tail-jumps to a reflection routine. It does this by tracking an abstract value for
 * each volatile register across the stub. HeaderAddress reuses the same header-read test to find
 * the load that feeds a given type-address instruction.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis
{
    internal static class NativeObjectTypeProof
    {
        /// <summary>
        /// Abstract register contents: the incoming object, the class pointer read from its header
        /// and the address derived from that class; anything else is Unknown.
        /// </summary>
        private enum Value
        {
            Unknown,
            Object,
            Class,
            TypeAddress
        }

        internal static bool Match(IReadOnlyList<Instruction> code, long offset, System.Func<ulong, bool> reflection)
        {
            // RCX holds the object on entry as the first argument.
            var values = new Dictionary<Register, Value> { [Register.RCX] = Value.Object };
            Value Get(Register r) => values.TryGetValue(r, out var v) ? v : Value.Unknown;
            ulong? expected = null;
            bool seenRead = false, complete = false;
            foreach (var n in code)
            {
                // Rows must be contiguous; a gap or reordering fails the match.
                if (expected.HasValue && n.IP != expected.Value)
                    return false;
                expected = n.NextIP;
                if (n.IsInvalid || n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None)
                    return false;
                if (n.Mnemonic == Mnemonic.Nop)
                    continue;
                // Once the tail jump is seen, only nops and ret may follow it.
                if (complete && n.Mnemonic == Mnemonic.Ret)
                    continue;
                if (complete)
                    return false;
                // Completion requires an earlier header read and the type address in RCX at an
                // unconditional jump to an address that reflection accepts.
                if (n.FlowControl == FlowControl.UnconditionalBranch && n.Op0Kind == OpKind.NearBranch64 && reflection(n.NearBranchTarget) && seenRead && Get(Register.RCX) == Value.TypeAddress)
                {
                    complete = true;
                    continue;
                }
                // Every other row must write a caller-saved register, or the match fails.
                if (n.Op0Kind != OpKind.Register || !Volatile(n.Op0Register))
                    return false;
                // Only one header read is accepted, and only when its base holds the object.
                if (IsHeaderRead(n) && !seenRead && Get(n.MemoryBase) == Value.Object)
                {
                    values[n.Op0Register] = Value.Class;
                    seenRead = true;
                }
                else if (n.Mnemonic == Mnemonic.Mov && n.Op1Kind == OpKind.Register && n.Op1Register.GetSize() == 8)
                    values[n.Op0Register] = Get(n.Op1Register);
                else if (NativeTypeHandleConversionProof.IsWideTypeAddress(n, offset) && Get(n.Mnemonic == Mnemonic.Add ? n.Op0Register : n.MemoryBase) == Value.Class)
                    values[n.Op0Register] = Value.TypeAddress;
                else
                    return false;
            }
            return complete;
        }

        /// <summary>
        /// A qword mov from [base] with no index and no displacement, where the base is a 64-bit
        /// register other than RSP or RIP.
        /// </summary>
        internal static bool IsHeaderRead(Instruction n)
            => !n.IsInvalid && !n.HasLockPrefix && !n.HasRepPrefix && !n.HasRepnePrefix && n.SegmentPrefix == Register.None && n.Code == Code.Mov_r64_rm64 && n.Op0Kind == OpKind.Register && n.Op0Register.GetSize() == 8 && n.Op1Kind == OpKind.Memory && n.MemorySize.GetSize() == 8 && n.MemoryBase.GetSize() == 8 && n.MemoryBase != Register.RSP && n.MemoryBase != Register.RIP && n.MemoryIndex == Register.None && n.MemoryDisplacement64 == 0;

        /// <summary>
        /// Returns the IP of the header read that loads the handle register used at add: the row at
        /// load when that is given, otherwise the row ending exactly at add. A missing row gives a
        /// default instruction, which fails IsHeaderRead.
        /// </summary>
        internal static ulong? HeaderAddress(IReadOnlyDictionary<ulong, Instruction> native, ulong add, ulong? load)
        {
            if (!native.TryGetValue(add, out var n))
                return null;
            var handle = n.Mnemonic == Mnemonic.Add ? n.Op0Register : n.MemoryBase;
            var read = load.HasValue ? (native.TryGetValue(load.Value, out var loaded) ? loaded : default) : native.Values.FirstOrDefault(t => t.NextIP == n.IP);
            return IsHeaderRead(read) && read.Op0Register == handle ? read.IP : null;
        }

        /// <summary>
        /// RAX, RCX, RDX and R8 to R11 are the caller-saved registers of the Windows x64 calling
        /// convention.
        /// </summary>
        private static bool Volatile(Register r)
            => r is Register.RAX or Register.RCX or Register.RDX or Register.R8 or Register.R9 or Register.R10 or Register.R11;
    }
}
