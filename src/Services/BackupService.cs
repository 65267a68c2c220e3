/*
 * Copies one remote folder of a site into a per-site, per-folder local pool as a new timestamped
 * backup, then trims older backups in that pool. RunAsync drives the whole run. It picks a unique
 * name and creates a ".yaziliyor" work folder, fills it from a server-side tar.gz or a recursive
 * CopyTree, and writes a JSON manifest. It then renames the work folder to its final name, can zip
 * it, and prunes. A shared lock file in the pool orders the naming, publishing and pruning steps.
 * Any run that is not fully complete ends as a ".eksik" folder, which pruning never sees.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Yedek sistemi: bir sunucu klasörünü (örn. WordPress'lerin olduğu /httpdocs) tarih damgalı olarak yerel bir havuza indirir.
/// Her çalıştırma yeni bir klasör açar, "son N tam yedek" kuralıyla eskilerini budar.
/// 
/// HAVUZ = <kök>\<SiteAdı>_<SiteId:N><klasöryolu,küçük>
/// </summary>
public static class BackupService
{
    /// <summary>
    /// The manifest file is what marks a folder or zip as a finished backup. Prune and
    /// PreviousFileCount skip any entry without one, and its "whenUtc" and "files" values drive
    /// sort order and the prune hold.
    /// </summary>
    public const string ManifestName = ".obnotra-yedek.json";

    /// <summary>
    /// This matches only published names: the minute stamp, an optional "-1" to "-999" collision
    /// suffix, and an optional ".zip". Names ending in ".yaziliyor" or ".eksik" never match, so
    /// pruning cannot touch work or incomplete folders.
    /// </summary>
    static readonly Regex StampRx = new(@"^\d{4}-\d{2}-\d{2}_\d{4}(-\d{1,3})?(\.zip)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Suffix of the work folder while a run is writing. MarkIncomplete strips exactly this many
    /// characters to build the ".eksik" name.
    /// </summary>
    const string InProgressSuffix = ".yaziliyor";

    /// <summary>
    /// Decides whether a server-side archive may be tried. The reason is set only when a filter
    /// blocks it; when server commands are off, it stays null and the caller logs nothing.
    /// </summary>
    internal static bool ServerArchiveApplies(Site site, TransferFilter filter, out string? reason)
    {
        reason = null;
        if (!site.AllowServerCommands)
            return false;
        if (filter.Enabled)
        {
            reason = string.Format(L10n.T("{0}: aktarım süzgeci tanımlı; sunucu tarafı arşiv süzgeci uygulayamayacağı için kullanılmadı — dosya dosya yedeklenecek."), site.Name);
            return false;
        }
        return true;
    }

    // ---------------------------------------------------------------- çalıştır

    static async Task<bool> TryServerArchive(Site site, string? password, string remoteRoot,
        string workDir, BackupResult res, Action<LogLevel, string> log, CancellationToken ct)
    {
        if (!site.AllowServerCommands) return false;
        // The archive lands inside the work folder, so on success it is published, zipped and
        // pruned like any other backup.
        var name = SafeName(site.Name) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".tar.gz";
        var target = Path.Combine(workDir, name);
        var r = await RemoteArchive.TryCreateAsync(site, password, remoteRoot, target, log, ct);
        if (!r.Ok)
        {
            log(r.NoShell ? LogLevel.Info : LogLevel.Warn,
                r.NoShell ? string.Format(L10n.T("{0}: hesapta kabuk yok, sunucu tarafı arşivleme atlandı — dosya dosya yedeklenecek."), site.Name)
                          : string.Format(L10n.T("{0}: sunucu tarafı arşivleme yapılamadı ({1}) — dosya dosya yedeklenecek."), site.Name, r.Reason));
            // A partial archive is removed because the fallback CopyTree writes into this same
            // work folder.
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            return false;
        }
        // A successful server archive counts as one file. This keeps Files above zero so the
        // completeness check in RunAsync passes.
        res.Files = 1;
        res.Bytes = r.Bytes;
        log(LogLevel.Info, string.Format(L10n.T("{0}: sunucu tarafı arşiv indirildi ({1}) — {2}"),
            site.Name, Format.Size(r.Bytes), name));
        return true;
    }

    /// <summary>
    /// Every failure path ends in one of three ways. An exception after allocation marks the work
    /// folder incomplete and rethrows. A returned result with Failed above zero stays unpublished.
    /// Otherwise the backup is published, and Pruned counts the old backups fully removed.
    /// </summary>
    public static async Task<BackupResult> RunAsync(
        Site site, string? password, string remoteRoot, string localRoot,
        int keepCount, bool compress, TransferFilter filter,
        Action<LogLevel, string> log, CancellationToken ct,
        Func<Site, string?, IRemoteClient>? clientFactory = null,
        string? expectedPin = null)
    {
        var res = new BackupResult();
        if (string.IsNullOrWhiteSpace(localRoot))
            throw new ArgumentException(L10n.T("Yedek klasörü belirtilmemiş."));

        // The local root is created only when it is missing and its path chain passes
        // ValidateRootChain. The pin that follows then fixes which real directory all later paths
        // must stay under.
        if (!Directory.Exists(localRoot) && LocalPathSafety.ValidateRootChain(localRoot, out _) != null)
            Directory.CreateDirectory(localRoot);
        var pinFailure = "";
        // A pin from the caller wins over a fresh capture. If capture fails, pinFailure carries
        // the message used in the exception below.
        var rootPin = !string.IsNullOrWhiteSpace(expectedPin) ? expectedPin : LocalRootPin.Capture(localRoot, out pinFailure);
        if (rootPin == null ||
            !LocalRootPin.Verify(localRoot, rootPin, out var localBase, out pinFailure) || localBase == null)
            throw new IOException(pinFailure.Length > 0 ? pinFailure : LocalRootPin.Message(localRoot));
        // The pool path is built from the verified base rather than the raw localRoot string.
        var siteDir = PoolDirectory(site, localBase, remoteRoot);
        // RunAsync'in aldığı düz dize köken olduğu gibi işletilirse bir simge bağı/üst-geçidi dışarı çıkar.
        if (LocalPathSafety.Validate(localBase, siteDir, out var rootFail) == null)
            throw new IOException(rootFail!);
        Directory.CreateDirectory(siteDir);

        // Yükleri yok etmemek için adayı ayırıp .yaziliyor çalışma klasörünü açan işlem tek bir mikro kesitte durur.
        var (finalName, work) = await AllocateWorkAsync(siteDir, ct);
        bool complete;
        try
        {
            log(LogLevel.Info, string.Format(L10n.T("Yedek başlıyor: {0} {1} → {2}"),
                site.Name, remoteRoot, Path.Combine(siteDir, finalName)));

            // The server archive is tried first. When it is not used or fails, the per-file copy
            // runs against the same work folder.
            var oneFile = false;
            if (ServerArchiveApplies(site, filter, out var arcSkip))
                oneFile = await TryServerArchive(site, password, remoteRoot, work, res, log, ct);
            else if (arcSkip != null)
                log(LogLevel.Info, arcSkip);

            if (oneFile)
                complete = true;
            else
            {
                // IRemoteClient IAsyncDisposable'dır: Disconnect + temizlik bir kez asenkron yolla yapılır.
                var client = (clientFactory ?? RemoteClientFactory.Create)(site, password);
                try
                {
                    await client.ConnectAsync(ct);
                    complete = await CopyTree(client, RemotePath.Normalize(remoteRoot),
                        work, siteDir, filter, res, log, ct);
                    // A failed disconnect is ignored so it cannot turn a finished copy into a
                    // failure. DisposeAsync in the finally still runs.
                    try { await client.DisconnectAsync(); } catch { }
                }
                finally
                {
                    if (client is not null) await client.DisposeAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // The work folder is renamed to ".eksik" before rethrowing, so no ".yaziliyor" folder
            // is left behind for this run.
            MarkIncomplete(work, log, ex.Message);
            res.Failed++;
            throw;
        }

        // Eksik yedek ".eksik" olarak işaretlenir; budama eksik yedeğe güvenmek zorunda kalmaz.
        if (!complete || res.Failed > 0 || res.Files == 0 || res.Uncertain > 0)
        {
            // "Hidden" is chosen only when the sole problem was a listing that could not show
            // dot-names. No file failed and no filter decision was unknown.
            var hidden = !complete && res.Failed == 0 && res.Uncertain == 0 && res.HiddenUnknown;
            // An incomplete scan with no counted failure, such as a root listing error, still gets
            // one failure. This way the result never reports zero failures for an unpublished
            // backup.
            if (!complete && res.Failed == 0 && res.Uncertain == 0) res.Failed++;
            // Reasons are checked in priority order. Zero files wins even when the scan itself
            // completed, for example on an empty remote folder; then come hidden names, failure
            // count, uncertain filter decisions, and finally a generic incomplete scan.
            var why = res.Files == 0 ? L10n.T("hiç dosya alınamadı")
                : hidden ? L10n.T("gizli adlar listelenemedi (sunucu '-a' bayrağını reddetti)")
                : res.Failed > 0 ? string.Format(L10n.T("{0} hata"), res.Failed)
                : res.Uncertain > 0 ? string.Format(L10n.T("{0} dosya için süzgeç kararı verilemedi (boyut/tarih bilinmiyor); eski yedekler korunuyor"), res.Uncertain)
                : L10n.T("tarama eksik");
            MarkIncomplete(work, log, why);
            return res;
        }

        try
        {
            // The manifest is written into the work folder before publishing, so a backup never
            // carries its final name without the manifest that Prune requires.
            File.WriteAllText(Path.Combine(work, ManifestName), JsonSerializer.Serialize(new
            {
                site = site.Name,
                siteId = site.Id,
                remoteRoot,
                when = DateTime.Now,
                whenUtc = DateTime.UtcNow,
                files = res.Files,
                bytes = res.Bytes,
                app = "2.37.0-rc.1"
            }));
        }
        catch (Exception ex)
        {
            res.Failed++;
            MarkIncomplete(work, log, L10n.T("yedek künyesi yazılamadı: ") + ex.Message);
            return res;
        }

        // Yayımlama, .zip üretimi ve budama aynı havuz kilidinde yapılır. Kilit alınamazsa
        // çalışma klasörü eksik olarak işaretlenir.
        System.IO.FileStream poolLock;
        try
        {
            // The lock is held from the rename through zipping and pruning. Another run therefore
            // cannot prune or allocate in the pool while this backup is half published.
            poolLock = await AcquirePoolLockAsync(siteDir, ct);
        }
        catch (Exception lockEx)
        {
            MarkIncomplete(work, log, lockEx.Message);
            throw;
        }
        using (poolLock)
        {
            var finalDir = Path.Combine(siteDir, finalName);
            try
            {
                // Publishing is a single directory rename from "<name>.yaziliyor" to "<name>". If
                // it fails, the folder becomes ".eksik" and nothing is pruned.
                Directory.Move(work, finalDir);
            }
            catch (Exception moveEx)
            {
                MarkIncomplete(work, log, L10n.T("sonuç adına taşınamadı: ") + moveEx.Message);
                res.Failed++;
                return res;
            }

            if (compress)
            {
                var zip = finalDir + ".zip";
                log(LogLevel.Info, L10n.T("Sıkıştırılıyor..."));
                try
                {
                    // includeBaseDirectory is false, so the manifest sits at the zip root.
                    // ZipHasManifest and ReadManifest look for it there by its bare name.
                    await Task.Run(() => ZipFile.CreateFromDirectory(finalDir, zip, CompressionLevel.Optimal, false), ct);
                    // If the folder cannot be deleted, both the zip and the folder remain. Prune
                    // groups them by name, so they still count as one backup.
                    try { Directory.Delete(finalDir, true); }
                    catch { /* klasörü silinemeyen zip + açık klasör olarak kalır */ }
                    res.ArchivePath = zip;
                }
                catch (Exception ex)
                {
                    // A partial zip is removed and the plain folder is kept as the result.
                    try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                    log(LogLevel.Warn, L10n.T("Sıkıştırılamadı, yedek klasör olarak bırakıldı: ") + ex.Message);
                    res.ArchivePath = finalDir;
                }
            }
            else
                res.ArchivePath = finalDir;

            // Budamadan hemen önce önceki en yeni yedeğin dosya sayısını oku.
            var prevFiles = PreviousFileCount(siteDir, finalName);
            // HoldPrune blocks pruning only when the previous backup had at least 20 files and the
            // new count is less than half of it. For example, 100 previous and 40 new gives 80 <
            // 100, so pruning is held; 50 new gives 100 < 100, false, so pruning runs.
            if (HoldPrune(res.Files, prevFiles))
            {
                log(LogLevel.Warn, string.Format(L10n.T("Yeni yedek öncekinden çok az dosya içeriyor ({0} / {1}); eski yedekler budanmadı. Sunucuda dosyalar silinmiş ya da bir klasör okunamamış olabilir."), res.Files, prevFiles));
            }
            else
                res.Pruned = Prune(siteDir, keepCount, log, localRoot, rootPin);

            log(LogLevel.Info, L10n.T("Yedek tamam — ") + res.Summary);
            return res;
        }
    }

    /// <summary>Havuzda bu ada sahip bir yedek, çalışma ya da eksik klasörü var mı?</summary>
    static bool Taken(string siteDir, string name) =>
        Directory.Exists(Path.Combine(siteDir, name)) ||
        File.Exists(Path.Combine(siteDir, name + ".zip")) ||
        Directory.Exists(Path.Combine(siteDir, name + InProgressSuffix)) ||
        Directory.Exists(Path.Combine(siteDir, name + ".eksik"));

    /// <summary>
    /// Example: a site named "A:B" with remote root "/httpdocs" gets "A_B_" plus the 32-hex Id plus
    /// "_" plus a 32-hex path tag. A root of "/" adds no tag.
    /// </summary>
    internal static string PoolDirectory(Site site, string localRoot, string remoteRoot)
        => Path.Combine(Path.GetFullPath(localRoot),
            SafeName(site.Name) + "_" + site.Id.ToString("N") + PoolSuffix(remoteRoot));

    /// <summary>
    /// The pool lock is held only while a name is chosen and its work folder created. Two runs in
    /// the same minute therefore get different names, such as the stamp and then stamp-2.
    /// </summary>
    internal static async Task<(string final, string work)> AllocateWorkAsync(string siteDir, CancellationToken ct)
    {
        using var allocationLock = await AcquirePoolLockAsync(siteDir, ct).ConfigureAwait(false);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
        // Suffix 1 means no suffix. Up to 999 names per minute are tried, which matches the 1–3
        // digit suffix that StampRx accepts.
        for (var suffix = 1; suffix < 1000; suffix++)
        {
            var name = suffix == 1 ? stamp : $"{stamp}-{suffix}";
            if (Taken(siteDir, name)) continue;
            var path = Path.Combine(siteDir, name + InProgressSuffix);
            Directory.CreateDirectory(path);
            return (name, path);
        }
        throw new IOException(string.Format(L10n.T("Bu dakika için benzersiz yedek adı bulunamadı: {0}"), stamp));
    }

    /// <summary>Havuza yazan işlemleri havuzdaki tek bir kilit dosyası üzerinden sıraya sokar.</summary>
    internal static async Task<FileStream> AcquirePoolLockAsync(string siteDir, CancellationToken ct)
    {
        // The name starts with a dot and has no stamp, so Prune and PreviousFileCount never list
        // it.
        var lockPath = Path.Combine(siteDir, ".obnotra-yedek-kilit");
        FileStream? allocationLock = null;
        while (allocationLock == null)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open exclusive. The returned stream is the lock, and it
                // is released only when the caller disposes it.
                allocationLock = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
            {
                // ERROR_SHARING_VIOLATION ve ERROR_LOCK_VIOLATION'da bekleyip yeniden dene.
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }
        return allocationLock;
    }

    /// <summary>Yarım kalmış yedek artık dosyalarıyla klasörde durmasın diye bunu .eksik olarak işaretle.</summary>
    internal static void MarkIncomplete(string work, Action<LogLevel, string> log, string reason)
    {
        try
        {
            // This assumes work ends in ".yaziliyor". That suffix is replaced with ".eksik",
            // keeping the same stamp name.
            var eksik = work[..^InProgressSuffix.Length] + ".eksik";
            // An existing ".eksik" folder is never overwritten. The throw lands in the catch
            // below, so only a warning is logged and the work folder keeps its ".yaziliyor" name.
            if (Directory.Exists(eksik)) throw new IOException(L10n.T("Eksik yedek adı zaten kullanılıyor: ") + eksik);
            if (Directory.Exists(work)) Directory.Move(work, eksik);
            log(LogLevel.Warn, string.Format(L10n.T("Yedek EKSİK ({0}); '.eksik' olarak işaretlendi: {1}"),
                reason, Path.GetFileName(eksik)));
        }
        catch (Exception ex)
        {
            log(LogLevel.Warn, L10n.T("Eksik yedek işaretlenemedi: ") + ex.Message);
        }
    }

    static string PoolSuffix(string remoteRoot)
    {
        // Paths that RemotePath.Normalize maps to the same string share a pool. The root gets no
        // suffix at all.
        var d = RemotePath.Normalize(remoteRoot ?? "/");
        if (d is "/" or "") return "";
        // Hash, UTF-8 baytları üzerinden alınır.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(d));
        // Only the first 32 hex characters of the SHA-256 are kept, in lower case. This gives
        // different remote folders of one site separate pools that prune independently.
        var tag = Convert.ToHexString(hash)[..32].ToLowerInvariant();
        return "_" + tag;
    }

    /// <summary>
    /// Returns false if any part of the subtree was not fully captured, and a false from a nested
    /// call makes its parent false too. Counters in res add up across the whole recursion.
    /// </summary>
    internal static async Task<bool> CopyTree(IRemoteClient cl, string remoteDir, string localDir, string root,
        TransferFilter filter, BackupResult res, Action<LogLevel, string> log, CancellationToken ct)
    {
        IReadOnlyList<RemoteEntry> list;
        try { list = await cl.ListAsync(remoteDir, ct); }
        catch (Exception ex)
        {
            log(LogLevel.Error, string.Format(L10n.T("Listelenemedi {0}: {1}"), remoteDir, ex.Message));
            return false;
        }
        var ok = true;
        // When dot-names cannot be listed, the entries still copy but the tree is not complete.
        // The warning is logged only once per run.
        if (HiddenEntries.Unknown(list))
        {
            ok = false;
            if (!res.HiddenUnknown)
                log(LogLevel.Warn, string.Format(L10n.T("Gizli adlar listelenemedi (sunucu '-a' bayrağını reddetti); noktalı adlı dosyalar bu yedekte olmayabilir, yedek tam sayılmaz: {0}"), remoteDir));
            res.HiddenUnknown = true;
        }
        // Case-insensitive, so "A.txt" and "a.txt" in one remote folder keep only the first. The
        // second counts as a failure.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in list)
        {
            ct.ThrowIfCancellationRequested();
            var decision = filter.Decide(e);
            if (decision == FilterDecision.Excluded) { res.Skipped++; continue; }
            // Files the filter cannot judge are skipped and counted as Uncertain, which keeps the
            // whole backup unpublished. Only the first 20 are logged.
            if (decision == FilterDecision.Unknown)
            {
                res.Skipped++;
                res.Uncertain++;
                if (res.Uncertain <= 20)
                    log(LogLevel.Warn, string.Format(L10n.T("Süzgeç kararı verilemedi (boyut/tarih bilinmiyor), yedeğe alınmadı: {0}"), e.FullPath));
                continue;
            }
            // Links are skipped silently and do not affect completeness.
            if (e.IsLink) { res.Skipped++; continue; }

            if (LocalPathSafety.IsUnsafeName(e.Name))
            {
                res.Skipped++;
                res.Failed++;
                ok = false;
                log(LogLevel.Warn, L10n.T("Güvensiz ad atlandı: ") + e.FullPath);
                continue;
            }

            var target = Path.Combine(localDir, e.Name);
            // Yerel dosya sistemi iki sunucu adını tek ada indirebilir; ikincisine geçilmez.
            if (!seen.Add(e.Name))
            {
                res.Skipped++;
                res.Failed++;
                ok = false;
                log(LogLevel.Warn, L10n.T("Ad çakışması atlandı: ") + e.FullPath);
                continue;
            }

            // Son sınır: kök içinde kal, üst geçidi/simge bağı izleme.
            if (LocalPathSafety.Validate(localDir, target, out var reason) is null)
            {
                res.Skipped++;
                res.Failed++;
                ok = false;
                log(LogLevel.Warn, string.Format(L10n.T("Güvenlik ({0}): {1}"), reason, e.FullPath));
                continue;
            }

            if (e.IsDirectory)
            {
                // An over-deep folder is a coverage gap that makes the tree incomplete. It is not
                // counted as a failure, so the fallback at the run level applies.
                if (RemotePath.TooDeep(e.FullPath))
                {
                    // Kapsam eksiği; bu ağacı kapsamayan yedek tam sayılmaz.
                    res.Skipped++;
                    ok = false;
                    log(LogLevel.Warn, string.Format(L10n.T("Çok derin klasör atlandı: {0}"), e.FullPath));
                    continue;
                }
                Directory.CreateDirectory(target);
                // Recursion passes the same res and filter, so every counter reflects the whole
                // tree.
                var nested = await CopyTree(cl, e.FullPath, target, root, filter, res, log, ct);
                ok = ok && nested;
            }
            else
            {
                try
                {
                    // Dosya ancak başarılı indirmeden sonra sayılır.
                    await LocalStaging.DownloadDirectAsync(cl, e.FullPath, target, null,
                        ct, false, null, null, true);
                    // Bytes use the listed size, not the downloaded length.
                    res.Files++;
                    res.Bytes += e.Size;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    res.Failed++;
                    ok = false;
                    log(LogLevel.Error, string.Format(L10n.T("İndirilemedi {0}: {1}"), e.FullPath, ex.Message));
                }
                finally
                {
                    // Yarım kalan dosya da işaretlenir.
                    Motw.MarkIfSafe(localDir, target, null);
                }
            }
        }
        return ok;
    }

    /// <summary>Son <paramref name="keepCount"/> YEDEĞİ bırakır, daha eski OLANLARI siler (klasör ya da yedek zip).</summary>
    public static int Prune(string siteDir, int keepCount, Action<LogLevel, string> log,
        string? localRoot = null, string? rootPin = null)
    {
        // A keepCount of zero or less disables pruning entirely.
        if (keepCount <= 0) return 0;
        // Silerken adı "bekleyen"i atlamak yetmez: liste ile sil arasındaki pencereyi kapamak
        // için gerçek yazıcıyla aynı mekanizma (pin + gözcü altında sil) kullanılır.
        var deleteBase = !string.IsNullOrEmpty(localRoot) ? localRoot! : siteDir;
        // The pin is checked once up front and again before each delete, so a swapped root between
        // listing and deleting stops the delete.
        if (!LocalRootPin.Verify(deleteBase, rootPin, out var budamaPinSorun))
        {
            log(LogLevel.Error, budamaPinSorun!);
            return 0;
        }
        var found = new List<(string path, string name, DateTime when, bool isDir)>();

        // Only folders with a valid stamp name and a manifest are candidates.
        foreach (var d in Directory.EnumerateDirectories(siteDir))
        {
            var n = Path.GetFileName(d);
            if (!StampRx.IsMatch(n) || !TryStamp(n, out var when)) continue;
            // Manifestosuz klasörler başkasının işi olabilir, dokunma.
            if (!File.Exists(Path.Combine(d, ManifestName))) continue;
            // Folders and zips both sort by SortTime, which prefers the manifest's UTC time over
            // the local time in the name.
            found.Add((d, n, SortTime(d, isDir: true, when), true));
        }
        foreach (var z in Directory.EnumerateFiles(siteDir, "*.zip"))
        {
            var n = Path.GetFileName(z);
            if (!StampRx.IsMatch(n)) continue;
            var stem = Path.GetFileNameWithoutExtension(z);
            if (!TryStamp(stem, out var when)) continue;
            // Zips that cannot be opened or have no manifest entry are ignored.
            if (!ZipHasManifest(z)) continue;
            found.Add((z, stem, SortTime(z, isDir: false, when), false));
        }

        // A folder and a zip with the same stem form one group, so they count as one backup.
        // Groups run oldest first, with the ordinal name as the tie-break.
        var ordered = found.GroupBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.First().when)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        if (ordered.Count <= keepCount) return 0;

        var pruned = 0;
        // All but the newest keepCount groups are deleted. For example, 7 groups with keepCount 5
        // deletes the oldest 2.
        foreach (var group in ordered.Take(ordered.Count - keepCount))
        {
            // A group counts as pruned only if every member in it was deleted.
            var complete = true;
            foreach (var a in group)
            {
                try
                {
                    if (!LocalRootPin.Verify(deleteBase, rootPin, out var pinSorun) ||
                        LocalRootPin.ValidateUnderPin(deleteBase, rootPin!, a.path, true,
                            out pinSorun) is null)
                    {
                        complete = false;
                        log(LogLevel.Error, pinSorun!);
                        continue;
                    }
                    if (a.isDir)
                        Directory.Delete(a.path, recursive: true);
                    else
                        File.Delete(a.path);
                    log(LogLevel.Info, L10n.T("Eski yedek silindi: ") + Path.GetFileName(a.path));
                }
                catch (Exception ex)
                {
                    complete = false;
                    log(LogLevel.Warn, string.Format(L10n.T("Eski yedek silinemedi ({0}): {1}"),
                        Path.GetFileName(a.path), ex.Message));
                }
            }
            if (complete)
                pruned++;
        }
        return pruned;
    }

    /// <summary>
    /// The collision suffix must start right after the 15-character "yyyy-MM-dd_HHmm". In an
    /// unsuffixed name, the last dash is the date dash at index 7, so it is not taken as a suffix.
    /// </summary>
    static bool TryStamp(string name, out DateTime when)
    {
        when = default;
        var tick = 0;
        var dash = name.LastIndexOf('-');
        if (dash == 15 && int.TryParse(name[(dash + 1)..], out var n))
        {
            tick = n;
            name = name[..dash];
        }
        var styles = System.Globalization.DateTimeStyles.None;
        if (!DateTime.TryParseExact(name, "yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture, styles, out when))
            return false;
        // The suffix becomes extra ticks, so "…-3" sorts 3 ticks after "…-2" within the same
        // minute.
        when = when.AddTicks(tick);
        return true;
    }

    /// <summary>
    /// Ad yerel anı taşır (gösterim için), sıra ise künyenin UTC anıyla çözülür.
    /// </summary>
    static DateTime SortTime(string path, bool isDir, DateTime nameLocal)
    {
        // If the manifest read or parse throws, the local time from the name is used instead.
        try
        {
            var raw = ReadManifest(path, isDir);
            if (raw is not null)
            {
                using var doc = JsonDocument.Parse(raw);
                // nameLocal.Ticks % 600,000,000 keeps only the sub-minute part, which is just the
                // suffix ticks because names have minute precision. The suffix therefore still
                // breaks ties on top of the manifest's UTC time.
                if (doc.RootElement.TryGetProperty("whenUtc", out var u) && u.TryGetDateTime(out var utc))
                    return DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddTicks(nameLocal.Ticks % 600_000_000);
            }
        }
        catch { /* künyesiz ada dönülür; bu eski yedeklerle uyumluluktur */ }
        // Without a usable "whenUtc", the name's local time is converted to UTC so the result can
        // be compared with times taken from manifests.
        return DateTime.SpecifyKind(nameLocal, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>
    /// Returns null when the manifest is absent. Folder manifests are read whole, while a zip entry
    /// is found by case-insensitive full name.
    /// </summary>
    static string? ReadManifest(string path, bool isDir)
    {
        if (isDir)
        {
            var m = Path.Combine(path, ManifestName);
            return File.Exists(m) ? File.ReadAllText(m) : null;
        }
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName, ManifestName, StringComparison.OrdinalIgnoreCase));
        // A zip manifest larger than 1 MiB is treated as absent.
        if (entry is null || entry.Length > 1_048_576) return null;
        using var sr = new StreamReader(entry.Open());
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Dosya sayısı kuralı için karar: eksik bir yeni yedek, tam bir önceki yedeği silmesin.
    /// Önceki sayı 20 altındaysa (küçük sitelerde eksik liste bile dramatik düşmez) hep budanır.
    /// </summary>
    public static bool HoldPrune(int newFiles, int? previousFiles)
        => previousFiles is >= 20 && (long)newFiles * 2 < previousFiles.Value;

    /// <summary>Mevcut en yeni yedeğin dosya sayısı (künyesinden); okunamazsa null.</summary>
    public static int? PreviousFileCount(string siteDir, string excludeName)
    {
        // Any exception, including one bad manifest JSON, ends the whole scan with null. A null
        // never holds pruning.
        try
        {
            var candidates = new List<(DateTime when, string name, Func<string?> raw)>();
            foreach (var d in Directory.EnumerateDirectories(siteDir))
            {
                var n = Path.GetFileName(d);
                // The backup just published is excluded, so the count compares against the one
                // before it.
                if (n.Equals(excludeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!StampRx.IsMatch(n) || !TryStamp(n, out var when)) continue;
                if (!File.Exists(Path.Combine(d, ManifestName))) continue;
                candidates.Add((SortTime(d, isDir: true, when), n, () => ReadManifest(d, true)));
            }
            foreach (var z in Directory.EnumerateFiles(siteDir, "*.zip"))
            {
                var stem = Path.GetFileNameWithoutExtension(z);
                if (stem.Equals(excludeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!StampRx.IsMatch(Path.GetFileName(z)) || !TryStamp(stem, out var when)) continue;
                // Zips are not pre-checked for a manifest here. One without a manifest reads as
                // null and is skipped when the candidates are walked.
                candidates.Add((SortTime(z, isDir: false, when), stem, () => ReadManifest(z, false)));
            }
            // Candidates are walked newest first. The first one whose manifest has an integer
            // "files" supplies the count.
            foreach (var c in candidates.OrderByDescending(c => c.when).ThenByDescending(c => c.name, StringComparer.Ordinal))
            {
                // Manifests are read lazily, so only candidates down to the first usable one are
                // opened.
                var raw = c.raw();
                if (raw is null) continue;
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("files", out var f) && f.TryGetInt32(out var n))
                    return n;
            }
        }
        catch { /* okunamadı → eşik yok, budama serbest */ }
        return null;
    }

    /// <summary>
    /// Any failure to open the zip counts as no manifest, which keeps Prune away from that file.
    /// </summary>
    static bool ZipHasManifest(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            return zip.Entries.Any(e => string.Equals(e.FullName, ManifestName, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    static string SafeName(string s)
    {
        // Every invalid file-name character becomes "_", so "A/B" gives "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Trailing dots and spaces are trimmed because Windows drops them from folder names.
        s = s.TrimEnd('.', ' ');
        // An empty result becomes "site", and longer names are cut to 60 characters.
        return s.Length == 0 ? "site" : (s.Length > 60 ? s[..60] : s);
    }
}
