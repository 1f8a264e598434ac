using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class IlTests
{
    [Fact]
    public void AFieldSetterStoresTheFieldAndAStaticCallCallsTheMethod()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            calc.AddMethod("SetCount", MethodAttributes.Public, corlib.Void, [("value", corlib.Int32)],
                a => { a.mov(__dword_ptr[rcx + 0x10], edx); a.ret(); });
            var twice = calc.AddMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32,
                [("x", corlib.Int32)], a => { a.lea(eax, __[rcx + rcx]); a.ret(); });
            calc.AddMethod("CallTwice", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32,
                [("x", corlib.Int32)], a => { a.sub(rsp, 0x28); a.call(twice.Address); a.add(rsp, 0x28); a.ret(); });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        string[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.FullName + "::" + member.Name : ""))
            .ToArray();
        Assert.Equal(["Ldarg_0", "Ldarg_1", "Stfld Game.Calc::count", "Ret"], Body("SetCount"));
        Assert.Equal(["Ldarg_0", "Call Game.Calc::Twice", "Ret"], Body("CallTwice"));
    }

    [Fact]
    public void TheStackBoundCountsTheExceptionACatchStartsWith()
    {
        // static void Swallow() { try { } catch (object) { } }  The catch pops the exception object it starts with.
        var module = new ModuleDefinition("Bound");
        var method = new MethodDefinition("Swallow",
            AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Public | AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Static,
            MethodSignature.CreateStatic(module.CorLibTypeFactory.Void));
        var body = method.CilMethodBody = new CilMethodBody();
        var i = body.Instructions;
        var end = new CilInstruction(CilOpCodes.Ret);
        i.Add(CilOpCodes.Leave, new CilInstructionLabel(end));
        i.Add(CilOpCodes.Pop);
        i.Add(CilOpCodes.Leave, new CilInstructionLabel(end));
        i.Add(end);
        i.CalculateOffsets();
        body.ExceptionHandlers.Add(new CilExceptionHandler
        {
            HandlerType = CilExceptionHandlerType.Exception,
            TryStart = i[0].CreateLabel(), TryEnd = i[1].CreateLabel(),
            HandlerStart = i[1].CreateLabel(), HandlerEnd = i[3].CreateLabel(),
            ExceptionType = module.CorLibTypeFactory.Object.Type,
        });

        var compute = typeof(Cpp2IL.Core.Analysis.ValueModelMode).Assembly.GetType("Cpp2IL.Core.Analysis.MaxStackBound")!
            .GetMethod("Compute", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(1, (int)compute.Invoke(null, [body])!);
    }

    [Fact]
    public void ADefaultStoreInsideALoopBeforeAConditionalOutCallIsKept()
    {
        // for (var i = 0; i < 3; i++) { var x = 0; if (flag) Fill(out x); Use(x); }
        var module = new ModuleDefinition("Loop");
        var corlib = module.CorLibTypeFactory;
        const AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes PublicStatic = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Public | AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Static;
        var type = new TypeDefinition("Game", "Loop", AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes.Public, corlib.Object.Type);
        module.TopLevelTypes.Add(type);
        var fill = new MethodDefinition("Fill", PublicStatic,
            MethodSignature.CreateStatic(corlib.Void, [corlib.Int32.MakeByReferenceType()]));
        var use = new MethodDefinition("Use", PublicStatic,
            MethodSignature.CreateStatic(corlib.Void, [corlib.Int32]));
        var run = new MethodDefinition("Run", PublicStatic,
            MethodSignature.CreateStatic(corlib.Void, [corlib.Boolean]));
        type.Methods.Add(fill);
        type.Methods.Add(use);
        type.Methods.Add(run);
        var body = new CilMethodBody { InitializeLocals = true };
        run.CilMethodBody = body;
        var x = new CilLocalVariable(corlib.Int32);
        var i = new CilLocalVariable(corlib.Int32);
        body.LocalVariables.Add(x);
        body.LocalVariables.Add(i);
        var rows = body.Instructions;
        var top = new CilInstruction(CilOpCodes.Nop);
        var skip = new CilInstruction(CilOpCodes.Ldloc, x);
        var address = new CilInstruction(CilOpCodes.Ldloca, x);
        rows.Add(CilOpCodes.Ldc_I4_0); rows.Add(CilOpCodes.Stloc, i);
        rows.Add(top);
        rows.Add(CilOpCodes.Ldc_I4_0); rows.Add(CilOpCodes.Stloc, x);
        rows.Add(CilOpCodes.Ldarg_0); rows.Add(CilOpCodes.Brfalse, new CilInstructionLabel(skip));
        rows.Add(address); rows.Add(CilOpCodes.Call, fill);
        rows.Add(skip); rows.Add(CilOpCodes.Call, use);
        rows.Add(CilOpCodes.Ldloc, i); rows.Add(CilOpCodes.Ldc_I4_1); rows.Add(CilOpCodes.Add); rows.Add(CilOpCodes.Stloc, i);
        rows.Add(CilOpCodes.Ldloc, i); rows.Add(CilOpCodes.Ldc_I4_3); rows.Add(CilOpCodes.Blt, new CilInstructionLabel(top));
        rows.Add(CilOpCodes.Ret);
        var outLoads = OutArgumentPreInitElimination.NewAddressLoadSet();
        outLoads.Add(address);

        OutArgumentPreInitElimination.Run(body, outLoads);

        // A later pass that skips the out call must still read 0, not the value the previous pass left.
        Assert.Contains(rows, row => row.OpCode.Code == CilCode.Stloc && row.Operand == x);
    }

    [Fact]
    public void AnOffsetLocalPassedByReferenceKeepsItsSubtraction()
    {
        // var d = v - 5; if (d != 0) Read(ref d);
        var module = new ModuleDefinition("Offset");
        var corlib = module.CorLibTypeFactory;
        const AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes PublicStatic = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Public | AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes.Static;
        var type = new TypeDefinition("Game", "Offset", AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes.Public, corlib.Object.Type);
        module.TopLevelTypes.Add(type);
        var read = new MethodDefinition("Read", PublicStatic, MethodSignature.CreateStatic(corlib.Void, [corlib.Int32.MakeByReferenceType()]));
        var run = new MethodDefinition("Run", PublicStatic, MethodSignature.CreateStatic(corlib.Void, [corlib.Int32]));
        type.Methods.Add(read);
        type.Methods.Add(run);
        var body = new CilMethodBody { InitializeLocals = true };
        run.CilMethodBody = body;
        var d = new CilLocalVariable(corlib.Int32);
        body.LocalVariables.Add(d);
        var rows = body.Instructions;
        var done = new CilInstruction(CilOpCodes.Ret);
        rows.Add(CilOpCodes.Ldarg_0); rows.Add(CilOpCodes.Ldc_I4_5); rows.Add(CilOpCodes.Sub); rows.Add(CilOpCodes.Stloc, d);
        rows.Add(CilOpCodes.Ldloc, d); rows.Add(CilOpCodes.Brfalse, new CilInstructionLabel(done));
        rows.Add(CilOpCodes.Ldloca, d); rows.Add(CilOpCodes.Call, read);
        rows.Add(done);

        OffsetComparisonRebasing.Run(body);

        // Read sees d itself, so d must still hold v - 5.
        Assert.Contains(rows, row => row.OpCode.Code == CilCode.Sub);
    }
}
