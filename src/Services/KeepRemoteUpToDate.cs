using ObnoTra.Models;
using ObnoTra.Services.Remote;
using System.IO;
using System.Runtime.CompilerServices;

namespace ObnoTra.Services;

/// <summary>
/// Live local folder watcher. Keeps one exact local folder and its uploadable contents
/// mirrored to the selected remote folder without running the full compare/update pipeline.
/// Uploads go through the transfer queue; folder creation and deletion go through FencedWrite
/// and the remote recycler. A local deletion deletes only the matching item below the saved
/// remote folder, never the saved remote folder itself.
/// </summary>
public sealed class KeepRemoteUpToDate : IAsyncDisposable
{
    public const int MaxRetries = 5;

    /// <summary>How long pending changes rest before one flush: debounces editors' burst
    /// writes and lets a downloader finish. Events arriving during a flush land in a fresh window.</summary>
    public static readonly TimeSpan MaxLatency = TimeSpan.FromSeconds(10);

    private readonly Site _site;
    private readonly string _password;
    private readonly IRemoteClient _client;
    private readonly bool _ownsClient;
    private readonly string _remoteRoot;
    private readonly Action<IReadOnlyList<TransferItem>> _enqueue;
    private readonly Func<WatchPlan, Task<bool>> _confirmFlood;
    private readonly Action<LogLevel, string> _log;
    private readonly TransferFilter _filter;
    private readonly string _nameCase;
    // Count of changes that could not be applied (skipped, refused, failed or retried);
    // a later scan picks up again whatever is still there.
    private int _unapplied;
    public int UnappliedCount => Volatile.Read(ref _unapplied);
    /// <summary>
    /// Interlocked, because timer callbacks, the overflow rescan and flushes can all add to the
    /// counter concurrently.
    /// </summary>
    private void Unapplied(int n = 1) => Interlocked.Add(ref _unapplied, n);
    public FolderWatchCore Core { get; }

    private System.IO.FileSystemWatcher? _fsw;
    // Single-timer scheduler: event → Reschedule(); flush/retry completion → Reschedule().
    private System.Threading.Timer? _timer;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly List<(string Rel, bool Delete, int Attempt, DateTime Due)> _retry = new();
    private readonly HashSet<string> _blockedPaths = new(StringComparer.Ordinal);
    private readonly List<string> _failed = new();
    private readonly TimeSpan _debounce;
    private volatile bool _disposed;

    public KeepRemoteUpToDate(Site site, string password, IRemoteClient client,
        string localRoot, string remoteRoot, WatchOptions options,
        Action<IReadOnlyList<TransferItem>> enqueue, Func<WatchPlan, Task<bool>> confirmFlood,
        Action<LogLevel, string> log, TimeSpan? debounce = null, bool ownsClient = false)
    {
        _site = site;
        _password = password;
        _client = client;
        _ownsClient = ownsClient;
        _remoteRoot = RemotePath.Normalize(remoteRoot);
        _enqueue = enqueue;
        _confirmFlood = confirmFlood;
        _log = log;
        _filter = TransferFilter.For(site);
        _nameCase = UploadNaming.NameCaseFor(site);
        // Default quiet window before a flush, when no debounce is passed in.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(900);
        Core = new FolderWatchCore(localRoot, options, _filter);
    }

    public string RemoteRoot => _remoteRoot;
    public int RetryCount { get { lock (_retry) return _retry.Count; } }

    public async Task StartAsync()
    {
        // The preflight pinned the exact local folder the user chose. Reject replaced,
        // removed or drifted folders before accepting any watcher event.
        string pinErr = "";
        // An empty pin is refused just like a failed verification; the watcher never starts
        // without a pinned folder.
        if (string.IsNullOrEmpty(Core.LocalRootPin)
            || !LocalRootPin.Verify(Core.LocalRoot, Core.LocalRootPin,
                out _, out pinErr))
        {
            throw new InvalidOperationException(
                pinErr.Length > 0 ? pinErr : LocalRootPin.Message(Core.LocalRoot));
        }
        if (!_client.IsConnected)
            await _client.ConnectAsync(_cts.Token).ConfigureAwait(false);

        // Folder-name changes are watched only together with subfolders; the larger buffer makes
        // overflow, and the rescan it triggers, less likely.
        _fsw = new System.IO.FileSystemWatcher(Core.LocalRoot)
        {
            NotifyFilter = System.IO.NotifyFilters.FileName
                | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size
                | (Core.Options.Subdirs ? System.IO.NotifyFilters.DirectoryName : 0),
            IncludeSubdirectories = Core.Options.Subdirs,
            InternalBufferSize = 64 * 1024,
        };
        _fsw.Changed += (_, e) => { Core.Changed(e.FullPath); Kick(); };
        _fsw.Created += (_, e) => { Core.Changed(e.FullPath); Kick(); };
        _fsw.Deleted += (_, e) => { Core.Deleted(e.FullPath); Kick(); };
        _fsw.Renamed += (_, e) => { Core.Renamed(e.OldFullPath, e.FullPath); Kick(); };
        _fsw.Error += (_, e) =>
        {
            _log(LogLevel.Warn, L10n.T("Klasör izleme: olay tamponu taştı; değişen dosyalar yeniden taranacak (yalnız yükleme)."));
            // The rescan runs under _flushGate like a flush. It only queues local files that are
            // new or differ from the remote; deletions lost with the overflowed buffer are not
            // recovered by it.
            _ = System.Threading.Tasks.Task.Run(() => RunUnawaitedAsync(InitialUploadAsync));
        };

        // The timer is created disarmed; only Reschedule arms it, always as a one-shot.
        _timer = new System.Threading.Timer(_ => _ = RunUnawaitedAsync(FlushAsync), null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // Events are enabled before the initial pass, so changes made during the scan are also
        // pending and picked up by the following flush.
        _fsw.EnableRaisingEvents = true;
        if (Core.Options.InitialSync == "Upload")
            await InitialUploadAsync(_cts.Token).ConfigureAwait(false);
    }

    // ---- scheduling (one timer, recomputed on every event instead of a Task.Delay chain) ----

    private void Kick() => Reschedule();

    private void Reschedule()
    {
        if (_disposed)
            return;
        var now = DateTime.UtcNow;
        TimeSpan? wait = null;
        if (Core.PendingCount > 0)
        {
            // Debounce a quiet burst, but never let steady activity (an `npm install` trickling
            // files to disk for minutes) starve the flush: anything pending ≥ MaxLatency is
            // flushed back-to-back until the producer calms down and it's quiet again.
            bool nearLatencyCap = Core.FirstPendingUtc is { } t && now - t > MaxLatency;
            // Worked example: with the default 900 ms debounce, a change first pending 11 s ago is
            // past the 10 s cap, so the timer fires at once instead of waiting for quiet.
            wait = nearLatencyCap ? TimeSpan.Zero : _debounce;
        }
        // A failed op is due at its scheduled deadline even when no new event arrives: without
        // this, the last change of a quiet folder could never be retried or reported.
        lock (_retry)
            if (_retry.Count > 0)
            {
                var d = _retry.Min(x => x.Due) - now;
                if (d < TimeSpan.Zero)
                    d = TimeSpan.Zero;
                // The timer fires at the earlier of the debounce wait and the nearest retry
                // deadline.
                wait = wait is { } w && w < d ? w : d;
            }
        // With nothing pending and no retries, the timer is left untouched and stays idle until
        // the next event.
        if (wait is not { } ws)
            return;
        // Reschedule can run from a watcher event while DisposeAsync is tearing the timer down.
        try { _timer?.Change(ws, System.Threading.Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs a flush or rescan that nobody awaits, so its failure is counted and logged here.
    /// </summary>
    private async Task RunUnawaitedAsync(Func<CancellationToken, Task> pass)
    {
        try { await pass(_cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Unapplied(); // next scan retries whatever this pass could not do
            _log(LogLevel.Error, L10n.T("Klasör izleme hatası: ") + SessionSecretMask.MaskAll(ex.Message));
        }
    }

    // ---- flush ----

    /// Applies one batch from pending changes and due retries. Serialized (gate), so
    /// concurrent callers never work on the same remote items at once.
    public async Task<WatchPlan> FlushAsync(CancellationToken ct)
    {
        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await FlushCoreAsync(ct).ConfigureAwait(false); }
        finally
        {
            _flushGate.Release();
            Reschedule(); // burst arrived during the flush: next window
        }
    }

    private async Task<WatchPlan> FlushCoreAsync(CancellationToken ct)
    {
        // The pinned local folder must still be the one the watcher was started on;
        // otherwise nothing is uploaded or deleted and the pending changes are dropped.
        string pinErr = "";
        if (string.IsNullOrEmpty(Core.LocalRootPin)
            || !LocalRootPin.Verify(Core.LocalRoot, Core.LocalRootPin,
                out _, out pinErr))
        {
            // Counts at least one unapplied change even when nothing was pending, so a stale pin
            // never goes unreported.
            Unapplied(Math.Max(1, Core.DrainPending()));
            _log(LogLevel.Error, pinErr.Length > 0 ? pinErr : LocalRootPin.Message(Core.LocalRoot));
            return new WatchPlan();
        }
        var plan = Core.TakePlan();
        if (plan.ScanErrors > 0)
        {
            // Folders the core could not enumerate: their contents stay local-only (never
            // deleted remotely), and the next scan runs once the local problem clears.
            Unapplied(plan.ScanErrors);
            _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} yerel klasör okunamadı; içindeki değişiklikler yüklenmedi."), plan.ScanErrors));
        }
        if (plan.Blocked > 0)
        {
            // A local name with a backslash / CR / LF / NUL has no safe remote path
            // representation. Never retried and never reported as uploaded/deleted.
            Unapplied(plan.Blocked);
            _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} yerel öğenin adı uzak yol olarak güvenli değil (ters bölü, satır sonu ya da NUL); yüklenmedi/silinmedi."), plan.Blocked));
        }
        List<(string Rel, bool Delete, int Attempt, DateTime Due)> due;
        lock (_retry)
        {
            due = _retry.Where(r => r.Due <= DateTime.UtcNow).ToList();
            foreach (var r in due)
                _retry.Remove(r);
        }
        // Keyed by rel and kind, so a retried deletion and a retried folder creation of the same
        // rel keep separate attempt counts.
        var attempts = new Dictionary<(string Rel, bool), int>();
        foreach (var r in due)
        {
            // A deletion that is no longer true must not be applied: the item came back
            // locally before the retry ran. Only an explicit "exists" vetoes.
            if (r.Delete && Core.ProvenAbsent(r.Rel) == false)
                continue;
            attempts[(r.Rel, r.Delete)] = r.Attempt;
            if (r.Delete)
            {
                // Non-delete retries always go back into MakeDirs; Retry is only called with
                // delete = false from folder creation.
                if (!plan.Deletes.Contains(r.Rel)) plan.Deletes.Add(r.Rel);
            }
            else if (!plan.MakeDirs.Contains(r.Rel)) plan.MakeDirs.Add(r.Rel);
        }
        if (plan.IsEmpty)
            return plan;
        // Resolve every deletion once, decide flood-confirm from the REAL destructive total,
        // then apply exactly those resolved items.
        var ctx = new DeleteContext(this);
        var ops = plan.Deletes.Count > 0
            ? await ResolveDeletesAsync(plan, ctx, attempts, ct).ConfigureAwait(false)
            : [];
        // This is the real destructive count used by the flood gate. It comes only from resolved
        // ops, so retries that resolved to nothing add zero.
        plan.DeleteAffected = ops.Sum(o => o.Affected);
        // Resolution can drop every deletion (already gone, filtered, refused), so the emptiness
        // check is repeated before asking for confirmation.
        if (plan.IsEmpty || plan.Total == 0)
            return plan;
        if (plan.Total > Core.Options.FloodThreshold)
        {
            bool ok;
            try { ok = await _confirmFlood(plan).ConfigureAwait(false); }
            catch { ok = false; }
            if (!ok)
            {
                // The local state already moved on; nothing applied this round, next scan matches.
                Unapplied(plan.Total);
                _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} değişiklik sel korumasında onaylanmadı; hiçbiri uygulanmadı."), plan.Total));
                return new WatchPlan();
            }
        }
        await ExecuteAsync(plan, ops, ctx, attempts, ct).ConfigureAwait(false);
        return plan;
    }

    private void Block(string p) { lock (_blockedPaths) _blockedPaths.Add(p); }

    /// <summary>
    /// Matches the blocked path itself, anything below it, and the same two cases under
    /// MirrorPlan.EquivalentKey, so a case- or Unicode-variant spelling cannot slip past the block.
    /// </summary>
    private bool UnderBlocked(string remotePath)
    {
        lock (_blockedPaths)
            foreach (var b in _blockedPaths)
                if (remotePath == b || remotePath.StartsWith(b + "/", StringComparison.Ordinal)
                    || MirrorPlan.EquivalentKey(remotePath) == MirrorPlan.EquivalentKey(b)
                    || MirrorPlan.EquivalentKey(remotePath).StartsWith(
                        MirrorPlan.EquivalentKey(b) + "/", StringComparison.Ordinal))
                    return true;
        return false;
    }

    /// <summary>Symlink/alias chain check for one file or folder path that is about to be
    /// used by the watch flush (mkdir/delete/upload), on the watcher's own client.</summary>
    private Task<bool> ChainOkAsync(string targetPath, CancellationToken ct)
        => ChainOkAsync(_client, targetPath, ct);

    /// <summary>Chain check for a caller-supplied client: verifies that the remote path
    /// lies below the watched remote folder without an unsafe link or alias in between.</summary>
    public Task<bool> VerifyTargetAsync(IRemoteClient client, string remotePath, CancellationToken ct)
        => ChainOkAsync(client, RemotePath.Normalize(remotePath), ct);

    private async Task<bool> ChainOkAsync(IRemoteClient client, string targetPath, CancellationToken ct)
    {
        if (UnderBlocked(targetPath))
            return false;
        var oracleBlocked = new StrongBox<bool>();
        try
        {
            string? bad = await FencedWrite.WalkChainAsync(
                    client, _remoteRoot, [targetPath], ct, oracleBlocked)
                .ConfigureAwait(false);
            // Null from the chain walk means no unsafe link or alias was found between the root
            // and the target.
            return bad is null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Unproven target path: fail closed, same as an unsafe symlink/alias chain.
            return false;
        }
    }

    private async Task<bool> GuardAsync(string targetPath, string what, CancellationToken ct)
    {
        if (await ChainOkAsync(targetPath, ct).ConfigureAwait(false))
            return true;
        Unapplied();
        _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} uzakta bağlantı (ya da doğrulanamayan) bir klasörün altında; {1} yapılmadı."), targetPath, what));
        return false;
    }

    private string RemoteFor(string rel)
    {
        // Each segment gets the site's naming rule separately. Example: rel "a/b.txt" under
        // "/site" becomes "/site" plus the named "a" plus the named "b.txt".
        var cur = _remoteRoot;
        foreach (var seg in rel.Split('/'))
            cur = RemotePath.Combine(cur, UploadNaming.Apply(seg, _nameCase));
        return cur;
    }

    /// Remote-relative target of a local rel under the site's upload naming rules.
    private string TargetRelFor(string rel, long size = -1) => QueuePrep.TargetRelPath(_site, rel, App.Settings, size, _nameCase);

    /// Resolves every pending deletion against the remote listing, so the flood gate counts
    /// and ExecuteAsync applies the same items. Folders are moved whole only when their whole
    /// subtree could be walked; otherwise only their files are moved one by one.
    private async Task<List<DeleteOp>> ResolveDeletesAsync(WatchPlan plan, DeleteContext x,
        Dictionary<(string, bool), int> attempts, CancellationToken ct)
    {
        var ops = new List<DeleteOp>();
        int hiddenKept = 0;
        foreach (var rel in plan.Deletes)
        {
            ct.ThrowIfCancellationRequested();
            if (!UploadDeletePolicy.Allows(_client, rel, true))
            {
                hiddenKept++;
                continue;
            }
            string rp = RemoteFor(rel);
            // The resolved path must lie strictly below the watched root ("/" uses "/" as its
            // prefix). The root itself and anything in or containing the trash are never deleted.
            if (!rp.StartsWith(_remoteRoot == "/" ? "/" : _remoteRoot + "/", StringComparison.Ordinal)
                || rp == _remoteRoot
                || RecycleBin.IsInTrash(x.Recycle.TrashRoot, rp)
                || RecycleBin.ContainsTrash(x.Recycle.TrashRoot, rp))
            {
                Unapplied();
                _log(LogLevel.Warn, L10n.T("Klasör izleme: izlenen kök dışında ya da çöp klasöründe silme yapılmaz: ") + rp);
                continue;
            }
            try
            {
                var anc = await x.NewAnc().CheckParentAsync(rp, ct).ConfigureAwait(false);
                if (!anc.Safe)
                {
                    if (anc.Transient)
                    {
                        Retry(rel, true, attempts.GetValueOrDefault((rel, true)), new IOException(anc.Reason));
                        continue;
                    }
                    Fail(rel, L10n.T("SİLİNMEDİ — ") + anc.Describe(RemotePath.Parent(rp)));
                    continue;
                }
                var siblings = await RemoteClientChain.ListAllAsync(_client, RemotePath.Parent(rp), ct).ConfigureAwait(false);
                string rawLeaf = RemotePath.Name(rp);
                // Only an exact ordinal name match is deleted. A case- or Unicode-equivalent
                // remote name does not match here.
                var entry = siblings.FirstOrDefault(e => string.Equals(e.Name, rawLeaf, StringComparison.Ordinal));
                if (entry == null)
                {
                    // The upload rule may have stored the file under another name: that
                    // remote item is reported, never deleted automatically.
                    string mapped = x.TargetMapper.Map(rel, -1);
                    string fileLeaf = RemotePath.Name(RemotePath.Combine(_remoteRoot, mapped));
                    if (fileLeaf != rawLeaf && siblings.Any(e => string.Equals(e.Name, fileLeaf, StringComparison.Ordinal)))
                    {
                        Unapplied();
                        _log(LogLevel.Warn, L10n.T("Klasör izleme: yerel dosya silindi, ama uzaktaki karşılığı yükleme kuralıyla yeniden adlandırılmış; otomatik silinmez, gerekiyorsa elle silin: ")
                            + RemotePath.Combine(RemotePath.Parent(rp), fileLeaf));
                    }
                    continue;
                }
                // Rebuilds the path from the listed entry name so later steps act on the exact
                // remote spelling.
                rp = RemotePath.Combine(RemotePath.Parent(rp), entry.Name);
                if (_filter.Skip(entry))
                {
                    _log(LogLevel.Info, L10n.T("Klasör izleme: süzgeçle hariç tutulan öğe uzakta silinmedi: ") + rp);
                    continue;
                }
                // A link to a folder is treated as a single item: it is deleted as an entry and
                // never walked into.
                bool isDir = entry.IsDirectory && !entry.IsLink;
                // Folder deletions are mirrored only when a recycler exists; without a trash a
                // folder removal could not be undone.
                if (isDir && x.Rec == null)
                {
                    Unapplied();
                    _log(LogLevel.Warn, L10n.T("Klasör izleme: çöp kutusu kapalıyken klasör silmesi yansıtılmaz (geri alınamaz): ") + rp);
                    continue;
                }
                // In a watch without subfolders, a folder deletion is ignored without counting it
                // as unapplied.
                if (!Core.Options.Subdirs && isDir)
                    continue;
                if (!isDir)
                {
                    // A plain file is always a whole op with an empty file list, so Affected is 1.
                    ops.Add(new DeleteOp(rel, rp, entry, true, new List<(string Rel, string Rp)>()));
                    continue;
                }

                var files = new List<(string Rel, string Rp)>();
                int dirs = 0;
                // Keeps the first hard reason only, because every later assignment uses ??=.
                string? hard = null;

                // Collects the movable files of the subtree; false when any part of it is
                // filtered, kept, unsafe or could not be walked.
                async Task<bool> WalkSubtree(string d, string r)
                {
                    if (RemotePath.TooDeep(d))
                    {
                        hard ??= string.Format(L10n.T("{0}: çok derin"), d);
                        return false;
                    }
                    IReadOnlyList<RemoteEntry> list;
                    try { list = await RemoteClientChain.ListAllAsync(_client, d, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        hard ??= string.Format(L10n.T("{0} listelenemedi: {1}"), d, SessionSecretMask.MaskAll(ex.Message));
                        return false;
                    }
                    bool all = true;
                    foreach (var e in list)
                    {
                        if (e.Name is "." or "..")
                            continue;
                        if (RemotePath.IsUnsafeName(e.Name))
                        {
                            hard ??= string.Format(L10n.T("{0}: güvenli olmayan ad"), RemotePath.Combine(d, e.Name));
                            all = false;
                        }
                        else if (_filter.Skip(e))
                            all = false;
                        else
                        {
                            string er = r + "/" + e.Name;
                            string ep = RemotePath.Combine(d, e.Name);
                            if (!UploadDeletePolicy.Allows(_client, er, true))
                            {
                                hiddenKept++;
                                all = false;
                            }
                            else if (e.IsDirectory && !e.IsLink)
                            {
                                var check = await x.Walk.CheckAsync(d, e, ct).ConfigureAwait(false);
                                if (!check.Safe)
                                {
                                    hard ??= check.Describe(ep);
                                    all = false;
                                }
                                else
                                {
                                    dirs++;
                                    if (!await WalkSubtree(ep, er))
                                        all = false;
                                }
                            }
                            else files.Add((er, ep));
                        }
                    }
                    return all;
                }

                var rootCheck = await x.Walk.CheckRootAsync(rp, ct).ConfigureAwait(false);
                if (!rootCheck.Safe)
                    hard = rootCheck.Reason;
                // A folder is moved whole only when its own root check passes and every entry
                // below it was walkable, unfiltered, allowed and safe. Otherwise only the
                // collected plain files are moved.
                bool whole = rootCheck.Safe && await WalkSubtree(rp, rel);
                // A hard reason (unsafe name or link, listing error, excessive depth) is recorded
                // as failed and counted as unapplied. Content that was merely filtered or kept by
                // policy only logs a warning.
                if (!whole && hard != null)
                    Fail(rel, string.Format(L10n.T("{0} bütün hâlinde çöpe taşınamadı: alt ağaç tam taranamadı ya da korumaya takıldı ({1}); yalnız {2} dosya tek tek taşınacak, kalan içerik uzakta duruyor."), rp, hard, files.Count));
                else if (!whole)
                    _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} bütün hâlinde çöpe taşınmadı (süzgeç dışı, doğrulanamayan ya da taranamayan içerik var); yalnız {1} dosya tek tek taşınacak."), rp, files.Count));
                ops.Add(new DeleteOp(rel, rp, entry, whole, files, dirs));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Retry(rel, true, attempts.GetValueOrDefault((rel, true)), ex); }
        }
        if (hiddenKept > 0)
            _log(LogLevel.Info, L10n.T("Klasör izleme: ") + UploadDeletePolicy.KeptMessage(hiddenKept));
        return ops;
    }

    private async Task DeleteOneAsync(DeleteContext x, string rel, string rp, bool dir,
        Dictionary<(string, bool), int> attempts, CancellationToken ct)
    {
        // Only targets derived from the local change `rel` are removed; an item the
        // delete policy keeps is skipped locally without any remote request.
        ct.ThrowIfCancellationRequested();
        if (!UploadDeletePolicy.Allows(_client, rel, true))
            return;
        try
        {
            // A newer event for the same rel wins; the next flush re-evaluates it, so nothing is
            // counted as unapplied here.
            if (Core.HasNewerEvent(rel))
            {
                _log(LogLevel.Info, L10n.T("Klasör izleme: daha yeni değişiklik var, silme uygulanmadı: ") + rp);
                return; // newer change decides the next flush
            }
            // A local name matching only by case or Unicode form cannot prove the item is gone, so
            // the remote item is kept.
            if (Core.LocalState(rel) == FolderWatchCore.LocalPresence.EquivalentOnly)
            {
                Unapplied();
                _log(LogLevel.Warn, L10n.T("Klasör izleme: yerelde yalnız harf/Unicode farkıyla eşleşen ad var; silindiği kanıtlanamadı, uzakta silinmedi: ") + rp);
                return;
            }
            bool? localAbsent = Core.ProvenAbsent(rel);
            if (localAbsent == false)
            {
                _log(LogLevel.Info, L10n.T("Klasör izleme: yerelde yeniden var, uzakta silinmedi: ") + rp);
                return;
            }
            // Null means the local check hit an access error; this is treated as transient rather
            // than as proof of deletion.
            if (localAbsent is null)
            {
                // An absence that cannot be proven (access error) is transient and retried.
                Retry(rel, true, attempts.GetValueOrDefault((rel, true)),
                    new IOException(L10n.T("yerel yokluk doğrulanamadı (erişim hatası)")));
                return;
            }
            if (x.Rec != null)
            {
                // One recycle batch is started lazily on the first move of a flush and reused for
                // every later move in the same DeleteContext.
                x.Batch ??= await x.Rec.BeginBatchAsync(ct).ConfigureAwait(false);
                var r = await x.Rec.MoveAsync(
                    x.Batch, rp, ct,
                    stillValid: () => Core.HasNewerEvent(rel) ? (bool?)false : Core.ProvenAbsent(rel),
                    asOriginal: null).ConfigureAwait(false);
                if (r.Cancelled)
                {
                    _log(LogLevel.Info, L10n.T("Klasör izleme: taşımadan hemen önce yerelde değişiklik görüldü, uzakta dokunulmadı: ") + rp);
                    return; // local change outranks; next flush decides
                }
                if (!r.Moved)
                {
                    if (r.Retryable)
                    {
                        // Ambiguous move: if the source is gone from its parent listing,
                        // the move landed even though the caller could not tell.
                        bool gone;
                        try
                        {
                            var siblings = await RemoteClientChain.ListAllAsync(_client, RemotePath.Parent(rp), ct).ConfigureAwait(false);
                            gone = !siblings.Any(e => string.Equals(e.Name, RemotePath.Name(rp), StringComparison.Ordinal));
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { gone = false; }
                        if (gone)
                        {
                            _log(LogLevel.Info, string.Format(
                                L10n.T("Klasör izleme: {0} çöpe taşıma sonucu belirsizdi; kaynak artık yerinde değil (taşınmış)."),
                                rp));
                            return;
                        }
                        Retry(rel, true, attempts.GetValueOrDefault((rel, true)), new IOException(r.Error));
                        return;
                    }
                    Fail(rel, string.Format(L10n.T("{0} çöpe taşınamadı, SİLİNMEDİ ({1})."), rp, r.Error));
                    return;
                }
            }
            else
            {
                // Each round proves the remote ancestor chain on a connection that did not
                // change meanwhile; a connection change retries the round, at most three times.
                for (int round = 0; ; round++)
                {
                    long gen = await ConnectionFence.ReadyAsync(_client, ct).ConfigureAwait(false);
                    var anc = await x.NewAnc().CheckParentAsync(rp, ct).ConfigureAwait(false);
                    if (!anc.Safe)
                    {
                        if (anc.Transient)
                        {
                            Retry(rel, true, attempts.GetValueOrDefault((rel, true)), new IOException(anc.Reason));
                            return;
                        }
                        Fail(rel, L10n.T("SİLİNMEDİ — ") + anc.Describe(RemotePath.Parent(rp)));
                        return;
                    }
                    // The ancestor proof above is only valid for the connection generation read
                    // before it; after a reconnect the chain must be proven again before anything
                    // is deleted.
                    if (ConnectionFence.Generation(_client) != gen)
                    {
                        if (round >= 2)
                        {
                            Retry(rel, true, attempts.GetValueOrDefault((rel, true)),
                                new IOException(L10n.T("Bağlantı doğrulama sırasında sürekli yenilendi; taşınmadı.")));
                            return;
                        }
                        continue;
                    }
                    // Precommit check right before the delete.
                    bool? localAbsent2 = Core.HasNewerEvent(rel) ? false : Core.ProvenAbsent(rel);
                    if (localAbsent2 == false)
                    {
                        _log(LogLevel.Info, L10n.T("Klasör izleme: silmeden hemen önce yerelde değişiklik görüldü, uzakta dokunulmadı: ") + rp);
                        return;
                    }
                    if (localAbsent2 is null)
                    {
                        Retry(rel, true, attempts.GetValueOrDefault((rel, true)),
                            new IOException(L10n.T("yerel yokluk doğrulanamadı (erişim hatası)")));
                        return;
                    }
                    try
                    {
                        await ConnectionFence.WriteAsync(_client, gen,
                            (cl, t) => dir ? cl.DeleteDirectoryAsync(rp, t) : cl.DeleteFileAsync(rp, t), ct).ConfigureAwait(false);
                        break;
                    }
                    catch (ConnectionChangedException) when (round < 2)
                    {
                    }
                }
            }
            // Reached on both paths: after a successful move, or after the fenced delete broke out
            // of the loop.
            _log(LogLevel.Info, L10n.T("Klasör izleme: uzakta silindi → ") + rp);
        }
        catch (OperationCanceledException) { throw; }
        catch (RecycleException re)
        {
            // The batch folder may have been advanced or left half-written, so the next move in
            // this flush starts a fresh batch.
            x.Batch = null; // a failed/ambiguous move invalidates the advanced batch dir
            Retry(rel, true, attempts.GetValueOrDefault((rel, true)), re);
        }
        catch (Exception ex) { Retry(rel, true, attempts.GetValueOrDefault((rel, true)), ex); }
    }

    /// <param name="ops">The exact resolved remote items from ResolveDeletesAsync — the same
    /// batch the flood gate counted, so confirmation and application cannot diverge.</param>
    private async Task ExecuteAsync(WatchPlan plan, List<DeleteOp> ops, DeleteContext x,
        Dictionary<(string, bool), int> attempts, CancellationToken ct)
    {
        // Uploads read from the verified real path of the pinned local folder; a swapped
        // or removed folder applies nothing.
        string pinErr = "";
        // The pin is checked a third time right before applying, and uploads read from the
        // verified real root it returns.
        if (string.IsNullOrEmpty(Core.LocalRootPin)
            || !LocalRootPin.Verify(Core.LocalRoot, Core.LocalRootPin, out string? realRoot, out pinErr)
            || realRoot == null)
        {
            Unapplied(Math.Max(1, plan.Total));
            _log(LogLevel.Error, pinErr.Length > 0 ? pinErr : LocalRootPin.Message(Core.LocalRoot));
            return;
        }
        // Order is deletions first, then folder creation, then enqueuing uploads, so created
        // folders exist before the upload batch is handed to the queue.
        foreach (var op in ops)
        {
            // The directory flag is taken from the listed entry; a linked folder is deleted as a
            // file-like entry.
            if (op.Whole)
                await DeleteOneAsync(x, op.Rel, op.Rp, op.Entry.IsDirectory && !op.Entry.IsLink, attempts, ct)
                    .ConfigureAwait(false);
            else
                foreach (var (rel, rp) in op.Files)
                    await DeleteOneAsync(x, rel, rp, dir: false, attempts, ct).ConfigureAwait(false);
        }

        foreach (var rel in plan.MakeDirs)
        {
            ct.ThrowIfCancellationRequested();
            string rp = RemoteFor(rel);
            if (UnderBlocked(rp))
            {
                Unapplied();
                continue;
            }
            var yeni = new StrongBox<bool>();
            try
            {
                // Fenced (parent-first) chain guard; a newly created folder is walked again
                // after creation and rejected when its chain is not safe.
                await FencedWrite.RunAsync(_client,
                        (cl, t) => FencedWrite.WalkChainAsync(cl, _remoteRoot, [rp], t, yeni),
                        async (cl, t) =>
                        {
                            await cl.CreateDirectoryAsync(rp, t).ConfigureAwait(false);
                            // Only a folder this call actually created is walked again; an already
                            // existing folder was proven by the pre-write chain walk.
                            if (yeni.Value)
                            {
                                string? bad = await FencedWrite.WalkChainAsync(cl, _remoteRoot,
                                    [rp], t, null).ConfigureAwait(false);
                                if (bad is not null)
                                    throw new RemoteChainRejectedException(bad);
                            }
                        }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Retry(rel, false, attempts.GetValueOrDefault((rel, false)), ex); }
        }

        if (plan.UploadFiles.Count > 0)
        {
            List<TransferItem> items = [];
            foreach (var relArg in plan.UploadFiles)
            {
                var rel = Core.Rel(relArg);
                if (rel is null)
                    continue;
                string rp = RemoteFor(rel);
                if (_filter.IsRemoteTrash(rp))
                    continue;
                if (!await GuardAsync(rp, L10n.T("yükleme"), ct).ConfigureAwait(false))
                    continue; // refuse to upload into a linked/unproven folder
                // The upload source is derived from the verified real root; a path that no
                // longer maps onto it is not uploaded.
                string? realPath = LocalRootPin.MapToRealRoot(Core.LocalRoot, realRoot, relArg);
                if (realPath is null) { Unapplied(); continue; }
                long len;
                string srcPath = realPath!;
                // A file that vanished or cannot be read since the event is skipped without
                // counting it as unapplied; its deletion event covers it.
                try { len = new System.IO.FileInfo(srcPath).Length; }
                catch { continue; }
                items.Add(new TransferItem
                {
                    Site = _site, Password = _password, Direction = TransferDirection.Upload,
                    LocalPath = srcPath, RemotePath = rp, Size = len,
                    LocalRoot = Core.LocalRoot, LocalRootPin = Core.LocalRootPin,
                    RemoteRoot = _remoteRoot,
                });
            }
            // Collision resolution applies only when a naming rule can map two local names onto
            // one remote name.
            if (_nameCase != "AsIs")
            {
                items = UploadNaming.ResolveCollisions(items, App.Settings.Overwrite, out var collided);
                foreach (var c in collided)
                    _log(LogLevel.Warn, string.Format(L10n.T("Ad kuralı çakışması: {0} → {1} başka bir dosyayla aynı ada düşüyor; üzerine yazılmasın diye atlandı."), c.LocalPath, c.RemotePath));
            }
            if (items.Count > 0)
            {
                _log(LogLevel.Info, string.Format(L10n.T("İzleme: {0} değişen dosya yükleniyor → {1}"), items.Count, _remoteRoot));
                _enqueue(items);
            }
        }
    }

    private void Retry(string rel, bool delete, int attempt, Exception ex)
    {
        int next = attempt + 1;
        // The attempt count travels with the retry entry through the attempts map, so the sixth
        // failure of the same rel and kind stops retrying and is recorded as failed.
        if (next > MaxRetries)
        {
            Fail(rel, string.Format(L10n.T("{0} {1} deneme sonunda uygulanamadı: {2}"), rel, MaxRetries, SessionSecretMask.MaskAll(ex.Message)));
            return;
        }
        // Backoff doubles from two seconds: attempt 0 waits 2 s, then 4, 8, 16 and 32 s. The shift
        // is clamped at 5 and the result at 60 s, but attempt 5 already fails above, so the 60 s
        // cap is never reached with MaxRetries = 5.
        var delay = TimeSpan.FromSeconds(Math.Min(60, 2 << Math.Min(attempt, 5))); // 2,4,8…≤60s
        lock (_retry)
        {
            _retry.Add((rel, delete, next, DateTime.UtcNow + delay));
        }
        _log(LogLevel.Warn, string.Format(L10n.T("Klasör izleme: {0} başarısız ({1}); {2:0} sn sonra yeniden denenecek."), rel, SessionSecretMask.MaskAll(ex.Message), delay.TotalSeconds));
        Reschedule(); // the due retry is the next wake-up
    }

    public IReadOnlyList<string> FailedOps { get { lock (_failed) return [.. _failed]; } }

    /// Records a change that could not be applied (kept list of the last 500) and logs it.
    private void Fail(string rel, string msg)
    {
        Unapplied(); // a later scan re-detects what is still there and retries it
        // Keeps the newest 500 entries, dropping the oldest first.
        lock (_failed) { _failed.Add(rel + ": " + msg); if (_failed.Count > 500) _failed.RemoveAt(0); }
        _log(LogLevel.Error, L10n.T("Klasör izleme: ") + msg);
    }

    /// Makes every queued retry due for the next flush.
    public void RetryNow()
    {
        // Due retries are not rescheduled here; they run on the next flush, whatever triggers it.
        lock (_retry)
            for (int i = 0; i < _retry.Count; i++)
                _retry[i] = _retry[i] with { Due = DateTime.MinValue };
    }

    // ---- initial upload-only sync ----

    public async Task<int> InitialUploadAsync(CancellationToken ct)
    {
        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await InitialUploadCoreAsync(ct).ConfigureAwait(false); }
        finally { _flushGate.Release(); }
    }

    private async Task<int> InitialUploadCoreAsync(CancellationToken ct)
    {
        // Enumerate the verified real path of the pinned local folder; a stale pin
        // disables the whole pass before any remote work.
        string pinErr = "";
        if (string.IsNullOrEmpty(Core.LocalRootPin)
            || !LocalRootPin.Verify(Core.LocalRoot, Core.LocalRootPin, out string? realRoot, out pinErr)
            || realRoot == null)
        {
            Unapplied();
            _log(LogLevel.Error, pinErr.Length > 0 ? pinErr : LocalRootPin.Message(Core.LocalRoot));
            return 0;
        }

        var local = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        void Walk(string dir, string rel)
        {
            foreach (var filePath in Directory.EnumerateFiles(dir))
            {
                var fi = new FileInfo(filePath);
                // Links, filtered files and in-flight download temp files are never uploaded.
                if (LocalPathSafety.IsLink(fi) || _filter.Skip(fi)
                    || LocalStaging.IsTempName(fi.Name)) // incl. ObnoTra download leftovers
                    continue;
                // Keys use "/" as separator relative to the real root, matching the rel form used
                // by the mapper and the remote snapshot.
                local[rel.Length == 0 ? fi.Name : rel + "/" + fi.Name] = fi;
            }
            if (!Core.Options.Subdirs)
                return;
            foreach (var d in Directory.EnumerateDirectories(dir))
            {
                var name = Path.GetFileName(d);
                if (_filter.SkipFolder(name) || LocalPathSafety.IsLinkPath(d))
                    continue; // never descend into a link-component folder
                Walk(d, rel.Length == 0 ? name : rel + "/" + name);
            }
        }
        // The synchronous directory walk runs on the thread pool so the caller is not blocked on
        // disk enumeration.
        await Task.Run(() => Walk(realRoot, ""), ct).ConfigureAwait(false);

        var remote = new Dictionary<string, RemoteEntry>(StringComparer.Ordinal);
        var blocked = new List<string>();
        var walk = new WalkGuard(_client, (p, t) => RemoteClientChain.ListAllAsync(_client, p, t));

        // A remote root that does not exist yet is an empty, complete view: everything uploads.
        async Task<bool> RemoteRootMissingAsync()
        {
            // The root "/" always exists, so it is never reported missing.
            if (_remoteRoot == "/")
                return false;
            try
            {
                var parent = await RemoteClientChain.ListAllAsync(_client, RemotePath.Parent(_remoteRoot), ct)
                    .ConfigureAwait(false);
                // Uses the equivalence comparer, so a name that differs only in case or Unicode
                // form still counts as present and does not trigger a full upload.
                if (parent.Any(e => MirrorPlan.Equivalent.Equals(e.Name, RemotePath.Name(_remoteRoot))))
                    return false;
                _log(LogLevel.Info, L10n.T("Başlangıç eşitlemesi: uzak klasör henüz yok; ilk yükleme yapılacak."));
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        async Task<bool> WalkRemoteAsync(string dir, string rel)
        {
            // Runaway nesting on the remote stops the snapshot instead of uploading
            // past an unbounded depth.
            if (RemotePath.TooDeep(dir))
                return false;
            IReadOnlyList<RemoteEntry> items;
            try { items = await RemoteClientChain.ListAllAsync(_client, dir, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // A listing failure is tolerated only at the top level, and only when the remote
                // root proves missing. Any deeper failure aborts the whole pass.
                return rel.Length == 0 && await RemoteRootMissingAsync().ConfigureAwait(false);
            }
            foreach (var e in items)
            {
                if (e.Name is "." or "..")
                    continue;
                string er = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                if (RemotePath.IsUnsafeName(e.Name))
                {
                    _log(LogLevel.Warn, string.Format(
                        L10n.T("İlk eşitleme: güvenli olmayan uzak ad atlandı (başına tekrar yüklenir): {0}"),
                        RemotePath.Combine(dir, e.Name)));
                    blocked.Add(er);
                    continue;
                }
                if (_filter.Skip(e))
                {
                    // Unproven absence: this hidden entry's mapped local key
                    // must not become an upload candidate.
                    blocked.Add(er);
                    continue;
                }
                string rp = RemotePath.Combine(dir, e.Name);
                if (e.IsDirectory && !e.IsLink)
                {
                    // An unsafe subfolder or an incomplete subtree stops the snapshot entirely
                    // rather than uploading against a partial remote view.
                    if (!(await walk.CheckAsync(dir, e, ct).ConfigureAwait(false)).Safe)
                        return false;
                    if (!await WalkRemoteAsync(rp, er).ConfigureAwait(false))
                        return false;
                }
                else remote[er] = e;
            }
            return true;
        }

        if (!await WalkRemoteAsync(_remoteRoot, "").ConfigureAwait(false))
        {
            Unapplied();
            _log(LogLevel.Warn, L10n.T("Başlangıç eşitlemesi: uzak klasör eksik tarandı; güvenlik için yükleme yapılmadı."));
            return 0;
        }
        var mapper = QueuePrep.UploadTargetMapper.For(_site, App.Settings, _nameCase);
        foreach (var (rel, fi) in local)
        {
            // A local item under a blocked remote entry (or the entry itself) is never
            // part of the initial upload.
            string key = mapper.Map(rel, fi.Length);
            // A local file is skipped when its own rel or its mapped remote key equals a blocked
            // entry or lies below it, compared ignoring case.
            if (blocked.Any(b =>
                    rel.Equals(b, StringComparison.OrdinalIgnoreCase) ||
                    rel.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals(b, StringComparison.OrdinalIgnoreCase) ||
                    key.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase)))
                continue;
            // A file with the same size is skipped unless its local write time is more than two
            // seconds newer than the remote time. Example: remote 10:00:00, local 10:00:01 is
            // skipped; local 10:00:03 is queued. An unknown remote time also skips.
            if (remote.TryGetValue(key, out var r) && r.Size == fi.Length)
            {
                DateTime? rm = r.Modified;
                if (rm == null || fi.LastWriteTime <= ((DateTime)rm).AddSeconds(2))
                    continue; // same size, remote time unknown or not older → already in sync
            }
            Core.Changed(fi.FullName);
        }
        int n = Core.PendingCount;
        _log(LogLevel.Info, string.Format(L10n.T("Başlangıç eşitlemesi (yalnız yükle): {0} dosya yeni ya da farklı."), n));
        // FlushCoreAsync is called directly because this pass already holds _flushGate; the gate
        // is a SemaphoreSlim(1, 1) and cannot be entered twice, so going through FlushAsync here
        // would wait on itself forever.
        if (n > 0)
            await FlushCoreAsync(ct).ConfigureAwait(false);
        return n;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so any Reschedule from a late watcher event or a finishing flush stops arming
        // the timer.
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        if (_fsw != null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
            _fsw = null;
        }
        if (_timer != null)
        {
            await _timer.DisposeAsync().ConfigureAwait(false);
            _timer = null;
        }
        // Give a running flush up to ten seconds to finish before the token source goes.
        try
        {
            // Waits up to ten seconds for a running flush; on timeout disposal continues anyway
            // and the token source is disposed regardless.
            if (await _flushGate.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false))
                _flushGate.Release();
        }
        catch { }
        _cts.Dispose();
        // The client is disposed only when this instance was given ownership of it.
        if (_ownsClient)
        {
            try { await _client.DisposeAsync().ConfigureAwait(false); }
            catch { }
        }
    }

    private sealed class DeleteContext
    {
        public readonly RecycleConfig Recycle;
        public readonly RemoteRecycler? Rec;
        private readonly KeepRemoteUpToDate _k;
        private readonly Func<string, CancellationToken, Task<IReadOnlyList<RemoteEntry>>> _lister;
        public readonly WalkGuard Walk;
        public readonly QueuePrep.UploadTargetMapper TargetMapper;
        /// <summary>Current recycle batch folder; reset after a failed move.</summary>
        public string? Batch;
        /// <summary>Fresh ancestor guard over the watched remote root for one re-check.</summary>
        public AncestorGuard NewAnc() => new(_k._client, [_k._remoteRoot], _lister);

        public DeleteContext(KeepRemoteUpToDate k)
        {
            Recycle = RecycleConfig.For(k._site);
            // Without recycling, Rec is null: folder deletions are refused and file deletions are
            // removed directly by the fenced delete path.
            Rec = Recycle.Enabled ? RemoteRecycler.For(k._client, k._site, k._log) : null;
            _k = k;
            _lister = (p, t) => RemoteClientChain.ListAllAsync(k._client, p, t);
            Walk = new WalkGuard(k._client, _lister);
            TargetMapper = QueuePrep.UploadTargetMapper.For(k._site, App.Settings, k._nameCase);
        }
    }

    /// <summary>One resolved deletion: watcher rel, remote path and the directly enumerated
    /// entry; a folder that cannot be moved whole carries its movable files.</summary>
    private sealed record DeleteOp(string Rel, string Rp, RemoteEntry Entry, bool Whole,
        List<(string Rel, string Rp)> Files, int Dirs = 0)  // Dirs: subfolders found by the subtree walk
    {
        /// <summary>
        /// Worked example: a folder moved whole, with 2 subfolders and 5 files, affects 1 + 2 + 5 =
        /// 8 items. If it is not whole, only its 5 files count.
        /// </summary>
        public int Affected => Whole ? 1 + Dirs + Files.Count : Files.Count;
    }

}
