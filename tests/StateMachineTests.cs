using System.Reflection;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using Xunit.Abstractions;
using static Iced.Intel.AssemblerRegisters;
using ModuleDefinition = AsmResolver.DotNet.ModuleDefinition;

namespace Security.Tests;

public class StateMachineTests(ITestOutputHelper output)
{
    private const MethodAttributes Public = MethodAttributes.Public | MethodAttributes.HideBySig;
    private const MethodAttributes Implementation = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final
                                                    | MethodAttributes.NewSlot | MethodAttributes.HideBySig;

    [Fact]
    public void AsyncKickoffsBecomeTheWrapperOnlyWhenEveryArgumentHasItsField()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var builder = c.AsyncTaskMethodBuilder;
            var create = builder.Methods.Single(m => m.Name == "Create");
            var getTask = builder.Methods.Single(m => m.Name == "get_Task");
            var asm = game.AddAssembly("Assembly-CSharp");
            var shop = asm.AddType("Game", "Shop", TypeAttributes.Public | TypeAttributes.BeforeFieldInit, c.Object);
            shop.AddField("stock", c.Int32, FieldAttributes.Public);

            // async Task Restock(int count, int price) and async Task Refill(int amt) (whose machine keeps it in "amount").
            GameType Machine(string name, params string[] arguments)
            {
                var machine = shop.AddNestedType(name, TypeAttributes.NestedPrivate | TypeAttributes.Sealed | TypeAttributes.SequentialLayout,
                    c.ValueType).AddInterface(c.IAsyncStateMachine);
                machine.AddField("<>1__state", c.Int32, FieldAttributes.Public);
                machine.AddField("<>t__builder", builder, FieldAttributes.Public);
                machine.AddField("<>4__this", shop, FieldAttributes.Public);
                foreach (var argument in arguments)
                    machine.AddField(argument, c.Int32, FieldAttributes.Public);
                machine.AddMethod("MoveNext", Implementation, c.Void, [], a => a.ret());
                machine.AddMethod("SetStateMachine", Implementation, c.Void, [("stateMachine", c.IAsyncStateMachine)], a => a.ret());
                return machine;
            }

            // The machine lives at [rsp+20h], zeroed first, then seeded: this, the arguments, state -1, the builder.
            void Kickoff(GameType machine, string[] fields, Iced.Intel.AssemblerRegister32[] arguments)
            {
                var start = game.AddGenericInstance(c.AsyncTaskMethodBuilderStart, [], [machine], code: a => a.ret());
                int At(string field) => 0x20 + machine.Fields.Single(f => f.Name == field).Offset - 0x10;
                shop.AddMethod(machine.Name[1..machine.Name.IndexOf('>')], Public, c.Task,
                    fields.Select((f, i) => (GameParameter)(f == "amount" ? "amt" : f, c.Int32)).ToArray(), a =>
                    {
                        a.sub(rsp, 0x58);
                        a.xorps(xmm0, xmm0);
                        a.movups(__xmmword_ptr[rsp + 0x20], xmm0);
                        a.movups(__xmmword_ptr[rsp + 0x30], xmm0);
                        a.mov(__qword_ptr[rsp + At("<>4__this")], rcx);
                        for (var i = 0; i < fields.Length; i++)
                            a.mov(__dword_ptr[rsp + At(fields[i])], arguments[i]);
                        a.mov(__dword_ptr[rsp + At("<>1__state")], -1);
                        a.call(create.Address);
                        a.mov(__qword_ptr[rsp + At("<>t__builder")], rax);
                        a.lea(rdx, __[rsp + 0x20]);
                        a.lea(rcx, __[rsp + At("<>t__builder")]);
                        a.call(start.Address);
                        a.lea(rcx, __[rsp + At("<>t__builder")]);
                        a.call(getTask.Address);
                        a.add(rsp, 0x58);
                        a.ret();
                    });
            }

            Kickoff(Machine("<Restock>d__1", "count", "price"), ["count", "price"], [edx, r8d]);
            Kickoff(Machine("<Refill>d__2", "amount"), ["amount"], [edx]);
            // Refused: a lambda's closure class is no state machine, even beside a Scan method and implementing IEnumerator.
            shop.AddMethod("Scan", Public, c.Int32, [], a => { a.xor(eax, eax); a.ret(); });
            var closure = shop.AddNestedType("<Scan>b__7", TypeAttributes.NestedPrivate | TypeAttributes.Sealed, c.Object).AddInterface(c.IEnumerator);
            closure.AddMethod("MoveNext", Implementation, c.Boolean, [], a => { a.xor(eax, eax); a.ret(); });
            closure.AddMethod("get_Current", Implementation | MethodAttributes.SpecialName, c.Object, [], a => { a.xor(eax, eax); a.ret(); });

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            string[] Attributes(string name) => module.GetAllTypes().Single(t => t.Name == "Shop").Methods.Single(m => m.Name == name)
                .CustomAttributes.Select(a => a.Constructor!.DeclaringType!.Name + "(" + a.Signature!.FixedArguments[0].Element + ")").ToArray();
            Assert.Equal(["AsyncStateMachineAttribute(Game.Shop+<Restock>d__1)"], Attributes("Restock"));
            Assert.Empty(Attributes("Scan"));

            // The zeroed then seeded machine: the wrapper, with this and both arguments stored.
            Assert.Equal([
                "Ldloca_S V_0", "Call System.Runtime.CompilerServices.AsyncTaskMethodBuilder System.Runtime.CompilerServices.AsyncTaskMethodBuilder::Create()",
                "Stfld System.Runtime.CompilerServices.AsyncTaskMethodBuilder Game.Shop+<Restock>d__1::<>t__builder",
                "Ldloca_S V_0", "Ldarg_0", "Stfld Game.Shop Game.Shop+<Restock>d__1::<>4__this",
                "Ldloca_S V_0", "Ldarg_1", "Stfld System.Int32 Game.Shop+<Restock>d__1::count",
                "Ldloca_S V_0", "Ldarg_2", "Stfld System.Int32 Game.Shop+<Restock>d__1::price",
                "Ldloca_S V_0", "Ldc_I4_M1", "Stfld System.Int32 Game.Shop+<Restock>d__1::<>1__state",
                "Ldloca_S V_0", "Ldflda System.Runtime.CompilerServices.AsyncTaskMethodBuilder Game.Shop+<Restock>d__1::<>t__builder",
                "Ldloca_S V_0", "Call System.Void System.Runtime.CompilerServices.AsyncTaskMethodBuilder::Start<Game.Shop+<Restock>d__1>(!!0&)",
                "Ldloca_S V_0", "Ldflda System.Runtime.CompilerServices.AsyncTaskMethodBuilder Game.Shop+<Restock>d__1::<>t__builder",
                "Call System.Threading.Tasks.Task System.Runtime.CompilerServices.AsyncTaskMethodBuilder::get_Task()", "Ret"
            ], Bodies.Of(module, "Game.Shop", "Restock", output));
            // amt has no field of its name: not the wrapper (which would drop it).
            Assert.DoesNotContain("Stfld System.Int32 Game.Shop+<Refill>d__2::<>1__state", Bodies.Of(module, "Game.Shop", "Refill", output));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
