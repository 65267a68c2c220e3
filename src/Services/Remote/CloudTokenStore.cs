using System.Collections.Concurrent;
using System.Diagnostics;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Caches one entry per provider and site. Refreshes run one at a time per entry in this process,
/// and also per site across processes when SharedDir is set.
/// </summary>
public static class CloudTokenStore
{
    private sealed class Entry
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Holds hashes of every refresh token seen since the last reset, the current one included.
        /// It only grows until a token it does not know resets it.
        /// </summary>
        public readonly HashSet<string> Chain = new(StringComparer.Ordinal);
        public SecretBox Current = SecretBox.Empty;
        public SecretBox Access = SecretBox.Empty;
        /// <summary>
        /// MinValue marks the access token as expired.
        /// </summary>
        public DateTime Expiry = DateTime.MinValue;
    }

    private static readonly ConcurrentDictionary<string, Entry> Entries = new();

    internal static TimeSpan RefreshTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Null turns off the cross-process lock, the .tok records and the token-file listing.
    /// </summary>
    public static string? SharedDir { get; set; }

    // One live token = one .tok file. AcquireFileLockAsync serialises the
    // refresh across processes; Latest picks up the newest token from the
    // site record.
    public static event Action<Guid, string, string>? Rotated;

    // Refresh-chain history is kept as hashes, so the chain set never holds
    // plaintext tokens.
    internal static string Hash(string t) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(t)));

    /// <summary>
    /// Returns a usable access token, refreshing it when it has expired.
    /// <paramref name="refreshFromSite"/> is the refresh token the caller holds;
    /// one that is not in the known chain starts the chain afresh from it.
    /// <paramref name="refresh"/> replaces the standard refresh_token grant of CloudOAuth for a
    /// provider with its own exchange (Dropbox).
    /// </summary>
    public static async Task<string> AccessTokenAsync(OAuthProvider p, Site site, string refreshFromSite,
        HttpClient http, CancellationToken ct, Func<string, CancellationToken, Task<OAuthTokens>>? refresh = null)
    {
        // The key is the provider name, a colon, then the site id; InChain matches on that suffix.
        var e = Entries.GetOrAdd(p.Name + ":" + site.Id, _ => new Entry());
        // Only this wait honours the caller's token; after it, RefreshTimeout is the only bound.
        await e.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An empty token keeps the chain. A token already in the chain does not reset it
            // either, such as an older one the site record still holds. With chain {A, B}, passing
            // A keeps B as current.
            if (refreshFromSite.Length > 0 && !e.Chain.Contains(Hash(refreshFromSite)))
            {
                e.Chain.Clear();
                e.Chain.Add(Hash(refreshFromSite));
                Swap(ref e.Current, refreshFromSite);
                // Drops the access token so the next step refreshes with the new refresh token.
                Swap(ref e.Access, "");
                e.Expiry = DateTime.MinValue;
            }
            if (!e.Access.IsEmpty && DateTime.UtcNow < e.Expiry) return e.Access.Reveal();
            // The lock wait and the refresh are bounded by RefreshTimeout
            // rather than by the caller's token.
            using var cap = new CancellationTokenSource(RefreshTimeout);
            // The file lock is held across the refresh itself, so parallel
            // processes never rotate the same refresh token twice.
            using var _ = await AcquireFileLockAsync(site.Id, cap.Token).ConfigureAwait(false);
            // Under the file lock, a rotation saved by another process may replace Current before
            // it is spent.
            AdoptFromDisk(e, site.Id);
            if (!e.Access.IsEmpty && DateTime.UtcNow < e.Expiry) return e.Access.Reveal();
            var prev = e.Current.Reveal();
            var tok = refresh != null
                ? await refresh(prev, cap.Token).ConfigureAwait(false)
                : await CloudOAuth.RefreshAsync(p, prev, http, cap.Token).ConfigureAwait(false);
            Swap(ref e.Access, tok.AccessToken);
            // 120 s skew absorbs clock drift and the round trip; the floor
            // keeps a bogus ExpiresIn=0 from hammering the token endpoint.
            e.Expiry = DateTime.UtcNow.AddSeconds(Math.Max(60, tok.ExpiresIn - 120));
            // A response with no refresh token, or with the same one, keeps Current and writes
            // nothing.
            if (!string.IsNullOrEmpty(tok.RefreshToken) && tok.RefreshToken != prev)
            {
                // prev stays in the chain, so a caller still passing it does not reset the chain.
                e.Chain.Add(Hash(tok.RefreshToken));
                Swap(ref e.Current, tok.RefreshToken);
                // Saved before the event fires, so the record exists when subscribers run.
                SaveToDisk(site.Id, prev, tok.RefreshToken);
                // Subscriber failures are swallowed so the fresh access token is still returned.
                try { Rotated?.Invoke(site.Id, prev, tok.RefreshToken); } catch { }
            }
            return e.Access.Reveal();
        }
        finally { e.Gate.Release(); }
    }

    /// <summary>
    /// Marks the access token expired without taking Gate, so the next AccessTokenAsync refreshes.
    /// </summary>
    public static void Invalidate(OAuthProvider p, Site site)
    {
        if (Entries.TryGetValue(p.Name + ":" + site.Id, out var e)) e.Expiry = DateTime.MinValue;
    }

    /// <summary>
    /// True when the entry of any provider for this site has seen the token.
    /// </summary>
    public static bool InChain(Guid siteId, string token)
    {
        var h = Hash(token);
        foreach (var kv in Entries)
            if (kv.Key.EndsWith(":" + siteId) && kv.Value.Chain.Contains(h)) return true;
        return false;
    }

    // A parallel process can rotate the refresh token and save it to the site
    // record. Returns the token stored there, or the caller's token when the
    // record is gone, its password is empty or it cannot be read.
    public static string Latest(Site site, string given)
    {
        try
        {
            var rec = App.Sites.Root.AllSites().FirstOrDefault(s => s.Id == site.Id);
            var cur = rec == null ? null : Secrets.Unprotect(rec.PasswordProtected);
            return string.IsNullOrEmpty(cur) ? given : cur;
        }
        catch { return given; }
    }

    // Test seam: the static caches must not leak between cases or a stale
    // Entry would skip the very lock/adopt path a test is exercising.
    internal static void Clear() => Entries.Clear();

    /// <summary>
    /// The lock and record files share the same 32-digit site id name and differ only by extension.
    /// </summary>
    private static string? RecordPath(Guid siteId) =>
        SharedDir == null ? null : Path.Combine(SharedDir, siteId.ToString("N") + ".tok");

    // FileShare.None makes the open atomic, so the loop below is the whole
    // mutual exclusion protocol; polling keeps the wait cancellable.
    private static async Task<IDisposable?> AcquireFileLockAsync(Guid siteId, CancellationToken ct)
    {
        // With no shared directory there is nothing to lock; a null disposable is fine in a using.
        if (SharedDir == null) return null;
        try
        {
            Directory.CreateDirectory(SharedDir);
        }
        catch (Exception ex)
        {
            throw new IOException(L10n.T("Bulut oturum kilidi klasörü oluşturulamadı:") + " " + ex.Message, ex);
        }
        var path = Path.Combine(SharedDir, siteId.ToString("N") + ".lock");
        while (true)
        {
            try
            {
                // DeleteOnClose removes the lock file when the lock is released.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (UnauthorizedAccessException access)
            {
                // Access denied does not clear by waiting, so it fails at once instead of polling.
                throw new IOException(L10n.T("Bulut oturum kilidi alınamadı:") + " " + access.Message, access);
            }
            catch (IOException)
            {
                // Any other IOException, a sharing violation included, is retried every 150 ms
                // until the token cancels. The wait then ends with TaskCanceledException.
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
    }

    // Called under the file lock: adopts a token that a parallel process
    // rotated from one already in this chain. A record whose predecessor is
    // not in the chain, or whose token is already known, is ignored.
    private static void AdoptFromDisk(Entry e, Guid siteId)
    {
        var path = RecordPath(siteId);
        if (path == null || !File.Exists(path)) return;
        try
        {
            var r = System.Text.Json.JsonSerializer.Deserialize<DiskRecord>(File.ReadAllText(path));
            // Only a record rotated from a token this entry knows is adopted; a record from an
            // unrelated chain is ignored.
            if (r == null || !e.Chain.Contains(r.Prev)) return;
            var tok = Secrets.Unprotect(r.Token);
            if (string.IsNullOrEmpty(tok) || e.Chain.Contains(Hash(tok))) return;
            e.Chain.Add(Hash(tok));
            Swap(ref e.Current, tok);
            // Clearing Access makes the caller refresh with the adopted token.
            Swap(ref e.Access, "");
            e.Expiry = DateTime.MinValue;
        }
        catch { /* a torn or half-written record simply waits for the next caller */ }
    }

    private static void SaveToDisk(Guid siteId, string prev, string token)
    {
        var path = RecordPath(siteId);
        if (path == null) return;
        try
        {
            // If protection fails, keep the current persisted record.
            var protectedToken = Secrets.Protect(token);
            if (protectedToken == null) return;
            // The new record goes to a temp file first and then replaces the old one in a single
            // move.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
                new DiskRecord { Prev = Hash(prev), Token = protectedToken }));
            File.Move(tmp, path, overwrite: true);
        }
        catch { /* the caller already holds the fresh token; persistence is secondary */ }
    }

    internal static List<string> TokenFiles()
    {
        try
        {
            // A missing directory or any enumeration error yields an empty list.
            if (SharedDir == null || !Directory.Exists(SharedDir)) return new List<string>();
            // On Windows "*.tok" also matches longer extensions such as ".toka"; the suffix filter
            // drops them.
            return Directory.EnumerateFiles(SharedDir, "*.tok")
                .Where(f => f.EndsWith(".tok", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Null when the file is missing, unreadable or not valid JSON.
    /// </summary>
    private static DiskRecord? ReadRecord(string path)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<DiskRecord>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    // An unreadable record yields an empty Prev with no token; a record
    // without a token yields null.
    internal static (string Prev, string? Plain)? ReadForMigration(string path)
    {
        var r = ReadRecord(path);
        if (r == null) return (string.Empty, null);
        if (string.IsNullOrEmpty(r.Token)) return null;
        // Plain can still be null when Unprotect fails.
        return (r.Prev ?? string.Empty, Secrets.Unprotect(r.Token));
    }

    /// <summary>
    /// Blocking counterpart of AcquireFileLockAsync on the same .lock file, so it excludes a
    /// running refresh. It polls every 50 ms and returns null on access denied or once max elapses.
    /// </summary>
    private static IDisposable? TryLockSync(string recordPath, TimeSpan max)
    {
        var lockPath = Path.ChangeExtension(recordPath, ".lock");
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                if (watch.Elapsed >= max) return null;
                Thread.Sleep(50);
            }
        }
    }

    private static void WriteRecord(string path, DiskRecord r)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(r));
        File.Move(tmp, path, overwrite: true);
    }

    internal static bool RewriteForMigration(string path, string expectedPrev, string plain)
    {
        try
        {
            using var held = TryLockSync(path, TimeSpan.FromSeconds(3));
            if (held == null) return false;
            var r = ReadRecord(path);
            // Acts as a compare-and-swap: if the record was rotated since it was read, its Prev
            // differs and nothing is written. Prev itself is kept.
            if (r == null || (r.Prev ?? string.Empty) != expectedPrev) return false;
            var protectedToken = Secrets.Protect(plain);
            if (protectedToken == null) return false;
            r.Token = protectedToken;
            WriteRecord(path, r);
            return true;
        }
        catch { return false; }
    }

    internal static bool ReprotectLeftover(string path)
    {
        try
        {
            using var held = TryLockSync(path, TimeSpan.FromSeconds(3));
            if (held == null) return false;
            var r = ReadRecord(path);
            // Records already under the master key are left alone.
            if (r == null || string.IsNullOrEmpty(r.Token) || Secrets.IsMasterEncrypted(r.Token)) return false;
            var plain = Secrets.Unprotect(r.Token);
            if (string.IsNullOrEmpty(plain)) return false;
            var protectedToken = Secrets.Protect(plain);
            // Written only when the new protection really is master-encrypted, so a failed upgrade
            // keeps the old record.
            if (protectedToken == null || !Secrets.IsMasterEncrypted(protectedToken)) return false;
            r.Token = protectedToken;
            WriteRecord(path, r);
            return true;
        }
        catch { return false; }
    }

    private static void Swap(ref SecretBox box, string value)
    {
        var old = box;
        // An empty value maps to the shared Empty box.
        box = value.Length == 0 ? SecretBox.Empty : new SecretBox(value);
        // Empty is shared by every entry, so it must never be disposed.
        if (!ReferenceEquals(old, SecretBox.Empty)) old.Dispose();
    }

    // Prev is the hash of the refresh token this record replaced; Token is
    // the new refresh token, protected with Secrets.
    private sealed class DiskRecord
    {
        /// <summary>
        /// The defaults cover fields missing from the JSON.
        /// </summary>
        public string Prev { get; set; } = "";
        public string Token { get; set; } = "";
    }
}
