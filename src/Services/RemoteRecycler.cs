/*
 * Moves remote items into a server-side trash folder by renaming them into per-batch stamp
 * directories, and later lists, restores or deletes what is there, all through IRemoteClient calls
 * without transferring file content. Opening a batch goes through EnsureRootAsync, which validates
 * or creates the trash root and can apply a 0700 mode and an access-denying .htaccess once per
 * root and client. MoveAsync and RestoreAsync check ancestor chains with AncestorGuard and pass
 * the connection generation captured before those checks to ConnectionFence.WriteAsync for the
 * rename. They re-list afterwards or retry when the connection changes. Static, lock-guarded
 * collections let every instance in the process share recent batches and one-time warnings.
 * Cleanup walks stamps with WalkGuard and removes a directory only once all of its content is
 * gone.
 */
using System.IO;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Uzak sunucuda geri dönüşüm kutusu: silinenler çöp kökü altındaki damga klasörlerine gerçek yollarıyla,
/// sunucu içinde rename ile taşınır; geri yükleme de sunucunun kendi taşımasıdır (aktarım yok).
/// İlk kullanımda çöp klasörüne "tüm erişim reddedilir" .htaccess'i yazılır; saklama süresi geçmiş
/// damgalar temizlenebilir.
/// </summary>
public sealed class RemoteRecycler
{
    /// <summary>
    /// Client used for every listing, directory creation, rename, upload and delete; its hash code
    /// also forms part of the once-per-connection keys in Protected and ChmodWarned.
    /// </summary>
    private readonly IRemoteClient _c;
    /// <summary>
    /// Log sink; the constructor substitutes a no-op when none is given, so calls never need a null
    /// check.
    /// </summary>
    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// Time source used only for batch stamp names in BeginBatchAsync; SharedBatchAsync timestamps
    /// its cache with DateTime.UtcNow directly.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// When false, EnsureRootAsync skips both the 0700 chmod and the .htaccess upload.
    /// </summary>
    private readonly bool _writeHtaccess;
    /// <summary>
    /// Optional async callback awaited inside RestoreAsync with the destination path, once after
    /// the final listing check with stage "liste" and once just before the rename with stage
    /// "rnto"; it is copied into a local before each null check and call.
    /// </summary>
    internal static Func<string, string, Task>? TestHookBeforeRestoreRename;
    /// <summary>
    /// Single process-wide lock for SharedBatches, Protected and ChmodWarned, which are static and
    /// therefore touched by every instance.
    /// </summary>
    private static readonly object ShareLock = new();
    /// <summary>
    /// Maps serverKey|trashRoot to the last batch path and when it was recorded, with
    /// case-insensitive keys; entries are only overwritten here, never removed.
    /// </summary>
    private static readonly Dictionary<string, (string Batch, DateTime At)> SharedBatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>.htaccess kökte en fazla bir kez (aynı bağlantının tüm recycler'ları paylaşır).</summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Root|client-hash keys for which the chmod failure warning has already been logged; a
    /// successful Add marks the first failure.
    /// </summary>
    private static readonly HashSet<string> ChmodWarned = new(StringComparer.Ordinal);

    /// <summary>
    /// Supplies TrashRoot, SiteRoot and RetentionDays; it has only a getter, so it stays fixed for
    /// the instance's lifetime.
    /// </summary>
    public RecycleConfig Config { get; }

    /// <summary>
    /// Only defaults are applied here; nothing touches the server until a method is called.
    /// </summary>
    public RemoteRecycler(IRemoteClient client, RecycleConfig config, Action<LogLevel, string>? log = null,
                          bool writeHtaccess = true, Func<DateTime>? clock = null)
    {
        _c = client; Config = config; _log = log ?? ((_, _) => { });
        _writeHtaccess = writeHtaccess; _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Builds the config from the site and writes .htaccess only for protocols whose enum value is
    /// at or below Protocol.Sftp; the clock defaults to UTC now.
    /// </summary>
    public static RemoteRecycler For(IRemoteClient client, Site site, Action<LogLevel, string>? log = null) =>
        new(client, RecycleConfig.For(site), log, writeHtaccess: site.Protocol <= Protocol.Sftp);

    /// <summary>
    /// Every trash containment check compares against this path; RootExistsSafeAsync rejects the
    /// value "/".
    /// </summary>
    private string Root => Config.TrashRoot;
    /// <summary>
    /// A new ancestor guard bounded by the site root, created for each move attempt and each
    /// restored node.
    /// </summary>
    private AncestorGuard NewAnc() => new(_c, new[] { Config.SiteRoot }, L);
    /// <summary>
    /// Full directory listing through RemoteClientChain; it is also handed to the guards as their
    /// listing function, so checks and operations see the same view.
    /// </summary>
    private Task<IReadOnlyList<RemoteEntry>> L(string path, CancellationToken ct) => RemoteClientChain.ListAllAsync(_c, path, ct);

    /// <summary>
    /// Aynı sunucuya kısa süre içinde gelen silmeler TEK damgalı çöp partisini paylaşır (window süresi):
    /// ardışık aktarımlarda her aktarım yeni damga yaratmasın. Paylaşımda partinin HÂLÂ orada olduğu
    /// doğrulanır; yoksa yeni parti açılır.
    /// </summary>
    public async Task<string> SharedBatchAsync(string serverKey, TimeSpan window, CancellationToken ct)
    {
        // Including the trash root in the key means two recyclers for one server but different
        // roots never share a batch; e.g. key "srv1|/trash".
        string key = serverKey + "|" + Root;
        string? cached = null;
        // The lock covers only the dictionary access; the network verification below runs outside
        // it.
        lock (ShareLock)
            if (SharedBatches.TryGetValue(key, out var e) && DateTime.UtcNow - e.At < window)
                cached = e.Batch;
        // A cached batch is trusted only if the root is still safe and a real, non-link directory
        // with the batch's name is listed directly under it; otherwise, e.g. after the trash was
        // emptied, a new batch is opened.
        if (cached != null && await RootExistsSafeAsync(ct).ConfigureAwait(false)
            && (await L(Root, ct).ConfigureAwait(false)).Any(e => e.IsDirectory && !e.IsLink && e.Name == RemotePath.Name(cached)))
            return cached;
        // Recording the fresh batch restarts its window from now.
        string batch = await BeginBatchAsync(ct).ConfigureAwait(false);
        lock (ShareLock) SharedBatches[key] = (batch, DateTime.UtcNow);
        return batch;
    }

    /// <summary>
    /// Çöp kökü var mı — varsa bağlantı ya da dosya olmadığı ve zincirinin güvenli olduğu denetlenir
    /// (değilse net hata). Yoksa false (çağıran oluşturur; listeleme boş döner).
    /// </summary>
    private async Task<bool> RootExistsSafeAsync(CancellationToken ct)
    {
        // Refusing "/" keeps RemotePath.Parent(Root) meaningful and stops the whole server from
        // being used as trash.
        if (Root == "/") throw new RecycleException(L10n.T("Çöp klasörü kök (/) olamaz."));
        IReadOnlyList<RemoteEntry> parent;
        // The root is looked up in its parent's listing rather than probed directly, so its link
        // and file flags are visible; listing errors other than cancellation become
        // RecycleException with the message masked.
        try { parent = await L(RemotePath.Parent(Root), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new RecycleException(L10n.T("Çöp klasörünün üstü listelenemedi: ") + SessionSecretMask.MaskAll(ex.Message), ex); }
        // The name match is ordinal (case-sensitive), unlike the case-insensitive comparers used
        // for batch names and cache keys.
        var self = parent.FirstOrDefault(x => string.Equals(x.Name, RemotePath.Name(Root), StringComparison.Ordinal));
        // A missing root is not an error: EnsureRootAsync creates it, while listing and cleaning
        // treat the trash as empty.
        if (self == null) return false;
        if (self.IsLink || !self.IsDirectory) throw new RecycleException(string.Format(L10n.T("Çöp klasörü ({0}) bir bağlantı ya da dosya; güvenlik için kullanılmadı."), Root));
        // WalkGuard then validates the root itself; an unsafe result throws with the guard's own
        // description.
        var guard = new WalkGuard(_c, L);
        var rootCheck = await guard.CheckRootAsync(Root, ct).ConfigureAwait(false);
        if (!rootCheck.Safe) throw new RecycleException(rootCheck.Describe(Root));
        return true;
    }

    /// <summary>
    /// Makes the trash root exist and pass the safety checks, then applies protection if enabled.
    /// BeginBatchAsync calls it, so every new batch passes through here.
    /// </summary>
    private async Task EnsureRootAsync(CancellationToken ct)
    {
        if (!await RootExistsSafeAsync(ct).ConfigureAwait(false))
        {
            // Creation failures are wrapped in RecycleException naming the root; the re-check
            // afterwards rejects a root that is still not listed or turns out to be a link or
            // file.
            try { await _c.CreateDirectoryAsync(Root, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new RecycleException(string.Format(L10n.T("Çöp klasörü oluşturulamadı ({0}): {1}"), Root, SessionSecretMask.MaskAll(ex.Message)), ex); }
            // Oluşturulan kök yeniden doğrulanır: güvenlik denetimi geçmeyen kök kullanılmaz
            if (!await RootExistsSafeAsync(ct).ConfigureAwait(false))
                throw new RecycleException(string.Format(L10n.T("Çöp klasörü oluşturulduktan sonra görülemedi: {0}"), Root));
        }
        // Convert.ToInt32("700", 8) is 448, the owner-only rwx mode. A chmod failure does not stop
        // the operation; it is only logged, at most once per root and client hash.
        if (_writeHtaccess)
        {
            // 0700: web'den gidilemez + listelenemez; başarısızlık uyarısı bağlantı başına bir kez
            try { await _c.ChmodAsync(Root, Convert.ToInt32("700", 8), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                bool firstChmod;
                // Add returns false for a repeated key, so later failures on the same root and
                // client stay silent.
                lock (ShareLock) firstChmod = ChmodWarned.Add(Root + "|" + _c.GetHashCode());
                if (firstChmod)
                    _log(LogLevel.Warn, string.Format(L10n.T("Çöp klasörünün izni 0700 yapılamadı ({0}); web'den okunmadığını denetleyin: {1}"), Root, SessionSecretMask.MaskAll(ex.Message)));
            }
            // .htaccess: yalnız bu bağlantının bu kökte ilk kullanımında
            bool firstHt;
            // The key is added before ProtectAsync runs and is not removed if the upload fails, so
            // this process does not attempt the .htaccess again for that root and client.
            lock (ShareLock) firstHt = Protected.Add(Root + "|" + _c.GetHashCode());
            if (firstHt)
                await ProtectAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the .htaccess text to a local temp file and uploads it into the trash root only when
    /// no .htaccess exists there. Any failure except cancellation is logged as a warning rather
    /// than thrown, so trash use continues. The temp file is deleted in finally, with delete errors
    /// ignored.
    /// </summary>
    private async Task ProtectAsync(CancellationToken ct)
    {
        // The temp file comes from AppPaths with a fixed prefix; the finally below removes it on
        // success, failure and cancellation alike.
        string tmp = AppPaths.NewTempFile("obnotra-htaccess-");
        try
        {
            // LF satır sonları, BOM yok
            await File.WriteAllTextAsync(tmp,
                "# obnoTra uzak geri dönüşüm kutusu: silinen dosyalar web'den açılmaz\n" +
                "Require all denied\n" +
                "<IfModule !mod_authz_core.c>\n" +
                "Deny from all\n" +
                "</IfModule>\n", ct).ConfigureAwait(false);
            // An .htaccess already in the root is never replaced.
            if (!await _c.FileExistsAsync(Root + "/.htaccess", ct).ConfigureAwait(false))
                await _c.UploadAsync(tmp, Root + "/.htaccess", null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log(LogLevel.Warn, L10n.T("Çöp klasörüne .htaccess yazılamadı (web'den okunmadığını denetleyin): ") + SessionSecretMask.MaskAll(ex.Message));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // ---------------- geri dönüşüme taşıma / parti ----------------

    /// <summary>Silme partisi için çöp kökü altında yeni damga klasörü açar (çakışmada "-n" eki).</summary>
    public async Task<string> BeginBatchAsync(CancellationToken ct)
    {
        // The root must exist and be safe before it is listed; EnsureRootAsync throws otherwise.
        await EnsureRootAsync(ct).ConfigureAwait(false);
        IReadOnlyList<RemoteEntry> existing;
        try { existing = await L(Root, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new RecycleException(L10n.T("Çöp klasörü listelenemedi: ") + SessionSecretMask.MaskAll(ex.Message), ex); }
        // Names are compared case-insensitively, so a stamp differing only in case from an
        // existing entry counts as taken.
        var names = existing.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If stamp S is taken, the suffixes -1, -2 … -999 are tried, each on a freshly computed
        // stamp from _clock. Example: with S and S-1 present and the clock unchanged, the result
        // is S-2.
        string stamp = RecycleBin.NewStamp(_clock());
        for (int n = 1; names.Contains(stamp) && n < 1000; n++)
            stamp = RecycleBin.NewStamp(_clock()) + "-" + n;
        // If the name is still taken after -999, the method fails instead of reusing an existing
        // folder.
        if (names.Contains(stamp))
            throw new RecycleException(L10n.T("Çöpte boş damga adı bulunamadı."));
        string path = RemotePath.Combine(Root, stamp);
        // Creation errors other than cancellation become RecycleException; the returned full path
        // is what MoveAsync receives as batchPath.
        try { await _c.CreateDirectoryAsync(path, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new RecycleException(L10n.T("Çöpte damga klasörü açılamadı: ") + SessionSecretMask.MaskAll(ex.Message), ex); }
        return path;
    }

    /// <summary>
    /// Tek öğeyi partiye taşır (rename). Hedefte eşdeğer ad varsa yeni bir partiyle yeniden dener.
    /// <paramref name="stillValid"/> verilirse rename'den hemen önce çağrılır: false iptal, null belirsiz
    /// (taşınmaz). <paramref name="asOriginal"/> verilirse çöp içindeki yol bu orijinal yola göre kurulur.
    /// </summary>
    public async Task<RecycleOutcome> MoveAsync(string batchPath, string path, CancellationToken ct,
                                                Func<bool?>? stillValid = null, string? asOriginal = null)
    {
        // The normalized path is used for every check, listing and the rename; the three early
        // refusals below return failed outcomes without touching the server.
        string p = RemotePath.Normalize(path);
        if (p == "/") return new RecycleOutcome(p, false, null, L10n.T("Kök klasör çöpe taşınamaz."));
        if (RecycleBin.IsInTrash(Root, p))
            return new RecycleOutcome(p, false, null, L10n.T("Öğe zaten çöp klasörünün içinde; 'Çöpü boşalt' kullanın."));
        // Çöpün kendisi veya içeren üst: rename klasörü kendi içine taşırdı
        if (RecycleBin.ContainsTrash(Root, p))
            return new RecycleOutcome(p, false, null, L10n.T("Bu klasör çöp klasörünü içeriyor; kendi içine taşınamaz."));
        // The item's path relative to the site root is rebuilt under the batch; asOriginal files
        // an item under a given original path instead of where it currently is. Example: batch
        // /trash/S and a relative path a/b.txt give dest /trash/S/a/b.txt.
        string rel = RecycleBin.RelFor(Config.SiteRoot, asOriginal == null ? p : RemotePath.Normalize(asOriginal));
        string dest = RemotePath.Combine(batchPath, rel);
        try
        {
            var destParent = RemotePath.Parent(dest);
            var destName = RemotePath.Name(dest);
            // Up to three passes (attempt 0–2): each pass captures the connection generation,
            // redoes all checks and starts over if the generation moved before the rename.
            for (int attempt = 0; ; attempt++)
            {
                // Captured before any check; comparing it later tells whether the checks ran on
                // the connection the rename would use.
                long gen = await ConnectionFence.ReadyAsync(_c, ct).ConfigureAwait(false);
                var anc = NewAnc();
                // The source's parent chain must be safe; an unsafe result returns a failed
                // outcome with the guard's Transient flag as the fifth argument.
                var parentCheck = await anc.CheckParentAsync(p, ct).ConfigureAwait(false);
                if (!parentCheck.Safe)
                    return new RecycleOutcome(p, false, null, parentCheck.Describe(RemotePath.Parent(p)), parentCheck.Transient);
                // The destination parent is checked before and, when it has to be created, again
                // after creation, so a directory that turns out unsafe once created is not used.
                var destDirCheck = await anc.CheckDirAsync(destParent, ct).ConfigureAwait(false);
                if (!destDirCheck.Safe)
                    return new RecycleOutcome(p, false, null, destDirCheck.Describe(destParent), destDirCheck.Transient);
                // The batch folder already exists from BeginBatchAsync; only deeper parents are
                // created.
                if (!string.Equals(destParent, batchPath, StringComparison.Ordinal))
                {
                    await _c.CreateDirectoryAsync(destParent, ct).ConfigureAwait(false);
                    destDirCheck = await anc.CheckDirAsync(destParent, ct).ConfigureAwait(false);
                    if (!destDirCheck.Safe)
                        return new RecycleOutcome(p, false, null, destDirCheck.Describe(destParent), destDirCheck.Transient);
                }
                // The MirrorPlan.Equivalent comparer decides collisions, so names it treats as
                // equal block the move, not just exact matches.
                if ((await L(destParent, ct).ConfigureAwait(false)).Select(e => e.Name).ToHashSet(MirrorPlan.Equivalent).Contains(destName))
                {
                    // Hedefte eşdeğer ad var: yeni damga partisiyle yeniden dene
                    string newStamp = await BeginBatchAsync(ct).ConfigureAwait(false);
                    // Starts over in a fresh batch, keeping stillValid and asOriginal; a failure
                    // to open that batch lands in the outer catch as a retryable outcome.
                    return await MoveAsync(newStamp, p, ct, stillValid, asOriginal).ConfigureAwait(false);
                }
                // If the generation changed during the checks, they may describe another
                // connection, so the loop runs again; on the third pass it gives up with a
                // transient failure.
                if (ConnectionFence.Generation(_c) != gen)
                {
                    // Bağlantı doğrulama bitmeden yenilendi: denetimler yeniden yapılır
                    if (attempt >= 2)
                        return new RecycleOutcome(p, false, null, L10n.T("Bağlantı doğrulama sırasında sürekli yenilendi; taşınmadı."), true);
                    continue;
                }
                // stillValid is consulted as late as possible, right before the rename, and a
                // missing delegate counts as valid: false gives a cancelled outcome, null an
                // undetermined one, and neither moves anything.
                bool? still = stillValid == null ? true : stillValid();
                if (still == false) return new RecycleOutcome(p, false, null, L10n.T("Taşımadan hemen önce iptal edildi (yerelde yeni değişiklik)."), Cancelled: true);
                if (still == null)
                    return new RecycleOutcome(p, false, null, L10n.T("Taşımadan hemen önce yerel durum doğrulanamadı; taşınmadı."), true);
                try
                {
                    // The rename goes through ConnectionFence with the captured generation;
                    // ConnectionChangedException leads to another pass while attempts remain.
                    await ConnectionFence.WriteAsync(_c, gen, (c, ct2) => c.RenameAsync(p, dest, ct2), ct).ConfigureAwait(false);
                    // The loop is left only after a successful rename; every other path returns or
                    // continues.
                    break;
                }
                catch (ConnectionChangedException)
                {
                    if (attempt < 2) continue;
                    return new RecycleOutcome(p, false, null, L10n.T("Bağlantı doğrulama sırasında sürekli yenilendi; taşınmadı."), true);
                }
            }
            // Taşımanın sonucu listelemeyle doğrulanır: hedef çöpte görünmeli, kaynak yerinden kalkmış olmalı
            var destListing = await L(destParent, ct).ConfigureAwait(false);
            // After the rename, dest must be listed under its parent by exact ordinal name, or the
            // move is reported as unverified.
            if (!destListing.Any(e => string.Equals(e.Name, destName, StringComparison.Ordinal)))
                return new RecycleOutcome(p, false, null, L10n.T("Taşıma doğrulanamadı (çöpte görünmüyor)."));
            // If the source is still listed, the outcome carries dest but Moved stays false, so
            // callers do not treat the item as gone.
            if ((await L(RemotePath.Parent(p), ct).ConfigureAwait(false)).Any(e => string.Equals(e.Name, RemotePath.Name(p), StringComparison.Ordinal)))
                return new RecycleOutcome(p, false, dest, L10n.T("Kaynak hâlâ yerinde (sunucu kopyalamış olabilir); silinmedi."));
            _log(LogLevel.Info, string.Format(L10n.T("Çöpe taşındı: {0} → {1}"), p, dest));
            return new RecycleOutcome(p, true, dest);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log(LogLevel.Warn, string.Format(L10n.T("Çöpe taşınamadı ({0}): {1}"), p, SessionSecretMask.MaskAll(ex.Message)));
            // Any other exception, including guard or listing failures, is logged and returned as
            // a retryable failure with the message masked; only cancellation propagates.
            return new RecycleOutcome(p, false, null, SessionSecretMask.MaskAll(ex.Message), Retryable: true);
        }
    }

    /// <summary>Ardışık taşıma; her öğe ayrı raporlanır.</summary>
    public async Task<IReadOnlyList<RecycleOutcome>> RecycleAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // Paths are materialized once so the error path can report each one. One batch serves the
        // whole call; if opening it throws RecycleException, every path gets the same failed
        // outcome, while other exceptions propagate.
        var list = paths.ToList();
        string batch;
        try { batch = await BeginBatchAsync(ct).ConfigureAwait(false); }
        catch (RecycleException ex) { return list.Select(p => new RecycleOutcome(RemotePath.Normalize(p), false, null, SessionSecretMask.MaskAll(ex.Message))).ToList(); }
        var res = new List<RecycleOutcome>();
        // Moves run one after another in input order, and the result list keeps that order.
        foreach (var p in list) res.Add(await MoveAsync(batch, p, ct).ConfigureAwait(false));
        return res;
    }

    // ---------------- çöpten geri yükle / listele / temizle ----------------

    /// <summary>
    /// Çöp klasörünün içeriğini (damga/yol) listeler; en fazla <paramref name="max"/> girdi. Güvenlik
    /// denetiminden geçmeyen damgalar atlanır; geçmeyen alt klasörler içine girilmeden tek girdi olarak gösterilir.
    /// </summary>
    public async Task<IReadOnlyList<TrashEntry>> ListAsync(CancellationToken ct, int max = 20000)
    {
        // The nested walker fills this list through its closure; max caps the total number of
        // entries.
        var res = new List<TrashEntry>();
        // With no trash root the result is empty and nothing is created.
        if (!await RootExistsSafeAsync(ct).ConfigureAwait(false)) return res;
        var guard = new WalkGuard(_c, L);
        var stamps = await L(Root, ct).ConfigureAwait(false);
        // Only real directories with valid stamp names count; they are visited in descending
        // ordinal name order, so when the cap is hit it is the lexically smallest stamps that are
        // left out.
        foreach (var st in stamps.Where(e => e.IsDirectory && !e.IsLink && RecycleBin.ValidStamp(e.Name))
                                  .OrderByDescending(e => e.Name, StringComparer.Ordinal))
        {
            // Stamps that fail the guard are skipped entirely, not listed.
            var chk = await guard.CheckAsync(Root, st, ct).ConfigureAwait(false);
            if (!chk.Safe) continue;
            await WalkAsync(RemotePath.Combine(Root, st.Name), "", st.Name);
            if (res.Count >= max) break;
        }
        return res;

        // Depth-first walk in which rel is the path inside the stamp, empty at the stamp itself.
        async Task WalkAsync(string dir, string rel, string stamp)
        {
            // Stops at the cap or when RemotePath.TooDeep flags the path.
            if (res.Count >= max || RemotePath.TooDeep(dir)) return;
            var children = await L(dir, ct).ConfigureAwait(false);
            // An empty subdirectory is reported as a directory entry with size 0 so it can still
            // be restored; an empty stamp yields nothing because rel is empty there.
            if (children.Count == 0 && rel.Length > 0)
                res.Add(new TrashEntry(stamp, rel, dir, RecycleBin.OriginalFor(Config.SiteRoot, rel), true, 0, null));
            foreach (var e in children)
            {
                // Dot entries and names rejected by RemotePath.IsUnsafeName are not reported at
                // all.
                if (e.Name is "." or "..") continue;
                if (RemotePath.IsUnsafeName(e.Name)) continue;
                string child = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                string full = RemotePath.Combine(dir, e.Name);
                bool descend = false;
                // Only real directories that pass the guard are entered; links, files and unsafe
                // directories become single entries carrying their listed size and time.
                if (e.IsDirectory && !e.IsLink)
                    descend = (await guard.CheckAsync(dir, e, ct).ConfigureAwait(false)).Safe;
                if (descend)
                    await WalkAsync(full, child, stamp);
                else
                    res.Add(new TrashEntry(stamp, child, full, RecycleBin.OriginalFor(Config.SiteRoot, child), e.IsDirectory, e.Size, e.Modified));
                // Checked after each child, so both recursion and the sibling loop stop as soon as
                // the cap is reached.
                if (res.Count >= max) return;
            }
        }
    }

    /// <summary>
    /// Çöpten geri al: damga/yol öğesini site kökü altındaki orijinal yerine taşır (rename). Hedef doluysa
    /// <paramref name="rule"/> uygulanır: Skip atlar, Rename "~geri" ekli boş bir ad seçer, Replace mevcut öğeyi
    /// önce çöpe taşır; iki taraf da klasörse içerik birleştirilir. Site kökü dışındaki öğeler yalnız
    /// <paramref name="allowOutsideRoot"/> ile geri yüklenir.
    /// </summary>
    public async Task<TrashRestoreResult> RestoreAsync(string trashPath, RestoreConflict rule, CancellationToken ct, bool allowOutsideRoot = false)
    {
        // Counters and messages build up in r across every restored node; the method itself throws
        // only on cancellation.
        var r = new TrashRestoreResult();
        string tp = RemotePath.Normalize(trashPath);
        // Only paths strictly inside the trash root are accepted; the root itself is refused,
        // compared case-insensitively.
        if (!RecycleBin.IsInTrash(Root, tp) || string.Equals(tp, Root, StringComparison.OrdinalIgnoreCase))
        { r.Failed++; r.Errors.Add(L10n.T("Yol çöpün içinde değil.")); return r; }
        if (!await RootExistsSafeAsync(ct).ConfigureAwait(false)) { r.Failed++; r.Errors.Add(L10n.T("Çöp klasörü yok.")); return r; }
        // Splits the part after Root/ into the stamp and the path inside it. Example: Root /trash
        // and tp /trash/S/a/b.txt give rest S/a/b.txt, stamp S and rel a/b.txt; tp /trash/S gives
        // stamp S and an empty rel, meaning the whole batch.
        string rest = tp.Substring(Root.Length + 1), rel;
        string stamp; { int c = rest.IndexOf('/'); stamp = c < 0 ? rest : rest[..c]; rel = c < 0 ? "" : rest[(c + 1)..]; }
        if (!RecycleBin.ValidStamp(stamp)) { r.Failed++; r.Errors.Add(L10n.T("Tanınmayan çöp klasörü: ") + stamp); return r; }
        // Shared by every Replace conflict in this call, so all displaced items land in one batch.
        string? replaceBatch = null;   // rule Replace: etkilenen öğeler bu partiye gider (ilk taşımada açılır)
        var guard = new WalkGuard(_c, L);
        try
        {
            // An exception escaping the node walk is counted as one failure with its message
            // masked.
            await RestoreNodeAsync(tp, rel, null);
            // eski damga klasörü artık boşsa kaldır (en derine):
            string cur = RemotePath.Parent(tp);
            // Climbs from tp's parent, removing directories that became empty, and stops at the
            // first one that cannot be removed or at the root. For a whole-stamp restore the
            // parent is Root, so this loop does nothing and the stamp itself is tried on the next
            // line.
            while (RecycleBin.IsInTrash(Root, cur) && !string.Equals(cur, Root, StringComparison.OrdinalIgnoreCase))
            {
                if (!await TryRemoveEmptyAsync(cur, ct).ConfigureAwait(false)) break;   // boş değil: dur
                cur = RemotePath.Parent(cur);
            }
            if (rel.Length == 0) await TryRemoveEmptyAsync(tp, ct).ConfigureAwait(false);   // tüm damga geri alındıysa damgası da
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { r.Failed++; r.Errors.Add(SessionSecretMask.MaskAll(ex.Message)); }
        return r;

        // Restores one trash node. srcEntry is its listing entry when a parent walk already has
        // it, and relPath, its path inside the stamp, determines the destination.
        async Task RestoreNodeAsync(string src, string relPath, RemoteEntry? srcEntry)
        {
            IReadOnlyList<RemoteEntry> all;
            // An empty relPath means the stamp folder itself: each child is restored as its own
            // top-level item.
            if (relPath.Length == 0)
            {
                all = await L(src, ct).ConfigureAwait(false);
                foreach (var e in all)
                {
                    if (e.Name is "." or "..") continue;
                    if (RemotePath.IsUnsafeName(e.Name)) continue;
                    await RestoreNodeAsync(RemotePath.Combine(src, e.Name), e.Name, e);
                }
                return;
            }
            // RecycleBin.SafeRel must accept the relative path before it is turned into a
            // destination.
            if (!RecycleBin.SafeRel(relPath)) { r.Failed++; r.Errors.Add(L10n.T("Güvensiz yol atlandı: ") + relPath); return; }
            // Items under the ~kok-disi prefix map outside the site root, so they need
            // allowOutsideRoot; without it they are skipped, with a message showing their original
            // location.
            if (relPath == "~kok-disi" || relPath.StartsWith("~kok-disi/", StringComparison.Ordinal))
            {
                // Site kökü dışına yazar: yalnız açık onayla (allowOutsideRoot)
                if (!allowOutsideRoot)
                {
                    r.Skipped++;
                    r.Errors.Add(L10n.T("Site kökü dışına geri yükleme onay ister, atlandı: ")
                                 + RecycleBin.OriginalFor(Config.SiteRoot, relPath == "~kok-disi" ? relPath + "/" : relPath));
                    return;
                }
                // The ~kok-disi folder itself is not restored as one item: each child is restored
                // with the prefix kept in relPath, then the folder is removed if it became empty.
                if (relPath == "~kok-disi")
                {
                    all = await L(src, ct).ConfigureAwait(false);
                    foreach (var e in all)
                    {
                        if (e.Name is "." or "..") continue;
                        if (RemotePath.IsUnsafeName(e.Name)) continue;
                        await RestoreNodeAsync(RemotePath.Combine(src, e.Name), relPath + "/" + e.Name, e);
                    }
                    await TryRemoveEmptyAsync(src, ct).ConfigureAwait(false);
                    return;
                }
            }
            // The destination is derived from the site root and relPath; a result inside the trash
            // is refused, so a restore never writes back into the trash.
            string dst = RecycleBin.OriginalFor(Config.SiteRoot, relPath);
            if (RecycleBin.IsInTrash(Root, dst))
            { r.Failed++; r.Errors.Add(L10n.T("Hedef çöpün içinde: ") + dst); return; }
            string destParent = RemotePath.Parent(dst);
            // Kaynağın üst zinciri ve hedef üst dizin, oluşturmadan önce ve sonra denetlenir
            var destAnc = NewAnc();
            // Checks run in order: the source's parent chain, the destination parent, and the
            // destination parent again after it has been created.
            var srcCheck = await destAnc.CheckParentAsync(src, ct).ConfigureAwait(false);
            if (!srcCheck.Safe) { r.Failed++; r.Errors.Add(srcCheck.Describe(RemotePath.Parent(src))); return; }
            var destDirCheck = await destAnc.CheckDirAsync(destParent, ct).ConfigureAwait(false);
            if (!destDirCheck.Safe) { r.Failed++; r.Errors.Add(destDirCheck.Describe(destParent)); return; }
            try
            {
                // "/" is not created; any other parent is created before use, and a creation error
                // fails this item.
                if (destParent != "/")
                    await _c.CreateDirectoryAsync(destParent, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r.Failed++; r.Errors.Add(dst + ": " + SessionSecretMask.MaskAll(ex.Message)); return; }
            destDirCheck = await destAnc.CheckDirAsync(destParent, ct).ConfigureAwait(false);
            if (!destDirCheck.Safe) { r.Failed++; r.Errors.Add(destDirCheck.Describe(destParent)); return; }
            // Conflicts are detected with MirrorPlan.Equivalent, the same comparer MoveAsync uses.
            var existing = (await L(destParent, ct).ConfigureAwait(false))
                .FirstOrDefault(e => MirrorPlan.Equivalent.Equals(e.Name, RemotePath.Name(dst)));
            // For the requested path itself no walk entry exists, so it is found in its parent's
            // listing by exact ordinal name; if absent, the item fails.
            if (srcEntry == null)
                srcEntry = (await L(RemotePath.Parent(src), ct).ConfigureAwait(false))
                    .FirstOrDefault(e => string.Equals(e.Name, RemotePath.Name(src), StringComparison.Ordinal));
            if (srcEntry == null) { r.Failed++; r.Errors.Add(L10n.T("Çöpte bulunamadı: ") + src); return; }
            // Links count as files here even when listed as directories.
            bool srcIsDir = srcEntry.IsDirectory && !srcEntry.IsLink;
            // Directory onto directory merges whatever the rule: each child is restored
            // recursively, the rule applies to each child's own conflict, and the emptied source
            // is removed.
            if (existing != null && srcIsDir && existing.IsDirectory && !existing.IsLink)
            {
                // iki taraf da klasör: içerik tek tek birleştirilir
                var chk = await guard.CheckAsync(RemotePath.Parent(src), srcEntry, ct).ConfigureAwait(false);
                // An unsafe source directory is counted as skipped without a message.
                if (!chk.Safe) { r.Skipped++; return; }
                all = await L(src, ct).ConfigureAwait(false);
                foreach (var e in all)
                {
                    if (e.Name is "." or "..") continue;
                    if (RemotePath.IsUnsafeName(e.Name)) continue;
                    await RestoreNodeAsync(RemotePath.Combine(src, e.Name), relPath + "/" + e.Name, e);
                }
                await TryRemoveEmptyAsync(src, ct).ConfigureAwait(false);
                return;
            }
            if (existing != null)
            {
                // rule settles the conflicts that are not directory merges.
                switch (rule)
                {
                    case RestoreConflict.Skip:
                        r.Skipped++;
                        return;
                    // Rename example: with a.txt taken, a.txt~geri is tried, then a.txt~geri-2 and
                    // so on up to a.txt~geri-999; if all are taken the item fails. Renamed is
                    // counted when the alternate name is chosen.
                    case RestoreConflict.Rename:
                    {
                        var li = await L(destParent, ct).ConfigureAwait(false);
                        var siblingNames = li.Select(e => e.Name).ToHashSet(MirrorPlan.Equivalent);
                        string kept = RemotePath.Name(dst), alt = kept + "~geri";
                        for (int n = 2; siblingNames.Contains(alt) && n < 1000; n++) alt = kept + "~geri-" + n;
                        if (siblingNames.Contains(alt))
                        {
                            r.Failed++;
                            r.Errors.Add(string.Format(L10n.T("{0}: boş yeni ad bulunamadı (~geri … ~geri-999 dolu), geri yüklenmedi"), dst));
                            return;
                        }
                        dst = RemotePath.Combine(destParent, alt);
                        r.Renamed++;
                        break;
                    }
                    // Replace moves the existing item into replaceBatch first, opening that batch
                    // on first need; if the move fails, restoring this item is skipped and the
                    // move's error is reported.
                    case RestoreConflict.Replace:
                    {
                        // hedefteki mevcut öğe önce damgalı çöpe taşınır
                        if (replaceBatch == null) replaceBatch = await BeginBatchAsync(ct).ConfigureAwait(false);
                        var moveResult = await MoveAsync(replaceBatch,
                            RemotePath.Combine(destParent, existing.Name), ct, null).ConfigureAwait(false);
                        if (!moveResult.Moved)
                        { r.Skipped++;
                          r.Errors.Add(string.Format(L10n.T("{0}: mevcut öğe çöpe taşınamadı, geri yükleme atlandı ({1})"), dst, moveResult.Error)); return; }
                        r.Replaced++;
                        break;
                    }
                }
            }
            // Captured before the final checks; the rename is sent only under this generation.
            long gen = await ConnectionFence.ReadyAsync(_c, ct).ConfigureAwait(false);
            // Rename'in hemen öncesinde hedefin yokluğu yeniden denetlenir
            IReadOnlyList<RemoteEntry> still;
            // The destination's absence is checked again right before the rename, since time has
            // passed since the conflict check; a listing failure aborts this item.
            try { still = await L(destParent, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                r.Failed++; r.Errors.Add(string.Format(L10n.T("{0}: hedefin yokluğu doğrulanamadı, geri yüklenmedi ({1})"), dst, SessionSecretMask.MaskAll(ex.Message)));
                return;
            }
            // If an equivalent name is present at this point, the item fails instead of
            // overwriting it.
            if (still.Any(e => MirrorPlan.Equivalent.Equals(e.Name, RemotePath.Name(dst))))
            { r.Failed++; r.Errors.Add(string.Format(L10n.T("{0}: hedef dolu (eşdeğer ad), geri yüklenmedi"), dst)); return; }
            // Test hook at stage "liste", after the listing check.
            var hookTrash = TestHookBeforeRestoreRename;
            if (hookTrash != null) await hookTrash("liste", dst).ConfigureAwait(false);
            // For files, FileExistsAsync also checks dst; a true result or an error aborts the
            // item.
            if (!srcIsDir)
            {
                bool rnExists;
                try { rnExists = await _c.FileExistsAsync(dst, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    r.Failed++; r.Errors.Add(string.Format(L10n.T("{0}: hedefin yokluğu doğrulanamadı, geri yüklenmedi ({1})"), dst, SessionSecretMask.MaskAll(ex.Message)));
                    return;
                }
                if (rnExists)
                { r.Failed++; r.Errors.Add(string.Format(L10n.T("{0}: hedef dolu (eşdeğer ad), geri yüklenmedi"), dst)); return; }
            }
            var hookTrash2 = TestHookBeforeRestoreRename;
            if (hookTrash2 != null) await hookTrash2("rnto", dst).ConfigureAwait(false);
            // If the generation changed since gen was captured, ConnectionChangedException is
            // thrown locally and counted as a failure without sending the rename; the rename
            // itself also passes gen to ConnectionFence.WriteAsync.
            try
            {
                // Son denetimden sonra bağlantı yenilendiyse komut gönderilmez
                if (ConnectionFence.Generation(_c) != gen)
                    throw new ConnectionChangedException(L10n.T("Bağlantı son denetimden sonra yenilendi; işlem gönderilmedi, yeniden denetlenecek."));
                await ConnectionFence.WriteAsync(_c, gen, (c, t) => c.RenameAsync(src, dst, t), ct).ConfigureAwait(false);
                // Restored is counted only after the fenced rename returns.
                r.Restored++;
                _log(LogLevel.Info, string.Format(L10n.T("Geri yüklendi: {0}"), dst));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r.Failed++; r.Errors.Add(dst + ": " + SessionSecretMask.MaskAll(ex.Message)); }
        }
    }

    /// <summary>
    /// Removes an empty directory if it can: true when removed, false on any failure such as a
    /// non-empty directory, while cancellation still propagates. Callers use false to stop climbing
    /// or to leave a folder in place.
    /// </summary>
    private async Task<bool> TryRemoveEmptyAsync(string dir, CancellationToken ct)
    {
        try
        {
            await _c.RemoveEmptyDirectoryAsync(dir, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Çöpü tamamen boşaltır (tüm partiler; onay sayfada).
    /// </summary>
    public Task<TrashCleanResult> EmptyAsync(CancellationToken ct) => CleanAsync(olderThan: null, ct);

    /// <summary>
    /// Saklama süresi geçmiş partileri siler; sınırsız saklamada hiçbir şey yapmaz. Zaman karşılaştırması
    /// sunucu saatiyle yapılır (damga klasörlerinin zamanı da sunucudan gelir). Sunucu saati okunamazsa
    /// hiçbir şey silinmez.
    /// </summary>
    public async Task<TrashCleanResult> PurgeExpiredAsync(CancellationToken ct)
    {
        // RetentionDays zero or negative means unlimited retention, so nothing is deleted.
        if (Config.RetentionDays <= 0) return new TrashCleanResult { Note = L10n.T("Saklama süresi sınırsız.") };
        if (!await RootExistsSafeAsync(ct).ConfigureAwait(false)) return new TrashCleanResult();
        // The cutoff uses server time because stamp Modified values come from server listings;
        // without it nothing is deleted. Example: RetentionDays 30 puts the cutoff at serverNow
        // minus 30 days.
        DateTime? serverNow = await ServerNowAsync(ct).ConfigureAwait(false);
        if (serverNow == null)
            return new TrashCleanResult { Note = L10n.T("Sunucu saati okunamadı (liste zaman vermiyor); güvenlik için hiçbir şey silinmedi.") };
        return await CleanAsync(serverNow.Value.AddDays(-Config.RetentionDays), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sunucunun şimdiki saati: çöp kökünde geçici bir klasör açılır, listelemedeki değişiklik zamanı okunur,
    /// klasör yeniden kaldırılır. Okunamazsa null.
    /// </summary>
    internal async Task<DateTime?> ServerNowAsync(CancellationToken ct)
    {
        // The probe name is ".saat-" plus the first 12 hex digits of a new GUID, giving a fresh
        // name on each call.
        string probe = RemotePath.Combine(Root, ".saat-" + Guid.NewGuid().ToString("N")[..12]);
        // Returns the probe's listed Modified time, or null if the probe is not listed or has no
        // time; exceptions log a warning and return null. The finally removes the probe with
        // CancellationToken.None, so removal is attempted even after cancellation.
        try
        {
            await _c.CreateDirectoryAsync(probe, ct).ConfigureAwait(false);
            var list = await L(Root, ct).ConfigureAwait(false);
            var mine = list.FirstOrDefault(x => x.Name == RemotePath.Name(probe));
            return mine?.Modified;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log(LogLevel.Warn, L10n.T("Sunucu saati okunamadı: ") + SessionSecretMask.MaskAll(ex.Message)); return null; }
        finally { await TryRemoveEmptyAsync(probe, CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>
    /// A null olderThan empties every stamp; otherwise only stamps whose listed Modified is at or
    /// before the cutoff are removed, and stamps without a time are kept.
    /// </summary>
    private async Task<TrashCleanResult> CleanAsync(DateTime? olderThan, CancellationToken ct)
    {
        var res = new TrashCleanResult();
        // çöp kökü bağlantı/dosya ise RootExistsSafeAsync hata verir; hiçbir şey silinmez
        if (!await RootExistsSafeAsync(ct).ConfigureAwait(false)) return res;
        // One WalkGuard serves the stamp check and the whole recursive delete.
        var guard = new WalkGuard(_c, L);
        var stamps = await L(Root, ct).ConfigureAwait(false);
        foreach (var st in stamps)
        {
            // Only real directories with valid stamp names are touched; other entries in the root
            // stay in place.
            if (!st.IsDirectory || st.IsLink || !RecycleBin.ValidStamp(st.Name)) continue;
            if (olderThan is { } cutoff)
            {
                // Example: with cutoff T−30d, a stamp at T−31d is deleted, while one at T−29d or
                // one with no Modified is kept.
                if (st.Modified is not { } at || at > cutoff) continue;
            }
            string path = RemotePath.Combine(Root, st.Name);
            var damgaChk = await guard.CheckAsync(Root, st, ct).ConfigureAwait(false);
            // An unsafe stamp is counted as skipped and logged, and nothing inside it is deleted.
            if (!damgaChk.Safe) { res.Skipped++; _log(LogLevel.Warn, damgaChk.Describe(path)); continue; }
            // StampsRemoved counts only stamps whose folder itself was removed.
            if (await DeleteTreeAsync(guard, path, res, ct).ConfigureAwait(false)) res.StampsRemoved++;
        }
        return res;
    }

    /// <returns>DİZİNİN KENDİSİ silindi mi (false = altta kalan var: üst klasör ellemiyoruz)</returns>
    private async Task<bool> DeleteTreeAsync(WalkGuard guard, string dir, TrashCleanResult res, CancellationToken ct)
    {
        // aşırı derinlik ya da çöp dışına çıkan yol: dokunulmaz
        if (RemotePath.TooDeep(dir) || !RecycleBin.IsInTrash(Root, dir))
        {
            // A path that is too deep or lies outside the trash is counted as skipped and reported
            // as not removed, so its parents stay as well.
            res.Skipped++;
            return false;
        }
        bool all = true;    // tüm içerik silindiyse dizin de silinir
        IReadOnlyList<RemoteEntry> children;
        // A listing failure counts once as Failed and leaves the directory in place.
        try { children = await L(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { res.Failed++; _log(LogLevel.Warn, dir + ": " + SessionSecretMask.MaskAll(ex.Message)); return false; }
        foreach (var e in children)
        {
            // Cancellation is checked for each child, so a large tree stops between entries.
            ct.ThrowIfCancellationRequested();
            // "." / ".." ya da geçiş adı: silinmez, dizin de yerinde kalır
            var ename = e.Name;
            // Dot and traversal names are never followed, and their presence also keeps this
            // directory from being removed.
            if (ename is "." or ".." || RemotePath.IsTraversalName(e.Name))
            {
                all = false;
                res.Skipped++;
                continue;
            }
            string full = RemotePath.Combine(dir, e.Name);
            try
            {
                // Real directories recurse after a guard check; links and files are deleted with
                // DeleteFileAsync and counted in Files.
                if (e.IsDirectory && !e.IsLink)
                {
                    var chk = await guard.CheckAsync(dir, e, ct).ConfigureAwait(false);
                    if (!chk.Safe) { all = false; res.Skipped++; _log(LogLevel.Warn, chk.Describe(full)); continue; }
                    if (await DeleteTreeAsync(guard, full, res, ct).ConfigureAwait(false)) continue;
                    all = false; continue;   // alt dizinde kalan var
                }
                await _c.DeleteFileAsync(full, ct).ConfigureAwait(false);
                res.Files++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { all = false; res.Failed++; _log(LogLevel.Warn, full + ": " + SessionSecretMask.MaskAll(ex.Message)); }
        }
        // The now-empty directory is removed only when every child was removed; a failure there
        // counts as Failed and returns false.
        if (!all) return false;
        try { await _c.RemoveEmptyDirectoryAsync(dir, ct).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { res.Failed++; _log(LogLevel.Warn, dir + ": " + SessionSecretMask.MaskAll(ex.Message)); return false; }
    }
}
