using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// What S3 and Azure Blob share. Both are flat object stores: keys under a bucket (Azure: a
/// container), where a folder is only a common key prefix. A path is "/bucket/key" when the site
/// names no bucket (the root then lists the buckets), else "/key" inside the site's bucket.
/// An empty folder is kept as a zero-byte "key/" marker; rename is copy + delete and a folder
/// delete removes every key under its prefix, because neither service moves or deletes a prefix
/// in one call. The subclasses only say how a request is addressed and signed and how each
/// service call reads.
/// </summary>
public abstract class ObjectStoreClient : IRemoteClient, IAsyncDisposable, ISiteBound, ConnectRetry.ITunable
{
    /// <summary>Files up to this size go up in one PUT; larger ones in parts of (at least) this size.</summary>
    public const int PartSize = 8 * 1024 * 1024;

    /// <summary>S3 takes at most 10000 parts, so parts grow for files above PartSize × 10000.</summary>
    private const int MaxParts = 10000;

    /// <summary>One listed key: an object, or a common prefix (a folder) ending in '/'.</summary>
    protected sealed record ObjectItem(string Key, bool IsPrefix, long Size, DateTime? Modified);

    /// <summary>Object metadata; Md5Hex is null where the service gives no plain MD5 of the content.</summary>
    protected sealed record ObjectHead(long Size, string? Md5Hex);

    protected readonly Site _site;
    protected readonly SecretBox _secret;
    private readonly HttpClient _http;
    private readonly string _fixedBucket;
    private readonly TimeSpan _opTimeout, _readTimeout, _uploadTimeout;
    private bool _connected;
    private string _banner = "";

    public Site BoundSite => _site;
    public int? ConnectRetriesOverride { get; set; }
    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _connected;
    public string ServerBanner => _banner;

    protected ObjectStoreClient(Site site, string password, string? fixedBucket)
    {
        _site = site;
        _secret = new SecretBox(password ?? "");
        _fixedBucket = (fixedBucket ?? "").Trim().Trim('/');
        _opTimeout = CloudHttp.DefaultOpTimeout();
        _readTimeout = _opTimeout;
        _uploadTimeout = CloudHttp.DefaultUploadTimeout(_opTimeout);
        _http = CloudHttp.Build(site, () => Log);
    }

    // ---------- what each service supplies ----------

    /// <summary>"S3" or "Azure", for messages.</summary>
    protected abstract string Service { get; }
    /// <summary>The address of a bucket ("" = the account) and key ("" = the bucket) with a ready-encoded query.</summary>
    protected abstract Uri Url(string bucket, string key, string query);
    /// <summary>Adds the authentication; runs on every (re)built request, after all its headers are set.</summary>
    protected abstract void Sign(HttpRequestMessage req);
    protected abstract void SetRange(HttpRequestMessage req, long offset);
    protected abstract Task<List<string>> ListBucketsAsync(CancellationToken ct);
    /// <summary>One page of keys under prefix; delimited gives the next level only. Next is null on the last page.</summary>
    protected abstract Task<(List<ObjectItem> Items, string? Next)> ListPageAsync(string bucket, string? prefix,
        bool delimited, string? marker, int max, CancellationToken ct);
    /// <summary>Null when there is no such object.</summary>
    protected abstract Task<ObjectHead?> HeadAsync(string bucket, string key, CancellationToken ct);
    protected abstract Task PutAsync(string bucket, string key, Func<HttpContent> body, CancellationToken ct);
    /// <summary>Starts a multi-part upload; the id it returns is handed to the other part calls.</summary>
    protected abstract Task<string> BeginPartsAsync(string bucket, string key, CancellationToken ct);
    /// <summary>Sends part number (from 1); returns what CompletePartsAsync needs to name it.</summary>
    protected abstract Task<string> PutPartAsync(string bucket, string key, string upload, int number, Func<HttpContent> body, CancellationToken ct);
    protected abstract Task CompletePartsAsync(string bucket, string key, string upload, IReadOnlyList<string> parts, CancellationToken ct);
    protected abstract Task AbortPartsAsync(string bucket, string key, string upload);
    protected abstract Task CopyAsync(string fromBucket, string fromKey, string toBucket, string toKey, CancellationToken ct);
    protected abstract Task DeleteAsync(string bucket, string key, CancellationToken ct);

    // ---------- HTTP ----------

    /// <summary>Builds, signs and sends one request; each retry of CloudHttp builds and signs it anew.</summary>
    protected async Task<HttpResponseMessage> SendAsync(HttpMethod m, string bucket, string key, string query,
        CancellationToken ct, Action<HttpRequestMessage>? setup = null, Func<HttpContent>? body = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // The query is logged as built here: an Azure SAS token is added later by Url.
        Log?.Invoke(LogLevel.Command, $"{m} /{bucket}/{key}{(query.Length > 0 ? "?" + query : "")}");
        bool upload = body != null;
        var resp = await CloudHttp.SendAsync(_http, () =>
        {
            var req = new HttpRequestMessage(m, Url(bucket, key, query));
            if (body != null) req.Content = body();
            setup?.Invoke(req);
            Sign(req);
            return req;
        }, ct, completion, _opTimeout, upload ? _readTimeout : null, upload ? _uploadTimeout : null).ConfigureAwait(false);
        Log?.Invoke(LogLevel.Response, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        return resp;
    }

    /// <summary>Sends and requires success; the response is disposed.</summary>
    protected async Task SendOkAsync(HttpMethod m, string bucket, string key, string query, string what,
        CancellationToken ct, Action<HttpRequestMessage>? setup = null, Func<HttpContent>? body = null)
    {
        using var resp = await SendAsync(m, bucket, key, query, ct, setup, body).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, what, ct).ConfigureAwait(false);
    }

    /// <summary>The XML answer of a successful call; a failed call throws.</summary>
    protected async Task<XElement> XmlAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, what, ct).ConfigureAwait(false);
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var root = (await XDocument.LoadAsync(s, LoadOptions.None, ct).ConfigureAwait(false)).Root!;
        // S3 answers some calls (complete, copy) with 200 and an error document.
        if (root.Name.LocalName == "Error")
            throw new IOException($"{Service} {what}: {ErrorText(root)}");
        return root;
    }

    /// <summary>
    /// The exception for a failed call, with the service's error code and message: a refused
    /// signature or permission is not retried (UnauthorizedAccessException), a missing object
    /// is a FileNotFoundException.
    /// </summary>
    protected async Task<Exception> FailAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        string body = await CloudHttp.ReadErrorAsync(resp, ct, _opTimeout).ConfigureAwait(false);
        string msg;
        try { msg = ErrorText(XElement.Parse(body)); }
        catch { msg = body.Length > 0 ? CloudHttp.Truncate(body, 300) : resp.ReasonPhrase ?? ""; }
        // A HEAD answer has no body; Azure names the error in a header.
        if (body.Length == 0 && resp.Headers.TryGetValues("x-ms-error-code", out var code)) msg = string.Join(",", code);
        string text = $"{Service} {what}: {(int)resp.StatusCode} — {msg}";
        return resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new UnauthorizedAccessException(text),
            HttpStatusCode.NotFound => new FileNotFoundException(text),
            _ => new IOException(text),
        };
    }

    private static string ErrorText(XElement error) =>
        $"{Val(error, "Code")}: {CloudHttp.Truncate(Val(error, "Message") ?? "", 300)}";

    /// <summary>Child elements by local name: S3 answers in a namespace, Azure without.</summary>
    protected static IEnumerable<XElement> Kids(XElement e, string name) => e.Elements().Where(c => c.Name.LocalName == name);
    protected static string? Val(XElement e, string name) => Kids(e, name).FirstOrDefault()?.Value;

    protected static DateTime? Date(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Query text from name/value pairs, RFC 3986 encoded as both services sign it; null values are left out.</summary>
    protected static string Query(params (string Name, string? Value)[] kv) =>
        string.Join("&", kv.Where(p => p.Value != null).Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value!)));

    /// <summary>A key as a URL path: each segment encoded, '/' kept.</summary>
    protected static string EncodeKey(string key) => string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    /// <summary>scheme://host:port of the site, with an IPv6 literal in brackets.</summary>
    protected string Origin(string? hostPrefix = null)
    {
        string host = _site.Host.Trim();
        if (host.Contains(':')) host = "[" + host + "]";
        return $"{(_site.UseTls ? "https" : "http")}://{hostPrefix}{host}:{_site.Port}";
    }

    // ---------- paths ----------

    /// <summary>Bucket and key of a path: the site's bucket and the whole path, else the first segment and the rest.</summary>
    private (string Bucket, string Key) Split(string path)
    {
        string p = RemotePath.Normalize(path).Trim('/');
        if (_fixedBucket.Length > 0) return (_fixedBucket, p);
        int i = p.IndexOf('/');
        return i < 0 ? (p, "") : (p[..i], p[(i + 1)..]);
    }

    /// <summary>
    /// An object path. The root and a bucket itself are refused: buckets are made, renamed and
    /// deleted in the service's own console, not here.
    /// </summary>
    private (string Bucket, string Key) ObjectOf(string path)
    {
        var (b, k) = Split(path);
        if (k.Length == 0)
            throw new IOException(string.Format(L10n.T("{0}: kova/kapsayıcı düzeyinde bu işlem yapılamaz:"), Service) + " " + path);
        return (b, k);
    }

    /// <summary>Every key under prefix, folder markers included.</summary>
    private async Task<List<string>> KeysUnderAsync(string bucket, string prefix, CancellationToken ct)
    {
        var keys = new List<string>();
        string? marker = null;
        do
        {
            var (items, next) = await ListPageAsync(bucket, prefix, false, marker, 1000, ct).ConfigureAwait(false);
            keys.AddRange(items.Select(i => i.Key));
            RemotePath.CheckListSize(keys.Count);
            marker = next;
        } while (marker != null);
        return keys;
    }

    /// <summary>
    /// Keeps the folder of a removed key, as a file system would. A folder that is only the prefix
    /// of its keys vanishes with the last of them, and with it the parent that the next step of a
    /// walk (rm -r, the write fences) checks; so it gets a marker then.
    /// </summary>
    private async Task KeepParentAsync(string bucket, string key, CancellationToken ct)
    {
        int i = key.TrimEnd('/').LastIndexOf('/');
        if (i < 0) return;
        string parent = key[..(i + 1)];
        var (items, _) = await ListPageAsync(bucket, parent, false, null, 1, ct).ConfigureAwait(false);
        if (items.Count == 0) await PutAsync(bucket, parent, () => new ByteArrayContent([]), ct).ConfigureAwait(false);
    }

    // ---------- session ----------

    public async Task ConnectAsync(CancellationToken ct)
    {
        Log?.Invoke(LogLevel.Info, string.Format(L10n.T("{0} sunucusuna bağlanılıyor: {1}"), Service, _site.Host));
        // One small listing proves address, keys and bucket; a refused key is not retried
        // (UnauthorizedAccessException is not transient).
        await ConnectRetry.RunAsync(ConnectRetriesOverride ?? SiteOptions.Effective(_site, App.Settings).RetryAttempts,
            () => _fixedBucket.Length > 0 ? ListPageAsync(_fixedBucket, null, false, null, 1, ct) : ListBucketsAsync(ct),
            null, Log, ct).ConfigureAwait(false);
        _banner = $"{Service}: {_site.Host}/{_fixedBucket}";
        _connected = true;
        Log?.Invoke(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
    }

    public Task DisconnectAsync() { _connected = false; return Task.CompletedTask; }
    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Task.FromResult("/");

    // ---------- listing ----------

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct)
    {
        string dir = RemotePath.Normalize(path);
        var (bucket, key) = Split(path);
        var list = new List<RemoteEntry>();
        if (bucket.Length == 0)
        {
            foreach (var b in await ListBucketsAsync(ct).ConfigureAwait(false))
                list.Add(new RemoteEntry { Name = b, FullPath = RemotePath.Combine(dir, b), IsDirectory = true });
            return list;
        }
        string prefix = key.Length == 0 ? "" : key + "/";
        string? marker = null;
        do
        {
            var (items, next) = await ListPageAsync(bucket, prefix.Length > 0 ? prefix : null, true, marker, 1000, ct).ConfigureAwait(false);
            foreach (var it in items)
            {
                string name = it.Key[prefix.Length..].TrimEnd('/');
                // The folder's own marker lists as an empty name.
                if (name.Length == 0) continue;
                list.Add(new RemoteEntry
                {
                    Name = name, FullPath = RemotePath.Combine(dir, name), IsDirectory = it.IsPrefix,
                    Size = it.Size, Modified = it.Modified,
                });
            }
            RemotePath.CheckListSize(list.Count);
            marker = next;
        } while (marker != null);
        return list;
    }

    // ---------- reading ----------

    public async Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        var (bucket, key) = ObjectOf(path);
        var resp = await SendAsync(HttpMethod.Get, bucket, key, "", ct,
            req => { if (offset > 0) SetRange(req, offset); }, completion: HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "GET", ct).ConfigureAwait(false);
            RemoteRead.RequireRange(resp, offset);
            return Bandwidth.Download(CloudHttp.WrapReadStream(
                await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), () => _readTimeout, resp), false);
        }
        catch { resp.Dispose(); throw; }
    }

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
        => RemoteRead.DownloadByRangeAsync(this, Service, remotePath, localPath, progress, ct, resume);

    // ---------- writing ----------

    /// <summary>Objects cannot be appended to, so resume is ignored and the whole file is sent.</summary>
    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        var (bucket, key) = ObjectOf(remotePath);
        long total = new FileInfo(localPath).Length;
        await using var fs = CloudHttp.OpenUploadStream(localPath);
        if (total <= PartSize)
        {
            await PutAsync(bucket, key, () =>
            {
                // A rebuilt request sends the file from the start again.
                fs.Position = 0;
                return Body(Bandwidth.Upload(fs, true), total);
            }, ct).ConfigureAwait(false);
            // A PUT takes a short body without complaint, so a file that shrank while read fails here.
            if (fs.Position != total) throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            progress?.Report(new TransferProgress { Transferred = total, Total = total });
            return;
        }

        int size = (int)Math.Max(PartSize, (total + MaxParts - 1) / MaxParts);
        string upload = await BeginPartsAsync(bucket, key, ct).ConfigureAwait(false);
        var parts = new List<string>();
        var buf = new byte[size];
        long sent = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sent < total)
            {
                // Fill the whole buffer: every part but the last must have the full size.
                int n = 0, r;
                while (n < size && (r = await fs.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false)) > 0) n += r;
                if (n == 0) break;
                parts.Add(await PutPartAsync(bucket, key, upload, parts.Count + 1,
                    () => Body(Bandwidth.Upload(new MemoryStream(buf, 0, n, false)), n), ct).ConfigureAwait(false));
                sent += n;
                progress?.Report(new TransferProgress { Transferred = sent, Total = total,
                    BytesPerSecond = sent / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
            }
            if (sent != total) throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
            await CompletePartsAsync(bucket, key, upload, parts, ct).ConfigureAwait(false);
        }
        catch
        {
            // Parts left behind would be stored (and billed) until they expire.
            try { await AbortPartsAsync(bucket, key, upload).ConfigureAwait(false); } catch { }
            throw;
        }
    }

    private static HttpContent Body(Stream s, long length)
    {
        var c = new StreamContent(s, Bandwidth.BufferBytes);
        c.Headers.ContentLength = length;
        return c;
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = ObjectOf(path);
        await PutAsync(bucket, key + "/", () => new ByteArrayContent([]), ct).ConfigureAwait(false);
    }

    public async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = ObjectOf(path);
        await DeleteAsync(bucket, key, ct).ConfigureAwait(false);
        await KeepParentAsync(bucket, key, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes every object under the folder, its marker included.</summary>
    public async Task DeleteDirectoryAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = ObjectOf(path);
        foreach (var k in await KeysUnderAsync(bucket, key + "/", ct).ConfigureAwait(false))
            await DeleteAsync(bucket, k, ct).ConfigureAwait(false);
        await KeepParentAsync(bucket, key, ct).ConfigureAwait(false);
    }

    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = ObjectOf(path);
        var (items, _) = await ListPageAsync(bucket, key + "/", false, null, 2, ct).ConfigureAwait(false);
        if (items.Any(i => i.Key != key + "/")) throw new IOException(L10n.T("Dizin boş değil."));
        // A folder without a marker was only the prefix of its keys and went with the last of them.
        if (items.Count > 0) await DeleteAsync(bucket, key + "/", ct).ConfigureAwait(false);
        await KeepParentAsync(bucket, key, ct).ConfigureAwait(false);
    }

    /// <summary>Copy, then delete. A folder moves key by key; all copies are made before any delete, so a failure leaves the source whole.</summary>
    public async Task RenameAsync(string fromPath, string toPath, CancellationToken ct)
    {
        var (fb, fk) = ObjectOf(fromPath);
        var (tb, tk) = ObjectOf(toPath);
        if (await HeadAsync(fb, fk, ct).ConfigureAwait(false) != null)
        {
            await CopyAsync(fb, fk, tb, tk, ct).ConfigureAwait(false);
            await DeleteAsync(fb, fk, ct).ConfigureAwait(false);
            await KeepParentAsync(fb, fk, ct).ConfigureAwait(false);
            return;
        }
        var keys = await KeysUnderAsync(fb, fk + "/", ct).ConfigureAwait(false);
        if (keys.Count == 0) throw new FileNotFoundException(L10n.T("Bulunamadı:") + " " + fromPath);
        foreach (var k in keys)
            await CopyAsync(fb, k, tb, tk + k[fk.Length..], ct).ConfigureAwait(false);
        foreach (var k in keys)
            await DeleteAsync(fb, k, ct).ConfigureAwait(false);
        await KeepParentAsync(fb, fk, ct).ConfigureAwait(false);
    }

    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        Log?.Invoke(LogLevel.Warn, string.Format(L10n.T("{0} hizmetinde izin bitleri yoktur; chmod atlandı."), Service));
        return Task.CompletedTask;
    }

    /// <summary>An object's time is the time it was written; neither service lets a client set it.</summary>
    public Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct) => Task.FromResult(false);

    public async Task<bool> FileExistsAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = Split(path);
        return key.Length > 0 && await HeadAsync(bucket, key, ct).ConfigureAwait(false) != null;
    }

    /// <summary>-1 for a folder or a missing object.</summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = Split(path);
        return key.Length > 0 && await HeadAsync(bucket, key, ct).ConfigureAwait(false) is { } h ? h.Size : -1;
    }

    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        var (bucket, key) = Split(path);
        return key.Length > 0 && await HeadAsync(bucket, key, ct).ConfigureAwait(false) is { Md5Hex: { } md5 } ? ("MD5", md5) : null;
    }

    public Task<string> ExecuteRawAsync(string command, CancellationToken ct) =>
        Task.FromResult(string.Format(L10n.T("{0} ham komutu desteklemiyor."), Service));

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _secret.Dispose();
        _http.Dispose();
    }
}
