/*
 * Talks to OneDrive through Microsoft Graph. Items are addressed by path, and a bearer access
 * token comes from the refresh token kept in a SecretBox. Most calls go through JsonAsync, which
 * gets a token, sends the request, invalidates the token and retries once on a first 401, and
 * returns null on 404 when the caller asks for that. Listing follows nextLink pages only while
 * they stay under the API base. Downloads first catch the content redirect, then read the target
 * without the bearer header. Uploads use one PUT up to 4 MiB and an upload session in 10 MiB
 * chunks above that.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Microsoft OneDrive (Graph delegated OAuth).
/// Yol → öğe yerine doğrudan path-adresleme kullanılır: Graph /me/drive/root:/a/b:/
/// Yükleme: ≤4MiB → tek PUT /content; büyük → 10MiB parçalı upload session.
/// </summary>
public sealed class OneDriveRemoteClient : IRemoteClient, IAsyncDisposable, ISiteBound
{
    /// <summary>
    /// 4 MiB is 4,194,304 bytes. The test in UploadAsync is &lt;=, so a file of exactly this size
    /// still goes as a single PUT.
    /// </summary>
    public const long SimpleUploadLimit = 4 * 1024 * 1024;
    /// <summary>
    /// 10,485,760 bytes is 32 × 327,680, so every session chunk except the last is a whole multiple
    /// of 320 KiB.
    /// </summary>
    public const int ChunkSize = 10 * 1024 * 1024; // 320 KiB'ın katı
    /// <summary>
    /// Stays empty until ConnectAsync has read the account from /me.
    /// </summary>
    private string _banner = "";

    private readonly Site _site;
    private readonly SecretBox _refresh; // refresh_token — diske korumasız yazılmaz
    private readonly HttpClient _http;
    /// <summary>
    /// Graph base URL. Req prefixes relative URLs with it, and nextLink pages, download redirects
    /// and upload URLs must stay under it.
    /// </summary>
    private readonly string _api;
    private bool _connected;

    public Site BoundSite => _site;

    /// <summary>
    /// Built anew on each access. Each endpoint can be overridden by an environment variable
    /// through EnvEndpoint. The same value, together with _site, is passed to CloudTokenStore both
    /// for fetching tokens and for invalidating them.
    /// </summary>
    internal static OAuthProvider Provider => new(
        "OneDrive",
        DropboxOAuth.EnvEndpoint("OBNOTRA_ONEDRIVE_AUTHZ", "https://login.microsoftonline.com/common/oauth2/v2.0/authorize"),
        DropboxOAuth.EnvEndpoint("OBNOTRA_ONEDRIVE_TOKEN", "https://login.microsoftonline.com/common/oauth2/v2.0/token"),
        CloudKeys.OneDriveId, null,
        // offline_access = yenileme jetonu; User.Read = /me doğrulaması.
        // prompt=select_account: tarayıcıda otomatik son hesapla yetki VERİLMESİN —
        // bağlanan hesap oturum açıp kendi rızasını vermeli, kimlik yayılmaz.
        "Files.ReadWrite offline_access User.Read", true,
        new Dictionary<string, string> { ["response_mode"] = "query", ["prompt"] = "select_account" });

    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _connected;
    public string ServerBanner => _banner;

    /// <summary>
    /// Passes nulls, so the HTTP client is built from the site settings and every timeout takes its
    /// default.
    /// </summary>
    public OneDriveRemoteClient(Site site, string? refreshToken)
        : this(site, refreshToken, null, null, null, null) { }

    /// <summary>
    /// When a handler is given, the client is built from it alone and Log is not wired into it.
    /// Otherwise CloudHttp.Build receives a lambda that reads Log at call time, so subscribers
    /// added later are still seen.
    /// </summary>
    internal OneDriveRemoteClient(Site site, string? refreshToken, HttpMessageHandler? handler,
        TimeSpan? opTimeout = null, TimeSpan? readTimeout = null, TimeSpan? uploadTimeout = null)
    {
        _site = site;
        // A null token is stored as an empty string, and any surrounding whitespace is trimmed
        // away.
        _refresh = new SecretBox((refreshToken ?? "").Trim());
        _api = DropboxOAuth.EnvEndpoint("OBNOTRA_ONEDRIVE_API", "https://graph.microsoft.com/v1.0");
        // The timeouts chain: ReadTimeout falls back to OpTimeout, and UploadTimeout is derived
        // from OpTimeout.
        OpTimeout = opTimeout ?? CloudHttp.DefaultOpTimeout();
        ReadTimeout = readTimeout ?? OpTimeout;
        UploadTimeout = uploadTimeout ?? CloudHttp.DefaultUploadTimeout(OpTimeout);
        _http = handler != null ? CloudHttp.Build(handler) : CloudHttp.Build(site, () => Log);
    }

    /// <summary>
    /// These are settable after construction. The read-stream wrapper reads ReadTimeout through a
    /// lambda, so a later change still applies to open streams.
    /// </summary>
    internal TimeSpan OpTimeout { get; set; }
    internal TimeSpan ReadTimeout { get; set; }
    internal TimeSpan UploadTimeout { get; set; }

    // ---------- yol → Graph adresi ----------

    /// <summary>Yolun öğe adresi: /me/drive/root (kök) ya da /me/drive/root:/a/b:</summary>
    internal static string ItemUrl(string path)
    {
        // Example: "/Docs/My File.txt", if Normalize leaves it as is, becomes "Docs/My File.txt"
        // and then "/me/drive/root:/Docs/My%20File.txt:". Segments are escaped one by one, so the
        // slashes between them stay literal.
        string p = RemotePath.Normalize(path).Trim('/');
        // The root has no path, so it cannot use the colon syntax and gets the plain root address.
        if (p.Length == 0) return "/me/drive/root";
        // İstek yolundaki karakterler (Graph path-adresleme: root:/yol:) kodlanır.
        string enc = string.Join('/', p.Split('/').Select(Uri.EscapeDataString));
        return "/me/drive/root:/" + enc + ":";
    }

    /// <summary>
    /// Sub("/a", "children") gives "/me/drive/root:/a:/children". For the root it gives
    /// "/me/drive/root/children".
    /// </summary>
    private static string Sub(string path, string tail) => ItemUrl(path) + "/" + tail;

    /// <summary>
    /// Each call reveals the refresh token and asks the token store for an access token. After
    /// Invalidate, the next call therefore gets a fresh one.
    /// </summary>
    private Task<string> TokenAsync(CancellationToken ct) =>
        CloudTokenStore.AccessTokenAsync(Provider, _site, _refresh.Reveal(), _http, ct);

    // ---------- çekirdek HTTP ----------

    private HttpRequestMessage Req(HttpMethod m, string url, string tok) => new(m, url.StartsWith("http") ? url : _api + url)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tok) }
    };

    /// <summary>
    /// The loop index counts attempts. Only attempt 0 may be repeated, so the method sends at most
    /// two requests.
    /// </summary>
    private async Task<JsonDocument?> JsonAsync(HttpMethod m, string url, object? json,
        CancellationToken ct, bool nullOn404 = false)
    {
        for (int deneme = 0; ; deneme++)
        {
            // Logged before each attempt, so a retried request appears twice in the log.
            Log?.Invoke(LogLevel.Command, $"{m} {url}");
            // The token is fetched inside the loop so that the retry after Invalidate uses a new
            // token.
            var tok = await TokenAsync(ct).ConfigureAwait(false);
            // The lambda builds a new request and new content each time it is called, because a
            // sent HttpRequestMessage cannot be sent again.
            using var resp = await CloudHttp.SendAsync(_http, () =>
            {
                var q = Req(m, url, tok);
                if (json != null) q.Content = new StringContent(JsonSerializer.Serialize(json), System.Text.Encoding.UTF8, "application/json");
                return q;
            }, ct, opTimeout: OpTimeout).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Log?.Invoke(LogLevel.Response, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            // Only the first 401 invalidates the token and retries. A second 401 falls through to
            // the IOException below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && deneme == 0)
            {
                CloudTokenStore.Invalidate(Provider, _site); continue;
            }
            // A 404 becomes null only when the caller asks for it. Otherwise it throws like any
            // other failure status.
            if (resp.StatusCode == HttpStatusCode.NotFound && nullOn404)
            {
                if (body.Length > 0) Log?.Invoke(LogLevel.Response, "404 — " + Msg(body));
                return null;
            }
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"OneDrive {m} {url}: {(int)resp.StatusCode} — {Msg(body)}");
            // An empty success body, such as from a DELETE, is parsed as "{}", so success always
            // yields a document. Callers dispose it.
            return JsonDocument.Parse(body.Length == 0 ? "{}" : body);
        }
    }

    /// <summary>
    /// Reads Graph's {"error":{"message":...}} shape. A null message returns the whole body. A
    /// parse failure is swallowed, and the raw body is then cut to 300 characters.
    /// </summary>
    private static string Msg(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m))
                return m.GetString() ?? body;
        }
        catch { }
        return CloudHttp.Truncate(body, 300);
    }

    // ---------- oturum ----------

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Connecting is refused outright when no refresh token is held.
        if (_refresh.IsEmpty)
            throw new IOException(L10n.T("OneDrive yetkilendirmesi yok. Site Yöneticisi'nde 'Hesaba bağlan' ile yetki verin."));
        Log?.Invoke(LogLevel.Info, L10n.T("OneDrive'a bağlanılıyor..."));
        // Proves the token works. Any failure surfaces as the IOException from JsonAsync.
        using var me = await JsonAsync(HttpMethod.Get, "/me?$select=userPrincipalName,mail,displayName", null, ct).ConfigureAwait(false);
        // me cannot be null here: nullOn404 is false, so JsonAsync either returns a document or
        // throws.
        var r = me!.RootElement;
        // Prefers mail. A missing or null mail falls back to userPrincipalName, and then to "".
        string mail = (r.TryGetProperty("mail", out var e) ? e.GetString() : null)
            ?? (r.TryGetProperty("userPrincipalName", out var u) ? u.GetString() : "") ?? "";
        _banner = "OneDrive: " + mail;
        _connected = true;
        Log?.Invoke(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
    }

    /// <summary>Bilgi için /me?$select=mail. Hatada boş.</summary>
    public static async Task<string> WhoAmIAsync(HttpClient http, string access, CancellationToken ct)
    {
        // Static and separate from any instance. The status code is not checked, so a JSON error
        // body without these fields also yields "". Any exception yields "" as well.
        try
        {
            var api = DropboxOAuth.EnvEndpoint("OBNOTRA_ONEDRIVE_API", "https://graph.microsoft.com/v1.0");
            using var req = new HttpRequestMessage(HttpMethod.Get, api + "/me?$select=userPrincipalName,mail");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            using var resp = await CloudHttp.SendWithTimeoutAsync(http, req, ct,
                CloudHttp.DefaultOpTimeout(), HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return (doc.RootElement.TryGetProperty("mail", out var m) ? m.GetString() : null)
                 ?? (doc.RootElement.TryGetProperty("userPrincipalName", out var u) ? u.GetString() : null) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only clears the flag. The HTTP client and the token stay usable.
    /// </summary>
    public Task DisconnectAsync() { _connected = false; return Task.CompletedTask; }
    /// <summary>
    /// No working-directory state is kept; it is always reported as the root.
    /// </summary>
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Task.FromResult("/");

    // ---------- dizin ----------

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct)
    {
        var list = new List<RemoteEntry>();
        // Asks for up to 1000 children per page. $select limits the fields to the ones ToEntry
        // reads.
        string? url = Sub(path, "children?$top=1000&$select=name,size,folder,file,lastModifiedDateTime,fileSystemInfo");
        while (url != null)
        {
            using var doc = await JsonAsync(HttpMethod.Get, url, null, ct, nullOn404: true).ConfigureAwait(false);
            // A null here means 404. At the root it is read as an account whose drive has never
            // been set up; elsewhere, as a missing folder.
            if (doc == null)
                throw new IOException(RemotePath.Normalize(path).Trim('/').Length == 0
                    ? L10n.T("Bu hesabın OneDrive'ı henüz kurulmamış. Tarayıcıda onedrive.live.com adresini bu hesapla bir kez açın, sonra yeniden bağlanın.")
                    : L10n.T("Klasör bulunamadı:") + " " + path);
            var root = doc.RootElement;
            foreach (var it in root.GetProperty("value").EnumerateArray())
                list.Add(ToEntry(it, path));
            // Checked after every page against the running total, not once at the end.
            RemotePath.CheckListSize(list.Count);
            // nextLink is an absolute URL. Req uses it unchanged because it starts with "http",
            // and it still carries the bearer token.
            url = root.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
            // nextLink SUNUCUNUN yazdığı URL'dir ve bearer jetonuyla istenir.
            // OneDrive listing, Graph api tabanına işaret EDER — bu tabanla sınırla.
            if (url != null && !url.StartsWith(_api + "/", StringComparison.OrdinalIgnoreCase))
                throw new IOException(L10n.T("OneDrive: beklenmeyen sayfalama adresi reddedildi — ") + CloudHttp.Truncate(url, 120));
        }
        return list;
    }

    /// <summary>
    /// A "folder" facet marks a directory. Size is read only for files, and folders report 0.
    /// </summary>
    private static RemoteEntry ToEntry(JsonElement e, string parent)
    {
        string name = e.GetProperty("name").GetString() ?? "";
        bool dir = e.TryGetProperty("folder", out _);
        long size = !dir && e.TryGetProperty("size", out var s) ? s.GetInt64() : 0;
        DateTime? mod = null;
        // Prefers fileSystemInfo.lastModifiedDateTime, which SetModifiedTimeAsync writes, over the
        // item's own timestamp. If neither exists, dt is a default JsonElement whose ValueKind is
        // Undefined, so the next line skips it.
        var dt = e.TryGetProperty("fileSystemInfo", out var fsi) && fsi.TryGetProperty("lastModifiedDateTime", out var m)
            ? m : (e.TryGetProperty("lastModifiedDateTime", out var m2) ? m2 : default);
        // AdjustToUniversal turns a time with an offset into UTC. A value that cannot be parsed
        // leaves Modified null.
        if (dt.ValueKind == JsonValueKind.String && DateTime.TryParse(dt.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)) mod = d;
        return new RemoteEntry
        {
            Name = name,
            FullPath = RemotePath.Combine(parent, name),
            IsDirectory = dir,
            Size = size,
            Modified = mod
        };
    }

    /// <summary>Öğe meta verisi; yoksa null. (size, file, hashes, folder)</summary>
    private async Task<JsonElement?> MetaAsync(string path, CancellationToken ct)
    {
        // Clone is required because doc is disposed on return. An uncloned element would point
        // into freed memory.
        using var doc = await JsonAsync(HttpMethod.Get, ItemUrl(path), null, ct, nullOn404: true).ConfigureAwait(false);
        return doc?.RootElement.Clone();
    }

    // ---------- kök/okuma/yazma ----------

    public async Task<System.IO.Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        // The token is fetched once here. Unlike JsonAsync, this path has no retry on 401.
        var tok = await TokenAsync(ct).ConfigureAwait(false);
        // Önce yönlendirmeyi yakala (bearer base'e gider, ön-imzalı CDN'e GİTMEZ).
        using var first = await CloudHttp.SendAsync(_http, () => Req(HttpMethod.Get, Sub(path, "content"), tok),
            ct, HttpCompletionOption.ResponseHeadersRead, opTimeout: OpTimeout).ConfigureAwait(false);
        // Only 302, 303 and 307 count as redirects. A 200 or any other status, with or without a
        // body, is treated as an error.
        Uri? loc = ((int)first.StatusCode is 302 or 303 or 307) ? first.Headers.Location : null;
        if (loc == null)
        {
            // Yönlendirme yoksa içerik adresi alınamadı.
            string b = await CloudHttp.ReadErrorAsync(first, ct, OpTimeout).ConfigureAwait(false);
            throw new IOException($"OneDrive download: {(int)first.StatusCode} — {Msg(b)}");
        }
        // A relative Location is resolved against the API base before the target check.
        if (!loc.IsAbsoluteUri) loc = new Uri(new Uri(_api), loc);
        // The checked URI replaces loc, and only that URI is requested.
        loc = CloudHttp.CheckTarget(loc, _api);
        // This request carries no Authorization header, so the bearer token is never sent to the
        // content host.
        using var req = new HttpRequestMessage(HttpMethod.Get, loc);
        // The range is open-ended. Offset 100 sends "bytes=100-", and offset 0 sends no Range
        // header at all.
        if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
        // Not in a using: the returned stream owns the response. The catch below disposes it if
        // anything fails first.
        var resp = await CloudHttp.SendWithTimeoutAsync(_http, req, ct, OpTimeout, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
            {
                string b = await CloudHttp.ReadErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false);
                throw new IOException($"OneDrive download: {(int)resp.StatusCode} — {Msg(b)}");
            }
            // Before the body is used, the response and the asked-for offset go to
            // RemoteRead.RequireRange.
            RemoteRead.RequireRange(resp, offset);
            // Gelen bant genişliği de paylaşılan hıza tabi (giden gibi).
            return Bandwidth.Download(CloudHttp.WrapReadStream(
                await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), () => ReadTimeout, resp), false);
        }
        catch { resp.Dispose(); throw; }
    }

    /// <summary>
    /// Passes this client and the "OneDrive" label to the shared range-based downloader.
    /// </summary>
    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
        => RemoteRead.DownloadByRangeAsync(this, "OneDrive", remotePath, localPath, progress, ct, resume);

    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        // The size is measured once. It becomes the Content-Length and the value every short-read
        // check compares against.
        long total = new FileInfo(localPath).Length;
        // Example: exactly 4,194,304 bytes takes this branch, while 4,194,305 bytes goes to an
        // upload session.
        if (total <= SimpleUploadLimit)
        {
            // Tek istek: dosya diske bırakılır, akıtılır (boyutu kadar bellek yok).
            // Bant genişliği limiti: hız sınırı açıksa akış üstünden geçer.
            await using var fs = CloudHttp.OpenUploadStream(localPath);
            Log?.Invoke(LogLevel.Command, "PUT " + Sub(remotePath, "content"));
            var tok = await TokenAsync(ct).ConfigureAwait(false);
            using var resp = await CloudHttp.SendAsync(_http, () =>
            {
                // Rewinds so that every request built by the factory starts from byte 0.
                if (fs.CanSeek) fs.Position = 0;
                // replace overwrites an existing file at the same path instead of failing.
                var q = Req(HttpMethod.Put, Sub(remotePath, "content") + "?@microsoft.graph.conflictBehavior=replace", tok);
                var content = new StreamContent(Bandwidth.Upload(fs, true), Bandwidth.BufferBytes);
                // Declares the size measured earlier, not the current length of the file.
                content.Headers.ContentLength = total;
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                q.Content = content;
                return q;
            }, ct, opTimeout: OpTimeout, readTimeout: ReadTimeout, uploadTimeout: UploadTimeout).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                string b = await CloudHttp.ReadErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false);
                throw new IOException($"OneDrive upload: {(int)resp.StatusCode} — {Msg(b)}");
            }
            // Basit PUT kısmi gövdeyi reddetmez: yerel dosya sonuna kadar okunmamışsa
            // kırpık dosya "yüklendi" sayılmasın.
            if (fs.Position != total)
                throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            // The simple path reports progress only once, after the upload has finished.
            progress?.Report(new TransferProgress { Transferred = total, Total = total });
            return;
        }

        // Oturum: uploadUrl kimliğin KENDİSİ (bearer yok), Graph tabanıyla sınırlı.
        using (var ses = await JsonAsync(HttpMethod.Post, Sub(remotePath, "createUploadSession"),
                   new Dictionary<string, object> { ["item"] = new Dictionary<string, string> { ["@microsoft.graph.conflictBehavior"] = "replace" } }, ct).ConfigureAwait(false))
        {
            // ses cannot be null, since nullOn404 is false. A missing uploadUrl property throws
            // from GetProperty; a null value throws the IOException.
            string uploadUrl = ses!.RootElement.GetProperty("uploadUrl").GetString()
                ?? throw new IOException(L10n.T("uploadUrl yok"));
            // Checked before any chunk is sent. Chunk requests carry no bearer header, so the URL
            // itself is the credential.
            CloudHttp.CheckTarget(new Uri(uploadUrl), _api);
            await using var fs = CloudHttp.OpenUploadStream(localPath);
            // One buffer is reused for every chunk. It is refilled only after the previous PUT has
            // completed.
            var buf = new byte[ChunkSize];
            long sent = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                while (sent < total)
                {
                    int n = 0;
                    // ReadAsync may return fewer bytes than asked for, so reading continues until
                    // the buffer is full or the file ends. This keeps every chunk except the last
                    // at exactly ChunkSize.
                    while (n < buf.Length)
                    {
                        int r = await fs.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                        if (r == 0) break;
                        n += r;
                    }
                    // Nothing was read, so the file is shorter than measured. The loop exits and
                    // the size check below throws.
                    if (n == 0) break;
                    // Copied into locals so the request factory captures stable values for this
                    // chunk.
                    long from = sent;
                    int len = n;
                    using var resp = await CloudHttp.SendAsync(_http, () =>
                    {
                        var content = new StreamContent(Bandwidth.Upload(new MemoryStream(buf, 0, len, false), false), Bandwidth.BufferBytes);
                        content.Headers.ContentLength = len;
                        // Example for a 25 MiB file, second chunk: from 10,485,760, len
                        // 10,485,760, which gives "bytes 10485760-20971519/26214400".
                        content.Headers.ContentRange = new ContentRangeHeaderValue(from, from + len - 1, total);
                        return new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
                    }, ct, opTimeout: OpTimeout, readTimeout: ReadTimeout, uploadTimeout: UploadTimeout).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        string b = await CloudHttp.ReadErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false);
                        throw new IOException($"OneDrive upload session: {(int)resp.StatusCode} — {Msg(b)}");
                    }
                    // sent only advances after the server has accepted the chunk.
                    sent += n;
                    // The 0.001 s floor keeps the rate finite when the first chunk finishes almost
                    // instantly.
                    progress?.Report(new TransferProgress { Transferred = sent, Total = total,
                        BytesPerSecond = sent / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
                }
                // Catches any mismatch between the bytes sent and the size measured at the start.
                if (sent != total)
                    throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            }
            catch
            {
                // On any failure, including cancellation, a DELETE is sent to the session URL with
                // CancellationToken.None so that cancelling does not skip it. Errors from this
                // step are ignored, and the original exception is rethrown.
                try
                {
                    using var del = new HttpRequestMessage(HttpMethod.Delete, uploadUrl);
                    (await CloudHttp.SendWithTimeoutAsync(_http, del, CancellationToken.None, OpTimeout).ConfigureAwait(false)).Dispose();
                }
                catch { }
                throw;
            }
        }
    }

    // ---------- dosya/dizin işlemleri ----------

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        // Parent and name of the folder to create.
        string parent = RemotePath.Parent(RemotePath.Normalize(path));
        string name = RemotePath.Name(path);
        // A missing parent is made first, as the FTP, WebDAV and Dropbox clients make it.
        if (parent != "/" && await MetaAsync(parent, ct).ConfigureAwait(false) is null)
            await CreateDirectoryAsync(parent, ct).ConfigureAwait(false);
        // fail means an existing name gives a failure status, which JsonAsync turns into an
        // IOException.
        using var doc = await JsonAsync(HttpMethod.Post, Sub(parent, "children"),
            new Dictionary<string, object>
            {
                ["name"] = name,
                ["folder"] = new Dictionary<string, object>(),
                ["@microsoft.graph.conflictBehavior"] = "fail"
            }, ct).ConfigureAwait(false);
    }

    public async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        // nullOn404 is not set, so deleting a missing item throws.
        using var doc = await JsonAsync(HttpMethod.Delete, ItemUrl(path), null, ct).ConfigureAwait(false);
    }

    /// <summary>Dizin silme tek DELETE ile işler (öğeyi siler, alt içerik dahil — onay UI'da alınır).</summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => DeleteFileAsync(path, ct);

    /// <summary>
    /// Lists the folder first and refuses to delete when anything is inside. A missing folder fails
    /// already in ListAsync.
    /// </summary>
    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        var kids = await ListAsync(path, ct).ConfigureAwait(false);
        if (kids.Count > 0) throw new IOException(L10n.T("Dizin boş değil."));
        await DeleteFileAsync(path, ct).ConfigureAwait(false);
    }

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken ct)
    {
        // The destination's parent, so one PATCH can both rename and move the item.
        string parent = RemotePath.Parent(RemotePath.Normalize(toPath));
        // Kök üst öğesi "/drive/root:" olarak verilir.
        string parentRef = parent == "/" ? "/drive/root:" : "/drive/root:" + parent.TrimEnd('/');
        // Example: toPath "/x/y/new.txt" gives parent "/x/y" and parentReference path
        // "/drive/root:/x/y". With fail, an existing item at the target makes the call throw.
        using var doc = await JsonAsync(HttpMethod.Patch, ItemUrl(fromPath) + "?@microsoft.graph.conflictBehavior=fail",
            new Dictionary<string, object>
            {
                ["name"] = RemotePath.Name(toPath),
                ["parentReference"] = new Dictionary<string, string> { ["path"] = parentRef }
            }, ct).ConfigureAwait(false);
    }

    /// <summary>OneDrive'da POSIX izin bitleri yoktur.</summary>
    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        // A no-op that only warns, so callers that set permissions do not fail.
        Log?.Invoke(LogLevel.Warn, L10n.T("OneDrive'da izin bitleri yoktur; chmod atlandı."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The time is converted to UTC and written to second precision with a "Z" suffix, so
    /// fractional seconds are dropped. A Kind of Unspecified is treated as local time. The method
    /// returns true whenever the PATCH does not throw.
    /// </summary>
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
    {
        // Değiştirme zamanı fileSystemInfo üzerinden yazılır.
        using var doc = await JsonAsync(HttpMethod.Patch, ItemUrl(path), new Dictionary<string, object>
        {
            ["fileSystemInfo"] = new Dictionary<string, string>
            {
                ["lastModifiedDateTime"] = localTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
            }
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// True for files and folders alike, since any item metadata counts.
    /// </summary>
    public async Task<bool> FileExistsAsync(string path, CancellationToken ct)
    {
        var meta = await MetaAsync(path, ct).ConfigureAwait(false);
        return meta.HasValue;
    }

    /// <summary>Dosya boyutu; klasörde/yoksa -1.</summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        // Returns -1 when the item is missing and when it has no "file" facet, such as a folder.
        var meta = await MetaAsync(path, ct).ConfigureAwait(false);
        return meta.HasValue && meta.Value.TryGetProperty("file", out _) && meta.Value.TryGetProperty("size", out var s) ? s.GetInt64() : -1;
    }

    /// <summary>OneDrive Graph API ham komut yürütmez.</summary>
    public Task<string> ExecuteRawAsync(string command, CancellationToken ct)
        => Task.FromResult(L10n.T("OneDrive ham komutu desteklemiyor."));

    /// <summary>
    /// Graph öğe özeti: önce SHA256, sonra SHA1.
    /// Yoksa null.
    /// </summary>
    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        // null when the item is missing, is not a file, or has no hashes block.
        var meta = await MetaAsync(path, ct).ConfigureAwait(false);
        if (meta == null || !meta.Value.TryGetProperty("file", out var fileEl) || !fileEl.TryGetProperty("hashes", out var h))
            return null;
        // Tries SHA256, then SHA1; empty values are skipped. Values are lowercased so they compare
        // directly with lowercase hex digests.
        if (h.TryGetProperty("sha256Hash", out var sha256)) { var v = sha256.GetString(); if (!string.IsNullOrEmpty(v)) return ("SHA256", v.ToLowerInvariant()); }
        if (h.TryGetProperty("sha1Hash", out var sha1)) { var v = sha1.GetString(); if (!string.IsNullOrEmpty(v)) return ("SHA1", v.ToLowerInvariant()); }
        return null;
    }

    /// <summary>
    /// Clears the connected flag, then disposes the refresh-token box and the HTTP client. The
    /// instance cannot be used after this.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _refresh.Dispose();
        _http.Dispose();
    }
}
