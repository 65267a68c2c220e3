/*
 * Runs an OAuth 2.0 authorization-code sign-in through a local loopback listener, and later
 * refreshes tokens. AuthorizeAsync generates a PKCE verifier and challenge plus a random state,
 * opens the first free loopback port, and builds the authorize URL. It then opens the browser and
 * waits for the redirect carrying the code, and exchanges that code at the token endpoint.
 * RefreshAsync reuses the same TokenAsync exchange with a refresh_token grant. Token failures are
 * reported as IOException with request secrets masked out of the server's error text.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObnoTra.Services.Remote;

/// <summary>
/// ExpiresIn holds the token response's expires_in value, or 3600 when that field is absent, not a
/// number, or outside Int32 range.
/// </summary>
public sealed record OAuthTokens(string AccessToken, string? RefreshToken, int ExpiresIn);

/// <summary>
/// OAuth 2.0 yetkilendirme-kodu akışı (sağlayıcı destekliyorsa PKCE ile), yerel
/// yeniden-yönlendirme üzerinden. Belirteçler burada diske yazılmaz — çağıran korur.
/// </summary>
public static class CloudOAuth
{
    /// <param name="linkReady">
    /// Yetkilendirme adresi ve tarayıcının açılıp açılmadığı bildirilir (null ise no-op):
    /// kullanıcı adresi gerekirse elle açabilsin diye.
    /// </param>
    public static async Task<OAuthTokens> AuthorizeAsync(OAuthProvider p, HttpClient http,
        CancellationToken ct, Action<string, bool>? linkReady = null)
    {
        Require(p);
        // 64 random bytes become an 86-character Base64Url string: 88 Base64 characters minus the
        // "==" padding.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(64));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The state comes from 32 random bytes, giving 43 characters once the single "=" is
        // trimmed; WaitForCodeAsync compares the redirect's state against it.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));

        var (listener, redirect) = StartLoopback();
        try
        {
            var authUrl = BuildAuthorizeUrl(p, challenge, state, redirect);
            // A failing browser launch surfaces the URL through linkReady, or through the
            // IOException when linkReady is null.
            LaunchBrowser(authUrl, linkReady);

            var code = await WaitForCodeAsync(listener, state, p.Name, ct).ConfigureAwait(false);

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["client_id"] = p.ClientId,
                ["redirect_uri"] = redirect,
            };
            // The verifier is sent only for PKCE providers, matching the code_challenge that
            // BuildAuthorizeUrl adds only in that case.
            if (p.Pkce) form["code_verifier"] = verifier;
            if (p.ClientSecret is not null) form["client_secret"] = p.ClientSecret;
            // Scope is repeated in the token request only for PKCE providers; non-PKCE providers
            // get it solely on the authorize URL.
            if (p.Pkce && p.Scope.Length > 0) form["scope"] = p.Scope;
            var tokens = await TokenAsync(p, form, http, ct).ConfigureAwait(false);
            // A sign-in without a refresh token is rejected, because RefreshAsync needs one to
            // renew access later.
            if (string.IsNullOrEmpty(tokens.RefreshToken))
                throw new IOException(string.Format(L10n.T("{0} uzun ömürlü yetki (refresh token) vermedi."), p.Name));
            return tokens;
        }
        finally
        {
            // The listener is stopped on every exit path, including timeout and cancellation, so
            // the port is freed for the next attempt.
            try { listener.Stop(); } catch { }
        }
    }

    public static Task<OAuthTokens> RefreshAsync(OAuthProvider p, string refreshToken,
        HttpClient http, CancellationToken ct)
    {
        Require(p);
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = p.ClientId,
        };
        if (p.ClientSecret is not null) form["client_secret"] = p.ClientSecret;
        if (p.Pkce && p.Scope.Length > 0) form["scope"] = p.Scope;
        return TokenAsync(p, form, http, ct);
    }

    internal static async Task<OAuthTokens> TokenAsync(OAuthProvider p,
        Dictionary<string, string> form, HttpClient http, CancellationToken ct)
    {
        using var resp = await http.PostAsync(p.TokenUrl, new FormUrlEncodedContent(form), ct)
                                   .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Hata gövdesi istekteki gizli değerler maskelenerek mesaja gömülür.
            string raw = await CloudHttp.ReadErrorAsync(resp, ct).ConfigureAwait(false);
            // Each secret sent in this form, plus the provider's client secret, is registered
            // before MaskAll runs over the raw error body.
            var sess = new SessionSecretMask();
            if (form.TryGetValue("refresh_token", out var rt)) sess.Add(rt);
            if (form.TryGetValue("code", out var code)) sess.Add(code);
            if (form.TryGetValue("code_verifier", out var cv)) sess.Add(cv);
            if (form.TryGetValue("client_secret", out var cs)) sess.Add(cs);
            sess.Add(p.ClientSecret);
            string msg = SessionSecretMask.MaskAll(raw);
            // Keeps the mask session reachable until after MaskAll, so its registered values
            // cannot be collected first.
            GC.KeepAlive(sess);
            throw new IOException($"{p.Name} token: {(int)resp.StatusCode} — {CloudHttp.Truncate(msg, 300)}");
        }

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = doc.RootElement;
        var access = root.GetProperty("access_token").GetString()
                     ?? throw new IOException(L10n.T("access_token yok"));
        // A missing refresh_token, or a JSON null value, yields null; AuthorizeAsync then rejects
        // it, while RefreshAsync passes it through.
        string? refresh = root.TryGetProperty("refresh_token", out var rt2) ? rt2.GetString() : null;
        var ttl = root.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number
                  && e.TryGetInt32(out var n) ? n : 3600;
        return new OAuthTokens(access, refresh, ttl);
    }

    private static void Require(OAuthProvider p)
    {
        if (string.IsNullOrEmpty(p.ClientId))
            throw new IOException(string.Format(L10n.T("{0} uygulama kimliği ayarlı değil (obnoTra derlemesine gömülmemiş)."), p.Name));
    }

    /// <summary>Tarayıcıyı açar. Parametre test için: gerçek yetkilendirmede olmaz.</summary>
    internal static void LaunchBrowser(string url, Action<string, bool>? linkReady,
        Func<string, bool>? launch = null)
    {
        // The default launcher hands the URL to the OS shell and reports success whenever
        // Process.Start does not throw.
        launch ??= address =>
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address)
            { UseShellExecute = true });
            return true;
        };
        bool ok;
        try { ok = launch(url); }
        catch when (linkReady is not null) { ok = false; }
        catch
        {
            throw new IOException(L10n.T("Tarayıcı açılamadı. Bu adresi elle açın:") + "\n" + url);
        }
        linkReady?.Invoke(url, ok);
    }

    internal static string BuildAuthorizeUrl(OAuthProvider p, string challenge, string state,
        string redirect)
    {
        var q = new List<string>
        {
            "client_id=" + Uri.EscapeDataString(p.ClientId),
            "response_type=code",
            "state=" + state,
            "redirect_uri=" + Uri.EscapeDataString(redirect),
        };
        if (p.Scope.Length > 0) q.Add("scope=" + Uri.EscapeDataString(p.Scope));
        if (p.Pkce)
        {
            q.Add("code_challenge=" + challenge);
            q.Add("code_challenge_method=S256");
        }
        if (p.ExtraAuthorizeParams is not null)
            foreach (var kv in p.ExtraAuthorizeParams)
                q.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
        // Appends with '&' when AuthorizeUrl already carries a query string, otherwise starts one
        // with '?'.
        return p.AuthorizeUrl + (p.AuthorizeUrl.Contains('?') ? "&" : "?") + string.Join("&", q);
    }

    /// <summary>
    /// Tried in order; the redirect URI therefore depends on which port was free, and the provider
    /// must accept each of them.
    /// </summary>
    internal static readonly int[] Ports = { 53131, 53132, 53133 };

    private static (HttpListener, string) StartLoopback()
    {
        foreach (var port in Ports)
        {
            var l = new HttpListener();
            var prefix = $"http://localhost:{port}/";
            l.Prefixes.Add(prefix);
            // The first listener that starts is returned together with its prefix, which becomes
            // redirect_uri; a failed listener is closed before the next port is tried.
            try { l.Start(); return (l, prefix); }
            catch { try { l.Close(); } catch { } }
        }
        throw new IOException(L10n.T("Yetkilendirme için yerel port açılamadı (53131–53133 meşgul). O portları kullanan uygulamayı kapatın."));
    }

    private static async Task<string> WaitForCodeAsync(HttpListener listener, string expectedState,
        string name, CancellationToken ct)
    {
        // Cancellation stops the listener, which ends the pending GetContextAsync.
        using var reg = ct.Register(() => { try { listener.Stop(); } catch { } });
        // Created once outside the loop, so the five minutes cover every request received, not
        // each one.
        var timeout = Task.Delay(TimeSpan.FromMinutes(5), ct);
        while (true)
        {
            var ctxTask = listener.GetContextAsync();
            var done = await Task.WhenAny(ctxTask, timeout).ConfigureAwait(false);
            if (done != ctxTask) throw new IOException(string.Format(L10n.T("{0} yetkilendirme zaman aşımına uğradı."), name));
            var ctx = await ctxTask.ConfigureAwait(false);
            var code = ctx.Request.QueryString["code"];
            var state = ctx.Request.QueryString["state"];
            var err = ctx.Request.QueryString["error"];
            // The length is checked first; FixedTimeEquals then compares the bytes without exiting
            // early.
            bool stateOk = state is not null && state.Length == expectedState.Length &&
                           CryptographicOperations.FixedTimeEquals(
                               Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(expectedState));
            var page = (code is not null && stateOk)
                ? L10n.T("<h2>✓ Yetki verildi</h2><p>obnoTra'ye dönebilirsiniz. Bu sekmeyi kapatın.</p>")
                : (err is not null && stateOk)
                    ? L10n.T("<h2>Yetkilendirme iptal edildi</h2><p>obnoTra'ye dönün.</p>")
                    : L10n.T("<h2>İstek reddedildi</h2><p>Geçersiz ya da beklenmeyen yetkilendirme isteği.</p>");
            // The result page is written and the response closed before any return or throw, so
            // the browser always gets a reply.
            var buf = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><body style='font-family:sans-serif;text-align:center;padding:3em'>" + page + "</body>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = buf.Length;
            try { await ctx.Response.OutputStream.WriteAsync(buf, ct).ConfigureAwait(false); }
            catch { /* istemci bağlantıyı kapatmış olabilir */ }
            ctx.Response.Close();

            if (code is not null && stateOk) return code;   // RFC 6749 §4.1.2.1: durum doğrulanır
            // Requests with a wrong or missing state, or with neither code nor error, get the
            // rejection page and the loop keeps waiting.
            if (err is not null && stateOk) throw new IOException($"{string.Format(L10n.T("{0} yetkilendirme reddedildi:"), name)} {err}");
        }
    }

    /// <summary>
    /// Converts standard Base64 to the URL-safe alphabet without padding, the form PKCE uses for
    /// verifier and challenge.
    /// </summary>
    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
