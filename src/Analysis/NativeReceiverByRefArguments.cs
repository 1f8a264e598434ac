using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using OpCode = Cpp2IL.Core.ISIL.OpCode;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Replaces each call argument passed as <c>ref</c> of the owning value type with the <c>this</c>
/// local it provably is, when the body under analysis belongs to that value type.
///
/// Certain-or-nothing: every local on the argument's defining chain must have exactly one
/// definition, be typed as the owner or a reference to it, and be a plain move or copy of other
/// locals; a move must be a native register-to-register <c>mov</c> between exactly those locals'
/// registers. The chain must end at a single <c>this</c> local from which every link derives.
/// </summary>
internal static class NativeReceiverByRefArguments
{
    internal static bool Run(Cpp2IL.Core.Graphs.ISILControlFlowGraph graph, TypeAnalysisContext owner, IReadOnlyList<Iced.Intel.Instruction> native)
    {
        if (!owner.IsValueType) return false;
        Dictionary<LocalVariable, Instruction[]> definitions = graph.Instructions.Where(r => r.Destination is LocalVariable).GroupBy(r => (LocalVariable)r.Destination!).ToDictionary(g => g.Key, g => g.ToArray());
        Dictionary<ulong, Iced.Intel.Instruction> encodings = native.GroupBy(n => n.IP).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());

        bool changed = false;
        foreach (Instruction call in graph.Instructions.Where(r => r.IsCall && r.Operands.FirstOrDefault() is MethodAnalysisContext))
        {
            MethodAnalysisContext target = (MethodAnalysisContext)call.Operands[0];

            // Constructors and object construction are left as they are.
            if (target.Name is ".ctor" or ".cctor" || call.Operands.Contains("$object-construction")) continue;
            int firstArgument = (call.OpCode == OpCode.Call ? 2 : 1) + (!target.IsStatic ? 1 : 0);
            for (int index = 0; index < target.Parameters.Count && firstArgument + index < call.Operands.Count; index++)
            {
                if (target.Parameters[index].ParameterType is not ByRefTypeAnalysisContext { ElementType: var element } || !ReferenceEquals(element, owner)) continue;

                if (call.Operands[firstArgument + index] is not LocalVariable local) continue;
                LocalVariable? receiver = Receiver(local, owner, ref definitions, ref encodings);
                if (receiver != null && !ReferenceEquals(local, receiver))
                {
                    call.Operands[firstArgument + index] = receiver;
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>Whether the native move at the row's address copies the source local's register into the destination local's register.</summary>
    private static bool ProvesSameLocal(Instruction row, LocalVariable destination, LocalVariable source, ref Dictionary<ulong, Iced.Intel.Instruction> encodings)
    {
        if (row.Address == 0 || !encodings.TryGetValue(row.Address, out Iced.Intel.Instruction encoding) || encoding.Code is not (Iced.Intel.Code.Mov_rm64_r64 or Iced.Intel.Code.Mov_r64_rm64) || encoding.IsInvalid || encoding.HasLockPrefix || encoding.HasRepPrefix || encoding.HasRepnePrefix || encoding.SegmentPrefix != Iced.Intel.Register.None || encoding.Op0Kind != Iced.Intel.OpKind.Register || encoding.Op1Kind != Iced.Intel.OpKind.Register)
            return false;
        return destination.Register.Name == X86Utils.GetRegisterName(encoding.Op0Register) && source.Register.Name == X86Utils.GetRegisterName(encoding.Op1Register);
    }

    /// <returns>the local the whole chain proves the value at <paramref name="local"/> is, or null</returns>
    private static LocalVariable? Receiver(LocalVariable local, TypeAnalysisContext owner, ref Dictionary<LocalVariable, Instruction[]> definitions, ref Dictionary<ulong, Iced.Intel.Instruction> encodings)
    {
        LocalVariable? loadedThis = null;
        HashSet<LocalVariable> visited = [], fixedPoint = [];
        Dictionary<LocalVariable, List<LocalVariable>> consumers = new();
        Queue<LocalVariable> pending = new([local]);
        while (pending.Count != 0)
        {
            LocalVariable name = pending.Dequeue();
            if (!visited.Add(name)) continue;

            // Bounded scan. A malformed or adversarial body must not turn an exact proof attempt into
            // unbounded work. This is more than enough for the supported copy and `this` load shapes.
            if (visited.Count > 128) return null;

            bool receiver = ReferenceEquals(name.Type, owner) || (name.Type is ByRefTypeAnalysisContext refType && ReferenceEquals(refType.ElementType, owner));
            if (!receiver) return null;

            if (name.IsThis && !definitions.ContainsKey(name))
            {
                if (loadedThis != null && !ReferenceEquals(loadedThis, name)) return null;
                loadedThis = name;
                fixedPoint.Add(name);
                continue;
            }
            if (!definitions.TryGetValue(name, out Instruction[]? found) || found.Length != 1) return null;
            Instruction instruction = found[0];
            if (instruction.OpCode is not (OpCode.Move or OpCode.Copy) || instruction.NumericConversion != null || instruction.WidthExtension != null || instruction.CarriesASpellableConversion) return null;
            object[] operands = instruction.Operands.Skip(1).ToArray();
            if (operands.Length == 0 || operands.Length > 128 || (instruction.OpCode == OpCode.Move && operands.Length != 1)) return null;
            foreach (object operand in operands)
            {
                if (operand is not LocalVariable source || (instruction.OpCode == OpCode.Move && !ProvesSameLocal(instruction, name, source, ref encodings))) return null;
                if (!consumers.TryGetValue(source, out List<LocalVariable>? users)) consumers[source] = users = new();
                users.Add(name);
                pending.Enqueue(source);
            }
        }

        foreach (LocalVariable name in fixedPoint) pending.Enqueue(name);
        while (pending.Count != 0)
        {
            if (!consumers.TryGetValue(pending.Dequeue(), out List<LocalVariable>? users)) continue;
            foreach (LocalVariable user in users) if (fixedPoint.Add(user)) pending.Enqueue(user);
        }

        return loadedThis != null && visited.All(fixedPoint.Contains) ? loadedThis : null;
    }
}
