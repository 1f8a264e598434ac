using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL.BinaryStructures;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// Finds the managed getter a native call on a frame struct stands for: a parameterless instance method of the
/// struct's type returning a float or double, whose native body at the call target is a read-only leaf that reads the
/// receiver only within the struct's <c>size</c> bytes (and otherwise only read-only data). Exactly one such method
/// must exist.
/// </summary>
internal static class NativeReadOnlyFloatGetterProof
{
    private const int MaxInstructions = 128;

    internal static MethodAnalysisContext? Find(MethodAnalysisContext site, ulong target, TypeAnalysisContext type, int size)
    {
        if (target == 0 || size <= 0 || site.AppContext.Binary.is32Bit)
            return null;

        var candidates = site.AppContext.MethodsByAddress.TryGetValue(target, out var registered)
            ? registered
            : type.Methods.Where(method => method.UnderlyingPointer == target).ToList();

        MethodAnalysisContext? found = null;
        foreach (var candidate in candidates)
        {
            if (candidate.IsStatic || candidate.Parameters.Count != 0 || candidate.GenericParameters.Count != 0 ||
                candidate.ReturnType.Type is not (Il2CppTypeEnum.IL2CPP_TYPE_R4 or Il2CppTypeEnum.IL2CPP_TYPE_R8) ||
                candidate.DeclaringType is not { } declaring || !SameType(declaring, type))
                continue;

            if (found != null)
                return null;
            found = candidate;
        }

        if (found == null)
            return null;

        var body = X86Utils.Iterate(found).Take(MaxInstructions).ToArray();
        return body.Length > 0 && body[0].IP == target && NativeReadOnlyLeaf.Prove(body) && ReadsReceiverWithin(body, size, site)
            ? found
            : null;
    }

    private static bool SameType(TypeAnalysisContext declaring, TypeAnalysisContext type)
        => ReferenceEquals(declaring, type) || declaring.FullName == type.FullName && ReferenceEquals(declaring.DeclaringAssembly, type.DeclaringAssembly);

    /// <summary>Every memory read goes through the unchanged receiver (rcx) within the value, or is rip-relative read-only data.</summary>
    private static bool ReadsReceiverWithin(IReadOnlyList<Instruction> body, int size, MethodAnalysisContext site)
    {
        var info = new InstructionInfoFactory();
        var receiverIntact = true;

        foreach (var instruction in body)
        {
            foreach (var memory in info.GetInfo(instruction).GetUsedMemory())
            {
                if (memory.Access == OpAccess.NoMemAccess)
                    continue;

                if (memory.Base == Register.RIP || instruction.IsIPRelativeMemoryOperand)
                {
                    var address = instruction.IPRelativeMemoryAddress;
                    if (!site.AppContext.Binary.IsInReadOnlyData(address, Math.Max(memory.MemorySize.GetSize(), 1)))
                        return false;
                    continue;
                }

                var start = (long)memory.Displacement;
                if (!receiverIntact || memory.Base != Register.RCX || memory.Index != Register.None ||
                    start < 0 || start + memory.MemorySize.GetSize() > size)
                    return false;
            }

            foreach (var register in info.GetInfo(instruction).GetUsedRegisters())
                if (register.Register.GetFullRegister() == Register.RCX &&
                    register.Access is OpAccess.Write or OpAccess.CondWrite or OpAccess.ReadWrite or OpAccess.ReadCondWrite)
                    receiverIntact = false;
        }

        return true;
    }
}
