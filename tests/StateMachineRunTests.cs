/*
 * Builds an async Restock whose MoveNext adds amount to Calc.count, sets the state to -2 and calls
 * SetResult. Its Start instance runs MoveNext once. The tests run Program.Main, then Invoke loads
 * the written assembly and calls Restock or Go on a fresh Calc, returning the task's status and
 * the resulting count.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using AsmResolver.DotNet;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

/// <summary>
/// An async method as the C# compiler writes it (its machine's MoveNext and SetStateMachine private, plain names) and
/// IL2CPP compiles it: the kickoff seeds every field of the machine on the frame without zeroing it first.
/// </summary>
public class StateMachineRunTests
{
    /// <summary>Task Restock(int amount) { count += amount; } and Task Go() => Restock(5) with the kickoff inlined.</summary>
    private static TwoMethodGame Game() => new((calc, c) =>
    {
        var game = calc.Assembly.Game;
        var setResult = c.AsyncTaskMethodBuilder.AddMethod("SetResult", MethodAttributes.Public | MethodAttributes.HideBySig, c.Void, [], a => a.ret());
        var machine = calc.AddNestedType("<Restock>d__1", TypeAttributes.NestedPrivate | TypeAttributes.Sealed | TypeAttributes.SequentialLayout,
            c.ValueType).AddInterface(c.IAsyncStateMachine);
        // At gives a field's distance from the start of the unboxed machine that the kickoff keeps
        // on the stack. It reads machine.Fields when called, and Single throws if the field hasn't
        // been added yet.
        int At(string field) => machine.Fields.Single(f => f.Name == field).Offset - 0x10;
        machine.AddField("<>1__state", c.Int32, FieldAttributes.Public);
        machine.AddField("<>t__builder", c.AsyncTaskMethodBuilder, FieldAttributes.Public);
        machine.AddField("<>4__this", calc, FieldAttributes.Public);
        machine.AddField("amount", c.Int32, FieldAttributes.Public);
        const MethodAttributes Private = MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.NewSlot
                                         | MethodAttributes.HideBySig;
        var moveNext = machine.AddMethod("MoveNext", Private, c.Void, [], a =>
        {
            // rbx keeps the machine pointer, because rcx is overwritten for the SetResult call.
            a.push(rbx); a.sub(rsp, 0x20); a.mov(rbx, rcx);
            a.mov(rax, __qword_ptr[rbx + At("<>4__this")]);
            a.mov(edx, __dword_ptr[rbx + At("amount")]);
            a.add(__dword_ptr[rax + calc.Fields.Single(f => f.Name == "count").Offset], edx);
            // -2 is the state a finished C# machine holds, and it is stored before the builder is
            // told the result.
            a.mov(__dword_ptr[rbx + At("<>1__state")], -2);
            a.lea(rcx, __[rbx + At("<>t__builder")]); a.xor(edx, edx); a.call(setResult.Address);
            a.add(rsp, 0x20); a.pop(rbx); a.ret();
        });
        machine.AddMethod("SetStateMachine", Private, c.Void, [("stateMachine", c.IAsyncStateMachine)], a => a.ret());
        var start = game.AddGenericInstance(c.AsyncTaskMethodBuilderStart, [], [machine], code: a =>
        {
            // Start receives the machine address in rdx and passes it as MoveNext's this, so the
            // whole async body runs synchronously inside Start.
            a.sub(rsp, 0x28); a.mov(rcx, rdx); a.xor(edx, edx); a.call(moveNext.Address); a.add(rsp, 0x28); a.ret();
        });
        // The machine at [rsp+20h]: this, amount (edx or a constant), Create()'s builder, state -1; Start; builder.Task.
        void Kickoff(Iced.Intel.Assembler a, int? amount)
        {
            // The machine occupies rsp+0x20 onward. Nothing zeroes it, so each of its four fields
            // is written before Start.
            a.sub(rsp, 0x48);
            a.mov(__qword_ptr[rsp + 0x20 + At("<>4__this")], rcx);
            if (amount is { } k) a.mov(__dword_ptr[rsp + 0x20 + At("amount")], k);
            else a.mov(__dword_ptr[rsp + 0x20 + At("amount")], edx);
            a.call(c.AsyncTaskMethodBuilder.Methods.Single(m => m.Name == "Create").Address);
            a.mov(__qword_ptr[rsp + 0x20 + At("<>t__builder")], rax);
            a.mov(__dword_ptr[rsp + 0x20 + At("<>1__state")], -1);
            a.lea(rcx, __[rsp + 0x20 + At("<>t__builder")]);
            // rcx points at the builder inside the machine and rdx at the machine itself, the pair
            // Start takes. r8 gets the method reference from its slot.
            a.lea(rdx, __[rsp + 0x20]);
            a.LoadSlot(r8, game.MethodRefSlot(start));
            a.call(start.Address);
            // get_Task reads the builder field inside the machine that MoveNext completed, not a
            // separate copy.
            a.lea(rcx, __[rsp + 0x20 + At("<>t__builder")]);
            a.call(c.AsyncTaskMethodBuilder.Methods.Single(m => m.Name == "get_Task").Address);
            a.add(rsp, 0x48); a.ret();
        }
        // Restock stores its amount parameter from edx. Go stores the constant 5, which makes it
        // Restock's kickoff inlined into a parameterless caller.
        calc.AddMethod("Restock", MethodAttributes.Public | MethodAttributes.HideBySig, c.Task, [("amount", c.Int32)], a => Kickoff(a, null));
        calc.AddMethod("Go", MethodAttributes.Public | MethodAttributes.HideBySig, c.Task, [], a => Kickoff(a, 5));
    });

    /// <summary>Calls Game.Calc's <paramref name="name"/> on a fresh Calc: the task's status and count after.</summary>
    private static (TaskStatus, int) Invoke(TwoMethodGame game, string name, params object[] arguments)
    {
        // Each call loads the written assembly into a new collectible context, so no static or
        // type state carries over between invocations.
        var calc = new AssemblyLoadContext(null, true).LoadFromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))))
            .GetType("Game.Calc")!;
        // The uninitialized Calc starts with count 0, so the returned count equals what this run
        // added.
        var self = RuntimeHelpers.GetUninitializedObject(calc);
        var task = (Task)calc.GetMethod(name)!.Invoke(self, arguments)!;
        return (task.Status, (int)calc.GetField("count")!.GetValue(self)!);
    }

    [Fact]
    public void AnInlinedKickoffThatSeedsAnUnzeroedMachineIsTheAsyncMethodsCall()
    {
        using var game = Game();
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        // It was Start and get_Task on a builder local nothing set: a task that never completed.
        Assert.Equal(["Ldarg_0", "Ldc_I4_5", "Call Calc::Restock", "Stloc_2", "Ldloc_2", "Ret"], game.Body("Go"));
        // Go must complete the task and leave count at 5, the constant its body passes to Restock.
        Assert.Equal((TaskStatus.RanToCompletion, 5), Invoke(game, "Go"));
    }

    [Fact]
    public void AMachinesPrivateMoveNextImplementsTheInterfaceItsVtableSlotNames()
    {
        using var game = Game();
        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));
        var machine = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll")).GetAllTypes().Single(t => t.Name == "<Restock>d__1");
        // Each interface method must be paired, through an explicit method implementation, with
        // the machine's private method of the same name.
        Assert.Equal(["IAsyncStateMachine::MoveNext <- MoveNext", "IAsyncStateMachine::SetStateMachine <- SetStateMachine"], machine.MethodImplementations
            .Select(i => $"{i.Declaration!.DeclaringType!.Name}::{i.Declaration.Name} <- {i.Body!.Name}").ToArray());
        // It was a TypeLoadException: MoveNext has no implementation.
        Assert.Equal((TaskStatus.RanToCompletion, 7), Invoke(game, "Restock", 7));
    }
}
