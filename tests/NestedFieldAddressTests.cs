/*
 * Builds small games whose native code reaches a field through this, runs Program.Main to write
 * Assembly-CSharp.dll, and then checks the written CIL. It also loads that assembly and invokes
 * the method by reflection to check what it does. The first test follows a ref to a field of a
 * struct field; the second uses a 0-or-1 register as an index into two adjacent object fields.
 */
using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class NestedFieldAddressTests(ITestOutputHelper output)
{
    [Fact]
    public void TheAddressOfAFieldOfAStructFieldOfThisIsLoadedFieldByField()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // Both structs are sequential, so Outer holds a (Int32), then padding, then b aligned
            // to 8, because Inner's fields are Int64. Bump's displacement relies on that
            // placement.
            var inner = calc.Assembly.AddType("Game", "Inner", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            inner.AddField("x", c.Int64, FieldAttributes.Public);
            inner.AddField("y", c.Int64, FieldAttributes.Public);
            var outer = calc.Assembly.AddType("Game", "Outer", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            outer.AddField("a", c.Int32, FieldAttributes.Public);
            outer.AddField("b", inner, FieldAttributes.Public);
            // static void Inc(ref long v) => v++;
            var inc = calc.AddMethod("Inc", MethodAttributes.Public | MethodAttributes.Static, c.Void, [("v", c.Int64.MakeByRefType())],
                a => { a.inc(__qword_ptr[rcx]); a.ret(); });
            // void Outer.Bump() => Calc.Inc(ref b.y);   rcx = &this, b.y at 8 + 8
            outer.AddMethod("Bump", MethodAttributes.Public | MethodAttributes.HideBySig, c.Void, [], a =>
            {
                // 0x28 reserves the 32-byte shadow space plus 8 bytes, which realign the stack to
                // 16 for the call.
                a.sub(rsp, 0x28);
                // The single lea with displacement 0x10 must come out as two Ldflda, b then y, and
                // not as a raw byte offset.
                a.lea(rcx, __[rcx + 0x10]); a.call(inc.Address);
                a.add(rsp, 0x28); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var module = ModuleDefinition.FromFile(path);
        // Ldarg_0 is the managed pointer to the Outer value, so the Ldflda chain yields the
        // address of this.b.y that Inc's ref parameter expects.
        Assert.Equal(["Ldarg_0", "Ldflda Game.Inner Game.Outer::b", "Ldflda System.Int64 Game.Inner::y",
            "Call System.Void Game.Calc::Inc(System.Int64&)", "Ret"], Bodies.Of(module, "Game.Outer", "Bump", output));

        // Bump on a boxed Outer whose b.y is 41 leaves 42 there.
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
        var outer = Activator.CreateInstance(loaded.GetType("Game.Outer")!)!;
        var inner = Activator.CreateInstance(loaded.GetType("Game.Inner")!)!;
        inner.GetType().GetField("y")!.SetValue(inner, 41L);
        // SetValue copies the boxed Inner into outer's b, so the increment lands in outer's copy
        // and inner keeps 41. That is why the final read goes through outer's b field.
        outer.GetType().GetField("b")!.SetValue(outer, inner);
        outer.GetType().GetMethod("Bump")!.Invoke(outer, null);
        Assert.Equal(42L, inner.GetType().GetField("y")!.GetValue(outer.GetType().GetField("b")!.GetValue(outer)));
    }

    [Fact]
    public void AReferenceFieldPickedByABooleanIndexIsTheOneTheIndexNames()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // first's Offset is the displacement in Pick, and second, added right after it, is
            // expected one pointer further on.
            var first = calc.AddField("first", c.Object, FieldAttributes.Public);
            calc.AddField("second", c.Object, FieldAttributes.Public);
            // object Pick(int k) => k == 0 ? second : first;   second lies one pointer after first
            calc.AddMethod("Pick", MethodAttributes.Public | MethodAttributes.HideBySig, c.Object, [("k", c.Int32)], a =>
            {
                // xor must come before test because it changes the flags, and it clears the upper
                // bits that sete leaves alone. For k = 0, eax becomes 1 and the load reads
                // first.Offset + 8, which is second; for k = 5, eax stays 0 and it reads first.
                a.xor(eax, eax); a.test(edx, edx); a.sete(al);
                a.mov(rax, __qword_ptr[rcx + rax * 8 + first.Offset]); a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        output.WriteLine(string.Join("\n", game.Body("Pick")));

        var type = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!;
        // GetUninitializedObject gives a Calc without running a constructor; Pick only needs the
        // two fields set next.
        var calc = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        object one = "first", two = "second";
        type.GetField("first")!.SetValue(calc, one);
        type.GetField("second")!.SetValue(calc, two);
        Assert.Same(two, type.GetMethod("Pick")!.Invoke(calc, [0]));
        Assert.Same(one, type.GetMethod("Pick")!.Invoke(calc, [5]));
    }
}
