/*
 * Checks that methods with identical native bodies, within one type and across two types, are not
 * lifted into calls of themselves. Each must also still return the right value when the written
 * assembly is loaded and run.
 */
using System.Reflection;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InverseInliningTests
{
    [Fact]
    public void MethodsWithTheSameBodyAreNotTurnedIntoCallsOfThemselves()
    {
        using var game = new TwoMethodGame((calc, c) =>
        {
            // static int A(int x) => x * 2 + 1;  B the same; and TwiceThroughMemory(int x) => (x * 11 + 9 ^ x) - 2 in Calc and in Other
            var other = calc.Assembly.AddType("Game", "Other", TypeAttributes.Public, c.Object);
            foreach (var (owner, name) in new[] { (calc, "A"), (calc, "B") })
                owner.AddMethod(name, MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("x", c.Int32)], a => { a.lea(eax, __[rcx + rcx + 1]); a.ret(); });
            foreach (var owner in new[] { calc, other })
                owner.AddMethod("TwiceThroughMemory", MethodAttributes.Public | MethodAttributes.Static, c.Int32, [("x", c.Int32)], a =>
                {
                    // With x=3: 3*11=33, +9=42, 42 xor 3=41, -2=39, the value expected below.
                    a.imul(eax, ecx, 11); a.add(eax, 9); a.xor(eax, ecx); a.sub(eax, 2); a.ret();
                });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var written = ModuleDefinition.FromFile(path);
        // A collectible context loads the assembly from its bytes, so the file on disk is not held
        // open while its methods are invoked.
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
        foreach (var (type, name, expected) in new[] { ("Game.Calc", "A", 7), ("Game.Calc", "B", 7), ("Game.Calc", "TwiceThroughMemory", 39), ("Game.Other", "TwiceThroughMemory", 39) })
        {
            var method = written.TopLevelTypes.Single(t => t.FullName == type).Methods.Single(m => m.Name == name);
            // Only a call whose callee has the method's own full name is ruled out; calls of a
            // twin are not checked here.
            Assert.DoesNotContain(method.CilMethodBody!.Instructions, i => i.Operand is IMethodDescriptor callee && callee.FullName == method.FullName);
            Assert.Equal(expected, loaded.GetType(type)!.GetMethod(name)!.Invoke(null, [3]));
        }
    }
}
