/*
 * Builds a small game with GameBuilder: a Game.Config type with two static int fields and three
 * hand-assembled x64 methods. It writes the binary and metadata to a fresh temp folder, runs
 * Program.Main over them and reopens Assembly-CSharp.dll with AsmResolver. The test passes when
 * each native body comes back as a single CIL instruction plus Ret. The temp folder is removed in
 * finally whether the asserts pass or not.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class StaticAndStringTests
{
    [Fact]
    public void StaticFieldAccessesBecomeLdsfldAndStsfldAndAStringLiteralSlotBecomesLdstr()
    {
        // The "N" GUID format is 32 hex digits with no dashes, so each run gets its own folder
        // under the temp path.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var int32 = game.Corlib.Int32;
            var config = game.AddAssembly("Assembly-CSharp").AddType("Game", "Config", TypeAttributes.Public, game.Corlib.Object);
            // No method touches limit; only other is read and written, and the asserts require the
            // operand to name other.
            config.AddField("limit", int32, FieldAttributes.Public | FieldAttributes.Static);
            var other = config.AddField("other", int32, FieldAttributes.Public | FieldAttributes.Static);
            // klass = TypeInfo slot; guarded class init; klass->static_fields (0xB8) + the field's offset.
            config.AddMethod("GetOther", MethodAttributes.Public | MethodAttributes.Static, int32, [], a =>
            {
                var ready = a.CreateLabel();
                a.sub(rsp, 0x28);
                a.LoadSlot(rcx, game.TypeInfoSlot(config));
                // When the tested bit is set, jne skips the runtime class init call.
                a.test(__byte_ptr[rcx + 0x135], 1); // Il2CppClass.flags1 (v31)
                a.jne(ready);
                a.call(GameBuilder.ExportAddress("il2cpp_runtime_class_init"));
                // rcx is a volatile register in the x64 calling convention, so klass is loaded
                // again after the init call before it is dereferenced.
                a.LoadSlot(rcx, game.TypeInfoSlot(config));
                a.Label(ref ready);
                a.mov(rax, __qword_ptr[rcx + 0xB8]);
                // The dword at static_fields plus other's offset lands in eax, which is the return
                // value.
                a.mov(eax, __dword_ptr[rax + other.Offset]);
                a.add(rsp, 0x28);
                a.ret();
            });
            // Unlike GetOther there is no class init guard here; the value argument arrives in ecx
            // as the first integer argument.
            config.AddMethod("SetOther", MethodAttributes.Public | MethodAttributes.Static, game.Corlib.Void, [("value", int32)], a =>
            {
                a.LoadSlot(rax, game.TypeInfoSlot(config));
                a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.mov(__dword_ptr[rax + other.Offset], ecx);
                a.ret();
            });
            config.AddMethod("Hello", MethodAttributes.Public | MethodAttributes.Static, game.Corlib.String, [], a =>
            {
                // Loading the literal's slot into rax returns the string object directly.
                a.LoadSlot(rax, game.StringLiteralSlot("Hello, world"));
                a.ret();
            });
            var (binary, metadata) = game.Write(folder);
            var output = Path.Combine(folder, "out");

            Assert.Equal(0, Program.Main([binary, metadata, output]));

            var type = ModuleDefinition.FromFile(Path.Combine(output, "Assembly-CSharp.dll"))
                .TopLevelTypes.Single(t => t.FullName == "Game.Config");
            // Body drops Nops and renders each instruction as its opcode, followed by "
            // Type::Name" for a member operand or the text of a string operand, e.g. "Ldsfld
            // Game.Config::other".
            string[] Body(string name) => type.Methods.Single(m => m.Name == name).CilMethodBody!.Instructions
                .Where(i => i.OpCode.Code != CilCode.Nop)
                .Select(i => i.OpCode.Code + i.Operand switch
                {
                    IMemberDescriptor member => " " + member.DeclaringType?.FullName + "::" + member.Name,
                    string literal => " " + literal,
                    _ => "",
                })
                .ToArray();
            // The init guard, the call and the static_fields pointer load must all be gone,
            // leaving only Ldsfld.
            Assert.Equal(["Ldsfld Game.Config::other", "Ret"], Body("GetOther"));
            Assert.Equal(["Ldarg_0", "Stsfld Game.Config::other", "Ret"], Body("SetOther"));
            Assert.Equal(["Ldstr Hello, world", "Ret"], Body("Hello"));
        }
        finally
        {
            // An IOException while deleting is swallowed, so a failed cleanup cannot hide the
            // test's own result.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
