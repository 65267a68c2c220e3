/*
 * Implements three command-line queue commands that move transfer jobs between the desktop app's
 * JSON queue file, a portable exchange file and live connections. Export reads the app's queue,
 * turns each valid record into an exchange job and writes them atomically. Import parses an
 * exchange file, checks site ids and local paths, and appends new, deduplicated records to the
 * app's queue file, sealing uploads, without running anything. Run maps each job's site to a URL,
 * opens at most one connection per distinct URL and executes jobs through RunJobAsync under one
 * overwrite rule. ResolveLocal is the shared gate for local paths in import and run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Importers;
using static ObnoTra.App;

namespace ObnoTra.Cli;

public static partial class Cli
{
    // -- Kuyruk alışverişi --------------------------------------------------
    //  queue-export DOSYA [--from GUI_DOSYASI] [--yes]   çalışan uygulamanın kuyruk dosyasını dışa aktarır
    //  queue-import DOSYA [--to GUI_DOSYASI] [--local-root DİZİN]
    //        DOSYAdaki işleri uygulamanın kuyruk dosyasına EKLER (--local-root: yerel yollar
    //        buna göre çözülür ve doğrulanır). İşler çalıştırılmaz.
    //  queue-run DOSYA [--url ADRES|--map ANAHTAR=ADRES…] [--overwrite skip|replace|newer|rename] [--local-root DİZİN] [--dry-run]
    //        DOSYAdaki işleri BU UÇTA çalıştırır. --dry-run bağlanmadan yalnız ne yapılacağını listeler.

    private static int QueueExport(Args a)
    {
        // Argument 2 is the output file; the queue to read comes from --from, otherwise from
        // whatever default QueueFile picks.
        var outPath = a.Need(2, "DOSYA");
        var from = QueueFile(a, "--from");
        // Refuse to overwrite an existing output unless --yes is given; this check runs before the
        // source queue is even read.
        if (File.Exists(outPath) && !a.Flag("--yes"))
            throw new UsageException(L10n.T("Çıktı dosyası zaten var; üzerine yazmak için --yes ekleyin:") + " " + outPath);

        JsonNode? root;
        // IOExceptions from reading pass through unchanged, while parse errors such as malformed
        // JSON are rewrapped as IOException so callers see one error type with a localized prefix.
        try
        {
            root = JsonNode.Parse(ReadCapped(from));
        }
        catch (IOException) { throw; }
        catch (Exception ex) { throw new IOException(L10n.T("Kuyruk dosyası okunamadı: ") + ex.Message); }

        // The root must be an object, and 'Items' is matched case-insensitively, so "items" or
        // "ITEMS" also work.
        if (root is not JsonObject rootObj ||
            rootObj.FirstOrDefault(p => string.Equals(p.Key, "Items", StringComparison.OrdinalIgnoreCase)).Value is not JsonArray items)
            throw new IOException(L10n.T("Kuyruk dosyasında 'Items' listesi yok: ") + from);

        var jobs = new List<QueueExchange.Job>();
        int skipped = 0;
        foreach (var node in items)
        {
            if (node is not JsonObject o) { skipped++; continue; }
            // Direction may be stored as a number or as an enum name; Json returns both as text,
            // so 1 or "Upload" means upload and 0 or "Download" means download. Any other value
            // leaves dir empty and the record is skipped below.
            var dirText = Json(o, "Direction");
            var dir = dirText is "1" or "Upload" ? "upload"
                    : (dirText is "0" or "Download" ? "download" : "");
            // A missing or non-numeric Size leaves 0, and Math.Max clamps negative sizes to 0.
            long.TryParse(Json(o, "Size"), out long size);
            var j = new QueueExchange.Job
            {
                SiteId = Json(o, "SiteId"), SiteName = Json(o, "SiteName"),
                Direction = dir, Local = Json(o, "LocalPath") ?? "", Remote = Json(o, "RemotePath") ?? "",
                Size = Math.Max(0L, size)
            };
            // A record is dropped when its direction is unknown or when either QueueExchange check
            // returns a message; only jobs passing all three tests are exported.
            if (dir.Length == 0 || QueueExchange.CheckRemote(j.Remote) != null || QueueExchange.CheckLocal(j.Local) != null) { skipped++; continue; }
            jobs.Add(j);
        }
        // Jobs are written with the "ask" overwrite rule; the write goes through WriteAtomic even
        // when no job survived, producing an empty export.
        WriteAtomic(outPath, QueueExchange.Serialize(jobs, "ask"));
        Out(string.Format(L10n.T("{0} iş dışa aktarıldı: {1}"), jobs.Count, outPath) + (skipped > 0 ? " " + string.Format(L10n.T("({0} geçersiz kayıt atlandı)"), skipped) : ""));
        if (skipped > 0) Log(LogLevel.Warn, string.Format(L10n.T("{0} geçersiz kayıt atlandı."), skipped));
        // Exit code 3 signals a partial export in which some records were skipped; 0 means every
        // record was exported.
        return skipped > 0 ? 3 : 0;
    }

    // --local-root verilirse yerel yol ona göre çözülür ve doğrulanır; verilmezse yalnız
    // kesin ve güvenli (ağ paylaşımı, aygıt yolu ya da veri akışı olmayan) yerel yollar kabul edilir.
    /// <summary>A queue record's property, case-insensitive; numbers and strings come back as text.</summary>
    private static string? Json(JsonObject o, string key) =>
        o.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    /// <summary>The address for a job's site: the --map whose key is its id or name, else --url.</summary>
    private static string? UrlFor(QueueExchange.Job j, List<(string Key, string Url)> maps, string? defaultUrl) =>
        maps.FirstOrDefault(m => string.Equals(m.Key, j.SiteId, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(m.Key, j.SiteName, StringComparison.OrdinalIgnoreCase)).Url ?? defaultUrl;

    /// <summary>
    /// The out parameter why carries the rejection reason and is empty on success; the return value
    /// is null exactly when the path is rejected.
    /// </summary>
    internal static string? ResolveLocal(string local, string? root, out string why)
    {
        why = "";
        if (root is not null)
        {
            // With a root, the root chain is validated first, and its result r is used as the base
            // for both combining and the final Validate call.
            var r = LocalPathSafety.ValidateRootChain(root, out why);
            if (r is null) return null;
            // An absolute local path is kept as is and must still pass Validate against r; a
            // relative one is joined to r, so "a/b.txt" under root C:\data becomes C:\data\a\b.txt
            // before checking.
            var src = Path.IsPathRooted(local) ? local : Path.Combine(r, local);
            return LocalPathSafety.Validate(r, src, out why);
        }
        // Without --local-root a relative path has no base to resolve against, so it is rejected
        // rather than resolved against the current directory.
        if (!Path.IsPathRooted(local)) { why = L10n.T("yerel yol göreli; --local-root DİZİN verin"); return null; }
        string full;
        try { full = Path.GetFullPath(local); }
        catch (Exception ex) { why = ex.Message; return null; }
        // GetFullPath normalizes the path before LocalPathOk inspects it, so segments like ".."
        // are resolved first.
        if (!ImportText.LocalPathOk(full, 32000, false, true)) { why = L10n.T("yerel yol güvenli değil (ağ paylaşımı/UNC, aygıt ya da ad alanı yolu, alternatif veri akışı)"); return null; }
        return full;
    }

    private static int QueueImport(Args a)
    {
        var outPath = a.Need(2, "DOSYA");
        var to = QueueFile(a, "--to");
        var localRoot = a.Opt("--local-root");

        // Despite its name, outPath here is the exchange file being read; the destination is the
        // app queue file named by --to.
        var imported = QueueExchange.Parse(ReadCapped(outPath));

        foreach (var p in imported.Problems) Log(LogLevel.Warn, p);

        var accepted = new List<(QueueExchange.Job Job, string? LocalRoot)>();
        // Parse problems count as skipped records, so any problem alone makes the command return
        // 3.
        int skipped = imported.Problems.Count;
        // The root is normalized once, without a trailing separator, and reused as the LocalRoot
        // of every accepted download.
        string? rootFull = localRoot is not null ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(localRoot)) : null;
        foreach (var j in imported.Jobs)
        {
            // The command line cannot resolve a site name, so only jobs with a parseable,
            // non-empty GUID site id are accepted.
            if (string.IsNullOrEmpty(j.SiteId) || !Guid.TryParse(j.SiteId, out var gid) || gid == Guid.Empty)
            {
                skipped++;
                Log(LogLevel.Warn, string.Format(L10n.T("{0}: işte site kimliği yok (yalnız ad: '{1}'); komut satırı adı siteye çözemez. Masaüstünde Kuyruk → Kuyruğu içe aktar kullanın (benzersiz adla eşlenir)."), Clean(j.Remote), Clean(j.SiteName ?? "")));
                continue;
            }
            // The job's Local is replaced by the resolved full path so the queue stores absolute
            // paths and the dedup key below uses them.
            var local = ResolveLocal(j.Local, localRoot, out var why);
            if (local is null) { skipped++; Log(LogLevel.Warn, string.Format(L10n.T("{0}: {1}"), Clean(j.Remote), why)); continue; }
            j.Local = local;
            // Uploads store no LocalRoot; downloads use --local-root when given, else the
            // directory of their own local file.
            accepted.Add((j, j.Direction == "upload" ? null : rootFull ?? Path.GetDirectoryName(local)));
        }
        // With nothing to add, the queue file is left untouched and exit code 2 is returned.
        if (accepted.Count == 0) { Log(LogLevel.Error, L10n.T("İçe aktarılacak geçerli iş yok.")); return 2; }

        JsonObject rootObj;
        try
        {
            // A missing queue file starts a fresh object; an existing file that is not a JSON
            // object is an error rather than being overwritten.
            rootObj = File.Exists(to) ? JsonNode.Parse(ReadCapped(to)) as JsonObject ?? throw new IOException("kuyruk dosyası nesne değil") : new JsonObject();
        }
        catch (IOException) { throw; }
        catch (Exception ex) { throw new IOException(L10n.T("Var olan kuyruk dosyası okunamadı (bozuk olabilir; yedekleyin): ") + ex.Message); }
        // The Items array is found case-insensitively; when absent, a new array is created under
        // the exact key "Items".
        var queueItems = rootObj.FirstOrDefault(p => string.Equals(p.Key, "Items", StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
        if (queueItems is null)
        {
            queueItems = new JsonArray();
            rootObj["Items"] = queueItems;
        }
        // An existing Version is preserved; SavedAt is always refreshed in local time with the
        // sortable "s" format.
        if (rootObj["Version"] is null) rootObj["Version"] = "1";
        rootObj["SavedAt"] = DateTime.Now.ToString("s");
        // Keys of records already in the queue seed the duplicate set; Direction is read with
        // int.TryParse here, so a textual direction such as "Upload" is keyed as 0.
        var seen = new HashSet<string>(queueItems.OfType<JsonObject>().Select(o =>
        {
            int.TryParse(Json(o, "Direction"), out int d);
            return QueueKey(Json(o, "SiteId"), Json(o, "SiteName"), d, Json(o, "LocalPath") ?? "", Json(o, "RemotePath") ?? "");
        }), StringComparer.Ordinal);
        // The exchange file's overwrite rule passes through RestrictiveOverride; a null result is
        // stored as a null RuleOverride.
        var rule = QueueExchange.RestrictiveOverride(imported.Rules.Overwrite);
        int added = 0, dup = 0;
        foreach (var (job, lroot) in accepted)
        {
            int d = job.Direction == "upload" ? 1 : 0;
            var siteId = job.SiteId!;
            // seen.Add returns false for a key already present, from the existing queue or earlier
            // in this import, and such jobs count as duplicates.
            if (!seen.Add(QueueKey(siteId, job.SiteName ?? "", d, job.Local, job.Remote))) { dup++; continue; }
            bool isUpload = d == 1;
            // Yükleme işleri kuyruk dosyasına bağlı bir mühürle eklenir; indirmeler mühürsüz kalır.
            bool rejectLinks = isUpload;
            string? seal = isUpload
                ? QueueSeal.Compute(to, Guid.Parse(siteId), d, job.Local, lroot!, true, job.Remote, null!)
                : null;
            if (isUpload && seal is null)
            {
                // Kuyruk anahtarı bu kullanıcıda açılamıyor ya da oluşturulamıyor: mühürsüz yükleme işi eklenmez.
                skipped++;
                // The key is taken back out of seen so the unsealed job is not treated as present;
                // a later identical entry is tried again and counted on its own merits.
                seen.Remove(QueueKey(siteId, job.SiteName ?? "", d, job.Local, job.Remote));
                Log(LogLevel.Warn, string.Format(L10n.T("{0}: kuyruk anahtarı ({1}) bu kullanıcıda açılamıyor ya da oluşturulamıyor; yükleme işi mühürlenemedi, eklenmedi"), Clean(job.Remote), QueueSeal.KeyFileFor(to)));
                continue;
            }
            queueItems.Add(new JsonObject
            {
                ["SiteId"] = siteId, ["SiteName"] = job.SiteName ?? "", ["Direction"] = d,
                ["LocalPath"] = job.Local, ["RemotePath"] = job.Remote,
                ["Size"] = job.Size, ["Modified"] = null, ["LocalRoot"] = lroot, ["Transferred"] = 0,
                ["TargetLength"] = null, ["TargetWriteUtc"] = null, ["UnrestoredSinceUtc"] = null,
                ["RuleOverride"] = rule is null ? null : (int)rule,
                ["RejectLinksInPath"] = rejectLinks,
                ["Seal"] = seal
            });
            added++;
        }
        // The whole queue object, including existing records, is rewritten atomically even when
        // every job was a duplicate.
        WriteAtomic(to, rootObj.ToJsonString());
        Out(string.Format(L10n.T("{0} iş kuyruk dosyasına eklendi ({1} zaten vardı, {2} geçersiz atlandı): {3}"), added, dup, skipped, to));
        Log(LogLevel.Info, L10n.T("İşler ÇALIŞTIRILMADI: masaüstü uygulaması kuyruk dosyasını açılışta sorarak geri yükler (durdurulmuş gelir); komut satırında çalıştırmak için 'queue run'."));
        // Exit code 3 reports skipped or problem records; duplicates alone still give 0.
        return skipped > 0 ? 3 : 0;
    }

    private static async Task<int> QueueRunAsync(Args a, CancellationToken ct)
    {
        var dosya = a.Need(2, "DOSYA");
        bool dry = a.Flag("--dry-run");
        var localRoot = a.Opt("--local-root");
        var overwrite = a.Opt("--overwrite")?.ToLowerInvariant();
        // The flag is lower-cased first, so "--overwrite Replace" is accepted; null means no flag
        // was given.
        if (overwrite is not (null or "skip" or "replace" or "newer" or "rename"))
            throw new UsageException(L10n.T("--overwrite skip, replace, newer ya da rename olmalı:") + " " + Clean(overwrite));
        var maps = new List<(string Key, string Url)>();
        foreach (var m in a.All("--map"))
        {
            var eq = m.IndexOf('=');
            if (eq <= 0 || eq == m.Length - 1) throw new UsageException(L10n.T("--map ANAHTAR=ADRES biçiminde olmalı (anahtar: site kimliği ya da adı):") + " " + Redact(m));
            maps.Add((m[..eq].Trim(), m[(eq + 1)..].Trim()));
        }
        var defaultUrl = a.Opt("--url");

        var imp = QueueExchange.Parse(ReadCapped(dosya));
        foreach (var p in imp.Problems) Log(LogLevel.Warn, p);
        if (imp.Jobs.Count == 0) { Log(LogLevel.Error, L10n.T("Çalıştırılacak geçerli iş yok.")); return 2; }

        // The file's rule is honored only when it is "skip" or "rename"; any other value falls
        // back to "skip" unless --overwrite overrides it.
        string rule = overwrite ?? (imp.Rules.Overwrite is "skip" or "rename" ? imp.Rules.Overwrite : "skip");
        if (overwrite is null && imp.Rules.Overwrite is not ("skip" or "rename"))
            Log(LogLevel.Warn, string.Format(L10n.T("Dosyadaki üzerine yazma kuralı '{0}' komut satırında kendiliğinden uygulanmaz; 'skip' kullanılıyor (değiştirmek için --overwrite replace|newer|rename)."), imp.Rules.Overwrite));

        // Dosyadaki işler birden çok siteye ait olabilir: tek --url yalnız tek site için geçerlidir.
        var siteKeys = imp.Jobs.Select(j => j.SiteId ?? j.SiteName ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Site keys prefer SiteId over SiteName and compare case-insensitively; a lone --url with
        // two or more distinct sites is refused, but with --map present --url serves as the
        // fallback for unmapped sites.
        if (defaultUrl is not null && siteKeys.Count > 1 && maps.Count == 0)
            throw new UsageException(L10n.T("Dosyada birden çok site var; --url yerine --map ANAHTAR=ADRES verin."));

        var parsed = new Dictionary<string, Site>(StringComparer.Ordinal); // bağlanılacak adresler önceden ayrıştırılır
        // Every distinct URL is parsed before any transfer starts, so a malformed address stops
        // the command up front; OfType drops the null appended when --url is absent.
        foreach (string u in maps.Select(m => m.Url).Append(defaultUrl!).OfType<string>().Distinct(StringComparer.Ordinal))
            parsed[u] = ParseUrl(u, a, 1).Item1;
        var conns = new Dictionary<string, Conn>(StringComparer.Ordinal);
        int done = 0, skipped = 0, failed = 0, unmapped = 0, listed = 0;
        try
        {
            foreach (var j in imp.Jobs)
            {
                // Cancellation is checked between jobs; within a job it is left to the async calls
                // receiving ct.
                ct.ThrowIfCancellationRequested();
                var url = UrlFor(j, maps, defaultUrl);
                if (url is null) { unmapped++; Log(LogLevel.Warn, string.Format(L10n.T("{0}: site '{1}' için adres yok (--map ANAHTAR=ADRES ya da --url); atlandı."), Clean(j.Remote), Clean(j.SiteName ?? j.SiteId ?? "?"))); continue; }
                var local = ResolveLocal(j.Local, localRoot, out var why);
                if (local is null) { failed++; Log(LogLevel.Error, string.Format(L10n.T("{0}: {1}"), Clean(j.Remote), why)); continue; }
                bool upload = j.Direction == "upload";
                if (dry)
                {
                    listed++;
                    Out($"{(upload ? "↑" : "↓")} {Clean(local)} {(upload ? "→" : "←")} {Clean(j.Remote)}");
                    continue;
                }
                // Connections open lazily and are cached per URL string; an exception from
                // OpenAsync is outside the per-job try, so it ends the whole run after the finally
                // block disposes open connections.
                if (!conns.TryGetValue(url, out var conn)) conns[url] = conn = await Conn.OpenAsync(parsed[url], ct, false);
                try
                {
                    if (await RunJobAsync(conn, j, upload, local, rule, localRoot, ct)) done++; else skipped++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failed++; Log(LogLevel.Error, Clean(j.Remote) + ": " + ex.Message); }
            }
        }
        finally { foreach (var c in conns.Values) if (c is not null) await c.DisposeAsync(); }

        if (dry)
        {
            Out(string.Format(L10n.T("Deneme kipi (--dry-run): {0} iş listelendi, hiçbir şey aktarılmadı."), listed) + (failed > 0 ? " " + string.Format(L10n.T("{0} iş reddedilecek."), failed) : ""));
            // In dry-run, rejected paths give 3 when some jobs were still listed and 2 when none
            // were; otherwise unmapped jobs or parse problems give 3. Example: 5 jobs, 2
            // unresolvable paths, 3 listed gives 3.
            return failed > 0 ? (listed > 0 ? 3 : 2)
                 : unmapped > 0 || imp.Problems.Count > 0 ? 3 : 0;
        }
        Out(string.Format(L10n.T("Kuyruk: {0} iş tamam · {1} atlandı · {2} hata · {3} eşlenemedi"), done, skipped, failed, unmapped));
        // The same scheme applies to real runs with done in place of listed; jobs skipped by the
        // overwrite rule never raise the exit code.
        return failed > 0 ? (done > 0 ? 3 : 2) : unmapped > 0 || imp.Problems.Count > 0 ? 3 : 0;
    }

    /// <summary>Tek bir kuyruk işini çalıştırır: üzerine yazma kuralı (skip/replace/newer/rename) uygulanır ve
    /// atlamalar konsola yazılır. Aktarıldıysa true, atlandıysa false döner; reddedilen iş IOException atar.
    /// Uzak hedefin varlığı doğrulanamazsa yükleme yapılmaz.</summary>
    private static async Task<bool> RunJobAsync(Conn conn, QueueExchange.Job j, bool upload, string local, string rule, string? localRoot, CancellationToken ct)
    {
        // The remote path is cleaned before use and rejected if it falls in the site's trash area,
        // for both uploads and downloads.
        var remote = Nz(CleanRemote(j.Remote, "kuyruk işi"));
        if (RecycleBin.IsInTrash(RecycleBin.TrashRootFor(conn.Site), remote))
            throw new IOException(L10n.T("uzak yol çöp klasöründe; atlandı"));

        if (upload)
        {
            // Uploads are refused when any component of the local path is a link, not only the
            // file itself.
            if (LocalPathSafety.LinkInPath(local) is not null)
                throw new IOException(L10n.T("yerel dosya bir bağlantı (symlink); atlandı"));
            if (!File.Exists(local))
                throw new IOException(L10n.T("yerel dosya yok: ") + Clean(local));
            // The remote target is probed before uploading; an Unknown result aborts, because the
            // existence of a file that might be overwritten cannot be ruled out.
            var probe = await ProbeAsync(conn.Client, remote, ct);
            if (probe.State == Presence.Unknown)
                throw new IOException(string.Format(L10n.T("uzak hedef doğrulanamadı ({0}); üzerine yazma olasılığı dışlanamadığı için yüklenmedi"), probe.Why));
            if (probe.Entry is { } existing)
            {
                if (existing.IsDirectory)
                    throw new IOException(L10n.T("uzak hedef bir klasör: ") + Clean(remote));
                switch (rule)
                {
                    case "skip":
                        Out(L10n.T("Atlandı (uzakta var): ") + Clean(remote));
                        return false;
                    // "newer" skips when the local write time is not more than 3 seconds after the
                    // remote one: local 12:00:02 against remote 12:00:00 is skipped, 12:00:04
                    // uploads. A remote entry without a time, like "replace", falls through and
                    // overwrites.
                    case "newer" when existing.Modified is { } remoteModified && File.GetLastWriteTime(local) <= remoteModified.AddSeconds(3):
                        Out(L10n.T("Atlandı (uzak yeni ya da aynı): ") + Clean(remote));
                        return false;
                    case "rename":
                        // "rename" swaps in a free remote name chosen by FreeRemoteNameAsync; the
                        // upload then goes to that name instead.
                        remote = await FreeRemoteNameAsync(conn.Client, remote, ct);
                        break;
                }
            }
            await conn.RunAsync(cl => UploadOneAsync(cl, local, remote, ct), ct);
            Out("↑ " + Clean(remote));
            return true;
        }

        // For downloads only the local target itself is tested for being a link; the later
        // Validate call checks the path against its base directory.
        if (LocalPathSafety.IsLinkPath(local))
            throw new IOException(L10n.T("yerel hedef bir bağlantı (symlink); atlandı"));
        var entry = await FindEntryAsync(conn.Client, remote, ct)
            ?? throw new IOException(L10n.T("uzakta bulunamadı: ") + Clean(remote));
        if (entry.IsDirectory)
            throw new IOException(L10n.T("uzak kaynak bir klasör (kuyruk işleri dosyadır): ") + Clean(remote));
        if (File.Exists(local))
        {
            switch (rule)
            {
                case "skip":
                    Out(L10n.T("Atlandı (yerelde var): ") + Clean(local));
                    return false;
                // Unlike uploads, a download under "newer" is skipped when the remote time is
                // unknown, and also when the local file is at most 3 seconds older than the source
                // or newer.
                case "newer" when entry.Modified is not { } sourceModified || File.GetLastWriteTime(local) >= sourceModified.AddSeconds(-3):
                    Out(L10n.T("Atlandı (yerel yeni ya da aynı): ") + Clean(local));
                    return false;
                case "rename":
                {
                    var dir = Path.GetDirectoryName(local);
                    var name = Path.GetFileNameWithoutExtension(local);
                    var ext = Path.GetExtension(local);
                    // Candidates run "name (1).ext" up to "name (9999).ext", and a directory with
                    // the same name also counts as taken. Example: with report.txt and report
                    // (1).txt present, the download goes to report (2).txt.
                    for (int n = 1; Taken(local) && n < 10000; n++)
                        local = Path.Combine(dir!, $"{name} ({n}){ext}");
                    if (Taken(local))
                        throw new IOException(L10n.T("boş ad bulunamadı: ") + Clean(j.Local));
                    break;
                }
            }
        }

        // Validation runs after any rename, so the name actually written is the one checked;
        // without --local-root the file's own directory is the base.
        var baseDir = localRoot is null ? Path.GetDirectoryName(local) ?? "." : Path.GetFullPath(localRoot);
        var safe = LocalPathSafety.Validate(baseDir, local, out var why) ?? throw new IOException(L10n.T("yerel hedef reddedildi: ") + why);
        // With --local-root the root chain is checked again at transfer time, not only when the
        // path was resolved.
        if (localRoot is not null && LocalPathSafety.ValidateRootChain(baseDir, out var rootWhy) is null)
            throw new IOException(L10n.T("yerel hedef reddedildi: ") + rootWhy);
        // Missing parent directories are created just before downloading into the validated path.
        Directory.CreateDirectory(Path.GetDirectoryName(safe)!);
        await conn.RunAsync(cl => LocalStaging.DownloadAsync(cl, remote, safe, null, ct), ct);
        if (App.Settings.PreserveTimestamp && entry.Modified is { } modified)
        {
            // Zaman damgası korunamazsa aktarım yine de başarılı sayılır.
            try { File.SetLastWriteTime(safe, modified); } catch { }
        }
        Out("↓ " + Clean(safe));
        return true;

        // Shared by the rename loop and its final check; returns true for both files and
        // directories at the path.
        static bool Taken(string path) => File.Exists(path) || Directory.Exists(path);
    }
}
