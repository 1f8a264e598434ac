using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FrameStructTests
{
    private const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;

    /// <summary>Adds Game.Span { long from, to } and Calc's <c>static long Length(Span s) => s.to - s.from;</c> (rcx = the caller's copy).</summary>
    private static (GameType Span, GameMethod Length) AddSpan(GameType calc, CorlibTypes c)
    {
        var span = calc.Assembly.AddType("Game", "Span", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
        span.AddField("from", c.Int64, FieldAttributes.Public);
        span.AddField("to", c.Int64, FieldAttributes.Public);
        var length = calc.AddMethod("Length", Static, c.Int64, [("s", span)], a =>
        {
            a.mov(rax, __qword_ptr[rcx + 8]); a.sub(rax, __qword_ptr[rcx]); a.ret();
        });
        return (span, length);
    }

    /// <summary>Runs the start on the game; gives the written Game.Calc's bodies (the rows but nops, with a member's name or a long) and the loaded Game.Calc.</summary>
    private static (Func<string, string[]> Body, Type Loaded) Start(TwoMethodGame game)
    {
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var written = ModuleDefinition.FromFile(path).TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        string[] Body(string name) => written.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : i.Operand is long number ? " " + number : ""))
            .ToArray();
        return (Body, new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path))).GetType("Game.Calc")!);
    }

    [Fact]
    public void AConstantFieldAndAFieldStoredAfterAZeroingBuildTheStructPassedToACall()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            var (_, length) = AddSpan(calc, c);
            // static long Width5(long a) => Length(new Span { from = a, to = 5 });
            calc.AddMethod("Width5", Static, c.Int64, [("a", c.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], rcx); a.mov(__qword_ptr[rsp + 0x28], 5);
                a.lea(rcx, __[rsp + 0x20]); a.call(length.Address);
                a.add(rsp, 0x38); a.ret();
            });
            // static long Upto(long b) { var s = new Span(); s.to = b; return Length(s); }   zeroed 16 bytes wide, then one field
            calc.AddMethod("Upto", Static, c.Int64, [("b", c.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__qword_ptr[rsp + 0x28], rcx);
                a.lea(rcx, __[rsp + 0x20]); a.call(length.Address);
                a.add(rsp, 0x38); a.ret();
            });
        });

        var (Body, loaded) = Start(game);
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld from", "Ldloca_S", "Ldc_I8 5", "Stfld to", "Ldloc_0", "Call Length", "Ret"], Body("Width5"));
        Assert.Equal(["Ldloca_S", "Ldc_I8 0", "Stfld from", "Ldloca_S", "Ldarg_0", "Stfld to", "Ldloc_0", "Call Length", "Ret"], Body("Upto"));

        Assert.Equal(2L, loaded.GetMethod("Width5")!.Invoke(null, [3L]));
        Assert.Equal(7L, loaded.GetMethod("Upto")!.Invoke(null, [7L]));
    }

    [Fact]
    public void AFieldReadBackFromAFrameStructIsTheFieldOfItsCopyOrOfTheStructTheCallTook()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            var (span, length) = AddSpan(calc, c);
            // static long To(Span s) { var copy = s; return copy.to; }   rcx = the caller's copy, copied 16 bytes wide
            calc.AddMethod("To", Static, c.Int64, [("s", span)], a =>
            {
                a.sub(rsp, 0x18);
                a.movups(xmm0, __xmmword_ptr[rcx]); a.movups(__xmmword_ptr[rsp], xmm0); a.mov(rax, __qword_ptr[rsp + 8]);
                a.add(rsp, 0x18); a.ret();
            });
            // static long Back(long b) { var s = new Span(); s.from = b; return Length(s) - s.from; }   the slot read again after the call
            calc.AddMethod("Back", Static, c.Int64, [("b", c.Int64)], a =>
            {
                a.sub(rsp, 0x38);
                a.xorps(xmm0, xmm0); a.movups(__xmmword_ptr[rsp + 0x20], xmm0); a.mov(__qword_ptr[rsp + 0x20], rcx);
                a.lea(rcx, __[rsp + 0x20]); a.call(length.Address); a.sub(rax, __qword_ptr[rsp + 0x20]);
                a.add(rsp, 0x38); a.ret();
            });
        });

        var (Body, loaded) = Start(game);
        Assert.Equal(["Ldarga_S", "Ldfld to", "Ret"], Body("To"));
        Assert.Equal(["Ldloca_S", "Ldc_I8 0", "Stfld to", "Ldloca_S", "Ldarg_0", "Stfld from", "Ldloc_0", "Call Length", "Ldloca_S", "Ldfld from", "Sub", "Ret"], Body("Back"));

        var s = Activator.CreateInstance(loaded.Assembly.GetType("Game.Span")!)!;
        s.GetType().GetField("from")!.SetValue(s, 3L);
        s.GetType().GetField("to")!.SetValue(s, 9L);
        Assert.Equal(9L, loaded.GetMethod("To")!.Invoke(null, [s]));
        Assert.Equal(-14L, loaded.GetMethod("Back")!.Invoke(null, [7L]));
    }

    [Fact]
    public void AStructWhoseFieldsAreStoredIntoTheFrameIsBuiltAndBoxedAndAPartlyWrittenOneIsNot()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            var point = calc.Assembly.AddType("Game", "Point", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            point.AddField("x", c.Int32, FieldAttributes.Public);
            point.AddField("y", c.Int32, FieldAttributes.Public);
            // static object BoxPoint(int x, int y) => new Point { x = x, y = y };   static object BoxHalf(int x): y is never written
            foreach (var (name, parameters) in new[] { ("BoxPoint", 2), ("BoxHalf", 1) })
                calc.AddMethod(name, Static, c.Object, parameters == 2 ? [("x", c.Int32), ("y", c.Int32)] : [("x", c.Int32)], a =>
                {
                    a.sub(rsp, 0x38);
                    a.mov(__dword_ptr[rsp + 0x20], ecx);
                    if (parameters == 2)
                        a.mov(__dword_ptr[rsp + 0x24], edx);
                    a.LoadSlot(rcx, calc.Assembly.Game.TypeInfoSlot(point));
                    a.lea(rdx, __[rsp + 0x20]);
                    a.call(GameBuilder.ExportAddress("il2cpp_value_box"));
                    a.add(rsp, 0x38); a.ret();
                });
        });

        var (Body, loaded) = Start(game);
        Assert.Equal(["Ldloca_S", "Ldarg_0", "Stfld x", "Ldloca_S", "Ldarg_1", "Stfld y", "Ldloc_0", "Box Point", "Ret"], Body("BoxPoint"));
        // Half the struct is whatever the frame held: the box's pinned store (x alone) is not a Point, and no Point is invented.
        Assert.DoesNotContain("Box Point", Body("BoxHalf"));

        var boxed = loaded.GetMethod("BoxPoint")!.Invoke(null, [3, 4])!;
        Assert.Equal((3, 4), ((int)boxed.GetType().GetField("x")!.GetValue(boxed)!, (int)boxed.GetType().GetField("y")!.GetValue(boxed)!));
    }
}
