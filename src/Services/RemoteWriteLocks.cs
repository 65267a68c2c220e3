using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Uzak yazma hedefi başına kritik bölge: aynı uzak hedefe aynı anda yalnızca bir
/// yazma yapılır.
/// </summary>
public static class RemoteWriteLocks
{
    // Şu an tutulan hedef anahtarları.
    private static readonly HashSet<string> Held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yarım kalan gönderimlerden geride kalan geçici dosyalar (site ve yol ile).
    /// </summary>
    private static readonly Dictionary<string, (Site Site, string Path)> Abandoned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bir anahtar serbest bırakıldığında tetiklenir.</summary>
    public static event Action? Released;

    /// <summary>İstemcinin bağlı olduğu siteye göre anahtar üretir; site bilinmiyorsa null.</summary>
    public static string KeyFor(IRemoteClient c, string remotePath)
    {
        // With no bound site there is no key, and UploadLockedAsync then uploads without locking.
        if (RemoteRead.Unwrap(c) is not ISiteBound bound) return null;
        return Key(bound.BoundSite, remotePath);
    }

    /// <summary>
    /// Anahtarı alana kadar bekler; karşı taraf bırakana kadar bekler. İptali destekler.
    /// </summary>
    public static async Task AcquireAsync(string key, CancellationToken ct)
    {
        // Released wakes every waiter. Each one retries, and the losers subscribe and wait again.
        while (!TryAcquire(key))
        {
            // RunContinuationsAsynchronously keeps a waiter from resuming inside Release's event
            // call.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action wake = () => tcs.TrySetResult();
            Released += wake;
            try
            {
                // Subscribing before this second try catches a release that lands between the
                // failed TryAcquire and the subscription. Without it, that release would go unseen
                // until the delay ran out.
                if (TryAcquire(key)) break;
                // The 500 ms delay is a fallback re-check and also ends the wait on cancellation.
                // The next line then throws.
                await Task.WhenAny(tcs.Task, Task.Delay(500, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
            finally { Released -= wake; }
        }
    }

    /// <summary>Yüklemeyi hedefin kilidi altında yapar; anahtar üretilemezse kilitsiz yükler.</summary>
    public static async Task UploadLockedAsync(this IRemoteClient c, string localPath, string remotePath,
        IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var key = KeyFor(c, remotePath);
        if (key is null) { await c.UploadAsync(localPath, remotePath, progress, ct).ConfigureAwait(false); return; }
        await AcquireAsync(key, ct).ConfigureAwait(false);
        try { await c.UploadAsync(localPath, remotePath, progress, ct).ConfigureAwait(false); }
        finally { Release(key); }
    }

    /// <summary>Geride kalan bir geçici dosyayı kaydeder.</summary>
    public static void MarkAbandoned(Site site, string tempPath)
    {
        lock (Abandoned) Abandoned[AbandonedKey(site, tempPath)] = (site, RemotePath.Normalize(tempPath));
    }
    public static void ForgetAbandoned(Site site, string tempPath)
    {
        lock (Abandoned) Abandoned.Remove(AbandonedKey(site, tempPath));
    }
    /// <summary>Bu site ve önekle başlayan, kilidi tutulmayan geride kalmış geçici dosyalar.</summary>
    public static List<string> AbandonedFor(Site site, string tempPrefix)
    {
        // The prefix is compared on the full account key, so site id, user, host and port must
        // match first. Entries whose target lock is still held are left out.
        var head = AbandonedKey(site, tempPrefix);
        lock (Abandoned)
            return Abandoned
                .Where(kv => kv.Key.StartsWith(head, StringComparison.Ordinal) && !IsHeld(Key(kv.Value.Site, kv.Value.Path)))
                .Select(kv => kv.Value.Path)
                .ToList();
    }
    private static string AbandonedKey(Site site, string path)
        => $"{site.Id:N}|{site.Username}|{(site.Host ?? "").Trim().ToLowerInvariant()}:{site.Port}|{RemotePath.Normalize(path)}";

    /// <summary>Sunucu, port ve eşdeğer yol anahtarı.</summary>
    public static string Key(Site site, string remotePath)
        => $"{(site.Host ?? "").Trim().ToLowerInvariant()}:{site.Port}|{MirrorPlan.EquivalentKey(RemotePath.Normalize(remotePath))}";

    /// <summary>Anahtarı beklemeden almayı dener.</summary>
    public static bool TryAcquire(string key)
    {
        lock (Held) return Held.Add(key);
    }

    /// <summary>Anahtar şu an tutuluyor mu?</summary>
    public static bool IsHeld(string key)
    {
        lock (Held) return Held.Contains(key);
    }

    /// <summary>Anahtarı bırakır ve bekleyenleri uyandırır.</summary>
    public static void Release(string key)
    {
        bool freed;
        lock (Held) freed = Held.Remove(key);
        // Only a real removal raises Released. A subscriber's exception is swallowed, so Release
        // never throws after the key is freed.
        if (freed) { try { Released?.Invoke(); } catch { } }
    }
}
