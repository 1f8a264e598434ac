using System.Collections.Concurrent;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// Process-wide tallies of how often an analysis took one of its named successful paths, and of the reasons it
/// refused to. Keys are the values the analyses pass in (their own enum members).
/// </summary>
public sealed class HappyPathCounts
{
    private readonly ConcurrentDictionary<object, int> _taken = new();
    private readonly ConcurrentDictionary<object, int> _refused = new();

    public void Record<T>(T path) where T : notnull => _taken.AddOrUpdate(path, 1, static (_, count) => count + 1);

    public void Refuse<T>(T reason) where T : notnull => _refused.AddOrUpdate(reason, 1, static (_, count) => count + 1);
}
