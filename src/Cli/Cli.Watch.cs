/*
 * Implements the watch, rm, chmod and queue commands plus their helpers. In watch, a watcher
 * engine reads changes through one control connection and puts upload items on an unbounded
 * channel. A background worker drains that channel over its own lazily opened connection. rm
 * either moves the target to the recycle bin in one step or deletes a precomputed children-first
 * list under fencing. chmod runs either for real or through a recording client for --dry-run. Exit
 * codes follow one pattern: 0 for success, 1 when the user declines, 2 when nothing succeeded and
 * 3 for partial success.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

#pragma warning disable CA1416

namespace ObnoTra.Cli;

public static partial class Cli
{
    static async Task<int> WatchAsync(Args a, CancellationToken ct)
    {
        string local = a.Need(1, "YEREL_KLASÖR");
        // The local folder must already exist; it is checked before any URL parsing or connection
        // work.
        if (!Directory.Exists(local)) throw new UsageException(L10n.T("Yerel klasör bulunamadı:") + " " + local);
        var (s, remote0) = ParseUrl(a.Need(2, "ADRES"), a);
        string remote = Nz(CleanRemote(remote0, "watch"));
        bool del = a.Flag("--delete");
        if (del)
        {
            RefuseRoot(remote, "watch --delete");
            // --yes skips the prompt. Without it, redirected input cannot answer a prompt, so the
            // command stops instead of guessing. The prompt text depends on whether the site's
            // recycle bin is enabled.
            if (!a.Flag("--yes"))
            {
                if (Console.IsInputRedirected)
                    throw new UsageException(L10n.T("watch --delete yıkıcıdır (yerelde silinen uzakta da silinir); etkileşimsiz kipte açık onay gerekir: --yes ekleyin."));
                if (!ConfirmDestructive(a, RecycleConfig.For(s).Enabled
                        ? L10n.T("Yerelde silinen dosyalar SUNUCUDAN da silinecek (çöp klasörüne taşınır).")
                        : L10n.T("Yerelde silinen dosyalar SUNUCUDAN da KALICI olarak silinecek.")))
                {
                    Log(LogLevel.Warn, L10n.T("Onaylanmadı."));
                    return 1;
                }
            }
        }
        // The accepted range is 1 to 31536000 seconds (365 days). The default of 0 means watch
        // until cancelled, as chosen at the Task.Delay below.
        int duration = IntOpt(a, "--duration", 1, 31536000, 0);
        // --no-safe-upload turns off both safe-upload settings in the shared App.Settings.
        // Otherwise FTP, explicit FTPS and implicit FTPS sites get SafeUploadFtp forced on. strict
        // passes the same choice to each worker connection.
        if (a.Flag("--no-safe-upload")) { App.Settings.SafeUpload = false; App.Settings.SafeUploadFtp = false; }
        else if (s.Protocol is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit) App.Settings.SafeUploadFtp = true;
        bool strict = !a.Flag("--no-safe-upload");
        local = LocalRootChecked(local);
        string pw = _passwords.GetValueOrDefault(s, "");
        // MirrorDeletes follows --delete. Subdirectories are on unless --no-subdirs is given.
        // --initial selects an "Upload" initial sync, and "None" is used otherwise.
        var opts = WatchOptions.From(App.Settings) with { Subdirs = !a.Flag("--no-subdirs"), MirrorDeletes = del,
            InitialSync = a.Flag("--initial") ? "Upload" : "None" };

        await using var control = await ConnectAsync(s, ct);
        // A missing remote root is created, so the first changes have somewhere to go.
        if (!await EnsureRemoteRootAsync(control, remote, true, ct)) await control.CreateDirectoryAsync(RemotePath.Normalize(remote), ct);
        // The channel is unbounded, so the watcher's TryWrite never blocks the engine while
        // uploads run slowly.
        var ch = System.Threading.Channels.Channel.CreateUnbounded<TransferItem>();
        // These counters are changed only by the worker, through Interlocked. They are read after
        // the worker task has finished.
        int ok = 0, failed = 0, cancelled = 0;
        // workerCts is separate from ct, so Ctrl+C does not stop uploads at once. They are
        // cancelled only after StopGrace runs out.
        using var workerCts = new CancellationTokenSource();
        var upload = Task.Run(async () =>
        {
            Conn? up = null;
            try
            {
                await foreach (var item in ch.Reader.ReadAllAsync(workerCts.Token))
                {
                    try
                    {
                        // The upload connection opens on the first item and is reused for later
                        // ones. An open failure is counted as that item's failure, and the next
                        // item tries again.
                        up ??= await Conn.OpenAsync(s, workerCts.Token, strict);
                        // DestructiveAsync receives yeni. When its Value is true, the callback
                        // first creates the parent directory and walks the chain from the remote
                        // root. A non-null rejection aborts this item as a failure.
                        var yeni = new StrongBox<bool>();
                        await up.DestructiveAsync(remote, [item.RemotePath], async (cl, t) =>
                        {
                            if (yeni.Value)
                            {
                                await cl.CreateDirectoryAsync(Services.Remote.RemotePath.Parent(item.RemotePath), t).ConfigureAwait(false);
                                string? rejected = await ObnoTra.Services.Remote.FencedWrite.WalkChainAsync(cl, remote, [item.RemotePath], t, null).ConfigureAwait(false);
                                if (rejected != null) throw new RemoteChainRejectedException(rejected);
                            }
                            await UploadOneAsync(cl, item.LocalPath, item.RemotePath, t).ConfigureAwait(false);
                        }, workerCts.Token, yeni);
                        Interlocked.Increment(ref ok);
                        Out("↑ " + Clean(item.RemotePath));
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled upload is counted apart from failures. The log says whether
                        // the remote file may be partial, based on the LastUploadRoute prefix:
                        // "direct" means it may be partial, "stag" means it is unchanged. The
                        // rethrow ends the loop, so items still queued are reported as left.
                        Interlocked.Increment(ref cancelled);
                        Log(LogLevel.Error, string.Format(L10n.T("{0}: yükleme durdurma süresinde bitmedi, iptal edildi (yarım kaldı)."), Clean(item.RemotePath)) + " "
                            + ((up?.LastUploadRoute ?? "").StartsWith("direct", StringComparison.Ordinal) ? L10n.T("Doğrudan yazılıyordu: uzak hedef yarım içerikte olabilir.")
                                : (up?.LastUploadRoute ?? "").StartsWith("stag", StringComparison.Ordinal) ? L10n.T("Geçici adla yazılıyordu: uzak hedef değişmedi.")
                                : L10n.T("Aktarım yolu bilinmiyor: uzak hedefi denetleyin.")));
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error fails only this item, and the loop moves on to the next
                        // queued file.
                        Interlocked.Increment(ref failed);
                        Log(LogLevel.Error, Clean(item.RemotePath) + ": " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { if (up != null) { try { await up.DisposeAsync(); } catch { } } }
        });

        // The callbacks only enqueue; no connection is opened on the engine's path. A plan is
        // approved when it has no deletes, or when --delete was given.
        var watcher = new KeepRemoteUpToDate(s, pw, control, local, remote, opts,
            // Yalnız kuyruğa koy: engine'in yayın hattında bağlantı AÇILMAZ.
            items => { foreach (var it in items) ch.Writer.TryWrite(it); },
            p => Task.FromResult(p.Deletes.Count == 0 || del),
            Log, TimeSpan.FromMilliseconds(200));
        await using var _watcher = watcher;
        try
        {
            await watcher.StartAsync();
            Log(LogLevel.Info, string.Format(L10n.T("İzleniyor: {0} → {1}{2} (durdurmak için Ctrl+C)"), local, Clean(remote), del ? L10n.T(" [silmeler yansıtılır]") : ""));
            // Ctrl+C cancels this delay. When --duration is 0 the wait is infinite, so ct is the
            // only way out.
            await Task.Delay(duration > 0 ? TimeSpan.FromSeconds(duration) : Timeout.InfiniteTimeSpan, ct);
        }
        catch (OperationCanceledException) { /* Ctrl+C: son değişiklik yine de uygulanır (--duration biter, temiz çıkış) */ }
        bool flushFailed = false;
        // CancellationToken.None lets the final flush finish even after Ctrl+C has already
        // cancelled ct.
        try { await watcher.FlushAsync(CancellationToken.None); }
        catch (Exception ex)
        {
            flushFailed = true;
            // Son değişiklik kaybolmuş gibi geçmesin: kuyruktakiler artık uygulanmadı.
            Log(LogLevel.Error, L10n.T("Son değişiklikler uygulanamadı: ") + ex.Message);
        }
        // Pending work is counted before the watcher is disposed, while its counters still reflect
        // what it held.
        int unapplied = watcher.UnappliedCount + watcher.RetryCount + watcher.Core.PendingCount;
        await watcher.DisposeAsync();

        // The watcher is disposed before the channel is completed, so items it queued during the
        // flush still reach the worker. ReadAllAsync then ends once the channel is drained.
        ch.Writer.TryComplete();
        // Sınırsız beklenmez: sürmekte olan bir yüklemenin hiç bitmemesi (donmuş bağlantı, vb.)
        // Ctrl+C'yi etkisiz kılardı.
        if (await Task.WhenAny(upload, Task.Delay(StopGrace)) != upload)
        { Log(LogLevel.Warn, string.Format(L10n.T("Yüklemeler {0:0} sn içinde bitmedi; kalanlar iptal ediliyor."), StopGrace.TotalSeconds)); workerCts.Cancel(); await upload; }
        // The count is the items never taken from the channel, for example those left after a
        // cancellation ended the worker loop.
        int left = ch.Reader.CanCount ? ch.Reader.Count : 0;
        Out(string.Format(L10n.T("İzleme bitti: {0} dosya yüklendi · {1} hata"), ok, failed)
            + (cancelled > 0 ? " · " + string.Format(L10n.T("{0} yarım kaldı"), cancelled) : "")
            + (left > 0 ? " · " + string.Format(L10n.T("{0} yüklenmeden kaldı"), left) : "")
            + (unapplied > 0 || flushFailed ? " · " + string.Format(L10n.T("{0} değişiklik uygulanamadı"), unapplied + (flushFailed ? 1 : 0)) : ""));
        // Any problem yields 3 if at least one file was uploaded, and 2 otherwise. For example,
        // ok=4 and failed=1 gives 3, while ok=0 and left=2 gives 2.
        return failed + cancelled + left + unapplied > 0 || flushFailed ? (ok > 0 ? 3 : 2) : 0;
    }

    // ═══════════ mkdir / rm ═══════════

    static string Nz(string path) => Services.Remote.RemotePath.Normalize(path);

    static async Task<int> RmAsync(Args a, CancellationToken ct)
    {
        RequireYesUpfront(a, "rm");
        var (s, r0) = ParseUrl(a.Need(1, "ADRES"), a);
        string path = Nz(CleanRemote(r0, "rm"));
        // Deleting the remote root is refused before anything else happens.
        RefuseRoot(path, "rm");
        bool rec = a.Flag("-r"), dry = a.Flag("--dry-run");
        bool recycle = RecycleConfig.For(s).Enabled;
        string trash = RecycleBin.TrashRootFor(s);
        // Paths inside the trash folder, and paths that contain it, are both refused, so rm never
        // empties the trash.
        if (RecycleBin.IsInTrash(trash, path))
            throw new UsageException(L10n.T("rm: öğe çöp klasörünün içinde; çöp bu komutla boşaltılmaz (uygulamada 'Çöpü boşalt')."));
        if (RecycleBin.ContainsTrash(trash, path))
            throw new UsageException(L10n.T("rm: bu yol çöp klasörünü içeriyor; silinirse çöp de gider."));

        await using var c = await ConnectAsync(s, ct);
        // The fencing snapshot is taken right after connecting. Every FencedAsync deletion below
        // is checked against it.
        var proofGen = FencedWrite.Snapshot(c);
        var e = (await FindEntryAsync(c, path, ct)) ?? throw new IOException(L10n.T("Uzakta bulunamadı: ") + Clean(path));
        // A link counts as a file, so a link to a directory is removed itself and its target is
        // never entered.
        bool isDir = e.IsDirectory && !e.IsLink;
        if (isDir && !rec) throw new IOException(L10n.T("Bu bir klasör; içiyle birlikte silmek için -r kullanın: ") + Clean(path));

        var guard = new WalkGuard(c, (dir, t) => c.ListAsync(dir, t));
        if (isDir)
        {
            await EnsureRemoteRootAsync(c, path, false, ct);
            // For directories, WalkGuard must judge the root safe before anything is listed for
            // deletion or recycled.
            var rootCheck = await guard.CheckRootAsync(path, ct);
            if (!rootCheck.Safe) throw new IOException(rootCheck.Describe(path));
        }
        if (recycle)
        {
            // With recycling on, the whole target moves to the trash in one operation. --dry-run
            // only prints the intended move and returns 0.
            if (dry) { Out("→ " + L10n.T("çöp: ") + Clean(path)); return 0; }
            if (!ConfirmDestructive(a, string.Format(L10n.T("{0} çöp klasörüne ({1}) taşınacak."), Clean(path), trash)))
            { Log(LogLevel.Warn, L10n.T("Onaylanmadı; hiçbir şey silinmedi.")); return 1; }
            var rc = RemoteRecycler.For(c, s, (l, m) => Log(l, m));
            string rbatch;
            try { rbatch = await rc.BeginBatchAsync(ct); }
            catch (RecycleException ex) { throw new IOException(L10n.T("Çöp kutusu kullanılamadı, HİÇBİR ŞEY SİLİNMEDİ: ") + ex.Message); }
            var outcome = await rc.MoveAsync(rbatch, path, ct);
            if (!outcome.Moved) throw new IOException(string.Format(L10n.T("Çöpe taşınamadı, SİLİNMEDİ: {0}"), outcome.Error));
            Out(string.Format(L10n.T("Çöpe taşındı: {0} → {1}"), Clean(path), Clean(outcome.TrashPath ?? "")));
            return 0;
        }
        // order is filled children-first. For /a holding /a/b/f, it becomes /a/b/f, then /a/b,
        // then /a. Each directory is therefore empty when its turn comes.
        var order = new List<(string path, bool isDir)>();
        // keep holds directories that cannot become empty because something inside them failed to
        // delete.
        var keep = new HashSet<string>(StringComparer.Ordinal);
        int skipped = 0;
        if (isDir) { await ListRecursive(path); order.Add((path, true)); }
        else order.Add((path, false));
        int files = order.Count(x => !x.isDir), dirs = order.Count(x => x.isDir);
        if (dry)
        {
            foreach (var (target, tIsDir) in order)
                Out("- " + Clean(target) + (tIsDir ? "/" : ""));
            Out(string.Format(L10n.T("Deneme kipi (--dry-run): {0} dosya, {1} klasör silinecekti; hiçbir şey silinmedi."), files, dirs) + (skipped > 0 ? " " + string.Format(L10n.T("{0} öğe atlanacak."), skipped) : ""));
            return skipped > 0 ? 3 : 0;
        }
        if (!ConfirmDestructive(a, string.Format(L10n.T("{0} dosya, {1} klasör SUNUCUDAN KALICI olarak silinecek (geri alınamaz): {2}"), files, dirs, Clean(path)))) { Log(LogLevel.Warn, L10n.T("Onaylanmadı; hiçbir şey silinmedi.")); return 1; }

        int delFiles = 0, delDirs = 0, failed = 0;
        foreach (var (target, tIsDir) in order)
        {
            // Cancellation stops the whole run and is rethrown rather than counted as a failure.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (tIsDir)
                {
                    // A directory marked in keep still holds an undeleted item, so it is counted
                    // as skipped instead of being removed.
                    if (keep.Contains(target)) { skipped++; continue; }
                    await FencedAsync(c, proofGen, path, [target], (cl, t) => cl.RemoveEmptyDirectoryAsync(target, t), ct);
                    delDirs++;
                }
                else
                {
                    await FencedAsync(c, proofGen, path, [target], (cl, t) => cl.DeleteFileAsync(target, t), ct);
                    delFiles++;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // On any failure, the parent and every ancestor up to the target are marked. If
                // /a/b/f fails, /a/b and /a are then skipped, which makes skipped=2.
                failed++; GuardDirFromParent(Services.Remote.RemotePath.Parent(target));
                Log(LogLevel.Error, Clean(target) + ": " + ex.Message);
            }
        }
        Out(string.Format(L10n.T("{0} dosya, {1} klasör silindi · {2} hata · {3} atlandı."), delFiles, delDirs, failed, skipped));
        // A clean run returns 0. Errors or skips return 3 if anything was deleted, and 2 if
        // nothing was.
        return failed == 0 && skipped == 0 ? 0 : (delFiles + delDirs > 0 ? 3 : 2);

        async Task ListRecursive(string dir)
        {
            // Each listing uses ct, so a deep tree can be cancelled between entries.
            foreach (var x in await c.ListAsync(dir, ct))
            {
                ct.ThrowIfCancellationRequested();
                if (x.IsDirectory && !x.IsLink)
                {
                    await ListRecursive(x.FullPath);
                    order.Add((x.FullPath, true));
                }
                else
                {
                    order.Add((x.FullPath, false));
                }
            }
        }

        // İçindeki bir öğe silinemeyen klasör (ve üstleri) boş kalmayacağından silinmeye çalışılmaz.
        void GuardDirFromParent(string dir)
        {
            // The loop stops at an empty path or at a directory already in keep. It also stops
            // after adding the delete target itself, so it never climbs above it.
            while (!string.IsNullOrEmpty(dir) && keep.Add(dir) && dir != path)
                dir = Services.Remote.RemotePath.Parent(dir);
        }
    }

    static string ParseUrlLite(string url, Site same, Uri u)
    {
        // The target URL for mv must point to the same host, port and user as the source site.
        RejectDotSegments(url);
        string host = u.Host;
        // With no explicit port, the site's port is used, so a URL without a port always matches.
        int port = u.IsDefaultPort || u.Port <= 0 ? same.Port : u.Port;
        string ui = u.UserInfo ?? "";
        string user = Uri.UnescapeDataString(ui.Split(':')[0]);
        // Any ':' in the user info is rejected, so a password can never arrive through the URL. An
        // empty user name matches the site's user.
        if (ui.Contains(':')) throw new UsageException(ObnoTra.Services.L10n.T("Adreste parola yazılamaz."));
        if (!string.Equals(host, same.Host, StringComparison.OrdinalIgnoreCase) || port != same.Port || (user.Length > 0 && user != same.Username))
            throw new UsageException(ObnoTra.Services.L10n.T("mv yalnız AYNI sunucu içinde çalışır: hedef adresin sunucusu/kapısı/kullanıcısı kaynaktan farklı. Sunucular arası taşıma için migrate kullanın."));
        if (u.Fragment.Length > 0 || u.Query.Length > 0)
            throw new UsageException(L10n.T("mv: hedef adreste '#' ya da '?' olamaz."));
        // The path is unescaped here, after dot segments were rejected on the raw URL.
        return Uri.UnescapeDataString(u.AbsolutePath);
    }

    static int? PermOpt(Args a, string name)
    {
        // A missing option gives null, meaning no mode for that kind of entry. A present but
        // unparsable value is a usage error.
        var v = a.Opt(name); if (v == null) return null;
        return ObnoTra.Models.OptionValues.UploadPerm(v) ?? throw new UsageException(string.Format(L10n.T("{0}: 3-4 haneli sekizli izin bekleniyor, en çok 0777 (setuid/setgid/yapışkan bit desteklenmez): {1}"), name, Clean(v)));
    }

    // ═══════════ chmod ═══════════

    static async Task<int> ChmodAsync(Args a, CancellationToken ct)
    {
        var fileMode = PermOpt(a, "--files");
        var dirMode = PermOpt(a, "--dirs");
        // At least one of --files and --dirs is required. Either may be missing when -r covers
        // mixed content.
        if (fileMode is null && dirMode is null) throw new UsageException(L10n.T("chmod: en az biri gerekli: --files 644 ve/veya --dirs 755"));
        var (s, r0) = ParseUrl(a.Need(1, "ADRES"), a);
        string path = Nz(CleanRemote(r0, "chmod"));
        bool rec = a.Flag("-r"), dry = a.Flag("--dry-run");
        // A recursive chmod on / needs --allow-root as explicit consent.
        if (rec && path == "/" && !a.Flag("--allow-root")) throw new UsageException(L10n.T("chmod -r sunucunun kökünde (/) bilerek isteniyorsa --allow-root ekleyin."));

        await using var c = await ConnectAsync(s, ct);
        var e = (await FindEntryAsync(c, path, ct)) ?? throw new IOException(L10n.T("Uzakta bulunamadı: ") + Clean(path));
        // EnsureRemoteRootAsync runs only for -r, with the extra flag set to true.
        if (rec) await EnsureRemoteRootAsync(c, path, false, ct, true);
        // Without -r, a mode must be given for the target's own kind. A directory needs --dirs,
        // and a file needs --files.
        if (!rec && ((e.IsDirectory && dirMode == null) || (!e.IsDirectory && fileMode == null)))
            throw new UsageException(e.IsDirectory ? L10n.T("chmod: hedef bir klasör; --dirs verin (içindekiler için -r).") : L10n.T("chmod: hedef bir dosya; --files verin."));

        Services.ChmodResult outcome;
        if (dry)
        {
            // In dry-run mode the same RemoteChmod run goes through RecordingChmodClient. Its
            // Recorded list of path and mode pairs is what gets printed.
            var rec2 = new RecordingChmodClient(c);
            outcome = await RemoteChmod.RunAsync(rec2, new[] { e }, new ChmodRequest(fileMode, dirMode, rec), null, null, ct);
            foreach (var (p, m) in rec2.Recorded)
                Out("chmod " + Services.Remote.UploadPolicy.Octal(m) + " " + Clean(p));
            Out(string.Format(L10n.T("Deneme kipi (--dry-run): {0} öğenin izni değişecekti; hiçbir şey değişmedi."), rec2.Recorded.Count) + (outcome.Skipped > 0 ? " " + string.Format(L10n.T("{0} öğe atlanacak."), outcome.Skipped) : ""));
        }
        else
        {
            outcome = await RemoteChmod.RunAsync(c, new[] { e }, new ChmodRequest(fileMode, dirMode, rec), null,
                (p, m) => Out("chmod " + Services.Remote.UploadPolicy.Octal(m) + " " + Clean(p)), ct);
            Out(outcome.Summary());
        }
        // At most 20 skip notes and 20 errors are logged, which keeps the output short on large
        // trees.
        foreach (var n in outcome.SkippedNotes.Take(20)) Log(LogLevel.Warn, Clean(n));
        foreach (var er in outcome.Errors.Take(20)) Log(LogLevel.Error, Clean(er));
        // Cancellation returns 2. Failures return 3 if some items changed, and 2 if none did.
        // Skips alone return 3, and a clean run returns 0.
        return outcome.Cancelled ? 2 : outcome.Failed > 0 ? (outcome.Changed > 0 ? 3 : 2) : (outcome.Skipped > 0 ? 3 : 0);
    }

    /// Kuyruk dosyası: seçenek verilmediyse ev klasöründeki queue.json.
    static string QueueFile(Args a, string opt) => a.Opt(opt) ?? Path.Combine(HomeDir, "queue.json");

    static async Task<int> QueueAsync(Args a, CancellationToken ct)
    {
        // Only "run" is asynchronous; export and import run synchronously inside the switch.
        var act = a.Need(1, "export|import|run");
        return act switch
        {
            "export" => QueueExport(a),
            "import" => QueueImport(a),
            "run" => await QueueRunAsync(a, ct),
            _ => throw new UsageException(L10n.T("Bilinmeyen kuyruk komutu:") + " " + Clean(act)),
        };
    }

    // Kuyruk dosyaları için üst sınır: çok büyük dosya okunmaz, dürüstçe reddedilir.
    static string ReadCapped(string file)
    {
        // FileInfo.Length is in bytes, so the cap applies to the size on disk, not to the length
        // of the decoded text.
        var fi = new FileInfo(file);
        if (!fi.Exists) throw new IOException(L10n.T("Dosya bulunamadı: ") + file);
        // The size is checked before reading.
        if (fi.Length > QueueExchange.MaxFileBytes) throw new IOException(L10n.T("Dosya çok büyük: ") + file);
        return File.ReadAllText(file);
    }

    /// Atomik yaz: hedefin yanında TMP dosyası sonra taşı — yarıda kesilse bozuk/yarım dosya
    /// kalmaz.
    static void WriteAtomic(string file, string text)
    {
        // Resolving the full path first means a bare file name still yields a directory to create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(file));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Four random bytes give an 8-character hex suffix, so writers of the same target do not
        // share a temp name.
        var tmp = file + "." + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)) + ".tmp";
        try
        {
            File.WriteAllText(tmp, text);
            // overwrite: true replaces an existing target, so readers see either the old file or
            // the complete new one.
            File.Move(tmp, file, overwrite: true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}
#pragma warning restore CA1416
