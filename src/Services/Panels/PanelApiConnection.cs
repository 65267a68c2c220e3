/*
 * Describes how to reach a hosting control panel's API and provides helpers around it. Create
 * picks the implementation for each panel kind, with cPanel and WHM sharing one class through a
 * flag. NewHttp builds the HTTP client that every implementation uses. NewPassword makes the FTP
 * passwords, and Apply stores a panel's grant as a site entry in the site store.
 */
namespace ObnoTra.Services.Panels;

/// <summary>Panel API bağlantısı (DirectAdmin, cPanel, WHM, Plesk): API host/port, kullanıcı,
/// anahtar/token, HTTPS ve sertifika ayarı ile sitelere açılacak FTP hesaplarının portu</summary>
public sealed record PanelApiConnection(
    PanelApiKind Kind, string Host, int Port, string Username, string Token,
    bool Https = true, bool AcceptAnyCertificate = false, int FtpPort = 21)
{
    /// <summary>
    /// Gives scheme, host and port with no trailing slash, so callers append "/" and the command
    /// name.
    /// </summary>
    public string BaseUrl => $"{(Https ? "https" : "http")}://{Host}:{Port}";
}

public static class PanelApi
{
    /// <summary>
    /// Any kind outside the four listed throws ArgumentOutOfRangeException.
    /// </summary>
    public static IPanelApi Create(PanelApiConnection c, Action<Remote.LogLevel, string>? log = null) => c.Kind switch
    {
        PanelApiKind.DirectAdmin => new DirectAdminApi(c, log),
        PanelApiKind.CPanel => new CPanelApi(c, log, false),
        PanelApiKind.Whm => new CPanelApi(c, log, true),
        PanelApiKind.Plesk => new PleskApi(c, log),
        _ => throw new ArgumentOutOfRangeException(nameof(c.Kind)),
    };

    /// <summary>Panel türünün varsayılan API portu</summary>
    public static int DefaultPort(PanelApiKind k) => k switch
    {
        PanelApiKind.DirectAdmin => 2222,
        PanelApiKind.CPanel => 2083,
        PanelApiKind.Whm => 2087,
        _ => 8443,
    };

    /// <summary>
    /// Each of 28 random bytes picks a character by v % 57, the length of the alphabet. For
    /// example, byte 200 gives index 29, which is 'f'. The alphabet leaves out I, O, l, 0 and 1.
    /// </summary>
    public static string NewPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        byte[] b = System.Security.Cryptography.RandomNumberGenerator.GetBytes(28);
        var sb = new System.Text.StringBuilder(28);
        foreach (byte v in b) sb.Append(chars[v % chars.Length]);
        return sb.ToString();
    }

    internal static HttpClient NewHttp(PanelApiConnection c, Action<Remote.LogLevel, string>? log)
    {
        // Sertifika denetimi HTTP siteleriyle aynı kurallardan (CertTrust) geçer
        var probe = new Models.Site { Host = c.Host, Port = c.Port,
            Protocol = Models.Protocol.Http, UseTls = c.Https,
            AcceptAnyCertificate = c.AcceptAnyCertificate };
        var handler = new SocketsHttpHandler
        {
            // 3xx'te Authorization yeni konuma SIZMAZ + panel Login Key'i panele özeldir — takip anlamsız
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            SslOptions =
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                    System.Security.Authentication.SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, cert, _, errs) =>
                    Remote.CertTrust.Validate(probe, cert, errs, log),
            },
        };
        var http = new HttpClient(handler);
        // Connecting is capped at 20 seconds and a whole request at 60 seconds.
        http.Timeout = TimeSpan.FromSeconds(60);
        // 32 << 20 is 33,554,432 bytes, so larger responses fail instead of being buffered.
        http.MaxResponseContentBufferSize = 32 << 20;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("obnoTra/2.37");
        return http;
    }

    /// <summary>API'den gelen site+FTP hesabı → aynı (host|domain) anahtarlı panel kaydı
    /// güncellenir, yoksa klasöre eklenir. Üretilen hesabın parolası korunarak saklanır</summary>
    public static Models.Site Apply(SiteStore store, PanelApiConnection c,
        PanelApiSite s, PanelApiGrant g, Models.SiteFolder folder)
    {
        string key = c.Host + "|" + s.Domain;
        // Only "sftp" and "ftp" are matched exactly; any other value, including DirectAdmin's
        // "ftps", becomes explicit FTPS.
        var proto = g.Protocol == "sftp" ? Models.Protocol.Sftp
            : g.Protocol == "ftp" ? Models.Protocol.Ftp : Models.Protocol.FtpsExplicit;
        Models.Site? found = store.Root.AllSites()
            .FirstOrDefault(x => x.Source == "panel" && x.SourceKey == key);
        // An entry that is found is updated in place and keeps its folder; only a new entry is
        // added to the given folder.
        Models.Site site = found ?? new Models.Site { Source = "panel", SourceKey = key };
        site.Name = s.Domain;
        // An empty grant host falls back to the panel host, and a port of 0 or less falls back to
        // the protocol's default port.
        site.Host = string.IsNullOrWhiteSpace(g.Host) ? c.Host : g.Host;
        site.Port = g.Port > 0 ? g.Port : Models.Site.DefaultPort(proto);
        site.Protocol = proto;
        site.Username = g.User;
        // The password is stored only in protected form, and any private key file is cleared,
        // since the grant is password-based.
        site.PasswordProtected = Secrets.Protect(g.Password);
        site.PrivateKeyFile = null;
        site.RemotePath = g.Path;
        site.Notes = string.Format(
            L10n.T("{0} API · siteye özel hesap · {1:yyyy-MM-dd}"), c.Kind, DateTime.Now);
        if (found == null)
            folder.Sites.Add(site);
        return site;
    }
}
