using System.Reflection;
using AsmResolver.DotNet;
using LibCpp2IL.BinaryStructures;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class GenericStaticTests(ITestOutputHelper output)
{
    /// <summary>
    /// Statics of generic types in shared bodies, each reached through a class rgctx entry (klass->rgctx_data[0]):
    /// Crate`1.PeekValue reads Holder`1&lt;T&gt;'s static T; PeekCount reads its int behind a guard whose join merges
    /// the class with a helper's result that returns it (the phi GenericInitializerClassAliases folds);
    /// Pool`1's .cctor stores a new Box into its own static. The T are class-constrained: a shared body stores
    /// such a T as a reference, the one width the first commit's static layouts give an open parameter.
    /// Refused: Loose`1's static T has no constraint, so its width in a shared body is not known.
    /// </summary>
    [Fact]
    public void StaticsOfGenericTypesReadThroughTheClassRgctx()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var shared = game.FullySharedGenericType();
            var asm = game.AddAssembly("Assembly-CSharp");
            var returnsClass = game.AddFunction("InitializedClass", a => { a.mov(rax, rcx); a.ret(); });

            var holder = asm.AddType("Game", "Holder`1", TypeAttributes.Public, c.Object);
            var ht = holder.AddGenericParameter("T", GenericParameterAttributes.ReferenceTypeConstraint);
            holder.AddField("value", ht, FieldAttributes.Public | FieldAttributes.Static);
            holder.AddField("count", c.Int32, FieldAttributes.Public | FieldAttributes.Static);
            var loose = asm.AddType("Game", "Loose`1", TypeAttributes.Public, c.Object);
            loose.AddField("value", loose.AddGenericParameter("T"), FieldAttributes.Public | FieldAttributes.Static);

            var crate = asm.AddType("Game", "Crate`1", TypeAttributes.Public, c.Object);
            var t = crate.AddGenericParameter("T", GenericParameterAttributes.ReferenceTypeConstraint);
            crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, holder.MakeGenericType(t)));
            crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, loose.MakeGenericType(t)));
            void Shared(string name, GameType result, Action<Iced.Intel.Assembler> code)
            {
                var method = crate.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, result);
                game.AddGenericInstance(method, [shared], sharesCodeOf: game.AddGenericInstance(method, [c.Object], code: code));
            }
            void StaticFields(Iced.Intel.Assembler a, int entry)
            {
                a.mov(rax, __qword_ptr[rcx + 0x20]);   // methodInfo->klass
                a.mov(rax, __qword_ptr[rax + 0xC0]);   // klass->rgctx_data
                a.mov(rax, __qword_ptr[rax + entry * 8]);
                a.mov(rax, __qword_ptr[rax + 0xB8]);   // static_fields
            }
            Shared("PeekValue", t, a => { StaticFields(a, 0); a.mov(rax, __qword_ptr[rax]); a.ret(); });
            Shared("PeekLoose", t, a => { StaticFields(a, 1); a.mov(rax, __qword_ptr[rax]); a.ret(); });
            Shared("PeekCount", c.Int32, a =>
            {
                var done = a.CreateLabel();
                a.sub(rsp, 0x28);
                a.mov(rax, __qword_ptr[rcx + 0x20]);
                a.mov(rax, __qword_ptr[rax + 0xC0]);
                a.mov(rax, __qword_ptr[rax]);
                a.cmp(__dword_ptr[rax + 0xE0], 0);
                a.jne(done);
                a.mov(rcx, rax);
                a.call(returnsClass.Address);
                a.Label(ref done);
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(eax, __dword_ptr[rax + 8]);
                a.add(rsp, 0x28);
                a.ret();
            });

            var box = asm.AddType("Game", "Box", TypeAttributes.Public, c.Object);
            var boxConstructor = box.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, c.Void, [], a => a.ret());
            var pool = asm.AddType("Game", "Pool`1", TypeAttributes.Public, c.Object);
            var pt = pool.AddGenericParameter("T", GenericParameterAttributes.ReferenceTypeConstraint);
            pool.AddField("shared", box, FieldAttributes.Public | FieldAttributes.Static);
            pool.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, pool.MakeGenericType(pt)));
            var cctor = pool.AddMethod(".cctor", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, c.Void);
            game.AddGenericInstance(cctor, [shared], sharesCodeOf: game.AddGenericInstance(cctor, [c.Object], code: a =>
            {
                a.push(rbx); a.push(rsi); a.sub(rsp, 0x28);
                a.mov(rsi, rcx);
                a.LoadSlot(rcx, asm.Game.TypeInfoSlot(box));
                a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                a.mov(rbx, rax);
                a.mov(rcx, rax);
                a.xor(edx, edx);
                a.call(boxConstructor.Address);
                a.mov(rcx, rsi);
                StaticFields(a, 0);
                a.mov(__qword_ptr[rax], rbx);
                a.add(rsp, 0x28); a.pop(rsi); a.pop(rbx); a.ret();
            }));

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            string[] Body(string type, string name) => Bodies.Of(module, type, name, output);
            Assert.Equal(["Ldsfld !0 Game.Holder`1<!0>::value", "Ret"], Body("Game.Crate`1", "PeekValue"));
            Assert.Equal(["Ldsfld System.Int32 Game.Holder`1<!0>::count", "Ret"], Body("Game.Crate`1", "PeekCount")[^3..^1]);
            Assert.Equal(["Newobj System.Void Game.Box::.ctor()", "Stsfld Game.Box Game.Pool`1<!0>::shared", "Ret"], Body("Game.Pool`1", ".cctor"));
            Assert.DoesNotContain(Body("Game.Crate`1", "PeekLoose"), i => i.StartsWith("Ldsfld"));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
