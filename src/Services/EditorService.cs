using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using ObnoTra.Services.Remote;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Views;
using System.Windows.Threading;

namespace ObnoTra.Services;

/// <summary>Uzak dosyayı düzenleme işlemini yürütür (dahili editör + dış editör). Eşzamanlı açılan dosyaları takip eder.</summary>
public sealed class EditorService : IDisposable
{
    /// <summary>Yükleme başarısız olduğunda yerel kopyanın klasörüne yazılan kurtarma işareti dosyasının adı.</summary>
    public const string RecoveryMarker = ".obnotra-kurtarma";

    private readonly Window _owner;
    private readonly Action<LogLevel, string> _log;
    private readonly Dictionary<string, EditorWindow> _open = new(StringComparer.Ordinal);           // site id + uzak yol -> pencere
    private readonly Dictionary<string, ExternalWatch> _watches = new(StringComparer.Ordinal);        // local path -> watcher seti
    private readonly List<string> _tempDirs = new();

    public EditorService(Window owner, Action<LogLevel, string> log)
    {
        _owner = owner;
        _log = log;
    }

    /// <summary>Uzak dosya adından güvenli bir yerel dosya adı üretir. Güvensiz adlar (LocalPathSafety.IsUnsafeName)
    /// yalnızca geçerli uzantısıyla "dosya" adına çevrilir; diğerlerinde geçersiz karakterler '_' ile değiştirilir,
    /// boş/"."/".." adlar "dosya" olur ve 120 karakteri aşan adlar uzantı korunarak kısaltılır.</summary>
    internal static string SafeLocalName(string remoteName)
    {
        var name = remoteName ?? "";
        if (LocalPathSafety.IsUnsafeName(name))
        {
            var ext = Path.GetExtension(name);
            // The extension is kept only if it is 2 to 16 characters including the dot and is
            // valid for Windows. For example, ".txt" (4) is kept, a bare "." is dropped, and so is
            // one ending in a dot or a space.
            if (ext.Length <= 1 || ext.Length > 16 || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || ext.Contains(':') || ext.EndsWith('.') || ext.EndsWith(' '))
                ext = "";
            return "dosya" + ext;
        }
        var safe = Sanitize(name);
        // A name that is empty, whitespace only, "." or ".." becomes "dosya".
        if (string.IsNullOrWhiteSpace(safe) || safe is "." or "..") safe = "dosya";
        if (safe.Length > 120)
        {
            var ext = Path.GetExtension(safe);
            if (ext.Length > 16) ext = "";
            // Example: a 130-character name ending in ".json" (5) keeps its first 115 characters
            // plus ".json", which gives 120. An extension over 16 characters is dropped and the
            // name is simply cut at 120.
            safe = safe[..(120 - ext.Length)] + ext;
        }
        return safe;
    }

    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }

    public async Task OpenAsync(Session session, RemoteEntry entry, bool external, bool readOnly = false)
    {
        // Aynı dosya zaten açıksa ve pencere hâlâ takipteyse onu öne getir; "hayalet" pencereyi engelle.
        var key = session.Site.Id + entry.FullPath;
        // External opens always download a fresh copy. An internal editor is reused only while its
        // window is still loaded.
        if (!external && _open.TryGetValue(key, out var existing) && existing.IsLoaded)
        {
            existing.Activate();
            return;
        }
        // The limit is 20 * 1024 * 1024 = 20,971,520 bytes. Above it, any answer but Yes cancels
        // the open.
        if (entry.Size > 20 * 1024 * 1024 &&
            GalnozoMessage.Show(_owner,
                               string.Format(L10n.T("Dosya {0} boyutunda. Yine de açılsın mı?"),
                                             Format.Size(entry.Size)), L10n.T("Büyük dosya"),
                               MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Each open gets its own random directory, so two files with the same name never share a
        // path. The recovery marker then belongs to exactly one copy.
        var local = TempPathFor(session, entry.FullPath);
        try
        {
            _log(LogLevel.Info, string.Format(L10n.T("Düzenleme için indiriliyor: {0}"), entry.FullPath));
            await LocalStaging.DownloadDirectAsync(session.Client, entry.FullPath, local, null,
                                            CancellationToken.None, false, null, session.Site, true);
            Motw.Mark(local, session.Site);
        }
        catch (Exception ex)
        {
            _log(LogLevel.Error, string.Format(L10n.T("Düzenleme için indirilemedi: {0} — {1}"), entry.FullPath, SessionSecretMask.UserMessage(ex)));
            GalnozoMessage.Show(_owner, entry.FullPath + "\n\n" + SessionSecretMask.UserMessage(ex), L10n.T("Dosya açılamadı"),
                                   MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (external)
            OpenExternal(session, entry.FullPath, local);
        else
        {
            var win = new EditorWindow(local, entry.FullPath, session.DisplayName, readOnly,
                saveAsync: async () => await UploadBack(session, local, entry.FullPath));
            win.Closed += (_, _) =>
            {
                if (_open.TryGetValue(key, out var current) && ReferenceEquals(current, win))
                    _open.Remove(key);
            };
            _open[key] = win;
            win.Show();
        }
    }

    /// <summary>Bekleyen tüm yükleme kayıtlarının bitmesini en fazla <paramref name="timeout"/> kadar bekler.
    /// Süre dolarsa false döner.</summary>
    public async Task<bool> WaitForPendingSavesAsync(TimeSpan timeout)
    {
        // The deadline is fixed once. Each round takes a fresh snapshot, so saves registered while
        // waiting share the same time budget.
        var deadline = DateTime.UtcNow + timeout;
        while (!_pendingSaves.IsEmpty)
        {
            var pending = _pendingSaves.Values.ToArray();
            // Entries can be removed between the IsEmpty check and the snapshot.
            if (pending.Length == 0) break;
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                _log(LogLevel.Warn, L10n.T("Editör kayıtları süresinde tamamlanmadı."));
                return false;
            }
            _log(LogLevel.Info, string.Format(L10n.T("{0} editör kaydı tamamlanıyor..."), pending.Length));
            try
            {
                // Bekleme sırasında eklenen yeni kayıtlar da aynı süre bütçesinde izlenir.
                await Task.WhenAny(Task.WhenAll(pending), Task.Delay(remaining));
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>Kapanışta dış-editör izlemelerini askıya alır, değişmiş kopyaları (ayara ya da onaya göre) yükler,
    /// açık editörleri kapatır ve bekleyen yüklemeleri en fazla <paramref name="timeout"/> kadar bekler.
    /// <c>interactive: false</c> otomasyon yoludur: soru penceresi açılmaz, kaydedilmemiş editörler kapatılmaz.</summary>
    public async Task<CloseResult> CloseAndFlushAsync(TimeSpan timeout, bool interactive = true)
    {
        // The counters and flags are reset at the start of each close flow, so the result covers
        // only this flow.
        Volatile.Write(ref _saveFailures, 0);
        _droppedExternal = false;
        _suppressDialogs = !interactive;
        _suspendedWatches.Clear();

        // Dış-editör izlemelerini durdur; yüklenmemiş değişiklik varsa yükle ya da bildir.
        foreach (var (key, watch) in _watches.ToList())
        {
            var local = key;
            var info = watch;
            var dirty = HasChangedSince(local, info.LastWrite, info.LastSize);
            // Every watch is recorded here, clean or dirty, with its old baseline, so
            // ResumeExternalWatches can re-arm all of them.
            _suspendedWatches.Add((info.Session, local, info.RemotePath, info.LastWrite, info.LastSize));
            // Disposing sets Stopped first, so a debounce tick or a queued Bounce for this watch
            // returns without uploading.
            info.Dispose();
            if (!dirty) continue;
            // With auto-upload on, the copy is uploaded even in automation. In interactive mode a
            // refusal is not counted as dropped.
            if (App.Settings.AutoUploadOnSave
                || (interactive && GalnozoMessage.Show(_owner,
                        string.Format(L10n.T("{0} kaydedilmiş ama sunucuya yüklenmemiş. Kapanmadan önce yüklensin mi?"), Path.GetFileName(local)),
                        L10n.T("Bekleyen değişiklik"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes))
            {
                // UploadBack adds itself to _pendingSaves before its first await, so this
                // fire-and-forget upload is already visible to the WaitForPendingSavesAsync call
                // below.
                _ = UploadBack(info.Session, local, info.RemotePath);
            }
            else if (!interactive)
            {
                // Otomasyonda yüklenmemiş yerel değişiklik kalırsa sonuç "Completed" olmasın.
                _log(LogLevel.Warn, string.Format(L10n.T("Yüklenmemiş yerel değişiklik kapanışta kaldı: {0}"), local));
                _droppedExternal = true;
            }
        }
        _watches.Clear();

        // Editörler kapatılır; otomasyonda kaydedilmemiş editör açık bırakılır.
        foreach (var win in _open.Values.ToList())
        {
            // In automation a dirty editor stays open, and Evaluate then reports UnsavedChanges
            // through IsDirty.
            if (!interactive && win.IsDirty)
                _log(LogLevel.Warn, L10n.T("Kaydedilmemiş düzenleyici otomasyonda kapatılmadı (modal soru açılmaz)."));
            else
            {
                // A window that really closes leaves _open through its Closed handler, so Evaluate
                // only sees windows that are still open.
                try { win.Close(); }
                catch { }
            }
        }

        var ok = await WaitForPendingSavesAsync(timeout);
        return Evaluate(ok);
    }

    /// <summary>Mevcut yüklemelerin en fazla <paramref name="extra"/> ek zamanda bitmesini bekler ve aynı kapanış değerlendirmesini uygular.</summary>
    public async Task<CloseResult> WaitMoreAsync(TimeSpan extra)
    {
        var ok = await WaitForPendingSavesAsync(extra);
        return Evaluate(ok);
    }

    private CloseResult Evaluate(bool savesOk)
    {
        // Precedence is fixed: a cancelled close beats a timeout, a timeout beats a failed save,
        // and a failed save beats unsaved changes.
        if (_open.Values.Any(w => w.CloseCancelled)) return CloseResult.CancelledByUser;
        if (!savesOk) return CloseResult.TimedOut;
        if (HasSaveFailures) return CloseResult.SaveFailed;
        if (_droppedExternal || _open.Values.Any(w => w.IsDirty)) return CloseResult.UnsavedChanges;
        return CloseResult.Completed;
    }

    private static bool HasChangedSince(string local, DateTime lastWrite, long lastSize)
    {
        try
        {
            var fi = new FileInfo(local);
            // A missing copy counts as unchanged, and so does any error while reading it.
            return fi.Exists && (fi.LastWriteTimeUtc != lastWrite || fi.Length != lastSize);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Kapanışta askıya alınan dış-editör izlemelerini yeniden kurar; arada değişmiş kopyalar için yükleme akışı yeniden başlatılır.</summary>
    public void ResumeExternalWatches()
    {
        _suppressDialogs = false;
        foreach (var (session, local, remotePath, lastWrite, lastSize) in _suspendedWatches)
        {
            // Copies deleted while the watches were suspended are skipped.
            if (!File.Exists(local)) continue;
            try
            {
                var changed = HasChangedSince(local, lastWrite, lastSize);
                // A changed copy keeps its old baseline, so the new watch still treats it as
                // pending. The timer is then started directly rather than waiting for a file
                // event.
                ArmWatch(session, remotePath, local, changed ? (lastWrite, lastSize) : null);
                if (changed && _watches.TryGetValue(local, out var watch))
                    watch.Debounce.Start();
            }
            catch { }
        }
        _suspendedWatches.Clear();
    }

    /// <summary>Kapanış sonucu.</summary>
    public enum CloseResult
    {
        /// <summary>Değişiklik yok ya da tüm değişiklikler sunucuya yüklendi.</summary>
        Completed,
        /// <summary>Kullanıcı bir düzenleyicinin kapanmasını iptal etti.</summary>
        CancelledByUser,
        /// <summary>Bekleyen kayıtlar süresinde tamamlanmadı.</summary>
        TimedOut,
        /// <summary>En az bir kayıt sunucuya yazılamadı.</summary>
        SaveFailed,
        /// <summary>Kaydedilmemiş yerel değişiklik kaldı.</summary>
        UnsavedChanges
    }

    // Kapanışta askıya alınan dış-editör izlemeleri (ResumeExternalWatches ile yeniden kurulur).
    private readonly List<(Session Session, string Local, string RemotePath, DateTime LastWrite, long LastSize)>
        _suspendedWatches = new();

    /// <summary>Tamamlanmamış UploadBack görevleri; kapanışta bunların bitmesi beklenir.</summary>
    private readonly ConcurrentDictionary<Guid, Task> _pendingSaves = new();
    private int _saveFailures;
    private bool _droppedExternal;
    private bool _suppressDialogs;

    /// <summary>Son kapanış akışından beri başarısız olan kayıt var mı?</summary>
    public bool HasSaveFailures => Volatile.Read(ref _saveFailures) > 0;

    private string TempPathFor(Session s, string remotePath)
    {
        var name = SafeLocalName(RemotePath.Name(remotePath));
        // The "N" format gives 32 hex digits, and the first 12 are used as the directory name.
        var dir = Path.Combine(AppPaths.EditTempDir, Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        lock (_tempDirs) _tempDirs.Add(dir);
        return Path.Combine(dir, name);
    }

    /// <summary>Yerel dosyayı uzak yola, yazma kilidi altında yükler.</summary>
    internal static Task SaveUploadAsync(IRemoteClient client, string local, string remotePath)
        => RemoteWriteLocks.UploadLockedAsync(client, local, remotePath, null, CancellationToken.None);

    private async Task<bool> UploadBack(Session session, string local, string remotePath)
    {
        // Kayıt bekleyenler listesine eklenir; başarısızlıkta hata sayacı artar.
        var id = Guid.NewGuid();
        // The pending entry is this source's task, not the upload task, and it is only ever
        // completed with a result in the finally block, so waiting on it never throws.
        var tcs = new TaskCompletionSource();
        _pendingSaves[id] = tcs.Task;
        try
        {
            var ok = await UploadBackCore(session, local, remotePath);
            if (!ok) Interlocked.Increment(ref _saveFailures);
            return ok;
        }
        finally
        {
            tcs.TrySetResult();
            _pendingSaves.TryRemove(id, out _);
        }
    }

    private async Task<bool> UploadBackCore(Session session, string local, string remotePath)
    {
        try
        {
            await SaveUploadAsync(session.Client, local, remotePath);
            _log(LogLevel.Info, string.Format(L10n.T("Kaydedildi → {0}"), remotePath));
            // A successful upload also removes a marker left by an earlier failure on the same
            // copy.
            ClearRecoveryMarker(local);
            return true;
        }
        catch (Exception ex)
        {
            // Yerel kopya korunur ve yanına uzak yolu içeren kurtarma işareti yazılır.
            var dir = Path.GetDirectoryName(local);
            bool marked = false;
            // The marker holds the remote path, so the copy can be matched to its server location
            // later.
            try { if (dir is not null) { File.WriteAllText(Path.Combine(dir, RecoveryMarker), remotePath); marked = true; } }
            catch (Exception mex) { _log(LogLevel.Error, L10n.T("Kurtarma işareti yazılamadı: ") + mex.Message); }
            _log(LogLevel.Error, string.Format(L10n.T("Sunucuya yazılamadı ({0}): {1} — yerel kopya duruyor: {2}"),
                remotePath, SessionSecretMask.UserMessage(ex), local));
            if (!marked) _log(LogLevel.Warn, string.Format(L10n.T("DİKKAT: kurtarma işareti konulamadı; bu kopya 24 saat sonra silinebilir → {0}"), local));
            if (!_suppressDialogs)
                GalnozoMessage.Show(_owner, string.Format(L10n.T("{0}\n\nDeğişiklikleriniz yerel kopyada duruyor:\n{1}"), SessionSecretMask.UserMessage(ex), local) +
                                    (marked ? "" : L10n.T("\n\nUYARI: kurtarma işareti konulamadı; kopyayı elle başka bir yere alın.")), L10n.T("Sunucuya yazılamadı"),
                                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Başarılı yüklemeden sonra yerel kopyanın yanındaki kurtarma işaret dosyasını (varsa) siler.</summary>
    private static void ClearRecoveryMarker(string local)
    {
        try
        {
            var dir = Path.GetDirectoryName(local);
            if (dir is null) return;
            var marker = Path.Combine(dir, RecoveryMarker);
            if (File.Exists(marker)) File.Delete(marker);
        }
        catch { /* yoksa sorun değil */ }
    }

    private void OpenExternal(Session session, string remotePath, string local)
    {
        var exe = App.Settings.ExternalEditorPath;
        // Any setting that is not an existing file path falls back to notepad.exe.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) exe = "notepad.exe";
        try
        {
            // The path is quoted so that spaces in it reach the editor as a single argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "\"" + local + "\"")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            GalnozoMessage.Show(_owner, SessionSecretMask.UserMessage(ex), L10n.T("Düzenleyici başlatılamadı"), MessageBoxButton.OK, MessageBoxImage.Error); return;
        }
        _log(LogLevel.Info, string.Format(L10n.T("{0} ile açıldı; kaydedince sunucuya yüklenecek: {1}"), Path.GetFileName(exe), remotePath));

        ArmWatch(session, remotePath, local);
    }

    /// <summary>Yerel kopyadaki kayıtları izler (FileSystemWatcher + debounce) ve değişiklikleri sunucuya yükler.</summary>
    /// <param name="baseline">Verilirse son yazım zamanı ve boyut buradan alınır; böylece yeniden kurulumda
    /// henüz yüklenmemiş değişiklik gözden kaçmaz.</param>
    private void ArmWatch(Session session, string remotePath, string local,
        (DateTime Modified, long Length)? baseline = null)
    {
        // Re-arming replaces the earlier watch, whose watcher and timer are stopped here.
        if (_watches.TryGetValue(local, out var old)) old.Dispose();
        var dir  = Path.GetDirectoryName(local)!;
        var file = Path.GetFileName(local);
        var watcher = new FileSystemWatcher(dir, file)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        // Each watcher event restarts this timer, so the upload starts 800 ms after the last
        // event. An editor that writes a file in several steps causes one upload.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        var info = new FileInfo(local);
        var watch = new ExternalWatch
        {
            Watcher = watcher,
            Debounce = timer,
            Session = session,
            RemotePath = remotePath,
            LastWrite = baseline?.Modified ?? info.LastWriteTimeUtc,
            LastSize = baseline?.Length ?? (info.Exists ? info.Length : 0)
        };

        async void Changed()
        {
            timer.Stop();
            // Ticks and the code after the await both run on the UI thread. This flag keeps a tick
            // that arrives during an upload from starting a second one.
            if (watch.Stopped || watch.Uploading) return;
            if (!HasChangedSince(local, watch.LastWrite, watch.LastSize)) return;
            // Yüklemeye konu olan halin zaman/boyut değeri şimdi alınır.
            var fi = new FileInfo(local);
            var ts = fi.LastWriteTimeUtc;
            var len = fi.Length;
            if (!App.Settings.AutoUploadOnSave && !_suppressDialogs &&
                GalnozoMessage.Show(_owner, string.Format(L10n.T("{0} değişti. Sunucuya yüklensin mi?"), Path.GetFileName(local)),
                               "obnoTra", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Kullanıcı reddetti: bu hal yeni taban olur; bir daha sormak için yeni bir kayıt gerekir.
                watch.LastWrite = ts; watch.LastSize = len; return;
            }
            // With dialogs suppressed and auto-upload off, the baseline stays put, so the change
            // is still detected after a resume.
            if (!App.Settings.AutoUploadOnSave && _suppressDialogs)
            {
                // Soru sorulamıyor ve otomatik yükleme kapalı: taban değişmeden bırakılır.
                return;
            }
            watch.Uploading = true;
            try
            {
                var uploaded = await UploadBack(session, local, remotePath);
                // Taban yalnızca başarılı yüklemede ilerler; yükleme sırasında yeni değişiklik olduysa tekrar denenir.
                if (uploaded)
                {
                    watch.LastWrite = ts;
                    watch.LastSize = len;
                }
                // A failed upload leaves the baseline where it was, so nothing retries until the
                // next file event, or until a resume finds the copy changed.
                if (uploaded && !watch.Stopped && HasChangedSince(local, watch.LastWrite, watch.LastSize))
                    timer.Start();
            }
            finally
            {
                watch.Uploading = false;
            }
        }

        timer.Tick += (_, _) => Changed();
        // FSW olayları işçi iş parçacığından gelir; DispatcherTimer UI iş parçacığında yönetilmelidir.
        void Bounce() => _owner.Dispatcher.BeginInvoke(() =>
        {
            if (watch.Stopped) return;
            timer.Stop(); timer.Start();
        });
        watcher.Changed  += (_, _) => Bounce();
        watcher.Created  += (_, _) => Bounce();
        watcher.Renamed  += (_, _) => Bounce();
        // FileSystemWatcher kuyruğu taşınca (Error) sessiz kör olmasın
        watcher.Error    += (_, _) => _owner.Dispatcher.BeginInvoke(() =>
        {
            if (watch.Stopped) return;
            _log(LogLevel.Warn, string.Format(L10n.T("Dosya izleme hatası; izleme yeniden kuruluyor: {0}"), local));
            // ArmWatch disposes this watch through the _watches lookup. The current baseline
            // carries over, and starting the new timer catches writes missed while the queue
            // overflowed.
            try { ArmWatch(session, remotePath, local, (watch.LastWrite, watch.LastSize)); } catch { }
            if (_watches.TryGetValue(local, out var fresh)) fresh.Debounce.Start();
        });

        // The watch is registered only after all of its handlers are attached.
        _watches[local] = watch;
    }

    /// <summary>Kaydedilmemiş değişiklik içeren açık bir dahili editör var mı?</summary>
    public bool HasUnsavedChanges => _open.Values.Any(w => w.IsDirty);

    public void Dispose()
    {
        // Editor windows are not closed here; they are only dropped from tracking.
        foreach (var watch in _watches.Values) watch.Dispose();
        _watches.Clear();
        _open.Clear();
    }

    private sealed class ExternalWatch : IDisposable
    {
        public required FileSystemWatcher Watcher;
        public required DispatcherTimer Debounce;
        public required Session Session;
        public required string RemotePath;
        public DateTime LastWrite;
        public long LastSize;
        public bool Stopped;
        /// <summary>Yükleme sürerken ikinci bir yüklemenin başlamasını engeller.</summary>
        public bool Uploading;

        /// <summary>
        /// Stopped is set before the watcher is disabled, so callbacks already queued through
        /// BeginInvoke return early.
        /// </summary>
        public void Dispose()
        {
            Stopped = true;
            Watcher.EnableRaisingEvents = false;
            Watcher.Dispose();
            Debounce.Stop();
        }
    }
}
