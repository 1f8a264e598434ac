// Stand-in for the engine's IL2CPP player build: the corlib (mscorlib.dll) numeric helpers compiled code's bit
// moves and rounding conversions stand for, System.BitConverter's bit reinterpretations and System.Math.Round
// (declarations only, no method bodies).

using System.Reflection;

namespace PlayerBuild;

internal static class GameNumerics
{
    internal static void AddNumericHelpers(CorlibTypes corlib)
    {
        const TypeAttributes StaticClass = TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit;
        const MethodAttributes Helper = MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig;
        var bitConverter = corlib.Assembly.AddType("System", "BitConverter", StaticClass, corlib.Object);
        bitConverter.AddMethod("SingleToInt32Bits", Helper, corlib.Int32, [("value", corlib.Single)]);
        bitConverter.AddMethod("Int32BitsToSingle", Helper, corlib.Single, [("value", corlib.Int32)]);
        bitConverter.AddMethod("DoubleToInt64Bits", Helper, corlib.Int64, [("value", corlib.Double)]);
        bitConverter.AddMethod("Int64BitsToDouble", Helper, corlib.Double, [("value", corlib.Int64)]);
        var math = corlib.Assembly.AddType("System", "Math", StaticClass, corlib.Object);
        math.AddMethod("Round", Helper, corlib.Double, [("a", corlib.Double)]);
    }
}
