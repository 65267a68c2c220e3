using System.Globalization;
using System.Net;
using ObnoTra.Models;

namespace ObnoTra.Services.Integration;

/// <summary>
/// Tek bir bağımsız değişkeni Windows komut satırı ayrıştırma kurallarına göre tırnaklar.
/// </summary>
public static class WindowsQuote
{
    public static string Arg(string? value)
    {
        string text = value ?? "";
        if (text.Length > 0 && text.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return text;
        var sb = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in text)
        {
            if (ch == '\\')
            {
                backslashes++;
            }
            else if (ch == '"')
            {
                sb.Append('\\', backslashes * 2 + 1).Append('"');
                backslashes = 0;
            }
            else
            {
                sb.Append('\\', backslashes).Append(ch);
                backslashes = 0;
            }
        }
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }
}

/// <summary>
/// Kabuk köprülerinden gelen ftp/ftps/sftp bağlantılarını güvenli biçimde ayrıştıran
/// ve kayıtlı sitelerle eşleştiren platformsuz çekirdek.
/// </summary>
public static class SafeUrl
{
    public const int MaxLength = 2048;
    /// <summary>Ayrıştırılmış bağlantıdan geçici (hızlı bağlantı) site kaydı üretir.</summary>
    public static Site QuickSite(Parsed url) => new()
    {
        Name = url.ConnectHost,
        Host = url.ConnectHost,
        Port = url.Port,
        Protocol = url.Protocol,
        Username = url.User ?? (url.Protocol == Protocol.Sftp ? "" : "anonymous"),
        Login = url.User != null || url.Protocol == Protocol.Sftp
            ? LoginMethod.Normal : LoginMethod.Anonymous,
        Source = "quick",
    };

    /// <summary>IDN çifti: (ASCII kanonik biçim, farklıysa Unicode gösterim).
    /// Geçersiz adlarda iki değer de null döner.</summary>
    internal static (string? Ascii, string? Unicode) IdnForms(string host)
    {
        bool hasNonAscii = host.Any(c => c > 127);
        bool hasPunycodeBrand = host.Split('.').Any(
            l => l.StartsWith("xn--", StringComparison.OrdinalIgnoreCase));
        if (!hasNonAscii && !hasPunycodeBrand) return (host, null);
        try
        {
            var idn = new IdnMapping();
            string ascii = (hasNonAscii ? idn.GetAscii(host) : host).ToLowerInvariant();
            string unicode = idn.GetUnicode(ascii);
            return (ascii, string.Equals(unicode, ascii, StringComparison.Ordinal) ? null : unicode);
        }
        catch (ArgumentException) { return (null, null); }
    }

    public static bool TryParse(string? raw, out Parsed? result, out Reject why)
    {
        result = null;
        why = Check(raw, out result);
        return why == Reject.None;
    }

    private static Reject Check(string? raw, out Parsed? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(raw)) return Reject.Empty;
        if (raw.Length > MaxLength) return Reject.TooLong;
        foreach (char ch in raw)
            if (ch < 0x20 || ch == 0x7F || char.IsWhiteSpace(ch) || ShellSendMenu.IsBidiOrInvisible(ch))
                return Reject.Control;

        int sep = raw.IndexOf("://", StringComparison.Ordinal);
        if (sep <= 0) return Reject.Scheme;
        string scheme = raw[..sep].ToLowerInvariant();
        if (scheme != "ftp" && scheme != "ftps" && scheme != "sftp") return Reject.Scheme;
        string rest = raw[(sep + 3)..];

        // Sorgu, parça ve ';' parametreleri kabul edilmez.
        if (rest.IndexOfAny(['?', '#', ';']) >= 0) return Reject.Extra;
        if (rest.Contains('\\')) return Reject.Path;
        int slash = rest.IndexOf('/');
        string authority = slash < 0 ? rest : rest[..slash];
        string path = slash < 0 ? "" : rest[slash..];

        // Kullanıcı bilgisi ile sunucu son '@' işaretinden ayrılır; parola kabul edilmez.
        string? user = null;
        int at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            string userInfo = authority[..at];
            authority = authority[(at + 1)..];
            if (userInfo.Contains(':')) return Reject.Credentials;             // login[:password]
            string? userDecoded;
            try { userDecoded = Uri.UnescapeDataString(userInfo); }
            catch { return Reject.Control; }
            if (userDecoded.Contains(':')) return Reject.Credentials;           // login[:password]
            if (userDecoded.Length == 0 || userDecoded.Length > 128 ||
                userDecoded.Any(ch => ch < 0x20 || ch == 0x7F || ch == '/' || ch == '\\' ||
                                      ShellSendMenu.IsBidiOrInvisible(ch)))
                return Reject.Control;
            user = userDecoded;
        }

        string host;
        string? portText = null;
        if (authority.StartsWith('['))
        {
            // Köşeli ayraçlı IPv6 ve isteğe bağlı ":port".
            int close = authority.IndexOf(']');
            if (close < 0) return Reject.Host;
            host = authority[1..close];
            string tail = authority[(close + 1)..];
            if (tail.Length > 0)
            {
                if (tail[0] != ':') return Reject.Host;
                portText = tail[1..];
            }
            if (!IPAddress.TryParse(host, out var ip6) ||
                ip6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return Reject.Host;
        }
        else
        {
            int colon = authority.IndexOf(':');
            host = colon < 0 ? authority : authority[..colon];
            if (colon >= 0) portText = authority[(colon + 1)..];
            if (host.Contains('%')) return Reject.Host;
            var ht = Uri.CheckHostName(host);
            if (ht != UriHostNameType.Dns && ht != UriHostNameType.IPv4)
                return Reject.Host;
            if (host.Length > 253) return Reject.Host;
            if (IdnForms(host).Ascii == null) return Reject.Host;
        }
        if (host.Length == 0)
            return Reject.Host;
        Protocol protocol = scheme switch
        {
            "sftp" => Protocol.Sftp,
            "ftps" => Protocol.FtpsExplicit,
            _ => Protocol.Ftp
        };
        int port = Site.DefaultPort(protocol);
        bool explicitPort = false;
        // Kapı yalnız 1-5 ASCII basamak olabilir ve 1..65535 aralığında olmalıdır.
        if (portText != null)
        {
            if (portText.Length > 5 || portText.Length == 0 ||
                !portText.All(char.IsAsciiDigit) ||
                !int.TryParse(portText, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out port) ||
                port is < 1 or > 65535)
                return Reject.Port;
            explicitPort = true;
        }

        // Yol kesimleri çözülür; '.', '..', ayırıcı içeren ya da denetim karakterli kesimler reddedilir.
        var segments = new List<string>();
        foreach (var seg in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string decoded;
            try { decoded = Uri.UnescapeDataString(seg); }
            catch { return Reject.Path; }
            if (decoded == "." || decoded == ".." ||
                decoded.Contains('/') || decoded.Contains('\\') ||
                decoded.Any(ch => ch < 0x20 || ch == 0x7F || ShellSendMenu.IsBidiOrInvisible(ch)))
                return Reject.Path;
            segments.Add(decoded);
        }
        string normalized = "/" + string.Join("/", segments);
        if (path.EndsWith('/') && segments.Count > 0) normalized += "/";
        result = new Parsed(scheme, protocol, host.ToLowerInvariant(), port, explicitPort, user, normalized);

        return Reject.None;
    }

    /// <summary>
    /// Ayrıştırılmış bağlantıyla eşleşen kayıtlı siteyi (protokol ailesi, ana makine,
    /// kapı ve varsa kullanıcı adı) bulur.
    /// </summary>
    public static Site? FindSite(IEnumerable<Site> sites, Parsed u)
    {
        bool ProtoOk(Protocol p) => u.Protocol switch
        {
            Protocol.Sftp => p == Protocol.Sftp,
            Protocol.FtpsExplicit => p is Protocol.FtpsExplicit or Protocol.FtpsImplicit,
            _ => p is Protocol.Ftp or Protocol.FtpsExplicit
        };
        static string? HostKey(string? h) => h == null ? null : IdnForms(h).Ascii ?? h;
        return sites.Where(s => ProtoOk(s.Protocol) &&
                                string.Equals(HostKey(s.Host?.Trim().TrimEnd('.')), HostKey(u.Host.TrimEnd('.')), StringComparison.OrdinalIgnoreCase) &&
                                s.Port == u.Port &&
                                (u.User == null || string.Equals(s.Username, u.User, StringComparison.Ordinal)))
                   .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                   .FirstOrDefault();
    }

    /// <summary>Doğrulanmış bağlantının parçaları.</summary>
    public sealed record Parsed(string Scheme, Protocol Protocol, string Host, int Port, bool ExplicitPort, string? User, string Path)
    {
        /// <summary>Gösterim metni; IDN adlarda Unicode ve punycode biçimleri ayrıca uyarıyla verilir.</summary>
        public string Display
        {
            get
            {
                var (ascii, unicode) = IdnForms(Host);
                string shownHost = ascii ?? Host;
                string text = $"{Scheme}://{(User != null ? User + "@" : "")}{(shownHost.Contains(':') ? "[" + shownHost + "]" : shownHost)}:{Port}{Path}";
                if (unicode != null)
                    return text + "\n" + string.Format(
                        L10n.T("Sunucu adı IDN (uluslararası alan adı): {0}\nPunycode (gerçek adres): {1}\nBu ad tanıdık bir siteyi taklit eden benzer harfler içerebilir; iki biçimi dikkatle karşılaştırın."),
                        ObnoTra.Services.Display.MarkControls(unicode), ascii);
                return text;
            }
        }

        /// <summary>Bağlanırken kullanılan ASCII ana makine adı.</summary>
        public string ConnectHost => IdnForms(Host).Ascii ?? Host;
    }

    public enum Reject { None, Empty, TooLong, Control, Scheme, Credentials, Host, Port, Path, Extra }

    public static string Explain(Reject r) => r switch
    {
        Reject.Empty => L10n.T("Bağlantı boş."),
        Reject.TooLong => L10n.T("Bağlantı çok uzun."),
        Reject.Control => L10n.T("Bağlantıda denetim karakteri (satır sonu, NUL vb.) var; güvenlik için açılmadı."),
        Reject.Scheme => L10n.T("Yalnız ftp://, ftps:// ve sftp:// bağlantıları açılır."),
        Reject.Credentials => L10n.T("Bağlantıda parola var. obnoTra parolayı bağlantıdan almaz: bağlantılar tarayıcı " +
                       "geçmişinde, günlüklerde ve e-postalarda açıkta kalır. Siteyi Site Yöneticisi'ne kaydedip " +
                       "parolayı orada (şifreli) saklayın; bağlantıda yalnız kullanıcı adı olabilir."),
        Reject.Host => L10n.T("Sunucu adı geçersiz."),
        Reject.Port => L10n.T("Kapı (port) numarası geçersiz."),
        Reject.Path => L10n.T("Yol geçersiz: '.', '..' kesimi, ters bölü ya da denetim karakteri içeriyor."),
        Reject.Extra => L10n.T("Bağlantıda sorgu (?), parça (#) ya da ek parametre (;) var; güvenlik için açılmadı."),
        _ => ""
    };
}
