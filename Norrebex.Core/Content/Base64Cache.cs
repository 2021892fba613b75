namespace Norrebex.Core.Content;

/// <summary>
/// A bounded, thread-safe cache from content hash to base64 text, evicting the least recently
/// used entries. Because the key is the content hash, an entry never goes stale.
/// </summary>
public sealed class Base64Cache
{
    private readonly long _maxChars;
    private readonly object _lock = new();
    /// <summary>
    /// Each node is held both here and in the recency list, so every insert or removal must touch
    /// both structures and adjust the character total.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Hash, string Base64)>> _byHash =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The first node is the most recently used and the last node is the next one evicted.
    /// </summary>
    private readonly LinkedList<(string Hash, string Base64)> _recency = new();
    private long _chars;

    public Base64Cache(long maxChars) => _maxChars = maxChars;

    public long Chars { get { lock (_lock) return _chars; } }
    public int Count { get { lock (_lock) return _byHash.Count; } }

    /// <summary>Returns the cached base64 and marks it most-recently used, or null.</summary>
    public string? Get(string hash)
    {
        lock (_lock)
        {
            if (!_byHash.TryGetValue(hash, out var node))
                return null;

            // Moving the node to the front is what lets a read protect an entry from eviction.
            _recency.Remove(node);
            _recency.AddFirst(node);
            return node.Value.Base64;
        }
    }

    public void Add(string hash, string base64)
    {
        lock (_lock)
        {
            // Re-adding a hash first drops the old entry, so the character total never counts the
            // same hash twice.
            if (_byHash.TryGetValue(hash, out var existing))
            {
                _recency.Remove(existing);
                _chars -= existing.Value.Base64.Length;
                _byHash.Remove(hash);
            }

            if (base64.Length > _maxChars)
                return; // One image bigger than the whole budget is never cached.

            // This loop cannot run out of nodes, because the check above guarantees the payload
            // alone fits the budget. With a budget of 100 holding 60 and 30, adding 50 evicts only
            // the 60 if that is the oldest entry.
            while (_chars + base64.Length > _maxChars)
            {
                var oldest = _recency.Last!;
                _recency.RemoveLast();
                _byHash.Remove(oldest.Value.Hash);
                _chars -= oldest.Value.Base64.Length;
            }

            _byHash[hash] = _recency.AddFirst((hash, base64));
            _chars += base64.Length;
        }
    }

    public void Remove(string hash)
    {
        lock (_lock)
        {
            if (!_byHash.Remove(hash, out var node))
                return;

            _recency.Remove(node);
            _chars -= node.Value.Base64.Length;
        }
    }
}
