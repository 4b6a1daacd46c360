namespace Jaltedex.Automation;

/// <summary>
/// The set of projects currently open for editing, counted per project so
/// that overlapping edits of the same project are tracked correctly.
/// </summary>
public sealed class OpenProjectRegistry
{
    readonly object _lock = new();
    readonly Dictionary<Guid, int> _counts = new();

    /// <summary>Whether a project is under edit. Purely a query.</summary>
    public bool IsOpen(Guid id)
    {
        lock (_lock)
            return _counts.TryGetValue(id, out int count) && count > 0;
    }

    /// <summary>The ids of every project under edit.</summary>
    public HashSet<Guid> OpenIds()
    {
        lock (_lock)
            return _counts.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToHashSet();
    }

    internal void Retain(Guid id)
    {
        lock (_lock)
            _counts[id] = _counts.GetValueOrDefault(id) + 1;
    }

    internal void Release(Guid id)
    {
        lock (_lock)
        {
            // Releasing an id that is not held is ignored, so counts never go negative.
            if (!_counts.TryGetValue(id, out int count)) return;
            // A count of 1 or less removes the entry, so only positive counts stay in the
            // dictionary.
            if (count <= 1) _counts.Remove(id);
            else _counts[id] = count - 1;
        }
    }
}

/// <summary>
/// Marks a project as open in the registry from construction until disposal.
/// </summary>
public sealed class OpenProjectToken : IDisposable
{
    readonly OpenProjectRegistry _registry;
    readonly Guid _id;
    bool _disposed;

    public OpenProjectToken(OpenProjectRegistry registry, Guid id)
    {
        _registry = registry;
        _id = id;
        _registry.Retain(_id);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _registry.Release(_id);
    }
}
