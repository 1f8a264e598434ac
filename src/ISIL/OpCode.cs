/*
 * The operations of ISIL rows. Value-producing operations write their result to Operands[0]; calls
 * that return a value keep the call target at Operands[0] and the result at Operands[1]. The core
 * members are the ones the IL emitter handles. The spellings that analyses use in patterns for the
 * same operation (CheckGreaterThan, ISub, DirectCall, ...) are aliases of the core member, so a
 * pattern written with either name matches the same rows. Spellings with no core counterpart are
 * members of their own that nothing produces yet.
 */
namespace Cpp2IL.Core.ISIL;

public enum OpCode
{
    Invalid,
    NotImplemented,
    Interrupt,
    Nop,

    Move,
    Phi,
    NewDelegate,

    Call,
    CallVoid,
    IndirectCall,
    Tail,
    Return,

    Jump,
    ConditionalJump,
    CompareAndJump,
    Switch,
    IndirectJump,
    Throw,
    Leave,
    EndFinally,

    ShiftStack,

    SquareRoot,
    Abs,
    RotateLeft,

    IsInstance,
    AsInstance,
    CastClass,

    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,
    ShiftLeft,
    ShiftRight,
    // An unsigned shift spelled on its own. The lifter writes a logical shift as ShiftRight with
    // Unsigned set, which is what the emitter reads; nothing produces this member.
    UnsignedShiftRight,
    And,
    Or,
    Xor,
    Not,
    Negate,

    CheckEqual,
    CheckNotEqual,
    CheckGreater,
    CheckLess,
    CheckGreaterOrEqual,
    CheckLessOrEqual,

    // Signed-only comparisons, which the matchers that name them keep apart from the Check*
    // rows (an unsigned compare must not match them). Nothing produces them yet.
    SignedLessThan,
    SignedGreaterEqual,

    // Operations with no core counterpart. Nothing produces them: the lifter writes each of these
    // operations with a core member (a memory write, load or address as Move with a memory, frame or
    // address operand; a widening or conversion as Move with NumericConversion/WidthExtension; an
    // allocation, box, unbox or delegate invoke as Call of the runtime helper or of Invoke), and the
    // first-commit readers that name them match that core form beside them, only filter on them, or
    // stay unreached (AggregateReferenceTransport needs an Unbox/ContainerProduction row).
    // Store is a width-explicit write, [memory, value, width]: the constructor tracer skips the ABI
    // write of a stack allocation's address (its Move form is the identity move it also skips), the
    // delegate proof counts it as faulting (as it does Move to memory).
    LoadAddress,
    LoadAddressExtern,
    Load,
    Store,
    Newobj,
    Newarr,
    Address,
    AddressOf,
    BitCast,
    Box,
    BranchIfTrue,
    BranchIfFalse,
    Cast,
    CheckedIsInst,
    UncheckedIsInst,
    IsType,
    Clone,
    Comment,
    Conditional,
    Select,
    ContainerProduction,
    Convert,
    NumericConversion,
    NumericCast,
    PointerCast,
    Copy,
    DelegateInvoke,
    ExtendThenLoad,
    IntegralSignExtend,
    IntegralZeroExtend,
    SignExtend,
    ZeroExtend,
    Truncate,
    LoadBoxed,
    LoadField,
    LoadFloat32,
    LoadFloat64,
    LoadSignExtend8,
    LoadSignExtend16,
    LoadSignExtend32,
    LoadZeroExtend8,
    LoadZeroExtend16,
    LoadZeroExtend32,
    LoadMemory,
    LocateElement,
    LocateField,
    MemoryLoad,
    MemoryLoadSigned,
    MemoryLoadZeroExtended,
    MemoryStore,
    MoveWithinRegister,
    NewObject,
    RegisterSizedMove,
    RegisterToStackPointer,
    SizeOf,
    StoreField,
    StoreFromPointer,
    StoreValueToPointer,
    Transfer,
    Unbox,

    // Alternative spellings of the comparisons.
    CheckEquals = CheckEqual,
    Equal = CheckEqual,
    CheckNotEquals = CheckNotEqual,
    NotEqual = CheckNotEqual,
    CheckGreaterThan = CheckGreater,
    GreaterThan = CheckGreater,
    CheckLessThan = CheckLess,
    LessThan = CheckLess,
    CheckGreaterEqual = CheckGreaterOrEqual,
    GreaterThanOrEqual = CheckGreaterOrEqual,
    LessThanOrEqual = CheckLessOrEqual,

    // Alternative spellings of the arithmetic.
    Sub = Subtract,
    ISub = Subtract,
    IntegerSubtract = Subtract,
    FSub = Subtract,
    IAdd = Add,
    IntegerAdd = Add,
    FAdd = Add,
    Mul = Multiply,
    IMul = Multiply,
    IntegerMultiply = Multiply,
    FMul = Multiply,
    Div = Divide,
    IntegerDivide = Divide,
    FDiv = Divide,
    GetQuotient = Divide,
    Mod = Modulo,
    IntegerRemainder = Modulo,
    GetRemainder = Modulo,
    IAnd = And,
    BitwiseAnd = And,
    IOr = Or,
    BitwiseOr = Or,
    IXor = Xor,
    BitwiseXor = Xor,
    BinaryXor = Xor,
    Neg = Negate,
    Shl = ShiftLeft,
    IShl = ShiftLeft,
    Shr = ShiftRight,
    IShr = ShiftRight,
    UShr = UnsignedShiftRight,

    // Alternative spellings of the calls. A call without a destination is CallVoid, one with a
    // destination is Call.
    Call_void = CallVoid,
    DirectCallVoid = CallVoid,
    CallNoReturn = CallVoid,
    DirectCall = Call,
    StaticCall = Call,
    FunctionCall = Call,
    CallAssign = Call,
    CallAndStoreResult = Call,
    CallResult = Call,
    CallIndirect = IndirectCall,
    VirtualCall = IndirectCall,
}
