/*
 * Builds a sync plan between a local folder and a remote folder, shows it as a list of rows, and
 * carries out the rows the user ticks. Compare_Click scans both trees, with ScanLocal running on a
 * worker thread and ScanRemote recursing asynchronously. It then fills _actions with copy rows
 * and, in mirror mode, unticked delete rows. Sync_Click sends the copies to the shared App.Queue
 * as one run and waits for that run to finish. Deletes follow only if nothing failed or was
 * skipped. The scan state fields (_scanOk, _skippedPrefixes, _compareDropped, _guardSkipped,
 * _remoteHiddenUnknown) are reset at the start of each compare, and the apply step relies on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObnoTra.Services;
using static ObnoTra.Services.QueuePrep;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views
{
    /// <summary>
    /// Karşılaştırma + toplu eşitle. Yerel ve uzak ağaçlar taranır; seçilen
    /// ölçüte göre aynı olanlar atlanır; gerisi yönüne göre yüklenir veya
    /// indirilir. "Ayna" modu kaynakta olmayanı da siler.
    ///
    /// Aktarımlar kuyruktan geçer. Bu pencere yalnız fark listesini üretip
    /// onay alır; silmeler istenirse AYRI ve açık onayla.
    /// </summary>
    public partial class SyncWindow : Window
    {
        /// <summary>
        /// Rows bound to the grid. Each compare, mode change and timestamp run clears this list, so
        /// the Sync button only ever acts on the latest compare.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SyncAction> _actions = new();
        private readonly Session _session;
        private readonly string _localRoot;
        private readonly string? _localRootPin; // yerel kökün sabitlenmiş kimliği
        private readonly string _remoteRoot;
        private TransferFilter _filter = TransferFilter.None; // Karşılaştırma öncesi atlananlar silinmesin
        /// <summary>
        /// Set to false by either scanner when a folder cannot be listed. When it is false,
        /// Compare_Click builds no mirror delete candidates at all.
        /// </summary>
        private bool _scanOk = true; // Tarama eksiksiz mi? Değilse ayna silme yapılmaz
        /// <summary>
        /// Set from MirrorPlan.Deletes during a mirror compare, and checked again in Sync_Click
        /// before any delete is confirmed.
        /// </summary>
        private bool _sourceEmpty;   // Kaynak boş mı? Boşken toplu silme engellenir
        /// <summary>
        /// Compare mode that was in force when the timestamp-only plan was built.
        /// ApplyTimestampsAsync uses it to decide whether to warn that contents were not checked.
        /// </summary>
        private CompareMode _timePlanMode;
        /// <summary>
        /// Created fresh for each compare, so folder safety checks from an earlier scan are not
        /// reused.
        /// </summary>
        private RemoteLinkGuard? _linkGuard;
        /// <summary>
        /// True while Sync_Click waits for its queue run, or while ApplyTimestampsAsync runs. It
        /// blocks a new compare or sync, and tells the Closing handler to cancel _applyCts.
        /// </summary>
        private bool _waiting;
        /// <summary>
        /// True for the whole delete phase of Sync_Click. While it is set, the window refuses to
        /// close.
        /// </summary>
        private bool _deleting;
        private CancellationTokenSource? _applyCts;
        private CancellationTokenSource? _deleteCts;
        private CancellationTokenSource? _compareCts;
        /// <summary>
        /// Counts items that were found but not compared: unsafe or too-deep names, link-guard
        /// refusals, case collisions and live-presence doubts. Sync_Click adds it to the skip
        /// total, so any nonzero value cancels mirror deletes.
        /// </summary>
        private int _compareDropped;
        /// <summary>
        /// Set when a remote listing shows that hidden names may have been left out. Local entries
        /// with a hidden segment are then kept rather than offered for deletion.
        /// </summary>
        private bool _remoteHiddenUnknown;
        /// <summary>
        /// Human-readable reasons from the link guard and the hidden-name check. The status line
        /// shows at most the first three.
        /// </summary>
        private readonly List<string> _guardSkipped = new();
        // Taramada atlanan yollar: bu öneklerin altı ne planlanır ne silinir.
        private readonly MirrorPlan.SkippedPaths _skippedPrefixes = new();
        /// <summary>
        /// Both helpers ask the same prefix set. The set holds local names, the mapped upload names
        /// of skipped local files, and remote relative paths.
        /// </summary>
        private bool UnderSkippedPrefix(string rel) => _skippedPrefixes.Covers(rel);
        private bool UnderSkippedRemotePrefix(string rel) => _skippedPrefixes.Covers(rel);

        /// <summary>Kuyruğa gerçekten aktarım/silme girdi mi — çağıran pencere sonda hedef panelini yeniler.</summary>
        public bool QueuedAny { get; private set; }

        /// <summary>
        /// The local root pin is taken once, here. Every later compare, timestamp run and sync
        /// verifies against it and works on the root path that the verification returns.
        /// </summary>
        public SyncWindow(Session session, string localRoot, string remoteRoot)
        {
            InitializeComponent();
            // L10n.Apply runs right after InitializeComponent, so the named controls already exist
            // when it is called.
            L10n.Apply(this);
            _session = session;
            _localRoot = localRoot;
            _localRootPin = LocalRootPin.Capture(localRoot, out _);
            _remoteRoot = remoteRoot;
            LocalBox.Text = localRoot;
            RemoteBox.Text = remoteRoot;
            // The grid is bound to the live collection, so rows added in Compare_Click appear as
            // they are added.
            Grid.ItemsSource = _actions;
            // Silme sürerken pencere kapatılamaz; bekleme ve karşılaştırma iptal edilir.
            Closing += (_, e) =>
            {
                // Cancelling the close keeps the window alive until the delete loop's finally
                // block clears _deleting. The first close attempt requests cancellation, and later
                // attempts only show a message.
                if (_deleting) {
                    e.Cancel = true;
                    if (_deleteCts is { IsCancellationRequested: false }) {
                        _deleteCts.Cancel(); // sıradakilere girilmez; süren işlem kendi süresiyle biter
                        StatusText.Text = L10n.T("Kalan silmeler iptal ediliyor; süren işlem bitince pencere kapatılabilir.");
                    } else
                        StatusText.Text = L10n.T("Silme işlemi sürüyor; bitene kadar pencere kapatılamaz.");
                    return;
                }
                if (_waiting) _applyCts?.Cancel(); // aktarım/tarih bekleme iptal (uygulanmaz)
                _compareCts?.Cancel();             // uzun süren karşılaştırmayı keser
            };
        }

        /// <summary>
        /// DirBox index 0 means upload and any other index means download. Upload is read live each
        /// time, so callers that need a stable value copy it first, as Compare_Click does.
        /// </summary>
        private bool Upload => DirBox.SelectedIndex == 0;

        /// <summary>Yükleme + yalnız değişenler + ayna kipini kurar ve pencere
        /// yüklenince karşılaştırmayı başlatır. Onay KULLANICIDA kalır —
        /// otomatik aktarım YOK.</summary>
        public void PresetMirrorUpload()
        {
            // Sets the same controls a user would set by hand. The compare is hooked to Loaded
            // because the grid and status controls must be live before Compare_Click runs.
            DirBox.SelectedIndex = 0;
            OnlyChanged.IsChecked = true;
            Mirror.IsChecked = true;
            Loaded += (_, _) => Compare_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Returns whether a local/remote pair counts as unchanged, plus a short reason when it
        /// does not. The checks run from cheapest to costliest, so a size mismatch never reaches
        /// the date or content steps.
        /// </summary>
        private async Task<(bool Same, string Why)> SameAsync(CompareMode mode,
            string rel, long localSize, DateTime localTime,
            long remoteSize, DateTime? remoteTime, CancellationToken ct, Action<int> countUndecided,
            string? remoteRel = null)
        {
            // Example: a local file of 100 bytes and a remote file of 101 bytes differ here in
            // every mode, before any date is read.
            if (localSize != remoteSize) return (false, L10n.T("boyut farklı"));
            if (mode == CompareMode.Size) return (true, "");
            // Reached only in the date and Hash modes. The exact date tolerance is decided inside
            // SyncCompare.LooksSame.
            if (!SyncCompare.LooksSame(mode, localSize, localTime, remoteSize, remoteTime))
                return (false, L10n.T("tarih farklı"));
            if (mode != CompareMode.Hash) return (true, "");

            // Boyut+tarih aynı olsa bile içerik farklı olabilir; bu modda eşleşmiş
            // adaylar içerik sağlamasıyla doğrulanır. remoteRel: gerçek uzak yol.
            var (ok, undecidedHash) = await SyncCompare.SameContentAsync(_session.Client,
                RemotePath.Combine(_remoteRoot, remoteRel ?? rel),
                remoteSize, System.IO.Path.Combine(_localRootPin ?? _localRoot, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)), ct);
            // Sağlama tamamlanamadıysa sayılır; dosya farklı sayılıp aktarılır.
            if (undecidedHash) countUndecided(1);
            // When the content check could not finish, ok is false, so the file is reported as
            // different and gets transferred.
            return (ok, ok ? "" : L10n.T("içerik farklı"));
        }

        /// <summary>
        /// Entry point for the Compare button and for PresetMirrorUpload. It is async void, so
        /// every failure is caught below and shown in the status line, and the finally block always
        /// re-enables the Compare button.
        /// </summary>
        private async void Compare_Click(object sender, RoutedEventArgs e)
        {
            // Bekleme / silme sürerken yeniden karşılaştırma YASAK: sonradan yapılan
            // karşılaştırma silme onayının kapsadığı listeyi değiştirebilirdi.
            if (_waiting || _deleting) {
                StatusText.Text = L10n.T("Eşitleme sürerken yeniden karşılaştırılamaz.");
                return;
            }
            // Old rows and the dropped count are cleared before the pin check. A failed
            // verification therefore leaves an empty, unsyncable list instead of a stale one.
            _actions.Clear();
            _compareDropped = 0;
            SyncBtn.IsEnabled = false;
            CompareBtn.IsEnabled = false; // çift tıklamayla iki tarama çakışmasın
            StatusText.Text = L10n.T("Karşılaştırılıyor...");
            try {
            // Yerel kök pin'i doğrulanamazsa karşılaştırılmaz.
            string verifyNote = "";
            // If the pin is missing or no longer matches, nothing is scanned. The note from Verify
            // is preferred over the generic message.
            if (string.IsNullOrEmpty(_localRootPin) || !LocalRootPin.Verify(_localRoot, _localRootPin, out var realRoot, out verifyNote)
                || realRoot == null)
            {
                StatusText.Text = verifyNote.Length > 0 ? verifyNote : LocalRootPin.Message(_localRoot);
                return;
            }
            // The previous token source is disposed and replaced, so Closing always cancels the
            // compare that is currently running.
            _compareCts?.Dispose();
            _compareCts = new CancellationTokenSource();
            var ct = _compareCts.Token;

            // The filter is re-read from the site on every compare, so changes to the filter
            // settings take effect without reopening the window.
            _filter = TransferFilter.For(_session.Site);
            _scanOk = true;
            _remoteHiddenUnknown = false;
            _skippedPrefixes.Clear();
            // The direction is copied once so the local scan keeps one consistent choice even if
            // DirBox changes while the compare is awaiting.
            var upload = Upload;
            var targetMapper = UploadTargetMapper.For(_session.Site, App.Settings); // Aktarımla aynı harita
            var local = new Dictionary<string, (long, DateTime)>(StringComparer.Ordinal);
            // The local scan runs on a worker thread and writes into _skippedPrefixes and _scanOk.
            // The remote scan starts only after it finishes, so the two never touch that state at
            // the same time.
            await Task.Run(() => ScanLocal(realRoot, "", local, upload ? targetMapper : null));
            var remote = new Dictionary<string, (long, DateTime?)>(StringComparer.Ordinal);
            _linkGuard = new RemoteLinkGuard(_session.Client);
            _guardSkipped.Clear();
            // The root link check is skipped for "/". For any other root, an unsafe result counts
            // as dropped, which later blocks mirror deletes, but the scan still goes ahead.
            if (RemotePath.Normalize(_remoteRoot) != "/")
            {
                var rootCheck = await _linkGuard.CheckRootAsync(_remoteRoot, ct);
                if (!rootCheck.Safe)
                {
                    _compareDropped++;
                    _guardSkipped.Add(rootCheck.DescribeSyncRoot(_remoteRoot));
                }
            }
            await ScanRemote(_remoteRoot, "", remote, ct);

            bool onlyChanged = OnlyChanged.IsChecked == true;
            // The index is clamped into the range 0 to 2 before the cast, so an unselected box
            // (-1) becomes 0 and never yields an undefined mode.
            CompareMode mode = (CompareMode)Math.Clamp(CompareBox.SelectedIndex, 0, 2);
            // İçerik sağlaması alınamayan dosyalar sayılır ve farklı kabul edilir.
            var undecided = 0;
            var list = new List<SyncAction>();

            // Timestamp-only mode builds its own plan and returns early. The mirror and copy
            // branches below never run in this mode.
            if (TimesOnly.IsChecked == true)
            {
                // Dosyaları taşımadan yalnız son yazma zamanını eşitle.
                _timePlanMode = mode;
                await PlanTimestampsAsync(local, remote, mode, list, ct, x => undecided += x,
                    targetMapper);
                // Rows are sorted by path with ordinal ordering, so the order does not depend on
                // the current culture.
                foreach (var a in list.OrderBy(a => a.Rel, StringComparer.Ordinal)) _actions.Add(a);
                StatusText.Text = (_actions.Count == 0
                    ? L10n.T("Tarihi farklı, boyutu aynı dosya yok.")
                    : string.Format(L10n.T("{0} dosyanın yalnız tarihi eşitlenecek (veri aktarılmaz)."), _actions.Count))
                    + (undecided > 0
                        ? string.Format(L10n.T(" — {0} dosyanın içeriği doğrulanamadı, dışarıda bırakıldı"), undecided)
                        : "");
                SyncBtn.IsEnabled = _actions.Count > 0;
                UpdateHeaderState();
                return;
            }

            // Upload plan. Every local file is compared against the remote entry at its mapped
            // target name, and files with no remote entry are marked new.
            if (Upload)
            {
                foreach (var (rel, lc) in local)
                {
                    // Hedef adı, kuyruğun kullanacağı aynı eşlemeyle çözülür.
                    var sendName = targetMapper.Map(rel, lc.Item1);
                    // Atlanmış alt ağaçtaki dosyalar planlanmaz.
                    if (UnderSkippedRemotePrefix(rel) || UnderSkippedRemotePrefix(sendName)) continue;
                    string reason;
                    if (!remote.TryGetValue(sendName, out var rr)) reason = L10n.T("yeni");
                    else
                    {
                        var (same, why) = await SameAsync(mode, rel, lc.Item1, lc.Item2, rr.Item1, rr.Item2, ct, x => undecided += x, sendName);
                        // With "only changed" off, identical files are still listed, marked as
                        // existing, so the user can force a re-send.
                        if (same && onlyChanged) continue;
                        reason = same ? L10n.T("mevcut") : why;
                    }
                    list.Add(new SyncAction { Upload = true, Rel = rel, Size = lc.Item1, Reason = reason });
                }
            }
            else
            {
                // Yalnız harf farkıyla Windows'ta aynı yerel yola düşen uzak dosyalar
                // hiç indirilmez, raporlanır (veri kaybı olmasın).
                var byLocalPath = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Remote keys are grouped by their Windows path, ignoring case. Example:
                // "Docs/Read.txt" and "docs/read.txt" fall into one group of two, both are marked
                // colliding, and neither is downloaded.
                foreach (var k in remote.Keys)
                {
                    var p = k.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    if (!byLocalPath.TryGetValue(p, out var g)) byLocalPath[p] = g = new List<string>();
                    g.Add(k);
                }
                var colliding = new HashSet<string>(StringComparer.Ordinal);
                foreach (var g in byLocalPath.Values)
                    if (g.Count > 1) foreach (var k in g) colliding.Add(k);
                // Colliding files count as dropped, so a compare that finds any case collision
                // cannot lead to mirror deletes.
                _compareDropped += colliding.Count;
                if (colliding.Count > 0)
                    GalnozoMessage.Show(this,
                        string.Format(L10n.T("{0} uzak dosya Windows'ta aynı yerel ada düşüyor (yalnız harf farkı). Veri kaybını önlemek için bunların hiçbiri indirilmeyecek:\n\n"), colliding.Count)
                        + string.Join("\n", colliding.OrderBy(x => x).Take(10)) + (colliding.Count > 10 ? "\n…" : ""),
                        Services.L10n.T("Ad çakışması"), MessageBoxButton.OK, MessageBoxImage.Warning);

                foreach (var (rel, rr) in remote)
                {
                    if (colliding.Contains(rel)) continue;
                    // Karşılaştırmadan önce elenmiş alt ağaç indirilmez.
                    if (UnderSkippedPrefix(rel)) continue;
                    string reason;
                    // A remote file with no local entry under the same relative path is a new
                    // download.
                    if (!local.TryGetValue(rel, out var lc)) reason = L10n.T("yeni");
                    else
                    {
                        var (same, why) = await SameAsync(mode, rel, lc.Item1, lc.Item2, rr.Item1, rr.Item2, ct, x => undecided += x);
                        if (same && onlyChanged) continue;
                        reason = same ? L10n.T("mevcut") : why;
                    }
                    list.Add(new SyncAction { Upload = false, Rel = rel, Size = rr.Item1, RemoteModified = rr.Item2, Reason = reason });
                }
            }

            int delCount = 0;
            int uploadHiddenKept = 0; // Yüklemede silinmesine izin verilmeyen uzak öğeler
            _sourceEmpty = false;
            // The incomplete-scan warning replaces the mirror step. When _scanOk is false, no
            // delete rows are built at all, whatever else was found.
            if (Mirror.IsChecked == true && !_scanOk)
                GalnozoMessage.Show(this,
                    L10n.T("Tarama eksik/hatalı tamamlandı (bir klasör listelenemedi). Güvenlik için ayna SİLME adayları oluşturulmadı; aksi halde okunamayan dosyalar yanlışlıkla silinebilirdi. Bağlantıyı kontrol edip yeniden karşılaştırın."),
                    L10n.T("Ayna silme engellendi"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Ayna: kaynakta karşılığı olmayan hedef öğeleri işaretsiz (dikkat) silme adayı olarak eklenir
            else if (Mirror.IsChecked == true)
            {
                if (Upload)
                {
                    // Local names are run through the same target mapping used for transfers, so a
                    // local file that will be renamed on upload still protects its renamed remote
                    // copy from deletion.
                    var source = local.Keys.Select(kv => targetMapper.Map(kv, local[kv].Item1)).ToList();
                    var (mirrorDel, srcEmpty) = MirrorPlan.Deletes(source, remote.Keys);
                    _sourceEmpty = srcEmpty;
                    var targetSources = new HashSet<string>(source, MirrorPlan.Equivalent);
                    // The raw local names are added too. A remote entry that matches either the
                    // mapped or the unmapped local name is therefore kept.
                    targetSources.UnionWith(local.Keys);
                    foreach (var t in mirrorDel)
                    {
                        // Remote entries that the upload delete policy refuses are kept and
                        // counted. The count is shown in the status line through KeptMessage.
                        if (!UploadDeletePolicy.Allows(_session.Client, t, true)) { uploadHiddenKept++; continue; }
                        // Delete rows start unticked (Include = false), and HeaderAll never ticks
                        // them, so every delete must be chosen row by row.
                        if (!targetSources.Contains(t) && !UnderSkippedPrefix(t)) { list.Add(new SyncAction { Delete = true, Upload = true, Rel = t, Size = remote[t].Item1, Reason = L10n.T("fazla → sil"), Include = false }); delCount++; }
                    }
                }
                else {
                    // One listing cache is shared across all presence checks in this compare, so
                    // each remote folder is listed at most once while the delete rows are planned.
                    var comparisonCache = new RemoteExistence.ListingCache();
                    var (mirrorDel, srcEmpty) = MirrorPlan.Deletes(remote.Keys, local.Keys);
                    _sourceEmpty = srcEmpty;
                    // Uzakta eşdeğer adı olan yerel öğe silinmez.
                    var remoteSources = new HashSet<string>(remote.Keys, MirrorPlan.Equivalent);
                    int hiddenKept = 0; // gizli liste reddedildiyse uzakta varlığı bilinmiyor → silinmez
                    foreach (var t in mirrorDel)
                    {
                        // A local entry is kept when the remote side has an equivalent name under
                        // MirrorPlan.Equivalent, or when it lies under a prefix that was not
                        // scanned.
                        if (remoteSources.Contains(t) || UnderSkippedPrefix(t)) continue;
                        if (_remoteHiddenUnknown && HiddenEntries.HasHiddenSegment(t))
                        { _compareDropped++; hiddenKept++; continue; }
                        // Uzakta hâlâ duruyorsa (ya da varlığı belirsizse) yerel kopya silinmez.
                        var existence = await RemoteExistence.PresenceAsync(_session.Client,
                            RemotePath.Combine(_remoteRoot, t), ct, comparisonCache);
                        // Only an Absent result, or no result at all, lets the local file become a
                        // delete row. Any other state counts as dropped, which also blocks the
                        // delete phase.
                        if (existence != null && existence.State != PresenceState.Absent)
                        { _compareDropped++; continue; }
                        list.Add(new SyncAction { Delete = true, Upload = false, Rel = t, Size = local[t].Item1, Reason = L10n.T("fazla → sil"), Include = false });
                        delCount++;
                    }
                    if (hiddenKept > 0) _guardSkipped.Add(string.Format(L10n.T("{0} noktalı (gizli) yerel girdi silinmedi: sunucu gizli adları listelemedi ('-a' reddedildi), uzakta olup olmadıkları bilinmiyor."), hiddenKept));
                }
            }
            // False sorts before true, so all transfer rows come first and the delete rows come
            // last, each group ordered by path.
            foreach (var a in list.OrderBy(a => a.Delete).ThenBy(a => a.Rel)) _actions.Add(a);
            int toCopy = _actions.Count(a => !a.Delete);
            string undN = undecided > 0
                ? string.Format(L10n.T(" — {0} dosyanın sağlaması alınamadı, güvenli tarafta kalmak için 'farklı' sayıldı"), undecided) : "";
            string dropN = _compareDropped > 0
                ? string.Format(L10n.T(" — {0} öğe/alt klasör karşılaştırılmadı ve atlandı (bağlantı ya da doğrulanamadı); ayna silmesi uygulanmaz."), _compareDropped)
                  + (_guardSkipped.Count > 0 ? " " + string.Join(" ", _guardSkipped.Take(3)) + (_guardSkipped.Count > 3 ? " …" : "") : "")
                : "";
            // The status sentence picks one of four base messages, then appends the
            // undecided-hash, dropped-item, policy-kept and filter notes in that order.
            StatusText.Text = (_actions.Count == 0
                ? (_compareDropped > 0 ? L10n.T("Görünen dosyalarda fark yok, ancak tarama eksik.") : L10n.T("Fark yok — her şey güncel."))
                : delCount > 0
                    ? string.Format(L10n.T("{0} aktarım, {1} silme adayı (silmeler işaretsiz — dikkatle seçin)."), toCopy, delCount)
                    : string.Format(L10n.T("{0} dosya aktarılacak."), toCopy))
                + undN + dropN
                + (uploadHiddenKept > 0 ? "  " + UploadDeletePolicy.KeptMessage(uploadHiddenKept) : "")
                + (_filter.UnknownNote() is { } u ? "  " + u : "");
            // The Sync button is enabled whenever there is at least one row, even if all of them
            // are unticked. Sync_Click then reports that nothing is selected.
            SyncBtn.IsEnabled = _actions.Count > 0;
            UpdateHeaderState();
            } catch (Exception ex) {
                StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex);
            } finally {
                CompareBtn.IsEnabled = true;
            }
        }

        /// <summary>Yalnız tarih eşitlemesinin planı. Dosya içeriği taşınmaz.</summary>
        private async Task PlanTimestampsAsync(Dictionary<string, (long Size, DateTime Time)> local,
            Dictionary<string, (long Size, DateTime? Time)> remote, CompareMode mode, List<SyncAction> list,
            CancellationToken ct, Action<int> countUndecided, UploadTargetMapper targetMapper)
        {
            foreach (var (rel, lc) in local)
            {
                // For downloads the remote name equals the local name. For uploads it goes through
                // the same target mapping used for transfers.
                string remoteRel = Upload ? targetMapper.Map(rel, lc.Size) : rel;
                if (!remote.TryGetValue(remoteRel, out var rr)
                    || UnderSkippedRemotePrefix(rel) || UnderSkippedRemotePrefix(remoteRel)
                    || !TimestampSync.IsCandidate(lc.Size, lc.Time, rr.Size, rr.Time)) continue;

                // In Hash mode a pair is kept only when the contents match. An undecided check
                // returns not-same and is left out, unlike the copy plan, which transfers it.
                if (mode == CompareMode.Hash)
                {
                    var (same, undecided) = await SyncCompare.SameContentAsync(_session.Client,
                        RemotePath.Combine(_remoteRoot, remoteRel), rr.Size,
                        System.IO.Path.Combine(_localRootPin ?? _localRoot,
                            rel.Replace('/', System.IO.Path.DirectorySeparatorChar)), ct);
                    if (undecided) countUndecided(1);
                    if (!same) continue;
                }

                // Shows the target's current time, then the source time it will receive. For
                // uploads the target is the remote file, and for downloads it is the local file.
                string reason = string.Format(DateFmt.Provider, L10n.T("{0:dd.MM.yyyy HH:mm:ss} → {1:dd.MM.yyyy HH:mm:ss}"),
                    Upload ? rr.Time : lc.Time, Upload ? lc.Time : rr.Time);
                list.Add(new SyncAction
                {
                    TimeOnly = true, Upload = Upload, Rel = remoteRel, Size = lc.Size,
                    SourceTime = Upload ? lc.Time : rr.Time,
                    RemoteModified = rr.Time, Reason = reason,
                });
            }
        }

        /// <summary>
        /// Turning on timestamp-only mode clears mirror and disables both mirror and only-changed,
        /// since neither applies when no data moves. The plan is then cleared so it must be
        /// compared again.
        /// </summary>
        private void TimesOnly_Changed(object sender, RoutedEventArgs e)
        {
            bool timesOnly = TimesOnly.IsChecked == true;
            // Zaman eşitleme aktarım ve silme yapmaz.
            Mirror.IsEnabled = OnlyChanged.IsEnabled = !timesOnly;
            if (timesOnly) Mirror.IsChecked = false;
            _actions.Clear();
            SyncBtn.IsEnabled = false;
            // Uses SetValue through the null-conditional operator, so the handler does nothing to
            // the text if it fires before StatusText exists.
            StatusText?.SetValue(TextBlock.TextProperty, L10n.T("Kip değişti; yeniden karşılaştırın."));
        }

        /// <summary>Seçili dosyaların yalnız tarihlerini eşitler.</summary>
        private async Task ApplyTimestampsAsync(List<SyncAction> chosen)
        {
            // Applies the ticked timestamp rows in one direction, taken from the first row. The
            // pin is verified again here because the local root may have changed since the
            // compare.
            string? realRoot;
            string verifyNote = "";
            if (string.IsNullOrEmpty(_localRootPin) || !LocalRootPin.Verify(_localRoot, _localRootPin, out realRoot, out verifyNote)
                || realRoot == null)
            {
                StatusText.Text = verifyNote.Length > 0 ? verifyNote : LocalRootPin.Message(_localRoot);
                return;
            }
            // Outside Hash mode, the user must confirm that two files with the same size but
            // different contents will afterwards look identical to size-and-date compares.
            if (_timePlanMode != CompareMode.Hash && GalnozoMessage.Show(this,
                    string.Format(L10n.T("{0} dosyanın tarihi eşitlenecek; içerikleri karşılaştırılmadı (ölçüt 'İçerik sağlaması' değil).\n\nBoyutu aynı ama içeriği farklı bir dosya varsa, tarihi eşitlendikten sonra 'boyut + tarih' eşitlemesi onu güncel sanar. Devam edilsin mi?"), chosen.Count),
                    L10n.T("Yalnız tarihleri eşitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _waiting = true;
            SyncBtn.IsEnabled = false;
            LockPlanControls(locked: true);
            CloseBtn.Content = L10n.T("İptal et");
            // The token is linked to the session token, so ending the session also stops a running
            // timestamp pass.
            _applyCts = CancellationTokenSource.CreateLinkedTokenSource(_session.Cts.Token);
            try {
            TimestampSync.Result result;
            // Remote times go through the fenced per-file path. Local times are written in one
            // call to TimestampSync.ApplyLocal under the verified real root.
            if (chosen[0].Upload)
            {
                result = await ApplyRemoteTimesFencedAsync(chosen, _applyCts.Token);
            }
            else result = TimestampSync.ApplyLocal(realRoot,
                chosen.Select(a => (System.IO.Path.Combine(realRoot,
                    a.Rel.Replace('/', System.IO.Path.DirectorySeparatorChar)), a.SourceTime!.Value)),
                _applyCts.Token);
            StatusText.Text = result.Summary();
            // The full error list goes into the tooltip, while the status line keeps only the
            // summary.
            if (result.Errors.Count > 0)
                StatusText.ToolTip = string.Join(Environment.NewLine, result.Errors);
            } catch (OperationCanceledException) {
                StatusText.Text = L10n.T("Tarih eşitleme iptal edildi.");
            } finally {
                _waiting = false;
                _applyCts?.Dispose();
                _applyCts = null;
                CloseBtn.Content = L10n.T("Kapat");
                CloseBtn.IsEnabled = true;
                LockPlanControls(locked: false);
                // The plan is always cleared afterwards, so the same timestamp rows cannot be
                // applied twice without a new compare.
                _actions.Clear();
            }
        }

        /// <summary>
        /// Sets remote modification times one file at a time. Each write runs through FencedWrite
        /// with a link-chain check from the remote root, and the per-file results are summed.
        /// </summary>
        private async Task<TimestampSync.Result> ApplyRemoteTimesFencedAsync(List<SyncAction> chosen,
            CancellationToken ct)
        {
            var total = new TimestampSync.Result();
            foreach (var action in chosen)
            {
                // Cancellation is checked before each file, and OperationCanceledException is
                // rethrown, so ApplyTimestampsAsync can report the pass as cancelled.
                ct.ThrowIfCancellationRequested();
                string remotePath = RemotePath.Combine(_remoteRoot, action.Rel);
                var one = new TimestampSync.Result();
                try
                {
                    await FencedWrite.RunAsync(_session.Client,
                        (client, token) => FencedWrite.LinkChainAsync(client, _remoteRoot,
                            remotePath, token),
                        async (client, token) =>
                        {
                            one = await TimestampSync.ApplyRemoteAsync(client,
                                [(remotePath, action.SourceTime!.Value)], null, token);
                        }, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other error counts as one failure for that file and does not stop the
                    // loop. The message is masked before it is stored.
                    one.Failed++; one.Errors.Add(remotePath + ": " + Services.Remote.SessionSecretMask.UserMessage(ex));
                }
                total.Done += one.Done; total.Unsupported += one.Unsupported;
                total.Failed += one.Failed;
                // At most 50 error lines are kept. Example: with 80 failures, the counters reach
                // 80 but Errors holds 50 lines.
                foreach (var error in one.Errors) if (total.Errors.Count < 50) total.Errors.Add(error);
                // Progress counts every file handled, whether it succeeded, was unsupported or
                // failed. Example: 3 done, 1 unsupported and 1 failed over 10 chosen shows 5/10.
                int n = total.Done + total.Unsupported + total.Failed;
                StatusText.Text = string.Format(L10n.T("Tarihler eşitleniyor: {0}/{1}"), n, chosen.Count);
            }
            return total;
        }

        // Filtreye takılan ve simgesel bağlantı olan öğeler karşılaştırılmaz;
        // yolları atlanan önekler arasına eklenir.
        private void ScanLocal(string dir, string rel, Dictionary<string, (long, DateTime)> map,
            UploadTargetMapper? uploadMapper)
        {
            // A missing folder returns without marking the scan incomplete.
            if (!Directory.Exists(dir)) return;
            List<string> files, dirs;
            // Both listings are materialised first, so an enumeration error is caught here rather
            // than partway through the loops.
            try { files = Directory.EnumerateFiles(dir).ToList(); dirs = Directory.EnumerateDirectories(dir).ToList(); }
            catch { _scanOk = false; _skippedPrefixes.Add(rel ?? ""); return; }
            foreach (var p in files)
            {
                var fi = new FileInfo(p);
                // Keys always use "/" as the separator and have no leading slash, so they match
                // the remote keys built the same way.
                var name = string.IsNullOrEmpty(rel) ? fi.Name : rel + "/" + fi.Name;
                if (_filter.Skip(fi)) { _skippedPrefixes.Add(name); if (uploadMapper != null) _skippedPrefixes.Add(uploadMapper.Map(name, fi.Length)); } // atlanan yerel dosyanın hedef adı da atlanır
                else if (LocalPathSafety.IsLink(fi)) { _skippedPrefixes.Add(name); if (uploadMapper != null) _skippedPrefixes.Add(uploadMapper.Map(name, fi.Length)); }
                else map[name] = (fi.Length, fi.LastWriteTime);
            }
            foreach (var p in dirs)
            {
                var dn = Path.GetFileName(p);
                var name = string.IsNullOrEmpty(rel) ? dn : rel + "/" + dn;
                // Folder filters are matched on the bare folder name, not on the full relative
                // path.
                if (_filter.SkipFolder(dn)) _skippedPrefixes.Add(name); // alt ağaç atlanır; ne planlanır, ne silinir
                else if (LocalPathSafety.IsLink(new DirectoryInfo(p))) _skippedPrefixes.Add(name);
                else ScanLocal(p, name, map, uploadMapper);
            }
        }

        // Güvensiz, filtreye takılan ya da bağlantı olan uzak öğeler atlanır ve raporlanır.
        private async Task ScanRemote(string dir, string rel, Dictionary<string, (long, DateTime?)> map, CancellationToken ct)
        {
            // Lists one remote folder and recurses into subfolders that pass every check. Files
            // are recorded by relative path with their size and optional modification time.
            IReadOnlyList<RemoteEntry> entries;
            try { entries = await _session.Client.ListAsync(dir, ct); }
            catch
            {
                // Alt klasör okunamadı: tarama eksik — ayna silme iptal edilir
                _scanOk = false; _skippedPrefixes.Add(rel ?? ""); return;
            }
            // The hidden-names flag is only ever set here, never cleared within a scan, so one
            // incomplete listing affects the whole compare.
            if (HiddenEntries.Unknown(entries)) _remoteHiddenUnknown = true;
            foreach (var en in entries)
            {
                var childRel = string.IsNullOrEmpty(rel) ? en.Name : rel + "/" + en.Name;
                // Each check records the entry as a skipped prefix. Only the filter check does not
                // count toward _compareDropped, so filter skips alone never block mirror deletes.
                if (RemoteScanOrder.ExplicitLink(en, childRel, out var unsafeReason))
                { _skippedPrefixes.Add(childRel); _compareDropped++; _guardSkipped.Add(unsafeReason); continue; }
                if (_filter.Skip(en)) { _skippedPrefixes.Add(childRel); continue; } // karşılaştırılmaz
                if (RemotePath.IsUnsafeName(en.Name))
                { _skippedPrefixes.Add(childRel); _compareDropped++; continue; }
                if (en.IsDirectory && RemotePath.TooDeep(en.FullPath))
                { _skippedPrefixes.Add(childRel); _compareDropped++; continue; }
                var rc = childRel;
                if (en.IsDirectory && _linkGuard != null)
                {
                    // The link guard is consulted for every subfolder before descending. A refusal
                    // drops that whole subtree and records the guard's description.
                    var check = await _linkGuard.CheckAsync(dir, en.FullPath, ct);
                    if (!check.Safe)
                    {
                        _skippedPrefixes.Add(childRel); _compareDropped++;
                        _guardSkipped.Add(check.Describe(childRel));
                        continue;
                    }
                }
                if (en.IsDirectory) await ScanRemote(en.FullPath, rc, map, ct);
                else map[rc] = (en.Size, en.Modified);
            }
        }

        // Aktarım/silme sürerken plan ayarları ve liste değiştirilemez.
        private void LockPlanControls(bool locked)
        {
            // TimesOnly and CompareBox are not locked here. Every control these lines disable
            // shapes the plan or the grid's Include ticks.
            CompareBtn.IsEnabled = !locked;
            DirBox.IsEnabled = !locked;
            OnlyChanged.IsEnabled = !locked;
            Mirror.IsEnabled = !locked;
            Grid.IsEnabled = !locked; // Include işaretleri işlem boyunca sabit
        }

        // Aktarımlar kuyruğa verilir; ayna silmeler kendi onayından geçer ve
        // yalnız tüm aktarımlar başarıyla bittiyse uygulanır.
        private async void Sync_Click(object sender, RoutedEventArgs e)
        {
            // Runs the plan in a fixed order: confirm deletes, queue the copies, wait for this
            // run, then delete only after a clean run. Leaving any of these paths resets the flags
            // in the finally blocks.
            if (_waiting || _deleting) { StatusText.Text = L10n.T("Eşitleme zaten sürüyor."); return; }
            var chosen = _actions.Where(a => a.Include).ToList();
            if (chosen.Count == 0) { StatusText.Text = L10n.T("Seçili öğe yok."); return; }

            // If any ticked row is timestamp-only, only those rows are applied and every other
            // ticked row is ignored.
            if (chosen.Any(a => a.TimeOnly)) {
                await ApplyTimestampsAsync(chosen.Where(a => a.TimeOnly).ToList());
                return;
            }

            string? realRoot;
            string verifyNote = "";
            // The pin is verified again before anything is queued, and the returned real root is
            // used to build every local path below.
            if (string.IsNullOrEmpty(_localRootPin) || !LocalRootPin.Verify(_localRoot, _localRootPin, out realRoot, out verifyNote)
                || realRoot == null)
            {
                StatusText.Text = verifyNote.Length > 0 ? verifyNote : LocalRootPin.Message(_localRoot);
                return;
            }

            var deletes = chosen.Where(a => a.Delete).ToList();
            if (deletes.Count > 0)
            {
                // Kaynak boş/listelenemez ise silme DURUR (ayna yıkıcı olmasın)
                if (_sourceEmpty)
                {
                    GalnozoMessage.Show(this,
                        L10n.T("Kaynak taraf BOŞ görünüyor. Bu durumda silme, hedefteki tüm dosyaları yok edebilir — bağlantı/yol hatası olasılığı yüksek. Güvenlik için silme iptal edildi. Silme satırlarının işaretini kaldırın veya kaynağı doğrulayın."),
                        L10n.T("Silme engellendi"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The delete target is taken from the first delete row. The remote recycle bin is
                // only considered for upload deletes.
                string where = deletes[0].Upload ? "SUNUCUDAN" : "YERELDEN";
                var recycleCfg = deletes[0].Upload ? RecycleConfig.For(_session.Site) : null; // yerel silmede uzak çöp kutusu yok
                string delMsg = recycleCfg is { Enabled: true }
                    ? string.Format(L10n.T("{0} dosya SUNUCUDAN silinecek (ayna fazlalıkları). Uzak çöp kutusu açık: dosyalar {1} altına taşınır, geri yüklenebilir.\n\nDevam edilsin mi?"), deletes.Count, recycleCfg.TrashRoot)
                    : string.Format(L10n.T("{0} dosya {1} KALICI olarak silinecek (ayna fazlalıkları). Bu işlem geri alınamaz.\n\nDevam edilsin mi?"), deletes.Count, where);
                // Declining this prompt cancels the whole sync, not just the deletes.
                if (GalnozoMessage.Show(this, delMsg,
                    L10n.T("Ayna silme onayı"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            var items = new List<TransferItem>();
            // The first path wins, ignoring case. A later download that resolves to the same local
            // file is counted in caseSkipped and not queued.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // ad çakışması: ilk kazanır
            int unsafeSkipped = 0, caseSkipped = 0;
            foreach (var a in chosen.Where(a => !a.Delete))
            {
                var local = System.IO.Path.Combine(realRoot, a.Rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                var rp = RemotePath.Combine(_remoteRoot, a.Rel);
                if (a.Upload)
                    items.Add(new TransferItem
                    {
                        Site = _session.Site, Password = _session.Password,
                        Direction = TransferDirection.Upload, LocalPath = local, RemotePath = rp, Size = a.Size,
                        LocalRoot = _localRoot, LocalRootPin = _localRootPin, RemoteRoot = _remoteRoot,
                    });
                else
                {
                    // Yerel kökün dışına çıkan yollar atlanır
                    var verified = LocalPathSafety.ValidateDownload(realRoot, local, out _);
                    if (verified == null) { unsafeSkipped++; continue; }
                    var ci = verified; // ad çakışması: örn. a/saat.txt ve A/SAAT.TXT
                    if (!handled.Add(ci)) { caseSkipped++; continue; }
                    items.Add(new TransferItem
                    {
                        Site = _session.Site, Password = _session.Password,
                        Direction = TransferDirection.Download, LocalPath = ci, RemotePath = rp, Size = a.Size, Modified = a.RemoteModified,
                        LocalRoot = _localRoot, LocalRootPin = _localRootPin,
                    });
                }
            }

            // Kuyruk duraklatılmışsa aktarımlar başlamaz; sürdürmek için onay istenir.
            if (items.Count > 0 && App.Queue.Paused)
            {
                if (GalnozoMessage.Show(this,
                        L10n.T("Aktarım kuyruğu DURAKLATILMIŞ; eşitleme aktarımları başlamaz.\n\nKuyruk şimdi sürdürülsün mü?"),
                        L10n.T("Kuyruk duraklatılmış"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    StatusText.Text = L10n.T("Kuyruk duraklatılmış; eşitleme başlatılmadı.");
                    return;
                }
                App.Queue.Resume();
            }
            // The dropped count is copied now, so a later compare cannot change the count this
            // sync uses to decide about deletes.
            int compareDropped = _compareDropped; // karşılaştırılmayan öğeler varsa silmeler uygulanmaz
            // Eşitlemenin tüm aktarımları bu çalıştırmaya aittir: kuyrukta neyin
            // çalıştığına değil, kendi bitmesine bakılır.
            var syncId = Guid.NewGuid();
            int dlFail, dlSkipped;
            bool cancelled;
            // Created even when there is nothing to queue. The Closing handler only cancels it
            // while _waiting is true.
            _applyCts = new CancellationTokenSource();
            try
            {
                if (items.Count > 0)
                {
                    _waiting = true;
                    SyncBtn.IsEnabled = false;
                    LockPlanControls(locked: true);
                    CloseBtn.Content = L10n.T("İptal et");
                    foreach (var it in items) it.RunId = syncId;
                    App.Queue.EnqueueRange(items);
                    QueuedAny = true;
                    StatusText.Text = string.Format(L10n.T("{0} aktarım sürüyor; silmeler aktarımlar bitince uygulanacak. (\"İptal et\": silmeden çık, aktarımlar kuyrukta kalır)"), items.Count);
                    // The wait ends when the run finishes or the token is cancelled. Cancellation
                    // is read from the token afterwards.
                    await App.Queue.WaitForRunAsync(syncId, _applyCts.Token);
                    cancelled = _applyCts.IsCancellationRequested;
                    dlFail = App.Queue.FailedCountForRun(syncId);
                    // Non-success results that are not failures count as skipped. Example: 5
                    // non-success with 2 failed gives 2 failures and 3 skipped.
                    dlSkipped = App.Queue.NonSuccessCountForRun(syncId) - dlFail;
                }
                else { cancelled = false; dlFail = 0; dlSkipped = 0; }
            }
            finally
            {
                // The run is forgotten even when the wait throws, so the queue does not keep
                // counters for a finished sync.
                App.Queue.ForgetRun(syncId);
                _waiting = false;
                _applyCts?.Dispose();
                _applyCts = null;
                CloseBtn.Content = L10n.T("Kapat");
                SyncBtn.IsEnabled = true;
                CloseBtn.IsEnabled = true;
                if (!_deleting) LockPlanControls(locked: false);
            }
            if (cancelled)
            {
                StatusText.Text = L10n.T("Bekleme iptal edildi; ayna silmeleri UYGULANMADI (aktarımlar kuyrukta sürüyor olabilir).");
                // İptal silmeyi önler; kuyruğa giren aktarımlar geri alınmaz.
                QueuedAny = items.Count > 0;
                return; // DialogResult yazılmaz: çağıran hiçbir sonucu "tamam" saymaz
            }

            // Yıkıcı silmeler YALNIZ tüm aktarımlar başarıyla bittiyse uygulanır:
            // aksi halde yeni dosya taşınmadan eskisi silinebilirdi.
            int failSum = dlFail, skipped = dlSkipped + unsafeSkipped + caseSkipped + compareDropped;
            if (deletes.Count > 0 && (failSum > 0 || skipped > 0))
            {
                StatusText.Text = string.Format(L10n.T("{0} aktarımdan {1} hatalı, {2} atlandı → silme aşaması İPTAL edildi."), items.Count, failSum, skipped);
                GalnozoMessage.Show(this,
                    string.Format(L10n.T("Aktarımların hepsi başarılı olmadı ({0} hata, {1} tamamlanmadı, {2} kuyruğa hiç alınmadı).\n\nAyna silmeleri uygulanmadı; eksik aktarımdan sonra silmek veri kaybına yol açar.\nSorunu giderip eşitlemeyi yeniden çalıştırın."),
                        failSum, dlSkipped, unsafeSkipped + caseSkipped + compareDropped),
                    L10n.T("Silmeler uygulanmadı"), MessageBoxButton.OK, MessageBoxImage.Warning);
                QueuedAny = items.Count > 0;
                // DialogResult is set to true so the caller refreshes its panels even though the
                // deletes were left out.
                DialogResult = true;
                return;
            }

            var (deleted, delFail, delMissing, deleteCancelled) = (0, 0, 0, 0);
            // Silme sürerken plan kilitlenir; pencere kapatılmak istenirse kalan silmeler iptal edilir.
            _deleting = true;
            // The delete token is linked to the session token, and the Closing handler can cancel
            // it. The entries that remain are then counted as cancelled, not failed.
            _deleteCts = CancellationTokenSource.CreateLinkedTokenSource(_session.Cts.Token);
            SyncBtn.IsEnabled = false;
            LockPlanControls(locked: true);
            CloseBtn.Content = L10n.T("Silmeyi durdur");
            var recycle = RecycleConfig.For(_session.Site);
            RemoteRecycler? recycler = null;
            string? batch = null;
            var notRecycled = new List<(string Path, string Error)>();
            try
            {
            // One recycle batch is opened for all remote deletes. If it cannot be opened, every
            // remote delete is moved to notRecycled and waits for the permanent-delete prompt
            // below.
            if (recycle.Enabled && deletes.Any(a => a.Upload)) // yerel silmede uzak çöp kutusu kullanılmaz
            {
                recycler = RemoteRecycler.For(_session.Client, _session.Site);
                try { batch = await recycler.BeginBatchAsync(_deleteCts.Token); }
                catch (RecycleException ex)
                {
                    // Çöp kutusu kurulamazsa dosyalar sessizce kalıcı silinmez;
                    // aşağıda ayrıca onay istenir.
                    batch = null;
                    notRecycled.AddRange(deletes.Where(a => a.Upload)
                        .Select(a => (RemotePath.Combine(_remoteRoot, a.Rel), Services.Remote.SessionSecretMask.MaskAll(ex.Message))));
                }
            }
            foreach (var a in deletes)
            {
                // Yielding before each entry lets the dispatcher handle the stop button and the
                // Closing event between deletes.
                await Dispatcher.Yield(); // arayüz (durdur düğmesi dahil) sıradaki girdiyi işleyebilsin
                if (_deleteCts.IsCancellationRequested) { deleteCancelled++; continue; }
                try
                {
                    // The upload delete policy is checked again at delete time. A refusal counts
                    // as a failure, so the final warning appears.
                    if (a.Upload && !UploadDeletePolicy.Allows(_session.Client, a.Rel, true))
                    { delFail++; continue; }
                    if (a.Upload && recycle.Enabled)
                    {
                        var rp = RemotePath.Combine(_remoteRoot, a.Rel);
                        if (recycler == null || batch == null) continue; // zaten notRecycled listesinde
                        // Each file is moved into the batch. A move that does not succeed joins
                        // notRecycled with its error, and the file stays in place.
                        var res = await recycler.MoveAsync(batch, rp, _deleteCts.Token);
                        if (res.Moved) deleted++;
                        else notRecycled.Add((rp, res.Error));
                        continue;
                    }
                    // Doğrulama + işlem tek kilit altında
                    if (a.Upload)
                    {
                        var rpPath = RemotePath.Combine(_remoteRoot, a.Rel);
                        // The link-chain check and the delete run through FencedWrite, so the
                        // remote path is checked just before it is removed.
                        await FencedWrite.RunAsync(_session.Client,
                            (client, token) => FencedWrite.LinkChainAsync(client, _remoteRoot, rpPath, token, null, true),
                            (client, token) => client.DeleteFileAsync(rpPath, token),
                            _deleteCts.Token);
                    }
                    else
                    {
                        var presence = await Services.Remote.RemoteExistence.PresenceAsync(_session.Client,
                            RemotePath.Combine(_remoteRoot, a.Rel), _deleteCts.Token);
                        // A local file is deleted only if its remote counterpart is still absent.
                        // This repeats the compare-time check, because the remote side may have
                        // changed during the transfers.
                        if (presence != null && presence.State != PresenceState.Absent) { delFail++; continue; }
                        // The local root pin is verified again for each file, so a root replaced
                        // during the delete loop stops the remaining local deletes.
                        if (string.IsNullOrEmpty(_localRootPin) || !LocalRootPin.Verify(_localRoot, _localRootPin, out var verifyRoot, out _) || verifyRoot == null) { delFail++; continue; }
                        var fp = System.IO.Path.Combine(verifyRoot, a.Rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        // Yerel kökün dışına çıkan yol silinmez
                        if (LocalPathSafety.ValidateDownload(verifyRoot, fp, out _) == null) { delFail++; continue; }
                        // A file that is already gone counts as missing, not as a failure.
                        if (!File.Exists(fp)) { delMissing++; continue; }
                        // Çöp kutusu: yanlış silme geri alınabilsin
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fp,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    }
                    deleted++;
                }
                catch (OperationCanceledException) { deleteCancelled++; }
                catch { delFail++; }
            }
                if (notRecycled.Count > 0)
                {
                    // The dialog defaults to No. Permanent deletion happens only when the user
                    // explicitly picks Yes.
                    var answer = GalnozoMessage.Show(this,
                        string.Format(L10n.T("{0} dosya çöpe TAŞINAMADI ve silinmedi:\n\n{1}\n\nBunlar KALICI olarak silinsin mi? (Geri alınamaz.)"),
                            notRecycled.Count, string.Join("\n", notRecycled.Take(8).Select(f => f.Path + " — " + f.Error)) + (notRecycled.Count > 8 ? "\n…" : "")),
                        L10n.T("Çöpe taşınamadı"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (answer == MessageBoxResult.Yes)
                    {
                        // Each permanent delete is fenced and cancellable like the non-recycle
                        // path. Declining counts every listed file as a failure.
                        foreach (var (p, _) in notRecycled)
                        {
                            await Dispatcher.Yield();
                            if (_deleteCts.IsCancellationRequested) { deleteCancelled++; continue; }
                            try { await FencedWrite.RunAsync(_session.Client,
                                (client, token) => FencedWrite.LinkChainAsync(client, _remoteRoot, p, token, null, true),
                                (client, token) => client.DeleteFileAsync(p, token), _deleteCts.Token); deleted++; } catch (OperationCanceledException) { deleteCancelled++; } catch { delFail++; }
                        }
                    } else { delFail += notRecycled.Count; }
                }
            }
            finally
            {
                // The finally block always clears the delete flag and unlocks the plan, even if a
                // delete step throws outside the per-file handlers.
                _deleting = false;
                _deleteCts?.Dispose();
                _deleteCts = null;
                SyncBtn.IsEnabled = true;
                CloseBtn.IsEnabled = true;
                CloseBtn.Content = L10n.T("Kapat");
                LockPlanControls(locked: false);
            }

            // Atlanan aktarımlar da "kuyruğa eklendi" sayılmasın
            QueuedAny = items.Count > 0 || deleted > 0;
            // Only nonzero counts are appended, so a clean run shows just the queued and deleted
            // totals.
            string skNote = (delFail > 0 ? $", {delFail} silinemedi" : "")
                          + (delMissing > 0 ? $", {delMissing} zaten yok" : "")
                          + (deleteCancelled > 0 ? $", {deleteCancelled} silme iptal edildi" : "")
                          + (unsafeSkipped > 0 ? string.Format(L10n.T(", {0} güvenlik nedeniyle atlandı"), unsafeSkipped) : "")
                          + (caseSkipped > 0 ? string.Format(L10n.T(", {0} ad çakışması atlandı"), caseSkipped) : "");
            StatusText.Text = string.Format(L10n.T("{0} aktarım kuyruğa eklendi, {1} silindi{2}."), items.Count, deleted, skNote);
            if (delFail > 0)
                GalnozoMessage.Show(this, string.Format(L10n.T("{0} dosya silinemedi (izin/bağlantı?). Ayrıntı için tekrar deneyin."), delFail),
                    L10n.T("Silme hataları"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // The dialog closes with a positive result after the delete phase, whether or not some
            // deletes failed.
            DialogResult = true;
        }

        /// <summary>Başlıktaki onay kutusu tüm aktarım satırlarını işaretler ya da
        /// işaretlerini kaldırır; silme satırlarına dokunmaz.</summary>
        private void HeaderAll_Click(object s, RoutedEventArgs e)
        {
            bool value = HeaderAll.IsChecked == true;
            foreach (var a in _actions.Where(a => !a.Delete)) a.Include = value;
            Grid.Items.Refresh();
            UpdateHeaderState();
        }

        /// <summary>
        /// The header update is queued at Background priority instead of running inside the event,
        /// so it is recomputed after the edit event finishes.
        /// </summary>
        private void Grid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(UpdateHeaderState), DispatcherPriority.Background);

        /// <summary>
        /// Sets the header check box to three states from the copy rows only. Example: 3 copy rows
        /// with 2 ticked gives null, the mixed state. With no copy rows it shows checked.
        /// </summary>
        private void UpdateHeaderState()
        {
            var copyable = _actions.Where(a => !a.Delete).ToList();
            HeaderAll.IsChecked = copyable.Count == 0 ? true
                : copyable.All(a => a.Include) ? true
                : copyable.All(a => !a.Include) ? false : null; // null = üç durumlu: bazıları
        }

        /// <summary>Fark listesindeki tek satır.</summary>
        public sealed class SyncAction
        {
            /// <summary>
            /// Upload stays true on remote delete rows and false on local delete rows. Sync_Click
            /// uses it to choose the delete target.
            /// </summary>
            public bool Upload { get; init; }
            public bool Delete { get; init; }
            public bool TimeOnly { get; init; }
            /// <summary>
            /// The time the target should receive in a timestamp-only row. It is null on transfer
            /// and delete rows.
            /// </summary>
            public DateTime? SourceTime { get; init; }
            /// <summary>
            /// For upload rows this is the local size, and for download and remote delete rows the
            /// remote size.
            /// </summary>
            public long Size { get; init; }
            public DateTime? RemoteModified { get; init; }

            public string ActionLabel => Delete ? "🗑 Sil"
                : TimeOnly ? L10n.T("⏱ Tarih")
                : Upload ? L10n.T("↑ Yükle")
                : L10n.T("↓ İndir");

            /// <summary>
            /// A negative size shows as an empty cell instead of a formatted value.
            /// </summary>
            public string SizeLabel => Size >= 0 ? Format.Size(Size) : "";

            /// <summary>
            /// Defaults to ticked for transfer rows. Compare_Click sets it to false for delete
            /// rows.
            /// </summary>
            public bool Include { get; set; } = true;
            /// <summary>
            /// A "/"-separated path relative to the chosen root. In timestamp-only rows it holds
            /// the remote-side name.
            /// </summary>
            public string Rel { get; init; } = "";
            public string Reason { get; init; } = "";
        }
    }
}
