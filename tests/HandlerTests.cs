/*
 * Builds four Calc methods: one around a raise that never returns, and three around try regions
 * described by GameTryCatch. It runs the whole pipeline through Program.Main and reads the written
 * Assembly-CSharp.dll with AsmResolver. Fail must become a bare rethrow of its argument, and Fin a
 * single finally handler that calls Zero. Guarded must become a typed catch whose try leaves with
 * a stored result, and FallsOut must get no handler at all.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class HandlerTests
{
    [Fact]
    public void ARaiseEndsItsPathACatchAllCleanupBecomesAFinallyAndATryReturningAfterItsRangeCloses()
    {
        // Zero is looked up among Calc's existing methods, and Twice doubles x with lea, so each
        // protected call has a plain callee whose result lands in eax.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var zero = calc.Methods.Single(m => m.Name == "Zero");
            var twice = calc.AddMethod("Twice", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)],
                a => { a.lea(eax, __[rcx + rcx]); a.ret(); });
            // static void Fail(Exception e) => throw e;  vm::Exception::Raise(e, method) never returns.
            calc.AddMethod("Fail", MethodAttributes.Public | MethodAttributes.Static, corlib.Void, [("e", corlib.Exception)], a =>
            {
                // Subtracting 0x28 reserves shadow space and leaves rsp 16-aligned at the call.
                // Zeroing edx passes a null method, while rcx still holds e, which is why the
                // lifted body starts with Ldarg_0.
                a.sub(rsp, 0x28);
                a.xor(edx, edx);
                a.call(RuntimeThrowHelpers.Raise);
                a.int3();
            });
            // static int Fin(int x) { int r; try { r = Twice(x); } finally { Zero(); } return r; }  the cleanup is a
            // catch (...) continuing at the finally code, which rethrows; the normal path runs its own copy.
            var cleanup = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30) { CaughtTypeName = null };
            calc.AddMethod("Fin", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x38);
                // BeginTry and EndTry bracket the protected call. CaughtTypeName is null, so the
                // handler names no caught type, and the slots passed to GameTryCatch at 0x20 and
                // 0x30 stay clear of the result stored at 0x28.
                cleanup.BeginTry(a);
                a.xor(edx, edx);
                a.call(twice.Address);
                a.mov(__dword_ptr[rsp + 0x28], eax);
                cleanup.EndTry(a);
                // On the normal path the cleanup call runs inline after EndTry, then the saved
                // result is reloaded from 0x28 and returned.
                a.call(zero.Address);
                a.mov(eax, __dword_ptr[rsp + 0x28]);
                a.add(rsp, 0x38);
                a.ret();
                // The continuation repeats the cleanup call and then calls CxxThrowException with
                // two zero arguments, a rethrow. That shape is what makes the handler a finally
                // whose last real instruction is Endfinally.
                cleanup.Continuation(a);
                a.call(zero.Address);
                a.xor(ecx, ecx);
                a.xor(edx, edx);
                a.call(RuntimeThrowHelpers.CxxThrowException);
                a.int3();
            }).AddTryCatch(cleanup);
            // static int Guarded(int x) { try { return Twice(x); } catch (OopsError) { return -1; } }  with the value model
            // off (the default): the try's result is stored in the frame and returned after the protected range; the
            // funclet tests the caught class.
            var oops = calc.Assembly.AddType("Game", "OopsError", TypeAttributes.Public, corlib.Exception);
            var guard = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30) { CaughtClass = oops };
            calc.AddMethod("Guarded", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                a.sub(rsp, 0x38);
                // Clears the qword at 0x20, the offset passed as exceptionSlot, before the try
                // opens.
                a.mov(__qword_ptr[rsp + 0x20], 0);
                guard.BeginTry(a);
                a.xor(edx, edx);
                a.call(twice.Address);
                a.mov(__dword_ptr[rsp + 0x28], eax);
                guard.EndTry(a);
                a.mov(eax, __dword_ptr[rsp + 0x28]);
                a.add(rsp, 0x38);
                a.ret();
                guard.Continuation(a);
                a.mov(eax, -1);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(guard);
            // Refused with the model off: the catch stores -1 and rejoins the method's return (it falls out of its range).
            var fallsOut = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30);
            calc.AddMethod("FallsOut", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                var after = a.CreateLabel();
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], 0);
                fallsOut.BeginTry(a);
                a.xor(edx, edx);
                a.call(twice.Address);
                a.mov(__dword_ptr[rsp + 0x28], eax);
                fallsOut.EndTry(a);
                a.jmp(after);
                fallsOut.Continuation(a);
                a.mov(__dword_ptr[rsp + 0x28], -1);
                a.Label(ref after);
                a.mov(eax, __dword_ptr[rsp + 0x28]);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(fallsOut);
        });

        // An exit code of 0 means the pipeline finished; every later check reads the module from
        // disk, not from in-memory state.
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var methods = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods;
        var fail = methods.Single(m => m.Name == "Fail").CilMethodBody!.Instructions;
        Assert.Equal([CilCode.Ldarg_0, CilCode.Throw], fail.Where(i => i.OpCode.Code != CilCode.Nop).Select(i => i.OpCode.Code));

        var fin = methods.Single(m => m.Name == "Fin").CilMethodBody!;
        var handler = Assert.Single(fin.ExceptionHandlers);
        Assert.Equal(CilExceptionHandlerType.Finally, handler.HandlerType);
        // HandlerStart is a label, and its instruction's index lets the Contains check search only
        // the handler and what follows it.
        var handlerStart = fin.Instructions.IndexOf(((CilInstructionLabel)handler.HandlerStart!).Instruction!);
        Assert.Contains(fin.Instructions.Skip(handlerStart), i => i.OpCode.Code == CilCode.Call && i.Operand is IMethodDescriptor { Name.Value: "Zero" });
        Assert.Equal(CilCode.Endfinally, fin.Instructions.Last(i => i.OpCode.Code != CilCode.Nop).OpCode.Code);

        var guarded = methods.Single(m => m.Name == "Guarded").CilMethodBody!;
        var caught = Assert.Single(guarded.ExceptionHandlers);
        Assert.Equal("Game.OopsError", caught.ExceptionType?.FullName); // the class the funclet tests
        var tryEnd = guarded.Instructions.IndexOf(((CilInstructionLabel)caught.TryEnd!).Instruction!);
        // Taking four opcodes from two before TryEnd shows that the try stores the result in local
        // 0 and leaves, while the load and the return sit after the range. For example, if tryEnd
        // is 10, the window covers indices 8 to 11.
        Assert.Equal([CilCode.Stloc_0, CilCode.Leave_S, CilCode.Ldloc_0, CilCode.Ret], guarded.Instructions.Skip(tryEnd - 2).Take(4).Select(i => i.OpCode.Code));
        Assert.Empty(methods.Single(m => m.Name == "FallsOut").CilMethodBody!.ExceptionHandlers);
    }
}
