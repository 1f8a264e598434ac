/*
 * Checks two delegate shapes. Construction from a method definition slot is expected to become
 * Ldftn plus Newobj. An invoke through pointers read from the delegate is expected to become a
 * Callvirt of Invoke, with its float argument and float result intact.
 */
using System.Reflection;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InterfaceAndDelegateTests
{
    [Fact]
    public void ADelegateBuiltFromAMethodDefSlotIsLdftnAndNewobj()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            const MethodAttributes Constructor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.HideBySig;
            var pair = calc.Assembly.AddType("Game", "Pair", TypeAttributes.Public | TypeAttributes.Sealed, corlib.MulticastDelegate);
            // Pair's constructor takes the target object and a native-int method. Its body is a
            // bare ret; the construction code only calls its address.
            var pairConstructor = pair.AddMethod(".ctor", Constructor, corlib.Void, [("object", corlib.Object), ("method", corlib.IntPtr)], a => a.ret());
            pair.AddMethod("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, corlib.Int32,
                [("a", corlib.Int32), ("b", corlib.Int32)], a => a.ret());
            var adder = calc.Assembly.AddType("Game", "Adder", TypeAttributes.Public, corlib.Object);
            var add = adder.AddMethod("Add", MethodAttributes.Public, corlib.Int32, [("a", corlib.Int32), ("b", corlib.Int32)],
                a => { a.lea(eax, __[rdx + r8]); a.ret(); });
            var mul = adder.AddMethod("Mul", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("a", corlib.Int32), ("b", corlib.Int32)],
                a => { a.mov(eax, ecx); a.imul(eax, edx); a.ret(); });

            // static Pair Bound(Adder t) => new Pair(t.Add);   static Pair Open() => new Pair(Adder.Mul);
            void Construct(string name, GameMethod target, bool bound) =>
                calc.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, pair, bound ? [("t", adder)] : [], a =>
                {
                    // rbx and rdi are callee-saved, so they keep the new object and t across both
                    // calls. Two pushes plus 0x28 leave rsp 16-aligned at each call.
                    a.push(rbx);
                    a.push(rdi);
                    a.sub(rsp, 0x28);
                    a.mov(rdi, rcx);
                    a.LoadSlot(rcx, calc.Assembly.Game.TypeInfoSlot(pair));
                    a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                    a.mov(rbx, rax);
                    // The constructor receives the new object in rcx, t or zero in rdx, the
                    // target's method definition slot in r8, and zero in r9. The zero rdx is what
                    // yields Ldnull for Open.
                    a.LoadSlot(r8, calc.Assembly.Game.MethodDefSlot(target));
                    if (bound)
                        a.mov(rdx, rdi);
                    else
                        a.xor(edx, edx);
                    a.mov(rcx, rax);
                    a.xor(r9d, r9d);
                    a.call(pairConstructor.Address);
                    a.mov(rax, rbx);
                    a.add(rsp, 0x28);
                    a.pop(rdi);
                    a.pop(rbx);
                    a.ret();
                });
            Construct("Bound", add, true);
            Construct("Open", mul, false);
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        Assert.Equal(["Ldarg_0", "Ldftn Adder::Add", "Newobj Pair::.ctor", "Ret"], game.Body("Bound"));
        Assert.Equal(["Ldnull", "Ldftn Adder::Mul", "Newobj Pair::.ctor", "Ret"], game.Body("Open"));
    }

    [Fact]
    public void ADelegateInvokeWithAFloatArgumentAndResultKeepsBoth()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var mix = calc.Assembly.AddType("Game", "Mix", TypeAttributes.Public | TypeAttributes.Sealed, corlib.MulticastDelegate);
            mix.AddMethod("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, corlib.Single,
                [("f", corlib.Single), ("n", corlib.Int32)], a => a.ret());

            // static float Blend(Mix m, float f, int n) => m(f, n) + 1f;
            // invoke_impl(method_code, f, n, method), read from the delegate at 0x18, 0x40 and 0x28.
            calc.AddMethod("Blend", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("m", mix), ("f", corlib.Single), ("n", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x28);
                // rax and r9 are both read while rcx still points at the delegate. Loading rcx
                // from 0x40 last keeps that base from being lost before the other two reads.
                a.mov(rax, __qword_ptr[rcx + 0x18]);
                a.mov(r9, __qword_ptr[rcx + 0x28]);
                a.mov(rcx, __qword_ptr[rcx + 0x40]);
                // f stays in xmm1 and n stays in r8d, their positions in the invoke_impl call, and
                // the float result comes back in xmm0. The constant moved through eax into xmm1
                // supplies the 1f added by addss and is expected as Ldc_R4.
                a.call(rax);
                a.mov(eax, 0x3F800000);
                a.movd(xmm1, eax);
                a.addss(xmm0, xmm1);
                a.add(rsp, 0x28);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        // Ldarg_1 and Ldarg_2 show that both the float and the int argument survive, and Add over
        // Ldc_R4 shows that the float result is kept.
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Ldarg_2", "Callvirt Mix::Invoke", "Ldc_R4", "Add", "Ret"], game.Body("Blend"));
    }
}
