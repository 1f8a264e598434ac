using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

/// <summary>
/// Static analysis of native x86-64 throw helpers: recovers the exception type a helper constructs
/// and proves whether a helper raises the exception passed as its first argument.
/// </summary>
public static class NativeThrowHelpers
{
    private const int MaxSearchDepth = 4;
    private const int MaxSearchedBodies = 64;
    private const int MaxBodyBytes = 512;
    private const int MaxBodyInstructions = 128;
    // Maximum forwarder chain depth when proving that the first argument reaches the raise function.
    private const int MaxForwardDepth = 3;
    private const int MaxThunkHops = 4;
    private const int MaxIdentifierLength = 1024;

    // Per-binary caches, weakly keyed on the binary.
    private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, ConcurrentDictionary<ulong, TypeAnalysisContext?>> ThrownTypes = new();
    private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, ConcurrentDictionary<ulong, ArgumentProof>> ArgumentRaisers = new();
    private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, Box<ulong>> ClassFromName = new();
    private static readonly ConditionalWeakTable<LibCpp2IL.Il2CppBinary, Dictionary<(string Namespace, string Name), TypeAnalysisContext?>> TypesByName = new();

    // Windows x64 volatile integer registers, clobbered by any call.
    private static readonly Register[] VolatileRegisters = { Register.RAX, Register.RCX, Register.RDX, Register.R8, Register.R9, Register.R10, Register.R11 };

    private sealed class Box<T> { public readonly T Value; public Box(T value) { Value = value; } }

    private enum ArgumentProof
    {
        None = 0,
        Forwarded = 1,
        TraceReset = 2,
    }

    /// <summary>
    /// Recovers the exception type a native throw helper constructs from the (namespace, name) string
    /// pair it loads before a call. The type is returned only when exactly one such pair resolves to a
    /// type that derives from Exception and has a parameterless constructor; otherwise null.
    /// </summary>
    public static TypeAnalysisContext? GetThrownExceptionType(ApplicationAnalysisContext appContext, ulong address)
    {
        var cache = ThrownTypes.GetValue(appContext.Binary, static _ => new());
        if (cache.TryGetValue(address, out var cached))
            return cached;

        var result = FindThrownExceptionType(appContext, address);
        cache[address] = result;
        return result;
    }

    /// <summary>
    /// True when the helper raises the argument it was called with: either the helper is
    /// il2cpp_vm_exception_raise itself, it forwards its first argument into it (allowing a short
    /// chain of forwarders in between), or the codegen throw pattern proves it.
    /// </summary>
    public static bool RaisesFirstArgument(ApplicationAnalysisContext appContext, ulong address)
        => GetArgumentProof(appContext, address) != ArgumentProof.None;

    /// <summary>
    /// True when the helper was proven only through the codegen throw pattern rather than by direct
    /// forwarding, so the caller has to validate the call site further before trusting it.
    /// </summary>
    internal static bool RequiresCallerValidation(ApplicationAnalysisContext appContext, ulong address)
        => GetArgumentProof(appContext, address) == ArgumentProof.TraceReset;

    private static ArgumentProof GetArgumentProof(ApplicationAnalysisContext appContext, ulong address)
    {
        var cache = ArgumentRaisers.GetValue(appContext.Binary, static _ => new());
        if (cache.TryGetValue(address, out var cached))
            return cached;

        var raise = ExceptionRaise(appContext);
        var result = ArgumentProof.None;
        if (raise != 0 && appContext.InstructionSet is X86InstructionSet && !appContext.Binary.is32Bit)
        {
            result = address == raise || ForwardsFirstArgumentTo(appContext, address, raise, 0, [])
                ? ArgumentProof.Forwarded
                : NativeCodegenThrowProof.Check(appContext, address, raise)
                    ? ArgumentProof.TraceReset
                    : ArgumentProof.None;
        }

        cache[address] = result;
        return result;
    }

    /// <summary>
    /// True when <paramref name="address"/> is a no-return call/int3 stub, distinct from
    /// <paramref name="raise"/>, whose first argument reaches the raise function.
    /// </summary>
    public static bool IsCodegenRaiseException(ApplicationAnalysisContext appContext, ulong address, ulong raise)
        => raise != 0
           && address != raise
           && appContext.InstructionSet is X86InstructionSet
           && !appContext.Binary.is32Bit
           && NativeCallUtils.IsNoReturnCallInt3Stub(appContext, address)
           && ForwardsFirstArgumentTo(appContext, address, raise, 0, []);

    /// <summary>The operand holding the first argument of an ISIL call: index 1 for CallVoid, otherwise 2.</summary>
    public static object? GetFirstArgumentOperand(ISIL.Instruction call)
    {
        var firstArgOperandIndex = call.OpCode == ISIL.OpCode.CallVoid ? 1 : 2;
        return call.Operands.Count > firstArgOperandIndex ? call.Operands[firstArgOperandIndex] : null;
    }

    /// <summary>True when the given type is System.Exception or derives from it.</summary>
    public static bool IsExceptionType(ApplicationAnalysisContext appContext, TypeAnalysisContext? type)
        => type is not null && DerivesFromException(appContext, type);

    private static TypeAnalysisContext? FindThrownExceptionType(ApplicationAnalysisContext appContext, ulong address)
    {
        if (appContext.InstructionSet is not X86InstructionSet || appContext.Binary.is32Bit)
            return null;

        // Without a located class lookup function the string pairs cannot be trusted, so bail.
        if (ResolveClassFromName(appContext) == 0)
            return null;

        var pairs = new HashSet<(string Namespace, string Name)>();
        var searched = new HashSet<ulong>();
        var budget = MaxSearchedBodies;
        CollectNamePairs(appContext, address, 0, pairs, searched, ref budget);

        var candidates = pairs.Select(pair => ResolveType(appContext, pair)).Where(type => type != null).ToList();
        if (candidates.Count != 1)
            return null;

        var candidate = candidates[0]!;
        return DerivesFromException(appContext, candidate) && HasParameterlessConstructor(candidate)
            ? candidate
            : null;
    }

    /// <summary>
    /// Walks the direct call and jump edges reachable from <paramref name="address"/>, collecting every
    /// (namespace, type) string pair that is loaded into rdx / r8 and still live at a direct call or
    /// jump. Only direct targets are followed.
    /// </summary>
    private static void CollectNamePairs(ApplicationAnalysisContext appContext, ulong address, int depth, ISet<(string Namespace, string Name)> pairs, ISet<ulong> visited, ref int budget)
    {
        if (depth > MaxSearchDepth || budget <= 0 || !visited.Add(address))
            return;
        budget--;

        if (!TryDecodeBody(appContext, address, out var body))
            return;

        string? pendingNamespace = null;
        string? pendingName = null;
        var calls = new List<ulong>();

        foreach (var instruction in body!)
        {
            if ((instruction.FlowControl == FlowControl.Call || instruction.FlowControl == FlowControl.UnconditionalBranch) && instruction.Op0Kind == OpKind.NearBranch64)
            {
                // A call consumes the loaded pair.
                if (pendingNamespace != null && pendingName != null)
                    pairs.Add((pendingNamespace, pendingName));

                if (instruction.NearBranchTarget != address)
                    calls.Add(instruction.NearBranchTarget);

                pendingNamespace = null;
                pendingName = null;
                continue;
            }

            if (instruction.Mnemonic == Mnemonic.Lea && instruction.IsIPRelativeMemoryOperand)
            {
                var text = TryReadIdentifier(appContext, instruction.IPRelativeMemoryAddress);
                if (text != null)
                {
                    // The namespace is passed in rdx and the type name in r8.
                    switch (instruction.Op0Register)
                    {
                        case Register.RDX: pendingNamespace = text; continue;
                        case Register.R8: pendingName = text; continue;
                    }
                }
            }

            if (WritesRegister(in instruction, Register.RDX))
                pendingNamespace = null;
            if (WritesRegister(in instruction, Register.R8))
                pendingName = null;
        }

        foreach (var call in calls)
            CollectNamePairs(appContext, call, depth + 1, pairs, visited, ref budget);
    }

    private static bool WritesRegister(in Instruction instruction, Register register)
        => WrittenRegister(in instruction) == register;

    /// <summary>
    /// The full-width register that <paramref name="instruction"/> writes through a register first
    /// operand, or <see cref="Register.None"/> when its first operand is not a register or it only reads it.
    /// </summary>
    private static Register WrittenRegister(in Instruction instruction)
        => instruction.OpCount > 0 && instruction.Op0Kind == OpKind.Register && instruction.Mnemonic is not (Mnemonic.Cmp or Mnemonic.Test or Mnemonic.Push) ? instruction.Op0Register.GetFullRegister() : Register.None;

    /// <summary>
    /// True when <paramref name="address"/>'s body reaches <paramref name="raise"/> through a direct
    /// call or jump while rcx (or a full-width copy of it) still carries the first argument - either
    /// directly, or by handing it to another forwarder (up to <see cref="MaxForwardDepth"/> hops).
    /// Targets are resolved through jump thunks first. Any call clobbers the volatile registers, and
    /// any other write to a tracked register stops trusting it.
    /// </summary>
    private static bool ForwardsFirstArgumentTo(ApplicationAnalysisContext appContext, ulong address, ulong raise, int depth, HashSet<ulong> visiting)
    {
        if (depth > MaxForwardDepth || !visiting.Add(address) || !TryDecodeBody(appContext, address, out var body))
            return false;

        var first = Register.RCX;
        var tracked = new HashSet<Register> { first };

        foreach (var instruction in body!)
        {
            if ((instruction.FlowControl == FlowControl.Call || instruction.FlowControl == FlowControl.UnconditionalBranch) && instruction.Op0Kind == OpKind.NearBranch64)
            {
                var target = FollowThunks(appContext, instruction.NearBranchTarget);

                if (tracked.Contains(first) && target == raise)
                    return true;
                if (tracked.Contains(first) && ForwardsFirstArgumentTo(appContext, target, raise, depth + 1, visiting))
                    return true;

                // Everything volatile is clobbered by the call.
                foreach (var register in VolatileRegisters)
                    tracked.Remove(register);

                continue;
            }

            if (IsFullWidthRegisterMove(in instruction))
            {
                // A 32-bit copy zero-extends and a narrower one keeps the register's upper bits,
                // so only a 64-bit register-to-register move really carries the argument across.
                if (tracked.Contains(instruction.Op1Register.GetFullRegister()))
                    tracked.Add(instruction.Op0Register);
                else
                    tracked.Remove(instruction.Op0Register);

                continue;
            }

            // Any other write clobbers that register, so stop trusting its value.
            tracked.Remove(WrittenRegister(in instruction));
        }

        return false;
    }

    private static bool IsFullWidthRegisterMove(in Instruction instruction)
        => instruction.Mnemonic == Mnemonic.Mov
           && instruction.Op0Kind == OpKind.Register
           && instruction.Op1Kind == OpKind.Register
           && instruction.Op0Register == instruction.Op0Register.GetFullRegister();

    private static ulong ResolveClassFromName(ApplicationAnalysisContext appContext)
        => ClassFromName.GetValue(appContext.Binary, _ => new Box<ulong>(FindClassFromName(appContext))).Value;

    /// <summary>
    /// The function that the exported il2cpp_class_from_name forwards its three arguments to: the first
    /// direct call or jump at which rcx, rdx and r8 still hold the export's first, second and third
    /// arguments. Arguments are tracked through full-width register-to-register copies; any other write
    /// forgets that register, and every volatile register is forgotten at a call. Returns 0 when none is found.
    /// </summary>
    private static ulong FindClassFromName(ApplicationAnalysisContext appContext)
    {
        var address = appContext.Binary.GetVirtualAddressOfExportedFunctionByName("il2cpp_class_from_name");
        if (address == 0 || !TryDecodeBody(appContext, address, out var body))
            return 0;

        var origins = new Dictionary<Register, int>
        {
            [Register.RCX] = 0,
            [Register.RDX] = 1,
            [Register.R8] = 2,
        };

        foreach (var instruction in body!)
        {
            if ((instruction.FlowControl == FlowControl.Call || instruction.FlowControl == FlowControl.UnconditionalBranch)
                && instruction.Op0Kind == OpKind.NearBranch64)
            {
                if (origins.GetValueOrDefault(Register.RCX, -1) == 0
                    && origins.GetValueOrDefault(Register.RDX, -1) == 1
                    && origins.GetValueOrDefault(Register.R8, -1) == 2)
                    return FollowThunks(appContext, instruction.NearBranchTarget);

                foreach (var register in VolatileRegisters)
                    origins.Remove(register);

                continue;
            }

            if (IsFullWidthRegisterMove(in instruction))
            {
                // A 32-bit copy zero-extends and a narrower one keeps the register's upper bits,
                // so only a 64-bit register-to-register move really inherits a known argument.
                if (origins.TryGetValue(instruction.Op1Register.GetFullRegister(), out var origin))
                    origins[instruction.Op0Register] = origin;
                else
                    origins.Remove(instruction.Op0Register);

                continue;
            }

            origins.Remove(WrittenRegister(in instruction));
        }

        return 0;
    }

    // The address of il2cpp_vm_exception_raise, resolved through jump thunks, or 0 when unknown.
    private static ulong ExceptionRaise(ApplicationAnalysisContext appContext)
    {
        var keys = appContext.GetOrCreateKeyFunctionAddresses();
        if (keys.il2cpp_vm_exception_raise == 0)
            return 0;
        return FollowThunks(appContext, keys.il2cpp_vm_exception_raise);
    }

    private static ulong FollowThunks(ApplicationAnalysisContext appContext, ulong address)
    {
        for (var i = 0; i < MaxThunkHops; i++)
        {
            if (!TryDecodeBody(appContext, address, out var body))
                return address;

            var jumpTarget = 0UL;
            foreach (var instruction in body!)
            {
                if (instruction.Mnemonic == Mnemonic.Nop)
                    continue;
                if (instruction.Mnemonic == Mnemonic.Mov && instruction.Op0Kind == OpKind.Register && instruction.Op1Kind == OpKind.Register)
                    continue; // register-to-register copies before the jump are skipped

                if (instruction.Mnemonic != Mnemonic.Jmp || instruction.Op0Kind != OpKind.NearBranch64)
                    break;

                jumpTarget = instruction.NearBranchTarget;
                break;
            }

            if (jumpTarget == 0 || jumpTarget == address)
                return address;
            address = jumpTarget;
        }

        return address;
    }

    private static TypeAnalysisContext? ResolveType(ApplicationAnalysisContext appContext, (string Namespace, string Name) pair)
    {
        var map = TypesByName.GetValue(appContext.Binary, _ =>
        {
            var result = new Dictionary<(string Namespace, string Name), TypeAnalysisContext?>();
            foreach (var type in appContext.AllTypes)
            {
                var key = (type.Namespace, type.Name);
                result[key] = result.ContainsKey(key) ? null : type;
            }

            return result;
        });

        return map.GetValueOrDefault(pair);
    }

    private static bool DerivesFromException(ApplicationAnalysisContext appContext, TypeAnalysisContext type)
    {
        var exceptionType = appContext.SystemTypes.SystemExceptionType;
        for (TypeAnalysisContext? current = type; current != null; current = current.BaseType)
        {
            if (ReferenceEquals(current, exceptionType) || (current.Namespace == "System" && current.Name == "Exception"))
                return true;
        }

        return false;
    }

    private static bool HasParameterlessConstructor(TypeAnalysisContext type)
        => type.Methods.Any(method => method.Definition?.Name == ".ctor" && method.IsStatic is false && method.Parameters.Count == 0);

    private static string? TryReadIdentifier(ApplicationAnalysisContext appContext, ulong address)
    {
        var binary = appContext.Binary;
        if (!binary.TryMapVirtualAddressToRaw(address, out var raw) || raw < 0)
            return null;

        var sb = new StringBuilder();
        for (ulong i = 0; i < MaxIdentifierLength; i++)
        {
            var offset = (ulong)raw + i;
            if (offset >= (ulong)binary.RawLength)
                return null;

            var value = binary.GetByteAtRawAddress(offset);
            if (value == 0)
                return sb.ToString();
            if (value is < 0x20 or > 0x7E)
                return null;
            sb.Append((char)value);
        }

        return null;
    }

    private static bool TryDecodeBody(ApplicationAnalysisContext appContext, ulong address, out InstructionList? instructions)
    {
        instructions = null;
        var binary = appContext.Binary;

        var bytes = new byte[MaxBodyBytes];
        var length = 0;

        while (length < bytes.Length && binary.TryMapVirtualAddressToRaw(address + (ulong)length, out var raw) && raw >= 0 && raw < binary.RawLength)
            bytes[length++] = binary.GetByteAtRawAddress((ulong)raw);

        if (length == 0)
            return false;
        if (length < bytes.Length)
            Array.Resize(ref bytes, length);

        instructions = X86Utils.Disassemble(bytes, address, binary.is32Bit);
        if (instructions.Count == 0 || instructions[0].IsInvalid)
            return false;

        for (var i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].Mnemonic is Mnemonic.INVALID or Mnemonic.Ret or Mnemonic.Retf or Mnemonic.Int3 || (instructions[i].Mnemonic == Mnemonic.Jmp && instructions[i].Op0Kind == OpKind.NearBranch64))
            {
                instructions.RemoveRange(i + 1, instructions.Count - i - 1);
                break;
            }
        }

        if (instructions.Count > MaxBodyInstructions)
            instructions.RemoveRange(MaxBodyInstructions, instructions.Count - MaxBodyInstructions);

        return true;
    }
}
