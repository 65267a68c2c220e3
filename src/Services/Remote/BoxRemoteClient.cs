/*
 * Connects the program's remote-file interface to Box by turning slash paths into Box item ids and
 * mapping each file operation onto JSON calls against the API host or the upload host. JSON calls
 * go through JsonAsync, which gets a bearer token from CloudTokenStore and retries once after a
 * 401. Path lookups go through ResolveAsync, which walks folder listings down from the root id "0"
 * and keeps hits in a 30-second cache shared under a lock. Listings and resolutions fill that
 * cache, while uploads, deletes and renames clear it in finally blocks so later lookups see the
 * changed tree. ConnectAsync needs a non-empty refresh token, uploads choose a single multipart
 * POST or a session of hashed parts by size, and downloads follow the content redirect with a
 * second request.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Box HESAP istemcisi, Box REST API v2.0 (yalnız HTTPS, https://developer.box.com/reference).
///
/// Box'ın yol tabanlı REST'i yok: her öğe kendi sayısal id'siyle anılır. Dosya = "file",
/// klasör = "folder"; kök klasörün id'si "0". Bu yüzden path→id çözümlemesi klasör listeleri
/// üzerinden ilerler: <c>GET /folders/{id}/items</c>. Sıralı çağrıyı azaltmak için başarılı
/// çözümlemeler 30 sn bir path→{id,dir} önbelleğine alınır; yazma işlemleri (yaz/sil/yeniden adlandır)
/// önbelleği boşaltır. Erişim tokenı reddedilince (401) bir kez yenilenip istek tekrarlanır.
///
/// Yükleme iki yoldan:
///   * ≤ 50 MB → <c>POST /files/content</c> (attributes + multipart file)
///   * büyükse → oturum akışı: POST /files/upload_sessions → parçalar (PUT, Digest:
///     sha=&lt;base64 sha1&gt;) → POST .../commit (202 döndükçe beklenip yinelenir). Hata olursa
///     oturum, abort adresi varsa silinir.
/// İndirme: <c>GET /files/{id}/content</c> yönlendirmesi üzerinden (Range desteği — 206).
/// </summary>
public sealed class BoxRemoteClient : IRemoteClient, IAsyncDisposable, ISiteBound
{
    /// <summary>Box'ın tek çağrıyla kabul ettiği üst sınır (multipart). Üstü oturum akışı.</summary>
    public const long SimpleUploadLimit = 50L * 1024 * 1024;

    /// <summary>Token önbelleği için sunucu bağlamı.</summary>
    private readonly ObnoTra.Models.Site _site;
    /// <summary>
    /// Holds the refresh token, trimmed at construction. Reveal is called on every token fetch, and
    /// DisposeAsync disposes it.
    /// </summary>
    private readonly SecretBox _refresh;
    private readonly HttpClient _http;
    /// <summary>
    /// _api serves JSON calls and is the base for relative redirects. _upload serves file content
    /// and is the prefix that session endpoint addresses must match. Both come from
    /// DropboxOAuth.EnvEndpoint with the keys and defaults given in the constructor.
    /// </summary>
    private readonly string _api, _upload;
    /// <summary>
    /// ConnectAsync sets this after /users/me succeeds and DisconnectAsync clears it. None of the
    /// operations below read it.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Stays empty until ConnectAsync sets it to "Box: " followed by the account login.
    /// </summary>
    private string _banner = "";
    public ObnoTra.Models.Site BoundSite => _site;

    /// <summary>Box OAuth ayarı.</summary>
    internal static OAuthProvider Provider
    {
        get
        {
            // A new provider object is built on every read. An empty client secret is passed as
            // null.
            return new OAuthProvider("Box",
                DropboxOAuth.EnvEndpoint("OBNOTRA_BOX_AUTHZ", "https://account.box.com/api/oauth2/authorize"),
                DropboxOAuth.EnvEndpoint("OBNOTRA_BOX_TOKEN", "https://api.box.com/oauth2/token"),
                CloudKeys.BoxId,
                CloudKeys.BoxSecret.Length > 0 ? CloudKeys.BoxSecret : null,
                "", false, null);
        }
    }

    /// <summary>
    /// Receives the request line (Command) and status line (Response) from the request paths, plus
    /// info and warning messages. The constructor gives CloudHttp.Build a lambda that reads this
    /// event, so handlers added later are still seen.
    /// </summary>
    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _connected;
    public string ServerBanner => _banner;

    /// <summary>
    /// Passes no handler, so CloudHttp.Build(site, ...) creates the HTTP stack for the site.
    /// </summary>
    public BoxRemoteClient(Models.Site site, string? refreshToken)
        : this(site, refreshToken, null)
    {
    }

    /// <summary>
    /// Lets a caller inject its own HttpMessageHandler and timings. When a handler is given, the
    /// site-based build is skipped.
    /// </summary>
    internal BoxRemoteClient(Models.Site site, string? refreshToken,
                             HttpMessageHandler? handler,
                             TimeSpan? opTimeout = null, TimeSpan? readTimeout = null,
                             TimeSpan? uploadTimeout = null)
    {
        _site = site;
        // A null token becomes empty, and ConnectAsync rejects that before sending any request.
        _refresh = new SecretBox((refreshToken ?? "").Trim());
        _api = DropboxOAuth.EnvEndpoint("OBNOTRA_BOX_API", "https://api.box.com/2.0");
        _upload = DropboxOAuth.EnvEndpoint("OBNOTRA_BOX_UPLOAD", "https://upload.box.com/api/2.0");
        var op = opTimeout ?? CloudHttp.DefaultOpTimeout();
        OpTimeout = op;
        // Unset timeouts are derived from the operation timeout: reads reuse it as is, and uploads
        // get CloudHttp.DefaultUploadTimeout(op).
        ReadTimeout = readTimeout ?? op;
        UploadTimeout = uploadTimeout ?? CloudHttp.DefaultUploadTimeout(op);
        _http = handler is null ? CloudHttp.Build(site, () => Log) : CloudHttp.Build(handler);
    }

    /// <summary>
    /// Each call site fetches the token just before building its request, so a token renewed after
    /// Invalidate is picked up on the next attempt.
    /// </summary>
    private async Task<string> TokenAsync(CancellationToken ct)
        => await CloudTokenStore.AccessTokenAsync(Provider, _site, _refresh.Reveal(), _http, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// URLs that start with "http", such as upload-host URLs and the session endpoints Box returns,
    /// are used as given. Anything else is treated as a path under _api, so "/users/me" becomes
    /// _api + "/users/me". Every request built here carries the bearer header.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod m, string url, string tok) => new(m, url.StartsWith("http") ? url : _api + url)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tok) },
    };

    /// <summary>
    /// JSON isteği (api.box.com); token 401 olursa bir kez yenilenip tekrar denenir.
    /// <paramref name="nullOn404"/>: 404 durumunda çökmek yerine null döner (varlık sorguları).
    /// </summary>
    private async Task<JsonDocument?> JsonAsync(HttpMethod m, string url, object? json,
                                                CancellationToken ct, bool nullOn404 = false)
    {
        // deneme counts attempts. Only a 401 on attempt 0 loops again, so a second 401 falls
        // through to the error branch and throws.
        for (var deneme = 0; ; deneme++)
        {
            Log?.Invoke(LogLevel.Command, $"{m} {url}");
            var tok = await TokenAsync(ct).ConfigureAwait(false);
            // The request is passed as a factory, so each call to it builds a new message with new
            // content. The whole body is read before the status is examined.
            using var resp = await CloudHttp.SendAsync(_http, () =>
            {
                var r = Req(m, url, tok);
                if (json is not null)
                    r.Content = new StringContent(JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
                return r;
            }, ct, HttpCompletionOption.ResponseContentRead, opTimeout: OpTimeout).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Log?.Invoke(LogLevel.Response, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (resp.StatusCode == HttpStatusCode.Unauthorized && deneme == 0)
            {
                // Drops the cached access token for this provider and site, so the next TokenAsync
                // call in the loop gets a new one.
                CloudTokenStore.Invalidate(Provider, _site);
                continue;
            }
            // Only callers that set nullOn404 get null here. For everyone else a 404 throws an
            // IOException like any other failure.
            if (resp.StatusCode == HttpStatusCode.NotFound && nullOn404) return null;
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"Box {m} {url}: {(int)resp.StatusCode} — {Msg(body)}");
            // An empty body, for example from a successful DELETE, is parsed as an empty object,
            // so callers still receive a document they can dispose.
            return JsonDocument.Parse(body.Length == 0 ? "{}" : body);
        }
    }

    /// <summary>
    /// When the body is JSON with a message field, this returns "code: message", with the code
    /// prefix only if a code is present. Any other body is returned cut to 300 characters by
    /// CloudHttp.Truncate.
    /// </summary>
    private static string Msg(string body)
    {
        try
        {
            using var d = JsonDocument.Parse(body);
            if (d.RootElement.TryGetProperty("message", out var m))
                return (d.RootElement.TryGetProperty("code", out var c) ? c.GetString() + ": " : "")
                       + m.GetString();
        }
        catch { /* düz gövde */ }
        return CloudHttp.Truncate(body, 300);
    }

    // ---------------- path → id önbelleği ----------------

    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Maps each path to its id, folder flag and time stored. Keys compare case-insensitively,
    /// matching the name comparison in ResolveAsync. Every read and write takes _idsLock because
    /// lookups may run concurrently.
    /// </summary>
    private readonly Dictionary<string, (string Id, bool Dir, DateTime At)> _ids
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _idsLock = new();

    /// <summary>
    /// Clears every cached path, not only the changed one, because a delete or rename also makes
    /// the ids cached beneath it stale.
    /// </summary>
    private void Forget()
    {
        lock (_idsLock) _ids.Clear();
    }

    /// <summary>
    /// Yolun (id, dizin-mi) çözümü; yoksa null. Her düzey o anki klasör içeriğinden çözülür;
    /// başarı önbelleğe alınır.
    /// </summary>
    internal async Task<(string Id, bool Dir)?> ResolveAsync(string path, CancellationToken ct, bool fresh = false)
    {
        var p = RemotePath.Normalize(path);
        if (p == "/") return ("0", true); // Box'ta kök id'si her zaman "0"
        // With fresh set, the cache is skipped at this level and, through the recursive call, at
        // every ancestor, so each level is listed again.
        if (!fresh)
        {
            lock (_idsLock)
                if (_ids.TryGetValue(p, out var c) && DateTime.UtcNow - c.At < CacheTtl) return (c.Id, c.Dir);
        }
        // Recursion reaches the root first. For "/a/b/c.txt" it resolves "/a/b", which resolves
        // "/a", which hits the fixed root; then each level lists its parent's items and caches the
        // match.
        var parent = await ResolveAsync(RemotePath.Parent(p), ct, fresh).ConfigureAwait(false);
        // If the parent is missing or is a file, the walk ends with null.
        if (parent is not { Dir: true }) return null;               // üst klasör yoksa varlık yok
        var name = RemotePath.Name(p);
        foreach (var it in await ItemsAsync(parent.Value.Id, ct).ConfigureAwait(false))
        {
            var type = it.GetProperty("type").GetString();
            if (type is not ("file" or "folder")) continue;          // "web_link" vb. öğeler: hedef değil
            // The first file or folder whose name matches, ignoring case, wins.
            if (!string.Equals(it.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            var res = (it.GetProperty("id").GetString()!, type == "folder");
            Remember(p, res.Item1, res.Item2);
            return res;
        }
        // On a miss, any stale cache entry for this path is evicted so the next lookup cannot
        // return it.
        lock (_idsLock) _ids.Remove(p);
        return null;
    }

    private void Remember(string path, string id, bool dir)
    {
        lock (_idsLock) _ids[path] = (id, dir, DateTime.UtcNow);
    }

    /// <summary>Klasör içeriğini TAMAMEN getirir (limit + ofset sayfalama; 1000'er kayıtlık sayfa).</summary>
    private async Task<List<JsonElement>> ItemsAsync(string folderId, CancellationToken ct)
    {
        // Pages of up to 1000 entries are fetched by offset. With total_count 2500, requests go to
        // offsets 0, 1000 and 2000, and the loop stops once offset reaches 2500.
        var all = new List<JsonElement>();
        var offset = 0;
        while (true)
        {
            // The requested fields are limited to those that listing, resolving and metadata use.
            using var doc = (await JsonAsync(HttpMethod.Get,
                $"/folders/{folderId}/items?fields=id,type,name,size,modified_at,content_modified_at,sha1&limit=1000&offset={offset}",
                null, ct).ConfigureAwait(false))!;
            var root = doc.RootElement;
            var entries = root.GetProperty("entries");
            // Each entry is cloned because the page's JsonDocument is disposed when the loop
            // iteration ends.
            foreach (var it in entries.EnumerateArray()) all.Add(it.Clone());
            offset += entries.GetArrayLength();
            RemotePath.CheckListSize(all.Count);                     // sınırsız büyümeyi engelle
            // If total_count is absent, total equals offset, so the loop ends after the first
            // page.
            var total = root.TryGetProperty("total_count", out var tf) ? tf.GetInt32() : offset;
            if (entries.GetArrayLength() == 0 || offset >= total) break;
        }
        return all;
    }

    /// <summary>
    /// Turns a null from ResolveAsync into an IOException with the localized "not found" text and
    /// the path.
    /// </summary>
    private async Task<(string Id, bool Dir)> RequireAsync(string path, CancellationToken ct, bool fresh = false)
        => await ResolveAsync(path, ct, fresh).ConfigureAwait(false)
           ?? throw new IOException(L10n.T("Bulunamadı:") + " " + path);

    /// <summary>Var olan klasörün id'si; yoksa üst klasörü de gerekirse oluşturarak oluşturur.</summary>
    private async Task<string> EnsureFolderAsync(string path, CancellationToken ct, bool fresh = false)
    {
        var p = RemotePath.Normalize(path);
        // An existing folder's id is returned at once. A file at that path is an error.
        if (await ResolveAsync(p, ct, fresh).ConfigureAwait(false) is { } r)
        {
            if (!r.Dir) throw new IOException(L10n.T("Klasör bekleniyordu, dosya bulundu:") + " " + p);
            return r.Id;
        }
        // Missing ancestors are created top-down by recursion before this folder is posted. The
        // fixed root ends the recursion.
        var parentId = await EnsureFolderAsync(RemotePath.Parent(p), ct, fresh).ConfigureAwait(false);
        try
        {
            using var doc = (await JsonAsync(HttpMethod.Post, "/folders",
                new { name = RemotePath.Name(p), parent = new { id = parentId } }, ct).ConfigureAwait(false))!;
            // The new id is cached so the next level down can resolve its parent without a
            // listing.
            var id = doc.RootElement.GetProperty("id").GetString()!;
            Remember(p, id, true);
            return id;
        }
        catch (IOException ex) when (ex.Message.Contains(": 409 "))
        {
            // Yarışan başka bir yükleme bu adı az önce oluşturduysa mevcut id kullanılır.
            var existing = await ResolveAsync(p, ct, fresh: true).ConfigureAwait(false);
            // If the conflicting item is not a folder, the original 409 exception is rethrown.
            if (existing is { Dir: true }) return existing.Value.Id;
            throw;
        }
    }

    // ---------------- IRemoteClient ----------------

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Fails before any network call when no refresh token was stored.
        if (_refresh.IsEmpty)
            throw new IOException(L10n.T("Box yetkilendirmesi yok. Site Yöneticisi'nde 'Hesaba bağlan' ile yetki verin."));
        Log?.Invoke(LogLevel.Info, L10n.T("Box'a bağlanılıyor..."));
        // This call also checks the credentials: any non-success status throws from JsonAsync and
        // leaves _connected false.
        using var doc = (await JsonAsync(HttpMethod.Get, "/users/me?fields=login,name", null, ct).ConfigureAwait(false))!;
        _banner = "Box: " + (doc.RootElement.TryGetProperty("login", out var l) ? l.GetString() : "");
        _connected = true;
        Log?.Invoke(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
    }

    /// <summary>Yetki sihirbazı: token alınır, /users/me ile kimlik doğrulanır, kullanıcı adı döner.</summary>
    public static async Task<string> WhoAmIAsync(HttpClient http, string access, CancellationToken ct)
    {
        // Sends a single request with the given access token, without JsonAsync's
        // refresh-and-retry. Any failure, including an error status or a non-JSON body, gives an
        // empty string.
        try
        {
            var api = DropboxOAuth.EnvEndpoint("OBNOTRA_BOX_API", "https://api.box.com/2.0");
            using var r = new HttpRequestMessage(HttpMethod.Get, api + "/users/me?fields=login");
            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            using var resp = await CloudHttp.SendWithTimeoutAsync(http, r, ct, CloudHttp.DefaultOpTimeout()).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("login", out var l) ? l.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only clears the flag. The HttpClient and cached ids stay until DisposeAsync.
    /// </summary>
    public Task DisconnectAsync()
    {
        _connected = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always reports "/" because every path is handled as absolute.
    /// </summary>
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Task.FromResult("/");

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct)
    {
        var p = RemotePath.Normalize(path);
        // The folder id may come from the cache, but its items are always listed again.
        var dir = await RequireAsync(p, ct).ConfigureAwait(false);
        if (!dir.Dir) throw new IOException(L10n.T("Klasör değil:") + " " + p);
        var list = new List<RemoteEntry>();
        foreach (var it in await ItemsAsync(dir.Id, ct).ConfigureAwait(false))
        {
            var type = it.GetProperty("type").GetString();
            if (type is not ("file" or "folder")) continue;
            var name = it.GetProperty("name").GetString() ?? "";
            var isDir = type == "folder";
            DateTime? mod = null;
            // content_modified_at is used when it is a string. Otherwise modified_at is used, and
            // any value that is not a string leaves Modified null.
            var ts = it.TryGetProperty("content_modified_at", out var cm) && cm.ValueKind == JsonValueKind.String
                ? cm
                : it.TryGetProperty("modified_at", out var ma) ? ma : default;
            if (ts.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(ts.GetString(), null, DateTimeStyles.AdjustToUniversal, out var d))
                mod = d;
            var child = RemotePath.Combine(p, name);
            Remember(child, it.GetProperty("id").GetString()!, isDir); // listede gelen id'ler: ileride resolve'suz kullanılır
            // Folders report size 0. Files take the size field, or 0 if it is absent.
            list.Add(new RemoteEntry { Name = name, FullPath = child, IsDirectory = isDir,
                Size = !isDir && it.TryGetProperty("size", out var s) ? s.GetInt64() : 0, Modified = mod });
        }
        return list;
    }

    /// <summary>
    /// Returns null for a missing path, a folder, or a 404 on the metadata call. GetFileSizeAsync
    /// and TryGetChecksumAsync turn that null into -1 and null.
    /// </summary>
    private async Task<JsonElement?> FileMetaAsync(string path, CancellationToken ct)
    {
        var r = await ResolveAsync(path, ct).ConfigureAwait(false);
        if (r is null || r.Value.Dir) return null;
        using var doc = await JsonAsync(HttpMethod.Get,
            $"/files/{r.Value.Id}?fields=id,name,size,sha1,content_modified_at", null, ct, nullOn404: true)
            .ConfigureAwait(false);
        // Clone: belge dispose edildikten sonra da geçerli kalır.
        return doc is null ? null : doc.RootElement.Clone();
    }

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        // The lookup may hit the cache, so an id listed in the last 30 seconds is used without a
        // request.
        var (id, _) = await RequireAsync(path, ct).ConfigureAwait(false);
        // The token is fetched once, and a 401 here is not retried the way JsonAsync retries.
        var tok = await TokenAsync(ct).ConfigureAwait(false);
        // /content bir yönlendirme döner; hedef yalnız CheckTarget onayından sonra ve
        // bearer tokenı taşımayan ayrı bir istekle alınır.
        var first = await CloudHttp.SendAsync(_http, () => Req(HttpMethod.Get, "/files/" + id + "/content", tok),
                ct, HttpCompletionOption.ResponseHeadersRead, opTimeout: OpTimeout)
            .ConfigureAwait(false);
        try
        {
            // Only 302, 303 and 307 provide a download location. Any other status, including a
            // direct 200, is reported as an error built from the response body.
            var dest = first.StatusCode is HttpStatusCode.Found or HttpStatusCode.SeeOther
                               or HttpStatusCode.RedirectKeepVerb
                ? first.Headers.Location
                : null;
            if (dest is null)
            {
                var msg = await CloudHttp.ReadErrorAsync(first, ct, opTimeout: OpTimeout).ConfigureAwait(false);
                throw new IOException($"Box download: {(int)first.StatusCode} — {Msg(msg)}");
            }
            // A relative Location is resolved against the API base before CheckTarget sees it.
            if (!dest.IsAbsoluteUri) dest = new Uri(new Uri(_api), dest);
            dest = CloudHttp.CheckTarget(dest, _api);
            using var req = new HttpRequestMessage(HttpMethod.Get, dest);
            // No Range header is sent for offset 0. Offset 1000 sends "bytes=1000-".
            if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
            var resp = await CloudHttp.SendWithTimeoutAsync(_http, req, ct, OpTimeout,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var msg = await CloudHttp.ReadErrorAsync(resp, ct, opTimeout: OpTimeout).ConfigureAwait(false);
                    throw new IOException($"Box download: {(int)resp.StatusCode} — {Msg(msg)}");
                }
                RemoteRead.RequireRange(resp, offset);               // Range yok sayıldıysa sessiz bozma
                // The response is not disposed here; the wrapper receives it together with the
                // stream. ReadTimeout is read through a lambda, so later changes to it apply.
                return Bandwidth.Download(CloudHttp.WrapReadStream(await resp.Content.ReadAsStreamAsync(ct)
                    .ConfigureAwait(false), () => ReadTimeout, resp));
            }
            catch { resp.Dispose(); throw; }
        }
        finally { first.Dispose(); }
    }

    /// <summary>
    /// Hands the transfer to RemoteRead.DownloadByRangeAsync, passing this client and the label
    /// "Box".
    /// </summary>
    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
        => RemoteRead.DownloadByRangeAsync(this, "Box", remotePath, localPath, progress, ct, resume);

    public async Task UploadAsync(string localPath, string remotePath,
                                  IProgress<TransferProgress>? progress, CancellationToken ct,
                                  bool resume = false)
    {
        var p = RemotePath.Normalize(remotePath);
        // The local size decides the path: a file of exactly 52,428,800 bytes still goes through
        // the single POST.
        var total = new FileInfo(localPath).Length;
        var name = RemotePath.Name(p);
        // Parent folders are created if needed, then the target is looked up. Both steps bypass
        // the cache so a stale id cannot be used.
        var parentId = await EnsureFolderAsync(RemotePath.Parent(p), ct, fresh: true).ConfigureAwait(false);
        var existing = await ResolveAsync(p, ct, fresh: true).ConfigureAwait(false);
        // If a file already exists, its id is passed on so its content is replaced. A folder with
        // the same name stops the upload.
        if (existing is { Dir: true }) throw new IOException(L10n.T("Hedefte aynı adda bir klasör var:") + " " + p);
        try
        {
            if (total <= SimpleUploadLimit)
                await UploadSimpleAsync(localPath, name, parentId, existing?.Id, total, progress, ct).ConfigureAwait(false);
            else
                await UploadChunkedAsync(localPath, name, parentId, existing?.Id, total, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // The cache is cleared even on failure, because a partly completed call may already
            // have changed the tree.
            Forget();
        }
    }

    /// <summary>≤ 50 MB: tek multipart çağrı (attributes + file). Yeni dosyada attributes
    /// {name, parent}, var olanda güncelleme modunda {name}.</summary>
    private async Task UploadSimpleAsync(string localPath, string name, string parentId, string? existingId,
                                         long total, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        await using var fs = CloudHttp.OpenUploadStream(localPath);
        // With no existing id, the file is created under parentId. With one, the upload goes to
        // that file's own content endpoint and only the name is sent.
        var url = existingId is null ? _upload + "/files/content" : _upload + "/files/" + existingId + "/content";
        object attrs = existingId is null ? new { name, parent = new { id = parentId } } : new { name };
        Log?.Invoke(LogLevel.Command, "POST " + url);
        var tok = await TokenAsync(ct).ConfigureAwait(false);
        using var resp = await CloudHttp.SendAsync(_http, () =>
        {
            // The factory rewinds the stream, so each request it builds starts from the first
            // byte.
            if (fs.CanSeek) fs.Position = 0;
            var r = Req(HttpMethod.Post, url, tok);
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(JsonSerializer.Serialize(attrs), Encoding.UTF8), "attributes");
            // leaveOpen keeps fs open after the request so its final position can be compared with
            // total.
            var part = new StreamContent(Bandwidth.Upload(fs, leaveOpen: true), Bandwidth.BufferBytes);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, "file", name);
            r.Content = form;
            return r;
        }, ct, opTimeout: OpTimeout, readTimeout: ReadTimeout, uploadTimeout: UploadTimeout).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await CloudHttp.ReadErrorAsync(resp, ct, opTimeout: OpTimeout).ConfigureAwait(false);
            throw new IOException($"Box upload: {(int)resp.StatusCode} — {Msg(body)}");
        }
        // Yarım okunmuş kaynak yüklenip "başarılı" sayılmasın.
        if (fs.Position != total)
            throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
        // Progress is reported once, at the end, because the single POST gives no intermediate
        // counts here.
        progress?.Report(new TransferProgress { Transferred = total, Total = total });
    }

    /// <summary>
    /// &gt; 50 MB: oturum akışı. Oturum açılır, parçalar tek tek SHA-1 özetiyle yüklenir,
    /// commit 202 döndükçe beklenip yinelenir. Hata olursa oturum, abort adresi yükleme
    /// sunucusundaysa silinir ve hata yeniden fırlatılır.
    /// </summary>
    private async Task UploadChunkedAsync(string localPath, string name, string parentId, string? existingId,
                                          long total, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // New sessions send the folder, file name and size. A session for an existing file sends
        // only the size.
        var creating = existingId is null;
        var url = creating ? _upload + "/files/upload_sessions" : _upload + "/files/" + existingId + "/upload_sessions";
        object body = creating ? new { folder_id = parentId, file_size = total, file_name = name } : new { file_size = total };
        using var sess = (await JsonAsync(HttpMethod.Post, url, body, ct).ConfigureAwait(false))!;
        var root = sess.RootElement;
        var partSize = root.GetProperty("part_size").GetInt32();
        // Box sets the part size. Values outside 1 MiB to 128 MiB are rejected before a buffer of
        // that length is allocated.
        if (partSize is < 1048576 or > 134217728)
            throw new IOException(string.Format(L10n.T("Box: beklenmeyen parça boyu ({0})."), partSize));
        var endpoints = root.GetProperty("session_endpoints");
        var partUrl = endpoints.GetProperty("upload_part").GetString()!;
        var commitUrl = endpoints.GetProperty("commit").GetString()!;
        string? abortUrl = endpoints.TryGetProperty("abort", out var ab) ? ab.GetString() : null;

        // The part and commit addresses come from the server response, so each must start with the
        // upload base plus "/" before the token is sent to it. The abort address is checked only
        // when it is used.
        foreach (var u in (string[])[partUrl, commitUrl])
            if (!u.StartsWith(_upload + "/", StringComparison.OrdinalIgnoreCase))
                throw new IOException(L10n.T("Box: beklenmeyen oturum adresi reddedildi — ") + CloudHttp.Truncate(u, 120));

        var parts = new List<JsonElement>();
        using var fileHash = System.Security.Cryptography.SHA1.Create();
        await using var fs = CloudHttp.OpenUploadStream(localPath);
        // One buffer of part_size bytes is reused for every part. Each part is full-size except
        // possibly the last.
        var buf = new byte[partSize];
        long done = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            while (done < total)
            {
                int filled = 0;
                // A read can return fewer bytes than requested, so reading continues until the
                // buffer is full or the stream ends.
                while (filled < buf.Length)
                {
                    var n = await fs.ReadAsync(buf.AsMemory(filled), ct).ConfigureAwait(false);
                    if (n == 0) break;
                    filled += n;
                }
                if (filled == 0) break;                              // dosya yükleme sırasında kısaldı
                // The same bytes feed the incremental whole-file SHA-1. Each part also gets its
                // own SHA-1 for its Digest header.
                fileHash.TransformBlock(buf, 0, filled, null, 0);
                var digest = "sha=" + Convert.ToBase64String(
                    System.Security.Cryptography.SHA1.HashData(buf.AsSpan(0, filled)));
                // The part's start offset is captured so the factory always uses it, even after
                // done has moved on.
                var from = done;
                var tok = await TokenAsync(ct).ConfigureAwait(false);
                using var resp = await CloudHttp.SendAsync(_http, () =>
                {
                    var r = Req(HttpMethod.Put, partUrl, tok);
                    r.Headers.TryAddWithoutValidation("Digest", digest);
                    var part = new StreamContent(Bandwidth.Upload(new MemoryStream(buf, 0, filled, writable: false)), Bandwidth.BufferBytes);
                    part.Headers.ContentLength = filled;
                    part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // Content-Range bounds are inclusive. With an 8 MiB part size, the second part
                    // of a 20 MiB file is bytes 8388608-16777215/20971520.
                    part.Headers.ContentRange = new ContentRangeHeaderValue(from, from + filled - 1, total);
                    r.Content = part;
                    return r;
                }, ct, opTimeout: OpTimeout, readTimeout: ReadTimeout, uploadTimeout: UploadTimeout).ConfigureAwait(false);
                var pj = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new IOException($"Box upload part: {(int)resp.StatusCode} — {Msg(pj)}");
                using (var pd = JsonDocument.Parse(pj))
                    parts.Add(pd.RootElement.GetProperty("part").Clone());    // clone belge dispose edilince de geçerli
                done += filled;
                progress?.Report(new TransferProgress { Transferred = done, Total = total,
                    BytesPerSecond = done / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
            }
            // Catches a file that shrank during the read loop, leaving done below total.
            if (done != total)
                throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);

            // Finishing the incremental hash with an empty block gives the whole-file digest sent
            // with the commit.
            fileHash.TransformFinalBlock([], 0, 0);
            var fileDigest = "sha=" + Convert.ToBase64String(fileHash.Hash!);
            for (var attempt = 0; ; attempt++)
            {
                var tok = await TokenAsync(ct).ConfigureAwait(false);
                using var resp = await CloudHttp.SendAsync(_http, () =>
                {
                    var r = Req(HttpMethod.Post, commitUrl, tok);
                    r.Headers.TryAddWithoutValidation("Digest", fileDigest);
                    // The commit body lists the part objects returned by each PUT, in upload
                    // order.
                    r.Content = new StringContent(JsonSerializer.Serialize(new { parts }), Encoding.UTF8, "application/json");
                    return r;
                }, ct, opTimeout: OpTimeout, readTimeout: ReadTimeout, uploadTimeout: UploadTimeout).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Accepted) // işlem sürüyor: Retry-After kadar bekleyip yokla
                {
                    // At most ten waits are allowed: the 202 on attempt 10 throws. Each wait
                    // follows Retry-After, defaulting to 1 second and capped at 10 seconds.
                    if (attempt >= 10) throw new IOException(L10n.T("Box yüklemeyi zamanında tamamlamadı (commit 202)."));
                    var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1);
                    await Task.Delay(wait > TimeSpan.FromSeconds(10) ? TimeSpan.FromSeconds(10) : wait, ct).ConfigureAwait(false);
                    continue;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    var body2 = await CloudHttp.ReadErrorAsync(resp, ct, opTimeout: OpTimeout).ConfigureAwait(false);
                    throw new IOException($"Box upload commit: {(int)resp.StatusCode} — {Msg(body2)}");
                }
                // Any other success status ends the commit loop.
                break;
            }
        }
        catch
        {
            // Oturum iptali: iptal belirtecinden bağımsız, en iyi çaba; yalnız yükleme sunucusundaki adrese.
            if (abortUrl is not null
                && abortUrl.StartsWith(_upload + "/", StringComparison.OrdinalIgnoreCase))
                try
                {
                    // CancellationToken.None lets the abort run even after the caller has
                    // cancelled.
                    var tok = await TokenAsync(CancellationToken.None).ConfigureAwait(false);
                    using var req = Req(HttpMethod.Delete, abortUrl, tok);
                    using var resp = await CloudHttp.SendWithTimeoutAsync(_http, req, CancellationToken.None,
                        OpTimeout).ConfigureAwait(false);
                }
                catch { /* iptal hatası asıl hatayı örtmesin */ }
            // The original exception always propagates, whether or not the abort succeeded.
            throw;
        }
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        var p = RemotePath.Normalize(path);
        var name = RemotePath.Name(p);
        // Missing ancestors are made by EnsureFolderAsync; the folder itself must not exist yet.
        var parentId = await EnsureFolderAsync(RemotePath.Parent(p), ct, fresh: true).ConfigureAwait(false);
        // Unlike EnsureFolderAsync, this path has no 409 handling, so any server refusal surfaces
        // as an IOException from JsonAsync.
        using var doc = (await JsonAsync(HttpMethod.Post, "/folders",
            new { name, parent = new { id = parentId } }, ct).ConfigureAwait(false))!;
        // The new folder is cached so an immediate upload into it needs no listing.
        Remember(p, doc.RootElement.GetProperty("id").GetString()!, true);
    }

    public async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        // The lookup bypasses the cache. The item type then picks the endpoint: folders are
        // deleted with recursive=true, files by their file id.
        var r = await ResolveAsync(path, ct, fresh: true).ConfigureAwait(false)
                ?? throw new IOException(L10n.T("Bulunamadı:") + " " + path);
        try
        {
            using var d = await JsonAsync(HttpMethod.Delete,
                r.Dir ? "/folders/" + r.Id + "?recursive=true" : "/files/" + r.Id, null, ct).ConfigureAwait(false);
        }
        finally
        {
            Forget();
        }
    }

    /// <summary>DeleteFileAsync ile aynı: dosya/klasör ayrımı orada yapılır, klasörler içerikleriyle silinir.</summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => DeleteFileAsync(path, ct);

    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        var r = await ResolveAsync(path, ct, fresh: true).ConfigureAwait(false)
                ?? throw new IOException(L10n.T("Bulunamadı:") + " " + path);
        // A file path is refused here before any delete request is sent.
        if (!r.Dir) throw new IOException(L10n.T("Klasör değil:") + " " + path);
        try
        {
            // recursive=false: boş olmayan klasörü sunucu reddeder.
            using var d = await JsonAsync(HttpMethod.Delete, "/folders/" + r.Id + "?recursive=false",
                null, ct).ConfigureAwait(false);
        }
        finally
        {
            Forget();
        }
    }

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken ct)
    {
        // A single PUT both moves and renames, because the new name and the destination parent id
        // are sent together.
        var r = await ResolveAsync(fromPath, ct, fresh: true).ConfigureAwait(false)
                ?? throw new IOException(L10n.T("Bulunamadı:") + " " + fromPath);
        var to = RemotePath.Normalize(toPath);
        // The destination parent must already exist and is resolved without the cache. It is never
        // created here.
        var parent = await RequireAsync(RemotePath.Parent(to), ct, fresh: true).ConfigureAwait(false);
        try
        {
            using var d = await JsonAsync(HttpMethod.Put, (r.Dir ? "/folders/" : "/files/") + r.Id,
                new { name = RemotePath.Name(to), parent = new { id = parent.Id } }, ct).ConfigureAwait(false);
        }
        finally
        {
            Forget();
        }
    }

    /// <summary>
    /// No request is sent; the call only logs a warning.
    /// </summary>
    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        Log?.Invoke(LogLevel.Warn, L10n.T("Box'ta izin bitleri yoktur; chmod atlandı."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returning false tells the caller that no time was set.
    /// </summary>
    public Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
        => Task.FromResult(false); // Box'a mtime yazılmaz

    /// <summary>
    /// The lookup bypasses the cache so recent creates and deletes are reflected. Folders also
    /// count as existing.
    /// </summary>
    public async Task<bool> FileExistsAsync(string path, CancellationToken ct)
        => await ResolveAsync(path, ct, fresh: true).ConfigureAwait(false) is not null;

    /// <summary>
    /// -1 means the path is missing, is a folder, or has no size field.
    /// </summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        var meta = await FileMetaAsync(path, ct).ConfigureAwait(false);
        return meta is not null && meta.Value.TryGetProperty("size", out var s) ? s.GetInt64() : -1;
    }

    /// <summary>
    /// The message is returned as the result rather than thrown.
    /// </summary>
    public Task<string> ExecuteRawAsync(string command, CancellationToken ct)
        => Task.FromResult(L10n.T("Box ham komutu desteklemiyor."));

    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        // Box dosya meta verisinde SHA-1 sunar.
        var meta = await FileMetaAsync(path, ct).ConfigureAwait(false);
        // The hash is returned in lower case under the name "SHA1". A missing or empty sha1 gives
        // null.
        return meta is not null && meta.Value.TryGetProperty("sha1", out var s)
               && s.GetString() is { Length: > 0 } h
            ? ("SHA1", h.ToLowerInvariant())
            : null;
    }

    /// <summary>
    /// Disconnects first, then releases the secret and the HttpClient that every request uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _refresh.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// These can be changed after construction. OpenReadAsync reads ReadTimeout through a lambda,
    /// so a new value also reaches streams that are already open.
    /// </summary>
    internal TimeSpan OpTimeout { get; set; }
    internal TimeSpan ReadTimeout { get; set; }
    internal TimeSpan UploadTimeout { get; set; }
}
