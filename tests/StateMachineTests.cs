/*
 * Builds a Shop type with hand-written native kickoffs and state machines, runs Program.Main, and
 * checks how the written Assembly-CSharp.dll presents them. The async test covers four cases. A
 * kickoff becomes the builder-driven wrapper only when each argument has a field of its own name;
 * otherwise it keeps its native stores. A kickoff inlined into a caller becomes a call of the
 * async method, and a closure class gets no state machine attribute. The iterator test covers a
 * MoveNext arm whose state test folds to a constant, Dispose's inline copy of a finally helper,
 * and an inlined iterator kickoff. Each test works in its own temporary folder and deletes it in a
 * finally block.
 */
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
    /// <summary>
    /// Attributes of an ordinary public instance method, such as the kickoffs.
    /// </summary>
    private const MethodAttributes Public = MethodAttributes.Public | MethodAttributes.HideBySig;
    /// <summary>
    /// Attributes of a public interface implementation: virtual, final and in a new slot.
    /// </summary>
    private const MethodAttributes Implementation = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final
                                                    | MethodAttributes.NewSlot | MethodAttributes.HideBySig;

    [Fact]
    public void AsyncKickoffsBecomeTheWrapperOnlyWhenEveryArgumentHasItsField()
    {
        // A fresh GUID keeps the folder unique to this run, and the finally block deletes it
        // together with everything written into it.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            // GameBuilder is used directly, so the test decides every type Assembly-CSharp
            // contains.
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
                // Each machine is a sealed sequential value type implementing IAsyncStateMachine.
                // State, builder and this come first, then one Int32 field per argument name in
                // the given order.
                var machine = shop.AddNestedType(name, TypeAttributes.NestedPrivate | TypeAttributes.Sealed | TypeAttributes.SequentialLayout,
                    c.ValueType).AddInterface(c.IAsyncStateMachine);
                machine.AddField("<>1__state", c.Int32, FieldAttributes.Public);
                machine.AddField("<>t__builder", builder, FieldAttributes.Public);
                machine.AddField("<>4__this", shop, FieldAttributes.Public);
                foreach (var argument in arguments)
                    machine.AddField(argument, c.Int32, FieldAttributes.Public);
                // The machine's methods only return; the test depends only on their names and
                // shape.
                machine.AddMethod("MoveNext", Implementation, c.Void, [], a => a.ret());
                machine.AddMethod("SetStateMachine", Implementation, c.Void, [("stateMachine", c.IAsyncStateMachine)], a => a.ret());
                return machine;
            }

            // The machine lives at [rsp+20h], zeroed first, then seeded: this, the arguments, state -1, the builder.
            // With constants for the arguments, a caller with the kickoff inlined.
            GameMethodSpec Kickoff(GameType machine, string[] fields, object[] arguments, GameMethodSpec? inlined = null, string? caller = null)
            {
                // A passed-in Start instance is reused, so an inlined kickoff calls the same
                // Start<machine> as the method it stands in for. Otherwise a new instance with an
                // empty body is made.
                var start = inlined ?? game.AddGenericInstance(c.AsyncTaskMethodBuilderStart, [], [machine], code: a => a.ret());
                // Frame offset of a machine field: the machine begins at rsp+0x20, and taking 0x10
                // off the field's Offset gives its place inside the unboxed struct.
                int At(string field) => 0x20 + machine.Fields.Single(f => f.Name == field).Offset - 0x10;
                // Without a caller, the method name is cut from the machine name, so
                // "<Restock>d__1"[1..8] gives Restock, and it takes one Int32 parameter per field,
                // with the field amount exposed as a parameter named amt. With a caller, it takes
                // no parameters.
                shop.AddMethod(caller ?? machine.Name[1..machine.Name.IndexOf('>')], Public, c.Task,
                    caller != null ? [] : fields.Select((f, i) => (GameParameter)(f == "amount" ? "amt" : f, c.Int32)).ToArray(), a =>
                    {
                        // 0x58 bytes leave 32 bytes of shadow space below the machine and keep rsp
                        // 16-byte aligned at each call, since 8 + 0x58 = 0x60.
                        a.sub(rsp, 0x58);
                        // Two 16-byte stores of a zeroed xmm0 clear rsp+0x20 through rsp+0x3F
                        // before any field is seeded.
                        a.xorps(xmm0, xmm0);
                        a.movups(__xmmword_ptr[rsp + 0x20], xmm0);
                        a.movups(__xmmword_ptr[rsp + 0x30], xmm0);
                        a.mov(__qword_ptr[rsp + At("<>4__this")], rcx);
                        // An int argument becomes an immediate store, as in an inlined caller; any
                        // other argument must be the 32-bit register holding the parameter.
                        for (var i = 0; i < fields.Length; i++)
                            if (arguments[i] is int constant)
                                a.mov(__dword_ptr[rsp + At(fields[i])], constant);
                            else
                                a.mov(__dword_ptr[rsp + At(fields[i])], (Iced.Intel.AssemblerRegister32)arguments[i]);
                        a.mov(__dword_ptr[rsp + At("<>1__state")], -1);
                        // Create's result is stored into the builder after the state is set, the
                        // reverse of the order the written wrapper uses.
                        a.call(create.Address);
                        a.mov(__qword_ptr[rsp + At("<>t__builder")], rax);
                        // rdx points at the whole machine and rcx at its builder field, the two
                        // arguments Start takes.
                        a.lea(rdx, __[rsp + 0x20]);
                        a.lea(rcx, __[rsp + At("<>t__builder")]);
                        a.call(start.Address);
                        a.lea(rcx, __[rsp + At("<>t__builder")]);
                        a.call(getTask.Address);
                        a.add(rsp, 0x58);
                        a.ret();
                    });
                return start;
            }

            var restock = Machine("<Restock>d__1", "count", "price");
            // count and price arrive in edx and r8d, the registers after rcx, which holds this.
            // startRestock is kept so that Go's kickoff can reuse it.
            var startRestock = Kickoff(restock, ["count", "price"], [edx, r8d]);
            // Refill's machine field is amount, while its parameter, renamed by Kickoff, is amt.
            Kickoff(Machine("<Refill>d__2", "amount"), ["amount"], [edx]);
            // Task Go() => Restock(3, 4), with Restock inlined.
            Kickoff(restock, ["count", "price"], [3, 4], startRestock, "Go");
            // Refused: a lambda's closure class is no state machine, even beside a Scan method and implementing IEnumerator.
            shop.AddMethod("Scan", Public, c.Int32, [], a => { a.xor(eax, eax); a.ret(); });
            // The closure's name, interface and MoveNext all resemble an iterator machine for
            // Scan, yet Attributes("Scan") must come back empty.
            var closure = shop.AddNestedType("<Scan>b__7", TypeAttributes.NestedPrivate | TypeAttributes.Sealed, c.Object).AddInterface(c.IEnumerator);
            closure.AddMethod("MoveNext", Implementation, c.Boolean, [], a => { a.xor(eax, eax); a.ret(); });
            closure.AddMethod("get_Current", Implementation | MethodAttributes.SpecialName, c.Object, [], a => { a.xor(eax, eax); a.ret(); });

            // Write turns everything added into the binary and metadata files and returns their
            // paths.
            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            // Each custom attribute on the named Shop method is shown as its constructor's type
            // name with its first fixed argument in parentheses.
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
            // amt has no field of its name: not the wrapper (which would drop it), but the native stores, amt's among them.
            var refill = string.Join("|", Bodies.Of(module, "Game.Shop", "Refill", output));
            // The builder Start and get_Task take is the machine's own (lea rcx,[rsp+28h] inside it), not a local of its own.
            Assert.EndsWith("Ldloca_S V_0|Ldflda System.Runtime.CompilerServices.AsyncTaskMethodBuilder Game.Shop+<Refill>d__2::<>t__builder|"
                            + "Call System.Threading.Tasks.Task System.Runtime.CompilerServices.AsyncTaskMethodBuilder::get_Task()|Ret", refill);
            // The joined body is checked only at its start and its end. It must begin with this,
            // amt into amount from Ldarg_1, and state -1, in the order the kickoff stored them.
            Assert.StartsWith("Ldloca_S V_0|Ldarg_0|Stfld Game.Shop Game.Shop+<Refill>d__2::<>4__this|Ldloca_S V_0|Ldarg_1|"
                              + "Stfld System.Int32 Game.Shop+<Refill>d__2::amount|Ldloca_S V_0|Ldc_I4_M1|Stfld System.Int32 Game.Shop+<Refill>d__2::<>1__state|", refill);
            // The inlined kickoff is the call of the async method.
            Assert.Equal(["Ldarg_0", "Ldc_I4_3", "Ldc_I4_4", "Call System.Threading.Tasks.Task Game.Shop::Restock(System.Int32, System.Int32)", "Stloc_2",
                "Ldloc_2", "Ret"], Bodies.Of(module, "Game.Shop", "Go", output));
        }
        finally
        {
            // The recursive delete removes the written game files and the out folder beneath them.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void IteratorStateArmsSpecialiseAndDisposeCallsItsFinally()
    {
        // A per-test temporary folder, as in the async test.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var c = game.Corlib;
            var asm = game.AddAssembly("Assembly-CSharp");
            var shop = asm.AddType("Game", "Shop", TypeAttributes.Public | TypeAttributes.BeforeFieldInit, c.Object);
            // IEnumerable Count() { yield return 1; yield return 2; }: state 0 yields and moves to 1, state 1 to state + 1.
            var machine = shop.AddNestedType("<Count>d__3", TypeAttributes.NestedPrivate | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit,
                c.Object).AddInterface(c.IEnumerator).AddInterface(c.IDisposable);
            // state and current are added before <>4__this and n. MoveNext, Dispose and the
            // finally helper use only these two fields.
            var state = machine.AddField("<>1__state", c.Int32, FieldAttributes.Private);
            var current = machine.AddField("<>2__current", c.Int32, FieldAttributes.Private);
            machine.AddMethod("MoveNext", Implementation, c.Boolean, [], a =>
            {
                Iced.Intel.Label first = a.CreateLabel(), done = a.CreateLabel();
                // The state is read once into eax. 0 jumps to first, anything other than 1 jumps
                // to done, and 1 falls through into the arm below.
                a.mov(eax, __dword_ptr[rcx + state.Offset]);
                a.test(eax, eax);
                a.je(first);
                a.cmp(eax, 1);
                a.jne(done);
                a.cmp(eax, 1);          // the tail-merged test of the state, in the arm that compared it to 1
                // In this arm eax is always 1, so sete gives 1 and edx becomes 1 + 1 = 2, which is
                // both the next current value and the next state.
                a.sete(dl);
                a.movzx(edx, dl);
                a.add(edx, 1);
                a.mov(__dword_ptr[rcx + current.Offset], edx);
                a.mov(__dword_ptr[rcx + state.Offset], edx);
                // al = 1 makes MoveNext return true.
                a.mov(al, 1);
                a.ret();
                a.Label(ref first);
                // State 0 yields 1 and moves to state 1.
                a.mov(__dword_ptr[rcx + current.Offset], 1);
                a.mov(__dword_ptr[rcx + state.Offset], 1);
                a.mov(al, 1);
                a.ret();
                a.Label(ref done);
                // Any other state makes MoveNext return false.
                a.xor(eax, eax);
                a.ret();
            });
            machine.AddMethod("get_Current", Implementation | MethodAttributes.SpecialName, c.Object, [], a => { a.xor(eax, eax); a.ret(); });
            // void <>m__Finally1() { <>1__state = -1; <>2__current = 0; }, copied inline into Dispose when the state is 1.
            void Finally(Iced.Intel.Assembler a)
            {
                // Finally writes through rcx, so the same stores serve both the helper's body and
                // the copy inside Dispose.
                a.mov(__dword_ptr[rcx + state.Offset], -1);
                a.mov(__dword_ptr[rcx + current.Offset], 0);
            }
            machine.AddMethod("<>m__Finally1", MethodAttributes.Private | MethodAttributes.HideBySig, c.Void, [], a => { Finally(a); a.ret(); });
            machine.AddMethod("Dispose", Implementation, c.Void, [], a =>
            {
                var end = a.CreateLabel();
                // Only state 1 runs the copied finally stores; any other state returns at once.
                a.cmp(__dword_ptr[rcx + state.Offset], 1);
                a.jne(end);
                Finally(a);
                a.ret();
                a.Label(ref end);
                a.ret();
            });
            // The kickoff IEnumerator Count(int n) => new <Count>d__3(-2) { <>4__this = this, n = n }, and Go() => Count(5) with it inlined.
            var self = machine.AddField("<>4__this", shop, FieldAttributes.Public);
            // n, like <>4__this, is stored by the kickoff after the constructor has returned.
            var n = machine.AddField("n", c.Int32, FieldAttributes.Public);
            // The constructor only stores its state argument; the kickoff passes -2.
            var ctor = machine.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                | MethodAttributes.RTSpecialName, c.Void, [("state", c.Int32)], a => { a.mov(__dword_ptr[rcx + state.Offset], edx); a.ret(); });
            void Kickoff(Iced.Intel.Assembler a, bool inlined)
            {
                // rbx, rsi and rdi are callee-saved and hold the new object, this and n across the
                // two calls. Three pushes plus 0x20 keep rsp 16-byte aligned at each call: 8 + 24
                // + 0x20 = 0x40.
                a.push(rbx);
                a.push(rsi);
                a.push(rdi);
                a.sub(rsp, 0x20);
                a.mov(rsi, rcx);
                // When inlined, n is Go's constant 5; otherwise it is Count's parameter from edx.
                if (inlined)
                    a.mov(edi, 5);
                else
                    a.mov(edi, edx);
                // The machine's class pointer, read from its type info slot, is the argument
                // il2cpp_object_new takes to allocate the object.
                a.LoadSlot(rcx, asm.Game.TypeInfoSlot(machine));
                a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                a.mov(rbx, rax);
                a.mov(rcx, rax);
                a.mov(edx, -2);
                a.call(ctor.Address);
                // this and n are stored after the constructor has run, which matches new
                // <Count>d__3(-2) followed by its initializer.
                a.mov(__qword_ptr[rbx + self.Offset], rsi);
                a.mov(__dword_ptr[rbx + n.Offset], edi);
                a.mov(rax, rbx);
                a.add(rsp, 0x20);
                a.pop(rdi);
                a.pop(rsi);
                a.pop(rbx);
                a.ret();
            }
            // Count passes edx for n. Go is the same code with n fixed at 5, an inlined Count(5).
            shop.AddMethod("Count", Public, c.IEnumerator, [("n", c.Int32)], a => Kickoff(a, false));
            shop.AddMethod("Go", Public, c.IEnumerator, [], a => Kickoff(a, true));

            var (binary, metadata) = game.Write(folder);
            var outDir = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, outDir]));
            var module = ModuleDefinition.FromFile(Path.Combine(outDir, "Assembly-CSharp.dll"));
            // The inlined kickoff is the call of Count.
            Assert.Equal(["Ldarg_0", "Ldc_I4_5", "Call System.Collections.IEnumerator Game.Shop::Count(System.Int32)", "Ret"],
                Bodies.Of(module, "Game.Shop", "Go", output));
            // body and dispose are instruction lines as Bodies.Of formats them; they are joined
            // with '|' wherever a sequence must be found.
            var body = Bodies.Of(module, "Game.Shop+<Count>d__3", "MoveNext", output);
            var dispose = Bodies.Of(module, "Game.Shop+<Count>d__3", "Dispose", output);
            // Dispose's inline copy of the finally helper is its call.
            Assert.Contains("Ldarg_0|Call System.Void Game.Shop+<Count>d__3::<>m__Finally1()|Ret", string.Join("|", dispose));
            // The copied finally must be replaced by the helper call and not written out beside
            // it, so no reference to <>2__current may remain.
            Assert.DoesNotContain(dispose, line => line.Contains("<>2__current"));
            // The state-1 arm's test of the state is 1 == 1, not a third read of the field.
            Assert.Equal(2, body.Count(line => line == "Ldfld System.Int32 Game.Shop+<Count>d__3::<>1__state"));
            // After a Ret, the state-1 arm loads 1 where sete stood and adds 1, as traced in
            // MoveNext above, then stores the sum in a local.
            Assert.Contains("Ret|Ldc_I4_1|Ldc_I4_1|Add|Stloc_0|", string.Join("|", body));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
