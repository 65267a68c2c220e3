using System.Text.Json;
using ObnoTra.Models;
using ObnoTra.Services.Panels;

namespace ObnoTra.Services.Importers;

/// <summary>
/// Sites from a HestiaCP server: each FTP account of each web domain becomes an FTPS site. Read
/// either live over the panel's API (POST /api/ with an access key "ACCESS_KEY:SECRET_KEY",
/// v-list-users then v-list-web-domains USER json) or from a file holding the JSON that
/// "v-list-web-domains USER json" prints. FTP passwords are never part of either, so every
/// site arrives asking for its password.
/// </summary>
public static class HestiaImporter
{
    /// <summary>What the dialog reports back: sites added, updated (none: an import only adds),
    /// export entries not added, and the folder they went to.</summary>
    public sealed record Result(int Added, int Updated, int NotAdded, string Label);

    /// <summary>One web domain as Hestia lists it. FtpUsers/FtpPaths are Hestia's ':'-joined lists.</summary>
    public sealed record HestiaSite(string User, string Domain, string FtpUsers, string FtpPaths, bool Suspended);

    public sealed class HestiaExport
    {
        /// <summary>The panel host the sites were fetched from; null for a file, whose sites
        /// are then reached by their domain names.</summary>
        public string? Server { get; init; }
        public List<HestiaSite> Sites { get; } = new();
    }

    public static async Task<HestiaExport> FetchAsync(string url, string token, CancellationToken ct)
    {
        if (!url.Contains("://")) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || !ImportText.ValidHost(uri.Host))
            throw new ArgumentException(L10n.T("Adres geçersiz."));
        // Hestia serves its API under /api/ of the panel address; a bare address means that.
        var api = new Uri(uri, uri.AbsolutePath.TrimEnd('/').EndsWith("/api", StringComparison.Ordinal) ? uri.AbsolutePath.TrimEnd('/') + "/" : "/api/");
        // The panel connection's HTTP client brings the certificate rules (CertTrust) of every
        // other panel; the kind is only a label it does not read.
        using var http = PanelApi.NewHttp(new PanelApiConnection(PanelApiKind.DirectAdmin, uri.Host, uri.Port, "", token,
            Https: uri.Scheme == "https"), null);
        var export = new HestiaExport { Server = uri.Host };
        using var users = await CallAsync(http, api, token, ct, "v-list-users", "json");
        foreach (var user in users.RootElement.EnumerateObject())
        {
            if (!ImportText.ValidUser(user.Name)) continue;
            using var domains = await CallAsync(http, api, token, ct, "v-list-web-domains", user.Name, "json");
            AddDomains(export, user.Name, domains.RootElement);
        }
        return export;
    }

    private static async Task<JsonDocument> CallAsync(HttpClient http, Uri api, string token, CancellationToken ct, string cmd, params string[] args)
    {
        var form = new List<KeyValuePair<string, string>> { new("hash", token), new("returncode", "no"), new("cmd", cmd) };
        for (int i = 0; i < args.Length; i++) form.Add(new("arg" + (i + 1), args[i]));
        using var resp = await http.PostAsync(api, new FormUrlEncodedContent(form), ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(string.Format(L10n.T("Hestia {0}: HTTP {1} {2}"), cmd, (int)resp.StatusCode, ImportText.Quote(body.Trim(), 120)));
        // Hestia answers an error (wrong key, missing right) with a line of text, not JSON.
        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
        }
        catch (JsonException) { }
        throw new InvalidDataException(string.Format(L10n.T("Hestia {0} yanıtı okunamadı: {1}"), cmd, ImportText.Quote(body.Trim(), 120)));
    }

    /// <summary>Reads a saved "v-list-web-domains USER json" output.</summary>
    public static HestiaExport ParseFile(string path)
    {
        var export = new HestiaExport();
        try
        {
            using var doc = JsonDocument.Parse(ImportText.ReadLimited(path, 16 * 1024 * 1024, true));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
            AddDomains(export, "", doc.RootElement);
        }
        catch (JsonException) { throw new InvalidDataException(L10n.T("Hestia dışa aktarma dosyası okunamadı.")); }
        return export;
    }

    private static void AddDomains(HestiaExport export, string user, JsonElement domains)
    {
        foreach (var d in domains.EnumerateObject())
        {
            if (d.Value.ValueKind != JsonValueKind.Object) continue;
            string Str(string n) => d.Value.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            export.Sites.Add(new HestiaSite(user, d.Name, Str("FTP_USER"), Str("FTP_PATH"), Str("SUSPENDED") == "yes"));
        }
    }

    public static ImportBatch ToBatch(HestiaExport export)
    {
        var batch = new ImportBatch { Source = "hestia", Label = export.Server is null ? "Hestia" : "Hestia " + export.Server };
        foreach (var d in export.Sites)
        {
            string where = "Hestia " + ImportText.Quote(d.Domain, 60);
            if (batch.Sites.Count >= 5000) { batch.Skip("Hestia", L10n.T("site sınırı aşıldı")); break; }
            string host = export.Server ?? d.Domain;
            if (!ImportText.ValidHost(d.Domain) || !ImportText.ValidHost(host)) { batch.Skip(where, L10n.T("sunucu adı boş ya da geçersiz")); continue; }
            if (d.Suspended) { batch.Skip(where, L10n.T("alan adı askıya alınmış")); continue; }
            var ftpUsers = d.FtpUsers.Split(':', StringSplitOptions.TrimEntries);
            var ftpPaths = d.FtpPaths.Split(':');
            if (ftpUsers.All(u => u.Length == 0)) { batch.Skip(where, L10n.T("FTP hesabı yok")); continue; }
            for (int i = 0; i < ftpUsers.Length; i++)
            {
                string ftpUser = ftpUsers[i];
                if (ftpUser.Length == 0) continue;
                if (!ImportText.ValidUser(ftpUser)) { batch.Skip(where, L10n.T("kullanıcı adı geçersiz")); continue; }
                // FTP_PATH is relative to the domain folder the account is locked into.
                string sub = i < ftpPaths.Length ? ftpPaths[i].Trim().Trim('/') : "";
                var site = new Site
                {
                    Name = ImportText.SafeName(ftpUsers.Count(u => u.Length > 0) > 1 ? $"{d.Domain} ({ftpUser})" : d.Domain, host),
                    // Hestia's FTP server offers explicit TLS with the panel's certificate.
                    Protocol = Protocol.FtpsExplicit,
                    Host = host,
                    Port = 21,
                    Username = ftpUser,
                    Login = LoginMethod.Ask,
                    RemotePath = sub.Length > 0 ? "/" + sub : "",
                    Source = "hestia",
                    SourceKey = host + "|" + d.Domain + "|" + ftpUser,
                };
                string? issue = ImportText.SiteFieldsProblem(site);
                if (issue is not null) { batch.Skip(where, issue); continue; }
                var c = new ImportCandidate { Key = site.SourceKey, Site = site, Folder = d.User };
                c.Notes.Add(L10n.T("parola alınmadı — obnoTra'de girin"));
                batch.Sites.Add(c);
            }
        }
        return batch;
    }
}
