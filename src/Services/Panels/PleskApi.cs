/*
 * Drives Plesk through its REST API v2. Reads go through GetAsync, while FTP sub-accounts are
 * managed by running the ftpsubaccount CLI via CliAsync. MintKeyAsync is static and uses admin
 * Basic credentials to obtain the API key that the constructor then sends on every request.
 * EnsureFtpAccountAsync tries an update first and creates the account only when the update fails.
 * RevokeAsync removes the account and any account under the previous FtpUser name.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Panels;

/// <summary>
/// Plesk REST API v2. FTP hesabı CLI üzerinden alt hesap (ftpsubaccount) olarak açılır.
/// </summary>
public sealed class PleskApi : IPanelApi
{
    readonly PanelApiConnection _c;
    readonly HttpClient _http;
    readonly Action<LogLevel, string>? _log;

    public void Dispose() => _http.Dispose();
    public PanelApiKind Kind => PanelApiKind.Plesk;

    /// <summary>
    /// İlk kurulum anahtarı — Basic yönetici kimliğiyle POST /api/v2/auth/keys; dönen anahtar verilir.
    /// </summary>
    public static async Task<string> MintKeyAsync(PanelApiConnection c, string adminPassword, Action<LogLevel, string>? log, CancellationToken ct)
    {
        // Uses its own short-lived client because no API key exists yet at this point.
        using var http = PanelApi.NewHttp(c, log);
        using var req = new HttpRequestMessage(HttpMethod.Post, c.BaseUrl + "/api/v2/auth/keys");
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Username + ":" + adminPassword)));
        req.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(new { description = "obnoTra " + Environment.MachineName }),
            Encoding.UTF8, "application/json");
        using var r = await http.SendAsync(req, ct);
        var body = await r.Content.ReadAsStringAsync(ct);
        // Only 401 gets the credential message here. Other failures report the status and at most
        // 120 characters of the body, and a response without "key" throws.
        if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            throw new IOException(L10n.T("Plesk: yönetici kimliği reddedildi."));
        if (!r.IsSuccessStatusCode)
            throw new IOException($"Plesk auth/keys: HTTP {(int)r.StatusCode} — {body[..Math.Min(body.Length, 120)]}");
        return JsonNode.Parse(body)?["key"]?.ToString() ?? throw new IOException(L10n.T("Plesk: anahtar dönmedi"));
    }

    public PleskApi(PanelApiConnection c, Action<LogLevel, string>? log)
    {
        _c = c;
        _log = log;
        _http = PanelApi.NewHttp(c, log);
        // Every request from this client carries the key and asks for JSON.
        _http.DefaultRequestHeaders.Add("X-API-Key", c.Token);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    async Task<JsonNode?> GetAsync(string path, CancellationToken ct)
    {
        using var r = await _http.GetAsync(_c.BaseUrl + "/api/v2/" + path, ct);
        var body = await r.Content.ReadAsStringAsync(ct);
        if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new IOException(L10n.T("Plesk: API anahtarı reddedildi."));
        if (!r.IsSuccessStatusCode)
            throw new IOException($"Plesk {path}: HTTP {(int)r.StatusCode} — {body[..Math.Min(body.Length, 120)]}");
        // An empty body returns null, which is why callers use null-conditional access.
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }

    /// <summary>
    /// CLI sarmalayıcı: POST /api/v2/cli/{bin}/call {params:[...]} → {code, stdout, stderr}.
    /// Parola verilirse PSA_PASSWORD ortam değişkeniyle gönderilir.
    /// </summary>
    async Task<(int Code, string Out, string Err)> CliAsync(string command, string[] args, CancellationToken ct, string? password = null)
    {
        // The @params member serializes as "params". A password travels in the PSA_PASSWORD
        // environment entry rather than in the argument list.
        object body = password != null ? new { @params = args, env = new Dictionary<string, string> { ["PSA_PASSWORD"] = password } } : new { @params = args };
        using var r = await _http.PostAsync(_c.BaseUrl + "/api/v2/cli/" + command + "/call",
            new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);
        var text = await r.Content.ReadAsStringAsync(ct);
        if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new IOException(L10n.T("Plesk: API anahtarı reddedildi (CLI için yönetici anahtarı gerekir)."));
        if (!r.IsSuccessStatusCode)
            throw new IOException($"Plesk cli/{command}: HTTP {(int)r.StatusCode} — {text[..Math.Min(text.Length, 160)]}");
        var j = JsonNode.Parse(text)!;
        // CLI failure is reported through the exit code, not the HTTP status, so callers must
        // check Code. A missing code reads as 0, meaning success.
        return ((int?)j["code"] ?? 0, j["stdout"]?.ToString() ?? "", j["stderr"]?.ToString() ?? "");
    }

    /// <summary>Bağlantı sınaması: GET /api/v2/server (panel sürümü).</summary>
    public async Task<string> TestAsync(CancellationToken ct)
    {
        var s = await GetAsync("server", ct);
        // Missing fields print as empty and Trim removes the surrounding spaces, so a bare
        // response still yields "Plesk".
        return ("Plesk " + s?["platform"] + " " + s?["panel_version"]).Trim();
    }

    /// <summary>Alanlar: GET /api/v2/domains (yalnız sanal barındırmalı olanlar).</summary>
    public async Task<List<PanelApiSite>> ListSitesAsync(CancellationToken ct)
    {
        var outp = new List<PanelApiSite>();
        var arr = await GetAsync("domains", ct) as JsonArray;
        if (arr == null) return outp;
        foreach (var d in arr)
        {
            var name = d!["name"]?.ToString() ?? "";
            // Entries with no name, or with a hosting_type other than "virtual", are skipped.
            if (name.Length == 0 || (d["hosting_type"]?.ToString() ?? "") != "virtual") continue;
            var www = d["www_root"]?.ToString();
            // If the list omits www_root, the domain detail is fetched by id. Any failure there is
            // ignored and the vhosts default path is used instead.
            if (string.IsNullOrEmpty(www))
                try { www = (await GetAsync($"domains/{d["id"]}", ct))?["www_root"]?.ToString(); } catch { }
            // The owner is the base domain's name, or the domain itself when it has none.
            outp.Add(new PanelApiSite(name, d["base_domain"]?["name"]?.ToString() ?? name,
                www ?? "/var/www/vhosts/" + name + "/httpdocs", ""));
        }
        return outp;
    }

    /// <summary>
    /// Site'a sınırlı FTP alt hesabı: varsa --update ile parola yenilenir, yoksa --create
    /// (kök = site'ın dalı) ile açılır.
    /// </summary>
    public async Task<PanelApiGrant> EnsureFtpAccountAsync(PanelApiSite site, CancellationToken ct)
    {
        var user = site.FtpUser;
        var pw = PanelApi.NewPassword();
        var prefix = "/var/www/vhosts/" + site.Owner;
        // The home path is made relative to the subscription's vhost directory. Example: Owner
        // "shop" and DocRoot "/var/www/vhosts/shop/httpdocs/app" give "/httpdocs/app". A DocRoot
        // equal to the prefix leaves "", which becomes "/". A DocRoot outside the prefix uses
        // "/httpdocs".
        var home = site.DocRoot.StartsWith(prefix) ? site.DocRoot[prefix.Length..] : "/httpdocs";
        if (home.Length == 0) home = "/";

        // Önce --update denenir; başarısızsa hesap yok sayılıp --create ile açılır.
        var (uc, uo, _) = await CliAsync("ftpsubaccount", ["--update", user, "-domain", site.Domain, "-passwd", ""], ct, pw);
        var exists = uc == 0;
        if (!exists)
        {
            var (c2, _, e2) = await CliAsync("ftpsubaccount", ["--create", user, "-domain", site.Domain, "-passwd", "", "-home", home], ct, pw);
            // A failed --create throws with the trimmed stderr.
            if (c2 != 0) throw new IOException(L10n.T("Plesk FTP alt hesabı: ") + e2.Trim());
        }
        _log?.Invoke(LogLevel.Info, string.Format(L10n.T(exists ? "{0}: {1} → FTP hesabı {2} yenilendi" : "{0}: {1} → FTP hesabı {2} açıldı"), "Plesk", site.Domain, user));
        // Unlike cPanel, the login is the bare FtpUser with no domain suffix.
        return new PanelApiGrant("ftps", _c.Host, _c.FtpPort, user, pw, "/");
    }

    /// <summary>Geri al: --remove; "yok" hatası sessiz.</summary>
    public async Task RevokeAsync(PanelApiSite site, CancellationToken ct)
    {
        // A non-zero exit is tolerated only when stderr says "not exist" or "not found".
        var (code, _, stderr) = await CliAsync("ftpsubaccount", ["--remove", site.FtpUser, "-domain", site.Domain], ct);
        if (code != 0 && !stderr.Contains("not exist", StringComparison.OrdinalIgnoreCase) && !stderr.Contains("not found", StringComparison.OrdinalIgnoreCase))
            throw new IOException(L10n.T("Plesk FTP silme: ") + stderr.Trim());
        // For the old name, both a non-zero exit and an IOException are ignored.
        if (site.FtpUserOld != site.FtpUser)
            try { await CliAsync("ftpsubaccount", ["--remove", site.FtpUserOld, "-domain", site.Domain], ct); }
            catch (IOException) { }
    }
}
