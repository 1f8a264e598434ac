/*
 * Lifts two call shapes from native code and compares the bodies. In the first, a call through the
 * object's vtable with the slot's method info in rdx must become callvirt of the declaring
 * Animal.Speak. In the second, an object allocation followed by a constructor call on the new
 * object must become one newobj. The Body helper renders each instruction as its opcode plus
 * DeclaringType::Name.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class CallTests
{
    [Fact]
    public void AVTableCallIsCallvirtOfTheSlotsMethodAndAnAllocationWithItsConstructorIsNewobj()
    {
        using var game = new TwoMethodGame((calc, corlib) =>
        {
            const MethodAttributes Constructor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            const MethodAttributes Virtual = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig;
            var animal = calc.Assembly.AddType("Game", "Animal", TypeAttributes.Public, corlib.Object);
            animal.AddMethod(".ctor", Constructor, corlib.Void, [], a => a.ret());
            // Speak is declared with NewSlot on Animal, and Dog overrides it in the same slot, so
            // the expected callvirt names Animal::Speak.
            var speak = animal.AddMethod("Speak", Virtual | MethodAttributes.NewSlot, corlib.Void, [], a => a.ret());
            var dog = calc.Assembly.AddType("Game", "Dog", TypeAttributes.Public, animal);
            var dogConstructor = dog.AddMethod(".ctor", Constructor, corlib.Void, [], a => a.ret());
            dog.AddMethod("Speak", Virtual, corlib.Void, [], a => a.ret());

            // static void Poke(Animal animal) => animal.Speak();
            calc.AddMethod("Poke", MethodAttributes.Public | MethodAttributes.Static, corlib.Void, [("animal", animal)], a =>
            {
                a.sub(rsp, 0x28);
                // rax is the object's class pointer, which is the first qword of the object.
                a.mov(rax, __qword_ptr[rcx]);
                // The slot's method info goes in rdx as the hidden argument after this.
                a.mov(rdx, __qword_ptr[rax + speak.VTableMethodInfoOffset()]);
                a.call(__qword_ptr[rax + speak.VTableMethodPointerOffset()]);
                a.add(rsp, 0x28);
                a.ret();
            });
            // static Dog Make() => new Dog();
            calc.AddMethod("Make", MethodAttributes.Public | MethodAttributes.Static, dog, [], a =>
            {
                // rbx is pushed to keep the new object across the constructor call, and push plus
                // 0x20 also keeps rsp 16-byte aligned at both calls.
                a.push(rbx);
                a.sub(rsp, 0x20);
                a.LoadSlot(rcx, calc.Assembly.Game.TypeInfoSlot(dog));
                a.call(GameBuilder.ExportAddress("il2cpp_object_new"));
                a.mov(rbx, rax);
                a.mov(rcx, rax);
                // edx is zeroed, so the constructor gets a null method info.
                a.xor(edx, edx);
                a.call(dogConstructor.Address);
                // The allocated object, not the constructor's result, is returned, which is why
                // the pair collapses into Newobj followed by Ret.
                a.mov(rax, rbx);
                a.add(rsp, 0x20);
                a.pop(rbx);
                a.ret();
            });
        });

        Assert.Equal(0, Program.Main([game.BinaryPath, game.MetadataPath, game.OutputFolder]));

        var calc = ModuleDefinition.FromFile(Path.Combine(game.OutputFolder, "Assembly-CSharp.dll"))
            .TopLevelTypes.Single(t => t.FullName == "Game.Calc");
        string[] Body(string name) => calc.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
            .Where(i => i.OpCode.Code != CilCode.Nop)
            .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.DeclaringType?.FullName + "::" + member.Name : ""))
            .ToArray();
        Assert.Equal(["Ldarg_0", "Callvirt Game.Animal::Speak", "Ret"], Body("Poke"));
        Assert.Equal(["Newobj Game.Dog::.ctor", "Ret"], Body("Make"));
    }
}
