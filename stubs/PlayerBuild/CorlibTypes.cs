// Stand-in for the engine's IL2CPP player build: the corlib (mscorlib.dll) types every described game has,
// with the instance fields and sizes the engine's corlib gives them.

using System.Reflection;

namespace PlayerBuild;

/// <summary>
/// Builds the corlib's type set into the given GameAssembly in one constructor pass, in dependency
/// order: each base type, field type and parameter type is added before anything that names it. The
/// properties hand these types and methods to the rest of the player build. RuntimeThrowHelpers,
/// GameByRefs and GameNumerics add their own types to the same assembly through this object.
/// </summary>
public sealed class CorlibTypes
{
    private const TypeAttributes Class = TypeAttributes.Public | TypeAttributes.BeforeFieldInit;
    private const TypeAttributes AbstractClass = Class | TypeAttributes.Abstract;
    private const TypeAttributes Struct = TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout
                                          | TypeAttributes.BeforeFieldInit;

    internal CorlibTypes(GameAssembly corlib)
    {
        Assembly = corlib;
        GameType Add(string name, TypeAttributes attributes, GameType? baseType) => corlib.AddType("System", name, attributes, baseType);

        Object = Add("Object", Class, null);
        ValueType = Add("ValueType", AbstractClass, Object);
        Enum = Add("Enum", AbstractClass, ValueType);
        Void = Add("Void", Struct, ValueType);
        Boolean = Add("Boolean", Struct, ValueType);
        Char = Add("Char", Struct, ValueType);
        SByte = Add("SByte", Struct, ValueType);
        Byte = Add("Byte", Struct, ValueType);
        Int16 = Add("Int16", Struct, ValueType);
        UInt16 = Add("UInt16", Struct, ValueType);
        Int32 = Add("Int32", Struct, ValueType);
        UInt32 = Add("UInt32", Struct, ValueType);
        Int64 = Add("Int64", Struct, ValueType);
        UInt64 = Add("UInt64", Struct, ValueType);
        Single = Add("Single", Struct, ValueType);
        Double = Add("Double", Struct, ValueType);
        IntPtr = Add("IntPtr", Struct, ValueType);
        UIntPtr = Add("UIntPtr", Struct, ValueType);
        TypedReference = Add("TypedReference", Struct, ValueType);
        String = Add("String", Class | TypeAttributes.Sealed, Object);
        Array = Add("Array", AbstractClass, Object);
        Type = Add("Type", AbstractClass, Object);
        Exception = Add("Exception", Class, Object);
        Attribute = Add("Attribute", AbstractClass, Object);
        Delegate = Add("Delegate", AbstractClass, Object);
        MulticastDelegate = Add("MulticastDelegate", AbstractClass, Delegate);

        // The delegate's runtime fields at the offsets the engine's Il2CppDelegate has them (0x10, 0x18, 0x20, 0x28).
        Delegate.AddField("method_ptr", IntPtr, FieldAttributes.Private);
        Delegate.AddField("invoke_impl", IntPtr, FieldAttributes.Private);
        Delegate.AddField("m_target", Object, FieldAttributes.Private);
        Delegate.AddField("method", IntPtr, FieldAttributes.Private);
        // Nullable<T>: the two fields and the constructor the struct passes fold `hasValue = true; value = x` into.
        Nullable = Add("Nullable`1", Struct, ValueType);
        var nullableValue = Nullable.AddGenericParameter("T", GenericParameterAttributes.NotNullableValueTypeConstraint
                                                              | GenericParameterAttributes.DefaultConstructorConstraint);
        Nullable.AddField("hasValue", Boolean, FieldAttributes.Private | FieldAttributes.InitOnly);
        Nullable.AddField("value", nullableValue, FieldAttributes.Assembly);
        Nullable.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                                    | MethodAttributes.RTSpecialName, Void, [("value", nullableValue)]);

        foreach (var primitive in new[] { Boolean, Char, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double })
            primitive.AddField("m_value", primitive, FieldAttributes.Private);
        IntPtr.InstanceSize = UIntPtr.InstanceSize = 0x18; // a void* m_value the description does not model
        TypedReference.InstanceSize = 0x28;                // type, value, klass pointers
        String.AddField("m_stringLength", Int32, FieldAttributes.Private);
        String.AddField("m_firstChar", Char, FieldAttributes.Private);
        String.AddProperty("Length", String.AddMethod("get_Length",
            MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, Int32), null);
        Array.InstanceSize = 0x20;                         // object header, bounds, max_length
        Object.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                                  | MethodAttributes.RTSpecialName, Void);
        // The output's own calls: its injected attributes' base constructor, its unrecovered bodies' `new Exception(message)`,
        // and a class value loaded as `ldtoken T; call Type::GetTypeFromHandle(RuntimeTypeHandle)`.
        Attribute.AddMethod(".ctor", MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                                     | MethodAttributes.RTSpecialName, Void);
        Exception.AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                                     | MethodAttributes.RTSpecialName, Void, [("message", String)]);
        var runtimeTypeHandle = Add("RuntimeTypeHandle", Struct, ValueType);
        Type.AddMethod("GetTypeFromHandle", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, Type,
            [("handle", runtimeTypeHandle)]);
        RuntimeThrowHelpers.AddExceptionTypes(this);
        GameByRefs.AddInterlocked(this);
        GameNumerics.AddNumericHelpers(this);
        // The marker the output's auto-property pass puts on an auto-property's accessors and backing field.
        Assembly.AddType("System.Runtime.CompilerServices", "CompilerGeneratedAttribute", Class | TypeAttributes.Sealed, Attribute)
            .AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, Void);

        // The async and iterator state machines' corlib: their interfaces, Task and the task builder (members called only).
        const MethodAttributes Abstract = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract
                                          | MethodAttributes.NewSlot | MethodAttributes.HideBySig;
        const TypeAttributes Interface = TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract;
        IAsyncStateMachine = corlib.AddType("System.Runtime.CompilerServices", "IAsyncStateMachine", Interface, null);
        IAsyncStateMachine.AddMethod("MoveNext", Abstract, Void);
        IAsyncStateMachine.AddMethod("SetStateMachine", Abstract, Void, [("stateMachine", IAsyncStateMachine)]);
        IEnumerator = corlib.AddType("System.Collections", "IEnumerator", Interface, null);
        // IEnumerator gets only MoveNext and get_Current, with no Reset and no Current property,
        // unlike corlib's interface.
        IEnumerator.AddMethod("MoveNext", Abstract, Boolean);
        IEnumerator.AddMethod("get_Current", Abstract | MethodAttributes.SpecialName, Object);
        IDisposable = Add("IDisposable", Interface, null);
        IDisposable.AddMethod("Dispose", Abstract, Void);
        Task = corlib.AddType("System.Threading.Tasks", "Task", Class, Object);
        // AsyncTaskMethodBuilder keeps its task in an inner AsyncTaskMethodBuilder<VoidTaskResult> (m_builder, at 0), whose
        // AwaitUnsafeOnCompleted its own forwards to (declared here; the instances' code is registered by the game).
        VoidTaskResult = corlib.AddType("System.Threading.Tasks", "VoidTaskResult", TypeAttributes.Sealed | TypeAttributes.SequentialLayout, ValueType);
        var builderOfT = corlib.AddType("System.Runtime.CompilerServices", "AsyncTaskMethodBuilder`1", Struct, ValueType);
        builderOfT.AddGenericParameter("TResult");
        // m_task is the only field, at offset 0, which get_Task below reads. The .NET Framework
        // corlib's AsyncTaskMethodBuilder<TResult> keeps an m_coreState field ahead of m_task.
        builderOfT.AddField("m_task", Task, FieldAttributes.Private);
        AsyncTaskMethodBuilder = corlib.AddType("System.Runtime.CompilerServices", "AsyncTaskMethodBuilder", Struct, ValueType);
        AsyncTaskMethodBuilder.AddField("m_builder", builderOfT.MakeGenericType(VoidTaskResult), FieldAttributes.Private);
        (string, GameType)[] AwaitParameters(GameType[] t) => [("awaiter", t[0].MakeByRefType()), ("stateMachine", t[1].MakeByRefType())];
        AsyncTaskMethodBuilderOfTAwaitUnsafeOnCompleted = builderOfT.AddGenericMethod("AwaitUnsafeOnCompleted", MethodAttributes.Public | MethodAttributes.HideBySig,
            ["TAwaiter", "TStateMachine"], t => (Void, AwaitParameters(t)));
        AsyncTaskMethodBuilderAwaitUnsafeOnCompleted = AsyncTaskMethodBuilder.AddGenericMethod("AwaitUnsafeOnCompleted",
            MethodAttributes.Public | MethodAttributes.HideBySig, ["TAwaiter", "TStateMachine"], t => (Void, AwaitParameters(t)));
        AsyncTaskMethodBuilderAwaitUnsafeOnCompleted.Rgctx.Add(new GameRgctxEntry(LibCpp2IL.BinaryStructures.Il2CppRGCTXDataType.IL2CPP_RGCTX_DATA_METHOD,
            Method: corlib.Game.MethodSpec(AsyncTaskMethodBuilderOfTAwaitUnsafeOnCompleted, [VoidTaskResult],
                [.. AsyncTaskMethodBuilderAwaitUnsafeOnCompleted.GenericParameters])));
        AsyncTaskMethodBuilder.AddMethod("Create", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, AsyncTaskMethodBuilder,
            [], a => { a.xor(Iced.Intel.AssemblerRegisters.eax, Iced.Intel.AssemblerRegisters.eax); a.ret(); }); // a builder with no task yet
        AsyncTaskMethodBuilderStart = AsyncTaskMethodBuilder.AddGenericMethod("Start", MethodAttributes.Public | MethodAttributes.HideBySig,
            ["TStateMachine"], t => (Void, [("stateMachine", t[0].MakeByRefType())]));
        // Returns m_task as it stands, which is null while no task exists. Corlib's getter creates
        // the task on first use instead.
        AsyncTaskMethodBuilder.AddMethod("get_Task", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, Task,
            [], a => { a.mov(Iced.Intel.AssemblerRegisters.rax, Iced.Intel.AssemblerRegisters.__qword_ptr[Iced.Intel.AssemblerRegisters.rcx]); a.ret(); }); // m_task
        AsyncVoidMethodBuilder = corlib.AddType("System.Runtime.CompilerServices", "AsyncVoidMethodBuilder", Struct, ValueType);
        // Create returns a zeroed builder, and the type has no fields. Corlib's Create captures
        // the current SynchronizationContext, calls its OperationStarted when there is one, and
        // keeps it in the builder.
        AsyncVoidMethodBuilder.AddMethod("Create", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig, AsyncVoidMethodBuilder,
            [], a => { a.xor(Iced.Intel.AssemblerRegisters.eax, Iced.Intel.AssemblerRegisters.eax); a.ret(); }); // an empty builder
        AsyncVoidMethodBuilderStart = AsyncVoidMethodBuilder.AddGenericMethod("Start", MethodAttributes.Public | MethodAttributes.HideBySig,
            ["TStateMachine"], t => (Void, [("stateMachine", t[0].MakeByRefType())]));
        foreach (var marker in new[] { "AsyncStateMachineAttribute", "IteratorStateMachineAttribute" })
            Assembly.AddType("System.Runtime.CompilerServices", marker, Class | TypeAttributes.Sealed, Attribute)
                .AddMethod(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                    Void, [("stateMachineType", Type)]);
    }

    public GameType IAsyncStateMachine { get; }
    public GameType IEnumerator { get; }
    public GameType IDisposable { get; }
    public GameType Task { get; }
    public GameType AsyncTaskMethodBuilder { get; }
    public GameMethod AsyncTaskMethodBuilderStart { get; }
    /// <summary>AsyncTaskMethodBuilder.AwaitUnsafeOnCompleted&lt;TAwaiter, TStateMachine&gt;, the forwarder (its rgctx: the inner method).</summary>
    public GameMethod AsyncTaskMethodBuilderAwaitUnsafeOnCompleted { get; }
    /// <summary>AsyncTaskMethodBuilder`1.AwaitUnsafeOnCompleted&lt;TAwaiter, TStateMachine&gt;.</summary>
    public GameMethod AsyncTaskMethodBuilderOfTAwaitUnsafeOnCompleted { get; }
    public GameType VoidTaskResult { get; }
    public GameType AsyncVoidMethodBuilder { get; }
    public GameMethod AsyncVoidMethodBuilderStart { get; }
    public GameType Nullable { get; }

    public GameAssembly Assembly { get; }
    public GameType Object { get; }
    public GameType ValueType { get; }
    public GameType Enum { get; }
    public GameType Void { get; }
    public GameType Boolean { get; }
    public GameType Char { get; }
    public GameType SByte { get; }
    public GameType Byte { get; }
    public GameType Int16 { get; }
    public GameType UInt16 { get; }
    public GameType Int32 { get; }
    public GameType UInt32 { get; }
    public GameType Int64 { get; }
    public GameType UInt64 { get; }
    public GameType Single { get; }
    public GameType Double { get; }
    public GameType IntPtr { get; }
    public GameType UIntPtr { get; }
    public GameType TypedReference { get; }
    public GameType String { get; }
    public GameType Array { get; }
    public GameType Type { get; }
    public GameType Exception { get; }
    public GameType Attribute { get; }
    public GameType Delegate { get; }
    public GameType MulticastDelegate { get; }
}
