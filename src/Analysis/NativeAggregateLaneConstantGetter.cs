/*
 * Finds a static property getter on a type whose native body only copies a 16-byte constant into
 * the caller's return buffer, and gives the RIP-relative address of that constant. Getters are
 * tried in name order, so the first match is stable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using Cpp2IL.Core.InstructionSets;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
namespace Cpp2IL.Core.Analysis;
internal static class NativeAggregateLaneConstantGetter {
    internal static MethodAnalysisContext? Find(TypeAnalysisContext type, ulong address) => Find(type, source => source == address);
    internal static MethodAnalysisContext? Find(TypeAnalysisContext type, Func<ulong, bool> matches) {
        // Any type that has a static constructor is rejected outright.
        if(type.AppContext.InstructionSet is not X86InstructionSet || type.Methods.Any(m => m.DefaultName == ".cctor")) return null;
        foreach(var getter in type.Properties.Select(p => p.Getter).OfType<MethodAnalysisContext>().OrderBy(m => m.DefaultName)) {
            // Only the first four instructions are taken, so a longer body is judged by those
            // four, and a shorter one fails the count check in CopySource.
            if(!OriginalGetter(type, getter) || CopySource(X86Utils.Iterate(getter).Take(4).ToArray()) is not { } source || !matches(source)) continue;
            return getter;
        }
        return null;
    }
    internal static bool OriginalGetter(TypeAnalysisContext type, MethodAnalysisContext getter) => getter.Definition is not null && getter.IsStatic && getter.Visibility == System.Reflection.MethodAttributes.Public && getter.Parameters.Count == 0 && getter.GenericParameters.Count == 0 && getter.OverrideAttributes is null && getter.OverrideReturnType is null && getter.ReturnType == type;
    internal static ulong? CopySource(IReadOnlyList<Instruction> body) {
        static bool VectorMove(Instruction n) => n.Mnemonic is Mnemonic.Movaps or Mnemonic.Movdqa or Mnemonic.Movdqu or Mnemonic.Movups;
        if(body.Count != 4 || body.Any(n => n.HasLockPrefix || n.HasRepPrefix || n.HasRepnePrefix || n.SegmentPrefix != Register.None)) return null;
        var read = body[0]; var write = body[1]; var unpack = body[2]; var ret = body[3];
        // The expected shape is a 16-byte vector load from [rip+disp] into a register, a store of
        // that register to [rcx], mov rax, rcx, and then a 64-bit ret, so the buffer pointer comes
        // back in RAX.
        if(!VectorMove(read) || read.Op0Kind != OpKind.Register || read.Op0Register.GetSize() != 16 || read.Op1Kind != OpKind.Memory || !read.IsIPRelativeMemoryOperand || !VectorMove(write) || write.Op0Kind != OpKind.Memory || write.MemoryBase != Register.RCX || write.MemoryIndex != Register.None || write.MemoryDisplacement64 != 0 || write.Op1Kind != OpKind.Register || write.Op1Register != read.Op0Register || unpack.Mnemonic != Mnemonic.Mov || unpack.Op0Kind != OpKind.Register || unpack.Op0Register != Register.RAX || unpack.Op1Kind != OpKind.Register || unpack.Op1Register != Register.RCX || ret.Code != Code.Retnq) return null;
        return read.IPRelativeMemoryAddress;
    }
}
