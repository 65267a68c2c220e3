using System.Collections.ObjectModel;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// The transfer queue (App.Queue). Items run on worker tasks, at most GlobalMaxConcurrent at once
/// and the site's MaxConnections per site, each over a connection of that site kept for the next
/// item. The queue grid binds to <see cref="Items"/>, which changes only under
/// <see cref="SyncRoot"/> (the GUI hands that lock to BindingOperations.EnableCollectionSynchronization);
/// the items' own fields raise their changes from the worker threads.
/// </summary>
public sealed class TransferQueue
{
    /// <summary>Lock for <see cref="Items"/> and the queue's own state.</summary>
    public object SyncRoot { get; } = new();

    public ObservableCollection<TransferItem> Items { get; } = new();

    /// <summary>While paused no new item starts; running ones finish.</summary>
    public bool Paused { get; private set; }

    /// <summary>True while an item waits or runs.</summary>
    public bool Busy { get { lock (SyncRoot) return Items.Any(Pending); } }

    /// <summary>Queue messages for the log panel.</summary>
    public event Action<LogLevel, string>? Log;

    /// <summary>
    /// Raised once the queue has run dry after transferring: the action to take
    /// (AfterTransfers.Effective) and a one-line summary for the countdown or notice.
    /// </summary>
    public event Action<AfterTransfersAction, string>? Drained;

    /// <summary>
    /// Asks the user about a conflict: item, facts, reason → (rule, apply to all); a null rule
    /// cancels the item. The GUI sets it to ConflictDialog.Ask; without it the rule set for an
    /// unanswered prompt (OverwritePromptTimeoutRule) decides.
    /// </summary>
    public Func<TransferItem, SmartOverwrite.Facts, string, (OverwriteRule? Rule, bool ApplyAll)>? AskConflict { get; set; }

    /// <summary>
    /// A run's tallies (TransferItem.RunId), kept apart from Items so that clearing or
    /// auto-removing finished rows does not change what the run's owner reads.
    /// </summary>
    private sealed class Run
    {
        public int Pending, Failed, NonSuccess;
        public TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Dictionary<Guid, Run> _runs = new();
    private int _running;
    private readonly Dictionary<Guid, int> _runningPerSite = new();
    private readonly Dictionary<Guid, Stack<IRemoteClient>> _idle = new();
    /// <summary>Unique names picked by running items, so two of them never pick the same one.</summary>
    private readonly HashSet<string> _claims = new(StringComparer.Ordinal);
    /// <summary>Remote folders known to exist (site id | path) until the queue runs dry.</summary>
    private readonly HashSet<string> _dirs = new(StringComparer.Ordinal);
    /// <summary>Snapshot entries that could not be restored; saved again until UnrestoredKeepDays.</summary>
    private readonly List<QueueStore.Saved> _unrestored = new();
    /// <summary>A conflict answer given "for all", in force until the queue runs dry.</summary>
    private OverwriteRule? _applyAll;
    private readonly SemaphoreSlim _askGate = new(1, 1);
    private int _doneSinceDrain, _failedSinceDrain;
    private readonly Timer _saveTimer;

    public TransferQueue()
    {
        _saveTimer = new Timer(_ => Save());
    }

    private static bool Pending(TransferItem i) => i.Status is TransferStatus.Bekliyor or TransferStatus.Aktarılıyor;

    private void Emit(LogLevel level, string message) => Log?.Invoke(level, message);

    /// <summary>
    /// Adds items after the pre-queue rules (rename rules, preset pins: QueuePrep.Prepare). With
    /// "add paused" set, items added to an idle queue wait for Resume.
    /// </summary>
    public void EnqueueRange(IEnumerable<TransferItem> items)
    {
        var list = items.ToList();
        if (list.Count == 0) return;
        QueuePrep.Prepare(list, App.Settings, Emit);
        Add(list, App.Settings.QueueAddPaused);
    }

    private void Add(List<TransferItem> list, bool pause)
    {
        lock (SyncRoot)
        {
            if (pause && !Items.Any(Pending)) Paused = true;
            foreach (var it in list)
            {
                it.Status = TransferStatus.Bekliyor;
                if (it.RunId is { } id)
                {
                    if (!_runs.TryGetValue(id, out var run)) _runs[id] = run = new Run();
                    // A run that had finished waits again for its new items.
                    if (run.Pending == 0 && run.Done.Task.IsCompleted) run.Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    run.Pending++;
                }
                Items.Add(it);
            }
        }
        ScheduleSave();
        Pump();
    }

    public void Pause()
    {
        lock (SyncRoot) Paused = true;
    }

    public void Resume()
    {
        lock (SyncRoot) Paused = false;
        Pump();
    }

    /// <summary>A waiting item ends as İptal at once; a running one when its transfer stops.</summary>
    public void Cancel(TransferItem item)
    {
        lock (SyncRoot)
        {
            if (item.Status == TransferStatus.Aktarılıyor) { try { item.Cts?.Cancel(); } catch (ObjectDisposedException) { } return; }
            if (item.Status != TransferStatus.Bekliyor) return;
            item.Status = TransferStatus.İptal;
            item.Message = L10n.T("İptal edildi");
            Finished(item, TransferStatus.İptal);
        }
        AfterFinish();
    }

    public void CancelAll()
    {
        List<TransferItem> all;
        lock (SyncRoot) all = Items.Where(Pending).ToList();
        foreach (var it in all) Cancel(it);
    }

    /// <summary>Removes the rows that have ended (done, failed, cancelled, skipped).</summary>
    public void ClearFinished()
    {
        lock (SyncRoot)
            foreach (var it in Items.Where(i => !Pending(i)).ToList()) Items.Remove(it);
    }

    /// <summary>
    /// Completes when every item of the run has ended. A cancelled wait returns without throwing:
    /// the caller reads its own token.
    /// </summary>
    public async Task WaitForRunAsync(Guid runId, CancellationToken ct)
    {
        Task done;
        lock (SyncRoot)
        {
            if (!_runs.TryGetValue(runId, out var run) || run.Pending == 0) return;
            done = run.Done.Task;
        }
        try { await done.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>The run's items that ended in Hata.</summary>
    public int FailedCountForRun(Guid runId)
    {
        lock (SyncRoot) return _runs.TryGetValue(runId, out var r) ? r.Failed : 0;
    }

    /// <summary>The run's items that did not end in Tamamlandı, still waiting ones included.</summary>
    public int NonSuccessCountForRun(Guid runId)
    {
        lock (SyncRoot) return _runs.TryGetValue(runId, out var r) ? r.NonSuccess + r.Pending : 0;
    }

    public void ForgetRun(Guid runId)
    {
        lock (SyncRoot) _runs.Remove(runId);
    }

    /// <summary>
    /// Starts waiting items while the global and per-site limits allow, in queue order; an item of
    /// a site at its limit lets later items of other sites go first.
    /// </summary>
    private void Pump()
    {
        lock (SyncRoot)
        {
            if (Paused) return;
            var max = Math.Max(1, App.Settings.GlobalMaxConcurrent);
            foreach (var it in Items)
            {
                if (_running >= max) break;
                if (it.Status != TransferStatus.Bekliyor || it.Cts != null) continue;
                _runningPerSite.TryGetValue(it.Site.Id, out var n);
                if (n >= SiteOptions.Effective(it.Site, App.Settings).MaxConnections) continue;
                _runningPerSite[it.Site.Id] = n + 1;
                _running++;
                it.Cts = new CancellationTokenSource();
                it.Status = TransferStatus.Aktarılıyor;
                it.Message = "";
                _ = Task.Run(() => RunItemAsync(it));
            }
        }
    }

    private async Task RunItemAsync(TransferItem it)
    {
        var ct = it.Cts!.Token;
        var s = App.Settings;
        var started = DateTime.Now;
        var retries = Math.Max(0, s.TransferRetryCount);
        IRemoteClient? client = null;
        TransferStatus end;
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                it.Attempt = attempt;
                try
                {
                    client ??= await TakeClientAsync(it, ct).ConfigureAwait(false);
                    end = it.Direction == TransferDirection.Upload
                        ? await UploadAsync(client, it, ct).ConfigureAwait(false)
                        : await DownloadAsync(client, it, ct).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && attempt <= retries && RetryPolicy.IsTransient(ex))
                {
                    // The connection that failed is not trusted again; the next attempt opens a new one.
                    if (client != null) { await CloseAsync(client).ConfigureAwait(false); client = null; }
                    it.Message = string.Format(L10n.T("Yeniden denenecek ({0}/{1}): {2}"), attempt, retries, ex.Message);
                    Emit(LogLevel.Warn, it.FileName + ": " + it.Message);
                    await Task.Delay(RetryPolicy.Backoff(attempt, s.RetryDelaySec), ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            end = TransferStatus.İptal;
            it.Message = L10n.T("İptal edildi");
        }
        catch (Exception ex)
        {
            end = TransferStatus.Hata;
            it.Message = ex.Message;
            if (client != null) { await CloseAsync(client).ConfigureAwait(false); client = null; }
        }

        if (client != null)
        {
            if (client.IsConnected && end != TransferStatus.İptal)
                lock (SyncRoot)
                {
                    if (!_idle.TryGetValue(it.Site.Id, out var stack)) _idle[it.Site.Id] = stack = new();
                    stack.Push(client);
                }
            else await CloseAsync(client).ConfigureAwait(false);
        }

        it.Speed = 0;
        if (end == TransferStatus.Tamamlandı) { it.Percent = 100; it.Transferred = Math.Max(it.Transferred, it.Size); }
        if (end is TransferStatus.Tamamlandı or TransferStatus.Hata)
            TransferHistory.Add(new HistoryEntry
            {
                When = DateTime.Now,
                Site = it.SiteName,
                Direction = it.DirectionLabel,
                LocalPath = it.LocalPath ?? "",
                RemotePath = it.RemotePath,
                Size = it.Size,
                Seconds = (DateTime.Now - started).TotalSeconds,
                Status = end.ToString(),
                Message = it.Message,
            });
        if (end == TransferStatus.Hata)
        {
            Emit(LogLevel.Error, string.Format(L10n.T("{0} ({1}): {2}"), it.FileName, it.SiteName, it.Message));
            Sounds.Play(s, Sounds.Event.TransferError);
        }
        else if (end == TransferStatus.Tamamlandı) Sounds.Play(s, Sounds.Event.TransferDone);

        lock (SyncRoot)
        {
            it.Status = end;
            _running--;
            _runningPerSite[it.Site.Id]--;
            it.Cts?.Dispose();
            it.Cts = null;
            if (it.Claimed && it.ClaimedTarget != null) _claims.Remove(it.ClaimedTarget);
            it.Claimed = false;
            Finished(it, end);
        }
        if (end == TransferStatus.Tamamlandı && s.AutoRemoveCompletedSec > 0)
            _ = RemoveLaterAsync(it, s.AutoRemoveCompletedSec);
        AfterFinish();
    }

    /// <summary>Counts an ended item into its run and the drain summary. Under SyncRoot.</summary>
    private void Finished(TransferItem it, TransferStatus end)
    {
        if (end == TransferStatus.Tamamlandı) _doneSinceDrain++;
        if (end == TransferStatus.Hata) _failedSinceDrain++;
        if (it.RunId is { } id && _runs.TryGetValue(id, out var run))
        {
            run.Pending--;
            if (end == TransferStatus.Hata) run.Failed++;
            if (end != TransferStatus.Tamamlandı) run.NonSuccess++;
            if (run.Pending <= 0) run.Done.TrySetResult();
        }
    }

    /// <summary>Starts what may start next, or, once nothing waits or runs, closes the pooled
    /// connections and reports the drained queue.</summary>
    private void AfterFinish()
    {
        ScheduleSave();
        List<IRemoteClient> idle;
        int done, failed;
        lock (SyncRoot)
        {
            if (_running > 0 || Items.Any(Pending)) { idle = []; done = failed = -1; }
            else
            {
                idle = _idle.Values.SelectMany(x => x).ToList();
                _idle.Clear();
                _dirs.Clear();
                _applyAll = null;
                (done, failed) = (_doneSinceDrain, _failedSinceDrain);
                _doneSinceDrain = _failedSinceDrain = 0;
            }
        }
        if (done < 0) { Pump(); return; }
        foreach (var c in idle) _ = CloseAsync(c);
        if (done + failed == 0) return;
        Sounds.Play(App.Settings, Sounds.Event.QueueDone);
        var action = AfterTransfers.Effective(App.Settings);
        // The one-off choice is spent by this drain.
        AfterTransfers.Once = null;
        Drained?.Invoke(action, string.Format(L10n.T("{0} aktarım tamamlandı, {1} hata."), done, failed));
    }

    private async Task RemoveLaterAsync(TransferItem it, int seconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
        lock (SyncRoot)
            if (it.Status == TransferStatus.Tamamlandı) Items.Remove(it);
    }

    /// <summary>An idle connection of the item's site, else a new one.</summary>
    private async Task<IRemoteClient> TakeClientAsync(TransferItem it, CancellationToken ct)
    {
        lock (SyncRoot)
            if (_idle.TryGetValue(it.Site.Id, out var stack))
                while (stack.Count > 0)
                {
                    var c = stack.Pop();
                    if (c.IsConnected) return c;
                    _ = CloseAsync(c);
                }
        var client = RemoteClientFactory.Create(it.Site, it.Password);
        var name = it.SiteName;
        client.Log += (level, m) => { if (level >= LogLevel.Warn) Emit(level, name + ": " + m); };
        try { await client.ConnectAsync(ct).ConfigureAwait(false); }
        catch { await CloseAsync(client).ConfigureAwait(false); throw; }
        return client;
    }

    private static async Task CloseAsync(IRemoteClient c)
    {
        try { await c.DisconnectAsync().ConfigureAwait(false); } catch { }
        try { await c.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    private static IProgress<TransferProgress> ProgressOf(TransferItem it) => new DirectProgress<TransferProgress>(p =>
    {
        it.Transferred = p.Transferred;
        it.Percent = p.Percent;
        it.Speed = p.BytesPerSecond;
    });

    private async Task<TransferStatus> UploadAsync(IRemoteClient c, TransferItem it, CancellationToken ct)
    {
        var local = it.LocalPath ?? "";
        if (it.RejectLinksInPath && LocalPathSafety.LinkInPath(local) is { } link)
            throw new UnauthorizedAccessException(L10n.T("yerel yolda bağlantı (symlink) var: ") + link);
        // A pinned root reads the file under the root it was pinned to.
        if (!string.IsNullOrEmpty(it.LocalRootPin))
            local = LocalRootPin.ValidateUnderPin(it.LocalRoot, it.LocalRootPin, local, false, out var why)
                    ?? throw new UnauthorizedAccessException(why);
        var fi = new FileInfo(local);
        if (!fi.Exists) throw new FileNotFoundException(L10n.T("yerel dosya yok: ") + local);

        var remote = it.RemotePath;
        var probe = await RemoteExistence.PresenceAsync(c, remote, ct).ConfigureAwait(false);
        // An unknown target could be a file the rule would keep: nothing is sent.
        if (probe.State == PresenceState.Unknown)
            throw new IOException(string.Format(L10n.T("uzak hedef doğrulanamadı ({0}); üzerine yazma olasılığı dışlanamadığı için yüklenmedi"), probe.Why));
        var resume = false;
        if (probe.Entry is { } dst)
        {
            if (dst.IsDirectory) throw new IOException(L10n.T("uzak hedef bir klasör: ") + remote);
            var rule = await DecideAsync(it, new SmartOverwrite.Facts(fi.Length, dst.Size, fi.LastWriteTime, dst.Modified), ct).ConfigureAwait(false);
            switch (rule)
            {
                case null: it.Message = L10n.T("İptal edildi"); return TransferStatus.İptal;
                case OverwriteRule.Skip: it.Message = L10n.T("Atlandı (hedefte var)"); return TransferStatus.Atlandı;
                case OverwriteRule.Resume: resume = true; break;
                case OverwriteRule.Overwrite when RecycleConfig.For(it.Site).OnOverwrite:
                    await RecycleOldAsync(c, it, remote, ct).ConfigureAwait(false);
                    break;
                case OverwriteRule.Rename:
                    remote = await FreeRemoteNameAsync(c, it, remote, ct).ConfigureAwait(false);
                    it.RemotePath = remote;
                    it.UniqueAssigned = true;
                    it.NotifyPathChanged();
                    break;
            }
        }
        else await EnsureRemoteDirAsync(c, it.Site, RemotePath.Parent(remote), ct).ConfigureAwait(false);

        // One writer per remote target at a time, whichever queue or window writes it.
        var key = RemoteWriteLocks.KeyFor(c, remote);
        if (key != null) await RemoteWriteLocks.AcquireAsync(key, ct).ConfigureAwait(false);
        try { await c.UploadAsync(local, remote, ProgressOf(it), ct, resume).ConfigureAwait(false); }
        finally { if (key != null) RemoteWriteLocks.Release(key); }

        if (SiteOptions.Effective(it.Site, App.Settings).PreserveUploadTimestamp)
        {
            try
            {
                if (!await c.SetModifiedTimeAsync(remote, fi.LastWriteTime, ct).ConfigureAwait(false))
                    it.Message = L10n.T("sunucu zaman damgası ayarlamayı desteklemiyor");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Emit(LogLevel.Warn, string.Format(L10n.T("Zaman damgası eşlenemedi ({0}): {1}"), remote, ex.Message)); }
        }
        return TransferStatus.Tamamlandı;
    }

    /// <summary>
    /// "Move overwritten files too": the old remote file goes into the server trash before it is
    /// replaced, consecutive transfers to one server sharing a batch. If it cannot be moved, the
    /// item fails and nothing is replaced, as obnotra mv does.
    /// </summary>
    private async Task RecycleOldAsync(IRemoteClient c, TransferItem it, string remote, CancellationToken ct)
    {
        var bin = RemoteRecycler.For(c, it.Site, Emit);
        string batch;
        try { batch = await bin.SharedBatchAsync(NavCacheRegistry.KeyOf(it.Site), TimeSpan.FromMinutes(5), ct).ConfigureAwait(false); }
        catch (RecycleException ex) { throw new IOException(L10n.T("Çöp kutusu kullanılamadı, HİÇBİR ŞEY DEĞİŞMEDİ: ") + ex.Message); }
        var moved = await bin.MoveAsync(batch, remote, ct).ConfigureAwait(false);
        if (!moved.Moved)
            throw new IOException(string.Format(L10n.T("Eski hedef çöpe taşınamadı, HİÇBİR ŞEY DEĞİŞMEDİ: {0}"), moved.Error));
    }

    private async Task<TransferStatus> DownloadAsync(IRemoteClient c, TransferItem it, CancellationToken ct)
    {
        var local = it.LocalPath ?? "";
        if (QueueStore.LocalTargetUnsafe(local, it.LocalRoot, it.LocalRootPin) is { } bad)
            throw new UnauthorizedAccessException(L10n.T("Yerel hedef reddedildi: ") + bad);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local))!);
        var remote = it.RemotePath;
        var progress = ProgressOf(it);

        // A restored item continues its partial file only while that file is as the snapshot saw it.
        var resume = it.ResumeLength > 0 && it.ResumeWriteUtc is { } w && QueueStore.ResumeMatches(local, it.ResumeLength, w) > 0;
        if (!resume && (File.Exists(local) || Directory.Exists(local)))
        {
            if (Directory.Exists(local)) throw new IOException(L10n.T("yerel hedef bir klasör: ") + local);
            var fi = new FileInfo(local);
            var rule = await DecideAsync(it, new SmartOverwrite.Facts(it.Size, fi.Length, it.Modified, fi.LastWriteTime), ct).ConfigureAwait(false);
            switch (rule)
            {
                case null: it.Message = L10n.T("İptal edildi"); return TransferStatus.İptal;
                case OverwriteRule.Skip: it.Message = L10n.T("Atlandı (hedefte var)"); return TransferStatus.Atlandı;
                case OverwriteRule.Resume: resume = true; break;
                case OverwriteRule.Rename:
                    local = FreeLocalName(it, local);
                    it.LocalPath = local;
                    it.UniqueAssigned = true;
                    it.NotifyPathChanged();
                    break;
            }
        }

        if (resume)
            await LocalStaging.DownloadDirectAsync(c, remote, local, progress, ct, resume: true, root: it.LocalRoot, site: it.Site).ConfigureAwait(false);
        else if (!(SegmentedDownload.Eligible(it.Site, remote, it.Size, out var segments)
                   && await SegmentedDownload.TryRunAsync(it.Site, it.Password, remote, local, it.Size, segments, progress, Emit, ct).ConfigureAwait(false)))
        {
            // A staged download replaces the target only once complete; the snapshot then
            // saves no resume point for it.
            it.StagingPath = LocalStaging.PathFor(local);
            try { await LocalStaging.DownloadAsync(c, remote, local, progress, ct).ConfigureAwait(false); }
            finally { it.StagingPath = null; }
        }
        if (App.Settings.PreserveTimestamp && it.Modified is { } m)
            try { File.SetLastWriteTime(local, m); } catch { }
        return TransferStatus.Tamamlandı;
    }

    /// <summary>
    /// The rule for a target that exists: the item's own rule, else the setting; Smart and
    /// OverwriteIfNewer are decided from the facts, Ask goes to the user one question at a time.
    /// Null cancels the item. Ask and Smart are never returned.
    /// </summary>
    private async Task<OverwriteRule?> DecideAsync(TransferItem it, SmartOverwrite.Facts f, CancellationToken ct)
    {
        var s = App.Settings;
        // The unique name picked earlier is this item's own target (a retry or a restored item).
        if (it.UniqueAssigned) return OverwriteRule.Overwrite;
        var rule = it.ForceUniqueName ? OverwriteRule.Rename : it.RuleOverride ?? s.Overwrite;
        if (rule == OverwriteRule.Smart) rule = SmartOverwrite.Decide(s, f);
        if (rule == OverwriteRule.OverwriteIfNewer)
            rule = f.SrcTime is { } st && f.DstTime is { } dt
                ? (st > dt && !SmartOverwrite.SameTime(st, dt) ? OverwriteRule.Overwrite : OverwriteRule.Skip)
                : OverwriteRule.Ask;
        if (rule != OverwriteRule.Ask) return rule;

        await _askGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_applyAll is { } all) return all;
            var ask = AskConflict;
            if (ask == null) return Clean(s.OverwritePromptTimeoutRule);
            var (answer, forAll) = ask(it, f, SmartOverwrite.Reason(f));
            if (answer is null) return null;
            var r = Clean(answer.Value);
            if (forAll) _applyAll = r;
            return r;
        }
        finally { _askGate.Release(); }

        // An answer that would ask again (as ConflictDialog's own countdown treats it) skips.
        static OverwriteRule Clean(OverwriteRule r) => r is OverwriteRule.Ask or OverwriteRule.Smart or OverwriteRule.OverwriteIfNewer ? OverwriteRule.Skip : r;
    }

    /// <summary>"name (n).ext" free on the server and not claimed by another running item.</summary>
    private async Task<string> FreeRemoteNameAsync(IRemoteClient c, TransferItem it, string remote, CancellationToken ct)
    {
        var dir = RemotePath.Parent(remote);
        var name = RemotePath.Name(remote);
        var taken = (await RemoteClientChain.ListAllAsync(c, dir, ct).ConfigureAwait(false))
            .Select(e => MirrorPlan.EquivalentKey(e.Name)).ToHashSet(StringComparer.Ordinal);
        for (var n = 1; n < 10000; n++)
        {
            var candidate = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
            if (!taken.Contains(MirrorPlan.EquivalentKey(candidate)) && Claim(it, it.Site.Id + "|" + MirrorPlan.EquivalentKey(RemotePath.Combine(dir, candidate))))
                return RemotePath.Combine(dir, candidate);
        }
        throw new IOException(L10n.T("boş ad bulunamadı: ") + remote);
    }

    private string FreeLocalName(TransferItem it, string local)
    {
        var dir = Path.GetDirectoryName(local)!;
        for (var n = 1; n < 10000; n++)
        {
            var candidate = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(local)} ({n}){Path.GetExtension(local)}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && Claim(it, "local|" + candidate))
                return candidate;
        }
        throw new IOException(L10n.T("boş ad bulunamadı: ") + local);
    }

    private bool Claim(TransferItem it, string key)
    {
        lock (SyncRoot)
        {
            if (!_claims.Add(key)) return false;
            it.Claimed = true;
            it.ClaimedTarget = key;
            return true;
        }
    }

    /// <summary>Creates the remote folder and any missing parents (most servers' uploads do not).</summary>
    private async Task EnsureRemoteDirAsync(IRemoteClient c, Site site, string dir, CancellationToken ct)
    {
        if (dir == "/") return;
        var key = site.Id + "|" + dir;
        lock (SyncRoot) if (_dirs.Contains(key)) return;
        var probe = await RemoteExistence.PresenceAsync(c, dir, ct).ConfigureAwait(false);
        if (probe.State == PresenceState.Absent)
        {
            await EnsureRemoteDirAsync(c, site, RemotePath.Parent(dir), ct).ConfigureAwait(false);
            try { await c.CreateDirectoryAsync(dir, ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Another worker of this site may have made it in the meantime.
                probe = await RemoteExistence.PresenceAsync(c, dir, ct).ConfigureAwait(false);
                if (probe.Entry is not { IsDirectory: true }) throw;
            }
        }
        else if (probe.Entry is not { IsDirectory: true })
            throw new IOException(string.Format(L10n.T("Uzak klasör doğrulanamadı: {0} — {1}"), dir, probe.Why ?? L10n.T("bir dosya")));
        lock (SyncRoot) _dirs.Add(key);
    }

    private void ScheduleSave() => _saveTimer.Change(1000, Timeout.Infinite);

    /// <summary>
    /// Writes the waiting and running items to queue.json (QueueStore), with the entries that
    /// could not be restored yet; an empty queue removes the file.
    /// </summary>
    public void Save()
    {
        List<QueueStore.Saved> list;
        lock (SyncRoot)
        {
            _unrestored.RemoveAll(u => DateTime.UtcNow - (u.UnrestoredSinceUtc ?? DateTime.UtcNow) > TimeSpan.FromDays(QueueStore.UnrestoredKeepDays));
            list = Items.Where(Pending).Select(QueueStore.Capture).Concat(_unrestored).ToList();
        }
        QueueStore.Save(list);
    }

    /// <summary>
    /// Puts a saved queue back, paused (the user resumes it). Sealed entries whose seal does not
    /// hold are dropped; entries whose site or password is missing are kept for a later start.
    /// Returns how many items came back.
    /// </summary>
    public int Restore(QueueStore.Root saved, SiteStore sites)
    {
        var cache = new QueueStore.RebuildCache(sites);
        var items = new List<TransferItem>();
        foreach (var sv in saved.Items)
        {
            string? why = null;
            if (sv.Seal != null || sv.Direction == TransferDirection.Upload || !string.IsNullOrEmpty(sv.LocalRootPin))
            {
                var check = QueueStore.UploadSealCheck(sv);
                if (check == SealCheck.Invalid)
                {
                    Emit(LogLevel.Warn, string.Format(L10n.T("{0}: kuyruk kaydının mührü tutmuyor (dosya değiştirilmiş); geri yüklenmedi"), sv.RemotePath));
                    continue;
                }
                if (check == SealCheck.KeyUnavailable) why = string.Format(L10n.T("{0}: kuyruk anahtarı açılamıyor; geri yüklenmedi"), sv.RemotePath);
            }
            var it = why == null ? QueueStore.Rebuild(sv, cache, out why) : null;
            if (it == null)
            {
                if (why != null) Emit(LogLevel.Warn, why);
                sv.UnrestoredSinceUtc ??= DateTime.UtcNow;
                lock (SyncRoot) _unrestored.Add(sv);
                continue;
            }
            items.Add(it);
        }
        if (items.Count > 0) Add(items, pause: true);
        return items.Count;
    }
}
