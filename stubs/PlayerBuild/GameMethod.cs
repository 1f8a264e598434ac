// Stand-in for the engine's IL2CPP player build: one method of a described type, with its native code.

using System.Reflection;
using Iced.Intel;

namespace PlayerBuild;

/// <summary>
/// A method. <see cref="Code"/> writes its x86-64 body as IL2CPP's C++ compiles it (Windows x64 calling
/// convention: `this` in rcx for instance methods, then the parameters, and the MethodInfo* as the last
/// argument); null means no native body (no method pointer), as for abstract methods or corlib methods
/// the game does not need.
/// </summary>
public sealed partial class GameMethod
{
    internal GameMethod(GameType declaringType, string name, MethodAttributes attributes, GameType returnType,
        IReadOnlyList<GameParameter> parameters, Action<Assembler>? code)
    {
        DeclaringType = declaringType;
        Name = name;
        Attributes = attributes;
        ReturnType = returnType;
        Parameters = parameters;
        Code = code;
    }

    public GameType DeclaringType { get; }
    public string Name { get; }
    public MethodAttributes Attributes { get; }
    public MethodImplAttributes ImplAttributes { get; set; } = MethodImplAttributes.IL;
    public GameType ReturnType { get; }
    public IReadOnlyList<GameParameter> Parameters { get; }
    public Action<Assembler>? Code { get; }
    public bool IsStatic => (Attributes & MethodAttributes.Static) != 0;

    /// <summary>
    /// Virtual address of the native body in GameAssembly.dll (0 without code). Set while the build lays the
    /// code out, so another method's code may call it (`a.call(other.Address)`): the build assembles until
    /// every address is stable.
    /// </summary>
    public ulong Address { get; internal set; }

    /// <summary>Length of the native body in bytes (without alignment padding); set by the build.</summary>
    public int CodeLength { get; internal set; }
}
