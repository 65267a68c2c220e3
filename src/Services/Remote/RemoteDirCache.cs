using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// TTL-less per-directory listing cache for a single connection. Valid forever; FTP has no change
/// notifications anyway. Correctness comes from invalidation at every write path via
/// <see cref="InvalidatePath"/>; a full refresh calls <see cref="Clear"/>.
///
/// The generation counter fixes the classic TOCTOU race of a cache without TTL: an invalidation
/// that lands while a listing is in flight would otherwise be overwritten by <see cref="Put"/>
/// with pre-change data — caching a stale listing forever, since there is no TTL to expire it.
/// </summary>
public sealed class RemoteDirCache
{
    public const int MaxDirs = 500;
    private readonly object _lock = new();
    /// <summary>
    /// Values are array copies taken in Put, so a caller changing its list afterwards does not
    /// change the cache. Keys are normalized paths.
    /// </summary>
    private readonly Dictionary<string, (RemoteEntry[] List, DateTime At)> _map = new(StringComparer.Ordinal);
    private long _generation;
    private readonly Func<DateTime> _clock;

    public RemoteDirCache(string serverKey, Func<DateTime>? clock = null)
    {
        ServerKey = serverKey;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string ServerKey { get; }

    /// <summary>Monotonic counter; the caller reads it BEFORE a listing and passes it to <see cref="Put"/>.</summary>
    public long Generation { get { lock (_lock) return _generation; } }

    public int Count { get { lock (_lock) return _map.Count; } }

    public bool TryGet(string path, out IReadOnlyList<RemoteEntry> list, out TimeSpan age)
    {
        string key = RemotePath.Normalize(path);
        lock (_lock)
        {
            if (_map.TryGetValue(key, out var slot))
            {
                list = slot.List;
                var a = _clock() - slot.At;
                // Clamped so a clock that moved backwards never reports a negative age.
                age = a < TimeSpan.Zero ? TimeSpan.Zero : a;
                return true;
            }
        }
        list = Array.Empty<RemoteEntry>();
        age = TimeSpan.Zero;
        return false;
    }

    /// <summary>Stores the listing unless something invalidated the cache since the caller sampled <paramref name="generationAtStart"/>.</summary>
    public bool Put(string path, IReadOnlyList<RemoteEntry> list, long generationAtStart)
    {
        string key = RemotePath.Normalize(path);
        lock (_lock)
        {
            if (generationAtStart != _generation) return false; // invalidated mid-flight: list may be pre-change
            _map[key] = (list.ToArray(), _clock());
            // Evicts the oldest stores until MaxDirs remain; one Put over the limit removes one
            // entry.
            if (_map.Count > MaxDirs)
                foreach (var k in _map.OrderBy(kv => kv.Value.At).Take(_map.Count - MaxDirs).Select(kv => kv.Key).ToList())
                    _map.Remove(k);
            return true;
        }
    }

    /// <summary>Drops the path, everything under it and all its ancestors. Always bumps the generation.</summary>
    public void InvalidatePath(string path)
    {
        string key = RemotePath.Normalize(path);
        lock (_lock)
        {
            // Bumped before the empty check, so an in-flight listing is rejected even when nothing
            // is cached.
            _generation++;
            if (_map.Count == 0) return;
            var doomed = new List<string>();
            foreach (var k in _map.Keys)
                if (IsSelfOrUnder(k, key) || IsSelfOrUnder(key, k)) doomed.Add(k);
            foreach (var k in doomed) _map.Remove(k);
        }
    }

    /// <summary>Full flush + generation bump (manual refresh / session start: don't trust state from before).</summary>
    public void Clear()
    {
        lock (_lock) { _generation++; _map.Clear(); }
    }

    internal static bool IsSelfOrUnder(string path, string root)
    {
        // Every path is under "/", so any invalidation drops the root listing.
        if (root == "/") return true;
        // Matching ignores case while map keys are ordinal, so /A and /a invalidate each other.
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || (path.Length > root.Length
                && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && path[root.Length] == '/');
    }
}
