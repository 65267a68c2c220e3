/*
 * Checks whether local files reached an FTP/SFTP site with the same size, and optionally the same
 * content, and records one state per file inside a per-site result. VerifySiteAsync checks a given
 * list of local→remote pairs. VerifyTreeAsync walks a local folder, lists each remote directory
 * only once, and can also scan the remote tree for files that exist only there. Both methods use a
 * single connection, send every file through CompareOneAsync, and dispose the client in a finally
 * block. Fixable and Report then read the finished SiteResult lists.
 */
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Dağıtım doğrulaması — yerel dosyalar FTP/SFTP sitelerine doğru çıkarıldı mı?
/// <para>Her dosya için önce boyut karşılaştırılır; "Sağlama" seçiliyse boyut tutunca içerik de
/// karşılaştırılır. İstenirse uzak ağaç salt liste olarak taranır ve fazladan dosyalar raporlanır
/// (ekleme/silme yok).</para>
/// </summary>
public static class FleetVerify
{
    /// <summary>
    /// NoSource and Undecided are counted together as "belirsiz" in Summary, and Extra marks a file
    /// that exists only on the remote side.
    /// </summary>
    public enum FileState { Same, Missing, Different, NoSource, Undecided, Extra }

    public sealed class FileResult
    {
        public required string LocalPath { get; init; }
        public required string RemotePath { get; init; }
        public FileState State { get; set; }
        public string Note { get; set; } = "";
    }

    public sealed class SiteResult
    {
        public required string SiteName { get; init; }
        public string? Error { get; set; }   // bağlantı hatası (tüm sonuç geçersiz sayılır)
        public List<FileResult> Files { get; } = [];
        public int Ok => Files.Count(f => f.State == FileState.Same);
        /// <summary>
        /// Bad counts every state other than Same, including Extra and Undecided, so a single extra
        /// file or an incomplete-scan warning row makes AllOk false.
        /// </summary>
        public int Bad => Files.Count(f => f.State != FileState.Same);
        /// <summary>
        /// An empty file list is not counted as success, so a site with nothing to check never
        /// reports as fully OK.
        /// </summary>
        public bool AllOk => Error == null && Files.Count > 0 && Bad == 0;
        public string Summary
        {
            get
            {
                if (Error != null) return L10n.T("BAĞLANAMADI: ") + Error;
                if (Files.Count == 0) return L10n.T("doğrulanacak dosya yok");
                // Extra and warning rows are part of Files.Count, so they raise the denominator.
                // For example, 7 Same, 2 Missing and 1 Extra gives "7/10 tamam — 2 EKSİK, 1
                // fazladan".
                if (Bad == 0) return $"{Ok}/{Files.Count} tamam";
                int miss = Files.Count(f => f.State == FileState.Missing);
                int diff = Files.Count(f => f.State == FileState.Different);
                int und = Files.Count(f => f.State is FileState.NoSource or FileState.Undecided);
                int extra = Files.Count(f => f.State == FileState.Extra);
                var parts = new List<string>();
                if (miss > 0) parts.Add(string.Format(L10n.T("{0} EKSİK"), miss));
                if (diff > 0) parts.Add(string.Format(L10n.T("{0} FARKLI"), diff));
                if (extra > 0) parts.Add(string.Format(L10n.T("{0} fazladan"), extra));
                if (und > 0) parts.Add(string.Format(L10n.T("{0} belirsiz"), und));
                return $"{Ok}/{Files.Count} tamam — " + string.Join(", ", parts);
            }
        }
    }

    /// <summary>Tek site: (yerel yol → uzak yol) eşleri tek bağlantıda denetlenir.</summary>
    public static async Task<SiteResult> VerifySiteAsync(Models.Site site, string password,
        IReadOnlyList<(string Local, string Remote)> pairs, CompareMode mode, CancellationToken ct,
        Action<LogLevel, string>? log = null)
    {
        var res = new SiteResult { SiteName = site.Name };
        var client = RemoteClientFactory.Create(site, password);
        try
        {
            // Cancellation is not caught here and propagates to the caller. Any other connection
            // failure is masked and stored in Error, and the method returns with Files empty; the
            // finally block still disposes the client.
            try { await client.ConnectAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { res.Error = SessionSecretMask.MaskAll(ex.Message); return res; }

            foreach (var (local, remote) in pairs)
            {
                // If cancellation happens partway through, the exception discards every result
                // gathered so far, and no partial SiteResult is returned.
                ct.ThrowIfCancellationRequested();
                res.Files.Add(await CompareOneAsync(client, local, remote, mode, ct, log));
            }
            // Disconnect errors are ignored because every comparison has already been recorded.
            try { await client.DisconnectAsync(); } catch { }
        }
        finally { await client.DisposeAsync(); }
        return res;
    }

    /// <summary>Yerel kökteki tüm dosyaları uzak kökle karşılaştırır; uzak dizin listeleri dizin başına
    /// bir kez alınıp tutulur, böylece her dosya için ayrı komut gönderilmez.</summary>
    public static async Task<SiteResult> VerifyTreeAsync(Models.Site site, string password,
        string localRoot, string remoteRoot, CompareMode mode, bool reportExtras, TransferFilter? filter,
        CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        var res = new SiteResult { SiteName = site.Name };
        // A missing local root is reported before any connection is made.
        if (!Directory.Exists(localRoot))
        { res.Error = L10n.T("yerel klasör yok: ") + localRoot; return res; }

        string rootFull = Path.GetFullPath(localRoot).TrimEnd(Path.DirectorySeparatorChar);
        var locals = await Task.Run(() =>
        {
            // Keys ignore case, so two local paths that differ only in case collapse into one
            // entry, and the later one wins.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.EnumerateFiles(rootFull, "*", SearchOption.AllDirectories))
            {
                // Aktarım filtresiyle hariç tutulan dosyalar denetlenmez (uzakta yoksa "eksik" sayılmasın).
                if (filter != null && filter.Skip(new FileInfo(f))) continue;
                // Backslashes become '/' so the key can be combined with remoteBase and matched
                // against the relative paths returned by RemoteRelativeFilesAsync.
                var rel = Path.GetRelativePath(rootFull, f).Replace('\\', '/');
                m[rel] = f;     // göreceli yol → tam yol
            }
            return m;
        }, ct);

        var client = RemoteClientFactory.Create(site, password);
        try
        {
            try { await client.ConnectAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { res.Error = SessionSecretMask.MaskAll(ex.Message); return res; }

            // remoteBase is used both to build each remote path and as the root whose prefix
            // RemoteRelativeFilesAsync strips off.
            string remoteBase = RemotePath.Normalize(remoteRoot);
            // Dosyalar göreceli yola göre sırayla işlenir; aynı dizindeki dosyalar tek listelemeyi paylaşır.
            var byDir = new Dictionary<string, Dictionary<string, RemoteEntry>>(StringComparer.Ordinal);
            foreach (var (rel, local) in locals.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                string remote = RemotePath.Combine(remoteBase, rel);
                string dir = RemotePath.Parent(remote);
                // byDir caches one listing per remote parent directory. A failed listing is stored
                // as null, so that directory is not listed again, and its files fall back to
                // per-file existence and size queries.
                if (!byDir.TryGetValue(dir, out var map))
                {
                    try
                    {
                        map = new Dictionary<string, RemoteEntry>(StringComparer.Ordinal);
                        foreach (var e in await client.ListAsync(dir, ct))
                        {
                            // Klasör girdileri atlanır; yalnız dosya boyutları gerekir.
                            if (e.IsDirectory) continue;
                            // Listing names are matched by exact case, unlike the case-insensitive
                            // local keys.
                            map[e.Name] = e;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { map = null; }    // dizin yok/okunmuyor → dosya tek tek sorulur
                    byDir[dir] = map;
                }
                res.Files.Add(await CompareOneAsync(client, local, remote, mode, ct, log, map));
            }

            if (reportExtras)   // uzakta olup yerelde olmayan dosyalar
            {
                try
                {
                    var (found, complete) = await RemoteRelativeFilesAsync(client, remoteBase, ct);
                    // An incomplete scan adds a warning row marked Undecided. This row counts
                    // toward Bad and makes the site not OK, even if no extra files are found.
                    if (!complete)
                        // Yarım taranan ağaçta fazladan dosya raporu eksik olabilir — uyarı satırı
                        res.Files.Add(new FileResult { LocalPath = "", RemotePath = remoteBase, State = FileState.Undecided,
                            Note = L10n.T("uzak ağaç tam taranamadı — fazladan dosya raporu eksik olabilir") });
                    foreach (var r in found)
                        if (!locals.ContainsKey(r))
                        {
                            // Filtreyle hariç tutulan dosyalar gönderilmediği için fazladan sayılmaz.
                            if (filter != null && filter.SkipFile(RemotePath.Name(r), -1, null)) continue;
                            res.Files.Add(new FileResult { LocalPath = "", RemotePath = RemotePath.Combine(remoteBase, r), State = FileState.Extra,
                                Note = L10n.T("uzakta fazladan (yerelde yok)") });
                        }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0}: fazladan dosya taraması yapılamadı — {1}"), site.Name, ex.Message)); }
            }

            try { await client.DisconnectAsync(); } catch { }
        }
        finally { await client.DisposeAsync(); }
        return res;
    }

    /// <summary>Uzak ağacı gezip köke göre göreceli dosya yollarını toplar; 5000 dizinden sonra durur.</summary>
    private static async Task<(List<string> Found, bool Complete)> RemoteRelativeFilesAsync(
        IRemoteClient client, string root, CancellationToken ct)
    {
        var found = new List<string>();
        bool complete = true;
        // The tree is walked depth-first with an explicit stack, starting at root.
        var stack = new Stack<string>(); stack.Push(root);
        int scanned = 0;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            IReadOnlyList<RemoteEntry> entries;
            try { entries = await client.ListAsync(dir, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { complete = false; continue; }   // dizin okunamadı → ağaç eksik, raporlamada belirt
            foreach (var e in entries)
            {
                // Links and unsafe names are skipped, so linked directories are never followed.
                if (RemotePath.IsUnsafeName(e.Name) || e.IsLink) continue;
                if (e.IsDirectory) stack.Push(e.FullPath);
                else found.Add(e.FullPath.StartsWith(root, StringComparison.Ordinal)
                    ? e.FullPath[root.Length..].TrimStart('/') : e.Name);
            }
            // Only successfully listed directories are counted. The walk stops after more than
            // 5000 of them, and only if directories are still pending; only in that case is the
            // result marked incomplete.
            if (++scanned > 5000 && stack.Count > 0) { complete = false; break; }
        }
        return (found, complete);
    }

    /// <summary>Tek dosya: boyut + (istenirse) sağlama.</summary>
    private static async Task<FileResult> CompareOneAsync(IRemoteClient client, string local, string remote,
        CompareMode mode, CancellationToken ct, Action<LogLevel, string>? log,
        Dictionary<string, RemoteEntry>? listing = null)
    {
        var fr = new FileResult { LocalPath = local, RemotePath = remote };
        try
        {
            // The local file is checked first, so a missing source is never reported as a remote
            // problem.
            if (!File.Exists(local)) { fr.State = FileState.NoSource; fr.Note = L10n.T("yerel dosya yok"); return fr; }
            var info = new FileInfo(local);
            long rsize;
            // Toplu listede boyut varsa ayrı komut gönderilmez
            if (listing != null && listing.TryGetValue(RemotePath.Name(remote), out var hit) && hit.Size >= 0)
                rsize = hit.Size;
            else
            {
                if (!await client.FileExistsAsync(remote, ct))
                { fr.State = FileState.Missing; fr.Note = L10n.T("uzakta yok"); return fr; }
                rsize = await client.GetFileSizeAsync(remote, ct);
            }
            // A size mismatch decides Different straight away, and no hash is requested.
            if (rsize != info.Length)
            { fr.State = FileState.Different; fr.Note = string.Format(L10n.T("boyut {0} ≠ {1}"), Format.Size(rsize), Format.Size(info.Length)); return fr; }
            // Content is compared only in Hash mode and only after the sizes have already matched.
            if (mode == CompareMode.Hash)
            {
                var (same, uncertain) = await SyncCompare.SameContentAsync(client, remote, rsize, local, ct, log);
                if (uncertain) { fr.State = FileState.Undecided; fr.Note = L10n.T("sağlama alınamadı"); return fr; }
                if (!same) { fr.State = FileState.Different; fr.Note = L10n.T("içerik farklı"); return fr; }   // boyut aynı ama içerik değişmiş
            }
            fr.State = FileState.Same;                                       // boyut uyuyor (+ sağlama geçti)
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { fr.State = FileState.Undecided; fr.Note = SessionSecretMask.MaskAll(ex.Message); }
        return fr;
    }

    /// <summary>Düzeltilebilir farklar: bağlanılan sitelerdeki eksik ya da farklı dosyalar.</summary>
    public static List<(string Site, FileResult File)> Fixable(IEnumerable<SiteResult> results)
    {
        var list = new List<(string, FileResult)>();
        foreach (var r in results)
            if (r.Error == null) foreach (var f in r.Files)
                    if (f.State is FileState.Missing or FileState.Different) list.Add((r.SiteName, f));
        return list;
    }

    public static string Report(IEnumerable<SiteResult> results, CompareMode mode)
    {
        // The input is materialized once because it is enumerated several times below.
        var all = results.ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Format(L10n.T("obnoTra dağıtım doğrulaması — {0:g}"), DateTime.Now));
        sb.AppendLine(string.Format(L10n.T("Ölçüt: {0}"), SyncCompare.Label(mode)));
        sb.AppendLine($"Site: {all.Count} · tamam: {all.Count(r => r.AllOk)} · sorunlu: {all.Count(r => !r.AllOk)}");
        sb.AppendLine(new string('-', 60));
        // Since false sorts before true, sites with problems are listed first, then sites are
        // sorted by name.
        foreach (var r in all.OrderBy(r => r.AllOk).ThenBy(r => r.SiteName, StringComparer.CurrentCultureIgnoreCase))
        {
            sb.AppendLine($"{r.SiteName}: {r.Summary}");
            // Every non-Same row is listed, including extras and the incomplete-scan warning,
            // which shows the remote base path.
            foreach (var f in r.Files.Where(f => f.State != FileState.Same))
                sb.AppendLine($"    {f.RemotePath} — {f.Note}");
        }
        return sb.ToString();
    }
}
