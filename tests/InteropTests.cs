/*
 * Checks how the start turns hand-assembled x64 bodies of interop patterns into IL. Locked atomics
 * become Interlocked calls, reference stores behind either write barrier become plain stores, and
 * inlined P/Invoke and internal-call resolution sequences become calls of the methods they
 * resolve. Each test describes a synthetic game through Bodies, which writes it, runs Program.Main
 * on it and returns the lifted IL of every method by name. The asserts therefore compare
 * instruction sequences rather than running the code.
 */
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.PE.DotNet.Cil;
using PlayerBuild;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace Security.Tests;

public class InteropTests
{
    /// <summary>
    /// Public and static together, the attributes the static test methods below are declared with.
    /// </summary>
    private const MethodAttributes Static = MethodAttributes.Public | MethodAttributes.Static;

    /// <summary>Writes a game with type Game.Calc (given to <paramref name="describe"/>), runs the start on it and returns each method's IL (by name, in any type), nops dropped.</summary>
    private static (Func<string, string[]> Body, Func<string, MethodDefinition> Method) Bodies(Action<GameBuilder, GameType> describe)
    {
        // A fresh, uniquely named folder under the temp directory, so separate calls do not share
        // their inputs or output.
        var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var game = new GameBuilder();
            var calc = game.AddAssembly("Assembly-CSharp").AddType("Game", "Calc", TypeAttributes.Public, game.Corlib.Object);
            describe(game, calc);
            // Write returns the paths of the native binary and the metadata file, the first two
            // arguments Program.Main takes; the third is the folder that Assembly-CSharp.dll is
            // then read from.
            var (binary, metadata) = game.Write(folder);
            // A non-zero exit code fails the test before any IL is read.
            Assert.Equal(0, Program.Main([binary, metadata, Path.Combine(folder, "out")]));
            // Methods of every top-level type are pooled, so the lookups below find a method by
            // its bare name wherever it is declared; a name held by two types, or by none, makes
            // Single throw.
            var methods = ModuleDefinition.FromFile(Path.Combine(folder, "out", "Assembly-CSharp.dll"))
                .TopLevelTypes.SelectMany(t => t.Methods).ToList();
            // Each instruction becomes its opcode name, followed by the operand's full name only
            // when the operand is a member; other operands such as local indices are dropped,
            // which is why GetSize shows a bare Ldloca_S. Nops are filtered out so padding cannot
            // change the expected arrays.
            return (name => methods.Single(m => m.Name == name).CilMethodBody!.Instructions
                .Where(i => i.OpCode.Code != CilCode.Nop)
                .Select(i => i.Operand is IMemberDescriptor member ? i.OpCode.Code + " " + member.FullName : i.OpCode.Code.ToString())
                .ToArray(), name => methods.Single(m => m.Name == name));
        }
        finally
        {
            // Only an IOException from deleting the folder is swallowed, so a cleanup failure
            // cannot replace the test's own outcome.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void AtomicsThroughAByRefParameterAndOnAFieldComeBack()
    {
        var (body, method) = Bodies((game, calc) =>
        {
            // In each body rcx, rdx and r8 carry the first three arguments, with this first for
            // the instance methods, so Ldarg_0 in the expected IL is the by-ref or this argument
            // read from rcx.
            var corlib = game.Corlib;
            var count = calc.AddField("count", corlib.Int32, FieldAttributes.Public);
            // Interlocked.Add(ref x, 1) through a `ref int`; `x = 7` through an `out int`; `return x` from a `ref long`.
            calc.AddMethod("AddRef", Static, corlib.Int32, [("x", corlib.Int32.MakeByRefType())], a =>
            {
                // lock xadd leaves the old value of *x in eax while adding 1 in memory; inc then
                // yields the new value, which is what Interlocked.Add returns, e.g. x=4 stores 5
                // and returns 5.
                a.mov(eax, 1); a.@lock.xadd(__dword_ptr[rcx], eax); a.inc(eax); a.ret();
            });
            calc.AddMethod("StoreOut", Static, corlib.Void, [("x", corlib.Int32.MakeByRefType())], a =>
            {
                a.mov(__dword_ptr[rcx], 7); a.ret();
            });
            calc.AddMethod("LoadRef", Static, corlib.Int64, [("x", corlib.Int64.MakeByRefType())], a =>
            {
                a.mov(rax, __qword_ptr[rcx]); a.ret();
            });
            // Interlocked.CompareExchange(ref owner, me, null): the expected null in rax.
            var owner = calc.AddField("owner", corlib.Object, FieldAttributes.Public);
            calc.AddMethod("Claim", MethodAttributes.Public, corlib.Object, [("me", corlib.Object)], a =>
            {
                // rcx is this, so the field sits at this plus owner's offset, and rdx holds me;
                // cmpxchg compares rax, zeroed here and so null, with the field and stores me only
                // on a match, which the IL spells as CompareExchange with Ldnull as comparand.
                a.xor(eax, eax); a.@lock.cmpxchg(__qword_ptr[rcx + owner.Offset], rdx); a.ret();
            });
            // The same on another field through an outlined compare-exchange helper (not a method): (&next, me, null).
            var next = calc.AddField("next", corlib.Object, FieldAttributes.Public);
            // The helper takes the address in rcx, the new value in rdx and the comparand in r8,
            // moving r8 into rax for cmpxchg; it is a bare function with no method behind it, so
            // no call of it can appear in the IL.
            var exchange = game.AddFunction("InterlockedCompareExchangePointer", a => { a.mov(rax, r8); a.@lock.cmpxchg(__qword_ptr[rcx], rdx); a.ret(); });
            calc.AddMethod("ClaimOutlined", MethodAttributes.Public, corlib.Object, [("me", corlib.Object)], a =>
            {
                // The 0x28 bytes reserve the callee's 32-byte shadow space plus 8 for 16-byte
                // alignment at the call; lea passes &this.next, and xor r8d,r8d clears all of r8,
                // giving a null comparand.
                a.sub(rsp, 0x28); a.lea(rcx, __[rcx + next.Offset]); a.xor(r8d, r8d); a.call(exchange.Address); a.add(rsp, 0x28); a.ret();
            });
            // Interlocked.CompareExchange(ref count, v, e): a locked cmpxchg with the expected value in eax.
            calc.AddMethod("Swap", MethodAttributes.Public, corlib.Int32, [("v", corlib.Int32), ("e", corlib.Int32)], a =>
            {
                // The comparand e arrives in r8d and moves to eax for cmpxchg, while v in edx is
                // the value stored, so the IL loads v (Ldarg_1) before e (Ldarg_2) in
                // CompareExchange's order.
                a.mov(eax, r8d); a.@lock.cmpxchg(__dword_ptr[rcx + count.Offset], edx); a.ret();
            });
        });

        // Only the prefix up to the call is pinned; what follows it is not checked.
        Assert.Equal(["Ldarg_0", "Ldc_I4_1", "Call System.Int32 System.Threading.Interlocked::Add(System.Int32&, System.Int32)"], body("AddRef")[..3]);
        Assert.Equal(["Ldarg_0", "Ldc_I4_7", "Stind_I4", "Ret"], body("StoreOut"));
        Assert.Equal(["Ldarg_0", "Ldind_I8", "Ret"], body("LoadRef"));
        Assert.Equal(["Ldarg_0", "Ldflda System.Int32 Game.Calc::count", "Ldarg_1", "Ldarg_2",
            "Call System.Int32 System.Threading.Interlocked::CompareExchange(System.Int32&, System.Int32, System.Int32)", "Ret"], body("Swap"));
        Assert.Equal(["Ldarg_0", "Ldflda System.Object Game.Calc::owner", "Ldarg_1", "Ldnull",
            "Call !!0 System.Threading.Interlocked::CompareExchange<System.Object>(!!0&, !!0, !!0)", "Ret"], body("Claim"));
        // ClaimOutlined must lift to exactly Claim's IL with the field renamed, so the helper call
        // collapses into the same generic CompareExchange.
        Assert.Equal(body("Claim").Select(i => i.Replace("owner", "next")), body("ClaimOutlined"));
    }

    [Fact]
    public void ReferenceStoresKeepTheirStoreWithEitherWriteBarrier()
    {
        var (body, method) = Bodies((game, calc) =>
        {
            var corlib = game.Corlib;
            calc.AddField("limit", corlib.Int32, FieldAttributes.Public | FieldAttributes.Static);
            var shared = calc.AddField("shared", corlib.Object, FieldAttributes.Public | FieldAttributes.Static);
            // a[i] = v: checks, the element's address computed for the card-marking barrier, stored through, then marked.
            calc.AddMethod("SetAt", Static, corlib.Void, [("a", corlib.Object.MakeArrayType()), ("i", corlib.Int32), ("v", corlib.Object)], a =>
            {
                var nullThrow = a.CreateLabel();
                var rangeThrow = a.CreateLabel();
                // test and je send a null array to the null-reference throw helper.
                a.sub(rsp, 0x28); a.test(rcx, rcx); a.je(nullThrow);
                // The length is read as a dword at 0x18 and compared unsigned by jae, so a
                // negative index such as -1 (0xFFFFFFFF) also reaches the range throw; Stelem
                // performs both checks itself, which is why the expected IL shows neither.
                a.cmp(edx, __dword_ptr[rcx + 0x18]); a.jae(rangeThrow);
                // The element address is array + 0x20 + i*8, e.g. i=3 gives array+0x38; the store
                // goes through rcx, and that same address is then the barrier's argument, and all
                // of it must lift to the single Stelem.
                a.movsxd(rax, edx); a.lea(rcx, __qword_ptr[rcx + rax * 8 + 0x20]); a.mov(__qword_ptr[rcx], r8);
                a.call(GameWriteBarrier.Address);
                a.add(rsp, 0x28); a.ret();
                // The throw targets sit after the ret, reached only through the jumps above.
                a.Label(ref nullThrow); a.call(RuntimeThrowHelpers.RaiseNullReferenceException);
                a.Label(ref rangeThrow); a.call(RuntimeThrowHelpers.RaiseIndexOutOfRangeException);
            });
            // shared = v: il2cpp_gc_wbarrier_set_field(null, &klass->static_fields->shared, v).
            calc.AddMethod("SetShared", Static, corlib.Void, [("v", corlib.Object)], a =>
            {
                // v moves to r8 as the third argument before rcx is reused; the pointer read at
                // 0xB8 of the type's info plus shared's offset forms the second, and ecx is zeroed
                // for the null first one.
                a.sub(rsp, 0x28); a.mov(r8, rcx);
                a.LoadSlot(rax, game.TypeInfoSlot(calc)); a.mov(rax, __qword_ptr[rax + 0xB8]);
                a.lea(rdx, __qword_ptr[rax + shared.Offset]); a.xor(ecx, ecx);
                a.call(GameBuilder.ExportAddress("il2cpp_gc_wbarrier_set_field"));
                a.add(rsp, 0x28); a.ret();
            });
        });

        Assert.Equal(["Ldarg_0", "Ldarg_1", "Ldarg_2", "Stelem System.Object", "Ret"], body("SetAt"));
        // Both barrier forms must leave only the store: Stelem for the element and Stsfld for the
        // static field.
        Assert.Equal(["Ldarg_0", "Stsfld System.Object Game.Calc::shared", "Ret"], body("SetShared"));
    }

    [Fact]
    public void InlinedPInvokesAndInternalCallsBecomeCallsOfTheirMethodsUnlessTheSlotIsRewritten()
    {
        var (body, method) = Bodies((game, calc) =>
        {
            var corlib = game.Corlib;
            // The cache slot the resolved native pointer is stored in; every Inline variant below
            // uses it, and Twice and Cached are expected to lift to calls of Square.
            var slot = game.AddGlobal("Square_pinvoke_cache");
            // The module name is UTF-16 and the entry name ASCII, each null-terminated; the
            // lengths 10 and 6 stored beside their pointers below are their character counts
            // without the terminator.
            var module = game.AddGlobal("native_name", System.Text.Encoding.Unicode.GetBytes("native.dll\0"));
            var entry = game.AddGlobal("Square_name", System.Text.Encoding.ASCII.GetBytes("Square\0"));
            // The wrapper's lazy resolution (load the cached pointer; when null build the runtime's PInvokeArguments on
            // the stack, resolve and cache), then the call; or the slot compared with 0 and called through.
            void Inline(Iced.Intel.Assembler a, bool twice, bool rewrite, bool cached = false)
            {
                var join = a.CreateLabel();
                // push rbx plus the 0x50 frame keeps the stack 16-byte aligned for the calls, and
                // ebx holds the argument across the resolver call, since ecx is not preserved by
                // it.
                a.push(rbx); a.sub(rsp, 0x50); a.mov(ebx, ecx);
                // With cached, the slot is compared with 0 in memory and later called through
                // memory, so rax never carries the pointer on the fast path; otherwise it is
                // loaded into rax and tested.
                if (cached) a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Cmp_rm64_imm8, GameUsages.RipRelative(slot.Address), 0));
                else { a.LoadSlot(rax, slot.Address); a.test(rax, rax); }
                a.jne(join);
                a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Lea_r64_m, Iced.Intel.Register.RAX, GameUsages.RipRelative(module.Address)));
                a.mov(__qword_ptr[rsp + 0x20], rax); a.mov(__qword_ptr[rsp + 0x28], 10);
                a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Lea_r64_m, Iced.Intel.Register.RAX, GameUsages.RipRelative(entry.Address)));
                a.mov(__qword_ptr[rsp + 0x30], rax); a.mov(__qword_ptr[rsp + 0x38], 6);
                a.mov(__dword_ptr[rsp + 0x40], 1); a.mov(__dword_ptr[rsp + 0x44], 0); a.mov(__dword_ptr[rsp + 0x48], 4); a.mov(__byte_ptr[rsp + 0x4C], 0);
                a.lea(rcx, __[rsp + 0x20]);
                // The resolver gets the block's address in rcx, and its result is written back to
                // the slot so later runs take the jne to join.
                a.call(RuntimeResolvers.ResolvePInvoke); a.StoreSlot(slot.Address, rax);
                a.Label(ref join);
                a.mov(ecx, ebx);
                if (cached) a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Call_rm64, GameUsages.RipRelative(slot.Address)));
                else a.call(rax);
                // Writing rbx into the slot after the call means the slot no longer holds only
                // what the resolver returned; Rewritten is expected to lift with no call at all.
                if (rewrite) a.StoreSlot(slot.Address, rbx);
                // Doubling the result lifts to Dup and Add after the call of Square.
                if (twice) a.add(eax, eax);
                a.add(rsp, 0x50); a.pop(rbx); a.ret();
            }
            // Square is the P/Invoke itself; the ImplementationMap assert checks that its module
            // and entry names were recovered from the strings its resolution passes.
            calc.AddMethod("Square", Static | MethodAttributes.PinvokeImpl | MethodAttributes.HideBySig, corlib.Int32, [("x", corlib.Int32)], a => Inline(a, false, false));
            calc.AddMethod("Twice", Static, corlib.Int32, [("v", corlib.Int32)], a => Inline(a, true, false));
            calc.AddMethod("Rewritten", Static, corlib.Int32, [("v", corlib.Int32)], a => Inline(a, true, true));
            calc.AddMethod("Cached", Static, corlib.Int32, [("v", corlib.Int32)], a => Inline(a, true, false, true));

            // An internal call resolved by name through il2cpp_resolve_icall and cached: in its own wrapper (a tail
            // jump) and inlined into a caller. The name is a C string in .data.
            GameGlobal Name(string icall) => game.AddGlobal(icall, System.Text.Encoding.ASCII.GetBytes(icall + "\0"));
            // On a cache hit the jne skips to join with the pointer in rax; on a miss the name's
            // address goes in rcx to il2cpp_resolve_icall and the result is cached. join is passed
            // by ref so the caller's label is the one bound here.
            void Resolve(Iced.Intel.Assembler a, GameGlobal cache, GameGlobal name, ref Iced.Intel.Label join)
            {
                a.LoadSlot(rax, cache.Address); a.test(rax, rax); a.jne(join);
                a.AddInstruction(Iced.Intel.Instruction.Create(Iced.Intel.Code.Lea_r64_m, Iced.Intel.Register.RCX, GameUsages.RipRelative(name.Address)));
                a.call(GameBuilder.ExportAddress("il2cpp_resolve_icall")); a.StoreSlot(cache.Address, rax);
                a.Label(ref join);
            }
            var titleCache = game.AddGlobal("Title_icall_cache");
            var title = Name("Game.Calc::Title()");
            var countCache = game.AddGlobal("Count_icall_cache");
            var count = Name("Game.Calc::Count()");
            void Icall(Iced.Intel.Assembler a, bool tail, bool number = false)
            {
                var join = a.CreateLabel();
                a.sub(rsp, 0x28); Resolve(a, number ? countCache : titleCache, number ? count : title, ref join);
                // The tail-jump form is a pure wrapper, used for the InternalCall methods
                // themselves; the call-and-return form is an inlined copy that must lift to a call
                // of its icall, Heading to Title and Counted to Count.
                if (tail) { a.add(rsp, 0x28); a.jmp(rax); return; }
                a.call(rax); a.add(rsp, 0x28); a.ret();
            }
            calc.AddMethod("Title", Static | MethodAttributes.HideBySig, corlib.String, [], a => Icall(a, true)).ImplAttributes = MethodImplAttributes.InternalCall;
            calc.AddMethod("Heading", Static, corlib.Object, [], a => Icall(a, false));
            calc.AddMethod("Count", Static | MethodAttributes.HideBySig, corlib.Int32, [], a => Icall(a, true, true)).ImplAttributes = MethodImplAttributes.InternalCall;
            calc.AddMethod("Counted", Static, corlib.Int32, [], a => Icall(a, false, true));

            // An out-ref icall (private `GetSize_Injected(out Size)`), its public getter `Size GetSize()` that passes its
            // hidden return buffer, and a caller in another type with the icall inlined on a frame home.
            var size = calc.Assembly.AddType("Game", "Size", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, corlib.ValueType);
            // Sequential layout with three ints puts w at 0, h at 4 and d at 8, which Height's
            // read depends on.
            foreach (var field in new[] { "w", "h", "d" })
                size.AddField(field, corlib.Int32, FieldAttributes.Public);
            var sizeCache = game.AddGlobal("GetSize_icall_cache");
            var getSize = Name("Game.Calc::GetSize_Injected(Game.Size&)");
            void Wrapper(Iced.Intel.Assembler a, bool getter)
            {
                var join = a.CreateLabel();
                // rbx keeps the buffer pointer from rcx across resolution and is moved back into
                // rcx for the icall.
                a.push(rbx); a.sub(rsp, 0x20); a.mov(rbx, rcx); Resolve(a, sizeCache, getSize, ref join);
                a.mov(rcx, rbx);
                if (!getter) { a.add(rsp, 0x20); a.pop(rbx); a.jmp(rax); return; }
                // In the getter rcx is the hidden return buffer, and rax returns that same pointer
                // after the call, as the x64 convention requires for a struct returned through a
                // buffer.
                a.call(rax); a.mov(rax, rbx); a.add(rsp, 0x20); a.pop(rbx); a.ret();
            }
            calc.AddMethod("GetSize_Injected", MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig, corlib.Void,
                [("ret", size.MakeByRefType())], a => Wrapper(a, false)).ImplAttributes = MethodImplAttributes.InternalCall;
            // GetSize has no declared parameters, so its buffer in rcx is hidden and the lifted IL
            // goes through a local: Ldloca_S, the icall, then Ldloc_0.
            calc.AddMethod("GetSize", Static | MethodAttributes.HideBySig, size, [], a => Wrapper(a, true));
            var user = calc.Assembly.AddType("Game", "User", TypeAttributes.Public, corlib.Object);
            user.AddMethod("Height", Static, corlib.Int32, [], a =>
            {
                var join = a.CreateLabel();
                a.sub(rsp, 0x38); Resolve(a, sizeCache, getSize, ref join);
                // The buffer is a 12-byte frame home at rsp+0x20, above the shadow space, and the
                // dword at rsp+0x24 is its offset 4, field h; hence the expected IL calls GetSize,
                // stores a local and reads h.
                a.lea(rcx, __[rsp + 0x20]); a.call(rax); a.mov(eax, __dword_ptr[rsp + 0x24]); a.add(rsp, 0x38); a.ret();
            });
        });

        Assert.Equal(["Ldarg_0", "Call System.Int32 Game.Calc::Square(System.Int32)", "Dup", "Add", "Ret"], body("Twice"));
        Assert.Equal(("native.dll", "Square"), (method("Square").ImplementationMap!.Scope!.Name!.Value, method("Square").ImplementationMap!.Name!.Value));
        // No call survives in Rewritten, not even of Square, because its slot is overwritten after
        // use.
        Assert.DoesNotContain(body("Rewritten"), i => i.StartsWith("Call"));
        // Cached uses the memory-operand compare and call yet must lift to exactly Twice's IL.
        Assert.Equal(body("Twice"), body("Cached"));
        Assert.Equal(["Call System.String Game.Calc::Title()", "Ret"], body("Heading"));
        Assert.Equal(["Call System.Int32 Game.Calc::Count()", "Ret"], body("Counted"));
        Assert.Equal(["Ldloca_S", "Call System.Void Game.Calc::GetSize_Injected(Game.Size&)", "Ldloc_0", "Ret"], body("GetSize"));
        Assert.Equal(["Call Game.Size Game.Calc::GetSize()", "Stloc_0", "Ldloca_S", "Ldfld System.Int32 Game.Size::h", "Ret"], body("Height"));
    }
}
