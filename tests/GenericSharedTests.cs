using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using LibCpp2IL.BinaryStructures;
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
            // The definition is the shared body: its store into the cell is its result.
            Assert.Equal(["Ldarg_0", "Ldfld !0 Game.Box`1<!0>::value", "Ret"], Bodies.Of(module, "Game.Box`1", "Get", output));
            Assert.Equal(["Ldarg_0", "Callvirt !0 Game.Box`1<System.String>::Get()", "Ret"], Bodies.Of(module, "Game.User", "Take", output));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
    /// <summary>
    /// `long Fetch(Lookup&lt;int, Big&gt; l, int k) { var v = l.Get(k); return v.a + v.b; }` where Lookup&lt;TKey, TValue&gt;.Get
    /// runs as its fully shared body: the key goes by the address of a frame cell (rdx), the 16-byte result comes back in
    /// another (r8, filled by memcpy), the method info of Get on &lt;int, Big&gt; goes in r9. The call takes the key and its
    /// result is the struct the caller reads. Half reads only the first half of the result, which the shared value call
    /// recovery refuses; the frame passes read the call as one returning through a leading buffer. A result of 8 bytes or
    /// fewer (Peek on &lt;int, int&gt;, Name on &lt;string, string&gt;), which it refuses too, is the call's value. The definitions are
    /// the shared bodies: Get returns the field its memcpy copies into the cell, Put stores the item it copies by address.
    /// </summary>
    [Fact]
    public void ACallIntoAFullySharedBodyTakesItsKeyAndReturnsItsStruct()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            var big = asm.AddType("Game", "Big", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            big.AddField("a", c.Int64, FieldAttributes.Public);
            big.AddField("b", c.Int64, FieldAttributes.Public);
            var lookup = asm.AddType("Game", "Lookup`2", TypeAttributes.Public, c.Object);
            var key = lookup.AddGenericParameter("TKey");
            var value = lookup.AddGenericParameter("TValue");
            lookup.AddField("value", value, FieldAttributes.Private);
            var get = lookup.AddMethod("Get", MethodAttributes.Public, value, [("key", key)]);
            lookup.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, key));
            lookup.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, value));
            // The C runtime's memcpy as the block-copy helpers are recognised: dispatch on the length through a register.
            var memcpy = game.AddFunction("memcpy", a =>
            {
                var loop = a.CreateLabel();
                var done = a.CreateLabel();
                a.mov(rax, rcx); a.cmp(r8, 0x10); a.lea(r10, __[loop]); a.jmp(r10);
                a.Label(ref loop);
                a.test(r8, r8); a.je(done);
                a.mov(r9b, __byte_ptr[rdx]); a.mov(__byte_ptr[rcx], r9b);
                a.inc(rcx); a.inc(rdx); a.dec(r8); a.jmp(loop);
                a.Label(ref done);
                a.ret();
            });
            var shared = game.FullySharedGenericType();
            var getShared = game.AddGenericInstance(get, [shared, shared], code: a =>
            {
                a.sub(rsp, 0x28);
                a.lea(rdx, __[rcx + 0x10]); a.mov(rcx, r8); a.mov(r8d, 16);
                a.call(memcpy.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
            // Put(TValue item): the item comes by address (rdx) and is copied into the field, its size read from the class
            // of TValue (methodInfo->klass->rgctx_data[1]->actualSize).
            var put = lookup.AddMethod("Put", MethodAttributes.Public, c.Void, [("item", value)]);
            game.AddGenericInstance(put, [shared, shared], code: a =>
            {
                a.sub(rsp, 0x28);
                a.mov(rax, __qword_ptr[r8 + 0x20]); a.mov(rax, __qword_ptr[rax + 0xC0]); a.mov(rax, __qword_ptr[rax + 8]);
                a.lea(rcx, __[rcx + 0x10]); a.mov(r8d, __dword_ptr[rax + 0x100]);
                a.call(memcpy.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
            var getBig = game.MethodSpec(get, [c.Int32, big]);
            var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
            foreach (var whole in new[] { true, false })
                user.AddMethod(whole ? "Fetch" : "Half", MethodAttributes.Public | MethodAttributes.Static, c.Int64,
                    [("l", lookup.MakeGenericType(c.Int32, big)), ("k", c.Int32)], a =>
                {
                    a.sub(rsp, 0x48);
                    a.mov(eax, edx);
                    a.LoadSlot(r9, game.MethodRefSlot(getBig));
                    a.lea(r8, __[rsp + 0x30]);
                    a.lea(rdx, __[rsp + 0x28]);
                    a.mov(__dword_ptr[rsp + 0x28], eax);
                    a.call(getShared.Address);
                    a.mov(rax, __qword_ptr[rsp + 0x30]);
                    if (whole)
                    {
                        a.mov(rdx, __qword_ptr[rsp + 0x38]);
                        a.add(rax, rdx);
                    }
                    a.add(rsp, 0x48);
                    a.ret();
                });

            // `int Peek(Lookup<int, int> l, int k) => l.Get(k)` and Name on <string, string>: results too small for the recovery.
            foreach (var (name, arg) in new[] { ("Peek", c.Int32), ("Name", c.String) })
                user.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, arg, [("l", lookup.MakeGenericType(arg, arg)), ("k", arg)], a =>
                {
                    var wide = arg == c.String;
                    a.sub(rsp, 0x48);
                    a.LoadSlot(r9, game.MethodRefSlot(game.MethodSpec(get, [arg, arg])));
                    a.mov(rax, rdx); a.lea(r8, __[rsp + 0x30]); a.lea(rdx, __[rsp + 0x28]);
                    if (wide) a.mov(__qword_ptr[rsp + 0x28], rax); else a.mov(__dword_ptr[rsp + 0x28], eax);
                    a.call(getShared.Address);
                    if (wide) a.mov(rax, __qword_ptr[rsp + 0x30]); else a.mov(eax, __dword_ptr[rsp + 0x30]);
                    a.add(rsp, 0x48);
                    a.ret();
                });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            // The definition is the shared body: the field its memcpy copies into the cell is its result.
            Assert.Equal(["Ldarg_0", "Ldfld !1 Game.Lookup`2<!0, !1>::value", "Ret"], Bodies.Of(module, "Game.Lookup`2", "Get", output));
            Assert.Equal(["Ldarg_0", "Ldarg_1", "Stfld !1 Game.Lookup`2<!0, !1>::value", "Ret"], Bodies.Of(module, "Game.Lookup`2", "Put", output));
            const string Get = "Callvirt !1 Game.Lookup`2<System.Int32, Game.Big>::Get(!0)";
            var fetch = Bodies.Of(module, "Game.User", "Fetch", output);
            Assert.Equal(["Ldarg_0", "Ldarg_1", Get, "Stloc_2", "Ldloca_S V_2", "Ldfld System.Int64 Game.Big::a", "Stloc_0",
                "Ldloca_S V_2", "Ldfld System.Int64 Game.Big::b", "Stloc_1", "Ldloc_0", "Ldloc_1", "Add", "Ret"], fetch);
            // Refused by the caller proof, the call is read by the frame passes: the key stored after its cell's address
            // was taken, the result cell as the return buffer whose first field is read.
            Assert.Equal(["Ldarg_0", "Ldarg_1", Get, "Stloc_0", "Ldloca_S V_0", "Ldfld System.Int64 Game.Big::a", "Ret"],
                Bodies.Of(module, "Game.User", "Half", output));
            // A result of 8 bytes or fewer read from its cell is the call's value; a string key goes by address as an int does.
            var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(outDir, "Assembly-CSharp.dll"))));
            foreach (var (name, type, item) in new[] { ("Peek", "System.Int32", (object)7), ("Name", "System.String", "seven") })
            {
                Assert.Equal(["Ldarg_0", "Ldarg_1", $"Callvirt !1 Game.Lookup`2<{type}, {type}>::Get(!0)", "Ret"], Bodies.Of(module, "Game.User", name, output));
                var l = RuntimeHelpers.GetUninitializedObject(loaded.GetType("Game.Lookup`2")!.MakeGenericType(item.GetType(), item.GetType()));
                l.GetType().GetField("value", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(l, item);
                Assert.Equal(item, loaded.GetType("Game.User")!.GetMethod(name)!.Invoke(null, [l, item]));
            }
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
