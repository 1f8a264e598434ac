// Stand-in for the engine's IL2CPP player build: one C++ try/catch of a method's native code, as IL2CPP writes a
// managed try/catch (`try { ... } catch (Il2CppExceptionWrapper& e) { __exception_local = e.ex; goto CATCH; }`)
// and MSVC compiles it for Windows x64: the protected code stays in the method, the catch block becomes a catch
// funclet (a function of its own) that stores the exception object into the method's frame and returns the address
// where the method continues (the managed catch body) in rax. See GameExceptionData for the tables.
// A typed managed catch (`catch (OopsError e)`) keeps its type in the funclet: it tests the exception's class with
// il2cpp_class_is_assignable_from and rethrows (`throw;`) when it does not match. A C++ `catch (...)` (no caught type,
// no catch object) only returns the continuation.

using Iced.Intel;

namespace PlayerBuild;

/// <summary>
/// A try/catch in a method's code. The code marks three places with <see cref="BeginTry"/>, <see cref="EndTry"/>
/// and <see cref="Continuation"/> (each marks the next instruction, or the end of the code); attach it to the
/// method with <see cref="GameExceptionData.AddTryCatch"/>.
/// </summary>
/// <param name="exceptionSlot">Offset from the method's frame (rsp after the prolog) of the slot the funclet stores the exception object in.</param>
/// <param name="catchObjectSlot">Offset from the method's frame of the catch object (the runtime stores the address of the caught Il2CppExceptionWrapper there).</param>
public sealed class GameTryCatch(int exceptionSlot, int catchObjectSlot)
{
    private readonly Dictionary<Assembler, int>[] _marks = [new(), new(), new()];

    public int ExceptionSlot { get; } = exceptionSlot;

    public int CatchObjectSlot { get; } = catchObjectSlot;

    /// <summary>The caught C++ type's decorated name (IL2CPP catches its wrapper of managed exceptions); null for `catch (...)`.</summary>
    public string? CaughtTypeName { get; init; } = ".?AUIl2CppExceptionWrapper@@";

    /// <summary>The managed class a typed catch catches (its funclet tests the exception against it); null catches every exception.</summary>
    public GameType? CaughtClass { get; init; }

    public void BeginTry(Assembler a) => Mark(0, a);

    public void EndTry(Assembler a) => Mark(1, a);

    /// <summary>Where the method resumes after the catch funclet (the managed catch body).</summary>
    public void Continuation(Assembler a) => Mark(2, a);

    private void Mark(int which, Assembler a)
    {
        lock (_marks)
            _marks[which][a] = a.Instructions.Count;
    }

    /// <summary>Instruction indices of the three marks in the code <paramref name="a"/> assembled.</summary>
    internal (int Begin, int End, int Continuation) Indices(Assembler a)
    {
        lock (_marks)
        {
            if (!_marks[0].TryGetValue(a, out var begin) || !_marks[1].TryGetValue(a, out var end) || !_marks[2].TryGetValue(a, out var continuation))
                throw new InvalidOperationException("a try/catch needs BeginTry, EndTry and Continuation in its method's code");
            foreach (var marks in _marks)
                marks.Remove(a);
            return (begin, end, continuation);
        }
    }
}
