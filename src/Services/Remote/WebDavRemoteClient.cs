using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// WebDAV (RFC 4918) over HTTP or HTTPS, and the read-only "HTTP" site type that browses a plain
/// web server's index pages. Paths are the server's own URL paths, decoded; the site's RemotePath
/// is the collection the session starts in (Nextcloud: /remote.php/dav/files/USER/).
/// Listing = PROPFIND Depth 1; download = GET with Range; upload = one PUT, wrapped in LOCK/UNLOCK
/// when the site asks for it (SharePoint, IIS). Redirects are read here, not by HttpClient, so a
/// redirect to another host is followed only when the site allows it.
/// </summary>
public sealed class WebDavRemoteClient : IRemoteClient, IAsyncDisposable, ISiteBound, ConnectRetry.ITunable
{
    private static readonly XNamespace D = "DAV:";
    private static readonly HttpMethod Propfind = new("PROPFIND"), Proppatch = new("PROPPATCH"),
        Mkcol = new("MKCOL"), Move = new("MOVE"), LockMethod = new("LOCK"), Unlock = new("UNLOCK");

    /// <summary>The properties a listing needs; asking for them alone keeps big folders cheap.</summary>
    private const string PropfindBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop>"
        + "<D:resourcetype/><D:getcontentlength/><D:getlastmodified/></D:prop></D:propfind>";

    /// <summary>A server that sends us round in circles is given up on after this many hops.</summary>
    private const int MaxRedirects = 5;

    private static readonly Regex HrefRx = new(@"<a\s[^>]*?href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly Site _site;
    private readonly EffectiveSiteOptions _eff;
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly AuthenticationHeaderValue? _auth;
    /// <summary>Protocol.Http: a plain web server, listed through its index pages; no writes.</summary>
    private readonly bool _readOnly;
    private bool _connected;
    private string _banner = "";

    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _connected;
    public string? ServerBanner => _banner;
    public Site BoundSite => _site;
    public int? ConnectRetriesOverride { get; set; }

    internal TimeSpan OpTimeout { get; set; } = CloudHttp.DefaultOpTimeout();
    internal TimeSpan ReadTimeout { get; set; }
    internal TimeSpan UploadTimeout { get; set; }

    public WebDavRemoteClient(Site site, string password)
    {
        _site = site;
        _eff = SiteOptions.Effective(site, App.Settings);
        _readOnly = site.Protocol == Protocol.Http;
        ReadTimeout = OpTimeout;
        UploadTimeout = CloudHttp.DefaultUploadTimeout(OpTimeout);
        _http = CloudHttp.Build(site, () => Log);
        // UriBuilder puts an IPv6 literal in brackets; a port of 0 or less means the default one.
        _base = new UriBuilder(site.UseTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, site.Host,
            site.Port > 0 ? site.Port : Site.DefaultPort(site.Protocol, site.UseTls)).Uri;
        // Basic, sent up front: WebDAV servers (Nextcloud, ownCloud, Apache, IIS with basic auth,
        // rclone) all take it, and the HttpClient has no credential store of its own here.
        if (!string.IsNullOrEmpty(site.Username))
            _auth = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(site.Username + ":" + (password ?? ""))));
    }

    // ---------- HTTP core ----------

    /// <summary>The URL of a remote path: each segment escaped, collections with a trailing '/'.</summary>
    private Uri Url(string path, bool collection = false)
    {
        var p = RemotePath.Normalize(path);
        var enc = string.Join('/', p.Split('/').Select(Uri.EscapeDataString));
        if (collection && !enc.EndsWith('/')) enc += "/";
        return new Uri(_base, enc);
    }

    /// <summary>
    /// Sends one request (rebuilt on each retry and redirect hop) and returns the final answer.
    /// Redirects within the site's host are followed; one to another host only with
    /// WebDavCrossHostRedirect, and never from HTTPS down to plain HTTP.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, Action<HttpRequestMessage>? setup,
        CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, bool upload = false)
    {
        for (int hop = 0; ; hop++)
        {
            var target = uri;
            Log?.Invoke(LogLevel.Command, $"{method} {Uri.UnescapeDataString(target.AbsolutePath)}");
            var resp = await CloudHttp.SendAsync(_http, () =>
            {
                var req = new HttpRequestMessage(method, target);
                if (_auth != null) req.Headers.Authorization = _auth;
                setup?.Invoke(req);
                return req;
            }, ct, completion, OpTimeout, ReadTimeout, upload ? UploadTimeout : null).ConfigureAwait(false);
            Log?.Invoke(LogLevel.Response, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if ((int)resp.StatusCode is not (301 or 302 or 303 or 307 or 308) || resp.Headers.Location is not { } loc)
                return resp;
            resp.Dispose();
            uri = NextHop(target, loc, hop);
        }
    }

    /// <summary>
    /// The next address of a redirect. A refused one is an HttpRequestException without an inner
    /// exception, which RetryPolicy does not repeat: the server would send the same answer again.
    /// </summary>
    private Uri NextHop(Uri from, Uri loc, int hop)
    {
        var next = loc.IsAbsoluteUri ? loc : new Uri(from, loc);
        if (hop + 1 >= MaxRedirects || next.Scheme is not ("http" or "https"))
            throw new HttpRequestException(L10n.T("WebDAV: yönlendirme izlenmedi:") + " " + CloudHttp.Truncate(next.OriginalString, 120));
        // A redirect must not take the password and data off TLS.
        if (from.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps)
            throw new HttpRequestException(L10n.T("WebDAV: HTTPS'ten düz HTTP'ye yönlendirme reddedildi:") + " " + next.GetLeftPart(UriPartial.Authority));
        bool sameHost = string.Equals(next.IdnHost, _base.IdnHost, StringComparison.OrdinalIgnoreCase) && next.Port == _base.Port;
        if (!sameHost)
        {
            if (!_eff.WebDavCrossHostRedirect)
                throw new HttpRequestException(L10n.T("WebDAV sunucusu başka bir sunucuya yönlendirdi; site ayarında sunucular arası yönlendirme kapalı olduğu için izlenmedi:")
                    + " " + next.GetLeftPart(UriPartial.Authority));
            Log?.Invoke(LogLevel.Warn, L10n.T("Başka sunucuya yönlendiriliyor:") + " " + next.GetLeftPart(UriPartial.Authority));
        }
        return next;
    }

    /// <summary>The exception for a failed answer; the body (cut short) tells the user why.</summary>
    private async Task<Exception> FailAsync(HttpResponseMessage resp, string what, string path, CancellationToken ct)
    {
        // 401 and 403 are UnauthorizedAccessException, which neither ConnectRetry nor RetryPolicy
        // repeats: a second try cannot fix a wrong password or a missing right.
        switch ((int)resp.StatusCode)
        {
            case 401: return new UnauthorizedAccessException(L10n.T("WebDAV oturum açma reddedildi (401): kullanıcı adı ya da parola yanlış."));
            case 403: return new UnauthorizedAccessException(L10n.T("WebDAV: erişim reddedildi (403):") + " " + path);
            case 404: return new FileNotFoundException(L10n.T("Uzak öğe bulunamadı:") + " " + path);
            case 423: return new IOException(L10n.T("Uzak öğe kilitli (423); başka bir istemci kilitlemiş:") + " " + path);
        }
        var body = await CloudHttp.ReadErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false);
        return new IOException($"WebDAV {what} {path}: {(int)resp.StatusCode} {resp.ReasonPhrase} — {CloudHttp.Truncate(body.Trim(), 300)}");
    }

    private void RefuseWrite()
    {
        if (_readOnly)
            throw new NotSupportedException(L10n.T("HTTP sitesi salt okunurdur: yükleme, silme, taşıma ve klasör oluşturma yapılamaz. Yazmak için WebDAV kullanın."));
    }

    // ---------- session ----------

    public async Task ConnectAsync(CancellationToken ct)
    {
        if (!_site.UseTls && _auth != null)
            Log?.Invoke(LogLevel.Warn, L10n.T("Düz HTTP: parola ve veriler ağda ŞİFRESİZ gider. Sunucu destekliyorsa HTTPS (davs://) kullanın."));
        Log?.Invoke(LogLevel.Info, string.Format(L10n.T("{0} sunucusuna bağlanılıyor..."), _base.GetLeftPart(UriPartial.Authority)));
        var start = await GetWorkingDirectoryAsync(ct).ConfigureAwait(false);
        // Only reaching the server is retried; what it answers (a refused login, no WebDAV at the
        // start path) would be the same on every try.
        HttpResponseMessage? resp = null;
        await ConnectRetry.RunAsync(ConnectRetriesOverride ?? _eff.RetryAttempts, async () =>
        {
            resp?.Dispose();
            resp = _readOnly
                ? await SendAsync(HttpMethod.Head, Url(start, true), null, ct).ConfigureAwait(false)
                : await PropfindAsync(start, "0", ct).ConfigureAwait(false);
        }, null, Log, ct).ConfigureAwait(false);
        using (resp)
        {
            if (!_readOnly) await RequireMultiStatusAsync(resp!, start, ct).ConfigureAwait(false);
            else if (!resp!.IsSuccessStatusCode) throw await FailAsync(resp, "HEAD", start, ct).ConfigureAwait(false);
            var server = resp!.Headers.Server.ToString();
            _banner = (_readOnly ? "HTTP" : "WebDAV") + (server.Length > 0 ? ": " + server : "");
        }
        _connected = true;
        Log?.Invoke(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
    }

    /// <summary>HTTP keeps no connection state: only the flag is cleared.</summary>
    public Task DisconnectAsync() { _connected = false; return Task.CompletedTask; }

    /// <summary>The collection the site starts in; "/" when none is set.</summary>
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) =>
        Task.FromResult(RemotePath.Normalize(_site.RemotePath));

    // ---------- PROPFIND ----------

    private Task<HttpResponseMessage> PropfindAsync(string path, string depth, CancellationToken ct) =>
        SendAsync(Propfind, Url(path, depth == "1"), req =>
        {
            req.Headers.TryAddWithoutValidation("Depth", depth);
            req.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");
        }, ct);

    /// <summary>
    /// A server that answers PROPFIND with a web page (200) or "method not allowed" has no WebDAV
    /// at that path: typically the DAV share lives below the root (/remote.php/dav/…, /dav/).
    /// </summary>
    private async Task RequireMultiStatusAsync(HttpResponseMessage resp, string path, CancellationToken ct)
    {
        if (resp.StatusCode == HttpStatusCode.MultiStatus) return;
        if (!resp.IsSuccessStatusCode && (int)resp.StatusCode is not (405 or 501))
            throw await FailAsync(resp, "PROPFIND", path, ct).ConfigureAwait(false);
        throw new WebDavNotAtRootException(string.Format(L10n.T(
            "{0} bir WebDAV klasörü değil (PROPFIND yanıtı {1}). Sunucunun DAV yolunu uzak başlangıç yolu olarak girin (ör. Nextcloud: /remote.php/dav/files/KULLANICI/, Apache: /dav/)."),
            path, (int)resp.StatusCode));
    }

    /// <summary>The responses of a multistatus body: decoded href path and entry (name not yet set).</summary>
    private static async Task<List<(string Href, RemoteEntry Entry)>> ParseMultiStatusAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, Async = true };
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = XmlReader.Create(s, settings);
        var doc = await XDocument.LoadAsync(reader, LoadOptions.None, ct).ConfigureAwait(false);
        var list = new List<(string, RemoteEntry)>();
        foreach (var r in doc.Root?.Elements(D + "response") ?? [])
        {
            var href = HrefPath(((string?)r.Element(D + "href") ?? "").Trim());
            if (href is null) continue;
            // Only the properties the server reports with a 2xx status are read.
            var props = r.Elements(D + "propstat")
                .Where(ps => ((string?)ps.Element(D + "status") ?? "").Split(' ') is [_, var code, ..] && code.StartsWith('2'))
                .SelectMany(ps => ps.Elements(D + "prop").Elements()).ToList();
            bool dir = props.Any(p => p.Name == D + "resourcetype" && p.Element(D + "collection") != null);
            var len = props.FirstOrDefault(p => p.Name == D + "getcontentlength")?.Value.Trim();
            var mod = props.FirstOrDefault(p => p.Name == D + "getlastmodified")?.Value.Trim();
            list.Add((href, new RemoteEntry
            {
                IsDirectory = dir,
                Size = !dir && long.TryParse(len, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1,
                Modified = DateTimeOffset.TryParse(mod, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
                    ? t.UtcDateTime : null,
            }));
            RemotePath.CheckListSize(list.Count);
        }
        return list;
    }

    /// <summary>The decoded, normalized path of an href (a path or a full http(s) URL); null if neither.</summary>
    private static string? HrefPath(string href)
    {
        // On Unix "/a/b" parses as an absolute file: URI, so the scheme is checked.
        if (Uri.TryCreate(href, UriKind.Absolute, out var u) && u.Scheme is "http" or "https")
            href = u.AbsolutePath;
        else if (!href.StartsWith('/')) return null;
        return RemotePath.Normalize(Uri.UnescapeDataString(href));
    }

    /// <summary>One item (PROPFIND Depth 0, or HEAD in HTTP mode); null when it does not exist.</summary>
    private async Task<RemoteEntry?> StatAsync(string path, CancellationToken ct)
    {
        if (_readOnly)
        {
            using var head = await SendAsync(HttpMethod.Head, Url(path), null, ct).ConfigureAwait(false);
            if (head.StatusCode == HttpStatusCode.NotFound) return null;
            if (!head.IsSuccessStatusCode) throw await FailAsync(head, "HEAD", path, ct).ConfigureAwait(false);
            // A folder answers through a redirect to its "/" form, or at that form directly.
            bool dir = head.RequestMessage?.RequestUri?.AbsolutePath.EndsWith('/') == true;
            return new RemoteEntry
            {
                Name = RemotePath.Name(path), FullPath = RemotePath.Normalize(path), IsDirectory = dir,
                Size = !dir && head.Content.Headers.ContentLength is { } cl ? cl : -1,
                Modified = head.Content.Headers.LastModified?.UtcDateTime,
            };
        }
        using var resp = await PropfindAsync(path, "0", ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        await RequireMultiStatusAsync(resp, path, ct).ConfigureAwait(false);
        var items = await ParseMultiStatusAsync(resp, ct).ConfigureAwait(false);
        if (items.Count == 0) return null;
        var e = items[0].Entry;
        e.Name = RemotePath.Name(path);
        e.FullPath = RemotePath.Normalize(path);
        return e;
    }

    // ---------- listing ----------

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct)
    {
        var dir = RemotePath.Normalize(path);
        if (_readOnly) return await ListIndexAsync(dir, ct).ConfigureAwait(false);
        using var resp = await PropfindAsync(dir, "1", ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new DirectoryNotFoundException(L10n.T("Klasör bulunamadı:") + " " + dir);
        await RequireMultiStatusAsync(resp, dir, ct).ConfigureAwait(false);
        // Children are the responses one level below the path the server finally answered for
        // (after redirects); the response for that path itself says whether it is a folder.
        var self = HrefPath(resp.RequestMessage?.RequestUri?.AbsolutePath ?? "") ?? dir;
        var list = new List<RemoteEntry>();
        foreach (var (href, e) in await ParseMultiStatusAsync(resp, ct).ConfigureAwait(false))
        {
            if (href == self)
            {
                if (!e.IsDirectory) throw new IOException(L10n.T("Klasör değil:") + " " + dir);
                continue;
            }
            var name = RemotePath.Name(href);
            if (RemotePath.Parent(href) != self || RemotePath.IsTraversalName(name)) continue;
            e.Name = name;
            e.FullPath = RemotePath.Combine(dir, name);
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// HTTP mode: the links of a server-generated index page (Apache, nginx autoindex,
    /// python -m http.server) that point one level below it. Sort and parent links fall out by
    /// that rule. Such pages carry no sizes that can be read reliably, so Size is -1.
    /// </summary>
    private async Task<IReadOnlyList<RemoteEntry>> ListIndexAsync(string dir, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, Url(dir, true), null, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new DirectoryNotFoundException(L10n.T("Klasör bulunamadı:") + " " + dir);
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "GET", dir, ct).ConfigureAwait(false);
        if (resp.Content.Headers.ContentType?.MediaType is not ("text/html" or "application/xhtml+xml"))
            throw new IOException(L10n.T("Bu adres bir dizin sayfası (HTML) döndürmedi:") + " " + dir);
        var page = resp.RequestMessage?.RequestUri ?? Url(dir, true);
        var self = RemotePath.Normalize(Uri.UnescapeDataString(page.AbsolutePath));
        var html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var list = new List<RemoteEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in HrefRx.Matches(html))
        {
            var href = WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            if (href.Length == 0 || href.IndexOfAny(['?', '#']) >= 0 || !Uri.TryCreate(page, href, out var u)
                || u.Scheme != page.Scheme || u.Authority != page.Authority) continue;
            var p = RemotePath.Normalize(Uri.UnescapeDataString(u.AbsolutePath));
            var name = RemotePath.Name(p);
            if (RemotePath.Parent(p) != self || RemotePath.IsTraversalName(name) || !seen.Add(name)) continue;
            list.Add(new RemoteEntry
            {
                Name = name, FullPath = RemotePath.Combine(dir, name),
                IsDirectory = u.AbsolutePath.EndsWith('/'), Size = -1,
            });
            RemotePath.CheckListSize(list.Count);
        }
        return list;
    }

    // ---------- transfers ----------

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        var resp = await SendAsync(HttpMethod.Get, Url(path), req =>
        {
            // "bytes=1000-" for an offset of 1000; none when reading from the start.
            if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
        }, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "GET", path, ct).ConfigureAwait(false);
            RemoteRead.RequireRange(resp, offset);
            return Bandwidth.Download(CloudHttp.WrapReadStream(
                await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), () => ReadTimeout, resp), false);
        }
        catch { resp.Dispose(); throw; }
    }

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
        => RemoteRead.DownloadByRangeAsync(this, "WebDAV", remotePath, localPath, progress, ct, resume);

    /// <summary>
    /// One PUT of the whole file (WebDAV has no standard way to append, so resume starts over).
    /// With Site.WebDavLock the target is locked first and the PUT carries the lock token.
    /// </summary>
    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        RefuseWrite();
        long total = new FileInfo(localPath).Length;
        string? token = _site.WebDavLock ? await LockAsync(remotePath, ct).ConfigureAwait(false) : null;
        // With safe upload on (Settings.SafeUpload), the file is written under a temp name beside
        // the target and moved over it only when whole, as FtpRemoteClient does, so an interrupted
        // upload never leaves the target half written.
        var put = App.Settings.SafeUpload ? RemoteStaging.UniqueTempPathFor(remotePath) : remotePath;
        try
        {
            await using var fs = CloudHttp.OpenUploadStream(localPath);
            using var resp = await SendAsync(HttpMethod.Put, Url(put), req =>
            {
                // Rewound so a resent or redirected request carries the file from its start.
                fs.Position = 0;
                var content = new StreamContent(Bandwidth.Upload(fs, true), Bandwidth.BufferBytes);
                content.Headers.ContentLength = total;
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Content = content;
                if (token != null && put == remotePath) req.Headers.TryAddWithoutValidation("If", "(" + token + ")");
            }, ct, upload: true).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "PUT", put, ct).ConfigureAwait(false);
            // A PUT does not refuse a short body: a file that shrank while being read must not
            // count as uploaded.
            if (fs.Position != total)
                throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            // The lock, where one is held, is on the target the temp replaces.
            if (put != remotePath) await MoveAsync(put, remotePath, true, token, ct).ConfigureAwait(false);
            progress?.Report(new TransferProgress { Transferred = total, Total = total });
        }
        catch when (put != remotePath)
        {
            try { await DeleteFileAsync(put, CancellationToken.None).ConfigureAwait(false); } catch { }
            throw;
        }
        finally
        {
            if (token != null) await UnlockAsync(remotePath, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An exclusive write lock on the target for the upload; its token, or null when the server
    /// has no locking (then the upload goes on without it, with a warning).
    /// </summary>
    private async Task<string?> LockAsync(string path, CancellationToken ct)
    {
        const string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:lockinfo xmlns:D=\"DAV:\">"
            + "<D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner>obnoTra</D:owner></D:lockinfo>";
        using var resp = await SendAsync(LockMethod, Url(path), req =>
        {
            req.Headers.TryAddWithoutValidation("Depth", "0");
            req.Headers.TryAddWithoutValidation("Timeout", "Second-600");
            req.Content = new StringContent(body, Encoding.UTF8, "application/xml");
        }, ct).ConfigureAwait(false);
        if ((int)resp.StatusCode is 405 or 501)
        {
            Log?.Invoke(LogLevel.Warn, L10n.T("Sunucu WebDAV kilidini (LOCK) desteklemiyor; kilitsiz yükleniyor."));
            return null;
        }
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "LOCK", path, ct).ConfigureAwait(false);
        if (resp.Headers.TryGetValues("Lock-Token", out var values) && values.FirstOrDefault() is { Length: > 0 } token)
            return token.Trim();
        throw new IOException(L10n.T("WebDAV LOCK yanıtında kilit belirteci (Lock-Token) yok:") + " " + path);
    }

    /// <summary>Releases an upload lock; a failure is only logged, since the lock times out anyway.</summary>
    private async Task UnlockAsync(string path, string token)
    {
        try
        {
            using var resp = await SendAsync(Unlock, Url(path),
                req => req.Headers.TryAddWithoutValidation("Lock-Token", token), CancellationToken.None).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                Log?.Invoke(LogLevel.Warn, $"UNLOCK {path}: {(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception ex) { Log?.Invoke(LogLevel.Warn, $"UNLOCK {path}: {ex.Message}"); }
    }

    // ---------- file and folder operations ----------

    /// <summary>MKCOL; missing parents are made first and an existing folder is no error (as FTP does).</summary>
    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        RefuseWrite();
        var dir = RemotePath.Normalize(path);
        if (dir == "/") return;
        for (int attempt = 0; ; attempt++)
        {
            using var resp = await SendAsync(Mkcol, Url(dir, true), null, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return;
            // 405: something already stands there, which is fine only if it is a folder.
            if (resp.StatusCode == HttpStatusCode.MethodNotAllowed
                && await StatAsync(dir, ct).ConfigureAwait(false) is { IsDirectory: true }) return;
            // 409: the parent is missing.
            if (resp.StatusCode == HttpStatusCode.Conflict && attempt == 0)
            {
                await CreateDirectoryAsync(RemotePath.Parent(dir), ct).ConfigureAwait(false);
                continue;
            }
            throw await FailAsync(resp, "MKCOL", dir, ct).ConfigureAwait(false);
        }
    }

    private async Task DeleteAsync(Uri url, string path, CancellationToken ct)
    {
        RefuseWrite();
        using var resp = await SendAsync(HttpMethod.Delete, url, null, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "DELETE", path, ct).ConfigureAwait(false);
    }

    public Task DeleteFileAsync(string path, CancellationToken ct) => DeleteAsync(Url(path), path, ct);

    /// <summary>DELETE on a collection removes it with everything inside (RFC 4918 §9.6.1).</summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => DeleteAsync(Url(path, true), path, ct);

    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        RefuseWrite();
        var kids = await ListAsync(path, ct).ConfigureAwait(false);
        if (kids.Count > 0) throw new IOException(L10n.T("Dizin boş değil."));
        await DeleteDirectoryAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>MOVE with "Overwrite: F": an existing target is never replaced (412).</summary>
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct) => MoveAsync(fromPath, toPath, false, null, ct);

    /// <summary>
    /// MOVE of one item. Without overwrite an existing target is refused; with it the target is
    /// replaced (a safe upload's last step), the lock token held on it, if any, sent for it.
    /// </summary>
    private async Task MoveAsync(string fromPath, string toPath, bool overwrite, string? token, CancellationToken ct)
    {
        RefuseWrite();
        using var resp = await SendAsync(Move, Url(fromPath), req =>
        {
            req.Headers.TryAddWithoutValidation("Destination", Url(toPath).AbsoluteUri);
            req.Headers.TryAddWithoutValidation("Overwrite", overwrite ? "T" : "F");
            if (token != null) req.Headers.TryAddWithoutValidation("If", "<" + Url(toPath).AbsoluteUri + "> (" + token + ")");
        }, ct).ConfigureAwait(false);
        if (!overwrite && resp.StatusCode == HttpStatusCode.PreconditionFailed)
            throw new IOException(L10n.T("Hedef zaten var; üzerine yazılmadı:") + " " + toPath);
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "MOVE", fromPath, ct).ConfigureAwait(false);
    }

    /// <summary>WebDAV has no permission bits.</summary>
    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        RefuseWrite();
        Log?.Invoke(LogLevel.Warn, L10n.T("WebDAV'da izin bitleri yoktur; chmod atlandı."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// PROPPATCH of getlastmodified. Most servers keep it read-only and answer 403 inside the
    /// multistatus; then, as in HTTP mode, false (the time is not set).
    /// </summary>
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
    {
        if (_readOnly) return false;
        var body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propertyupdate xmlns:D=\"DAV:\"><D:set><D:prop><D:getlastmodified>"
            + localTime.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture)
            + "</D:getlastmodified></D:prop></D:set></D:propertyupdate>";
        using var resp = await SendAsync(Proppatch, Url(path),
            req => req.Content = new StringContent(body, Encoding.UTF8, "application/xml"), ct).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.MultiStatus) return false;
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var doc = XDocument.Parse(text);
            var statuses = doc.Descendants(D + "propstat").Select(ps => (string?)ps.Element(D + "status") ?? "").ToList();
            return statuses.Count > 0 && statuses.All(s => s.Split(' ') is [_, var code, ..] && code.StartsWith('2'));
        }
        catch (XmlException) { return false; }
    }

    /// <summary>True for any existing item, file or folder.</summary>
    public async Task<bool> FileExistsAsync(string path, CancellationToken ct) =>
        await StatAsync(path, ct).ConfigureAwait(false) != null;

    /// <summary>File size; -1 for a folder, a missing item or an unknown size.</summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct) =>
        await StatAsync(path, ct).ConfigureAwait(false) is { IsDirectory: false } e ? e.Size : -1;

    public Task<string> ExecuteRawAsync(string command, CancellationToken ct) =>
        Task.FromResult(L10n.T("WebDAV ham komutu desteklemiyor."));

    /// <summary>WebDAV has no standard content hash (an ETag is not one).</summary>
    public Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct) =>
        Task.FromResult<(string Algorithm, string Value)?>(null);

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _http.Dispose();
    }
}
