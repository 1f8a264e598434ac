using System.Reflection;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class GenericSharedTests(ITestOutputHelper output)
{
    /// <summary>
    /// `U First&lt;U&gt;(U[] items) => items[0]`: the definition is analysed with the fully shared body, whose
    /// element read (null check, bounds check, [rcx+20h]) is the read of a `!!0[]`.
    /// </summary>
    [Fact]
    public void FirstOfASharedArrayReadsTheElement()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            var util = asm.AddType("Game", "Util", TypeAttributes.Public, c.Object);
            var first = util.AddGenericMethod("First", MethodAttributes.Public | MethodAttributes.Static, ["U"],
                g => (g[0], [("items", g[0].MakeArrayType())]));
            void FirstCode(Iced.Intel.Assembler a, bool wide)
            {
                var nullThrow = a.CreateLabel();
                var rangeThrow = a.CreateLabel();
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                a.cmp(__dword_ptr[rcx + 0x18], 0); a.jbe(rangeThrow);
                if (wide) a.mov(rax, __qword_ptr[rcx + 0x20]); else a.mov(eax, __dword_ptr[rcx + 0x20]);
                a.add(rsp, 0x28); a.ret();
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
                a.Label(ref rangeThrow); a.call(RuntimeThrowHelpers.RaiseIndexOutOfRangeException);
            }
            var firstObject = game.AddGenericInstance(first, [], [c.Object], code: a => FirstCode(a, true));
            game.AddGenericInstance(first, [], [game.FullySharedGenericType()], sharesCodeOf: firstObject);
            util.AddMethod("Head", MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("a", c.Int32.MakeArrayType())],
                a => FirstCode(a, false));

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            Assert.Equal(["Ldarg_0", "Ldc_I4_0", "Ldelem_I4", "Ret"], Bodies.Of(module, "Game.Util", "Head", output));
            Assert.Equal(["Ldarg_0", "Ldc_I4_0", "Ldelem !!0", "Ret"], Bodies.Of(module, "Game.Util", "First", output));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
    /// <summary>
    /// `string Take(Box&lt;string&gt; b) => b.Get()` where Box&lt;T&gt;.Get runs as its fully shared body: the caller passes
    /// the address of a frame cell for the result (rdx) and Get&lt;string&gt;'s method info (r8), and reloads the cell after
    /// the call. With the value model's call stage the reload is the call's result.
    /// </summary>
    [Fact]
    public void ACallIntoAFullySharedBodyReturnsItsReferenceThroughTheOutputCell()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            var box = asm.AddType("Game", "Box`1", TypeAttributes.Public, c.Object);
            var t = box.AddGenericParameter("T");
            box.AddField("value", t, FieldAttributes.Private);
            var get = box.AddMethod("Get", MethodAttributes.Public, t);
            var getShared = game.AddGenericInstance(get, [game.FullySharedGenericType()], code: a =>
            {
                a.mov(rax, __qword_ptr[rcx + 0x10]);
                a.mov(__qword_ptr[rdx], rax);
                a.ret();
            });
            var getString = game.MethodSpec(get, [c.String]);
            var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
            user.AddMethod("Take", MethodAttributes.Public | MethodAttributes.Static, c.String, [("b", box.MakeGenericType(c.String))], a =>
            {
                a.sub(rsp, 0x38);
                a.lea(rdx, __qword_ptr[rsp + 0x20]);
                a.LoadSlot(r8, game.MethodRefSlot(getString));
                a.call(getShared.Address);
                a.mov(rax, __qword_ptr[rsp + 0x20]);
                a.add(rsp, 0x38);
                a.ret();
            });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", "calls");
            try
            {
                Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", null);
            }

            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            Assert.Equal(["Ldarg_0", "Callvirt !0 Game.Box`1<System.String>::Get()", "Ret"], Bodies.Of(module, "Game.User", "Take", output));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
