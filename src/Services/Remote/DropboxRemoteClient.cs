using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Dropbox HESAP istemcisi, Dropbox HTTP API v2.
/// Yol tabanlıdır: kök "" olarak, diğerleri "/a/b" olarak yazılır. Meta veri çağrıları
/// (list_folder, get_metadata, create_folder_v2, delete_v2, move_v2) api sunucusuna JSON
/// gövdeyle gider; dosya içeriği (download, upload, upload_session) içerik sunucusuna,
/// argümanlar `Dropbox-API-Arg` başlığında.
/// Yükleme: ≤ 8 MiB → tek /files/upload; büyükse upload_session (start → append_v2 → finish).
/// Parola alanı refresh token'dır; access token DropboxOAuth.RefreshAsync ile alınır ve
/// CloudTokenStore'da site başına tutulur.
/// </summary>
public sealed class DropboxRemoteClient : IRemoteClient, IAsyncDisposable, ISiteBound
{
    /// <summary>
    /// 8 MiB. A file of exactly this size still takes the single upload.
    /// </summary>
    public const long SimpleUploadLimit = 8 * 1024 * 1024;
    /// <summary>
    /// 8 MiB per append, a multiple of the 4 MiB Dropbox recommends for sessions.
    /// </summary>
    public const int ChunkSize = 8 * 1024 * 1024;

    private readonly Site _site;
    private readonly SecretBox _refresh; // refresh_token — diske korumasız yazılmaz
    private readonly HttpClient _http;
    private readonly string _api, _content;
    private bool _connected;
    private string _banner = "";

    public Site BoundSite => _site;

    /// <summary>
    /// The Dropbox app as CloudTokenStore keys it. Its refresh exchange is DropboxOAuth's own, so
    /// the token URL here only names the provider.
    /// </summary>
    internal static OAuthProvider Provider => new("Dropbox",
        DropboxOAuth.AuthorizeBase + "/oauth2/authorize", DropboxOAuth.OAuthBase + "/oauth2/token",
        DropboxOAuth.AppKey, null, "", true, null);

    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _connected;
    public string ServerBanner => _banner;

    public DropboxRemoteClient(Site site, string? refreshToken)
        : this(site, refreshToken, null) { }

    internal DropboxRemoteClient(Site site, string? refreshToken, HttpMessageHandler? handler,
        TimeSpan? opTimeout = null, TimeSpan? readTimeout = null, TimeSpan? uploadTimeout = null)
    {
        _site = site;
        // A null token becomes empty, which ConnectAsync rejects.
        _refresh = new SecretBox((refreshToken ?? "").Trim());
        _api = DropboxOAuth.ApiBase;
        _content = DropboxOAuth.ContentBase;
        OpTimeout = opTimeout ?? CloudHttp.DefaultOpTimeout();
        ReadTimeout = readTimeout ?? OpTimeout;
        UploadTimeout = uploadTimeout ?? CloudHttp.DefaultUploadTimeout(OpTimeout);
        _http = handler != null ? CloudHttp.Build(handler) : CloudHttp.Build(site, () => Log);
    }

    internal TimeSpan OpTimeout { get; set; }
    internal TimeSpan ReadTimeout { get; set; }
    internal TimeSpan UploadTimeout { get; set; }

    /// <summary>Dropbox'ın yol biçimi: kök "" ("/" değil), diğerleri sonda eğik çizgisiz "/a/b".</summary>
    internal static string DbxPath(string path)
    {
        var p = RemotePath.Normalize(path);
        return p == "/" ? "" : p;
    }

    private Task<string> TokenAsync(CancellationToken ct) =>
        CloudTokenStore.AccessTokenAsync(Provider, _site, _refresh.Reveal(), _http, ct, async (rt, c) =>
        {
            // Dropbox keeps the refresh token: no new one comes back, so the chain never rotates.
            var (access, expiresIn) = await DropboxOAuth.RefreshAsync(DropboxOAuth.OAuthBase, rt, _http, c)
                .ConfigureAwait(false);
            return new OAuthTokens(access, null, expiresIn);
        });

    // ---------- çekirdek HTTP ----------

    /// <summary>
    /// Bir API (RPC) çağrısı: POST + JSON gövde. 401 bir kez token yenilenerek tekrarlanır.
    /// <paramref name="nullOnNotFound"/>: yol yoksa (409 …/not_found) hata yerine null.
    /// </summary>
    private async Task<JsonDocument?> RpcAsync(string route, object? arg, CancellationToken ct,
        bool nullOnNotFound = false)
    {
        for (int deneme = 0; ; deneme++)
        {
            Log?.Invoke(LogLevel.Command, "POST " + route);
            var tok = await TokenAsync(ct).ConfigureAwait(false);
            using var resp = await CloudHttp.SendAsync(_http, () => new HttpRequestMessage(HttpMethod.Post, _api + route)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tok) },
                // An endpoint without arguments takes the JSON literal null.
                Content = new StringContent(JsonSerializer.Serialize(arg), Encoding.UTF8, "application/json"),
            }, ct, opTimeout: OpTimeout).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Log?.Invoke(LogLevel.Response, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
            if (resp.StatusCode == HttpStatusCode.Unauthorized && deneme == 0)
            {
                CloudTokenStore.Invalidate(Provider, _site); continue;
            }
            if (nullOnNotFound && NotFound(resp, body)) return null;
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"Dropbox {route}: {(int)resp.StatusCode} — {Msg(body)}");
            return JsonDocument.Parse(body.Length == 0 ? "null" : body);
        }
    }

    /// <summary>
    /// Bir içerik çağrısı (content sunucusu): argüman Dropbox-API-Arg başlığında, gövde dosya
    /// verisi. JsonSerializer ASCII dışını \u ile yazar; başlık ASCII kalır.
    /// </summary>
    private async Task<HttpResponseMessage> ContentAsync(string route, object arg, Func<HttpContent?> body,
        CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead,
        long offset = 0)
    {
        Log?.Invoke(LogLevel.Command, "POST " + route);
        var tok = await TokenAsync(ct).ConfigureAwait(false);
        string json = JsonSerializer.Serialize(arg);
        bool upload = route.Contains("upload", StringComparison.Ordinal);
        return await CloudHttp.SendAsync(_http, () =>
        {
            var q = new HttpRequestMessage(HttpMethod.Post, _content + route)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tok) },
                Content = body(),
            };
            q.Headers.TryAddWithoutValidation("Dropbox-API-Arg", json);
            // The Range header is sent only for a positive offset: 1000 sends "bytes=1000-".
            if (offset > 0) q.Headers.Range = new RangeHeaderValue(offset, null);
            return q;
        }, ct, completion, opTimeout: OpTimeout, readTimeout: upload ? ReadTimeout : null,
            uploadTimeout: upload ? UploadTimeout : null).ConfigureAwait(false);
    }

    /// <summary>Dropbox bir yolu bulamayınca 409 ve "path/not_found/…" özeti döner.</summary>
    private static bool NotFound(HttpResponseMessage resp, string body) =>
        resp.StatusCode == HttpStatusCode.Conflict && Msg(body).Contains("not_found", StringComparison.Ordinal);

    /// <summary>
    /// error_summary (e.g. "path/not_found/..") when the body carries one; otherwise the raw text
    /// cut to 300 characters.
    /// </summary>
    private static string Msg(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error_summary", out var e))
                return e.GetString() ?? body;
        }
        catch { }
        return CloudHttp.Truncate(body, 300);
    }

    private static async Task<string> ErrorAsync(HttpResponseMessage resp, CancellationToken ct, TimeSpan op) =>
        Msg(await CloudHttp.ReadErrorAsync(resp, ct, op).ConfigureAwait(false));

    // ---------- oturum ----------

    public async Task ConnectAsync(CancellationToken ct)
    {
        // The missing-token case is caught before any network call.
        if (_refresh.IsEmpty)
            throw new IOException(L10n.T("Dropbox yetkilendirmesi yok. Site Yöneticisi'nde 'Hesaba bağlan' ile yetki verin."));
        Log?.Invoke(LogLevel.Info, L10n.T("Dropbox'a bağlanılıyor..."));
        using var me = await RpcAsync("/2/users/get_current_account", null, ct).ConfigureAwait(false);
        _banner = "Dropbox: " + (me!.RootElement.TryGetProperty("email", out var e) ? e.GetString() : "");
        _connected = true;
        Log?.Invoke(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
    }

    /// <summary>
    /// Only the flag is cleared. The token and HttpClient stay usable until DisposeAsync.
    /// </summary>
    public Task DisconnectAsync() { _connected = false; return Task.CompletedTask; }
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Task.FromResult("/");

    // ---------- dizin ----------

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct)
    {
        var list = new List<RemoteEntry>();
        using (var first = await RpcAsync("/2/files/list_folder",
                   new { path = DbxPath(path), recursive = false, include_deleted = false }, ct, nullOnNotFound: true)
                   .ConfigureAwait(false))
        {
            if (first == null) throw new IOException(L10n.T("Klasör bulunamadı:") + " " + path);
            string? cursor = Page(first.RootElement, path, list);
            // has_more: the rest of the folder comes page by page from list_folder/continue.
            while (cursor != null)
            {
                using var next = await RpcAsync("/2/files/list_folder/continue", new { cursor }, ct).ConfigureAwait(false);
                cursor = Page(next!.RootElement, path, list);
            }
        }
        return list;
    }

    /// <summary>Adds one page of entries; returns the cursor when more pages follow.</summary>
    private static string? Page(JsonElement root, string parent, List<RemoteEntry> list)
    {
        foreach (var it in root.GetProperty("entries").EnumerateArray())
        {
            // Deleted entries appear only with include_deleted, but are skipped all the same.
            if (it.GetProperty(".tag").GetString() is "file" or "folder")
                list.Add(ToEntry(it, parent));
        }
        // The size limit is checked after every page, so an oversized listing stops early.
        RemotePath.CheckListSize(list.Count);
        return root.TryGetProperty("has_more", out var more) && more.GetBoolean()
            ? root.GetProperty("cursor").GetString()
            : null;
    }

    private static RemoteEntry ToEntry(JsonElement e, string parent)
    {
        string name = e.GetProperty("name").GetString() ?? "";
        bool dir = e.GetProperty(".tag").GetString() == "folder";
        DateTime? mod = null;
        // Folders carry no time; files carry the server's, in UTC.
        if (e.TryGetProperty("server_modified", out var m) && m.ValueKind == JsonValueKind.String
            && DateTime.TryParse(m.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
            mod = d;
        return new RemoteEntry
        {
            Name = name,
            FullPath = RemotePath.Combine(parent, name),
            IsDirectory = dir,
            Size = !dir && e.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
            Modified = mod,
        };
    }

    /// <summary>
    /// Öğe meta verisi; yoksa null. Dropbox kökün meta verisini vermez: kök için sahte bir
    /// klasör öğesi döner.
    /// </summary>
    private async Task<JsonElement?> MetaAsync(string path, CancellationToken ct)
    {
        string p = DbxPath(path);
        if (p.Length == 0)
        {
            using var root = JsonDocument.Parse("{\".tag\":\"folder\",\"name\":\"\"}");
            return root.RootElement.Clone();
        }
        using var doc = await RpcAsync("/2/files/get_metadata", new { path = p }, ct, nullOnNotFound: true)
            .ConfigureAwait(false);
        // Clone is needed because the document is disposed when this method returns.
        return doc?.RootElement.Clone();
    }

    // ---------- okuma/yazma ----------

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        var resp = await ContentAsync("/2/files/download", new { path = DbxPath(path) }, () => null, ct,
            HttpCompletionOption.ResponseHeadersRead, offset).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"Dropbox download: {(int)resp.StatusCode} — {await ErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false)}");
            RemoteRead.RequireRange(resp, offset);
            // Gelen bant genişliği de paylaşılan hıza tabi (giden gibi).
            return Bandwidth.Download(CloudHttp.WrapReadStream(
                await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), () => ReadTimeout, resp), false);
        }
        catch { resp.Dispose(); throw; }
    }

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
        => RemoteRead.DownloadByRangeAsync(this, "Dropbox", remotePath, localPath, progress, ct, resume);

    /// <summary>Yükleme hedefi: var olan dosyanın üzerine yazılır (mode=overwrite).</summary>
    private static object Commit(string remotePath) =>
        new Dictionary<string, object> { ["path"] = DbxPath(remotePath), ["mode"] = "overwrite", ["autorename"] = false, ["mute"] = true };

    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        long total = new FileInfo(localPath).Length;
        if (total <= SimpleUploadLimit)
        {
            await using var fs = CloudHttp.OpenUploadStream(localPath);
            using var resp = await ContentAsync("/2/files/upload", Commit(remotePath), () =>
            {
                // The stream is rewound so a rebuilt request sends the file from the start.
                if (fs.CanSeek) fs.Position = 0;
                return Octets(new StreamContent(Bandwidth.Upload(fs, true), Bandwidth.BufferBytes), total);
            }, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"Dropbox upload: {(int)resp.StatusCode} — {await ErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false)}");
            // A local file that was not read to its end must not count as uploaded.
            if (fs.Position != total)
                throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            progress?.Report(new TransferProgress { Transferred = total, Total = total });
            return;
        }

        // Oturum: start (boş) → her parça append_v2 (offset = gönderilen) → finish (boş) + commit.
        string sessionId;
        using (var start = await ContentAsync("/2/files/upload_session/start", new { close = false },
                   () => Octets(new ByteArrayContent([]), 0), ct).ConfigureAwait(false))
        {
            string b = await start.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!start.IsSuccessStatusCode)
                throw new IOException($"Dropbox upload session: {(int)start.StatusCode} — {Msg(b)}");
            using var sd = JsonDocument.Parse(b);
            sessionId = sd.RootElement.GetProperty("session_id").GetString()
                ?? throw new IOException(L10n.T("session_id yok"));
        }
        await using (var fs = CloudHttp.OpenUploadStream(localPath))
        {
            var buf = new byte[ChunkSize];
            long sent = 0;
            var sw = Stopwatch.StartNew();
            while (sent < total)
            {
                int n = 0;
                // ReadAsync may return less than asked: fill the buffer so every chunk but the last
                // is exactly ChunkSize.
                while (n < buf.Length)
                {
                    int r = await fs.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                    if (r == 0) break;
                    n += r;
                }
                if (n == 0) break;
                int len = n;
                using var resp = await ContentAsync("/2/files/upload_session/append_v2",
                    new { cursor = new { session_id = sessionId, offset = sent }, close = false },
                    () => Octets(new StreamContent(Bandwidth.Upload(new MemoryStream(buf, 0, len, false), false), Bandwidth.BufferBytes), len),
                    ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new IOException($"Dropbox upload session: {(int)resp.StatusCode} — {await ErrorAsync(resp, ct, OpTimeout).ConfigureAwait(false)}");
                sent += n;
                progress?.Report(new TransferProgress { Transferred = sent, Total = total,
                    BytesPerSecond = sent / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
            }
            if (sent != total)
                throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
        }
        using var fin = await ContentAsync("/2/files/upload_session/finish",
            new { cursor = new { session_id = sessionId, offset = total }, commit = Commit(remotePath) },
            () => Octets(new ByteArrayContent([]), 0), ct).ConfigureAwait(false);
        if (!fin.IsSuccessStatusCode)
            throw new IOException($"Dropbox upload commit: {(int)fin.StatusCode} — {await ErrorAsync(fin, ct, OpTimeout).ConfigureAwait(false)}");
    }

    /// <summary>İçerik sunucusu gövdeyi application/octet-stream olarak ister.</summary>
    private static HttpContent Octets(HttpContent c, long length)
    {
        c.Headers.ContentLength = length;
        c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return c;
    }

    // ---------- dosya/dizin işlemleri ----------

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        // autorename=false: an existing item of that name fails with path/conflict.
        using var doc = await RpcAsync("/2/files/create_folder_v2",
            new { path = DbxPath(path), autorename = false }, ct).ConfigureAwait(false);
    }

    public async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        using var doc = await RpcAsync("/2/files/delete_v2", new { path = DbxPath(path) }, ct).ConfigureAwait(false);
    }

    /// <summary>delete_v2 bir klasörü içeriğiyle birlikte siler (onay UI'da alınır).</summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => DeleteFileAsync(path, ct);

    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        var kids = await ListAsync(path, ct).ConfigureAwait(false);
        if (kids.Count > 0) throw new IOException(L10n.T("Dizin boş değil."));
        await DeleteFileAsync(path, ct).ConfigureAwait(false);
    }

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken ct)
    {
        // One call both renames and moves; an existing target fails with to/conflict.
        using var doc = await RpcAsync("/2/files/move_v2",
            new { from_path = DbxPath(fromPath), to_path = DbxPath(toPath), autorename = false }, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Dropbox'ta POSIX izin bitleri yoktur.</summary>
    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        Log?.Invoke(LogLevel.Warn, L10n.T("Dropbox'ta izin bitleri yoktur; chmod atlandı."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// false tells the caller the time was not set: Dropbox takes client_modified only with a new
    /// upload.
    /// </summary>
    public Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
        => Task.FromResult(false);

    public async Task<bool> FileExistsAsync(string path, CancellationToken ct)
        => (await MetaAsync(path, ct).ConfigureAwait(false)).HasValue;

    /// <summary>Dosya boyutu; klasörde/yoksa -1.</summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        var meta = await MetaAsync(path, ct).ConfigureAwait(false);
        return meta is { } m && m.GetProperty(".tag").GetString() == "file" && m.TryGetProperty("size", out var s)
            ? s.GetInt64() : -1;
    }

    public Task<string> ExecuteRawAsync(string command, CancellationToken ct)
        => Task.FromResult(L10n.T("Dropbox ham komutu desteklemiyor."));

    /// <summary>
    /// Dropbox content_hash: 4 MiB blokların SHA-256'larının SHA-256'sı. Düz SHA-256 değildir,
    /// bu yüzden kendi adıyla döner (yerelde hesaplanamayan ad, karşılaştırmayı indirmeye bırakır).
    /// </summary>
    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        var meta = await MetaAsync(path, ct).ConfigureAwait(false);
        return meta is { } m && m.TryGetProperty("content_hash", out var h) && h.GetString() is { Length: > 0 } v
            ? ("DROPBOX", v.ToLowerInvariant())
            : null;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _refresh.Dispose();
        _http.Dispose();
    }
}
