using Iced.Intel;
using Register = Iced.Intel.Register;
using Instruction = Iced.Intel.Instruction;

namespace Cpp2IL.Core.Utils.AsmResolver;

internal static partial class FrameworkConstructedForwarderRecovery
{
    private static readonly Register[] VolatileRegisters =
        [Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11];

    /// <summary>
    /// True when the two calls at <paramref name="first"/> and <paramref name="second"/> are the whole effect of the
    /// native rows: apart from them only straight-line rows that write no memory outside the frame, one return after
    /// the second call that leaves its result in RAX untouched, and nothing but padding after that return.
    /// </summary>
    private static bool WholeNative(IReadOnlyList<Instruction> native, ulong first, ulong second)
    {
        var firstAt = -1;
        var secondAt = -1;
        for (var i = 0; i < native.Count; i++)
        {
            if (native[i].IP == first) firstAt = i;
            if (native[i].IP == second) secondAt = i;
        }
        if (firstAt < 0 || secondAt <= firstAt || native[firstAt].FlowControl != FlowControl.Call ||
            native[secondAt].FlowControl != FlowControl.Call) return false;

        var info = new InstructionInfoFactory();
        var returned = false;
        for (var i = 0; i < native.Count; i++)
        {
            var row = native[i];
            if (i == firstAt || i == secondAt) continue;
            if (returned)
            {
                if (row.Mnemonic is Mnemonic.Int3 or Mnemonic.Nop) continue;
                return false;
            }
            if (row.IsInvalid) return false;
            if (row.FlowControl == FlowControl.Return)
            {
                if (i < secondAt) return false;
                returned = true;
                continue;
            }
            if (row.FlowControl != FlowControl.Next) return false;
            var used = info.GetInfo(row);
            if (used.GetUsedMemory().Any(m => Written(m.Access) && (m.Base is not (Register.RSP or Register.RBP) || m.Index != Register.None)))
                return false;
            if (i > secondAt && used.GetUsedRegisters().Any(r => Written(r.Access) && r.Register.GetFullRegister() == Register.RAX))
                return false;
        }
        return returned;
    }

    /// <summary>
    /// The straight native path of the body when the reference formal <paramref name="formal"/> is not null: from the
    /// entry, each conditional branch must follow a <c>test r, r</c> (or <c>cmp r, 0</c>) of a register still holding
    /// the incoming formal and is replaced by the successor that a non-null value takes; unconditional jumps are
    /// followed. Null when another branch decides the path, the path loops or leaves the body, or no guard was passed.
    /// </summary>
    private static IReadOnlyList<Instruction>? NonNullNativePath(IReadOnlyList<Instruction> native, int formal)
    {
        if (formal < 0 || formal >= FormalRegisters.Length || native.Count == 0) return null;
        var index = new Dictionary<ulong, int>();
        for (var i = 0; i < native.Count; i++) index.TryAdd(native[i].IP, i);

        var info = new InstructionInfoFactory();
        var holders = new HashSet<Register> { FormalRegisters[formal] };
        var path = new List<Instruction>();
        var visited = new HashSet<int>();
        var branched = false;
        var at = 0;
        while (at >= 0 && at < native.Count && visited.Add(at))
        {
            var row = native[at];
            if (row.IsInvalid) return null;
            switch (row.FlowControl)
            {
                case FlowControl.Return:
                    path.Add(row);
                    return branched ? path : null;
                case FlowControl.UnconditionalBranch when row.IsJmpShortOrNear:
                    if (!index.TryGetValue(row.NearBranchTarget, out at)) return null;
                    continue;
                case FlowControl.ConditionalBranch when row.IsJccShortOrNear && row.ConditionCode is ConditionCode.e or ConditionCode.ne:
                {
                    if (path.Count == 0 || !NullTest(path[^1], holders)) return null;
                    // A zero result jumps for je: the non-null value falls through; for jne it takes the branch.
                    var next = row.ConditionCode == ConditionCode.ne ? row.NearBranchTarget : row.NextIP;
                    if (!index.TryGetValue(next, out at)) return null;
                    branched = true;
                    continue;
                }
                case FlowControl.Next:
                case FlowControl.Call:
                    break;
                default:
                    return null;
            }

            path.Add(row);
            if (row.FlowControl == FlowControl.Call)
                holders.ExceptWith(VolatileRegisters);
            else
            {
                var copies = row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Register &&
                             row.Op0Register.GetSize() == 8 && row.Op1Register.GetSize() == 8 && holders.Contains(row.Op1Register);
                foreach (var used in info.GetInfo(row).GetUsedRegisters())
                    if (Written(used.Access))
                        holders.Remove(used.Register.GetFullRegister());
                if (copies) holders.Add(row.Op0Register);
            }
            at++;
        }
        return null;
    }

    /// <summary>Whether the row sets the zero flag from a full register that holds the formal being tested against null.</summary>
    private static bool NullTest(Instruction row, HashSet<Register> holders) =>
        row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8 && holders.Contains(row.Op0Register) &&
        (row.Mnemonic == Mnemonic.Test && row.Op1Kind == OpKind.Register && row.Op1Register == row.Op0Register ||
         row.Mnemonic == Mnemonic.Cmp && row.Op1Kind is OpKind.Immediate8to64 or OpKind.Immediate32to64 && row.GetImmediate(1) == 0);

    private static bool Written(OpAccess access) =>
        access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite;
}
