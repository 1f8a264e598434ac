/*
 * Hand-assembles inlined "as" and cast type tests against a three-level Animal, Dog, Puppy
 * hierarchy. After Program.Main runs, it checks which tests become Isinst and Castclass and which
 * are left alone.
 */
using System.Reflection;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InlinedCastTests
{
    [Fact]
    public void InlinedHierarchyTestsReturningTheValueBecomeIsinstAndCastclass()
    {
        // o as Dog and (Dog)o inlined: null test, the depth guard on a->klass, the hierarchy entry at Dog's depth against
        // Dog's class; the miss returns null (as) or raises InvalidCastException (cast), the hit returns o. AsMixed reads
        // Dog's depth but compares the entry with Puppy's class: no instance test, refused.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var animal = calc.Assembly.AddType("Game", "Animal", TypeAttributes.Public, corlib.Object);
            var dog = calc.Assembly.AddType("Game", "Dog", TypeAttributes.Public, animal);
            var puppy = calc.Assembly.AddType("Game", "Puppy", TypeAttributes.Public, dog);
            // Emits the shared check: it loads o's class into rax, compares that class's byte at
            // 0x130 with depthOf's, and jumps to no when o's is smaller. It then compares the
            // hierarchy table entry at index depth minus one with entry's class; for a depth of 3
            // that is the qword at table+16. The caller adds the final jne.
            void Test(Iced.Intel.Assembler a, GameType depthOf, GameType entry, Iced.Intel.Label no)
            {
                a.mov(rax, __qword_ptr[rcx]);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(depthOf));
                a.LoadSlot(r9, calc.Assembly.Game.TypeInfoSlot(entry));
                a.movzx(r8d, __byte_ptr[rdx + 0x130]);
                a.cmp(__byte_ptr[rax + 0x130], r8b);
                a.jb(no);
                a.mov(rax, __qword_ptr[rax + 0xC8]);
                a.cmp(__qword_ptr[rax + r8 * 8 - 8], r9);
            }
            const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
            calc.AddMethod("AsDog", Static, dog, [("o", corlib.Object)], a =>
            {
                var no = a.CreateLabel();
                // A null o skips the test and returns null through no, which matches what "as"
                // yields for null.
                a.test(rcx, rcx); a.je(no);
                Test(a, dog, dog, no); a.jne(no);
                a.mov(rax, rcx); a.ret();
                a.Label(ref no); a.xor(eax, eax); a.ret();
            });
            calc.AddMethod("ToDog", Static, dog, [("o", corlib.Object)], a =>
            {
                var ok = a.CreateLabel(); var fail = a.CreateLabel();
                a.sub(rsp, 0x28);
                // For a cast, a null o jumps straight to ok and is returned, while a failed test
                // reaches the raise. The 0x28 frame is needed only for that call.
                a.test(rcx, rcx); a.je(ok);
                Test(a, dog, dog, fail); a.jne(fail);
                a.Label(ref ok); a.mov(rax, rcx); a.add(rsp, 0x28); a.ret();
                a.Label(ref fail); a.call(RuntimeThrowHelpers.RaiseInvalidCastException); a.int3();
            });
            calc.AddMethod("AsMixed", Static, dog, [("o", corlib.Object)], a =>
            {
                var no = a.CreateLabel();
                a.test(rcx, rcx); a.je(no);
                // Here depthOf and entry differ, so the test does not check against a single
                // class, and the lifted body must not contain Isinst.
                Test(a, dog, puppy, no); a.jne(no);
                a.mov(rax, rcx); a.ret();
                a.Label(ref no); a.xor(eax, eax); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        Assert.Equal(["Ldarg_0", "Isinst ::Dog", "Ret"], game.Body("AsDog"));
        Assert.Equal(["Ldarg_0", "Castclass ::Dog", "Ret"], game.Body("ToDog"));
        Assert.DoesNotContain(game.Body("AsMixed"), row => row.StartsWith("Isinst"));
    }
}
