/*
 * Checks that a hand-assembled guarded unbox of a user struct, followed by a read of its first
 * field, comes back as CIL that unboxes the object to Point and loads x from a local copy.
 * TwoMethodGame supplies the Calc type and the file paths, and is disposed at the end of the test.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using Cpp2IL.Core.Utils;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class StructBoxTests
{
    [Fact]
    public void AnElementClassGuardedUnboxOfAStructReadsItsFieldFromTheUnboxedValue()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            var point = calc.Assembly.AddType("Game", "Point", TypeAttributes.Public | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, corlib.ValueType);
            point.AddField("x", corlib.Int32, FieldAttributes.Public);
            point.AddField("y", corlib.Int32, FieldAttributes.Public);
            // static int UnboxPointX(object o) => ((Point)o).x;  null check, klass->element_class against Point's, the unbox helper, the field at 0.
            calc.AddMethod("UnboxPointX", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [("o", corlib.Object)], a =>
            {
                var nullThrow = a.CreateLabel();
                var castThrow = a.CreateLabel();
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                a.mov(rax, __qword_ptr[rcx]);
                a.LoadSlot(rdx, calc.Assembly.Game.TypeInfoSlot(point));
                // Both sides of the compare read the qword at +0x40 of a class: one from the
                // object's klass, one from Point's TypeInfo. A mismatch jumps to the cast throw.
                a.mov(r8, __qword_ptr[rax + 0x40]);
                a.cmp(r8, __qword_ptr[rdx + 0x40]); a.jne(castThrow);
                a.call(GameBuilder.ExportAddress("il2cpp_object_unbox"));
                // The unbox helper returns a pointer in rax, and the dword at that pointer is the
                // value returned.
                a.mov(eax, __dword_ptr[rax]); a.add(rsp, 0x28); a.ret();
                // int3 follows each throw helper call, so no path falls through past it.
                a.Label(ref castThrow); a.call(RuntimeThrowHelpers.RaiseInvalidCastException); a.int3();
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException); a.int3();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var body = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc").Methods.Single(m => m.Name == "UnboxPointX").CilMethodBody!;
        // The unboxed value goes to a local, and its address is taken with Ldloca_S before Ldfld.
        // Operands are rendered by bare member name, so the expected text is "Point", not
        // "Game.Point".
        Assert.Equal(["Ldarg_0", "Unbox_Any Point", "Stloc_0", "Ldloca_S", "Ldfld x", "Ret"], body.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : "")));
    }
}
