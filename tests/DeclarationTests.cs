/*
 * Builds a game with an interface, an explicit implementation, an auto-property, an event, a
 * string constant, an enum, a default parameter value, a nested type and a P/Invoke wrapper. It
 * runs Program.Main on the game and reads the output three ways. AsmResolver checks the
 * declarations and bodies, System.Reflection.Metadata checks the raw table rows, and a collectible
 * load context checks that the runtime loads the types and reflects them. The folder is deleted in
 * finally, and any IOException during deletion is swallowed.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;
using MethodAttributes = System.Reflection.MethodAttributes;
using TypeAttributes = System.Reflection.TypeAttributes;
using FieldAttributes = System.Reflection.FieldAttributes;
using MethodImplAttributes = System.Reflection.MethodImplAttributes;
using ModuleDefinition = AsmResolver.DotNet.ModuleDefinition;
using TableIndex = System.Reflection.Metadata.Ecma335.TableIndex;
using ParameterAttributes = AsmResolver.PE.DotNet.Metadata.Tables.ParameterAttributes;

namespace Security.Tests;

public class DeclarationTests
{
    /// <summary>
    /// SpecialName marks the property and event accessors, as compilers emit them.
    /// </summary>
    private const MethodAttributes Accessor = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

    [Fact]
    public void InterfacesNestingPropertiesEventsConstantsAndPInvokeMapsRoundTrip()
    {
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var corlib = game.Corlib;
            var assembly = game.AddAssembly("Assembly-CSharp");

            // interface IShape { int Area(); }  class Square : IShape { int Side { get; set; } public int Area() => Side * Side;
            // class Corner { } event Handler Changed; const string Kind = "square"; }  enum Color { Red, Green = 2, Blue = -5 }
            var shape = assembly.AddType("Game", "IShape", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract, null);
            // Corners is abstract on IShape, and Square provides it only through the explicitly
            // named method, which must become a MethodImpl.
            shape.AddMethod("Area", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot
                                    | MethodAttributes.HideBySig, corlib.Int32);
            shape.AddMethod("Corners", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot
                                       | MethodAttributes.HideBySig, corlib.Int32);
            // A delegate type with a runtime-implemented constructor and Invoke, used as the
            // event's type.
            var handler = assembly.AddType("Game", "Handler", TypeAttributes.Public | TypeAttributes.Sealed, corlib.MulticastDelegate);
            handler.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                corlib.Void, [("object", corlib.Object), ("method", corlib.IntPtr)]).ImplAttributes = MethodImplAttributes.Runtime;
            handler.AddMethod("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig,
                corlib.Void).ImplAttributes = MethodImplAttributes.Runtime;
            var square = assembly.AddType("Game", "Square", TypeAttributes.Public | TypeAttributes.BeforeFieldInit, corlib.Object).AddInterface(shape);
            var side = square.AddField("<Side>k__BackingField", corlib.Int32, FieldAttributes.Private);
            // A literal string field; its constant is checked later as UTF-16 bytes.
            square.AddField("Kind", corlib.String, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault)
                .DefaultValue = "square";
            // Both accessors read or write the backing field directly at its offset.
            var getSide = square.AddMethod("get_Side", Accessor, corlib.Int32, [], a => { a.mov(eax, __dword_ptr[rcx + side.Offset]); a.ret(); });
            var setSide = square.AddMethod("set_Side", Accessor, corlib.Void, [("value", corlib.Int32)],
                a => { a.mov(__dword_ptr[rcx + side.Offset], edx); a.ret(); });
            square.AddProperty("Side", getSide, setSide);
            // Area squares Side by multiplying eax by itself, so the field is read once natively
            // but appears as two getter calls in the lifted body.
            square.AddMethod("Area", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot
                                     | MethodAttributes.HideBySig, corlib.Int32, [],
                a => { a.mov(eax, __dword_ptr[rcx + side.Offset]); a.imul(eax, eax); a.ret(); });
            // int IShape.Corners() => 4;  an explicit implementation
            square.AddMethod("Game.IShape.Corners", MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.Final
                                                    | MethodAttributes.NewSlot | MethodAttributes.HideBySig, corlib.Int32, [],
                a => { a.mov(eax, 4); a.ret(); });
            square.AddEvent("Changed", handler,
                square.AddMethod("add_Changed", Accessor, corlib.Void, [("value", handler)], a => a.ret()),
                square.AddMethod("remove_Changed", Accessor, corlib.Void, [("value", handler)], a => a.ret()));
            // static int Measure(string s, int unit = 3) => s.Length;  (m_stringLength at 0x10)
            square.AddMethod("Measure", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32,
                [("s", corlib.String), new GameParameter("unit", corlib.Int32) { DefaultValue = 3 }],
                a => { a.mov(eax, __dword_ptr[rcx + 0x10]); a.ret(); });
            square.AddNestedType("Corner", TypeAttributes.NestedPublic | TypeAttributes.BeforeFieldInit, corlib.Object)
                .AddMethod("Zero", MethodAttributes.Public | MethodAttributes.Static, corlib.Int32, [], a => { a.xor(eax, eax); a.ret(); });
            var color = assembly.AddType("Game", "Color", TypeAttributes.Public | TypeAttributes.Sealed, corlib.Enum);
            // value__ is the enum's underlying-value field, so the literals below take the values
            // 0, 2 and -5 of type Color.
            color.AddField("value__", corlib.Int32, FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RTSpecialName);
            foreach (var (name, value) in new[] { ("Red", 0), ("Green", 2), ("Blue", -5) })
                color.AddField(name, color, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault)
                    .DefaultValue = value;

            // [DllImport("user32.dll", EntryPoint = "MessageBeep")] static extern bool Beep(uint type): the wrapper builds the
            // runtime's PInvokeArguments on its stack (module name as UTF-16, entry point, calling convention, char set,
            // parameter size, no-mangle), resolves the entry once into its cache slot, then calls it.
            var module = game.AddGlobal("user32_name", Encoding.Unicode.GetBytes("user32.dll\0"));
            var entry = game.AddGlobal("MessageBeep_name", Encoding.ASCII.GetBytes("MessageBeep\0"));
            var cache = game.AddGlobal("MessageBeep_cache");
            var resolver = game.AddFunction("PlatformInvoke::Resolve", a => { a.xor(eax, eax); a.ret(); });
            var native = assembly.AddType("Game", "Native", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, corlib.Object);
            native.AddMethod("Beep", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.PinvokeImpl,
                corlib.Boolean, [("type", corlib.UInt32)], a =>
                {
                    var resolved = a.CreateLabel();
                    // The argument in ecx is saved in ebx because the resolver call would
                    // overwrite ecx.
                    a.push(rbx); a.sub(rsp, 0x50); a.mov(ebx, ecx);
                    // A nonzero cache skips straight to the call, so the resolve runs only while
                    // the slot is empty.
                    a.LoadSlot(rax, cache.Address); a.test(rax, rax); a.jne(resolved);
                    // The name's address is built as a raw RIP-relative lea through Iced, so it
                    // points at the global that holds the UTF-16 module name.
                    a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Lea_r64_m, Iced.Intel.Register.RAX, GameUsages.RipRelative(module.Address)));
                    // 10 is the character count of "user32.dll", stored after the name's pointer,
                    // without the trailing zero.
                    a.mov(__qword_ptr[rsp + 0x20], rax); a.mov(__qword_ptr[rsp + 0x28], 10);
                    a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Lea_r64_m, Iced.Intel.Register.RAX, GameUsages.RipRelative(entry.Address)));
                    // 11 is the character count of "MessageBeep".
                    a.mov(__qword_ptr[rsp + 0x30], rax); a.mov(__qword_ptr[rsp + 0x38], 11);
                    a.mov(__dword_ptr[rsp + 0x40], 2);  // stdcall
                    a.mov(__dword_ptr[rsp + 0x44], 1);  // Unicode
                    a.mov(__dword_ptr[rsp + 0x48], 4);  // parameter bytes
                    a.mov(__byte_ptr[rsp + 0x4C], 0);   // name may be mangled
                    a.lea(rcx, __[rsp + 0x20]);
                    // The resolved pointer is kept in the cache and left in rax, so the resolve
                    // path falls through to the same call as the cached path.
                    a.call(resolver.Address); a.StoreSlot(cache.Address, rax);
                    a.Label(ref resolved);
                    a.mov(ecx, ebx); a.call(rax);
                    a.add(rsp, 0x50); a.pop(rbx); a.ret();
                });

            var (binary, metadata) = game.Write(folder);
            var output = Path.Combine(folder, "out");
            Assert.Equal(0, Program.Main([binary, metadata, output]));
            var path = Path.Combine(output, "Assembly-CSharp.dll");

            // AsmResolver: the declarations as the game has them.
            var types = ModuleDefinition.FromFile(path).GetAllTypes().ToDictionary(t => t.FullName);
            Assert.True(types["Game.IShape"].IsInterface);
            var written = types["Game.Square"];
            Assert.Equal("Game.IShape", Assert.Single(written.Interfaces).Interface!.FullName);
            Assert.Equal("Game.Square+Corner", Assert.Single(written.NestedTypes).FullName);
            var implementation = Assert.Single(written.MethodImplementations);
            Assert.Equal(("Corners", "Game.IShape.Corners"), (implementation.Declaration!.Name!.Value, implementation.Body!.Name!.Value));
            var property = Assert.Single(written.Properties);
            Assert.Equal(("Side", "get_Side", "set_Side"), (property.Name!.Value, property.GetMethod!.Name!.Value, property.SetMethod!.Name!.Value));
            var changed = Assert.Single(written.Events);
            Assert.Equal(("Changed", "Game.Handler", "add_Changed", "remove_Changed"),
                (changed.Name!.Value, changed.EventType!.FullName, changed.AddMethod!.Name!.Value, changed.RemoveMethod!.Name!.Value));
            // String constants are stored as UTF-16 bytes, so they are decoded with
            // Encoding.Unicode.
            Assert.Equal("square", Encoding.Unicode.GetString(written.Fields.Single(f => f.Name == "Kind").Constant!.Value!.Data));
            // Each enum constant is a 4-byte blob; only the literal fields are read, which skips
            // value__.
            Assert.Equal([0, 2, -5], types["Game.Color"].Fields.Where(f => f.IsLiteral).Select(f => BitConverter.ToInt32(f.Constant!.Value!.Data)));
            // The auto-property: its backing field is read through the getter (AutoPropertyAccess).
            var area = written.Methods.Single(m => m.Name == "Area").CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop)
                .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.Name : ""));
            // The two reads of the backing field in Area must lift as two get_Side calls on this,
            // not as Ldfld.
            Assert.Equal(["Ldarg_0", "Call get_Side", "Ldarg_0", "Call get_Side", "Mul", "Ret"], area);
            Assert.All(new IHasCustomAttribute[] { written.Fields.Single(f => f.Name == "<Side>k__BackingField"), property.GetMethod, property.SetMethod },
                member => Assert.Equal("System.Runtime.CompilerServices.CompilerGeneratedAttribute", Assert.Single(member.CustomAttributes).Constructor!.DeclaringType!.FullName));
            var measure = written.Methods.Single(m => m.Name == "Measure").CilMethodBody!.Instructions.Where(i => i.OpCode.Code != CilCode.Nop)
                .Select(i => i.OpCode.Code + (i.Operand is IMemberDescriptor member ? " " + member.FullName : ""));
            Assert.Equal(["Ldarg_0", "Callvirt System.Int32 System.String::get_Length()", "Ret"], measure);
            var unit = written.Methods.Single(m => m.Name == "Measure").ParameterDefinitions.Single(p => p.Name == "unit");
            // The default value 3 makes unit both Optional and HasDefault.
            Assert.Equal((ParameterAttributes.Optional | ParameterAttributes.HasDefault, 3),
                (unit.Attributes, BitConverter.ToInt32(unit.Constant!.Value!.Data)));
            var beep = types["Game.Native"].Methods.Single(m => m.Name == "Beep");
            // A P/Invoke method is written without a CIL body, and the native wrapper code is not
            // kept.
            Assert.Null(beep.CilMethodBody);
            Assert.Equal(("user32.dll", "MessageBeep"), (beep.ImplementationMap!.Scope!.Name!.Value, beep.ImplementationMap.Name!.Value));
            // The zero no-mangle byte leaves out NoMangle, and the 2 and 1 written on the stack
            // map to stdcall and Unicode.
            Assert.Equal(ImplementationMapAttributes.CallConvStdcall | ImplementationMapAttributes.CharSetUnicode, beep.ImplementationMap.Attributes);

            // System.Reflection.Metadata: the rows a runtime reads.
            using var pe = new PEReader(File.OpenRead(path));
            var reader = pe.GetMetadataReader();
            var import = reader.GetMethodDefinition(reader.MethodDefinitions.Single(h => reader.GetString(reader.GetMethodDefinition(h).Name) == "Beep")).GetImport();
            Assert.Equal("MessageBeep", reader.GetString(import.Name));
            Assert.Equal("user32.dll", reader.GetString(reader.GetModuleReference(import.Module).Name));
            // Five Constant rows are expected: Kind, Red, Green, Blue, and the default value of
            // unit.
            Assert.Equal(5, reader.GetTableRowCount(TableIndex.Constant));
            Assert.Equal(1, reader.GetTableRowCount(TableIndex.NestedClass));
            Assert.Equal(1, reader.GetTableRowCount(TableIndex.InterfaceImpl));

            // dotnet loads the types.
            var context = new System.Runtime.Loader.AssemblyLoadContext("declarations", isCollectible: true);
            try
            {
                var loaded = context.LoadFromAssemblyPath(path);
                var squareType = loaded.GetType("Game.Square")!;
                Assert.Equal("IShape", Assert.Single(squareType.GetInterfaces()).Name);
                Assert.Equal(("Side", "Changed", "Corner"), (Assert.Single(squareType.GetProperties()).Name, Assert.Single(squareType.GetEvents()).Name,
                    Assert.Single(squareType.GetNestedTypes()).Name));
                Assert.Equal(-5, loaded.GetType("Game.Color")!.GetField("Blue")!.GetRawConstantValue());
                // The runtime reports the implementation map as a DllImport attribute, and Single
                // means that no other attribute is present on Beep.
                var dllImport = loaded.GetType("Game.Native")!.GetMethod("Beep")!.GetCustomAttributesData().Single();
                Assert.Equal("user32.dll", dllImport.ConstructorArguments.Single().Value);
            }
            finally
            {
                context.Unload();
            }
        }
        finally
        {
            // An IOException during cleanup is ignored, so it cannot replace the outcome of the
            // assertions.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
