/*
 * Runs one scheduled task by switching on its kind, after first checking the task's local root
 * where a local folder is read. Backup and vault backup do their work inside the call and return
 * its outcome. Distribute and the two sync directions build TransferItem lists tagged with the run
 * id, hand them to App.Queue and return without waiting for them. Verify compares each target tree
 * with the local one and, when auto-fix is on, queues re-uploads and waits on the queue for that
 * run id. Most local paths are checked against a root pin that is captured and saved to disk on
 * first use, so later runs are compared with it. Results are reported through the supplied log
 * callback, and a false return means the run did not fully succeed.
 */
using System.IO;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Zamanlanmış bir görevi çalıştırır. Yedek/Kasa yedeği işini kendi içinde yapar;
/// Dağıt/Eşzamanla aktarımları kuyruğa ekleyip döner; Doğrula otomatik onarımda
/// kuyruğa aldığı aktarımların bitmesini bekler.</summary>
public static class TaskRunner
{
    /// <summary>Bir sitenin kayıtlı parolası. Anonim girişte uygulamanın e-postası.</summary>
    private static string? ResolvePassword(Site s)
    {
        // Anonymous sites need no stored secret, so the application-wide anonymous e-mail is
        // returned as the password.
        if (s.Login == LoginMethod.Anonymous) return App.Settings.AnonymousEmail;
        var p = Secrets.Unprotect(s.PasswordProtected);
        // An empty unprotected value becomes null, so callers only need a null test to detect "no
        // password". Callers still let key-authenticated sites through on null.
        return string.IsNullOrEmpty(p) ? null : p;
    }

    /// <summary>Görevin bağlı yerel kökü hâlâ sabitlendiği yerde mi? İlk çalıştırmada
    /// kök sabitlenir ve görevler kaydedilir.</summary>
    private static bool VerifyTaskRoot(ScheduledTask t, Action<LogLevel, string> log, out string realRoot)
    {
        // realRoot is an out parameter, so it must be set before any return. Callers see "" when
        // verification fails.
        realRoot = "";
        // An empty pin means the task has never been pinned. This is recorded before Verify runs,
        // so the pin is saved only after the first successful verification.
        bool first = string.IsNullOrWhiteSpace(t.LocalRootPin);
        // The check fails when Verify returns false, and also when it succeeds but gives no
        // resolved root. Either case stops the run.
        if (!LocalRootPin.Verify(t.LocalPath, t.LocalRootPin, out realRoot, out var why)
            || string.IsNullOrEmpty(realRoot))
        {
            // If Verify gave no reason, a generic message for the path is used, so the preflight
            // message and the log line are never blank.
            if (why.Length == 0) why = LocalRootPin.Message(t.LocalPath);
            // PreflightMessage keeps the reason the task did not start. RunAsync clears it at the
            // start of every run.
            t.PreflightMessage = why;
            log(LogLevel.Error, string.Format(L10n.T("Görev '{0}': {1}"), t.Name, why));
            return false;
        }
        // On the first successful run the resolved root becomes the pin. Later runs then fail if
        // the folder resolves somewhere else. Save errors are swallowed, so the pin stays in
        // memory even if it cannot be written to disk.
        if (first)
        {
            t.LocalRootPin = realRoot;
            // Sabitleme oluştuğu anda diske işlenir.
            try { App.Tasks?.Save(); } catch { }
        }
        return true;
    }

    /// <returns>true = başarılı; runId bu çalıştırmanın aktarımlarını etiketler,
    /// ct iptali yedek/doğrulama işlerine de yayılır.</returns>
    public static async Task<bool> RunAsync(ScheduledTask t, Action<LogLevel, string> log, Guid runId,
                                            CancellationToken ct = default)
    {
        log(LogLevel.Info, string.Format(L10n.T("Zamanlanmış görev başlıyor: {0} ({1})"), t.Name, t.KindLabel));
        // Clearing the message first stops a reason from an earlier run from outliving a
        // successful one.
        t.PreflightMessage = null;
        // Any exception from a runner, including OperationCanceledException, is caught below,
        // logged with its message and turned into false. Callers therefore get false instead of an
        // exception.
        try
        {
            // Yedek ve yerel kaynaklı kasa yedeğinde yerel kök burada denetlenir;
            // site kaynaklı kasa yedeğinde yerel okuma yapılmadığından denetim atlanır.
            if ((t.Kind == TaskKind.Backup
                 || (t.Kind == TaskKind.VaultBackup && !t.SourceIsSite))
                && !string.IsNullOrWhiteSpace(t.LocalPath) && Directory.Exists(t.LocalPath)
                && !VerifyTaskRoot(t, log, out _))
                return false;
            // Kinds without their own case, including SyncUpload, fall through to RunSync.
            // Distribute gets no cancellation token. When LocalPath is blank or missing, the root
            // check above is skipped and each runner handles it; RunBackup, for example, may
            // create the folder.
            return t.Kind switch
            {
                TaskKind.Distribute => await RunDistribute(t, log, runId),
                TaskKind.Backup => await RunBackup(t, log, ct),
                TaskKind.Verify => await RunVerify(t, log, runId, ct),
                TaskKind.VaultBackup => await RunVaultBackup(t, log, ct),
                _ => await RunSync(t, log, runId, ct),
            };
        }
        catch (Exception ex)
        {
            log(LogLevel.Error, string.Format(L10n.T("Görev '{0}': {1}"), t.Name, ex.Message));
            return false;
        }
    }

    /// <summary>Hedef sitelerin yerel kökle aynı olup olmadığına bakar. Sorun varsa ve
    /// otomatik onarım açıksa düzeltilebilir dosyaları yeniden yüklemek üzere kuyruğa alır
    /// ve bitmelerini bekler. Belirsiz sonuçlar ve yalnız-uzak dosyalar üzerine yazılmaz.</summary>
    private static async Task<bool> RunVerify(ScheduledTask t, Action<LogLevel, string> log, Guid runId,
                                              CancellationToken ct)
    {
        // A missing folder fails before VerifyTaskRoot runs, so no pin is ever captured for a path
        // that does not exist.
        if (string.IsNullOrWhiteSpace(t.LocalPath) || !Directory.Exists(t.LocalPath))
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': yerel klasör yok ({1})."), t.Name, t.LocalPath));
            return false;
        }
        // Each site is compared with the resolved, pinned root in realRoot, not with the raw
        // LocalPath.
        if (!VerifyTaskRoot(t, log, out var realRoot)) return false;
        // Ids with no matching site are dropped without a message. Order follows TargetSiteIds,
        // and a duplicate id would be verified twice.
        var sites = t.TargetSiteIds
            .Select(id => App.Sites.Root.AllSites().FirstOrDefault(s => s.Id == id))
            .Where(s => s != null).Select(s => s!).ToList();
        if (sites.Count == 0)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': hedef site yok."), t.Name));
            return false;
        }

        var results = new List<FleetVerify.SiteResult>();
        foreach (var site in sites)
        {
            // Cancellation is checked between sites. The exception is caught in RunAsync, which
            // turns it into false.
            ct.ThrowIfCancellationRequested();
            var pw = FleetSelect.ResolvePassword(site);
            // A site with no resolved password is not contacted. It is recorded as an error
            // result, so it still counts as bad below.
            if (pw == null)
            {
                log(LogLevel.Warn, string.Format(L10n.T("  {0}: parola kayıtlı değil, atlandı."), site.Name));
                results.Add(new FleetVerify.SiteResult { SiteName = site.Name, Error = L10n.T("parola yok") });
                continue;
            }
            // The task's compare mode, the extras-report flag and the site's own transfer filter
            // all decide what counts as a difference for this site.
            var r = await FleetVerify.VerifyTreeAsync(site, pw, realRoot, t.RemotePath, t.Compare,
                                                      t.ReportExtras, TransferFilter.For(site), ct, log);
            results.Add(r);
            log(r.AllOk ? LogLevel.Info : LogLevel.Warn, "  " + site.Name + ": " + r.Summary);
        }

        // The bad count includes sites skipped for a missing password. Example: with three sites,
        // one without a password and one with a mismatch, bad is 2 and the log says "2/3".
        var bad = results.Count(r => !r.AllOk);
        if (bad == 0)
        {
            log(LogLevel.Info, string.Format(L10n.T("Görev '{0}': {1} sitenin hepsi tamam."), t.Name, results.Count));
            return true;
        }
        log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1}/{2} sitede SORUN VAR."), t.Name, bad, results.Count));
        // Only files in a state other than Same, on sites that failed, are listed.
        foreach (var r in results.Where(r => !r.AllOk))
            foreach (var f in r.Files.Where(f => f.State != FleetVerify.FileState.Same))
                log(LogLevel.Warn, string.Format(L10n.T("    {0} — {1}: {2}"), r.SiteName, f.RemotePath, f.Note));
        // Without AutoFix, any problem found makes the task fail.
        if (!t.AutoFix) return false;

        // Fixable returns (site name, file) pairs. An empty result means the problems need manual
        // attention.
        var fixes = FleetVerify.Fixable(results);
        if (fixes.Count == 0)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': kendiliğinden düzeltilebilecek dosya yok (belirsiz sonuçlar ve fazladan dosyalar üzerine yazılmaz)."), t.Name));
            return false;
        }

        var upload = new List<TransferItem>();
        foreach (var (siteName, f) in fixes)
        {
            // Pairs are matched back to sites by name among this run's targets. Pairs whose site
            // or password no longer resolves are skipped without a message.
            var site = sites.FirstOrDefault(s => s.Name == siteName);
            if (site == null) continue;
            var pw = FleetSelect.ResolvePassword(site);
            if (pw == null) continue;
            // The local file's length is read when the item is built. If the file has vanished,
            // FileInfo.Length throws, and RunAsync reports that as a failure.
            upload.Add(new TransferItem
            {
                Site = site,
                Password = pw,
                Direction = TransferDirection.Upload,
                LocalPath = f.LocalPath,
                RemotePath = f.RemotePath,
                Size = new FileInfo(f.LocalPath).Length,
                RunId = runId,
                LocalRoot = t.LocalPath,
                LocalRootPin = t.LocalRootPin,
                RemoteRoot = RemotePath.Normalize(t.RemotePath),
            });
        }

        // All repair uploads carry this runId, so the wait below covers exactly these items.
        App.Queue.EnqueueRange(upload);
        log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1} dosya yeniden yüklenmek üzere kuyruğa alındı."), t.Name, upload.Count));
        // The method waits until the queue finishes this run, counts the items that did not
        // succeed, then forgets the run so the queue stops tracking it.
        await App.Queue.WaitForRunAsync(runId, ct);
        var failed = App.Queue.NonSuccessCountForRun(runId);
        App.Queue.ForgetRun(runId);
        if (failed > 0)
            log(LogLevel.Error, string.Format(L10n.T("Görev '{0}': {1} düzeltme aktarımı başarısız."), t.Name, failed));
        // The result is false even when every repair succeeds, because this run found problems.
        // Only a run where every site was fine returns true.
        return false;
    }

    /// <summary>
    /// Backs up each target site into LocalPath. It counts successes and failures per site, and
    /// only cancellation stops the loop early.
    /// </summary>
    private static async Task<bool> RunBackup(ScheduledTask t, Action<LogLevel, string> log, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(t.LocalPath))
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': yedek klasörü belirtilmemiş."), t.Name));
            return false;
        }
        // Sites are resolved with ResolveTargets, so TargetSiteIds takes precedence over SiteId.
        var targets = BackupTargets(t);
        if (targets.Count == 0)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': site bulunamadı."), t.Name));
            return false;
        }

        // An existing pin is used as it is. Only when there is none is the folder created and a
        // pin captured.
        var root = t.LocalRootPin;
        if (string.IsNullOrWhiteSpace(root))
        {
            try
            {
                // The folder is created only when ValidateRootChain reports no problem. Errors
                // here are ignored, and Capture below decides whether a pin can be made.
                if (!Directory.Exists(t.LocalPath) && LocalPathSafety.ValidateRootChain(t.LocalPath, out _) is null)
                    Directory.CreateDirectory(t.LocalPath);
            }
            catch { }
            // If Capture returns null, no pin is saved. The backup still runs, with a null
            // expectedPin.
            root = LocalRootPin.Capture(t.LocalPath, out _);
            if (root != null)
            {
                t.LocalRootPin = root;
                try { App.Tasks?.Save(); } catch { }
            }
        }
        // The run is registered as background work linked to ct. Its Token drives every site, and
        // the scope is disposed when the method exits.
        using var runScope = BackgroundWork.Register(L10n.T("Yedek: ") + t.Name, ct);
        var ok = 0;
        var fail = 0;
        foreach (var site in targets)
        {
            runScope.Token.ThrowIfCancellationRequested();
            var pw = ResolvePassword(site);
            // Key-authenticated sites continue without a password. Other sites count as failures
            // without being contacted.
            if (pw == null && !site.UsesKeyAuth)
            {
                log(LogLevel.Warn, string.Format(L10n.T("  {0}: parola yok, atlandı."), site.Name));
                fail++;
                continue;
            }

            try
            {
                // pw ?? "" turns the null password of a key-authenticated site into an empty
                // string. The pin captured or loaded above goes in as expectedPin.
                var r = await BackupService.RunAsync(site, pw ?? "", t.RemotePath, t.LocalPath,
                                                     t.KeepCount, t.Compress, TransferFilter.For(site), log,
                                                     runScope.Token, expectedPin: root);
                log(r.Ok ? LogLevel.Info : LogLevel.Warn, "  " + site.Name + ": " + r.Summary);
                if (r.Ok) ok++; else fail++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the whole task stops instead of counting the site as
                // failed. Any other exception is a per-site failure, and the loop continues.
                throw;
            }
            catch (Exception ex)
            {
                log(LogLevel.Error, string.Format(L10n.T("  {0}: yedek başarısız — {1}"), site.Name, ex.Message));
                fail++;
            }
        }
        // A summary is logged only for multi-site runs, because a single site already logged its
        // own line. Example: 3 targets, 2 succeed and 1 fails, so the log reads "2/3" followed by
        // ", 1" failed.
        if (targets.Count > 1)
            log(fail == 0 ? LogLevel.Info : LogLevel.Warn,
                string.Format(L10n.T("Görev '{0}': {1}/{2} site yedeklendi"), t.Name, ok, targets.Count)
                + (fail > 0 ? string.Format(L10n.T(", {0} başarısız."), fail) : "."));
        // A single failed site makes the whole task fail.
        return fail == 0;
    }

    /// <summary>Bir siteden ya da yerel klasörden alınan yedeği şifreli kasaya yazar.
    /// Korumalar VaultJob'dadır — zamanlanmış görev aynı yolu kullanır.</summary>
    private static async Task<bool> RunVaultBackup(ScheduledTask t, Action<LogLevel, string> log, CancellationToken ct)
    {
        // One site list snapshot is used to look up both the vault site and the source site.
        var all = App.Sites.Root.AllSites().ToList();
        var vault = all.FirstOrDefault(s => s.Id == t.VaultSiteId);
        if (vault == null) { log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': kasa sitesi bulunamadı."), t.Name)); return false; }
        Site? source = null;
        // Site-bazlı yedekleme: kaynak siteden çek; yoksa yerel klasör kullanılır.
        if (t.SourceIsSite)
        {
            source = all.FirstOrDefault(s => s.Id == t.SiteId);
            if (source == null)
            {
                log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': site bulunamadı."), t.Name));
                return false;
            }
        }
        else
        {
            // Only existence is checked for a local source. RunAsync has already checked its root
            // pin.
            if (!System.IO.Directory.Exists(t.LocalPath))
            {
                log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': kaynak klasör bulunamadı: {1}"), t.Name, t.LocalPath));
                return false;
            }
        }
        // The vault password is stored on the task, separately from site passwords. An empty or
        // missing value stops the job.
        var vaultPw = Secrets.Unprotect(t.VaultPasswordProtected);
        if (string.IsNullOrEmpty(vaultPw))
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': kasa parolası kayıtlı değil."), t.Name));
            return false;
        }
        using var runScope = BackgroundWork.Register(string.Format(L10n.T("Şifreli yedek: {0}"), t.Name), ct);
        // A null SourceSite means a local source. SourcePath then holds LocalPath, otherwise the
        // remote path on the source site.
        var spec = new Vault.VaultJobSpec
        {
            VaultSite = vault,
            VaultPath = t.VaultPath,
            VaultPassword = vaultPw,
            SourceSite = source,
            SourcePath = t.SourceIsSite ? t.RemotePath : t.LocalPath,
            Excludes = t.Excludes,
            Retention = new Vault.RetentionPolicy { Daily = t.KeepDaily, Weekly = t.KeepWeekly, Monthly = t.KeepMonthly },
        };
        // The job gets FleetSelect.ResolvePassword as a delegate so it can resolve credentials for
        // the vault and source sites itself. The cast fixes the delegate type. No local root is
        // passed.
        var r = await Vault.VaultJob.RunAsync(spec, (Func<Site, string?>)FleetSelect.ResolvePassword, log,
                                              localRoot: null, runScope.Token);
        log(r.Ok ? LogLevel.Info : LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1}"), t.Name, r.Summary));
        return r.Ok;
    }
    /// <summary>Yedeği alınacak siteler: çok siteli (TargetSiteIds) varsa onlar,
    /// yoksa tekil SiteId; ikisi de yoksa boş liste.</summary>
    private static List<Site> BackupTargets(ScheduledTask t)
    {
        // Builds a fresh list of all sites for each call.
        return ResolveTargets(t, App.Sites.Root.AllSites().ToList());
    }

    /// <summary>Görevin hedef sitelerini çözer: çok siteli (TargetSiteIds) varsa onlar,
    /// yoksa tekil SiteId; ikisi de yoksa boş liste.</summary>
    public static List<Site> ResolveTargets(ScheduledTask t, IReadOnlyList<Site> all)
    {
        // A non-empty TargetSiteIds always wins. Example: two ids that both no longer exist give
        // an empty list, and SiteId is not consulted.
        if (t.TargetSiteIds.Count > 0)
            return t.TargetSiteIds.Select(id => all.FirstOrDefault(s => s.Id == id))
                                  .Where(s => s != null).Select(s => s!).ToList();
        // Falls back to the single SiteId, giving a one-item list or an empty one.
        var one = all.FirstOrDefault(s => s.Id == t.SiteId);
        return one != null ? new List<Site> { one } : new List<Site>();
    }

    /// <summary>
    /// Mirrors one site against the pinned local root in the direction set by the task kind. It
    /// scans both sides, plans the transfers, queues them under runId, and returns before they run.
    /// </summary>
    private static async Task<bool> RunSync(ScheduledTask t, Action<LogLevel, string> log, Guid runId,
                                            CancellationToken ct)
    {
        // Only SiteId is used here; TargetSiteIds plays no part in sync.
        var site = App.Sites.Root.AllSites().FirstOrDefault(s => s.Id == t.SiteId);
        if (site == null)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': site bulunamadı."), t.Name));
            return false;
        }
        var pw = ResolvePassword(site);
        // Key-authenticated sites may continue without a password.
        if (pw == null && !site.UsesKeyAuth)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1} parolası yok, atlandı."), t.Name, site.Name));
            return false;
        }
        if (!Directory.Exists(t.LocalPath))
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': yerel klasör yok: {1}"), t.Name, t.LocalPath));
            return false;
        }
        // From here on, local files are read under realRoot. Queued items still carry LocalPath
        // and the pin so each transfer can be checked again.
        if (!VerifyTaskRoot(t, log, out var realRoot)) return false;

        // The same site filter decides what is included on both the local and the remote side.
        var filter = TransferFilter.For(site);
        // Every kind that reaches RunSync other than SyncUpload downloads.
        var upload = t.Kind == TaskKind.SyncUpload;

        // The client is created before the try block so the finally block can dispose it on every
        // path.
        var client = RemoteClientFactory.Create(site, pw ?? "");
        try
        {
            await client.ConnectAsync(ct);

            // Both maps are keyed by '/'-joined relative paths compared ordinally, so local and
            // remote keys can be matched directly.
            var local = new Dictionary<string, (long, DateTime)>(StringComparer.Ordinal);
            ScanLocal(realRoot, "", local, filter);

            var remote = new Dictionary<string, (long, DateTime?)>(StringComparer.Ordinal);
            // A one-element array gives all recursive ScanRemote calls one shared flag to clear,
            // since async methods cannot take ref parameters.
            var scanOk = new[] { true };
                var skippedRemotePrefixes = new MirrorPlan.SkippedPaths();
            // Remote names rejected by IsUnsafeName are collected here and only count against
            // downloads.
            var unsafeRemoteNames = new HashSet<string>(StringComparer.Ordinal);
            var taskGuard = new RemoteLinkGuard(client);
            var uzakKok = RemotePath.Normalize(t.RemotePath);
            var guardNotes = new List<string>();
            // The root is checked only when it is not "/". The default result is never read for
            // "/" because the same condition guards its use.
            var rootChk = uzakKok != "/" ? await taskGuard.CheckRootAsync(uzakKok, ct) : default;
            if (uzakKok != "/" && !rootChk.Safe)
                guardNotes.Add(rootChk.DescribeSyncRoot(uzakKok));
            // The scan starts at the normalized remote root with an empty relative prefix. Skipped
            // subtrees, unsafe names and notes build up in the shared collections.
            await ScanRemote(client, uzakKok, "", remote, filter, ct, scanOk, skippedRemotePrefixes,
                             unsafeRemoteNames, taskGuard, guardNotes);
            // Link notes from the root check and from the scan are logged only after the whole
            // tree has been walked.
            foreach (var g in guardNotes) log(LogLevel.Warn,
                string.Format(L10n.T("Görev '{0}': {1}"), t.Name, g));
                // Any note from the filter about unknown entries is logged with the task name.
                var filterUnknown = filter.UnknownNote();
                if (filterUnknown != null)
                    log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': "), t.Name) + filterUnknown);
            // An incomplete scan could plan transfers from a partial tree, so it blocks the run,
            // with one exception below.
            if (!scanOk[0])
            {
                // Eksik taranmış bir ağaca göre aktarım yapılmaz; yalnız yüklemede
                // uzak kök henüz yoksa uzak taraf boş sayılır.
                if (upload && await RootMissingAsync(client, uzakKok, ct))
                {
                    log(LogLevel.Info,
                        string.Format(L10n.T("Görev '{0}': uzak hedef klasör ({1}) henüz yok; yükleme oluşturacak."),
                                      t.Name, uzakKok));
                    // When uploading to a root that does not exist yet, the remote side is treated
                    // as empty, so every local file is queued.
                    remote.Clear();
                    scanOk[0] = true;
                }
                else
                {
                    log(LogLevel.Warn,
                        string.Format(L10n.T("Görev '{0}': uzak tarama eksik/hatalı tamamlandı; eksik plana göre aktarım YAPILMADI. Sonraki çalıştırmada yeniden denenir."),
                                      t.Name));
                    // The connection is closed before returning; the finally block still disposes
                    // the client.
                    try { await client.DisconnectAsync(); } catch { }
                    return false;
                }
            }

            var items = new List<TransferItem>();
            // For uploads only skipped remote prefixes are counted as blocked; unsafe remote names
            // do not block anything.
            var blocked = skippedRemotePrefixes.Count;
            if (upload)
            {
                var st = App.Settings;
                // The mapper turns each local relative path into the remote name it will have.
                // "AsIs" is passed through unchanged.
                var mapper = QueuePrep.UploadTargetMapper.For(site, st, "AsIs");
                foreach (var (rel, (size, time)) in local)
                {
                    // Both the local path and its mapped remote name are checked against skipped
                    // subtrees. The mapped name is the one looked up in the remote map.
                    var hedef = mapper.Map(rel, size);
                    if (UnderSkippedRemotePrefix(rel, skippedRemotePrefixes)
                        || UnderSkippedRemotePrefix(hedef, skippedRemotePrefixes))
                        continue;   // atlanan uzak dizinin altı
                    // A file is skipped only when it exists remotely, OnlyChanged is set and
                    // UnchangedAsync agrees. The mapped name is passed so a content comparison
                    // reads the right remote file.
                    if (remote.TryGetValue(hedef, out var r) && t.OnlyChanged
                        && await UnchangedAsync(client, t, realRoot, rel, size, time, r.Item1, r.Item2, ct, log, hedef))
                        continue;
                    items.Add(new TransferItem
                    {
                        Site = site,
                        Password = pw ?? "",
                        Direction = TransferDirection.Upload,
                        RunId = runId,
                        LocalPath = Path.Combine(realRoot, rel.Replace('/', Path.DirectorySeparatorChar)),
                        RemotePath = RemotePath.Combine(RemotePath.Normalize(t.RemotePath), rel),
                        Size = size,
                        LocalRoot = t.LocalPath,
                        LocalRootPin = t.LocalRootPin,
                        RemoteRoot = uzakKok,
                    });
                }
            }
            else
            {
                // Counts how many remote keys collapse onto each local path under case-insensitive
                // comparison. Example: "A/x.txt" and "a/x.txt" both map to a count of 2, and both
                // are skipped below.
                var byLocal = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in remote.Keys)
                {
                    var key = k.Replace('/', Path.DirectorySeparatorChar);
                    byLocal[key] = byLocal.TryGetValue(key, out var c) ? c + 1 : 1;
                }
                // A second collision check runs on the paths ValidateDownload returns, for clashes
                // that appear only after resolution.
                var seenLocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var unsafeSkipped = 0;
                var caseSkipped = 0;
                // For downloads, unsafe remote names count as blocked as well as skipped subtrees.
                blocked = skippedRemotePrefixes.Count + unsafeRemoteNames.Count;
                foreach (var (rel, (rsize, rtime)) in remote)
                {
                    // Yalnız büyük/küçük harfle ayrılan uzak adlar yerelde aynı yola düşer;
                    // çakışan küme hiç aktarılmaz.
                    var localKey = rel.Replace('/', Path.DirectorySeparatorChar);
                    if (byLocal.TryGetValue(localKey, out var group) && group > 1) { caseSkipped++; continue; }
                    // An unchanged file is skipped only when a local copy exists and OnlyChanged
                    // is set.
                    if (local.TryGetValue(rel, out var self) && t.OnlyChanged
                        && await UnchangedAsync(client, t, realRoot, rel, self.Item1, self.Item2, rsize, rtime, ct, log)) continue;
                    var full = Path.Combine(realRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    // ValidateDownload returns null for a target that goes through a link or
                    // leaves the root. Such files are counted and never queued.
                    var localFull = LocalPathSafety.ValidateDownload(realRoot, full, out _);
                    if (localFull is null) { unsafeSkipped++; continue; }   // bağlantılı/kök dışı yol
                    // If an earlier item already resolved to the same local path, this one is
                    // counted as a name collision.
                    if (!seenLocal.Add(localFull)) { caseSkipped++; continue; }
                    items.Add(new TransferItem
                    {
                        Site = site,
                        Password = pw ?? "",
                        Direction = TransferDirection.Download,
                        RunId = runId,
                        LocalPath = localFull,
                        RemotePath = RemotePath.Combine(RemotePath.Normalize(t.RemotePath), rel),
                        Size = rsize,
                        Modified = rtime,
                        LocalRoot = t.LocalPath,
                        LocalRootPin = t.LocalRootPin,
                    });
                }
                // Example: 1 skipped prefix, 2 unsafe names, 1 unsafe path and 2 collisions give
                // blocked = 1 + 2 + 1 + 2 = 6. The log line shows 2 for security or link reasons
                // and 2 for name collisions.
                blocked += unsafeSkipped + caseSkipped;
                if (blocked > 0)
                    log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1} güvenlik/bağlantı, {2} ad çakışması nedeniyle atlandı."), t.Name, unsafeSkipped + skippedRemotePrefixes.Count, caseSkipped));
            }

            // The scanning connection is closed before anything is queued.
            await client.DisconnectAsync();

            if (items.Count == 0)
            {
                // When nothing is left to transfer but files were blocked, the result is
                // incomplete and the run fails.
                if (blocked > 0)
                {
                    log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': aktarılacak dosya kalmadı; {1} dosya engellendiği için sonuç EKSİK."), t.Name, blocked));
                    return false;
                }
                log(LogLevel.Info, string.Format(L10n.T("Görev '{0}': fark yok, her şey güncel."), t.Name));
                return true;          // boş çalıştırma bir arızayı tutmasın
            }
            // Items are queued and the method does not wait for them; their outcome is tracked
            // under runId.
            App.Queue.EnqueueRange(items);
            log(LogLevel.Info, string.Format(L10n.T(upload
                    ? "Görev '{0}': {1} dosya yükleme kuyruğuna eklendi."
                    : "Görev '{0}': {1} dosya indirme kuyruğuna eklendi."),
                t.Name, items.Count));
            // Even with transfers queued, any blocked file makes the run count as partial and
            // return false.
            if (blocked > 0)
            {
                log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': {1} dosya engellendi; sonuç kısmi."), t.Name, blocked));
                return false;
            }
            return true;
        }
        finally
        {
            // The client is disposed on every exit from the try block, including exceptions.
            if (client != null)
                await client.DisposeAsync();
        }
    }

    /// <summary>Dağıtma: yerel kökteki düz dosyaları (geçici dosyalar ve bağlantılar
    /// hariç, site süzgecinden geçenler) seçili sitelere yüklemek üzere kuyruğa alır.</summary>
    private static Task<bool> RunDistribute(ScheduledTask t, Action<LogLevel, string> log, Guid runId)
    {
        // The work is synchronous, so results are wrapped with Task.FromResult.
        if (!Directory.Exists(t.LocalPath))
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': yerel klasör yok: {1}"), t.Name, t.LocalPath));
            return Task.FromResult(false);
        }
        if (!VerifyTaskRoot(t, log, out var realRoot)) return Task.FromResult(false);
        // Only files directly in realRoot are taken, with no recursion. A file whose link check
        // throws is left out.
        var files = Directory.EnumerateFiles(realRoot)
                             .Where(f => !LocalStaging.IsTempName(Path.GetFileName(f)))
                             .Where(f => { try { return !LocalPathSafety.IsLink(new FileInfo(f)); } catch { return false; } })
                             .ToList();
        var remoteDir = RemotePath.Normalize(t.RemotePath);
        var items = new List<TransferItem>();
        var sitesOk = 0;
        var fileCount = 0;
        var anyProcess = false; // Süzgeçten sonra herhangi bir hedefe dosya kaldı mı?
        // Unknown target ids are skipped without a message.
        foreach (var id in t.TargetSiteIds)
        {
            var site = App.Sites.Root.AllSites().FirstOrDefault(s => s.Id == id);
            if (site == null) continue;
            var filter = TransferFilter.For(site);
            // Each site applies its own filter, so sites can receive different subsets of the same
            // files.
            var mine = files.Where(f => !filter.Skip(new FileInfo(f))).ToList();
            if (filter.UnknownNote() is { } unkNote)
                log(LogLevel.Warn, "  " + site.Name + ": " + unkNote);
            if (mine.Count == 0) continue;
            anyProcess = true;   // Bu hedefe en az bir dosya kaldı (parola yoksa atlansa bile).
            var pw = ResolvePassword(site);
            if (pw == null && !site.UsesKeyAuth)
            {
                log(LogLevel.Warn, string.Format(L10n.T("  {0}: parola yok, atlandı."), site.Name));
                continue;
            }
            sitesOk++;
            // fileCount holds the largest per-site count. Example: site A keeps 5 files and site B
            // keeps 3, so fileCount is 5, sitesOk is 2 and items is 8. Since 8 is not 5 × 2, the
            // second message is used.
            fileCount = Math.Max(fileCount, mine.Count);
            foreach (var f in mine)
                items.Add(new TransferItem
                {
                    Site = site,
                    Password = pw ?? "",
                    Direction = TransferDirection.Upload,
                    RunId = runId,
                    LocalPath = f,
                    RemotePath = RemotePath.Combine(remoteDir, Path.GetFileName(f)),
                    Size = new FileInfo(f).Length,
                    LocalRoot = t.LocalPath,
                    LocalRootPin = t.LocalRootPin,
                    RemoteRoot = remoteDir,
                });
        }
        // No file passed any site's filter.
        if (!anyProcess)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': dağıtılacak dosya yok (filtre sonrası)."), t.Name));
            return Task.FromResult(false);
        }
        // Files remained, but every site that had files lacked credentials.
        if (items.Count == 0)
        {
            log(LogLevel.Warn, string.Format(L10n.T("Görev '{0}': uygun hedef site yok."), t.Name));
            return Task.FromResult(false);
        }
        App.Queue.EnqueueRange(items);
        // The product form is logged only when each accepted site received the same number of
        // files.
        if (items.Count == fileCount * sitesOk)
            log(LogLevel.Info, string.Format(L10n.T("Görev '{0}': {1} dosya × {2} site = {3} yükleme kuyruğa eklendi."), t.Name, fileCount, sitesOk, items.Count));
        else
            log(LogLevel.Info, string.Format(L10n.T("Görev '{0}': {1} site için {2} yükleme kuyruğa eklendi (site süzgeçleri farklı)."), t.Name, sitesOk, items.Count));
        return Task.FromResult(true);
    }

    /// <summary>Yerel ve uzak dosya aynı mı? Önce karşılaştırma kipine göre boyut/zaman
    /// bakılır; kip Hash ise içerik de karşılaştırılır.</summary>
    private static async Task<bool> UnchangedAsync(IRemoteClient client, ScheduledTask t, string realRoot,
        string rel, long localSize, DateTime localTime, long remoteSize, DateTime? remoteTime,
        CancellationToken ct, Action<LogLevel, string> log, string? remoteRel = null)
    {
        // The cheap size and time check runs first. Only if it says "same" is content compared.
        if (!SyncCompare.LooksSame(t.Compare, localSize, localTime, remoteSize, remoteTime)) return false;
        if (t.Compare != CompareMode.Hash) return true;
        // The remote path uses remoteRel when an upload mapped the name to something else. The
        // local path always comes from rel.
        var same = (await SyncCompare.SameContentAsync(client, RemotePath.Combine(RemotePath.Normalize(t.RemotePath), remoteRel ?? rel),
            remoteSize, Path.Combine(realRoot, rel.Replace('/', Path.DirectorySeparatorChar)), ct, log)).Same;
        return same;
    }

    /// <summary>
    /// Walks the local tree depth-first and records each included file's size and last-write time
    /// under its '/'-joined relative path.
    /// </summary>
    private static void ScanLocal(string dir, string rel, Dictionary<string, (long, DateTime)> map,
                                  TransferFilter filter)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            var i = new FileInfo(f);
            // Filtered files, temporary staging files and links are left out.
            if (!filter.Skip(i) && !LocalStaging.IsTempName(i.Name) && !LocalPathSafety.IsLink(i))
                map[rel.Length == 0 ? i.Name : rel + "/" + i.Name] = (i.Length, i.LastWriteTime);
        }
        foreach (var d in Directory.EnumerateDirectories(dir))
        {
            var n = Path.GetFileName(d);
            // Folders are filtered by name alone.
            if (filter.SkipFolder(n)) continue;
            // If the link check itself throws, the error is ignored and the folder is still
            // scanned.
            try { if (LocalPathSafety.IsLink(new DirectoryInfo(d))) continue; } catch { }
            ScanLocal(d, rel.Length == 0 ? n : rel + "/" + n, map, filter);
        }
    }

    /// <summary>Uzak hedef klasör var mı? Üst dizini listeler ve hedef adıyla bir KLASÖR arar.
    /// Listeleme hatası "yok" sayılmaz.</summary>
    private static async Task<bool> RootMissingAsync(IRemoteClient client, string dir, CancellationToken ct)
    {
        // The root "/" is never missing, so this returns false for it.
        if (dir == "/") return false;         // /  her zaman vardır
        try
        {
            var parent = RemotePath.Parent(dir);
            // Ham listeden bakılır; obnoTraignore'un kökü filtrelemesi varlığını yok ETMEZ.
            var items = await client.ListAsync(parent, ct);
            var name = RemotePath.Name(dir);
            // Only a directory with exactly this name, compared ordinally, counts as present. A
            // plain file with the same name still gives true.
            return !items.Any(e => e.IsDirectory && string.Equals(e.Name, name, StringComparison.Ordinal));
        }
        catch
        {
            // A listing error returns false, so an unreachable root is never treated as empty and
            // uploaded over.
            return false;   // hata "yok" sayılmaz
        }
    }

    /// <summary>
    /// A path counts as skipped when it lies under any recorded skipped subtree.
    /// </summary>
    private static bool UnderSkippedRemotePrefix(string rel, MirrorPlan.SkippedPaths prefixes) =>
        prefixes.Covers(rel);
    /// <summary>
    /// Walks the remote tree depth-first, filling map with file sizes and optional times. It
    /// records link and unsafe entries instead of following them, and clears scanOk[0] whenever
    /// part of the tree is not covered.
    /// </summary>
    private static async Task ScanRemote(IRemoteClient client, string dir, string rel,
                                         Dictionary<string, (long, DateTime?)> map, TransferFilter filter,
                                         CancellationToken ct, bool[] scanOk,
                                         MirrorPlan.SkippedPaths skippedPrefixes,
                                         ISet<string> unsafeNames,
                                         RemoteLinkGuard guard,
                                         List<string>? notes = null)
    {
        System.Collections.Generic.IReadOnlyList<RemoteEntry> items;
        // A listing failure clears the shared flag and abandons only this branch; sibling branches
        // go on scanning.
        try { items = await client.ListAsync(dir, ct); }
        catch
        {
            scanOk[0] = false;          // tarama eksik kaldı
            return;                     // listelenemeyen dalın altı zaten sonuçsuz kalır
        }

        foreach (var e in items)
        {
            // Relative keys are '/'-joined so they match the keys from ScanLocal.
            var childRel = string.IsNullOrEmpty(rel) ? e.Name : rel + "/" + e.Name;
            // Açık bağlantı olan girdiler taranmaz; altı atlanmış sayılır.
            if (RemoteScanOrder.ExplicitLink(e, childRel, out var skipNote))
            {
                // Explicit links are handled before the filter, so they are recorded and noted
                // even when the filter would have skipped them.
                skippedPrefixes.Add(childRel);
                notes?.Add(skipNote!);
                continue;
            }
            // Filtered entries are dropped without being recorded anywhere.
            if (filter.Skip(e)) continue;
            // Unsafe names are recorded and neither descended into nor added to the map.
            if (RemotePath.IsUnsafeName(e.Name)) { unsafeNames.Add(childRel); continue; }
            // Fazla derin dizin: tarama eksik sayılır.
            if (e.IsDirectory && RemotePath.TooDeep(e.FullPath)) { scanOk[0] = false; continue; }
            // Güvenli olmayan dizin bağlantısı: altı atlanır ve not düşülür.
            if (e.IsDirectory && guard != null
                && (await guard.CheckAsync(dir, e.FullPath, ct)) is { Safe: false } chk)
            {
                // A directory link the guard reports as unsafe is recorded as a skipped subtree,
                // with a note describing it.
                skippedPrefixes.Add(childRel);
                notes?.Add(chk.Describe(childRel));
                continue;
            }
            // Safe directories are scanned recursively with the same shared collections. Files are
            // stored with their size and nullable modification time.
            if (e.IsDirectory)
                await ScanRemote(client, e.FullPath, childRel, map, filter, ct, scanOk, skippedPrefixes,
                                 unsafeNames, guard, notes);
            else
                map[childRel] = (e.Size, e.Modified);
        }
    }
}
