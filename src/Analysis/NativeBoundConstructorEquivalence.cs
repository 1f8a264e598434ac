/*
 * Decides whether a specialized x64 instruction sequence behaves like a canonical one, where the
 * specialized code loads a value from an RIP-relative slot and the canonical code instead receives
 * that value in RDX. TryCompare walks the canonical (left) and specialized (right) sequences in
 * lockstep using a depth-first worklist of State records. Each State holds a left-to-right
 * register equality matrix, the left registers still holding the RDX value, which XMM registers
 * are unknown and which flags are defined. Register moves are absorbed on either side and the
 * capture load is bound once, while every other instruction pair must match field by field.
 * Success needs every explored path to pass and at least one to reach a return that keeps the
 * nonvolatile registers equal.
 */
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;

namespace Cpp2IL.Core.Analysis
{
    internal static class NativeBoundConstructorEquivalence
    {
        /// <summary>
        /// Inputs is a bitmask over GPR indices (RAX=0 through R15=15) whose left and right values
        /// must match at the call. IntegerResult makes RAX count as equal after the call.
        /// </summary>
        internal readonly record struct CallContract(ushort Inputs, bool IntegerResult);

        /// <summary>
        /// Returns true only when no explored path fails and some path returns. reason names the
        /// category of the last failing check, or is empty on success, and a null from contract
        /// rejects that call.
        /// </summary>
        internal static bool TryCompare(Instruction[] specialized, Instruction[] canonical, int binding,
            System.Func<ulong, CallContract?> contract, out string reason)
        {
            reason = "binding";
            // An out-of-range binding, an empty canonical array or any undecodable instruction
            // fails at once.
            if (binding < 0 || binding >= specialized.Length || canonical.Length == 0 ||
                specialized.Any(x => x.IsInvalid) || canonical.Any(x => x.IsInvalid)) return false;
            var capture = specialized[binding];
            var captured = capture.Op0Register;
            // The capture must be a plain 64-bit mov from RIP-relative memory into a
            // general-purpose register other than RSP, and Bit yields 0 for non-GPR registers.
            if (capture.Code != Code.Mov_r64_rm64 || capture.Op0Kind != OpKind.Register ||
                captured.GetSize() != 8 || Bit(captured) == 0 || captured == Register.RSP ||
                !capture.IsIPRelativeMemoryOperand || capture.MemorySize.GetSize() != 8 ||
                capture.HasLockPrefix || capture.HasRepPrefix || capture.HasRepnePrefix ||
                capture.SegmentPrefix != Register.None) return false;
            // Every instruction before the capture must fall through, so the capture is reached
            // only by straight-line execution.
            if (specialized.Take(binding).Any(x => x.FlowControl != FlowControl.Next)) return false;
            // No near branch may target anything from the first instruction through the capture
            // itself, so the capture cannot be re-entered.
            if (specialized.Any(x => x.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch &&
                x.Op0Kind == OpKind.NearBranch64 && x.NearBranchTarget >= specialized[0].IP && x.NearBranchTarget <= capture.IP)) return false;
            var left = canonical.Where(x => x.Mnemonic != Mnemonic.Nop).ToArray();
            var right = specialized.Where(x => x.Mnemonic != Mnemonic.Nop).ToArray();
            // Because the capture is not a nop, preCapture is its index in the filtered right
            // array.
            int preCapture = specialized.Take(binding).Count(x => x.Mnemonic != Mnemonic.Nop);
            if (left.Length == 0 || preCapture >= right.Length) return false;

            // Maps each IP, nops included, to the index of the next non-nop row, so a branch that
            // lands on a nop resolves to the following real instruction. For example, rows
            // nop@0x10 and add@0x11 both map to 0. A duplicate IP would make Add throw.
            Dictionary<ulong, int> At(Instruction[] rows)
            {
                var result = new Dictionary<ulong, int>();
                int index = 0;
                foreach (var row in rows)
                {
                    result.Add(row.IP, index);
                    if (row.Mnemonic != Mnemonic.Nop) index++;
                }
                return result;
            }
            var leftAt = At(canonical);
            var rightAt = At(specialized);
            // Each left register starts equal to the same-named right register, except RDX, which
            // equals nothing on the right.
            var initial = Identity();
            initial[Gpr(Register.RDX)] = 0;
            var worklist = new Stack<State>();
            // Method starts as Bit(RDX), which is 4 because RDX has index 2.
            worklist.Push(new State(0, 0, initial, Bit(Register.RDX), 0));
            // The state is keyed by string because the Equal array would compare by reference.
            var seen = new HashSet<string>();
            var leftInfo = new InstructionInfoFactory();
            var rightInfo = new InstructionInfoFactory();
            // The budget counts only states not seen before. Running out reports "flow".
            int budget = 8192;
            bool returned = false;
            while (worklist.Count != 0)
            {
                var current = worklist.Pop();
                ushort[] relation;
                // relation[i] having bit j set means left register i currently equals right
                // register j. GPRs must be the same width, other registers must be identical, and
                // an XMM register must not be marked unknown. None matches only None. Checks read
                // relation before this step's writes are applied.
                bool Same(Register a, Register b)
                {
                    if (a != Register.None || b != Register.None)
                    {
                        int ga = Gpr(a), gb = Gpr(b);
                        if (ga >= 0 && gb >= 0 && a.GetSize() == b.GetSize() && ((relation[ga] & (ushort)(1 << gb)) != 0)) return true;
                        if (Gpr(a) < 0 && Gpr(b) < 0 && a == b)
                        {
                            int xa = Xmm(a);
                            return xa < 0 || (current.UnknownXmm & (ushort)(1 << xa)) == 0;
                        }
                        return false;
                    }
                    return true;
                }
                string key = current.At + ":" + current.OtherAt + ":" + current.Method + ":" + current.UnknownXmm + ":" + current.Bound + ":" + current.Flags + ":" + string.Join(",", current.Equal);
                if (!seen.Add(key)) continue;
                // Running off the end of either array without returning counts as a flow failure.
                if (--budget < 0 || current.At >= left.Length || current.OtherAt >= right.Length)
                {
                    reason = "flow";
                    return false;
                }

                // The copy keeps pushed states from sharing one array.
                relation = (ushort[])current.Equal.Clone();
                Instruction a = left[current.At], b = right[current.OtherAt];
                // A left move copies the source row to the destination row and moves the method
                // bit with it, advancing only the left side. For example, mov rbx,rdx with
                // Method={RDX} gives Method={RDX,RBX}.
                if (Copy(a))
                {
                    relation[Gpr(a.Op0Register)] = relation[Gpr(a.Op1Register)];
                    int copied = (current.Method & ~Bit(a.Op0Register)) | ((current.Method & Bit(a.Op1Register)) == 0 ? 0 : Bit(a.Op0Register));
                    worklist.Push(current with { At = current.At + 1, Equal = relation, Method = (ushort)copied });
                    continue;
                }
                // On reaching the capture, the captured register's column is rewritten so it
                // equals exactly the left registers holding the method value. For example, with
                // Method={RDX,RBX} and captured RCX, rows RDX and RBX gain the RCX bit and all
                // other rows lose it.
                if (!current.Bound && current.OtherAt == preCapture)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        relation[i] = (ushort)((relation[i] & ~Bit(captured)) | ((current.Method & (1 << i)) == 0 ? 0 : Bit(captured)));
                    }
                    worklist.Push(current with { OtherAt = current.OtherAt + 1, Equal = relation, Bound = true });
                    continue;
                }
                // A right move gives every left row that equals the source the destination bit,
                // and drops the old destination bit everywhere else.
                if (Copy(b))
                {
                    for (int i = 0; i < 16; i++)
                        relation[i] = (ushort)((relation[i] & ~Bit(b.Op0Register)) | ((relation[i] & Bit(b.Op1Register)) == 0 ? 0 : Bit(b.Op0Register)));
                    worklist.Push(current with { OtherAt = current.OtherAt + 1, Equal = relation });
                    continue;
                }

                reason = "instruction";
                InstructionInfo leftRegisters = leftInfo.GetInfo(a), rightRegisters = rightInfo.GetInfo(b);
                // Flags read on the left must be known-defined. Since the initial set is None,
                // reading flags before a matched write fails.
                if (((int)a.RflagsRead & ~(int)current.Flags) != 0) { reason = "flags"; return false; }
                if (a.Code != b.Code || a.OpCount != b.OpCount || a.CodeSize != b.CodeSize ||
                    a.MemorySize != b.MemorySize || a.HasLockPrefix != b.HasLockPrefix ||
                    a.HasRepPrefix != b.HasRepPrefix || a.HasRepnePrefix != b.HasRepnePrefix ||
                    a.SegmentPrefix != b.SegmentPrefix || a.OpMask != b.OpMask ||
                    a.ZeroingMasking != b.ZeroingMasking || a.RoundingControl != b.RoundingControl ||
                    a.SuppressAllExceptions != b.SuppressAllExceptions ||
                    a.IsBroadcast != b.IsBroadcast) return false;
                // Only GPRs, XMM0–15, segment registers and RIP/EIP are modelled.
                if (a.IsSaveRestoreInstruction ||
                    leftRegisters.GetUsedRegisters().Any(r => !Supported(r.Register)) ||
                    rightRegisters.GetUsedRegisters().Any(r => !Supported(r.Register)))
                {
                    reason = "register-domain";
                    return false;
                }

                // The explicit full registers are recorded so the implicit pass skips them. writes
                // collects (left location, right origin) pairs.
                var leftRegs = new HashSet<Register>();
                var rightRegs = new HashSet<Register>();
                var writes = new List<(Register Location, Register Origin, OpAccess Access)>();
                int? leftTarget = null, rightTarget = null;
                for (int i = 0; i < a.OpCount; i++)
                {
                    var access = leftRegisters.GetOpAccess(i);
                    if (a.GetOpKind(i) != b.GetOpKind(i) || access != rightRegisters.GetOpAccess(i)) return false;
                    switch (a.GetOpKind(i))
                    {
                        case OpKind.Register:
                        {
                            Register lr = a.GetOpRegister(i), rr = b.GetOpRegister(i);
                            if (Reads(access) && !Same(lr, rr)) return false;
                            if (Writes(access))
                            {
                                // Writes below 32 bits keep the upper bits, and conditional writes
                                // may keep the old value, so in those cases the full registers
                                // must already be equal. A 32-bit write zero-extends and needs no
                                // such check.
                                if (lr.GetSize() != rr.GetSize() || Gpr(lr) >= 0 != Gpr(rr) >= 0 || (Gpr(lr) < 0 && lr != rr) || (Gpr(lr) >= 0 && Gpr(rr) < 0) ||
                                    (lr.GetSize() < 4 || access is OpAccess.ReadCondWrite or OpAccess.CondWrite) && !Same(lr.GetFullRegister(), rr.GetFullRegister())) return false;
                                writes.Add((lr, rr, access));
                            }
                            leftRegs.Add(lr.GetFullRegister()); rightRegs.Add(rr.GetFullRegister());
                            break;
                        }
                        case OpKind.Memory:
                            if (a.IsIPRelativeMemoryOperand != b.IsIPRelativeMemoryOperand ||
                                a.MemoryIndexScale != b.MemoryIndexScale || a.MemorySegment != b.MemorySegment) return false;
                            if (a.IsIPRelativeMemoryOperand
                                    ? a.IPRelativeMemoryAddress != b.IPRelativeMemoryAddress
                                    : a.MemoryDisplacement64 != b.MemoryDisplacement64 || !Same(a.MemoryBase, b.MemoryBase)) return false;
                            if (!Same(a.MemoryIndex, b.MemoryIndex)) return false;
                            leftRegs.Add(a.MemoryBase.GetFullRegister());
                            leftRegs.Add(a.MemoryIndex.GetFullRegister());
                            rightRegs.Add(b.MemoryBase.GetFullRegister());
                            rightRegs.Add(b.MemoryIndex.GetFullRegister());
                            break;
                        // Branch targets must be local on both sides or external on both sides. A
                        // local call is rejected, and an external target must be the same address.
                        case OpKind.NearBranch64:
                        {
                            bool sourceLocal = leftAt.TryGetValue(a.NearBranchTarget, out int lt), specializedLocal = rightAt.TryGetValue(b.NearBranchTarget, out int rt);
                            if (sourceLocal != specializedLocal) return false;
                            if (sourceLocal)
                            {
                                if (a.FlowControl == FlowControl.Call) return false;
                                leftTarget = lt; rightTarget = rt;
                            }
                            else if (a.NearBranchTarget != b.NearBranchTarget) return false;
                            break;
                        }
                        case OpKind.Immediate8:
                        case OpKind.Immediate16:
                        case OpKind.Immediate32:
                        case OpKind.Immediate64:
                        case OpKind.Immediate8to16:
                        case OpKind.Immediate8to32:
                        case OpKind.Immediate8to64:
                        case OpKind.Immediate32to64:
                            if (a.GetImmediate(i) != b.GetImmediate(i)) return false;
                            break;
                        // Any other operand kind, such as far branches or string memory forms, is
                        // rejected.
                        default: return false;
                    }
                }
                reason = "implicit-input";
                // An implicit read must already equal the same-named right register. An implicit
                // write on the left is paired with itself.
                foreach (var register in leftRegisters.GetUsedRegisters())
                    if (!leftRegs.Contains(register.Register.GetFullRegister()))
                    {
                        if (Reads(register.Access) && !Same(register.Register, register.Register)) return false;
                        if (Writes(register.Access)) writes.Add((register.Register, register.Register, register.Access));
                    }
                foreach (var register in rightRegisters.GetUsedRegisters())
                    if (!rightRegs.Contains(register.Register.GetFullRegister()) && Reads(register.Access) && !Same(register.Register, register.Register)) return false;
                ushort method = current.Method, unknownXmm = current.UnknownXmm;
                bool scalarCapture = a.Code == Code.Mov_r64_rm64 && a.Op1Kind == OpKind.Register && (method & Bit(a.Op1Register)) != 0;
                // Clearing and setting run as two passes so that, in an instruction with several
                // writes, one write's clearing cannot erase another's new equality.
                foreach (var (location, origin, _) in writes)
                {
                    int g = Gpr(location);
                    if (g >= 0) { relation[g] = 0; method &= (ushort)~Bit(location); }
                    if (Gpr(origin) >= 0)
                        for (int i = 0; i < 16; i++) relation[i] &= (ushort)~Bit(origin);
                    int x = Xmm(location);
                    if (x >= 0) unknownXmm &= (ushort)~(1 << x);
                }
                foreach (var (location, origin, _) in writes)
                {
                    int destination = Gpr(location), source = Gpr(origin);
                    if (destination >= 0 && source >= 0) relation[destination] |= (ushort)(1 << source);
                }
                if (scalarCapture) method |= Bit(a.Op0Register);
                // Flags modified by this instruction become unknown unless written, set or
                // cleared, and undefined results stay unknown.
                RflagsBits flags = (current.Flags & ~a.RflagsModified) | ((a.RflagsWritten | a.RflagsCleared | a.RflagsSet) & ~a.RflagsUndefined);
                var next = new State(current.At + 1, current.OtherAt + 1, relation, method, unknownXmm, current.Bound, flags);
                switch (a.FlowControl)
                {
                    case FlowControl.Next: worklist.Push(next); break;
                    // A conditional branch pushes both the fall-through pair and the local target
                    // pair.
                    case FlowControl.ConditionalBranch:
                        if (leftTarget is null) return false;
                        worklist.Push(next);
                        worklist.Push(next with { At = leftTarget.Value, OtherAt = rightTarget!.Value });
                        break;
                    case FlowControl.UnconditionalBranch:
                        if (leftTarget is null) { reason = "transfer"; return false; }
                        worklist.Push(next with { At = leftTarget.Value, OtherAt = rightTarget!.Value });
                        break;
                    case FlowControl.Call:
                        if (a.Op0Kind != OpKind.NearBranch64) return false;
                        if (contract(a.NearBranchTarget) is not { } callContract) { reason = "call-contract"; return false; }
                        // Each input register named by the contract must equal its same-named
                        // right register.
                        for (int i = 0; i < 16; i++)
                            if ((callContract.Inputs & (ushort)(1 << i)) != 0 && (relation[i] & (ushort)(1 << i)) == 0) { reason = "call-input"; return false; }
                        // These are the volatile GPRs of the Microsoft x64 calling convention, so
                        // they lose all equalities as both rows and columns.
                        foreach (var volatileRegister in new[] { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 })
                        {
                            relation[Gpr(volatileRegister)] = 0;
                            for (int i = 0; i < 16; i++) relation[i] &= (ushort)~Bit(volatileRegister);
                        }
                        if (callContract.IntegerResult) relation[Gpr(Register.RAX)] = Bit(Register.RAX);
                        // The low six bits mark XMM0–5 as unknown, and the push below clears
                        // Method and Flags.
                        unknownXmm |= 0b111111;
                        worklist.Push(next with { Method = 0, UnknownXmm = unknownXmm, Flags = RflagsBits.None });
                        break;
                    case FlowControl.Return:
                        // The nonvolatile registers must each still equal their same-named
                        // counterpart. The path then ends with nothing pushed.
                        foreach (var dead in new[] { Register.RBX, Register.RBP, Register.RSP, Register.RSI, Register.RDI, Register.R12, Register.R13, Register.R14, Register.R15 })
                            if ((relation[Gpr(dead)] & Bit(dead)) == 0) { reason = "return-state"; return false; }
                        returned = true;
                        break;
                    default: reason = "transfer"; return false;
                }
            }
            reason = returned ? "" : "no-return";
            return returned;
        }

        /// <summary>
        /// Returns the full register's index in iced's enum order (RAX, RCX, RDX, RBX, RSP, RBP,
        /// RSI, RDI, R8–R15), so EDX maps to 2. Non-GPRs give -1.
        /// </summary>
        private static int Gpr(Register r)
        {
            var g = r.GetFullRegister();
            return g is >= Register.RAX and <= Register.R15 ? g - Register.RAX : -1;
        }

        internal static ushort Bit(Register r) { int i = Gpr(r); return i < 0 ? (ushort)0 : (ushort)(1 << i); }

        /// <summary>
        /// r is compared directly, so YMM and ZMM registers give -1.
        /// </summary>
        private static int Xmm(Register r) => r is >= Register.XMM0 and <= Register.XMM15 ? r - Register.XMM0 : -1;

        private static bool Supported(Register r) => Gpr(r) >= 0 || Xmm(r) >= 0 || r == Register.None || r is >= Register.ES and <= Register.GS || r is Register.EIP or Register.RIP;

        private static bool Reads(OpAccess a) => a is OpAccess.Read or OpAccess.CondRead or OpAccess.ReadCondWrite or OpAccess.ReadWrite;

        private static bool Writes(OpAccess a) => a is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadCondWrite or OpAccess.ReadWrite;

        /// <summary>
        /// A Copy is a flag-neutral 64-bit register-to-register mov between non-RSP GPRs with no
        /// prefixes.
        /// </summary>
        private static bool Copy(Instruction row) => row.Code is Code.Mov_rm64_r64 or Code.Mov_r64_rm64 &&
            row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
            Bit(row.Op0Register) != 0 && Bit(row.Op1Register) != 0 && row.Op0Register != Register.RSP && row.Op1Register != Register.RSP &&
            !row.HasLockPrefix && !row.HasRepPrefix && !row.HasRepnePrefix && row.SegmentPrefix == Register.None && row.RflagsModified == RflagsBits.None;

        /// <summary>
        /// At and OtherAt index the filtered left and right arrays. Bound records that the capture
        /// has been consumed.
        /// </summary>
        private sealed record State(int At, int OtherAt, ushort[] Equal, ushort Method, ushort UnknownXmm,
            bool Bound = false, RflagsBits Flags = RflagsBits.None);

        /// <summary>
        /// The identity matrix: row i holds only bit i.
        /// </summary>
        private static ushort[] Identity() => Enumerable.Range(0, 16).Select(i => (ushort)(1 << i)).ToArray();
    }
}
