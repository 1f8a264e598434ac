/*
 * One protected range of a method and its handler, read from the binary's exception data. The
 * range [ProtectedStart, ProtectedEnd) and HandlerStart are native addresses, compared against
 * Instruction.Address. Cleanup marks a finally/fault handler (emitted as finally), otherwise the
 * handler catches. SynchronousCppExceptions records that the range only expects exceptions thrown
 * by calls. A catch whose funclet (CatchFunclet) stores the caught exception into the method's frame names
 * that slot: CaughtExceptionSlot as an offset from the establisher frame (read from the funclet), CaughtException
 * as the frame slot register the stack analysis gives it at the handler. A typed catch's funclet tests the class it
 * catches (CaughtClass) and passes every other exception on.
 */
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Graphs;

public class ExceptionalEdge(ulong protectedStart, ulong protectedEnd, ulong handlerStart, bool cleanup, bool synchronousCppExceptions = false)
{
    public ulong ProtectedStart = protectedStart;
    public ulong ProtectedEnd = protectedEnd;
    public ulong HandlerStart = handlerStart;
    public bool Cleanup = cleanup;
    public bool SynchronousCppExceptions = synchronousCppExceptions;
    public long? CaughtExceptionSlot;
    public Register? CaughtException;
    public ulong CatchFunclet;
    public TypeAnalysisContext? CaughtClass;

    /// <summary>
    /// Whether a native address lies in the protected range. Address 0 (synthetic rows) never does.
    /// </summary>
    public bool Covers(ulong address) => address != 0 && address >= ProtectedStart && address < ProtectedEnd;

    public override string ToString()
        => $"[{ProtectedStart:X}, {ProtectedEnd:X}) -> {HandlerStart:X}{(Cleanup ? " cleanup" : "")}";
}
