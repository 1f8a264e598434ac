/*
 * Builds a game whose static Pass calls IArea.Size through an assembled copy of IL2CPP's outlined
 * interface invoker. It then runs the whole conversion through Program.Main and checks that the
 * lifted IL hands the invoker's float result straight to Show. The invoker finds the interface in
 * the object's class, computes the vtable entry and tail-jumps to it, so the callee itself sets
 * xmm0.
 */
using System.Reflection;
using Cpp2IL.Core;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class EarlyInterfaceTests
{
    /// <summary>
    /// EarlyInterfaceScalarReturnRecovery through the start: the float result of IL2CPP's outlined interface invoker
    /// (`mov r8,obj; mov rdx,[rip+IArea]; mov ecx,slot; call Invoke`) that the next call takes in xmm0 as it stands.
    /// </summary>
    [Fact]
    public void AnInterfaceInvokersFloatResultPassedOnInXmm0IsTheNextCallsArgument()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            const MethodAttributes Slot = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.HideBySig | MethodAttributes.NewSlot;
            var area = calc.Assembly.AddType("Game", "IArea", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract, null);
            area.AddMethod("Area", Slot, corlib.Int32);
            area.AddMethod("Size", Slot, corlib.Single);
            var slowPath = calc.Assembly.Game.AddFunction("GetInterfaceInvokeDataFromVTableSlowPath", a => { a.movzx(r8d, r8w); a.xor(eax, eax); a.ret(); });
            // IL2CPP's outlined InterfaceFuncInvoker0<R>::Invoke(slot, itf, obj) as the 64-bit PE build emits it.
            var invoker = calc.Assembly.Game.AddFunction("InterfaceFuncInvoker0_Invoke", a =>
            {
                // These are the Il2CppClass offsets of the 16-bit interface-offset count and of
                // the interface-offset array, both taken for the same 31f argument.
                var count = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(31f)!.Value;
                var offsets = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(31f)!.Value;
                var scan = a.CreateLabel();
                var slow = a.CreateLabel();
                var dispatch = a.CreateLabel();
                var found = a.CreateLabel();
                a.mov(__qword_ptr[rsp + 8], rbx);
                a.push(rdi);
                a.sub(rsp, 0x20);
                a.mov(rbx, __qword_ptr[r8]);
                a.xor(r9d, r9d);
                a.mov(rdi, r8);
                a.movzx(r10d, __word_ptr[rbx + count]);
                // A count of 0 skips the scan and goes straight to the slow path.
                a.cmp(r9w, r10w);
                a.jae(slow);
                a.mov(r11, __qword_ptr[rbx + offsets]);
                a.nop();
                a.Label(ref scan);
                // Each interface-offset pair is 16 bytes: the interface pointer, then its vtable
                // offset. That is why the index is doubled and scaled by 8 before the pointer is
                // compared with the interface in rdx.
                a.movzx(eax, r9w);
                a.add(rax, rax);
                a.cmp(__qword_ptr[r11 + rax * 8], rdx);
                a.je(found);
                a.inc(r9w);
                a.cmp(r9w, r10w);
                a.jb(scan);
                a.Label(ref slow);
                a.movzx(r8d, cx);
                a.mov(rcx, rdi);
                a.call(slowPath.Address);
                a.Label(ref dispatch);
                // A vtable entry is a method pointer followed by its method info. rbx is restored
                // from [rsp+0x30], which is the entry rsp+8 after the push and the 0x20 reserve.
                // The jmp is a tail call, so the callee's return, xmm0 included, goes straight
                // back to Pass.
                a.mov(r8, __qword_ptr[rax]);
                a.mov(rcx, rdi);
                a.mov(rdx, __qword_ptr[rax + 8]);
                a.mov(rbx, __qword_ptr[rsp + 0x30]);
                a.add(rsp, 0x20);
                a.pop(rdi);
                a.jmp(r8);
                a.Label(ref found);
                // The entry address is class + ClassVTableOffset + (offset + slot) * 16. For
                // example, interface offset 4 and slot 1 give 80 bytes past the vtable start.
                a.movzx(edx, r9w);
                a.add(rdx, rdx);
                a.movzx(ecx, cx);
                a.mov(eax, __dword_ptr[r11 + rdx * 8 + 8]);
                a.add(eax, ecx);
                a.cdqe();
                a.shl(rax, 4);
                a.add(rax, GameVirtuals.ClassVTableOffset);
                a.add(rax, rbx);
                a.jmp(dispatch);
            });
            var show = calc.AddMethod("Show", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("f", corlib.Single)], a => { a.addss(xmm0, xmm0); a.ret(); });
            // static float Pass(IArea s) => Show(s.Size());  the invoker's result goes on in xmm0 as Show's argument.
            calc.AddMethod("Pass", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("s", area)], a =>
            {
                a.sub(rsp, 0x28);
                a.mov(r8, rcx);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                a.mov(ecx, 1);
                a.call(invoker.Address);
                // Zeroes Show's trailing method-info argument and leaves xmm0 as the invoker
                // returned it, so Size's result becomes Show's parameter f.
                a.xor(edx, edx);
                a.call(show.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        // It was `callvirt IArea::Size; pop; ldloc.0; call Calc::Show`: the result dropped and a local nothing set read.
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Size", "Call Calc::Show", "Ret"], game.Body("Pass"));
    }
}
