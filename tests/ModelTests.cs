/*
 * Checks that loading a built game yields a model with its two assemblies, Game.Calc with its
 * single field and offset, and its Add and Zero methods, whose pointers match the addresses they
 * were built at.
 */
using Xunit;

namespace Security.Tests;

public class ModelTests
{
    [Fact]
    public void AGamesModelHasTheTypesMethodsAndMethodPointersItWasBuiltWith()
    {
        using var game = new TwoMethodGame();
        var app = game.Load();

        Assert.Equal(["mscorlib", "Assembly-CSharp"], app.Assemblies.Select(a => a.Name).ToArray());
        Assert.Equal(["<Module>", "Game.Calc"], app.Assemblies[1].Types.Select(t => t.FullName).ToArray());
        var calc = app.Assemblies[1].Types[1];
        var count = Assert.Single(calc.Fields);
        Assert.Equal(("count", game.Calc.Fields[0].Offset), (count.Name, count.Offset));

        Assert.Equal(["Add", "Zero"], calc.Methods.Select(m => m.Name).ToArray());
        foreach (var built in game.Calc.Methods)
        {
            var method = calc.Methods.Single(m => m.Name == built.Name);
            Assert.NotEqual(0UL, built.Address);
            Assert.Equal(built.Address, method.UnderlyingPointer);
            // Each built address must map to exactly this one method, so no two methods share an
            // address.
            Assert.Same(method, Assert.Single(app.MethodsByAddress[built.Address]));
        }
    }
}
