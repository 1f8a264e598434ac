/*
 * Checks that storing a string into an instance field is written as plain Ldarg_0, Ldarg_1, Stfld.
 * This holds whether the store is followed by a call to the game's write barrier or by
 * GameWriteBarrier's inlined incremental marking. Both are instance methods, so this arrives in
 * rcx and s in rdx.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class WriteBarrierTests
{
    [Fact]
    public void AReferenceFieldStoreLosesItsWriteBarrier()
    {
        // void SetName(string s) { this.name = s; }  stored, then the card-marking barrier called on the field's address.
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var t = calc.Assembly.AddType("Ns", "T", TypeAttributes.Public, corlib.Object);
            var name = t.AddField("name", corlib.String, FieldAttributes.Public);
            t.AddMethod("SetName", MethodAttributes.Public, corlib.Void, [("s", corlib.String)], a =>
            {
                a.sub(rsp, 0x28);
                a.mov(__qword_ptr[rcx + name.Offset], rdx);
                // The barrier receives the field's address, not the stored value.
                a.lea(rcx, __qword_ptr[rcx + name.Offset]);
                a.call(GameWriteBarrier.Address);
                a.add(rsp, 0x28);
                a.ret();
            });
            // The same store with the incremental bitmap marking inlined after it.
            t.AddMethod("SetNameMarked", MethodAttributes.Public, corlib.Void, [("s", corlib.String)], a =>
            {
                a.mov(__qword_ptr[rcx + name.Offset], rdx);
                a.lea(rcx, __qword_ptr[rcx + name.Offset]);
                // The inlined marking is emitted with rcx holding the field's address, right after
                // the store.
                GameWriteBarrier.EmitIncrementalMark(a, rcx);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var type = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Ns.T");
        // Both variants must produce the same body.
        foreach (var method in new[] { "SetName", "SetNameMarked" })
        {
            var body = type.Methods.Single(m => m.Name == method).CilMethodBody!;
            // The whole body is compared and Nops are not filtered, so nothing from the barrier
            // may remain.
            Assert.Equal([CilCode.Ldarg_0, CilCode.Ldarg_1, CilCode.Stfld, CilCode.Ret], body.Instructions.Select(i => i.OpCode.Code));
            // The Stfld operand's full name includes the field type, e.g. "System.String
            // Ns.T::name".
            Assert.Equal("System.String Ns.T::name", ((IFieldDescriptor)body.Instructions[2].Operand!).FullName);
        }
    }
}
