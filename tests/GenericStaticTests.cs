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
    /// A static field of type T of Holder`1&lt;T&gt; read in Crate`1&lt;T&gt;'s shared body through the class rgctx
    /// (klass->rgctx_data[0] -> static_fields -> field). Both T are class-constrained: a shared body stores such a T
    /// as a reference, the one width the first commit's static layouts give an open parameter.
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

            var holder = asm.AddType("Game", "Holder`1", TypeAttributes.Public, c.Object);
            var ht = holder.AddGenericParameter("T", GenericParameterAttributes.ReferenceTypeConstraint);
            holder.AddField("value", ht, FieldAttributes.Public | FieldAttributes.Static);

            var crate = asm.AddType("Game", "Crate`1", TypeAttributes.Public, c.Object);
            var t = crate.AddGenericParameter("T", GenericParameterAttributes.ReferenceTypeConstraint);
            var peek = crate.AddMethod("PeekValue", MethodAttributes.Public | MethodAttributes.Static, t);
            crate.Rgctx.Add(new GameRgctxEntry(Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_CLASS, holder.MakeGenericType(t)));
            var peekObject = game.AddGenericInstance(peek, [c.Object], code: a =>
            {
                a.mov(rax, __qword_ptr[rcx + 0x20]);   // methodInfo->klass
                a.mov(rax, __qword_ptr[rax + 0xC0]);   // klass->rgctx_data
                a.mov(rax, __qword_ptr[rax]);          // rgctx[0]: Holder<T>
                a.mov(rax, __qword_ptr[rax + 0xB8]);   // static_fields
                a.mov(rax, __qword_ptr[rax]);          // value
                a.ret();
            });
            game.AddGenericInstance(peek, [shared], sharesCodeOf: peekObject);

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            Assert.Equal(["Ldsfld !0 Game.Holder`1<!0>::value", "Ret"], Bodies.Of(module, "Game.Crate`1", "PeekValue", output));
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
