/*
 * Builds a small native game in which an async state machine's MoveNext awaits through the inner
 * generic builder wrapped by AsyncTaskMethodBuilder. It then runs Program.Main on the written
 * binary and metadata and checks two lifted bodies. The forwarder's shared generic code is emitted
 * too, so that its body shows it only hands its arguments on to the inner builder's method. That
 * is what lets the inner call in MoveNext be read back as a call of the outer forwarder. One
 * temporary folder holds both the game and the output, and it is deleted at the end.
 */
using System.Reflection;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;
using ModuleDefinition = AsmResolver.DotNet.ModuleDefinition;

namespace Security.Tests;

public class AsyncForwardingTests(ITestOutputHelper output)
{
    [Fact]
    public void AnAwaitThroughTheBuildersInnerBuilderCallsTheBuildersForwarder()
    {
        // A GUID in "N" form gives each run a folder of its own under the temp path.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var shared = game.FullySharedGenericType();
            // The forwarder is the non-generic builder's AwaitUnsafeOnCompleted, and the inner one
            // belongs to AsyncTaskMethodBuilder`1; the test expects a call of the second to be
            // lifted as the first.
            var forwarder = c.AsyncTaskMethodBuilderAwaitUnsafeOnCompleted;
            var inner = c.AsyncTaskMethodBuilderOfTAwaitUnsafeOnCompleted;
            var asm = game.AddAssembly("Assembly-CSharp");
            var shop = asm.AddType("Game", "Shop", TypeAttributes.Public | TypeAttributes.BeforeFieldInit, c.Object);
            // A sealed sequential struct with a single Task field, so Later can hand it back whole
            // in rax.
            var waiter = asm.AddType("Game", "Waiter", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, c.ValueType);
            waiter.AddField("task", c.Task, FieldAttributes.Public);
            // Later only zeroes eax and returns, so the awaiter it yields is all zero; its value
            // is never inspected.
            var later = shop.AddMethod("Later", MethodAttributes.Public | MethodAttributes.Static, waiter, [], a => { a.xor(eax, eax); a.ret(); });

            // async Task Wait() { await Later(); }: MoveNext takes the awaiter into a local and awaits it through the builder,
            // whose forwarder is inlined: <>t__builder.m_builder.AwaitUnsafeOnCompleted(ref awaiter, ref this).
            const MethodAttributes Implementation = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final
                                                    | MethodAttributes.NewSlot | MethodAttributes.HideBySig;
            // The machine is a nested private struct implementing IAsyncStateMachine, which gives
            // MoveNext the shape the pass expects.
            var machine = shop.AddNestedType("<Wait>d__1", TypeAttributes.NestedPrivate | TypeAttributes.Sealed | TypeAttributes.SequentialLayout,
                c.ValueType).AddInterface(c.IAsyncStateMachine);
            var state = machine.AddField("<>1__state", c.Int32, FieldAttributes.Public);
            var builder = machine.AddField("<>t__builder", c.AsyncTaskMethodBuilder, FieldAttributes.Public);
            // This is the concrete AwaitUnsafeOnCompleted<Waiter, <Wait>d__1> on
            // AsyncTaskMethodBuilder`1<VoidTaskResult>, with an empty body; MoveNext calls its
            // address and loads its method-reference slot.
            var awaitInner = game.AddGenericInstance(inner, [c.VoidTaskResult], [waiter, machine], code: a => a.ret());
            machine.AddMethod("MoveNext", Implementation, c.Void, [], a =>
            {
                // The push of rbx plus 0x30 makes 0x38, which with the return address keeps rsp
                // 16-byte aligned at both calls; rbx holds the machine pointer across the call to
                // Later.
                a.push(rbx);
                a.sub(rsp, 0x30);
                a.mov(rbx, rcx);
                a.call(later.Address);
                // The awaiter goes just above the 0x20 shadow space, and this slot is the one
                // lifted as V_0.
                a.mov(__qword_ptr[rsp + 0x20], rax);
                // Setting the state to 0 becomes the Stfld of <>1__state in the expected body.
                a.mov(__dword_ptr[rbx + state.Offset - 0x10], 0);
                // rcx is the builder field's address, and with m_builder at offset 0 it is also
                // the inner builder's address, so the call can be folded.
                a.lea(rcx, __[rbx + builder.Offset - 0x10]);
                a.lea(rdx, __[rsp + 0x20]);
                a.mov(r8, rbx);
                // The method info goes in r9 as the trailing hidden argument after this, awaiter
                // and machine.
                a.LoadSlot(r9, game.MethodRefSlot(awaitInner));
                a.call(awaitInner.Address);
                a.add(rsp, 0x30);
                a.pop(rbx);
                a.ret();
            });
            machine.AddMethod("SetStateMachine", Implementation, c.Void, [("stateMachine", c.IAsyncStateMachine)], a => a.ret());
            shop.AddMethod("Wait", MethodAttributes.Public | MethodAttributes.HideBySig, c.Task, [], a => { a.xor(eax, eax); a.ret(); });
            // The forwarder's shared code: the inner builder is at 0, so this, awaiter and machine pass on as they are.
            game.AddGenericInstance(forwarder, [], [shared, shared], code: a =>
            {
                // Reserves 0x28 so the call is aligned and has shadow space; rcx, rdx and r8 are
                // left untouched and pass straight through.
                a.sub(rsp, 0x28);
                a.mov(rax, __qword_ptr[r9 + 0x38]);   // methodInfo->rgctx_data
                a.mov(r9, __qword_ptr[rax]);          // rgctx[0]: AsyncTaskMethodBuilder`1<VoidTaskResult>.AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>
                // The call is made through the first field of the method info loaded from the
                // rgctx, so it reaches the inner builder's method pointer.
                a.call(__qword_ptr[r9]);               // its methodPointer
                a.add(rsp, 0x28);
                a.ret();
            });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            // Program.Main takes the binary, the metadata and an output folder, and it must return
            // 0 before any module is read.
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            var corlib = ModuleDefinition.FromFile(Path.Combine(outDir, "mscorlib.dll"));
            // The forwarder as the pass matches it, and MoveNext's await through the inner builder folded into its call.
            Assert.Equal(["Ldarg_0", "Ldflda System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1<System.Threading.Tasks.VoidTaskResult> "
                          + "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::m_builder", "Ldarg_1", "Ldarg_2",
                "Call System.Void System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1<System.Threading.Tasks.VoidTaskResult>::AwaitUnsafeOnCompleted<!!0, !!1>(!!0&, !!1&)",
                "Ret"], Bodies.Of(corlib, "System.Runtime.CompilerServices.AsyncTaskMethodBuilder", "AwaitUnsafeOnCompleted", output));
            // The expected body stores the awaiter in V_0 and passes it by ref with Ldloca_S. The
            // call names the outer AsyncTaskMethodBuilder with the concrete Waiter and machine
            // type arguments, not the inner builder.
            Assert.Equal(["Call Game.Waiter Game.Shop::Later()", "Stloc_0", "Ldarg_0", "Ldc_I4_0", "Stfld System.Int32 Game.Shop+<Wait>d__1::<>1__state",
                "Ldarg_0", "Ldflda System.Runtime.CompilerServices.AsyncTaskMethodBuilder Game.Shop+<Wait>d__1::<>t__builder", "Ldloca_S V_0", "Ldarg_0",
                "Call System.Void System.Runtime.CompilerServices.AsyncTaskMethodBuilder::AwaitUnsafeOnCompleted<Game.Waiter, Game.Shop+<Wait>d__1>(!!0&, !!1&)",
                "Ret"], Bodies.Of(module, "Game.Shop+<Wait>d__1", "MoveNext", output));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
