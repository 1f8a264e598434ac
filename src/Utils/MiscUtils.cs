using LibCpp2IL;

namespace Cpp2IL.Core.Utils;

public static class MiscUtils
{
    /// <summary>Runs <paramref name="action"/> for every item, in parallel, and waits for all of them.</summary>
    public static void ExecuteParallel<T>(IEnumerable<T> items, Action<T> action)
        => Parallel.ForEach(items, action);

    /// <summary>
    /// The lowest address above <paramref name="address"/> where another native function starts, taken from the
    /// unwind table (.pdata) and the export table; 0 when none is known.
    /// </summary>
    public static ulong GetAddressOfNextFunctionStart(ulong address, Il2CppBinary binary)
    {
        var next = ulong.MaxValue;

        var (imageBase, records) = NativeUnwindFunctionOwnership.GetRecords(binary);
        var low = 0;
        var high = records.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (imageBase + records[middle].Start <= address)
                low = middle + 1;
            else
                high = middle;
        }

        if (low < records.Count)
            next = imageBase + records[low].Start;

        foreach (var export in binary.GetExportedFunctions())
            if (export.Value > address && export.Value < next)
                next = export.Value;

        return next == ulong.MaxValue ? 0 : next;
    }
}
