/*
 * Runs Dropbox's OAuth 2.0 PKCE sign-in through a localhost redirect and turns the result into a
 * long-lived refresh token plus the account e-mail. AuthorizeAsync makes the verifier, challenge
 * and state, opens a listener and launches the browser. WaitForCodeAsync takes the redirect,
 * ExchangeCodeAsync trades the code for tokens, and AccountEmailAsync reads the e-mail.
 * RefreshAsync later turns the stored refresh token into short-lived access tokens. Every endpoint
 * is read through EnvEndpoint, so endpoint overrides are honoured only for loopback URLs.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Dropbox yetkilendirmesi (OAuth 2.0 + PKCE). Yerel bir dinleyici localhost'ta
/// (53131–53133) `redirect_uri`'ı karşılar, tarayıcı `response_type=code` + PKCE(S256)
/// ile Dropbox Authorize uç noktasına gider, kullanıcı onaylar; geri dönen `code`,
/// `code_verifier` ile token uç noktasında refresh token'a takas edilir.
/// Access token `RefreshAsync` ile yenilenir.
/// </summary>
public static class DropboxOAuth
{
    /// <summary>
    /// Derlemeye gömülü uygulama anahtarı; `OBNOTRA_DROPBOX_APPKEY` ortam değişkeni
    /// tanımlıysa onun yerine o kullanılır.
    /// </summary>
    private const string EmbeddedAppKey = "YOUR_DROPBOX_APP_KEY";

    /// <summary>
    /// Only a null variable falls back to the embedded key; a variable set to an empty string
    /// yields an empty key, which RefreshAsync and AuthorizeAsync reject with an IOException.
    /// </summary>
    public static string AppKey =>
        Environment.GetEnvironmentVariable("OBNOTRA_DROPBOX_APPKEY") ?? EmbeddedAppKey;

    /// <summary>
    /// Uç noktalar ortam değişkeniyle yalnız loopback adreslerine yönlendirilebilir;
    /// aksi halde gerçek Dropbox adresleri kullanılır.
    /// </summary>
    internal static string AuthorizeBase => EnvEndpoint(
        "OBNOTRA_DROPBOX_AUTHZ", "https://www.dropbox.com");
    /// <summary>
    /// OAuthBase and ApiBase default to the same host but have separate variables, so each can be
    /// pointed at a different loopback server.
    /// </summary>
    internal static string OAuthBase => EnvEndpoint(
        "OBNOTRA_DROPBOX_OAUTH", "https://api.dropboxapi.com");
    internal static string ApiBase => EnvEndpoint("OBNOTRA_DROPBOX_API", "https://api.dropboxapi.com");
    // File bodies (download, upload, upload sessions) go to a host of their own.
    internal static string ContentBase => EnvEndpoint("OBNOTRA_DROPBOX_CONTENT", "https://content.dropboxapi.com");

    internal static string EnvEndpoint(string name, string fallback)
    {
        string? raw = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? u)
            || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            || !u.IsLoopback)
            return fallback;
        // The trailing slash is trimmed because callers append paths that start with "/".
        return raw.TrimEnd('/');
    }

    /// <summary>
    /// RefreshToken is never empty when AuthorizeAsync returns it; AccountEmail is empty if the
    /// e-mail lookup failed.
    /// </summary>
    public record AuthResult(string RefreshToken, string AccountEmail);

    /// <summary>
    /// Bilinen bir refresh token ile access token yeniler (refresh_token grant);
    /// `(accessToken, expiresInSeconds)` döner. client_id ile refresh_token gönderilir.
    /// </summary>
    public static async Task<(string AccessToken, int ExpiresIn)> RefreshAsync(
        string oauthBase, string refreshToken, HttpClient http, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(AppKey))
            throw new IOException(L10n.T("Dropbox uygulama anahtarı ayarlı değil (obnoTra derlemesine gömülmemiş)."));
        FormUrlEncodedContent form = new(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = AppKey,
        });
        using HttpResponseMessage resp = await http
            .PostAsync(oauthBase + "/oauth2/token", form, ct).ConfigureAwait(false);
        // The refresh token is registered with a mask so it is hidden if it is echoed in the error
        // text. GC.KeepAlive keeps that mask reachable until masking and the 300-character
        // truncation are done. The message reports only the token's length.
        if (!resp.IsSuccessStatusCode)
        {
            string error = await CloudHttp.ReadErrorAsync(resp, ct).ConfigureAwait(false);
            SessionSecretMask mask = new();
            mask.Add(refreshToken);
            string truncated = CloudHttp.Truncate(SessionSecretMask.MaskAll(error), 300);
            GC.KeepAlive(mask);
            throw new IOException(string.Format(L10n.T("Dropbox token yenileme: {0} — {1} [refresh token uzunluk={2}]"), (int)resp.StatusCode, truncated, refreshToken?.Length ?? 0));
        }
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using JsonDocument doc = JsonDocument.Parse(body);
        // A missing access_token property makes GetProperty throw KeyNotFoundException rather than
        // IOException; only a JSON null reaches the IOException.
        string access = doc.RootElement.GetProperty("access_token").GetString()
                        ?? throw new IOException(L10n.T("access_token yok"));
        // When expires_in is missing or not a number, this assumes 14400 seconds (4 hours).
        int expires = doc.RootElement.TryGetProperty("expires_in", out JsonElement e)
            && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 14400;
        return (access, expires);
    }

    /// <summary>
    /// Returns the raw JSON body of the token response; AuthorizeAsync parses it. The redirect must
    /// be the exact string sent in the authorize URL.
    /// </summary>
    internal static async Task<string> ExchangeCodeAsync(
        string oauthBase, string code, string verifier, string redirect,
        HttpClient http, CancellationToken ct)
    {
        FormUrlEncodedContent form = new(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["client_id"] = AppKey,
            ["redirect_uri"] = redirect,
        });
        using HttpResponseMessage resp = await http
            .PostAsync(oauthBase + "/oauth2/token", form, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            string error = await CloudHttp.ReadErrorAsync(resp, ct).ConfigureAwait(false);
            SessionSecretMask mask = new();
            // Both the single-use code and the PKCE verifier are masked out of any echoed error
            // text.
            mask.Add(code);
            mask.Add(verifier);
            string truncated = CloudHttp.Truncate(SessionSecretMask.MaskAll(error), 300);
            GC.KeepAlive(mask);
            throw new IOException(string.Format(
                L10n.T("Dropbox yetkilendirme: {0} — {1}"), (int)resp.StatusCode, truncated));
        }
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public static async Task<AuthResult> AuthorizeAsync(HttpClient http, CancellationToken ct,
        Action<string, bool>? linkReady = null)
    {
        if (string.IsNullOrEmpty(AppKey))
            throw new IOException(L10n.T("Dropbox uygulama anahtarı ayarlı değil (obnoTra derlemesine gömülmemiş)."));
        // The verifier comes from 64 random bytes: 88 Base64 characters minus "==" gives 86. The
        // challenge is a 32-byte SHA-256 hash and comes out as 43 characters. The 32-byte state is
        // also 43 characters, matching the 43 to 128 range PKCE allows for verifiers.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(64));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = Base64Url(RandomNumberGenerator.GetBytes(32));
        (HttpListener listener, string redirect) = StartLoopback();
        // The listener is started before the browser opens so the redirect target exists. The
        // finally block stops it on every path, whether the call succeeds, fails or is cancelled.
        try
        {
            CloudOAuth.LaunchBrowser(
                BuildAuthorizeUrl(AuthorizeBase, AppKey, challenge, state, redirect), linkReady);
            string code = await WaitForCodeAsync(listener, state, ct).ConfigureAwait(false);
            string tokenResp = await ExchangeCodeAsync(
                OAuthBase, code, verifier, redirect, http, ct).ConfigureAwait(false);
            using JsonDocument td = JsonDocument.Parse(tokenResp);
            string refresh = td.RootElement.TryGetProperty("refresh_token", out JsonElement r)
                ? (r.GetString() ?? "") : "";
            // An empty refresh token would leave nothing to store, so the flow fails here instead
            // of returning a useless result.
            if (refresh.Length == 0)
                throw new IOException(L10n.T("Dropbox refresh token vermedi (token_access_type=offline gerekli)."));
            string acc = await AccountEmailAsync(
                td.RootElement.GetProperty("access_token").GetString() ?? "", http, ct)
                .ConfigureAwait(false);
            return new AuthResult(refresh, acc);
        }
        finally
        {
            try { listener.Stop(); } catch { /* zaten durdurulduysa */ }
        }
    }

    /// <summary>
    /// Every failure, including a non-success status, a parse error or a network exception, gives
    /// "" so a missing e-mail never fails an otherwise complete authorization.
    /// </summary>
    private static async Task<string> AccountEmailAsync(string access, HttpClient http, CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage req = new(HttpMethod.Post, ApiBase + "/2/users/get_current_account");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            // The endpoint takes no arguments, so the JSON literal null is sent as the body.
            req.Content = new StringContent("null", Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return "";
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("email", out JsonElement e) ? (e.GetString() ?? "") : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Challenge and state are not escaped because Base64Url output uses only URL-safe characters.
    /// token_access_type=offline asks for the refresh token that AuthorizeAsync requires.
    /// </summary>
    internal static string BuildAuthorizeUrl(string authorizeBase, string appKey, string challenge,
                                              string state, string redirect)
        => authorizeBase + "/oauth2/authorize?" + string.Join("&",
            "client_id=" + Uri.EscapeDataString(appKey),
            "response_type=code",
            "code_challenge=" + challenge,
            "code_challenge_method=S256",
            "token_access_type=offline",
            "state=" + state,
            "redirect_uri=" + Uri.EscapeDataString(redirect));

    private static (HttpListener L, string Uri) StartLoopback()
    {
        // Ports are tried in order and the first that starts wins. A listener that fails to start
        // is closed before the next port is tried.
        foreach (int preferred in new[] { 53131, 53132, 53133 })
        {
            HttpListener l = new();
            string u = $"http://localhost:{preferred}/";
            l.Prefixes.Add(u);
            try { l.Start(); return (l, u); }
            catch { try { l.Close(); } catch { } }
        }
        throw new IOException(L10n.T("Yetkilendirme için yerel port açılamadı (53131–53133 meşgul). O portları kullanan uygulamayı kapatın."));
    }

    private static async Task<string> WaitForCodeAsync(HttpListener listener, string expectedState, CancellationToken ct)
    {
        using CancellationTokenRegistration reg = ct.Register(() => { try { listener.Stop(); } catch { } });
        // The timeout task is created once, outside the loop, so the five minutes cover the whole
        // wait and are not reset by rejected requests.
        Task timeout = Task.Delay(TimeSpan.FromMinutes(5), ct);
        while (true)
        {
            Task<HttpListenerContext> contextTask = listener.GetContextAsync();
            Task first = await Task.WhenAny(contextTask, timeout).ConfigureAwait(false);
            if (!ReferenceEquals(first, contextTask))
                throw new IOException(L10n.T("Dropbox yetkilendirme zaman aşımına uğradı."));
            HttpListenerContext ctx = await contextTask.ConfigureAwait(false);
            string? code = ctx.Request.QueryString["code"];
            string? state = ctx.Request.QueryString["state"];
            string? error = ctx.Request.QueryString["error"];
            // FixedTimeEquals takes the same time for any equal-length input and returns false
            // when the lengths differ. A missing state is never accepted.
            bool stateOk = state != null && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(expectedState));
            string message = code != null && stateOk
                ? L10n.T("<h2>✓ Yetki verildi</h2><p>obnoTra'ye dönebilirsiniz. Bu sekmeyi kapatın.</p>")
                : error != null && stateOk
                    ? L10n.T("<h2>Yetkilendirme iptal edildi</h2><p>obnoTra'ye dönün.</p>")
                    : L10n.T("<h2>İstek reddedildi</h2><p>Geçersiz ya da beklenmeyen yetkilendirme isteği.</p>");
            byte[] html = Encoding.UTF8.GetBytes(
                "<!doctype html><meta charset=utf-8><body style='font-family:sans-serif;text-align:center;padding:3em'>" +
                message +
                "</body>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = html.Length;
            try { await ctx.Response.OutputStream.WriteAsync(html, ct).ConfigureAwait(false); }
            catch { }
            ctx.Response.Close();
            // Only a request with a matching state ends the loop. A matching code returns it and a
            // matching error throws; every other request, such as one with a wrong state or with
            // neither parameter, gets the rejection page and the loop waits again.
            if (code != null && stateOk)
                return code;
            if (error != null && stateOk)
                throw new IOException(L10n.T("Dropbox yetkilendirme reddedildi:") + " " + error);
        }
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form by dropping '=' padding and replacing '+' with
    /// '-' and '/' with '_'.
    /// </summary>
    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
