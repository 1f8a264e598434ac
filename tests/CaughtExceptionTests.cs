/*
 * Checks that a catch handler binds the exception its funclet stores, and uses that local rather
 * than null. Catch returns the exception, and Keep stores a typed OopsError into an instance
 * field. Each game is lifted twice, with CPP2IL_VALUE_MODEL on and then off. Each named method's
 * single handler is then checked from HandlerStart to HandlerEnd.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class CaughtExceptionTests
{
    [Fact]
    public void TheCaughtExceptionTheFuncletStoresIsTheValueTheCatchReturnsOrStores()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var zero = calc.Methods.Single(m => m.Name == "Zero");
            var oops = calc.Assembly.AddType("Game", "OopsError", TypeAttributes.Public, corlib.Exception);
            var last = calc.AddField("last", oops, FieldAttributes.Public);
            // static Exception Catch() { try { Zero(); } catch (Exception e) { return e; } return null; }  the funclet
            // stores e into [rsp+20h], cleared before the try; the catch body reads it back.
            var any = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30);
            calc.AddMethod("Catch", MethodAttributes.Public | MethodAttributes.Static, corlib.Exception, [], a =>
            {
                a.sub(rsp, 0x38);
                // The exception slot is zeroed before the try, so a load of it outside the funclet
                // would see null; the test rejects any Ldnull in the handler.
                a.mov(__qword_ptr[rsp + 0x20], 0);
                any.BeginTry(a);
                a.call(zero.Address);
                any.EndTry(a);
                a.xor(eax, eax);
                a.add(rsp, 0x38);
                a.ret();
                // The continuation is where control goes after the funclet, and there the stored
                // exception at [rsp+20h] is read back.
                any.Continuation(a);
                a.mov(rax, __qword_ptr[rsp + 0x20]);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(any);
            // void Keep() { try { Zero(); } catch (OopsError e) { last = e; } }  'this' stays in its home slot.
            var typed = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30) { CaughtClass = oops };
            calc.AddMethod("Keep", MethodAttributes.Public, corlib.Void, [], a =>
            {
                var after = a.CreateLabel();
                // this goes to the home slot at rsp+8, and after sub rsp,0x38 that slot is
                // [rsp+0x40], where the continuation reloads it.
                a.mov(__qword_ptr[rsp + 8], rcx);
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], 0);
                typed.BeginTry(a);
                a.call(zero.Address);
                typed.EndTry(a);
                a.jmp(after);
                typed.Continuation(a);
                a.mov(rcx, __qword_ptr[rsp + 0x40]);
                a.mov(rax, __qword_ptr[rsp + 0x20]);
                a.mov(__qword_ptr[rcx + last.Offset], rax);
                a.Label(ref after);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(typed);
        });

        // With the model off, Keep's handler falls out of its range and is dropped (the first commit's rule).
        foreach (var (model, names) in new[] { ("on", new[] { "Catch", "Keep" }), ("off", new[] { "Catch" }) })
        {
            // The variable is set for this run only and cleared in finally, so it does not carry
            // over to the next iteration or to other tests.
            Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", model);
            try
            {
                Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", null);
            }

            var methods = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
                .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods;
            foreach (var name in names)
            {
                // The handler binds the exception it is entered with and the body uses that local, not a null.
                var body = methods.Single(m => m.Name == name).CilMethodBody!;
                var handler = Assert.Single(body.ExceptionHandlers);
                var instructions = body.Instructions;
                var start = instructions.IndexOf(((CilInstructionLabel)handler.HandlerStart!).Instruction!);
                // A null HandlerEnd or one without an instruction means that the handler runs to
                // the end of the body.
                var end = handler.HandlerEnd is CilInstructionLabel { Instruction: { } last } ? instructions.IndexOf(last) : instructions.Count;
                var handlerCode = instructions.Skip(start).Take(end - start).ToList();
                // The handler must start by storing the exception it enters with into a local.
                Assert.True(handlerCode[0].IsStloc(), $"{model} {name}: {handlerCode[0]}");
                var caught = handlerCode[0].GetLocalVariable(body.LocalVariables);
                Assert.Contains(handlerCode, i => i.IsLdloc() && i.GetLocalVariable(body.LocalVariables) == caught);
                Assert.DoesNotContain(handlerCode, i => i.OpCode.Code == CilCode.Ldnull);
            }
        }
    }
}
