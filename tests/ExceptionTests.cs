/*
 * Assembles a Guarded method whose try calls Callee and whose catch funclet sets the result to -1.
 * It converts the game with the scalar and aggregate value-model stages on and reads
 * Assembly-CSharp.dll back. It then checks for exactly one catch of System.Exception: its try
 * holds the Callee call, its handler holds the -1 but no call, and both blocks end in a leave.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Analysis;
using Cpp2IL.Core.OutputFormats;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class ExceptionTests
{
    [Fact]
    public void CatchFuncletOfFh4TablesBecomesACatchOfException()
    {
        // static int Guarded(int x) { int r; try { r = Callee(x); } catch (Exception) { r = -1; } return r; }
        // as MSVC compiles IL2CPP's C++: the catch funclet stores the exception and returns the continuation.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var callee = calc.AddMethod("Callee", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)],
                a => { a.lea(eax, __[rcx + rcx]); a.ret(); });
            var eh = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30);
            calc.AddMethod("Guarded", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                var after = a.CreateLabel();
                a.sub(rsp, 0x38);
                // Clears the exception slot at 0x20 given to the GameTryCatch; r lives at
                // [rsp+0x28].
                a.mov(__qword_ptr[rsp + 0x20], 0);
                eh.BeginTry(a);
                // x stays in ecx for Callee, and edx is zeroed as its method-info argument.
                a.xor(edx, edx);
                a.call(callee.Address);
                a.mov(__dword_ptr[rsp + 0x28], eax);
                eh.EndTry(a);
                a.jmp(after);
                // The catch continuation sets r to -1 and falls into after, the join that the
                // try's normal path reaches by its jmp.
                eh.Continuation(a);
                a.mov(__dword_ptr[rsp + 0x28], -1);
                a.Label(ref after);
                a.mov(eax, __dword_ptr[rsp + 0x28]);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(eh);
        });

        // Closing the handler's rejoining branch into a leave is admitted under the value-model stages ("on").
        var context = game.Load();
        // Both stages are set on the loaded context directly, and the output format is called
        // without Program.Main.
        context.ValueModel = ValueModelMode.Scalar | ValueModelMode.Aggregates;
        new AsmResolverDllOutputFormatIlRecovery().DoOutput(context, game.OutputFolder);

        var module = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"));
        var body = module.TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "Guarded").CilMethodBody!;
        var handler = Assert.Single(body.ExceptionHandlers);
        Assert.Equal(CilExceptionHandlerType.Exception, handler.HandlerType);
        Assert.Equal("System.Exception", handler.ExceptionType?.FullName);

        var instructions = body.Instructions;
        // Maps a label to its instruction's index. A null or non-instruction label counts as the
        // end of the body, so a range ending there runs to the last instruction.
        int Index(ICilLabel? label) => label is CilInstructionLabel { Instruction: { } i } ? instructions.IndexOf(i) : instructions.Count;
        var tryBlock = instructions.Skip(Index(handler.TryStart)).Take(Index(handler.TryEnd) - Index(handler.TryStart)).ToList();
        var handlerBlock = instructions.Skip(Index(handler.HandlerStart)).Take(Index(handler.HandlerEnd) - Index(handler.HandlerStart)).ToList();
        Assert.Contains(tryBlock, i => i.OpCode.Code == CilCode.Call && i.Operand is IMethodDescriptor { Name.Value: "Callee" });
        Assert.Contains(handlerBlock, i => i.IsLdcI4() && i.GetLdcI4Constant() == -1);
        Assert.DoesNotContain(handlerBlock, i => i.OpCode.Code == CilCode.Call);
        // A leave, short or long, is how IL exits a protected region.
        Assert.Contains(tryBlock[^1].OpCode.Code, new[] { CilCode.Leave, CilCode.Leave_S });
        Assert.Contains(handlerBlock[^1].OpCode.Code, new[] { CilCode.Leave, CilCode.Leave_S });
    }
}
