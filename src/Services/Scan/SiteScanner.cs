/*
 * Scans a remote site read-only and builds a sorted report of suspicious findings. ScanAsync first
 * lists the tree recursively through the remote client, collecting relative file paths and
 * directory paths. It then applies path and name rules, optionally reads file contents against the
 * pattern rules, and, when WordPress is detected and a web client exists, checks core checksums
 * plus core and plugin versions against the public wordpress.org APIs. Exposed-file findings are
 * then probed over HTTP on the site's own host. Add deduplicates every finding through the
 * report's Seen set, and read failures become notes or log lines instead of aborting the scan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Scan;

/// <summary>Uzak siteyi salt okunur tarar: deterministik saldırı tespiti + isteğe bağlı WordPress
/// çekirdek bütünlüğü ve sürüm denetimi. Hiçbir şey değiştirilmez.</summary>
public sealed class SiteScanner
{
    /// <summary>
    /// Remote file client used for every listing and read; nothing is written through it.
    /// </summary>
    readonly IRemoteClient _c;
    /// <summary>
    /// Optional HTTP client; when null, the WordPress API checks and the internet reachability
    /// probe are both skipped.
    /// </summary>
    readonly IScanWeb? _web;
    /// <summary>
    /// Warning sink for unreadable files; defaults to a no-op so callers may omit it.
    /// </summary>
    readonly Action<LogLevel, string> _log;

    public SiteScanner(IRemoteClient client, IScanWeb? web, Action<LogLevel, string>? log = null)
    {
        _c = client; _web = web;
        _log = log ?? ((_, _) => { });
    }

    /// <summary>
    /// Runs listing, name rules, content rules, WordPress checks and the reachability probe in that
    /// order, because later stages reuse the file list, the dirs set and the findings gathered
    /// earlier.
    /// </summary>
    public async Task<ScanReport> ScanAsync(string remoteRoot, ScanOptions opt,
        CancellationToken ct, IProgress<string>? progress = null)
    {
        // Normalizes the root to a single leading slash with no trailing one, e.g. "site\public/"
        // becomes "/site/public" and an empty root becomes "/".
        remoteRoot = "/" + remoteRoot.Replace('\\', '/').Trim('/');
        var rep = new ScanReport();
        var files = new List<(string Rel, RemoteEntry E)>();
        // Directory paths relative to the root, filled during listing; WordPressAsync uses them to
        // find plugin folders.
        var dirs = new HashSet<string>(StringComparer.Ordinal);

        await ListAsync(remoteRoot, "");
        rep.FilesListed = files.Count;
        if (rep.Truncated) rep.Notes.Add(L10n.T("Site çok büyük; tarama sınırında durdu, rapor eksik olabilir."));

        // WordPress is assumed only when wp-includes/version.php sits directly under the scanned
        // root.
        bool isWp = files.Any(f => f.Rel == "wp-includes/version.php");
        // RecentDays is clamped to at least one day, so a value of 0 still compares against a
        // cutoff one day back.
        var recentCutoff = DateTime.Now.AddDays(-Math.Max(1, opt.RecentDays));

        // --- konum / ad / gizli dosya kuralları ---
        foreach (var (rel, e) in files)
        {
            // The lowercased relative path lets folder checks such as "/uploads/" match regardless
            // of case.
            var name = e.Name; var lower = rel.ToLowerInvariant();
            var stem = System.IO.Path.GetFileNameWithoutExtension(name);

            // 1) PHP dosyaları yüklemeye açık klasörlerde
            if (ScanRules.IsPhp(name)
                && (lower.Contains("wp-content/uploads/") || lower.StartsWith("uploads/")
                    || lower.Contains("/uploads/") || lower.Contains("/images/") || lower.Contains("/img/")))
            {
                // Rule 2 below is an else-if, so a file already flagged here is not also checked
                // for a double extension.
                Add(rep, Severity.High, "konum", rel, L10n.T("Yükleme/resim klasöründe PHP dosyası"),
                    L10n.T("Bu klasörlere yalnız resim ve belge yüklenir; PHP dosyası çoğunlukla sızmış bir kabuktur."),
                    L10n.T("İçeriğine bakın; tanımıyorsanız yedek alıp silin ve bu klasörde PHP çalıştırmayı kapatın."));
            }
            // 2) Çift uzantı
            else if (Regex.IsMatch(name, @"\.php\d?\.[a-z0-9]{2,4}$", RegexOptions.IgnoreCase))
                Add(rep, Severity.Medium, "konum", rel, L10n.T("Çift uzantılı dosya (ör. resim.php.jpg)"),
                    L10n.T("Yükleme filtresini atlatmak için kullanılan bir hile; bazı sunucular bunu PHP olarak çalıştırır."),
                    L10n.T("Tanımıyorsanız yedek alıp silin."));
            // 3) Bilinen saldırı araçları
            if (ScanRules.IsPhp(name) && ScanRules.ShellNames.Contains(stem))
                Add(rep, Severity.High, "ad", rel, L10n.T("Bilinen saldırı aracı adıyla PHP dosyası"),
                    string.Format(L10n.T("'{0}' adı web kabukları ve yönetim araçlarında sık kullanılır."), name),
                    L10n.T("Siz koymadıysanız hemen yedek alıp silin; parolaları değiştirin."));
            // 4) başı noktayla gizlenmiş PHP
            if (ScanRules.IsPhp(name) && name.StartsWith('.'))
                Add(rep, Severity.Medium, "ad", rel, L10n.T("Gizli (noktayla başlayan) PHP dosyası"),
                    L10n.T("Dosya listelerinde görünmesin diye gizlenmiş PHP dosyaları şüphelidir."),
                    L10n.T("İçeriğine bakın."));
            // 5) açıkta duran hassas dosyalar
            foreach (var (rx, sev, title) in ScanRules.Sensitive)
                if (rx.IsMatch(rel))
                {
                    Add(rep, sev, "açıkta", rel, L10n.T(title), L10n.T("Web kökünde duruyorsa herkes indirebilir."),
                        L10n.T("Siteden kaldırın ya da web kökünün dışına taşıyın."));
                    // Only the first matching sensitive-file rule is reported for a given file.
                    break;
                }
            // 6) WordPress çekirdeğinde yakın tarihli değişiklik
            if (isWp && ScanRules.IsPhp(name) && (lower.StartsWith("wp-admin/") || lower.StartsWith("wp-includes/"))
                && e.Modified is { } mod && mod > recentCutoff)
                Add(rep, Severity.Medium, "değişiklik", rel,
                    string.Format(L10n.T("WordPress çekirdek dosyası son {0} günde değişmiş"), opt.RecentDays),
                    string.Format(L10n.T("Değişme zamanı: {0:g}. Güncelleme yapılmadıysa çekirdek dosyalar değişmemeli."), mod),
                    L10n.T("WordPress'i Pano'dan yeniden kurun (Güncellemeler → Yeniden kur)."));
        }

        // --- içerik taraması ---
        var suspiciousExt = new[] { ".ico", ".jpg", ".jpeg", ".png", ".gif", ".txt", ".css", ".js", ".svg", ".bmp", ".webp" };
        // Content rules apply only to files that pass the candidate filter, and at most
        // MaxContentFiles of them are read.
        if (opt.Content)
        {
            // Because && binds tighter than ||, PHP files qualify on size alone. Image or
            // text-looking files also need to be at most 262144 bytes (256 KiB) and to lie under
            // an "uploads" path or end in .ico.
            var candidates = files.Where(f => f.E.Size > 0 && f.E.Size <= opt.MaxFileBytes
                && (ScanRules.IsPhp(f.E.Name) || suspiciousExt.Any(x => f.E.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase))
                    && f.E.Size <= 262144 // görünen türde dosyada gizli PHP için
                    && (f.Rel.Contains("uploads", StringComparison.OrdinalIgnoreCase)
                        || f.E.Name.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)))).Take(opt.MaxContentFiles).ToList();
            // The note is added whenever the list reaches the cap, which also happens when exactly
            // that many files qualified.
            if (candidates.Count == opt.MaxContentFiles)
                rep.Notes.Add(string.Format(L10n.T("İçerik taraması ilk {0} dosyayla sınırlandı."), opt.MaxContentFiles));
            int done = 0;
            foreach (var (rel, e) in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is reported every 25th file, e.g. at 25/80, 50/80 and 75/80.
                if (++done % 25 == 0) progress?.Report(string.Format(L10n.T("İçerik taranıyor: {0}/{1}"), done, candidates.Count));
                var text = await ReadTextAsync(RemotePath.Combine(remoteRoot, rel), ct);
                // An unreadable file is skipped and not counted in FilesRead.
                if (text is null) continue;
                rep.FilesRead++;
                if (!ScanRules.IsPhp(e.Name))
                {
                    // resim/ikon/metin gibi görünen dosyada PHP kodu
                    if (Regex.IsMatch(text, @"<\?php|<\?=|eval\s*\(", RegexOptions.IgnoreCase))
                        Add(rep, Severity.High, "içerik", rel, L10n.T("Resim/metin gibi görünen dosyada PHP kodu"),
                            L10n.T("Kötü amaçlı kod çoğunlukla .ico/.jpg adıyla saklanır ve başka bir dosyadan include edilir."),
                            L10n.T("Tanımıyorsanız yedek alıp silin; bu dosyayı include eden PHP dosyasını arayın."));
                    // Non-PHP files are only checked for embedded PHP markers and never go through
                    // the pattern table.
                    continue;
                }
                // Collects every matching pattern so the detail can list all the signs found in
                // the file.
                var hits = ScanRules.Patterns.Where(p => p.Rx.IsMatch(text)).ToList();
                if (hits.Count == 0) continue;
                bool high = hits.Any(h => h.High);
                // A file is reported when any high-weight pattern matches, or when at least two
                // lower-weight patterns match. A single lower-weight match is ignored.
                if (!high && hits.Count < 2) continue;
                Add(rep, high ? Severity.High : Severity.Medium, "içerik", rel,
                    hits.Any(h => h.High) ? L10n.T("Web kabuğu / arka kapı kalıbı") : L10n.T("Gizlenmiş (obfuscated) PHP kodu"),
                    L10n.T("Bulunan işaretler:") + " " + string.Join(", ", hits.Select(h => L10n.T(h.Label))),
                    hits.Any(h => h.High)
                        ? L10n.T("Siz yazmadıysanız dosya büyük olasılıkla kötü amaçlı: yedek alıp silin, tüm parolaları değiştirin, eklenti/temaları güncelleyin.")
                        : L10n.T("Bazı eklentiler kodunu gizler; tanımıyorsanız kaynağını araştırın."));
            }
        }

        // --- WordPress çekirdek bütünlüğü + sürüm ---
        if (isWp && opt.WordPress && _web is not null)
        {
            // Any failure other than cancellation becomes a report note with its message masked,
            // so the reachability probe and sorting still run.
            try { await WordPressAsync(remoteRoot, files, dirs, rep, ct, progress); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { rep.Notes.Add(L10n.T("WordPress denetimi yapılamadı:") + " " + SessionSecretMask.MaskAll(ex.Message)); }
        }
        else if (isWp && !opt.WordPress)
            rep.Notes.Add(L10n.T("WordPress bulundu; çekirdek bütünlüğü ve sürüm denetimi kapalı."));

        // --- gerçekten internetten erişilebilir mi? (salt okunur GET/HEAD) ---
        if (_web is not null && !string.IsNullOrWhiteSpace(opt.SiteUrl) && Uri.TryCreate(opt.SiteUrl, UriKind.Absolute, out var baseUri)
            && baseUri.Scheme is "http" or "https")
        {
            if (!baseUri.AbsolutePath.EndsWith('/')) baseUri = new Uri(baseUri.GetLeftPart(UriPartial.Path) + "/");
            // Iterates over a copy made by ToList, because matching findings are removed and
            // re-added inside the loop.
            foreach (var f in rep.Findings.Where(f => f.Category == "açıkta" && f.Severity <= Severity.Medium).ToList())
            {
                ct.ThrowIfCancellationRequested();
                // Each path segment is escaped separately so the slashes between segments stay as
                // separators.
                var url = new Uri(baseUri, string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString)));
                // Skips any URL whose host or scheme differs from the configured site, so requests
                // stay on that site.
                if (!string.Equals(url.Authority, baseUri.Authority, StringComparison.OrdinalIgnoreCase) || url.Scheme != baseUri.Scheme) continue;
                var rel = url.ToString();
                // Only an exact 200 status upgrades the finding; other statuses leave it
                // unchanged.
                if (await _web.HeadStatusAsync(rel, ct) == 200)
                {
                    rep.Findings.Remove(f);
                    // Replaces the finding with a copy raised to High and showing the probed URL.
                    // The Seen entry still holds the original title.
                    rep.Findings.Add(f with { Severity = Severity.High, Title = f.Title + " — " + L10n.T("İNTERNETTEN AÇILIYOR"), Detail = rel + " → 200" });
                }
            }
        }

        // Orders findings by severity and then by path, using ordinal comparison for a stable,
        // culture-independent order.
        rep.Findings.Sort((a, b) =>
        {
            int d = a.Severity.CompareTo(b.Severity);
            return d != 0 ? d : string.CompareOrdinal(a.Path, b.Path);
        });
        return rep;

        // Local recursive lister that shares files, dirs, rep, opt and ct with ScanAsync.
        async Task ListAsync(string path, string rel)
        {
            // The depth and file-count limits are checked only when a directory is entered.
            // Hitting either marks the report as truncated and stops descending.
            if (RemotePath.TooDeep(path) || files.Count >= opt.MaxListedFiles) { rep.Truncated = true; return; }
            IReadOnlyList<RemoteEntry> list;
            // A directory that fails to list is recorded as a note and skipped, and the rest of
            // the tree is still listed.
            try { list = await _c.ListAsync(path, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { rep.Notes.Add(string.Format(L10n.T("Listelenemedi: {0} ({1})"), path, SessionSecretMask.MaskAll(ex.Message))); return; }
            foreach (var e in list)
            {
                if (e.Name is "." or ".." || e.IsLink) continue;            // sembolik bağlar: çift sayım + döngü riski
                // Unsafe names are skipped, and the note shows the name through Display.MarkBidi.
                if (RemotePath.IsUnsafeName(e.Name)) { rep.Notes.Add(L10n.T("Güvensiz adlı öğe atlandı:") + " " + Display.MarkBidi(e.Name)); continue; }
                var childRel = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                if (e.IsDirectory)
                {
                    // Kökteki yayın klasörü taranmaz.
                    if (rel.Length == 0 && e.Name == ".obnotra-yayin") continue;
                    dirs.Add(childRel);
                    await ListAsync(RemotePath.Combine(path, e.Name), childRel);
                }
                else files.Add((childRel, e));
            }
            progress?.Report(string.Format(L10n.T("Listeleniyor: {0} dosya"), files.Count));
        }
    }

    /// <summary>
    /// Needs a non-null _web, which the caller checks. Findings go to rep, and progress text is
    /// reported for the checksum pass.
    /// </summary>
    async Task WordPressAsync(string root, List<(string Rel, RemoteEntry E)> files, HashSet<string> dirs,
        ScanReport rep, CancellationToken ct, IProgress<string>? progress)
    {
        var verText = await ReadTextAsync(RemotePath.Combine(root, "wp-includes/version.php"), ct) ?? "";
        // Captures the single-quoted value of $wp_version; if it is absent, Groups[1].Value is an
        // empty string.
        var ver = Regex.Match(verText, @"\$wp_version\s*=\s*'([^']+)'").Groups[1].Value;
        var locale = Regex.Match(verText, @"\$wp_local_package\s*=\s*'([^']+)'").Groups[1].Value;
        // Without a version, neither the checksum lookup nor the plugin checks can run, so the
        // method returns early.
        if (ver.Length == 0) { rep.Notes.Add(L10n.T("WordPress sürümü okunamadı.")); return; }
        rep.WordPressVersion = ver;

        // En güncel sürüm (resmî çekirdek duyurusu). Ağ düşerse sessizce atlanır.
        var apiJson = await _web!.GetStringAsync("https://api.wordpress.org/core/version-check/1.7/", ct);
        // A null response is skipped without a note. A JSON shape without offers[0].current throws
        // and is swallowed by the empty catch.
        if (apiJson is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(apiJson);
                if (doc.RootElement.GetProperty("offers")[0].GetProperty("current").GetString() is { } latest
                    && CompareVersions(ver, latest) < 0)
                    Add(rep, Severity.Medium, "sürüm", "wp-includes/version.php",
                        string.Format(L10n.T("WordPress eski: {0} (güncel: {1})"), ver, latest),
                        L10n.T("Eski sürümlerin bilinen açıkları saldırganlar tarafından otomatik taranır."),
                        L10n.T("Pano → Güncellemeler'den güncelleyin (önce yedek alın)."));
            }
            catch { }
        }

        // Çekirdek bütünlüğü (sağlama toplamları resmî API'den)
        var ckUrl = "https://api.wordpress.org/core/checksums/1.0/?version=" + Uri.EscapeDataString(ver)
                    + (locale.Length > 0 ? "&locale=" + Uri.EscapeDataString(locale) : "");
        // The locale parameter is added only when version.php declares $wp_local_package.
        var ckJson = await _web.GetStringAsync(ckUrl, ct);
        Dictionary<string, string>? sums = null;
        if (ckJson is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(ckJson);
                if (doc.RootElement.TryGetProperty("checksums", out var cs) && cs.ValueKind == JsonValueKind.Object)
                {
                    // Accepts both response shapes: checksums nested under the version key, or a
                    // flat path-to-hash object.
                    var table = cs.TryGetProperty(ver, out var byVer) && byVer.ValueKind == JsonValueKind.Object ? byVer : cs;
                    sums = table.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                        .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
                }
            }
            catch { }
        }
        // With no checksum table, only a note is added and the plugin checks below still run.
        if (sums is null || sums.Count == 0)
            rep.Notes.Add(L10n.T("WordPress resmî sağlama listesi alınamadı; çekirdek bütünlüğü denetlenmedi."));
        else
        {
            // Path lookup used to hash only the checksum entries that actually exist on the
            // server.
            var present = files.ToDictionary(f => f.Rel, f => f.E, StringComparer.Ordinal);

            // Çekirdekte sağlama listesinde olmayan PHP dosyası → çok yüksek güvenle sızıntı
            foreach (var (rel, _) in files.Where(f => (f.Rel.StartsWith("wp-admin/") || f.Rel.StartsWith("wp-includes/")) && ScanRules.IsPhp(f.E.Name)))
                if (!sums.ContainsKey(rel))
                    Add(rep, Severity.High, "çekirdek", rel, L10n.T("WordPress çekirdeğinde olmaması gereken PHP dosyası"),
                        string.Format(L10n.T("WordPress {0} bu dosyayı içermez."), ver),
                        L10n.T("Siz eklemediyseniz yedek alıp silin; WordPress'i yeniden kurun."));

            // Sağlama listesindeki dosyalar mevcutsa özeti denetle
            var core = sums.Where(kv => ScanRules.IsPhp(kv.Key) && !kv.Key.StartsWith("wp-content/") && present.ContainsKey(kv.Key)).ToList();
            int done = 0;
            foreach (var (rel, md5) in core)
            {
                ct.ThrowIfCancellationRequested();
                if (++done % 50 == 0) progress?.Report(string.Format(L10n.T("WordPress çekirdeği doğrulanıyor: {0}/{1}"), done, core.Count));
                // Each core file is read with a 4 MiB limit; a null result means it could not be
                // read, and it is skipped.
                var bytes = await ReadBytesAsync(RemotePath.Combine(root, rel), ct, limit: 4 * 1024 * 1024);
                if (bytes is null) continue;
                if (!SameMd5(bytes, md5))
                    Add(rep, Severity.High, "çekirdek", rel, L10n.T("WordPress çekirdek dosyası değiştirilmiş"),
                        string.Format(L10n.T("Resmî {0} sürümüyle aynı değil."), ver),
                        L10n.T("WordPress'i Pano'dan yeniden kurun; değişikliği siz yapmadıysanız tüm parolaları değiştirin."));
            }
        }

        // Eklenti ana dosyalarındaki sürüm + wordpress.org'a güncel sürüm sorgusu
        foreach (var plugin in dirs.Where(d => d.StartsWith("wp-content/plugins/") && d.Count(c => c == '/') == 2))
        {
            ct.ThrowIfCancellationRequested();
            // The slug is the folder name, e.g. "akismet".
            var slug = plugin[(plugin.LastIndexOf('/') + 1)..];
            // Prefers slug/slug.php. If that is absent, the default tuple's Rel is null and the
            // fallback takes the first PHP file directly inside the folder (three slashes).
            var mainRel = files.FirstOrDefault(f => f.Rel == plugin + "/" + slug + ".php").Rel ?? files.Where(f => f.Rel.StartsWith(plugin + "/") && f.Rel.Count(c => c == '/') == 3 && ScanRules.IsPhp(f.E.Name)).Select(f => f.Rel).FirstOrDefault();
            if (mainRel is null) continue;
            var head = await ReadTextAsync(RemotePath.Combine(root, mainRel), ct, maxChars: 16384);
            // Reads the plugin header's "Version:" line, allowing leading comment characters, e.g.
            // " * Version: 5.3.1" gives "5.3.1".
            var local = head is null ? "" : Regex.Match(head, @"^[ \t/*#@]*Version:\s*([0-9][\w.\-]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            if (local.Length == 0) continue;
            var infoJson = await _web.GetStringAsync("https://api.wordpress.org/plugins/info/1.0/" + Uri.EscapeDataString(slug) + ".json", ct);
            if (infoJson is null) continue;
            try
            {
                using var doc = JsonDocument.Parse(infoJson);
                // Reports only when the local version compares lower than the version returned by
                // wordpress.org. Malformed JSON is ignored.
                if (doc.RootElement.TryGetProperty("version", out var v) && v.GetString() is { } remote && CompareVersions(local, remote) < 0)
                    Add(rep, Severity.Medium, "sürüm", mainRel, string.Format(L10n.T("Eski eklenti: {0} {1} (güncel: {2})"), slug, local, remote),
                        L10n.T("Eklenti açıkları WordPress sitelerinin en sık ele geçirilme yoludur."),
                        L10n.T("Pano → Eklentiler'den güncelleyin; kullanmıyorsanız silin."));
            }
            catch { }
        }
    }

    /// <summary>WordPress'in md5_file() karşılaştırması: ham md5 VEYA, dosyada CR baytı varsa CRLF→LF
    /// dönüşümlü hâlinin md5'i.</summary>
    public static bool SameMd5(byte[] bytes, string md5)
    {
        // HashData output is uppercase hex, so comparisons ignore case to match the API's
        // lowercase sums.
        static string Hex(byte[] c) => Convert.ToHexString(MD5.HashData(c));
        if (string.Equals(Hex(bytes), md5, StringComparison.OrdinalIgnoreCase)) return true;

        // Any CR byte triggers the second attempt; a file with no CR cannot match differently.
        int crlf = Array.IndexOf(bytes, (byte)0x0D);
        if (crlf < 0) return false;
        var lf = new List<byte>(bytes.Length);
        for (int i = 0; i < bytes.Length; i++)
            if (bytes[i] != 0x0D || i + 1 >= bytes.Length || bytes[i + 1] != 0x0A) lf.Add(bytes[i]);
        return string.Equals(Hex(lf.ToArray()), md5, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sürüm karşılaştırması: '.' ve '-' ile ayrılan parçalar sayıysa sayısal, değilse ordinal
    /// karşılaştırılır; eksik parçalar "0" sayılır.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Splitting on both separators means "6.4.1" gives [6,4,1] and "6.5-beta" gives
        // [6,5,beta].
        var pa = a.Split('.', '-'); var pb = b.Split('.', '-');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing parts count as "0", so "6.4" versus "6.4.1" compares "0" with "1" and
            // returns negative.
            string x = i < pa.Length ? pa[i] : "0", y = i < pb.Length ? pb[i] : "0";
            // Numeric comparison applies only when both parts parse, so "10" beats "9". Otherwise
            // ordinal string comparison is used.
            int c = int.TryParse(x, out var nx) && int.TryParse(y, out var ny) ? nx.CompareTo(ny) : string.CompareOrdinal(x, y);
            if (c != 0) return c;
        }
        return 0;
    }


    static void Add(ScanReport rep, Severity sev, string cat, string rel, string title, string detail, string advice)
    {
        // Seen keys on path and title, so the same rule firing twice for one file yields one
        // finding.
        if (!rep.Seen.Add((rel, title))) return;            // aynı dosya aynı bulgunun tekrarı (dedup)
        rep.Findings.Add(new Finding(sev, cat, rel, title, detail, advice));
    }

    /// <summary>
    /// Returns null after logging on any non-cancellation error; every caller treats null as "skip
    /// this file".
    /// </summary>
    async Task<byte[]?> ReadBytesAsync(string remotePath, CancellationToken ct, long limit = 4L * 1024 * 1024)
    {
        try { return await RemoteRead.AllBytesAsync(_c, remotePath, limit, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log(LogLevel.Warn, string.Format(L10n.T("Okunamadı: {0} ({1})"), remotePath, ex.Message)); return null; }
    }

    async Task<string?> ReadTextAsync(string remotePath, CancellationToken ct, int maxChars = int.MaxValue)
    {
        // The byte limit is the default 4 MiB; maxChars trims only after the whole read is
        // decoded.
        var bytes = await ReadBytesAsync(remotePath, ct);
        if (bytes is null) return null;
        // Decodes as UTF-8, so invalid byte sequences become replacement characters instead of
        // failing.
        var s = System.Text.Encoding.UTF8.GetString(bytes);
        return s.Length > maxChars ? s[..maxChars] : s;
    }
}
