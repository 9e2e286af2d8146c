// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.
using System.Collections;
using KeePassLib.Security;

namespace KeePassLib.Collections;

public sealed class PwObjectList<T> : IEnumerable<T> where T : class
{
    private readonly List<T> items = [];
    public uint UCount => (uint)items.Count;
    /// <summary>
    /// A null item is stored here, unlike KeePassLib, which throws ArgumentNullException.
    /// </summary>
    public void Add(T item) => items.Add(item);
    public bool Remove(T item) => items.Remove(item);
    public void RemoveAt(uint index) => items.RemoveAt((int)index);
    public T GetAt(uint index) => items[(int)index];
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class StringDictionaryEx
{
    private readonly SortedDictionary<string, string> items = new(StringComparer.Ordinal);
    public string? Get(string key) => items.GetValueOrDefault(key);
    public void Set(string key, string value) => items[key] = value;
    public void Remove(string key) => items.Remove(key);
    internal IReadOnlyCollection<KeyValuePair<string, string>> Items => items;
    internal StringDictionaryEx Clone()
    {
        var clone = new StringDictionaryEx();
        foreach (var (key, value) in items) clone.Set(key, value);
        return clone;
    }
    internal bool Same(StringDictionaryEx other)
        => items.Count == other.items.Count && items.All(pair => other.items.TryGetValue(pair.Key, out var value) && value == pair.Value);
}

public sealed class ProtectedStringDictionary
{
    private readonly SortedDictionary<string, ProtectedString> items = new(StringComparer.Ordinal);
    /// <summary>
    /// A missing field reads as an empty, unprotected string.
    /// </summary>
    public ProtectedString GetSafe(string key) => items.GetValueOrDefault(key) ?? new ProtectedString(false, "");
    public string ReadSafe(string key) => GetSafe(key).ReadString();
    public void Set(string key, ProtectedString value) => items[key] = value;
    internal IReadOnlyCollection<KeyValuePair<string, ProtectedString>> Items => items;
    /// <summary>
    /// ProtectedString values never change, so the copy shares them.
    /// </summary>
    internal ProtectedStringDictionary Clone()
    {
        var clone = new ProtectedStringDictionary();
        foreach (var (key, value) in items) clone.Set(key, value);
        return clone;
    }
    internal bool Same(ProtectedStringDictionary other)
        => items.Count == other.items.Count && items.All(pair => other.items.TryGetValue(pair.Key, out var value) && value.Same(pair.Value));
}
