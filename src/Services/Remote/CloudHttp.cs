using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// The HTTP plumbing of the cloud clients (OneDrive, Box, Dropbox and their OAuth flows): one
/// configured HttpClient per site, sends with per-operation timeouts and retries that rebuild the
/// request, and the checks on addresses and error bodies that come back from the service.
/// </summary>
public static class CloudHttp
{
    /// <summary>
    /// The upload body reached the server but no answer came back, so the service may or may not
    /// have stored it. Resending could store it twice, so neither SendAsync nor RetryPolicy
    /// repeats it.
    /// </summary>
    public sealed class UploadOutcomeUnknownException : IOException
    {
        public UploadOutcomeUnknownException(string message, Exception? inner) : base(message, inner) { }
    }

    /// <summary>Sends of one request in all: the first and up to three repeats.</summary>
    private const int MaxAttempts = 4;

    /// <summary>The longest Retry-After that is waited out; a longer one is cut to this.</summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

    /// <summary>At most this much of an error body is read, so a huge error page cannot fill memory.</summary>
    private const int MaxErrorBody = 64 * 1024;

    /// <summary>
    /// The client for a site: certificate policy (CertTrust), the client certificate, the proxy
    /// and the IP-version preference applied. Redirects are never followed by the client: the
    /// callers read a 302 themselves and send the bearer token only to the API.
    /// </summary>
    /// <param name="log">Read on every certificate check, so a log handler subscribed after the
    /// client was built still hears about it.</param>
    public static HttpClient Build(Site site, Func<Action<LogLevel, string>?> log)
    {
        var settings = App.Settings;
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            // The same floor as the FTP and SSH connects.
            ConnectTimeout = TimeSpan.FromSeconds(Math.Max(5, settings.ConnectTimeoutSec)),
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                    CertTrust.Validate(site, cert, errors, log()),
            },
        };
        if (TlsClientCert.Load(site) is { } clientCert)
            handler.SslOptions.ClientCertificates = new X509CertificateCollection { clientCert };
        ProxyResolver.ApplyTo(handler, settings, site);
        // A proxy configuration error has already put a failing connect callback in place; it must
        // stay, so the request fails instead of connecting directly.
        var family = SiteOptions.Effective(site, settings).AddressFamily;
        if (!AddressPreference.IsAuto(family) && handler.ConnectCallback is null)
            handler.ConnectCallback = AddressPreference.HttpConnectCallback(family);
        return NewClient(handler, true);
    }

    /// <summary>A client over a given handler, for tests and stand-in servers; the handler stays the caller's.</summary>
    public static HttpClient Build(HttpMessageHandler handler) => NewClient(handler, false);

    private static HttpClient NewClient(HttpMessageHandler handler, bool disposeHandler)
    {
        // Timeouts are per operation (SendAsync) and per read (WrapReadStream): a whole-client
        // timeout would cut off a long upload or download that is still moving.
        var http = new HttpClient(handler, disposeHandler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("obnoTra/" + AppInfo.FullVersion);
        return http;
    }

    /// <summary>
    /// Time for one API call, connect included: the connect timeout plus the read timeout the FTP
    /// client uses (at least 30 s).
    /// </summary>
    public static TimeSpan DefaultOpTimeout()
    {
        var connect = Math.Max(5, App.Settings.ConnectTimeoutSec);
        return TimeSpan.FromSeconds(connect + Math.Max(connect, 30));
    }

    /// <summary>
    /// Time for one request that carries an upload body (a whole small file or one chunk, up to
    /// 50 MiB): long enough for a slow or throttled line, while a stalled one is caught sooner by
    /// the read timeout between writes.
    /// </summary>
    public static TimeSpan DefaultUploadTimeout(TimeSpan opTimeout) =>
        TimeSpan.FromTicks(Math.Max(opTimeout.Ticks * 20, TimeSpan.FromMinutes(30).Ticks));

    /// <summary>
    /// Sends a request built by <paramref name="factory"/>, bounded by <paramref name="opTimeout"/>
    /// or, when it carries an upload body and <paramref name="uploadTimeout"/> is given, by that,
    /// with <paramref name="readTimeout"/> as the longest pause between body writes. A 429 or 503
    /// is waited out (Retry-After) and sent again; so is a failed send that the server cannot have
    /// acted on. Each repeat calls the factory again, since a request cannot be sent twice.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient http, Func<HttpRequestMessage> factory,
        CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead,
        TimeSpan? opTimeout = null, TimeSpan? readTimeout = null, TimeSpan? uploadTimeout = null)
    {
        var op = opTimeout ?? DefaultOpTimeout();
        for (var attempt = 1; ; attempt++)
        {
            var req = factory();
            WatchedContent? body = null;
            if (uploadTimeout is not null && req.Content is not null)
                req.Content = body = new WatchedContent(req.Content, readTimeout ?? op);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var limit = body is not null ? uploadTimeout!.Value : op;
            cts.CancelAfter(limit);
            HttpResponseMessage resp;
            try
            {
                resp = await http.SendAsync(req, completion, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested
                && ex is HttpRequestException or OperationCanceledException or IOException)
            {
                req.Dispose();
                var failure = ex is OperationCanceledException
                    ? new TimeoutException(string.Format(L10n.T("Bulut isteği {0:0} sn içinde yanıtlanmadı."), limit.TotalSeconds), ex)
                    : ex;
                // The whole body went out: the service may have stored it, so it is not sent again.
                if (body is { Sent: true })
                    throw new UploadOutcomeUnknownException(
                        L10n.T("Yükleme gönderildi ama sunucudan yanıt alınamadı; dosyanın kaydedilip kaydedilmediği bilinmiyor.") + " " + failure.Message, failure);
                if (attempt >= MaxAttempts || !Resendable(req, body, ex)) throw failure;
                await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
                continue;
            }
            if (resp.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                && attempt < MaxAttempts)
            {
                var wait = RetryAfter(resp) ?? Backoff(attempt);
                resp.Dispose();
                req.Dispose();
                await Task.Delay(wait, ct).ConfigureAwait(false);
                continue;
            }
            return resp;
        }
    }

    /// <summary>
    /// Whether a send that failed without an answer may be repeated. Only a network failure or a
    /// timeout qualifies: a refused certificate or a proxy setting error would fail the same way
    /// again. Then an upload whose body did not get through in full, a request that never got a
    /// connection, or a method that changes nothing when repeated; a POST that may have arrived
    /// is not repeated.
    /// </summary>
    private static bool Resendable(HttpRequestMessage req, WatchedContent? body, Exception ex)
    {
        bool network = ex is OperationCanceledException or IOException
            || ex is HttpRequestException { InnerException: IOException or SocketException };
        if (!network) return false;
        if (body is not null) return true;
        if (ex is HttpRequestException { InnerException: SocketException }) return true;
        return req.Method == HttpMethod.Get || req.Method == HttpMethod.Head
            || req.Method == HttpMethod.Put || req.Method == HttpMethod.Delete;
    }

    /// <summary>1, 2, 4 s between attempts.</summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(1 << Math.Min(attempt - 1, 4));

    private static TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        TimeSpan? wait = ra?.Delta ?? (ra?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        if (wait is null) return null;
        if (wait < TimeSpan.Zero) return TimeSpan.Zero;
        return wait > MaxRetryAfter ? MaxRetryAfter : wait;
    }

    /// <summary>One send of a ready request, bounded by <paramref name="timeout"/>; no repeat.</summary>
    public static async Task<HttpResponseMessage> SendWithTimeoutAsync(HttpClient http, HttpRequestMessage req,
        CancellationToken ct, TimeSpan timeout, HttpCompletionOption? completion = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            return await http.SendAsync(req, completion ?? HttpCompletionOption.ResponseContentRead, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(string.Format(L10n.T("Bulut isteği {0:0} sn içinde yanıtlanmadı."), timeout.TotalSeconds), ex);
        }
    }

    /// <summary>
    /// The body of an error response as text, at most 64 KiB of it, read within the operation
    /// timeout. A body that cannot be read gives "" so the status line still reaches the user.
    /// </summary>
    public static async Task<string> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct, TimeSpan? opTimeout = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(opTimeout ?? DefaultOpTimeout());
        try
        {
            await using var s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var buf = new byte[MaxErrorBody];
            int n = 0, r;
            while (n < buf.Length && (r = await s.ReadAsync(buf.AsMemory(n), cts.Token).ConfigureAwait(false)) > 0)
                n += r;
            return Encoding.UTF8.GetString(buf, 0, n);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return ""; }
    }

    /// <summary>Cuts a text to <paramref name="max"/> characters, marking the cut with "…".</summary>
    public static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s ?? "" : s[..max] + "…";

    /// <summary>
    /// Checks an address the service handed back (a download redirect, an upload session) before
    /// anything is sent to it: HTTPS, no credentials in it, and no way into this machine or its
    /// local network. Plain HTTP and loopback are accepted only while the API itself is a
    /// loopback stand-in (the OBNOTRA_* test endpoints), and then only on loopback.
    /// </summary>
    public static Uri CheckTarget(Uri target, string apiBase)
    {
        var api = new Uri(apiBase);
        bool ok = target.IsAbsoluteUri && string.IsNullOrEmpty(target.UserInfo);
        if (ok && api.IsLoopback)
            ok = target.IsLoopback && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp);
        else if (ok)
            ok = target.Scheme == Uri.UriSchemeHttps && !target.IsLoopback
                && !NetScope.IsPrivateNetworkHostLiteral(target.IdnHost);
        if (!ok)
            throw new IOException(L10n.T("Bulut hizmetinin verdiği adres reddedildi:") + " "
                + Truncate(target.IsAbsoluteUri ? target.GetLeftPart(UriPartial.Path) : target.OriginalString, 120));
        return target;
    }

    /// <summary>
    /// A download body whose every read must bring data within <paramref name="readTimeout"/>;
    /// disposing the stream disposes the response it came from.
    /// </summary>
    public static Stream WrapReadStream(Stream inner, Func<TimeSpan> readTimeout, HttpResponseMessage owner) =>
        new TimedReadStream(inner, readTimeout, owner);

    /// <summary>The local file of an upload, opened for asynchronous reads; others may read it meanwhile, not write.</summary>
    public static FileStream OpenUploadStream(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);

    /// <summary>
    /// An upload body passed through from the request the caller built, noting when it has been
    /// written in full and failing a write that stalls longer than the read timeout.
    /// </summary>
    private sealed class WatchedContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly TimeSpan _idle;

        public bool Sent { get; private set; }

        public WatchedContent(HttpContent inner, TimeSpan idle)
        {
            _inner = inner;
            _idle = idle;
            // Content-Length is read through TryComputeLength below; the rest is copied as is.
            foreach (var h in inner.Headers)
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    Headers.TryAddWithoutValidation(h.Key, h.Value);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            await using var src = await _inner.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stall.CancelAfter(_idle);
                try { await stream.WriteAsync(buf.AsMemory(0, n), stall.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // An IOException, so the send fails as a network failure and may be repeated.
                    throw new IOException(string.Format(L10n.T("Yükleme {0:0} sn ilerlemedi."), _idle.TotalSeconds));
                }
            }
            await stream.FlushAsync(ct).ConfigureAwait(false);
            Sent = true;
        }

        protected override bool TryComputeLength(out long length)
        {
            var l = _inner.Headers.ContentLength;
            length = l ?? 0;
            return l.HasValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Read-only stream with a per-read timeout that owns its response.</summary>
    private sealed class TimedReadStream(Stream inner, Func<TimeSpan> readTimeout, HttpResponseMessage owner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var limit = readTimeout();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(limit);
            try { return await inner.ReadAsync(buffer, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(string.Format(L10n.T("İndirme {0:0} sn veri gelmedi."), limit.TotalSeconds));
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                owner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync().ConfigureAwait(false);
            owner.Dispose();
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }
}
