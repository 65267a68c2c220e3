/*
 * Talks to a DirectAdmin panel's HTTP API to check the login, list the user's domains, and create,
 * re-password or delete a per-domain FTP account whose root is the site's document root. All
 * requests share one HttpClient from PanelApi.NewHttp, with a Basic authorization header set once
 * in the constructor. GET replies must have a success status, while POST replies are returned
 * whatever their status (except 401) and judged by Result, which reads JSON or query-string
 * bodies. ListOf turns list replies into plain strings, and EnsureFtpAccountAsync lists existing
 * accounts first to choose between create and modify.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Web;

namespace ObnoTra.Services.Panels;

/// <summary>DirectAdmin — Login Key'ler için Authorization: Basic {kullanıcı}:{anahtar}.
/// CMD_API_FTP custom tipi FTP hesabının kökünü sitenin belge köküne sabitler. Kullanılan komutlar:
/// CMD_API_SHOW_USER_CONFIG (test), CMD_API_SHOW_DOMAINS (liste), CMD_API_FTP (hesap yönetimi)</summary>
public sealed class DirectAdminApi : IPanelApi, IDisposable
{
    private readonly PanelApiConnection _c;
    private readonly HttpClient _http;
    private readonly Action<Remote.LogLevel, string>? _log;

    public void Dispose() => _http.Dispose();
    public PanelApiKind Kind => PanelApiKind.DirectAdmin;
    public DirectAdminApi(PanelApiConnection c, Action<Remote.LogLevel, string>? log)
    {
        _c = c;
        _log = log;
        // The header is added after NewHttp builds the client, and because that client never
        // follows redirects, the credentials only go to the configured host and port.
        _http = PanelApi.NewHttp(c, log);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(c.Username + ":" + c.Token)));
    }

    /// <summary>
    /// Builds the URL as base/cmd?json=yes, adding "&amp;" and the query only when the query is
    /// non-empty; for example cmd CMD_API_FTP with "domain=x" gives
    /// base/CMD_API_FTP?json=yes&amp;domain=x. Callers must escape query values themselves.
    /// </summary>
    private async Task<string> GetAsync(string cmd, string query, CancellationToken ct)
    {
        using HttpResponseMessage r = await _http.GetAsync(
            $"{_c.BaseUrl}/{cmd}?json=yes" + (query.Length > 0 ? "&" + query : ""), ct);
        string body = await r.Content.ReadAsStringAsync(ct);
        if (r.StatusCode == HttpStatusCode.Unauthorized)
            throw new IOException(L10n.T("DirectAdmin: kimlik reddedildi (kullanıcı/Login Key)."));
        // A 401 gets its own localized message; any other non-success status throws with the
        // command name and numeric code, and the body is not included in the message.
        if (!r.IsSuccessStatusCode) throw new IOException($"DirectAdmin {cmd}: HTTP {(int)r.StatusCode}");
        return body;
    }
    private async Task<string> PostAsync(string cmd, Dictionary<string, string> form, CancellationToken ct)
    {
        // This writes json=yes into the caller's dictionary, so the form object is modified.
        form["json"] = "yes";
        using HttpResponseMessage r = await _http.PostAsync($"{_c.BaseUrl}/{cmd}", new FormUrlEncodedContent(form), ct);
        string body = await r.Content.ReadAsStringAsync(ct);
        if (r.StatusCode == HttpStatusCode.Unauthorized)
            throw new IOException(L10n.T("DirectAdmin: kimlik reddedildi."));
        return body; // hata olsa bile gövde döner — sonucu Result() çözer
    }

    /// <summary>
    /// In the JSON branch, a missing or empty "error" counts as success, and the message joins
    /// text, details and result. On failure, the error code is put in front unless it is "1" or
    /// already appears in the text: error "2" with text "bad" gives "2: bad", while error "1" gives
    /// just "bad". Any JSON parse failure falls through to query-string parsing, where only an
    /// error of "0" (or no error at all) counts as success.
    /// </summary>
    private static (bool ok, string text) Result(string body)
    {
        string t = body.TrimStart();
        if (t.StartsWith("{"))
        {
            try
            {
                JsonObject o = JsonNode.Parse(t)!.AsObject();
                string err = o["error"]?.ToString() ?? "0";
                string text = (o["text"]?.ToString() + " " + o["details"]?.ToString() + " " + o["result"]?.ToString()).Trim();
                return (err == "0" || err == "", err == "0" || err == "" ? text.Trim()
                    : (err != "1" && !text.Contains(err) ? err + ": " : "") + text);
            }
            catch { }
        }
        var nv = HttpUtility.ParseQueryString(body);
        string e = nv["error"] ?? "0";
        string txt = HttpUtility.UrlDecode((nv["text"] ?? "") + " " + (nv["details"] ?? "")).Trim();
        return (e == "0", txt);
    }

    /// <summary>Liste yanıtı → öğeler (JSON dizi/nesne veya list[] sorgu dizesi). {error} mesajı fırlatır</summary>
    private static List<string> ListOf(string body)
    {
        string t = body.TrimStart();
        if (t.StartsWith("["))
            return [.. JsonNode.Parse(t)!.AsArray().Select(x => x!.ToString())];
        if (t.StartsWith("{"))
        {
            JsonObject o = JsonNode.Parse(t)!.AsObject();
            // A "list" array is returned before the error field is checked, so a reply that has
            // both is treated as a list.
            if (o["list"] is JsonArray la) return [.. la.Select(x => x!.ToString())];
            if (o["error"] != null && o["error"]!.ToString() != "0")
                throw new IOException("DirectAdmin: " + (o["text"]?.ToString() ?? body));
            // Values stored under numeric keys are used, so {"0":"a.com","1":"b.com"} gives a.com
            // and b.com; if there are no numeric keys, the object's keys themselves become the
            // items.
            var keys = o.Where(kv => int.TryParse(kv.Key, out _)).Select(kv => kv.Value!.ToString()).ToList();
            return keys.Count > 0 ? keys : [.. o.Select(kv => kv.Key)]; // domain: {"ornek.com":"ornek.com"}
        }
        var nv = HttpUtility.ParseQueryString(body);
        if (nv["error"] is { } e && e != "0")
            throw new IOException("DirectAdmin: " + HttpUtility.UrlDecode(nv["text"] ?? body));
        // A query-string reply with no list[] entries gives an empty list, not an error.
        return [.. (nv.GetValues("list[]") ?? [])];
    }

    public async Task<string> TestAsync(CancellationToken ct)
    {
        string b = await GetAsync("CMD_API_SHOW_USER_CONFIG", "", ct);
        string t = b.TrimStart();
        // The username is read from JSON or from a query string, depending on the first non-space
        // character; an empty or missing name is treated as a failed test.
        string? user = t.StartsWith("{") ? JsonNode.Parse(t)?["username"]?.ToString()
            : HttpUtility.ParseQueryString(b)["username"];
        if (string.IsNullOrEmpty(user))
            throw new IOException(L10n.T("DirectAdmin: kullanıcı yapılandırması okunamadı (Login Key'in CMD_API_SHOW_USER_CONFIG izni var mı?)"));
        return "DirectAdmin · " + user;
    }

    public async Task<List<PanelApiSite>> ListSitesAsync(CancellationToken ct)
    {
        List<string> doms = ListOf(await GetAsync("CMD_API_SHOW_DOMAINS", "", ct));
        // Empty names are dropped, and each domain's document root is built as
        // /home/{user}/domains/{domain}/public_html from the connection username.
        return [.. doms.Where(d => d.Length > 0)
            .Select(d => new PanelApiSite(d, _c.Username,
                $"/home/{_c.Username}/domains/{d}/public_html", ""))];
    }

    /// <summary>
    /// A new password is generated on every call, so an existing account gets its password
    /// replaced. The account counts as existing if a listed name equals the bare user or starts
    /// with user@. The grant's path is "/" because the account root is already the document root,
    /// and "ftps" is what PanelApi.Apply maps to explicit FTPS.
    /// </summary>
    public async Task<PanelApiGrant> EnsureFtpAccountAsync(PanelApiSite site, CancellationToken ct)
    {
        string user = site.FtpUser, pw = PanelApi.NewPassword();
        List<string> existing = ListOf(await GetAsync("CMD_API_FTP", "domain=" + Uri.EscapeDataString(site.Domain), ct));
        bool exists = existing.Any(x => x == user || x.StartsWith(user + "@"));
        var form = new Dictionary<string, string>
        {
            ["domain"] = site.Domain, ["user"] = user, ["passwd"] = pw, ["passwd2"] = pw,
            ["action"] = exists ? "modify" : "create", ["type"] = "custom",
            ["custom_val"] = site.DocRoot, // FTP hesabının kökü = sitenin belge kökü
        };
        (bool ok, string text) = Result(await PostAsync("CMD_API_FTP", form, ct));
        if (!ok) throw new IOException(string.Format(
            L10n.T(exists ? "DirectAdmin FTP parola: {0}" : "DirectAdmin FTP hesap: {0}"), text));
        _log?.Invoke(Remote.LogLevel.Info, string.Format(
            L10n.T(exists ? "{0}: {1} → FTP hesabı {2} yenilendi" : "{0}: {1} → FTP hesabı {2} açıldı"),
            "DirectAdmin", site.Domain, user + "@" + site.Domain));
        return new PanelApiGrant("ftps", _c.Host, _c.FtpPort, user + "@" + site.Domain, pw, "/");
    }

    public async Task RevokeAsync(PanelApiSite site, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["domain"] = site.Domain, ["action"] = "delete", ["select0"] = site.FtpUser,
        };
        (bool ok, string text) = Result(await PostAsync("CMD_API_FTP", form, ct));
        // A "does not exist" reply is accepted, so revoking an account that is already gone still
        // succeeds.
        if (!ok && !text.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
            throw new IOException(L10n.T("DirectAdmin FTP silme: ") + text);
        // Eski adlı hesabı kaldırmayı da dener
        if (site.FtpUserOld != site.FtpUser)
        {
            // The old-name delete reply is never passed to Result, and any IOException from it is
            // swallowed, so this step cannot make the revoke fail.
            try
            {
                await PostAsync("CMD_API_FTP", new Dictionary<string, string>
                {
                    ["domain"] = site.Domain, ["action"] = "delete", ["select0"] = site.FtpUserOld,
                }, ct);
            }
            catch (IOException) { }
        }
    }
}
