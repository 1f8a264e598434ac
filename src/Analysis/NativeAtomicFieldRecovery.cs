/*
 * Finds reference-typed instance fields updated atomically in non-generic x64 PE instance methods
 * that contain a locked 64-bit exchange-add, and pairs each field with a CompareExchange method
 * for its type. Find accepts a method only when the ABI, unwind-range, int3-tail and
 * exception-handler checks pass. It then follows values through FindPointers as Pointer roots,
 * using callbacks that fill the shared roots, classes, functions and methodInfos maps. Each
 * accepted location becomes a Call, and CaptureReceiver uses a Call's CaptureAt and CaptureName to
 * copy the owner register into a named ISIL register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;
using Iced.Intel;
using LibCpp2IL;
using LibCpp2IL.PE;
using Instruction = Iced.Intel.Instruction;
using Register = Iced.Intel.Register;
using IsilInstruction = Cpp2IL.Core.ISIL.Instruction;
using IsilRegister = Cpp2IL.Core.ISIL.Register;

namespace Cpp2IL.Core.Analysis;

internal static partial class NativeAtomicFieldRecovery
{
    /// <summary>
    /// Marks every row from first onward that writes the physical register so its read timing is
    /// kept, then appends one capture move; with no such writer it adds nothing and returns false.
    /// </summary>
    internal static bool CaptureReceiver(List<IsilInstruction> rows, int first, Call proof, string physical)
    {
        var replaced = false;
        for(var i = first; i < rows.Count; i++)
            if(rows[i].Destination is IsilRegister destination && destination.Name == physical)
            {
                rows[i].PreservesReadTiming = true;
                replaced = true;
            }

        if(!replaced) return false;
        // The move copies the physical register into the Call's capture register, is stamped with
        // the capture address, and goes at the end of rows with the next row index.
        rows.Add(new(rows.Count, OpCode.Move, new IsilRegister(null, proof.CaptureName, -1), new IsilRegister(null, physical, -1))
        {
            Address = proof.CaptureAt,
            PreservesReadTiming = true,
        });
        return true;
    }

    /// <summary>
    /// OriginalThis is true when the field hangs off the incoming this, CaptureAt is the address
    /// where a derived owner was produced (0 for this or a parameter), and ParameterIndex is the
    /// zero-based register parameter the owner came from, or -1.
    /// </summary>
    internal sealed record Call(FieldAnalysisContext Field, int Offset, MethodAnalysisContext Target,
        bool OriginalThis = true, ulong CaptureAt = 0, TypeAnalysisContext Owner = null, int ParameterIndex = -1)
    {
        /// <summary>
        /// For example, CaptureAt 0x1A2B yields ATOMIC_RECEIVER_1A2B, so each capture address gets
        /// its own name.
        /// </summary>
        internal string CaptureName => "ATOMIC_RECEIVER_" + CaptureAt.ToString("X");
    }

    /// <summary>
    /// Matches lock xadd on a 64-bit memory operand addressed by a base register only, with no
    /// index register and no segment override.
    /// </summary>
    private static bool IsAtomic(Instruction n)
        => n is { Code: Code.Xadd_rm64_r64, HasLockPrefix: true, Op0Kind: OpKind.Memory, MemoryIndex: Register.None, MemoryBase: not Register.None, SegmentPrefix: Register.None };

    /// <summary>
    /// Returns a map from location address to Call, and an empty map whenever any proof step fails.
    /// </summary>
    internal static Dictionary<ulong, Call> Find(MethodAnalysisContext method, IReadOnlyList<Instruction> code)
    {
        var calls = new Dictionary<ulong, Call>();
        if(LayoutProbe.Enabled && code.Any(IsAtomic)) LayoutProbe.RecordNote("native-atomic-enter", method.FullName, "abi=" + ReceiverAbi(method) + ",generics=" + method.DeclaringType.GenericParameters.Count + ",oversized=" + X64CallingConventionResolver.IsReturningAnOversizedStructure(method));
        // Only non-static, non-generic methods on reference types in 64-bit PE binaries qualify,
        // and the method must not return an oversized structure.
        if(!code.Any(IsAtomic) || !ReceiverAbi(method) || method.DeclaringType.GenericParameters.Count != 0 || X64CallingConventionResolver.IsReturningAnOversizedStructure(method) || method.AppContext.Binary is not PE pe || pe.is32Bit) return calls;
        // The unwind range must begin exactly at the first decoded instruction, so the code is
        // known to be the whole function.
        if(!NativeUnwindFunctionOwnership.TryGetRange(pe, code[0].IP, out var start, out var end, true) || start != code[0].IP)
        {
            if(LayoutProbe.Enabled) LayoutProbe.RecordNote("native-atomic-no-owner", method.FullName);
            return calls;
        }

        // the function must be followed only by int3 padding up to the end of its unwind range
        for(var address = code[^1].NextIP; address < end; address++)
            if(!pe.TryMapVirtualAddressToRaw(address, out var raw) || pe.GetByteAtRawAddress((ulong)raw) != 0xcc)
            {
                if(LayoutProbe.Enabled) LayoutProbe.RecordNote("native-atomic-missing-tail", method.FullName, code[^1].NextIP.ToString("X") + "/" + end.ToString("X") + "/" + address.ToString("X"));
                return calls;
            }
        // Instructions at or past the range end are dropped, and a last instruction that straddles
        // the end rejects the method.
        code = code.TakeWhile(n => n.IP < end).ToArray();
        if(code.Count == 0 || code[^1].NextIP > end) return calls;

        // Root ids: 0 is this, -1 to -3 are reference parameters, and positive ids are 1-based
        // indexes of the instruction that produced the value.
        var roots = new Dictionary<int, TypeAnalysisContext>
        {
            [0] = method.DeclaringType,
        };
        var classes = new HashSet<int>();
        var functions = new Dictionary<int, MethodAnalysisContext>();
        var methodInfos = new Dictionary<int, MethodAnalysisContext>();
        // Input registers start as root plus offset 0; this arrives in RCX.
        var input = new Dictionary<Register, Pointer>
        {
            [Register.RCX] = new(0, 0),
        };
        Register[] parameterRegisters = [Register.RDX, Register.R8, Register.R9];
        for(var i = 0; i < method.Parameters.Count && i < parameterRegisters.Length; i++)
            if(ManagedReference(method.Parameters[i].ParameterType))
            {
                // For example, a reference-typed second parameter gets root -2 and enters in R8.
                roots[-i - 1] = method.Parameters[i].ParameterType;
                input[parameterRegisters[i]] = new(-i - 1, 0);
            }
        var helpers = method.AppContext.GetOrCreateKeyFunctionAddresses();
        // Indexes are shifted by one so that no instruction position collides with root 0 for
        // this.
        var positions = code.Select((n, i) => (n.IP, i + 1)).ToDictionary(p => p.Item1, p => p.Item2);
        // Resolves a load from root plus offset at the given address into a new root named after
        // that instruction's position, or null when the loaded value is unknown.
        Func<int, long, ulong, int?> load = (root, offset, at) =>
        {
            if(!roots.TryGetValue(root, out var type)) return null;
            var position = positions[at];
            // A load through a class root can only produce a function root for a resolvable vtable
            // slot.
            if(classes.Contains(root))
            {
                // A class metadata root materializes only retained vtable method-pointer slots.
                if(!VirtualDispatchRecovery.IsVTableMethodPointer(offset, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit)) return null;
                var slot = VirtualDispatchRecovery.GetVTableSlot(offset, method.AppContext.MetadataVersion, method.AppContext.Binary.is32Bit);
                var resolved = VirtualDispatchRecovery.ResolveVTableMethod(method, type, slot, null);
                if(resolved == null) return null;
                functions[position] = resolved;
                return position;
            }
            // Loads through function or method-info roots give nothing.
            if(!roots.ContainsKey(root) || classes.Contains(root) || functions.ContainsKey(root) || methodInfos.ContainsKey(root)) return null;
            // Offset 0 of an object is read as its class pointer, which becomes a class root.
            if(offset == 0)
            {
                roots[position] = type;
                classes.Add(position);
                return position;
            }

            // Other offsets must name a non-static reference field, and its declared type becomes
            // the new root's type.
            var field = MetadataResolver.FindFieldAtOffset(type, offset);
            if(field is not { IsStatic: false } || !ManagedReference(field.FieldType)) return null;
            // different branches may observe the same position with different declared concrete types
            if(roots.TryGetValue(position, out var existing) && !ReferenceEquals(existing, field.FieldType)) return null;
            roots[position] = field.FieldType;
            return position;
        };
        var locations = FindPointers(code,
            load,
            null,
            input,
            n =>
            {
                // RIP-relative operands become class roots when they hit a type metadata slot, or
                // method-info roots when they hit a method metadata slot.
                if(!n.IsIPRelativeMemoryOperand) return null;
                var position = positions[n.IP];
                var slot = MetadataResolver.ResolveTypeMetadataSlot(method, n.IPRelativeMemoryAddress);
                if(slot != null && ManagedReference(slot))
                {
                    roots[position] = slot;
                    classes.Add(position);
                    return position;
                }

                var methodInfo = MetadataResolver.ResolveMethodMetadataSlot(method, n.IPRelativeMemoryAddress);
                if(methodInfo == null) return null;
                methodInfos[position] = methodInfo;
                return position;
            },
            (n, input) =>
            {
                // Gives a call's result a root when the returned reference type can be proven, or
                // null otherwise.
                var position = positions[n.IP];
                MethodAnalysisContext target = null;
                if(n.FlowControl == FlowControl.Call && n.Op0Kind == OpKind.NearBranch64)
                {
                    var address = n.NearBranchTarget;
                    if(address != 0)
                    {
                        // An allocation helper called with a class root in RCX returns an object
                        // of that class.
                        if((address == helpers.il2cpp_codegen_object_new || address == helpers.il2cpp_object_new
                            || address == helpers.il2cpp_vm_object_new)
                            && input.TryGetValue(Register.RCX, out var type) && type.Offset == 0 && classes.Contains(type.Root)
                            && roots.TryGetValue(type.Root, out var allocated))
                        {
                            roots[position] = allocated;
                            return position;
                        }
                    }

                    if(method.AppContext.MethodsByAddress.TryGetValue(address, out var candidates))
                    {
                        // A shared generic registration is typed only through the method-info
                        // argument actually passed.
                        var result = SharedReferenceReturn(address, candidates, input, root =>
                            methodInfos.TryGetValue(root, out var info) ? info : null);
                        if(result != null)
                        {
                            roots[position] = result;
                            // The call's position may already be a function or class root left by
                            // the operand load, so those marks are cleared once it names the
                            // returned object.
                            functions.Remove(position);
                            classes.Remove(position);
                            return position;
                        }

                        // Only a single registration at the address counts as a plain direct
                        // target.
                        if(candidates.Count == 1) target = candidates[0];
                    }
                }
                else if(n.FlowControl == FlowControl.IndirectCall)
                {
                    // Indirect calls resolve through a register holding a function root or through
                    // a vtable load from memory.
                    if(n.Op0Kind == OpKind.Register && input.TryGetValue(n.Op0Register, out var value) && value.Offset == 0)
                        functions.TryGetValue(value.Root, out target);
                    else if(n.Op0Kind == OpKind.Memory && n.MemoryIndex == Register.None && n.SegmentPrefix == Register.None
                        && input.TryGetValue(n.MemoryBase, out var address))
                        try
                        {
                            // An offset sum that overflows is swallowed, leaving no target.
                            if(load(address.Root, checked(address.Offset + (long)n.MemoryDisplacement64), n.IP) is { } loaded)
                                functions.TryGetValue(loaded, out target);
                        }
                        catch(OverflowException)
                        {
                        }
                }

                // Only non-generic, non-overridden targets returning a managed reference type the
                // result.
                if(target is { GenericParameters.Count: 0, OverrideReturnType: null } and not ConcreteGenericMethodAnalysisContext && ManagedReference(target.ReturnType))
                {
                    roots[position] = target.ReturnType;
                    functions.Remove(position);
                    classes.Remove(position);
                    return position;
                }

                return null;
            });
        if(LayoutProbe.Enabled) LayoutProbe.RecordNote("native-atomic-roots", method.FullName, "roots=" + roots.Count + ",locations=" + locations.Count);
        if(locations.Count == 0) return calls;

        // The range's exception-handler data must read successfully with no blocked entries.
        var handlers = NativeExceptionalEntryProof.TryRead(pe, start, end, out HashSet<ulong> blocked, out var omission);
        if(LayoutProbe.Enabled) LayoutProbe.RecordNote("native-atomic-fields", method.FullName, code[0].IP.ToString("X") + "-" + code[^1].NextIP.ToString("X"), "locations=" + locations.Count + ",eh=" + handlers + "/" + blocked.Count + "/" + omission);
        if(!handlers || blocked.Count != 0) return calls;

        // A location qualifies only with a positive offset that fits an int and an object root,
        // never a class, function or method-info root.
        foreach(var (position, pointer) in locations)
            if(pointer.Offset > 0 && pointer.Offset <= int.MaxValue && roots.ContainsKey(pointer.Root) && !classes.Contains(pointer.Root) && !functions.ContainsKey(pointer.Root) && !methodInfos.ContainsKey(pointer.Root))
                if(roots.TryGetValue(pointer.Root, out var owner) && MetadataResolver.FindFieldAtOffset(owner, pointer.Offset) is { IsStatic: false } field
                    && ReferenceTarget(method, field.FieldType) is { } target)
                {
                    // Derived roots map back to their producing instruction: root 5 gives the
                    // address of code[4].
                    var ownerCapture = pointer.Root <= 0 ? 0 : code[pointer.Root - 1].IP;
                    // the owner must be captured before the atomic access
                    if(ownerCapture != 0 && ownerCapture >= position) continue;
                    // Parameter roots map to zero-based indexes: root -1 gives 0 and root -3 gives
                    // 2.
                    calls.Add(position, new(field, checked((int)pointer.Offset), target, pointer.Root == 0, ownerCapture, owner, pointer.Root < 0 ? -pointer.Root - 1 : -1));
                }

        if(LayoutProbe.Enabled) LayoutProbe.RecordNote("native-atomic-fields-selected", method.FullName, calls.Count.ToString());
        return calls;
    }

    /// <summary>
    /// Returns the first concrete generic candidate whose last managed argument register holds a
    /// concrete method-info root registered at this pointer, else null.
    /// </summary>
    internal static TypeAnalysisContext SharedReferenceReturn(ulong pointer, IReadOnlyList<MethodAnalysisContext> variants,
        IReadOnlyDictionary<Register, Pointer> input, Func<int, MethodAnalysisContext> metadata)
    {
        // Do not ask one registration to speak for siblings: native evidence, not signature similarity, proves the value.
        foreach(var candidate in variants)
            if(candidate is ConcreteGenericMethodAnalysisContext concrete
                && X64CallingConventionResolver.ResolveForManaged(concrete, false).LastOrDefault() is IsilRegister receiverRegister
                && System.Enum.TryParse(receiverRegister.Name, true, out Register receiver)
                && input.TryGetValue(receiver, out var value) && value.Offset == 0
                && metadata.Invoke(value.Root) is ConcreteGenericMethodAnalysisContext materialized
                && ManagedReference(materialized.DefaultReturnType)
                && NativeMethodInfoArgumentProof.IsRegisteredSharedTarget(pointer, materialized, variants))
                return materialized.DefaultReturnType;
        return null;
    }

    /// <summary>
    /// Gives the CompareExchange method for a managed reference type, or null otherwise.
    /// </summary>
    internal static MethodAnalysisContext ReferenceTarget(MethodAnalysisContext method, TypeAnalysisContext type)
        => ManagedReference(type) ? CompareExchangeRecovery.GetCompareExchange(method, type) : null;

    /// <summary>
    /// Also requires the method itself to be non-generic and not a concrete generic instantiation,
    /// with a return type that is not a generic parameter.
    /// </summary>
    internal static bool ReceiverAbi(MethodAnalysisContext method)
    {
        return method is { IsStatic: false, DeclaringType.IsValueType: false } && method.GenericParameters.Count == 0 && method is not ConcreteGenericMethodAnalysisContext && method.ReturnType is not GenericParameterTypeAnalysisContext;
    }

    /// <summary>
    /// Root is an id from the scheme in Find, and Offset is a byte offset from that root's value.
    /// </summary>
    internal readonly record struct Pointer(int Root, long Offset);

    /// <summary>
    /// True for non-value types whose type kind is class, object, string, array or generic
    /// instance.
    /// </summary>
    private static bool ManagedReference(TypeAnalysisContext type)
    {
        return !type.IsValueType && type.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_SZARRAY or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_ARRAY or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST;
    }

    /// <summary>
    /// Runs FindPointers without callbacks and keeps only locations rooted at this, mapped to their
    /// offsets.
    /// </summary>
    internal static Dictionary<ulong, long> FindLocations(IReadOnlyList<Instruction> code)
        => FindPointers(code, null, null, null, null, null)
            .Where(p => p.Value.Root == 0)
            .ToDictionary(p => p.Key, p => p.Value.Offset);
}
