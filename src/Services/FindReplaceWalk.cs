using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Bul/değiştir için uzak ağaçta güvenli yürüyüş: bağlantılar izlenmez, değiştirici kipte
/// kök ve alt dizinler WalkGuard ile denetlenir.
/// </summary>
public static class FindReplaceWalk
{
    /// <summary>
    /// Yol bir bağlantı mı, ya da durumu belirlenemiyor mu? Ebeveyn listelenemezse true döner;
    /// ad listede yoksa `notFoundIsUnknown` döner.
    /// </summary>
    public static async Task<bool> IsLinkOrUnknownAsync(IRemoteClient c, string path,
        CancellationToken ct, bool notFoundIsUnknown = false)
    {
        // Cancellation is rethrown so a cancelled listing is never reported as an unknown path.
        try
        {
            var name = RemotePath.Name(path);
            // The only source for the link flag is the parent listing. Names match ordinally, so
            // case must agree exactly.
            foreach (var f in await c.ListAsync(RemotePath.Parent(path), ct).ConfigureAwait(false))
                if (string.Equals(f.Name, name, StringComparison.Ordinal)) return f.IsLink;
            // With the default false, a path missing from its parent listing counts as a known,
            // non-link entry.
            return notFoundIsUnknown;       // listede yok
        }
        catch (OperationCanceledException) { throw; }
        catch { return true; }              // ebeveyn okunamadı: belirsiz sayılır
    }

    /// <summary>
    /// Tek bir dosya üzerinde işlem yapılabilir mi? Ebeveyn bir kez listelenir:
    ///   - listede ve bağlantı ya da dizin değil → evet
    ///   - listede, fakat bağlantı ya da dizin → hayır
    ///   - listede yok → yalnız değiştirici olmayan kipte evet
    /// Ebeveyn okunamazsa her zaman reddedilir.
    /// </summary>
    public static async Task<bool> SingleFileAllowedAsync(IRemoteClient c, string path,
        bool destructive, CancellationToken ct)
    {
        // Cancellation is rethrown. Any other listing failure refuses the file in both modes.
        try
        {
            var name = RemotePath.Name(path);
            foreach (var f in await c.ListAsync(RemotePath.Parent(path), ct).ConfigureAwait(false))
                if (string.Equals(f.Name, name, StringComparison.Ordinal))
                    return !f.IsLink && !f.IsDirectory;
            // A read-only search may still try a file the listing does not show, but a destructive
            // run needs it confirmed as a plain file.
            return !destructive;            // listede yok
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>Arama (walk) hard-stops after this many directories. Central, not a magic number</summary>
    public const int MaxDirs = 3000;

    /// <summary>
    /// Yürüyüşün sonucu: maskeye uyan dosyalar, atlanan öğeler ve kök reddedildiyse nedeni.
    /// </summary>
    public sealed class WalkList
    {
        public List<string> Files { get; } = new();
        public string? RootRefused { get; set; }     // kök reddedildiyse nedeni; null = yürüyüş yapıldı
        public List<string> Skipped { get; } = new();   // atlanan dizinler ve bağlantılar, nedenleriyle
        public bool Truncated { get; set; }          // [MaxDirs] aşıldı, yürüyüş kesildi
    }

    /// <summary>
    /// Uzak bir ağaçtan maskeye uyan dosyaları toplar. Okunamayan dizinler ve bağlantılar
    /// Skipped listesine yazılır; [MaxDirs] aşılırsa Truncated işaretlenir.
    /// </summary>
    public static async Task<WalkList> ListAsync(IRemoteClient c, string dir, Regex mask,
        bool recursive, bool destructive, CancellationToken ct)
    {
        var r = new WalkList();
        // değiştirici kipte kök ve alt dizinler WalkGuard ile denetlenir
        var guard = destructive ? new WalkGuard(c) : null;
        if (guard != null)
        {
            var v = await guard.CheckRootAsync(dir, ct).ConfigureAwait(false);
            if (!v.Safe) { r.RootRefused = SessionSecretMask.MaskAll(v.Describe(dir)); return r; }
        }
        // aksi halde kök bağlantı ya da belirsizse girilmez
        else if (await IsLinkOrUnknownAsync(c, dir, ct).ConfigureAwait(false)
                 && RemotePath.Normalize(dir) != "/")  // kök dizin "/" her zaman kabul edilir
        { r.RootRefused = string.Format(L10n.T("{0}: başlangıç klasörü bağlantı ya da doğrulanamadı."), dir); return r; }
        // An explicit stack walks depth-first without recursion. Subfolders are pushed in listing
        // order, so the last one pushed is listed first.
        var stack = new Stack<string>();
        stack.Push(dir);
        int scanned = 0;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // The counter rises before each pop, so at most MaxDirs folders are listed. With 3000,
            // the 3001st pop stops the walk and keeps the files already found.
            if (++scanned > MaxDirs) { r.Truncated = true; break; }   // dizin sınırı
            var cur = stack.Pop();
            IReadOnlyList<RemoteEntry> entries;
            // A listing failure drops only this folder and its subtree. The walk goes on with the
            // rest of the stack.
            try { entries = await c.ListAsync(cur, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            { r.Skipped.Add($"{cur}: {SessionSecretMask.UserMessage(e)}"); continue; }
            foreach (var entry in entries)
            {
                // Names rejected by IsTraversalName never become paths, so they reach neither
                // Files nor the stack.
                if (RemotePath.IsTraversalName(entry.Name)) continue;
                var path = RemotePath.Combine(cur, entry.Name);
                // Links are never followed or matched. Only directory links in recursive mode are
                // reported, and file links are dropped silently.
                if (entry.IsLink)
                {
                    if (entry.IsDirectory && recursive)
                        r.Skipped.Add(string.Format(L10n.T("{0}: bağlantı, atlandı"), path));
                }
                else if (entry.IsDirectory)
                {
                    // Non-recursive mode and TooDeep paths leave subfolders out without a Skipped
                    // entry.
                    if (!recursive || RemotePath.TooDeep(path)) continue;
                    if (guard != null)
                    {
                        // alt dizin de girilmeden önce denetlenir
                        var v = await guard.CheckAsync(cur, entry, ct).ConfigureAwait(false);
                        if (!v.Safe)
                        { r.Skipped.Add(SessionSecretMask.MaskAll(v.Describe(path))); continue; }
                    }
                    // Pushed only after the guard, if any, has passed this subfolder.
                    stack.Push(path);
                }
                else if (mask.IsMatch(entry.Name))
                    r.Files.Add(path);
            }
        }
        return r;
    }
}
