using System.Linq;
using System.Runtime.CompilerServices;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Per-server cache registry. The key is the server address (not per-connection): the same server opened in
/// two tabs (or connected twice) sees the same directory contents, and when something is deleted elsewhere,
/// other places know. Depending on the setting a session gets no cache, a private one or a shared one.
///
/// • Any write operation is reported via <see cref="NotifyWrite"/> / <see cref="NotifyUnknown"/>.
///   Only that path, what is under it and its ancestors are invalidated (not the entire server).
/// • Reference-counted: only discarded when all uses are closed.
/// </summary>
public static class NavCacheRegistry
{
    private static readonly object Lock = new();
    private static readonly List<RemoteDirCache> Live = new();
    /// <summary>Content identity (see <see cref="ContentKeyOf"/>) → the shared cache of that site.</summary>
    private static readonly Dictionary<string, RemoteDirCache> Always = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts are per instance; two caches with the same server key are counted separately.
    /// </summary>
    private static readonly Dictionary<RemoteDirCache, int> Uses = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Example: " Host.Lan " with user "bob" → "host.lan|bob". Port and protocol are not part of
    /// it, so writes reach every cache for that host and user.
    /// </summary>
    public static string KeyOf(Site s) => (s.Host ?? "").Trim().ToLowerInvariant() + "|" + s.Username;

    /// <summary>
    /// Any change to id, protocol, host, port, user or start path gives a new shared cache.
    /// </summary>
    public static string ContentKeyOf(Site s)
        => $"{s.Id:N}|{s.Protocol}|{(s.Host ?? "").Trim().ToLowerInvariant()}|{s.Port}|{s.Username ?? ""}|"
           + RemotePath.Normalize(string.IsNullOrWhiteSpace(s.RemotePath) ? "/" : s.RemotePath);

    /// <summary>Cache for a new connection in line with the named setting: disabled / private to this session / shared and persistent while the app is open.</summary>
    public static RemoteDirCache? ForSession(Site site, string mode)
    {
        string key = KeyOf(site);
        lock (Lock)
        {
            switch (mode)
            {
                case "Session":
                    var own = new RemoteDirCache(key);
                    Live.Add(own);
                    Uses[own] = 1;
                    return own;
                case "Always":
                    string contentKey = ContentKeyOf(site);
                    if (!Always.TryGetValue(contentKey, out var shared))
                    {
                        // Discard the old content cache for this site (stale path/password/other protocol setting).
                        foreach (var kv in Always.Where(kv => kv.Key.StartsWith(site.Id.ToString("N") + "|", StringComparison.Ordinal)).ToList())
                        {
                            Always.Remove(kv.Key);
                            if (!Uses.ContainsKey(kv.Value))
                            {
                                Live.Remove(kv.Value);
                                kv.Value.Clear();
                            }
                        }
                        // Created with KeyOf, so NotifyWrite reaches shared and session caches
                        // alike.
                        shared = new RemoteDirCache(key);
                        Always[contentKey] = shared;
                        Live.Add(shared);
                    }
                    // A freshly created shared cache starts at 1.
                    Uses[shared] = Uses.GetValueOrDefault(shared) + 1;
                    return shared;
                default:
                    return null; // None: no caching.
            }
        }
    }

    public static void Release(RemoteDirCache? cache)
    {
        if (cache == null) return;
        lock (Lock)
        {
            if (Uses.TryGetValue(cache, out int n))
            {
                if (n <= 1) Uses.Remove(cache);
                else Uses[cache] = n - 1;
            }
            // Shared caches stay live with their contents at zero users, so a later connection
            // reuses them.
            if (Always.ContainsValue(cache)) return;    // Persistent server cache
            if (Uses.ContainsKey(cache)) return;        // Someone is still using it
            Live.Remove(cache);
        }
        // Outside the registry lock; Clear takes the cache's own lock.
        cache.Clear();
    }

    /// <summary>The live caches of a server key.</summary>
    private static List<RemoteDirCache> Of(string key)
    {
        // A snapshot, so invalidation runs without holding the registry lock.
        lock (Lock) return Live.Where(c => c.ServerKey == key).ToList();
    }

    public static void NotifyWrite(string key, string path)
    {
        // Path-less write: we don't know which directory changed → same as unknown, drop everything
        if (string.IsNullOrEmpty(path)) { NotifyUnknown(key); return; }
        foreach (var c in Of(key)) c.InvalidatePath(path);
    }

    public static void NotifyUnknown(string key)
    {
        foreach (var c in Of(key)) c.Clear();
    }

    // Test hook: drops all registered caches.
    internal static void ResetForTests()
    {
        lock (Lock)
        {
            Live.Clear();
            Always.Clear();
            Uses.Clear();
        }
    }

    /// <summary>Serves a panel listing from the cache when allowed; otherwise lists and stores the result. FromCache is the cached entry's age, or null for a fresh listing.</summary>
    public static async Task<(IReadOnlyList<RemoteEntry> List, TimeSpan? FromCache)> ListForPanelAsync(
        IRemoteClient client, RemoteDirCache? cache, string path, bool useCache, CancellationToken ct)
    {
        // useCache false only skips the read; the fresh result is still stored.
        if (useCache && cache != null && cache.TryGet(path, out var hit, out var age))
            return (hit, age);
        // Sampled before listing so Put refuses the result if a write lands meanwhile. If
        // ListAsync throws, nothing is stored.
        long gen = cache?.Generation ?? 0;
        var list = await client.ListAsync(path, ct).ConfigureAwait(false);
        cache?.Put(path, list, gen);
        return (list, null);
    }

    public static string Describe(TimeSpan age)
    {
        // Truncated, not rounded: 59 s → "59 sn", 125 s → "2 dk", 7300 s → "2 sa".
        int sec = (int)Math.Max(0, age.TotalSeconds);
        string part = sec < 60 ? string.Format(L10n.T("{0} sn önce"), sec)
                    : sec < 3600 ? string.Format(L10n.T("{0} dk önce"), sec / 60)
                    : string.Format(L10n.T("{0} sa önce"), sec / 3600);
        return string.Format(L10n.T("önbellekten, {0} — F5 yeniler"), part);
    }
}
