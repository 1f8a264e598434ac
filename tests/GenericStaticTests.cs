/*
 * Builds small synthetic IL2CPP games with GameBuilder and hand-written x64 bodies, runs
 * Program.Main on the written binary and metadata, and checks the CIL that comes out in
 * Assembly-CSharp.dll. Those bodies reach generic types' statics through class rgctx entries, a
 * method rgctx entry, TypeInfo slots or a field-address helper. Each shared method is registered
 * once as an object instance with code, plus a fully shared instance that reuses that code, and
 * the assertions are made on the definitions' bodies. Refused shapes are checked only by the
 * absence of any Ldsfld. Each test writes into its own Guid-named temporary folder and deletes it
 * in finally.
 */
using System.Reflection;
using AsmResolver.DotNet;
using LibCpp2IL.BinaryStructures;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>
/// The xunit output helper is passed on to Bodies.Of, so every checked body is also printed to the
/// test log.
/// </summary>
public class GenericStaticTests(ITestOutputHelper output)
{
    /// <summary>
    /// Statics of generic types in shared bodies, each reached through a class rgctx entry. Crate`1.PeekValue reads
    /// Holder`1&lt;T&gt;'s static T; PeekCount reads its int behind a join of the class with a helper's result that
    /// returns it; Pool`1's .cctor takes its class from method->klass through such a join (InitializedTypeInfo) and
    /// stores a new Box into its own static; Cache`1.Mirror stores one own static T into another;
    /// Crate`1.Hit increments Holder`1&lt;T&gt;'s int and Plus adds an argument to it. Reg`1&lt;string&gt;
    /// .get_Shared (class rgctx entry 2) and Util.Get&lt;string&gt; (method rgctx) are inlined into User's callers or
    /// outlined into a stub. The T are class-constrained: a shared body stores such a T as a reference, the one width
    /// the first commit's static layouts give an open parameter. User.ClosedCount reads Loose`1&lt;int&gt;.count through a
    /// TypeInfo slot, at its instance's computed static layout. Refused: Loose`1's unconstrained static T in shared code.
    /// </summary>
    [Fact]
    public void StaticsOfGenericTypesReadThroughTheClassRgctx()
    {
        // The fresh Guid gives each run its own folder, and the finally block deletes the whole
        // tree.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            // Type argument for the fully shared instances: Shared registers one of these next to
            // each object instance, reusing that instance's code.
            var shared = game.FullySharedGenericType();
            var asm = game.AddAssembly("Assembly-CSharp");
            // Returns its argument (rcx) in rax, so both paths of Initialized's join end with the
            // same class pointer in rax.
            var returnsClass = game.AddFunction("InitializedTypeInfo", a => { a.mov(rax, rcx); a.ret(); });
            const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
            const GenericParameterAttributes Class = GenericParameterAttributes.ReferenceTypeConstraint;
            // Adds a static method to type (SpecialName and RTSpecialName too when it is .cctor)
            // and registers an object instance carrying code. It then registers a fully shared
            // instance with sharesCodeOf, so the definition's analysed body comes from that one
            // piece of code.
            void Shared(GameType type, string name, GameType result, Action<Iced.Intel.Assembler> code, GameParameter[]? parameters = null)
            {
                var method = type.AddMethod(name, name == ".cctor" ? Static | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName : Static, result, parameters);
                game.AddGenericInstance(method, [shared], sharesCodeOf: game.AddGenericInstance(method, [c.Object], code: code));
            }
            // Leaves class rgctx entry number entry of the running method's class in rax; for
            // example, entry 2 is read at rgctx_data + 0x10. It expects the hidden MethodInfo* in
            // rcx, so it only fits methods without parameters; Plus therefore inlines the same
            // walk from rdx.
            void ClassEntry(Iced.Intel.Assembler a, int entry)
            {
                a.mov(rax, __qword_ptr[rcx + 0x20]);   // methodInfo->klass
                a.mov(rax, __qword_ptr[rax + 0xC0]);   // klass->rgctx_data
                a.mov(rax, __qword_ptr[rax + entry * 8]);
            }
            void Initialized(Iced.Intel.Assembler a)   // rax = rax once its class is initialised (a join of the two)
            {
                var done = a.CreateLabel();
                // A nonzero cctor_finished jumps straight to done; otherwise the class goes to the
                // helper in rcx, whose result replaces rax. The call needs an aligned frame with
                // shadow space, which its callers set up.
                a.cmp(__dword_ptr[rax + 0xE0], 0);     // cctor_finished
                a.jne(done);
                a.mov(rcx, rax);
                a.call(returnsClass.Address);
                a.Label(ref done);
            }

            // Holder`1's value is a class-constrained T, stored as an 8-byte reference at offset 0
            // of the statics, so count sits at offset 8, where PeekCount, Hit and Plus read it.
            var holder = asm.AddType("Game", "Holder`1", TypeAttributes.Public, c.Object);
            holder.AddField("value", holder.AddGenericParameter("T", Class), FieldAttributes.Public | FieldAttributes.Static);
            holder.AddField("count", c.Int32, FieldAttributes.Public | FieldAttributes.Static);
            // Loose`1's T has no constraint, so a shared body cannot know the width of value; only
            // the closed Loose<int> is read, by ClosedCount.
            var loose = asm.AddType("Game", "Loose`1", TypeAttributes.Public, c.Object);
            loose.AddField("value", loose.AddGenericParameter("T"), FieldAttributes.Public | FieldAttributes.Static);
            loose.AddField("count", c.Int32, FieldAttributes.Public | FieldAttributes.Static);
            var crate = asm.AddType("Game", "Crate`1", TypeAttributes.Public, c.Object);
            var t = crate.AddGenericParameter("T", Class);
            // Entry 0 is Holder<T> and entry 1 is Loose<T>; ClassEntry picks them by position, so
            // this order is what the bodies below rely on.
            crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, holder.MakeGenericType(t)));
            crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, loose.MakeGenericType(t)));
            // Entry 0, then static_fields at +0xB8, then the 8 bytes at offset 0, which is
            // Holder<T>.value; expected as a single Ldsfld of !0.
            Shared(crate, "PeekValue", t, a => { ClassEntry(a, 0); a.mov(rax, __qword_ptr[rax + 0xB8]); a.mov(rax, __qword_ptr[rax]); a.ret(); });
            // The same walk through entry 1 lands on Loose<T>.value, whose layout a shared body
            // cannot know; the last assertion requires that no Ldsfld comes out.
            Shared(crate, "PeekLoose", t, a => { ClassEntry(a, 1); a.mov(rax, __qword_ptr[rax + 0xB8]); a.mov(rax, __qword_ptr[rax]); a.ret(); });
            Shared(crate, "PeekCount", c.Int32, a =>
            {
                // Reserves shadow space and realigns rsp for the possible helper call inside
                // Initialized.
                a.sub(rsp, 0x28);
                ClassEntry(a, 0);
                Initialized(a);
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                // Offset 8 of Holder<T>'s statics is count, just after the 8-byte reference value.
                a.mov(eax, __dword_ptr[rax + 8]);
                a.add(rsp, 0x28);
                a.ret();
            });
            // An in-memory inc of count, expected to become a load, Ldc_I4_1, Add and a store back
            // to the same field.
            Shared(crate, "Hit", c.Void, a => { ClassEntry(a, 0); a.mov(rax, __qword_ptr[rax + 0xB8]); a.inc(__dword_ptr[rax + 8]); a.ret(); });
            Shared(crate, "Plus", c.Int32, a =>
            {
                a.mov(rax, __qword_ptr[rdx + 0x20]);   // methodInfo follows the int argument
                a.mov(rax, __qword_ptr[rax + 0xC0]);
                // rgctx[0] is read inline rather than through ClassEntry because rcx holds n; the
                // add of ecx then becomes Ldarg_0 followed by Add.
                a.mov(rax, __qword_ptr[rax]);
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(eax, __dword_ptr[rax + 8]);
                a.add(eax, ecx);
                a.ret();
            }, [("n", c.Int32)]);

            var box = asm.AddType("Game", "Box", TypeAttributes.Public, c.Object);
            // Box's constructor body only returns, so the .cctor's allocation and constructor call
            // can fold into one Newobj.
            var boxConstructor = box.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, c.Void, [], a => a.ret());
            var pool = asm.AddType("Game", "Pool`1", TypeAttributes.Public, c.Object);
            pool.AddField("shared", box, FieldAttributes.Public | FieldAttributes.Static);
            // Pool`1's only class rgctx entry is Pool<T> itself, which its .cctor reaches after
            // the join.
            pool.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, pool.MakeGenericType(pool.AddGenericParameter("T", Class))));
            Shared(pool, ".cctor", c.Void, a =>
            {
                // Two pushes plus 0x28 bring rsp from entry (8 mod 16) back to a 16-byte boundary
                // for the three calls below.
                a.push(rbx); a.push(rsi); a.sub(rsp, 0x28);
                // rsi keeps the MethodInfo* from rcx, because rcx is reused as an argument for
                // every call.
                a.mov(rsi, rcx);
                // Allocates a Box from Box's TypeInfo slot; rbx then holds the new object across
                // the constructor call.
                a.LoadSlot(rcx, asm.Game.TypeInfoSlot(box));
                a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                a.mov(rbx, rax);
                a.mov(rcx, rax);
                // The constructor gets the object in rcx and zero in rdx. Together with
                // il2cpp_object_new, this is expected to become Newobj Box::.ctor.
                a.xor(edx, edx);
                a.call(boxConstructor.Address);
                // The class comes from method->klass rather than an rgctx entry, passes the
                // cctor_finished join, then rgctx[0] and static_fields; the store at offset 0 is
                // expected as Stsfld Pool<!0>::shared.
                a.mov(rax, __qword_ptr[rsi + 0x20]);   // method->klass
                Initialized(a);
                a.mov(rax, __qword_ptr[rax + 0xC0]);
                a.mov(rax, __qword_ptr[rax]);          // rgctx[0]: Pool<T>
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(__qword_ptr[rax], rbx);
                a.add(rsp, 0x28); a.pop(rsi); a.pop(rbx); a.ret();
            });

            var cache = asm.AddType("Game", "Cache`1", TypeAttributes.Public, c.Object);
            var ct = cache.AddGenericParameter("T", Class);
            // first and last are both class-constrained T, so they sit at offsets 0 and 8 of
            // Cache`1's statics.
            cache.AddField("first", ct, FieldAttributes.Public | FieldAttributes.Static);
            cache.AddField("last", ct, FieldAttributes.Public | FieldAttributes.Static);
            cache.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, cache.MakeGenericType(ct)));
            Shared(cache, "Mirror", ct, a =>
            {
                ClassEntry(a, 0);
                // rdx keeps the statics base so the value read from first (offset 0) can be stored
                // into last (offset 8) and still returned in rax.
                a.mov(rdx, __qword_ptr[rax + 0xB8]);
                a.mov(rax, __qword_ptr[rdx]);
                a.mov(__qword_ptr[rdx + 8], rax);
                a.ret();
            });

            var reg = asm.AddType("Game", "Reg`1", TypeAttributes.Public, c.Object);
            var rt = reg.AddGenericParameter("T", Class);
            reg.AddField("shared", box, FieldAttributes.Public | FieldAttributes.Static);
            // Three identical Reg<T> entries: only entry 2 is read, so the test passes only if the
            // entry index is resolved, not assumed to be 0.
            for (var i = 0; i < 3; i++)
                reg.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, reg.MakeGenericType(rt)));
            // Reads Reg<T>.shared, the Box reference at offset 0 of its statics, through class
            // entry 2.
            void FromEntry2(Iced.Intel.Assembler a) { ClassEntry(a, 2); a.mov(rax, __qword_ptr[rax + 0xB8]); a.mov(rax, __qword_ptr[rax]); }
            var getShared = reg.AddMethod("get_Shared", Static | MethodAttributes.SpecialName, box);
            // get_Shared is registered like the methods built by Shared, but with SpecialName and
            // with FromEntry2 as its object instance's code.
            game.AddGenericInstance(getShared, [shared], sharesCodeOf: game.AddGenericInstance(getShared, [c.Object], code: a => { FromEntry2(a); a.ret(); }));
            var util = asm.AddType("Game", "Util", TypeAttributes.Public, c.Object);
            // Get<U> takes no parameters and returns a Box; U is class-constrained, and its method
            // rgctx entry 0 is Reg<U>.
            var get = util.AddGenericMethod("Get", Static, ["U"], g => (box, []), Class);
            get.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, reg.MakeGenericType(get.GenericParameters[0])));
            // Method rgctx walk: entry 0 (Reg<U>) of the MethodInfo* in rcx, then that class's
            // statics, then its first 8 bytes, Reg<U>.shared.
            void FromMethodEntry(Iced.Intel.Assembler a)
            {
                a.mov(rax, __qword_ptr[rcx + 0x38]);   // methodInfo->rgctx_data
                a.mov(rax, __qword_ptr[rax]);
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(rax, __qword_ptr[rax]);
            }
            game.AddGenericInstance(get, [], [shared], sharesCodeOf: game.AddGenericInstance(get, [], [c.Object], code: a => { FromMethodEntry(a); a.ret(); }));
            // The MethodRef slot of Reg<string>.get_Shared is what Outlined and InlineClass load
            // into rcx, so the class entry resolves against Reg<string>.
            var getSharedString = game.MethodSpec(getShared, [c.String]);
            // A free function holding get_Shared's walk after its own slot load; User.Outlined
            // only calls it, and the expected body is still a Call of get_Shared.
            var outlined = game.AddFunction("OutlinedShared", a => { a.LoadSlot(rcx, game.MethodRefSlot(getSharedString)); FromEntry2(a); a.ret(); });
            var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
            user.AddMethod("Outlined", Static, box, [], a => { a.sub(rsp, 0x28); a.call(outlined.Address); a.add(rsp, 0x28); a.ret(); });
            // The same instructions placed directly in User's method must also give a Call of
            // Reg<string>.get_Shared.
            user.AddMethod("InlineClass", Static, box, [], a => { a.LoadSlot(rcx, game.MethodRefSlot(getSharedString)); FromEntry2(a); a.ret(); });
            user.AddMethod("InlineMethod", Static, box, [], a =>
            {
                // Get<string>'s MethodRef slot feeds the method rgctx walk, and the expected body
                // is Call Util::Get<System.String>().
                a.LoadSlot(rcx, game.MethodRefSlot(game.MethodSpec(get, [], [c.String])));
                FromMethodEntry(a);
                a.ret();
            });

            user.AddMethod("ClosedCount", Static, c.Int32, [], a =>
            {
                // A closed instance: the TypeInfo slot names Loose<int>, whose statics hold int
                // value at 0 and int count at 4.
                a.LoadSlot(rax, asm.Game.TypeInfoSlot(loose.MakeGenericType(c.Int32)));
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(eax, __dword_ptr[rax + 4]);   // Loose<int>'s statics: int value, int count
                a.ret();
            });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            // Program.Main must return 0 on the written binary and metadata, then its
            // Assembly-CSharp.dll is loaded for the checks.
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            string[] Body(string type, string name) => Bodies.Of(module, type, name, output);
            Assert.Equal(["Ldsfld !0 Game.Holder`1<!0>::value", "Ret"], Body("Game.Crate`1", "PeekValue"));
            // The cctor_finished guards on the class (an entry's, or method->klass's) fold away with their helper calls.
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<!0>::count", "Ret"], Body("Game.Crate`1", "PeekCount"));
            // A store, and a read inside an expression, through the same class entry.
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<!0>::count", "Ldc_I4_1", "Add", "Stsfld System.Int32 Game.Holder`1<!0>::count", "Ret"],
                Body("Game.Crate`1", "Hit"));
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<!0>::count", "Ldarg_0", "Add", "Ret"], Body("Game.Crate`1", "Plus"));
            Assert.Equal(["Newobj System.Void Game.Box::.ctor()", "Stsfld Game.Box Game.Pool`1<!0>::shared", "Ret"],
                Body("Game.Pool`1", ".cctor"));
            // The value read from first is both stored and returned, so it goes through local 0.
            Assert.Equal(["Ldsfld !0 Game.Cache`1<!0>::first", "Stloc_0", "Ldloc_0", "Stsfld !0 Game.Cache`1<!0>::last", "Ldloc_0", "Ret"],
                Body("Game.Cache`1", "Mirror"));
            Assert.Equal(["Call Game.Box Game.Reg`1<System.String>::get_Shared()", "Ret"], Body("Game.User", "Outlined"));
            Assert.Equal(["Call Game.Box Game.Reg`1<System.String>::get_Shared()", "Ret"], Body("Game.User", "InlineClass"));
            Assert.Equal(["Call Game.Box Game.Util::Get<System.String>()", "Ret"], Body("Game.User", "InlineMethod"));
            Assert.Equal(["Ldsfld System.Int32 Game.Loose`1<System.Int32>::count", "Ret"], Body("Game.User", "ClosedCount"));
            // Refused shape: a shared read of an unconstrained T static must produce no Ldsfld at
            // all.
            Assert.DoesNotContain(Body("Game.Crate`1", "PeekLoose"), i => i.StartsWith("Ldsfld"));
        }
        finally
        {
            // Only an IOException from cleanup is swallowed; any other exception still fails the
            // test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A closed generic's static read through the runtime's field-address helper (FieldInfo* in rcx: its parent's
    /// static data plus its offset), handed `klass->fields + n*32` of the class from its TypeInfo slot. Refused: the
    /// same call into a helper whose body is another (it reads the instance data, +0x10 past the object header).
    /// </summary>
    [Fact]
    public void ClosedStaticReadThroughTheFieldAddressHelper()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            // Computes a static field's address: field->parent at +0x10, the signed 32-bit offset
            // at +0x18, plus the parent's static_fields at +0xB8.
            var address = game.AddFunction("StaticFieldAddress", a =>
            {
                a.mov(rdx, __qword_ptr[rcx + 0x10]);     // field->parent
                a.movsxd(rax, __dword_ptr[rcx + 0x18]);  // field->offset
                a.add(rax, __qword_ptr[rdx + 0xB8]);     // parent->static_fields
                a.ret();
            });
            // The same as StaticFieldAddress except that it adds parent + 0x10 instead of
            // static_fields, so its result is not a static's address.
            var other = game.AddFunction("OtherAddress", a =>
            {
                a.mov(rdx, __qword_ptr[rcx + 0x10]);
                a.movsxd(rax, __dword_ptr[rcx + 0x18]);
                a.add(rax, __qword_ptr[rdx + 0x10]);
                a.ret();
            });
            var holder = asm.AddType("Game", "Holder`1", TypeAttributes.Public, c.Object);
            holder.AddGenericParameter("T");
            // FieldInfo entries are 32 bytes each, so count, the second field, is at klass->fields
            // + 0x20.
            holder.AddField("value", c.Int64, FieldAttributes.Public | FieldAttributes.Static);
            holder.AddField("count", c.Int32, FieldAttributes.Public | FieldAttributes.Static);
            var user = asm.AddType("Game", "User", TypeAttributes.Public, c.Object);
            // Builds User's body: TypeInfo of Holder<string>, its fields array at +0x80, the
            // second FieldInfo at +0x20 (1*32), a call to helper, then a 4-byte read at the
            // returned address.
            void Count(Iced.Intel.Assembler a, ulong helper)
            {
                a.sub(rsp, 0x28);
                a.LoadSlot(rax, asm.Game.TypeInfoSlot(holder.MakeGenericType(c.String)));
                a.mov(rcx, __qword_ptr[rax + 0x80]);     // klass->fields
                a.add(rcx, 0x20);                        // fields[1]: count
                a.call(helper);
                a.mov(eax, __dword_ptr[rax]);
                a.add(rsp, 0x28);
                a.ret();
            }
            const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;
            user.AddMethod("Count", Static, c.Int32, [], a => Count(a, address.Address));
            user.AddMethod("Other", Static, c.Int32, [], a => Count(a, other.Address));

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            // Through StaticFieldAddress the call and read become one Ldsfld of the closed
            // Holder<string>.count.
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<System.String>::count", "Ret"], Bodies.Of(module, "Game.User", "Count", output));
            // Through OtherAddress the same call sequence must not become a static read.
            Assert.DoesNotContain(Bodies.Of(module, "Game.User", "Other", output), i => i.StartsWith("Ldsfld"));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
