/*
 * A named value of a method after its registers have been turned into locals: one local for each
 * distinct register version. Locals are compared by reference, so two locals with the same name and
 * register stay distinct keys. The flags record what the analyses have proven about the value
 * (parameter, 'this', return value, method info, return buffer) and where its type came from.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.ISIL;

public class LocalVariable(string name, Register register, TypeAnalysisContext? type = null)
{
    public string Name = name;

    /// <summary>
    /// The register version this local stands for. Every version of one machine register shares
    /// the register's number.
    /// </summary>
    public Register Register { get; } = register;

    public TypeAnalysisContext? Type = type;

    /// <summary>
    /// Index of the declared parameter this local holds on entry, or -1 when it is not a parameter.
    /// </summary>
    public int ParameterIndex = -1;

    public bool IsThis;
    public bool IsReturn;
    public bool IsMethodInfo;
    public bool IsReturnBuffer;

    /// <summary>
    /// The type was taken from the signature of a call that produced or consumed the value.
    /// </summary>
    public bool TypeFromCallSignature;

    /// <summary>
    /// The type was copied from another version of the same frame slot.
    /// </summary>
    public bool TypeFromSiblingSlotVersion;

    /// <summary>
    /// A zero that was split off from a zero shared by several unrelated uses.
    /// </summary>
    public bool DetachedSharedZero;

    /// <summary>
    /// For a local holding a managed reference stored through a by-ref, the type of the storage.
    /// </summary>
    public TypeAnalysisContext? ByRefReferenceStorageType;

    /// <summary>
    /// The local whose storage this local views, when it is a view of another local's storage.
    /// </summary>
    public LocalVariable? OwnedStorage { get; set; }

    /// <summary>
    /// The address this local's value was copied from, when it holds a stored copy of addressed
    /// memory.
    /// </summary>
    public object? StoredCopyAddressSource { get; set; }

    /// <summary>
    /// The graph whose rows last mentioned this local; set by the graph when it lists its rows.
    /// </summary>
    internal ControlFlowGraph? Graph;

    /// <summary>
    /// The rows of the local's graph that read it.
    /// </summary>
    public IEnumerable<Instruction> Uses => Graph == null ? [] : Graph.Instructions.Where(IsUsedBy).ToList();

    /// <summary>
    /// Whether the row reads this local: as an operand other than its destination, as the base or
    /// index of a memory operand (also in the destination), through an address-of or a field
    /// reference's owner.
    /// </summary>
    public bool IsUsedBy(Instruction instruction)
    {
        var destination = instruction.DestinationIndex;
        for (var i = 0; i < instruction.Operands.Count; i++)
        {
            var operand = instruction.Operands[i];
            if (i == destination && ReferenceEquals(operand, this))
                continue;
            if (Instruction.Mentions(operand, this))
                return true;
        }

        return false;
    }

    public override string ToString() => Name;
}
