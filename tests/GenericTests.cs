/*
 * Builds IL2CPP-shaped games whose generic methods have code only on registered instances, where
 * int instances own their code and object and the fully shared placeholder share one body. It then
 * runs Program.Main and checks that the definitions in the produced Assembly-CSharp.dll get
 * bodies. It also checks that calls through MethodRef slots, method rgctx entries and the generic
 * virtual lookup become generic Call or Callvirt instructions. Bodies.Of turns each checked method
 * into opcode-and-operand strings, so every assertion is a plain string-list comparison.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using LibCpp2IL.BinaryStructures;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>
/// The xunit output helper goes to Bodies.Of, which prints every compared body.
/// </summary>
public class GenericTests(ITestOutputHelper output)
{
    /// <summary>
    /// Crate`1&lt;T&gt; (Get, Put, a static Peek reading Holder`1&lt;T&gt;.item through the class rgctx), Util's generic
    /// First/Id/Twice (Twice calls Id&lt;U&gt; through the method rgctx) and Wrong (takes its MethodInfo* from a CLASS
    /// entry): the definitions carry no code, their instances are registered, fully shared ones share one body.
    /// </summary>
    [Fact]
    public void SharedBodiesAreAnalysedOnTheDefinitionsAndRgctxCallsBecomeGenericCalls()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        var game = new GameBuilder();
        var c = game.Corlib;
        var shared = game.FullySharedGenericType();
        var asm = game.AddAssembly("Assembly-CSharp");

        var crate = asm.AddType("Game", "Crate`1", TypeAttributes.Public, c.Object);
        var t = crate.AddGenericParameter("T");
        // value is Crate`1's only instance field, at +0x10 past the object header, where Get and
        // Put read and write it.
        crate.AddField("value", t, FieldAttributes.Private);
        var get = crate.AddMethod("Get", MethodAttributes.Public, t);
        var put = crate.AddMethod("Put", MethodAttributes.Public, c.Void, [("item", t)]);

        var holder = asm.AddType("Game", "Holder`1", TypeAttributes.Public, c.Object);
        var ht = holder.AddGenericParameter("T");
        holder.AddField("count", c.Int32, FieldAttributes.Public | FieldAttributes.Static);
        // Static Peek reaches Holder<T>.count through Crate`1's class rgctx entry 0, registered on
        // the next line.
        var peek = crate.AddMethod("Peek", MethodAttributes.Public | MethodAttributes.Static, c.Int32);
        crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, holder.MakeGenericType(t)));

        var util = asm.AddType("Game", "Util", TypeAttributes.Public, c.Object);
        var first = util.AddGenericMethod("First", MethodAttributes.Public | MethodAttributes.Static, ["U"],
            g => (g[0], [("items", g[0].MakeArrayType())]));
        var id = util.AddGenericMethod("Id", MethodAttributes.Public | MethodAttributes.Static, ["U"],
            g => (g[0], [("x", g[0])]), GenericParameterAttributes.ReferenceTypeConstraint);
        var twice = util.AddGenericMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, ["U"],
            g => (g[0], [("x", g[0])]), GenericParameterAttributes.ReferenceTypeConstraint);
        // Id instantiated over Twice's own U, so Twice's method rgctx entry 0 stands for Id<U> and
        // its call becomes Id<!!0>.
        var idOfTwice = game.MethodSpec(id, [], [twice.GenericParameters[0]]);
        twice.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD, Method: idOfTwice));

        // Registered instances: int has its own code; object and the fully shared placeholder share one body.
        game.AddGenericInstance(get, [c.Int32], code: a => { a.mov(eax, __dword_ptr[rcx + 0x10]); a.ret(); });
        // The int instance reads 4 bytes at +0x10, the object instance 8; only the object code is
        // shared with the placeholder.
        var getObject = game.AddGenericInstance(get, [c.Object], code: a => { a.mov(rax, __qword_ptr[rcx + 0x10]); a.ret(); });
        game.AddGenericInstance(get, [shared], sharesCodeOf: getObject);
        game.AddGenericInstance(put, [c.Int32], code: a => { a.mov(__dword_ptr[rcx + 0x10], edx); a.ret(); });
        var putObject = game.AddGenericInstance(put, [c.Object], code: a => { a.mov(__qword_ptr[rcx + 0x10], rdx); a.ret(); });
        game.AddGenericInstance(put, [shared], sharesCodeOf: putObject);
        // Only the object instance has code; the fully shared instance reuses it, and the
        // assertion is on Crate`1.Peek.
        var peekObject = game.AddGenericInstance(peek, [c.Object], code: a =>
        {
            a.mov(rax, __qword_ptr[rcx + 0x20]);   // methodInfo->klass
            a.mov(rax, __qword_ptr[rax + 0xC0]);   // klass->rgctx_data
            a.mov(rax, __qword_ptr[rax]);          // rgctx[0]: Holder<T>
            a.mov(rax, __qword_ptr[rax + 0xB8]);   // static_fields
            a.mov(eax, __dword_ptr[rax]);          // count
            a.ret();
        });
        game.AddGenericInstance(peek, [shared], sharesCodeOf: peekObject);
        var firstObject = game.AddGenericInstance(first, [], [c.Object], code: a =>
        {
            var nullThrow = a.CreateLabel();
            var rangeThrow = a.CreateLabel();
            a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
            // The length at +0x18 is compared unsigned, so a zero length jumps to the range throw;
            // element 0 of an object array is read at +0x20.
            a.cmp(__dword_ptr[rcx + 0x18], 0); a.jbe(rangeThrow);
            a.mov(rax, __qword_ptr[rcx + 0x20]); a.add(rsp, 0x28); a.ret();
            a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
            a.Label(ref rangeThrow); a.call(RuntimeThrowHelpers.RaiseIndexOutOfRangeException);
        });
        game.AddGenericInstance(first, [], [shared], sharesCodeOf: firstObject);
        var idObject = game.AddGenericInstance(id, [], [c.Object], code: a => { a.mov(rax, rcx); a.ret(); });
        game.AddGenericInstance(id, [], [shared], sharesCodeOf: idObject);
        // x is in rcx, so Twice's MethodInfo* arrives in rdx; its rgctx[0] becomes the hidden
        // argument for Id<object>'s code.
        var twiceObject = game.AddGenericInstance(twice, [], [c.Object], code: a =>
        {
            a.sub(rsp, 0x28);
            a.mov(rax, __qword_ptr[rdx + 0x38]);   // methodInfo->rgctx_data
            a.mov(rdx, __qword_ptr[rax]);          // rgctx[0]: Id<U>
            a.call(idObject.Address);
            a.add(rsp, 0x28);
            a.ret();
        });
        game.AddGenericInstance(twice, [], [shared], sharesCodeOf: twiceObject);
        // Refused: the rgctx entry the call takes its MethodInfo* from is a CLASS entry, not a method.
        var wrong = util.AddGenericMethod("Wrong", MethodAttributes.Public | MethodAttributes.Static, ["U"],
            g => (g[0], [("x", g[0])]), GenericParameterAttributes.ReferenceTypeConstraint);
        // Wrong's only entry is a CLASS entry, yet its body calls through the first qword of that
        // entry as a method pointer.
        wrong.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, holder.MakeGenericType(wrong.GenericParameters[0])));
        var wrongObject = game.AddGenericInstance(wrong, [], [c.Object], code: a =>
        {
            a.sub(rsp, 0x28);
            a.mov(rax, __qword_ptr[rdx + 0x38]);
            a.mov(rdx, __qword_ptr[rax]);
            a.call(__qword_ptr[rdx]);              // methodInfo->methodPointer
            a.add(rsp, 0x28);
            a.ret();
        });
        // The assertion requires that Wrong's body contains no Call of any kind.
        game.AddGenericInstance(wrong, [], [shared], sharesCodeOf: wrongObject);

        var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
        var crateInt = crate.MakeGenericType(c.Int32);
        var getInt = game.MethodSpec(get, [c.Int32]);
        // The crate arrives in rcx and Get<int>'s MethodRef slot goes in rdx as the hidden
        // argument before a tail jump; expected as Callvirt on Crate`1<int>.
        user.AddMethod("UseInt", MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("c", crateInt)], a =>
        {
            a.LoadSlot(rdx, game.MethodRefSlot(getInt));
            a.jmp(getInt.Address);
        });

        var crateObject = crate.MakeGenericType(c.Object);
        var getObj = game.MethodSpec(get, [c.Object]);
        user.AddMethod("UseObject", MethodAttributes.Public | MethodAttributes.Static, c.Object, [("c", crateObject)], a =>
        {
            a.LoadSlot(rdx, game.MethodRefSlot(getObj));
            a.jmp(getObj.Address);
        });
        // The int instance has its own code, which reads element 0 at +0x20 with no checks.
        var firstInt = game.AddGenericInstance(first, [], [c.Int32], code: a => { a.mov(eax, __dword_ptr[rcx + 0x20]); a.ret(); });
        user.AddMethod("FirstInt", MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("items", c.Int32.MakeArrayType())], a =>
        {
            a.LoadSlot(rdx, game.MethodRefSlot(firstInt));
            a.jmp(firstInt.Address);
        });

        var firstString = game.MethodSpec(first, [], [c.String]);
        // The slot names First<string> while the jump goes to the shared object code, so the
        // instance in the emitted call has to come from the slot.
        user.AddMethod("FirstString", MethodAttributes.Public | MethodAttributes.Static, c.String, [("items", c.String.MakeArrayType())], a =>
        {
            a.LoadSlot(rdx, game.MethodRefSlot(firstString));
            a.jmp(firstObject.Address);
        });

        var (binary, metadata) = game.Write(folder);
        var outDir = Path.Combine(folder, "out");
        // Program.Main must succeed here, before the try, so the folder is only deleted once the
        // output module has loaded.
        Assert.Equal(0, Program.Main([binary, metadata, outDir]));
        var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
        try
        {
            string[] Body(string type, string name) => Bodies.Of(module, type, name, output);
            // Get and Put get bodies on the open definition, taken from the code shared by the
            // object and placeholder instances.
            Assert.Equal(["Ldarg_0", "Ldfld !0 Game.Crate`1<!0>::value", "Ret"], Body("Game.Crate`1", "Get"));
            Assert.Equal(["Ldarg_0", "Ldarg_1", "Stfld !0 Game.Crate`1<!0>::value", "Ret"], Body("Game.Crate`1", "Put"));
            // The method rgctx call in Twice becomes a direct generic call to Id over Twice's own
            // type parameter.
            Assert.Equal(["Ldarg_0", "Call !!0 Game.Util::Id<!!0>(!!0)", "Ret"], Body("Game.Util", "Twice"));
            Assert.Equal(["Ldarg_0", "Callvirt !0 Game.Crate`1<System.Int32>::Get()", "Ret"], Body("Game.User", "UseInt"));
            Assert.Equal(["Ldarg_0", "Call !!0 Game.Util::First<System.Int32>(!!0[])", "Ret"], Body("Game.User", "FirstInt"));
            Assert.Equal(["Ldarg_0", "Call !!0 Game.Util::First<System.String>(!!0[])", "Ret"], Body("Game.User", "FirstString"));
            Assert.Equal(["Ldarg_0", "Callvirt !0 Game.Crate`1<System.Object>::Get()", "Ret"], Body("Game.User", "UseObject"));
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<!0>::count", "Ret"], Body("Game.Crate`1", "Peek"));
            // Refused: a call through a CLASS entry must not become a call instruction at all.
            Assert.DoesNotContain(Body("Game.Util", "Wrong"), i => i.StartsWith("Call"));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// `v.Visit&lt;string&gt;(s)` as IL2CPP compiles a generic virtual call: the vtable slot's MethodInfo* and the
    /// MethodRef slot of Visit&lt;string&gt; go to the runtime's lookup helper, whose MethodInfo* result is called
    /// through its virtual method pointer (+8) with itself as the hidden last argument.
    /// </summary>
    [Fact]
    public void GenericVirtualCallBecomesCallvirtOfTheInstance()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            var visitor = asm.AddType("Game", "Visitor", TypeAttributes.Public, c.Object);
            // A virtual newslot generic method, so a call to Visit<string> has to go through the
            // runtime's generic virtual lookup.
            var visit = visitor.AddGenericMethod("Visit", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig,
                ["T"], g => (g[0], [("item", g[0])]));
            // this is in rcx, so the object instance returns item from rdx.
            var visitObject = game.AddGenericInstance(visit, [], [c.Object], code: a => { a.mov(rax, rdx); a.ret(); });
            game.AddGenericInstance(visit, [], [game.FullySharedGenericType()], sharesCodeOf: visitObject);
            var visitString = game.MethodSpec(visit, [], [c.String]);
            // The runtime's generic virtual lookup (unexported): here it hands back the MethodInfo* it was asked for.
            var lookup = game.AddFunction("GetGenericVirtualMethod", a => { a.mov(rax, rdx); a.ret(); });

            var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
            user.AddMethod("Call", MethodAttributes.Public | MethodAttributes.Static, c.String, [("v", visitor), ("s", c.String)], a =>
            {
                // rbx and rsi keep v and s across the lookup call; two pushes plus 0x28 realign
                // rsp for the calls.
                a.push(rbx); a.push(rsi); a.sub(rsp, 0x28);
                a.mov(rbx, rcx); a.mov(rsi, rdx);
                a.mov(rax, __qword_ptr[rcx]);
                // The object's first qword is its class; the MethodInfo* of Visit's vtable slot is
                // read at VTableMethodInfoOffset from it.
                a.mov(rcx, __qword_ptr[rax + visit.VTableMethodInfoOffset()]);
                // The MethodRef slot of Visit<string> is the lookup's second argument and names
                // the instance being called.
                a.LoadSlot(rdx, game.MethodRefSlot(visitString));
                a.call(lookup.Address);
                // The lookup's result goes in r8 as the hidden last argument, and the call goes
                // through its virtual method pointer at +8 with this and s restored.
                a.mov(rcx, rbx); a.mov(rdx, rsi); a.mov(r8, rax);
                a.call(__qword_ptr[rax + 8]);
                a.add(rsp, 0x28); a.pop(rsi); a.pop(rbx); a.ret();
            });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            Assert.Equal(["Ldarg_0", "Ldarg_1", "Callvirt !!0 Game.Visitor::Visit<System.String>(!!0)", "Ret"],
                Bodies.Of(module, "Game.User", "Call", output));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}

/// <summary>A written method's CIL as "OpCode operand" lines (nops left out), printed to the test output.</summary>
internal static class Bodies
{
    /// <summary>
    /// Single throws unless exactly one type has this full name and exactly one of its methods has
    /// this name, so overloaded names cannot be checked this way.
    /// </summary>
    public static string[] Of(ModuleDefinition module, string type, string name, ITestOutputHelper output)
    {
        var method = module.GetAllTypes().Single(t => t.FullName == type).Methods.Single(m => m.Name == name);
        // Nops are dropped; a member operand is written as its full name, a missing operand as
        // nothing, and any other operand by its string form.
        var lines = method.CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand switch
            {
                IMemberDescriptor member => " " + member.FullName,
                null => "",
                var other => " " + other,
            })).ToArray();
        // The method's full name followed by its indented lines goes to the test output before the
        // lines are returned for comparison.
        output.WriteLine(method.FullName + "\n  " + string.Join("\n  ", lines));
        return lines;
    }
}
