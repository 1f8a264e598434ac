/*
 * Proves, from metadata and the getter's own machine code, that a property getter does nothing but
 * read a reference field, so a call to it can be treated as a plain field read. There are three
 * entry points. One handles a reference field on a non-generic class. One handles a reference
 * field inside a generic struct whose arguments are reference types. The third handles a 16-byte
 * struct of two references held inside such a struct, where the outer getter and both inner
 * getters must each be proven. Each entry point checks the platform, the owner's visibility and
 * layout, then looks for exactly one qualifying getter and matches its native bytes against a
 * fixed instruction shape. Failures return false with a reason string naming the stage that
 * failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LibCpp2IL;
using LibCpp2IL.Metadata;
using Iced.Intel;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

internal static class NativeInlinePairGetterProof
{
    /// <summary>
    /// Binds the real byte-level check with aggregate set to false, because a class field getter
    /// returns one 8-byte reference; the other overload lets callers substitute the check.
    /// </summary>
    internal static bool TryProveDirectReferenceGetter(MethodAnalysisContext site,FieldAnalysisContext field,out MethodAnalysisContext getter,out string reason)
        => TryProveDirectReferenceGetter(site,field,(m,o)=>Native(m,o,false),out getter,out reason);
    internal static bool TryProveDirectReferenceGetter(MethodAnalysisContext site,FieldAnalysisContext field,Func<MethodAnalysisContext,int,bool> native,out MethodAnalysisContext getter,out string reason)
    {
        // The owner must be a defined, non-generic, non-value class with no attribute overrides.
        // The field must be one of its own unmodified instance fields with a closed reference
        // type, and the caller's type must be able to see the owner.
        getter=null; reason="direct-getter-owner"; var owner=field.DeclaringType; if(site.AppContext.Binary is not LibCpp2IL.PE.PE||site.AppContext.Binary.is32Bit||site.AppContext.InstructionSet is not InstructionSets.X86InstructionSet||owner.Definition==null||owner is GenericInstanceTypeAnalysisContext||owner.IsValueType||owner.GenericParameters.Count!=0||owner.OverrideAttributes!=null||!owner.Fields.Contains(field)||!OriginalField(field)||field.IsStatic||!ClosedReference(field.FieldType)||site.DeclaringType==null||!AccessibleOwner(site.DeclaringType,owner))return false;
        reason="direct-getter-layout";
        // The 8-byte slot must start at offset 16 or later and end inside the instance. With
        // InstanceSize 32, offset 24 passes (24+8=32) while offset 28 fails (36>32); the long
        // addition cannot overflow.
        int offset=field.Offset; if(offset<16||!owner.InstanceSize.HasValue||offset+8L>owner.InstanceSize.Value)return false;
        reason="direct-getter-native";
        foreach(var property in owner.Properties)
        {
            if(property.Definition==null||property.OverrideAttributes!=null||property.OverridePropertyType!=null)continue;
            var candidate=property.Getter;
            // A virtual getter is kept only when it is final or the owner is sealed, since
            // otherwise a call could reach an override whose code was never checked. The pointer
            // must be the definition's own, the return type must accept the field type, and the
            // body must load exactly this offset.
            if(candidate==null||candidate.Definition==null||candidate.IsStatic||candidate.IsAbstract||(candidate.DefaultAttributes&MethodAttributes.MemberAccessMask)!=MethodAttributes.Public||((candidate.DefaultAttributes&MethodAttributes.Virtual)!=0&&(candidate.DefaultAttributes&MethodAttributes.Final)==0&&(owner.DefaultAttributes&TypeAttributes.Sealed)==0)||candidate.OverrideAttributes!=null||candidate.OverrideImplAttributes!=null||candidate.OverrideReturnType!=null||candidate.Parameters.Count!=0||candidate.GenericParameters.Count!=0||candidate.DeclaringType!=owner||!owner.Methods.Contains(candidate)||candidate.Definition.MethodPointer==0UL||candidate.UnderlyingPointer!=candidate.Definition.MethodPointer||!ClosedReference(candidate.ReturnType)||!AcceptsReference(field.FieldType,candidate.ReturnType)||!native(candidate,offset))continue;
            // A second passing getter makes the result ambiguous, so the search stops without
            // choosing either.
            if(getter!=null){ getter=null; reason="direct-getter-ambiguous"; return false; } getter=candidate;
        }
        if(getter==null)return false; reason="accepted"; return true;
    }
    /// <summary>
    /// Accepts when the slot type is the value's own type or one that IlGenerator.WidensTo says the
    /// value widens to; both sides must be closed reference types.
    /// </summary>
    internal static bool AcceptsReference(TypeAnalysisContext value,TypeAnalysisContext slot)=>ClosedReference(value)&&ClosedReference(slot)&&(ValueTypeStackBufferRecovery.SameSnapshotType(value,slot)||IlGenerator.WidensTo(value,slot));
    static bool ClosedReference(TypeAnalysisContext type)=>!type.IsValueType&&Closed(type);
    /// <summary>
    /// Recurses through generic arguments, so an instance is closed only if every argument at every
    /// depth is itself a defined, non-parameter type.
    /// </summary>
    static bool Closed(TypeAnalysisContext type)=>type is not WrappedTypeAnalysisContext&&type is not GenericParameterTypeAnalysisContext&&type.OverrideAttributes==null&&(type is not GenericInstanceTypeAnalysisContext generic?type.Definition!=null&&type.GenericParameters.Count==0:generic.GenericType.Definition!=null&&generic.GenericArguments.All(Closed));
    /// <summary>
    /// A non-public owner is allowed only when caller and owner share the same outermost declaring
    /// type, which Root finds by walking DeclaringType to the top.
    /// </summary>
    static bool AccessibleOwner(TypeAnalysisContext caller,TypeAnalysisContext owner){ TypeAnalysisContext Root(TypeAnalysisContext type){ while(type.DeclaringType!=null)type=type.DeclaringType; return type; } return PublicType(owner)||ReferenceEquals(Root(caller),Root(owner)); }
    internal static bool TryProveReferenceGetter(MethodAnalysisContext site,GenericInstanceTypeAnalysisContext owner,int offset,out ConcreteGenericMethodAnalysisContext getter,out string reason)
    {
        getter=null;
        reason="reference-getter-owner";
        if(site.AppContext.Binary is not LibCpp2IL.PE.PE||site.AppContext.Binary.is32Bit||site.AppContext.InstructionSet is not InstructionSets.X86InstructionSet||!ClosedReferences(owner)||!owner.IsValueType||!PublicType(owner.GenericType))return false;
        var outerLayout=GenericFieldLayout.Get(owner);
        if(outerLayout==null||outerLayout.WidthsAreStoodIn)return false;
        reason="reference-getter-layout";
        // Exactly one 8-byte field must start at the offset; no match or several matches reject.
        var matches=outerLayout.Fields.Where(f=>f.Offset==offset&&f.Size==8).ToArray();
        if(matches==null||matches.Length!=1)return false;
        var field=matches[0];
        if(!OriginalField(field.DefinitionField)||!ReferenceType(field.FieldType))return false;
        reason="reference-getter-native";
        // Passing aggregate as false selects the single-load shape, since this getter returns one
        // reference.
        getter=Getter(owner,field.DefinitionField,field.FieldType,offset,false,Native);
        if(getter==null)return false;reason="accepted";return true;
    }
    internal static bool TryProve(MethodAnalysisContext site,GenericInstanceTypeAnalysisContext owner,int pairOffset,out Proof proof,out string reason)=>TryProve(site,owner,pairOffset,Native,out proof,out reason);
    internal static bool TryProve(MethodAnalysisContext site,GenericInstanceTypeAnalysisContext owner,int pairOffset,Func<ConcreteGenericMethodAnalysisContext,int,bool,bool> native,out Proof proof,out string reason)
    {
        proof=null; reason="pair-getter-platform";
        if(site.AppContext.Binary is not LibCpp2IL.PE.PE||site.AppContext.Binary.is32Bit||site.AppContext.InstructionSet is not InstructionSets.X86InstructionSet)return false;
        // All generic arguments must be reference types, and the generic definition must be public
        // at every nesting level.
        reason="pair-getter-owner"; if(!ClosedReferences(owner)||!owner.IsValueType||!PublicType(owner.GenericType))return false;
        var outerLayout=GenericFieldLayout.Get(owner);if(outerLayout==null||outerLayout.WidthsAreStoodIn)return false;
        reason="pair-getter-layout";
        // The pair must be a single 16-byte field starting at pairOffset.
        var matches=outerLayout.Fields.Where(f=>f.Offset==pairOffset&&f.Size==16).ToArray();if(matches==null||matches.Length!=1)return false;
        var field=matches[0];if(!OriginalField(field.DefinitionField)||field.FieldType is not GenericInstanceTypeAnalysisContext pairType||!pairType.IsValueType||!ClosedReferences(pairType)||!PublicType(pairType.GenericType))return false;
        var layout=GenericFieldLayout.Get(pairType);if(layout==null||layout.WidthsAreStoodIn||layout.InstanceSize!=32||layout.Fields.Length!=2)return false;
        // After sorting by offset, the two fields must sit at 0 and 8, each an 8-byte unmodified
        // reference field, which fills the 16-byte pair exactly.
        var aggregate=layout.Fields.OrderBy(f=>f.Offset).ToArray();if(aggregate[0].Offset!=0||aggregate[1].Offset!=8||aggregate.Any(f=>f.Size!=8||!ReferenceType(f.FieldType)||!OriginalField(f.DefinitionField)))return false;
        // The reason is set after each call, so a null result reports which of the three getters
        // failed. The outer getter uses the aggregate shape because it returns the whole 16-byte
        // pair by copy.
        var current=Getter(owner,field.DefinitionField,field.FieldType,pairOffset,true,native); reason="pair-getter-current-native"; if(current==null)return false;
        var first=Getter(pairType,aggregate[0].DefinitionField,aggregate[0].FieldType,0,false,native); reason="pair-getter-first-native"; if(first==null)return false;
        var second=Getter(pairType,aggregate[1].DefinitionField,aggregate[1].FieldType,8,false,native); reason="pair-getter-second-native"; if(second==null)return false;
        proof=new Proof(current,first,second,pairType,field.DefinitionField,aggregate[0].DefinitionField,aggregate[1].DefinitionField);reason="accepted";return true;
    }
    /// <summary>
    /// Searches the generic definition's properties for exactly one getter whose return type
    /// matches result. Every registered reference-type instantiation of that getter must load field
    /// at offset; two proven getters give null.
    /// </summary>
    static ConcreteGenericMethodAnalysisContext Getter(GenericInstanceTypeAnalysisContext owner,FieldAnalysisContext field,TypeAnalysisContext result,int offset,bool aggregate,Func<ConcreteGenericMethodAnalysisContext,int,bool,bool> native)
    {
        ConcreteGenericMethodAnalysisContext unique=null;
        foreach(var property in owner.GenericType.Properties)
        {
            if(property.Definition==null||property.OverrideAttributes!=null||property.OverridePropertyType!=null)continue;
            var generic=property.Getter;
            if(generic==null||generic.Definition==null||generic.IsStatic||generic.IsAbstract||(generic.DefaultAttributes&MethodAttributes.MemberAccessMask)!=MethodAttributes.Public||generic.OverrideAttributes!=null||generic.OverrideImplAttributes!=null||generic.OverrideReturnType!=null||generic.Parameters.Count!=0||generic.GenericParameters.Count!=0)continue;
            // Instantiates the definition's getter over the owner's arguments only to compare its
            // return type with the expected field type.
            var candidate=new ConcreteGenericMethodAnalysisContext(generic,owner.GenericArguments,Array.Empty<TypeAnalysisContext>());
            if(!ValueTypeStackBufferRecovery.SameSnapshotType(candidate.ReturnType,result))continue;
            // The grouping of concrete methods by base method is built once per application
            // context and then reused. Each entry is re-checked against
            // ConcreteGenericMethodsByRef, so one no longer registered under its reference is
            // dropped. Only instantiations whose type arguments are all reference kinds and that
            // have no method arguments of their own are kept.
            var instantiations=Registrations.GetValue(owner.AppContext,_=>owner.AppContext.ConcreteGenericMethodsByRef.Values.Where(m=>m.MethodRef!=null).GroupBy(m=>m.BaseMethodContext).ToDictionary(g=>g.Key,g=>g.ToArray())).GetValueOrDefault(generic,Array.Empty<ConcreteGenericMethodAnalysisContext>()).Where(m=>m.MethodRef!=null&&owner.AppContext.ConcreteGenericMethodsByRef.TryGetValue(m.MethodRef,out var same)&&ReferenceEquals(same,m)&&m.TypeGenericParameters.Count==owner.GenericArguments.Count&&m.TypeGenericParameters.All(ReferenceType)&&m.MethodRef.TypeGenericParams.All(t=>t.Type is LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_STRING or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_OBJECT or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_CLASS or LibCpp2IL.BinaryStructures.Il2CppTypeEnum.IL2CPP_TYPE_GENERICINST)&&m.MethodGenericParameters.Count==0).ToArray();
            if(instantiations.Length==0)continue;
            bool proven=true;
            // One failing instantiation rejects the whole getter, whether it has no code pointer,
            // a layout that differs from the owner's, a different field at the offset, or code of
            // another shape.
            foreach(var instantiation in instantiations) if(instantiation.UnderlyingPointer==0||instantiation.DeclaringType is not GenericInstanceTypeAnalysisContext concreteOwner||!SameLayout(owner,concreteOwner)||(GenericFieldLayout.Get(concreteOwner)?.Fields.Any(f=>ReferenceEquals(f.DefinitionField,field)&&f.Offset==offset)!=true)||!native(instantiation,offset,aggregate)){proven=false;break;}
            if(!proven)continue;if(unique!=null)return null;unique=candidate;
        }
        return unique;
    }
    /// <summary>
    /// Compares two instances of the same generic definition field by field: the same definition
    /// fields, offsets, sizes and instance size.
    /// </summary>
    static bool SameLayout(GenericInstanceTypeAnalysisContext requested,GenericInstanceTypeAnalysisContext canonical)
    {
        if(!ReferenceEquals(requested.GenericType,canonical.GenericType)||!ClosedReferences(canonical))return false;
        var left=GenericFieldLayout.Get(requested);var right=GenericFieldLayout.Get(canonical);if(left==null||left.WidthsAreStoodIn||right==null||right.WidthsAreStoodIn||left.InstanceSize!=right.InstanceSize||left.Fields.Length!=right.Fields.Length)return false;
        // Two reference fields match whatever their exact types, since each fills an 8-byte slot.
        // Other fields must be the same type, and nested generic structs are compared recursively.
        for(int f=0;f<left.Fields.Length;f++){var a=left.Fields[f];var b=right.Fields[f];if(!ReferenceEquals(a.DefinitionField,b.DefinitionField)||!OriginalField(a.DefinitionField)||a.Offset!=b.Offset||a.Size!=b.Size)return false;if(!(ReferenceType(a.FieldType)&&ReferenceType(b.FieldType))){if(a.FieldType is GenericInstanceTypeAnalysisContext ga&&b.FieldType is GenericInstanceTypeAnalysisContext gb){if(!SameLayout(ga,gb))return false;}else if(!ValueTypeStackBufferRecovery.SameSnapshotType(a.FieldType,b.FieldType))return false;}}return true;
    }
    /// <summary>
    /// A field counts as original only with backing data and no override of attributes, type or
    /// offset.
    /// </summary>
    static bool OriginalField(FieldAnalysisContext field)=>field.BackingData!=null&&field.OverrideAttributes==null&&field.OverrideFieldType==null&&field.OverrideOffset==null;
    static bool ClosedReferences(GenericInstanceTypeAnalysisContext type)=>type.GenericType.Definition!=null&&type.OverrideAttributes==null&&type.GenericArguments.Count>0&&type.GenericArguments.All(ReferenceType);
    /// <summary>
    /// A generic instance without its own definition still qualifies when all its arguments are
    /// reference types.
    /// </summary>
    static bool ReferenceType(TypeAnalysisContext type)=>!type.IsValueType&&type is not WrappedTypeAnalysisContext&&type is not GenericParameterTypeAnalysisContext&&(type.Definition!=null||(type is GenericInstanceTypeAnalysisContext generic&&ClosedReferences(generic)));
    /// <summary>
    /// The low three bits are the visibility mask. A top-level type needs 1 (Public) and every
    /// nested level 2 (NestedPublic), so a public type nested in an internal one fails.
    /// </summary>
    static bool PublicType(TypeAnalysisContext type){for(TypeAnalysisContext current=type;current!=null;current=current.DeclaringType)if(current.OverrideAttributes!=null||((int)current.DefaultAttributes&7)!=(current.DeclaringType==null?1:2))return false;return true;}
    static bool Native(MethodAnalysisContext getter,int offset,bool aggregate)
    {
        var binary=getter.AppContext.Binary;
        var bytes=new byte[32];
        for(int i=0;i<bytes.Length;i++)
        {
            // Each of the 32 bytes is mapped on its own; any unmapped or out-of-range byte fails
            // the check, including a getter that starts fewer than 32 bytes before the end of
            // mapped data.
            if(!binary.TryMapVirtualAddressToRaw(getter.UnderlyingPointer+(ulong)i,out var raw)||raw<0||raw>=binary.RawLength)return false;
            bytes[i]=binary.GetByteAtRawAddress((ulong)raw);
        }
        return MatchNative(bytes,offset,aggregate,out _);
    }
    internal static bool MatchNative(byte[] bytes,int offset,bool aggregate,out string reason)
    {
        reason="getter-native-shape";
        // Only the first two or four instructions are examined, and any bytes after them are
        // ignored. Operands are matched by base register and displacement, so the chosen start
        // address does not affect the result.
        var decoded=X86Utils.Disassemble(bytes,4096UL,false)
            .Take(aggregate?4:2)
            .ToArray();
        // Invalid instructions, lock or repeat prefixes and segment overrides all reject; a
        // negative offset rejects before any shape is tested.
        if(offset<0||decoded.Length!=(aggregate?4:2)||
        decoded.Any(i=>i.IsInvalid||i.HasLockPrefix||i.HasRepPrefix||i.HasRepnePrefix||i.SegmentPrefix!=Register.None))return false;
        // Only a base-plus-displacement operand with no index register matches.
        bool Memory(Instruction row,Register receiver,int displacement)=>row.MemoryBase==receiver&&row.MemoryIndex==Register.None&&row.MemoryDisplacement64==unchecked((ulong)displacement);
        // For offset 24 the single shape is mov rax,[rcx+18h]; ret, with RCX carrying the instance
        // under the Windows x64 convention. The aggregate shape is movups xmm0,[rdx+offset]; mov
        // rax,rcx; movups [rcx],xmm0; ret. That copies 16 bytes from the instance in RDX into the
        // return buffer in RCX and returns the buffer address.
        if(!aggregate)
        {
            if(!(decoded[0].Code==Code.Mov_r64_rm64&&decoded[0].Op0Register==Register.RAX&&decoded[0].Op1Kind==OpKind.Memory&&Memory(decoded[0],Register.RCX,offset)&&decoded[1].Code==Code.Retnq))return false;
        }
        else if(!(decoded[0].Code==Code.Movups_xmm_xmmm128&&decoded[0].Op0Register==Register.XMM0&&decoded[0].Op1Kind==OpKind.Memory&&Memory(decoded[0],Register.RDX,offset)&&decoded[1].Mnemonic==Mnemonic.Mov&&decoded[1].Op0Kind==OpKind.Register&&decoded[1].Op1Kind==OpKind.Register&&decoded[1].Op0Register==Register.RAX&&decoded[1].Op1Register==Register.RCX&&decoded[2].Code==Code.Movups_xmmm128_xmm&&decoded[2].Op0Kind==OpKind.Memory&&decoded[2].Op1Register==Register.XMM0&&Memory(decoded[2],Register.RCX,0)&&decoded[3].Code==Code.Retnq))return false;
        reason="accepted";return true;
    }
    /// <summary>
    /// Holds the three proven getters together with the pair type and the three fields they read.
    /// </summary>
    internal sealed record Proof(
        ConcreteGenericMethodAnalysisContext Current,
        ConcreteGenericMethodAnalysisContext First,
        ConcreteGenericMethodAnalysisContext Second,
        GenericInstanceTypeAnalysisContext PairType,
        FieldAnalysisContext PairField,
        FieldAnalysisContext FirstField,
        FieldAnalysisContext SecondField);
    /// <summary>
    /// Keyed weakly by application context, so each cached grouping lives only as long as its
    /// context.
    /// </summary>
    static readonly ConditionalWeakTable<ApplicationAnalysisContext,Dictionary<MethodAnalysisContext,ConcreteGenericMethodAnalysisContext[]>> Registrations=new();
}
