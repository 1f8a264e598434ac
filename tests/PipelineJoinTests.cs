/*
 * Runs Program.Main on small games and checks the CIL written into Game.Calc and Game.Fish through
 * the Body and Written helpers. A float returned by a virtual call must be kept in a local and
 * used, not popped. A static field address must become Ldsflda, and a constructor whose native
 * code only returns must gain a base call that resolves in the written mscorlib. Two runs must
 * write identical bytes, and a call to a function no metadata names must be reported on standard
 * error.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>Runs alone: the start's static marker state is per process, and these tests compare whole runs.</summary>
[CollectionDefinition(nameof(PipelineJoinTests), DisableParallelization = true)]
public class PipelineJoinRuns;

/// <summary>
/// The name string ties this class to the collection declared on PipelineJoinRuns. Its tests
/// therefore never run alongside other tests, which also keeps the process-wide Console.SetError
/// redirect below to this run.
/// </summary>
[Collection(nameof(PipelineJoinTests))]
public class PipelineJoinTests
{
    /// <summary>
    /// Each non-Nop instruction is shown as its opcode, followed by DeclaringType::Name when the
    /// operand is a field or method, for example Callvirt Game.Car::Speed.
    /// </summary>
    private static string[] Body(TypeDefinition type, string name) => type.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
        .Where(i => i.OpCode.Code != CilCode.Nop)
        .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.FullName + "::" + member.Name : ""))
        .ToArray();

    /// <summary>
    /// Reloads the module from disk on each call, so every check sees the file exactly as it was
    /// written.
    /// </summary>
    private static TypeDefinition Written(string output, string type)
        => ModuleDefinition.FromFile(Path.Combine(output, "Assembly-CSharp.dll")).TopLevelTypes.Single(t => t.FullName == type);

    [Fact]
    public void AFloatVirtualCallsResultIsUsed()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var car = calc.Assembly.AddType("Game", "Car", TypeAttributes.Public, corlib.Object);
            var speed = car.AddMethod("Speed", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                corlib.Single, [], a => { a.xorps(xmm0, xmm0); a.ret(); });
            // static float Twice(Car car) { float s = car.Speed(); return s + s; }
            calc.AddMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("car", car)], a =>
            {
                a.sub(rsp, 0x28);
                // The object's first pointer leads to its vtable. Speed's method info goes into
                // rdx and its code pointer into rax before the indirect call.
                a.mov(rax, __qword_ptr[rcx]);
                a.mov(rdx, __qword_ptr[rax + speed.VTableMethodInfoOffset()]);
                a.mov(rax, __qword_ptr[rax + speed.VTableMethodPointerOffset()]);
                a.call(rax);
                // The float result comes back in xmm0 and addss doubles it, so the written body
                // must store the result once and load it twice.
                a.addss(xmm0, xmm0);
                a.add(rsp, 0x28);
                a.ret();
            });
            // static float Maybe(Car car, bool twice) { float s = car.Speed(); return twice ? s + s : s; }, called through memory
            calc.AddMethod("Maybe", MethodAttributes.Public | MethodAttributes.Static, corlib.Single, [("car", car), ("twice", corlib.Boolean)], a =>
            {
                var done = a.CreateLabel();
                // rbx is callee-saved, so the twice flag survives the call in bl. The push plus
                // 0x20 keeps rsp 16-byte aligned with shadow space.
                a.push(rbx);
                a.sub(rsp, 0x20);
                a.movzx(ebx, dl);
                a.mov(rax, __qword_ptr[rcx]);
                a.mov(rdx, __qword_ptr[rax + speed.VTableMethodInfoOffset()]);
                // Here the call reads its target straight from the vtable slot in memory. One path
                // returns the result unchanged, and even there it must not be dropped with a Pop.
                a.call(__qword_ptr[rax + speed.VTableMethodPointerOffset()]);
                a.test(bl, bl);
                a.je(done);
                a.addss(xmm0, xmm0);
                a.Label(ref done);
                a.add(rsp, 0x20);
                a.pop(rbx);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        Assert.Equal(["Ldarg_0", "Callvirt Game.Car::Speed", "Stloc_0", "Ldloc_0", "Ldloc_0", "Add", "Ret"],
            Body(Written(game.OutputFolder, "Game.Calc"), "Twice"));
        var maybe = Body(Written(game.OutputFolder, "Game.Calc"), "Maybe");
        Assert.Equal(["Ldarg_0", "Callvirt Game.Car::Speed", "Stloc_0"], maybe[..3]);
        Assert.DoesNotContain("Pop", maybe);
    }

    [Fact]
    public void AStaticFieldAddressIsLdsfldaTheBaseConstructorResolvesAndTwoRunsWriteTheSameBytes()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            calc.AddField("total", corlib.Int32, FieldAttributes.Public | FieldAttributes.Static);
            calc.AddField("other", corlib.Int32, FieldAttributes.Public | FieldAttributes.Static);
            var bump = calc.AddMethod("Bump", MethodAttributes.Public | MethodAttributes.Static, corlib.Void,
                [("x", corlib.Int32.MakeByRefType())], a => { a.inc(__dword_ptr[rcx]); a.ret(); });
            // static void Poke() => Bump(ref other);   klass->static_fields + the field's offset
            calc.AddMethod("Poke", MethodAttributes.Public | MethodAttributes.Static, corlib.Void, [], a =>
            {
                a.sub(rsp, 0x28);
                a.LoadSlot(rax, calc.Assembly.Game.TypeInfoSlot(calc));
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                // total and other are both Int32 statics with total first, so other starts 4 bytes
                // into the static block. That is why the expected Ldsflda names other.
                a.lea(rcx, __[rax + 4]);
                a.call(bump.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
            // Fish's constructor only returns. The written one is expected to call a base
            // constructor as its second instruction.
            calc.Assembly.AddType("Game", "Fish", TypeAttributes.Public, corlib.Object).AddMethod(".ctor",
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, corlib.Void, [], a => a.ret());
        });
        var again = game.OutputFolder + "-again";

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        // A second run into a sibling folder lets every written file be compared byte for byte
        // with the first run.
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, again]));

        Assert.Equal(["Ldsflda Game.Calc::other", "Call Game.Calc::Bump", "Ret"], Body(Written(game.OutputFolder, "Game.Calc"), "Poke"));
        // Instructions[1] is the call after Ldarg_0. Its full name must match a method that
        // System.Object has in the written mscorlib.
        var chained = (IMethodDescriptor)Written(game.OutputFolder, "Game.Fish").Methods.Single().CilMethodBody!.Instructions[1].Operand!;
        var corlib = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "mscorlib.dll"));
        Assert.Contains(corlib.TopLevelTypes.Single(t => t.FullName == "System.Object").Methods, m => m.FullName == chained.FullName);
        // Every file of the first run must exist under the same name in the second run and hold
        // the same bytes.
        foreach (var file in Directory.GetFiles(game.OutputFolder))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(again, Path.GetFileName(file))));
    }

    [Fact]
    public void ADroppedCallIsReportedToTheUser()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            // Mix is added as a bare function, so no method in the metadata points at its address.
            var helper = calc.Assembly.Game.AddFunction("Mix", a => { a.lea(eax, __[rcx + rcx * 2]); a.xor(eax, edx); a.ret(); });
            // static int Lost(int x) => <a native helper no metadata names>(x, 5);
            calc.AddMethod("Lost", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x28);
                a.mov(edx, 5);
                a.call(helper.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
        });
        var log = new StringWriter();
        var error = Console.Error;
        // Standard error is redirected into log to capture the message. The finally block restores
        // it even when Main throws.
        Console.SetError(log);
        try
        {
            Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        }
        finally
        {
            Console.SetError(error);
        }

        // The report names the calling method with its parameter types.
        Assert.Contains("Game.Calc::Lost(System.Int32): Emitting placeholder for unresolved native call", log.ToString());
        // The DLL marks the invented value with an injected attribute whose base constructor the written corlib holds.
        var mark = (MethodDefinition)Written(game.OutputFolder, "Game.Calc").Methods.Single(m => m.Name == "Lost").CustomAttributes.Single().Constructor!;
        // The context loads only the written mscorlib and has no resolver, so the base call can
        // resolve only against what this run wrote.
        var runtime = new RuntimeContext(DotNetRuntimeInfo.NetFramework(4, 0), (IAssemblyResolver?)null, null, null);
        runtime.LoadAssembly(Path.Combine(game.OutputFolder, "mscorlib.dll"));
        Assert.Equal("System.Void System.Attribute::.ctor()",
            ((MemberReference)mark.CilMethodBody!.Instructions.Single(i => i.OpCode.Code == CilCode.Call).Operand!).Resolve(runtime).FullName);
    }
}
