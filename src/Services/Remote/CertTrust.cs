/*
 * Decides whether a server's TLS certificate is accepted by running a fixed order of checks inside
 * Validate. A pinned host must match its stored SHA-256 thumbprint. Otherwise a chain the platform
 * already validated passes, and cloud storage hosts are refused outright. Any other host passes by
 * a stored or session-accepted thumbprint, by the site's accept-any flag, or by the answer of the
 * Prompt callback. Shared state is the session set, the pinned set and the settings'
 * trusted-thumbprint map, with the session set and map lookups guarded by one lock.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// TLS sertifika politikasının TEK noktası.
///
/// Politika:
///   • Sabitlenmiş (PinnedStrict) hedeflerde yalnız Güvenilen sunucular'daki parmak izi kabul edilir.
///   • .NET doğrulayabildiyse sertifika kabul edilir.
///   • Bulut depolama hedeflerinde (StrictTls) doğrulanamayan sertifika KESİNLİKLE SORULMAZ, reddedilir.
///   • Diğer hedeflerde kayıtlı parmak izi veya bu oturumda kabul edilmişse geçer; değilse kullanıcıya sorulur.
/// </summary>
public static class CertTrust
{
    /// <summary>Kullanıcıya sorma geri çağrısı; arayüz tarafından atanır.</summary>
    public static Func<Info, Decision>? Prompt;

    /// <summary>
    /// Guards SessionAccepted and the reads and writes of the trusted-thumbprint map. It is also
    /// held while Prompt runs, so concurrent validations and ForgetSession wait for the user's
    /// answer.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>"Yalnız bu oturum için" ile kabul edilenler (parmak izi değişirse yeniden sorulur)</summary>
    private static readonly HashSet<string> SessionAccepted = new();

    /// <summary>
    /// Yalnız sabitlenmiş parmak iziyle kabul edilen hedefler; başka sertifika asla kabul edilmez.
    /// </summary>
    public static readonly HashSet<string> PinnedStrict = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Güvenilen sunucular için anahtar: "host:port"</summary>
    public static string HostKey(Site site) => $"{site.Host}:{site.Port}";

    /// <summary>Bulut depolama hedefleri: doğrulanamayan sertifika kullanıcıya sorulmadan reddedilir.</summary>
    public static bool StrictTls(Site site)
    {
        if (site.IsOAuthCloud) return true;
        // Normalising first lets " Bucket.S3.AmazonAws.com. " match ".amazonaws.com". The leading
        // dot in each suffix means a bare "amazonaws.com" does not match.
        string host = (site.Host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        return host.EndsWith(".amazonaws.com", StringComparison.Ordinal)
            || host.EndsWith(".core.windows.net", StringComparison.Ordinal)
            || host.EndsWith(".r2.cloudflarestorage.com", StringComparison.Ordinal)
            || host.EndsWith(".backblazeb2.com", StringComparison.Ordinal)
            || host.EndsWith(".wasabisys.com", StringComparison.Ordinal)
            || host.EndsWith(".digitaloceanspaces.com", StringComparison.Ordinal)
            || host == "storage.googleapis.com";
    }

    public static bool Validate(Site site, X509Certificate? cert, SslPolicyErrors errors, Action<LogLevel, string>? log)
    {
        // Pinning is checked before the platform result, so a pinned host whose chain validates is
        // still refused if its thumbprint differs or no thumbprint is stored for it.
        if (PinnedStrict.Count > 0)
        {
            string pinKey = HostKey(site);
            bool pinned; string? expected;
            lock (Lock)
            {
                pinned = PinnedStrict.Contains(pinKey);
                expected = App.Settings.TrustedCertificates.GetValueOrDefault(pinKey);
            }
            if (pinned)
            {
                // A missing certificate gives an empty thumbprint, which cannot equal a stored
                // 64-character one, so the connection is refused.
                string actual = cert == null ? "" : Thumbprint(cert);
                if (expected != null && actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) return true;
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("Sertifika sabitlenen parmak iziyle eşleşmiyor ({0}) — reddedildi. Gelen SHA256:{1}"), pinKey, actual));
                return false;
            }
        }

        if (errors == SslPolicyErrors.None) return true;
        // Past this point errors are present, and without a certificate there is nothing to
        // thumbprint or show, so it is refused.
        if (cert == null) { log?.Invoke(LogLevel.Error, L10n.T("Sunucu sertifika sunmadı.")); return false; }

        if (StrictTls(site))
        {
            log?.Invoke(LogLevel.Error, string.Format(
                L10n.T("Sertifika doğrulanamadı ({0}: {1}) — bu hizmette doğrulanamayan sertifika kabul edilmez."),
                site.Host, errors));
            return false;
        }

        string hostKey = HostKey(site);
        string thumbprint = Thumbprint(cert);

        lock (Lock)
        {
            var trusted = App.Settings.TrustedCertificates;
            // Keys are "host:port", so Host "h" with Port 21 gives "h:21". A stored value that
            // differs from the current thumbprint is passed on as PreviousThumbprint so the prompt
            // can show the change.
            string? previous = trusted.TryGetValue(hostKey, out var saved) ? saved : null;
            if (previous == thumbprint)
                return true;

            // Session entries pair host key and thumbprint, like "h:21|AB12…", so a new
            // certificate on the same host is not covered by an earlier one-time acceptance.
            if (SessionAccepted.Contains(hostKey + "|" + thumbprint))
                return true;

            if (site.AcceptAnyCertificate)
            {
                log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Sertifika doğrulanmadan kabul edildi ({0}, {1}). Güvenli yol: Seçenekler → Güvenlik → Güvenilen sunucular'a sabitleyin."), hostKey, errors));
                // Recording the pair means later connections in this session return at the check
                // above without logging the warning again.
                SessionAccepted.Add(hostKey + "|" + thumbprint);
                return true;
            }

            var x509 = cert as X509Certificate2 ?? new X509Certificate2(cert);
            var info = new Info(
                hostKey, x509.Subject, x509.Issuer, x509.NotBefore, x509.NotAfter,
                thumbprint, errors.ToString(), previous);

            var prompt = Prompt;
            if (prompt == null)
            {
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("Sertifika doğrulanamadı ({0}: {1}) ve soracak arayüz yok — reddedildi. SHA256:{2}"), hostKey, errors, thumbprint));
                return false;
            }
            Decision decision;
            // A callback that throws counts as a rejection.
            try { decision = prompt(info); } catch { decision = Decision.Reject; }

            switch (decision)
            {
                case Decision.Once:
                    SessionAccepted.Add(hostKey + "|" + thumbprint);
                    log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Sertifika yalnız bu oturum için kabul edildi ({0})."), hostKey));
                    return true;
                case Decision.Always:
                    trusted[hostKey] = thumbprint;
                    // A failed save is ignored, so the thumbprint stays trusted only in the
                    // in-memory map for this run.
                    try { App.Settings.Save(); } catch { }
                    log?.Invoke(LogLevel.Info, string.Format(L10n.T("Sertifika kalıcı olarak güvenildi ({0}) SHA256:{1}"), hostKey, thumbprint));
                    return true;
                default:
                    log?.Invoke(LogLevel.Error, string.Format(L10n.T("Sertifika reddedildi ({0}: {1}). SHA256:{2}"), hostKey, errors, thumbprint));
                    return false;
            }
        }
    }

    /// <summary>"Yalnız bu oturum için" kabul edilenleri unutur.</summary>
    public static void ForgetSession()
    {
        lock (Lock)
        {
            // Hosts cleared here are prompted for again on their next connection, while
            // permanently trusted thumbprints remain.
            SessionAccepted.Clear();
        }
    }

    /// <summary>
    /// Reject is the default value, and Validate's switch also treats any value other than Once or
    /// Always as a rejection.
    /// </summary>
    public enum Decision { Reject, Once, Always }

    /// <summary>Sertifikanın SHA-256 parmak izi (büyük harf onaltılık)</summary>
    public static string Thumbprint(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <param name="PreviousThumbprint">Önceki (boş olabilir) — değişiklik uyarısı için</param>
    public sealed record Info(
        string HostKey, string Subject, string Issuer, DateTime NotBefore, DateTime NotAfter,
        string Thumbprint, string Errors, string? PreviousThumbprint);
}
