using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>Proxy seçiminin tek yeri: genel (Settings.ProxyType/Host/Port/User/Pass), siteye özel proxy (Site.Options.ProxyOverride),
/// site başına devre dışı (Site.NoProxy) ve sistem proxy'si. FTP soketi, HTTP işleyicisi ve ilerleme mesajı kararı buradaki Resolve'dan alır.</summary>
public static class ProxyResolver
{
    /// <summary>Atanmışsa SystemProxyFor, Windows sistem proxy'si yerine bunun sonucunu döndürür.</summary>
    internal static Func<Site, Uri>? SystemProxyOverride { get; set; }

    /// <returns>Sitenin proxy kararı ("Global"/"Custom"/"None"). Eski siteler için Site.NoProxy geriye dönük olarak "None" sayılır.</returns>
    public static string ModeOf(Site site)
    {
        var mode = OptionValues.Normalize(site.Options?.ProxyOverride?.Mode, OptionValues.ProxyMode);
        // An unset or unrecognised override mode falls back to the legacy NoProxy flag.
        if (mode is null) mode = site.NoProxy ? "None" : "Global";
        return mode;
    }

    /// <summary>Sitenin proxy'si (olası siteye özel üzerine yazma) ya da doğrudan bağlantı için null. Geçersiz ayarlarda
    /// ProxyConfigException atılır; sessiz doğrudan bağlantı kurulmaz.</summary>
    public static Resolved? Resolve(Settings s, Site site)
    {
        var mode = OptionValues.Normalize(site.Options?.ProxyOverride?.Mode, OptionValues.ProxyMode);
        if (mode == "None") return null;
        if (mode == "Custom") return Custom(site.Options!.ProxyOverride!, site);
        // NoProxy is checked only after the None/Custom overrides, so a site-specific proxy still
        // applies when NoProxy is set.
        if (site.NoProxy) return null;
        if (s.ProxyType == ProxyKind.None) return null;

        if (s.ProxyType == ProxyKind.System)
        {
            var sp = SystemProxyFor(site);
            if (sp is null) return null;
            // Kayıtlı proxy kimliği yalnız sistem proxy'si kayıtlı proxy ile aynı host:port noktasını gösterdiğinde gönderilir.
            bool matchesStoredProxy = (s.ProxyHost ?? "").Trim().Length > 0 && string.Equals(sp.Host, (s.ProxyHost ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                           && sp.Port == s.ProxyPort;
            bool hasCreds = !string.IsNullOrEmpty(s.ProxyUser);
            // The system proxy is always used as an HTTP proxy. Stored credentials go only to the
            // host:port the user configured. For example, with a stored proxy at host X port 3128,
            // a system answer of X:8080 sends no credentials and sets CredentialsWithheld if a
            // user name is saved.
            return new Resolved(ProxyKind.Http, sp.Host, sp.Port, matchesStoredProxy ? s.ProxyUser ?? "" : "", matchesStoredProxy ? s.ProxyPass ?? "" : "")
            { CredentialsWithheld = hasCreds && !matchesStoredProxy };
        }

        var hostErr = GlobalProxyError(s.ProxyType, s.ProxyHost, s.ProxyPort);
        if (hostErr is not null)
            throw new ProxyConfigException(hostErr);
        // ValidHost has already rejected a null or blank host here, so Trim cannot throw.
        return new(s.ProxyType, s.ProxyHost.Trim(), s.ProxyPort, s.ProxyUser ?? "", s.ProxyPass ?? "");
    }

    private static bool IsFtp(Protocol p) => p is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit;

    /// <summary>Siteye özel proxy'yi doğrular ve çözer; geçersiz tür, sunucu, port, kullanıcı adı ya da parolada ProxyConfigException atar.</summary>
    private static Resolved Custom(SiteProxy p, Site site)
    {
        var type = OptionValues.Normalize(p.Type, OptionValues.ProxyType)
            ?? throw new ProxyConfigException(L10n.T("Site proxy'sinin türü geçersiz; bağlantı kurulmadı (Site Yöneticisi → Kimlik → Proxy)."));
        var host = (p.Host ?? "").Trim();
        if (!ValidHost(host))
            throw new ProxyConfigException(L10n.T("Site proxy'sinin sunucu adresi boş ya da geçersiz; bağlantı kurulmadı (doğrudan bağlanılmaz)."));
        // Any other accepted type name maps to Socks5.
        var kind = type switch
        {
            "Socks4" => ProxyKind.Socks4,
            "Socks4a" => ProxyKind.Socks4a,
            "Http" => ProxyKind.Http,
            "FtpUserAtHost" => ProxyKind.FtpUserAtHost,
            "FtpBlueCoat" => ProxyKind.FtpBlueCoat,
            _ => ProxyKind.Socks5,
        };
        // FTP-level proxies work through FTP commands, so they are refused for SFTP and HTTP-based
        // sites.
        if (kind is ProxyKind.FtpUserAtHost or ProxyKind.FtpBlueCoat && !IsFtp(site.Protocol))
            throw new ProxyConfigException(L10n.T("Seçilen site proxy türü (FTP proxy) yalnız FTP/FTPS'te kullanılabilir; bağlantı kurulmadı."));
        // An unset port falls back to the type default. For example, Http uses 8080 and Socks5
        // uses 1080.
        var port = p.Port ?? DefaultPort(kind);
        if (port is < 1 or > 65535)
            throw new ProxyConfigException(L10n.T("Site proxy'sinin portu 1–65535 olmalı; bağlantı kurulmadı."));
        var user = (p.User ?? "").Trim();
        if (user.Any(char.IsControl))
            throw new ProxyConfigException(L10n.T("Site proxy'sinin kullanıcı adı geçersiz."));
        var pass = "";
        if (!string.IsNullOrEmpty(p.PasswordProtected))
        {
            // A null result means the stored value could not be decrypted, and the connection is
            // refused rather than tried without the password.
            pass = Secrets.Unprotect(p.PasswordProtected)
                ?? throw new ProxyConfigException(L10n.T("Site proxy'sinin parolası çözülemedi (ana parola kilitli ya da başka bir Windows kullanıcısının kaydı); bağlantı kurulmadı."));
        }
        if (pass.Any(ch => ch is '\0' or '\n' or '\r'))
            throw new ProxyConfigException(L10n.T("Site proxy'sinin parolası geçersiz."));
        // A password without a user name is dropped, because credentials are sent only when a user
        // name is present.
        return new Resolved(kind, host, port, user, user.Length > 0 ? pass : "") { FromSite = true };
    }

    /// <summary>Proxy sunucu adı boş değilse, en çok 253 karakterse ve boşluk, denetim karakteri ya da "#/?@\" içermiyorsa geçerlidir.</summary>
    internal static bool ValidHost(string host)
    {
        var h = (host ?? "").Trim();
        // 253 is the maximum length of a DNS name. Rejecting '@', '/', '?', '#' and '\' stops the
        // host from changing the meaning of the proxy URI built in ApplyTo.
        return h.Length is > 0 and <= 253 && !h.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)
                                                          || ch is '#' or '/' or '?' or '@' or '\\');
    }

    /// <summary>Genel proxy host/port hatası (geçersiz host ya da port aralık dışı) ya da null (ProxyKind.None/System'da denetlenmez).</summary>
    internal static string? GlobalProxyError(ProxyKind type, string host, int port)
    {
        if (type is ProxyKind.None or ProxyKind.System) return null;
        if (!ValidHost(host))
            return L10n.T("Genel proxy sunucusu boş ya da geçersiz; bağlantı kurulmadı (doğrudan bağlanılmaz). Genel Seçenekler → Proxy'de sunucuyu girin ya da proxy türünü 'Yok' yapın.");
        if (port is < 1 or > 65535)
            return L10n.T("Genel proxy portu 1–65535 olmalı; bağlantı kurulmadı.");
        return null;
    }

    /// <summary>Varsayılan proxy portu: FTP proxy türlerinde 21; HTTP proxy'de 8080; SOCKS'te 1080.</summary>
    public static int DefaultPort(ProxyKind k) => k switch
    {
        ProxyKind.Http => 8080,
        ProxyKind.FtpUserAtHost or ProxyKind.FtpBlueCoat => 21,
        _ => 1080,
    };

    /// <summary>Windows'un sitenin Host/Port'u için kullandığı sistem proxy'si; sistem proxy'si yoksa, site atlanıyorsa ya da
    /// sorgu başarısız olursa null.</summary>
    public static Uri? SystemProxyFor(Site site)
    {
        if (SystemProxyOverride is not null) return SystemProxyOverride(site);
        try
        {
            var http = site.IsHttpBased;
            // Non-HTTP sites (FTP, SFTP) are looked up as an http URL on their own host and port,
            // so bypass lists and PAC rules still see the real host.
            var scheme = !http ? "http"          // HTTP tabanlı olmayan siteler için sistem proxy'si http adresiyle sorgulanır
                         : site.UseTls ? "https" : "http";
            var probe = new Uri($"{scheme}://{site.Host}:{site.Port}/");
            var wp = System.Net.WebRequest.GetSystemWebProxy();
            if (wp.IsBypassed(probe)) return null;               // atlanan siteler: doğrudan
            var p = wp.GetProxy(probe);
            // GetProxy returns the probe URI itself when the destination goes direct, so that
            // result counts as no proxy.
            return p == probe || p is null ? null : p;
        }
        catch { return null; }
    }

    /// <summary>HTTP işleyicisine proxy ayarı. Genel mod ve sistem proxy'sinde işleyicinin kendi sistem proxy'si kullanılır;
    /// geçersiz ayarlarda her bağlantı denemesi ProxyConfigException ile başarısız olur.</summary>
    public static void ApplyTo(System.Net.Http.SocketsHttpHandler h, Settings s, Site site)
    {
        Resolved? proxy;
        try
        {
            // Proxy = null with UseProxy = true leaves the handler on its default system proxy, so
            // it does the per-request lookup and bypass itself. Stored proxy credentials are not
            // attached in this case.
            if (ModeOf(site) == "Global" && s.ProxyType == ProxyKind.System)
            {
                h.UseProxy = true;
                h.Proxy = null;
                return;
            }
            proxy = Resolve(s, site);
        }
        catch (ProxyConfigException ex)
        {
            // Sessiz doğrudan bağlantı yerine gerçek hatayla başarısız ol
            var msg = ex.Message;
            h.UseProxy = false;
            // Each connection attempt fails with the captured message instead of opening a direct
            // connection. A config error therefore surfaces at request time, not when the handler
            // is set up.
            h.ConnectCallback = (_, _) => ValueTask.FromException<System.IO.Stream>(new ProxyConfigException(msg));
            return;
        }
        if (proxy is not null && proxy.Kind is ProxyKind.Socks4 or ProxyKind.Socks4a or ProxyKind.Socks5 or ProxyKind.Http)
        {
            var scheme = proxy.Kind switch
            {
                ProxyKind.Socks4 => "socks4",
                ProxyKind.Socks4a => "socks4a",
                ProxyKind.Socks5 => "socks5",
                _ => "http",
            };
            var host = proxy.Host.Contains(':') && !proxy.Host.StartsWith('[') ? $"[{proxy.Host}]" : proxy.Host;
            var wp = new System.Net.WebProxy(new Uri($"{scheme}://{host}:{proxy.Port}"));
            if (proxy.HasCredentials)
                wp.Credentials = new System.Net.NetworkCredential(proxy.User, proxy.Pass);
            h.Proxy = wp;
            h.UseProxy = true;
        }
        else
        {
            h.UseProxy = false;
        }
    }

    /// <summary>İlerleme mesajı için kullanılan proxy'nin kısa etiketi (tür, sunucu:port, siteye özel / kimlik gönderilmedi notları)
    /// ya da doğrudan bağlantı / hata metni.</summary>
    public static string Describe(Settings s, Site site)
    {
        Resolved? p;
        try { p = Resolve(s, site); }
        catch (ProxyConfigException ex)
        {
            // The "site proxy" prefix tells the user the error comes from the site's own settings,
            // not the global ones.
            return ModeOf(site) == "Custom"
                ? L10n.T("site proxy'si geçersiz: ") + ex.Message : ex.Message;
        }
        if (p is null)
            return ModeOf(site) == "None" ? L10n.T("doğrudan") : L10n.T(s.ProxyType == ProxyKind.None ? "doğrudan" : "doğrudan (sistem proxy'si yok)");
        return $"{Label(p.Kind)} {p.Host}:{p.Port}" + (p.FromSite ? L10n.T(" (siteye özel)") : "")
               + (p.CredentialsWithheld ? L10n.T(" — kayıtlı proxy kimliği GÖNDERİLMEDİ (sistem proxy'si başka bir sunucu gösterdi)") : "");
    }

    public static string Label(ProxyKind k) => k switch
    {
        ProxyKind.Socks4 => "SOCKS4",
        ProxyKind.Socks4a => "SOCKS4a",
        ProxyKind.Socks5 => "SOCKS5",
        ProxyKind.Http => "HTTP (CONNECT)",
        ProxyKind.FtpUserAtHost => "FTP proxy (USER user@host)",
        ProxyKind.FtpBlueCoat => "FTP proxy (Blue Coat)",
        ProxyKind.System => "Sistem",
        _ => "yok",
    };

    public sealed record Resolved(ProxyKind Kind, string Host, int Port, string User, string Pass)
    {
        /// <summary>
        /// Credentials are decided by the user name alone, so an empty password is still sent when
        /// a user is set.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrEmpty(User);
        /// <summary>True: sistem proxy'si kayıtlı proxy'den başka bir sunucu gösterdi; kayıtlı proxy kimliği gönderilmedi.</summary>
        public bool CredentialsWithheld { get; init; }
        /// <summary>True: siteye özel proxy'den çözüldü (etiket için: "siteye özel").</summary>
        public bool FromSite { get; init; }
    }
}
