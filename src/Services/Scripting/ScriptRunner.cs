/*
 * Runs a parsed script against one remote server at a time through IRemoteClient. Block commands
 * (foreach-site, if) are walked here, and every other command goes to one switch. All commands
 * share the runner's mutable session state: the client and site, the remote and local working
 * directories, the variables, and one ScriptResult. Connecting decides whether the local directory
 * belongs to that site, and both sync modes refuse to run unless it does. Line errors are either
 * counted or, with fail-on-error on, turned into ScriptAbort, which unwinds to RunAsync; RunAsync
 * closes the client in every case.
 */
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Scripting;

/// <summary>
/// Motor-bağımsız betik yürütücüsü. Tek soyutlama <see cref="IRemoteClient"/>: FTP ile SFTP aynı
/// çalıştırıcıyla yürütülür.
///
/// Kapsam: site/disconnect/lcd/cd/mkdir, put, get, mput, mget, delete, rmdir, deltree,
/// rename, chmod, exists, require, set, log, wait, if, foreach-site, sync, compare-mode,
/// pgp-encrypt/decrypt, fail-on-error.
///
/// Güvenlik: indirmeler 'lcd' köküne göre doğrulanır (LocalPathSafety); oturum şifreleri günlükte maskelenir.
/// </summary>
public sealed class ScriptRunner
{
    /// <summary>
    /// Set only in the constructor to a wrapper around the caller's sink. Every message from this
    /// class, and from the client's Log event, passes through SessionSecretMask.MaskAll first.
    /// </summary>
    private readonly Action<LogLevel, string> _log;
    private readonly SiteStore _sites;

    /// <summary>
    /// Script variables with case-insensitive keys. Filled by set, by exists (key "sonuc") and by
    /// ConnectTo (keys "site" and "sitehost"); read only through Expand.
    /// </summary>
    private readonly Dictionary<string, string> _vars =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One result object for the whole run, returned by RunAsync. Its counters are never reset, so
    /// a second RunAsync on the same instance would add to the earlier totals.
    /// </summary>
    private readonly ScriptResult _res = new();

    /// <summary>
    /// Null while disconnected; Need throws ScriptAbort in that state. CloseClient clears it
    /// together with _site.
    /// </summary>
    private IRemoteClient? _client;
    private Site? _site; // o an bağlı site
    /// <summary>
    /// Relative remote paths are resolved against this value. It is replaced by ConnectTo and by a
    /// successful cd.
    /// </summary>
    private string _remoteCwd = "/";
    /// <summary>
    /// Starts at the user's Documents folder. It is changed by lcd, or by ConnectTo when the site's
    /// LocalPath exists.
    /// </summary>
    private string _localCwd = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    /// <summary>
    /// Both sync modes compare this by reference with _site before touching anything, and a
    /// mismatch aborts the script. A null here also mismatches whenever a site is connected.
    /// </summary>
    private Site? _localFor;    // bu _localCwd, bağlı sitenin KENDİ 'lcd' ile seçilmiş hali mi?
    /// <summary>
    /// ConnectTo clears this flag on every connect, whether or not it was used to attribute the
    /// directory.
    /// </summary>
    private bool _lcdPending;   // 'lcd', site bağlanmadan verildi: ilk bağlanan o siteye atfedilir
    /// <summary>
    /// Defaults to on, so the first failing line aborts the script unless the script has already
    /// turned fail-on-error off.
    /// </summary>
    private bool _failOnError = true;
    /// <summary>
    /// Set by compare-mode. It is read by SameAsync during a normal sync and by RunTimestampSync to
    /// decide whether contents are hashed.
    /// </summary>
    private CompareMode _compare = CompareMode.SizeAndTime;
    private int _unsafeRemote;  // yerele indirilemeyen uzak ad sayısı (sync için)
    private bool _remoteHiddenUnknown; // sunucu gizli adları listelemedi ('-a' reddedildi) → ayna güvenlik vanası
    /// <summary>
    /// A new guard is created at the start of each sync. ScanRemote runs its per-directory check
    /// only when this is non-null.
    /// </summary>
    private RemoteLinkGuard? _linkGuard; // etkinse: eşitlemedeki uzak bağlantı denetimi
    /// <summary>
    /// Reset per sync and raised in ScanRemote. A nonzero value makes RunSync report partial
    /// completion instead of plain success.
    /// </summary>
    private int _guardSkipped;           // bağlantı diye atlanan/doğrulanamayan uzak öğe

    /// <summary>Yerel taramada atlanan bağlantılar (sembolik bağlantı / birleşim noktası).</summary>
    private readonly List<string> _skippedLocalLinks = new();
    /// <summary>Transfer filtresine takılan yerel yollar: karşı tarafta da yok sayılır (ayna silmelerden
    /// hariç tutulur).</summary>
    private readonly MirrorPlan.SkippedPaths _skippedLocalFiltered = new();

    /// <summary>Eşitlemede atlanan uzak yollar ve altındakiler: güvensiz ad, link, filtre, derinlik sınırı
    /// ya da bağlantı denetimine takılan dal. Bunlar aktarılmaz ve ayna silmesine girmez.</summary>
    private readonly MirrorPlan.SkippedPaths _skippedPrefixes = new();
    /// <summary>
    /// Remote directories already requested during the current RunSync, cleared at its start. This
    /// makes EnsureRemoteDir send at most one create request per path per sync.
    /// </summary>
    private readonly HashSet<string> _madeDirs = new(StringComparer.Ordinal);

    /// <summary>
    /// The site store is read for site lookup and for foreach-site masks. The log delegate is
    /// wrapped so that masking cannot be bypassed.
    /// </summary>
    public ScriptRunner(SiteStore sites, Action<LogLevel, string> log)
    {
        _sites = sites;
        _log = (l, m) => log(l, SessionSecretMask.MaskAll(m)); // oturum şifresi, maskelenmeden günlüğe akmaz
    }

    /// <summary>
    /// A program with parse errors is not executed at all: each error is logged with its line and
    /// the result comes back aborted. Otherwise the whole command list runs as one block.
    /// Cancellation and ScriptAbort both end the run as aborted with a reason, and the client is
    /// closed afterwards in every case.
    /// </summary>
    public async Task<ScriptResult> RunAsync(ScriptProgram prog, CancellationToken ct)
    {
        if (!prog.Ok)
        {
            _res.Aborted = true;
            _res.AbortReason = L10n.T("betikte sözdizimi hatası");
            foreach (ScriptError e in prog.Errors)
                _log(LogLevel.Error, string.Format(L10n.T("Betik satır {0}: {1}"), e.Line, e.Message));
            return _res;
        }

        try
        {
            // The top level is the range 0 to Count. ExecBlock calls itself for the bodies of
            // nested foreach-site and if blocks.
            await ExecBlock(prog.Commands, 0, prog.Commands.Count, ct);
        }
        catch (OperationCanceledException)
        {
            _res.Aborted = true;
            _res.AbortReason = L10n.T("iptal edildi");
            _log(LogLevel.Warn, L10n.T("Betik iptal edildi."));
        }
        catch (ScriptAbort ab)
        {
            _res.Aborted = true;
            // The abort message is masked before being stored in AbortReason, so the returned
            // result carries no session secret either.
            _res.AbortReason = SessionSecretMask.MaskAll(ab.Message);
            _log(LogLevel.Error, L10n.T("Betik durduruldu: ") + SessionSecretMask.MaskAll(ab.Message));
        }
        finally
        {
            // Runs after a normal end, a cancellation or an abort alike, so a connection opened by
            // site is never left open after RunAsync returns.
            await CloseClient();
        }
        // The final summary is logged at Info when _res.Ok is true, otherwise at Warn.
        _log(_res.Ok ? LogLevel.Info : LogLevel.Warn, L10n.T("Betik bitti — ") + _res.Summary);
        return _res;
    }

    /// <summary>Günlüğe giden satır: gizlenmesi gereken komutlarda argüman atılır.</summary>
    private static string SafeDescribe(ScriptCommand c) =>
        c.Op == ScriptOp.PgpDecrypt ? L10n.T("pgp-decrypt (argümanlar gizlendi)") : c.Raw;

    // ================================================================= yürütme

    private async Task ExecBlock(List<ScriptCommand> cmds, int start, int endExclusive, CancellationToken ct)
    {
        // Executes the commands in the half-open range from start to endExclusive. Block commands
        // carry BlockEnd, the index of their matching end, and execution resumes at BlockEnd + 1.
        // For example, an if at index 3 with BlockEnd 7 runs body 4..6 and continues at 8. A
        // negative BlockEnd lets the body run to endExclusive, which also ends this loop.
        int i = start;
        while (i < endExclusive)
        {
            // Cancellation is checked before each command, so a long list of cheap commands still
            // stops promptly.
            ct.ThrowIfCancellationRequested();
            ScriptCommand c = cmds[i];

            if (c.Op == ScriptOp.ForEachSite)
            {
                int body = i + 1, bodyEnd = c.BlockEnd < 0 ? endExclusive : c.BlockEnd;
                string mask = Expand(c.Arg(0));
                // MatchSites orders the matches by name, case-insensitively, so the sites are
                // visited alphabetically.
                List<Site> matched = MatchSites(mask).ToList();
                if (matched.Count == 0)
                    _log(LogLevel.Warn, string.Format(L10n.T("foreach-site '{0}': eşleşen site yok."), mask));
                foreach (Site s in matched)
                {
                    ct.ThrowIfCancellationRequested();
                    _log(LogLevel.Info, string.Format(L10n.T("── Site: {0}"), s.Name));
                    // A failed connect counts as a failure of the foreach-site line. With
                    // fail-on-error off the loop moves on to the next site; with it on, LineFailed
                    // throws ScriptAbort. Cancellation and ScriptAbort pass through the filter
                    // untouched.
                    try { await ConnectTo(s, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException and not ScriptAbort)
                    { await CloseClient(); LineFailed(c, ex); continue; }
                    // The body runs once per site. The connection is closed after each pass even
                    // if the body throws, so every site starts with a fresh client.
                    try { await ExecBlock(cmds, body, bodyEnd, ct); }
                    finally { await CloseClient(); }
                }
                i = bodyEnd + 1;
                continue;
            }

            if (c.Op == ScriptOp.If)
            {
                int body = i + 1, bodyEnd = c.BlockEnd < 0 ? endExclusive : c.BlockEnd;
                bool cond;
                // An error while evaluating the condition counts as a line failure and skips the
                // body, as a false condition would.
                try { cond = await EvalCondition(c, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException and not ScriptAbort)
                { LineFailed(c, ex); i = bodyEnd + 1; continue; }
                if (cond)
                    await ExecBlock(cmds, body, bodyEnd, ct);
                i = bodyEnd + 1;
                continue;
            }

            // A bare end marker reached here is simply passed over; the block handlers above
            // already jump past their own end.
            if (c.Op == ScriptOp.End) { i++; continue; }

            try
            {
                // Ordinary command errors become line failures. Cancellation and ScriptAbort are
                // rethrown so that they reach RunAsync unchanged.
                await ExecOne(c, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (ScriptAbort) { throw; }
            catch (Exception ex) { LineFailed(c, ex); }
            i++;
        }
    }

    /// <summary>
    /// Counts the failure and logs the line number, the command text and the masked message.
    /// SafeDescribe keeps the pgp-decrypt arguments out of the log. With fail-on-error on, the
    /// failure becomes a ScriptAbort that ends the whole run.
    /// </summary>
    private void LineFailed(ScriptCommand c, Exception ex)
    {
        _res.Failed++;
        _log(LogLevel.Error, string.Format(L10n.T("Satır {0} ({1}): {2}"), c.Line, SafeDescribe(c), SessionSecretMask.MaskAll(ex.Message)));
        if (_failOnError) throw new ScriptAbort(string.Format(L10n.T("satır {0} hata verdi ve fail-on-error açık"), c.Line));
    }

    /// <summary>
    /// Runs one non-block command. Most arguments go through Expand first; wait, fail-on-error,
    /// chmod's mode and compare-mode take theirs literally. An op with no case here leaves the
    /// switch without doing anything.
    /// </summary>
    private async Task ExecOne(ScriptCommand c, CancellationToken ct)
    {
        switch (c.Op)
        {
            case ScriptOp.Set:
                // The name is stored as written and the value is expanded now. Later changes to a
                // variable it referenced therefore do not alter it.
                _vars[c.Arg(0)] = Expand(c.Arg(1));
                break;

            case ScriptOp.Log:
                _log(LogLevel.Info, string.Join(' ', c.Args.Select(Expand)));
                break;

            case ScriptOp.Wait:
                // The seconds come unexpanded from the script text, so a variable here makes
                // int.Parse throw; that becomes a line failure. The token lets cancel interrupt
                // the wait.
                await Task.Delay(TimeSpan.FromSeconds(int.Parse(c.Arg(0))), ct);
                break;

            case ScriptOp.FailOnError:
                // Any value other than "on" (case-insensitive) turns fail-on-error off.
                _failOnError = c.Arg(0).Equals("on", StringComparison.OrdinalIgnoreCase);
                break;

            // ---------------------------------------------------- bağlantı
            case ScriptOp.Site:
            {
                string name = Expand(c.Arg(0));
                // The site is looked up by name, case-insensitively, and the first match wins. An
                // unknown name aborts the script instead of counting as a line failure.
                Site? s = _sites.Root.AllSites()
                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ScriptAbort(string.Format(L10n.T("site bulunamadı: '{0}'"), name));
                // The previous connection is closed before connecting, so a failed connect leaves
                // no client at all rather than the old one.
                await CloseClient();
                await ConnectTo(s, ct);
                break;
            }

            case ScriptOp.Disconnect:
                await CloseClient();
                break;

            case ScriptOp.Lcd:
            {
                // Path.GetFullPath resolves a relative argument against the process's current
                // directory, not against the previous _localCwd.
                string dir = Path.GetFullPath(Expand(c.Arg(0)));
                if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(string.Format(L10n.T("yerel klasör yok: {0}"), dir));
                _localCwd = dir;
                // Site zaten bağlıyken verilirse bu site için geçerli.
                // Henüz bağlı değilse sonraki bağlantı o siteye atfedilir.
                if (_site != null) _localFor = _site;
                else _lcdPending = true;
                _log(LogLevel.Info, L10n.T("Yerel klasör: ") + dir);
                break;
            }

            case ScriptOp.Cd:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                // Listing the target only serves to prove it exists. If the listing throws,
                // _remoteCwd stays unchanged.
                await Need().ListAsync(p, ct); // varlık doğrulama
                _remoteCwd = p;
                _log(LogLevel.Info, L10n.T("Uzak klasör: ") + p);
                break;
            }

            case ScriptOp.Mkdir:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                await Need().CreateDirectoryAsync(p, ct);
                // Counted once per mkdir line, whether or not the server treated the directory as
                // new.
                _res.Created++;
                _log(LogLevel.Info, L10n.T("Klasör oluşturuldu: ") + p);
                break;
            }

            // ---------------------------------------------------- transfer
            case ScriptOp.Put:
            {
                string local = ResolveLocal(Expand(c.Arg(0)));
                if (!File.Exists(local)) throw new FileNotFoundException(string.Format(L10n.T("yerel dosya yok: {0}"), local));
                // With no second argument, the file goes into the remote working directory under
                // its local file name.
                string remote = c.Args.Count > 1
                    ? ResolveRemote(Expand(c.Arg(1)))
                    : RemotePath.Combine(_remoteCwd, Path.GetFileName(local));
                // The same locked upload helper is used by mput and by sync uploads.
                await RemoteWriteLocks.UploadLockedAsync(Need(), local, remote, null, ct);
                _res.Uploaded++;
                _log(LogLevel.Info, string.Format(L10n.T("↑ {0} → {1}"), Path.GetFileName(local), remote));
                break;
            }

            case ScriptOp.Get:
            {
                string remote = ResolveRemote(Expand(c.Arg(0)));
                // An explicit local target given as the second argument is resolved with
                // ResolveLocal and is not held to the lcd tree.
                bool toLocal = c.Args.Count > 1;
                string local = toLocal
                    ? ResolveLocal(Expand(c.Arg(1)))
                    : Path.Combine(_localCwd, SafeLeaf(RemotePath.Name(remote)));
                // The parent folder is created when missing, so a nested explicit target works
                // without a prior local mkdir.
                EnsureLocalDir(local);
                if (!toLocal) GuardLocalTarget(local); // yol kilidi yalnız örtük 'lcd' köküne karşı; açık hedef betiğe emanet
                await LocalStaging.DownloadAsync(Need(), remote, local, null, ct);
                // Each download path in this runner calls Motw.Mark on the finished file with the
                // current site.
                Motw.Mark(local, _site);
                _res.Downloaded++;
                _log(LogLevel.Info, string.Format(L10n.T("↓ {0} → {1}"), remote, local));
                break;
            }

            case ScriptOp.MPut:
            {
                string mask = Expand(c.Arg(0));
                Regex rx = MaskToRegex(mask);
                // Only the top level of _localCwd is matched, with no recursion. LocalStaging temp
                // names are left out even when the mask matches them.
                List<string> files = Directory.EnumerateFiles(_localCwd)
                    .Where(f => rx.IsMatch(Path.GetFileName(f)) && !LocalStaging.IsTempName(Path.GetFileName(f)))
                    .ToList();
                if (files.Count == 0) _log(LogLevel.Warn, string.Format(L10n.T("mput '{0}': eşleşen yerel dosya yok."), mask));
                foreach (string f in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Local links are counted as skipped and never uploaded.
                    if (LocalPathSafety.IsLink(new FileInfo(f))) { _res.Skipped++; continue; }
                    string remote = RemotePath.Combine(_remoteCwd, Path.GetFileName(f));
                    await RemoteWriteLocks.UploadLockedAsync(Need(), f, remote, null, ct);
                    _res.Uploaded++;
                    _log(LogLevel.Info, string.Format(L10n.T("↑ {0}"), Path.GetFileName(f)));
                }
                break;
            }

            case ScriptOp.MGet:
            {
                string mask = Expand(c.Arg(0));
                Regex rx = MaskToRegex(mask);
                // Only the current remote directory is listed. Directories and entries flagged as
                // links never match.
                IReadOnlyList<RemoteEntry> entries = await Need().ListAsync(_remoteCwd, ct);
                List<RemoteEntry> hits = entries.Where(e => !e.IsDirectory && !e.IsLink && rx.IsMatch(e.Name)).ToList();
                if (hits.Count == 0) _log(LogLevel.Warn, string.Format(L10n.T("mget '{0}': eşleşen uzak dosya yok."), mask));
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (RemoteEntry e in hits)
                {
                    ct.ThrowIfCancellationRequested();
                    if (LocalPathSafety.IsUnsafeName(e.Name))
                    {
                        // yerel dosya adı olarak güvensiz adlar indirilmez
                        _res.Skipped++;
                        _log(LogLevel.Warn, L10n.T("Güvensiz ad atlandı: ") + e.Name);
                        continue;
                    }
                    // The remote name is used directly as the local leaf; names unsafe for that
                    // were rejected just above.
                    string local = Path.Combine(_localCwd, e.Name);
                    // İki uzak ad aynı yerel yola indiğinden biri diğerinin üzerine sessizce yazılırdı
                    // ("Cicek.txt" + "cicek.txt" tipik Windows/büyük-küçük harf çakışması). Bir eşleşmeyi
                    // bir kez indirir; aynı yola çözülen sonrakiler atlanır ve UYARILIR.
                    if (!seen.Add(local))
                    {
                        _res.Skipped++;
                        _log(LogLevel.Warn, L10n.T("Ad çakışması atlandı: ") + e.Name);
                        continue;
                    }
                    // A target outside the lcd tree throws ScriptAbort rather than being skipped,
                    // so the whole script stops.
                    GuardLocalTarget(local);
                    await LocalStaging.DownloadAsync(Need(), e.FullPath, local, null, ct);
                    Motw.Mark(local, _site);
                    _res.Downloaded++;
                    _log(LogLevel.Info, string.Format(L10n.T("↓ {0}"), e.Name));
                }
                break;
            }

            // ---------------------------------------------------- sil
            case ScriptOp.Delete:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                // delete goes through RemoveRemoteAsync, so the site's recycle settings apply. No
                // batch array is passed, so each delete begins its own trash batch when recycling
                // is on.
                await RemoveRemoteAsync(p, dir: false, null, ct);
                _res.Deleted++;
                _log(LogLevel.Info, L10n.T("Silindi: ") + p);
                break;
            }

            case ScriptOp.Rmdir:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                // rmdir calls the client directly and does not go through the recycle handling
                // used by delete and deltree.
                await Need().RemoveEmptyDirectoryAsync(p, ct);
                _res.Deleted++;
                _log(LogLevel.Info, L10n.T("Boş klasör kaldırıldı: ") + p);
                break;
            }

            case ScriptOp.DelTree:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                // The path is checked after normalization. A deltree resolving to the root or to
                // an empty path aborts the script.
                if (RemotePath.Normalize(p) is "/" or "") throw new ScriptAbort(L10n.T("deltree kök dizinde çalıştırılamaz."));
                await RemoveRemoteAsync(p, dir: true, null, ct);
                _res.Deleted++;
                _log(LogLevel.Warn, L10n.T("Özyinelemeli silindi: ") + p);
                break;
            }

            // ---------------------------------------------------- rename / chmod
            case ScriptOp.Rename:
            {
                string from = ResolveRemote(Expand(c.Arg(0)));
                string to = ResolveRemote(Expand(c.Arg(1)));
                // The rename is refused when FileExistsAsync reports the target, so an existing
                // file there is never replaced.
                if (await Need().FileExistsAsync(to, ct))
                    throw new IOException(string.Format(L10n.T("hedef zaten var: {0}"), to));
                await Need().RenameAsync(from, to, ct);
                _res.Renamed++;
                _log(LogLevel.Info, string.Format(L10n.T("{0} → {1}"), from, to));
                break;
            }

            case ScriptOp.Chmod:
            {
                // The mode is parsed as octal from the literal argument; "755" gives 7·64 + 5·8 +
                // 5 = 493. A digit 8 or 9 throws FormatException, which becomes a line failure.
                int mode = Convert.ToInt32(c.Arg(0), 8);
                string p = ResolveRemote(Expand(c.Arg(1)));
                await Need().ChmodAsync(p, mode, ct);
                _log(LogLevel.Info, string.Format(L10n.T("chmod {0} {1}"), c.Arg(0), p));
                break;
            }

            // ---------------------------------------------------- koşul / ölçüt
            case ScriptOp.Exists:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                bool exists = await Need().FileExistsAsync(p, ct);
                // The answer is stored as "true" or "false" in the variable sonuc. A later "if
                // $sonuc == true" can test it.
                _vars["sonuc"] = exists ? "true" : "false";
                _log(LogLevel.Info, $"exists {p} → {_vars["sonuc"]}");
                break;
            }
            case ScriptOp.RequireExists:
            {
                string p = ResolveRemote(Expand(c.Arg(0)));
                // A missing required file aborts the script whatever fail-on-error says.
                if (!await Need().FileExistsAsync(p, ct)) throw new ScriptAbort("gerekli dosya yok: " + p);
                break;
            }
            case ScriptOp.CompareMode:
            {
                string arg = c.Arg(0).ToLowerInvariant();
                // "time" maps to SizeAndTime and "hash" to Hash. Any other word, including a
                // misspelling, selects Size.
                _compare = arg switch { "time" => CompareMode.SizeAndTime, "hash" => CompareMode.Hash, _ => CompareMode.Size };
                _log(LogLevel.Info, L10n.T("Eşitleme ölçütü: ") + SyncCompare.Label(_compare));
                break;
            }

            // ---------------------------------------------------- sync
            case ScriptOp.Sync:
            {
                // A second argument of "timestamps" selects timestamp sync. Any other second
                // argument turns on mirror mode. Only "upload" as the first argument means upload;
                // anything else means download. For example, "sync download mirror" calls
                // RunSync(false, true).
                if (c.Arg(1).Equals("timestamps", StringComparison.OrdinalIgnoreCase))
                    await RunTimestampSync(c.Arg(0).Equals("upload", StringComparison.OrdinalIgnoreCase), ct);
                else
                    await RunSync(c.Arg(0).Equals("upload", StringComparison.OrdinalIgnoreCase), c.Args.Count > 1, ct);
                break;
            }

            // ---------------------------------------------------- pgp
            case ScriptOp.PgpEncrypt:
            {
                string inp = ResolveLocal(Expand(c.Arg(0)));
                string outp = ResolveLocal(Expand(c.Arg(1)));
                string key = ResolveLocal(Expand(c.Arg(2)));
                // ASCII armor is chosen when the output path ends in .asc. The token only stops
                // the work before it starts; a running encryption is not interrupted.
                await Task.Run(() => PgpService.Encrypt(inp, outp, key, asciiArmor: outp.EndsWith(".asc", StringComparison.OrdinalIgnoreCase), true), ct);
                _log(LogLevel.Info, string.Format(L10n.T("PGP şifrelendi: {0} → {1}"), Path.GetFileName(inp), Path.GetFileName(outp)));
                break;
            }

            case ScriptOp.PgpDecrypt:
            {
                string inp = ResolveLocal(Expand(c.Arg(0)));
                string outp = ResolveLocal(Expand(c.Arg(1)));
                string key = ResolveLocal(Expand(c.Arg(2)));
                // The passphrase may come from a variable. SafeDescribe keeps this command's raw
                // text out of failure logs.
                string pass = Expand(c.Arg(3));
                await Task.Run(() => PgpService.Decrypt(inp, outp, key, pass, true), ct);
                _log(LogLevel.Info, string.Format(L10n.T("PGP çözüldü: {0} → {1}"), Path.GetFileName(inp), Path.GetFileName(outp)));
                break;
            }
        }
    }

    // ---------------------------------------------------- if

    private async Task<bool> EvalCondition(ScriptCommand c, CancellationToken ct)
    {
        // Three forms are understood. "exists PATH" and "not-exists PATH" ask the server. "A == B"
        // and "A != B" expand both sides and compare them case-insensitively. The mode word is
        // tested before expansion, so a variable cannot produce exists. Anything else aborts the
        // script instead of being a line failure.
        string mode = c.Arg(0);
        if (mode.Equals("exists", StringComparison.OrdinalIgnoreCase))
            return await Need().FileExistsAsync(ResolveRemote(Expand(c.Arg(1))), ct);
        if (mode.Equals("not-exists", StringComparison.OrdinalIgnoreCase))
            return !await Need().FileExistsAsync(ResolveRemote(Expand(c.Arg(1))), ct);
        if (c.Args.Count == 3 && (c.Arg(1) == "==" || c.Arg(1) == "!="))
        {
            bool eq = string.Equals(Expand(mode), Expand(c.Arg(2)), StringComparison.OrdinalIgnoreCase);
            return c.Arg(1) == "==" ? eq : !eq;
        }
        throw new ScriptAbort(string.Format(L10n.T("anlaşılmayan koşul: {0}"), c.Raw));
    }

    // ---------------------------------------------------- sync

    private async Task RunSync(bool upload, bool mirror, CancellationToken ct)
    {
        // Need runs first, so a sync without a connection aborts before any state is reset.
        IRemoteClient cl = Need();
        // Yerel klasör bu siteye atfedilmemişse (başka sitenin 'lcd' değeri ya da bulunamayan klasör)
        // eşitleme yapılmaz: ilgisiz bir yerel klasörde silme yapılabilirdi.
        if (!ReferenceEquals(_localFor, _site))
            throw new ScriptAbort(string.Format(L10n.T("eşitleme için bu sitenin yerel klasörü belirsiz ({0}); sitede var olan bir yerel klasör tanımlayın ya da önce 'lcd KLASÖR' yazın"), _site?.Name));
        // Per-sync state is reset here because one run can sync several times, for example once
        // per site inside foreach-site.
        _madeDirs.Clear();
        _skippedPrefixes.Clear();
        _unsafeRemote = 0;
        _remoteHiddenUnknown = false;
        _skippedLocalLinks.Clear();
        TransferFilter filter = TransferFilter.For(_site);
        _skippedLocalFiltered.Clear();

        var local = new Dictionary<string, (long Size, DateTime Time)>(StringComparer.Ordinal);
        // Fills a map keyed by '/'-separated paths relative to _localCwd. Filtered entries and
        // links go to their own lists, not into the map.
        ScanLocal(_localCwd, "", local, filter);
        var remote = new Dictionary<string, (long Size, DateTime? Time)>(StringComparer.Ordinal);
        _linkGuard = new RemoteLinkGuard(cl);
        _guardSkipped = 0;
        bool rootUnsafe = false;
        // Eşitlenecek uzak kök kendisi güvensiz bir bağlantıysa ayna silmesi yapılmaz.
        if (RemotePath.Normalize(_remoteCwd) != "/")
        {
            // The root check is done only below "/". An unsafe root blocks mirror deletion in both
            // directions, though transfers still go ahead.
            LinkCheck rootCheck = await _linkGuard.CheckRootAsync(_remoteCwd, ct);
            if (!rootCheck.Safe)
            {
                rootUnsafe = true; // yönden bağımsız: ayna silmesini engeller
                _log(LogLevel.Warn, rootCheck.DescribeSyncRoot(_remoteCwd));
                if (mirror) _res.Blocked++;
            }
        }
        // ScanRemote returns false when any listing failed or a branch was too deep. Syncing on a
        // partial picture could delete wrongly, so the script aborts.
        if (!await ScanRemote(cl, _remoteCwd, "", remote, filter, ct))
            throw new ScriptAbort(L10n.T("uzak tarama eksik tamamlandı; eşitleme yapılmadı"));
        if (filter.UnknownNote() is { } note) _log(LogLevel.Warn, note);

        // Mirroring from an empty source would delete the whole destination, so an empty source
        // map aborts instead.
        if (mirror && (upload ? local.Count : remote.Count) == 0)
            throw new ScriptAbort(string.Format(L10n.T("ayna iptal: kaynak taraf boş görünüyor ({0})"), upload ? _localCwd : _remoteCwd));

        // Aktarılamayan ya da taranamayan her öğe ayna silmesini engeller.
        int blocked = (upload ? _skippedLocalLinks.Count : _unsafeRemote) + (rootUnsafe ? 1 : 0);

        if (upload)
        {
            foreach ((string rel, (long size, DateTime time)) in local)
            {
                ct.ThrowIfCancellationRequested();
                // A local file lying under a remote skipped prefix is not uploaded. Because
                // blocked grows, mirror deletion is also refused.
                if (UnderSkippedPrefix(rel)) { _res.Blocked++; blocked++; _log(LogLevel.Warn, string.Format(L10n.T("Güvenlik: {0} atlandı ({1})"), rel, L10n.T("uzakta bağlantı ya da taranamayan öğe altında"))); continue; }
                // Only files present on both sides are compared, with SameAsync deciding equality.
                // New local files are always uploaded.
                if (remote.TryGetValue(rel, out var r) && await SameAsync(cl, rel, (size, time), r, ct)) { _res.Skipped++; continue; }
                string target = RemotePath.Combine(_remoteCwd, rel);
                // Parent directories are created lazily per sync through _madeDirs, so each
                // directory is requested at most once.
                await EnsureRemoteDir(cl, RemotePath.Parent(target), ct);
                await RemoteWriteLocks.UploadLockedAsync(cl, Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar)), target, null, ct);
                _res.Uploaded++;
            }
            if (mirror)
            {
                if (!MirrorAllowed(blocked)) return; // kaynak taranamadıysa silme yapılmaz
                // Keys are matched with MirrorPlan.Equivalent. A remote key that counts as
                // equivalent to a local one is never a delete candidate.
                var localCI = new HashSet<string>(local.Keys, MirrorPlan.Equivalent);
                // This one-element array carries the trash folder from the first delete to the
                // rest, so all recycled deletes of this mirror share one backup folder.
                var batch = new string?[1]; // toplu silme: tek yedek klasörü
                int hiddenKept = 0;
                foreach (string rel in remote.Keys.Where(k => !localCI.Contains(k)).ToList())
                {
                    // Entries that UploadDeletePolicy does not allow to be deleted are kept, and
                    // reported once with a total after the loop.
                    if (!UploadDeletePolicy.Allows(cl, rel, true)) { _res.Skipped++; hiddenKept++; continue; }
                    if (UnderSkippedLocal(rel)) { _res.Skipped++; continue; } // yerelde filtreye takılan yol: karşılığı silinmez
                    if (UncertainDelete(rel)) { _res.Skipped++; continue; } // geçersiz UTF-16: eşdeğeri belirlenemez
                    ct.ThrowIfCancellationRequested();
                    // Only file keys come from the scan map, so each mirror delete removes a
                    // single file, never a directory.
                    await RemoveRemoteAsync(RemotePath.Combine(_remoteCwd, rel), dir: false, batch, ct);
                    _res.Deleted++;
                }
                if (hiddenKept > 0) _log(LogLevel.Info, UploadDeletePolicy.KeptMessage(hiddenKept));
            }
        }
        else
        {
            // Aynı yerel yola düşen iki uzak yol (yalnız büyük/küçük harf farkı): Windows'ta biri diğerini
            // sessizce ezerdi. Bu öğelerin hepsi atlanır.
            HashSet<string> byLocal = remote.Keys
                .GroupBy(k => k.Replace('/', Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).SelectMany(g => g).ToHashSet(StringComparer.Ordinal);
            // Every member of a colliding group counts as blocked. For example, "A.txt" plus
            // "a.txt" adds 2, so a case-only collision prevents mirror deletion.
            blocked += byLocal.Count;
            foreach ((string rel, (long size, DateTime? time)) in remote)
            {
                ct.ThrowIfCancellationRequested();
                if (byLocal.Contains(rel)) { _res.Skipped++; continue; }
                // Only paths present on both sides are compared; remote-only files are always
                // downloaded.
                if (local.TryGetValue(rel, out var l) && await SameAsync(cl, rel, l, (size, time), ct)) { _res.Skipped++; continue; }
                string target = Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar));
                // Hedef, 'lcd' köküne göre doğrulanır: aradaki bir sembolik bağlantı ya da birleşim noktası
                // indirmeyi kök dışına yazdırabilirdi.
                if (LocalPathSafety.ValidateDownload(_localCwd, target, out string? danger) is null)
                {
                    _res.Skipped++;
                    blocked++;
                    _log(LogLevel.Warn, string.Format(L10n.T("Güvenlik: {0} atlandı ({1})"), rel, danger));
                    continue;
                }
                EnsureLocalDir(target);
                await LocalStaging.DownloadAsync(cl, RemotePath.Combine(_remoteCwd, rel), target, null, ct);
                Motw.Mark(target, _site);
                _res.Downloaded++;
            }
            if (mirror)
            {
                if (!MirrorAllowed(blocked)) return;
                // Local files with no equivalent remote key are delete candidates.
                var remoteCI = new HashSet<string>(remote.Keys, MirrorPlan.Equivalent);
                // The listing cache is shared across the first-pass probes, so sibling files are
                // checked against one listing per directory.
                var proof = new RemoteExistence.ListingCache();
                var deleteCandidates = new List<string>();
                int hiddenKept = 0;
                foreach (string rel in local.Keys.Where(k => !remoteCI.Contains(k)).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    if (UnderSkippedPrefix(rel)) { _res.Skipped++; continue; } // uzak taranamadı: varlığı bilinmiyor, silinmez
                    if (UncertainDelete(rel)) { _res.Skipped++; continue; } // geçersiz UTF-16: eşdeğeri belirlenemez
                    // Sunucu gizli adları listelemediyse noktalı yerel girdinin uzakta olup olmadığı bilinmez: silinmez.
                    if (_remoteHiddenUnknown && HiddenEntries.HasHiddenSegment(rel))
                    {
                        _res.Blocked++;
                        _res.Skipped++;
                        hiddenKept++;
                        continue;
                    }

                    // Silmeden önce öğenin uzakta gerçekten bulunmadığı ayrıca sorgulanır.
                    PresenceProbe? uploadPresenceBeforeDelete = await RemoteExistence.PresenceAsync(cl,
                        RemotePath.Combine(_remoteCwd, rel), ct, proof);
                    // A null probe or one reporting Absent lets the path become a candidate. Any
                    // other state keeps the local file and counts it as blocked.
                    if (uploadPresenceBeforeDelete is not null &&
                        uploadPresenceBeforeDelete.State != PresenceState.Absent)
                    {
                        _res.Blocked++; _res.Skipped++; continue;
                    }
                    deleteCandidates.Add(rel);
                }
                // The second pass probes again without the cache right before each delete. A file
                // that appeared on the server since the first pass is therefore kept.
                foreach (string rel in deleteCandidates)
                {
                    ct.ThrowIfCancellationRequested();
                    string full = Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar));
                    var presence = await RemoteExistence.PresenceAsync(cl,
                        RemotePath.Combine(_remoteCwd, rel), ct);
                    if (presence is not null && presence.State != PresenceState.Absent)
                    { _res.Blocked++; _res.Skipped++; continue; }
                    // The local path is validated against the lcd root again. A rejected path is
                    // skipped, not deleted.
                    if (LocalPathSafety.ValidateDownload(_localCwd, full, out _) is null)
                    {
                        _res.Skipped += 1;
                        continue;
                    }
                    // A local delete error counts as a failure but does not stop the loop or the
                    // script.
                    try { File.Delete(full); _res.Deleted += 1; } catch { _res.Failed++; }
                }
                if (hiddenKept > 0) _log(LogLevel.Warn,
                    string.Format(L10n.T("{0} noktalı (gizli) yerel girdi silinmedi: sunucu gizli adları listelemedi ('-a' reddedildi), uzakta olup olmadıkları bilinmiyor."), hiddenKept));
            }
        }
        // A nonzero _guardSkipped makes the final message partial, even when every transfer
        // succeeded.
        if (_guardSkipped > 0) _log(LogLevel.Warn,
            string.Format(L10n.T("sync {0}{1} KISMEN tamam: {2} uzak klasör bağlantı ya da doğrulanamadı diye atlandı (ayrıntı yukarıda)."),
                upload ? "upload" : "download", mirror ? " mirror" : "", _guardSkipped));
        else _log(LogLevel.Info, string.Format(L10n.T("sync {0}{1} tamam."), upload ? "upload" : "download", mirror ? " mirror" : ""));
    }

    /// <summary>Tarih eşitleme: iki tarafta da bulunan aday dosyaların değiştirilme tarihini seçilen yönde
    /// kopyalar; içerik aktarılmaz.</summary>
    private async Task RunTimestampSync(bool upload, CancellationToken ct)
    {
        // Copies only modification times, with the same local-directory precondition as RunSync.
        IRemoteClient cl = Need();
        if (!ReferenceEquals(_localFor, _site))
            throw new ScriptAbort(string.Format(L10n.T("eşitleme için bu sitenin yerel klasörü belirsiz ({0}); sitede var olan bir yerel klasör tanımlayın ya da önce 'lcd KLASÖR' yazın"), _site?.Name));
        _skippedPrefixes.Clear();
        _unsafeRemote = 0;
        _skippedLocalLinks.Clear();
        _skippedLocalFiltered.Clear();
        _linkGuard = new RemoteLinkGuard(cl);
        _guardSkipped = 0;
        // Unlike RunSync, an unsafe remote root ends the timestamp sync before any scan, counted
        // as one blocked item.
        if (RemotePath.Normalize(_remoteCwd) != "/")
        {
            LinkCheck rootCheck = await _linkGuard.CheckRootAsync(_remoteCwd, ct);
            if (!rootCheck.Safe)
            { _res.Blocked++; _log(LogLevel.Warn, rootCheck.Describe(_remoteCwd) + " " + L10n.T("Tarih eşitlemesi uygulanmadı.")); return; }
        }
        TransferFilter filter = TransferFilter.For(_site);
        var local = new Dictionary<string, (long Size, DateTime Time)>(StringComparer.Ordinal);
        ScanLocal(_localCwd, "", local, filter);
        var remote = new Dictionary<string, (long Size, DateTime? Time)>(StringComparer.Ordinal);
        if (!await ScanRemote(cl, _remoteCwd, "", remote, filter, ct))
            throw new ScriptAbort(L10n.T("uzak tarama eksik tamamlandı; eşitleme yapılmadı"));
        // Outside hash mode, candidates are chosen from size and time alone, and the warning says
        // so before any time is changed.
        if (_compare != CompareMode.Hash)
            _log(LogLevel.Warn, L10n.T("sync timestamps: içerik karşılaştırılmıyor (compare-mode hash değil); boyutu aynı ama içeriği farklı dosyanın tarihi eşitlenirse sonraki eşitleme onu güncel sanar."));

        var toRemote = new List<(string path, DateTime time)>();
        var toLocal = new List<(string path, DateTime time)>();
        foreach ((string rel, (long lsize, DateTime ltime)) in local)
        {
            ct.ThrowIfCancellationRequested();
            // A path is used only when it exists on both sides, is not under a skipped prefix, and
            // TimestampSync.IsCandidate accepts its sizes and times.
            if (!remote.TryGetValue(rel, out var r) || UnderSkippedPrefix(rel) ||
                !TimestampSync.IsCandidate(lsize, ltime, r.Size, r.Time)) continue;
            // Hash modunda içerik de aynı olmalı: içeriği farklı bir dosyanın tarihi eşitlenirse
            // sonraki eşitleme onu güncel sanardı
            if (_compare == CompareMode.Hash)
            {
                string lPathHash = Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!(await SyncCompare.SameContentAsync(cl,
                        RemotePath.Combine(_remoteCwd, rel), r.Size, lPathHash, ct, _log)).Item1)
                {
                    _res.Skipped++;
                    continue;
                }
            }
            // Upload writes the local time to the remote path. Download writes the remote time to
            // the local path.
            if (upload) toRemote.Add((RemotePath.Combine(_remoteCwd, rel), ltime));
            else toLocal.Add((Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar)), r.Time!.Value));
        }

        // Remote times are applied asynchronously through the client; local times are applied
        // synchronously.
        TimestampSync.Result result = upload
            ? await TimestampSync.ApplyRemoteAsync(cl, toRemote, null, ct)
            : TimestampSync.ApplyLocal(_localCwd, toLocal, ct);

        _res.Timestamped += result.Done;
        // Unsupported operations are added to the failure count together with real failures.
        _res.Failed += result.Failed + result.Unsupported;
        // At most 20 error messages are logged; the summary line still reports the totals.
        foreach (string e in result.Errors.Take(20))
            _log(LogLevel.Warn, L10n.T("Tarih eşitleme: ") + e);
        _log(LogLevel.Info, string.Format(L10n.T("sync {0} timestamps tamam: {1}"),
            upload ? "upload" : "download", result.Summary()));
    }

    /// <summary>Ayna silmesi belirsiz mi: geçersiz UTF-16 içeren yolun eşdeğeri kesin tayin edilemez, silinmez.</summary>
    private bool UncertainDelete(string rel)
    {
        // Checked just before a mirror delete. A path with an unpaired surrogate is logged and
        // kept.
        if (!MirrorPlan.HasInvalidUtf16(rel)) return false;
        _log(LogLevel.Warn,
            string.Format(L10n.T("Ayna silmesi atlandı: {0} geçersiz Unicode (eşsiz vekil) içeriyor; eşdeğeri belirlenemediği için silinmedi."), rel));
        return true;
    }

    /// <summary>Ayna silme güvenlik kapısı: aktarılamayan ya da taranamayan öğe varsa silme yapılmaz.</summary>
    private bool MirrorAllowed(int blocked)
    {
        // Zero blocked items allows the mirror. Otherwise the refusal is logged with the count and
        // counts as one failure in the result.
        if (blocked == 0) return true;
        _log(LogLevel.Warn,
            string.Format(L10n.T("Ayna silmesi UYGULANMADI: {0} dosya güvenlik/ad çakışması nedeniyle aktarılamadı. Eksik aktarımdan sonra silmek veri kaybına yol açar."), blocked));
        _res.Failed++;
        return false;
    }

    /// <summary>
    /// The cheap size/time check from LooksSame runs first, and a mismatch means different. Only in
    /// hash mode, after that check passes, are the contents compared. The first item of
    /// SameContentAsync's tuple is the verdict.
    /// </summary>
    private async Task<bool> SameAsync(IRemoteClient cl, string rel, (long Size, DateTime Time) l, (long Size, DateTime? Time) r, CancellationToken ct)
    {
        // Ölçüt 'compare-mode' ile seçilir (varsayılan: boyut ve zaman)
        if (!SyncCompare.LooksSame(_compare, l.Size, l.Time, r.Size, r.Time)) return false;
        if (_compare != CompareMode.Hash) return true;
        string localPath = Path.Combine(_localCwd, rel.Replace('/', Path.DirectorySeparatorChar));
        return (await SyncCompare.SameContentAsync(cl, RemotePath.Combine(_remoteCwd, rel), r.Size,
            localPath, ct, _log)).Item1;
    }

    /// <summary>Yerelde filtreye takılan yol ya da onun altındaki yol: karşı taraftaki karşılığı ayna
    /// silmesinden hariç tutulur.</summary>
    private bool UnderSkippedLocal(string rel) => _skippedLocalFiltered.Covers(rel);

    // ---------------------------------------------------- tarama & dosya işlemleri

    private void ScanLocal(string dir, string rel,
        Dictionary<string, (long Size, DateTime Time)> map, TransferFilter filter)
    {
        // Recurses into the tree, files first and then subfolders. Keys are relative and
        // '/'-joined, so b.txt in folder a becomes "a/b.txt". Times come from LastWriteTime, which
        // is local time.
        foreach (string file in Directory.EnumerateFiles(dir))
        {
            string leaf = Path.GetFileName(file);
            // Transfer filtresine takılan dosyalar tüm eşitleme yönlerinde yok sayılır (yüklenmez VE ayna
            // silme aktif olsa bile karşı taraftan silinmez)
            if (filter.Skip(new FileInfo(file)) || LocalStaging.IsTempName(leaf))
            {
                // Filtered and temp-named files are recorded so their remote counterparts escape
                // mirror deletion.
                _skippedLocalFiltered.Add((rel.Length == 0 ? "" : rel + "/") + leaf);
                continue;
            }
            if (LocalPathSafety.IsLink(new FileInfo(file)))
            {
                // Yerel bağlantı yok sayılır: aksi hâlde hedefin içeriği dosya gibi yüklenip başka yerdeki
                // bir veriyi sızdırırdı
                _skippedLocalLinks.Add((rel.Length == 0 ? "" : rel + "/") + leaf);
                continue;
            }
            FileInfo fi = new(file);
            // Only regular files that pass the filter and are not links end up in the map.
            map[(rel.Length == 0 ? "" : rel + "/") + leaf] = (fi.Length, fi.LastWriteTime);
        }
        foreach (string sub in Directory.EnumerateDirectories(dir))
        {
            string leaf = Path.GetFileName(sub);
            // A filtered folder is recorded once and not entered; Covers extends that entry to
            // everything beneath it.
            if (filter.SkipFolder(leaf) || LocalStaging.IsTempName(leaf))
            {
                _skippedLocalFiltered.Add((rel.Length == 0 ? "" : rel + "/") + leaf); // altındakilerde tek tek işaretlemeye gerek yok: Covers önek kuralı
                continue;
            }
            // Linked folders are recorded and never entered, so the scan never follows a link out
            // of the tree.
            if (LocalPathSafety.IsLink(new DirectoryInfo(sub)))
            { _skippedLocalLinks.Add((rel.Length == 0 ? "" : rel + "/") + leaf); continue; }
            ScanLocal(sub, (rel.Length == 0 ? "" : rel + "/") + leaf, map, filter);
        }
    }

    /// <summary>
    /// True for a path that is, or lies under, an entry recorded during the remote scan.
    /// </summary>
    private bool UnderSkippedPrefix(string rel) => _skippedPrefixes.Covers(rel);

    /// <summary>Tarama hatasını YUTMAZ: eksik tarama false döner ve eşitleme yapılmaz; aksi hâlde boş
    /// görünen dal ayna silmesine yol açardı.</summary>
    private async Task<bool> ScanRemote(IRemoteClient cl, string dir, string rel,
        Dictionary<string, (long Size, DateTime? Time)> map, TransferFilter filter, CancellationToken ct)
    {
        // Each entry is checked in turn for an unsafe name, an explicit link, the filter, depth,
        // and the link guard. Every skip records the child as a skipped prefix. Only entries that
        // pass all checks are recursed into or added to the map.
        IReadOnlyList<RemoteEntry> entries;
        try { entries = await cl.ListAsync(dir, ct); }
        catch { return false; } // dizin taranamadı → eksik tarama
        // Sets the flag for the whole sync. It is never cleared inside the scan, so one such
        // listing is enough.
        if (HiddenEntries.Unknown(entries)) _remoteHiddenUnknown = true; // -a reddedildi: gizli dosyaların varlığı bilinmiyor
        bool ok = true;
        foreach (RemoteEntry e in entries)
        {
            string child = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
            if (RemotePath.IsUnsafeName(e.Name))
            {
                _skippedPrefixes.Add(child);
                // Unsafe names count toward _unsafeRemote, which RunSync turns into blocked items
                // for download mirrors.
                _unsafeRemote++; // yerele indirilemez: ayna silmesini engeller
                _log(LogLevel.Warn, string.Format(L10n.T("Güvenlik: {0} atlandı ({1})"), child, L10n.T("yerel dosya adı olarak kullanılamaz")));
                continue;
            }
            if (RemoteScanOrder.ExplicitLink(e, child, out string linkNote))
            {
                // Açıkça link olarak listelenen öğe izlenmez
                _skippedPrefixes.Add(child);
                _guardSkipped++; _res.Blocked++;
                _log(LogLevel.Warn, linkNote);
                continue;
            }
            if (filter.Skip(e))
            {
                // Filtreye takılan uzak öğe: indirilmez ve ayna silmesi onu silmez
                _skippedPrefixes.Add(child);
                continue;
            }
            // A branch past the depth limit makes the scan return false, which aborts the sync.
            if (e.IsDirectory && RemotePath.TooDeep(e.FullPath))
            {
                _skippedPrefixes.Add(child);
                ok = false;                        // derinlik sınırına takılan dal: tarama eksik sayılır
                continue;
            }
            if (e.IsDirectory && _linkGuard != null)
            {
                LinkCheck linkCheck = await _linkGuard.CheckAsync(dir, e.FullPath, ct);
                if (!linkCheck.Safe)
                {
                    _skippedPrefixes.Add(child);
                    _guardSkipped++; _res.Blocked++;
                    _log(LogLevel.Warn, linkCheck.Describe(child));
                    continue;
                }
            }
            if (e.IsDirectory)
            { if (!await ScanRemote(cl, e.FullPath, child, map, filter, ct)) ok = false; }
            else map[child] = (e.Size, e.Modified);
        }
        return ok;
    }

    private async Task EnsureRemoteDir(IRemoteClient cl, string path, CancellationToken ct)
    {
        // The root and the empty path are never created. A path already in _madeDirs returns at
        // once.
        if (path is "/" or "" || !_madeDirs.Add(path)) return;
        // A create error is ignored here; if the directory truly cannot be made, the following
        // upload fails on its own.
        try { await cl.CreateDirectoryAsync(path, ct); } catch { /* zaten var / izin yok */ }
    }

    /// <summary>
    /// Every remote command calls this first. With no connection it aborts the script instead of
    /// failing the line.
    /// </summary>
    private IRemoteClient Need() => _client ?? throw new ScriptAbort(L10n.T("önce 'site \"Ad\"' ile bağlanmalısınız"));

    /// <summary>Betikle uzak silme: site için uzak çöp kutusu açıksa öğe silinmez, çöpe taşınır.</summary>
    private async Task RemoveRemoteAsync(string path, bool dir, string?[]? batch, CancellationToken ct)
    {
        // The trash check runs whenever a site is connected, even with recycling off. Deleting
        // inside the trash folder, or a folder containing it, aborts the script.
        IRemoteClient cl = Need();
        if (_site != null)
        {
            RecycleConfig rec = RecycleConfig.For(_site);
            // Çöp klasörü ya da onu içeren bir klasör betikle silinmez: engel betiği DURDURUR.
            if (RecycleBin.IsInTrash(rec.TrashRoot, path) || RecycleBin.ContainsTrash(rec.TrashRoot, path))
                throw new ScriptAbort(string.Format(L10n.T("Uzak çöp klasörü ({0}) betikle silinmez: {1}"), rec.TrashRoot, path));
            if (rec.Enabled)
            {
                // Toplu silmede tek yedek klasörü paylaşılır.
                RemoteRecycler recycler = RemoteRecycler.For(cl, _site, _log);
                string trash;
                // A batch slot already holding a folder is reused. An empty slot, or no batch at
                // all, begins a new trash batch.
                string? batchCurrent = batch?[0];
                if (batchCurrent != null) trash = batchCurrent;
                else
                {
                    try { trash = await recycler.BeginBatchAsync(ct); }
                    catch (RecycleException ex)
                    { throw new ScriptAbort(string.Format(L10n.T("Çöpe taşınamadı, SİLİNMEDİ: {0} ({1})"), path, SessionSecretMask.MaskAll(ex.Message))); }
                    if (batch != null) batch[0] = trash;       // yedek klasörü yarıda yenilenmez
                }
                RecycleOutcome outcome = await recycler.MoveAsync(trash, path, ct);
                // A failed move aborts the script, so the item is never deleted outright as a
                // fallback.
                if (!outcome.Moved)
                    throw new ScriptAbort(string.Format(L10n.T("Çöpe taşınamadı, SİLİNMEDİ: {0} ({1})"), path, outcome.Error));
                return;
            }
        }
        // Without a connected site or with recycling off, the item is deleted directly, as a
        // directory or a file depending on dir.
        if (dir) await cl.DeleteDirectoryAsync(path, ct);
        else await cl.DeleteFileAsync(path, ct);
    }

    private async Task ConnectTo(Site s, CancellationToken ct)
    {
        // A missing password is allowed only for key-auth sites, which then receive an empty
        // string.
        string? pw = ResolvePassword(s);
        if (pw == null && !s.UsesKeyAuth)
            throw new ScriptAbort(string.Format(L10n.T("'{0}' için parola/anahtar yok"), s.Name));
        IRemoteClient cl = RemoteClientFactory.Create(s, pw ?? "");
        // Only Warn and Error messages from the client are forwarded, and they pass through the
        // masked _log.
        cl.Log += (lvl, msg) => { if (lvl is LogLevel.Warn or LogLevel.Error) _log(lvl, msg); };
        await cl.ConnectAsync(ct);
        // _client and _site are set only after ConnectAsync succeeds. A failed connect leaves the
        // runner disconnected.
        _client = cl;
        _site = s;
        // The site's RemotePath, normalized, wins; without one, the server's working directory is
        // used.
        _remoteCwd = string.IsNullOrWhiteSpace(s.RemotePath)
            ? await cl.GetWorkingDirectoryAsync(ct)
            : RemotePath.Normalize(s.RemotePath);
        // A LocalPath that exists becomes the local directory and is attributed to the site. A
        // missing one keeps the current _localCwd but leaves it unattributed, so sync refuses to
        // run.
        if (!string.IsNullOrWhiteSpace(s.LocalPath))
        {
            if (Directory.Exists(s.LocalPath)) { _localCwd = s.LocalPath; _localFor = s; }   // sitenin kendi yerel klasörü — bilerek verildiği için atfedilir
            // Klasör yoksa ne var olmayan yol tutulur ne de devralınan 'lcd' bu siteye atfedilir
            else { _localFor = null; _log(LogLevel.Warn, string.Format(L10n.T("'{0}' yerel klasörü bulunamadı ({1}); sürücü takılı mı? Bu sitede eşitleme 'lcd' verilmeden yapılmaz."), s.Name, s.LocalPath)); }
        }
        else _localFor = _lcdPending ? s : null; // yalnızca 'lcd' ZATEN verilmişse O siteye atfedilir
        _lcdPending = false; // açık 'lcd' henüz bağlı site olmadığı için bekliyordu: tüketildi
        // These variables are overwritten on every connect and keep their last values after a
        // disconnect.
        _vars["site"] = s.Name;
        _vars["sitehost"] = s.Host;
        _log(LogLevel.Info, string.Format(L10n.T("Bağlandı: {0} → {1}"), s.Name, _remoteCwd));
    }

    private async Task CloseClient()
    {
        // Disconnect and dispose errors are swallowed, and the fields are cleared regardless.
        // _localFor and _localCwd stay as they were.
        if (_client == null) return;
        try { await _client.DisconnectAsync(); } catch { }
        try { await _client.DisposeAsync(); } catch { }
        _client = null;
        _site = null;
    }

    /// <summary>Sitenin saklı parolası çözülür; anonim girişte ayarlardaki anonim e-posta verilir.</summary>
    private static string? ResolvePassword(Site s)
    {
        // Anonymous sites get the configured anonymous e-mail. Other sites have their stored
        // password unprotected, and an empty result is returned as null.
        if (s.Login == LoginMethod.Anonymous)
            return App.Settings.AnonymousEmail;
        string p = Secrets.Unprotect(s.PasswordProtected);
        return string.IsNullOrEmpty(p) ? null : p;
    }

    private IEnumerable<Site> MatchSites(string mask)
    {
        // The mask is matched against every site in the store, and the matches are sorted by name,
        // case-insensitively.
        Regex rx = MaskToRegex(mask);
        return _sites.Root.AllSites().Where(s => rx.IsMatch(s.Name)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// * becomes .*, ? becomes a single character, and everything else is literal; the whole name
    /// must match, ignoring case. For example, "prod*" matches "Prod-1" but not "old-prod".
    /// </summary>
    private static Regex MaskToRegex(string mask) =>
        new("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250)); // maske regex olarak derleniyor: ReDoS'a karşı zaman aşımı

    /// <summary>
    /// A leading '/' marks an absolute path. Any other path is joined to _remoteCwd, and both forms
    /// are normalized.
    /// </summary>
    private string ResolveRemote(string p) =>
        p.StartsWith('/') ? RemotePath.Normalize(p) : RemotePath.Normalize(RemotePath.Combine(_remoteCwd, p));

    /// <summary>
    /// Relative local paths are joined to _localCwd and made absolute, unlike lcd, which resolves
    /// against the process's current directory.
    /// </summary>
    private string ResolveLocal(string p) =>
        Path.IsPathRooted(p) ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(_localCwd, p));

    /// <summary>
    /// Used only for the implicit get target, so an unsafe remote leaf still produces a file inside
    /// _localCwd under a fixed name.
    /// </summary>
    private static string SafeLeaf(string name) => LocalPathSafety.IsUnsafeName(name) ? "dosya" : name;

    /// <summary>İndirme hedefi 'lcd' ağacında mı: değilse betik durdurulur.</summary>
    private void GuardLocalTarget(string full)
    {
        // A null return from ValidateDownload means rejection. The script aborts with the reason
        // and the path.
        if (LocalPathSafety.ValidateDownload(_localCwd, full, out string? why) is null)
            throw new ScriptAbort(string.Format(L10n.T("güvenlik: {0} ({1})"), why, full));
    }

    private static void EnsureLocalDir(string filePath)
    {
        // Directory.CreateDirectory does nothing when the folder exists. A path with no directory
        // part creates nothing.
        string? dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    // ---------------------------------------------------- değişken yerine koyma

    private string Expand(string s)
    {
        // Strings with no '$' are returned untouched without running the regex.
        if (string.IsNullOrEmpty(s) || s.IndexOf('$') < 0) return s;
        // Both $name and ${name} forms are accepted, with word characters only. Built-in names
        // take precedence over set variables, and unknown names stay literal. For example, with
        // site Alpha, "bak-$site-${tarih}" becomes "bak-Alpha-" plus today's date as yyyy-MM-dd.
        // The result is not expanded again.
        return Regex.Replace(s, @"\$\{(\w+)\}|\$(\w+)", m =>
        {
            string key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            return key.ToLowerInvariant() switch
            {
                "tarih" => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                "saat" => DateTime.Now.ToString("HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture),
                "uzakyol" => _remoteCwd,
                "yerelyol" => _localCwd,
                _ => _vars.TryGetValue(key, out string? v) ? v : m.Value
            };
        }, RegexOptions.None, TimeSpan.FromMilliseconds(250)); // betik dosyasından gelen $değişken yerleştirme
    }

    /// <summary>
    /// Signals a script-level stop. The exception filters in ExecBlock pass it through, so it skips
    /// line-failure counting and is caught only in RunAsync.
    /// </summary>
    private sealed class ScriptAbort : Exception
    {
        public ScriptAbort(string m) : base(m) { }
    }
}
