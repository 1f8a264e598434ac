/*
 * Assembles three methods: Risky returns 2x or throws an OopsError or a NullReferenceException,
 * Fin runs count++ inline on the normal path and again in a rethrowing funclet, and Keep catches
 * only OopsError into last. After converting with CPP2IL_VALUE_MODEL on, it loads the output into
 * a collectible context. It then runs each path by reflection on an uninitialized Calc, checking
 * result, exception, count and last.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class FinallyAndTypedCatchTests
{
    /// <summary>
    /// A finally with an effect runs once on either path (the normal path's inline copy of it is left behind the leave),
    /// and a typed catch catches only the class its funclet tests.
    /// </summary>
    [Fact]
    public void AFinallyRunsOnceAndATypedCatchCatchesOnlyItsClass()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            // count already exists on the Calc that TwoMethodGame builds, and last is typed with
            // the new exception class.
            var count = calc.Fields.Single(f => f.Name == "count");
            var oops = calc.Assembly.AddType("Game", "OopsError", TypeAttributes.Public, corlib.Exception);
            var last = calc.AddField("last", oops, FieldAttributes.Public);
            var oopsCtor = oops.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, corlib.Void, [], a => a.ret());
            // static int Risky(int x): throws OopsError when x < 0, NullReferenceException when 0, else 2x.
            var risky = calc.AddMethod("Risky", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                var bad = a.CreateLabel(); var nre = a.CreateLabel();
                // rbx is callee-saved and holds the new exception across the constructor call. The
                // sign flag sends negative x to bad, and the zero flag sends 0 to nre.
                a.push(rbx); a.sub(rsp, 0x20);
                a.test(ecx, ecx); a.js(bad); a.je(nre);
                a.lea(eax, __[rcx + rcx]);
                a.add(rsp, 0x20); a.pop(rbx); a.ret();
                a.Label(ref nre);
                a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
                a.int3();
                a.Label(ref bad);
                // Allocates an OopsError from its type info, runs its empty constructor with a
                // null method info, then raises it.
                a.LoadSlot(rcx, calc.Assembly.Game.TypeInfoSlot(oops));
                a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                a.mov(rbx, rax); a.mov(rcx, rax); a.xor(edx, edx);
                a.call(oopsCtor.Address);
                a.mov(rcx, rbx); a.xor(edx, edx);
                a.call(RuntimeThrowHelpers.Raise);
                a.int3();
            });
            // int Fin(int x) { int r; try { r = Risky(x); } finally { count++; } return r; }  inline on the normal path.
            var cleanup = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30) { CaughtTypeName = null };
            calc.AddMethod("Fin", MethodAttributes.Public, corlib.Int32, [("x", corlib.Int32)], a =>
            {
                // Fin is an instance method, so this is spilled to its home slot, which is
                // [rsp+0x40] after the 0x38 reserve. x arrives in edx and is moved to ecx for
                // Risky.
                a.mov(__qword_ptr[rsp + 8], rcx);
                a.sub(rsp, 0x38);
                cleanup.BeginTry(a);
                a.mov(ecx, edx); a.xor(edx, edx);
                a.call(risky.Address);
                a.mov(__dword_ptr[rsp + 0x28], eax);
                cleanup.EndTry(a);
                // On the normal path, the inline finally copy reloads this, increments count and
                // returns r.
                a.mov(rcx, __qword_ptr[rsp + 0x40]);
                a.inc(__dword_ptr[rcx + count.Offset]);
                a.mov(eax, __dword_ptr[rsp + 0x28]);
                a.add(rsp, 0x38);
                a.ret();
                // On the exceptional path, the same increment runs, then _CxxThrowException with
                // two null arguments, which rethrows the exception in flight.
                cleanup.Continuation(a);
                a.mov(rcx, __qword_ptr[rsp + 0x40]);
                a.inc(__dword_ptr[rcx + count.Offset]);
                a.xor(ecx, ecx); a.xor(edx, edx);
                a.call(RuntimeThrowHelpers.CxxThrowException);
                a.int3();
            }).AddTryCatch(cleanup);
            // void Keep(int x) { try { Risky(x); } catch (OopsError e) { last = e; } }
            var typed = new GameTryCatch(exceptionSlot: 0x20, catchObjectSlot: 0x30) { CaughtClass = oops };
            calc.AddMethod("Keep", MethodAttributes.Public, corlib.Void, [("x", corlib.Int32)], a =>
            {
                var after = a.CreateLabel();
                a.mov(__qword_ptr[rsp + 8], rcx);
                a.sub(rsp, 0x38);
                a.mov(__qword_ptr[rsp + 0x20], 0);
                typed.BeginTry(a);
                a.mov(ecx, edx); a.xor(edx, edx);
                a.call(risky.Address);
                typed.EndTry(a);
                a.jmp(after);
                typed.Continuation(a);
                a.mov(rcx, __qword_ptr[rsp + 0x40]);
                // After a match, the continuation reads the caught OopsError from the exception
                // slot and stores it into last.
                a.mov(rax, __qword_ptr[rsp + 0x20]);
                a.mov(__qword_ptr[rcx + last.Offset], rax);
                a.Label(ref after);
                a.add(rsp, 0x38);
                a.ret();
            }).AddTryCatch(typed);
        });

        // The typed catch's handler rejoins after its range: kept with the model on (dropped with it off).
        Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", "on");
        // The variable is process-wide, so it is cleared in finally even if Main throws.
        try
        {
            Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CPP2IL_VALUE_MODEL", null);
        }

        var calcType = new AssemblyLoadContext(null, true)
            .LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")))).GetType("Game.Calc")!;
        (object? Result, string? Thrown, object? Count, object? Last) Run(string name, int x)
        {
            // No constructor runs, so count starts at 0 and last at null on every Run.
            var calc = RuntimeHelpers.GetUninitializedObject(calcType);
            try
            {
                var result = calcType.GetMethod(name)!.Invoke(calc, [x]);
                return (result, null, calcType.GetField("count")!.GetValue(calc), calcType.GetField("last")!.GetValue(calc)?.GetType().Name);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps what the method throws, so the inner exception's type name is
                // recorded, and count and last are still read after the throw.
                return (null, e.InnerException!.GetType().Name, calcType.GetField("count")!.GetValue(calc), calcType.GetField("last")!.GetValue(calc)?.GetType().Name);
            }
        }

        // Risky returns 10, and the inline copy raises count to 1.
        Assert.Equal((10, null, 1, null), Run("Fin", 5));
        // The OopsError escapes, yet count is 1, so the finally ran exactly once.
        Assert.Equal((null, "OopsError", 1, null), Run("Fin", -1));
        // The NullReferenceException is not an OopsError, so it passes the typed catch, and last
        // stays null.
        Assert.Equal((null, "NullReferenceException", 0, null), Run("Keep", 0));
        // The OopsError is caught, the void Keep returns null, and last holds the exception.
        Assert.Equal((null, null, 0, "OopsError"), Run("Keep", -1));
    }
}
