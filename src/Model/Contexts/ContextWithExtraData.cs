using System.Collections.Concurrent;

namespace Cpp2IL.Core.Model.Contexts;

/// <summary>
/// Base of every analysis context: a keyed store where later stages leave objects for the ones after them
/// (for example the output format puts the AsmResolver definition it made for a method under "AsmResolverMethod").
/// </summary>
public abstract class ContextWithExtraData
{
    private readonly ConcurrentDictionary<string, object> _extraData = new();

    /// <summary>The object stored under <paramref name="key"/>, or null when there is none or it is not a <typeparamref name="T"/>.</summary>
    public T? GetExtraData<T>(string key) where T : class
        => _extraData.TryGetValue(key, out var value) ? value as T : null;

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, replacing what was there; null removes the entry.</summary>
    public void PutExtraData<T>(string key, T? value) where T : class
    {
        if (value == null)
            _extraData.TryRemove(key, out _);
        else
            _extraData[key] = value;
    }
}
