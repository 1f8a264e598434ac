/*
 * Hand-assembles the interface dispatch patterns IL2CPP emits for an IArea interface with six
 * slots: inline offset scans, a specialised invoker and generic outlined invokers. Each call site
 * must lift to a Callvirt of the right IArea method, while the same scan against the class Shape
 * must not. LookUp and OutlinedInvoker write the shared scan; Call wraps LookUp in a frame and
 * lets each site load its own arguments before calling [rax]. Slot numbers follow IArea's
 * declaration order, from Area at 0 to Sum at 5.
 */
using System.Reflection;
using Cpp2IL.Core;
using Iced.Intel;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InterfaceCallTests
{
    /// <summary>
    /// IL2CPP's inlined interface lookup on the object in rbx: the klass's interfaceOffsets scanned for the interface's
    /// class; found: rax = &amp;klass->vtable[offset + slot]; not found: rax = the runtime's slow path (obj, itf, slot).
    /// Ends at the join, where the caller loads the arguments and calls [rax] with [rax+8] as the method.
    /// </summary>
    private static void LookUp(Assembler a, GameType target, int slot, GameFunction slowPath)
    {
        // The !.Value throws if Il2CppClassUsefulOffsets has no offset for 31f. count locates the
        // 16-bit entry count in the class, and offsets locates the pointer to the entry array.
        var count = Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(31f)!.Value;
        var offsets = Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(31f)!.Value;
        var scan = a.CreateLabel();
        var next = a.CreateLabel();
        var found = a.CreateLabel();
        var slow = a.CreateLabel();
        var join = a.CreateLabel();
        // rax keeps the object's class on the scan, because the found branch builds the vtable
        // entry address from it.
        a.mov(rax, __qword_ptr[rbx]);
        a.LoadSlot(rdx, target.Assembly.Game.TypeInfoSlot(target));
        a.movzx(r8d, __word_ptr[rax + (int)count]);
        a.xor(r9d, r9d);
        // An empty interface-offsets table goes straight to the slow path without reading the
        // array pointer.
        a.test(r8, r8);
        a.je(slow);
        a.mov(r10, __qword_ptr[rax + (int)offsets]);
        a.Label(ref scan);
        // Each entry is 16 bytes, with the interface class at +0 and a 32-bit offset at +8. For
        // example, index 2 is compared at r10+32.
        a.mov(r11, r9);
        a.shl(r11, 4);
        a.cmp(__qword_ptr[r10 + r11], rdx);
        a.je(found);
        a.Label(ref next);
        a.inc(r9);
        a.cmp(r9, r8);
        a.jb(scan);
        a.Label(ref slow);
        // rdx still holds the target's class, so the slow path receives (obj, itf, slot) in rcx,
        // rdx and r8d. Whatever it returns in rax stands in for the computed entry address at
        // join.
        a.mov(rcx, rbx);
        a.mov(r8d, slot);
        a.call(slowPath.Address);
        a.jmp(join);
        a.Label(ref found);
        // The offset is sign-extended, added to the slot and scaled by 16. With offset 4 and slot
        // 1, the entry lies at klass + ClassVTableOffset + 80.
        a.movsxd(rcx, __dword_ptr[r10 + r11 + 8]);
        a.add(rcx, slot);
        a.shl(rcx, 4);
        a.lea(rax, __[rax + rcx + GameVirtuals.ClassVTableOffset]);
        a.Label(ref join);
    }

    /// <summary>
    /// IL2CPP's outlined interface invoker Invoke(slot, itf, obj, ...): the scan on obj's class, the slow path's call,
    /// then `jmp r8` to vtable[offset + slot].methodPtr with (obj, method), or with (obj, n, method, f) where
    /// <paramref name="floatOnStack"/> (InterfaceActionInvoker2&lt;int, float&gt;: n in r9, f on the stack).
    /// </summary>
    private static void OutlinedInvoker(Assembler a, GameFunction slowPath, bool floatOnStack)
    {
        var count = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(31f)!.Value;
        var offsets = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(31f)!.Value;
        var scan = a.CreateLabel();
        var slow = a.CreateLabel();
        var dispatch = a.CreateLabel();
        var found = a.CreateLabel();
        // rbx, and rsi for the float form, are saved into the caller's shadow space rather than
        // pushed, so only the push of rdi and the 32-byte reserve move rsp, 40 bytes in all. The
        // stack-passed f, at entry rsp+0x28, is therefore read at rsp+80, and the saved registers
        // at rsp+48 and rsp+56.
        a.mov(__qword_ptr[rsp + 8], rbx);
        if (floatOnStack)
            a.mov(__qword_ptr[rsp + 16], rsi);
        a.push(rdi);
        a.sub(rsp, 32);
        // Arguments arrive as cx = slot, rdx = interface class and r8 = object. rbx takes the
        // class and rdi the object; for the float form esi keeps n, because r9 is reused for the
        // table.
        a.mov(rbx, __qword_ptr[r8]);
        a.xor(r10d, r10d);
        if (floatOnStack)
            a.mov(esi, r9d);
        a.mov(rdi, r8);
        a.movzx(r11d, __word_ptr[rbx + count]);
        // The index starts at 0, so comparing it with the count sends an empty table to the slow
        // path.
        a.cmp(r10w, r11w);
        a.jae(slow);
        a.mov(r9, __qword_ptr[rbx + offsets]);
        a.Label(ref scan);
        a.movzx(eax, r10w);
        a.add(rax, rax);
        a.cmp(__qword_ptr[r9 + rax * 8], rdx);
        a.je(found);
        a.inc(r10w);
        a.cmp(r10w, r11w);
        a.jb(scan);
        a.Label(ref slow);
        // The slow path gets (obj, itf, slot) with rdx untouched and the slot zero-extended from
        // cx.
        a.movzx(r8d, cx);
        a.mov(rcx, rdi);
        a.call(slowPath.Address);
        a.Label(ref dispatch);
        // At dispatch, rax points at a vtable entry. The method pointer at +0 goes to r8 as the
        // jump target, and the method at +8 goes to rdx, or to r9 when n occupies edx.
        a.mov(r8, __qword_ptr[rax]);
        if (floatOnStack)
        {
            a.mov(edx, esi);
            a.mov(r9, __qword_ptr[rax + 8]);
        }
        else
            a.mov(rdx, __qword_ptr[rax + 8]);
        a.mov(rcx, rdi);
        if (floatOnStack)
            a.movss(xmm2, __dword_ptr[rsp + 80]);
        // Callee-saved registers are restored and the frame is released before `jmp r8`, so the
        // target returns directly to the invoker's caller.
        a.mov(rbx, __qword_ptr[rsp + 48]);
        if (floatOnStack)
            a.mov(rsi, __qword_ptr[rsp + 56]);
        a.add(rsp, 32);
        a.pop(rdi);
        a.jmp(r8);
        a.Label(ref found);
        a.movzx(edx, r10w);
        a.add(rdx, rdx);
        a.movzx(ecx, cx);
        // The found branch repeats LookUp's arithmetic on 16-bit indices: offset plus slot,
        // sign-extended by cdqe, times 16, plus ClassVTableOffset and the class.
        a.mov(eax, __dword_ptr[r9 + rdx * 8 + 8]);
        a.add(eax, ecx);
        a.cdqe();
        a.shl(rax, 4);
        a.add(rax, GameVirtuals.ClassVTableOffset);
        a.add(rax, rbx);
        a.jmp(dispatch);
    }

    [Fact]
    public void InterfaceCallsThroughTheOffsetScanBecomeCallvirtAndAClassTargetStaysRefused()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            const MethodAttributes Slot = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.HideBySig | MethodAttributes.NewSlot;
            var area = calc.Assembly.AddType("Game", "IArea", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract, null);
            area.AddMethod("Area", Slot, corlib.Int32);
            area.AddMethod("Ratio", Slot, corlib.Single, [("k", corlib.Single)]);
            area.AddMethod("Size", Slot, corlib.Single);
            area.AddMethod("Name", Slot, corlib.Object);
            area.AddMethod("Nudge", Slot, corlib.Void, [("n", corlib.Int32), ("f", corlib.Single)]);
            area.AddMethod("Sum", Slot, corlib.Int64, [("a", corlib.Int64), ("b", corlib.Int64), ("c", corlib.Int64), ("d", corlib.Int64)]);
            var shape = calc.Assembly.AddType("Game", "Shape", TypeAttributes.Public, corlib.Object);
            shape.AddMethod("Area", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, corlib.Int32, [], a => { a.xor(eax, eax); a.ret(); });
            // Square implements IArea with a body for every slot. Shape has an Area of its own but
            // implements no interface.
            var square = calc.Assembly.AddType("Game", "Square", TypeAttributes.Public, corlib.Object).AddInterface(area);
            const MethodAttributes Implementation = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot;
            square.AddMethod("Area", Implementation, corlib.Int32, [], a => { a.mov(eax, 4); a.ret(); });
            square.AddMethod("Ratio", Implementation, corlib.Single, [("k", corlib.Single)], a => a.ret());
            square.AddMethod("Size", Implementation, corlib.Single, [], a => a.ret());
            square.AddMethod("Name", Implementation, corlib.Object, [], a => { a.mov(rax, rcx); a.ret(); });
            square.AddMethod("Nudge", Implementation, corlib.Void, [("n", corlib.Int32), ("f", corlib.Single)], a => a.ret());
            square.AddMethod("Sum", Implementation, corlib.Int64, [("a", corlib.Int64), ("b", corlib.Int64), ("c", corlib.Int64), ("d", corlib.Int64)], a => { a.mov(rax, rdx); a.ret(); });
            // The runtime's GetInterfaceInvokeDataFromVTableSlowPath(obj, itf, slot): here it finds nothing.
            var slowPath = calc.Assembly.Game.AddFunction("GetInterfaceInvokeDataFromVTableSlowPath", a => { a.movzx(r8d, r8w); a.xor(eax, eax); a.ret(); });

            // Each site built by Call shares one frame and one LookUp, and its callback loads the
            // argument registers from rax, rbx and rsi before the indirect call. The slow path
            // stub it can reach zero-extends the slot and returns zero in rax.
            void Call(string name, GameType returnType, GameParameter[] parameters, GameType target, int slot, Action<Assembler> arguments) =>
                calc.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, returnType, parameters, a =>
                {
                    // Two pushes plus 0x38 keep rsp 16-aligned at the call and leave room for
                    // stack arguments at 0x20 and 0x28. rbx keeps the object and rsi the second
                    // parameter, because LookUp overwrites rcx and rdx.
                    a.push(rbx);
                    a.push(rsi);
                    a.sub(rsp, 0x38);
                    a.mov(rbx, rcx);
                    a.mov(rsi, rdx);
                    LookUp(a, target, slot, slowPath);
                    arguments(a);
                    a.call(__qword_ptr[rax]);
                    a.add(rsp, 0x38);
                    a.pop(rsi);
                    a.pop(rbx);
                    a.ret();
                });

            // int AreaOf(IArea s) => s.Area();
            Call("AreaOf", corlib.Int32, [("s", area)], area, 0, a => { a.mov(rdx, __qword_ptr[rax + 8]); a.mov(rcx, rbx); });
            // float Half(IArea s) => s.Ratio(0.5f);
            Call("Half", corlib.Single, [("s", area)], area, 1, a =>
            {
                // Ratio's k is the second argument, so it travels in xmm1, and the method from
                // [rax+8] is the third, in r8. The constant loaded through ecx is the 0.5f of the
                // source comment and lifts to Ldc_R4.
                a.mov(r8, __qword_ptr[rax + 8]);
                a.mov(ecx, 0x3F000000);
                a.movd(xmm1, ecx);
                a.mov(rcx, rbx);
            });
            // long Total(IArea s, long x) => s.Sum(x, 1, 2, x);
            Call("Total", corlib.Int64, [("s", area), ("x", corlib.Int64)], area, 5, a =>
            {
                // Sum takes four long arguments after this, so d and the method go on the stack at
                // 0x20 and 0x28, above the shadow space. rcx serves as a temporary before it
                // receives the object last.
                a.mov(rcx, __qword_ptr[rax + 8]);
                a.mov(__qword_ptr[rsp + 0x28], rcx);
                a.mov(__qword_ptr[rsp + 0x20], rsi);
                a.mov(r9d, 2);
                a.mov(r8d, 1);
                a.mov(rdx, rsi);
                a.mov(rcx, rbx);
            });
            // An outlined invoker, as IL2CPP emits for an interface getter: the scan on rcx, the slow path, `jmp [rax]`.
            var invoker = calc.Assembly.Game.AddFunction("InterfaceFuncInvoker0_Invoke_Area", a =>
            {
                var count = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(31f)!.Value;
                var offsets = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(31f)!.Value;
                var scan = a.CreateLabel();
                var found = a.CreateLabel();
                var slow = a.CreateLabel();
                var join = a.CreateLabel();
                a.push(rbx);
                a.sub(rsp, 0x20);
                a.mov(rbx, rcx);
                // This invoker scans for a fixed interface and slot 0, so the found branch adds no
                // slot and the slow path passes r8d = 0.
                a.mov(rax, __qword_ptr[rcx]);
                a.movzx(r8d, __word_ptr[rax + count]);
                a.test(r8d, r8d);
                a.je(slow);
                a.mov(r9, __qword_ptr[rax + offsets]);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                a.xor(r10d, r10d);
                a.Label(ref scan);
                a.mov(r11, r10);
                a.shl(r11, 4);
                a.cmp(__qword_ptr[r9 + r11], rdx);
                a.je(found);
                a.inc(r10w);
                a.cmp(r10w, r8w);
                a.jb(scan);
                a.Label(ref slow);
                a.mov(rcx, rbx);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                a.xor(r8d, r8d);
                a.call(slowPath.Address);
                a.jmp(join);
                a.Label(ref found);
                a.mov(ecx, __dword_ptr[r9 + r11 + 8]);
                a.shl(rcx, 4);
                a.lea(rax, __[rax + rcx + GameVirtuals.ClassVTableOffset]);
                a.Label(ref join);
                // Both paths meet at join with rax on the entry, and the tail jump through [rax]
                // passes (obj, method), so Area returns straight to AreaVia.
                a.mov(rdx, __qword_ptr[rax + 8]);
                a.mov(rcx, rbx);
                a.add(rsp, 0x20);
                a.pop(rbx);
                a.jmp(__qword_ptr[rax]);
            });
            // int AreaVia(IArea s) => s.Area();
            calc.AddMethod("AreaVia", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("s", area)], a =>
            {
                a.sub(rsp, 0x28);
                a.call(invoker.Address);
                // The inc after the call is expected to lift as Ldc_I4_1 and Add.
                a.inc(eax);
                a.add(rsp, 0x28);
                a.ret();
            });
            // IL2CPP's outlined InterfaceFuncInvoker0<R>::Invoke(slot, itf, obj).
            var generic = calc.Assembly.Game.AddFunction("InterfaceFuncInvoker0_Invoke", a => OutlinedInvoker(a, slowPath, floatOnStack: false));
            // int AreaOutlined(IArea s) => s.Area() + 2;
            calc.AddMethod("AreaOutlined", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("s", area)], a =>
            {
                a.sub(rsp, 0x28);
                // The outlined invoker takes (slot, itf, obj): ecx = 0 for Area, rdx = IArea's
                // class and r8 = s.
                a.mov(r8, rcx);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                a.xor(ecx, ecx);
                a.call(generic.Address);
                a.add(eax, 2);
                a.add(rsp, 0x28);
                a.ret();
            });
            // float SizeOutlined(IArea s) => s.Size() * 2f;
            calc.AddMethod("SizeOutlined", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("s", area)], a =>
            {
                a.sub(rsp, 0x28);
                a.mov(r8, rcx);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                // Slot 2 selects Size. addss xmm0, xmm0 doubles the result by adding it to itself,
                // so the lifted result is stored in local 0 and loaded twice.
                a.mov(ecx, 2);
                a.call(generic.Address);
                a.addss(xmm0, xmm0);
                a.add(rsp, 0x28);
                a.ret();
            });
            // object NameOf(IArea s) => s.Name();  the scan inlined in tail position, both paths ending in `jmp r8`.
            calc.AddMethod("NameOf", MethodAttributes.Public | MethodAttributes.Static, corlib.Object, [("s", area)], a =>
            {
                var count = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsCountOffset(31f)!.Value;
                var offsets = (int)Il2CppClassUsefulOffsets.GetInterfaceOffsetsOffset(31f)!.Value;
                var scan = a.CreateLabel();
                var slow = a.CreateLabel();
                var found = a.CreateLabel();
                a.push(rbx);
                a.sub(rsp, 0x20);
                a.mov(rbx, rcx);
                a.mov(r10, __qword_ptr[rbx]);
                // Here the index lives in cx and the class in r10. Name's slot, 3, is added in the
                // found branch and passed in r8d on the slow path.
                a.xor(ecx, ecx);
                a.LoadSlot(r9, calc.Assembly.Game.TypeInfoSlot(area));
                a.movzx(edx, __word_ptr[r10 + count]);
                a.cmp(cx, dx);
                a.jae(slow);
                a.mov(r8, __qword_ptr[r10 + offsets]);
                a.Label(ref scan);
                a.movzx(eax, cx);
                a.add(rax, rax);
                a.cmp(__qword_ptr[r8 + rax * 8], r9);
                a.je(found);
                a.inc(cx);
                a.cmp(cx, dx);
                a.jb(scan);
                a.Label(ref slow);
                a.mov(r8d, 3);
                a.mov(rdx, r9);
                a.mov(rcx, rbx);
                a.call(slowPath.Address);
                // Both exits restore rbx and the frame and end in `jmp r8` with rcx = obj and rdx
                // = method. The site has no return of its own, yet the expected body still ends in
                // Callvirt and Ret.
                a.mov(rcx, rbx);
                a.mov(r8, __qword_ptr[rax]);
                a.mov(rdx, __qword_ptr[rax + 8]);
                a.add(rsp, 0x20);
                a.pop(rbx);
                a.jmp(r8);
                a.Label(ref found);
                a.movzx(ecx, cx);
                a.add(rcx, rcx);
                a.mov(eax, __dword_ptr[r8 + rcx * 8 + 8]);
                a.mov(rcx, rbx);
                a.add(eax, 3);
                a.cdqe();
                a.shl(rax, 4);
                a.add(rax, GameVirtuals.ClassVTableOffset);
                a.add(rax, r10);
                a.mov(r8, __qword_ptr[rax]);
                a.mov(rdx, __qword_ptr[rax + 8]);
                a.add(rsp, 0x20);
                a.pop(rbx);
                a.jmp(r8);
            });
            // IL2CPP's outlined InterfaceActionInvoker2<int, float>::Invoke(slot, itf, obj, n, f), f on the stack.
            var floatInvoker = calc.Assembly.Game.AddFunction("InterfaceActionInvoker2_Invoke", a => OutlinedInvoker(a, slowPath, floatOnStack: true));
            // void NudgeOf(IArea s, int n, float f) => s.Nudge(n, f);
            calc.AddMethod("NudgeOf", MethodAttributes.Public | MethodAttributes.Static, corlib.Void, [("s", area), ("n", corlib.Int32), ("f", corlib.Single)], a =>
            {
                a.sub(rsp, 0x38);
                // f is the third parameter, so it arrives in xmm2 and is stored as the fifth
                // argument at rsp+0x20. n moves from edx to r9d, and slot 4 selects Nudge.
                a.movss(__dword_ptr[rsp + 0x20], xmm2);
                a.mov(r9d, edx);
                a.mov(r8, rcx);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(area));
                a.mov(ecx, 4);
                a.call(floatInvoker.Address);
                a.add(rsp, 0x38);
                a.ret();
            });
            // The refused input: the same scan for a class, Shape.
            Call("NotAnInterface", corlib.Int32, [("s", shape)], shape, 0, a => { a.mov(rdx, __qword_ptr[rax + 8]); a.mov(rcx, rbx); });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        // Each expected body loads this as Ldarg_0, then the call's arguments in order, and
        // constants appear as bare Ldc opcodes.
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Area", "Ret"], game.Body("AreaOf"));
        Assert.Equal(["Ldarg_0", "Ldc_R4", "Callvirt IArea::Ratio", "Ret"], game.Body("Half"));
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Ldc_I8", "Ldc_I8", "Ldarg_1", "Callvirt IArea::Sum", "Ret"], game.Body("Total"));
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Area", "Ldc_I4_1", "Add", "Ret"], game.Body("AreaVia"));
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Area", "Ldc_I4_2", "Add", "Ret"], game.Body("AreaOutlined"));
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Size", "Stloc_0", "Ldloc_0", "Ldloc_0", "Add", "Ret"], game.Body("SizeOutlined"));
        Assert.Equal(["Ldarg_0", "Callvirt IArea::Name", "Ret"], game.Body("NameOf"));
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Ldarg_2", "Callvirt IArea::Nudge", "Ret"], game.Body("NudgeOf"));
        // Shape is a class, so even a well-formed offset scan for it must leave NotAnInterface
        // without any Callvirt.
        Assert.DoesNotContain(game.Body("NotAnInterface"), row => row.Contains("Callvirt"));
    }
}
