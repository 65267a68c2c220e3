using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObnoTra.Models;
using ObnoTra.Services.Importers;

namespace ObnoTra.Services;

/// <summary>
/// Transfer-queue import/export (5.41): QueueIntegration §2 exchange format — a JSON document of
/// jobs a script, a test or another instance stages for the queue. Everything in the file is
/// UNTRUSTED input: the document is bounded and depth-limited before parsing, a wrong format/
/// version is reported and imports nothing, every field is validated (envelope limits, controls,
/// path and traversal rules) and a structurally-wrong job is REPORTED rather than half-applied.
/// Imported paths queue as <see cref="TransferRisk.Untrusted"/> items by construction — the policy
/// preview of the run is the confirmation, and the file may only TIGHTEN the overwrite rule.
/// </summary>
public static class QueueExchange
{
    public const string FormatName = "obnotra-queue";
    public const int Version = 1;

    /// <summary>Import document size bound (§4).</summary>
    public const long MaxFileBytes = 32L * 1024 * 1024;

    /// <summary>Job count bound per document (§4).</summary>
    public const int MaxJobs = 200_000;

    /// <summary>
    /// The camelCase names written here are the keys Parse looks up, case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // Typed export shape matching the spec's example; parsing stays dynamic (lenient, explicit).
    public sealed class Doc
    {
        public string Format { get; set; } = FormatName;
        public int Version { get; set; } = QueueExchange.Version;
        public string ExportedAt { get; set; } = "";
        public Rules Rules { get; set; } = new();
        public List<Job> Jobs { get; set; } = new();
    }

    public sealed class Rules
    {
        public string Overwrite { get; set; } = "ask";
    }

    public sealed class Job
    {
        public string Direction { get; set; } = "";
        public string Local { get; set; } = "";
        public string Remote { get; set; } = "";
        public string? SiteId { get; set; }
        public string? SiteName { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// The timestamp is UTC with the invariant culture. Null SiteId or SiteName is omitted from the
    /// output.
    /// </summary>
    public static string Serialize(IEnumerable<Job> jobs, string overwriteToken) => JsonSerializer.Serialize(new Doc
    {
        ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        Rules = new Rules { Overwrite = overwriteToken },
        Jobs = jobs.ToList(),
    }, Opts);

    /// <summary>
    /// An import may keep the everyday <c>ask</c> gate or TIGHTEN it; it may not weaken it
    /// (§2): <c>replace</c> maps to null (follow the site's existing rule) and any unknown token
    /// is ignored — <c>null</c> comes back for "no override".
    /// </summary>
    public static OverwriteRule? RestrictiveOverride(string token) => token switch
    {
        "skip" => OverwriteRule.Skip,
        "rename" => OverwriteRule.Rename,
        _ => null,
    };

    public static string OverwriteToken(OverwriteRule r) => r switch
    {
        OverwriteRule.Overwrite => "replace",
        OverwriteRule.Skip => "skip",
        OverwriteRule.OverwriteIfNewer => "newer",
        OverwriteRule.Rename => "rename",
        OverwriteRule.Resume => "resume",
        OverwriteRule.Smart => "smart",
        _ => "ask",
    };

    /// <summary>Remote path checks (§2): bounded, '/'-rooted, no backslash, controls, or traversal.</summary>
    public static string? CheckRemote(string path)
    {
        // The empty check must come first: it also catches a null from Parse and guards the
        // path[0] index below.
        if (string.IsNullOrEmpty(path)) return L10n.T("uzak yol boş");
        if (path.Length > Remote.RemoteParent.MaxPathLength) return L10n.T("uzak yol çok uzun");
        if (path[0] != '/') return L10n.T("uzak yol '/' ile başlamalı");
        if (path.Contains('\\')) return L10n.T("uzak yolda '\\' var");
        if (path.Any(ImportText.IsBadChar)) return L10n.T("uzak yolda denetim/yön karakteri var");
        // Empty segments from the leading '/' or from "//" pass. Only exact "." and ".." segments
        // are rejected.
        foreach (var seg in path.Split('/'))
            if (seg is "." or "..") return L10n.T("uzak yolda '.' / '..' kesimi var (yol geçişi)");
        // Paths made only of slashes, such as "/" or "///", are rejected as the root.
        if (path.TrimEnd('/').Length == 0) return L10n.T("uzak yol kök olamaz");
        return null;
    }

    /// <summary>Local path checks (§2): reject traversal or bidi controls; reject UNC and reserved
    /// Windows device names (CON, NUL, COM1 …) which would bypass remote path checks (§20.5).</summary>
    public static string? CheckLocal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return L10n.T("yerel yol boş");
        if (path.Length > 32000) return L10n.T("yerel yol çok uzun");
        if (path.Any(ImportText.IsBadChar)) return L10n.T("yerel yolda denetim/yön karakteri var");
        // Both separators split here, and only ".." is rejected; unlike remote paths, a "."
        // segment is allowed.
        foreach (var seg in path.Split(['/', '\\']))
            if (seg == "..") return L10n.T("yerel yolda '..' kesimi var (yol geçişi)");
        // 5.51 defence-in-depth: a shareable queue file must not aim writes at UNC shares,
        // device names, extended-length paths or NTFS streams.
        if (!ImportText.LocalPathOk(path))
            return L10n.T("yerel yol güvenli değil (ağ paylaşımı/UNC, aygıt ya da ad alanı yolu, alternatif veri akışı)");
        return null;
    }

    /// <summary>A value-looking field name used to smuggle a credential — exports never write one.</summary>
    private static bool LooksSecret(string name)
    {
        // This is a substring test, so names like "monkey" are flagged too. Flagging only adds a
        // problem: the job still imports, and the field is never read.
        var l = name.ToLowerInvariant();
        return l.Contains("pass") || l.Contains("secret") || l.Contains("token") || l.Contains("key") || l.Contains("credential");
    }

    public sealed record Imported(Rules Rules, List<Job> Jobs, List<string> Problems);

    /// <summary>
    /// Parse + validate a queue-exchange document (§2). Never throws: every structural
    /// problem lands in <see cref="Imported.Problems"/> and the offending job is skipped.
    /// </summary>
    public static Imported Parse(string json)
    {
        var problems = new List<string>();
        var jobs = new List<Job>();
        var rules = new Rules();
        // The bound applies to the character count of the already-decoded string and runs before
        // any parsing, so an oversized document costs no parse work.
        if (json.Length > MaxFileBytes) { problems.Add(L10n.T("dosya çok büyük")); return new(rules, jobs, problems); }

        JsonNode? root;
        try
        {
            // A depth over 16 or any comment makes the parser throw, and the catch below turns
            // that into a reported problem, so Parse itself never throws.
            root = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                MaxDepth = 16,
                CommentHandling = JsonCommentHandling.Disallow,
            });
        }
        catch (Exception ex)
        {
            problems.Add(L10n.T("dosya geçerli JSON değil: ") + ex.Message);
            return new(rules, jobs, problems);
        }

        if (root is not JsonObject o)
        {
            problems.Add(L10n.T("dosya bir kuyruk dışa aktarımı değil"));
            return new(rules, jobs, problems);
        }
        // Keys match case-insensitively and the first matching key wins. A missing "format" key
        // yields a null value, which is reported as "?".
        if (o.FirstOrDefault(p => string.Equals(p.Key, "format", StringComparison.OrdinalIgnoreCase)).Value?.ToString() != FormatName)
        {
            problems.Add(string.Format(L10n.T("biçim '{0}' tanınmıyor (beklenen: {1})"),
                o.FirstOrDefault(p => string.Equals(p.Key, "format", StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "?", FormatName));
            return new(rules, jobs, problems); // wrong format: import NOTHING (§2)
        }
        // The version must be a JSON number that fits in int; a quoted "1" fails TryGetValue<int>
        // and rejects the whole file.
        if (o.FirstOrDefault(p => string.Equals(p.Key, "version", StringComparison.OrdinalIgnoreCase)).Value is not JsonValue vv
            || !vv.TryGetValue<int>(out var ver) || ver != Version)
        {
            problems.Add(string.Format(L10n.T("sürüm desteklenmiyor (beklenen: {0})"), Version));
            return new(rules, jobs, problems);
        }

        if (o.FirstOrDefault(p => string.Equals(p.Key, "rules", StringComparison.OrdinalIgnoreCase)).Value is JsonObject ro)
        {
            // ToString also stringifies numbers and objects, so a non-string value reaches the
            // unknown-token branch. An unknown token is reported and the default "ask" stays.
            var tok = ro.FirstOrDefault(p => string.Equals(p.Key, "overwrite", StringComparison.OrdinalIgnoreCase)).Value?.ToString()?.Trim().ToLowerInvariant();
            // This is the same token set OverwriteToken writes, so every export round-trips.
            // "replace" is accepted here but RestrictiveOverride later drops it.
            if (tok is "replace" or "skip" or "newer" or "smart" or "rename" or "resume" or "ask") rules.Overwrite = tok;
            else if (tok != null) problems.Add(string.Format(L10n.T("bilinmeyen üzerine yazma kuralı '{0}' → 'ask' sayıldı"), tok));
        }

        if (o.FirstOrDefault(p => string.Equals(p.Key, "jobs", StringComparison.OrdinalIgnoreCase)).Value is not JsonArray ja)
        {
            problems.Add(L10n.T("'jobs' listesi yok"));
            return new(rules, jobs, problems);
        }
        // The count check runs before any per-job work. Exceeding it imports no jobs at all.
        if (ja.Count > MaxJobs) { problems.Add(string.Format(L10n.T("iş sayısı sınırı aşıldı ({0})"), MaxJobs)); return new(rules, jobs, problems); }
        int idx = 0;
        foreach (var n in ja)
        {
            // Job numbers in messages are 1-based.
            idx++;
            string ctx = string.Format(L10n.T("iş {0}"), idx);
            if (n is not JsonObject jo) { problems.Add(ctx + ": " + L10n.T("nesne değil")); continue; }
            foreach (var k in jo.Select(p => p.Key).Where(LooksSecret))
                problems.Add(ctx + ": " + string.Format(L10n.T("'{0}' alanı sır gibi görünüyor; kuyruk dosyaları sır taşımaz, alan yok sayıldı"), k));
            // A non-string value (number, object) reads as null. For remote and local that is
            // reported as an empty path.
            string? S(string name)
            {
                var v = jo.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value as JsonValue;
                return v != null && v.TryGetValue<string>(out var s) ? s : null;
            }
            var dir = S("direction")?.Trim().ToLowerInvariant();
            if (dir != "upload" && dir != "download") { problems.Add(ctx + ": " + L10n.T("yön 'upload' ya da 'download' olmalı")); continue; }
            var remote = S("remote");
            if (CheckRemote(remote) is { } rp) { problems.Add(ctx + ": " + rp); continue; }
            var local = S("local");
            if (CheckLocal(local) is { } lp) { problems.Add(ctx + ": " + lp); continue; }
            var sid = S("siteId")?.Trim();
            var sname = S("siteName")?.Trim();
            // A valid siteId is later rewritten by Guid.Parse(...).ToString(), which normalises
            // any accepted GUID spelling to the lowercase hyphenated form.
            if (!string.IsNullOrEmpty(sid) && !Guid.TryParse(sid, out _)) { problems.Add(ctx + ": " + L10n.T("siteId geçerli bir kimlik değil")); continue; }
            if (string.IsNullOrEmpty(sid) && string.IsNullOrEmpty(sname)) { problems.Add(ctx + ": " + L10n.T("site bilgisi (siteId/siteName) yok")); continue; }
            if ((sname?.Length ?? 0) > 256 || (sname != null && sname.Any(ImportText.IsBadChar)) || !ImportText.IsNfc(sname))
            { problems.Add(ctx + ": " + L10n.T("site adı geçersiz")); continue; }
            long size = 0;
            // A missing, non-integer or negative size silently becomes 0 rather than a problem,
            // which matches ExportJobs clamping negatives to 0.
            if (jo.FirstOrDefault(p => string.Equals(p.Key, "size", StringComparison.OrdinalIgnoreCase)).Value is JsonValue sv && sv.TryGetValue<long>(out var z) && z >= 0) size = z;
            // Local and remote are non-null here because both checks above reject null.
            jobs.Add(new Job { Direction = dir, Local = local!, Remote = remote!, SiteId = string.IsNullOrEmpty(sid) ? null : Guid.Parse(sid).ToString(), SiteName = sname, Size = size });
        }
        return new(rules, jobs, problems);
    }
}

/// <summary>
/// App-side glue between queue-exchange records and the transfer queue — the parsers/validators
/// in <see cref="QueueExchange"/> stay WPF-free and testable. Import resolves sites through the
/// machine's own <see cref="SiteStore"/> and builds QueueStore.Rebuild items, which is the
/// SavedRehydrator trust boundary: containment roots are never invented, and every imported
/// path queues as Untrusted (run-time preview/confirm gates it).
/// </summary>
public static class QueueExchangeApp
{
    /// <summary>Same-session items exportable to a queue file (§2/§3): waiting, paused, or
    /// failed-and-resumable — never running or completed ones.</summary>
    public static List<QueueExchange.Job> ExportJobs(IEnumerable<TransferItem> items) =>
        items.Where(i => i.Status is TransferStatus.Bekliyor or TransferStatus.İptal or TransferStatus.Hata)
            .Select(i => new QueueExchange.Job
            {
                SiteId = i.Site.Id.ToString(),
                SiteName = i.Site.Name,
                Direction = i.Direction == TransferDirection.Upload ? "upload" : "download",
                Local = i.LocalPath,
                Remote = i.RemotePath,
                Size = Math.Max(0, i.Size),
            }).ToList();

    /// <summary>
    /// Site resolution (§2): by id, else by exact name match when that name is unambiguous;
    /// zero or several matches skip the job with a warning — never a guess.
    /// </summary>
    public record ImportResult(List<TransferItem> Items, List<string> Warnings, string Overwrite);

    public static ImportResult BuildImport(QueueExchange.Imported imp, SiteStore sites)
    {
        // Parse problems are copied in first, so they lead the warning list ahead of site and path
        // warnings.
        var warnings = new List<string>(imp.Problems);
        var items = new List<TransferItem>();
        var cache = new QueueStore.RebuildCache(sites);
        var all = sites.Root.AllSites().ToList();
        foreach (var j in imp.Jobs)
        {
            Site? site = null;
            // A null or malformed SiteId fails TryParse and falls through to name lookup.
            if (Guid.TryParse(j.SiteId, out var sid))
                site = all.FirstOrDefault(s => s.Id == sid);
            if (site == null && !string.IsNullOrWhiteSpace(j.SiteName))
            {
                // The name comparison ignores case. Zero matches fall through to the "not on this
                // machine" warning below.
                var named = all.Where(s => string.Equals(s.Name, j.SiteName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (named.Count == 1) site = named[0];
                else if (named.Count > 1)
                {
                    warnings.Add(string.Format(L10n.T("{0}: '{1}' adında birden çok site var; atlandı"), j.Remote, j.SiteName));
                    continue;
                }
            }
            if (site == null)
            {
                warnings.Add(string.Format(L10n.T("{0}: site '{1}' bu makinede yok; atlandı"), j.Remote, j.SiteName ?? j.SiteId ?? "?"));
                continue;
            }
            // CheckLocal accepts relative paths, so rooting is enforced here against this
            // machine's path rules.
            if (!Path.IsPathRooted(j.Local))
            {
                warnings.Add(string.Format(L10n.T("{0}: yerel yol göreli ({1}); atlandı"), j.Remote, j.Local));
                continue;
            }
            var isUp = j.Direction == "upload";
            var saved = new QueueStore.Saved
            {
                SiteId = site.Id,
                SiteName = site.Name,
                Direction = isUp ? TransferDirection.Upload : TransferDirection.Download,
                LocalPath = j.Local,
                RemotePath = j.Remote,
                Size = j.Size,
                // Containment roots are recorded truth from THIS machine — the parse-only
                // queue.json never supplies one (5.39/5.41 §2).
                LocalRoot = isUp ? null : Path.GetDirectoryName(j.Local),
                LocalRootPin = isUp ? null
                    : (Path.GetDirectoryName(j.Local) is { Length: > 0 } r
                       && LocalPathSafety.ValidateRootChain(r, out _) != null
                          ? LocalRootPin.Capture(r, out _) : null),
                RejectLinksInPath = isUp,
                RemoteRoot = null,
            };
            // Rebuild may refuse without a reason; such a job is dropped with no warning.
            var t = QueueStore.Rebuild(saved, cache, out var why);
            if (t == null)
            {
                if (why != null) warnings.Add(why);
                continue;
            }
            // The file can only narrow the rule to Skip or Rename; every other token leaves the
            // item on the site's rule.
            t.RuleOverride = QueueExchange.RestrictiveOverride(imp.Rules.Overwrite);
            items.Add(t);
        }
        // The raw token is returned, so it may be "replace" even though no item received an
        // override from it.
        return new ImportResult(items, warnings, imp.Rules.Overwrite);
    }
}
