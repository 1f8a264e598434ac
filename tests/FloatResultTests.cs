using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FloatResultTests
{
    /// <summary>
    /// A call whose return type the lifter doesn't know at the call (here `call [rax+slot]`) and whose float result goes
    /// on in xmm0 as it stands, as the first argument of the next call (`Show(car.Speed())`).
    /// </summary>
    [Fact]
    public void AVirtualCallsFloatResultPassedOnInXmm0IsTheNextCallsArgument()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var car = calc.Assembly.AddType("Game", "Car", TypeAttributes.Public, corlib.Object);
            var speed = car.AddMethod("Speed", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                corlib.Single, [], a => { a.mov(eax, 0x40400000); a.movd(xmm0, eax); a.ret(); });
            var show = calc.AddMethod("Show", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("f", corlib.Single)], a => { a.addss(xmm0, xmm0); a.ret(); });
            // static float Pass(Car car) => Show(car.Speed());
            calc.AddMethod("Pass", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("car", car)], a =>
            {
                a.sub(rsp, 0x28);
                a.mov(rax, __qword_ptr[rcx]);
                a.mov(rdx, __qword_ptr[rax + speed.VTableMethodInfoOffset()]);
                a.call(__qword_ptr[rax + speed.VTableMethodPointerOffset()]);
                a.xor(edx, edx);
                a.call(show.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var path = Path.Combine(game.OutputFolder, "Assembly-CSharp.dll");
        var pass = ModuleDefinition.FromFile(path).TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Pass");
        // It was `callvirt Car::Speed; pop; ldloc.0; call Calc::Show`: the result dropped and a local nothing set read.
        Assert.Equal(["Ldarg_0", "Callvirt Speed", "Call Show", "Ret"], pass.CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : "")).ToArray());
        var loaded = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
        Assert.Equal(6f, loaded.GetType("Game.Calc")!.GetMethod("Pass")!.Invoke(null, [RuntimeHelpers.GetUninitializedObject(loaded.GetType("Game.Car")!)]));
    }
}
