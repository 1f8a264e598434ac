/*
 * Locates a handful of runtime helper functions in a 64-bit binary by their instruction shape
 * rather than by symbol: class assignability, object instance check, object allocation and array
 * allocation. Candidate functions come from the exported entry points, after jump thunks are
 * followed. Each candidate is disassembled and run through RuntimeHelperFlow.Walk, a symbolic
 * walker whose callbacks set evidence flags that must all hold at the end. Bodies, initializer
 * verdicts and allocation contracts are memoized per address. FindClassIsAssignableFrom must
 * succeed before IsObjectIsInst can match, because it sets ObjectClassGlobal. Each finder returns
 * zero unless exactly one candidate matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;

namespace Cpp2IL.Core.Il2CppApiFunctions
{
    internal sealed partial class StrippedRuntimeHelperDiscovery(ApplicationAnalysisContext app)
    {
        /// <summary>
        /// Constant that ArrayTransfer requires to be added to the element payload, by add or by
        /// lea displacement, before the value counts as the full allocation size.
        /// </summary>
        private const uint ArrayHeaderBytes = 32;
        /// <summary>
        /// Offset in the returned array object where the length store must land; it is passed to
        /// the store proof together with an 8-byte width.
        /// </summary>
        private const uint ArrayLengthOffset = 24;
        private const uint ArrayBoundsOffset = 16;
        private ApplicationAnalysisContext _app = app;

        /// <summary>
        /// Disassembly cache keyed by function start. Addresses that fail the checks in Body are
        /// cached as empty arrays, so they are never decoded a second time.
        /// </summary>
        private readonly Dictionary<ulong, IReadOnlyList<Instruction>> _bodies = new();
        /// <summary>
        /// Memo of MetadataInitializer verdicts per callee address. A provisional false entry is
        /// written before matching, which stops recursive lookups of the same address.
        /// </summary>
        private readonly Dictionary<ulong, bool> _initializers = new();

        /// <summary>
        /// Global address taken from the unique assignability match. It stays zero until
        /// FindClassIsAssignableFrom succeeds, and IsObjectIsInst refuses to match while it is
        /// zero.
        /// </summary>
        internal ulong ObjectClassGlobal { get; private set; }

        /// <summary>
        /// Tests every resolved export against MatchesClassAssignability, using the flags1 field as
        /// the initialized marker for metadata initializers. It returns the match only when exactly
        /// one function qualifies, and records that function's object-class global as a side
        /// effect.
        /// </summary>
        internal ulong FindClassIsAssignableFrom()
        {
            // Offset only returns 64-bit layout entries and the matchers read 64-bit registers, so
            // 32-bit binaries are rejected up front.
            if (_app.Binary.is32Bit) return 0;
            var rank = Offset("rank");
            var flags = Offset("flags");
            var initialized = Offset("flags1");
            if (rank == null || flags == null || initialized == null) return 0;

            var matches = new HashSet<ulong>();
            var objectGlobals = new Dictionary<ulong, ulong>();
            // Distinct keeps a body from being tested twice when several exports jump to the same
            // code; unresolvable entries arrive as zero and are dropped.
            foreach (var address in _app.Binary.GetExportedFunctions().Select(e => ResolveEntry(e.Value)).Where(a => a != 0).Distinct())
            {
                var body = Body(address);
                // Cheap prefilter. A body is skipped unless some instruction with a memory operand
                // uses the rank offset as its displacement; empty bodies are skipped as well.
                if (body.Count == 0 || !body.Any(r => (r.Op0Kind == OpKind.Memory || r.Op1Kind == OpKind.Memory) && r.MemoryDisplacement64 == rank.Value)) continue;
                // The last callback runs only when the match succeeds, so objectGlobals gains an
                // entry only for matching addresses.
                if (MatchesClassAssignability(body, rank.Value, flags.Value, target => MetadataInitializer(target, initialized.Value), null,
                        value => objectGlobals[address] = value))
                    matches.Add(address);
            }

            // Ambiguity counts as failure: two matches return zero just like none, and
            // ObjectClassGlobal keeps its previous value.
            if (matches.Count != 1) return 0;
            var result = matches.Single();
            ObjectClassGlobal = objectGlobals.GetValueOrDefault(result);
            return result;
        }

        /// <summary>
        /// Follows chains of 5-byte rel32 jumps from an export to the real body. Example: export A
        /// holds jmp B, B holds jmp C, and C starts with another instruction; the result is C. It
        /// returns zero if an address is unmapped, if a cycle revisits an address, or after four
        /// hops.
        /// </summary>
        private ulong ResolveEntry(ulong address)
        {
            var seen = new HashSet<ulong>();
            for (var depth = 0; depth < 4 && seen.Add(address); depth++)
            {
                var raw = _app.Binary.MapVirtualAddressToRaw(address, false);
                // Five bytes are needed because an x64 jmp rel32 is exactly five bytes long. A
                // negative raw offset means the address is not mapped.
                if (raw < 0 || raw > _app.Binary.RawLength - 5) return 0;
                var first = _app.Binary.ReadByteArrayAtRawAddress(raw, 5).Disassemble(address)[0];
                // Only the rel32 jump form is followed. A short jump or an indirect jump is
                // treated as the real entry.
                if (first.Code != Code.Jmp_rel32_64) return address;
                address = first.NearBranchTarget;
            }
            return 0;
        }

        /// <summary>
        /// The flags2 offset serves as the import-flags field. The assignable argument is expected
        /// to be the address returned by FindClassIsAssignableFrom.
        /// </summary>
        internal bool IsObjectIsInst(ulong address, ulong assignable)
        {
            var importFlags = Offset("flags2");
            return importFlags != null && ObjectClassGlobal != 0 &&
                   MatchesObjectIsInst(Body(address), assignable, importFlags.Value, ObjectClassGlobal);
        }

        /// <summary>
        /// One walk gathers evidence flags. Two shapes are accepted. In the plain shape there is a
        /// null-returning path, a call to assignable and an accepted return, with no other direct
        /// call. In the extended shape exactly one other call target is allowed, and only if the
        /// import, interface-bit, type, method, GUID and object-fallback evidence is all present.
        /// </summary>
        internal static bool MatchesObjectIsInst(IReadOnlyList<Instruction> body, ulong assignable,
            uint importFlagsOffset, ulong objectClassGlobal)
        {
            // Both addresses are embedded in the origin strings compared below, so a zero for
            // either cannot match and is rejected early.
            if (assignable == 0 || objectClassGlobal == 0) return false;
            var factory = new InstructionInfoFactory();
            var bad = false;
            var nullReturn = false;
            var checkedCall = false;
            var imported = false;
            var guidCall = false;
            var guidAcceptedReturn = false;
            var acceptedReturn = false;
            var interfaceBit = false;
            var typeVariable = false;
            var methodVariable = false;
            var objectFallback = false;
            var extraCalls = new HashSet<ulong>();

            // A guard counts when it is an equality test of a value against itself, as test
            // reg,reg produces, and that value is the result of a call to assignable at the IP
            // named in the origin.
            bool AssignableGuard(RuntimeHelperFlow.Guard g) => g.Test && g.Relation == "eq" && g.Left == g.Right &&
                                                               body.Any(r => "call@" + r.IP == g.Left && r.Mnemonic == Mnemonic.Call && r.NearBranchTarget == assignable);
            var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
            {
                // A memory store is tolerated only while RSI holds the value the walker labels
                // "domain"; any other store marks the body as bad.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory) bad |= state.Read(Register.RSI).Origin != "domain";
                // One way to prove the object fallback: a load from offset 16 of the object-class
                // global while RAX has the imported-owner role, where some register's control
                // provenance names this instruction.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Memory &&
                    state.Read(Register.RAX).ClassRole == "imported-owner")
                    objectFallback |= row.MemoryDisplacement64 == 16 &&
                                      state.Read(row.MemoryBase).Origin == "address(" + objectClassGlobal + ")" &&
                                      state.Registers.Values.Any(v => v.ControlProvenance.Contains("branch@" + row.IP));
                if (row.FlowControl == FlowControl.ConditionalBranch && state.Comparison is { Test: true } guid)
                {
                    // A tested branch on arg2's import-flags field against 64 marks the GUID path.
                    // A test of arg2's field at 10 against the object-class global is the other
                    // form of fallback evidence.
                    guidCall |= guid.Left.Origin == "arg2/" + importFlagsOffset && guid.Right.IsConstant(64);
                    objectFallback |= guid.Left.Origin == "arg2/10" && guid.Right.IsConstant(objectClassGlobal);
                }
                // A test whose first register holds the constant 0x40 counts as the interface-bit
                // check.
                if (row.Mnemonic == Mnemonic.Test && state.Read(row.Op0Register).Origin == "#0x40") interfaceBit = true;
                // Every direct call counts as a checked call. Calls to assignable record whether
                // AL came from the nullptr-arg2 value; calls to other targets go into extraCalls,
                // which decides between the plain and extended shapes.
                if (row.Mnemonic == Mnemonic.Call && row.Op0Kind == OpKind.NearBranch64)
                {
                    checkedCall = true;
                    var name = row.NearBranchTarget.ToString();
                    interfaceBit |= state.Read(Register.RSI).Role == "interface-query";
                    typeVariable |= state.Controls.Contains("call@" + name + ":type@null");
                    methodVariable |= state.Controls.Contains("call@" + name + ":method@true");
                    if (name == assignable.ToString()) imported = state.Read(Register.AL).Origin == "nullptr-arg2";
                    else extraCalls.Add(row.NearBranchTarget);
                }
                // Looks a second time at a tested branch, this time for comparisons of a call
                // result. Against zero it supports the null return, but only under the type@null
                // and method@true controls. Against the "imported" value it supports the accepted
                // or the GUID-accepted return.
                if (row.FlowControl == FlowControl.ConditionalBranch && state.Comparison is { Test: true } result)
                {
                    if (result.Left.Origin.StartsWith("call@", StringComparison.Ordinal))
                    {
                        var call = row.NearBranchTarget == assignable;
                        if (call) checkedCall = true; else extraCalls.Add(row.NearBranchTarget);
                        var name = row.NearBranchTarget.ToString();
                        if (result.Right.IsConstant(0))
                            nullReturn |= call && state.Controls.Contains("call@" + name + ":type@null") &&
                                          state.Controls.Contains("call@" + name + ":method@true");
                        else if (result.Right.Origin == "imported" && call && imported) acceptedReturn = true;
                        else if (result.Right.Origin == "imported" && !call && guidCall) guidAcceptedReturn = true;
                    }

                    // The expected origin names the first call to assignable only once nullReturn
                    // holds. Otherwise it is the bare "call@" prefix.
                    if (result.Left.Origin == "call@" + (nullReturn && body.Any(r => r.Mnemonic == Mnemonic.Call && r.NearBranchTarget == assignable) ? body.First(r => r.Mnemonic == Mnemonic.Call && r.NearBranchTarget == assignable).IP.ToString() : string.Empty))
                    {
                        var call = body.First(r => r.Mnemonic == Mnemonic.Call && r.NearBranchTarget == assignable);
                        // The fallback proof also needs an instruction right after the assignable
                        // call that writes RSI, and a live guard that satisfies AssignableGuard.
                        if (call.IP + (ulong)call.Length <= body[body.Count - 1].IP &&
                            factory.GetInfo(body.First(r => r.IP == call.IP + (ulong)call.Length)).GetUsedRegisters().Any(r => r.Register == Register.RSI && r.Access == OpAccess.Write) &&
                            state.Guards.Any(AssignableGuard))
                        {
                            var fallbackReturnsOne = true;
                            // A nested full walk. Every return reached under the control for the
                            // opposite boolean outcome of the assignable call must return the
                            // constant 1 in AL. This assignment overwrites earlier fallback
                            // evidence instead of adding to it.
                            objectFallback = RuntimeHelperFlow.Walk(body, (inner, values) =>
                            {
                                if (inner.FlowControl == FlowControl.Return &&
                                    values.Controls.Contains("call@" + call.IP + ":bool@" + (result.ExitOnTrue ? "false" : "true")))
                                    fallbackReturnsOne &= values.Read(Register.AL).IsConstant(1);
                            },
                            null, 20000, null, null, null, null, false, null, null, false) && fallbackReturnsOne;
                        }
                    }
                }
                // A return counts as accepted when AL holds the result of the last instruction in
                // the body that has a near-branch operand.
                if (row.FlowControl == FlowControl.Return && state.Read(Register.AL).Origin == "call@" + body.LastOrDefault(r => r.Op0Kind == OpKind.NearBranch64).IP)
                    acceptedReturn = true;
                // Any return of the constant 0 proves the null-return path.
                if (row.FlowControl == FlowControl.Return && state.Read(Register.AL).IsConstant(0))
                    nullReturn = true;
            }, null, 20000, null, null, null, null, false, null, null, false);
            // walked is false when the walker cannot finish the body, and that alone rejects the
            // match.
            return walked && !bad && nullReturn && checkedCall && acceptedReturn && (extraCalls.Count == 0 ||
                extraCalls.Count == 1 && imported && interfaceBit && typeVariable && methodVariable && guidCall && guidAcceptedReturn && objectFallback);
        }

        /// <summary>
        /// Takes the first 64-bit entry with this name that applies to the current metadata
        /// version; null means the field layout is unknown and the caller gives up.
        /// </summary>
        private uint? Offset(string name)
        {
            return Il2CppClassUsefulOffsets.UsefulOffsets.FirstOrDefault(o => !o.is32Bit && o.name == name && o.AppliesTo(_app.MetadataVersion))?.offset;
        }

        /// <summary>
        /// Disassembles only when the address is a known function start with a known end after it,
        /// the span is at most 32768 bytes, and the raw mapping is contiguous. Example: for a
        /// function from 0x1000 to 0x1040, the last byte must map exactly 63 bytes after the first,
        /// and then 64 bytes are decoded.
        /// </summary>
        private IReadOnlyList<Instruction> Body(ulong address)
        {
            if (_bodies.TryGetValue(address, out var cached)) return cached;
            IReadOnlyList<Instruction> result = Array.Empty<Instruction>();
            var binary = _app.Binary;
            if (binary.TryGetFunctionStart(address, out var start) && start == address &&
                binary.TryGetFunctionEnd(address, out var functionEnd) && functionEnd > address &&
                functionEnd - address <= 32768)
            {
                var raw = binary.MapVirtualAddressToRaw(address, false);
                var finalRaw = binary.MapVirtualAddressToRaw(functionEnd - 1, false);
                // If the last byte is unmapped or falls in another region, the distance check
                // fails and the empty result is cached.
                if (raw >= 0 && finalRaw - raw == (long)(functionEnd - address - 1))
                    result = binary.ReadByteArrayAtRawAddress(raw, (int)(functionEnd - address)).Disassemble(address)
                        .ToArray();
                }
            _bodies[address] = result;
            return result;
        }

        /// <summary>
        /// Decides whether a callee is a one-time metadata initializer keyed on the given field. PE
        /// binaries enable the Windows fast-fail option when callee bodies are walked. The
        /// provisional false stops infinite recursion when matching reaches the same address again.
        /// </summary>
        private bool MetadataInitializer(ulong address, uint initializedOffset)
        {
            if (_initializers.TryGetValue(address, out var known)) return known;
            _initializers[address] = false;
            var result = MatchesMetadataInitialization(Body(address), initializedOffset, Body, _app.Binary is LibCpp2IL.PE.PE);
            _initializers[address] = result;
            return result;
        }

        /// <summary>
        /// Matches a private one-time initialization. A proven initialized value returns directly.
        /// Otherwise the body must call another function that stores the initialized bit into the same field.
        /// </summary>
        internal static bool MatchesMetadataInitialization(IReadOnlyList<Instruction> body, uint initializedOffset,
            Func<ulong, IReadOnlyList<Instruction>> calleeBody, bool windowsFastFail = false)
        {
            var fastReturn = false;
            var slowWrite = false;
            // The fast path and the slow path must both be seen, and the outer walk must finish.
            return RuntimeHelperFlow.Walk(body, (row, state) =>
            {
                // Fast path: a jne after the arg0 initialized field is tested against 2, where
                // ClosedReturn accepts the jump target as a plain return.
                if (row.Mnemonic == Mnemonic.Jne && state.Comparison is { Test: true } comparison &&
                    comparison.Left.Origin == Field("arg0", initializedOffset) && comparison.Right.IsConstant(2) &&
                    ClosedReturn(body, row.NearBranchTarget))
                    fastReturn = true;
                // Slow path: a direct call with arg0 still in RCX. The callee must contain a
                // one-byte store into the same arg0 field whose value may have bit 2 set.
                if (row.Mnemonic == Mnemonic.Call && row.Op0Kind == OpKind.NearBranch64 &&
                    state.Read(Register.RCX).Origin == "arg0")
                {
                    var writes = false;
                    if (RuntimeHelperFlow.Walk(calleeBody(row.NearBranchTarget), (inner, values) =>
                            writes |= inner.Mnemonic == Mnemonic.Mov && inner.Op0Kind == OpKind.Memory &&
                                values.Read(inner, 0).Origin == Field("arg0", initializedOffset) &&
                                inner.MemorySize.GetSize() == 1 && (values.Read(inner, 1).SetBits & 2) != 0, null, 20000, null,
                        null, null, null, false, null, null, windowsFastFail) && writes)
                        slowWrite = true;
                }
            }, null, 20000, null, null, null, null, false, null, null, false) && fastReturn && slowWrite;
        }

        /// <summary>
        /// Builds the origin text for a field, such as "arg1/16" for parent arg1 at offset 16; the
        /// offset is written in decimal.
        /// </summary>
        private static string Field(string parent, uint offset) => parent + "/" + offset;

        /// <summary>
        /// Order-insensitive match of a predicate's two query origins.
        /// </summary>
        private static bool Pair(RuntimeHelperFlow.Predicate p, string a, string b) =>
            p.Left.QueryOrigin == a && p.Right.QueryOrigin == b || p.Left.QueryOrigin == b && p.Right.QueryOrigin == a;

        /// <summary>
        /// Checks the shape of a class-assignability test. It needs a null check of arg1 and a rank
        /// comparison, followed by a check of the attributes field against 0x20. It also needs a
        /// call taking both classes that uses exactly one metadata initializer and exactly one
        /// 32-bit global address. Memory stores must not write nonzero values or write through
        /// either argument. Returns of 1 or 0 must come only from the allowed paths.
        /// </summary>
        internal static bool MatchesClassAssignability(IReadOnlyList<Instruction> body,
            uint rankOffset, uint attributesOffset, Func<ulong, bool> metadataInitializer,
            Action<string> decline = null, Action<ulong> objectGlobal = null)
        {
            var factory = new InstructionInfoFactory();
            var identity = false;
            var ranks = false;
            var usedInitializers = new HashSet<ulong>();
            var castEquality = false;
            var nominal = false;
            var globals = new HashSet<ulong>();
            var badReturn = false;
            var invalidWrite = false;

            var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
            {
                // A test of arg1 against 0 is the null check on the second class.
                if (row.Mnemonic == Mnemonic.Test && state.Comparison is { Test: true } identityTest)
                    identity |= identityTest.Left.Origin == "arg1" && identityTest.Right.IsConstant(0);
                // A rank comparison: the rank field of some class compared with arg1's rank while
                // the branch comes from this call, or a branch whose query origin is arg1's rank
                // field.
                if (row.Mnemonic == Mnemonic.Cmp && state.Comparison is { Test: true } rankTest &&
                    rankTest.Left.Origin == Field("*", rankOffset) &&
                    ((rankTest.Right.Origin == Field("arg1", rankOffset) && rankTest.Branch.QueryOrigin == "call@" + row.IP) ||
                     rankTest.Branch.QueryOrigin == "arg1/" + rankOffset))
                    ranks = true;
                // nominal is evaluated with the walker's state at the 0x20 test, and it needs
                // ranks to have been seen earlier.
                if (row.Mnemonic == Mnemonic.Test && state.Read(row.Op0Register).Origin == "#0x20")
                    nominal = ranks && body.Any(r => r.Mnemonic == Mnemonic.Cmp && state.Read(r, 0).Origin == Field("*", attributesOffset) &&
                                                     state.Read(r, 1).Origin == "#0x20");
                // The call must take arg0 and arg1 classes in RCX and RDX. Its target must close
                // with a return, may be counted as an initializer, and contributes to the set of
                // global addresses written: either constants fitting in 32 bits, or this call's
                // result stored with width 4.
                if (row.Mnemonic == Mnemonic.Call && row.Op0Kind == OpKind.NearBranch64 &&
                    state.Read(Register.RCX).ClassRole == "arg0" && state.Read(Register.RDX).ClassRole == "arg1")
                {
                    if (!ClosedReturn(body, row.NearBranchTarget, true)) invalidWrite = true;
                    if (metadataInitializer(row.NearBranchTarget)) usedInitializers.Add(row.NearBranchTarget);
                    globals.UnionWith(RuntimeHelperFlow.AddressWrites(body, row.IP, row.NearBranchTarget, 8,
                        (value, width) => value.IsConstant() && (width == 4 || (value.Value >> 32) == 0),
                        (value, width) => value.Origin == "call@" + row.IP && width == 4));
                    castEquality = true;
                }
                // A store is allowed only if it writes zero and its base is not one of the
                // argument classes.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory)
                    invalidWrite |= !state.Read(row, 1).IsConstant(0) || state.Read(row.MemoryBase).Origin is "arg0" or "arg1";
                // AL 1 is bad when the controls tie it to a true result at this IP. AL 0 is bad
                // unless the last comparison pairs the two rank fields. Any other AL value is bad.
                if (row.FlowControl == FlowControl.Return)
                {
                    var value = state.Read(Register.AL);
                    badReturn |= value.IsConstant(1) ? state.Controls.Contains("call@" + row.IP + ":bool@true") :
                        value.IsConstant(0) ? !(state.Comparison is { } call && Pair(call, Field("*", rankOffset), Field("arg1", rankOffset))) : true;
                }
            }, metadataInitializer, 20000, null, null, null, null, false, null, null, false);
            // Requiring exactly one initializer and exactly one global makes the match, and the
            // object-class global it reports, unambiguous.
            var result = walked && !invalidWrite && !badReturn && identity && castEquality && nominal &&
                         usedInitializers.Count == 1 && globals.Count == 1;
            // objectGlobal runs only on success, and decline only on failure, with one line
            // summarizing every flag.
            if (result) objectGlobal?.Invoke(globals.Single());
            if (!result)
                decline?.Invoke($"closed={walked} mutable={invalidWrite} bad-return={badReturn} identity={identity} ranks={ranks} cast={castEquality} nominal={nominal} init={usedInitializers.Count} object-global={globals.Count}");
            return result;
        }

        /// <summary>
        /// Memoized classifiers for pool, descriptor and identity helpers, shared by the object and
        /// array allocation matchers. bodyAt supplies disassembly; detail receives diagnostic text.
        /// </summary>
        internal sealed class AllocationContracts(Func<ulong, IReadOnlyList<Instruction>> bodyAt, Action<string> detail = null)
        {
            private readonly Dictionary<ulong, bool> _pools = new();
            private readonly Dictionary<ulong, bool> _descriptors = new();
            private readonly Dictionary<ulong, bool> _identities = new();

            internal bool Pool(ulong address) => Cached(_pools, address, () => MatchesPool(bodyAt(address)));
            internal bool Descriptor(ulong address) => Cached(_descriptors, address, () => MatchesDescriptor(bodyAt(address)));
            internal bool Identity(ulong address) => Cached(_identities, address, () => MatchesIdentity(bodyAt(address)));

            /// <summary>
            /// The provisional false entry lets recursive classifier calls on the same address end
            /// instead of looping; it is then replaced by the real verdict.
            /// </summary>
            private static bool Cached(Dictionary<ulong, bool> cache, ulong address, Func<bool> test)
            {
                if (cache.TryGetValue(address, out var value)) return value;
                cache[address] = false;
                value = test();
                cache[address] = value;
                return value;
            }

            /// <summary>
            /// Initial register values for a walk: RCX carries the symbolic size, and RDX carries
            /// arg1 for descriptor helpers or an opaque "kind" value otherwise.
            /// </summary>
            private static IReadOnlyDictionary<Register, RuntimeHelperFlow.Value> Arguments(bool descriptor = false) => new Dictionary<Register, RuntimeHelperFlow.Value>
            {
                [Register.RCX] = AllocationHelperExpressions.Size,
                [Register.RDX] = descriptor ? RuntimeHelperFlow.Value.Argument(1) : new RuntimeHelperFlow.Value("kind", 8)
            };

            /// <summary>Identity returns its first argument unchanged.</summary>
            private bool MatchesIdentity(IReadOnlyList<Instruction> body)
            {
                var returned = false;
                var bad = false;
                var info = new InstructionInfoFactory();
                if (!RuntimeHelperFlow.Walk(body, (row, state) =>
                {
                    if (row.FlowControl != FlowControl.Return) return;
                    returned = true;
                    bad |= state.Read(Register.RAX).Origin != "pointer";
                }, null, 20000, (row, state) =>
                    row.Op0Kind == OpKind.NearBranch64 && Identity(row.NearBranchTarget) ? state.Read(Register.RCX) : null,
                    new Dictionary<Register, RuntimeHelperFlow.Value> { [Register.RCX] = new("pointer", 8) },
                    AllocationHelperExpressions.Transfer,
                    (row, state) => state.Read(Register.RCX).Origin == "pointer" && Identity(row.NearBranchTarget)
                        ? state.Read(Register.RCX) : null, true) || !returned) return false;
                return !bad;
            }

            /// <summary>
            /// A pool helper needs at least one head found by PoolHeads. Every exit, including a
            /// tail jump out of the body, must return either a cell or zero.
            /// </summary>
            private bool MatchesPool(IReadOnlyList<Instruction> body)
            {
                var heads = PoolHeads(body, Arguments());
                if (heads.Count == 0)
                {
                    detail?.Invoke($"pool@{body.FirstOrDefault().IP:X}: no ownership pop");
                    return false;
                }
                var returned = false;
                var bad = false;
                foreach (var head in heads) detail?.Invoke("pool-head " + head);

                var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
                {
                    if (!Exit(row, body)) return;
                    returned = true;
                    var value = state.Read(Register.RAX);
                    detail?.Invoke($"pool-return@{row.IP:X}: {value}");
                    if (value.Role != "cell" && !value.IsConstant(0)) bad = true;
                }, null, 20000, PoolResult, Arguments(), (row, state) => CellTransfer(row, state, heads), PoolResult, true,
                    AllocationHelperExpressions.MergeCells);
                detail?.Invoke($"pool@{body.FirstOrDefault().IP:X}: closed={walked} returned={returned} bad={bad} heads={heads.Count}");
                return walked && returned && !bad;
            }

            /// <summary>
            /// Models a call's result for pool matching. A call whose RCX carries the size and is
            /// not a class pointer yields a fresh cell named after the call IP. An identity call on
            /// a cell passes the cell through. Anything else is unknown, and the call is reported.
            /// </summary>
            private RuntimeHelperFlow.Value? PoolResult(Instruction row, RuntimeHelperFlow.State state)
            {
                var input = state.Read(Register.RCX);
                if (!input.ClassPointer && input.Origin.Contains("size"))
                    return AllocationHelperExpressions.Cell("call@" + row.IP);
                if (row.Op0Kind == OpKind.NearBranch64 && input.Role == "cell" && Identity(row.NearBranchTarget))
                    return input;
                detail?.Invoke($"pool-call@{row.IP:X}: {row} input={input}");
                return null;
            }

            /// <summary>
            /// A tail jump counts as an exit: an unconditional branch whose target is not one of
            /// the body's instructions.
            /// </summary>
            private static bool Exit(Instruction row, IReadOnlyList<Instruction> body) =>
                row.FlowControl == FlowControl.Return || row.FlowControl == FlowControl.UnconditionalBranch &&
                body.All(r => r.IP != row.NearBranchTarget);

            /// <summary>
            /// A descriptor helper must allocate through a pool or an identity. At least one return
            /// must hand back a cell, and all other returns must be zero. NoReturnWithout must then
            /// prove that every path from the entry hits a header store, a zero return, or a
            /// zeroing xor that leads only to zero before it returns.
            /// </summary>
            private bool MatchesDescriptor(IReadOnlyList<Instruction> body)
            {
                var heads = PoolHeads(body, Arguments(true));
                if (heads.Count == 0) return false;
                var nonzeroReturns = new HashSet<ulong>();
                var headers = new HashSet<ulong>();
                var bad = false;
                var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
                {
                    // A header store is an 8-byte write at offset 0 of a cell, with no index,
                    // whose value is the arg1 class.
                    if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory &&
                        row.MemoryIndex == Register.None && row.MemoryDisplacement64 == 0 && row.MemorySize.GetSize() == 8 &&
                        state.Read(row.MemoryBase).Role == "cell" && state.Read(row, 1).ClassRole == "arg1")
                        headers.Add(row.IP);
                    if (row.FlowControl != FlowControl.Return) return;
                    var value = state.Read(Register.RAX);
                    detail?.Invoke($"descriptor-return@{row.IP:X}: {value}");
                    if (value.Role == "cell") nonzeroReturns.Add(row.IP);
                    else if (!value.IsConstant(0)) bad = true;
                }, null, 20000, (row, state) =>
                {
                    if (row.Op0Kind != OpKind.NearBranch64) return null;
                    var length = state.Read(Register.RDX);
                    if (state.Read(Register.RCX).Origin == "size" && AllocationHelperExpressions.Known(length) &&
                        !length.ClassPointer && Pool(row.NearBranchTarget))
                        return AllocationHelperExpressions.Cell("call@" + row.IP);
                    if (state.Read(Register.RCX).Role == "cell" && Identity(row.NearBranchTarget))
                        return state.Read(Register.RCX);
                    return null;
                }, Arguments(true), (row, state) => CellTransfer(row, state, heads), null, true,
                    AllocationHelperExpressions.MergeCells);
                // Returns not proven to yield a cell join the required set, so only paths that
                // return a cell need to pass through a header store.
                var required = new HashSet<ulong>(headers);
                foreach (var row in body.Where(r => r.FlowControl == FlowControl.Return && !nonzeroReturns.Contains(r.IP)))
                    required.Add(row.IP);
                // xor eax,eax and xor rax,rax count as stopping points only when
                // ReturnsOnlyZeroFrom proves they lead to zero returns.
                foreach (var row in body.Where(r => r.Mnemonic == Mnemonic.Xor && r.Op0Kind == OpKind.Register &&
                                                    r.Op1Kind == OpKind.Register && r.Op0Register == r.Op1Register &&
                                                    r.Op0Register is Register.EAX or Register.RAX))
                    if (ReturnsOnlyZeroFrom(body, row.IP))
                        required.Add(row.IP);
                var noReturn = NoReturnWithout(body, body[0].IP, required);
                detail?.Invoke($"descriptor@{body.FirstOrDefault().IP:X}: closed={walked} bad={bad} headers={headers.Count} returned={nonzeroReturns.Count} proof={noReturn}");
                return walked && !bad && nonzeroReturns.Count > 0 && noReturn;
            }

            /// <summary>
            /// Wraps a transfer function: any result whose origin is a known pool head is
            /// relabelled as a cell, and other results pass through unchanged.
            /// </summary>
            internal static RuntimeHelperFlow.Value? CellTransfer(Instruction row, RuntimeHelperFlow.State state,
                ISet<string> heads, Func<Instruction, RuntimeHelperFlow.State, RuntimeHelperFlow.Value?> transfer = null)
            {
                var result = (transfer ?? AllocationHelperExpressions.Transfer)(row, state);
                return result is not null && heads.Contains(result.Value.Origin) ? AllocationHelperExpressions.Cell(result.Value.Origin) : result;
            }

            /// <summary>
            /// Finds the free-list heads of a pool in two walks. The first collects 8-byte stores
            /// to addresses containing "global@" and "size". The second marks "load(slot)" as a
            /// head when a value whose role is "next:slot" is stored back into that slot. If either
            /// walk fails, the result is empty.
            /// </summary>
            internal static HashSet<string> PoolHeads(IReadOnlyList<Instruction> body,
                IReadOnlyDictionary<Register, RuntimeHelperFlow.Value> arguments, Func<Instruction, RuntimeHelperFlow.State, RuntimeHelperFlow.Value?> transfer = null)
            {
                transfer ??= AllocationHelperExpressions.Transfer;
                var heads = new HashSet<string>();
                var slots = new HashSet<string>();
                if (!RuntimeHelperFlow.Walk(body, (row, state) =>
                {
                    if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory && row.MemorySize.GetSize() == 8)
                    {
                        var address = AllocationHelperExpressions.Address(row, state);
                        if (address != null && address.Contains("global@", StringComparison.Ordinal) && address.Contains("size"))
                            slots.Add(address);
                    }
                }, null, 20000, null, arguments, transfer, (_, _) => RuntimeHelperFlow.Value.Unknown, true)) return heads;
                if (!RuntimeHelperFlow.Walk(body, (row, state) =>
                {
                    if (row.Mnemonic != Mnemonic.Mov || row.Op0Kind != OpKind.Memory || row.MemorySize.GetSize() != 8) return;
                    var destination = AllocationHelperExpressions.Address(row, state);
                    if (destination == null || !destination.Contains("global@", StringComparison.Ordinal) || !destination.Contains("size")) return;
                    var source = "load(" + destination + ")";
                    if (AllocationHelperExpressions.Read(row, 1, state).Role == "next:" + destination) heads.Add(source);
                }, null, 20000, (row, state) =>
                {
                    var length = state.Read(Register.RCX);
                    if (length.ClassPointer || !length.Origin.Contains("size")) return null;
                    // A call with a size argument becomes a head only when exactly one register
                    // holds address(S) for a collected slot S. The slice removes the "address("
                    // prefix and the closing parenthesis.
                    var variableSlots = state.Registers.Values
                        .Where(v => v.Origin.StartsWith("address(", StringComparison.Ordinal) && v.Origin.EndsWith(")"))
                        .Select(v => v.Origin[8..^1]).Where(slots.Contains).Distinct().ToArray();
                    return variableSlots.Length == 1 ? AllocationHelperExpressions.Head(variableSlots[0], "call@" + row.IP) : null;
                }, arguments, (row, state) =>
                {
                    // Loads from a collected slot are relabelled as heads; the slice removes
                    // "load(" and ")" to recover the slot name.
                    var result = transfer(row, state);
                    return result is not null && result.Value.Origin.StartsWith("load(", StringComparison.Ordinal) &&
                           result.Value.Origin.EndsWith(")") &&
                           slots.Contains(result.Value.Origin[5..^1])
                        ? AllocationHelperExpressions.Head(result.Value.Origin[5..^1], result.Value.Origin) : result;
                }, (_, _) => RuntimeHelperFlow.Value.Unknown, true))
                    heads.Clear();
                return heads;
            }
        }

        /// <summary>
        /// Uses the instance_size, flags1 and flags2 offsets. TryCollect supplies the address and
        /// body pairs to test, up to 4096, starting from the resolved exports; if it fails, zero is
        /// returned. One AllocationContracts instance is shared so that helper verdicts are reused
        /// across candidates.
        /// </summary>
        internal ulong FindObjectNew(Action<string> decline = null)
        {
            if (_app.Binary.is32Bit) return 0;
            var size = Offset("instance_size");
            var flags = Offset("flags1");
            var finalizer = Offset("flags2");
            if (size == null || flags == null || finalizer == null) return 0;

            if (!RuntimeHelperReachability.TryCollect(_app.Binary.GetExportedFunctions().Select(e => ResolveEntry(e.Value)), Body,
                    out var functions, 4096))
                return 0;
            var contracts = new AllocationContracts(Body);
            var matches = new HashSet<ulong>();
            foreach (var (address, body) in functions)
            {
                // Prefilter: some instruction must read memory at the instance-size displacement.
                if (!body.Any(r => r.Op1Kind == OpKind.Memory && r.MemoryDisplacement64 == size.Value)) continue;
                if (MatchesObjectAllocation(body, size.Value, flags.Value, finalizer.Value,
                        target => MetadataInitializer(target, flags.Value), contracts, decline))
                    matches.Add(address);
            }

            return matches.Count == 1 ? matches.Single() : 0;
        }

        /// <summary>
        /// Matches object creation. Allocation calls must receive arg0's instance size in RCX, and
        /// only after the class has been initialized. A pool call is accepted with a flag prefix; a
        /// descriptor call is accepted with arg0 in RDX. Flag 32 and finalizer bit 2 must be
        /// tested, the monitor slot zeroed, and a cell returned. Every raw pool allocation must get
        /// its class header before any return.
        /// </summary>
        internal static bool MatchesObjectAllocation(IReadOnlyList<Instruction> body, uint sizeOffset, uint flagsOffset,
            uint finalizerOffset, Func<ulong, bool> metadataInitializer, AllocationContracts contracts,
            Action<string> decline = null)
        {
            var rawAllocations = new HashSet<ulong>();
            var descriptorAllocations = new HashSet<ulong>();
            var headers = new Dictionary<string, HashSet<ulong>>();
            var refs = false;
            var finalize = false;
            var monitor = false;
            var returned = false;
            var bad = false;
            // The pool call's RDX must agree with flag 32: 0 when the guard says the flag equals
            // 32, 1 when it says it does not.
            bool Prefix(RuntimeHelperFlow.State state) =>
                state.Read(Register.RDX).IsConstant(0) && state.Guards.Contains(new("arg0/" + flagsOffset, "#32", true, "eq")) ||
                state.Read(Register.RDX).IsConstant(1) && state.Guards.Contains(new("arg0/" + flagsOffset, "#32", true, "ne"));
            var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
            {
                // Loads through the class of arg0 are bad unless they read offset 64 with no
                // index, under a guard that flag 8 is set.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op1Kind == OpKind.Memory &&
                    state.Read(row, 1).ClassRole == "arg0" && state.Read(row.MemoryBase).ClassRole == "arg0" &&
                    (row.MemoryDisplacement64 != 64 || row.MemoryIndex != Register.None ||
                     !state.Guards.Contains(new("arg0/" + flagsOffset, "#8", true, "ne"))))
                    bad = true;
                if (row.FlowControl == FlowControl.ConditionalBranch && state.Comparison is { Test: true } test)
                {
                    // These tested branches show the references flag (32) and the finalizer bit
                    // (2) being checked.
                    refs |= test.Left.QueryOrigin == "arg0/" + flagsOffset && test.Right.IsConstant(32);
                    finalize |= test.Left.QueryOrigin == "arg0/" + finalizerOffset && test.Right.IsConstant(2);
                }
                // When InitLeft is zero at the call, initialization is not satisfied, and the
                // allocation is rejected.
                if (row.FlowControl == FlowControl.Call && row.Op0Kind == OpKind.NearBranch64)
                {
                    if (state.Read(Register.RCX).QueryOrigin == "arg0/" + sizeOffset)
                    {
                        if (state.InitLeft == 0) bad = true;
                        if (contracts.Pool(row.NearBranchTarget) && Prefix(state)) rawAllocations.Add(row.IP);
                        else if (state.Read(Register.RDX).ClassRole == "arg0" && contracts.Descriptor(row.NearBranchTarget))
                            descriptorAllocations.Add(row.IP);
                        else bad = true;
                    }
                }
                // 8-byte stores into a cell: the class pointer at offset 0 is a header, recorded
                // per allocating call, and zero at offset 8 clears the monitor.
                if (row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Memory &&
                    row.MemoryIndex == Register.None && row.MemorySize.GetSize() == 8)
                {
                    if (state.Read(row.MemoryBase).Role == "cell")
                    {
                        if (row.MemoryDisplacement64 == 0 && state.Read(row, 1).ClassRole == "arg0")
                        {
                            var cell = state.Read(row.MemoryBase).Origin;
                            if (!headers.TryGetValue(cell, out var values)) headers[cell] = values = new();
                            values.Add(row.IP);
                        }
                        if (row.MemoryDisplacement64 == 8 && state.Read(row, 1).IsConstant(0)) monitor = true;
                    }
                }
                // Every return must hand back an 8-byte cell.
                if (row.FlowControl == FlowControl.Return)
                {
                    returned = true;
                    if (state.Read(Register.RAX).Role != "cell" || state.Read(Register.RAX).Bytes != 8) bad = true;
                }
            }, metadataInitializer, 20000, (row, state) =>
                row.Op0Kind == OpKind.NearBranch64 && state.InitLeft > 0 &&
                state.Read(Register.RCX).QueryOrigin == "arg0/" + sizeOffset &&
                ((contracts.Pool(row.NearBranchTarget) && Prefix(state)) ||
                 state.Read(Register.RDX).ClassRole == "arg0" && contracts.Descriptor(row.NearBranchTarget))
                    ? AllocationHelperExpressions.Cell("call@" + row.IP) : null, null, AllocationHelperExpressions.Transfer);
            // Each raw allocation needs its own header store on every path. Example: a pool call
            // at X whose cell origin is call@X must reach one of headers["call@X"] from the
            // instruction after X before any return. Descriptor allocations only appear in the
            // diagnostic.
            var attached = rawAllocations.Count > 0 && rawAllocations.All(ip => headers.TryGetValue("call@" + ip, out var values) &&
                NoReturnWithout(body, body.First(r => r.IP == ip).NextIP, values));
            var result = walked && !bad && returned && refs && finalize && monitor && attached;
            if (!result)
                decline?.Invoke($"object-new@{body.FirstOrDefault().IP:X}: closed={walked} bad={bad} return={returned} refs={refs} finalize={finalize} monitor={monitor} raw={rawAllocations.Count} descriptor={descriptorAllocations.Count} headers={attached}");
            return result;
        }

        /// <summary>
        /// Requires every path from the start to reach a required instruction before it can return.
        /// </summary>
        internal static bool NoReturnWithout(IReadOnlyList<Instruction> body, ulong start, ISet<ulong> required)
        {
            var rows = body.ToDictionary(r => r.IP);
            var seen = new HashSet<ulong>();
            var proof = new Stack<ulong>();
            proof.Push(start);
            while (proof.Count > 0)
            {
                var target = proof.Pop();
                // The required check comes before the seen check, so a required instruction stops
                // exploration even when it is the start.
                if (required.Contains(target) || !seen.Add(target)) continue;
                if (!rows.TryGetValue(target, out var row) || row.FlowControl == FlowControl.Return) return false;
                if (row.Mnemonic == Mnemonic.Int3) continue;
                if (row.FlowControl is FlowControl.UnconditionalBranch or FlowControl.ConditionalBranch)
                {
                    // An indirect jump or branch cannot be followed statically, so it fails the
                    // proof.
                    if (row.Op0Kind != OpKind.NearBranch64) return false;
                    proof.Push(row.NearBranchTarget);
                    // An unconditional branch has no fall-through; a conditional branch also
                    // continues at NextIP.
                    if (row.FlowControl == FlowControl.UnconditionalBranch) continue;
                }
                else if (row.FlowControl is not (FlowControl.Next or FlowControl.Call or FlowControl.IndirectCall)) return false;
                proof.Push(row.NextIP);
            }
            // An empty required set never passes, even if no return is reachable.
            return required.Count > 0;
        }

        /// <summary>
        /// Mirrors FindObjectNew, using element_size and flags1, and returns only a unique match.
        /// </summary>
        internal ulong FindArrayNew(Action<string> decline = null)
        {
            if (_app.Binary.is32Bit) return 0;
            var element = Offset("element_size");
            var flags = Offset("flags1");
            if (element == null || flags == null) return 0;

            if (!RuntimeHelperReachability.TryCollect(_app.Binary.GetExportedFunctions().Select(e => ResolveEntry(e.Value)), Body,
                    out var functions, 4096))
                return 0;
            var contracts = new AllocationContracts(Body);
            var matches = new HashSet<ulong>();
            foreach (var (address, body) in functions)
            {
                // Prefilter: some operand must be memory at the element-size displacement.
                if (!body.Any(r => Enumerable.Range(0, r.OpCount).Any(n => r.GetOpKind(n) == OpKind.Memory) &&
                                   r.MemoryDisplacement64 == element.Value)) continue;
                if (MatchesArrayAllocation(body, element.Value, flags.Value, target => MetadataInitializer(target, flags.Value),
                        contracts, decline))
                    matches.Add(address);
            }

            return matches.Count == 1 ? matches.Single() : 0;
        }

        /// <summary>
        /// Tracks the array size computation. A 4-byte load of arg0's element size gives
        /// "element-size". A 64-bit imul of length by element size gives "payload-size". Adding 32,
        /// by add or lea, gives the full size. Example: mov eax,[rcx+E]; imul rax,rdx; add rax,32
        /// yields Size.
        /// </summary>
        internal static RuntimeHelperFlow.Value? ArrayTransfer(Instruction row, RuntimeHelperFlow.State state, uint elementSizeOffset)
        {
            static bool Product(RuntimeHelperFlow.Value length, RuntimeHelperFlow.Value element) =>
                length.Origin == "length" && !length.ClassPointer && element.Origin == "element-size" && !element.ClassPointer;
            // Only a 4-byte mov into a 32-bit register is modelled; any other use of the field
            // gives Unknown.
            if (row.Op1Kind == OpKind.Memory && row.MemoryIndex == Register.None && row.MemoryDisplacement64 == elementSizeOffset &&
                state.Read(row.MemoryBase).Origin == "arg0")
                return row.Mnemonic == Mnemonic.Mov && row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 4 &&
                       row.MemorySize.GetSize() == 4
                    ? new RuntimeHelperFlow.Value("element-size", 8) : RuntimeHelperFlow.Value.Unknown;
            if (row.Mnemonic == Mnemonic.Imul && row.Op0Kind == OpKind.Register)
            {
                // In the two-operand form the sources are operands 0 and 1; in the three-operand
                // form they are operands 1 and 2.
                if (row.Op0Register.GetSize() != 8 || row.OpCount is not (2 or 3)) return RuntimeHelperFlow.Value.Unknown;
                var left = AllocationHelperExpressions.Read(row, row.OpCount == 2 ? 0 : 1, state);
                var right = AllocationHelperExpressions.Read(row, row.OpCount == 2 ? 1 : 2, state);
                return Product(left, right) || Product(right, left) ? new RuntimeHelperFlow.Value("payload-size", 8) : RuntimeHelperFlow.Value.Unknown;
            }
            if (row.Mnemonic == Mnemonic.Add && row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() == 8 &&
                state.Read(row, 0).Origin == "payload-size")
                return state.Read(row, 1).IsConstant(ArrayHeaderBytes) ? AllocationHelperExpressions.Size : RuntimeHelperFlow.Value.Unknown;
            if (row.Mnemonic == Mnemonic.Lea && row.Op1Kind == OpKind.Memory && row.Op0Register.GetSize() == 8 &&
                row.MemoryIndex == Register.None && state.Read(row.MemoryBase).Origin == "payload-size")
                return row.MemoryDisplacement64 == ArrayHeaderBytes ? AllocationHelperExpressions.Size : RuntimeHelperFlow.Value.Unknown;
            var generic = AllocationHelperExpressions.Transfer(row, state);
            // Class-pointer values loaded from arg0 fields keep their origin, and are tagged as
            // runtime-field roles.
            if (generic is { ClassPointer: true } typed && typed.Origin.StartsWith("arg0/", StringComparison.Ordinal))
                return typed with { Role = "runtime-field:" + typed.Origin };
            // Writing length, payload or size into a narrower register gives Unknown, so a
            // truncated size cannot pass as the real one.
            if (row.Op0Kind == OpKind.Register && row.Op0Register.GetSize() != 8 &&
                (generic ?? state.Read(row, 1)) is { Origin: "length" or "payload-size" or "size" }) return RuntimeHelperFlow.Value.Unknown;
            return generic;
        }

        /// <summary>
        /// Seeds RCX with arg0 and RDX with a symbolic length, and finds inline pool heads using
        /// the array size transfer. It then walks the body with guards on flag 32 enabled, and
        /// requires store proofs for the header and the length on the returned pointer.
        /// </summary>
        internal static bool MatchesArrayAllocation(IReadOnlyList<Instruction> body, uint elementSizeOffset, uint flagsOffset,
            Func<ulong, bool> metadataInitializer, AllocationContracts contracts, Action<string> decline = null)
        {
            var heads = new Dictionary<Register, RuntimeHelperFlow.Value>
            {
                [Register.RCX] = RuntimeHelperFlow.Value.Argument(0),
                [Register.RDX] = new("length", 8)
            };
            var inline = AllocationContracts.PoolHeads(body, heads, (row, state) => ArrayTransfer(row, state, elementSizeOffset));
            var allocations = new Dictionary<ulong, (ulong Call, Register Source, bool Adapted)>();
            var headers = new HashSet<ulong>();
            var lengthStores = new HashSet<ulong>();
            var traps = new HashSet<ulong>(body.Where(r => r.Code == Code.Int3).Select(r => r.IP));
            var refs = false;
            var bounds = false;
            var monitor = false;
            var returned = false;
            var overflow = false;
            var bad = false;
            var info = new InstructionInfoFactory();

            // Same rule as the object allocator: RDX must be 0 when flag 32 is clear and 1 when it
            // is set.
            bool Prefix(RuntimeHelperFlow.State state)
            {
                if (state.Read(Register.RDX).IsConstant(0) && state.Guards.Contains(new("arg0/" + flagsOffset, "#32", true, "eq"))) return true;
                return state.Read(Register.RDX).IsConstant(1) && state.Guards.Contains(new("arg0/" + flagsOffset, "#32", true, "ne"));
            }

            var walked = RuntimeHelperFlow.Walk(body, (row, state) =>
            {
                // Marks as bad an instruction that addresses offset 16 of a "pool" base without
                // using RAX, when an indirect branch in the body targets a body address within 24
                // bytes after it.
                if (row.Op0Kind != OpKind.NearBranch64)
                {
                    bad |= row.OpCount > 0 && row.GetOpKind(0) == OpKind.Memory &&
                        state.Read(row.MemoryBase).Origin == "pool" && row.MemoryDisplacement64 == 16 &&
                        body.Any(c => c.FlowControl == FlowControl.IndirectBranch && body.Select(r => r.IP).Contains(c.NearBranchTarget) &&
                                      c.NearBranchTarget > row.IP && c.NearBranchTarget - row.IP <= 24) &&
                        info.GetInfo(row).GetUsedRegisters().All(u => u.Register != Register.RAX);
                }
            }, metadataInitializer, 20000, (row, state) =>
            {
                // Call results: identity calls pass cells through. A size call after
                // initialization yields a cell through a pool with the prefix or a descriptor with
                // arg0. A pool call with a known, non-constant, non-class RDX yields a cell only
                // when inline heads exist and flag 32 is guarded as set.
                if (row.Op0Kind != OpKind.NearBranch64) return null;
                var input = state.Read(Register.RCX);
                if (input.Role == "cell" && contracts.Identity(row.NearBranchTarget)) return input;
                if (input.Origin != "size" || input.ClassPointer || state.InitLeft == 0) return null;
                if (contracts.Pool(row.NearBranchTarget) && Prefix(state) ||
                    state.Read(Register.RDX).Origin == "arg0" && contracts.Descriptor(row.NearBranchTarget))
                    return AllocationHelperExpressions.Cell("call@" + row.IP);
                return contracts.Pool(row.NearBranchTarget) && AllocationHelperExpressions.Known(state.Read(Register.RDX)) &&
                       !state.Read(Register.RDX).ClassPointer && !state.Read(Register.RDX).Origin.StartsWith("#", StringComparison.Ordinal) &&
                       inline.Count > 0 && state.Guards.Contains(new("arg0/" + flagsOffset, "#32", true, "ne"))
                    ? AllocationHelperExpressions.Cell("call@" + row.IP) : null;
            }, heads, (row, state) => AllocationContracts.CellTransfer(row, state, inline,
                (r, cells) => ArrayTransfer(r, cells, elementSizeOffset)), null, false,
                AllocationHelperExpressions.MergeCells, g => g.Left == "arg0/" + flagsOffset && g.Right == "#32" && g.Test);
            // Header proof: for each allocation, the store proof must find a recorded header at
            // offset 0, width 8, on the returned pointer, adapting the source when the allocation
            // says so.
            var attached = allocations.Count > 0 && allocations.Values.All(source => RuntimeAllocationStoreProof.OnReturnedPointer(body,
                source.Call, source.Source, headers, contracts.Identity, source.Adapted, 20000, 0, 8));
            // Length proof: the same check at the length offset, requiring at least one recorded
            // length store.
            var lengths = allocations.Count > 0 && lengthStores.Count > 0 && allocations.Values.All(source => RuntimeAllocationStoreProof.OnReturnedPointer(body,
                source.Call, source.Source, lengthStores, contracts.Identity, false, 20000, ArrayLengthOffset, 8));
            var result = walked && !bad && returned && refs && overflow && bounds && monitor && attached && lengths;
            if (!result)
                decline?.Invoke($"array-new@{body.FirstOrDefault().IP:X}: closed={walked} bad={bad} return={returned} refs={refs} overflow={overflow} bounds={bounds} monitor={monitor} headers={attached} length={lengths} inline={inline.Count}");
            return result;
        }
    }
}
