/*
 * Wraps the cPanel UAPI and the WHM JSON-API behind IPanelApi so a site's files can be reached
 * over a dedicated FTP login. Every request goes through CallAsync, which turns HTTP,
 * authentication and JSON failures into IOException; UapiAsync builds on it and picks the cPanel
 * or WHM route from the mode fixed at construction. ListSitesAsync walks the accounts from
 * AccountsAsync and reads each one's domains. EnsureFtpAccountAsync creates or re-passwords an FTP
 * login for one site, and RevokeAsync deletes it, including any login under the site's previous
 * FtpUser name.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Panels;

/// <summary>
/// cPanel (UAPI) ve WHM (JSON-API).
///   UAPI (module=&lt;hesap&gt;): Variables, DomainInfo, Ftp::list_ftp, Ftp::add_ftp, Ftp::passwd, Ftp::delete_ftp
///   WHM  (user=&lt;hesap&gt;):   listaccts, version
/// </summary>
public sealed class CPanelApi : IPanelApi
{
    readonly PanelApiConnection _c;
    readonly HttpClient _http;
    readonly Action<LogLevel, string>? _log;
    readonly bool _whm;

    public void Dispose() => _http.Dispose();
    public PanelApiKind Kind => _whm ? PanelApiKind.Whm : PanelApiKind.CPanel;

    //  Yetki başlığı: cPanel-hesabı token'ı → "cpanel user:token";
    //  WHM token'ı → "whm user:token".
    public CPanelApi(PanelApiConnection c, Action<LogLevel, string>? log, bool whm)
    {
        _c = c;
        _log = log;
        _whm = whm;
        _http = PanelApi.NewHttp(c, log);
        // The header scheme is "whm" or "cpanel" and the credential is "user:token". It is set
        // once on the shared client, so every later request carries it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(whm ? "whm" : "cpanel", c.Username + ":" + c.Token);
    }

    async Task<JsonNode> CallAsync(string url, CancellationToken ct)
    {
        // 401 and 403 get a credential message. Any other non-success status reports the code and
        // at most 120 characters of the body. A body that is not JSON, or that parses to null,
        // also becomes an IOException, so callers only ever see IOException.
        using var r = await _http.GetAsync(url, ct);
        var body = await r.Content.ReadAsStringAsync(ct);
        if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new IOException(string.Format(L10n.T("{0}: kimlik reddedildi (kullanıcı/API Token)."), Kind));
        if (!r.IsSuccessStatusCode)
            throw new IOException($"{Kind}: HTTP {(int)r.StatusCode} — {body[..Math.Min(body.Length, 120)]}");
        try { return JsonNode.Parse(body) ?? throw new IOException(L10n.T("boş yanıt")); }
        catch (System.Text.Json.JsonException) { throw new IOException(string.Format(L10n.T("{0}: JSON değil — {1}"), Kind, body[..Math.Min(body.Length, 120)])); }
    }

    /// <summary>
    /// cPanel UAPI. WHM kipinde istenen hesap cpanel_jsonapi_user parametresiyle seçilir.
    /// Hata biçimi WHM ve cPanel arasında tutarsız:
    /// cPanel: {"result":{"status":0,"errors":[...]}}; WHM: {"result":{"cpanelresult":{"error":"..."}}}.
    /// </summary>
    async Task<JsonNode> UapiAsync(string account, string module, string func, Dictionary<string, string> args, CancellationToken ct)
    {
        // Each key and value is URL-escaped and the pairs are joined with "&". An empty dictionary
        // gives an empty string, and then no "&" or "?" is appended to the URL below.
        var qs = string.Join("&", args.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        JsonNode rt;
        if (_whm)
        {
            // In WHM mode the UAPI call is tunnelled through json-api/cpanel with apiversion 3,
            // and the target account is chosen by cpanel_jsonapi_user.
            rt = await CallAsync($"{_c.BaseUrl}/json-api/cpanel?api.version=1&cpanel_jsonapi_user={Uri.EscapeDataString(account)}&cpanel_jsonapi_apiversion=3&cpanel_jsonapi_module={module}&cpanel_jsonapi_func={func}{(qs.Length > 0 ? "&" + qs : "")}", ct);
            // WHM reports its own errors in cpanelresult.error before the UAPI payload is
            // unwrapped from "result". After unwrapping, both modes go through the same status
            // check.
            var wherr = rt["cpanelresult"]?["error"]?.ToString();
            if (!string.IsNullOrEmpty(wherr))
                throw new IOException(string.Format(L10n.T("WHM {0}::{1}: {2} — WHM API token'ına \"all\" (tüm ayrıcalıklar) yetkisi gerekir; ya da hesabın kendi token'ıyla \"cPanel (hesap)\" kipini kullanın."), module, func, wherr));
            rt = rt["result"] ?? rt;
        }
        else
        {
            rt = await CallAsync($"{_c.BaseUrl}/execute/{module}/{func}{(qs.Length > 0 ? "?" + qs : "")}", ct);
        }
        // A status of "0" means failure. Example: {"status":0,"errors":["a","b"]} throws
        // "Ftp::passwd: a; b". If errors is not an array, its text or "bilinmeyen hata" is used.
        if (rt["status"]?.ToString() == "0")
        {
            var errs = (rt["errors"] as JsonArray)?.Select(x => x!.ToString()) ?? [rt["errors"]?.ToString() ?? "bilinmeyen hata"];
            throw new IOException($"{module}::{func}: {string.Join("; ", errs)}");
        }
        // Returns the "data" payload when it exists, otherwise the whole result node.
        return rt["data"] ?? rt;
    }

    /// <summary>Bağlantı sınaması: WHM → sunucu sürümü; cPanel kullanıcısı → kendi hesap bilgisi.</summary>
    public async Task<string> TestAsync(CancellationToken ct)
    {
        if (_whm)
        {
            // WHM mode reads the server version, and prints "?" if it is missing.
            var v = await CallAsync($"{_c.BaseUrl}/json-api/version?api.version=1", ct);
            return "WHM " + (v["data"]?["version"]?.ToString() ?? "?") + " · " + _c.Username;
        }
        // cPanel mode asks Variables::get_user_information for the user and falls back to the
        // connection's username.
        var u = await UapiAsync(_c.Username, "Variables", "get_user_information", new()
        {
            ["name"] = "user",
        }, ct);
        return "cPanel · " + (u["user"]?.ToString() ?? _c.Username);
    }

    /// <summary>
    /// WHM: listaccts — token'ın gördüğü hesaplar. cPanel: yalnız bağlanılan hesap.
    /// </summary>
    async Task<List<string>> AccountsAsync(CancellationToken ct)
    {
        // A cPanel-account token can only act on itself, so the single account is the connected
        // username.
        if (!_whm) return [_c.Username];
        var rt = await CallAsync($"{_c.BaseUrl}/json-api/listaccts?api.version=1", ct);
        // A metadata.result of "0" marks a failed listaccts call. If the acct array is missing,
        // the result is an empty list.
        if (rt["metadata"]?["result"]?.ToString() == "0")
            throw new IOException("WHM listaccts: " + rt["metadata"]?["reason"]);
        return (rt["data"]?["acct"] as JsonArray)?.Select(a => a!["user"]!.ToString()).ToList() ?? [];
    }

    /// <summary>
    /// Siteler: UAPI DomainInfo::domains_data — ana alan, ek alan ve alt alan dalları birlikte.
    /// </summary>
    public async Task<List<PanelApiSite>> ListSitesAsync(CancellationToken ct)
    {
        var outp = new List<PanelApiSite>();
        foreach (var acct in await AccountsAsync(ct))
        {
            JsonNode d;
            // A failing account is logged as a warning and skipped, so one account cannot abort
            // the whole listing.
            try { d = await UapiAsync(acct, "DomainInfo", "domains_data", new() { ["format"] = "hash" }, ct); }
            catch (IOException ex) { _log?.Invoke(LogLevel.Warn, acct + ": " + ex.Message); continue; }
            // The note "ana" tags the main domain and is checked again in EnsureFtpAccountAsync.
            // An addon or sub domain with no documentroot gets an empty DocRoot.
            if (d["main_domain"] is JsonObject main)
                outp.Add(new PanelApiSite(main["domain"]!.ToString(), acct,
                    main["documentroot"]?.ToString() ?? "/home/" + acct + "/public_html", "ana"));
            foreach (var kind in new[] { "addon_domains", "sub_domains" })
                if (d[kind] is JsonArray arr)
                    foreach (var a in arr)
                        outp.Add(new PanelApiSite(a!["domain"]!.ToString(), acct, a["documentroot"]?.ToString() ?? "",
                            kind == "addon_domains" ? "ek alan" : "alt alan"));
        }
        return outp;
    }

    //  Credential — FTP hesabı dalına sınırla, parolayı ver.

    /// <summary>
    /// Site dalına sınırlı FTP hesabı: adı FtpUser, giriş adı isim@ana alan.
    /// Yoksa add_ftp (homedir = site dalının /home/&lt;hesap&gt;/ altındaki yolu), varsa passwd ile
    /// parola yenilenir.
    /// </summary>
    public async Task<PanelApiGrant> EnsureFtpAccountAsync(PanelApiSite site, CancellationToken ct)
    {
        var user = site.FtpUser;
        var pw = PanelApi.NewPassword();
        var home = site.DocRoot;
        var prefix = "/home/" + site.Owner + "/";
        // homedir is made relative to the account home. Example: Owner "bob" and DocRoot
        // "/home/bob/public_html/shop" give "public_html/shop". A DocRoot outside /home/bob/ is
        // passed unchanged.
        if (home.StartsWith(prefix)) home = home[prefix.Length..];

        var existing = await UapiAsync(site.Owner, "Ftp", "list_ftp", [], ct);
        // A login counts as existing if the listed user equals FtpUser or starts with FtpUser +
        // "@". A non-array response counts as not existing, which leads to add_ftp.
        var exists = existing is JsonArray arr && arr.Any(x => x!["user"]?.ToString() == user
            || (x["user"]?.ToString() ?? "").StartsWith(user + "@"));
        if (exists)
            await UapiAsync(site.Owner, "Ftp", "passwd", new() { ["user"] = user, ["pass"] = pw }, ct);
        else
            await UapiAsync(site.Owner, "Ftp", "add_ftp", new()
            {
                ["user"] = user, ["pass"] = pw, ["homedir"] = home, ["quota"] = "0",
            }, ct);
        // The login is FtpUser@main domain. For a non-main site, domains_data is fetched again to
        // find the account's main domain, with site.Domain as the fallback.
        var domain = site.Note == "ana" ? site.Domain
            : (await UapiAsync(site.Owner, "DomainInfo", "domains_data", new() { ["format"] = "hash" }, ct))["main_domain"]?["domain"]?.ToString() ?? site.Domain;
        _log?.Invoke(LogLevel.Info, string.Format(L10n.T(exists ? "{0}: {1} → FTP hesabı {2} yenilendi" : "{0}: {1} → FTP hesabı {2} açıldı"), Kind, site.Domain, user + "@" + domain));
        // The grant points at the connection host and FtpPort over ftps, with root "/" relative to
        // the FTP homedir.
        return new PanelApiGrant("ftps", _c.Host, _c.FtpPort, user + "@" + domain, pw, "/");
    }

    /// <summary>Geri al: Ftp::delete_ftp (destroy=0); "yok" hatası sessiz.</summary>
    public async Task RevokeAsync(PanelApiSite site, CancellationToken ct)
    {
        // Only a "does not exist" failure is ignored here; other errors propagate. Deleting the
        // old name afterwards ignores every IOException.
        try { await UapiAsync(site.Owner, "Ftp", "delete_ftp", new() { ["user"] = site.FtpUser, ["destroy"] = "0" }, ct); }
        catch (IOException ex) when (ex.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase)) { }
        if (site.FtpUserOld != site.FtpUser)
            try { await UapiAsync(site.Owner, "Ftp", "delete_ftp", new() { ["user"] = site.FtpUserOld, ["destroy"] = "0" }, ct); }
            catch (IOException) { }
    }
}
